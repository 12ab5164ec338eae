using UnityEngine;
using Game.Utilities;
using Game.EntityFramework;
using Game.Programming;
using Game.BotFramework;
using Game.Power;
using Game.TimeManagement;
using Photon.Pun;
using Game.Audio;
using System.Collections;
using Game.Settings;
using Game.Effects;

namespace Game.ObjectScripts
{
    /// <summary>
    /// Powered turret. The master client picks targets, checks line of sight and deals damage;
    /// other clients mirror the target, light, sounds and muzzle flash through RPCs.
    /// </summary>
    public class Sentry : PlaceableObject
    {
        //External reference variables
        [Header("Sentry references")]
        [SerializeField] protected Transform head = null;
        [SerializeField] protected MeshRenderer lightRend = null;
        [SerializeField] protected Material lightOffMat = null;
        [SerializeField] protected Material lightYellowMat = null;
        [SerializeField] protected Material lightRedMat = null;
        [SerializeField] protected Transform shootPoint = null;
        [SerializeField] protected AudioSource startAttackingSound = null;
        [SerializeField] protected AudioClip shootSoundClip = null;
        [SerializeField] protected GameObject muzzleFlashContainer = null;
        [SerializeField] protected ParticleSystem smokeParticles = null;
        [SerializeField] protected AudioSource cockSound = null;
        [SerializeField] protected BatteryPort batteryPort = null;
        [SerializeField] protected PowerObject powerObj = null;
        [SerializeField] protected AudioClip destroyedSound = null;
        [SerializeField] protected LayerMask visionLayerMask = new LayerMask();

        //Variables
        [Header("Sentry settings")]
        [SerializeField] protected float visionCheckTime = 0.5f;
        [SerializeField] protected float detectionRange = 25f;
        [SerializeField] protected float detectionFOV = 180f;
        [SerializeField] protected float rotationSpeedMultiplier = 10f;
        [SerializeField] protected float bulletDamage = 15f;
        private MVariable_Conditional isOn = null;
        private MVariable_Conditional hasPower = null;
        private TargetAcquiredEvent onTargetAcquired = null;
        protected bool isAttacking = false;
        protected BotEntity targetRobot = null;
        protected Coroutine returnToIdle = null;
        protected Coroutine shootCoroutine = null;
        protected bool batteriesDropped = false;

        //Functions

        /// <summary>
        /// Called to initialise the functionality of this object
        /// </summary>
        protected override void SetupFunctionality() 
        {
            //Base func
            base.SetupFunctionality();

            //Add data
            isOn = new MVariable_Conditional();
            // Starts switched off; every change refreshes the light so it matches the new state.
            isOn.SetupVariable("Is on?", "Is the sentry currently switched on?", this, false, true, false);
            isOn.onValueChanged += UpdateLight;
            hasPower = new MVariable_Conditional();
            // Starts unpowered until PowerRestored sets it on the master client.
            hasPower.SetupVariable("Has power?", "Does the sentry currently have sufficient power?", this, false, false, true);

            //Add events
            onTargetAcquired = new TargetAcquiredEvent();
            onTargetAcquired.SetupEvent("On target detected", "This executes when a new enemy has been detected.", this);
        }

        /// <summary>
        /// Called on awake of object creation
        /// </summary>
        protected override void Awake() 
        {
            //Base func
            base.Awake();
        }

        /// <summary>
        /// Called on start of object creation
        /// </summary>
        protected override void Start() 
        {
            //Base func
            base.Start();

            //Update display
            UpdateLight();

            //Start vision update
            StartCoroutine(UpdateVision());

            //Add on min
            TimeManager.Instance.AddStaggeredMinCallback(MinPass);
        }

        /// <summary>
        /// Called when object data has been received from network
        /// </summary>
        protected override void ObjectDataReceived() 
        {
            //Base func
            base.ObjectDataReceived();

            //Update display
            UpdateLight();
        }

        #region Destruction
        /// <summary>
        /// Called on all clients when destroyed
        /// </summary>
        /// <param name="replicate">Should this event call be replicated to the network?</param>
        [PunRPC]
        public override void DestroyObject(bool replicate = true) 
        {
            //Remove on min
            TimeManager.Instance.RemoveStaggeredMinCallback(MinPass);

            //Base func
            base.DestroyObject(replicate);
        }

