/*
 * Shows a detail panel for a hovered inventory item. OpenMenu copies the item's text, icon, colour
 * and attribute rows into the panel, sizes it to fit the description, places it beside the item's
 * rect and enables its canvas. Whether the panel is visible depends only on that canvas's enabled
 * flag. Start hides it and registers its hover area with the Inventory singleton, so Inventory
 * must exist by then. Size and position both follow the inventory canvas's scaleFactor.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Game.Utilities;

using TMPro;

namespace Game.InventoryFramework
{
    public class DetailMenu : Singleton<DetailMenu>
    {
        //References
        [Header("Reference")]
        [SerializeField] protected RectTransform menuRect;
        [SerializeField] protected RectTransform menuContentRect;
        [SerializeField] protected Text objectName;
        [SerializeField] protected Text objectType;
        [SerializeField] protected Text isProgrammable;
        [SerializeField] protected Text objectDesc;
        [SerializeField] protected Image objectIcon;
        [SerializeField] protected Image iconColourIndicator;
        [SerializeField] protected RectTransform seperator;
        [SerializeField] protected RectTransform placeObjectIndicator;
        [SerializeField] protected RectTransform dropObjectIndicator;

        [SerializeField] protected RectTransform hoverDetection;

        [SerializeField] protected RectTransform attributesContainer;

        [SerializeField] protected Canvas canvas;
        public GraphicRaycaster raycaster;

        //Settings
        [Header("Settings")]
        [SerializeField] protected float baseHeight = 140;
        [SerializeField] protected float placeButtonHeight = 36;

        public RectTransform pHoverDetection { get { return hoverDetection; } }
        /// <summary>
        /// Read straight from the canvas, so it stays in step with OpenMenu and CloseMenu without a
        /// separate flag.
        /// </summary>
        public bool isOpen { get { return canvas.enabled; } }

        protected override void Awake()
        {
            base.Awake();
        }

        protected virtual void Start()
        {
            canvas.enabled = false;
            Singleton<Inventory>.Instance.AddHoverableElement(hoverDetection);
        }

        /// <summary>
        /// Returns without changing anything if the item or its UI rect is missing, because
        /// positioning needs pItemRect.
        /// </summary>
        public void OpenMenu(InventoryItem hoveredItem)
        {
            if (hoveredItem == null)
            {
                return;
            }
            if (hoveredItem.pItemRect == null)
            {
                return;
            }

            objectName.text = hoveredItem.objectName;
            objectType.text = hoveredItem.objectType;
            objectDesc.text = hoveredItem.objectDesc;
            objectIcon.sprite = hoveredItem.objectIcon;
            iconColourIndicator.color = hoveredItem.objectInvColour;

            isProgrammable.enabled = true;
            Type hoveredItemClassType = hoveredItem.objectClassType;
            isProgrammable.enabled = false;

            // Attribute rows are pre-built children of attributesContainer, each with Icon and
            // Text children. Row i shows attribute i, rows past the item's attribute count are
            // hidden, and attributes beyond the number of rows are not shown.
            for (int i = 0; i < attributesContainer.childCount; i++)
            {
                if (hoveredItem.attributes.Count > i)
                {
                    attributesContainer.GetChild(i).Find("Icon").GetComponent<Image>().sprite = hoveredItem.attributes[i].icon;
                    attributesContainer.GetChild(i).Find("Icon").GetComponent<Image>().color = hoveredItem.attributes[i].GetColor(false);

                    attributesContainer.GetChild(i).Find("Text").GetComponent<TextMeshProUGUI>().text = hoveredItem.attributes[i].text;
                    attributesContainer.GetChild(i).Find("Text").GetComponent<TextMeshProUGUI>().color = hoveredItem.attributes[i].GetColor(false);

                    attributesContainer.GetChild(i).gameObject.SetActive(true);
                }
                else
                {
                    attributesContainer.GetChild(i).gameObject.SetActive(false);
                }
            }

            // Example: with baseHeight 140 and a description 60 high, the panel is 200 tall, or
            // 170 when the drop row is hidden below.
            float height = baseHeight + objectDesc.preferredHeight;
            // Resets the drop indicator and separator to fixed y offsets on each open, before
            // their visibility is chosen.
            dropObjectIndicator.anchoredPosition = new Vector2(dropObjectIndicator.anchoredPosition.x, 16);
            seperator.anchoredPosition = new Vector2(seperator.anchoredPosition.x, 31);

            // The drop hint is hidden while a storage screen or the object inventory display is
            // open.
            if (Singleton<Inventory>.Instance.storageScreenOpen || Singleton<Game.UI.ObjectInventoryDisplay>.Instance.isOpen)
            {
                dropObjectIndicator.gameObject.SetActive(false);
                seperator.gameObject.SetActive(false);
                height -= 30;
            }
            else
            {
                dropObjectIndicator.gameObject.SetActive(true);
                seperator.gameObject.SetActive(true);
            }

            menuRect.sizeDelta = new Vector2(menuRect.sizeDelta.x, height);

            // Hotbar items get the panel above the slot rather than to its side.
            bool hotbarPosition = hoveredItem is HotbarItem;
            RepositionMenu(hoveredItem.pItemRect.position, hotbarPosition);

            // Copied on every open so the panel follows the inventory canvas's current scale.
            canvas.scaleFactor = Singleton<Inventory>.Instance.pCanvas.scaleFactor;
            canvas.enabled = true;
        }

        /// <summary>
        /// Converts the panel's rect size to screen units with the inventory scale factor. Example
        /// with slotWidth 50, scale 1 and a 200 by 180 panel: buffer is 25, so a normal item gives
        /// x + 128, y - 68, and a hotbar item gives the same x and y + 118.
        /// </summary>
        public void RepositionMenu(Vector3 position, bool hotbarPosition = false)
        {
            if (!hotbarPosition)
            {
                float buffer = Singleton<Inventory>.Instance.slotWidth * Singleton<Inventory>.Instance.pCanvas.scaleFactor / 2;
                menuRect.position = new Vector3(position.x + (menuRect.rect.width/2 * Singleton<Inventory>.Instance.pCanvas.scaleFactor) + buffer + 3, position.y - menuRect.rect.height / 2 * Singleton<Inventory>.Instance.pCanvas.scaleFactor + buffer - 3, 0);
            }
            else
            {
                float buffer = Singleton<Inventory>.Instance.slotWidth * Singleton<Inventory>.Instance.pCanvas.scaleFactor / 2;
                menuRect.position = new Vector3(position.x, position.y + menuRect.rect.height / 2 * Singleton<Inventory>.Instance.pCanvas.scaleFactor + buffer + 3, 0);
            }
        }

        /// <summary>
        /// Only hides the canvas; the panel keeps its contents until the next OpenMenu.
        /// </summary>
        public void CloseMenu()
        {
            canvas.enabled = false;
        }
    }
}
