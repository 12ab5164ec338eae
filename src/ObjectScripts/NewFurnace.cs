/*
 * Runs a one-item-at-a-time smelting machine whose timing lives in the Smelt coroutine, while
 * Update polls input slot 0 every frame to decide when a new smelt may begin. isSmelting,
 * smeltedItemAssetPath and smeltProgress are the shared state: StartSmelting raises the flag,
 * Smelt writes the path and advances progress from 0 to 100, then clears the flag and progress but
 * keeps the path. Saving stores only the path, and Start or ReceiveObjectData turn a nonzero
 * progress plus that path back into a running smelt from the matching elapsed time. Visuals, sound
 * and the control panel are refreshed from isOn, hasPower and isSmelting in UpdateVisuals and
 * Update.
 */
using Game.Audio;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Manufacturing;
using Game.Programming;
using Game.Saving;
using Game.Utilities;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Game.ObjectScripts
{
    /// <summary>
    /// Smelts one input item at a time into its product. The master client starts each smelt and
    /// takes the item; the other clients replay the same timed smelt through an RPC, or through
    /// ReceiveObjectData when they join later, so the progress bar and visuals stay matched.
    /// </summary>
    public class NewFurnace : PlaceableObject
    {
        /// <summary>
        /// Its change handlers push the new value to the control panel and rerun UpdateVisuals, so
        /// setting it anywhere updates the machine's look.
        /// </summary>
        private MVariable_Conditional isOn;
        /// <summary>
        /// Holds 0 to 100; Smelt writes it every frame, and a nonzero value is what Start and
        /// ReceiveObjectData treat as a smelt in progress.
        /// </summary>
        private MVariable_Percentage smeltProgress;
        /// <summary>
        /// Set only through SetHasFuel, which the inventory's power restored and depleted events
        /// call.
        /// </summary>
        private MVariable_Conditional hasPower;

        /// <summary>
        /// Raised once at the end of each Smelt run, on every client that ran the coroutine.
        /// </summary>
        private SmeltSuccess onSmeltSuccess;

        [Header("References")]
        [SerializeField] protected UniversalControlPanel ucp = null;
        [SerializeField] protected ObjectInventory objInv = null;
        [SerializeField] protected UniversalLight uniLight = null;
        [SerializeField] protected ParticleSystem smokeParticles = null;
        [SerializeField] protected ParticleSystem fireParticles1 = null;
        [SerializeField] protected ParticleSystem fireParticles2 = null;
        [SerializeField] protected Light fireLight = null;
        [SerializeField] protected MachineSound sounds = null;
        [SerializeField] protected GameObject insertText = null;
        [SerializeField] protected GameObject smeltContainer = null;
        [SerializeField] protected Text smeltText = null;
        [SerializeField] protected Image startItemIcon = null;
        [SerializeField] protected Image endItemIcon = null;
        [SerializeField] protected Slider smeltSlider = null;
        [SerializeField] protected ParticleSystem extraParticles = null;
        [SerializeField] protected SmoothLoopedAudio fireAudio = null;
        [SerializeField] protected Game.Power.PowerObject powerObj = null;

        [Header("Settings")]
        [SerializeField] protected float smeltTime = 4f;
        /// <summary>
        /// For electric machines Start replaces the inspector value with a figure derived from the
        /// power object's maximum consumption.
        /// </summary>
        [SerializeField] protected float powerUsagePerSmelt = 10f;
        [SerializeField] public MachinePowerType powerType = MachinePowerType.Electric;

        /// <summary>
        /// True from StartSmelting until Smelt finishes; while true, Update starts no new smelt and
        /// fire, sound and particles stay on even without power or with the switch off.
        /// </summary>
        protected bool isSmelting = false;
        /// <summary>
        /// Written by Smelt and by Load, and not cleared when a smelt finishes, so a nonempty path
        /// alone does not mean a smelt is running; callers pair it with a nonzero smeltProgress.
        /// </summary>
        private string smeltedItemAssetPath = string.Empty;

        public class SmeltSuccess : MEvent
        {
        }

        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            isOn = new MVariable_Conditional();
            isOn.SetupVariable("Is on?", "Is the machine currently on?", this, false, true);
            isOn.onValueChanged += () =>
            {
                ucp.SetIsOn(isOn.GetValue());
            };
            isOn.onValueChanged += UpdateVisuals;

            smeltProgress = new MVariable_Percentage();
            smeltProgress.SetupVariable("Smelt progress", "The current smelt progress expressed as a percentage.", this, 0f, false);

            hasPower = new MVariable_Conditional();
            hasPower.SetupVariable("Has fuel/power?", "Does the machine currently have sufficient fuel/power?", this, false, false);

            onSmeltSuccess = new SmeltSuccess();
            onSmeltSuccess.SetupEvent("On smelting complete", "This executes when something is successfully smelted.", this);
        }

        /// <summary>
        /// Wires panel and inventory events, sets the power text and visuals, and resumes a saved
        /// smelt on the master client.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            // Shown by default and hidden further down once hasPower is known to be true.
            ucp.SetPowerTextActive(true);

            ucp.onSwitchOn += TurnOn;
            ucp.onSwitchOff += TurnOff;

            objInv.onPowerInserted += UpdateVisuals;
            objInv.onPowerRestored += () =>
            {
                SetHasFuel(true);
            };
            objInv.onPowerDepleted += () =>
            {
                SetHasFuel(false);
            };

            // A freshly created object starts without fuel, which also refreshes the visuals.
            if (loadedAsCreation)
                SetHasFuel(false);

            UpdateVisuals();

            if (PhotonNetwork.IsMasterClient)
            {
                if(isOn.GetValue())
                    ucp.SetIsOn(true);
            }

            if (hasPower.GetValue())
                ucp.SetPowerTextActive(false);

            StartCoroutine(FlickerLight());

            smeltContainer.SetActive(false);
            insertText.SetActive(false);

            // Only the master resumes, and only for a real, enabled, non-ghost object loaded from
            // a save; the resumed smelt is replicated to the others. Example: progress 50 with
            // smeltTime 4 restarts the timer at 2 seconds, and since the start time is not 0 no
            // fuel is drained again.
            if(PhotonNetwork.IsMasterClient && loadedAsCreation == false && enabled == true && isGhost == false)
            {
                if ((float)smeltProgress.GetValue() > 0f && smeltedItemAssetPath != string.Empty)
                    StartSmelting(smeltedItemAssetPath, (float)smeltProgress.GetValue() / 100f * smeltTime, true);
            }

            // Example: pMaxConsumption 100, smeltTime 4 and ingameDayLength 600 give 100 * (4 /
            // 1500), about 0.27 per smelt.
            if (powerType == MachinePowerType.Electric)
                powerUsagePerSmelt = powerObj.pMaxConsumption * (smeltTime / (Singleton<GameManager>.Instance.ingameDayLength * 2.5f));
        }

        /// <summary>
        /// Clears the smelt state so a newly placed copy does not resume a smelt in Start.
        /// </summary>
        public override void ResetObjectForCreation()
        {
            base.ResetObjectForCreation();

            hasPower.SetValue(false, false);
            smeltProgress.SetValue(0f, false);
            isSmelting = false;
            smeltedItemAssetPath = string.Empty;
        }

        protected override void SetupAttributes()
        {
            base.SetupAttributes();

            // Coal usage is shown as powerUsagePerSmelt divided by 100, while petrol usage is
            // shown as the raw value in litres.
            if (powerType == MachinePowerType.Electric)
                objectAttributes.Add(new ObjectAttribute(Singleton<ObjectManager>.Instance.attributeIcon_Power, "Coal usage: " + (powerUsagePerSmelt / 100f) + " / item", new Color32(44, 50, 58, 255), new Color32(225, 225, 230, 255)));
            else if(powerType == MachinePowerType.Petrol)
                objectAttributes.Add(new ObjectAttribute(Singleton<ObjectManager>.Instance.attributeIcon_Power, "Petrol usage: " + powerUsagePerSmelt + "L / item", new Color32(44, 50, 58, 255), new Color32(225, 225, 230, 255)));

            objectAttributes.Add(new ObjectAttribute(Singleton<ObjectManager>.Instance.attributeIcon_Production, "Smelt time: " + smeltTime + "s", new Color32(44, 50, 58, 255), new Color32(225, 225, 230, 255)));
        }

        /// <summary>
        /// Sends this client's actor number so the master can reply to this player alone with the
        /// smelted item path.
        /// </summary>
        protected override void ObjectDataReceived()
        {
            base.ObjectDataReceived();

            pView.RPC("SendObjectDataToPlayer", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
            UpdateVisuals();
        }

        [PunRPC]
        protected void SendObjectDataToPlayer(int plrIndex)
        {
            // With no path known there is nothing to resume, so the joining player gets no reply.
            if (smeltedItemAssetPath != string.Empty)
            {
                pView.RPC("ReceiveObjectData", PhotonNetwork.CurrentRoom.GetPlayer(plrIndex), smeltedItemAssetPath);
            }
        }

        [PunRPC]
        protected void ReceiveObjectData(string _smeltedItemAssetPath)
        {
            // Resumes only if this client's progress value is above 0, starting the timer at the
            // elapsed seconds that value implies, and does not replicate because this is already a
            // reply from the master.
            if ((float)smeltProgress.GetValue() > 0f)
            {
                isSmelting = true;
                StartSmelting(_smeltedItemAssetPath, (float)smeltProgress.GetValue() / 100f * smeltTime, false);
            }

            UpdateVisuals();
        }

        protected override void Update()
        {
            base.Update();

            // The power object's active state follows the switch alone, not fuel or smelting.
            if (powerObj != null)
                powerObj.SetIsActive(isOn.GetValue(), false);

            // Sound keeps running during a smelt even after fuel runs out or the switch is turned
            // off, so the current item finishes audibly.
            if ((hasPower.GetValue() && isOn.GetValue()) || isSmelting == true)
                sounds.Startup();
            else
                sounds.Shutdown();

            if((hasPower.GetValue() && isOn.GetValue()) || isSmelting == true)
            {
                if (isSmelting == true)
                {
                    insertText.SetActive(false);
                    smeltContainer.SetActive(true);
                    if (extraParticles.isEmitting == false)
                        extraParticles.Play();
                    // The slider takes 0 to 1, so the percentage is scaled down.
                    smeltSlider.value = (float)smeltProgress.GetValue() / 100f;

                    fireAudio.SetVolume(1f);
                }
                else if(hasPower.GetValue() && isOn.GetValue())
                {
                    // A new smelt needs an item with a positive amount in input slot 0, a
                    // smeltable item and room in the output for its product; an item with amount 0
                    // leaves the screen as it was.
                    if(objInv.pInputSlots[0].storedItem != null)
                    {
                        if(objInv.pInputSlots[0].storedItem.amount > 0)
                        {
                            if (Singleton<ObjectManager>.Instance.IsItemSmeltable(objInv.pInputSlots[0].storedItem.objectAssetPath))
                            {
                                if (objInv.Output_CanItemBeInserted(GetProductAssetPath(objInv.pInputSlots[0].storedItem.objectName)))
                                {
                                    ucp.HideScreenError();

                                    // Only the master starts the smelt and takes one item;
                                    // StartSmelting sets isSmelting at once, so the next frame
                                    // does not start a second smelt, and the other clients receive
                                    // the smelt through the StartSmelting RPC.
                                    if (PhotonNetwork.IsMasterClient)
                                    {
                                        StartSmelting(objInv.pInputSlots[0].storedItem.objectAssetPath, 0f, true);
                                        objInv.pInputSlots[0].ChangeStoredItemAmount(-1);
                                    }
                                }
                                else
                                {
                                    insertText.SetActive(false);
                                    ucp.ShowScreenError("OUTPUT FULL");
                                }
                            }
                            else
                            {
                                insertText.SetActive(false);
                                ucp.ShowScreenError("ITEM IS NOT SMELTABLE");
                            }
                        }
                    }
                    else
                    {
                        ucp.HideScreenError();
                        insertText.SetActive(true);
                    }

                    // On the master a smelt just started above has already set isSmelting, so this
                    // idle reset is skipped for it.
                    if(isSmelting == false)
                    {
                        fireAudio.SetVolume(0.5f);

                        smeltContainer.SetActive(false);
                        if (extraParticles.isEmitting == true)
                            extraParticles.Stop();
                    }
                }
            }
            else
            { 
                // Off or unpowered and not smelting: fire sound muted and both screen prompts
                // hidden.
                fireAudio.SetVolume(0f);

                smeltContainer.SetActive(false);
                insertText.SetActive(false);
            }
        }

        /// <summary>
        /// Randomises the fire light every 0.01 to 0.06 seconds while it is enabled: intensity
        /// between 3.5 / 1.3 (about 2.69) and 3.5, range between 6 / 1.1 (about 5.45) and 6.
        /// </summary>
        protected IEnumerator FlickerLight()
        {
            while (gameObject != null)
            {
                if (fireLight.enabled)
                {
                    float a = 3.5f;
                    float b = 6f;

                    fireLight.intensity = UnityEngine.Random.Range(a / 1.3f, a);
                    fireLight.range = UnityEngine.Random.Range(b / 1.1f, b);
                }

                yield return new WaitForSeconds(UnityEngine.Random.Range(0.01f, 0.06f));
            }
        }

        /// <summary>
        /// Sets the value locally, then the RPC to all players, this one included, runs SetIsOn so
        /// every client updates the panel and visuals.
        /// </summary>
        protected virtual void TurnOn()
        {
            isOn.SetValue(true, false);
            pView.RPC("SetIsOn", RpcTarget.All, true);
        }

        protected virtual void TurnOff()
        {
            isOn.SetValue(false, false);
            pView.RPC("SetIsOn", RpcTarget.All, false);
        }

        [PunRPC]
        protected virtual void SetIsOn(bool _isOn)
        {
            isOn.SetValue(_isOn, false);
            ucp.SetIsOn(_isOn);

            UpdateVisuals();
        }

        /// <summary>
        /// The power warning is left alone during a smelt so a running smelt does not show it.
        /// </summary>
        protected void SetHasFuel(bool hasFuel)
        {
            hasPower.SetValue(hasFuel, false);

            if (isSmelting == false)
                ucp.SetPowerTextActive(!hasFuel);

            UpdateVisuals();
        }

        /// <summary>
        /// Light is green when on with power, red when on without, off when switched off; fire and
        /// light run when on with power or while smelting, and smoke is used only by non-electric
        /// machines.
        /// </summary>
        protected virtual void UpdateVisuals()
        {
            bool emitParticles = false;
            if (isOn.GetValue())
            { 
                if (hasPower.GetValue())
                { 
                    uniLight.SetColor(UniversalLight.Color.Green);
                    emitParticles = true;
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

            if (isSmelting == true)
                emitParticles = true;

            if (emitParticles == true)
            {
                if (powerType != MachinePowerType.Electric)
                    smokeParticles.Play();
                fireParticles1.Play();
                fireParticles2.Play();
                if (isSmelting == true)
                    extraParticles.Play();
                fireLight.enabled = true;
            }
            else
            {
                if (powerType != MachinePowerType.Electric)
                    smokeParticles.Stop();
                fireParticles1.Stop();
                fireParticles2.Stop();
                extraParticles.Stop();
                fireLight.enabled = false;
            }

            if(isSmelting == false)
                ucp.SetPowerTextActive(!hasPower.GetValue());
        }

        [PunRPC]
        protected virtual void StartSmelting(string smeltedItemAssetPath, float startTime, bool replicate)
        {
            // Starts the coroutine without checking isSmelting; Update and the resume paths call
            // it only when no smelt is running.
            isSmelting = true;
            StartCoroutine(Smelt(smeltedItemAssetPath, startTime));

            // Others reaches the players already in the room; players who join later pick up the
            // smelt through ReceiveObjectData. The replicated copy passes false so it is not sent again.
            if (replicate == true)
                pView.RPC("StartSmelting", RpcTarget.Others, smeltedItemAssetPath, startTime, false);
        }

        /// <summary>
        /// Matches on the display name and returns an empty string for any name not listed.
        /// </summary>
        protected string GetProductAssetPath(string smeltedItemName)
        {
            if (smeltedItemName == "Iron Ore")
                return "Components/SteelIngot/SteelIngot";
            else if (smeltedItemName == "Copper Ore")
                return "Components/CopperIngot/CopperIngot";
            else if (smeltedItemName == "Lithium Ore")
                return "Components/LithiumIngot/LithiumIngot";
            else if (smeltedItemName == "Sand")
                return "Components/Glass/Glass";

            return string.Empty;
        }

        /// <summary>
        /// Resolves the name, icons and product from the input path, drains fuel only for a fresh
        /// smelt, advances progress by frame time, and on the master inserts the product when time
        /// is up.
        /// </summary>
        protected IEnumerator Smelt(string _smeltedItemAssetPath, float startTime)
        {
            string smeltedItemName = Singleton<ObjectManager>.Instance.GetObjectName(_smeltedItemAssetPath);
            Sprite startSprite = Singleton<ObjectManager>.Instance.GetObjectIcon(_smeltedItemAssetPath);

            string productAssetPath = GetProductAssetPath(smeltedItemName);
            this.smeltedItemAssetPath = _smeltedItemAssetPath;
            Sprite endSprite = Singleton<ObjectManager>.Instance.GetObjectIcon(productAssetPath);

            startItemIcon.sprite = startSprite;
            endItemIcon.sprite = endSprite;
            smeltText.text = "SMELTING " + smeltedItemName.ToUpper();

            // A start time of 0 marks a fresh smelt, so fuel is drained once per item by the
            // master; resumed smelts skip this so an item is not charged twice.
            if (startTime == 0f)
            {
                if(PhotonNetwork.IsMasterClient)
                    objInv.DrainFuel(powerUsagePerSmelt, true);
            }

            // progMultiplier is reset to 1 on every pass, so time advances at real speed. Example:
            // with smeltTime 4, i at 1 second writes 25 percent.
            for (float progMultiplier = 1f, i = startTime; i < smeltTime; i += Time.deltaTime * progMultiplier)
            {
                if (smeltProgress != null)
                    smeltProgress.SetValue((i / smeltTime) * 100f, false);

                objInv.SetProgress((float)smeltProgress.GetValue());

                progMultiplier = 1f;

                yield return new WaitForEndOfFrame();
            }

            // The loop stops just short of 100, so progress is set to 100 here before the product
            // is added.
            if (smeltProgress != null)
                smeltProgress.SetValue(100f, false);
            objInv.SetProgress((float)smeltProgress.GetValue());

            if (PhotonNetwork.IsMasterClient)
            {
                objInv.Output_InsertItem(productAssetPath, 1, 100f, true);
                Singleton<AudioManager>.Instance.PlayEffectSound(transform.position, "glossy_click_10", 0.1f, 1.2f, 2f, 100f, RpcTarget.All);
            }

            // Raised on every client that ran this coroutine, while the product is inserted and
            // the sound played only by the master.
            onSmeltSuccess.InvokeEvent(false);

            // Clearing the flag and progress lets the next Update start another item; the item
            // path stays set.
            isSmelting = false;
            smeltProgress.SetValue(0f, false);
            objInv.SetProgress((float)smeltProgress.GetValue());

            UpdateVisuals();
        }

        /// <summary>
        /// Health is saved as a percentage, so 50 of 200 is stored as 25; a missing rigidbody saves
        /// zero velocities.
        /// </summary>
        public override void GenerateSaveFiles()
        {
            Vector3 vel = Vector3.zero;
            Vector3 angVel = Vector3.zero;

            if (rb != null)
            {
                vel = rb.velocity;
                angVel = rb.angularVelocity;
            }

            NewFurnace_Save saveData = new NewFurnace_Save(entityName, GUID.ToString(), objectType, prefabAssetPath, transform.position, transform.rotation, vel, angVel, currentHealth / maxHealth * 100f, smeltedItemAssetPath);
            saveString = JsonUtility.ToJson(saveData, true);
        }

        /// <summary>
        /// Base data is loaded first; creation loads skip the furnace fields, and a save that fails
        /// to parse logs a warning and keeps only the base data.
        /// </summary>
        public override void Load(string loadedString, string pathToObjectFolder)
        {
            base.Load(loadedString, pathToObjectFolder);

            if (loadedAsCreation)
                return;

            NewFurnace_Save loadInfo = null;
            try
            {
                loadInfo = JsonUtility.FromJson<NewFurnace_Save>(loadedString);
            }
            catch (ArgumentException)
            {
                Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
                return;
            }

            if (loadInfo != null)
            {
                // A missing path in the save keeps the current value rather than writing null.
                if (loadInfo.smeltedItemAssetPath != null)
                    this.smeltedItemAssetPath = loadInfo.smeltedItemAssetPath;
            }
        }
    }
}
