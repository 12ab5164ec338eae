/*
 * A singleton panel lets the player edit a programming variable or run a function by pressing
 * interact on an object that has a ProgrammingVisualsLink in its parents. Opening freezes movement
 * and look, frees the cursor, and puts a type-specific value editor prefab under bottomRect. A
 * dynamic variable with a specified type also gets a secondary editor, and the panel height grows
 * to fit it. The panel closes on Escape, when the inventory opens, or on a later interact press. A
 * toggle slides between two positions to flip whether the link has priority over manual edits.
 */
using System.Collections;
using System.Collections.Generic;
using Game.Interaction;
using Game.InventoryFramework;
using Game.Player;
using Game.Settings;
using Game.Utilities;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI {
    public class VariableDisplay : Singleton<VariableDisplay> {
        [Header("References"), SerializeField] protected Canvas canvas = default;
        [SerializeField] protected Text varNameText = default;
        [SerializeField] protected RectTransform bottomRect = default;
        [SerializeField] protected RectTransform container = default;
        [SerializeField] protected GameObject overrideDisplay = default;

        [SerializeField] protected RectTransform linkHasPriority_Container = default;
        [SerializeField] protected RectTransform linkHasPriority_buttonRect = default;
        [SerializeField] protected Button linkHasPriority_Button = default;
        [SerializeField] protected Text linkHasPriority_Text = default;

        [Header("Prefabs"), SerializeField] protected GameObject valueDisplay_Conditional = default;
        [SerializeField] protected GameObject valueDisplay_Number = default;
        [SerializeField] protected GameObject valueDisplay_Text = default;
        [SerializeField] protected GameObject valueDisplay_Percentage = default;
        [SerializeField] protected GameObject valueDisplay_Color = default;
        [SerializeField] protected GameObject valueDisplay_Dynamic = default;

        /// <summary>
        /// The canvas's enabled flag is the only record of whether the panel is open.
        /// </summary>
        public bool isOpen => canvas.enabled;
        /// <summary>
        /// This is cleared on open and set once interact is released. The close check needs it,
        /// because the same GetKeyDown that opened the panel would otherwise close it later in that
        /// Update.
        /// </summary>
        protected bool interactReleased = false;
        /// <summary>
        /// This is set by CloseDisplay and cleared in LateUpdate. It blocks the open check for the
        /// rest of that frame and can be read by other scripts.
        /// </summary>
        public bool justClosed = false;

        /// <summary>
        /// The editor instance for shownVar, destroyed on close.
        /// </summary>
        protected GameObject valueDisplay = default;
        /// <summary>
        /// A second editor for a dynamic variable's specified variable. Only one exists at a time.
        /// </summary>
        protected GameObject secondaryValueDisplay = default;

        /// <summary>
        /// This is null while the panel is closed.
        /// </summary>
        public Programming.MVariableBase shownVar = default;

        /// <summary>
        /// The last height set with isBase true. The secondary editor's height is added on top of
        /// it, so repeated secondary setups do not stack.
        /// </summary>
        float baseHeight = 0;

        /// <summary>
        /// The running slide of the priority button, kept so that a new slide can stop it.
        /// </summary>
        Coroutine lerpCoroutine = null;

        protected virtual void Update() {
            if (isOpen == false && justClosed == false && Input.GetKeyDown(SettingsManager.Instance.pKey_Interact)) {
                Programming.MVariableBase linkedVariable = null;
                Programming.MFunction linkedFunction = null;
                // The link is searched for upward from the hovered object, so hovering any child
                // of a linked visual works.
                if (InteractionManager.Instance.pHoveredInteractableObject != null) {
                    var link = InteractionManager.Instance.pHoveredInteractableObject.
                        GetComponentInParent<Programming.ProgrammingVisualsLink>();
                    if (link != null) {
                        linkedVariable = link.linkedVariable;
                        linkedFunction = link.linkedFunction;
                    }
                }
                // A link with both a variable and a function does both: it opens the editor (only
                // if the variable can be set) and executes the function.
                if (linkedVariable != null && linkedVariable.pCanSet) { OpenDisplay(linkedVariable); }
                if (linkedFunction != null) { linkedFunction.Execute(); }
            }
            if (Input.GetKeyDown(KeyCode.Escape) && isOpen) {
                PauseMenu.Instance.anyMenuJustClosed = true;
                CloseDisplay();
            }
            // The mouse is not relocked here, so the cursor stays free and the crosshair hidden
            // while the inventory is open.
            if (isOpen && Inventory.Instance.isOpen) { CloseDisplay(false); }

            if (Input.GetKeyUp(SettingsManager.Instance.pKey_Interact) && isOpen && interactReleased == false) {
                interactReleased = true;
            }

            // Interact does not close the panel while chat or an input field is being typed into,
            // so typing that key into a text field leaves it open.
            if (Input.GetKeyDown(SettingsManager.Instance.pKey_Interact) && isOpen 
                && ChatSystem.Instance.pIsTyping == false && PlayerControl.Instance.pIsTypingInputField == false
                && interactReleased) {
                CloseDisplay();
            }

            // This runs every frame, so the override overlay follows link state changes made while
            // the panel is open.
            UpdateOverrideDisplay();
        }

        protected virtual void LateUpdate() {
            justClosed = false;
        }

        /// <summary>
        /// Update calls this only while the panel is closed, and CloseDisplay destroys the previous
        /// editors.
        /// </summary>
        public void OpenDisplay(Programming.MVariableBase var) {
            shownVar = var;
            PlayerMovement.Instance.canMove = false;
            PlayerMovement.Instance.canJump = false;
            PlayerCamera.Instance.canLook = false;
            HUDSystem.Instance.pCrosshairIsActive = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            varNameText.text = var.pVariableName;
            varNameText.color = Programming.ProgrammingVisuals.Instance.GetTypeColor(
                Programming.IOType.Variable, var.GetType()
            );
            // The settings scale is read on every open, so a changed setting applies the next time
            // the panel opens.
            canvas.scaleFactor = SettingsManager.Instance.canvasScale;
            canvas.enabled = true;
            interactReleased = false;
            
            // The first matching type test picks the editor prefab, and each branch hands the cast
            // variable to that prefab's component.
            if (var is Programming.MVariable_Conditional) {
                valueDisplay = Instantiate(valueDisplay_Conditional, bottomRect);
                valueDisplay.GetComponent<Programming.ValueDisplay_Conditional>().SetVar(
                    (Programming.MVariable_Conditional)var
                );
            } else if (var is Programming.MVariable_Number) {
                valueDisplay = Instantiate(valueDisplay_Number, bottomRect);
                valueDisplay.GetComponent<Programming.ValueDisplay_Number>().SetVar(
                    (Programming.MVariable_Number)var
                );
            } else if (var is Programming.MVariable_Text) {
                valueDisplay = Instantiate(valueDisplay_Text, bottomRect);
                valueDisplay.GetComponent<Programming.ValueDisplay_Text>().SetVar(
                    (Programming.MVariable_Text)var
                );
            } else if (var is Programming.MVariable_Percentage) {
                valueDisplay = Instantiate(valueDisplay_Percentage, bottomRect);
                valueDisplay.GetComponent<Programming.ValueDisplay_Percentage>().SetVar(
                    (Programming.MVariable_Percentage)var
                );
            } else if (var is Programming.MVariable_Color) {
                valueDisplay = Instantiate(valueDisplay_Color, bottomRect);
                valueDisplay.GetComponent<Programming.ValueDisplay_Color>().SetVar(
                    (Programming.MVariable_Color)var
                );
            } else if (var is Programming.MVariable_Dynamic) {
                valueDisplay = Instantiate(valueDisplay_Dynamic, bottomRect);
                valueDisplay.GetComponent<Programming.ValueDisplay_Dynamic>().SetVar(
                    (Programming.MVariable_Dynamic)var
                );
                // A secondary editor appears only once the dynamic variable has a specified type.
                if (((Programming.MVariable_Dynamic)var).specifiedVariableType != null) {
                    InitializeSecondaryValueDisplay(((Programming.MVariable_Dynamic)var).specifiedVariable);
                }
            }

            // With lerpTime 0 the slide loop never runs (0 < 0 is false), so the button snaps
            // straight to its end position on open.
            RefreshDisplayedLinkPriority(0);
            UpdateOverrideDisplay();
        }

        /// <summary>
        /// Replaces any previous secondary editor. Types not listed here, including dynamic, get
        /// no secondary editor.
        /// </summary>
        public void InitializeSecondaryValueDisplay(Programming.MVariableBase specifiedVariable) {
            // An existing secondary editor is destroyed first, so switching the specified type
            // replaces it.
            if (secondaryValueDisplay != null) { Destroy(secondaryValueDisplay); secondaryValueDisplay = null; }

            float toAdd = 0;
            if (specifiedVariable is Programming.MVariable_Conditional) {
                secondaryValueDisplay = Instantiate(valueDisplay_Conditional, bottomRect);
                secondaryValueDisplay.GetComponent<Programming.ValueDisplay_Conditional>().SetVar(
                    (Programming.MVariable_Conditional)specifiedVariable
                );
                toAdd += secondaryValueDisplay.GetComponent<Programming.ValueDisplay_Conditional>().displayHeight;
            } else if (specifiedVariable is Programming.MVariable_Number) {
                secondaryValueDisplay = Instantiate(valueDisplay_Number, bottomRect);
                secondaryValueDisplay.GetComponent<Programming.ValueDisplay_Number>().SetVar(
                    (Programming.MVariable_Number)specifiedVariable
                );
                toAdd += secondaryValueDisplay.GetComponent<Programming.ValueDisplay_Number>().displayHeight;
            } else if (specifiedVariable is Programming.MVariable_Text) {
                secondaryValueDisplay = Instantiate(valueDisplay_Text, bottomRect);
                secondaryValueDisplay.GetComponent<Programming.ValueDisplay_Text>().SetVar(
                    (Programming.MVariable_Text)specifiedVariable
                );
                toAdd += secondaryValueDisplay.GetComponent<Programming.ValueDisplay_Text>().displayHeight;
            } else if (specifiedVariable is Programming.MVariable_Percentage) {
                secondaryValueDisplay = Instantiate(valueDisplay_Percentage, bottomRect);
                secondaryValueDisplay.GetComponent<Programming.ValueDisplay_Percentage>().SetVar(
                    (Programming.MVariable_Percentage)specifiedVariable
                );
                toAdd += secondaryValueDisplay.GetComponent<Programming.ValueDisplay_Percentage>().displayHeight;
            } else if (specifiedVariable is Programming.MVariable_Color) {
                secondaryValueDisplay = Instantiate(valueDisplay_Color, bottomRect);
                secondaryValueDisplay.GetComponent<Programming.ValueDisplay_Color>().SetVar(
                    (Programming.MVariable_Color)specifiedVariable
                );
                toAdd += secondaryValueDisplay.GetComponent<Programming.ValueDisplay_Color>().displayHeight;
            }

            // When nothing matched, the height stays unchanged.
            if (secondaryValueDisplay == null) { return; }
            secondaryValueDisplay.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -30);
            // The result is not stored as base. For example, baseHeight 200 and displayHeight 150
            // give 250, and a later call still starts from 200.
            SetDisplayHeight(baseHeight + toAdd - 100, false);
        }

        /// <summary>
        /// Sibling order within each parent sets draw order. The overlay goes above earlier
        /// siblings, a dynamic variable's editor is lifted after it, and the priority toggle always
        /// ends topmost.
        /// </summary>
        protected void UpdateOverrideDisplay() {
            if (shownVar != null) {
                // The overlay shows only when a link controls the variable and has priority.
                overrideDisplay.gameObject.SetActive(shownVar.IsControlledByLink() && shownVar.linkHasPriority);
                overrideDisplay.transform.SetAsLastSibling();
                if (shownVar is Programming.MVariable_Dynamic) { valueDisplay.transform.SetAsLastSibling(); }
            } else {
                overrideDisplay.gameObject.SetActive(false);
            }
            linkHasPriority_Container.SetAsLastSibling();
        }

        public void CloseDisplay(bool lockMouse = true) {
            shownVar = null;

            // Movement and look stay locked while a computer is being edited, so closing the panel
            // does not release the player there.
            if (!Programming.ProgrammingManager.Instance.editingComputer) {
                PlayerMovement.Instance.canMove = true;
                PlayerMovement.Instance.canJump = true;
                PlayerCamera.Instance.canLook = true;
            }
            if (lockMouse && !Programming.ProgrammingManager.Instance.editingComputer) {
                HUDSystem.Instance.pCrosshairIsActive = true;
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }

            Destroy(valueDisplay); valueDisplay = null;
            if (secondaryValueDisplay != null) { Destroy(secondaryValueDisplay); secondaryValueDisplay = null; }
            canvas.enabled = false;

            // Open state and flags are reset before justClosed is set, so other scripts see a
            // fully closed panel when they check the flag.
            justClosed = true;
        }

        public void SetDisplayHeight(float height, bool isBase = true) {
            container.sizeDelta = new Vector2(container.sizeDelta.x, height);
            // The container is moved down by half its height. For example, height 300 gives y =
            // -150.
            container.anchoredPosition = new Vector2(container.anchoredPosition.x, -height / 2);
            if (isBase) { baseHeight = height; }
        }

        /// <summary>
        /// The flag is flipped locally, replicated, then shown with the default slide, and the
        /// overlay visibility is updated to match.
        /// </summary>
        public void LinkPriorityClicked() {
            shownVar.linkHasPriority = !shownVar.linkHasPriority;
            shownVar.ReplicateLinkPriority();
            RefreshDisplayedLinkPriority();
            UpdateOverrideDisplay();
        }

        public void RefreshDisplayedLinkPriority(float lerpTime = 0.075f) {
            // The running slide is stopped so that two coroutines don't fight over the button
            // position.
            if (lerpCoroutine != null) { StopCoroutine(lerpCoroutine); lerpCoroutine = null; }
            if (shownVar.linkHasPriority) {
                // The button rests at x = 20 when the link has priority and at x = -20 when it can
                // be overridden.
                lerpCoroutine = StartCoroutine(LerpButtonRect(20, lerpTime));
                linkHasPriority_Text.text = "Link has priority";
            } else {
                lerpCoroutine = StartCoroutine(LerpButtonRect(-20, lerpTime));
                linkHasPriority_Text.text = "Link can be overridden";
            }
            linkHasPriority_Container.SetAsLastSibling();
        }

        protected IEnumerator LerpButtonRect(float endX, float lerpTime) {
            float startX = linkHasPriority_buttonRect.anchoredPosition.x;

            // The duration scales with distance over the full 40-unit travel. A full move takes
            // 0.075 s, while a move from x = 0 to 20 takes 0.075 * 20 / 40 = 0.0375 s.
            lerpTime *= Mathf.Abs(endX - startX) / 40;

            // Progress advances by frame time, so i / lerpTime goes from 0 toward 1, and the
            // button moves only in x.
            for (float i = 0; i < lerpTime; i += Time.deltaTime) {
                linkHasPriority_buttonRect.anchoredPosition = new Vector2(
                    Mathf.Lerp(startX, endX, i / lerpTime), 
                    linkHasPriority_buttonRect.anchoredPosition.y
                );
                yield return new WaitForEndOfFrame();
            }

            // The final position is set exactly, since the loop stops short of t = 1.
            linkHasPriority_buttonRect.anchoredPosition = new Vector2(
                endX, linkHasPriority_buttonRect.anchoredPosition.y
            );

            // The handle is cleared when the slide finishes, so the next refresh does not stop a
            // coroutine that has already ended.
            lerpCoroutine = null;
        }
    }
}
