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

        private NaturalResource Ore(string name)
        {
            return GameObject.Find("NaturalResources/Ores/" + name).GetComponent<NaturalResource>();
        }

        [Fact]
        public void AutominerDrillsOreFromThePatchBeneathIt()
        {
            StartFastWorld();
            NaturalResource patch = Ore("IronOre_01");
            NaturalResource neighbour = patch.neighbourResources[0];
            int full = patch.amount;
            NewAutominer miner = Place<NewAutominer>(Autominer, patch.transform.position);
            ObjectInventory inv = miner.GetComponent<ObjectInventory>();
            inv.InsertFuel(1);
            Interact(miner, "UCP/Switch");
            WaitFor(() => Amount(inv.pOutputSlots[0]) == 2, 300);
            Assert.Equal("Components/IronOre/IronOre", inv.pOutputSlots[0].storedItem.objectAssetPath);
            // Each cycle takes from the fullest of the patch and its neighbours.
            Assert.Equal(full - 1, patch.amount);
            Assert.Equal(full - 1, neighbour.amount);
            NoExceptions();
        }

        // Away from any deposit a cycle still burns its fuel but yields nothing and says so on the screen.
        [Fact]
        public void AutominerAwayFromOreReportsNoResource()
        {
            StartFastWorld();
            NewAutominer miner = Place<NewAutominer>(Autominer, new Vector3(-10f, 0f, -10f));
            ObjectInventory inv = miner.GetComponent<ObjectInventory>();
            inv.InsertFuel(1);
            Interact(miner, "UCP/Switch");
            Frames(140);
            Assert.Equal(0, Amount(inv.pOutputSlots[0]));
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
            NewPumpjack pump = Place<NewPumpjack>("Objects/Coal/Pumpjack/CoalPumpjack", deposit.transform.position);
            ObjectInventory inv = pump.GetComponent<ObjectInventory>();
            Text error = pump.transform.Find("UCP/Screen/Error").GetComponent<Text>();
            inv.InsertFuel(2);
            inv.InsertItem("Components/EmptyBarrel/EmptyBarrel", 1);
            Interact(pump, "UCP/Switch");
            WaitFor(() => Amount(inv.pOutputSlots[0]) == 1, 200);
            Assert.Equal("Components/Oil/Oil", inv.pOutputSlots[0].storedItem.objectAssetPath);
            Assert.Equal(0, inv.GetItemAmountInInputs("Components/EmptyBarrel/EmptyBarrel"));
            WaitFor(() => error.enabled, 200);
            Assert.Equal("INSERT EMPTY BARREL", error.text);
            Assert.Equal(1, Amount(inv.pOutputSlots[0]));

            deposit.SetActive(false);
            Frames(10);
            Assert.True(error.enabled);
            Assert.Equal("NO OIL DETECTED", error.text);
            NoExceptions();
        }

        // The autodigger digs only where its wheel meets the sandy ground's terrain (its corner at the position), one sand per 30 s dig; on a
        // built floor it reports an error instead.
        [Fact]
        public void AutodiggerDigsSandFromSandyGroundOnly()
        {
            StartFastWorld();
            Time.timeScale = 16f;
            NewAutodigger digger = Place<NewAutodigger>("Objects/Coal/Autodigger/CoalAutodigger", GameObject.Find("NaturalResources/SandyGround").transform.position + new Vector3(5f, 0f, 5f));
            ObjectInventory inv = digger.GetComponent<ObjectInventory>();
            inv.InsertFuel(1);
            Interact(digger, "UCP/Switch");
            WaitFor(() => Amount(inv.pOutputSlots[0]) == 1, 200);
            Assert.Equal("Components/Sand/Sand", inv.pOutputSlots[0].storedItem.objectAssetPath);
            Assert.InRange(inv.activeFuelRemaining, 45f, 55f);

            NewAutodigger onFloor = Place<NewAutodigger>("Objects/Coal/Autodigger/CoalAutodigger", new Vector3(-20f, 0f, -20f));
            ObjectInventory floorInv = onFloor.GetComponent<ObjectInventory>();
            floorInv.InsertFuel(1);
            Interact(onFloor, "UCP/Switch");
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
            NewWaterPump pump = Place<NewWaterPump>("Objects/Coal/WaterPump/CoalWaterPump", pond.transform.position);
            ObjectInventory inv = pump.GetComponent<ObjectInventory>();
            inv.InsertFuel(1);
            inv.InsertItem("Components/EmptyBarrel/EmptyBarrel", 1);
            Interact(pump, "UCP/Switch");
            WaitFor(() => Amount(inv.pOutputSlots[0]) == 1, 200);
            Assert.Equal("Components/Water/Water", inv.pOutputSlots[0].storedItem.objectAssetPath);
            Assert.Equal(0, inv.GetItemAmountInInputs("Components/EmptyBarrel/EmptyBarrel"));
            Assert.InRange(inv.activeFuelRemaining, 45f, 55f);

            pond.SetActive(false);
            Frames(40);
            Text error = pump.transform.Find("UCP/Screen/Error").GetComponent<Text>();
            Assert.True(error.enabled);
            Assert.Equal("NO WATER DETECTED", error.text);
            NoExceptions();
        }

        // The switched-on, fuelled vacuum pulls dropped items in the cone ahead of its nozzle (not one behind it) and
        // stores, durability kept, the one that reaches the nozzle.
        [Fact]
        public void VacuumPullsItemsAheadOfItsNozzleAndStoresThem()
        {
            const string Steel = "Components/SteelIngot/SteelIngot";
            StartFastWorld();
            NewVacuum vacuum = Place<NewVacuum>("Objects/Vacuum/Vacuum", new Vector3(10f, 0f, 10f));
            ObjectInventory inv = vacuum.GetComponent<ObjectInventory>();
            Game.StorageUnitFramework.StorageUnitManager units = Game.StorageUnitFramework.StorageUnitManager.Instance;
            units.CreateStorageUnit(Steel, 80f, new Vector3(10f, 0.5f, 14f), Quaternion.identity);
            units.CreateStorageUnit(Steel, 80f, new Vector3(10f, 0.5f, 7f), Quaternion.identity);
            Game.StorageUnitFramework.StorageUnit[] dropped = Object.FindObjectsOfType<Game.StorageUnitFramework.StorageUnit>();
            Rigidbody ahead = System.Array.Find(dropped, u => u.transform.position.z > 10f).GetComponent<Rigidbody>();
            Rigidbody behind = System.Array.Find(dropped, u => u.transform.position.z < 10f).GetComponent<Rigidbody>();
            Interact(vacuum, "UCP/Switch");
            Frames(5);
            Assert.Equal(0f, ahead.velocity.z);

            inv.InsertFuel(1);
            Frames(5);
            Assert.True(ahead.velocity.z < -1f);
            Assert.Equal(0f, behind.velocity.z);
            ahead.transform.position = vacuum.transform.Find("Rotor/Sucker/CheckOrigin").position;
            WaitFor(() => Amount(inv.pOutputSlots[0]) == 1, 30);
            Assert.Equal(80f, inv.pOutputSlots[0].storedItem.durability);
            Assert.True(ahead == null);
            NoExceptions();
        }
    }
}
