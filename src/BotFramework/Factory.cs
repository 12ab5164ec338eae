/*
 * Spawns and schedules robot attacks and scouts for one factory in a networked game, driven by the
 * in-game clock. Start subscribes OnHourPass to the hourly tick and OnPlayerDie to player deaths,
 * so each in-game hour the master client checks a per-weekday table (CheckWaves) and the
 * TrySendFrank slots, sends dropships toward a random living player, and tops up scouting units.
 * CreateRobot and CreateDrone each look for a free spawn point before asking RobotsManager to
 * build the unit. aggressionDelta is the shared state: it changes locally, spreads at half
 * strength to neighbour factories, and is mirrored to other clients through Photon RPCs.
 */
using System.Collections.Generic;
using Game.Networking;
using Game.Saving;
using Game.TimeManagement;
using Game.Utilities;
using Photon.Pun;
using UnityEngine;

namespace Game.BotFramework
{
	public class Factory : MonoBehaviour
	{
		[Header("References")]
		[SerializeField] protected Transform[] robotSpawnPoints;
		[SerializeField] protected ScoutingLocation[] scoutingLocations;
		/// <summary>
		/// Player-made scout points owned by this factory, filled by CreateCustomScoutPoint and
		/// drawn from together with scoutingLocations.
		/// </summary>
		[SerializeField] protected List<ScoutingLocation> customScoutPoints = new List<ScoutingLocation>();
		[SerializeField] protected Factory[] neighbourFactories;
		[SerializeField] protected PhotonView photonView;

		/// <summary>
		/// Rises by 0.5 per player death in OnPlayerDie and is clamped to 0–1, so two deaths reach
		/// the cap.
		/// </summary>
		[HideInInspector] public float mercyChance = 0f;

		/// <summary>
		/// Both deltas are kept within 0–100 by every setter in this class; Awake resets them to
		/// zero.
		/// </summary>
		public float awarenessDelta { get; protected set; }
		public float aggressionDelta { get; protected set; }

		public Transform[] pRobotSpawnPoints { get { return robotSpawnPoints; } }



		protected virtual void Awake()
		{
			awarenessDelta = 0f;
			aggressionDelta = 0f;
		}

		protected virtual void Start()
		{
			// Subscriptions are made in Start rather than Awake, so TimeManager and
			// NetworkedGameManager singletons must exist by then.
			TimeManager.Instance.onNewHour += OnHourPass;
			NetworkedGameManager.Instance.onAnyPlayerDied += OnPlayerDie;

			// A non-master client asks the master to rebroadcast its aggression, so a late joiner
			// receives the current value.
			if (!PhotonNetwork.IsMasterClient)
			{
				PushFactoryDataToAllClients();
			}
		}

		protected virtual void Update()
		{
			
		}

