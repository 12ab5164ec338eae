using Game.Crafting;
using Game.Player;
using Game.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // Crafting (job 9): items made in the inventory's crafting page, at the difficulty's cost, gated by research.
    public class CraftingTests : ItemRun
    {
        private const string Gear = "Components/Gear/Gear";

        private static Transform Menu => CraftingMenu.Instance.transform;

        private static string DetailName => Menu.Find("detailPanel_Name").GetComponent<Text>().text;

        // Opens the inventory's crafting page (on its Components tab) and then the given tab with its tab button.
        private static void OpenCrafting(string tab)
        {
            Input("key Tab", "click CraftingButton");
            if (tab != "tab_Components")
            {
                Input("click " + tab.Replace("tab_", "button_") + "/Button");
            }
        }

        // Hovers the tab's boxes until the details show the item, as a player looks for it.
        internal static RectTransform FindBox(string tab, string itemName)
        {
            Transform boxes = Menu.Find("content/" + tab + "/Content");
            for (int i = 0; i < boxes.childCount; i++)
            {
                Point((RectTransform)boxes.GetChild(i));
                Frames(1);
                if (DetailName.EndsWith(itemName))
                {
                    return (RectTransform)boxes.GetChild(i);
                }
            }
            return null;
        }

        [Fact]
        public void ClickingABoxCraftsTheItemFromItsIngredients()
        {
            StartInWorld("Craft", true);
            Inv.AddItemToInventory(Steel, 8, false);
            OpenCrafting("tab_Components");
            Assert.True(CraftingMenu.Instance.isOpen);
            Assert.NotNull(FindBox("tab_Components", "Gear"));

            // A left click crafts into the inventory, a right click into the hotbar.
            Input("mouse 0");
            Assert.Equal(1, Item(Gear).amount);
            Assert.Equal(5, Inv.GetAmountOfObject(Steel));
            Input("mouse 1");
            Assert.Equal("Gear", Inv.equippedItem.objectName);
            Assert.Equal(2, Inv.GetAmountOfObject(Gear));
            Assert.Equal(2, Inv.GetAmountOfObject(Steel));

            // Two left are not enough for another: nothing is taken.
            Input("mouse 0", "key Return");
            Assert.Equal(2, Inv.GetAmountOfObject(Gear));
            Assert.Equal(2, Inv.GetAmountOfObject(Steel));
        }

        // The page's tab buttons open the other tabs: a storage box from the Storage tab, a pickaxe from the Tools tab.
        [Fact]
        public void StorageAndToolsTabsOpenFromTheirButtonsAndCraft()
        {
            StartInWorld("Tabs", true);
            Inv.AddItemToInventory(Wood, 7, false);
            Inv.AddItemToInventory("Components/Stick/Stick", 1, false);
            Inv.AddItemToInventory(Steel, 1, false);
            OpenCrafting("tab_Storage");
            Assert.NotNull(FindBox("tab_Storage", "Storage Box"));
            Input("mouse 0");
            Assert.Equal(1, Inv.GetAmountOfObject("Objects/StorageBox/StorageBox"));
            Input("click button_Tools/Button");
            Assert.NotNull(FindBox("tab_Tools", "Pickaxe"));
            Input("mouse 0");
            Assert.Equal(1, Inv.GetAmountOfObject("Tools/Pickaxe/Pickaxe"));
            Assert.Equal(0, Inv.GetAmountOfObject(Wood) + Inv.GetAmountOfObject(Steel));
        }

        // The new game's craft cost slider steps by half: 0 is free, 1 halves (odd counts round up), 3 is 150% (rounded down).
        [Theory]
        [InlineData(0, 0)]
        [InlineData(1, 2)]
        [InlineData(3, 4)]
        public void CostFollowsTheDifficultyChosenForTheWorld(int craftCostStep, int steelUsed)
        {
            LoadMenu();
            Input("click NewGameButton", "wait 60", "type saveNameInputField Cost");
            Object.FindObjectOfType<NewGameMenu>().transform.Find("craftCostSlider").GetComponent<Slider>().value = craftCostStep;
            Input("click createGameButton");
            WaitFor(() => PlayerControl.InstanceExists && Saving.SaveManager.Instance.gameLoaded);
            Frames(20);
            Inv.AddItemToInventory(Steel, 6, false);
            OpenCrafting("tab_Components");
            FindBox("tab_Components", "Gear");
            Input("key Return");
            Assert.Equal(1, Inv.GetAmountOfObject(Gear));
            Assert.Equal(6 - steelUsed, Inv.GetAmountOfObject(Steel));

            // Smelted items are made in the inventory only when crafting is free.
            FindBox("tab_Components", "Steel Ingot");
            Input("key Return");
            Assert.Equal(6 - steelUsed + (craftCostStep == 0 ? 1 : 0), Inv.GetAmountOfObject(Steel));
        }

        [Fact]
        public void LockedItemsAndCraftsIntoAFullInventoryAreRefused()
        {
            StartInWorld("Locked", true);
            Inv.AddItemToInventory(Steel, 5, false);
            OpenCrafting("tab_Tools");
            Assert.NotNull(FindBox("tab_Tools", "Throwing Knife"));
            Assert.StartsWith("<color=#E65050>[LOCKED]</color>", DetailName);
            Input("mouse 0", "key Return");
            Assert.Equal(0, Inv.GetAmountOfObject(Knife));
            Assert.Equal(5, Inv.GetAmountOfObject(Steel));

            // Every other slot full of wood: the gear has nowhere to go, so the steel stays and the message shows.
            Inv.AddItemToInventory(Wood, 68 * 50, false);
            Input("click button_Components/Button");
            FindBox("tab_Components", "Gear");
            Input("key Return");
            Assert.True(Menu.Find("invFullText").GetComponent<Text>().enabled);
            Assert.Equal(5, Inv.GetAmountOfObject(Steel));
            Assert.Equal(0, Inv.GetAmountOfObject(Gear));
            Assert.Empty(Units());
        }
    }
}
