/*
 * Sends items out of a machine. An item goes straight into a linked MachineInput, or, with no
 * link, is spawned as a storage unit at a drop point through StorageUnitManager. When unlinked, a
 * timer is reset on each drop and advanced in Update, which limits acceptance to roughly one drop
 * per 0.2 seconds. As in MachineInput, Start creates a child transform that Update keeps level.
 */
using Game.StorageUnitFramework;
using UnityEngine;

namespace Game.Manufacturing
{
    public class MachineOutput : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] protected ObjectInventory objInv = null;
        [SerializeField] protected Transform itemDropPoint = null;
        [SerializeField] protected Vector3 startPointValue = new Vector3(-0.4f, 0.0f, 0.0f);
        [SerializeField] protected Vector3 secondPointValue = new Vector3(0.15f, 0.0f, 0.0f);
        /// <summary>
        /// Starts at zero, so the first unlinked acceptance check only passes once 0.2 seconds of
        /// updates have gone by.
        /// </summary>
        private float timeSinceLastDrop;

        public Vector3 startPoint { get { return transform.TransformPoint(startPointValue); } }
        public Vector3 secondPoint { get { return transform.TransformPoint(secondPointValue); } }
        public Transform correctedTransform { get; protected set; }

        public MachineInput linkedInput { get; protected set; } = null;

        protected virtual void Start()
        {
            correctedTransform = new GameObject("CorrectedTransform").transform;
            correctedTransform.parent = transform;
            correctedTransform.localPosition = Vector3.zero;
            correctedTransform.localRotation = Quaternion.identity;
        }

        protected virtual void Update()
        {
            correctedTransform.up = Vector3.up;
            correctedTransform.right = new Vector3(transform.right.x, 0.0f, transform.right.z);

            timeSinceLastDrop += Time.deltaTime;
        }

        /// <summary>
        /// The defaults are all-zero vectors and quaternions. They act as markers meaning the drop
        /// point's own values should be used.
        /// </summary>
        public void AddItem(string assetPath, float durability = 100.0f, Vector3 dropPoint = new Vector3(), Quaternion dropRot = new Quaternion())
        {
            // A linked input bypasses the drop timer and the spawn entirely.
            if (linkedInput != null)
            {
                //. Pass the item in directly
                linkedInput.AddItem(assetPath, durability);
            }
            else
            {
                // A zero vector is replaced by the drop point's position, including a drop
                // requested exactly at the world origin.
                if(dropPoint == new Vector3())
                {
                    dropPoint = itemDropPoint.transform.position;
                }
                // An all-zero quaternion is not a usable rotation, so here it only signals that
                // the drop point's rotation should be used.
                if(dropRot == new Quaternion())
                {
                    dropRot = itemDropPoint.transform.rotation;
                }
                

                timeSinceLastDrop = 0.0f;
                // The unit is spawned with a push of 200 along the drop point's forward axis.
                StorageUnitManager.Instance.CreateStorageUnit(assetPath, durability, dropPoint, dropRot, Vector3.zero, Vector3.zero, itemDropPoint.forward * 200.0f, Vector3.zero, false, "");
            }
        }

        public void SetLinkedInput(MachineInput input)
        {
            linkedInput = input;
        }

        public bool CanAcceptItems(string assetPath)
        {
            if (linkedInput == null)
            {
                // Without a link, acceptance is purely time based. At 60 fps that is roughly 12 to
                // 13 frames after a drop.
                if (timeSinceLastDrop > 0.2f)
                {
                    return true;
                }

                return false;
            }

            // When linked, the answer comes entirely from the input, so chains through mergers and
            // splitters resolve end to end.
            return linkedInput.CanAcceptItems(assetPath);
        }
    }
}
