/*
 * Marks a UI element as having a tooltip and holds its message and an on/off flag; TooltipsManager
 * compares hovered RectTransforms against rect.
 */
using UnityEngine;

namespace Game.UI
{
    public class TooltipElement : MonoBehaviour
    {
        public RectTransform rect { get; protected set; }

        public string message = "<Tooltip>";

        public bool tooltipEnabled = true;

        protected virtual void Awake()
        {
            rect = GetComponent<RectTransform>();

            if (rect == null)
            {
                Debug.LogWarning("TooltipElement doesn't have a RectTransform. Removing");
                // Removes only this component, not its GameObject.
                MonoBehaviour.Destroy(this);
            }
        }
    }
}
