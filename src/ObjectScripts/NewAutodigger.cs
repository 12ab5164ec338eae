/*
 * Runs a placeable sand digger that, while switched on, powered and standing on terrain, fills a
 * percentage over digTime seconds and then puts one sand item into its output inventory.
 * SetupFunctionality builds the programmable variables and the dig event before Start. Start hooks
 * the control panel switch and the inventory fuel callbacks, and Update drives progress, fuel
 * drain, the wheel, particles, sound and panel text every frame. Only the master client advances
 * progress, drains fuel and inserts items, while switch changes reach every client through the
 * SetIsOn RPC. A repeating timer refreshes isOnSand twice a second, and UpdateVisuals runs again
 * whenever the on or fuel state changes.
 */
using UnityEngine;

using Photon.Pun;
using Game.Programming;

namespace Game.ObjectScripts
{
    public class NewAutodigger : Game.EntityFramework.PlaceableObject
    {
        #region Variables
        [HeaderAttribute("References")]
        [SerializeField] protected Manufacturing.UniversalControlPanel ucp;
        [SerializeField] protected Manufacturing.ObjectInventory objInv;
        [SerializeField] protected Manufacturing.UniversalLight uniLight;
        [SerializeField] protected ParticleSystem smokeParticles;
        [SerializeField] protected Audio.MachineSound sounds;
        [SerializeField] protected Transform wheel;
        [SerializeField] protected ParticleSystem sandParticles;
        [SerializeField] protected ParticleSystem rockParticles;
        [SerializeField] protected Transform raycastStartPoint;
        [SerializeField] protected Audio.SmoothLoopedAudio sandSound;
        [SerializeField] protected Power.PowerObject powerObj;
        
        [HeaderAttribute("Settings")]
        [SerializeField] protected float digTime = 30f;
        /// <summary>
        /// Fuel used by one full dig, drained a little each frame as progress grows; Start
        /// overwrites it for electric machines.
        /// </summary>
        [SerializeField] protected float powerPerDig = 50f;
        [SerializeField] protected MachinePowerType powerType;

        /// <summary>
        /// Refreshed every 0.5 s by CheckIsOnSand; it starts true, so the machine counts as on sand
        /// until the first check has run.
        /// </summary>
        protected bool isOnSand = true;
        /// <summary>
        /// Ramps between 0 and 1 at 0.5 per second in Update, so the wheel takes two seconds to
        /// reach or leave full speed.
        /// </summary>
        protected float wheelSpeedMultiplier;
        
        /// <summary>
        /// Programmable variables and the event are created in SetupFunctionality, so they are null
        /// before it has run.
        /// </summary>
        private MVariable_Conditional isOn;
        private MVariable_Percentage digProgress;
        private MVariable_Conditional hasPower;

        private DigSuccess onDigSuccess;

        public class DigSuccess : MEvent { }
        #endregion
        #region Setup
        protected override void SetupFunctionality()
        {
            // Setup the internal variables before Start
            // Dont touch this or mod compat will break
            base.SetupFunctionality();

            isOn = new MVariable_Conditional();
            isOn.SetupVariable("Is on?", "Is the machine currently on?", this, false, true, true);
            // Every change of isOn, whether it comes from the switch, an RPC or a program, is
            // copied to the panel switch and the lights.
            isOn.onValueChanged += () => { ucp.SetIsOn(isOn.GetValue()); };
            isOn.onValueChanged += UpdateVisuals;

            digProgress = new MVariable_Percentage();
            digProgress.SetupVariable("Dig progress", "The current dig progress expressed as a percentage.", this, 0, false, true);

            hasPower = new MVariable_Conditional();
            hasPower.SetupVariable("Has fuel/power?", "Does the machine currently have sufficient fuel/power?", this, false, false, true);


            onDigSuccess = new DigSuccess();
            onDigSuccess.SetupEvent("On dig success", "This executes when a dig cycle has completed.", this);
        }
        #endregion
        #region Start, 'Creation' and 'Loading'
        protected override void Start()
        {
            base.Start();
            // The power prompt shows until the fuel state is known and is hidden again below if
            // hasPower was loaded as true.
            ucp.SetPowerTextActive(true);
            ucp.onSwitchOn += TurnOn;
            ucp.onSwitchOff += TurnOff;
            objInv.onPowerInserted += UpdateVisuals;

            // The inventory raises these when fuel arrives or runs out, and SetHasFuel keeps
            // hasPower, the panel text and the lights in step.
            objInv.onPowerRestored += delegate
            {
                SetHasFuel(true);
            };

            objInv.onPowerDepleted += delegate
            {
                SetHasFuel(false);
            };

            // A freshly created machine starts without fuel, whatever state it was loaded with.
            if (loadedAsCreation)
                SetHasFuel(false);

            UpdateVisuals();

            // The master client re-syncs the panel switch for a machine that was loaded as on.
            if (PhotonNetwork.IsMasterClient && isOn.GetValue())
                ucp.SetIsOn(true);

            if (hasPower.GetValue())
                ucp.SetPowerTextActive(false);

            // Polls the ground under the digger twice a second, not every frame.
            InvokeRepeating("CheckIsOnSand", 0f, 0.5f);
            if(powerType == MachinePowerType.Electric)
                powerPerDig = powerObj.pMaxConsumption * (digTime / (Utilities.Singleton<GameManager>.Instance.ingameDayLength * 2.5f));
        }

