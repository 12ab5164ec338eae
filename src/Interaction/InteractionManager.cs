/*
 * Drives the player's look-and-press interaction loop each frame. A raycast from the camera, or
 * from the mouse, finds an InteractableObject, which gets an outline and a HUD prompt, and the
 * interact key or left mouse button starts and ends its interaction. A second raycast path in
 * UpdateHover lets the player hold the right mouse button on a placeable object, power line, link
 * or virtual object to remove it, with progress shown on a radial indicator. Update calls
 * UpdateHover and then UpdateActionText once per frame, and all three share
 * hoveredInteractableObject, interactedObject, holdTime, isDestroying and the hovered target
 * fields, so each relies on state the others set earlier in the same or the previous frame. Many
 * open menus and player states raise a flag that drops the hover and the interaction for that
 * frame, and the prompt text shrinks while an interaction runs through a short resize coroutine.
 */
using System.Collections;
using UnityEngine;
using Game.Utilities;
using Game.EntityFramework;
using Game.Player;
using Game.UI;
using Game.Settings;
using Game.InventoryFramework;
using Game.Welding;
using Game.CreationFramework;
using Game.Building;
using Game.Power;
using Game.Programming;
using Game.Audio;

namespace Game.Interaction
{
    /// <summary>
    /// Single scene-wide instance through Singleton. Other code reads pHoveredInteractableObject
    /// and pDetectionRange, and sets ignoreNextInteractStart and raycastFromMouse to steer the
    /// coming frames.
    /// </summary>
    public class InteractionManager : Singleton<InteractionManager>
    {
        [SerializeField] protected LayerMask objectDetectionLayerMask; //The layers that this script will detect
        /// <summary>
        /// Replaces objectDetectionLayerMask in every raycast here while ProgrammingManager reports
        /// programming mode, by way of activeLayerMask.
        /// </summary>
        [SerializeField] protected LayerMask programmingDetectionLayerMask;
        [Header("Settings")]
        [SerializeField, Range(0f, 100f)] protected float detectionRange = 4f;
        /// <summary>
        /// Seconds of right-mouse hold on the same target before UpdateHover removes it. Objects
        /// with more than two ObjectWelds accumulate at half speed, so the default .35 effectively
        /// becomes .7 seconds.
        /// </summary>
        [SerializeField, Range(0f, 2f)] protected float destroyHoldTime = .35f;

        public float pDetectionRange { get { return detectionRange; } } 
        /// <summary>
        /// Evaluated on every read, so switching programming mode changes what the next raycast can
        /// hit without any other step.
        /// </summary>
        protected LayerMask activeLayerMask
        {
            get
            {
                if (ProgrammingManager.Instance.programmingMode == true)
                {
                    return programmingDetectionLayerMask;
                }
                else
                {
                    return objectDetectionLayerMask;
                }
            }
        }

        /// <summary>
        /// The object currently outlined and prompted on the HUD. It can stay set while the ray
        /// hits nothing, when it is the interactedObject and does not require constant hover.
        /// </summary>
        protected InteractableObject hoveredInteractableObject;
        public InteractableObject pHoveredInteractableObject { get { return hoveredInteractableObject; } }
        /// <summary>
        /// Object whose StartInteract has been called and whose EndInteract has not; every path
        /// here that drops an interaction calls EndInteract before nulling this field.
        /// </summary>
        protected InteractableObject interactedObject;

        /// <summary>
        /// Reassigned on every unpaused frame from a camera-forward raycast and read only by
        /// UpdateActionText.
        /// </summary>
        protected MessageDisplayer hoveredMsgDisplayer;
        /// <summary>
        /// Handle to the running ResizeActionText coroutine. Callers stop it before starting
        /// another so two resizes never fight over the text scale, and the coroutine nulls it when
        /// it finishes.
        /// </summary>
        protected Coroutine textResizeCoroutine;

        /// <summary>
        /// Set only at the end of UpdateHover: true on a frame where the right mouse button is held
        /// over the same removal target as on the previous frame.
        /// </summary>
        protected bool isDestroying = false;
        /// <summary>
        /// Accumulated removal hold in seconds; UpdateHover resets it to 0 whenever the hold is
        /// broken or a removal finishes.
        /// </summary>
        protected float holdTime = 0.0f;

        /// <summary>
        /// Removal targets found by UpdateHover's raycast. All four are cleared at its start and at
        /// most one is set again, which picks the message UpdateActionText shows.
        /// </summary>
        protected PlaceableObject hoveredPlaceableObj;
        protected PowerLine hoveredPowerLine;
        protected MLink hoveredLink;
        protected VirtualObject hoveredVirtualObj;

        /// <summary>
        /// When true, the next interact key or left mouse press starts nothing and only clears this
        /// flag.
        /// </summary>
        public bool ignoreNextInteractStart = false;

