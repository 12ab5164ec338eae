/*
 * Lets the player rebind one game control to a keyboard key, and shows that key's name on a child
 * button. Start reads the current key for the chosen control from the settings singleton and
 * writes a readable name into the "Button/Key" text. Clicking the button starts binding mode: the
 * "Cancel" text appears, the button is locked, the options menu's keyBinding flag is set and
 * CancelBinding is subscribed to the menu's close event. While binding, Update polls a fixed list
 * of keys each frame. The first listed key pressed goes to FinalizeBinding, which stores it,
 * restores the UI and raises the controls-change event, while Escape or an off-button click goes
 * to CancelBinding. Every method finds its children by name, so the object needs a "Cancel" text
 * child and a "Button" child that has a "Key" text child.
 */
using UnityEngine;
using UnityEngine.UI;
namespace Game.UI
{
    /// <summary>
    /// Each instance handles only the control set in controlToBind and keeps its own binding state,
    /// so one component is needed per rebindable control.
    /// </summary>
    public class KeybindInput : MonoBehaviour
    {
        #region Components

        /// <summary>
        /// Picks which settings field Start reads and FinalizeBinding writes. UseProgTool and
        /// UseBlueprintTool match a branch in both chains that does nothing, so they display E and
        /// a chosen key is not stored, though onControlsChange is still raised. Any value matched
        /// by neither chain logs a warning instead.
        /// </summary>
        [SerializeField]
        protected Game.Settings.SettingsManager.ControlType controlToBind;
        /// <summary>
        /// Set from the button click until a key is chosen or the bind is cancelled. Update polls
        /// input only while it is true, and ButtonPressed ignores clicks while it is true.
        /// </summary>
        protected bool isBinding = false;

        #endregion

