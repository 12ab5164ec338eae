/*
 * Defines the abstract base for programmable functions owned either by a placed object or by a
 * virtual object inside a computer, plus a helper that resolves link anchor positions. Setup
 * registers a GUID, records the name and owner, and for placed owners wires the model's input port
 * so incoming signals call Execute and hovers and clicks reach LinkManager. Execute forwards the
 * request to the owner's replication method. Execute_Internal flashes the port and sets
 * isExecuting, and FunctionDone clears it. Save writes each function's JSON into its own folder
 * and skips unchanged content, while Load restores or remaps the GUID and queues functions saved
 * mid-run for resuming.
 */
using System;
using System.Collections;
using System.Timers;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using Photon.Pun;
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.Utilities;
using Game.Interaction;
using Game.Saving;
using Game.ObjectScripts;
namespace Game.Programming
{
    /// <summary>
    /// Not a MonoBehaviour, so its coroutines are started on the ProgrammingVisuals singleton.
    /// </summary>
    public abstract class MFunction : IHasInput, GUIDRegisterable
    {
        #region Core

        /// <summary>
        /// Set only through SetGuid so GUIDManager's registration follows every change.
        /// </summary>
        public Guid GUID { get; protected set; }
        protected string functionName = string.Empty;
        public string pFunctionName { get { return functionName; } }
        protected string functionDesc = string.Empty;
        public string pFunctionDesc { get { return functionDesc; } }

        public PlaceableObject ownerObject { get; protected set; }
        public VirtualObject ownerVirtualObject { get; protected set; }
        public bool isExecuting { get; protected set; }

        /// <summary>
        /// ownerObject.AddFunction runs before SetupVisuals_Real because the visuals pick their
        /// block by GetFunctionIndex, which reads ownerObject.functions. Without that entry the
        /// index is -1 and the functionBlocks lookup fails.
        /// </summary>
        public virtual void SetupFunction(string _functionName, string _functionDesc, PlaceableObject _ownerObject)
        {
            SetGuid(Singleton<GUIDManager>.Instance.GenerateUniqueGUID());
            functionName = _functionName;
            functionDesc = _functionDesc;
            isExecuting = false;
            ownerObject = _ownerObject;
            ownerObject.AddFunction(this);
            SetupVisuals_Real();
            // Only real, enabled, non-ghost owners subscribe to the programming and computer-view
            // toggles, so ghost previews never show enlarged models.
            if (ownerObject != null && ownerObject.enabled && ownerObject.isGhost == false && ownerObject.isActiveAndEnabled)
            {
                Singleton<ProgrammingManager>.Instance.onProgrammingToggled += SetEnlargedModelVisible;
                Singleton<ProgrammingManager>.Instance.onComputerViewToggled += ComputerEditToggled;
            }
        }
        /// <summary>
        /// No visuals are built here; a virtual function gets its model later from
        /// GenerateVirtualObjectModel.
        /// </summary>
        public virtual void SetupFunction(string _functionName, string _functionDesc, VirtualObject _ownerObject)
        {
            SetGuid(Singleton<GUIDManager>.Instance.GenerateUniqueGUID());
            functionName = _functionName;
            functionDesc = _functionDesc;
            isExecuting = false;
            ownerVirtualObject = _ownerObject;
            ownerVirtualObject.functions.Add(this);
        }

        /// <summary>
        /// The first call sees Guid.Empty and only registers. Later calls deregister under the old
        /// id first, so the manager does not keep a stale entry.
        /// </summary>
        public virtual void SetGuid(Guid guid)
        {
            if (GUID != Guid.Empty)
            {
                Singleton<GUIDManager>.Instance.DeregisterObject(this);
            }

            GUID = guid;

            Singleton<GUIDManager>.Instance.RegisterObject(this);
        }

        /// <summary>
        /// When no model exists, the handler removes itself from the event, so later toggles stop
        /// reaching it.
        /// </summary>
        protected virtual void SetEnlargedModelVisible(bool visible)
        {
            if (functionModel == null)
            {
                Singleton<ProgrammingManager>.Instance.onProgrammingToggled -= SetEnlargedModelVisible;
                return;
            }

            enlargedModel.gameObject.SetActive(visible);
        }
        /// <summary>
        /// Entering the computer edit view hides the enlarged model and leaving it shows the model
        /// again.
        /// </summary>
        protected virtual void ComputerEditToggled(bool isEditingComputer)
        {
            if (functionModel == null)
            {
                Singleton<ProgrammingManager>.Instance.onComputerViewToggled -= ComputerEditToggled;
                return;
            }

            SetEnlargedModelVisible(!isEditingComputer);
        }

