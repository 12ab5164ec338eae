/*
 * Drives a held melee bat for the local player. Once equipped it sits on the right wrist, and each
 * frame Update turns a left or right mouse press into a normal swing or a stamina-costing power
 * swing coroutine. Both swings share one timeline pattern of trail, sound and a delayed camera
 * raycast, and share the isHitting flag, which blocks a new swing until the previous one finishes.
 * A hit goes by what the ray found, a robot-layer bot, an EMP bomb or, with PvP on, another
 * player, to its own damage or detonation routine, followed by the HitSomething hook. Unequip
 * destroys the object.
 */
using System.Collections;
using UnityEngine;
using Photon.Pun;
using Game.UI;
using Game.Player;
using Game.InventoryFramework;
using Game.AnimationFramework;
using Game.Effects;
using Game.Networking;
using Game.BotFramework;
using Game.Utilities;
using Game.Audio;
using Game.Settings;
using Game.Building;
using Game.EntityFramework;
using Game.ObjectScripts;

namespace Game.Equipping
{
    public class BaseballBat : CraftableObject, IEquippable
    {
        [Header("Settings")]
        [SerializeField] protected float hitRange = 2;
        /// <summary>
        /// Base damage of a normal swing before the GameManager multipliers. A power swing
        /// multiplies it again by powerAttackMultiplier, so with the defaults and a multiplier of 1
        /// a power swing deals 12.5 × 2 = 25.
        /// </summary>
        [SerializeField] protected float damage = 12.5f;

        [SerializeField] protected float powerAttackMultiplier = 2f;
        /// <summary>
        /// This much stamina is needed to start a power swing and is deducted when it starts; with
        /// 20, a player at 19 stamina gets no power swing.
        /// </summary>
        [SerializeField] protected float powerAttackStaminaDrain = 20f;

        protected bool isEquipped;
        protected float durability;
        public bool pIsEquipped { get => isEquipped; }
        /// <summary>
        /// Setting durability also writes it to the inventory's equipped item, keeping the two in
        /// step; reading returns only the local field.
        /// </summary>
        public float pDurability
        {
            get
            {
                return durability;
            }
            set
            {
                durability = value;
                Inventory.Instance.equippedItem.SetDurability(value);
            }
        }
        public GameObject thirdPersonModelPrefab;
        public GameObject thirdPersonModel { get => thirdPersonModelPrefab; }

        [Header("References")]
        [SerializeField] protected AudioClip[] impactClips;
        [SerializeField] protected AudioClip[] swingClips;
        [SerializeField] protected AudioSource swingAudioSource;
        [SerializeField] protected MeleeWeaponTrail trail;
        [SerializeField] protected LayerMask detectionMask;

        /// <summary>
        /// Set by CompleteAnimEquip a quarter second after Start; until then Update ignores attack
        /// input.
        /// </summary>
        protected bool equipAnimDone;
        /// <summary>
        /// True for the whole run of a swing coroutine; Update starts no new swing while it is set.
        /// </summary>
        protected bool isHitting;
        /// <summary>
        /// Read by Update as a pending swing request alongside mouse clicks; Update clears both
        /// queue flags whenever it handles input while not hitting.
        /// </summary>
        protected bool swingQueued;
        protected bool powerSwingQueued;
        /// <summary>
        /// When true, Update skips all attack input, and only the stale power-swing check at the
        /// end still runs.
        /// </summary>
        protected bool preventAttacks = false;

        protected override void Awake()
        {
            base.Awake();
        }

        protected override void Start()
        {
            base.Start();
            // The method is invoked by its string name, so renaming CompleteAnimEquip would
            // silently stop attacks from ever being enabled.
            Invoke("CompleteAnimEquip", 0.25f);
            // The trail starts off and is switched on only inside the two swing trail coroutines.
            trail.Emit = false;
        }

        protected void CompleteAnimEquip()
        {
            equipAnimDone = true;
        }