        /// <summary>
        /// Switches GetHoveredIntObject to a ray through the mouse cursor and moves the prompt text
        /// to the cursor. The message displayer raycast always stays camera-forward, and
        /// UpdateHover uses editingComputer instead of this flag.
        /// </summary>
        public bool raycastFromMouse = false;

        /// <summary>
        /// Order matters: hover loss and forced interaction ends run first, then the suppression
        /// flag is computed, then UpdateHover runs before that flag is acted on, so the removal
        /// hold is governed only by UpdateHover's own checks. Input handling follows in the order
        /// end, auto-start, start, and UpdateActionText runs last on every unpaused path.
        /// </summary>
        protected virtual void Update()
        {
            // While paused the whole frame is skipped, including the text reset below, so the HUD
            // keeps whatever the last unpaused frame set.
            if (PauseMenu.Instance.pIsPaused == true)
            {
                return;
            }

            //Reset text and text position
            HUDSystem.Instance.pActionText.text = string.Empty;
            // Text and position are reset every frame; UpdateActionText rebuilds both at the end
            // of the frame.
            HUDSystem.Instance.ResetActionTextPosition();

            //Raycast forward to try and find an interactable object
            InteractableObject newIntObj = GetHoveredIntObject();
            hoveredMsgDisplayer = GetHoveredMessageDisplayer();

            // Hover loss. With a different object found, the old hover is dropped unless an
            // interaction is running and the hovered object does not require constant hover. With
            // nothing found, the hovered object survives only if it is the interacted object and
            // does not require constant hover, so such an object keeps its outline while the
            // player looks at empty space.
            if (newIntObj != null) //If an interactable object has been found
            {
                if (hoveredInteractableObject != null) //If already hovering over an interactable object
                {
                    if (newIntObj != hoveredInteractableObject) //If the newly found object is different than the currently hovered object
                    {
                        if (hoveredInteractableObject.pRequiresConstantHover == true || interactedObject == null) //If the interactable should stay highlighted afte the player looks away
                        {
                            //Remove highlight from currently hovered interactable object
                            hoveredInteractableObject.RemoveOutline();
                            hoveredInteractableObject.onHoverEnd?.Invoke();
                            hoveredInteractableObject = null;

                            if (textResizeCoroutine != null)
                            {
                                StopCoroutine(textResizeCoroutine);
                            }
                        }
                    }
                }
            }
            else if (hoveredInteractableObject != null)
            {
                if (hoveredInteractableObject == interactedObject) //If interacting with an object that doesn't resume with loss of focus ix eq vending machines and does not require constant hover to not lose focus
                {
                    if (hoveredInteractableObject.pRequiresConstantHover == true)
                    {
                        //Remove highlight from currently hovered interactable object
                        hoveredInteractableObject.RemoveOutline();
                        hoveredInteractableObject.onHoverEnd?.Invoke();
                        hoveredInteractableObject = null;

                        if (textResizeCoroutine != null)
                        {
                            StopCoroutine(textResizeCoroutine);
                        }
                    }
                }
                else
                {
                    //Remove highlight from currently hovered interactable object
                    hoveredInteractableObject.RemoveOutline();
                    hoveredInteractableObject.onHoverEnd?.Invoke();
                    hoveredInteractableObject = null;

                    if (textResizeCoroutine != null)
                    {
                        StopCoroutine(textResizeCoroutine);
                    }
                }
            }

            // An interaction on a constant-hover object ends as soon as the ray returns anything
            // else, including nothing.
            if (interactedObject != null)
            {
                if (newIntObj != interactedObject)
                {
                    if (interactedObject.pRequiresConstantHover == true)
                    {
                        interactedObject.EndInteract();
                        interactedObject = null;
                    }
                }
            }

            //Cancel interaction if the object is deleted
            if (interactedObject != null && !interactedObject.interactable)
            {
                interactedObject.EndInteract();
                interactedObject = null;
            }

            // When set, the rest of this frame ends any interaction, removes the outline and skips
            // all interact input. Each check below can only raise it, never clear it.
            bool destroy = false;

            if (Inventory.Instance.isOpen == true || Inventory.Instance.storageScreenOpen == true || PlayerHealth.Instance.isDead == true)
            {
                destroy = true;
            }

            // Holding an item that blocks interaction, as decided by
            // CanInteractWhileUsingEquippedItem, suppresses hovering, except in programming mode.
            if (Inventory.Instance.equippedItem != null && ProgrammingManager.Instance.programmingMode == false && CanInteractWhileUsingEquippedItem() == false)
            {
                destroy = true; //Disable highlights
            }

            // InstanceExists is checked first, so the BuildingSystem instance is read only when
            // one exists.
            if (BuildingSystem.InstanceExists == true)
            {
                if (BuildingSystem.Instance.isBuilding == true && ProgrammingManager.Instance.programmingMode == false)
                {
                    destroy = true;
                }
            }

            if (CreationMenu.Instance.selectingObjects == true)
            {
                destroy = true;
            }

            if (CreationMenu.Instance.selectingBuildPoint == true)
            {
                destroy = true;
            }

            if (CreationMenu.Instance.capturingThumbnail == true)
            {
                destroy = true;
            }

            if (CreationMenu.Instance.isOpen == true)
            {
                destroy = true;
            }

            if (VariableDisplay.Instance.isOpen == true)
            {
                destroy = true;
            }

            if (RadialMenu.Instance.isOpen == true)
            {
                destroy = true;
            }

            // onHovered fires on every frame the ray hits the object, before the suppression
            // check, so it also runs for non-interactable objects and on suppressed frames.
            if (newIntObj != null)
            {
                if (newIntObj.onHovered != null)
                {
                    newIntObj.onHovered.Invoke();
                }
            }

            // A non-interactable object under the ray suppresses interaction, so it is never
            // outlined or prompted.
            if (newIntObj != null && !newIntObj.interactable)
            {
                destroy = true;
            }

            if (PlayerControl.Instance.isInVehicle == true)
            {
                destroy = true;
            }

            if (ChatSystem.Instance.pIsTyping == true)
            {
                destroy = true;
            }

            // UpdateHover runs even on suppressed frames; it has its own list of blocking states.
            UpdateHover();

            //Disable interaction if commanded to
            if (destroy == true) 
            {
                //End interaction immediately
                if (interactedObject != null)
                {
                    interactedObject.EndInteract();
                    interactedObject = null;
                }

                //Remove highlight from hovered object
                if (hoveredInteractableObject != null)
                {
                    hoveredInteractableObject.RemoveOutline();
                    hoveredInteractableObject.onHoverEnd?.Invoke();
                    hoveredInteractableObject = null;
                }

                //Reset the interact text scale
                HUDSystem.Instance.pActionText.transform.localScale = Vector3.one;

                // Text is still refreshed on suppressed frames, so a running removal hold keeps
                // its message and radial indicator.
                UpdateActionText();

                return; //DO NOT RUN UPDATE
            }

            //Start hovering a newly found interactable object
            if (newIntObj != null && newIntObj != hoveredInteractableObject && newIntObj.interactable == true)
            {
                // While an interaction runs, the hover moves to the new object only if the
                // interacted object requires constant hover; otherwise the running interaction
                // keeps the current hover.
                if (interactedObject != null) //If already interacting with an object
                {
                    if (interactedObject.pRequiresConstantHover) //If the current object requires constant looking
                    {
                        hoveredInteractableObject = newIntObj; //They've just looked at a new object

                        if (textResizeCoroutine != null)
                        {
                            StopCoroutine(textResizeCoroutine);
                        }

                        HUDSystem.Instance.pActionText.transform.localScale = Vector3.one; //Update the hover text

                        hoveredInteractableObject.AddOutline();
                    }
                }
                else
                {
                    hoveredInteractableObject = newIntObj; //They've just looked at a new object

                    if (textResizeCoroutine != null)
                    {
                        StopCoroutine(textResizeCoroutine);
                    }

                    HUDSystem.Instance.pActionText.transform.localScale = Vector3.one; //Update the hover text

                    hoveredInteractableObject.AddOutline();
                }
            }

            //Handle end interact
            if (Input.GetKeyUp(SettingsManager.Instance.pKey_Interact) || Input.GetMouseButtonUp(0))
            {
                // Release ends the interaction only through the input its type uses: left mouse up
                // for Click, interact key up for every other type; a release of the other input is
                // ignored. The text then scales back from .91 to 1.
                if (interactedObject != null)
                {
                    if (interactedObject.pInteractionType == InteractionType.Click)
                    {
                        if (Input.GetMouseButtonUp(0) == true)
                        {
                            interactedObject.EndInteract();
                            if (interactedObject.pRequiresConstantHover == false)
                            {
                                GetHoveredIntObject();

                                // The outline of an ended object that does not require constant
                                // hover is removed only when hoveredInteractableObject differs
                                // from this frame's raycast result; otherwise it stays outlined as
                                // the hover.
                                if (hoveredInteractableObject != newIntObj)
                                {
                                    interactedObject.RemoveOutline();
                                }
                            }

                            interactedObject = null;

                            if (textResizeCoroutine != null)
                            {
                                StopCoroutine(textResizeCoroutine);
                            }
                            textResizeCoroutine = StartCoroutine(ResizeActionText(1.0f));
                        }
                    }
                    else
                    {
                        if (Input.GetKeyUp(SettingsManager.Instance.pKey_Interact) == true)
                        {
                            interactedObject.EndInteract();
                            if (interactedObject.pRequiresConstantHover == false)
                            {
                                GetHoveredIntObject();

                                if (hoveredInteractableObject != newIntObj)
                                {
                                    interactedObject.RemoveOutline();
                                }
                            }

                            interactedObject = null;

                            if (textResizeCoroutine != null)
                            {
                                StopCoroutine(textResizeCoroutine);
                            }
                            textResizeCoroutine = StartCoroutine(ResizeActionText(1.0f));
                        }
                    }
                }
            }

            //Handle auto interact start interact
            if (hoveredInteractableObject != null && hoveredInteractableObject.autoInteractStart == true && hoveredInteractableObject.currentlyInteracted == false && isDestroying == false) //Auto start interact on hover
            {
                if (hoveredInteractableObject.pInteractionType == InteractionType.Press || hoveredInteractableObject.pInteractionType == InteractionType.Hold)
                {
                    if (Input.GetKey(SettingsManager.Instance.pKey_Interact) == true)
                    {
                        interactedObject = hoveredInteractableObject;
                        interactedObject.StartInteract();
                        if (textResizeCoroutine != null)
                        {
                            StopCoroutine(textResizeCoroutine);
                        }
                        textResizeCoroutine = StartCoroutine(ResizeActionText(.91f));
                    }
                }
                else if (hoveredInteractableObject.pInteractionType == InteractionType.Click)
                {
                    if (Input.GetMouseButton(0) == true)
                    {
                        interactedObject = hoveredInteractableObject;
                        interactedObject.StartInteract();
                        if (textResizeCoroutine != null)
                        {
                            StopCoroutine(textResizeCoroutine);
                        }
                        textResizeCoroutine = StartCoroutine(ResizeActionText(.91f));
                    }
                }
            }

            //Start Interact
            if (Input.GetKeyDown(SettingsManager.Instance.pKey_Interact) || Input.GetMouseButtonDown(0))
            {
                // A pending ignoreNextInteractStart swallows exactly one press of either input and
                // is then cleared.
                if (ignoreNextInteractStart == false)
                {
                    //If an interactable object has been found and the player isn't destroying something
                    if (hoveredInteractableObject != null && isDestroying == false)
                    {
                        // Click objects start only on a left mouse press and all other types only
                        // on an interact key press, so the wrong input does nothing.
                        if (hoveredInteractableObject.pInteractionType == InteractionType.Click)
                        {
                            if (Input.GetMouseButtonDown(0) == true)
                            {
                                interactedObject = hoveredInteractableObject;
                                interactedObject.StartInteract();
                                if (textResizeCoroutine != null)
                                {
                                    StopCoroutine(textResizeCoroutine);
                                }
                                // The prompt shrinks to .91 scale as feedback that the interaction
                                // started; the end handlers above return it to 1.
                                textResizeCoroutine = StartCoroutine(ResizeActionText(.91f));
                            }
                        }
                        else
                        {
                            if (Input.GetKeyDown(SettingsManager.Instance.pKey_Interact) == true)
                            {
                                interactedObject = hoveredInteractableObject;
                                interactedObject.StartInteract();
                                if (textResizeCoroutine != null)
                                {
                                    StopCoroutine(textResizeCoroutine);
                                }
                                textResizeCoroutine = StartCoroutine(ResizeActionText(.91f));
                            }
                        }
                    }
                }
                else
                {
                    ignoreNextInteractStart = false;
                }
            }

            //update action text
            UpdateActionText();
        }