        #endregion

        #region Execute
        public void Execute()
        {
            Execute(false);
        }

        /// <summary>
        /// Non-master clients ignore plain Execute calls; only manualExecution lets them through.
        /// Each owner reference that is set gets its own replication call.
        /// </summary>
        public void Execute(bool manualExecution)
        {
            if (PhotonNetwork.IsMasterClient || manualExecution)
            {
                if (ownerObject != null) ownerObject.ReplicateFunctionExecute(this);
                if (ownerVirtualObject != null) ownerVirtualObject.ownerComputer.ReplicateVirtualFunctionExecute(this);
            }
        }

        /// <summary>
        /// Marks the function as running. Save stores this flag and Load uses it to queue a resume.
        /// </summary>
        public virtual void Execute_Internal()
        {
            FlashIcon();
            isExecuting = true;
        }

        /// <summary>
        /// Resume goes through Execute, so it is subject to the same master-client check.
        /// </summary>
        public virtual void Resume()
        {
            Execute();
        }

        /// <summary>
        /// Clears executeSoundCooling after 0.1 seconds, which ends the cooldown window that starts
        /// when the flag is set.
        /// </summary>
        protected IEnumerator DisableExecuteSoundCooldown()
        {
            yield return new WaitForSeconds(0.1f);
            executeSoundCooling = false;
        }

        public virtual void FunctionDone()
        {
            isExecuting = false;
        }

        #endregion

        /// <summary>
        /// The links are copied into a new list first, because DestroyLink may change
        /// inputPoint.connectedLinks while the loop runs.
        /// </summary>
        public virtual void DestroyFunction()
        {
            Singleton<ProgrammingManager>.Instance.onProgrammingToggled -= SetEnlargedModelVisible;
            List<MLink> linkedLinks = new List<MLink>();
            linkedLinks.AddRange(inputPoint.connectedLinks);
            for (int i = 0; i < linkedLinks.Count; i++)
            {
                linkedLinks[i].DestroyLink(false);
            }
        }

        #region Visuals
        protected GameObject functionModel;
        protected MeshRenderer innerFace;
        protected MeshRenderer innerFace_Enlarged;
        protected GameObject enlargedModel;
        protected Transform enlargedModel_Icon;
        protected InteractableObject intObj;
        private Transform linkConnectionPoint;
        public GameObject pFunctionModel { get { return functionModel; } }
        public Vector3 pLinkConnectionPoint { get { return linkConnectionPoint.position; } }

        public float lightSize = 0;

        /// <summary>
        /// Children are found by fixed names such as "EnlargedModel", "ExePort_Input" and "Icon",
        /// so renaming them in the prefab breaks setup. A second call only logs a warning.
        /// </summary>
        protected virtual void SetupVisuals_Real()
        {
            if (functionModel != null)
            {
                Debug.LogWarning("Visuals already initialized!");
                return;
            }

            if (ownerObject != null)
            {
                // functionBlocks is indexed by the function's position in ownerObject.functions.
                functionModel = ownerObject.functionBlocks[GetFunctionIndex()].gameObject;
                functionModel.name = functionName;
                enlargedModel = functionModel.transform.Find("EnlargedModel").gameObject;
                enlargedModel.gameObject.SetActive(false);
                intObj = functionModel.transform.Find("ExePort_Input").GetComponent<InteractableObject>();
                enlargedModel_Icon = enlargedModel.transform.Find("Icon");
                enlargedModel_Icon.GetComponent<SpriteRenderer>().sprite = functionModel.transform.Find("Icon").GetComponent<SpriteRenderer>().sprite;
                // Scales the enlarged icon to 1.5 times the small icon's x scale. An icon at 0.02
                // gives 0.03 * (0.02 / 0.02) = 0.03, and one at 0.04 gives 0.06.
                float miniIconSize = 0.03f * (functionModel.transform.Find("Icon").localScale.x / 0.02f);
                enlargedModel_Icon.localScale = new Vector3(miniIconSize, miniIconSize, 1f);
                inputPoint = functionModel.transform.Find("ExePort_Input").GetComponent<InputPoint>();
                inputPoint.owner_function = this;
                inputPoint.ioType = IOType.Execute;
                // Signals arriving at the port call Execute() without manualExecution, so only the
                // master client acts on them.
                inputPoint.onSignalRecieved += Execute;
                functionModel.GetComponent<ProgrammingVisualsLink>().linkedFunction = this;
                intObj.outlineColor = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(IOType.Execute, null);
                intObj.onHovered.AddListener(delegate { Hovered(); });
                intObj.interactStartFunction.AddListener(delegate { Interacted(); });
                innerFace = functionModel.transform.Find("ExePort_Input/placeholder_port_small/Face_Inner").GetComponent<MeshRenderer>();
                innerFace_Enlarged = enlargedModel.transform.Find("circularindicator/Inner").GetComponent<MeshRenderer>();
                // Placed functions attach links at the model root, while virtual ones use a
                // LinkConnectionPoint child of the port.
                linkConnectionPoint = functionModel.transform;
            }
        }
        
