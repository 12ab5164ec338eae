/*
 * Keeps the registry of live bots for a networked session, spawns robots, drones, Franks and
 * dropships as Photon room objects paired with locally instantiated RichAI guidance agents, and
 * saves and loads factory settings and bot state as JSON files in directories supplied by
 * SaveManager. RegisterRobot and DeregisterRobot maintain the bots list, which saving, scouting
 * counts, the replication check and KillAllBots all read. On a non-master client, Awake asks the
 * master for its bot count and Update watches the local registry until it reaches that count, then
 * sets ReplicationManager's robotsReplicated flag. Loading reuses the Create methods to spawn each
 * saved entity and then hands it the parsed save and raw JSON; the save and load coroutines set
 * SaveManager's robotsSaved and robotsLoaded flags when they finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AI;
using Pathfinding;
using Game.Saving;
using Game.Networking;
using Game.TimeManagement;
using Game.Utilities;
using Game.Player;
using Photon.Pun;

namespace Game.BotFramework
{
    public class RobotsManager : Singleton<RobotsManager>
    {
        /// <summary>
        /// Read-only accessors for the serialized references and the bots list; the list itself is
        /// returned, so callers that change it change the registry.
        /// </summary>
        public Factory[] pFactories => factories;
        public Transform pCustomScoutPointContainer => customScoutPointContainer;
        public GameObject pScoutPointPrefab => scoutPointPrefab;
        public List<BotEntity> pBots => bots;
        public Transform pDropship_PointsContainer => dropship_PointsContainer;

        [Header("Settings")]
        [SerializeField] protected int maxRobotCount = 50;

        /// <summary>
        /// Registry of live bots of every kind, kept free of duplicates by RegisterRobot; on
        /// non-master clients its count is compared with the master's count to decide when
        /// replication is done.
        /// </summary>
        protected List<BotEntity> bots = new List<BotEntity>();

        /// <summary>
        /// Dropships that SaveRobots_ASync checks for saving; this class only reads the list.
        /// </summary>
        public List<Dropship> dropships = new List<Dropship>();

        /// <summary>
        /// Every point here must also be a key in customScoutPointOwnerIndex, because SaveFactories
        /// looks each one up and a missing key throws KeyNotFoundException, which its IOException
        /// handler does not catch.
        /// </summary>
        [HideInInspector] public List<ScoutingLocation> customScoutPoints = new List<ScoutingLocation>();
        /// <summary>
        /// Maps each custom scout point to its owning factory's index in factories; SaveFactories
        /// stores that index so loading can hand the point back to the same factory.
        /// </summary>
        [HideInInspector] public Dictionary<ScoutingLocation, int> customScoutPointOwnerIndex = new Dictionary<ScoutingLocation, int>();

        /// <summary>
        /// Bot count reported by the master client; -1 means no reply has arrived yet, and the
        /// check in Update stays idle until it changes.
        /// </summary>
        private int masterClientRobotCount = -1;
        

        [Header("References")]
        [SerializeField] protected Transform robotContainer;
        [SerializeField] protected Transform droneContainer;
        [SerializeField] protected Transform guidanceAgentContainer;
        /// <summary>
        /// A factory's index in this array is its identity in saves: factory files, scout point
        /// files and bot saves all store an index, so reordering the array changes which factory an
        /// existing save refers to.
        /// </summary>
        [SerializeField] protected Factory[] factories;
        [SerializeField] protected Transform customScoutPointContainer;
        [SerializeField] protected PhotonView photonView;

        [Header("Prefabs")]
        [SerializeField] protected GameObject robotPrefab;
        [SerializeField] protected GameObject dronePrefab;
        [SerializeField] protected GameObject guidanceAgentPrefab_Medium;
        [SerializeField] protected GameObject guidanceAgentPrefab_Medium_AvoidObstacles;
        [SerializeField] protected GameObject guidanceAgentPrefab_Large;
        [SerializeField] protected GameObject scoutPointPrefab;
        /// <summary>
        /// Each child transform, and this container's own transform, is a candidate landing point
        /// for GetDropshipPointWithinRadius.
        /// </summary>
        [SerializeField] protected Transform dropship_PointsContainer;

        protected override void Awake()
        {
            base.Awake();
            // Runs the singleton setup first; a non-master client then asks the master for its bot
            // count, sending its own actor number so the reply can be addressed back to it alone.
            if (!PhotonNetwork.IsMasterClient)
            {
                photonView.RPC("GetMasterClientRobotCount", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
            }
        }

        /// <summary>
        /// Runs on the master when a client's Awake requests it, and replies with the master's
        /// current bots.Count only to the player with that actor number.
        /// </summary>
        [PunRPC]
        protected void GetMasterClientRobotCount(int plrNumber)
        {
            photonView.RPC("SetMasterClientRobotCount", PhotonNetwork.CurrentRoom.GetPlayer(plrNumber), bots.Count);
        }

        /// <summary>
        /// Runs on the requesting client; storing the count arms the check in Update.
        /// </summary>
        [PunRPC]
        protected void SetMasterClientRobotCount(int count)
        {
            masterClientRobotCount = count;
        }

        /// <summary>
        /// Only non-master clients poll. Once the local registry holds at least as many bots as the
        /// master reported, robotsReplicated is set and the checks stop passing on later frames.
        /// Example: the master reports 12; with 11 local bots nothing happens, and at 12 the flag
        /// is set. A reply of 0 sets it on the next frame.
        /// </summary>
        protected virtual void Update() {
            if (!PhotonNetwork.IsMasterClient)
            {
                if (!ReplicationManager.Instance.robotsReplicated)
                {
                    if (masterClientRobotCount != -1)
                    {
                        if (bots.Count >= masterClientRobotCount)
                        {
                            Debug.Log("All robots replicated");
                            ReplicationManager.Instance.robotsReplicated = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Spawns a networked robot at position, links it to a medium guidance agent, then applies
        /// the deltas, owning factory and starting behaviour. The agent is created with Instantiate
        /// rather than through Photon, so each call adds one local agent under
        /// guidanceAgentContainer.
        /// </summary>
        public Robot CreateRobot(Vector3 position, Quaternion rotation, Factory ownerFactory, float aggression, float awareness, Robot.Behaviour behaviour)
        {
            GameObject guidanceAgent = Instantiate(guidanceAgentPrefab_Medium, guidanceAgentContainer);

            Robot bot = PhotonNetwork.InstantiateRoomObject("Robots/Robot", position, Quaternion.identity).gameObject.GetComponent<Robot>();
            bot.pRMotion.SetGuidanceAgent(guidanceAgent.GetComponent<RichAI>());

            bot.SetDeltas(aggression, awareness);
            bot.ownerFactory = ownerFactory;
            bot.SetBehaviour(behaviour, true);
            return bot;
        }
        /// <summary>
        /// Same pattern as CreateRobot with the obstacle-avoiding medium agent; the position is
        /// assigned again on the transform after the spawn, and no behaviour is set here.
        /// </summary>
        public Drone CreateDrone(Vector3 position, Factory ownerFactory, float aggression, float awareness)
        {
            GameObject guidanceAgent = Instantiate(guidanceAgentPrefab_Medium_AvoidObstacles, guidanceAgentContainer);
            GameObject drone = PhotonNetwork.InstantiateRoomObject("Robots/Drone", position, Quaternion.identity).gameObject;
            drone.transform.position = position;
            Drone bot = drone.GetComponent<Drone>();
            bot.SetGuidanceAgent(guidanceAgent.GetComponent<RichAI>());

            bot.SetDeltas(aggression, awareness);
            bot.ownerFactory = ownerFactory;
            return bot;
        }
        /// <summary>
        /// Uses the large guidance agent and targets a random player; integer Random.Range excludes
        /// its upper bound, so any index from 0 to Count - 1 can be drawn, and the players list
        /// must hold at least one entry.
        /// </summary>
        public Frank_Behaviour CreateFrank(Vector3 position, Quaternion rotation, Factory ownerFactory, float aggression, float awareness)
        {
            GameObject guidanceAgent = Instantiate(guidanceAgentPrefab_Large, guidanceAgentContainer);

            GameObject frank = PhotonNetwork.InstantiateRoomObject("Robots/Frank", position, Quaternion.identity).gameObject;
            frank.transform.position = position;
            frank.transform.rotation = rotation;

            frank.GetComponent<Frank_Motion>().SetGuidanceAgent(guidanceAgent.GetComponent<RichAI>());
            frank.GetComponent<Frank_Behaviour>().SetOwnerFactory(ownerFactory);
            frank.GetComponent<Frank_Behaviour>().SetTargetPlayer(NetworkedGameManager.Instance.players[UnityEngine.Random.Range(0, NetworkedGameManager.Instance.players.Count)]);

            return frank.GetComponent<Frank_Behaviour>();
        }
        /// <summary>
        /// Dropships get no guidance agent; cargo type and amount are set right after the spawn.
        /// </summary>
        public Dropship CreateDropship(Vector3 position, Factory ownerFactory, int cargoType, int cargoAmount)
        {
            Dropship dropship = PhotonNetwork.InstantiateRoomObject("Robots/Dropship", position, Quaternion.identity).GetComponent<Dropship>();
            dropship.SetOwnerFactory(ownerFactory);
            dropship.SetCargo(cargoType, cargoAmount);
            return dropship;
        }

        /// <summary>
        /// Adding the same bot twice leaves one entry, so Update's count and the saves see each bot
        /// once.
        /// </summary>
        public void RegisterRobot(BotEntity bot)
        {
            if (!bots.Contains(bot))
                bots.Add(bot);
        }
        /// <summary>
        /// Removing a bot that is not registered does nothing.
        /// </summary>
        public void DeregisterRobot(BotEntity bot)
        {
            if (bots.Contains(bot))
                bots.Remove(bot);
        }

        /// <summary>
        /// Writes one file per factory, named after its GameObject, and one per custom scout
        /// point; the array index is stored inside the file so loading does not depend on the
        /// file name.
        /// </summary>
        public void SaveFactories()
        {
            for(int i = 0; i < factories.Length; i++)
            {
                Factory_Save factorySave = new Factory_Save(i, factories[i].aggressionDelta, factories[i].awarenessDelta, factories[i].mercyChance);
                string jsonFactory = JsonUtility.ToJson(factorySave, true);

                string filePath = Path.Combine(SaveManager.Instance.factorySavePath, $"{factories[i].gameObject.name}_Save{SaveManager.Instance.pSaveFileExtension}");
                // The path is listed before the write, so it stays in validPaths even when the
                // write throws an IOException.
                SaveManager.Instance.validPaths.Add(filePath);
                try
                {
                    File.WriteAllText(filePath, jsonFactory);
                }
                catch (IOException)
                {
                    Debug.LogWarning("Error saving text file: System.IO.IOException");
                }
            }

            for (int i = 0; i < customScoutPoints.Count; i++)
            {
                CustomScoutPoint_Save scoutPointSave = new CustomScoutPoint_Save { position = customScoutPoints[i].transform.position, ownerFactoryIndex = customScoutPointOwnerIndex[customScoutPoints[i]] };
                // Scout point files are numbered by position in customScoutPoints, so p0.json is
                // the first point; loading reads the directory without regard to file names.
                string filePath = Path.Combine(SaveManager.Instance.customScoutPointSavePath, "p" + i + ".json");
                SaveManager.Instance.validPaths.Add(filePath);
                try
                {
                    File.WriteAllText(filePath, JsonUtility.ToJson(scoutPointSave, true));
                }
                catch (IOException)
                {
                    Debug.LogWarning("Error saving text file: System.IO.IOException");
                }
            }
        }
        /// <summary>
        /// Reads every file in the factory directory, whatever its name, and applies the stored
        /// deltas and mercy chance to the factory at the stored index, then recreates custom scout
        /// points through their owning factories. Each file is handled in its own try block, so one
        /// bad file is logged and skipped while the rest still load.
        /// </summary>
        public void LoadFactories()
        {
            var factoryFiles = Directory.GetFiles(SaveManager.Instance.factorySavePath);
            for (var i = 0; i < factoryFiles.Length; i++)
            {
                try
                {
                    string filePath = Path.Combine(SaveManager.Instance.factorySavePath, factoryFiles[i]);

                    if (!File.Exists(filePath))
                    {
                        Debug.LogWarning("Factory save file not found.");
                        continue;
                    }

                    string jsonFactory = File.ReadAllText(filePath);
                    Factory_Save factorySave = null;
                    try
                    {
                        factorySave = JsonUtility.FromJson<Factory_Save>(jsonFactory);
                    }
                    catch (ArgumentException)
                    {
                        Debug.LogWarning("RobotsManager Load: Failed to load factory save from file.");
                        continue;
                    }
                    if (factorySave == null)
                        continue;

                    // Indices past the end are skipped, while a negative index throws and is
                    // logged by the outer handler. Example: with 3 factories, index 3 is skipped
                    // and index 2 applies.
                    if (factorySave.factoryIndex > factories.Length - 1)
                        continue;

                    factories[factorySave.factoryIndex].SetDeltas(factorySave.aggressionDelta, factorySave.awarenessDelta);
                    factories[factorySave.factoryIndex].mercyChance = factorySave.mercyChance;
                }
                catch
                {
                    Debug.LogWarning("Factory load failed");
                }
            }

            // Load scout points
            string[] customScoutPointFiles = Directory.GetFiles(SaveManager.Instance.customScoutPointSavePath);

            for (var i = 0; i < customScoutPointFiles.Length; i++)
            {
                try
                {
                    string filePath = Path.Combine(SaveManager.Instance.customScoutPointSavePath, customScoutPointFiles[i]);

                    if (!File.Exists(filePath))
                    {
                        Debug.LogWarning("Scout point save file not found.");
                        continue;
                    }

                    string jsonScoutPoint = File.ReadAllText(filePath);
                    CustomScoutPoint_Save scoutPointSave = null;
                    try
                    {
                        scoutPointSave = JsonUtility.FromJson<CustomScoutPoint_Save>(jsonScoutPoint);
                    }
                    catch (ArgumentException)
                    {
                        Debug.LogWarning("RobotsManager Load: Failed to load scout point save from file.");
                        continue;
                    }
                    if (scoutPointSave == null)
                        continue;

                    // Same upper-bound rule as the factory files; a point whose index passes is
                    // created by its owning factory rather than added to customScoutPoints here.
                    if (scoutPointSave.ownerFactoryIndex > factories.Length - 1)
                    {
                        Debug.LogWarning("Scout point owner index exceeds length of factory array");
                        continue;
                    }

                    factories[scoutPointSave.ownerFactoryIndex].CreateCustomScoutPoint(scoutPointSave.position);
                }
                catch
                {
                    Debug.LogWarning("Scout point load failed");
                }
            }
        }

        /// <summary>
        /// Saves every registered bot in one call without checking IsSaveNecessary; a bot that
        /// throws is logged and the loop continues with the next one.
        /// </summary>
        public void SaveRobots()
        {
            for(int i = 0; i < bots.Count; i++)
            {
                try
                {
                    bots[i].Save();
                }
                catch
                {
                    Debug.LogWarning("Failed saving a bot");
                }
            }
        }
        /// <summary>
        /// Works on a snapshot of bots, so registry changes while the coroutine yields do not
        /// affect which bots are saved. GenerateSaveFiles runs for every bot that needs saving in
        /// one pass with no yield in between; Save is then called for one bot per frame.
        /// </summary>
        public IEnumerator SaveRobots_ASync()
        {
            List<BotEntity> copiedBots = new List<BotEntity>();

            copiedBots.AddRange(bots);

            List<BotEntity> botsToSave = new List<BotEntity>();

            for(int i = 0; i < copiedBots.Count; i++)
            {
                if(copiedBots[i].IsSaveNecessary())
                {
                    copiedBots[i].GenerateSaveFiles();
                    botsToSave.Add(copiedBots[i]);
                }
            }

            for (var i = 0; i < botsToSave.Count; i++)
            {
                // As in the dropship loop below, a failure on one bot is logged and the rest still
                // save.
                try
                {
                    botsToSave[i].Save();
                }
                catch
                {
                    Debug.LogWarning("Failed saving a bot");
                }

                // Spreads the writes out, so N bots that need saving take N frames.
                yield return new WaitForEndOfFrame();
            }

            List<Dropship> dropShipsToSave = new List<Dropship>();

            // Dropships follow the same two-pass pattern, read straight from dropships; no yield
            // happens during this pass.
            for (var i = 0; i < dropships.Count; i++)
            {
                if (dropships[i].IsSaveNecessary())
                {
                    dropships[i].GenerateSaveFiles();
                    dropShipsToSave.Add(dropships[i]);
                }
            }

            for (var i = 0; i < dropShipsToSave.Count; i++)
            {
                try
                {
                    dropShipsToSave[i].Save();
                }
                catch
                {
                    Debug.LogWarning("Dropship save failed!");
                }

                yield return new WaitForEndOfFrame();
            }

            Debug.Log("Robots saved");
            // Signals SaveManager that the robot save is finished; per-bot failures are caught
            // and logged above.
            SaveManager.Instance.robotsSaved = true;
        }
        /// <summary>
        /// Rebuilds saved entities from four directories in turn: robots, drones, Franks, then
        /// dropships. Each file is parsed into its save type, a fresh entity is spawned at the
        /// origin through the matching Create method, and Load receives the parsed save and the raw
        /// JSON. A file that fails is logged and skipped, and robotsLoaded is set only after all
        /// four directories are done.
        /// </summary>
        public IEnumerator LoadRobots_ASync()
        {
            var joeFiles = Directory.GetFiles(SaveManager.Instance.joeSavePath);

            // This loop has no yield, so every robot file loads in the same frame; the other three
            // loops wait one frame before each file.
            for (var i = 0; i < joeFiles.Length; i++)
            {
                try
                {
                    string filePath = Path.Combine(SaveManager.Instance.joeSavePath, joeFiles[i]);

                    if (!File.Exists(filePath))
                    {
                        Debug.LogWarning("Robot save file not found.");
                        continue;
                    }

                    string json = File.ReadAllText(filePath);
                    Robot_Save save = null;
                    try
                    {
                        save = JsonUtility.FromJson<Robot_Save>(json);
                    }
                    catch (ArgumentException)
                    {
                        Debug.LogWarning("RobotsManager Load: Failed to load robot save from file.");
                        continue;
                    }
                    if (save == null)
                        continue;

                    // A saved owner index is clamped to the array range rather than rejected: with
                    // 3 factories, 5 becomes 2 and -1 becomes 0.
                    CreateRobot(Vector3.zero, Quaternion.identity,
                        factories[Mathf.Clamp(save.ownerFactoryIndex, 0, factories.Length - 1)],
                        save.aggressionDelta, save.awarenessDelta, (Robot.Behaviour)save.currentBehaviour)
                        .Load(save, json);
                }
                catch
                {
                    Debug.Log("Joe load failed");
                }
            }

            var droneFiles = Directory.GetFiles(SaveManager.Instance.droneSavePath);

            for (var i = 0; i < droneFiles.Length; i++)
            {
                // The yield sits before the try block because C# does not allow yield return
                // inside a try block that has a catch clause.
                yield return new WaitForEndOfFrame();
                try
                {
                    string filePath = Path.Combine(SaveManager.Instance.droneSavePath, droneFiles[i]);

                    if (!File.Exists(filePath))
                    {
                        Debug.LogWarning("Robot save file not found.");
                        continue;
                    }

                    string json = File.ReadAllText(filePath);
                    Drone_Save save = null;
                    try
                    {
                        save = JsonUtility.FromJson<Drone_Save>(json);
                    }
                    catch (ArgumentException)
                    {
                        Debug.LogWarning("RobotsManager Load: Failed to load robot save from file.");
                        continue;
                    }
                    if (save == null)
                        continue;

                    CreateDrone(Vector3.zero, 
                        factories[Mathf.Clamp(save.ownerFactoryIndex, 0, factories.Length - 1)], 
                        save.aggressionDelta, save.awarenessDelta)
                        .Load(save, json);
                }
                catch
                {
                    Debug.LogWarning("Drone load failed");
                }
            }

            var frankFiles = Directory.GetFiles(SaveManager.Instance.frankSavePath);

            for (var i = 0; i < frankFiles.Length; i++)
            {
                yield return new WaitForEndOfFrame();
                try
                {
                    string filePath = Path.Combine(SaveManager.Instance.frankSavePath, frankFiles[i]);

                    if (!File.Exists(filePath))
                    {
                        Debug.LogWarning("Robot save file not found.");
                        continue;
                    }

                    string json = File.ReadAllText(filePath);
                    Frank_Save save = null;
                    try
                    {
                        save = JsonUtility.FromJson<Frank_Save>(json);
                    }
                    catch (ArgumentException)
                    {
                        Debug.LogWarning("RobotsManager Load: Failed to load robot save from file.");
                        continue;
                    }
                    if (save == null)
                        continue;

                    CreateFrank(Vector3.zero, Quaternion.identity,
                        factories[Mathf.Clamp(save.ownerFactoryIndex, 0, factories.Length - 1)],
                        save.aggressionDelta, save.awarenessDelta)
                        .Load(save, json);
                }
                catch
                {
                    Debug.LogWarning("Drone load failed");
                }
            }

            var dropshipFiles = Directory.GetFiles(SaveManager.Instance.dropshipSavePath);
            for (var i = 0; i < dropshipFiles.Length; i++)
            {
                yield return new WaitForEndOfFrame();
                try
                {
                    string filePath = Path.Combine(SaveManager.Instance.dropshipSavePath, dropshipFiles[i]);

                    if (!File.Exists(filePath))
                    {
                        Debug.LogWarning("Robot save file not found.");
                        continue;
                    }

                    string json = File.ReadAllText(filePath);
                    Dropship_Save save = null;
                    try
                    {
                        save = JsonUtility.FromJson<Dropship_Save>(json);
                    }
                    catch (ArgumentException)
                    {
                        Debug.LogWarning("RobotsManager Load: Failed to load robot save from file.");
                        continue;
                    }
                    if (save == null)
                        continue;

                    CreateDropship(Vector3.zero,
                        factories[Mathf.Clamp(save.ownerFactoryIndex, 0, factories.Length - 1)],
                        save.cargoType, save.cargoAmount)
                        .Load(save, json);
                }
                catch
                {
                    Debug.LogWarning("Drone load failed");
                }
            }

            SaveManager.Instance.robotsLoaded = true;
        }

        /// <summary>
        /// Mean aggressionDelta over all factories; for example, 0.2, 0.4 and 0.9 give 0.5. With 0
        /// factories the float division gives NaN.
        /// </summary>
        protected float GetAverageAggression()
        {
            float average = 0f;
            for (int i = 0; i < factories.Length; i++)
                average += factories[i].aggressionDelta;
            average /= factories.Length;
            return average;
        }

        /// <summary>
        /// Allows one scouting bot per two elapsed days by integer division, capped at
        /// maxWanderingRobotAmount: day 7 gives 3 and day 1 gives 0.
        /// </summary>
        public int GetMaxScoutingRobots()
        {
            return Mathf.Clamp(TimeManager.Instance.elapsedDays / 2, 0, GameManager.Instance.maxWanderingRobotAmount);
        }
        /// <summary>
        /// Counts Robots and Drones whose behaviour is Scouting; bots of any other type are not
        /// counted.
        /// </summary>
        public int GetAmountOfScoutingRobots()
        {
            int count = 0;
            for (int i = 0; i < bots.Count; i++)
            {
                if (bots[i] is Robot)
                {
                    if (((Robot)bots[i]).currentBehaviour == Robot.Behaviour.Scouting)
                        count++;
                }
                else if (bots[i] is Drone)
                {
                    if (((Drone)bots[i]).currentBehaviour == Drone.Behaviour.Scouting)
                        count++;
                }
            }
            return count;
        }
        /// <summary>
        /// Distances are measured from the local player's position, and factories must hold at
        /// least one entry. The strict less-than keeps the earlier factory on a tie.
        /// </summary>
        public Factory GetClosestFactory()
        {
            Factory closestFactory = factories[0];
            float closestDist = Vector3.Distance(factories[0].transform.position, PlayerMovement.Instance.transform.position);

            for (int i = 1; i < factories.Length; i++)
            {
                if (Vector3.Distance(factories[i].transform.position, PlayerMovement.Instance.transform.position) < closestDist)
                {
                    closestDist = Vector3.Distance(factories[i].transform.position, PlayerMovement.Instance.transform.position);
                    closestFactory = factories[i];
                }
            }

            return closestFactory;
        }

        /// <summary>
        /// Raises aggression on one bot at a time and waits 2 / Count seconds after each, so the
        /// whole list is spread over about two seconds; for example, 4 bots are 0.5 s apart. Null
        /// entries are skipped with no wait.
        /// </summary>
        public IEnumerator IncreaseBotsAggression(List<BotEntity> affectedBots, float aggressionChange)
        {
            // For each bot, first increase their aggression then wait before doing it for the next bot
            for (int i = 0; i < affectedBots.Count; i++)
            {
                if (affectedBots[i] == null)
                    continue;

                affectedBots[i].ChangeAggression(aggressionChange, false, 1f);
                yield return new WaitForSeconds(2f / affectedBots.Count);
            }
        }

        /// <summary>
        /// Iterates over a copy, so changes to bots during the damage calls cannot change which
        /// entries are visited.
        /// </summary>
        public void KillAllBots()
        {
            List<BotEntity> copiedBots = new List<BotEntity>();

            copiedBots.AddRange(bots);

            for (int i = 0; i < copiedBots.Count; i++)
                copiedBots[i].Damage(100000000000f, null);
        }

        /// <summary>
        /// Picks a random dropship point whose distance from pos on the x and z axes is greater
        /// than minDist and at most maxDist; shuffling first lets repeated calls return different
        /// points. Example: with pos (0,0), minDist 10 and maxDist 50, a point at x 30, z 40
        /// (distance 50) qualifies and one at distance 10 does not. If none qualifies, an error is
        /// logged and Vector2.zero is returned.
        /// </summary>
        public Vector2 GetDropshipPointWithinRadius(Vector2 pos, float minDist, float maxDist)
        {
            List<Transform> points = new List<Transform>(dropship_PointsContainer.GetComponentsInChildren<Transform>());

            points = Shuffle(points);

            for (int i = 0; i < points.Count; i++)
            {
                float dist = Vector2.Distance(pos, new Vector2(points[i].position.x, points[i].position.z));

                if (dist > minDist && dist <= maxDist)
                    return new Vector2(points[i].position.x, points[i].position.z);
            }

            Debug.LogError("Couldn't find dropship point!");
            return Vector2.zero;
        }

        /// <summary>
        /// Shuffles in place by the Fisher-Yates method and returns the same list. Integer
        /// Random.Range excludes its upper bound, so position i swaps with an index from i to Count
        /// - 1, possibly i itself; an empty list comes back unchanged.
        /// </summary>
        public static List<T> Shuffle<T>(List<T> _list)
        {
            for (int i = 0; i < _list.Count; i++)
            {
                T temp = _list[i];
                int randomIndex = UnityEngine.Random.Range(i, _list.Count);
                _list[i] = _list[randomIndex];
                _list[randomIndex] = temp;
            }

            return _list;
        }
    }
}
