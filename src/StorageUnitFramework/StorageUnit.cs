/*
 * Holds one craftable item in the world as a physics body, mirrored on every client under a shared
 * GUID registered with GUIDManager. SetStoredObject and SetGUID fill it after creation; Update
 * then drives local mouse dragging and the master's despawn countdown. Destroy marks the unit and
 * asks StorageUnitManager to remove it by GUID, while Destroy_Networked deregisters and destroys
 * the object; units without a GUID are destroyed locally at once. Saving writes one JSON file per
 * unit and skips the write when the JSON matches the last one written and the file exists.
 */
using System;
using System.IO;
using UnityEngine;
using Game.Audio;
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.InventoryFramework;
using Game.Player;
using Game.Saving;
using Game.Utilities;
using Photon.Pun;

namespace Game.StorageUnitFramework
{
    /// <summary>
    /// An item lying in the world. StorageUnitManager creates it on every client with the same GUID;
    /// it is picked up (its InteractableObject calls Pickup), dragged with the mouse, carried by
    /// conveyors (as the child of a ConveyorItem, without a GUID) and taken by machine inputs.
    /// </summary>
    public class StorageUnit : MonoBehaviour, GUIDRegisterable
    {
        #region VARIABLES

        [Header("References")]
        public Rigidbody rb;
        public Transform conveyorPoint; //Where the item rests on a conveyor belt

        [Header("Settings")]
        [SerializeField] protected float despawnTime = 600f;
        /// <summary>
        /// Turns the offset to the drag target into a velocity: 0.5 units away at 10 gives 5 units
        /// per second.
        /// </summary>
        [SerializeField] protected float dragSpeed = 10f;
        [SerializeField] protected float maxDragDistance = 4f;
        /// <summary>
        /// Seconds between position updates sent while dragging, so at 0.1 about ten a second.
        /// </summary>
        [SerializeField] protected float dragSyncInterval = 0.1f;

        public Guid GUID { get; protected set; }
        public string storedObjectAssetPath { get; protected set; }
        public string storedObjectName { get; protected set; }
        public bool storedObjectCanStack { get; protected set; }
        public float storedObjectDurability { get; protected set; }
        public bool destroyed { get; protected set; }

        public Action onPickup;

        protected bool storedObjectIsInfinite;
        protected int storedObjectAmount = 1;
        protected bool canDespawn;
        protected float despawnTimer;

        protected bool isDragging;
        /// <summary>
        /// Set through SetIsDragging when another player drags; it blocks a local drag from
        /// starting.
        /// </summary>
        protected bool isDraggedByOther;
        protected float dragDistance;
        protected float dragSyncTimer;

        /// <summary>
        /// saveString caches the last generated JSON; originalSaveString is the one last written,
        /// which Save compares against to skip unchanged writes.
        /// </summary>
        protected string saveString = string.Empty;
        protected string originalSaveString = string.Empty;

        #endregion

        #region CORE

        protected virtual void Awake()
        {
            if (rb == null)
                rb = GetComponent<Rigidbody>();
        }

        protected virtual void Update()
        {
            if (destroyed)
                return;

            if (isDragging)
                UpdateDrag();

            //Only the master despawns, the destroy reaches every client
            if (canDespawn && PhotonNetwork.IsMasterClient)
            {
                despawnTimer += Time.deltaTime;
                if (despawnTimer >= despawnTime)
                    Destroy();
            }
        }

        protected virtual void OnDestroy()
        {
            //Units removed without Destroy_Networked (e.g. on scene unload) still free their GUID
            if (!destroyed && GUID != Guid.Empty && GUIDManager.InstanceExists)
                GUIDManager.Instance.DeregisterObject(this);
        }

