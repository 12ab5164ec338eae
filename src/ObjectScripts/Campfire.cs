/*
 * Runs a placeable fire that, once lit, counts down its burn time and turns accepted items resting
 * in its trigger into new items. Units entering the trigger are tracked in unitsToMelt, each with
 * its own timer in meltTime. On the master client, Update advances those timers while the fire is
 * lit and moves finished units into readyItems. CheckReadyItems then consumes at most one ready
 * unit per frame and spawns its product at dropPoint. Lighting is sent to all clients by RPC, and
 * a client that receives object data asks the master for isLit and the remaining life through
 * PushObjectData and SetObjectData.
 */
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace Game.ObjectScripts
{
    using EntityFramework;
    using Interaction;
    using Settings;
    using Utilities;
    using Saving;
    using StorageUnitFramework;
    using Audio;

    public class Campfire : PlaceableObject
    {
        [Header("Campfire references")]
        [SerializeField] protected ParticleSystem fireParticles = null;
        [SerializeField] protected ParticleSystem smokeParticles = null;
        [SerializeField] protected AudioSource fireSound = null;
        [SerializeField] protected GameObject intObjGameObject = null;
        [SerializeField] protected AudioClip[] smeltSounds = null;
        [SerializeField] protected MessageDisplayer msgDisplayer = null;
        [SerializeField] protected Transform dropPoint = null;
        /// <summary>
        /// Units currently inside the trigger that are still heating. TriggerEnter, TriggerExit and
        /// FinishSmelting add or remove each unit here and its meltTime key together.
        /// </summary>
        protected List<StorageUnit> unitsToMelt = new List<StorageUnit>();
        /// <summary>
        /// Seconds each tracked unit has spent in the trigger while the fire was lit. Update reads
        /// this by key with the indexer, so a unit in unitsToMelt without a key here would throw
        /// KeyNotFoundException.
        /// </summary>
        protected Dictionary<StorageUnit, float> meltTime = new Dictionary<StorageUnit, float>();

        [Header("Campfire settings")]
        [SerializeField] protected float smeltTime = 8.0f;
        /// <summary>
        /// Total burn time in seconds. It is copied into remainingLife on Awake and on reset.
        /// </summary>
        [SerializeField] protected float lifeTime = 300.0f;
        protected bool isLit = false;
        /// <summary>
        /// Units whose timer has reached smeltTime and that are waiting for CheckReadyItems to turn
        /// them into output.
        /// </summary>
        protected List<StorageUnit> readyItems = new List<StorageUnit>();
        protected float remainingLife = 0.0f;

        protected override void Awake()
        {
            base.Awake();
            // Every instance starts with a full burn. Load or SetObjectData may overwrite this
            // later.
            this.remainingLife = this.lifeTime;
        }

        protected override void ObjectDataReceived()
        {
            base.ObjectDataReceived();
            // A non-master client asks the master for the current fire state. The master answers
            // only this player, through PushObjectData.
            if (!PhotonNetwork.IsMasterClient) { this.pView.RPC("PushObjectData", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber); }
        }
        public override void ResetObjectForCreation()
        {
            base.ResetObjectForCreation();
            this.remainingLife = this.lifeTime;
            if (!this.enabled)
            {
                this.fireParticles.Stop();
                this.smokeParticles.Stop();
                this.fireSound.Stop();
            }
        }
        protected override void Update()
        {
            base.Update();
            if (!this.enabled)
            {
                this.fireParticles.Stop();
                this.smokeParticles.Stop();
                this.fireSound.Stop();
            }
            if (PhotonNetwork.IsMasterClient)
            {
                // The loop runs over a copy because FinishSmelting removes entries from
                // unitsToMelt. Looping over the live list would skip the unit after each one that
                // is removed.
                List<StorageUnit> checkMelt = new List<StorageUnit>();
                checkMelt.AddRange(this.unitsToMelt);
                for(int i = 0; i < checkMelt.Count; i++)
                {
                    // Timers advance only while the fire is lit, so an unlit fire keeps each
                    // unit's progress. For example, at 60 frames per second with smeltTime 8, a
                    // unit finishes after about 480 lit frames.
                    if (this.isLit) { this.meltTime[checkMelt[i]] += Time.deltaTime; }
                    if (this.meltTime[checkMelt[i]] >= this.smeltTime) { StorageUnit su = checkMelt[i]; this.FinishSmelting(su); }
                }
            }
            if (this.isLit)
            {
                // A lit fire is not returned to the inventory on pickup. The unlit branch below
                // sets this flag back to true.
                this.returnedToInvOnPickup = false;
                // effectsVolume is on a 0 to 100 scale, and this maps it to a volume between 0 and
                // 0.1. For example, a setting of 50 gives 0.05.
                this.fireSound.volume = 0.1f * Singleton<SettingsManager>.Instance.effectsVolume / 100.0f;
                this.remainingLife -= Time.deltaTime;
                // The int cast truncates, so 12.9 seconds left shows as "12s".
                this.msgDisplayer.SetMessage("Remaining life: " + (int)this.remainingLife + "s");
                this.msgDisplayer.msgActive = true;
                // Only the master destroys the object when the burn runs out. The early return
                // skips the ready-item check for a fire that has just been destroyed.
                if (this.remainingLife <= 0 && PhotonNetwork.IsMasterClient) { this.DestroyObject(); return; }
            }
            else
            {
                this.returnedToInvOnPickup = true;
                this.msgDisplayer.msgActive = false;
            }
            // At most one ready item is converted per frame. The master alone spawns the products.
            if (readyItems.Count >= 1 && PhotonNetwork.IsMasterClient) { this.CheckReadyItems(); }
        }

        public void Light(bool replicate)
        {
            // With replicate set, the RPC also runs on this client. The local call is therefore
            // skipped, so the fire is not lit twice.
            if (replicate) { this.pView.RPC("Light_Networked", RpcTarget.All); return; }
            this.Light_Networked();
        }
        [PunRPC] protected void Light_Networked()
        {
            // Deactivates intObjGameObject once the fire is lit. No code in this class reactivates
            // it.
            this.intObjGameObject.SetActive(false);
            this.isLit = true;
            this.fireParticles.Play();
            this.smokeParticles.Play();
            this.fireSound.volume = 0.1f * Singleton<SettingsManager>.Instance.effectsVolume / 100.0f;
            this.fireSound.Play();
            this.returnedToInvOnPickup = false;
        }

        protected void FinishSmelting(StorageUnit su)
        {
            // A null unit is ignored, so nothing is removed or queued for it.
            if(su == null) { return; }
            this.meltTime.Remove(su);
            this.unitsToMelt.Remove(su);
            this.readyItems.Add(su);
        }
        /// <summary>
        /// Sorts the ready units into groups by storedObjectName. It then converts only the first
        /// unit of the first non-empty group, checked in the order iron, copper, lithium, sand.
        /// Each conversion destroys the ready unit, spawns the product at dropPoint with
        /// transform.up * 400 and a scaled random offset, and plays one random smelt sound.
        /// </summary>
        protected void CheckReadyItems()
        {
            List<StorageUnit> ironOres = new List<StorageUnit>();
            List<StorageUnit> copperOres = new List<StorageUnit>();
            List<StorageUnit> lithiumOres = new List<StorageUnit>();
            List<StorageUnit> rawPotatoes = new List<StorageUnit>();
            List<StorageUnit> sandUnits = new List<StorageUnit>();
            for(int i = 0; i < readyItems.Count; i++)
            {
                if (readyItems[i] == null) { continue; }
                if (readyItems[i].storedObjectName == "Iron Ore") { ironOres.Add(readyItems[i]); }
                if (readyItems[i].storedObjectName == "Copper Ore") { copperOres.Add(readyItems[i]); }
                if (readyItems[i].storedObjectName == "Lithium Ore") { lithiumOres.Add(readyItems[i]); }
                if (readyItems[i].storedObjectName == "Raw Potato") { rawPotatoes.Add(readyItems[i]); }
                if (readyItems[i].storedObjectName == "Sand") { sandUnits.Add(readyItems[i]); }
            }
            if (ironOres.Count >= 1)
            {
                this.readyItems.Remove(ironOres[0]);
                ironOres[0].Destroy();
                // The int overload of Random.Range excludes its upper bound, so x and z are each
                // -1, 0 or 1 before the 150 scale is applied in the call below.
                Vector3 randomOffset = new Vector3(Random.Range(-1, 2), 0.0f, Random.Range(-1, 2));
                Singleton<StorageUnitManager>.Instance.CreateStorageUnit("Components/SteelIngot/SteelIngot", 0.0f,
                    this.dropPoint.position, this.dropPoint.rotation, Vector3.zero, Vector3.zero, this.transform.up * 400, randomOffset * 150.0f, false);
                // The int overload keeps the clip index below smeltSounds.Length. Only the clip's
                // name is passed to the audio manager, with a random pitch between 0.7 and 0.9.
                Singleton<AudioManager>.Instance.PlayEffectSound(this.transform.position, this.smeltSounds[Random.Range(0, this.smeltSounds.Length)].name, 0.03f,
                    Random.Range(0.7f, 0.9f), 1.0f, 50.0f);
                return;
            }
            if (copperOres.Count >= 1)
            {
                this.readyItems.Remove(copperOres[0]);
                copperOres[0].Destroy();
                Vector3 randomOffset = new Vector3(Random.Range(-1, 2), 0.0f, Random.Range(-1, 2));
                Singleton<StorageUnitManager>.Instance.CreateStorageUnit("Components/CopperIngot/CopperIngot", 0.0f,
                    this.dropPoint.position, this.dropPoint.rotation, Vector3.zero, Vector3.zero, this.transform.up * 400, randomOffset * 150.0f, false);
                Singleton<AudioManager>.Instance.PlayEffectSound(this.transform.position, this.smeltSounds[Random.Range(0, this.smeltSounds.Length)].name, 0.03f,
                    Random.Range(0.7f, 0.9f), 1.0f, 50.0f);
                return;
            }
            if (lithiumOres.Count >= 1)
            {
                this.readyItems.Remove(lithiumOres[0]);
                lithiumOres[0].Destroy();
                Vector3 randomOffset = new Vector3(Random.Range(-1, 2), 0.0f, Random.Range(-1, 2));
                Singleton<StorageUnitManager>.Instance.CreateStorageUnit("Components/LithiumIngot/LithiumIngot", 0.0f,
                    this.dropPoint.position, this.dropPoint.rotation, Vector3.zero, Vector3.zero, this.transform.up * 400, randomOffset * 150.0f, false);
                Singleton<AudioManager>.Instance.PlayEffectSound(this.transform.position, this.smeltSounds[Random.Range(0, this.smeltSounds.Length)].name, 0.03f,
                    Random.Range(0.7f, 0.9f), 1.0f, 50.0f);
                return;
            }
            if (sandUnits.Count >= 1)
            {
                this.readyItems.Remove(sandUnits[0]);
                sandUnits[0].Destroy();
                Vector3 randomOffset = new Vector3(Random.Range(-1, 2), 0.0f, Random.Range(-1, 2));
                Singleton<StorageUnitManager>.Instance.CreateStorageUnit("Components/Glass/Glass", 0.0f,
                    this.dropPoint.position, this.dropPoint.rotation, Vector3.zero, Vector3.zero, this.transform.up * 400, randomOffset * 150.0f, false);
                Singleton<AudioManager>.Instance.PlayEffectSound(this.transform.position, this.smeltSounds[Random.Range(0, this.smeltSounds.Length)].name, 0.03f,
                    Random.Range(0.7f, 0.9f), 1.0f, 50.0f);
                return;
            }
        }

        //when a storage unit enters the cooking trigger
        public virtual void TriggerEnter(Collider other)
        {
            if(this.enabled == false) { return; }
            // Only a collider on the StorageUnit layer that has a StorageUnit on itself or a
            // parent is considered.
            if(other.gameObject.layer != LayerMask.NameToLayer("StorageUnit")) { return; }
            else if(other.gameObject.GetComponentInParent<StorageUnit>() == null) { return; }
            StorageUnit su = other.gameObject.GetComponentInParent<StorageUnit>();
            // Units with any other storedObjectName are ignored and never start a timer.
            if (su.storedObjectName != "Iron Ore" && su.storedObjectName != "Copper Ore" && su.storedObjectName != "Lithium Ore" && 
                su.storedObjectName != "Raw Potato" && su.storedObjectName != "Sand") { return; }
            // A unit with several colliders can enter more than once. This check keeps
            // meltTime.Add from throwing on a duplicate key.
            if (this.unitsToMelt.Contains(su)) { return; }
            this.unitsToMelt.Add(su);
            this.meltTime.Add(su, 0.0f);
        }
        //when a storage unit exits the cooking trigger
        public virtual void TriggerExit(Collider other)
        {
            if(this.enabled == false) { return; }
            if(other.gameObject.layer != LayerMask.NameToLayer("StorageUnit")) { return; }
            else if(other.gameObject.GetComponentInParent<StorageUnit>() == null) { return; }
            StorageUnit su = other.gameObject.GetComponentInParent<StorageUnit>();
            // Leaving drops a heating unit's timer, so when it re-enters it starts again from
            // zero. A unit that had already finished is taken out of readyItems and will not be
            // converted.
            if(this.unitsToMelt.Contains(su))
            {
                this.unitsToMelt.Remove(su);
                this.meltTime.Remove(su);
            }
            else if(this.readyItems.Contains(su)) { this.readyItems.Remove(su); }
        }

        public override void GenerateSaveFiles()
        {
            Vector3 vel = Vector3.zero;
            Vector3 angularVel = Vector3.zero;
            if(this.rb != null)
            {
                vel = this.rb.velocity;
                angularVel = this.rb.angularVelocity;
            }
            // Health is saved as a percentage. For example, 30 of 60 is saved as 50.
            Campfire_Save Save = new Campfire_Save(this.entityName, this.GUID.ToString(), this.objectType, this.prefabAssetPath,
                this.transform.position, this.transform.rotation, vel, angularVel, (this.currentHealth / this.maxHealth) * 100.0f, 
                this.isLit, this.remainingLife);
            this.saveString = JsonUtility.ToJson(Save, true);
        }
        public override void Load(string loadedString, string pathToObjectFolder)
        {
            base.Load(loadedString, pathToObjectFolder);
            Campfire_Save loadedSave = null;
            // JsonUtility.FromJson throws ArgumentException on malformed JSON. In that case
            // loadedSave stays null and the null check below stops the load.
            try { loadedSave = JsonUtility.FromJson<Campfire_Save>(loadedString); } catch (System.ArgumentException)
            { Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded"); }
            if (loadedSave == null) { Debug.LogWarning("Campfire load failed"); return; }
            // A lit save is relit through the RPC, so every client shows the fire.
            if(loadedSave.isLit) { this.Light(true); }
            // This is assigned after Light, which does not change remainingLife.
            this.remainingLife = loadedSave.remainingLife;
        }
        [PunRPC] protected void PushObjectData(int playerID)
        {
            Photon.Realtime.Player targetPlayer = PhotonNetwork.CurrentRoom.GetPlayer(playerID);
            // The reply is sent only to the player who asked, not broadcast.
            this.pView.RPC("SetObjectData", targetPlayer, this.isLit, this.remainingLife);
        }
        [PunRPC] protected void SetObjectData(bool isLit, float timeLeft)
        {
            // Light(false) lights the fire only on this client, because this RPC already targets
            // just the requesting client.
            if(isLit) { this.Light(false); }
            this.remainingLife = timeLeft;
        }
    }
}
