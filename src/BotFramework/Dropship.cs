/*
 * Flies a networked dropship across the ground plane to a target spot, drops its robot cargo
 * there, then flies back to its owning factory and destroys itself. Every client runs Update to
 * spin the fans and to compute motion, banking and audio, but only the master client moves the
 * transform, counts time, triggers drops and picks new targets. A non-master client asks the
 * master for the current state in Start, through SendDropshipData and SetDropshipData. Cargo
 * changes and drops are RPCs to all clients, so each one updates the visible modules, while only
 * the master spawns robots. State is turned into JSON by GenerateSaveFiles, written by Save and
 * restored by Load.
 */
using Game.GUIDSystem;
using Game.Saving;
using Game.Utilities;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

namespace Game.BotFramework
{
	/// <summary>
	/// Registers by GUID and saves itself as one JSON file per ship.
	/// </summary>
	public class Dropship : MonoBehaviour, GUIDRegisterable
	{
		/// <summary>
		/// Joe cargo slots: slot j is shown while cargo_UnitCount &gt; j, and each drop spawns at
		/// the slot for the new, lower count, so the last slot empties first.
		/// </summary>
		[SerializeField] protected List<Transform> joes = new List<Transform>();

		[Header("References")]
		[SerializeField] protected Transform fan1;
		[SerializeField] protected Transform fan2;
		[SerializeField] protected Transform fan3;
		[SerializeField] protected Transform fan4;
		/// <summary>
		/// Each child casts a ray down up to 500 units, and the hit heights are averaged to give
		/// the ground height under the ship.
		/// </summary>
		[SerializeField] protected Transform altitudeCheckPointsContainer;
		/// <summary>
		/// A forward ray from here of length obstructionCheckDistance slows lateral motion.
		/// </summary>
		[SerializeField] protected Transform obstructionCheckPoint;
		[SerializeField] protected GameObject redLight_On;
		[SerializeField] protected GameObject redLight_Off;
		[SerializeField] protected AudioSource electricityAudioSource;
		[SerializeField] protected AudioSource engineAudioSource;
		[SerializeField] protected Photon.Pun.PhotonView pView;

		[Header("Joe Module")]
		[SerializeField] protected Transform joeModule;

		[Header("Frank Module")]
		[SerializeField] protected Transform frankModule;
		[SerializeField] protected Transform frank;

		[Header("Settings")]
		[SerializeField] protected float lateralTopSpeed = 10f;
		/// <summary>
		/// Distance over which speed ramps up after the start point and down before the target.
		/// </summary>
		[SerializeField] protected float lateralAccelerationDist = 20f;
		[SerializeField] protected float rotateSpeed = 10f;
		[SerializeField] protected float cruiseAltitude = 50f;
		[SerializeField] protected float staticAltitude = 25f;
		[SerializeField] protected float verticalSpeed = 1f;
		[SerializeField] protected float maxBankAngle = 15f;
		[SerializeField] protected float obstructionCheckDistance = 20f;


		public Transform tempTargetIndicator;
		public Guid GUID { get; protected set; }

		/// <summary>
		/// World x and z packed into a Vector2, so the Vector2's y is world z; startPosition and
		/// targetPosition use the same packing.
		/// </summary>
		protected Vector2 lateralPosition => new Vector2(transform.position.x, transform.position.z);
		protected Vector2 startPosition = Vector2.zero;
		protected Vector2 targetPosition = Vector2.zero;

		/// <summary>
		/// Velocity in local axes, each in -1..1; drives banking and audio.
		/// </summary>
		protected float normalizedVelocity_X;
		protected float normalizedVelocity_Z;

		protected float obstructionHeightBoost;

		/// <summary>
		/// 0 shows the Joe module and 1 shows the Frank module, as RefreshCargoAppearance shows.
		/// </summary>
		protected int cargoType;
		protected int cargo_UnitCount;
		protected Factory ownerFactory;

		/// <summary>
		/// Times the gap between drops, and once cargo is empty, the wait before heading home.
		/// </summary>
		private float timeSinceLastDrop;
		private float timeInWorld;