        protected override void Update()
        {
            base.Update();
            if (!preventAttacks)
            {
                // Either mouse button or a queued request gets in here; the split between normal
                // and power swing happens below.
                if(Input.GetMouseButtonDown(0) || swingQueued || powerSwingQueued || Input.GetMouseButtonDown(1))
                {
                    // Attacks are refused during the equip delay, while paused, or while the
                    // inventory, research or object-inventory screen is open.
                    if(equipAnimDone && !PauseMenu.Instance.pIsPaused && !Inventory.Instance.isOpen && !ResearchInterface.Instance.isOpen && !ObjectInventoryDisplay.Instance.isOpen)
                    {
                        if(!isHitting)
                        {
                            // A queued normal swing wins. A left click counts only when no power
                            // swing is queued, so a simultaneous left click does not override a
                            // queued power swing.
                            if(swingQueued || (Input.GetMouseButtonDown(0) && !powerSwingQueued))
                            {
                                StartCoroutine(Swing());
                            }
                            else if(powerSwingQueued || Input.GetMouseButtonDown(1))
                            {
                                // With 15 stamina and a drain of 20 the right click is used up and
                                // no swing starts.
                                if(PlayerHealth.Instance.currentStamina >= powerAttackStaminaDrain)
                                {
                                    StartCoroutine(PowerSwing());
                                }
                            }
                            // Both flags are cleared whether or not a swing started, so a request
                            // refused for lack of stamina is dropped rather than retried next
                            // frame.
                            swingQueued = false;
                            powerSwingQueued = false;
                        }
                    }
                }
            }

            // This check runs even when attacks are blocked. It drops a queued power swing once
            // stamina is below the drain, so the swing cannot fire later after stamina recovers.
            if(powerSwingQueued && PlayerHealth.Instance.currentStamina < powerAttackStaminaDrain)
            {
                powerSwingQueued = false;
            }
        }

        /// <summary>
        /// Repeated calls are ignored. The rigidbody goes kinematic without gravity and the
        /// colliders are disabled, so physics does not move the bat while it follows the wrist
        /// container at a fixed local pose.
        /// </summary>
        public virtual void Equip()
        {
            if(isEquipped)
            {
                return;
            }

            isEquipped = true;
            GetComponent<Rigidbody>().useGravity = false;
            GetComponent<Rigidbody>().isKinematic = true;
            BuildingSystem.Instance.DisableObjectColliders(this.gameObject);
            transform.SetParent(ArmController.Instance.pRightWristContainer);
            transform.localEulerAngles = new Vector3(1.245f, 120.318f, 4.907f);
            transform.localPosition = new Vector3(0.0006f, 0.1429f, 0.0539f);
            ArmController.Instance.ShowArms();
            ArmController.Instance.PlayAnimation("Arms_BaseballBat_Equip");
            PlayerControl.Instance.pNetUtils.SendBodyAnimTrigger("HoldItemBegin");
        }

        /// <summary>
        /// The bat is not returned to the world. The arms are hidden and the GameObject is
        /// destroyed, so this instance cannot be equipped again.
        /// </summary>
        public virtual void Unequip()
        {
            if(!isEquipped)
            {
                return;
            }

            isEquipped = false;
            ArmController.Instance.HideArms();
            Destroy(gameObject);
        }

        /// <summary>
        /// Timeline from the start: trail on at 0.1 s and off at 0.275 s, swing sound at 0.125 s,
        /// hit check at 0.25 s. isHitting clears at 0.45 s, the earliest a following swing can
        /// start.
        /// </summary>
        protected IEnumerator Swing()
        {
            if(isHitting)
            {
                yield return null;
            }

            // The trail runs in its own coroutine, so its timing does not depend on the waits
            // below.
            StartCoroutine(AnimateSwingShit());
            isHitting = true;
            ArmController.Instance.PlayAnimation("BaseballBat_Swing");
            PlayerControl.Instance.pNetUtils.SendBodyAnimTrigger("Axe_Swing");
            PlayerCamera.Instance.PlayAnimation("Camera_BaseballBatSwing_Jolt");
            yield return new WaitForSeconds(0.125f);

            swingAudioSource.clip = swingClips[Random.Range(0, swingClips.Length)];
            // effectsVolume is used as a percentage; at 80 the clip plays at 0.05 × 80 / 100 =
            // 0.04.
            swingAudioSource.volume = 0.05f * SettingsManager.Instance.effectsVolume / 100;
            swingAudioSource.pitch = Random.Range(1f, 1.1f);
            swingAudioSource.Play();

            yield return new WaitForSeconds(0.125f);

            RaycastHit hit;
            // A single ray from the camera along its view direction decides the hit, not the bat's
            // mesh. Only layers in detectionMask are tested, and the first hit within hitRange is
            // used.
            if (Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.forward, out hit, hitRange, detectionMask))
            {
                // This check comes first. A robot-layer hit with no BotEntity among its parents
                // does nothing and does not fall through to the bomb or player checks.
                if(hit.transform.gameObject.layer == LayerMask.NameToLayer("Robot")) 
                {
                    BotEntity hitBot = hit.transform.gameObject.GetComponentInParent<BotEntity>();
                    if(hitBot != null)
                    {
                        // A robot with no target is given the local player's network view ID as
                        // its target.
                        if(hitBot is Robot && (hitBot as Robot).pTargetPlayer == null) 
                        {
                            (hitBot as Robot).SetTargetPlayer(PlayerControl.Instance.pNetworkedPlayer.photonView.ViewID);
                        }

                        if(hitBot is Robot)
                        {
                            // ChangeAggression gets 95 in every branch; only the boolean differs,
                            // and it is false just for a robot already attacking.
                            if((hitBot as Robot).currentBehaviour != Robot.Behaviour.Attacking)
                            {
                                hitBot.ChangeAggression(95, true);
                            }
                            else
                            {
                                hitBot.ChangeAggression(95, false);
                            }
                        }
                        else
                        {
                            hitBot.ChangeAggression(95, true);
                        }

                        ApplyBotDamage(hitBot, hit);
                        HitSomething();
                    }
                }
                else if(hit.transform.gameObject.GetComponentInParent<EMPBomb>())
                {
                    // The bomb is detonated, with sparks and an impact sound sent to all clients;
                    // no damage is applied on this path.
                    AudioManager.Instance.PlayEffectSound(this.transform.position, impactClips[Random.Range(0, impactClips.Length)].name, 0.03f, Random.Range(0.7f, 1f), 1, 50, RpcTarget.All);
                    EffectsManager.Instance.CreateSparks(hit.point, hit.normal);
                    hit.transform.gameObject.GetComponentInParent<EMPBomb>().Detonate(true);
                    HitSomething();
                }
                else if(hit.collider.gameObject.GetComponentInParent<NetworkedPlayer>() && GameManager.Instance.pvp && !hit.collider.gameObject.GetComponentInParent<NetworkedPlayer>().photonView.IsMine)
                {
                    // Players are hit only with PvP on and only when this client does not own the
                    // hit player's view, so a swing never damages the local player's own avatar.
                    ApplyPlayerDamage(hit.collider.gameObject.GetComponentInParent<NetworkedPlayer>());
                    HitSomething();
                }
            }
            // Recovery time after the hit check before another swing is allowed.
            yield return new WaitForSeconds(0.2f);

