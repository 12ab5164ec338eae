using System;
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.Interaction;
using Game.ObjectScripts;
using Game.Programming;
using Game.Settings;
using UnityEngine;
using Xunit;
using Button = Game.ObjectScripts.Button;

namespace Game.Tests
{
    public class ProgrammingTests : MachineRun
    {
        // Clicks a link point, as the player does in programming mode.
        private static void Click(Component point)
        {
            point.GetComponent<InteractableObject>().StartInteract();
            Frames(1);
        }

        private static void Link(OutputPoint from, InputPoint to)
        {
            Click(from);
            Click(to);
        }

        // Drops a block from the function library on the open computer's grid.
        private static VirtualObject AddBlock(Computer computer, string block, Vector2 cell)
        {
            VirtualObject template = FunctionLibrary.Instance.GetVirtualObjectByName(block);
            VirtualObject placed = ProgrammingManager.Instance.CreateVirtualObject(computer, template, cell, GUIDManager.Instance.GenerateUniqueGUID(), true);
            Frames(1);
            return placed;
        }

        [Fact]
        public void ButtonPressRunsAValueControllerThatSwitchesOnALight()
        {
            StartFastWorld();
            Computer computer = Place<Computer>("Objects/Computers/2x2/Computer_2x2", new Vector3(0f, 0f, 3f));
            Button button = Place<Button>("Objects/Button/Button", new Vector3(1f, 0f, 3f));
            PointLight light = Place<PointLight>("Objects/PointLight/PointLight", new Vector3(2f, 0f, 3f));
            MVariable_Conditional lightOn = (MVariable_Conditional)light.variables[0];
            Input("key " + SettingsManager.Instance.pKey_ToggleProgramming);
            NoExceptions();
            Assert.True(ProgrammingManager.Instance.programmingMode, SettingsManager.Instance.pKey_ToggleProgramming + " inv " + Game.InventoryFramework.Inventory.Instance.isOpen + " pause " + Game.UI.PauseMenu.Instance.pIsPaused + " res " + Game.UI.ResearchInterface.Instance.isOpen + " var " + Game.UI.VariableDisplay.Instance.isOpen + " typ " + Game.Player.PlayerControl.Instance.pIsTypingInputField + " cre " + Game.CreationFramework.CreationMenu.Instance.isOpen);

            // Outside: the button's press event into the computer, the computer out to the light.
            Link(button.events[0].outputPoint, computer.computerport_inputs[0].inputPoint);
            Link(computer.computerport_outputs[0].outputPoint, lightOn.inputPoint);

            // Inside: the press pushes a Not block's output (true) through a value controller to the output port.
            Interact(computer, "Interact");
            Assert.True(ProgrammingManager.Instance.editingComputer);
            Function_ValueController controller = (Function_ValueController)AddBlock(computer, "Function_ValueController", new Vector2(0f, 29f));
            VirtualObject not = AddBlock(computer, "Function_Not", new Vector2(10f, 29f));
            Link(computer.computerport_inputs[0].outputPoint, controller.functions[0].inputPoint);
            Link(not.variables[1].outputPoint, controller.input.inputPoint);
            Link(controller.output.outputPoint, computer.computerport_outputs[0].inputPoint);
            Input("key Escape");
            Assert.False(ProgrammingManager.Instance.editingComputer);
            Assert.Equal(5, LinkManager.Instance.linkCount);

            Frames(10);
            Assert.False(lightOn.GetValue());
            InteractableObject push = button.GetComponent<InteractableObject>();
            push.StartInteract();
            Frames(2);
            push.EndInteract();
            Frames(30);
            Assert.True(lightOn.GetValue(), "held " + ((MVariable_Conditional)button.variables[0]).GetValue() + " not " + ((MVariable_Conditional)not.variables[1]).GetValue()
                + " in " + controller.input.GetValue() + " out " + controller.output.GetValue() + " outtype " + controller.output.specifiedVariableType
                + " port " + computer.computerport_outputs[0].ioType + "/" + computer.computerport_outputs[0].variableType + " in0 " + computer.computerport_inputs[0].ioType
                + " click " + button.transform.Find("ClickStart").GetComponent<AudioSource>().isPlaying + " links " + button.events[0].outputPoint.connectedLinks.Count + "/" + computer.computerport_inputs[0].inputPoint.connectedLinks.Count + "/" + computer.computerport_inputs[0].outputPoint.connectedLinks.Count + "/" + controller.functions[0].inputPoint.connectedLinks.Count
                + " same " + (computer.computerport_inputs[0].outputPoint.connectedLinks[0].pDownstream == controller.functions[0].inputPoint) + " " + (button.events[0].outputPoint.connectedLinks[0].pDownstream == computer.computerport_inputs[0].inputPoint)
                + "\n" + string.Join("\n", EngineLoop.Exceptions));
            WaitFor(() => lightOn.GetValue(), 60);
            Frames(2);
            Assert.True(light.transform.Find("Light").GetComponent<Light>().enabled);
            NoExceptions();
        }
    }
}
