/*
 * Holds batteries in a fixed list of slot transforms and engages one at a time, with a charge from
 * 0 to 100 that Drain lowers. When the engaged battery reaches zero, it is hidden and freed, and
 * the lowest-indexed remaining battery is engaged. If none is left while the port is on, the
 * display flashes red and onPowerLost fires. Setting poweredDirectly bypasses the batteries
 * entirely. The occupied slots, engaged index and charge are saved as JSON through PowerPort_Save
 * and restored by Load or SetPowerData.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Photon.Pun;
using Game;
using Game.Audio;
using Game.Saving;
using Game.InventoryFramework;
using Game.StorageUnitFramework;
using Game.Interaction;
using Game.Utilities;
using Game.EntityFramework;

namespace Game.Power
{
    public class PowerPort : MonoBehaviour
    {
        /// <summary>
        /// Charge of the engaged battery as a percentage: EngageNextSlot sets it to 100, Drain
        /// clamps it to 0–100, and the slider shows it divided by 100.
        /// </summary>
        protected float currentCharge;
        protected Coroutine flashCoroutine;
        [HideInInspector]
        public List<int> occupiedSlots = new List<int>();
        protected int engagedSlotIndex = -1; // If -1, then no battery is engaged
        protected bool isOn;
        /// <summary>
        /// While true, Drain does nothing and the display shows a full bar whatever the battery
        /// state.
        /// </summary>
        protected bool poweredDirectly;
        /// <summary>
        /// JSON of the last save written or loaded; while it is still empty, CanPreserveSaveFile
        /// returns false.
        /// </summary>
        protected string originalSaveString = string.Empty;

        [Header("References")]
        [SerializeField]
        protected List<Transform> slots = new List<Transform>();
        [SerializeField]
        protected Slider slider;
        [SerializeField]
        protected Text text;
        [SerializeField]
        protected Image sliderFill;
        [SerializeField]
        protected InteractableObject intObj;
        [SerializeField]
        protected Material batteryLightMat_off;
        [SerializeField]
        protected Material batteryLightMat_on;
        [SerializeField]
        protected Light redLight;
        [SerializeField]
        protected AudioClip insertSound;
        [SerializeField]
        protected AudioClip engageSound;
        [SerializeField]
        protected AudioClip engageFailSound;
        [SerializeField]
        protected PowerNode powerNode;

        [Header("Events")]
        [SerializeField]
        protected UnityEvent onPowerRestored;
        [SerializeField]
        protected UnityEvent onPowerLost;

        public float pCurrentCharge => currentCharge;
        public int pEngagedSlotIndex => engagedSlotIndex;
        public bool pIsOn => isOn;
        public bool pPoweredDirectly => poweredDirectly;

        protected virtual void Start()
        {
            UpdateDisplay();
        }
        [PunRPC]
        public void SetIsOn(bool on, bool replicate = true)
        {
            // As a local call with replicate true, the state is sent to others and applied here.
            // Calls with replicate false, such as a received RPC, only apply the state.
            if (replicate)
            {
                PhotonView _pv = GetComponent<PhotonView>();
                if (_pv != null) { _pv.RPC(nameof(SetIsOn), RpcTarget.Others, on, false); }
            }

            isOn = on;

            // Turning on engages the lowest occupied slot if nothing is engaged and the port is
            // not directly powered. If still nothing is engaged, the flash starts; the null check
            // prevents a second flashing coroutine.
            if (on)
            {
                if (engagedSlotIndex == -1 && !poweredDirectly) { EngageNextSlot(); }

                if (engagedSlotIndex == -1 && !poweredDirectly)
                {
                    if (flashCoroutine == null) { flashCoroutine = StartCoroutine(FlashDisplay()); }
                }
            }
            else
            {
                // Turning off stops the flash and the red light but keeps any engaged battery
                // engaged.
                if (flashCoroutine != null) { StopCoroutine(flashCoroutine); flashCoroutine = null; }
                redLight.enabled = false;
            }

            UpdateDisplay();
        }
        /// <summary>
        /// Applies the same state changes as SetIsOn with replicate false, without touching the
        /// PhotonView.
        /// </summary>
        public void SetIsOn_Networked(bool on)
        {
            isOn = on;

            if (on)
            {
                if (engagedSlotIndex == -1 && !poweredDirectly) { EngageNextSlot(); }

                if (engagedSlotIndex == -1 && !poweredDirectly)
                {
                    if (flashCoroutine == null) { flashCoroutine = StartCoroutine(FlashDisplay()); }
                }
            }
            else
            {
                if (flashCoroutine != null) { StopCoroutine(flashCoroutine); flashCoroutine = null; }
                redLight.enabled = false;
            }

            UpdateDisplay();
        }
        public void OnHovered()
        {
            // The port stays interactable in both branches. When there is no battery to insert,
            // overrideFullText shows a reason instead, and "All slots filled" takes precedence
            // over the empty-inventory message.
            if(Inventory.Instance.GetAmountOfObject("Components/Battery/Battery") > 0 && GetFirstFreeSlot() != -1)
            {
                intObj.overrideFullText = false;
                
                intObj.SetActionTitle("insert battery");
                // Each slot transform needs a child named "Outline" to highlight the slot the
                // battery would go into.
                intObj.SetObjectToOutline(slots[GetFirstFreeSlot()].Find("Outline").gameObject);
                intObj.interactable = true;
            }
            else
            {
                intObj.SetObjectToOutline(null);

                intObj.overrideFullText = true;
                if (GetFirstFreeSlot() == -1)
                { intObj.SetActionTitle("All slots filled"); }
                else
                { intObj.SetActionTitle("No batteries in inventory"); }
                
                intObj.interactable = true;
            }
        }
        protected int GetFirstFreeSlot()
        {
            // Returns the lowest index not in occupiedSlots, or -1 when all are taken. Example: 3
            // slots with {0, 2} occupied gives 1.
            for (int i = 0; i < slots.Count; i++)
            {
                if (!occupiedSlots.Contains(i)) { return i; }
            }
            return -1;
        }
        public void Interacted()
        {
            // Checking for a free slot first means no battery leaves the inventory when the port
            // is full.
            if (GetFirstFreeSlot() == -1) { return; }
            if (Inventory.Instance.GetAmountOfObject("Components/Battery/Battery") > 0)
            {
                Inventory.Instance.RemoveAmountOfObject("Components/Battery/Battery", 1);

                int slotIndex = GetFirstFreeSlot();
                // The insert sound plays for all clients at the target slot, with a random pitch
                // between 1 and 1.2.
                AudioManager.Instance.PlayEffectSound(slots[slotIndex].transform.position, insertSound.name, 0.07f, UnityEngine.Random.Range(1, 1.2f), 1f, 25, RpcTarget.All);

                // A missing PlaceableObject parent only logs a warning; the insertion still
                // proceeds.
                if (!GetComponentInParent<PlaceableObject>())
                {
                    Debug.LogWarning("PowerPort does not have a parent PlaceableObject.");
                }
                Interacted_Networked();      // Insert the battery taken from the inventory
            }
        }
        /// <summary>
        /// Inserts a battery into the first free slot without touching the inventory. A free slot
        /// must exist, which Interacted checks before calling.
        /// </summary>
        public void Interacted_Networked()
        {
            int _oldOccupiedSlotsCount = occupiedSlots.Count;
            int _newSlotIndex = GetFirstFreeSlot();

            slots[_newSlotIndex].Find("Battery").gameObject.SetActive(true);
            occupiedSlots.Add(_newSlotIndex);

            // Refreshes the prompt because the number of free slots just changed.
            OnHovered();

            // If the port is on and was flashing for lack of a battery, the flash is stopped and
            // the new battery is engaged at once.
            if (engagedSlotIndex == -1 && isOn && !poweredDirectly)
            {
                if (flashCoroutine != null) { StopCoroutine(flashCoroutine); redLight.enabled = false; flashCoroutine = null; }
                EngageNextSlot();
            }

            // onPowerRestored fires only on the change from zero batteries to at least one, and
            // not while powered directly.
            if (_oldOccupiedSlotsCount == 0 && occupiedSlots.Count > 0 && !poweredDirectly) { if (onPowerRestored != null) { onPowerRestored.Invoke(); } }

            UpdateDisplay();
        }
        protected void UpdateDisplay()
        {
            // Example: a charge of 75 gives a slider value of 0.75 and a colour halfway from
            // yellow to green. A charge of 25 gives 0.25 and a colour halfway from red to yellow.
            if (isOn == false)
            {
                slider.value = 0;
                text.text = string.Empty;
                return;
            }

            // Direct power shows a full bar in a fixed yellow-orange and skips the battery
            // readout.
            if (poweredDirectly)
            {
                slider.value = 1;
                sliderFill.color = new Color32(255, 207, 0, 255);
                return;
            }

            if (engagedSlotIndex != -1)
            {
                slider.value = currentCharge / 100;
                if (currentCharge >= 50)
                {
                    sliderFill.color = Color.Lerp(Color.yellow, Color.green, (currentCharge - 50) / 50);
                }
                else
                {
                    sliderFill.color = Color.Lerp(Color.red, Color.yellow, currentCharge / 50);
                }
            }

            // The text is cleared only when no batteries remain; otherwise it is left unchanged
            // here.
            if (occupiedSlots.Count <= 0) // If no batteries left, no battery port text
            {
                text.text = string.Empty;
            }
        }
        protected IEnumerator FlashDisplay()
        {
            // Each cycle lasts two seconds: one second with a red full bar and the red light on,
            // then one second with a transparent fill and the light off. Callers stop it through
            // flashCoroutine.
            while (gameObject != null)
            {
                if (isOn == false)
                {
                    StopCoroutine(flashCoroutine);
                    flashCoroutine = null;
                }

                slider.value = 1;
                sliderFill.color = Color.red;
                redLight.enabled = true;
                yield return new WaitForSeconds(1);

                sliderFill.color = new Color32(0, 0, 0, 0);
                redLight.enabled = false;
                yield return new WaitForSeconds(1);
            }
        }
        protected void EngageNextSlot()
        {
            if (engagedSlotIndex != -1) { return; } // If we somehow ended up wanting to engage a battery even though one was already engaged, then just cancel the method
            
            // Scans from index 0, so the lowest occupied slot is engaged regardless of insertion
            // order, and every newly engaged battery starts at full charge.
            for (int i = 0; i < slots.Count; i++)       // Engage the first occupied slot
            {
                if (occupiedSlots.Contains(i))
                {
                    slots[i].GetComponent<Animation>().Play("Battery_Engage");
                    slots[i].Find("Battery/Light").GetComponent<MeshRenderer>().material = batteryLightMat_on;
                    slots[i].Find("Battery/Point Light").GetComponent<Light>().enabled = true;
                    currentCharge = 100;
                    engagedSlotIndex = i;
                    AudioManager.Instance.PlayEffectSound(slots[i].transform.position, engageSound.name, 0.05f, UnityEngine.Random.Range(1, 1.05f), 1f, 35, RpcTarget.All);
                    return;
                }
            }
        }
        public void Drain(float amount)
        {
            // Example: with a charge of 3, Drain(5) clamps to 0 and calls BatteryFullyDrained.
            if (poweredDirectly) { return; }
            if (engagedSlotIndex == -1) { Debug.LogWarning("No battery engaged!"); return; }

            currentCharge = Mathf.Clamp(currentCharge - amount, 0, 100);

            if (currentCharge == 0) { BatteryFullyDrained(); }

            UpdateDisplay();
        }
        protected void BatteryFullyDrained()
        {
            if(engagedSlotIndex == -1) { Debug.LogWarning("No battery engaged!"); return; }

            // The drained battery is hidden, moved back to its unengaged local position and its
            // lights are turned off before its slot is freed.
            slots[engagedSlotIndex].Find("Battery").gameObject.SetActive(false);
            slots[engagedSlotIndex].Find("Battery").transform.localPosition = new Vector3(0, 0, -0.04632568f);
            slots[engagedSlotIndex].Find("Battery/Light").GetComponent<MeshRenderer>().material = batteryLightMat_off;
            slots[engagedSlotIndex].Find("Battery/Point Light").GetComponent<Light>().enabled = false;

            occupiedSlots.Remove(engagedSlotIndex);
            engagedSlotIndex = -1;

            if (isOn) { EngageNextSlot(); } // Automatically tried to engage the next slot
            if (engagedSlotIndex == -1) // If after the engaging tryout no battery has been found, start the error display
            {
                if (isOn) { if (flashCoroutine == null) flashCoroutine = StartCoroutine(FlashDisplay()); }
                // onPowerLost and the fail sound at slot 0 fire only when no replacement battery
                // could be engaged.
                if (onPowerLost != null) { onPowerLost.Invoke(); }
                AudioManager.Instance.PlayEffectSound(slots[0].transform.position, engageFailSound.name, 0.15f, UnityEngine.Random.Range(1, 1.05f), 1f, 60, RpcTarget.All);
            }

            // Refreshes the prompt because a slot has just become free.
            OnHovered();
        }
        public void Save(string parentFolderPath)
        {
            // The file name comes from SaveManager's "powerdata" base name. It is rewritten only
            // if the JSON differs from the baseline or the file is missing, and an IOException is
            // only logged.
            string _freshString = GetFreshSave();
            string _saveName = SaveManager.Instance.GenerateFilesafeName_IgnoreDupes("powerdata");

            // If the save is new or this power port has been changed since its last save
            if (originalSaveString != _freshString || !System.IO.File.Exists(System.IO.Path.Combine(parentFolderPath, _saveName + SaveManager.Instance.pSaveFileExtension)))
            {
                // Write save file
                try { System.IO.File.WriteAllText(System.IO.Path.Combine(parentFolderPath, _saveName + SaveManager.Instance.pSaveFileExtension), _freshString); }
                catch (System.IO.IOException) { Debug.LogWarning("Error saving text file: System.IO.IOException"); }
            }
            originalSaveString = _freshString;
        }
        public string GetFreshSave()
        {
            // Only occupied slots, engaged index and charge are serialized; isOn and
            // poweredDirectly are not.
            return JsonUtility.ToJson(new PowerPort_Save(occupiedSlots, engagedSlotIndex, currentCharge), true);
        }
        public void Load(PowerPort_Save save)
        {
            // Load the data fields into the power port
            currentCharge = save.currentCharge;
            // Clamps the saved index into -1..slots.Count-1. Example: with 5 slots, a saved 7
            // becomes 4.
            engagedSlotIndex = Mathf.Clamp(save.engagedSlotIndex, -1, slots.Count-1);
            occupiedSlots = save.occupiedSlots;

            originalSaveString = JsonUtility.ToJson(save, true);

            // Visuals
            for (int i = 0; i < slots.Count; i++)
            {
                // Only shows batteries in occupied slots; unoccupied slots are left as they are,
                // unlike in FullyRefreshVisuals.
                if (occupiedSlots.Contains(i))
                {
                    slots[i].Find("Battery").gameObject.SetActive(true);
                }
            }
            if(engagedSlotIndex != -1)
            {
                // Places the engaged battery directly at its engaged local position instead of
                // replaying the engage animation.
                slots[engagedSlotIndex].Find("Battery").transform.localPosition = new Vector3(0, 0, -0.0108f);
                slots[engagedSlotIndex].Find("Battery/Light").GetComponent<MeshRenderer>().material = batteryLightMat_on;
                slots[engagedSlotIndex].Find("Battery/Point Light").GetComponent<Light>().enabled = true;
            }

            // Any loaded battery fires onPowerRestored, whether or not one is engaged.
            if (occupiedSlots.Count > 0) { if (onPowerRestored != null) { onPowerRestored.Invoke(); } }
            if (isOn)
            {
                if (occupiedSlots.Count == 0 && flashCoroutine == null)
                {
                    flashCoroutine = StartCoroutine(FlashDisplay());
                }
            }
            // Update information display
            UpdateDisplay();
        }
        /// <summary>
        /// Returns true only when a baseline exists and the current JSON matches it exactly.
        /// </summary>
        public bool CanPreserveSaveFile()
        {
            string _freshString = JsonUtility.ToJson(new PowerPort_Save(occupiedSlots, engagedSlotIndex, currentCharge), true);
            if (originalSaveString != string.Empty) { if (_freshString == originalSaveString) { return true; } }
            return false;
        }
        public void DropBatteries()
        {
            // Spawns a battery storage unit for each occupied slot except the engaged one;
            // occupiedSlots itself is not changed.
            for (int i = 0; i < slots.Count; i++)
            {
                if (occupiedSlots.Contains(i) && engagedSlotIndex != i)
                {
                    // Each dropped battery takes the slot's position and the slot's rotation
                    // turned 90 degrees around X.
                    StorageUnitManager.Instance.CreateStorageUnit("Components/Battery/Battery", 0f, slots[i].position, slots[i].rotation * Quaternion.Euler(90,0,0), Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, false, "");
                }
            }
        }
        public void SetPoweredDirectly(bool _pd)
        {
            bool _oldPoweredDirectly = poweredDirectly;
            poweredDirectly = _pd;

            // Gaining direct power stops the no-battery flash. onPowerRestored fires only if there
            // are no batteries and the port was not already directly powered.
            if (_pd)    
            {                
                if (engagedSlotIndex == -1 && isOn && flashCoroutine != null) { StopCoroutine(flashCoroutine); redLight.enabled = false; flashCoroutine = null; }  // Stop the flashing display error                
                if (occupiedSlots.Count == 0 && !_oldPoweredDirectly) { if (onPowerRestored != null) { onPowerRestored.Invoke(); } } // Restore power consumption's power taps if there are no batteries and the powerport previously wasn't directly powered 

                if (engagedSlotIndex != -1)
                {
                    // The engaged battery stays engaged, but its LED material is switched to off
                    // while the port is directly powered.
                    slots[engagedSlotIndex].Find("Battery/Light").GetComponent<MeshRenderer>().material = batteryLightMat_off; // Turn off occupied slot's led
                    slots[engagedSlotIndex].Find("Battery/Point Light").GetComponent<Light>().enabled = true;
                }

            }
            else
            {
                // Losing direct power while on falls back to batteries: it engages one if
                // possible, otherwise it starts the flash and fires onPowerLost.
                if (isOn)
                {
                    if (engagedSlotIndex == -1) { EngageNextSlot(); }  // Engage the first slot if none are engaged

                    if (engagedSlotIndex == -1)
                    {
                        if (flashCoroutine == null) { flashCoroutine = StartCoroutine(FlashDisplay()); }   // Error if none are occupied and this powerport is on turn on the flashing display
                        if (onPowerLost != null) { onPowerLost.Invoke(); }  // Turn off power taps from power consumptions
                    }
                    if (engagedSlotIndex != -1)
                    {
                        slots[engagedSlotIndex].Find("Battery/Light").GetComponent<MeshRenderer>().material = batteryLightMat_on; // Turn on occupied slot's led
                    }
                }
                else
                {
                    // While off, losing direct power fires onPowerLost only when no batteries are
                    // present.
                    if (occupiedSlots.Count == 0)
                    {
                        if (onPowerLost != null) { onPowerLost.Invoke(); }  // If the battery port is off, don't engage and turn off the power taps from the connected powerconsumptions
                    }
                }
            }
 
            UpdateDisplay();
        }
        /// <summary>
        /// Overwrites all state at once with no RPC and no clamping of the engaged index, unlike
        /// Load. The only event it can raise is onPowerLost at zero charge.
        /// </summary>
        public void SetPowerData(List<int> _occupiedSlots, int _engagedSlotindex, float _currentCharge, bool _isOn, bool _poweredDirectly)
        {
            occupiedSlots = _occupiedSlots;
            engagedSlotIndex = _engagedSlotindex;
            currentCharge = _currentCharge;
            isOn = _isOn;
            poweredDirectly = _poweredDirectly;

            FullyRefreshVisuals();

            if (currentCharge == 0) // If we continue the game and the loaded battery has drained to 0
            {
                if (onPowerLost != null) { onPowerLost.Invoke(); }
            }
        }
        public void FullyRefreshVisuals()
        {
            // Visuals
            for (int i = 0; i < slots.Count; i++)
            {
                // Unlike Load, this also hides batteries in unoccupied slots, so it can clear
                // slots emptied since the last refresh.
                if (occupiedSlots.Contains(i))
                {
                    slots[i].Find("Battery").gameObject.SetActive(true);
                }
                else
                {
                    slots[i].Find("Battery").gameObject.SetActive(false);
                }
            }
            if (engagedSlotIndex != -1)
            {
                slots[engagedSlotIndex].Find("Battery").transform.localPosition = new Vector3(0, 0, -0.0108f);
                slots[engagedSlotIndex].Find("Battery/Light").GetComponent<MeshRenderer>().material = batteryLightMat_on;
                slots[engagedSlotIndex].Find("Battery/Point Light").GetComponent<Light>().enabled = true;
            }
            if (isOn)
            {
                // The flash starts only when the port is on, empty, not directly powered and not
                // already flashing.
                if (occupiedSlots.Count == 0 && flashCoroutine == null && !poweredDirectly)
                {
                    flashCoroutine = StartCoroutine(FlashDisplay());
                }
            }

            // Update information display
            UpdateDisplay();
        }
    }
}