        /// <summary>
        /// With functional false, this builds a display-only copy: the port is not interactable,
        /// its collider is disabled, and the function's fields are left alone. With functional
        /// true, the new object becomes functionModel and its port is wired to Execute and
        /// LinkManager.
        /// </summary>
        public GameObject GenerateVirtualObjectModel(Transform parent, bool functional)
        {
            GameObject newVirtualObjectModel = GameObject.Instantiate(Singleton<ProgrammingVisuals>.Instance.virtualObject_Function_Prefab, parent);
            newVirtualObjectModel.transform.Find("Text").GetComponent<TMPro.TextMeshPro>().text = functionName;
            newVirtualObjectModel.transform.Find("MiniPort/computer_miniport/Face_Inner").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.typeMaterial_Execute;
            newVirtualObjectModel.transform.Find("MiniPort/computer_miniport/Face_Outer").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.typeMaterial_Execute_Shaded;
            newVirtualObjectModel.transform.Find("MiniPort").GetComponent<InteractableObject>().interactable = functional;
            if (functional) newVirtualObjectModel.GetComponent<ProgrammingVisualsLink>().linkedFunction = this;

            // Resets the local transform so the model sits at the parent's origin with no
            // rotation.
            newVirtualObjectModel.transform.localPosition = Vector3.zero;
            newVirtualObjectModel.transform.localEulerAngles = Vector3.zero;

            if (functional)
            {
                functionModel = newVirtualObjectModel;
                inputPoint = newVirtualObjectModel.transform.Find("MiniPort").GetComponent<InputPoint>();
                inputPoint.owner_function = this;
                inputPoint.ioType = IOType.Execute;
                inputPoint.onSignalRecieved += Execute;

                intObj = newVirtualObjectModel.transform.Find("MiniPort").GetComponent<InteractableObject>();
                intObj.outlineColor = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(IOType.Execute, null);
                intObj.onHovered.AddListener(delegate { Hovered(); });
                intObj.interactStartFunction.AddListener(delegate { Interacted(); });

                linkConnectionPoint = inputPoint.transform.Find("LinkConnectionPoint");

                innerFace = inputPoint.transform.Find("computer_miniport/Face_Inner").GetComponent<MeshRenderer>();
            }
            else
            {
                newVirtualObjectModel.transform.Find("MiniPort").GetComponent<Collider>().enabled = false;
            }

            return newVirtualObjectModel;
        }

        #region Flash Icon
        protected void FlashIcon()
        {
            // A virtual function only flashes when its computer is the one ProgrammingManager
            // currently holds.
            if (ownerVirtualObject != null && Singleton<ProgrammingManager>.Instance.computer != ownerVirtualObject.ownerComputer) return;
            // A running flash is stopped before a new one starts, so two sequences never
            // interleave materials.
            if (flashCoroutine != null)
            {
                Singleton<ProgrammingVisuals>.Instance.StopCoroutine(flashCoroutine);
            }
            flashCoroutine = Singleton<ProgrammingVisuals>.Instance.StartCoroutine(FlashLinkProcess());
        }

