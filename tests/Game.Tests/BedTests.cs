/*
 * Tests in the running game that a held E on a bed placed ahead of the player acts only at night.
 * At 2300 the hold jumps the clock to the next morning, counts one more day survived, clears the
 * player's ready-to-sleep flag and makes the bed his respawn bed, which the death screen then
 * uses. At 1200 the bed only shows a refusal and changes none of these. BedAhead builds the scene
 * both tests share and returns the bed once it is the hovered interactable.
 */
using Game.Interaction;
using Game.ObjectScripts;
using Game.Player;
using Game.TimeManagement;
using Game.UI;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Sleeping in a bed (jobs 4, 6 and 13): the player's hold on a placed bed ends the night and sets the respawn bed.
    public class BedTests : GameRun
    {
        // A bed placed on the ground ahead of the player, who looks at it at the given time.
        internal static Bed BedAhead(int time)
        {
            // Placing waits until loading is done and game time runs, since a paused or loading
            // game would not take the placement or the look input.
            WaitFor(() => !Saving.SaveManager.Instance.isLoading && Time.timeScale > 0f);
            Vector3 at = ItemRun.Ahead(2.5f);
            Bed bed = Place<Bed>("Objects/Bed/Bed", new Vector3(at.x, 0f, at.z));
            TimeManager.Instance.SetTime(time);
            Input("look 0 -10", "look 0 0");
            // The helper fails here, before any hold, if the bed is not the object the interaction
            // manager reports as hovered.
            Assert.Equal(bed.GetComponent<InteractableObject>(), InteractionManager.Instance.pHoveredInteractableObject);
            return bed;
        }

        [Fact]
        public void HoldingInteractOnABedAtNightEndsTheNightAndRespawnsThePlayerThere()
        {
            StartNewGame();
            Bed bed = BedAhead(2300);
            int days = TimeManager.Instance.daysSurvived;
            Input("hold E 80");
            // A clock of 600 or 601 is accepted, so it may have moved on by one after landing on
            // the morning.
            Assert.InRange(TimeManager.Instance.time, 600, 601);
            Assert.Equal(days + 1, TimeManager.Instance.daysSurvived);
            Assert.False(PlayerControl.Instance.pNetworkedPlayer.pReadyToSleep);
            Assert.Equal(bed, PlayerHealth.Instance.respawnBed);

            // Longer frames make the waits of 200 frames below cover more game time.
            EngineLoop.FrameDelta = 0.1f;
            WaitFor(() => !DeathScreen.Instance.bootScreenActive && PlayerMovement.Instance.canMove, 200);
            // Losing 200 health is expected to kill the player, as the wait for isDead to clear
            // below needs.
            PlayerHealth.Instance.ChangeHealth(-200f);
            Input("wait 30", "click deathButton");
            WaitFor(() => !PlayerHealth.Instance.isDead, 200);
            // The respawn lands exactly on the bed's RespawnPoints/Left child.
            Assert.Equal(bed.transform.Find("RespawnPoints/Left").position, PlayerControl.Instance.transform.position);
        }

        [Fact]
        public void InTheDayTheBedOnlyAnswers()
        {
            StartNewGame();
            BedAhead(1200);
            Assert.Equal("You can only use this at night", HUDSystem.Instance.pActionText.text);
            Input("hold E 80");
            Assert.False(PlayerControl.Instance.pNetworkedPlayer.pReadyToSleep);
            Assert.Null(PlayerHealth.Instance.respawnBed);
        }
    }
}
