/*
 * Plays one-shot sounds by creating a temporary GameObject with an AudioSource for each sound,
 * setting it up, starting it, and destroying it once the clip has finished at the chosen pitch.
 * Impact and named effect sounds go through Photon RPCs on a PhotonView added at enable time, so
 * each client builds its own copy of the sound. UI, place and remove sounds play only on the
 * calling client. Every volume is scaled by a percentage setting from SettingsManager. Awake must
 * have filled the name lookup before named effect sounds can be found.
 */
using UnityEngine;
using Photon.Pun;
using Game.Networking;
using System.Collections.Generic;

using Game.Settings;
using Game.TimeManagement;


using Game.EntityFramework;
using Game.Utilities;

namespace Game.Audio
{
    public class AudioManager : PersistentSingleton<AudioManager>
    {
        public enum ImpactType
        {
            Metal,
            Wood,
            Concrete
        }

        [Header("Effects Library")]
        [SerializeField] protected List<AudioClip> effectsLibrary = new List<AudioClip>();
        /// <summary>
        /// Filled once in Awake from effectsLibrary, keyed by each clip's asset name;
        /// PlayEffectSound_Networked looks clips up here.
        /// </summary>
        protected Dictionary<string, AudioClip> nameToAudioClip = new Dictionary<string, AudioClip>();

        [Header("Metal impacts")]
        [SerializeField] protected AudioClip[] metalImpacts;

        [Header("Wood impacts")]
        [SerializeField] protected AudioClip[] woodImpacts;

        [Header("Concrete impacts")]
        [SerializeField] protected AudioClip[] concreteImpacts;

        [Header("Place sounds")]
        [SerializeField] protected AudioClip place_Generic;

        [Header("Remove sounds")]
        [SerializeField] protected AudioClip remove_Generic;

        protected Transform audioSourceContainer;

        protected PhotonView photonView;

        protected override void Awake()
        {
            base.Awake();

            // When two library clips share a name, only the first is kept, so Dictionary.Add never
            // sees a duplicate key.
            for (int i = 0; i < effectsLibrary.Count; i++)
            {
                if (!nameToAudioClip.ContainsKey(effectsLibrary[i].name))
                {
                    nameToAudioClip.Add(effectsLibrary[i].name, effectsLibrary[i]);
                }
                    
            }
        }

        protected virtual void OnEnable()
        {
            this.gameObject.AddComponent<PhotonView>();
            photonView = GetComponent<PhotonView>();
            // Photon routes an RPC by view ID, so each client must give its manager the same fixed
            // ID for the RPCs below to reach the matching instance.
            GetComponent<PhotonView>().ViewID = 998;
        }

        public void CreateImpactEffect(Vector3 point, ImpactType type, float rawVolume, float pitch)
        {
            // The impact is sent to Others and then played directly, so the calling client hears
            // it at once without a network round trip and still plays it only once.
            photonView.RPC("PlayImpactEffect_Networked", RpcTarget.Others, point, type, rawVolume, pitch);
            PlayImpactEffect_Networked(point, type, rawVolume, pitch);
        }

        [PunRPC]
        protected void PlayImpactEffect_Networked(Vector3 point, ImpactType type, float rawVolume, float pitch)
        {
            GameObject soundObj = new GameObject(type.ToString());
            soundObj.transform.position = point;

            AudioSource source = soundObj.AddComponent<AudioSource>();
            source.playOnAwake = false;

            AudioClip clipToPlay = null;
            // Metal, Wood and Concrete are handled; any other type logs a warning and plays nothing.
            if (type == ImpactType.Metal)
            {
                // Random.Range with int bounds excludes the upper bound, so the index runs from 0
                // to Length - 1.
                clipToPlay = metalImpacts[Random.Range(0, metalImpacts.Length)];
                
            }
            else if (type == ImpactType.Wood)
            {
                clipToPlay = woodImpacts[Random.Range(0, woodImpacts.Length)];
            }
            else if (type == ImpactType.Concrete)
            {
                clipToPlay = concreteImpacts[Random.Range(0, concreteImpacts.Length)];
            }
            else
            {
                Debug.LogWarning("Impact type not accounted for.");
                Destroy(soundObj);
                return;
            }

            source.clip = clipToPlay;
            // The setting is a percentage: rawVolume 0.5 with effectsVolume 80 gives 0.5 * 0.8 =
            // 0.4.
            source.volume = rawVolume * (SettingsManager.Instance.effectsVolume / 100f);
            source.spatialBlend = 1;
            source.pitch = pitch;
            // Louder impacts carry further: rawVolume 0.5 gives a maxDistance of 100 units, and
            // rawVolume 1 gives 200.
            source.maxDistance = 200 * rawVolume;
            source.Play();

            // Playback lasts the clip length divided by the pitch magnitude, so a 2 s clip at
            // pitch 2 ends after 1 s. Abs keeps the delay positive for a negative, reversed pitch.
            Destroy(soundObj, clipToPlay.length / Mathf.Abs(pitch));
        }

