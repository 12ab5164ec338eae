/*
 * Holds a fuel amount between zero and maxFill litres for a placed object. It shows the amount as
 * coloured text and a slider, and plays the cap's open and close animation and sounds.
 * ChangeAmount hands the clamped new total to the parent PlaceableObject, while SetAmount applies
 * a value directly, fires the restored, depleted and inserted events, and refreshes the display.
 * Hovered allows interaction only with a JerryCan equipped and room left. SetTempExtraAmount
 * previews a pending amount without storing it. Save writes the fill as a fraction of maxFill, and
 * Load scales it back.
 */
using Game.EntityFramework;
using Game.Equipping;
using Game.InventoryFramework;
using Game.Saving;
using Game.Interaction;
using Game.Settings;
using Game.Utilities;
using Photon.Pun;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Manufacturing
{
    public class NewFuelTank : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] protected InteractableObject intObj = null;
        [SerializeField] protected Animation anim = null;
        [SerializeField] protected Text amountText = null;
        [SerializeField] protected Slider amountSlider = null;
        [SerializeField] protected AudioSource openSound = null;
        [SerializeField] protected AudioSource closeSound = null;

        [Header("Settings")]
        [SerializeField] protected Gradient sliderColor = null;

        [Header("Events")]
        [SerializeField] protected UnityEngine.Events.UnityEvent onFuelRestored = null;
        [SerializeField] protected UnityEngine.Events.UnityEvent onFuelDepleted = null;
        [SerializeField] protected UnityEngine.Events.UnityEvent onFuelInserted = null;

        //. Values
        protected float currentFill = 0.0f;
        /// <summary>
        /// Static, so every tank shares one capacity. Saved data is stored as a fraction of it.
        /// </summary>
        public static float maxFill = 50.0f;
        public InteractableObject pIntObj { get { return intObj; } }
        public float pCurrentFill { get { return currentFill; } }

        public Action interactEnd = null;
        protected string originalSaveString = string.Empty;
        
        protected virtual void Start()
        {
            // Non-master clients ask the parent PlaceableObject for tank data. This requires a
            // PlaceableObject somewhere above this object.
            if(PhotonNetwork.IsMasterClient == false)
            {
                GetComponentInParent<PlaceableObject>().SendFuelTankData_Local();
            }

            // Shows the current fill, which is zero unless Load ran earlier.
            UpdateDisplayedValue(currentFill);
        }

        public void Hovered()
        {
            bool interactable = true;

            if (Inventory.Instance.equippedItem == null)
            {
                interactable = false;
            }
            else if (Inventory.Instance.equippedItem.objectClassType != typeof(JerryCan))
            {
                interactable = false;
            }

            if (currentFill >= maxFill)
            {
                interactable = false;
            }

            intObj.interactable = interactable;
        }

        //. Call from interactable
        public void SetTempExtraAmount(float amount)
        {
            // Only the display changes. For example, with a fill of 45 and an amount of 10, it
            // shows 50.0L because of the clamp, while currentFill stays 45.
            UpdateDisplayedValue(Mathf.Clamp(currentFill + amount, 0.0f, maxFill));
        }

        public void SetAmount(float amount, bool callEvents = true)
        {
            float oldVal = currentFill;
            currentFill = amount;

            // Restored fires only when leaving exactly zero, and depleted only when reaching
            // exactly zero.
            if (oldVal == 0.0f && currentFill > 0.0f)
            {
                onFuelRestored?.Invoke();
            }
            else if (oldVal > 0.0f && currentFill == 0.0f)
            {
                onFuelDepleted?.Invoke();
            }

            // This fires for any positive new amount, including a drop from 30 to 20.
            if(amount > 0.0f)
            {
                onFuelInserted?.Invoke();
            }

            UpdateDisplayedValue(currentFill);
        }

        public void ChangeAmount(float amount, bool replicate = true)
        {
            // The new total is clamped before it is handed on. From 45, +10 gives 50 and -60 gives
            // 0.
            GetComponentInParent<PlaceableObject>().FuelTank_SetAmount(Mathf.Clamp(currentFill + amount, 0.0f, maxFill), replicate);
        }

        protected void UpdateDisplayedValue(float value)
        {
            amountText.text = value.ToString("0.0") + "L";
            // The text turns red only at exactly zero.
            if (value == 0.0f)
            {
                amountText.color = new Color32(210, 80, 80, 255);
            }
            else
            {
                amountText.color = new Color32(255, 255, 255, 255);
            }

            // The slider and the gradient use the same fraction, so 25L gives 0.5 on both.
            amountSlider.value = value / maxFill;
            ColorBlock col = amountSlider.colors;
            col.normalColor = sliderColor.Evaluate(value / maxFill);
            amountSlider.colors = col;
        }

        public void SetCapOpen(bool isOpen)
        {
            if (isOpen)
            {
                // Opening plays forward from the start. If the clip is already playing, only its
                // speed changes, so it reverses from its current point.
                anim["fueltank_opencap"].speed = 1.0f;
                if (anim.isPlaying == false)
                {
                    anim["fueltank_opencap"].normalizedTime = 0.0f;
                    anim.Play("fueltank_opencap");
                }

                // The effects setting is divided by 100. A setting of 50 gives a volume of 0.0175.
                openSound.volume = 0.035f * SettingsManager.Instance.effectsVolume / 100.0f;
                openSound.Play();
            }
            else
            {
                anim["fueltank_opencap"].speed = -1.0f;
                if (anim.isPlaying == false)
                {
                    anim["fueltank_opencap"].normalizedTime = 1.0f;
                    anim.Play("fueltank_opencap");
                }

                closeSound.volume = 0.03f * SettingsManager.Instance.effectsVolume / 100.0f;
                closeSound.Play();
            }
        }
        #region Saving

        public void CallInteractEnd()
        {
            interactEnd?.Invoke();
        }

        public virtual void Save(string parentPath)
        {
            string _saveString = JsonUtility.ToJson(new FuelTank_Save(currentFill / maxFill), true);

            // The path is registered as valid even when the write is skipped.
            Singleton<SaveManager>.Instance.validPaths.Add(Path.Combine(parentPath, "fueldata" + Singleton<SaveManager>.Instance.pSaveFileExtension));

            //. Compare to the recently loaded file and overwrite if different
            //. If the file doesn't exist, force the save anyway
            if (_saveString != originalSaveString || File.Exists(Path.Combine(parentPath, "fueldata" + Singleton<SaveManager>.Instance.pSaveFileExtension)) == false)
            {
                originalSaveString = _saveString;

                Singleton<SaveManager>.Instance.WriteFile(Path.Combine(parentPath, "fueldata" + Singleton<SaveManager>.Instance.pSaveFileExtension), _saveString);
            }
        }

        public virtual void Load(FuelTank_Save save, string _saveString)
        {
            // A saved fraction of 0.5 loads as 25L. Values outside 0 to 1 are clamped.
            currentFill = Mathf.Clamp(save.percentageFilled * maxFill, 0.0f, maxFill);
            UpdateDisplayedValue(currentFill);
            // Keeping the loaded string lets the next Save skip the write when its fresh JSON is
            // identical.
            originalSaveString = _saveString;
        }
        #endregion
    }
}
