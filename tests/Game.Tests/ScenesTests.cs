using System.Linq;
using Game.EntityFramework;
using Game.ObjectScripts;
using Game.Player;
using Game.Programming;
using Game.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // What the host's world scene holds for the in-game UI, seen through the game's own code.
    public class ScenesTests : MachineRun
    {
        // Escape in the computer closes the computer only: the programming manager flags the pause menu before it reads Escape.
        [Fact]
        public void EscapeInComputerClosesItWithoutPausing()
        {
            StartFastWorld();
            Computer computer = Place<Computer>("Objects/Computers/2x2/Computer_2x2", new Vector3(0f, 0f, 3f));
            Interact(computer, "Interact");
            Assert.True(ProgrammingManager.Instance.editingComputer);
            Input("key Escape", "wait 2");
            Assert.False(ProgrammingManager.Instance.editingComputer);
            Assert.False(PauseMenu.Instance.pIsPaused);
            NoExceptions();
        }

        // A damaged object in view gets a health node whose slider shows the health left.
        [Fact]
        public void DamagedObjectShowsHealthNode()
        {
            StartFastWorld();
            Transform player = PlayerControl.Instance.transform;
            PlaceableObject crusher = Place<PlaceableObject>("Objects/BasicCrusher/BasicCrusher", Vector3.Scale(player.position + player.forward * 4f, new Vector3(1f, 0f, 1f)));
            crusher.ChangeHealth(-crusher.pMaxHealth / 2f);
            Frames(5);
            Slider slider = ObjectHealthDisplay.Instance.GetComponentsInChildren<Slider>().Single();
            Assert.Equal(0.5f, slider.value, 3);
            NoExceptions();
        }
    }
}
