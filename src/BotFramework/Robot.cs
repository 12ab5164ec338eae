/*
 * Drives one networked saw robot over Photon: the master client runs its movement, vision,
 * behaviour choice and death, while each client mirrors state through PunRPC methods that the
 * public entry points broadcast to RpcTarget.All. Behaviour changes flow from SetBehaviour into
 * SetBehaviour_Networked. That method deploys or retracts the saw and swaps the light materials.
 * On the master it also starts the AttackLoop or UpdateInvestigate coroutines, which keep running
 * until the behaviour changes again. Timed vision checks, nearness to players, sentry hits and
 * player deaths feed aggression and behaviour, and aggression changes may be forwarded to the
 * owning factory. Saw triggers fill a shared list of players that Update drains each frame as
 * damage. State is saved as JSON through GenerateSaveFiles, Save and Load, and a client that joins
 * late asks the master for a snapshot through PushRobotDataToPlayer and SetRobotData.
 */
using Game.Audio;
using Game.Effects;
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.Networking;
using Game.ObjectScripts;
using Game.Player;
using Game.Saving;
using Game.Settings;
using Game.StorageUnitFramework;
using Game.TimeManagement;
using Game.UI;
using Game.Utilities;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Game.BotFramework
{
    /// <summary>
    /// Most public mutators here (Damage, SetHealth, SetDeltas, ChangeAggression, AfflictEMP,
    /// SetTargetPlayer) only send an RPC, so the state change happens in the matching _Networked
    /// method on every client, the caller included.
    /// </summary>
    public class Robot : BotEntity
    {
        /// <summary>
        /// Candidate patrol targets. Start, Load or SetRobotData fill the list from the owner
        /// factory, or with the single intro scout location for the intro robot. Save data and the
        /// join-time snapshot both refer to entries by index.
        /// </summary>
        [HideInInspector]
        protected List<ScoutingLocation> scoutingLocations = new List<ScoutingLocation>();

        [Header("References")]
        [SerializeField]
        protected RobotMotion rMotion;
        public RobotMotion pRMotion { get { return rMotion; } }
        [SerializeField]
        protected RobotHeadController rHeadController;
        [SerializeField]
        protected ParticleSystem smokeParticles;
        [SerializeField]
        protected ParticleSystem thrustParticles;
        [SerializeField]
        protected AudioSource thrustAudioSource;
        [SerializeField]
        protected MeshRenderer lightRingRenderer;
        [SerializeField]
        protected Material lightRingOffMat;
        [SerializeField]
        protected Transform rHead;
        [SerializeField]
        protected Transform rAntenna;
        [SerializeField]
        protected AudioSource destroyAudioSource;
        [SerializeField]
        protected AudioSource shutDownAudioSource;
        [SerializeField]
        protected Transform sawTransform;
        [SerializeField]
        protected AudioSource sawBladeAudioSource;
        [SerializeField]
        protected AudioSource sawBladeStartupSource;
        [SerializeField]
        protected Material lightRingAttackingMat;
        [SerializeField]
        protected Collider sawCollider;
        [SerializeField]
        protected AudioSource sawImpactAudioSource;
        [SerializeField]
        protected Material lightRingDefaultMat;
        [SerializeField]
        protected Light aggressionLight;
        [SerializeField]
        protected Material lightRingEMPAffected;
        [SerializeField]
        protected MeshCollider bodyCollider;
        [SerializeField]
        protected MeshCollider headCollider;
        [SerializeField]
        protected Transform armContainer;
        [SerializeField]
        protected ParticleSystem sphericalSparks;
        [SerializeField]
        protected Transform obstructionCheckPoint;
        /// <summary>
        /// Supplies scouting locations, return points and the save factory index, and receives
        /// forwarded aggression. On a late-joining client it is set from the master's snapshot in
        /// SetRobotData.
        /// </summary>
        [HideInInspector]
        public Factory ownerFactory;

        [Header("Damage settings")]
        [SerializeField]
        protected float minDamageImpulse = 100f;
        [SerializeField]
        protected float impulseDamageScale = 0.5f;
        /// <summary>
        /// Players whose health Update lowers each frame while Attacking. OnTriggerEnter adds each
        /// player once, after a saw line-of-sight check. OnTriggerExit removes entries, and
        /// OnPlayerDie clears the list.
        /// </summary>
        protected List<PlayerHealth> playersBeingDamaged = new List<PlayerHealth>();
        /// <summary>
        /// Per-second saw damage. Against players it is scaled by Time.deltaTime and a GameManager
        /// multiplier. Against destroyable obstacles it is scaled by Time.fixedDeltaTime, a
        /// separate multiplier and 0.5. Example: 20 per second at 60 frames with multiplier 1
        /// removes about 0.33 health per frame.
        /// </summary>
        [SerializeField]
        protected float dmgPerSecond = 20f;

        [Header("Sounds")]
        [SerializeField]
        protected AudioClip[] destroySounds;
        [SerializeField]
        protected AudioClip[] shutdownSounds;
        [SerializeField]
        protected AudioClip startupSound;
        /// <summary>
        /// Handle of the running FadeSawVolume coroutine, or null when no fade is running. Update
        /// only rewrites the saw loop volume while this is null, and DeploySaw and RetractSaw stop
        /// the old fade before starting a new one.
        /// </summary>
        protected Coroutine sawBladeSoundCoroutine;

        [Header("Animation")]
        [SerializeField]
        protected Animation armAnimation;

        [Header("Vision")]
        [SerializeField]
        protected float visionUpdateTime = 1f;
        [SerializeField]
        protected float robotFOV = 70f;
        [SerializeField]
        protected float maxDetectionDistance = 100f;
        [SerializeField]
        protected float maxSpotChancePerVisionUpdate = 0.75f;

        /// <summary>
        /// Current patrol target. GenerateSaveFiles and PushRobotDataToPlayer look it up by index,
        /// and a location not in the searched list yields -1 from IndexOf.
        /// </summary>
        protected ScoutingLocation currentScoutingLocationTarget;
        [SerializeField]
        protected LayerMask attackCheckMask;
        [SerializeField]
        protected LayerMask visionLayerMask;
        /// <summary>
        /// Set when UpdateVision spots someone. It blocks further vision checks until a delayed
        /// ResetSpotted clears it.
        /// </summary>
        protected bool spottedPlayer;

        public bool isAttacking { get; protected set; }
        /// <summary>
        /// The numeric values are written into save files and cast back in Load, so reordering
        /// members changes what existing saves mean. GenerateSaveFiles relies on Attacking being 2.
        /// </summary>
        public enum Behaviour
        {
            Scouting,
            Investigating,
            Attacking,
            AttackingSentry,
            ReturnToFactory
        }
        public Behaviour currentBehaviour { get; protected set; }
        public bool sawDrawn { get; protected set; }

        [HideInInspector]
        public bool isIntroRobot;

        protected Sentry sentryToAttack;
        /// <summary>
        /// Cleared every physics step in FixedUpdate.
        /// </summary>
        protected bool recentlyDamagedSentry;

        /// <summary>
        /// While true, UpdateInvestigate never takes its random chance to drop a distant target.
        /// The flag is cleared once the target comes within 20 units.
        /// </summary>
        [HideInInspector]
        public bool dontAbandonInvestigate;

        /// <summary>
        /// Player being attacked or investigated. Vision, nearest-player lookups, the join
        /// snapshot, Load and SetTargetPlayer_Networked set it, and SetTargetPlayer(-1) clears it
        /// when the robot gives up.
        /// </summary>
        [HideInInspector]
        protected NetworkedPlayer targetPlayer;
        public NetworkedPlayer pTargetPlayer { get { return targetPlayer; } }

        /// <summary>
        /// True while the robot falls with its motion paralysed. On the master it ends when ground
        /// is found under the detection ray or the robot collides with the Default layer.
        /// </summary>
        public bool dropMode { get; protected set; }

        /// <summary>
        /// Resets health to 100 and clears the combat flags, then caches the motion rigidbody into
        /// botRB. Non-master clients make the body kinematic and destroy the motion and head
        /// controllers, so movement and head control run only on the master client.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            maxHealth = 100f;
            currentHealth = maxHealth;
            isDead = false;
            sawDrawn = false;
            isAttacking = false;
            dropMode = false;

            botRB = rMotion.pRb;

            if (!PhotonNetwork.IsMasterClient)
            {
                botRB.isKinematic = true;
                Destroy(rMotion);
                Destroy(rHeadController);
            }
        }

        protected virtual void Start()
        {
            // A GUID already assigned is kept; only Guid.Empty gets a freshly generated one before
            // registration.
            if (GUID == Guid.Empty)
            {
                GUID = GUIDManager.Instance.GenerateUniqueGUID();
            }

            GUIDManager.Instance.RegisterObject(this);

            RobotsManager.Instance.RegisterRobot(this);

            // Scouting locations are filled only when nothing else has filled them. A non-intro
            // robot without a factory is left with none.
            if (scoutingLocations.Count == 0)
            {
                if (ownerFactory != null && !isIntroRobot)
                {
                    scoutingLocations.AddRange(ownerFactory.GetAllScoutingLocations());
                }
                else
                {
                    if (isIntroRobot)
                    {
                        scoutingLocations.Add(TimeManager.Instance.pIntroScoutLocation);
                    }
                }
            }

            // Vision runs on its own timer rather than every frame; the first check happens
            // visionUpdateTime seconds after Start.
            InvokeRepeating("UpdateVision", visionUpdateTime, visionUpdateTime);

            aggressionLight.enabled = false;

            if (PhotonNetwork.IsMasterClient)
            {
                // Only the master reacts to player deaths; Die_Networked removes the handler
                // again.
                Networking.NetworkedGameManager.Instance.onAnyPlayerDied += OnPlayerDie;
            }

            if (!PhotonNetwork.IsMasterClient)
            {
                // A non-master client asks the master for the current state, and the master
                // answers with SetRobotData sent only to this client.
                photonView.RPC("PushRobotDataToPlayer", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
            }
        }

        /// <summary>
        /// Runs visual and audio upkeep on every client, then splits. Non-master clients only apply
        /// saw damage and count down EMP. The master also decides behaviour, drives scouting and
        /// chasing, and raises aggression near players.
        /// </summary>
        protected virtual void Update()
        {
            UpdateSaw();
            UpdateArmAngle();
            if (dropMode && PhotonNetwork.IsMasterClient) UpdateDropMode();

            // The looping saw volume is rewritten only when no fade is in progress. After a fade
            // finishes it settles at 0.07 of the effects volume percentage, e.g. 0.07 * 80 / 100 =
            // 0.056.
            if (sawBladeAudioSource.isPlaying && sawBladeSoundCoroutine == null)
            {
                sawBladeAudioSource.volume = 0.07f * SettingsManager.Instance.effectsVolume / 100f;
            }
            // Sparks follow the impact sound: once the sound stops, the sparks are stopped too.
            if (!sawImpactAudioSource.isPlaying && sphericalSparks.isPlaying)
            {
                sphericalSparks.Stop();
            }
            if (thrustAudioSource.isPlaying)
            {
                thrustAudioSource.volume = 0.04f * SettingsManager.Instance.effectsVolume / 100f;
            }

            if (!PhotonNetwork.IsMasterClient)
            {
                // Each client applies saw damage to the players in its own list, which trigger
                // callbacks on that client fill.
                if (currentBehaviour == Behaviour.Attacking)
                {
                    for (int i = 0; i < playersBeingDamaged.Count; i++)
                    {
                        if (playersBeingDamaged[i] != null)
                        {
                            playersBeingDamaged[i].ChangeHealth((-dmgPerSecond * Time.deltaTime) * GameManager.Instance.robotDamage_Multiplier);
                        }
                    }
                }

                if (empTimeLeft > 0f)
                {
                    UpdateEMP();
                }

                return;
            }

            // A robot more than 500 units above or below the origin is killed.
            if (Mathf.Abs(transform.position.y) > 500f)
            {
                Die();
            }

            // While EMP time remains, the master skips every behaviour decision below.
            if (empTimeLeft > 0f)
            {
                UpdateEMP();
                return;
            }

            // Aggression at exactly 100 with a living player present forces an attack, unless the
            // robot is already attacking a player or sentry. It also spreads aggression to nearby
            // robots.
            if (aggressionDelta == 100f && GetNearestPlayer() != null && !GetNearestPlayer().isDead && currentBehaviour != Behaviour.Attacking && currentBehaviour != Behaviour.AttackingSentry)
            {
                SetBehaviour(Behaviour.Attacking);
                IncreaseNearbyRobotsAggression(25f, 95f);
            }

            if (currentBehaviour == Behaviour.Scouting)
            {
                if (currentScoutingLocationTarget == null)
                {
                    currentScoutingLocationTarget = scoutingLocations[UnityEngine.Random.Range(0, scoutingLocations.Count)];
                }

                if (!rMotion.HasPath())
                {
                    rMotion.SetDestination(currentScoutingLocationTarget.transform.position);
                }

                // Within 2.5 units of the target a new random location is chosen, and the same
                // location may be picked again.
                if (Vector3.Distance(transform.position, currentScoutingLocationTarget.transform.position) < 2.5f && scoutingLocations.Count > 0)
                {
                    currentScoutingLocationTarget = scoutingLocations[UnityEngine.Random.Range(0, scoutingLocations.Count)];
                    rMotion.SetDestination(currentScoutingLocationTarget.transform.position, false);
                }
            }
            else if (currentBehaviour == Behaviour.Attacking)
            {
                // With no target the nearest living player is taken. If none remain, the robot
                // heads home without replicating the change.
                if (targetPlayer == null)
                {
                    targetPlayer = GetNearestPlayer();
                }

                if (targetPlayer == null)
                {
                    SetBehaviour(Behaviour.ReturnToFactory, false);
                    return;
                }

                // Close to the target (under 2 units), or when pursuit force is stopped, the robot
                // turns to face the player; otherwise it faces its guidance agent.
                if (Vector3.Distance(transform.position, targetPlayer.transform.position) < 2f || stopAgentPursueForce)
                {
                    rMotion.FacePlayer();
                }
                else
                {
                    rMotion.FaceGuidanceAgent();
                }

                for (int i = 0; i < playersBeingDamaged.Count; i++)
                {
                    if (playersBeingDamaged[i] != null)
                    {
                        playersBeingDamaged[i].ChangeHealth((-dmgPerSecond * Time.deltaTime) * GameManager.Instance.robotDamage_Multiplier);
                    }
                }
            }
            else if (currentBehaviour == Behaviour.ReturnToFactory && rMotion.IsOnNavMesh() && rMotion.RemainingDistance() < 1f && Vector3.Distance(ownerFactory.transform.position, transform.position) < 40f)
            {
                RobotsManager.Instance.DeregisterRobot(this);
                Destroy(rMotion.pGuidanceTransform.gameObject);
                Destroy(rHeadController);
                Destroy(rMotion);
                Destroy(gameObject);
                Destroy(this);
            }

            // Standing within 5 units of a living player raises aggression by 10 per second
            // without affecting the factory, so half a second of contact adds 5. ChangeAggression
            // sends nothing once aggression is 100.
            NetworkedPlayer nearestPlayer = GetNearestPlayer();
            if (nearestPlayer != null && Vector3.Distance(transform.position, nearestPlayer.transform.position) < 5f && !nearestPlayer.isDead)
            {
                ChangeAggression(10f * Time.deltaTime, false, 0.5f);
            }
        }

        /// <summary>
        /// Tilts the arm container toward the target's height. The direction to the target is moved
        /// into local space with its x component zeroed, so only the up/forward plane counts. The
        /// signed angle from the robot's -forward axis around -right is clamped to ±45 degrees and
        /// eased in at 3 times deltaTime per frame. Without a target the arm eases back to 0.
        /// </summary>
        protected void UpdateArmAngle()
        {
            float angle = 0f;
            if (targetPlayer != null)
            {
                Vector3 dir = targetPlayer.transform.position - transform.position;
                dir = transform.InverseTransformDirection(dir);
                dir.x = 0;

                angle = Vector3.SignedAngle(-transform.forward, transform.TransformDirection(dir), -transform.right);

                angle = Mathf.Clamp(angle, -45, 45);
            }

            Quaternion targetRot = Quaternion.Euler(-angle, 0, 0);
            armContainer.localRotation = Quaternion.Lerp(armContainer.localRotation, targetRot, Time.deltaTime * 3f);
        }

        protected virtual void FixedUpdate()
        {
            recentlyDamagedSentry = false;
        }

        /// <summary>
        /// Called from Update on the master while dropMode is set. Any ground collider within 10
        /// units straight below the motion's detection ray start, triggers ignored, ends drop mode
        /// on all clients.
        /// </summary>
        protected void UpdateDropMode()
        {
            if (Physics.Raycast(rMotion.detectionRayStart.position, Vector3.down, 10f, rMotion.groundDetectionMask, QueryTriggerInteraction.Ignore))
            {
                DisableDropMode();
            }
        }

        /// <summary>
        /// Master-only pursuit loop started by SetBehaviour_Networked, ticking every 0.2 seconds
        /// while the behaviour is Attacking or AttackingSentry. A loop started for AttackingSentry
        /// keeps running after a switch to Attacking, because that switch returns early on
        /// isAttacking.
        /// </summary>
        protected IEnumerator AttackLoop()
        {
            while (currentBehaviour == Behaviour.Attacking || currentBehaviour == Behaviour.AttackingSentry)
            {
                if (isDead)
                {
                    yield return null;
                }

                if (currentBehaviour == Behaviour.Attacking)
                {
                    if (!rMotion.HasPath())
                    {
                        rMotion.SetDestination(targetPlayer.transform.position);
                    }

                    // The re-path tolerance grows with distance, so far targets cause fewer
                    // destination updates: 0.1 under 25 units, 2.5 above 25, 10 above 100 and 50
                    // above 250. At 120 units away, the player must move more than 10 units from
                    // the current destination before it is reset.
                    float dist = 0.1f;
                    if (Vector3.Distance(this.transform.position, targetPlayer.transform.position) > 25f)
                    {
                        dist = 2.5f;
                    }
                    if (Vector3.Distance(this.transform.position, targetPlayer.transform.position) > 100f)
                    {
                        dist = 10f;
                    }
                    if (Vector3.Distance(this.transform.position, targetPlayer.transform.position) > 250f)
                    {
                        dist = 50f;
                    }

                    if (Vector3.Distance(targetPlayer.transform.position, rMotion.pCurrentDestination) > dist)
                    {
                        rMotion.SetDestination(targetPlayer.transform.position);
                    }
                }
                else if (currentBehaviour == Behaviour.AttackingSentry)
                {
                    // When the sentry is gone, the robot stops the impact sound and returns to
                    // attacking players only at full aggression; otherwise it stays in
                    // AttackingSentry.
                    if (sentryToAttack == null)
                    {
                        sawImpactAudioSource.Stop();

                        if (aggressionDelta == 100)
                        {
                            SetBehaviour(Behaviour.Attacking);
                        }
                    }
                }

                yield return new WaitForSeconds(0.2f);
            }
        }

        /// <summary>
        /// Each living player inside the cone, the range and line of sight gets one roll against a
        /// chance that falls off linearly with distance. The first successful roll stops the scan.
        /// </summary>
        protected void UpdateVision()
        {
            if (spottedPlayer || currentBehaviour == Behaviour.Attacking || currentBehaviour == Behaviour.AttackingSentry)
            {
                return;
            }
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            for (int i = 0; i < Networking.NetworkedGameManager.Instance.players.Count; i++)
            {
                Networking.NetworkedPlayer player = Networking.NetworkedGameManager.Instance.players[i];
                Vector3 normal = player.transform.position - rHead.position;
                // The head's up axis serves as its viewing direction.
                float angle = Vector3.Angle(rHead.transform.up, normal);

                if (angle <= robotFOV && Vector3.Distance(this.transform.position, player.transform.position) < maxDetectionDistance && HasLineOfSightToPlayer(player) && !player.isDead)
                {
                    float spotChance = maxSpotChancePerVisionUpdate * (1f - Mathf.Clamp(Vector3.Distance(transform.position, player.transform.position) / maxDetectionDistance, 0f, 1f));
                    if (UnityEngine.Random.Range(0f, 1f) < spotChance)
                    {
                        spottedPlayer = true;
                        targetPlayer = player;

                        SetBehaviour(Behaviour.Attacking);

                        // On a spot, every other Robot within 15 units that is still Scouting gets
                        // the same target and starts attacking as well. Bots that are not Robot,
                        // and robots doing anything else, are left alone.
                        for (int j = 0; j < RobotsManager.Instance.pBots.Count; j++)
                        {
                            if (RobotsManager.Instance.pBots[j] == this) continue;
                            if (Vector3.Distance(RobotsManager.Instance.pBots[j].transform.position, transform.position) < 15f)
                            {
                                if (RobotsManager.Instance.pBots[j] is Robot)
                                {
                                    if (((Robot)RobotsManager.Instance.pBots[j]).currentBehaviour == Behaviour.Scouting)
                                    {
                                        ((Robot)RobotsManager.Instance.pBots[j]).targetPlayer = player;
                                        ((Robot)RobotsManager.Instance.pBots[j]).SetBehaviour(Behaviour.Attacking);
                                    }
                                }
                            }
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Ignores null; otherwise sets the patrol target and sends the robot there at once. The
        /// change is not replicated, and Load calls this for scouting robots.
        /// </summary>
        public void SetScoutingLocation(ScoutingLocation location)
        {
            if (location == null) return;
            currentScoutingLocationTarget = location;

            rMotion.SetDestination(currentScoutingLocationTarget.transform.position, false);
        }

        /// <summary>
        /// Entry point for behaviour changes. A dead robot ignores the request with a warning. With
        /// replicate set, the change goes to every client including this one; false applies it only
        /// locally, as SetRobotData and the no-target case in Update do.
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
        /// Applies a behaviour on each client. The blocks run in order: scouting target pick, then
        /// saw and lights for Attacking or for anything other than AttackingSentry, then
        /// investigate setup, sentry attack and return-home setup. Movement and coroutines start
        /// only on the master.
        /// </summary>
        [PunRPC]
        protected void SetBehaviour_Networked(Behaviour newBehaviour)
        {
            currentBehaviour = newBehaviour;

            if (PhotonNetwork.IsMasterClient)
            {
                if (newBehaviour == Behaviour.Scouting)
                {
                    if (scoutingLocations.Count > 0)
                    {
                        currentScoutingLocationTarget = scoutingLocations[UnityEngine.Random.Range(0, scoutingLocations.Count)];
                        rMotion.SetDestination(currentScoutingLocationTarget.transform.position, false);
                    }
                }
            }


            if (newBehaviour == Behaviour.Attacking)
            {
                // Entering Attacking while isAttacking is already set, including from
                // AttackingSentry, returns here. The saw, lights and AttackLoop are not restarted,
                // and no later block runs.
                if (isAttacking) return;
                isAttacking = true;
                DeploySaw();

                lightRingRenderer.material = lightRingAttackingMat;
                aggressionLight.enabled = true;

                if (targetPlayer == null)
                {
                    targetPlayer = GetNearestPlayer();
                }

                if (PhotonNetwork.IsMasterClient)
                {
                    StartCoroutine(AttackLoop());
                }
            }
            else if (newBehaviour != Behaviour.AttackingSentry)
            {
                // Every behaviour other than the two attack states puts the saw away and clears
                // isAttacking.
                RetractSaw();

                lightRingRenderer.material = lightRingDefaultMat;
                aggressionLight.enabled = false;
                isAttacking = false;
            }

            // Investigating needs a target. If no living player exists, the robot is sent home
            // with a replicated change and the rest is skipped.
            if (newBehaviour == Behaviour.Investigating && PhotonNetwork.IsMasterClient)
            {
                if (targetPlayer == null)
                {
                    targetPlayer = GetNearestPlayer();
                }

                if (targetPlayer == null)
                {
                    SetBehaviour(Behaviour.ReturnToFactory);
                    return;
                }

                rMotion.SetDestination(GetNearbyPosition(targetPlayer.transform.position, 15f), false);

                StartCoroutine(UpdateInvestigate());
            }
            // AttackingSentry has no isAttacking guard. AttackedBySentry returns early when the
            // robot is already in this state, which keeps it from being entered twice.
            if (newBehaviour == Behaviour.AttackingSentry)
            {
                isAttacking = true;
                DeploySaw();

                lightRingRenderer.material = lightRingAttackingMat;
                aggressionLight.enabled = true;

                if (PhotonNetwork.IsMasterClient)
                {
                    StartCoroutine(AttackLoop());
                }
            }
            // Returning home picks a factory spawn point as the destination and leaves a custom
            // scout point where the robot gave up.
            if (newBehaviour == Behaviour.ReturnToFactory && PhotonNetwork.IsMasterClient)
            {
                rMotion.SetDestination(GetFactoryReturnPoint(), false);
                ownerFactory.CreateCustomScoutPoint(transform.position);
            }
        }

        /// <summary>
        /// Linear scan of all players that skips dead ones. It returns null when the list is empty
        /// or everyone is dead, and ties keep the earlier player because the comparison is strict.
        /// </summary>
        public NetworkedPlayer GetNearestPlayer()
        {
            float lowestDist = Mathf.Infinity;
            NetworkedPlayer nearestPlayer = null;
            for (int i = 0; i < Networking.NetworkedGameManager.Instance.players.Count; i++)
            {
                if (!Networking.NetworkedGameManager.Instance.players[i].isDead)
                {
                    if (Vector3.Distance(Networking.NetworkedGameManager.Instance.players[i].transform.position, transform.position) < lowestDist)
                    {
                        lowestDist = Vector3.Distance(Networking.NetworkedGameManager.Instance.players[i].transform.position, transform.position);
                        nearestPlayer = Networking.NetworkedGameManager.Instance.players[i];
                    }
                }
            }

            return nearestPlayer;
        }

        /// <summary>
        /// Picks uniformly from all players, dead ones included.
        /// </summary>
        public NetworkedPlayer GetRandomPlayer()
        {
            return Networking.NetworkedGameManager.Instance.players[UnityEngine.Random.Range(0, Networking.NetworkedGameManager.Instance.players.Count)];
        }

        /// <summary>
        /// Returns Vector3.zero with a warning when no factory is set; otherwise the position of a
        /// randomly indexed robot spawn point of the owner factory.
        /// </summary>
        protected Vector3 GetFactoryReturnPoint()
        {
            if (ownerFactory == null)
            {
                Debug.LogWarning("Failed to get factory return point: ownerFactory null");
                return Vector3.zero;
            }
            else
            {

                return ownerFactory.pRobotSpawnPoints[UnityEngine.Random.Range(0, (ownerFactory.pRobotSpawnPoints.Length - 1))].transform.position;
            }
        }

        /// <summary>
        /// Maps health to a smoke grey. The lerp factor is health over half of max health, and
        /// Mathf.Lerp clamps it: at 25 of 100 the shade is 0.1 + 0.5 * 0.5 = 0.35, and anything at
        /// or above 50 gives 0.6. Smoke starts once health drops below half and is not stopped here
        /// when health rises again.
        /// </summary>
        protected void UpdateSmoke()
        {
            ParticleSystem.MainModule main = smokeParticles.main;
            float col = Mathf.Lerp(0.1f, 0.6f, currentHealth / (maxHealth / 2f));
            main.startColor = new Color(col, col, col);

            if (currentHealth < (maxHealth / 2f) && !smokeParticles.isPlaying)
            {
                smokeParticles.Play();
            }
        }

        /// <summary>
        /// The damage source is ignored; the amount is broadcast so every client lowers its own
        /// copy of health.
        /// </summary>
        public override void Damage(float amount, NetworkedPlayer dmgSource = null)
        {
            photonView.RPC("Damage_Networked", RpcTarget.All, amount);
        }
        /// <summary>
        /// Each client updates health and smoke, but only the master triggers death, and only once
        /// because of the isDead check.
        /// </summary>
        [PunRPC]
        public void Damage_Networked(float amount)
        {
            currentHealth -= amount;
            UpdateSmoke();

            if (currentHealth <= 0f && !isDead && PhotonNetwork.IsMasterClient)
            {
                Die();
            }
        }
        /// <summary>
        /// Overwrites health on every client; Load uses it to restore the saved value.
        /// </summary>
        public virtual void SetHealth(float newHealth)
        {
            photonView.RPC("SetHealth_Networked", RpcTarget.All, newHealth);
        }
        /// <summary>
        /// A value at or below zero kills the robot on the master, and Die itself ignores repeat
        /// calls on a dead robot.
        /// </summary>
        [PunRPC]
        public void SetHealth_Networked(float newHealth)
        {
            currentHealth = newHealth;
            UpdateSmoke();

            if (currentHealth <= 0f && PhotonNetwork.IsMasterClient)
            {
                Die();
            }
        }

        /// <summary>
        /// Sends the death RPC to all clients once; a robot already marked dead is ignored.
        /// </summary>
        protected override void Die()
        {
            if (isDead) return;

            photonView.RPC("Die_Networked", RpcTarget.All);
        }
        /// <summary>
        /// Turns the robot into a physics wreck on each client. The master stops listening to
        /// player deaths, hands death to the motion component, decides whether head and saw break
        /// off and tells the others, drops loot and alerts nearby drones. Every client silences
        /// effects, plays death sounds, strips its Photon components, deregisters the robot and
        /// removes the wreck after 60 seconds.
        /// </summary>
        [PunRPC]
        public void Die_Networked()
        {
            isDead = true;

            if (PhotonNetwork.IsMasterClient)
            {
                Networking.NetworkedGameManager.Instance.onAnyPlayerDied -= OnPlayerDie;
                rMotion.Die();
            }
            else
            {
                // Non-master clients lower drag on their body before it is made non-kinematic
                // below.
                botRB.angularDrag = 0.1f;
                botRB.drag = 0.1f;
            }

            lightRingRenderer.material = lightRingOffMat;
            aggressionLight.enabled = false;

            if (thrustParticles.isPlaying) thrustParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            thrustAudioSource.Stop();
            sphericalSparks.Stop();
            if (smokeParticles.isPlaying) smokeParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (sawDrawn == true)
                sawBladeAudioSource.Stop();

            sawImpactAudioSource.Stop();

            // The antenna roll is made separately on each client, so whether it breaks off can
            // differ between players; it falls off with about a 40 percent chance.
            if (UnityEngine.Random.Range(0f, 1f) > 0.6f)
            {
                Rigidbody newRB = rAntenna.gameObject.AddComponent<Rigidbody>();
                newRB.mass = 0.5f;
                rAntenna.SetParent(null);
                newRB.velocity = rMotion.pRb.velocity;
                newRB.angularVelocity = rMotion.pRb.angularVelocity;
                newRB.AddRelativeForce(Vector3.forward * 1f, ForceMode.Impulse);

                Destroy(rAntenna.gameObject, 60f);
            }

            if (PhotonNetwork.IsMasterClient)
            {
                // Head and saw detachment is rolled only on the master and replayed on other
                // clients through SetDeathDisconnects, so all players see the same pieces fall.
                // The head breaks off with a 30 percent chance; the saw breaks off with a 70
                // percent chance, and only if it was drawn.
                float disconnectHeadChance = UnityEngine.Random.Range(0f, 1f);
                bool headDisconnects = false;
                if (disconnectHeadChance > 0.7f)
                {
                    Rigidbody newRB = rHead.gameObject.AddComponent<Rigidbody>();
                    newRB.mass = 2f;
                    rHead.SetParent(null);
                    newRB.velocity = rMotion.pRb.velocity;
                    newRB.angularVelocity = rMotion.pRb.angularVelocity;
                    newRB.AddRelativeForce(Vector3.forward * 5f, ForceMode.Impulse);

                    Destroy(rHead.gameObject, 60f);
                    headDisconnects = true;
                }

                bool sawDisconnects = false;
                if (sawDrawn && UnityEngine.Random.Range(0f, 1f) > 0.3f)
                {
                    Rigidbody newRB = sawTransform.gameObject.AddComponent<Rigidbody>();
                    newRB.mass = 1f;
                    sawTransform.SetParent(null);
                    newRB.velocity = rMotion.pRb.velocity;
                    newRB.angularVelocity = rMotion.pRb.angularVelocity;
                    newRB.AddRelativeForce(-Vector3.right * 1f, ForceMode.Impulse);
                    newRB.AddRelativeTorque(Vector3.right * 100f, ForceMode.Impulse);

                    Destroy(sawTransform.gameObject, 60f);
                    sawDisconnects = true;
                }

                photonView.RPC("SetDeathDisconnects", RpcTarget.Others, headDisconnects, sawDisconnects);
            }

            rMotion.pRb.isKinematic = false;

            // A drawn arm gets its own BoxCollider, found by its fixed hierarchy path; renaming
            // anything on that path makes Find return null.
            if (sawDrawn == true)
            {
                transform.Find("Body/ArmContainer/ArmContainer_Secondary/Arm").gameObject.AddComponent<BoxCollider>();
            }

            // Death and shutdown clips are picked at random, with pitch varied between 0.8 and 1.2
            // and volumes scaled by the effects volume percentage.
            destroyAudioSource.clip = destroySounds[UnityEngine.Random.Range(0, destroySounds.Length)];
            destroyAudioSource.volume = 0.2f * (SettingsManager.Instance.effectsVolume / 100f);
            destroyAudioSource.pitch = UnityEngine.Random.Range(0.8f, 1.2f);
            destroyAudioSource.Play();
            shutDownAudioSource.clip = shutdownSounds[UnityEngine.Random.Range(0, shutdownSounds.Length)];
            shutDownAudioSource.volume = 0.1f * (SettingsManager.Instance.effectsVolume / 100f);
            shutDownAudioSource.pitch = UnityEngine.Random.Range(0.8f, 1.2f);
            shutDownAudioSource.Play();

            if (PhotonNetwork.IsMasterClient)
            {
                // The master raises the aggression of every Drone within 25 units by 95, which
                // clamps to 100 for any drone already at 5 or more.
                for (int i = 0; i < RobotsManager.Instance.pBots.Count; i++)
                {
                    if (RobotsManager.Instance.pBots[i] == this) continue;
                    if (RobotsManager.Instance.pBots[i] is Drone)
                    {
                        if (Vector3.Distance(RobotsManager.Instance.pBots[i].transform.position, transform.position) < 25f)
                        {
                            RobotsManager.Instance.pBots[i].ChangeAggression(95f, false, 1f);
                        }
                    }
                }
            }

            RobotsManager.Instance.DeregisterRobot(this);

            if (PhotonNetwork.IsMasterClient)
            {
                Destroy(rMotion.pGuidanceTransform.gameObject);

                Vector3 randomForce = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)) * 100f;
                Vector3 randomTorque = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)) * 100f;

                // randInt is 1 to 8, because the integer Random.Range excludes 9. A steel ingot
                // always drops, since every value passes the first test. Values 2 to 8 also drop
                // one other component, so 1 means steel only.
                int randInt = UnityEngine.Random.Range(1, 9);
                if (randInt >= 1) StorageUnitManager.Instance.CreateStorageUnit("Components/SteelIngot/SteelIngot", 0f, transform.position + new Vector3(0f, UnityEngine.Random.Range(-0.5f, 0.5f)), Quaternion.identity, rMotion.pRb.velocity, Vector3.zero, randomForce, Vector3.zero, true, "");
                if (randInt == 2) StorageUnitManager.Instance.CreateStorageUnit("Components/CopperIngot/CopperIngot", 0f, transform.position + new Vector3(0f, UnityEngine.Random.Range(-0.5f, 0.5f)), Quaternion.identity, rMotion.pRb.velocity, Vector3.zero, randomTorque, Vector3.zero, true, "");
                if (randInt == 3) StorageUnitManager.Instance.CreateStorageUnit("Components/Screws/Screws", 0f, transform.position + new Vector3(0f, UnityEngine.Random.Range(-0.5f, 0.5f)), Quaternion.identity, rMotion.pRb.velocity, Vector3.zero, randomTorque, Vector3.zero, true, "");
                if (randInt == 4) StorageUnitManager.Instance.CreateStorageUnit("Components/CopperWire/CopperWire", 0f, transform.position + new Vector3(0f, UnityEngine.Random.Range(-0.5f, 0.5f)), Quaternion.identity, rMotion.pRb.velocity, Vector3.zero, randomTorque, Vector3.zero, true, "");
                if (randInt == 5) StorageUnitManager.Instance.CreateStorageUnit("Components/CircuitBoard/CircuitBoard", 0f, transform.position + new Vector3(0f, UnityEngine.Random.Range(-0.5f, 0.5f)), Quaternion.identity, rMotion.pRb.velocity, Vector3.zero, randomTorque, Vector3.zero, true, "");
                if (randInt == 6) StorageUnitManager.Instance.CreateStorageUnit("Components/Gear/Gear", 0f, transform.position + new Vector3(0f, UnityEngine.Random.Range(-0.5f, 0.5f)), Quaternion.identity, rMotion.pRb.velocity, Vector3.zero, randomTorque, Vector3.zero, true, "");
                if (randInt == 7) StorageUnitManager.Instance.CreateStorageUnit("Components/CopperPipes/CopperPipes", 0f, transform.position + new Vector3(0f, UnityEngine.Random.Range(-0.5f, 0.5f)), Quaternion.identity, rMotion.pRb.velocity, Vector3.zero, randomTorque, Vector3.zero, true, "");
                if (randInt == 8) StorageUnitManager.Instance.CreateStorageUnit("Components/Battery/Battery", 0f, transform.position + new Vector3(0f, UnityEngine.Random.Range(-0.5f, 0.5f)), Quaternion.identity, rMotion.pRb.velocity, Vector3.zero, randomTorque, Vector3.zero, true, "");

                Destroy(rHeadController);
                Destroy(rMotion);
            }

            // Removing the Photon components on every client ends network syncing for the wreck,
            // which from here on is simulated locally by each client.
            Destroy(rHead.GetComponent<PhotonTransformView>());
            Destroy(rHead.GetComponent<PhotonView>());
            Destroy(GetComponent<PhotonTransformView>());
            Destroy(GetComponent<PhotonView>());

            botRB.isKinematic = false;

            // The wreck object lives another 60 seconds, while this script component is removed at
            // once.
            Destroy(gameObject, 60f);
            Destroy(this);
        }
        /// <summary>
        /// Replays the master's head and saw detachment on other clients with the same masses and
        /// impulses, so the pieces leave the wreck the way they did on the master.
        /// </summary>
        [PunRPC]
        protected void SetDeathDisconnects(bool headDisconnects, bool sawDisconnects)
        {
            if (headDisconnects)
            {
                Rigidbody newRB = rHead.gameObject.AddComponent<Rigidbody>();
                newRB.isKinematic = false;
                newRB.mass = 2f;
                rHead.SetParent(null);
                newRB.velocity = rMotion.pRb.velocity;
                newRB.angularVelocity = rMotion.pRb.angularVelocity;
                newRB.AddRelativeForce(Vector3.forward * 5f, ForceMode.Impulse);

                Destroy(rHead.gameObject, 60f);
            }

            if (sawDisconnects)
            {
                Rigidbody newRB = sawTransform.gameObject.AddComponent<Rigidbody>();
                newRB.mass = 1f;
                sawTransform.SetParent(null);
                newRB.velocity = rMotion.pRb.velocity;
                newRB.angularVelocity = rMotion.pRb.angularVelocity;
                newRB.AddRelativeForce(-Vector3.right * 1f, ForceMode.Impulse);
                newRB.AddRelativeTorque(Vector3.right * 100f, ForceMode.Impulse);

                Destroy(sawTransform.gameObject, 60f);
            }
        }

        /// <summary>
        /// Only contacts on the body or head collider count. Drop mode ends on the master when the
        /// robot hits anything on the Default layer, and impact damage needs the other body to have
        /// a rigidbody.
        /// </summary>
        protected virtual void OnCollisionEnter(Collision collision)
        {
            if (collision.contacts[0].thisCollider != bodyCollider && collision.contacts[0].thisCollider != headCollider)
            {
                return;
            }
            if (this.dropMode && collision.transform.gameObject.layer == LayerMask.NameToLayer("Default") && PhotonNetwork.IsMasterClient)
            {
                DisableDropMode();
            }

            if (collision.rigidbody == null)
            {
                return;
            }

            // Impact strength uses only the x and y axes. Relative velocity on each axis is
            // reduced by the other body's absolute velocity times the square root of its mass, and
            // the two results are combined as a vector length. Example: a length of 900 exceeds
            // the 750 threshold by 150, giving 150 / 1500 * 100 = 10, and the damage dealt is
            // sqrt(10) * 10, about 31.6.
            float impactY = collision.relativeVelocity.y - Mathf.Abs(collision.rigidbody.velocity.y) * Mathf.Sqrt(collision.rigidbody.mass);
            float impactX = collision.relativeVelocity.x - Mathf.Abs(collision.rigidbody.velocity.x) * Mathf.Sqrt(collision.rigidbody.mass);
            float impactTotal = Mathf.Sqrt(Mathf.Pow(impactY, 2) + Mathf.Pow(impactX, 2));
            float damageThreshold = 750f;

            if (impactTotal > damageThreshold)
            {
                float dmg = (impactTotal - damageThreshold) / 1500f;
                dmg *= maxHealth;
                EffectsManager.Instance.CreateSparks(collision.GetContact(0).point, collision.GetContact(0).normal, 1.75f);
                Damage(Mathf.Sqrt(dmg) * 10f);
            }
        }

        /// <summary>
        /// Does nothing when the saw is already drawn. Otherwise it enables the saw collider, plays
        /// the deploy animation forward from its start and plays the startup sound. It then begins
        /// a fade that starts the blade loop after 0.05 seconds and brings it to 0.1.
        /// </summary>
        public void DeploySaw()
        {
            if (sawDrawn) return;
            sawDrawn = true;

            sawCollider.enabled = true;

            armAnimation["robotsawdeploy"].speed = 1f;
            armAnimation["robotsawdeploy"].time = 0f;
            armAnimation.Play("robotsawdeploy");

            if (sawBladeSoundCoroutine != null)
            {
                StopCoroutine(sawBladeSoundCoroutine);
            }

            sawBladeStartupSource.volume = 0.15f * SettingsManager.Instance.effectsVolume / 100f;
            sawBladeStartupSource.Play();
            sawBladeSoundCoroutine = StartCoroutine(FadeSawVolume(0.1f, 0.05f));
        }

        /// <summary>
        /// Does nothing when the saw is not drawn. Otherwise it plays the deploy animation
        /// backwards from its end, stops the impact sound and fades the blade loop to zero, after
        /// which FadeSawVolume stops it.
        /// </summary>
        public void RetractSaw()
        {
            if (!sawDrawn) return;
            sawDrawn = false;

            if (sawCollider != null)
                sawCollider.enabled = false;

            armAnimation["robotsawdeploy"].speed = -1f;
            armAnimation["robotsawdeploy"].time = armAnimation["robotsawdeploy"].length;
            armAnimation.Play("robotsawdeploy");

            if (sawBladeSoundCoroutine != null)
            {
                StopCoroutine(sawBladeSoundCoroutine);
            }

            sawImpactAudioSource.Stop();
            sawBladeSoundCoroutine = StartCoroutine(FadeSawVolume(0f, 0f));
        }

        /// <summary>
        /// Spins the drawn blade at 2500 degrees per second around its local x axis.
        /// </summary>
        protected void UpdateSaw()
        {
            if (sawDrawn)
            {
                sawTransform.Rotate(Vector3.right, Time.deltaTime * -2500f, Space.Self);
            }
        }

        /// <summary>
        /// Waits the delay and starts the loop only when fading to a positive level. It then lerps
        /// from the current volume to the target over 0.3 seconds, once per frame end, scaling by
        /// the effects volume percentage. Clearing the coroutine handle at the end hands volume
        /// control back to Update.
        /// </summary>
        protected IEnumerator FadeSawVolume(float newVolume, float delay = 0f)
        {
            yield return new WaitForSeconds(delay);
            if (newVolume > 0f)
            {
                sawBladeAudioSource.Play();
            }
            float fadeTime = 0.3f;
            float start = sawBladeAudioSource.volume;
            for (float i = 0f; i < fadeTime; i += Time.deltaTime)
            {
                sawBladeAudioSource.volume = Mathf.Lerp(start, newVolume, i / fadeTime) * SettingsManager.Instance.effectsVolume / 100f;
                yield return new WaitForEndOfFrame();
            }

            sawBladeAudioSource.volume = newVolume * SettingsManager.Instance.effectsVolume / 100f;
            sawBladeSoundCoroutine = null;
            if (newVolume == 0f)
            {
                sawBladeAudioSource.Stop();
            }
        }

        /// <summary>
        /// Adds a player to the damage list when a collider under a PlayerMovement enters the saw
        /// trigger and a ray from the head reaches the Player layer. Each PlayerHealth is added
        /// once, and the impact sound starts only on that first add.
        /// </summary>
        protected virtual void OnTriggerEnter(Collider other)
        {
            if (isDead)
            {
                return;
            }

            if (other.GetComponentInParent<PlayerMovement>())
            {
                if (HasSawLoS(other.GetComponentInParent<PlayerMovement>().transform.position))
                {
                    if (!playersBeingDamaged.Contains(other.GetComponentInParent<PlayerHealth>()))
                    {
                        playersBeingDamaged.Add(other.GetComponentInParent<PlayerHealth>());

                        sawImpactAudioSource.volume = 0.1f * SettingsManager.Instance.effectsVolume / 100f;
                        sawImpactAudioSource.Play();
                    }
                }
            }
        }

        /// <summary>
        /// True only when the first hit of a ray from the head toward the point, limited to
        /// maxDetectionDistance and visionLayerMask, is on the Player layer. No hit, or a hit on
        /// any other layer, gives false.
        /// </summary>
        protected bool HasSawLoS(Vector3 point)
        {
            Vector3 normal = point - rHead.position;

            if (Physics.Raycast(rHead.transform.position, normal, out RaycastHit hit, maxDetectionDistance, visionLayerMask))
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

            return false;
        }

        /// <summary>
        /// Acts only in the two attack states. An enabled destroyable obstacle takes saw damage on
        /// the master each physics step, with the impact sound and sparks on every client. A player
        /// in view of the head shows the HUD damage overlay on this client.
        /// </summary>
        protected virtual void OnTriggerStay(Collider other)
        {
            if (currentBehaviour == Behaviour.AttackingSentry || currentBehaviour == Behaviour.Attacking)
            {
                PlaceableObject obj = other.GetComponentInParent<PlaceableObject>();

                if (obj != null)
                {
                    if (obj.pDestroyableObstacle)
                    {
                        if (obj.enabled)
                        {
                            sawImpactAudioSource.volume = 0.15f * SettingsManager.Instance.effectsVolume / 100f;
                            if (!sawImpactAudioSource.isPlaying)
                            {
                                sawImpactAudioSource.Play();
                            }

                            if (PhotonNetwork.IsMasterClient)
                            {
                                // Obstacle damage uses fixedDeltaTime because OnTriggerStay runs
                                // per physics step. With 20 per second, multiplier 1 and the 0.5
                                // factor, an obstacle loses 10 health per second.
                                obj.ChangeHealth((-dmgPerSecond * Time.fixedDeltaTime) * GameManager.Instance.robotDamageAgainstObjectsMultiplier * 0.5f, true);

                                if (obj.currentHealth <= 0)
                                    sawImpactAudioSource.Stop();
                            }

                            // Sparks move to the point hit by a 1 unit ray from the obstruction
                            // check point, and start only if not already emitting.
                            if (Physics.Raycast(obstructionCheckPoint.position, obstructionCheckPoint.forward, out RaycastHit hit, 1f, visionLayerMask))
                            {
                                if (!sphericalSparks.isEmitting) sphericalSparks.Play();
                                sphericalSparks.transform.position = hit.point;
                            }
                        }
                    }
                }
                else
                {
                    if (other.GetComponentInParent<PlayerMovement>())
                    {
                        if (HasSawLoS(other.GetComponentInParent<PlayerMovement>().transform.position))
                        {
                            HUDSystem.Instance.ShowDamageOverlay();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes a leaving player from the damage list and stops the impact sound; a destroyable
        /// obstacle leaving also stops it.
        /// </summary>
        protected virtual void OnTriggerExit(Collider other)
        {
            if (other.GetComponentInParent<PlayerMovement>())
            {
                if (playersBeingDamaged.Contains(other.GetComponentInParent<PlayerHealth>()))
                {
                    playersBeingDamaged.Remove(other.GetComponentInParent<PlayerHealth>());

                    sawImpactAudioSource.Stop();
                }
            }

            if (other.GetComponentInParent<PlaceableObject>() && other.GetComponentInParent<PlaceableObject>().pDestroyableObstacle)
            {
                sawImpactAudioSource.Stop();
            }
        }

        /// <summary>
        /// Subscribed on the master only. When the attacked player has died, aggression drops by 25
        /// with a factory modifier of 10: going from 80 to 55 sends -25 * 0.04 * 10 = -10 to the
        /// factory.
        /// </summary>
        protected virtual void OnPlayerDie()
        {
            if (currentBehaviour == Behaviour.Attacking && targetPlayer != null && targetPlayer.isDead)
            {
                ChangeAggression(-25f, true, 10f);

                NetworkedPlayer closestPlayer = GetNearestPlayer();
                bool changedTarget = false;

                // The robot switches to the nearest living player only if that player is within 50
                // units and in sight, awareness and aggression are both at least 50, and a coin
                // flip succeeds. The new target is set locally without replication.
                if (closestPlayer != null && Vector3.Distance(closestPlayer.transform.position, transform.position) <= 50f && HasLineOfSightToPlayer(closestPlayer) && awarenessDelta >= 50f && aggressionDelta >= 50f && UnityEngine.Random.Range(0f, 1f) > 0.5)
                {
                    targetPlayer = closestPlayer;
                    changedTarget = true;
                }

                // Otherwise the robot heads home, clears the target on every client and empties
                // its damage list.
                if (!changedTarget)
                {
                    rMotion.FaceGuidanceAgent();
                    SetBehaviour(Behaviour.ReturnToFactory);
                    SetTargetPlayer(-1);
                    playersBeingDamaged.Clear();
                }
            }
        }

        protected Vector3 GetNearbyPosition(Vector3 targetPos, float range)
        {
            Vector3 randomInSphere = (UnityEngine.Random.insideUnitSphere * range) + targetPos;
            return targetPos;
        }

        /// <summary>
        /// Master-only loop started when the robot begins Investigating. It reevaluates once per
        /// second and ends once the behaviour changes. Distance to the target decides the branch,
        /// and the branches below wait until the motion reports it has reached its agent.
        /// </summary>
        protected IEnumerator UpdateInvestigate()
        {
            while (currentBehaviour == Behaviour.Investigating)
            {
                if (targetPlayer == null)
                {
                    targetPlayer = GetNearestPlayer();
                }

                // Beyond 25 units the robot may give up, with chance 0.1 times the missing share
                // of aggression: at aggression 30 that is 0.1 * 0.7 = 0.07 per second. It then
                // returns to scouting and can spot again after 10 seconds.
                if (Vector3.Distance(this.transform.position, targetPlayer.transform.position) > 25f)
                {
                    float chanceToStop = 0.1f;
                    chanceToStop *= 1f - (aggressionDelta / 100f);
                    if (UnityEngine.Random.Range(0f, 1f) <= chanceToStop && !dontAbandonInvestigate)
                    {
                        SetBehaviour(Behaviour.Scouting);
                        Invoke("ResetSpotted", 10f);
                    }
                }

                if (Vector3.Distance(this.transform.position, targetPlayer.transform.position) < 20f)
                {
                    dontAbandonInvestigate = false;
                }

                // Under 5 units the robot picks a new destination. With a 1 in 50 roll against a
                // living target, it adds 50 aggression and attacks.
                if (Vector3.Distance(this.transform.position, targetPlayer.transform.position) < 5f && rMotion.pReachedAgent)
                {
                    rMotion.SetDestination(GetNearbyPosition(targetPlayer.transform.position, 15), false);

                    if (UnityEngine.Random.Range(0, 50) == 0 && !targetPlayer.isDead)
                    {
                        ChangeAggression(50f, false, 1f);
                        SetBehaviour(Behaviour.Attacking);
                    }
                }
                else if (Vector3.Distance(this.transform.position, targetPlayer.transform.position) > 15f && rMotion.pReachedAgent)
                {
                    // Farther than 15 units it keeps following with probability aggression / 100,
                    // clamped to at least 0.5: 0.5 at aggression 20 and 0.9 at 90. Otherwise it
                    // drops the target and scouts again.
                    float maxAggro = aggressionDelta / 100f;
                    maxAggro = Mathf.Clamp(maxAggro, 0.5f, 1f);
                    if (UnityEngine.Random.Range(0f, 1f) < maxAggro)
                    {
                        rMotion.SetDestination(GetNearbyPosition(targetPlayer.transform.position, 10), false);
                    }
                    else
                    {
                        SetTargetPlayer(-1);
                        SetBehaviour(Behaviour.Scouting);
                        Invoke("ResetSpotted", 10f);
                    }
                }
                else if (rMotion.pReachedAgent)
                {
                    // Between 5 and 15 units, lost sight leads to giving up only when a 1 in 4
                    // roll and a roll above the aggression value both succeed; at aggression 60
                    // that is 0.25 * 0.4 = 0.1.
                    bool movedAway = false;

                    if (!HasLineOfSightToPlayer(targetPlayer))
                    {
                        if (UnityEngine.Random.Range(0, 4) == 0 && UnityEngine.Random.Range(0f, 100f) > aggressionDelta)
                        {
                            SetTargetPlayer(-1);
                            SetBehaviour(Behaviour.Scouting);
                            Invoke("ResetSpotted", 15f);
                            movedAway = true;
                        }
                        else
                        {
                            rMotion.SetDestination(GetNearbyPosition(targetPlayer.transform.position, 8), false);
                        }
                    }

                    if (!movedAway)
                    {
                        // If the robot stays, it attacks with chance 0.015 * aggression / 100,
                        // which is 0.012 at 80. Otherwise one of 75 values decides: 0, 1 or 2 pick
                        // a new destination, 3 gives up and allows spotting again after 15 to 60
                        // seconds, and the rest do nothing.
                        float chance = 0.015f * (aggressionDelta / 100f);
                        if (UnityEngine.Random.Range(0f, 1f) <= chance)
                        {
                            SetBehaviour(Behaviour.Attacking);
                        }
                        else
                        {
                            int x = UnityEngine.Random.Range(0, 75);
                            if (x == 0) rMotion.SetDestination(GetNearbyPosition(targetPlayer.transform.transform.position, 0.75f * Vector2.Distance(transform.position, targetPlayer.transform.position)), false);
                            else if (x == 1) rMotion.SetDestination(GetNearbyPosition(targetPlayer.transform.transform.position, 15f), false);
                            else if (x == 2) rMotion.SetDestination(GetNearbyPosition(targetPlayer.transform.transform.position, 20f), false);
                            else if (x == 3)
                            {
                                Invoke("ResetSpotted", UnityEngine.Random.Range(15f, 60f));
                                SetTargetPlayer(-1);
                                SetBehaviour(Behaviour.Scouting);
                            }
                        }
                    }
                }

                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// Invoked after a delay when the robot gives up a target, so UpdateVision may spot players
        /// again.
        /// </summary>
        protected void ResetSpotted()
        {
            spottedPlayer = false;
        }

        /// <summary>
        /// Sets aggression and awareness on every client without clamping or forwarding anything to
        /// the factory.
        /// </summary>
        public void SetDeltas(float _aggression, float _awareness)
        {
            photonView.RPC("SetDeltas_Networked", RpcTarget.All, _aggression, _awareness);
        }
        [PunRPC]
        public void SetDeltas_Networked(float _aggression, float _awareness)
        {
            aggressionDelta = _aggression;
            awarenessDelta = _awareness;
        }
        /// <summary>
        /// Positive changes at aggression 100 send no RPC, so the per-frame proximity increase in
        /// Update sends nothing once aggression is full.
        /// </summary>
        public override void ChangeAggression(float amount, bool affectFactory, float factoryModifier = 1f)
        {
            if (amount > 0 && aggressionDelta == 100) return;

            photonView.RPC("ChangeAggression_Networked", RpcTarget.All, amount, affectFactory, factoryModifier);
        }
        /// <summary>
        /// Each client adds the amount and clamps to 0..100. Only the change that survived the
        /// clamp reaches the factory, on the master, scaled by 0.04 and the modifier. Example: 90 +
        /// 25 clamps to 100, so the factory receives 10 * 0.04 * modifier.
        /// </summary>
        [PunRPC]
        public void ChangeAggression_Networked(float amount, bool affectFactory, float factoryModifier)
        {
            float oldAggroDelta = aggressionDelta;
            aggressionDelta += amount;
            aggressionDelta = Mathf.Clamp(aggressionDelta, 0f, 100f);

            float aggroDiff = aggressionDelta - oldAggroDelta;

            if (affectFactory && PhotonNetwork.IsMasterClient)
            {
                ownerFactory.ChangeAggression((aggroDiff * 0.04f) * factoryModifier, true);
            }
        }

        /// <summary>
        /// Casts from the head toward the player's transform position. Returns true only when the
        /// first hit on visionLayerMask within maxDetectionDistance is on the Player layer.
        /// </summary>
        public bool HasLineOfSightToPlayer(NetworkedPlayer player)
        {
            Vector3 normal = player.transform.position - rHead.position;

            if (Physics.Raycast(rHead.transform.position, normal, out RaycastHit hit, maxDetectionDistance, visionLayerMask))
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

            return false;
        }

        /// <summary>
        /// Each client sets its own countdown to time times empDurationMultiplier, replacing any
        /// remaining EMP time rather than adding to it.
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
        /// Update calls this only while EMP time remains, so the recovery branch runs once, on the
        /// frame the countdown reaches zero.
        /// </summary>
        protected void UpdateEMP()
        {
            if (empTimeLeft == 0f)
            {
                return;
            }

            // The clamp keeps the countdown from going below zero, which the > 0 checks in Update
            // rely on.
            empTimeLeft = Mathf.Clamp(empTimeLeft - Time.deltaTime, 0f, Mathf.Infinity);

            if (empTimeLeft > 0f)
            {
                // While the EMP lasts, the master paralyses motion and freezes the head. Each
                // client stops thrust effects and shows the EMP material with a blue light.
                if (PhotonNetwork.IsMasterClient)
                {
                    rMotion.paralysed = true;
                    rHeadController.frozen = true;
                }

                if (thrustParticles.isPlaying) thrustParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                if (thrustAudioSource.isPlaying) thrustAudioSource.Stop();

                lightRingRenderer.material = lightRingEMPAffected;
                aggressionLight.color = Color.blue;
            }
            else
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    rMotion.paralysed = false;
                    rHeadController.frozen = false;
                }

                thrustParticles.Play();
                thrustAudioSource.Play();

                // Recovery restarts thrust, plays the startup sound through AudioManager and
                // restores the ring material that fits the current behaviour.
                AudioManager.Instance.PlayEffectSound(transform.position, startupSound.name, 0.1f, 1f, 1.0f, 30f, RpcTarget.All);

                if (currentBehaviour == Behaviour.Attacking)
                {
                    lightRingRenderer.material = lightRingAttackingMat;
                }
                else
                {
                    lightRingRenderer.material = lightRingDefaultMat;
                }

                aggressionLight.color = Color.red;
            }
        }

        /// <summary>
        /// Robots are always saved.
        /// </summary>
        public override bool IsSaveNecessary()
        {
            return true;
        }

        /// <summary>
        /// Builds the JSON save into saveString without writing it; Save does the writing.
        /// </summary>
        public override void GenerateSaveFiles()
        {
            int scoutPointIndex = 0;
            if (currentScoutingLocationTarget != null)
            {
                // The scout index comes from the factory's full list, the same source Load uses to
                // rebuild scoutingLocations. It is 0 for the intro robot or when no target is set.
                scoutPointIndex = ownerFactory.GetAllScoutingLocations().IndexOf(currentScoutingLocationTarget);
            }

            if (isIntroRobot) scoutPointIndex = 0;

            int behaviorIndex = (int)currentBehaviour;

            // AttackingSentry is stored as 2, the value of Attacking, so a loaded robot resumes
            // attacking players instead of a sentry it no longer references.
            if (currentBehaviour == Behaviour.AttackingSentry)
                behaviorIndex = 2;

            string targetPlayerID = string.Empty;

            if (targetPlayer != null)
            {
                // The target is stored by its Steam ID string, which Load resolves through
                // GetPlayerBySteamID.
                targetPlayerID = targetPlayer.pSteamID;
            }

            Robot_Save save = new Robot_Save(transform.position, transform.rotation, rMotion.pRb.velocity, rMotion.pRb.angularVelocity,
                currentHealth, aggressionDelta, awarenessDelta, ownerFactory.GetFactoryIndex(), behaviorIndex, scoutPointIndex,
                rMotion.pGuidanceTransform.position, rMotion.pGuidanceTransform.rotation,
                isIntroRobot, empTimeLeft, GUID.ToString(), targetPlayerID, dropMode);

            saveString = JsonUtility.ToJson(save, true);
        }
        /// <summary>
        /// The file name uses the first six characters of the GUID string. The path is added to
        /// validPaths on every call, even when nothing changed. The file itself is written only
        /// when saveString differs from the last written or loaded string.
        /// </summary>
        public override void Save()
        {
            string path = Path.Combine(SaveManager.Instance.joeSavePath, "Joe_" + GUID.ToString().Substring(0, 6) + SaveManager.Instance.pSaveFileExtension);
            SaveManager.Instance.validPaths.Add(path);

            if (saveString == originalSaveString)
            {
                return;
            }
            originalSaveString = saveString;

            SaveManager.Instance.WriteFile(path, saveString);
        }

        /// <summary>
        /// Restores a robot from a save record. A valid GUID that is already registered marks a
        /// duplicate: this object is destroyed and nothing else is restored. An invalid GUID keeps
        /// the current one.
        /// </summary>
        public virtual void Load(Robot_Save save, string _saveString)
        {
            if (GUIDManager.Instance.IsGUIDValid(save.botGUID))
            {
                if (GUIDManager.Instance.IsGUIDAlreadyRegistered(new Guid(save.botGUID)))
                {
                    Debug.LogWarning("Bot with this GUID already exists!");
                    Destroy(gameObject);
                    return;
                }
                GUID = new Guid(save.botGUID);
            }
            transform.position = save.position;
            transform.rotation = save.rotation;
            rMotion.pRb.velocity = save.velocity;
            rMotion.pRb.angularVelocity = save.angularVelocity;
            // Health goes through SetHealth so all clients receive it, and a saved value at or
            // below zero kills the robot on the master.
            SetHealth(save.health);

            isIntroRobot = save.isIntroRobot;

            rMotion.Warp(save.guidanceAgentPos);
            rMotion.pGuidanceTransform.transform.rotation = save.guidanceAgentRot;

            if (save.targetPlayerID != string.Empty)
            {
                targetPlayer = Networking.NetworkedGameManager.Instance.GetPlayerBySteamID(save.targetPlayerID);
            }

            // Scouting locations are appended here the same way Start fills them, before the saved
            // index is applied.
            if (ownerFactory != null && !isIntroRobot)
            {
                scoutingLocations.AddRange(ownerFactory.GetAllScoutingLocations());
            }
            else
            {
                if (isIntroRobot)
                {
                    scoutingLocations.Add(TimeManager.Instance.pIntroScoutLocation);
                }
            }


            // An index past the end of the list falls back to 0, e.g. a saved index of 5 with
            // three locations.
            if (save.currentScoutingLocationIndex > scoutingLocations.Count - 1)
            {
                save.currentScoutingLocationIndex = 0;
            }

            // The saved behaviour is replicated. Only a scouting robot is sent toward its saved
            // location; others just remember it.
            SetBehaviour((Behaviour)save.currentBehaviour);
            if ((Behaviour)save.currentBehaviour == Behaviour.Scouting)
            {
                SetScoutingLocation(scoutingLocations[save.currentScoutingLocationIndex]);
            }
            else
            {
                currentScoutingLocationTarget = scoutingLocations[save.currentScoutingLocationIndex];
            }

            // EMP time is reapplied through the RPC, and a saved value of 0 leaves the robot
            // unaffected.
            AfflictEMP(save.empTimeLeft);

            UpdateSmoke();

            if (save.dropping) EnableDropMode();

            // Storing the loaded text as originalSaveString means Save skips writing until the
            // state differs from the file.
            originalSaveString = _saveString;
        }

        /// <summary>
        /// Master-only reaction to sentry fire. Null sentries, and repeat calls while already in
        /// AttackingSentry, are ignored. Otherwise the sentry is remembered, and a living robot
        /// faces its guidance agent and switches behaviour.
        /// </summary>
        public void AttackedBySentry(Sentry sentry)
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            if (sentry == null) return;

            if (currentBehaviour == Behaviour.AttackingSentry) return;
            sentryToAttack = sentry;

            if (!isDead)
            {
                rMotion.FaceGuidanceAgent();
                SetBehaviour(Behaviour.AttackingSentry);
            }
        }

        /// <summary>
        /// Sets the target on every client by PhotonView ID; -1 clears it.
        /// </summary>
        public void SetTargetPlayer(int playerPhotonViewID)
        {
            photonView.RPC("SetTargetPlayer_Networked", RpcTarget.All, playerPhotonViewID);
        }
        /// <summary>
        /// Any other ID is resolved with PhotonView.Find and must belong to a view carrying a
        /// NetworkedPlayer component.
        /// </summary>
        [PunRPC]
        public void SetTargetPlayer_Networked(int playerPhotonViewID)
        {
            if (playerPhotonViewID == -1)
            {
                targetPlayer = null;
                return;
            }

            NetworkedPlayer player = PhotonView.Find(playerPhotonViewID).GetComponent<NetworkedPlayer>();
            targetPlayer = player;
        }
        /// <summary>
        /// Runs on the master in answer to a joining client's request from Start. It encodes the
        /// scout target as its list index (-1 for none, -2 for the intro location), the target
        /// player as a PhotonView ID or -1, and the factory as its index in RobotsManager's factory
        /// array. It then sends SetRobotData to that player only, and ignores unknown actor
        /// numbers.
        /// </summary>
        [PunRPC]
        protected void PushRobotDataToPlayer(int playerID)
        {
            Photon.Realtime.Player player = PhotonNetwork.CurrentRoom.GetPlayer(playerID);

            if ((object)player == null)
            {
                return;
            }

            int currentScoutingLocationTargetIndex = -1;
            if (currentScoutingLocationTarget != null)
            {
                currentScoutingLocationTargetIndex = scoutingLocations.IndexOf(currentScoutingLocationTarget);
            }
            if (isIntroRobot) currentScoutingLocationTargetIndex = -2;

            int targetPlayerID = -1;
            if (targetPlayer != null)
            {
                targetPlayerID = targetPlayer.photonView.ViewID;
            }

            photonView.RPC("SetRobotData", player, currentBehaviour, currentHealth, aggressionDelta, awarenessDelta, empTimeLeft, stopAgentPursueForce, currentScoutingLocationTargetIndex, targetPlayerID,
                Array.IndexOf(RobotsManager.Instance.pFactories, ownerFactory), GUID.ToString());
        }
        /// <summary>
        /// Applies the master's snapshot on a joining client. It re-registers the object under the
        /// master's GUID and resolves the factory, scouting list, scout target and target player
        /// from the indices. The behaviour is applied locally only, because the master already
        /// holds it.
        /// </summary>
        [PunRPC]
        protected void SetRobotData(Behaviour _currentBehaviour, float _health, float _aggression, float _awareness, float _empTime, bool _stopPursueForce,
            int scoutTargetIndex, int targetPlayerID, int ownerFactoryIndex, string botGUID)
        {
            currentHealth = _health;
            aggressionDelta = _aggression;
            awarenessDelta = _awareness;
            empTimeLeft = _empTime;
            stopAgentPursueForce = _stopPursueForce;
            if (GUIDManager.Instance.IsGUIDValid(botGUID))
            {
                GUIDManager.Instance.DeregisterObject(this);
                GUID = new Guid(botGUID);
                GUIDManager.Instance.RegisterObject(this);
            }

            UpdateSmoke();

            // The factory index must be valid for RobotsManager's array, and scouting locations
            // come from that factory only if none were set before.
            ownerFactory = RobotsManager.Instance.pFactories[ownerFactoryIndex];
            if (scoutingLocations.Count == 0)
            {
                if (ownerFactory != null && !isIntroRobot)
                {
                    scoutingLocations.AddRange(ownerFactory.GetAllScoutingLocations());
                }
                else
                {
                    if (isIntroRobot)
                    {
                        scoutingLocations.Add(TimeManager.Instance.pIntroScoutLocation);
                    }
                }
            }


            // -2 maps to the intro scout location, while -1 leaves the current target unchanged.
            if (scoutTargetIndex == -2) currentScoutingLocationTarget = TimeManager.Instance.pIntroScoutLocation;
            else if (scoutTargetIndex != -1)
            {
                currentScoutingLocationTarget = scoutingLocations[scoutTargetIndex];
            }

            // A target whose view can no longer be found is skipped.
            if (targetPlayerID != -1)
            {
                PhotonView targetPlayerPV = PhotonView.Find(targetPlayerID);
                if (targetPlayerPV != null)
                {
                    targetPlayer = targetPlayerPV.gameObject.GetComponent<NetworkedPlayer>();
                }
            }

            SetBehaviour(_currentBehaviour, false);
        }

        /// <summary>
        /// Puts the robot into free fall on every client: motion is paralysed on the master, and
        /// thrust effects stop until DisableDropMode.
        /// </summary>
        public void EnableDropMode()
        {
            pView.RPC("EnableDropMode_Networked", RpcTarget.All);
        }
        [PunRPC]
        protected void EnableDropMode_Networked()
        {
            dropMode = true;
            if (PhotonNetwork.IsMasterClient)
            {
                rMotion.paralysed = true;
            }
            if (thrustParticles.isPlaying) thrustParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (thrustAudioSource.isPlaying) thrustAudioSource.Stop();
        }
        /// <summary>
        /// Called on the master by UpdateDropMode or a Default-layer collision; ends drop mode on
        /// all clients.
        /// </summary>
        protected void DisableDropMode()
        {
            pView.RPC("DisableDropMode_Networked", RpcTarget.All);
        }
        [PunRPC]
        protected void DisableDropMode_Networked()
        {
            dropMode = false;
            if (PhotonNetwork.IsMasterClient)
            {
                rMotion.paralysed = false;
                // The motion is warped to where the body ended up before movement resumes.
                rMotion.Warp(transform.position);
            }
            thrustParticles.Play();
            thrustAudioSource.Play();
        }

        /// <summary>
        /// True when anything on visionLayerMask lies within 1.5 units of the head along the
        /// robot's -forward axis, the same axis UpdateArmAngle measures from.
        /// </summary>
        public bool IsObstructed()
        {
            if (Physics.Raycast(rHead.transform.position, -transform.forward, out RaycastHit hit, 1.5f, visionLayerMask)) return true;

            return false;
        }
    }
}