		protected void OnHourPass()
		{
			// Only the master client spawns anything; other clients receive units through
			// RobotsManager and RPCs.
			if (!PhotonNetwork.IsMasterClient)
			{
				return;
			}
			else if (SaveManager.Instance.DEBUG_MODE) // During debugging, nothing will
			                                              // happen hourly.
			{
				return;
            }
			
			// Day 15 gives weekday 1 and week 2; the existing labels treat weekday 0 as Monday.
			int weekday = TimeManager.Instance.daysSurvived % 7;
			int week = TimeManager.Instance.daysSurvived / 7;

			// Once more than seven days have elapsed, week is raised to at least 1, so week-1
			// TrySendFrank slots become eligible even if daysSurvived is below 7.
			if (TimeManager.Instance.elapsedDays > 7)
			{
				week = Mathf.Clamp(week, 1, int.MaxValue);
			}

			// Wave checks

			if (RobotsManager.Instance.GetClosestFactory() == this)
			{
				// Monday

				if (weekday == 0)
				{
					// Each CheckWaves call passes twelve thresholds, one per two-hour slot; a slot
					// fires only if the game's wave frequency multiplier is at least its value.
					CheckWaves(5, 4, 5, 2, 5, 3, 5, 5, 1, 5, 5, 4);

					// Frank

					if (week >= 1 && TimeManager.Instance.time == 1700)
					{
						TrySendFrank();
					}

					if (week >= 2 && TimeManager.Instance.time == 700)
					{
						TrySendFrank();
					}
				}
				
				// Tuesday

				else if (weekday == 1)
				{
					CheckWaves(5, 5, 1, 5, 4, 2, 5, 1, 5, 3, 5, 5);

					// Frank

					if (week >= 2 && TimeManager.Instance.time == 1700)
					{
						TrySendFrank();
					}

					if (week >= 3 && TimeManager.Instance.time == 700)
					{
						TrySendFrank();
					}
				}

				// Wednesday

				else if (weekday == 2)
				{
					CheckWaves(5, 5, 1, 5, 2, 5, 3, 4, 1, 5, 2, 5);

					// Frank

					if (week >= 1 && TimeManager.Instance.time == 1700)
					{
						TrySendFrank();
					}

					if (week >= 2 && TimeManager.Instance.time == 700)
					{
						TrySendFrank();
					}
				}

				// Thursday

				else if (weekday == 3)
				{
					CheckWaves(5, 1, 4, 5, 1, 2, 5, 1, 5, 3, 5, 2);

					// Frank

					if (week >= 2 && TimeManager.Instance.time == 1700)
					{
						TrySendFrank();
					}

					if (week >= 3 && TimeManager.Instance.time == 700)
					{
						TrySendFrank();
					}
				}

				// Friday

				else if (weekday == 4)
				{
					CheckWaves(3, 5, 1, 5, 4, 1, 5, 5, 1, 5, 2, 5);

					// Frank

					if (TimeManager.Instance.time == 1700 && week >= 1)
					{
						TrySendFrank();
					}

					if (week >= 1 && TimeManager.Instance.time == 700)
					{
						TrySendFrank();
					}
				}
				
				// Saturday

				else if (weekday == 5)
				{
					CheckWaves(5, 2, 4, 1, 5, 3, 2, 5, 4, 1, 5, 2);

					// Frank

					if (week >= 2 && TimeManager.Instance.time == 1700)
					{
						TrySendFrank();
					}

					if (week >= 3 && TimeManager.Instance.time == 700)
					{
						TrySendFrank();
					}
				}

				// Sunday

				else if (weekday == 6)
				{
					CheckWaves(5, 5, 1, 5, 2, 5, 5, 1, 5, 2, 5, 4);

					// Frank

					if (week >= 1 && TimeManager.Instance.time == 1700)
					{
						TrySendFrank();
					}

					if (week >= 2 && TimeManager.Instance.time == 700)
					{
						TrySendFrank();
					}
				}
			}

			// Drone send-off from the northern factory only

			if (TimeManager.Instance.time == 1300 && TimeManager.Instance.elapsedDays == 0 && !Application.isEditor && gameObject.name == "NorthernFactory")
            {
				// Runs only on day zero at 1300, outside the editor, and only for the object named
				// NorthernFactory; the drone's location is then replaced, and CreateDrone may
				// return null if no spawn point is free.
				Drone firstDrone = CreateDrone(scoutingLocations[Random.Range(0, scoutingLocations.Length)],
					Mathf.Clamp(aggressionDelta, 0f, 99f),
					awarenessDelta);
				if (firstDrone != null) firstDrone.SetScoutingLocation(scoutingLocations[51]);
			}

			// Scout check

			if (RobotsManager.Instance.GetAmountOfScoutingRobots() < RobotsManager.Instance.GetMaxScoutingRobots())
			{
				// Each hour below the scout cap gives one new scout: a drone with chance 1 in 3,
				// otherwise a ground robot in Scouting behaviour; aggression is clamped to 0–99
				// here.
				if (Random.Range(0, 3) == 0)
				{
					CreateDrone(GetRandomScoutPointLocation(), Mathf.Clamp(aggressionDelta, 0f, 99f), awarenessDelta);
				}
				else
				{
					CreateRobot(GetRandomScoutPointLocation(), 
						Mathf.Clamp(aggressionDelta, 0f, 99f), 
						awarenessDelta,
						Robot.Behaviour.Scouting);
				}
			}
		}

