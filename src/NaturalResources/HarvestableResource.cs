/*
 * Gives a random item stack when picked and regrows the pickup after a random number of in-game
 * hours. Harvest broadcasts a HarvestResource RPC so every client hides the model. The master
 * client alone then picks a regrow time and counts TimeManager hours; when the count is reached,
 * it broadcasts RegrowResource to show the model again. Harvested state and both counters are
 * saved per object as JSON and restored by Load, which resumes the hourly count.
 */
using System.IO;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using Game.Saving;
using Game.InventoryFramework;
using Game.Audio;
using Game.TimeManagement;
using Game.Utilities;

namespace Game.NaturalResources
{
    public class HarvestableResource : MonoBehaviour
    {   
        [Header("Harvestable resouce references")]
        [SerializeField] protected GameObject model;
        [Header("Harvestable resource settings")]
        [SerializeField] protected EntityFramework.CraftableObject itemToGive;
        [SerializeField, Range(1, 10)] protected int minAmount = 1;
        [SerializeField, Range(1, 10)] protected int maxAmount = 1;
        [Header("Regrowth settings")]
        [SerializeField] protected bool regrow = true;
        [SerializeField] protected int regrowTime_Minimum = 24;
        [SerializeField] protected int regrowTime_Maximum = 48;
        [Header("Harvestable resource audio")]
        [SerializeField] protected AudioClip harvestSound;
        [SerializeField] protected float harvestSoundVolume = 0.1f;
        [SerializeField] protected float harvestSoundPitch_Minimum = 0.8f;
        [SerializeField] protected float harvestSoundPitch_Maximum = 1.2f;

        protected bool isHarvested;
        public bool pIsHarvested{get{return isHarvested;}}

        protected int requiredRegrowTime;
        protected int currentRegrowTime;

        public virtual void Harvest() 
        {
            // The RPC hides the model on every client, this one included; sound and items stay
            // local to the harvesting client.
            NaturalResourceManager.Instance.pPhotonView.RPC("HarvestResource", RpcTarget.All, gameObject.name);
            AudioManager.Instance.PlayEffectSound(transform.position, harvestSound.name ,harvestSoundVolume, Random.Range(harvestSoundPitch_Minimum, harvestSoundPitch_Maximum), 2f, 50f);
            // Int Random.Range excludes its maximum, hence the +1: minAmount 1 and maxAmount 3
            // give 1, 2 or 3 items.
            Inventory.Instance.AddItemToInventory(itemToGive.pPrefabAssetPath, Random.Range(minAmount, maxAmount + 1), false, true, 0f, false);
        }

        //EVENT
        public virtual void Harvest_Networked()
        {
            model.gameObject.SetActive(false);
            isHarvested = true;

            // Only the master counts regrowth, so one client decides when the resource returns.
            if(PhotonNetwork.IsMasterClient == true)
            {
                currentRegrowTime = 0;
                // Both limits are inclusive: 24 and 48 give a wait of 24 to 48 hours.
                requiredRegrowTime = Random.Range(regrowTime_Minimum, regrowTime_Maximum + 1);
                TimeManager.Instance.onNewHour += IncrementRegrowProgress;
            }
        }

        protected virtual void IncrementRegrowProgress()
        {
            // Called once per new in-game hour while subscribed.
            currentRegrowTime ++;

            if(currentRegrowTime >= requiredRegrowTime)
            {
                Regrow();
            }
        }

        protected virtual void Regrow()
        {
            // Unsubscribing first stops the count until the next harvest subscribes it again.
            TimeManager.Instance.onNewHour -= IncrementRegrowProgress;
            NaturalResourceManager.Instance.pPhotonView.RPC("RegrowResource", RpcTarget.All, gameObject.name);
        }

        //NETWORKED
        public virtual void Regrow_Networked()
        {
            model.gameObject.SetActive(true);
            isHarvested = false;
            // Counters are cleared for the next harvest cycle.
            currentRegrowTime = 0;
            requiredRegrowTime = 0;
        }

        //EVENT
        public void PushDataToPlayer(int playerID)
        {
            // An unharvested resource matches the scene default, so nothing is sent.
            if(isHarvested == false)
            {
                return;
            }

            Photon.Realtime.Player pushTarget = PhotonNetwork.CurrentRoom.GetPlayer(playerID);

            if(pushTarget != null)
            {
                // Replays the harvest RPC to that one player so their copy hides the model; no
                // timer starts there unless that player is master.
                NaturalResourceManager.Instance.pPhotonView.RPC("HarvestResource", pushTarget, gameObject.name);
            }
        }

        //SAVING AND LOADING
        protected string originalSaveString = string.Empty;
        protected string saveString = string.Empty;

        public virtual void GenerateSaveFiles()
        {
            HarvestableResource_Save save = new HarvestableResource_Save(gameObject.name, isHarvested, requiredRegrowTime, currentRegrowTime);
            saveString = JsonUtility.ToJson(save, true);
        }

        public virtual void Save()
        {
            string filePath = Path.Combine(SaveManager.Instance.harvestableResourceSavePath, gameObject.name + SaveManager.Instance.pSaveFileExtension);

            // Registered on each call, even when the write below is skipped.
            SaveManager.Instance.validPaths.Add(filePath);

            if (saveString == originalSaveString)
            {
                return;
            }

            originalSaveString = saveString;

            SaveManager.Instance.WriteFile(filePath, saveString);
        }

        public virtual void Load(HarvestableResource_Save save, string _saveString)
        {
            // Example: a saved 10 of 30 hours means regrowth follows 20 more new hours.
            currentRegrowTime = save.currentRegrowTime;
            requiredRegrowTime = save.requiredRegrowTime;

            if(save.isHarvested == true)
            {
                isHarvested = true;
                model.gameObject.SetActive(false);
                isHarvested = true;
                // Resubscribing resumes the count from the saved value instead of drawing a new
                // regrow time.
                TimeManager.Instance.onNewHour += IncrementRegrowProgress;   
            }

            originalSaveString = _saveString;
        }

        public virtual bool IsSaveNecessary()
        {
            // Only a harvested resource differs from its default state.
            return isHarvested;
        }
    }
}
