/*
 * Exercises harvesting in a fresh game at noon with vitals drain turned off. The player is set on
 * z = 30 at an x that picks the resource: a tree at 10, ore at 20, a crystal at 30, a bush at 40,
 * a potato at 50, and ground at 45 and at 60 for the shovel. Swings hold the left button for a
 * counted number of frames. Drops are counted as StorageUnit objects by asset path, and hours pass
 * by stretching EngineLoop.FrameDelta for a number of frames. Results are read from resource
 * fields, inventory amounts, Ear's clip names, Log's text and the HUD.
 */
using System.Linq;
using Game.InventoryFramework;
using Game.NaturalResources;
using Game.Player;
using Game.Saving;
using Game.StorageUnitFramework;
using Game.TimeManagement;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Tree = Game.NaturalResources.Tree;

namespace Game.Tests
{
    public class HarvestTests : GameRun
    {
        // The player standing at (x, 1, 30) facing north, 1.5 units from the resource there, holding the given tool if any.
        private static void StandAt(float x, string tool = null)
        {
            // The position is set directly rather than through the teleport command. An identity
            // rotation faces along +z, towards the resource.
            PlayerControl.Instance.transform.position = new Vector3(x, 1f, 30f);
            PlayerControl.Instance.transform.rotation = Quaternion.identity;
            if (tool != null)
            {
                Inventory.Instance.AddItemToInventory(tool, 1, false, true);
            }
            // Forty frames let the new position and any equipped tool take effect before input.
            Frames(40);
        }

        // A new game at noon whose vitals do not drain (a difficulty setting), so the player outlives the days these tests pass.
        private void NewGame()
        {
            StartNewGame();
            // The settings are made only once time runs, that is, when timeScale is above zero.
            WaitFor(() => Time.timeScale > 0f);
            GameManager.Instance.playerVitalityDrainRate_Multiplier = 0f;
            // The time is given as hhmm, as with 2359 below, so 1200 is noon.
            TimeManager.Instance.SetTime(1200);
        }

        private static int Dropped(string assetPath)
        {
            // Each dropped stack is a separate StorageUnit, so this counts drops, not item
            // amounts.
            return Object.FindObjectsOfType<StorageUnit>().Count(u => u.storedObjectAssetPath == assetPath);
        }

        // Holds the left button for the given number of frames.
        private static void Swing(int frames)
        {
            UnityEngine.Input.SetMouseButton(0, true);
            Frames(frames);
            // Releasing after the count ends the swinging. At 44 frames per axe hit and 43 per
            // pickaxe hit, the frame count decides the number of hits.
            UnityEngine.Input.SetMouseButton(0, false);
        }

        // Lets in-game hours pass, one a frame.
        private static void PassHours(int hours)
        {
            EngineLoop.FrameDelta = GameManager.Instance.ingameDayLength * 2.5f;
            Frames(hours);
            // The normal 1/60 s step is restored so that the frames after this run at ordinary
            // speed.
            EngineLoop.FrameDelta = 1f / 60f;
        }

        [Fact]
        public void AnAxeFellsATreeForWoodAndItRegrowsHoursLater()
        {
            using Log log = new Log();
            NewGame();
            StandAt(10f, "Tools/Axe/Axe");
            Tree tree = GameObject.Find("Tree_01").GetComponent<Tree>();
            GameObject model = tree.transform.Find("Model").gameObject;
            Ear ear = new GameObject("Ear").AddComponent<Ear>();

            // A half-size tree takes five axe hits, each with a wood impact sound; the felled trunk turns into two wood pieces.
            Swing(4 * 44);
            // Four hits give 0.8, so each axe hit adds 0.2 and the fifth fells the tree. Rounding
            // to one decimal absorbs float error.
            Assert.Equal((0, 0.8f), (tree.pTimeDead_Hours, Mathf.Round(tree.hitProgress * 10f) / 10f));
            Assert.True(ear.clips.ContainsKey("WoodImpact1") || ear.clips.ContainsKey("WoodImpact2"));
            Swing(44);
            Assert.Equal(1, tree.pTimeDead_Hours);
            // The model hides within 400 frames of felling.
            WaitFor(() => !model.activeSelf, 400);
            Assert.Equal(2, Dropped("Components/Wood/Wood"));

            // It may regrow once dead for 36 hours scaled by its height and the game's regrowth rate, each hour by chance.
            int earliest = (int)(36f * 0.5f / GameManager.Instance.treeRegenRate_Percentage);
            // One hour of death has already counted, so this leaves the tree dead for earliest − 1
            // hours, just short of when it may regrow.
            PassHours(earliest - 1 - tree.pTimeDead_Hours);
            Assert.Equal((earliest - 1, false), (tree.pTimeDead_Hours, model.activeSelf));
            // Forty more hours give the hourly chance room to succeed. Regrowing resets both the
            // dead time and the hit progress.
            PassHours(40);
            Assert.True(model.activeSelf);
            Assert.Equal((0, 0f), (tree.pTimeDead_Hours, tree.hitProgress));
            // No "not found" in the log means every asset and sound the harvest looked up was
            // found.
            Assert.DoesNotContain("not found", log.ToString());
        }

