/*
 * Models an ore patch whose stock is mined by accumulated damage, refills daily, and sinks as the
 * combined stock of its group falls. Hit adds damage locally and, each time it passes 100, spawns
 * a piece and sends a ChangeResourceAmount RPC; amount itself changes only in
 * ChangeAmount_Networked on each client. Neighbour lists tie patches into a group that shares one
 * sink depth. The master replenishes on each new day, the max is scaled by a game multiplier once
 * loading completes, and save and catch-up data carry amount and hit progress.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Photon.Pun;
using Game.Saving;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.StorageUnitFramework;
using Game.TimeManagement;
using Game.Utilities;

namespace Game.NaturalResources
{
    public class NaturalResource : MonoBehaviour
    {
        [SerializeField] protected CraftableObject resourceToDrop;
        [SerializeField] protected int maxAmount = 1000;
        public int pMaxAmount{get{return maxAmount;}}
        public int amount {get; protected set;}
        public float hitProgress {get; protected set;}
        /// <summary>
        /// When set, Awake makes every listed neighbour also list the other neighbours and this
        /// patch.
        /// </summary>
        public bool replicateNeighbours;
        public List<NaturalResource> neighbourResources = new List<NaturalResource>();
        public CraftableObject pResourceToDrop{get{return resourceToDrop;}}
        /// <summary>
        /// Full-stock position; UpdateVisualPosition lowers the patch from here.
        /// </summary>
        protected Vector3 originalPos = Vector3.zero;

        protected virtual void Awake()
        {
            amount = maxAmount;
            originalPos = transform.position;
            hitProgress = 0f;

            if(replicateNeighbours == true)
            {
                for(int i = 0; i < neighbourResources.Count; i ++)
                {
                    List<NaturalResource> neighbours = new List<NaturalResource>();
                    neighbours.AddRange(neighbourResources);
                    // Example: if A lists B and C, then B gains C and A, and C gains B and A.
                    neighbours.Remove(neighbourResources[i]);
                    neighbours.Add(this);

                    neighbourResources[i].neighbourResources.AddRange(neighbours);
                }
            }
        }

        protected virtual void Start()
        {
            TimeManager.Instance.onNewDay += Replenish;
            // Scaling the max is deferred until the save load completes.
            SaveManager.Instance.onLoadComplete += SetMaxAmount;
        }

        protected void SetMaxAmount()
        {
            // Example: a max of 1000 with multiplier 0.5 becomes 500, and a full amount of 1000 is
            // clamped to 500; a larger multiplier raises only the max.
            maxAmount = (int)(maxAmount * GameManager.Instance.orePatchAmount_Multiplier);
            amount = Mathf.Clamp(amount, 0, maxAmount);
        }

        public void SetResourceData(int _amount, float _hitProgress)
        {
            amount = Mathf.Clamp(_amount, 0, maxAmount);
            hitProgress = Mathf.Clamp(_hitProgress, 0f, 100f);
        }

        public virtual void Hit(Vector3 hitPosition, Vector3 hitNormal, float hitDamage)
        {
            // Every 100 points of damage gives one piece and resets progress; an empty patch keeps
            // no progress. The piece is spawned by the client that calls Hit.
            hitProgress = amount > 0 ? hitProgress + hitDamage : 0f;

            if(hitProgress >= 100f)
            {
                // Progress resets rather than carrying over; 95 plus 10 damage yields one piece
                // and 0, not 5.
                hitProgress = 0f;
                // Amount is not changed here; the RPC applies the decrement on every client.
                ChangeAmount(-1);
                StorageUnitManager.Instance.CreateStorageUnit(resourceToDrop.pPrefabAssetPath, 0f, hitPosition, UnityEngine.Random.rotation, Vector3.zero, Vector3.zero, Vector3.up * 350f, new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)) * Random.Range(0f, 4f), false);
                UpdateVisualPosition();
            }

            // Sent on every hit, so all clients, this one included, store the same progress.
            NaturalResourceManager.Instance.pPhotonView.RPC("SetResourceHitProgress", RpcTarget.All, gameObject.name, hitProgress);
        }

        public void SetHitProgress(float _hitProgress)
        {
            hitProgress = Mathf.Clamp(_hitProgress, 0f, 100f);
        }

        protected string originalSaveString = string.Empty;
        protected string saveString = string.Empty;

        public virtual bool IsSaveNecessary()
        {
            // A patch left below max or partly damaged differs from the default and needs a file.
            if(amount != maxAmount)
            {
                return true;
            }                                   

            if(hitProgress != 0f)
            {
                return true;
            }

            return false;
        }

        public virtual void GenerateSaveFiles()
        {
            NaturalResource_Save save = new NaturalResource_Save(gameObject.name, amount, hitProgress);
            saveString = JsonUtility.ToJson(save, true);
        }

        public virtual void Save()
        {
            string filePath = Path.Combine(SaveManager.Instance.oresSavePath, gameObject.name + SaveManager.Instance.pSaveFileExtension);

            SaveManager.Instance.validPaths.Add(filePath);

            // Skips the disk write when the text matches the last write or load; the path is still
            // registered above.
            if (saveString == originalSaveString)
            {
                return;
            }

            originalSaveString = saveString;

            SaveManager.Instance.WriteFile(filePath, saveString);
        }

        public virtual void Load(NaturalResource_Save save, string _saveString)
        {
            amount = Mathf.Clamp(save.amount, 0, maxAmount);
            hitProgress = Mathf.Clamp(save.hitProgress, 0f, 100f);

            // Neighbours are moved too, since their depth depends on this patch's amount.
            UpdateVisualPosition();

            if(replicateNeighbours == true)
            {
                for(int i = 0; i < neighbourResources.Count; i ++)
                {
                    neighbourResources[i].UpdateVisualPosition();
                }        
            }

            originalSaveString = _saveString;
        }

        protected virtual void Replenish()
        {
            // Only the master adds stock, and a full patch is skipped.
            if(!PhotonNetwork.IsMasterClient || amount == maxAmount)
            {
                return;
            }

            // Example: a max of 1000 at 0.1 per day adds 100; ChangeAmount_Networked clamps the
            // result to max.
            ChangeAmount((int)(maxAmount * GameManager.Instance.oreRegenPerDay_Percentage));
        }

        public virtual void UpdateVisualPosition()
        {
            // Sink depth uses the fill fraction of this patch and all its neighbours together.
            int totalMaxAmount = maxAmount;
            int totalAmount;

            for(int i = 0; i < neighbourResources.Count; i ++)
            {
                totalMaxAmount += neighbourResources[i].maxAmount;
            }

            totalAmount = amount;

            for(int i = 0; i < neighbourResources.Count; i ++)
            {
                totalAmount += neighbourResources[i].amount;
            }

            // Example: 1500 of 2000 in total leaves a quarter empty, lowering the patch 0.15 ×
            // 0.25 = 0.0375 units; an empty group sinks 0.15.
            transform.position = originalPos - new Vector3(0f, 0.15f * (1f - ((float) totalAmount / (float) totalMaxAmount)), 0f);
        }

        //EVENT
        public void ChangeAmount(int change)
        {
            NaturalResourceManager.Instance.pPhotonView.RPC("ChangeResourceAmount", RpcTarget.All, gameObject.name, change);
        }
        //NETWORKED
        public void ChangeAmount_Networked(int change)
        {
            // Amount stays between 0 and maxAmount however large the change.
            amount = Mathf.Clamp(amount + change, 0, maxAmount);
            UpdateVisualPosition();
        }

        public void PushResourceDataToPlayer(int playerId)
        {
            // A full, undamaged patch matches the default, so nothing is sent.
            if(amount == maxAmount && hitProgress == 0f)
            {
                return;
            }

            Photon.Realtime.Player pushTarget = PhotonNetwork.CurrentRoom.GetPlayer(playerId);

            if(pushTarget != null)
            {
                NaturalResourceManager.Instance.pPhotonView.RPC("SetResourceData", pushTarget, gameObject.name, amount, hitProgress);
            }
        }
    }
}
