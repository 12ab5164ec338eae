using System.Linq;
using Game.EntityFramework;
using Game.Interaction;
using Game.InventoryFramework;
using Game.Manufacturing;
using Game.ObjectScripts;
using Game.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // Helpers of the machine, extractor and programming tests: a settled world at four times speed, placing and using
    // machines as the player does (looking at a part and pressing E; Ctrl-click between the hotbar and a machine's slots).
    public abstract class MachineRun : GameRun
    {
        internal const string Coal = "Components/Coal/Coal";
        // The input line's names of a machine's first input and output slot in its open inventory display.
        internal const string InputSlot = "inputsContainer/MachineSlot(Clone)";
        internal const string OutputSlot = "outputsContainer/MachineSlot(Clone)";

        internal static void Interact(Component owner, string child)
        {
            owner.transform.Find(child).GetComponent<InteractableObject>().StartInteract();
            Frames(1);
        }

        internal static int Amount(ObjectInventoryItemSlot slot)
        {
            return slot.storedItem == null ? 0 : slot.storedItem.amount;
        }

        // A new world, settled (the load's last steps reset the time scale), running at four times speed.
        protected void StartFastWorld()
        {
            StartNewGame();
            Frames(60);
            EngineLoop.Exceptions.Clear();
            Time.timeScale = 4f;
        }

        internal static void NoExceptions()
        {
            Assert.True(EngineLoop.Exceptions.Count == 0, string.Join("\n", EngineLoop.Exceptions.Select(e => e.ToString())));
        }

        // The player looks at the part of the object and presses E.
        internal static void Use(Component owner, string part)
        {
            Aiming.At(owner.transform.Find(part).position);
            Input("wait 2", "key E", "wait 2");
        }

        // E on the machine's control panel opens its inventory display.
        internal static ObjectInventory Open(Component machine)
        {
            Use(machine, "UCP/Main");
            Assert.True(ObjectInventoryDisplay.Instance.isOpen);
            return machine.GetComponent<ObjectInventory>();
        }

        // Items given into the hotbar (setup).
        internal static void Give(string assetPath, int amount)
        {
            Inventory.Instance.AddItemToInventory(assetPath, amount, false, true);
        }

        // The input line's name of the hotbar slot holding the item.
        internal static string Hotbar(string assetPath)
        {
            return "Hotbar/Container/Slots/Slot_" + Inventory.Instance.GetHotbarItemIndex(Inventory.Instance.itemRectToClass.Values.OfType<HotbarItem>().First(i => i.objectAssetPath == assetPath));
        }

        internal static int InHotbar(string assetPath)
        {
            return Inventory.Instance.itemRectToClass.Values.OfType<HotbarItem>().Where(i => i.objectAssetPath == assetPath).Sum(i => i.amount);
        }

        // Ctrl-click on a slot: a hotbar stack goes into the open machine, a machine slot's items into the hotbar.
        internal static void CtrlClick(string slot)
        {
            Input("point " + slot, "key LeftControl+Mouse0");
        }
    }

    public class MachineTests : MachineRun
    {
        private const string Furnace = "Objects/Coal/Furnace/CoalFurnace";
        private const string IronOre = "Components/IronOre/IronOre";
        private const string SteelIngot = "Components/SteelIngot/SteelIngot";

        // Coal and ore Ctrl-clicked from the hotbar into the switched-on furnace's open display become steel ingots, which
        // the player Ctrl-clicks out into the hotbar.
        [Fact]
        public void CoalFurnaceSmeltsOreIntoIngotsTakenIntoTheHotbar()
        {
            StartFastWorld();
            NewFurnace furnace = Place<NewFurnace>(Furnace, Aiming.Ground(3f));
            Give(Coal, 1);
            Give(IronOre, 2);
            Use(furnace, "UCP/Switch");
            ObjectInventory inv = Open(furnace);
            CtrlClick(Hotbar(Coal));
            CtrlClick(Hotbar(IronOre));
            Assert.Equal(0, InHotbar(Coal) + InHotbar(IronOre));
            WaitFor(() => Amount(inv.pOutputSlots[0]) == 2, 400);
            Assert.Equal(0, Amount(inv.pInputSlots[0]));
            Assert.Equal(50f, inv.activeFuelRemaining);
            CtrlClick(OutputSlot);
            Assert.Equal(2, InHotbar(SteelIngot));
            Assert.Equal(0, Amount(inv.pOutputSlots[0]));
            NoExceptions();
        }

        // One coal burns for four smelts (25 fuel each); then the furnace reports no fuel and leaves the rest.
        [Fact]
        public void FurnaceStopsWhenItsCoalIsBurntAndShowsNoCoal()
        {
            StartFastWorld();
            NewFurnace furnace = Place<NewFurnace>(Furnace, new Vector3(3f, 0f, 3f));
            ObjectInventory inv = furnace.GetComponent<ObjectInventory>();
            Interact(furnace, "UCP/Switch");
            inv.InsertItem(IronOre, 6);
            Frames(30);
            Assert.Equal(6, Amount(inv.pInputSlots[0]));
            Time.timeScale = 8f;
            inv.InsertFuel(1);
            WaitFor(() => Amount(inv.pOutputSlots[0]) == 4, 200);
            Frames(60);
            Assert.Equal(4, Amount(inv.pOutputSlots[0]));
            Assert.Equal(2, Amount(inv.pInputSlots[0]));
            Assert.True(furnace.transform.Find("UCP/Screen/NoPower").GetComponent<Text>().enabled);
            Assert.Equal(UniversalLight.Color.Red, furnace.GetComponentInChildren<UniversalLight>().color);
            NoExceptions();
        }

        // An item with no smelted product is refused on the screen and kept; so is one whose product can't go out.
        [Fact]
        public void FurnaceRefusesUnsmeltableItemsAndAFullOutput()
        {
            StartFastWorld();
            NewFurnace furnace = Place<NewFurnace>(Furnace, new Vector3(3f, 0f, 3f));
            ObjectInventory inv = furnace.GetComponent<ObjectInventory>();
            Text error = furnace.transform.Find("UCP/Screen/Error").GetComponent<Text>();
            inv.InsertFuel(2);
            Interact(furnace, "UCP/Switch");
            inv.InsertItem("Components/Wood/Wood", 1);
            Frames(30);
            Assert.Equal("ITEM IS NOT SMELTABLE", error.text);
            Assert.True(error.enabled);
            Assert.Equal(1, Amount(inv.pInputSlots[0]));

            inv.RemoveAmountOfItem("Components/Wood/Wood", 1);
            inv.InsertItem(IronOre, 1);
            WaitFor(() => Amount(inv.pOutputSlots[0]) == 1, 200);
            inv.InsertItem("Components/Sand/Sand", 1);
            Frames(30);
            Assert.Equal("OUTPUT FULL", error.text);
            Assert.Equal(1, Amount(inv.pInputSlots[0]));
            Assert.Equal(1, Amount(inv.pOutputSlots[0]));
            NoExceptions();
        }

        // A recipe counts each listed input (crystal, crystal, ingot = 2 + 1); with no recipe chosen the screen says so,
        // and when the inputs run short the crafter waits showing "no materials".
        [Fact]
        public void AutocrafterCraftsTheChosenRecipeFromCountedInputs()
        {
            const string Crystal = "Components/ResearchCrystal/ResearchCrystal";
            const string Token = "Components/ScienceToken/ScienceToken_Orange";
            StartFastWorld();
            NewAutocrafter crafter = Place<NewAutocrafter>("Objects/Coal/Autocrafter/CoalAutocrafter", new Vector3(3f, 0f, 3f));
            ObjectInventory inv = crafter.GetComponent<ObjectInventory>();
            inv.InsertFuel(1);
            Interact(crafter, "UCP/Switch");
            Frames(5);
            Text error = crafter.transform.Find("UCP/Screen/Error").GetComponent<Text>();
            Assert.True(error.enabled);
            Assert.Equal("NO RECIPE SELECTED", error.text);

            inv.InsertItem(Crystal, 3);
            inv.InsertItem(SteelIngot, 1);
            inv.pOutputSlots[0].SetSelectedRecipeAssetPath(Token, true);
            WaitFor(() => Amount(inv.pOutputSlots[0]) == 1, 200);
            Frames(60);
            Assert.Equal(Token, inv.pOutputSlots[0].storedItem.objectAssetPath);
            Assert.Equal(1, Amount(inv.pOutputSlots[0]));
            Assert.Equal(1, inv.GetItemAmountInInputs(Crystal));
            Assert.Equal(0, inv.GetItemAmountInInputs(SteelIngot));
            Assert.False(error.enabled);
            Assert.True(crafter.transform.Find("UCP/Screen/Craft/NoMats").GetComponent<Text>().enabled);
            NoExceptions();
        }

        // A smelt under way when the world is saved is picked up again after loading at its saved progress and
        // finishes, its ore already taken.
        [Fact]
        public void FurnaceResumesAnUnfinishedSmeltAfterSaveAndLoad()
        {
            StartFastWorld();
            NewFurnace furnace = Place<NewFurnace>(Furnace, new Vector3(3f, 0f, 3f));
            ObjectInventory inv = furnace.GetComponent<ObjectInventory>();
            inv.InsertItem(IronOre, 3);
            inv.InsertFuel(1);
            Interact(furnace, "UCP/Switch");
            WaitFor(() => inv.progress > 10f, 100);
            Time.timeScale = 1f;
            Game.Saving.SaveManager.Instance.SaveAndExit();
            WaitFor(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Menu" && !Game.Saving.SaveManager.Instance.isSaving, 600);
            Frames(30);
            Game.Saving.SaveManager.Instance.LoadSave(System.IO.Path.Combine(dataPath, "GameSaves", "Test World"), true, 0);
            WaitFor(() => Game.Player.PlayerControl.InstanceExists && Game.Saving.SaveManager.Instance.gameLoaded && !Game.Saving.SaveManager.Instance.isLoading);
            Frames(2);

            ObjectInventory loaded = Assert.Single(Object.FindObjectsOfType<NewFurnace>()).GetComponent<ObjectInventory>();
            Assert.Equal(2, Amount(loaded.pInputSlots[0]));
            Assert.Equal(0, Amount(loaded.pOutputSlots[0]));
            Assert.InRange(loaded.progress, 15f, 90f);
            WaitFor(() => Amount(loaded.pOutputSlots[0]) == 1, 240);
            Assert.Equal(SteelIngot, loaded.pOutputSlots[0].storedItem.objectAssetPath);
            NoExceptions();
        }

        // The incinerator burns one item every four seconds from petrol in its fuel tank, 0.2 L an item.
        [Fact]
        public void IncineratorBurnsItemsOnPetrolFromItsFuelTank()
        {
            StartFastWorld();
            NewIncinerator incinerator = Place<NewIncinerator>("Objects/NewIncinerator/NewIncinerator", new Vector3(3f, 0f, 3f));
            ObjectInventory inv = incinerator.GetComponent<ObjectInventory>();
            inv.InsertItem("Components/Wood/Wood", 2);
            Interact(incinerator, "UCP/Switch");
            Frames(10);
            Assert.Equal(2, Amount(inv.pInputSlots[0]));
            Assert.True(incinerator.transform.Find("UCP/Screen/NoPower").GetComponent<Text>().enabled);

            inv.pFuelTank.ChangeAmount(10f);
            WaitFor(() => Amount(inv.pInputSlots[0]) == 0, 200);
            Assert.InRange(inv.pFuelTank.pCurrentFill, 9.59f, 9.61f);
            NoExceptions();
        }

        // Ore dropped into an unlit campfire waits; once lit (through its interactable) it becomes an ingot after the
        // smelt time, wood beside it is ignored, and the fire shows its remaining life.
        [Fact]
        public void CampfireSmeltsOreDroppedIntoItOnlyWhileLit()
        {
            StartFastWorld();
            Campfire fire = Place<Campfire>("Objects/Campfire/Campfire", new Vector3(4f, 0f, 4f));
            Vector3 pit = fire.transform.Find("Cook").position;
            Game.StorageUnitFramework.StorageUnitManager.Instance.CreateStorageUnit(IronOre, 100f, pit, Quaternion.identity);
            Game.StorageUnitFramework.StorageUnitManager.Instance.CreateStorageUnit("Components/Wood/Wood", 100f, pit, Quaternion.identity);
            Frames(200);
            Assert.Empty(Units(SteelIngot));

            Interact(fire, "Light");
            Assert.False(fire.transform.Find("Light").gameObject.activeSelf);
            WaitFor(() => Units(SteelIngot).Length == 1, 200);
            Assert.Empty(Units(IronOre));
            Assert.Single(Units("Components/Wood/Wood"));
            Game.Interaction.MessageDisplayer msg = fire.GetComponent<Game.Interaction.MessageDisplayer>();
            Assert.True(msg.msgActive);
            Assert.StartsWith("Remaining life: 29", msg.pMessage);
            NoExceptions();
        }

        // The chemical crafter takes the whole recipe (oil + water → plastic) and its fuel for the item when a craft
        // starts, and delivers the product after the craft time.
        [Fact]
        public void ChemicalCrafterTakesInputsAndFuelAtStartThenDeliversTheProduct()
        {
            const string Plastic = "Components/Plastic/Plastic";
            StartFastWorld();
            NewChemicalCrafter crafter = Place<NewChemicalCrafter>("Objects/Coal/ChemicalCrafter/CoalChemicalCrafter", new Vector3(3f, 0f, 3f));
            ObjectInventory inv = crafter.GetComponent<ObjectInventory>();
            inv.InsertFuel(1);
            inv.InsertItem("Components/Oil/Oil", 1);
            inv.InsertItem("Components/Water/Water", 2);
            inv.pOutputSlots[0].SetSelectedRecipeAssetPath(Plastic, true);
            Interact(crafter, "UCP/Switch");
            Frames(5);
            Assert.Equal(0, inv.GetItemAmountInInputs("Components/Oil/Oil"));
            Assert.Equal(1, inv.GetItemAmountInInputs("Components/Water/Water"));
            Assert.Equal(80f, inv.activeFuelRemaining);
            Assert.Equal(0, Amount(inv.pOutputSlots[0]));
            WaitFor(() => Amount(inv.pOutputSlots[0]) == 1, 200);
            Assert.Equal(Plastic, inv.pOutputSlots[0].storedItem.objectAssetPath);
            Frames(30);
            Assert.Equal(80f, inv.activeFuelRemaining);
            Assert.True(crafter.transform.Find("UCP/Screen/Craft/NoMats").GetComponent<Text>().enabled);
            NoExceptions();
        }

        private static Game.StorageUnitFramework.StorageUnit[] Units(string path)
        {
            return Object.FindObjectsOfType<Game.StorageUnitFramework.StorageUnit>().Where(u => !u.destroyed && u.storedObjectAssetPath == path).ToArray();
        }

        // The furnace's coal hopper takes coal from the player's inventory: one on the press, one more every 0.2 s while
        // held, until the player has none; its display shows the coal in the fuel slot.
        [Fact]
        public void CoalHopperFeedsThePlayersCoalIntoTheFurnaceWhileHeld()
        {
            const string Coal = "Components/Coal/Coal";
            StartFastWorld();
            NewFurnace furnace = Place<NewFurnace>(Furnace, new Vector3(3f, 0f, 3f));
            ObjectInventory inv = furnace.GetComponent<ObjectInventory>();
            Game.InventoryFramework.Inventory.Instance.AddItemToInventory(Coal, 3, false);
            InteractableObject hopper = furnace.transform.Find("Hopper").GetComponent<InteractableObject>();
            hopper.StartInteract();
            Frames(1);
            Assert.Equal(1, inv.GetFuelItemCount());
            Frames(30);
            hopper.EndInteract();
            Assert.Equal(3, inv.GetFuelItemCount());
            Assert.Equal(0, Game.InventoryFramework.Inventory.Instance.GetAmountOfObject(Coal));
            Assert.Equal("3/" + inv.pFuelSlot.stackLimit, furnace.transform.Find("Hopper/Amount").GetComponent<Text>().text);
            hopper.onHovered.Invoke();
            Assert.Equal("No coal in inventory", hopper.pActionTitle);
            NoExceptions();
        }

        // A placed torch starts unlit; using it lights the fire and the light, using it again puts both out.
        [Fact]
        public void TorchIsLitAndPutOutByUsingIt()
        {
            StartFastWorld();
            Torch torch = Place<Torch>("Objects/Torch/Torch", new Vector3(3f, 0f, 3f));
            InteractableObject use = torch.GetComponent<InteractableObject>();
            Light light = torch.transform.Find("Light").GetComponent<Light>();
            ParticleSystem fire = torch.transform.Find("Fire").GetComponent<ParticleSystem>();
            Assert.False(light.enabled);
            use.StartInteract();
            Frames(2);
            Assert.True(light.enabled);
            Assert.True(fire.isEmitting);
            Assert.Equal("extinguish torch", use.pActionTitle);
            use.StartInteract();
            Frames(2);
            Assert.False(light.enabled);
            Assert.False(fire.isEmitting);
            Assert.Equal("light torch", use.pActionTitle);
            NoExceptions();
        }

        // An outdoor lamp switched on by its button stays dark without power; a battery put in its port lights it, and the
        // button switches it off again.
        [Fact]
        public void OutdoorLampLightsOnlyWhenSwitchedOnAndPowered()
        {
            StartFastWorld();
            OutdoorLamp lamp = Place<OutdoorLamp>("Objects/OutdoorLamp/OutdoorLamp", new Vector3(3f, 0f, 3f));
            Light light = lamp.transform.Find("Light").GetComponent<Light>();
            Game.Programming.MVariable_Conditional hasPower = (Game.Programming.MVariable_Conditional)lamp.variables[1];
            Interact(lamp, "Button");
            Frames(2);
            Assert.True(((Game.Programming.MVariable_Conditional)lamp.variables[0]).GetValue());
            Assert.False(hasPower.GetValue());
            Assert.False(light.enabled);
            Game.InventoryFramework.Inventory.Instance.AddItemToInventory("Components/Battery/Battery", 1, false);
            Interact(lamp, "Port/Slot0");
            Frames(5);
            Assert.True(hasPower.GetValue());
            Assert.True(light.enabled);
            // Each in-game minute while on, the battery loses a sixtieth of the lamp's hourly use (60): one unit.
            Game.Power.BatteryPort port = lamp.GetComponentInChildren<Game.Power.BatteryPort>();
            Game.TimeManagement.TimeManager clock = Game.TimeManagement.TimeManager.Instance;
            clock.SetTime(1000);
            WaitFor(() => clock.time == 1001, 2000);
            Frames(2);
            float charge = port.pSlotCharge[0];
            WaitFor(() => clock.time == 1004, 2000);
            Frames(2);
            Assert.Equal(charge - 3f, port.pSlotCharge[0], 3);
            Interact(lamp, "Button");
            Frames(2);
            Assert.False(light.enabled);
            charge = port.pSlotCharge[0];
            int start = clock.time;
            WaitFor(() => clock.time == start + 2, 2000);
            Frames(2);
            Assert.Equal(charge, port.pSlotCharge[0]);
            NoExceptions();
        }
    }
}
