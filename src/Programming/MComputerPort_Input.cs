/*
 * Builds the input-side port: it adds itself to the owner's input list, takes its model from the
 * owner's input models by its index in that list, finds its points and renderers by fixed child
 * paths, and passes each signal from its input point on to its output point. The input point takes
 * links in the world view, while the output mini-port takes them while a computer is being edited.
 * ComputerEditToggle switches which of the two colliders is active. Hovering during linking
 * previews the pending link's type, and ending the hover restores the stored type. The label names
 * the upstream source of the input links.
 */
using System;
using UnityEngine;
using Game;
using Game.Saving;
using Game.EntityFramework;
using Game.Interaction;
using Game.Utilities;
using TMPro;

namespace Game.Programming{
	public class MComputerPort_Input : MComputerPort {

		public override void SetupPort(string _portName, string _portDesc, PlaceableObject ownerObj){
			
			base.SetupPort(_portName, _portDesc, ownerObj);

			// This must come before SetupVisuals, which uses this port's index in
			// computerport_inputs to pick its model.
			this.ownerObject.computerport_inputs.Add(this);

			this.SetupVisuals();
			// Runs after SetupVisuals because the points are only assigned there; with no links
			// the type becomes Dynamic.
			this.RefreshPortType();
		}

		protected override void SetupVisuals() {
			
			// The index selects the model: for example, the third input added uses
			// computerport_input_models[2].
			this.computerPortModel = this.ownerObject.computerport_input_models[this.ownerObject.computerport_inputs.IndexOf(this)].gameObject;
			// Moves the model's transform to the end of its parent's child list.
			this.computerPortModel.transform.SetAsLastSibling();

			this.computerPortModel.name = this.portName;
			this.computerPortModel.GetComponent<ProgrammingVisualsLink>().linkedComputerPort = this;

			this.inputPoint = this.computerPortModel.transform.Find("Input").GetComponent<InputPoint>();
			this.inputPoint.owner_computerport = this;
			this.outputPoint = this.computerPortModel.transform.Find("Output/MiniPort").GetComponent<OutputPoint>();
			this.outputPoint.owner_computerport = this;

			// Any signal arriving at the input point is passed straight to the output point's
			// ReceiveSignal.
			this.inputPoint.onSignalRecieved += this.outputPoint.ReceiveSignal;

			this.intObj_Input = this.inputPoint.GetComponent<InteractableObject>();
			this.intObj_Input.onHovered.AddListener(delegate{this.Input_Hovered();});
			this.intObj_Input.onHoverEnd.AddListener(delegate{this.Input_HoverEnd();});
			this.intObj_Input.interactStartFunction.AddListener(delegate{this.Input_Interacted();});

			this.intObj_Output = this.outputPoint.GetComponent<InteractableObject>();
			this.intObj_Output.onHovered.AddListener(delegate{this.Output_Hovered();});
			this.intObj_Output.onHoverEnd.AddListener(delegate{this.Output_HoverEnd();});
			this.intObj_Output.interactStartFunction.AddListener(delegate{this.Output_Interacted();});

			this.enlargedModel = this.computerPortModel.transform.Find("Input/EnlargedModel").gameObject;

			this.enlargedModel_Inner = this.enlargedModel.transform.Find("circularindicator/Inner").GetComponent<MeshRenderer>();
			this.enlargedModel_Outer = this.enlargedModel.transform.Find("circularindicator/OuterRing").GetComponent<MeshRenderer>();
			this.enlargedModel_Icon = this.enlargedModel.transform.Find("Icon").GetComponent<SpriteRenderer>();
			// The enlarged icon reuses the sprite of the port's own input icon.
			this.enlargedModel_Icon.sprite = this.computerPortModel.transform.Find("Input/Icon").GetComponent<SpriteRenderer>().sprite;

			this.face1 = this.computerPortModel.transform.Find("Input/placeholder_port_small/Face").GetComponent<MeshRenderer>();
			this.face1_inner = this.computerPortModel.transform.Find("Input/placeholder_port_small/Face_Inner").GetComponent<MeshRenderer>();
			this.face1Icon = this.computerPortModel.transform.Find("Input/Icon").GetComponent<SpriteRenderer>();

			this.face2 = this.computerPortModel.transform.Find("Output/MiniPort/computer_miniport/Face_Outer").GetComponent<MeshRenderer>();
			this.face2_inner = this.computerPortModel.transform.Find("Output/MiniPort/computer_miniport/Face_Inner").GetComponent<MeshRenderer>();

			this.linkConnection_Input = this.inputPoint.transform.Find("LinkConnectionPoint");
			this.linkConnection_Output = this.outputPoint.transform.Find("LinkConnectionPoint");

			//labelText
			this.labelText = this.outputPoint.transform.parent.Find("Text").GetComponent<TextMeshPro>();

			this.RefreshVisuals();
			this.UpdateLabel();
		}

