// Stand-in for UnityEngine's AudioSource, AudioClip and AudioListener (Unity engine, not rebuilt): plain holders, no sound is made
// (a source's Play is logged with its clip).
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        [SerializeField] private float m_Length;

        public float length => m_Length;
    }

    public static class AudioListener
    {
        public static float volume = 1f;
    }

    // Play sets isPlaying and logs; it clears on Stop, or once a clip of known length has played through without loop.
    public class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private float m_Pitch = 1f;
        [SerializeField] private bool m_Loop;
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private float m_SpatialBlend;
        [SerializeField] private float m_MinDistance = 1f;
        [SerializeField] private float m_MaxDistance = 500f;
        [SerializeField] private float m_DopplerLevel = 1f;
        [NonSerialized] private bool playing;
        [NonSerialized] private float startedAt;

        public AudioClip clip
        {
            get { return m_Clip; }
            set { m_Clip = value; }
        }

        public float volume
        {
            get { return m_Volume; }
            set { m_Volume = Mathf.Clamp01(value); }
        }

        public float pitch
        {
            get { return m_Pitch; }
            set { m_Pitch = value; }
        }

        public bool playOnAwake
        {
            get { return m_PlayOnAwake; }
            set { m_PlayOnAwake = value; }
        }

        public float spatialBlend
        {
            get { return m_SpatialBlend; }
            set { m_SpatialBlend = value; }
        }

        public float minDistance
        {
            get { return m_MinDistance; }
            set { m_MinDistance = value; }
        }

        public float maxDistance
        {
            get { return m_MaxDistance; }
            set { m_MaxDistance = value; }
        }

        public float dopplerLevel
        {
            get { return m_DopplerLevel; }
            set { m_DopplerLevel = value; }
        }

        public bool isPlaying
        {
            get
            {
                if (playing && !m_Loop && m_Clip != null && m_Clip.length > 0f
                    && (Time.unscaledTime - startedAt) * Math.Abs(m_Pitch) >= m_Clip.length)
                {
                    playing = false;
                }
                return playing;
            }
        }

        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                return;
            }
            playing = true;
            startedAt = Time.unscaledTime;
            // What a player would hear, in the log (no sound is made).
            Debug.Log("Audio: " + name + " plays " + (m_Clip != null ? m_Clip.name : "no clip"));
        }

        public void Stop()
        {
            playing = false;
        }
    }
}
