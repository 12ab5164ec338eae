/*
 * Drives the options panel, which slides in from off-screen left and mirrors the settings manager.
 * Start fills the resolution list from Screen.resolutions and copies the stored settings into each
 * control, and each control's change handler writes its value straight back to the settings
 * manager. Closing runs the onOptionsClose callback, saves the settings and hands control to the
 * main menu or the pause menu, depending on whether a game is loaded. Sliding uses the main menu's
 * timing and curve, scaled by distance, and the content object is deactivated whenever the panel
 * ends up closed.
 */
using Game.Audio;
using Game.Saving;
using Game.Settings;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI
{
    public class OptionsMenu : Game.Utilities.Singleton<OptionsMenu>
    {
        public Canvas pCanvas { get { return canvas; } }
        protected bool isOpen;
        /// <summary>
        /// While true, Escape does not close the panel.
        /// </summary>
        [HideInInspector] public bool keyBinding;

        /// <summary>
        /// Invoked at the start of each close that gets past the open check.
        /// </summary>
        public Action onOptionsClose;

        [Header("References")]
        [SerializeField] protected Canvas canvas;

        [SerializeField] protected RectTransform menuContent;

        [SerializeField] protected Slider mouseSensitivitySlider;
        [SerializeField] protected Toggle invertMouseToggle;

        [SerializeField] protected Slider masterVolumeSlider;
        [SerializeField] protected Slider effectsVolumeSlider;
        [SerializeField] protected Slider ambienceVolumeSlider;
        [SerializeField] protected Slider UIVolumeSlider;
        [SerializeField] protected Slider musicVolumeSlider;

        [SerializeField] protected Slider autoSaveSlider;
        [SerializeField] protected Text autoSaveText;
        [SerializeField] protected Toggle saveOnSleepToggle;

        [Header("References - Graphics")]
        [SerializeField] protected Dropdown resDropdown;
        [SerializeField] protected Dropdown fullscreenDropdown;
        [SerializeField] protected Toggle vsyncToggle;
        [SerializeField] protected Slider fovSlider;
        [SerializeField] protected Dropdown shadowQualityDropdown;
        [SerializeField] protected Dropdown shadowDistanceDropdown;
        [SerializeField] protected Dropdown textureQualityDropdown;
        [SerializeField] protected Dropdown levelOfDetailDropdown;
        [SerializeField] protected Dropdown AADropdown;
        [SerializeField] protected Toggle AOToggle;

        [Header("UI Audio Clips")]
        [SerializeField] protected AudioClip ingameExitOptionsClip;

        /// <summary>
        /// Holds the running slide so a new open or close can stop it first.
        /// </summary>
        protected Coroutine openCloseCoroutine;
        protected bool isOpening;
        protected bool isClosing;

        protected override void Awake()
        {
            base.Awake();
        }

        protected virtual void Start()
        {
            // Parks the panel off-screen to the left: half the screen width in canvas units plus
            // half the panel width, negated.
            menuContent.anchoredPosition = new Vector2(-((Screen.width / 2f) / Settings.SettingsManager.Instance.canvasScale + menuContent.rect.width / 2), 0);
            Resolution[] allResolutions = Screen.resolutions;

            List<Dropdown.OptionData> resolutionOptions = new List<Dropdown.OptionData>();

            // The options follow the order of Screen.resolutions, so a dropdown index is passed
            // straight to SetAndApplyResolution as the resolution index.
            for (int i = 0; i < allResolutions.Length; i++)
            {
                resolutionOptions.Add(new Dropdown.OptionData(allResolutions[i].ToString()));
            }
            resDropdown.AddOptions(resolutionOptions);

            // Without a settings manager, the controls keep their scene values.
            if (SettingsManager.InstanceExists)
            {
                masterVolumeSlider.value = SettingsManager.Instance.masterVolume;
                effectsVolumeSlider.value = SettingsManager.Instance.rawEffectsVol;
                ambienceVolumeSlider.value = SettingsManager.Instance.rawAmbienceVol;
                UIVolumeSlider.value = SettingsManager.Instance.rawUIVol;
                musicVolumeSlider.value = SettingsManager.Instance.rawMusicVol;
                autoSaveSlider.value = SettingsManager.Instance.pAutoSaveInterval;
                saveOnSleepToggle.isOn = SettingsManager.Instance.pSaveOnSleep;

                mouseSensitivitySlider.value = SettingsManager.Instance.mouseSensitivity;
                invertMouseToggle.isOn = SettingsManager.Instance.pInvertMouse;

                resDropdown.value = SettingsManager.Instance.pResolutionIndex;
                fullscreenDropdown.value = SettingsManager.Instance.pFullScreen;
                vsyncToggle.isOn = SettingsManager.Instance.pVSync;
                fovSlider.value = SettingsManager.Instance.pFOV;
                shadowQualityDropdown.value = SettingsManager.Instance.pShadowQuality;
                shadowDistanceDropdown.value = SettingsManager.Instance.pShadowDistance;
                textureQualityDropdown.value = SettingsManager.Instance.pTextureQuality;
                levelOfDetailDropdown.value = SettingsManager.Instance.pLevelOfDetail;
                AADropdown.value = SettingsManager.Instance.pAntiAliasing;
                AOToggle.isOn = SettingsManager.Instance.pAmbientOcclusion;
            }
            // Subscribed here and removed in OnDestroy, so scale changes reach this panel for its
            // lifetime.
            SettingsManager.Instance.onResolutionChange += UpdateCanvasScale;
            UpdateCanvasScale();
            menuContent.anchoredPosition = new Vector2(-((Screen.width / (2f * Settings.SettingsManager.Instance.canvasScale)) + menuContent.rect.width / 2), 0);
            // Starts hidden; OpenMenu shows it again.
            Hide();
            UpdateAutosaveText();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Unsubscribes only if the settings manager still exists during teardown.
            if (Settings.SettingsManager.InstanceExists)
                Settings.SettingsManager.Instance.onResolutionChange -= UpdateCanvasScale;
        }

        /// <summary>
        /// Applies the canvas scale and keeps the hidden panel parked off-screen left for the
        /// current screen size.
        /// </summary>
        protected void UpdateCanvasScale()
        {
            canvas.scaleFactor = Settings.SettingsManager.Instance.canvasScale;
            if (!isOpen)
                menuContent.anchoredPosition = new Vector2(-((Screen.width / (2f * Settings.SettingsManager.Instance.canvasScale)) + menuContent.rect.width / 2), 0);
        }

        protected virtual void Update()
        {
            // Escape during key binding is left alone. With no save manager, or with a game
            // loaded, the panel closes at once; otherwise it slides out.
            if ((Input.GetKeyDown(KeyCode.Escape) && isOpen) || (Input.GetKeyDown(KeyCode.Escape) && isOpening))
            {
                if (!keyBinding)
                {
                    if (!Saving.SaveManager.InstanceExists)
                    {
                        CloseMenu(false);
                        return;
                    }

                    if (Saving.SaveManager.Instance.gameLoaded)
                        CloseMenu(false);
                    else
                        CloseMenu(true);
                }
            }
        }

        /// <summary>
        /// Does nothing if already open. With doTransition the content is shown first and then
        /// slides to the centre; without it the panel snaps to the centre and is open at once.
        /// </summary>
        public void OpenMenu(bool doTransition)
        {
            if (isOpen)
                return;

            if (openCloseCoroutine != null)
                StopCoroutine(openCloseCoroutine);
            // Refreshes the scale so the starting position matches the current screen before any
            // movement.
            UpdateCanvasScale();
            isOpening = true;
            Show();
            if (doTransition)
            {
                openCloseCoroutine = StartCoroutine(SlideContentToPosition(Vector2.zero, true));
            }
            else
            {
                menuContent.anchoredPosition = Vector2.zero;
                isOpen = true;
                isOpening = false;
            }
        }

        /// <summary>
        /// Runs if open or still opening. The callback fires and the settings are saved before any
        /// movement. Sliding out needs both doTransition and a main menu, because the slide reads
        /// its timing from the main menu; otherwise the panel snaps off-screen and hides.
        /// </summary>
        public void CloseMenu(bool doTransition)
        {
            if (!isOpen && !isOpening)
                return;

            if (onOptionsClose != null)
                onOptionsClose();

            if (openCloseCoroutine != null)
                StopCoroutine(openCloseCoroutine);
            isClosing = true;
            // isOpen drops at once so an OpenMenu call during the slide-out can interrupt it.
            isOpen = false;
            if (Settings.SettingsManager.InstanceExists)
                Settings.SettingsManager.Instance.SaveSetttings();
            if (doTransition && MainMenu.InstanceExists)
                openCloseCoroutine = StartCoroutine(SlideContentToPosition(new Vector2(-(Screen.width / 2f) / SettingsManager.Instance.canvasScale
                    - menuContent.rect.width / 2, 0), false));
            else
            {
                menuContent.anchoredPosition = new Vector2(-(Screen.width / 2f) / SettingsManager.Instance.canvasScale
                    - menuContent.rect.width / 2, 0);
                Hide();
                isOpen = false;
                isClosing = false;
            }

            // Control then passes on: with a game loaded, an exit sound plays and the pause menu
            // appears. Without a loaded game, the main menu opens from its right edge, or the
            // pause menu shows if there is no main menu. With no save manager at all, the pause
            // menu is shown.
            if (Saving.SaveManager.InstanceExists)
            {
                if (Saving.SaveManager.Instance.gameLoaded)
                {
                    Game.Audio.AudioManager.Instance.PlayUISound(ingameExitOptionsClip, 0.6f, 0.025f);
                    PauseMenu.Instance.ShowMenu();
                }
                else
                {
                    if (MainMenu.InstanceExists)
                        MainMenu.Instance.OpenMenu(MainMenu.Edge.Right);
                    else
                        PauseMenu.Instance.ShowMenu();
                }
            }
            else
            {
                PauseMenu.Instance.ShowMenu();
            }

        }

        public void Hide()
        {
            menuContent.gameObject.SetActive(false);
        }

        public void Show()
        {
            menuContent.gameObject.SetActive(true);
        }

        /// <summary>
        /// Duration is pMenuSlideTime scaled by the distance over half the screen height plus half
        /// the panel height, e.g. 0.5 s × 450 / 900 = 0.25 s. A zero distance skips the loop.
        /// </summary>
        protected IEnumerator SlideContentToPosition(Vector2 newPosition, bool openValue)
        {
            Vector2 startPosition = menuContent.anchoredPosition;
            float slideTime = MainMenu.Instance.pMenuSlideTime;
            float distance = Vector2.Distance(menuContent.anchoredPosition, newPosition);
            float slideDistance = (Screen.height / 2f) / Settings.SettingsManager.Instance.canvasScale + menuContent.rect.height / 2;
            float time = slideTime * (distance / slideDistance);

            for (float i = 0; i < time; i += Time.deltaTime)
            {
                menuContent.anchoredPosition = Vector2.Lerp(startPosition, newPosition, MainMenu.Instance.pMenuSlideCurve.Evaluate(i / time));
                yield return new WaitForEndOfFrame();
            }
            // Snaps to the exact target, records the final state and, after a close, deactivates
            // the content.
            menuContent.anchoredPosition = newPosition;
            isOpen = openValue;
            isOpening = false;
            isClosing = false;
            openCloseCoroutine = null;
            if (!isOpen)
            {
                Hide();
            }
        }

        /// <summary>
        /// From here down, each handler pushes one control's current value into the settings
        /// manager. The channel volume sliders write raw per-channel values, while the master
        /// slider writes masterVolume.
        /// </summary>
        public void MouseSensitivityValueChanged()
        {
            SettingsManager.Instance.mouseSensitivity = mouseSensitivitySlider.value;
        }

        public void MasterVolumeValueChanged()
        {
            SettingsManager.Instance.masterVolume = masterVolumeSlider.value;
        }

        public void EffectsVolumeValueChanged()
        {
            SettingsManager.Instance.rawEffectsVol = effectsVolumeSlider.value;
        }

        public void AmbienceVolumeValueChanged()
        {
            SettingsManager.Instance.rawAmbienceVol = ambienceVolumeSlider.value;
        }

        public void UIVolumeValueChanged()
        {
            SettingsManager.Instance.rawUIVol = UIVolumeSlider.value;
        }

        public void MusicVolumeValueChanged()
        {
            SettingsManager.Instance.rawMusicVol = musicVolumeSlider.value;
        }

        /// <summary>
        /// The dropdown value is the index into the Screen.resolutions list built in Start.
        /// </summary>
        public void ResolutionDropdownValueChanged()
        {
            SettingsManager.Instance.SetAndApplyResolution(resDropdown.value);
        }

        /// <summary>
        /// The fullscreen mode is passed as the dropdown's index.
        /// </summary>
        public void FullscreenValueChanged()
        {
            SettingsManager.Instance.SetAndApplyFullscreen(fullscreenDropdown.value);
        }

        public void VSyncValueChanged()
        {
            SettingsManager.Instance.SetAndApplyVSync(vsyncToggle.isOn);
        }

        public void FOVSliderChanged()
        {
            SettingsManager.Instance.SetAndApplyFOV(fovSlider.value);
        }

        public void ShadowQualityDropdownChanged()
        {
            SettingsManager.Instance.SetAndApplyShadowQuality(shadowQualityDropdown.value);
        }

        public void ShadowDistanceDropdownChanged()
        {
            SettingsManager.Instance.SetAndApplyShadowDistance(shadowDistanceDropdown.value);
        }

        public void TextureQualityDropdownChanged()
        {
            SettingsManager.Instance.SetAndApplyTextureQuality(textureQualityDropdown.value);
        }

        public void LODDropdownChanged()
        {
            SettingsManager.Instance.SetAndApplyLevelOfDetail(levelOfDetailDropdown.value);
        }
        public void AntiAliasingDropdownChanged()
        {
            SettingsManager.Instance.SetAndApplyAA(AADropdown.value);
        }

        public void AOValueChanged()
        {
            SettingsManager.Instance.SetAndApplyAO(AOToggle.isOn);
        }

        public void InvertMouseValueChanged()
        {
            SettingsManager.Instance.SetAndApplyInvertMouse(invertMouseToggle.isOn);
        }

        public void AutosaveSliderChanged()
        {
            // The slider value is cut to whole minutes, e.g. 4.7 becomes 4, and the label is
            // refreshed straight after.
            SettingsManager.Instance.SetAndApplyAutosaveInterval((int)autoSaveSlider.value);
            UpdateAutosaveText();
        }

        /// <summary>
        /// Reads the stored interval rather than the slider: 0 and 31 both show "Off", 1 shows "1
        /// min", and 15 shows "15 mins".
        /// </summary>
        protected void UpdateAutosaveText()
        {
            if (SettingsManager.Instance.pAutoSaveInterval == 0 || SettingsManager.Instance.pAutoSaveInterval == 31)
            {
                autoSaveText.text = "Off";
                return;
            }
            if (SettingsManager.Instance.pAutoSaveInterval == 1)
                autoSaveText.text = SettingsManager.Instance.pAutoSaveInterval.ToString() + " min";
            else
                autoSaveText.text = SettingsManager.Instance.pAutoSaveInterval.ToString() + " mins";
        }

        public void SaveOnSleepToggleChanged()
        {
            SettingsManager.Instance.SetAndApplySaveOnSleep(saveOnSleepToggle.isOn);
        }
    }
}
