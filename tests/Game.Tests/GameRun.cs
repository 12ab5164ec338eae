using System;
using System.IO;
using Game.EntityFramework;
using Game.Player;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    // A run of the game from its start: a fresh data folder, the host's scenes, frames driven by input lines.
    public abstract class GameRun : IDisposable
    {
        protected readonly string dataPath = Path.Combine(Path.GetTempPath(), "gametest-" + Guid.NewGuid().ToString("N"));

        protected GameRun()
        {
            EngineLoop.Initialize(dataPath);
            UnityEngine.Random.InitState(1);
            Scenes.Register();
        }

        protected static void Input(params string[] lines)
        {
            foreach (string line in lines)
            {
                Program.Apply(line);
            }
        }

        protected static void Frames(int count)
        {
            Program.Apply("wait " + count);
        }

        // Runs frames until the condition holds, failing after the limit.
        protected static void WaitFor(Func<bool> condition, int limit = 1200)
        {
            for (int i = 0; i < limit && !condition(); i++)
            {
                Frames(1);
            }
            Assert.True(condition(), "condition not reached in " + limit + " frames");
        }

        // As the building system places an object: a room object from its prefab (ObjectManager), moved into place.
        protected static T Place<T>(string assetPath, Vector3 position) where T : PlaceableObject
        {
            PlaceableObject placed = ObjectManager.Instance.CreateNonFunctionalObject(assetPath);
            placed.transform.position = position;
            Frames(2);
            return (T)placed;
        }

        protected static void LoadMenu()
        {
            SceneManager.LoadScene("Menu");
            Frames(30);
        }

        // Main menu → New Game → name → Create, until the player stands in the world.
        protected void StartNewGame(string saveName = "Test World")
        {
            LoadMenu();
            Input("click NewGameButton", "wait 60", "type saveNameInputField " + saveName, "click createGameButton");
            WaitFor(() => PlayerControl.InstanceExists && Saving.SaveManager.Instance.gameLoaded);
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            try
            {
                Directory.Delete(dataPath, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
