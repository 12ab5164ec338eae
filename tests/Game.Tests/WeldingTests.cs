using Game.Building;
using Game.Equipping;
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

        // The weld tool crafted from the Tools tab (its ingredients given) takes a foundation's anchor off, then lays a wall onto
        // the foundation and welds it there, then takes that weld off. A weld's indicator stands along the weld's normal out of
        // what is welded, so holding right click on it removes only the weld: the wall and the foundation stay placed.
        [Fact]
        public void CraftedWeldToolMovesAWallOntoAFoundationWeldsItAndRemovesTheWeldAndTheAnchor()
        {
            StartNewGame();
            Frames(10);
            PlaceableObject wall = Place<PlaceableObject>(Wall, Aiming.Ground(4f, -2f));
            Vector3 spot = Aiming.Ground(3.5f, 2f);
            PlaceableObject floor = Place<PlaceableObject>(Foundation, spot);
            AnchorWeld anchor = Assert.IsType<AnchorWeld>(Assert.Single(floor.welds));
            Assert.True(Vector3.Distance(anchor.object1WeldWorldPos, spot) < 0.05f, "anchor at " + anchor.object1WeldWorldPos);

            Inventory.Instance.AddItemToInventory("Components/SteelIngot/SteelIngot", 1, false);
            Inventory.Instance.AddItemToInventory("Components/CircuitBoard/CircuitBoard", 1, false);
            Input("key Tab", "click CraftingButton", "click button_Tools/Button");
            Assert.NotNull(CraftingTests.FindBox("tab_Tools", "Weld Tool"));
            Input("mouse 1", "key Tab", "wait 2");
            Assert.Equal("Tools/WeldTool/WeldTool", Inventory.Instance.equippedItem.objectAssetPath);

            // The foundation's anchor: its indicator stands up from the base's middle through the top.
            Aiming.At(anchor.object1WeldWorldPos + anchor.object1WeldWorldRot * 0.5f);
            Input("hold Mouse1 30", "wait 2");
            Assert.True(anchor.isDestroyed);
            Assert.Empty(floor.welds);
            Assert.Contains(floor, Aiming.Placed(Foundation));

            // Taken by its face, the wall lies on that face on the foundation, welded where it was set.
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

            // The weld's indicator stands out of the wall above it.
            Vector3 wallAt = wall.transform.position;
            Aiming.At(weld.object1WeldWorldPos + weld.object1WeldWorldRot * 0.5f);
            Input("hold Mouse1 30", "wait 2");
            Assert.True(weld.isDestroyed);
            Assert.Empty(wall.welds);
            Assert.Null(wall.pCurrentWeldGroup);
            Assert.Null(floor.pCurrentWeldGroup);
            Assert.Contains(wall, Aiming.Placed(Wall));
            Assert.Contains(floor, Aiming.Placed(Foundation));
            Assert.True(Vector3.Distance(wall.transform.position, wallAt) < 0.05f, "wall at " + wall.transform.position);
            Assert.Empty(EngineLoop.Exceptions);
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
            // Taken on its top beside the anchor's indicator (which stands in the middle).
            Aiming.At(left.transform.position + new Vector3(0.8f, 0.2f, -0.8f));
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

        // The player takes a wall with the weld tool and it is destroyed under him (as a robot's blows destroy it): the weld
        // stops, its ghost copies are gone, and the frames and the click that follow throw nothing.
        [Fact]
        public void AWeldWhoseObjectIsDestroyedStopsWithoutErrors()
        {
            StartNewGame();
            Frames(10);
            PlaceableObject wall = Place<PlaceableObject>(Wall, Aiming.Ground(4f, -2f));
            Inventory.Instance.AddItemToInventory("Tools/WeldTool/WeldTool", 1, false, true);
            Input("key Alpha2", "key Alpha1", "wait 2");
            WeldTool tool = Object.FindObjectOfType<WeldTool>();
            Aiming.At(wall.transform.position - new Vector3(0f, 0.5f, 0.15f));
            Input("wait 2", "mouse 0", "wait 2");
            Assert.True((bool)Host.Wiring.Get(tool, "isWelding"));
            Assert.NotNull(GameObject.Find("TemplateObjectsContainer"));

            wall.DestroyObject();
            Input("wait 5", "mouse 0", "wait 2");
            Assert.False((bool)Host.Wiring.Get(tool, "isWelding"));
            Assert.Null(GameObject.Find("TemplateObjectsContainer"));
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
