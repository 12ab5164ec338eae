/*
 * Takes items into a machine from two sources: direct AddItem calls, and storage units that touch
 * its trigger on the master client. When a conveyor is assigned, it takes precedence over the
 * object inventory for both the acceptance check and the insertion. SetLinkedOutput only records a
 * MachineOutput. A MachineOutput with a linked input forwards its items here and defers its own
 * acceptance check to this one. Start creates a child transform that Update keeps level every
 * frame, turned to follow this object's horizontal right direction.
 */
using Game.StorageUnitFramework;
using Photon.Pun;
using UnityEngine;

namespace Game.Manufacturing
{
    public class MachineInput : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] protected ObjectInventory objInv = null;
        [SerializeField] protected Game.ObjectScripts.NewConveyorBelt conveyor = null;

        [Header("Settings")]
        [SerializeField] protected bool collisionDetection = true;
        [SerializeField] protected Vector3 startPointValue = new Vector3(-0.4f, 0.0f, 0.0f);
        [SerializeField] protected Vector3 secondPointValue = new Vector3(0.15f, 0.0f, 0.0f);
        /// <summary>
        /// Local offsets are converted to world space on every read, so these points follow the
        /// machine as it moves or rotates.
        /// </summary>
        public Vector3 startPoint { get {  return transform.TransformPoint(startPointValue); } }
        public Vector3 secondPoint { get { return transform.TransformPoint(secondPointValue); } }
        public Transform correctedTransform { get; protected set; }

        public MachineOutput linkedOutput { get; protected set; } = null;

        protected virtual void Start()
        {
            // The child exists only after Start runs, and Update depends on it. Before Start,
            // correctedTransform is null.
            correctedTransform = new GameObject("CorrectedTransform").transform;
            correctedTransform.parent = transform;
            correctedTransform.localPosition = Vector3.zero;
            correctedTransform.localRotation = Quaternion.identity;
        }

        protected virtual void Update()
        {
            correctedTransform.up = Vector3.up;
            // Right is flattened onto the horizontal plane, so only the machine's yaw carries
            // over. A machine tipped forward still gives a level right axis.
            correctedTransform.right = new Vector3(transform.right.x, 0.0f, transform.right.z);
        }

        public virtual void AddItem(string assetPath, float durability = 100.0f)
        {
            // The conveyor is checked first. With neither reference set, the item is not stored
            // anywhere.
            if (conveyor != null)
            {
                conveyor.InsertItem(assetPath, durability, true);
            }
            else if (objInv != null)
            {
                objInv.InsertItem(assetPath, 1, durability, true);
            }
        }

        public virtual bool CanAcceptItems(string assetPath)
        {
            if (conveyor != null)
            {
                // With a conveyor, acceptance depends only on whether its input is clear, and
                // assetPath is not used.
                if(conveyor.IsInputClear())
                {
                    return true;
                }

                return false;
            }
            else if (objInv != null)
            {
                // The inventory is asked about a single unit, which matches the one unit AddItem
                // inserts.
                if (objInv.CanItemBeInserted(assetPath, 1) == true)
                {
                    return true;
                }
            }

            return false;
        }

        public virtual void OnTriggerEnter(Collider other)
        {
            if (collisionDetection == false)
            {
                return;
            }

            // Only the master client consumes storage units, so each pickup is decided in one
            // place.
            if(PhotonNetwork.IsMasterClient == false)
            {
                return;
            }

            StorageUnit storageUnit = other.gameObject.GetComponentInParent<StorageUnit>();
            if (storageUnit != null && !storageUnit.destroyed)
            {
                // Storage units with a PlaceableObject on themselves or any parent are left alone.
                if (storageUnit.GetComponentInParent<Game.EntityFramework.PlaceableObject>() != null)
                {
                    return;
                }

                // The item is added before the unit is destroyed, and only if accepted. A refused
                // unit stays in the world.
                if (CanAcceptItems(storageUnit.storedObjectAssetPath))
                {
                    AddItem(storageUnit.storedObjectAssetPath, storageUnit.storedObjectDurability);
                    storageUnit.Destroy();
                }
            }
        }

        public void SetLinkedOutput(MachineOutput output)
        {
            linkedOutput = output;
        }
    }
}
