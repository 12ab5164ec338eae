/*
 * Tracks the charge held in a fixed number of battery slots on a placed power object, drains it on
 * each power tick, and shows it through per-slot battery models and hover prompts. Awake fills
 * slotCharge with one empty entry per slot, and drains, inserts, removals, loads and network sets
 * each end in UpdateVisuals so the models match the list. Local changes are sent to other clients
 * through the parent PlaceableObject, and non-master clients request the current charges on Start.
 * When the total charge crosses to or from zero, onPowerRestored or onPowerDepleted is raised and
 * passed on to the parent PowerObject.
 */
using Game.EntityFramework;
using Game.Player;
using Game.Saving;
using Game.StorageUnitFramework;
using Game.Utilities;
using Game.Audio;
using Game.InventoryFramework;
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Game.Interaction;

namespace Game.Power
{
    public class BatteryPort : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] protected int slotCount = 4;
        [SerializeField] protected GameObject usedBatteryPrefab;

        [Header("References")]
        [SerializeField] protected List<GameObject> batteries = new List<GameObject>();
        [SerializeField] protected List<InteractableObject> intObjs = new List<InteractableObject>();

        /// <summary>
        /// Charge per slot, from 0 to FULL_CHARGE. Zero means the slot is empty and FULL_CHARGE
        /// means a fresh battery that can be taken out. Anything in between is a partly used
        /// battery that can be neither removed nor replaced.
        /// </summary>
        protected List<float> slotCharge = new List<float>();
        public static float FULL_CHARGE = 1000f; // This is the max charge that can be stored in a battery
        /// <summary>
        /// Holds the last JSON written or loaded. Save compares against it so unchanged data is not
        /// rewritten.
        /// </summary>
        protected string originalSaveString = string.Empty;

        [Header("Audio")]
        [SerializeField] protected AudioClip insertSound;
        [SerializeField] protected AudioClip engageSound;
        [SerializeField] protected AudioClip engageFailSound;

        [Header("Events")]
        public UnityEvent onPowerRestored;
        public UnityEvent onPowerDepleted;

        /// <summary>
        /// Exposes the live list, not a copy, so a caller that modifies it changes the port's state
        /// directly.
        /// </summary>
        public List<float> pSlotCharge { get { return slotCharge; } }

        protected virtual void Awake()
        {
            // Initialize slot charges
            for (int i = 0; i < slotCount; i++)
            {
                slotCharge.Add(0f);
            }
            UpdateVisuals();
        }
        protected virtual void Start()
        {
            // Request battery charge data
            if (!PhotonNetwork.IsMasterClient)
                GetComponentInParent<PlaceableObject>().SendBatteryPortData_Local();
        }

        /// <summary>
        /// Called every power drain tick. Drains batteries
        /// </summary>
        /// <param name="amount"></param>
        public virtual void DrainPower(float amount)
        {
            // Returning early on a zero total means an already empty port doesn't replay the fail
            // sound or re-raise onPowerDepleted on every tick.
            if (GetTotalPower() == 0f) return;

            // When the parent's network covers the consumption, the batteries keep their charge.
            if (GetComponentInParent<PowerObject>().consumptionMetByNetwork) return; // No need to drain if consumption is met

            // Drains slots in index order, taking as much as possible from each before moving on.
            // For example, charges [0, 1000, 1000, 1000] with amount 30 become [0, 970, 1000,
            // 1000]; slot 0 gives min(0, 30) = 0.
            for (int i = 0; i < slotCharge.Count; i++)
            {
                float prev = slotCharge[i];
                float toDrain = Mathf.Min(slotCharge[i], amount);
                slotCharge[i] -= toDrain;
                amount -= toDrain;

                // True only on the tick a slot goes from charged to empty, so each spent battery
                // is ejected exactly once.
                if (slotCharge[i] == 0f && prev > 0f)
                {
                    // Break battery
                    if (GetTotalPower() > 0f)
                        Singleton<AudioManager>.Instance.PlayEffectSound(transform.position, engageSound.name, 0.15f, Random.Range(0.9f, 1f), 1f, 60, RpcTarget.All);
                    
                    // The spent battery is spawned with a plain Instantiate at the slot model's
                    // pose. The slot model itself is hidden by UpdateVisuals further down.
                    Transform newBatt = Instantiate(usedBatteryPrefab).transform;

                    newBatt.position = batteries[i].transform.position;
                    newBatt.rotation = batteries[i].transform.rotation;

                    // Throw battery forward
                    newBatt.GetComponent<Rigidbody>().AddForce(-transform.forward * 1.3f, ForceMode.VelocityChange);
                    newBatt.GetComponent<Rigidbody>().AddTorque((transform.up) * Random.Range(-6f, 6f), ForceMode.VelocityChange);
                    newBatt.GetComponent<Rigidbody>().AddTorque((newBatt.forward) * Random.Range(-3f, 3f), ForceMode.VelocityChange);
                    newBatt.GetComponent<Rigidbody>().AddTorque((newBatt.right) * Random.Range(-3f, 3f), ForceMode.VelocityChange);
                }
            }

            // A leftover amount means the batteries could not cover this tick's whole request.
            // Both that and a zero total count as depletion.
            if (amount > 0f || GetTotalPower() == 0f) // Power is depleted
            {
                Singleton<AudioManager>.Instance.PlayEffectSound(transform.position, engageFailSound.name, 0.15f, Random.Range(1f, 1.05f), 1f, 60, RpcTarget.All);
                onPowerDepleted?.Invoke();

                // Power depleted
                if (GetComponentInParent<PowerObject>() != null) GetComponentInParent<PowerObject>().InvokeOnPowerDepleted(true);
            }

            UpdateVisuals();

            // Sends the new charges to other clients after every drain that passes the early
            // returns.
            GetComponentInParent<PlaceableObject>().SendBatteryPortDataToOthers();
        }

        /// <summary>
        /// Called when trying to add a single battey. Returns false if it can't be added
        /// </summary>
        public virtual void AddBattery(int slot)
        {
            // A battery can go only into an empty slot. A partly drained battery occupies the slot
            // until it runs out.
            if (slotCharge[slot] > 0f)
            {
                Debug.LogWarning("Slot is not empty!");
                return;
            }

            // The total is read before the slot is filled, so the restored events fire only on the
            // change from zero to non-zero.
            float prevAmount = GetTotalPower();

            // Fully recharge
            slotCharge[slot] = FULL_CHARGE;

            if (prevAmount == 0f)
            {
                // Power restored
                onPowerRestored?.Invoke();

                // Power reatored
                if (GetComponentInParent<PowerObject>() != null) GetComponentInParent<PowerObject>().InvokeOnPowerRestored(true);
            }

            UpdateVisuals();
            GetComponentInParent<PlaceableObject>().SendBatteryPortDataToOthers();
        }

        /// <summary>
        /// Take a battery out.
        /// </summary>
        public virtual void RemoveBattery(int slot)
        {
            // Only full batteries can be taken out, so a partly used charge never turns back into
            // an inventory item.
            if (slotCharge[slot] < FULL_CHARGE)
            {
                Debug.LogWarning("Battery is not full!");
                return;
            }

            // Empty the battery slot
            slotCharge[slot] = 0f;
            UpdateVisuals();

            GetComponentInParent<PlaceableObject>().SendBatteryPortDataToOthers();
        }

        /// <summary>
        /// Returns the total power across all batteries.
        /// </summary>
        public virtual float GetTotalPower()
        {
            float power = 0f;

            // Sums every slot; four full batteries give 4000.
            for (int i = 0; i < slotCharge.Count; i++)
            {
                power += slotCharge[i];
            }

            return power;
        }
        public bool HasFreeSlot()
        {
            for (int i = 0; i < slotCharge.Count; i++)
            {
                // A slot counts as free only at exactly zero, so partial batteries count as
                // occupied.
                if (slotCharge[i] == 0f)
                {
                    return true;
                }
            }
            return false;
        }

        protected virtual void UpdateVisuals()
        {
            for (int i = 0; i < slotCount; i++)
            {
                if (slotCharge[i] == 0f) // Empty slot
                {
                    batteries[i].gameObject.SetActive(false);
                }
                else // Partial or full charge slot
                {
                    batteries[i].gameObject.SetActive(true);
                    // Scales the slider's z axis by the charge fraction; for example, 250 of 1000
                    // gives 0.25.
                    batteries[i].transform.Find("SliderContainer/Slider").transform.localScale = new Vector3(1f, 1f, slotCharge[i] / FULL_CHARGE);
                }
            }
        }

        public void SlotHovered(int slot)
        {
            // The prompt follows the slot's state. overrideFullText is set only for the two states
            // where clicking does nothing.
            if (slotCharge[slot] == FULL_CHARGE) // Full battery - clicking removes battery
            {
                intObjs[slot].overrideFullText = false;
                intObjs[slot].SetActionTitle("remove battery");
            }
            else if (slotCharge[slot] == 0f) // Empty slot - clicking inserts battery (from inventory)
            {
                if (Singleton<Inventory>.Instance.GetAmountOfObject("Components/Battery/Battery") > 0) // Has battery in inventory
                {
                    intObjs[slot].overrideFullText = false;
                    intObjs[slot].SetActionTitle("insert battery");
                }
                else
                {
                    intObjs[slot].overrideFullText = true;
                    intObjs[slot].SetActionTitle("Requires battery");
                }
            }
            else // Partial charge - clicking does nothing
            {
                intObjs[slot].overrideFullText = true;
                // The cast truncates to a whole percent, so a charge of 437.9 shows as "43%".
                intObjs[slot].SetActionTitle((int)((slotCharge[slot] / FULL_CHARGE) * 100) + "%");
            } 
        }
        public void SlotInteracted(int slot)
        {
            // Follows the same three cases as SlotHovered, and a click on a partly charged slot is
            // ignored.
            if (slotCharge[slot] == FULL_CHARGE)
            {
                // Take battery out
                Singleton<Inventory>.Instance.AddItemToInventory("Components/Battery/Battery", 1, false);
                RemoveBattery(slot);
                Singleton<AudioManager>.Instance.PlayEffectSound(batteries[slot].transform.position, insertSound.name, 0.05f, Random.Range(1.3f, 1.4f), 1f, 25f, RpcTarget.All);

            }
            else if (slotCharge[slot] == 0)
            {
                // Put battery in
                if (Singleton<Inventory>.Instance.GetAmountOfObject("Components/Battery/Battery") > 0)
                {
                    // Takes one battery out of the inventory before AddBattery fills the slot to
                    // FULL_CHARGE.
                    Singleton<Inventory>.Instance.RemoveAmountOfObject("Components/Battery/Battery", 1);
                    AddBattery(slot);
                    Singleton<AudioManager>.Instance.PlayEffectSound(batteries[slot].transform.position, insertSound.name, 0.07f, Random.Range(0.9f, 1.1f), 1f, 25f, RpcTarget.All);
                }
            }
        }

        public virtual void Save(string parentPath)
        {
            // Generate save file
            string saveString = JsonUtility.ToJson(new BatteryPort_Save(slotCharge), true);

            // The path is registered on every call, whether or not the file is rewritten below.
            Singleton<SaveManager>.Instance.validPaths.Add(System.IO.Path.Combine(parentPath, "batterydata") + Singleton<SaveManager>.Instance.pSaveFileExtension);

            // Save it if changed
            if (saveString != originalSaveString)
            {
                originalSaveString = saveString;

                Singleton<SaveManager>.Instance.WriteFile(System.IO.Path.Combine(parentPath, "batterydata") + Singleton<SaveManager>.Instance.pSaveFileExtension,
                    saveString);
            }
        }

        public virtual void Load(BatteryPort_Save save, string _saveString)
        {
            // The saved list replaces slotCharge as is. Its length then sets how many slots the
            // loops over slotCharge visit, while UpdateVisuals still loops to slotCount.
            slotCharge = save.slotCharge;
            originalSaveString = _saveString;

            UpdateVisuals();
        }

        public virtual void DropBatteries()
        {
            // Spawning is left to the master client; on other clients the call does nothing.
            if (!PhotonNetwork.IsMasterClient) return;

            for (int i = 0; i < slotCharge.Count; i++)
            {
                // Create new full battery
                if (slotCharge[i] == FULL_CHARGE)
                    Singleton<StorageUnitManager>.Instance.CreateStorageUnit("Components/Battery/Battery", 0f,
                        batteries[i].transform.position, batteries[i].transform.rotation * Quaternion.Euler(90f, 0f, 0f),
                        Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, false, "");
            }
        }

        public virtual void SetSlotCharges(List<float> _slotCharges)
        {
            // Copies element by element instead of replacing the list, so the port keeps its own
            // slot count. For example, six incoming values on a four-slot port update only the
            // first four.
            for (int i = 0; i < _slotCharges.Count; i++)
            {
                if (slotCharge.Count > i)
                {
                    slotCharge[i] = _slotCharges[i];
                }
            }
            UpdateVisuals();
        }
    }
}
