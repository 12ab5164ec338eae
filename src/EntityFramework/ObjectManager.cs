/*
 * Singleton that keeps the list of placed objects and acts as the central point for spawning,
 * replicating, saving and loading them. A joining client asks the master client for object data
 * over RPC. The master then streams each object's data and machine IO data in per-frame batches
 * and signals completion. Prefab facts such as name, icon, requirements and craft flags are read
 * from Resources by asset path. Saving snapshots the list and saves objects on a timed loop.
 * Loading walks save folders through LoadObject, which validates, spawns, loads and re-GUIDs each
 * object, then fills its functions, events, variables and computer ports from subfolders.
 */
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.InventoryFramework;
using Game.Networking;
using Game.Programming;
using Game.Saving;
using Game.Utilities;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Game.EntityFramework {
    public class ObjectManager : Singleton<ObjectManager> {
        [Header("References")]
        [SerializeField] protected Transform objectContainer;
        [SerializeField] protected Transform mapContainer;
        /// <summary>
        /// PhotonView that carries the ReplicateObjectDataToPlayer request.
        /// </summary>
        [SerializeField] protected PhotonView pView;

        [Header("Attribute stuff")]
        public Sprite attributeIcon_Functional;
        public Sprite attributeIcon_Power;
        public Sprite attributeIcon_Production;

        /// <summary>
        /// Live list read by replication, GUS application and saving. Those loops index it
        /// directly, except that saving works from a copy.
        /// </summary>
        public List<PlaceableObject> objects = new List<PlaceableObject>();

        //Properties
        public Transform pObjectContainer { get { return objectContainer; } }
        public Transform pMapContainer { get { return mapContainer; } }

        /// <summary>
        /// Called on the client that needs the data. It sends its own actor number to the master
        /// client only, so only the master streams data back.
        /// </summary>
        public void StartObjectDataReplication() {
            //Ask client to replicate all object data
            pView.RPC("ReplicateObjectDataToPlayer", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
        }

        /// <summary>
        /// Runs on the master client and hands the work to a coroutine so large object lists are
        /// spread over several frames.
        /// </summary>
        [PunRPC]
        protected void ReplicateObjectDataToPlayer(int playerNumber) {
            StartCoroutine(ReplicateObjectDataToPlayer_Process(playerNumber));
        }

        /// <summary>
        /// One counter is shared by both loops, so a partial batch carries over. Take
        /// objectsPerFrame = 10 and 25 objects: the first loop yields after 10 and 20, and its last
        /// 5 count toward the next batch of the IO loop.
        /// </summary>
        protected IEnumerator ReplicateObjectDataToPlayer_Process(int playerNumber) {
            //Object data
            int repsThisFrame = 0;
            for (int i = 0; i < objects.Count; i++) {
                objects[i].PushObjectDataToPlayer(playerNumber);
                repsThisFrame++;
                if (repsThisFrame >= ReplicationManager.Instance.objectsPerFrame) {
                    repsThisFrame = 0;
                    yield return new WaitForEndOfFrame();
                }
            }

            //Machined io data
            for (int i = 0; i < objects.Count; i++) {
                // Only objects that have machine inputs or outputs are sent, and only those count
                // toward the batch.
                if (objects[i].machIns.Count > 0 || objects[i].machOuts.Count > 0) {
                    objects[i].PushMachIODataToPlayer(playerNumber);
                    repsThisFrame++;
                    if (repsThisFrame >= ReplicationManager.Instance.objectsPerFrame) {
                        repsThisFrame = 0;
                        yield return new WaitForEndOfFrame();
                    }
                }
            }

            // Sent only after both passes, so the player learns that all object and IO data has
            // been pushed.
            ReplicationManager.Instance.SendObjectsReplicated(playerNumber);
        }

        /// <summary>
        /// Checks the path with Resources first and returns null if no prefab is found, instead of
        /// trying a Photon instantiate. The spawned room object is placed at the origin under
        /// objectContainer.
        /// </summary>
        public PlaceableObject CreateNonFunctionalObject(string assetPath) {
            //Try get object prefab
            if(Resources.Load(assetPath) == null) {
                Debug.LogWarning("CreateNonFunctionalObject: Prefab could not be found at the given assetPath. Returning null.");
                return null;
            }

            GameObject go = PhotonNetwork.InstantiateRoomObject(assetPath, new Vector3(0, 0, 0), Quaternion.identity);
            go.transform.SetParent(objectContainer);
            return go.GetComponent<PlaceableObject>();
        }

        /// <summary>
        /// Waits delay seconds, then applies GUS to each listed object within radius of origin.
        /// </summary>
        public void ApplyAllGUS(float delay, Vector3 origin, float radius) {
            StartCoroutine(ApplyAllGUS_DELAY(delay, origin, radius));
        }

        protected IEnumerator ApplyAllGUS_DELAY(float delay, Vector3 origin, float radius) {
            yield return new WaitForSeconds(delay);
            StartCoroutine(ApplyAllGUS(origin, radius));
        }

        /// <summary>
        /// Distance is inclusive of radius. Only objects that get GUS cause a 0.1 s wait: three
        /// objects in range are applied at 0, 0.1 and 0.2 s after the start. The list is read live,
        /// so changes during the waits change which objects are visited.
        /// </summary>
        protected IEnumerator ApplyAllGUS(Vector3 origin, float radius) {
            for (int i = 0; i < ObjectManager.Instance.objects.Count; i++) {
                if (Vector3.Distance(ObjectManager.Instance.objects[i].transform.position, origin) <= radius) {
                    ObjectManager.Instance.objects[i].ApplyGUS();
                    yield return new WaitForSeconds(0.1f);
                }
            }
        }

        /// <summary>
        /// Loads the prefab at assetPath and returns its Entity name, or an empty string when the
        /// prefab has no Entity component.
        /// </summary>
        public string GetObjectName(string assetPath) {
            Entity tempRef = Resources.Load<GameObject>(assetPath).GetComponent<Entity>();

            if (tempRef == null) {
                Debug.LogWarning("Failed to load object.");
                return string.Empty;
            }

            return tempRef.pEntityName;
        }

        /// <summary>
        /// Returns the CraftableObject icon of the prefab, or null when the prefab has no
        /// CraftableObject.
        /// </summary>
        public Sprite GetObjectIcon(string assetPath) {
            CraftableObject tempRef = Resources.Load<GameObject>(assetPath).GetComponent<CraftableObject>();

            if (tempRef == null) {
                Debug.LogWarning("Failed to load object.");
                return null;
            }

            return tempRef.pObjectIcon;
        }

        /// <summary>
        /// Only these four exact asset paths count as smeltable. The comparison is ordinal and
        /// case-sensitive, so any other spelling returns false.
        /// </summary>
        public bool IsItemSmeltable(string assetPath) {
            if (assetPath == "Components/IronOre/IronOre") {
                return true;
            }
            if (assetPath == "Components/CopperOre/CopperOre") {
                return true;
            }
            if (assetPath == "Components/LithiumOre/LithiumOre") {
                return true;
            }
            if (assetPath == "Components/Sand/Sand") {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns a new list built from the prefab's requirement array, so callers can change it
        /// without touching the prefab. Returns null when the prefab or its CraftableObject is
        /// missing.
        /// </summary>
        public List<string> GetObjectReqs(string assetPath) {
            GameObject newObjectPrefab = Resources.Load<GameObject>(assetPath);

            if (newObjectPrefab == null) {
                Debug.LogError("No asset found at: " + assetPath);
                return null;
            }

            CraftableObject tempRef = newObjectPrefab.GetComponent<CraftableObject>();

            if (tempRef == null) {
                Debug.LogWarning("Failed to load object.");
                return null;
            }

            return new List<string>(tempRef.pRequirements);
        }

        /// <summary>
        /// A craft cost multiplier of 0 makes every item craftable in the inventory, whatever the
        /// prefab flag says.
        /// </summary>
        public bool CanItemBeCraftedInInventory(string assetPath) {
            CraftableObject tempRef = Resources.Load<GameObject>(assetPath).GetComponent<CraftableObject>();

            return tempRef.pCanBeCraftedInInventory || GameManager.Instance.itemCraftCost_Multiplier == 0;
        }

        //Actual save method
        public IEnumerator SaveObjects_ASync() {
            //First, generate create a copy of the objects list in-case an object is added/removed during the save...
            List<PlaceableObject> objsToSave = new List<PlaceableObject>();
            // Takes a copy so that objects added or removed during the timed loop below do not
            // shift the indices. GenerateSaveFiles runs for every object in this same frame,
            // before any Save call.
            for (int i = 0; i < objects.Count; i++) {
                objsToSave.Add(objects[i]);
                objects[i].GenerateSaveFiles();
            }

            // Saves one object per tick. WaitForSecondsRealtime ignores Time.timeScale, so 300
            // objects take at least 5 real seconds even while the game is paused.
            int savesPerSecond = 60;

            //Save each object
            for (int i = 0; i < objsToSave.Count; i++) {
                objsToSave[i].Save(SaveManager.Instance.objectsSavePath);
                yield return new WaitForSecondsRealtime(1f / savesPerSecond);
            }

            Debug.Log("Objects saved");
            // Set only after the last object is saved, so callers can poll it to know the save is
            // finished.
            SaveManager.Instance.objectsSaved = true;
        }

        /// <summary>
        /// Up to 10 successful loads per frame. Each subfolder of the objects save path is treated
        /// as one object.
        /// </summary>
        public IEnumerator LoadObjects_ASync() {
            int loadsPerFrame = 10;
            int loadsThisFrame = 0;

            //Get all direcctories in the saved objects path
            string[] objectFiles = System.IO.Directory.GetDirectories(SaveManager.Instance.objectsSavePath);

            for (int i = 0; i < objectFiles.Length; i++) {
                try {
                    string pathToFile = System.IO.Path.Combine(objectFiles[i], "objectinfo" + SaveManager.Instance.pSaveFileExtension);
                    // A folder without objectinfo is skipped with a warning and does not count
                    // toward the frame batch.
                    if (!System.IO.File.Exists(pathToFile)) {
                        Debug.LogWarning("PlaceableObject save file not found: " + pathToFile);
                        continue;
                    }

                    LoadObject(objectFiles[i]);
                    loadsThisFrame++;
                }
                catch {
                    Debug.LogWarning("Object load failed");
                }

                // The yield sits outside the try, because C# does not allow yield return inside a
                // try block that has a catch clause.
                if (loadsThisFrame >= loadsPerFrame) {
                    loadsThisFrame = 0;
                    yield return new WaitForEndOfFrame();
                }
            }

            Debug.Log("Objects loaded");
            // Set once every folder has been tried, whether or not each one loaded.
            SaveManager.Instance.objectsLoaded = true;
        }

        /// <summary>
        /// The objectinfo file must always exist, since it supplies the prefab path and the GUID. A
        /// non-null jsonSaveString only replaces the data passed to the object's Load. An empty
        /// guidOverride means no override. isGhost spawns a local, non-networked copy and skips
        /// database loading.
        /// </summary>
        public PlaceableObject LoadObject(string pathToSaveFolder, string jsonSaveString = null, Guid guidOverride = new Guid(), bool isGhost = false, bool loadedAsCreation = false) {
            //Loaded save object values
            string saveFileToLoad = System.IO.Path.Combine(pathToSaveFolder, "objectinfo" + SaveManager.Instance.pSaveFileExtension);
            if (!System.IO.File.Exists(saveFileToLoad)) {
                Debug.LogWarning("NonFunctional save file not found.");
                return null;
            }

            string jsonStringFromFile = System.IO.File.ReadAllText(saveFileToLoad);
            PlaceableObject_Save newObjectSave = null;
            try {
                newObjectSave = JsonUtility.FromJson<PlaceableObject_Save>(jsonStringFromFile);
            }
            catch (System.ArgumentException) {
                Debug.LogWarning("SaveManager LoadNonFunctionalObject: Failed to load nonfunctional object save from file.");
                return null;
            }
            
            // Check items against blacklist
            if(GameManager.Instance.IsItemBlacklisted(newObjectSave.objectPrefabAssetPath)) {
                Debug.LogWarning("Item (" + newObjectSave.entityName + ") is blacklisted. Removing.");
                return null;
            }

            //Load Prefab Object
            if(Resources.Load(newObjectSave.objectPrefabAssetPath) == null) {
                Debug.LogWarning("SaveManager LoadNonFunctionalObject: Prefab could not be found at the given assetPath. Returning null.");
                return null;
            }

            // Check object GUID

            bool GUIDValid = false;

            // The saved GUID must be non-empty and parse as a Guid. Otherwise null is returned
            // before any object is created.
            if(newObjectSave.objectGUID != string.Empty) {
                Guid result = new Guid();

                if(Guid.TryParse(newObjectSave.objectGUID, out result)) {
                    GUIDValid = true;
                }
            }

            if(!GUIDValid) {
                Debug.LogWarning("GUID not valid");
                return null;
            }


            //Create non-functional
            PlaceableObject newObject = null;
            // Real objects go through CreateNonFunctionalObject as networked room objects. Ghosts
            // use a plain local Instantiate and are flagged so other code can tell them apart.
            if (!isGhost) {
                newObject = ObjectManager.Instance.CreateNonFunctionalObject(newObjectSave.objectPrefabAssetPath);
            }
            else {
                newObject = (Instantiate(Resources.Load(newObjectSave.objectPrefabAssetPath)) as GameObject).GetComponent<PlaceableObject>();
                newObject.isGhost = true;
            }

            // Needed for ghosts because plain Instantiate leaves them unparented. Real objects
            // were already parented in CreateNonFunctionalObject.
            newObject.transform.SetParent(ObjectManager.Instance.pObjectContainer);
            newObject.loadedAsCreation = loadedAsCreation;

            //Load data (from another file if necessary)
            if (jsonSaveString != null) {
                try {
                    newObject.Load(jsonSaveString, pathToSaveFolder);
                }
                catch {
                    Debug.LogWarning("Object load failed: " + newObjectSave.entityName);
                }
            }
            else {
                try {
                    newObject.Load(jsonStringFromFile, pathToSaveFolder);
                }
                catch {
                    Debug.LogWarning("Object load failed: " + newObjectSave.entityName);
                }
            }

            //Check for GUID override if not default
            if (guidOverride != default && guidOverride != Guid.Empty) {
                if (!isGhost)
                    GUIDManager.Instance.AddNetworkedRedirect(new Guid(newObjectSave.objectGUID), guidOverride); //Redirect for other players
                else
                    GUIDManager.Instance.AddRedirect(new Guid(newObjectSave.objectGUID), guidOverride);

                newObject.SetGUID(guidOverride);
            }

            //Load object databases if not a ghost
            if (!isGhost) {
                LoadObjectFunctions(newObject, pathToSaveFolder);
                LoadObjectEvents(newObject, pathToSaveFolder);
                LoadObjectVariables(newObject, pathToSaveFolder);
                LoadComputerPorts(newObject, pathToSaveFolder);
            }

            // Runs even when the object's Load threw, as the catch blocks above do not return.
            newObject.LoadingComplete();

            return newObject;
        }

        /// <summary>
        /// Each subfolder of Functions holds one functioninfo file. It is matched by name to a
        /// function that already exists on the object. Unknown names are warned about and skipped,
        /// and a missing Functions folder loads nothing.
        /// </summary>
        protected void LoadObjectFunctions(PlaceableObject obj, string pathToSaveFolder) {
            string path = System.IO.Path.Combine(pathToSaveFolder, "Functions");
            if (!System.IO.Directory.Exists(path)) {
                return;
            }

            string[] functions = System.IO.Directory.GetDirectories(path);

            for (int i = 0; i < functions.Length; i++) {
                string jsonString = System.IO.File.ReadAllText(System.IO.Path.Combine(functions[i], "functioninfo" + SaveManager.Instance.pSaveFileExtension));
                MFunction_Save fSave = JsonUtility.FromJson<MFunction_Save>(jsonString);

                if (fSave != null) {
                    MFunction f = obj.GetFunctionByName(fSave.functionName);

                    if (f == null) {
                        Debug.LogWarning("LoadObjectFunctions: could not find function of name '" + fSave.functionName + "'");
                        continue;
                    }

                    f.Load(fSave, jsonString);
                }
            }
        }

        /// <summary>
        /// Same pattern as the function load: one eventinfo per subfolder of Events, matched by
        /// name to an existing event, with unknown names skipped.
        /// </summary>
        protected void LoadObjectEvents(PlaceableObject obj, string pathToSaveFolder) {
            string path = System.IO.Path.Combine(pathToSaveFolder, "Events");
            if (!System.IO.Directory.Exists(path)) {
                return;
            }

            string[] events = System.IO.Directory.GetDirectories(path);

            for (int i = 0; i < events.Length; i++) {
                string jsonString = System.IO.File.ReadAllText(System.IO.Path.Combine(events[i], "eventinfo" + SaveManager.Instance.pSaveFileExtension));
                MEvent_Save eSave = JsonUtility.FromJson<MEvent_Save>(jsonString);

                if (eSave != null) {
                    MEvent e = obj.GetEventByName(eSave.eventName);

                    if (e == null) {
                        Debug.LogWarning("LoadObjectEvents: could not find event of name '" + eSave.eventName + "'");
                        continue;
                    }

                    e.Load(eSave, jsonString);
                }
            }
        }

        /// <summary>
        /// Variables are matched by owner entity index and variable index, not by name. The name
        /// appears only in the warning. The variable's folder is passed on so its Load can read
        /// further files there.
        /// </summary>
        protected void LoadObjectVariables(PlaceableObject obj, string pathToSaveFolder) {
            string path = System.IO.Path.Combine(pathToSaveFolder, "Variables");
            if (!System.IO.Directory.Exists(path)) {
                return;
            }

            string[] variables = System.IO.Directory.GetDirectories(path);

            for (int i = 0; i < variables.Length; i++) {
                string jsonString = System.IO.File.ReadAllText(System.IO.Path.Combine(variables[i], "variableinfo" + SaveManager.Instance.pSaveFileExtension));
                MVariable_Base_Save vSave = JsonUtility.FromJson<MVariable_Base_Save>(jsonString);

                if (vSave != null) {
                    MVariableBase v = obj.FindVariable(vSave.ownerEntityIndex, vSave.variableIndex);

                    if (v == null) {
                        Debug.LogWarning("LoadObjectVariables: could not find variable of name '" + vSave.variableName + "'");
                        continue;
                    }

                    v.Load(vSave, jsonString, variables[i]);
                }
            }
        }

        /// <summary>
        /// Ports are plain files, not subfolders. portType 0 loads into the input list and 1 into
        /// the output list, and any other type is ignored. An index past the list end is skipped
        /// silently: with 2 inputs, portIndex 2 is dropped.
        /// </summary>
        protected void LoadComputerPorts(PlaceableObject obj, string pathToSaveFolder) {
            string path = System.IO.Path.Combine(pathToSaveFolder, "ComputerPorts");
            if (!System.IO.Directory.Exists(path)) {
                return;
            }

            string[] cports = System.IO.Directory.GetFiles(path);

            for (int i = 0; i < cports.Length; i++) {
                string jsonString = System.IO.File.ReadAllText(cports[i]);
                MComputerPort_Save cpSave = JsonUtility.FromJson<MComputerPort_Save>(jsonString);

                if (cpSave != null) {
                    if (cpSave.portType == 0) { // input

                        if (obj.computerport_inputs.Count <= cpSave.portIndex)
                            continue;

                        obj.computerport_inputs[cpSave.portIndex].Load(cpSave, jsonString);

                    }
                    else if (cpSave.portType == 1) { // output

                        if (obj.computerport_outputs.Count <= cpSave.portIndex)
                            continue;

                        obj.computerport_outputs[cpSave.portIndex].Load(cpSave, jsonString);
                    }
                }
            }
        }
    }
}
