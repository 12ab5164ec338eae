/*
 * Hosts a grid of virtual objects inside a placeable computer, and handles its ports, editing
 * lock, visibility, network replication and saving. SetupFunctionality creates paired input and
 * output ports and, for non-ghost instances, fills gridOccupied with one free entry per cell.
 * Interacted opens the editor through ProgrammingManager and broadcasts SetIsBeingEdited, which
 * blocks pickup and further opening until OnComputerEditEnd clears the lock. Replication RPCs
 * refer to a virtual object by its index in virtualObjects, so that list's order is shared state
 * across clients. Save writes every virtual object into a VirtualObjects subfolder, and Load
 * rebuilds them from it.
 */
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using System.IO;
using System;

namespace Game.ObjectScripts
{
    using EntityFramework;
    using Settings;
    using GUIDSystem;
    using Interaction;
    using Programming;
    using Saving;
    using UI;
    using Utilities;
    using Player;

    public class Computer : PlaceableObject
    {
        [Header("Settings")]
        [SerializeField] protected int ioCount = 1;
        /// <summary>
        /// Number of cells along x and y. The gridOccupied setup and AreCoordinatesInBound both
        /// read this.
        /// </summary>
        [SerializeField] protected Vector2 gridDimensions;
        /// <summary>
        /// UserId of the player who is editing, or empty when the computer is free.
        /// SetIsBeingEdited sets it on every client.
        /// </summary>
        protected string editingPlayerID = string.Empty;
        /// <summary>
        /// Spacing between cells in gridOrigin's local space. The world distance also depends on
        /// gridOrigin's scale.
        /// </summary>
        public static float gridUnitSize = 0.02f;
        public Vector2 pGridDimensions { get { return this.gridDimensions; } }
        public float lastEdit_CameraX = 0.0f;
        public float lastEdit_CameraY = 0.0f;
        public float lastEdit_Zoom = 1.0f;

        [Header("References")]
        [SerializeField] protected InteractableObject intObj = null;
        public Transform cameraPoint = null;
        [SerializeField] protected GameObject grid = null;
        public Transform gridOrigin = null;
        public Transform virtualObjectContainer = null;
        public Transform functionLibraryPosition = null;
        [SerializeField] protected GameObject lid = null;
        [SerializeField] protected GameObject grid_LowDetail = null;
        [Header("Prefabs")]
        [SerializeField] protected GameObject gridBrick_Prefab = null;
        /// <summary>
        /// One entry per cell, keyed by whole-number coordinates. Ghost computers leave it empty.
        /// </summary>
        public Dictionary<Vector2, bool> gridOccupied = new Dictionary<Vector2, bool>();
        /// <summary>
        /// RPCs address virtual objects by their index in this list, so its order matters.
        /// </summary>
        public List<VirtualObject> virtualObjects = new List<VirtualObject>();
        public Collider grid_Collider;

        protected override void Awake()
        {
            base.Awake();
            //subscribe to programmingmanager computerViewToggled event
            Singleton<ProgrammingManager>.Instance.onComputerViewToggled += this.ComputerViewToggled;
            // Each handler unsubscribes itself once the object it toggles is found null.
            Singleton<ProgrammingManager>.Instance.onProgrammingToggled += this.ProgrammingModeToggled;
        }
        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();
            for(int i = 0; i < this.ioCount; i++)
            {
                // Ports are numbered from 1. For example, ioCount 2 creates Input 1, Output 1,
                // Input 2, Output 2.
                new MComputerPort_Input().SetupPort("Input " + (i + 1), "Use this port to pass links into the computer. Accepts all link types.", this);
                new MComputerPort_Output().SetupPort("Output " + (i + 1), "Use this port to pass links out of the computer. Accepts all link types.", this);
            }
            if(this.isGhost == false)
            {
                // A 3 by 2 grid adds six keys, from (0,0) to (2,1), all marked unoccupied.
                for(int x = 0; x < this.gridDimensions.x; x++)
                {
                    for(int y = 0; y < this.gridDimensions.y; y++) { this.gridOccupied.Add(new Vector2(x, y), false); }
                }
            }
        }
        protected override void Update()
        {
            base.Update();
            // This is checked every frame. The trigger is hidden while any computer is being
            // edited or a link is being drawn.
            if(Singleton<ProgrammingManager>.Instance.editingComputer || Singleton<LinkManager>.Instance.isLinking) 
            {
                this.intObj.gameObject.SetActive(false);
            }
            else { this.intObj.gameObject.SetActive(true); }
            this.UpdateVisibility();
        }

