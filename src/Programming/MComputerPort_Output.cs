/*
 * Output port of a placeable object's programmable computer. SetupPort adds the port to the
 * owner's output list, and SetupVisuals then binds it to the prebuilt model at the same index.
 * That model has an input mini-port used while editing the computer and an outer output point used
 * outside it, and signals arriving on the input are forwarded to the output. Hover and click
 * handlers on both points ask LinkManager whether a link may start or finish there, and preview
 * the candidate type by recoloring. ComputerEditToggle picks which point is clickable, and
 * RefreshVisuals and UpdateLabel keep the materials and label in step with the port's type and
 * links.
 */
using Game.EntityFramework;
using Game.Interaction;
using System;
using TMPro;
using UnityEngine;

namespace Game.Programming
{
	public class MComputerPort_Output : MComputerPort
	{
		public override void SetupPort(string _portName, string _portDesc, PlaceableObject ownerObj)
		{
			base.SetupPort(_portName, _portDesc, ownerObj);

			// The port must already be in computerport_outputs when SetupVisuals runs, because its
			// index there selects the model. For example, the third output added takes
			// computerport_output_models[2].
			ownerObject.computerport_outputs.Add(this);
			SetupVisuals();
			RefreshPortType();
		}

		protected override void SetupVisuals()
		{
			computerPortModel = ownerObject.computerport_output_models[ownerObject.computerport_outputs.IndexOf(this)].gameObject;
			computerPortModel.transform.SetAsLastSibling();
			computerPortModel.name = portName;
			computerPortModel.GetComponent<ProgrammingVisualsLink>().linkedComputerPort = this;

			inputPoint = computerPortModel.transform.Find("Input/MiniPort").GetComponent<InputPoint>();
			inputPoint.owner_computerport = this;
			outputPoint = computerPortModel.transform.Find("Output").GetComponent<OutputPoint>();
			outputPoint.owner_computerport = this;

			// Any signal reaching the input point is handed straight to the output point's
			// ReceiveSignal, so the port passes signals from the computer side to the outer side.
			inputPoint.onSignalRecieved += outputPoint.ReceiveSignal;

			intObj_Input = inputPoint.GetComponent<InteractableObject>();
			// These calls add listeners rather than replace them, so each additional SetupVisuals
			// call on the same model adds another set of handlers.
			intObj_Input.onHovered.AddListener(delegate ()
			{
				Input_Hovered();
			});
			intObj_Input.onHoverEnd.AddListener(delegate ()
			{
				Input_HoverEnd();
			});
			intObj_Input.interactStartFunction.AddListener(delegate ()
			{
				Input_Interacted();
			});

			intObj_Output = outputPoint.GetComponent<InteractableObject>();
			intObj_Output.onHovered.AddListener(delegate ()
			{
				Output_Hovered();
			});
			intObj_Output.onHoverEnd.AddListener(delegate ()
			{
				Output_HoverEnd();
			});
			intObj_Output.interactStartFunction.AddListener(delegate ()
			{
				Output_Interacted();
			});

			enlargedModel = computerPortModel.transform.Find("Output/EnlargedModel").gameObject;
			enlargedModel_Inner = enlargedModel.transform.Find("circularindicator/Inner").GetComponent<MeshRenderer>();
			enlargedModel_Outer = enlargedModel.transform.Find("circularindicator/OuterRing").GetComponent<MeshRenderer>();
			enlargedModel_Icon = enlargedModel.transform.Find("Icon").GetComponent<SpriteRenderer>();
			// The enlarged model's icon copies the small icon's sprite so both views show the same
			// symbol.
			enlargedModel_Icon.sprite = computerPortModel.transform.Find("Output/Icon").GetComponent<SpriteRenderer>().sprite;

			face1 = computerPortModel.transform.Find("Output/placeholder_port_small/Face").GetComponent<MeshRenderer>();
			face1_inner = computerPortModel.transform.Find("Output/placeholder_port_small/Face_Inner").GetComponent<MeshRenderer>();
			face1Icon = computerPortModel.transform.Find("Output/Icon").GetComponent<SpriteRenderer>();

			face2 = computerPortModel.transform.Find("Input/MiniPort/computer_miniport/Face_Outer").GetComponent<MeshRenderer>();
			face2_inner = computerPortModel.transform.Find("Input/MiniPort/computer_miniport/Face_Inner").GetComponent<MeshRenderer>();

			linkConnection_Input = inputPoint.transform.Find("LinkConnectionPoint");
			linkConnection_Output = outputPoint.transform.Find("LinkConnectionPoint");

			labelText = inputPoint.transform.parent.Find("Text").GetComponent<TextMeshPro>();


			// These calls come last because they use the face renderers and labelText assigned
			// above.
			RefreshVisuals();

			UpdateLabel();
		}