		protected override void ComputerEditToggle(bool editing) {
			// The base call handles the enlarged model and unsubscribes if the model is gone, so
			// the null check below just stops early.
			base.ComputerEditToggle(editing);

			if (this.computerPortModel == null) {
				return;
			}

			// Exactly one collider is active: the output mini-port's while a computer is being
			// edited, and the input point's otherwise.
			if (editing == true) {
				this.intObj_Input.gameObject.GetComponent<Collider>().enabled = false;
				this.intObj_Output.gameObject.GetComponent<Collider>().enabled = true;	
			}
			else {
				this.intObj_Input.gameObject.GetComponent<Collider>().enabled = true;
				this.intObj_Output.gameObject.GetComponent<Collider>().enabled = false;
			}
		}

		public override void RefreshVisuals(bool overrideVisuals = false, IOType ioType_override = IOType.Dynamic, Type varType_override = null) {
			base.RefreshVisuals(overrideVisuals, ioType_override, varType_override);
			
			// The stored type is used unless a hover preview passed an override.
			IOType refreshType = this.ioType;
			Type refreshVarType = this.variableType;
			if (overrideVisuals == true) {
				refreshType = ioType_override;
				refreshVarType = varType_override;
			}

			// Execute uses its dedicated shaded and plain materials with the inner input face
			// shown; every other type uses the type's material and hides that inner face.
			if (refreshType == IOType.Execute) {
				
				this.face1.material = Singleton<ProgrammingVisuals>.Instance.typeMaterial_Execute_Shaded;
				this.face1_inner.material = Singleton<ProgrammingVisuals>.Instance.typeMaterial_Execute;
				this.face1_inner.gameObject.SetActive(true);

				this.face2.material = Singleton<ProgrammingVisuals>.Instance.typeMaterial_Execute;
				this.face2_inner.material = Singleton<ProgrammingVisuals>.Instance.typeMaterial_Execute_Shaded;

				this.enlargedModel_Outer.material = Singleton<ProgrammingVisuals>.Instance.typeMaterial_Execute_Shaded_Overall;
				this.enlargedModel_Inner.material = Singleton<ProgrammingVisuals>.Instance.typeMaterial_Execute_Overall;
			}
			else {

				this.face1_inner.gameObject.SetActive(false);

				this.face1.material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial(refreshType, refreshVarType);
				this.face2.material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial(refreshType, refreshVarType);
				this.face2_inner.material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial(refreshType, refreshVarType);

				this.enlargedModel_Outer.material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial_Overall(refreshType, refreshVarType);
				this.enlargedModel_Inner.material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial_Overall(refreshType, refreshVarType);
			}
		}

