/*
 * Tracks which solid colliders overlap an object and keeps them in activeCollisions. Start turns
 * the object's colliders into triggers on the Ignore Raycast layer and strips its SnapPoint
 * components, so the object detects overlaps without pushing anything or being hit by default
 * raycasts. Trigger events add and remove entries. CollisionTracker_SubRB components below it add
 * to the same list. Update prunes entries that were destroyed or deactivated.
 */
using UnityEngine;
using System.Collections.Generic;
using Game.Effects;

namespace Game.Building
{
    public class CollisionTracker : MonoBehaviour
    {
        public List<Transform> activeCollisions = new List<Transform>();
        public List<Transform> ignoreList = new List<Transform>();

        protected virtual void Start()
        {
            this.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
            if (this.gameObject.GetComponent<Collider>())
            {
                this.gameObject.GetComponent<Collider>().isTrigger = true;
                this.gameObject.GetComponent<Collider>().enabled = true;
            }

            Collider[] collidersInChildren = GetComponentsInChildren<Collider>();
            for (int i = 0; i < collidersInChildren.Length; i++)
            {
                collidersInChildren[i].isTrigger = true;
                collidersInChildren[i].gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
            }

            // Destroying each SnapPoint component runs its OnDestroy, which removes it from
            // SnapPoint.snapPointsInWorld. The collider is disabled first so it leaves overlaps at
            // once, because Destroy only takes effect at the end of the frame.
            SnapPoint[] snapPoints = GetComponentsInChildren<SnapPoint>();
            for (int i = 0; i < snapPoints.Length; i++)
            {
                snapPoints[i].gameObject.GetComponent<Collider>().enabled = false;
                Destroy(snapPoints[i]);
            }
        }
        
        protected virtual void Update()
        {
            // Unity raises no trigger exit when an overlapping object is destroyed or deactivated,
            // so such entries are removed here. The i-- step re-checks the item that shifts into
            // the freed slot.
            for (int i = 0; i < activeCollisions.Count; i++)
            {
                // Destroyed Unity objects compare equal to null.
                if (activeCollisions[i] == null)
                {
                    activeCollisions.RemoveAt(i);
                    i--;
                    continue;
                }

                if (!activeCollisions[i].gameObject.activeInHierarchy)
                {
                    activeCollisions.RemoveAt(i);
                    i--;
                }
            }
        }

        public void OnTriggerEnter(Collider other)
        {
            // Overlaps are ignored for the template object, snap points, the Ignore Raycast and
            // OilSource layers, other triggers, this object's own children, the weld indicator and
            // the ignore list.
            if (other.gameObject == BuildingSystem.Instance.pTemplateObject)
                return;

            if (other.gameObject.layer == LayerMask.NameToLayer("SnapPoint"))
                return;

            if (other.gameObject.layer == LayerMask.NameToLayer("Ignore Raycast"))
                return;

            if (other.gameObject.layer == LayerMask.NameToLayer("OilSource"))
                return;

            if (other.isTrigger)
                return;
            
            if (other.transform.IsChildOf(this.transform))
                return;

            if (other.transform.gameObject == BuildingSystem.Instance.pWeldIndicator)
                return;

            if (ignoreList.Contains(other.transform))
                return;

            // Each transform is listed once, so a single exit removes it even if another of its
            // colliders still overlaps.
            if (activeCollisions.Contains(other.transform))
                return;

            activeCollisions.Add(other.transform);
        }

        public void OnTriggerExit(Collider other)
        {
            if (activeCollisions.Contains(other.transform))
            {
                activeCollisions.Remove(other.transform);
            }
        }
    }
}
