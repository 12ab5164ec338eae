/*
 * Tests for a storage box that is placed in a started world and filled from the inventory, by
 * direct calls or by scripted input. Each test adds items to the inventory, places a box with
 * PlaceBox, then checks item amounts on both sides. The cases covered are moving stacks by
 * ctrl-click and drag, closing the box during a drag, how a full box accepts more, and an item
 * falling into the box.
 */
using Game.Interaction;
using Game.ObjectScripts;
using Game.StorageUnitFramework;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Storage box (job 8): items moved between the inventory and a placed box.
    public class StorageTests : ItemRun
    {
        private const string Box = "Objects/StorageBox/StorageBox";
        /// <summary>
        /// Bats go in with false as InsertItem's second argument and wood with true, so the bats
        /// fill whole slots one each.
        /// </summary>
        private const string Bat = "Tools/BaseballBat/BaseballBat";

        // A box placed from the hotbar on the ground two steps ahead.
        private static StorageBox PlaceBox()
        {
            Vector3 at = Ahead(2f);
            // The height is set to 0 so the box rests on the ground, not at the height of the
            // point two steps ahead.
            return Place<StorageBox>(Box, new Vector3(at.x, 0f, at.z));
        }

        [Fact]
        public void ItemsMoveBetweenInventoryAndBox()
        {
            StartInWorld("Box", true);
            Inv.AddItemToInventory(Wood, 20, false);
            Inv.AddItemToInventory(Steel, 3, false);
            StorageBox box = PlaceBox();
            // Looking down and back level makes the box the hovered interactable, which key E then
            // opens.
            Input("look 0 -10", "look 0 0");
            Assert.Equal(box.GetComponent<InteractableObject>(), InteractionManager.Instance.pHoveredInteractableObject);

            Input("key E");
            Assert.True(Inv.storageScreenOpen);
            Assert.Equal(box, Inv.pOpenedStorageBox);

            // Ctrl-click moves a whole stack across, both ways.
            CtrlClick(Item(Wood).pItemRect);
            Assert.Equal(0, Inv.GetAmountOfObject(Wood));
            // The box was empty, so the moved stack lands in its first slot.
            Assert.Equal(20, box.storedItems[0].storedItem.amount);
            CtrlClick(box.storedItems[0].storedItem.pItemRect);
            Assert.Equal(20, Inv.GetAmountOfObject(Wood));
            // GetStoredItems totals amounts across slots: 3 steel gives 3 here, and 23 bats plus
            // 50 wood give 73 below.
            Assert.Equal(0, box.GetStoredItems());

            // A stack dragged onto a box slot lands in that slot.
            Input("drag " + InvSlot(Inv.GetInventoryItemIndex(Item(Steel))) + " " + BoxSlot(3));
            Assert.Equal(3, box.storedItems[3].storedItem.amount);
            Assert.Equal(0, Inv.GetAmountOfObject(Steel));

            Input("key E");
            Assert.False(Inv.storageScreenOpen);
            // Closing the screen clears the box's user id.
            Assert.Equal(string.Empty, box.playerUser_ID);
            Assert.Equal(3, box.GetStoredItems());
        }

        // W pressed while an inventory stack is being dragged closes the box's screen; the drag ends there and the stack
        // goes back to its slot instead of staying held out of every slot.
        [Fact]
        public void ClosingTheBoxMidDragPutsTheStackBack()
        {
            StartInWorld("BoxDrag", true);
            Inv.AddItemToInventory(Wood, 20, false);
            PlaceBox();
            Input("look 0 -10", "look 0 0", "key E");
            Assert.True(Inv.storageScreenOpen);

            // The first Mouse0 frame picks up the stack, and the next frame adds W while the
            // button is still held.
            Input("point " + InvSlot(Inv.GetInventoryItemIndex(Item(Wood))), "look 0 0 Mouse0", "look 0 0 Mouse0+W", "wait 2");
            Assert.False(Inv.storageScreenOpen);
            Assert.Equal(20, Inv.GetAmountOfObject(Wood));
            Assert.Equal(20, Item(Wood).amount);
            Assert.NotNull(Item(Wood).pItemRect);
        }

        [Fact]
        public void FullBoxTakesOnlyMoreOfAStackItHolds()
        {
            StartInWorld("FullBox", true);
            StorageBox box = PlaceBox();
            // 23 bats fill slots 0 to 22, so wood opens slot 23, and then Steel has no free slot.
            for (int i = 0; i < 23; i++)
            {
                box.InsertItem(Bat, false, 100f);
            }
            for (int i = 0; i < 49; i++)
            {
                box.InsertItem(Wood, true, 100f);
            }
            Assert.Equal(49, box.storedItems[23].storedItem.amount);
            Assert.True(box.CanItemBeStored(Wood, true));
            Assert.False(box.CanItemBeStored(Steel, true));
            Assert.False(box.CanItemBeStored(Bat, false));

            box.InsertItem(Wood, true, 100f);
            // 50 is where the wood stack stops taking more, so the next insert is refused and the
            // total stays 73.
            Assert.Equal(50, box.storedItems[23].storedItem.amount);
            Assert.False(box.CanItemBeStored(Wood, true));
            box.InsertItem(Wood, true, 100f);
            Assert.Equal(23 + 50, box.GetStoredItems());
        }

        [Fact]
        public void ItemFallingIntoTheBoxIsStored()
        {
            StartInWorld("DropIn", true);
            StorageBox box = PlaceBox();
            // The unit appears 0.9 above the box's position and drops in within five frames,
            // leaving no loose unit.
            StorageUnitManager.Instance.CreateStorageUnit(Wood, 100f, box.transform.position + new Vector3(0f, 0.9f, 0f), Quaternion.identity);
            Frames(5);
            Assert.Equal(1, box.GetStoredItems());
            Assert.Empty(Units());
        }
    }
}
