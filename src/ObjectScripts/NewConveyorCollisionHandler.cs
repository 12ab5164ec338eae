using UnityEngine;

namespace Game.ObjectScripts
{
    /// <summary>
    /// Sits on the belt's generated collider holder and hands its collisions to the belt.
    /// </summary>
    public class NewConveyorCollisionHandler : MonoBehaviour
    {
        public NewConveyorBelt cb;

        protected virtual void OnCollisionEnter(Collision col)
        {
            if (cb != null)
                cb.Collision(col);
        }
    }
}
