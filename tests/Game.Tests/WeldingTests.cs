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

        [Fact]
        public void WeldToolMovesAWallOntoAFoundationWeldsItAndUnweldsIt()
        {
            StartNewGame();
            Frames(10);
            PlaceableObject wall = Place<PlaceableObject>(Wall, Aiming.Ground(4f, -2f));
            PlaceableObject floor = Place<PlaceableObject>(Foundation, Aiming.Ground(3.5f, 2f));
            Assert.Contains(wall.welds, w => w is AnchorWeld);

            Inventory.Instance.AddItemToInventory("Tools/WeldTool/WeldTool", 1, false, true);
            Input("key Alpha2", "key Alpha1", "wait 2");
            Aiming.At(wall.transform.position - new Vector3(0f, 0.5f, 0.15f));
            Input("wait 2", "mouse 0", "wait 2");
            Vector3 onFloor = floor.transform.position + new Vector3(0f, 0.2f, 0f);
            Aiming.At(onFloor);
            Input("wait 10", "mouse 0", "wait 2");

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

        [Fact]
        public void WeldToolCarriesAWeldedPairTogetherAndFreesItFromTheGround()
        {
            StartNewGame();
            Frames(10);
            PlaceableObject left = Place<PlaceableObject>(Foundation, Aiming.Ground(4.5f, -1.5f));
            PlaceableObject right = Place<PlaceableObject>(Foundation, Aiming.Ground(4.5f, 1.5f));
            WeldingSystem.Instance.CreateObjectWeld(right, right.gameObject, left, left.gameObject, new Vector3(-1.5f, 0f, 0f), new Vector3(1.5f, 0f, 0f), new Vector3(-1f, 0f, 0f));
            Assert.Same(left.pCurrentWeldGroup, right.pCurrentWeldGroup);

            Inventory.Instance.AddItemToInventory("Tools/WeldTool/WeldTool", 1, false, true);
            Input("key Alpha2", "key Alpha1", "wait 2");
            Aiming.At(left.transform.position + new Vector3(0f, 0.2f, 0f));
            Input("wait 2", "mouse 0", "wait 2");
            Vector3 before = left.transform.position;
            Aiming.At(Aiming.Ground(2f, -3f));
            Input("wait 10", "mouse 0", "wait 2");

            // Both moved as one: the anchors to the ground broke, the weld between them held.
            Assert.True(Vector3.Distance(before, left.transform.position) > 1f, "left stayed at " + left.transform.position);
            Assert.Equal(3f, Vector3.Distance(left.transform.position, right.transform.position), 2);
            Assert.DoesNotContain(left.welds, w => w is AnchorWeld);
            Assert.DoesNotContain(right.welds, w => w is AnchorWeld);
            ObjectWeld kept = Assert.IsType<ObjectWeld>(Assert.Single(left.welds));
            Assert.Same(right, kept.GetOtherObject(left));
        }
    }
}