        public void SetStoredObject(string _assetPath, bool _isInfinite, int _amount, float _durability)
        {
            storedObjectAssetPath = _assetPath;
            storedObjectIsInfinite = _isInfinite;
            storedObjectAmount = _amount;
            storedObjectDurability = _durability;

            // The prefab is loaded by its Resources path only to read the item's name, stack rule
            // and impact effect; nothing is instantiated.
            GameObject prefab = Resources.Load<GameObject>(_assetPath);
            CraftableObject item = prefab != null ? prefab.GetComponent<CraftableObject>() : null;
            if (item == null)
            {
                Debug.LogWarning("StorageUnit SetStoredObject: " + _assetPath + " is not a craftable object.");
                // On a bad path the asset path, amount and durability are already stored, but the
                // name keeps its old value and the GameObject is not renamed.
                return;
            }

            storedObjectName = item.pEntityName;
            storedObjectCanStack = item.pCanStackInInventory;
            gameObject.name = storedObjectName;

            //The unit sounds like the item it holds when it hits something
            ImpactEffectDesignator impact = prefab.GetComponent<ImpactEffectDesignator>();
            // Copies the prefab's ImpactEffectDesignator field values onto this unit's own one,
            // adding one first if absent, through a JSON round trip.
            if (impact != null)
                JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(impact), GetComponent<ImpactEffectDesignator>() ?? gameObject.AddComponent<ImpactEffectDesignator>());
        }

        public void SetGUID(string _newGUID)
        {
            if (string.IsNullOrEmpty(_newGUID))
                return;

            // An invalid GUID leaves the current GUID and registration untouched.
            if (!GUIDManager.Instance.IsGUIDValid(_newGUID))
            {
                Debug.LogWarning("StorageUnit SetGUID: GUID cannot be loaded.");
                return;
            }

            // Deregistering under the old GUID first keeps the manager from holding the unit under
            // both.
            if (GUID != Guid.Empty)
                GUIDManager.Instance.DeregisterObject(this);

            GUID = new Guid(_newGUID);
            GUIDManager.Instance.RegisterObject(this);
        }

        public void EnableDespawning()
        {
            canDespawn = true;
            despawnTimer = 0f;
        }

        /// <summary>
        /// Called by the unit's InteractableObject. A conveyor's item is removed by its belt through
        /// onPickup; a unit lying in the world is destroyed on every client.
        /// </summary>
        public void Pickup()
        {
            if (destroyed || string.IsNullOrEmpty(storedObjectAssetPath))
                return;

            // With no room in the inventory the unit stays where it is.
            if (!Inventory.Instance.CanItemBeAddedToInventory(storedObjectAssetPath, storedObjectCanStack))
                return;

            Inventory.Instance.AddItemToInventory(storedObjectAssetPath, storedObjectAmount, storedObjectIsInfinite, false, storedObjectDurability, true);

            if (onPickup != null)
                onPickup.Invoke();
            else
                Destroy();
        }

        public void Destroy()
        {
            if (destroyed)
                return;

            if (GUID != Guid.Empty && StorageUnitManager.InstanceExists)
            {
                //Marked now so nothing else takes this unit before the RPC arrives
                destroyed = true;
                StorageUnitManager.Instance.DestroyStorageUnit(GUID.ToString());
            }
            else
            {
                // Without a GUID, as for a conveyor's item, or without a manager, there is nothing
                // to send, so the unit is destroyed here.
                Destroy_Networked();
            }
        }

        public void Destroy_Networked()
        {
            if (GUID != Guid.Empty && GUIDManager.InstanceExists)
                GUIDManager.Instance.DeregisterObject(this);

            // Set before the object is destroyed so OnDestroy skips its own deregistration.
            destroyed = true;
            isDragging = false;
            GameObject.Destroy(gameObject);
        }

        public void ReplicateStorageUnitToPlayer(int _playerNumber)
        {
            if (destroyed)
                return;

            // Sends this unit's current state, including velocities, despawn flag and GUID, to the
            // player with that number only.
            StorageUnitManager.Instance.CreateStorageUnit_Targeted(storedObjectAssetPath, storedObjectDurability, transform.position, transform.rotation, rb.velocity, rb.angularVelocity, canDespawn, GUID.ToString(), _playerNumber);
        }

