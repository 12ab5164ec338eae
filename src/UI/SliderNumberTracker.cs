/*
 * Mirrors a slider's raw value as text on the Text component of this same object, writing it once
 * at start and again on every change.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI
{
    [RequireComponent(typeof(Text))]
    public class SliderNumberTracker : MonoBehaviour
    {
        [SerializeField]
        protected Slider slider;

        private Text text;

        protected virtual void Start()
        {
            text = GetComponent<Text>();

            text.text = slider.value.ToString();

            slider.onValueChanged.AddListener((a) => { UpdateDisplayValue(); });
        }

        protected void UpdateDisplayValue()
        {
            text.text = slider.value.ToString();
        }
    }
}
