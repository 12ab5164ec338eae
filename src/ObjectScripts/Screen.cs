using UnityEngine;
using Game.Utilities;
using Game.ColorTools;
using Game.EntityFramework;
using Game.Programming;
using UnityEngine.UI;

namespace Game.ObjectScripts
{
    /// <summary>
    /// Shows a text variable on a UI Text each frame, tinted with a colour variable resolved
    /// through ColorManager.
    /// </summary>
    public class Screen : PlaceableObject
    {
        //Variables
        [Header("Screen")]
        [SerializeField] protected Text screenText = null;
        private MVariable_Text displayedText = null;
        private MVariable_Color textColor = null;

        /// <summary>
        /// Called to initialise the functionality of this object
        /// </summary>
        protected override void SetupFunctionality() 
        {
            //Base func
            base.SetupFunctionality();

            //Add data
            displayedText = new MVariable_Text();
            // Defaults to "Your text here" until the variable is set elsewhere.
            displayedText.SetupVariable("Text", "The text to display on the screen.", this, "Your text here", true, false);

            textColor = new MVariable_Color();
            // Starts white; the stored value is resolved to a Color32 only when drawn.
            textColor.SetupVariable("Text Color", "The color of the displayed text", this, MColor.White, true, false);
        }

        /// <summary>
        /// Executes code after all objects have had a frame
        /// </summary>
        protected virtual void LateUpdate()
        {
            //Update display
            UpdateDisplay();
        }

        /// <summary>
        /// Updates the display using the current class data
        /// </summary>
        protected void UpdateDisplay()
        {
            //Update text
            screenText.text = displayedText.GetValue();

            //Update color
            screenText.color = ColorManager.Instance.GetColor32(textColor.GetValue());
        }
    }
}