        /// <summary>
        /// Called when this object loses all health
        /// </summary>
        protected override void OnLoseAllHealth()
        {
            //Play destroyed sound
            AudioManager.Instance.PlayEffectSound(transform.position, destroyedSound.name, 0.5f, Random.Range(0.8f, 1.1f), 1f, 100f, RpcTarget.All);

            //Base func
            base.OnLoseAllHealth();
        }
        #endregion

        /// <summary>
        /// Called every frame
        /// </summary>
        protected override void Update() 
        {
            //Base func
            base.Update();

            //Update power object
            powerObj.SetIsActive(isOn.GetValue(), true);

            //Update actions
            if (isAttacking && targetRobot != null)
            {
                //Check if target is in range or dead, then remove
                if (PhotonNetwork.IsMasterClient)
                {
                    // The angle is measured from the sentry body's forward, not from the head, so
                    // the cone stays fixed as the head turns. With an FOV of 180 the cone is the
                    // front half-space.
                    Vector3 robotDir = targetRobot.transform.position - transform.position;
                    float angle = Vector3.Angle(transform.forward, robotDir);
                    // Drops the target once it dies, leaves the cone or loses sight. The distance
                    // is not checked here, so a target in the cone and in line of sight is kept
                    // even past detectionRange.
                    if (targetRobot.isDead == true || angle > detectionFOV / 2 || !HasLineOfSightToRobot(targetRobot))
                    {
                        //Check if any other robot is in range
                        bool foundSuitableTarget = false;
                        // No break here, so every robot that qualifies sends its own SetTargetBot,
                        // and the last one in the list becomes the target.
                        for (int i = 0; i < RobotsManager.Instance.pBots.Count; i++)
                        {
                            BotEntity robot = RobotsManager.Instance.pBots[i];
                            Vector3 robotDir2 = robot.transform.position - transform.position;
                            float angle2 = Vector3.Angle(transform.forward, robotDir2);
                            if (angle2 <= detectionFOV / 2 && Vector3.Distance(transform.position, robot.transform.position) < detectionRange && HasLineOfSightToRobot(robot))
                            {
                                foundSuitableTarget = true;
                                pView.RPC("SetTargetBot", RpcTarget.All, robot.pView.ViewID);
                            }
                        }
                        if (!foundSuitableTarget)
                        {
                            // Only runs when no robot in the list qualified; it clears the target
                            // on every client.
                            pView.RPC("EndAttacking", RpcTarget.All);
                        }
                    }
                }

                //Face the target
                if (targetRobot != null)
                {
                    //Rotate head to look at enemy
                    Vector3 lookRot = targetRobot.transform.position - shootPoint.position;
                    // Flattening the direction keeps the head turning on the vertical axis only.
                    lookRot.y = 0;
                    Quaternion rot = Quaternion.LookRotation(lookRot);
                    // Lerps by a fraction of rotationSpeedMultiplier * deltaTime each frame,
                    // easing toward the target. At 10 and 60 fps that is about 0.17 of the
                    // remaining angle per frame.
                    head.rotation = Quaternion.Lerp(head.rotation, rot, rotationSpeedMultiplier * Time.deltaTime);
                    // Removes any pitch or roll left by the lerp, so only yaw stays.
                    head.localEulerAngles = new Vector3(0, head.localEulerAngles.y, 0);

                    //If is in rotation tolerance, shoot
                    if (PhotonNetwork.IsMasterClient)
                    {
                        Vector3 shootPointRot = targetRobot.transform.position - shootPoint.position;
                        float angle = Vector3.Angle(shootPoint.forward, shootPointRot);
                        // Fires only when no shot cycle is running and the barrel is within 30
                        // degrees of the target. A cycle lasts about 1.55 s.
                        if (shootCoroutine == null && angle < 30f)
                        {
                            //Shoot
                            Shoot();
                        }
                    }
                }
            }
            else if (isAttacking && targetRobot == null)
            {
                // Reached when another client's SetTargetBot has cleared the target, or when the
                // target object is gone.
                EndAttacking();
            }
        }

        /// <summary>
        /// Informs the script that power is now available
        /// </summary>
        public void PowerRestored()
        {
            // Only the master client writes hasPower; other clients get the value through
            // replication.
            if (hasPower != null && PhotonNetwork.IsMasterClient)
            {
                hasPower.SetValue(true, true);
            }

            // Power callbacks can arrive before SetupFunctionality has created the variables, and
            // UpdateLight would fail without them.
            if (isOn == null) { return; }
            UpdateLight();
        }

