/*
 * Abstract base for an execution event. It is owned either by a PlaceableObject, which supplies a
 * prebuilt event block, or by a VirtualObject on a computer, whose model
 * GenerateVirtualObjectModel builds on demand. Setup gives the event a GUID registered with
 * GUIDManager and adds it to its owner. InvokeEvent either hands the event to the owner to
 * replicate, or flashes the icon and sends a signal out of its Execute output point. Save writes
 * JSON only when it has changed, and Load either restores the saved GUID or replaces it and
 * records a redirect.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Game.Interaction;
using Game.Saving;
using Game.Utilities;
using Game.GUIDSystem;
using Game.EntityFramework;

namespace Game.Programming
{
	public abstract class MEvent : IHasOutput, GUIDRegisterable
	{
		protected string eventName = string.Empty;
		protected string eventDesc = string.Empty;
		protected GameObject eventModel;
		protected MeshRenderer innerFace;
		protected MeshRenderer innerFace_Enlarged;
		protected GameObject enlargedModel;
		protected Transform enlargedModel_Icon;
		protected InteractableObject intObj;
		/// <summary>
		/// Holds the JSON last written or loaded. Save compares against it to skip unchanged
		/// writes.
		/// </summary>
		protected string originalSaveString = string.Empty;

		public Guid GUID { get; protected set; }

		public string pEventName
		{
			get
			{
				return eventName;
			}
		}

		public string pEventDesc
		{
			get
			{
				return eventDesc;
			}
		}

		public PlaceableObject ownerObject
		{
			get;
			protected set;
		}

		public VirtualObject ownerVirtualObject
		{
			get;
			protected set;
		}

		public GameObject pEventModel
		{
			get
			{
				return eventModel;
			}
		}

		/// <summary>
		/// For a placed object this is the event model's root; for a virtual object it is the
		/// mini-port's "LinkConnectionPoint" child. It stays unassigned until one of those setups
		/// runs.
		/// </summary>
		Transform linkConnectionPoint;
		public Vector3 pLinkConnectionPoint
		{
			get
			{
				return linkConnectionPoint.position;
			}
		}

		public OutputPoint outputPoint
		{
			get;
			protected set;
		}

		public virtual void SetupEvent(string _eventName, string _eventDesc, PlaceableObject _ownerObject)
		{
			SetGuid(Singleton<GUIDManager>.Instance.GenerateUniqueGUID());
			//Set basic variables
			eventName = _eventName;
			eventDesc = _eventDesc;
			ownerObject = _ownerObject;

			// SetupVisuals picks its block through GetEventIndex, which is this event's position
			// in ownerObject.events. IndexOf returns -1 if the event is not in that list.
			ownerObject.AddEvent(this);

			SetupVisuals();

			// Only an enabled, active, non-ghost owner subscribes to the programming and
			// computer-view toggles, so ghost previews keep the enlarged model hidden.
			if(ownerObject != null && ownerObject.enabled && !ownerObject.isGhost && ownerObject.isActiveAndEnabled)
			{
				Singleton<ProgrammingManager>.Instance.onProgrammingToggled += new ProgrammingManager.ProgrammingToggled (SetEnlargedModelVisible);
				Singleton<ProgrammingManager>.Instance.onComputerViewToggled += new ProgrammingManager.ProgrammingToggled (ComputerEditToggled);
			}
		}

		/// <summary>
		/// The virtual-owner variant builds no visuals and subscribes to no toggles; its model
		/// comes later from GenerateVirtualObjectModel.
		/// </summary>
		public virtual void SetupEvent(string _eventName, string _eventDesc, VirtualObject _ownerObject)
		{
			SetGuid(Singleton<GUIDManager>.Instance.GenerateUniqueGUID());
			//Set basic variables
			eventName = _eventName;
			eventDesc = _eventDesc;
			ownerVirtualObject = _ownerObject;

			ownerVirtualObject.events.Add(this);
		}

		public virtual void SetGuid(Guid guid)
		{
			// If the event already has a GUID, it is deregistered before being registered under
			// the new one. The first call, while GUID is still Guid.Empty, only registers.
			if(GUID != Guid.Empty)
			{
				Singleton<GUIDManager>.Instance.DeregisterObject(this);
			}
			GUID = guid;
			Singleton<GUIDManager>.Instance.RegisterObject(this);
		}

		protected virtual void SetEnlargedModelVisible(bool visible)
		{
			// Unity reports a destroyed GameObject as null. Once the model is gone, the next
			// toggle unsubscribes this handler instead of touching the missing enlarged model.
			if(eventModel == null)
			{
				Singleton<ProgrammingManager>.Instance.onProgrammingToggled -= new ProgrammingManager.ProgrammingToggled (SetEnlargedModelVisible);
				return;
			}

			enlargedModel.gameObject.SetActive(visible);
		}

		protected virtual void ComputerEditToggled(bool isEditingComputer)
		{
			if(eventModel == null)
			{
				Singleton<ProgrammingManager>.Instance.onComputerViewToggled -= new ProgrammingManager.ProgrammingToggled (ComputerEditToggled);
				return;
			}
			// Editing a computer hides the enlarged model, and leaving edit mode shows it again.
			SetEnlargedModelVisible(!isEditingComputer);
		}

		//Invoke the event and any downstream events
		public void InvokeEvent(bool replicate = true)
		{
			//parent
			if(replicate)
			{
				// With replicate set, the event is only passed to its owner's replicate method and
				// is not run here. Passing false runs it directly.
				if(ownerObject != null)
				{
					ownerObject.ReplicateEventInvoke(this);
				}

				if(ownerVirtualObject != null)
				{
					ownerVirtualObject.ownerComputer.ReplicateVirtualEventInvoke(this);
				}
			}
			else
			{
				//child
				InvokeEvent_Internal();
			}
			

		}

		public virtual void InvokeEvent_Internal()
		{
			FlashIcon();

			//invoke the linked event one
			outputPoint.ReceiveSignal();
		}

		//Call if the event is being destroyed
		public virtual void DestroyEvent()
		{
			Singleton<ProgrammingManager>.Instance.onProgrammingToggled -= new ProgrammingManager.ProgrammingToggled (SetEnlargedModelVisible);

			//Destroy links coming off output
			List<MLink> linkCache = new List<MLink>();
			// The links are copied first so the loop does not walk connectedLinks while destroying
			// links may change it.
			linkCache.AddRange(outputPoint.connectedLinks);
			for(int i = 0; i < linkCache.Count; i++)
			{
				linkCache[i].DestroyLink(false);
			}
		}

		protected virtual void SetupVisuals()
		{
			if(eventModel != null)
			{
				Debug.LogWarning("Visuals already initialized!");
				return;
			}

			//link model from parent object
			eventModel = ownerObject.eventBlocks[GetEventIndex()].gameObject;

			eventModel.transform.SetAsLastSibling();
			eventModel.name = eventName;

			enlargedModel = eventModel.transform.Find("EnlargedModel").gameObject;
			enlargedModel.gameObject.SetActive(false);//keep inactive at first

			intObj = eventModel.transform.Find("ExePort_Output").GetComponent<InteractableObject>();

			enlargedModel_Icon = enlargedModel.transform.Find("Icon");
			enlargedModel_Icon.GetComponent<SpriteRenderer>().sprite = eventModel.transform.Find("Icon").GetComponent<SpriteRenderer>().sprite;
			// The enlarged icon's scale is 1.5 times the small icon's x scale. For example, a
			// small scale of 0.02 gives 0.03*(0.02/0.02) = 0.03, and 0.04 gives 0.06. Z stays at
			// 1.
			float spriteScale = 0.03f*(eventModel.transform.Find("Icon").localScale.x/0.02f);
			enlargedModel_Icon.localScale = new Vector3(spriteScale, spriteScale, 1f);

			outputPoint = eventModel.transform.Find("ExePort_Output").GetComponent<OutputPoint>();

			eventModel.GetComponent<ProgrammingVisualsLink>().linkedEvent = this;

			// An event's output is always an Execute port.
			outputPoint.ioType = IOType.Execute;
			outputPoint.owner_event = this;

			intObj.outlineColor = ProgrammingVisuals.Instance.GetTypeColor(IOType.Execute, null);
			intObj.onHovered.AddListener(delegate ()
			{
				Hovered();
			});
			intObj.interactStartFunction.AddListener(delegate ()
			{
				Interacted();
			});

			linkConnectionPoint = eventModel.transform;

			innerFace = eventModel.transform.Find("ExePort_Output/placeholder_port_small/Face_Inner").GetComponent<MeshRenderer>();
			innerFace_Enlarged = enlargedModel.transform.Find("circularindicator/Inner").GetComponent<MeshRenderer>();
		}

		/// <summary>
		/// With functional false, the result is a display-only copy: its collider is disabled and
		/// no fields change. With functional true, eventModel, outputPoint, intObj,
		/// linkConnectionPoint and innerFace are rebound to the new model, while innerFace_Enlarged
		/// is left as it was.
		/// </summary>
		public GameObject GenerateVirtualObjectModel(Transform parent, bool functional)
		{
			//parent this gameobject
			//use the output model here
			GameObject model = GameObject.Instantiate(ProgrammingVisuals.Instance.virtualObject_Event_Prefab, parent);

			//set text
			model.transform.Find("Text").GetComponent<TextMeshPro>().text = eventName;

			//set materials
			model.transform.Find("MiniPort/computer_miniport/Face_Inner").GetComponent<MeshRenderer>().material = ProgrammingVisuals.Instance.typeMaterial_Execute_Shaded;
			model.transform.Find("MiniPort/computer_miniport/Face_Outer").GetComponent<MeshRenderer>().material = ProgrammingVisuals.Instance.typeMaterial_Execute;

			//position
			model.transform.Find("MiniPort").GetComponent<InteractableObject>().interactable = functional;
			model.transform.localPosition = Vector3.zero;
			model.transform.localEulerAngles = Vector3.zero;

			if(functional)
			{
				model.GetComponent<ProgrammingVisualsLink>().linkedEvent = this;
			}

			//cache instance variables
			if(functional)
			{
				eventModel = model;

				outputPoint = model.transform.Find("MiniPort").GetComponent<OutputPoint>();
				outputPoint.owner_event = this;
				outputPoint.ioType = IOType.Execute;

				intObj = model.transform.Find("MiniPort").GetComponent<InteractableObject>();
				intObj.outlineColor = ProgrammingVisuals.Instance.GetTypeColor(IOType.Execute, null);
				intObj.onHovered.AddListener(delegate ()
				{
					Hovered();
				});
				intObj.interactStartFunction.AddListener(delegate ()
				{
					Interacted();
				});

				linkConnectionPoint = outputPoint.transform.Find("LinkConnectionPoint");

				innerFace = outputPoint.transform.Find("computer_miniport/Face_Inner").GetComponent<MeshRenderer>();
			}
			else
			{
				model.transform.Find("MiniPort").GetComponent<Collider>().enabled = false;
			}

			return model;
		}

		Coroutine flashCoroutine;
		protected void FlashIcon()
		{
			//Skip if the computer is not active
			if(ownerVirtualObject != null && Singleton<ProgrammingManager>.Instance.computer != ownerVirtualObject.ownerComputer)
			{
				// A virtual event flashes only when its computer is the one ProgrammingManager
				// currently holds.
				return;
			}

			// MEvent is not a MonoBehaviour, so the flash runs as a coroutine on the
			// ProgrammingVisuals singleton. Any flash still running is stopped first, so rapid
			// invokes restart the sequence instead of overlapping.
			if(flashCoroutine != null)
			{
				Singleton<ProgrammingVisuals>.Instance.StopCoroutine(flashCoroutine);
			}
			flashCoroutine = Singleton<ProgrammingVisuals>.Instance.StartCoroutine(FlashLinkProcess());
		}

		protected IEnumerator FlashLinkProcess()
		{
			// The face steps through half-lit, lit and half-lit, 0.025 s apart, then returns to
			// the shaded resting material after about 0.075 s.
			ApplyInnerFaceMat(ProgrammingVisuals.Instance.execution_halflit_mat, ProgrammingVisuals.Instance.execution_halflit_overall_mat);
			yield return new WaitForSeconds(0.025f);
			ApplyInnerFaceMat(ProgrammingVisuals.Instance.execution_lit_mat, ProgrammingVisuals.Instance.execution_lit_overall_mat);
			yield return new WaitForSeconds(0.025f);
			ApplyInnerFaceMat(ProgrammingVisuals.Instance.execution_halflit_mat, ProgrammingVisuals.Instance.execution_halflit_overall_mat);
			yield return new WaitForSeconds(0.025f);
			ApplyInnerFaceMat(ProgrammingVisuals.Instance.typeMaterial_Execute_Shaded, ProgrammingVisuals.Instance.typeMaterial_Execute_Shaded_Overall);
			// Clearing the handle lets the next FlashIcon skip StopCoroutine.
			flashCoroutine = null;
		}

		protected virtual void ApplyInnerFaceMat(Material mat_regular, Material mat_overall)
		{
			if(innerFace != null)
			{
				innerFace.material = mat_regular;
			}

			if(innerFace_Enlarged != null)
			{
				// The enlarged face changes only while it is visible in the hierarchy.
				if(innerFace_Enlarged.gameObject.activeInHierarchy)
				{
					innerFace_Enlarged.material = mat_overall;
				}
			}
		}

		protected void Hovered()
		{
			//initialize
			intObj.interactable = false;
			intObj.overrideFullText = false;
			
			// Works like the port's output hover, but it has no edit-mode check and no color
			// preview.
			if(!ProgrammingManager.Instance.programmingMode)
			{
				return;
			}
			
			if(LinkManager.Instance.isLinking)
			{
				if(LinkManager.Instance.IsLinkValid(outputPoint, LinkManager.Instance.pStartInput))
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

			LinkManager.Instance.hoveredOutputPoint = outputPoint;
		}

		protected void Interacted()
		{
			FinalizeInteract();
		}

		public void FinalizeInteract()
		{
			LinkManager.Instance.OutputInteracted(outputPoint);
		}

		public void Save(string parentPath)
		{
			//EventName GUID
			string eventFolderPath = System.IO.Path.Combine(parentPath, SaveManager.Instance.GenerateFilesafeName_IgnoreDupes(eventName)+" "+GUID.ToString().Substring(0, 6));
			// The folder is named from the file-safe event name plus the first six characters of
			// the GUID; for example, a GUID starting "3f2a9c1e" adds " 3f2a9c". Both paths go into
			// validPaths even when the write is skipped.
			SaveManager.Instance.CreateDirectory(eventFolderPath);
			SaveManager.Instance.validPaths.Add(eventFolderPath);

			string eventInfoFilePath = System.IO.Path.Combine(eventFolderPath, "eventinfo"+SaveManager.Instance.pSaveFileExtension);
			string saveString = JsonUtility.ToJson(GetSaveClass(), true);
			SaveManager.Instance.validPaths.Add(eventInfoFilePath);

			//save if event info has changed
			if(saveString == originalSaveString && File.Exists(System.IO.Path.Combine(eventInfoFilePath)))
			{
				// The write is skipped only when the JSON is unchanged and the file exists. A
				// missing file is rewritten even if nothing changed.
				return;
			}

			//write
			originalSaveString = saveString;
			SaveManager.Instance.WriteFile(eventInfoFilePath, saveString);
		}

		//get the index of this event inside of the parent PlaceableObject
		public int GetEventIndex()
		{
			// Returns -1 if the event is not in the owner's list.
			return ownerObject.events.IndexOf(this);
		}

		public virtual MEvent_Save GetSaveClass()
		{
			// The index stays -1 when there is no owner. If both owners are set, the virtual
			// owner's index wins.
			int idx = -1;

			if(ownerObject != null)
			{
				idx = ownerObject.events.IndexOf(this);
			}

			if(ownerVirtualObject != null)
			{
				idx = ownerVirtualObject.events.IndexOf(this);
			}

			MEvent_Save returnClass = new MEvent_Save(GUID.ToString(), eventName, idx);
			return returnClass;
		}

		public virtual void Load(MEvent_Save saveClass, string _saveString)
		{
			// The loaded text becomes the baseline, so a Save right after loading writes nothing
			// unless something changed.
			originalSaveString = _saveString;

			//decide if we need a new ID for this event
			if((ownerObject != null && ownerObject.loadedAsCreation) || (ownerVirtualObject != null && ownerVirtualObject.ownerComputer.loadedAsCreation))
			{
				// For an owner loaded as a creation, the event gets a fresh GUID, and a redirect
				// from the saved GUID to the new one is recorded.
				Guid newGUID = Singleton<GUIDManager>.Instance.GenerateUniqueGUID();
				Debug.Log("Overriding guid thing");
				Singleton<GUIDManager>.Instance.AddNetworkedRedirect(new Guid(saveClass.GUID), newGUID);
				SetGuid(newGUID);
			}
			else
			{
				// Otherwise the saved GUID is adopted only if GUIDManager accepts it; if not, the
				// GUID assigned during setup stays.
				if(Singleton<GUIDManager>.Instance.IsGUIDValid(saveClass.GUID))
				{
					SetGuid(new Guid(saveClass.GUID));
				}
			}
		}

		/// <summary>
		/// Does nothing unless a subclass overrides it.
		/// </summary>
		public virtual void Replicate(int targetPlrID)
		{
		}
	}
}
