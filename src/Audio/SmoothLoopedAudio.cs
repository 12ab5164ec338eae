using System.Collections;
using UnityEngine;

namespace Game.Audio
{
    public class SmoothLoopedAudio : MonoBehaviour
    {
        [SerializeField] protected AudioSource audioSource;
        [SerializeField] protected float fullVolume = 0.1f;
        [SerializeField] protected bool scalePitchByVolume;

        private Coroutine fadeCoroutine;
        private float lastLerpTarget;
        private float vol;

        //--------------------------------------------------------------
        protected virtual void Awake()
        {
            // Starts silent; Update then sets the real volume every frame from vol, which is 0
            // until a fade runs.
            audioSource.volume = 0;
        }

        //--------------------------------------------------------------
        protected virtual void Update()
        {
            // vol runs 0..fullVolume and effectsVolume is divided by 100 as a percentage: vol 0.1
            // at effectsVolume 50 gives 0.05.
            audioSource.volume = vol * Utilities.Singleton<Settings.SettingsManager>.Instance.effectsVolume / 100;

            if (scalePitchByVolume)
                audioSource.pitch = 1 - 0.35f * (1 - vol / fullVolume);
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Adjusts the volume of the audio with a fade.
        /// </summary>
        /// <param name = "normalizedVolume" > The target volume, between 0 and 1.</param>
        /// <param name = "fadeTime" > The amount of time it takes at a speed of 100% to reach the target volume.</param>
        public void SetVolume(float normalizedVolume, float fadeTime = 1f)
        {
            // lastLerpTarget starts at 0, so a first call asking for silence does nothing.
            if (normalizedVolume == lastLerpTarget || normalizedVolume * fullVolume == vol)
                return;

            // vol is left wherever the interrupted fade reached, and the new fade starts from
            // there, so there is no jump.
            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
                fadeCoroutine = null;
            }

            lastLerpTarget = normalizedVolume;

            fadeCoroutine = StartCoroutine(FadeVolume(normalizedVolume, fadeTime));
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Fades the volume of the audio.
        /// </summary>
        /// <param name = "normalizedVolume" > The target volume, between 0 and 1.</param>
        /// <param name = "fadeTime" > The amount of time it takes at a speed of 100% to reach the target volume.</param>
        /// <returns></returns>
        protected IEnumerator FadeVolume(float normalizedVolume, float fadeTime)
        {
            float startVol = vol;
            float endVol = normalizedVolume * fullVolume;
            // diff is the share of the full range still to travel, so a partial fade takes
            // proportionally less time. Example: with fullVolume 0.1, 0.1 to 0.05 gives diff 0.5,
            // and fadeTime 2 lasts 1 second.
            float diff = Mathf.Abs(startVol - endVol) / fullVolume;

            // Playback starts before the ramp so the fade-in is heard from its first frame.
            if (normalizedVolume > 0 && !audioSource.isPlaying)
                audioSource.Play();

            for (float i = 0; i < fadeTime * diff; i += Time.deltaTime)
            {
                vol = Mathf.Lerp(startVol, endVol, i / (fadeTime * diff));
                yield return new WaitForEndOfFrame();
            }

            // The loop exits before reaching t = 1, so the exact target is set here.
            vol = endVol;
            fadeCoroutine = null;

            // A fade stopped by a newer SetVolume never reaches this line, so playback stops only
            // after a completed fade to zero.
            if (normalizedVolume == 0)
                audioSource.Stop();
        }
    }
}