            isHitting = false;
        }

        protected IEnumerator AnimateSwingShit()
        {
            yield return new WaitForSeconds(0.1f);
            trail.Emit = true;
            yield return new WaitForSeconds(0.175f);
            trail.Emit = false;
        }

        /// <summary>
        /// The power-swing trail runs from 0.2 s to 0.35 s, later and shorter than the normal one,
        /// and lies around the power swing's hit check at 0.3 s.
        /// </summary>
        protected IEnumerator AnimatePowerSwingShit()
        {
            yield return new WaitForSeconds(0.2f);
            trail.Emit = true;
            yield return new WaitForSeconds(0.15f);
            trail.Emit = false;
        }

        /// <summary>
        /// Same flow as Swing on a longer timeline: sound at 0.2 s, hit check at 0.3 s, isHitting
        /// cleared at 0.7 s. Stamina is deducted at the start, so it is spent even on a miss.
        /// </summary>
        protected IEnumerator PowerSwing()
        {
            if(isHitting)
            {
                yield return null;
            }

            isHitting = true;
            PlayerHealth.Instance.ChangeStamina(-powerAttackStaminaDrain);
            PlayerHealth.Instance.timeSinceRestStart = 0;
            StartCoroutine(AnimatePowerSwingShit());
            ArmController.Instance.PlayAnimation("BaseballBat_PowerSwing");
            PlayerControl.Instance.pNetUtils.SendBodyAnimTrigger("Axe_Swing");
            PlayerCamera.Instance.PlayAnimation("Camera_BaseballBatPowerSwing_Jolt");
            yield return new WaitForSeconds(0.2f);

            swingAudioSource.clip = swingClips[Random.Range(0, swingClips.Length)];
            swingAudioSource.volume = 0.06f * SettingsManager.Instance.effectsVolume / 100;
            swingAudioSource.pitch = Random.Range(0.65f, 0.7f);
            swingAudioSource.Play();

            yield return new WaitForSeconds(0.1f);

            RaycastHit hit;
            if (Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.forward, out hit, hitRange, detectionMask))
            {
                if(hit.transform.gameObject.layer == LayerMask.NameToLayer("Robot")) 
                {
                    BotEntity hitBot = hit.transform.gameObject.GetComponentInParent<BotEntity>();
                    if(hitBot != null)
                    {
                        if(hitBot is Robot && (hitBot as Robot).pTargetPlayer == null) 
                        {
                            (hitBot as Robot).SetTargetPlayer(PlayerControl.Instance.pNetworkedPlayer.photonView.ViewID);
                        }

                        if(hitBot is Robot)
                        {
                            if((hitBot as Robot).currentBehaviour != Robot.Behaviour.Attacking)
                            {
                                hitBot.ChangeAggression(95, true);
                            }
                            else
                            {
                                hitBot.ChangeAggression(95, false);
                            }
                        }
                        else
                        {
                            hitBot.ChangeAggression(95, true);
                        }

                        // Only the damage routine differs from Swing; bot targeting and aggression
                        // are handled the same way.
                        ApplyBotDamage_PowerSwing(hitBot, hit);
                        HitSomething();
                    }
                }
                else if(hit.transform.gameObject.GetComponentInParent<EMPBomb>())
                {
                    AudioManager.Instance.PlayEffectSound(this.transform.position, impactClips[Random.Range(0, impactClips.Length)].name, 0.03f, Random.Range(0.7f, 1f), 1, 50, RpcTarget.All);
                    EffectsManager.Instance.CreateSparks(hit.point, hit.normal);
                    hit.transform.gameObject.GetComponentInParent<EMPBomb>().Detonate(true);
                    HitSomething();
                }
                else if(hit.collider.gameObject.GetComponentInParent<NetworkedPlayer>() && GameManager.Instance.pvp && !hit.collider.gameObject.GetComponentInParent<NetworkedPlayer>().photonView.IsMine)
                {
                    ApplyPlayerDamage_PowerSwing(hit.collider.gameObject.GetComponentInParent<NetworkedPlayer>());
                    HitSomething();
                }
            }
            yield return new WaitForSeconds(0.4f);

