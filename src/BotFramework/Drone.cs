/*
 * Hovering scout bot whose physics body follows a separate RichAI pathfinding agent. The agent
 * plans paths toward scouting locations, players or the factory. The body is pulled toward the
 * agent's horizontal position, a downward raycast keeps it at hover height, and a PD loop tilts it
 * with its velocity. Only the Photon master client runs movement, vision, behaviour choice and
 * death; other clients keep a kinematic body, count down EMP time and get state through RPCs,
 * starting with a snapshot they request from the master in Start. Behaviour goes from Scouting to
 * Investigating when vision rolls a spot, and to AlertFactory once aggression passes 90, after
 * which the bot flies home, triggers its factory and destroys itself.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Pathfinding;
using Game.Utilities;
using Game.Networking;
using Photon.Pun;
using Game.Audio;
using Game.Effects;
using Game.StorageUnitFramework;
using Game.Player;
using Game.Settings;
using Game.GUIDSystem;
using Game.Saving;

namespace Game.BotFramework
{
    /// <summary>
    /// Networked hovering bot; aggressionDelta, awarenessDelta, empTimeLeft, isDead, GUID,
    /// saveString and the stop-force flags are inherited rather than declared here.
    /// </summary>
    public class Drone : BotEntity
    {
        #region Variables
        /// <summary>
        /// Owner factory: supplies scouting locations, the return point at spawn index 2 and custom
        /// scout points, and receives aggression changes and the alert, so most behaviours need it
        /// set.
        /// </summary>
        [HideInInspector] public Factory ownerFactory = null;
        /// <summary>
        /// Transform of the RichAI agent the body steers toward; it is destroyed together with the
        /// drone.
        /// </summary>
        [HideInInspector] public Transform guidanceTransform;

        [Header("References")]
        [SerializeField] protected Rigidbody rb;
        [SerializeField] protected RichAI aiAgent;
        [SerializeField] protected ParticleSystem thrustParticles;
        [SerializeField] protected GameObject leftEye;
        [SerializeField] protected GameObject rightEye;
        [SerializeField] protected MeshRenderer antennaTipRend;
        [SerializeField] protected Light ambientLight;
        [SerializeField] protected ParticleSystem smokeParticles;
        [SerializeField] protected Light cameraLight;
        [SerializeField] protected GameObject flashObject;
        [SerializeField] protected Transform antenna;
        [SerializeField] protected MeshCollider bodyCollider;

        [Header("Materials")]
        [SerializeField] protected Material antennaLightMat;
        [SerializeField] protected Material antennaLightOffMat;
        [SerializeField] protected Material empAfflictedMat;
        [SerializeField] protected Material eyeMat;

        [Header("Sounds")]
        [SerializeField] protected AudioClip[] destroySounds;
        [SerializeField] protected AudioClip[] shutdownSounds;
        [SerializeField] protected AudioClip startupSound;
        [SerializeField] protected AudioSource beepSound;
        [SerializeField] protected AudioSource thrustAudioSource;
        [SerializeField] protected AudioClip cameraSound;

        [Header("Vision")]
        [SerializeField] protected float visionUpdateTime = 1.0f;
        /// <summary>
        /// Largest angle in degrees between the drone's visual front (its -forward) and a player
        /// for that player to count as in view.
        /// </summary>
        [SerializeField] protected float robotFOV = 70;
        [SerializeField] protected float maxDetectionDistance = 100.0f;
        [SerializeField] protected LayerMask visionLayerMask;
        /// <summary>
        /// Spot chance per vision call at zero distance; it falls linearly to zero at
        /// maxDetectionDistance.
        /// </summary>
        [SerializeField] protected float maxSpotChancePerVisionUpdate = 0.75f;

        /// <summary>
        /// Once true, UpdateVision stops scanning until ResetSpotted clears it through a delayed
        /// Invoke.
        /// </summary>
        protected bool spottedPlayer = false;

        protected PID motionPID;

        [Header("Motion")]
        public float moveSpeedMultiplier = 5.0f;
        public float hoverHeight = 1.0f;
        public Transform detectionRayStart;
        public LayerMask groundDetectionMask;
        /// <summary>
        /// Set by MoveToGuidanceAgent within 0.25 units of the agent; Move tilts with velocity only
        /// while it is true, and UpdateInvestigate picks a new step only while it is true.
        /// </summary>
        protected bool reachedAgent = false;
        protected Vector3 currentDestination = Vector3.zero;
        public bool pReachedAgent { get { return reachedAgent; } }
        public Vector3 pCurrentDestination { get { return currentDestination; } }

        [Header("Rotation")]
        public float pGain = 20;
        public float dGain = 10;
        public float maxAccel = 180;
        public float maxASpeed = 90;
        public float maxGimbal = 15;

        /// <summary>
        /// Per-axis tilt state integrated each physics step by Move; the lastError values hold the
        /// previous error for the derivative term.
        /// </summary>
        protected float targetAngleX;
        protected float targetAngleZ;
        protected float currentAngleX;
        protected float accelX;
        protected float angSpeedX;
        protected float currentAngleZ;
        protected float accelZ;
        protected float angSpeedZ;
        protected float lastErrorX;
        protected float lastErrorZ;
        protected int targetToFace = 0;

        [Header("Navigation agent settings")]
        [SerializeField] protected float maxNavAgentOffset = 5.0f;

        protected ScoutingLocation currentScoutTarget;
        /// <summary>
        /// Candidate scout targets, taken from ownerFactory; save and network sync refer to entries
        /// by their index in this list.
        /// </summary>
        public List<ScoutingLocation> scoutingLocations = new List<ScoutingLocation>();

        /// <summary>
        /// Recomputed on each master Update: true when any nearby player is in line of sight, which
        /// makes FaceTarget turn toward targetPlayer.
        /// </summary>
        protected bool facePlayer = false;

        /// <summary>
        /// Written only on the master by UpdateEMP; FaceTarget and MoveToGuidanceAgent stop while
        /// it is set, and FlashLight skips its visuals.
        /// </summary>
        protected bool paralysed = false;

        /// <summary>
        /// Guards the AlertFactory hand-off in Update so SendTheBoys and the destroy calls run
        /// once.
        /// </summary>
        protected bool boysSent = false;

        /// <summary>
        /// Saves store this as an int and Load casts it back, so the order of the members decides
        /// which behaviour a saved drone resumes.
        /// </summary>
        public enum Behaviour
        {
            Scouting,
            Investigating,
            AlertFactory
        }
        public Behaviour currentBehaviour { get; protected set; } = Behaviour.Scouting;

        /// <summary>
        /// Player being investigated; null while no one is targeted, and filled with the nearest
        /// living player when Investigating starts without one.
        /// </summary>
        [HideInInspector] protected NetworkedPlayer targetPlayer;
        public NetworkedPlayer pTargetPlayer { get { return targetPlayer; } }

        /// <summary>
        /// Agent position at the drone's own height, so facing and the pull force act only
        /// horizontally and height is left to the hover force in Move.
        /// </summary>
        protected Vector3 correctedGuidanceTransformPos { get { return new Vector3(guidanceTransform.position.x, transform.position.y, guidanceTransform.position.z); } }
        #endregion

        #region Default Functions

        /// <summary>
        /// Tilt angles start from the spawn rotation so the PD loop does not snap the body level on
        /// the first step; health is set to 50 here and later replaced by Load, SetHealth or
        /// SetRobotData.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            targetAngleX = transform.eulerAngles.x;
            currentAngleX = targetAngleX;
            targetAngleZ = transform.eulerAngles.z;
            currentAngleZ = targetAngleZ;

            motionPID = new PID(60, 0, 5);
            currentDestination = transform.position;

            maxHealth = 50.0f;
            currentHealth = maxHealth;
            botRB = rb;

            // Only the master applies forces, since FixedUpdate returns early elsewhere, so other
            // clients' bodies are made kinematic.
            if (!PhotonNetwork.IsMasterClient)
            { // Just for trails, checks host.
                botRB.isKinematic = true;
            }
        }
        /// <summary>
        /// A GUID is generated only when none has been set yet.
        /// </summary>
        protected virtual void Start()
        {
            if (GUID == System.Guid.Empty)
            {
                GUID = GUIDManager.Instance.GenerateUniqueGUID();
            }

            RobotsManager.Instance.RegisterRobot(this);

            if (scoutingLocations.Count == 0 && ownerFactory != null)
            { // no scouting locations set by loading.
                scoutingLocations.AddRange(ownerFactory.GetAllScoutingLocations());
            }

            // Runs by name on every client, but UpdateVision returns at once on non-masters.
            InvokeRepeating("UpdateVision", visionUpdateTime, visionUpdateTime);

            // Only the master reacts to player deaths; Die and the AlertFactory hand-off both
            // remove this handler before the drone is destroyed.
            if (PhotonNetwork.IsMasterClient)
            {
                NetworkedGameManager.Instance.onAnyPlayerDied += OnPlayerDie;
            }
            else
            {
                // Clients ask the master for live state; the master answers with SetRobotData sent
                // only to this actor.
                photonView.RPC("PushRobotDataToPlayer", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
            }

        }
        /// <summary>
        /// Moves the new agent onto the body so its first path starts where the drone actually is.
        /// </summary>
        public void SetGuidanceAgent(RichAI agent)
        {
            aiAgent = agent;
            guidanceTransform = aiAgent.transform;

            aiAgent.Teleport(transform.position);

        }
        /// <summary>
        /// Per-frame logic split by authority: non-masters only advance the EMP timer so their
        /// visuals switch. The master also keeps the agent near the body, kills drones beyond 500
        /// units in y, pauses all decisions while EMP time remains, and runs the scouting and alert
        /// behaviours.
        /// </summary>
        protected virtual void Update()
        {
            if (thrustAudioSource.isPlaying)
            {
                // Volume follows the effects setting: at effectsVolume 50 it is 0.04 * 0.5 = 0.02.
                thrustAudioSource.volume = 0.04f * SettingsManager.Instance.effectsVolume / 100.0f;
            }

            if (!PhotonNetwork.IsMasterClient)
            { // stuff below assumes it has authority over movement.
              // emp time updater also needs to run on non host machines
                if (empTimeLeft > 0)
                {
                    UpdateEMP();
                }

                return;
            }
            UpdateNavAgent();

            // The absolute value catches both falling through the world and being flung upward.
            if (Mathf.Abs(transform.position.y) > 500)
            {
                Die();
            }

            if (empTimeLeft > 0)
            {
                UpdateEMP();
                return;
            }

            // The behaviour check keeps the replicated switch from being sent every frame once
            // aggression is above 90.
            if (aggressionDelta > 90f && currentBehaviour != Behaviour.AlertFactory)
            {
                SetBehaviour(Behaviour.AlertFactory);
            }

            // Players within 12 plus 12 times awareness percent count: awareness 50 gives 18 units
            // and 100 gives 24. FaceTarget then turns toward targetPlayer, which need not be the
            // player seen here.
            List<NetworkedPlayer> ramPlayers = new List<NetworkedPlayer>();
            for (int i = 0; i < NetworkedGameManager.Instance.players.Count; i++)
            { // get only players with ram in radius
                if (Vector3.Distance(NetworkedGameManager.Instance.players[i].transform.position, transform.position) < (12 + 12 * (awarenessDelta / 100f)))
                {
                    ramPlayers.Add(NetworkedGameManager.Instance.players[i]);
                }
            }
            facePlayer = false;
            for (int i = 0; i < ramPlayers.Count; i++)
            {
                if (HasLineOfSightToPlayer(ramPlayers[i]))
                {
                    facePlayer = true;
                    break;
                }
            }

            if (currentBehaviour == Behaviour.Scouting)
            {
                if (currentScoutTarget == null)
                { //failsafe to get a proper scouting target if none is present.
                    currentScoutTarget = scoutingLocations[Random.Range(0, scoutingLocations.Count)];
                }

                // Arriving within 5 units picks a new random target, which can be the same
                // location again.
                if (Vector3.Distance(transform.position, currentScoutTarget.transform.position) < 5 && scoutingLocations.Count > 0)
                {  //Check if close to target and pick a new one.
                    // Integer Random.Range excludes its maximum, so every index in the list can be
                    // chosen.
                    currentScoutTarget = scoutingLocations[Random.Range(0, scoutingLocations.Count)]; //picks random location to scout
                    SetDestination(currentScoutTarget.transform.position);
                }

                // Re-requests the path whenever the agent reports none, so a lost path does not
                // leave the drone idle.
                if (!aiAgent.hasPath)
                {
                    SetDestination(currentScoutTarget.transform.position);
                }
            }

            if (currentBehaviour == Behaviour.AlertFactory)
            {
                // Faster movement and turning while heading home.
                aiAgent.maxSpeed = 9;
                aiAgent.rotationSpeed = 180;

                // The hand-off needs the agent's path almost finished and the body within 40 units
                // of the factory. The drone then drops its death handler and registry entry, calls
                // SendTheBoys and network-destroys itself without going through Die, so no loot
                // drops.
                if (aiAgent.remainingDistance < 0.5f && Vector3.Distance(ownerFactory.transform.position, transform.position) < 40 && !boysSent)
                {
                    boysSent = true;
                    if (PhotonNetwork.IsMasterClient)
                    {
                        NetworkedGameManager.Instance.onAnyPlayerDied -= OnPlayerDie;
                    }
                    RobotsManager.Instance.DeregisterRobot(this);
                    ownerFactory.SendTheBoys();

                    Destroy(guidanceTransform.gameObject);
                    PhotonNetwork.Destroy(photonView);
                }

                // Keeps heading to the factory return point if the path is lost.
                if (!aiAgent.hasPath)
                {
                    SetDestination(GetFactoryReturnPoint());
                }
            }

        }
        protected virtual void FixedUpdate()
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            // During EMP the agent stops and drag drops to 0.1 with no hover, yaw or pull applied,
            // so the drone drifts and falls under gravity.
            if (empTimeLeft > 0)
            {
                aiAgent.isStopped = true;
                rb.drag = 0.1f;
                rb.angularDrag = 0;
            }
            else
            {
                if (aiAgent.isStopped)
                {
                    aiAgent.isStopped = false;
                }

                rb.drag = 2.5f;
                rb.angularDrag = 1;

                // Order matters: Move reads the reachedAgent value left by the previous step's
                // MoveToGuidanceAgent, then FaceTarget sets yaw and the pull is applied.
                Move();
                FaceTarget();
                MoveToGuidanceAgent();
            }

        }

        /// <summary>
        /// Only impacts on the body collider against an object with a rigidbody count.
        /// </summary>
        protected virtual void OnCollisionEnter(Collision collision)
        {
            if (collision.contacts[0].thisCollider != bodyCollider)
            {
                return;
            }

            Rigidbody otherRb = collision.rigidbody;
            if (otherRb == null)
            {
                return;
            }

            // Each relative velocity component is reduced by the other body's speed on that axis
            // times the square root of its mass, and only the x and y results are combined.
            float yRelativeVelocity = collision.relativeVelocity.y - (Mathf.Abs(collision.rigidbody.velocity.y)) * Mathf.Sqrt(collision.rigidbody.mass);
            float xRelativeVelocity = collision.relativeVelocity.x - (Mathf.Abs(collision.rigidbody.velocity.x)) * Mathf.Sqrt(collision.rigidbody.mass);

            float combinedVelocity = (float)Mathf.Sqrt(Mathf.Pow(yRelativeVelocity, 2) + Mathf.Pow(xRelativeVelocity, 2));

            float minSpeedForDamage = 200f;

            // Example: combined 300 exceeds 200, (300 - 200) / 1000 = 0.1, times maxHealth 50
            // gives 5, and damage is sqrt(5) * 13 ≈ 29, so a full-health drone survives one such
            // hit.
            if (combinedVelocity > minSpeedForDamage)
            {
                float speedOverMin = (combinedVelocity - minSpeedForDamage) / 1000f;
                speedOverMin *= maxHealth; ;


                // With the 5 from the example, aggression rises by about 58 without touching the
                // factory and IncreaseNearbyRobotsAggression gets about 87, but only while the
                // PlayerMovement singleton's controller moves faster than 0.25 and PlayerHealth is
                // not dead.
                if (collision.transform.GetComponent<Game.Player.PlayerMovement>())
                {
                    if (Player.PlayerMovement.Instance.pController.velocity.magnitude > 0.25f && !PlayerHealth.Instance.isDead)
                    {
                        ChangeAggression(Mathf.Sqrt(speedOverMin) * 13.0f * 2.0f, false, 0.5f);
                        IncreaseNearbyRobotsAggression(25, Mathf.Sqrt(speedOverMin) * 13.0f * 3.0f);
                    }
                }

                // Sparks and damage apply to any qualifying impact, player or not.
                EffectsManager.Instance.CreateSparks(collision.GetContact(0).point, collision.GetContact(0).normal);

                Damage(Mathf.Sqrt(speedOverMin) * 13);
            }
        }
        #endregion

        /// <summary>
        /// Checks each player in order: field of view, range, line of sight, then a random roll;
        /// the first player that passes all four is spotted and the call ends.
        /// </summary>
        protected void UpdateVision()
        {
            if (spottedPlayer || currentBehaviour == Behaviour.AlertFactory)
            { //Don't scan if player is already spotted or the robot is just going back to the factory.
                return;
            }

            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }
            for (int i = 0; i < NetworkedGameManager.Instance.players.Count; i++)
            {
                NetworkedPlayer player = NetworkedGameManager.Instance.players[i];
                Vector3 dirToPlayer = player.transform.position - transform.position;

                // Measured against -forward because FaceTarget adds a 180 degree turn to the look
                // direction, so -forward is where the drone faces.
                if (Vector3.Angle(-transform.transform.forward, dirToPlayer) > robotFOV)
                {
                    //If angle between player and forward vector is larger than FOV don't continue
                    continue;
                }

                if (Vector3.Distance(transform.position, player.transform.position) >= maxDetectionDistance)
                {
                    //If distance to the player is larger than the max distance don't continue
                    continue;
                }

                if (!HasLineOfSightToPlayer(player))
                {
                    continue;
                }

                //Everything passed
                float distPer = Mathf.Clamp(Vector3.Distance(transform.position, player.transform.position) / maxDetectionDistance, 0.0f, 1.0f);
                // Example: at 40 units with range 100, distPer is 0.4 and the chance per call is
                // 0.75 * 0.6 = 0.45.
                float spotChance = maxSpotChancePerVisionUpdate * (1.0f - distPer);

                if (Random.Range(0.0f, 1.0f) < spotChance)
                {   //Player has been spotted

                    spottedPlayer = true;
                    targetPlayer = player;
                    SetBehaviour(Behaviour.Investigating);


                    // Spreads the alarm to bots within 15 units, but only to Robot instances that
                    // are Scouting; they get the target by PhotonView ID and switch to
                    // Investigating.
                    for (int j = 0; j < RobotsManager.Instance.pBots.Count; j++)
                    {
                        if (RobotsManager.Instance.pBots[j] == this)
                        {
                            continue;
                        }

                        if (Vector3.Distance(RobotsManager.Instance.pBots[j].transform.position, transform.position) >= 15.0f)
                        {
                            continue;
                        }

                        if (RobotsManager.Instance.pBots[j] is Robot robot && robot.currentBehaviour == Robot.Behaviour.Scouting)
                        {
                            robot.SetTargetPlayer(player.photonView.ViewID);
                            robot.SetBehaviour(Robot.Behaviour.Investigating);
                        }
                    }

                    // Only one player can be spotted per call, and spottedPlayer then blocks later
                    // calls.
                    return;
                }
            }
        }
        /// <summary>
        /// Beeps and blinks the antenna and ambient light, 0.15 s on and 0.3 s off, until behaviour
        /// leaves AlertFactory; while dead or paralysed the loop keeps its timing but leaves the
        /// visuals alone.
        /// </summary>
        protected IEnumerator FlashLight()
        {
            while (currentBehaviour == Behaviour.AlertFactory)
            {
                if (!isDead && !paralysed)
                {
                    beepSound.volume = 0.2f * SettingsManager.Instance.effectsVolume / 100.0f;
                    beepSound.Play();
                    ambientLight.range = 4.0f;
                    ambientLight.intensity = 1.5f;
                    ambientLight.enabled = true;
                    antennaTipRend.material = antennaLightMat;
                }

                yield return new WaitForSeconds(0.15f);

                if (!isDead && !paralysed)
                {
                    ambientLight.enabled = false;
                    antennaTipRend.material = antennaLightOffMat;
                }

                yield return new WaitForSeconds(0.3f);
            }
        }
        /// <summary>
        /// Dead drones ignore this. With replicate true the RPC reaches all clients including this
        /// one; SetRobotData passes false so only the local copy changes.
        /// </summary>
        public void SetBehaviour(Behaviour newBehaviour, bool replicate = true)
        {
            if (isDead)
            {
                Debug.LogWarning("SetBehaviour called on dead robot");
                return;
            }

            if (replicate)
            {
                photonView.RPC("SetBehaviour_Networked", RpcTarget.All, newBehaviour);
            }
            else
            {
                SetBehaviour_Networked(newBehaviour);
            }
        }

        /// <summary>
        /// Destination choice and the investigate loop run only on the master; the AlertFactory
        /// light runs on every client that receives this.
        /// </summary>
        [PunRPC]
        protected void SetBehaviour_Networked(Behaviour newBehaviour)
        {
            currentBehaviour = newBehaviour;

            if (newBehaviour == Behaviour.Scouting && PhotonNetwork.IsMasterClient && scoutingLocations.Count > 0)
            {
                currentScoutTarget = scoutingLocations[Random.Range(0, scoutingLocations.Count)];
                SetDestination(currentScoutTarget.transform.position);
            }

            // The investigation starts at a random point within 10 units of the player, after
            // which UpdateInvestigate decides every half second.
            if (newBehaviour == Behaviour.Investigating && PhotonNetwork.IsMasterClient)
            {
                if (targetPlayer == null)
                {
                    targetPlayer = GetNearestPlayer();
                }

                SetDestination(GetNearbyPosition(targetPlayer.transform.position, 10.0f));
                StartCoroutine(UpdateInvestigate());
            }

            if (newBehaviour == Behaviour.AlertFactory)
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    SetDestination(GetFactoryReturnPoint());
                    // Also records where the alarm started as a custom scout point on the factory.
                    ownerFactory.CreateCustomScoutPoint(transform.position);
                }

                facePlayer = false;

                StartCoroutine(FlashLight());
            }
        }
        /// <summary>
        /// Casts from the drone's centre toward the player up to maxDetectionDistance on
        /// visionLayerMask. It is true only if the first thing hit is on the Player layer, so an
        /// obstacle in between, a player out of range or a miss all give false.
        /// </summary>
        public bool HasLineOfSightToPlayer(NetworkedPlayer player)
        {
            RaycastHit hit;
            Vector3 toPlayer = player.transform.position - transform.position;

            if (Physics.Raycast(transform.position, toPlayer, out hit, maxDetectionDistance, visionLayerMask.value))
            {
                if (hit.transform.gameObject.layer == LayerMask.NameToLayer("Player"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Called by name through delayed Invoke so UpdateVision can scan again after the drone
        /// gives up.
        /// </summary>
        protected void ResetSpotted()
        {
            spottedPlayer = false;
        }
        /// <summary>
        /// Smoke starts at or below two thirds of max health, 33.3 of 50. Mathf.Lerp clamps its
        /// factor, so the grey stays 0.6 down to 25 and darkens toward 0.1 at zero: health 10 gives
        /// 0.1 + 0.5 * 0.4 = 0.3.
        /// </summary>
        protected void UpdateSmoke()
        {
            if (currentHealth > maxHealth / 1.5f)
            {
                smokeParticles.Stop();
            }
            else
            {
                if (!smokeParticles.isPlaying)
                {
                    smokeParticles.Play();
                }

                ParticleSystem.MainModule main = smokeParticles.main;
                float smokeLevel = Mathf.Lerp(0.1f, 0.6f, currentHealth / (maxHealth / 2f));
                main.startColor = new Color(smokeLevel, smokeLevel, smokeLevel);
            }

        }
        /// <summary>
        /// Null is ignored; otherwise the location becomes the current target and the agent paths
        /// to it.
        /// </summary>
        public void SetScoutingLocation(ScoutingLocation location)
        {
            if (location == null)
            {
                return;
            }
            location.transform.position = location.transform.position;

            currentScoutTarget = location;
            SetDestination(currentScoutTarget.transform.position);
        }
        /// <summary>
        /// Does nothing before an agent is assigned; SearchPath requests the new path at once, and
        /// currentDestination mirrors the request for pCurrentDestination.
        /// </summary>
        protected void SetDestination(Vector3 newPos)
        {
            if (aiAgent == null)
            {
                return;
            }

            aiAgent.destination = newPos;
            aiAgent.SearchPath();
            currentDestination = newPos;
        }
        /// <summary>
        /// Pitch and roll follow world velocity only while the body sits on the agent, otherwise
        /// the target is level: 3.5 units per second on z gives -15 degrees of pitch with maxGimbal
        /// 15. Each axis runs a PD step whose acceleration and angular speed are clamped before the
        /// angle is integrated.
        /// </summary>
        protected virtual void Move()
        {
            if (reachedAgent)
            {
                targetAngleX = -(rb.velocity.z / 3.5f) * maxGimbal;
            }
            else
            {
                targetAngleX = 0.0f;
            }

            // Example: a 10 degree error with no change since the last step gives 10 * 20 = 200,
            // clamped to maxAccel 180.
            float error = targetAngleX - currentAngleX;
            float derivate = (error - lastErrorX) / Time.deltaTime;
            lastErrorX = error;
            accelX = (float)error * pGain + derivate * dGain;
            accelX = Mathf.Clamp(accelX, -maxAccel, maxAccel);

            angSpeedX += accelX * Time.deltaTime;
            angSpeedX = Mathf.Clamp(angSpeedX, -maxASpeed, maxASpeed);
            currentAngleX += angSpeedX * Time.deltaTime;

            if (reachedAgent)
            {
                targetAngleZ = (rb.velocity.x / 3.5f) * maxGimbal;
            }
            else
            {
                targetAngleZ = 0.0f;
            }

            error = targetAngleZ - currentAngleZ;
            derivate = (error - lastErrorZ) / Time.deltaTime;
            lastErrorZ = error;
            accelZ = (float)error * pGain + derivate * dGain;
            accelZ = Mathf.Clamp(accelZ, -maxAccel, maxAccel);

            angSpeedZ += accelZ * Time.deltaTime;
            angSpeedZ = Mathf.Clamp(angSpeedZ, -maxASpeed, maxASpeed);

            currentAngleZ += angSpeedZ * Time.deltaTime;

            // Yaw is kept from the current rotation so FaceTarget owns heading; the modulo keeps
            // the tilt angles below 360 in magnitude.
            rb.rotation = Quaternion.Euler(currentAngleX % 360, rb.rotation.eulerAngles.y, currentAngleZ % 360);

            RaycastHit hit;
            // The ray measures height above ground up to 100 units. The controller output, aimed
            // at hoverHeight plus a 0.05 unit sine bob, is clamped to 0..35 and applied as upward
            // acceleration in the body's frame, so it only lifts and gravity handles descent; with
            // no ground in range there is no lift.
            if (Physics.Raycast(detectionRayStart.position, Vector3.down, out hit, 100, groundDetectionMask.value, QueryTriggerInteraction.Ignore))
            {
                rb.AddRelativeForce(Vector3.up * Mathf.Clamp(motionPID.Update(hoverHeight + Mathf.Sin(Time.time) * 0.05f, hit.distance, Time.deltaTime), 0, 35.0f), ForceMode.Acceleration);
            }

            rb.angularVelocity = new Vector3(rb.angularVelocity.x, rb.angularVelocity.y * 0.998f, rb.angularVelocity.z);  //This should kill the drone's angular momentum over time to stop it from overshooting its mark
        }
        /// <summary>
        /// Skipped while paralysed or when stopFaceTargetForce is set. Each step turns the body a
        /// fraction deltaTime * 10 of the remaining angle, 20 percent in a 0.02 s physics step; the
        /// extra 180 degrees points the model's front, its -forward, at the target.
        /// </summary>
        protected void FaceTarget()
        {
            if (paralysed)
            {
                return;
            }

            float rotSpeed = 10.0f;

            if (!stopFaceTargetForce)
            {
                if (facePlayer && targetPlayer != null) //Drone should face the player if it 'sees' it
                {
                    Vector3 targetPos = targetPlayer.transform.position;
                    targetPos.y = transform.position.y;

                    Quaternion targettedRotation = Quaternion.LookRotation(targetPos - transform.position) *
                        Quaternion.Euler(0.0f, 180.0f, 0.0f);

                    rb.MoveRotation(Quaternion.Lerp(rb.transform.rotation, targettedRotation, Time.deltaTime * rotSpeed));
                }
                else if (correctedGuidanceTransformPos - transform.position != Vector3.zero)
                {// normally face navigation agent
                    // The zero check above keeps LookRotation from receiving a zero vector when
                    // the agent is right under or over the body.
                    Quaternion lookRotation = Quaternion.LookRotation(correctedGuidanceTransformPos - transform.position) *
                        Quaternion.Euler(0.0f, 180.0f, 0.0f);

                    rb.MoveRotation(Quaternion.Lerp(rb.transform.rotation, lookRotation, Time.deltaTime * rotSpeed));
                }
            }
        }

        /// <summary>
        /// Within 0.25 units the drone counts as arrived and gets no force. Otherwise the
        /// acceleration is offset * moveSpeedMultiplier, scaled by distance / 2 inside 1 unit: at
        /// 0.8 units with multiplier 5 the pull is 0.8 * 5 * 0.4 = 1.6.
        /// </summary>
        protected void MoveToGuidanceAgent()
        {
            if (paralysed)
            {
                aiAgent.isStopped = true;
                return;
            }
            else
            {
                if (aiAgent.isStopped)
                {
                    aiAgent.isStopped = false;
                }
            }

            if (Vector3.Distance(rb.transform.position, correctedGuidanceTransformPos) < 0.25f)
            {
                reachedAgent = true;
                return;
            }

            reachedAgent = false;

            float proximityMod = 1.0f;

            if (Vector3.Distance(rb.transform.position, correctedGuidanceTransformPos) < 1.0f)
            { //Fix for annoying orbiting
                proximityMod = Vector3.Distance(rb.transform.position, correctedGuidanceTransformPos) / 2.0f;
            }

            if (!stopAgentPursueForce)
            {
                rb.AddForce((correctedGuidanceTransformPos - transform.position) * moveSpeedMultiplier * proximityMod, ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// Uses the full 3D distance; beyond maxNavAgentOffset the agent is teleported onto the
        /// body so paths restart from where the drone actually is.
        /// </summary>
        protected void UpdateNavAgent()
        {
            if (Vector3.Distance(rb.transform.position, guidanceTransform.position) > maxNavAgentOffset)
            {
                aiAgent.Teleport(rb.transform.position);
            }
        }
        /// <summary>
        /// Sets both values locally, without an RPC or clamping.
        /// </summary>
        public void SetDeltas(float _aggression, float _awareness)
        {
            aggressionDelta = _aggression;
            awarenessDelta = _awareness;

        }
        /// <summary>
        /// Every client subtracts the damage and updates its smoke; only the master calls Die,
        /// whose network destroy removes the drone everywhere.
        /// </summary>
        public override void Damage(float amount, NetworkedPlayer dmgSource = null)
        {
            photonView.RPC("Damage_Networked", RpcTarget.All, amount);
        }

        [PunRPC]
        public void Damage_Networked(float amount)
        {
            currentHealth -= amount;
            UpdateSmoke();

            if (currentHealth <= 0 && !isDead && PhotonNetwork.IsMasterClient)
            {
                Die();
            }

        }
        public virtual void SetHealth(float newHealth)
        {
            photonView.RPC("SetHealth_Networked", RpcTarget.All, newHealth);
        }
        /// <summary>
        /// There is no isDead check here, but Die returns at once when already dead.
        /// </summary>
        [PunRPC]
        public void SetHealth_Networked(float newHealth)
        {
            currentHealth = newHealth;
            UpdateSmoke();

            if (currentHealth <= 0 && PhotonNetwork.IsMasterClient)
            {
                Die();
            }
        }

        /// <summary>
        /// The isDead flag makes this run once. The visual shutdown and antenna drop are not gated
        /// by the master checks, while the chassis, loot, sounds and agent removal are.
        /// </summary>
        protected override void Die()
        {
            if (isDead) return;
            isDead = true;

            if (PhotonNetwork.IsMasterClient)
            {
                NetworkedGameManager.Instance.onAnyPlayerDied -= OnPlayerDie;
            }

            leftEye.gameObject.SetActive(false);
            rightEye.gameObject.SetActive(false);
            cameraLight.enabled = false;
            flashObject.gameObject.SetActive(false);

            if (thrustParticles.isPlaying)
            {
                thrustParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            antennaTipRend.material = antennaLightOffMat;
            ambientLight.enabled = false;

            if (smokeParticles.isPlaying)
            {
                smokeParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            thrustAudioSource.Stop();

            // The antenna becomes a free body with the drone's velocity and spin, gets a forward
            // impulse of 1 and is removed after 60 seconds.
            Rigidbody antennaRB = antenna.gameObject.AddComponent<Rigidbody>();
            antennaRB.mass = 0.5f;
            antenna.SetParent(null);
            antennaRB.velocity = rb.velocity;
            antennaRB.angularVelocity = rb.angularVelocity;

            antennaRB.AddRelativeForce(Vector3.forward * 1, ForceMode.Impulse);
            Destroy(antenna.gameObject, 60.0f);


            if (PhotonNetwork.IsMasterClient)
            {
                StorageUnitManager.Instance.CreateStorageUnit("Components/SmallRobotChassis/SmallRobotChassis", 0, transform.position, transform.rotation, rb.velocity, Vector3.zero, Vector3.zero, Vector3.zero, true);

                AudioManager.Instance.PlayEffectSound(transform.position, destroySounds[Random.Range(0, destroySounds.Length)].name, 0.1f, Random.Range(1.0f, 1.4f), 4f, 100.0f);
                AudioManager.Instance.PlayEffectSound(transform.position, shutdownSounds[Random.Range(0, shutdownSounds.Length)].name, 0.1f, Random.Range(1.0f, 1.4f), 4f, 100.0f);

                Destroy(guidanceTransform.gameObject);
            }

            RobotsManager.Instance.DeregisterRobot(this);

            if (PhotonNetwork.IsMasterClient)
            {
                Vector3 throwForce = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)) * 100;
                Vector3 throwForce2 = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)) * 100;

                // Integer Random.Range excludes its maximum, so dropLoot is 1 or 2: copper wire
                // always drops, plus a circuit board or a battery with even odds.
                int dropLoot = Random.Range(1, 3);

                StorageUnitManager.Instance.CreateStorageUnit("Components/CopperWire/CopperWire", 0, transform.position + new Vector3(0f, Random.Range(-0.5f, 0.5f), 0f),
                    Quaternion.identity, rb.velocity, Vector3.zero, throwForce2, Vector3.zero, true);

                if (dropLoot == 1)
                {
                    StorageUnitManager.Instance.CreateStorageUnit("Components/CircuitBoard/CircuitBoard", 0, transform.position + new Vector3(0f, Random.Range(-0.5f, 0.5f), 0f),
                        Quaternion.identity, rb.velocity, throwForce2, Vector3.zero, Vector3.zero, true);
                }

                if (dropLoot == 2)
                {
                    StorageUnitManager.Instance.CreateStorageUnit("Components/Battery/Battery", 0, transform.position + new Vector3(0f, Random.Range(-0.5f, 0.5f), 0f),
                              Quaternion.identity, rb.velocity, Vector3.zero, throwForce2, Vector3.zero, true);
                }
            }

            // PhotonNetwork.Destroy removes this networked object on all clients.
            PhotonNetwork.Destroy(photonView);
        }

        /// <summary>
        /// Called on the master through the subscription, and acts only while Investigating with a
        /// dead targetPlayer. Aggression drops by 25 without touching the factory. A living player
        /// within 80 units and in sight is taken over on a 50 percent roll if awareness and
        /// aggression are both at least 50; otherwise the drone scouts a random location.
        /// </summary>
        protected virtual void OnPlayerDie()
        {
            if (currentBehaviour == Behaviour.Investigating && targetPlayer.isDead)
            {
                ChangeAggression(-25, false, 1.0f);

                NetworkedPlayer nearestPlayer = GetNearestPlayer();
                bool hasInvestigateTarget = false;
                if (nearestPlayer != null)
                {
                    if (Vector3.Distance(nearestPlayer.transform.position, transform.position) <= 80.0f && HasLineOfSightToPlayer(nearestPlayer) && awarenessDelta >= 50.0f && aggressionDelta >= 50.0f && Random.Range(0.0f, 1.0f) > 0.5f)
                    {
                        targetPlayer = nearestPlayer;
                        Debug.Log("Investigating another player");
                        hasInvestigateTarget = true;
                    }
                }

                if (!hasInvestigateTarget)
                {
                    targetPlayer = null;
                    SetScoutingLocation(scoutingLocations[Random.Range(0, scoutingLocations.Count)]);
                    SetBehaviour(Behaviour.Scouting);
                }
            }
        }

        public override void ChangeAggression(float amount, bool affectFactory, float factoryModifier = 1.0f)
        {
            photonView.RPC("ChangeAggresion_Networked", RpcTarget.All, amount, affectFactory, factoryModifier);
        }

        /// <summary>
        /// Clamped to 0..100, and the factory is told only the change actually applied: at 90,
        /// adding 25 stops at 100, so the factory gets 10 * 0.04 * factoryModifier. Only the master
        /// forwards it, so it is not repeated per client.
        /// </summary>
        [PunRPC]
        protected void ChangeAggresion_Networked(float amount, bool affectFactory, float factoryModifier)
        {
            float change = aggressionDelta;

            aggressionDelta += amount;
            aggressionDelta = Mathf.Clamp(aggressionDelta, 0, 100);

            change = aggressionDelta - change;
            if (affectFactory && PhotonNetwork.IsMasterClient)
            {
                ownerFactory.ChangeAggression(change * 0.04f * factoryModifier, true);
            }
        }
        /// <summary>
        /// Replaces any remaining EMP time instead of adding to it, scaled by
        /// empDurationMultiplier.
        /// </summary>
        public override void AfflictEMP(float time)
        {
            photonView.RPC("AfflictEMP_Networked", RpcTarget.All, time);
        }

        [PunRPC]
        protected void AfflictEMP_Networked(float time)
        {
            empTimeLeft = time * empDurationMultiplier;
        }
        /// <summary>
        /// Counts empTimeLeft down to exactly zero. While it is positive, the master marks the
        /// drone paralysed and every client shows the stunned look. A zero value returns at once,
        /// so the restore of thrust, sound, materials and red light runs only on the call whose
        /// subtraction reaches zero.
        /// </summary>
        protected void UpdateEMP()
        {
            if (empTimeLeft == 0.0f)
            {
                return;
            }

            empTimeLeft = Mathf.Clamp(empTimeLeft - Time.deltaTime, 0.0f, float.MaxValue);

            if (empTimeLeft > 0.0f)
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    paralysed = true;
                }

                if (thrustParticles.isPlaying)
                {
                    thrustParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                if (thrustAudioSource.isPlaying)
                {
                    thrustAudioSource.Stop();
                }

                rightEye.GetComponent<MeshRenderer>().material = empAfflictedMat;
                leftEye.GetComponent<MeshRenderer>().material = empAfflictedMat;
                antennaTipRend.material = empAfflictedMat;

                ambientLight.color = Color.blue;
            }
            else
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    paralysed = false;
                }

                thrustParticles.Play();
                thrustAudioSource.Play();

                AudioManager.Instance.PlayEffectSound(transform.position, startupSound.name, 0.1f, 1f, 1f, 30f);

                rightEye.GetComponent<MeshRenderer>().material = eyeMat;
                leftEye.GetComponent<MeshRenderer>().material = eyeMat;
                antennaTipRend.material = antennaLightMat;

                ambientLight.color = Color.red;
            }
        }
        /// <summary>
        /// Runs on the master every 0.5 s while Investigating, and decides nothing until the body
        /// has reached the agent.
        /// </summary>
        protected IEnumerator UpdateInvestigate()
        {
            while (currentBehaviour == Behaviour.Investigating)
            {
                if (targetPlayer == null)
                {
                    targetPlayer = GetNearestPlayer();
                }

                // Under 3 units the drone circles to a random point within 8. Over 10 it chases
                // with probability aggression percent clamped to 0.8..1, so aggression 30 still
                // chases 80 percent of the time; otherwise it scouts and may spot again after 10
                // s.
                if (Vector3.Distance(transform.position, targetPlayer.transform.position) < 3.0f && reachedAgent)
                {//Move around player
                    SetDestination(GetNearbyPosition(targetPlayer.transform.position, 8.0f));
                }
                else if (Vector3.Distance(transform.position, targetPlayer.transform.position) > 10.0f && reachedAgent)
                {//Player is out of sight
                    float aggrPercent = aggressionDelta / 100.0f;
                    aggrPercent = Mathf.Clamp(aggrPercent, 0.8f, 1.0f);
                    if (Random.Range(0.0f, 1.0f) < aggrPercent)
                    {
                        SetDestination(GetNearbyPosition(targetPlayer.transform.position, 8.0f));
                    }
                    else
                    {
                        SetBehaviour(Behaviour.Scouting);
                        Invoke("ResetSpotted", 10.0f);
                    }
                }
                else if (reachedAgent) // we are investigating and the bot has gotten close enough.
                {   //Close enough to take a look and see what the player is doing
                    bool doneThing = false;

                    if (!HasLineOfSightToPlayer(targetPlayer))
                    {   //Drone Does not know where the player went
                        // Both rolls must pass, so at aggression 40 giving up has a 1/12 * 0.6 = 5
                        // percent chance per tick; vision resumes after 20 s.
                        if (Random.Range(0, 12) == 0 && Random.Range(0.0f, 100f) > aggressionDelta)
                        {//1 in 12 chance the drone gives up looking

                            StartCoroutine(TakePhoto());
                            SetBehaviour(Behaviour.Scouting);
                            Invoke("ResetSpotted", 20.0f);

                            doneThing = true;
                        }
                        else // we guess a random destination nearby               
                        {
                            SetDestination(GetNearbyPosition(targetPlayer.transform.position, 8.0f));
                        }
                    }

                    if (!doneThing)
                    {
                        bool doneTake = false;

                        // The range shrinks as aggression rises, 11 at aggression 0, 9 at 50 and 7
                        // at 100, so photos become more frequent.
                        if (Random.Range(0, 11 - (int)(4 * (aggressionDelta / 100f))) == 0)
                        {//1 in 11 chance it decides to do a little dance and take a photo
                            StartCoroutine(TakePhoto());

                            if (Random.Range(0, 7) == 0)
                            {//1 in 7 chance lose interest
                                Invoke("ResetSpotted", Random.Range(30.0f, 80.0f));
                                SetBehaviour(Behaviour.Scouting);

                                doneTake = true;
                            }
                        }

                        if (!doneTake)
                        {   // Random chance to target a very specific nearby position and then inspect from afar.
                            // Of 80 values: 0 moves within three quarters of the x-y distance to
                            // the player, 1 and 2 within 8, 3 within 16, and 4 gives up with a 30
                            // to 80 s delay; the other 75 keep the current spot.
                            int behaviourRand = Random.Range(0, 80);

                            if (behaviourRand == 0)
                            {
                                SetDestination(GetNearbyPosition(targetPlayer.transform.position, Vector2.Distance(transform.position, targetPlayer.transform.position) * 0.75f));
                            }
                            else if (behaviourRand == 1 || behaviourRand == 2)
                            {
                                SetDestination(GetNearbyPosition(targetPlayer.transform.position, 8.0f));
                            }
                            else if (behaviourRand == 3)
                            {
                                SetDestination(GetNearbyPosition(targetPlayer.transform.position, 16.0f));
                            }
                            else if (behaviourRand == 4)
                            {
                                Invoke("ResetSpotted", Random.Range(30.0f, 80.0f));
                                SetBehaviour(Behaviour.Scouting);
                            }
                        }
                    }

                }

                yield return new WaitForSeconds(0.5f);
            } //EndOfWhile

        }
        /// <summary>
        /// Random point inside a sphere of the given radius, so it can also land above or below the
        /// target's height.
        /// </summary>
        protected Vector3 GetNearbyPosition(Vector3 targetPos, float range)
        {
            Vector3 randomDir = (Vector3)(Random.insideUnitSphere * range);
            return randomDir + targetPos;
        }

        /// <summary>
        /// Spawn point index 2 of the owner factory, so the factory needs at least three spawn
        /// points.
        /// </summary>
        protected Vector3 GetFactoryReturnPoint()
        {
            return ownerFactory.pRobotSpawnPoints[2].transform.position;
        }
        /// <summary>
        /// Flashes the camera light and flash object for 0.1 s, then records the drone's position
        /// as a custom scout point on the factory.
        /// </summary>
        protected IEnumerator TakePhoto()
        {
            cameraLight.enabled = true;
            flashObject.gameObject.SetActive(true);
            AudioManager.Instance.PlayEffectSound(transform.position, cameraSound.name, 0.3f, 1f, 1f, 40f);

            yield return new WaitForSeconds(0.1f);

            cameraLight.enabled = false;
            flashObject.gameObject.SetActive(false);

            CreateScoutPoint();
        }
        protected void CreateScoutPoint()
        {
            ownerFactory.CreateCustomScoutPoint(transform.position);
        }

        /// <summary>
        /// Drones always ask to be saved.
        /// </summary>
        public override bool IsSaveNecessary()
        {
            return true;
        }
        /// <summary>
        /// Builds the JSON text held in saveString for Save to write. The scout target is stored as
        /// its index in the factory's list, 0 when there is none, and the target player by Steam
        /// ID, empty when there is none.
        /// </summary>
        public override void GenerateSaveFiles()
        {
            int scoutLoc = 0;
            if (currentScoutTarget != null)
            {
                scoutLoc = ownerFactory.GetAllScoutingLocations().IndexOf(currentScoutTarget);
            }

            int behaviour = (int)currentBehaviour;

            string targetPlayerID = string.Empty;
            if (targetPlayer != null)
            {
                targetPlayerID = targetPlayer.pSteamID;
            }

            Drone_Save newStruct = new Drone_Save(
                transform.position,
                transform.rotation,
                rb.velocity,
                rb.angularVelocity,
                currentHealth,
                aggressionDelta,
                awarenessDelta,
                ownerFactory.GetFactoryIndex(),
                behaviour,
                scoutLoc,
                guidanceTransform.position,
                guidanceTransform.rotation,
                empTimeLeft,
                GUID.ToString(),
                targetPlayerID
                );

            saveString = JsonUtility.ToJson(newStruct, true);
        }

        /// <summary>
        /// The file name uses the first six characters of the GUID. The path goes into validPaths
        /// before the unchanged check, so an unchanged drone is still listed, and the file is
        /// written only when saveString differs from the last written or loaded text.
        /// </summary>
        public override void Save()
        {
            string savePath = Path.Combine(SaveManager.Instance.droneSavePath, "Drone_" + GUID.ToString().Substring(0, 6) + SaveManager.Instance.pSaveFileExtension);

            SaveManager.Instance.validPaths.Add(savePath);
            if (saveString == originalSaveString)
            {
                return;
            }

            //Overwrite save file if changes were made.
            originalSaveString = saveString;

            SaveManager.Instance.WriteFile(savePath, saveString);

        }

        /// <summary>
        /// A save whose GUID is already registered destroys this new drone instead. Otherwise the
        /// state is restored in order, with health, behaviour and EMP sent as RPCs; an out-of-range
        /// scout index falls back to 0.
        /// </summary>
        public virtual void Load(Drone_Save save, string _saveString)
        {

            if (GUIDManager.Instance.IsGUIDValid(save.botGUID))
            {
                if (GUIDManager.Instance.IsGUIDAlreadyRegistered(new System.Guid(save.botGUID)))
                {
                    Debug.LogWarning("Bot with this GUID already exists!");
                    Destroy(gameObject);
                    return;
                }

                GUID = new System.Guid(save.botGUID);
            }

            transform.position = save.position;
            transform.rotation = save.rotation;
            rb.velocity = save.velocity;
            rb.angularVelocity = save.angularVelocity;

            // Goes through the RPC, so on the master a saved health of zero or less kills the
            // drone.
            SetHealth(save.health);

            if (save.targetPlayerID != string.Empty)
            {
                targetPlayer = NetworkedGameManager.Instance.GetPlayerBySteamID(save.targetPlayerID);
            }

            aiAgent.Teleport(save.guidanceAgentPos);
            if (ownerFactory != null)
            {
                scoutingLocations.AddRange(ownerFactory.GetAllScoutingLocations());
            }

            // Behaviour is set before the scout target, so entering Scouting first picks a random
            // location that SetScoutingLocation then replaces.
            SetBehaviour((Behaviour)save.currentBehaviour);

            if (save.currentScoutingLocationIndex > scoutingLocations.Count - 1)
            {
                save.currentScoutingLocationIndex = 0;
            }

            guidanceTransform.transform.rotation = save.guidanceAgentRot;

            if (save.currentBehaviour == (int)Behaviour.Scouting)
            {
                SetScoutingLocation(scoutingLocations[save.currentScoutingLocationIndex]);
            }
            else
            {
                currentScoutTarget = scoutingLocations[save.currentScoutingLocationIndex];
            }

            AfflictEMP(save.empTimeLeft);

            // Keeps the loaded text as the baseline so Save skips writing until something changes.
            originalSaveString = _saveString;

        }
        /// <summary>
        /// Linear search over living players; returns null when there is none.
        /// </summary>
        public NetworkedPlayer GetNearestPlayer()
        {
            float distance = Mathf.Infinity;
            NetworkedPlayer foundPlayer = null;

            for (int i = 0; i < NetworkedGameManager.Instance.players.Count; i++)
            {
                if (NetworkedGameManager.Instance.players[i].isDead)
                {
                    continue;
                }

                if (Vector3.Distance(NetworkedGameManager.Instance.players[i].transform.position, transform.position) < distance)
                {
                    distance = Vector3.Distance(NetworkedGameManager.Instance.players[i].transform.position, transform.position);
                    foundPlayer = NetworkedGameManager.Instance.players[i];
                }
            }

            return foundPlayer;
        }

        /// <summary>
        /// Runs on the master when a client asks from Start. References go out as indices or view
        /// IDs, with -1 meaning none: the scout target's index in this drone's list, the target
        /// player's PhotonView ID and the factory's index in RobotsManager.pFactories. An unknown
        /// actor number is ignored.
        /// </summary>
        [PunRPC]
        protected void PushRobotDataToPlayer(int playerID)
        {
            Photon.Realtime.Player target = PhotonNetwork.CurrentRoom.GetPlayer(playerID);
            if (target == null) return;

            int scoutInt = -1;
            if (currentScoutTarget != null)
            {
                scoutInt = scoutingLocations.IndexOf(currentScoutTarget);
            }

            int targetPlayerID = -1;
            if (targetPlayer != null)
            {
                targetPlayerID = targetPlayer.photonView.ViewID;
            }

            photonView.RPC("SetRobotData", target, currentBehaviour, currentHealth, aggressionDelta, awarenessDelta, empTimeLeft, stopAgentPursueForce, scoutInt, targetPlayerID,
            System.Array.IndexOf(RobotsManager.Instance.pFactories, ownerFactory), GUID.ToString());
        }
        /// <summary>
        /// Applies the master's snapshot on the requesting client. The factory and scout indices
        /// are range checked or clamped, and a view ID that cannot be found leaves targetPlayer as
        /// it was. Behaviour is applied locally, so master-only branches do not run here but
        /// effects such as the alert light do.
        /// </summary>
        [PunRPC]
        protected void SetRobotData(Behaviour _currentBehaviour, float _health, float _aggression, float _awareness, float _empTime, bool _stopPursueForce, int scoutTargetIndex, int targetPlayerID, int ownerFactoryIndex, string botGUID)
        {
            currentHealth = _health;
            aggressionDelta = _aggression;
            awarenessDelta = _awareness;
            empTimeLeft = _empTime;
            stopAgentPursueForce = _stopPursueForce;

            if (GUIDManager.Instance.IsGUIDValid(botGUID))
            {
                GUIDManager.Instance.DeregisterObject(this);  //Replacing a guid might cause a registered guid to be invalid so deregiser before change occurs first.
                GUID = new System.Guid(botGUID);
                GUIDManager.Instance.RegisterObject(this);
            }

            UpdateSmoke();

            if (ownerFactoryIndex >= 0 && ownerFactoryIndex < RobotsManager.Instance.pFactories.Length)
            {
                ownerFactory = RobotsManager.Instance.pFactories[ownerFactoryIndex];
            }

            if (scoutingLocations.Count == 0 && ownerFactory != null)
            { // no scouting locations set by loading.
                scoutingLocations.AddRange(ownerFactory.GetAllScoutingLocations());
            }

            if (scoutTargetIndex != -1 && scoutingLocations.Count > 0)
            {
                SetScoutingLocation(scoutingLocations[Mathf.Clamp(scoutTargetIndex, 0, scoutingLocations.Count - 1)]);
            }

            if (targetPlayerID != -1)
            {
                PhotonView targetPlayerPhotonView = PhotonView.Find(targetPlayerID);
                if (targetPlayerPhotonView != null)
                {
                    targetPlayer = targetPlayerPhotonView.gameObject.GetComponent<NetworkedPlayer>();
                }

            }

            SetBehaviour(_currentBehaviour, false);
        }
    }
}
