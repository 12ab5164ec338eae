/*
 * Drives a new game or the main menu by input and frames, then reads audio sources, managers and
 * HUD objects to check when sounds, music, effects, vitals, tutorial stages, pop-ups and tooltips
 * appear. Timing rests on EngineLoop.FrameDelta, the game time each frame advances: tests raise it
 * to cover seconds in few frames, so frames times delta gives the time waited. StartBooted is the
 * shared setup for tests that need the player in the world with the loading and boot screens gone.
 */
using System.Linq;
using Game.Audio;
using Game.Effects;
using Game.InventoryFramework;
using Game.Player;
using Game.Settings;
using Game.TimeManagement;
using Game.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // Jobs 28 (sound, music, effects) and 29 (HUD, tooltips, pop-ups, loading screen, tutorial).
    public class HudTests : GameRun
    {
        /// <summary>
        /// Only sources playing the named clip right now count, so a source still holding a
        /// finished clip is left out.
        /// </summary>
        private static AudioSource[] Playing(string clipName)
        {
            return Object.FindObjectsOfType<AudioSource>().Where(s => s.clip != null && s.clip.name == clipName && s.isPlaying).ToArray();
        }

        private void StartBooted()
        {
            StartNewGame();
            PlayerControl.Instance.transform.position = new Vector3(0f, 1f, -600f);
            // At 0.1 s a frame the 200-frame limit allows 20 s of game time for the screens to
            // clear and the death screen's volume multiplier to return to 1; the normal 1/60 s
            // step is restored after.
            EngineLoop.FrameDelta = 0.1f;
            WaitFor(() => !LoadingScreen.Instance.loadingScreenShown && !DeathScreen.Instance.bootScreenActive && SettingsManager.Instance.deathScreenVolumeMultiplier == 1f, 200);
            EngineLoop.FrameDelta = 1f / 60f;
        }

        [Fact]
        public void SoundsMusicAndEffectsAreAskedForAtTheirMoments()
        {
            StartBooted();
            Input("key Space");
            Assert.True(PlayerControl.Instance.transform.Find("Audio/Jump").GetComponent<AudioSource>().isPlaying);

            PlayerHealth.Instance.ChangeHealth(-80f);
            Assert.Single(Playing("SystemCritical"));

            EffectsManager.Instance.CreateSparks(Vector3.zero, Vector3.up);
            Assert.NotNull(GameObject.Find("sparksPrefab(Clone)"));

            // Host.Wiring sets the manager's playChance field to 1 so the start at the hour is not
            // left to chance, as in the music test below.
            Host.Wiring.Set(MusicManager.Instance, "playChance", 1f);
            // 759 is one minute before 800; the test expects sixteen frames of 0.1 s to carry the
            // clock into the eight o'clock start.
            TimeManager.Instance.SetTime(759);
            EngineLoop.FrameDelta = 0.1f;
            Frames(16);
            Assert.True(MusicManager.Instance.isPlaying);
        }

        [Fact]
        public void MusicStartsOnlyAtEightOrEighteenAndNeverOverATrack()
        {
            StartNewGame();
            Host.Wiring.Set(MusicManager.Instance, "playChance", 1f);
            // HourPassed is called by hand after each SetTime, so no frames run; neither 859 nor
            // 900 is a start time, so both calls must leave music off.
            TimeManager.Instance.SetTime(859);
            MusicManager.Instance.HourPassed();
            TimeManager.Instance.SetTime(900);
            MusicManager.Instance.HourPassed();
            Assert.False(MusicManager.Instance.isPlaying);
            TimeManager.Instance.SetTime(1800);
            MusicManager.Instance.HourPassed();
            Assert.True(MusicManager.Instance.isPlaying);
            AudioSource music = Object.FindObjectsOfType<AudioSource>().Single(s => s.isPlaying && s.clip != null && s.clip.name.StartsWith("Track"));
            AudioClip first = music.clip;
            MusicManager.Instance.HourPassed();
            Assert.Same(first, music.clip);
            MusicManager.Instance.StopTrack();
            Assert.False(MusicManager.Instance.isPlaying);
        }

        [Fact]
        public void ImpactSoundsFollowTheEffectsVolumeAndConcreteHasItsOwnClips()
        {
            // A wood item dropped from the hand sounds when it lands, at its volume (0.2) and the effects setting.
            StartBooted();
            Inventory.Instance.AddItemToInventory("Components/Wood/Wood", 1, false, true);
            // The Ear is created before the drop so its LateUpdate records the impact clip; it
            // keeps the last volume seen for each clip name.
            Ear ear = new GameObject("Ear").AddComponent<Ear>();
            Input("key Alpha1", "key G");
            Game.StorageUnitFramework.StorageUnit log = Object.FindObjectOfType<Game.StorageUnitFramework.StorageUnit>();
            WaitFor(() => ear.clips.Keys.Any(c => c.Contains("wood_impact")), 120);
            Assert.Equal(0.2f, log.transform.position.y, 2);
            // 0.2 × 1.5 = 0.3, checked to four decimals.
            Assert.Equal(0.2f * 1.5f, ear.clips.First(c => c.Key.Contains("wood_impact")).Value, 4);
            AudioManager.Instance.CreateImpactEffect(Vector3.one, AudioManager.ImpactType.Concrete, 0.4f, 1f);
            Assert.StartsWith("concrete_impact", GameObject.Find("Concrete").GetComponent<AudioSource>().clip.name);
        }

        // The world's wind plays from the start at the ambience setting, which the options change; distant sounds wait their turn.
        [Fact]
        public void AmbienceFollowsItsVolumeSetting()
        {
            StartBooted();
            Frames(1);
            AudioSource wind = GameObject.Find("NaturalResources/Ambience").GetComponent<AudioSource>();
            Assert.True(wind.isPlaying);
            Assert.Equal(0.1f * 1.8f, wind.volume, 4);
            // The first Escape brings up OptionsMenu for the set line; the second closes it, with
            // five frames after each.
            Input("key Escape", "wait 5", "set OptionsMenu/ambienceVolumeSlider 40", "key Escape", "wait 5");
            // The slider value 40 reads as 0.4, so the volume drops from 0.1 × 1.8 = 0.18 to 0.1 ×
            // 0.4 × 1.8 = 0.072.
            Assert.Equal(0.1f * 0.4f * 1.8f, wind.volume, 4);
            Assert.NotNull(GameObject.Find("NaturalResources/DistantSounds").GetComponent<DistantSounds>());
        }

        [Fact]
        public void NewGameShowsLoadingScreenThenHudAndTutorialStages()
        {
            LoadMenu();
            Input("click NewGameButton", "wait 60", "type saveNameInputField Hud", "click createGameButton");
            // Checked right after the click, before any frame, so the click itself raises the
            // loading screen.
            Assert.True(LoadingScreen.Instance.loadingScreenShown);
            WaitFor(() => PlayerControl.InstanceExists && Saving.SaveManager.Instance.gameLoaded);
            WaitFor(() => !LoadingScreen.Instance.loadingScreenShown);

            Assert.Equal(1f, HUDSystem.Instance.healthSlider.value);
            Assert.Equal(0, TutorialSystem.Instance.pCurrentStage);
            Text tutorial = GameObject.Find("TutorialSystem/mainText").GetComponent<Text>();
            Assert.StartsWith("Welcome", tutorial.text);
            // At 0.5 s a frame, 42 frames are 21 s of game time to reach stage 1, and 17 more are
            // 8.5 s to stage 2.
            EngineLoop.FrameDelta = 0.5f;
            Frames(42);
            Assert.Equal(1, TutorialSystem.Instance.pCurrentStage);
            Assert.Contains("keys to move", tutorial.text);
            Frames(17);
            Assert.Equal(2, TutorialSystem.Instance.pCurrentStage);
            Assert.Contains("tree", tutorial.text);

            InfoPopup.Instance.Show("Saved");
            Assert.Equal("Saved", GameObject.Find("InfoPopup/mainText").GetComponent<Text>().text);
            Assert.True(GameObject.Find("InfoPopup/container").activeSelf);
        }

        [Fact]
        public void TooltipShowsAfterTheHoverTimeAndHidesWhenThePointerLeaves()
        {
            LoadMenu();
            Text tip = GameObject.Find("TooltipsManager/toolTipText").GetComponent<Text>();
            Input("point Lobby/PlayerSlot0/Content/Icon", "wait 5");
            // GameObject.Find returns null for an inactive object, so a missing rect counts as
            // hidden.
            Assert.False(GameObject.Find("TooltipsManager/toolTipRect")?.activeSelf ?? false);
            // Twenty frames of hovering in all show the tooltip, where five did not.
            Input("wait 15");
            Assert.Equal("You", tip.text);
            Assert.True(GameObject.Find("TooltipsManager/toolTipRect").activeSelf);
            Input("point NewGameButton", "wait 2");
            Assert.Null(GameObject.Find("TooltipsManager/toolTipRect"));
        }

        [Fact]
        public void CriticalMarkersShowWhenAVitalRunsOut()
        {
            StartBooted();
            Transform vitals = HUDSystem.Instance.vitalsContainer;
            Assert.False(vitals.Find("healthContainer/Critical").gameObject.activeSelf);
            PlayerHealth.Instance.ChangeHealth(-75f);
            Frames(1);
            Assert.True(vitals.Find("healthContainer/Critical").gameObject.activeSelf);
            // After losing 75, health reads 0.25 on the slider, checked to three decimals, and the
            // marker shows after one frame.
            Assert.Equal(0.25f, HUDSystem.Instance.healthSlider.value, 3);
            PlayerHealth.Instance.ChangePower(-100f);
            Frames(1);
            Assert.True(vitals.Find("powerContainer/Critical").gameObject.activeSelf);
            // Coolant was not touched, so its marker staying off shows that each vital has its own
            // marker.
            Assert.False(vitals.Find("coolantContainer/Critical").gameObject.activeSelf);
        }
    }
}
