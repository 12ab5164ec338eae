using System.Collections.Generic;
using System.Linq;
using Game.Building;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Manufacturing;
using Game.ObjectScripts;
using Game.Player;
using Game.Saving;
using Game.StorageUnitFramework;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    public class ConveyorTests : MachineRun
    {
        private const string IronOre = "Components/IronOre/IronOre";
        private const string Ingot = "Components/SteelIngot/SteelIngot";

        private NewAutominer miner;
        private NewFurnace furnace;
        private ItemMerger merger;
        private ItemSplitter splitter;
        private readonly List<NewConveyorBelt> belts = new List<NewConveyorBelt>();

        // Ingots dropped beside the splitter, on its left (north, side 1) or right (south, side -1).
        private int DroppedBeside(int side)
        {
            return Object.FindObjectsOfType<StorageUnit>().Count(u => u.storedObjectAssetPath == Ingot && u.GetComponentInParent<ConveyorItem>() == null
                && Mathf.Abs(u.transform.position.x - splitter.transform.position.x) < 2f && (u.transform.position.z - splitter.transform.position.z) * side > 0.5f);
        }

        private static List<string> ItemsOn(NewConveyorBelt belt)
        {
            return belt.GetComponentsInChildren<ConveyorItem>().Select(i => i.storedItemAssetPath).ToList();
        }

        // A coal autominer on the iron ore and a furnace of the kind 3 m east of it.
        private void PlaceMinerAndFurnace(string furnacePath)
        {
            StartNewGame();
            Frames(10);
            Vector3 ore = GameObject.Find("NaturalResources/Ores/IronOre_01").transform.position;
            Teleport(ore + new Vector3(4f, 1f, -6f));
            miner = Place<NewAutominer>("Objects/Coal/Autominer/CoalAutominer", ore);
            furnace = Place<NewFurnace>(furnacePath, ore + new Vector3(3f, 0f, 0f));
        }

        // Belts given into the hotbar and taken in hand.
        private static void TakeBelts(int count)
        {
            Inventory.Instance.AddItemToInventory(Belt, count, false, true);
            Input("key Alpha2", "key Alpha1");
            WaitFor(() => BuildingSystem.Instance.isBuilding);
        }

        // Each machine switched on at its control panel, the player standing before it.
        private static void SwitchOn(params PlaceableObject[] machines)
        {
            foreach (PlaceableObject machine in machines)
            {
                Teleport(machine.transform.position + new Vector3(0f, 1f, -2.5f));
                Aiming.At(machine.transform.Find("UCP/Switch").position);
                Input("wait 2", "key E", "wait 2");
            }
        }

        // A coal autominer on the iron ore, a coal furnace, a merger and a splitter in a row eastwards, joined by belts laid
        // from the hotbar; miner and furnace get a coal each and are switched on at their control panels.
        private void BuildLine()
        {
            PlaceMinerAndFurnace("Objects/Coal/Furnace/CoalFurnace");
            merger = Place<ItemMerger>("Objects/ItemMerger/ItemMerger", miner.transform.position + new Vector3(6f, 0f, 0f));
            splitter = Place<ItemSplitter>("Objects/ItemSplitter/ItemSplitter", miner.transform.position + new Vector3(8.5f, 0f, 0f));
            TakeBelts(3);
            belts.Add(Lay(miner.machOuts[0], furnace.machIns[0]));
            belts.Add(Lay(furnace.machOuts[0], merger.machIns[1]));
            belts.Add(Lay(merger.machOuts[0], splitter.machIns[0]));
            Assert.Same(belts[0].pInputTransferPoint, miner.machOuts[0].linkedInput);
            Assert.Same(belts[0].pOutputTransferPoint, furnace.machIns[0].linkedOutput);
            Assert.Same(belts[2].pOutputTransferPoint, splitter.machIns[0].linkedOutput);

            miner.GetComponent<ObjectInventory>().InsertFuel(1);
            furnace.GetComponent<ObjectInventory>().InsertFuel(1);
            SwitchOn(miner, furnace);
            Time.timeScale = 4f;
        }

        // The ore the miner drills rides the belt into the furnace, which smelts it; the ingots ride on through the merger
        // to the splitter, which starts on its right output and then alternates.
        [Fact]
        public void MachinesFeedBeltsThroughAFurnaceMergerAndSplitter()
        {
            BuildLine();
            ObjectInventory smelter = furnace.GetComponent<ObjectInventory>();
            WaitFor(() => ItemsOn(belts[0]).Contains(IronOre), 600);
            WaitFor(() => smelter.progress > 0f, 300);
            Assert.Empty(ItemsOn(belts[0]));
            WaitFor(() => ItemsOn(belts[1]).Contains(Ingot), 300);
            WaitFor(() => ItemsOn(belts[2]).Contains(Ingot), 300);

            WaitFor(() => DroppedBeside(-1) == 1, 300);
            Assert.Equal(0, DroppedBeside(1));
            WaitFor(() => DroppedBeside(1) == 1, 900);
            Assert.Equal(1, DroppedBeside(-1));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // A belt laid from the coal autominer to an electric furnace carries the ore in, and the furnace, given two batteries
        // into its port, smelts it.
        [Fact]
        public void BeltFromACoalMinerFeedsAnElectricFurnaceOnBatteries()
        {
            PlaceMinerAndFurnace("Objects/Electric/Furnace/ElectricFurnace");
            TakeBelts(1);
            NewConveyorBelt belt = Lay(miner.machOuts[0], furnace.machIns[0]);
            Assert.Same(belt.pOutputTransferPoint, furnace.machIns[0].linkedOutput);
            Assert.Equal(0, Inventory.Instance.GetAmountOfObject(Belt));
            miner.GetComponent<ObjectInventory>().InsertFuel(1);
            SwitchOn(miner, furnace);
            Give("Components/Battery/Battery", 2);
            Use(furnace, "Port/Slot0");
            Use(furnace, "Port/Slot1");
            Time.timeScale = 4f;
            WaitFor(() => ItemsOn(belt).Contains(IronOre), 600);
            WaitFor(() => Dropped(Ingot).Length > 0, 600);
            NoExceptions();
        }

        // Saved and quit while items ride the belts, the world loaded from the list has each belt carrying the same items.
        [Fact]
        public void ItemsOnBeltsAreKeptThroughSaveAndQuitAndLoad()
        {
            BuildLine();
            WaitFor(() => belts.Count(b => ItemsOn(b).Count > 0) >= 2, 2400);
            Input("key Escape", "wait 2");
            Dictionary<string, List<string>> riding = belts.ToDictionary(b => b.GUID.ToString(), ItemsOn);
            Input("click saveAndQuitButton");
            WaitFor(() => SceneManager.GetActiveScene().name == "Menu" && !SaveManager.Instance.isSaving, 600);
            Frames(30);
            Input("click LoadGameButton", "wait 30", "click SaveEntry(Clone)");

            // Seen as soon as the belts are back, before their items move on.
            WaitFor(() => Object.FindObjectsOfType<NewConveyorBelt>().Length == 3);
            NewConveyorBelt[] loaded = Object.FindObjectsOfType<NewConveyorBelt>();
            Assert.Equal(riding.Keys.OrderBy(k => k), loaded.Select(b => b.GUID.ToString()).OrderBy(k => k));
            foreach (NewConveyorBelt belt in loaded)
            {
                Assert.Equal(riding[belt.GUID.ToString()], ItemsOn(belt));
            }
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
