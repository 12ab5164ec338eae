/*
 * Places built objects into the scene and keeps the build preview's helpers up to date. Raycast
 * picks a ray range for the template's build mode. PlaceObject spawns a copy of the template at
 * its preview pose, welds it to a snap target, a placed object or the world, plays its sound and
 * uses up one equipped item. The PunRPC methods rebuild the same result from Photon view ids, GUID
 * strings, transform paths (as made by GetSubObjectLocalPath) and vectors, which Photon can
 * serialize, and resolve them back to objects on the receiving side. The remaining methods manage
 * snap point indicators, active snap points, rotation and the autoweld and alignment UI toggles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Photon.Pun;
using FluffyUnderware.Curvy;
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.InventoryFramework;
using Game.Manufacturing;
using Game.ObjectScripts;
using Game.Welding;
using Game.Audio;
using Game.UI;
using Game.Utilities;

namespace Game.Building {
    public partial class BuildingSystem : Singleton<BuildingSystem> {
        /// <summary>
        /// Strips Photon syncing from an object and all its children. Transform and rigidbody view
        /// components are destroyed, which Unity does at the end of the frame, while PhotonViews
        /// are only disabled, so those components stay on the objects.
        /// </summary>
        public void DisableObjectNetworking(GameObject obj) {
            foreach (PhotonTransformView ptv in obj.GetComponentsInChildren<PhotonTransformView>())
                Destroy(ptv);

            foreach (PhotonRigidbodyView prv in obj.GetComponentsInChildren<PhotonRigidbodyView>())
                Destroy(prv);

            foreach (PhotonView pv in obj.GetComponentsInChildren<PhotonView>())
                pv.enabled = false;
        }

        /// <summary>
        /// Every named build mode except Foundation, and the fallback, uses the surface-alignment
        /// ray. Only Foundation uses foundation_BuildRange, and it always ignores triggers. The
        /// fallback also ignores the ignoreTriggers argument and always passes true.
        /// </summary>
        public bool Raycast(out RaycastHit hit, bool ignoreTriggers = true) {
            if (templateObjectClass.pBuildMode == BuildMode.SurfaceAlignment ||
                templateObjectClass.pBuildMode == BuildMode.NoHitIfSnapped) {
                return Raycast_SurfaceAlignment(out hit, ignoreTriggers);
            }
            else if (templateObjectClass.pBuildMode == BuildMode.Foundation) {
                return Raycast_Foundation(out hit);
            }
            else if (templateObjectClass.pBuildMode == BuildMode.DefensiveWall) {
                return Raycast_SurfaceAlignment(out hit, ignoreTriggers);
            }
            else if (templateObjectClass.pBuildMode == BuildMode.Door) {
                return Raycast_SurfaceAlignment(out hit, ignoreTriggers);
            }
            else if (templateObjectClass.pBuildMode == BuildMode.Roof) {
                return Raycast_SurfaceAlignment(out hit, ignoreTriggers);
            }
            else if (templateObjectClass.pBuildMode == BuildMode.Crop) {
                return Raycast_SurfaceAlignment(out hit, ignoreTriggers);
            }
            else if (templateObjectClass.pBuildMode == BuildMode.ConveyorBelt) {
                return Raycast_SurfaceAlignment(out hit, ignoreTriggers);
            }
            else if (templateObjectClass.pBuildMode == BuildMode.Limit45) {
                return Raycast_SurfaceAlignment(out hit, ignoreTriggers);
            }
            else if (templateObjectClass.pBuildMode == BuildMode.Fence) {
                return Raycast_SurfaceAlignment(out hit, ignoreTriggers);
            }
            else if (templateObjectClass.pBuildMode == BuildMode.SpeederMotor) {
                return Raycast_SurfaceAlignment(out hit, ignoreTriggers);
            }
            else if (templateObjectClass.pBuildMode == BuildMode.FancyConveyorBelt) {
                return Raycast_SurfaceAlignment(out hit, ignoreTriggers);
            }
            else if (templateObjectClass.pBuildMode == BuildMode.ItemBlocker) {
                return Raycast_SurfaceAlignment(out hit, ignoreTriggers);
            }
            else {
                Debug.LogWarning("BuildingSystem: BuildMode not accounted for. Using default");
                return Raycast_SurfaceAlignment(out hit, true);
            }
        }

        /// <summary>
        /// Casts from the player camera straight ahead, up to surfaceAlignment_BuildRange, against
        /// the Default layer only. The mask shifts 1 by the layer index, so layer 0 gives mask 1.
        /// ignoreTriggers chooses between Ignore and Collide, that is, whether trigger colliders
        /// count as hits.
        /// </summary>
        public bool Raycast_SurfaceAlignment(out RaycastHit hit, bool ignoreTriggers = true) {
            if (ignoreTriggers)
                return Physics.Raycast(playerCam.position, playerCam.TransformDirection(Vector3.forward), out hit, surfaceAlignment_BuildRange, 1 << LayerMask.NameToLayer("Default"), QueryTriggerInteraction.Ignore);
            else
                return Physics.Raycast(playerCam.position, playerCam.TransformDirection(Vector3.forward), out hit, surfaceAlignment_BuildRange, 1 << LayerMask.NameToLayer("Default"), QueryTriggerInteraction.Collide);
        }

        /// <summary>
        /// Same ray as the surface-alignment cast, but it reaches up to foundation_BuildRange and
        /// always skips trigger colliders.
        /// </summary>
        public bool Raycast_Foundation(out RaycastHit hit) {
            return Physics.Raycast(playerCam.position, playerCam.TransformDirection(Vector3.forward), out hit, foundation_BuildRange, 1 << LayerMask.NameToLayer("Default"), QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Network counterpart of PlaceObject for surface-aligned objects. The sender's template
        /// pose and weld choices arrive as ids, paths and vectors, and this rebuilds the object and
        /// its weld from them. A view id of 0 means "none" for both the snap point owner and the
        /// hit object. The created object is returned so PlaceObject_ItemBlocker can link it
        /// afterwards.
        /// </summary>
        [PunRPC]
        public PlaceableObject PlaceObject_SurfaceAlignment(bool functional, string assetPath, Vector3 templatePos, Quaternion templateRot, string pathToWeldObject, bool weld, int firstPointOwnerObject_ID, string firstPointLocalPath, Vector3 hitNormal, Vector3 hitPoint, int hitPlacebleObj_PhotonId, string pathToLowestRigidbody, Vector3 buildPoint_WeldObjectOffset) {
            PlaceableObject ret = null;

            #region CREATE OBJECT
            if (!functional) {
                ret = ObjectManager.Instance.CreateNonFunctionalObject(assetPath);
            }
            // The pose comes from the sender's template, not from a local raycast, so every
            // receiver puts the object in the same spot.
            ret.transform.position = templatePos;
            ret.transform.rotation = templateRot;
            #endregion

            #region GET NECESSARY OBJECTS
            // Resolves the snap point the template snapped to. Either the owner view's GameObject
            // carries the SnapPoint itself, or firstPointLocalPath names a child of it that does.
            // If neither matches, or the id is 0 or unknown, the snap point stays null and welding
            // falls through to the later cases.
            SnapPoint firstPointOwnerSnapPoint = null;
            if (firstPointOwnerObject_ID != 0 &&
                PhotonView.Find(firstPointOwnerObject_ID) != null) {
                GameObject firstPointOwnerObject = PhotonView.Find(firstPointOwnerObject_ID).gameObject;
                if (firstPointOwnerObject.GetComponent<SnapPoint>()) {           //first point owner object is a snap point itself
                    firstPointOwnerSnapPoint = firstPointOwnerObject.GetComponent<SnapPoint>();
                }
                else if (firstPointOwnerObject.transform.Find(firstPointLocalPath) != null &&
                    firstPointOwnerObject.transform.Find(firstPointLocalPath).GetComponent<SnapPoint>()) {   //local path exists
                    firstPointOwnerSnapPoint = firstPointOwnerObject.transform.Find(firstPointLocalPath).GetComponent<SnapPoint>();
                }
            }

            Transform weldObject = ret.transform.Find(pathToWeldObject);
            //if transform retrieval by path fails (ex. sub object being weld), defualt to weld whole object
            if (weldObject == null)
                weldObject = ret.transform;

            // hitTransform starts as the hit object's root. It is narrowed to the child at
            // pathToLowestRigidbody only when that child exists and has a Rigidbody, so the weld
            // joins the body that was actually hit.
            PlaceableObject hitPlacebleObj = null;
            Transform hitTransform = null; //root, or rigidbody
            if (hitPlacebleObj_PhotonId != 0) {
                hitPlacebleObj = (PhotonView.Find(hitPlacebleObj_PhotonId)).gameObject.GetComponent<PlaceableObject>();

                hitTransform = hitPlacebleObj.transform;
                if (pathToLowestRigidbody != string.Empty &&
                    hitPlacebleObj.transform.Find(pathToLowestRigidbody) != null &&
                    hitPlacebleObj.transform.Find(pathToLowestRigidbody).GetComponent<Rigidbody>() != null) {
                    hitTransform = hitPlacebleObj.transform.Find(pathToLowestRigidbody);
                }
            }
            #endregion

            #region CREATE WELD JOINT
            //------------STEP 2: (WORLD WELD) WELD PROPERLY ACCORDING TO OBJECTS----------------
            if (weld) {
                // Weld priority: a snap point that asks to be welded wins over a hit object, and a
                // hit object wins over a world anchor. In the snap case the new object's anchor is
                // the snap point's position in weld-object space, with the snap point's up as the
                // axis. The other side's anchor is hitPoint, in the local space of the snap
                // point's rigidbody ancestor.
                if (firstPointOwnerSnapPoint != null && firstPointOwnerSnapPoint.pWeldToSnappedObject) {   //create weld from rigidbody ancestor of neighbor point to rigidbody ancestor of buildpoint owner
                                                                                                           //if there is no rigidbody to weld to, create JointAnchorWeld instead
                    PlaceableObject otherPlaceableObj = WeldingSystem.Instance.GetPlaceableObjectAncestor(firstPointOwnerSnapPoint.gameObject);
                    if (otherPlaceableObj != null) {
                        WeldingSystem.Instance.CreateObjectWeld(
                            ret,                                                         //base
                            weldObject.gameObject,                                       //placing object
                            otherPlaceableObj,                                           //assembly joining focus
                            WeldingSystem.Instance.GetRigidbodyAncestor(firstPointOwnerSnapPoint.gameObject).gameObject,//part of assembly to join with
                            weldObject.transform.InverseTransformPoint(firstPointOwnerSnapPoint.transform.position),
                            WeldingSystem.Instance.GetRigidbodyAncestor(firstPointOwnerSnapPoint.gameObject).transform.InverseTransformPoint(hitPoint),
                            weldObject.transform.InverseTransformDirection(firstPointOwnerSnapPoint.transform.up)
                            );
                    }
                    else {
                        WeldingSystem.Instance.CreateAnchorWeld(
                            ret,
                            weldObject.gameObject,
                            buildPoint_WeldObjectOffset,
                            weldObject.transform.InverseTransformDirection(hitNormal)
                            );
                    }
                }
                else if (hitPlacebleObj != null) {
                    // Free placement on another placed object. The build point offset is the
                    // anchor on the new object, and hitPoint, converted into hitTransform's local
                    // space, is the anchor on the hit part.
                    WeldingSystem.Instance.CreateObjectWeld(
                        ret,                                                          //base
                        weldObject.gameObject,                                        //placing object
                        hitPlacebleObj,                                               //assembly joining focus
                        hitTransform.gameObject,                                      //part of assembly to join with
                        buildPoint_WeldObjectOffset,
                        hitTransform.transform.InverseTransformPoint(hitPoint),
                        weldObject.transform.InverseTransformDirection(hitNormal)
                        );
                }
                else {
                    // Nothing to join, so the object is anchored to the world at the build point,
                    // with the surface normal turned into the weld object's frame.
                    WeldingSystem.Instance.CreateAnchorWeld(
                        ret,
                        weldObject.gameObject,
                        buildPoint_WeldObjectOffset,
                        weldObject.transform.InverseTransformDirection(hitNormal)
                        );
                }
            }
            #endregion

            return ret;
        }

        /// <summary>
        /// Places the blocker like any surface-aligned object, then links it to one port of a
        /// machine found by GUID. inputToBlock and outputToBlock use -1 for unused, and when both
        /// are set only the input is linked. An invalid or unregistered GUID, or an index outside
        /// the machine's list, skips linking without an error.
        /// </summary>
        [PunRPC]
        public void PlaceObject_ItemBlocker(bool functional, string assetPath, Vector3 templatePos, Quaternion templateRot, string pathToWeldObject, bool weld, int firstPointOwnerObject_ID, string firstPointLocalPath, Vector3 hitNormal, Vector3 hitPoint, int hitPlacebleObj_PhotonId, string pathToLowestRigidbody, Vector3 buildPoint_WeldObjectOffset, string inputToBlockObjGUID, int inputToBlock, int outputToBlock) {
            #region CREATE OBJECT
            PlaceableObject ret = PlaceObject_SurfaceAlignment(functional, assetPath, templatePos, templateRot, pathToWeldObject, weld, firstPointOwnerObject_ID, firstPointLocalPath, hitNormal, hitPoint, hitPlacebleObj_PhotonId, pathToLowestRigidbody, buildPoint_WeldObjectOffset);
            #endregion

            #region LINK OTHER MACHINES
            PlaceableObject inputPlaceableObjectToBlock = null;
            // The GUID is checked for validity before new Guid parses it, because the Guid
            // constructor throws on a malformed string.
            if (GUIDManager.Instance.IsGUIDValid(inputToBlockObjGUID) && GUIDManager.Instance.IsGUIDAlreadyRegistered(new Guid(inputToBlockObjGUID))) {
                inputPlaceableObjectToBlock = GUIDManager.Instance.GetObject<PlaceableObject>(new Guid(inputToBlockObjGUID));
            }
            if (inputPlaceableObjectToBlock != null) {
                if (inputToBlock != -1) {
                    if (inputToBlock >= 0 && inputToBlock < inputPlaceableObjectToBlock.machIns.Count) {
                        // The machine's input is linked to the first MachineOutput found on the
                        // blocker or its children. Only the machine's port is set on this line.
                        inputPlaceableObjectToBlock.machIns[inputToBlock].SetLinkedOutput(ret.GetComponentInChildren<MachineOutput>());
                    }
                }
                else if (outputToBlock != -1) {
                    if (outputToBlock >= 0 && outputToBlock < inputPlaceableObjectToBlock.machOuts.Count) {
                        // The mirror case: the machine's output is linked to the blocker's first
                        // MachineInput.
                        inputPlaceableObjectToBlock.machOuts[outputToBlock].SetLinkedInput(ret.GetComponentInChildren<MachineInput>());
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Network counterpart of the Foundation branch of PlaceObject. The object is recreated at
        /// the sent pose and then anchored to the world. There is no weld flag here, so a
        /// foundation sent this way is always welded.
        /// </summary>
        [PunRPC]
        public void PlaceObject_Foundation(bool functional, string assetPath, Vector3 templatePos, Quaternion templateRot, string pathToWeldObject, int hitPlacebleObj_PhotonId, string pathToLowestRigidbody) {
            PlaceableObject ret = null;

            #region CREATE OBJECT
            if (!functional) {
                ret = ObjectManager.Instance.CreateNonFunctionalObject(assetPath);
            }
            ret.transform.position = templatePos;
            ret.transform.rotation = templateRot;
            #endregion

            #region GET NECESSARY OBJECTS
            Transform weldObject = ret.transform.Find(pathToWeldObject);
            //if transform retrieval by path fails (ex. sub object being weld), defualt to weld whole object
            if (weldObject == null) {
                weldObject = ret.transform;
            }

            PlaceableObject hitPlacebleObj = null;
            Transform hitTransform = null; //root, or rigidbody
            if (hitPlacebleObj_PhotonId != 0) {
                hitPlacebleObj = (PhotonView.Find(hitPlacebleObj_PhotonId)).gameObject.GetComponent<PlaceableObject>();

                hitTransform = hitPlacebleObj.transform;
                if (pathToLowestRigidbody != string.Empty &&
                    hitPlacebleObj.transform.Find(pathToLowestRigidbody) != null &&
                    hitPlacebleObj.transform.Find(pathToLowestRigidbody).GetComponent<Rigidbody>() != null) {
                    hitTransform = hitPlacebleObj.transform.Find(pathToLowestRigidbody);
                }
            }
            #endregion

            #region CREATE WELD JOINT
            // Probes up to 10 units straight down from the object's origin, using the default
            // raycast layers, to find ground to anchor to. With no hit, the anchor falls back to
            // the object's own origin and a world-up normal. For example, a foundation held more
            // than 10 units above the ground is anchored where it floats.
            Vector3 hitPointToWeld = ret.transform.position;
            Vector3 hitNormalToWeld = Vector3.up;
            RaycastHit hit;
            if (Physics.Raycast(ret.transform.position, Vector3.down, out hit, 10.0f)) {
                hitPointToWeld = hit.point;
                hitNormalToWeld = hit.normal;
            }

            // The world point and normal are converted into the weld object's local space before
            // CreateAnchorWeld gets them.
            WeldingSystem.Instance.CreateAnchorWeld(
                    ret,
                    weldObject.gameObject,
                    weldObject.InverseTransformPoint(hitPointToWeld),
                    weldObject.InverseTransformDirection(hitNormalToWeld)
                    );
            #endregion
        }

        /// <summary>
        /// Local placement from the build preview. It returns early, consuming nothing, if there is
        /// no template, if colTracker records any overlap, or if a crop is not aimed at a placed
        /// object. Otherwise it spawns a copy at the template's pose, welds it, finds which of the
        /// copy's snap points touches the snap target, resets preview smoothing, plays a sound and
        /// uses up one of the equipped item.
        /// </summary>
        [PunRPC]
        public void PlaceObject(RaycastHit hit) {
            if (templateObject == null || templateObjectClass == null) {
                return;
            }

            if (colTracker.activeCollisions.Count > 0) {
                return;
            }

            //CROP CHECK: Cannot place as crop if not placed on a plot
            if (templateObjectClass.pBuildMode == BuildMode.Crop &&
                hit.collider.gameObject.GetComponentInParent<PlaceableObject>() == null) {
                return;
            }

            #region CHECK IF SNAPPED, WHAT SNAP POINT SNAPPED
            // UpdateSnapPoints fills activeObjectSnapPoints only with points that have contacts,
            // in objectSnapPoints order. So contacts[0] exists here, and the target is the first
            // contact of the earliest listed snapped point.
            SnapPoint hitSnapped = null;
            if (snappingEnabled && activeObjectSnapPoints.Count > 0) {
                hitSnapped = activeObjectSnapPoints[0].contacts[0];
            }
            #endregion

            #region CREATE OBJECT
            PlaceableObject placedObject = null;
            // The pose is copied from the preview rather than from hit, so any snapping and
            // rotation already applied to the template carry over to the placed object.
            placedObject = ObjectManager.Instance.CreateNonFunctionalObject(templateObjectClass.pPrefabAssetPath);
            placedObject.transform.position = templateObject.transform.position;
            placedObject.transform.rotation = templateObject.transform.rotation;

            // Listeners receive the new object's entity name, not the object itself.
            if (onObjectBuilt != null) {
                onObjectBuilt.Invoke(placedObject.pEntityName);
            }
            #endregion

            #region GET PLACED OBJECT WELD TARGET
            // The weld target is turned into a path relative to its PlaceableObject root and
            // looked up on the new copy, so the same child is used on the placed object. An empty
            // path, or a path the copy lacks, falls back to the copy's root.
            Transform weldObject = placedObject.transform.Find(GetSubObjectLocalPath(activeBuildPoint.pObjectToWeldTo));
            //if transform retrieval by path fails (ex. sub object being weld), defualt to weld whole object
            if (weldObject == null) {
                weldObject = placedObject.transform;
            }
            #endregion

            #region AUTOWELD
            //------------STEP 2: (WORLD WELD) WELD PROPERLY ACCORDING TO OBJECTS----------------
            //placed object uses angled rotation due to jointanchor.
            if ((autoWeld && !templateObjectClass.pNeverWeld) || templateObjectClass.pAlwaysWeld) {
                //CREATE A 90 DEGREE WELD IF FOUNDATION
                if (templateObjectClass.pBuildMode == BuildMode.Foundation) {
                    // Welding happens when autoWeld is on and pNeverWeld is off, or whenever
                    // pAlwaysWeld is set. For example, autoWeld on with both flags set still
                    // welds. A foundation is anchored to the ground found below its origin.
                    Vector3 hitPointToWeld = placedObject.transform.position;
                    Vector3 hitNormalToWeld = Vector3.up;
                    RaycastHit raycastHit;
                    // Same downward ground probe as PlaceObject_Foundation, so local and networked
                    // foundations get matching anchors.
                    if (Physics.Raycast(placedObject.transform.position, Vector3.down, out raycastHit, 10.0f)) {
                        hitPointToWeld = raycastHit.point;
                        hitNormalToWeld = raycastHit.normal;
                    }

                    WeldingSystem.Instance.CreateAnchorWeld(
                            placedObject,
                            weldObject.gameObject,
                            weldObject.InverseTransformPoint(hitPointToWeld),
                            weldObject.InverseTransformDirection(hitNormalToWeld)
                            );
                }
                //1. WELD TO SNAP POINT IF PLACED ON SNAPPED OBJECT
                else if (hitSnapped != null && hitSnapped.pWeldToSnappedObject) {  //create weld from rigidbody ancestor of neighbor point to rigidbody ancestor of buildpoint owner
                                                                                   //if there is no rigidbody to weld to, create JointAnchorWeld instead
                    PlaceableObject otherPlaceableObj = WeldingSystem.Instance.GetPlaceableObjectAncestor(hitSnapped.gameObject);
                    if (otherPlaceableObj != null) {
                        WeldingSystem.Instance.CreateObjectWeld(
                            placedObject,                                               //base
                            weldObject.gameObject,                                      //placing object
                            otherPlaceableObj,                                          //assembly joining focus
                            WeldingSystem.Instance.GetRigidbodyAncestor(hitSnapped.gameObject).gameObject,//part of assembly to join with
                            weldObject.transform.InverseTransformPoint(hitSnapped.transform.position),
                            WeldingSystem.Instance.GetRigidbodyAncestor(hitSnapped.gameObject).transform.InverseTransformPoint(hit.point),
                            weldObject.transform.InverseTransformDirection(hitSnapped.transform.up)
                            );
                    }
                    else {
                        // No PlaceableObject owns the snap point, so the object is anchored to the
                        // world at the active build point.
                        WeldingSystem.Instance.CreateAnchorWeld(
                            placedObject,
                            weldObject.gameObject,
                            weldObject.InverseTransformPoint(activeBuildPoint.transform.position),
                            weldObject.transform.InverseTransformDirection(hit.normal)
                            );
                    }
                }
                //2. FREE PLACED ON PLACEABLE OBJECT: CREATE A JOINT BETWEEN EXISTING OBJECT RB AND PLACED OBJECT RB. JointObjectWeld.
                else if (WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject) != null) {
                    // Placed freely on an existing object. The assembly is found from the hit
                    // collider, but the part to join comes from hit.transform. In Unity that is
                    // the hit Rigidbody's transform when one is attached, otherwise the
                    // collider's.
                    WeldingSystem.Instance.CreateObjectWeld(
                        placedObject,                                                     //base
                        weldObject.gameObject,                                            //placing object
                        WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject),    //assembly joining focus
                        WeldingSystem.Instance.GetRigidbodyAncestor(hit.transform.gameObject).gameObject,  //part of assembly to join with
                        weldObject.transform.InverseTransformPoint(activeBuildPoint.transform.position),
                        WeldingSystem.Instance.GetRigidbodyAncestor(hit.transform.gameObject).transform.InverseTransformPoint(hit.point),
                        weldObject.transform.InverseTransformDirection(hit.normal)
                        );
                }
                //3. PLACED IN THE WORLD: CREATE A WORLDPOINT WELD FROM BUILDPOINT TO WHAT IT GOT PLACED ON. 
                //JointAnchorWeld.
                else {
                    // Placed on plain world geometry: a world anchor at the active build point,
                    // with the hit normal as the axis.
                    WeldingSystem.Instance.CreateAnchorWeld(
                        placedObject,
                        weldObject.gameObject,
                        weldObject.InverseTransformPoint(activeBuildPoint.transform.position),
                        weldObject.transform.InverseTransformDirection(hit.normal)
                        );
                }
            }
            #endregion

            #region DO MACHINE STUFF
            // Finds which snap point of the new object touches hitSnapped. Each point recalculates
            // its contacts now that the object exists, and the scan stops at the first point whose
            // contacts include hitSnapped. placedSnapPoint stays null when nothing was snapped or
            // no point matches.
            List<SnapPoint> sps = new List<SnapPoint>(placedObject.GetComponentsInChildren<SnapPoint>());
            SnapPoint placedSnapPoint = null;

            if (hitSnapped != null) {
                for (int i = 0; i < sps.Count; i++) {
                    sps[i].CalculateContacts();

                    if (sps[i].contacts.Count > 0) {
                        bool shouldBreak = false;

                        for (int j = 0; j < sps[i].contacts.Count; j++) {
                            if (sps[i].contacts[j] == hitSnapped) {
                                placedSnapPoint = sps[i];
                                shouldBreak = true;
                                break;
                            }
                        }

                        // The inner break only leaves the contact loop; shouldBreak carries the
                        // match out so the outer loop stops too.
                        if (shouldBreak) {
                            break;
                        }
                    }
                }
            }
            #endregion

            #region TIDYNESS
            //prevent when placing against a snapped object with springjoint, its lerp position out in weird places
            skipNextFrameSmoothing = true;
            // The flag is set before TransformTemplate runs, so this call already sees it.
            TransformTemplate();
            #endregion

            #region PLACE SOUND
            // A sound type of None plays nothing. Otherwise the object's own sound and volume play
            // at its position.
            if (placedObject.pPlaceSound != PlaceableObject.PlaceSoundType.None) {
                AudioManager.Instance.PlayPlaceSound(placedObject.pPlaceSound, placedObject.pPlaceSoundVolume, placedObject.transform.position);
            }
            #endregion

            // Exactly one of the equipped item is used per successful placement, and only after
            // everything above has run.
            Inventory.Instance.equippedItem.ChangeAmount(-1);
        }

        /// <summary>
        /// Receives a belt over the network. The spline lists arrive as object values and are cast
        /// back to Vector3 arrays, and the interpolation mode arrives as an int cast to
        /// CurvyInterpolation. The machines at either end are found by GUID and port index. An
        /// invalid or unregistered GUID, or an index out of range, leaves that end unlinked.
        /// inputObjectGUID names the machine whose input the belt feeds, so it yields linkedInput
        /// from machIns.
        /// </summary>
        [PunRPC]
        protected void PlaceConveyorBelt_Networked(Vector3 position, Quaternion rotation, int interpolationMode, object controlPoints, object handleIns, object handleOuts, object controlPointRots, bool splineStartIsInput, string inputObjectGUID, int inputIndex, string outputObjectGUID, int outputIndex) {
            MachineOutput linkedOutput = null;
            MachineInput linkedInput = null;

            // Validity is checked before parsing, since new Guid throws on a malformed string.
            if (GUIDManager.Instance.IsGUIDValid(inputObjectGUID) && GUIDManager.Instance.IsGUIDAlreadyRegistered(new Guid(inputObjectGUID))) {
                PlaceableObject linkedObj = GUIDManager.Instance.GetObject<PlaceableObject>(new Guid(inputObjectGUID));
                if (inputIndex < linkedObj.machIns.Count && inputIndex >= 0) {
                    linkedInput = linkedObj.machIns[inputIndex];
                }
            }

            if (GUIDManager.Instance.IsGUIDValid(outputObjectGUID) && GUIDManager.Instance.IsGUIDAlreadyRegistered(new Guid(outputObjectGUID))) {
                PlaceableObject linkedObj = GUIDManager.Instance.GetObject<PlaceableObject>(new Guid(outputObjectGUID));
                if (outputIndex < linkedObj.machOuts.Count && outputIndex >= 0) {
                    linkedOutput = linkedObj.machOuts[outputIndex];
                }
            }

            // Each cast needs a Vector3[] at runtime, and each array is copied into a new List
            // before being handed on.
            PlaceConveyorBelt(position, rotation, (CurvyInterpolation)interpolationMode, new List<Vector3>((Vector3[])controlPoints),
                new List<Vector3>((Vector3[])handleIns), new List<Vector3>((Vector3[])handleOuts), new List<Vector3>((Vector3[])controlPointRots), splineStartIsInput, linkedInput, linkedOutput);
        }

        /// <summary>
        /// Spawns the belt prefab at the given pose, anchors it to the world at its own origin,
        /// gives it the spline data, plays its sound, then joins it to the machines at its ends.
        /// The belt is returned to the caller.
        /// </summary>
        protected NewConveyorBelt PlaceConveyorBelt(Vector3 position, Quaternion rotation, CurvyInterpolation interpolationMode, List<Vector3> controlPoints, List<Vector3> handleIns, List<Vector3> handleOuts, List<Vector3> controlPointRots, bool splineStartIsInput, MachineInput linkedInput, MachineOutput linkedOutput) {
            #region CREATE OBJECT
            NewConveyorBelt ret = ObjectManager.Instance.CreateNonFunctionalObject("Objects/ConveyorBelt/ConveyorBelt") as NewConveyorBelt;
            ret.transform.position = position;
            ret.transform.rotation = rotation;
            if (onObjectBuilt != null) {
                onObjectBuilt.Invoke(ret.pEntityName);
            }
            #endregion

            #region AUTOWELD
            // Local values, as the weld takes them: the belt's own origin, along its up.
            WeldingSystem.Instance.CreateAnchorWeld(
                    ret,
                    ret.gameObject,
                    Vector3.zero,
                    Vector3.up
                    );
            #endregion

            #region SPLINE
            // The point lists, interpolation mode and splineStartIsInput are passed on unchanged.
            ret.SetSplineData(controlPoints, handleIns, handleOuts, controlPointRots, interpolationMode, splineStartIsInput);
            #endregion

            #region PLACE SOUND
            if (ret.pPlaceSound != PlaceableObject.PlaceSoundType.None) {
                AudioManager.Instance.PlayPlaceSound(ret.pPlaceSound, ret.pPlaceSoundVolume, ret.transform.position);
            }
            #endregion

            #region LINK OTHER MACHINES
            // With an upstream machine output, the belt is welded to that machine at the output's
            // startPoint along the output's right axis. The output and the belt's input transfer
            // point are then linked to each other from both sides.
            if (linkedOutput != null) {
                new ObjectWeld(
                        linkedOutput.GetComponentInParent<PlaceableObject>(),
                        ret,
                        linkedOutput.startPoint,
                        linkedOutput.transform.right,
                        ""
                    );

                linkedOutput.SetLinkedInput(ret.pInputTransferPoint);
                ret.pInputTransferPoint.SetLinkedOutput(linkedOutput);
            }
            // The downstream mirror case: the belt is welded at the machine input's startPoint,
            // and the belt's output transfer point and the machine input are linked from both
            // sides.
            if (linkedInput != null) {
                new ObjectWeld(
                        linkedInput.GetComponentInParent<PlaceableObject>(),
                        ret,
                        linkedInput.startPoint,
                        linkedInput.transform.right,
                        ""
                    );

                ret.pOutputTransferPoint.SetLinkedInput(linkedInput);
                linkedInput.SetLinkedOutput(ret.pOutputTransferPoint);
            }
            #endregion

            return ret;
        }

        /// <summary>
        /// The autoweld hint is hidden whenever pAlwaysWeld or pNeverWeld is set, because then the
        /// autoWeld toggle cannot change the outcome in PlaceObject. With no template, visibility
        /// is left as it was. The text, font and key highlight always follow autoWeld, even while
        /// hidden.
        /// </summary>
        public void UpdateAutoweldDisplay() {
            if (templateObjectClass != null) {
                if (templateObjectClass.pAlwaysWeld || templateObjectClass.pNeverWeld) {
                    autoWeldText.transform.parent.gameObject.SetActive(false);
                }
                else {
                    autoWeldText.transform.parent.gameObject.SetActive(true);
                }
            }
            if (autoWeld) {
                autoWeldText.text = "enabled";
                autoWeldText.font = enabledFont;
                autoWeldKeyBackground.enabled = true;
            }
            else {
                autoWeldText.text = "disabled";
                autoWeldText.font = disabledFont;
                autoWeldKeyBackground.enabled = false;
            }
        }

        /// <summary>
        /// Shows whether objectFacesPlayer is on, using the same text, font and highlight scheme as
        /// the autoweld display but never hiding it.
        /// </summary>
        public void UpdateObjectAlignmentDisplay() {
            if (objectFacesPlayer) {
                alignsToPlayerText.text = "enabled";
                alignsToPlayerText.font = enabledFont;
                alignsToPlayerBackground.enabled = true;
            }
            else {
                alignsToPlayerText.text = "disabled";
                alignsToPlayerText.font = disabledFont;
                alignsToPlayerBackground.enabled = false;
            }
        }

        /// <summary>
        /// Keeps three collections in step: the indicator list and the two dictionaries mapping
        /// indicator to SnapPoint and back. The ContainsKey check stops a second indicator for the
        /// same point, which would also make Dictionary.Add throw. The indicator is only created
        /// and registered here, not positioned.
        /// </summary>
        protected void CreateSnapPointIndicator(SnapPoint sp) {
            //returns if snap point already has corresponding indicator
            if (snapPointClassToIndicator.ContainsKey(sp)) {
                return;
            }

            Transform newSPI = Instantiate(snapPointPrefab, snapPointContainer).transform;

            snapPointIndicators.Add(newSPI);
            snapPointIndicatorToClass.Add(newSPI, sp);
            snapPointClassToIndicator.Add(sp, newSPI);
        }

        /// <summary>
        /// Removes the indicator from all three collections before destroying its GameObject. A
        /// point without an indicator is ignored.
        /// </summary>
        protected void RemoveSnapPointIndicator(SnapPoint sp) {
            //returns if indicator already does not exist
            if (!snapPointClassToIndicator.ContainsKey(sp)) {
                return;
            }

            Transform snapPointIndicator = snapPointClassToIndicator[sp];

            snapPointIndicators.Remove(snapPointIndicator);
            snapPointIndicatorToClass.Remove(snapPointIndicator);
            snapPointClassToIndicator.Remove(sp);

            Destroy(snapPointIndicator.gameObject);
        }

        /// <summary>
        /// Rebuilds activeObjectSnapPoints from objectSnapPoints, keeping only points with contacts
        /// after recalculating. When snapping starts, meaning the count goes from 0 to more, and
        /// the first active point can rotate with a positive angle step, the target rotation resets
        /// to 0. For example, going from no contacts to two resets it, but staying at two does not.
        /// </summary>
        protected void UpdateSnapPoints() {
            int prevEnabledPointCount = activeObjectSnapPoints.Count;
            activeObjectSnapPoints.Clear();

            for (int i = 0; i < objectSnapPoints.Count; i++) {
                objectSnapPoints[i].CalculateContacts();
                if (objectSnapPoints[i].contacts.Count > 0) {
                    activeObjectSnapPoints.Add(objectSnapPoints[i]);
                }
            }

            if (activeObjectSnapPoints.Count > 0 && prevEnabledPointCount == 0) {
                if (snappingEnabled && activeObjectSnapPoints[0].pCanRotate &&
                    activeObjectSnapPoints[0].pRotateAngleSnap > 0.0f) {
                    targetYAxisRot = 0;
                }
            }
        }

        //get the local path of a given gameObject. e.g. a gameObject's local path can be "Adjuster/RotateAxisToMove/SlideMotor/Block", 
        //but it's placeableObject's local path to the gameObject would be "RotateAxisToMove/SlideMotor/Block", as the Placeable Object
        //defines the root instead of ""Adjuster"
        public string GetSubObjectLocalPath(GameObject go) {
            if (go == null) {
                Debug.LogWarning("GetSubObjectLocalPath: passed GameObject null.");
                return string.Empty;
            }

            // A PlaceableObject itself has an empty path, and a direct child's path is just its
            // own name.
            if (go.GetComponent<PlaceableObject>()) {     //passed in component is the top level component
                return string.Empty;
            }
            if (go.transform.parent.GetComponent<PlaceableObject>()) {    //parent is the top level component
                return go.name;
            }

            // Walks upward, prepending each name with a leading "/", except for the child directly
            // under the PlaceableObject. Trace for Root(PlaceableObject)/A/B/C from C: "/C", then
            // "/B/C", then "A/B/C", and the loop stops at Root. With no PlaceableObject above, it
            // climbs to the scene root and keeps that root's name without a slash.
            Transform currTransform = go.transform;
            string ret = string.Empty;

            while (!currTransform.GetComponent<PlaceableObject>()) {
                if (currTransform.parent == null) {    //reaches towards top of the tree, doesn't exist
                    ret = currTransform.name + ret;
                    break;
                }
                else if (currTransform.parent.GetComponent<PlaceableObject>()) {    //doesn't include the / for the parent, which is the PlaceableObject that it stops.
                    ret = currTransform.name + ret;
                }
                else {
                    ret = "/" + currTransform.name + ret;
                }

                currTransform = currTransform.parent;
            }

            return ret;
        }

        /// <summary>
        /// Freezes every Rigidbody on go and below: each one is made kinematic, with gravity and
        /// interpolation off, so physics no longer moves them.
        /// </summary>
        public void MakeRigidbodiesKinematic(GameObject go) {
            Rigidbody[] rbs = go.GetComponentsInChildren<Rigidbody>();

            for (int i = 0; i < rbs.Length; ++i) {
                rbs[i].isKinematic = true;
                rbs[i].useGravity = false;
                rbs[i].interpolation = RigidbodyInterpolation.None;
            }
        }

        /// <summary>
        /// Sets the target and current rotation together, so both agree at once.
        /// </summary>
        public void SetRotation(float newRotation) {
            targetYAxisRot = newRotation;
            yAxisRot = newRotation;
        }

        /// <summary>
        /// Returns an angle in degrees, from -180 to 180, that turns the build point's forward
        /// toward the player camera around the build point's up axis. Both vectors are first
        /// flattened onto the plane normal to that axis, so height differences don't count. For
        /// example, with the build point's up pointing up and forward along +Z, a camera directly
        /// to its right (+X) gives about 90, and one to its left gives about -90.
        /// </summary>
        public float CalculateFacePlayerAngle(Transform buildPoint) {
            //get left/right/forward/back component of vector that is pointing towards player
            Vector3 planarForwardVector = Vector3.ProjectOnPlane(buildPoint.forward, buildPoint.TransformDirection(Vector3.up)).normalized;
            Vector3 buildPointToPlayer = playerCam.position - buildPoint.position;
            Vector3 planarBuildPointToPlayerVector = Vector3.ProjectOnPlane(buildPointToPlayer, buildPoint.TransformDirection(Vector3.up)).normalized;

            //get signed angle between this new vector and object's forward vector
            return Vector3.SignedAngle(planarForwardVector, planarBuildPointToPlayerVector, buildPoint.TransformDirection(Vector3.up));
        }

        /// <summary>
        /// Same angle as CalculateFacePlayerAngle, but toward world down instead of the player,
        /// flattened onto the build point's plane. When the build point's up is vertical, the
        /// flattened down vector is zero and the result is 0. On a wall, it turns forward to point
        /// down along the wall.
        /// </summary>
        public float CalculateWorldAlignAngle(Transform buildPoint) {
            Vector3 planarForwardVector = Vector3.ProjectOnPlane(buildPoint.forward, buildPoint.TransformDirection(Vector3.up)).normalized;
            Vector3 buildPointToPlayer = Vector3.down;
            Vector3 planarBuildPointToPlayerVector = Vector3.ProjectOnPlane(buildPointToPlayer, buildPoint.TransformDirection(Vector3.up)).normalized;

            //get signed angle between this new vector and object's forward vector
            return Vector3.SignedAngle(planarForwardVector, planarBuildPointToPlayerVector, buildPoint.TransformDirection(Vector3.up));
        }
    }
}
