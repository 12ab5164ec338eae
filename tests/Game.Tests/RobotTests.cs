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

        // Out of drop mode and no longer falling: hovering over the ground, or resting on a robot it landed on.
        private static bool Standing(Robot r) => !r.dropMode && r.transform.position.y < 2.5f && Mathf.Abs(r.botRB.velocity.y) < 0.1f;

        // A new game run at 0.1 s frames until the player's boot screen, shown after loading, is over: damage is ignored till then.
        private void StartNewGamePastBootScreen()
        {
            StartNewGame();
            EngineLoop.FrameDelta = 0.1f;
            WaitFor(() => DeathScreen.Instance.bootScreenActive, 100);
            WaitFor(() => !DeathScreen.Instance.bootScreenActive, 200);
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
            Ear ear = new GameObject("Ear").AddComponent<Ear>();
            PassHour(1800);
            Dropship ship = Assert.Single(Bots.dropships);
            Assert.InRange(Vector2.Distance(Flat(ship), Flat(Factory)), 0f, 2f);

            // The robots fall from the ship and come to stand on the ground at their hover height, then go for the player
            // (their thrusters and saws heard).
            EngineLoop.FrameDelta = 0.1f;
            WaitFor(() => All<Robot>().Count >= 2 && All<Robot>().All(Standing), 1500);
            foreach (Robot robot in All<Robot>())
            {
                Assert.InRange(Vector2.Distance(Flat(robot), Landing), 0f, 31f);
                Assert.Equal(Robot.Behaviour.Attacking, robot.currentBehaviour);
                Assert.Same(me, robot.pTargetPlayer);
                Assert.True(robot.sawDrawn);
            }
            float health = PlayerHealth.Instance.currentHealth;
            WaitFor(() => PlayerHealth.Instance.currentHealth < health, 900);
            Assert.Contains(All<Robot>(), r => Vector2.Distance(Flat(r), Flat(me)) < 1.5f);
            Assert.All(new[] { "RobotThrust", "RobotSawBladeStartup", "RobotSawBlade", "RobotSawImpact" }, clip => Assert.True(ear.clips.ContainsKey(clip), clip));
        }

        [Theory]
        [InlineData(0f, 15f)]
        [InlineData(0f, -15f)]
        [InlineData(15f, 0f)]
        [InlineData(-15f, 0f)]
        public void FrankComesByDropshipFromTheSecondWeekAndCutsThePlayer(float east, float north)
        {
            using Log log = new Log();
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
            Teleport(new Vector3(frank.transform.position.x + east, 1f, frank.transform.position.z + north));

            // He lands by the landing zone (his laser stays off until he fires it), comes to the player waiting 15 m away
            // on any side (his laser's recoil kicks him back a little, not up over the player) and cuts him with his
            // blade: 35 health at the difficulty's robot damage.
            WaitFor(() => !frank.dropMode, 600);
            Assert.InRange(Vector2.Distance(Flat(frank), Landing), 0f, 31f);
            GameManager.Instance.playerVitalityDrainRate_Multiplier = 0f;
            Ear ear = new GameObject("Ear").AddComponent<Ear>();
            float health = 0f;
            WaitFor(() =>
            {
                bool cut = ear.clips.ContainsKey("Bayonet_Stab_09");
                health = cut ? health : PlayerHealth.Instance.currentHealth;
                return cut;
            }, 300);
            Assert.InRange(Vector2.Distance(Flat(frank), Flat(PlayerControl.Instance)), 0f, 3f);
            Assert.Equal(35f * GameManager.Instance.robotDamage_Multiplier, health - PlayerHealth.Instance.currentHealth, 1);
            Assert.DoesNotContain("not found", log.ToString());
        }

        // Frank powering up his laser at the player stops when the player dies: 3 s on, no beam or laser loops start.
        [Fact]
        public void FrankPoweringUpHisLaserStopsForGoodWhenThePlayerDies()
        {
            StartNewGamePastBootScreen();
            Frank_Behaviour frank = Bots.CreateFrank(PlayerMovement.Instance.transform.position + new Vector3(0f, 1f, 40f), Quaternion.identity, Factory, 0f, 0f);
            Frank_ArmController arms = frank.GetComponent<Frank_ArmController>();
            ParticleSystem laser = frank.transform.Find("Effects/Laser").GetComponent<ParticleSystem>();
            WaitFor(() => arms.firingGun, 300);
            Assert.False(laser.isPlaying);
            Ear ear = new GameObject("Ear").AddComponent<Ear>();

            // He turns for home within his half-second attack loop and the power-up is dropped.
            PlayerHealth.Instance.ChangeHealth(-1000f);
            WaitFor(() => frank.currentBehaviour == FrankBehaviour.ReturnToFactory && !arms.firingGun, 10);
            Frames(40);
            Assert.False(laser.isPlaying);
            Assert.DoesNotContain("FrankLaserFireLoop", ear.clips.Keys);
            Assert.DoesNotContain("FrankLaserRumbleLoop", ear.clips.Keys);
        }

        [Fact]
        public void AttackingRobotSawsThePlayerDownThenHeadsHomeLeavingAScoutPoint()
        {
            StartNewGamePastBootScreen();
            EngineLoop.FrameDelta = 1f / 60f;
            Vector3 me = PlayerMovement.Instance.transform.position;
            float health = PlayerHealth.Instance.currentHealth;
            Robot robot = Bots.CreateRobot(me + new Vector3(0f, 0f, 8f), Quaternion.identity, Factory, 100f, 100f, Robot.Behaviour.Attacking);
            // It comes over to the player and saws at him: 20 health a second, at the difficulty's robot damage.
            WaitFor(() => PlayerHealth.Instance.currentHealth < health, 300);
            Assert.True(robot.sawDrawn);
            Assert.InRange(Vector3.Distance(robot.transform.position, me), 0f, 1.5f);
            health = PlayerHealth.Instance.currentHealth;
            Frames(60);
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
            EngineLoop.FrameDelta = Time.fixedDeltaTime;
            Frames(150);
            float height = robot.transform.position.y;
            Frames(50);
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
            foreach (int hour in new[] { 900, 1100 })
            {
                PassHour(hour);
                // Each new scout sets out from one of the factory's spawn points.
                BotEntity newest = Bots.pBots[Bots.pBots.Count - 1];
                Assert.Contains(Factory.pRobotSpawnPoints, p => Vector3.Distance(p.position, newest.transform.position) < 1f);
            }
            PassHour(1300);
            Assert.Equal(2, Bots.GetMaxScoutingRobots());
            Assert.Equal(2, Bots.GetAmountOfScoutingRobots());
            List<Vector3> spots = Factory.GetAllScoutingLocations().Select(l => l.transform.position).ToList();
            Vector3 Destination(BotEntity scout) => scout is Robot r ? r.pRMotion.pCurrentDestination : ((Drone)scout).pCurrentDestination;
            Assert.All(Bots.pBots, scout => Assert.Contains(Destination(scout), spots));

            // Out of the player's way (far south), they go all the way to their scouting locations.
            PlayerControl.Instance.transform.position = new Vector3(0f, 1f, -600f);
            EngineLoop.FrameDelta = 0.1f;
            Dictionary<BotEntity, Vector3> first = Bots.pBots.ToDictionary(b => b, Destination);
            HashSet<BotEntity> arrived = new HashSet<BotEntity>();
            WaitFor(() =>
            {
                arrived.UnionWith(first.Keys.Where(b => Vector2.Distance(Flat(b), new Vector2(first[b].x, first[b].z)) < 1.5f));
                return arrived.Count == first.Count;
            }, 1200);
        }

        [Fact]
        public void AlarmedDroneFliesHomeAndTheFactorySendsADropship()
        {
            StartNewGame();
            Drone drone = Bots.CreateDrone(Factory.pRobotSpawnPoints[0].position, Factory, 0f, 0f);
            Frames(2);
            drone.ChangeAggression(95f, false);
            EngineLoop.FrameDelta = Time.fixedDeltaTime;
            for (int i = 0; i < 60 && drone != null; i++)
            {
                Frames(10);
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
            LoadFromList();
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

            // The bots are written as they are in the frame the save begins (they move on while it runs).
            string folder = Path.Combine(dataPath, "GameSaves", "Bots");
            SaveManager.Instance.SaveAndExit();
            WaitFor(() => SaveManager.Instance.isSaving, 60);
            Vector3 at = robot.transform.position;
            WaitFor(() => SceneManager.GetActiveScene().name == "Menu" && !SaveManager.Instance.isSaving, 600);
            Frames(90);
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "Robots", "Joes")));
            SaveManager.Instance.LoadSave(folder, true, 0);
            WaitFor(() => UnityEngine.Object.FindObjectOfType<Robot>() != null);
            Robot loaded = UnityEngine.Object.FindObjectOfType<Robot>();
            Assert.Equal(at, loaded.transform.position);
            WaitFor(() => PlayerControl.InstanceExists && SaveManager.Instance.gameLoaded && !SaveManager.Instance.isLoading);

            Assert.Same(loaded, Assert.Single(All<Robot>()));
            Assert.Equal(guid, loaded.GUID.ToString());
            // The bots come back at the few metres a second they move at, not at a speed that grew while they hovered.
            Assert.All(Bots.pBots, b => Assert.InRange(b.botRB.velocity.magnitude, 0f, 10f));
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