		protected void CheckWaves(int twoAM, int fourAM, int sixAM, int eightAM, int tenAM, int twelveAM,
			int twoPM, int fourPM, int sixPM, int eightPM, int tenPM, int twelvePM)
		{
			// Wave checks

			int time = TimeManager.Instance.time;

			// Index i matches time i * 200, so index 0 holds the twelvePM value for time 0 and
			// index 5 holds tenAM for time 1000.
			List<int> frequencyMultipliers = new List<int>();

			frequencyMultipliers.Add(twelvePM);
			frequencyMultipliers.Add(twoAM);
			frequencyMultipliers.Add(fourAM);
			frequencyMultipliers.Add(sixAM);
			frequencyMultipliers.Add(eightAM);
			frequencyMultipliers.Add(tenAM);
			frequencyMultipliers.Add(twelveAM);
			frequencyMultipliers.Add(twoPM);
			frequencyMultipliers.Add(fourPM);
			frequencyMultipliers.Add(sixPM);
			frequencyMultipliers.Add(eightPM);
			frequencyMultipliers.Add(tenPM);

			for (int i = 0; i < 12; i++)
			{
				// At time 1000 on Monday the tenAM value 5 is compared; a wave goes out only when
				// the multiplier is 5 or more, and at most one slot matches per call.
				if (time == i * 200 && GameManager.Instance.robotWaveFrequencyMultiplier >= frequencyMultipliers[i])
				{
					SendWave(GetWaveAmount());
				}
			}
		}

		protected void TrySendFrank()
		{
			// Stays 0.75 for any multiplier outside 0–4.
			float frequency = 0.75f;

			switch (GameManager.Instance.robotWaveFrequencyMultiplier)
			{
				case 0:
					frequency = 0f;
					break;
				case 1:
					frequency = 0.5f;
					break;
				case 2:
					frequency = 0.75f;
					break;
				case 3:
					frequency = 0.85f;
					break;
				case 4:
					frequency = 1f;
					break;
			}

			// Random.Range with floats can return 1, so frequency 1 fails only in that rare case.
			if (Random.Range(0f, 1f) < frequency)
			{
				// Cargo type 1 with one unit; waves use cargo type 0.
				SendDropship(1, 1);
			}
		}

		protected void SendDropship(int cargoType, int cargoAmount)
		{
			// The dropship starts 10 units above the factory.
			Dropship dropship = RobotsManager.Instance.CreateDropship(transform.position + Vector3.up * 10f, this, cargoType, cargoAmount);

			// Throws if no player is alive; SendWave checks this first, TrySendFrank does not.
			Transform randomPlayer = NetworkedGameManager.Instance.GetRandomAlivePlayer().transform;
			
			// The landing point is sought 50 to 200 units from the chosen player, measured on the
			// x–z plane.
			dropship.SetTargetPosition(RobotsManager.Instance.GetDropshipPointWithinRadius(new Vector2(randomPlayer.position.x, randomPlayer.position.z), 50f, 200f));
		}

		protected void OnPlayerDie()
		{
			mercyChance = Mathf.Clamp(mercyChance + 0.5f, 0f, 1f);
		}

		protected int GetWaveAmount()
		{
			// Integer Random.Range excludes its upper bound: with daysSurvived 1 the range is 3–4,
			// with 10 or more it is 5–8, before scaling by robotWaveSizeMultiplier and truncating
			// to int.
			return (int)(Random.Range(Mathf.Clamp(TimeManager.Instance.daysSurvived, 3, 5), Mathf.Clamp(TimeManager.Instance.daysSurvived + 2, 5, 9)) * GameManager.Instance.robotWaveSizeMultiplier);
		}

		protected void SendWave(int amount)
		{
			// With two or more units, a 1-in-6 chance turns one unit into a scouting drone, even
			// if no player is alive.
			if (amount >= 2 && Random.Range(0, 6) == 0)
            {
				CreateDrone(GetRandomScoutPointLocation(),
				Mathf.Clamp(aggressionDelta, 0f, 99f),
				awarenessDelta);
				amount--;
            }

			if (NetworkedGameManager.Instance.GetRandomAlivePlayer() == null)
            {
				return;
            }

			// Units go out in dropships of at most ten: 23 becomes 10, 10 and 3.
			while (amount > 0)
			{
				SendDropship(0, Mathf.Clamp(amount, 0, 10));
				amount -= Mathf.Clamp(amount, 0, 10);
			}
		}

