/*
 * Keeps an AudioSource's volume in step with one of four volume settings. Start records the
 * source's volume as its base, and Update rescales that base by the chosen setting's percentage
 * every frame, so slider changes take effect while the sound plays. For example, a base of 0.6
 * with musicVolume 50 plays at 0.3.
 */
using UnityEngine;

namespace Game.Audio
{
    public class AudioVolumeUpdater : MonoBehaviour
    {
        protected enum AudioType
        {
            Effects,
            Ambience,
            UI,
            Music
        }

        [SerializeField] protected AudioType audioType;

        AudioSource audioSource;
        float originalVolume;

        void Start()
        {
            // Without an AudioSource on the same object, the component removes itself rather than
            // leave Update with no source to work on.
            if (this.GetComponent<AudioSource>() == null)
            {
                Destroy(this);
                return;
            }

            audioSource = this.GetComponent<AudioSource>();
            originalVolume = audioSource.volume;
        }

        void Update()
        {
            if (audioType == AudioType.Effects)
            {
                audioSource.volume = (originalVolume * Settings.SettingsManager.Instance.effectsVolume / 100f);
            }
            else if (audioType == AudioType.Ambience)
            {
                audioSource.volume = (originalVolume * Settings.SettingsManager.Instance.ambienceVolume / 100f);
            }
            else if (audioType == AudioType.UI)
            {
                audioSource.volume = (originalVolume * Settings.SettingsManager.Instance.UIVolume / 100f);
            }
            else if (audioType == AudioType.Music)
            {
                audioSource.volume = (originalVolume * Settings.SettingsManager.Instance.musicVolume / 100f);
            }
        }
    }
}
