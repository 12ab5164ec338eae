/*
 * Raises onJointBreak and removes itself when Unity reports that the ConfigurableJoint broke, or
 * when Update finds no ConfigurableJoint left on the GameObject.
 */
using UnityEngine;

namespace Game.Welding
{
    public class OnJointBreakHandler : MonoBehaviour
    {
        public System.Action onJointBreak;

        protected void Update()
        {
            if (!(bool)GetComponent<ConfigurableJoint>())
            {
                Destroy();
            }
        }

        private void OnJointBreak(float breakForce)
        {
            Destroy();
        }

        protected void Destroy()
        {
            onJointBreak?.Invoke();
            Destroy(this);
        }
    }
}
