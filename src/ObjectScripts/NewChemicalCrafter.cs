/*
 * Runs a placeable machine that, while switched on and fuelled, uses up the ingredients of the
 * recipe selected in its first output slot and makes one item after craftTime seconds, kept in
 * step across clients with Photon. Each frame, Update checks the machine state, and on the master
 * client it removes the ingredients and calls StartCrafting once the requirements are met and the
 * output has room. StartCrafting replicates itself by RPC and runs two coroutines: Craft drains
 * fuel, waits and inserts the item, while MoveProgressBar tracks progress as a 0–100 percentage in
 * craftProgress. Saving adds the path of the item being crafted, so that Start can resume a partly
 * finished craft, and clients that join later fetch that path from the master through
 * SendObjectDataToPlayer and ReceiveObjectData.
 */
using Game.Audio;
using Game.EntityFramework;
using Game.Manufacturing;
using Game.Power;
using Game.Programming;
using Game.Saving;
using Game.Utilities;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/*
================================================================================
Script - [NewChemicalCrafter.cs]
-------------------------
Used by Chemical Crafters, machines that can produce items if they are provided
with inputs.
*/

namespace Game.ObjectScripts
{
    public class NewChemicalCrafter : PlaceableObject
    {
        #region Events
        /// <summary>
        /// Raised at the end of every Craft coroutine run, on each client that ran it, after the
        /// item has been inserted on the master.
        /// </summary>
        public class CraftComplete : MEvent
        {

        }
        #endregion

        #region Variables
        /// <summary>
        /// Created in SetupFunctionality rather than inline. craftProgress holds a percentage from
        /// 0 to 100, not a fraction.
        /// </summary>
        private MVariable_Conditional isOn;
        private MVariable_Percentage craftProgress;
        private MVariable_Conditional hasPower;
        private CraftComplete onCraftComplete;

        [SerializeField]
        protected UniversalControlPanel ucp;
        [SerializeField]
        protected ObjectInventory objInv;
        [SerializeField]
        protected UniversalLight uniLight;
        [SerializeField]
        protected ParticleSystem smokeParticles;
        [SerializeField]
        protected MachineSound sounds;
        [SerializeField]
        protected SmoothLoopedAudio engineSounds;
        [SerializeField]
        protected GameObject craftContainer;
        [SerializeField]
        protected Text itemNameText;
        [SerializeField]
        protected Text noMatsText;
        [SerializeField]
        protected Image itemIconImage;
        [SerializeField]
        protected PowerObject powerObj;
        [SerializeField]
        protected MachinePowerType powerType;

        /// <summary>
        /// Playback speed of the piston bank animations, ramped each frame in Update. It heads
        /// toward 2 while crafting, is capped at 1 when the machine is running but idle, and drops
        /// toward 0 when the machine is off or has no power.
        /// </summary>
        protected float pistonSpeedMultiplier;
        /// <summary>
        /// True from StartCrafting until the Craft coroutine ends. Update checks it so that a
        /// second craft cannot start on top of a running one.
        /// </summary>
        private bool isCrafting;
        /// <summary>
        /// Only the Craft coroutine is kept here, so that a new StartCrafting call can stop the
        /// previous one.
        /// </summary>
        private Coroutine craftCoroutine;

        [Header("References")]
        [SerializeField]
        protected List<Animation> pistonBankAnims = new List<Animation>();

        [Header("Settings")]
        [SerializeField]
        protected float craftTime = 8.0f;
        [SerializeField]
        protected float powerPerItem = 20.0f;

        /// <summary>
        /// Recipe path whose icon and name are currently shown. Update compares it each frame, so
        /// the visuals are refreshed only when the selection changes.
        /// </summary>
        string displayedItemAssetPath = string.Empty;

        /// <summary>
        /// Item path of the craft in progress. It is sent to clients that join later and written
        /// into the save.
        /// </summary>
        string craftedItemAssetPath = string.Empty;
        /// <summary>
        /// Set by Load from the save file and read once in Start to resume an interrupted craft.
        /// </summary>
        string loadedCraftedItemAssetPath = string.Empty;
        #endregion

        #region Functions
        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            isOn = new MVariable_Conditional();
            isOn.SetupVariable("Is on?", "Is the machine currently on?", this, false, true, true);
            // Keeps the panel switch and the light and smoke visuals matched to isOn whenever it
            // changes, whatever set it.
            isOn.onValueChanged += () => ucp.SetIsOn(isOn.GetValue());
            isOn.onValueChanged += UpdateVisuals;

