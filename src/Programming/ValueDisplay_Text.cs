/*
 * Edits an MVariable_Text through a TMP input field. SetVar subscribes to the variable and fills
 * the field, and when the field loses focus the text is stored back and replicated. Reset clears
 * the value. Edits are ignored while a linked source has priority.
 */
using UnityEngine;
using UnityEngine.UI;
using Game.UI;
using System;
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
    public class ValueDisplay_Text : MonoBehaviour
    {
        protected MVariable_Text var;

        [Header("Settings")]
        public float displayHeight = 200;

        [Header("References")]
        [SerializeField] protected TMP_InputField inputField;

        public void SetVar(MVariable_Text _var)
        {
            var = _var;
            var.onValueChanged += RefreshDisplayedValue;

            RefreshDisplayedValue();

            // Set display height if shown
            if (Singleton<VariableDisplay>.Instance.shownVar == var)
                Singleton<VariableDisplay>.Instance.SetDisplayHeight(displayHeight, true);

            inputField.onDeselect.AddListener(PushValue);
        }

        protected void RefreshDisplayedValue()
        {
            if (inputField == null)
            {
                var.onValueChanged -= RefreshDisplayedValue;
                return;
            }


            string newText = var.GetFriendlyValue();

            // The "<Empty>" placeholder is shown as a blank field, so deselecting without typing
            // stores an empty string instead of the placeholder text.
            if (newText == "<Empty>") newText = string.Empty;

            inputField.text = newText;
        }

        //called when user has modified displayed value
        protected void PushValue(string fuckOff)
        {
            if (var.IsControlledByLink() && var.linkHasPriority)
                return;

            // If Return was pressed this frame, trailing newlines are stripped before the text is
            // stored.
            if (Input.GetKeyDown(KeyCode.Return))
                inputField.text = inputField.text.TrimEnd('\n');

            var.SetValue(inputField.text);
            var.ReplicateValue();
        }

        public void Reset()
        {
            if (var.IsControlledByLink() && var.linkHasPriority)
                return;

            // Stores an empty string and replicates it, the same way PushValue does.
            var.SetValue(string.Empty);
            var.ReplicateValue();
        }
    }
}
