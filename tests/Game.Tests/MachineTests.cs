using System.Collections.Generic;
using System.Linq;
using Game.Building;
using Game.EntityFramework;
using Game.Interaction;
using Game.InventoryFramework;
using Game.Manufacturing;
using Game.ObjectScripts;
using Game.Player;
using Game.StorageUnitFramework;
using Game.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // Helpers of the machine, extractor, conveyor and programming tests: a settled world at four times speed, placing and
    // using machines as the player does (looking at a part and pressing E; Ctrl-click between the hotbar and a machine's
    // slots; picking up with E the products a machine's output port drops; laying a belt between two ports).
    public abstract class MachineRun : GameRun
    {
        internal const string Coal = "Components/Coal/Coal";
        internal const string Belt = "Objects/ConveyorBelt/ConveyorBelt";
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
            Aiming.At(part == null ? owner.transform.position : owner.transform.Find(part).position);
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

        internal static int HotbarIndex(string assetPath)
        {
            return Inventory.Instance.GetHotbarItemIndex(Inventory.Instance.itemRectToClass.Values.OfType<HotbarItem>().First(i => i.objectAssetPath == assetPath));
        }

        // The input line's name of the hotbar slot holding the item.
        internal static string Hotbar(string assetPath)
        {
            return "Hotbar/Container/Slots/Slot_" + HotbarIndex(assetPath);
        }

        // How many of the item the player has, hotbar and inventory.
        internal static int Held(string assetPath)
        {
            return Inventory.Instance.GetAmountOfObject(assetPath);
        }

        // The output slot's button shows the recipes (in the machine's order); the player clicks the one wanted.
        internal static void ChooseRecipe(ObjectInventory inv, string assetPath)
        {
            Input("click ChangeOutputButton", "click OutputOption(Clone)#" + (inv.outputOptionAssetPaths.IndexOf(assetPath) + 1));
        }

        // Ctrl-click on a slot: a hotbar stack goes into the open machine, a machine slot's items into the hotbar.
        internal static void CtrlClick(string slot)
        {
            Input("point " + slot, "key LeftControl+Mouse0");
        }

        // Items of the kind lying in the world (not riding a belt), such as the products a machine's output port drops.
        internal static StorageUnit[] Dropped(string assetPath)
        {
            return Object.FindObjectsOfType<StorageUnit>().Where(u => !u.destroyed && u.storedObjectAssetPath == assetPath && u.GetComponentInParent<ConveyorItem>() == null).ToArray();
        }

        // The player goes (by the host's teleport command) up to each item of the kind lying in the world once it has come
        // to rest, looks at it and presses E; then he goes back to where he stood, looking the way he did.
        internal static void PickUp(string assetPath)
        {
            Vector3 back = PlayerControl.Instance.transform.position;
            Transform cam = PlayerCamera.Instance.pCameraTransform;
            Vector3 look = cam.position + cam.forward * 10f;
            for (int i = 0; i < 10 && Dropped(assetPath).Length > 0; i++)
            {
                StorageUnit unit = Dropped(assetPath)[0];
                WaitFor(() => unit.rb.velocity.magnitude < 0.05f, 300);
                Teleport(unit.transform.position + new Vector3(0f, 0.8f, -2f));
                Aiming.At(unit.transform.position);
                Input("wait 1", "key E", "wait 2");
            }
            Assert.Empty(Dropped(assetPath));
            Teleport(back);
            Aiming.At(look);
        }

        // Pause menu → Save & Quit, then Load Game → the save's entry, until the world is loaded again.
        internal static void SaveQuitAndLoad()
        {
            Input("key Escape", "wait 2", "click saveAndQuitButton");
            WaitFor(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Menu" && !Game.Saving.SaveManager.Instance.isSaving, 600);
            Input("wait 90");
            LoadFromList();
            Frames(2);
        }

        // As a player lays a belt (in hand): a click on the free port where it starts, the view turned onto the port where it
        // ends, a click.
        internal static NewConveyorBelt Lay(Component from, Component to)
        {
            List<PlaceableObject> before = Aiming.Placed(Belt);
            Aiming.At(from.transform.position);
            Input("wait 2", "mouse 0", "wait 2");
            Aiming.At(to.transform.position);
            Input("wait 5", "mouse 0", "wait 2");
            return (NewConveyorBelt)Assert.Single(Aiming.Placed(Belt), b => !before.Contains(b));
        }
    }

    public class MachineTests : MachineRun
    {
        private const string Furnace = "Objects/Coal/Furnace/CoalFurnace";
        private const string Autocrafter = "Objects/Coal/Autocrafter/CoalAutocrafter";
        private const string IronOre = "Components/IronOre/IronOre";
        private const string SteelIngot = "Components/SteelIngot/SteelIngot";
        private const string Gear = "Components/Gear/Gear";

        // Coal and ore Ctrl-clicked from the hotbar into the switched-on furnace's open display become steel ingots, which
        // its output port drops on the ground and the player picks up.
        [Fact]
        public void CoalFurnaceSmeltsOreIntoIngotsThatThePlayerPicksUp()
        {
            StartFastWorld();
            NewFurnace furnace = Place<NewFurnace>(Furnace, Aiming.Ground(3f));
            Give(Coal, 1);
            Give(IronOre, 2);
            Use(furnace, "UCP/Switch");
            ObjectInventory inv = Open(furnace);
            CtrlClick(Hotbar(Coal));
            CtrlClick(Hotbar(IronOre));
            Assert.Equal(0, Held(Coal) + Held(IronOre));
            WaitFor(() => Dropped(SteelIngot).Length == 2, 400);
            Assert.Equal(0, Amount(inv.pInputSlots[0]));
            Assert.Equal(50f, inv.activeFuelRemaining);
            Input("key Escape");
            PickUp(SteelIngot);
            Assert.Equal(2, Held(SteelIngot));
            NoExceptions();
        }

        // One coal burns for four smelts (25 fuel each), four ingots out of the port; then the furnace reports no fuel and
        // leaves the rest. Saved and loaded during its first smelt, it keeps the coal it is burning: four ingots still.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FurnaceStopsWhenItsCoalIsBurntAndShowsNoCoal(bool savedWhileSmelting)
        {
            StartFastWorld();
            NewFurnace furnace = Place<NewFurnace>(Furnace, Aiming.Ground(3f));
            Give(IronOre, 6);
            Give(Coal, 1);
            Use(furnace, "UCP/Switch");
            ObjectInventory inv = Open(furnace);
            CtrlClick(Hotbar(IronOre));
            Frames(30);
            Assert.Equal(6, Amount(inv.pInputSlots[0]));
            CtrlClick(Hotbar(Coal));
            if (savedWhileSmelting)
            {
                Input("key Escape");
                WaitFor(() => inv.progress > 10f, 600);
                SaveQuitAndLoad();
                furnace = Object.FindObjectOfType<NewFurnace>();
                inv = furnace.GetComponent<ObjectInventory>();
            }
            Time.timeScale = 8f;
            WaitFor(() => Dropped(SteelIngot).Length == 4, 300);
            Frames(60);
            Assert.Equal(4, Dropped(SteelIngot).Length);
            Assert.Equal(2, Amount(inv.pInputSlots[0]));
            Assert.True(furnace.transform.Find("UCP/Screen/NoPower").GetComponent<Text>().enabled);
            Assert.Equal(UniversalLight.Color.Red, furnace.GetComponentInChildren<UniversalLight>().color);
            NoExceptions();
        }

        // An item with no smelted product is refused on the screen and kept until the player takes it back. While it
        // stands in the next furnace's input, the ingots a belt carries there from this furnace's output stop; once the belt
        // is full the last ingot stays in the output, and sand, whose glass can't go out, is kept with "OUTPUT FULL".
        [Fact]
        public void FurnaceRefusesUnsmeltableItemsAndAFullOutput()
        {
            StartFastWorld();
            NewFurnace furnace = Place<NewFurnace>(Furnace, Aiming.Ground(3f, -1.5f));
            NewFurnace next = Place<NewFurnace>(Furnace, Aiming.Ground(3f, 1.5f));
            LayBelt(furnace.machOuts[0], next.machIns[0]);
            Give(Coal, 1);
            Give(ItemRun.Wood, 1);
            Use(next, "UCP/Switch");
            ObjectInventory nextInv = Open(next);
            CtrlClick(Hotbar(Coal));
            CtrlClick(Hotbar(ItemRun.Wood));
            Frames(30);
            Text nextError = next.transform.Find("UCP/Screen/Error").GetComponent<Text>();
            Assert.Equal("ITEM IS NOT SMELTABLE", nextError.text);
            Assert.True(nextError.enabled);
            Assert.Equal(1, Amount(nextInv.pInputSlots[0]));

            Input("key Escape");
            Give(Coal, 2);
            Give(IronOre, 6);
            Use(furnace, "UCP/Switch");
            ObjectInventory inv = Open(furnace);
            CtrlClick(Hotbar(Coal));
            CtrlClick(Hotbar(IronOre));
            WaitFor(() => Amount(inv.pInputSlots[0]) == 0 && Amount(inv.pOutputSlots[0]) > 0, 600);
            Frames(30);
            int held = Amount(inv.pOutputSlots[0]);
            Give("Components/Sand/Sand", 1);
            CtrlClick(Hotbar("Components/Sand/Sand"));
            Frames(30);
            Text error = furnace.transform.Find("UCP/Screen/Error").GetComponent<Text>();
            Assert.Equal("OUTPUT FULL", error.text);
            Assert.Equal(1, Amount(inv.pInputSlots[0]));
            Assert.Equal(held, Amount(inv.pOutputSlots[0]));
            Assert.Empty(Dropped(SteelIngot));

            Input("key Escape");
            Open(next);
            CtrlClick(InputSlot);
            Assert.Equal(1, Held(ItemRun.Wood));
            NoExceptions();
        }

        // A belt, given into the hotbar, taken in hand and laid from one port to another.
        private static void LayBelt(Component from, Component to)
        {
            Give(Belt, 1);
            Input("key Alpha" + (HotbarIndex(Belt) + 1));
            WaitFor(() => BuildingSystem.Instance.isBuilding);
            Lay(from, to);
        }

        // Batteries put into the electric furnace's port power it; copper ore becomes copper ingots.
        [Fact]
        public void ElectricFurnaceWithBatteriesSmeltsCopperOre()
        {
            const string CopperOre = "Components/CopperOre/CopperOre";
            StartFastWorld();
            NewFurnace furnace = Place<NewFurnace>("Objects/Electric/Furnace/ElectricFurnace", Aiming.Ground(3f));
            Give("Components/Battery/Battery", 2);
            Give(CopperOre, 2);
            Use(furnace, "Port/Slot0");
            Use(furnace, "Port/Slot1");
            Use(furnace, "UCP/Switch");
            ObjectInventory inv = Open(furnace);
            CtrlClick(Hotbar(CopperOre));
            WaitFor(() => Dropped("Components/CopperIngot/CopperIngot").Length == 2, 400);
            Input("key Escape");
            PickUp("Components/CopperIngot/CopperIngot");
            Assert.Equal(2, Held("Components/CopperIngot/CopperIngot"));
            NoExceptions();
        }

        // With no recipe chosen the crafter says so; Gear chosen through the output slot's button and its option, it
        // takes three of the four steel ingots for a gear and then waits showing "no materials".
        [Fact]
        public void AutocrafterSetToGearThroughItsButtonMakesAGearFromSteel()
        {
            StartFastWorld();
            NewAutocrafter crafter = Place<NewAutocrafter>(Autocrafter, Aiming.Ground(3f));
            Give(Coal, 1);
            Give(SteelIngot, 4);
            Use(crafter, "UCP/Switch");
            ObjectInventory inv = Open(crafter);
            CtrlClick(Hotbar(Coal));
            CtrlClick(Hotbar(SteelIngot));
            Frames(5);
            Text error = crafter.transform.Find("UCP/Screen/Error").GetComponent<Text>();
            Assert.True(error.enabled);
            Assert.Equal("NO RECIPE SELECTED", error.text);

            ChooseRecipe(inv, Gear);
            Assert.Equal(Gear, inv.pOutputSlots[0].selectedRecipeAssetPath);
            WaitFor(() => Dropped(Gear).Length == 1, 300);
            Frames(60);
            Assert.Single(Dropped(Gear));
            Assert.Equal(1, inv.GetItemAmountInInputs(SteelIngot));
            Assert.False(error.enabled);
            Assert.True(crafter.transform.Find("UCP/Screen/Craft/NoMats").GetComponent<Text>().enabled);
            Input("key Escape");
            PickUp(Gear);
            Assert.Equal(1, Held(Gear));
            NoExceptions();
        }

        // The autocrafter's gears ride a belt to the furnace's input, which its ore keeps from taking them; once the belt is
        // full, the last gears stay in the crafter's output. After Save & Quit and a load from the list, they are still in
        // the output for the player to take, the furnace's ingot still lies on the ground, and its smelt under way goes on
        // from its saved progress, its ore already taken; the player picks up the three ingots.
        [Fact]
        public void ProductsAndAnUnfinishedSmeltAreKeptThroughSaveAndQuitAndLoad()
        {
            StartFastWorld();
            NewAutocrafter crafter = Place<NewAutocrafter>(Autocrafter, Aiming.Ground(3f, -1.5f));
            NewFurnace furnace = Place<NewFurnace>(Furnace, Aiming.Ground(3f, 1.5f));
            LayBelt(crafter.machOuts[0], furnace.machIns[0]);
            Give(Coal, 1);
            Give(IronOre, 3);
            ObjectInventory furnaceInv = Open(furnace);
            CtrlClick(Hotbar(Coal));
            CtrlClick(Hotbar(IronOre));
            Input("key Escape");
            Give(Coal, 2);
            Give(SteelIngot, 18);
            Use(crafter, "UCP/Switch");
            ObjectInventory crafterInv = Open(crafter);
            CtrlClick(Hotbar(Coal));
            CtrlClick(Hotbar(SteelIngot));
            ChooseRecipe(crafterInv, Gear);
            Input("key Escape");
            WaitFor(() => crafterInv.GetItemAmountInInputs(SteelIngot) == 0 && Amount(crafterInv.pOutputSlots[0]) > 0, 900);
            Frames(30);
            int gears = Amount(crafterInv.pOutputSlots[0]);
            Use(furnace, "UCP/Switch");
            WaitFor(() => Dropped(SteelIngot).Length == 1 && furnaceInv.progress > 10f, 300);
            Time.timeScale = 1f;
            SaveQuitAndLoad();

            ObjectInventory loadedCrafter = Assert.Single(Object.FindObjectsOfType<NewAutocrafter>()).GetComponent<ObjectInventory>();
            Assert.Equal(Gear, loadedCrafter.pOutputSlots[0].storedItem.objectAssetPath);
            Assert.Equal(gears, Amount(loadedCrafter.pOutputSlots[0]));
            ObjectInventory loaded = Assert.Single(Object.FindObjectsOfType<NewFurnace>()).GetComponent<ObjectInventory>();
            Assert.Equal(1, Amount(loaded.pInputSlots[0]));
            Assert.InRange(loaded.progress, 15f, 90f);
            Assert.Single(Dropped(SteelIngot));
            Open(loadedCrafter);
            CtrlClick(OutputSlot);
            Assert.Equal(gears, Held(Gear));
            Input("key Escape");
            WaitFor(() => Dropped(SteelIngot).Length == 2, 240);
            WaitFor(() => Dropped(SteelIngot).Length == 3, 300);
            PickUp(SteelIngot);
            Assert.Equal(3, Held(SteelIngot));
            NoExceptions();
        }

        // An item blocker crafted from the Machines tab (right click: into the hotbar) and placed by looking at the face of the
        // furnace's output port keeps the ingots in the furnace's output slot, from where the player takes them.
        [Fact]
        public void ItemBlockerOnTheOutputPortKeepsTheIngotsInTheFurnace()
        {
            const string Blocker = "Objects/ItemBlocker/ItemBlocker";
            StartFastWorld();
            NewFurnace furnace = Place<NewFurnace>(Furnace, Aiming.Ground(3f));
            Give(SteelIngot, 1);
            Input("key Tab", "click CraftingButton", "click button_Machines/Button");
            Assert.NotNull(CraftingTests.FindBox("tab_Machines", "Item Blocker"));
            Input("mouse 1", "key Tab", "wait 2");
            Input("key Alpha" + (HotbarIndex(Blocker) + 1));
            Vector3 back = PlayerControl.Instance.transform.position;
            Vector3 face = furnace.machOuts[0].transform.TransformPoint(0.15f, 0f, 0f);
            Teleport(face + new Vector3(2.5f, 0f, 0f));
            Aiming.At(face);
            Input("wait 5", "mouse 0", "wait 2");
            Teleport(back);
            PlaceableObject blocker = Assert.Single(Aiming.Placed(Blocker));
            Assert.Same(blocker.machIns[0], furnace.machOuts[0].linkedInput);

            Give(Coal, 1);
            Give(IronOre, 2);
            Use(furnace, "UCP/Switch");
            ObjectInventory inv = Open(furnace);
            CtrlClick(Hotbar(Coal));
            CtrlClick(Hotbar(IronOre));
            WaitFor(() => Amount(inv.pOutputSlots[0]) == 2, 400);
            Assert.Empty(Dropped(SteelIngot));
            CtrlClick(OutputSlot);
            Assert.Equal(2, Held(SteelIngot));
            NoExceptions();
        }

        // The incinerator burns one item every four seconds from petrol in its fuel tank, 0.2 L an item; the player pours a
        // jerry can into the tank.
        [Fact]
        public void IncineratorFuelledFromAJerryCanBurnsTheItemsPutIntoIt()
        {
            StartFastWorld();
            NewIncinerator incinerator = Place<NewIncinerator>("Objects/NewIncinerator/NewIncinerator", Aiming.Ground(3f));
            Give(ItemRun.Wood, 2);
            Use(incinerator, "UCP/Switch");
            ObjectInventory inv = Open(incinerator);
            CtrlClick(Hotbar(ItemRun.Wood));
            Frames(10);
            Assert.Equal(2, Amount(inv.pInputSlots[0]));
            Assert.True(incinerator.transform.Find("UCP/Screen/NoPower").GetComponent<Text>().enabled);

            Input("key Escape");
            Give("Tools/JerryCan/JerryCan", 1);
            Input("key Alpha" + (HotbarIndex("Tools/JerryCan/JerryCan") + 1), "wait 60");
            Aiming.At(inv.pFuelTank.transform.position);
            Input("wait 2", "hold E 100");
            WaitFor(() => Amount(inv.pInputSlots[0]) == 0, 200);
            Assert.InRange(inv.pFuelTank.pCurrentFill, NewFuelTank.maxFill - 0.41f, NewFuelTank.maxFill - 0.39f);
            NoExceptions();
        }

        // Ore dropped into an unlit campfire waits; once the player lights it, it becomes an ingot after the smelt time,
        // wood beside it is ignored, and the fire shows its remaining life.
        [Fact]
        public void CampfireSmeltsOreDroppedIntoItOnlyWhileLit()
        {
            StartFastWorld();
            Campfire fire = Place<Campfire>("Objects/Campfire/Campfire", Aiming.Ground(3f));
            Vector3 pit = fire.transform.Find("Cook").position;
            StorageUnitManager.Instance.CreateStorageUnit(IronOre, 100f, pit, Quaternion.identity);
            StorageUnitManager.Instance.CreateStorageUnit(ItemRun.Wood, 100f, pit, Quaternion.identity);
            Frames(200);
            Assert.Empty(Dropped(SteelIngot));

            Use(fire, "Light");
            Assert.False(fire.transform.Find("Light").gameObject.activeSelf);
            WaitFor(() => Dropped(SteelIngot).Length == 1, 200);
            Assert.Empty(Dropped(IronOre));
            Assert.Single(Dropped(ItemRun.Wood));
            MessageDisplayer msg = fire.GetComponent<MessageDisplayer>();
            Assert.True(msg.msgActive);
            Assert.StartsWith("Remaining life: 29", msg.pMessage);
            NoExceptions();
        }

        // Ore the player drags out of the lit fire before it is done (looking at it, holding the mouse button and turning
        // away) leaves the cook trigger and loses its progress: it is never smelted where it lies.
        [Fact]
        public void OreDraggedOutOfTheCampfireIsNotSmelted()
        {
            StartFastWorld();
            Campfire fire = Place<Campfire>("Objects/Campfire/Campfire", Aiming.Ground(3f));
            Use(fire, "Light");
            StorageUnitManager.Instance.CreateStorageUnit(IronOre, 100f, fire.transform.Find("Cook").position, Quaternion.identity);
            StorageUnit ore = Assert.Single(Dropped(IronOre));
            Frames(20);
            Aiming.At(ore.transform.position);
            Input("wait 1");
            Input(Enumerable.Repeat("look 0.5 0 Mouse0", 32).ToArray());
            Assert.True(Vector3.Distance(ore.transform.position, fire.transform.Find("Cook").position) > 1.5f, "ore at " + ore.transform.position);
            Frames(300);
            Assert.Empty(Dropped(SteelIngot));
            Assert.Single(Dropped(IronOre));
            NoExceptions();
        }

        // The chemical crafter takes the whole recipe (oil + water → plastic) and its fuel for the item when a craft
        // starts, and delivers the product out of its port after the craft time.
        [Fact]
        public void ChemicalCrafterMakesPlasticFromOilAndWater()
        {
            const string Plastic = "Components/Plastic/Plastic";
            StartFastWorld();
            NewChemicalCrafter crafter = Place<NewChemicalCrafter>("Objects/Coal/ChemicalCrafter/CoalChemicalCrafter", Aiming.Ground(3f));
            Give(Coal, 1);
            Give("Components/Oil/Oil", 1);
            Give("Components/Water/Water", 2);
            Use(crafter, "UCP/Switch");
            ObjectInventory inv = Open(crafter);
            CtrlClick(Hotbar(Coal));
            CtrlClick(Hotbar("Components/Oil/Oil"));
            CtrlClick(Hotbar("Components/Water/Water"));
            ChooseRecipe(inv, Plastic);
            Frames(5);
            Assert.Equal(0, inv.GetItemAmountInInputs("Components/Oil/Oil"));
            Assert.Equal(1, inv.GetItemAmountInInputs("Components/Water/Water"));
            Assert.Equal(80f, inv.activeFuelRemaining);
            Assert.Equal(0, Amount(inv.pOutputSlots[0]));
            WaitFor(() => Dropped(Plastic).Length == 1, 200);
            Frames(30);
            Assert.Equal(80f, inv.activeFuelRemaining);
            Assert.True(crafter.transform.Find("UCP/Screen/Craft/NoMats").GetComponent<Text>().enabled);
            Input("key Escape");
            PickUp(Plastic);
            Assert.Equal(1, Held(Plastic));
            NoExceptions();
        }

        // The furnace's coal hopper takes coal from the player's inventory while E is held on it: one on the press, one
        // more every 0.2 s, until the player has none; a tap takes one only. Its display shows the coal in the fuel slot.
        [Fact]
        public void CoalHopperFeedsThePlayersCoalIntoTheFurnaceWhileHeld()
        {
            StartFastWorld();
            NewFurnace furnace = Place<NewFurnace>(Furnace, Aiming.Ground(3f));
            ObjectInventory inv = furnace.GetComponent<ObjectInventory>();
            Inventory.Instance.AddItemToInventory(Coal, 3, false);
            Aiming.At(furnace.transform.Find("Hopper").position);
            Input("wait 2", "key E", "wait 60");
            Assert.Equal(1, inv.GetFuelItemCount());
            Assert.Equal(2, Inventory.Instance.GetAmountOfObject(Coal));
            Input("hold E 30", "wait 2");
            Assert.Equal(3, inv.GetFuelItemCount());
            Assert.Equal(0, Inventory.Instance.GetAmountOfObject(Coal));
            Assert.Equal("3/" + inv.pFuelSlot.stackLimit, furnace.transform.Find("Hopper/Amount").GetComponent<Text>().text);
            Assert.Equal("No coal in inventory", furnace.transform.Find("Hopper").GetComponent<InteractableObject>().pActionTitle);
            NoExceptions();
        }

        // A placed torch starts unlit; using it lights the fire and the light, using it again puts both out.
        [Fact]
        public void TorchIsLitAndPutOutByUsingIt()
        {
            StartFastWorld();
            Torch torch = Place<Torch>("Objects/Torch/Torch", Aiming.Ground(3f));
            InteractableObject use = torch.GetComponent<InteractableObject>();
            Light light = torch.transform.Find("Light").GetComponent<Light>();
            ParticleSystem fire = torch.transform.Find("Fire").GetComponent<ParticleSystem>();
            Assert.False(light.enabled);
            Use(torch, null);
            Assert.True(light.enabled);
            Assert.True(fire.isEmitting);
            Assert.Equal("extinguish torch", use.pActionTitle);
            Use(torch, null);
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
            OutdoorLamp lamp = Place<OutdoorLamp>("Objects/OutdoorLamp/OutdoorLamp", Aiming.Ground(3f));
            Light light = lamp.transform.Find("Light").GetComponent<Light>();
            Game.Programming.MVariable_Conditional hasPower = (Game.Programming.MVariable_Conditional)lamp.variables[1];
            Use(lamp, "Button");
            Assert.True(((Game.Programming.MVariable_Conditional)lamp.variables[0]).GetValue());
            Assert.False(hasPower.GetValue());
            Assert.False(light.enabled);
            Inventory.Instance.AddItemToInventory("Components/Battery/Battery", 1, false);
            Use(lamp, "Port/Slot0");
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
            Use(lamp, "Button");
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
