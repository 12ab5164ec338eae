/*
 * Defines an abstract port on a placeable object that pairs an InputPoint with an OutputPoint,
 * registers itself with the GUID manager and tracks which IO type and variable type its links
 * carry. SetupPort gives the port a fresh GUID, stores its name and description, and resets its
 * type to Dynamic; subclasses then build the visuals and read the type. Adding or removing a link
 * derives the type again from the connected links and repaints. Save writes the JSON from
 * GetSaveClass and skips the write when nothing changed, while Load either keeps the saved GUID or
 * swaps it for a new one.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using Game;
using Game.Saving;
using Game.Interaction;
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.Utilities;
using TMPro;

namespace Game.Programming{
	public abstract class MComputerPort : IHasInput, IHasOutput, GUIDRegisterable {

		protected string portName = string.Empty;
		protected string portDesc = string.Empty;
		[HideInInspector] public IOType ioType = IOType.Dynamic;
		[HideInInspector] public Type variableType;

		public System.Guid GUID { get; protected set; }
		public PlaceableObject ownerObject { get; protected set; }

		public string pPortName{
			get {return this.portName;}
		}
		public string pPortDesc{
			get {return this.portDesc;}
		}
		public InputPoint inputPoint { get; protected set; }
		public OutputPoint outputPoint { get; protected set; }
		public bool isTypeAssigned {
			// True as soon as either point has at least one link, since RefreshPortType then takes
			// the type from a link.
			get {return this.inputPoint.connectedLinks.Count > 0 || this.outputPoint.connectedLinks.Count > 0;}
		}
		
		protected GameObject computerPortModel;
		public GameObject pComputerPortModel {
			get {return this.computerPortModel;}
		}
		protected TextMeshPro labelText;

		protected Transform linkConnection_Input;
		public Vector3 pLinkConnectionPoint_Input {
			get {return this.linkConnection_Input.position;}
		}

		protected Transform linkConnection_Output;
		public Vector3 pLinkConnectionPoint_Output {
			get {return this.linkConnection_Output.position;}
		}

		// ENLARGED MODEL
		protected GameObject enlargedModel;
		protected MeshRenderer enlargedModel_Inner;
		protected MeshRenderer enlargedModel_Outer;
		protected SpriteRenderer enlargedModel_Icon;

		// PORT MODEL
		protected MeshRenderer face1;
		protected MeshRenderer face1_inner;
		protected SpriteRenderer face1Icon;
		protected MeshRenderer face2;
		protected MeshRenderer face2_inner;

		// INT OBJS
		protected InteractableObject intObj_Input;
		protected InteractableObject intObj_Output;
		
		/// <summary>
		/// Last JSON text that was loaded or written; Save compares against it to skip writes that
		/// would change nothing.
		/// </summary>
		protected string originalSaveString = string.Empty;

		public virtual void SetupPort(string _portName, string _portDesc, PlaceableObject ownerObj){

			this.SetGuid(Singleton<GUIDManager>.Instance.GenerateUniqueGUID());

			this.portName = _portName;
			this.portDesc = _portDesc;
			this.ioType = IOType.Dynamic;
			this.variableType = null;

			this.ownerObject = ownerObj;

			// Only a live, non-ghost owner subscribes to the toggles; each handler removes itself
			// later if it finds the model gone.
			if (this.ownerObject != null && this.ownerObject.enabled == true && this.ownerObject.isGhost == false && this.ownerObject.isActiveAndEnabled == true) {
				Singleton<ProgrammingManager>.Instance.onProgrammingToggled += SetEnlargedModelVisible;
				Singleton<ProgrammingManager>.Instance.onComputerViewToggled += ComputerEditToggle;
			}
		}

		public virtual void DestroyPort() {
			
			// Destroy any relevant links
			List<MLink> all_links = new List<MLink>();
			all_links.AddRange(this.inputPoint.connectedLinks);
			all_links.AddRange(this.outputPoint.connectedLinks);
			for (int i = 0; i < all_links.Count; i++) {
				all_links[i].DestroyLink(false);
			}
		}

		public virtual void SetGuid(System.Guid guid) {
			
			// A port that already has a non-empty GUID is deregistered first, so the manager does
			// not keep it under its old GUID.
			if (this.GUID != System.Guid.Empty) {
				Singleton<GUIDManager>.Instance.DeregisterObject(this);
			}
			this.GUID = guid;
			Singleton<GUIDManager>.Instance.RegisterObject(this);
		}

		protected abstract void SetupVisuals();

		protected virtual void ComputerEditToggle(bool editing) {

			// A null model (never set up, or destroyed, which Unity's null check also catches)
			// makes the handler unsubscribe itself instead of touching missing renderers.
			if (this.computerPortModel == null) {
				Singleton<ProgrammingManager>.Instance.onComputerViewToggled -= ComputerEditToggle;
				return;
			}

			this.SetEnlargedModelVisible(editing);
		}

		protected virtual void SetEnlargedModelVisible(bool visible) {

			if (this.computerPortModel == null) {
				Singleton<ProgrammingManager>.Instance.onProgrammingToggled -= SetEnlargedModelVisible;
				return;
			}

			// The argument is ignored; visibility is read from the manager, so the enlarged model
			// shows only in programming mode while no computer is being edited.
			if (Singleton<ProgrammingManager>.Instance.programmingMode == true && Singleton<ProgrammingManager>.Instance.editingComputer == false) {
				this.enlargedModel.gameObject.SetActive(true);
			}
			else {
				this.enlargedModel.gameObject.SetActive(false);
			}
		}

		public void SetPortType(IOType _ioType, Type _variableType) {

			this.ioType = _ioType;
			this.variableType = _variableType;

			// Both points get the same type as the port, so the three always agree after this
			// call.
			this.inputPoint.SetIOType(_ioType, _variableType);
			this.outputPoint.SetIOType(_ioType, _variableType);

			this.RefreshVisuals();
		}

		/// <summary>
		/// With overrideVisuals true, the colours come from the given type without changing ioType
		/// or variableType; hover previews use this, and a later plain call restores the stored
		/// type.
		/// </summary>
		public virtual void RefreshVisuals(bool overrideVisuals = false, IOType ioType_override = IOType.Dynamic, Type varType_override = null) {

			if (overrideVisuals == true) {
				this.face1Icon.color = Singleton<ProgrammingVisuals>.Instance.GetIconColor(ioType_override);
				this.enlargedModel_Icon.color = Singleton<ProgrammingVisuals>.Instance.GetIconColor(ioType_override);

				this.intObj_Input.outlineColor = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(ioType_override, varType_override);
				this.intObj_Output.outlineColor = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(ioType_override, varType_override);
			}
			else {
				this.face1Icon.color = Singleton<ProgrammingVisuals>.Instance.GetIconColor(this.ioType);
				this.enlargedModel_Icon.color = Singleton<ProgrammingVisuals>.Instance.GetIconColor(this.ioType);

				this.intObj_Input.outlineColor = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(this.ioType, this.variableType);
				this.intObj_Output.outlineColor = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(this.ioType, this.variableType);
			}
		}

		protected virtual void UpdateLabel() {}

		public virtual void OnLinkAdded(MLink link) {
			// Subscribing here means a destroyed link calls OnLinkRemoved, which then unsubscribes
			// itself.
			link.onLinkDestroyed += OnLinkRemoved;

			this.RefreshPortType();
			this.RefreshVisuals();

			this.UpdateLabel();
		}
		public virtual void OnLinkRemoved(MLink link) {
			link.onLinkDestroyed -= OnLinkRemoved;

			this.RefreshPortType();
			this.RefreshVisuals();

			this.UpdateLabel();
		}

		protected virtual void RefreshPortType() {

			// Priority is the first input link, then the first output link, then Dynamic with no
			// variable type; for example, no input links and two output links take the type of the
			// output's first link.
			if (this.inputPoint.connectedLinks.Count > 0) {
				this.ioType = this.inputPoint.connectedLinks[0].ioType;
				this.variableType = this.inputPoint.connectedLinks[0].variableType;
			}
			else if (this.outputPoint.connectedLinks.Count > 0) {
				this.ioType = this.outputPoint.connectedLinks[0].ioType;
				this.variableType = this.outputPoint.connectedLinks[0].variableType;
			}
			else {
				this.ioType = IOType.Dynamic;
				this.variableType = null;
			}

			// The points' fields are set directly here, unlike SetPortType, which calls SetIOType
			// on each point.
			this.inputPoint.ioType = this.ioType;
			this.inputPoint.variableType = this.variableType;
			this.outputPoint.ioType = this.ioType;
			this.outputPoint.variableType = this.variableType;
		}

		public virtual MComputerPort_Save GetSaveClass(){

			// Type code 0 marks an input port and 1 any other port; the index is the port's
			// position in the owner's matching list, and IndexOf gives -1 if it is absent.
			int portType = 0;
			int portIndex = -1;
			if (this is MComputerPort_Input) {
				portType = 0;
				portIndex = this.ownerObject.computerport_inputs.IndexOf(this as MComputerPort_Input);
			}
			else {
				portType = 1;
				portIndex = this.ownerObject.computerport_outputs.IndexOf(this as MComputerPort_Output);
			}

			return new MComputerPort_Save(portType, this.ownerObject.GUID.ToString(), portIndex, this.GUID.ToString());
		}

		public void Save(string parentPath) {
			
			// Establish the path for the file
			string filename = "computerportinfo_" + this.GUID.ToString().Substring(0, 6) + Singleton<SaveManager>.Instance.pSaveFileExtension;
			string path = Path.Combine(parentPath, filename);

			// Get the json text for the file
			string jsonText = JsonUtility.ToJson(this.GetSaveClass(), true);

			// The path is recorded as valid even when the write below is skipped.
			Singleton<SaveManager>.Instance.validPaths.Add(path);

			// Check if it is actually changed, so we can skip writing to the file altogether
			if (jsonText == this.originalSaveString && File.Exists(Path.Combine(new string[]{path}))) {
				return;
			}
			this.originalSaveString = jsonText;

			// Write the file itself
			Singleton<SaveManager>.Instance.WriteFile(path, jsonText);
		}

		public virtual void Load(MComputerPort_Save saveClass, string _saveString) {
			
			// Keeping the loaded text lets the next Save skip writing if nothing changed.
			this.originalSaveString = _saveString;

			// For an owner loaded as a creation, the port takes a new GUID, and a redirect from
			// the saved GUID to the new one is recorded first.
			if (this.ownerObject != null && this.ownerObject.loadedAsCreation == true) {
				
				// This complex stuff is necessary to override the GUIDs of links loaded in. 
				System.Guid overrideGUID = Singleton<GUIDManager>.Instance.GenerateUniqueGUID();
				Debug.Log("Overriding guid thing");
				Singleton<GUIDManager>.Instance.AddNetworkedRedirect(new System.Guid(saveClass.portGUID), overrideGUID);
				this.SetGuid(overrideGUID);
			}
			else {
				// Otherwise the saved GUID is adopted only if the manager accepts it; if not, the
				// port keeps the GUID from SetupPort.
				if (Singleton<GUIDManager>.Instance.IsGUIDValid(saveClass.portGUID) == true) {
					this.SetGuid(new System.Guid(saveClass.portGUID));
				}
			}
		}
	}
}