		protected virtual Robot CreateRobot(ScoutingLocation location, float aggression, float awareness, Robot.Behaviour startBehaviour)
		{
			// Spawn search: up to Length - 1 random picks are tested for robots within 0.25 units;
			// picks may repeat, and with a single spawn point none is tested at all.
			Vector3 randomRobotSpawnPoint = robotSpawnPoints[Random.Range(0, robotSpawnPoints.Length)].position;

			// Check if anything is currently occupying the space

			int checkCycles = 1;
			bool newSpawnPositionFound = false;

			while (!newSpawnPositionFound)
			{
				if (checkCycles >= robotSpawnPoints.Length)
				{
					Debug.LogWarning("All spawn points occupied; spawning in spawnPoint[0] anyway.");
					// Unlike CreateDrone and CreateFrank, this never gives up, so callers always
					// get a robot.
					randomRobotSpawnPoint = robotSpawnPoints[0].position;
					newSpawnPositionFound = true;
					break;
				}

				if (Physics.OverlapSphere(randomRobotSpawnPoint, 0.25f, LayerMask.GetMask(new string[] { "Robot" })).Length != 0)
				{
					randomRobotSpawnPoint = robotSpawnPoints[Random.Range(0, robotSpawnPoints.Length)].position;
					checkCycles++;
				}
				else
				{
					newSpawnPositionFound = true;
				}
			}

			Robot spawnedRobot = RobotsManager.Instance.CreateRobot(randomRobotSpawnPoint, Quaternion.identity, this, aggression, awareness, startBehaviour);

			spawnedRobot.SetBehaviour(startBehaviour, true);

			if (startBehaviour == Robot.Behaviour.Attacking)
			{
				// Attacking robots need a living player; GetRandomAlivePlayer returning null would
				// throw here.
				spawnedRobot.SetTargetPlayer(NetworkedGameManager.Instance.GetRandomAlivePlayer().photonView.ViewID);
			}

			if (startBehaviour == Robot.Behaviour.Scouting)
			{
				spawnedRobot.SetScoutingLocation(location);
			}

			return spawnedRobot;
		}

		protected virtual Drone CreateDrone(ScoutingLocation location, float aggression, float awareness)
		{
			Vector3 randomRobotSpawnPoint = robotSpawnPoints[Random.Range(0, robotSpawnPoints.Length)].position;

			// Check if anything is currently occupying the space

			int checkCycles = 1;
			bool newSpawnPositionFound = false;

			while (!newSpawnPositionFound)
			{
				// Gives up after the same number of occupied picks as CreateRobot and returns null
				// instead of falling back.
				if (checkCycles >= robotSpawnPoints.Length)
				{
					// Callers must handle null here; some callers ignore the result.
					return null;
				}

				if (Physics.OverlapSphere(randomRobotSpawnPoint, 0.25f, LayerMask.GetMask(new string[] { "Robot" })).Length != 0)
				{
					randomRobotSpawnPoint = robotSpawnPoints[Random.Range(0, robotSpawnPoints.Length)].position;
					checkCycles++;
				}
				else
				{
					newSpawnPositionFound = true;
				}
			}

			Drone spawnedDrone = RobotsManager.Instance.CreateDrone(randomRobotSpawnPoint, this, aggression, awareness);

			spawnedDrone.SetScoutingLocation(location);

			return spawnedDrone;
		}

		protected virtual Frank_Behaviour CreateFrank(float aggression, float awareness)
		{
			Vector3 randomRobotSpawnPoint = robotSpawnPoints[Random.Range(0, robotSpawnPoints.Length)].position;

			// Check if anything is currently occupying the space

			int checkCycles = 1;
			bool newSpawnPositionFound = false;

			while (!newSpawnPositionFound)
			{
				if (checkCycles >= robotSpawnPoints.Length)
				{
					return null;
				}

				if (Physics.OverlapSphere(randomRobotSpawnPoint, 0.25f, LayerMask.GetMask(new string[] { "Robot" })).Length != 0)
				{
					randomRobotSpawnPoint = robotSpawnPoints[Random.Range(0, robotSpawnPoints.Length)].position;
					checkCycles++;
				}
				else
				{
					newSpawnPositionFound = true;
				}
			}

			// Same spawn search as CreateDrone, including returning null when picks are exhausted.
			return RobotsManager.Instance.CreateFrank(randomRobotSpawnPoint, Quaternion.identity, this, aggression, awareness);
		}

