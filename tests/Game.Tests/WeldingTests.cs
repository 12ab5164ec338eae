using Game.Building;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Welding;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class WeldingTests : GameRun
    {
        private const string Foundation = "Objects/NewBaseObjects/Wood/Foundation/Foundation_Wood";
        private const string Wall = "Objects/NewBaseObjects/Wood/Wall/Wall_Wood";

        // The master's placement calls, as a build click ends in: a wall anchored to the ground.
        private static PlaceableObject PlaceWall(Vector3 groundPoint)
        {
            return BuildingSystem.Instance.PlaceObject_SurfaceAlignment(false, Wall, groundPoint + new Vector3(0f, 1.5f, 0f), Quaternion.identity, string.Empty, true, 0, string.Empty,
                Vector3.up, groundPoint, 0, string.Empty, new Vector3(0f, -1.5f, 0f));
        }

        static void Dbg(string tag)
        {
            var wt = Object.FindObjectOfType<Game.Equipping.WeldTool>();
            var fl = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            Transform c = Game.Player.PlayerCamera.Instance.transform;
            string hits = "";
            foreach (var hh in Physics.RaycastAll(c.position, c.forward, 8f, 1)) hits += hh.collider.name + "@" + hh.distance + " ";
            System.Console.WriteLine("DBG " + tag + " tool " + (wt != null) + (wt != null ? " welding " + typeof(Game.Equipping.WeldTool).GetField("isWelding", fl).GetValue(wt) + " eq " + wt.pIsEquipped : "") + " hits " + hits + " X " + string.Join(" || ", EngineLoop.Exceptions.ConvertAll(e => e.GetType().Name + ":" + e.Message + " @ " + e.StackTrace?.Split((char)10)[0])));
        }

        [Fact]
        public void WeldToolMovesAWallOntoAFoundationWeldsItAndUnweldsIt()
        {
            StartNewGame();
            Aiming.TempUi();
            Frames(10);
            PlaceableObject wall = PlaceWall(Aiming.Ground(4f, -2f));
            BuildingSystem.Instance.PlaceObject_Foundation(false, Foundation, Aiming.Ground(3.5f, 2f) + new Vector3(0f, 0.2f, 0f), Quaternion.identity, string.Empty, 0, string.Empty);
            Frames(2);
            PlaceableObject floor = Assert.Single(Aiming.Placed(Foundation));
            Assert.Contains(wall.welds, w => w is AnchorWeld);

            Inventory.Instance.AddItemToInventory("Tools/WeldTool/WeldTool", 1, false, true);
            Input("key Alpha2", "key Alpha1", "wait 2");
            Aiming.At(wall.transform.position - new Vector3(0f, 0.5f, 0.15f));
            Input("wait 2");
            Dbg("pre");
            Input("mouse 0", "wait 2");
            Dbg("post");
            Vector3 onFloor = floor.transform.position + new Vector3(0f, 0.2f, 0f);
            Aiming.At(onFloor);
            Input("wait 10");
            Dbg("pre2");
            Input("mouse 0", "wait 2");

            ObjectWeld weld = Assert.IsType<ObjectWeld>(Assert.Single(wall.welds));
            Assert.Same(floor, weld.GetOtherObject(wall));
            Assert.NotNull(wall.pCurrentWeldGroup);
            Assert.Same(wall.pCurrentWeldGroup, floor.pCurrentWeldGroup);
            Assert.True(Vector3.Distance(weld.object1WeldWorldPos, onFloor) < 0.05f, "weld at " + weld.object1WeldWorldPos);

            // Holding right click on the weld's indicator breaks the weld and the group.
            Aiming.At(weld.object1WeldWorldPos);
            Input("hold Mouse1 40", "wait 2");
            Assert.Empty(wall.welds);
            Assert.True(weld.isDestroyed);
            Assert.Null(wall.pCurrentWeldGroup);
            Assert.Null(floor.pCurrentWeldGroup);
        }
    }
}