        [PunRPC] public override void DestroyObject(bool replicate = true)
        {
            List<VirtualObject> virtualObjsClone = new List<VirtualObject>();
            virtualObjsClone.AddRange(this.virtualObjects);
            // The loop works on a copy, so it is unaffected if destroying a virtual object changes
            // virtualObjects. The computer itself is destroyed afterwards.
            for(int i = 0; i < virtualObjsClone.Count; i++) { virtualObjsClone[i].DestroyVirtualObject(false); }
            base.DestroyObject(replicate);
        }

        /// <summary>
        /// Virtual objects are shown only in programming mode, and only when the computer is closer
        /// than 5 times lodBias to the camera and its camera-space z is above -5. For example, with
        /// lodBias 2 the distance limit is 10. The full grid is active only on the computer
        /// ProgrammingManager has open, and every other computer shows the low-detail grid.
        /// </summary>
        protected virtual void UpdateVisibility()
        {
            //when in programming mode, set the computer to render with the VO's attatched.
            if (Singleton<ProgrammingManager>.Instance.programmingMode == true &&
                Vector3.Distance(this.transform.position, Singleton<PlayerCamera>.Instance.transform.position) < 5.0f * QualitySettings.lodBias && 
                Singleton<PlayerCamera>.Instance.transform.InverseTransformPoint(this.transform.position).z > -5.0f)
            {
                for (int i = 0; i < this.virtualObjects.Count; i++) { this.virtualObjects[i].SetVisibility(true); }
            }
            else
            {
                for (int i = 0; i < this.virtualObjects.Count; i++) { this.virtualObjects[i].SetVisibility(false); }
            }
            //if the current computer being viewed is this object == true. else false
            if(Singleton<ProgrammingManager>.Instance.computer == this)
            {
                this.grid_LowDetail.gameObject.SetActive(false);
                this.grid.SetActive(true);
            }
            else
            {
                this.grid_LowDetail.gameObject.SetActive(true);
                this.grid.SetActive(false);
            }
        }

        //when user interacts with computer trigger to edit it
        public void Interacted()
        {
            // Another player's lock stops the computer from opening. Both empty and null count as
            // free.
            if(this.editingPlayerID != string.Empty && this.editingPlayerID != null) { return; }
            if (Singleton<ProgrammingManager>.Instance.computerJustClosed) { return; }
            Singleton<ProgrammingManager>.Instance.OpenComputer(this);
            this.SetLinksShownOverall(false);
            this.intObj.gameObject.SetActive(false);
            this.UpdateVisibility();
            // The local UserId is sent to every client, including this one, so all copies record
            // the lock.
            this.pView.RPC("SetIsBeingEdited", RpcTarget.All, PhotonNetwork.LocalPlayer.UserId);
        }
        //called when close button in gui is clicked.
        public void CloseButtonInteracted()
        {
            if(Singleton<ProgrammingManager>.Instance.computer == this) { Singleton<ProgrammingManager>.Instance.CloseComputer(); }
        }
        //when the computer programming GUI is closed.
        public void OnComputerEditEnd()
        {
            this.SetLinksShownOverall(true);
            this.intObj.gameObject.SetActive(true);
            // A link still being drawn when the editor closes is cancelled.
            if(Singleton<LinkManager>.Instance.isLinking) { Singleton<LinkManager>.Instance.CancelLinking(false); }
            // Broadcasting an empty ID releases the lock everywhere.
            this.pView.RPC("SetIsBeingEdited", RpcTarget.All, string.Empty);
        }
        /// <summary>
        /// Sets the shown state of every link connected to any input or output port. Links are
        /// hidden while editing and shown again on close.
        /// </summary>
        protected void SetLinksShownOverall(bool overall)
        {
            for(int i = 0; i < this.computerport_inputs.Count; i++) 
            { for (int ii = 0; ii < this.computerport_inputs[i].inputPoint.connectedLinks.Count; ii++) 
            { this.computerport_inputs[i].inputPoint.connectedLinks[ii].SetLinkShownOverall(overall); } }
            for (int i = 0; i < this.computerport_outputs.Count; i++)
            { for (int ii = 0; ii < this.computerport_outputs[i].outputPoint.connectedLinks.Count; ii++)
                { this.computerport_outputs[i].outputPoint.connectedLinks[ii].SetLinkShownOverall(overall); } }
        }

