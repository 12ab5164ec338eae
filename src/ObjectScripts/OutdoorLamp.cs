/*
 * Runs a networked outdoor lamp whose light and lit material show only while it is both switched
 * on and powered. Update marks the power object active while the lamp is on and copies its
 * consumptionMet into hasPower every frame. UpdateVisuals reads both variables. ButtonPressed
 * toggles the state and sends it to the other clients through the SetIsOn RPC. Once per in-game
 * minute the master client drains the battery port, using a callback registered in Start and
 * removed in DestroyObject.
 */
using System;
using UnityEngine;
using Photon.Pun;
using Game.Utilities;
using Game.Player;
using Game.EntityFramework;
using Game.Networking;
using Game.Settings;
using Game.TimeManagement;
using Game.Programming;
using Game.Power;

namespace Game.ObjectScripts
{
    [System.Serializable]
    public class OutdoorLamp : PlaceableObject
    {
        [Header("References")]
        [SerializeField] protected Light light; //directly from unity
        [SerializeField] protected MeshRenderer lightRend;
        [SerializeField] protected Material lightOnMat;
        [SerializeField] protected Material lightOffMat;
        [SerializeField] protected Animation buttonAnim;
        [SerializeField] protected AudioSource buttonSound;
        [SerializeField] protected BatteryPort batteryPort;
        [SerializeField] protected PowerObject powerObj;
        //variables
        MVariable_Conditional isOn;
        MVariable_Conditional hasPower;

        protected override void Start ()
        {
            base.Start ();
            Singleton<TimeManager>.Instance.AddStaggeredMinCallback (MinPass);
        }
        [PunRPC]
        public override void DestroyObject (bool replicate = true)
        {
            Singleton<TimeManager>.Instance.RemoveStaggeredMinCallback (MinPass);
            base.DestroyObject (replicate);
        }
        protected override void SetupFunctionality ()
        {
            base.SetupFunctionality ();

            //setup variables
            isOn = new MVariable_Conditional ();
            isOn.SetupVariable ("Is on?", "Is the light currently switched on?", this, false, true, true);
            // Switching is the only change that redraws directly. Power changes redraw through
            // PowerRestored, PowerLost or SetIsOn.
            isOn.onValueChanged += UpdateVisuals;
            hasPower = new MVariable_Conditional ();
            hasPower.SetupVariable ("Has power?", "Does the light have sufficient power?", this, false, false, true);
        }
        protected override void Update ()
        {
            base.Update ();

            // Marks the load active while the lamp is on, then reads whether its consumption was
            // met into hasPower.
            powerObj.SetIsActive (isOn.GetValue (), true);

            //power
            hasPower.SetValue (powerObj.consumptionMet, false);
        }
        protected void MinPass ()
        {
            if (!PhotonNetwork.IsMasterClient) { return; }

            if (hasPower.GetValue () && isOn.GetValue ()) {
                // Takes one sixtieth of the maximum consumption per minute, so a consumption of 60
                // drains 1 each minute.
                batteryPort.DrainPower (powerObj.pMaxConsumption / 60f);
            }
        }
        protected void UpdateVisuals ()
        {
            // Guards calls that arrive before SetupFunctionality has created the variables.
            if (isOn == null || hasPower == null) { return; }
            //flip lights if on and powered
            if (isOn.GetValue () && hasPower.GetValue ()) {
                light.enabled = true;
                lightRend.material = lightOnMat;
            }
            else {
                light.enabled = false;
                lightRend.material = lightOffMat;
            }
        }
        [PunRPC]
        public void SetIsOn (bool _isOn, bool replicate = false)
        {
            isOn.SetValue (_isOn, replicate);
            UpdateVisuals ();

            // Receivers get replicate false, so they apply the change without sending it again.
            if (replicate) {
                pView.RPC ("SetIsOn", RpcTarget.Others, _isOn, false);
            }
        }
        public void ButtonPressed ()
        {
            SetIsOn (!isOn.GetValue (), true);

            //anim
            buttonAnim.Play ();
            //sound
            buttonSound.volume = 0.1f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
            // The click plays at 0.1 scaled by the effects volume percentage.
            buttonSound.Play ();
        }
        public void PowerRestored ()
        {
            // Only the master writes and replicates hasPower, but every client redraws.
            if (PhotonNetwork.IsMasterClient) {
                if (hasPower != null) {
                    hasPower.SetValue (true, true);
                }
            }
            UpdateVisuals ();
        }
        public void PowerLost ()
        {
            if (PhotonNetwork.IsMasterClient) {
                if (hasPower != null) {
                    hasPower.SetValue (false, true);
                }
            }
            UpdateVisuals ();
        }
    }
}
