/*
 * Runs a powered defensive coil that, while switched on and powered, hits players and robots in
 * its trigger that are in line of sight. It draws an electric arc to each target, and damage is
 * applied only on the master client. Two programmable conditionals, isOn and hasPower, gate
 * everything. UpdateEffects starts or stops the sphere, hum and light from them. Update reports
 * the switch to the power object and sets the detection collider, and a staggered per-minute
 * callback drains the battery. TriggerStay records each target hit in per-step lists; FixedUpdate
 * sets the zap sound from those lists, lets UpdateParticles create, aim and prune arcs, then
 * clears the lists.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Game.Player;
using Game.Programming;
using Game.StorageUnitFramework;
using Game.BotFramework;
using Game.EntityFramework;
using Game.Utilities;
using Game.Networking;
using Game.Combat;
using Game.Saving;
using Game.UI;
using Game.Misc;
using Game.Settings;
using Game.Interaction;
using Game.TimeManagement;
using Game.Power;

namespace Game.ObjectScripts
{
    public class TeslaCoil : PlaceableObject
    {
        /// <summary>
        /// Damage rate. TriggerStay multiplies it by Time.deltaTime and a game-wide multiplier: 25
        /// at a 0.02 s deltaTime with multiplier 1 gives 0.5 per call.
        /// </summary>
        [SerializeField] protected float damagePerSecond = 25;
        [Header("Tesla coil")]
        [SerializeField] protected ParticleSystem electricitySphere;
        [SerializeField] protected AudioSource electricityHumSound;
        [SerializeField] protected AudioSource clickAudioSource;
        [SerializeField] protected Light electricityLight;
        [SerializeField] protected AudioSource zapAudioSource;
        [SerializeField] protected GameObject electricityArcPrefab;
        [SerializeField] protected BatteryPort batteryPort;
        [SerializeField] protected PowerObject powerObj;

        [SerializeField] protected Collider detectionCol;
        [SerializeField] protected LayerMask detectionMask;

        protected bool playerInRange;
        /// <summary>
        /// Targets hit since the last FixedUpdate. They block repeat hits within one step and tell
        /// UpdateParticles which arcs to keep. FixedUpdate empties both lists after use.
        /// </summary>
        protected List<NetworkedPlayer> playersDamagedThisFrame = new List<NetworkedPlayer>();
        protected List<BotEntity> robotsDamagedThisFrame = new List<BotEntity>();

        /// <summary>
        /// Live arc instances, held in lists so cleanup can walk them and remove them by index.
        /// </summary>
        protected List<ParticleSystem> playerParticles = new List<ParticleSystem>();
        protected List<ParticleSystem> robotParticles = new List<ParticleSystem>();

        /// <summary>
        /// Maps in both directions: aiming finds an arc from its target, and pruning finds the
        /// target from its arc. Entries are added to both maps and the list together.
        /// </summary>
        protected Dictionary<BotEntity, ParticleSystem> robotToZapParticles = new Dictionary<BotEntity, ParticleSystem>();
        protected Dictionary<ParticleSystem, BotEntity> particlesToRobot = new Dictionary<ParticleSystem, BotEntity>();

        protected Dictionary<NetworkedPlayer, ParticleSystem> playerToZapParticles = new Dictionary<NetworkedPlayer, ParticleSystem>();
        protected Dictionary<ParticleSystem, NetworkedPlayer> particlesToPlayer = new Dictionary<ParticleSystem, NetworkedPlayer>();

        /// <summary>
        /// Created in SetupFunctionality. isOn is the switch, and hasPower is set by PowerRestored
        /// and PowerLost. Callers that may run earlier check them for null first.
        /// </summary>
        private Programming.MVariable_Conditional isOn;
        private Programming.MVariable_Conditional hasPower;

        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            isOn = new Programming.MVariable_Conditional();
            isOn.SetupVariable("Is on?", "Is the Tesla coil currently switched on?", this, false, true, false);
            // Any change to the switch refreshes the sphere, hum and light at once.
            isOn.onValueChanged += UpdateEffects;

            hasPower = new Programming.MVariable_Conditional();
            hasPower.SetupVariable("Has power?", "Does the Tesla coil currently have sufficient power?", this, false, false, true);
        }

        protected override void Start()
        {
            base.Start();

            // When loadedAsCreation is set, the coil starts unpowered: hasPower becomes false and
            // its effects stay off until PowerRestored.
            if (loadedAsCreation)
                PowerLost();

            // Flicker loops for the object's lifetime and varies the light only while the light is
            // enabled.
            StartCoroutine(Flicker());

            // MinPass is registered here and unregistered in DestroyObject.
            TimeManager.Instance.AddStaggeredMinCallback(MinPass);

            UpdateEffects();
        }

        protected override void ObjectDataReceived()
        {
            base.ObjectDataReceived();

            // Refreshes effects after object data arrives so the visuals match the current
            // conditionals.
            UpdateEffects();
        }

        public void PowerRestored()
        {
            if (hasPower != null)
                hasPower.SetValue(true);

            // With the switch off, power alone changes nothing visible, so the refresh only runs
            // when the coil is on.
            if (isOn != null && isOn.GetValue())
                UpdateEffects();
        }

        public void PowerLost()
        {
            if (hasPower != null)
                hasPower.SetValue(false);

            // Refreshes whatever the switch state is, so the effects stop whenever power is lost.
            if (isOn != null)
                UpdateEffects();
        }

        protected void MinPass()
        {
            // Only the master client drains, so the battery is charged once per callback rather
            // than once per client.
            if (!PhotonNetwork.IsMasterClient)
                return;

            if (hasPower.GetValue() && isOn.GetValue())
            {
                // Drains one sixtieth of the maximum consumption per callback; a maximum of 120
                // drains 2.
                batteryPort.DrainPower(powerObj.pMaxConsumption / 60);
            }
        }

        protected override void Update()
        {
            base.Update();

            // Reports the switch state to the power object every frame, whether or not power is
            // present.
            powerObj.SetIsActive(isOn.GetValue());

            // While switched on, the collider follows power. While off, the collider keeps its
            // last state, and TriggerStay returns early on the switch.
            if (isOn.GetValue())
            {
                if (hasPower.GetValue())
                    detectionCol.enabled = true;

                else
                    detectionCol.enabled = false;
            }

            // Keeps the hum volume in step with the effects setting while it plays; a setting of
            // 80 gives 0.02.
            if (electricityHumSound.isPlaying)
                electricityHumSound.volume = 0.025f * SettingsManager.Instance.effectsVolume / 100;
        }

        protected virtual void FixedUpdate()
        {
            // If any target was hit since the last step, the zap keeps playing at the effects
            // volume, with 100 meaning full volume. With no hits it stops.
            if (robotsDamagedThisFrame.Count > 0 || playersDamagedThisFrame.Count > 0)
            {
                if (!zapAudioSource.isPlaying)
                    zapAudioSource.Play();

                zapAudioSource.volume = 1 * SettingsManager.Instance.effectsVolume / 100;
            }

            else if (zapAudioSource.isPlaying)
            {
                zapAudioSource.Stop();
            }


            // Arcs must be updated before the lists are cleared, because UpdateParticles reads
            // them both to aim arcs and to decide which arcs to remove.
            UpdateParticles();

            robotsDamagedThisFrame.Clear();

            playersDamagedThisFrame.Clear();
        }

        /// <summary>
        /// Keeps one arc per target hit this step. It creates missing arcs and places each one at
        /// the sphere aimed at its target. It then destroys arcs whose target is destroyed, dead or
        /// no longer hit, and destroys every arc while switched off.
        /// </summary>
        protected void UpdateParticles()
        {
            // Add / update particles
            for (int i = 0; i < robotsDamagedThisFrame.Count; i++)
            {
                // Skips destroyed targets, which Unity's overloaded equality reports as null.
                if (robotsDamagedThisFrame[i] == null)
                    continue;

                if (!robotToZapParticles.ContainsKey(robotsDamagedThisFrame[i]))
                {
                    // First hit on this target: spawn an arc and register it in the list and both
                    // maps.
                    ParticleSystem newParticle = Instantiate(electricityArcPrefab).GetComponent<ParticleSystem>();
                    robotParticles.Add(newParticle);
                    robotToZapParticles.Add(robotsDamagedThisFrame[i], newParticle);
                    particlesToRobot.Add(newParticle, robotsDamagedThisFrame[i]);
                }

                // Stretches the arc along Z by distance over 8, clamped to 0.1 to 1; a target 4
                // units away gives 0.5 and one 12 away gives 1.
                robotToZapParticles[robotsDamagedThisFrame[i]].transform.localScale = new Vector3(0.6f, 0.6f, Mathf.Clamp(Vector3.Distance(electricitySphere.transform.position, robotsDamagedThisFrame[i].transform.position) / 8, 0.1f, 1));

                // Position is set before LookAt so the arc is aimed from the sphere's position.
                robotToZapParticles[robotsDamagedThisFrame[i]].transform.position = electricitySphere.transform.position;
                robotToZapParticles[robotsDamagedThisFrame[i]].transform.LookAt(robotsDamagedThisFrame[i].transform.position);
            }

            
            // Same creation and aiming for players.
            for (int i = 0; i < playersDamagedThisFrame.Count; i++)
            {
                if (playersDamagedThisFrame[i] == null)
                    continue;

                if (!playerToZapParticles.ContainsKey(playersDamagedThisFrame[i]))
                {
                    ParticleSystem newParticle = Instantiate(electricityArcPrefab).GetComponent<ParticleSystem>();
                    playerParticles.Add(newParticle);
                    playerToZapParticles.Add(playersDamagedThisFrame[i], newParticle);
                    particlesToPlayer.Add(newParticle, playersDamagedThisFrame[i]);
                }

                playerToZapParticles[playersDamagedThisFrame[i]].transform.localScale = new Vector3(0.6f, 0.6f, Mathf.Clamp(Vector3.Distance(electricitySphere.transform.position, playersDamagedThisFrame[i].transform.position) / 8, 0.1f, 1));

                playerToZapParticles[playersDamagedThisFrame[i]].transform.position = electricitySphere.transform.position;
                playerToZapParticles[playersDamagedThisFrame[i]].transform.LookAt(playersDamagedThisFrame[i].transform.position);
            }

            // Cleanup
            for (int i = 0; i < robotParticles.Count; i++)
            {
                // Remove null entries
                if (particlesToRobot[robotParticles[i]] == null)
                {
                    // The target object is destroyed, so its arc object is destroyed and dropped
                    // from the list.
                    Destroy(robotParticles[i].gameObject);

                    robotParticles.RemoveAt(i);

                    // Decrementing i re-checks the slot that RemoveAt shifted down, so no arc is
                    // skipped.
                    i--;

                    continue;
                }

                // Remove dead robot particles
                if (particlesToRobot[robotParticles[i]].isDead)
                {
                    // The target is cached before the arc's entry is removed, because it is the
                    // key into the reverse map.
                    BotEntity otherEntity = particlesToRobot[robotParticles[i]];

                    particlesToRobot.Remove(robotParticles[i]);
                    robotToZapParticles.Remove(otherEntity);

                    Destroy(robotParticles[i].gameObject);

                    robotParticles.RemoveAt(i);

                    i--;

                    continue;
                }

                // The target is alive but was not hit this step, so its arc goes.
                if (!robotsDamagedThisFrame.Contains(particlesToRobot[robotParticles[i]]))
                {
                    BotEntity otherEntity = particlesToRobot[robotParticles[i]];

                    particlesToRobot.Remove(robotParticles[i]);
                    robotToZapParticles.Remove(otherEntity);

                    Destroy(robotParticles[i].gameObject);

                    robotParticles.RemoveAt(i);

                    i--;

                    continue;
                }
            }

            // Same pruning for player arcs.
            for (int i = 0; i < playerParticles.Count; i++)
            {
                // Remove null entries
                if (particlesToPlayer[playerParticles[i]] == null)
                {
                    Destroy(playerParticles[i].gameObject);

                    playerParticles.RemoveAt(i);

                    i--;

                    continue;
                }

                // Remove dead player particles
                if (particlesToPlayer[playerParticles[i]].isDead)
                {
                    NetworkedPlayer otherEntity = particlesToPlayer[playerParticles[i]];

                    particlesToPlayer.Remove(playerParticles[i]);
                    playerToZapParticles.Remove(otherEntity);

                    Destroy(playerParticles[i].gameObject);

                    playerParticles.RemoveAt(i);

                    i--;

                    continue;
                }

                if (!playersDamagedThisFrame.Contains(particlesToPlayer[playerParticles[i]]))
                {
                    NetworkedPlayer otherEntity = particlesToPlayer[playerParticles[i]];

                    particlesToPlayer.Remove(playerParticles[i]);
                    playerToZapParticles.Remove(otherEntity);

                    Destroy(playerParticles[i].gameObject);

                    playerParticles.RemoveAt(i);

                    i--;

                    continue;
                }
            }

            // Switched off: every remaining arc is destroyed and all lists and maps are emptied.
            if (!isOn.GetValue())
            {
                for (int i = 0; i < robotParticles.Count; i++)
                {
                    Destroy(robotParticles[i].gameObject);
                }

                for (int i = 0; i < playerParticles.Count; i++)
                {
                    Destroy(playerParticles[i].gameObject);
                }

                robotParticles.Clear();
                robotToZapParticles.Clear();
                particlesToRobot.Clear();

                playerParticles.Clear();
                playerToZapParticles.Clear();
                particlesToPlayer.Clear();
            }
        }

        [PunRPC]
        protected void CreatePlayerParticles_Networked(int playerPhotonID)
        {
            Debug.Log("CREATING PARTICLES");

            // Returns with a warning when the ID matches no view or the view has no
            // NetworkedPlayer.
            if (PhotonView.Find(playerPhotonID) == null) {
                Debug.LogWarning("CreatePlayerParticles_Networked: player not found");
                return;
            }

            // Networked stuff
            var target = PhotonView.Find(playerPhotonID).GetComponent<NetworkedPlayer>();
            if (target == null)
            {
                Debug.LogWarning("CreatePlayerParticles_Networked: player not found");
                return;
            }

            // Registers the arc the same way UpdateParticles does. Dictionary.Add throws if this
            // player already has an arc. The next FixedUpdate prunes the arc unless the player was
            // hit that step.
            ParticleSystem newParticle = Instantiate(electricityArcPrefab).GetComponent<ParticleSystem>();
            playerParticles.Add(newParticle);
            playerToZapParticles.Add(target, newParticle);
            particlesToPlayer.Add(newParticle, target);
        }

        [PunRPC]
        public override void DestroyObject(bool replicate = true)
        {
            // Arcs are instantiated without a parent, so they are destroyed here explicitly.
            for (int i = 0; i < playerParticles.Count; i++)
            {
                Destroy(playerParticles[i].gameObject);
            }

            for (int i = 0; i < robotParticles.Count; i++)
            {
                Destroy(robotParticles[i].gameObject);
            }

            // Unregisters the per-minute callback before base destruction so TimeManager stops
            // calling MinPass on this coil.
            TimeManager.Instance.RemoveStaggeredMinCallback(MinPass);
            base.DestroyObject(replicate);
        }

        public virtual void TriggerEnter(Collider other)
        {
            if (isOn == null)
                return;

            if (!this.enabled || !isOn.GetValue())
                return;

            if (!hasPower.GetValue())
                return;

            if (!PhotonNetwork.IsMasterClient)
                return;
        }

        /// <summary>
        /// Handles one collider inside the detection trigger, for a player or a bot.
        /// </summary>
        public virtual void TriggerStay(Collider other)
        {
            // isOn is null before SetupFunctionality, so this guard must come before any GetValue
            // call.
            if (isOn == null)
                return;

            if (!this.enabled || !isOn.GetValue())
                return;

            if (!hasPower.GetValue())
                return;

            // Each live player is hit at most once per step. A 10-unit ray from the sphere toward
            // the collider, under detectionMask, must first hit that collider, a child of it or a
            // parent of it.
            if (other.GetComponentInParent<NetworkedPlayer>() && !other.GetComponentInParent<NetworkedPlayer>().isDead)
            {
                if (!playersDamagedThisFrame.Contains(other.GetComponentInParent<NetworkedPlayer>()) &&
                Physics.Raycast(electricitySphere.transform.position, other.transform.position - electricitySphere.transform.position, out RaycastHit hit, 10f, detectionMask))
                {
                    // Accepting a parent or child match lets a compound collider count as a clear
                    // line of sight.
                    if (hit.collider == other || hit.collider.transform.IsChildOf(other.transform) || other.transform.IsChildOf(hit.collider.transform))
                    {
                        playersDamagedThisFrame.Add(other.GetComponentInParent<NetworkedPlayer>());

                        // Every client records the hit so arcs show everywhere. Only the master
                        // client changes health, so damage is applied once.
                        if (PhotonNetwork.IsMasterClient)
                            other.GetComponentInParent<NetworkedPlayer>().ChangeHealth(-damagePerSecond * Time.deltaTime * GameManager.Instance.defenseDamageAgainstPlayer_Multiplier);
                    }
                }
            }


            // The damage overlay shows for any live PlayerHealth in the trigger, without the ray
            // check or the master-client condition.
            if (other.GetComponentInParent<PlayerHealth>() && !other.GetComponentInParent<PlayerHealth>().isDead)
            {
                HUDSystem.Instance.ShowDamageOverlay();
            }


            if (other.GetComponentInParent<BotEntity>())
            {
                // Ignore all hit requests after the first one
                BotEntity otherBot = other.GetComponentInParent<BotEntity>();

                // Returning here ends the whole call; this is the last branch, so nothing else is
                // skipped.
                if (robotsDamagedThisFrame.Contains(otherBot))
                    return;

                if (Physics.Raycast(electricitySphere.transform.position, other.transform.position - electricitySphere.transform.position, out RaycastHit hit, 10f, detectionMask))
                {
                    if (hit.collider == other || hit.collider.transform.IsChildOf(other.transform) || other.transform.IsChildOf(hit.collider.transform))
                    {
                        robotsDamagedThisFrame.Add(otherBot);

                        if (PhotonNetwork.IsMasterClient) {
                            otherBot.Damage(damagePerSecond * Time.deltaTime * GameManager.Instance.defenseDamageAgainstRobots_Multiplier);
                            // Also raises the bot's aggression by 40 per second, scaled by
                            // deltaTime like the damage.
                            otherBot.ChangeAggression(40 * Time.deltaTime, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every 0.01 to 0.06 s, gives the light a random intensity and range between ceiling/1.6
        /// and the ceiling. Ceilings are 2 and 4 when idle and 10 and 12 while zapping, so idle
        /// intensity falls in 1.25 to 2.
        /// </summary>
        protected IEnumerator Flicker()
        {
            while (gameObject != null)
            {
                if (electricityLight.enabled)
                {
                    float intensity = 2f;
                    float range = 4;

                    if (zapAudioSource.isPlaying)
                    {
                        intensity = 10;
                        range = 12;
                    }

                    electricityLight.intensity = Random.Range(intensity / 1.6f, intensity);
                    electricityLight.range = Random.Range(range / 1.6f, range);
                }

                yield return new WaitForSeconds(Random.Range(0.01f, 0.06f));
            }
        }

        protected void UpdateEffects()
        {
            // Effects run only when the coil is switched on and powered; otherwise all three stop.
            if (isOn.GetValue() && hasPower.GetValue())
            {
                if (!electricitySphere.isPlaying)
                    electricitySphere.Play();

                // The isPlaying check avoids restarting the hum clip on every call.
                if (!electricityHumSound.isPlaying)
                {
                    electricityHumSound.volume = 0.025f * SettingsManager.Instance.effectsVolume / 100;
                    electricityHumSound.Play();
                }

                electricityLight.enabled = true;
            }

            else
            {
                if (electricitySphere.isPlaying)
                    electricitySphere.Stop();

                if (electricityHumSound.isPlaying)
                    electricityHumSound.Stop();

                electricityLight.enabled = false;
            }
        }
    }
}
