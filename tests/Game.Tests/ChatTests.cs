/*
 * Drives the chat box as a player would, by keys and typed input, and checks the host's slash
 * commands by their effect on the game and by the newest chat log entry. Chat sends one line;
 * LastEntry rebuilds the last entry from its Name and Message texts, so each assertion sees the
 * reply to the latest line. The tests cover a plain message, killing bots and clearing their
 * drops, replenishing ore, unlocking research, setting the time, teleporting, and the replies to
 * missing, unknown, invalid or repeated commands.
 */
using Game.Audio;
using Game.BotFramework;
using Game.Player;
using Game.NaturalResources;
using Game.Research;
using Game.StorageUnitFramework;
using Game.TimeManagement;
using Game.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class ChatTests : GameRun
    {
        // Opens the chat box, types the line and sends it, as the player does.
        private static void Chat(string line)
        {
            Input("key Slash", "type inputField " + line, "key Return");
        }

        // The newest entry of the chat log: "[name] message".
        private static string LastEntry()
        {
            Transform entries = ChatSystem.Instance.transform.Find("entryContainer");
            // The container's last child is taken as the newest entry.
            Transform entry = entries.GetChild(entries.childCount - 1);
            return entry.Find("Name").GetComponent<Text>().text + " " + entry.Find("Message").GetComponent<Text>().text;
        }

        [Fact]
        public void ChatLineIsShownAndHostKillsBotsThenClearsTheirDroppedParts()
        {
            StartNewGame();
            // A scouting robot from the first factory, 190 m east, gives /killbots a bot to
            // destroy.
            Robot robot = RobotsManager.Instance.CreateRobot(new Vector3(190f, 1f, 0f), Quaternion.identity, RobotsManager.Instance.pFactories[0], 0f, 0f, Robot.Behaviour.Scouting);
            Frames(2);

            Chat("hello there");
            Assert.Equal("[" + PlayerControl.Instance.pNetworkedPlayer.pPlayerName + "] hello there", LastEntry());

            Chat("/killbots");
            Assert.True(robot.isDead);
            Assert.Empty(RobotsManager.Instance.pBots);
            Assert.Equal("[SYSTEM] Success - all enemy bots have been destroyed", LastEntry());
            // The killed bot leaves storage units under the container, which /clearitems then
            // removes.
            Assert.NotEmpty(StorageUnitManager.Instance.pStorageUnitContainer.GetComponentsInChildren<StorageUnit>());

            Chat("/clearitems");
            Assert.Empty(StorageUnitManager.Instance.pStorageUnitContainer.GetComponentsInChildren<StorageUnit>());
            Assert.Equal("[SYSTEM] Success - all items have been removed", LastEntry());
        }

        [Fact]
        public void HostReplenishesResourcesAndUnlocksResearchByName()
        {
            StartNewGame();
            NaturalResource ore = Object.FindObjectOfType<NaturalResource>();
            // Taking the full maximum drains the ore to 0, so /replenishresources must bring it
            // back to pMaxAmount.
            ore.ChangeAmount(-ore.pMaxAmount);
            Frames(1);
            Assert.Equal(0, ore.amount);
            Chat("/replenishresources");
            Assert.Equal(ore.pMaxAmount, ore.amount);

            // "solar POWER" unlocks "Solar Power", so the name is matched without regard to case.
            Chat("/unlock solar POWER");
            Assert.True(ResearchManager.Instance.GetResearchGroup("Solar Power").isUnlocked);
            Assert.Equal("[SYSTEM] Success - 'Solar Power' is now unlocked", LastEntry());
        }

        [Fact]
        public void SetTimeTakesNamesAndValid24HourTimesOnly()
        {
            StartNewGame();
            Chat("/settime Noon");
            Assert.Equal(1200, TimeManager.Instance.time);
            // 1261 has 61 minutes and is refused; -5 and a missing value also leave the time at
            // 1200, checked after both.
            Chat("/settime 1261");
            Assert.Equal("[SYSTEM] Invalid time format - please use 24-hour format", LastEntry());
            Chat("/settime -5");
            Chat("/settime");
            Assert.Equal(1200, TimeManager.Instance.time);
            // The leading zero is accepted: 0730 sets 730, and the reply shows the number without
            // it.
            Chat("/settime 0730");
            Assert.Equal(730, TimeManager.Instance.time);
            Assert.Equal("[SYSTEM] Time set to 730", LastEntry());
        }

        [Fact]
        public void TeleportClampsToTheMapAndRefusesBadCoordinates()
        {
            StartNewGame();
            // x of 20000 is clamped to 10000 while z of -3.5 passes unchanged; y is checked only
            // to lie between 4 and 5.
            Chat("/teleport 20000 5 -3.5");
            Vector3 at = PlayerMovement.Instance.transform.position;
            Assert.Equal((10000f, -3.5f), (at.x, at.z));
            Assert.InRange(at.y, 4f, 5f);
            // Two coordinates, or a word among them, are refused, and the player stays at x 10000.
            Chat("/teleport 1 2");
            Chat("/teleport 1 two 3");
            Assert.Equal("[SYSTEM] Invalid position format: please type coordinates as X Y Z", LastEntry());
            Assert.Equal(10000f, PlayerMovement.Instance.transform.position.x);
        }

        [Fact]
        public void CommandsWithUnknownOrMissingNamesAreReported()
        {
            StartNewGame();
            Chat("/kick");
            Assert.Equal("[SYSTEM] Please specify which player to kick", LastEntry());
            Chat("/kick " + PlayerControl.Instance.pNetworkedPlayer.pPlayerName);
            Assert.Equal("[SYSTEM] You cannot kick yourself from the game", LastEntry());
            Chat("/kick Nobody Here");
            // The reply repeats the searched name in lower case, as with 'time travel' below.
            Assert.Equal("[SYSTEM] Cannot find player 'nobody here'", LastEntry());
            Chat("/unlock Time Travel");
            Assert.Equal("[SYSTEM] Cannot find research called 'time travel'", LastEntry());
            Chat("/dance");
            Assert.Equal("[SYSTEM] Command 'dance' not recognized", LastEntry());
        }

        [Fact]
        public void MusicCommandsStartAndStopOnlyOnce()
        {
            StartNewGame();
            // Music is stopped first if it plays, so the first /startmusic starts from silence.
            if (MusicManager.Instance.isPlaying)
            {
                Chat("/stopmusic");
            }
            Chat("/startmusic");
            Assert.True(MusicManager.Instance.isPlaying);
            // A second start only reports, as does a second stop below.
            Chat("/startmusic");
            Assert.Equal("[SYSTEM] Music is already playing", LastEntry());
            Chat("/stopmusic");
            Assert.False(MusicManager.Instance.isPlaying);
            Chat("/stopmusic");
            Assert.Equal("[SYSTEM] There is no music currently playing", LastEntry());
        }
    }
}
