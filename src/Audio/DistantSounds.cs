/*
 * Plays a random distant ambience clip on the assigned AudioSource at long random intervals, but
 * only while MusicManager reports that no music is playing.
 */
using System;
using UnityEngine;
using System.Collections;
using Game.Settings;
using Game.TimeManagement;
using Game.Utilities;


namespace Game.Audio
{
    public class DistantSounds : MonoBehaviour
    {
        [SerializeField] protected AudioClip[] distantAudioClips;
        [SerializeField] protected AudioSource audioSource;

        void Start()
        {
            StartCoroutine(SoundLoop());
        }

        protected IEnumerator SoundLoop()
        {
            while (true)
            {
                // WaitForSeconds counts scaled game time, so at time scale 1 the gap is roughly
                // 2.4 to 6.8 hours. If music is playing when a gap ends, that turn is skipped and
                // a new wait begins.
                yield return new WaitForSeconds(UnityEngine.Random.Range(8600f, 24400f));

                if (!MusicManager.Instance.isPlaying)
                {
                    // At ambienceVolume 100 this gives 0.15, and at 50 it gives 0.075.
                    audioSource.volume = 0.15f * SettingsManager.Instance.ambienceVolume / 100f;
                    audioSource.clip = distantAudioClips[UnityEngine.Random.Range(0, distantAudioClips.Length)];
                    audioSource.Play();
                }
            }
        }
    }
}
