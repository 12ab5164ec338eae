/*
 * Colors a Text with HoverColor while the pointer is over it and NormalColor otherwise, resetting
 * to NormalColor on enable and disable.
 */
using Photon.Chat;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Photon.Chat.UtilityScripts
{
    [RequireComponent(typeof(Text))]
    public class TextButtonTransition : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
        public Color NormalColor = Color.white;
        public Color HoverColor = Color.black;
        public Selectable Selectable;

        private Text _text;

        public void Awake()
        {
            // Cached in Awake, which runs before OnEnable, so OnEnable can use it.
            _text = GetComponent<Text>();
        }

        public void OnEnable()
        {
            _text.color = NormalColor;
        }

        public void OnDisable()
        {
            _text.color = NormalColor;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // With no Selectable the hover always applies; with one, it applies only while the
            // Selectable is interactable, so a disabled button keeps its color.
            if (Selectable == null || Selectable.IsInteractable())
            {
                this._text.color = HoverColor;
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (Selectable == null || Selectable.IsInteractable())
            {
                this._text.color = NormalColor;
            }
        }
    }
}
