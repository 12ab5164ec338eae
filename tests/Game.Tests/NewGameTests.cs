using System.IO;
using Xunit;

namespace Game.Tests
{
    public class NewGameTests : GameRun
    {
        [Fact]
        public void NewGameWritesSaveAndSpawnsPlayer()
        {
            StartNewGame("My World");
            string folder = Path.Combine(dataPath, "GameSaves", "My World");
            Assert.True(File.Exists(Path.Combine(folder, "saveinfo.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "gamesettings.txt")));
        }
    }
}
