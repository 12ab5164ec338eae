/*
 * A powered rotor trap: while it has power and is switched on, Update spins the rotor rigidbody
 * with torque, and MinPass drains the battery port on the master client. FixedUpdate works out the
 * rotor's angular velocity from its change in rotation, and the audio uses that value. LateUpdate
 * stores the rigidbody's speed, which ColEnter then uses to scale blade damage to bots and
 * players. Short coroutines stop a hit bot or the player from being damaged again within a
 * fraction of a second. Save and Load add the rotor's angular velocity to the base object's JSON.
 */
using Game.Audio;
using Game.BotFramework;
using Game.Effects;
using Game.EntityFramework;
using Game.Networking;
using Game.Player;
using Game.Power;
using Game.Programming;
using Game.Saving;
using Game.Settings;
using Game.TimeManagement;
using Game.Utilities;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Game.ObjectScripts
{
    public class SpinningBladeTrap : PlaceableObject
    {
        /// <summary>
        /// rotorRB is the spun body; Start caps its maxAngularVelocity at maxAngVel, and Save
        /// writes out its angular velocity.
        /// </summary>
        [Header("References")]
        [SerializeField] protected Rigidbody rotorRB;
        /// <summary>
        /// Only a first contact on one of these two colliders counts as a blade hit in ColEnter.
        /// </summary>
        [SerializeField] protected Collider blade1Col;
        [SerializeField] protected Collider blade2Col;
        [SerializeField] protected AudioClip playerImpact;
        [SerializeField] protected PowerObject powerObj;
        [SerializeField] protected BatteryPort batteryPort;

        [Header("Settings")]
        [SerializeField] protected float torque = 10.0f;
        /// <summary>
        /// maxAngVel is the full-scale speed for damage and audio: blade damage needs at least half
        /// of it and reaches maxDamage at it.
        /// </summary>
        [SerializeField] protected float maxAngVel = 6.5f;
        [SerializeField] protected float maxDamage = 50.0f;

        /// <summary>
        /// One impact clip is picked at random per hit, so impactClips must not be empty.
        /// </summary>
        [Header("Audio")]
        [SerializeField] protected AudioClip[] impactClips;
        [SerializeField] protected AudioClip bladeClip;
        [SerializeField] protected AudioSource windAudio1;
        [SerializeField] protected AudioSource windAudio2;
        [SerializeField] protected AudioSource motorHum;

        /// <summary>
        /// Both flags are created in SetupFunctionality; until then they are null, which
        /// PowerRestored and PowerDepleted check for.
        /// </summary>
        protected MVariable_Conditional isOn;
        protected MVariable_Conditional hasPower;

        /// <summary>
        /// World-space angular velocity in radians per second, derived from the transform's
        /// rotation each physics step; only its y component feeds the audio.
        /// </summary>
        public Vector3 rotorAngularVelocity { get; protected set; }

        /// <summary>
        /// Rigidbody angular speed captured in LateUpdate; the collision handlers read this instead
        /// of the live value.
        /// </summary>
        protected float lastFrameAngVel;
        /// <summary>
        /// Set on a player hit and cleared 0.25 s later by SetPlayerNotHit, which throttles player
        /// damage.
        /// </summary>
        protected bool hitLocalPlayer;

        /// <summary>
        /// Bots hit within the last 0.1 s; RemoveBotFromHitList takes each entry out again.
        /// </summary>
        protected List<BotEntity> hitBots = new List<BotEntity>();

        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            isOn = new MVariable_Conditional();
            isOn.SetupVariable("Is on?", "Is the trap currently switched on?", this, false, true, false);

            hasPower = new MVariable_Conditional();
            hasPower.SetupVariable("Has power?", "Does the trap currently have sufficient power?", this, false, false, true);
        }

        protected override void Start()
        {
            base.Start();

            // A trap loaded as a creation starts unpowered until PowerRestored runs.
            if (loadedAsCreation)
            {
                PowerDepleted();
            }

            rotorRB.maxAngularVelocity = maxAngVel;

            // MinPass is registered here and removed in DestroyObject, so the callback does not
            // outlive the object.
            Singleton<TimeManager>.Instance.AddStaggeredMinCallback(MinPass);
        }

        public override void ResetObjectForCreation()
        {
            base.ResetObjectForCreation();

            // Clears any leftover spin when the object is reset.
            rotorRB.angularVelocity = Vector3.zero;
        }

        protected void MinPass()
        {
            // Only the master client drains power, so the drain is counted once.
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            // Each call drains one sixtieth of pMaxConsumption, and only when hasPower and isOn
            // are both true.
            if (!hasPower.GetValue())
            {
                return;
            }

            if (!isOn.GetValue())
            {
                return;
            }

            // Consume power
            batteryPort.DrainPower(powerObj.pMaxConsumption / 60.0f);
        }

        [PunRPC]
        public override void DestroyObject(bool replicate = true)
        {
            Singleton<TimeManager>.Instance.RemoveStaggeredMinCallback(MinPass);

            base.DestroyObject(replicate);
        }

        protected override void Update()
        {
            base.Update();

            if (hasPower.GetValue() && isOn.GetValue())
            {
                // Add torque
                rotorRB.angularDrag = 0.0f;
                // ForceMode.Acceleration ignores the rotor's mass; the torque acts about its local
                // -Z axis. With drag at zero, the rotor speeds up until maxAngularVelocity limits
                // it.
                rotorRB.AddRelativeTorque(-Vector3.forward * torque * Time.deltaTime, ForceMode.Acceleration);

                // Lerp audio values
                float prevMotorHumVolume = motorHum.volume;
                // The target volume is 10% of the effects volume setting: at a setting of 100 it
                // is 0.1.
                float targetMotorHumVolume = 0.1f * Singleton<SettingsManager>.Instance.effectsVolume / 100.0f;
                // Lerping by deltaTime * 3 closes part of the gap each frame, so the volume eases
                // toward the target instead of jumping.
                motorHum.volume = Mathf.Lerp(prevMotorHumVolume, targetMotorHumVolume, Time.deltaTime * 3.0f);

                float prevMotorHumPitch = motorHum.pitch;
                // Pitch rises from 1.0 at rest to 1.5 at maxAngVel; a y speed of 3.25 with
                // maxAngVel 6.5 gives a ratio of 0.5 and a pitch of 1.25. The clamp stops
                // overspeed from pushing it past 1.5.
                float targetMotorHumPitch = 1.0f + 0.5f * Mathf.Clamp(Mathf.Abs(rotorAngularVelocity.y / maxAngVel), 0.0f, 1.0f);
                motorHum.pitch = Mathf.Lerp(prevMotorHumPitch, targetMotorHumPitch, Time.deltaTime * 3.0f);

                if(!motorHum.isPlaying)
                {
                    motorHum.Play();
                }
            }
            else
            {
                // Apply some friction to the rotor if off
                rotorRB.angularDrag = 0.5f;

                // The hum stops at once when power or the switch goes, with no fade, while the 0.5
                // drag slows the rotor.
                if(motorHum.isPlaying)
                {
                    motorHum.Stop();
                }
            }

            // The power object's active state follows the switch alone, whether or not power is
            // present.
            powerObj.SetIsActive(isOn.GetValue());

            // Lerp wind audio values
            float prevWindVolume = windAudio1.volume;
            // Wind volume scales with speed, from 0 at rest up to 0.15 of the effects volume at
            // maxAngVel, so it fades as the unpowered rotor coasts down.
            float targetWindVolume = 0.15f * Mathf.Clamp(Mathf.Abs(rotorAngularVelocity.y / maxAngVel), 0.0f, 1.0f) * Singleton<SettingsManager>.Instance.effectsVolume / 100.0f;
            windAudio1.volume = Mathf.Lerp(prevWindVolume, targetWindVolume, Time.deltaTime * 3.0f);
            // Both wind sources lerp from windAudio1's current values, which keeps the pair in
            // step.
            windAudio2.volume = Mathf.Lerp(prevWindVolume, targetWindVolume, Time.deltaTime * 3.0f);

            float prevWindPitch = windAudio1.pitch;
            // Wind pitch goes from 2.0 at rest to 3.0 at full speed.
            float targetWindPitch = 2.0f + 1.0f * Mathf.Clamp(Mathf.Abs(rotorAngularVelocity.y / maxAngVel), 0.0f, 1.0f);
            windAudio1.pitch = Mathf.Lerp(prevWindPitch, targetWindPitch, Time.deltaTime * 3.0f);
            windAudio2.pitch = Mathf.Lerp(prevWindPitch, targetWindPitch, Time.deltaTime * 3.0f);
        }

        protected virtual void FixedUpdate()
        {
            // This runs in the physics step, where Time.deltaTime returns the fixed timestep, so
            // each rotation difference spans one step.
            CalculateRotorAngularVelocity();
        }

        private Quaternion previousRotation;
        protected void CalculateRotorAngularVelocity()
        {
            // The rotation change since the previous call is the current rotation times the
            // inverse of the previous one.
            Quaternion deltaRotation = rotorRB.transform.rotation * Quaternion.Inverse(previousRotation);
            previousRotation = rotorRB.transform.rotation;

            // ToAngleAxis returns degrees, and converting to radians gives radians per second: 3.6
            // degrees over a 0.02 s step is about 0.0628 rad / 0.02 = 3.14 rad/s.
            deltaRotation.ToAngleAxis(out float angle, out Vector3 axis);
            angle *= Mathf.Deg2Rad;

            rotorAngularVelocity = (1.0f / Time.deltaTime) * angle * axis;
        }

        protected virtual void LateUpdate()
        {
            // Runs after the frame's Update, so the collision handlers later see the speed from
            // the end of the last frame.
            RecordLastFrameAngVel();
        }

        protected void RecordLastFrameAngVel()
        {
            lastFrameAngVel = rotorRB.angularVelocity.magnitude;
        }

        public virtual void ColEnter(Collision col)
        {
            // Below half of maxAngVel (3.25 with the default 6.5), a blade contact does nothing.
            if (lastFrameAngVel < maxAngVel * 0.5f)
            {
                return;
            }

            // Only the first contact point is checked, and it must lie on one of the blade
            // colliders.
            if (col.contacts[0].thisCollider != blade1Col && col.contacts[0].thisCollider != blade2Col)
            {
                return;
            }

            // Damage is linear in speed: 4.875 with maxAngVel 6.5 and maxDamage 50 gives 0.75 * 50
            // = 37.5. Speeds above maxAngVel are clamped, so damage never exceeds maxDamage.
            float damage = (Mathf.Clamp(lastFrameAngVel, 0.0f, maxAngVel) / maxAngVel) * maxDamage;

            // Bot damage is applied on the master client only, and the impact sounds are sent to
            // every client with RpcTarget.All.
            if (col.collider.transform.GetComponentInParent<BotEntity>() != null && PhotonNetwork.IsMasterClient)
            {
                BotEntity hitBot = col.collider.transform.GetComponentInParent<BotEntity>();
                if(!hitBots.Contains(hitBot))
                {
                    hitBot.Damage(damage * Singleton<GameManager>.Instance.defenseDamageAgainstRobots_Multiplier);
                    hitBot.ChangeAggression(50.0f, true);
                    Singleton<AudioManager>.Instance.PlayEffectSound(col.contacts[0].point, impactClips[Random.Range(0, impactClips.Length)].name, 0.25f, Random.Range(0.8f, 1.2f), 3.0f, 60.0f, RpcTarget.All);
                    Singleton<AudioManager>.Instance.PlayEffectSound(col.contacts[0].point, bladeClip.name, 0.1f, Random.Range(0.9f, 1.2f), 3.0f, 60.0f, RpcTarget.All);
                    Singleton<EffectsManager>.Instance.CreateSparks(col.contacts[0].point, col.contacts[0].normal, 1.0f);

                    // A bot killed by this hit is not added to hitBots.
                    if(!hitBot.isDead)
                    {
                        hitBots.Add(hitBot);
                        StartCoroutine(RemoveBotFromHitList(hitBot));
                    }
                }
            }
            else if (col.collider.transform.GetComponentInParent<PlayerHealth>() != null && !hitLocalPlayer)
            {
                // This branch does not check PhotonNetwork.IsMasterClient. The flag blocks further
                // player hits until SetPlayerNotHit clears it.
                hitLocalPlayer = true;
                // The health change is minus the damage times the game's player multiplier; the
                // NetworkedPlayer in the same parent chain also gets the overlay and camera
                // flinch.
                col.collider.transform.GetComponentInParent<PlayerHealth>().ChangeHealth(-damage * Singleton<GameManager>.Instance.defenseDamageAgainstPlayer_Multiplier);
                col.collider.transform.GetComponentInParent<NetworkedPlayer>().FlashDamageOverlay();
                col.collider.transform.GetComponentInParent<NetworkedPlayer>().FlinchCamera();
                Singleton<AudioManager>.Instance.PlayEffectSound(col.contacts[0].point, impactClips[Random.Range(0, impactClips.Length)].name, 0.25f, Random.Range(0.8f, 1.2f), 3.0f, 60.0f, RpcTarget.All);
                Singleton<AudioManager>.Instance.PlayEffectSound(transform.position, playerImpact.name, 0.08f, Random.Range(0.9f, 1.1f), 1.0f, 15.0f, RpcTarget.All);
                StartCoroutine(SetPlayerNotHit());
            }
        }

        protected IEnumerator RemoveBotFromHitList(BotEntity bot)
        {
            yield return new WaitForSeconds(0.1f);
            
            // The null check skips removal if the bot object was destroyed during the wait.
            if (bot != null)
            {
                hitBots.Remove(bot);
            }
        }

        protected IEnumerator SetPlayerNotHit()
        {
            yield return new WaitForSeconds(0.25f);
            hitLocalPlayer = false;
        }

        public void PowerRestored()
        {
            // Only the master client changes hasPower.
            if(hasPower != null && PhotonNetwork.IsMasterClient)
            {
                hasPower.SetValue(true);
            }
        }

        public void PowerDepleted()
        {
            if(hasPower != null && PhotonNetwork.IsMasterClient)
            {
                hasPower.SetValue(false);
            }
        }

        public override void Save(string parentPath)
        {
            // saveString, filled by GenerateSaveFiles, is read back below and rewritten with the
            // rotor speed added before base.Save writes it.
            Singleton<SaveManager>.Instance.GenerateFilesafeDirectoryName(entityName, parentPath);

            PlaceableObject_Save loadedObject = null;
            // If saveString is not valid JSON, base.Save writes it unchanged and no rotor speed is
            // added.
            try
            {
                loadedObject = JsonUtility.FromJson<PlaceableObject_Save>(saveString);
            }
            catch (System.ArgumentException)
            {
                Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
                base.Save(parentPath);
                return;
            }

            // Copies each base field from the parsed object and adds the rotor rigidbody's current
            // angular velocity.
            SpinningBladeTrap_Save newObject = new SpinningBladeTrap_Save(loadedObject.entityName, loadedObject.objectGUID, loadedObject.objectType, loadedObject.position, loadedObject.rotation, loadedObject.objectPrefabAssetPath,
                                                                          loadedObject.velocity, loadedObject.angularVelocity, loadedObject.currentHealth, rotorRB.angularVelocity);
            // The pretty-printed JSON replaces saveString before base.Save runs.
            saveString = JsonUtility.ToJson(newObject, true);
            base.Save(parentPath);
        }

        public override void Load(string loadedString, string pathToObjectFolder)
        {
            // The base state loads first; the rotor speed is then read from the same string.
            base.Load(loadedString, pathToObjectFolder);

            SpinningBladeTrap_Save loadedObject = null;
            try
            {
                loadedObject = JsonUtility.FromJson<SpinningBladeTrap_Save>(loadedString);
            }
            catch (System.ArgumentException)
            {
                // On invalid JSON the base load still stands, and the rotor keeps its current
                // velocity.
                Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
                return;
            }

            rotorRB.angularVelocity = loadedObject.rotorAngularVelocity;
        }
    }
}