		protected virtual void Start()
		{
			// Load may already have set the GUID before Start runs, so a new one is made only when
			// it is still empty.
			if (GUID == Guid.Empty) { GUID = GUIDManager.Instance.GenerateUniqueGUID(); }
			startPosition = lateralPosition;

			StartCoroutine(FlashLight());
			Singleton<RobotsManager>.Instance.dropships.Add(this);

			if (!Photon.Pun.PhotonNetwork.IsMasterClient)
			{
				// Only the master holds the real state, so other clients ask it to send the state
				// back to them.
				pView.RPC("SendDropshipData", Photon.Pun.RpcTarget.MasterClient, Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber);
			}
		}
		[Photon.Pun.PunRPC]
		protected void SendDropshipData(int playerNumber)
		{
			// Runs on the master; the Factory goes over the network as its index in pFactories,
			// and Array.IndexOf gives -1 when the factory is not there.
			Photon.Realtime.Player requestingPlayer = Photon.Pun.PhotonNetwork.CurrentRoom.GetPlayer(playerNumber);
			if (requestingPlayer == null) { return; }
			pView.RPC("SetDropshipData", requestingPlayer, 
				targetPosition, startPosition, Array.IndexOf(Singleton<RobotsManager>.Instance.pFactories, ownerFactory), 
				cargoType, cargo_UnitCount, timeSinceLastDrop);
		}
		[Photon.Pun.PunRPC]
		protected void SetDropshipData(Vector2 _targetPosition, Vector2 _startPosition, int ownerFactory_Index, 
			int cargoType, int cargo_UnitCount, float _timeSinceLastDrop)
		{
			targetPosition = _targetPosition;
			startPosition = _startPosition;
			var factories = Singleton<RobotsManager>.Instance.pFactories;
			// An index of -1 or out of range leaves the current ownerFactory unchanged.
			if (factories != null && ownerFactory_Index >= 0 && ownerFactory_Index < factories.Length)
			{
				ownerFactory = factories[ownerFactory_Index];
			}
			// Goes through SetCargo's RPC to all clients, so the cargo is broadcast again rather
			// than only set here.
			SetCargo(cargoType, cargo_UnitCount);
			timeSinceLastDrop = _timeSinceLastDrop;
		}


		public void SetOwnerFactory(Factory _ownerFactory)
		{
			ownerFactory = _ownerFactory;
		}
		public void SetCargo(int _cargoType, int _cargo_UnitCount)
		{
			// RpcTarget.All also runs the RPC on this client, so the caller's own copy updates
			// too.
			pView.RPC("SetCargo_Networked", Photon.Pun.RpcTarget.All, _cargoType, _cargo_UnitCount);
		}
		[Photon.Pun.PunRPC]
		protected void SetCargo_Networked(int _cargoType, int _cargo_UnitCount)
		{
			cargoType = _cargoType;
			cargo_UnitCount = _cargo_UnitCount;
			RefreshCargoAppearance();
		}

		protected virtual void Update()
		{
			// UpdateLateralMotion must run before UpdateRotation and UpdateAudio, which read the
			// velocities it computes in the same frame.
			AnimateFans();
			UpdateLateralMotion();
			UpdateAltitude();
			UpdateRotation();
			UpdateAudio();

			if (Photon.Pun.PhotonNetwork.IsMasterClient)
			{
				timeInWorld += Time.deltaTime;

				RefreshCargoDrops();

				// The ship counts as returning only when its target exactly equals the factory's x
				// and z.
				if (targetPosition == new Vector2(ownerFactory.transform.position.x, ownerFactory.transform.position.z))
				{
					UpdateReturnToFactory();
				}

				// After 300 seconds the ship is sent home whatever cargo is left. The target is set
				// only once, so startPosition is not reset to the current position every frame.
				if (timeInWorld > 300f && targetPosition != new Vector2(ownerFactory.transform.position.x, ownerFactory.transform.position.z))
				{
					SetTargetPosition(new Vector2(ownerFactory.transform.position.x, ownerFactory.transform.position.z));
				}
			}
		}


