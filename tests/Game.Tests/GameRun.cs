using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game.EntityFramework;
using Game.InventoryFramework;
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

        // As a player places an object: one of the item given into the hotbar (setup), the player teleported by the host's
        // chat command to stand 3 units from the spot (towards where he stood), the slot's key pressed, the view turned
        // onto the spot by mouse movement and a click; the building system places it. Then the player goes back, looks
        // the way he did and selects his former slot again. The spot is the point of a surface the object is set on.
        protected static T Place<T>(string assetPath, Vector3 spot) where T : PlaceableObject
        {
            WaitFor(() => PlayerCamera.Instance.canLook);
            Transform player = PlayerControl.Instance.transform;
            Vector3 back = player.position;
            Vector3 look = PlayerCamera.Instance.pCameraTransform.position + PlayerCamera.Instance.pCameraTransform.forward * 10f;
            int slot = Inventory.Instance.equipIndex;
            List<PlaceableObject> before = new List<PlaceableObject>(ObjectManager.Instance.objects);
            Inventory.Instance.AddItemToInventory(assetPath, 1, false, true);
            int held = Inventory.Instance.GetHotbarItemIndex(Inventory.Instance.itemRectToClass.Values.OfType<HotbarItem>().First(i => i.objectAssetPath == assetPath));

            Vector3 away = Vector3.ProjectOnPlane(back - spot, Vector3.up);
            Vector3 stand = spot + (away.sqrMagnitude > 0.01f ? away.normalized : new Vector3(0f, 0f, -1f)) * 3f;
            Teleport(new Vector3(stand.x, back.y, stand.z));
            Input("key Alpha" + (held + 1));
            Aiming.At(spot);
            Input("wait 2", "mouse 0", "wait 2");
            PlaceableObject placed = ObjectManager.Instance.objects.Find(o => o != null && o.pPrefabAssetPath == assetPath && !before.Contains(o));
            Assert.True(placed != null, assetPath + " not placed at " + spot);

            Teleport(back);
            Aiming.At(look);
            if (slot != held)
            {
                Input("key Alpha" + (slot + 1));
            }
            return (T)placed;
        }

        // The host's chat command, typed as the player does.
        protected static void Teleport(Vector3 to)
        {
            Input("key Slash", "type inputField /teleport " + to.x + " " + to.y + " " + to.z, "key Return");
        }

        protected static void LoadMenu()
        {
            SceneManager.LoadScene("Menu");
            Frames(30);
        }

        // Load Game → the save's entry in the list, until the world is loaded again.
        protected static void LoadFromList()
        {
            Input("click LoadGameButton", "wait 30", "click SaveEntry(Clone)");
            WaitFor(() => PlayerControl.InstanceExists && Game.Saving.SaveManager.Instance.gameLoaded && !Game.Saving.SaveManager.Instance.isLoading);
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
