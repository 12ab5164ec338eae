using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game.BotFramework;
using Game.Networking;
using Game.Player;
using Game.Saving;
using Game.TimeManagement;
using Game.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    public class RobotTests : GameRun
    {
        private static RobotsManager Bots => RobotsManager.Instance;
        private static Factory Factory => RobotsManager.Instance.pFactories[0];

        private static readonly Vector2 Landing = new Vector2(0f, 120f);

        private static List<T> All<T>() where T : BotEntity => Bots.pBots.OfType<T>().ToList();

        private static Vector2 Flat(Component c) => new Vector2(c.transform.position.x, c.transform.position.z);

        // The engine stand-in keeps what a body is given and moves nothing; for the robots' own hover and pull forces
        // to show, each fixed step here moves their bodies by gravity, drag and velocity as Unity's solver would.
        private static void Fly(int frames)
        {
            EngineLoop.FrameDelta = Time.fixedDeltaTime;
            for (int i = 0; i < frames; i++)
            {
                Frames(1);
                foreach (BotEntity bot in Bots.pBots)
                {
                    Rigidbody rb = bot.botRB;
                    rb.velocity = (rb.velocity + Physics.gravity * Time.fixedDeltaTime) / (1f + rb.drag * Time.fixedDeltaTime);
                    rb.transform.position += rb.velocity * Time.fixedDeltaTime;
                }
            }
        }

        // Lets in-game time reach the next full hour from the minute before it.
        private static void PassHour(int hour)
        {
            TimeManager.Instance.SetTime(hour - 41);
            WaitFor(() => TimeManager.Instance.time == hour, 300);
            Frames(1);
        }

        [Fact]
        public void HourlyWaveFliesFromTheFactoryAndDropsRobotsThatHuntThePlayer()
        {
            StartNewGame();
            NetworkedPlayer me = PlayerControl.Instance.pNetworkedPlayer;
            PassHour(1800);
            Dropship ship = Assert.Single(Bots.dropships);
            Assert.InRange(Vector2.Distance(Flat(ship), Flat(Factory)), 0f, 2f);

            EngineLoop.FrameDelta = 0.1f;
            WaitFor(() => All<Robot>().Count >= 2 && Bots.dropships.Count == 0, 1500);
            foreach (Robot robot in All<Robot>())
            {
                Assert.InRange(Vector2.Distance(Flat(robot), Landing), 0f, 31f);
                Assert.Equal(Robot.Behaviour.Attacking, robot.currentBehaviour);
                Assert.Same(me, robot.pTargetPlayer);
                Assert.True(robot.sawDrawn);
            }
        }

        [Fact]
        public void FrankComesByDropshipFromTheSecondWeekAndHuntsThePlayer()
        {
            StartNewGame();
            GameManager.Instance.robotWaveFrequencyMultiplier = 4;
            TimeManager.Instance.daysSurvived = 7;
            TimeManager.Instance.elapsedDays = 8;
            PassHour(1700);
            Assert.Single(Bots.dropships);

            EngineLoop.FrameDelta = 0.1f;
            WaitFor(() => All<Frank_Behaviour>().Count == 1, 1500);
            Frank_Behaviour frank = All<Frank_Behaviour>()[0];
            Assert.Same(PlayerControl.Instance.pNetworkedPlayer, frank.pTargetPlayer);
            Assert.True(frank.dropMode);
            Assert.InRange(Vector2.Distance(Flat(frank), Landing), 0f, 31f);
        }

        [Fact]
        public void AttackingRobotSawsThePlayerDownThenHeadsHomeLeavingAScoutPoint()
        {
            StartNewGame();
            // Damage is ignored until the player's boot screen, shown after loading, is over.
            EngineLoop.FrameDelta = 0.1f;
            WaitFor(() => DeathScreen.Instance.bootScreenActive, 100);
            WaitFor(() => !DeathScreen.Instance.bootScreenActive, 200);
            EngineLoop.FrameDelta = 1f / 60f;
            Vector3 me = PlayerMovement.Instance.transform.position;
            float health = PlayerHealth.Instance.currentHealth;
            Robot robot = Bots.CreateRobot(me + new Vector3(0f, 0f, 0.9f), Quaternion.identity, Factory, 100f, 100f, Robot.Behaviour.Attacking);
            Frames(60);
            Assert.True(robot.sawDrawn);
            // 20 health a second, at the difficulty's robot damage.
            Assert.InRange(PlayerHealth.Instance.currentHealth, health - 25f * GameManager.Instance.robotDamage_Multiplier, health - 15f * GameManager.Instance.robotDamage_Multiplier);

            EngineLoop.FrameDelta = 0.1f;
            WaitFor(() => PlayerHealth.Instance.isDead, 100);
            Frames(2);
            Assert.Equal(Robot.Behaviour.ReturnToFactory, robot.currentBehaviour);
            Assert.Null(robot.pTargetPlayer);
            Assert.Equal(75f, robot.aggressionDelta);
            Assert.Equal(0.5f, Factory.mercyChance);
            Assert.Contains(Bots.customScoutPoints, p => Vector3.Distance(p.transform.position, robot.transform.position) < 0.5f);
        }

        [Fact]
        public void RobotHoldsItsHoverHeightThroughPid()
        {
            StartNewGame();
            Robot robot = Bots.CreateRobot(new Vector3(150f, 3f, 0f), Quaternion.identity, Factory, 0f, 0f, Robot.Behaviour.Scouting);
            Fly(150);
            float height = robot.transform.position.y;
            Fly(50);
            // Lift P=150 against gravity 9.81 settles 9.81/150 below the 1 m hover height; the damping stops the bounce.
            Assert.Equal(1f - 9.81f / 150f, robot.transform.position.y, 2);
            Assert.Equal(height, robot.transform.position.y, 3);
            Assert.InRange(robot.pRMotion.pRb.velocity.y, -0.01f, 0.01f);
        }

        [Fact]
        public void ScoutsLeaveTheFactoryHourlyUpToTheDaysCap()
        {
            StartNewGame();
            TimeManager.Instance.elapsedDays = 4;
            PassHour(900);
            PassHour(1100);
            PassHour(1300);
            Assert.Equal(2, Bots.GetMaxScoutingRobots());
            Assert.Equal(2, Bots.GetAmountOfScoutingRobots());
            List<Vector3> spots = Factory.GetAllScoutingLocations().Select(l => l.transform.position).ToList();
            foreach (BotEntity scout in Bots.pBots)
            {
                Assert.Contains(scout is Robot r ? r.pRMotion.pCurrentDestination : ((Drone)scout).pCurrentDestination, spots);
                Assert.Contains(Factory.pRobotSpawnPoints, p => Vector3.Distance(p.position, scout.transform.position) < 1f);
            }
        }

        [Fact]
        public void AlarmedDroneFliesHomeAndTheFactorySendsADropship()
        {
            StartNewGame();
            Drone drone = Bots.CreateDrone(Factory.pRobotSpawnPoints[0].position, Factory, 0f, 0f);
            Frames(2);
            drone.ChangeAggression(95f, false);
            for (int i = 0; i < 60 && drone != null; i++)
            {
                Fly(10);
            }
            Assert.Empty(Bots.pBots);
            Assert.Single(Bots.dropships);
            Assert.Contains(Bots.pCustomScoutPointContainer.GetComponentsInChildren<ScoutingLocation>(), s => s.transform.position == Factory.pRobotSpawnPoints[0].position);
        }

        // The scout point an alarmed drone leaves is written with the world and made again on loading; it is the scouts'
        // last location, and a robot or drone that reaches its target goes on to any location, that one too.
        [Fact]
        public void CustomScoutPointIsSavedLoadedAndScouted()
        {
            StartNewGame("Scouted");
            WaitFor(() => !SaveManager.Instance.isLoading);
            Drone alarmed = Bots.CreateDrone(new Vector3(150f, 3f, 150f), Factory, 0f, 0f);
            Frames(2);
            alarmed.ChangeAggression(95f, false);
            Frames(2);
            Vector3 point = Assert.Single(Bots.customScoutPoints).transform.position;
            SaveManager.Instance.SaveAndExit();
            WaitFor(() => SceneManager.GetActiveScene().name == "Menu" && !SaveManager.Instance.isSaving, 600);
            Frames(90);
            Assert.True(File.Exists(Path.Combine(dataPath, "GameSaves", "Scouted", "Factories", "CustomScoutPoints", "p0.json")));
            Input("click LoadGameButton", "wait 30", "click SaveEntry(Clone)");
            WaitFor(() => PlayerControl.InstanceExists && SaveManager.Instance.gameLoaded && !SaveManager.Instance.isLoading);
            Assert.Equal(point, Assert.Single(Bots.customScoutPoints).transform.position);

            BotEntity[] scouts = { Bots.CreateRobot(new Vector3(-150f, 1f, 150f), Quaternion.identity, Factory, 0f, 0f, Robot.Behaviour.Scouting), Bots.CreateDrone(new Vector3(-150f, 3f, 150f), Factory, 0f, 0f) };
            Frames(2);
            foreach (BotEntity scout in scouts)
            {
                Func<Vector3> target = () => scout is Robot r ? r.pRMotion.pCurrentDestination : ((Drone)scout).pCurrentDestination;
                List<Vector3> next = new List<Vector3>();
                for (int i = 0; i < 30; i++)
                {
                    scout.transform.position = target();
                    Frames(1);
                    next.Add(target());
                }
                Assert.Contains(point, next);
            }
        }

        [Fact]
        public void RobotsDronesFrankAndDropshipsAreSavedWithTheWorldAndLoadedBack()
        {
            StartNewGame("Bots");
            Robot robot = Bots.CreateRobot(new Vector3(150f, 1f, 20f), Quaternion.identity, Factory, 30f, 40f, Robot.Behaviour.Scouting);
            Bots.CreateDrone(new Vector3(140f, 3f, 20f), Factory, 10f, 20f);
            Bots.CreateFrank(new Vector3(130f, 2f, 20f), Quaternion.identity, Factory, 0f, 0f);
            Bots.CreateDropship(new Vector3(120f, 30f, 20f), Factory, 0, 4).SetTargetPosition(Landing);
            Frames(2);
            robot.Damage(25f);
            string guid = robot.GUID.ToString();
            Vector3 at = robot.transform.position;

            string folder = Path.Combine(dataPath, "GameSaves", "Bots");
            SaveManager.Instance.SaveAndExit();
            WaitFor(() => SceneManager.GetActiveScene().name == "Menu" && !SaveManager.Instance.isSaving, 600);
            Frames(90);
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "Robots", "Joes")));
            SaveManager.Instance.LoadSave(folder, true, 0);
            WaitFor(() => PlayerControl.InstanceExists && SaveManager.Instance.gameLoaded && !SaveManager.Instance.isLoading);

            Robot loaded = Assert.Single(All<Robot>());
            Assert.Equal(guid, loaded.GUID.ToString());
            Assert.Equal(at, loaded.transform.position);
            Assert.Equal(75f, loaded.pCurrentHealth);
            Assert.Equal((30f, 40f), (loaded.aggressionDelta, loaded.awarenessDelta));
            Assert.Equal(Robot.Behaviour.Scouting, loaded.currentBehaviour);
            Assert.Equal((10f, 20f), (Assert.Single(All<Drone>()).aggressionDelta, All<Drone>()[0].awarenessDelta));
            Assert.Single(All<Frank_Behaviour>());
            // The dropship still carries its four robots.
            Transform joes = Assert.Single(Bots.dropships).transform.Find("JoeModule");
            Assert.Equal(4, Enumerable.Range(0, joes.childCount).Count(k => joes.GetChild(k).gameObject.activeSelf));
        }
    }
}
