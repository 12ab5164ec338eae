/*
 * Runs a networked crusher trap that stays armed until a bot or the local player enters its
 * trigger. It then sends an RPC to all clients, and each client drops the frame, opens a short
 * kill window and plays the effects. Resetting is a hold: ResetStart runs a timer in LateUpdate
 * and mirrors the raise animation to other clients. ResetEnd aborts the hold, and reaching
 * timeToReset re-arms the trap on every client through FinishReseting. Save and Load keep the
 * armed state in the object's JSON record.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using Photon.Pun;

using Game.EntityFramework;
using Game.Networking;
using Game.BotFramework;
using Game.Interaction;
using Game.UI;
using Game.Player;
using Game.Saving;
using Game.Utilities;

namespace Game.ObjectScripts {
    public class BasicCrusher : PlaceableObject {
        [Header("References")]
        [SerializeField] protected Transform frame;
        /// <summary>
        /// All four ropes always share one z scale, and rope1's z scale is read back as the frame's
        /// current normalized position.
        /// </summary>
        [SerializeField] protected Transform rope1, rope2, rope3, rope4;
        [SerializeField] protected InteractableObject_SeveralOutlines intObj;
        [SerializeField] protected Transform stick1, stick2, stick3, stick4;
        [SerializeField] protected ParticleSystem dustEffects;
        
        [Header("Settings")]
        [SerializeField] protected float frameMaxLim;
        [SerializeField] protected float frameMinLim;
        /// <summary>
        /// Rope z scale runs the other way from the frame: position 1 gives ropeMinScale and
        /// position 0 gives ropeMaxScale, so the two limits must differ for the read-back to work.
        /// </summary>
        [SerializeField] protected float ropeMinScale;
        [SerializeField] protected float ropeMaxScale;
        /// <summary>
        /// Used both as the hold time the player needs and as the duration of the raise animation.
        /// </summary>
        [SerializeField] protected float timeToReset = 1.5f;
        /// <summary>
        /// The drop duration; Trigger_Process splits it into half, quarter and quarter steps for
        /// the kill window and the thud.
        /// </summary>
        [SerializeField] protected float trapFallTime = 0.35f;

        [Header("Audio")]
        [SerializeField] protected AudioSource triggerSound;
        [SerializeField] protected AudioSource whooshSound;
        [SerializeField] protected AudioSource thudSound;
        [SerializeField] protected AudioSource resetSound;
        [SerializeField] protected AudioSource creakSound;

        /// <summary>
        /// Cleared when the trap fires; set again only by the two reset-finish methods or by Load.
        /// </summary>
        protected bool isArmed = true;
        /// <summary>
        /// Only true on the client that called ResetStart; other clients play the raise animation
        /// without running a timer.
        /// </summary>
        protected bool isReseting = false;
        protected float currentResetTime = 0f;
        Coroutine lerpFunction;

        protected bool killZoneActive = false;
        /// <summary>
        /// Allows at most one player hit per drop; it is cleared when the kill window opens.
        /// </summary>
        protected bool damagedLocalPlayer = false;

        protected override void Start() {
            base.Start();
        }

        protected virtual void LateUpdate() {
            if (isReseting) {
                currentResetTime += Time.deltaTime;
                // The clamp makes currentResetTime land exactly on timeToReset, so the equality
                // test below can fire, for example after about 75 frames of 0.02 s when
                // timeToReset is 1.5.
                currentResetTime = Mathf.Clamp(currentResetTime, 0f, timeToReset);
                
                // The radial indicator shows hold progress, so half of timeToReset gives a fill of
                // 0.5.
                Singleton<HUDSystem>.Instance.pRadialIndicator.fillAmount = currentResetTime / timeToReset;
                Singleton<HUDSystem>.Instance.pRadialIndicator.enabled = true;

                if (currentResetTime == timeToReset) {
                    FinishReseting(true);
                }
            }
        }

        public virtual void TriggerEnter (Collider other) {
            if (!isArmed) { return; }
            // Trigger colliders are ignored unless they belong to a networked player.
            if (other.isTrigger && !other.GetComponentInParent<NetworkedPlayer>()) { return; }
            if (!this.enabled) { return; }

            if (other.gameObject.GetComponentInParent<BotEntity>()) {
                // Only the master client reports bots, so one bot entry sends one RPC rather than
                // one per client.
                if (PhotonNetwork.IsMasterClient) {
                    pView.RPC("Trigger_Networked", RpcTarget.All);
                }
            }
            if (other.gameObject.GetComponentInParent<NetworkedPlayer>()) {
                // A player entry is reported only by that player's own client.
                if (NetworkedPlayer.LocalPlayerInstance == other.gameObject.GetComponentInParent<NetworkedPlayer>().gameObject) {
                    pView.RPC("Trigger_Networked", RpcTarget.All);
                }
            }
        }

        [PunRPC]
        protected virtual void Trigger_Networked() {
            StartCoroutine(Trigger_Process());
        }

        protected IEnumerator Trigger_Process() {
            // Trigger_Process runs on every client, and this guard drops a second trigger RPC that
            // arrives after the trap has fired.
            if (!isArmed) { yield break; }

            // Volume scales with the effects setting as a percentage: an effectsVolume of 80 gives
            // 0.15 × 0.8 = 0.12.
            triggerSound.volume = 0.15f * Singleton<Settings.SettingsManager>.Instance.effectsVolume / 100;
            triggerSound.Play();
            whooshSound.volume = 0.2f * Singleton<Settings.SettingsManager>.Instance.effectsVolume / 100;
            whooshSound.Play();

            isArmed = false;

            // The sticks drop to the fired height, and FinishReseting later raises them back to
            // the armed height.
            StartCoroutine(MoveSticksToPosition(-1.7f));

            LerpFrameToNormalizedPosition(0f, trapFallTime);

            // With trapFallTime 0.35, the kill window opens at 0.175 s, the thud plays at 0.2625 s
            // and the window closes at 0.35 s, when the frame lerp ends.
            yield return new WaitForSeconds(trapFallTime / 2);
            damagedLocalPlayer = false;
            killZoneActive = true;

            yield return new WaitForSeconds(trapFallTime / 4);
            dustEffects.Play();
            thudSound.volume = 0.3f * Singleton<Settings.SettingsManager>.Instance.effectsVolume / 100;
            thudSound.Play();

            yield return new WaitForSeconds(trapFallTime / 4);
            killZoneActive = false;
            // The trap becomes interactable only after the drop, so a reset cannot start mid-fall.
            intObj.interactable = true;
        }

        /// <summary>
        /// Runs on every client while the kill window is open. Bots are damaged only on the master
        /// client, and the first player collider with PlayerHealth that is outside a vehicle takes
        /// damage once per drop.
        /// </summary>
        public virtual void KillTriggerEnter (Collider other) {
            if (!killZoneActive) { return; }
            if (!this.enabled) { return; }

            if (other.gameObject.GetComponentInParent<BotEntity>()) {
                if (PhotonNetwork.IsMasterClient) {
                    BotEntity bot = other.gameObject.GetComponentInParent<BotEntity>();
                    // Aggression is raised before the damage is applied.
                    bot.ChangeAggression(100f, false, 1f);
                    bot.Damage(250f * Singleton<GameManager>.Instance.defenseDamageAgainstRobots_Multiplier, null);
                }
            }
            if (other.gameObject.GetComponentInParent<PlayerHealth>()) {
                if (!damagedLocalPlayer) {
                    if (!other.gameObject.GetComponentInParent<PlayerControl>().isInVehicle) {
                        damagedLocalPlayer = true;
                        NetworkedPlayer netPlayer = other.gameObject.GetComponentInParent<NetworkedPlayer>();
                        netPlayer.FlashDamageOverlay();
                        netPlayer.FlinchCamera();
                        netPlayer.ChangeHealth(-200f * Singleton<GameManager>.Instance.defenseDamageAgainstPlayer_Multiplier);
                        // The push only happens if the player survived the hit.
                        if (!netPlayer.isDead) {
                            PushLocalPlayer();
                        }
                    }
                }
            }
        }

        protected void PushLocalPlayer() {
            // Moves the PlayerMovement instance 2 units along the crusher's up axis, not the
            // NetworkedPlayer that was hit.
            Singleton<PlayerMovement>.Instance.transform.position += transform.up * 2f;
        }

        /// <summary>
        /// Keeps a single frame lerp running by stopping any earlier one first, so a reset or an
        /// abort can take over from a drop or raise in progress.
        /// </summary>
        protected void LerpFrameToNormalizedPosition(float endPos, float lerpTime) {
            if (lerpFunction != null) {
                StopCoroutine(lerpFunction);
                lerpFunction = null;
            }
            lerpFunction = StartCoroutine(LerpFrameToNormalizedPosition_Process(endPos, lerpTime));
        }

        protected IEnumerator LerpFrameToNormalizedPosition_Process(float endPos, float lerpTime) {
            // The start position comes from the rope scale rather than a stored value. For
            // example, with min 0.2, max 1.0 and a z scale of 0.6, startPos is 1 − 0.4 / 0.8 =
            // 0.5.
            float startPos = 1f - (rope1.localScale.z - ropeMinScale) / (ropeMaxScale - ropeMinScale);

            for (float i = 0f; i < lerpTime; i += Time.deltaTime) {
                SetFramePosNormalized(Mathf.Lerp(startPos, endPos, i / lerpTime));
                yield return new WaitForEndOfFrame();
            }
            // The loop stops before t reaches 1, so this final set snaps the frame exactly to
            // endPos.
            SetFramePosNormalized(endPos);
            lerpFunction = null;
        }

        protected void SetFramePosNormalized(float pos) {
            frame.localPosition = new Vector3(frame.localPosition.x, Mathf.Lerp(frameMinLim, frameMaxLim, pos), frame.localPosition.z);
            Vector3 ropeScale = new Vector3(1f, 1f, Mathf.Lerp(ropeMaxScale, ropeMinScale, pos));
            rope1.localScale = ropeScale;
            rope2.localScale = ropeScale;
            rope3.localScale = ropeScale;
            rope4.localScale = ropeScale;
        }

        /// <summary>
        /// Starts the hold on this client only; other clients get just the animation and sound
        /// through the RPC.
        /// </summary>
        public void ResetStart() {
            if (isArmed) { return; } // If already armed, don't need to reset.

            isReseting = true;
            currentResetTime = 0f;
            LerpFrameToNormalizedPosition(1f, timeToReset);
            creakSound.volume = 0.15f * Singleton<Settings.SettingsManager>.Instance.effectsVolume / 100;
            creakSound.Play();
            pView.RPC("ResetStart_Networked", RpcTarget.Others);
        }

        [PunRPC]
        protected void ResetStart_Networked() {
            LerpFrameToNormalizedPosition(1f, timeToReset);
            creakSound.volume = 0.15f * Singleton<Settings.SettingsManager>.Instance.effectsVolume / 100;
            creakSound.Play();
            // Remote clients turn interaction off so no one else can start a reset during this
            // hold.
            intObj.interactable = false;
        }

        /// <summary>
        /// Aborting the hold lowers the frame again over trapFallTime. The kill zone stays off, so
        /// no damage is dealt, and once FinishReseting has set isArmed this returns early.
        /// </summary>
        public void ResetEnd() {
            if (isArmed) { return; } // If already armed, don't need to reset.

            isReseting = false;
            currentResetTime = 0f;
            LerpFrameToNormalizedPosition(0f, trapFallTime);
            creakSound.Stop();
            pView.RPC("ResetEnd_Networked", RpcTarget.Others);
        }

        [PunRPC]
        protected void ResetEnd_Networked() {
            // This checks the remote client's own isArmed, which FinishResetting_Networked sets.
            if (isArmed) { return; } // If already armed, don't need to reset.
            LerpFrameToNormalizedPosition(0f, trapFallTime);
            creakSound.Stop();
            intObj.interactable = true;
        }

        /// <summary>
        /// LateUpdate passes true so that the client holding the reset spreads the re-arm to the
        /// others.
        /// </summary>
        protected void FinishReseting(bool replicate) {
            isReseting = false;
            currentResetTime = 0f;
            isArmed = true;
            intObj.interactable = false;
            // Returns the sticks from the fired height to the armed height.
            StartCoroutine(MoveSticksToPosition(-1.480543f));
            resetSound.volume = 0.15f * Singleton<Settings.SettingsManager>.Instance.effectsVolume / 100;
            resetSound.Play();
            if (replicate) {
                pView.RPC("FinishResetting_Networked", RpcTarget.Others);
            }
        }

        [PunRPC]
        protected void FinishResetting_Networked() {
            isReseting = false;
            currentResetTime = 0f;
            isArmed = true;
            intObj.interactable = false;
            resetSound.volume = 0.15f * Singleton<Settings.SettingsManager>.Instance.effectsVolume / 100;
            resetSound.Play();
            StartCoroutine(MoveSticksToPosition(-1.480543f));
        }

        protected IEnumerator MoveSticksToPosition(float verticalOffset) {
            float lerpTime = 0.2f;
            // Every stick starts from stick1's height and moves over a fixed 0.2 s.
            float startHeight = stick1.transform.localPosition.y;

            for (float i = 0f; i < lerpTime; i += Time.deltaTime) {
                stick1.localPosition = new Vector3(stick1.transform.localPosition.x, Mathf.Lerp(startHeight, verticalOffset, i / lerpTime), stick1.transform.localPosition.z);
                stick2.localPosition = new Vector3(stick2.transform.localPosition.x, Mathf.Lerp(startHeight, verticalOffset, i / lerpTime), stick2.transform.localPosition.z);
                stick3.localPosition = new Vector3(stick3.transform.localPosition.x, Mathf.Lerp(startHeight, verticalOffset, i / lerpTime), stick3.transform.localPosition.z);
                stick4.localPosition = new Vector3(stick4.transform.localPosition.x, Mathf.Lerp(startHeight, verticalOffset, i / lerpTime), stick4.transform.localPosition.z);
                yield return new WaitForEndOfFrame();
            }
            // The final assignment places each stick exactly at the target after the timed loop.
            stick1.localPosition = new Vector3(stick1.transform.localPosition.x, verticalOffset, stick1.transform.localPosition.z);
            stick2.localPosition = new Vector3(stick2.transform.localPosition.x, verticalOffset, stick2.transform.localPosition.z);
            stick3.localPosition = new Vector3(stick3.transform.localPosition.x, verticalOffset, stick3.transform.localPosition.z);
            stick4.localPosition = new Vector3(stick4.transform.localPosition.x, verticalOffset, stick4.transform.localPosition.z);
        }
        

        #region Saving and Loading.
        /// <summary>
        /// saveString, filled by GenerateSaveFiles, is read back here and overwritten with the
        /// extended record, so base.Save must come after this step to write it.
        /// </summary>
        public override void Save(string parentPath) {
            // Create a GUID folder
            Singleton<SaveManager>.Instance.GenerateFilesafeDirectoryName(entityName, parentPath);

            // Load the save string into a PlaceableObject_Save variable. Used to save basic info about the object
            PlaceableObject_Save dataToSave = null;
            // If saveString cannot be parsed, the base save writes the existing string unchanged
            // and the armed state is not added.
            try {
                dataToSave = JsonUtility.FromJson<PlaceableObject_Save>(saveString);
            } catch (System.ArgumentException) {
                Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
                base.Save(parentPath);
                return;
            }

            // Create the variable we're going to save this object instance from, and populate it with a data from 'dataToSave' plus child-specific data
            BasicCrusher_Save entityData = new BasicCrusher_Save(dataToSave.entityName, dataToSave.objectGUID, dataToSave.objectType, dataToSave.objectPrefabAssetPath,
                                                                        dataToSave.position, dataToSave.rotation, dataToSave.velocity, dataToSave.angularVelocity, dataToSave.currentHealth, isArmed);

            // Save the information to the saveString variable
            saveString = JsonUtility.ToJson(entityData, true);
            // Called last so that the base save writes the extended saveString.
            base.Save(parentPath);
        }

        public override void Load(string loadedString, string pathToObjectFolder) {
            // The base loads first, and then the same string is parsed again for the crusher's own
            // field.
            base.Load(loadedString, pathToObjectFolder);   

            // Load the save string into a BasicCrusher_Save variable
            BasicCrusher_Save dataToLoad = null;
            try {
                dataToLoad = JsonUtility.FromJson<BasicCrusher_Save>(loadedString);
            } catch (System.ArgumentException) {
                Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
                return;
            }

            isArmed = dataToLoad.isArmed;
            // An unarmed trap is put straight into the dropped pose with the sticks lowered and
            // interaction enabled, so a player can reset it; an armed trap keeps its current pose.
            if (!isArmed) {
                Debug.Log("Not armed");
                SetFramePosNormalized(0f);
                StartCoroutine(MoveSticksToPosition(-1.7f));
                intObj.interactable = true;
            }
        }
        #endregion
    }
}
