using Game.BotFramework;
using Game.Equipping;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Player;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // A new world with the player standing in it, and the game's own ways of putting things before him.
    public abstract class CombatRun : GameRun
    {
        protected CombatRun()
        {
            StartNewGame("Combat");
            Frames(5);
        }

        protected static Vector3 Ahead(float distance)
        {
            Transform cam = PlayerCamera.Instance.transform;
            return cam.position + cam.forward * distance;
        }

        // As a factory sends one out: the robots manager makes it with the world's factory as its owner.
        protected static Robot SpawnRobot(Vector3 position)
        {
            Factory factory = Object.FindObjectOfType<Factory>();
            Robot robot = RobotsManager.Instance.CreateRobot(position, Quaternion.identity, factory, 0f, 0f, Robot.Behaviour.Investigating);
            Frames(2);
            return robot;
        }

        // Puts the item in the first free hotbar slot and selects that slot with its key (the selected slot takes a
        // new item in hand at once), then waits out the equip animation.
        protected static void Equip(string assetPath, int amount = 1, float durability = 100f)
        {
            int slot = Inventory.Instance.GetFirstFreeHotbarIndex();
            Inventory.Instance.AddItemToInventory(assetPath, amount, false, true, durability);
            Input("key Alpha" + (slot + 1), "wait 60");
            Assert.Equal(assetPath, Inventory.Instance.equippedItem.objectAssetPath);
        }

        protected static void Click(int times)
        {
            for (int i = 0; i < times; i++)
            {
                Input("mouse 0");
            }
        }
    }

    public class ToolTests : CombatRun
    {
        [Fact]
        public void RepairToolHealsTheObjectInSight()
        {
            PlaceableObject bomb = Place<PlaceableObject>("Objects/EMPBomb/EMPBomb", Aiming.Ground(1.5f));
            bomb.ChangeHealth(-30f);
            Equip("Tools/RepairTool/RepairTool");
            Aiming.At(bomb.transform.position + Vector3.up * 0.3f);

            // Twenty frames with the button held, at 50 health a second.
            Click(20);

            Assert.Equal(20f + 20f * 50f / 60f, bomb.currentHealth, 2);
            Assert.Equal("EMP Bomb", GameObject.Find("ObjectName").GetComponent<UnityEngine.UI.Text>().text);
        }

        [Fact]
        public void BatSwingsHurtARobotAndAHeavySwingCostsStamina()
        {
            using Log log = new Log();
            Robot robot = SpawnRobot(Ahead(1.5f));
            Equip("Tools/BaseballBat/BaseballBat");
            Aiming.At(robot.transform.position);
            Ear ear = new GameObject("Ear").AddComponent<Ear>();

            Click(1);
            Frames(30);
            Assert.Equal(100f - 12.5f, robot.pCurrentHealth);
            Assert.True(ear.clips.ContainsKey("BatImpact1") || ear.clips.ContainsKey("BatImpact2"));
            Assert.DoesNotContain("not found", log.ToString());
            Assert.InRange(robot.aggressionDelta, 95f, 100f);
            Assert.NotNull(robot.pTargetPlayer);

            PlayerHealth.Instance.currentStamina = 100f;
            Input("mouse 1", "wait 40");
            Assert.Equal(100f - 12.5f - 25f, robot.pCurrentHealth);
            Assert.True(PlayerHealth.Instance.currentStamina < 81f);

            // Too little stamina: the heavy swing does not start at all.
            PlayerHealth.Instance.currentStamina = 10f;
            Input("mouse 1", "wait 40");
            Assert.Equal(100f - 12.5f - 25f, robot.pCurrentHealth);
        }

        [Fact]
        public void ElectricBatHitsHarderUntilItsChargeRunsOut()
        {
            Robot robot = SpawnRobot(Ahead(1.5f));
            Equip("Tools/ElectricBaseballBat/ElectricBaseballBat", 1, 1f);
            Aiming.At(robot.transform.position);

            Click(1);
            Frames(30);
            Assert.Equal(100f - 25f, robot.pCurrentHealth);
            Assert.Equal(0f, Inventory.Instance.equippedItem.durability);

            Click(1);
            Frames(30);
            Assert.Equal(100f - 25f - 12.5f, robot.pCurrentHealth);
        }

        [Fact]
        public void CoolantShotRestoresCoolantAndUsesOneShot()
        {
            PlayerHealth.Instance.ChangeCoolant(-50f);
            float before = PlayerHealth.Instance.pCurrentCoolant;
            Equip("Sustenance/CoolantShot/CoolantShot", 2);

            Click(1);
            Frames(230);

            Assert.InRange(PlayerHealth.Instance.pCurrentCoolant, before + 38f, before + 40f);
            Assert.Equal(1, Inventory.Instance.equippedItem.amount);
        }

        [Fact]
        public void NailGunShotHitsARobotAndAnEmptyGunReloadsWithScrews()
        {
            // The nail leaves the barrel below and right of the view: aimed above and left of the robot's neck, it strikes
            // where head and body meet, and hits once.
            Robot robot = SpawnRobot(Aiming.Ground(2f) + Vector3.up);
            Equip("Tools/NailGun/NailGun", 1, 20f);
            Aiming.At(robot.transform.position + new Vector3(-0.22f, 0.55f, 0f));

            Click(1);
            Frames(5);
            Assert.Equal(90f, robot.pCurrentHealth);
            Assert.Equal(10f, Inventory.Instance.equippedItem.durability);

            Frames(20);
            Aiming.At(robot.transform.position);
            Click(1);
            Frames(20);
            Assert.Equal(0f, Inventory.Instance.equippedItem.durability);
            // Empty: a click only pulls the trigger.
            Click(1);
            Frames(20);
            Assert.Equal(80f, robot.pCurrentHealth);

            Inventory.Instance.AddItemToInventory("Components/Screws/Screws", 2, false);
            Input("key R");
            Frames(160);
            Assert.Equal(100f, Inventory.Instance.equippedItem.durability);
            Assert.Equal(1, Inventory.Instance.GetAmountOfObject("Components/Screws/Screws"));
        }

        [Fact]
        public void ThrownKnifeHitsARobotAndLeavesTheRestOfTheStackEquipped()
        {
            // A robot some metres off comes for the player, who throws at it.
            Equip("Tools/ThrowingKnife/ThrowingKnife", 3);
            Robot robot = SpawnRobot(Aiming.Ground(6f) + Vector3.up);
            Aiming.At(robot.transform.position);

            Click(1);
            WaitFor(() => robot.pCurrentHealth < 100f, 120);

            Assert.Equal(50f, robot.pCurrentHealth);
            Assert.Equal(2, Inventory.Instance.equippedItem.amount);
            Assert.NotNull(PlayerControl.Instance.pWristContainer.GetComponentInChildren<ThrowingKnife>());
        }

        [Fact]
        public void EmpGrenadeStunsOnlyTheRobotsNearWhereItGoesOff()
        {
            // One robot has come up to the player, another is still far off; the grenade is thrown down just ahead, by the near one.
            Robot near = SpawnRobot(Ahead(4f));
            Robot far = SpawnRobot(Aiming.Ground(40f) + Vector3.up);
            Equip("Tools/EMPGrenade/EMPGrenade", 2);
            Aiming.At(Aiming.Ground(1f));

            Click(1);
            Frames(60);
            Assert.Equal(1, Inventory.Instance.equippedItem.amount);
            Assert.False(near.pRMotion.paralysed);

            // The fuse burns for three and a half seconds.
            Frames(200);
            Assert.True(near.pRMotion.paralysed);
            Assert.False(far.pRMotion.paralysed);
        }

        [Fact]
        public void FlashlightClicksOnAndOff()
        {
            Equip("Tools/Flashlight/Flashlight");
            Light beam = PlayerControl.Instance.pWristContainer.GetComponentInChildren<Flashlight>().transform.Find("Beam").GetComponent<Light>();
            Ear ear = new GameObject("Ear").AddComponent<Ear>();

            Click(1);
            Assert.True(beam.enabled);
            Assert.True(ear.clips.ContainsKey("FlashlightClick"));
            Input("mouse 1");
            Assert.False(beam.enabled);
        }

        [Fact]
        public void JerryCanHeldOnAFuelTankFillsItAndLettingGoEarlyPoursNothing()
        {
            PlaceableObject burner = Place<PlaceableObject>("Objects/NewIncinerator/NewIncinerator", Aiming.Ground(3f));
            Game.Manufacturing.NewFuelTank tank = burner.GetComponentInChildren<Game.Manufacturing.NewFuelTank>();
            Equip("Tools/JerryCan/JerryCan", 2);
            Aiming.At(tank.transform.position);
            Ear ear = new GameObject("Ear").AddComponent<Ear>();

            // Let go of E half way through the pour: the tank stays empty and no can is used.
            Input("wait 2", "hold E 40", "wait 20");
            Assert.Equal(0f, tank.pCurrentFill);
            Assert.Equal(2, Inventory.Instance.GetAmountOfObject("Tools/JerryCan/JerryCan"));

            // Held through the whole pour (heard), one can fills the tank.
            Input("hold E 100", "wait 20");
            Assert.True(ear.clips.ContainsKey("JerryCanPour"));
            Assert.Equal(Game.Manufacturing.NewFuelTank.maxFill, tank.pCurrentFill);
            Assert.Equal(1, Inventory.Instance.GetAmountOfObject("Tools/JerryCan/JerryCan"));
        }

        [Fact]
        public void LiquidExtractorHeldOnAnOilSourceFillsAnEmptyBarrelWithOil()
        {
            GameObject source = new GameObject("OilPool");
            source.layer = LayerMask.NameToLayer("OilSource");
            source.AddComponent<BoxCollider>();
            source.transform.position = Ahead(2f);
            Inventory.Instance.AddItemToInventory("Components/EmptyBarrel/EmptyBarrel", 1, false);
            Equip("Tools/LiquidExtractor/LiquidExtractor");

            // Let go before the pump is done: nothing is filled.
            Input("hold Mouse0 60", "wait 5");
            Assert.Equal(1, Inventory.Instance.GetAmountOfObject("Components/EmptyBarrel/EmptyBarrel"));

            // Held through the 0.4 s start and 5 s pump, then released: the barrel is filled while the arms hand it over.
            Input("hold Mouse0 340", "wait 160");
            Assert.Equal(0, Inventory.Instance.GetAmountOfObject("Components/EmptyBarrel/EmptyBarrel"));
            Assert.Equal(1, Inventory.Instance.GetAmountOfObject("Components/Oil/Oil"));
        }
    }
}
