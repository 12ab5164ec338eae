/*
 * Tests drive a new game's player through scripted input and then read position, rotation, health
 * and vitals. StartOnOpenGround moves the player far from placed objects so movement is not
 * blocked. WaitForBoot steps frames at 0.1 s to get past loading and boot quickly, then puts the
 * step back to 1/60 s; tests that change the step themselves keep that value afterwards.
 */
using Game.Player;
using Game.TimeManagement;
using Game.UI;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Job 6: playing as the player (PlayerMovement, PlayerCamera, PlayerControl, PlayerHealth, DeathScreen, PauseMenu).
    public class PlayerTests : GameRun
    {
        private static Transform Player => PlayerControl.Instance.transform;

        // A new game, the player moved to open ground away from the world's objects.
        private void StartOnOpenGround()
        {
            StartNewGame();
            Player.position = new Vector3(0f, 1f, -600f);
            Frames(5);
        }

        // Waits out the loading screen and the boot screen, during which the player takes no damage.
        private static void WaitForBoot()
        {
            // At 0.1 s a frame the 3 s wait after loading takes about 30 frames instead of 180,
            // well inside the limit of 200.
            EngineLoop.FrameDelta = 0.1f;
            WaitFor(() => !LoadingScreen.Instance.loadingScreenShown && LoadingScreen.Instance.timeSinceLoadingDone > 3f && !DeathScreen.Instance.bootScreenActive, 200);
            EngineLoop.FrameDelta = 1f / 60f;
        }

        [Fact]
        public void PlayerWalksLooksSprintsJumpsPunchesAndPauses()
        {
            StartOnOpenGround();
            Vector3 start = Player.position;
            Input("hold W 60");
            float walked = Player.position.z - start.z;
            // Sixty frames of W at 1/60 s make one second, so this range is a walking speed of
            // about 3.5 to 5.1 per second.
            Assert.InRange(walked, 3.5f, 5.1f);

            // A mouse movement turns the view in the one frame it lasts.
            Input("look 20 10");
            float yaw = Player.eulerAngles.y;
            Assert.True(yaw > 1f);
            // Looking up gives a negative pitch, which localEulerAngles reads back wrapped into
            // 270 to 359.
            Assert.InRange(PlayerCamera.Instance.pCameraTransform.localEulerAngles.x, 270f, 359f);
            Input("wait 5");
            // Five idle frames leave the yaw unchanged, so the look input must not carry over.
            Assert.Equal(yaw, Player.eulerAngles.y);

            Vector3 beforeSprint = Player.position;
            Input("hold LeftShift+W 60");
            // In the same 60 frames a sprint must cover over 1.6 times the walking distance.
            Assert.True((Player.position - beforeSprint).magnitude > walked * 1.6f);
            Assert.True(PlayerHealth.Instance.currentStamina < 100f);

            Input("wait 30", "key Space", "wait 10");
            Assert.True(Player.position.y > 1.3f);
            WaitFor(() => PlayerMovement.Instance.isGrounded() && !PlayerMovement.Instance.pIsJumping, 120);

            Input("mouse 0");
            Assert.True(Player.Find("Audio/PunchWhoosh").GetComponent<AudioSource>().isPlaying);

            Input("wait 40", "key Escape");
            Assert.True(PauseMenu.Instance.pIsPaused);
            Vector3 paused = Player.position;
            Input("hold W 30");
            Assert.Equal(paused, Player.position);
            Input("click ResumeButton");
            Assert.False(PauseMenu.Instance.pIsPaused);
        }

        [Fact]
        public void DamageIsIgnoredWhileBootingThenZeroHealthKillsAndRespawnReturnsToSpawnPoint()
        {
            StartOnOpenGround();
            PlayerHealth.Instance.ChangeHealth(-50f);
            // Hit during boot, so the 50 damage is ignored and health stays full.
            Assert.Equal(100f, PlayerHealth.Instance.currentHealth);

            WaitForBoot();
            // From 100, the first 60 leaves 40; the second takes it to -20, which counts as dead.
            PlayerHealth.Instance.ChangeHealth(-60f);
            Assert.False(PlayerHealth.Instance.isDead);
            PlayerHealth.Instance.ChangeHealth(-60f);
            Assert.True(PlayerHealth.Instance.isDead);
            Assert.False(PlayerMovement.Instance.canMove);
            Input("wait 30");
            Vector3 body = Player.position;
            Input("hold W 20");
            // While dead, held movement keys do not move the body.
            Assert.Equal(body, Player.position);

            Input("click deathButton");
            WaitFor(() => !PlayerHealth.Instance.isDead, 200);
            Assert.Equal(100f, PlayerHealth.Instance.currentHealth);
            Assert.Equal(PlayerHealth.Instance.SpawnPoint.position, Player.position);
            // At 0.1 s a frame the 200 frames cover 20 s for movement to come back after respawn.
            EngineLoop.FrameDelta = 0.1f;
            WaitFor(() => PlayerMovement.Instance.canMove, 200);
        }

        [Fact]
        public void VitalsDrainEachInGameMinuteAtTheDifficultyRate()
        {
            LoadMenu();
            Input("click NewGameButton", "wait 60", "set NewGameMenu/vitalsDrainSlider 2", "type saveNameInputField Drain", "click createGameButton");
            WaitFor(() => PlayerControl.InstanceExists && Saving.SaveManager.Instance.gameLoaded);
            int minutes = 0;
            TimeManager.Instance.onNewMin += () => minutes++;
            EngineLoop.FrameDelta = 0.1f;
            // 150 frames of 0.1 s are 15 s, which should give about ten in-game minutes.
            Frames(150);
            Assert.InRange(minutes, 9, 11);
            // Each minute drains 0.03472 power and 0.0694 coolant, doubled by the slider's 2; ten
            // minutes leave about 99.31 power and 98.61 coolant.
            Assert.Equal(100f - minutes * 0.03472f * 2f, PlayerHealth.Instance.pCurrentPower, 3);
            Assert.Equal(100f - minutes * 0.0694f * 2f, PlayerHealth.Instance.pCurrentCoolant, 3);
        }
    }
}