        //enables or disables intobj to not interfere with computer lid being opened / closed
        public void ComputerViewToggled(bool active) 
        {
            if(this.intObj == null) 
            { Singleton<ProgrammingManager>.Instance.onComputerViewToggled -= this.ComputerViewToggled; return; }
            // Interaction is off while the computer view is active, and back on when it closes.
            this.intObj.gameObject.SetActive(!active); 
        }
        //called after user starts editing computer to display display that its in use. RPC so everyone knows they are editing
        [PunRPC] protected void SetIsBeingEdited(string _editingPlayerID)
        {
            this.editingPlayerID = _editingPlayerID;
            // A null or empty ID makes the computer free to pick up again and restores the normal
            // action title.
            if (this.editingPlayerID == string.Empty || this.editingPlayerID == null)
            {
                this.canBePickedUp = true;
                this.intObj.SetActionTitle("view computer");
                this.intObj.overrideFullText = false;
            }
            else
            {
                this.canBePickedUp = false;
                this.noPickUpReason = "Computer is in use by another player";
                this.intObj.SetActionTitle("Computer is in use by another player");
                this.intObj.overrideFullText = true;
            }
        }
        //Get a grid position that is in -x to x, -y to y space.
        public Vector3 GetGridPosition(Vector2 coordinates)
        {
            // For example, coordinates (10, 5) become local (0.2, 0.1, 0), which TransformPoint
            // then moves into world space using gridOrigin's position, rotation and scale.
            Vector3 localPos = new Vector3(coordinates.x * Computer.gridUnitSize, 
                coordinates.y * Computer.gridUnitSize, 0.0f);
            return this.gridOrigin.TransformPoint(localPos);
        }
        //return virtual grids orientation
        public Quaternion GetGridRotation() { return this.gridOrigin.rotation; }
        //used for links
        public Vector3 GetLinkPoint(Vector2 coordinates) { return this.GetGridPosition(coordinates) - this.gridOrigin.forward * 0.015f; }

        /// <summary>
        /// Looks up the virtual object by index, then the variable by index within it.
        /// </summary>
        public override MVariableBase FindVariable(int varOwnerIndex, int varIndex) 
        { return this.virtualObjects[varOwnerIndex].variables[varIndex]; }

        protected void ProgrammingModeToggled(bool enabled)
        {
            // If the lid is missing, the handler detaches itself. Otherwise the lid is hidden
            // while programming mode is on.
            if(this.lid == null) { Singleton<ProgrammingManager>.Instance.onProgrammingToggled -= this.ProgrammingModeToggled; return; }
            this.lid.gameObject.SetActive(!enabled);
        }

        public bool AreCoordinatesInBound(Vector2 coordinates)
        {
            // Lower bounds are inclusive and upper bounds exclusive. On a 4 by 4 grid, x = 3.5
            // passes but x = 4 fails.
            return coordinates.x >= 0.0f && coordinates.x < this.gridDimensions.x &&
                coordinates.y >= 0.0f && coordinates.y < this.gridDimensions.y;
        }

        [PunRPC] public override void PushObjectDataToPlayer(int playerID)
        {
            base.PushObjectDataToPlayer(playerID);
            // For one player, recreates each virtual object in list order through
            // ProgrammingManager's CreateVirtualObject RPC, passing its type name, grid position
            // and GUID. It then pushes that object's entity GUIDs and variable values.
            for (int i = 0; i < this.virtualObjects.Count; i++)
            { Singleton<ProgrammingManager>.Instance.pView.RPC("CreateVirtualObject", PhotonNetwork.CurrentRoom.GetPlayer(playerID), this.GUID.ToString(),
                    this.virtualObjects[i].GetType().Name, this.virtualObjects[i].gridPosition, this.virtualObjects[i].GUID.ToString());
                this.virtualObjects[i].PushEntityGUIDs(playerID);
                this.virtualObjects[i].PushVariableValues(playerID);
            }
        }