        public override void ResetObjectForCreation()
        {
            // Called when the object is created - used for setting all to the default value again
            base.ResetObjectForCreation();
            // Clears fuel and progress so a newly placed copy does not inherit them.
            hasPower.SetValue(false);
            digProgress.SetValue(0, false);
        }

        protected override void SetupAttributes()
        {
            // This runs when the player aims at the machine, and will add attributes to their data
            // NEVER rely on this method being ran before Start, it usually is not

            base.SetupAttributes();
            if (powerType == MachinePowerType.Electric)
            {
                // Electric usage is shown divided by 100, so a powerPerDig of 50 reads as 0.5 per
                // item.
                objectAttributes.Add(new Game.EntityFramework.ObjectAttribute(
                Utilities.Singleton<Game.EntityFramework.ObjectManager>.Instance.attributeIcon_Power,
                "Coal usage: " + powerPerDig / 100 + " / item",
                new Color32(44, 50, 58, 255),
                new Color32(225, 225, 230, 255)));
            }
            else if(powerType == MachinePowerType.Petrol)
            {
                objectAttributes.Add(new Game.EntityFramework.ObjectAttribute(
                Utilities.Singleton<Game.EntityFramework.ObjectManager>.Instance.attributeIcon_Power,
                "Petrol usage: " + powerPerDig + "L / item",
                new Color32(44, 50, 58, 255),
                new Color32(225, 225, 230, 255)));
            }
            

            objectAttributes.Add(new Game.EntityFramework.ObjectAttribute(
                Utilities.Singleton<Game.EntityFramework.ObjectManager>.Instance.attributeIcon_Production,
                "Dig time: " + digTime + "s",
                new Color32(44, 50, 58, 255),
                new Color32(225, 225, 230, 255)));

        }

        protected override void ObjectDataReceived()
        {
            // This runs when the object has received loaded data from the server
            // Add your loading logic here

            base.ObjectDataReceived();
            UpdateVisuals();
           
        }
        #endregion
        #region Updates
        protected override void Update()
        { 
            base.Update();

            // The power object draws power whenever the switch is on, whether or not a dig is
            // actually running.
            if (powerObj != null)
                powerObj.SetIsActive(isOn.GetValue());

            if (hasPower.GetValue() && isOn.GetValue())
            {
                wheelSpeedMultiplier = Mathf.Clamp(wheelSpeedMultiplier + (0.5f * Time.deltaTime), 0f, 1);
                sounds.Startup();

            }
            else
            {
                wheelSpeedMultiplier = Mathf.Clamp(wheelSpeedMultiplier - (0.5f * Time.deltaTime), 0f, 1);
                sounds.Shutdown();
            }

            // Sand particles and sound
            if (hasPower.GetValue() && isOn.GetValue() && isOnSand)
            {
                // Checking isEmitting keeps the particle systems from restarting every frame.
                if (!sandParticles.isEmitting)
                {
                    sandParticles.Play();
                    rockParticles.Play();
                }

                sandSound.SetVolume(1, 1);

            }
            else
            {
               

                if(sandParticles.isEmitting)
                {
                    sandParticles.Stop();
                    rockParticles.Stop();
                }

                sandSound.SetVolume(0, 1);
            }


            // Panel states: on with fuel shows progress or a sand or output error, on without fuel
            // shows the power prompt, and off leaves the panel as it was.
            if (isOn.GetValue())
            {
                if (hasPower.GetValue())
                {
                    ucp.SetPowerTextActive(false);

                    if (isOnSand)
                    {
                        ucp.HideScreenError();
                        // Only the master client advances progress and drains fuel; other clients
                        // only read the value for the panel and inventory display.
                        if (PhotonNetwork.IsMasterClient && (float)digProgress.GetValue() < 100f)
                        {
                            // With digTime 30, one second of frames adds 100 / 30 ≈ 3.33 points,
                            // so 0 to 100 takes 30 seconds.
                            digProgress.SetValue((float)digProgress.GetValue() + (100 / digTime) * Time.deltaTime, true);
                            // Fuel drains in proportion to progress, so a full dig uses
                            // powerPerDig in total. None drains while the output is full and
                            // progress sits at the cap.
                            objInv.DrainFuel(powerPerDig / digTime * Time.deltaTime);
                        }

                        ucp.SetProgressBarOn("DIG PROGRESS");
                        ucp.SetProgressBarValue((float)digProgress.GetValue() / 100);
                        objInv.SetProgress((float)digProgress.GetValue());

                        // A dig counts as complete at 99.9% or more; if the output cannot take
                        // sand, progress stays at its cap and OUTPUT FULL shows until space frees,
                        // and the master then inserts on the next frame.
                        if ((float)digProgress.GetValue() >= 99.9f)
                        {
                            if (objInv.Output_CanItemBeInserted("Components/Sand/Sand"))
                            {
                                if (PhotonNetwork.IsMasterClient)
                                {
                                    // Inserts one sand item, plays the click, raises the dig event
                                    // for programs and resets progress to 0 so the next cycle
                                    // starts.
                                    objInv.Output_InsertItem("Components/Sand/Sand", 1, 100f);

                                    Utilities.Singleton<Game.Audio.AudioManager>.Instance.PlayEffectSound(transform.position, "glossy_click_10", 0.1f, 1.2f, 2f, 100f);
                                    onDigSuccess.InvokeEvent(true);

                                    digProgress.SetValue(0, true);
                                    
                                }
                            }

                            else
                            {
                                ucp.ShowScreenError("OUTPUT FULL");
                                ucp.SetProgressBarOff();
                            }
                        }
                    }

                    else
                    {
                        ucp.SetProgressBarOff();
                        ucp.ShowScreenError("NO SAND DETECTED");
                    }
                }

                else
                {
                    // Switched on without fuel: hides progress and errors and shows the power
                    // prompt instead.
                    ucp.SetProgressBarOff();
                    ucp.HideScreenError();
                    ucp.SetPowerTextActive(true);
                }
            }
           
            // At full speed the wheel turns 6 × 24 = 144 degrees per second around its local Y
            // axis, scaled by the ramped multiplier.
            wheel.Rotate(0f, (6f * 24f) * Time.deltaTime * wheelSpeedMultiplier, 0f, Space.Self);
        }

