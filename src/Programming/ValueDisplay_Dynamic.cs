/*
 * Lets the user choose which concrete type a dynamic variable holds, with one button per supported
 * type tinted in that type's colour. SetVar binds the variable and refreshes the buttons. Each
 * refresh re-enables all buttons and then disables the one matching the current type, so the
 * current choice cannot be picked again. Choosing a different type replicates the variable and
 * asks VariableDisplay to build a secondary display for its specified variable.
 */
using UnityEngine;
using UnityEngine.UI;
using Game.Utilities;
using Game.UI;

namespace Game.Programming
{
    public class ValueDisplay_Dynamic : MonoBehaviour
    {
        protected MVariable_Dynamic var;

        [Header("References")]
        [SerializeField] protected Button button_Conditional;
        [SerializeField] protected Button button_Number;
        [SerializeField] protected Button button_Text;
        [SerializeField] protected Button button_Percentage;
        [SerializeField] protected Button button_Color;

        [Header("Settings")]
        [SerializeField] protected float displayHeight = 200;

        protected virtual void Awake()
        {
            // Each button must have a child named "Text" with a Text component. Its colour comes
            // from ProgrammingVisuals for the variable IO type and the matching variable class.
            button_Conditional.transform.Find("Text").GetComponent<Text>().color = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(IOType.Variable, typeof(MVariable_Conditional));
            button_Number.transform.Find("Text").GetComponent<Text>().color = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(IOType.Variable, typeof(MVariable_Number));
            button_Text.transform.Find("Text").GetComponent<Text>().color = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(IOType.Variable, typeof(MVariable_Text));
            button_Percentage.transform.Find("Text").GetComponent<Text>().color = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(IOType.Variable, typeof(MVariable_Percentage));
            button_Color.transform.Find("Text").GetComponent<Text>().color = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(IOType.Variable, typeof(MVariable_Color));

            // Listeners pass the Type object itself, which SetValue and RefreshDisplayedValue
            // compare against specifiedVariableType.
            button_Conditional.onClick.AddListener(() => SetValue(typeof(MVariable_Conditional)));
            button_Number.onClick.AddListener(() => SetValue(typeof(MVariable_Number)));
            button_Text.onClick.AddListener(() => SetValue(typeof(MVariable_Text)));
            button_Percentage.onClick.AddListener(() => SetValue(typeof(MVariable_Percentage)));
            button_Color.onClick.AddListener(() => SetValue(typeof(MVariable_Color)));
        }


        public void SetVar(MVariable_Dynamic _var)
        {
            var = _var;

            var.onValueChanged += RefreshDisplayedValue;

            if (Singleton<VariableDisplay>.Instance.shownVar == var)
            {
                Singleton<VariableDisplay>.Instance.SetDisplayHeight(displayHeight, true);
            }

            RefreshDisplayedValue();
        }

        protected void RefreshDisplayedValue()
        {
            // Only the first button is tested. Once the UI has been destroyed it compares as null,
            // and the handler detaches from the variable.
            if(button_Conditional == null) 
            { 
                var.onValueChanged -= RefreshDisplayedValue; 
                return;
            }

            button_Conditional.interactable = true;
            button_Number.interactable = true;
            button_Text.interactable = true;
            button_Percentage.interactable = true;
            button_Color.interactable = true;

            // An unrecognised type leaves every button enabled.
            if (var.specifiedVariableType == typeof(MVariable_Conditional))
            {
                button_Conditional.interactable = false;
            }
            else if (var.specifiedVariableType == typeof(MVariable_Number))
            {
                button_Number.interactable = false;
            }
            else if (var.specifiedVariableType == typeof(MVariable_Text))
            {
                button_Text.interactable = false;
            }
            else if (var.specifiedVariableType == typeof(MVariable_Percentage))
            {
                button_Percentage.interactable = false;
            }
            else if (var.specifiedVariableType == typeof(MVariable_Color))
            {
                button_Color.interactable = false;
            }
        }

        public void SetValue(System.Type type)
        {
            // The previous type is captured before SetSpecifiedType so a change can be detected
            // afterwards.
            System.Type lastType = var.specifiedVariableType;

            var.SetSpecifiedType(type);
            var.ReplicateValue();

            RefreshDisplayedValue();

            // Choosing the same type again still replicates and refreshes, but keeps the existing
            // secondary display.
            if(type != lastType)
            {
                Singleton<VariableDisplay>.Instance.InitializeSecondaryValueDisplay(var.specifiedVariable);
            }
        }
    }
}
