/*
 * Shows a floating info panel for the programming element (function, event, variable or computer
 * port) that the player is aiming at, or pointing at with the mouse while editing a computer. Each
 * LateUpdate, UpdateHovers raycasts and records the elements linked to the hit object, resetting a
 * timer whenever any of them changes. LateUpdate then shows the panel only in programming mode,
 * with no inventory, variable display or radial menu open, and only once that timer passes 0.1
 * seconds; otherwise it hides the panel. The ShowInfo overloads fill the texts once per new
 * element and then mostly just reposition the panel, using UpdateContainerTransform and
 * GetContainerHeight to size and place it above the element on screen.
 */
using Game.Interaction;
using Game.InventoryFramework;
using Game.Player;
using Game.Settings;
using Game.UI;
using Game.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Programming
{
    public class ProgrammingInfoDisplay : Singleton<ProgrammingInfoDisplay>
    {
        /// <summary>
        /// Switches to raycastMask_ProgrammingMode while ProgrammingManager reports programming
        /// mode, and uses raycastMask otherwise.
        /// </summary>
        protected LayerMask activeLayerMask
        {
            get
            {
                if (Singleton<ProgrammingManager>.Instance.programmingMode)
                {
                    return raycastMask_ProgrammingMode;
                }
                return raycastMask;
            }
        }

        protected Transform playerCam
        {
            get
            {
                return Singleton<PlayerCamera>.Instance.transform;
            }
        }

        /// <summary>
        /// The element whose texts are currently in the panel. Each ShowInfo overload clears the
        /// other three, so at most one is set. HideInfo leaves them set, so showing the same
        /// element again later only repositions the panel.
        /// </summary>
        protected MFunction shownInfo_Func;
        protected MEvent shownInfo_Event;
        protected MVariableBase shownInfo_Var;
        protected MComputerPort shownInfo_ComputerPort;

        /// <summary>
        /// Rebuilt every frame by UpdateHovers from a single ProgrammingVisualsLink, so more than
        /// one can be set at once. LateUpdate then picks function, event, variable and port in that
        /// order.
        /// </summary>
        protected MFunction hovered_Func;
        protected MEvent hovered_Event;
        protected MVariableBase hovered_Var;
        protected MComputerPort hovered_ComputerPort;

        [Header("References")]
        [SerializeField] protected RectTransform infoContainer;
        [SerializeField] protected GameObject container;
        [SerializeField] protected Text headerText;
        [SerializeField] protected Text nameText;
        [SerializeField] protected Text parameterText;
        [SerializeField] protected RectTransform descContainer;
        [SerializeField] protected Text descText;

        [SerializeField] protected RectTransform variableInfoContainer;
        [SerializeField] protected Text valueText;

        [SerializeField] protected RectTransform interactionRect;
        [SerializeField] protected Text interactionText;

        [Header("Settings")]
        [SerializeField] protected LayerMask raycastMask;
        [SerializeField] protected LayerMask raycastMask_ProgrammingMode;

        /// <summary>
        /// Seconds since a hovered element last changed, or since the panel conditions last failed.
        /// LateUpdate waits until this exceeds 0.1 before showing anything.
        /// </summary>
        private float timeSinceHoverChange = 0f;

        protected virtual void LateUpdate()
        {
            // Runs first so the decision below uses this frame's raycast and any timer reset it
            // caused.
            UpdateHovers();

            if (!Singleton<Inventory>.Instance.isOpen && !Singleton<VariableDisplay>.Instance.isOpen && Singleton<ProgrammingManager>.Instance.programmingMode && !Singleton<RadialMenu>.Instance.isOpen)
            {
                timeSinceHoverChange += Time.deltaTime;
                // At 60 fps the timer passes 0.1 after about seven frames on the same element.
                // Sweeping quickly across elements therefore keeps the panel hidden.
                if(timeSinceHoverChange > 0.1f)
                {
                    // A link that carries several elements shows only the first non-null one in
                    // this order.
                    if (hovered_Func != null)
                    {
                        ShowInfo(hovered_Func);
                    }
                    else if (hovered_Event != null)
                    {
                        ShowInfo(hovered_Event);
                    }
                    else if (hovered_Var != null)
                    {
                        ShowInfo(hovered_Var);
                    }
                    else if (hovered_ComputerPort != null)
                    {
                        ShowInfo(hovered_ComputerPort);
                    }
                    else
                    {
                        HideInfo();
                    }
                }
                else
                {
                    HideInfo();
                }
            }
            else
            {
                // Resetting here restarts the 0.1-second delay whenever the panel becomes allowed
                // again.
                timeSinceHoverChange = 0f;
                HideInfo();
            }
        }

        /// <summary>
        /// Clears the hovered fields and refills them from the ProgrammingVisualsLink on or above
        /// the collider hit this frame. A miss or a missing link leaves all four null without
        /// touching the timer. Moving onto any element from nothing resets the timer, because the
        /// previous values were null.
        /// </summary>
        protected void UpdateHovers()
        {
            // These previous values are only used for comparison below, so that a change in any of
            // the four linked elements restarts the timer.
            MFunction lastHovFunc = hovered_Func;
            MEvent lastHovEvent = hovered_Event;
            MVariableBase lastHovVar = hovered_Var;
            MComputerPort lastHovCompPort = hovered_ComputerPort;

            hovered_Func = null;
            hovered_Event = null;
            hovered_Var = null;
            hovered_ComputerPort = null;

            // Without a player camera there is nothing to cast from, so all hovered fields stay
            // null.
            if(!Singleton<PlayerCamera>.InstanceExists)
            {
                return;
            }

            RaycastHit hit;
            // While editing a computer the ray follows the mouse cursor through the camera.
            // Otherwise it goes straight out of the camera's forward axis. Both rays are limited
            // to the interaction detection range.
            if(Singleton<ProgrammingManager>.Instance.editingComputer)
            {
                Physics.Raycast(Singleton<PlayerCamera>.Instance.pPlayerCam.ScreenPointToRay(Input.mousePosition), out hit, Singleton<InteractionManager>.Instance.pDetectionRange, activeLayerMask);
            }
            else
            {
                Physics.Raycast(playerCam.position, playerCam.forward, out hit, Singleton<InteractionManager>.Instance.pDetectionRange, activeLayerMask);
            }
            

            // Raycast's return value is not used. A miss leaves hit.collider null, and this check
            // relies on that.
            if (hit.collider != null)
            {
                // GetComponentInParent also searches the hit object's parents, so a link on a
                // model's root covers the colliders of its children.
                ProgrammingVisualsLink link = hit.collider.gameObject.GetComponentInParent<ProgrammingVisualsLink>();

                if (link != null)
                {
                    if(lastHovFunc != link.linkedFunction)
                    {
                        timeSinceHoverChange = 0f;
                    }
                    hovered_Func = link.linkedFunction;

                    if (lastHovEvent != link.linkedEvent)
                    {
                        timeSinceHoverChange = 0f;
                    }
                    hovered_Event = link.linkedEvent;

                    if (lastHovVar != link.linkedVariable)
                    {
                        timeSinceHoverChange = 0f;
                    }
                    hovered_Var = link.linkedVariable;

                    if (lastHovCompPort != link.linkedComputerPort)
                    {
                        timeSinceHoverChange = 0f;
                    }
                    hovered_ComputerPort = link.linkedComputerPort;
                }
            }
        }

        /// <summary>
        /// Places the panel in screen space above the world point pos and shrinks it with distance.
        /// dist is clamped to at least 1 so very close elements do not inflate the offset or the
        /// scale.
        /// </summary>
        protected void UpdateContainerTransform(Vector3 pos, float dist)
        {
            dist = Mathf.Clamp(dist, 1f, float.MaxValue);
            // Offset is half the panel height plus a margin, divided by distance. Example: height
            // 141, dist 2, canvasScale 1 gives (70.5 + 70) / 2 = 70.25 pixels. When editing a
            // computer the smaller margin gives (70.5 + 35) / 2 = 52.75.
            float heightOffset = ((GetContainerHeight() * 0.5f) + (70f)) / dist * Singleton<SettingsManager>.Instance.canvasScale;
            if (Singleton<ProgrammingManager>.Instance.editingComputer)
            {
                heightOffset = ((GetContainerHeight() * 0.5f) + (35f)) / dist * Singleton<SettingsManager>.Instance.canvasScale;
            }
            infoContainer.position = Singleton<PlayerCamera>.Instance.pPlayerCam.WorldToScreenPoint(pos) + new Vector3(0f, heightOffset, 0f);
            // At dist 1 the scale is 1.1, and at dist 4 it is 0.275. When editing a computer it is
            // a fixed 0.7 regardless of distance.
            float scaleAmount = 1.1f / dist;
            if (Singleton<ProgrammingManager>.Instance.editingComputer)
            {
                scaleAmount = 0.7f;
            }
            infoContainer.localScale = new Vector3(scaleAmount, scaleAmount, 1f);
            // Only the height follows GetContainerHeight; the width set on the RectTransform is
            // kept.
            infoContainer.sizeDelta = new Vector2(infoContainer.sizeDelta.x, GetContainerHeight());
            // Keeps the variable section 57 units below the bottom of the description, following
            // the description's preferred height.
            variableInfoContainer.anchoredPosition = new Vector2(variableInfoContainer.anchoredPosition.x, -descText.preferredHeight - 57f);
        }

        /// <summary>
        /// Adds fixed heights for each section that is currently active to a base of 81 plus the
        /// description. Example: description 40, interaction line on, variable section with value
        /// text 20, parameter line off gives 81 + 40 + 30 + 23 + 20 = 194. The result depends on
        /// the active flags and texts, so ShowInfo must set those before calling
        /// UpdateContainerTransform.
        /// </summary>
        protected float GetContainerHeight()
        {
            float output = 81f + descText.preferredHeight;
            if(interactionRect.gameObject.activeSelf)
            {
                output += 30f;
            }
            if(variableInfoContainer.gameObject.activeSelf)
            {
                output += 23f + valueText.preferredHeight;
            }
            if(parameterText.enabled)
            {
                output += 25f;
            }
            return output;
        }

        /// <summary>
        /// A repeated call for the same function only repositions and reactivates the panel. A new
        /// function refills the texts, hides the variable section and shows the execute prompt.
        /// </summary>
        public void ShowInfo(MFunction func)
        {
            if(shownInfo_Func == func)
            {
                UpdateContainerTransform(func.pFunctionModel.transform.position, Vector3.Distance(playerCam.position, func.pFunctionModel.transform.position));
                container.gameObject.SetActive(true);
                return;
            }
            shownInfo_Func = func;
            shownInfo_Event = null;
            shownInfo_Var = null;
            shownInfo_ComputerPort = null;
            headerText.text = "Function Info";
            nameText.text = func.pFunctionName;
            parameterText.enabled = false;
            descText.text = func.pFunctionDesc;

            variableInfoContainer.gameObject.SetActive(false);

            interactionRect.gameObject.SetActive(true);
            // The key name comes from the current settings, so a rebound interact key shows up the
            // next time a new function is displayed.
            interactionText.text = "Press '" + Singleton<SettingsManager>.Instance.pKey_Interact + "' to execute function";

            UpdateContainerTransform(func.pFunctionModel.transform.position, Vector3.Distance(playerCam.position, func.pFunctionModel.transform.position));
            container.gameObject.SetActive(true);
        }

        /// <summary>
        /// Same pattern as the function overload, but with no interaction line, since events get no
        /// prompt.
        /// </summary>
        public void ShowInfo(MEvent _event)
        {
            if(shownInfo_Event == _event)
            {
                UpdateContainerTransform(_event.pEventModel.transform.position, Vector3.Distance(playerCam.position, _event.pEventModel.transform.position));
                container.gameObject.SetActive(true);
                return;
            }
            shownInfo_Func = null;
            shownInfo_Event = _event;
            shownInfo_Var = null;
            shownInfo_ComputerPort = null;
            headerText.text = "Event Info";
            nameText.text = _event.pEventName;
            parameterText.enabled = false;
            descText.text = _event.pEventDesc;


            variableInfoContainer.gameObject.SetActive(false);

            interactionRect.gameObject.SetActive(false);

            UpdateContainerTransform(_event.pEventModel.transform.position, Vector3.Distance(playerCam.position, _event.pEventModel.transform.position));
            container.gameObject.SetActive(true);
        }

        /// <summary>
        /// Same pattern as the event overload, using the port's model for placement.
        /// </summary>
        public void ShowInfo(MComputerPort _computerPort)
        {
            if (shownInfo_ComputerPort == _computerPort)
            {
                UpdateContainerTransform(_computerPort.pComputerPortModel.transform.position, Vector3.Distance(playerCam.position, _computerPort.pComputerPortModel.transform.position));
                container.gameObject.SetActive(true);
                return;
            }
            shownInfo_Func = null;
            shownInfo_Event = null;
            shownInfo_Var = null;
            shownInfo_ComputerPort = _computerPort;
            headerText.text = "Port Info";
            nameText.text = _computerPort.pPortName;
            parameterText.enabled = false;
            descText.text = _computerPort.pPortDesc;


            variableInfoContainer.gameObject.SetActive(false);

            interactionRect.gameObject.SetActive(false);

            UpdateContainerTransform(_computerPort.pComputerPortModel.transform.position, Vector3.Distance(playerCam.position, _computerPort.pComputerPortModel.transform.position));
            container.gameObject.SetActive(true);
        }

        /// <summary>
        /// A repeated call for the same variable also refreshes the value text and its colour, so a
        /// changing value is tracked while it stays hovered. A new variable refills everything,
        /// shows the variable section and picks a prompt from pCanSet.
        /// </summary>
        public void ShowInfo(MVariableBase var)
        {
            if(shownInfo_Var == var)
            {
                UpdateContainerTransform(var.pVariableModel.transform.position, Vector3.Distance(playerCam.position, var.pVariableModel.transform.position));
                container.gameObject.SetActive(true);
                valueText.text = var.GetFriendlyValue();

                // For a dynamic variable that has a specified variable, the colour follows that
                // variable's type. Otherwise it follows this variable's own type.
                if(var is MVariable_Dynamic && ((MVariable_Dynamic)var).specifiedVariable != null)
                {
                    valueText.color = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(IOType.Variable, ((MVariable_Dynamic)var).specifiedVariable.GetType());
                }
                else
                {
                    valueText.color = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(IOType.Variable, var.GetType());
                }
                return;
            }
            shownInfo_Func = null;
            shownInfo_Event = null;
            shownInfo_Var = var;
            shownInfo_ComputerPort = null;
            headerText.text = "Variable Info";
            nameText.text = var.pVariableName;
            // parameterText is only switched off here. For a parameter variable it keeps whatever
            // enabled state it already had.
            if (var.mVariableType == MVariableType.Independent)
            {
                parameterText.enabled = false;
            }
            descText.text = var.pVariableDesc;

            variableInfoContainer.gameObject.SetActive(true);
            variableInfoContainer.anchoredPosition = new Vector2(variableInfoContainer.anchoredPosition.x, -75f - descText.preferredHeight);
            string val = var.GetFriendlyValue();
            valueText.text = val;
            if(var is MVariable_Dynamic && ((MVariable_Dynamic)var).specifiedVariable != null)
            {
                valueText.color = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(IOType.Variable, ((MVariable_Dynamic)var).specifiedVariable.GetType());
            }
            else
            {
                valueText.color = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(IOType.Variable, var.GetType());
            }

            interactionRect.gameObject.SetActive(true);
            // Settable variables show the interact-key prompt; the rest are labelled read-only.
            if (var.pCanSet)
            {
                interactionText.text = "Press '" + Singleton<SettingsManager>.Instance.pKey_Interact + "' to set value";
            }
            else
            {
                interactionText.text = "Read-only";
            }

            // Runs after every section's active flag and text is set, so the height and the
            // variable-section offset are computed from this variable's content.
            UpdateContainerTransform(var.pVariableModel.transform.position, Vector3.Distance(playerCam.position, var.pVariableModel.transform.position));
            container.gameObject.SetActive(true);
        }

        /// <summary>
        /// Only deactivates the panel. The shownInfo fields are kept, so showing the same element
        /// again skips refilling its texts.
        /// </summary>
        protected void HideInfo()
        {
            container.gameObject.SetActive(false);
        }
    }
}
