/*
 * Shows an MVariable_Percentage on a slider with a text label rounded to one decimal. SetVar
 * subscribes to the variable and moves the slider to its value. Slider edits reach the variable
 * through PushValue, while ChangeAmount and Zero set the value and move the slider themselves.
 * Edits are ignored while a linked source has priority.
 */
using UnityEngine;
using UnityEngine.UI;
using Game.UI;
using Game.EntityFramework;
using Game.Utilities;
using Game.StorageUnitFramework;
using TMPro;
using Game.Player;
using Game.Settings;
using Game.Audio;
using Game.GUIDSystem;
using Game.Saving;
using Game.InventoryFramework;

namespace Game.Programming
{
    public class ValueDisplay_Percentage : MonoBehaviour
    {
        protected MVariable_Percentage var;

        [Header("Settings")]
        public float displayHeight = 200;

        [Header("References")]
        [SerializeField] protected Slider slider;
        [SerializeField] protected Text valueText;

        public void SetVar(MVariable_Percentage _var)
        {
            var = _var;
            var.onValueChanged += RefreshDisplayedValue;

            // Set display height if shown
            if (Singleton<VariableDisplay>.Instance.shownVar == var)
                Singleton<VariableDisplay>.Instance.SetDisplayHeight(displayHeight, true);

            RefreshDisplayedValue(true);
        }

        /// <summary>
        /// Parameterless overload used as the onValueChanged handler. It updates only the label and
        /// leaves the slider where it is.
        /// </summary>
        public void RefreshDisplayedValue()
        {
            RefreshDisplayedValue(false);
        }
        protected void RefreshDisplayedValue(bool setSlider)
        {
            if (slider == null)
            {
                // Removes the parameterless handler once the slider is gone, so later changes stop
                // calling it.
                var.onValueChanged -= RefreshDisplayedValue;
                return;
            }

            // The label is read from the slider's value and rounded to one decimal; for example,
            // 42.37 shows as "42.4%".
            valueText.text = ((float)Mathf.Round(slider.value * 10f)) / 10f + "%";

            if (setSlider)
                slider.value = var.pValue;
        }

        //called when user has modified displayed value
        public void PushValue()
        {
            if (var.IsControlledByLink() && var.linkHasPriority)
                return;

            var.SetValue(slider.value);
            var.ReplicateValue();
        }

        // Quick access
        public void ChangeAmount(float change)
        {
            if (var.IsControlledByLink() && var.linkHasPriority)
                return;

            float newVal = var.GetValue();
            newVal += change;
            var.SetValue(newVal);
            // Moves the slider explicitly, because the onValueChanged handler updates only the
            // label.
            RefreshDisplayedValue(true);
            var.ReplicateValue();
        }
        public void Zero()
        {
            if (var.IsControlledByLink() && var.linkHasPriority)
                return;

            var.SetValue(0);
            RefreshDisplayedValue(true);
            var.ReplicateValue();
        }
    }
}
