/*
 * Coordinates welds across a networked session. Creating or destroying a weld is sent as a Photon
 * RPC to every client, sender included, and each receiving client builds or destroys its own copy
 * under one GUID generated on the sender. A client asks the master client for the full weld state,
 * and the master streams every object and anchor weld as JSON, then each placeable object's
 * transform, in batches, before signalling completion. CalculateWeldGroup walks object welds to
 * find a connected set, and UpdateWeldGroup makes that set share one WeldGroup and recalculates
 * its physics.
 */
using Game.Building;
using Game.CustomPhysics;
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.Networking;
using Game.Saving;
using Game.Utilities;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/*
 * WeldingSystem.cs
 * 
 * Welding system is how buildings are made fixed and rigid in the world
 * Connected objects that are welded together will move as one object
 * 
 * Welding Technical:
 *  Weld objects are tracked in the WeldingSystem class
 *	PlaceableObject.welds contains all welds associated with the object
 *	
 *  A group of welded objects is created when a weld is formed
 *	Maintaining of this data is done by the welded objects
 *	      
 */

namespace Game.Welding
{
    /// <summary>
    /// Reached through WeldingSystem.Instance; all of its RPCs travel over the PhotonView fetched
    /// in Awake, so that component must sit on the same GameObject.
    /// </summary>
    public class WeldingSystem : Singleton<WeldingSystem>
    {
        #region Public Properties
        public Rigidbody pGlobalAnchorPoint { get { return globalAnchorPoint; } }
        public PhotonView pPhotonView { get { return photonView; } }
        #endregion

        #region Public Variables
        public Action onUpdate;

        /// <summary>
        /// Shared registries: weldableObjects is filled and emptied by WeldableObject's Awake and
        /// OnDestroy, and the save exporters below tolerate null entries in welds.
        /// </summary>
        [HideInInspector] public List<BaseWeld> welds = new List<BaseWeld>();
        [HideInInspector] public List<WeldableObject> weldableObjects = new List<WeldableObject>();

        //ragdolls ignore collisions to allow for separate ragdoll/welded structures collisions
        public List<Collider> anchorWeldColliderIgnoreList = new List<Collider>();
        #endregion

        #region Protected Variables
        [Header("References")]
        [SerializeField] protected Rigidbody globalAnchorPoint = null;
        [Header("Prefabs")]
        [SerializeField] protected GameObject weldGroup_Prefab = null;

        private PhotonView photonView = null;
        /// <summary>
        /// Starts false and is set true in Awake only when this client is the master client at that
        /// moment.
        /// </summary>
        protected bool weldDataReplicated = false;
        #endregion

        #region Unity Callbacks
        protected override void Awake()
        {
            base.Awake();

            photonView = GetComponent<PhotonView>();
            if(PhotonNetwork.IsMasterClient)
            {
                weldDataReplicated = true;
            }
        }

