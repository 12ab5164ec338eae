/*
 * Defines the shared base for programmable variables. These can be attached to a placed object's
 * variable blocks or drawn as a block inside a virtual object on a computer. A variable builds its
 * visuals through SetupVisuals or GenerateVirtualObjectModel, and each one wires input and output
 * points so LinkManager can start and finish links on hover and click. Save and Load store a JSON
 * snapshot per variable folder and rebind the GUID. Replication and index lookups go through
 * parentDynamicVar when it is set, so nested variables report the parent's position in its owner's
 * list. Subclasses supply the value, its save class and value replication.
 */
using UnityEngine;
using Game.Saving;
using System.Collections.Generic;
using Game.EntityFramework;
using Game.Interaction;
using TMPro;
using System.IO;
using System;
using Game.Utilities;
using Game.UI;
using UnityEngine.EventSystems;
using Game;

namespace Game.Programming
{
    public abstract class MVariableBase : IHasInput, IHasOutput, GUIDSystem.GUIDRegisterable
    {
        /// <summary>
        /// Exact value type slot; nothing in this class reads or writes it.
        /// </summary>
        public Type value_exactType;
        /// <summary>
        /// When set, GetVariableIndex, GetOwnerEntityIndex and replication use this parent instead
        /// of this variable.
        /// </summary>
        public MVariable_Dynamic parentDynamicVar;

        /// <summary>
        /// Invoked by subclasses when the stored value actually changes; null when nobody
        /// subscribed, so callers check before invoking.
        /// </summary>
        public Action onValueChanged;

        public Guid GUID { get; protected set; }

        protected string variableName = string.Empty;

        public string pVariableName
        {
            get
            {
                return variableName;
            }
        }

        protected string variableDesc = string.Empty;

        public string pVariableDesc
        {
            get
            {
                return variableDesc;
            }
        }

        protected bool canSet = true;
        public bool pCanSet
        {
            get
            {
                return canSet;
            }
        }


        public InputPoint inputPoint { get; protected set; }
        public bool linkHasPriority { get; set; } = true;

        public OutputPoint outputPoint { get; protected set; }
        protected bool canGet = true;
        public bool pCanGet
        {
            get
            {
                return canGet;
            }
        }


        public MVariableType mVariableType { get { return MVariableType.Independent; } }

        public PlaceableObject ownerObject { get; protected set; }
        public VirtualObject ownerVirtualObject { get; protected set; }

        protected GameObject variableModel;
        public GameObject pVariableModel
        {
            get
            {
                return variableModel;
            }
        }

        /// <summary>
        /// JSON from the last load or write; Save compares against it to skip rewriting an
        /// unchanged file.
        /// </summary>
        protected string originalSaveString = string.Empty;

        protected InteractableObject intObj_Combined;
        protected InteractableObject intObj_Input;
        protected InteractableObject intObj_Output;

        /// <summary>
        /// Both ends are the model root for block-attached variables, or each mini-port's
        /// LinkConnectionPoint child for functional virtual blocks; the position properties below
        /// need one of those setups to have run.
        /// </summary>
        Transform linkConnectionPoint_Input;
        Transform linkConnectionPoint_Output;

        public Vector3 pLinkConnectionPoint_Input
        {
            get
            {
                return linkConnectionPoint_Input.position;
            }
        }

        public Vector3 pLinkConnectionPoint_Output
        {
            get
            {
                return linkConnectionPoint_Output.position;
            }
        }


        protected GameObject enlargedModel;
        protected Transform enlargedModel_Icon;

        /// <summary>
        /// Live on-screen messages; CreateMessage adds to it and GetTimeSinceMessageDisplayed scans
        /// it for the duplicate cooldown.
        /// </summary>
        public List<ProgrammingMessage> messages = new List<ProgrammingMessage>();

        public abstract void PushValueDownstream();

        public virtual MVariableBase GetVar() { return this; }

