// The start's scene builders: what Unity's scene files would hold, made in code from the game's own classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Game;
using Game.Audio;
using Game.BotFramework;
using Game.Building;
using Game.CreationFramework;
using Game.Crafting;
using Game.Effects;
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.Interaction;
using Game.InventoryFramework;
using Game.NaturalResources;
using Game.Networking;
using Game.Power;
using Game.Programming;
using Game.Research;
using Game.Saving;
using Game.Settings;
using Game.StorageUnitFramework;
using Game.TimeManagement;
using Game.UI;
using Game.Utilities;
using Game.ColorTools;
using Game.Welding;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    public static partial class Scenes
    {
        // World objects, one builder a part of the world, each in its own file beside this one.
        static partial void AddNature(List<GameObject> roots);
        /// <summary>
        /// Each world part gets the scene's roots list before Wiring.Fill runs, and BuildWorld
        /// calls each one only through Part, so a part that throws is logged and the scene goes on
        /// building.
        /// </summary>
        static partial void AddRobots(List<GameObject> roots);
        static partial void AddMachines(List<GameObject> roots);

        /// <summary>
        /// Ties each scene name to its builder. Program loads "Menu" first. Desert and GoldenValley
        /// both use BuildWorld, so the builders here give those two scenes the same objects.
        /// </summary>
        public static void Register()
        {
            SceneManager.RegisterSceneBuilder("Menu", BuildMenu);
            SceneManager.RegisterSceneBuilder("Desert", BuildWorld);
            SceneManager.RegisterSceneBuilder("GoldenValley", BuildWorld);
        }

        // Objects every scene holds: the persistent managers (a second copy removes itself) and the event system.
        private static List<GameObject> Common()
        {
            // Makes a new list on every call, so each scene that is built gets its own set of
            // these objects. BuildMenu and BuildWorld both start from this list and later find
            // entries such as AudioManager by their object names.
            return new List<GameObject>
            {
                Wiring.Make("EventSystem", null, typeof(EventSystem), typeof(StandaloneInputModule)),
                Wiring.Make("SteamManager", null, typeof(SteamManager)),
                Wiring.Make("SettingsManager", null, typeof(SettingsManager)),
                Wiring.Make("SaveManager", null, typeof(SaveManager), typeof(SaveManager_Networked), typeof(PhotonView)),
                Wiring.Make("AudioManager", null, typeof(AudioManager)),
                Wiring.Make("LoadingScreen", null, typeof(LoadingScreen)),
                Wiring.Make("SteamWorkshopManager", null, typeof(SteamWorkshopManager)),
                Wiring.Make("CharacterColorUtility", null, typeof(CharacterColorUtility)),
                Wiring.Make("InfoPopup", null, typeof(InfoPopup)),
            };
        }

        // The clips the audio managers hold (blank placeholders named as the code asks for them).
        private static void AudioData(List<GameObject> roots)
        {
            // Clips are loaded by Resources path under Audio: for example, "tree_fall" loads
            // "Audio/tree_fall".
            Func<string, AudioClip> clip = name => Resources.Load<AudioClip>("Audio/" + name);
            // Depends on Common having made a root named AudioManager. Without it, Find returns
            // null and the GetComponent call throws.
            AudioManager audio = roots.Find(r => r.name == "AudioManager").GetComponent<AudioManager>();
            List<AudioClip> library = new List<AudioClip>();
            // Each name adds exactly one entry to the library, in the order of this array.
            foreach (string name in new[] { "Bayonet_Stab_09", "Golf_Swing_Whoosh_04", "Gun_Bullet_Silencer_Single_01", "Handgun_With_Silencer_Single_Shot_02",
                "Metal_Pipe_05", "diglift", "digstart", "glossy_click_10", "tree_fall", "tree_impact", "wood_snap_large_01",
                "metal_heavy_1", "metal_heavy_2", "metal_heavy_3", "metal_light_1", "metal_light_2", "metal_light_3",
                "wood_heavy_1", "wood_heavy_2", "wood_light_1", "wood_light_2", "wood_light_3",
                "PunchWhoosh", "MetalImpact", "WoodImpact", "OreImpact", "GlassImpact", "WoodImpact1", "WoodImpact2", "OreImpact1", "OreImpact2",
                "GlassImpact1", "GlassImpact2", "BatImpact1", "BatImpact2", "Zap1", "EMPExplosion", "Electricity", "RobotShutdown", "RobotStartup",
                "RobotDestroy", "BladeImpact", "BladeCut", "BladePlayerImpact", "DroneDestroy", "DroneShutdown", "DroneStartup", "DroneCamera",
                "FrankHurt", "FrankStartup", "FrankDeathGrowl", "FrankDeathExplosion", "FrankMetalHit", "FrankWoodHit", "Mine1", "Mine2", "Smelt",
                "CoalInsert", "CropHarvest", "BushHarvest", "CrystalBreak", "BatteryEngage", "BatteryFail", "BatteryInsert", "SentryShoot",
                "SentryDestroyed", "LaserSentryShoot", "KnifeThrowerReady", "Footstep", "FootstepSand", "FootstepConcrete",
                "High_Voltage_Spark_Light_01", "Electrical_Wall_Outlet_Plug_In_Two_Prong_Cord_Into_Outlet_Medium_01" })
            {
                library.Add(clip(name));
            }
            // The full list is handed over in one Set call, after the loop has filled it.
            Wiring.Set(audio, "effectsLibrary", library);
            // Each surface kind gets three clips in order: for "wood", the field woodImpacts gets
            // wood_impact_1, wood_impact_2 and wood_impact_3.
            foreach (string kind in new[] { "metal", "wood", "concrete" })
            {
                Wiring.Set(audio, kind + "Impacts", new[] { clip(kind + "_impact_1"), clip(kind + "_impact_2"), clip(kind + "_impact_3") });
            }
        }

        /// <summary>
        /// Builds the menu scene in stages. First come the root objects, then the child UI that the
        /// menus look up by name. Next, Wiring.Fill runs over all roots. After that, fields this
        /// method never sets itself are read back through Wiring.Get and given clips, slider ranges
        /// and listeners.
        /// </summary>
        public static void BuildMenu()
        {
            // AudioData looks up the AudioManager that Common made, so the list has to exist
            // first.
            List<GameObject> roots = Common();
            AudioData(roots);
            // The menu is kept in a local because its MainMenu component and transform are needed
            // for the entries and the camera below.
            GameObject menu = Wiring.Make("MainMenu", null, typeof(MainMenu));
            roots.Add(menu);
            // Both the new-game and load menus carry a DifficultySettingsScreen, and the loop
            // after Fill sets slider ranges on both of them.
            roots.Add(Wiring.Make("NewGameMenu", null, typeof(NewGameMenu), typeof(DifficultySettingsScreen)));
            roots.Add(Wiring.Make("LoadGameMenu", null, typeof(LoadGameMenu), typeof(DifficultySettingsScreen)));
            roots.Add(Wiring.Make("OptionsMenu", null, typeof(OptionsMenu)));
            // Lobby is the only root in this scene built with its own Canvas and GraphicRaycaster,
            // and the tooltips manager is pointed at those two below.
            roots.Add(Wiring.Make("Lobby", null, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(Lobby), typeof(Launcher)));
            roots.Add(Wiring.Make("TooltipsManager", null, typeof(TooltipsManager)));
            roots.Add(Wiring.Make("PlayerColorSelector", null, typeof(PlayerColorSelector)));
            roots.Add(Wiring.Make("MainMenuFadeIn", null, typeof(MainMenuFadeIn)));
            MainMenu main = menu.GetComponent<MainMenu>();
            // These object names are the ones Program's `click` lines use, for example `click
            // NewGameButton`.
            MenuEntry(main, "newGameRect", "NewGameButton");
            MenuEntry(main, "loadGameRect", "LoadGameButton");
            MenuEntry(main, "optionsRect", "OptionsButton");
            MenuEntry(main, "quitRect", "QuitButton");
            // The camera is made as a child of the menu object, and its transform is what the
            // menu's cam field gets.
            GameObject cam = Wiring.Make("MenuCamera", menu.transform, typeof(Camera), typeof(PostProcessLayer));
            // Unity's Camera.main finds the camera by this tag.
            cam.tag = "MainCamera";
            Wiring.Set(main, "cam", cam.transform);
            Lobby lobby = roots.Find(r => r.name == "Lobby").GetComponent<Lobby>();
            List<RectTransform> slots = new List<RectTransform>();
            // One slot per possible player, numbered from 0. The lobby's playerSlots list keeps
            // that same order.
            for (int i = 0; i < Lobby.maxPlayers; i++)
            {
                GameObject slot = Wiring.Ui(lobby.transform, "PlayerSlot" + i);
                // Slots sit 60 units apart in a row at y -300: slot 0 is at x -210, slot 1 at -150
                // and slot 2 at -90.
                slot.GetComponent<RectTransform>().anchoredPosition = new Vector2(i * 60f - 210f, -300f);
                slot.GetComponent<RectTransform>().sizeDelta = new Vector2(50f, 50f);
                Wiring.Ui(slot.transform, "Content").GetComponent<RectTransform>().sizeDelta = new Vector2(50f, 50f);
                Wiring.Ui(slot.transform, "Content/Icon", typeof(Image), typeof(TooltipElement)).GetComponent<RectTransform>().sizeDelta = new Vector2(50f, 50f);
                // The inner RawImage is not a raycast target, so a hover there hits the Icon below
                // it, which carries the TooltipElement.
                Wiring.Ui(slot.transform, "Content/Icon/Image", typeof(RawImage)).GetComponent<RawImage>().raycastTarget = false;
                // slotRect is declared inside the loop, so each kick lambda captures its own slot
                // rather than the last one.
                RectTransform slotRect = slot.GetComponent<RectTransform>();
                Wiring.ButtonTo(slot.transform, "Content/RemoveButton", () => lobby.KickButtonPressed(slotRect));
                // Slots start inactive. Program's Find skips inactive objects, so a slot can't be
                // clicked until something activates it.
                slot.SetActive(false);
                slots.Add(slotRect);
            }
            Wiring.Set(lobby, "playerSlots", slots);
            // The lobby gets the RectTransform of each button, while the button's click goes to
            // the lobby's own method.
            Wiring.Set(lobby, "inviteButton", Wiring.ButtonTo(lobby.transform, "inviteButton", lobby.InviteButtonPressed).GetComponent<RectTransform>());
            Wiring.Set(lobby, "leaveButton", Wiring.ButtonTo(lobby.transform, "leaveButton", lobby.LeaveLobby).GetComponent<RectTransform>());
            // The tooltips read the hover over the lobby's canvas (its player icons).
            TooltipsManager tooltips = roots.Find(r => r.name == "TooltipsManager").GetComponent<TooltipsManager>();
            Wiring.Set(tooltips, "raycaster", lobby.GetComponent<GraphicRaycaster>());
            Wiring.Set(tooltips, "canvas", lobby.GetComponent<Canvas>());
            LoadGameMenu load = roots.Find(r => r.name == "LoadGameMenu").GetComponent<LoadGameMenu>();
            // The delete confirmation panel is built complete, with its subtitle and both buttons,
            // and only then deactivated.
            GameObject confirm = Wiring.Ui(load.transform, "deleteConfirmDisplay");
            Wiring.Ui(confirm.transform, "Background/Subtitle", typeof(Text));
            Wiring.ButtonTo(confirm.transform, "Background/ConfirmDeleteButton", load.ConfirmDelete);
            Wiring.ButtonTo(confirm.transform, "Background/CancelDeleteButton", load.CancelDelete);
            confirm.SetActive(false);
            Wiring.Set(load, "deleteConfirmDisplay", confirm.GetComponent<RectTransform>());
            // The Wiring.Get casts that follow read fields this method never sets, so they have to
            // come after Fill.
            Wiring.Fill(roots);
            // The menu's own sounds hold their placeholder clips, as the scene's sources do.
            ((AudioSource)Wiring.Get(main, "menuEnterSound")).clip = Resources.Load<AudioClip>("Audio/UI/MenuEnter");
            ((AudioSource)Wiring.Get(main, "menuExitSound")).clip = Resources.Load<AudioClip>("Audio/UI/MenuExit");
            ((AudioSource)Wiring.Get(roots.Find(r => r.name == "MainMenuFadeIn").GetComponent<MainMenuFadeIn>(), "menuMusic")).clip = Resources.Load<AudioClip>("Audio/Music/MenuMusic");
            // Runs after Fill because DifficultyRanges reads the sliders already stored in each
            // screen's fields.
            foreach (DifficultySettingsScreen screen in new[] { roots.Find(r => r.name == "NewGameMenu"), roots.Find(r => r.name == "LoadGameMenu") }.Select(r => r.GetComponent<DifficultySettingsScreen>()))
            {
                DifficultyRanges(screen);
            }
            // The same rows are set up again for the world scene's OptionsMenu in BuildWorld.
            OptionRows(roots.Find(r => r.name == "OptionsMenu").GetComponent<OptionsMenu>());
            // The load menu's settings panel (hidden until a save's settings button opens it) submits or cancels the
            // changed difficulty, or resets it to normal; the new game menu does the same and shows its advanced settings.
            GameObject settings = (GameObject)Wiring.Get(load, "settingsContainer");
            Wiring.ButtonTo(settings.transform, "SubmitSettingsButton", load.SubmitSettingsChange);
            Wiring.ButtonTo(settings.transform, "CancelSettingsButton", load.CancelSettingsChange);
            Wiring.ButtonTo(settings.transform, "NormalButton", load.GetComponent<DifficultySettingsScreen>().NormalButtonClicked);
            settings.SetActive(false);
            NewGameMenu newGame = roots.Find(r => r.name == "NewGameMenu").GetComponent<NewGameMenu>();
            // The new-game menu gets its own NormalButton, which calls the
            // DifficultySettingsScreen on that same object.
            Wiring.ButtonTo(newGame.transform, "NormalButton", newGame.GetComponent<DifficultySettingsScreen>().NormalButtonClicked);
            Wiring.ButtonTo(newGame.transform, "AdvancedSettingsButton", newGame.AdvancedSettingsClicked);
            ((GameObject)Wiring.Get(newGame, "advancedDifficultyContainer")).SetActive(false);
            ((InputField)Wiring.Get(newGame, "saveNameInputField")).onEndEdit.AddListener(text => newGame.SaveNameSubmitted());
            // The colour selector steps both ways.
            PlayerColorSelector selector = roots.Find(r => r.name == "PlayerColorSelector").GetComponent<PlayerColorSelector>();
            // Each arrow button calls the selector method named here ("Back" or "Forward") through
            // Wiring.OnClick.
            Wiring.OnClick(Wiring.Ui(selector.transform, "ColorBackButton", typeof(Button)).GetComponent<Button>(), selector, "Back");
            Wiring.OnClick(Wiring.Ui(selector.transform, "ColorForwardButton", typeof(Button)).GetComponent<Button>(), selector, "Forward");
        }

        // The options menu's controls as its scene rows hold them: slider ranges, each control calling its
        // value-changed method, and a key binding row (<Control>Keybind) for each control the rows read.
        private static void OptionRows(OptionsMenu options)
        {
            // Arguments are the field name, minimum, maximum, whole-number flag and the name of
            // the OptionsMenu method to call when the value changes.
            Action<string, float, float, bool, string> slider = (field, min, max, whole, method) =>
            {
                Slider s = (Slider)Wiring.Get(options, field);
                // Ranges are written by name to the Slider's m_ fields. For example, the autosave
                // slider takes whole values from 0 to 31, and the field-of-view slider takes whole
                // values from 60 to 110.
                Wiring.Set(s, "m_MinValue", min);
                Wiring.Set(s, "m_MaxValue", max);
                Wiring.Set(s, "m_WholeNumbers", whole);
                // GetMethod finds public methods only. The listener invokes it with no arguments
                // and drops the new value v, so every method named here must be public and take no
                // parameters.
                MethodInfo m = typeof(OptionsMenu).GetMethod(method);
                s.onValueChanged.AddListener(v => m.Invoke(options, null));
            };
            slider("mouseSensitivitySlider", 1f, 100f, false, "MouseSensitivityValueChanged");
            slider("masterVolumeSlider", 0f, 100f, false, "MasterVolumeValueChanged");
            slider("effectsVolumeSlider", 0f, 100f, false, "EffectsVolumeValueChanged");
            slider("ambienceVolumeSlider", 0f, 100f, false, "AmbienceVolumeValueChanged");
            slider("UIVolumeSlider", 0f, 100f, false, "UIVolumeValueChanged");
            slider("musicVolumeSlider", 0f, 100f, false, "MusicVolumeValueChanged");
            slider("autoSaveSlider", 0f, 31f, true, "AutosaveSliderChanged");
            slider("fovSlider", 60f, 110f, true, "FOVSliderChanged");
            // Each pair is a toggle field and the public, parameterless method it calls on any
            // change, wired the same way as the sliders.
            foreach (var toggle in new[] { ("invertMouseToggle", "InvertMouseValueChanged"), ("saveOnSleepToggle", "SaveOnSleepToggleChanged"), ("vsyncToggle", "VSyncValueChanged"), ("AOToggle", "AOValueChanged") })
            {
                MethodInfo m = typeof(OptionsMenu).GetMethod(toggle.Item2);
                ((Toggle)Wiring.Get(options, toggle.Item1)).onValueChanged.AddListener(v => m.Invoke(options, null));
            }
            // Dropdowns follow the same rule: each change calls its named method, and the selected
            // index is not passed along.
            foreach (var dropdown in new[] { ("resDropdown", "ResolutionDropdownValueChanged"), ("fullscreenDropdown", "FullscreenValueChanged"), ("shadowQualityDropdown", "ShadowQualityDropdownChanged"),
                ("shadowDistanceDropdown", "ShadowDistanceDropdownChanged"), ("textureQualityDropdown", "TextureQualityDropdownChanged"), ("levelOfDetailDropdown", "LODDropdownChanged"), ("AADropdown", "AntiAliasingDropdownChanged") })
            {
                MethodInfo m = typeof(OptionsMenu).GetMethod(dropdown.Item2);
                ((Dropdown)Wiring.Get(options, dropdown.Item1)).onValueChanged.AddListener(v => m.Invoke(options, null));
            }
            // The key binding rows are added as children of the menu's content RectTransform.
            RectTransform content = (RectTransform)Wiring.Get(options, "menuContent");
            // One row for each ControlType value, in the enum's order.
            foreach (SettingsManager.ControlType control in Enum.GetValues(typeof(SettingsManager.ControlType)))
            {
                // These two controls get no row, so there is no KeybindInput for them.
                if (control == SettingsManager.ControlType.UseProgTool || control == SettingsManager.ControlType.UseBlueprintTool)
                {
                    continue;
                }
                // The row name is the control's name followed by "Keybind". Its children are
                // Cancel, Button and Button/Key.
                GameObject row = Wiring.Ui(content, control + "Keybind");
                Wiring.Ui(row.transform, "Cancel", typeof(Text));
                Wiring.Ui(row.transform, "Button/Key", typeof(Text));
                Wiring.Ui(row.transform, "Button", typeof(Button));
                // The row's KeybindInput is told which control it binds through its controlToBind
                // field.
                Wiring.Set(row.AddComponent<KeybindInput>(), "controlToBind", control);
            }
        }

        // The creation menu's scene data: its detection layers (objects on Default, build point indicators on layer 20
        // as in UI/pointerPrefab) and its canvas (shown while the menu is open): a tab button and a tab for the local,
        // Steam and create pages, each page's lists and buttons, and the upload panel (hidden until an upload is asked).
        private static void CreationMenuData(List<GameObject> roots)
        {
            // Relies on BuildWorld having made a root named after the CreationMenu type.
            CreationMenu menu = roots.Find(r => r.name == "CreationMenu").GetComponent<CreationMenu>();
            // A mask of 1 selects layer 0 only. 1 << 20 equals 1048576, which selects layer 20
            // only.
            Wiring.Set(menu, "objectDetectionMask", (LayerMask)1);
            Wiring.Set(menu, "buildPointDetectionMask", (LayerMask)(1 << 20));
            // The canvas starts disabled. Program's Click walks the parents and refuses buttons
            // under a disabled Canvas, so nothing inside it can be clicked until the menu enables
            // it.
            GameObject canvas = Wiring.Ui(menu.transform, "canvas", typeof(Canvas), typeof(GraphicRaycaster));
            canvas.GetComponent<Canvas>().enabled = false;
            Wiring.Set(menu, "canvas", canvas.GetComponent<Canvas>());
            // Each FillUnder call is made under the container filled by the call before it:
            // canvas, then content, then buttonContainer and the three tabs.
            Wiring.FillUnder(menu, canvas.transform, "content");
            Transform content = ((GameObject)Wiring.Get(menu, "content")).transform;
            Wiring.FillUnder(menu, content, "buttonContainer", "tab_Local", "tab_Steam", "tab_Create");
            Wiring.FillUnder(menu, ((GameObject)Wiring.Get(menu, "buttonContainer")).transform, "button_Local", "button_Steam", "button_Create");
            // Looks up a tab field filled above and returns its transform. Because of the cast, it
            // works only for names already stored as RectTransforms.
            Func<string, Transform> tab = name => ((RectTransform)Wiring.Get(menu, name)).transform;
            Wiring.FillUnder(menu, tab("tab_Local"), "creationEntryContainer", "localScrollRect", "noCreationText");
            Wiring.FillUnder(menu, tab("tab_Steam"), "steamCreationEntryContainer", "steamScrollRect", "noSubbedCreationText", "browseWorkshopButton");
            ((Button)Wiring.Get(menu, "browseWorkshopButton")).onClick.AddListener(menu.BrowseWorkshop);
            Wiring.ButtonTo(tab("tab_Steam"), "RefreshSteamCreationsButton", menu.RefreshSteamCreations);
            Transform create = tab("tab_Create");
            Wiring.FillUnder(menu, create, "creationNameField", "buildPointText", "buildPointPlaceholderText", "objectsCount", "weldsCount", "linksCount", "powerLinesCount",
                "includeWelds", "includeLinks", "objectEntriesScrollView", "thumbnailImg", "thumbnailCaptureText", "objReq", "buildPointReq", "thumbnailReq", "createButton", "createButtonText");
            // The object entries sit two levels below the create tab, inside a viewport.
            Wiring.Set(menu, "objectEntryContainer", Wiring.Ui(create, "ObjectEntriesViewport/ObjectEntries").GetComponent<RectTransform>());
            ((InputField)Wiring.Get(menu, "creationNameField")).onEndEdit.AddListener(text => menu.CreationNameSubmitted());
            // Each action makes a button and a handler name. For example, "SetBuildPoint" gives
            // SetBuildPointButton, which calls SetBuildPointClicked.
            foreach (string action in new[] { "AddObjects", "ClearObjects", "SetBuildPoint", "CaptureThumbnail" })
            {
                Wiring.OnClick(Wiring.Ui(create, action + "Button", typeof(Button)).GetComponent<Button>(), menu, action + "Clicked");
            }
            // The markers at the top and bottom of each tab's scroll area; the Steam list starts below its Browse Workshop row.
            ((RectTransform)Wiring.Get(menu, "steamCreationEntryContainer")).anchoredPosition = new Vector2(0f, -150f);
            // Both tabs span the same 424 units. Local runs from 0 to -424. Steam runs from -150
            // to -574, shifted down by the 150 its list start was moved.
            foreach ((string page, string field, float y) in new[] { ("tab_Local", "localContainer_Top", 0f), ("tab_Local", "localContainer_Bottom", -424f), ("tab_Steam", "steamContainer_Top", -150f), ("tab_Steam", "steamContainer_Bottom", -574f) })
            {
                RectTransform marker = Wiring.Ui(tab(page), field).GetComponent<RectTransform>();
                marker.anchoredPosition = new Vector2(0f, y);
                Wiring.Set(menu, field, marker);
            }
            // Only the local tab stays active, so it is the page shown first.
            tab("tab_Steam").gameObject.SetActive(false);
            create.gameObject.SetActive(false);
            Wiring.FillUnder(menu, canvas.transform, "uploadDisplay");
            // The upload panel's children are filled while it is active, and it is hidden only at
            // the end.
            GameObject upload = (GameObject)Wiring.Get(menu, "uploadDisplay");
            Wiring.FillUnder(menu, upload.transform, "uploadDisplay_ThumbnailImg", "uploadDisplay_NameInput", "uploadDisplay_DescInput", "uploadDisplay_DescReq",
                "uploadDisplay_DescCharCount", "uploadButton", "uploadButtonText");
            ((InputField)Wiring.Get(menu, "uploadDisplay_NameInput")).onEndEdit.AddListener(text => menu.UploadNameSubmitted());
            Wiring.ButtonTo(upload.transform, "CloseUploadDisplayButton", menu.CloseUploadDisplay);
            upload.SetActive(false);
        }

        // The difficulty sliders' ranges, as the menu's sliders are set up (the craft cost slider counts half steps).
        private static void DifficultyRanges(DifficultySettingsScreen screen)
        {
            // GetFields with these flags returns only instance fields that are non-public,
            // declared on DifficultySettingsScreen itself, and of exactly the Slider type. The
            // values come from Wiring.Fill, which ran first.
            foreach (FieldInfo f in typeof(DifficultySettingsScreen).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(Slider)))
            {
                Slider slider = (Slider)f.GetValue(screen);
                // The three counted sliders use whole numbers. All the others move continuously.
                bool steps = f.Name == "maxWanderingEnemiesSlider" || f.Name == "craftCostSlider" || f.Name == "enemyWaveFrequencySlider";
                Wiring.Set(slider, "m_MinValue", f.Name == "speedSlider" ? 0.5f : 0f);
                // Worked cases: speedSlider goes from 0.5 to 5, continuous.
                // maxWanderingEnemiesSlider goes from 0 to 64 in whole steps. craftCostSlider goes
                // from 0 to 4 in whole steps. Any other slider goes from 0 to 5.
                Wiring.Set(slider, "m_MaxValue", f.Name == "maxWanderingEnemiesSlider" ? 64f : steps ? 4f : 5f);
                Wiring.Set(slider, "m_WholeNumbers", steps);
            }
        }

        // The in-game UI structure that the managers look up by child name (what the scene's canvases hold).
        private static void WorldUi(List<GameObject> roots)
        {
            // Takes the second component on the named root. This relies on BuildWorld having made
            // each manager with RectTransform first and the manager type right after it.
            Func<string, Component> manager = name => roots.Find(r => r.name == name).GetComponents<Component>()[1];
            HUDSystem hud = (HUDSystem)manager("HUDSystem");
            // Each vital gets a container under Vitals named after it, for example
            // healthContainer. The hud gets that container and its Slider under matching field
            // names.
            foreach (string vital in new[] { "health", "coolant", "power", "stamina" })
            {
                GameObject container = Wiring.Ui(hud.transform, "Vitals/" + vital + "Container");
                Wiring.Ui(container.transform, "Slider/Background", typeof(Image));
                Wiring.Ui(container.transform, "Slider/Fill Area/Fill", typeof(Image));
                Wiring.Ui(container.transform, "Icon", typeof(Image));
                Wiring.Ui(container.transform, "Name", typeof(Text));
                // The critical marker starts hidden.
                Wiring.Ui(container.transform, "Critical", typeof(Image)).SetActive(false);
                Wiring.Set(hud, vital + "Container", container.transform);
                // The Slider component is added to the Slider object only after its Background and
                // Fill Area children exist.
                Wiring.Set(hud, vital + "Slider", Wiring.Ui(container.transform, "Slider", typeof(Slider)).GetComponent<Slider>());
            }
            // Vitals was created by the first Ui path in the loop, so it can be looked up here by
            // name.
            Wiring.Set(hud, "vitalsContainer", hud.transform.Find("Vitals").GetComponent<RectTransform>());
            Component crafting = manager("CraftingMenu");
            // The crafting page's content (hidden until the page opens) holds the tab buttons, each opening its tab.
            GameObject craftingContent = Wiring.Ui(crafting.transform, "content");
            Wiring.Set(crafting, "content", craftingContent);
            // The tab buttons go in a container under content, so they are hidden and shown
            // together with the page.
            RectTransform tabButtons = Wiring.Ui(craftingContent.transform, "tabsContainer").GetComponent<RectTransform>();
            Wiring.Set(crafting, "tabsContainer", tabButtons);
            // Field names decide the role: tab_ fields get a tab, and button_ fields get a button
            // in tabsContainer. Any other field is left alone.
            foreach (FieldInfo f in typeof(CraftingMenu).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (f.Name.StartsWith("tab_"))
                {
                    f.SetValue(crafting, Wiring.Tab(craftingContent.transform, f.Name));
                }
                else if (f.Name.StartsWith("button_"))
                {
                    f.SetValue(crafting, Wiring.TabButton(crafting, tabButtons, f.Name));
                }
            }
            // Content is hidden only after every tab and button has been made inside it.
            craftingContent.SetActive(false);
            List<RectTransform> slots = new List<RectTransform>();
            // Eight requirement rows, numbered 0 to 7, each with an Icon and a Text. They go into
            // requirementSlots in that order.
            for (int i = 0; i < 8; i++)
            {
                GameObject slot = Wiring.Ui(crafting.transform, "detailPanel_RequirementsContainer/Requirement" + i);
                Wiring.Ui(slot.transform, "Icon", typeof(Image));
                Wiring.Ui(slot.transform, "Text", typeof(Text));
                slots.Add(slot.GetComponent<RectTransform>());
            }
            Wiring.Set(crafting, "requirementSlots", slots);
            Wiring.Set(crafting, "detailPanel_RequirementsContainer", crafting.transform.Find("detailPanel_RequirementsContainer").GetComponent<RectTransform>());
            // Six attribute rows, numbered 0 to 5, use TextMeshPro text. Unlike the requirements,
            // they are not kept in a list field.
            for (int i = 0; i < 6; i++)
            {
                GameObject row = Wiring.Ui(crafting.transform, "detailPanel_AttributesContainer/Attribute" + i);
                Wiring.Ui(row.transform, "Icon", typeof(Image));
                Wiring.Ui(row.transform, "Text", typeof(TMPro.TextMeshProUGUI));
            }
            // The music manager gets three tracks, in order from Track1 to Track3.
            Wiring.Set(manager("MusicManager"), "tracks", new List<AudioClip> { Resources.Load<AudioClip>("Audio/Music/Track1"), Resources.Load<AudioClip>("Audio/Music/Track2"), Resources.Load<AudioClip>("Audio/Music/Track3") });
            Component effects = manager("EffectsManager");
            // Each name is both the EffectsManager field and the name of the child object made for
            // it.
            foreach (string effect in new[] { "sparksPrefab", "ironImpactEffects", "copperImpactEffects", "lithiumImpactEffects", "woodImpactEffects", "sandImpactEffects",
                "coalImpactEffects", "robotZapEffect", "fireTrailEffect", "largeImpactEffect", "levelUpEffect" })
            {
                // The effect prefabs: particle systems that play where they are made.
                Wiring.Set(effects, effect, Wiring.Make(effect, effects.transform, typeof(ParticleSystem)));
            }
            // The attributes container is looked up after the rows above have created it.
            Wiring.Set(crafting, "detailPanel_AttributesContainer", crafting.transform.Find("detailPanel_AttributesContainer").GetComponent<RectTransform>());
        }

        // A part of the world that fails to build is reported and left out; the rest of the scene still loads.
        private static void Part(Action add)
        {
            // A failing part loses only what it had not yet added. Objects it already put into
            // roots stay in the scene.
            try
            {
                add();
            }
            catch (Exception e)
            {
                // The exception goes to the game's log, and building carries on with the next
                // call.
                Debug.LogException(e);
            }
        }

        // A main menu entry: a button the menu slides and fills on hover (Text/Fill).
        private static void MenuEntry(MainMenu main, string field, string name)
        {
            // The EventTrigger sits on the button for the hover, while Text and Text/Fill give the
            // menu the children it animates.
            GameObject go = Wiring.Ui(main.transform, name, typeof(Button), typeof(EventTrigger));
            Wiring.Ui(go.transform, "Text", typeof(Text));
            Wiring.Ui(go.transform, "Text/Fill", typeof(Image));
            // The menu field holds the entry's RectTransform, not its Button.
            Wiring.Set(main, field, go.GetComponent<RectTransform>());
        }

        /// <summary>
        /// Builds the world scene. First come the shared objects, one root for each manager type,
        /// the containers, spawn points and ground. Then the UI and world parts. Then Wiring.Fill.
        /// Last come the listeners and clips that read filled fields.
        /// </summary>
        public static void BuildWorld()
        {
            List<GameObject> roots = Common();
            // Each type here becomes its own root object.
            Type[] managers =
            {
                typeof(GameManager), typeof(Inventory), typeof(NetworkedGameManager), typeof(ReplicationManager), typeof(TimeManager), typeof(ProgrammingManager), typeof(PauseMenu),
                typeof(HUDSystem), typeof(ChatSystem), typeof(DeathScreen), typeof(ResearchManager), typeof(ResearchInterface),
                typeof(CraftingMenu), typeof(CreationMenu), typeof(ObjectInventoryDisplay), typeof(VariableDisplay), typeof(RadialMenu),
                typeof(OptionsMenu), typeof(StorageScreen), typeof(ObjectManager), typeof(GUIDManager),
                typeof(RobotsManager), typeof(NaturalResourceManager), typeof(StorageUnitManager), typeof(PowerManager),
                typeof(WeldingSystem), typeof(LinkManager), typeof(BuildingSystem),
                typeof(ProgrammingVisuals), typeof(ProgrammingInfoDisplay), typeof(EffectsManager),
                typeof(MusicManager), typeof(TutorialSystem), typeof(FunctionLibrary), typeof(TooltipsManager),
                typeof(ObjectHealthDisplay), typeof(ColorManager), typeof(ProgrammingScreenEffects), typeof(DetailMenu),
            };
            foreach (Type t in managers)
            {
                // Each root is named after its type (for example "PauseMenu"), which is how
                // roots.Find locates the managers below. Each one also carries a PhotonView.
                roots.Add(Wiring.Make(t.Name, null, typeof(RectTransform), t, typeof(PhotonView)));
            }
            // These two roots are made empty, with no components.
            roots.Add(new GameObject("PlayerContainer"));
            roots.Add(new GameObject("_Dynamic"));
            GameObject spawns = new GameObject("SpawnPointContainer");
            // Ten points spaced 20 apart along x: SpawnPoint0 at -90 and SpawnPoint9 at 90, all at
            // y 1.
            for (int i = 0; i < 10; i++)
            {
                // A new save picks one of ten spawn locations at random.
                Wiring.Make("SpawnPoint" + i, spawns.transform).transform.position = new Vector3(i * 20f - 90f, 1f, 0f);
            }
            roots.Add(spawns);
            // The box is 1 unit tall and centred at y -0.5, so its top is at y 0. It spans -1000
            // to 1000 on x and z. Spawn points sit 1 unit above it.
            GameObject ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);
            roots.Add(ground);
            // WorldUi comes before the world parts and CreationMenuData, so the managers' UI
            // children already exist when those run.
            AudioData(roots);
            WorldUi(roots);
            Part(() => AddNature(roots));
            Part(() => AddRobots(roots));
            Part(() => AddMachines(roots));
            Part(() => AddInventory(roots));
            // Runs outside Part, so an exception here stops the whole build. It needs the
            // CreationMenu root made above.
            CreationMenuData(roots);
            // The pause menu's canvas (shown while paused) holds its menu panel and buttons.
            PauseMenu pause = roots.Find(r => r.name == "PauseMenu").GetComponent<PauseMenu>();
            // The pause UI is filled level by level: canvas, then menu inside it, then the menu's
            // text and buttons.
            Wiring.FillUnder(pause, pause.transform, "canvas");
            Wiring.FillUnder(pause, ((Canvas)Wiring.Get(pause, "canvas")).transform, "menu");
            Wiring.FillUnder(pause, ((RectTransform)Wiring.Get(pause, "menu")).transform, "saveText", "inviteButton", "optionsButton", "saveButton", "saveAndQuitButton");
            // Health nodes fade from red (broken) to green (whole).
            Wiring.Set(roots.Find(r => r.name == "ObjectHealthDisplay").GetComponent<ObjectHealthDisplay>(), "healthNodeColorGradient",
                new Gradient { colorKeys = new[] { new GradientColorKey(Color.red, 0f), new GradientColorKey(Color.green, 1f) } });
            // The Wiring.Get reads that follow depend on fields this method does not set, so they
            // come after this call.
            Wiring.Fill(roots);
            ((AudioSource)Wiring.Get(roots.Find(r => r.name == "PowerManager").GetComponent<PowerManager>(), "sparksAudio")).clip = Resources.Load<AudioClip>("Audio/Power/Sparks");
            // The world's OptionsMenu gets the same slider ranges, listeners and key rows as the
            // menu scene's.
            OptionRows(roots.Find(r => r.name == "OptionsMenu").GetComponent<OptionsMenu>());
            // The save-and-quit button calls QuitButtonClicked on the pause menu, found by that
            // method name.
            Wiring.OnClick((Button)Wiring.Get(pause, "saveAndQuitButton"), pause, "QuitButtonClicked");
            // Resume is a new button added to the filled menu panel.
            Wiring.OnClick(Wiring.Ui(((RectTransform)Wiring.Get(pause, "menu")).transform, "ResumeButton", typeof(Button)).GetComponent<Button>(), pause, "ResumeButtonClicked");
            VariableDisplay variables = roots.Find(r => r.name == "VariableDisplay").GetComponent<VariableDisplay>();
            ((Button)Wiring.Get(variables, "linkHasPriority_Button")).onClick.AddListener(variables.LinkPriorityClicked);
            DeathScreen death = roots.Find(r => r.name == "DeathScreen").GetComponent<DeathScreen>();
            // The death screen's button respawns through the RespawnButtonClicked method, named
            // here.
            Wiring.OnClick((Button)Wiring.Get(death, "deathButton"), death, "RespawnButtonClicked");
        }

    }
}
