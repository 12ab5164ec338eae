/*
 * A networked rake trap that swings once when tripped and then has to be reset by hand. Tripped
 * broadcasts Swing_Networked, and Swing disarms the trap, opens an impact window of about 0.65 s
 * and then makes it interactable. ResetStart starts a timer that LateUpdate advances on the
 * calling client only, showing HUD progress until it broadcasts FinishResetting_Networked to
 * re-arm; ResetEnd cancels the reset. A joining non-master client pulls isArmed from the master,
 * and Save/Load persist the same flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Game.EntityFramework;
using Game.Utilities;
using Game.Interaction;
using Game.Saving;

using Photon.Pun;
using Photon.Realtime;

using Game.Settings;
using Game.UI;

namespace Game.ObjectScripts
{
	public class PrimitiveRakeTrap : PlaceableObject
	{
		[Header("RakeTrap")]
        [SerializeField] protected HingeJoint joint;
        [SerializeField] protected float resetTime = 3.0f;
		[SerializeField] protected float damage = 60f;

		public float pDamage
		{
			get
			{
				return damage;
			}
		}

        [SerializeField] protected AudioSource whooshAudio;
        [SerializeField] protected AudioSource snapSound;
        [SerializeField] protected AudioSource resetSound;
        [SerializeField] protected RakeTrapImpactDetection impactDetection;
        [SerializeField] protected Transform stick;
        [SerializeField] protected InteractableObject intObj;
        [SerializeField] protected AudioSource strainSound;
        /// <summary>
        /// Cleared at the start of every swing. Set back to true only by FinishResetting_Networked
        /// or by SetObjectData.
        /// </summary>
        protected bool isArmed = true;
        /// <summary>
        /// Only ResetStart sets this, and only on the client that called it. Remote clients run
        /// ResetStart_Networked without it, so only the resetting client advances the timer and the
        /// HUD.
        /// </summary>
        protected bool isResetting = false;
        protected float currentResetTime = 0f;
        /// <summary>
        /// Holds the running LerpJointToAngle so that a later lerp can stop it first.
        /// </summary>
        private Coroutine angleLerpFunction;

		protected override void Start()
		{
			base.Start();
			
			if(!PhotonNetwork.IsMasterClient) //Get the data only after everything has been set up (not in Awake like every other objects))
			{
				pView.RPC("PushObjectData", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
			}
		}
		
		//Send object's data to the specified player (when he just joined for example)
		[PunRPC]
		protected void PushObjectData(int playerID)
		{
			// Resolves the requester's actor number so the reply goes to that player only.
			Photon.Realtime.Player playerObj = PhotonNetwork.CurrentRoom.GetPlayer(playerID);
			
			pView.RPC("SetObjectData", playerObj, isArmed);
		}

		//Set the object's data
		[PunRPC]
		protected void SetObjectData(bool _isArmed)
		{
			isArmed = _isArmed;

			// A disarmed trap gets the same swung spring target of 90 that Swing sets, and becomes
			// interactable so a reset can be started. An armed flag leaves the joint untouched.
			if(!isArmed)
			{
				JointSpring defaultJs = new JointSpring{spring = 1100, damper = 120, targetPosition = 90};
				joint.spring = defaultJs;
				intObj.interactable = true;
			}
		}

        protected virtual void LateUpdate()
        {
            if (isResetting)
            {
                currentResetTime += Time.deltaTime;
                // Clamping makes the equality test below reachable. For example, with resetTime 3,
                // a value of 2.99 plus 0.02 becomes 3.01, which clamps to 3.0 and gives a fill of
                // 1.0.
                currentResetTime = Mathf.Clamp(currentResetTime, 0f, resetTime);
                Singleton<HUDSystem>.Instance.pRadialIndicator.fillAmount = currentResetTime / resetTime;
                Singleton<HUDSystem>.Instance.pRadialIndicator.enabled = true;
                Singleton<HUDSystem>.Instance.pActionText.text = "Resetting...";
                Singleton<HUDSystem>.Instance.pActionText.enabled = true;

                if (currentResetTime == resetTime)
                {
                    FinishReseting();
                }
            }
        }

        public void Tripped()
        {
            // Checked only on the tripping client. Swing checks isArmed again on each client when
            // the RPC arrives.
            if (isArmed)
            {
                pView.RPC("Swing_Networked", RpcTarget.All);
            }
        }

        [PunRPC]
        protected void Swing_Networked()
        {
            StartCoroutine(Swing());
        }

        protected IEnumerator Swing()
        {
            // A trap that is already disarmed ends here, so a second swing does not run.
            if (!isArmed)
            {
                yield break;
            }

            isArmed = false;

            // Reset the detector for this swing so that hits recorded during an earlier swing do
            // not carry over.
            impactDetection.hitLocalPlayer = false;
            impactDetection.hitRobots.Clear();
            impactDetection.impactsEnabled = true;


            // Volume is a base level scaled by effectsVolume as a percentage. For example,
            // effectsVolume 80 gives 0.25 * 80 / 100 = 0.2.
            snapSound.volume = ((0.25f * Singleton<SettingsManager>.Instance.effectsVolume) / 100f);
            snapSound.Play();
            // Moves the stick to z 0.24 while the trap is sprung. FinishResetting_Networked moves
            // it back to 0.34.
            StartCoroutine(MoveStickToPosition(new Vector3(0f, 0.052f, 0.24f)));
            JointSpring js = new JointSpring { spring = 1100, damper = 120, targetPosition = 90 };
            joint.spring = js;
            // The whoosh starts 0.05 s after the snap, with a random pitch between 0.6 and 0.8.
            yield return new WaitForSeconds(0.05f);
            whooshAudio.pitch = UnityEngine.Random.Range(0.6f, 0.8f);
            whooshAudio.volume = ((0.15f * Singleton<SettingsManager>.Instance.effectsVolume) / 100f);
            whooshAudio.Play();

            // Impacts stay enabled for this 0.6 s window. Afterwards the trap becomes interactable
            // so a reset can begin.
            yield return new WaitForSeconds(0.6f);

            impactDetection.impactsEnabled = false;
            intObj.interactable = true;
        }

        /// <summary>
        /// Lerps the local position over a fixed 0.2 s from wherever the stick currently is. The
        /// loop exits before the lerp reaches 1, so the final assignment snaps the stick exactly
        /// onto the target.
        /// </summary>
        protected IEnumerator MoveStickToPosition(Vector3 pos)
        {
            float lerpTime = 0.2f;
            Vector3 startPos = stick.localPosition;

            for (float i = 0f; i < lerpTime; i += Time.deltaTime)
            {
                stick.localPosition = Vector3.Lerp(startPos, pos, i / lerpTime);
                yield return new WaitForEndOfFrame();
            }

            stick.localPosition = pos;
        }

        /// <summary>
        /// The attribute lets this override be invoked by RPC on this component. The body only
        /// delegates to the base.
        /// </summary>
        [PunRPC]
        public override void AddToWeldGroup(int group_ID, bool updateGroup = true, bool replicate = false)
        {
            base.AddToWeldGroup(group_ID, updateGroup, replicate);
        }

        public override void LeaveWeldGroup(bool updateGroup = false)
        {
            base.LeaveWeldGroup(updateGroup);
        }

        /// <summary>
        /// The caller lerps the joint to 0 over resetTime while LateUpdate counts the same time.
        /// Other clients get ResetStart_Networked, which uses a fixed 3 s instead.
        /// </summary>
        public void ResetStart()
        {
            isResetting = true;
            currentResetTime = 0f;
            LerpToAngle(0f, resetTime);
            pView.RPC("ResetStart_Networked", RpcTarget.Others);

            strainSound.volume = ((0.2f * Singleton<SettingsManager>.Instance.effectsVolume) / 100f);
            strainSound.Play();
        }

        [PunRPC]
        protected void ResetStart_Networked()
        {
            LerpToAngle(0f, 3f);
            // On remote clients the trap stops accepting interaction while someone else is
            // resetting it.
            intObj.interactable = false;

            strainSound.volume = ((0.2f * Singleton<SettingsManager>.Instance.effectsVolume) / 100f);
            strainSound.Play();
        }

        /// <summary>
        /// Stopping the previous lerp lets ResetEnd's quick return to 90 override a reset lerp that
        /// is still running.
        /// </summary>
        protected void LerpToAngle(float angle, float lerpTime)
        {
            if (angleLerpFunction != null)
            {
                StopCoroutine(angleLerpFunction);
            }

            angleLerpFunction = StartCoroutine(LerpJointToAngle(angle, lerpTime));
        }

        protected IEnumerator LerpJointToAngle(float angle, float lerpTime)
        {
            // Starts from the current spring target. If a reset is cancelled at 45, for example,
            // ResetEnd lerps from 45 back to 90 over 0.1 s.
            float startAngle = joint.spring.targetPosition;
            JointSpring js = new JointSpring{spring = 1100, damper = 120, targetPosition = startAngle};
            joint.spring = js;

            for (float i = 0f; i < lerpTime; i += Time.deltaTime)
            {
                js.targetPosition = Mathf.Lerp(startAngle, angle, i / lerpTime);
                joint.spring = js;
                yield return new WaitForEndOfFrame();
            }

            js.targetPosition = angle;
            joint.spring = js;
            // Clearing the handle lets LerpToAngle skip StopCoroutine once the lerp has finished.
            angleLerpFunction = null;

        }

        public void ResetEnd()
        {
            // Only the client that started the reset has isResetting set, so only that client can
            // cancel it.
            if (!isResetting)
            {
                return;
            }

            pView.RPC("ResetEnd_Networked", RpcTarget.All);
        }

        [PunRPC]
        protected void ResetEnd_Networked()
        {
            intObj.interactable = true;
            isResetting = false;
            strainSound.Stop();
            // Swings the arm back to the sprung angle of 90 within 0.1 s. isArmed stays false.
            LerpToAngle(90f, 0.1f);
        }

        protected void FinishReseting()
        {
            // Called from LateUpdate of the resetting client once the timer reaches resetTime.
            pView.RPC("FinishResetting_Networked", RpcTarget.All);
        }

        [PunRPC]
        protected void FinishResetting_Networked()
        {
            isResetting = false;
            isArmed = true;
            currentResetTime = 0f;
            // An armed trap cannot be interacted with. Swing or a disarmed state is what
            // re-enables interaction.
            intObj.interactable = false;

            resetSound.volume = ((0.2f * Singleton<SettingsManager>.Instance.effectsVolume) / 100f);
            resetSound.Play();

            // Sets the armed target angle of 0 directly instead of lerping to it.
            JointSpring js = new JointSpring { spring = 1100, damper = 120, targetPosition = 0f };
            joint.spring = js;

            StartCoroutine(MoveStickToPosition(new Vector3(0f, 0.052f, 0.34f)));
        }

		public override void Save(string parentPath)
		{
			// The folder name is the entity name plus the first six characters of the GUID, made
			// filesafe by SaveManager.
			string directoryName = Singleton<SaveManager>.Instance.GenerateFilesafeDirectoryName(entityName+" "+GUID.ToString().Substring(0,6), parentPath);
			string finalObjectPath = System.IO.Path.Combine(System.IO.Path.Combine(parentPath, directoryName), "objectdata"+Singleton<SaveManager>.Instance.pSaveFileExtension);

			PlaceableObject_Save baseSave = null;
			try
			{
				// saveString is filled in by GenerateSaveFiles and then replaced with the extended
				// record that adds isArmed, which base.Save below writes.
				baseSave = JsonUtility.FromJson<PlaceableObject_Save>(saveString);
			}
			catch(System.ArgumentException)
			{
				// On failure the base Save writes saveString unchanged, so isArmed is not
				// recorded.
				Debug.LogWarning("PlaceableObject Load: Save file invalid. Object won't be loaded");
				base.Save(parentPath);
				return;
			}
			// Copies every base field and appends isArmed.
			PrimitiveRakeTrap_Save save = new PrimitiveRakeTrap_Save(baseSave.entityName, baseSave.objectGUID, baseSave.objectType, baseSave.objectPrefabAssetPath, baseSave.position, baseSave.rotation, baseSave.velocity, baseSave.angularVelocity, baseSave.currentHealth, this.isArmed);

			saveString = JsonUtility.ToJson(save, true);
			base.Save(parentPath);
		}

		public override void Load(string loadedString, string pathToObjectFolder)
		{
			// The base Load restores the shared fields first. The trap-specific flag is read from
			// the same string afterwards.
			base.Load(loadedString, pathToObjectFolder);

			PrimitiveRakeTrap_Save primitiveRakeTrapSave = null;
			try
			{
				primitiveRakeTrapSave = JsonUtility.FromJson<PrimitiveRakeTrap_Save>(loadedString);
			}
			catch(System.ArgumentException)
			{
				Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
			}

			if(primitiveRakeTrapSave == null)
			{
				Debug.LogWarning("Campfire load failed");
				return;
			}

			// Only the disarmed case is applied, using the same joint and interaction state as
			// SetObjectData. A saved armed flag leaves the trap as it is.
			if(!primitiveRakeTrapSave.isArmed)
			{
				isArmed = false;
				JointSpring js = new JointSpring { spring = 1100, damper = 120, targetPosition = 90 };
				joint.spring = js;
				intObj.interactable = true;
			}
		}
	}
}
