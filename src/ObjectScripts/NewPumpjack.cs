/*
 * Runs an oil pump that turns fuel into filled barrels. While the machine is on, has fuel and
 * CheckIsOnOil (polled every half second) finds an oil source, the master client raises
 * pumpProgress from 0 to 100 over pumpTime seconds and drains fuel at a matching rate. At 100, if
 * there is an empty barrel in the inputs and room in the output, the master takes one barrel and
 * sends CompleteFilling to all clients. That RPC sets isFilling and runs a two-second coroutine,
 * after which the master adds one oil item and every client resets progress. Update and
 * UpdateVisuals keep the light, screen, smoke, sound and animation in line with isOn and hasPower.
 */
using UnityEngine;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using Game.EntityFramework;
using Game.Interaction;
using Game.Audio;
using Game.StorageUnitFramework;
using System.Linq;
using Game.Power;
using FluffyUnderware.Curvy;
using Game.Utilities;
using Game.Programming;
using Game.Manufacturing;
using Game.Settings;

namespace Game.ObjectScripts
{
    public class NewPumpjack : PlaceableObject
    {
        [Header("References")]
        [SerializeField] protected UniversalControlPanel ucp;
        [SerializeField] protected ObjectInventory objInv;
        [SerializeField] protected UniversalLight uniLight;
        [SerializeField] protected ParticleSystem smokeParticles;
        [SerializeField] protected MachineSound sounds;
        [SerializeField] protected Transform oilCheckPoint;
        [SerializeField] protected Animation anim;
        [SerializeField] protected AudioSource upSound;
        [SerializeField] protected AudioSource downSound;
        [SerializeField] protected AudioSource fillSound;
        [SerializeField] protected PowerObject powerObj;
        [SerializeField] protected MachinePowerType powerType;
        
        [Header("Settings")]
        [SerializeField] protected float pumpTime = 16f;
        /// <summary>
        /// Fuel drained over one full pump cycle. For electric machines Start overwrites it. The
        /// coal attribute shows it divided by 100, so 50 reads as 0.5 per item.
        /// </summary>
        [SerializeField] protected float powerPerItem = 50f;


        //Variables
        MVariable_Conditional isOn;
        /// <summary>
        /// Mirrors whether the inputs hold at least one empty barrel. Update rewrites it only when
        /// that changes.
        /// </summary>
        MVariable_Conditional hasBarrels;
        /// <summary>
        /// Ranges from 0 to 100. Only the master advances it, and CompleteFilling_Process sets it
        /// back to 0.
        /// </summary>
        MVariable_Percentage pumpProgress;

        MVariable_Conditional hasPower;


        //Events

        PumpEvent pumpingComplete;
        PumpEvent fillingComplete;

        public class PumpEvent : MEvent {}
        

        /// <summary>
        /// Refreshed by CheckIsOnOil every 0.5 s. While it is false, pumping stalls with a NO OIL
        /// DETECTED error.
        /// </summary>
        protected bool isOnOil = false;
        /// <summary>
        /// Playback speed of the pump loop, from 0 to 1. Update eases it up or down by one unit per
        /// second, so the motion starts and stops over about a second.
        /// </summary>
        protected float pumpAnimSpeed = 0;
        /// <summary>
        /// True from the CompleteFilling RPC until its coroutine ends. While it is set, Update
        /// skips both pumping and the barrel check.
        /// </summary>
        protected bool isFilling = false;

        #region Setup
        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            //Variables
                isOn = new MVariable_Conditional();
                    isOn.SetupVariable("Is on?", "Is the machine currently on?", this, false);
                    // Keeps the panel switch matching the variable whenever its value changes,
                    // whatever set it.
                    isOn.onValueChanged += () => { ucp.SetIsOn(isOn.GetValue()); };
                    isOn.onValueChanged += UpdateVisuals; 



                hasBarrels = new MVariable_Conditional();
                    hasBarrels.SetupVariable("Has barrels?", "Does the machine currently have at least one empty barrel? This is required for filling to commence.", this, false, false, true);
                
                
                
                pumpProgress = new MVariable_Percentage();
                    pumpProgress.SetupVariable("Pump progress", "The current pump progress expressed as a percentage.", this, 0, false, true);


                
                hasPower = new MVariable_Conditional();
                    hasPower.SetupVariable("Has fuel/power?", "Does the machine currently have sufficient fuel/power?", this, false, false, true);
           
                
                
