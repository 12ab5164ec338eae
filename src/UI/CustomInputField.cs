using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Game.Player;

namespace Game.UI
{
    /// <summary>
    /// An input field that raises parameterless onSelect/onDeselect events and, once bound, tells
    /// PlayerControl while it is being typed in so keys don't act as game controls.
    /// </summary>
    public class CustomInputField : InputField
    {
        public UnityEvent onSelect = new UnityEvent();
        public UnityEvent onDeselect = new UnityEvent();

        protected bool boundToIsUsingInputField;

        public void BindToIsUsingInputField()
        {
            boundToIsUsingInputField = true;
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);

            if (boundToIsUsingInputField && PlayerControl.InstanceExists)
                PlayerControl.Instance.SetIsTypingInputField(true);

            onSelect.Invoke();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            base.OnDeselect(eventData);

            if (boundToIsUsingInputField && PlayerControl.InstanceExists)
                PlayerControl.Instance.SetIsTypingInputField(false);

            onDeselect.Invoke();
        }
    }
}
