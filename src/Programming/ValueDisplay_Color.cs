/*
 * Shows a colour variable as a grid of swatch buttons, one per MColor value, plus a text label and
 * a selection marker over the current colour. Awake builds the buttons and a map from colour to
 * button rect. SetVar then binds the variable. After that, every value change moves the marker
 * through that map, and button clicks write the chosen colour back to the variable.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Game.ColorTools;
using Game.UI;
using Game.Utilities;

namespace Game.Programming
{
    public class ValueDisplay_Color : MonoBehaviour
    {
        protected MVariable_Color var;

        [Header("References")]
        [SerializeField] protected Text valueText;
        [SerializeField] protected RectTransform selectionIndicator;
        [SerializeField] protected RectTransform buttonContainer;

        [Header("Prefabs")]
        [SerializeField] protected GameObject buttonPrefab;

        [Header("Settings")]
        public float displayHeight = 200;

        protected Dictionary<MColor, RectTransform> colorToButtonRect = new Dictionary<MColor, RectTransform>();

        protected virtual void Awake()
        {
            System.Array vals = System.Enum.GetValues(typeof(MColor));
            for (int i = 0; i < vals.Length; i++)
            {
                GameObject colorButton = Instantiate(buttonPrefab, buttonContainer);
                Color32 color = Singleton<ColorManager>.Instance.GetColor32((MColor)vals.GetValue(i));
                colorButton.GetComponent<Image>().color = color;

                RectTransform rect = colorButton.GetComponent<RectTransform>();
                // Lays the buttons out in six columns around zero. With a 40-unit button, i = 0
                // gives (0 - 3) * 50 + 20 = -130 and i = 5 gives 2 * 50 + 20 = 120. Every index
                // from 6 upward is placed one button-plus-gap lower.
                float x = (((float)i % 6) - 3) * (rect.sizeDelta.x + 10) + rect.sizeDelta.x / 2;
                float y = 0;
                
                if(i >= 6) { y = -(rect.sizeDelta.x + 10); }

                colorToButtonRect.Add((MColor)vals.GetValue(i), rect);

                rect.anchoredPosition = new Vector3(x, y);

                // Copying into a local gives each listener its own colour instead of sharing the
                // loop variable.
                MColor _col = (MColor)vals.GetValue(i);
                colorButton.GetComponent<Button>().onClick.AddListener(() => SetValue(_col));
            }
        }

        public void SetVar(MVariable_Color _var)
        {
            var = _var;

            var.onValueChanged += RefreshDisplayedValue;

            if (Singleton<VariableDisplay>.Instance.shownVar == var)
            {
                Singleton<VariableDisplay>.Instance.SetDisplayHeight(displayHeight, true);
            }

            RefreshDisplayedValue();
        }

        public void SetValue(MColor color)
        {
            // A link that has priority over manual input blocks the click entirely.
            if (var.IsControlledByLink()) { if (var.linkHasPriority) { return; } }

            var.SetValue(color, true);
            var.ReplicateValue();
        }

        public void RefreshDisplayedValue()
        {
            // Once the label is destroyed, it compares equal to null under Unity's overload, so
            // the handler unsubscribes from the variable it outlived.
            if (valueText == null) 
            { 
                var.onValueChanged -= RefreshDisplayedValue; 
                return;
            }

            if (var == null) { return; }
            
            valueText.text = var.GetFriendlyValue();
            
            // Relies on Awake having added every MColor to the map, because the indexer throws for
            // a missing key.
            RectTransform colRect = colorToButtonRect[var.pValue];
            selectionIndicator.transform.position = colRect.transform.position;
        }
    }
}
