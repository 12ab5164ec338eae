/*
 * Toggles a hinged box lid open and closed on each interaction. It moves the hinge joint's spring
 * target and changes the interaction prompt to the opposite action. Opening also plays a sound at
 * a random pitch.
 */
using UnityEngine;
using Photon.Pun;
using Game.Player;
using Game.StorageUnitFramework;
using Game.EntityFramework;
using Game.Networking;
using Game.Utilities;
using Game.Combat;
using Game.Saving;
using Game.UI;
using Game.Settings;
using Game.Interaction;
using Game.TimeManagement;

namespace Game.Misc
{
    public class RadioTowerBox : MonoBehaviour
    {
        [SerializeField]
        protected InteractableObject intObj;

        [SerializeField]
        protected HingeJoint joint;

        [SerializeField]
        protected AudioSource openSound;

        protected bool isOpen;

        public void Interacted()
        {
            isOpen = !isOpen;

            if (isOpen)
            {
                intObj.SetActionTitle("close box");

                // JointSpring is a struct, so a new one is built with the current spring and
                // damper and assigned back; only the target angle changes, to -135 degrees for
                // open.
                JointSpring spring = new JointSpring
                {
                    spring = joint.spring.spring,
                    damper = joint.spring.damper,
                    targetPosition = -135
                };

                joint.spring = spring;

                openSound.pitch = Random.Range(0.8f, 1.1f);
                // Scales a base volume of 0.1 by the effects setting, read as a percentage; a
                // setting of 50 gives 0.05.
                openSound.volume = 0.1f * SettingsManager.Instance.effectsVolume / 100;
                openSound.Play();
            }

            else
            {
                intObj.SetActionTitle("open box");

                // A target of 0 swings the lid back to its closed angle; no sound plays on
                // closing.
                JointSpring spring = new JointSpring
                {
                    spring = joint.spring.spring,
                    damper = joint.spring.damper,
                    targetPosition = 0
                };

                joint.spring = spring;
            }
        }
    }
}
