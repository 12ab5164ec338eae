using System.Collections.Generic;
using System.Linq;
using Game.Interaction;
using Game.InventoryFramework;
using Game.Player;
using Game.Saving;
using Game.StorageUnitFramework;
using Game.UI;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // A game run with the item helpers the inventory, storage and crafting tests share.
    public abstract class ItemRun : GameRun
    {
        internal const string Wood = "Components/Wood/Wood";
        internal const string Steel = "Components/SteelIngot/SteelIngot";
        internal const string Knife = "Tools/ThrowingKnife/ThrowingKnife";

        internal static Inventory Inv => Inventory.Instance;

        // A new game with the player standing at its spawn point; emptied of the starting items if asked.
        internal void StartInWorld(string name, bool empty = false)
        {
            StartNewGame(name);
            Frames(20);
            foreach (InventoryItem item in empty ? Inv.itemRectToClass.Values.ToList() : new List<InventoryItem>())
            {
                item.DestroyItem();
            }
        }

        // The inventory (not hotbar) item of that asset path that comes first.
        internal static InventoryItem Item(string path)
        {
            return Inv.itemRectToClass.Values.Where(i => !(i is HotbarItem) && i.objectAssetPath == path).OrderBy(Inv.GetInventoryItemIndex).FirstOrDefault();
        }

        internal static StorageUnit[] Units()
        {
            return Object.FindObjectsOfType<StorageUnit>();
        }

        internal static Vector3 Ahead(float distance)
        {
            Transform cam = PlayerCamera.Instance.transform;
            return cam.position + cam.forward * distance;
        }

        // Moves the mouse onto an inventory slot or item.
        internal static void Point(RectTransform rect)
        {
            UnityEngine.Input.SetMousePosition(rect.position);
        }

        internal static void CtrlClick(RectTransform rect)
        {
            Point(rect);
            UnityEngine.Input.SetKey(KeyCode.LeftControl, true);
            Input("mouse 0");
            UnityEngine.Input.SetKey(KeyCode.LeftControl, false);
        }

        internal static InventoryItem InSlot(int index)
        {
            return Inv.itemRectToClass.Values.FirstOrDefault(i => !(i is HotbarItem) && Inv.GetInventoryItemIndex(i) == index);
        }

        // The input line's name of an inventory slot and of a storage box slot (an item lies over its slot).
        internal static string InvSlot(int index) => "InventoryWindow/Viewport/Content/Slots/Slot_" + index;

        internal static string BoxSlot(int index) => "StorageWindow/Viewport/Content/Slots/Slot_" + index;
    }

    // Inventory and hotbar (job 7): items picked up from the world, moved, stacked, sorted, equipped, dropped (the death bag
    // in SaveTests).
    public class InventoryTests : ItemRun
    {
        [Fact]
        public void ItemsArePickedUpStackedEquippedDroppedAndPickedUpAgain()
        {
            StartInWorld("Pickup");
            for (int i = 0; i < 2; i++)
            {
                StorageUnitManager.Instance.CreateStorageUnit(Wood, 100f, Ahead(1.5f), Quaternion.identity);
                Input("wait 2", "key E");
            }
            Assert.Empty(Units());
            Assert.Equal(2, Item(Wood).amount);

            // Ctrl-click moves the stack into the hotbar; the first slot is the equipped one.
            Input("key Tab");
            CtrlClick(Item(Wood).pItemRect);
            Assert.Null(Item(Wood));
            Input("key Tab", "key Alpha2");
            Assert.Null(Inv.equippedItem);
            Input("key Alpha1");
            Assert.Equal("Wood", Inv.equippedItem.objectName);
            Assert.Equal(2, Inv.equippedItem.amount);

            // Dropped from head height, it is tossed ahead and comes to lie on the ground; the player walks up to it and
            // picks it up again, looking at it.
            Input("key G");
            Assert.Equal(1, Inv.GetAmountOfObject(Wood));
            StorageUnit dropped = Assert.Single(Units());
            Assert.Equal("Wood", dropped.name);
            WaitFor(() => dropped.rb.velocity.y == 0f && dropped.rb.velocity.magnitude < 0.1f, 600);
            Assert.Equal(0.2f, dropped.transform.position.y, 3);
            Transform me = PlayerControl.Instance.transform;
            for (int i = 0; i < 100 && Vector3.Distance(me.position, dropped.transform.position) > 2.5f; i++)
            {
                Input("hold W 10");
            }
            Aiming.At(dropped.transform.position);
            Input("wait 1");
            Assert.Equal(dropped.GetComponent<InteractableObject>(), InteractionManager.Instance.pHoveredInteractableObject);
            Input("key E", "wait 2");
            Assert.Empty(Units());
            Assert.Equal(2, Inv.equippedItem.amount);
        }

        // Each drop from the hand plays one of the drop sounds, any of the whole list.
        [Fact]
        public void DropSoundsPlayFromTheWholeDropList()
        {
            StartInWorld("Drops", true);
            int slot = Inv.GetFirstFreeHotbarIndex();
            Inv.AddItemToInventory(Wood, 12, false, true);
            Input("key Alpha" + (slot + 1));
            Ear ear = new GameObject("Ear").AddComponent<Ear>();
            for (int i = 0; i < 12; i++)
            {
                Input("key G");
            }
            Assert.Equal(0, Inv.GetAmountOfObject(Wood));
            Assert.Equal(3, ear.clips.Keys.Count(c => c.Contains("Drop")));
        }

        [Fact]
        public void StacksFillToTheirLimitAndWhatDoesNotFitIsDropped()
        {
            StartInWorld("Stacks", true);
            Inv.AddItemToInventory(Wood, 60, false);
            Assert.Equal(50, InSlot(0).amount);
            Assert.Equal(10, InSlot(1).amount);

            // 60 inventory and 9 hotbar slots of 50: the last 2 do not fit and fall into the world.
            Inv.AddItemToInventory(Wood, 69 * 50 - 60 + 2, false);
            Frames(2);
            Assert.Equal(69 * 50, Inv.GetAmountOfObject(Wood));
            Assert.False(Inv.CanItemBeAddedToInventory(Wood, true));
            Assert.Equal(2, Units().Count(u => u.storedObjectAssetPath == Wood));

            // An item in the world is left lying while there is no room for it.
            StorageUnitManager.Instance.CreateStorageUnit(Steel, 100f, Ahead(1.5f), Quaternion.identity);
            Input("wait 2", "key E");
            Assert.Equal(3, Units().Length);

            Inv.RemoveAmountOfObject(Wood, 75);
            Assert.Equal(69 * 50 - 75, Inv.GetAmountOfObject(Wood));
            Assert.True(Inv.CanItemBeAddedToInventory(Wood, true));
            Input("key E", "wait 2");
            Assert.Equal(1, Inv.GetAmountOfObject(Steel));
            Assert.Equal(2, Units().Length);
        }

        [Fact]
        public void DraggingSplitsMergesAndSwapsStacks()
        {
            StartInWorld("Drag", true);
            Inv.Load(new List<HotbarItem_Save>(), new List<InventoryItem_Save>
            {
                new InventoryItem_Save(Wood, 30, false, 0, 100f), new InventoryItem_Save(Wood, 40, false, 1, 100f), new InventoryItem_Save(Steel, 5, false, 2, 100f),
            });
            Input("key Tab");

            // Right drag takes half (rounded up) into an empty slot.
            Input("drag " + InvSlot(0) + " " + InvSlot(5) + " 1");
            Assert.Equal(15, InSlot(0).amount);
            Assert.Equal(15, InSlot(5).amount);

            // Dropped on the same item, the stack fills to 50 and the rest goes back where it came from.
            Input("drag " + InvSlot(1) + " " + InvSlot(5));
            Assert.Equal(50, InSlot(5).amount);
            Assert.Equal(5, InSlot(1).amount);

            // Dropped on another item, the two swap places.
            Input("drag " + InvSlot(2) + " " + InvSlot(5));
            Assert.Equal(Steel, InSlot(5).objectAssetPath);
            Assert.Equal(Wood, InSlot(2).objectAssetPath);
            Assert.Equal(50, InSlot(2).amount);
            Assert.Equal(70 + 5, Inv.GetAmountOfObject(Wood) + Inv.GetAmountOfObject(Steel));
            Assert.Empty(Units());
        }

        [Fact]
        public void SortingOrdersByTypeAndMergesPartStacks()
        {
            StartInWorld("Sort", true);
            Inv.Load(new List<HotbarItem_Save>(), new List<InventoryItem_Save>
            {
                new InventoryItem_Save(Wood, 30, false, 3, 100f), new InventoryItem_Save(Steel, 4, false, 5, 100f),
                new InventoryItem_Save(Wood, 30, false, 7, 100f), new InventoryItem_Save(Knife, 2, false, 9, 100f),
            });
            Input("key Tab", "click AutoSortButton");
            Assert.Equal(Knife, InSlot(0).objectAssetPath);
            Assert.Equal(Wood, InSlot(1).objectAssetPath);
            Assert.Equal(50, InSlot(1).amount);
            Assert.Equal(10, InSlot(2).amount);
            Assert.Equal(Steel, InSlot(3).objectAssetPath);
            Assert.Null(InSlot(4));
        }
    }
}
