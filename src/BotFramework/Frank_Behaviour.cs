using System.Collections;
using System.IO;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using Pathfinding;
using Game.EntityFramework;
using Game.Networking;
using Game.Utilities;
using Game.Audio;
using Game.GUIDSystem;
using Game.StorageUnitFramework;
using Game.Saving;

namespace Game.BotFramework
{
    public class Frank_Behaviour : BotEntity
    {
        [Header("References")]
        [SerializeField] protected Frank_Motion fMotion;
        [SerializeField] protected Frank_FX FX;
        [SerializeField] protected Frank_ArmController arms;
        [SerializeField] protected Transform head;
        [SerializeField] protected Transform arm_L;
        [SerializeField] protected Transform arm_R;
        [SerializeField] protected Transform pipe_L;
        [SerializeField] protected Transform pipe_R;
        [SerializeField] protected Transform backPack;
        [SerializeField] protected Transform radar;

        [Header("Attacking settings")]
        [SerializeField] protected float attackLoopTime = 0.5f;
        [SerializeField] protected float bladeDrawDistance = 10f;
        [SerializeField] protected float bladeAttackDistance = 3f;
        [SerializeField] protected float LoSRange = 80f;
        [SerializeField] protected float laserCannonCooldown = 20f;
        [SerializeField] protected float laserCannonDuration = 8f;
        protected float timeSinceLaserStopped = 100f;

        [Header("Audio")]
        [SerializeField] protected AudioClip startupSound;

        [SerializeField] protected LayerMask LoSMask;

        [SerializeField] public LayerMask obstacleDetectionLayerMask;

        public FrankBehaviour currentBehaviour { get; protected set; }
        public System.Action onDamageTaken;
        public System.Action onPreDeath;

        public Factory ownerFactory { get; protected set; }

        protected NetworkedPlayer targetPlayer;

        public NetworkedPlayer pTargetPlayer { get { return targetPlayer; } }

        protected float timeSinceOutOfMeleeRange = 0f;
        protected float timeSinceInMeleeRange = 0f;

        protected float timeSinceLoSGained = 0f;
        protected float timeSinceLoSLost = 0f;

        protected float timeSinceCannonStart = 0f;

        public bool dropMode { get; protected set; } = false;

        protected int meleeAttackCount = 0;

        private bool returnFinalizeSent = false;

        protected override void Awake()
        {
            base.Awake();

            // Set after base.Awake so this health value replaces whatever the base class assigned.
            maxHealth = 600f;
            currentHealth = maxHealth;

            botRB = fMotion.pRb;

            // If we are on the client - make the rigidbody kinematic & destroy the motion script
            if (!PhotonNetwork.IsMasterClient)
            {
                botRB.isKinematic = true;
                Destroy(fMotion);
            }

            currentBehaviour = FrankBehaviour.Attack;

            dropMode = false;
        }

