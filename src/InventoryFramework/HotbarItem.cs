/*
 * Hotbar version of an inventory item that can also be equipped onto the player. CreateUI builds
 * the slot visual once from the Inventory's hotbar prefab and registers it for hovering and in
 * itemRectToClass, and RemoveUI undoes both before destroying it. Equip loads the item's prefab
 * from Resources and either instantiates an IEquippable under the player's wrist container or
 * starts building mode for a PlaceableObject. Unequip reloads the prefab to decide which of those
 * to undo, and isEquipped makes repeated calls to either do nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using Game.Utilities;

namespace Game.InventoryFramework
{
    public class HotbarItem : InventoryItem
    {
        /// <summary>
        /// Equip sets it true for any IEquippable or PlaceableObject, including placeable items of
        /// type Crafting Component or Ingredient, for which no building is started.
        /// </summary>
        public bool isEquipped { get; protected set; }
        /// <summary>
        /// Instance created under the wrist container by Equip for IEquippable items; cleared by
        /// Unequip.
        /// </summary>
        protected EntityFramework.CraftableObject equippableObject;
        public int activeBuildPointIndex;

        public HotbarItem(string _objectAssetPath, int _amount, bool _isInfinite, float durability, ItemSlot _slot) : base(_objectAssetPath, _amount, _isInfinite, durability, _slot)
        {
            isEquipped = false;
        }

        /// <summary>
        /// Restores from save data; isEquipped keeps its default of false, so a loaded item starts
        /// unequipped.
        /// </summary>
        public HotbarItem(Saving.HotbarItem_Save save, ItemSlot _slot) : base(save.objectAssetPath, save.amount, save.isInfinite, save.durability, _slot)
        {

        }

        /// <summary>
        /// Builds the visual only when none exists, parenting it to _parent if given and otherwise
        /// to the hotbar container. Every call then re-activates it and refreshes size, position,
        /// icon, colour, amount and durability.
        /// </summary>
        public override void CreateUI(RectTransform _parent = null)
        {
            if (itemRect == null)
            {
                Transform parent = Singleton<Inventory>.Instance.pHotbarItemContainer;
                if (_parent != null)
                {
                    parent = _parent;
                }
                itemRect = MonoBehaviour.Instantiate(Singleton<Inventory>.Instance.pHotbarItemPrefab, parent).GetComponent<RectTransform>();
                itemRect.gameObject.name = objectName;
                Singleton<Inventory>.Instance.AddHoverableElement(itemRect);
                Singleton<Inventory>.Instance.itemRectToClass.Add(itemRect, this);
            }

            itemRect.gameObject.SetActive(true);

            RefreshItemUITransform();
            itemRect.Find("Content").Find("Icon").GetComponent<UnityEngine.UI.Image>().sprite = objectIcon;
            itemRect.Find("Content").Find("ColorIndicator").GetComponent<UnityEngine.UI.Image>().color = objectInvColour;
            UpdateAmountText();
            UpdateDurabilityText();
        }

        public override void RefreshItemUITransform()
        {
            if (itemRect == null)
            {
                Debug.LogWarning("RefreshItemUITransform called on item but UI doesn't exist.");
                return;
            }

            itemRect.sizeDelta = new Vector2(Singleton<Inventory>.Instance.slotWidth, Singleton<Inventory>.Instance.slotWidth);
            // The position comes from the Inventory's hotbar index for this item, so the item must
            // already be stored in a hotbar slot.
            Vector3 position = Singleton<Inventory>.Instance.GetHotbarSlotPosition(Singleton<Inventory>.Instance.GetHotbarItemIndex(this));
            itemRect.anchoredPosition = new Vector2(position.x, position.y);
        }

        /// <summary>
        /// Reverses the registrations made in CreateUI before destroying the object, then clears
        /// itemRect so a later CreateUI builds a fresh one.
        /// </summary>
        public override void RemoveUI(bool removeGhost = true)
        {
            if (itemRect == null)
            {
                return;
            }

            Singleton<Inventory>.Instance.RemoveHoverableElement(itemRect);
            Singleton<Inventory>.Instance.itemRectToClass.Remove(itemRect);
            MonoBehaviour.Destroy(itemRect.gameObject);
            itemRect = null;
        }

        /// <summary>
        /// Unequips after the base cleanup, then empties the owning slot so it no longer refers to
        /// this item.
        /// </summary>
        public override void DestroyItem()
        {
            base.DestroyItem();

            if (isEquipped)
            {
                Unequip();
            }

            slot.storedItem = null;
        }

        public void Equip()
        {
            if (isEquipped)
            {
                return;
            }

            // Each guard returns before isEquipped is set, so a failed attempt leaves the item
            // unequipped and can be retried.
            if (!Singleton<Inventory>.Instance.IsAssetPathValid(objectAssetPath))
            {
                Debug.LogWarning("InventoryItem:Equip; asset path not valid. Object can't be instantiated.");
                return;
            }

            if (!Singleton<Player.PlayerControl>.InstanceExists)
            {
                return;
            }

            if (Singleton<Player.PlayerControl>.Instance.isInVehicle)
            {
                return;
            }

            GameObject resource = Resources.Load<GameObject>(objectAssetPath);
            EntityFramework.CraftableObject craftableObject = resource.GetComponent<EntityFramework.CraftableObject>();
            if (craftableObject == null)
            {
                Debug.LogWarning("Could not load craftableObject. Object won't be equipped.");
                return;
            }

            // Set before branching; the final else resets it when the prefab is neither kind.
            isEquipped = true;
            if (craftableObject is Equipping.IEquippable)
            {
                // The prefab copy gets this item's durability before its own Equip runs, and the
                // equipped asset path is then sent through the player's net utilities.
                equippableObject = MonoBehaviour.Instantiate(resource, Singleton<Player.PlayerControl>.Instance.pWristContainer).GetComponent<EntityFramework.CraftableObject>();
                (equippableObject as Equipping.IEquippable).pDurability = durability;
                (equippableObject as Equipping.IEquippable).Equip();
                Singleton<Player.PlayerControl>.Instance.pNetUtils.SetEquippedItem(objectAssetPath);
            }
            else if (craftableObject is EntityFramework.PlaceableObject)
            {
                // Crafting components and ingredients do not enter building mode, even when
                // placeable.
                if (objectType != "Crafting Component" && objectType != "Ingredient")
                {
                    Singleton<Building.BuildingSystem>.Instance.StartBuilding(objectAssetPath);
                }
            }
            else
            {
                isEquipped = false;
                Debug.LogWarning("Loaded object is not IEquippable and not PlaceableObject. Nothing will happen when equipped.");
                return;
            }
        }

        public void Unequip()
        {
            if (!isEquipped)
            {
                return;
            }

            isEquipped = false;

            // The prefab is reloaded rather than remembered, so the branch taken matches the one
            // Equip took for the same asset path.
            GameObject resource = Resources.Load<GameObject>(objectAssetPath);
            EntityFramework.CraftableObject craftableObject = resource.GetComponent<EntityFramework.CraftableObject>();
            if (craftableObject is Equipping.IEquippable)
            {
                (equippableObject as Equipping.IEquippable).Unequip();
                // An empty path marks that nothing is equipped.
                Singleton<Player.PlayerControl>.Instance.pNetUtils.SetEquippedItem(string.Empty);
            }
            else if (objectType != "Crafting Component" && objectType != "Ingredient")
            {
                Singleton<Building.BuildingSystem>.Instance.StopBuilding();
            }
            equippableObject = null;
        }
    }
}
