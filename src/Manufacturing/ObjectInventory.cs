/*
 * Holds a machine's input, fuel and output item slots and keeps them in step across a Photon room.
 * Awake builds the slots from the serialized counts. On Start the master client applies the saved
 * slot JSON in saveFiles, while every other client asks the master, through
 * ReplicateInventoryDataToPlayer, to send each filled slot back as JSON that ParseSlotSaveFile
 * applies. Most changes are PunRPC methods with a replicate flag: the caller applies the change
 * and also sends the same call to the other clients with the flag set to false, so it is not sent
 * on again. Only the master runs Update, which moves output items one at a time into the first
 * connected machine output, and activeFuelRemaining reads power from a fuel slot, fuel tank or
 * battery port.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Game.UI;
using Game.InventoryFramework;
using Game.Saving;
using Game.Power;
using Game.EntityFramework;
using Game.Utilities;
using Photon.Pun;
using Photon.Realtime;

namespace Game.Manufacturing
{
    public class ObjectInventory : MonoBehaviour
    {
        // Saved as its int in ObjectInventorySlot_Save.slotType: 0 input, 1 fuel, 2 output
        public enum ObjectInfoSlotType { Input, Fuel, Output }

        // Reference
        public List<string> outputOptionAssetPaths = new List<string>(); // Base Scene

        [Header("Settings")]
        [SerializeField] [Range(0, 4)] protected int inputSlotCount;
        [SerializeField] [Range(0, 4)] protected int outputSlotCount;
        /// <summary>
        /// When true, Awake creates a fuel slot, and activeFuelRemaining reads the internal burn
        /// counter instead of the tank or battery.
        /// </summary>
        [SerializeField] protected bool hasFuelSlot;

        [Header("References")]
        [SerializeField] protected PlaceableObject ownerObj;
        public NewFuelTank pFuelTank { get { return fuelTank; } }
        [SerializeField] protected NewFuelTank fuelTank;
        public BatteryPort pBatteryPort { get { return batteryPort; } }
        [SerializeField] protected BatteryPort batteryPort;

        [Header("Progress stuff")]
        public bool pHasProgress { get { return hasProgress; } }
        [SerializeField] protected bool hasProgress;
        /// <summary>
        /// Reset to 0 in Awake and changed only through SetProgress; nothing in this class advances
        /// it.
        /// </summary>
        public float progress { get; protected set; }
        [SerializeField] protected string progressName = "Object Progress";
        public string pProgressName { get { return progressName; } }
        [SerializeField] protected Color progressColor = new Color32(225, 225, 230, 255);
        public Color pProgressColor { get { return progressColor; } }

        protected List<ObjectInventoryItemSlot> inputSlots = new List<ObjectInventoryItemSlot>();
        public List<ObjectInventoryItemSlot> pInputSlots { get { return inputSlots; } }
        protected List<ObjectInventoryItemSlot> outputSlots = new List<ObjectInventoryItemSlot>();
        public List<ObjectInventoryItemSlot> pOutputSlots { get { return outputSlots; } }
        protected ObjectInventoryItemSlot fuelSlot;
        public ObjectInventoryItemSlot pFuelSlot { get { return fuelSlot; } }

        /// <summary>
        /// Each entry is one JSON slot record; on the master client Load passes them in order to
        /// ParseSlotSaveFile.
        /// </summary>
        [HideInInspector] public List<string> saveFiles = new List<string>(); // Parsed from seperate file

        protected string selectedOutputItemAssetPath = string.Empty;

        /// <summary>
        /// Raised by InsertFuel and DrainFuel, and by the public InvokeOnPetrol methods further
        /// down.
        /// </summary>
        public Action onPowerInserted;
        public Action onPowerRestored;
        public Action onPowerDepleted;

        /// <summary>
        /// Fetched in Awake; every replicated call and every replay request is sent through it.
        /// </summary>
        private PhotonView pView;

        /// <summary>
        /// Chooses the source in a fixed order: the fuel slot's internal counter, then the tank
        /// fill, then the battery's total power, else 0. A machine with both a fuel slot and a tank
        /// reports only the slot counter here.
        /// </summary>
        public float activeFuelRemaining
        {
            get
            {
                if (hasFuelSlot)
                {
                    return activeFuelRemaining_Internal;
                }
                else if (fuelTank != null)
                {
                    return fuelTank.pCurrentFill;
                }
                else if (batteryPort != null)
                {
                    return batteryPort.GetTotalPower();
                }
                return 0;
            }
        }
        /// <summary>
        /// Set to 100 each time DrainFuelSlot burns a fuel item, lowered and clamped to 0–100 by
        /// DrainFuel, and restored from fuel slot records in ParseSlotSaveFile.
        /// </summary>
        protected float activeFuelRemaining_Internal; // Range(0, 100)

        protected virtual void Awake()
        {
            pView = GetComponent<PhotonView>();
            if (pView == null)
            {
                Debug.LogWarning("ObjectInventory can't find PhotonView!");
            }
            for (int i = 0; i < inputSlotCount; i++)
            {
                // The slot index i is what the save records and the replication RPCs use to
                // address this slot.
                ObjectInventoryItemSlot inputSlot = new ObjectInventoryItemSlot(string.Empty, 50, 0, i, this);
                inputSlots.Add(inputSlot);
            }
            if (hasFuelSlot)
            {
                // The only fuel slot, addressed as type 1 with index 0 in the save records and in
                // ChangeStoredItemAmount.
                fuelSlot = new ObjectInventoryItemSlot("Components/Coal/Coal", 50, 1, 0, this);
            }
            for (int i = 0; i < outputSlotCount; i++)
            {
                ObjectInventoryItemSlot outputSlot = new ObjectInventoryItemSlot(string.Empty, 50, 2, i, this);
                // Output slots get the list of selectable outputs and refuse direct player
                // insertion, so items reach them through Output_InsertItem.
                outputSlot.EnableOutputItemSelecting(outputOptionAssetPaths);
                outputSlot.SetPlayerCanInsertItems(false);
                outputSlots.Add(outputSlot);
            }

            progress = 0;
        }

        protected virtual void Start()
        {
            if (PhotonNetwork.IsMasterClient)
            {
                // The master holds the authoritative copy and restores it from saveFiles.
                Load();
            }
            else
            {
                // Other clients don't load the save themselves; they pass their actor number so
                // the master replies to them alone.
                pView.RPC("ReplicateInventoryDataToPlayer", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
            }
        }

        [PunRPC]
        protected void ReplicateInventoryDataToPlayer(int plrIndex)
        {
            // Looks up the requesting player so each slot record below is sent only to that
            // player.
            Photon.Realtime.Player targetPlr = PhotonNetwork.CurrentRoom.GetPlayer(plrIndex);
            // Empty slots send no record, so on the requester those slots stay as its own Awake
            // created them.
            for (int i = 0; i < inputSlots.Count; i++)
            {
                if (inputSlots[i].storedItem != null)
                {
                    string assetPath = inputSlots[i].storedItem.objectAssetPath;
                    int amount = inputSlots[i].storedItem.amount;
                    float durability = inputSlots[i].storedItem.durability;
                    // Arguments are slot index, slot type code 0 for input, then the item path,
                    // amount and durability.
                    ObjectInventorySlot_Save saveData = new ObjectInventorySlot_Save(i, 0, assetPath, amount, durability);
                    string saveFile = JsonUtility.ToJson(saveData, true);
                    pView.RPC("ParseSlotSaveFile", targetPlr, saveFile);
                }
            }
            if (fuelSlot != null)
            {
                if (fuelSlot.storedItem != null)
                {
                    string assetPath = fuelSlot.storedItem.objectAssetPath;
                    int amount = fuelSlot.storedItem.amount;
                    float durability = fuelSlot.storedItem.durability;
                    ObjectInventorySlot_Save saveData = new ObjectInventorySlot_Save(0, 1, assetPath, amount, durability);
                    string saveFile = JsonUtility.ToJson(saveData, true);
                    pView.RPC("ParseSlotSaveFile", targetPlr, saveFile);
                }
            }
            for (int i = 0; i < outputSlots.Count; i++)
            {
                if (outputSlots[i].storedItem != null)
                {
                    string assetPath = outputSlots[i].storedItem.objectAssetPath;
                    int amount = outputSlots[i].storedItem.amount;
                    float durability = outputSlots[i].storedItem.durability;
                    string selectedRecipe = outputSlots[i].selectedRecipeAssetPath;
                    // Output records use the output save type, which also carries the selected
                    // recipe; ParseSlotSaveFile reads it by parsing the same JSON a second time.
                    ObjectInventoryOutputSlot_Save saveData = new ObjectInventoryOutputSlot_Save(i, 2, assetPath, amount, durability, selectedRecipe);
                    string saveFile = JsonUtility.ToJson(saveData, true);
                    pView.RPC("ParseSlotSaveFile", targetPlr, saveFile);
                }
            }
        }

        protected virtual void Update()
        {
            // Only the master moves output items; other clients see the result through the
            // replicated ChangeOutputSlotAmount.
            if (!PhotonNetwork.IsMasterClient) { return; }

            // Moves items from the output slots to the connected machine output
            if (outputSlots.Count > 0)
            {
                // Each slot hands over at most one item per frame. A slot holding 5 items drains
                // over 5 frames if the output keeps accepting.
                for (int i = 0; i < outputSlots.Count; i++)
                {
                    if (outputSlots[i].storedItem != null)
                    {
                        if (outputSlots[i].storedItem.amount > 0)
                        {
                            // Only the first entry of machOuts receives items, even when several
                            // are connected.
                            if (ownerObj.machOuts.Count > 0) // Machine is connected
                            {
                                if (ownerObj.machOuts[0].CanAcceptItems(outputSlots[i].storedItem.objectAssetPath)) // Nest is not full or can accept the stored item
                                {
                                    ownerObj.machOuts[0].AddItem(outputSlots[i].storedItem.objectAssetPath, outputSlots[i].storedItem.durability, Vector3.zero, default(Quaternion));
                                    // Lowers the slot by one here and on all other clients.
                                    ChangeOutputSlotAmount(i, -1, true);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports true at the first input slot that fits: its restriction is empty or equals the
        /// path, and it has no item, holds the same stackable item below its stack limit, or holds
        /// a different item whose amount has dropped to 0.
        /// </summary>
        public bool CanItemBeInserted(string assetPath, int amount = 1)
        {
            for (int i = 0; i < inputSlots.Count; i++)
            {
                if (inputSlots[i].itemRestriction == string.Empty || inputSlots[i].itemRestriction == assetPath)
                {
                    if (inputSlots[i].storedItem != null)
                    {
                        if (inputSlots[i].storedItem.objectAssetPath == assetPath)
                        {
                            if (inputSlots[i].storedItem.amount < inputSlots[i].stackLimit && inputSlots[i].storedItem.canStack)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            // A slot that still holds another item's object counts as free once
                            // its amount reaches 0.
                            if (inputSlots[i].storedItem.amount == 0)
                            {
                                return true;
                            }
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        // The main replicated method for inserting into the inventory
        [PunRPC]
        public void InsertItem(string assetPath, int amount = 1, float durability = 100.0f, bool replicate = true)
        {
            if (!CanItemBeInserted(assetPath))
            {
                Debug.LogWarning("Item can't be inserted!");
                return;
            }
            if (replicate)
            {
                pView.RPC("InsertItem", RpcTarget.Others, assetPath, amount, durability, false);
            }
            // First pass tops up matching stacks one at a time or reuses an emptied slot. With a
            // stack limit of 50, a slot at 48 and amount 5, two increments bring it to 50 and the
            // remaining 3 move on to later slots.
            for (int i = 0; i < inputSlots.Count; i++)
            {
                if (inputSlots[i].itemRestriction == string.Empty || inputSlots[i].itemRestriction == assetPath)
                {
                    if (inputSlots[i].storedItem != null)
                    {
                        if (inputSlots[i].storedItem.objectAssetPath == assetPath)
                        {
                            if (inputSlots[i].storedItem.amount < inputSlots[i].stackLimit && inputSlots[i].storedItem.canStack)
                            {
                                for (int r = inputSlots[i].storedItem.amount; r < inputSlots[i].stackLimit; r++)
                                {
                                    inputSlots[i].ChangeStoredItemAmount(1);
                                    amount--;
                                    if (amount == 0)
                                    {
                                        return;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (inputSlots[i].storedItem.amount == 0)
                            {
                                // The reused slot takes the whole remaining amount in one step and
                                // the method ends.
                                inputSlots[i].SetNewStoredItem(assetPath, amount, durability);
                                // The item's UI is built only while the inventory display is
                                // showing this inventory.
                                if (Singleton<ObjectInventoryDisplay>.Instance.inventory == this)
                                {
                                    inputSlots[i].storedItem.CreateUI();
                                }
                                return;
                            }
                        }
                    }
                }
            }
            // Second pass puts whatever amount is still left into the first matching slot that has
            // no item object.
            for (int i = 0; i < inputSlots.Count; i++)
            {
                if (inputSlots[i].itemRestriction == string.Empty || inputSlots[i].itemRestriction == assetPath)
                {
                    if (inputSlots[i].storedItem == null)
                    {
                        if (inputSlots[i].itemRestriction == string.Empty || inputSlots[i].itemRestriction == assetPath)
                        {
                            inputSlots[i].SetNewStoredItem(assetPath, amount, durability);
                            if (Singleton<ObjectInventoryDisplay>.Instance.inventory == this)
                            {
                                inputSlots[i].storedItem.CreateUI();
                            }
                            break;
                        }
                    }
                }
            }
        }
        public int GetItemAmountInInputs(string assetPath)
        {
            int result = 0;
            // Adds up the amounts of that item across all input slots that hold it.
            for (int i = 0; i < inputSlotCount; i++)
            {
                if (inputSlots[i].storedItem != null)
                {
                    if (inputSlots[i].storedItem.objectAssetPath == assetPath)
                    {
                        result += inputSlots[i].storedItem.amount;
                    }
                }
            }
            return result;
        }
        // The main replicated method for removing from the inventory
        [PunRPC]
        public void RemoveAmountOfItem(string item, int amount, bool replicate = true)
        {
            if (replicate)
            {
                pView.RPC("RemoveAmountOfItem", RpcTarget.Others, item, amount, false);
            }
            for (int i = 0; i < inputSlots.Count; i++)
            {
                if (inputSlots[i].storedItem != null)
                {
                    if (inputSlots[i].storedItem.objectAssetPath == item)
                    {
                        if (inputSlots[i].storedItem.amount >= amount)
                        {
                            // Enough in this slot to finish, so the method stops here.
                            inputSlots[i].ChangeStoredItemAmount(-amount);
                            return;
                        }
                        else
                        {
                            // Takes everything from this slot and carries the rest over to the
                            // next matching slot.
                            amount -= inputSlots[i].storedItem.amount;
                            inputSlots[i].ChangeStoredItemAmount(-inputSlots[i].storedItem.amount);
                        }
                    }
                }
            }
        }

        // The replicated version of DrainFuel for the fuel item slot
        [PunRPC]
        public void DrainFuelSlot(float amount, bool replicate = true)
        {
            // Reads the stored item directly, so it expects the fuel slot to already hold an item
            // object.
            if (fuelSlot.storedItem.amount == 0)
            {
                Debug.LogWarning("No fuel remaining!");
                return;
            }
            // New item slot version of getting coal out of the furnace
            if (fuelSlot.storedItem.amount > 0)
            {
                // Burning one fuel item always gives a full counter of 100, whatever value was
                // left before.
                fuelSlot.storedItem.ChangeAmount(-1);
                // We already checked earlier to see if time to consume some more fuel or not
                // So just refill here
                activeFuelRemaining_Internal = 100.0f;
            }
            if (replicate)
            {
                pView.RPC("DrainFuelSlot", RpcTarget.Others, amount, false);
            }
        }
        public int GetFuelItemCount()
        {
            // Returns 0 when the fuel slot holds no item object.
            if (fuelSlot.storedItem == null) { return 0; }
            return fuelSlot.storedItem.amount;
        }

        public bool HasFuel()
        {
            // True while a burn is still running or while spare fuel items are waiting in the
            // slot.
            if (activeFuelRemaining > 0 || GetFuelItemCount() > 0) { return true; }
            return false;
        }

        // The replicated method for consuming 'power' from the furnace: [CURRENTLY CAN BE PETROL, COAL OR EXTERNAL POWER]
        [PunRPC]
        public void DrainFuel(float amount, bool replicate = true)
        {
            // Means we should try restock coal
            if (activeFuelRemaining <= 0.0f)
            {
                // With a fuel slot, an empty counter burns the next item; if none is left,
                // depletion is raised and nothing is drained.
                if (hasFuelSlot)
                {
                    if (!TryGetMoreFuel()) { onPowerDepleted?.Invoke(); return; }
                }
                else
                {
                    // Tank and battery machines with no power return here without draining or
                    // replicating.
                    return;
                }
            }
            
            // If we are at here, it means we can supply the power to the furnace
            // Different ways of calculating how the coal fuel will go away
            if (fuelTank != null)
            {
                // The tank gets the replicate flag and handles its own replication.
                fuelTank.ChangeAmount(-amount, replicate);
            }
            else if (batteryPort != null)
            {
                batteryPort.DrainPower(amount);
            }
            else
            {
                // Clamped so it never goes negative: 30 remaining minus a drain of 45 gives 0.
                activeFuelRemaining_Internal = Mathf.Clamp(activeFuelRemaining - amount, 0.0f, 100.0f);
            }

            // Invoke an ON POWER DEPLETED event if the nothing more can be restocked
            if (activeFuelRemaining == 0.0f)
            {
                // Depletion is raised only when no spare fuel item exists; with coal left in the
                // slot, the next DrainFuel burns it instead.
                if (!hasFuelSlot || fuelSlot.storedItem.amount == 0)
                {
                    if (onPowerDepleted != null)
                    {
                        onPowerDepleted();
                    }
                }
            }

            if (replicate)
            {
                pView.RPC("DrainFuel", RpcTarget.Others, amount, false);
            }
        }
        // This method can only be called from master client
        protected bool TryGetMoreFuel()
        {
            // Clever machines only have the one fuel source
            if (GetFuelItemCount() > 0)
            {
                // Burns one item and replicates it, then reports success so DrainFuel goes on to
                // drain.
                DrainFuelSlot(1, true);
                return true;
            }
            return false;
        }

        public bool CanFuelBeInserted(int amount = 1)
        {
            if (fuelSlot == null)
            {
                Debug.LogWarning("Fuel slot does not exist!");
                return false;
            }
            // Rejects an insert that would pass the stack limit: with a limit of 50 and 49 stored,
            // amount 1 fits and amount 2 does not.
            if (fuelSlot.storedItem.amount + amount > fuelSlot.stackLimit)
            {
                return false;
            }
            return true;
        }
        [PunRPC]
        public void InsertFuel(int amount = 1, bool replicate = true)
        {
            if (!CanFuelBeInserted(1))
            {
                Debug.LogWarning("Fuel can't be inserted!");
                return;
            }
            fuelSlot.storedItem.ChangeAmount(amount);
            
            // Restoration is raised only if the machine had run out, checked through the burn
            // counter, which adding items does not change.
            if (activeFuelRemaining == 0.0f)
            {
                if (onPowerRestored != null)
                {
                    onPowerRestored();
                }
            }
            // Raised on every successful insert, including when power was already available.
            if (onPowerInserted != null)
            {
                onPowerInserted();
            }
            if (replicate)
            {
                pView.RPC("InsertFuel", RpcTarget.Others, amount, false);
            }
        }

        /// <summary>
        /// Public wrappers that let outside code raise the same power events this class raises.
        /// </summary>
        public void InvokeOnPetrolRestored()
        {
            if (onPowerRestored != null)
            {
                onPowerRestored();
            }
        }
        public void InvokeOnPetrolDepleted()
        {
            // Depletion is held back while a battery port still reports stored power.
            if (batteryPort == null || batteryPort.GetTotalPower() == 0)
            {
                if (onPowerDepleted != null)
                {
                    onPowerDepleted();
                }
            }
        }
        public void InvokeOnPetrolInserted()
        {
            if (onPowerInserted != null)
            {
                onPowerInserted();
            }
        }

        // ##########################################################
        // #######            DEPOSIT OBJECT INVENTORY        #######
        // ##########################################################
        public bool Output_CanItemBeInserted(string assetPath)
        {
            for (int i = 0; i < outputSlots.Count; i++)
            {
                if (outputSlots[i].itemRestriction == string.Empty || outputSlots[i].itemRestriction == assetPath)
                {
                    if (outputSlots[i].storedItem != null)
                    {
                        if (outputSlots[i].storedItem.objectAssetPath == assetPath)
                        {
                            if (outputSlots[i].storedItem.amount < outputSlots[i].stackLimit &&
                                (outputSlots[i].storedItem.canStack || outputSlots[i].storedItem.amount == 0))
                            {
                                return true;
                            }
                        }
                        else
                        {
                            if (outputSlots[i].storedItem.amount == 0)
                            {
                                return true;
                            }
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        // The main replicated method for inserting into the inventory
        [PunRPC]
        public void Output_InsertItem(string assetPath, int amount = 1, float durability = 100.0f, bool replicate = true)
        {
            // Applies locally first and replicates at the end, and fills only the first slot that
            // fits before leaving the loop.
            if (!Output_CanItemBeInserted(assetPath))
            {
                Debug.LogWarning("Item can't be inserted!");
                return;
            }
            for (int i = 0; i < outputSlots.Count; i++)
            {
                if (outputSlots[i].itemRestriction == string.Empty || outputSlots[i].itemRestriction == assetPath)
                {
                    if (outputSlots[i].storedItem != null)
                    {
                        if (outputSlots[i].storedItem.objectAssetPath == assetPath)
                        {
                            if (outputSlots[i].storedItem.amount < outputSlots[i].stackLimit &&
                                (outputSlots[i].storedItem.canStack || outputSlots[i].storedItem.amount == 0))
                            {
                                // A matching stack grows by one on each call.
                                outputSlots[i].ChangeStoredItemAmount(1);
                                break;
                            }
                        }
                        else
                        {
                            if (outputSlots[i].storedItem.amount == 0)
                            {
                                // An emptied or never-used slot takes the full amount and
                                // durability in one step.
                                outputSlots[i].SetNewStoredItem(assetPath, amount, durability);
                                if (Singleton<ObjectInventoryDisplay>.Instance.inventory == this)
                                {
                                    outputSlots[i].storedItem.CreateUI();
                                }
                                break;
                            }
                        }
                    }
                    else
                    {
                        outputSlots[i].SetNewStoredItem(assetPath, amount, durability);
                        if (Singleton<ObjectInventoryDisplay>.Instance.inventory == this)
                        {
                            outputSlots[i].storedItem.CreateUI();
                        }
                        break;
                    }
                }
            }
            if (replicate)
            {
                pView.RPC("Output_InsertItem", RpcTarget.Others, assetPath, amount, durability, false);
            }
        }
        // The main replicated method for adding to the inventory output slots
        [PunRPC]
        protected void ChangeOutputSlotAmount(int slotIndex, int change, bool replicate = true)
        {
            // Uses the slot's internal change so the replication here is the only RPC sent for
            // this change; Update calls it with -1 after each hand-off.
            outputSlots[slotIndex].ChangeStoredItemAmount_Internal(change);
            if (replicate)
            {
                pView.RPC("ChangeOutputSlotAmount", RpcTarget.Others, slotIndex, change, false);
            }
        }

        // ##########################################################
        // #######            INVENTORY SAVING & LOADING      #######
        // ##########################################################

        protected void Load()
        {
            // Records are applied in list order, so a later record for the same slot replaces an
            // earlier one.
            for (int i = 0; i < saveFiles.Count; i++)
            {
                ParseSlotSaveFile(saveFiles[i]);
            }
        }
        [PunRPC]
        protected void ParseSlotSaveFile(string saveFile)
        {
            // Parsed first as the base record to read the slot type and index; output records are
            // parsed again below for their recipe.
            ObjectInventorySlot_Save slotSaveData = JsonUtility.FromJson<ObjectInventorySlot_Save>(saveFile);
            // When the owning placed object was loaded as a creation, input and fuel records are
            // skipped and output records restore only their selected recipe, not their items.
            bool decrementItemQuantities = GetComponentInParent<PlaceableObject>().loadedAsCreation;
            if (slotSaveData.slotType == 0 && !decrementItemQuantities)
            {
                // Out-of-range indexes are logged and skipped rather than creating new slots.
                if (slotSaveData.slotIndex < inputSlots.Count)
                {
                    inputSlots[slotSaveData.slotIndex].storedItem = new MachineInventoryItem(slotSaveData.storedItemAssetPath, slotSaveData.storedItemAmount, 
                        slotSaveData.storedItemDurability, this, inputSlots[slotSaveData.slotIndex]);
                }
                else
                {
                    Debug.LogWarning("Slot index out of range");
                }
            }
            else if (slotSaveData.slotType == 1 && !decrementItemQuantities)
            {
                if (fuelSlot != null)
                {
                    // A fuel record also restores how much of the current burn was left.
                    activeFuelRemaining_Internal = slotSaveData.activeFuelRemaining;
                    fuelSlot.storedItem = new MachineInventoryItem(slotSaveData.storedItemAssetPath, slotSaveData.storedItemAmount,
                        slotSaveData.storedItemDurability, this, fuelSlot);
                }
            }
            else if (slotSaveData.slotType == 2)
            {
                if (slotSaveData.slotIndex < outputSlots.Count)
                {
                    ObjectInventoryOutputSlot_Save displayData = JsonUtility.FromJson<ObjectInventoryOutputSlot_Save>(saveFile);

                    // An empty recipe path leaves the slot's selection unchanged.
                    if (displayData.selectedItemAssetPath != string.Empty)
                    {
                        outputSlots[slotSaveData.slotIndex].SetSelectedRecipeAssetPath(displayData.selectedItemAssetPath, false);
                    }
                    if (!decrementItemQuantities)
                    {
                        outputSlots[slotSaveData.slotIndex].storedItem = new MachineInventoryItem(slotSaveData.storedItemAssetPath, slotSaveData.storedItemAmount,
                            slotSaveData.storedItemDurability, this, outputSlots[slotSaveData.slotIndex]);
                    }
                }
                else
                {
                    Debug.LogWarning("Slot index out of range");
                }
            }
        }
        public void SetProgress(float _progress)
        {
            // Stored exactly as given, without clamping.
            progress = _progress;
        }

        public void SelectOutputItemAssetPath(string assetPath)
        {
            selectedOutputItemAssetPath = assetPath;
        }

        // Player can only remove items from input slots
        public int GetSlotItemCount(int slotIndex)
        {
            // Only input slot indexes are valid; out of range or empty slots report 0.
            if (slotIndex >= inputSlots.Count)
            {
                Debug.LogWarning("ItemSlot index out of range");
                return 0;
            }
            if (inputSlots[slotIndex].storedItem == null) { return 0; }
            return inputSlots[slotIndex].storedItem.amount;
        }
        // Local player only
        public void MoveItemsToInventory()
        {
            // Adds each slot's item, amount and durability to the local player's inventory; the
            // slots themselves are not changed here.
            for (int i = 0; i < inputSlots.Count; i++)
            {
                if (inputSlots[i].storedItem != null)
                {
                    Singleton<Inventory>.Instance.AddItemToInventory(inputSlots[i].storedItem.objectAssetPath, 
                        inputSlots[i].storedItem.amount, false, false, inputSlots[i].storedItem.durability);
                }
            }
            if (hasFuelSlot && fuelSlot != null)
            {
                if (fuelSlot.storedItem != null)
                {
                    Singleton<Inventory>.Instance.AddItemToInventory(fuelSlot.storedItem.objectAssetPath, 
                        fuelSlot.storedItem.amount, false, false, fuelSlot.storedItem.durability);
                }
            }
            for (int i = 0; i < outputSlots.Count; i++)
            {
                if (outputSlots[i].storedItem != null)
                {
                    Singleton<Inventory>.Instance.AddItemToInventory(outputSlots[i].storedItem.objectAssetPath, 
                        outputSlots[i].storedItem.amount, false, false, outputSlots[i].storedItem.durability);
                }
            }
        }
        // 0 => input slot, 1 => fuel slot, 2 => output slot
        [PunRPC]
        public void ChangeStoredItemAmount(int slotType, int slotIndex, int change, bool replicate = true)
        {
            // Slot type codes match the save records; for the fuel slot the index is not used, and
            // any other code changes nothing but is still replicated.
            if (slotType == 0)
            {
                inputSlots[slotIndex].ChangeStoredItemAmount_Internal(change);
            }
            else if (slotType == 1)
            {
                fuelSlot.ChangeStoredItemAmount_Internal(change);
            }
            else if (slotType == 2)
            {
                outputSlots[slotIndex].ChangeStoredItemAmount_Internal(change);
            }
            if (replicate)
            {
                pView.RPC("ChangeStoredItemAmount", RpcTarget.Others, slotType, slotIndex, change, false);
            }
        }
        [PunRPC]
        public void SetOutputRecipeAssetPath(int slotIndex, string recipe, bool replicate = true)
        {
            // Changes the recipe through the slot's internal setter, then replicates it to other
            // clients.
            outputSlots[slotIndex].SetSelectedRecipeAssetPath_Internal(recipe);
            if (replicate)
            {
                pView.RPC("SetOutputRecipeAssetPath", RpcTarget.Others, slotIndex, recipe, false);
            }
        }
    }
}