        [Fact]
        public void APickaxeMinesAnOrePatchPieceByPieceAndTheFullestFirst()
        {
            using Log log = new Log();
            NewGame();
            StandAt(20f, "Tools/Pickaxe/Pickaxe");
            NaturalResource near = GameObject.Find("IronOre_01").GetComponent<NaturalResource>();
            NaturalResource far = GameObject.Find("IronOre_02").GetComponent<NaturalResource>();
            Ear ear = new GameObject("Ear").AddComponent<Ear>();

            // Four hits of 25, each with an ore impact sound, give one piece of ore from the hit piece; then the fuller
            // neighbour takes the hits.
            Swing(4 * 43);
            Assert.True(ear.clips.ContainsKey("OreImpact1") || ear.clips.ContainsKey("OreImpact2"));
            Assert.DoesNotContain("not found", log.ToString());
            Assert.Equal(1, Dropped("Components/IronOre/IronOre"));
            // Only the near piece lost a unit; the far one is untouched.
            Assert.Equal((99, 100), (near.amount, far.amount));
            Swing(43);
            // The far piece now holds more (100 against 99), so it takes the fifth hit. The near
            // piece's progress goes back to 0.
            Assert.Equal((0f, 25f), (near.hitProgress, far.hitProgress));

            // The patch sinks as it empties: 0.15 at most, here by one two-hundredth of that.
            Assert.Equal(-0.15f / 200f, near.transform.position.y, 5);
        }

        [Fact]
        public void AnEmptiedOrePatchTakesNoHitsAndRefillsEachDay()
        {
            NewGame();
            StandAt(20f, "Tools/Pickaxe/Pickaxe");
            NaturalResource near = GameObject.Find("IronOre_01").GetComponent<NaturalResource>();
            NaturalResource far = GameObject.Find("IronOre_02").GetComponent<NaturalResource>();
            near.ChangeAmount(-100);
            far.ChangeAmount(-100);
            Swing(43);
            // With both pieces empty, a hit adds no progress and drops nothing.
            Assert.Equal((0f, 0), (near.hitProgress, Dropped("Components/IronOre/IronOre")));

            // A day adds 5% of the maximum to each piece.
            TimeManager.Instance.SetTime(2359);
            // One hour from 23:59 crosses midnight. That adds 5% of each piece's maximum of 100,
            // which is 5.
            PassHours(1);
            Assert.Equal((5, 5), (near.amount, far.amount));
        }

        [Fact]
        public void APickaxeBreaksACrystalForResearchCrystalsForGood()
        {
            NewGame();
            StandAt(30f, "Tools/Pickaxe/Pickaxe");
            CrystalSource crystal = GameObject.Find("Crystal_01").GetComponent<CrystalSource>();
            GameObject model = crystal.transform.Find("Model").gameObject;

            // Twelve hits break it into two to five crystals.
            Swing(11 * 43);
            Assert.True(model.activeSelf);
            Swing(43);
            Assert.False(model.activeSelf);
            Assert.InRange(Dropped("Components/ResearchCrystal/ResearchCrystal"), 2, 5);
            // Forty-eight hours pass and the crystal still does not come back.
            PassHours(48);
            Assert.False(model.activeSelf);
        }

        [Fact]
        public void ABushGivesPlantThreadsOnceAndRegrowsInOneToTwoDays()
        {
            NewGame();
            StandAt(40f);
            HarvestableResource bush = GameObject.Find("Bush_01").GetComponent<HarvestableResource>();
            Input("key E", "key E");
            Assert.True(bush.pIsHarvested);
            // The first harvest gives one to three threads, and the count is kept to compare with
            // the second harvest.
            Assert.InRange(Inventory.Instance.GetAmountOfObject("Components/PlantThreads/PlantThreads"), 1, 3);
            int threads = Inventory.Instance.GetAmountOfObject("Components/PlantThreads/PlantThreads");

            PassHours(23);
            Assert.True(bush.pIsHarvested);
            PassHours(25);
            // The bush is still harvested after 23 hours and has regrown by 48, which is within
            // the one-to-two-day window.
            Assert.False(bush.pIsHarvested);
            Input("key E");
            Assert.True(bush.pIsHarvested);
            Assert.True(Inventory.Instance.GetAmountOfObject("Components/PlantThreads/PlantThreads") > threads);
        }

