/*
 * Models a networked battery that charges from the power network and discharges back into it,
 * holding up to capacity. Each frame Update sets the power object's consuming and producing flags
 * from the current charge, publishes a signed charge rate and drives the status text, particles
 * and sounds. Once per in-game minute the master client adds a sixtieth of the supplied
 * consumption and subtracts a sixtieth of the used production, reading both as hourly rates. It
 * rounds the charge to one decimal, clamps it to 0 through capacity and replicates it. MinPass is
 * hooked to the time manager in Start and unhooked in DestroyObject.
 */
using System;
using UnityEngine;
using Photon.Pun;
using TMPro;
using Game.Utilities;
using Game.Player;
using Game.EntityFramework;
using Game.Networking;
using Game.TimeManagement;
using Game.Manufacturing;
using Game.Settings;
using Game.Audio;
using Game.Power;
using Game.Programming;

namespace Game.ObjectScripts
{
    [System.Serializable]
    public class PowerBank : PlaceableObject
    {
        [Header("References")]
        [SerializeField] protected ParticleSystem electricityParticles;
        [SerializeField] protected TextMeshProUGUI currentChargeText;
        [SerializeField] protected TextMeshProUGUI statusText;
        [SerializeField] protected PowerObject powerObj;
        [SerializeField] protected MachineSound humSound;
        [SerializeField] protected AudioSource zapSound;
        /// <summary>
        /// capacity is the upper bound of currentCharge, and it is also shown as the capacity
        /// attribute.
        /// </summary>
        [Header("Settings")]
        [SerializeField] protected float capacity = 3000; //W/hr, stores power
        //variables
        protected MVariable_Number currentCharge;
        /// <summary>
        /// Positive while charging, negative while discharging and zero when idle.
        /// </summary>
        protected MVariable_Number currentChargeRate;
        //events
        protected PowerChange onFullyCharged;
        protected PowerChange onChargeDepleted;

