using UnityEngine;
using UnityEngine.Events;

namespace Game.Misc
{
    /// <summary>
    /// Hands each collider entering (staying in, or leaving) this object's trigger, and each collision with it, to the methods
    /// wired in the prefab, such as a trap's TriggerEnter, KillTriggerEnter or ColEnter on its root.
    /// </summary>
    public class TriggerEnterRelay : MonoBehaviour
    {
        [System.Serializable]
        public class ColliderEvent : UnityEvent<Collider>
        {
        }

        public ColliderEvent onTriggerEnter = new ColliderEvent();
        public ColliderEvent onTriggerStay = new ColliderEvent();
        public ColliderEvent onTriggerExit = new ColliderEvent();

        [System.Serializable]
        public class CollisionEvent : UnityEvent<Collision>
        {
        }

        public CollisionEvent onCollisionEnter = new CollisionEvent();

        protected virtual void OnTriggerEnter(Collider other)
        {
            onTriggerEnter.Invoke(other);
        }

        protected virtual void OnTriggerStay(Collider other)
        {
            onTriggerStay.Invoke(other);
        }

        protected virtual void OnTriggerExit(Collider other)
        {
            onTriggerExit.Invoke(other);
        }

        protected virtual void OnCollisionEnter(Collision other)
        {
            onCollisionEnter.Invoke(other);
        }
    }
}