            //Events
                pumpingComplete = new PumpEvent();
                    pumpingComplete.SetupEvent("On pumping complete", "This executes when pumping is complete and barrel filling is ready to begin.", this);

                fillingComplete = new  PumpEvent();
                    fillingComplete.SetupEvent("On filling complete", "This executes when a barrel has successfully been filled.", this);
        }

        #endregion



        protected override void Start()
        {

            base.Start();

            // Shows the power text until the fuel state is known. It is hidden again below if the
            // loaded state already has power.
            ucp.SetPowerTextActive(true);
            ucp.onSwitchOn += TurnOn;
            ucp.onSwitchOff += TurnOff;

            objInv.onPowerInserted += UpdateVisuals;
            // Inventory fuel events drive hasPower, and SetHasFuel also flips the power text.
            objInv.onPowerRestored += () => { SetHasFuel(true); };
            objInv.onPowerDepleted += () => { SetHasFuel(false); };

            // A freshly created machine starts without fuel, whatever hasPower held before.
            if (loadedAsCreation) SetHasFuel(false);

            UpdateVisuals();

            if(PhotonNetwork.IsMasterClient)
            {
                if(isOn.GetValue()) ucp.SetIsOn(true); //If the machine is meant to be on, this ensures the procedure that turns it on is run for other players.
            }


            if(hasPower.GetValue()) ucp.SetPowerTextActive(false);


            // The loop always plays. pumpAnimSpeed, applied at the end of Update, decides whether
            // it visibly moves, and a speed of 0 freezes it.
            anim.Play("pumpjack_pumploop");

            // Checks for oil immediately and then every 0.5 seconds instead of every frame.
            InvokeRepeating("CheckIsOnOil", 0.0f, 0.5f);


            // Electric cost scales max consumption by pumpTime over 2.5 times ingameDayLength.
            // With pMaxConsumption 100, ingameDayLength 1200 and pumpTime 16, powerPerItem = 100 *
            // 16 / 3000 ≈ 0.53.
            if(powerType == MachinePowerType.Electric) powerPerItem = powerObj.pMaxConsumption * (pumpTime / (Singleton<GameManager>.Instance.ingameDayLength * 2.5f));



        }

        public override void ResetObjectForCreation() 
        {
            base.ResetObjectForCreation();

            // Clears power, progress and any fill in progress, so a new placement starts idle.
            hasPower.SetValue(false, false);
            pumpProgress.SetValue(0, false);
            isFilling = false;
        }

        #region RPCs & Calls

        protected override void SetupAttributes()
        {
            base.SetupAttributes();

            // Coal is shown as powerPerItem/100 per item and petrol as powerPerItem litres.
            // Electric machines get no usage line.
            if(powerType == MachinePowerType.Coal) 
                objectAttributes.Add(
                new ObjectAttribute(
                    Singleton<ObjectManager>.Instance.attributeIcon_Power,
                    "Coal usage: " + (powerPerItem / 100f) + " / item",
                    new Color32(44, 50, 58, 255),
                    new Color32(225, 225, 230, 255)
                ));
            else if(powerType == MachinePowerType.Petrol) 
                objectAttributes.Add(
                new ObjectAttribute(
                    Singleton<ObjectManager>.Instance.attributeIcon_Power,
                    "Petrol usage: " + powerPerItem + "L / item",
                    new Color32(44, 50, 58, 255),
                    new Color32(225, 225, 230, 255)
                ));

            objectAttributes.Add(
                new ObjectAttribute(
                    Singleton<ObjectManager>.Instance.attributeIcon_Production,
                    "Pump time: " + pumpTime + "s",
                    new Color32(44, 50, 58, 255),
                    new Color32(225, 225, 230, 255)
                ));
        }

        protected override void ObjectDataReceived() //Runs when the object needs to be updated to join conditions.
        {
            base.ObjectDataReceived();
            // Reapplies the light, screen, smoke and power text from the received variable values.
            UpdateVisuals();
        }


        #endregion


