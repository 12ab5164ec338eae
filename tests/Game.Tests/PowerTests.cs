using Game.EntityFramework;
using Game.InventoryFramework;
using Game.ObjectScripts;
using Game.Power;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class PowerTests : GameRun
    {
        private const string Wire = "Components/CopperWire/CopperWire";

        [Fact]
        public void PowerLineFromASolarPanelChargesAPowerBankUntilItSnaps()
        {
            StartNewGame();
            Frames(10);
            SolarPanel solar = Place<SolarPanel>("Objects/SolarPanel/SolarPanel", Aiming.Ground(3.5f, -2.5f));
            PowerBank bank = Place<PowerBank>("Objects/PowerBank/PowerBank", Aiming.Ground(3f, 1f));
            Inventory.Instance.AddItemToInventory(Wire, 2, false);
            Frames(2);
            PowerObject sun = solar.GetComponent<PowerObject>();
            PowerObject store = bank.GetComponent<PowerObject>();
            Assert.Equal(25f, sun.pProduction);
            Assert.Equal(0f, store.pProvidedConsumption);

            // Interact with the panel's node, then click the bank's node: one wire becomes a line between them.
            Aiming.At(solar.pPowerNodes[0].transform.position);
            Input("wait 2", "key E", "wait 2");
            Assert.True(PowerManager.Instance.creatingPowerLine);
            Aiming.At(bank.pPowerNodes[0].transform.position);
            Input("wait 2", "mouse 0", "wait 2");
            Assert.False(PowerManager.Instance.creatingPowerLine);
            PowerLine line = Assert.Single(PowerManager.Instance.powerLines);
            Assert.Same(bank.pPowerNodes[0], line.GetOtherNode(solar.pPowerNodes[0]));
            Assert.Equal(1, Inventory.Instance.GetAmountOfObject(Wire));

            // The bank, a low-priority dynamic consumer, takes the panel's whole output and stores it minute by minute.
            Assert.Same(sun.network, store.network);
            Assert.Equal(25f, store.pProvidedConsumption);
            WaitFor(() => ((Game.Programming.MVariable_Number)bank.variables[0]).GetValue() > 0d, 3600);

            // Carried 60 m away, the bank pulls the line apart: the wire drops and the bank is cut off.
            bank.transform.position += new Vector3(60f, 0f, 0f);
            Frames(3);
            Assert.Empty(PowerManager.Instance.powerLines);
            Assert.Empty(solar.pPowerNodes[0].powerLines);
            Assert.Equal(0f, store.pProvidedConsumption);
        }

        [Fact]
        public void NodesLinkOnlyOnceAndARemovedLineGivesItsWireBack()
        {
            StartNewGame();
            Frames(10);
            SolarPanel solar = Place<SolarPanel>("Objects/SolarPanel/SolarPanel", Aiming.Ground(3.5f, -2.5f));
            PowerBank bank = Place<PowerBank>("Objects/PowerBank/PowerBank", Aiming.Ground(3f, 1f));
            Frames(2);
            PowerNode sunNode = solar.pPowerNodes[0];
            PowerNode bankNode = bank.pPowerNodes[0];
            PowerObject store = bank.GetComponent<PowerObject>();
            Assert.False(PowerManager.Instance.CanNodesBeLinked(sunNode, sunNode));
            Assert.True(PowerManager.Instance.CanNodesBeLinked(sunNode, bankNode));

            // A saved line is made the way loading a world makes it; a second line between the same nodes is refused.
            PowerManager.Instance.pPhotonView.RPC("CreatePowerLine_Networked", Photon.Pun.RpcTarget.All, solar.pView.ViewID, 0, bank.pView.ViewID, 0, System.Guid.NewGuid().ToString());
            Frames(2);
            PowerLine line = Assert.Single(PowerManager.Instance.powerLines);
            Assert.False(PowerManager.Instance.CanNodesBeLinked(bankNode, sunNode));
            Assert.Equal(25f, store.pProvidedConsumption);

            // Holding right click on the line takes it down: the bank loses its power and the wire comes back.
            Transform segment = line.transform.GetChild(PowerManager.minSegmentCount / 2);
            Aiming.At(segment.position);
            Input("wait 2", "hold Mouse1 40", "wait 2");
            Assert.Empty(PowerManager.Instance.powerLines);
            Assert.Empty(bankNode.powerLines);
            Assert.Equal(0f, store.pProvidedConsumption);
            Assert.Equal(1, Inventory.Instance.GetAmountOfObject(Wire));
        }

        // Right click held on one of two panels' lines leaves 25 for the 40 furnace: it gets none, not its old 40, and has no power.
        [Fact]
        public void StaticConsumerLeftShortByARemovedLineGetsNoPower()
        {
            StartNewGame();
            Frames(10);
            SolarPanel left = Place<SolarPanel>("Objects/SolarPanel/SolarPanel", Aiming.Ground(3.5f, -2.5f));
            SolarPanel right = Place<SolarPanel>("Objects/SolarPanel/SolarPanel", Aiming.Ground(3.5f, 2.5f));
            NewFurnace furnace = Place<NewFurnace>("Objects/Electric/Furnace/ElectricFurnace", Aiming.Ground(3f));
            Frames(2);
            foreach (SolarPanel panel in new[] { left, right })
            {
                PowerManager.Instance.pPhotonView.RPC("CreatePowerLine_Networked", Photon.Pun.RpcTarget.All, panel.pView.ViewID, 0, furnace.pView.ViewID, 0, System.Guid.NewGuid().ToString());
            }
            Game.Programming.MVariable_Conditional hasPower = (Game.Programming.MVariable_Conditional)furnace.variables[2];
            ((Game.Programming.MVariable_Conditional)furnace.variables[0]).SetValue(true, false);
            Frames(2);
            PowerObject heater = furnace.GetComponent<PowerObject>();
            Assert.Equal(40f, heater.pProvidedConsumption);
            Assert.True(hasPower.GetValue());

            Aiming.At(right.pPowerNodes[0].powerLines[0].transform.GetChild(PowerManager.minSegmentCount / 2).position);
            Input("wait 2", "hold Mouse1 40", "wait 2");
            Assert.Single(PowerManager.Instance.powerLines);
            Assert.Equal(0f, heater.pProvidedConsumption);
            Assert.False(hasPower.GetValue());
        }

        [Fact]
        public void CoalGeneratorPowersItsNetworkOnlyWhileSwitchedOnAndFuelled()
        {
            StartNewGame();
            Frames(10);
            Generator generator = Place<Generator>("Objects/CoalGenerator/CoalGenerator", Aiming.Ground(6f, -3f));
            PowerBank bank = Place<PowerBank>("Objects/PowerBank/PowerBank", Aiming.Ground(6f, 3f));
            Frames(2);
            PowerManager.Instance.pPhotonView.RPC("CreatePowerLine_Networked", Photon.Pun.RpcTarget.All, generator.pView.ViewID, 0, bank.pView.ViewID, 0, System.Guid.NewGuid().ToString());
            PowerObject store = bank.GetComponent<PowerObject>();
            Game.Programming.MVariable_Conditional isOn = (Game.Programming.MVariable_Conditional)generator.variables[0];

            // Switched on (as a switch or program sets it) but with an empty hopper it gives nothing.
            isOn.SetValue(true, false);
            Frames(2);
            Assert.Equal(0f, store.pProvidedConsumption);

            // Coal in the hopper starts it; switched off it stops.
            generator.GetComponentInChildren<Game.Manufacturing.CoalHopper_Independent>().InsertFuel(1);
            Frames(2);
            Assert.Equal(50f, store.pProvidedConsumption);
            isOn.SetValue(false, false);
            Frames(2);
            Assert.Equal(0f, store.pProvidedConsumption);
        }

        // E held on the hopper of a generator one short of its 50 coal puts in one and keeps the rest in the hotbar.
        [Fact]
        public void CoalHopperHeldWhenFullKeepsThePlayersCoal()
        {
            StartNewGame();
            Frames(10);
            Generator generator = Place<Generator>("Objects/CoalGenerator/CoalGenerator", Aiming.Ground(3f, -3f));
            Game.Manufacturing.CoalHopper_Independent hopper = generator.GetComponentInChildren<Game.Manufacturing.CoalHopper_Independent>();
            hopper.InsertFuel(49);
            Inventory.Instance.AddItemToInventory("Components/Coal/Coal", 5, false, true);
            Frames(2);

            // Set to the left, the hopper faces the player. Held over a second, E offers it coal every 0.2 s after the first.
            Aiming.At(hopper.transform.position);
            Input("wait 2", "hold E 70", "wait 2");
            Assert.Equal(50, hopper.GetFuelItemCount());
            Assert.Equal(4, Inventory.Instance.GetAmountOfObject("Components/Coal/Coal"));
        }

        [Fact]
        public void PowerPortTakesABatteryFromTheInventoryAndEngagesItUntilDrained()
        {
            StartNewGame();
            Frames(10);
            PlaceableObject host = Place<PlaceableObject>("Objects/PowerPort/PowerPort", Aiming.Ground(2.5f));
            PowerPort port = host.GetComponentInChildren<PowerPort>();
            Inventory.Instance.AddItemToInventory("Components/Battery/Battery", 1, false);
            Frames(2);

            // Pressing E on the port moves the battery from the inventory into the first slot.
            Aiming.At(port.transform.position);
            Input("wait 2", "key E", "wait 2");
            Assert.Equal(0, Inventory.Instance.GetAmountOfObject("Components/Battery/Battery"));
            Assert.Equal(new[] { 0 }, port.occupiedSlots);

            // Switched on it engages that battery at full charge; drained to nothing the slot is empty again.
            port.SetIsOn(true, false);
            Assert.Equal(0, port.pEngagedSlotIndex);
            Assert.Equal(100f, port.pCurrentCharge);
            port.Drain(100f);
            Assert.Equal(-1, port.pEngagedSlotIndex);
            Assert.Empty(port.occupiedSlots);
        }
    }
}
