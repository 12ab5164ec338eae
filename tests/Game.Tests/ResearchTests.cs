using System.Linq;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.ObjectScripts;
using Game.Player;
using Game.Research;
using Game.UI;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class ResearchTests : GameRun
    {
        private readonly Xunit.Abstractions.ITestOutputHelper output;
        public ResearchTests(Xunit.Abstractions.ITestOutputHelper o) { output = o; }

        // A new game with a research station placed at (70, 0, 61), its front facing the player at (70, 1, 59.5).
        private ResearchStation Station()
        {
            StartNewGame();
            WaitFor(() => Time.timeScale > 0f);
            ((Canvas)Host.Wiring.Get(Game.UI.VariableDisplay.Instance, "canvas")).enabled = false;
            Host.Wiring.Set(PlayerControl.Instance, "punchLayerMask", (LayerMask)(-1797));
            Host.Wiring.Set(Game.Interaction.InteractionManager.Instance, "objectDetectionLayerMask", (LayerMask)(-1797));
            PlaceableObject station = ObjectManager.Instance.CreateNonFunctionalObject("Objects/ResearchStation/ResearchStation");
            station.transform.position = new Vector3(70f, 0f, 61f);
            Look(0f);
            Frames(2);
            return (ResearchStation)station;
        }

        // Stands the player in front of the station, x to the side of its centre.
        private static void Look(float x)
        {
            PlayerControl.Instance.transform.position = new Vector3(70f + x, 1f, 59.5f);
            PlayerControl.Instance.transform.rotation = Quaternion.identity;
            Frames(1);
        }

        [Fact]
        public void ScienceAtAStationResearchesATechnology()
        {
            ResearchStation station = Station();
            Transform ri = ResearchInterface.Instance.transform;
            output.WriteLine("ri children " + string.Join(",", Enumerable.Range(0, ri.childCount).Select(i => ri.GetChild(i).name + ":" + ri.GetChild(i).gameObject.activeInHierarchy + ":" + ri.GetChild(i).childCount)) + " active " + ri.gameObject.activeInHierarchy);
            Input("key E");
            output.WriteLine("open " + ResearchInterface.Instance.isOpen);
            Input("click Research_IntermediateMachines", "key Escape");
            output.WriteLine("active " + ResearchManager.Instance.pActiveResearchGroup?.groupName + " open " + ResearchInterface.Instance.isOpen);
            Inventory.Instance.AddItemToInventory("Components/ScienceToken/ScienceToken_Blue", 10, false);
            output.WriteLine("tokens " + Inventory.Instance.GetAmountOfObject("Components/ScienceToken/ScienceToken_Blue"));
            Look(-0.6f);
            EngineLoop.FrameDelta = 0.25f;
            for (int i = 0; i < 10; i++)
            {
                Input("key E", "wait 9");
            }
            output.WriteLine("blue " + ResearchManager.Instance.pBlueAmount + " tokens " + Inventory.Instance.GetAmountOfObject("Components/ScienceToken/ScienceToken_Blue"));
            WaitFor(() => ResearchManager.Instance.pActiveResearchGroup == null, 700);
            output.WriteLine("unlocked " + ResearchManager.Instance.GetResearchGroup("Intermediate Machines").isUnlocked);
            foreach (System.Exception e in EngineLoop.Exceptions.Take(10)) output.WriteLine(string.Join("\n", e.ToString().Split('\n').Take(6)));
        }
    }
}