        /// <summary>
        /// Returns the InteractableObject on the hit collider or any of its parents, so hitting a
        /// child collider of a larger object still finds it. Returns null when nothing on
        /// activeLayerMask is hit within detectionRange or no such component exists.
        /// </summary>
        protected InteractableObject GetHoveredIntObject()
        {
            //Raycast forward to try and find an interactable object
            RaycastHit hit;
            if (raycastFromMouse == false)
            {
                if (Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.TransformDirection(Vector3.forward), out hit, detectionRange, activeLayerMask) && hit.collider.GetComponentInParent<InteractableObject>())
                {
                    return hit.collider.GetComponentInParent<InteractableObject>();
                }
            }
            else
            {
                if (Physics.Raycast(PlayerCamera.Instance.pPlayerCam.ScreenPointToRay(Input.mousePosition), out hit, detectionRange, activeLayerMask) && hit.collider.GetComponentInParent<InteractableObject>())
                {
                    return hit.collider.GetComponentInParent<InteractableObject>();
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike GetHoveredIntObject, this always casts camera-forward and looks for a
        /// MessageDisplayer only on the hit collider's own GameObject, not on its parents.
        /// </summary>
        protected MessageDisplayer GetHoveredMessageDisplayer()
        {
            //Raycast forward to try and find a message displayer
            RaycastHit hit;
            if (Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.TransformDirection(Vector3.forward), out hit, detectionRange, activeLayerMask) && hit.collider.GetComponent<MessageDisplayer>())
            {
                return hit.collider.GetComponent<MessageDisplayer>();
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the HUD prompt with a fixed priority: an active removal hold, then a hovered
        /// interactable, then a message displayer, and otherwise the text is hidden. Warning icon
        /// and text are hidden first and are re-enabled only by the removal branch.
        /// </summary>
        protected void UpdateActionText()
        {
            // Radial fill is the hold fraction: holdTime .175 with destroyHoldTime .35 gives 0.5.
            // It is written on every call, so it drops to 0 as soon as UpdateHover resets
            // holdTime.
            HUDSystem.Instance.pRadialIndicator.fillAmount = holdTime / destroyHoldTime;
            HUDSystem.Instance.pWarningIcon.enabled = false;
            HUDSystem.Instance.pWarningText.enabled = false;

            HUDSystem.Instance.ResetActionTextPosition();
            HUDSystem.Instance.ResetRadialIndicatorPosition();

            //If currently trying to destroy a placeable object
            if (isDestroying == true)
            {
                // Placeable objects take precedence here, matching UpdateHover, which sets at most
                // one removal target per frame.
                if (hoveredPlaceableObj != null)
                {
                    if (hoveredPlaceableObj.pCanBePickedUp == true)
                    {
                        // Example: an object named Crate that can be picked up and returns to the
                        // inventory shows Picking up crate..., while one that does not return
                        // shows Destroying crate....
                        if (hoveredPlaceableObj.pReturnedToInvOnPickup == true)
                        {
                            HUDSystem.Instance.pActionText.text = "Picking up " + hoveredPlaceableObj.pEntityName.ToLower() + "...";
                        }
                        else
                        {
                            HUDSystem.Instance.pActionText.text = "Destroying " + hoveredPlaceableObj.pEntityName.ToLower() + "...";
                        }
                    }
                    else
                    {
                        HUDSystem.Instance.pActionText.text = "Cannot pick up";
                    }

                    // Objects that cannot be picked up show the red error icon and their
                    // noPickUpReason; UpdateHover also holds their progress at 0, so this hold
                    // never removes them.
                    if (hoveredPlaceableObj.pCanBePickedUp == false)
                    {
                        HUDSystem.Instance.SetWarningIconAppearance(HUDSystem.WarningIconAppearance.Error);
                        HUDSystem.Instance.pWarningIcon.color = new Color32(230, 60, 60, 255);
                        HUDSystem.Instance.pWarningIcon.enabled = true;
                        HUDSystem.Instance.pWarningText.text = hoveredPlaceableObj.noPickUpReason;
                        HUDSystem.Instance.pWarningText.color = new Color32(230, 60, 60, 255);
                        HUDSystem.Instance.pWarningText.enabled = true;
                    }
                    else
                    {
                        //Show weld count warning
                        int objectWeldCount = GetObjectWeldCount(hoveredPlaceableObj);
                        // Example: three ObjectWelds give Welded To 3 Other Objects with the
                        // orange warning, while two or fewer show no warning. The same threshold
                        // halves the hold speed in UpdateHover.
                        if (objectWeldCount > 2)
                        {
                            HUDSystem.Instance.pWarningText.text = "Welded To " + objectWeldCount + " Other Objects";
                        }
                        
                        if (objectWeldCount > 2) //2 instead of 0 because the current object weld is included in the count
                        {
                            HUDSystem.Instance.SetWarningIconAppearance(HUDSystem.WarningIconAppearance.Warning);
                            HUDSystem.Instance.pWarningIcon.color = new Color32(255, 135, 0, 255);
                            HUDSystem.Instance.pWarningIcon.enabled = true;
                            HUDSystem.Instance.pWarningText.color = new Color32(255, 135, 0, 255);
                            HUDSystem.Instance.pWarningText.enabled = true;
                        }
                    }
                }
                else if (hoveredPowerLine != null)
                {
                    HUDSystem.Instance.pActionText.text = "Destroying power line...";
                }
                else if (hoveredLink != null)
                {
                    HUDSystem.Instance.pActionText.text = "Destroying link...";
                }
                else if (hoveredVirtualObj != null)
                {
                    HUDSystem.Instance.pActionText.text = "Destroying function...";
                }

                if (textResizeCoroutine != null)
                {
                    StopCoroutine(textResizeCoroutine);
                }

                // In mouse-ray mode the text sits 50 pixels below the cursor and the radial
                // indicator at the cursor; otherwise both stay at their reset positions.
                if (raycastFromMouse == true)
                {
                    HUDSystem.Instance.SetActionTextPosition(Input.mousePosition - new Vector3(0.0f, 50.0f, 0.0f));
                    HUDSystem.Instance.SetRadialIndicatorPosition(Input.mousePosition);
                }

                HUDSystem.Instance.pActionText.transform.localScale = Vector3.one;
                HUDSystem.Instance.pActionText.enabled = true;
                HUDSystem.Instance.pRadialIndicator.enabled = true;
            }
            else if (hoveredInteractableObject != null && (CanInteractWhileUsingEquippedItem() == true || ProgrammingManager.Instance.programmingMode == true) && Inventory.Instance.isOpen == false && CreationMenu.Instance.isOpen == false) //Else if looking at an interactable area
            {
                //Find correct action text
                if (hoveredInteractableObject.overrideFullText == true) //If the full text is overriden
                {
                    // overrideFullText shows pActionTitle verbatim, with no key hint and no
                    // lower-casing.
                    HUDSystem.Instance.pActionText.text = hoveredInteractableObject.pActionTitle;
                }
                else
                {
                    // The prompt combines the interaction type with the lower-cased title: a Hold
                    // object titled Open Lid, with interact key text F, reads Hold 'F' to open
                    // lid.
                    if (hoveredInteractableObject.pInteractionType == InteractionType.Press)
                    {
                        HUDSystem.Instance.pActionText.text = "Press '" + SettingsManager.Instance.pKey_Interact + "' to " + hoveredInteractableObject.pActionTitle.ToLower();
                    }
                    else if (hoveredInteractableObject.pInteractionType == InteractionType.Hold)
                    {
                        HUDSystem.Instance.pActionText.text = "Hold '" + SettingsManager.Instance.pKey_Interact + "' to " + hoveredInteractableObject.pActionTitle.ToLower();
                    }
                    else if (hoveredInteractableObject.pInteractionType == InteractionType.Click)
                    {
                        HUDSystem.Instance.pActionText.text = "Click to " + hoveredInteractableObject.pActionTitle.ToLower();
                    }
                }

                //Reposition action text if using a raycast to hover over objects
                if (raycastFromMouse == true)
                {
                    HUDSystem.Instance.SetActionTextPosition(Input.mousePosition - new Vector3(0.0f, 50.0f, 0.0f));
                }
                else
                {
                    HUDSystem.Instance.ResetActionTextPosition();
                }

                HUDSystem.Instance.pActionText.enabled = true; //Show action text
            }
            else if (hoveredMsgDisplayer != null)
            {
                // Message displayers obey the same equipped-item, inventory and creation-menu
                // gates but not programming mode, and show their message only while msgActive is
                // true.
                if (CanInteractWhileUsingEquippedItem() == true && Inventory.Instance.isOpen == false && CreationMenu.Instance.isOpen == false)
                {
                    if (hoveredMsgDisplayer.msgActive == true)
                    {
                        HUDSystem.Instance.pActionText.text = hoveredMsgDisplayer.pMessage;

                        HUDSystem.Instance.pActionText.enabled = true;
                    }
                    else
                    {
                        HUDSystem.Instance.pActionText.enabled = false; //Hide action text
                    }
                }
                else
                {
                    HUDSystem.Instance.pActionText.enabled = false; //Hide action text
                }
            }
            else
            {
                HUDSystem.Instance.pActionText.enabled = false; //Hide action text
            }
        }

        /// <summary>
        /// Returns false only when the equipped item's class is PlaceableObject or derives from it
        /// and its objectType is none of Crafting Component, Consumable or Ingredient. No equipped
        /// item, any other class, or one of those three types returns true; for example, a
        /// placeable item typed Consumable still allows interaction.
        /// </summary>
        public bool CanInteractWhileUsingEquippedItem()
        {
            if (Inventory.Instance.equippedItem == null) { return true; }
            if (Inventory.Instance.equippedItem.objectClassType == typeof(PlaceableObject) || Inventory.Instance.equippedItem.objectClassType.IsSubclassOf(typeof(PlaceableObject)))
            {
                if (Inventory.Instance.equippedItem.objectType != "Crafting Component" && Inventory.Instance.equippedItem.objectType != "Consumable" && Inventory.Instance.equippedItem.objectType != "Ingredient")
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Animates the action text's x and y scale from its current x scale to newScale over about
        /// .05 seconds of frame time, stepping once per frame after rendering, then sets all three
        /// axes to newScale and clears textResizeCoroutine. Example: going from 1 to .91, at i =
        /// .025 the scale is .955. A first frame longer than .05 seconds gives one step at the
        /// start scale and then the final value.
        /// </summary>
        protected IEnumerator ResizeActionText(float newScale)
        {
            float startScale = HUDSystem.Instance.pActionText.transform.localScale.x;

            float time = .05f;

            float i = 0;
            while (i < time)
            {
                HUDSystem.Instance.pActionText.transform.localScale = new Vector3(Mathf.Lerp(startScale, newScale, i / time), Mathf.Lerp(startScale, newScale, i / time), 1);

                i += Time.deltaTime;

                yield return new WaitForEndOfFrame();
            }

            HUDSystem.Instance.pActionText.transform.localScale = new Vector3(newScale, newScale, newScale);

            textResizeCoroutine = null;
        }

        /// <summary>
        /// Handles the right-mouse removal hold. Progress counts only while the same target stays
        /// under the ray on consecutive frames with the right button held; the frame a new target
        /// is first seen only records it. holdTime and isDestroying are always rewritten from the
        /// local values at the end, so any break in the hold resets progress to 0.
        /// </summary>
        protected void UpdateHover()
        {
            // Previous targets are kept so the same-object checks below can compare this frame's
            // hit against last frame's.
            PlaceableObject prevHoveredPlaceableObj = hoveredPlaceableObj;
            PowerLine prevHoveredPowerLine = hoveredPowerLine;
            MLink prevHoveredLink = hoveredLink;
            VirtualObject prevHoveredVirtualObj = hoveredVirtualObj;

            hoveredPlaceableObj = null;
            hoveredPowerLine = null;
            hoveredLink = null;
            hoveredVirtualObj = null;

            // Each blocking menu or state clears the hold and returns with all targets null, so
            // UpdateActionText shows no removal message.
            if (Inventory.Instance.isOpen == true)
            {
                holdTime = 0.0f;
                isDestroying = false;
                return;
            }

            if (PlayerControl.Instance.isInVehicle == true)
            {
                holdTime = 0.0f;
                isDestroying = false;
                return;
            }

            if (ResearchInterface.Instance.isOpen == true)
            {
                holdTime = 0.0f;
                isDestroying = false;
                return;
            }

            if (ObjectInventoryDisplay.Instance.isOpen == true)
            {
                holdTime = 0.0f;
                isDestroying = false;
                return;
            }

            if (CreationMenu.Instance.isOpen == true)
            {
                holdTime = 0.0f;
                isDestroying = false;
                return;
            }

            if (VariableDisplay.Instance.isOpen == true)
            {
                holdTime = 0.0f;
                isDestroying = false;
                return;
            }

            if (ProgrammingManager.Instance.programmingMode == true)
            {
                if (hoveredPlaceableObj != null || hoveredPowerLine != null)
                {
                    holdTime = 0.0f;
                    isDestroying = false;
                    return;
                }
            }

            //Raycast forward to try to find object to destroy
            bool local_is_destroying = false;
            float local_hold_amount = 0.0f;

            RaycastHit hit;

            bool raycastSuccess = false;

            // Computer editing casts through the mouse cursor; raycastFromMouse has no effect on
            // this raycast.
            if (ProgrammingManager.Instance.editingComputer == true)
            {
                raycastSuccess = Physics.Raycast(PlayerCamera.Instance.pPlayerCam.ScreenPointToRay(Input.mousePosition), out hit, detectionRange, activeLayerMask);
            }
            else
            {
                raycastSuccess = Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.TransformDirection(Vector3.forward), out hit, detectionRange, activeLayerMask);
            }

            if (raycastSuccess == true)
            {
                // Outside programming mode a placeable ancestor wins over a power line; in
                // programming mode only links and virtual objects, in that order, are candidates.
                if (ProgrammingManager.Instance.programmingMode == false)
                {
                    hoveredPlaceableObj = WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject);
                    if (hoveredPlaceableObj != null)
                    {
                        //Check if hovering over same object
                        if (hoveredPlaceableObj == prevHoveredPlaceableObj && Input.GetMouseButton(1))
                        {
                            // Objects with more than two ObjectWelds accumulate at half rate: at
                            // 60 frames per second each frame adds about .0083 instead of .0167,
                            // which doubles the time needed to reach destroyHoldTime.
                            float holdTimeMulti = 1;

                            if (GetObjectWeldCount(hoveredPlaceableObj) > 2)
                            {
                                holdTimeMulti = 2f;
                            }

                            // holdTime is advanced in place and copied to the local value; only
                            // the local value survives to the end of the method.
                            local_hold_amount = holdTime += Time.deltaTime * (1 / holdTimeMulti);
                            local_is_destroying = true;
                            // Starting a removal hold ends any running interaction, and Update
                            // refuses new interaction starts while isDestroying is true.
                            if (interactedObject != null)
                            {
                                interactedObject.EndInteract();
                                interactedObject = null;
                            }

                            // Unpickable objects keep the hold flagged, so the Cannot pick up
                            // message shows, but their progress is zeroed on every frame and
                            // written back at the end.
                            if (hoveredPlaceableObj.pCanBePickedUp == false)
                            {
                                local_hold_amount = 0;
                            }

                            if (local_hold_amount >= destroyHoldTime)
                            {
                                PlaceableObject destroyedPlaceableObj = WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject);
                                if (destroyedPlaceableObj.pRemoveSound != PlaceableObject.RemoveSoundType.None)
                                {
                                    AudioManager.Instance.PlayRemoveSound(destroyedPlaceableObj.pRemoveSound, destroyedPlaceableObj.pRemoveSoundVolume, destroyedPlaceableObj.transform.position);
                                }

                                // Returned objects add one item of their prefab to the inventory
                                // before the object is destroyed.
                                if (destroyedPlaceableObj.pReturnedToInvOnPickup == true)
                                {
                                    Inventory.Instance.AddItemToInventory(Inventory.Instance.GetRedundancyCorrectedAssetPath(destroyedPlaceableObj.pPrefabAssetPath), 1, true, true, 0, false);
                                }

                                destroyedPlaceableObj.DestroyObject(true);
                                // Progress restarts after a removal, so the next hold starts again
                                // from 0.
                                local_hold_amount = 0.0f;
                            }
                        }
                    }
                    else if (hit.transform.gameObject.GetComponentInParent<PowerLine>() != null)
                    {
                        hoveredPowerLine = hit.transform.gameObject.GetComponentInParent<PowerLine>();
                        //Check if hovering over same object
                        if (hoveredPowerLine == prevHoveredPowerLine && Input.GetMouseButton(1))
                        {
                            local_hold_amount = holdTime += Time.deltaTime;
                            local_is_destroying = true;
                            if (interactedObject != null)
                            {
                                interactedObject.EndInteract();
                                interactedObject = null;
                            }

                            hoveredPowerLine = hit.transform.gameObject.GetComponentInParent<PowerLine>();

                            if (local_hold_amount >= destroyHoldTime)
                            {
                                PowerLine destroyedPowerLine = hit.transform.gameObject.GetComponentInParent<PowerLine>();

                                // Power lines always play the generic remove sound at volume .2
                                // and add one copper wire item to the inventory once removed.
                                AudioManager.Instance.PlayRemoveSound(PlaceableObject.RemoveSoundType.Generic, .2f, destroyedPowerLine.transform.position);

                                destroyedPowerLine.DestroyPowerLine(false); //Destroy the power line

                                Inventory.Instance.AddItemToInventory("Components/CopperWire/CopperWire", 1, false, false, 0, false);

                                local_hold_amount = 0.0f;
                            }
                        }
                    }
                }
                else
                {
                    if (hit.collider.gameObject.GetComponentInParent<MLink>() != null)
                    {
                        hoveredLink = hit.collider.gameObject.GetComponentInParent<MLink>();
                        //Check if hovering over same object
                        if (hoveredLink == prevHoveredLink && Input.GetMouseButton(1))
                        {
                            local_hold_amount = holdTime += Time.deltaTime;
                            local_is_destroying = true;
                            if (interactedObject != null)
                            {
                                interactedObject.EndInteract();
                                interactedObject = null;
                            }

                            hoveredLink = hit.collider.gameObject.GetComponentInParent<MLink>();

                            // Links and virtual objects play the generic sound at the hit point
                            // and return nothing to the inventory.
                            if (local_hold_amount >= destroyHoldTime)
                            {
                                AudioManager.Instance.PlayRemoveSound(PlaceableObject.RemoveSoundType.Generic, .2f, hit.point);
                                hoveredLink.DestroyLink(true);
                                local_hold_amount = 0.0f;
                            }
                        }
                    }
                    else if (hit.collider.gameObject.GetComponentInParent<VirtualObject>() != null)
                    {
                        hoveredVirtualObj = hit.collider.gameObject.GetComponentInParent<VirtualObject>();
                        //Check if hovering over same object
                        if (hoveredVirtualObj == prevHoveredVirtualObj && Input.GetMouseButton(1))
                        {
                            local_hold_amount = holdTime += Time.deltaTime;
                            local_is_destroying = true;
                            if (interactedObject != null)
                            {
                                interactedObject.EndInteract();
                                interactedObject = null;
                            }

                            hoveredVirtualObj = hit.collider.gameObject.GetComponentInParent<VirtualObject>();

                            if (local_hold_amount >= destroyHoldTime)
                            {
                                AudioManager.Instance.PlayRemoveSound(PlaceableObject.RemoveSoundType.Generic, .2f, hit.point);
                                hoveredVirtualObj.DestroyVirtualObject(true);
                                local_hold_amount = 0.0f;
                            }
                        }
                    }
                }
            }

            // Because the local values are committed here, every path that did not advance the
            // hold this frame leaves holdTime at 0 and isDestroying false.
            holdTime = local_hold_amount;
            isDestroying = local_is_destroying;
        }

        /// <summary>
        /// Counts only the entries of obj.welds that are ObjectWeld and ignores any other entry
        /// type. The result feeds both the over-two warning text and the halved hold rate.
        /// </summary>
        public int GetObjectWeldCount(PlaceableObject obj)
        {
            int weldCount = 0;

            for (int i = 0; i < obj.welds.Count; i++)
            {
                if (obj.welds[i] is ObjectWeld)
                {
                    weldCount += 1;
                }
            }

            return weldCount;
        }
    }
}
