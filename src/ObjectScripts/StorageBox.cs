/*
 * A networked, placeable container with 24 slots that, on the master client, absorbs loose storage
 * units touching its trigger, stacks identical items up to the inventory stack size, and spills
 * its contents back into the world when destroyed. The master holds the contents: after each
 * change it serializes the occupied slots to JSON strings and sends them to the other clients,
 * which rebuild their slots wholesale in ReplicateContents_Networked, while a client that starts
 * later asks for a copy through PushStorageBoxData. Opening the box claims a single-user lock,
 * playerUser_ID, which is broadcast to everyone and cleared by the master once that player leaves
 * the room. The lock and the stored amount together decide whether the box can be picked up.
 * Contents are saved as one JSON file per occupied slot in a StoredItems folder and loaded back
 * into the slot index they record.
 */
using Game.EntityFramework;
using Game.Interaction;
using Game.InventoryFramework;
using Game.Networking;
using Game.Programming;
using Game.Saving;
using Game.Settings;
using Game.StorageUnitFramework;
using Game.Utilities;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Game.ObjectScripts
{
    public class StorageBox : PlaceableObject
    {
        #region VARIABLES

        /// <summary>
        /// Fixes the slot count at 24; it sizes storedItems here and in ResetObjectForCreation, and
        /// sizes the snapshot array in ReplicateContents_Networked.
        /// </summary>
        [Header("Storage box settings")] [SerializeField] protected const int slotCount = 24;

        /// <summary>
        /// Each element is replaced in Awake and ResetObjectForCreation with a slot that knows this
        /// box and its own index; code elsewhere treats a slot whose storedItem is null as empty.
        /// </summary>
        public StorageBoxSlot[] storedItems = new StorageBoxSlot[slotCount];
        /// <summary>
        /// Added to the drop height in DropObject. DestroyObject raises it by 0.5 for each finite
        /// unit it spills, so the third unit appears 1.0 above dropPoint. Update sets it back to 0
        /// every frame.
        /// </summary>
        [HideInInspector] public float objectDropVertOffset;
        /// <summary>
        /// Filters the one-unit overlap sphere in WakeRBs.
        /// </summary>
        [SerializeField] protected LayerMask storageUnitDetectionMask;

        [Header("References")]
        [SerializeField]
        protected MeshRenderer lidRenderer;

        [SerializeField] protected Material lidWhite;
        [SerializeField] protected Material lidRed;
        [SerializeField] protected Material lidOrange;
        [SerializeField] protected Material lidYellow;
        [SerializeField] protected Material lidGreen;
        [SerializeField] protected Material lidCyan;
        [SerializeField] protected Material lidBlue;
        [SerializeField] protected Material lidPurple;
        [SerializeField] protected Material lidPink;
        [SerializeField] protected Material lidBlack;
        /// <summary>
        /// Spawn position and rotation for dropped units; its up axis and inverse transform also
        /// shape the optional force in DropObject.
        /// </summary>
        [SerializeField] protected Transform dropPoint;

        /// <summary>
        /// SetPlayerUserID_Networked rewrites this prompt's action title and overrideFullText
        /// whenever the lock changes.
        /// </summary>
        [SerializeField] protected InteractableObject intObj;

        /// <summary>
        /// Exposed number variable, overwritten every frame with the total stored amount.
        /// </summary>
        private MVariable_Number amountOfStoredItems;

        /// <summary>
        /// Storage units InputTriggered has already handled. A unit is added before the storability
        /// check, so a unit that was rejected while the box was full is not looked at again on
        /// later trigger calls.
        /// </summary>
        protected List<StorageUnit> processedSUs = new List<StorageUnit>();

        /// <summary>
        /// User id of the player who has the box open; an empty string means nobody holds it. It is
        /// compared against string.Empty throughout.
        /// </summary>
        [HideInInspector] public string playerUser_ID { get; protected set; }

        #endregion VARIABLES

        #region STANDARD

        /// <summary>
        /// Gives every slot a back-reference to this box and its index, so later code can index
        /// storedItems without null checks on the slots themselves.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            playerUser_ID = string.Empty;

            for (int i = 0; i < storedItems.Length; i++)
            {
                storedItems[i] = new StorageBoxSlot();
                storedItems[i].storageBox = this;
                storedItems[i].slotIndex = i;
            }
        }

        /// <summary>
        /// The master pushes its contents to everyone, while any other client asks the master for
        /// the current lock holder and contents. It passes its actor number so the reply goes only
        /// to that client.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            if (PhotonNetwork.IsMasterClient)
            {
                RefreshStorageVars();
            }

            if (!PhotonNetwork.IsMasterClient)
            {
                pView.RPC("PushStorageBoxData", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
            }
        }

        /// <summary>
        /// Registers the stored-amount variable with a starting value of 0; Update keeps it
        /// current.
        /// </summary>
        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            amountOfStoredItems = new MVariable_Number();
            amountOfStoredItems.SetupVariable("Amount of stored items", "The total amount of stored items.", this, 0);
        }

        /// <summary>
        /// Replaces the whole array with fresh empty slots, so a reused object starts with no
        /// contents.
        /// </summary>
        public override void ResetObjectForCreation()
        {
            base.ResetObjectForCreation();

            storedItems = new StorageBoxSlot[slotCount];

            for (int i = 0; i < storedItems.Length; i++)
            {
                storedItems[i] = new StorageBoxSlot();
                storedItems[i].storageBox = this;
                storedItems[i].slotIndex = i;
            }
        }

        /// <summary>
        /// Recomputes the pick-up state every frame. A box holding anything cannot be picked up. An
        /// empty box becomes pick-upable only when nobody holds the lock; otherwise the flag keeps
        /// the value SetPlayerUserID_Networked gave it.
        /// </summary>
        protected override void Update()
        {
            base.Update();

            // Reset here so the height built up while spilling contents does not carry over to
            // later drops.
            objectDropVertOffset = 0f;

            if (GetStoredItems() > 0)
            {
                canBePickedUp = false;
                noPickUpReason = "Contains items";
            }
            else if (playerUser_ID == string.Empty)
            {
                canBePickedUp = true;
            }

            // Only the master clears a lock left by a player who has left the room;
            // SetPlayerUserID sends the release to every client.
            if (PhotonNetwork.IsMasterClient)
            {
                if (playerUser_ID != string.Empty && !NetworkedGameManager.IsPlayerInRoom(playerUser_ID))
                {
                    SetPlayerUserID(string.Empty);
                }
            }

            // This is the summed amount, not the number of occupied slots.
            amountOfStoredItems.SetValue(GetStoredItems());
        }

        #endregion STANDARD

        #region STORAGE BOX

        /// <summary>
        /// Turns slots whose item amount has reached zero back into empty (null) slots, which
        /// GetAmountOfFreeSlots and CanItemBeStored then count as free.
        /// </summary>
        public void CheckForZeroedItems()
        {
            int count = storedItems.Length;
            for (int i = 0; i < count; i++)
            {
                if (storedItems[i].storedItem != null)
                {
                    if (storedItems[i].storedItem.amount == 0)
                    {
                        storedItems[i].storedItem = null;
                    }
                }
            }
        }

        /// <summary>
        /// Sums item amounts over all slots; slots holding 5 and 3 give 8, and empty slots add
        /// nothing.
        /// </summary>
        public int GetStoredItems()
        {
            int total = 0;
            for (int i = 0; i < storedItems.Length; i++)
            {
                if (storedItems[i].storedItem != null)
                {
                    total += storedItems[i].storedItem.amount;
                }
            }
            return total;
        }

        /// <summary>
        /// Before the base destruction, every occupied slot is turned back into world storage
        /// units, each spawned without force at the drop point.
        /// </summary>
        [PunRPC]
        public override void DestroyObject(bool replicate = true)
        {
            for (int i = 0; i < storedItems.Length; i++)
            {
                if (storedItems[i].storedItem != null)
                {
                    if (!storedItems[i].storedItem.isInfinite)
                    {
                        // A finite item spawns one unit per counted amount. The height offset
                        // keeps growing across all slots, so an amount of 3 followed by an amount
                        // of 2 spawns units at 0, 0.5, 1.0, 1.5 and 2.0.
                        for (int x = 0; x < storedItems[i].storedItem.amount; x++)
                        {
                            DropObject(storedItems[i].storedItem.objectAssetPath, false, false, storedItems[i].storedItem.durability);
                            objectDropVertOffset += 0.5f;
                        }
                    }
                    else
                    {
                        // An infinite item is dropped once instead of once per amount.
                        DropObject(storedItems[i].storedItem.objectAssetPath, true, false, storedItems[i].storedItem.durability);
                    }
                }
            }

            base.DestroyObject(replicate);
        }

        /// <summary>
        /// Spawns one storage unit through StorageUnitManager at dropPoint, raised by
        /// objectDropVertOffset, with the drop point's rotation. A non-zero force is built only
        /// when addForce is set.
        /// </summary>
        public void DropObject(string assetPath, bool isInfinite, bool addForce, float durability)
        {
            Vector3 force = Vector3.zero;

            if (addForce)
            {
                force += dropPoint.up * 300f;

                // The integer overload of Random.Range excludes its upper bound, so the result is
                // 0 to 3, one value for each of the four direction branches.
                int random = Random.Range(0, 4);

                if (random == 0)
                {
                    force = Vector3.forward;
                }
                else if (random == 1)
                {
                    force = -Vector3.forward;
                }
                else if (random == 2)
                {
                    force = Vector3.right;
                }
                else
                {
                    force = -Vector3.right;
                }

                // Adds the chosen unit direction, scaled by 125 and converted into the drop
                // point's local space, to the direction itself.
                force += dropPoint.InverseTransformDirection(force * 125f);
            }

            Singleton<StorageUnitManager>.Instance.CreateStorageUnit(assetPath, durability, dropPoint.position + new Vector3(0f, objectDropVertOffset, 0f), dropPoint.rotation, Vector3.zero, Vector3.zero, force, Vector3.zero, false);
        }

        /// <summary>
        /// Opens the storage screen for the local player and claims the lock for everyone. It
        /// refuses while the lock belongs to a player who is still in the room, including the local
        /// player. A lock left by a player who has departed is ignored.
        /// </summary>
        public virtual void Interacted()
        {
            if (playerUser_ID != string.Empty && NetworkedGameManager.IsPlayerInRoom(playerUser_ID))
            {
                return;
            }

            Inventory.Instance.OpenStorageScreen("Storage Box", this);
            SetPlayerUserID(PhotonNetwork.LocalPlayer.UserId);
        }

        /// <summary>
        /// Master-only intake for the box's trigger. It accepts a collider on the "StorageUnit"
        /// layer, finds its StorageUnit and skips units already processed or parented under a
        /// PlaceableObject. It checks that the item fits and that the unit is not destroyed, stores
        /// one unit of it, then destroys the world unit and pushes the new contents to the other
        /// clients.
        /// </summary>
        public virtual void InputTriggered(Collider other)
        {
            if (!enabled)
            {
                return;
            }

            // Only the master changes contents here; other clients receive them through
            // ReplicateContents_Networked.
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            if (other.gameObject.layer == LayerMask.NameToLayer("StorageUnit"))
            {
                StorageUnit SU = other.gameObject.GetComponentInParent<StorageUnit>();

                if (processedSUs.Contains(SU))
                {
                    return;
                }

                // Units that sit under a PlaceableObject in the hierarchy are left alone.
                if (SU.GetComponentInParent<PlaceableObject>())
                {
                    return;
                }

                // Recorded before the storability check, so the same unit firing the trigger
                // repeatedly is handled at most once.
                processedSUs.Add(SU);

                if (SU != null && CanItemBeStored(SU.storedObjectAssetPath, SU.storedObjectCanStack) && !SU.destroyed)
                {
                    // Stackable items first go onto the lowest-index slot with the same asset path
                    // that is still below Inventory.Instance.stackSize. With a stack size of 10
                    // and slots holding 10 and 4 of that path, the second slot becomes 5. A new
                    // slot is used only when no such slot exists.
                    if (SU.storedObjectCanStack)
                    {
                        bool foundAnExistingSlot = false;

                        for (int i = 0; i < storedItems.Length; i++)
                        {
                            if (storedItems[i].storedItem != null)
                            {
                                if (storedItems[i].storedItem.objectAssetPath == SU.storedObjectAssetPath && storedItems[i].storedItem.amount < Inventory.Instance.stackSize)
                                {
                                    storedItems[i].storedItem.ChangeAmount(1);
                                    foundAnExistingSlot = true;
                                    break;
                                }
                            }
                        }

                        if (!foundAnExistingSlot)
                        {
                            InventoryItem newInvItem = new InventoryItem(SU.storedObjectAssetPath, 1, false, SU.storedObjectDurability, null);

                            //  else insert it into a new slot
                            for (int i = 0; i < storedItems.Length; i++)
                            {
                                if (storedItems[i].storedItem == null)
                                {
                                    storedItems[i].SetNewStoredItem(newInvItem.objectAssetPath, newInvItem.amount, newInvItem.durability);

                                    // Slot UI is created only when this box's screen is the one
                                    // open on this client.
                                    if (Inventory.Instance.pOpenedStorageBox != this)
                                    {
                                        break;
                                    }

                                    storedItems[i].storedItem.CreateUI(null);
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        InventoryItem newInvItem = new InventoryItem(SU.storedObjectAssetPath, 1, false, SU.storedObjectDurability, null);

                        //  else insert it into a new slot
                        for (int i = 0; i < storedItems.Length; i++)
                        {
                            if (storedItems[i].storedItem == null)
                            {
                                storedItems[i].SetNewStoredItem(newInvItem.objectAssetPath, newInvItem.amount, newInvItem.durability);

                                if (Inventory.Instance.pOpenedStorageBox != this)
                                {
                                    break;
                                }

                                storedItems[i].storedItem.CreateUI(null);
                                break;
                            }
                        }
                    }

                    // The world unit is removed only after a slot has been filled.
                    // RefreshStorageVars then wakes nearby units and replicates; the explicit
                    // ReplicateContents call sends the contents again.
                    SU.Destroy();
                    RefreshStorageVars();
                    ReplicateContents();
                }
            }
        }

        /// <summary>
        /// Stores one unit of the given asset path with the same stacking and first-empty-slot
        /// rules as InputTriggered, then wakes nearby units and replicates. When CanItemBeStored
        /// refuses, nothing happens and no error is raised.
        /// </summary>
        public void InsertItem(string assetPath, bool canStack, float durability)
        {
            if (CanItemBeStored(assetPath, canStack))
            {
                if (canStack)
                {
                    bool foundAnExistingSlot = false;

                    for (int i = 0; i < storedItems.Length; i++)
                    {
                        if (storedItems[i].storedItem != null)
                        {
                            if (storedItems[i].storedItem.objectAssetPath == assetPath && storedItems[i].storedItem.amount < Inventory.Instance.stackSize)
                            {
                                storedItems[i].storedItem.ChangeAmount(1);
                                foundAnExistingSlot = true;
                                break;
                            }
                        }
                    }

                    if (!foundAnExistingSlot)
                    {
                        InventoryItem newInvItem = new InventoryItem(assetPath, 1, false, durability, null);

                        //  else insert it into a new slot
                        for (int i = 0; i < storedItems.Length; i++)
                        {
                            if (storedItems[i].storedItem == null)
                            {
                                storedItems[i].SetNewStoredItem(newInvItem.objectAssetPath, newInvItem.amount, newInvItem.durability);

                                if (Inventory.Instance.pOpenedStorageBox != this)
                                {
                                    break;
                                }

                                storedItems[i].storedItem.CreateUI(null);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    InventoryItem newInvItem = new InventoryItem(assetPath, 1, false, durability, null);

                    //  else insert it into a new slot
                    for (int i = 0; i < storedItems.Length; i++)
                    {
                        if (storedItems[i].storedItem == null)
                        {
                            storedItems[i].SetNewStoredItem(newInvItem.objectAssetPath, newInvItem.amount, newInvItem.durability);

                            if (Inventory.Instance.pOpenedStorageBox != this)
                            {
                                break;
                            }

                            storedItems[i].storedItem.CreateUI(null);
                            break;
                        }
                    }
                }

                RefreshStorageVars();
            }
        }

        /// <summary>
        /// Bounds-checked RPC that changes one slot's amount through the slot itself. The sender
        /// forwards it to the other clients with replicate set to false, so receivers apply it
        /// without sending it on again.
        /// </summary>
        [PunRPC]
        public void ChangeStoredItemSlotAmount(int slotIndex, int change, bool replicate = true)
        {
            if (slotIndex < 0 || slotIndex >= storedItems.Length || storedItems[slotIndex] == null)
            {
                return;
            }

            storedItems[slotIndex].ChangeStoredItemAmount_Internal(change);

            if (replicate)
            {
                pView.RPC("ChangeStoredItemSlotAmount", RpcTarget.Others, slotIndex, change, false);
            }
        }

        /// <summary>
        /// An empty asset path is always refused. Any empty slot accepts any item. When the box is
        /// full, a stackable item still fits if some slot holds the same path below the stack size:
        /// with all 24 slots occupied, one of them at 9 of that path and a stack size of 10, the
        /// result is true.
        /// </summary>
        public bool CanItemBeStored(string assetPath, bool canStack)
        {
            if (assetPath == string.Empty)
            {
                return false;
            }

            if (GetAmountOfFreeSlots() > 0)
            {
                return true;
            }

            if (canStack)
            {
                for (int i = 0; i < storedItems.Length; i++)
                {
                    if (storedItems[i].storedItem != null && storedItems[i].storedItem.objectAssetPath == assetPath && storedItems[i].storedItem.amount < Inventory.Instance.stackSize)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Counts only null slots; a slot holding an item with amount 0 counts as occupied here,
        /// unlike in GetFirstFreeSlotIndex.
        /// </summary>
        protected int GetAmountOfFreeSlots()
        {
            int total = 0;
            for (int i = 0; i < storedItems.Length; i++)
            {
                if (storedItems[i].storedItem == null)
                {
                    total++;
                }
            }
            return total;
        }

        /// <summary>
        /// Returns the lowest index whose slot is null or holds a zero amount, or -1 when every
        /// slot holds a positive amount.
        /// </summary>
        public int GetFirstFreeSlotIndex()
        {
            for (int i = 0; i < storedItems.Length; i++)
            {
                if (storedItems[i].storedItem == null || storedItems[i].storedItem.amount == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Serializes each occupied slot as an InventoryItem_Save JSON string that keeps its slot
        /// index. The infinite flag is written as false. The default -1 sends the strings to all
        /// other clients; any other value is an actor number, and nothing is sent if that player is
        /// not in the room.
        /// </summary>
        protected void ReplicateContents(int plrToReplicateTo = -1)
        {
            List<string> data = new List<string>();

            for (int i = 0; i < storedItems.Length; i++)
            {
                if (storedItems[i].storedItem != null)
                {
                    InventoryItem_Save save = new InventoryItem_Save(storedItems[i].storedItem.objectAssetPath, storedItems[i].storedItem.amount, false, i, storedItems[i].storedItem.durability);
                    string savedata = JsonUtility.ToJson(save, false);
                    data.Add(savedata);
                }
            }

            string[] STORE_ARRAY = data.ToArray();

            if (plrToReplicateTo == -1)
            {
                pView.RPC("ReplicateContents_Networked", RpcTarget.Others, new object[]
                {
                    STORE_ARRAY
                });
            }
            else
            {
                Photon.Realtime.Player plrToReplicateToRef = PhotonNetwork.CurrentRoom.GetPlayer(plrToReplicateTo);

                if (plrToReplicateToRef != null)
                {
                    pView.RPC("ReplicateContents_Networked", plrToReplicateToRef, new object[]
                    {
                        STORE_ARRAY
                    });
                }
            }
        }

        /// <summary>
        /// Runs on the master at a client's request. It sends that player the current lock holder
        /// and then the contents, both targeted at that player alone.
        /// </summary>
        [PunRPC]
        protected void PushStorageBoxData(int plrIndex)
        {
            Photon.Realtime.Player plr = PhotonNetwork.CurrentRoom.GetPlayer(plrIndex);

            if (plr != null)
            {
                pView.RPC("SetPlayerUserID_Networked", plr, playerUser_ID);
            }

            // Runs even when plr is null; ReplicateContents then finds no such player and sends
            // nothing.
            ReplicateContents(plrIndex);
        }

        /// <summary>
        /// Replaces this client's contents wholesale with the master's copy. Photon delivers the
        /// array as an object, so it is enumerated and converted back to strings. Every existing
        /// slot's UI is removed and the slot cleared, each entry is loaded into its recorded slot,
        /// and UI is rebuilt if this box's screen is open.
        /// </summary>
        [PunRPC]
        protected void ReplicateContents_Networked(object items_Serialized)
        {
            string[] STORE_ARRAY = ((System.Collections.IEnumerable)items_Serialized).Cast<object>().Select(x => x.ToString()).ToArray();

            InventoryItem[] InventoryItems_BeforeLoad = new InventoryItem[slotCount];
            for (int i = 0; i < storedItems.Length; i++)
            {
                InventoryItems_BeforeLoad[i] = storedItems[i].storedItem;
            }

            for (int i = 0; i < storedItems.Length; i++)
            {
                if (storedItems[i].storedItem != null)
                {
                    storedItems[i].storedItem.RemoveUI();
                }
                storedItems[i].storedItem = null;
            }

            for (int i = 0; i < STORE_ARRAY.Length; i++)
            {
                InventoryItem_Save load = JsonUtility.FromJson<InventoryItem_Save>(STORE_ARRAY[i]);
                if (load != null)
                {
                    // Out-of-range indices are clamped rather than dropped: 30 lands in slot 23
                    // and -2 in slot 0.
                    int loadIndex = Mathf.Clamp(load.inventoryIndex, 0, storedItems.Length - 1);
                    InventoryItem loadInvItem = new InventoryItem(load, storedItems[loadIndex]);
                    storedItems[loadIndex].SetNewStoredItem(loadInvItem.objectAssetPath, loadInvItem.amount, loadInvItem.durability);
                }
            }

            if (Inventory.Instance.pOpenedStorageBox == this)
            {
                for (int i = 0; i < storedItems.Length; i++)
                {
                    if (storedItems[i].storedItem != null)
                    {
                        storedItems[i].storedItem.CreateUI(null);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the object's folder name from entityName and the first six characters of its
        /// GUID, made file-safe. Each occupied slot is written as indented JSON to StoredItems
        /// inside that folder, and both the folder and every file are registered in
        /// SaveManager.validPaths.
        /// </summary>
        public override void Save(string parentPath)
        {
            string myDirectoryName = entityName + " " + GUID.ToString().Substring(0, 6);
            myDirectoryName = SaveManager.Instance.GenerateFilesafeName_IgnoreDupes(myDirectoryName);

            base.Save(parentPath);

            // Directory.CreateDirectory does nothing if the folder already exists.
            string itemsDirectory = Path.Combine(Path.Combine(parentPath, myDirectoryName), "StoredItems");
            Directory.CreateDirectory(itemsDirectory);
            SaveManager.Instance.validPaths.Add(itemsDirectory);

            for (int i = 0; i < storedItems.Length; i++)
            {
                if (storedItems[i].storedItem != null)
                {
                    InventoryItem_Save itemSave = new InventoryItem_Save(storedItems[i].storedItem.objectAssetPath, storedItems[i].storedItem.amount, storedItems[i].storedItem.isInfinite, i, storedItems[i].storedItem.durability);
                    string filename = storedItems[i].storedItem.objectName + " " + i;
                    filename = SaveManager.Instance.GenerateFilesafeName_IgnoreDupes(filename);
                    string fullPath = Path.Combine(itemsDirectory, filename) + SaveManager.Instance.pSaveFileExtension;

                    try
                    {
                        File.WriteAllText(fullPath, JsonUtility.ToJson(itemSave, true));
                    }
                    catch (IOException)
                    {
                        Debug.LogWarning("Error saving text file: System.IO.IOException");
                    }

                    // The path is registered even when the write above failed with an IOException;
                    // other exception types are not caught and stop the save.
                    SaveManager.Instance.validPaths.Add(fullPath);
                }
            }
        }

        /// <summary>
        /// Loads base state first, then fills slots from every file in the StoredItems folder;
        /// without that folder the box stays empty.
        /// </summary>
        public override void Load(string loadedString, string pathToObjectFolder)
        {
            base.Load(loadedString, pathToObjectFolder);

            if (!Directory.Exists(Path.Combine(pathToObjectFolder, "StoredItems")))
            {
                return;
            }

            //  Load storage box item contents
            string[] storedItemPaths = Directory.GetFiles(Path.Combine(pathToObjectFolder, "StoredItems"));

            for (int i = 0; i < storedItemPaths.Length; i++)
            {
                string itemPath = Path.Combine(Path.Combine(pathToObjectFolder, "StoredItems"), storedItemPaths[i]);

                if (File.Exists(itemPath))
                {
                    string storedItemContents = File.ReadAllText(itemPath);

                    InventoryItem_Save storedItemData = null;

                    // Files whose JSON is rejected with an ArgumentException are skipped rather
                    // than aborting the load.
                    try
                    {
                        storedItemData = JsonUtility.FromJson<InventoryItem_Save>(storedItemContents);
                    }
                    catch (System.ArgumentException)
                    {
                        continue;
                    }

                    // Blacklisted asset paths are logged and left out of the box.
                    if (GameManager.Instance.IsItemBlacklisted(storedItemData.objectAssetPath))
                    {
                        Debug.LogWarning("Item (" + storedItemData.objectAssetPath + ") is blacklisted. Removing.");
                        continue;
                    }

                    // The saved slot index is clamped into 0 to 23 the same way as in
                    // ReplicateContents_Networked.
                    storedItems[Mathf.Clamp(storedItemData.inventoryIndex, 0, storedItems.Length - 1)].SetNewStoredItem(storedItemData.objectAssetPath, storedItemData.amount, storedItemData.durability);
                }
            }
        }

        #endregion STORAGE BOX

        #region NETWORKING

        /// <summary>
        /// Gives the same sum as GetStoredItems; skipping zero amounts does not change the total.
        /// </summary>
        public int GetAmountOfStoredItems()
        {
            int result = 0;

            for (int i = 0; i < storedItems.Length; i++)
            {
                if (storedItems[i].storedItem != null)
                {
                    if (storedItems[i].storedItem.amount != 0)
                    {
                        result += storedItems[i].storedItem.amount;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Wakes nearby storage units and then sends the contents to every other client.
        /// </summary>
        public void RefreshStorageVars()
        {
            WakeRBs();
            ReplicateContents();
        }

        /// <summary>
        /// Wakes the Rigidbody above each collider within one unit of the box's position that
        /// passes storageUnitDetectionMask and has a StorageUnit in its parents, so units resting
        /// there resume simulation.
        /// </summary>
        protected void WakeRBs()
        {
            Collider[] overlaps = Physics.OverlapSphere(transform.position, 1f, storageUnitDetectionMask);

            for (int i = 0; i < overlaps.Length; i++)
            {
                if (overlaps[i].gameObject.GetComponentInParent<StorageUnit>() != null)
                {
                    overlaps[i].gameObject.GetComponentInParent<Rigidbody>().WakeUp();
                }
            }
        }

        /// <summary>
        /// RpcTarget.All also runs the RPC on the sending client, so the local state changes along
        /// with everyone else's.
        /// </summary>
        public void SetPlayerUserID(string id)
        {
            pView.RPC("SetPlayerUserID_Networked", RpcTarget.All, id);
        }

        /// <summary>
        /// Applies the lock on this client. Clearing it makes the box pick-upable (Update still
        /// blocks pick-up while anything is stored) and restores the "open storage box" prompt.
        /// Setting it blocks pick-up and replaces the prompt with an in-use message.
        /// </summary>
        [PunRPC]
        protected void SetPlayerUserID_Networked(string id)
        {
            playerUser_ID = id;

            if (playerUser_ID == string.Empty)
            {
                canBePickedUp = true;
                intObj.SetActionTitle("open storage box");
                intObj.overrideFullText = false;
            }
            else
            {
                canBePickedUp = false;
                noPickUpReason = "Storage box is in use by another player";
                intObj.SetActionTitle("Currently in use by another player");
                intObj.overrideFullText = true;
            }
        }

        #endregion NETWORKING
    }
}