        protected override void Update()
        {
            base.Update(); 

            // The power object is active whenever the switch is on, whether or not there is fuel.
            if(powerObj != null) powerObj.SetIsActive(isOn.GetValue());

            // Animation and sound run only while the machine is powered, on and below 100 percent.
            // At 100 they wind down while the machine waits for a barrel.
            if(hasPower.GetValue() && isOn.GetValue() && pumpProgress.GetValue() < 100)
            {
                pumpAnimSpeed = Mathf.Clamp(pumpAnimSpeed + 1f * Time.deltaTime, 0f, 1f);

                sounds.Startup();
            }
            else
            {
                pumpAnimSpeed = Mathf.Clamp(pumpAnimSpeed - 1f * Time.deltaTime, 0f, 1f);

                sounds.Shutdown();
            }


            if(hasBarrels.GetValue()) //Ensures there are still one or more empty barrels.
            { 
                if(objInv.GetItemAmountInInputs("Components/EmptyBarrel/EmptyBarrel") == 0) //If there are no empty barrels...
                {
                    hasBarrels.SetValue(false, false);
                } 

            }
            else
            {
                // Rechecked every frame, so inserting a barrel flips the variable on the next
                // frame.
                if(objInv.GetItemAmountInInputs("Components/EmptyBarrel/EmptyBarrel") > 0) hasBarrels.SetValue(true, false);
            }


            if(isOn.GetValue())
            {
                if(hasPower.GetValue())
                {       
                    ucp.SetPowerTextActive(false);
                    
                    if(isFilling)
                    {
                        ucp.HideScreenError();
                    }
                    else if(isOnOil)
                    {
                        ucp.HideScreenError();

                        // Only the master advances progress and drains fuel. Other clients only
                        // read the value it sets.
                        if(PhotonNetwork.IsMasterClient && pumpProgress.GetValue() < 100)
                        {
                            float oldVal = pumpProgress.GetValue();
                            
                            // Adds 100/pumpTime percent per second. With pumpTime 16 that is 6.25
                            // per second, so a cycle takes about 16 seconds.
                            pumpProgress.SetValue(pumpProgress.GetValue() + (100f / pumpTime) * Time.deltaTime, true);
                            // Drains powerPerItem/pumpTime per second, so a full cycle costs
                            // powerPerItem in total. For example, 50/16 = 3.125 per second.
                            objInv.DrainFuel((powerPerItem / pumpTime) * Time.deltaTime, true);

                            // The oldVal check makes the event fire once, on the frame progress
                            // crosses 99.9, and not on every later frame.
                            if(pumpProgress.GetValue() >= 99.9f && oldVal < 99.9f) pumpingComplete.InvokeEvent();
                        }


                        // Every client checks barrels and output space to show the right error,
                        // but only the master acts on them.
                        if(pumpProgress.GetValue() >= 100)
                        {
                            if(objInv.GetItemAmountInInputs("Components/EmptyBarrel/EmptyBarrel") > 0) //Ensures there is at least one empty barrel in the input inventory.
                            {
                                if(objInv.Output_CanItemBeInserted("Components/Oil/Oil"))
                                {
                                    ucp.HideScreenError();

                                    if(PhotonNetwork.IsMasterClient)
                                    {
                                        // The barrel is consumed up front on the master. The oil
                                        // item is added only after the fill coroutine finishes.
                                        objInv.RemoveAmountOfItem("Components/EmptyBarrel/EmptyBarrel", 1);
                                        pView.RPC("CompleteFilling", RpcTarget.All);
                                    }
                                }
                                else
                                {
                                    ucp.SetProgressBarOff();
                                    ucp.ShowScreenError("OUTPUT FULL");
                                }
                                
                            }
                            else
                            {
                                ucp.SetProgressBarOff();
                                ucp.ShowScreenError("INSERT EMPTY BARREL");
                            }
                            
                        }
                        else //Sets the progress bar to display current pump progress.
                        {
                            ucp.SetProgressBarOn("PUMP PROGRESS");
                            ucp.SetProgressBarValue(pumpProgress.GetValue() / 100f);
                            
                            objInv.SetProgress(pumpProgress.GetValue());
                        }
                    }
                    else
                    {
                        // Reached when the machine is on and powered but no OilSource collider is
                        // near oilCheckPoint. Progress is held where it is.
                        ucp.ShowScreenError("NO OIL DETECTED");
                    }
                }
                else
                {
                    // Without power the error is cleared, so the power text alone explains the
                    // stall.
                    ucp.HideScreenError();

                    ucp.SetPowerTextActive(true);
                }
            }


            anim["pumpjack_pumploop"].speed = pumpAnimSpeed;
         
        }

