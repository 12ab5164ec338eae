using System.Linq;
using Game.InventoryFramework;
using Game.ObjectScripts;
using Game.StorageUnitFramework;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The tutorial's stages (job 29), played by input from the start of a new game.
    public class TutorialTests : ItemRun
    {
        private const string Campfire = "Objects/Campfire/Campfire";
        private const string IronOre = "Components/IronOre/IronOre";

        private static int Stage => TutorialSystem.Instance.pCurrentStage;

        // The player (moved by the host's teleport command) 1.5 units south of the point, looking at it.
        private static void Face(Vector3 at)
        {
            Teleport(new Vector3(at.x, 1f, at.z - 1.5f));
            Aiming.At(at);
        }

        // Walks up to each dropped item of that kind, looks at it and picks it up.
        private static void PickUp(string assetPath)
        {
            foreach (StorageUnit unit in Units().Where(u => u.storedObjectAssetPath == assetPath))
            {
                Face(unit.transform.position);
                Input("key E", "wait 2");
            }
        }

        // Ctrl-click on the item in the open inventory moves it to the first free hotbar slot; the inventory is closed and
        // the slot's key equips it.
        private static void Equip(string assetPath)
        {
            int slot = Inv.GetFirstFreeHotbarIndex();
            Input("point " + InvSlot(Inv.GetInventoryItemIndex(Item(assetPath))), "key LeftControl+Mouse0", "key Tab", "key Alpha" + (slot + 1));
        }

        private static void Craft(string itemName)
        {
            Input("click CraftingButton", "click button_Tools/Button");
            CraftingTests.FindBox("tab_Tools", itemName);
            Input("mouse 0");
        }

        // Drags a dropped item to a point and lets it fall there: standing between them, his eyes as far from the item as
        // from the point, the player holds the left button on the item and turns round to the point in small steps.
        private static void DragOnto(StorageUnit unit, Vector3 point)
        {
            WaitFor(() => unit.rb.velocity.magnitude < 0.05f, 600);
            Vector3 item = unit.transform.position, flat = new Vector3(point.x - item.x, 0f, point.z - item.z);
            float above = 1.7f - item.y, abovePoint = 1.7f - point.y, l = flat.magnitude;
            Vector3 stand = item + flat * ((l * l + abovePoint * abovePoint - above * above) / (2f * l * l));
            Teleport(new Vector3(stand.x, 1f, stand.z));
            Aiming.At(item);
            Input("wait 2");
            Vector3 eyes = Game.Player.PlayerCamera.Instance.pCameraTransform.position;
            Vector3 u = new Vector3(item.x - eyes.x, 0f, item.z - eyes.z).normalized, w = Vector3.Cross(Vector3.up, u);
            float from = System.MathF.Atan2(item.y - eyes.y, new Vector2(item.x - eyes.x, item.z - eyes.z).magnitude);
            float to = System.MathF.Atan2(point.y - eyes.y, new Vector2(point.x - eyes.x, point.z - eyes.z).magnitude);
            for (int i = 1; i <= 18; i++)
            {
                float turn = System.MathF.PI * i / 18f, pitch = Mathf.Lerp(from, to, i / 18f);
                Aiming.At(eyes + ((u * Mathf.Cos(turn) + w * Mathf.Sin(turn)) * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch)) * 5f, " Mouse0");
                Input("look 0 0 Mouse0", "look 0 0 Mouse0");
            }
            Input("hold Mouse0 20");
        }

        [Fact]
        public void ANewGamesTutorialIsPlayedToItsLastStage()
        {
            StartNewGame();
            WaitFor(() => Stage == 2, 2000);

            // The large tree falls after 24 punches and lies as four wood; sticks fall from the hits.
            Face(new Vector3(0f, 1f, 31.5f));
            for (int i = 0; i < 24; i++)
            {
                Input("mouse 0", "wait 40");
            }
            Frames(400);
            PickUp(Wood);
            PickUp("Components/Stick/Stick");
            Assert.Equal(3, Stage);

            Input("key Tab");
            Assert.Equal(4, Stage);
            Craft("Campfire");
            Assert.Equal(6, Stage);
            Input("click InventoryButton");
            Assert.Equal(7, Stage);
            Equip(Campfire);
            Assert.Equal(9, Stage);
            Aiming.At(Aiming.Ground(3f));
            Input("wait 2", "mouse 0", "wait 2");
            Assert.Equal(10, Stage);

            // Eight punches break a piece of iron ore off the patch.
            Campfire fire = Object.FindObjectOfType<Campfire>();
            Face(new Vector3(20f, 0.1f, 31.5f));
            for (int i = 0; i < 8; i++)
            {
                Input("mouse 0", "wait 40");
            }
            PickUp(IronOre);
            Assert.Equal(11, Stage);

            // Lit from before it; the ore is thrown from half a metre to its right (leaving the player's body it is pushed
            // left) onto the fire. With no friction here it slides off beyond it (out of its cook trigger), so the player
            // drags it back over the fire and lets it fall in, where it smelts into an ingot.
            Face(fire.transform.Find("Light").position);
            Input("key E", "key Tab");
            Equip(IronOre);
            Vector3 cook = fire.transform.Find("Cook").position;
            Face(cook + new Vector3(0.6f, 0f, 0f));
            Input("key G");
            Assert.Equal(12, Stage);
            DragOnto(Units().Single(u => u.storedObjectAssetPath == IronOre), cook + new Vector3(0f, 0.4f, 0f));
            WaitFor(() => Units().Any(u => u.storedObjectAssetPath == Steel), 1200);
            Frames(100);
            PickUp(Steel);
            Assert.Equal(13, Stage);

            Input("key Tab");
            Craft("Pickaxe");
            Assert.Equal(14, Stage);
            Input("key Tab");
            WaitFor(() => Stage == 16, 1500);
        }
    }
}
