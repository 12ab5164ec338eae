/*
 * Holds the player's key bindings, audio levels, graphics options and autosave options in a
 * persistent singleton, stores them in Unity PlayerPrefs and pushes them into the engine. Start
 * runs LoadSettings at once, or when a save is loaded or loading, defers it until the networked
 * manager reports the local player loaded. LoadSettings seeds any missing PlayerPrefs key with a
 * default, reads everything back and sends most values through the SetAndApply methods, which
 * record an index in a protected field and then apply it to QualitySettings, the Screen or camera
 * post-processing. SaveSetttings writes the same fields under the same key strings, so the two key
 * lists must be kept in step. Update recomputes canvasScale from the screen height and, like the
 * resolution coroutine, invokes onResolutionChange.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Game.Player;
using Game.UI;
using Game.Utilities;
using Game.Networking;
using Game.Saving;
using UnityEngine.Rendering.PostProcessing;

namespace Game.Settings
{
    public class SettingsManager : PersistentSingleton<SettingsManager>
    {
        /// <summary>
        /// Default sensitivity on a 0 to 100 scale; LoadSettings only replaces it with a stored
        /// value that is nonzero.
        /// </summary>
        [Range(0, 100)]
        public float mouseSensitivity = 50;

        /// <summary>
        /// Key bindings are stored by enum name and parsed back with Enum.Parse. The defaults
        /// overlap: Interact and RotateRight both start on E, and Reload and ToggleWeld both start
        /// on R.
        /// </summary>
        public KeyCode pKey_Interact = KeyCode.E;
        public KeyCode pKey_DropItem = KeyCode.G;
        public KeyCode pKey_Reload = KeyCode.R;
        public KeyCode pKey_Forward = KeyCode.W;
        public KeyCode pKey_Left = KeyCode.A;
        public KeyCode pKey_Back = KeyCode.S;
        public KeyCode pKey_Right = KeyCode.D;
        public KeyCode pKey_Jump = KeyCode.Space;
        public KeyCode pKey_Sprint = KeyCode.LeftShift;
        public KeyCode pKey_RotateLeft = KeyCode.Q;
        public KeyCode pKey_RotateRight = KeyCode.E;
        public KeyCode pKey_ToggleWeld = KeyCode.R;
        public KeyCode pKey_ToggleAlignment = KeyCode.F;
        public KeyCode pKey_SwitchSurface = KeyCode.B;
        public KeyCode pKey_OpenInv = KeyCode.Tab;
        public KeyCode pKey_OpenChat = KeyCode.Slash;
        public KeyCode pKey_ToggleProgramming = KeyCode.CapsLock;
        /// <summary>
        /// Both tool keys have no field or PlayerPrefs entry of their own, so rebinding Interact
        /// changes them as well.
        /// </summary>
        public KeyCode pKey_UseProgTool { get { return pKey_Interact; } }
        public KeyCode pKey_UseBlueprintTool { get { return pKey_Interact; } }

        /// <summary>
        /// Raw volumes on a 0 to 100 scale. Callers read the scaled properties below rather than
        /// these fields.
        /// </summary>
        [HideInInspector][Range(0, 100)]
        public float rawEffectsVol = 100f;
        [HideInInspector][Range(0, 100)]
        public float rawAmbienceVol = 100f;
        [HideInInspector][Range(0, 100)]
        public float rawUIVol = 100f;
        [HideInInspector][Range(0, 100)]
        public float rawMusicVol = 100f;
        public float masterVolume = 100f;
        /// <summary>
        /// Multipliers applied on top of master volume; effects and ambience use both, music uses
        /// only the pause multiplier, and UI volume uses neither.
        /// </summary>
        public float pauseVolumeMultiplier = 1f;
        public float deathScreenVolumeMultiplier = 1f;

        /// <summary>
        /// One entry per bindable action. The two tool entries map to the Interact key through the
        /// read-only properties above.
        /// </summary>
        public enum ControlType
        {
            Interact,
            Forward,
            Left,
            Right,
            Back,
            Jump,
            Sprint,
            RotateLeft,
            RotateRight,
            OpenInv,
            UseProgTool,
            UseBlueprintTool,
            DropItem,
            Chat,
            ToggleWeld,
            ToggleAlignment,
            SwitchSurface,
            Reload,
            Programming
        }
        /// <summary>
        /// Used as an index into Screen.resolutions, so it is only meaningful for the current
        /// display's resolution list.
        /// </summary>
        protected int resolutionIndex;      //index of resolution selection in Screen.resolutions
        /// <summary>
        /// SetAndApplyFullscreen clamps it to 0 (windowed) or 1 (fullscreen window).
        /// </summary>
        protected int fullScreen;           //index of fullscreen type
        protected bool vSync = true;
        [Range(60f, 110f)]
        protected float FOV = 80f;          //in-game Field of view 
        [Range(0, 3)]
        protected int shadowQuality = 2;    //index of shadow quality
        [Range(0, 3)]
        protected int shadowDistance = 2;   //index of shadow distance
        [Range(0, 3)]
        protected int textureQuality = 2;   //index of texture quality
        [Range(0, 3)]
        protected int levelOfDetail = 2;    //index of level of detail
        [Range(0, 3)]
        protected int antiAliasing = 1;     //index of AA type
        protected bool ambientOcclusion = true; //whether ambient occlusion is enabled
        protected bool invertMouse;
        /// <summary>
        /// Screen height divided by a 900-pixel reference, so 1080 pixels gives 1.2. It stays 0
        /// until the first Update.
        /// </summary>
        public float canvasScale { get; protected set; }

        /// <summary>
        /// LoadSettings seeds a default of 15 when no value is stored, so this initial value of 1
        /// lasts only until settings load.
        /// </summary>
        protected int autoSaveInterval = 1; //Number of minutes between autosaves.
        protected bool saveOnSleep = true; //whether the game saves when sleeping.

        //effects singlecast delegate
        public Action onResolutionChange;
        /// <summary>
        /// Not invoked anywhere in this class.
        /// </summary>
        public Action onControlsChange;
        /// <summary>
        /// Example with raw 100, master 50 and both multipliers at 1: 100 × 0.5 × 3 = 150.
        /// </summary>
        public float effectsVolume
        {
            get
            {
                return rawEffectsVol * (masterVolume / 100f) * 3f * pauseVolumeMultiplier * deathScreenVolumeMultiplier;
            }
        }
        /// <summary>
        /// Same shape as effectsVolume with a gain of 3.6, so raw 100 at master 50 gives 180.
        /// </summary>
        public float ambienceVolume
        {
            get
            {
                return rawAmbienceVol * (masterVolume / 100f) * 3.6f * pauseVolumeMultiplier * deathScreenVolumeMultiplier;
            }
        }
        /// <summary>
        /// Ignores the pause and death-screen multipliers, so UI sounds keep their level on those
        /// screens. Raw 100 at master 50 gives 200.
        /// </summary>
        public float UIVolume
        {
            get
            {
                return rawUIVol * (masterVolume / 100f) * 4f;
            }
        }
        /// <summary>
        /// Unit gain; applies the pause multiplier but not the death-screen one.
        /// </summary>
        public float musicVolume
        {
            get
            {
                return rawMusicVol * (masterVolume / 100f) * 1f * pauseVolumeMultiplier;
            }            
        }
        public int pResolutionIndex { get { return resolutionIndex; } }
        public int pFullScreen { get { return fullScreen; } }
        public bool pVSync { get { return vSync; } }
        public float pFOV { get { return FOV; } }
        public int pShadowQuality { get { return shadowQuality; } }
        public int pShadowDistance { get { return shadowDistance; } }
        public int pTextureQuality { get { return textureQuality; } }
        public int pLevelOfDetail { get { return levelOfDetail; } }
        public int pAntiAliasing { get { return antiAliasing; } }
        public bool pAmbientOcclusion { get { return ambientOcclusion; } }

        public bool pInvertMouse { get { return invertMouse; } }
        public int pAutoSaveInterval { get { return autoSaveInterval; } }
        public bool pSaveOnSleep { get { return saveOnSleep; } }
        
        /// <summary>
        /// Fires onResolutionChange once so listeners can lay out against the current screen before
        /// any settings are applied.
        /// </summary>
        protected virtual void Start()
        {
            //run delegate functions
            if (onResolutionChange != null)
            {
                onResolutionChange();
            }

            //load settings once the local player has loaded if a save is being loaded
            if (SaveManager.Instance.gameLoaded || SaveManager.Instance.isLoading)
            {
                // When a save is loaded or loading, loading settings waits for the local player to
                // exist, so the camera-dependent setters (FOV, AA, AO) can find PlayerCamera.
                NetworkedGameManager.Instance.onLocalPlayerLoaded += LoadSettings;
            }
            else
            {
                LoadSettings();
            }
        }

        /// <summary>
        /// Checks the screen height every frame, so window resizes that do not go through
        /// SetAndApplyResolution still reach listeners.
        /// </summary>
        protected virtual void Update()
        {
            // Compares the string forms of the two floats rather than the floats themselves.
            // Because canvasScale starts at 0, the first frame with a nonzero height always fires
            // the callback.
            if ((Screen.height / 900f).ToString() != canvasScale.ToString())
            {
                canvasScale = Screen.height / 900f;

                if (onResolutionChange != null)
                {
                    onResolutionChange();
                }
            }
        }

        #region ResolveValues

        /// <summary>
        /// Writes every setting under the same keys LoadSettings reads. A key renamed here without
        /// the same change there is silently reseeded with its default on the next load.
        /// </summary>
        public void SaveSetttings()
        {
            PlayerPrefs.SetInt("ResIndex", resolutionIndex);
            // fullScreen is already an int; the conversion leaves the value unchanged.
            PlayerPrefs.SetInt("Fullscreen", Convert.ToInt32(fullScreen));
            PlayerPrefs.SetInt("VSync", Convert.ToInt32(vSync));
            PlayerPrefs.SetFloat("FOV", FOV);
            PlayerPrefs.SetInt("ShadowQuality", shadowQuality);
            PlayerPrefs.SetInt("ShadowDistance", shadowDistance);
            PlayerPrefs.SetInt("TextureQuality", textureQuality);
            PlayerPrefs.SetInt("LevelOfDetail", levelOfDetail);
            PlayerPrefs.SetInt("AntiAliasing", antiAliasing);
            PlayerPrefs.SetInt("AmbientOcclusion", Convert.ToInt32(ambientOcclusion));
            PlayerPrefs.SetInt("InvertMouse", Convert.ToInt32(invertMouse));
            // The same key is written again, with the same value, near the end of this method.
            PlayerPrefs.SetInt("Autosave", Convert.ToInt32(autoSaveInterval));
            PlayerPrefs.SetFloat("MasterVolume", masterVolume);
            PlayerPrefs.SetFloat("EffectsVolume", rawEffectsVol);
            PlayerPrefs.SetFloat("AmbienceVolume", rawAmbienceVol);
            PlayerPrefs.SetFloat("UIVolume", rawUIVol);
            PlayerPrefs.SetFloat("MusicVolume", rawMusicVol);
            PlayerPrefs.SetFloat("Sensitivity", mouseSensitivity);
            // Keys are stored as KeyCode names such as "LeftShift", which LoadSettings turns back
            // into enum values with Enum.Parse.
            PlayerPrefs.SetString("Interact", pKey_Interact.ToString());
            PlayerPrefs.SetString("Reload", pKey_Reload.ToString());
            PlayerPrefs.SetString("Forward", pKey_Forward.ToString());
            PlayerPrefs.SetString("Left", pKey_Left.ToString());
            PlayerPrefs.SetString("Back", pKey_Back.ToString());
            PlayerPrefs.SetString("Right", pKey_Right.ToString());
            PlayerPrefs.SetString("Jump", pKey_Jump.ToString());
            PlayerPrefs.SetString("Sprint", pKey_Sprint.ToString());
            PlayerPrefs.SetString("RotateLeft", pKey_RotateLeft.ToString());
            PlayerPrefs.SetString("RotateRight", pKey_RotateRight.ToString());
            PlayerPrefs.SetString("OpenInv", pKey_OpenInv.ToString());
            PlayerPrefs.SetString("DropItem", pKey_DropItem.ToString());
            PlayerPrefs.SetString("OpenChat", pKey_OpenChat.ToString());
            PlayerPrefs.SetString("ToggleProgramming", pKey_ToggleProgramming.ToString());
            PlayerPrefs.SetString("ToggleWeld", pKey_ToggleWeld.ToString());
            PlayerPrefs.SetString("ToggleAlignment", pKey_ToggleAlignment.ToString());
            PlayerPrefs.SetString("SwitchSurface", pKey_SwitchSurface.ToString());
            PlayerPrefs.SetInt("Autosave", autoSaveInterval);
            PlayerPrefs.SetInt("SaveOnSleep", Convert.ToInt32(saveOnSleep));
        }

        /// <summary>
        /// Unsubscribes itself first, so a call deferred from Start runs once, and a direct call
        /// removes any pending subscription.
        /// </summary>
        public void LoadSettings()
        {
            if (NetworkedGameManager.Instance != null)
            {
                NetworkedGameManager.Instance.onLocalPlayerLoaded -= LoadSettings;
            }

            // The resolution default is the last entry of Screen.resolutions. The seeded values
            // below match the field defaults, except Fullscreen (2), MasterVolume (50) and
            // Autosave (15).
            if (!PlayerPrefs.HasKey("ResIndex"))
            {
                PlayerPrefs.SetInt("ResIndex", Screen.resolutions.Length - 1);
            }

            if (!PlayerPrefs.HasKey("Fullscreen"))
            {
                // Seeded as 2, but SetAndApplyFullscreen clamps it to 1, so a first run starts in
                // fullscreen-window mode.
                PlayerPrefs.SetInt("Fullscreen", 2);
            }

            if (!PlayerPrefs.HasKey("FOV"))
            {
                PlayerPrefs.SetFloat("FOV", 80f);
            }

            if (!PlayerPrefs.HasKey("ShadowQuality"))
            {
                PlayerPrefs.SetInt("ShadowQuality", 2);
            }

            if (!PlayerPrefs.HasKey("ShadowDistance"))
            {
                PlayerPrefs.SetInt("ShadowDistance", 2);
            }

            if (!PlayerPrefs.HasKey("TextureQuality"))
            {
                PlayerPrefs.SetInt("TextureQuality", 2);
            }

            if (!PlayerPrefs.HasKey("LevelOfDetail"))
            {
                PlayerPrefs.SetInt("LevelOfDetail", 2);
            }

            if (!PlayerPrefs.HasKey("AntiAliasing"))
            {
                PlayerPrefs.SetInt("AntiAliasing", 1);
            }
            if (!PlayerPrefs.HasKey("AmbientOcclusion"))
            {
                PlayerPrefs.SetInt("AmbientOcclusion", 1);
            }
            if (!PlayerPrefs.HasKey("MasterVolume"))
            {
                // With master at 50 and effects at 100, the first-run effects volume is 100 × 0.5
                // × 3 = 150.
                PlayerPrefs.SetFloat("MasterVolume", 50f);
            }
            if (!PlayerPrefs.HasKey("EffectsVolume"))
            {
                PlayerPrefs.SetFloat("EffectsVolume", 100f);
            }
            if (!PlayerPrefs.HasKey("AmbienceVolume"))
            {
                PlayerPrefs.SetFloat("AmbienceVolume", 100f);
            }
            if (!PlayerPrefs.HasKey("UIVolume"))
            {
                PlayerPrefs.SetFloat("UIVolume", 100f);
            }
            if (!PlayerPrefs.HasKey("MusicVolume"))
            {
                PlayerPrefs.SetFloat("MusicVolume", 100f);
            }
            if (!PlayerPrefs.HasKey("Sensitivity"))
            {
                PlayerPrefs.SetFloat("Sensitivity", 50f);
            }
            if (!PlayerPrefs.HasKey("InvertMouse"))
            {
                PlayerPrefs.SetFloat("InvertMouse", 0f);
            }
            if (!PlayerPrefs.HasKey("Autosave"))
            {
                // Interval in minutes, applied through SetAndApplyAutosaveInterval below.
                PlayerPrefs.SetInt("Autosave", 15);
            }
            if (!PlayerPrefs.HasKey("SaveOnSleep"))
            {
                PlayerPrefs.SetInt("SaveOnSleep", 1);
            }

            // The autosave setter also resets SaveManager's countdown, so loading settings
            // restarts the autosave timer.
            SetAndApplyAutosaveInterval(PlayerPrefs.GetInt("Autosave"));
            SetAndApplySaveOnSleep(PlayerPrefs.GetInt("SaveOnSleep") != 0);
            // The fullscreen mode goes first: the screen takes the last request of a frame, and
            // the resolution request reads the mode.
            SetAndApplyFullscreen(PlayerPrefs.GetInt("Fullscreen"));
            SetAndApplyResolution(PlayerPrefs.GetInt("ResIndex"));
            // VSync has no seeded default. On a first run GetInt returns 0, so vSync is switched
            // off even though the field starts as true.
            SetAndApplyVSync(PlayerPrefs.GetInt("VSync") != 0);
            SetAndApplyFOV(PlayerPrefs.GetFloat("FOV"));
            SetAndApplyShadowQuality(PlayerPrefs.GetInt("ShadowQuality"));
            SetAndApplyShadowDistance(PlayerPrefs.GetInt("ShadowDistance"));
            SetAndApplyTextureQuality(PlayerPrefs.GetInt("TextureQuality"));
            SetAndApplyLevelOfDetail(PlayerPrefs.GetInt("LevelOfDetail"));
            SetAndApplyAA(PlayerPrefs.GetInt("AntiAliasing"));
            SetAndApplyAO(PlayerPrefs.GetInt("AmbientOcclusion") != 0);

            // Volumes are assigned directly with no setter, because the volume properties compute
            // from these fields on every read.
            masterVolume = PlayerPrefs.GetFloat("MasterVolume");
            rawEffectsVol = PlayerPrefs.GetFloat("EffectsVolume");
            rawAmbienceVol = PlayerPrefs.GetFloat("AmbienceVolume");
            rawUIVol = PlayerPrefs.GetFloat("UIVolume");
            rawMusicVol = PlayerPrefs.GetFloat("MusicVolume");
            // A stored 0 is treated as missing, so the field's current value (50 by default) is
            // kept.
            if (PlayerPrefs.GetFloat("Sensitivity") != 0)
            {
                mouseSensitivity = PlayerPrefs.GetFloat("Sensitivity");
            }
            // Only an exact 1 turns inversion on; any other stored value leaves it off.
            if (PlayerPrefs.GetInt("InvertMouse") == 1)
            {
                invertMouse = true;
            }
            else
            {
                invertMouse = false;
            }            
            // GetString returns an empty string for a missing key, which leaves the field default
            // in place. A stored name that is not a KeyCode member makes Enum.Parse throw, and the
            // bindings after it are not loaded.
            if (PlayerPrefs.GetString("Interact") != string.Empty)
            {
                pKey_Interact = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("Interact"));
            }
            if (PlayerPrefs.GetString("Reload") != string.Empty)
            {
                pKey_Reload = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("Reload"));
            }
            if (PlayerPrefs.GetString("Forward") != string.Empty)
            {
                pKey_Forward = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("Forward"));
            }
            if (PlayerPrefs.GetString("Left") != string.Empty)
            {
                pKey_Left = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("Left"));
            }
            if (PlayerPrefs.GetString("Back") != string.Empty)
            {
                pKey_Back = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("Back"));
            }
            if (PlayerPrefs.GetString("Right") != string.Empty)
            {
                pKey_Right = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("Right"));
            }
            if (PlayerPrefs.GetString("Jump") != string.Empty)
            {
                pKey_Jump = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("Jump"));
            }
            if (PlayerPrefs.GetString("Sprint") != string.Empty)
            {
                pKey_Sprint = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("Sprint"));
            }
            if (PlayerPrefs.GetString("RotateLeft") != string.Empty)
            {
                pKey_RotateLeft = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("RotateLeft"));
            }
            if (PlayerPrefs.GetString("RotateRight") != string.Empty)
            {
                pKey_RotateRight = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("RotateRight"));
            }
            if (PlayerPrefs.GetString("OpenInv") != string.Empty)
            {
                pKey_OpenInv = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("OpenInv"));
            }
            if (PlayerPrefs.GetString("DropItem") != string.Empty)
            {
                pKey_DropItem = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("DropItem"));
            }
            if (PlayerPrefs.GetString("OpenChat") != string.Empty)
            {
                pKey_OpenChat = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("OpenChat"));
            }
            if (PlayerPrefs.GetString("ToggleWeld") != string.Empty)
            {
                pKey_ToggleWeld = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("ToggleWeld"));
            }
            if (PlayerPrefs.GetString("ToggleAlignment") != string.Empty)
            {
                pKey_ToggleAlignment = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("ToggleAlignment"));
            }
            if (PlayerPrefs.GetString("SwitchSurface") != string.Empty)
            {
                pKey_SwitchSurface = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("SwitchSurface"));
            }
            if (PlayerPrefs.GetString("ToggleProgramming") != string.Empty)
            {
                pKey_ToggleProgramming = (KeyCode)Enum.Parse(typeof(KeyCode), PlayerPrefs.GetString("ToggleProgramming"));
            }
        }

        /// <summary>
        /// Only the upper end is clamped, so an index past the list becomes the last
        /// (largest-listed) resolution. A negative index would throw when the coroutine indexes the
        /// array.
        /// </summary>
        public void SetAndApplyResolution(int resIndex)
        {
            if (resIndex > Screen.resolutions.Length - 1)
            {
                resIndex = Screen.resolutions.Length - 1;
            }
            resolutionIndex = resIndex;
            // StartCoroutine runs the iterator up to its first yield right away, so SetResolution
            // is requested during this call and only the wait spans later frames.
            StartCoroutine(SetAndApplyResolution());
        }

        /// <summary>
        /// Requests the stored resolution and refresh rate, with fullscreen when fullScreen is 1.
        /// It then waits until the screen reports the new width and then the new height before
        /// notifying listeners. If the window never reaches that size, the waits never finish and
        /// the callback does not fire.
        /// </summary>
        IEnumerator SetAndApplyResolution()
        {
            Screen.SetResolution(Screen.resolutions[resolutionIndex].width, Screen.resolutions[resolutionIndex].height, fullScreen == 1, Screen.resolutions[resolutionIndex].refreshRate);
            yield return new WaitUntil(()=>Screen.width.ToString() == Screen.resolutions[resolutionIndex].width.ToString());
            yield return new WaitUntil(()=>Screen.height.ToString() == Screen.resolutions[resolutionIndex].height.ToString());
            if (onResolutionChange != null)
            {
                onResolutionChange();
            }
        }

        /// <summary>
        /// Keeps the current width and height and changes only the mode. Any value above 1 becomes
        /// fullscreen window, and any value below 0 becomes windowed.
        /// </summary>
        public void SetAndApplyFullscreen(int isFullscreen)
        {
            fullScreen = Mathf.Clamp(isFullscreen, 0, 1);

            if (fullScreen == 1)
            {
                // FullScreenWindow is Unity's borderless fullscreen mode rather than exclusive
                // fullscreen.
                Screen.SetResolution(Screen.width, Screen.height, FullScreenMode.FullScreenWindow);
            }
            else if (fullScreen == 0)
            {
                Screen.SetResolution(Screen.width, Screen.height, false);
            }
        }

        public void SetAndApplyVSync(bool enabled)
        {
            vSync = enabled;

            if (enabled)
            {
                // A vSyncCount of 1 waits for every vertical blank; 0 disables syncing.
                QualitySettings.vSyncCount = 1;
            }
            else
            {
                QualitySettings.vSyncCount = 0;
            }
        }

        /// <summary>
        /// Stores the value even when no PlayerCamera exists; in that case only the field changes
        /// and the camera is not updated here.
        /// </summary>
        public void SetAndApplyFOV(float newFOV)
        {
            FOV = newFOV;

            if(PlayerCamera.InstanceExists)
            {
                PlayerCamera.Instance.SetFOV(newFOV);
            }
        }

        /// <summary>
        /// Indexes 0 to 3 map to Low through VeryHigh. An index outside that range is stored but
        /// leaves the current shadow resolution unchanged; the three setters below handle
        /// out-of-range input the same way.
        /// </summary>
        public void SetAndApplyShadowQuality(int qualityIndex)
        {
            shadowQuality = qualityIndex;

            if (qualityIndex == 0)
            {
                QualitySettings.shadowResolution = ShadowResolution.Low;
            }
            else if (qualityIndex == 1)
            {
                QualitySettings.shadowResolution = ShadowResolution.Medium;
            }
            else if (qualityIndex == 2)
            {
                QualitySettings.shadowResolution = ShadowResolution.High;
            }
            else if (qualityIndex == 3)
            {
                QualitySettings.shadowResolution = ShadowResolution.VeryHigh;
            }
        }

        /// <summary>
        /// Index to world-unit distance: 0→50, 1→100, 2→200, 3→300.
        /// </summary>
        public void SetAndApplyShadowDistance(int distanceIndex)
        {
            shadowDistance = distanceIndex;

            if (distanceIndex == 0)
            {
                QualitySettings.shadowDistance = 50f;
            }
            else if (distanceIndex == 1)
            {
                QualitySettings.shadowDistance = 100f;
            }
            else if (distanceIndex == 2)
            {
                QualitySettings.shadowDistance = 200f;
            }
            else if (distanceIndex == 3)
            {
                QualitySettings.shadowDistance = 300f;
            }
        }

        /// <summary>
        /// The mapping is inverted because masterTextureLimit counts how many top mip levels are
        /// skipped: index 0 sets 3, giving one-eighth resolution, and index 3 sets 0, giving full
        /// resolution.
        /// </summary>
        public void SetAndApplyTextureQuality(int qualityIndex)
        {
            textureQuality = qualityIndex;

            if (qualityIndex == 0)
            {
                QualitySettings.masterTextureLimit = 3;
            }
            else if (qualityIndex == 1)
            {
                QualitySettings.masterTextureLimit = 2;
            }
            else if (qualityIndex == 2)
            {
                QualitySettings.masterTextureLimit = 1;
            }
            else if (qualityIndex == 3)
            {
                QualitySettings.masterTextureLimit = 0;
            }
        }

        /// <summary>
        /// The LOD bias equals the index plus one; a higher bias keeps the detailed models out to a
        /// greater distance.
        /// </summary>
        public void SetAndApplyLevelOfDetail(int LODIndex)
        {
            levelOfDetail = LODIndex;

            if (LODIndex == 0)
            {
                QualitySettings.lodBias = 1f;
            }
            else if (LODIndex == 1)
            {
                QualitySettings.lodBias = 2f;
            }
            else if (LODIndex == 2)
            {
                QualitySettings.lodBias = 3f;
            }
            else if (LODIndex == 3)
            {
                QualitySettings.lodBias = 4f;
            }
        }

        /// <summary>
        /// Index 0 to 3 selects None, FXAA, TAA or SMAA. Camera.main takes priority over
        /// PlayerCamera's own object, and the chosen camera must carry a PostProcessLayer, or
        /// GetComponent returns null and the assignment throws.
        /// </summary>
        public void SetAndApplyAA(int AAIndex)
        {
            antiAliasing = AAIndex;

            if(Camera.main != null)
            {
                if (antiAliasing == 0)
                {
                    Camera.main.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.None;
                }

                else if (antiAliasing == 1)
                {
                    Camera.main.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.FastApproximateAntialiasing;
                }

                else if (antiAliasing == 2)
                {
                    Camera.main.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.TemporalAntialiasing;
                }

                else if (antiAliasing == 3)
                {
                    Camera.main.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing;
                }
            }
            else if (PlayerCamera.InstanceExists)
            {
                if (antiAliasing == 0)
                {
                    PlayerCamera.Instance.gameObject.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.None;
                }

                else if (antiAliasing == 1)
                {
                    PlayerCamera.Instance.gameObject.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.FastApproximateAntialiasing;
                }

                else if (antiAliasing == 2)
                {
                    PlayerCamera.Instance.gameObject.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.TemporalAntialiasing;
                }

                else if (antiAliasing == 3)
                {
                    PlayerCamera.Instance.gameObject.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing;
                }
            }

            // Always runs afterwards, so the in-game player and view-model cameras are updated
            // even when Camera.main was the one set above.
            RefreshInGameAA();
        }

        /// <summary>
        /// Keeps the player and view-model cameras on the same AA mode. Does nothing when no
        /// PlayerCamera exists, for example in the main menu, and leaves both unchanged for an
        /// index outside 0 to 3.
        /// </summary>
        public void RefreshInGameAA()
        {
            if (PlayerCamera.InstanceExists)
            {
                if (antiAliasing == 0)
                {
                    PlayerCamera.Instance.pPlayerCam.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.None;
                    PlayerCamera.Instance.pViewModelCam.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.None;
                }

                else if (antiAliasing == 1)
                {
                    PlayerCamera.Instance.pPlayerCam.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.FastApproximateAntialiasing;
                    PlayerCamera.Instance.pViewModelCam.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.FastApproximateAntialiasing;
                }

                else if (antiAliasing == 2)
                {
                    PlayerCamera.Instance.pPlayerCam.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.TemporalAntialiasing;
                    PlayerCamera.Instance.pViewModelCam.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.TemporalAntialiasing;
                }

                else if (antiAliasing == 3)
                {
                    PlayerCamera.Instance.pPlayerCam.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing;
                    PlayerCamera.Instance.pViewModelCam.GetComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing;
                }
            }
        }

        /// <summary>
        /// The main-menu camera takes priority; only when there is no menu are the player and
        /// view-model cameras used. A camera without a PostProcessVolume, or whose profile has no
        /// AmbientOcclusion entry, is skipped.
        /// </summary>
        public void SetAndApplyAO(bool enabled)
        {
            ambientOcclusion = enabled;
            Camera targetCam = null;
            Camera viewModelCam = null;

            if (MainMenu.InstanceExists)
            {
                targetCam = MainMenu.Instance.pCam;
            }
            else if (PlayerCamera.InstanceExists)
            {
                targetCam = PlayerCamera.Instance.pPlayerCam;
                viewModelCam = PlayerCamera.Instance.pViewModelCam;
            }

            if (targetCam != null && targetCam.GetComponent<PostProcessVolume>())
            {
                AmbientOcclusion AOSettings = null;
                targetCam.GetComponent<PostProcessVolume>().profile.TryGetSettings<AmbientOcclusion>(out AOSettings);
                if (AOSettings != null)
                {
                    // Both the effect's active flag and its enabled parameter are set, so the
                    // effect is switched as a whole and through its parameter override.
                    AOSettings.active = enabled;
                    AOSettings.enabled.value = enabled;
                }                
            }

            if (viewModelCam != null && viewModelCam.GetComponent<PostProcessVolume>())
            {
                AmbientOcclusion AOSettings = null;
                viewModelCam.GetComponent<PostProcessVolume>().profile.TryGetSettings<AmbientOcclusion>(out AOSettings);
                if (AOSettings != null)
                {
                    AOSettings.active = enabled;
                    AOSettings.enabled.value = enabled;
                }
            }
        }

        /// <summary>
        /// Only stores the flag; the value is read through pInvertMouse.
        /// </summary>
        public void SetAndApplyInvertMouse(bool enabled)
        {
            invertMouse = enabled;
        }

        /// <summary>
        /// Restarting SaveManager's countdown means the new interval is measured from now rather
        /// than from the previous autosave.
        /// </summary>
        public void SetAndApplyAutosaveInterval(int interval)
        {
            autoSaveInterval = interval;
            SaveManager.Instance.ResetAutoSaveCountdown();
        }

        /// <summary>
        /// Only stores the flag; the value is read through pSaveOnSleep.
        /// </summary>
        public void SetAndApplySaveOnSleep(bool enabled)
        {
            saveOnSleep = enabled;
        }
        #endregion
    }
}
