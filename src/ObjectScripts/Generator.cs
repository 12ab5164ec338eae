/*
 * Runs a fuel-burning generator that produces power only while its 'Is on?' condition is true and
 * it has fuel, burning coal or petrol according to powerType. Update mirrors that state onto the
 * PowerObject every frame. A staggered per-minute time callback drains fuel on the master client,
 * and FuelRestored and FuelDepleted keep 'Has fuel?' in step. Switching on or refuelling starts a
 * shake loop and the startup sound, switching off or running dry plays the shutdown sound, and
 * UpdateVisuals keeps the smoke matching the running state.
 */
using System.Collections;
using System.Collections.Generic;
using Game.EntityFramework;
using Game.Manufacturing;
using Game.Power;
using Game.Programming;
using Game.Saving;
using Game.Settings;
using Game.TimeManagement;
using Game.Utilities;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace Game.ObjectScripts
{
    public class Generator : PlaceableObject
    {
        [Header("Generator References")]
        [SerializeField] protected NewFuelTank fuelTank;
        [SerializeField] protected CoalHopper_Independent coalHopper;
        [SerializeField] protected Transform innerRegion;
        [SerializeField] protected ParticleSystem smokeParticles;
        [SerializeField] protected AudioSource startupAudio;
        [SerializeField] protected AudioSource humAudio;
        [SerializeField] protected AudioSource shutdownAudio;
        [SerializeField] protected PowerObject powerObj;

        [Header("Generator Setttings")]
        [SerializeField] protected Material offButtonUnlit;
        [SerializeField] protected Material offButtonLit;
        [SerializeField] protected Material onButtonUnlit;
        [SerializeField] protected Material onButtonLit;
        /// <summary>
        /// Fuel used per in-game hour; MinPass burns a sixtieth of this amount each minute.
        /// </summary>
        [SerializeField] protected float powerPerHour = 0.8333f;
        [SerializeField] protected MachinePowerType powerType;

        private MVariable_Conditional isOn;
        private MVariable_Conditional hasFuel;

        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            isOn = new MVariable_Conditional();
            isOn.SetupVariable("Is on?", "Is the generator currently switched on? Does NOT imply it has fuel.", this, false, true, false);
            isOn.onValueChanged += IsOnChanged;

            hasFuel = new MVariable_Conditional();
            // hasFuel starts false and is set by FuelRestored and FuelDepleted.
            hasFuel.SetupVariable("Has fuel?", "Does the generator have fuel?", this, false, false, true);
        }

        protected override void SetupAttributes()
        {
            base.SetupAttributes();
            if (powerType == MachinePowerType.Coal)
            {
                // The coal label shows powerPerHour divided by 100, so the default 0.8333 reads as
                // 0.008333 / hour.
                objectAttributes.Add(new ObjectAttribute(
                        ObjectManager.Instance.attributeIcon_Power,
                        "Coal usage: " + (powerPerHour / 100).ToString() + " / hour",
                        new Color32(44, 50, 58, 255),
                        new Color32(225, 225, 230, 255)
                    )
                );
            }
            else if (powerType == MachinePowerType.Petrol)
            {
                objectAttributes.Add(new ObjectAttribute(
                        ObjectManager.Instance.attributeIcon_Power,
                        "Petrol usage: " + (powerPerHour).ToString() + "L / hour",
                        new Color32(44, 50, 58, 255),
                        new Color32(225, 225, 230, 255)
                    )
                );
            }
        }

        protected override void Start()
        {
            base.Start();

            UpdateVisuals();

            // Registers MinPass with the time manager; DestroyObject removes it again.
            TimeManager.Instance.AddStaggeredMinCallback(MinPass);
        }

        public override void ResetObjectForCreation()
        {
            base.ResetObjectForCreation();
        }

        protected override void Update()
        {
            base.Update();
            if (humAudio.isPlaying)
            {
                // The hum volume is reapplied every frame while it plays, so changes to the
                // effects volume apply without restarting the sound.
                humAudio.volume = .1f * SettingsManager.Instance.effectsVolume / 100;
            }

            // Power is active and producing only while the generator is switched on and fuelled.
            // Because this runs every frame, a change in either condition reaches the PowerObject
            // within a frame.
            powerObj.SetIsActive((isOn.pValue && hasFuel.pValue), false);
            powerObj.SetIsProducing((isOn.pValue && hasFuel.pValue), false);
        }

        protected void MinPass()
        {
            // Only the master client burns fuel, and only while the generator is on and fuelled:
            // at the default 0.8333 per hour that is about 0.0139 per minute.
            if (PhotonNetwork.IsMasterClient && isOn.GetValue() && hasFuel.GetValue())
            {
                if (powerType == MachinePowerType.Coal)
                {
                    coalHopper.DrainFuel(powerPerHour / 60, true);
                }
                else if (powerType == MachinePowerType.Petrol)
                {
                    fuelTank.ChangeAmount(-powerPerHour / 60, true);
                }
            }
        }
        
        [PunRPC]
        public override void DestroyObject(bool replicate = true)
        {
            // The callback is removed before base destruction, so TimeManager stops calling
            // MinPass on this object.
            TimeManager.Instance.RemoveStaggeredMinCallback(MinPass);

            base.DestroyObject(replicate);
        }

        public void IsOnChanged()
        {
            if (isOn.pValue)
            {
                // Effects start only when there is fuel; a generator switched on without fuel
                // stays silent until FuelRestored.
                if (hasFuel.GetValue())
                {
                    StartCoroutine(Shake());
                    StartCoroutine(Startup());
                }
            }
            else
            {
                // The shutdown sound plays only if the generator was actually running; without
                // fuel there was no hum to stop.
                if (hasFuel.GetValue())
                {
                    Shutdown();
                }
            }

            UpdateVisuals();
        }

        public void FuelRestored()
        {
            hasFuel.SetValue(true, false);

            // The generator restarts only if it is already switched on; refuelling one that is off
            // just updates hasFuel and the visuals.
            if (isOn != null && isOn.GetValue())
            {
                StartCoroutine(Shake());
                StartCoroutine(Startup());

                if (PhotonNetwork.IsMasterClient)
                {
                    // The master client also sets producing straight away with replication on,
                    // instead of waiting for the next Update.
                    powerObj.SetIsProducing(true, true);
                }
            }

            UpdateVisuals();
        }

        public void FuelDepleted()
        {
            hasFuel.SetValue(false, false);

            if (isOn.GetValue())
            {
                Shutdown();
            }

            UpdateVisuals();
        }

        protected void UpdateVisuals()
        {
            // Returns early until SetupFunctionality has created isOn.
            if (isOn == null)
            {
                return;
            }

            // Smoke plays only when the generator is on and fuelled. The isEmitting checks avoid
            // restarting, or stopping again, a particle system already in that state.
            if (isOn.GetValue())
            {
                if (hasFuel.GetValue())
                {
                    if (!smokeParticles.isEmitting)
                    {
                        smokeParticles.Play();
                    }
                }
                else
                {
                    if (smokeParticles.isEmitting)
                    {
                        // StopEmitting lets the existing smoke particles finish instead of
                        // clearing them.
                        smokeParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    }
                }
            }
            else
            {
                if (smokeParticles.isEmitting)
                {
                    smokeParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        [PunRPC]
        protected void Shake_Wrapper()
        {
            StartCoroutine(Shake());
        }

        protected IEnumerator Shake()
        {
            bool tick = false;

            // Loops for as long as the generator runs, rocking the inner region between +0.4° and
            // -0.4° about z, one swing every 0.035 s.
            while (isOn.GetValue() && hasFuel.GetValue())
            {
                // localEulerAngles reports -0.4 as 359.6, but Quaternion.Lerp still takes the
                // short path between the two angles.
                float startAngle = innerRegion.localEulerAngles.z;

                float endAngle = 0;
                if (tick)
                {
                    endAngle = .4f;
                }
                else
                {
                    endAngle = -.4f;
                }

                float time = .035f;
                for (float i = 0; i < time; i += Time.deltaTime)
                {
                    innerRegion.localRotation = Quaternion.Lerp(Quaternion.Euler(new Vector3(0, 0, startAngle)), Quaternion.Euler(new Vector3(0, 0, endAngle)), i / time);
                    yield return new WaitForEndOfFrame();
                }

                innerRegion.localRotation = Quaternion.Euler(new Vector3(0, 0, endAngle));
                tick = !tick;
            }

            // Once the loop stops, the inner region eases back to 0° over 0.25 s.
            StartCoroutine(ReturnToIdle());
        }

        protected IEnumerator ReturnToIdle()
        {
            float startAngle = innerRegion.localEulerAngles.z;

            float endAngle = 0;

            float time = .25f;
            for (float i = 0; i < time; i += Time.deltaTime)
            {
                innerRegion.localRotation = Quaternion.Lerp(Quaternion.Euler(new Vector3(0, 0, startAngle)), Quaternion.Euler(new Vector3(0, 0, endAngle)), i / time);
                yield return new WaitForEndOfFrame();
            }
        }

        [PunRPC]
        protected void Startup_Wrapper()
        {
            StartCoroutine(Startup());
        }

        protected IEnumerator Startup()
        {
            startupAudio.volume = .1f * SettingsManager.Instance.effectsVolume / 100;
            startupAudio.Play();
            // The hum starts after the startup clip, and only if the generator is still on and
            // fuelled by then.
            yield return new WaitForSeconds(.92f); // The legnth of the startup audio

            if (isOn.GetValue() && hasFuel.GetValue())
            {
                humAudio.volume = .1f * SettingsManager.Instance.effectsVolume / 100;
                humAudio.Play();
            }
        }

        protected void Shutdown()
        {
            humAudio.Stop();
            shutdownAudio.volume = .1f * SettingsManager.Instance.effectsVolume / 100;
            shutdownAudio.Play();
        }
    }
}
