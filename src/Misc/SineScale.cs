/*
 * Pulses this object's uniform scale between 0.95 and 1.05 on a sine wave, one cycle about every
 * 1.57 seconds.
 */
using UnityEngine;

namespace Game.Misc
{
    public class SineScale : MonoBehaviour
    {
        void Update()
        {
            float intensity = 1f + 0.05f * Mathf.Sin(Time.time * 4);

            transform.localScale = new Vector3(intensity, intensity, intensity);
        }
    }
}
