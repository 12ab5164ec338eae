// Stand-in for UnityEngine's legacy Animation and the Animator (Unity engine, not rebuilt): clip time runs on Time.time, no pose is computed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // One clip's playback; its time advances with Time.time while enabled, and a clip that does not loop stops and rewinds at its end.
    public class AnimationState
    {
        [NonSerialized] private float clock;
        [NonSerialized] private float t;
        [NonSerialized] private bool on;
        [NonSerialized] private float rate = 1f;
        internal bool loop;
        public int layer;
        public float weight = 1f;

        internal AnimationState(string name, float length, bool loop)
        {
            this.name = name;
            this.length = length > 0f ? length : 1f;
            this.loop = loop;
            clock = Time.time;
        }

        internal string name { get; }
        public float length { get; }

        internal void Sync()
        {
            float now = Time.time, dt = now - clock;
            clock = now;
            if (!on)
            {
                return;
            }
            t += dt * rate;
            if (loop)
            {
                t = ((t % length) + length) % length;
            }
            else if ((rate >= 0f && t >= length) || (rate < 0f && t <= 0f))
            {
                t = 0f;
                on = false;
            }
        }

        public float speed
        {
            get { return rate; }
            set { Sync(); rate = value; }
        }

        public bool enabled
        {
            get { Sync(); return on; }
            set { Sync(); on = value; }
        }

        public float time
        {
            get { Sync(); return t; }
            set { Sync(); t = value; }
        }

        public float normalizedTime
        {
            get { return time / length; }
            set { time = value * length; }
        }
    }

    public class Animation : Behaviour
    {
        [Serializable]
        private class Clip
        {
            public string name;
            public float length = 1f;
            public bool loop;
        }

        [SerializeField] private string m_Animation;
        [SerializeField] private List<Clip> m_Animations = new List<Clip>();
        [NonSerialized] private Dictionary<string, AnimationState> states;

        public AnimationState this[string name]
        {
            get
            {
                if (states == null)
                {
                    states = new Dictionary<string, AnimationState>();
                }
                // A name that is neither cached nor among the clips still gets a new one-second,
                // non-looping state here; Unity's indexer gives null for an unknown name.
                if (!states.TryGetValue(name, out AnimationState s))
                {
                    Clip c = m_Animations.Find(x => x.name == name);
                    s = new AnimationState(name, c != null ? c.length : 1f, c != null && c.loop);
                    states[name] = s;
                }
                return s;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (states != null)
                {
                    foreach (AnimationState s in states.Values)
                    {
                        if (s.enabled)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public bool IsPlaying(string name)
        {
            return states != null && states.TryGetValue(name, out AnimationState s) && s.enabled;
        }

        public bool Play()
        {
            string name = !string.IsNullOrEmpty(m_Animation) ? m_Animation : m_Animations.Count > 0 ? m_Animations[0].name : null;
            return name != null && Play(name);
        }

        // Plays from the state's current time and stops the others on its layer, as Unity does.
        public bool Play(string animation)
        {
            AnimationState played = this[animation];
            foreach (AnimationState s in states.Values)
            {
                if (s != played && s.layer == played.layer && s.enabled)
                {
                    s.enabled = false;
                    s.time = 0f;
                }
            }
            played.enabled = true;
            // Play returns true even for a name with no clip, because the indexer above always
            // yields a state; Unity's Play returns false when no such animation exists.
            return true;
        }

        public void Stop()
        {
            if (states == null)
            {
                return;
            }
            foreach (AnimationState s in states.Values)
            {
                s.enabled = false;
                s.time = 0f;
            }
        }
    }

    /// <summary>
    /// Parameters are only stored here: any name is accepted, no state machine reads them, and a
    /// trigger stays set. In Unity, a controller's transitions use the parameters and reset a
    /// trigger once it is consumed, and an unknown parameter name gives a warning.
    /// </summary>
    public class Animator : Behaviour
    {
        [NonSerialized] private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        [NonSerialized] private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        [NonSerialized] private readonly HashSet<string> triggers = new HashSet<string>();

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public void SetBool(string name, bool value)
        {
            bools[name] = value;
        }

        public bool GetBool(string name)
        {
            return bools.TryGetValue(name, out bool b) && b;
        }

        public void SetTrigger(string name)
        {
            triggers.Add(name);
        }
    }
}