            craftProgress = new MVariable_Percentage();
            craftProgress.SetupVariable("Craft progress", "The current craft progress expressed as a percentage.", this, 0.0f, false, true);

            hasPower = new MVariable_Conditional();
            hasPower.SetupVariable("Has fuel/power?", "Does the machine currently have sufficient fuel/power?", this, false, false, true);

            onCraftComplete = new CraftComplete();
            onCraftComplete.SetupEvent("On crafting complete", "This executes when an item has been successfully crafted.", this);
        }

        protected override void Start()
        {
            base.Start();

            ucp.SetPowerTextActive(true);

            ucp.onSwitchOn += TurnOn;
            ucp.onSwitchOff += TurnOff;

            // hasPower is driven by inventory events, so fuel running out or being restored flips
            // the machine between the running and stopped branches in Update.
            objInv.onPowerInserted += UpdateVisuals;
            objInv.onPowerRestored += () => SetHasFuel(true);
            objInv.onPowerDepleted += () => SetHasFuel(false);

            // A freshly placed machine starts with no fuel, even if the prefab carried a value.
            if(loadedAsCreation)
            {
                SetHasFuel(false);
            }

            UpdateVisuals();

            // Only the master pushes a loaded on-state to the panel switch.
            if (PhotonNetwork.IsMasterClient && isOn.GetValue())
            {
                ucp.SetIsOn(true);
            }

            if(hasPower.GetValue())
            {
                ucp.SetPowerTextActive(false);
            }

            // Each bank starts paused at a staggered phase (0, 0.25, 0.5, 0.75 for four banks), so
            // the pistons move out of step once Update gives them speed.
            for (int i = 0; i < pistonBankAnims.Count; i++)
            {
                pistonBankAnims[i].Play("ChemicalCrafter_PistonBank_Spin");
                pistonBankAnims[i]["ChemicalCrafter_PistonBank_Spin"].normalizedTime = 0.25f * i;
                pistonBankAnims[i]["ChemicalCrafter_PistonBank_Spin"].speed = 0.0f;
            }

            // Resumes a craft that was saved mid-way. With 50% progress and craftTime 8, the start
            // time is 0.5 × 8 = 4, so only 4 seconds remain, and replicate=true tells the other
            // clients to resume as well.
            if (PhotonNetwork.IsMasterClient && loadedAsCreation == false && enabled == true && isGhost == false && craftProgress.GetValue() > 0.0f && loadedCraftedItemAssetPath != string.Empty)
            {
                StartCrafting(loadedCraftedItemAssetPath, (craftProgress.GetValue() / 100.0f) * craftTime, true);
            }

            if(powerType == MachinePowerType.Electric)
            {
                // Scales the maximum consumption by the share craftTime takes of 2.5 in-game days.
                // With craftTime 8 and ingameDayLength 1200, powerPerItem = pMaxConsumption × 8 /
                // 3000.
                powerPerItem = powerObj.pMaxConsumption * (craftTime / (GameManager.Instance.ingameDayLength * 2.5f));
            }
        }

        /// <summary>
        /// Clears crafting and display state so a newly created copy starts idle with no fuel and
        /// no progress.
        /// </summary>
        public override void ResetObjectForCreation()
        {
            base.ResetObjectForCreation();

            hasPower.SetValue(false, false);
            craftProgress.SetValue(0.0f);

            isCrafting = false;

            craftedItemAssetPath = string.Empty;
            displayedItemAssetPath = string.Empty;
        }

        protected override void ObjectDataReceived()
        {
            base.ObjectDataReceived();

            // Asks the master, passing this client's actor number, for the item currently being
            // crafted.
            pView.RPC("SendObjectDataToPlayer", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);

            UpdateVisuals();
        }

        [PunRPC]
        protected void SendObjectDataToPlayer(int plrIndex)
        {
            if (craftedItemAssetPath != string.Empty)
            {
                pView.RPC("ReceiveObjectData", PhotonNetwork.CurrentRoom.GetPlayer(plrIndex), craftedItemAssetPath);
            }
        }

