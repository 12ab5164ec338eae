/*
 * Drives research through the game's own input. Each test starts a new game with a station placed,
 * chooses a research on the station's screen, feeds science tokens from the inventory into its
 * tubes, and checks the research manager's active group, token counts and progress. Station must
 * come first, and Face and Choose then move the player so the interact key reaches the screen or a
 * tube. All tests read shared ResearchManager.Instance state through Manager, and the last one
 * saves to the menu and loads back.
 */
using Game.InventoryFramework;
using Game.ObjectScripts;
using Game.Player;
using Game.Research;
using Game.Saving;
using Game.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class ResearchTests : GameRun
    {
        /// <summary>
        /// Resource paths used both to add tokens to the inventory and to count them there.
        /// </summary>
        private const string Blue = "Components/ScienceToken/ScienceToken_Blue";
        private const string Orange = "Components/ScienceToken/ScienceToken_Orange";

        private static ResearchManager Manager
        {
            get { return ResearchManager.Instance; }
        }

        // A new game with a research station placed at (70, 0, 61), the player facing its screen.
        private ResearchStation Station()
        {
            StartNewGame();
            // Waits until time runs, so placing and input happen in an unpaused world.
            WaitFor(() => Time.timeScale > 0f);
            ResearchStation station = Place<ResearchStation>("Objects/ResearchStation/ResearchStation", new Vector3(70f, 0f, 61f));
            Face(0f);
            return station;
        }

        // Stands the player in front of the station, facing the screen (0) or a tube (blue -0.6, orange 0.6).
        private static void Face(float x)
        {
            PlayerControl.Instance.transform.position = new Vector3(70f + x, 1f, 59.5f);
            // Identity rotation faces +z, from z 59.5 toward the station at z 61.
            PlayerControl.Instance.transform.rotation = Quaternion.identity;
            Frames(2);
        }

        // Opens the station's screen with the interact key and picks a research.
        private static void Choose(string box)
        {
            Face(0f);
            // The interface stays open after the click, so callers follow with Escape or with
            // further clicks on it.
            Input("key E", "click " + box);
        }

        [Fact]
        public void ScienceAtAStationResearchesATechnology()
        {
            Text title = Station().transform.Find("ScreenUI/Title").GetComponent<Text>();
            Input("key E");
            Assert.True(ResearchInterface.Instance.isOpen);
            // Escape closes the interface, and the chosen research stays active.
            Input("click Research_IntermediateMachines", "key Escape");
            Assert.False(ResearchInterface.Instance.isOpen);
            Assert.Equal("Intermediate Machines", Manager.pActiveResearchGroup.groupName);
            Assert.Equal("Researching intermediate machines...", title.text);

            Inventory.Instance.AddItemToInventory(Blue, 10, false);
            Face(-0.6f);
            // At 0.25 s per frame, each press plus a nine-frame wait spans ten frames, or 2.5 s,
            // so each press comes after the last token is taken and all ten are deposited.
            EngineLoop.FrameDelta = 0.25f;
            for (int i = 0; i < 10; i++)
            {
                Input("key E", "wait 9");
            }
            Assert.Equal(10, Manager.pBlueAmount);
            Assert.Equal(0, Inventory.Instance.GetAmountOfObject(Blue));

            // Ten tokens give 150 s of processing.
            EngineLoop.FrameDelta = 1f;
            // At 1 s per frame, 170 frames cover the 150 s of processing with room to spare.
            WaitFor(() => Manager.pActiveResearchGroup == null, 170);
            Assert.True(Manager.GetResearchGroup("Intermediate Machines").isUnlocked);
            Assert.Equal("No active research", title.text);
        }

        [Fact]
        public void AResearchNeedsItsPrerequisitesAndAConfirmedSwitch()
        {
            Station();
            Choose("Research_PowerControl");
            // Power Control's prerequisites are unmet, so choosing it leaves nothing active.
            Assert.Null(Manager.pActiveResearchGroup);

            // Intermediate Machines becomes active, and clicking a second research then asks for
            // confirmation instead of switching.
            Input("click Research_IntermediateMachines", "click Research_IntermediateWeapons");
            Assert.True(GameObject.Find("ResearchConfirmButton") != null);
            // Nevermind keeps the current research and removes the confirm button.
            Input("click ResearchNevermindButton");
            Assert.Equal("Intermediate Machines", Manager.pActiveResearchGroup.groupName);
            Assert.Null(GameObject.Find("ResearchConfirmButton"));

            Input("click Research_IntermediateWeapons", "click ResearchConfirmButton");
            Assert.Equal("Intermediate Weapons", Manager.pActiveResearchGroup.groupName);
        }

        [Fact]
        public void ATubeTakesOnlyScienceTheResearchStillNeedsOneAtATime()
        {
            Station();
            Choose("Research_SteelBuildingMaterials");
            Input("key Escape");

            // Nothing held: the blue tube takes nothing; orange is not needed, so an orange token stays held.
            Face(-0.6f);
            Input("key E");
            Inventory.Instance.AddItemToInventory(Orange, 1, false);
            Face(0.6f);
            Input("key E");
            Assert.Equal((0, 0, 1), (Manager.pBlueAmount, Manager.pOrangeAmount, Inventory.Instance.GetAmountOfObject(Orange)));

            // Two blue tokens: the second press comes while the arm is still busy with the first.
            Inventory.Instance.AddItemToInventory(Blue, 2, false);
            Face(-0.6f);
            // The second press, ten frames later, is refused: one token is deposited and one is
            // still held.
            Input("key E", "wait 10", "key E");
            Assert.Equal((1, 1), (Manager.pBlueAmount, Inventory.Instance.GetAmountOfObject(Blue)));
            // After 130 frames the arm is free, and the next press deposits the second token.
            Frames(130);
            Input("key E");
            Assert.Equal((2, 0), (Manager.pBlueAmount, Inventory.Instance.GetAmountOfObject(Blue)));
        }

        [Fact]
        public void RemovingABusyStationCreditsItsUnprocessedScience()
        {
            ResearchStation station = Station();
            Choose("Research_SteelBuildingMaterials");
            Input("key Escape");
            Inventory.Instance.AddItemToInventory(Blue, 1, false);
            Face(-0.6f);
            Input("key E", "wait 60");
            // Sixty frames process only a small share: between 0.5 % and 1 % of the research.
            Assert.InRange(Manager.GetNormalizedResearchProgress(), 0.005f, 0.01f);

            // One token is 15 s of the 150 s the research needs, whether processed or credited on removal.
            station.DestroyObject();
            Frames(2);
            // 15 s / 150 s gives 0.1, and removal also drops the station from the manager's list.
            Assert.Equal(0.1f, Manager.GetNormalizedResearchProgress(), 3);
            Assert.Empty(Manager.researchStations);
        }

        [Fact]
        public void AResearchUnderWayResumesAfterSaveAndLoad()
        {
            Station();
            Choose("Research_SteelBuildingMaterials");
            Input("key Escape");
            Inventory.Instance.AddItemToInventory(Blue, 2, false);
            Face(-0.6f);
            // The 130-frame gap lets the tube accept the second token, and ten more frames start
            // processing before saving.
            Input("key E", "wait 130", "key E", "wait 10");
            Input("key Escape", "wait 2", "click saveAndQuitButton");
            WaitFor(() => SceneManager.GetActiveScene().name == "Menu" && !SaveManager.Instance.isSaving, 600);
            // Waits after the menu appears, then loads the world from the menu's save list.
            Input("wait 90");
            LoadFromList();
            WaitFor(() => Time.timeScale > 0f);

            // Both the research group and the deposited token count survive loading.
            Assert.Equal(("Steel Building Materials", 2), (Manager.pActiveResearchGroup.groupName, Manager.pBlueAmount));
            Assert.Single(Manager.researchStations);
            float progress = Manager.GetNormalizedResearchProgress();
            Assert.InRange(progress, 0.01f, 0.2f);

            // The reloaded station goes on processing the science it was given.
            Frames(120);
            // Rising progress shows the reloaded station still processes its science.
            Assert.True(Manager.GetNormalizedResearchProgress() > progress);
        }
    }
}
