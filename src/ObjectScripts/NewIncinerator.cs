/*
 * Burns the item in input slot 0 entirely inside Update, with no coroutine or stored item path. On
 * the master, each frame while on and fuelled adds the frame's share of incinerationTime to
 * incinerateProgress and drains the same share of petrolPerItem; at 100 percent one item is
 * removed, progress returns to 0 and the success event fires. Each client shows the progress bar
 * from the same variable, and any client resets it to 0 when there is no item, no fuel or the
 * switch is off. The data-exchange RPCs exist with no payload to send, so late joiners only
 * refresh visuals.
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
using UnityEngine;
using UnityEngine.UI;

namespace Game.ObjectScripts
{
    /// <summary>
    /// Unlike the furnace it keeps no running flag, so losing fuel, the switch or the item stops
    /// the burn and discards partial progress.
    /// </summary>
    public class NewIncinerator : PlaceableObject
    {
        private MVariable_Conditional isOn;
        private MVariable_Percentage incinerateProgress;
        private MVariable_Conditional hasPower;

        private IncinerateSuccess onIncineration;

        [Header("References")]
        [SerializeField] protected UniversalControlPanel ucp = null;
        [SerializeField] protected ObjectInventory objInv = null;
        [SerializeField] protected UniversalLight uniLight = null;
        [SerializeField] protected ParticleSystem smokeParticles = null;
        [SerializeField] protected MachineSound sounds = null;
        [SerializeField] protected Text insertText = null;
        [SerializeField] protected SmoothLoopedAudio fireAudio = null;

        [Header("Settings")]
        [SerializeField] protected float petrolPerItem = 0.2f;
        [SerializeField] protected float incinerationTime = 4f;

        /// <summary>
        /// Input slot 0's stored item, which is null when the slot is empty.
        /// </summary>
        protected InventoryItem itemToIncinerate
        {
            get
            {
                return objInv.pInputSlots[0].storedItem;
            }
        }

        public class IncinerateSuccess : MEvent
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

            incinerateProgress = new MVariable_Percentage();
            incinerateProgress.SetupVariable("Incineration progress", "The current incineration progress expressed as a percentage.", this, 0f, false);

            hasPower = new MVariable_Conditional();
            hasPower.SetupVariable("Has fuel?", "Does the machine currently have sufficient fuel?", this, false, false);

            onIncineration = new IncinerateSuccess();
            onIncineration.SetupEvent("On incineration complete", "This executes when an item has been incinerated.", this);
        }

        protected override void Start()
        {
            base.Start();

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

            if (loadedAsCreation)
                SetHasFuel(false);

            UpdateVisuals();

            if (PhotonNetwork.IsMasterClient)
            {
                if (isOn.GetValue())
                    ucp.SetIsOn(true);
            }

            if (hasPower.GetValue())
                ucp.SetPowerTextActive(false);
        }

        public override void ResetObjectForCreation()
        {
            base.ResetObjectForCreation();

            hasPower.SetValue(false, false);
            incinerateProgress.SetValue(0f, false);
        }

        protected override void SetupAttributes()
        {
            base.SetupAttributes();

            objectAttributes.Add(new ObjectAttribute(Singleton<ObjectManager>.Instance.attributeIcon_Power, "Petrol usage: " + petrolPerItem + "L / item", new Color32(44, 50, 58, 255), new Color32(225, 225, 230, 255)));
            objectAttributes.Add(new ObjectAttribute(Singleton<ObjectManager>.Instance.attributeIcon_Production, "Incineration time: " + incinerationTime + "s", new Color32(44, 50, 58, 255), new Color32(225, 225, 230, 255)));
        }

        /// <summary>
        /// Refreshes visuals only; no data is requested from the master.
        /// </summary>
        protected override void ObjectDataReceived()
        {
            base.ObjectDataReceived();

            UpdateVisuals();
        }

        [PunRPC]
        protected void SendObjectDataToPlayer(int plrIndex)
        {
            
        }

        [PunRPC]
        protected void ReceiveObjectData(string _smeltedItemAssetPath)
        {

            UpdateVisuals();
        }

        protected override void Update()
        {
            base.Update();

            if (hasPower.GetValue() && isOn.GetValue())
                sounds.Startup();
            else
                sounds.Shutdown();

            if (hasPower.GetValue())
            {
                ucp.SetPowerTextActive(false);

                if (isOn.GetValue())
                {
                    if (itemToIncinerate != null && itemToIncinerate.amount > 0)
                    {
                        fireAudio.SetVolume(1f);
                        insertText.enabled = false;

                        if (PhotonNetwork.IsMasterClient)
                        {
                            // Adds deltaTime / incinerationTime * 100 and rounds to one decimal.
                            // Example: 0.016 seconds with a 4 second time adds 0.4, so about 250
                            // frames burn one item.
                            incinerateProgress.SetValue(Mathf.Round(((float)incinerateProgress.GetValue() + Time.deltaTime / incinerationTime * 100f) * 10f) / 10f, true);

                            objInv.DrainFuel(petrolPerItem * (Time.deltaTime / incinerationTime), true);
                        }

                        ucp.SetProgressBarOn("INCINERATING " + itemToIncinerate.objectName.ToUpper() + "...");
                        ucp.SetProgressBarValue((float)incinerateProgress.GetValue() / 100f);

                        // Only the master removes the item and resets progress, so each item is
                        // consumed once across clients.
                        if (PhotonNetwork.IsMasterClient && (float)incinerateProgress.GetValue() >= 100f)
                        {
                            objInv.pInputSlots[0].ChangeStoredItemAmount(-1);

                            incinerateProgress.SetValue(0f, true);

                            onIncineration.InvokeEvent(true);
                            Singleton<AudioManager>.Instance.PlayEffectSound(transform.position, "glossy_click_10", 0.1f, 1.2f, 2f, 100f, RpcTarget.All);
                        }
                    }
                    else
                    {
                        // Without an item, partial progress is dropped, so a replaced item starts
                        // from 0.
                        fireAudio.SetVolume(0.5f);
                        ucp.SetProgressBarOff();
                        incinerateProgress.SetValue(0f, false);
                        insertText.enabled = true;
                    }
                }
                else
                {
                    // Switched off with fuel: fire muted and progress reset.
                    fireAudio.SetVolume(0f);
                    incinerateProgress.SetValue(0f, false);
                }
            }
            else
            {
                fireAudio.SetVolume(0f);
                incinerateProgress.SetValue(0f, false);
                insertText.enabled = false;
                ucp.SetPowerTextActive(true);
            }

            // Runs every frame on every client so the inventory shows the current progress.
            objInv.SetProgress((float)incinerateProgress.GetValue());
        }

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
        /// Unlike the furnace, the power warning is not set here; Update sets it every frame from
        /// hasPower.
        /// </summary>
        protected void SetHasFuel(bool hasFuel)
        {
            hasPower.SetValue(hasFuel, false);

            UpdateVisuals();
        }

        /// <summary>
        /// Light colour follows the same rules as the furnace, and smoke runs only when on with
        /// fuel; Play is skipped when already emitting so the effect is not restarted.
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

            if (emitParticles == true)
            {
                if (smokeParticles.isEmitting == false)
                    smokeParticles.Play();
            }
            else
            {
                smokeParticles.Stop();
            }
        }
    }
}
