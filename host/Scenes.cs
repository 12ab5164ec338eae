// The start's scene builders: what Unity's scene files would hold, made in code from the game's own classes.
using System;
using System.Collections.Generic;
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
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    public static partial class Scenes
    {
        // World objects, one builder a part of the world, each in its own file beside this one.
        static partial void AddNature(List<GameObject> roots);
        static partial void AddRobots(List<GameObject> roots);
        static partial void AddMachines(List<GameObject> roots);

        public static void Register()
        {
            SceneManager.RegisterSceneBuilder("Menu", BuildMenu);
            SceneManager.RegisterSceneBuilder("Desert", BuildWorld);
            SceneManager.RegisterSceneBuilder("GoldenValley", BuildWorld);
        }

        // Objects every scene holds: the persistent managers (a second copy removes itself) and the event system.
        private static List<GameObject> Common()
        {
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

        public static void BuildMenu()
        {
            List<GameObject> roots = Common();
            GameObject menu = Wiring.Make("MainMenu", null, typeof(MainMenu));
            roots.Add(menu);
            roots.Add(Wiring.Make("NewGameMenu", null, typeof(NewGameMenu), typeof(DifficultySettingsScreen)));
            roots.Add(Wiring.Make("LoadGameMenu", null, typeof(LoadGameMenu), typeof(DifficultySettingsScreen)));
            roots.Add(Wiring.Make("OptionsMenu", null, typeof(OptionsMenu)));
            roots.Add(Wiring.Make("Lobby", null, typeof(Lobby), typeof(Launcher)));
            roots.Add(Wiring.Make("PlayerColorSelector", null, typeof(PlayerColorSelector)));
            roots.Add(Wiring.Make("MainMenuFadeIn", null, typeof(MainMenuFadeIn)));
            MainMenu main = menu.GetComponent<MainMenu>();
            Button("NewGameButton", menu.transform, main.NewGameClicked);
            Button("LoadGameButton", menu.transform, main.LoadGameClicked);
            Button("OptionsButton", menu.transform, main.OptionsClicked);
            Button("QuitButton", menu.transform, main.QuitClicked);
            Wiring.Fill(roots);
        }

        public static void BuildWorld()
        {
            List<GameObject> roots = Common();
            Type[] managers =
            {
                typeof(GameManager), typeof(NetworkedGameManager), typeof(ReplicationManager), typeof(TimeManager), typeof(PauseMenu),
                typeof(HUDSystem), typeof(ChatSystem), typeof(DeathScreen), typeof(ResearchManager), typeof(ResearchInterface),
                typeof(CraftingMenu), typeof(CreationMenu), typeof(ObjectInventoryDisplay), typeof(VariableDisplay), typeof(RadialMenu),
                typeof(OptionsMenu), typeof(Inventory), typeof(StorageScreen), typeof(ObjectManager), typeof(GUIDManager),
                typeof(RobotsManager), typeof(NaturalResourceManager), typeof(StorageUnitManager), typeof(PowerManager),
                typeof(WeldingSystem), typeof(LinkManager), typeof(BuildingSystem), typeof(ProgrammingManager),
                typeof(ProgrammingVisuals), typeof(ProgrammingInfoDisplay), typeof(InteractionManager), typeof(EffectsManager),
                typeof(MusicManager), typeof(TutorialSystem), typeof(FunctionLibrary), typeof(TooltipsManager),
                typeof(ObjectHealthDisplay), typeof(ColorManager), typeof(ProgrammingScreenEffects), typeof(DetailMenu),
            };
            foreach (Type t in managers)
            {
                roots.Add(Wiring.Make(t.Name, null, t, typeof(PhotonView)));
            }
            roots.Add(new GameObject("PlayerContainer"));
            roots.Add(new GameObject("_Dynamic"));
            GameObject spawns = new GameObject("SpawnPointContainer");
            Wiring.Make("SpawnPoint", spawns.transform).transform.position = new Vector3(0f, 1f, 0f);
            roots.Add(spawns);
            GameObject ground = new GameObject("Ground");
            ground.layer = LayerMask.NameToLayer("Ground");
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);
            roots.Add(ground);
            AddNature(roots);
            AddRobots(roots);
            AddMachines(roots);
            Wiring.Fill(roots);
        }

        private static void Button(string name, Transform parent, UnityAction action)
        {
            GameObject go = Wiring.Make(name, parent);
            go.AddComponent<RectTransform>();
            go.AddComponent<Button>().onClick.AddListener(action);
        }
    }
}
