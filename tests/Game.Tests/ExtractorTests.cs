using System.Linq;
using Game.Manufacturing;
using Game.NaturalResources;
using Game.ObjectScripts;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class ExtractorTests : MachineRun
    {
        private const string Autominer = "Objects/Coal/Autominer/CoalAutominer";
        private const string Barrel = "Components/EmptyBarrel/EmptyBarrel";
        private const string IronOre = "Components/IronOre/IronOre";

        private NaturalResource Ore(string name)
        {
            return GameObject.Find("NaturalResources/Ores/" + name).GetComponent<NaturalResource>();
        }

        // The player goes (by the host's teleport command) to stand south of the spot, before the control panels.
        private static void StandBefore(Vector3 spot)
        {
            Teleport(new Vector3(spot.x, 1f, spot.z - 3.5f));
        }

        // The player switches the machine on, opens its display and Ctrl-clicks the hotbar's stacks of these items into it.
        private static ObjectInventory SwitchOnAndFill(Component machine, params string[] items)
        {
            Use(machine, "UCP/Switch");
            ObjectInventory inv = Open(machine);
            foreach (string item in items)
            {
                CtrlClick(Hotbar(item));
            }
            return inv;
        }

        [Fact]
        public void AutominerDrillsOreFromThePatchBeneathIt()
        {
            StartFastWorld();
            NaturalResource patch = Ore("IronOre_01");
            NaturalResource neighbour = patch.neighbourResources[0];
            int full = patch.amount;
            StandBefore(patch.transform.position);
            NewAutominer miner = Place<NewAutominer>(Autominer, patch.transform.position);
            Give(Coal, 1);
            ObjectInventory inv = SwitchOnAndFill(miner, Coal);
            WaitFor(() => Dropped(IronOre).Length == 2, 300);
            // Each cycle takes from the fullest of the patch and its neighbours.
            Assert.Equal(full - 1, patch.amount);
            Assert.Equal(full - 1, neighbour.amount);
            Input("key Escape");
            PickUp(IronOre);
            Assert.Equal(2, Held(IronOre));
            NoExceptions();
        }

        // Away from any deposit a cycle still burns its fuel but yields nothing and says so on the screen.
        [Fact]
        public void AutominerAwayFromOreReportsNoResource()
        {
            StartFastWorld();
            NewAutominer miner = Place<NewAutominer>(Autominer, Aiming.Ground(3f));
            Give(Coal, 1);
            ObjectInventory inv = SwitchOnAndFill(miner, Coal);
            Frames(140);
            Assert.Empty(Dropped(IronOre));
            Assert.Equal(0, inv.GetFuelItemCount());
            Text error = miner.transform.Find("UCP/Screen/Error").GetComponent<Text>();
            Assert.True(error.enabled);
            Assert.Equal("NO MINEABLE RESOURCE DETECTED", error.text);
            NoExceptions();
        }

        // Placed on the world's oil source, the pumpjack fills one barrel a pump, then waits for another empty barrel.
        [Fact]
        public void PumpjackFillsEmptyBarrelsFromAnOilDeposit()
        {
            StartFastWorld();
            Time.timeScale = 16f;
            GameObject deposit = GameObject.Find("NaturalResources/OilSource");
            StandBefore(deposit.transform.position);
            NewPumpjack pump = Place<NewPumpjack>("Objects/Coal/Pumpjack/CoalPumpjack", deposit.transform.position);
            Text error = pump.transform.Find("UCP/Screen/Error").GetComponent<Text>();
            Give(Coal, 2);
            Give(Barrel, 1);
            ObjectInventory inv = SwitchOnAndFill(pump, Coal, Barrel);
            WaitFor(() => Dropped("Components/Oil/Oil").Length == 1, 200);
            Assert.Equal(0, inv.GetItemAmountInInputs(Barrel));
            WaitFor(() => error.enabled, 200);
            Assert.Equal("INSERT EMPTY BARREL", error.text);
            Input("key Escape");
            PickUp("Components/Oil/Oil");
            Assert.Equal(1, Held("Components/Oil/Oil"));

            deposit.SetActive(false);
            Frames(10);
            Assert.True(error.enabled);
            Assert.Equal("NO OIL DETECTED", error.text);
            NoExceptions();
        }

        // The autodigger digs only where its wheel meets the sandy ground's terrain (its corner at the position), one sand
        // per 30 s dig; on a built floor it reports an error instead.
        [Fact]
        public void AutodiggerDigsSandFromSandyGroundOnly()
        {
            const string Digger = "Objects/Coal/Autodigger/CoalAutodigger";
            StartFastWorld();
            Time.timeScale = 16f;
            Vector3 sandy = GameObject.Find("NaturalResources/SandyGround").transform.position + new Vector3(5f, 0f, 5f);
            StandBefore(sandy);
            NewAutodigger digger = Place<NewAutodigger>(Digger, sandy);
            Give(Coal, 1);
            ObjectInventory inv = SwitchOnAndFill(digger, Coal);
            WaitFor(() => Dropped("Components/Sand/Sand").Length == 1, 200);
            Assert.InRange(inv.activeFuelRemaining, 45f, 55f);
            Input("key Escape");
            PickUp("Components/Sand/Sand");
            Assert.Equal(1, Held("Components/Sand/Sand"));

            StandBefore(new Vector3(-20f, 0f, -20f));
            NewAutodigger onFloor = Place<NewAutodigger>(Digger, new Vector3(-20f, 0f, -20f));
            Give(Coal, 1);
            ObjectInventory floorInv = SwitchOnAndFill(onFloor, Coal);
            Frames(20);
            Assert.Equal(0f, floorInv.progress);
            Text error = onFloor.transform.Find("UCP/Screen/Error").GetComponent<Text>();
            Assert.True(error.enabled);
            Assert.Equal("NO SAND DETECTED", error.text);
            NoExceptions();
        }

        // On the world's water source the water pump fills one empty barrel with water per pump; off the water it says so.
        [Fact]
        public void WaterPumpFillsBarrelsFromAWaterSource()
        {
            StartFastWorld();
            Time.timeScale = 16f;
            GameObject pond = GameObject.Find("NaturalResources/WaterSource");
            StandBefore(pond.transform.position);
            NewWaterPump pump = Place<NewWaterPump>("Objects/Coal/WaterPump/CoalWaterPump", pond.transform.position);
            Give(Coal, 1);
            Give(Barrel, 1);
            ObjectInventory inv = SwitchOnAndFill(pump, Coal, Barrel);
            WaitFor(() => Dropped("Components/Water/Water").Length == 1, 200);
            Assert.Equal(0, inv.GetItemAmountInInputs(Barrel));
            Assert.InRange(inv.activeFuelRemaining, 45f, 55f);
            Input("key Escape");
            PickUp("Components/Water/Water");
            Assert.Equal(1, Held("Components/Water/Water"));

            pond.SetActive(false);
            Frames(40);
            Text error = pump.transform.Find("UCP/Screen/Error").GetComponent<Text>();
            Assert.True(error.enabled);
            Assert.Equal("NO WATER DETECTED", error.text);
            NoExceptions();
        }

        // The switched-on, fuelled vacuum pulls dropped items in the cone ahead of its nozzle (not one behind it) and
        // stores the one that reaches the nozzle; its output port drops it, durability kept, for the player to pick up.
        [Fact]
        public void VacuumPullsItemsAheadOfItsNozzleAndStoresThem()
        {
            const string Steel = "Components/SteelIngot/SteelIngot";
            StartFastWorld();
            Vector3 at = new Vector3(10f, 0f, 10f);
            StandBefore(at);
            NewVacuum vacuum = Place<NewVacuum>("Objects/Vacuum/Vacuum", at);
            Game.StorageUnitFramework.StorageUnitManager units = Game.StorageUnitFramework.StorageUnitManager.Instance;
            units.CreateStorageUnit(Steel, 80f, at + new Vector3(0f, 0.5f, 4f), Quaternion.identity);
            units.CreateStorageUnit(ItemRun.Wood, 80f, at + new Vector3(2f, 0.5f, -2f), Quaternion.identity);
            Rigidbody ahead = Assert.Single(Dropped(Steel)).GetComponent<Rigidbody>();
            Rigidbody behind = Assert.Single(Dropped(ItemRun.Wood)).GetComponent<Rigidbody>();
            Give(Coal, 1);
            Use(vacuum, "UCP/Switch");
            Frames(5);
            Assert.Equal(0f, ahead.velocity.z);

            Open(vacuum);
            CtrlClick(Hotbar(Coal));
            Frames(5);
            Assert.True(ahead.velocity.z < -1f);
            Assert.Equal(0f, behind.velocity.z);
            WaitFor(() => ahead == null, 300);
            WaitFor(() => Dropped(Steel).Length == 1, 300);
            Input("key Escape");
            PickUp(Steel);
            Assert.Equal(1, Held(Steel));
            Assert.Equal(80f, Game.InventoryFramework.Inventory.Instance.itemRectToClass.Values.First(i => i.objectAssetPath == Steel).durability);
            NoExceptions();
        }
    }
}
