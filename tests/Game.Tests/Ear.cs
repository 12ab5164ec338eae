using System.Collections.Generic;
using UnityEngine;

namespace Game.Tests
{
    // Listens as Unity's audio does, once a frame after the scripts' updates and before end-of-frame coroutines: the
    // volume of one source, and the clips of every source playing, each with its volume.
    internal class Ear : MonoBehaviour
    {
        internal AudioSource source;
        internal readonly List<float> volumes = new List<float>();
        internal readonly Dictionary<string, float> clips = new Dictionary<string, float>();

        private void LateUpdate()
        {
            if (source != null)
            {
                volumes.Add(source.volume);
            }
            foreach (AudioSource playing in FindObjectsOfType<AudioSource>())
            {
                if (playing.isPlaying && playing.clip != null)
                {
                    clips[playing.clip.name] = playing.volume;
                }
            }
        }
    }
}
