/*
 * Shows a slider's value rounded to two decimals with a fixed suffix, refreshed at start and on
 * each change; subclasses override UpdateText to show labels instead.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI
{
    public class SliderValueDisplayer : MonoBehaviour
    {
        [SerializeField]
        protected Slider slider;
        [SerializeField]
        protected Text text;
        [SerializeField]
        protected string textToAppend = string.Empty;

        protected virtual void Start()
        {
            UpdateText();

            slider.onValueChanged.AddListener((a) => { UpdateText(); });
        }

        protected virtual void UpdateText()
        {
            // For example, 0.456 becomes 45.6, rounds to 46 and shows as 0.46.
            text.text = ((Mathf.Round(slider.value * 100) / 100)).ToString() + textToAppend;
        }
    }
}