        /// <summary>
        /// Called by the panel switch; sets the value locally, then the RPC applies it to every
        /// client, this one included.
        /// </summary>
        protected virtual void TurnOn()
        {
            isOn.SetValue(true);
            pView.RPC("SetIsOn", RpcTarget.All, true);
        }

        protected virtual void TurnOff()
        {
            isOn.SetValue(false);
            pView.RPC("SetIsOn", RpcTarget.All, false);
        }

        [PunRPC]
        protected virtual void SetIsOn(bool _isOn)
        {
            isOn.SetValue(_isOn);
            ucp.SetIsOn(_isOn);
            UpdateVisuals();
        }


        /// <summary>
        /// Single path for fuel changes, so hasPower, the power prompt and the lights cannot drift
        /// apart.
        /// </summary>
        protected void SetHasFuel(bool hasFuel)
        {
            hasPower.SetValue(hasFuel);
            ucp.SetPowerTextActive(!hasFuel);
            UpdateVisuals();
        }

        /// <summary>
        /// The light is green when on with fuel, red when on without fuel and off when switched
        /// off; the panel screen follows the switch alone, and smoke plays only for non-electric
        /// machines that are on and fuelled.
        /// </summary>
        protected virtual void UpdateVisuals()
        {
            bool particlesOn = false;

            if (isOn.GetValue())
            {
                if(hasPower.GetValue())
                {
                    uniLight.SetColor(Manufacturing.UniversalLight.Color.Green);
                    particlesOn = true;

                }

                else
                {
                    uniLight.SetColor(Manufacturing.UniversalLight.Color.Red);
                }
                ucp.SetScreenOn(true);
            }

            else
            {
                uniLight.SetColor(Manufacturing.UniversalLight.Color.Off);
                ucp.SetScreenOn(false);
            }

            

            if(powerType != MachinePowerType.Electric)
            {
                if (particlesOn)
                {
                    smokeParticles.Play();
                }

                else
                {
                    smokeParticles.Stop();
                }
            }
            

            ucp.SetPowerTextActive(!hasPower.GetValue());
        }

        /// <summary>
        /// Casts 0.3 units from raycastStartPoint along its forward axis; only a hit on a
        /// TerrainCollider counts as sand, so a hit on any other collider, or no hit, stops
        /// digging.
        /// </summary>
        protected void CheckIsOnSand()
        {
            if (Physics.Raycast(raycastStartPoint.position, raycastStartPoint.forward, out RaycastHit hit, 0.3f))
            {
                if (hit.collider is TerrainCollider)
                    isOnSand = true;
                else
                    isOnSand = false;
            }

            else
                isOnSand = false;
        }
        #endregion
    }
}