        /// <summary>
        /// Informs the script that power has been lost
        /// </summary>
        public void PowerLost()
        {
            if (hasPower != null && PhotonNetwork.IsMasterClient)
            {
                hasPower.SetValue(false, true);
            }

            // Losing power stops the attack at once on every client that was attacking.
            if (isAttacking)
            {
                EndAttacking();
            }

            if (isOn == null) { return; }
            UpdateLight();
        }

        /// <summary>
        /// Called every min
        /// </summary>
        protected void MinPass()
        {
            //Can only be run by MasterClient
            if (!PhotonNetwork.IsMasterClient) { return; }

            //If has power and is on, remove power from battery port
            if (hasPower.GetValue() && isOn.GetValue())
            {
                // Called once per game minute, it drains a sixtieth of the maximum consumption.
                // For example, a pMaxConsumption of 120 drains 2 per minute, which adds up to 120
                // per game hour.
                batteryPort.DrainPower(powerObj.pMaxConsumption / 60f);
            }
        }

        /// <summary>
        /// Stops the sentry attacking
        /// </summary>
        [PunRPC]
        protected void EndAttacking() 
        {
            //Update light
            lightRend.material = lightYellowMat;

            //Reset
            isAttacking = false;

            // Only the master client broadcasts clearing the target, so one message reaches
            // everyone.
            if (PhotonNetwork.IsMasterClient)
            {
                pView.RPC("SetTargetBot", RpcTarget.All, 0);
            }
            // The head eases back to its rest pose; UpdateVision stops this coroutine if a new
            // target is found first.
            returnToIdle = StartCoroutine(ReturnToIdle());

            if (muzzleFlashContainer != null)
            { muzzleFlashContainer.SetActive(false); }
            UpdateLight();
        }

        /// <summary>
        /// Updates the vision of this sentry
        /// Master client only
        /// </summary>
        protected IEnumerator UpdateVision()
        {
            // Non-master clients keep polling at the same interval, so target scanning starts here
            // if this client becomes master.
            while (enabled)
            {
                if (!PhotonNetwork.IsMasterClient) 
                {
                    yield return new WaitForSeconds(visionCheckTime);
                }
                else
                {
                    //Check if not already attacking, switched on and has power
                    if (!isAttacking && isOn.GetValue() && hasPower.GetValue())
                    {
                        //Check for any robots in vicinity
                        for (int i = 0; i < RobotsManager.Instance.pBots.Count; i++)
                        {
                            BotEntity robot = RobotsManager.Instance.pBots[i];
                            Vector3 dirToRobot = robot.transform.position - transform.position;
                            float robotAngle = Vector3.Angle(transform.forward, dirToRobot);
                            float robotDistance = Vector3.Distance(transform.position, robot.transform.position);

                            // New targets must be within range, inside half the FOV on each side,
                            // and in line of sight.
                            if (robotAngle <= detectionFOV / 2 && robotDistance < detectionRange && HasLineOfSightToRobot(robot))
                            {
                                //Stop return to idle if active
                                if (returnToIdle != null)
                                {
                                    // Stops the idle return so it does not fight the head tracking
                                    // toward the new target.
                                    StopCoroutine(returnToIdle);
                                    returnToIdle = null;
                                }

                                //Start firing
                                pView.RPC("SetTargetBot", RpcTarget.All, robot.pView.ViewID);
                                // Setting isAttacking here stops further scans until the attack
                                // ends. Other clients set it when the replicated target arrives.
                                isAttacking = true;
                                lightRend.material = lightRedMat;
                                pView.RPC("PlayAttackingSound_Networked", RpcTarget.All);
                                onTargetAcquired.InvokeEvent(true);
                            }
                        }
                    }

                    yield return new WaitForSeconds(visionCheckTime);
                }
            }
        }

        /// <summary>
        /// Plays the start attacking sound, networked
        /// </summary>
        [PunRPC]
        protected void PlayAttackingSound_Networked() 
        {
            //Set volume
            startAttackingSound.volume = 0.1f * SettingsManager.Instance.effectsVolume / 100f;

            //Play
            startAttackingSound.Play();
        }