        protected virtual void Update()
        {
            // Subscribers receive no ticks until SaveManager reports gameLoaded; ticks skipped
            // before then are not replayed.
            if(onUpdate != null && SaveManager.Instance.gameLoaded)
            {
                onUpdate();
            }
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Returns the nearest PlaceableObject on go or any ancestor, or null if none exists up to
        /// the root. Example: for a collider on a child of a sub-object, the search checks the
        /// child, then the sub-object, then the PlaceableObject root.
        /// </summary>
        public PlaceableObject GetPlaceableObjectAncestor(GameObject go)
        {
            PlaceableObject pObj = null;
            Transform t = go.transform;
            while (t != null)
            {
                // Unity's bool conversion treats a missing or destroyed component as false, so a
                // destroyed component is passed over and the walk continues upward.
                if (t.GetComponent<PlaceableObject>())
                {
                    pObj = t.GetComponent<PlaceableObject>();
                    break;
                }
                t = t.parent;
            }
            return pObj;
        }

        /// <summary>
        /// Same upward search as GetPlaceableObjectAncestor, stopping at the first WeldableObject.
        /// </summary>
        public WeldableObject GetWeldableObjectAncestor(GameObject go)
        {
            WeldableObject wObj = null;
            Transform t = go.transform;
            while (t != null)
            {
                if (t.GetComponent<WeldableObject>())
                {
                    wObj = t.GetComponent<WeldableObject>();
                    break;
                }
                t = t.parent;
            }
            return wObj;
        }

        /// <summary>
        /// Same upward search for a Rigidbody; the nearest one is the body that a child collider
        /// without its own Rigidbody moves with.
        /// </summary>
        public Rigidbody GetRigidbodyAncestor(GameObject go)
        {
            Rigidbody rb = null;
            Transform t = go.transform;
            while (t != null)
            {
                if (t.GetComponent<Rigidbody>())
                {
                    rb = t.GetComponent<Rigidbody>();
                    break;
                }
                t = t.parent;
            }
            return rb;
        }

        /// <summary>
        /// Depth-first fill that adds obj and every object reachable through ObjectWelds whose far
        /// side has pAffectedByWeldTool set; anchor welds are not followed. connectedObjects is
        /// both the visited set and the result, changed in place and returned, and obj itself is
        /// added even when its own flag is false. Example: A welded to B (flag set) and to C (flag
        /// clear), with B welded to D (flag set), gives [A, B, D].
        /// </summary>
        public List<PlaceableObject> GatherConnectedObjects(PlaceableObject obj, List<PlaceableObject> connectedObjects)
        {
            if (obj == null)
            {
                return connectedObjects;
            }

            if (!connectedObjects.Contains(obj))
            {
                connectedObjects.Add(obj);
            }

            for (int i = 0; i < obj.welds.Count; i++)
            {
                // Checking the far object against connectedObjects is what stops the recursion
                // from looping around cycles such as A-B-C-A.
                if (obj.welds[i] is ObjectWeld &&
                    ((ObjectWeld)obj.welds[i]).GetOtherObject(obj).pAffectedByWeldTool && 
                    !connectedObjects.Contains( ((ObjectWeld)obj.welds[i]).GetOtherObject(obj) ))
                {
                    List<PlaceableObject> list = GatherConnectedObjects(((ObjectWeld)obj.welds[i]).GetOtherObject(obj), connectedObjects);
                    for (int j = 0; j < list.Count; j++)
                    {
                        if (!connectedObjects.Contains(list[j]))
                        {
                            connectedObjects.Add(list[j]);
                        }
                    }
                }
            }

            return connectedObjects;
        }

        /// <summary>
        /// Turns a ConfigurableJoint into a rigid weld: all six axes are locked, projection is
        /// forced, a break force and torque are chosen by which ends carry a BreakForceDesignator,
        /// and collisions between the joint's colliders and the connected body's colliders are
        /// switched off.
        /// </summary>
        public void SetupJoint(ConfigurableJoint joint)
        {
            //setup joint
            joint.xMotion = ConfigurableJointMotion.Locked;
            joint.yMotion = ConfigurableJointMotion.Locked;
            joint.zMotion = ConfigurableJointMotion.Locked;
            joint.angularXMotion = ConfigurableJointMotion.Locked;
            joint.angularYMotion = ConfigurableJointMotion.Locked;
            joint.angularZMotion = ConfigurableJointMotion.Locked;
            // With projection distance and angle both 0, any separation or twist is projected
            // back, keeping welded parts rigidly aligned.
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.projectionDistance = 0;
            joint.projectionAngle = 0;

            float A1 = 0f;
            float A2 = 0f;
            int a = 0;

            float B1 = 0f;
            float B2 = 0f;
            int b = 0;

            float breakForce = 0f;
            float breakTorque = 0f;

            // When both ends have a designator, equal a and b average the two sides' values and
            // otherwise the side with the larger int wins; with one designator that side's values
            // are used, and with none both values are 2000.
            if (joint.gameObject.GetComponent<BreakForceDesignator>() && joint.connectedBody.gameObject.GetComponent<BreakForceDesignator>())
            {
                if(a == b)
                {
                        breakForce += A1;
                    breakForce += B1;
                    breakForce /= 2;

                    breakTorque += A2;
                    breakTorque += B2;
                    breakTorque /= 2;
                }
                else if(a > b)
                {
                    breakForce = A1;
                    breakTorque = A2;
                }
                else
                {
                    breakForce = B1;
                    breakTorque = B2;
                }
            }
            else if (joint.gameObject.GetComponent<BreakForceDesignator>())
            {
                breakForce = A1;
                breakTorque = A2;
            }
            else if (joint.connectedBody.gameObject.GetComponent<BreakForceDesignator>())
            {
                breakForce = B1;
                breakTorque = B2;
            }
            else
            {
                breakForce = 2000f;
                breakTorque = 2000f;
            }

            // massScale scales the inverse mass of this joint's body by 10 in the solve, so it
            // yields to the connected body as if a tenth as heavy.
            joint.massScale = 10;
            //ignore all child colliders for new object
            Collider[] newObjColliders = joint.gameObject.GetComponentsInChildren<Collider>();
            Collider[] oldObjColliders = joint.connectedBody.gameObject.GetComponentsInChildren<Collider>();
            for (int i = 0; i < newObjColliders.Length; i++)
            {
                for (int j = 0; j < oldObjColliders.Length; j++)
                {
                    //skip colliders that belong to other rigidbodies than the connected body
                    if (oldObjColliders[j].gameObject != joint.connectedBody.gameObject &&
                        oldObjColliders[j].gameObject.GetComponent<Rigidbody>() != null
                        )
                    {
                        // A collider counts as another body's only when its own GameObject carries
                        // a Rigidbody and is not the connected body; colliders on the connected
                        // body itself or on Rigidbody-less children still get ignored.
                        continue;
                    }

                    // These pairs stay ignored until re-enabled; WeldGroup.RemoveMember turns
                    // collisions back on between a leaving object and the group's colliders.
                    Physics.IgnoreCollision(newObjColliders[i], oldObjColliders[j]);
                }
            }
        }

        /// <summary>
        /// Resolves the anchored sub-object's path on the sender, then broadcasts the weld; the
        /// GUID is generated once here so every client registers the new weld under the same GUID,
        /// which DestroyWeld later relies on.
        /// </summary>
        public void CreateAnchorWeld(PlaceableObject obj1, GameObject objToAnchor, Vector3 obj1LocalWeldPos, Vector3 obj1WeldLocalRot)
        {
            //gets the local path to the sub-object of the PlaceableObject
            //Ex: obj1 -> __subObject -> ObjToWeldTo; "pathToObj1WeldObj" = "__subObject" || "__subObject/ObjToWeldTo".
            string objToWeldToLocalPath = BuildingSystem.Instance.GetSubObjectLocalPath(objToAnchor);

            // RpcTarget.All also runs the method on the sender, so the local weld is built through
            // the same RPC path as every other client's.
            photonView.RPC("CreateAnchorWeld_Networked", RpcTarget.All, 
                obj1.pView.ViewID, 
                objToWeldToLocalPath, 
                obj1LocalWeldPos, 
                obj1WeldLocalRot, 
                GUIDManager.Instance.GenerateUniqueGUID().ToString());
        }

        /// <summary>
        /// Runs on every client; a view ID that no longer resolves, such as for an object already
        /// destroyed on this client, ends the call without a weld.
        /// </summary>
        [PunRPC]
        public void CreateAnchorWeld_Networked(int obj1_ID, 
            string objToAnchorLocalPath, 
            Vector3 obj1LocalWeldPos, 
            Vector3 obj1WeldLocalRot,
            string GUID)
        {
            //check valid PhotonView ID
            if (!PhotonView.Find(obj1_ID))
            {
                return;
            }

            //get weld objects
            PlaceableObject obj1 = PhotonView.Find(obj1_ID).GetComponent<PlaceableObject>();
            
            //get objs to weld to
            GameObject objToWeldTo1 = obj1.gameObject;
            // An empty path keeps the PlaceableObject's root as the target, and a path that Find
            // cannot resolve leaves the root in place as well.
            if (objToAnchorLocalPath != string.Empty)
            {
                if (obj1.transform.Find(objToAnchorLocalPath))
                {
                    objToWeldTo1 = obj1.transform.Find(objToAnchorLocalPath).gameObject;
                }
            }

            //create weld and weld object if not already created from existing save data
            new AnchorWeld(obj1, obj1LocalWeldPos, obj1WeldLocalRot, GUID);
        }

        /// <summary>
        /// Same broadcast pattern as CreateAnchorWeld: the two view IDs, obj1's local weld position
        /// and rotation, and one sender-generated GUID are sent, so each client's ObjectWeld shares
        /// that GUID.
        /// </summary>
        public void CreateObjectWeld(PlaceableObject obj1, GameObject objToWeldTo1, PlaceableObject obj2, GameObject objToWeldTo2, Vector3 obj1LocalWeldPos, Vector3 obj2LocalWeldPos, Vector3 obj1LocalWeldRot)
        {
            photonView.RPC("CreateObjectWeld_Networked", RpcTarget.All,
                obj1.pView.ViewID, 
                obj2.pView.ViewID, 
                obj1LocalWeldPos, 
                obj1LocalWeldRot, 
                GUIDManager.Instance.GenerateUniqueGUID().ToString());
        }

        /// <summary>
        /// If either view ID no longer resolves on this client, no weld is built here.
        /// </summary>
        [PunRPC]
        public void CreateObjectWeld_Networked(int obj1_ID, 
            int obj2_ID, 
            Vector3 obj1LocalWeldPos, 
            Vector3 obj1LocalWeldRot,
            string GUID)
        {
            //check valid PhotonView ID
            if (!PhotonView.Find(obj1_ID))
            {
                return;
            }
            if (!PhotonView.Find(obj2_ID))
            {
                return;
            }

            //get weld objects
            PlaceableObject obj1 = PhotonView.Find(obj1_ID).GetComponent<PlaceableObject>();
            PlaceableObject obj2 = PhotonView.Find(obj2_ID).GetComponent<PlaceableObject>();

            //create weld and weld object if not already created
            new ObjectWeld(obj1, obj2, obj1LocalWeldPos, obj1LocalWeldRot, GUID);
        }

        /// <summary>
        /// Destruction is keyed by GUID because object references do not cross the network; each
        /// client, the sender included, looks the weld up in GUIDManager and destroys its own copy.
        /// A null weld only logs and sends nothing.
        /// </summary>
        public void DestroyWeld(BaseWeld weldToDestroy)
        {
            if(weldToDestroy == null)
            {
                Debug.LogWarning("DestroyWeld: weld null.");
                return;
            }
            photonView.RPC("DestroyWeld_Networked", RpcTarget.All,
                weldToDestroy.GUID.ToString());
        }

        [PunRPC]
        protected void DestroyWeld_Networked(string weldGUID)
        {
            // A weld already gone on this client, or never built there because its objects were
            // missing, only logs a warning; a malformed GUID string makes new Guid throw before
            // the lookup.
            if (GUIDManager.Instance.GetObject<BaseWeld>(new Guid(weldGUID)) != null)
            {
                GUIDManager.Instance.GetObject<BaseWeld>(new Guid(weldGUID)).DestroyWeld();
            }
            else
            {
                Debug.LogWarning("DestroyWeld_Networked: weld not found");
            }
        }

        /// <summary>
        /// Collects the save form of every ObjectWeld in welds in list order, skipping null entries
        /// and other weld types.
        /// </summary>
        protected List<ObjectWeld_Save> GetAllObjectWelds_SaveFormatted()
        {
            List<ObjectWeld_Save> returnList = new List<ObjectWeld_Save>();
            for (int i = 0; i < welds.Count; i++)
            {
                if (welds[i] != null && welds[i] is ObjectWeld)
                {
                    returnList.Add(((ObjectWeld)welds[i]).GetSaveClass());
                }
            }
            return returnList;
        }

        /// <summary>
        /// Anchor counterpart of GetAllObjectWelds_SaveFormatted with the same null and type
        /// filtering.
        /// </summary>
        protected List<AnchorWeld_Save> GetAllAnchorWelds_SaveFormatted()
        {
            List<AnchorWeld_Save> returnList = new List<AnchorWeld_Save>();
            for (int i = 0; i < welds.Count; i++)
            {
                if (welds[i] != null && welds[i] is AnchorWeld)
                {
                    returnList.Add(((AnchorWeld)welds[i]).GetSaveClass());
                }
            }
            return returnList;
        }

        /// <summary>
        /// Asks the master client for the full weld state; the answer comes back as RPCs targeted
        /// at this player alone.
        /// </summary>
        public void StartWeldsReplication()
        {
            photonView.RPC("ReplicateWeldsToPlayer", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
        }

        //server RPC
        [PunRPC]
        protected void ReplicateWeldsToPlayer(int playerID)
        {
            // Runs as a coroutine so the outgoing RPCs can be spread over several frames.
            StartCoroutine(ReplicateWeldsToPlayer_Process(playerID));
        }

        /// <summary>
        /// Sends in a fixed order: all object welds, then all anchor welds, then each placeable
        /// object's master transform, and only after all three SendWeldsReplicated for the player.
        /// The counter is not reset between loops, so one batch can span two kinds. Example: with
        /// weldsPerFrame 50 and 120 object welds, batches hold 50, 50, then the last 20 object
        /// welds plus the first 30 anchor welds.
        /// </summary>
        protected IEnumerator ReplicateWeldsToPlayer_Process(int playerID)
        {
            //send all client-created and game-created objects (placeable structures)
            Photon.Realtime.Player plr = PhotonNetwork.CurrentRoom.GetPlayer(playerID);
            int repsThisFrame = 0;
            // An actor number with no player in the room, such as one who left before the request
            // was handled, only logs a warning.
            if (plr != null)
            {
                //send welds
                List<ObjectWeld_Save> objectWeldSaveClasses = GetAllObjectWelds_SaveFormatted();
                for (int i = 0; i < objectWeldSaveClasses.Count; i++)
                {
                    photonView.RPC("ParseObjectWeldSave", plr, JsonUtility.ToJson(objectWeldSaveClasses[i]));

                    repsThisFrame++;
                    if (repsThisFrame >= ReplicationManager.Instance.weldsPerFrame)
                    {
                        repsThisFrame = 0;
                        // Yielding ends a batch of weldsPerFrame RPCs; the coroutine resumes at
                        // the end of a frame.
                        yield return new WaitForEndOfFrame();
                    }
                }

                List<AnchorWeld_Save> anchorWeldSaveClasses = GetAllAnchorWelds_SaveFormatted();
                for (int i = 0; i < anchorWeldSaveClasses.Count; i++)
                {
                    photonView.RPC("ParseAnchorWeldSave", plr, JsonUtility.ToJson(anchorWeldSaveClasses[i]));

                    repsThisFrame++;
                    if (repsThisFrame >= ReplicationManager.Instance.weldsPerFrame)
                    {
                        repsThisFrame = 0;
                        yield return new WaitForEndOfFrame();
                    }
                }

                //push placeable object transforms to new player
                for (int i = 0; i < ObjectManager.Instance.objects.Count; i++)
                {
                    ObjectManager.Instance.objects[i].PushMasterClientTransform_Targeted(playerID);

                    repsThisFrame++;
                    if (repsThisFrame >= ReplicationManager.Instance.weldsPerFrame)
                    {
                        repsThisFrame = 0;
                        yield return new WaitForEndOfFrame();
                    }
                }

                ReplicationManager.Instance.SendWeldsReplicated(playerID);
            }
            else
            {
                Debug.LogWarning("Player not found!");
            }
        }

        [PunRPC]
        protected void ParseObjectWeldSave(string saveString)
        {
            ObjectWeld_Save save = JsonUtility.FromJson<ObjectWeld_Save>(saveString);

            // Only null GUID strings are rejected here; a malformed one reaches new Guid below,
            // which throws a FormatException and ends the RPC.
            if (save.object1GUID == null || save.object2GUID == null)
            {
                Debug.LogWarning("Weld init: could not load object1 or object2.");
                return;
            }

            PlaceableObject obj1 = GUIDManager.Instance.GetObject<PlaceableObject>(new Guid(save.object1GUID));
            PlaceableObject obj2 = GUIDManager.Instance.GetObject<PlaceableObject>(new Guid(save.object2GUID));
            // Both placeable objects must already be registered in this client's GUIDManager,
            // otherwise the weld is skipped, so objects need to exist before their welds arrive.
            if(obj1 == null || obj2 == null)
            {
                Debug.LogWarning("ObjectWeld init: obj1 or obj2 null.");
                return;
            }
            //get welded objs
            Transform objToWeldTo1 = obj1.transform.Find(save.pathToObj1WeldObj);
            Transform objToWeldTo2 = obj2.transform.Find(save.pathToObj2WeldObj);

            // An empty saved path means the weld is on the PlaceableObject's root, so the root
            // transform is used in place of the Find result.
            if (save.pathToObj1WeldObj == string.Empty)
            {
                objToWeldTo1 = obj1.transform;
            }
            if (save.pathToObj2WeldObj == string.Empty)
            {
                objToWeldTo2 = obj2.transform;
            }

            // A non-empty path that no longer resolves, such as a sub-object removed since the
            // save, drops this weld.
            if(objToWeldTo1 == null || objToWeldTo2 == null)
            {
                Debug.LogWarning("ObjectWeld init: objToWeldTo1 or objToWeldTo2 null.");
                return;
            }

            //get rigidbodies
            Rigidbody rb1 = objToWeldTo1.GetComponent<Rigidbody>();
            Rigidbody rb2 = objToWeldTo2.GetComponent<Rigidbody>();

            //create weld and weld object if not already created from existing save data
            new ObjectWeld(obj1, obj2, save.obj1WeldPos, save.obj1WeldRot, save.weldGUID);
        }

        [PunRPC]
        protected void ParseAnchorWeldSave(string saveString)
        {
            // Anchor counterpart of ParseObjectWeldSave, with a single object lookup.
            AnchorWeld_Save save = JsonUtility.FromJson<AnchorWeld_Save>(saveString);

            if (save.object1GUID == null)
            {
                Debug.LogWarning("Weld init: could not load object1");
                return;
            }

            PlaceableObject obj1 = GUIDManager.Instance.GetObject<PlaceableObject>(new Guid(save.object1GUID));
            // An object not yet registered on this client makes the anchor weld be skipped, not
            // deferred.
            if (obj1 == null)
            {
                Debug.LogWarning("AnchorWeld init: obj1 null.");
                return;
            }

            //create weld and weld object if not already created from existing save data
            new AnchorWeld(obj1, save.obj1WeldPos, save.obj1WeldRot, save.weldGUID);
        }

        /* A saved weld always is between a modified dynamic object/group, and a static one
         * That means that the new dynamic group could consist of multiple previous dynamic groups
         * therefore we need to compare if any of the objects exist in both lists to see if there is a pre-existing group 
         * we can use
         * 
         */
        public List<PlaceableObject> CalculateWeldGroup(PlaceableObject startObj, List<PlaceableObject> exclusionList)
        {
            // Depth-first walk over ObjectWelds only, so anchor welds never join objects, and
            // pAffectedByWeldTool is not checked, unlike GatherConnectedObjects. exclusionList is
            // the shared visited set, changed in place; subgroups are appended to it again, so it
            // can hold repeats, but each object is entered once, so weldGroup has no duplicates.
            // Example: welds A-B, B-C and A-C from A give [A, B, C], since C is already excluded
            // when A reaches its A-C weld. A null startObj throws.
            List<PlaceableObject> weldGroup = new List<PlaceableObject>();
            weldGroup.Add(startObj);
            exclusionList.Add(startObj);
            for (int w = 0; w < startObj.welds.Count; w++)
            {
                if (startObj.welds[w] is ObjectWeld
                    && !exclusionList.Contains(((ObjectWeld)startObj.welds[w]).GetOtherObject(startObj))
                    )
                {
                    List<PlaceableObject> addGroup = CalculateWeldGroup(((ObjectWeld)startObj.welds[w]).GetOtherObject(startObj), exclusionList);
                    weldGroup.AddRange(addGroup);
                    exclusionList.AddRange(addGroup);
                }
            }

            return weldGroup;
        }

        /// <summary>
        /// Recomputes the welded set around startObj and makes its members share one WeldGroup: a
        /// lone object just leaves its group; otherwise a group held by any member is reused, else
        /// a new room object is spawned at the members' average position. Members in another group
        /// leave it and join the chosen one, then every member pushes its master transform and the
        /// group's mass and centre of mass are recalculated.
        /// </summary>
        public void UpdateWeldGroup(PlaceableObject startObj, bool replicate = false)
        {
            if (startObj == null)
            {
                Debug.LogWarning("UpdateWeldGroup: startObj null");
                return;
            }

            List<PlaceableObject> group = CalculateWeldGroup(startObj, new List<PlaceableObject>());

            //only 1 group member
            if(group.Count == 1)
            {
                // A lone object leaves any group it had, and no WeldGroup is created for a single
                // member.
                if(group[0].pCurrentWeldGroup != null)
                {
                    //leave current group
                    group[0].LeaveWeldGroup(false);
                }
                return;
            }

            WeldGroup groupForMembers = null;
            //check for existing weld group
            for (int i = 0; i < group.Count; i++)
            {
                // When members sit in different groups, the last group found in walk order is
                // kept, and members of the others leave them below.
                if (group[i].pCurrentWeldGroup != null)
                {
                    groupForMembers = group[i].pCurrentWeldGroup;
                }
            }

            //create new weld group if no old one was found
            if(groupForMembers == null)
            {
                //create a new WeldGroup
                groupForMembers = PhotonNetwork.InstantiateRoomObject("Welding/WeldGroup", Vector3.zero, Quaternion.identity).GetComponent<WeldGroup>();

                //set the position of the group to the average of all placeable objects (gets close)
                Vector3 pos = new Vector3();
                for (int i = 0; i < group.Count; i++)
                {
                    pos += group[i].transform.position;
                }

                // The group starts at the mean of member positions, e.g. members at (0,0,0) and
                // (4,0,2) put it at (2,0,1).
                pos /= group.Count;
                groupForMembers.transform.position = pos;
            }

            //add all members to weld group
            for(int i = 0; i < group.Count; i++)
            {
                //clean old weld group (if not the new one)
                if(group[i].pCurrentWeldGroup != groupForMembers)
                {
                    // Members already in groupForMembers are not asked to leave; the null check
                    // below then adds only members that have no group.
                    group[i].LeaveWeldGroup(false);
                }
                //add to weld group if not already in a weld group
                if(group[i].pCurrentWeldGroup == null)
                {
                    group[i].AddToWeldGroup(groupForMembers.photonView.ViewID, false, replicate);
                }
            }

            //push transform to new group members
            for(int i = 0; i < group.Count; i++)
            {
                // Runs for every member, not only newcomers, after all joins and before the
                // physics recalculation.
                group[i].PushMasterClientTransform();
            }

            //recalculate physics of new group
            groupForMembers.RecalculatePhysics();
        }
        #endregion
    }
}
