using System.Collections.Generic;
using Game.Building;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.ObjectScripts;
using Game.Player;
using Game.Saving;
using Game.Welding;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Aiming the player's view and finding what was placed, for the building, welding, conveyor and power tests.
    internal static class Aiming
    {
        // Once the player can look, turns him (yaw) and his camera (pitch) by mouse movement until the view ray passes
        // through the target; with keys given (" Mouse0"), they are held while he turns.
        public static void At(Vector3 target, string held = "")
        {
            float unit = Mathf.Pow(Game.Settings.SettingsManager.Instance.mouseSensitivity, 1.15f) / 30f;
            for (int i = 0; i < 1200 && !PlayerCamera.Instance.canLook; i++)
            {
                Host.Program.Apply("wait 1");
            }
            for (int i = 0; i < 3; i++)
            {
                Transform cam = PlayerCamera.Instance.pCameraTransform;
                Vector3 d = target - cam.position;
                float yaw = Turn(PlayerControl.Instance.transform.eulerAngles.y, System.MathF.Atan2(d.x, d.z) * Mathf.Rad2Deg);
                float pitch = Turn(cam.localEulerAngles.x, -System.MathF.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg);
                if (Mathf.Abs(yaw) < 0.01f && Mathf.Abs(pitch) < 0.01f)
                {
                    return;
                }
                Host.Program.Apply("look " + yaw / unit + " " + -pitch / unit + held);
            }
        }

        // The shortest turn from one angle to another, in degrees (-180 to 180).
        private static float Turn(float from, float to)
        {
            return ((to - from) % 360f + 540f) % 360f - 180f;
        }

        // A point on the ground this far in front of the player, sideways by the given offset.
        public static Vector3 Ground(float ahead, float side = 0f)
        {
            Vector3 p = PlayerControl.Instance.transform.position;
            return new Vector3(p.x + side, 0f, p.z + ahead);
        }

        public static List<PlaceableObject> Placed(string assetPath)
        {
            return ObjectManager.Instance.objects.FindAll(o => o != null && o.pPrefabAssetPath == assetPath);
        }
    }

    public class BuildingTests : GameRun
    {
        private const string Foundation = "Objects/NewBaseObjects/Wood/Foundation/Foundation_Wood";

        [Fact]
        public void FoundationsArePlacedFromTheHotbarAnchoredSnappedAndDeconstructed()
        {
            StartNewGame();
            Inventory.Instance.AddItemToInventory(Foundation, 2, false, true);
            Input("key Alpha2", "key Alpha1");
            WaitFor(() => BuildingSystem.Instance.isBuilding);

            Vector3 spot = Aiming.Ground(3.5f);
            Aiming.At(spot);
            Input("wait 2", "mouse 0", "wait 2");
            PlaceableObject first = Assert.Single(Aiming.Placed(Foundation));
            Assert.True(Vector3.Distance(first.transform.position, spot + new Vector3(0f, 0.2f, 0f)) < 0.05f, "placed at " + first.transform.position);
            Assert.Contains(first.welds, w => w is AnchorWeld);
            Assert.Equal(1, Inventory.Instance.GetAmountOfObject(Foundation));

            // Aimed a little past the first one's east edge, the second snaps flush beside it.
            Aiming.At(first.transform.position + new Vector3(3.2f, -0.2f, 0.1f));
            Input("wait 2", "mouse 0", "wait 2");
            List<PlaceableObject> both = Aiming.Placed(Foundation);
            Assert.Equal(2, both.Count);
            PlaceableObject second = both.Find(o => o != first);
            Assert.True(Vector3.Distance(second.transform.position, first.transform.position + new Vector3(3f, 0f, 0f)) < 0.01f, "snapped at " + second.transform.position);
            Assert.Equal(0, Inventory.Instance.GetAmountOfObject(Foundation));
            Assert.False(BuildingSystem.Instance.isBuilding);

            // A storage box aimed onto the snapped one's top stands on it.
            StorageBox box = Place<StorageBox>("Objects/StorageBox/StorageBox", second.transform.position + new Vector3(0f, 0.2f, 0f));
            Assert.Equal(second.transform.position.y + 0.2f, box.transform.position.y, 2);

            // Holding right click on a placed object takes it down and gives it back.
            Aiming.At(first.transform.position + new Vector3(0f, 0.2f, 0f));
            Input("hold Mouse1 40", "wait 2");
            Assert.Same(second, Assert.Single(Aiming.Placed(Foundation)));
            Assert.Equal(1, Inventory.Instance.GetAmountOfObject(Foundation));
        }

        // Surface-aligned objects from the hotbar, each the item equipped with its key, aimed and clicked: a storage box and
        // a solar panel on the ground, a wall and a furnace (welded to it) on a foundation. Each takes one item (the helper
        // gives one, the two given before are left), no build mode goes unhandled, and the pause menu's save writes each.
        [Fact]
        public void SurfaceAlignedObjectsArePlacedFromTheHotbarOnGroundAndFoundationAndSaved()
        {
            string[] items = { "Objects/StorageBox/StorageBox", "Objects/SolarPanel/SolarPanel", "Objects/Coal/Furnace/CoalFurnace", "Objects/NewBaseObjects/Wood/Wall/Wall_Wood" };
            StartNewGame();
            foreach (string item in items)
            {
                Inventory.Instance.AddItemToInventory(item, 2, false, true);
            }
            System.IO.TextWriter console = System.Console.Out;
            System.IO.StringWriter log = new System.IO.StringWriter();
            System.Console.SetOut(log);
            try
            {
                Place<StorageBox>(items[0], Aiming.Ground(4f, -3f));
                Place<SolarPanel>(items[1], Aiming.Ground(4f, 3f));
                PlaceableObject floor = Place<PlaceableObject>(Foundation, Aiming.Ground(8f));
                Place<PlaceableObject>(items[3], floor.transform.position + new Vector3(0f, 0.2f, 1.2f));
                Assert.Contains(Place<NewFurnace>(items[2], floor.transform.position + new Vector3(0f, 0.2f, -0.5f)).welds, w => w is ObjectWeld);
            }
            finally
            {
                System.Console.SetOut(console);
            }
            Assert.DoesNotContain("not accounted for", log.ToString());

            WaitFor(() => !SaveManager.Instance.isLoading);
            Input("key Escape", "wait 2", "click saveButton", "wait 5");
            WaitFor(() => SaveManager.Instance.saveCompleted && !SaveManager.Instance.isSaving, 300);
            string saved = string.Concat(System.Array.ConvertAll(System.IO.Directory.GetFiles(SaveManager.Instance.objectsSavePath, "objectinfo*", System.IO.SearchOption.AllDirectories), System.IO.File.ReadAllText));
            foreach (string item in items)
            {
                Assert.Equal(2, Inventory.Instance.GetAmountOfObject(item));
                Assert.Contains(item, saved);
            }
        }

        // An electric furnace, a steel wall and an advanced crusher are placed from the hotbar; the furnace's control panel
        // switch (with its click) and its screen each answer to the player looking at them.
        [Fact]
        public void SteelWallElectricFurnaceAndAdvancedCrusherArePlacedFromTheHotbar()
        {
            StartNewGame();
            Frames(10);
            Vector3 spot = Aiming.Ground(3f);
            PlaceableObject furnace = Place<PlaceableObject>("Objects/Electric/Furnace/ElectricFurnace", spot);
            Assert.True(Vector3.Distance(furnace.transform.position, spot) < 0.05f, "placed at " + furnace.transform.position);
            PlaceableObject wall = Place<PlaceableObject>("Objects/NewBaseObjects/Steel/Wall/Wall_Steel", Aiming.Ground(2.5f, -3.5f));
            Assert.Equal(1.5f, wall.transform.position.y, 2);
            Place<Game.ObjectScripts.AdvancedCrusher>("Objects/AdvancedCrusher/AdvancedCrusher", Aiming.Ground(2.5f, 3f));

            Ear ear = new GameObject("Ear").AddComponent<Ear>();
            Aiming.At(furnace.transform.Find("UCP/Switch").position);
            Input("wait 2", "key E", "wait 2");
            Assert.True(((Game.Programming.MVariable_Conditional)furnace.variables[0]).GetValue());
            Assert.True(ear.clips.ContainsKey("PanelOn"));
            Aiming.At(furnace.transform.Find("UCP/Main").position);
            Input("wait 2", "key E", "wait 2");
            Assert.True(Game.UI.ObjectInventoryDisplay.Instance.isOpen);
        }

        // The build point key turns a wall in hand to its next build point, the one on its east end: aimed at the ground, the
        // wall is placed standing on that end.
        [Fact]
        public void BuildPointKeySwitchesAWallsBuildPointAndTheWallIsPlacedByIt()
        {
            const string Wall = "Objects/NewBaseObjects/Wood/Wall/Wall_Wood";
            StartNewGame();
            Inventory.Instance.AddItemToInventory(Wall, 1, false, true);
            Input("key Alpha2", "key Alpha1");
            WaitFor(() => BuildingSystem.Instance.isBuilding);
            Vector3 spot = Aiming.Ground(3.5f);
            Aiming.At(spot);
            Input("wait 2", "key B", "wait 2");
            Aiming.At(spot);
            Input("wait 2", "mouse 0", "wait 2");
            PlaceableObject wall = Assert.Single(Aiming.Placed(Wall));
            Assert.Equal("BuildPoint_East", wall.buildPoints[1].name);
            Assert.True(Vector3.Distance(wall.buildPoints[1].transform.position, spot) < 0.05f, "east end at " + wall.buildPoints[1].transform.position);
            Assert.True(Vector3.Angle(wall.transform.right, Vector3.down) < 1f, "wall's east towards " + wall.transform.right);
        }

        // A foundation turned with the turn key, then two more each aimed past the east edge of the one before: each snaps
        // level and flush beside it, turned as it is.
        [Fact]
        public void FoundationsSnapLevelAndFlushBesideATurnedOne()
        {
            StartNewGame();
            Inventory.Instance.AddItemToInventory(Foundation, 3, false, true);
            Input("key Alpha2", "key Alpha1");
            WaitFor(() => BuildingSystem.Instance.isBuilding);
            Input("hold E 30", "wait 60");
            Aiming.At(Aiming.Ground(4f));
            Input("wait 2", "mouse 0", "wait 2");
            PlaceableObject last = Assert.Single(Aiming.Placed(Foundation));
            Assert.InRange(Vector3.Angle(last.transform.right, Vector3.right), 10f, 80f);
            for (int n = 2; n <= 3; n++)
            {
                Aiming.At(last.transform.position + last.transform.right * 3.2f - last.transform.up * 0.2f);
                Input("wait 2", "mouse 0", "wait 2");
                List<PlaceableObject> placed = Aiming.Placed(Foundation);
                Assert.Equal(n, placed.Count);
                PlaceableObject next = placed[n - 1];
                Assert.True(Vector3.Distance(next.transform.position, last.transform.position + last.transform.right * 3f) < 0.01f, "snapped at " + next.transform.position);
                Assert.True(Quaternion.Angle(next.transform.rotation, last.transform.rotation) < 0.1f, "turned " + next.transform.eulerAngles);
                last = next;
            }
        }

        [Fact]
        public void FoundationIsRefusedWhereItOverlapsOrHangsInTheAir()
        {
            StartNewGame();
            Inventory.Instance.AddItemToInventory(Foundation, 3, false, true);
            Input("key Alpha2", "key Alpha1");
            WaitFor(() => BuildingSystem.Instance.isBuilding);
            Vector3 spot = Aiming.Ground(3.5f);
            Aiming.At(spot);
            Input("wait 2", "mouse 0", "wait 2");
            PlaceableObject first = Assert.Single(Aiming.Placed(Foundation));

            // With snapping held off (left control), a second one aimed on the ground beside the first overlaps it.
            UnityEngine.Input.SetKey(KeyCode.LeftControl, true);
            Aiming.At(spot + new Vector3(2f, 0f, -1.6f));
            Input("wait 3", "mouse 0", "wait 2");
            UnityEngine.Input.SetKey(KeyCode.LeftControl, false);
            Assert.Same(first, Assert.Single(Aiming.Placed(Foundation)));

            // Aimed at the sky it is held in front of the view, with no ground under it.
            Aiming.At(PlayerCamera.Instance.pCameraTransform.position + new Vector3(0f, 5f, 2f));
            Input("wait 3", "mouse 0", "wait 2");
            Assert.Single(Aiming.Placed(Foundation));
            Assert.Equal(2, Inventory.Instance.GetAmountOfObject(Foundation));
        }
    }
}
