/*
 * Each frame, zeroes the local X and Y rotation and keeps only the spin about local Z.
 */
using UnityEngine;

namespace Game.Misc
{
    public class FanAlignment : MonoBehaviour
    {
        void Update()
        {
            transform.localEulerAngles = new Vector3(0, 0, transform.localEulerAngles.z);
        }
    }
}
