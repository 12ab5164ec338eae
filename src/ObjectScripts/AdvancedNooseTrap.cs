using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;
using Photon.Realtime;

using Game.GUIDSystem;
using Game.EntityFramework;
using Game.BotFramework;
using Game.Interaction;
using Game.Player;
using Game.Saving;
using Game.Programming;
using Game.Utilities;
using Game.Settings;
using Game.Networking;

namespace Game.ObjectScripts
{
	public class AdvancedNooseTrap : PlaceableObject
	{
		[Header("References")]
		[SerializeField] protected Transform handle;
		[SerializeField] protected Transform rope;
		[SerializeField] protected Transform loopAttachPoint;
		[SerializeField] protected Transform ropeStartPoint;
		[SerializeField] protected SpringJoint sj;
		[SerializeField] protected Rigidbody physicsLoop;
		[SerializeField] protected Transform staticLoop;
		[SerializeField] protected InteractableObject intObj;
		[SerializeField] protected AudioSource triggerSound;
		[SerializeField] protected AudioSource creakSound;
		[SerializeField] protected AudioSource resetSound;
		[SerializeField] protected AudioSource tensionSound;
		[SerializeField] protected Transform detectionLight;
		[SerializeField] protected MeshRenderer lightRend;
		[SerializeField] protected Light lightLight;
		[SerializeField] protected Material lightOnMat; 
		[SerializeField] protected Material lightOffMat;

		[Header("Settings")]
		[SerializeField] protected float handle_BottomPos;
		[SerializeField] protected float handle_TopPos;
		[SerializeField] protected float minSpringTolerance;
		[SerializeField] protected float maxSpringTolerance;

		[SerializeField] protected float timeToReset = 1.5f;

		protected BotEntity caughtBot;

		protected bool suppressTriggers;
		protected bool isResetting;
		protected float currentResetTime;

		protected bool botCleanedUp = true;

		#region Variables and Events

		private MVariable_Conditional isArmed;
		private TriggerEvent onTriggered;
		private ResetTrap resetFunc;
        #endregion

        #region Variable and Event classes
        public class TriggerEvent : MEvent
		{
			public TriggerEvent() { }
		}

		public class ResetTrap : MFunction
		{
			AdvancedNooseTrap trap;

			public override void SetupFunction(string _functionName, string _functionDesc, PlaceableObject _ownerObject)
			{
				base.SetupFunction(_functionName, _functionDesc, _ownerObject);
				trap = (AdvancedNooseTrap)_ownerObject;
			}

			public override void Execute_Internal()
			{
				base.Execute_Internal();

				if (trap.isArmed.pValue == true)
				{
					CreateErrorMessage("Already armed");
					return;
				}
				if (trap.isResetting)
				{
					CreateErrorMessage("Already resetting");
					return;
				}

				trap.ResetStart();
				FunctionDone();
			}
		}
		#endregion

		#region Setup and Save_Load
		protected override void SetupFunctionality()
		{
			base.SetupFunctionality();
			isArmed = new MVariable_Conditional();
			isArmed.SetupVariable("Is armed?", "Is the trap currently armed and ready to operate?", this, true, false, true);

			onTriggered = new TriggerEvent();
			onTriggered.SetupEvent("On triggered", "This will execute either a player or an enemy triggers the trap.", this);

			resetFunc = new ResetTrap();
			resetFunc.SetupFunction("Reset", "Resets the trap after it has been triggered.", this);
		}

		//FYI - this gets run both by the MasterClient and clients
		protected override void Start()
		{
			base.Start();
			if (!PhotonNetwork.IsMasterClient)
			{
				// Waits a frame, then asks the master for the armed state and caught bot, since a
				// joining client has no other way to learn them.
				StartCoroutine(WaitForLoad());
			}
		}