		protected void UpdateReturnToFactory()
		{
			// Once the ship is within |cruise - static| / verticalSpeed of the factory,
			// staticAltitude drops to 0 so the altitude curve lands it; with 50, 25 and 1 that is
			// 25 units. The value stays 0 from then on.
			if (Vector2.Distance(lateralPosition, targetPosition) < Mathf.Abs(cruiseAltitude - staticAltitude) / verticalSpeed)
			{
				staticAltitude = 0f;
			}

			// The ship is removed when its height is within 5 units of the factory's height.
			if (Mathf.Abs(transform.position.y - ownerFactory.transform.position.y) < 5f)
			{
				DestroyDropship();
			}
		}
		protected void DestroyDropship()
		{
			// The ship leaves the manager's list before the networked destroy.
			Singleton<RobotsManager>.Instance.dropships.Remove(this);
			Photon.Pun.PhotonNetwork.Destroy(pView);
		}

		protected void RefreshCargoDrops()
		{
			if (cargo_UnitCount > 0)
			{
				// Within 30 units of the target, drops happen every 1.5 s, but only while the ship
				// is more than half of staticAltitude above the averaged ground. With
				// staticAltitude 25, that means more than 12.5 units; below that the timer stops.
				if (Vector2.Distance(lateralPosition, targetPosition) < 30f)
				{
					List<float> altitudeSamples = new List<float>();
					RaycastHit hit;
					for (int r = 0; r < altitudeCheckPointsContainer.childCount; r++)
					{
						if (Physics.Raycast(altitudeCheckPointsContainer.GetChild(r).position, Vector3.down, out hit, 500f))
						{
							altitudeSamples.Add(hit.point.y);
						}
					}
					// If no ray hits, nothing happens this frame and the timer is not advanced.
					if (altitudeSamples.Count == 0) { return; }

					//Average of all samples
					float measuredAltitude = 0f;
					for (int s = 0; s < altitudeSamples.Count; s++)
					{
						measuredAltitude += altitudeSamples[s];
					}
					measuredAltitude /= altitudeSamples.Count;

					if (transform.position.y - measuredAltitude > staticAltitude / 2)
					{
						timeSinceLastDrop += Time.deltaTime;
						float dropDelay = 1.5f;
						if (timeSinceLastDrop > dropDelay)
						{
							timeSinceLastDrop = 0f;
							DropCargo();
						}
					}
				}
			}
			else
			{
				// When the cargo is empty, the ship heads home 3 s after the last drop. The
				// distance check stops SetTargetPosition from resetting startPosition every frame
				// after that.
				timeSinceLastDrop += Time.deltaTime;
				if (timeSinceLastDrop > 3f)
				{
					if (Vector3.Distance(targetPosition, new Vector2(ownerFactory.transform.position.x, ownerFactory.transform.position.z)) > 1f)
					{
						SetTargetPosition(new Vector2(ownerFactory.transform.position.x, ownerFactory.transform.position.z));
					}
				}
			}
		}

