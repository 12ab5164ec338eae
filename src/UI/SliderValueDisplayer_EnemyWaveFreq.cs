/*
 * Labels an enemy wave frequency slider with one of five named levels for values 0 to 4, without
 * the base class suffix.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI
{
    public class SliderValueDisplayer_EnemyWaveFreq : SliderValueDisplayer
    {
        protected override void UpdateText()
        {
            string output = string.Empty;

            // Any value other than exactly 0 to 4 yields an empty label.
            if (slider.value == 0)
            {
                output = "None";
            }
            else if (slider.value == 1)
            {
                output = "Light";
            }
            else if (slider.value == 2)
            {
                output = "Normal";
            }
            else if (slider.value == 3)
            {
                output = "Heavy";
            }
            else if (slider.value == 4)
            {
                output = "TOO MUCH";
            }

            text.text = output;
        }
    }
}
