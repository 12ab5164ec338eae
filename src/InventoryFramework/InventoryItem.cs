/*
 * Builds one inventory entry from a resource path, reads its display data and rules from the
 * loaded Entity prefab, and drives the item's UI tile. The constructor checks the path, stores the
 * counts, then calls LoadObjectInfo to fill the name, icon, colour, attributes and the hotbar and
 * build flags. CreateUI makes the tile once, registers it with the Inventory singleton, and
 * refreshes it on later calls. RemoveUI undoes that registration. ChangeAmount and SetAmount keep
 * the amount at zero or above and call DestroyItem when it reaches zero, which removes the tile
 * and empties the slot.
 */
using System.Collections.Generic;
using UnityEngine;
using Game.Utilities;
using UnityEngine.UI;
using Game.EntityFramework;
using Game.Manufacturing;
using Game.Equipping;

namespace Game.InventoryFramework
{
    /// <summary>
    /// Public fields are set by the constructor and LoadObjectInfo; subclasses may change them
    /// through the protected setters.
    /// </summary>
    public class InventoryItem
    {
        public string objectAssetPath { get; protected set; }
        protected RectTransform itemRect;

        public int amount { get; protected set; }
        public bool isInfinite { get; protected set; }
        public bool canStack { get; protected set; }

        public string objectName { get; protected set; }
        public string objectDesc { get; protected set; }
        public Sprite objectIcon { get; protected set; }
        public Color32 objectInvColour { get; protected set; }
        public string objectType { get; protected set; }
        public System.Type objectClassType { get; protected set; }
        public bool hotBarEnabled { get; protected set; }
        public bool isDestroyed { get; protected set; }
        public bool showDurability { get; protected set; }
        /// <summary>
        /// Filled by LoadObjectInfo with one entry per attribute of a freshly set-up copy of the
        /// prefab; it stays empty for non-craftable or "RESERVE" items.
        /// </summary>
        public List<ObjectAttribute> attributes = new List<ObjectAttribute>();

        public ItemSlot slot { get; protected set; }

        public bool buildable { get; protected set; }

        /// <summary>
        /// Null until CreateUI runs and again after RemoveUI, so callers must check it before use.
        /// </summary>
        public RectTransform pItemRect
        {
            get
            {
                return itemRect;
            }
        }

        public float durability { get; protected set; }

        /// <summary>
        /// The path is first passed through the inventory's correction, so the stored
        /// objectAssetPath may differ from the argument. An invalid path other than "RESERVE" logs
        /// a warning and returns early, leaving every property at its default (null path, zero
        /// amount, null slot).
        /// </summary>
        public InventoryItem(string _objectAssetPath, int _amount, bool _isInfinite, float _durability, ItemSlot _slot)
        {
            _objectAssetPath = Singleton<Inventory>.Instance.GetRedundancyCorrectedAssetPath(_objectAssetPath);
            if (!Singleton<Inventory>.Instance.IsAssetPathValid(_objectAssetPath) && _objectAssetPath != "RESERVE")
            {
                UnityEngine.Debug.LogWarning("InventoryItem passed objectAssetPath parameter that isn't valid.");
                return;
            }

            objectAssetPath = _objectAssetPath;
            amount = _amount;
            isInfinite = _isInfinite;
            durability = _durability;
            slot = _slot;
            isDestroyed = false;

            // "RESERVE" passes the validity check above but has no prefab to read, so object info
            // is skipped.
            if (objectAssetPath != "RESERVE")
            {
                LoadObjectInfo(objectAssetPath);
            }
        }

        /// <summary>
        /// Rebuilds an item from its saved path, amount, infinite flag and durability; the slot is
        /// supplied by the caller rather than the save.
        /// </summary>
        public InventoryItem(Saving.InventoryItem_Save save, ItemSlot _slot) : this(save.objectAssetPath, save.amount, save.isInfinite, save.durability, _slot)
        {
            
        }

