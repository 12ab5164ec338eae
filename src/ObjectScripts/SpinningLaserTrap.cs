/*
 * Extends the blade trap with a pair of lasers that appear while the trap is powered and on.
 * Update compares that state with lasersShown and calls ShowLasers or HideLasers. Each of these
 * stops any running scale coroutine before starting LerpLaserScale toward full or narrow width.
 * Start and ObjectDataReceived run the same check, so a trap loaded as on shows its lasers at
 * once. TriggerEnter applies speed-scaled damage, using the parent's hit list and cooldown flag.
 */
using Game.Audio;
using Game.BotFramework;
using Game.Effects;
using Game.Networking;
using Game.Player;
using Game.Settings;
using Game.Utilities;
using Photon.Pun;
using System.Collections;
using UnityEngine;

namespace Game.ObjectScripts
{
    public class SpinningLaserTrap : SpinningBladeTrap
    {
        [Header("Spinning laser trap references")]
        [SerializeField] protected Transform laserContainer;
        [SerializeField] protected Light laserLight1;
        [SerializeField] protected Light laserLight2;

        [Header("Audio")]
        [SerializeField] protected AudioSource laserTurnOnAudioSource;
        [SerializeField] protected AudioSource laserTurnOffAudioSource;
        [SerializeField] protected AudioSource laserIdleAudioSource;

        /// <summary>
        /// Becomes true as soon as ShowLasers runs, before the scale lerp finishes; Update uses it
        /// to act only on a change.
        /// </summary>
        protected bool lasersShown;
        /// <summary>
        /// Handle of the running scale lerp, or null once it ends; it is kept so a new show or hide
        /// can stop it.
        /// </summary>
        Coroutine laserLerpCoroutine;

        protected override void Start()
        {
            base.Start();

            // Turn on lasers if being loaded as on
            if (hasPower.GetValue() && isOn.GetValue())
            {
                ShowLasers();
            }
        }

        /// <summary>
        /// Repeats the Start check after object data arrives.
        /// </summary>
        protected override void ObjectDataReceived()
        {
            base.ObjectDataReceived();

            // Turn on lasers if being loaded as on
            if (hasPower.GetValue() && isOn.GetValue())
            {
                ShowLasers();
            }
        }

        protected override void Update()
        {
            base.Update();

            if (hasPower.GetValue() && isOn.GetValue())
            {
                if (!lasersShown)
                {
                    ShowLasers();
                }
            }
            else
            {
                if (lasersShown)
                {
                    HideLasers();
                }
            }

            // Lerp laser idle sound volume
            if (laserIdleAudioSource.isPlaying)
            {
                // Reapplied every frame while the idle sound plays, so a change to the effects
                // volume setting takes effect.
                laserIdleAudioSource.volume = 0.07f * Singleton<SettingsManager>.Instance.effectsVolume / 100.0f;
            }
        }

        public void TriggerEnter(Collider other)
        {
            // The lasers need only 10% of maxAngVel (0.65 with the default 6.5), far below the
            // blades' half.
            if (lastFrameAngVel < maxAngVel * 0.1f)
            {
                return;
            }

            if (!enabled)
            {
                return;
            }

            if (!isOn.GetValue())
            {
                return;
            }

            // Same linear damage as the blades, but it can start from a lower speed: 0.65 with
            // maxAngVel 6.5 and maxDamage 50 gives 5.
            float damage = (Mathf.Clamp(lastFrameAngVel, 0.0f, maxAngVel) / maxAngVel) * maxDamage;

            if (other.transform.GetComponentInParent<BotEntity>() != null && PhotonNetwork.IsMasterClient)
            {
                BotEntity hitBot = other.transform.GetComponentInParent<BotEntity>();
                if (!hitBots.Contains(hitBot))
                {
                    hitBot.Damage(damage * Singleton<GameManager>.Instance.defenseDamageAgainstRobots_Multiplier);
                    hitBot.ChangeAggression(50.0f, true);
                    Singleton<AudioManager>.Instance.PlayEffectSound(other.transform.position, impactClips[Random.Range(0, impactClips.Length)].name, 0.075f, Random.Range(0.8f, 1.2f), 3.0f, 60.0f, RpcTarget.All);
                    Singleton<EffectsManager>.Instance.CreateSparks(other.transform.position, Vector3.up, 1.0f);

                    if (!hitBot.isDead)
                    {
                        hitBots.Add(hitBot);
                        StartCoroutine(RemoveBotFromHitList(hitBot));
                    }
                }
            }
            else if (other.transform.GetComponentInParent<PlayerHealth>() != null && !hitLocalPlayer)
            {
                // The cooldown starts even when the player is dead or in a vehicle and takes no
                // damage.
                hitLocalPlayer = true;
                if (!other.transform.GetComponentInParent<PlayerHealth>().isDead && !other.gameObject.GetComponentInParent<PlayerControl>().isInVehicle)
                {
                    other.transform.GetComponentInParent<PlayerHealth>().ChangeHealth(-damage * Singleton<GameManager>.Instance.defenseDamageAgainstPlayer_Multiplier);
                    other.transform.transform.GetComponentInParent<NetworkedPlayer>().FlashDamageOverlay();
                    other.transform.transform.GetComponentInParent<NetworkedPlayer>().FlinchCamera();
                    Singleton<AudioManager>.Instance.PlayEffectSound(other.transform.position, impactClips[Random.Range(0, impactClips.Length)].name, 0.075f, Random.Range(0.8f, 1.2f), 3.0f, 60.0f, RpcTarget.All);
                }
                StartCoroutine(SetPlayerNotHit());
            }
        }

