/*
 * Shows a single tooltip box for whichever TooltipElement the mouse rests on. Each frame, Update
 * raycasts the canvas under the cursor to find the top UI element. UpdateHover then times how long
 * that same element stays on top and shows its message once reqHoverTime passes. A shown tooltip
 * is hidden when another element is on top, when its element is gone or disabled, or when tooltips
 * are turned off. LateUpdate then keeps the visible box next to the cursor, after that frame's
 * show and hide decisions.
 */
#region Using Statments
using Game.Utilities;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;
#endregion

namespace Game.UI
{
    public class TooltipsManager : Singleton<TooltipsManager>
    {
        #region Fields
        [Header("References")]
        [SerializeField]
        protected RectTransform toolTipRect;
        [SerializeField]
        protected Text toolTipText;
        [SerializeField]
        protected GraphicRaycaster raycaster;
        [SerializeField]
        protected Canvas canvas;

        [Header("Settings")]
        public bool toolTipsEnabled = true;
        [SerializeField]
        protected float reqHoverTime = 0.25f;

        /// <summary>
        /// Element whose tooltip is showing; null while hidden.
        /// </summary>
        protected TooltipElement shownElement;
        protected float currentHoverTime;
        /// <summary>
        /// Candidate under the pointer whose hover time is being counted; set only if its
        /// tooltipEnabled was true when it came on top.
        /// </summary>
        protected TooltipElement hoveredElement;

        private PointerEventData pointerEventData;
        private EventSystem eventSystem;
        /// <summary>
        /// Topmost UI RectTransform from this frame's raycast, or null when the pointer is over no
        /// UI.
        /// </summary>
        protected RectTransform topHoveredElement;
        #endregion

        #region Unity Methods
        protected override void Awake()
        {
            base.Awake();

            // EventSystem.current is captured once here and reused for every raycast.
            eventSystem = EventSystem.current;
        }

        protected virtual void Update()
        {
            // Refreshed before anything else so the hide and hover checks see this frame's pointer
            // target.
            RefreshHoverStack();

            if (toolTipRect.gameObject.activeSelf)
            {
                if (shownElement == null)
                {
                    HideToolTip();
                    // These returns skip UpdateHover for the frame; the disabled-element hide has
                    // no return, so hover timing continues in the same frame.
                    return;
                }
                else if (toolTipsEnabled == false)
                {
                    HideToolTip();
                    return;
                }
                else if (shownElement.tooltipEnabled == false)
                {
                    HideToolTip();
                }
            }

            if (toolTipsEnabled)
            {
                UpdateHover();
            }
        }

        protected virtual void LateUpdate()
        {
            if (toolTipRect.gameObject.activeSelf)
            {
                UpdateToolTipTransform();
            }
        }
        #endregion

        #region Virtual Methods
        /// <summary>
        /// Works in two modes: with nothing shown it times the candidate, and with a tooltip shown
        /// it only watches for the pointer to leave. With the 0.25 default at 60 frames per second,
        /// the same element must stay on top for about 15 frames, and one frame on a different
        /// element restarts the count at 0.
        /// </summary>
        protected virtual void UpdateHover()
        {
            if (shownElement == null)
            {
                if (topHoveredElement != null)
                {
                    if (hoveredElement != null)
                    {
                        if (topHoveredElement == hoveredElement.rect)
                        {
                            // The same element is still on top, so the count continues.
                            currentHoverTime += Time.deltaTime;
                        }
                        else
                        {
                            // A new element is on top, so timing restarts, and it is adopted only
                            // if it carries an enabled TooltipElement.
                            currentHoverTime = 0;
                            hoveredElement = null;

                            if (topHoveredElement.GetComponent<TooltipElement>())
                            {
                                TooltipElement tE = topHoveredElement.GetComponent<TooltipElement>();

                                if (tE.tooltipEnabled)
                                {
                                    hoveredElement = tE;
                                }
                            }
                        }
                    }
                    else
                    {
                        currentHoverTime = 0;
                        hoveredElement = null;

                        if (topHoveredElement.GetComponent<TooltipElement>())
                        {
                            TooltipElement tE = topHoveredElement.GetComponent<TooltipElement>();

                            if (tE.tooltipEnabled)
                            {
                                hoveredElement = tE;
                            }
                        }
                    }
                }
                else if (hoveredElement != null)
                {
                    // The pointer is over no UI, so the candidate and its time are dropped.
                    currentHoverTime = 0;
                    hoveredElement = null;
                }

                if (hoveredElement != null)
                {
                    if (currentHoverTime >= reqHoverTime)
                    {
                        ShowToolTip(hoveredElement);
                    }
                }
            }
            else
            {
                // Any other top element, including none, hides the tooltip.
                if (topHoveredElement != shownElement.rect)
                {
                    HideToolTip();
                }
            }
        }

        protected virtual void ShowToolTip(TooltipElement element)
        {
            if (element == null)
            {
                return;
            }

            shownElement = element;

            toolTipText.text = element.message;

            UpdateToolTipTransform();

            toolTipRect.gameObject.SetActive(true);
        }

        /// <summary>
        /// Width fits the text plus 10 units and height is fixed at 15. The box is offset up and
        /// right of the cursor by half its size times the canvas scale factor: a preferred width of
        /// 90 gives 100 by 15, and at scale 2 an offset of 100 and 15 pixels.
        /// </summary>
        protected virtual void UpdateToolTipTransform()
        {
            toolTipRect.sizeDelta =
        new Vector2(toolTipText.preferredWidth + 10f, 15f);

            toolTipRect.position = new Vector2(Input.mousePosition.x + (toolTipRect.sizeDelta.x / 2) * canvas.scaleFactor,
                Input.mousePosition.y + (toolTipRect.sizeDelta.y / 2) * canvas.scaleFactor);
        }

        protected virtual void HideToolTip()
        {
            shownElement = null;
            // Resetting the timer means a tooltip needs a full reqHoverTime again before it
            // reappears.
            currentHoverTime = 0;
            toolTipRect.gameObject.SetActive(false);
        }

        protected void RefreshHoverStack()
        {
            // Builds fresh pointer data and a fresh result list every frame at the current mouse
            // position.
            pointerEventData = new PointerEventData(eventSystem);
            pointerEventData.position = Input.mousePosition;

            List<RaycastResult> results = new List<RaycastResult>();

            raycaster.Raycast(pointerEventData, results);

            if (results.Count > 0)
            {
                // Only the first raycast result is kept as the hovered element.
                topHoveredElement = results[0].gameObject.GetComponent<RectTransform>();
            }
            else
            {
                topHoveredElement = null;
            }
        }
        #endregion
    }
}
