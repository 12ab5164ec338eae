/*
 * Keeps the scene's ore resources, trees, harvestable resources and crystal sources in step across
 * a Photon room and on disk. When a client that is not the master starts, it asks the master by
 * RPC for the world state. The master answers with a coroutine that pushes every resource in a
 * fixed category order, limited to a number of pushes per frame, and then tells ReplicationManager
 * that the player is done. Saving and loading are also coroutines that work through the categories
 * in the same order and set a completion flag on SaveManager at the end. The PunRPC handlers
 * resolve a resource by its path under one of the containers and forward the update to that
 * resource's component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Game.Networking;
using Game.Saving;
using Game.Utilities;
using Photon.Pun;
using UnityEngine;

namespace Game.NaturalResources
{
    /// <summary>
    /// The PunRPC methods below can only be reached over the network through a PhotonView on this
    /// same GameObject, which Start fetches with GetComponent.
    /// </summary>
    public class NaturalResourceManager : Singleton<NaturalResourceManager>
    {
        #region Variables

        /// <summary>
        /// Parent of the ore NaturalResource, Tree and CrystalSource objects. Every resource path
        /// the RPCs receive is resolved with Find relative to this transform, so a path must match
        /// the child's name or hierarchy path beneath it.
        /// </summary>
        [SerializeField] protected Transform naturalResourceContainer;
        /// <summary>
        /// Only SetAgriculturalResourceHarvested reads this container. It shows or hides the
        /// children and touches no resource component.
        /// </summary>
        [SerializeField] protected Transform agriculturalNaturalResourceContainer;
        /// <summary>
        /// Parent of the HarvestableResource objects, kept apart from the main container so harvest
        /// and regrow paths resolve here instead.
        /// </summary>
        [SerializeField] protected Transform harvestableResourceContainer;

        /// <summary>
        /// Assigned in Start, so pPhotonView returns null for anything that reads it before this
        /// component's Start has run.
        /// </summary>
        protected PhotonView photonView;

        public Transform pNaturalResourceContainer
        {
            get { return naturalResourceContainer; }
        }

        public PhotonView pPhotonView { get { return photonView; } }
        #endregion
        #region Event Functions

        protected void Start()
        {

            photonView = GetComponent<PhotonView>();

            // The master already holds the state, so only the other clients request a push. The
            // local actor number is passed so that the master can address every reply to this one
            // player.
            if (!PhotonNetwork.IsMasterClient)
            {

                int actorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
                photonView.RPC("PushNaturalResourceDataToPlayer", RpcTarget.MasterClient, actorNumber);

            }
        }
        #endregion
        #region Push Data To New Player

        [PunRPC]
        protected void PushNaturalResourceDataToPlayer(int playerId)
        {

            // Runs the push as a coroutine so that a large world can spread its RPC sends over
            // several frames instead of sending them all at once.
            StartCoroutine(PushNaturalResourceDataToPlayer_Process(playerId));
        }

        protected IEnumerator PushNaturalResourceDataToPlayer_Process(int playerId)
        {

            // One counter is shared by all four loops, so the per-frame budget carries across
            // category boundaries. With naturalResourcesPerFrame at 10 and 7 resources, the
            // counter enters the tree loop at 7, and the third tree brings it to 10 and causes the
            // first yield.
            int callsThisFrame = 0;

            // GetComponentsInChildren without an includeInactive argument skips components on
            // inactive GameObjects. Objects that are switched off at this moment are therefore not
            // pushed, and they are also left out of the save passes that use the same call.
            NaturalResource[] resources = naturalResourceContainer.GetComponentsInChildren<NaturalResource>();

            for (int i = 0; i < resources.Length; i++)
            {

                resources[i].PushResourceDataToPlayer(playerId);

                callsThisFrame++;

                // The limit is read again on every iteration. A value of zero or below satisfies
                // the comparison on every call, which makes the loop yield after each push.
                if (callsThisFrame >= ReplicationManager.Instance.naturalResourcesPerFrame)
                {
                    callsThisFrame = 0;
                    yield return new WaitForEndOfFrame();
                }

            }

            // Trees are gathered from the same container as the ore resources, so the two
            // categories share one hierarchy and one path namespace.
            Tree[] trees = naturalResourceContainer.GetComponentsInChildren<Tree>();

            for (int i = 0; i < trees.Length; i++)
            {

                trees[i].PushTreeDataToPlayer(playerId);

                callsThisFrame++;

                if (callsThisFrame >= ReplicationManager.Instance.naturalResourcesPerFrame)
                {
                    callsThisFrame = 0;
                    yield return new WaitForEndOfFrame();
                }

            }

            // Harvestables come from their own container, matching the lookups in HarvestResource
            // and RegrowResource.
            HarvestableResource[] HRs = harvestableResourceContainer.GetComponentsInChildren<HarvestableResource>();

            for (int i = 0; i < HRs.Length; i++)
            {

                HRs[i].PushDataToPlayer(playerId);
                callsThisFrame++;

                if (callsThisFrame >= ReplicationManager.Instance.naturalResourcesPerFrame)
                {
                    callsThisFrame = 0;
                    yield return new WaitForEndOfFrame();
                }
            }

            // Crystal sources also live under the main container, so a path sent to
            // SetCrystalHitProgress and a path sent to the tree RPCs resolve within the same
            // hierarchy.
            CrystalSource[] cSs = naturalResourceContainer.GetComponentsInChildren<CrystalSource>();

            for (int i = 0; i < cSs.Length; i++)
            {

                cSs[i].PushCrystalSourceDataToPlayer(playerId);
                callsThisFrame++;

                if (callsThisFrame >= ReplicationManager.Instance.naturalResourcesPerFrame)
                {
                    callsThisFrame = 0;
                    yield return new WaitForEndOfFrame();
                }
            }

            // This is reached only after all four loops have issued their pushes, so the
            // completion notice for the player is sent after every data RPC for that player.
            ReplicationManager.Instance.SendNaturalResourcesReplicated(playerId);
        }
        #endregion
        #region Save/Load

        /// <summary>
        /// Each category is saved in two passes. The first pass asks every component whether it
        /// needs saving and calls GenerateSaveFiles on those that do, all within one frame. The
        /// second pass then calls Save on the collected list. Ore, tree and harvestable saves yield
        /// after each one, while crystal saves yield after every twenty.
        /// </summary>
        public IEnumerator SaveNaturalResources_ASync()
        {
            NaturalResource[] naturalResources = naturalResourceContainer.GetComponentsInChildren<NaturalResource>();
            List<NaturalResource> resourcesToSave = new List<NaturalResource>();

            for (int i = 0; i < naturalResources.Length; i++)
            {

                if (naturalResources[i].IsSaveNecessary() == true)
                {

                    // Save files are generated for the whole category before any Save call, so all
                    // save data in that category is taken from the same frame even though writing
                    // it is spread over later frames.
                    naturalResources[i].GenerateSaveFiles();
                    resourcesToSave.Add(naturalResources[i]);
                }
            }

            for (int i = 0; i < resourcesToSave.Count; i++)
            {
                resourcesToSave[i].Save();
                // A yield follows every single save. For example, 30 dirty ore resources take 30
                // frames before the tree pass begins.
                yield return new WaitForEndOfFrame();
            }

            Tree[] trees = naturalResourceContainer.GetComponentsInChildren<Tree>();
            List<Tree> treesToSave = new List<Tree>();

            for (int i = 0; i < trees.Length; i++)
            {

                if (trees[i].IsSaveNecessary() == true)
                {

                    trees[i].GenerateSaveFiles();
                    treesToSave.Add(trees[i]);
                }

            }

            for (int i = 0; i < treesToSave.Count; i++)
            {

                treesToSave[i].Save();
                yield return new WaitForEndOfFrame();
            }

            HarvestableResource[] HRs = harvestableResourceContainer.GetComponentsInChildren<HarvestableResource>();
            List<HarvestableResource> HRsToSave = new List<HarvestableResource>();

            for (int i = 0; i < HRs.Length; i++)
            {

                if (HRs[i].IsSaveNecessary() == true)
                {

                    HRs[i].GenerateSaveFiles();
                    HRsToSave.Add(HRs[i]);
                }

            }

            for (int i = 0; i < HRsToSave.Count; i++)
            {

                HRsToSave[i].Save();
                yield return new WaitForEndOfFrame();
            }

            CrystalSource[] cSs = naturalResourceContainer.GetComponentsInChildren<CrystalSource>();
            List<CrystalSource> cSsToSave = new List<CrystalSource>();

            for (int i = 0; i < cSs.Length; i++)
            {

                if (cSs[i].IsSaveNecessary() == true)
                {

                    cSs[i].GenerateSaveFiles();
                    cSsToSave.Add(cSs[i]);
                }

            }

            // Crystals are written in groups of 20. With 45 dirty crystals, the loop saves 20 and
            // yields, saves 20 and yields, then saves the last 5 with no yield after them.
            int savesPerFrame = 20;
            int savesThisFrame = 0;

            for (int i = 0; i < cSsToSave.Count; i++)
            {

                cSsToSave[i].Save();

                savesThisFrame++;
                if (savesThisFrame >= savesPerFrame)
                {
                    savesThisFrame = 0;
                    yield return new WaitForEndOfFrame();
                }
            }

            // Set only once the last crystal group has been written. Nothing in this method sets
            // it back to false.
            SaveManager.Instance.naturalResourcesSaved = true;
        }

        public IEnumerator Load_ASync()
        {
            // A single batch counter is shared by all four categories, and it is incremented
            // before each file is handled. The first yield therefore comes before the fifth file,
            // leaving four files in the first frame and five in each frame after that, whatever
            // category boundaries fall in between.
            int BATCHCOUNT = 5;
            int batchIndex = 0;

            // Ore resources.
            string[] oreResourceFiles = System.IO.Directory.GetFiles(Singleton<SaveManager>.Instance.oresSavePath);

            for (int i = 0; i < oreResourceFiles.Length; i++)
            {
                batchIndex++;
                if (batchIndex >= BATCHCOUNT)
                {
                    batchIndex = 0;
                    yield return new WaitForEndOfFrame();
                }

                // The outer catch takes any exception from reading, lookup or Load, logs it and
                // moves on. One bad file only skips that resource, and the rest of the category
                // still loads.
                try
                {
                    // Directory.GetFiles returns each entry already prefixed with the directory it
                    // was given. When that directory is an absolute path, Path.Combine returns the
                    // entry unchanged.
                    string resourceFilePath = System.IO.Path.Combine(SaveManager.Instance.oresSavePath, oreResourceFiles[i]);

                    if (System.IO.File.Exists(resourceFilePath) == false)
                    {
                        Debug.LogWarning("NaturalResource save file not found.");
                        continue;
                    }

                    string resourceFileContent = File.ReadAllText(resourceFilePath);

                    NaturalResource_Save resourceSaveData = null;

                    // JsonUtility.FromJson throws ArgumentException on malformed JSON. Catching it
                    // leaves resourceSaveData null, so the checks below skip this file after the
                    // warning.
                    try
                    {
                        resourceSaveData = JsonUtility.FromJson<NaturalResource_Save>(resourceFileContent);
                    }
                    catch (ArgumentException)
                    {
                        Debug.LogWarning("NaturalResourceManager Load: Failed to load NaturalResource save from file.");
                    }

                    if (resourceSaveData != null)
                    {

                        if (resourceSaveData.resourceObjectName != null)
                        {

                            // The stored object name is the lookup key. A save whose name no
                            // longer matches a child under the container is dropped without a
                            // warning.
                            if (naturalResourceContainer.Find(resourceSaveData.resourceObjectName) != null)
                            {

                                if (naturalResourceContainer.Find(resourceSaveData.resourceObjectName).GetComponent<NaturalResource>())
                                {

                                    // Load receives both the parsed object and the raw JSON text.
                                    // The component can therefore read fields that the shared save
                                    // type does not declare.
                                    naturalResourceContainer.Find(resourceSaveData.resourceObjectName).GetComponent<NaturalResource>().Load(resourceSaveData, resourceFileContent);
                                }
                                else
                                {
                                    Debug.LogWarning("Object does not have NaturalResource component.");
                                }
                            }
                        }
                    }
                }
                catch
                {
                    Debug.LogWarning("Natural resource load failed");
                    continue;
                }
            }

            // Tree resources.
            string[] treeResourceFiles = System.IO.Directory.GetFiles(SaveManager.Instance.treesSavePath);

            // Trees follow the same per-file pattern as the ore resources, but they are read from
            // the tree save folder and deserialized as Tree_Save.
            for (int i = 0; i < treeResourceFiles.Length; i++)
            {
                batchIndex++;
                if (batchIndex >= BATCHCOUNT)
                {
                    batchIndex = 0;
                    yield return new WaitForEndOfFrame();
                }

                try
                {
                    string resourceFilePath = System.IO.Path.Combine(SaveManager.Instance.treesSavePath, treeResourceFiles[i]);

                    if (System.IO.File.Exists(resourceFilePath) == false)
                    {
                        Debug.LogWarning("NaturalResource save file not found.");
                        continue;
                    }

                    string resourceFileContent = File.ReadAllText(resourceFilePath);

                    Tree_Save resourceSaveData = null;

                    try
                    {
                        resourceSaveData = JsonUtility.FromJson<Tree_Save>(resourceFileContent);
                    }
                    catch (ArgumentException)
                    {
                        Debug.LogWarning("NaturalResourceManager Load: Failed to load Tree save from file.");
                    }

                    if (resourceSaveData != null)
                    {

                        if (resourceSaveData.resourceObjectName != null)
                        {

                            if (naturalResourceContainer.Find(resourceSaveData.resourceObjectName) != null)
                            {

                                if (naturalResourceContainer.Find(resourceSaveData.resourceObjectName).GetComponent<Tree>())
                                {

                                    naturalResourceContainer.Find(resourceSaveData.resourceObjectName).GetComponent<Tree>().Load(resourceSaveData, resourceFileContent);
                                }
                                else
                                {
                                    Debug.LogWarning("Object does not have Tree component.");
                                }
                            }
                        }
                    }
                }
                catch
                {
                    Debug.LogWarning("Tree load failed");
                    continue;
                }
            }

            // HarvestableResource
            string[] hrResourceFiles = System.IO.Directory.GetFiles(SaveManager.Instance.harvestableResourceSavePath);

            // Harvestables are keyed by resourceName rather than resourceObjectName, and they are
            // resolved under the harvestable container.
            for (int i = 0; i < hrResourceFiles.Length; i++)
            {
                batchIndex++;
                if (batchIndex >= BATCHCOUNT)
                {
                    batchIndex = 0;
                    yield return new WaitForEndOfFrame();
                }

                try
                {
                string resourceFilePath = System.IO.Path.Combine(SaveManager.Instance.harvestableResourceSavePath, hrResourceFiles[i]);

                if (System.IO.File.Exists(resourceFilePath) == false)
                {
                    Debug.LogWarning("NaturalResource save file not found.");
                    continue;
                }

                string resourceFileContent = File.ReadAllText(resourceFilePath);

                HarvestableResource_Save resourceSaveData = null;

                try
                {
                    resourceSaveData = JsonUtility.FromJson<HarvestableResource_Save>(resourceFileContent);
                }
                catch (ArgumentException)
                {
                    Debug.LogWarning("NaturalResourceManager Load: Failed to load NaturalResource save from file.");
                }

                if (resourceSaveData != null)
                {

                    if (resourceSaveData.resourceName != null)
                    {

                        if (harvestableResourceContainer.Find(resourceSaveData.resourceName) != null)
                        {

                            if (harvestableResourceContainer.Find(resourceSaveData.resourceName).GetComponent<HarvestableResource>())
                            {

                                harvestableResourceContainer.Find(resourceSaveData.resourceName).GetComponent<HarvestableResource>().Load(resourceSaveData, resourceFileContent);
                            }
                            else
                            {
                                Debug.LogWarning("Object does not have NaturalResource component.");
                            }
                        }
                    }
                }
                }
                catch
                {
                    Debug.LogWarning("Harvestable resource load failed");
                    continue;
                }
            }

            // Crystal sources.
            string[] crystalResourceFiles = System.IO.Directory.GetFiles(SaveManager.Instance.crystalSourceSavePath);

            // Crystal sources are read as CrystalSource_Save and resolved under the main
            // container, like the ores and trees.
            for (int i = 0; i < crystalResourceFiles.Length; i++)
            {
                batchIndex++;
                if (batchIndex >= BATCHCOUNT)
                {
                    batchIndex = 0;
                    yield return new WaitForEndOfFrame();
                }

                try
                {
                    string resourceFilePath = System.IO.Path.Combine(SaveManager.Instance.crystalSourceSavePath, crystalResourceFiles[i]);

                    if (System.IO.File.Exists(resourceFilePath) == false)
                    {
                        Debug.LogWarning("NaturalResource save file not found.");
                        continue;
                    }

                    string resourceFileContent = File.ReadAllText(resourceFilePath);

                    CrystalSource_Save resourceSaveData = null;

                    try
                    {
                        resourceSaveData = JsonUtility.FromJson<CrystalSource_Save>(resourceFileContent);
                    }
                    catch (ArgumentException)
                    {
                        Debug.LogWarning("NaturalResourceManager Load: Failed to load Tree save from file.");
                    }

                    if (resourceSaveData != null)
                    {

                        if (resourceSaveData.resourceObjectName != null)
                        {

                            if (naturalResourceContainer.Find(resourceSaveData.resourceObjectName) != null)
                            {

                                if (naturalResourceContainer.Find(resourceSaveData.resourceObjectName).GetComponent<CrystalSource>())
                                {

                                    naturalResourceContainer.Find(resourceSaveData.resourceObjectName).GetComponent<CrystalSource>().Load(resourceSaveData, resourceFileContent);
                                }
                                else
                                {
                                    Debug.LogWarning("Object does not have Tree component.");
                                }
                            }
                        }
                    }
                }
                catch
                {
                    Debug.LogWarning("Crystal source load failed");
                    continue;
                }
            }

            // Set after the last category has been processed, even when individual files failed
            // and were skipped.
            SaveManager.Instance.naturalResourcesLoaded = true;
        }
        #endregion
        #region Networking RPCs

        /// <summary>
        /// Like the other path-based RPCs below, this one does nothing when no child matches the
        /// path, so an update for an object that is missing on this client is dropped silently.
        /// </summary>
        [PunRPC]
        public void SetResourceHitProgress(string resourcePath, float hitProgress)
        {
            if (naturalResourceContainer.Find(resourcePath) != null)
            {
                naturalResourceContainer.Find(resourcePath).GetComponent<NaturalResource>().SetHitProgress(hitProgress);
            }
        }

        /// <summary>
        /// Forwards a signed change in amount rather than an absolute value, unlike
        /// SetResourceData, which passes the full amount.
        /// </summary>
        [PunRPC]
        public void ChangeResourceAmount(string resourcePath, int change)
        {
            if (naturalResourceContainer.Find(resourcePath) != null)
            {
                naturalResourceContainer.Find(resourcePath).GetComponent<NaturalResource>().ChangeAmount_Networked(change);
            }
        }

        /// <summary>
        /// Sends a resource's complete state in one call, with both amount and hit progress.
        /// </summary>
        [PunRPC]
        public void SetResourceData(string resourcePath, int amount, float hitProgress)
        {
            if (naturalResourceContainer.Find(resourcePath) != null)
            {
                naturalResourceContainer.Find(resourcePath).GetComponent<NaturalResource>().SetResourceData(amount, hitProgress);
            }

        }

        /// <summary>
        /// Toggles the whole child GameObject. True hides it and false shows it again.
        /// </summary>
        [PunRPC]
        public void SetAgriculturalResourceHarvested(string resourcePath, bool harvested)
        {

            if (agriculturalNaturalResourceContainer.Find(resourcePath) != null)
            {

                agriculturalNaturalResourceContainer.Find(resourcePath).gameObject.SetActive(!harvested);
            }
        }

        /// <summary>
        /// Not an RPC, so this runs only on the client that calls it. It passes pMaxAmount to
        /// ChangeAmount for each resource whose amount differs from that value and skips the ones
        /// already equal to it.
        /// </summary>
        public void ReplenishResources()
        {

            NaturalResource[] naturalResources = naturalResourceContainer.GetComponentsInChildren<NaturalResource>();

            for (int i = 0; i < naturalResources.Length; i++)
            {

                if (naturalResources[i].amount != naturalResources[i].pMaxAmount)
                {

                    naturalResources[i].ChangeAmount(naturalResources[i].pMaxAmount);
                }
            }
        }

        /// <summary>
        /// Passes the hit normal along with the progress value so that the receiving tree gets the
        /// direction of the hit as well as the progress.
        /// </summary>
        [PunRPC]
        public void SetTreeHitProgress(string resourcePath, float hitProgress, Vector3 hitNormal)
        {
            if (naturalResourceContainer.Find(resourcePath) != null)
            {
                naturalResourceContainer.Find(resourcePath).GetComponent<Tree>().SetHitProgress_Networked(hitProgress, hitNormal);
            }
        }

        [PunRPC]
        public void SetCrystalHitProgress(string resourcePath, float hitProgress, Vector3 hitNormal)
        {
            if (naturalResourceContainer.Find(resourcePath) != null)
            {
                naturalResourceContainer.Find(resourcePath).GetComponent<CrystalSource>().SetHitProgress_Networked(hitProgress, hitNormal);
            }
        }

        /// <summary>
        /// Carries a tree's complete state, the hours it has been dead and its hit progress, in one
        /// call.
        /// </summary>
        [PunRPC]
        public void SetTreeData(string resourcePath, int timeDead_Hours, float hitProgress)
        {
            if (naturalResourceContainer.Find(resourcePath) != null)
            {
                naturalResourceContainer.Find(resourcePath).GetComponent<Tree>().SetTreeData(timeDead_Hours, hitProgress);
            }
        }

        /// <summary>
        /// The velocity and angular velocity are sent with the call so that each client's tree
        /// receives the same values for Fall.
        /// </summary>
        [PunRPC]
        public void SetTreeFall(string resourcePath, Vector3 vel, Vector3 angVel)
        {
            if (naturalResourceContainer.Find(resourcePath) != null)
            {
                naturalResourceContainer.Find(resourcePath).GetComponent<Tree>().Fall(vel, angVel);
            }
        }

        [PunRPC]
        public void SetTreeRegrow(string resourcePath)
        {
            if (naturalResourceContainer.Find(resourcePath) != null)
            {
                naturalResourceContainer.Find(resourcePath).GetComponent<Tree>().Regrow_Networked();
            }
        }

        [PunRPC]
        public void SetTreeModelActive(string resourcePath, bool active)
        {
            if (naturalResourceContainer.Find(resourcePath) != null)
            {
                naturalResourceContainer.Find(resourcePath).GetComponent<Tree>().SetModelActive(active);
            }
        }

        [PunRPC]
        public void SetCrystalModelActive(string resourcePath, bool active)
        {
            if (naturalResourceContainer.Find(resourcePath) != null)
            {
                naturalResourceContainer.Find(resourcePath).GetComponent<CrystalSource>().SetModelActive(active);
            }
        }

        /// <summary>
        /// Harvest and regrow both resolve under the harvestable container and call the component's
        /// _Networked variants.
        /// </summary>
        [PunRPC]
        public void HarvestResource(string resourcePath)
        {
            if (harvestableResourceContainer.Find(resourcePath) != null)
            {
                harvestableResourceContainer.Find(resourcePath).GetComponent<HarvestableResource>().Harvest_Networked();
            }
        }

        [PunRPC]
        public void RegrowResource(string resourcePath)
        {
            if (harvestableResourceContainer.Find(resourcePath) != null)
            {
                harvestableResourceContainer.Find(resourcePath).GetComponent<HarvestableResource>().Regrow_Networked();
            }
        }

        /// <summary>
        /// Carries a crystal's complete state: whether it exists and its hit progress.
        /// </summary>
        [PunRPC]
        public void SetCrystalSourceData(string resourcePath, bool exists, float hitProgress)
        {
            if (naturalResourceContainer.Find(resourcePath) != null)
            {
                naturalResourceContainer.Find(resourcePath).GetComponent<CrystalSource>().SetCrystalData(exists, hitProgress);
            }
        }

        /// <summary>
        /// The number of picks is the crystal count times percentage, truncated toward zero. With
        /// 50 crystals and 0.3 that gives 15 picks. Indices are drawn with replacement, so the same
        /// crystal can be picked more than once and fewer distinct crystals may be affected. With
        /// no crystals the count is 0 and nothing runs.
        /// </summary>
        public void DisableCrystals(float percentage)
        {
            CrystalSource[] cs = naturalResourceContainer.GetComponentsInChildren<CrystalSource>();
            int count = (int)(cs.Length * percentage);
            // One save object, built from an empty name, false and 1.0f, is shared by every pick.
            // Its pretty-printed JSON is passed as the raw text, which mirrors how Load_ASync
            // calls Load.
            CrystalSource_Save cSsave = new CrystalSource_Save("", false, 1.0f);

            for (int i = 0; i < count; i++)
            {
                // UnityEngine.Random.Range with int arguments excludes the upper bound, so indices
                // fall between 0 and Length minus 1.
                cs[UnityEngine.Random.Range(0, cs.Length)].Load(cSsave, JsonUtility.ToJson(cSsave, true));
            }
        }
        #endregion
    }
}
