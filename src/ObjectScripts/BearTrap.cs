/*
 * Runs a placeable bear trap that snaps shut on whatever is first found near its check point,
 * damages it and holds it until it dies, moves away or the trap is re-armed. An entry into the
 * trigger collider starts the Trigger coroutine, which repeats itself on other clients through the
 * Trigger_Wrapper RPC. A player's held interaction (ResetStart and ResetEnd) or the programmable
 * Reset function (FullReset) starts a timed re-arm, and LateUpdate completes it through
 * FinishReseting. isArmed, isReseting, autoResetting and the latched player or bot are state
 * shared by all these paths. Save records the armed state, the trapped bot's GUID and a
 * trapped-player flag, and Load restores the trapped bot.
 */
using Game.BotFramework;
using Game.Effects;
using Game.EntityFramework;
using Game.Interaction;
using Game.Networking;
using Game.Player;
using Game.Programming;
using Game.Saving;
using Game.Settings;
using Game.UI;
using Game.Utilities;
using Game.Audio;
using Game.GUIDSystem;
using Photon.Pun;
using System.Collections;
using UnityEngine;

namespace Game.ObjectScripts
{
    public class BearTrap : PlaceableObject
    {
        [Header("References")]
        [SerializeField] protected Animation anim;
        [SerializeField] protected Light armedLight;
        [SerializeField] protected Transform checkPoint;
        [SerializeField] protected InteractableObject intObj;
        [SerializeField] protected GameObject trigger;
        [SerializeField] protected AudioSource resetSound;
        [SerializeField] protected AudioSource clickSound;
        [SerializeField] protected AudioSource triggerSound;
        [SerializeField] protected AudioClip metalImpactSound;
        /// <summary>
        /// Layers tested by the overlap sphere at checkPoint after the jaws close; only the first
        /// collider returned decides who is hit.
        /// </summary>
        [SerializeField] protected LayerMask checkMask;

        /// <summary>
        /// Programmable variable for whether the trap is set; TriggerEnter, Trigger and
        /// ManuallyTrigger return early while it is false, and ResetStart and ResetEnd return early
        /// while it is true.
        /// </summary>
        public MVariable_Conditional isArmed;

        private Reset resetTrap;
        private TriggerEvent onTriggered;

        [Header("Settings")]
        [SerializeField] protected float damage = 25;
        [SerializeField] protected float checkRadius = 0.2f;
        [SerializeField] protected float timeToReset = 1.5f;

        /// <summary>
        /// True while the jaws are being opened; LateUpdate advances currentResetTime only while it
        /// is set, and the Reset function refuses to start another reset during it.
        /// </summary>
        public bool isReseting;

        /// <summary>
        /// Seconds spent resetting, clamped to timeToReset so that the equality test in LateUpdate
        /// can become true.
        /// </summary>
        protected float currentResetTime;

        /// <summary>
        /// Set by FullReset for a reset started by the Reset function: it hides the HUD ring, makes
        /// ResetEnd ignore a released hold, and finishes without the FinishResetting_Networked RPC.
        /// </summary>
        protected bool autoResetting;

        /// <summary>
        /// Raised for 0.1 s after re-arming so TriggerEnter ignores colliders reported while the
        /// trigger object is being switched back on.
        /// </summary>
        protected bool suppressTriggerEvents;

        /// <summary>
        /// Player held by the jaws, stored on every client through LatchPlayer_Networked; only the
        /// client that controls that player releases it in LateUpdate.
        /// </summary>
        protected NetworkedPlayer latchedPlayer;

        protected BotEntity latchedBot;
        /// <summary>
        /// Joint added to this object that locks the bot's rigidbody in place; it is destroyed
        /// whenever latchedBot is cleared.
        /// </summary>
        protected ConfigurableJoint botJoint;

        /// <summary>
        /// Registers the armed variable, the Reset function and the On triggered event with the
        /// programming system.
        /// </summary>
        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            isArmed = new MVariable_Conditional();
            isArmed.SetupVariable("Is armed?", "Is the bear trap currently armed?", this, true, false, true);

            resetTrap = new Reset();
            resetTrap.SetupFunction("Reset bear trap", "Resets the bear trap, releasing any trapped entity.", this);

