using System;
using System.Linq;
using Game.ObjectScripts;
using Game.Player;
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
        private static string Toggle => "key " + SettingsManager.Instance.pKey_ToggleProgramming;

        // Looks at a port in programming mode and clicks it: a link starts there, or the started one ends there.
        private static void Click(Component port)
        {
            Aiming.At(port.transform.position);
            Input("wait 2", "mouse 0");
        }

        // A device's value port asks "Set Value" (left) or "Get Value" (right): pressed on, the mouse moved right and let go,
        // a link starts from the value.
        private static void GetValue(MVariableBase variable)
        {
            Aiming.At(variable.outputPoint.transform.position);
            Input("wait 2", FormattableString.Invariant($"drag {UnityEngine.Screen.width / 2},{UnityEngine.Screen.height / 2} {UnityEngine.Screen.width / 2 + 100},{UnityEngine.Screen.height / 2}"));
            Assert.True(LinkManager.Instance.isLinking);
        }

        // Looks at a part of a device and presses the interact key, held for the given frames.
        private static void Use(Component part, int frames = 1)
        {
            Aiming.At(part.transform.position);
            Input("wait 2", "hold E " + frames);
        }

        // Opens a value in programming mode (interact on its port) and, with the panel open, runs the given input.
        private static void Panel(Component port, params string[] lines)
        {
            Aiming.At(port.transform.position);
            Input("wait 2", "key E");
            Assert.True(Game.UI.VariableDisplay.Instance.isOpen);
            Input(lines);
            Input("key E");
        }

        // In a computer's view, moves the mouse until the cursor rests on the point (the view leans toward the cursor).
        private static string Point(Vector3 world)
        {
            Vector2 at = UnityEngine.Input.mousePosition;
            for (int i = 0; i < 12; i++)
            {
                Vector2 seen = PlayerCamera.Instance.pPlayerCam.WorldToScreenPoint(world);
                if (i > 0 && Vector2.Distance(seen, at) < 0.5f)
                {
                    break;
                }
                at += (seen - at) * 0.7f;
                Input(FormattableString.Invariant($"point {at.x:0.#},{at.y:0.#}"));
            }
            return FormattableString.Invariant($"{at.x:0.#},{at.y:0.#}");
        }

        // In programming mode, looks at the computer's screen and opens it.
        private static void Open(Computer computer)
        {
            Aiming.At(computer.transform.Find("Interact").position);
            Input("wait 2", "key E", "wait 2");
            Assert.True(ProgrammingManager.Instance.editingComputer);
        }

        // Leaves the computer view (interact with the cursor on nothing) and programming mode.
        private static void Close()
        {
            Input("point 0,0", "key E", Toggle);
            Assert.False(ProgrammingManager.Instance.editingComputer);
            Assert.False(ProgrammingManager.Instance.programmingMode);
        }

        // Shows the block's category in the library (interact on its button) and drags the block onto a grid cell.
        private static VirtualObject AddBlock(Computer computer, string block, Vector2 cell)
        {
            VirtualObject template = FunctionLibrary.Instance.GetVirtualObjectByName(block);
            Point(FunctionLibrary.Instance.GetComponentsInChildren<TMPro.TextMeshPro>().First(t => t.text == template.objectCategory).transform.parent.position);
            Input("key E");
            string to = Point(computer.GetGridPosition(cell)), from = Point(FunctionLibrary.Instance.functionToModel[template].transform.position);
            Input("drag " + from + " " + to);
            Assert.Equal(block, computer.virtualObjects.Last().GetType().Name);
            return computer.virtualObjects.Last();
        }

        // In a computer's view, clicks one port and then another.
        private static void Wire(Component from, Component to)
        {
            Point(from.transform.position);
            Input("mouse 0");
            Point(to.transform.position);
            Input("mouse 0");
        }

        // In a computer's view, opens a number (interact on its port), clicks into the panel's field, types and clicks
        // off the field (on the panel's title), which enters it; interact closes the panel.
        private static void Enter(MVariableBase number, string value)
        {
            Point(number.inputPoint.transform.position);
            string field = "ValueDisplay_Number(Clone)/InputField";
            Input("key E", "point " + field, "mouse 0", "type " + field + " " + value, "point varNameText", "mouse 0", "key E");
        }

        // Places a computer, a button and a light and programs: button press → computer input 1 → value controller's
        // push, a Not block's output (true) → controller input, controller output → computer output 1 → light "Is on?".
        private static (Button, PointLight) BuildButtonLightProgram()
        {
            Computer computer = Place<Computer>("Objects/Computers/2x2/Computer_2x2", Aiming.Ground(2.5f));
            Button button = Place<Button>("Objects/Button/Button", Aiming.Ground(2.5f, 1f));
            PointLight light = Place<PointLight>("Objects/PointLight/PointLight", Aiming.Ground(2.5f, 2f));
            Input(Toggle);
            Assert.True(ProgrammingManager.Instance.programmingMode);

            Click(button.events[0].outputPoint);
            Click(computer.computerport_inputs[0].inputPoint);
            Click(computer.computerport_outputs[0].outputPoint);
            Click(light.variables[0].inputPoint);

            Open(computer);
            Function_ValueController controller = (Function_ValueController)AddBlock(computer, "Function_ValueController", new Vector2(2f, 27f));
            VirtualObject not = AddBlock(computer, "Function_Not", new Vector2(10f, 27f));
            Wire(computer.computerport_inputs[0].outputPoint, controller.functions[0].inputPoint);
            Wire(not.variables[1].outputPoint, controller.input.inputPoint);
            Wire(controller.output.outputPoint, computer.computerport_outputs[0].inputPoint);
            Close();
            Assert.Equal(5, LinkManager.Instance.linkCount);
            return (button, light);
        }

        [Fact]
        public void ButtonPressRunsAValueControllerThatSwitchesOnALight()
        {
            StartFastWorld();
            (Button button, PointLight light) = BuildButtonLightProgram();
            MVariable_Conditional lightOn = (MVariable_Conditional)light.variables[0];
            Frames(10);
            Assert.False(lightOn.GetValue());
            Use(button, 2);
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
            Use(Assert.Single(UnityEngine.Object.FindObjectsOfType<Button>()), 2);
            WaitFor(() => lightOn.GetValue(), 60);
            NoExceptions();
        }

        // Every port of a 2x2 and a 4x4 computer takes a link clicked at its centre (with no link being drawn, so the screen's
        // interact box is there): from each input to a button's press, from each output to the other computer's first input.
        [Fact]
        public void EachPortOfA2x2AndA4x4ComputerTakesALinkClickedAtItsCentre()
        {
            StartFastWorld();
            Computer small = Place<Computer>("Objects/Computers/2x2/Computer_2x2", Aiming.Ground(2.5f));
            Computer large = Place<Computer>("Objects/Computers/4x4/Computer_4x4", Aiming.Ground(2.5f, 1.8f));
            Button button = Place<Button>("Objects/Button/Button", Aiming.Ground(2.5f, -1.5f));
            Input(Toggle);
            int links = 0;
            foreach (MComputerPort_Input port in small.computerport_inputs.Concat(large.computerport_inputs))
            {
                Click(port.inputPoint);
                Click(button.events[0].outputPoint);
                Assert.Equal(++links, LinkManager.Instance.linkCount);
            }
            foreach ((Computer from, Computer to) in new[] { (small, large), (large, small) })
            {
                foreach (MComputerPort_Output port in from.computerport_outputs)
                {
                    Click(port.outputPoint);
                    Click(to.computerport_inputs[0].inputPoint);
                    Assert.Equal(++links, LinkManager.Instance.linkCount);
                }
            }
            Open(small);
            NoExceptions();
        }

        // A button's held state linked straight to a light: the light follows the button while it is held.
        [Fact]
        public void HeldButtonValueDrivesALightThroughAVariableLink()
        {
            StartFastWorld();
            Button button = Place<Button>("Objects/Button/Button", Aiming.Ground(2.5f, 1f));
            PointLight light = Place<PointLight>("Objects/PointLight/PointLight", Aiming.Ground(2.5f, 2f));
            MVariable_Conditional lightOn = (MVariable_Conditional)light.variables[0];
            Input(Toggle);
            GetValue(button.variables[0]);
            Click(lightOn.inputPoint);
            Assert.Equal(1, LinkManager.Instance.linkCount);
            Input(Toggle);

            bool litWhileHeld = false;
            lightOn.onValueChanged += () => litWhileHeld |= lightOn.GetValue() && UnityEngine.Input.GetKey(SettingsManager.Instance.pKey_Interact);
            Use(button, 5);
            Frames(5);
            Assert.True(litWhileHeld);
            Assert.False(lightOn.GetValue());
            Assert.False(light.transform.Find("Light").GetComponent<Light>().enabled);
            NoExceptions();
        }

        // Links only join matching kinds and types, never into a read-only value, and a value input takes one link.
        [Fact]
        public void LinksAreRefusedBetweenMismatchedOrReadOnlyPoints()
        {
            StartFastWorld();
            Button button = Place<Button>("Objects/Button/Button", Aiming.Ground(2.5f, 1f));
            Button other = Place<Button>("Objects/Button/Button", Aiming.Ground(3.5f, 1f));
            PointLight light = Place<PointLight>("Objects/PointLight/PointLight", Aiming.Ground(2.5f, 2f));
            MVariableBase held = button.variables[0];
            MVariableBase lightOn = light.variables[0];
            MVariableBase lightColor = light.variables[1];
            LinkManager links = LinkManager.Instance;

            Assert.False(links.IsLinkValid(button.events[0].outputPoint, lightOn.inputPoint));
            Assert.False(links.IsLinkValid(held.outputPoint, lightColor.inputPoint));
            Assert.False(links.IsLinkValid(lightOn.outputPoint, other.variables[0].inputPoint));
            Assert.True(links.IsLinkValid(held.outputPoint, lightOn.inputPoint));

            Input(Toggle);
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
            Switch lever = Place<Switch>("Objects/Switch/Switch", Aiming.Ground(2.5f, -1f));
            Door door = Place<Door>("Objects/Door/Door", Aiming.Ground(2.5f, 0.5f));
            MVariable_Conditional isOpen = (MVariable_Conditional)door.variables[0];
            HingeJoint hinge = door.GetComponent<HingeJoint>();
            Input(Toggle);
            GetValue(lever.variables[0]);
            Click(isOpen.inputPoint);
            Input(Toggle);

            Game.Interaction.InteractableObject toggle = lever.GetComponent<Game.Interaction.InteractableObject>();
            Use(lever);
            Frames(5);
            Assert.True(isOpen.GetValue());
            Assert.Equal(90f, hinge.spring.targetPosition);
            Assert.Equal("switch off", toggle.pActionTitle);
            Use(lever);
            Frames(5);
            Assert.False(isOpen.GetValue());
            Assert.Equal(0f, hinge.spring.targetPosition);

            Door other = Place<Door>("Objects/Door/Door", Aiming.Ground(2.5f, -2.5f));
            Use(other.transform.Find("HandleBack"));
            Frames(2);
            Assert.True(((MVariable_Conditional)other.variables[0]).GetValue());
            Assert.Equal(-90f, other.GetComponent<HingeJoint>().spring.targetPosition);
            Teleport(other.transform.position + new Vector3(0.8f, 1f, 2.5f));
            Use(other.transform.Find("HandleFront"));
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
            DigitalClock clock = Place<DigitalClock>("Objects/DigitalClock/DigitalClock", Aiming.Ground(2.5f, 1f));
            UnityEngine.UI.Text face = clock.transform.Find("Canvas/Time").GetComponent<UnityEngine.UI.Text>();
            Assert.Equal("17-58", face.text);
            Screen screen = Place<Screen>("Objects/Screen/Screen", Aiming.Ground(2.5f, 2f));
            Computer computer = Place<Computer>("Objects/Computers/2x2/Computer_2x2", Aiming.Ground(2.5f));
            Input(Toggle);
            GetValue(clock.variables[0]);
            Click(computer.computerport_inputs[0].inputPoint);
            Click(computer.computerport_outputs[0].outputPoint);
            Click(screen.variables[0].inputPoint);
            Open(computer);
            VirtualObject convert = AddBlock(computer, "Function_ConvertToText", new Vector2(2f, 27f));
            Wire(computer.computerport_inputs[0].outputPoint, convert.variables[0].inputPoint);
            Wire(convert.variables[1].outputPoint, computer.computerport_outputs[0].inputPoint);
            Close();
            Assert.Equal(4, LinkManager.Instance.linkCount);

            // Programming took a few in-game minutes: the clock is set back.
            Game.TimeManagement.TimeManager.Instance.SetTime(1758);
            MVariable_Conditional night = (MVariable_Conditional)clock.variables[1];
            WaitFor(() => Game.TimeManagement.TimeManager.Instance.time == 1801, 2000);
            Frames(5);
            Assert.Equal("18-01", face.text);
            Assert.True(night.GetValue());
            Assert.Equal("1801", screen.transform.Find("Canvas/Text").GetComponent<UnityEngine.UI.Text>().text);
            NoExceptions();
        }

        // The function library offers every block class the game has. A computer, opened in programming mode by looking at
        // its screen, divides through a Divide block shown on a screen, its numbers typed in the value panel, the numerator
        // an Add block's sum (the Add low on the grid, seen steeply): (8 + 4) / 4 gives 3; (8 - 7) / 0 gives 0 and the
        // block's divide-by-zero message.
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
            Input(Toggle);
            Click(computer.computerport_outputs[0].outputPoint);
            Click(screen.variables[0].inputPoint);
            Open(computer);
            VirtualObject divide = AddBlock(computer, "Function_Divide", new Vector2(2f, 27f));
            VirtualObject convert = AddBlock(computer, "Function_ConvertToText", new Vector2(10f, 27f));
            VirtualObject add = AddBlock(computer, "Function_Add", new Vector2(2f, 5f));
            Wire(divide.variables[2].outputPoint, convert.variables[0].inputPoint);
            Wire(convert.variables[1].outputPoint, computer.computerport_outputs[0].inputPoint);
            Wire(add.variables[2].outputPoint, divide.variables[0].inputPoint);
            Assert.Equal(4, LinkManager.Instance.linkCount);

            MVariable_Number second = (MVariable_Number)add.variables[1];
            MVariable_Number denominator = (MVariable_Number)divide.variables[1];
            UnityEngine.UI.Text shown = screen.transform.Find("Canvas/Text").GetComponent<UnityEngine.UI.Text>();
            Enter(add.variables[0], "8");
            Enter(second, "4");
            Enter(denominator, "4");
            Frames(5);
            Assert.Equal("3", shown.text);
            Assert.Empty(denominator.messages);
            Enter(second, "-7");
            Enter(denominator, "0");
            Frames(5);
            Assert.Equal("0", shown.text);
            Assert.Contains(denominator.messages, m => m.messageText == "Can't divide by zero");
            Close();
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
            Switch lever = Place<Switch>("Objects/Switch/Switch", Aiming.Ground(2.5f, -1f));
            VariableBlockObject block = Place<VariableBlockObject>("Objects/VariableBlock/VariableBlock", Aiming.Ground(2.5f, -0.5f));
            GarageDoor garage = Place<GarageDoor>("Objects/GarageDoor/GarageDoor", Aiming.Ground(2.5f, 1.5f));
            MVariable_Conditional isOpen = (MVariable_Conditional)garage.variables[0];
            Transform panel = garage.transform.Find("Door");
            Input(Toggle);
            GetValue(lever.variables[0]);
            Click(block.variables[0].inputPoint);
            GetValue(block.variables[0]);
            Click(isOpen.inputPoint);
            Assert.Equal(2, LinkManager.Instance.linkCount);
            Input(Toggle);

            Use(lever);
            Frames(5);
            Assert.True(isOpen.GetValue());
            Assert.False(garage.GetComponent<Pathfinding.NavmeshCut>().enabled);
            WaitFor(() => panel.localScale.z == 0.04f, 60);
            Use(lever);
            Frames(5);
            Assert.False(isOpen.GetValue());
            Assert.True(garage.GetComponent<Pathfinding.NavmeshCut>().enabled);
            WaitFor(() => panel.localScale.z == 1f, 60);
            NoExceptions();
        }

        // A link started from a garage door's "Set Value" side (its input: pressed on, the mouse moved left) ends on an
        // untyped variable block's port, which previews the door's type while hovered: the block's value feeds the door.
        [Fact]
        public void LinkStartedFromAGarageDoorsSetValueEndsOnAVariableBlock()
        {
            StartFastWorld();
            VariableBlockObject block = Place<VariableBlockObject>("Objects/VariableBlock/VariableBlock", Aiming.Ground(2.5f, -0.5f));
            GarageDoor garage = Place<GarageDoor>("Objects/GarageDoor/GarageDoor", Aiming.Ground(2.5f, 1.5f));
            InputPoint isOpen = garage.variables[0].inputPoint;
            Input(Toggle);
            Aiming.At(isOpen.transform.position);
            int x = UnityEngine.Screen.width / 2, y = UnityEngine.Screen.height / 2;
            Input("wait 2", FormattableString.Invariant($"drag {x},{y} {x - 100},{y}"));
            Assert.Same(isOpen, LinkManager.Instance.pStartInput);
            Click(block.variables[0].inputPoint);
            Assert.Equal(1, LinkManager.Instance.linkCount);
            Assert.Same(block.variables[0].outputPoint, Assert.Single(isOpen.connectedLinks).pUpstream);
            NoExceptions();
        }

        // An open garage door (its "Is open?" switched on in the value panel) is saved open: after loading it is open,
        // without its navmesh cut, and stands rolled up.
        [Fact]
        public void OpenGarageDoorIsLoadedOpen()
        {
            StartFastWorld();
            GarageDoor garage = Place<GarageDoor>("Objects/GarageDoor/GarageDoor", Aiming.Ground(2.5f));
            Input(Toggle);
            Panel(garage.variables[0].inputPoint, "click ValueDisplay_Conditional(Clone)/Button");
            Input(Toggle);
            Assert.True(((MVariable_Conditional)garage.variables[0]).GetValue());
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

        // A spot light switched on and its brightness slid in the value panel: the brightness sets its range and intensity
        // (at least 5 %, at most 100 % of its maxima).
        [Fact]
        public void SpotLightBrightnessSetsItsRangeWithinItsLimits()
        {
            StartFastWorld();
            Game.ObjectScripts.SpotLight spot = Place<Game.ObjectScripts.SpotLight>("Objects/SpotLight/SpotLight", Aiming.Ground(2.5f));
            Light light = spot.transform.Find("Light").GetComponent<Light>();
            string slider = "set ValueDisplay_Percentage(Clone)/Slider ";
            Input(Toggle);
            Panel(spot.variables[0].inputPoint, "click ValueDisplay_Conditional(Clone)/Button");
            Panel(spot.variables[2].inputPoint, slider + "50");
            Frames(2);
            Assert.True(light.enabled);
            Assert.Equal(10f, light.range, 3);
            Panel(spot.variables[2].inputPoint, slider + "0");
            Frames(2);
            Assert.Equal(1f, light.range, 3);
            Assert.Equal(0.09f, light.intensity, 3);
            Panel(spot.variables[2].inputPoint, slider + "150");
            Frames(2);
            Assert.Equal(20f, light.range, 3);
            NoExceptions();
        }
    }
}