        /// <summary>
        /// Reads the prefab through Resources.Load; each early return leaves the display fields
        /// unset but keeps the values already assigned by the constructor.
        /// </summary>
        protected void LoadObjectInfo(string _assetPath)
        {
            if (objectAssetPath == "RESERVE")
            {
                return;
            }

            if (!Singleton<Inventory>.Instance.IsAssetPathValid(_assetPath))
            {
                Debug.LogWarning("InventoryItem:LoadObjectInfo; asset path not valid. Object info won't be loaded.");
                return;
            }

            Entity loadedObject = Resources.Load<GameObject>(_assetPath).GetComponent<Entity>();

            if (loadedObject == null)
            {
                Debug.LogWarning("InventoryItem: LoadObjectInfo; failed to load object. Object info won't be loaded.");
                return;
            }

            objectName = loadedObject.pEntityName;
            objectDesc = loadedObject.pEntityDesc;
            // Icon, type, colour, stacking and durability display come only from CraftableObject;
            // other entities keep the defaults, so canStack and showDurability are false.
            if (loadedObject is CraftableObject asCraftable)
            {
                objectIcon = asCraftable.pObjectIcon;

                objectType = asCraftable.pObjectType;

                Inventory.ItemColour itemColour = asCraftable.pInventoryColour;
                objectInvColour = Singleton<Inventory>.Instance.GetColourFromType(itemColour);

                canStack = asCraftable.pCanStackInInventory;
                showDurability = asCraftable.pShowDurability;

                // Attributes are set up on a temporary scene copy and destroyed right after
                // copying, so SetupAttributes_Wrapper runs on the copy rather than the loaded
                // asset.
                CraftableObject instance = GameObject.Instantiate(asCraftable.GetComponent<CraftableObject>());
                instance.SetupAttributes_Wrapper();
                for (int i = 0; i < instance.objectAttributes.Count; i++)
                {
                    attributes.Add(new EntityFramework.ObjectAttribute(
                        instance.objectAttributes[i].icon,
                        instance.objectAttributes[i].text,
                        instance.objectAttributes[i].GetColor(false),
                        new Color()));
                }
                GameObject.Destroy(instance.gameObject);
            }
            else
            {
                Debug.LogWarning("Inventory item is not CraftableObject. This is most likely not intentional.");
            }

            objectClassType = loadedObject.GetType();
            // objectType must be set above before this test. Equippables always go on the hotbar;
            // placeables do too unless their type is "Crafting Component" or "Ingredient". A
            // placeable "Ingredient" is therefore buildable but not hotbar-enabled.
            if (loadedObject is IEquippable || 
                (loadedObject is PlaceableObject && 
                objectType != "Crafting Component" && objectType != "Ingredient"))
            {
                hotBarEnabled = true;
            }
            else
            {
                hotBarEnabled = false;
            }

            buildable = loadedObject is PlaceableObject;
        }

        /// <summary>
        /// The parent is chosen only when the tile is first made: an explicit _parent wins, then
        /// the storage screen container if the item sits in an opened box, then the main item
        /// container. Later calls reuse the tile and only refresh its position, icon and text.
        /// </summary>
        public virtual void CreateUI(RectTransform _parent = null)
        {
            if(itemRect == null)
            {
                Transform parent = Singleton<Inventory>.Instance.pItemContainer;
                if (Singleton<Inventory>.Instance.IsItemStoredInOpenedBox(this))
                {
                    parent = Singleton<Inventory>.Instance.pStorageScreenItemContainer;
                }

                if(_parent != null)
                {
                    parent = _parent;
                }

                itemRect = GameObject.Instantiate(
                    Singleton<Inventory>.Instance.pItemPrefab,
                    parent).GetComponent<RectTransform>();
                itemRect.gameObject.name = objectName;

                Singleton<Inventory>.Instance.AddHoverableElement(itemRect);
                // This registration lets UI events map a tile back to its item; RemoveUI removes
                // the same key.
                Singleton<Inventory>.Instance.itemRectToClass.Add(itemRect, this);
            }

            itemRect.gameObject.SetActive(true);
            RefreshItemUITransform();

            // Apply image and text data
            itemRect.Find("Content").Find("Icon").GetComponent<Image>().sprite = objectIcon;
            itemRect.Find("Content").Find("ColorIndicator").GetComponent<Image>().color = objectInvColour;

            UpdateAmountText();
            UpdateDurabilityText();
        }

        /// <summary>
        /// Clamps to 0..100, so 130 is stored as 100 and -5 as 0. The constructor does not clamp.
        /// </summary>
        public void SetDurability(float newDurability)
        {
            durability = Mathf.Clamp(newDurability, 0, 100);
            
            UpdateDurabilityText();
        }

        public virtual void UpdateAmountText()
        {
            if(itemRect == null)
            {
                return;
            }

            // A single item or an infinite stack shows no count. Otherwise 42 shows "42x", 1500
            // shows "999+", and 0 shows "0x".
            if (amount == 1 || isInfinite)
            {
                itemRect.Find("Content").Find("Amount").gameObject.SetActive(false);

                return;
            }

            string amountText = "Amount";
            if (amount > 999)
            {
                amountText = "999+";
            }
            else
            {
                amountText = amount + "x";
            }

            itemRect.Find("Content").Find("Amount").GetComponent<Text>().text = amountText;
            itemRect.Find("Content").Find("Amount").gameObject.SetActive(true);
        }

