/*
 * Marks a point where placed objects can join. In Awake each instance sets itself up as a small
 * trigger sphere on the SnapPoint layer and registers in a static list shared by all snap points;
 * it leaves that list when destroyed. CalculateContacts finds other snap points of the same type
 * overlapping its sphere, skips those under the building system's template and collision detection
 * objects, and orders the rest nearest first.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Game.Networking;

namespace Game.Building
{
    [RequireComponent(typeof(SphereCollider))]
    public class SnapPoint : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is not tied to any one scene object; it holds every instance whose Awake
        /// has run until that instance's OnDestroy removes it.
        /// </summary>
        public static List<SnapPoint> snapPointsInWorld = new List<SnapPoint>();
        /// <summary>
        /// Default sphere radius, used unless useCustomRadius keeps the collider's own value.
        /// </summary>
        protected static float radius = 0.05f;

        [SerializeField] protected SnapPointType type;
        [SerializeField] protected float rotateAngleSnap;
        [SerializeField] protected bool canRotate = true;
        [SerializeField] protected bool weldToSnappedObject = true;
        [SerializeField] protected bool useCustomRadius;
        [SerializeField] protected int tag1;

        public SnapPointType pType { get { return type; } }

        [HideInInspector]
        public List<SnapPoint> contacts = new List<SnapPoint>();

        public bool pCanRotate { get { return canRotate; } }

        public float pRotateAngleSnap { get { return rotateAngleSnap; } }

        

        public bool pWeldToSnappedObject { get { return weldToSnappedObject; } }

        public int pTag1 { get { return tag1; }  }

        protected virtual void Awake()
        {
            this.gameObject.layer = LayerMask.NameToLayer("SnapPoint");
            if (!GetComponent<SphereCollider>())
            {
                this.gameObject.AddComponent<SphereCollider>();
            }

            GetComponent<SphereCollider>().isTrigger = true;
            if (!useCustomRadius)
            {
                GetComponent<SphereCollider>().radius = radius;
            }


            snapPointsInWorld.Add(this);
        }

        public virtual void OnDestroy()
        {
            snapPointsInWorld.Remove(this);
        }

        public void CalculateContacts()
        {
            contacts.Clear();

            // The mask shifts 1 by the layer index, so layer 8 would give 256 and only
            // SnapPoint-layer colliders are returned. The query uses the collider's radius value.
            Collider[] cols = Physics.OverlapSphere(this.transform.position, GetComponent<SphereCollider>().radius, 1 << LayerMask.NameToLayer("SnapPoint"));
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i].gameObject == this.gameObject)
                    continue;
                
                if (!cols[i].gameObject.GetComponent<SnapPoint>())
                    continue;
                
                if (cols[i].gameObject.GetComponent<SnapPoint>().pType != this.type)
                    continue;

                // Points under BuildingSystem's collision detection object or template object are
                // not counted as contacts.
                if (cols[i].transform.IsChildOf(BuildingSystem.Instance.pColDetectionObject))
                    continue;

                if (cols[i].transform.IsChildOf(BuildingSystem.Instance.pTemplateObject.transform))
                    continue;

                contacts.Add(cols[i].gameObject.GetComponent<SnapPoint>());
            }

            // Sorted by distance from this point, so contacts[0] is the closest match.
            contacts = contacts.OrderBy(x => Vector3.Distance(this.transform.position, x.transform.position)).ToList();
        }
        
        private void BreakConnection()
        {
            
        }
    }
}
