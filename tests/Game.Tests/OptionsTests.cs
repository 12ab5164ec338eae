/*
 * Tests that options survive a restart and that Escape during key binding cancels only the
 * binding, both driven through scripted input on the menu UI. Restart resets the engine loop,
 * registers the scenes again and loads the menu on the same data folder, so any value still seen
 * afterwards must come from what the first run stored rather than from live objects.
 */
using System;
using Game.Settings;
using Game.UI;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class OptionsTests : GameRun
    {
        // A later run of the game on the same data folder.
        private void Restart()
        {
            EngineLoop.Reset();
            Scenes.Register();
            LoadMenu();
        }

        private static Transform JumpRow => GameObject.Find("JumpKeybind").transform;

        [Fact]
        public void OptionsKeyBindingAndColourAreKeptBetweenRuns()
        {
            LoadMenu();
            Input("click OptionsButton", "wait 30");
            // Slider to 30, Jump rebound to J, then Escape and the colour back button leave the
            // menus; the colour text is later expected to read "Pink".
            Input("set OptionsMenu/masterVolumeSlider 30", "click OptionsMenu/menuContent/JumpKeybind/Button", "key J", "key Escape", "wait 30", "click ColorBackButton");
            Assert.Empty(EngineLoop.Exceptions);

            // Everything below is read only after Restart, so it checks the saved settings, not
            // memory.
            Restart();
            Assert.Equal(30f, SettingsManager.Instance.masterVolume);
            Assert.Equal(KeyCode.J, SettingsManager.Instance.pKey_Jump);
            Assert.Equal("Pink", ((Text)Wiring.Get(PlayerColorSelector.Instance, "colorText")).text);
            Input("click OptionsButton", "wait 30");
            // The menu's key label must be rebuilt from the saved binding, not just the manager's
            // field.
            Assert.Equal("J", JumpRow.Find("Button/Key").GetComponent<Text>().text);
            Assert.Equal(30f, GameObject.Find("OptionsMenu/masterVolumeSlider").GetComponent<Slider>().value);
        }

        // Escape while a key waits to be bound cancels the binding only; the options stay open until the next Escape.
        [Fact]
        public void EscapeWhileBindingCancelsBindingNotOptions()
        {
            LoadMenu();
            Input("click OptionsButton", "wait 30", "click OptionsMenu/menuContent/JumpKeybind/Button");
            Transform row = JumpRow;
            Assert.True(row.Find("Cancel").GetComponent<Text>().enabled);
            Input("key Escape", "wait 2");
            Assert.False(row.Find("Cancel").GetComponent<Text>().enabled);
            Assert.True(row.Find("Button").GetComponent<Button>().interactable);
            Assert.True(row.gameObject.activeInHierarchy);
            // K comes after the binding was cancelled, so Jump keeps its Space default; the second
            // Escape then closes the options and hides the row.
            Input("key K", "key Escape", "wait 30");
            Assert.Equal(KeyCode.Space, SettingsManager.Instance.pKey_Jump);
            Assert.False(row.gameObject.activeInHierarchy);
        }
    }
}