        [PunRPC]
        protected void ReceiveObjectData(string _craftedItemAssetPath)
        {
            if (craftProgress.GetValue() > 0.0f)
            {
                isCrafting = true;
                StartCrafting(_craftedItemAssetPath, (craftProgress.GetValue() / 100.0f) * craftTime, false);
            }

            UpdateVisuals();
        }

        protected override void SetupAttributes()
        {
            base.SetupAttributes();

            // Coal usage is shown as powerPerItem / 100 (the default 20 shows 0.2 per item),
            // petrol as litres directly, and electric machines show no usage line.
            if (powerType == MachinePowerType.Coal)
            {
                objectAttributes.Add(new ObjectAttribute(ObjectManager.Instance.attributeIcon_Power, "Coal usage: " + ((powerPerItem) / 100.0f).ToString() + " / item", new Color32(44, 50, 58, 255), new Color32(225, 225, 230, 255)));
            }
            else if (powerType == MachinePowerType.Petrol)
            {
                objectAttributes.Add(new ObjectAttribute(ObjectManager.Instance.attributeIcon_Power, "Petrol usage: " + ((powerPerItem)).ToString() + "L / item", new Color32(44, 50, 58, 255), new Color32(225, 225, 230, 255)));
            }

            objectAttributes.Add(new ObjectAttribute(ObjectManager.Instance.attributeIcon_Production, "Craft time: " + craftTime.ToString() + "s", new Color32(44, 50, 58, 255), new Color32(225, 225, 230, 255)));
        }

        protected override void Update()
        {
            base.Update();

            if(powerObj != null)
            {
                // The power object follows the switch alone, whether or not there is fuel.
                powerObj.SetIsActive(isOn.GetValue(), false);
            }

            // Running branch: the machine needs both the switch on and power. Any other case falls
            // through to the shutdown branch below.
            if (hasPower.GetValue() == true && isOn.GetValue() == true)
            {
                sounds.Startup();

                if (objInv.pOutputSlots[0].selectedRecipeAssetPath == string.Empty)
                {
                    ucp.ShowScreenError("NO RECIPE SELECTED");

                    craftContainer.gameObject.SetActive(false);
                }
                else
                {
                    ucp.HideScreenError();

                    if(displayedItemAssetPath != objInv.pOutputSlots[0].selectedRecipeAssetPath)
                    {
                        RefreshCraftContainerVisuals();
                    }

                    craftContainer.gameObject.SetActive(true);

                    if (isCrafting == false)
                    {
                        if (AreReqsFulfilled() == true)
                        {
                            noMatsText.enabled = false;

                            // Checks that the output slot has room before any ingredients are
                            // taken, so a full output never consumes materials.
                            if (objInv.Output_CanItemBeInserted(objInv.pOutputSlots[0].selectedRecipeAssetPath))
                            {
                                ucp.HideScreenError();

                                // Only the master consumes ingredients and starts the craft. Other
                                // clients start through the StartCrafting RPC.
                                if (PhotonNetwork.IsMasterClient)
                                {
                                    RemoveReqs();

                                    StartCrafting(objInv.pOutputSlots[0].selectedRecipeAssetPath, 0.0f, true);
                                }
                            }
                            else
                            {
                                ucp.ShowScreenError("OUTPUT FULL");
                            }
                        }
                        else
                        {
                            noMatsText.enabled = true;
                        }
                    }
                    else
                    {
                        noMatsText.enabled = false;
                    }
                }

                if (isCrafting == true)
                {
                    // Ramps up by 1 per second to at most 2 while crafting.
                    pistonSpeedMultiplier = Mathf.Clamp(pistonSpeedMultiplier + (1.0f * Time.deltaTime), 0.0f, 2.0f);

                    engineSounds.SetVolume(1.0f);
                }
                else
                {
                    // When idle the cap is 1, so a speed of 2 left over from a finished craft
                    // snaps straight back to 1.
                    pistonSpeedMultiplier = Mathf.Clamp(pistonSpeedMultiplier + (1.0f * Time.deltaTime), 0.0f, 1.0f);

                    engineSounds.SetVolume(0.5f);
                }
            }
            else
            {
                // Off or unpowered: the speed winds down to 0 over at most one second.
                pistonSpeedMultiplier = Mathf.Clamp(pistonSpeedMultiplier - (1.0f * Time.deltaTime), 0.0f, 1.0f);

                sounds.Shutdown();
                engineSounds.SetVolume(0.0f);

                craftContainer.gameObject.SetActive(false);

                noMatsText.enabled = false;
            }

            for (int i = 0; i < pistonBankAnims.Count; i++)
            {
                pistonBankAnims[i]["ChemicalCrafter_PistonBank_Spin"].speed = pistonSpeedMultiplier;
            }
        }