		protected override void ComputerEditToggle(bool editing)
		{
			base.ComputerEditToggle(editing);

			// The edit toggle can arrive before SetupVisuals has assigned a model; returning here
			// avoids reaching the unassigned interactables.
			if(computerPortModel == null)
			{
				return;
			}

			// Exactly one collider is on at a time: while editing the computer only the input
			// point can be clicked, otherwise only the output point.
			if(editing)
			{
				intObj_Input.gameObject.GetComponent<Collider>().enabled = true;
				intObj_Output.gameObject.GetComponent<Collider>().enabled = false;
			}
			else
			{
				intObj_Input.gameObject.GetComponent<Collider>().enabled = false;
				intObj_Output.gameObject.GetComponent<Collider>().enabled = true;
			}
		}

		public override void RefreshVisuals(bool overrideVisuals = false, IOType ioType_override = IOType.Dynamic, Type varType_override = null)
		{
			// The display type defaults to the port's own ioType and variableType. With
			// overrideVisuals set, hover code can preview the type of a link being dragged without
			// changing the port itself.
			base.RefreshVisuals(overrideVisuals, ioType_override, varType_override);

			IOType displayIOType = ioType;
			Type displayVarType = variableType;
			
			if(overrideVisuals)
			{
				displayIOType = ioType_override;
				displayVarType = varType_override;
			}

			// Execute ports use the dedicated lit and shaded materials and show face1_inner. Every
			// other type hides face1_inner and puts one material from GetTypeMaterial on all the
			// small faces.
			if(displayIOType == IOType.Execute)
			{
				face1.material = ProgrammingVisuals.Instance.typeMaterial_Execute;
				face1_inner.material = ProgrammingVisuals.Instance.typeMaterial_Execute_Shaded;
				face1_inner.gameObject.SetActive(true);

				face2.material = ProgrammingVisuals.Instance.typeMaterial_Execute_Shaded;
				face2_inner.material = ProgrammingVisuals.Instance.typeMaterial_Execute;

				enlargedModel_Outer.material = ProgrammingVisuals.Instance.typeMaterial_Execute_Overall;
				enlargedModel_Inner.material = ProgrammingVisuals.Instance.typeMaterial_Execute_Shaded_Overall;
			}
			else
			{
				face1_inner.gameObject.SetActive(false);

				face1.material = ProgrammingVisuals.Instance.GetTypeMaterial(displayIOType, displayVarType);
				face2.material = ProgrammingVisuals.Instance.GetTypeMaterial(displayIOType, displayVarType);
				face2_inner.material = ProgrammingVisuals.Instance.GetTypeMaterial(displayIOType, displayVarType);

				enlargedModel_Outer.material = ProgrammingVisuals.Instance.GetTypeMaterial_Overall(displayIOType, displayVarType);
				enlargedModel_Inner.material = ProgrammingVisuals.Instance.GetTypeMaterial_Overall(displayIOType, displayVarType);
			}
		}

