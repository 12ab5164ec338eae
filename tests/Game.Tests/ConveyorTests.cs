using System.Collections.Generic;
using Game.Building;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Manufacturing;
using Game.ObjectScripts;
using Game.StorageUnitFramework;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class ConveyorTests : GameRun
    {
        private const string Belt = "Objects/ConveyorBelt/ConveyorBelt";
        private const string Wood = "Components/Wood/Wood";

        private static List<StorageUnit> DroppedNear(Vector3 point)
        {
            List<StorageUnit> near = new List<StorageUnit>();
            foreach (StorageUnit unit in Object.FindObjectsOfType<StorageUnit>())
            {
                if (unit.storedObjectAssetPath == Wood && unit.GetComponentInParent<ConveyorItem>() == null && Vector3.Distance(unit.transform.position, point) < 1f)
                {
                    near.Add(unit);
                }
            }
            return near;
        }

        [Fact]
        public void BeltLaidFromAMergerToASplitterCarriesAnItemIntoTheSplitter()
        {
            StartNewGame();
            Frames(10);
            ItemMerger merger = Place<ItemMerger>("Objects/ItemMerger/ItemMerger", Aiming.Ground(4f, -2f));
            ItemSplitter splitter = Place<ItemSplitter>("Objects/ItemSplitter/ItemSplitter", Aiming.Ground(4f, 2f));
            Inventory.Instance.AddItemToInventory(Belt, 1, false, true);
            Input("key Alpha2", "key Alpha1");
            WaitFor(() => BuildingSystem.Instance.isBuilding);

            // Click the merger's output, then the splitter's input: one belt joins them.
            Aiming.At(merger.machOuts[0].transform.position);
            Input("wait 2", "mouse 0", "wait 2");
            Aiming.At(splitter.machIns[0].transform.position);
            Input("wait 5", "mouse 0", "wait 2");
            NewConveyorBelt belt = (NewConveyorBelt)Assert.Single(Aiming.Placed(Belt));
            Assert.Same(belt.pInputTransferPoint, merger.machOuts[0].linkedInput);
            Assert.Same(belt.pOutputTransferPoint, splitter.machIns[0].linkedOutput);
            Assert.False(BuildingSystem.Instance.isBuilding);
            float length = belt.GetConveyorLength();
            Assert.InRange(length, 2f, 4f);

            // An item put into the merger rides the belt at its speed and leaves through the splitter's output.
            merger.machIns[0].AddItem(Wood);
            Input("wait 30");
            Assert.Single(belt.GetComponentsInChildren<ConveyorItem>());
            Vector3 drop = splitter.machOuts[1].transform.position + new Vector3(0f, 0f, -0.4f);
            Assert.Empty(DroppedNear(drop));
            WaitFor(() => DroppedNear(drop).Count == 1, (int)(length / belt.pItemSpeed * 60f) + 30);
            Assert.Empty(belt.GetComponentsInChildren<ConveyorItem>());
        }

        [Fact]
        public void SplitterTakesTurnsBetweenItsOutputsAndMergerPassesItemsOn()
        {
            StartNewGame();
            Frames(10);
            ItemMerger merger = Place<ItemMerger>("Objects/ItemMerger/ItemMerger", Aiming.Ground(4f, -3f));
            ItemSplitter splitter = Place<ItemSplitter>("Objects/ItemSplitter/ItemSplitter", Aiming.Ground(4f, 3f));
            Frames(20);
            Vector3 mergerDrop = merger.machOuts[0].transform.position + new Vector3(0.4f, 0f, 0f);
            Vector3 rightDrop = splitter.machOuts[1].transform.position + new Vector3(0f, 0f, -0.4f);
            Vector3 leftDrop = splitter.machOuts[0].transform.position + new Vector3(0f, 0f, 0.4f);

            // Either merger input hands the item to its one output, which drops it when nothing is linked.
            Assert.True(merger.machIns[1].CanAcceptItems(Wood));
            merger.machIns[1].AddItem(Wood);
            Frames(2);
            Assert.Single(DroppedNear(mergerDrop));
            Assert.False(merger.machIns[0].CanAcceptItems(Wood));

            // The splitter starts on its right output, then alternates (each item is seen as it drops; outputs throw them clear).
            splitter.machIns[0].AddItem(Wood);
            Frames(2);
            Assert.Single(DroppedNear(rightDrop));
            Frames(18);
            splitter.machIns[0].AddItem(Wood);
            Frames(2);
            Assert.Single(DroppedNear(leftDrop));
        }
    }
}