        #endregion

        #region DRAGGING

        public void DragStart()
        {
            // A unit without a GUID, such as one on a conveyor, cannot be dragged, nor one already
            // held by anyone.
            if (destroyed || isDragging || isDraggedByOther || GUID == Guid.Empty || !PlayerCamera.InstanceExists)
                return;

            Transform cam = PlayerCamera.Instance.transform;
            // The camera distance at grab time is kept for the whole drag, so the unit is pulled
            // toward a point that far along the view direction.
            dragDistance = Vector3.Distance(cam.position, transform.position);
            if (dragDistance > maxDragDistance)
                return;

            isDragging = true;
            dragSyncTimer = 0f;
            StorageUnitManager.Instance.SetStorageUnitDragging(this, true);
        }

        protected void UpdateDrag()
        {
            Transform cam = PlayerCamera.Instance.transform;
            Vector3 target = cam.position + cam.forward * dragDistance;

            //Let go when the button is released or the unit is held back too far
            if (!Input.GetMouseButton(0) || Vector3.Distance(target, transform.position) > maxDragDistance)
            {
                DragEnd();
                return;
            }

            // Setting velocity rather than position keeps the unit under physics while dragged;
            // the pull grows with how far it lags.
            rb.velocity = (target - transform.position) * dragSpeed;

            dragSyncTimer += Time.deltaTime;
            // With 0.1 and frames of about 0.0167 s at 60 fps, a position goes out about every
            // sixth frame.
            if (dragSyncTimer >= dragSyncInterval)
            {
                dragSyncTimer = 0f;
                StorageUnitManager.Instance.SetStorageUnitPosition(this, transform.position);
            }
        }

        protected void DragEnd()
        {
            isDragging = false;
            // Final position and velocity are sent so other clients resume physics from where, and
            // how fast, it was let go.
            StorageUnitManager.Instance.SetStorageUnitDragging(this, false);
            StorageUnitManager.Instance.SetStorageUnitPosition(this, transform.position);
            StorageUnitManager.Instance.SetStorageUnitVelocity(this, rb.velocity);
        }

        /// <summary>
        /// Another player drags this unit: it follows their position updates instead of its own physics.
        /// </summary>
        public void SetIsDragging(bool _isDragging)
        {
            isDraggedByOther = _isDragging;
            // Kinematic while another player drags, so local physics does not fight the positions
            // they send; clearing it lets gravity act again.
            rb.isKinematic = _isDragging;
        }

        #endregion

        #region SAVING

        public bool IsSaveNecessary()
        {
            // Units being destroyed, without a GUID, or holding no item are left out of the save.
            return !destroyed && GUID != Guid.Empty && !string.IsNullOrEmpty(storedObjectAssetPath);
        }

        public void GenerateSaveFile()
        {
            StorageUnit_Save save = new StorageUnit_Save(GUID.ToString(), storedObjectAssetPath, storedObjectDurability, transform.position, transform.rotation, rb.velocity, rb.angularVelocity, canDespawn);
            saveString = JsonUtility.ToJson(save, true);
        }

        public void Save()
        {
            // The cache is regenerated only when empty, so fresh state needs a GenerateSaveFile
            // call first.
            if (saveString == string.Empty)
                GenerateSaveFile();

            string path = Path.Combine(SaveManager.Instance.storageUnitsSavePath, "su_" + GUID.ToString() + SaveManager.Instance.pSaveFileExtension);
            // The path is recorded as valid even when the write below is skipped.
            SaveManager.Instance.validPaths.Add(path);

            //Unit has not changed since the last save
            if (saveString == originalSaveString && File.Exists(path))
                return;

            originalSaveString = saveString;
            SaveManager.Instance.WriteFile(path, saveString);
        }

        #endregion
    }
}
