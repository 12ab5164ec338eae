/*
 * In LateUpdate, moves this object to the player camera's position plus a fixed offset, and leaves
 * it in place while no player camera exists.
 */
using UnityEngine;
using Game.Player;
using Game.Utilities;

namespace Game.Misc
{
    public class CameraPositionTracker : MonoBehaviour
    {
        public Vector3 offset;

        protected void LateUpdate()
        {
            if (Singleton<PlayerCamera>.InstanceExists)
                transform.position = Singleton<PlayerCamera>.Instance.transform.position + offset;
        }
    }
}
