/*
 * Makes the baseball bat into an electric weapon whose charge changes its damage and effects, and
 * which is recharged by using up a battery from the inventory. Start reads the stored durability
 * into charge. Each hit drains charge in HitSomething and writes it back to pDurability. The four
 * damage overrides pick chargedDamage or the base damage depending on whether charge is above
 * zero. Update reads the reload key, drives the particle and zap-loop feedback, and writes HUD
 * prompts. Reload is a timed coroutine that uses the reloading and preventAttacks flags to block
 * attacks and further reloads until it finishes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Photon.Pun;
using Photon.Realtime;
using Game.Settings;
using Game.Utilities;
using Game.InventoryFramework;
using Game.Networking;
using Game.Player;
using Game.BotFramework;
using Game.Audio;
using Game.Effects;
using Game.Building;
using Game.AnimationFramework;
using Game.UI;
using Game.EntityFramework;

namespace Game.Equipping
{

    public class ElectricBaseballBat : BaseballBat {

        [Header("Electric baseball bat settings")]
        [SerializeField] protected float chargedDamage = 25;
        /// <summary>
        /// Amount removed from charge on each HitSomething call; with the default of 1, a full
        /// charge of 100 lasts 100 hits.
        /// </summary>
        [SerializeField] protected float chargeDrainPerHit = 1;
        /// <summary>
        /// Charge on a 0–100 scale; the reload key is accepted below 100, a reload sets it back to
        /// 100, and UpdateChargeDisplay divides it by 100 for the slider.
        /// </summary>
        protected float charge = 100;

        [Header("Electric baseball bat references")]
        [SerializeField] protected ParticleSystem particles;
        [SerializeField] protected Slider powerSlider;
        [SerializeField] protected Image powerSliderFill;
        [SerializeField] protected Animation anim;
        [SerializeField] protected GameObject animBatteryPrefab;
        [SerializeField] protected AudioSource reload1Audio;
        [SerializeField] protected AudioSource reload2Audio;
        [SerializeField] protected AudioSource zapLoopAudio;
        [SerializeField] protected AudioClip[] zapSounds;
        /// <summary>
        /// True from the start of Reload until it ends or aborts; it stops Update from starting a
        /// second reload coroutine.
        /// </summary>
        protected bool reloading = false;

        /// <summary>
        /// Battery model created and removed by arm animation events; Unequip also destroys it so
        /// it does not stay on the wrist after a reload is cut short.
        /// </summary>
        protected GameObject tempAnimBattery;



        protected override void Start() {
            base.Start();

            transform.localEulerAngles = new Vector3(1.245f, 120.318f, -173);

            // Charge and durability are the same number, so a bat that was saved or dropped
            // part-drained comes back with that charge.
            charge = durability;
            UpdateChargeDisplay();
        }
        public override void Equip() {
            base.Equip();

            // Subscribes to arm animation events only while equipped; Unequip removes the same
            // handler, so each Equip needs a matching Unequip or CheckEvent would run once per
            // extra subscription.
            Singleton<Game.AnimationFramework.ArmController>.Instance.onArmAnimEvent += CheckEvent;
        }
        public override void Unequip() {
            // Removes any battery model still on the wrist before base.Unequip runs, for example
            // when the bat is put away halfway through the reload animation.
            if (tempAnimBattery != null) {
                Destroy(tempAnimBattery);
                tempAnimBattery = null;
            }

            Singleton<Game.AnimationFramework.ArmController>.Instance.onArmAnimEvent -= CheckEvent;

            base.Unequip();
        }
        /// <summary>
        /// Handles named events from the reload arm animation: "CreateBattery" spawns the battery
        /// prefab under the left wrist container and "DestroyBattery" removes it, so the battery is
        /// visible only for the part of the clip between those events.
        /// </summary>
        protected void CheckEvent(string eventName) {
            if (eventName == "CreateBattery") {
                tempAnimBattery = Instantiate(animBatteryPrefab, Singleton<Game.AnimationFramework.ArmController>.Instance.pleftWristContainer);
            }
            else if (eventName == "DestroyBattery") {
                if (tempAnimBattery != null) {
                    Destroy(tempAnimBattery);
                    tempAnimBattery = null;
                }
            }
        }

        protected override void Update() {
            base.Update();

            //Reload
            if (charge < 100) {
                // First reload path: the player may top up at any charge below 100, provided the
                // key is held, no pause, inventory, chat, research or object-inventory screen is
                // active, and at least one battery is in the inventory.
                if (reloading == false) {
                    if (Input.GetKey(Singleton<SettingsManager>.Instance.pKey_Reload)) {
                        if (Singleton<PauseMenu>.Instance.pIsPaused == false && Singleton<Inventory>.Instance.isOpen == false && Singleton<ChatSystem>.Instance.pIsTyping == false && Singleton<ResearchInterface>.Instance.isOpen == false && Singleton<ObjectInventoryDisplay>.Instance.isOpen == false) {
                            if (Singleton<Inventory>.Instance.GetAmountOfObject("Components/Battery/Battery") > 0) {
                                // StartCoroutine runs Reload up to its first yield straight away,
                                // so reloading is already true when the empty-charge branch
                                // further down checks it in the same frame.
                                StartCoroutine(Reload());
                            }
                        }
                    }
                }
            }

            //Charge Visuals
            if (charge > 0) {

                //Start particles
                if (particles.isPlaying == false) {
                    particles.Play();
                }

                //Charge sound
                zapLoopAudio.volume = 0.015f *Singleton<SettingsManager>.Instance.effectsVolume/100;
                // Volume is recomputed every frame from effectsVolume, for example 0.015 × 60 /
                // 100 = 0.009, so changing the setting takes effect while the loop plays; Play is
                // only called when it is not already playing.
                if(zapLoopAudio.isPlaying == false) {
                    zapLoopAudio.Play();
                }
            }
            else {

                //Start particles
                if (particles.isPlaying == true) {
                    // With no charge, both the sparks and the hum stop, which tells the player the
                    // bat is running as a plain bat.
                    particles.Stop();
                }

                //Charge sound
                if (zapLoopAudio.isPlaying == true) {
                    zapLoopAudio.Stop();
                }
            }


            //Display
            if(charge <= 0 && reloading == true) {
                string reloadingStr = "Reloading...";
                // The HUD action text is only written when it is hidden or already shows this
                // exact string, so a message set by another system is not overwritten.
                if (Singleton<HUDSystem>.Instance.pActionText.enabled == false || Singleton<HUDSystem>.Instance.pActionText.text == reloadingStr) {
                    Singleton<HUDSystem>.Instance.pActionText.text = reloadingStr;
                    Singleton<HUDSystem>.Instance.pActionText.enabled = true;
                }
            }
            else if(charge <= 0) {
                // Empty charge with a battery available: show the reload prompt built from the
                // current key binding and accept the key. Without a battery, the "No power"
                // message is shown instead.
                if(Singleton<Inventory>.Instance.GetAmountOfObject("Components/Battery/Battery") > 0) {
                    if (Singleton<Inventory>.Instance.isOpen == false) {
                        //Reload
                        string pressReloadStr = "Press '" + Singleton<SettingsManager>.Instance.pKey_Reload.ToString() + "' to reload";
                        if (Singleton<HUDSystem>.Instance.pActionText.enabled == false || Singleton<HUDSystem>.Instance.pActionText.text == pressReloadStr) {
                            Singleton<HUDSystem>.Instance.pActionText.text = pressReloadStr;
                            Singleton<HUDSystem>.Instance.pActionText.enabled = true;
                        }
                    }

                    //Reload input
                    if (reloading == false ) { 
                        // This path repeats the first reload check for the empty case without
                        // checking the battery count again, because the enclosing branch has
                        // already confirmed there is one.
                        if (Input.GetKey(Singleton<SettingsManager>.Instance.pKey_Reload)) {
                            if (Singleton<PauseMenu>.Instance.pIsPaused == false && Singleton<Inventory>.Instance.isOpen == false && Singleton<ChatSystem>.Instance.pIsTyping == false && Singleton<ResearchInterface>.Instance.isOpen == false && Singleton<ObjectInventoryDisplay>.Instance.isOpen == false) {
                                StartCoroutine(Reload());
                            }
                        }
                    }
                }
                else {
                    //No power display
                    if (Singleton<Inventory>.Instance.isOpen == false) {
                        string noPowerStr = "No power - battery required";
                        if (Singleton<HUDSystem>.Instance.pActionText.enabled == false || Singleton<HUDSystem>.Instance.pActionText.text == noPowerStr) {
                            Singleton<HUDSystem>.Instance.pActionText.text = noPowerStr;
                            Singleton<HUDSystem>.Instance.pActionText.enabled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A normal swing on a bot: damage depends on charge, then an impulse along the camera's
        /// forward axis (50 × multiplier) and a torque about the player's up axis (600 ×
        /// multiplier). With multiplier 1.5 and charge left, the bot takes 25 × 1.5 = 37.5.
        /// </summary>
        protected override void ApplyBotDamage(BotEntity bot, RaycastHit hit) {
            //Damage
            if (charge > 0) {
                bot.Damage(chargedDamage * Singleton<GameManager>.Instance.playerDamage_Multiplier, Singleton<PlayerControl>.Instance.pNetworkedPlayer);
            }
            else {
                bot.Damage(damage * Singleton<GameManager>.Instance.playerDamage_Multiplier, Singleton<PlayerControl>.Instance.pNetworkedPlayer);
            }

            //Force
            bot.ApplyForce(Singleton<PlayerCamera>.Instance.transform.forward * 50 * Singleton<GameManager>.Instance.playerDamage_Multiplier, ForceMode.Impulse);

            //Torque
            bot.ApplyTorque(Singleton<PlayerMovement>.Instance.transform.up * 600 * Singleton<GameManager>.Instance.playerDamage_Multiplier);

            //Sparks
            Singleton<AudioManager>.Instance.PlayEffectSound(this.transform.position, impactClips[Random.Range(0, impactClips.Length)].name, 0.03f, Random.Range(0.7f, 1.0f), 1.0f, 50.0f, RpcTarget.All);
            // The impact sound and sparks play whether or not there is charge; only the zap effect
            // below depends on charge.
            Singleton<EffectsManager>.Instance.CreateSparks(hit.point, hit.normal, 0.6f);

            //Zap
            if(charge > 0) {
                // The zap effect is attached to the bot's network view and the zap sound is played
                // to all clients at the hit point, so every player sees the shock.
                Singleton<EffectsManager>.Instance.CreateZapEffect(bot.pView);
                Singleton<AudioManager>.Instance.PlayEffectSound(hit.point, zapSounds[Random.Range(0, zapSounds.Length)].name, 0.08f, Random.Range(0.8f, 1.2f), 1f, 50f, RpcTarget.All);
            }
        }
        /// <summary>
        /// Power swing on a bot: same choice of damage, scaled also by powerAttackMultiplier, with
        /// a stronger push of 80 × multiplier × 2 and a torque of 1000 × multiplier × 2.
        /// </summary>
        protected override void ApplyBotDamage_PowerSwing(BotEntity bot, RaycastHit hit) {
            //Damage
            if (charge > 0) {
                bot.Damage(chargedDamage * Singleton<GameManager>.Instance.playerDamage_Multiplier * powerAttackMultiplier, Singleton<PlayerControl>.Instance.pNetworkedPlayer);
            }
            else {
                bot.Damage(damage * Singleton<GameManager>.Instance.playerDamage_Multiplier * powerAttackMultiplier, Singleton<PlayerControl>.Instance.pNetworkedPlayer);
            }

            //Force
            bot.ApplyForce(Singleton<PlayerCamera>.Instance.transform.forward * 80 * Singleton<GameManager>.Instance.playerDamage_Multiplier * 2, ForceMode.Impulse);

            //Torque
            bot.ApplyTorque(Singleton<PlayerMovement>.Instance.transform.up * 1000 * Singleton<GameManager>.Instance.playerDamage_Multiplier * 2);

            //Sparks
            Singleton<AudioManager>.Instance.PlayEffectSound(this.transform.position, impactClips[Random.Range(0, impactClips.Length)].name, 0.03f, Random.Range(0.7f, 1.0f), 1.0f, 50.0f, RpcTarget.All);
            // As with the normal swing, sparks always appear and the zap is added only while
            // charged.
            Singleton<EffectsManager>.Instance.CreateSparks(hit.point, hit.normal, 0.6f);

            //Zap
            if (charge > 0) {
                Singleton<EffectsManager>.Instance.CreateZapEffect(bot.pView);
                Singleton<AudioManager>.Instance.PlayEffectSound(hit.point, zapSounds[Random.Range(0, zapSounds.Length)].name, 0.08f, Random.Range(0.8f, 1.2f), 1f, 50f, RpcTarget.All);
            }
        }

        /// <summary>
        /// Player-versus-player hit: health is lowered by the charged or plain damage times
        /// pvpDamageMultiplier. No force is applied; the victim instead gets a damage flash and a
        /// camera flinch.
        /// </summary>
        protected override void ApplyPlayerDamage(NetworkedPlayer plr) {
            //Damage
            if (charge > 0) {
                // The sign is flipped because ChangeHealth takes a change of health, so 25 × 0.5
                // removes 12.5 health.
                plr.ChangeHealth(-chargedDamage * Singleton<GameManager>.Instance.pvpDamageMultiplier);
            }
            else {
                plr.ChangeHealth(-damage * Singleton<GameManager>.Instance.pvpDamageMultiplier);
            }

            //Damage flash
            plr.FlashDamageOverlay();

            //Flinch
            plr.FlinchCamera();

            //Sparks
            Singleton<AudioManager>.Instance.PlayEffectSound(this.transform.position, impactClips[Random.Range(0, impactClips.Length)].name, 0.03f, Random.Range(0.7f, 1.0f), 1.0f, 50.0f, RpcTarget.All);

            //Zap
            if (charge > 0) {
                Singleton<EffectsManager>.Instance.CreateZapEffect(plr.photonView);
                Singleton<AudioManager>.Instance.PlayEffectSound(plr.transform.position, zapSounds[Random.Range(0, zapSounds.Length)].name, 0.08f, Random.Range(0.8f, 1.2f), 1f, 50f, RpcTarget.All);
            }
        }
        /// <summary>
        /// Same as ApplyPlayerDamage, with powerAttackMultiplier added to the health loss.
        /// </summary>
        protected override void ApplyPlayerDamage_PowerSwing(NetworkedPlayer plr) {
            //Damage
            if (charge > 0) {
                plr.ChangeHealth(-chargedDamage * Singleton<GameManager>.Instance.pvpDamageMultiplier * powerAttackMultiplier);
            }
            else {
                plr.ChangeHealth(-damage * Singleton<GameManager>.Instance.pvpDamageMultiplier * powerAttackMultiplier);
            }

            //Damage flash
            plr.FlashDamageOverlay();

            //Flinch
            plr.FlinchCamera();

            //Sparks
            Singleton<AudioManager>.Instance.PlayEffectSound(this.transform.position, impactClips[Random.Range(0, impactClips.Length)].name, 0.03f, Random.Range(0.7f, 1.0f), 1.0f, 50.0f, RpcTarget.All);

            //Zap
            if (charge > 0) {
                Singleton<EffectsManager>.Instance.CreateZapEffect(plr.photonView);
                Singleton<AudioManager>.Instance.PlayEffectSound(plr.transform.position, zapSounds[Random.Range(0, zapSounds.Length)].name, 0.08f, Random.Range(0.8f, 1.2f), 1f, 50f, RpcTarget.All);
            }
        }

        /// <summary>
        /// Charge drain and the display update happen after the base hit handling. Because charge
        /// is not clamped, a drain larger than what is left can take it below zero, which still
        /// counts as empty everywhere.
        /// </summary>
        protected override void HitSomething() {
            base.HitSomething();

            // Both the damage choice and the effects read charge at the moment of the hit, so the
            // hit that uses up the last charge still does charged damage.
            charge -= chargeDrainPerHit;
            pDurability = charge;
            UpdateChargeDisplay();
        }
        /// <summary>
        /// Converts charge into the slider fraction and a red-to-yellow-to-green fill colour; for
        /// example 75 gives a colour halfway between yellow and green, and 25 gives one halfway
        /// between red and yellow.
        /// </summary>
        protected void UpdateChargeDisplay() {
            powerSlider.value = charge / 100;

            if (charge >= 50) {
                // Each half of the 0–100 range is mapped onto 0–1 for Lerp, which clamps that
                // value, so charge values outside the range stay at the end colours.
                powerSliderFill.color = Color.Lerp(Color.yellow, Color.green, (charge - 50) / 50);
            }
            else {
                powerSliderFill.color = Color.Lerp(Color.red, Color.yellow, charge / 50);
            }
        }

        /// <summary>
        /// A full reload takes 0.5 s + 0.9 s + 0.75 s = 2.15 s. The battery is taken only after 1.4
        /// s, and the count is checked again at that point because the inventory may have changed
        /// since the key was pressed.
        /// </summary>
        protected IEnumerator Reload() {

            reloading = true;
            // Attacks are blocked for as long as the reload runs, so a swing cannot start in the
            // middle of the animation.
            preventAttacks = true;

            //Attack Animation
            Singleton<ArmController>.Instance.PlayAnimation("BaseballBat_Reload", 1f, 0, true);

            //Weapon Animation
            anim.Play("ElectricBaseballBat_BatteryFall");

            //Wait
            yield return new WaitForSeconds(0.5f);

            //Reload sound 1
            reload1Audio.volume = 0.2f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
            reload1Audio.Play();

            //Wait
            yield return new WaitForSeconds(0.9f);

            //Proceed with reload
            if (Singleton<Inventory>.Instance.GetAmountOfObject("Components/Battery/Battery") > 0) {

                // Exactly one battery is consumed and charge is set to a full 100 no matter how
                // much was left, so topping up at 90 costs a whole battery.
                Singleton<Inventory>.Instance.RemoveAmountOfObject("Components/Battery/Battery", 1);
                // The new charge is also written to pDurability so the item's durability matches
                // the new charge.
                charge = 100;
                pDurability = charge;

                UpdateChargeDisplay();

                //Reload sound 2
                reload2Audio.volume = 0.08f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
                reload2Audio.Play();
            }
            else {
                //Reset
                reloading = false;
                preventAttacks = false;

                //Reset animation
                Singleton<ArmController>.Instance.pAnimations["BaseballBat_Reload"].normalizedTime = 0.99f;

                // Abort path: the flags are cleared and the arm clip is jumped near its end, so
                // the player can attack again straight away without the final 0.75 s wait.
                yield break;
            }

            //Wait
            yield return new WaitForSeconds(0.75f);

            // Clearing the flags only after the last wait keeps attacks and new reloads blocked
            // until the reload animation has had time to finish.
            reloading = false;
            preventAttacks = false;
        }

    }

}
