/*
 * Drives the game end to end through its save system: each test starts a named world, changes its
 * state, saves through the pause menu or Save & Quit, then loads it back from the Load Game list,
 * a launch argument or a direct load, and checks what came back. The helpers are meant to be
 * called in order: Pause opens the menu that holds both save buttons, SaveFromPauseMenu saves and
 * leaves the menu open, and SaveAndQuit ends on the main menu scene, where the Load Game list is
 * clicked. Each world's files live under GameSaves in the data path, and several tests read or
 * rewrite them directly (saveinfo.txt JSON, player, object, weld and scout-point folders) to check
 * what was written independently of loading.
 */
using System;
using System.IO;
using Game.BotFramework;
using Game.Building;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Manufacturing;
using Game.ObjectScripts;
using Game.Player;
using Game.StorageUnitFramework;
using Game.Saving;
using Game.TimeManagement;
using Game.UI;
using Game.Welding;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The unqualified helpers used throughout (StartNewGame, Input, WaitFor, Frames, Place,
    /// Teleport, LoadFromList, LoadMenu, dataPath) come from the GameRun base class.
    /// </summary>
    public class SaveTests : GameRun
    {
        public SaveTests()
        {
            // xUnit builds a new instance for every test, so Unity's random generator is seeded
            // with the same value before each one, and random choices in the game repeat from run
            // to run.
            UnityEngine.Random.InitState(5);
        }

        /// <summary>
        /// The folder name is the world name as typed, spaces included, so "Saved World" maps to
        /// GameSaves/Saved World under the data path.
        /// </summary>
        private string SaveFolder(string name) => Path.Combine(dataPath, "GameSaves", name);

        // Once the world has finished loading, Escape opens the pause menu.
        private static void Pause()
        {
            // Escape is only sent once the load is over and the loading screen has no pending
            // operation; the assert right after it fails at this point if the key did not pause
            // the game.
            WaitFor(() => !SaveManager.Instance.isLoading && LoadingScreen.Instance.operation == null);
            Input("key Escape", "wait 2");
            Assert.True(PauseMenu.Instance.pIsPaused);
        }

        private static void SaveFromPauseMenu()
        {
            // The click gets 5 frames to start the save, then the wait needs both saveCompleted
            // and a cleared isSaving flag, up to 300 frames.
            Input("click saveButton", "wait 5");
            WaitFor(() => SaveManager.Instance.saveCompleted && !SaveManager.Instance.isSaving, 300);
        }

        // Pause menu (already open) → Save & Quit, until the main menu is back.
        private static void SaveAndQuit()
        {
            Input("click saveAndQuitButton");
            // The Menu scene can become active while files are still being written, so isSaving
            // has to be false as well before the test goes on.
            WaitFor(() => SceneManager.GetActiveScene().name == "Menu" && !SaveManager.Instance.isSaving, 600);
            // Gives the main menu 90 more frames before the caller clicks its buttons or reads
            // files.
            Frames(90);
        }

        [Fact]
        public void SaveAndQuitThenLoadFromListRestoresPlayerAndTime()
        {
            StartNewGame("Saved World");
            // At 23:59 with 200 frames of play the clock passes midnight, so elapsedDays reads 1;
            // the list later labels the save one higher, 1 giving "Day 2".
            TimeManager.Instance.SetTime(2359);
            Input("hold W 40", "wait 200");
            Pause();
            Assert.Equal(1, TimeManager.Instance.elapsedDays);
            Vector3 position = PlayerControl.Instance.transform.position;
            int time = TimeManager.Instance.time;
            float sinceCreated = TimeManager.Instance.timeSinceSaveCreated;
            SaveAndQuit();
            // Back on the menu, the cursor must be unlocked and no loading operation left behind.
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.Null(LoadingScreen.Instance.operation);

            // Reading the JSON straight from saveinfo.txt checks what Save & Quit wrote, apart
            // from what loading later restores.
            GameSave info = JsonUtility.FromJson<GameSave>(File.ReadAllText(Path.Combine(SaveFolder("Saved World"), "saveinfo.txt")));
            Assert.Equal(time, info.timeOfDay);
            // Time since creation is a float, so it is compared to 2 decimal places.
            Assert.Equal(sinceCreated, info.timeSinceGameCreated, 2);
            Assert.Equal(1, info.elapsedDays);
            Assert.Equal(1, info.daysSurvived);
            Assert.True(File.Exists(Path.Combine(SaveFolder("Saved World"), "Players", "Player", "PlayerSave.txt")));

            Input("click LoadGameButton", "wait 30");
            Assert.Equal("Day 2", Entry("Saved World").Find("Day").GetComponent<Text>().text);
            // With a single save in the list, the bare "SaveEntry(Clone)" name selects that one
            // entry.
            Input("click SaveEntry(Clone)");
            WaitFor(() => PlayerControl.InstanceExists && SaveManager.Instance.gameLoaded && !SaveManager.Instance.isLoading);
            Assert.Equal("Saved World", Path.GetFileName(SaveManager.Instance.pSavePath));
            Assert.True(Vector3.Distance(position, PlayerControl.Instance.transform.position) < 0.01f);
            // The clock may tick on by a minute during the load, so the time may be one higher;
            // time since creation is allowed 5 s of drift.
            Assert.InRange(TimeManager.Instance.time, time, time + 1);
            Assert.InRange(TimeManager.Instance.timeSinceSaveCreated, sinceCreated, sinceCreated + 5f);
            Assert.Equal(1, TimeManager.Instance.elapsedDays);
            Assert.Equal(1, TimeManager.Instance.daysSurvived);
        }

        // Two saves, the older played a day before: the list shows the newer first, and the second entry loads the older.
        [Fact]
        public void SecondSaveInTheListLoadsFromItsEntry()
        {
            // Both worlds are made in this run and differ only in the order they were saved.
            foreach (string name in new[] { "Older", "Newer" })
            {
                StartNewGame(name);
                Pause();
                SaveAndQuit();
            }
            string infoPath = Path.Combine(SaveFolder("Older"), "saveinfo.txt");
            GameSave info = JsonUtility.FromJson<GameSave>(File.ReadAllText(infoPath));
            // Moving Older's last-played date back a day, in the same "G" format, makes the list
            // order depend on that field.
            info.lastPlayedDate = DateTime.Now.AddDays(-1).ToString("G");
            File.WriteAllText(infoPath, JsonUtility.ToJson(info));
            LoadMenu();
            // Newer sorts first, so the "#2" entry is Older; the assert on the loaded save path
            // shows which one was opened.
            Input("click LoadGameButton", "wait 30", "click SaveEntry(Clone)#2");
            WaitFor(() => PlayerControl.InstanceExists && SaveManager.Instance.gameLoaded && !SaveManager.Instance.isLoading);
            Assert.Equal("Older", Path.GetFileName(SaveManager.Instance.pSavePath));
        }

        // Started with a relative data folder (as `dotnet run --project host -- data` gives), the inventory is saved and
        // loaded back whole.
        [Fact]
        public void RelativeDataFolderKeepsTheInventoryOverSaveAndLoad()
        {
            // The input script only waits 2 frames, so the host run returns quickly before the
            // test takes over.
            string input = Path.Combine(dataPath, "start.txt");
            File.WriteAllText(input, "wait 2");
            string cwd = Directory.GetCurrentDirectory();
            // With the working directory set to the data folder's parent, the folder's bare name
            // is a relative path to it: for a data path ending in "/run/data" the cwd becomes
            // "/run" and the argument is "data".
            Directory.SetCurrentDirectory(Path.GetDirectoryName(dataPath));
            try
            {
                // Main has to return 0 for the relative path to count as accepted before a world
                // is started on it.
                Assert.Equal(0, Program.Main(new[] { Path.GetFileName(dataPath), "--input", input }));
                StartNewGame("Relative");
                Frames(20);
                Inventory.Instance.AddItemToInventory("Components/Wood/Wood", 7, false);
                // Both the number of inventory entries and the wood amount are captured, so after
                // the load neither a missing stack nor a wrong count passes.
                int items = Inventory.Instance.itemRectToClass.Count;
                int wood = Inventory.Instance.GetAmountOfObject("Components/Wood/Wood");
                Pause();
                SaveAndQuit();
                LoadFromList();
                Frames(10);
                Assert.Equal(items, Inventory.Instance.itemRectToClass.Count);
                Assert.Equal(wood, Inventory.Instance.GetAmountOfObject("Components/Wood/Wood"));
            }
            finally
            {
                // The working directory is process-wide, so it is put back even when an assert
                // throws.
                Directory.SetCurrentDirectory(cwd);
            }
        }

        /// <summary>
        /// Finds a save's row in the Load Game list by its SaveName label, whose parent must be a
        /// SaveEntry(Clone); returns that parent.
        /// </summary>
        private static Transform Entry(string saveName)
        {
            foreach (Text text in UnityEngine.Object.FindObjectsOfType<Text>())
            {
                if (text.name == "SaveName" && text.text == saveName && text.transform.parent.name == "SaveEntry(Clone)")
                {
                    return text.transform.parent;
                }
            }
            // Null when no row carries that name, which tests use to show a save is not listed or
            // was deleted.
            return null;
        }

        [Fact]
        public void SaveSettingsChangeAppliesOnLoadAndDeleteRemovesSave()
        {
            StartNewGame("Hard World");
            Pause();
            SaveAndQuit();
            Input("click LoadGameButton", "wait 30");
            Input("click SaveEntry(Clone)/SettingsButton");
            // The slider is read through Wiring.Get on the DifficultySettingsScreen under the name
            // craftCostSlider; 2 is the value the world was created with.
            Slider craftCost = (Slider)Wiring.Get(GameObject.Find("LoadGameMenu").GetComponent<DifficultySettingsScreen>(), "craftCostSlider");
            Assert.Equal(2f, craftCost.value);
            craftCost.value = 4f;
            // The new value is submitted first, then the same entry is clicked to load the world.
            Input("click SubmitSettingsButton", "click SaveEntry(Clone)");
            WaitFor(() => PlayerControl.InstanceExists && SaveManager.Instance.gameLoaded && !SaveManager.Instance.isLoading);
            // After the load the test expects GameManager's craft-cost multiplier to read 2.
            Assert.Equal(2f, GameManager.Instance.itemCraftCost_Multiplier);

            Pause();
            SaveAndQuit();
            Input("click LoadGameButton", "wait 30");
            // The delete needs the confirm click; the 2 frames let the list rebuild before it is
            // checked.
            Input("click SaveEntry(Clone)/DeleteButton", "click ConfirmDeleteButton", "wait 2");
            Assert.False(Directory.Exists(SaveFolder("Hard World")));
            Assert.Null(Entry("Hard World"));
            // With the only save gone, the list's noSaves text is shown.
            Assert.True(((Text)Wiring.Get(LoadGameMenu.Instance, "noSaves")).enabled);
        }

        // Saves written by hand as older or broken games left them: the list skips versions before 1231 and
        // unreadable files, and puts the most recently played first, then those without a readable date.
        [Fact]
        public void LoadListSkipsOldAndBrokenSavesAndSortsByLastPlayed()
        {
            // Writes a minimal saveinfo.txt whose creation and last-played strings are both the
            // given date text, with the given version.
            void Write(string name, string lastPlayed, float version)
            {
                Directory.CreateDirectory(SaveFolder(name));
                GameSave save = new GameSave(name, 0, 0, lastPlayed, lastPlayed, 955, 0, 0, true, 0, 0, true, version);
                File.WriteAllText(Path.Combine(SaveFolder(name), "saveinfo.txt"), JsonUtility.ToJson(save));
            }
            Write("Older", new DateTime(2024, 1, 1).ToString("G"), 1240f);
            Write("Newer", new DateTime(2025, 1, 1).ToString("G"), 1240f);
            Write("Undated", "someday", 1240f);
            Write("Ancient", new DateTime(2026, 1, 1).ToString("G"), 1230f);
            Directory.CreateDirectory(SaveFolder("Broken"));
            // Text that is not JSON stands for an unreadable save file.
            File.WriteAllText(Path.Combine(SaveFolder("Broken"), "saveinfo.txt"), "{ not json");
            LoadMenu();
            Assert.Null(Entry("Ancient"));
            Assert.Null(Entry("Broken"));
            // A higher anchored y means a row nearer the top, so each pair checks one step of the
            // order: Newer above Older above Undated.
            Assert.True(Entry("Newer").GetComponent<RectTransform>().anchoredPosition.y > Entry("Older").GetComponent<RectTransform>().anchoredPosition.y);
            Assert.True(Entry("Older").GetComponent<RectTransform>().anchoredPosition.y > Entry("Undated").GetComponent<RectTransform>().anchoredPosition.y);
        }

        // Autosave follows the interval set in the options: never while it is off (0), then after one minute.
        [Fact]
        public void AutosaveRunsAfterIntervalOnlyWhenOn()
        {
            StartNewGame("Auto World");
            WaitFor(() => !SaveManager.Instance.isLoading);
            string playerSave = Path.Combine(SaveFolder("Auto World"), "Players", "Player", "PlayerSave.txt");
            // At 0.5 s a frame, 200 frames are 100 s of game time with autosave off, so no player
            // file may appear.
            EngineLoop.FrameDelta = 0.5f;
            Game.Settings.SettingsManager.Instance.SetAndApplyAutosaveInterval(0);
            Frames(200);
            Assert.False(File.Exists(playerSave));
            Game.Settings.SettingsManager.Instance.SetAndApplyAutosaveInterval(1);
            // After interval 1 is set, 110 frames are 55 s, short of the minute; the following
            // wait of up to 30 frames (15 s) covers the 60 s mark.
            Frames(110);
            Assert.False(File.Exists(playerSave));
            WaitFor(() => File.Exists(playerSave) && SaveManager.Instance.saveCompleted, 30);
            // Once the autosave has completed its autoSaving flag must have been cleared.
            Assert.False(SaveManager.Instance.autoSaving);
        }

        // The game started with `-loadgame 'name'` (a separate run of the host) loads that save from the menu.
        [Fact]
        public void LaunchArgumentLoadsNamedSave()
        {
            StartNewGame("Far World");
            Pause();
            SaveAndQuit();
            string input = Path.Combine(dataPath, "input.txt");
            // The second run waits 300 frames, enough for the named save to load from the menu
            // before it exits.
            File.WriteAllLines(input, new[] { "wait 300" });
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            // The quoted name is passed as two arguments, "'Far" and "World'", the way a shell
            // that ignores single quotes splits it, so the host has to put the name back together.
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), dataPath, "-loadgame", "'Far", "World'", "--input", input })
            {
                start.ArgumentList.Add(arg);
            }
            using System.Diagnostics.Process host = System.Diagnostics.Process.Start(start);
            // Standard output is read to its end before waiting for the exit, so a full output
            // pipe cannot stall the child process.
            string log = host.StandardOutput.ReadToEnd();
            // The child run must end within 60 s.
            Assert.True(host.WaitForExit(60000));
            // The log lines show the objects and links were loaded and that the save info was
            // found.
            Assert.Contains("Objects loaded", log);
            Assert.Contains("Links loaded", log);
            Assert.DoesNotContain("No save info found", log);
        }

        // A wall placed on a foundation is welded to it (the foundation is anchored to the ground) and a log is dropped
        // from the inventory; the pause menu's save writes both welds and the log, and loading brings them back.
        [Fact]
        public void WeldAndDroppedItemAreSavedAndLoadedBack()
        {
            const string foundation = "Objects/NewBaseObjects/Wood/Foundation/Foundation_Wood";
            const string wall = "Objects/NewBaseObjects/Wood/Wall/Wall_Wood";
            StartNewGame("Weld World");
            WaitFor(() => !SaveManager.Instance.isLoading);
            Vector3 at = PlayerControl.Instance.transform.position + new Vector3(0f, -1f, 5f);
            PlaceableObject floor = Place<PlaceableObject>(foundation, at);
            // The wall goes 0.2 m above the foundation's origin so it is placed on it and welded
            // to it.
            Place<PlaceableObject>(wall, floor.transform.position + new Vector3(0f, 0.2f, 0f));
            Inventory.Instance.DropObject("Components/Wood/Wood", false, 100f);
            Frames(2);
            StorageUnit dropped = UnityEngine.Object.FindObjectOfType<StorageUnit>();
            int still = 0;
            // The counter grows for each frame the log's velocity is exactly zero and resets to 0
            // when it moves, so the log must lie still for 10 frames in a row before its position
            // is taken.
            WaitFor(() => (still = dropped.rb.velocity == Vector3.zero ? still + 1 : 0) >= 10, 300);
            Vector3 logAt = dropped.transform.position;
            Vector3 wallAt = ObjectManager.Instance.objects.Find(o => o.pPrefabAssetPath == wall).transform.position;
            Pause();
            SaveFromPauseMenu();
            // One file per weld: the wall to the foundation in ObjectWelds, the foundation to the
            // ground in AnchorWelds.
            Assert.Single(Directory.GetFiles(Path.Combine(SaveFolder("Weld World"), "Welding", "ObjectWelds")));
            Assert.Single(Directory.GetFiles(Path.Combine(SaveFolder("Weld World"), "Welding", "AnchorWelds")));
            SaveAndQuit();

            LoadFromList();
            PlaceableObject loadedWall = ObjectManager.Instance.objects.Find(o => o.pPrefabAssetPath == wall);
            PlaceableObject loadedFloor = ObjectManager.Instance.objects.Find(o => o.pPrefabAssetPath == foundation);
            Assert.True(Vector3.Distance(wallAt, loadedWall.transform.position) < 0.01f);
            // The wall must have exactly one weld after the load, and it must be the object weld,
            // not an anchor.
            ObjectWeld weld = Assert.IsType<ObjectWeld>(Assert.Single(loadedWall.welds));
            Assert.Same(loadedFloor, weld.GetOtherObject(loadedWall));
            Assert.Contains(loadedFloor.welds, w => w is AnchorWeld);
            // Only one storage unit may exist after the load, the dropped log, not a copy of it.
            StorageUnit log = Assert.Single(UnityEngine.Object.FindObjectsOfType<StorageUnit>());
            Assert.Equal("Components/Wood/Wood", log.storedObjectAssetPath);
            Assert.True(Vector3.Distance(logAt, log.transform.position) < 0.01f);
        }

        // Objects keep their own state through the pause menu's save and the Load Game list: a bear trap that caught a robot
        // is shut and still holds it, and an autocrafter halfway through a craft (its inputs already taken) finishes it.
        [Fact]
        public void TrapAndAutocrafterKeepTheirOwnStateThroughSaveAndLoad()
        {
            const string Token = "Components/ScienceToken/ScienceToken_Orange";
            StartNewGame("Trap World");
            WaitFor(() => !SaveManager.Instance.isLoading);
            Vector3 me = PlayerControl.Instance.transform.position;
            // The trap sits 20 m ahead at ground level, and the robot is created 0.5 m above it so
            // it drops straight into it.
            Vector3 spot = new Vector3(me.x, 0f, me.z + 20f);
            ObjectScripts.BearTrap trap = Place<ObjectScripts.BearTrap>("Objects/BearTrap/BearTrap", spot);
            RobotsManager.Instance.CreateRobot(spot + new Vector3(0f, 0.5f, 0f), Quaternion.identity, RobotsManager.Instance.pFactories[0], 0f, 0f, Robot.Behaviour.Investigating);
            ObjectScripts.NewAutocrafter crafter = Place<ObjectScripts.NewAutocrafter>("Objects/Coal/Autocrafter/CoalAutocrafter", new Vector3(me.x + 3f, 0f, me.z + 3f));
            ObjectInventory inv = crafter.GetComponent<ObjectInventory>();
            inv.InsertItem("Components/ResearchCrystal/ResearchCrystal", 2);
            inv.InsertItem("Components/SteelIngot/SteelIngot", 1);
            inv.InsertFuel(1);
            // The crafter's switch is turned on before the recipe is chosen; progress above 10
            // shows a craft is under way.
            MachineRun.Interact(crafter, "UCP/Switch");
            inv.pOutputSlots[0].SetSelectedRecipeAssetPath(Token, true);
            WaitFor(() => inv.progress > 10f, 300);
            // The trap has already shut on the robot before anything is saved.
            Assert.False(trap.isArmed.GetValue());
            Pause();
            SaveAndQuit();

            LoadFromList();
            Frames(2);
            ObjectScripts.BearTrap loadedTrap = UnityEngine.Object.FindObjectOfType<ObjectScripts.BearTrap>();
            Robot robot = Assert.IsType<Robot>(Assert.Single(RobotsManager.Instance.pBots));
            Assert.False(loadedTrap.isArmed.GetValue());
            // After the load the trap's ConfigurableJoint must again be connected to the robot's
            // rigidbody, and the robot must still have its pursue force stopped.
            ConfigurableJoint hold = loadedTrap.GetComponent<ConfigurableJoint>();
            Assert.NotNull(hold);
            Assert.Same(robot.botRB, hold.connectedBody);
            Assert.True(robot.stopAgentPursueForce);
            ObjectInventory loadedInv = UnityEngine.Object.FindObjectOfType<ObjectScripts.NewAutocrafter>().GetComponent<ObjectInventory>();
            // The steel ingot was taken when the craft began, so none is back in the inputs; the
            // crafter must then finish the token within 600 frames.
            Assert.Equal(0, loadedInv.GetItemAmountInInputs("Components/SteelIngot/SteelIngot"));
            WaitFor(() => MachineRun.Amount(loadedInv.pOutputSlots[0]) == 1, 600);
            Assert.Equal(Token, loadedInv.pOutputSlots[0].storedItem.objectAssetPath);
        }

        // An incinerator's petrol and an electric furnace's battery, unchanged since the load, are kept by the next save:
        // Save & Quit, a load, Save & Quit again and another load give back the same petrol and charge.
        [Fact]
        public void PetrolAndBatteryChargeAreKeptBySavesAfterALoad()
        {
            StartNewGame("Fuel World");
            WaitFor(() => !SaveManager.Instance.isLoading);
            NewIncinerator incinerator = Place<NewIncinerator>("Objects/NewIncinerator/NewIncinerator", Aiming.Ground(3f, -1.5f));
            NewFurnace furnace = Place<NewFurnace>("Objects/Electric/Furnace/ElectricFurnace", Aiming.Ground(3f, 1.5f));
            incinerator.GetComponent<ObjectInventory>().pFuelTank.ChangeAmount(7f);
            Inventory.Instance.AddItemToInventory("Components/Battery/Battery", 1, false);
            MachineRun.Use(furnace, "Port/Slot0");
            float petrol = incinerator.GetComponent<ObjectInventory>().pFuelTank.pCurrentFill;
            // The charge of every battery slot is copied to an array, so the whole set is compared
            // after the loads.
            float[] charge = furnace.GetComponentInChildren<Game.Power.BatteryPort>().pSlotCharge.ToArray();
            Assert.True(petrol > 0f && charge[0] > 0f);
            // Two rounds of save and load: the second save runs on a world that was loaded and
            // left untouched.
            for (int i = 0; i < 2; i++)
            {
                Pause();
                SaveAndQuit();
                LoadFromList();
            }
            Assert.Equal(petrol, UnityEngine.Object.FindObjectOfType<NewIncinerator>().GetComponent<ObjectInventory>().pFuelTank.pCurrentFill);
            Assert.Equal(charge, UnityEngine.Object.FindObjectOfType<NewFurnace>().GetComponentInChildren<Game.Power.BatteryPort>().pSlotCharge.ToArray());
            MachineRun.NoExceptions();
        }

        // A later save drops the files of an object that was removed since the last one.
        [Fact]
        public void SaveRemovesFilesOfObjectRemovedSinceLastSave()
        {
            StartNewGame("Tidy World");
            Place<PlaceableObject>("Objects/NewBaseObjects/Wood/Foundation/Foundation_Wood", Aiming.Ground(5f));
            string objects = Path.Combine(SaveFolder("Tidy World"), "Objects");
            // The pause menu's save button can't be clicked while the menu is hidden.
            Input("click saveButton", "wait 5");
            // Nothing has been saved yet, so the Objects folder is missing or has no object
            // folders.
            Assert.False(Directory.Exists(objects) && Directory.GetDirectories(objects).Length > 0);
            Pause();
            SaveFromPauseMenu();
            // After the save the placed foundation has one folder under Objects.
            Assert.Single(Directory.GetDirectories(objects));
            // Escape closes the menu so the object can be removed in the running world before the
            // next save.
            Input("key Escape", "wait 2");
            ObjectManager.Instance.objects[0].DestroyObject();
            Pause();
            SaveFromPauseMenu();
            Assert.Empty(Directory.GetDirectories(objects));
        }

        // Death bag (job 7): a player who dies on a placed rake trap leaves his items in a bag, which is saved with the
        // world; after Save & Quit and a load from the list he gets them back with E.
        [Fact]
        public void DeathBagIsSavedAndGivesItsItemsBackAfterALoad()
        {
            StartNewGame("Death Bag");
            // Waiting 3 s past loading and for the boot screen to end makes the trap's damage
            // count.
            WaitFor(() => LoadingScreen.Instance.timeSinceLoadingDone >= 3f && !DeathScreen.Instance.bootScreenActive);
            Inventory.Instance.AddItemToInventory("Components/Wood/Wood", 12, false);
            Inventory.Instance.AddItemToInventory("Components/SteelIngot/SteelIngot", 3, false, true);
            // Down to 30 health beforehand, the player dies on the trap within 60 frames.
            PlayerHealth.Instance.ChangeHealth(-70f);
            Transform player = PlayerControl.Instance.transform;
            // The trap goes 1.5 m behind the player and 1 m down, onto the ground.
            Place<RakeTrap>("Objects/RakeTrap/RakeTrap", player.position - Vector3.up - player.forward * 1.5f);
            WaitFor(() => PlayerHealth.Instance.isDead, 60);
            Vector3 bagAt = UnityEngine.Object.FindObjectOfType<InventoryStorageUnit>().transform.position;
            Input("wait 30", "click deathButton");
            WaitFor(() => !PlayerHealth.Instance.isDead);
            // Respawned through the death button, the player has no wood left; the items stay in
            // the bag.
            Assert.Equal(0, Inventory.Instance.GetAmountOfObject("Components/Wood/Wood"));
            Pause();
            SaveAndQuit();

            LoadFromList();
            InventoryStorageUnit bag = UnityEngine.Object.FindObjectOfType<InventoryStorageUnit>();
            Assert.True(Vector3.Distance(bagAt, bag.transform.position) < 0.5f);
            // The player is moved 2.5 m from the bag and 1 m up, then aimed at it, so E reaches
            // it.
            Teleport(bag.transform.position + player.forward * 2.5f + Vector3.up);
            Aiming.At(bag.transform.position);
            Input("key E", "wait 2");
            Assert.Equal(12, Inventory.Instance.GetAmountOfObject("Components/Wood/Wood"));
            Assert.Equal(3, Inventory.Instance.GetAmountOfObject("Components/SteelIngot/SteelIngot"));
            // Emptied by E, the bag is gone.
            Assert.Null(UnityEngine.Object.FindObjectOfType<InventoryStorageUnit>());
        }

        // The tutorial's stage is saved with the player: stage 5 loads at stage 5, a finished tutorial loads hidden.
        [Fact]
        public void TutorialStageIsKeptOverSaveAndLoad()
        {
            StartNewGame("Tutorial");
            // Both stages run on the same world, so the second round saves a world already loaded
            // once.
            foreach (int stage in new[] { 5, 16 })
            {
                WaitFor(() => !SaveManager.Instance.isLoading);
                TutorialSystem.Instance.SetStage(stage);
                Transform tutorial = TutorialSystem.Instance.transform;
                string text = tutorial.Find("mainText").GetComponent<Text>().text;
                Pause();
                SaveAndQuit();
                LoadFromList();
                Frames(10);
                Assert.Equal(stage, TutorialSystem.Instance.pCurrentStage);
                tutorial = TutorialSystem.Instance.transform;
                // Stage 16 counts as finished here: its box is hidden and its text empty, while
                // stage 5 keeps both.
                Assert.Equal(stage < 16, tutorial.Find("tutorialBox").gameObject.activeSelf);
                Assert.Equal(stage < 16 ? text : "", tutorial.Find("mainText").GetComponent<Text>().text);
            }
        }

        // Sleeping in a bed saves the world when "save on sleep" is on, and not when it is off.
        [Fact]
        public void SleepingSavesOnlyWithSaveOnSleep()
        {
            StartNewGame("Sleepy World");
            string playerSave = Path.Combine(SaveFolder("Sleepy World"), "Players", "Player", "PlayerSave.txt");
            Game.Settings.SettingsManager.Instance.SetAndApplySaveOnSleep(false);
            // The bed is set up ahead of the player at 23:00; holding E sleeps through to 6:00.
            BedTests.BedAhead(2300);
            Input("hold E 80");
            Assert.InRange(TimeManager.Instance.time, 600, 601);
            // With save on sleep off, 200 more frames still give no player file.
            Frames(200);
            Assert.False(File.Exists(playerSave));
            Game.Settings.SettingsManager.Instance.SetAndApplySaveOnSleep(true);
            // The clock goes back to 23:00 so the second sleep can start.
            TimeManager.Instance.SetTime(2300);
            Input("hold E 80");
            WaitFor(() => File.Exists(playerSave) && SaveManager.Instance.saveCompleted, 300);
        }
    }
}