        protected virtual void TurnOn()
        {
            // Sets the value locally, then broadcasts to all clients including this one, so
            // SetIsOn also runs here and updates the panel and visuals.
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

        protected void SetHasFuel(bool hasFuel)
        {
            hasPower.SetValue(hasFuel, false);

            ucp.SetPowerTextActive(!hasFuel);
        }

        /// <summary>
        /// Light is green when on and powered, red when on without power, and off when switched
        /// off. Smoke plays only on non-electric machines and only in the green state.
        /// </summary>
        protected virtual void UpdateVisuals()
        {
            bool particlesEmitting = false;

            if (isOn.GetValue() == true)
            {
                if (hasPower.GetValue() == true)
                {
                    uniLight.SetColor(UniversalLight.Color.Green);

                    particlesEmitting = true;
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
                if (particlesEmitting == true)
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
        /// The requirement list repeats an item once per unit needed, so it is tallied first: [A,
        /// A, B] becomes A:2 and B:1, and each tally is then compared with the input amounts. An
        /// empty or null recipe returns false, and an empty requirement list returns true.
        /// </summary>
        protected bool AreReqsFulfilled()
        {
            if (objInv.pOutputSlots[0].selectedRecipeAssetPath == string.Empty || objInv.pOutputSlots[0].selectedRecipeAssetPath == null)
            {
                return false;
            }

            List<string> reqs = ObjectManager.Instance.GetObjectReqs(objInv.pOutputSlots[0].selectedRecipeAssetPath);
            List<string> reqTypes = new List<string>();
            Dictionary<string, int> reqAmounts = new Dictionary<string, int>();

            for (int i = 0; i < reqs.Count; i++)
            {
                if (!reqTypes.Contains(reqs[i]))
                {
                    reqTypes.Add(reqs[i]);

                    reqAmounts.Add(reqs[i], 1);
                }
                else
                {
                    reqAmounts[reqs[i]]++;
                }
            }

            for (int i = 0; i < reqTypes.Count; i++)
            {
                if (objInv.GetItemAmountInInputs(reqTypes[i]) < reqAmounts[reqTypes[i]])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same tally as AreReqsFulfilled and removes each counted amount. Update calls it
        /// only after that check has passed and the recipe path is known to be non-empty.
        /// </summary>
        protected void RemoveReqs()
        {
            List<string> reqs = ObjectManager.Instance.GetObjectReqs(objInv.pOutputSlots[0].selectedRecipeAssetPath);
            List<string> reqTypes = new List<string>();
            Dictionary<string, int> reqAmounts = new Dictionary<string, int>();

            for (int i = 0; i < reqs.Count; i++)
            {
                if (!reqTypes.Contains(reqs[i]))
                {
                    reqTypes.Add(reqs[i]);

                    reqAmounts.Add(reqs[i], 1);
                }
                else
                {
                    reqAmounts[reqs[i]]++;
                }
            }

            for (int i = 0; i < reqTypes.Count; i++)
            {
                objInv.RemoveAmountOfItem(reqTypes[i], reqAmounts[reqTypes[i]], true);
            }
        }

        [PunRPC]
        protected void StartCrafting(string _craftedItemAssetPath, float _startTime, bool replicate)
        {
            if (craftCoroutine != null)
            {
                StopCoroutine(craftCoroutine);

                craftCoroutine = null;
            }

            isCrafting = true;
            craftedItemAssetPath = _craftedItemAssetPath;

            ucp.SetProgressBarOn(string.Empty);

            craftCoroutine = StartCoroutine(Craft(_craftedItemAssetPath, _startTime));

            StartCoroutine(MoveProgressBar(_startTime));

            if (replicate == true)
            {
                pView.RPC("StartCrafting", RpcTarget.Others, _craftedItemAssetPath, _startTime, false);
            }
        }

        /// <summary>
        /// Walks from startTime up to craftTime in frame steps, writing 0–100 to craftProgress and
        /// the inventory and 0–1 to the panel bar. A start time of 4 out of 8 begins at 50%. After
        /// the loop, the values are set exactly to 100% and 1.
        /// </summary>
        protected IEnumerator MoveProgressBar(float startTime)
        {
            for (float i = startTime; i < craftTime; i += Time.deltaTime)
            {
                if (craftProgress != null)
                {
                    craftProgress.SetValue((i / craftTime) * 100.0f, false);
                }

                ucp.SetProgressBarValue(i / craftTime);
                objInv.SetProgress((i / craftTime) * 100.0f);

                yield return new WaitForEndOfFrame();
            }

            if (craftProgress != null)
            {
                craftProgress.SetValue(100.0f, false);
            }

            ucp.SetProgressBarValue(1.0f);
            objInv.SetProgress(100.0f);
        }

        /// <summary>
        /// Fuel is drained only on a fresh start (startTime 0) on the master, so a resumed craft is
        /// not charged twice. The wait covers only the remaining craftTime - startTime seconds.
        /// </summary>
        protected IEnumerator Craft(string _craftedItemAssetPath, float startTime)
        {
            if (startTime == 0.0f && PhotonNetwork.IsMasterClient)
            {
                objInv.DrainFuel(powerPerItem, true);
            }

            yield return new WaitForSeconds(craftTime - startTime);

            if (PhotonNetwork.IsMasterClient)
            {
                // Only the master inserts the item and plays the click sound. Every client then
                // resets its crafting state and progress to 0 below.
                objInv.Output_InsertItem(_craftedItemAssetPath, 1, 100.0f, true);

                AudioManager.Instance.PlayEffectSound(transform.position, "glossy_click_10", 0.1f, 1.2f, 2.0f, 100.0f);
            }

            yield return new WaitForEndOfFrame();

            isCrafting = false;

            craftCoroutine = null;

            onCraftComplete.InvokeEvent();

            craftProgress.SetValue(0.0f, false);
            ucp.SetProgressBarValue(0.0f);
            objInv.SetProgress(0.0f);
        }

        /// <summary>
        /// Records the shown recipe in displayedItemAssetPath so Update stops refreshing until the
        /// selection changes again.
        /// </summary>
        protected void RefreshCraftContainerVisuals()
        {
            displayedItemAssetPath = objInv.pOutputSlots[0].selectedRecipeAssetPath;
            itemIconImage.sprite = ObjectManager.Instance.GetObjectIcon(objInv.pOutputSlots[0].selectedRecipeAssetPath);
            itemNameText.text = ObjectManager.Instance.GetObjectName(objInv.pOutputSlots[0].selectedRecipeAssetPath);
        }
        /// <summary>
        /// Reads back saveString as the base save data and re-serialises it with the crafted item
        /// path added. If parsing fails, it falls back to the base save and saveString is left
        /// unchanged.
        /// </summary>
        public override void Save(string parentPath)
        {
            SaveManager.Instance.GenerateFilesafeDirectoryName(entityName, parentPath);

            PlaceableObject_Save pSave = null;

            try
            {
                pSave = JsonUtility.FromJson<PlaceableObject_Save>(saveString);
            }
            catch (System.ArgumentException)
            {
                Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");

                base.Save(parentPath);
                return;
            }

            NewAutocrafter_Save save = new NewAutocrafter_Save(pSave.entityName, pSave.objectGUID, pSave.objectType, pSave.position, pSave.rotation, pSave.objectPrefabAssetPath, pSave.velocity, pSave.angularVelocity, pSave.currentHealth, craftedItemAssetPath);
            saveString = JsonUtility.ToJson(save, true);
            base.Save(parentPath);
        }

        /// <summary>
        /// Creations skip the crafter data. Otherwise the saved item path is kept in
        /// loadedCraftedItemAssetPath for Start to resume from, and an unreadable save leaves it
        /// empty, so nothing resumes.
        /// </summary>
        public override void Load(string loadedString, string pathToObjectFolder)
        {
            base.Load(loadedString, pathToObjectFolder);

            if (loadedAsCreation)
            {
                return;
            }

            NewAutocrafter_Save save = null;

            try
            {
                save = JsonUtility.FromJson<NewAutocrafter_Save>(loadedString);
            }
            catch (System.ArgumentException)
            {
                Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");

                return;
            }

            if (save != null)
            {
                loadedCraftedItemAssetPath = save.craftedItem;
            }
        }
        #endregion
    }
}