		protected void UpdateAudio()
		{
			float normalizedSpeed = Mathf.Abs(normalizedVelocity_Z);
			// Only forward speed counts. At full speed, electricity is 0.7, engine 0.4 and pitch
			// 1.2; both volumes are scaled by effectsVolume on a 0-100 scale.
			electricityAudioSource.volume = (.5f + .2f * normalizedSpeed) * Singleton<Settings.SettingsManager>.Instance.effectsVolume / 100f;
			engineAudioSource.volume = (.3f + .1f * normalizedSpeed) * Singleton<Settings.SettingsManager>.Instance.effectsVolume / 100f;
			engineAudioSource.pitch = 1f + .2f * normalizedSpeed;
		}	
		protected void AnimateFans()
		{
			// 720 degrees per second is two turns a second.
			fan1.Rotate(Vector3.forward, 720f * Time.deltaTime, Space.Self);
			fan2.Rotate(Vector3.forward, 720f * Time.deltaTime, Space.Self);
			fan3.Rotate(Vector3.forward, 720f * Time.deltaTime, Space.Self);
			fan4.Rotate(Vector3.forward, 720f * Time.deltaTime, Space.Self);
		}
		protected void UpdateLateralMotion()
		{
			if (Vector2.Distance(targetPosition, lateralPosition) < .01f) { return; }
			Vector3 toTargetDirection = new Vector3(targetPosition.x - lateralPosition.x, 0f, targetPosition.y - lateralPosition.y).normalized;

			//Changes in acceleration & velocity
			//Magnitute relative to move distance
			float travelDistanceMagnitude = 1f;
			// The target check comes first, so on short hops slowing down wins. With
			// lateralAccelerationDist 20: 5 units from the target gives 0.25, and 2 units from the
			// start gives 0.1, which is clamped up to 0.25 so the ship can leave.
			if (Vector2.Distance(lateralPosition, targetPosition) < lateralAccelerationDist) { travelDistanceMagnitude =
					Mathf.Clamp(Vector2.Distance(lateralPosition, targetPosition) / lateralAccelerationDist, .02f, 1f); }
			else if (Vector2.Distance(lateralPosition, startPosition) < lateralAccelerationDist) { travelDistanceMagnitude = 
					Mathf.Clamp(Vector2.Distance(lateralPosition, startPosition) / lateralAccelerationDist, .25f, 1f); }
			//Magnitude relative to obstructions
			float obstructionMagnitude = 1f;
			if (GetObstruction() > 0f) 
			{ 
				// Lerps from 1 by deltaTime*50, so the factor is always between the obstruction
				// ratio and 1. A hit 10 units away with check distance 20 gives 0.5, and with
				// deltaTime 0.01 the result is 0.75.
				obstructionMagnitude = 
					Mathf.Lerp(obstructionMagnitude, Mathf.Clamp(GetObstruction() / obstructionCheckDistance, .1f, 1f), Time.deltaTime * 50f); 
			}
			//Magnitude relative to dropship rotation
			float rotationMagnitude = 1f;
			if (Vector3.Angle(transform.forward, toTargetDirection) > 45f) 
			{ 
				// Beyond 45 degrees off heading, speed falls linearly to 0 at 180 degrees; at 90
				// degrees it is 1 - 45/135 ≈ 0.67.
				rotationMagnitude = 1f - (Vector3.Angle(transform.forward, toTargetDirection) - 45f) / 135f; 
			}

			//Compute direction and calculate velocity
			Vector3 direction = toTargetDirection * travelDistanceMagnitude * obstructionMagnitude * rotationMagnitude;
			if (Photon.Pun.PhotonNetwork.IsMasterClient)
			{
				// Other clients still compute direction so their banking and audio follow the
				// motion.
				transform.Translate(direction * lateralTopSpeed * Time.deltaTime, Space.World);
			}
			normalizedVelocity_X = Mathf.Clamp(transform.InverseTransformDirection(direction).x, -1f, 1f);
			normalizedVelocity_Z = Mathf.Clamp(transform.InverseTransformDirection(direction).z, -1f, 1f);
		}
		protected float GetObstruction()
		{
			RaycastHit hit;
			// Only hits closer than the target count, so objects at or beyond the destination
			// don't slow the arrival.
			if (Physics.Raycast(obstructionCheckPoint.position, obstructionCheckPoint.forward, out hit, obstructionCheckDistance) && 
				Vector3.Distance(obstructionCheckPoint.position, hit.point) < Vector3.Distance(lateralPosition, targetPosition))
			{
				return Vector3.Distance(obstructionCheckPoint.position, hit.point);
			}

			return 0f;
		}
		protected void UpdateRotation()
		{
			// Stops turning within 1 unit, so LookRotation never gets a near-zero direction.
			if (Vector2.Distance(targetPosition, lateralPosition) < 1f) { return; }
			Quaternion targetQuaternion = Quaternion.identity;

			//Directional rotation
			targetQuaternion *= Quaternion.LookRotation
				(new Vector3(targetPosition.x - lateralPosition.x, 0f, targetPosition.y - lateralPosition.y).normalized, Vector3.up);

			//Banking rotations
			targetQuaternion *= Quaternion.Euler(new Vector3(
				normalizedVelocity_Z * maxBankAngle, transform.rotation.y, -normalizedVelocity_X * maxBankAngle));

			Quaternion tempQuaternion = Quaternion.Lerp(transform.rotation, targetQuaternion, Time.deltaTime * rotateSpeed);

			if (Photon.Pun.PhotonNetwork.IsMasterClient)
			{
				transform.rotation = tempQuaternion;
			}
		}