        //called after a virtual object function executes inside the computer to ensure other machines dont need to load entire computer to function.
        public void ReplicateVirtualFunctionExecute(MFunction func) 
        { this.pView.RPC("ReceiveVirtualFunctionExecute", RpcTarget.All, this.virtualObjects.IndexOf(func.ownerVirtualObject), func.GetFunctionIndex()); }
        /// <summary>
        /// Both indices are range-checked first. An unknown function logs a warning instead of
        /// throwing.
        /// </summary>
        [PunRPC] public void ReceiveVirtualFunctionExecute(int voIndex, int functionIndex) 
        { MFunction func = null;
            if (IsIndexInRange(this.virtualObjects, voIndex) && IsIndexInRange(this.virtualObjects[voIndex].functions, functionIndex))
            { func = this.virtualObjects[voIndex].functions[functionIndex]; }
            if (func != null) { func.Execute_Internal(); } 
            else { Debug.LogWarning("ReplicateFunctionExecute: could not find function"); } }

        //same thing, but for virtual objects firing events.
        public void ReplicateVirtualEventInvoke(MEvent func)
        { this.pView.RPC("ReceiveVirtualEventInvoke", RpcTarget.All, this.virtualObjects.IndexOf(func.ownerVirtualObject), func.GetEventIndex()); }
        /// <summary>
        /// Follows the same lookup as ReceiveVirtualFunctionExecute, but for events.
        /// </summary>
        [PunRPC] public void ReceiveVirtualEventInvoke(int voIndex, int eventIndex)
        { MEvent func = null;
            if (IsIndexInRange(this.virtualObjects, voIndex) && IsIndexInRange(this.virtualObjects[voIndex].events, eventIndex))
            { func = this.virtualObjects[voIndex].events[eventIndex]; }
            if (func != null) { func.InvokeEvent_Internal(); } 
            else { Debug.LogWarning("ReceiveEventInvoke: could not find event!"); } }

        /// <summary>
        /// Returns false for a null list or any index outside 0 to Count - 1. For example, index 3
        /// in a list of 3 is out of range.
        /// </summary>
        private static bool IsIndexInRange<T>(IList<T> list, int index)
        { return list != null && index >= 0 && index < list.Count; }

        //used for replicating virtual object destruction. RPC via photonnetworking
        public void ReplicateVirtualObjectDestroy(VirtualObject obj) 
        { this.pView.RPC("ReceiveVirtualObjectDestroy", RpcTarget.All, this.virtualObjects.IndexOf(obj)); }
        /// <summary>
        /// Runs on every client. An out-of-range index is ignored without a warning.
        /// </summary>
        [PunRPC] protected void ReceiveVirtualObjectDestroy(int voIndex) 
        { if (!IsIndexInRange(this.virtualObjects, voIndex)) { return; }
            this.virtualObjects[voIndex].DestroyVirtualObject(false); }

        //used for replicating virtual object positions. Runs on master client.
        public void ReplicateVirtualObjectPosition(VirtualObject obj) 
        { this.pView.RPC("ReceiveVirtualObjectPosition", RpcTarget.MasterClient, this.virtualObjects.IndexOf(obj), obj.gridPosition); }
        /// <summary>
        /// Position and GUID updates are sent only to the master client. An index not found on the
        /// sender arrives as -1 and is ignored here.
        /// </summary>
        [PunRPC] protected void ReceiveVirtualObjectPosition(int voIndex, Vector2 pos) 
        { if (!IsIndexInRange(this.virtualObjects, voIndex)) { return; }
            this.virtualObjects[voIndex].SetCoordinates(pos); }
        public void ReplicateVirtualObjectGUID(VirtualObject obj) 
        { this.pView.RPC("ReceiveVirtualObjectGUID", RpcTarget.MasterClient, this.virtualObjects.IndexOf(obj), obj.GUID.ToString()); }
        [PunRPC] protected void ReceiveVirtualObjectGUID(int voIndex, string guid) 
        { if (!IsIndexInRange(this.virtualObjects, voIndex)) { return; }
            this.virtualObjects[voIndex].SetGuid(new Guid(guid)); }