        public void PlayUISound(AudioClip clip, float pitch, float unscaledVolume)
        {
            GameObject soundObj = new GameObject("UI Sound");

            AudioSource source = soundObj.AddComponent<AudioSource>();
            source.playOnAwake = false;

            source.clip = clip;
            source.volume = unscaledVolume * (SettingsManager.Instance.UIVolume / 100f);
            // A blend of 0 makes the source fully 2D, so the object needs no position and listener
            // distance has no effect.
            source.spatialBlend = 0;
            source.pitch = pitch;
            source.Play();

            Destroy(soundObj, clip.length / Mathf.Abs(pitch));
        }

        
        public void PlayPlaceSound(PlaceableObject.PlaceSoundType type, float rawVolume, Vector3 position)
        {
            GameObject soundObj = new GameObject("Place Sound");
            soundObj.transform.position = position;

            AudioSource source = soundObj.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.volume = rawVolume * (SettingsManager.Instance.effectsVolume / 100f);
            source.spatialBlend = 1;
            source.maxDistance = 10;
            // A small random pitch keeps repeated placements from sounding identical.
            source.pitch = Random.Range(0.85f, 1.15f);

            // Only the Generic type assigns a clip to the source.
            if (type == PlaceableObject.PlaceSoundType.Generic)
            {
                source.clip = place_Generic;
            }

            source.Play();

            Destroy(soundObj, source.clip.length / Mathf.Abs(source.pitch));
        }

        public void PlayRemoveSound(PlaceableObject.RemoveSoundType type, float rawVolume, Vector3 position)
        {
            GameObject soundObj = new GameObject("Remove Sound");
            soundObj.transform.position = position;

            AudioSource source = soundObj.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.volume = rawVolume * (SettingsManager.Instance.effectsVolume / 100f);
            source.spatialBlend = 1;
            source.maxDistance = 10;
            // Removal uses a higher pitch band, 1 to 1.3, than placement's 0.85 to 1.15.
            source.pitch = Random.Range(1f, 1.3f);

            if (type == PlaceableObject.RemoveSoundType.Generic)
            {
                source.clip = remove_Generic;
            }

            source.Play();

            Destroy(soundObj, source.clip.length / Mathf.Abs(source.pitch));
        }

        public void PlayEffectSound(Vector3 point, string clipName, float rawVolume, float pitch, float minDistance = 1, float maxDistance = 50, RpcTarget target = RpcTarget.All)
        {
            // Only the clip name is sent, and each receiver resolves it in its own library. The
            // default target All includes the sender, so unlike CreateImpactEffect there is no
            // separate local call.
            photonView.RPC("PlayEffectSound_Networked", target, point, clipName, rawVolume, pitch, minDistance, maxDistance);
        }

        [PunRPC]
        public void PlayEffectSound_Networked(Vector3 point, string clipName, float rawVolume, float pitch, float minDistance, float maxDistance)
        {
            // An unknown name logs a warning and returns before any GameObject is created.
            if (!nameToAudioClip.ContainsKey(clipName))
            {
                Debug.LogWarning("AudioManager PlayEffectSound: Clip ''" + clipName + "' not found.");
                return;
            }

            AudioClip clip = nameToAudioClip[clipName];

            GameObject soundObj = new GameObject("AudioClip_Effect");
            soundObj.transform.position = point;

            AudioSource source = soundObj.AddComponent<AudioSource>();
            source.playOnAwake = false;

            source.clip = clip;
            source.volume = rawVolume * (SettingsManager.Instance.effectsVolume / 100f);
            source.spatialBlend = 1;
            source.pitch = pitch;
            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
            // A Doppler level of 0 keeps the pitch from shifting when the source or the listener
            // moves.
            source.dopplerLevel = 0;
            source.Play();
            
            Destroy(soundObj, clip.length / Mathf.Abs(pitch));
        }
    }
}
