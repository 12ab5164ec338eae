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

        public static void TempUi() // TEMP until the inventory's item prefabs exist
        {
            GameObject item = Resources.Load<GameObject>("Tmp/Item");
            foreach (string f in new[] { "hotBarItemPrefab", "itemPrefab" })
            {
                System.Reflection.FieldInfo fi = typeof(Inventory).GetField(f, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                if (fi != null) fi.SetValue(Inventory.Instance, item);
            }
        }

        public static List<PlaceableObject> Placed(string assetPath)
        {
            return ObjectManager.Instance.objects.FindAll(o => o != null && o.pPrefabAssetPath == assetPath);
        }
    }

    public class BuildingTests : GameRun
    {
        private const string Foundation = "Objects/NewBaseObjects/Wood/Foundation/Foundation_Wood";

        static void Dbg()
        {
            var bs = BuildingSystem.Instance;
            var t = typeof(BuildingSystem);
            var fl = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            var ct = (CollisionTracker)t.GetField("colTracker", fl).GetValue(bs);
            var act = (System.Collections.IList)t.GetField("activeObjectSnapPoints", fl).GetValue(bs);
            System.Console.WriteLine("DBG template " + bs.pTemplateObject.transform.position + " rot " + bs.pTemplateObject.transform.eulerAngles + " cols " + string.Join(",", ct.activeCollisions.ConvertAll(x => x.name)) + " snaps " + act.Count + " grounded " + bs.IsFoundationGrounded() + " cam " + PlayerCamera.Instance.pCameraTransform.position + " clone " + bs.pColDetectionObject.position + " " + bs.pColDetectionObject.localScale + " trig " + bs.pColDetectionObject.GetComponent<Collider>().isTrigger);
        }

        [Fact]
        public void FoundationsArePlacedFromTheHotbarAnchoredSnappedAndDeconstructed()
        {
            StartNewGame();
            Aiming.TempUi();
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
            Input("wait 2");
            Dbg();
            Input("mouse 0", "wait 2");
            List<PlaceableObject> both = Aiming.Placed(Foundation);
            Assert.Equal(2, both.Count);
            PlaceableObject second = both.Find(o => o != first);
            Assert.True(Vector3.Distance(second.transform.position, first.transform.position + new Vector3(3f, 0f, 0f)) < 0.01f, "snapped at " + second.transform.position);
            Assert.Equal(0, Inventory.Instance.GetAmountOfObject(Foundation));
            Assert.False(BuildingSystem.Instance.isBuilding);

            // Holding right click on a placed object takes it down and gives it back.
            Aiming.At(first.transform.position + new Vector3(0f, 0.2f, 0f));
            Input("wait 1");
            Transform c = PlayerCamera.Instance.transform;
            RaycastHit h; bool ok = Physics.Raycast(c.position, c.forward, out h, 4f, -1);
            System.Console.WriteLine("DBG2 " + ok + " " + (ok ? h.collider.name + " " + h.collider.gameObject.layer + " " + h.distance : "") + " equipped " + (Inventory.Instance.equippedItem != null) + " " + c.position + " " + second.transform.position);
            Input("hold Mouse1 40", "wait 2");
            var im = Game.Interaction.InteractionManager.Instance; var fl = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            typeof(Game.Interaction.InteractionManager).GetMethod("UpdateHover", fl).Invoke(im, null);
            System.Console.WriteLine("DBG3 mask " + ((LayerMask)typeof(Game.Interaction.InteractionManager).GetField("objectDetectionLayerMask", fl).GetValue(im)).value + (im != null) + " " + (im != null ? im.enabled + " hold " + typeof(Game.Interaction.InteractionManager).GetField("holdTime", fl).GetValue(im) + " hov " + typeof(Game.Interaction.InteractionManager).GetField("hoveredPlaceableObj", fl).GetValue(im) : "") + " paused " + Game.UI.PauseMenu.Instance.pIsPaused + " inv " + Inventory.Instance.isOpen + " res " + Game.UI.ResearchInterface.Instance.isOpen + " oid " + Game.UI.ObjectInventoryDisplay.Instance.isOpen + " cm " + Game.CreationFramework.CreationMenu.Instance.isOpen + " vd " + Game.UI.VariableDisplay.Instance.isOpen + " veh " + PlayerControl.Instance.isInVehicle + " prog " + Game.Programming.ProgrammingManager.Instance.programmingMode + " " + Game.Programming.ProgrammingManager.Instance.editingComputer);
            Assert.Same(second, Assert.Single(Aiming.Placed(Foundation)));
            Assert.Equal(1, Inventory.Instance.GetAmountOfObject(Foundation));
        }
    }
}
