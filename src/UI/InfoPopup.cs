/*
 * A singleton popup that shows one message in a container; Show sets the text and activates it,
 * Close deactivates it.
 */
using Game.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI
{
    public class InfoPopup : Singleton<InfoPopup>
    {
        [Header("References")]
        [SerializeField] protected Text mainText;
        [SerializeField] protected RectTransform container;

        /// <summary>
        /// Hides the popup on Start so it appears only after Show.
        /// </summary>
        protected virtual void Start()
        {
            Close();
        }

        public void Show(string message)
        {
            mainText.text = message;
            container.gameObject.SetActive(true);
        }

        public void Close()
        {
            container.gameObject.SetActive(false);
        }
    }
}
