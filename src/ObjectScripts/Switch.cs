/*
 * A placeable switch that keeps an on/off conditional variable and raises an "On switched" event
 * each time it is toggled. ToggleSwitch flips the value, plays the matching animation and a click
 * with a randomized pitch, updates the prompt, fires the event and then asks other clients to play
 * the same feedback. Those clients decide on or off from their own current value. After loading,
 * the stored value is applied silently, setting the animation and prompt without any sound.
 */
using Game.EntityFramework;
using Game.Programming;
using Game.Settings;
using Game.Utilities;
using Photon.Pun;
using UnityEngine;
using Game.Interaction;

namespace Game.ObjectScripts
{
    public class Switch : PlaceableObject
    {
        #region VARIABLES

        [Header("Switch")]
        [SerializeField] protected Animation switchAnimation;
        [SerializeField] protected AudioSource clickStartSource;
        [SerializeField] protected AudioSource clickEndSource;
        [SerializeField] protected MeshRenderer switchRenderer;
        [SerializeField] protected InteractableObject switchInteractable;

        /// <summary>
        /// Holds the switch state; every visual and audio branch below reads it.
        /// </summary>
        private MVariable_Conditional isOn;
        /// <summary>
        /// Raised only from ToggleSwitch, on the client that toggled.
        /// </summary>
        private Switched onSwitched;

        #endregion VARIABLES

        #region CUMULATIVE FUNCTIONALITY

        /// <summary>
        /// Registers the state variable, starting off, and the event that fires on every toggle in
        /// either direction.
        /// </summary>
        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            isOn = new MVariable_Conditional();
            isOn.SetupVariable("Is on?", "Is the switch currently in it's 'on' state?", this, false);

            onSwitched = new Switched();
            onSwitched.SetupEvent("On switched", "This will execute when the switch is turned on OR off.", this);
        }

        #endregion CUMULATIVE FUNCTIONALITY

        #region GENERACTIVE

        /// <summary>
        /// Re-applies the loaded value so the animation pose and prompt match it; no click is
        /// played.
        /// </summary>
        public override void LoadingComplete()
        {
            base.LoadingComplete();

            SetIsOn_Networked(isOn.GetValue());
        }

        #endregion GENERACTIVE

        #region INTERACTIVE

        /// <summary>
        /// The new state is the inverse of the current one. Turning on plays "TurnOn" and the start
        /// click with a pitch between 1.0 and 1.15; turning off plays "TurnOff" and the end click
        /// with a pitch between 0.85 and 1.0.
        /// </summary>
        public void ToggleSwitch()
        {
            bool result = !isOn.GetValue();
            isOn.SetValue(result, true);

            if (result)
            {
                switchAnimation.Stop();
                switchAnimation.Play("TurnOn");

                // Base volume 0.05 scaled by the effects setting out of 100: a setting of 80 gives
                // 0.04.
                clickStartSource.volume = 0.05f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
                clickStartSource.pitch = Random.Range(1.0f, 1.15f);
                clickStartSource.Play();

                switchInteractable.SetActionTitle("switch off");
            }
            else
            {
                switchAnimation.Stop();
                switchAnimation.Play("TurnOff");

                clickEndSource.volume = 0.05f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
                clickEndSource.pitch = Random.Range(0.85f, 1.0f);
                clickEndSource.Play();

                switchInteractable.SetActionTitle("switch on");
            }

            onSwitched.InvokeEvent();

            // Sent only to other clients, after the local event has fired.
            pView.RPC("ToggleSwitch_Networked", RpcTarget.Others);
        }

        /// <summary>
        /// Plays the same feedback without flipping anything; the branch follows this client's
        /// current value of isOn.
        /// </summary>
        [PunRPC]
        protected void ToggleSwitch_Networked()
        {
            if (isOn.GetValue())
            {
                switchAnimation.Stop();
                switchAnimation.Play("TurnOn");

                clickStartSource.volume = 0.05f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
                clickStartSource.pitch = Random.Range(1.0f, 1.15f);
                clickStartSource.Play();

                switchInteractable.SetActionTitle("switch off");
            }
            else
            {
                switchAnimation.Stop();
                switchAnimation.Play("TurnOff");

                clickEndSource.volume = 0.05f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
                clickEndSource.pitch = Random.Range(0.85f, 1.0f);
                clickEndSource.Play();

                switchInteractable.SetActionTitle("switch on");
            }
        }

        /// <summary>
        /// Sets the value locally with false as the second argument and then shows the matching
        /// pose and prompt, with no sound and no event.
        /// </summary>
        [PunRPC]
        protected void SetIsOn_Networked(bool _isOn)
        {
            isOn.SetValue(_isOn, false);

            if (isOn.GetValue())
            {
                switchAnimation.Stop();
                switchAnimation.Play("TurnOn");

                switchInteractable.SetActionTitle("switch off");
            }
            else
            {
                switchAnimation.Stop();
                switchAnimation.Play("TurnOff");

                switchInteractable.SetActionTitle("switch on");
            }
        }

        #endregion INTERACTIVE

        #region CLASSES
        /// <summary>
        /// Empty subclass that gives the toggle event its own type.
        /// </summary>
        public class Switched : MEvent
        {
        }

        #endregion CLASSES
    }
}
