/*
 * Passes trigger entries to the onTrigger callback at most once per frame. The colliding flag
 * blocks repeat entries until LateUpdate clears it.
 */
using UnityEngine;

namespace Game.Misc
{
    public class OnTriggerEnterHandler : MonoBehaviour
    {
        public System.Action onTrigger;
        protected bool colliding;

        protected virtual void OnTriggerEnter(Collider other)
        {
            if (colliding)
                return;

            colliding = true;

            onTrigger?.Invoke();
        }

        protected virtual void LateUpdate()
        {
            colliding = false;
        }
    }
}
