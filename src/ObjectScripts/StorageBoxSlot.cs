/*
 * An item slot belonging to a storage box; it sends amount changes to that box under its
 * slotIndex, so storageBox must be set first.
 */
using Game.InventoryFramework;

namespace Game.ObjectScripts
{
    public class StorageBoxSlot : ItemSlot
    {
        public StorageBox storageBox;
        public int slotIndex;

        public StorageBoxSlot() : base(50, "")
        {
            
        }

        public override void ChangeStoredItemAmount(int amount)
        {
            storageBox.ChangeStoredItemSlotAmount(slotIndex, amount);
        }

        /// <summary>
        /// Skips the box and applies the change with ItemSlot's own logic.
        /// </summary>
        public void ChangeStoredItemAmount_Internal(int amount)
        {
            base.ChangeStoredItemAmount(amount);
        }
    }
}