		protected IEnumerator WaitForLoad()
		{
			yield return new WaitForEndOfFrame();
			pView.RPC("PushNooseTrapDataToPlayer", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
		}

		[PunRPC]
		protected void PushNooseTrapDataToPlayer(int playerActorNumber)
		{
			// The player may have left between the request and this call, so the reply is only
			// sent when they are still in the room.
			Photon.Realtime.Player p = PhotonNetwork.CurrentRoom.GetPlayer(playerActorNumber);
			// Empty when nothing is held; the receiver then fails the GUID check and drops a
			// physics loop instead.
			string cbGUID = string.Empty;
			if (caughtBot != null)
			{
				cbGUID = caughtBot.GUID.ToString();
			}
			if (p != null)
			{
				pView.RPC("SetNooseTrapData", p, isArmed.GetValue(), cbGUID);
			}
		}

		[PunRPC]
		protected void SetNooseTrapData(bool _isArmed, string caughtBotGUID)
		{
			// An armed state needs no work here, since the armed look is the default on start.
			if (!_isArmed)
			{
				LerpHandleToNormalizedPosition(0f, 0.1f);
				SetLightActive(false);
				SetDetectionLightActive(false);
				intObj.interactable = true;
				sj.tolerance = minSpringTolerance;
				staticLoop.gameObject.SetActive(false);

				if (GUIDManager.Instance.IsGUIDValid(caughtBotGUID))
				{
					Debug.Log("Set caught bot");
					caughtBot = GUIDManager.Instance.GetObject<BotEntity>(new System.Guid(caughtBotGUID));
					Debug.Log(caughtBot);
					botCleanedUp = false;
					sj.connectedAnchor = new Vector3(0, -0.6f, 0);
				}
				else
				{
					ActivatePhysicsLoop(staticLoop.transform.position, staticLoop.transform.rotation, false);
				}
			}
		}
		#endregion

		[PunRPC]
		public override void DestroyObject(bool replicate = true)
		{
			sj.connectedBody = null;

			//Requires networking because it can either be called by the master client (when removed from the level, for example) or when the bot blasts free itself
			if (caughtBot != null && PhotonNetwork.IsMasterClient)
			{
				caughtBot.SetStopAgentPursueForce(false);
				caughtBot.SetStopFaceTargetForce(false);
			}
			base.DestroyObject(replicate);
		}


		protected override void Update()
		{
			base.Update();
			if (isArmed.GetValue())
			{
				PositionRope(loopAttachPoint.transform.position);
			}
			else if (caughtBot != null)
			{
				PositionRope(caughtBot.transform.TransformPoint(sj.connectedAnchor));
			}
			else if (physicsLoop.gameObject.activeSelf)
			{
				PositionRope(physicsLoop.transform.TransformPoint(sj.connectedAnchor));
			}

			//Extra cleanup for cases where the bot is destroyed but this isn't. This would happen
			//in cases where the bot, triggered by the trap, doesn't self-destruct, but is removed from the level.
			//This way the physics loop is correctly spawned.
			if (caughtBot == null && !botCleanedUp)
			{
				botCleanedUp = true;
				// Reads connectedBody after the bot is gone when the joint still holds a body;
				// otherwise the loop is dropped where the static loop sits.
				if (sj.connectedBody != null)
				{
					ActivatePhysicsLoop(sj.connectedBody.transform.TransformPoint(sj.connectedAnchor), sj.connectedBody.transform.rotation, false);
				}
				else
				{
					ActivatePhysicsLoop(staticLoop.transform.position, staticLoop.transform.rotation, false);
				}
			}
		}

		public virtual void TriggerEnter(Collider other)
		{
			// Trigger colliders are ignored unless they belong to a player.
			if(other.isTrigger && other.GetComponentInParent<NetworkedPlayer>() == false)
			{
				return;
			}
			if(enabled == false)
			{
				return;
			}
			if(isArmed == null)
			{
				return;
			}
			if(isArmed.GetValue() == false)
			{
				return;
			}
			if(suppressTriggers)
			{
				return;
			}
			// Only the master client resolves a trigger; the others follow through
			// Trigger_Networked and the catch RPCs.
			if (other.gameObject.GetComponentInParent<BotEntity>() || other.gameObject.GetComponentInParent<NetworkedPlayer>())
			{
				if (PhotonNetwork.IsMasterClient)
				{
					Trigger(other);
				}
			}
		}

		protected void Trigger(Collider other)
		{
			if(isArmed.GetValue() == false)
			{
				return;
			}
			if (enabled == false)
			{
				return;
			}

			//BOTH the trigger AND the hitbox of the bot must be within reach
			//The hitbox is the one that's actually detected.
			//Before, this wasn't checked, and we were using the raycast, which had different requirements, causing logic gaps and odd behavior.
			if (other.GetComponentInParent<BotEntity>() == null && other.GetComponentInParent<PlayerControl>() == null)
			{
				return;
			}

			//This called globally, no matter if the trigger is a bot or a player
			onTriggered.InvokeEvent(true);

			// Disarms before the rest of the work so that any further TriggerEnter call returns
			// early on isArmed.
			isArmed.SetValue(false, true);

			//If this is the case then the trap will close a normal manner.
			staticLoop.gameObject.SetActive(false);
			sj.tolerance = minSpringTolerance;
			LerpHandleToNormalizedPosition(0, 0.35f);
			intObj.interactable = true;
			// Volumes scale the effects setting as a percentage, e.g. 0.07 at a setting of 50
			// gives 0.035.
			triggerSound.volume = (0.07f * SettingsManager.Instance.effectsVolume)/100;
			triggerSound.Play();
			tensionSound.volume = (0.05f * SettingsManager.Instance.effectsVolume)/100;
			tensionSound.Play();

			//This can be called by both the master client and the other parties, so it needs networking
			pView.RPC("Trigger_Networked", RpcTarget.Others);

			//At this point, the trap can trigger. There are two options - either a bot has triggered it,
			//or it is triggered by something else (presumably the player).
			SetDetectionLightActive(false);
			SetLightActive(false);

			//Bots CAN'T be caught while under the influence of the stop agent pursue force, because this causes behavior
			//issues. In addition, bots need to be able to get caught and snap the noose trap.
			if (PhotonNetwork.IsMasterClient && other.GetComponentInParent<BotEntity>() != null && other.GetComponentInParent<BotEntity>().pAffectedByBearTrap && !other.GetComponentInParent<BotEntity>().stopAgentPursueForce)
			{
				CatchBot(other.GetComponentInParent<BotEntity>());
			}
			else
			{
				ActivatePhysicsLoop(staticLoop.transform.position, staticLoop.transform.rotation, true);
			}
		}

		[PunRPC]
		protected void Trigger_Networked()
		{
			staticLoop.gameObject.SetActive(false);
			sj.tolerance = minSpringTolerance;
			LerpHandleToNormalizedPosition(0, 0.35f);
			intObj.interactable = true;
			triggerSound.volume = (0.07f * SettingsManager.Instance.effectsVolume)/100;
			triggerSound.Play();
			tensionSound.volume = (0.05f * SettingsManager.Instance.effectsVolume)/100;
			tensionSound.Play();

			//This function is only called in the event the trap is triggered
			SetDetectionLightActive(false);
			SetLightActive(false);
		}

		[PunRPC]
		protected virtual void CatchBot(BotEntity bot)
		{
			//This is just due to inheritance, but if a bot is being caught then the normal triggering process isn't being used, so we have these next two lines
			caughtBot = bot;
			botCleanedUp = false;
			JoinToRobot(bot);
			// Other clients get only the GUID and anchor, not the joint, so they show the rope but
			// do not pull the bot.
			pView.RPC("CatchBot_Networked", RpcTarget.Others, bot.GUID.ToString());
		}

		[PunRPC]
		protected virtual void CatchBot_Networked(string botGUID)
		{
			//Theoretically this is only required for the MasterClient, but it is also required in the case of the MasterClient changing.
			if (GUIDManager.Instance.IsGUIDValid(botGUID))
			{
				caughtBot = GUIDManager.Instance.GetObject<BotEntity>(new System.Guid(botGUID));
				botCleanedUp = false;
				sj.connectedAnchor = new Vector3(0, -0.6f, 0);
			}
		}

		protected void JoinToRobot(BotEntity bot)
		{
			sj.connectedBody = bot.botRB;
			sj.connectedAnchor = new Vector3(0, -0.6f, 0);
			bot.SetStopAgentPursueForce(true);
			bot.SetStopFaceTargetForce(true);
		}

		protected void PositionRope(Vector3 endPoint)
		{
			// The rope mesh is centred between its start point and the end point, turned to face
			// the start, and stretched along its local Z; 3.4 is the distance one unit of Z scale
			// spans, so a 6.8 gap gives a Z scale of 2.
			Vector3 newPos = new Vector3((ropeStartPoint.position.x + endPoint.x) / 2, (ropeStartPoint.position.y + endPoint.y) / 2, (ropeStartPoint.position.z + endPoint.z) / 2);
			rope.transform.position = newPos;

			rope.transform.LookAt(ropeStartPoint);

			float distance = Vector3.Distance(ropeStartPoint.transform.position, endPoint);
			rope.transform.localScale = new Vector3(rope.transform.localScale.x, rope.transform.localScale.y, distance / 3.4f);
		}

		#region Animation
		protected Coroutine handleLerpCoroutine;

		protected void LerpHandleToNormalizedPosition(float pos, float lerpTime)
		{
			if(handleLerpCoroutine != null)
			{
				StopCoroutine(handleLerpCoroutine);
				handleLerpCoroutine = null;
			}
			handleLerpCoroutine = StartCoroutine(LerpHandleToNormalizedPosition_Process(pos, lerpTime));
		}

		protected IEnumerator LerpHandleToNormalizedPosition_Process(float newPos, float lerpTime)
		{
			float startPos = handle.transform.localPosition.y;
			// Maps the normalized position onto the handle's travel, e.g. bottom 0.1, top 0.5 and
			// pos 0.5 give a local Y of 0.3.
			float actualPos = handle_BottomPos + ((handle_TopPos - handle_BottomPos)) * newPos;
			for(float i = 0; i < lerpTime; i += Time.deltaTime)
			{
				handle.transform.localPosition = new Vector3(handle.transform.localPosition.x, Mathf.Lerp(startPos, actualPos, i/lerpTime), handle.transform.localPosition.z);
				yield return new WaitForEndOfFrame();
			}
			// Snaps to the exact target, since the loop ends once the elapsed time passes lerpTime
			// and the last lerp step falls short of 1; a lerpTime of zero or less jumps straight
			// here.
			handle.transform.localPosition = new Vector3(handle.transform.localPosition.x, actualPos, handle.transform.localPosition.z);
			handleLerpCoroutine = null;
		}

		protected Coroutine jointCoroutine;

		protected void LerpJointLengthToNormalizedPosition(float pos, float lerpTime)
		{
			if(jointCoroutine != null)
			{
				StopCoroutine(jointCoroutine);
				jointCoroutine = null;
			}
			jointCoroutine = StartCoroutine(LerpJointLengthToNormalizedPosition_Process(pos, lerpTime));
		}

		protected IEnumerator LerpJointLengthToNormalizedPosition_Process(float newPos, float lerpTime)
		{
			float startPos = sj.tolerance;
			// Same mapping as the handle: 0 gives minSpringTolerance, 1 gives maxSpringTolerance.
			float actualPos = minSpringTolerance + ((maxSpringTolerance - minSpringTolerance) * newPos);
			for(float i = 0; i < lerpTime; i += Time.deltaTime)
			{
				sj.tolerance = Mathf.Lerp(startPos, actualPos, i / lerpTime);
				yield return new WaitForEndOfFrame();
			}
			sj.tolerance = actualPos;
			jointCoroutine = null;
		}
		#endregion


		#region Resetting
		[PunRPC]
		protected void ActivatePhysicsLoop(Vector3 loopLocation, Quaternion loopRotation, bool replicate)
		{
			physicsLoop.transform.position = loopLocation;
			physicsLoop.transform.rotation = loopRotation;
			physicsLoop.gameObject.SetActive(true);
			sj.connectedBody = physicsLoop;
			// The anchor differs from the bot's (0, -0.6, 0) because it is measured in the loop's
			// own space.
			sj.connectedAnchor = new Vector3(0.33f, 0, 0);

			if (replicate)
			{
				// replicate is sent as false so a receiving client does not send it on again.
				pView.RPC("ActivatePhysicsLoop", RpcTarget.Others, loopLocation, loopRotation, false);
			}
		}

		public void ResetStart()
		{
			// Guards against a second reset while armed or mid-reset; Reset_Process checks
			// isResetting again for the networked path.
			if(isArmed.GetValue() || isResetting)
			{
				return;
			}
			StartCoroutine(Reset_Process());
		}

		[PunRPC]
		protected void ResetStart_Networked()
		{
			// Starts the same process without the armed check, since the RPC receiver does not
			// look at its local isArmed.
			StartCoroutine(Reset_Process());
		}

		protected IEnumerator Reset_Process()
		{
			if(isResetting)
			{
				yield break;
			}
			isResetting = true;
			currentResetTime = 0;

			intObj.interactable = false;

			LerpHandleToNormalizedPosition(1, timeToReset);
			LerpJointLengthToNormalizedPosition(1, timeToReset);
			creakSound.volume = (0.035f * SettingsManager.Instance.effectsVolume)/100;
			creakSound.Play();

			yield return new WaitForSeconds(timeToReset);

			// Only the master ends the reset, so every client flips to armed together through one
			// RPC, whatever their own timers say.
			if(PhotonNetwork.IsMasterClient)
			{
				pView.RPC("FinishReseting", RpcTarget.All);
			}
		}

		[PunRPC]
		protected void FinishReseting()
		{
			isResetting = false;
			currentResetTime = 0;
			// The second argument differs from the true passed on trigger, since every client runs
			// this RPC itself.
			isArmed.SetValue(true, false);
		
			//Since the master client is the only one who can interact with this, this needs to be handled.
			//Otherwise when the master client changes they won't be able to interact with the trap.
			intObj.interactable = false;
			staticLoop.gameObject.SetActive(true);
			physicsLoop.gameObject.SetActive(false);

			sj.connectedBody = null;
			LerpHandleToNormalizedPosition(1, 0.1f);
			SetDetectionLightActive(true);
			SetLightActive(true);

			//Only required for the master client
			if (caughtBot != null && PhotonNetwork.IsMasterClient)
			{
				caughtBot.SetStopAgentPursueForce(false);
				caughtBot.SetStopFaceTargetForce(false);
			}

			// Cleared on every client, so the cleanup branch in Update does not fire after a
			// reset.
			caughtBot = null;
			botCleanedUp = true;

			// Stops anyone still standing in the trap from setting it off again for half a second
			// after it re-arms.
			suppressTriggers = true;
			Invoke("DisableTriggerSuppression", 0.5f);
			resetSound.volume = (0.1f * SettingsManager.Instance.effectsVolume)/100;
			resetSound.Play();
		}

		protected void SetDetectionLightActive(bool active)
		{
			detectionLight.gameObject.SetActive(active);
		}

		protected void SetLightActive(bool active)
		{
			//Purely visual, doesn't require any serious references
			lightLight.enabled = active;
			if(active)
			{
				lightRend.material = lightOnMat;
			}
			else
			{
				lightRend.material = lightOffMat;
			}
		}

		protected void DisableTriggerSuppression()
		{
			suppressTriggers = false;
		}
		#endregion


		#region Save and Load
		public override void Save(string parentPath)
		{
			// saveString, filled by GenerateSaveFiles, is read back and widened into the trap's own
			// save record, which base.Save then writes.
			SaveManager.Instance.GenerateFilesafeDirectoryName(entityName, parentPath);
			PlaceableObject_Save baseSave = null;
			try
			{
				baseSave = JsonUtility.FromJson<PlaceableObject_Save>(saveString);
			}
			catch (System.ArgumentException)
			{
				Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
				base.Save(parentPath);
				return;
			}
			string cbGUID = string.Empty;
			if (caughtBot != null)
			{
				cbGUID = caughtBot.GUID.ToString();
			}

			PrimitiveNooseTrap_Save returnObject = new PrimitiveNooseTrap_Save(baseSave.entityName, baseSave.objectGUID, baseSave.objectType, baseSave.objectPrefabAssetPath, 
				baseSave.position, baseSave.rotation, baseSave.velocity, baseSave.angularVelocity, baseSave.currentHealth,
				isArmed.GetValue(), cbGUID);
			saveString = JsonUtility.ToJson(returnObject, true);
			base.Save(parentPath);
		}

		public override void Load(string loadedString, string pathToObjectFolder)
		{
			base.Load(loadedString, pathToObjectFolder);

			PrimitiveNooseTrap_Save load = null;
			try
			{
				load = JsonUtility.FromJson<PrimitiveNooseTrap_Save>(loadedString);
			}
			catch (System.ArgumentException)
			{
				Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
				return;
			}

			if (!load.isArmed)
			{

				LerpHandleToNormalizedPosition(0f, 0.1f);
				SetLightActive(false);
				SetDetectionLightActive(false);
				intObj.interactable = true;
				sj.tolerance = minSpringTolerance;
				staticLoop.gameObject.SetActive(false);

				// A held bot is restored only when it exists and the object was not loaded as a
				// creation; otherwise the loop is dropped where the static loop sits.
				if (GUIDManager.Instance.IsGUIDValid(load.trappedBotGUID) && !loadedAsCreation)
				{
					CatchBot(GUIDManager.Instance.GetObject<BotEntity>(new System.Guid(load.trappedBotGUID)));
				}
				else
				{
					ActivatePhysicsLoop(staticLoop.transform.position, staticLoop.transform.rotation, false);
				}
			}
		}
		#endregion
	}
}