        private Coroutine flashCoroutine;
        /// <summary>
        /// Steps half-lit, lit, half-lit, then unlit, with 0.025 seconds between each change, about
        /// 0.075 seconds in all.
        /// </summary>
        protected IEnumerator FlashLinkProcess()
        {
            ApplyInnerFaceMat(Singleton<ProgrammingVisuals>.Instance.execution_halflit_mat, Singleton<ProgrammingVisuals>.Instance.execution_halflit_overall_mat);
            yield return new WaitForSeconds(0.025f);

            ApplyInnerFaceMat(Singleton<ProgrammingVisuals>.Instance.execution_lit_mat, Singleton<ProgrammingVisuals>.Instance.execution_lit_overall_mat);
            yield return new WaitForSeconds(0.025f);

            ApplyInnerFaceMat(Singleton<ProgrammingVisuals>.Instance.execution_halflit_mat, Singleton<ProgrammingVisuals>.Instance.execution_halflit_overall_mat);
            yield return new WaitForSeconds(0.025f);

            ApplyInnerFaceMat(Singleton<ProgrammingVisuals>.Instance.execution_unlit_mat, Singleton<ProgrammingVisuals>.Instance.execution_unlit_overall_mat);
            flashCoroutine = null;
        }

        protected virtual void ApplyInnerFaceMat(Material mat_regular, Material mat_overall)
        {
            if (innerFace != null)
            {
                innerFace.material = mat_regular;
            }

            // The enlarged face is only updated while it is active in the hierarchy.
            if (innerFace_Enlarged != null && innerFace_Enlarged.gameObject.activeInHierarchy)
            {
                innerFace_Enlarged.material = mat_overall;
            }
        }
        #endregion

        #region Input
        public InputPoint inputPoint { get; protected set; }
        protected bool executeSoundCooling = false;

        public void SetLightOn(bool on)
        {
        }
        /// <summary>
        /// Interaction is switched off first and re-enabled only in programming mode. It comes back
        /// on when no link is in progress, or when the pending link from pStartOutput to this port
        /// is valid.
        /// </summary>
        protected void Hovered()
        {
            intObj.interactable = false;
            intObj.overrideFullText = false;

            // Outside programming mode this returns before hoveredInputPoint is set.
            if (!Singleton<ProgrammingManager>.Instance.programmingMode) return;

            if (Singleton<LinkManager>.Instance.isLinking)
            {
                if (Singleton<LinkManager>.Instance.IsLinkValid(Singleton<LinkManager>.Instance.pStartOutput, inputPoint, true))
                {
                    intObj.SetActionTitle("<color=#44DB45>finish link</color>");
                    intObj.interactable = true;
                }
            }
            else
            {
                intObj.SetActionTitle("create link");
                intObj.interactable = true;
            }

            // Reached both for valid and invalid link targets while linking, so LinkManager always
            // learns which port is hovered.
            Singleton<LinkManager>.Instance.hoveredInputPoint = inputPoint;
        }

        protected void Interacted()
        {
            FinalizeInteract();
        }

        /// <summary>
        /// Public so the same link interaction can be triggered without a hover click.
        /// </summary>
        public void FinalizeInteract()
        {
            Singleton<LinkManager>.Instance.InputInteracted(inputPoint);
        }
        #endregion

        #endregion

        public void CreateErrorMessage(string text)
        {
            CreateMessage(text, new Color32(240, 70, 70, 255));
        }
        public List<ProgrammingMessage> messages = new List<ProgrammingMessage>();
        private void CreateMessage(string text, Color32 col)
        {
            // Drops a message whose identical text was shown more recently than
            // sameMessageCooldown.
            if (GetTimeSinceMessageDisplayed(text) < ProgrammingVisuals.sameMessageCooldown) return;

            ProgrammingMessage message = new ProgrammingMessage();
            message.messageText = text;
            message.messageColor = col;
            message.remainingLife = ProgrammingVisuals.messageDisplayTime;
            message.ownerFunction = this;

            messages.Add(message);
            Singleton<ProgrammingVisuals>.Instance.StartCoroutine(message.Process());
        }

        /// <summary>
        /// Age is messageDisplayTime minus remainingLife. With a display time of 3 and 2.5
        /// remaining, the age is 0.5. The smallest age among matching texts is returned, and
        /// float.MaxValue is returned when nothing matches, so a new text is never blocked.
        /// </summary>
        protected float GetTimeSinceMessageDisplayed(string text)
        {
            float timeSinceMessageDisplayed = float.MaxValue;

            for (int i = 0; i < messages.Count; i++)
            {
                if (messages[i].messageText == text && ProgrammingVisuals.messageDisplayTime - messages[i].remainingLife < timeSinceMessageDisplayed)
                {
                    timeSinceMessageDisplayed = ProgrammingVisuals.messageDisplayTime - messages[i].remainingLife;
                }
            }

            return timeSinceMessageDisplayed;
        }