		protected override void UpdateLabel() {
			base.UpdateLabel();

			// Without input links the label is hidden and nothing else is updated.
			if (this.inputPoint.connectedLinks.Count == 0) {
				this.labelText.enabled = false;
				return;
			}

			// The type colour becomes an RGBA hex string for TextMeshPro's rich-text color tag.
			string colorHex = ColorUtility.ToHtmlStringRGBA(Singleton<ProgrammingVisuals>.Instance.GetTypeColor(this.inputPoint.ioType, this.inputPoint.variableType));
			// One link shows the upstream owner and entity names; two or more show the generic
			// "Several" text.
			if (this.inputPoint.connectedLinks.Count == 1) {
				this.labelText.text = "< " + this.inputPoint.GetUpstreamEntityOwnerName() + "\n<color=#" + colorHex + ">'" + this.inputPoint.GetUpstreamEntityName() + "'</color>";
			}
			else {
				this.labelText.text = "< Several Objects\n<color=#" + colorHex + ">Several Events</color>";
			}
			this.labelText.enabled = true;
		}

		protected void Input_Hovered() {
			// Interaction is switched off first, so every early return below leaves the point
			// non-interactable.
			this.intObj_Input.interactable = false;
			this.intObj_Input.overrideFullText = false;

			if (Singleton<ProgrammingManager>.Instance.programmingMode == false) {
				return;
			}

			// The input point responds only outside computer editing; the early returns above also
			// leave hoveredInputPoint unchanged.
			if (Singleton<ProgrammingManager>.Instance.editingComputer == true) {
				return;
			}

			if (Singleton<LinkManager>.Instance.isLinking == true)
			{
				// While linking, the point becomes interactable and previews the link's type only
				// if a link from the start output to here is valid; otherwise it stays inert but
				// is still recorded as hovered.
				if (Singleton<LinkManager>.Instance.IsLinkValid(Singleton<LinkManager>.Instance.pStartOutput, this.inputPoint, true) == true) {
					this.intObj_Input.SetActionTitle("<color=#44DB45>finish link</color>");
					this.intObj_Input.interactable = true;

					this.RefreshVisuals(true, Singleton<LinkManager>.Instance.pStartOutput.ioType, Singleton<LinkManager>.Instance.pStartOutput.variableType);
				}
			}
			else
			{
				this.intObj_Input.SetActionTitle("create link");
				this.intObj_Input.interactable = true;
			}

			Singleton<LinkManager>.Instance.hoveredInputPoint = this.inputPoint;
		}
		protected void Input_HoverEnd() {
			// Repaints with the stored type, undoing any preview from hovering.
			this.RefreshVisuals();
		}
		protected void Input_Interacted() {
			Singleton<LinkManager>.Instance.InputInteracted(this.inputPoint);
		}

		protected void Output_Hovered() {
			this.intObj_Output.interactable = false;
			this.intObj_Output.overrideFullText = false;

			if (Singleton<ProgrammingManager>.Instance.programmingMode == false) {
				return;
			}

			// This is the reverse of the input point: the output mini-port responds only while a
			// computer is being edited.
			if (Singleton<ProgrammingManager>.Instance.editingComputer == false) {
				return;
			}

			if (Singleton<LinkManager>.Instance.isLinking == true)
			{
				// Validity is checked from this output to the input where linking started, and the
				// preview uses that input's type.
				if (Singleton<LinkManager>.Instance.IsLinkValid(this.outputPoint, Singleton<LinkManager>.Instance.pStartInput, true) == true) {
					this.intObj_Output.SetActionTitle("<color=#44DB45>finish link</color>");
					this.intObj_Output.interactable = true;

					this.RefreshVisuals(true, Singleton<LinkManager>.Instance.pStartInput.ioType, Singleton<LinkManager>.Instance.pStartInput.variableType);
				}
			}
			else
			{
				this.intObj_Output.SetActionTitle("create link");
				this.intObj_Output.interactable = true;
			}

			Singleton<LinkManager>.Instance.hoveredOutputPoint = this.outputPoint;
		}
		protected void Output_HoverEnd() {
			this.RefreshVisuals();
		}
		protected void Output_Interacted() {
			Singleton<LinkManager>.Instance.OutputInteracted(this.outputPoint);
		}
	}
}
