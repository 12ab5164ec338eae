using UnityEngine;
using UnityEngine.Events;

namespace Game.Misc
{
    /// <summary>
    /// Hands each collider entering this object's trigger to the methods wired in the prefab, such
    /// as a trap's TriggerEnter or KillTriggerEnter on its root.
    /// </summary>
    public class TriggerEnterRelay : MonoBehaviour
    {
        [System.Serializable]
        public class ColliderEvent : UnityEvent<Collider>
        {
        }

        public ColliderEvent onTriggerEnter = new ColliderEvent();

        protected virtual void OnTriggerEnter(Collider other)
        {
            onTriggerEnter.Invoke(other);
        }
    }
}
