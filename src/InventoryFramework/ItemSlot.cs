/*
 * Slots hold one InventoryItem each, with a stack limit and restriction string fixed at
 * construction. Replacing the stored item removes the old item's UI first. HotbarItemSlot stores
 * HotbarItem instances and keeps equipping in step with the Inventory's equippedSlot: the outgoing
 * item is unequipped, the incoming one is equipped unless programming mode is on, and an item is
 * unequipped just before its amount reaches zero.
 */
using UnityEngine;
using Game.Utilities;

namespace Game.InventoryFramework
{
    public class ItemSlot
    {
        //Settings
        public int stackLimit { get; protected set; }
        public string itemRestriction { get; protected set; }
        public bool playerCanInsertItems { get; protected set; }

        //Tracking
        public InventoryItem storedItem;

        /// <summary>
        /// Defaults: stack limit 50, empty restriction, and players may insert items.
        /// </summary>
        public ItemSlot(int _stackLimit = 50, string _itemRestriction = "")
        {
            playerCanInsertItems = true;
            stackLimit = _stackLimit;
            itemRestriction = _itemRestriction;
        }

        public virtual void SetNewStoredItem(string assetPath, int amount = 1, float durability = 100)
        {
            if (storedItem != null)
            {
                if (storedItem.pItemRect != null)
                {
                    storedItem.RemoveUI();
                }
            }
            // The new item is never infinite, and its UI is not created here.
            storedItem = new InventoryItem(assetPath, amount, false, durability, this);
        }

        public void SetPlayerCanInsertItems(bool can)
        {
            playerCanInsertItems = can;
        }

        /// <summary>
        /// Needs a stored item; storedItem is used without a null check.
        /// </summary>
        public virtual void ChangeStoredItemAmount(int amount)
        {
            storedItem.ChangeAmount(amount);
        }
    }

    public class HotbarItemSlot : ItemSlot
    {
        /// <summary>
        /// Passes a stack limit of 50 to the base whatever stackCount is given.
        /// </summary>
        public HotbarItemSlot(int stackCount = 50) : base (50, "")
        {
            stackCount = 50;
        }

        public override void SetNewStoredItem(string assetPath, int amount = 1, float durability = 100)
        {
			if (storedItem != null)
            {
                if (storedItem.pItemRect != null)
                {
                    storedItem.RemoveUI();
                    // Unequipping happens only when the old item had UI and this slot is the
                    // equipped one.
                    if (Singleton<Inventory>.Instance.equippedSlot == this)
                    {
                        (storedItem as HotbarItem).Unequip();
                    }
                }
            }
            storedItem = new HotbarItem(assetPath, amount, false, durability, this);
            if (Singleton<Inventory>.Instance.equippedSlot == this)
            {
                if (!Singleton<Programming.ProgrammingManager>.Instance.programmingMode)
                {
                    (storedItem as HotbarItem).Equip();
                }
            }
        }

        public override void ChangeStoredItemAmount(int amount)
        {
            // Example: 3 stored and amount -3 gives 0, so an equipped item is unequipped before
            // the change is applied.
            if (storedItem.amount + amount == 0)
            {
                if (Singleton<Inventory>.Instance.equippedSlot == this)
                {
                    (storedItem as HotbarItem).Unequip();
                }
            }
            storedItem.ChangeAmount(amount);
        }
    }
}
