/*
 * Tracks damage on a crystal deposit and, once it breaks, scatters research-crystal pickups and
 * hides the model on all clients. A hit computes the new total locally and sends it to every
 * client by RPC through NaturalResourceManager; each client stores it, and only the master client
 * spawns the drops. Joining players are caught up through PushCrystalSourceDataToPlayer, and the
 * deposit is saved as one JSON file per object name, written only when it differs from the last
 * written or loaded text.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Photon.Pun;
using Game.Saving;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.StorageUnitFramework;
using Game.Audio;
using Game.Utilities;

namespace Game.NaturalResources
{
    public class CrystalSource : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] protected Transform model;
        [SerializeField] protected Transform dropMap;
        [SerializeField] protected Collider mainCollider;
        [SerializeField] protected AudioClip destroySound;
        [Header("Settings")]
        protected static int normalHitsRequired = 12;
        public int pNormalHitsRequired {get{return normalHitsRequired;}}

        public float hitProgress {get; protected set;}

        protected virtual void Awake() 
        {
            if(PhotonNetwork.IsMasterClient == true)
            {
                hitProgress = 0f;
            }
        }

        //EVENT
        public void PushCrystalSourceDataToPlayer(int playerId)
        {
            // An untouched crystal matches the scene default, so nothing is sent.
            if(hitProgress == 0f)
            {
                return;
            }

            Photon.Realtime.Player pushTarget = PhotonNetwork.CurrentRoom.GetPlayer(playerId);

            if(pushTarget != null)
            {
                NaturalResourceManager.Instance.pPhotonView.RPC("SetCrystalSourceData", pushTarget, gameObject.name, model.gameObject.activeSelf, hitProgress);
            }
        }

        public void SetCrystalData(bool _exists, float _hitProgress)
        {
            hitProgress = _hitProgress;
            
            if(_exists == false)
            {
                SetModelActive(false);
            }
        }

        public virtual void Hit(float hitDamage, Vector3 hitPoint, Vector3 hitNormal)
        {
            // Example: progress 0.9 and damage 0.1 send 1.0, which reaches the 0.99 drop
            // threshold.
            SetHitProgress(hitProgress + hitDamage, hitNormal);
        }

        public void SetHitProgress(float newAmount, Vector3 hitNormal)
        {
            // The total is computed by the hitting client and broadcast to all clients, this one
            // included, rather than being added on each receiver.
            NaturalResourceManager.Instance.pPhotonView.RPC("SetCrystalHitProgress", RpcTarget.All, gameObject.name, newAmount, hitNormal);
        }

        public void SetHitProgress_Networked(float newAmount, Vector3 hitNormal)
        {
            hitProgress = newAmount;

            // Every client stores the progress; drops are spawned only on the master client.
            if(hitProgress >= 0.99f && PhotonNetwork.IsMasterClient)
            {
                DropCrystals();
            }
        }

        protected void DropCrystals()
        {
            // Once the model is hidden, further hits past the threshold spawn nothing more.
            if(model.gameObject.activeSelf == false)
            {
                return;
            }

            List<Transform> spawns = new List<Transform>();

            for(int i = 0; i < dropMap.childCount; i ++)
            {
                spawns.Add(dropMap.GetChild(i));
            }

            // Int Random.Range excludes its maximum, so 0 to 3 spawn points are dropped; with 8
            // children, 5 to 8 crystals appear.
            int removeCount = UnityEngine.Random.Range(0, 4);

            for(int i = 0; i < removeCount; i ++)
            {
                spawns.RemoveAt(UnityEngine.Random.Range(0, spawns.Count - 1));
            }

            for(int i = 0; i < spawns.Count; i ++)
            {
                StorageUnitManager.Instance.CreateStorageUnit("Components/ResearchCrystal/ResearchCrystal", 0f, spawns[i].position, spawns[i].rotation * Quaternion.Euler(Vector3.right * 90f));
            }

            AudioManager.Instance.PlayEffectSound(transform.position, destroySound.name, 0.12f, Random.Range(1f, 1.2f), 1f, 50f);
            NaturalResourceManager.Instance.pPhotonView.RPC("SetCrystalModelActive", RpcTarget.All, gameObject.name, false);
        }

        //NETWORKED
        public void SetModelActive(bool active)
        {
            model.gameObject.SetActive(active);
            // The collider is disabled whatever value is passed.
            mainCollider.enabled = false;
        }

        //SAVING AND LOADING
        protected string originalSaveString = string.Empty;
        protected string saveString = string.Empty;

        public bool IsSaveNecessary()
        {
            // A destroyed crystal or any partial damage differs from the scene default and needs a
            // file.
            if(model.gameObject.activeSelf == false)
            {
                return true;
            }

            if(hitProgress > 0f)
            {
                return true;
            }

            return false;
        }

        public virtual void GenerateSaveFiles()
        {
            CrystalSource_Save save = new CrystalSource_Save(gameObject.name, model.gameObject.activeSelf, hitProgress);
            // Must run before Save, which writes whatever this holds.
            saveString = JsonUtility.ToJson(save, true);
        }

        public virtual void Save()
        {
            string filePath = Path.Combine(SaveManager.Instance.crystalSourceSavePath, gameObject.name + SaveManager.Instance.pSaveFileExtension);

            // The path is registered on every call, even when the write below is skipped.
            SaveManager.Instance.validPaths.Add(filePath);

            if (saveString == originalSaveString)
            {
                return;
            }

            originalSaveString = saveString;

            SaveManager.Instance.WriteFile(filePath, saveString);
        }

        public virtual void Load(CrystalSource_Save save, string saveString)
        {
            if(save.exists == false)
            {
                SetModelActive(false);
            }
            
            hitProgress = save.hitProgress;
            // Recording the loaded text means an unchanged state is not rewritten on the next
            // save.
            originalSaveString = saveString;
        }
    }
}
