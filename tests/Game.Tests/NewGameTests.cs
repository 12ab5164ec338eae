using System;
using System.IO;
using Game.Saving;
using Xunit;

namespace Game.Tests
{
    // Job 1: a new game from the main menu, with difficulty settings chosen on the new game screen.
    public class NewGameTests : GameRun
    {
        private string Saves => Path.Combine(dataPath, "GameSaves");

        [Fact]
        public void NewGameWithChosenDifficultyLoadsWorldWithThatDifficulty()
        {
            LoadMenu();
            Input("click NewGameButton", "wait 60", "set NewGameMenu/vitalsDrainSlider 2.5", "set NewGameMenu/craftCostSlider 1",
                "type saveNameInputField My World", "click createGameButton");
            WaitFor(() => Player.PlayerControl.InstanceExists && SaveManager.Instance.gameLoaded);

            Assert.True(File.Exists(Path.Combine(Saves, "My World", "saveinfo.txt")));
            GameDifficultySave written = UnityEngine.JsonUtility.FromJson<GameDifficultySave>(File.ReadAllText(Path.Combine(Saves, "My World", "gamesettings.txt")));
            Assert.Equal(2.5f, written.vitalsDrainRate);
            Assert.Equal(2.5f, GameManager.Instance.playerVitalityDrainRate_Multiplier);
            Assert.Equal(0.5f, GameManager.Instance.itemCraftCost_Multiplier);
        }

        // The new game menu comes in with its sound; the menu music fades out once Create is clicked, while the world
        // loads: heard each frame after the menu's update.
        [Fact]
        public void MenuMusicFadesOutOnCreate()
        {
            LoadMenu();
            Ear ear = new UnityEngine.GameObject("Ear").AddComponent<Ear>();
            ear.source = (UnityEngine.AudioSource)Host.Wiring.Get(UnityEngine.Object.FindObjectOfType<UI.NewGameMenu>(), "music");
            Input("click NewGameButton", "wait 60", "click createGameButton", "wait 20");
            Assert.True(ear.clips.ContainsKey("MenuEnter"));
            Assert.True(ear.volumes[0] > 0f);
            Assert.InRange(ear.volumes[ear.volumes.Count - 1], 0f, ear.volumes[0] * 0.9f);
        }

        // Every item the crafting menu lists has its prefab: the new game's log names no invalid asset path and no missing
        // prefab, and nothing throws (the function library's blocks stay idle).
        [Fact]
        public void NewGameFindsThePrefabOfEveryItem()
        {
            TextWriter was = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                StartNewGame();
                Frames(90);
            }
            finally
            {
                Console.SetOut(was);
            }
            string[] lines = log.ToString().Split('\n');
            Assert.DoesNotContain(lines, l => l.Contains("Asset path invalid"));
            Assert.DoesNotContain(lines, l => l.Contains("Prefab could not be found"));
            Assert.Empty(UnityEngine.EngineLoop.Exceptions);
        }

        [Fact]
        public void EmptySaveNameIsSavedAsNewSave()
        {
            LoadMenu();
            Input("click NewGameButton", "wait 60", "type saveNameInputField ", "click createGameButton");
            Assert.True(File.Exists(Path.Combine(Saves, "New Save", "saveinfo.txt")));
        }

        [Fact]
        public void TakenSaveNameGetsNumberedFolder()
        {
            Directory.CreateDirectory(Path.Combine(Saves, "Base"));
            Directory.CreateDirectory(Path.Combine(Saves, "Base_1"));
            LoadMenu();
            Input("click NewGameButton", "wait 60", "type saveNameInputField Base", "click createGameButton");
            Assert.True(File.Exists(Path.Combine(Saves, "Base_2", "saveinfo.txt")));
            Assert.False(File.Exists(Path.Combine(Saves, "Base", "saveinfo.txt")));
        }
    }
}
