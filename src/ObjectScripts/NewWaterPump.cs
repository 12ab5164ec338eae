/*
 * Runs a networked water pump. While it is switched on, has fuel or power and stands over a
 * collider tagged WaterSource, the master client raises a pump percentage over pumpTime seconds
 * and drains fuel in proportion, then trades one empty barrel in the inputs for one water item in
 * the output. SetupFunctionality creates the programmable variables and events, and Start then
 * wires the control panel switch to TurnOn and TurnOff and the inventory power callbacks to
 * SetHasFuel. Update drives the screen, the spinner and the pump each frame. At 100 percent, with
 * a barrel present and room in the output, it sends the CompleteFilling RPC to all clients, and
 * their coroutine pauses pumping, drains the water visual and resets progress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Game.Utilities;
using Game.EntityFramework;
using Game.Manufacturing;
using Game.Programming;
using Game.ColorTools;
using Game.Player;
using Game.Settings;
using Game.Audio;
using Game.Crafting;
using Game.TimeManagement;
using Game.Power;

namespace Game.ObjectScripts
{
    [System.Serializable]
    public class NewWaterPump : PlaceableObject
    {
        [Header("References")]
        [SerializeField] protected UniversalControlPanel ucp;
        /// <summary>
        /// Holds the empty barrels in its inputs, the water in its output and the fuel, and raises
        /// the power events that Start subscribes to.
        /// </summary>
        [SerializeField] protected ObjectInventory objInv;
        [SerializeField] protected UniversalLight uniLight;
        [SerializeField] protected ParticleSystem smokeParticles;
        [SerializeField] protected MachineSound sounds;
        /// <summary>
        /// Centre of the 1-unit sphere that CheckIsOnWater probes for water colliders.
        /// </summary>
        [SerializeField] protected Transform waterCheckPoint;
        [SerializeField] protected AudioSource fillSound;
        [SerializeField] protected Transform spinner;
        /// <summary>
        /// Its local z scale shows the water level, from 0 when empty to 1 when pumping reaches 100
        /// percent.
        /// </summary>
        [SerializeField] protected Transform water;
        [SerializeField] protected PowerObject powerObj;
        [SerializeField] protected MachinePowerType powerType;
        /// <summary>
        /// pumpTime is the number of seconds of running that takes pumpProgress from 0 to 100.
        /// </summary>
        [Header("Settings")]
        [SerializeField] protected float pumpTime = 16f;
        /// <summary>
        /// Fuel drained over one full pump cycle. For electric pumps Start overwrites it, and the
        /// coal attribute text shows it divided by 100.
        /// </summary>
        [SerializeField] protected float powerUsagePerItem = 50f;
        //variables
        MVariable_Conditional isOn;
        MVariable_Conditional hasBarrels;
        /// <summary>
        /// Ranges 0 to 100. Only the master client advances it, passing true to SetValue, and every
        /// client reads it for the visuals.
        /// </summary>
        MVariable_Percentage pumpProgress;
        MVariable_Conditional hasPower;
        //events
        PumpEvent pumpingComplete;
        PumpEvent fillingComplete;
        //props
        protected bool isOnWater;
        /// <summary>
        /// Runs from 0 to 1 and multiplies the spinner's rotation speed.
        /// </summary>
        protected float spinnerSpeed;
        /// <summary>
        /// True from the CompleteFilling RPC until its coroutine ends, and Update skips pumping
        /// while it is set.
        /// </summary>
        protected bool isFilling;

        protected override void SetupFunctionality ()
        {
            base.SetupFunctionality ();

            //setup variables
            isOn = new MVariable_Conditional ();
            isOn.SetupVariable ("Is on?", "Is the machine currently on?", this, false, true, true);
            // Keeps the panel switch in step when the value is changed from outside the panel,
            // such as by programming.
            isOn.onValueChanged += delegate { ucp.SetIsOn (isOn.GetValue ()); };
            isOn.onValueChanged += UpdateVisuals;
            hasBarrels = new MVariable_Conditional ();
            hasBarrels.SetupVariable ("Has barrels?", "Does the machine currently have at least one empty barrel? This is required for filling to commence.", this, false, false, true);
            pumpProgress = new MVariable_Percentage ();
            pumpProgress.SetupVariable ("Pump progress", "The current pump progress expressed as a percentage.", this, 0f, false, true);
            hasPower = new MVariable_Conditional ();
            hasPower.SetupVariable ("Has fuel/power?", "Does the machine currently have sufficient fuel/power?", this, false, false, true);

            //setup events
            pumpingComplete = new PumpEvent ();
            pumpingComplete.SetupEvent ("On pumping complete", "This executes when pumping is complete and barrel filling is ready to begin.", this);
            fillingComplete = new PumpEvent ();
            fillingComplete.SetupEvent ("On filling complete", "This executes when a barrel has successfully been filled.", this);
        }
        protected override void Start ()
        {
            base.Start ();

            //ucp events
            ucp.SetPowerTextActive (true);
            ucp.onSwitchOn += TurnOn;
            ucp.onSwitchOff += TurnOff;
            //inv events
            objInv.onPowerInserted += UpdateVisuals;
            objInv.onPowerRestored += delegate { SetHasFuel (true); };
            objInv.onPowerDepleted += delegate { SetHasFuel (false); };

            // With loadedAsCreation set, the pump starts with hasPower false and the power notice
            // shown.
            if (loadedAsCreation) {
                SetHasFuel (false);
            }

            UpdateVisuals ();
            // Only the master client reasserts the panel's on state at start.
            if (PhotonNetwork.IsMasterClient && isOn.GetValue ()) {
                ucp.SetIsOn (true);
            }
            if (hasPower.GetValue ()) {
                ucp.SetPowerTextActive (false);
            }
            // Water detection is polled twice a second rather than every frame.
            InvokeRepeating ("CheckIsOnWater", 0f, 0.5f);

            if (powerType == MachinePowerType.Electric) {
                // Spreads the maximum consumption over one pump cycle. For example,
                // pMaxConsumption 100, pumpTime 16 and a day length of 64 give 100 * 16 / 160 = 10
                // per item.
                powerUsagePerItem = powerObj.pMaxConsumption * (pumpTime / (Singleton<GameManager>.Instance.ingameDayLength * 2.5f));
            }
        }
        public override void ResetObjectForCreation ()
        {
            base.ResetObjectForCreation ();
            // Clears power, progress and the filling flag so a fresh creation starts idle.
            hasPower.SetValue (false, false);
            pumpProgress.SetValue (0f, false);
            isFilling = false;
        }
        protected override void SetupAttributes ()
        {
            base.SetupAttributes ();

            if (powerType == MachinePowerType.Coal) {
                // Coal shows powerUsagePerItem divided by 100 and petrol shows it raw in litres,
                // so 50 reads "0.5" for coal and "50L" for petrol. Electric pumps add no usage
                // line.
                objectAttributes.Add (new ObjectAttribute (Singleton<ObjectManager>.Instance.attributeIcon_Power, "Coal usage: " + (powerUsagePerItem / 100f).ToString () + " / item", new Color32 (44, 50, 58, 255), new Color32 (225, 225, 230, 255)));
            }
            else if (powerType == MachinePowerType.Petrol) {
                objectAttributes.Add (new ObjectAttribute (Singleton<ObjectManager>.Instance.attributeIcon_Power, "Petrol usage: " + (powerUsagePerItem).ToString () + "L / item", new Color32 (44, 50, 58, 255), new Color32 (225, 225, 230, 255)));
            }

            objectAttributes.Add (new ObjectAttribute (Singleton<ObjectManager>.Instance.attributeIcon_Production, "Pump time: " + (pumpTime).ToString () + "s", new Color32 (44, 50, 58, 255), new Color32 (225, 225, 230, 255)));
        }
        protected override void ObjectDataReceived ()
        {
            base.ObjectDataReceived ();
            // Received state may have changed isOn or hasPower, so the light, screen and smoke are
            // redrawn.
            UpdateVisuals ();
        }
        protected override void Update ()
        {
            base.Update ();

            if (powerObj != null) {
                // The power object's active flag follows the switch every frame.
                powerObj.SetIsActive (isOn.GetValue (), false);
            }
            //spinner
            if (hasPower.GetValue () && isOn.GetValue () && pumpProgress.GetValue () < 100f) {
                // The speed ramps by 1 per second, taking one second to reach full speed or to
                // stop. At full speed the spinner turns 180 degrees per second.
                spinnerSpeed = Mathf.Clamp (spinnerSpeed + 1f * Time.deltaTime, 0f, 1f);
                sounds.Startup ();
            }
            else {
                spinnerSpeed = Mathf.Clamp (spinnerSpeed - 1f * Time.deltaTime, 0f, 1f);
                sounds.Shutdown ();
            }
            //has barrels
            if (hasBarrels.GetValue ()) {
                if (objInv.GetItemAmountInInputs ("Components/EmptyBarrel/EmptyBarrel") == 0) {
                    hasBarrels.SetValue (false, false);
                }
            }
            else {
                if (objInv.GetItemAmountInInputs ("Components/EmptyBarrel/EmptyBarrel") > 0) {
                    hasBarrels.SetValue (true, false);
                }
            }

            //pump
            if (isOn.GetValue ()) {
                if (hasPower.GetValue ()) {
                    ucp.SetPowerTextActive (false);
                    if (!isFilling) {
                        if (isOnWater) {
                            ucp.HideScreenError ();

                            // Each frame adds 100 / pumpTime * deltaTime, so with pumpTime 16
                            // progress grows 6.25 percent per second.
                            if (PhotonNetwork.IsMasterClient) {
                                float lastPumpProgress = pumpProgress.GetValue ();
                                pumpProgress.SetValue (pumpProgress.GetValue () + ((100f / pumpTime) * Time.deltaTime), true);

                                // Fuel drains only while the previous value was below 100, so a
                                // full pump waiting for a barrel or output space stops consuming.
                                // Over one cycle the drain totals about powerUsagePerItem.
                                if (lastPumpProgress < 100f) {
                                    objInv.DrainFuel ((powerUsagePerItem / pumpTime) * Time.deltaTime, true);
                                }

                                // Testing the crossing fires pumpingComplete once per cycle, in
                                // the frame progress first reaches 99.9.
                                if (pumpProgress.GetValue () >= 99.9f && lastPumpProgress < 99.9f) {
                                    pumpingComplete.InvokeEvent (true);
                                }
                            }

                            // Every client scales the water from the replicated progress.
                            water.localScale = new Vector3 (1f, 1f, pumpProgress.GetValue () / 100f);

                            // At 100 percent pumping holds until a barrel is present and the
                            // output accepts water. Otherwise the screen shows the reason.
                            if (pumpProgress.GetValue () >= 100f) {
                                if (objInv.GetItemAmountInInputs ("Components/EmptyBarrel/EmptyBarrel") > 0) {
                                    if (objInv.Output_CanItemBeInserted ("Components/Water/Water")) {
                                        ucp.HideScreenError ();
                                        if (PhotonNetwork.IsMasterClient) {
                                            // The barrel is removed on the master before the RPC.
                                            // RpcTarget.All includes the master, so every client
                                            // runs the fill animation.
                                            objInv.RemoveAmountOfItem ("Components/EmptyBarrel/EmptyBarrel", 1, true);
                                            pView.RPC ("CompleteFilling", RpcTarget.All);
                                        }
                                    }
                                    else {
                                        ucp.SetProgressBarOff ();
                                        ucp.ShowScreenError ("OUTPUT FULL");
                                    }
                                }
                                else {
                                    ucp.SetProgressBarOff ();
                                    ucp.ShowScreenError ("INSERT EMPTY BARREL");
                                }
                            }
                            else {
                                ucp.SetProgressBarOn ("PUMP PROGRESS");
                                ucp.SetProgressBarValue (pumpProgress.GetValue () / 100f);
                                objInv.SetProgress (pumpProgress.GetValue ());
                            }
                        }
                        else {
                            // Progress is kept while no water is found, and pumping resumes from
                            // it.
                            ucp.ShowScreenError ("NO WATER DETECTED");
                        }
                    }
                    else {
                        // While filling, the coroutine owns the progress bar, so only the error is
                        // cleared.
                        ucp.HideScreenError ();
                    }
                }
                else {
                    // Without power the error is cleared and the power notice is shown instead.
                    ucp.HideScreenError ();
                    ucp.SetPowerTextActive (true);
                }
            }

            //spinner
            spinner.transform.Rotate (0f, 0f, 180f * Time.deltaTime * spinnerSpeed, Space.Self);
        }
        protected virtual void TurnOn ()
        {
            // Sets the value locally, then broadcasts SetIsOn to every client, the caller
            // included, so the panel and visuals update everywhere.
            isOn.SetValue (true, false);
            pView.RPC ("SetIsOn", RpcTarget.All, true);
        }
        protected virtual void TurnOff ()
        {
            isOn.SetValue (false, false);
            pView.RPC ("SetIsOn", RpcTarget.All, false);
        }
        /// <summary>
        /// RPC receiver for TurnOn and TurnOff. It writes the value locally and refreshes the panel
        /// and visuals.
        /// </summary>
        [PunRPC]
        protected virtual void SetIsOn (bool _isOn)
        {
            isOn.SetValue (_isOn, false);
            ucp.SetIsOn (_isOn);
            UpdateVisuals ();
        }
        /// <summary>
        /// Called from the inventory power callbacks. The power notice shows exactly when there is
        /// no fuel.
        /// </summary>
        protected void SetHasFuel (bool hasFuel)
        {
            hasPower.SetValue (hasFuel, false);
            ucp.SetPowerTextActive (!hasFuel);
            UpdateVisuals ();
        }
        /// <summary>
        /// The light is green when on and powered, red when on without power and off otherwise.
        /// Smoke plays only on non-electric pumps that can produce.
        /// </summary>
        protected virtual void UpdateVisuals ()
        {
            bool canProduce = false;
            if (isOn.GetValue ()) {
                if (hasPower.GetValue ()) {
                    uniLight.SetColor (UniversalLight.Color.Green);
                    canProduce = true;
                }
                else {
                    uniLight.SetColor (UniversalLight.Color.Red);
                }
                ucp.SetScreenOn (true);
            }
            else {
                uniLight.SetColor (UniversalLight.Color.Off);
                ucp.SetScreenOn (false);
            }

            //particles
            if (powerType != MachinePowerType.Electric) {
                if (canProduce) {
                    smokeParticles.Play ();
                }
                else {
                    smokeParticles.Stop ();
                }
            }
        }
        protected void CheckIsOnWater ()
        {
            // Any collider tagged WaterSource within 1 unit of the check point counts, and the
            // first match ends the search.
            Collider[] cols = Physics.OverlapSphere (waterCheckPoint.position, 1f);
            for (int i = 0; i < cols.Length; i++) {
                if (cols[i].tag == "WaterSource") {
                    isOnWater = true;
                    return;
                }
            }

            isOnWater = false;
        }
        /// <summary>
        /// Runs on every client through the RPC. Setting isFilling first stops Update from pumping
        /// during the animation.
        /// </summary>
        [PunRPC]
        protected void CompleteFilling ()
        {
            isFilling = true;
            StartCoroutine (CompleteFilling_Process ());
        }
        protected IEnumerator CompleteFilling_Process ()
        {
            // The fill animation lasts two seconds.
            float fillTime = 2f;

            // Scales a base of 0.1 by the effects volume percentage, so a setting of 80 gives
            // 0.08.
            fillSound.volume = 0.1f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
            fillSound.Play ();

            // The loop steps once per frame. The bar rises from 0 to 1 while the water scale falls
            // from 1 to 0.
            for (float i = 0f; i < fillTime; i += Time.deltaTime) {
                ucp.SetProgressBarOn ("FILLING BARREL...");
                ucp.SetProgressBarValue (i / fillTime);
                water.localScale = new Vector3 (1f, 1f, 1f - (i / fillTime));
                yield return new WaitForSeconds (0f);
            }
            // The loop ends just short of fillTime, so the water is snapped fully empty here.
            water.localScale = new Vector3 (1f, 1f, 0f);

            // Only the master inserts the water, plays the networked click to all clients and
            // fires fillingComplete, so each happens once.
            if (PhotonNetwork.IsMasterClient) {
                objInv.Output_InsertItem ("Components/Water/Water", 1, 100f, true);

                Singleton<AudioManager>.Instance.PlayEffectSound (transform.position, "glossy_click_10", 0.1f, 1.2f, 2f, 100f, RpcTarget.All);
                fillingComplete.InvokeEvent (true);
            }

            // Every client resets progress locally, and pumping restarts on the next frame.
            pumpProgress.SetValue (0f, false);
            isFilling = false;
        }

        /// <summary>
        /// Adds nothing to MEvent, and serves as the type of the two pump events.
        /// </summary>
        public class PumpEvent : MEvent
        {
            public PumpEvent ()
            {
            }
        }
    }
}
