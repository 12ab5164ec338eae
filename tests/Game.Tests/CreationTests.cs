/*
 * Drives the creation tool end to end. The tests start a game or the menu, place objects through
 * GameRun.Place and feed input lines to build, deploy, upload and remove creations. They then
 * check the folders written under the local creations path and under WorkshopRoot. WriteCreation
 * writes a creation folder directly, and Upload pushes one through SteamWorkshopManager without
 * the menu, so its outcome can be read from the events it raises. The tests share singletons such
 * as CreationMenu.Instance and Inventory.Instance, and the assembly turns test parallelization
 * off, so they run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Game.CreationFramework;
using Game.Building;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Player;
using Game.Programming;
using Game.Saving;
using Game.Welding;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class CreationTests : GameRun
    {
        /// <summary>
        /// This path is both the inventory item that is added or counted and the pPrefabAssetPath
        /// of placed foundations. It is also the key of a creation's constituentObjectsAmount.
        /// </summary>
        private const string Foundation = "Objects/NewBaseObjects/Wood/Foundation/Foundation_Wood";

        public CreationTests()
        {
            // GameRun's constructor runs first and seeds with 1, so this reseeding with 5 decides
            // the random outcomes in these tests.
            UnityEngine.Random.InitState(5);
        }

        private static void AimAt(Vector3 target)
        {
            Aiming.At(target);
            // Two frames run after the aim, as in Place before its click, so the input lines that
            // follow act on the aimed point.
            Frames(2);
        }

        /// <summary>
        /// The null check also drops destroyed objects still in the list, since Unity's == reports
        /// a destroyed object as null.
        /// </summary>
        private static List<PlaceableObject> Placed() => ObjectManager.Instance.objects.FindAll(o => o != null && o.pPrefabAssetPath == Foundation);

        // Jobs 25-27 with the creation tool: select a placed foundation, pick its build point, take a thumbnail and
        // create "Hut"; deploy it from its entry and place a copy, which takes a foundation from the inventory; upload it,
        // receive it back as a subscribed creation and remove both.
        [Fact]
        public void CreationIsMadeFromPlacedObjectPlacedAgainAndUploaded()
        {
            StartNewGame("Builder");
            // Placing waits for loading to finish, because Place needs the player and the object
            // manager in place.
            WaitFor(() => !SaveManager.Instance.isLoading);
            // The spot is 4 units along world z from the player and 1 unit below, on the ground
            // where the foundation is set.
            Vector3 at = PlayerControl.Instance.transform.position + new Vector3(0f, -1f, 4f);
            PlaceableObject floor = Place<PlaceableObject>(Foundation, at);
            Inventory.Instance.AddItemToInventory("Tools/CreationTool/CreationTool", 1, false, true);
            // The Ear is created before the tool is equipped so that its LateUpdate records the
            // clips played while equipping.
            Ear ear = new GameObject("Ear").AddComponent<Ear>();
            Input("key Alpha2", "key Alpha1", "wait 2", "key E");
            Assert.True(CreationMenu.Instance.isOpen);
            // Clip names stay in Ear.clips after the sound stops, so both equip sounds only have
            // to have played at some frame since the Ear was added.
            Assert.True(ear.clips.ContainsKey("CreationToolEquip1") && ear.clips.ContainsKey("CreationToolEquip2"));

            Input("click button_Create/Button", "click AddObjectsButton");
            AimAt(floor.transform.position);
            // The click selects the floor, and E brings the menu back so the build point can be
            // set.
            Input("mouse 0", "key E", "click SetBuildPointButton");
            AimAt(floor.buildPoints[0].transform.position);
            // After the capture, a click takes the thumbnail and the menu shows the name field.
            Input("mouse 0", "click CaptureThumbnailButton", "wait 2", "mouse 0", "type creationNameField Hut", "click createButton");
            string folder = Path.Combine(SaveManager.Instance.localCreationsSavePath, "Hut");
            Assert.True(File.Exists(Path.Combine(folder, "creationinfo.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "thumbnail.png")));
            // Objects holds one directory per constituent object, so a single directory means only
            // the one foundation went in.
            Assert.Single(Directory.GetDirectories(Path.Combine(folder, "Objects")));

            CreationData hut = Assert.Single(CreationMenu.Instance.localCreationDatas);
            Assert.Equal(1, hut.constituentObjectsAmount[Foundation]);
            Inventory.Instance.AddItemToInventory(Foundation, 1, false, false);
            hut.creationEntry.Find("Outline/Deploy").GetComponent<Button>().onClick.Invoke();
            Assert.True(BuildingSystem.Instance.isBuildingCreation);
            // The copy is aimed 3 units along x from the first foundation's spot, at ground height
            // 0.
            AimAt(new Vector3(at.x + 3f, 0f, at.z));
            // The first click is the one that chose the creation in the menu (the building system ignores it).
            Input("wait 5", "mouse 0", "wait 5", "mouse 0", "wait 5");
            // The two foundations are the original and the deployed copy.
            Assert.Equal(2, Placed().Count);
            Assert.Equal(0, Inventory.Instance.GetAmountOfObject(Foundation));

            // A right click ends the placing; the menu's Local tab (shown since the creation was made) holds its upload button.
            Input("mouse 1", "key E", "click " + hut.creationEntry.name + "/Upload",
                "type uploadDisplay_DescInput A small hut", "click uploadButton", "wait 5");
            Assert.Equal("Uploaded", hut.creationEntry.Find("Upload/Text").GetComponent<Text>().text);
            // The upload state is checked twice: in the entry's label and in the hasBeenUploaded
            // flag of the JSON in creationinfo.txt.
            Assert.True(JsonUtility.FromJson<Creation_Save>(File.ReadAllText(Path.Combine(folder, "creationinfo.txt"))).hasBeenUploaded);
            // Each uploaded item becomes one directory under WorkshopRoot.
            string item = Assert.Single(Directory.GetDirectories(WorkshopRoot));
            Assert.True(File.Exists(Path.Combine(item, "creationinfo.txt")));

            // The uploaded item comes back as a subscribed creation on the Steam tab; both are removed from their entries.
            Input("click button_Steam/Button", "click RefreshSteamCreationsButton");
            CreationData subscribed = Assert.Single(CreationMenu.Instance.steamCreationDatas);
            Assert.Equal("Hut", subscribed.creationName);
            subscribed.creationEntry.Find("Outline/Remove").GetComponent<Button>().onClick.Invoke();
            hut.creationEntry.Find("Outline/Remove").GetComponent<Button>().onClick.Invoke();
            Assert.Empty(CreationMenu.Instance.steamCreationDatas);
            Assert.Empty(CreationMenu.Instance.localCreationDatas);
            // Removing an entry deletes its folder: the subscribed item's directory under
            // WorkshopRoot and the local creation folder.
            Assert.False(Directory.Exists(item));
            Assert.False(Directory.Exists(folder));
        }

        /// <summary>
        /// The field is looked up by name through Wiring.Get, and the cast throws if it does not
        /// hold a UnityEngine.UI.Text.
        /// </summary>
        private static string Shown(string field) => ((Text)Wiring.Get(CreationMenu.Instance, field)).text;

        private static void EquipCreationTool()
        {
            Inventory.Instance.AddItemToInventory("Tools/CreationTool/CreationTool", 1, false, true);
            // The same key sequence as in the first test, leaving the tool equipped after two
            // frames.
            Input("key Alpha2", "key Alpha1", "wait 2");
        }

        // In the add-objects mode, a shift-click on the first of 22 foundations welded in a chain selects all 22 at once (in well under 2 s).
        [Fact]
        public void ShiftClickSelectsAWholeWeldedChain()
        {
            StartNewGame("Chain");
            WaitFor(() => !SaveManager.Instance.isLoading);
            PlaceableObject first = Place<PlaceableObject>(Foundation, PlayerControl.Instance.transform.position + new Vector3(0f, -1f, 4f));
            PlaceableObject last = first;
            // Twenty-one more foundations join the first, which makes the 22 counted at the end.
            for (int i = 1; i < 22; i++)
            {
                PlaceableObject next = ObjectManager.Instance.CreateNonFunctionalObject(Foundation);
                // Each new foundation stands 3 units further along x than the one before. For
                // example, i = 1 is at first.x + 3 and i = 2 is at first.x + 6.
                next.transform.position = first.transform.position + new Vector3(3f * i, 0f, 0f);
                // The weld points are 1.5 units out from each centre, on the edge the two
                // foundations share. Welding last to next builds a chain rather than linking every
                // piece to the first.
                WeldingSystem.Instance.CreateObjectWeld(last, last.gameObject, next, next.gameObject, new Vector3(1.5f, 0f, 0f), new Vector3(-1.5f, 0f, 0f), Vector3.right);
                last = next;
            }
            EquipCreationTool();
            Input("key E", "click button_Create/Button", "click AddObjectsButton");
            AimAt(first.transform.position);
            // The stopwatch measures wall-clock time across the shift-click and E, which covers
            // following the welds from the first foundation.
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            Input("hold LeftShift+Mouse0 1", "key E");
            Assert.True(watch.Elapsed.TotalSeconds < 2, "shift-click took " + watch.Elapsed);
            // The label is pluralised: "22 objects".
            Assert.Equal("22 objects", Shown("objectsCount"));
        }

        // A button and a light linked in programming are selected; with "include links" turned off the creation has no links.
        [Fact]
        public void CreationLeavesLinksOutWithIncludeLinksOff()
        {
            StartNewGame("Links");
            WaitFor(() => !SaveManager.Instance.isLoading);
            ObjectScripts.Button button = Place<ObjectScripts.Button>("Objects/Button/Button", Aiming.Ground(2.5f, 1f));
            ObjectScripts.PointLight light = Place<ObjectScripts.PointLight>("Objects/PointLight/PointLight", Aiming.Ground(2.5f, 2f));
            InputPoint lightOn = light.variables[0].inputPoint;
            // The link runs from the button's first variable to the light's first variable. It
            // uses the light input point's ioType and variable type, an empty path and a new GUID.
            Assert.NotNull(LinkManager.Instance.CreateLink(button.variables[0].GUID.ToString(), light.variables[0].GUID.ToString(), new Vector3[0], new bool[0],
                new string[0], (int)lightOn.ioType, ProgrammingManager.Instance.VariableTypeToInt(lightOn.variableType), Guid.NewGuid().ToString(), true));
            EquipCreationTool();
            Input("key E", "click button_Create/Button", "click AddObjectsButton");
            AimAt(button.transform.position);
            Input("mouse 0");
            AimAt(light.transform.position);
            Input("mouse 0", "key E", "click SetBuildPointButton");
            AimAt(button.buildPoints[0].transform.position);
            Input("mouse 0");
            // The host's toggle starts off; turned on, the menu reopened by the thumbnail's capture counts the link.
            Input("set includeLinks true", "click CaptureThumbnailButton", "wait 2", "mouse 0");
            Assert.Equal("1 programming link", Shown("linksCount"));
            Input("set includeLinks false", "type creationNameField Lamp", "click createButton");
            string lamp = Path.Combine(SaveManager.Instance.localCreationsSavePath, "Lamp");
            // The two object directories are the button and the light.
            Assert.Equal(2, Directory.GetDirectories(Path.Combine(lamp, "Objects")).Length);
            // The Links directory is still created, but it holds nothing.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(lamp, "Links")));
        }

        private string WorkshopRoot => Path.Combine(dataPath, "SteamWorkshopStandIn");

        // A creation folder as CreationMenu.CreateButtonClicked writes it: creationinfo, thumbnail, Objects.
        private string WriteCreation(string name, string parent = null)
        {
            // The folder goes under parent when one is given, otherwise under the local creations
            // path.
            string folder = Path.Combine(parent ?? SaveManager.Instance.localCreationsSavePath, name);
            Directory.CreateDirectory(Path.Combine(folder, "Objects"));
            File.WriteAllText(Path.Combine(folder, "creationinfo.txt"), JsonUtility.ToJson(new Creation_Save(name, "", DateTime.Now.ToString("G"), Guid.NewGuid().ToString(), 0, false, 1240f), true));
            // The thumbnail is only a three-byte file. These tests need it to exist, or
            // deliberately not exist, for the upload.
            File.WriteAllBytes(Path.Combine(folder, "thumbnail.png"), new byte[] { 1, 2, 3 });
            return folder;
        }

        // A local creation's entry shows in the Local tab's list; an item the player subscribes to in Steam while playing
        // is downloaded and shows in the Steam tab's list without a restart.
        [Fact]
        public void LocalAndNewlySubscribedCreationsShowInTheirLists()
        {
            LoadMenu();
            // WriteCreation reads SaveManager.Instance.localCreationsSavePath, so the menu is
            // loaded before it.
            WriteCreation("Tower");
            // Bridge is written outside the local creations path, so the game does not list it as
            // local; it arrives later by subscription.
            string bridge = WriteCreation("Bridge", Path.Combine(dataPath, "Elsewhere"));
            StartNewGame("Lists");
            Inventory.Instance.AddItemToInventory("Tools/CreationTool/CreationTool", 1, false, true);
            Input("key Alpha2", "key Alpha1", "wait 2", "key E");
            Assert.True(CreationMenu.Instance.isOpen);
            // Only Tower is local, and its entry is active in the list.
            Assert.True(Assert.Single(CreationMenu.Instance.localCreationDatas).creationEntry.gameObject.activeSelf);
            Assert.Empty(CreationMenu.Instance.steamCreationDatas);

            Steamworks.SteamUGC.SubscribeOutsideGame(bridge);
            // Three frames are enough for the subscribed item to be downloaded and listed.
            Frames(3);
            CreationData subscribed = Assert.Single(CreationMenu.Instance.steamCreationDatas);
            Assert.Equal("Bridge", subscribed.creationName);
            Assert.True(subscribed.creationEntry.gameObject.activeSelf);
        }

        private static string[] Upload(string folder, string name, string desc)
        {
            List<string> events = new List<string>();
            // Handlers added to the manager's events record outcomes in order. A fail event
            // records the uploadFailReason as read at that moment.
            SteamWorkshopManager.Instance.itemSubmitted_Success += () => events.Add("success");
            SteamWorkshopManager.Instance.itemSubmitted_Fail += () => events.Add("fail " + SteamWorkshopManager.Instance.uploadFailReason);
            SteamWorkshopManager.Instance.itemCreated_Fail += () => events.Add("create fail " + SteamWorkshopManager.Instance.uploadFailReason);
            // The CreationData points at the creation folder, and the upload reads its files from
            // there.
            CreationData data = new CreationData(name, "", DateTime.Now.ToString("G"), null, folder, false, new List<string>(), false, 1240f);
            SteamWorkshopManager.Instance.UploadToWorkshop(data, name, desc);
            // Five frames are given for the create and submit steps to finish, and the events
            // raised by then are returned.
            Frames(5);
            return events.ToArray();
        }

        [Fact]
        public void UploadTakesCreationFolderThroughCreateAndSubmitToSuccess()
        {
            LoadMenu();
            string folder = WriteCreation("Tower");
            // Exactly one event comes back, success, with no create or submit failure.
            Assert.Equal(new[] { "success" }, Upload(folder, "Tower", "A tall tower"));
            string[] items = Directory.GetDirectories(WorkshopRoot);
            Assert.Single(items);
            Assert.True(File.Exists(Path.Combine(items[0], "creationinfo.txt")));
            Assert.True(File.Exists(Path.Combine(items[0], "thumbnail.png")));
            // The item's details sit beside its directory, as the directory path with ".txt"
            // appended, and hold key=value lines.
            string details = File.ReadAllText(items[0] + ".txt");
            Assert.Contains("title=Tower", details);
            Assert.Contains("description=A tall tower", details);
            Assert.Contains("tags=Creation", details);
        }

        [Fact]
        public void UploadWithoutThumbnailFailsAndRaisesFailEvent()
        {
            LoadMenu();
            string folder = WriteCreation("NoThumb");
            File.Delete(Path.Combine(folder, "thumbnail.png"));
            // A missing thumbnail fails the submit with the FileNotFound result, not the item
            // creation.
            Assert.Equal(new[] { "fail k_EResultFileNotFound" }, Upload(folder, "NoThumb", "x"));
        }
    }
}
