using System.Collections.Generic;
using Game.Building;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Player;
using Game.Welding;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Aiming the player's view and finding what was placed, for the building, welding, conveyor and power tests.
    internal static class Aiming
    {
        // Turns the player (yaw) and its camera (pitch) so the view ray passes through the target.
        public static void At(Vector3 target)
        {
            Transform cam = PlayerCamera.Instance.pCameraTransform;
            Vector3 d = target - cam.position;
            PlayerControl.Instance.transform.rotation = Quaternion.Euler(0f, System.MathF.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
            cam.localRotation = Quaternion.Euler(-System.MathF.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg, 0f, 0f);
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

            // Holding right click on a placed object takes it down and gives it back.
            Aiming.At(first.transform.position + new Vector3(0f, 0.2f, 0f));
            Input("hold Mouse1 40", "wait 2");
            Assert.Same(second, Assert.Single(Aiming.Placed(Foundation)));
            Assert.Equal(1, Inventory.Instance.GetAmountOfObject(Foundation));
        }

        // Takes the item into the hotbar's first slot, equips it and places it where the player aims.
        private static PlaceableObject PlaceFromHotbar(string assetPath, Vector3 spot)
        {
            Inventory.Instance.AddItemToInventory(assetPath, 1, false, true);
            Input("key Alpha2", "key Alpha1");
            WaitFor(() => BuildingSystem.Instance.isBuilding);
            Aiming.At(spot);
            Input("wait 2", "mouse 0", "wait 2");
            Assert.False(BuildingSystem.Instance.isBuilding);
            return Assert.Single(Aiming.Placed(assetPath));
        }

        // An electric furnace, a steel wall and an advanced crusher are placed from the hotbar; the furnace's control panel
        // switch and its screen each answer to the player looking at them.
        [Fact]
        public void SteelWallElectricFurnaceAndAdvancedCrusherArePlacedFromTheHotbar()
        {
            StartNewGame();
            Frames(10);
            Vector3 spot = Aiming.Ground(3f);
            PlaceableObject furnace = PlaceFromHotbar("Objects/Electric/Furnace/ElectricFurnace", spot);
            Assert.True(Vector3.Distance(furnace.transform.position, spot) < 0.05f, "placed at " + furnace.transform.position);
            PlaceableObject wall = PlaceFromHotbar("Objects/NewBaseObjects/Steel/Wall/Wall_Steel", Aiming.Ground(2.5f, -3.5f));
            Assert.Equal(1.5f, wall.transform.position.y, 2);
            Assert.IsType<Game.ObjectScripts.AdvancedCrusher>(PlaceFromHotbar("Objects/AdvancedCrusher/AdvancedCrusher", Aiming.Ground(2.5f, 3f)));

            Aiming.At(furnace.transform.Find("UCP/Switch").position);
            Input("wait 2", "key E", "wait 2");
            Assert.True(((Game.Programming.MVariable_Conditional)furnace.variables[0]).GetValue());
            Aiming.At(furnace.transform.Find("UCP/Main").position);
            Input("wait 2", "key E", "wait 2");
            Assert.True(Game.UI.ObjectInventoryDisplay.Instance.isOpen);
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
