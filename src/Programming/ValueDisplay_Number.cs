/*
 * Binds an input field to an MVariable_Number. SetVar subscribes to the variable's changes and
 * fills the field, and deselecting the field parses the text back into the variable and replicates
 * it. ChangeAmount and Zero edit the value directly. Each of the three edit paths returns without
 * effect while a linked source has priority over the variable.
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
    public class ValueDisplay_Number : MonoBehaviour
    {
        protected MVariable_Number var;

        [Header("Settings")]
        public float displayHeight = 200;

        [Header("References")]
        [SerializeField] protected CustomInputField inputField;

        public void SetVar(MVariable_Number _var)
        {
            // SetVar has to run before the other methods, since every one of them uses var.
            var = _var;
            var.onValueChanged += RefreshDisplayedValue;
            RefreshDisplayedValue();

            // Set display height if shown
            if (Singleton<VariableDisplay>.Instance.shownVar == var)
                Singleton<VariableDisplay>.Instance.SetDisplayHeight(displayHeight, true);

            inputField.BindToIsUsingInputField();
            inputField.onDeselect.AddListener(PushValue);
        }
        protected void RefreshDisplayedValue()
        {
            // If the field has been destroyed, the handler unsubscribes itself so later changes
            // stop reaching it.
            if (inputField == null)
            {
                var.onValueChanged -= RefreshDisplayedValue;
                return;
            }

            // Shows GetFriendlyValue's text rather than the raw number.
            inputField.text = var.GetFriendlyValue();
            
        }

        //called when user has modified displayed value
        protected void PushValue()
        {
            if (var.IsControlledByLink() && var.linkHasPriority)
                return;

            // Text that is not a number, such as an empty field, restores the shown value instead.
            if (!double.TryParse(inputField.text, out double newVal))
            {
                RefreshDisplayedValue();
                return;
            }
            // Replication follows every successful set. The parse-failure path above sends
            // nothing.
            var.SetValue(newVal);
            var.ReplicateValue();
        }

        // Quick access
        public void ChangeAmount(float change)
        {
            if (var.IsControlledByLink() && var.linkHasPriority)
                return;

            double newVal = var.GetValue();
            // Adds the change to the stored double; for example, 5 with a change of -2.5 gives
            // 2.5.
            newVal += change;
            var.SetValue(newVal);
            var.ReplicateValue();
        }
        public void Zero()
        {
            if (var.IsControlledByLink() && var.linkHasPriority)
                return;

            var.SetValue(0);
            var.ReplicateValue();
        }
    }
}
