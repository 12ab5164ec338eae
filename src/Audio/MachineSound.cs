/*
 * Sequences a machine's startup, loop and shutdown sounds. Startup plays the startup clip and,
 * after startupOverlay seconds, starts the loop so the two overlap. Shutdown stops the startup
 * clip, plays the shutdown clip and stops the loop after shutdownOverlay seconds. isRunning makes
 * a repeated call in the same direction do nothing, and currentProcess holds the one pending
 * sequence so that the next call can cancel it.
 */
using System.Collections;
using Game.Settings;
using Game.Utilities;
using UnityEngine;


namespace Game.Audio
{
    public class MachineSound : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] protected AudioSource startupSound;
        [SerializeField] protected AudioSource loopSound;
        [SerializeField] protected AudioSource shutdownSound;

        [SerializeField] protected float startupOverlay;
        [SerializeField] protected float shutdownOverlay;

        [SerializeField] protected float volume = 0.1f;

        Coroutine currentProcess;
        bool isRunning;

        protected virtual void Update()
        {
            // Only the loop's volume is refreshed every frame; the startup and shutdown volumes
            // are fixed when those clips begin.
            if (loopSound.isPlaying)
            {
                loopSound.volume = volume * SettingsManager.Instance.effectsVolume / 100f;
            }
        }

        public void Startup()
        {
            if (isRunning)
                return;

            isRunning = true;

            // Calling Startup during a shutdown cancels the pending loop stop, so the loop keeps
            // playing and is restarted after startupOverlay.
            if (currentProcess != null)
                StopCoroutine(currentProcess);

            currentProcess = StartCoroutine(Startup_Process());
        }

        protected IEnumerator Startup_Process()
        {
            startupSound.volume = volume * SettingsManager.Instance.effectsVolume / 100f;
            startupSound.Play();

            yield return new WaitForSeconds(startupOverlay);

            loopSound.volume = volume * SettingsManager.Instance.effectsVolume / 100f;
            loopSound.Play();

            currentProcess = null;
        }

        public void Shutdown()
        {
            if (!isRunning)
                return;

            isRunning = false;

            // Cancelling a pending startup means that a Shutdown called within startupOverlay
            // seconds of Startup never starts the loop.
            if (currentProcess != null)
                StopCoroutine(currentProcess);

            startupSound.Stop();
            currentProcess = StartCoroutine(Shutdown_Process());
        }

        protected IEnumerator Shutdown_Process()
        {
            shutdownSound.volume = volume * SettingsManager.Instance.effectsVolume / 100f;
            shutdownSound.Play();

            yield return new WaitForSeconds(shutdownOverlay);

            loopSound.Stop();

            currentProcess = null;
        }
    }
}