        #region On/Off Logic

        protected virtual void TurnOn()
        {
            // Set locally first, then the RPC repeats the change, panel state and visuals on every
            // client.
            isOn.SetValue(true, false);

            pView.RPC("SetIsOn", RpcTarget.All, true);
        }

        protected virtual void TurnOff()
        {
            isOn.SetValue(false, false);

            pView.RPC("SetIsOn", RpcTarget.All, false);
        }


        /// <summary>
        /// Runs on every client and also sets the panel switch, so remote players see it move.
        /// </summary>
        [PunRPC] protected virtual void SetIsOn(bool _isOn)
        {
            isOn.SetValue(_isOn, false);
            ucp.SetIsOn(_isOn);

            UpdateVisuals();
        }

        protected void SetHasFuel(bool hasFuel)
        {
            hasPower.SetValue(hasFuel, false);
            ucp.SetPowerTextActive(!hasFuel);
        }

        #endregion

        protected virtual void UpdateVisuals() 
        {
            // True only when the machine is on and powered. It drives the smoke for fuel-burning
            // types.
            bool isProcessing = false;

            if(isOn.GetValue())
            {
                if(hasPower.GetValue())
                {
                    uniLight.SetColor(UniversalLight.Color.Green);
                    
                    isProcessing = true;
                }
                else uniLight.SetColor(UniversalLight.Color.Red);


                ucp.SetScreenOn(true);
            }
            else 
            {
                uniLight.SetColor(UniversalLight.Color.Off);
                ucp.SetScreenOn(false);
            }

            // Electric pumps never start or stop the smoke.
            if(powerType != MachinePowerType.Electric)
            {
                if(isProcessing) smokeParticles.Play();
                else smokeParticles.Stop();
            }

            

            ucp.SetPowerTextActive(!hasPower.GetValue());
        }

        protected void CheckIsOnOil()
        {
            // Any collider within 1 unit of oilCheckPoint that carries the OilSource tag counts,
            // and the first match ends the search.
            Collider[] hits = Physics.OverlapSphere(oilCheckPoint.position, 1f);

            foreach(Collider hit in hits) 
            {
                if(hit.tag == "OilSource")
                {
                    isOnOil = true;
                    return;
                }
            }

            isOnOil = false;
        }


        public void PlayUpSound()
        {
            // Scales a base of 0.1 by the effects volume percentage. At 80 that gives 0.1 * 80 /
            // 100 = 0.08.
            upSound.volume = 0.1f * Singleton<SettingsManager>.Instance.effectsVolume/100;
            upSound.Play();
        }

        public void PlayDownSound()
        {
            downSound.volume = 0.1f * Singleton<SettingsManager>.Instance.effectsVolume/100;
            downSound.Play();
        }

        #region Filling Logic

        [PunRPC] protected void CompleteFilling()
        {
            // Set before the coroutine starts, so Update stops the barrel check while the fill
            // runs.
            isFilling = true;
            StartCoroutine(CompleteFilling_Process());
        }
        protected IEnumerator CompleteFilling_Process()
        {
            float fillTime = 2f;
            
            fillSound.volume = 0.1f * Singleton<SettingsManager>.Instance.effectsVolume/100;
            fillSound.Play();

            // Steps by frame time, with WaitForSeconds(0) yielding about one frame per step, so
            // the bar fills over roughly two seconds.
            for(float i = 0; i < fillTime; i += Time.deltaTime)
            {
                ucp.SetProgressBarOn("FILLING BARREL...");
                ucp.SetProgressBarValue((float)(i/fillTime));

                yield return new WaitForSeconds(0f);
            }

            // Inserting the item, the click sound sent to all, and fillingComplete happen once, on
            // the master. The reset below runs on every client.
            if(PhotonNetwork.IsMasterClient)
            {
                objInv.Output_InsertItem("Components/Oil/Oil",1, 100);

                Singleton<AudioManager>.Instance.PlayEffectSound(transform.position, "glossy_click_10", 0.1f, 1.2f, 2f, 100, RpcTarget.All);

                fillingComplete.InvokeEvent();               
            }
    
            // Returning to 0 lets the master start the next pump cycle on its next Update.
            pumpProgress.SetValue(0, true);
            isFilling = false;   
        }

        #endregion
    }
}