        protected void UpdateDurabilityText()
        {
            if (itemRect == null)
            {
                return;
            }

            // Hidden for items whose prefab does not ask for durability display, including
            // non-craftables.
            if (!showDurability)
            {
                itemRect.Find("Content").Find("Durability").gameObject.SetActive(false);

                return;
            }
            
            // Values between 0 and 1 show "1%", so 0.4 does not round down to "0%"; 0 itself shows
            // "0%".
            if(durability < 1 && durability > 0)
            {
                itemRect.Find("Content").Find("Durability").GetComponent<Text>().text = "1%";
            }
            else
            {
                itemRect.Find("Content").Find("Durability").GetComponent<Text>().text = Mathf.Round(durability) + "%";
            }

            // The colour goes from red at 0 through yellow at 50 to green at 100. For example, 75
            // gives t = 0.5 between yellow and green, and 25 gives t = 0.5 between red and yellow;
            // Color.Lerp clamps t to 0..1.
            if(durability >= 50)
            {
                itemRect.Find("Content").Find("Durability").GetComponent<Text>().color = Color.Lerp(Color.yellow, Color.green, (durability - 50) / 50);
            }
            else
            {
                itemRect.Find("Content").Find("Durability").GetComponent<Text>().color = Color.Lerp(Color.red, Color.yellow, durability / 50);
            }

            itemRect.Find("Content").Find("Durability").gameObject.SetActive(true);
        }

        /// <summary>
        /// Sizes the tile as a square of slotWidth and places it by its index in the opened box or
        /// the inventory. If the item is in neither, its position is left unchanged.
        /// </summary>
        public virtual void RefreshItemUITransform()
        {
            if (itemRect == null)
            {
                Debug.LogWarning("RefreshItemUITransform called on item but UI doesn't exist.");
                return;
            }

            itemRect.sizeDelta = new Vector2(Singleton<Inventory>.Instance.slotWidth, Singleton<Inventory>.Instance.slotWidth);
            if (Singleton<Inventory>.Instance.IsItemStoredInOpenedBox(this))
            {
                itemRect.anchoredPosition = Singleton<Inventory>.Instance.GetStorageSlotPosition(Singleton<Inventory>.Instance.GetStorageScreenInventoryItemIndex(this));
            }
            else if (Singleton<Inventory>.Instance.IsItemInInventory(this))
            {
                itemRect.anchoredPosition = Singleton<Inventory>.Instance.GetSlotPosition(Singleton<Inventory>.Instance.GetInventoryItemIndex(this));
            }
        }

        /// <summary>
        /// The base version ignores removeGhost. Setting itemRect to null lets the next CreateUI
        /// build a fresh tile.
        /// </summary>
        public virtual void RemoveUI(bool removeGhost=true)
        {
            if (itemRect == null)
            {
                return;
            }

            Singleton<Inventory>.Instance.RemoveHoverableElement(itemRect);
            Singleton<Inventory>.Instance.itemRectToClass.Remove(itemRect);

            GameObject.Destroy(itemRect.gameObject);
            itemRect = null;
        }

        /// <summary>
        /// Clears the slot's back-reference so the slot no longer holds this item; isDestroyed
        /// marks the object for holders that still reference it.
        /// </summary>
        public virtual void DestroyItem()
        {
            RemoveUI();

            if (slot != null)
            {
                slot.storedItem = null;
            }
            isDestroyed = true;
        }

        /// <summary>
        /// Infinite items ignore changes. For example, amount 3 with change -5 gives -2, which is
        /// clamped to 0; the count text is updated and the item is destroyed.
        /// </summary>
        public virtual void ChangeAmount(int _change)
        {
            if (isInfinite)
            {
                return;
            }

            amount += _change;
            amount = Mathf.Clamp(amount, 0, int.MaxValue);

            UpdateAmountText();

            if (amount <= 0)
            {
                DestroyItem();
            }
        }

        /// <summary>
        /// Unlike ChangeAmount this also applies to infinite items. A negative value is clamped to
        /// 0 and destroys the item.
        /// </summary>
        public virtual void SetAmount(int newAmount)
        {
            amount = Mathf.Clamp(newAmount, 0, int.MaxValue);

            UpdateAmountText();

            if (amount == 0)
            {
                DestroyItem();
            }
        }
    }
}