        protected virtual void Start()
        {
            // Generate a GUID if one does not exist
            if (GUID == System.Guid.Empty)
            {
                GUID = Singleton<GUIDManager>.Instance.GenerateUniqueGUID();
            }

            // Register the object to the GUID manager
            Singleton<GUIDManager>.Instance.RegisterObject(this);

            // Register the bot to the robot manager
            Singleton<RobotsManager>.Instance.RegisterRobot(this);

            // When a client joins, migrate the current behaviour to them via RPC call
            if (!PhotonNetwork.IsMasterClient)
            {
                photonView.RPC("PushBotDataToPlayer", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
            }

            if (PhotonNetwork.IsMasterClient)
            {
                StartCoroutine(AttackLoop());
            }
        }

        [PunRPC]
        protected void PushBotDataToPlayer(int plrIndex)
        {
            Photon.Realtime.Player plr = PhotonNetwork.CurrentRoom.GetPlayer(plrIndex);
            if (plr == null)
            {
                return;
            }

            int plrID = 0;

            if (targetPlayer != null)
            {
                plrID = targetPlayer.photonView.ViewID;
            }

            // The argument order must match SetBotData's parameters. The factory travels as an
            // index into pFactories, so both sides must hold the same array in the same order. A
            // target ViewID of 0 means "no target".
            pView.RPC("SetBotData", plr, System.Array.IndexOf(Singleton<RobotsManager>.Instance.pFactories, ownerFactory), currentHealth, aggressionDelta, awarenessDelta, currentBehaviour, plrID, arms.bladeDrawn, arms.gunDrawn, GUID.ToString());
        }

        [PunRPC]
        protected void SetBotData(int ownerFactoryIndex, float health, float aggression, float awareness, FrankBehaviour _currentBehaviour, int targetPlrID, bool bladeDrawn, bool gunDrawn, string botGUID)
        {
            currentHealth = health;            
            aggressionDelta = aggression;
            awarenessDelta = awareness;
            currentBehaviour = _currentBehaviour;

            // The object is deregistered under its local GUID before the GUID is swapped, then
            // registered again under the master's GUID. Doing it the other way round would leave a
            // stale entry.
            if (Singleton<GUIDManager>.Instance.IsGUIDValid(botGUID))
            {
                Singleton<GUIDManager>.Instance.DeregisterObject(this);
                GUID = new System.Guid(botGUID);
                Debug.Log("Bot GUID replicated to client");
                Singleton<GUIDManager>.Instance.RegisterObject(this);
            }

            arms.SetArmStatus(bladeDrawn, gunDrawn);

            ownerFactory = Singleton<RobotsManager>.Instance.pFactories[ownerFactoryIndex];

            if(targetPlrID != 0)
            {
                targetPlayer = PhotonView.Find(targetPlrID).GetComponent<NetworkedPlayer>();
            }
        }

        /// <summary>
        /// The factory is sent as its position in pFactories. The receiver looks it up in its own
        /// copy of that array.
        /// </summary>
        public virtual void SetOwnerFactory(Factory f)
        {
            pView.RPC("SetOwnerFactory_Networked", RpcTarget.All, System.Array.IndexOf(Singleton<RobotsManager>.Instance.pFactories, f));
        }

        [PunRPC]
        protected void SetOwnerFactory_Networked(int factoryIndex)
        {
            ownerFactory = Singleton<RobotsManager>.Instance.pFactories[factoryIndex];
        }

        public virtual void SetTargetPlayer(NetworkedPlayer plr)
        {
            // plr must not be null, since its ViewID is read here.
            pView.RPC("SetTargetPlayer_Networked", RpcTarget.All, plr.photonView.ViewID);
        }

        [PunRPC]
        protected void SetTargetPlayer_Networked(int plrID)
        {
            targetPlayer = PhotonView.Find(plrID).GetComponent<NetworkedPlayer>();
        }

        /// <summary>
        /// Runs every frame on all clients. Drop mode is checked before the EMP early return, so a
        /// paralysed bot still detects landing. The EMP return then skips the laser timer, the
        /// return-home check and the obstruction check for as long as the EMP lasts.
        /// </summary>
        protected virtual void Update()
        {
            // If in drop mode & we are the master client - fall down until we hit the ground 
            if (dropMode && PhotonNetwork.IsMasterClient)
            {
                UpdateDropMode();
            }

            if (empTimeLeft > 0f)
            {
                UpdateEMP();
                return;
            }

            // If we have recently stopped firing the laser cannon - increment a timer to track this
            if (!arms.firingGun)
            {
                timeSinceLaserStopped += Time.deltaTime;
            }

            else
            {
                timeSinceLaserStopped = 0f;
            }

            // If we are no longer in attack mode & we are close to our factory - destroy the agent
            if (PhotonNetwork.IsMasterClient && !returnFinalizeSent && currentBehaviour == FrankBehaviour.ReturnToFactory && Vector3.Distance(transform.position, ownerFactory.pRobotSpawnPoints[0].transform.position) < 3f)
            {
                returnFinalizeSent = true;
                pView.RPC("FinalizeReturnToFactory", RpcTarget.All);
            }

            // If we are returning home & our blade is drawn, & we are obstructed by a placeable - break it
            if (currentBehaviour == FrankBehaviour.ReturnToFactory && IsObstructedByDestroyable(4f))
            {
                arms.DrawBlade();

                if (arms.bladeDrawn && !arms.drawingOrConcealingBlade && !arms.swingingBlade)
                {
                    arms.SwingBlade();
                }
            }
        }

        protected void UpdateDropMode()
        {
            // If we hit the ground - disable drop mode & send back to paralysed state in motion script
            if (Physics.Raycast(fMotion.detectionRayStart.position, Vector3.down, 10f, (int)fMotion.groundDetectionMask, QueryTriggerInteraction.Ignore))
            {
                DisableDropMode();                
            }
        }

        [PunRPC]
        protected void FinalizeReturnToFactory()
        {
            // Deregister this robot from the RobotsManager
            Singleton<RobotsManager>.Instance.DeregisterRobot(this);

            // Deregister the bot from the GUID manager
            Singleton<GUIDManager>.Instance.DeregisterObject(this);

            // First: Destroy the guidance agent
            if (fMotion != null)
            {
                fMotion.DestroyGuidanceAgent();
            }

            Destroy(gameObject);
        }

        // Called when behaviour changes in one of the 3 systems (room build, targeting stuff, finalising return to factory)
        public virtual void SetBehaviour(FrankBehaviour behaviour)
        {
            currentBehaviour = behaviour;

            // Cease altercations & return to factory
            if (behaviour == FrankBehaviour.ReturnToFactory)
            {
                if (arms.bladeDrawn)
                {
                    arms.ConcealBlade();
                }

                if (arms.firingGun)
                {
                    arms.StopFiringGun();
                }

                if (arms.gunDrawn)
                {
                    arms.ConcealGun();
                }
            }
        }

        /// <summary>
        /// Left empty on purpose so the base aggression logic never runs for this bot. Damage
        /// responses are handled in Damage_Networked instead.
        /// </summary>
        public override void ChangeAggression(float amount, bool affectFactory, float factoryModifier = 1f)
        {
            // This must be overriden as Frank should NOT change aggression in this way
        }

        protected override void Die()
        {
            // Sent to all clients so each one detaches the limbs locally. Only the master ever
            // calls this.
            pView.RPC("Die_Networked", RpcTarget.All);
        }

        [PunRPC]
        protected void Die_Networked()
        {
            // Invoke the event
            if (onPreDeath != null)
            {
                onPreDeath.Invoke();
            }

            // Disable things like making sounds
            isDead = true;

            // Detach limbs
            DisconnectLimbs();

            // Drop items on the master client only
            if (PhotonNetwork.IsMasterClient)
            {
                DropItems();
            }

            // Destroy the object after 60 seconds
            Destroy(gameObject, 60f);

            // Destroy this monobehaviour
            Destroy(this);

            // Deregister this robot from the RobotsManager
            Singleton<RobotsManager>.Instance.DeregisterRobot(this);

            // Deregister the bot from the GUID manager
            Singleton<GUIDManager>.Instance.DeregisterObject(this);
        }

        /// <summary>
        /// Each part is unparented, so destroying the body would no longer take it along. That is
        /// why every part gets its own 60 second timer. The head is pushed up, the backpack
        /// forward, and the arms out to opposite sides. The pipes and radar simply fall.
        /// </summary>
        protected void DisconnectLimbs()
        {
            // Head
            head.SetParent(null);
            head.gameObject.AddComponent<Rigidbody>();
            head.gameObject.GetComponent<Rigidbody>().AddForce(transform.up * 5f, ForceMode.VelocityChange);
            Destroy(head.gameObject, 60f);

            // Left pipe
            pipe_L.SetParent(null);
            pipe_L.gameObject.AddComponent<Rigidbody>();
            Destroy(pipe_L.gameObject, 60f);

            // Right Pipe
            pipe_R.SetParent(null);
            pipe_R.gameObject.AddComponent<Rigidbody>();
            Destroy(pipe_R.gameObject, 60f);

            // Backpack
            backPack.SetParent(null);
            backPack.gameObject.AddComponent<Rigidbody>();
            backPack.gameObject.GetComponent<Rigidbody>().AddForce(transform.forward * 1f, ForceMode.VelocityChange);
            Destroy(backPack.gameObject, 60f);

            // Left arm
            arm_L.SetParent(null);
            arm_L.gameObject.AddComponent<Rigidbody>();
            arm_L.gameObject.GetComponent<Rigidbody>().AddForce(transform.right * 1f, ForceMode.VelocityChange);
            Destroy(arm_L.gameObject, 60f);

            // Right Arm
            arm_R.SetParent(null);
            arm_R.gameObject.AddComponent<Rigidbody>();
            arm_R.gameObject.GetComponent<Rigidbody>().AddForce(-transform.right * 1f, ForceMode.VelocityChange);
            Destroy(arm_R.gameObject, 60f);

            // Radar system
            radar.SetParent(null);
            radar.gameObject.AddComponent<Rigidbody>();
            Destroy(radar.gameObject, 60f);
        }

        /// <summary>
        /// Called only on the master, so the six items (two of each kind) are spawned once. Each
        /// one starts within ±0.5 units of the bot on x and z and inherits the body's velocity.
        /// </summary>
        protected void DropItems()
        {
            Vector3 dropPos = transform.position;

            int dropCount;

            // Drop advanced circuit boards
            dropCount = 2;
            for (int i = 0; i < dropCount; i++)
            {
                Vector3 spawnPos = dropPos + new Vector3(Random.Range(-0.5f, 0.5f), 0, Random.Range(-0.5f, 0.5f));
                // The push scales the offset by 5. For example, an offset of (0.3, 0, -0.2) gives
                // a push of (1.5, 0, -1).
                Vector3 dir = spawnPos - dropPos;

                Singleton<StorageUnitManager>.Instance.CreateStorageUnit("Components/AdvancedCircuitBoard/AdvancedCircuitBoard", 0f, spawnPos, Quaternion.identity, botRB.velocity, Vector3.zero, dir * 5f, Vector3.zero, true);
            }

            // Drop oil
            dropCount = 2;
            for (int i = 0; i < dropCount; i++)
            {
                Vector3 spawnPos = dropPos + new Vector3(Random.Range(-0.5f, 0.5f), 0, Random.Range(-0.5f, 0.5f));
                Vector3 dir = spawnPos - dropPos;

                Singleton<StorageUnitManager>.Instance.CreateStorageUnit("Components/Oil/Oil", 0f, spawnPos, Quaternion.identity, botRB.velocity, Vector3.zero, dir * 5f, Vector3.zero, true);
            }

            // Drop steel rods
            dropCount = 2;
            for (int i = 0; i < dropCount; i++)
            {
                Vector3 spawnPos = dropPos + new Vector3(Random.Range(-0.5f, 0.5f), 0, Random.Range(-0.5f, 0.5f));
                Vector3 dir = spawnPos - dropPos;

                Singleton<StorageUnitManager>.Instance.CreateStorageUnit("Components/SteelRod/SteelRod", 0f, spawnPos, Quaternion.identity, botRB.velocity, Vector3.zero, dir * 5f, Vector3.zero, true);
            }
        }

        public override void Damage(float amount, NetworkedPlayer dmgSource = null)
        {
            int dmgSourceID = 0;

            if (dmgSource != null)
            {
                dmgSourceID = dmgSource.photonView.ViewID;
            }

            // A ViewID of 0 stands for "no damage source".
            photonView.RPC("Damage_Networked", RpcTarget.All, amount, dmgSourceID);
        }

        [PunRPC]
        public void Damage_Networked(float amount, int dmgSourceViewID)
        {
            // Deplete health and make smoke appear if health is less than a threshold
            currentHealth -= amount;
            FX.UpdateDamageSmoke();

            // Invoke an event to indicate damage has been taken
            if (onDamageTaken != null)
            {
                onDamageTaken.Invoke();
            }

            // Kill the bot if health is 0
            if (currentHealth <= 0f && !isDead && PhotonNetwork.IsMasterClient)
            {
                // Die() must always be called on master client
                Die();
                return;
            }

            // Make sure the damage source component exists
            if (dmgSourceViewID != 0)
            {
                if (PhotonView.Find(dmgSourceViewID))
                {
                    NetworkedPlayer plr = PhotonView.Find(dmgSourceViewID).GetComponent<NetworkedPlayer>();

                    // If the bot is not in its "attack" phase - then it will prioritise responding to damage, otherwise it may run off chasing the closest player just after leaving its attack phase
                    if (currentBehaviour == FrankBehaviour.Attack && targetPlayer != null)
                    {
                        // If the player is far away - then it is less likely to change its target to them
                        if (Vector3.Distance(transform.position, plr.transform.position) < Vector3.Distance(transform.position, targetPlayer.transform.position) * 0.5f)
                        {
                            float changeMultiplier = 0.25f;
                            if (Random.Range(0f, 1f) < changeMultiplier)
                            {
                                targetPlayer = plr;
                            }
                        }
                    }

                    // Not in an attack sequence - rapidly respond to damage from whoever just damaged us
                    else
                    {
                        targetPlayer = plr;
                        SetBehaviour(FrankBehaviour.Attack);
                    }
                }
            }
        }

        protected void SetHealth(float newHealth)
        {
            currentHealth = newHealth;
            FX.UpdateDamageSmoke();
        }

        public override void AfflictEMP(float time)
        {
            photonView.RPC("AfflictEMP_Networked", RpcTarget.All, time);
        }

        [PunRPC]
        protected void AfflictEMP_Networked(float time)
        {
            // A new EMP replaces the remaining time rather than adding to it.
            empTimeLeft = time * empDurationMultiplier;
        }

        protected void UpdateEMP()
        {
            if (empTimeLeft == 0f)
            {
                return;
            }

            // Clamping to zero lets the recovery below run exactly once. Update stops calling this
            // method as soon as the time is no longer positive.
            empTimeLeft = Mathf.Clamp(empTimeLeft - Time.deltaTime, 0f, float.MaxValue);

            if (empTimeLeft > 0f)
            {
                // Paralyse the bot
                if (PhotonNetwork.IsMasterClient)
                {
                    fMotion.paralysed = true;
                }

                FX.MakeEyesBlue();
                return;
            }

            // Unparalyse the bot
            if (PhotonNetwork.IsMasterClient)
            {
                fMotion.paralysed = false;
            }

            // Restart up noises and effects 
            Singleton<AudioManager>.Instance.PlayEffectSound(transform.position, startupSound.name, 0.1f, 1f);

            // Make eyes red again
            FX.MakeEyesRed();
        }

        // Must only be called on master client
        protected IEnumerator AttackLoop()
        {
            while (!isDead)
            {
                if (currentBehaviour == FrankBehaviour.Attack)
                {
                    if (targetPlayer != null)
                    {
                        // If target player just died, then consider targeting next closest player or other behaviour like retreating
                        if (targetPlayer.isDead)
                        {
                            TargetPlayerDied();
                        }

                        // Update line of sight information
                        if (HasLineOfSightToPlayer(targetPlayer))
                        {
                            timeSinceLoSLost = 0f;
                            timeSinceLoSGained += attackLoopTime;
                        }

                        else
                        {
                            timeSinceLoSGained = 0f;
                            timeSinceLoSLost += attackLoopTime;
                        }


                        // Update timer for laser cannon attack
                        if (arms.firingGun)
                        {
                            timeSinceCannonStart += attackLoopTime;
                        }

                        // Manipulate arms based on distance from target player
                        if (Vector3.Distance(targetPlayer.transform.position, transform.position) < bladeDrawDistance)
                        {
                            timeSinceOutOfMeleeRange = 0f;
                            timeSinceInMeleeRange += attackLoopTime;

                            // The melee reaction waits two ticks inside bladeDrawDistance, so a
                            // player brushing past for one tick doesn't make the bot swap weapons.
                            if (timeSinceInMeleeRange > 0.5f)
                            {
                                // Conceal gun if player gets too close
                                if (arms.gunDrawn)
                                {                                    
                                    // A cannon already firing is kept going until the player has
                                    // stayed in melee range for more than 4 seconds. Only an idle
                                    // gun is put away straight away.
                                    if (arms.firingGun)
                                    {
                                        if (timeSinceInMeleeRange > 4f)
                                        {
                                            arms.StopFiringGun();
                                            arms.ConcealGun();
                                        }
                                    }

                                    else
                                    {
                                        arms.ConcealGun();
                                    }
                                }

                                // Draw blade if we haven't already
                                if (!arms.bladeDrawn && !arms.drawingOrConcealingGun && !arms.drawingOrConcealingBlade)
                                {
                                    arms.DrawBlade();
                                }
                            }

                            // Attack with blade if blade is drawn and target is close enough
                            if (arms.bladeDrawn && Vector3.Distance(targetPlayer.transform.position, transform.position) < bladeAttackDistance && !arms.drawingOrConcealingBlade && !arms.swingingBlade)
                            {
                                meleeAttackCount++;

                                arms.SwingBlade();
                            }
                        }

                        else
                        {
                            timeSinceInMeleeRange = 0f;
                            timeSinceOutOfMeleeRange += attackLoopTime;

                            if (timeSinceOutOfMeleeRange > 2f)
                            {
                                // Conceal blade if it has just got out of attack range (ensure this only happens once)
                                if (arms.bladeDrawn && !IsObstructedByDestroyable(4f))
                                {
                                    arms.ConcealBlade();
                                }

                                // Draw gun if we haven't already, and we have a LoS
                                // Make sure we also wait if we recently stopped firing the cannon
                                if (!arms.drawingOrConcealingBlade && !arms.drawingOrConcealingGun && !arms.gunDrawn && HasLineOfSightToPlayer(targetPlayer) && timeSinceLaserStopped > laserCannonCooldown * 0.6f)
                                {
                                    arms.DrawGun();
                                }

                                // Start laser cannon attack if cooldown has been reached (this is the first time it has been fired)
                                if (arms.gunDrawn && !arms.firingGun && timeSinceLaserStopped > laserCannonCooldown && HasLineOfSightToPlayer(targetPlayer))
                                {
                                    timeSinceCannonStart = 0f;
                                    arms.StartFiringGun();
                                }

                                // Stop firing cannon if LoS lost for a while
                                if (arms.firingGun)
                                {
                                    if (timeSinceLoSLost > 4f)
                                    {
                                        arms.StopFiringGun();
                                    }

                                    // Interrupt current firing for a cooldown when maximum firing duration has been reached
                                    if (timeSinceCannonStart > laserCannonDuration)
                                    {
                                        arms.StopFiringGun();
                                    }
                                }
                            }
                        }


                        // Return to factory if we are chasing closest player who is too far away from home factory
                        if (Vector3.Distance(transform.position, targetPlayer.transform.position) > LoSRange)
                        {
                            // Make sure the bot has attacked at least once
                            if (meleeAttackCount > 0)
                            {
                                float returnMultiplier = 0.15f;
                                if (Random.Range(0f, 1f) < returnMultiplier)
                                {
                                    // Before returning back to the factory - check if another closer player exists that was not too far from home
                                    NetworkedPlayer closestToBot = GetClosestPlayer();

                                    // Make sure that the closest player is close enough to the factory first before moving onto them
                                    if (closestToBot != targetPlayer && Vector3.Distance(closestToBot.transform.position, transform.position) < LoSRange * 0.75f && !closestToBot.isDead)
                                    {
                                        targetPlayer = closestToBot;
                                    }

                                    // Otherwise - return to factory
                                    else
                                    {
                                        SetBehaviour(FrankBehaviour.ReturnToFactory);
                                    }
                                }
                            }
                        }

                        // Change target if LoS has been lost for a while
                        if (timeSinceLoSLost > 10f)
                        {
                            NetworkedPlayer lostOfSightPlr = GetClosestPlayer();

                            // Check if closest player is available & visible to make sure the bot does not switch to a player that cannot be attacked immediately
                            if (lostOfSightPlr != targetPlayer && HasLineOfSightToPlayer(lostOfSightPlr) && !lostOfSightPlr.isDead)
                            {
                                float lostOfSightMultiplier = 0.3f;
                                if (Random.Range(0f, 1f) < lostOfSightMultiplier)
                                {
                                    targetPlayer = lostOfSightPlr;
                                }
                            }
                        }
                        
                        // Change target if player just got closer for random reasons
                        NetworkedPlayer closestPlr = GetClosestPlayer();
                        if (closestPlr != targetPlayer && !closestPlr.isDead)
                        {
                            float newTargetMultiplier = 0.1f;                            
                            if (Random.Range(0f, 1f) < newTargetMultiplier)
                            {
                                targetPlayer = closestPlr;
                            }
                        }
                    }
                }

                else if (currentBehaviour == FrankBehaviour.ReturnToFactory)
                {
                    NetworkedPlayer closestPlr = GetClosestPlayer();

                    if (closestPlr != null && !closestPlr.isDead)
                    {
                        // While heading home, a visible living player within half of LoSRange (40
                        // by default) pulls the bot back into attack with a 40% chance per tick.
                        if (HasLineOfSightToPlayer(closestPlr) && Vector3.Distance(transform.position, closestPlr.transform.position) < LoSRange * 0.5f)
                        {
                            float newBehaviourMultiplier = 0.4f;
                            if (Random.Range(0f, 1f) < newBehaviourMultiplier)
                            {
                                targetPlayer = closestPlr;
                                SetBehaviour(FrankBehaviour.Attack);
                            }
                        }
                    }
                }

                yield return new WaitForSeconds(attackLoopTime);
            }
        }

        /// <summary>
        /// Starts from players[0], so the player list must hold at least one entry. Dead players
        /// are not skipped, which is why callers check isDead themselves.
        /// </summary>
        protected NetworkedPlayer GetClosestPlayer()
        {
            NetworkedPlayer closestPlr = NetworkedGameManager.Instance.players[0];

            for (int i = 0; i < NetworkedGameManager.Instance.players.Count; i++)
            {
                if (Vector3.Distance(NetworkedGameManager.Instance.players[i].transform.position, transform.position) < Vector3.Distance(closestPlr.transform.position, transform.position))
                {
                    closestPlr = NetworkedGameManager.Instance.players[i];
                }
            }

            return closestPlr;
        }

        // If target player died then decide between targeting another nearby player or returning to factory
        protected void TargetPlayerDied()
        {
            NetworkedPlayer closestPlr = targetPlayer;

            for (int i = 0; i < NetworkedGameManager.Instance.players.Count; i++)
            {
                if (Vector3.Distance(NetworkedGameManager.Instance.players[i].transform.position, transform.position) < Vector3.Distance(closestPlr.transform.position, transform.position))
                {
                    closestPlr = NetworkedGameManager.Instance.players[i];
                }
            }

            if (closestPlr != targetPlayer)
            {
                // Distance is capped at 50, and the switch happens when the roll is above the
                // ratio. At 18 units with sight, the ratio is sqrt(0.36) = 0.6, giving a 40%
                // switch. At 18 units without sight, the ratio is 0.36, giving a 64% switch. At 50
                // units or more the ratio is 1, so the bot always goes home.
                float dist = Mathf.Clamp(Vector3.Distance(closestPlr.transform.position, transform.position), 0f, 50f);

                float ratio = 0f;
                if (HasLineOfSightToPlayer(closestPlr))
                {
                    ratio = Mathf.Sqrt(dist / 50f);
                }

                else
                {
                    ratio = dist / 50f;
                }                

                if (Random.Range(0f, 1f) > ratio)
                {
                    targetPlayer = closestPlr;
                }

                else
                {
                    SetBehaviour(FrankBehaviour.ReturnToFactory);
                }
            }

            else
            {
                SetBehaviour(FrankBehaviour.ReturnToFactory);
            }
        }

        /// <summary>
        /// True only when the first thing the ray hits within LoSRange on LoSMask is on the Player
        /// layer. Any nearer collider in the mask blocks sight, and hitting nothing counts as no
        /// sight.
        /// </summary>
        protected bool HasLineOfSightToPlayer(NetworkedPlayer plr)
        {
            // Check LoS with player
            Vector3 dir = plr.transform.position - head.position;
            
            RaycastHit hit;
            if (Physics.Raycast(head.transform.position, dir, out hit, LoSRange, LoSMask))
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

        public override bool IsSaveNecessary()
        {
            return true;
        }

        public override void GenerateSaveFiles()
        {           
            // Get factory index
            int factoryIndex = System.Array.IndexOf(Singleton<RobotsManager>.Instance.pFactories, ownerFactory);

            // An empty string stands for "no target" and is checked again in Load. The behaviour
            // is stored as an int, so the order of the FrankBehaviour values must stay stable for
            // old saves.
            string plrID = string.Empty;
            if (targetPlayer != null)
            {
                plrID = targetPlayer.pSteamID;
            }

            Frank_Save save = new Frank_Save(transform.position, transform.rotation, fMotion.pRb.velocity, fMotion.pRb.angularVelocity, currentHealth, aggressionDelta, awarenessDelta, factoryIndex, (int)currentBehaviour, fMotion.aiAgent.transform.position, fMotion.aiAgent.transform.rotation, empTimeLeft, GUID.ToString(), plrID, meleeAttackCount, dropMode);

            saveString = JsonUtility.ToJson(save, true);
        }

        public override void Save()
        {
            // The file name uses the first six characters of the GUID. The path is recorded as
            // valid even when nothing is written this cycle.
            string savePath = Path.Combine(Singleton<SaveManager>.Instance.frankSavePath, "Drone_" + GUID.ToString().Substring(0, 6) + Singleton<SaveManager>.Instance.pSaveFileExtension);
            Singleton<SaveManager>.Instance.validPaths.Add(savePath);

            // Don't overwrite file if the save file is the same as last save cycle
            if (saveString == originalSaveString)
            {
                return;
            }

            originalSaveString = saveString;
            Singleton<SaveManager>.Instance.WriteFile(savePath, saveString);
        }

        /// <summary>
        /// A saved GUID that is already registered means the bot is loaded twice. This copy is
        /// destroyed before any of its state is applied. If the saved GUID isn't valid, the bot
        /// keeps its current one.
        /// </summary>
        public void Load(Frank_Save save, string saveString)
        {
            // Check for duplicate GUID before giving this bot its original GUID
            if (Singleton<GUIDManager>.Instance.IsGUIDValid(save.botGUID))
            {
                // Check GUID duplicate
                if (Singleton<GUIDManager>.Instance.IsGUIDAlreadyRegistered(new System.Guid(save.botGUID)))
                {
                    Debug.LogWarning("Bot with this GUID already exists!");
                    Destroy(gameObject);
                    return;
                }

                GUID = new System.Guid(save.botGUID);
            }

            transform.position = save.position;
            transform.rotation = save.rotation;

            fMotion.pRb.velocity = save.velocity;
            fMotion.pRb.angularVelocity = save.angularVelocity;

            SetHealth(save.health);

            if (save.targetPlayerID != string.Empty)
            {
                targetPlayer = NetworkedGameManager.Instance.GetPlayerBySteamID(save.targetPlayerID);
            }

            meleeAttackCount = save.meleeAttackCount;

            // The guidance agent is moved before the behaviour is set, and its rotation is applied
            // afterwards.
            fMotion.aiAgent.Teleport(save.guidanceAgentPos);

            SetBehaviour((FrankBehaviour)save.currentBehaviour);
            fMotion.aiAgent.transform.rotation = save.guidanceAgentRot;

            AfflictEMP(save.empTimeLeft);

            if (save.dropping)
            {
                EnableDropMode();
            }

            // Storing the loaded string means an unchanged bot won't be rewritten on the next
            // save.
            originalSaveString = saveString;
        }

        public void EnableDropMode()
        {
            pView.RPC("EnableDropMode_Networked", RpcTarget.All);
        }

        [PunRPC]
        protected void EnableDropMode_Networked()
        {
            dropMode = true;

            // Temporarily paralyse the bot

            // Only instruct drop mode on master client
            if (PhotonNetwork.IsMasterClient)
            {
                fMotion.paralysed = true;
            }
        }

        /// <summary>
        /// Landing can be caught either by the downward ray in UpdateDropMode (ground within 10
        /// units) or by touching something on the Default layer in OnCollisionEnter. Only the
        /// master sends the RPC either way.
        /// </summary>
        protected void DisableDropMode()
        {
            pView.RPC("DisableDropMode_Networked", RpcTarget.All);
        }

        [PunRPC]
        protected void DisableDropMode_Networked()
        {
            dropMode = false;

            // If falling to the ground was instructed previously - then impose sudden physics control on the master client
            if (PhotonNetwork.IsMasterClient) 
            { 
                // Unparalyse the bot so it can move again
                fMotion.paralysed = false;

                // Teleport the bot to the ground immediately to correct it for your own device (Rigidbody is not predictable in multiplayer)
                fMotion.aiAgent.Teleport(transform.position);
            }
        }

        protected virtual void OnCollisionEnter(Collision collision)
        {
            if (dropMode)
            {
                if (collision.transform.gameObject.layer == LayerMask.NameToLayer("Default"))
                {
                    if (PhotonNetwork.IsMasterClient)
                    {
                        DisableDropMode();
                    }
                }
            }
        }

        /// <summary>
        /// Casts a sphere of radius 1 along -transform.forward, up to range. It returns true only
        /// if the hit object or one of its parents holds a PlaceableObject.
        /// </summary>
        protected bool IsObstructedByDestroyable(float range)
        {
            RaycastHit hit;
            if (Physics.SphereCast(transform.position, 1f, -transform.forward, out hit, range, obstacleDetectionLayerMask))
            {
                if (hit.transform.gameObject.GetComponentInParent<PlaceableObject>())
                {
                    return true;
                }
            }

            return false;
        }
    }
}
