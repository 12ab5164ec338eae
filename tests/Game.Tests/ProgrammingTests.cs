using System;
using System.Linq;
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.Interaction;
using Game.ObjectScripts;
using Game.Programming;
using Game.Settings;
using UnityEngine;
using Xunit;
using Button = Game.ObjectScripts.Button;
using Screen = Game.ObjectScripts.Screen;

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

        // A switch's on-state linked to a door's "Is open?" swings the door open and shut with each flip; used by hand
        // from its back, the door swings the other way and the next use closes it.
        [Fact]
        public void SwitchLinkedToADoorOpensAndClosesIt()
        {
            StartFastWorld();
            Switch lever = Place<Switch>("Objects/Switch/Switch", new Vector3(1f, 0f, 3f));
            Door door = Place<Door>("Objects/Door/Door", new Vector3(3f, 0f, 3f));
            MVariable_Conditional isOpen = (MVariable_Conditional)door.variables[0];
            HingeJoint hinge = door.GetComponent<HingeJoint>();
            Input("key " + SettingsManager.Instance.pKey_ToggleProgramming);
            GetValue(lever.variables[0]);
            Click(isOpen.inputPoint);
            Input("key " + SettingsManager.Instance.pKey_ToggleProgramming);

            InteractableObject toggle = lever.GetComponent<InteractableObject>();
            toggle.StartInteract();
            Frames(5);
            Assert.True(isOpen.GetValue());
            Assert.Equal(90f, hinge.spring.targetPosition);
            Assert.Equal("switch off", toggle.pActionTitle);
            toggle.StartInteract();
            Frames(5);
            Assert.False(isOpen.GetValue());
            Assert.Equal(0f, hinge.spring.targetPosition);

            Door other = Place<Door>("Objects/Door/Door", new Vector3(5f, 0f, 3f));
            Interact(other, "HandleBack");
            Frames(2);
            Assert.True(((MVariable_Conditional)other.variables[0]).GetValue());
            Assert.Equal(-90f, other.GetComponent<HingeJoint>().spring.targetPosition);
            Interact(other, "HandleFront");
            Frames(2);
            Assert.False(((MVariable_Conditional)other.variables[0]).GetValue());
            Assert.Equal(0f, other.GetComponent<HingeJoint>().spring.targetPosition);
            NoExceptions();
        }

        // A digital clock shows the time as HH-MM and gives it, and whether it is night, to programs on each in-game minute;
        // its time passed through a computer's Convert To Text block appears on a screen.
        [Fact]
        public void DigitalClockTimeAppearsOnAScreenThroughAComputer()
        {
            StartFastWorld();
            Game.TimeManagement.TimeManager.Instance.SetTime(1758);
            DigitalClock clock = Place<DigitalClock>("Objects/DigitalClock/DigitalClock", new Vector3(1f, 0f, 3f));
            UnityEngine.UI.Text face = clock.transform.Find("Canvas/Time").GetComponent<UnityEngine.UI.Text>();
            Assert.Equal("17-58", face.text);
            Screen screen = Place<Screen>("Objects/Screen/Screen", new Vector3(2f, 0f, 3f));
            Computer computer = Place<Computer>("Objects/Computers/2x2/Computer_2x2", new Vector3(0f, 0f, 3f));
            Input("key " + SettingsManager.Instance.pKey_ToggleProgramming);
            GetValue(clock.variables[0]);
            Click(computer.computerport_inputs[0].inputPoint);
            Link(computer.computerport_outputs[0].outputPoint, screen.variables[0].inputPoint);
            Interact(computer, "Interact");
            VirtualObject convert = AddBlock(computer, "Function_ConvertToText", new Vector2(0f, 29f));
            Link(computer.computerport_inputs[0].outputPoint, convert.variables[0].inputPoint);
            Link(convert.variables[1].outputPoint, computer.computerport_outputs[0].inputPoint);
            Input("key " + SettingsManager.Instance.pKey_Interact);
            Input("key " + SettingsManager.Instance.pKey_ToggleProgramming);
            Assert.Equal(4, LinkManager.Instance.linkCount);

            MVariable_Conditional night = (MVariable_Conditional)clock.variables[1];
            WaitFor(() => Game.TimeManagement.TimeManager.Instance.time == 1801, 2000);
            Frames(5);
            Assert.Equal("18-01", face.text);
            Assert.True(night.GetValue());
            Assert.Equal("1801", screen.transform.Find("Canvas/Text").GetComponent<UnityEngine.UI.Text>().text);
            NoExceptions();
        }

        // The function library offers every block class the game has. A computer, opened by looking at its screen, divides
        // through a Divide block shown on a screen: 12 / 4 gives 3; 1 / 0 gives 0 and the block's divide-by-zero message.
        [Fact]
        public void DivideBlockShowsItsQuotientOnAScreenAndRefusesZero()
        {
            StartFastWorld();
            string[] offered = FunctionLibrary.Instance.functionToModel.Keys.Select(v => v.GetType().Name).OrderBy(n => n).ToArray();
            string[] written = typeof(Function_Divide).Assembly.GetTypes().Where(t => typeof(VirtualObject).IsAssignableFrom(t) && t.Name.StartsWith("Function_"))
                .Select(t => t.Name).OrderBy(n => n).ToArray();
            Assert.Equal(28, written.Length);
            Assert.Equal(written, offered);
            Computer computer = Place<Computer>("Objects/Computers/2x2/Computer_2x2", Aiming.Ground(2.5f));
            Screen screen = Place<Screen>("Objects/Screen/Screen", Aiming.Ground(2.5f, 2f));
            Input("key " + SettingsManager.Instance.pKey_ToggleProgramming);
            Link(computer.computerport_outputs[0].outputPoint, screen.variables[0].inputPoint);
            Input("key " + SettingsManager.Instance.pKey_ToggleProgramming);
            Aiming.At(computer.transform.Find("Interact").position);
            Input("wait 2", "key " + SettingsManager.Instance.pKey_Interact, "wait 2", "key " + SettingsManager.Instance.pKey_ToggleProgramming);
            Assert.True(ProgrammingManager.Instance.editingComputer);
            VirtualObject divide = AddBlock(computer, "Function_Divide", new Vector2(0f, 29f));
            VirtualObject convert = AddBlock(computer, "Function_ConvertToText", new Vector2(10f, 29f));
            Link(divide.variables[2].outputPoint, convert.variables[0].inputPoint);
            Link(convert.variables[1].outputPoint, computer.computerport_outputs[0].inputPoint);
            Input("key " + SettingsManager.Instance.pKey_Interact, "key " + SettingsManager.Instance.pKey_ToggleProgramming);
            Assert.False(ProgrammingManager.Instance.editingComputer);
            Assert.Equal(3, LinkManager.Instance.linkCount);

            MVariable_Number numerator = (MVariable_Number)divide.variables[0];
            MVariable_Number denominator = (MVariable_Number)divide.variables[1];
            UnityEngine.UI.Text shown = screen.transform.Find("Canvas/Text").GetComponent<UnityEngine.UI.Text>();
            numerator.SetValue(12d);
            denominator.SetValue(4d);
            Frames(5);
            Assert.Equal("3", shown.text);
            Assert.Empty(denominator.messages);
            numerator.SetValue(1d);
            denominator.SetValue(0d);
            Frames(5);
            Assert.Equal("0", shown.text);
            Assert.Contains(denominator.messages, m => m.messageText == "Can't divide by zero");
            NoExceptions();
        }

        // A distance sensor gives the distance to the first thing ahead of it (straight up here) ten times a second, and
        // 500 with an error message when nothing is within range.
        [Fact]
        public void DistanceSensorMeasuresToTheNearestThingAheadOrReportsOutOfRange()
        {
            StartFastWorld();
            DistanceSensor sensor = Place<DistanceSensor>("Objects/DistanceSensor/DistanceSensor", new Vector3(20f, 0.1f, 20f));
            MVariable_Number dist = (MVariable_Number)sensor.variables[0];
            Frames(10);
            Assert.Equal(500d, dist.GetValue());
            Assert.Contains(dist.messages, m => m.messageText == "Maximum range exceeded");
            GameObject slab = new GameObject("Slab");
            slab.AddComponent<BoxCollider>().size = new Vector3(2f, 0.5f, 2f);
            slab.transform.position = new Vector3(20f, 3.5f, 20f);
            Frames(10);
            Assert.Equal(3d, dist.GetValue(), 3);
            NoExceptions();
        }

        // A tripwire's beam beeps (and fires "On tripped") for a dropped item passing through it, not for any other body.
        [Fact]
        public void TripwireTripsForDroppedItemsOnly()
        {
            StartFastWorld();
            Tripwire wire = Place<Tripwire>("Objects/Tripwire/Tripwire", new Vector3(20f, 0f, 20f));
            AudioSource beep = wire.transform.Find("Beep").GetComponent<AudioSource>();
            GameObject crate = new GameObject("Crate");
            crate.AddComponent<Rigidbody>().isKinematic = true;
            crate.AddComponent<BoxCollider>();
            crate.transform.position = new Vector3(20f, 0.5f, 23f);
            Frames(5);
            Assert.False(beep.isPlaying);
            Game.StorageUnitFramework.StorageUnitManager.Instance.CreateStorageUnit("Components/Wood/Wood", 100f, new Vector3(20f, 0.5f, 25f), Quaternion.identity);
            Frames(5);
            Assert.True(beep.isPlaying);
            NoExceptions();
        }

        // A switch's state passed through a variable block (which takes the type it is given) to a garage door's "Is open?":
        // the door rolls up (its depth shrinks to 0.04, the navmesh cut is lifted) and rolls down again.
        [Fact]
        public void SwitchThroughAVariableBlockRollsAGarageDoorUpAndDown()
        {
            StartFastWorld();
            Switch lever = Place<Switch>("Objects/Switch/Switch", new Vector3(1f, 0f, 3f));
            VariableBlockObject block = Place<VariableBlockObject>("Objects/VariableBlock/VariableBlock", new Vector3(2f, 0f, 3f));
            GarageDoor garage = Place<GarageDoor>("Objects/GarageDoor/GarageDoor", new Vector3(5f, 0f, 3f));
            MVariable_Conditional isOpen = (MVariable_Conditional)garage.variables[0];
            Transform panel = garage.transform.Find("Door");
            Input("key " + SettingsManager.Instance.pKey_ToggleProgramming);
            GetValue(lever.variables[0]);
            Click(block.variables[0].inputPoint);
            GetValue(block.variables[0]);
            Click(isOpen.inputPoint);
            Assert.Equal(2, LinkManager.Instance.linkCount);
            Input("key " + SettingsManager.Instance.pKey_ToggleProgramming);

            InteractableObject toggle = lever.GetComponent<InteractableObject>();
            toggle.StartInteract();
            Frames(5);
            Assert.True(isOpen.GetValue());
            Assert.False(garage.GetComponent<Pathfinding.NavmeshCut>().enabled);
            WaitFor(() => panel.localScale.z == 0.04f, 60);
            toggle.StartInteract();
            Frames(5);
            Assert.False(isOpen.GetValue());
            Assert.True(garage.GetComponent<Pathfinding.NavmeshCut>().enabled);
            WaitFor(() => panel.localScale.z == 1f, 60);
            NoExceptions();
        }

        // An open garage door is saved open: after loading it is open, without its navmesh cut, and stands rolled up.
        [Fact]
        public void OpenGarageDoorIsLoadedOpen()
        {
            StartFastWorld();
            GarageDoor garage = Place<GarageDoor>("Objects/GarageDoor/GarageDoor", new Vector3(5f, 0f, 3f));
            ((MVariable_Conditional)garage.variables[0]).SetValue(true);
            Frames(30);
            Time.timeScale = 1f;
            Game.Saving.SaveManager.Instance.SaveAndExit();
            WaitFor(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Menu" && !Game.Saving.SaveManager.Instance.isSaving, 600);
            Frames(30);
            Game.Saving.SaveManager.Instance.LoadSave(System.IO.Path.Combine(dataPath, "GameSaves", "Test World"), true, 0);
            WaitFor(() => Game.Player.PlayerControl.InstanceExists && Game.Saving.SaveManager.Instance.gameLoaded && !Game.Saving.SaveManager.Instance.isLoading);
            Frames(2);
            GarageDoor loaded = Assert.Single(UnityEngine.Object.FindObjectsOfType<GarageDoor>());
            Assert.True(((MVariable_Conditional)loaded.variables[0]).GetValue());
            Assert.False(loaded.GetComponent<Pathfinding.NavmeshCut>().enabled);
            WaitFor(() => loaded.transform.Find("Door").localScale.z == 0.04f, 120);
            NoExceptions();
        }

        // A spot light's brightness sets its range and intensity (at least 5 %, at most 100 % of its maxima).
        [Fact]
        public void SpotLightBrightnessSetsItsRangeWithinItsLimits()
        {
            StartFastWorld();
            Game.ObjectScripts.SpotLight spot = Place<Game.ObjectScripts.SpotLight>("Objects/SpotLight/SpotLight", new Vector3(2f, 0f, 3f));
            Light light = spot.transform.Find("Light").GetComponent<Light>();
            ((MVariable_Conditional)spot.variables[0]).SetValue(true);
            MVariable_Percentage brightness = (MVariable_Percentage)spot.variables[2];
            brightness.SetValue(50f);
            Frames(2);
            Assert.True(light.enabled);
            Assert.Equal(10f, light.range, 3);
            brightness.SetValue(0f);
            Frames(2);
            Assert.Equal(1f, light.range, 3);
            Assert.Equal(0.09f, light.intensity, 3);
            brightness.SetValue(150f);
            Frames(2);
            Assert.Equal(20f, light.range, 3);
            NoExceptions();
        }
    }
}
