/*
 * Toggles the fold state of the Function_Base on this object when its button is pressed, plays the
 * push animation, and keeps the interactable's action title set to the opposite of the current
 * state.
 */
using UnityEngine;

namespace Game.Programming {
    public class CommonFunction_ButtonHandler : MonoBehaviour {
        [SerializeField] protected Animation buttonAnim = default;
        [SerializeField] protected Interaction.InteractableObject buttonIntObj = default;
        Game.ObjectScripts.Function_Base func = default;

        protected virtual void Awake() {
            func = GetComponent<Game.ObjectScripts.Function_Base>();
            UpdateIntObj();
        }

        public void ButtonPressed() {
            if (func.isFolded) { func.Unfold(); } else { func.Fold(); }
            buttonAnim.Play("CommonFunctionButton_Push");
            // This runs after the toggle, so the title names the action that is now available.
            UpdateIntObj();
        }
        protected void UpdateIntObj() {
            if (func.isFolded) { buttonIntObj.SetActionTitle("unfold"); }
            else { buttonIntObj.SetActionTitle("fold"); }
        }
    }
}