        #region Save/Load
        protected string originalSaveString = string.Empty;
        /// <summary>
        /// The folder name is the file-safe function name, a space, and the first six characters of
        /// the GUID string.
        /// </summary>
        public void Save(string parentPath)
        {
            string thisDirectory = Path.Combine(parentPath, Singleton<SaveManager>.Instance.GenerateFilesafeName_IgnoreDupes(functionName) + " " + GUID.ToString().Substring(0, 6));
            Singleton<SaveManager>.Instance.CreateDirectory(thisDirectory);
            // The directory and file paths are both added to validPaths before the
            // unchanged-content check, so they are recorded even when nothing is written.
            Singleton<SaveManager>.Instance.validPaths.Add(thisDirectory);

            string path = Path.Combine(thisDirectory, "functioninfo" + Singleton<SaveManager>.Instance.pSaveFileExtension);
            string contents = JsonUtility.ToJson(GetSaveClass(), true);
            Singleton<SaveManager>.Instance.validPaths.Add(path);

            // Skips the write when the JSON equals the last saved or loaded text and the file
            // already exists.
            if (contents == originalSaveString && File.Exists(Path.Combine(path))) return;
            originalSaveString = contents;
            Singleton<SaveManager>.Instance.WriteFile(path, contents);
        }
        /// <summary>
        /// A placed owner takes precedence. The result is -1 when there is no owner or the function
        /// is not in the owner's list.
        /// </summary>
        public int GetFunctionIndex()
        {
            if (ownerObject != null)
            {
                return ownerObject.functions.IndexOf(this);
            }
            else if (ownerVirtualObject != null)
            {
                return ownerVirtualObject.functions.IndexOf(this);
            }

            return -1;
        }
        public virtual MFunction_Save GetSaveClass()
        {
            int functionIndex = -1;

            if (ownerObject != null)
            {
                functionIndex = ownerObject.functions.IndexOf(this);
            }
            // Checked after ownerObject, so if both owners were set the virtual index would win,
            // unlike in GetFunctionIndex.
            if (ownerVirtualObject != null)
            {
                functionIndex = ownerVirtualObject.functions.IndexOf(this);
            }

            return new MFunction_Save(GUID.ToString(), functionName, functionIndex, isExecuting);
        }

        public virtual void Load(MFunction_Save saveClass, string _saveString)
        {
            // Storing the loaded text lets the next Save skip rewriting when the serialized JSON
            // still matches it.
            originalSaveString = _saveString;

            // Loading as a creation gets a fresh GUID and records a redirect from the saved id, so
            // references to the old id can be mapped to the new one.
            if ((ownerObject != null && ownerObject.loadedAsCreation) || (ownerVirtualObject != null && ownerVirtualObject.ownerComputer.loadedAsCreation))
            {
                Guid newUniqueGUID = Singleton<GUIDManager>.Instance.GenerateUniqueGUID();

                Debug.Log("Overriding guid thing");

                Singleton<GUIDManager>.Instance.AddNetworkedRedirect(new Guid(saveClass.GUID), newUniqueGUID);
                SetGuid(newUniqueGUID);
            }
            else if (Singleton<GUIDManager>.Instance.IsGUIDValid(saveClass.GUID))
            {
                SetGuid(new Guid(saveClass.GUID));
            }

            // Functions saved mid-execution are queued in SaveManager.functionsToResume.
            if(saveClass.isExecuting)
            {
                Singleton<SaveManager>.Instance.functionsToResume.Add(this);
            }
        }

        /// <summary>
        /// The base implementation does nothing.
        /// </summary>
        public virtual void Replicate(int targetPlrID)
        {
            
        }
        #endregion
    }

    /// <summary>
    /// Holds one end of a link. anchorOffset is a local offset when an anchor object is set and a
    /// world position when it is not.
    /// </summary>
    public class LinkAnchorPoint
    {
        public bool hasAnchorObject = false;
        public PlaceableObject anchorObject = null;
        public Vector3 anchorOffset;

        public Vector3 GetWorldPos()
        {
            // GetWorldPos decides by anchorObject alone and does not read hasAnchorObject.
            if (anchorObject != null)
            {
                // On a Computer, offsets with z equal to 0 are resolved through GetLinkPoint
                // instead of the object's transform.
                if (anchorObject is Computer computer && anchorOffset.z == 0f)
                {
                    return computer.GetLinkPoint(anchorOffset);
                }
                return anchorObject.transform.TransformPoint(anchorOffset);
            }
            return anchorOffset;
        }
    }
}
