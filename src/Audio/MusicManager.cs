/*
 * Plays background music on one AudioSource. The master client decides when a track starts and
 * tells the other clients which one. Each hour event from TimeManager gives the master a chance to
 * start the next track in its own shuffled order. The track's name is then sent by RPC, and each
 * receiver looks it up in its unshuffled list. Volume is rewritten every frame from the music
 * setting.
 */
using Game.Networking;
using Game.Settings;
using Game.TimeManagement;
using Game.Utilities;
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Game.Audio
{
    public class MusicManager : Singleton<MusicManager>
    {
        [Header("References")]
        [SerializeField] protected AudioSource musicSource;

        [Header("Tracks")]
        [SerializeField] protected List<AudioClip> tracks = new List<AudioClip>();

        [Header("Settings")]
        [SerializeField] protected float playChance = 0.4f;

        /// <summary>
        /// Shuffled copy of tracks built in Awake. The order differs from client to client, which
        /// is why PlayTrack sends a name rather than an index.
        /// </summary>
        protected List<AudioClip> orderedTracks = new List<AudioClip>();
        public bool isPlaying { get { return musicSource.isPlaying; } }
        protected int currentTrackIndex = 0;
        protected PhotonView photonView;

        protected override void Awake()
        {
            base.Awake();

            // Create a random order using Linq
            orderedTracks = tracks.OrderBy(x => Random.value).ToList();

            photonView = GetComponent<PhotonView>();
        }

        protected virtual void Start()
        {
            TimeManager.Instance.onNewHour += HourPassed;
        }

        protected virtual void Update()
        {
            // The 0.125 factor caps music at an eighth of full volume: musicVolume 80 gives 0.8 *
            // 0.125 = 0.1.
            musicSource.volume = SettingsManager.Instance.musicVolume / 100f * 0.125f;
        }

        public void HourPassed()
        {
            // Only the master client rolls for music, so other clients never start tracks on their
            // own here.
            if (!PhotonNetwork.IsMasterClient)
                return;

            if (!musicSource.isPlaying)
            {
                if (TimeManager.Instance.time == 800 || TimeManager.Instance.time == 1800)
                {
                    // A roll is made only when TimeManager.time is exactly 800 or 1800. With
                    // playChance 0.4, a roll of 0.4 or less plays a track.
                    if (Random.Range(0f, 1f) <= playChance)
                    {
                        PlayTrack();
                    }
                }
            }
        }

        public void PlayTrack()
        {
            if (musicSource.isPlaying)
            {
                Debug.LogWarning("Already playing!");
                return;
            }

            musicSource.clip = orderedTracks[currentTrackIndex];
            musicSource.Play();

            // The index wraps to 0 after the last track, so the shuffled order repeats from the
            // start.
            currentTrackIndex++;
            if (currentTrackIndex >= orderedTracks.Count)
            {
                currentTrackIndex = 0;
            }

            photonView.RPC("PlayTrack_Networked", RpcTarget.Others, musicSource.clip.name);
        }

        public void StopTrack()
        {
            // All includes the caller, so the local source also stops through this same RPC.
            photonView.RPC("StopTrack_Networked", RpcTarget.All);
        }

        [PunRPC]
        protected void StopTrack_Networked()
        {
            musicSource.Stop();
        }

        [PunRPC]
        protected void PlayTrack_Networked(string trackName)
        {
            // If no track name matches, the current clip stays in place and Play restarts it.
            for (int i = 0; i < tracks.Count; i++)
            {
                if (tracks[i].name == trackName)
                {
                    musicSource.clip = tracks[i];
                    break;
                }
            }

            musicSource.Play();
        }
    }
}