        /// <summary>
        /// Returns this sentry to idle position
        /// </summary>
        protected IEnumerator ReturnToIdle()
        {
            // Eases from the current head pose back to zero local rotation over 1 second, then
            // snaps to the end value.
            Quaternion startRot = head.transform.localRotation;
            Quaternion endRot = Quaternion.Euler(Vector3.zero);
            float time = 1f;
            for (float i = 0; i < time; i += Time.deltaTime)
            {
                //Lerp position
                head.localRotation = Quaternion.Lerp(startRot, endRot, i / time);

                //Wait
                yield return new WaitForEndOfFrame();
            }

            //Clamp local rot at end
            head.localRotation = endRot;

            //Reset
            returnToIdle = null;
        }

        /// <summary>
        /// Sets a bot as the sentry's target
        /// </summary>
        /// <param name="photonID">The photon ID of the bot. Use 0 for no bot.</param>
        [PunRPC]
        protected void SetTargetBot(int photonID) 
        {
            //If photon ID is not 0, set target
            if (photonID != 0 && PhotonView.Find(photonID) != null)
            {
                // Assumes the found view has a BotEntity; otherwise the target becomes null and
                // the attack ends on the next Update.
                targetRobot = PhotonView.Find(photonID).GetComponent<BotEntity>();
                if (targetRobot != null && !PhotonNetwork.IsMasterClient)
                {
                    if (returnToIdle != null)
                    {
                        StopCoroutine(returnToIdle);
                        returnToIdle = null;
                    }
                    isAttacking = true;
                    lightRend.material = lightRedMat;
                }
            }
            else //Else clear target
            {
                targetRobot = null;
            }
        }

        /// <summary>
        /// Shoots this sentry once. Also calls network overload.
        /// </summary>
        protected virtual void Shoot() 
        {
            // Stores the coroutine so Update will not start another shot until this one resets the
            // field.
            shootCoroutine = StartCoroutine(Shoot_Process());
        }

        /// <summary>
        /// Processes a shoot
        /// </summary>
        protected IEnumerator Shoot_Process() 
        {
            //Test if is shooting
            if (shootCoroutine != null) { yield return null; }

            //Check for target
            if (targetRobot == null) { yield return null; }

            //Inform bots of shoot
            pView.RPC("Shoot_Networked_Wrapper", RpcTarget.Others);

            //Spawn sound
            AudioManager.Instance.PlayEffectSound(transform.position, shootSoundClip.name, 0.13f, Random.Range(0.8f, 1.2f), 3f, 150f, RpcTarget.All);

            //Spawn muzzle flash
            muzzleFlashContainer.SetActive(true);
            // A random spin and scale make each flash look different. Scale ranges from 0.8 to
            // 1.1.
            muzzleFlashContainer.transform.localEulerAngles = new Vector3(180f, Random.Range(-180f, 180f), 0f);
            float scaleMod = Random.Range(0.8f, 1.1f);
            muzzleFlashContainer.transform.localScale = new Vector3(scaleMod, scaleMod, scaleMod);

            //Perform ray
            Vector3 dir = targetRobot.transform.position - shootPoint.transform.position;
            RaycastHit hit;
            // The shot reaches five times the detection range, so with 25 it travels 125.
            if (Physics.Raycast(shootPoint.position, dir, out hit, detectionRange * 5f, visionLayerMask))
            {
                //Test if hit valid target
                if (hit.transform.gameObject.layer == LayerMask.NameToLayer("Robot"))
                {
                    // The robot collider can sit on a child object, so the search looks up the
                    // parent chain.
                    BotEntity botEntity = hit.transform.gameObject.GetComponentInParent<BotEntity>();
                    if (botEntity != null)
                    {
                        // The global multiplier scales both the damage and the knockback. With 15
                        // damage and a multiplier of 2, the hit deals 30.
                        botEntity.Damage(bulletDamage * GameManager.Instance.defenseDamageAgainstRobots_Multiplier, null);
                        botEntity.ChangeAggression(95f, true, 1f);
                        botEntity.botRB.AddForce(dir.normalized * 40f * GameManager.Instance.defenseDamageAgainstRobots_Multiplier, ForceMode.Impulse);
                        EffectsManager.Instance.CreateSparks(hit.point, hit.normal, 1f);
                    }
                }
            }

            //Wait for muzzle flash time
            yield return new WaitForSeconds(0.05f);

            //Reset muzzle flash
            muzzleFlashContainer.SetActive(false);

            //Spawn smoke
            smokeParticles.Play();

            //Wait for next shot
            yield return new WaitForSeconds(0.8f);

            //Play reset sound
            cockSound.pitch = Random.Range(0.9f, 1.1f);
            // Volume follows the effects setting, treated as 0 to 100. At 50 the volume is 0.05.
            cockSound.volume = 0.1f * SettingsManager.Instance.effectsVolume / 100f;
            cockSound.Play();

            //Wait for finish
            yield return new WaitForSeconds(0.7f);

            //Reset
            shootCoroutine = null;
        }

