/*
 * Drives a pressable button that reports its held state to the programming system and fires an
 * event when pressed, with the press and release animation and sound mirrored on other clients by
 * RPC. StartPush and EndPush run on the pressing client, and the _Networked RPCs repeat only the
 * visuals and sound. The release animation waits in WaitForPush until the push animation stops,
 * and pushCoroutine lets a new press stop a pending release.
 */
using UnityEngine;
using Game.EntityFramework;
using Game.Programming;
using Game.Settings;
using Game.Utilities;
using System.Collections;

namespace Game.ObjectScripts
{
    public class Button : PlaceableObject
    {
        [Header("Button")]
        [SerializeField] protected Animation buttonAnimation;
        [SerializeField] protected AudioSource clickStartSource;
        [SerializeField] protected AudioSource clickEndSource;
        [SerializeField] protected MeshRenderer buttonRenderer;

        MVariable_Conditional isHeldDown;

        ButtonPushed onPushed;

        /// <summary>
        /// Pending release coroutine; cleared when the release plays and stopped by a new push, so
        /// a quick press, release and press does not play Release over Push.
        /// </summary>
        protected Coroutine pushCoroutine;

        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            isHeldDown = new MVariable_Conditional();
            isHeldDown.SetupVariable("Is held down?", "Is the button currently held down by a player?", this, false, false, true);

            onPushed = new ButtonPushed();
            onPushed.SetupEvent("On button pressed", "Executes when the button is initially pushed down.", this);
        }

        public void StartPush()
        {
            isHeldDown.SetValue(true, true);
            if(pushCoroutine != null)
            {
                StopCoroutine(pushCoroutine);
            }

            buttonAnimation.Play("Push");
            // Like the trap, this volume is divided by 100, so the effects setting is
            // scaled from its 0 to 100 range.
            clickStartSource.volume = 0.06f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
            clickStartSource.pitch = Random.Range(0.85f, 1.1f);
            clickStartSource.Play();

            // The pushed event fires only on the pressing client; StartPush_Networked does not
            // invoke it.
            onPushed.InvokeEvent(true);

            pView.RPC("StartPush_Networked", Photon.Pun.RpcTarget.Others, null);
        }

        [Photon.Pun.PunRPC]
        protected void StartPush_Networked()
        {
            if (pushCoroutine != null)
            {
                StopCoroutine(pushCoroutine);
            }

            buttonAnimation.Play("Push");
            clickStartSource.volume = 0.06f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
            clickStartSource.pitch = Random.Range(0.85f, 1.1f);
            clickStartSource.Play();
        }

        public void EndPush()
        {
            isHeldDown.SetValue(false, true);

            pushCoroutine = StartCoroutine(WaitForPush());

            pView.RPC("EndPush_Networked", Photon.Pun.RpcTarget.Others, null);
        }

        [Photon.Pun.PunRPC]
        protected void EndPush_Networked()
        {
            pushCoroutine = StartCoroutine(WaitForPush());
        }

        /// <summary>
        /// Waits frame by frame while any animation is playing, so a release that arrives mid-push
        /// plays Release only after Push has finished.
        /// </summary>
        IEnumerator WaitForPush()
        {
            while(buttonAnimation.isPlaying)
            {
                yield return new WaitForEndOfFrame();
            }

            buttonAnimation.Play("Release");
            clickEndSource.volume = 0.06f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
            clickEndSource.Play();
            pushCoroutine = null;
        }

        public class ButtonPushed : MEvent
        {
        }
    }
}
