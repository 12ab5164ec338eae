/*
 * Flamethrower that burns petrol from a fuel tank while both its "Is on?" and "Has fuel?"
 * variables are true. Update drains the tank, keeps the start and loop sounds running and toggles
 * the flame object and particles through UpdateFlames. The fuel flag is set only on the master
 * client, through FuelRestored and FuelDepleted. TriggerStay shows a damage overlay and burning
 * sound on the client whose player is inside the flames. On the master client it damages players
 * and bots scaled by frame time, at most once per frame each, using lists that LateUpdate clears.
 * A UI attribute shows the petrol rate.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Game.EntityFramework;
using Game.Programming;
using Game.Utilities;
using Game.Player;
using Game.BotFramework;
using Game.Settings;
using Game.UI;
using Game.Manufacturing;
using UnityEngine;
using Game.Networking;

namespace Game.ObjectScripts
{
    public class Flamethrower : PlaceableObject
    {
        // Objects and components
        [Header("Flamethrower settings")]
        [SerializeField] protected float petrolPerSecond = 0.5f;
        /// <summary>
        /// Base damage per second before the game manager's multipliers are applied.
        /// </summary>
        [SerializeField] protected float damagePerSecond = 40f;
        
        [Header("Flamethrower")]
        [SerializeField] protected GameObject flamesObject;
        [SerializeField] protected ParticleSystem flameParticles;
        [SerializeField] protected AudioSource startAudio;
        [SerializeField] protected AudioSource loopAudio;
        [SerializeField] protected NewFuelTank fuelTank;

        private MVariable_Conditional isOn;
        private MVariable_Conditional hasFuel;

        // Other variables
        protected Coroutine startup;
        
        /// <summary>
        /// Entities already damaged in the current frame; cleared in LateUpdate.
        /// </summary>
        protected List<BotEntity> robotsDamagedThisFrame = new List<BotEntity>();
        protected List<NetworkedPlayer> playersDamagedThisFrame = new List<NetworkedPlayer>();

        /// <summary>
        /// Set on the master client while the flamethrower is off and a player is in this frame's
        /// damaged list. TriggerEnter returns early while it is set.
        /// </summary>
        private bool STOPFUCKINGPLAYINGPARTICLESCUNT = false;

        //--- Setup Functions Start ---
        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();
            
            isOn = new MVariable_Conditional();
            isOn.SetupVariable("Is on?", "Is the flamethrower currently switched on? Does NOT imply it has fuel.", 
                this, false, true, false);     

            hasFuel = new MVariable_Conditional();
            hasFuel.SetupVariable("Has fuel?", "Does the generator have fuel?", this, false, false, true);
        }

        protected override void SetupAttributes()
        {
            base.SetupAttributes();
            objectAttributes.Add(new ObjectAttribute(Singleton<ObjectManager>.Instance.attributeIcon_Power, "Petrol usage: " + petrolPerSecond + "L/second", new Color32(44, 50, 58, 255), new Color32(225, 225, 230, 255)));
        }
        //--- Setup Functions End ---

        //--- Physics Start ---
        protected override void Update()
        {
            base.Update();
            if (isOn.GetValue() && hasFuel.GetValue())
            {
                // Drain is per frame; at 0.5 L/s and 60 fps, this removes about 0.0083 L each
                // frame.
                fuelTank.ChangeAmount(-petrolPerSecond * Time.deltaTime);
                // StartUp is launched only when neither sound is playing, so it does not restart
                // while the start sound is still playing.
                if(!loopAudio.isPlaying && !startAudio.isPlaying)
                {
                    startup = StartCoroutine(StartUp());
                }
                // Refreshed every frame so changes to the effects volume apply while the
                // flamethrower runs.
                loopAudio.volume = 0.2f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
                STOPFUCKINGPLAYINGPARTICLESCUNT = false;
            }
            else
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    // The loop body ignores the player and only sets the flag, so the flag becomes
                    // true whenever the list is non-empty.
                    foreach (NetworkedPlayer np in playersDamagedThisFrame)
                    {
                        STOPFUCKINGPLAYINGPARTICLESCUNT = true;
                    }
                }
                loopAudio.Stop();
            }
            UpdateFlames();
        }
        protected virtual void LateUpdate()
        {
            robotsDamagedThisFrame.Clear();
            playersDamagedThisFrame.Clear();
        }
        //--- Physics End ---

        // Called when the flamethrower gets petrol
        public void FuelRestored()
        {
            // The null check skips calls that arrive before SetupFunctionality has created the
            // variable.
            if (hasFuel != null)
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    hasFuel.SetValue(true, true);
                }
            }
        }

        // Called when it runs out of petrol
        public void FuelDepleted()
        {
            if (hasFuel != null)
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    hasFuel.SetValue(false, true);
                }
            }
        }

        // Updates flame visibility
        protected void UpdateFlames()
        {
            // Returns until SetupFunctionality has created the variables.
            if (isOn == null) { return; }
            if (isOn.GetValue() && hasFuel.GetValue())
            {
                flamesObject.SetActive(true);
                flameParticles.Play();
            }
            else
            {
                flameParticles.Stop();
                flamesObject.SetActive(false);
            }
        }

        // Activates the flamethrower's sound - has a very slight delay to avoid.. spamming
        protected IEnumerator StartUp()
        {
            // Plays the start sound, then after 0.1 seconds the loop sound. Update keeps the loop
            // sound alive while the flamethrower stays on and fuelled.
            startAudio.volume = 0.15f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
            startAudio.Play();
            yield return new WaitForSeconds(0.1f);
            loopAudio.volume = 0.2f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
            loopAudio.Play();
            startup = null;
        }

        //--- Trigger Functions Start ---
        public virtual void TriggerEnter(Collider other)
        {
            if (!this.enabled || !isOn.GetValue() || !hasFuel.GetValue()) { return; }
            if (!PhotonNetwork.IsMasterClient) { return; }
            if (STOPFUCKINGPLAYINGPARTICLESCUNT) { Debug.Log("Fucking christ"); return; } 
        }
        public virtual void TriggerStay(Collider other)
        {
            if (!this.enabled || !isOn.GetValue()) { return; }
            if (!hasFuel.GetValue()) { return; }

            // Client-side feedback runs on every client that detects its own player inside the
            // flames, not only on the master.
            if (other.GetComponentInParent<PlayerHealth>())
            {
                Singleton<HUDSystem>.Instance.ShowDamageOverlay();
                Singleton<PlayerHealth>.Instance.PlayBurningSound();
            }

            if (PhotonNetwork.IsMasterClient)
            {
                // Each player or bot is damaged at most once a frame (LateUpdate clears the lists),
                // even if several of its colliders are inside the trigger.
                if (other.GetComponentInParent<NetworkedPlayer>() &&
                !playersDamagedThisFrame.Contains(other.GetComponentInParent<NetworkedPlayer>()))
                {
                    playersDamagedThisFrame.Add(other.GetComponentInParent<NetworkedPlayer>());
                    // Damage is scaled by frame time; at 40 per second, a 0.02 second frame and a
                    // multiplier of 1, the player loses 0.8 health.
                    other.GetComponentInParent<NetworkedPlayer>().ChangeHealth(-damagePerSecond * Time.deltaTime * Singleton<GameManager>.Instance.defenseDamageAgainstPlayer_Multiplier);
                }

                if (other.GetComponentInParent<BotEntity>())
                {
                    BotEntity bot = other.GetComponentInParent<BotEntity>();
                    if (!robotsDamagedThisFrame.Contains(bot))
                    {
                        robotsDamagedThisFrame.Add(bot);
                        // Bots use the robot multiplier instead of the player one. The aggression
                        // change is also scaled by frame time.
                        bot.Damage(damagePerSecond * Time.deltaTime * Singleton<GameManager>.Instance.defenseDamageAgainstRobots_Multiplier, null);
                        bot.ChangeAggression(100 * Time.deltaTime, true, 1);
                    }
                }
            }
        }
        public virtual void TriggerExit(Collider other)
        {
            if (!this.enabled || !isOn.GetValue()) { return; }
            if (!PhotonNetwork.IsMasterClient) { return; } 
        }
        //--- Trigger Functions End ---
    }
}