        /// <summary>
        /// Deregisters the old GUID before switching, so the manager never keeps this object under
        /// two ids; a Guid.Empty starting value skips deregistration.
        /// </summary>
        public virtual void SetGuid(Guid guid)
        {
            if(GUID != Guid.Empty)
            {
                Singleton<GUIDSystem.GUIDManager>.Instance.DeregisterObject(this);
            }
            GUID = guid;
            Singleton<GUIDSystem.GUIDManager>.Instance.RegisterObject(this);
        }

        public virtual string GetFriendlyValue()
        {
            return string.Empty;
        }

        public virtual string GetFriendlyType()
        {
            return string.Empty;
        }

        /// <summary>
        /// Checks whether any links are connected to the input of this variable.
        /// </summary>
        public bool IsControlledByLink()
        {
            if (inputPoint == null)
                return false;

            if (inputPoint.connectedLinks.Count > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Looks up the position in the owner's variables list, resolving to the dynamic parent
        /// first, so a nested variable reports its parent's slot. It uses ownerObject when present,
        /// otherwise ownerVirtualObject, so one of them must be set. Returns -1 if the variable
        /// isn't in the list.
        /// </summary>
        public int GetVariableIndex()
        {
            MVariableBase variable = this;
            if (parentDynamicVar != null)
                variable = parentDynamicVar;
            if(variable.ownerObject != null)
                return variable.ownerObject.variables.IndexOf(variable);
            else
                return variable.ownerVirtualObject.variables.IndexOf(variable);
        }

        /// <summary>
        /// Returns the owner virtual object's index in its computer's virtualObjects, or -1 for
        /// variables owned by a placed object, whose index the entity index isn't needed for.
        /// </summary>
        public int GetOwnerEntityIndex()
        {
            MVariableBase variable = this;
            if (parentDynamicVar != null)
                variable = parentDynamicVar;

            int entIndex = -1;

            if (variable.ownerVirtualObject != null)
                entIndex = variable.ownerVirtualObject.ownerComputer.virtualObjects.IndexOf(variable.ownerVirtualObject);
            return entIndex;
        }

        public virtual void DestroyVariable()
        {
            // Stops the programming-mode toggle from calling back into a variable that is being
            // torn down.
            Singleton<ProgrammingManager>.Instance.onProgrammingToggled -= SetEnlargedModelVisible;

            // Snapshotting both points' links first keeps the loop independent of any changes
            // DestroyLink makes to those point lists while it runs.
            List<MLink> destroyedLinks = new List<MLink>();
            destroyedLinks.AddRange(outputPoint.connectedLinks);
            destroyedLinks.AddRange(inputPoint.connectedLinks);

            for (int i = 0; i < destroyedLinks.Count; i++)
                destroyedLinks[i].DestroyLink(false);
        }


        /// <summary>
        /// Binds this variable to the block at its index on ownerObject, so ownerObject must be set
        /// and its variableBlocks must line up with the variables list. A second call only logs a
        /// warning.
        /// </summary>
        public virtual void SetupVisuals()
        {
            if (variableModel != null)
            {
                Debug.LogWarning("Visuals already initialized!");
                return;
            }

            variableModel = ownerObject.variableBlocks[GetVariableIndex()].gameObject;
            variableModel.name = variableName;

            // One combined port object carries both the InputPoint and the OutputPoint, so the
            // same interactable serves setting and getting.
            inputPoint = variableModel.transform.Find("VariablePort_Combined").GetComponent<InputPoint>();
            outputPoint = variableModel.transform.Find("VariablePort_Combined").GetComponent<OutputPoint>();
            intObj_Combined = inputPoint.GetComponent<InteractableObject>();

            enlargedModel = variableModel.transform.Find("EnlargedModel").gameObject;
            enlargedModel.gameObject.SetActive(false);

            enlargedModel_Icon = enlargedModel.transform.Find("Icon");
            enlargedModel_Icon.GetComponent<SpriteRenderer>().sprite = variableModel.transform.Find("Icon").GetComponent<SpriteRenderer>().sprite;

            // Scales the enlarged icon to 1.5 times the small icon's x scale; for example a small
            // icon at 0.02 gives 0.03 * (0.02 / 0.02) = 0.03, and one at 0.04 gives 0.06.
            float adjustedSize = 0.03f * (variableModel.transform.Find("Icon").localScale.x / 0.02f);
            enlargedModel_Icon.localScale = new Vector3(adjustedSize,adjustedSize,1f);

            variableModel.GetComponent<ProgrammingVisualsLink>().linkedVariable = this;

            inputPoint.owner_variable = this;
            inputPoint.ioType = IOType.Variable;
            inputPoint.variableType = GetType();

            outputPoint.ioType = IOType.Variable;
            outputPoint.owner_variable = this;
            outputPoint.variableType = GetType();

            linkConnectionPoint_Input = variableModel.transform;
            linkConnectionPoint_Output = variableModel.transform;

            // Read-only or write-only variables disable the matching point, so links can't attach
            // to the side that isn't allowed.
            if (!canSet)
                inputPoint.enabled = false;
            if (!canGet)
                outputPoint.enabled = false;

            intObj_Combined.onHovered.AddListener(() => Hovered_Combined());
            intObj_Combined.onHoverEnd.AddListener(() => Combined_HoverEnd());
            intObj_Combined.interactStartFunction.AddListener(() => Interacted_Combined());

            // Applies the type's outline colour and face materials now that the ports and
            // interactables exist.
            UpdateVisuals(false, IOType.Execute, null);
        }

        /// <summary>
        /// Instantiates a virtual-object variable block under parent. With functional false the
        /// block is a display copy: its ports are non-interactable, their colliders are off, and
        /// this variable's model and points stay untouched. With functional true the block becomes
        /// variableModel, and the mini-ports become this variable's input and output points.
        /// </summary>
        public GameObject GenerateVirtualObjectModel(Transform parent, bool functional)
        {
            GameObject blockObj = GameObject.Instantiate(Singleton<ProgrammingVisuals>.Instance.virtualObject_Variable_Prefab, parent);
            blockObj.transform.Find("Text").GetComponent<TextMeshPro>().text = variableName;

            Transform textObj = blockObj.transform.Find("Text").transform;

            // Settable variables hide the output port and push the label slightly forward;
            // get-only variables hide the input port, right-align the label and push it slightly
            // back.
            if (canSet)
            {
                blockObj.transform.Find("MiniPort_Output").gameObject.SetActive(false);
                textObj.localPosition = new Vector3(textObj.localPosition.x, textObj.localPosition.y, 0.01f);
            }
            else
            {
                blockObj.transform.Find("MiniPort_Input").gameObject.SetActive(false);
                textObj.GetComponent<TextMeshPro>().alignment = TextAlignmentOptions.BottomRight;
                textObj.localPosition = new Vector3(textObj.localPosition.x, textObj.localPosition.y, -0.01f);
            }

            // Colours the new block directly through its transform, because variableModel is not
            // yet reassigned at this point.
            UpdateVisuals(blockObj.transform, false, IOType.Execute, null);
            blockObj.transform.Find("MiniPort_Output").GetComponent<InteractableObject>().interactable = functional;
            blockObj.transform.Find("MiniPort_Input").GetComponent<InteractableObject>().interactable = functional;
            blockObj.transform.localPosition = Vector3.zero;
            blockObj.transform.localEulerAngles = Vector3.zero;

            if (functional)
            {
                blockObj.GetComponent<ProgrammingVisualsLink>().linkedVariable = this;

                variableModel = blockObj;
                inputPoint = variableModel.transform.Find("MiniPort_Input").GetComponent<InputPoint>();
                outputPoint = variableModel.transform.Find("MiniPort_Output").GetComponent<OutputPoint>();

                linkConnectionPoint_Input = inputPoint.transform.Find("LinkConnectionPoint");
                linkConnectionPoint_Output = outputPoint.transform.Find("LinkConnectionPoint");

                inputPoint.owner_variable = this;
                inputPoint.ioType = IOType.Variable;
                inputPoint.variableType = GetType();

                outputPoint.ioType = IOType.Variable;
                outputPoint.owner_variable = this;
                outputPoint.variableType = GetType();

                intObj_Input = inputPoint.GetComponent<InteractableObject>();
                intObj_Output = outputPoint.GetComponent<InteractableObject>();

                intObj_Input.onHovered.AddListener(() => Hovered_Input());
                intObj_Input.onHoverEnd.AddListener(() => Input_HoverEnd());
                intObj_Input.interactStartFunction.AddListener(() => Interacted_Input());

                intObj_Output.onHovered.AddListener(() => Hovered_Output());
                intObj_Output.onHoverEnd.AddListener(() => Output_HoverEnd());
                intObj_Output.interactStartFunction.AddListener(() => Interacted_Output());
            }
            else
            {
                blockObj.transform.Find("MiniPort_Output").GetComponent<Collider>().enabled = false;
                blockObj.transform.Find("MiniPort_Input").GetComponent<Collider>().enabled = false;
            }

            return blockObj;
        }

        /// <summary>
        /// Works on variableModel, so it needs SetupVisuals or a functional
        /// GenerateVirtualObjectModel to have run first.
        /// </summary>
        public void UpdateVisuals(bool overrideVisuals = false, IOType ioTypeOverride = IOType.Execute, Type varTypeOverride = null)
        {
            UpdateVisuals(variableModel.transform, overrideVisuals, ioTypeOverride, varTypeOverride);
        }

        /// <summary>
        /// Outline colours are set on whichever interactables exist, and all of them use the colour
        /// for this runtime type. Face materials are chosen by owner kind: the combined port face
        /// and the enlarged indicator for placed objects, and both mini-port faces for virtual
        /// objects.
        /// </summary>
        protected virtual void UpdateVisuals(Transform _varModel, bool overrideVisuals = false, IOType ioTypeOverride = IOType.Execute, Type varTypeOverride = null)
        {
            if (intObj_Combined != null)
            {
                intObj_Combined.outlineColor = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(IOType.Variable, GetType());
            }
            if (intObj_Input != null)
            {
                intObj_Input.outlineColor = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(IOType.Variable, GetType());
            }
            if (intObj_Output != null)
            {
                intObj_Output.outlineColor = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(IOType.Variable, GetType());
            }

            if (ownerObject != null)
            {
                _varModel.transform.Find("VariablePort_Combined/placeholder_port_small/Face").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial(IOType.Variable, GetType());
                enlargedModel.transform.Find("circularindicator_whole").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial_Overall(IOType.Variable, GetType());
            }

            if (ownerVirtualObject != null)
            {
                _varModel.transform.Find("MiniPort_Output/computer_miniport/Face_Inner").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial(IOType.Variable, GetType());
                _varModel.transform.Find("MiniPort_Output/computer_miniport/Face_Outer").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial(IOType.Variable, GetType());
                _varModel.transform.Find("MiniPort_Input/computer_miniport/Face_Inner").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial(IOType.Variable, GetType());
                _varModel.transform.Find("MiniPort_Input/computer_miniport/Face_Outer").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial(IOType.Variable, GetType());
            }
        }

        /// <summary>
        /// If the model is gone, the handler unsubscribes itself instead of touching destroyed
        /// objects.
        /// </summary>
        protected virtual void SetEnlargedModelVisible(bool visible)
        {
            if (variableModel == null)
            {
                Singleton<ProgrammingManager>.Instance.onProgrammingToggled -= SetEnlargedModelVisible;
                return;
            }

            enlargedModel.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Hides the enlarged model while the computer is being edited and shows it again
        /// afterwards, with the same self-unsubscribe when the model is gone.
        /// </summary>
        protected virtual void ComputerEditToggled(bool isEditingComputer)
        {
            if (variableModel == null)
            {
                Singleton<ProgrammingManager>.Instance.onComputerViewToggled -= ComputerEditToggled;
                return;
            }

            SetEnlargedModelVisible(!isEditingComputer);
        }




        /// <summary>
        /// Starts each hover as non-interactable, so nothing is clickable outside programming mode
        /// or during a link this port can't finish. While linking, the port is offered as soon as
        /// either direction is valid: this output into the pending start input, or the pending
        /// start output into this input. Both points are recorded as hovered only after the
        /// programming-mode check.
        /// </summary>
        protected virtual void Hovered_Combined()
        {
            intObj_Combined.interactable = false;
            intObj_Combined.overrideFullText = false;

            if (!Singleton<ProgrammingManager>.Instance.programmingMode)
                return;

            if (Singleton<LinkManager>.Instance.isLinking)
            {
                if(Singleton<LinkManager>.Instance.IsLinkValid(outputPoint, Singleton<LinkManager>.Instance.pStartInput, true) || Singleton<LinkManager>.Instance.IsLinkValid(Singleton<LinkManager>.Instance.pStartOutput, inputPoint, true))
                {
                    intObj_Combined.SetActionTitle("<color=#44DB45>finish link</color>");
                    intObj_Combined.interactable = true;
                }
            }
            else
            {
                intObj_Combined.overrideFullText = true;
                intObj_Combined.SetActionTitle("Click and hold to create link");
                intObj_Combined.interactable = true;
            }


            Singleton<LinkManager>.Instance.hoveredOutputPoint = outputPoint;
            Singleton<LinkManager>.Instance.hoveredInputPoint = inputPoint;
        }
        protected virtual void Combined_HoverEnd()
        {

        }
        /// <summary>
        /// First tries to finish a pending link, trying this output side before the input side.
        /// With no link to finish, it opens a radial menu whose Set and Get entries are enabled by
        /// canSet and canGet and start a link from the chosen point.
        /// </summary>
        protected virtual void Interacted_Combined()
        {

            if (Singleton<LinkManager>.Instance.IsLinkValid(outputPoint, Singleton<LinkManager>.Instance.pStartInput, true))
            {
                Singleton<LinkManager>.Instance.OutputInteracted(outputPoint);
                return;
            }
            else if (Singleton<LinkManager>.Instance.IsLinkValid(Singleton<LinkManager>.Instance.pStartOutput, inputPoint, true))
            {
                Singleton<LinkManager>.Instance.InputInteracted(inputPoint);
                return;
            }

            // Show options

            Singleton<RadialMenu>.Instance.OpenMenu("Set Value", "Get Value", canSet, canGet, FinalizeInteract_Input, FinalizeInteract_Output);
        }

        public void FinalizeInteract_Input()
        {
            Singleton<LinkManager>.Instance.InputInteracted(inputPoint);
        }

        public void FinalizeInteract_Output()
        {
            Singleton<LinkManager>.Instance.OutputInteracted(outputPoint);
        }

        protected virtual void Hovered_Input()
        {
            intObj_Input.interactable = false;
            intObj_Input.overrideFullText = false;

            if (!Singleton<ProgrammingManager>.Instance.programmingMode)
                return;

            if (Singleton<LinkManager>.Instance.isLinking)
            {
                if (Singleton<LinkManager>.Instance.IsLinkValid(Singleton<LinkManager>.Instance.pStartOutput, inputPoint, true))
                {
                    intObj_Input.SetActionTitle("<color=#44DB45>finish link</color>");
                    intObj_Input.interactable = true;
                }
            }
            else
            {
                intObj_Input.overrideFullText = true;
                intObj_Input.SetActionTitle("Click to create link");
                intObj_Input.interactable = true;
            }

            Singleton<LinkManager>.Instance.hoveredInputPoint = inputPoint;
        }
        protected virtual void Input_HoverEnd()
        {

        }
        /// <summary>
        /// Finishes a pending link into this input when valid; otherwise it hands the input to
        /// LinkManager through FinalizeInteract_Input.
        /// </summary>
        protected virtual void Interacted_Input()
        {
            if (Singleton<LinkManager>.Instance.IsLinkValid(Singleton<LinkManager>.Instance.pStartOutput, inputPoint, true))
            {
                Singleton<LinkManager>.Instance.InputInteracted(inputPoint);
                return;
            }

            FinalizeInteract_Input();
        }

        protected virtual void Hovered_Output()
        {
            intObj_Output.interactable = false;
            intObj_Output.overrideFullText = false;

            if (!Singleton<ProgrammingManager>.Instance.programmingMode)
                return;

            if (Singleton<LinkManager>.Instance.isLinking)
            {
                if (Singleton<LinkManager>.Instance.IsLinkValid(outputPoint, Singleton<LinkManager>.Instance.pStartInput, true))
                {
                    intObj_Output.SetActionTitle("<color=#44DB45>finish link</color>");
                    intObj_Output.interactable = true;
                }
            }
            else
            {
                intObj_Output.overrideFullText = true;
                intObj_Output.SetActionTitle("Click to create link");
                intObj_Output.interactable = true;
            }

            Singleton<LinkManager>.Instance.hoveredOutputPoint = outputPoint;
        }
        protected virtual void Output_HoverEnd()
        {

        }
        /// <summary>
        /// Finishes a pending link from this output into the pending start input when valid;
        /// otherwise it hands the output to LinkManager through FinalizeInteract_Output.
        /// </summary>
        protected virtual void Interacted_Output()
        {
            if (Singleton<LinkManager>.Instance.IsLinkValid(outputPoint, Singleton<LinkManager>.Instance.pStartInput, true))
            {
                Singleton<LinkManager>.Instance.OutputInteracted(outputPoint);
                return;
            }

            FinalizeInteract_Output();
        }

        /// <summary>
        /// The folder name joins the variable name with the first 6 characters of the GUID string,
        /// made filesafe, so same-named variables get separate folders.
        /// </summary>
        public virtual void Save(string parentPath)
        {
            string variableSavePath = Path.Combine(parentPath, Singleton<SaveManager>.Instance.GenerateFilesafeName_IgnoreDupes(variableName + " " + GUID.ToString().Substring(0, 6)));
            Singleton<SaveManager>.Instance.CreateDirectory(variableSavePath);
            Singleton<SaveManager>.Instance.validPaths.Add(variableSavePath);


            string infoPath = Path.Combine(variableSavePath, "variableinfo" + Singleton<SaveManager>.Instance.pSaveFileExtension);

            string saveString = JsonUtility.ToJson(GetSaveClass(),true);

            // The info path is registered as valid even when the write is skipped, so an unchanged
            // file is still counted among the saved paths.
            Singleton<SaveManager>.Instance.validPaths.Add(infoPath);
            if (saveString == originalSaveString && File.Exists(Path.Combine(new string[] { infoPath })))
                return;
            originalSaveString = saveString;

            Singleton<SaveManager>.Instance.WriteFile(infoPath, saveString);
        }

        public abstract MVariable_Base_Save GetSaveClass();

        /// <summary>
        /// Stores the raw save string as the unchanged baseline for Save. When the owner was loaded
        /// as a creation, a fresh GUID replaces the saved one, and a redirect maps old to new.
        /// Otherwise the saved GUID is adopted only if the manager reports it valid, and on any
        /// other outcome the current GUID is kept.
        /// </summary>
        public virtual void Load(MVariable_Base_Save saveClass, string _saveString, string _parentPath)
        {
            originalSaveString = _saveString;

            if((ownerObject != null && ownerObject.loadedAsCreation) || (ownerVirtualObject != null && ownerVirtualObject.ownerComputer.loadedAsCreation))
            {
                Guid newGuid = Singleton<GUIDSystem.GUIDManager>.Instance.GenerateUniqueGUID();
                Debug.Log("Overriding guid thing");
                Singleton<GUIDSystem.GUIDManager>.Instance.AddNetworkedRedirect(new Guid(saveClass.GUID), newGuid);
                SetGuid(newGuid);
            }
            else if(Singleton<GUIDSystem.GUIDManager>.Instance.IsGUIDValid(saveClass.GUID))
            {
                SetGuid(new Guid(saveClass.GUID));
            }

            
            // A stored 0 means the link has priority; any other number turns it off.
            switch(saveClass.linkHasPriority)
            {
                case 0:
                    Debug.Log("Link priority TRUE");
                    linkHasPriority = true;
                    break;
                default:
                    Debug.Log("Link priority FALSE");
                    linkHasPriority = false;
                    break;
            }
        }

        public abstract void ReplicateValue(int rpcType = -1);

        public virtual void Replicate(int targetPlrID)
        {
            ReplicateValue(targetPlrID);
        }

        /// <summary>
        /// For a nested variable, the call goes through the dynamic parent's owner, and the index
        /// helpers already resolve to the parent. If both owner fields are set, both owners receive
        /// the call.
        /// </summary>
        public virtual void ReplicateLinkPriority(int rpcType = -1)
        {
            if(parentDynamicVar == null)
            {
                if (ownerObject != null)
                {
                    ownerObject.ReplicateVariableLinkPriority(rpcType, GetOwnerEntityIndex(), GetVariableIndex(), linkHasPriority);
                }
                if (ownerVirtualObject != null)
                {
                    ownerVirtualObject.ownerComputer.ReplicateVariableLinkPriority(rpcType, GetOwnerEntityIndex(), GetVariableIndex(), linkHasPriority);
                }
                return;
            }

            if(parentDynamicVar.ownerObject != null)
            {
                parentDynamicVar.ownerObject.ReplicateVariableLinkPriority(rpcType, GetOwnerEntityIndex(), GetVariableIndex(), linkHasPriority);
            }
            if(parentDynamicVar.ownerVirtualObject != null)
            {
                parentDynamicVar.ownerVirtualObject.ownerComputer.ReplicateVariableLinkPriority(rpcType, GetOwnerEntityIndex(), GetVariableIndex(), linkHasPriority);
            }
        }

        /// <summary>
        /// Drops the message when the same text was shown more recently than the cooldown. A new
        /// message starts with the full display time and runs its Process coroutine on the
        /// ProgrammingVisuals singleton.
        /// </summary>
        void CreateMessage(string text, Color32 col)
        {
            if (GetTimeSinceMessageDisplayed(text) < ProgrammingVisuals.sameMessageCooldown)
                return;

            ProgrammingMessage newMsg = new ProgrammingMessage();
            newMsg.messageText = text;
            newMsg.messageColor = col;
            newMsg.remainingLife = ProgrammingVisuals.messageDisplayTime;
            newMsg.ownerVar = this;

            messages.Add(newMsg);
            Singleton<ProgrammingVisuals>.Instance.StartCoroutine(newMsg.Process());
        }
        /// <summary>
        /// Elapsed time is the display time minus remaining life, and the result is the smallest
        /// one among messages with matching text. For example, with a display time of 5 and matches
        /// at 3.5 and 1 left, elapsed times are 1.5 and 4, so it returns 1.5. It returns
        /// float.MaxValue when nothing matches, which always passes the cooldown.
        /// </summary>
        protected float GetTimeSinceMessageDisplayed(string text)
        {
            float time = float.MaxValue;
            for(int i=0;i<messages.Count;i++)
            {
                if (messages[i].messageText == text)
                    if (ProgrammingVisuals.messageDisplayTime - messages[i].remainingLife < time)
                    {
                        time = ProgrammingVisuals.messageDisplayTime - messages[i].remainingLife;
                    }
            }
            return time;
        }
        public void CreateErrorMessage(string text)
        {
            CreateMessage(text, new Color32(240,70,70,255));
        }
    }
}
