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

        // Places a computer, a button and a light and programs: button press → computer input 1 → value controller's
        // push, a Not block's output (true) → controller input, controller output → computer output 1 → light "Is on?".
        private static (Button, PointLight) BuildButtonLightProgram()
        {
            Computer computer = Place<Computer>("Objects/Computers/2x2/Computer_2x2", new Vector3(0f, 0f, 3f));
            Button button = Place<Button>("Objects/Button/Button", new Vector3(1f, 0f, 3f));
            PointLight light = Place<PointLight>("Objects/PointLight/PointLight", new Vector3(2f, 0f, 3f));
            Input("key " + SettingsManager.Instance.pKey_ToggleProgramming);
            Assert.True(ProgrammingManager.Instance.programmingMode);

            Link(button.events[0].outputPoint, computer.computerport_inputs[0].inputPoint);
            Link(computer.computerport_outputs[0].outputPoint, light.variables[0].inputPoint);

            Interact(computer, "Interact");
            Assert.True(ProgrammingManager.Instance.editingComputer);
            Function_ValueController controller = (Function_ValueController)AddBlock(computer, "Function_ValueController", new Vector2(0f, 29f));
            VirtualObject not = AddBlock(computer, "Function_Not", new Vector2(10f, 29f));
            Link(computer.computerport_inputs[0].outputPoint, controller.functions[0].inputPoint);
            Link(not.variables[1].outputPoint, controller.input.inputPoint);
            Link(controller.output.outputPoint, computer.computerport_outputs[0].inputPoint);
            Input("key " + SettingsManager.Instance.pKey_Interact);
            Assert.False(ProgrammingManager.Instance.editingComputer);
            Input("key " + SettingsManager.Instance.pKey_ToggleProgramming);
            Assert.Equal(5, LinkManager.Instance.linkCount);
            return (button, light);
        }

        private static void Press(Button button)
        {
            InteractableObject push = button.GetComponent<InteractableObject>();
            push.StartInteract();
            Frames(2);
            push.EndInteract();
        }

        [Fact]
        public void ButtonPressRunsAValueControllerThatSwitchesOnALight()
        {
            StartFastWorld();
            (Button button, PointLight light) = BuildButtonLightProgram();
            MVariable_Conditional lightOn = (MVariable_Conditional)light.variables[0];
            Frames(10);
            Assert.False(lightOn.GetValue());
            Press(button);
            WaitFor(() => lightOn.GetValue(), 60);
            Frames(2);
            Assert.True(light.transform.Find("Light").GetComponent<Light>().enabled);
            NoExceptions();
        }

        // The computer's blocks and every link are saved with the world and work again after loading.
        [Fact]
        public void ProgramIsSavedWithTheWorldAndRunsAfterLoading()
        {
            StartFastWorld();
            BuildButtonLightProgram();
            Time.timeScale = 1f;
            Game.Saving.SaveManager.Instance.SaveAndExit();
            WaitFor(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Menu" && !Game.Saving.SaveManager.Instance.isSaving, 600);
            Frames(30);
            Game.Saving.SaveManager.Instance.LoadSave(System.IO.Path.Combine(dataPath, "GameSaves", "Test World"), true, 0);
            WaitFor(() => Game.Player.PlayerControl.InstanceExists && Game.Saving.SaveManager.Instance.gameLoaded && !Game.Saving.SaveManager.Instance.isLoading);
            Frames(10);

            Computer computer = Assert.Single(UnityEngine.Object.FindObjectsOfType<Computer>());
            Assert.Equal(2, computer.virtualObjects.Count);
            Assert.Equal(5, LinkManager.Instance.linkCount);
            PointLight light = Assert.Single(UnityEngine.Object.FindObjectsOfType<PointLight>());
            MVariable_Conditional lightOn = (MVariable_Conditional)light.variables[0];
            Assert.False(lightOn.GetValue());
            Press(Assert.Single(UnityEngine.Object.FindObjectsOfType<Button>()));
            WaitFor(() => lightOn.GetValue(), 60);
            NoExceptions();
        }

        // Starts a link from a device's combined variable port: the radial menu opens, the mouse moves right to
        // "Get Value" and is released.
        private static void GetValue(MVariableBase variable)
        {
            UnityEngine.Input.SetMouseButton(0, true);
            Click(variable.outputPoint);
            Assert.True(Game.UI.RadialMenu.Instance.isOpen);
            UnityEngine.Input.SetMousePosition(new Vector3(UnityEngine.Screen.width / 2f + 50f, UnityEngine.Screen.height / 2f, 0f));
            Frames(1);
            UnityEngine.Input.SetMouseButton(0, false);
            Frames(1);
            Assert.True(LinkManager.Instance.isLinking);
        }

        // A button's held state linked straight to a light: the light follows the button while it is held.
        [Fact]
        public void HeldButtonValueDrivesALightThroughAVariableLink()
        {
            StartFastWorld();
            Button button = Place<Button>("Objects/Button/Button", new Vector3(1f, 0f, 3f));
            PointLight light = Place<PointLight>("Objects/PointLight/PointLight", new Vector3(2f, 0f, 3f));
            MVariable_Conditional lightOn = (MVariable_Conditional)light.variables[0];
            Input("key " + SettingsManager.Instance.pKey_ToggleProgramming);
            GetValue(button.variables[0]);
            Click(lightOn.inputPoint);
            Assert.Equal(1, LinkManager.Instance.linkCount);
            Input("key " + SettingsManager.Instance.pKey_ToggleProgramming);

            InteractableObject push = button.GetComponent<InteractableObject>();
            push.StartInteract();
            Frames(5);
            Assert.True(lightOn.GetValue());
            push.EndInteract();
            Frames(5);
            Assert.False(lightOn.GetValue());
            Assert.False(light.transform.Find("Light").GetComponent<Light>().enabled);
            NoExceptions();
        }

        // Links only join matching kinds and types, never into a read-only value, and a value input takes one link.
        [Fact]
        public void LinksAreRefusedBetweenMismatchedOrReadOnlyPoints()
        {
            StartFastWorld();
            Button button = Place<Button>("Objects/Button/Button", new Vector3(1f, 0f, 3f));
            Button other = Place<Button>("Objects/Button/Button", new Vector3(1f, 0f, 4f));
            PointLight light = Place<PointLight>("Objects/PointLight/PointLight", new Vector3(2f, 0f, 3f));
            MVariableBase held = button.variables[0];
            MVariableBase lightOn = light.variables[0];
            MVariableBase lightColor = light.variables[1];
            LinkManager links = LinkManager.Instance;

            Assert.False(links.IsLinkValid(button.events[0].outputPoint, lightOn.inputPoint));
            Assert.False(links.IsLinkValid(held.outputPoint, lightColor.inputPoint));
            Assert.False(links.IsLinkValid(lightOn.outputPoint, other.variables[0].inputPoint));
            Assert.True(links.IsLinkValid(held.outputPoint, lightOn.inputPoint));

            Input("key " + SettingsManager.Instance.pKey_ToggleProgramming);
            GetValue(held);
            Click(lightOn.inputPoint);
            Assert.Equal(1, links.linkCount);
            Assert.False(links.IsLinkValid(held.outputPoint, lightOn.inputPoint));
            Assert.False(links.IsLinkValid(other.variables[0].outputPoint, lightOn.inputPoint));
            NoExceptions();
        }
    }
}