        /// <summary>
        /// Initialize all values.
        /// </summary>
        protected virtual void Start()
        { 
            // Disable the cancel text.
            transform.Find("Cancel").GetComponent<Text>().enabled = false;

            // Subscribe the event and set the key.
            transform.Find("Button").GetComponent<Button>().onClick.AddListener(ButtonPressed);       
            // Fallback shown when no settings manager exists, when the control is one of the two
            // tool controls, or when the control matches no branch.
            KeyCode currentKey = KeyCode.E;
            // The InstanceExists check lets Start run without a settings manager. FinalizeBinding
            // has no such check and reads Instance directly.
            if (Game.Utilities.Singleton<Game.Settings.SettingsManager>.InstanceExists)
            {
                // Maps each control to its settings field in the same order as the chain in
                // FinalizeBinding. A new control needs a branch in both chains, or it shows E here
                // and only logs the warning when bound.
                if (controlToBind == Game.Settings.SettingsManager.ControlType.Interact)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Interact;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.Forward)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Forward;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.Left)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Left;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.Back)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Back;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.Right)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Right;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.Jump)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Jump;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.Sprint)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Sprint;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.RotateLeft)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_RotateLeft;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.RotateRight)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_RotateRight;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.OpenInv)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_OpenInv;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.UseProgTool || controlToBind == Game.Settings.SettingsManager.ControlType.UseBlueprintTool)
                {
                }
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.DropItem)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_DropItem;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.Chat)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_OpenChat;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.ToggleWeld)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_ToggleWeld;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.ToggleAlignment)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_ToggleAlignment;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.SwitchSurface)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_SwitchSurface;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.Reload)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Reload;
                else if (controlToBind == Game.Settings.SettingsManager.ControlType.Programming)
                    currentKey = Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_ToggleProgramming;
                else
                    Debug.LogWarning("KeybindInput: ControlType not accounted for.");
            }
            // ToString gives the enum name, for example "A" for KeyCode.A or "LeftShift" for
            // KeyCode.LeftShift. The chain below swaps multiword names for spaced ones, so
            // LeftShift shows as "Left Shift" while A stays "A". FinalizeBinding repeats this
            // table, and the two copies must match or a key will read differently after a rebind
            // than after a reload.
            string currentKeyString = currentKey.ToString();
            // Unity very unhelpfully returns weird strings for some of these keys.
            if (currentKey == KeyCode.BackQuote)
                currentKeyString = "Back Quote";
            else if (currentKey == KeyCode.LeftBracket)
                currentKeyString = "Left Bracket";
            else if (currentKey == KeyCode.RightBracket)
                currentKeyString = "Right Bracket";
            else if (currentKey == KeyCode.Backslash)
                currentKeyString = "Back Slash";
            else if (currentKey == KeyCode.CapsLock)
                currentKeyString = "Caps Lock";
            else if (currentKey == KeyCode.Semicolon)
                currentKeyString = "Semi Colon";
            else if (currentKey == KeyCode.LeftShift)
                currentKeyString = "Left Shift";
            else if (currentKey == KeyCode.RightShift)
                currentKeyString = "Right Shift";
            else if (currentKey == KeyCode.LeftControl)
                currentKeyString = "Left Control";
            else if (currentKey == KeyCode.LeftAlt)
                currentKeyString = "Left Alt";
            else if (currentKey == KeyCode.RightAlt)
                currentKeyString = "Right Alt";
            else if (currentKey == KeyCode.RightControl)
                currentKeyString = "Right Control";
            else if (currentKey == KeyCode.UpArrow)
                currentKeyString = "Up Arrow";
            else if (currentKey == KeyCode.LeftArrow)
                currentKeyString = "Left Arrow";
            else if (currentKey == KeyCode.DownArrow)
                currentKeyString = "Down Arrow";
            else if (currentKey == KeyCode.RightArrow)
                currentKeyString = "Right Arrow";
            // Find("Button").Find("Key") reaches the same child that the other methods reach with
            // the path "Button/Key".
            transform.Find("Button").Find("Key").GetComponent<Text>().text = currentKeyString;
        }

        /// <summary>
        /// Check for inputs to cancel and bind.
        /// </summary>
        protected virtual void Update()
        {
            // Nothing is polled outside binding mode, so normal key presses in the options menu
            // never reach FinalizeBinding.
            if (isBinding)
            {
                // Checked in order, so only one outcome happens per frame. Escape and off-button
                // clicks of the left or right mouse button cancel before any key is tested, which
                // means Escape can never be bound. If several listed keys go down in the same
                // frame, the one earliest in the list wins. Keys not listed here, such as the
                // digit row, function keys and keypad, are ignored and binding continues. A click
                // on the button itself does not cancel, because IsMouseHoveringInput returns true.
                if (Input.GetKeyDown(KeyCode.Escape))
                    CancelBinding();
                else if ((Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) && !IsMouseHoveringInput())
                    CancelBinding();
                else if (Input.GetKeyDown(KeyCode.BackQuote))
                    FinalizeBinding(KeyCode.BackQuote);
                else if (Input.GetKeyDown(KeyCode.Minus))
                    FinalizeBinding(KeyCode.Minus);
                else if (Input.GetKeyDown(KeyCode.Equals))
                    FinalizeBinding(KeyCode.Equals);
                else if (Input.GetKeyDown(KeyCode.Backspace))
                    FinalizeBinding(KeyCode.Backspace);
                else if (Input.GetKeyDown(KeyCode.Tab))
                    FinalizeBinding(KeyCode.Tab);
                else if (Input.GetKeyDown(KeyCode.Q))
                    FinalizeBinding(KeyCode.Q);
                else if (Input.GetKeyDown(KeyCode.W))
                    FinalizeBinding(KeyCode.W);
                else if (Input.GetKeyDown(KeyCode.E))
                    FinalizeBinding(KeyCode.E);
                else if (Input.GetKeyDown(KeyCode.R))
                    FinalizeBinding(KeyCode.R);
                else if (Input.GetKeyDown(KeyCode.T))
                    FinalizeBinding(KeyCode.T);
                else if (Input.GetKeyDown(KeyCode.Y))
                    FinalizeBinding(KeyCode.Y);
                else if (Input.GetKeyDown(KeyCode.U))
                    FinalizeBinding(KeyCode.U);
                else if (Input.GetKeyDown(KeyCode.I))
                    FinalizeBinding(KeyCode.I);
                else if (Input.GetKeyDown(KeyCode.O))
                    FinalizeBinding(KeyCode.O);
                else if (Input.GetKeyDown(KeyCode.P))
                    FinalizeBinding(KeyCode.P);
                else if (Input.GetKeyDown(KeyCode.LeftBracket))
                    FinalizeBinding(KeyCode.LeftBracket);
                else if (Input.GetKeyDown(KeyCode.RightBracket))
                    FinalizeBinding(KeyCode.RightBracket);
                else if (Input.GetKeyDown(KeyCode.Backslash))
                    FinalizeBinding(KeyCode.Backslash);
                else if (Input.GetKeyDown(KeyCode.CapsLock))
                    FinalizeBinding(KeyCode.CapsLock);
                else if (Input.GetKeyDown(KeyCode.A))
                    FinalizeBinding(KeyCode.A);
                else if (Input.GetKeyDown(KeyCode.S))
                    FinalizeBinding(KeyCode.S);
                else if (Input.GetKeyDown(KeyCode.D))
                    FinalizeBinding(KeyCode.D);
                else if (Input.GetKeyDown(KeyCode.F))
                    FinalizeBinding(KeyCode.F);
                else if (Input.GetKeyDown(KeyCode.G))
                    FinalizeBinding(KeyCode.G);
                else if (Input.GetKeyDown(KeyCode.H))
                    FinalizeBinding(KeyCode.H);
                else if (Input.GetKeyDown(KeyCode.J))
                    FinalizeBinding(KeyCode.J);
                else if (Input.GetKeyDown(KeyCode.K))
                    FinalizeBinding(KeyCode.K);
                else if (Input.GetKeyDown(KeyCode.L))
                    FinalizeBinding(KeyCode.L);
                else if (Input.GetKeyDown(KeyCode.Semicolon))
                    FinalizeBinding(KeyCode.Semicolon);
                else if (Input.GetKeyDown(KeyCode.Quote))
                    FinalizeBinding(KeyCode.Quote);
                else if (Input.GetKeyDown(KeyCode.Return))
                    FinalizeBinding(KeyCode.Return);
                else if (Input.GetKeyDown(KeyCode.LeftShift))
                    FinalizeBinding(KeyCode.LeftShift);
                else if (Input.GetKeyDown(KeyCode.Z))
                    FinalizeBinding(KeyCode.Z);
                else if (Input.GetKeyDown(KeyCode.X))
                    FinalizeBinding(KeyCode.X);
                else if (Input.GetKeyDown(KeyCode.C))
                    FinalizeBinding(KeyCode.C);
                else if (Input.GetKeyDown(KeyCode.V))
                    FinalizeBinding(KeyCode.V);
                else if (Input.GetKeyDown(KeyCode.B))
                    FinalizeBinding(KeyCode.B);
                else if (Input.GetKeyDown(KeyCode.N))
                    FinalizeBinding(KeyCode.N);
                else if (Input.GetKeyDown(KeyCode.M))
                    FinalizeBinding(KeyCode.M);
                else if (Input.GetKeyDown(KeyCode.Comma))
                    FinalizeBinding(KeyCode.Comma);
                else if (Input.GetKeyDown(KeyCode.Period))
                    FinalizeBinding(KeyCode.Period);
                else if (Input.GetKeyDown(KeyCode.Slash))
                    FinalizeBinding(KeyCode.Slash);
                else if (Input.GetKeyDown(KeyCode.RightShift))
                    FinalizeBinding(KeyCode.RightShift);
                else if (Input.GetKeyDown(KeyCode.LeftControl))
                    FinalizeBinding(KeyCode.LeftControl);
                else if (Input.GetKeyDown(KeyCode.LeftAlt))
                    FinalizeBinding(KeyCode.LeftAlt);
                else if (Input.GetKeyDown(KeyCode.Space))
                    FinalizeBinding(KeyCode.Space);
                else if (Input.GetKeyDown(KeyCode.RightAlt))
                    FinalizeBinding(KeyCode.RightAlt);
                else if (Input.GetKeyDown(KeyCode.RightControl))
                    FinalizeBinding(KeyCode.RightControl);
                else if (Input.GetKeyDown(KeyCode.UpArrow))
                    FinalizeBinding(KeyCode.UpArrow);
                else if (Input.GetKeyDown(KeyCode.LeftArrow))
                    FinalizeBinding(KeyCode.LeftArrow);
                else if (Input.GetKeyDown(KeyCode.DownArrow))
                    FinalizeBinding(KeyCode.DownArrow);
                else if (Input.GetKeyDown(KeyCode.RightArrow))
                    FinalizeBinding(KeyCode.RightArrow);
            }
        }

        /// <summary>
        /// Called when the options button on the button was pressed.
        /// </summary>
        protected void ButtonPressed()
        {
            // The guard keeps CancelBinding from being added to onOptionsClose twice. A duplicate
            // would not be removed by a single unsubscribe and would fire on a later close.
            if (!isBinding) // Safety check.
            {
                // Enable the cancel text, disable the button and text, and set the bool.
                transform.Find("Cancel").GetComponent<Text>().enabled = true;
                // Turning off interactable stops the button from receiving further clicks while
                // the bind is open. The button stays visible, so IsMouseHoveringInput can still
                // hit it.
                transform.Find("Button").GetComponent<Button>().interactable = false;
                // Hides the old key name while waiting, so only the Cancel prompt shows.
                transform.Find("Button/Key").GetComponent<Text>().enabled = false;
                isBinding = true;
                // Raised here and cleared either right away in FinalizeBinding or one frame late
                // by DelayDisableBindingBool after a cancel.
                Utilities.Singleton<OptionsMenu>.Instance.keyBinding = true;
                // Closing the options menu mid-bind now runs CancelBinding. Both CancelBinding and
                // FinalizeBinding remove this handler, so it is live only for the current bind.
                Utilities.Singleton<OptionsMenu>.Instance.onOptionsClose += CancelBinding;
            }
        }

        /// <summary>
        /// Called when the player pressed to cancel the bind or the options menu closed while binding.
        /// </summary>
        protected void CancelBinding()
        {
            // Undoes the three UI changes made in ButtonPressed. The key text is not rewritten, so
            // it shows the key that was bound before.
            transform.Find("Cancel").GetComponent<Text>().enabled = false;
            transform.Find("Button").GetComponent<Button>().interactable = true;
            transform.Find("Button/Key").GetComponent<Text>().enabled = true;
            // Cleared at once so Update stops polling from the next frame, while the menu flag
            // below is cleared later.
            isBinding = false;
            // The menu's flag stays set until the end of the current frame, so any code that reads
            // keyBinding later in this frame still sees a bind in progress. Both the Escape press
            // and the off-button click that cancelled are still down during this frame.
            StartCoroutine(DelayDisableBindingBool());
            // Also safe when CancelBinding is itself being run by onOptionsClose, because it only
            // removes this component's handler.
            Utilities.Singleton<OptionsMenu>.Instance.onOptionsClose -= CancelBinding;
        }

        /// <summary>
        /// We need to check for keybinding for one more frame.
        /// </summary>
        /// <returns></returns>
        private System.Collections.IEnumerator DelayDisableBindingBool()
        {
            // WaitForEndOfFrame resumes after the current frame has been rendered, so the flag is
            // cleared before the next frame's Update calls run.
            yield return new WaitForEndOfFrame();
            Utilities.Singleton<OptionsMenu>.Instance.keyBinding = false;
        }

        /// <summary>
        /// Save the key that was just pressed/selected.
        /// </summary>
        /// <param name="newKey">KeyCode that represents the selected key by the player.</param>
        protected void FinalizeBinding(KeyCode newKey)
        {
            // Writes newKey into the settings field that matches controlToBind, using the same
            // mapping that Start reads from. Unlike Start, it does not check InstanceExists first.
            if (controlToBind == Game.Settings.SettingsManager.ControlType.Interact)
                Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Interact = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.Forward)
                Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Forward = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.Left)
                Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Left = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.Back)
                Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Back = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.Right)
                Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Right = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.Jump)
                Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Jump = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.Sprint)
                Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Sprint = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.RotateLeft)
                Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_RotateLeft = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.RotateRight)
                Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_RotateRight = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.OpenInv)
                Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_OpenInv = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.UseProgTool || controlToBind == Game.Settings.SettingsManager.ControlType.UseBlueprintTool)
            {
            }
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.DropItem)
                Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_DropItem = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.Chat)
                Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_OpenChat = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.ToggleWeld)
                Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_ToggleWeld = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.ToggleAlignment)
                Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_ToggleAlignment = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.SwitchSurface)
                Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_SwitchSurface = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.Reload)
                Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_Reload = newKey;
            else if (controlToBind == Game.Settings.SettingsManager.ControlType.Programming)
                Game.Utilities.Singleton<Game.Settings.SettingsManager>.Instance.pKey_ToggleProgramming = newKey;
            else
                Debug.LogWarning("KeybindInput: ControlType not accounted for.");
            // These three lines restore the same UI state as CancelBinding, but here keyBinding is
            // cleared at once further down rather than after a frame.
            transform.Find("Cancel").GetComponent<Text>().enabled = false;
            transform.Find("Button").GetComponent<Button>().interactable = true;
            transform.Find("Button/Key").GetComponent<Text>().enabled = true;
            // Removing the close handler here means a later menu close does not run CancelBinding
            // on a bind that has already finished.
            Utilities.Singleton<OptionsMenu>.Instance.onOptionsClose -= CancelBinding;
            // Same naming table as in Start. For example, KeyCode.RightArrow shows as "Right
            // Arrow" and KeyCode.Q stays "Q".
            string newKeyString = newKey.ToString();
            // Unity very unhelpfully returns weird strings for some of these keys.
            if (newKey == KeyCode.BackQuote)
                newKeyString = "Back Quote";
            else if (newKey == KeyCode.LeftBracket)
                newKeyString = "Left Bracket";
            else if (newKey == KeyCode.RightBracket)
                newKeyString = "Right Bracket";
            else if (newKey == KeyCode.Backslash)
                newKeyString = "Back Slash";
            else if (newKey == KeyCode.CapsLock)
                newKeyString = "Caps Lock";
            else if (newKey == KeyCode.Semicolon)
                newKeyString = "Semi Colon";
            else if (newKey == KeyCode.LeftShift)
                newKeyString = "Left Shift";
            else if (newKey == KeyCode.RightShift)
                newKeyString = "Right Shift";
            else if (newKey == KeyCode.LeftControl)
                newKeyString = "Left Control";
            else if (newKey == KeyCode.LeftAlt)
                newKeyString = "Left Alt";
            else if (newKey == KeyCode.RightAlt)
                newKeyString = "Right Alt";
            else if (newKey == KeyCode.RightControl)
                newKeyString = "Right Control";
            else if (newKey == KeyCode.UpArrow)
                newKeyString = "Up Arrow";
            else if (newKey == KeyCode.LeftArrow)
                newKeyString = "Left Arrow";
            else if (newKey == KeyCode.DownArrow)
                newKeyString = "Down Arrow";
            else if (newKey == KeyCode.RightArrow)
                newKeyString = "Right Arrow";
            // Writes the new name before the key text is shown again by the line above, so the old
            // name never reappears.
            transform.Find("Button/Key").GetComponent<Text>().text = newKeyString;
            // From here Update stops polling, so a held key cannot be bound again.
            isBinding = false;
            // Cleared without the one-frame delay that CancelBinding uses.
            Utilities.Singleton<OptionsMenu>.Instance.keyBinding = false;
            // The delegate is null when nothing has subscribed, hence the check. It is raised
            // last, after the setting is stored and the UI refreshed, so listeners read the new
            // key.
            if (Utilities.Singleton<Game.Settings.SettingsManager>.Instance.onControlsChange != null)
                Utilities.Singleton<Game.Settings.SettingsManager>.Instance.onControlsChange.Invoke();
            
        }

        /// <summary>
        /// Check if the mouse is hovering over the input. We will need to debind if the player presses a mouse button and the mouse is not hovering the input.
        /// </summary>
        /// <returns>True if the input is being hovered, false if not.</returns>
        protected bool IsMouseHoveringInput()
        {
            // Builds a pointer event for the current EventSystem at the mouse position, which is
            // the input GraphicRaycaster.Raycast expects.
            UnityEngine.EventSystems.PointerEventData pointer = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);
            pointer.position = Input.mousePosition;
            System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult> raycastResults = new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
            // Raycasts only against the options menu canvas. The results list is filled with the
            // UI graphics under the pointer that are raycast targets.
            Utilities.Singleton<OptionsMenu>.Instance.pCanvas.gameObject.GetComponent<GraphicRaycaster>().Raycast(pointer, raycastResults);
            // The Button's transform, fetched as a RectTransform, is the only object that counts
            // as "the input".
            RectTransform rectTransform = transform.Find("Button").GetComponent<RectTransform>();
            // Stays false when the raycast returns no results, so a click over empty space reads
            // as off the input.
            bool hovered = false;
            for (int i = 0; i < raycastResults.Count; ++i)
            {
                // Compares the hit object's transform to the Button's own transform. A hit on a
                // child graphic alone gives a different transform and does not count, so the
                // Button needs its own raycastable graphic for a click on it to keep the bind
                // open.
                if (raycastResults[i].gameObject.transform == rectTransform)
                {
                    hovered = true;
                    // One match is enough, so the rest of the results are skipped.
                    break;
                }
            }
            // Update cancels the bind when this returns false during a left or right mouse click.
            return hovered;
        }
    }
}