		/// <summary>
		/// Resetting startPosition here restarts the speed-up and climb curves from the current
		/// spot.
		/// </summary>
		public void SetTargetPosition(Vector2 position)
		{
			startPosition = lateralPosition;
			targetPosition = position;
		}
		protected void UpdateAltitude()
		{
			List<float> altitudeSamples = new List<float>();
			RaycastHit hit;
			for (int r = 0; r < altitudeCheckPointsContainer.childCount; r++)
			{
				if (Physics.Raycast(altitudeCheckPointsContainer.GetChild(r).position, Vector3.down, out hit, 500f))
				{
					altitudeSamples.Add(hit.point.y);
				}
			}
			if (altitudeSamples.Count == 0) { return; }

			//Average of all samples
			float measuredAltitude = 0f;
			for (int s = 0; s < altitudeSamples.Count; s++)
			{
				measuredAltitude += altitudeSamples[s];
			}
			measuredAltitude /= altitudeSamples.Count;

			//Finalize movement
			float lateralSlowingMagnitude = 3f;
			// The height above ground to aim for. Window = |cruise - static| / (verticalSpeed /
			// 3); with 50, 25 and 1 it is 75 units. At 30 units from the target the height is
			// Lerp(50, 25, 0.6) = 35. Otherwise the ship climbs from static to cruise over 75
			// units from its start; Mathf.Lerp clamps t to 0..1.
			float lateralVerticalModifier = cruiseAltitude;
			if (Vector2.Distance(lateralPosition, targetPosition) < 
				Mathf.Abs(cruiseAltitude - staticAltitude) / (verticalSpeed / lateralSlowingMagnitude))
			{
				lateralVerticalModifier = Mathf.Lerp(cruiseAltitude, staticAltitude, 1f - 
					Vector2.Distance(lateralPosition, targetPosition) / 
					(Mathf.Abs(cruiseAltitude - staticAltitude) / (verticalSpeed / lateralSlowingMagnitude)));
			}
			else
			{
				lateralVerticalModifier = Mathf.Lerp(staticAltitude, cruiseAltitude, Vector2.Distance(lateralPosition, startPosition) /
					(Mathf.Abs(cruiseAltitude - staticAltitude) / (verticalSpeed / lateralSlowingMagnitude)));
			}
			float tempVerticalSpeed = verticalSpeed;
			// Above the aimed height, the rate is divided by 3, so the ship sinks more slowly than
			// it climbs.
			if (transform.position.y > measuredAltitude + lateralVerticalModifier) { tempVerticalSpeed /= lateralSlowingMagnitude; }
			if (Photon.Pun.PhotonNetwork.IsMasterClient)
			{
				transform.position = new Vector3(transform.position.x,
					Mathf.Lerp(transform.position.y, measuredAltitude + lateralVerticalModifier + obstructionHeightBoost, Time.deltaTime * tempVerticalSpeed), transform.position.z);
			}
		}
		protected IEnumerator FlashLight()
		{
			// A double blink of 0.2 s steps, then a 1 s pause.
			while (gameObject != null)
			{
				redLight_On.gameObject.SetActive(true);
				yield return new WaitForSeconds(.2f);
				redLight_On.gameObject.SetActive(false);
				redLight_Off.gameObject.SetActive(true);
				yield return new WaitForSeconds(.2f);
				redLight_On.gameObject.SetActive(true);
				yield return new WaitForSeconds(.2f);
				redLight_On.gameObject.SetActive(false);
				redLight_Off.gameObject.SetActive(true);
				yield return new WaitForSeconds(1f);
			}
		}


