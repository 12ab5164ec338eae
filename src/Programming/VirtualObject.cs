/*
 * A block placed on a computer's programming grid that bundles a fixed set of variables, functions
 * and events, each given a row by entityOrder. SetupVirtualObject wires it up in order: join the
 * owner computer's list, set functionality, claim grid cells, take a GUID, then build the model.
 * The model's segment count and row lookups both come from entityOrder. On the master client,
 * Start pushes the object and entity GUIDs to other players. Save writes a folder tree with an
 * info file and Variables, Functions and Events subfolders, and Load reads those subfolders back
 * into the existing entities.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using System.IO;
using Game.ObjectScripts;
using Game.Utilities;
using Game.GUIDSystem;
using Game.Saving;
using Game.Interaction;

namespace Game.Programming
{
    public class VirtualObject : MonoBehaviour, GUIDRegisterable
    {
        public string objectName = "Virtual Object";
        public Sprite objectIcon;
        public string objectDesc;
        public string objectCategory;
        public List<MVariableBase> variables = new List<MVariableBase>();
        public List<MFunction> functions = new List<MFunction>();
        public List<MEvent> events = new List<MEvent>();
        /// <summary>
        /// Maps each variable, function or event object to its segment row. Every entity needs a
        /// key here, because model generation and segment lookups index this dictionary directly.
        /// </summary>
        public Dictionary<System.Object, int> entityOrder = new Dictionary<System.Object, int>();
        [HideInInspector]
        public Vector2 gridPosition = Vector2.zero;
        /// <summary>
        /// Cells claimed in ownerComputer.gridOccupied, kept so they can be released on a move or
        /// destroy.
        /// </summary>
        protected List<Vector2> occupiedSpaces = new List<Vector2>();
        [HideInInspector]
        public GameObject virtualObjectModel;

        /// <summary>
        /// Filled by GenerateSaveFiles and compared with originalSaveString in Save to decide
        /// whether to rewrite the info file.
        /// </summary>
        protected string saveString = string.Empty;
        protected string originalSaveString = string.Empty;

        public Guid GUID { get; protected set; }
        
        public Computer ownerComputer { get; protected set; }

        protected virtual void Awake()
        {
            // Only logs a warning. Fewer keys than entities means some entity has no row, which
            // throws later when its segment is looked up.
            if (entityOrder.Count < variables.Count + functions.Count + events.Count)
            {
                Debug.LogWarning("VirtualObject entityOrder doesn't have as many entries as it should! Functions, events and variables may be positioned incorrectly.");
            }
        }

        protected virtual void Start()
        {
            // Only the master client announces GUIDs. ownerComputer must already be set here, so
            // SetupVirtualObject has to run before Start.
            if (PhotonNetwork.IsMasterClient)
            {
                ownerComputer.ReplicateVirtualObjectGUID(this);
                PushEntityGUIDs();
            }
        }

        public void PushEntityGUIDs(int targetIndex = -1)
        {
            // A target of -1 broadcasts to every other client. Any other value is treated as an
            // actor number, and the RPCs go to that single player.
            if(targetIndex != -1)
            {
                var targetPlayer = PhotonNetwork.CurrentRoom.GetPlayer(targetIndex);

                for (int i = 0; i < variables.Count; i++)
                {
                    // Each entity is identified by this object's position in
                    // ownerComputer.virtualObjects, its entity kind and its index in its own list,
                    // not by name.
                    ownerComputer.pView.RPC("ReplicateVirtualEntityGUID", targetPlayer, ownerComputer.virtualObjects.IndexOf(this), (int)EntityType.Variable, i, variables[i].GUID.ToString());
                }
                for (int i = 0; i < functions.Count; i++)
                {
                    ownerComputer.pView.RPC("ReplicateVirtualEntityGUID", targetPlayer, ownerComputer.virtualObjects.IndexOf(this), (int)EntityType.Function, i, functions[i].GUID.ToString());
                }
                for (int i = 0; i < events.Count; i++)
                {
                    ownerComputer.pView.RPC("ReplicateVirtualEntityGUID", targetPlayer, ownerComputer.virtualObjects.IndexOf(this), (int)EntityType.Event, i, events[i].GUID.ToString());
                }
            }
            else
            {
                for (int i = 0; i < variables.Count; i++)
                {
                    ownerComputer.pView.RPC("ReplicateVirtualEntityGUID", RpcTarget.Others, ownerComputer.virtualObjects.IndexOf(this), (int)EntityType.Variable, i, variables[i].GUID.ToString());
                }
                for (int i = 0; i < functions.Count; i++)
                {
                    ownerComputer.pView.RPC("ReplicateVirtualEntityGUID", RpcTarget.Others, ownerComputer.virtualObjects.IndexOf(this), (int)EntityType.Function, i, functions[i].GUID.ToString());
                }
                for (int i = 0; i < events.Count; i++)
                {
                    ownerComputer.pView.RPC("ReplicateVirtualEntityGUID", RpcTarget.Others, ownerComputer.virtualObjects.IndexOf(this), (int)EntityType.Event, i, events[i].GUID.ToString());
                }
            }
        }

        public void PushVariableValues(int targetPlr)
        {
            var targetPlayer = PhotonNetwork.CurrentRoom.GetPlayer(targetPlr);

            // Sends each variable's value and its link-priority flag to the given player,
            // addressed by actor number.
            for (int i = 0; i < variables.Count; i++)
            {
                variables[i].Replicate(targetPlr);
                variables[i].ReplicateLinkPriority(targetPlr);
            }
        }

        public virtual void SetupVirtualObject(Computer _ownerComputer, Vector2 _gridPosition, Guid guid)
        {
            // The steps run in this order because SetCoordinates needs ownerComputer for the grid
            // map, and SetupVisuals reads both the grid position and entityOrder.
            ownerComputer = _ownerComputer;
            ownerComputer.virtualObjects.Add(this);

            SetupFunctionality(true);
            SetCoordinates(_gridPosition);
            SetGuid(guid);
            SetupVisuals();
        }

        public virtual void SetGuid(Guid guid)
        {
            GUIDManager guidManager = Singleton<GUIDManager>.Instance;

            // An object that already holds a GUID is deregistered under it before it registers
            // with the new one.
            if (GUID != Guid.Empty)
            {
                guidManager.DeregisterObject(this);
            }

            GUID = guid;
            guidManager.RegisterObject(this);
        }

        /// <summary>
        /// Does nothing here. SetupVirtualObject calls it with true right after joining the
        /// computer.
        /// </summary>
        public virtual void SetupFunctionality(bool functional)
        {

        }

        protected virtual void SetupVisuals()
        {
            // The model is placed at this object's origin and turned 90 degrees about Y.
            // UpdatePosition then moves the object itself to its grid cell.
            virtualObjectModel = GenerateModel(transform, true);
            virtualObjectModel.transform.localPosition = Vector2.zero;
            virtualObjectModel.transform.localEulerAngles = new Vector3(0, 90, 0);
            UpdatePosition();
        }
        
        public virtual GameObject GenerateModel(Transform parent, bool isFunctional)
        {
            // Also overwrites the virtualObjectModel field, whatever parent is passed.
            virtualObjectModel = Instantiate(Singleton<ProgrammingVisuals>.Instance.virtualObject_Head_Prefab, parent);
            virtualObjectModel.transform.Find("Container/virtualobject_head/FunctionName").GetComponent<TMPro.TextMeshPro>().text = objectName;
            virtualObjectModel.transform.Find("Container/virtualobject_head/FunctionIcon").GetComponent<SpriteRenderer>().sprite = objectIcon;
            // The scale is inversely proportional to the icon's pixel width, so icons show at one
            // size: a 512-pixel icon gets 0.0025 and a 256-pixel icon gets 0.005.
            virtualObjectModel.transform.Find("Container/virtualobject_head/FunctionIcon").localScale = new Vector3(0.0025f / (objectIcon.rect.width / 512), 0.0025f / (objectIcon.rect.width / 512), 0);
            virtualObjectModel.transform.Find("Container/virtualobject_head").GetComponent<MeshRenderer>().material.color = Singleton<FunctionLibrary>.Instance.GetCategoryColor(objectCategory);

            List<GameObject> segmentList = new List<GameObject>();
            // Creates one segment per entityOrder entry, each one grid unit below the last, so
            // entityOrder values double as child indices under Segments.
            for (int i = 0; i < entityOrder.Count; i++)
            {
                Transform newVirtualObjectSegmentTransform = Instantiate(Singleton<ProgrammingVisuals>.Instance.virtualObject_Segment_Prefab, virtualObjectModel.transform.Find("Container/Segments")).transform;
                newVirtualObjectSegmentTransform.localPosition = new Vector3(0, -Computer.gridUnitSize * i, 0);
                segmentList.Add(newVirtualObjectSegmentTransform.gameObject);
            }

            for (int i = 0; i < functions.Count; i++) //Create function visuals
            {
                functions[i].GenerateVirtualObjectModel(GetCorrespondingSegment(functions[i], virtualObjectModel.transform), isFunctional);
            }
            for (int i = 0; i < events.Count; i++) //Create event visuals
            {
                events[i].GenerateVirtualObjectModel(GetCorrespondingSegment(events[i], virtualObjectModel.transform), isFunctional);
            }
            for (int i = 0; i < variables.Count; i++) //Create variable visuals
            {
                variables[i].GenerateVirtualObjectModel(GetCorrespondingSegment(variables[i], virtualObjectModel.transform), isFunctional);
            }

            // The functional copy has its InteractableObject removed, while non-functional copies
            // keep it.
            if (isFunctional)
            {
                Destroy(virtualObjectModel.GetComponent<InteractableObject>());
            }
            return virtualObjectModel;
        }

        public virtual void DestroyVirtualObject(bool network)
        {
            // The network path only asks the computer to replicate the destroy. All local teardown
            // happens in the other branch.
            if (network)
            {
                ownerComputer.ReplicateVirtualObjectDestroy(this);
            }
            else
            {
                // Local teardown frees the grid cells and destroys each entity. It then removes
                // this object from the computer's list and destroys its GameObject.
                ClearOccupiedGrids();
                for (int i = 0; i < variables.Count; i++)
                {
                    variables[i].DestroyVariable();
                }
                for (int i = 0; i < functions.Count; i++)
                {
                    functions[i].DestroyFunction();
                }
                for (int i = 0; i < events.Count; i++)
                {
                    events[i].DestroyEvent();
                }

                ownerComputer.virtualObjects.Remove(this);
                Destroy(gameObject);
            }
        }

        public void SetVisibility(bool visible)
        {
            // Toggles only the Container child, so the model root stays active.
            virtualObjectModel.transform.Find("Container").gameObject.SetActive(visible);
        }

        public virtual void SetCoordinates(Vector2 coordinates)
        {
            // Old cells are released first, so a move never leaves cells marked as occupied
            // behind.
            ClearOccupiedGrids();

            gridPosition = coordinates;

            // The footprint is 6 cells wide and one row taller than the number of entityOrder
            // entries, running down from gridPosition. At (2, 5) with 3 entries, it claims x from
            // 2 to 7 and y from 5 down to 2, which is 24 cells.
            for (int x = 0; x < 6; x++)
            {
                for (int y = 0; y < entityOrder.Count + 1; y++)
                {
                    Vector2 posToRegister = new Vector2(gridPosition.x + x, gridPosition.y - y);
                    occupiedSpaces.Add(posToRegister);
                    ownerComputer.gridOccupied[posToRegister] = true;
                }
            }

            UpdatePosition();
        }

        public void ClearOccupiedGrids()
        {
            for(int i = 0; i < occupiedSpaces.Count; i++)
            {
                ownerComputer.gridOccupied[occupiedSpaces[i]] = false;
            }
            occupiedSpaces.Clear();
        }

        public virtual void UpdatePosition()
        {
            transform.position = ownerComputer.GetGridPosition(gridPosition);
            // The world position comes from the computer's grid, then local z is set to zero so
            // the object lies on the grid's plane.
            transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, 0);
        }

        public Transform GetCorrespondingSegment(MFunction func, Transform _virtualObjectModel)
        {
            // Throws if func has no entityOrder key, or if its row is past the last segment child.
            return _virtualObjectModel.transform.Find("Container/Segments").GetChild(entityOrder[func]);
        }

        public Transform GetCorrespondingSegment(MEvent _event, Transform _virtualObjectModel)
        {
            return _virtualObjectModel.transform.Find("Container/Segments").GetChild(entityOrder[_event]);
        }

        public Transform GetCorrespondingSegment(MVariableBase var, Transform _virtualObjectModel)
        {
            return _virtualObjectModel.transform.Find("Container/Segments").GetChild(entityOrder[var]);
        }

        public virtual void GenerateSaveFiles()
        {
            // This record holds only the type name, GUID and grid position. Entity state is saved
            // separately by Save.
            VirtualObject_Save save = new VirtualObject_Save(GetType().Name, GUID.ToString(), gridPosition);
            saveString = JsonUtility.ToJson(save, true);
        }

        public virtual void Save(string parentPath)
        {
            // The folder is named from the first six characters of the GUID string.
            string path = Path.Combine(parentPath, "VirtualObject_" + GUID.ToString().Substring(0, 6));
            Directory.CreateDirectory(path);

            // Every folder and file path is added to validPaths, including an info file that is
            // skipped as unchanged.
            Singleton<SaveManager>.Instance.validPaths.Add(path);

            string fullPath = Path.Combine(path, "virtualobjectinfo" + Singleton<SaveManager>.Instance.pSaveFileExtension);
            Singleton<SaveManager>.Instance.validPaths.Add(fullPath);

            // The info file is rewritten only when the serialised state differs from
            // originalSaveString or the file does not exist yet. GenerateSaveFiles must run first
            // to fill saveString.
            if (saveString != originalSaveString || !File.Exists(fullPath))
            {
                Singleton<SaveManager>.Instance.WriteFile(fullPath, saveString);
            }

            string varPath = Path.Combine(path, "Variables");
            Singleton<SaveManager>.Instance.CreateDirectory(varPath);
            Singleton<SaveManager>.Instance.validPaths.Add(varPath);
            for (int i = 0; i < variables.Count; i++)
            {
                variables[i].Save(varPath);
            }

            string funcPath = Path.Combine(path, "Functions");
            Singleton<SaveManager>.Instance.CreateDirectory(funcPath);
            Singleton<SaveManager>.Instance.validPaths.Add(funcPath);
            for (int i = 0; i < functions.Count; i++)
            {
                functions[i].Save(funcPath);
            }

            string eventPath = Path.Combine(path, "Events");
            Singleton<SaveManager>.Instance.CreateDirectory(eventPath);
            Singleton<SaveManager>.Instance.validPaths.Add(eventPath);
            for (int i = 0; i < events.Count; i++)
            {
                events[i].Save(eventPath);
            }
        }

        public virtual void Load(string loadedString, string folderPath)
        {
            // Functions and events are matched by saved name, and variables by saved index. Only
            // entities that already exist on this object receive data.
            LoadObjectFunctions(folderPath);
            LoadObjectEvents(folderPath);
            LoadObjectVariables(folderPath);
        }

        protected MFunction GetFunctionByName(string funcName)
        {
            // Linear search that returns the first function whose name matches, or null.
            for(int i = 0; i < functions.Count; i++)
            {
                if(functions[i].pFunctionName == funcName)
                {
                    return functions[i];
                }
            }
            return null;
        }

        protected MEvent GetEventByName(string eventName)
        {
            for (int i = 0; i < events.Count; i++)
            {
                if (events[i].pEventName == eventName)
                {
                    return events[i];
                }
            }
            return null;
        }

        public MVariableBase GetVariableByIndex(int index)
        {
            // Returns null for an index past the end of the list.
            if(variables.Count > index)
            {
                return variables[index];
            }
            return null;
        }

        protected void LoadObjectFunctions(string pathToSaveFolder)
        {
            string funcPath = Path.Combine(pathToSaveFolder, "Functions");
            if (!Directory.Exists(funcPath)) { return; }

            foreach (var folder in Directory.GetDirectories(funcPath))
            {
                // Each subfolder must contain its info file, because File.ReadAllText throws when
                // the file is missing.
                string funcInfo = File.ReadAllText(Path.Combine(folder, "functioninfo" + Singleton<SaveManager>.Instance.pSaveFileExtension));
                MFunction_Save func = JsonUtility.FromJson<MFunction_Save>(funcInfo);

                if (func != null)
                {
                    MFunction realFunction = GetFunctionByName(func.functionName);

                    // A saved function with no match is skipped with a warning, and the load
                    // continues.
                    if (realFunction == null) { Debug.LogWarning("LoadObjectFunctions: could not find function of name '" + func.functionName + "'"); continue; }

                    realFunction.Load(func, funcInfo);
                }
            }
        }

        protected void LoadObjectEvents(string pathToSaveFolder)
        {
            string eventPath = Path.Combine(pathToSaveFolder, "Events");
            if (!Directory.Exists(eventPath)) { return; }

            foreach (var folder in Directory.GetDirectories(eventPath))
            {
                string eventInfo = File.ReadAllText(Path.Combine(folder, "eventinfo" + Singleton<SaveManager>.Instance.pSaveFileExtension));
                MEvent_Save _event = JsonUtility.FromJson<MEvent_Save>(eventInfo);

                if (_event != null)
                {
                    MEvent realEvent = GetEventByName(_event.eventName);

                    // Same skip-and-warn rule as for functions.
                    if (realEvent == null) { Debug.LogWarning("LoadObjectEvents: could not find event of name '" + _event.eventName + "'"); continue; }

                    realEvent.Load(_event, eventInfo);
                }
            }
        }

        protected void LoadObjectVariables(string pathToSaveFolder)
        {
            string varPath = Path.Combine(pathToSaveFolder, "Variables");
            if (!Directory.Exists(varPath)) { return; }

            var folders = Directory.GetDirectories(varPath);
            for (int i = 0; i < folders.Length; i++)
            {
                string varInfo = File.ReadAllText(Path.Combine(folders[i], "variableinfo" + Singleton<SaveManager>.Instance.pSaveFileExtension));
                // Parsed as the base record only to read variableIndex. The full JSON and the
                // folder are passed on so the variable can reparse its own subtype, as
                // MVariable_Text.Load does.
                MVariable_Base_Save _var = JsonUtility.FromJson<MVariable_Base_Save>(varInfo);

                if (_var != null)
                {
                    MVariableBase realVar = GetVariableByIndex(_var.variableIndex);

                    // A saved index beyond the variables list skips that folder.
                    if (realVar == null) { Debug.LogWarning("LoadObjectVariables: could not find variable of name '" + _var.variableName + "'"); continue; }

                    realVar.Load(_var, varInfo, folders[i]);
                }
            }
        }
    }
}