		protected override void UpdateLabel()
		{
			base.UpdateLabel();

			//no connections
			if(outputPoint.connectedLinks.Count == 0)
			{
				// With no links the label is hidden, and the type color is never computed.
				labelText.enabled = false;

				return;
			}

			//start
			string typeColor = ColorUtility.ToHtmlStringRGBA(ProgrammingVisuals.Instance.GetTypeColor(outputPoint.ioType, outputPoint.variableType));

			//one connection
			if(outputPoint.connectedLinks.Count == 1)
			{
				// With one link, the label shows the downstream owner's name, then the entity name
				// wrapped in a color tag. The color is the output type's color as an RGBA hex
				// string from ColorUtility.
				labelText.text = outputPoint.GetDownstreamEntityOwnerName()+" >\n<color=#"+typeColor+">'"+outputPoint.GetDownstreamEntityName()+"'</color>";
			}
			else //>=two connections
			{
				// With two or more links the label is generic. Any ioType other than Variable is
				// labelled "Functions".
				string ioTypeString = "Functions";

				if(outputPoint.ioType == IOType.Variable)
				{
					ioTypeString = "Variables";
				}

				labelText.text = "Several Objects >\n<color=#"+typeColor+">Several "+ioTypeString+"</color>";
			}

			labelText.enabled = true;
		}

		protected void Output_Hovered()
		{
			//initialize
			intObj_Output.interactable = false;
			// Interaction is reset to off on every hover and only re-enabled by a branch below, so
			// each early return leaves the point unclickable.
			intObj_Output.overrideFullText = false;
			
			if(!ProgrammingManager.Instance.programmingMode)
			{
				return;
			}

			// The outer output responds only outside computer edit mode, matching the collider
			// that ComputerEditToggle enables.
			if(ProgrammingManager.Instance.editingComputer)
			{
				return;
			}

			if(LinkManager.Instance.isLinking)
			{
				// During a drag that started at an input, this point can finish the link only if
				// LinkManager accepts this output with that input. In that case it previews the
				// input's type; otherwise it stays unclickable with its title unchanged.
				if(LinkManager.Instance.IsLinkValid(outputPoint, LinkManager.Instance.pStartInput))
				{
					intObj_Output.SetActionTitle("<color=#44DB45>finish link</color>");
					intObj_Output.interactable = true;

					RefreshVisuals(true, LinkManager.Instance.pStartInput.ioType, LinkManager.Instance.pStartInput.variableType);
				}
			}
			else
			{
				intObj_Output.SetActionTitle("create link");
				intObj_Output.interactable = true;
			}

			// Reached only in programming mode outside edit mode, and recorded even when the link
			// check failed.
			LinkManager.Instance.hoveredOutputPoint = outputPoint;
		}

		protected void Output_HoverEnd()
		{
			
			// Ending a hover drops any preview override and restores the port's own colors.
			RefreshVisuals(false);
		}

		protected void Output_Interacted()
		{
			LinkManager.Instance.OutputInteracted(outputPoint);
		}

		protected void Input_Hovered()
		{
			//initialize
			intObj_Input.interactable = false;
			intObj_Input.overrideFullText = false;

			if(!ProgrammingManager.Instance.programmingMode)
			{
				return;
			}

			
			// The inner input is the mirror case: it responds only while a computer is being
			// edited.
			if(!ProgrammingManager.Instance.editingComputer)
			{
				return;
			}

			if(LinkManager.Instance.isLinking)
			{
				// The arguments are reversed compared with the output side, because a drag from an
				// output ends on this input.
				if(LinkManager.Instance.IsLinkValid(LinkManager.Instance.pStartOutput, inputPoint))
				{
					intObj_Input.SetActionTitle("<color=#44DB45>finish link</color>");
					intObj_Input.interactable = true;

					RefreshVisuals(true, LinkManager.Instance.pStartOutput.ioType, LinkManager.Instance.pStartOutput.variableType);
				}
			}
			else
			{
				intObj_Input.SetActionTitle("create link");
				intObj_Input.interactable = true;
			}

			LinkManager.Instance.hoveredInputPoint = inputPoint;
		}

		protected void Input_HoverEnd()
		{
			RefreshVisuals(false);
		}

		protected void Input_Interacted()
		{
			LinkManager.Instance.InputInteracted(inputPoint);
		}
	}
}
