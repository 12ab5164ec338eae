/*
 * Drives the visual and audio feedback of a hovering bot from the state of its Frank_Motion and
 * Frank_Behaviour components. Start subscribes to the behaviour's damage and pre-death events.
 * Each frame, Update advances the damage cooldown timer, and UpdateFX switches jets, hum, dust,
 * trail and radar on or off by hovering, grounding and death. Hurt and death sounds and the impact
 * effect are sent to all clients only by the Photon master client, while particle changes run
 * locally on every client. On death the component removes itself, so no further per-frame updates
 * run.
 */
using UnityEngine;
using Game.Audio;
using Game.Effects;
using Game.Player;
using Game.Utilities;
using Game.Settings;
using Photon.Pun;

namespace Game.BotFramework
{
    public class Frank_FX : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] protected Frank_Motion fMotion;
        [SerializeField] protected Frank_Behaviour fBehaviour;
        [SerializeField] protected ParticleSystem jetParticles_L;
        [SerializeField] protected ParticleSystem jetParticles_R;
        [SerializeField] protected ParticleSystem dustParticles_L;
        [SerializeField] protected ParticleSystem dustParticles_R;
        [SerializeField] protected ParticleSystem trailParticles;
        [SerializeField] protected Transform radar;
        [SerializeField] protected MeshRenderer eyeRenderer_L;
        [SerializeField] protected MeshRenderer eyeRenderer_R;
        [SerializeField] protected ParticleSystem smokeParticles;
        [SerializeField] protected ParticleSystem smokeParticles_Head;
        [Header("Audio")]
        [SerializeField] protected AudioSource thrustAudio;
        [SerializeField] protected AudioSource humAudio;
        public AudioClip[] hurtSoundClips;
        [SerializeField] protected AudioClip deathGrowlClip;
        [SerializeField] protected AudioClip deathExplosionClip;
        [Header("Materials")]
        [SerializeField] protected Material eyeMat_Red;
        [SerializeField] protected Material eyeMat_Blue;
        /// <summary>
        /// Seconds since the last hurt sound was played; it counts up every frame and lets
        /// DamageTaken play at most one hurt sound per 1.5 seconds.
        /// </summary>
        protected float timeSinceLastDamageTaken = 0f;

        protected virtual void Start()
        {
            // Events are wired in Start, so fBehaviour must be assigned in the inspector before
            // the first frame.
            fBehaviour.onDamageTaken += DamageTaken;
            fBehaviour.onPreDeath += Died;
        }

        protected virtual void Update()
        {
            timeSinceLastDamageTaken += Time.deltaTime;
            UpdateFX();
        }

        protected virtual void UpdateFX()
        {
            // Only the left jet and the thrust source are checked to stand for their pairs,
            // because both members of each pair are started and stopped together in this
            // component.
            if (fMotion.isHovering && !fBehaviour.isDead)
            {
                if (!jetParticles_L.isPlaying)
                {
                    jetParticles_L.Play();
                    jetParticles_R.Play();
                }

                // Base volumes are scaled by the effects volume setting on a 0-100 scale, e.g.
                // effectsVolume 50 gives thrust 0.06*50/100 = 0.03 and hum 0.035; this runs every
                // frame, so a settings change applies while the sound is playing.
                thrustAudio.volume = 0.06f * SettingsManager.Instance.effectsVolume / 100f;
                humAudio.volume = 0.07f * SettingsManager.Instance.effectsVolume / 100f;
                if (!thrustAudio.isPlaying)
                {
                    thrustAudio.Play();
                    humAudio.Play();
                }
            }
            else
            {
                if (jetParticles_L.isPlaying)
                {
                    jetParticles_L.Stop();
                    jetParticles_R.Stop();
                }

                if (thrustAudio.isPlaying)
                {
                    thrustAudio.Stop();
                    humAudio.Stop();
                }
            }

            // Dust and trail need both hovering and ground within maxHeightForGrounded below the
            // ray start; the right dust system stands for all three.
            if (fMotion.isHovering && fMotion.IsGrounded() && !fBehaviour.isDead)
            {
                if (!dustParticles_R.isPlaying)
                {
                    dustParticles_R.Play();
                    dustParticles_L.Play();
                    trailParticles.Play();
                }
            }
            else
            {
                if (dustParticles_R.isPlaying)
                {
                    dustParticles_R.Stop();
                    dustParticles_L.Stop();
                    trailParticles.Stop();
                }
            }

            if(fMotion.isHovering && !fBehaviour.isDead)
            {
                // Spins the radar 180 degrees per second around its own Z axis, half a turn each
                // second, only while hovering and alive.
                radar.Rotate(new Vector3(0f, 0f, 180f * Time.deltaTime), Space.Self);
            }
        }

        public void MakeEyesRed()
        {
            eyeRenderer_L.material = eyeMat_Red;
            eyeRenderer_R.material = eyeMat_Red;
        }

        public void MakeEyesBlue()
        {
            eyeRenderer_L.material = eyeMat_Blue;
            eyeRenderer_R.material = eyeMat_Blue;
        }

        /// <summary>
        /// Deactivates the eye objects rather than swapping materials, so later MakeEyesRed or
        /// MakeEyesBlue calls have no visible effect.
        /// </summary>
        public void HideEyes()
        {
            eyeRenderer_L.gameObject.SetActive(false);
            eyeRenderer_R.gameObject.SetActive(false);
        }

        public void UpdateDamageSmoke()
        {
            ParticleSystem.MainModule mainModule = smokeParticles.main;
            // Health is measured against half of max health, and Mathf.Lerp clamps that fraction
            // to 0..1, so smoke darkens as health falls below half; e.g. max 100 and health 25
            // give t 0.5 and a grey of 0.35, while any health at or above 50 gives 0.6.
            float colorAlpha = Mathf.Lerp(0.1f, 0.6f, fBehaviour.pCurrentHealth/(fBehaviour.maxHealth/2f));
            mainModule.startColor = new Color(colorAlpha, colorAlpha, colorAlpha);

            // Smoke starts once health drops below half; this method only starts it and never
            // stops it.
            if((fBehaviour.pCurrentHealth < fBehaviour.maxHealth/2f) && !smokeParticles.isPlaying)
            {
                smokeParticles.Play();
            }
        }

        protected void DamageTaken()
        {
            // Only the master client decides to play the hurt sound, and it is sent with
            // RpcTarget.All so each client hears it once.
            if(!PhotonNetwork.IsMasterClient)
            {
                return;
            }
            if(timeSinceLastDamageTaken < 1.5f)
            {
                return;
            }
            timeSinceLastDamageTaken = 0f;
            // Random.Range with ints excludes the upper bound, so any index of hurtSoundClips can
            // be chosen; the clip is passed by name with a pitch between 0.7 and 1.
            AudioManager.Instance.PlayEffectSound(transform.position, hurtSoundClips[Random.Range(0, hurtSoundClips.Length)].name, 0.12f, Random.Range(.7f, 1f), 1f, 50f, Photon.Pun.RpcTarget.All);
        }

        protected void Died()
        {
            HideEyes();
            jetParticles_L.Stop();
            jetParticles_R.Stop();
            dustParticles_L.Stop();
            dustParticles_R.Stop();
            trailParticles.Stop();
            thrustAudio.Stop();
            humAudio.Stop();
            // Local effects are stopped on every client, while the networked sounds and impact
            // effect below are issued only by the master client.
            smokeParticles_Head.Play();

            if(PhotonNetwork.IsMasterClient)
            {
                AudioManager.Instance.PlayEffectSound(transform.position, deathGrowlClip.name, 0.25f, Random.Range(.9f, 1.1f), 2f, 100f, Photon.Pun.RpcTarget.All);
                AudioManager.Instance.PlayEffectSound(transform.position, deathExplosionClip.name, 0.25f, Random.Range(.9f, 1.1f), 1f, 100f, Photon.Pun.RpcTarget.All);
                EffectsManager.Instance.CreateLargeImpactEffect(transform.position);
            }

            // Destroy(this) removes just this component, not the bot's GameObject, which ends
            // Update and UpdateFX so the stopped effects are not restarted.
            GameObject.Destroy(this);
        }
    }
}