        [Fact]
        public void APotatoPlantIsDugUpOnce()
        {
            NewGame();
            StandAt(50f);
            Input("key E", "key E");
            // The potato plant is destroyed rather than hidden, so Find returns null, and it stays
            // gone after 48 hours.
            Assert.Null(GameObject.Find("Potato_01"));
            Assert.Equal(2, Inventory.Instance.GetAmountOfObject("Sustenance/RawPotato/RawPotato"));
            PassHours(48);
            Assert.Null(GameObject.Find("Potato_01"));
        }

        [Fact]
        public void AShovelDigsSandOnlyFromSandyGround()
        {
            NewGame();
            StandAt(45f, "Tools/Shovel/Shovel");
            Swing(130);
            // At x = 45 the ground is not sandy, so 130 frames of digging give nothing. At x = 60
            // the same swing gives one sand.
            Assert.Equal(0, Dropped("Components/Sand/Sand"));
            StandAt(60f);
            Swing(130);
            Assert.Equal(1, Dropped("Components/Sand/Sand"));
        }

        [Fact]
        public void APunchDoesHalfAnAxeHitToATreeAndMinesOre()
        {
            NewGame();
            StandAt(10f);
            Input("mouse 0", "wait 40");
            // One punch adds 0.1 to the tree, half the 0.2 of an axe hit.
            Assert.Equal(0.1f, GameObject.Find("Tree_01").GetComponent<Tree>().hitProgress, 4);
            // The hover shows the punch's progress: the radial indicator fills, an ore patch names its amount.
            Game.UI.HUDSystem hud = Game.UI.HUDSystem.Instance;
            Assert.True(hud.pRadialIndicator.enabled);
            Assert.Equal(0.1f, hud.pRadialIndicator.fillAmount, 4);
            StandAt(20f);
            Input("mouse 0", "wait 40");
            // On ore a punch adds 12.5, half the pickaxe's 25.
            Assert.Equal(12.5f, GameObject.Find("IronOre_01").GetComponent<NaturalResource>().hitProgress);
            Assert.Equal("Iron Ore (200 / 200)", hud.pActionText.text);
            // The fill is the progress as a fraction: 12.5/100 gives 0.125 on ore, while a tree's
            // 0.1 is used as it is.
            Assert.Equal(0.125f, hud.pRadialIndicator.fillAmount, 4);
        }

        [Fact]
        public void HarvestedAndMinedResourcesKeepTheirStateThroughSaveAndLoad()
        {
            NewGame();
            StandAt(20f, "Tools/Pickaxe/Pickaxe");
            // Five hits mine one unit from the near piece and put 25 on the far one, the state
            // checked after loading.
            Swing(5 * 43);
            Input("key Alpha2");
            StandAt(40f);
            Input("key E");
            Input("key Escape", "wait 2", "click saveAndQuitButton");
            // Loading waits until the menu is back and saving has finished, then 90 more frames
            // pass before the list is opened.
            WaitFor(() => SceneManager.GetActiveScene().name == "Menu" && !SaveManager.Instance.isSaving, 600);
            Input("wait 90");
            LoadFromList();
            WaitFor(() => Time.timeScale > 0f);

            NaturalResource near = GameObject.Find("IronOre_01").GetComponent<NaturalResource>();
            NaturalResource far = GameObject.Find("IronOre_02").GetComponent<NaturalResource>();
            HarvestableResource bush = GameObject.Find("Bush_01").GetComponent<HarvestableResource>();
            Assert.Equal((99, 100, 25f), (near.amount, far.amount, far.hitProgress));
            Assert.True(bush.pIsHarvested);
            Assert.False(bush.transform.Find("Model").gameObject.activeSelf);

            // Its regrowth goes on counting after the load.
            GameManager.Instance.playerVitalityDrainRate_Multiplier = 0f;
            PassHours(48);
            // The bush, harvested before saving, regrows within 48 hours after the load.
            Assert.False(bush.pIsHarvested);
        }
    }
}