		protected void RefreshCargoAppearance()
		{
			// Any other cargoType leaves both modules as they are.
			if (cargoType == 0)
			{
				joeModule.gameObject.SetActive(true);
				frankModule.gameObject.SetActive(false);

				for (int j = 0; j < joes.Count; j++)
				{
					if (cargo_UnitCount > j) { joes[j].gameObject.SetActive(true); }
					else { joes[j].gameObject.SetActive(false); }
				}
			}
			else if (cargoType == 1)
			{
				frankModule.gameObject.SetActive(true);
				joeModule.gameObject.SetActive(false);

				if (cargo_UnitCount > 0)
				{
					frank.gameObject.SetActive(true);
				}
				else
				{
					frank.gameObject.SetActive(false);
				}
			}
		}


		protected void DropCargo()
		{
			// This check runs on the caller; the RPC goes to all clients so each one lowers its
			// own count.
			if (cargo_UnitCount == 0) { return; }
			pView.RPC("DropCargo_Networked", Photon.Pun.RpcTarget.All);
		}
		[Photon.Pun.PunRPC]
		protected void DropCargo_Networked()
		{
			if (cargo_UnitCount <= 0) { return; }
			// After the decrement, the count is the index of the slot just hidden: carrying 3
			// gives joes[2].
			cargo_UnitCount--;
			RefreshCargoAppearance();

			if (Photon.Pun.PhotonNetwork.IsMasterClient)
			{
				//Spawn Joes
				if (cargoType == 0)
				{
					// Counts beyond the number of slots are used up without spawning a robot.
					if (cargo_UnitCount >= joes.Count) { return; }
					Robot temp = Singleton<RobotsManager>.Instance.CreateRobot
						(joes[cargo_UnitCount].position, joes[cargo_UnitCount].rotation, ownerFactory, 100f, 100f, Robot.Behaviour.Investigating);
					temp.EnableDropMode();
				}

				//Spawn Frank
				else if (cargoType == 1)
				{
					Frank_Behaviour temp = Singleton<RobotsManager>.Instance.CreateFrank
						(frank.position, frank.rotation, ownerFactory, 100f, 100f);
					temp.EnableDropMode();
				}
			}
		}



		public bool IsSaveNecessary() { return true; }
		public void GenerateSaveFiles()
		{
			// The JSON is only built here and kept in saveString; Save writes it, so this must run
			// first.
			Dropship_Save save = new Dropship_Save(transform.position, transform.rotation,
				startPosition, targetPosition, ownerFactory.GetFactoryIndex(),
				cargoType, cargo_UnitCount, timeSinceLastDrop, GUID.ToString());

			saveString = JsonUtility.ToJson(save, prettyPrint: true);
		}
		public virtual void Save()
		{
			// The file is named by the first six GUID characters. The path is registered on every
			// call, but the write is skipped when the text matches what was last written or
			// loaded.
			string savePath = Path.Combine(SaveManager.Instance.dropshipSavePath, "Dropship_" + GUID.ToString().Substring(0, 6) + SaveManager.Instance.pSaveFileExtension);
			SaveManager.Instance.validPaths.Add(savePath);
			if (saveString == originalSaveString) { return; }
			originalSaveString = saveString;

			SaveManager.Instance.WriteFile(savePath, saveString);
		}
		public virtual void Load(Dropship_Save save, string _saveString)
		{
			transform.position = save.position;
			transform.rotation = save.rotation;
			targetPosition = save.targetPosition;
			startPosition = save.startPosition;
			ownerFactory = RobotsManager.Instance.pFactories[save.ownerFactoryIndex];
			SetCargo(save.cargoType, cargo_UnitCount);
			timeSinceLastDrop = save.timeSinceLastCargoDrop;
			// Setting the GUID here keeps Start from making a new one, and originalSaveString
			// keeps an unchanged ship from being written again.
			GUID = new Guid(save.GUID);
			originalSaveString = _saveString;
		}
		protected string originalSaveString = string.Empty;
		protected string saveString = string.Empty;



		public enum Behaviour { Scouting, Investigating, Attacking, AttackingSentry, ReturnToFactory }
	}	
}
