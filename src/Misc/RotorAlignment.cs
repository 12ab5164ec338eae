/*
 * Each frame, sets the rigidbody rotation to X 0 and Y -90 and keeps the current local Z spin.
 */
using UnityEngine;

namespace Game.Misc
{
    public class RotorAlignment : MonoBehaviour
    {
        void Update()
        {
            GetComponent<Rigidbody>().MoveRotation(Quaternion.Euler(0, -90, transform.localEulerAngles.z));
        }
    }
}