        /// <summary>
        /// Calls the Shoot_Networked function over the network.
        /// Needed for instanced RPC.
        /// </summary>
        [PunRPC]
        protected virtual void Shoot_Networked_Wrapper() 
        {
            // Starts the client-side effects coroutine. Only the visuals run here, with no damage
            // dealt.
            StartCoroutine(Shoot_Networked());
        }

        /// <summary>
        /// Performs the networked side of the shoot processes
        /// </summary>
        protected IEnumerator Shoot_Networked() 
        {
            //Test if is shooting
            if (shootCoroutine != null) { yield return null; }

            //Spawn muzzle flash
            muzzleFlashContainer.SetActive(true);
            muzzleFlashContainer.transform.localEulerAngles = new Vector3(180f, Random.Range(-180f, 180f), 0f);
            float scaleMod = Random.Range(0.8f, 1.1f);
            muzzleFlashContainer.transform.localScale = new Vector3(scaleMod, scaleMod, scaleMod);

            //Wait for muzzle flash time
            yield return new WaitForSeconds(0.05f);

            //Reset muzzle flash
            muzzleFlashContainer.SetActive(false);

            //Spawn smoke
            smokeParticles.Play();

            //Wait for next shot
            yield return new WaitForSeconds(0.8f);

            //Play reset sound
            cockSound.pitch = Random.Range(0.9f, 1.1f);
            cockSound.volume = 0.1f * SettingsManager.Instance.effectsVolume / 100f;
            cockSound.Play();

            //Wait for finish
            yield return new WaitForSeconds(0.7f);

            //Reset
            shootCoroutine = null;
        }

        /// <summary>
        /// Returns true when this sentry has line of sight to BotEntity
        /// </summary>
        protected bool HasLineOfSightToRobot(BotEntity bot) 
        {
            // Casts from the shoot point, while the cone check uses the sentry body position.
            Vector3 dirToBot = bot.transform.position - shootPoint.position;
            RaycastHit hit;
            if (Physics.Raycast(shootPoint.position, dirToBot, out hit, detectionRange, visionLayerMask))
            {
                // Sight is clear only if the first thing hit in the mask is on the Robot layer. It
                // does not check that it is the same bot.
                if (hit.transform.gameObject.layer == LayerMask.NameToLayer("Robot"))
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Updates the light visual of this sentry
        /// </summary>
        protected void UpdateLight() 
        {
            //Check if switched on and has power
            if (isOn.GetValue() && hasPower.GetValue())
            {
                // Red while attacking, yellow while idle; off when switched off or unpowered.
                if (isAttacking)
                {
                    lightRend.material = lightRedMat;
                }
                else
                {
                    lightRend.material = lightYellowMat;
                }
            }
            else
            {
                lightRend.material = lightOffMat;
            }
        }

        /// <summary>
        /// Sets the is on variable
        /// </summary>
        protected void SetIsOn(bool on, bool replicate) 
        {
            //Set on
            isOn.SetValue(on, replicate);

            //Update visuals
            UpdateLight();

            //Reset attacking
            if (on == false && isAttacking)
            {
                // Switching off ends any attack in progress.
                EndAttacking();
            }

            //Replicate if needed
            if (replicate)
            {
                // Other clients run their own visuals and attack reset.
                pView.RPC("SetIsOn_Networked", RpcTarget.Others, on);
            }
        }

        /// <summary>
        /// Sets the is on state over the network
        /// </summary>
        [PunRPC]
        protected void SetIsOn_Networked(bool on) 
        {
            //Update visuals
            UpdateLight();

            //Reset attacking
            if (on == false && isAttacking)
            {
                EndAttacking();
            }
        }

        #region Event callers
        /// <summary>
        /// Event called when this sentry finds a new target
        /// </summary>
        public class TargetAcquiredEvent : MEvent { }
        #endregion
    }
}
