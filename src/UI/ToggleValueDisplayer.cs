/*
 * Shows "Enabled" or "Disabled" for a toggle, set once at start and again whenever the toggle
 * changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI
{
    public class ToggleValueDisplayer : MonoBehaviour
    {
        [SerializeField]
        protected Toggle toggle;
        [SerializeField]
        protected Text text;

        protected virtual void Start()
        {
            UpdateText();

            toggle.onValueChanged.AddListener((a) => { UpdateText(); });
        }

        protected virtual void UpdateText()
        {
            if (toggle.isOn)
            {
                text.text = "Enabled";
            }
            else
            {
                text.text = "Disabled";
            }
        }
    }
}
