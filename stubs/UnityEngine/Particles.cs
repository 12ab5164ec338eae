// Stand-in for UnityEngine's ParticleSystem (Unity engine, not rebuilt): play state and module settings kept, no particles simulated.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    // Emits from when it plays (or from creation with playOnAwake); a system that does not loop stops emitting after its duration,
    // and it counts as playing until the last particles' lifetime has passed.
    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public Color color;

            public MinMaxGradient(Color color)
            {
                this.color = color;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }
        }

        public struct MainModule
        {
            internal ParticleSystem system;

            public MinMaxGradient startColor
            {
                get { return system.m_StartColor; }
                set { system.m_StartColor = value.color; }
            }
        }

        public struct ShapeModule
        {
            internal ParticleSystem system;

            public float radius
            {
                get { return system.m_ShapeRadius; }
                set { system.m_ShapeRadius = value; }
            }
        }

        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private bool m_Looping = true;
        [SerializeField] private float m_Duration = 5f;
        [SerializeField] private float m_StartLifetime = 5f;
        [SerializeField] private float m_StartSpeed = 5f;
        [SerializeField] private Color m_StartColor = Color.white;
        [SerializeField] private float m_ShapeRadius = 1f;
        [NonSerialized] private bool started, emitting;
        [NonSerialized] private float playedAt, stoppedAt = float.NegativeInfinity;

        public MainModule main => new MainModule { system = this };
        public ShapeModule shape => new ShapeModule { system = this };

        public float startSpeed
        {
            get { return m_StartSpeed; }
            set { m_StartSpeed = value; }
        }

        public float startLifetime
        {
            get { return m_StartLifetime; }
            set { m_StartLifetime = value; }
        }

        private void Sync()
        {
            if (!started)
            {
                started = true;
                emitting = m_PlayOnAwake;
                // With playOnAwake, the emit time counts from the first call that reaches Sync,
                // where Unity counts it from when the system wakes, so a non-looping system's
                // duration can end late here.
                playedAt = Time.time;
            }
            if (emitting && !m_Looping && Time.time - playedAt >= m_Duration)
            {
                emitting = false;
                stoppedAt = playedAt + m_Duration;
            }
        }

        public bool isEmitting
        {
            get { Sync(); return emitting; }
        }

        public bool isPlaying
        {
            get { Sync(); return emitting || Time.time - stoppedAt < m_StartLifetime; }
        }

        /// <summary>
        /// Starts only this system, unlike Unity, whose Play() also plays every child particle
        /// system.
        /// </summary>
        public void Play()
        {
            Sync();
            if (!emitting)
            {
                emitting = true;
                playedAt = Time.time;
            }
        }

        public void Stop()
        {
            Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            Sync();
            if (emitting)
            {
                emitting = false;
                stoppedAt = Time.time;
            }
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                stoppedAt = float.NegativeInfinity;
            }
            if (withChildren)
            {
                foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (child != this)
                    {
                        child.Stop(false, stopBehavior);
                    }
                }
            }
        }

        /// <summary>
        /// Empty body: no particles are made and the play state is unchanged, unlike Unity, which
        /// emits count particles at once.
        /// </summary>
        public void Emit(int count)
        {
        }
    }
}
