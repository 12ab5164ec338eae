using System;
using System.IO;
using Game.Building;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Player;
using Game.StorageUnitFramework;
using Game.Saving;
using Game.TimeManagement;
using Game.UI;
using Game.Welding;
using Photon.Pun;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class SaveTests : GameRun
    {
        public SaveTests()
        {
            UnityEngine.Random.InitState(5);
        }

        private string SaveFolder(string name) => Path.Combine(dataPath, "GameSaves", name);

        // Once the world has finished loading, Escape opens the pause menu.
        private static void Pause()
        {
            WaitFor(() => !SaveManager.Instance.isLoading && LoadingScreen.Instance.operation == null);
            Input("key Escape", "wait 2");
            Assert.True(PauseMenu.Instance.pIsPaused);
        }

        private static void SaveFromPauseMenu()
        {
            Input("click saveButton", "wait 5");
            WaitFor(() => SaveManager.Instance.saveCompleted && !SaveManager.Instance.isSaving, 300);
        }

        // Pause menu (already open) → Save & Quit, until the main menu is back.
        private static void SaveAndQuit()
        {
            Input("click saveAndQuitButton");
            WaitFor(() => SceneManager.GetActiveScene().name == "Menu" && !SaveManager.Instance.isSaving, 600);
            Frames(90);
        }

        [Fact]
        public void SaveAndQuitThenLoadFromListRestoresPlayerAndTime()
        {
            StartNewGame("Saved World");
            TimeManager.Instance.SetTime(2359);
            Input("hold W 40", "wait 200");
            Pause();
            Assert.Equal(1, TimeManager.Instance.elapsedDays);
            Vector3 position = PlayerControl.Instance.transform.position;
            int time = TimeManager.Instance.time;
            float sinceCreated = TimeManager.Instance.timeSinceSaveCreated;
            SaveAndQuit();
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.Null(LoadingScreen.Instance.operation);

            GameSave info = JsonUtility.FromJson<GameSave>(File.ReadAllText(Path.Combine(SaveFolder("Saved World"), "saveinfo.txt")));
            Assert.Equal(time, info.timeOfDay);
            Assert.Equal(sinceCreated, info.timeSinceGameCreated, 2);
            Assert.Equal(1, info.elapsedDays);
            Assert.Equal(1, info.daysSurvived);
            Assert.True(File.Exists(Path.Combine(SaveFolder("Saved World"), "Players", "Player", "PlayerSave.txt")));

            Input("click LoadGameButton", "wait 30");
            Assert.Equal("Day 2", Entry("Saved World").Find("Day").GetComponent<Text>().text);
            Input("click SaveEntry(Clone)");
            WaitFor(() => PlayerControl.InstanceExists && SaveManager.Instance.gameLoaded && !SaveManager.Instance.isLoading);
            Assert.Equal("Saved World", Path.GetFileName(SaveManager.Instance.pSavePath));
            Assert.True(Vector3.Distance(position, PlayerControl.Instance.transform.position) < 0.01f);
            Assert.InRange(TimeManager.Instance.time, time, time + 1);
            Assert.InRange(TimeManager.Instance.timeSinceSaveCreated, sinceCreated, sinceCreated + 5f);
            Assert.Equal(1, TimeManager.Instance.elapsedDays);
            Assert.Equal(1, TimeManager.Instance.daysSurvived);
        }

        private static Transform Entry(string saveName)
        {
            foreach (Text text in UnityEngine.Object.FindObjectsOfType<Text>())
            {
                if (text.name == "SaveName" && text.text == saveName && text.transform.parent.name == "SaveEntry(Clone)")
                {
                    return text.transform.parent;
                }
            }
            return null;
        }

        [Fact]
        public void SaveSettingsChangeAppliesOnLoadAndDeleteRemovesSave()
        {
            StartNewGame("Hard World");
            Pause();
            SaveAndQuit();
            Input("click LoadGameButton", "wait 30");
            Entry("Hard World").Find("SettingsButton").GetComponent<Button>().onClick.Invoke();
            Slider craftCost = (Slider)Wiring.Get(GameObject.Find("LoadGameMenu").GetComponent<DifficultySettingsScreen>(), "craftCostSlider");
            Assert.Equal(2f, craftCost.value);
            craftCost.value = 4f;
            Input("click SubmitSettingsButton", "click SaveEntry(Clone)");
            WaitFor(() => PlayerControl.InstanceExists && SaveManager.Instance.gameLoaded && !SaveManager.Instance.isLoading);
            Assert.Equal(2f, GameManager.Instance.itemCraftCost_Multiplier);

            Pause();
            SaveAndQuit();
            Input("click LoadGameButton", "wait 30");
            Entry("Hard World").Find("DeleteButton").GetComponent<Button>().onClick.Invoke();
            Input("key Delete", "wait 2");
            Assert.False(Directory.Exists(SaveFolder("Hard World")));
            Assert.Null(Entry("Hard World"));
            Assert.True(((Text)Wiring.Get(LoadGameMenu.Instance, "noSaves")).enabled);
        }

        // Saves written by hand as older or broken games left them: the list skips versions before 1231 and
        // unreadable files, and puts the most recently played first, then those without a readable date.
        [Fact]
        public void LoadListSkipsOldAndBrokenSavesAndSortsByLastPlayed()
        {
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
            File.WriteAllText(Path.Combine(SaveFolder("Broken"), "saveinfo.txt"), "{ not json");
            LoadMenu();
            Assert.Null(Entry("Ancient"));
            Assert.Null(Entry("Broken"));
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
            EngineLoop.FrameDelta = 0.5f;
            Game.Settings.SettingsManager.Instance.SetAndApplyAutosaveInterval(0);
            Frames(200);
            Assert.False(File.Exists(playerSave));
            Game.Settings.SettingsManager.Instance.SetAndApplyAutosaveInterval(1);
            Frames(110);
            Assert.False(File.Exists(playerSave));
            WaitFor(() => File.Exists(playerSave) && SaveManager.Instance.saveCompleted, 30);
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
            File.WriteAllLines(input, new[] { "wait 300" });
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), dataPath, "-loadgame", "'Far", "World'", "--input", input })
            {
                start.ArgumentList.Add(arg);
            }
            using System.Diagnostics.Process host = System.Diagnostics.Process.Start(start);
            string log = host.StandardOutput.ReadToEnd();
            Assert.True(host.WaitForExit(60000));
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
            BuildingSystem.Instance.PlaceObject_Foundation(false, foundation, at + new Vector3(0f, 0.2f, 0f), Quaternion.identity, string.Empty, 0, string.Empty);
            Frames(2);
            PlaceableObject floor = ObjectManager.Instance.objects.Find(o => o.pPrefabAssetPath == foundation);
            Vector3 top = floor.transform.position + new Vector3(0f, 0.2f, 0f);
            BuildingSystem.Instance.PlaceObject_SurfaceAlignment(false, wall, top + new Vector3(0f, 1.5f, 0f), Quaternion.identity, string.Empty, true, 0, string.Empty,
                Vector3.up, top, floor.GetComponent<PhotonView>().ViewID, string.Empty, new Vector3(0f, -1.5f, 0f));
            Inventory.Instance.DropObject("Components/Wood/Wood", false, 100f);
            Frames(2);
            StorageUnit dropped = UnityEngine.Object.FindObjectOfType<StorageUnit>();
            int still = 0;
            WaitFor(() => (still = dropped.rb.velocity == Vector3.zero ? still + 1 : 0) >= 10, 300);
            Vector3 logAt = dropped.transform.position;
            Vector3 wallAt = ObjectManager.Instance.objects.Find(o => o.pPrefabAssetPath == wall).transform.position;
            Pause();
            SaveFromPauseMenu();
            Assert.Single(Directory.GetFiles(Path.Combine(SaveFolder("Weld World"), "Welding", "ObjectWelds")));
            Assert.Single(Directory.GetFiles(Path.Combine(SaveFolder("Weld World"), "Welding", "AnchorWelds")));
            SaveAndQuit();

            Input("click LoadGameButton", "wait 30", "click SaveEntry(Clone)");
            WaitFor(() => PlayerControl.InstanceExists && SaveManager.Instance.gameLoaded && !SaveManager.Instance.isLoading);
            PlaceableObject loadedWall = ObjectManager.Instance.objects.Find(o => o.pPrefabAssetPath == wall);
            PlaceableObject loadedFloor = ObjectManager.Instance.objects.Find(o => o.pPrefabAssetPath == foundation);
            Assert.True(Vector3.Distance(wallAt, loadedWall.transform.position) < 0.01f);
            ObjectWeld weld = Assert.IsType<ObjectWeld>(Assert.Single(loadedWall.welds));
            Assert.Same(loadedFloor, weld.GetOtherObject(loadedWall));
            Assert.Contains(loadedFloor.welds, w => w is AnchorWeld);
            StorageUnit log = Assert.Single(UnityEngine.Object.FindObjectsOfType<StorageUnit>());
            Assert.Equal("Components/Wood/Wood", log.storedObjectAssetPath);
            Assert.True(Vector3.Distance(logAt, log.transform.position) < 0.01f);
        }

        // A later save drops the files of an object that was removed since the last one.
        [Fact]
        public void SaveRemovesFilesOfObjectRemovedSinceLastSave()
        {
            StartNewGame("Tidy World");
            BuildingSystem.Instance.PlaceObject_Foundation(false, "Objects/NewBaseObjects/Wood/Foundation/Foundation_Wood", PlayerControl.Instance.transform.position + new Vector3(0f, -0.8f, 5f), Quaternion.identity, string.Empty, 0, string.Empty);
            string objects = Path.Combine(SaveFolder("Tidy World"), "Objects");
            Pause();
            SaveFromPauseMenu();
            Assert.Single(Directory.GetDirectories(objects));
            Input("key Escape", "wait 2");
            ObjectManager.Instance.objects[0].DestroyObject();
            Pause();
            SaveFromPauseMenu();
            Assert.Empty(Directory.GetDirectories(objects));
        }

        // Sleeping saves the world when "save on sleep" is on, and not when it is off.
        [Fact]
        public void SleepingSavesOnlyWithSaveOnSleep()
        {
            StartNewGame("Sleepy World");
            WaitFor(() => !SaveManager.Instance.isLoading);
            string playerSave = Path.Combine(SaveFolder("Sleepy World"), "Players", "Player", "PlayerSave.txt");
            Game.Settings.SettingsManager.Instance.SetAndApplySaveOnSleep(false);
            PlayerControl.Instance.StartCoroutine(PlayerControl.Instance.Sleep());
            Frames(200);
            Assert.False(File.Exists(playerSave));
            Game.Settings.SettingsManager.Instance.SetAndApplySaveOnSleep(true);
            PlayerControl.Instance.StartCoroutine(PlayerControl.Instance.Sleep());
            WaitFor(() => File.Exists(playerSave) && SaveManager.Instance.saveCompleted, 300);
        }
    }
}
