/*
 * Each frame, copies one camera's field of view onto a second camera so both zoom together.
 */
using UnityEngine;

namespace Game.Misc
{
    public class CameraFOVTracker : MonoBehaviour
    {
        [SerializeField]
        protected Camera cameraToTrack;

        [SerializeField]
        protected Camera thisCamera;

        void Update()
        {
            thisCamera.fieldOfView = cameraToTrack.fieldOfView;
        }
    }
}
