/*
 * An inventory item for a machine's ObjectInventory, whose tile lives in ObjectInventoryDisplay
 * instead of the player grid. Items are always finite. Amount changes update the tile only while
 * the display is open on this item's owner. A zero amount destroys the item only in slots with no
 * item restriction. It can also show a faint, non-clickable ghost copy of the icon that stays when
 * the real tile is removed by an amount change.
 */
using UnityEngine;
using Game.InventoryFramework;
using Game.EntityFramework;
using Game.UI;
using UnityEngine.UI;
using Game.Utilities;
using Game.Manufacturing;

namespace Game.InventoryFramework
{
    public class MachineInventoryItem : InventoryItem
    {
        protected ObjectInventory owner;
        protected RectTransform ghostRect;

        /// <summary>
        /// The base constructor always gets isInfinite false, so the infinite check in ChangeAmount
        /// never returns early for items built this way.
        /// </summary>
        public MachineInventoryItem(string _objectAssetPath, int _amount, float _durability, ObjectInventory _owner, ObjectInventoryItemSlot _slot) : base(_objectAssetPath, _amount, false, _durability, _slot)
        {
            owner = _owner;
        }

        public override void ChangeAmount(int _change)
        {
            if(isInfinite)
            {
                return;
            }

            amount += _change;
            amount = Mathf.Clamp(amount, 0, int.MaxValue);

            // While the display shows this machine, a tile is made when the amount rises above
            // zero without one, and removed with the ghost kept when it reaches zero. If the
            // display is closed, only the amount changes.
            if(ObjectInventoryDisplay.Instance.isOpen && ObjectInventoryDisplay.Instance.inventory == owner)
            {
                if(amount > 0 && itemRect == null)
                {
                    RectTransform itemContainer = ObjectInventoryDisplay.Instance.GetItemContainer(this);
                    if(itemContainer != null)
                    {
                        CreateUI(itemContainer);
                    }
                }

                UpdateAmountText();

                if(amount <= 0)
                {
                    RemoveUI(false);
                }
            }

            // Ingredient slots of machines don't destroy item
            
            if (amount <= 0 && slot.itemRestriction == "")
            {
                DestroyItem();
            }
        }

        /// <summary>
        /// _parent is ignored; the container always comes from ObjectInventoryDisplay for this
        /// item.
        /// </summary>
        public override void CreateUI(RectTransform _parent = null)
        {
            if (itemRect == null)
            {
                Transform parent = ObjectInventoryDisplay.Instance.GetItemContainer(this);
                itemRect = GameObject.Instantiate(Singleton<Inventory>.Instance.pItemPrefab, parent).GetComponent<RectTransform>();
                itemRect.gameObject.name = objectName;

                Singleton<Inventory>.Instance.AddHoverableElement(itemRect);
                Singleton<Inventory>.Instance.itemRectToClass.Add(itemRect, this);
            }

            itemRect.gameObject.SetActive(true);

            // Set position
            itemRect.sizeDelta = new Vector2(Singleton<Inventory>.Instance.slotWidth, Singleton<Inventory>.Instance.slotWidth);
            // The tile is moved right and down by half its size. For example, slotWidth 80 places
            // it at (40, -40).
            itemRect.anchoredPosition = new Vector2(itemRect.sizeDelta.x / 2f, -itemRect.sizeDelta.y / 2f);

            // Apply image and text data
            itemRect.Find("Content").Find("Icon").GetComponent<Image>().sprite = objectIcon;
            itemRect.Find("Content").Find("ColorIndicator").GetComponent<Image>().color = objectInvColour;

            UpdateAmountText();
            UpdateDurabilityText();
        }

        /// <summary>
        /// ChangeAmount passes false to keep the ghost. The base call removes the real tile either
        /// way.
        /// </summary>
        public override void RemoveUI(bool removeGhost = true)
        {
            if (removeGhost && ghostRect != null)
            {
                GameObject.Destroy(ghostRect.gameObject);
                ghostRect = null;
            }

            base.RemoveUI(true);
        }

        /// <summary>
        /// Built once and reused. Sibling index 2 fixes its draw order among the parent's children,
        /// and raycastTarget false keeps it from catching pointer events.
        /// </summary>
        public virtual void CreateGhostUI(RectTransform _parent = null)
        {
            if (ghostRect == null)
            {
                Transform parent = _parent;
                ghostRect = GameObject.Instantiate(Singleton<Inventory>.Instance.pItemPrefab, parent).GetComponent<RectTransform>();
                ghostRect.gameObject.name = objectName;

                ghostRect.SetSiblingIndex(2);

                ghostRect.GetComponent<Image>().raycastTarget = false;
            }

            ghostRect.gameObject.SetActive(true);

            // Set position
            ghostRect.sizeDelta = new Vector2(Singleton<Inventory>.Instance.slotWidth, Singleton<Inventory>.Instance.slotWidth);
            ghostRect.anchoredPosition = new Vector2(ghostRect.sizeDelta.x / 2f, -ghostRect.sizeDelta.y / 2f);

            // Apply image and text data
            ghostRect.Find("Content").Find("Icon").GetComponent<Image>().sprite = objectIcon;
            // Alpha 75 of 255 makes the icon faint. The outline, colour marker and count are
            // hidden below.
            ghostRect.Find("Content").Find("Icon").GetComponent<Image>().color = new Color32(255, 255, 255, 75);

            ghostRect.Find("Content").Find("Outline").gameObject.SetActive(false);
            ghostRect.Find("Content").Find("ColorIndicator").gameObject.SetActive(false);
            ghostRect.Find("Content").Find("Amount").gameObject.SetActive(false);
        }
    }
}