            onTriggered = new TriggerEvent();
            onTriggered.SetupEvent("On triggered", "This executes when an entity triggers the bear trap.", this);
        }

        /// <summary>
        /// When the received data says the trap is disarmed, the trigger and light go off and the
        /// close clip plays from its start at speed 100, which snaps the jaws shut almost at once;
        /// the trap becomes interactable so a player can reset it.
        /// </summary>
        protected override void ObjectDataReceived()
        {
            base.ObjectDataReceived();
            if (!isArmed.GetValue())
            {
                trigger.SetActive(false);
                armedLight.enabled = false;
                anim["beartrap_close"].speed = 100;
                anim["beartrap_close"].normalizedTime = 0;
                anim.Play("beartrap_close");
                intObj.interactable = true;
            }
        }

        protected override void Start()
        {
            base.Start();

            // Load can set latchedBot from a saved GUID without building the joint, so LatchBot
            // builds it here when latchedBot is already set.
            if(latchedBot != null)
            {
                LatchBot(latchedBot);
            }
            // Same disarmed setup as ObjectDataReceived, for a trap whose isArmed is already false
            // when Start runs.
            if(!isArmed.GetValue())
            {
                trigger.SetActive(false);
                armedLight.enabled = false;
                anim["beartrap_close"].speed = 100;
                anim["beartrap_close"].normalizedTime = 0;
                anim.Play("beartrap_close");
                intObj.interactable = true;
            }
        }

        [PunRPC]
        public override void DestroyObject(bool replicate = true)
        {
            if(latchedPlayer != null)
            {
                latchedPlayer.SetMovementConstricted(false);
                latchedPlayer = null;
            }

            if(latchedBot != null)
            {
                Destroy(botJoint);
                botJoint = null;

                latchedBot.SetStopAgentPursueForce(false);
                latchedBot = null;
            }

            base.DestroyObject(replicate);
        }

        /// <summary>
        /// Advances a running reset, releases latched targets that died or moved more than 2 units
        /// away, and sizes the Reset function's light from the reset progress.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (isReseting)
            {
                currentResetTime += Time.deltaTime;
                // With timeToReset 1.5, a frame that would reach 1.52 stores exactly 1.5, so the
                // equality check below fires.
                currentResetTime = Mathf.Clamp(currentResetTime, 0, timeToReset);

                // The HUD ring shows only for a held reset; at 0.75 s of 1.5 s it is half full.
                if (!autoResetting)
                {
                    Singleton<HUDSystem>.Instance.pRadialIndicator.fillAmount = currentResetTime / timeToReset;
                    Singleton<HUDSystem>.Instance.pRadialIndicator.enabled = true;
                }

                if (currentResetTime == timeToReset)
                {
                    // A function-driven reset finishes without the RPC, while a held reset tells
                    // other clients to re-arm as well.
                    if (autoResetting)
                    {
                        FinishReseting(false);
                    }
                    else
                    {
                        FinishReseting(true);
                    }
                }
            }

            // Only the client controlling the trapped player checks for release; on other clients
            // latchedPlayer is cleared only by re-arming or destroying the trap.
            if(latchedPlayer != null && NetworkedPlayer.LocalPlayerInstance == latchedPlayer.gameObject)
            {
                if(latchedPlayer.isDead)
                {
                    latchedPlayer.SetMovementConstricted(false);
                    latchedPlayer = null;
                    return;
                }

                // Moving more than 2 units away frees the player, except while SaveManager reports
                // that a load is in progress.
                if(Vector3.Distance(transform.position, latchedPlayer.transform.position) > 2 && !Singleton<SaveManager>.Instance.isLoading)
                {
                    latchedPlayer.SetMovementConstricted(false);
                    latchedPlayer = null;
                    return;
                }
            }