        /// <summary>
        /// entityType picks the list: 0 for functions, 1 for events, 2 for variables. Any other
        /// value or a bad index does nothing, and a malformed guid string makes new Guid throw
        /// FormatException.
        /// </summary>
        [PunRPC] public void ReplicateVirtualEntityGUID(int virtualObjectIndex, int entityType, int entityIndex, string guid)
        {
            if (!IsIndexInRange(this.virtualObjects, virtualObjectIndex)) { return; }
            if (entityType == 0 && IsIndexInRange(this.virtualObjects[virtualObjectIndex].functions, entityIndex)) { this.virtualObjects[virtualObjectIndex].functions[entityIndex].SetGuid(new Guid(guid)); }
            else if (entityType == 1 && IsIndexInRange(this.virtualObjects[virtualObjectIndex].events, entityIndex)) { this.virtualObjects[virtualObjectIndex].events[entityIndex].SetGuid(new Guid(guid)); }
            else if (entityType == 2 && IsIndexInRange(this.virtualObjects[virtualObjectIndex].variables, entityIndex)) { this.virtualObjects[virtualObjectIndex].variables[entityIndex].SetGuid(new Guid(guid)); }
        }

        public override void Save(string parentPath)
        {
            // The folder name is the entity name plus the first six characters of the GUID string,
            // passed through SaveManager's filesafe naming.
            string objectFolderName = Singleton<SaveManager>.Instance.GenerateFilesafeName_IgnoreDupes(this.entityName + " " +
                this.GUID.ToString().Substring(0, 6));
            string path = Path.Combine(parentPath, objectFolderName);
            base.Save(parentPath);
            // The VirtualObjects folder goes inside that object folder. CreateDirectory also
            // creates missing parent folders and does nothing if the folder already exists.
            string moduleContainerPath = Path.Combine(path, "VirtualObjects");
            Directory.CreateDirectory(moduleContainerPath);
            // The folder is added to SaveManager.validPaths.
            Singleton<SaveManager>.Instance.validPaths.Add(moduleContainerPath);
            //on the main thread, we need to generate save files for each virtual object.
            for (int i = 0; i < this.virtualObjects.Count; i++)
            { this.virtualObjects[i].GenerateSaveFiles(); }
            // Writing happens only after every virtual object's save string has been generated in
            // the previous loop.
            for (int i = 0; i < this.virtualObjects.Count; i++) { this.virtualObjects[i].Save(moduleContainerPath); }
        }
        public override void Load(string loadedString, string pathToObjectFolder)
        {
            base.Load(loadedString, pathToObjectFolder);
            // Ghosts skip virtual objects entirely, matching their empty grid.
            if(this.isGhost) { return; }
            string moduleContainerPath = Path.Combine(pathToObjectFolder, "VirtualObjects");
            if (Directory.Exists(moduleContainerPath))
            {
                // Each subfolder holds one virtual object, read from its virtualobjectinfo file
                // with SaveManager's extension. If that file is missing, File.ReadAllText throws.
                string[] virtualObjectPaths = Directory.GetDirectories(moduleContainerPath);
                for (int i = 0; i < virtualObjectPaths.Length; i++)
                {
                    string loadedObjString = File.ReadAllText(Path.Combine(virtualObjectPaths[i], "virtualobjectinfo" + Singleton<SaveManager>.Instance.pSaveFileExtension));

                    VirtualObject_Save Save = JsonUtility.FromJson<VirtualObject_Save>(loadedObjString);

                    if (Save != null)
                    {
                        // The virtual object type is found by its saved name. Unknown names are
                        // skipped.
                        VirtualObject voObject = Singleton<FunctionLibrary>.Instance.GetVirtualObjectByName(Save.virtualObjectName);
                        if (voObject != null)
                        {
                            Guid guidToUse = new Guid(Save.virtualObjectGUID);
                            // When loaded as a new creation, a fresh GUID replaces the saved one.
                            // A networked redirect from the old GUID to the new one is registered.
                            if (this.loadedAsCreation)
                            {
                                guidToUse = Singleton<GUIDManager>.Instance.GenerateUniqueGUID();
                                Singleton<GUIDManager>.Instance.AddNetworkedRedirect(new Guid(Save.virtualObjectGUID), guidToUse);
                            }
                            // The created virtual object then loads its own state from the same
                            // JSON and its folder.
                            Singleton<ProgrammingManager>.Instance.CreateVirtualObject(this, voObject, Save.gridCoordinates, 
                                guidToUse, false).Load(loadedObjString, virtualObjectPaths[i]);
                        }
                    }
                }
            }
        }
    }
}
