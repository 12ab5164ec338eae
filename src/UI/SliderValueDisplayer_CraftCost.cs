/*
 * Labels a craft cost slider, mapping values 0 to 4 to "Free" or a percentage, and ignores the
 * base class suffix.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI
{
    public class SliderValueDisplayer_CraftCost : SliderValueDisplayer
    {
        protected override void UpdateText()
        {
            string output = string.Empty;

            // Only exact matches get a label; any other value, such as 2.5, leaves the text empty.
            if (slider.value == 0)
            {
                output = "Free";
            }
            else if (slider.value == 1)
            {
                output = "50%";
            }
            else if (slider.value == 2)
            {
                output = "100%";
            }
            else if (slider.value == 3)
            {
                output = "150%";
            }
            else if (slider.value == 4)
            {
                output = "200%";
            }

            text.text = output;
        }
    }
}
