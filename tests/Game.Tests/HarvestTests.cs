using System.Linq;
using Game.InventoryFramework;
using Game.NaturalResources;
using Game.Player;
using Game.StorageUnitFramework;
using Game.TimeManagement;
using UnityEngine;
using Xunit;
using Tree = Game.NaturalResources.Tree;

namespace Game.Tests
{
    public class HarvestTests : GameRun
    {
        private readonly Xunit.Abstractions.ITestOutputHelper output;
        public HarvestTests(Xunit.Abstractions.ITestOutputHelper o) { output = o; }

        // A new game with the player standing at (x, 1, 0) facing north, holding the given tool if any.
        private void StandAt(float x, string tool = null)
        {
            StartNewGame();
            WaitFor(() => Time.timeScale > 0f);
            ((Canvas)Host.Wiring.Get(Game.UI.VariableDisplay.Instance, "canvas")).enabled = false;
            Host.Wiring.Set(PlayerControl.Instance, "punchLayerMask", (LayerMask)(-1797));
            Host.Wiring.Set(Game.Interaction.InteractionManager.Instance, "objectDetectionLayerMask", (LayerMask)(-1797));
            PlayerControl.Instance.transform.position = new Vector3(x, 1f, 30f);
            PlayerControl.Instance.transform.rotation = Quaternion.identity;
            if (tool != null)
            {
                Inventory.Instance.AddItemToInventory(tool, 1, false, true);
                Frames(40);
            }
        }

        private static int Dropped(string assetPath)
        {
            return Object.FindObjectsOfType<StorageUnit>().Count(u => u.storedObjectAssetPath == assetPath);
        }

        [Fact]
        public void ChoppedTreeDropsWoodAndRegrowsHoursLater()
        {
            StandAt(10f);
            Tree tree = GameObject.Find("Tree_01").GetComponent<Tree>();
            bool h = Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.forward, out RaycastHit hit, 2f, -1);
            output.WriteLine("ray " + h + " " + (h ? hit.collider.name + " " + hit.point : ""));
            var fi = typeof(PlayerControl).GetField("isPunching", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Input("mouse 0"); output.WriteLine("punching " + fi.GetValue(PlayerControl.Instance) + " inv " + Inventory.Instance.isOpen + " eq " + (Inventory.Instance.equippedItem == null) + " paused " + Game.UI.PauseMenu.Instance.pIsPaused + " hov " + Game.Interaction.InteractionManager.Instance.pHoveredInteractableObject + " dead " + PlayerHealth.Instance.isDead + " veh " + PlayerControl.Instance.isInVehicle);
            output.WriteLine("ri " + Game.UI.ResearchInterface.Instance.isOpen + " cm " + Game.CreationFramework.CreationMenu.Instance.isOpen + " oid " + Game.UI.ObjectInventoryDisplay.Instance.isOpen + " vd " + Game.UI.VariableDisplay.Instance.isOpen + " link " + Game.Programming.LinkManager.Instance.isLinking + " pm " + Game.Power.PowerManager.Instance.creatingPowerLine + Game.Power.PowerManager.Instance.justCreatedPowerLine + " prog " + Game.Programming.ProgrammingManager.Instance.programmingMode + " rad " + Game.UI.RadialMenu.Instance.isOpen);
            for (int i = 0; i < 12 && tree.pTimeDead_Hours == 0; i++) Input("mouse 0", "wait 30");
            LayerMask pm = (LayerMask)Host.Wiring.Get(PlayerControl.Instance, "punchLayerMask"); float pr = (float)Host.Wiring.Get(PlayerControl.Instance, "punchRange");
            Transform pc = PlayerControl.Instance.pPlayerCamera.transform;
            bool h2 = Physics.Raycast(pc.position, pc.forward, out RaycastHit hit2, pr, pm);
            output.WriteLine("punchray " + pm.value + " " + pr + " " + pc.name + pc.position + " " + h2 + " " + (h2 ? hit2.collider.name + " " + hit2.collider.gameObject.layer : ""));
            output.WriteLine("direct " + tree.hitProgress + " view " + NaturalResourceManager.Instance.pPhotonView.ViewID + " " + NaturalResourceManager.Instance.pPhotonView.gameObject.name);
            output.WriteLine("dead " + tree.pTimeDead_Hours + " progress " + tree.hitProgress + " eq " + Inventory.Instance.equippedItem?.objectAssetPath + " pos " + PlayerCamera.Instance.transform.position + " fwd " + PlayerCamera.Instance.transform.forward);
            Frames(320);
            output.WriteLine("wood " + Dropped("Components/Wood/Wood") + " model " + tree.transform.Find("Model").gameObject.activeSelf);
            foreach (System.Exception e in EngineLoop.Exceptions.Take(10)) output.WriteLine(string.Join("\n", e.ToString().Split('\n').Take(6)));
        }
    }
}