        protected override void Start ()
        {
            base.Start ();

            if (loadedAsCreation) {
                // A fresh creation starts empty.
                currentCharge.SetValue (0d, false);
            }

            // The power object stays active for the bank's whole life, and only its consuming and
            // producing flags change.
            powerObj.SetIsActive (true, false);
            Singleton<TimeManager>.Instance.onNewMin += MinPass;
        }
        [PunRPC]
        public override void DestroyObject (bool replicate = true)
        {
            base.DestroyObject (replicate);
            Singleton<TimeManager>.Instance.onNewMin -= MinPass;
        }
        protected override void SetupFunctionality ()
        {
            base.SetupFunctionality ();

            //setup vars
            currentCharge = new MVariable_Number ();
            currentCharge.SetupVariable ("Current charge", "The current charge held by the power bank.", this, 0d, false, true);
            currentChargeRate = new MVariable_Number ();
            currentChargeRate.SetupVariable ("Current charge/discharge rate", "The current rate of charge/discharge. Negative if discharge.", this, 0d, false, true);

            //setup events
            onFullyCharged = new PowerChange ();
            onFullyCharged.SetupEvent ("On fully charged", "This will execute when the power bank reaches maximum charge.", this);
            onChargeDepleted = new PowerChange ();
            onChargeDepleted.SetupEvent ("On charge depleted", "This will execute when the power bank depletes it's charge.", this);
        }
        protected override void SetupAttributes ()
        {
            base.SetupAttributes ();

            objectAttributes.Add (new ObjectAttribute (Singleton<ObjectManager>.Instance.attributeIcon_Power, "Capacity: " + capacity.ToString () + "<sprite=\"PowerIcon_Text\" index=0>", new Color32 (255, 165, 0, 255), default));
        }
        protected override void Update ()
        {
            base.Update ();

            //power control
            if (currentCharge.GetValue () < capacity) {
                // The bank draws power until full. The flag is set only when pConsumption shows a
                // change is needed.
                if (powerObj.pConsumption == 0f) {
                    powerObj.SetIsConsuming (true, false);
                }
            }
            else {
                if (powerObj.pConsumption > 0f) {
                    powerObj.SetIsConsuming (false, false);
                }
            }

            // The bank offers power whenever any charge remains.
            if (currentCharge.GetValue () > 0d) {
                powerObj.SetIsProducing (true, false);
            }
            else {
                powerObj.SetIsProducing (false, false);
            }

            //display current charge/discharge rate
            if (powerObj.pProvidedConsumption > 0f) {
                // Charging takes precedence when power flows both ways in the same frame.
                currentChargeRate.SetValue (powerObj.pProvidedConsumption, false);
            }
            else if (powerObj.pUtilizedProduction > 0f) {
                currentChargeRate.SetValue (-powerObj.pUtilizedProduction, false);
            }
            else {
                currentChargeRate.SetValue (0d, false);
            }

            UpdateFX ();
        }
        protected virtual void MinPass ()
        {
            if (PhotonNetwork.IsMasterClient) {
                if (currentCharge.GetValue () < capacity && powerObj.consumptionMet) {
                    // Supplied power of 120 per hour adds 2 per minute. From 2999.5 that gives
                    // 3001.5, which is clamped to 3000.
                    double newVal = currentCharge.GetValue () + powerObj.pProvidedConsumption / 60d;
                    newVal = Math.Round (newVal, 1);
                    if (newVal > capacity) { newVal = capacity; }
                    if (newVal < 0d) { newVal = 0d; }

                    // Fires only on the minute that first reaches capacity.
                    if (newVal == capacity && currentCharge.GetValue () < capacity) {
                        onFullyCharged.InvokeEvent (true);
                    }

                    currentCharge.SetValue (newVal, true);
                }

                // Discharge runs after charging on the already updated value. Using 90 per hour
                // removes 1.5, so a charge of 1.0 becomes 0 and onChargeDepleted fires once.
                if (currentCharge.GetValue () > 0d && powerObj.pUtilizedProduction > 0f) {
                    double newVal = currentCharge.GetValue () - (powerObj.pUtilizedProduction / 60d);
                    newVal = Math.Round (newVal, 1);
                    if (newVal > capacity) { newVal = capacity; }
                    if (newVal < 0d) { newVal = 0d; }

                    if (newVal <= 0d && currentCharge.GetValue () > 0d) {
                        onChargeDepleted.InvokeEvent (true);
                    }

                    currentCharge.SetValue (newVal, true);
                }

                // A final clamp keeps any stored negative value at zero.
                if (currentCharge.GetValue () < 0d) {
                    currentCharge.SetValue (0d, false);
                }
            }
        }
        protected virtual void UpdateFX ()
        {
            // The charge display drops the decimal, so 2999.9 shows as 2999.
            currentChargeText.text = ((int)currentCharge.GetValue ()).ToString () + "<sprite=\"PowerIcon_text\" index=0>";

            if (powerObj.pProvidedConsumption > 0f) {
                statusText.text = "Charging (" + powerObj.pProvidedConsumption + "<sprite=\"PowerIcon_text\" index=0>/ hour)";
                statusText.color = new Color32 (255, 255, 255, 255);
            }
            else if (powerObj.pUtilizedProduction > 0f) {
                statusText.text = "Discharging (" + powerObj.pUtilizedProduction + "<sprite=\"PowerIcon_text\" index=0>/ hour)";
                statusText.color = new Color32 (255, 255, 255, 255);
            }
            else {
                statusText.text = "Inactive";
                statusText.color = new Color32 (120, 120, 120, 255);
            }

            //fx
            if (powerObj.pProvidedConsumption > 0 || powerObj.pUtilizedProduction > 0) {
                // Play is called only when stopped, so the effect is not restarted every frame
                // while power flows.
                if (!electricityParticles.isPlaying) {
                    electricityParticles.Play ();
                }
                humSound.Startup ();

                // The zap loop plays at 0.02 scaled by the effects volume percentage.
                zapSound.volume = 0.02f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
                if (!zapSound.isPlaying) {
                    zapSound.Play ();
                }
            }
            else {
                electricityParticles.Stop ();
                humSound.Shutdown ();
                zapSound.Stop ();
            }
        }

        /// <summary>
        /// Adds nothing to MEvent, and serves as the type of the fully charged and depleted events.
        /// </summary>
        public class PowerChange : MEvent
        {
            public PowerChange ()
            {
            }
        }
    }
}
