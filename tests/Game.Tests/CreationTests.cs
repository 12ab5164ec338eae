using System;
using System.Collections.Generic;
using System.IO;
using Game.CreationFramework;
using Game.Saving;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class CreationTests : GameRun
    {
        private string WorkshopRoot => Path.Combine(dataPath, "SteamWorkshopStandIn");

        // A creation folder as CreationMenu.CreateButtonClicked writes it: creationinfo, thumbnail, Objects.
        private string WriteCreation(string name)
        {
            string folder = Path.Combine(SaveManager.Instance.localCreationsSavePath, name);
            Directory.CreateDirectory(Path.Combine(folder, "Objects"));
            File.WriteAllText(Path.Combine(folder, "creationinfo.txt"), JsonUtility.ToJson(new Creation_Save(name, "", DateTime.Now.ToString("G"), Guid.NewGuid().ToString(), 0, false, 1240f), true));
            File.WriteAllBytes(Path.Combine(folder, "thumbnail.png"), new byte[] { 1, 2, 3 });
            return folder;
        }

        private static string[] Upload(string folder, string name, string desc)
        {
            List<string> events = new List<string>();
            SteamWorkshopManager.Instance.itemSubmitted_Success += () => events.Add("success");
            SteamWorkshopManager.Instance.itemSubmitted_Fail += () => events.Add("fail " + SteamWorkshopManager.Instance.uploadFailReason);
            SteamWorkshopManager.Instance.itemCreated_Fail += () => events.Add("create fail " + SteamWorkshopManager.Instance.uploadFailReason);
            CreationData data = new CreationData(name, "", DateTime.Now.ToString("G"), null, folder, false, new List<string>(), false, 1240f);
            SteamWorkshopManager.Instance.UploadToWorkshop(data, name, desc);
            Frames(5);
            return events.ToArray();
        }

        [Fact]
        public void UploadTakesCreationFolderThroughCreateAndSubmitToSuccess()
        {
            LoadMenu();
            string folder = WriteCreation("Tower");
            Assert.Equal(new[] { "success" }, Upload(folder, "Tower", "A tall tower"));
            string[] items = Directory.GetDirectories(WorkshopRoot);
            Assert.Single(items);
            Assert.True(File.Exists(Path.Combine(items[0], "creationinfo.txt")));
            Assert.True(File.Exists(Path.Combine(items[0], "thumbnail.png")));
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
            Assert.Equal(new[] { "fail k_EResultFileNotFound" }, Upload(folder, "NoThumb", "x"));
        }

        [Fact]
        public void SubscribedCreationIsReceivedOnNextRunAndRemoved()
        {
            LoadMenu();
            Upload(WriteCreation("Bridge"), "Bridge", "A bridge");
            // Next run of the game: the stored Workshop item is a subscribed one.
            EngineLoop.Reset();
            Scenes.Register();
            LoadMenu();
            List<string> received = SteamWorkshopManager.Instance.steamCreationFilePaths;
            Assert.Single(received);
            Assert.True(File.Exists(Path.Combine(received[0], "creationinfo.txt")));
            string path = received[0];
            SteamWorkshopManager.Instance.UnsubscribeFromCreation(path);
            Assert.Empty(received);
            Assert.False(Directory.Exists(path));
        }
    }
}
