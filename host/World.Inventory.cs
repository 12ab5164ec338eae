// The world's inventory setup: the inventory and storage screen canvas, the hotbar, and the prefabs and sounds the
// inventory and storage unit managers use (what the scene file holds for them).
using System.Collections.Generic;
using Game.Crafting;
using Game.InventoryFramework;
using Game.StorageUnitFramework;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static partial class Scenes
    {
        // The inventory must be made before NetworkedGameManager (as the scene's script order has it): its Start
        // subscribes to onLocalPlayerLoaded, which NetworkedGameManager.Start raises; else no slots or hotbar are made.
        private static void AddInventory(List<GameObject> roots)
        {
            Inventory inventory = roots.Find(r => r.GetComponent<Inventory>() != null).GetComponent<Inventory>();
            Transform canvas = Wiring.Ui(inventory.transform, "Canvas", typeof(Canvas), typeof(GraphicRaycaster)).transform;
            InvSize(canvas, 1920f, 1080f, Vector2.zero);
            Wiring.Set(inventory, "canvas", canvas.GetComponent<Canvas>());

            // The inventory window: its scrolled content holds the slot grid and, in front, the items.
            RectTransform window = InvPanel(inventory, canvas, "InventoryWindow", "inventoryRect", 1000f, 668f, Vector2.zero);
            Wiring.Ui(window, "Viewport", typeof(ScrollRect));
            InvSize(window.Find("Viewport"), 1000f, 600f, Vector2.zero);
            Wiring.Set(inventory, "scrollRect", window.Find("Viewport").GetComponent<ScrollRect>());
            InvField(inventory, window, "Viewport/Content", "mainScrollViewContent", 1000f, 600f);
            InvField(inventory, window, "Viewport/Content/Slots", "slotContainer", 1000f, 600f);
            InvField(inventory, window, "Viewport/Content/Items", "itemContainer", 1000f, 600f);
            InvButton(inventory, window, "InventoryButton", "inventoryButton", "OnInventoryClicked");
            InvButton(inventory, window, "CraftingButton", "craftingButton", "OnCraftingClicked");
            Wiring.Set(inventory, "seperator", Wiring.Ui(window, "Seperator"));
            GameObject exit = Wiring.Ui(window, "ExitButton", typeof(Button));
            Wiring.OnClick(exit.GetComponent<Button>(), inventory, "CloseInvButtonPushed");
            Wiring.Set(inventory, "exitButton", exit);
            Wiring.ButtonTo(window, "AutoSortButton", inventory.AutoSortButtonPressed);

            // The storage box screen above the inventory window.
            RectTransform storage = InvPanel(inventory, canvas, "StorageWindow", "storageScreenRect", 1000f, 250f, Vector2.zero);
            Wiring.Ui(storage, "Viewport", typeof(ScrollRect));
            InvSize(storage.Find("Viewport"), 1000f, 210f, Vector2.zero);
            Wiring.Set(inventory, "storageScrollRect", storage.Find("Viewport").GetComponent<ScrollRect>());
            InvField(inventory, storage, "Viewport/Content", "storageScrollViewContent", 1000f, 210f);
            InvField(inventory, storage, "Viewport/Content/Slots", "storageSlotContainer", 1000f, 210f);
            InvField(inventory, storage, "Viewport/Content/Items", "storageScreenItemContainer", 1000f, 210f);
            Wiring.Set(inventory, "storageScreenTitleText", Wiring.Ui(storage, "Title", typeof(Text)).GetComponent<Text>());

            // The hotbar at the bottom of the screen.
            GameObject hotbar = Wiring.Ui(canvas, "Hotbar");
            inventory.hotbar = hotbar;
            InvField(inventory, hotbar.transform, "Container", "hotBarContainer", 1000f, 100f).anchoredPosition = new Vector2(0f, -480f);
            InvField(inventory, hotbar.transform, "Container/Slots", "hotBarSlotContainer", 1000f, 100f);
            InvField(inventory, hotbar.transform, "Container/Items", "hotBarItemContainer", 1000f, 100f);
            InvField(inventory, hotbar.transform, "Container/HoverIndicator", "hotBarHoverIndicator", 100f, 100f);
            InvField(inventory, hotbar.transform, "Container/EquipIndicator", "equipIndicator", 100f, 100f);
            Wiring.Set(inventory, "equippedItemText", Wiring.Ui(hotbar.transform, "EquippedItemText", typeof(Text)).GetComponent<Text>());
            InvField(inventory, canvas, "DraggedItemBackground", "draggedItemBackground", 100f, 100f);
            InvField(inventory, canvas, "DraggedStorageItemBackground", "draggedStorageItemBackground", 100f, 100f);

            // The crafting menu is the inventory window's other page, on the same canvas (its boxes are hovered there).
            roots.Find(r => r.GetComponent<CraftingMenu>() != null).transform.SetParent(canvas, false);

            Wiring.Set(inventory, "pickupSounds", new[] { Resources.Load<AudioClip>("Audio/UI/Pickup") });
            Wiring.Set(inventory, "dropSounds", new[] { Resources.Load<AudioClip>("Audio/UI/Drop1"), Resources.Load<AudioClip>("Audio/UI/Drop2"), Resources.Load<AudioClip>("Audio/UI/Drop3") });

            // Items dropped into the world and the death bag.
            StorageUnitManager units = roots.Find(r => r.GetComponent<StorageUnitManager>() != null).GetComponent<StorageUnitManager>();
            Wiring.Set(units, "storageUnitContainer", Wiring.Make("StorageUnits", units.transform).transform);
            Wiring.Set(units, "inventoryStorageUnitContainer", Wiring.Make("InventoryStorageUnits", units.transform).transform);
            Wiring.Set(units, "storageUnitPrefab", Resources.Load<GameObject>("StorageUnits/StorageUnit"));
            Wiring.Set(units, "inventoryStorageUnit", Resources.Load<GameObject>("StorageUnits/DeathStorageUnit"));

            // The machine inventory display, whose slots the inventory hovers beside the hotbar (World.MachineDisplay.cs).
            AddMachineDisplay(roots);
        }

        private static RectTransform InvPanel(Component owner, Transform canvas, string path, string field, float width, float height, Vector2 at)
        {
            GameObject panel = Wiring.Ui(canvas, path, typeof(Image));
            InvSize(panel.transform, width, height, at);
            Wiring.Set(owner, field, panel.GetComponent<RectTransform>());
            return panel.GetComponent<RectTransform>();
        }

        private static RectTransform InvField(Inventory inventory, Transform parent, string path, string field, float width, float height)
        {
            RectTransform rect = Wiring.Ui(parent, path).GetComponent<RectTransform>();
            InvSize(rect, width, height, Vector2.zero);
            Wiring.Set(inventory, field, rect);
            return rect;
        }

        private static void InvButton(Inventory inventory, Transform parent, string path, string field, string method)
        {
            Button button = Wiring.Ui(parent, path, typeof(Image), typeof(Button)).GetComponent<Button>();
            Wiring.OnClick(button, inventory, method);
            Wiring.Set(inventory, field, button);
        }

        private static void InvSize(Transform t, float width, float height, Vector2 at)
        {
            RectTransform rect = (RectTransform)t;
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = at;
        }
    }
}