            if (latchedBot != null)
            {
                // A dead bot only loses the joint; a bot that got more than 2 units away also gets
                // its pursue force back.
                if(latchedBot.isDead)
                {
                    Destroy(botJoint);
                    botJoint = null;

                    latchedBot = null;
                    return;
                }

                if(Vector3.Distance(transform.position, latchedBot.transform.position) > 2)
                {
                    Destroy(botJoint);
                    botJoint = null;

                    latchedBot.SetStopAgentPursueForce(false);
                    latchedBot = null;
                    return;
                }
            }
            // Removes a joint whose bot reference is gone, so the trap never keeps a rigidbody
            // link without a bot.
            if(latchedBot == null && botJoint != null)
            {
                Destroy(botJoint);
                botJoint = null;
            }

            // The light grows with progress, for example 0.5 at half the reset time, and goes off
            // when no reset is running.
            if(isReseting)
            {
                resetTrap.lightSize = currentResetTime / timeToReset;
                resetTrap.SetLightOn(true);
            }
            else
            {
                resetTrap.SetLightOn(false);
            }
        }

        /// <summary>
        /// Trigger colliders are ignored unless they belong to a player. The master client springs
        /// the trap for bots, and each client springs it only for its own local player, passing
        /// replicate true so that the other clients follow by RPC.
        /// </summary>
        public virtual void TriggerEnter(Collider other)
        {
            if (other.isTrigger)
            {
                NetworkedPlayer networkedPlayer = other.GetComponentInParent<NetworkedPlayer>();
                if (!networkedPlayer)
                {
                    return;
                }
            }

            if (!enabled)
            {
                return;
            }

            if(isArmed != null)
            {
                if (!isArmed.GetValue())
                {
                    return;
                }
            }

            if(other.gameObject.GetComponentInParent<BotEntity>() != null && PhotonNetwork.IsMasterClient)
            {
                if (suppressTriggerEvents)
                {
                    return;
                }

                StartCoroutine(Trigger(true));
            }
            // Comparing with the local player instance means the trap is sprung once, by the
            // client that controls the player, and not by every client that sees that player
            // enter.
            if(other.gameObject.GetComponentInParent<NetworkedPlayer>() != null && NetworkedPlayer.LocalPlayerInstance == other.gameObject.GetComponentInParent<NetworkedPlayer>().gameObject)
            {
                if (suppressTriggerEvents)
                {
                    return;
                }

                StartCoroutine(Trigger(true));
            }
        }

        /// <summary>
        /// Springs an armed trap with replicate false, so no Trigger_Wrapper RPC is sent and the
        /// armed value and event are not replicated from here.
        /// </summary>
        protected void ManuallyTrigger()
        {
            if (!isArmed.GetValue())
            {
                return;
            }

            StartCoroutine(Trigger(false));
        }

        /// <summary>
        /// Starts an automatic reset for the Reset function. Unlike ResetStart it does not check
        /// isArmed or send an RPC, and LateUpdate finishes it after timeToReset; the close clip
        /// plays backwards from its end to open the jaws.
        /// </summary>
        public void FullReset()
        {
            autoResetting = true;
            isReseting = true;
            currentResetTime = 0;

            anim["beartrap_close"].speed = -1f;
            anim["beartrap_close"].normalizedTime = 1;
            anim.Play("beartrap_close");

            // With effectsVolume at 80, the reset sound plays at 0.03 × 0.8 = 0.024.
            resetSound.volume = 0.03f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
            resetSound.Play();

            intObj.interactable = false;
        }

        [PunRPC]
        protected void Trigger_Wrapper()
        {
            StartCoroutine(Trigger(false));
        }

        /// <summary>
        /// Closes the jaws, then after 0.06 s checks a sphere at checkPoint and applies the hit to
        /// whatever owns the first collider found.
        /// </summary>
        protected IEnumerator Trigger(bool replicate)
        {
            if (isArmed == null)
            {
                yield break;
            }
            if (!isArmed.GetValue())
            {
                Debug.LogWarning("Not armed!");
                yield break;
            }

            if (replicate)
            {
                pView.RPC("Trigger_Wrapper", RpcTarget.Others, null);
            }

            // Disarming before the wait means that a second entry during the 0.06 s returns at the
            // armed check.
            isArmed.SetValue(false, replicate);
            trigger.SetActive(false);
            armedLight.enabled = false;

            anim["beartrap_close"].speed = 15;
            anim["beartrap_close"].normalizedTime = 0;
            anim.Play("beartrap_close");

            triggerSound.volume = 0.1f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
            triggerSound.Play();

            yield return new WaitForSeconds(0.06f);

            // Only hitObjects[0] is used, so when a bot and a player are both inside the sphere,
            // the order returned by Physics decides who is caught.
            Collider[] hitObjects = Physics.OverlapSphere(checkPoint.position, checkRadius, checkMask);

            if(hitObjects.Length != 0)
            {
                // Bot hits apply only on the master client and only to bots with
                // pAffectedByBearTrap; for example, damage 25 with a robot multiplier of 2 deals
                // 50.
                if(hitObjects[0].gameObject.GetComponentInParent<BotEntity>() && PhotonNetwork.IsMasterClient)
                {
                    if(hitObjects[0].gameObject.GetComponentInParent<BotEntity>().pAffectedByBearTrap)
                    {
                        CreateSparks();
                        BotEntity botEntity = hitObjects[0].gameObject.GetComponentInParent<BotEntity>();
                        botEntity.Damage(damage * Singleton<GameManager>.Instance.defenseDamageAgainstRobots_Multiplier, null);
                        botEntity.ChangeAggression(20, true, 1);
                        LatchBot(botEntity);
                    }
                }
                else if(hitObjects[0].gameObject.GetComponentInParent<PlayerHealth>())
                {
                    // Any client running Trigger that finds a PlayerHealth first flashes its HUD,
                    // lowers that player's health by the scaled damage, flinches the camera and
                    // latches the player.
                    PlayerHealth playerHealth = hitObjects[0].gameObject.GetComponentInParent<PlayerHealth>();
                    Singleton<HUDSystem>.Instance.FlashDamageOverlay();
                    playerHealth.ChangeHealth(-damage * Singleton<GameManager>.Instance.defenseDamageAgainstPlayer_Multiplier);
                    playerHealth.gameObject.GetComponent<NetworkedPlayer>().FlinchCamera();
                    LatchPlayer(playerHealth.gameObject.GetComponent<NetworkedPlayer>());
                }
            }
            else
            {
                // A miss makes sparks only on the client that sprang the trap, so the impact
                // sound, which CreateSparks sends to all clients, is sent once.
                if(replicate)
                {
                    CreateSparks();
                }
            }

            // The event and the interactable flag follow every completed snap, hit or miss, so
            // that a player can then start resetting.
            onTriggered.InvokeEvent(replicate);

            intObj.interactable = true;
        }

        /// <summary>
        /// Plays the metal impact sound at the trap for all clients with a pitch between 0.9 and
        /// 1.1, and spawns sparks 0.3 units along the trap's up axis.
        /// </summary>
        protected void CreateSparks()
        {
            Singleton<AudioManager>.Instance.PlayEffectSound(transform.position, metalImpactSound.name, 0.05f, Random.Range(0.9f, 1.1f), 50, 50, RpcTarget.All);
            Singleton<EffectsManager>.Instance.CreateSparks(transform.position + (transform.up * 0.3f), transform.up, 0.75f);
        }

        /// <summary>
        /// Begins a player's held reset of a sprung trap: the jaws open as the close clip plays
        /// backwards, the sound starts, and other clients are told to do the same. LateUpdate
        /// finishes the reset once it has been held for timeToReset.
        /// </summary>
        public void ResetStart()
        {
            if(isArmed.GetValue())
            {
                return;
            }

            isReseting = true;
            currentResetTime = 0;

            anim["beartrap_close"].speed = -1f;
            anim["beartrap_close"].normalizedTime = 1;
            anim.Play("beartrap_close");

            resetSound.volume = 0.03f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
            resetSound.Play();

            pView.RPC("ResetStart_Networked", RpcTarget.Others, null);
        }

        [PunRPC]
        protected void ResetStart_Networked()
        {
            anim["beartrap_close"].speed = -1f;
            anim["beartrap_close"].normalizedTime = 1;
            anim.Play("beartrap_close");

            resetSound.volume = 0.03f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
            resetSound.Play();

            intObj.interactable = false;
        }

        /// <summary>
        /// Cancels a held reset released early: the timer is cleared and the clip turns forward at
        /// speed 15 from where it reached, snapping the jaws shut again. A finished reset has
        /// already armed the trap and an automatic one ignores the release, so both return early.
        /// </summary>
        public void ResetEnd()
        {
            if (isArmed.GetValue())
            {
                return;
            }

            if (autoResetting)
            {
                return;
            }

            isReseting = false;
            currentResetTime = 0;

            if (!isArmed.GetValue())
            {
                anim["beartrap_close"].speed = 15;
            }
            resetSound.Stop();

            pView.RPC("ResetEnd_Networked", RpcTarget.Others, null);
        }

        [PunRPC]
        protected void ResetEnd_Networked()
        {
            if (isArmed.GetValue())
            {
                return;
            }

            if (autoResetting)
            {
                return;
            }

            if (!isArmed.GetValue())
            {
                anim["beartrap_close"].speed = 15;
            }
            intObj.interactable = true;
            resetSound.Stop();
        }

        /// <summary>
        /// Re-arms the trap after a full reset and frees anything it held; suppression is raised
        /// before the trigger object is switched on and lifted 0.1 s later by
        /// DisableTriggerSuppression.
        /// </summary>
        protected void FinishReseting(bool replicate)
        {
            isReseting = false;
            currentResetTime = 0;

            suppressTriggerEvents = true;
            trigger.SetActive(true);
            isArmed.SetValue(true, false);
            intObj.interactable = false;
            armedLight.enabled = true;

            if(latchedPlayer != null)
            {
                latchedPlayer.SetMovementConstricted(false);
                latchedPlayer = null;
            }
            if(latchedBot != null)
            {
                Destroy(botJoint);
                botJoint = null;

                latchedBot.SetStopAgentPursueForce(false);
                latchedBot = null;
            }

            autoResetting = false;
            StartCoroutine(DisableTriggerSuppression());
            clickSound.volume = 0.1f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
            clickSound.Play();

            if(replicate)
            {
                pView.RPC("FinishResetting_Networked", RpcTarget.Others, null);
            }
        }

        [PunRPC]
        protected void FinishResetting_Networked()
        {
            isReseting = false;
            currentResetTime = 0;

            suppressTriggerEvents = true;
            trigger.SetActive(true);
            isArmed.SetValue(true, false);
            intObj.interactable = false;
            armedLight.enabled = true;

            if(latchedPlayer != null)
            {
                latchedPlayer.SetMovementConstricted(false);
                latchedPlayer = null;
            }

            if(PhotonNetwork.IsMasterClient)
            {
                if (latchedBot != null)
                {
                    Destroy(botJoint);
                    botJoint = null;

                    latchedBot.SetStopAgentPursueForce(false);
                    latchedBot = null;
                }
            }

            autoResetting = false;
            StartCoroutine(DisableTriggerSuppression());
            clickSound.volume = 0.1f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
            clickSound.Play();
        }

        protected IEnumerator DisableTriggerSuppression()
        {
            yield return new WaitForSeconds(0.1f);
            suppressTriggerEvents = false;
        }

        /// <summary>
        /// Constricts the trapped player's PlayerMovement at once on this client, then asks all
        /// clients, this one included, to store the player by PhotonView ID.
        /// </summary>
        protected void LatchPlayer(NetworkedPlayer player)
        {
            player.gameObject.GetComponent<PlayerMovement>().movementConstricted = true;
            pView.RPC("LatchPlayer_Networked", RpcTarget.All, player.photonView.ViewID);
        }

        [PunRPC]
        protected void LatchPlayer_Networked(int playerPhotonViewID)
        {
            if(PhotonView.Find(playerPhotonViewID) != null)
            {
                latchedPlayer = PhotonView.Find(playerPhotonViewID).gameObject.GetComponent<NetworkedPlayer>();
            }
        }

        /// <summary>
        /// Pins the bot by locking the three linear axes of a new ConfigurableJoint to its
        /// rigidbody, with rotation left free, and stops its pursue force; LateUpdate,
        /// FinishReseting and DestroyObject undo both.
        /// </summary>
        protected void LatchBot(BotEntity bot)
        {
            latchedBot = bot;

            botJoint = gameObject.AddComponent<ConfigurableJoint>();
            botJoint.connectedBody = bot.botRB;
            botJoint.xMotion = ConfigurableJointMotion.Locked;
            botJoint.yMotion = ConfigurableJointMotion.Locked;
            botJoint.zMotion = ConfigurableJointMotion.Locked;
            latchedBot.SetStopAgentPursueForce(true);
        }

        /// <summary>
        /// Re-reads the base save string and widens it with the trapped bot GUID, a trapped player
        /// flag and the armed state before base.Save writes it.
        /// </summary>
        public override void Save(string parentPath)
        {
            Singleton<SaveManager>.Instance.GenerateFilesafeDirectoryName(entityName, parentPath);

            PlaceableObject_Save commonObjectData = null;

            // If the base save string cannot be parsed as common placeable data, the base save
            // runs unchanged and the trap fields are not added.
            try
            {
                commonObjectData = JsonUtility.FromJson<PlaceableObject_Save>(saveString);
            }
            catch (System.ArgumentException)
            {
                Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
                base.Save(parentPath);
                return;
            }

            // An empty GUID string marks that no bot is trapped; a trapped player is saved only as
            // a flag.
            string trappedBotGUIDString = string.Empty;
            if(latchedBot != null)
            {
                trappedBotGUIDString = latchedBot.GUID.ToString();
            }
            bool trappedPlayerBool = false;
            if(latchedPlayer != null)
            {
                trappedPlayerBool = true;
            }

            BearTrap_Save beartrap_Save = new BearTrap_Save(commonObjectData.entityName, commonObjectData.objectGUID,
                commonObjectData.objectType, commonObjectData.position, commonObjectData.rotation, commonObjectData.objectPrefabAssetPath,
                commonObjectData.velocity, commonObjectData.angularVelocity, commonObjectData.currentHealth, trappedBotGUIDString, trappedPlayerBool,
                isArmed.GetValue());

            saveString = JsonUtility.ToJson(beartrap_Save, true);
            base.Save(parentPath);
        }

        /// <summary>
        /// After the base load, only the trapped bot is taken from the save, and only if its GUID
        /// is valid and the object is not loaded as a new creation; LatchBot is not called here,
        /// and Start calls it when latchedBot is already set.
        /// </summary>
        public override void Load(string loadedString, string pathToObjectFolder)
        {
            base.Load(loadedString, pathToObjectFolder);
            BearTrap_Save saveObject = null;

            try
            {
                saveObject = JsonUtility.FromJson<BearTrap_Save>(loadedString);
            }
            catch (System.ArgumentException)
            {
                Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
                return;
            }

            if (Singleton<GUIDManager>.Instance.IsGUIDValid(saveObject.trappedBotGUID) && !loadedAsCreation)
            {
                latchedBot = Singleton<GUIDManager>.Instance.GetObject<BotEntity>(new System.Guid(saveObject.trappedBotGUID));
            }
        }
    }

    /// <summary>
    /// Programmable function that re-arms its owning trap; SetupFunction casts the owner, so it
    /// must be a BearTrap.
    /// </summary>
    public class Reset : MFunction
    {
        BearTrap bearTrap;

        public override void SetupFunction(string _functionName, string _functionDesc, PlaceableObject _ownerObject)
        {
            base.SetupFunction(_functionName, _functionDesc, _ownerObject);
            bearTrap = (BearTrap)_ownerObject;
        }

        /// <summary>
        /// Reports an error instead of resetting when the trap is armed or already resetting, and
        /// in every case marks the function done at once, without waiting for the reset to finish.
        /// </summary>
        public override void Execute_Internal()
        {
            base.Execute_Internal();

            if(bearTrap.isArmed.pValue)
            {
                CreateErrorMessage("Already armed");
            }
            else if(bearTrap.isReseting)
            {
                CreateErrorMessage("Already resetting...");
            }
            else
            {
                bearTrap.FullReset();
            }

            FunctionDone();
            isExecuting = false;
        }
    }

    /// <summary>
    /// Event type raised by Trigger when the trap snaps; it adds nothing to MEvent.
    /// </summary>
    public class TriggerEvent : MEvent
    {
    }
}
