/*
 * Animates a garage door open and closed from an 'Is open?' condition by scaling the door along
 * its local z axis: 1 when closed, 0.04 when open. A value change starts an interruptible lerp
 * coroutine and, on the master client, toggles a navmesh cut. Start and ObjectDataReceived instead
 * snap the door straight to the current state.
 */
using System.Collections;
using System.Collections.Generic;
using Game.EntityFramework;
using Game.Programming;
using Game.Saving;
using Game.Settings;
using Game.Utilities;
using Photon.Pun;
using Pathfinding;
using TMPro;
using UnityEngine;

namespace Game.ObjectScripts
{
    public class GarageDoor : PlaceableObject
    {
        [Header("References")]
        [SerializeField] protected Transform door;
        [SerializeField] protected AudioSource openDoorSound;
        [SerializeField] protected NavmeshCut nmCut;

        private MVariable_Conditional isOpen;

        /// <summary>
        /// The running scale lerp, kept so that a new open or close can stop it first; null when
        /// idle.
        /// </summary>
        private Coroutine lerpCoroutine;

        /// <summary>
        /// Seconds for a full travel between scale 0 and 1; the actual duration is scaled by the
        /// distance left to travel.
        /// </summary>
        private float openTime = 1.5f;

        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            isOpen = new MVariable_Conditional();
            isOpen.SetupVariable("Is open?", "Is the garage door open?", this, false, true, false);
            isOpen.onValueChanged += IsOpenChanged;
        }

        protected override void Start()
        {
            base.Start();
            
            if (PhotonNetwork.IsMasterClient)
            {
                if (isOpen.GetValue())
                {
                    door.transform.localScale = new Vector3(1, 1, .04f);
                }
                else
                {
                    door.transform.localScale = new Vector3(1, 1, 1);
                }
            }
        }

        protected void IsOpenChanged()
        {
            if (isOpen.GetValue())
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    // Disabling the cut while the door is open lets pathfinding route through the
                    // doorway; only the master client changes it.
                    nmCut.enabled = false;
                }

                Open();
            }
            else
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    nmCut.enabled = true;
                }

                Close();
            }
        }

        protected override void ObjectDataReceived()
        {
            base.ObjectDataReceived();

            if (isOpen.GetValue())
            {
                door.transform.localScale = new Vector3(1, 1, .04f);
            }
            else
            {
                door.transform.localScale = new Vector3(1, 1, 1);
            }
        }

        public void Open()
        {
            if (lerpCoroutine != null)
            {
                // Stopping the old lerp keeps two coroutines from writing the scale at once; the
                // new lerp starts from wherever the door is now.
                StopCoroutine(lerpCoroutine);
            }
            lerpCoroutine = StartCoroutine(LerpDoorToScale(.04f));
        }

        public void Close()
        {
            if (lerpCoroutine != null)
            {
                StopCoroutine(lerpCoroutine);
            }

            lerpCoroutine = StartCoroutine(LerpDoorToScale(1));
        }

        protected IEnumerator LerpDoorToScale(float newScale)
        {
            // The volume follows the effects setting: 0.2 at 100 and 0.1 at 50.
            openDoorSound.volume = .2f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
            openDoorSound.Play();

            float startScale = door.transform.localScale.z;

            // The duration is openTime times the distance: closed to open takes 1.5 × 0.96 = 1.44
            // s, and reversing from z 0.5 back to 1 takes 0.75 s. Equal start and target scales
            // skip the loop.
            for (float time = 0; time < openTime * Mathf.Abs(startScale - newScale); time += Time.deltaTime)
            {
                door.transform.localScale = new Vector3(1, 1, Mathf.Lerp(startScale, newScale, time / (openTime * Mathf.Abs(startScale - newScale))));
                yield return new WaitForEndOfFrame();
            }

            // The loop ends just short of t = 1, so the exact target is set before the handle is
            // cleared.
            door.transform.localScale = new Vector3(1, 1, newScale);
            lerpCoroutine = null;
        }
    }
}