            isHitting = false;
        }

        /// <summary>
        /// The knockback impulse along the camera forward and the torque about the player's up axis
        /// scale with the player damage multiplier along with the damage. At a multiplier of 1 that
        /// gives 12.5 damage, an impulse of 80 and a torque of 600.
        /// </summary>
        protected virtual void ApplyBotDamage(BotEntity bot, RaycastHit hit)
        {
            bot.Damage(damage * GameManager.Instance.playerDamage_Multiplier, PlayerControl.Instance.pNetworkedPlayer);
            bot.ApplyForce(PlayerCamera.Instance.transform.forward * 80 * GameManager.Instance.playerDamage_Multiplier, ForceMode.Impulse);
            bot.ApplyTorque(PlayerMovement.Instance.transform.up * 600 * GameManager.Instance.playerDamage_Multiplier);
            AudioManager.Instance.PlayEffectSound(transform.position, impactClips[Random.Range(0, impactClips.Length)].name, 0.04f, Random.Range(0.7f, 1f), 1, 50, RpcTarget.All);
            EffectsManager.Instance.CreateSparks(hit.point, hit.normal);
        }

        /// <summary>
        /// Damage gets the extra powerAttackMultiplier, but knockback uses fixed factors that
        /// ignore it: an impulse of 50 × 2 = 100 and a torque of 1000 × 2 = 2000 per unit of the
        /// damage multiplier.
        /// </summary>
        protected virtual void ApplyBotDamage_PowerSwing(BotEntity bot, RaycastHit hit)
        {
            bot.Damage(damage * GameManager.Instance.playerDamage_Multiplier * powerAttackMultiplier, PlayerControl.Instance.pNetworkedPlayer);
            bot.ApplyForce(PlayerCamera.Instance.transform.forward * 50 * GameManager.Instance.playerDamage_Multiplier * 2, ForceMode.Impulse);
            bot.ApplyTorque(PlayerMovement.Instance.transform.up * 1000 * GameManager.Instance.playerDamage_Multiplier * 2);
            AudioManager.Instance.PlayEffectSound(transform.position, impactClips[Random.Range(0, impactClips.Length)].name, 0.05f, Random.Range(0.5f, 0.8f), 1, 50, RpcTarget.All);
            EffectsManager.Instance.CreateSparks(hit.point, hit.normal);
        }

        /// <summary>
        /// Uses pvpDamageMultiplier, not the bot multiplier; with damage 12.5 and a multiplier of
        /// 0.5, health changes by -6.25.
        /// </summary>
        protected virtual void ApplyPlayerDamage(NetworkedPlayer plr)
        {
            plr.ChangeHealth(-damage * GameManager.Instance.pvpDamageMultiplier);
            plr.FlashDamageOverlay();
            plr.FlinchCamera();
            AudioManager.Instance.PlayEffectSound(transform.position, impactClips[Random.Range(0, impactClips.Length)].name, 0.03f, Random.Range(0.7f, 1f), 1, 50, RpcTarget.All);
        }

        /// <summary>
        /// Differs from ApplyPlayerDamage only in multiplying damage by powerAttackMultiplier;
        /// feedback and sound are the same.
        /// </summary>
        protected virtual void ApplyPlayerDamage_PowerSwing(NetworkedPlayer plr)
        {
            plr.ChangeHealth(-damage * GameManager.Instance.pvpDamageMultiplier * powerAttackMultiplier);
            plr.FlashDamageOverlay();
            plr.FlinchCamera();
            AudioManager.Instance.PlayEffectSound(transform.position, impactClips[Random.Range(0, impactClips.Length)].name, 0.03f, Random.Range(0.7f, 1f), 1, 50, RpcTarget.All);
        }

        /// <summary>
        /// Empty hook called once after each successful hit of either swing type, for subclasses to
        /// extend.
        /// </summary>
        protected virtual void HitSomething()
        {

        }
    }
}
