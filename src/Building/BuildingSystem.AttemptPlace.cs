/*
 * Handles a placement click for the build system, along one of two paths. When a creation ghost
 * exists, every saved object of the creation is instantiated locally at its ghost's pose. Its
 * object welds, anchor welds, power lines and links are then read from disk and replayed, mostly
 * through RPCs to all clients, and the creation's materials are taken from the inventory.
 * Otherwise a single object is placed: depending on the template's build mode, the method gathers
 * raycast and snap-point data and sends one placement RPC to the master client. Clients that are
 * not master also spawn a temporary filler copy, which a coroutine destroys after a delay scaled
 * by ping. GUID redirects collected while loading a creation are cleared once it is finished.
 */
using Game.Audio;
using Game.CreationFramework;
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.InventoryFramework;
using Game.Manufacturing;
using Game.Power;
using Game.Programming;
using Game.Saving;
using Game.UI;
using Game.Utilities;
using Game.Welding;
using Photon.Pun;
using Pathfinding;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Game.Building {
    public partial class BuildingSystem : Singleton<BuildingSystem> {
        /// <summary>
        /// Placement requires three things: the inventory is closed, the game is not paused, and
        /// the pause menu was not just closed. Which path runs depends only on whether
        /// creationGhostContainer is set.
        /// </summary>
        protected virtual void AttemptPlaceObject() {
            // In FancyConveyorBelt mode this method returns at once, so nothing is placed through
            // it.
            if (templateObjectClass.pBuildMode == BuildMode.FancyConveyorBelt) return;

            PhotonView photonView = PhotonView.Get(this);

            // When ignoreNextClick is set, the else at the bottom clears it. That click is
            // consumed without placing anything, and the next click is handled normally.
            if (!ignoreNextClick) {
                if (!Inventory.Instance.isOpen && !PauseMenu.Instance.pIsPaused && !PauseMenu.Instance.justClosed) {
                    // Creation path: instantiate all saved objects, push their data, restore welds
                    // and optionally weld the whole creation, then load power lines and links, run
                    // PostLoad and pay the material cost.
                    if (creationGhostContainer != null) { // Creations
                        // An overlap reported by colTracker blocks placement before any file is
                        // read, so a blocked click has no side effects.
                        if (colTracker.activeCollisions.Count > 0) return;

                        List<PlaceableObject> objs = new List<PlaceableObject>();

                        // Despite its name, this variable holds the text of the creationinfo file,
                        // which is parsed just below. File.ReadAllText throws if the file is
                        // missing, and that exception is not caught here.
                        string creationInfoFilepath = File.ReadAllText(Path.Combine(creationData.creationFilePath, "creationinfo" + SaveManager.Instance.pSaveFileExtension));
                        Creation_Save creationSave = null;
                        // JsonUtility throws ArgumentException on malformed JSON. In that case
                        // placement stops before any object is created.
                        try {
                            creationSave = JsonUtility.FromJson<Creation_Save>(creationInfoFilepath);
                        }
                        catch (ArgumentException) {
                            Debug.LogWarning("Failed to load creationdata file.");
                            return;
                        }

                        // The flag stays false while the objects are being instantiated. It
                        // becomes true only after the load loop, just before each object pushes
                        // its data to other clients.
                        allCreationObjectsExist = false;
                        PlaceableObject aimTowardObject = null;

                        bool hitExists = false;
                        RaycastHit hitInfo = new RaycastHit();
                        Vector3 position = Vector3.zero;
                        Vector3 normal = Vector3.up;
                        // A creation needs a surface under the cursor. Without a raycast hit the
                        // method returns before anything is instantiated, and the hit point and
                        // normal are kept for the auto-weld step.
                        if (Raycast(out hitInfo, true)) {
                            // aimTowardObject is the PlaceableObject that owns the hit collider,
                            // if there is one. Later it decides between an object weld and an
                            // anchor weld.
                            if (hitInfo.collider.GetComponentInParent<PlaceableObject>()) aimTowardObject = hitInfo.collider.GetComponentInParent<PlaceableObject>();
                            hitExists = true;

                            position = hitInfo.point;
                            normal = hitInfo.normal;
                        }
                        else { return; }

                        // This ends up as the instantiated object whose saved GUID equals
                        // creationSave.buildPointOwnerID. Both auto-weld calls attach to it.
                        PlaceableObject buildPointOwner = null;
                       
                        // Instantiate all objects of creation to scene
                        if (Directory.Exists(Path.Combine(creationData.creationFilePath, "Objects"))) {
                            // Each subdirectory of Objects holds one object's objectinfo file. A
                            // missing or unparsable file skips only that object; the rest of the
                            // creation still loads.
                            string[] objectDirPaths = Directory.GetDirectories(Path.Combine(creationData.creationFilePath, "Objects"));
                            for (int i = 0; i < objectDirPaths.Length; i++) {
                                //Load PlaceableObject_Save from file.
                                string filepath = Path.Combine(objectDirPaths[i], "objectinfo" + SaveManager.Instance.pSaveFileExtension);
                                if (!File.Exists(filepath)) {
                                    Debug.LogWarning("PlaceableObject save file not found.");
                                    continue;
                                }
                                string readPlaceableObjectData = File.ReadAllText(filepath);
                                PlaceableObject_Save loadedPlaceableObjectSaveFile = null;
                                try {
                                    // The save is parsed here only to read its objectGUID.
                                    // LoadObject receives the raw text and the directory.
                                    loadedPlaceableObjectSaveFile = JsonUtility.FromJson<PlaceableObject_Save>(readPlaceableObjectData);
                                }
                                catch (ArgumentException) {
                                    Debug.LogWarning("SaveManager LoadAllObjects: Failed to load object save from file.");
                                    continue;
                                }

                                // LoadObject is given a freshly generated GUID, so the copy never
                                // reuses the id of any object already in the scene. This includes
                                // earlier placements of the same creation.
                                PlaceableObject placedObject = ObjectManager.Instance.LoadObject(objectDirPaths[i], readPlaceableObjectData, GUIDManager.Instance.GenerateUniqueGUID(), false, true);
                                Transform ghostTransform = null;
                                // Each ghost's recorded save file is matched on objectGUID, and
                                // the last match wins. The new object takes that ghost's position
                                // and rotation, so it lands exactly where the preview was shown.
                                for (int ghostObjInd = 0; ghostObjInd < ghostObjects.Count; ghostObjInd++) {
                                    if (ghostObjectSaveFiles[ghostObjects[ghostObjInd]].objectGUID == loadedPlaceableObjectSaveFile.objectGUID) ghostTransform = ghostObjects[ghostObjInd].transform;
                                }
                                if (loadedPlaceableObjectSaveFile.objectGUID == creationSave.buildPointOwnerID) buildPointOwner = placedObject;
                                placedObject.transform.position = ghostTransform.position;
                                placedObject.transform.rotation = ghostTransform.rotation;
                                // If the object has a PowerPort, its power data is replaced with
                                // an empty list, -1 and 0f. The port's pIsOn and pPoweredDirectly
                                // values are kept as they were.
                                if ((bool)placedObject.GetComponentInChildren<PowerPort>()) placedObject.GetComponentInChildren<PowerPort>().SetPowerData(new List<int>(), -1, 0f, placedObject.GetComponentInChildren<PowerPort>().pIsOn, placedObject.GetComponentInChildren<PowerPort>().pPoweredDirectly);
                                placedObject.ResetObjectForCreation();

                                objs.Add(placedObject);
                            }
                        }

                        // Data is pushed in a second loop, so it happens only after every object
                        // of the creation has been instantiated and positioned.
                        allCreationObjectsExist = true;
                        for (int i = 0; i < objs.Count; i++) {
                            objs[i].PushObjectDataToOthers(); 
                        }

                        //Load Object welds from file and load into scene
                        string welds = Path.Combine(creationData.creationFilePath, "ObjectWelds");
                        // Each weld file is parsed and, when needed, renamed, then sent to all
                        // clients. The outer catch confines a failure to that one file, so the
                        // remaining welds still load.
                        if (Directory.Exists(welds)) {
                            string[] weldFilePaths = Directory.GetFiles(welds);
                            for (int i = 0; i < weldFilePaths.Length; i++) {
                                try {
                                    // Directory.GetFiles returns full paths, and Path.Combine
                                    // returns its second argument when that argument is rooted. So
                                    // filepath is the path returned by GetFiles.
                                    string filepath = Path.Combine(welds, weldFilePaths[i]);
                                    if (!File.Exists(filepath)) {
                                        Debug.LogWarning("ObjectWeld save file not found.");
                                        continue;
                                    }
                                    string readWeldData = File.ReadAllText(filepath);
                                    ObjectWeld_Save loadedObjectWeldSaveFile = null;
                                    try {
                                        loadedObjectWeldSaveFile = JsonUtility.FromJson<ObjectWeld_Save>(readWeldData);
                                    }
                                    catch (ArgumentException) {
                                        Debug.LogWarning("SaveManager LoadWelds: Failed to load ObjectWeld save from file.");
                                        continue;
                                    }

                                    // A weld keeps its saved GUID unless that GUID is already
                                    // registered. For example, on a second placement of the same
                                    // creation the saved weldGUID exists from the first one, so a
                                    // new GUID is generated and a redirect from the old one is
                                    // recorded.
                                    if (GUIDManager.Instance.IsGUIDAlreadyRegistered(new System.Guid(loadedObjectWeldSaveFile.weldGUID))) {
                                        System.Guid newWeldGUID = GUIDManager.Instance.GenerateUniqueGUID();
                                        GUIDManager.Instance.AddRedirect(new System.Guid(loadedObjectWeldSaveFile.weldGUID), newWeldGUID);
                                        loadedObjectWeldSaveFile.weldGUID = newWeldGUID.ToString();
                                    }

                                    // RpcTarget.All includes the sending client, so this client
                                    // also builds the weld through the same RPC handler as
                                    // everyone else.
                                    WeldingSystem.Instance.pPhotonView.RPC("ParseObjectWeldSave", RpcTarget.All, JsonUtility.ToJson(loadedObjectWeldSaveFile));

                                }
                                catch {
                                    Debug.LogWarning("Object weld load failed");
                                }
                            }
                        }

                        //Load Anchor welds from file and load into scene
                        string anchors = Path.Combine(creationData.creationFilePath, "AnchorWelds");
                        // Anchor welds follow the same steps as object welds: parse, rename on
                        // GUID collision, then send to all clients through ParseAnchorWeldSave.
                        if (Directory.Exists(anchors)) {
                            string[] weldFilePaths = Directory.GetFiles(anchors);
                            for (int i = 0; i < weldFilePaths.Length; i++) {
                                try {
                                    string filepath = Path.Combine(anchors, weldFilePaths[i]);
                                    if (!File.Exists(filepath)) {
                                        Debug.LogWarning("AnchorWeld save file not found.");
                                        continue;
                                    }
                                    string readWeldData = File.ReadAllText(filepath);
                                    AnchorWeld_Save loadedAnchorWeldSaveFile = null;
                                    try {
                                        loadedAnchorWeldSaveFile = JsonUtility.FromJson<AnchorWeld_Save>(readWeldData);
                                    }
                                    catch (ArgumentException) {
                                        Debug.LogWarning("SaveManager LoadWelds: Failed to load ObjectWeld save from file.");
                                        continue;
                                    }

                                    // The collision check and redirect work as for object welds,
                                    // so two placements of one creation never share an anchor weld
                                    // GUID.
                                    if (GUIDManager.Instance.IsGUIDAlreadyRegistered(new System.Guid(loadedAnchorWeldSaveFile.weldGUID))) {
                                        System.Guid newWeldGUID = GUIDManager.Instance.GenerateUniqueGUID();
                                        GUIDManager.Instance.AddRedirect(new System.Guid(loadedAnchorWeldSaveFile.weldGUID), newWeldGUID);
                                        loadedAnchorWeldSaveFile.weldGUID = newWeldGUID.ToString();
                                    }

                                    WeldingSystem.Instance.pPhotonView.RPC("ParseAnchorWeldSave", RpcTarget.All, JsonUtility.ToJson(loadedAnchorWeldSaveFile));
                                }
                                catch {
                                    Debug.LogWarning("Object weld load failed");
                                }
                            }
                        }

                        // The weld rule is: autoWeld applies unless the template has pNeverWeld,
                        // and pAlwaysWeld forces a weld either way. The single-object branches
                        // below use the same expression for willBeWelded.
                        if ((autoWeld && !templateObjectClass.pNeverWeld) || templateObjectClass.pAlwaysWeld) {
                            SnapPoint snapPointToWeldTo = null;
                            // When snap points are active, the first contact of the first snap
                            // point is the weld target, taking precedence over the raycast hit.
                            if (activeObjectSnapPoints.Count > 0) {
                                snapPointToWeldTo = activeObjectSnapPoints[0].contacts[0];
                            }
                            // hitExists is always true here, because a missed raycast returned
                            // earlier. The aim object, point and normal are re-read from the same
                            // hitInfo.
                            if (hitExists) {
                                if (hitInfo.collider.GetComponentInParent<PlaceableObject>()) {
                                    aimTowardObject = hitInfo.collider.GetComponentInParent<PlaceableObject>();
                                    Debug.Log(aimTowardObject.gameObject.name);
                                }
                                position = hitInfo.point;
                                normal = hitInfo.normal;
                            }
                            // A snap point flagged pWeldToSnappedObject is welded to directly. If
                            // it belongs to a placeable object, an object weld joins the two
                            // objects; if not, an anchor weld is made on buildPointOwner alone.
                            if (snapPointToWeldTo != null && snapPointToWeldTo.pWeldToSnappedObject) {
                                if (WeldingSystem.Instance.GetPlaceableObjectAncestor(snapPointToWeldTo.gameObject) != null) {
                                    PlaceableObject s = snapPointToWeldTo.GetComponentInParent<PlaceableObject>();
                                    // Points are converted into each object's local space, and the
                                    // weld direction is the snap point's up axis in
                                    // buildPointOwner's local space. This keeps the weld valid
                                    // wherever the objects later move.
                                    WeldingSystem.Instance.CreateObjectWeld(buildPointOwner, activeBuildPoint.pObjectToWeldTo, s, s.gameObject, buildPointOwner.transform.InverseTransformPoint(snapPointToWeldTo.transform.position), s.transform.InverseTransformPoint(snapPointToWeldTo.transform.position),
                                    buildPointOwner.transform.InverseTransformDirection(snapPointToWeldTo.transform.up));
                                }
                                else {
                                    WeldingSystem.Instance.CreateAnchorWeld(buildPointOwner, activeBuildPoint.pObjectToWeldTo, buildPointOwner.transform.InverseTransformPoint(snapPointToWeldTo.transform.position), buildPointOwner.transform.InverseTransformDirection(snapPointToWeldTo.transform.up));
                                }
                            }
                            else {
                                // With no usable snap, the weld sits at the raycast hit point and
                                // uses the hit normal as its direction, converted into local space
                                // the same way.
                                if (aimTowardObject != null) {
                                    WeldingSystem.Instance.CreateObjectWeld(buildPointOwner, activeBuildPoint.pObjectToWeldTo, aimTowardObject, aimTowardObject.gameObject, buildPointOwner.transform.InverseTransformPoint(position), aimTowardObject.transform.InverseTransformPoint(position), buildPointOwner.transform.InverseTransformDirection(normal));
                                }
                                else {
                                    WeldingSystem.Instance.CreateAnchorWeld(buildPointOwner, activeBuildPoint.pObjectToWeldTo, buildPointOwner.transform.InverseTransformPoint(position), buildPointOwner.transform.InverseTransformDirection(normal));
                                }
                            }
                        }

                        //Load Power line data from file and load into scene
                        string powerLines = Path.Combine(creationData.creationFilePath, "PowerLines");
                        // Each power line file is read as raw text and forwarded unparsed to all
                        // clients. Only ArgumentException is caught inside this loop.
                        if (Directory.Exists(powerLines)) {
                            string[] objFilePaths = Directory.GetFiles(powerLines);
                            for (int i = 0; i < objFilePaths.Length; i++) {
                                try {
                                    string filepath = Path.Combine(powerLines, objFilePaths[i]);
                                    if (!File.Exists(filepath)) {
                                        Debug.LogWarning("Power line save file not found.");
                                        continue;
                                    }
                                    string readPlaceableObjectData = File.ReadAllText(filepath);
                                    PowerManager.Instance.pPhotonView.RPC("LoadPowerLine", RpcTarget.All, readPlaceableObjectData);
                                }
                                catch (ArgumentException) {
                                    Debug.LogWarning("Failed to load object link save from file.");
                                }
                            }
                        }
                        //Load Link data from file and load into scene
                        List<string> objLinkFilePaths = new List<string>(Directory.GetFiles(Path.Combine(creationData.creationFilePath, "Links")));
                        // Links load in repeated passes. A link is skipped while LinkManager
                        // reports its upstream/downstream pair as invalid, and it may succeed once
                        // other links have loaded. Loading stops when a pass loads nothing, when
                        // no files are left, or after 100 passes. For example, if A needs B: pass
                        // 1 skips A and loads B, pass 2 loads A, and the list is then empty.
                        bool loadedAll = true;
                        int triesCount = 0;
                        while (loadedAll && objLinkFilePaths.Count > 0 && triesCount < 100) {
                            triesCount++;
                            loadedAll = false;
                            for (int i = 0; i < objLinkFilePaths.Count; i++) {
                                try {
                                    string readFile = File.ReadAllText(objLinkFilePaths[i]);
                                    //Attempt load of link.
                                    MLink_Save loadedMLinkSave = JsonUtility.FromJson<MLink_Save>(readFile);
                                    if (loadedMLinkSave != null) {
                                        // This one is special because links will fail to load if they have the same GUID as an existing link, so we redirect it to a new random one.
                                        if (!LinkManager.Instance.IsLinkValid(loadedMLinkSave.upstreamGUID, loadedMLinkSave.downstreamGUID)) {
                                            Debug.Log("Link not valid; will attempt load in next iteration.");
                                            continue;
                                        }
                                        // Unlike welds, every link gets a new GUID, with a
                                        // networked redirect from its saved GUID, whether or not a
                                        // collision exists.
                                        System.Guid newLinkGUID = GUIDManager.Instance.GenerateUniqueGUID();
                                        GUIDManager.Instance.AddNetworkedRedirect(new System.Guid(loadedMLinkSave.GUID), newLinkGUID);

                                        MLink c = LinkManager.Instance.CreateLink(loadedMLinkSave.upstreamGUID, loadedMLinkSave.downstreamGUID, loadedMLinkSave.anchorOffsets.ToArray(), loadedMLinkSave.hasAnchorObject.ToArray(), loadedMLinkSave.anchorObjectGUIDs.ToArray(),
                                            loadedMLinkSave.ioType, loadedMLinkSave.variableType, newLinkGUID.ToString(), false);
                                        if (c != null) {
                                            c.Load(loadedMLinkSave, readFile, true);
                                        }
                                        // Removing the entry and stepping i back keeps the file
                                        // that shifts into this index from being skipped. Setting
                                        // loadedAll to true earns the loop another pass.
                                        objLinkFilePaths.RemoveAt(i);
                                        i--;
                                        loadedAll = true;
                                    }
                                }
                                catch {
                                    // A file that throws stays in the list and is retried in the
                                    // next pass, if one runs.
                                    Debug.LogWarning("Link load failed");
                                }
                            }
                        }

                        // Executes a PostLoad for all placed objects after creation is complete, so objects can refer to each other on Post.
                        for (int i = 0; i < objs.Count; i++) {
                            // PostLoad runs only after the welds, power lines and links of the
                            // creation have all been loaded.
                            objs[i].PostLoad();
                        }

                        // The redirects recorded for welds and links during this placement are
                        // dropped here, after PostLoad, so the next load starts with none.
                        GUIDManager.Instance.ClearRedirections();

                        // Removes appropriate amount of materials
                        for (int i = 0; i < creationData.sortedUniqueConstituentObjects.Count; i++) {
                            // Each unique constituent is removed once, by its stored count. For
                            // example, a creation with three of one object and one of another
                            // makes two calls, removing 3 and 1.
                            Inventory.Instance.RemoveAmountOfObject(creationData.sortedUniqueConstituentObjects[i], creationData.constituentObjectsAmount[creationData.sortedUniqueConstituentObjects[i]]);
                        }

                        if (templateObjectClass.pPlaceSound != PlaceableObject.PlaceSoundType.None) AudioManager.Instance.PlayPlaceSound(templateObjectClass.pPlaceSound, templateObjectClass.pPlaceSoundVolume, templateObjectClass.transform.position);
                        // Listeners receive the creation's name. The return then skips the
                        // single-object code below.
                        if (onCreationBuilt != null) onCreationBuilt.Invoke(creationData.creationName);

                        return;
                    } else {
                        // Single-object path: the placement itself happens on the master client
                        // via RPC. shouldUpdateControls records that an RPC was sent and triggers
                        // the follow-up steps at the end.
                        bool shouldUpdateControls = false;
                        RaycastHit hitInfo;

                        // Foundation mode places only when IsFoundationGrounded passes. It sends
                        // no snap or hit data, and inputType is always 0.
                        if (templateObjectClass.pBuildMode == BuildMode.Foundation) {
                            if (IsFoundationGrounded()) {
                                if (colTracker.activeCollisions.Count > 0) return;

                                int inputType = 0;
                                string ownerRelativePath = GetSubObjectLocalPath(activeBuildPoint.pObjectToWeldTo);

                                // Create filler object if not master
                                if (!PhotonNetwork.IsMasterClient) CreateFillerObject();

                                shouldUpdateControls = true;
                                // The fourth argument and ownerRelativePath are both
                                // GetSubObjectLocalPath of the same pObjectToWeldTo.
                                photonView.RPC("PlaceObject_Foundation", RpcTarget.MasterClient, false, templateObjectClass.pPrefabAssetPath, templateObject.transform.position, templateObject.transform.rotation, GetSubObjectLocalPath(activeBuildPoint.pObjectToWeldTo),
                                    inputType, ownerRelativePath);
                            }
                        } else if (templateObjectClass.pBuildMode == BuildMode.Door) {
                            // Door mode needs an active snap with snapping enabled and does no
                            // raycast. The hit normal, hit point and hit view id are therefore
                            // sent as zeros.
                            if (activeObjectSnapPoints.Count > 0 && snappingEnabled) {
                                if (colTracker.activeCollisions.Count > 0) return;

                                bool willBeWelded = (autoWeld && !templateObjectClass.pNeverWeld) || templateObjectClass.pAlwaysWeld;

                                string ownerRelativePath = GetSubObjectLocalPath(activeBuildPoint.pObjectToWeldTo);

                                // snapPointViewID is the ViewID of the nearest PhotonView at or
                                // above the snap contact. It stays 0 when there is no snap.
                                int snapPointViewID = 0;
                                if (snappingEnabled && activeObjectSnapPoints.Count > 0) {
                                    snapPointViewID = activeObjectSnapPoints[0].contacts[0].GetComponentInParent<PhotonView>().ViewID;
                                }
                                string snapPointRelativePath = string.Empty;
                                // A relative path is sent only when the contact has no PhotonView
                                // of its own. When it does, the view id alone identifies it and
                                // the path stays empty.
                                if (snapPointViewID != 0 && !activeObjectSnapPoints[0].contacts[0].GetComponent<PhotonView>()) {
                                    snapPointRelativePath = GetSubObjectLocalPath(activeObjectSnapPoints[0].contacts[0].gameObject);
                                }

                                // Create filler object if not master
                                if (!PhotonNetwork.IsMasterClient) CreateFillerObject();

                                shouldUpdateControls = true;
                                // The last argument is the build point's position expressed in
                                // pObjectToWeldTo's local space.
                                photonView.RPC("PlaceObject_SurfaceAlignment", RpcTarget.MasterClient, false, templateObjectClass.pPrefabAssetPath, templateObject.transform.position, templateObject.transform.rotation, GetSubObjectLocalPath(activeBuildPoint.pObjectToWeldTo),
                                    willBeWelded, snapPointViewID, snapPointRelativePath, Vector3.zero, Vector3.zero, 0, ownerRelativePath, activeBuildPoint.pObjectToWeldTo.transform.InverseTransformPoint(activeBuildPoint.transform.position));
                            } 
                        } else if (templateObjectClass.pBuildMode == BuildMode.NoHitIfSnapped || templateObjectClass.pBuildMode == BuildMode.Roof) {
                            // Since && binds tighter than ||, this mode accepts either a raycast
                            // hit or an active snap with snapping enabled. A successful raycast
                            // short-circuits the snap check.
                            if (Raycast(out hitInfo, true) || activeObjectSnapPoints.Count > 0 && snappingEnabled) {
                                if (colTracker.activeCollisions.Count > 0) return;

                                bool willBeWelded = (autoWeld && !templateObjectClass.pNeverWeld) || templateObjectClass.pAlwaysWeld;

                                int hitViewID = 0;
                                // The transform check guards the snapped case without a hit.
                                // hitViewID becomes nonzero only when the hit collider has a
                                // placeable ancestor.
                                if (hitInfo.transform != null) {
                                    if (WeldingSystem.Instance.GetPlaceableObjectAncestor(hitInfo.collider.gameObject) != null) {
                                        hitViewID = WeldingSystem.Instance.GetPlaceableObjectAncestor(hitInfo.collider.gameObject).gameObject.GetComponent<PhotonView>().ViewID;
                                    }
                                }

                                string ownerRelativePath = GetSubObjectLocalPath(activeBuildPoint.pObjectToWeldTo);

                                int snapPointViewID = 0;
                                if (snappingEnabled && activeObjectSnapPoints.Count > 0) {
                                    snapPointViewID = activeObjectSnapPoints[0].contacts[0].GetComponentInParent<PhotonView>().ViewID;
                                }
                                string snapPointRelativePath = string.Empty;
                                if (snapPointViewID != 0 && !activeObjectSnapPoints[0].contacts[0].GetComponent<PhotonView>()) {
                                    snapPointRelativePath = GetSubObjectLocalPath(activeObjectSnapPoints[0].contacts[0].gameObject);
                                }

                                // Create filler object if not master
                                if (!PhotonNetwork.IsMasterClient) CreateFillerObject();

                                shouldUpdateControls = true;
                                photonView.RPC("PlaceObject_SurfaceAlignment", RpcTarget.MasterClient, false, templateObjectClass.pPrefabAssetPath, templateObject.transform.position, templateObject.transform.rotation, GetSubObjectLocalPath(activeBuildPoint.pObjectToWeldTo), 
                                    willBeWelded, snapPointViewID, snapPointRelativePath, hitInfo.normal, hitInfo.point, hitViewID, ownerRelativePath, activeBuildPoint.pObjectToWeldTo.transform.InverseTransformPoint(activeBuildPoint.transform.position));
                            } 
                        } else if (templateObjectClass.pBuildMode == BuildMode.ItemBlocker) {
                            // An item blocker must snap onto a machine input or output, and that
                            // side must not already be linked. Otherwise the click is dropped.
                            if (activeObjectSnapPoints.Count > 0 && snappingEnabled) {
                                if (colTracker.activeCollisions.Count > 0) return;

                                MachineOutput output = activeObjectSnapPoints[0].contacts[0].GetComponentInParent<MachineOutput>();
                                MachineInput input = activeObjectSnapPoints[0].contacts[0].GetComponentInParent<MachineInput>();
                                if (output != null) { //We're down stream. Down stream shouldn't have links already set.
                                    if (output.linkedInput != null) return;
                                }
                                else if (input != null) { //We're upstream. Shouldn't have links already.
                                    if (input.linkedOutput != null) return;
                                }

                                bool willBeWelded = (autoWeld && !templateObjectClass.pNeverWeld) || templateObjectClass.pAlwaysWeld;

                                string ownerRelativePath = GetSubObjectLocalPath(activeBuildPoint.pObjectToWeldTo);

                                int snapPointViewID = 0;
                                if (snappingEnabled && activeObjectSnapPoints.Count > 0) {
                                    snapPointViewID = activeObjectSnapPoints[0].contacts[0].GetComponentInParent<PhotonView>().ViewID;
                                }
                                string snapPointRelativePath = string.Empty;
                                if (snapPointViewID != 0 && !activeObjectSnapPoints[0].contacts[0].GetComponent<PhotonView>()) {
                                    snapPointRelativePath = GetSubObjectLocalPath(activeObjectSnapPoints[0].contacts[0].gameObject);
                                }

                                // Create filler object if not master
                                if (!PhotonNetwork.IsMasterClient) CreateFillerObject();

                                shouldUpdateControls = true;

                                // Only one index is filled; the other stays -1. For example,
                                // snapping to a machine's second input sends its owner's GUID with
                                // otherSideIndex 1 and thisSideIndex -1. Snapping to its first
                                // output sends that owner's GUID with thisSideIndex 0.
                                string otherSideObjectPath = string.Empty;
                                int otherSideIndex = -1;
                                int thisSideIndex = -1;
                                if (input != null) {
                                    otherSideObjectPath = input.GetComponentInParent<PlaceableObject>().GUID.ToString();
                                    otherSideIndex = input.GetComponentInParent<PlaceableObject>().machIns.IndexOf(input);
                                }
                                else {
                                    otherSideObjectPath = output.GetComponentInParent<PlaceableObject>().GUID.ToString();
                                    thisSideIndex = output.GetComponentInParent<PlaceableObject>().machOuts.IndexOf(output);
                                }

                                photonView.RPC("PlaceObject_ItemBlocker", RpcTarget.MasterClient, false, templateObjectClass.pPrefabAssetPath, templateObject.transform.position, templateObject.transform.rotation, GetSubObjectLocalPath(activeBuildPoint.pObjectToWeldTo),
                                    willBeWelded, snapPointViewID, snapPointRelativePath, Vector3.zero, Vector3.zero, 0, ownerRelativePath, activeBuildPoint.pObjectToWeldTo.transform.InverseTransformPoint(activeBuildPoint.transform.position),
                                    otherSideObjectPath, otherSideIndex, thisSideIndex);
                            }
                        } else if (Raycast(out hitInfo, true)) {
                            if (colTracker.activeCollisions.Count > 0) return;

                            // Limit45 rejects a template tilted more than 45 degrees from world
                            // up. For example, a 30 degree tilt places, while 60 returns without
                            // doing anything.
                            if (templateObjectClass.pBuildMode == BuildMode.Limit45) {
                                if (Vector3.Angle(templateObject.transform.up, Vector3.up) > 45) {
                                    return;
                                }
                            }

                            bool willBeWelded = (autoWeld && !templateObjectClass.pNeverWeld) || templateObjectClass.pAlwaysWeld;

                            int hitViewID = 0;
                            if (WeldingSystem.Instance.GetPlaceableObjectAncestor(hitInfo.collider.gameObject) != null) {
                                hitViewID = WeldingSystem.Instance.GetPlaceableObjectAncestor(hitInfo.collider.gameObject).gameObject.GetComponent<PhotonView>().ViewID;
                            }

                            string ownerRelativePath = GetSubObjectLocalPath(activeBuildPoint.pObjectToWeldTo);

                            int snapPointViewID = 0;
                            if (snappingEnabled && activeObjectSnapPoints.Count > 0) {
                                snapPointViewID = activeObjectSnapPoints[0].contacts[0].GetComponentInParent<PhotonView>().ViewID;
                            }
                            string snapPointRelativePath = string.Empty;
                            if (snapPointViewID != 0 && !activeObjectSnapPoints[0].contacts[0].GetComponent<PhotonView>()) {
                                snapPointRelativePath = GetSubObjectLocalPath(activeObjectSnapPoints[0].contacts[0].gameObject);
                            }

                            // In this branch the filler object comes only from the shared block
                            // below, not before the RPC.
                            shouldUpdateControls = true;
                            photonView.RPC("PlaceObject_SurfaceAlignment", RpcTarget.MasterClient, false, templateObjectClass.pPrefabAssetPath, templateObject.transform.position, templateObject.transform.rotation, GetSubObjectLocalPath(activeBuildPoint.pObjectToWeldTo), willBeWelded, snapPointViewID, snapPointRelativePath, hitInfo.normal, hitInfo.point, hitViewID, ownerRelativePath, 
                                activeBuildPoint.pObjectToWeldTo.transform.InverseTransformPoint(activeBuildPoint.transform.position));
                        }

                        // These steps run after any single-object RPC has been sent. They do not
                        // wait for the master's result, so the equipped stack drops by one at send
                        // time.
                        if (shouldUpdateControls) {
                            if (!PhotonNetwork.IsMasterClient) CreateFillerObject();
                            if (onObjectBuilt != null) onObjectBuilt.Invoke(templateObjectClass.pEntityName);

                            // The flag is set before TransformTemplate is called, so that call
                            // sees it immediately after placement.
                            skipNextFrameSmoothing = true;
                            TransformTemplate();

                            if (templateObjectClass.pPlaceSound != PlaceableObject.PlaceSoundType.None) AudioManager.Instance.PlayPlaceSound(templateObjectClass.pPlaceSound, templateObjectClass.pPlaceSoundVolume, templateObjectClass.transform.position);
                            Inventory.Instance.equippedItem.ChangeAmount(-1);
                        }
                    }
                }
            }
            else {
                ignoreNextClick = false;
            }
        }

        protected void AttemptPlaceConveyorBelt() 
        {

        }

        protected void CreateFillerObject() {
            GameObject prefab = Resources.Load(templateObjectClass.pPrefabAssetPath) as GameObject;
            PlaceableObject pComp = prefab.GetComponent<PlaceableObject>();
            if (pComp == null) {
                Debug.LogWarning("Could not load PlaceableObject");
                return;
            }

            // The PlaceableObject component is disabled on the prefab before Instantiate so the
            // clone's component starts disabled. The prefab's own state is then restored, so later
            // loads of the asset are unaffected.
            bool prevState = pComp.enabled;
            pComp.enabled = false;
            GameObject fillerObj = Instantiate(prefab, templateContainer);
            DisableObjectColliders(fillerObj);

            MakeRigidbodiesKinematic(fillerObj);
            DisableObjectNavObstacles(fillerObj);

            fillerObj.transform.position = templateObject.transform.position;
            fillerObj.transform.rotation = templateObject.transform.rotation;

            pComp.enabled = prevState;

            // Random.Range with int arguments excludes the upper bound, so ids run from 0 to
            // 99998. The id keys the filler in IDToFillerObject.
            int fillerObjID = UnityEngine.Random.Range(0, 99999);
            IDToFillerObject.Add(fillerObjID, fillerObj);
            // Removal is scheduled right away. If RemoveFillerObject_Client later schedules
            // removal for the same id, the ContainsKey check makes the second one do nothing.
            StartCoroutine(RemoveFillerObject_Client_Delay(fillerObjID));
        }
        [PunRPC]
        protected void RemoveFillerObject_Master(int playerID, int id) {
            PhotonView.Get(this).RPC("RemoveFillerObject_Client", PhotonNetwork.CurrentRoom.GetPlayer(playerID), id);
        }
        [PunRPC]
        protected void RemoveFillerObject_Client(int id) {
            StartCoroutine(RemoveFillerObject_Client_Delay(id));
        }

        protected IEnumerator RemoveFillerObject_Client_Delay(int id) {
            // GetPing is in milliseconds, and the wait in seconds is ping / 100 * 2. For example,
            // 50 ms waits 1 second, and 120 ms waits 2.4 seconds.
            yield return new WaitForSeconds((PhotonNetwork.GetPing() / 100f) * 2f);
            if (IDToFillerObject.ContainsKey(id)) {
                Destroy(IDToFillerObject[id]);
                IDToFillerObject.Remove(id);
            }
        }

        /// <summary>
        /// Each sample point casts a ray 1 unit long along its forward axis. Only hits on colliders
        /// under the map container count, and their normals are averaged. If none hit, the
        /// passed-in normal is returned unchanged.
        /// </summary>
        protected Vector3 GetSampledNormal(Vector3 original) {
            Vector3 total = Vector3.zero;
            int hits = 0;
            for (int i = 0; i < templateObjectClass.samplePoints.Count; i++) {    
                // Triggers are ignored, and only layers in groundRaycastLayerMask are tested, so
                // placed objects outside the map container never influence the result.
                if (Physics.Raycast(templateObjectClass.samplePoints[i].position, templateObjectClass.samplePoints[i].forward, out RaycastHit hitInfo, 1f, groundRaycastLayerMask, QueryTriggerInteraction.Ignore) && hitInfo.collider.gameObject.transform.IsChildOf(ObjectManager.Instance.pMapContainer.transform)) {
                    total += hitInfo.normal;
                    ++hits;
                }
            }
            if (hits == 0) return original;
            hits = Mathf.Clamp(hits, 1, int.MaxValue);
            // The average is not normalized. For example, hits with normals (0,1,0) and (1,0,0)
            // give (0.5,0.5,0), whose length is about 0.707.
            Vector3 averaged = total / hits;
            return averaged;
        }
    }
}
