/*
 * Runs a placeable autominer that, while switched on and powered, keeps repeating a timed mining
 * cycle: it drains fuel, takes one unit from a nearby natural resource and puts that resource's
 * drop item into the output inventory. Update starts a cycle when the machine is idle, and the
 * master client sends the Mine_Networked RPC so every client runs the same Mine and
 * MoveProgressBar coroutines. Only the master changes resource amounts, drains fuel, raises events
 * and inserts items. Mine splits mineTime into fixed phases, and its startTime argument lets a
 * cycle resume partway, for example after loading saved progress. isMining blocks new cycles while
 * one runs, and lastMineSuccessful tells the progress coroutine whether to show progress or an
 * error.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using Photon.Pun;
using Game.Manufacturing;
using Game.NaturalResources;
using Game.Programming;

namespace Game.ObjectScripts
{
    public class NewAutominer : Game.EntityFramework.PlaceableObject
    {
        #region Variables
        [HeaderAttribute("References")]
        [SerializeField] protected UniversalControlPanel ucp;
        [SerializeField] protected ObjectInventory objInv;
        [SerializeField] protected UniversalLight uniLight;
        [SerializeField] protected ParticleSystem smokeParticles;
        [SerializeField] protected Transform drillTransform;
        [SerializeField] protected Animation anim;
        [SerializeField] protected Audio.MachineSound sounds;
        [SerializeField] protected List<Transform> fans = new List<Transform>();
        [SerializeField] protected Power.PowerObject powerObj;

        [HeaderAttribute("Settings")]
        [SerializeField] protected Transform oreCheckPoint;
        /// <summary>
        /// Radius and layers of the OverlapSphere that GetNaturalResource casts around
        /// oreCheckPoint.
        /// </summary>
        [SerializeField] protected float checkRadius = 0.5f;
        [SerializeField] protected LayerMask checkMask;
        /// <summary>
        /// Length of a whole cycle in seconds; Mine subtracts 1.55 s of fixed phases to get the
        /// reload wait, so 8 leaves 6.45 s.
        /// </summary>
        [SerializeField] protected float mineTime = 8;
        /// <summary>
        /// Fuel drained once at the start of each fresh cycle; electric machines recompute it in
        /// Start.
        /// </summary>
        [SerializeField] protected float powerUsagePerMine = 20;
        public MachinePowerType powerType;

        [HeaderAttribute("Audio")]
        [SerializeField] protected AudioClip[] mineAudioClips;
        [SerializeField] protected AudioSource dropSound;
        [SerializeField] protected AudioSource hydraulicStart;
        [SerializeField] protected AudioSource hydraulicLoop;
        [SerializeField] protected AudioSource hydraulicEnd;

        /// <summary>
        /// Ramps between 0 and 1 in AnimateVisuals and scales fan rotation.
        /// </summary>
        private float fanSpeedMultiplier;
        /// <summary>
        /// Set by Mine before its first wait and cleared at its end; Update starts no new cycle
        /// while it is true.
        /// </summary>
        private bool isMining;
        /// <summary>
        /// Handle of the running Mine coroutine, so Mine_Networked can stop it before starting
        /// another.
        /// </summary>
        private Coroutine mineCoroutine;
        /// <summary>
        /// Mine sets this false when no resource is found, which makes MoveProgressBar show an
        /// error instead of progress.
        /// </summary>
        private bool lastMineSuccessful;

        private MVariable_Conditional isOn;
        private MVariable_Percentage mineProgress;
        private MVariable_Conditional hasPower;

        private MineEvent onMineSuccess;
        private MineEvent onMineFail;

        public class MineEvent : MEvent { }
        #endregion
        #region Setup
        protected override void SetupFunctionality()
        {
            // this is ran before Start
            // Putting this here and not in Start will break mod compat!!!!
            base.SetupFunctionality();

            isOn = new MVariable_Conditional();
            isOn.SetupVariable("Is on?", "Is the machine currently on?", this, false, true, true);
            // Every change of isOn is copied to the panel switch and the lights, whatever its
            // source.
            isOn.onValueChanged += () => { ucp.SetIsOn(isOn.GetValue()); };
            isOn.onValueChanged += UpdateVisuals;

            mineProgress = new MVariable_Percentage();
            mineProgress.SetupVariable("Mine progress", "The current mining progress expressed as a percentage.", this, 0, false, true);

            hasPower = new MVariable_Conditional();
            hasPower.SetupVariable("Has fuel/power?", "Does the machine currently have sufficient fuel/power?", this, false, false, true);


            onMineSuccess = new MineEvent();
            onMineSuccess.SetupEvent("On mine success", "This is executed when the Autominer successfully mines an ore deposit.", this);

            onMineFail = new MineEvent();
            onMineFail.SetupEvent("On mine fail", "This is executed when the Autominer attempts to mine but finds no ore deposit.", this);
        }
        #endregion
        #region Start, 'Creation' and 'Loading'
        protected override void Start()
        {
            base.Start();
            ucp.SetPowerTextActive(true);
            ucp.onSwitchOn += TurnOn;
            ucp.onSwitchOff += TurnOff;
            objInv.onPowerInserted += UpdateVisuals;

            // The inventory raises these when fuel arrives or runs out, and SetHasFuel updates
            // hasPower and the panel.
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


            // Only the master resumes an unfinished cycle at startup, and not for new, disabled or
            // ghost objects; saved progress of 50% with mineTime 8 resumes 4 s in.
            if (PhotonNetwork.IsMasterClient && !loadedAsCreation && enabled && !isGhost)
            {
                if ((float)mineProgress.GetValue() > 0)
                {
                    StartCoroutine(Mine(((float)mineProgress.GetValue() / 100) * mineTime));
                    StartCoroutine(MoveProgressBar(((float)mineProgress.GetValue() / 100) * mineTime));
                }
            }

            if (PhotonNetwork.IsMasterClient && isOn.GetValue())
                ucp.SetIsOn(true);

            if (hasPower.GetValue())
                ucp.SetPowerTextActive(false);

            // Electric machines derive fuel per cycle from maximum consumption, scaled by mineTime
            // over 2.5 times the in-game day length; pMaxConsumption 10, mineTime 8 and
            // ingameDayLength 40 give 10 × 8 / 100 = 0.8.
            if (powerType == MachinePowerType.Electric)
                powerUsagePerMine = powerObj.pMaxConsumption * (mineTime / (Utilities.Singleton<GameManager>.Instance.ingameDayLength * 2.5f));
        }

        public override void ResetObjectForCreation()
        {
            // Called when the object is created - used for setting all to the default value again
            base.ResetObjectForCreation();
            hasPower.SetValue(false);
            mineProgress.SetValue(0f, false);
            isMining = false;
        }

        protected override void SetupAttributes()
        {
            // This can run before Start
            // This is essential to auto-generate values for new objects
            // PlaceableObject will add features to this list automatically for you

            base.SetupAttributes();
            if(powerType == MachinePowerType.Electric)
            {
                // Electric usage is shown divided by 100, so a powerUsagePerMine of 20 reads as
                // 0.2 per item.
                objectAttributes.Add(new Game.EntityFramework.ObjectAttribute(
                    Utilities.Singleton<Game.EntityFramework.ObjectManager>.Instance.attributeIcon_Power,
                    "Coal usage: " + powerUsagePerMine / 100 + " / item",
                    new Color32(44, 50, 58, 255),
                    new Color32(225, 225, 230, 255)));
            }
            else if (powerType == MachinePowerType.Petrol)
            {
                objectAttributes.Add(new Game.EntityFramework.ObjectAttribute(
                    Utilities.Singleton<Game.EntityFramework.ObjectManager>.Instance.attributeIcon_Power,
                    "Petrol usage: " + powerUsagePerMine + "L / item",
                    new Color32(44, 50, 58, 255),
                    new Color32(225, 225, 230, 255)));
            }

            objectAttributes.Add(new Game.EntityFramework.ObjectAttribute(
                Utilities.Singleton<Game.EntityFramework.ObjectManager>.Instance.attributeIcon_Production,
                "Mine time: " + mineTime + "s",
                new Color32(44, 50, 58, 255),
                new Color32(225, 225, 230, 255)));
        }

        protected override void ObjectDataReceived()
        {
            // This runs when the object has received loaded data from the server
            // Add your loading logic here

            base.ObjectDataReceived();
            // Loaded progress above 0 marks the machine as busy and resumes the cycle on this
            // client at the matching offset, without sending an RPC.
            if ((float)mineProgress.GetValue() > 0)
            {
                isMining = true;
                Mine_Networked(((float)mineProgress.GetValue() / 100) * mineTime);
            }
            UpdateVisuals();
        }
        #endregion
        #region Updates
        protected override void Update()
        {
            base.Update();
            AnimateVisuals();

            if (powerObj != null)
                powerObj.SetIsActive(isOn.GetValue());

            // A new cycle starts only when the machine is powered, switched on and idle.
            if (hasPower.GetValue() && !isMining && isOn.GetValue())
            {
                // If output slot 0 already holds items, a cycle starts only when the drop item
                // still fits or when no resource is found; with an empty first slot it starts
                // without that check.
                if (objInv.pOutputSlots[0].storedItem != null && objInv.pOutputSlots[0].storedItem.amount > 0)
                {
                    NaturalResource rs = GetNaturalResource();
                    if (rs == null || objInv.Output_CanItemBeInserted(rs.pResourceToDrop.pPrefabAssetPath))
                    {
                        // Only the master asks for a cycle, and the RPC runs Mine_Networked on
                        // every client so animation and sound stay in step.
                        if(PhotonNetwork.IsMasterClient)
                            pView.RPC("Mine_Networked", RpcTarget.All, 0f);
                    }

                    else
                    {
                        ucp.SetProgressBarOff();
                        ucp.ShowScreenError("OUTPUT FULL");
                    }

                }

                else
                {
                    if (PhotonNetwork.IsMasterClient)
                        pView.RPC("Mine_Networked", RpcTarget.All, 0f);
                }
            }

            if (hasPower.GetValue() && isOn.GetValue())
            {
                sounds.Startup();
            }
            else
            {
                sounds.Shutdown();
            }

            // Keeps the running hydraulic loop in step with the effects volume setting, which is
            // divided by 100; a setting of 80 gives 0.05 × 0.8 = 0.04.
            if (hydraulicLoop.isPlaying)
                hydraulicLoop.volume = 0.05f * Utilities.Singleton<Settings.SettingsManager>.Instance.effectsVolume / 100f;

            objInv.SetProgress((float)mineProgress.GetValue());
        }

        protected virtual void AnimateVisuals()
        {
            // The drill turns 1080 degrees per second, three full turns, while on and powered;
            // fans ramp at about 0.333 per second, taking about three seconds to reach full speed.
            int drillSpeed = 1080;
            float maximumFans = 4320f;
            float acceleration = 0.333f;

            if (isOn.GetValue() && hasPower.GetValue())
            {
                drillTransform.Rotate(Vector3.forward, drillSpeed * Time.deltaTime, Space.Self);

                // The compound assignment updates the field before clamping, and the clamped
                // result is then stored back.
                fanSpeedMultiplier = Mathf.Clamp(fanSpeedMultiplier += acceleration * Time.deltaTime, 0f, 1f);
            }
            else
            {
                fanSpeedMultiplier = Mathf.Clamp(fanSpeedMultiplier -= acceleration * Time.deltaTime, 0f, 1f);
            }


            for (int i = 0; i < fans.Count; i++)
            {
                // Full fan speed is 4320 / 6 = 720 degrees per second, and fans at odd indexes
                // turn 5% faster, at 756.
                fans[i].Rotate(Vector3.forward, (maximumFans / 6f) * Time.deltaTime * fanSpeedMultiplier * 
                    (1f + (0.05f * (i % 2))), Space.Self);
            }


            // During a cycle the power prompt stays hidden even if fuel runs out.
            if (!isMining)
                ucp.SetPowerTextActive(!hasPower.GetValue());
            else
                ucp.SetPowerTextActive(false);
        }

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
            // Returns early if an RPC arrives before SetupFunctionality has created the variables.
            if (isOn == null)
                return;

            isOn.SetValue(_isOn);
            ucp.SetIsOn(_isOn);
            UpdateVisuals();
        }

        /// <summary>
        /// The light is green when on with fuel, red when on without fuel and off when switched
        /// off; smoke plays only for non-electric machines that are on and fuelled.
        /// </summary>
        protected virtual void UpdateVisuals()
        {
            bool particlesOn = false;

            if (isOn.GetValue())
            {
                if (hasPower.GetValue())
                {
                    uniLight.SetColor(UniversalLight.Color.Green);
                    particlesOn = true;

                }

                else
                {
                    uniLight.SetColor(UniversalLight.Color.Red);
                }
                ucp.SetScreenOn(true);
            }

            else
            {
                uniLight.SetColor(UniversalLight.Color.Off);
                ucp.SetScreenOn(false);
            }

            if (powerType != MachinePowerType.Electric)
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

        }

        [PunRPC]
        protected void Mine_Networked(float startTime)
        {
            // Stops any running Mine coroutine and clears isMining before starting a new one; the
            // progress coroutine starts alongside and is not tracked.
            if (mineCoroutine != null)
            {
                StopCoroutine(mineCoroutine);
                mineCoroutine = null;
                isMining = false;
            }

            mineCoroutine = StartCoroutine(Mine(startTime));
            StartCoroutine(MoveProgressBar(startTime));
        }

        protected IEnumerator MoveProgressBar(float startTime)
        {
            // Steps by frame time from startTime to mineTime and writes progress as a percentage
            // rounded to one decimal; i = 3 with mineTime 7 gives 42.857, then 429 / 10 = 42.9.
            for (float i = startTime; i < mineTime; i += Time.deltaTime)
            {
                if (mineProgress != null)
                    mineProgress.SetValue((Mathf.Round((i / mineTime) * 100f * 10f) / 10f), false);

                // Shows progress only while the last check found a resource; otherwise, when
                // powered, it repeats the error every frame.
                if (lastMineSuccessful)
                    ucp.SetProgressBarValue((i / mineTime));
                else if(hasPower.GetValue())
                    ucp.ShowScreenError("NO MINEABLE RESOURCE DETECTED");

                yield return new WaitForEndOfFrame();
            }

            // Pins progress to exactly 100 once the loop ends, whatever the last frame's step was.
            if (mineProgress != null)
                mineProgress.SetValue(100f, false);

            ucp.SetProgressBarValue(100);
        }

        protected IEnumerator Mine(float startTime = 0f)
        {
            // Clamped so that a saved offset beyond one cycle resumes at the end.
            startTime = Mathf.Clamp(startTime, 0, mineTime);

            lastMineSuccessful = true;
            ucp.HideScreenError();
            ucp.SetProgressBarOn("MINING PROGRESS");

            // Fuel is drained only for a fresh cycle and only on the master, never when resuming.
            if (startTime == 0)
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    objInv.DrainFuel(powerUsagePerMine);
                }
            }

            // Phases in order: 0.3 s drop, resource check, 0.5 s, hydraulic start, 0.5 s, item
            // insertion, reload for the rest of the cycle, hydraulic end, 0.25 s.
            float dropTime = 0.30f;

            isMining = true;

            dropSound.volume = 0.08f * Utilities.Singleton<Settings.SettingsManager>.Instance.effectsVolume / 100f;
            dropSound.Play();

            anim.Stop();
            // Speed stretches the clip to fill exactly mineTime, and its time is set from
            // startTime when a cycle resumes.
            anim["Autominer_Mine"].speed = anim["Autominer_Mine"].length / mineTime;
            anim["Autominer_Mine"].time = startTime;
            anim.Play("Autominer_Mine");

            // Each phase follows the same rule: if startTime is shorter than the phase, wait out
            // the remainder and set startTime to 0; otherwise use up the whole phase. Starting at
            // 1.0, the drop phase leaves 0.7 with no wait.
            if (startTime < dropTime)
            {
                yield return new WaitForSeconds(dropTime - startTime);
                startTime = 0;
            }
            else
            {
                startTime -= dropTime;
            }

            // Every client runs the lookup to choose what the panel shows; only the master changes
            // amounts and raises events.
            bool success = false;
            NaturalResource rs = GetNaturalResource();

            if (rs == null)
            {
                lastMineSuccessful = false;
                ucp.SetProgressBarOff();
            }

            if (PhotonNetwork.IsMasterClient)
            {
                // startTime is 0 here only when the cycle reached this point live, so a cycle
                // resumed past the drop phase takes no resource, raises no event and leaves
                // success false.
                if (startTime == 0f)
                {
                    if (rs != null)
                    {
                        // Sums the resource and its neighbours; 0 + 3 + 2 = 5 counts as a hit even
                        // though the resource that was found is itself empty.
                        int amount = rs.amount; 
                        for (int i = 0; i < rs.neighbourResources.Count; i++)
                        {
                            amount += rs.neighbourResources[i].amount;
                        }

                        if (amount > 0)
                        {
                            success = true;
                            Utilities.Singleton<Audio.AudioManager>.Instance.PlayEffectSound(oreCheckPoint.position, mineAudioClips[Random.Range(0, mineAudioClips.Length)].name, 0.1f, Random.Range(0.7f, 0.9f), 1f, 50f);
                            Utilities.Singleton<Effects.EffectsManager>.Instance.CreateSparks(oreCheckPoint.position, oreCheckPoint.up, 0.5f);

                            // Take out a resource

                            var chosenResource = rs;

                            // Takes one unit from whichever candidate holds the most, and ties
                            // keep the earlier one, so with rs at 2 and neighbours at 5 and 5 the
                            // first neighbour loses a unit.
                            int highestAmount = rs.amount;
                            for (int i = 0; i < rs.neighbourResources.Count; i++)
                            {
                                if (rs.neighbourResources[i].amount > highestAmount)
                                {
                                    highestAmount = rs.neighbourResources[i].amount;
                                    chosenResource = rs.neighbourResources[i];
                                }
                            }

                            chosenResource.ChangeAmount(-1);
                        }
                    }

                    if (success)
                        onMineSuccess.InvokeEvent(true);
                    else
                        onMineFail.InvokeEvent(true);
                }
            }

            if (startTime < 0.5f)
            {
                yield return new WaitForSeconds(0.5f - startTime);
                startTime = 0;
            }
            else
            {
                startTime -= 0.5f;
            }

            float hydraulicsVol = 0.025f * Utilities.Singleton<Settings.SettingsManager>.Instance.effectsVolume / 100f;
            hydraulicStart.volume = hydraulicsVol;
            hydraulicStart.Play();

            if (startTime < 0.5f)
            {
                yield return new WaitForSeconds(0.5f - startTime);
                startTime = 0;
            }
            else
            {
                startTime -= 0.5f;
            }

            // The drop item is inserted only for a successful live cycle; success stays false on
            // non-master clients.
            if (success)
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    if (startTime == 0f)
                    {
                        objInv.Output_InsertItem(rs.pResourceToDrop.pPrefabAssetPath, 1, 100);
                        Utilities.Singleton<Audio.AudioManager>.Instance.PlayEffectSound(transform.position, "glossy_click_10", 0.1f, 1.2f, 2f, 100f);
                    }
                }
            }

            hydraulicLoop.volume = hydraulicsVol;
            hydraulicLoop.Play();

            // Reload fills the rest so the phases add up to mineTime: 8 − 0.3 − 0.5 − 0.5 − 0.25 =
            // 6.45 s.
            float reloadTime = mineTime - dropTime - 0.5f - 0.5f - 0.25f;
            if (startTime < reloadTime)
            {
                yield return new WaitForSeconds(reloadTime - startTime);
                startTime = 0;
            }
            else
            {
                startTime -= reloadTime;
            }

            hydraulicEnd.volume = hydraulicsVol;
            hydraulicEnd.Play();

            if (startTime < 0.25f)
            {
                yield return new WaitForSeconds(0.25f - startTime);
                startTime = 0;
            }
            else
            {
                startTime -= 0.25f;
            }
            
            // Clearing mineCoroutine and isMining lets Update start the next cycle on a later
            // frame.
            hydraulicLoop.Stop();
            mineCoroutine = null;
            isMining = false;

            ucp.HideScreenError();
            ucp.SetProgressBarValue(0);

            // If the machine lost power or was switched off during the cycle, the bar is hidden
            // instead of reset.
            if(!hasPower.GetValue() || !isOn.GetValue())
                ucp.SetProgressBarOff();
        }

        /// <summary>
        /// Returns the NaturalResource of the last collider in the overlap array that has stock, or
        /// that of the final collider even if it is empty, or null when no collider belongs to a
        /// resource; distance is not compared.
        /// </summary>
        protected NaturalResource GetNaturalResource()
        {
            var colliders = Physics.OverlapSphere(oreCheckPoint.position, checkRadius, checkMask);
            NaturalResource closest = null;

            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i].GetComponentInParent<NaturalResource>() != null)
                {
                    if (colliders[i].GetComponentInParent<NaturalResource>().amount > 0 || i == colliders.Length - 1)
                    {
                        closest = colliders[i].GetComponentInParent<NaturalResource>();
                    }
                }
            }

            return closest;
        }

        /// <summary>
        /// Leaves the power prompt alone while a cycle runs, and clears any screen error before
        /// refreshing the lights.
        /// </summary>
        protected void SetHasFuel(bool hasFuel)
        {
            hasPower.SetValue(hasFuel);

            if(!isMining)
                ucp.SetPowerTextActive(!hasFuel);

            ucp.HideScreenError();
            UpdateVisuals();
        }
        #endregion
    }
}