		public void ChangeAggression(float amount, bool replicateToNeighbours)
		{
			// Example: amount 20 raises this factory by 20 and each neighbour by 10, clamped to
			// 0–100.
			aggressionDelta += amount;
			aggressionDelta = Mathf.Clamp(aggressionDelta, 0f, 100f);

			if (replicateToNeighbours)
			{
				for (int i = 0; i < neighbourFactories.Length; i++)
				{
					// Passing false stops neighbours from spreading further, so mutual neighbours
					// cannot recurse.
					neighbourFactories[i].ChangeAggression(amount * 0.5f, false);
				}
			}

			// Each factory that changes, neighbours included, sends its own clamped value to the
			// other clients.
			photonView.RPC("SetAggression_Networked", RpcTarget.Others, aggressionDelta);
		}

		[PunRPC]
		public void SetAggression_Networked(float level)
		{
			aggressionDelta = Mathf.Clamp(level, 0f, 100f);
		}

		public void SetDeltas(float aggression, float awareness)
		{
			aggressionDelta = Mathf.Clamp(aggression, 0f, 100f);
			awarenessDelta = Mathf.Clamp(awareness, 0f, 100f);

			// Only aggression is carried by the resulting RPC; awareness stays local.
			PushFactoryDataToAllClients();
		}

		public void SendTheBoys()
		{
			// Integer range with exclusive upper bound: aggression 0 gives 3–4 robots, aggression
			// 100 gives 3–9.
			int robotAmount = Random.Range(3, 5 + (int)(5f * (aggressionDelta / 100f)));

			GetRandomScoutPointLocation();
			
			SendDropship(0, robotAmount);
		}

		protected ScoutingLocation GetRandomScoutPointLocation()
		{
			List<ScoutingLocation> potentialScoutPoints = new List<ScoutingLocation>();

			potentialScoutPoints.AddRange(scoutingLocations);
			potentialScoutPoints.AddRange(customScoutPoints);
			
			// Throws if both lists are empty, because Random.Range(0, 0) returns 0.
			return potentialScoutPoints[Random.Range(0, potentialScoutPoints.Count)];
		}

		public List<ScoutingLocation> GetAllScoutingLocations()
        {
			List<ScoutingLocation> potentialScoutPoints = new List<ScoutingLocation>();

			potentialScoutPoints.AddRange(scoutingLocations);
			potentialScoutPoints.AddRange(customScoutPoints);

			// Stepping i back after RemoveAt keeps the element that shifted into slot i from being
			// skipped.
			for (int i = 0; i < potentialScoutPoints.Count; i++)
            {
				if (potentialScoutPoints[i] == null)
                {
					potentialScoutPoints.RemoveAt(i);
					i--;
                }
			}

			return potentialScoutPoints;
		}

		public void CreateCustomScoutPoint(Vector3 location)
		{
			// Limit player to 50 created scout points

			if (customScoutPoints.Count >= 50)
			{
				return;
			}

			// Prevent creation if another custom scout point is within 15 units of the location

			for (int i = 0; i < customScoutPoints.Count; i++)
			{
				// Only this factory's own custom points are checked for spacing, not those of
				// other factories.
				if (Vector3.Distance(location, customScoutPoints[i].transform.position) < 15f)
				{
					return;
				}
			}

			// Create the new scout point

			GameObject newScoutPoint = Instantiate(
				RobotsManager.Instance.pScoutPointPrefab,
				RobotsManager.Instance.pCustomScoutPointContainer);

			newScoutPoint.transform.position = location;

			// The point is registered in three places: this factory's list, RobotsManager's list,
			// and RobotsManager's map from point to owning factory index.
			customScoutPoints.Add(newScoutPoint.GetComponent<ScoutingLocation>());
			RobotsManager.Instance.customScoutPoints.Add(newScoutPoint.GetComponent<ScoutingLocation>());
			RobotsManager.Instance.customScoutPointOwnerIndex.Add(
				newScoutPoint.GetComponent<ScoutingLocation>(),
				System.Array.IndexOf(RobotsManager.Instance.pFactories, this)
				);
		}

		protected void PushFactoryDataToAllClients()
		{
			// Routed through the master so every client receives the master's value rather than
			// this client's.
			photonView.RPC("PushFactoryDataToAllClients_Networked", RpcTarget.MasterClient);
		}

		[PunRPC]
		protected void PushFactoryDataToAllClients_Networked()
		{
			photonView.RPC("SetAggression_Networked", RpcTarget.Others, aggressionDelta);
		}

		public int GetFactoryIndex()
        {
			// Returns -1 when this factory is not listed in RobotsManager.pFactories.
			return System.Array.IndexOf(RobotsManager.Instance.pFactories, this);
        }
	}
}