        protected void ShowLasers()
        {
            // Returns at once if the lasers are already shown, so repeated calls restart nothing;
            // the lights switch instantly while the scale eases.
            if (lasersShown)
            {
                return;
            }

            if (laserLerpCoroutine != null)
            {
                StopCoroutine(laserLerpCoroutine);
                laserLerpCoroutine = null;
            }

            lasersShown = true;
            laserLight1.enabled = true;
            laserLight2.enabled = true;
            laserLerpCoroutine = StartCoroutine(LerpLaserScale(1.0f));
        }

        protected void HideLasers()
        {
            if (!lasersShown)
            {
                return;
            }

            if (laserLerpCoroutine != null)
            {
                StopCoroutine(laserLerpCoroutine);
                laserLerpCoroutine = null;
            }

            lasersShown = false;
            laserLight1.enabled = false;
            laserLight2.enabled = false;
            // Hiding narrows the container to 0.1 on x rather than to zero.
            laserLerpCoroutine = StartCoroutine(LerpLaserScale(0.1f));
        }

        protected IEnumerator LerpLaserScale(float newScale)
        {
            float lerpTime;
            // Starting from the current x scale lets an interrupted lerp carry on from where it
            // stopped.
            float startScale = laserContainer.localScale.x;

            // Any target other than 1.0 counts as turning off.
            if (newScale != 1.0f)
            {
                laserIdleAudioSource.Stop();
                laserTurnOffAudioSource.volume = 0.1f * Singleton<SettingsManager>.Instance.effectsVolume / 100.0f;
                laserTurnOffAudioSource.Play();
            }
            else
            {
                laserTurnOnAudioSource.volume = 0.1f * Singleton<SettingsManager>.Instance.effectsVolume / 100.0f;
                laserTurnOnAudioSource.Play();
            }

            // The duration is 0.35 s per unit of scale change, so 0.1 to 1.0 takes 0.315 s. When
            // start equals target, the loop is skipped.
            lerpTime = 0.35f * Mathf.Abs(startScale - newScale);
            for (float f = 0.0f; f < lerpTime; f += Time.deltaTime)
            {
                laserContainer.localScale = new Vector3(Mathf.Lerp(startScale, newScale, f / lerpTime), laserContainer.localScale.y, laserContainer.localScale.z);

                // Each pass waits for the end of the frame, then advances f by that frame's
                // deltaTime.
                yield return new WaitForEndOfFrame();
            }

            if (newScale == 1.0f)
            {
                laserIdleAudioSource.volume = 0.07f * Singleton<SettingsManager>.Instance.effectsVolume / 100.0f;
                laserIdleAudioSource.Play();
            }

            // Snaps to the exact target, since the loop ends before f / lerpTime reaches 1.
            laserContainer.localScale = new Vector3(newScale, laserContainer.localScale.y, laserContainer.localScale.z);

            // Clearing the handle marks that no lerp is running.
            laserLerpCoroutine = null;
        }
    }
}
