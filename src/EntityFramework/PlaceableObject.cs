/*
 * Gives placed world objects their shared multiplayer, physics, welding, health, save and
 * programming behaviour, kept in step between peers through PUN RPCs on the object's PhotonView.
 * Awake sets health, the rigidbody's starting state and the build point list; Start registers the
 * object with ObjectManager, and on the master client it broadcasts the object's GUID and its
 * programming entities' GUIDs and starts periodic bounds checks. A player who needs the full state
 * gets it through PushObjectDataToPlayer, which sends entity GUIDs first and object data last.
 * Saving runs GenerateSaveFiles and then Save; loading runs Load and later PostLoad, which relinks
 * machine inputs and outputs by GUID. Joining a weld group destroys the Rigidbody and leaving
 * rebuilds it from a snapshot, so RecordRBInfo must run while a body still exists.
 */
using Game.Utilities;
using Photon.Pun;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;
using Pathfinding;
using Game.Building;
using Game.Welding;
using Game.Manufacturing;
using Game.GUIDSystem;
using Game.Programming;
using Game.Saving;
using System.IO;
using Game.Power;
using Game.Audio;
using Game.UI;

namespace Game.EntityFramework
{
	/// <summary>
	/// The master client decides physics and destruction for these objects; peers that are not
	/// master keep their bodies kinematic and take position, health and links from RPCs sent by the
	/// master or the owner.
	/// </summary>
	[RequireComponent(typeof(PhotonView))]
	public class PlaceableObject : CraftableObject
	{
		// Enums
		public enum DestroyableObstacleType
		{
			Wood,
			Metal
		}

		public enum PlaceSoundType
		{
			None,
			Generic
		}

		public enum RemoveSoundType
		{
			None,
			Generic
		}

		/// <summary>
		/// PlayDestroySound maps each value to a clip family and its own volume and distance
		/// arguments; the two heavy variants pass larger distance values than the two light ones.
		/// </summary>
		public enum ObstacleDestroySoundType
		{
			Wood_Light,
			Wood_Heavy,
			Metal_Light,
			Metal_Heavy
		}


		// STATICS
		protected static float verticalLimit = 500f;
		/// <summary>
		/// CheckBounds tests the x and z coordinates separately against this value with Mathf.Abs,
		/// so the allowed area is a square 20000 units wide centred on the origin, while
		/// verticalLimit above bounds y the same way (from -500 to 500).
		/// </summary>
		protected static float horizontalLimit = 10000f;

		// INSPECTOR


		[Header("PlaceableObject Settings")]
		[SerializeField][Range(0, 50)] protected float holdDistance = 3f;
		[SerializeField] protected BuildMode buildMode;
		[SerializeField] protected bool affectedByWeldTool = true;
		[SerializeField] protected bool alwaysWeld = false;
		[SerializeField] protected bool neverWeld = false;
		[SerializeField] protected bool alwaysAnchored = false;
		public List<GameObject> enableWhenBuilt = new List<GameObject>();
		public List<GameObject> disableWhenBuilt = new List<GameObject>();
		public bool pReturnedToInvOnPickup { get { return this.returnedToInvOnPickup; } }
		[SerializeField] protected bool returnedToInvOnPickup = true;
		public bool pCanBePickedUp { get { return this.canBePickedUp; } }
		[SerializeField] protected bool canBePickedUp = true;
		public string noPickUpReason { get; protected set; }
		[SerializeField] protected PowerNode[] powerNodes;

		public List<Transform> samplePoints = new List<Transform>();
		public float samplePointRange = 1f;

		public List<MeshRenderer> totalOutlineOverrides = new List<MeshRenderer>();

		public bool useSamplePoints = false;


		public delegate void ObjectDestroyed(PlaceableObject thisObj);
		/// <summary>
		/// Invoked first in DestroyObject, before any teardown, so subscribers still see the object
		/// with its welds, weld group and inventory intact.
		/// </summary>
		public ObjectDestroyed onDestroyed;


		[Header("Obstacle and destruction settings")]
		[SerializeField] protected bool destroyableObstacle = false;
		/// <summary>
		/// Set to maxHealth in Awake and kept between 0 and maxHealth by the clamps in ChangeHealth
		/// and Load; SetObjectData overwrites it on peers with the value the sender holds.
		/// </summary>
		public float currentHealth { get; protected set; }
		/// <summary>
		/// The lower bound stays above zero because GenerateSaveFiles divides by this value to
		/// store health as a percentage.
		/// </summary>
		[SerializeField][Range(0.0001f, 50000f)] protected float maxHealth = 100f;
		[SerializeField] protected DestroyableObstacleType obstacleType;

		[Header("Audio")]
		[SerializeField] protected PlaceSoundType placeSound = PlaceSoundType.Generic;
		[SerializeField][Range(0f, 1f)] protected float placeSoundVolume = 0.3f;
		[SerializeField] protected RemoveSoundType removeSound = PlaceableObject.RemoveSoundType.Generic;
		[SerializeField][Range(0f, 1f)] protected float removeSoundVolume = 0.35f;
		[SerializeField] protected ObstacleDestroySoundType destroySoundType = ObstacleDestroySoundType.Wood_Light;
		/// <summary>
		/// Awake only logs a warning when a destroyable obstacle has no prefab;
		/// GenerateDestroyedModel reads a Rigidbody straight from the prefab's root, so a prefab
		/// set here needs one there.
		/// </summary>
		[SerializeField] protected GameObject destroyedModelPrefab;


		[Header("BuildMode - Surface Alignment - Settings")]
		[HideInInspector] public List<BuildPoint> buildPoints = new List<BuildPoint>();
		/// <summary>
		/// Awake places this point at index 0 of buildPoints and adds every other child BuildPoint
		/// after it, removing this one from the child list so that it does not appear twice.
		/// </summary>
		[SerializeField] protected BuildPoint defaultBuildPoint;

		[SerializeField][Range(0, 1)] protected float collisionTolerance = -1;			// If between 0 and 1, determines the percentage of the object that must have penetrated the object for the object to be rendered illegal. Set to minus 1 to override and always use standard penetration rules

		public bool pIsEquipped { get { return this.isEquipped; } }
		/// <summary>
		/// Stays null when the object has no PhotonView, and Awake then stops before the rigidbody,
		/// build points and functionality are set up.
		/// </summary>
		public PhotonView pView { get; protected set; }
		
		protected bool isEquipped = false;
		[HideInInspector] public bool isGhost = false;
		/// <summary>
		/// EnableRigidbody assigns a newly added component here, because DisableRigidbody destroys
		/// the previous one while the object is welded.
		/// </summary>
		protected Rigidbody rb;

		/// <summary>
		/// Set by AddToWeldGroup and cleared by LeaveWeldGroup; its PhotonView ViewID is what the
		/// object data RPCs send, with 0 meaning no group.
		/// </summary>
		protected WeldGroup currentWeldGroup;
		public WeldGroup pCurrentWeldGroup { get { return this.currentWeldGroup; } }

		[Header("Manufacturing references")]
		public List<MachineInput> machIns = new List<MachineInput>();
		/// <summary>
		/// A machine link is saved and sent as a position in these lists, so reordering them after
		/// a save breaks how the saved links resolve.
		/// </summary>
		public List<MachineOutput> machOuts = new List<MachineOutput>();


		[Header("Programming")]
		public List<Transform> variableBlocks = new List<Transform>();
		public List<Transform> functionBlocks = new List<Transform>();
		public List<Transform> eventBlocks = new List<Transform>();
		public List<Transform> computerport_input_models = new List<Transform>();
		public List<Transform> computerport_output_models = new List<Transform>();
		/// <summary>
		/// The positions in these programming lists are the shared key between peers:
		/// SetEntityGUID, FindVariable and the execute and invoke RPCs look entries up by index, so
		/// every peer must build them in the same order.
		/// </summary>
		public List<Game.Programming.MVariableBase> variables = new List<MVariableBase>();
		public List<Game.Programming.MFunction> functions = new List<MFunction>();
		public List<Game.Programming.MEvent> events = new List<MEvent>();
		public List<Game.Programming.MComputerPort_Input> computerport_inputs = new List<MComputerPort_Input>();
		public List<Game.Programming.MComputerPort_Output> computerport_outputs = new List<MComputerPort_Output>();

		// Save references
		[HideInInspector] public bool loadedAsCreation = false; // used for the gizmos tool when a prefab has been spawned with save data
		/// <summary>
		/// Set by Load and read by PostLoad to find the MachineInputs and MachineOutputs folders;
		/// it only holds a path after Load has run.
		/// </summary>
		protected string pathToSaveFolder = string.Empty;
		/// <summary>
		/// The JSON last known to be on disk, from Load or from the last write in Save; Save
		/// compares it with saveString to skip writes that would not change anything.
		/// </summary>
		protected string originalSaveString = string.Empty;
		/// <summary>
		/// Built by GenerateSaveFiles and written by Save, so Save writes whatever the last
		/// GenerateSaveFiles call produced.
		/// </summary>
		protected string saveString = string.Empty;

		/// <summary>
		/// Awake and Load both check this flag, so SetupFunctionality runs once however the object
		/// was created.
		/// </summary>
		protected bool functionalitySetup;

		/// <summary>
		/// DestroyObject, CheckKinematic and LeaveWeldGroup read this list; an AnchorWeld entry
		/// keeps the body kinematic when the object leaves a group.
		/// </summary>
		public List<BaseWeld> welds = new List<BaseWeld>();

		

		// rigidbody info
		public float rigidBody_Mass { get; protected set; }
		/// <summary>
		/// These snapshot fields are filled by RecordRBInfo and read back by EnableRigidbody, so a
		/// body destroyed while welded comes back with the same mass, drag, interpolation,
		/// collision mode and kinematic flag.
		/// </summary>
		public float rigidBody_Drag { get; protected set; }
		public float rigidBody_AngularDrag { get; protected set; }
		public RigidbodyInterpolation rigidBody_Interpolation { get; protected set; }
		public CollisionDetectionMode rigidBody_CollisionDetection { get; protected set; }
		public bool rigidBody_Kinematic { get; protected set; }


		// ACCESSORS
		public BuildMode pBuildMode { get { return this.buildMode; } }
		public float pHoldDistance { get { return this.holdDistance; } }
		public bool pAffectedByWeldTool { get { return this.affectedByWeldTool; } }
		public bool pAlwaysWeld { get { return this.alwaysWeld; } }
		public bool pNeverWeld { get { return this.neverWeld; } }
		public bool pAlwaysAnchored { get { return this.alwaysAnchored; } }
		public Game.Power.PowerNode[] pPowerNodes { get { return this.powerNodes; } }
		public bool pDestroyableObstacle { get { return this.destroyableObstacle; } }
		public float pMaxHealth { get { return this.maxHealth; } }
		public DestroyableObstacleType pObstacleType { get { return this.obstacleType; } }
		public PlaceSoundType pPlaceSound { get { return this.placeSound; } }
		public float pPlaceSoundVolume { get { return this.placeSoundVolume; } }
		public RemoveSoundType pRemoveSound { get { return this.removeSound; } }
		public float pRemoveSoundVolume { get { return this.removeSoundVolume; } }
		public float pCollisionTolerance { get { return this.collisionTolerance; } }



		//PUBLICS
		protected override void Awake()
		{
			// The object needs both a PhotonView and a Rigidbody for the steps past the pView
			// check, because rb is used without a null check and RecordRBInfo reads the body
			// directly.
			base.Awake();

			// debug warning error checking
			if (this.destroyableObstacle && this.destroyedModelPrefab == null) { Debug.LogWarning("Object is destroyable but no destroyedModel is provided!"); }

			// Health starts full here; for objects loaded from a save, Load replaces it afterwards
			// with the stored percentage.
			this.currentHealth = this.maxHealth;

			this.pView = GetComponent<PhotonView>();
			// Returning here leaves buildPoints empty, functionality not set up and no rigidbody
			// snapshot recorded for this object.
			if (this.pView == null) { return; } // if this happens, the object has been instantiated as a pure GameObject and not a NetworkedObject, therefore, no PhotonView will be present
			this.rb = GetComponent<Rigidbody>();
			// Evaluated as (save manager exists and is loading) or (this peer is not master): the
			// body starts kinematic while a save is loading and on every non-master peer, and on
			// the master CheckKinematic may release it once loading completes.
			if (SaveManager.InstanceExists && SaveManager.Instance.isLoading || !PhotonNetwork.IsMasterClient) { this.rb.isKinematic = true; }

			// set up build points
			this.buildPoints.Add(this.defaultBuildPoint);
			// GetComponentsInChildren also returns a BuildPoint on this object itself; removing
			// the default first keeps it only at index 0.
			List<BuildPoint> newBP = new List<BuildPoint>(GetComponentsInChildren<BuildPoint>());
			newBP.Remove(this.defaultBuildPoint);
			this.buildPoints.AddRange(newBP);

			if (!this.functionalitySetup)
				SetupFunctionality();

			// Recorded after the kinematic change above, so a body later rebuilt by
			// EnableRigidbody keeps the kinematic state the object started with.
			RecordRBInfo();

			SetupAttributes_Wrapper();
		}

		/// <summary>
		/// Start runs after every Awake, so the GUID, programming lists and build points are ready
		/// when they are broadcast and registered here.
		/// </summary>
		protected override void Start()
		{
			base.Start();
			// The GameObject is renamed to the entity name followed by the GUID in brackets, for
			// example "Crate (<guid>)", which tells apart objects that share an entity name.
			this.name = this.entityName + " (" + GUID.ToString() + ")";

			// A disabled component skips both the built-state toggles here and the indicator
			// registration below.
			if (enabled)
			{
				for (int i = 0; i < this.enableWhenBuilt.Count; i++)
				{
					this.enableWhenBuilt[i].SetActive(true);
				}

				for (int i = 0; i < this.disableWhenBuilt.Count; i++)
				{
					this.disableWhenBuilt[i].SetActive(false);
				}
			}

			// Only the peer that owns the view simulates its body; every other peer makes it
			// kinematic and follows the network.
			if (this.pView != null)
			{
				// make rb kinematic if object is not mine
				if (!this.pView.IsMine)
				{
					this.rb.isKinematic = true;
				}
			}
			else
			{
				Debug.LogWarning("Warning: PlaceableObject doesn't have a PhotonView component.");
			}

			if (PhotonNetwork.IsMasterClient)
            {
				// OthersBuffered keeps the RPC on the server, so players who join later also
				// receive the master's GUID for this object; it is sent as a string and rebuilt
				// with new Guid on the receiver.
				this.pView.RPC("ReplicateGUID", RpcTarget.OthersBuffered,
						new object[] { GUID.ToString() });
				PushEntityGUIDsToOthers();
			}

			if (PhotonNetwork.IsMasterClient )
			{
				// CheckKinematic removes itself from onLoadComplete when it runs, so each object
				// reacts to at most one load completion.
				SaveManager.Instance.onLoadComplete += CheckKinematic;

				// check for bounds if master client
				InvokeRepeating("CheckBounds", Random.Range(0f, 5f), 5f);
			}

			// Added unconditionally here; AddToNonFunctionalObjectList_Networked checks Contains
			// first, so reaching both adds the object only once.
			ObjectManager.Instance.objects.Add(this);

			if (this.alwaysAnchored)
				this.rb.isKinematic = true;


			if (enabled)
			{
				// building system operations
				for (int i = 0; i < machIns.Count; i++)
				{
					// The indicator is searched for by child name under each machine input;
					// DestroyObject removes the same objects from BuildingSystem, so both places
					// must use the same names.
					if (machIns[i].transform.Find("InputIndicator") != null) { BuildingSystem.Instance.inputIndicators.Add(machIns[i].transform.Find("InputIndicator").gameObject); }
				}

				for (int i = 0; i < machOuts.Count; i++)
				{
					if (machOuts[i].transform.Find("OutputIndicator") != null) { BuildingSystem.Instance.outputIndicators.Add(machOuts[i].transform.Find("OutputIndicator").gameObject); }
				}
			}

			// first think when placed
			ObjectManager.Instance.ApplyAllGUS(0.5f, this.transform.position, 15f);
		}

		protected override void Update()
		{
			base.Update();

		}

		/// <summary>
		/// Invoked every 5 seconds from a random start between 0 and 5 seconds on the master, so
		/// many objects do not all check in the same frame. For example, an object that falls to y
		/// = -600 has |y| = 600 &gt; 500 and is destroyed.
		/// </summary>
		void CheckBounds()
		{
			if (PhotonNetwork.IsMasterClient && (Mathf.Abs(this.transform.position.x) > horizontalLimit || Mathf.Abs(this.transform.position.z) > horizontalLimit || Mathf.Abs(this.transform.position.y) > verticalLimit))
			{
				DestroyObject();
			}
		}

		/// <summary>
		/// The order matters: subscribers are notified first, welds and the weld group come next,
		/// then pathfinding, machine indicators, inventory, batteries and programming entities, and
		/// finally the base class destroys the object with the given replicate flag.
		/// </summary>
		[PunRPC]
		public override void DestroyObject(bool replicate = true)
		{
			// call onDestroyed event
			if (this.onDestroyed != null)
				this.onDestroyed(this);



			// remove from object list
			ObjectManager.Instance.objects.Remove(this); 

			// remove from weld group
			WeldGroup cachedWeldGroup = this.currentWeldGroup;
			// A copy is iterated so the loop is not disturbed if destroying a weld changes
			// this.welds; the weld group is cached above in case destroying welds clears
			// currentWeldGroup before the illegal-member check.
			List<BaseWeld> welds = new List<BaseWeld>();
			welds.AddRange(this.welds);
			for (int i = 0; i < welds.Count; i++)
			{
				welds[i].DestroyWeld();
			}

			// redo our illegal members if we were a legal member and still part of a weld group
			if (cachedWeldGroup != null)
				cachedWeldGroup.CheckForIllegalMembers();

			// Only reached if destroying the welds left the object in a group; LeaveWeldGroup also
			// rebuilds the Rigidbody just before the object is destroyed.
			if (this.currentWeldGroup != null)
				LeaveWeldGroup();

			// possible failsafe: will cause errors when applied before loading has been completed
			this.preventGUSApply = true;
			// update AIs regarding the object removal 
			ObjectManager.Instance.ApplyAllGUS(0.5f, this.transform.position, 15f);

			// remove from machine list
			for (int i = 0; i < machIns.Count; i++)
			{
				// Mirrors the registration in Start so that BuildingSystem keeps no references to
				// indicators of a destroyed object.
				if (machIns[i].transform.Find("InputIndicator") != null) { BuildingSystem.Instance.inputIndicators.Remove(machIns[i].transform.Find("InputIndicator").gameObject); }
			}

			for (int i = 0; i < machOuts.Count; i++)
			{
				if (machOuts[i].transform.Find("OutputIndicator") != null) { BuildingSystem.Instance.outputIndicators.Remove(machOuts[i].transform.Find("OutputIndicator").gameObject); }
			}

			// Inventory contents are moved out and batteries are dropped before base.DestroyObject
			// runs, while the components holding them still exist.
			if (GetComponent<ObjectInventory>() != null) { GetComponent<ObjectInventory>().MoveItemsToInventory(); }

			if (GetComponentInChildren<BatteryPort>()) { GetComponentInChildren<BatteryPort>().DropBatteries(); }

			// guid/programming stuff
			for (int i = 0; i < this.variables.Count; i++)
			{
				// Each programming entity is told to tear itself down, so its own references
				// elsewhere can be cleared before the object goes.
				this.variables[i].DestroyVariable();
			}

			for (int i = 0; i < this.functions.Count; i++)
			{
				this.functions[i].DestroyFunction();
			}

			for (int i = 0; i < this.events.Count; i++)
			{
				this.events[i].DestroyEvent();
			}

			for (int i = 0; i < this.computerport_inputs.Count; i++)
			{
				this.computerport_inputs[i].DestroyPort();
			}

			for (int i = 0; i < this.computerport_outputs.Count; i++)
			{
				this.computerport_outputs[i].DestroyPort();
			}
			
			// destory object
			base.DestroyObject(replicate);
		}


		/// <summary>
		/// Empty hook for derived classes; nothing in this class calls it.
		/// </summary>
		public virtual void ResetObjectForCreation()
		{

		}


		/// <summary>
		/// Adds power lines to the base attributes only when a PowerObject sits on the same
		/// GameObject; a power object can get both a consumption and a production line.
		/// </summary>
		protected override void SetupAttributes()
		{

			base.SetupAttributes();

			if (GetComponent<PowerObject>() != null)
			{
				PowerObject powerObj = GetComponent<PowerObject>();


				// Static modes are labelled as usage and production, dynamic modes as charge and
				// discharge rate; each of the four modes is checked independently.
				if (powerObj.pConsumptionMode == PowerConsumptionMode.Static)
				{
					objectAttributes.Add(new ObjectAttribute(ObjectManager.Instance.attributeIcon_Power, "Power usage: " + GetComponent<PowerObject>().pMaxConsumption + "<sprite=\"PowerIcon_Text\" index=0>/ hour",
						new Color32(255,165,0,255)));
				}

				if (powerObj.pProductionMode == PowerProductionMode.Static)
				{
					objectAttributes.Add(new ObjectAttribute(ObjectManager.Instance.attributeIcon_Power, "Power production: " + GetComponent<PowerObject>().pMaxProduction + "<sprite=\"PowerIcon_Text\" index=0>/ hour",
						new Color32(255, 165, 0, 255)));
				}

				if (powerObj.pConsumptionMode == PowerConsumptionMode.Dynamic)
				{
					objectAttributes.Add(new ObjectAttribute(ObjectManager.Instance.attributeIcon_Power, "Max charge rate: " + GetComponent<PowerObject>().pMaxConsumption + "<sprite=\"PowerIcon_Text\" index=0>/ hour",
						new Color32(255, 165, 0, 255)));
				}

				if (powerObj.pProductionMode == PowerProductionMode.Dynamic)
				{
					objectAttributes.Add(new ObjectAttribute(ObjectManager.Instance.attributeIcon_Power, "Max discharge rate: " + GetComponent<PowerObject>().pMaxProduction + "<sprite=\"PowerIcon_Text\" index=0>/ hour",
						new Color32(255, 165, 0, 255)));
				}
			}
		}

		/// <summary>
		/// Set by DestroyObject just before it requests a graph update, so a later ApplyGUS call on
		/// this object does nothing.
		/// </summary>
		bool preventGUSApply = false;
		/// <summary>
		/// Applies every GraphUpdateScene component found on this object and its children, in the
		/// order GetComponentsInChildren returns them.
		/// </summary>
		public void ApplyGUS()
		{
			if (this.preventGUSApply)
				return;

			GraphUpdateScene[] gus = GetComponentsInChildren<GraphUpdateScene>();
			foreach (GraphUpdateScene scene in gus)
				scene.Apply();
		}

		/// <summary>
		/// Frees the master's body after a load only when the object is neither in a weld group nor
		/// holding a weld, undoing the kinematic state Awake forced during loading.
		/// </summary>
		protected void CheckKinematic()
		{
			SaveManager.Instance.onLoadComplete -= CheckKinematic;

			// should not be kinematic if not a member of a weld group and has no welds
			if (this.currentWeldGroup == null && this.welds.Count == 0)
			{
				this.rb.isKinematic = false;
			}
		}


		/// <summary>
		/// Derived classes override this to build their programming entities; an override should
		/// set functionalitySetup (for example by calling this base version) so Awake and Load do
		/// not run it a second time.
		/// </summary>
		protected virtual void SetupFunctionality()
		{
			this.functionalitySetup = true;
		}


		/// <summary>
		/// Duplicates are refused with a warning, so each function keeps a single position and its
		/// index stays valid in the networking RPCs; AddEvent and AddVariable follow the same rule.
		/// </summary>
		public void AddFunction(MFunction func)
		{
			if (this.functions.Contains(func))
			{
				Debug.LogWarning("MFunction is already in function list!");
				return;
			}

			this.functions.Add(func);
		}

		public void AddEvent(MEvent _event)
		{
			if (this.events.Contains(_event))
			{
				Debug.LogWarning("MEvent is already in event list!");
				return;
			}

			this.events.Add(_event);
		}

		public void AddVariable(MVariableBase _var)
		{
			if (this.variables.Contains(_var))
			{
				Debug.LogWarning("MVariable is already in variable list!");
				return;
			}

			this.variables.Add(_var);
		}

		/// <summary>
		/// These return -1 when the entry is not in the list, as List.IndexOf does.
		/// </summary>
		public int GetVariableIndex(MVariableBase var) { return this.variables.IndexOf(var); }
		public int GetFunctionIndex(MFunction func) { return this.functions.IndexOf(func); }
		public int GetEventIndex(MEvent _event) { return this.events.IndexOf(_event); }

		/// <summary>
		/// A linear scan that returns the first function whose name matches; if two share a name,
		/// later ones are never found by name.
		/// </summary>
		public MFunction GetFunctionByName(string name)
		{
			for (int i = 0; i < functions.Count; i++) { if (this.functions[i].pFunctionName == name) { return functions[i]; } }

			return null;
		}

		/// <summary>
		/// Only the upper bound is checked, so callers must pass an index of zero or more; an index
		/// at or past the end returns null. The event and variable versions below behave the same
		/// way.
		/// </summary>
		public MFunction GetFunctionByIndex(int index)
        {
			if (functions.Count > index)
				return functions[index];

			return null;
		}

		public MEvent GetEventByName(string name)
		{
			for (int i = 0; i < events.Count; i++) { if (this.events[i].pEventName == name) { return events[i]; } }

			return null;
		}
		public MEvent GetEventByIndex(int index)
		{
			if (events.Count > index)
				return events[index];

			return null;
		}

		public MVariableBase GetVariableByName(string name)
		{
			for (int i = 0; i < variables.Count; i++) { if (this.variables[i].pVariableName == name) { return variables[i]; } }

			return null;
		}

		public MVariableBase GetVariableByIndex(int index)
		{
			if (variables.Count > index)
				return variables[index];

			return null;
		}

		/// <summary>
		/// In this class the owner index is ignored and the variable is looked up only by its
		/// position in this object's list; overrides can use varOwnerIndex to look in other owners.
		/// </summary>
		public virtual MVariableBase FindVariable(int varOwnerIndex, int varIndex)
        {
			return GetVariableByIndex(varIndex);
		}


		/// <summary>
		/// The receiver resolves the sent number with GetFunctionByIndex, so it has to be the
		/// function's position in this object's functions list on every peer; RpcTarget.All runs it
		/// on the sender too.
		/// </summary>
		public void ReplicateFunctionExecute(MFunction func)
		{
			pView.RPC("ReceiveFunctionExecute", RpcTarget.All, func.GetFunctionIndex());
		}

		/// <summary>
		/// A missing index only logs a warning, so a peer whose function list is shorter skips the
		/// execution without failing.
		/// </summary>
		[PunRPC]
		public void ReceiveFunctionExecute(int functionIndex)
		{
			var func = GetFunctionByIndex(functionIndex);
			if (func != null)
				func.Execute_Internal();
			else
				Debug.LogWarning("ReplicateFunctionExecute: could not find function");
		}


		/// <summary>
		/// Like ReplicateFunctionExecute, the event is identified by its position in the events
		/// list and the RPC also runs on the sender.
		/// </summary>
		public void ReplicateEventInvoke(MEvent func)
		{
			pView.RPC("ReceiveEventInvoke", RpcTarget.All, func.GetEventIndex());
		}

		[PunRPC]
		public void ReceiveEventInvoke(int eventIndex)
		{
			var _eventObj = GetEventByIndex(eventIndex);
			if (_eventObj != null)
				_eventObj.InvokeEvent_Internal();
			else
				Debug.LogWarning("ReceiveEventInvoke: could not find event!");
		}

		/// <summary>
		/// rpcTarget -1 sends to every other player; any other value is treated as an actor number
		/// and passed to CurrentRoom.GetPlayer to send to one player.
		/// </summary>
		public void ReplicateVariableValue(int rpcTarget, int varType, int ownerEntityIndex, int varIndex, object value)
        {
			if (rpcTarget == -1) { pView.RPC("ReceiveVariableValue", RpcTarget.Others, varType, ownerEntityIndex, varIndex , value); }
			else { pView.RPC("ReceiveVariableValue", PhotonNetwork.CurrentRoom.GetPlayer(rpcTarget), varType, ownerEntityIndex, varIndex, value); }
        }

		public void ReplicateVariableValue_MDynamic(int rpcTarget, int varType, int ownerEntityIndex, int varIndex, int specVarType, object specVarValue)
        {
			if (rpcTarget == -1)
				pView.RPC("ReceiveVariableValue_MDynamic", RpcTarget.Others, varType, ownerEntityIndex, varIndex, specVarType, specVarValue);
			else
				pView.RPC("ReceiveVariableValue_MDynamic", PhotonNetwork.CurrentRoom.GetPlayer(rpcTarget), varType, ownerEntityIndex, varIndex, specVarType, specVarValue);
		}

		/// <summary>
		/// varType is received but not used; the branch is chosen from the runtime type of the
		/// variable found.
		/// </summary>
		[PunRPC]
		protected void ReceiveVariableValue(int varType, int ownerEntityIndex, int varIndex, object value)
        {
			var _var = FindVariable(ownerEntityIndex, varIndex);

			Debug.LogError("Received variable value");

			if (_var == null) return;


			
            // The casts unbox the value, so the sender must send the exact type each branch
            // expects: an int for colour, bool, double for number, float for percentage and string
            // for text; for example, a number sent as a float fails the cast to double.
            if(_var is Game.Programming.MVariable_Color)
            {
				((MVariable_Color)_var).SetValue((Game.Programming.MColor)((int)value), false);
            }
            else if (_var is Game.Programming.MVariable_Conditional)
            {
				((MVariable_Conditional)_var).SetValue((bool)value, false);
            }
            else if (_var is Game.Programming.MVariable_Number)
            {
				((MVariable_Number)_var).SetValue((double)value, false);
            }
            else if (_var is Game.Programming.MVariable_Percentage)
            {
				((MVariable_Percentage)_var).SetValue((float)value, false);
            }
			else if (_var is Game.Programming.MVariable_Text)
			{
				((MVariable_Text)_var).SetValue((string)value, false);
			}
            else
            {
				Debug.LogWarning("ReceiveVariableValue: no case for variable of type '" + _var.GetType() + "'");
            }


				
		}
		/// <summary>
		/// The specified type is set before the value, so SetValue runs with the type the sender
		/// had; specVarType is converted with ProgrammingManager.IntToVariableType.
		/// </summary>
		[PunRPC]
		protected void ReceiveVariableValue_MDynamic(int varType, int ownerEntityIndex, int varIndex, int specVarType, object specVarValue)
        {
			var _var = FindVariable(ownerEntityIndex, varIndex);

			if (_var == null) return;

			if(_var is Game.Programming.MVariable_Dynamic)
            {
				((MVariable_Dynamic)_var).SetSpecifiedType(ProgrammingManager.Instance.IntToVariableType(specVarType));
				((MVariable_Dynamic)_var).SetValue(specVarValue, false);
            }
            else
            {
				Debug.LogWarning("ReceiveVariableValue: no case for variable of type '" + _var.GetType() + "'");
			}
		}


		/// <summary>
		/// Uses the same target convention as ReplicateVariableValue: -1 for all others, otherwise
		/// an actor number.
		/// </summary>
		public void ReplicateVariableLinkPriority(int rpcTarget, int ownerEntityIndex, int varIndex, bool linkHasPriority)
        {
			if (rpcTarget == -1) { pView.RPC("ReceiveVariableLinkPriority", RpcTarget.Others, ownerEntityIndex, varIndex, linkHasPriority); }
			else { pView.RPC("ReceiveVariableLinkPriority", PhotonNetwork.CurrentRoom.GetPlayer(rpcTarget), ownerEntityIndex, varIndex, linkHasPriority); }
		}

		[PunRPC]
		protected void ReceiveVariableLinkPriority(int ownerEntityIndex, int varIndex, bool linkHasPriority)
        {
			var _var = FindVariable(ownerEntityIndex, varIndex);

			if (_var == null) return;

			_var.linkHasPriority = linkHasPriority;
		}


		// GUID STUFF
		[PunRPC]
		protected void ReplicateGUID(string _GUID)
        {
			// Deregistering before changing the GUID and registering after keeps GUIDManager's
			// entry matched to the current value; SetGUID and SetObjectData follow the same order.
			GUIDManager.Instance.DeregisterObject(this);
			this.GUID = new System.Guid(_GUID);
			GUIDManager.Instance.RegisterObject(this);
        }

		/// <summary>
		/// Unlike ReplicateGUID, this also renames the GameObject, and it is a local change that
		/// sends nothing over the network.
		/// </summary>
		public void SetGUID(System.Guid newGUID)
        {
			GUIDManager.Instance.DeregisterObject(this);
			this.GUID = newGUID;
			GUIDManager.Instance.RegisterObject(this);

			this.name = this.entityName + "(" + GUID.ToString() + ")";
		}



		/// <summary>
		/// Contains is checked first so an object that Start has already added is not listed twice.
		/// </summary>
		[PunRPC]
		protected void AddToNonFunctionalObjectList_Networked()
        {
			if (ObjectManager.Instance.objects.Contains(this))
				return;

			ObjectManager.Instance.objects.Add(this);
        }



		// PHOTON NETWORK FUNCTIONS
		[PunRPC]
		public virtual void PushObjectDataToPlayer(int playerID)
		{
			// Sends the full state to one player: entity GUIDs and their replicated values first,
			// object data last, so the receiver's entities already carry the right GUIDs before
			// SetObjectData runs. An unknown actor number only logs a warning.
			Photon.Realtime.Player p = PhotonNetwork.CurrentRoom.GetPlayer(playerID);

			if (p != null)
			{
				// 0 is the no-group value; SetObjectData on the receiver skips joining a weld
				// group when it sees it.
				int group_viewID = 0;

				if (this.currentWeldGroup != null)
				{
					group_viewID = this.currentWeldGroup.photonView.ViewID;
				}

				bool hasRB = (GetComponent<Rigidbody>() != null);
				
				// push entity guids
                for (int i = 0; i < variables.Count; i++)
                {
					// The GUID RPC goes out before Replicate for the same variable, so the
					// receiver has already renamed the entity when its value arrives.
					pView.RPC("SetEntityGUID", p, new object[] { (int)EntityGUIDType.Variable, i, variables[i].GUID.ToString() });
					variables[i].Replicate(playerID);
					variables[i].ReplicateLinkPriority(playerID);
				}

				for (int i = 0; i < functions.Count; i++)
				{
					pView.RPC("SetEntityGUID", p, new object[] { (int)EntityGUIDType.Function, i, functions[i].GUID.ToString() });
					functions[i].Replicate(playerID);
				}

				for (int i = 0; i < events.Count; i++)
				{
					pView.RPC("SetEntityGUID", p, new object[] { (int)EntityGUIDType.Event, i, events[i].GUID.ToString() });
					events[i].Replicate(playerID);
				}

				for (int i = 0; i < computerport_inputs.Count; i++)
				{
					pView.RPC("SetEntityGUID", p, new object[] { (int)EntityGUIDType.Port_Input, i, computerport_inputs[i].GUID.ToString() });
				}

				for (int i = 0; i < computerport_outputs.Count; i++)
				{
					pView.RPC("SetEntityGUID", p, new object[] { (int)EntityGUIDType.Port_Output, i, computerport_outputs[i].GUID.ToString() });
				}


				// push object data
				pView.RPC("SetObjectData", p,
					new object[] { hasRB, group_viewID, GUID.ToString() , currentHealth });
			}
			else
			{
				Debug.LogWarning("Player not found");
			}
		}

		/// <summary>
		/// Sends only GUIDs, not values, to all other players; called from Start on the master so
		/// peers align their entities with the master's GUIDs.
		/// </summary>
		protected void PushEntityGUIDsToOthers()
        {
			// push entity guids
			for (int i = 0; i < variables.Count; i++)
			{
				pView.RPC("SetEntityGUID", RpcTarget.Others, new object[] { (int)EntityGUIDType.Variable, i, variables[i].GUID.ToString() });
			}

			for (int i = 0; i < functions.Count; i++)
			{
				pView.RPC("SetEntityGUID", RpcTarget.Others, new object[] { (int)EntityGUIDType.Function, i, functions[i].GUID.ToString() });
			}

			for (int i = 0; i < events.Count; i++)
			{
				pView.RPC("SetEntityGUID", RpcTarget.Others, new object[] { (int)EntityGUIDType.Event, i, events[i].GUID.ToString() });
			}

			for (int i = 0; i < computerport_inputs.Count; i++)
			{
				pView.RPC("SetEntityGUID", RpcTarget.Others, new object[] { (int)EntityGUIDType.Port_Input, i, computerport_inputs[i].GUID.ToString() });
			}

			for (int i = 0; i < computerport_outputs.Count; i++)
			{
				pView.RPC("SetEntityGUID", RpcTarget.Others, new object[] { (int)EntityGUIDType.Port_Output, i, computerport_outputs[i].GUID.ToString() });
			}
		}

		/// <summary>
		/// index is a position in the list for that entity type, so sender and receiver must hold
		/// the same entities in the same order; an unknown entityType is ignored.
		/// </summary>
		[PunRPC]
		protected void SetEntityGUID(int entityType, int index, string guid)
        {
			// set function guids
			if(entityType == (int)EntityGUIDType.Function)
            {
				functions[index].SetGuid(new System.Guid(guid));
            }
			else if (entityType == (int)EntityGUIDType.Event)
			{
				events[index].SetGuid(new System.Guid(guid));
			}
			else if (entityType == (int)EntityGUIDType.Variable)
			{
				variables[index].SetGuid(new System.Guid(guid));
			}
			else if (entityType == (int)EntityGUIDType.Port_Input)
			{
				computerport_inputs[index].SetGuid(new System.Guid(guid));
			}
			else if (entityType == (int)EntityGUIDType.Port_Output)
			{
				computerport_outputs[index].SetGuid(new System.Guid(guid));
			}
		}


		// the server sends this out because clients don't always receive the message when it's pushed by a non-server client.
		[PunRPC]
		public void PushObjectDataToOthers()
		{
			// Carries the same four values as PushObjectDataToPlayer, but without entity GUIDs and
			// to every other player.
			int group_viewID = 0;

			if (this.currentWeldGroup != null)
			{
				group_viewID = this.currentWeldGroup.photonView.ViewID;
			}

			bool hasRB = (GetComponent<Rigidbody>() != null);
			pView.RPC("SetObjectData", RpcTarget.Others,
				new object[] { hasRB, group_viewID, GUID.ToString() , currentHealth});
		}


		/// <summary>
		/// Applies state sent by PushObjectDataToPlayer or PushObjectDataToOthers; the rigidbody is
		/// dropped first when the sender has none, and the weld group is joined without
		/// recalculating its physics.
		/// </summary>
		[PunRPC]
		protected void SetObjectData(bool hasRigidbody, int weldGroup_PhotonID, string guid, float health)
		{
			if (!hasRigidbody)
				DisableRigidbody();

			GUIDManager.Instance.DeregisterObject(this);
			this.GUID = new System.Guid(guid);
			GUIDManager.Instance.RegisterObject(this);

			this.currentHealth = health;

			// adds itself to the designated weld group
			if (weldGroup_PhotonID != 0)
			{
				// updateGroup is false, so the receiving group's physics is not recalculated for
				// this member here.
				AddToWeldGroup(weldGroup_PhotonID, false);
			}

			ObjectDataReceived();
		}

		/// <summary>
		/// Empty hook run at the end of SetObjectData, once the GUID, health and weld group have
		/// been applied.
		/// </summary>
		protected virtual void ObjectDataReceived()
        {

        }


		//Save Functions
		public virtual void GenerateSaveFiles()
		{
			// Velocity stays zero when there is no cached Rigidbody, for example while the object
			// is welded.
			Vector3 velocity = Vector3.zero;
			Vector3 angularVelocity = Vector3.zero;
			
			if (this.rb != null)
            {
				velocity = this.rb.velocity;
				angularVelocity = this.rb.angularVelocity;
            }

			// Health is stored as a percentage of maxHealth: 40 of 80 is saved as 50, and Load
			// turns 50 back into half of whatever maxHealth is at load time.
			PlaceableObject_Save save = new PlaceableObject_Save(this.entityName, this.GUID.ToString(),this.objectType, this.prefabAssetPath, this.transform.position, this.transform.rotation,
				velocity, angularVelocity, (currentHealth / maxHealth) * 100 );

			saveString = JsonUtility.ToJson(save, true);
		}

		/// <summary>
		/// Writes this object's folder under parentPath and adds each path it writes to
		/// SaveManager.validPaths; GenerateSaveFiles must run first for objectinfo to hold current
		/// data.
		/// </summary>
		public override void Save(string parentPath)
		{
			// The folder is named from the entity name plus the first six GUID characters, so
			// "Crate" with a GUID starting "1a2b3c" gives "Crate 1a2b3c" after
			// GenerateFilesafeName_IgnoreDupes.
			string objFolderName = SaveManager.Instance.GenerateFilesafeName_IgnoreDupes(this.entityName + " " + this.GUID.ToString().Substring(0, 6));
			string objPath = Path.Combine(parentPath, objFolderName);

			// create directory
			SaveManager.Instance.CreateDirectory(objPath);
			SaveManager.Instance.validPaths.Add(objPath);

			// create and write the save data
			string pathString = Path.Combine(objPath, "objectinfo" + SaveManager.Instance.pSaveFileExtension);
			SaveManager.Instance.validPaths.Add(pathString);
			// The file is written only when the JSON has changed since the last load or write, or
			// when the file is missing; in both cases originalSaveString is updated to match.
			if (this.saveString != this.originalSaveString || !System.IO.File.Exists(pathString))
			{
				this.originalSaveString = this.saveString;

				SaveManager.Instance.WriteFile(pathString, this.saveString);
			}


			// The inventory, machine links, programming data and any fuel tank, battery port or
			// coal hopper found in children each write into the same object folder.
			SaveInventory(objPath);

			SaveMachIOs(objPath);

			// programming save
			SaveFunctionality(objPath);

			// save fueltank data if available on this object
			if (GetComponentInChildren<NewFuelTank>() != null)
			{
				GetComponentInChildren<NewFuelTank>().Save(objPath);
			}

			if (GetComponentInChildren<BatteryPort>() != null)
			{
				GetComponentInChildren<BatteryPort>().Save(objPath);
			}

			if (GetComponentInChildren<CoalHopper_Independent>() != null)
			{
				GetComponentInChildren<CoalHopper_Independent>().Save(objPath);
			}
		}

		/// <summary>
		/// Creates the four programming folders even when their lists are empty, and adds them to
		/// validPaths; input and output ports share the ComputerPorts folder.
		/// </summary>
		public virtual void SaveFunctionality(string parentPath)
        {
			// create variables dir
			string varPath = Path.Combine(parentPath, "Variables");
			SaveManager.Instance.CreateDirectory(varPath);
			SaveManager.Instance.validPaths.Add(varPath);

			for (int i = 0; i < this.variables.Count; i++)
			{
				this.variables[i].Save(varPath);
			}


			// create functions dir
			string funcPath = Path.Combine(parentPath, "Functions");
			SaveManager.Instance.CreateDirectory(funcPath);
			SaveManager.Instance.validPaths.Add(funcPath);

			for (int i = 0; i < this.functions.Count; i++)
			{
				this.functions[i].Save(funcPath);
			}


			// create events dir
			string eventPath = Path.Combine(parentPath, "Events");
			SaveManager.Instance.CreateDirectory(eventPath);
			SaveManager.Instance.validPaths.Add(eventPath);

			for (int i = 0; i < this.events.Count; i++)
			{
				this.events[i].Save(eventPath);
			}

			// create computerports dir
			string portPath = Path.Combine(parentPath, "ComputerPorts");
			SaveManager.Instance.CreateDirectory(portPath);
			SaveManager.Instance.validPaths.Add(portPath);

			for (int i = 0; i < this.computerport_inputs.Count; i++)
			{
				this.computerport_inputs[i].Save(portPath);
			}

			for (int i = 0; i < this.computerport_outputs.Count; i++)
			{
				this.computerport_outputs[i].Save(portPath);
			}
		}

		/// <summary>
		/// Writes one JSON file per occupied slot, named InputSlot_i, FuelSlot and OutputSlot_i,
		/// where i is the slot's position; an IOException on a file only logs a warning and that
		/// file is not added to validPaths.
		/// </summary>
		public virtual void SaveInventory(string parentPath)
        {
			if (!GetComponent<ObjectInventory>())
				return;

			string slotDataPath = Path.Combine(parentPath, "ObjectInventory");
			if (!System.IO.Directory.Exists(slotDataPath))
				System.IO.Directory.CreateDirectory(slotDataPath);

			SaveManager.Instance.validPaths.Add(slotDataPath);

			ObjectInventory inventory = GetComponent<ObjectInventory>();
			for (int i = 0; i < inventory.pInputSlots.Count; i++)
			{
				string slotC_S = string.Empty;
				// Empty slots get no file and no validPaths entry, so only occupied slots are
				// written.
				if (inventory.pInputSlots[i].storedItem != null)
				{
					ObjectInventorySlot_Save saveFile = new ObjectInventorySlot_Save(i, (int)ObjectInventory.ObjectInfoSlotType.Input,
								inventory.pInputSlots[i].storedItem.objectAssetPath, inventory.pInputSlots[i].storedItem.amount, inventory.pInputSlots[i].storedItem.durability);

					slotC_S = JsonUtility.ToJson(saveFile, true);
					try
					{
						System.IO.File.WriteAllText(Path.Combine(slotDataPath, "InputSlot_" + i + SaveManager.Instance.pSaveFileExtension), slotC_S);
						SaveManager.Instance.validPaths.Add(Path.Combine(slotDataPath, "InputSlot_" + i + SaveManager.Instance.pSaveFileExtension));
					}
					catch (IOException) { Debug.LogWarning("Error saving text file: System.IO.IOException"); }
				}
			}

			// The fuel slot always saves as slot 0 and also records activeFuelRemaining from the
			// inventory.
			if (inventory.pFuelSlot != null && inventory.pFuelSlot.storedItem != null)
			{
				ObjectInventorySlot_Save saveFile = new ObjectInventorySlot_Save(0, (int)ObjectInventory.ObjectInfoSlotType.Fuel,
							inventory.pFuelSlot.storedItem.objectAssetPath, inventory.pFuelSlot.storedItem.amount, inventory.pFuelSlot.storedItem.durability);
				saveFile.activeFuelRemaining = inventory.activeFuelRemaining;

				string slotC_S = JsonUtility.ToJson(saveFile, true);
				try
				{
					System.IO.File.WriteAllText(Path.Combine(slotDataPath, "FuelSlot" + SaveManager.Instance.pSaveFileExtension), slotC_S);
					SaveManager.Instance.validPaths.Add(Path.Combine(slotDataPath, "FuelSlot" + SaveManager.Instance.pSaveFileExtension));
				}
				catch (IOException) { Debug.LogWarning("Error saving text file: System.IO.IOException"); }
			}


			for (int i = 0; i < inventory.pOutputSlots.Count; i++)
			{
				string slotC_S = string.Empty;
				if (inventory.pOutputSlots[i].storedItem != null)
				{
					ObjectInventoryOutputSlot_Save saveFile = new ObjectInventoryOutputSlot_Save(i, (int)ObjectInventory.ObjectInfoSlotType.Output,
								inventory.pOutputSlots[i].storedItem.objectAssetPath, inventory.pOutputSlots[i].storedItem.amount, inventory.pOutputSlots[i].storedItem.durability, inventory.pOutputSlots[i].selectedRecipeAssetPath);


					slotC_S = JsonUtility.ToJson(saveFile, true);
					try
					{
						System.IO.File.WriteAllText(Path.Combine(slotDataPath, "OutputSlot_" + i + SaveManager.Instance.pSaveFileExtension), slotC_S);
						SaveManager.Instance.validPaths.Add(Path.Combine(slotDataPath, "OutputSlot_" + i + SaveManager.Instance.pSaveFileExtension));
					}
					catch (IOException) { Debug.LogWarning("Error saving text file: System.IO.IOException"); }
				}
			}
		}

		/// <summary>
		/// Reads every file in the folder as a string and queues it in ObjectInventory.saveFiles
		/// without parsing; the inventory parses them itself.
		/// </summary>
		protected void LoadInventory(string slotContainerPath)
        {
			if (!GetComponent<ObjectInventory>())
				return;

			DirectoryInfo parentDirectory = new DirectoryInfo(slotContainerPath);
			FileInfo[] saveFiles = parentDirectory.GetFiles();
			for (int i = 0; i < saveFiles.Length; i++)
			{
				string saveString = System.IO.File.ReadAllText(saveFiles[i].FullName);

				// add file to be loaded by the inventory
				GetComponent<ObjectInventory>().saveFiles.Add(saveString);
			}
		}
		/// <summary>
		/// Each linked end is written as its own position, the GUID of the PlaceableObject that
		/// owns the other end, and that end's position in that object's list; unlinked entries
		/// produce no file, so a link between two objects is written by both of them.
		/// </summary>
		public virtual void SaveMachIOs(string parentPath)
		{
			if(machIns.Count == 0 && machOuts.Count == 0)
				return;

			if(machIns.Count > 0)
            {
				// create machine input save dir
				string machInsPath = Path.Combine(parentPath, "MachineInputs");
				if (!System.IO.Directory.Exists(machInsPath))
					System.IO.Directory.CreateDirectory(machInsPath);

				SaveManager.Instance.validPaths.Add(machInsPath);

				for (int i = 0; i < this.machIns.Count; i++)
				{
					if (machIns[i].linkedOutput == null)
						continue;

					// For example, machIns[1] linked to machOuts[2] of object G is written as
					// MachineInput_1 holding index 1, G's GUID and linked index 2.
					MachineIO_Save machInSave = new MachineIO_Save(i, machIns[i].linkedOutput.GetComponentInParent<PlaceableObject>().GUID.ToString(),
										machIns[i].linkedOutput.GetComponentInParent<PlaceableObject>().machOuts.IndexOf(machIns[i].linkedOutput));

					string saveString = JsonUtility.ToJson(machInSave, true);

					try
					{
						System.IO.File.WriteAllText(Path.Combine(machInsPath, "MachineInput_" + i + SaveManager.Instance.pSaveFileExtension), saveString);
						SaveManager.Instance.validPaths.Add(Path.Combine(machInsPath, "MachineInput_" + i + SaveManager.Instance.pSaveFileExtension));
					}
					catch (IOException) { Debug.LogWarning("Error saving text file: System.IO.IOException"); }
				}
			}

			if (machOuts.Count > 0)
			{
				// create machine output save dir
				string machOutsPath = Path.Combine(parentPath, "MachineOutputs");
				if (!System.IO.Directory.Exists(machOutsPath))
					System.IO.Directory.CreateDirectory(machOutsPath);

				SaveManager.Instance.validPaths.Add(machOutsPath);

				for (int i = 0; i < this.machOuts.Count; i++)
				{
					if (machOuts[i].linkedInput == null)
						continue;

					MachineIO_Save machOutSave = new MachineIO_Save(i, machOuts[i].linkedInput.GetComponentInParent<PlaceableObject>().GUID.ToString(),
										machOuts[i].linkedInput.GetComponentInParent<PlaceableObject>().machIns.IndexOf(machOuts[i].linkedInput));

					string saveString = JsonUtility.ToJson(machOutSave, true);

					try
					{
						System.IO.File.WriteAllText(Path.Combine(machOutsPath, "MachineOutput_" + i + SaveManager.Instance.pSaveFileExtension), saveString);
						SaveManager.Instance.validPaths.Add(Path.Combine(machOutsPath, "MachineOutput_" + i + SaveManager.Instance.pSaveFileExtension));
					}
					catch (IOException) { Debug.LogWarning("Error saving text file: System.IO.IOException"); }
				}
			}
		}

		/// <summary>
		/// Each file is parsed locally only to skip invalid JSON, then the raw string is sent to
		/// every peer, including this one, which parse it again in ParseMachineIOSave.
		/// </summary>
		protected void LoadMachIOs(string machInsPath, string machOutsPath)
        {
			if(Directory.Exists(machInsPath))
			{
				DirectoryInfo parentDirectory = new DirectoryInfo(machInsPath);
				FileInfo[] machInFiles = parentDirectory.GetFiles();
				for (int i = 0; i < machInFiles.Length; i++)
				{
					string saveString = System.IO.File.ReadAllText(machInFiles[i].FullName);


					MachineIO_Save loadedData = null;
					try
					{
						loadedData = JsonUtility.FromJson<MachineIO_Save>(saveString);
					}
					catch (System.ArgumentException) { continue; }
					if (loadedData == null) { continue; }

					// true marks the file as describing one of this object's inputs; the output
					// loop below sends false.
					pView.RPC("ParseMachineIOSave", RpcTarget.All, saveString, true);
				}
			}

			if (Directory.Exists(machOutsPath))
			{
				DirectoryInfo parentDirectory = new DirectoryInfo(machOutsPath);
				FileInfo[] machInFiles = parentDirectory.GetFiles();
				for (int i = 0; i < machInFiles.Length; i++)
				{
					string saveString = System.IO.File.ReadAllText(machInFiles[i].FullName);

					

					MachineIO_Save loadedData = null;
					try
					{
						loadedData = JsonUtility.FromJson<MachineIO_Save>(saveString);
					}
					catch (System.ArgumentException) { continue; }
					if (loadedData == null) { continue; }


					pView.RPC("ParseMachineIOSave", RpcTarget.All, saveString, false);
				}
			}
		}

		/// <summary>
		/// Repeats the parse check for strings that arrive over the network, then routes to the
		/// input or output handler using the flag sent along.
		/// </summary>
		[PunRPC]
		protected void ParseMachineIOSave(string saveString, bool isInput)
        {
			MachineIO_Save loadedData = null;
			try
			{
				loadedData = JsonUtility.FromJson<MachineIO_Save>(saveString);
			}
			catch (System.ArgumentException) { return; }
			if (loadedData == null) { return; }

			if (isInput)
				ParseMachineInputSave(loadedData);
			else
				ParseMachineOutputSave(loadedData);
		}

		/// <summary>
		/// A saved index past the end of machIns is dropped silently; the linked object is found
		/// through GUIDManager, so it must already be registered when this runs.
		/// </summary>
		protected void ParseMachineInputSave(MachineIO_Save loadedSave)
        {
			// verify saved data
			if (this.machIns.Count <= loadedSave.ioIndex)
			{
				return;
			}

			// try and load the object that is supposed to be linked to this object first
			PlaceableObject obj = GUIDManager.Instance.GetObject<PlaceableObject>(new System.Guid(loadedSave.linkedIOObjectGUID));
			if (obj == null)
			{
				Debug.LogWarning("Could not find MachIO parent object!");
			}
			else if (obj.machOuts.Count > loadedSave.linkedIOIndex)
			{
				this.machIns[loadedSave.ioIndex].SetLinkedOutput(obj.machOuts[loadedSave.linkedIOIndex]);
			}
			else
			{
				Debug.LogWarning("Linked MachIO index out of range!");
			}
		}

		/// <summary>
		/// Mirror of ParseMachineInputSave for outputs: it checks machOuts, then links to an entry
		/// in the other object's machIns.
		/// </summary>
		protected void ParseMachineOutputSave(MachineIO_Save loadedSave)
        {
			// verify saved data
			if (this.machOuts.Count <= loadedSave.ioIndex)
			{
				return;
			}

			// try and load the object that is supposed to be linked to this object first
			PlaceableObject obj = GUIDManager.Instance.GetObject<PlaceableObject>(new System.Guid(loadedSave.linkedIOObjectGUID));
			if (obj == null)
			{
				Debug.LogWarning("Could not find MachIO parent object!");
			}
			else if (obj.machIns.Count > loadedSave.linkedIOIndex)
			{
				this.machOuts[loadedSave.ioIndex].SetLinkedInput(obj.machIns[loadedSave.linkedIOIndex]);
			}
			else
			{
				Debug.LogWarning("Linked MachIO index out of range!");
			}
		}

		/// <summary>
		/// Restores the transform, prefab path, velocity, health and component data from the
		/// object's folder; objects loaded as a creation keep their own velocity, health, fuel,
		/// battery and hopper state.
		/// </summary>
		public override void Load(string loadedString, string pathToObjectFolder)
		{
			base.Load(loadedString, pathToObjectFolder);

			PlaceableObject_Save objectData = null;
			try
			{
				objectData = JsonUtility.FromJson<PlaceableObject_Save>(loadedString);
			}
			catch (System.ArgumentException)
			{
				Debug.LogWarning("PlaceableObject Load: Save file invalid. Object won't be loaded");
				return;
			}

			this.pathToSaveFolder = pathToObjectFolder;
			this.originalSaveString = loadedString;

			// The position and rotation are applied even when loadedAsCreation is set.
			this.transform.position = objectData.position;
			this.transform.rotation = objectData.rotation;
			this.prefabAssetPath = objectData.objectPrefabAssetPath;

			// The Rigidbody is looked up fresh here rather than through rb.
			if (GetComponent<Rigidbody>() && !loadedAsCreation)
			{
				GetComponent<Rigidbody>().velocity = objectData.velocity;
				GetComponent<Rigidbody>().angularVelocity = objectData.angularVelocity;
			}

			if(!loadedAsCreation)
            {
				// Converts the saved percentage back and clamps it: 150 with maxHealth 80 gives
				// 120, which is clamped to 80.
				currentHealth = Mathf.Clamp((objectData.currentHealth / 100f) * this.maxHealth, 0, this.maxHealth);
			}

			// load object inventory data
			if (System.IO.Directory.Exists(Path.Combine(pathToObjectFolder, "ObjectInventory")))
				LoadInventory(Path.Combine(pathToObjectFolder, "ObjectInventory"));

			// Each file is read only if it exists and the matching component is in the children;
			// invalid JSON returns from Load altogether, skipping the remaining blocks and the
			// SetupFunctionality call at the end.
			if (!loadedAsCreation)
            {
				// load fuel tank data if applicable
				if (System.IO.File.Exists(Path.Combine(pathToObjectFolder, "fueldata" + SaveManager.Instance.pSaveFileExtension)))
				{
					if (GetComponentInChildren<NewFuelTank>() != null)
					{
						string saveString = System.IO.File.ReadAllText(Path.Combine(pathToObjectFolder, "fueldata" + SaveManager.Instance.pSaveFileExtension));
						FuelTank_Save loadedData = null;
						try
						{
							loadedData = JsonUtility.FromJson<FuelTank_Save>(saveString);
						}
						catch (System.ArgumentException)
						{
							Debug.LogWarning("Fuel load: Save file invalid.");
							return;
						}
						GetComponentInChildren<NewFuelTank>().Load(loadedData, saveString);
					}
				}


				// load BatteryPort data if applicable
				if (System.IO.File.Exists(Path.Combine(pathToObjectFolder, "batterydata" + SaveManager.Instance.pSaveFileExtension)))
				{
					if (GetComponentInChildren<BatteryPort>() != null)
					{
						string saveString = System.IO.File.ReadAllText(Path.Combine(pathToObjectFolder, "batterydata" + SaveManager.Instance.pSaveFileExtension));
						BatteryPort_Save loadedData = null;
						try
						{
							loadedData = JsonUtility.FromJson<BatteryPort_Save>(saveString);
						}
						catch (System.ArgumentException)
						{
							Debug.LogWarning("Fuel load: Save file invalid.");
							return;
						}
						GetComponentInChildren<BatteryPort>().Load(loadedData, saveString);
					}
				}
				else if (System.IO.File.Exists(Path.Combine(pathToObjectFolder, "powerdata" + SaveManager.Instance.pSaveFileExtension)) && GetComponentInChildren<BatteryPort>() != null)
				{
					string saveString = System.IO.File.ReadAllText(Path.Combine(pathToObjectFolder, "powerdata" + SaveManager.Instance.pSaveFileExtension));
					PowerPort_Save loadedData = null;
					try
					{
						loadedData = JsonUtility.FromJson<PowerPort_Save>(saveString);
					}
					catch (System.ArgumentException)
					{
						Debug.LogWarning("Fuel load: Save file invalid.");
						return;
					}

					BatteryPort port = GetComponentInChildren<BatteryPort>();
					// Used when batterydata is absent but powerdata exists: the first
					// occupiedSlots.Count slots are set to FULL_CHARGE, limited to the slots the
					// port has.
					for (int i = 0; i < loadedData.occupiedSlots.Count; i++)
					{
						if (port.pSlotCharge.Count > i)
						{
							port.pSlotCharge[i] = BatteryPort.FULL_CHARGE;
						}
					}

					if (loadedData.engagedSlotIndex >= 0 && port.pSlotCharge.Count > loadedData.engagedSlotIndex)
					{
						// The engaged slot then gets its saved percentage: a currentCharge of 25
						// gives 0.25 × FULL_CHARGE; a negative engagedSlotIndex leaves every slot
						// as set above.
						port.pSlotCharge[loadedData.engagedSlotIndex] = (loadedData.currentCharge / 100f) * BatteryPort.FULL_CHARGE;
					}
				}


				// load coal hopper data if available
				if (System.IO.File.Exists(Path.Combine(pathToObjectFolder, "coalhopperdata" + SaveManager.Instance.pSaveFileExtension)))
				{
					if (GetComponentInChildren<CoalHopper_Independent>() != null)
					{
						string saveString = System.IO.File.ReadAllText(Path.Combine(pathToObjectFolder, "coalhopperdata" + SaveManager.Instance.pSaveFileExtension));
						CoalHopper_Save loadedData = null;
						try
						{
							loadedData = JsonUtility.FromJson<CoalHopper_Save>(saveString);
						}
						catch (System.ArgumentException)
						{
							Debug.LogWarning("Fuel load: Save file invalid.");
							return;
						}
						GetComponentInChildren<CoalHopper_Independent>().Load(loadedData, saveString);
					}
				}
			}

			// setup functionality if hadn't been done before
			if (!this.functionalitySetup)
				SetupFunctionality();
		}


		/// <summary>
		/// Runs separately from Load, so objects linked by GUID must be registered with GUIDManager
		/// by the time it is called.
		/// </summary>
		public virtual void PostLoad()
        {
			// load machin input and machine output data
			LoadMachIOs(Path.Combine(pathToSaveFolder, "MachineInputs"), Path.Combine(pathToSaveFolder, "MachineOutputs"));
        }

		/// <summary>
		/// Empty hook for derived classes once loading has finished.
		/// </summary>
		public virtual void LoadingComplete()
        {
			// for derived classes
        }

		/// <summary>
		/// Only destroyable obstacles react, and a zero amount changes nothing; negative amounts
		/// damage and positive amounts heal.
		/// </summary>
		[PunRPC]
		public virtual void ChangeHealth(float amount, bool replicate = false)
		{
			// if this object is not a destroyable obstacle, dont do anything
            if (!destroyableObstacle)
                return;

			// if amount is 0, dont do anything
			if (amount == 0)
				return;

            if (replicate) // this is here because I know full well that I will forget that I need to use the rpcs
            {
				// Sent with replicate false, so receivers apply the change without re-sending it;
				// RpcTarget.All includes the sender, which gets its change through the same RPC.
				pView.RPC("ChangeHealth", RpcTarget.All, amount, false);
				return;
            }

			this.currentHealth += amount;
			// For example, maxHealth 100, currentHealth 30 and amount -50 give -20, which is
			// clamped to 0 and triggers the destruction steps below.
			this.currentHealth = Mathf.Clamp(this.currentHealth, 0, maxHealth);

			ObjectHealthDisplay.Instance.SetObjectHealthChanged(this);

			// Every peer that reaches 0 plays the sound and spawns the debris locally, but
			// OnLoseAllHealth destroys the object only on the master.
			if (currentHealth <= 0)
			{
				PlayDestroySound();
				GenerateDestroyedModel();
				OnLoseAllHealth();
			}
		}

		/// <summary>
		/// The debris is a local Instantiate, not a network object, and it is removed after 5
		/// seconds.
		/// </summary>
		[PunRPC]
		protected virtual void GenerateDestroyedModel()
        {
			if(this.destroyedModelPrefab != null)
            {

				GameObject vis = Instantiate(destroyedModelPrefab);
				vis.transform.position = this.transform.position;
				vis.transform.rotation = this.transform.rotation;
				// The root piece is launched upward at 3 units per second with a random spin,
				// using VelocityChange so that mass does not scale the push.
				vis.GetComponent<Rigidbody>().AddForce(Vector3.up * 3f, ForceMode.VelocityChange);
				vis.GetComponent<Rigidbody>().AddTorque(new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)) * 1f, ForceMode.VelocityChange);

				Rigidbody[] rbs = vis.GetComponentsInChildren<Rigidbody>();
				for (int i = 0; i < rbs.Length; i++)
				{
					// Child bodies are detached so each piece simulates on its own, then pushed
					// upward and away from the root's position, each destroyed after 5 seconds.
					if (rbs[i] != vis.GetComponent<Rigidbody>())
					{
						rbs[i].transform.SetParent(null);
						rbs[i].AddForce(Vector3.up * 3f, ForceMode.VelocityChange);
						rbs[i].AddTorque(new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)) * 0.5f, ForceMode.VelocityChange);
						rbs[i].AddForce((rbs[i].transform.position - vis.transform.position).normalized * 1f, ForceMode.VelocityChange);
						Destroy(rbs[i].gameObject, 5f);
					}
				}

				Destroy(vis.gameObject, 5f);
			}
        }


		/// <summary>
		/// Unity's integer Random.Range excludes its upper bound, so most types pick clip 1 to 3,
		/// while Wood_Heavy picks 1 or 2; pitch varies from 0.85 to 1.15.
		/// </summary>
		protected void PlayDestroySound()
        {
			// determine which sound to play
			if (destroySoundType == ObstacleDestroySoundType.Metal_Heavy)
			{
				AudioManager.Instance.PlayEffectSound(this.transform.position, "metal_heavy_" + Random.Range(1, 4), 0.08f, Random.Range(0.85f, 1.15f), 3f, 500f, RpcTarget.All);
			}
			else if (destroySoundType == ObstacleDestroySoundType.Metal_Light)
			{
				AudioManager.Instance.PlayEffectSound(this.transform.position, "metal_light_" + Random.Range(1, 4), 0.11f, Random.Range(0.85f, 1.15f), 2f, 300f, RpcTarget.All);
			}
			else if (destroySoundType == ObstacleDestroySoundType.Wood_Heavy)
			{
				AudioManager.Instance.PlayEffectSound(this.transform.position, "wood_heavy_" + Random.Range(1, 3), 0.11f, Random.Range(0.85f, 1.15f), 3f, 500f, RpcTarget.All);
			}
			else if (destroySoundType == ObstacleDestroySoundType.Wood_Light)
			{
				AudioManager.Instance.PlayEffectSound(this.transform.position, "wood_light_" + Random.Range(1, 4), 0.11f, Random.Range(0.85f, 1.15f), 2f, 300f, RpcTarget.All);
			}
		}

        /// <summary>
        /// Destruction is decided on the master only, so other peers do not each run DestroyObject
        /// for the same object.
        /// </summary>
        protected virtual void OnLoseAllHealth()
        {
            if(PhotonNetwork.IsMasterClient)
            {
                DestroyObject();
            }
        }


		// fuel data shouldn't really be here
		public void SendFuelTankData_Local()
		{
			// Asks the master for the current fill and passes this player's actor number so the
			// reply comes back only to this player.
			if (!enabled)
				return;

			if (!GetComponentInChildren<NewFuelTank>())
				return;

			pView.RPC("SendFuelTankData_Networked", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
		}

		/// <summary>
		/// Runs on the master and replies to the requesting actor with the fill of the first
		/// NewFuelTank found in children.
		/// </summary>
		[PunRPC]
		public void SendFuelTankData_Networked(int actorNumber)
		{
			if (!GetComponentInChildren<NewFuelTank>())
				return;

			pView.RPC("SetFuelTankData", PhotonNetwork.CurrentRoom.GetPlayer(actorNumber),
				GetComponentInChildren<NewFuelTank>().pCurrentFill);
		}

		/// <summary>
		/// Does nothing when the object has no fuel tank in its children.
		/// </summary>
		[PunRPC]
		protected void SetFuelTankData(float fill)
		{
			if (GetComponentInChildren<NewFuelTank>() != null)
			{
				GetComponentInChildren<NewFuelTank>().SetAmount(fill, false);
			}
		}

		/// <summary>
		/// Others receive the call with replicate false, so they apply the fill without sending it
		/// on again; the local call expects a NewFuelTank in the children.
		/// </summary>
		[PunRPC]
		public void FuelTank_SetAmount(float fill, bool replicate = true)
		{
			GetComponentInChildren<NewFuelTank>().SetAmount(fill, true);
			if (replicate)
				pView.RPC("FuelTank_SetAmount", RpcTarget.Others, fill, false);
		}


		/// <summary>
		/// Same request and reply pattern as SendFuelTankData_Local, for the battery port's slot
		/// charges.
		/// </summary>
		public void SendBatteryPortData_Local()
		{
			if (!enabled)
				return;

			if (!GetComponentInChildren<BatteryPort>())
				return;

			pView.RPC("SendBatteryPortData_Networked", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
		}

		/// <summary>
		/// Runs on the master; the reply carries four charge values whatever the port's slot count
		/// is.
		/// </summary>
		[PunRPC]
		protected void SendBatteryPortData_Networked(int playerID)
		{
			if (!GetComponentInChildren<BatteryPort>())
				return;

			Photon.Realtime.Player p = PhotonNetwork.CurrentRoom.GetPlayer(playerID);

			BatteryPort batteryPort = GetComponentInChildren<BatteryPort>();

			float slot1 = 0;
			float slot2 = 0;
			float slot3 = 0;
			float slot4 = 0;


			// Packs up to four slot charges into fixed arguments: a port with charges [80, 20]
			// sends 80, 20, 0, 0, and slots past the fourth are not sent.
			for (int i = 0; i < batteryPort.pSlotCharge.Count; i++)
			{
				if (i == 0)
				{
					slot1 = batteryPort.pSlotCharge[i];
				}
				else if (i == 1)
				{
					slot2 = batteryPort.pSlotCharge[i];
				}
				else if (i == 2)
				{
					slot3 = batteryPort.pSlotCharge[i];
				}
				else if (i == 3)
				{
					slot4 = batteryPort.pSlotCharge[i];
				}
			}
			

			pView.RPC("SetBatteryPortData", p,
				slot1, slot2, slot3, slot4);
		}

		/// <summary>
		/// Always builds a four-element list, so ports with fewer slots receive trailing zeros to
		/// handle in SetSlotCharges.
		/// </summary>
		[PunRPC]
		protected void SetBatteryPortData(float slot1, float slot2, float slot3, float slot4)
		{
			List<float> incomingCharge = new List<float>() { slot1, slot2, slot3, slot4 };


			if (GetComponentInChildren<BatteryPort>() != null)
			{
				GetComponentInChildren<BatteryPort>().SetSlotCharges(incomingCharge);
			}
		}
		/// <summary>
		/// Packs the slots the same way as SendBatteryPortData_Networked but sends them to every
		/// other player.
		/// </summary>
		public void SendBatteryPortDataToOthers()
        {
			if (!GetComponentInChildren<BatteryPort>())
				return;

			BatteryPort batteryPort = GetComponentInChildren<BatteryPort>();

			float slot1 = 0;
			float slot2 = 0;
			float slot3 = 0;
			float slot4 = 0;


			for (int i = 0; i < batteryPort.pSlotCharge.Count; i++)
			{
				if (i == 0)
				{
					slot1 = batteryPort.pSlotCharge[i];
				}
				else if (i == 1)
				{
					slot2 = batteryPort.pSlotCharge[i];
				}
				else if (i == 2)
				{
					slot3 = batteryPort.pSlotCharge[i];
				}
				else if (i == 3)
				{
					slot4 = batteryPort.pSlotCharge[i];
				}
			}


			pView.RPC("SetBatteryPortData", RpcTarget.Others,
				slot1, slot2, slot3, slot4);
		}

		/// <summary>
		/// Only the first PowerNode found in children is updated, even when there are several.
		/// </summary>
		[PunRPC]
		protected void PowerNode_SetConductsPower(bool producing)
        {
			if(GetComponentInChildren<PowerNode>() != null)
            {
				GetComponentInChildren<PowerNode>().SetConductsPower_Networked(producing);
            }
        }


		/// <summary>
		/// Finds the group from its PhotonView ID, removes the Rigidbody (recording its settings
		/// first) and parents the object under the group.
		/// </summary>
		[PunRPC]
		public virtual void AddToWeldGroup(int group_ID, bool updateGroup = true, bool replicate = false)
		{
			WeldGroup newGroup = PhotonView.Find(group_ID).GetComponent<WeldGroup>();

			// disable rb
			DisableRigidbody();

			this.transform.SetParent(newGroup.transform);

			// add to list and update physics if specified
			newGroup.AddMember(this);

			this.currentWeldGroup = newGroup;

			// Callers joining several members at once can pass false and recalculate once
			// afterwards.
			if(updateGroup)
				newGroup.RecalculatePhysics();

			// Others receive replicate false so they do not send the call on again.
			if(replicate)
				pView.RPC("AddToWeldGroup", RpcTarget.Others, group_ID, updateGroup, false);

			// Position and rotation sync are turned off because the object now moves with its
			// parent group; LeaveWeldGroup turns them back on.
			GetComponent<PhotonTransformView>().m_SynchronizePosition = false;
			GetComponent<PhotonTransformView>().m_SynchronizeRotation = false;
		}


		/// <summary>
		/// Asks the master to send its local position and rotation to every other player,
		/// overriding theirs.
		/// </summary>
		public void PushMasterClientTransform()
		{
			pView.RPC("PushMasterClientTransform_Networked", RpcTarget.MasterClient);
		}


		[PunRPC]
		protected void PushMasterClientTransform_Networked()
		{
			pView.RPC("SetTransform", RpcTarget.Others, transform.localPosition, transform.localRotation);
		}

		/// <summary>
		/// Sends to one player by actor number; local values are sent because welded objects are
		/// parented to their group.
		/// </summary>
		[PunRPC]
		public void PushMasterClientTransform_Targeted(int targetPlayer)
		{
			pView.RPC("SetTransform", PhotonNetwork.CurrentRoom.GetPlayer(targetPlayer), transform.localPosition, transform.localRotation);
		}

		/// <summary>
		/// Applied as local values, so they are relative to the parent, which is the weld group for
		/// welded objects.
		/// </summary>
		[PunRPC]
		protected void SetTransform(Vector3 pos, Quaternion rot)
		{
			transform.localPosition = pos;
			transform.localRotation = rot;
		}


		/// <summary>
		/// Unparents the object, removes it from the group and rebuilds the Rigidbody before
		/// clearing currentWeldGroup; calling it when not in a group does nothing.
		/// </summary>
		public virtual void LeaveWeldGroup(bool updateGroup = false)
		{
			if (this.currentWeldGroup == null)
				return;

			this.transform.SetParent(null);

			currentWeldGroup.RemoveMember(this);

			if (updateGroup)
				currentWeldGroup.RecalculatePhysics();

			EnableRigidbody();

			this.currentWeldGroup = null;

			// Always-anchored objects and non-master peers stay kinematic; on the master the body
			// is freed only when no AnchorWeld remains, otherwise it keeps the state
			// EnableRigidbody restored.
			if (this.alwaysAnchored || !PhotonNetwork.IsMasterClient)
            {
				this.rb.isKinematic = true;
            }
			else
            {
				// loop through welds and only set to kinematic if there is not an active anchor weld
				bool hasAnchorWeld = false;
				// The loop stops at the first AnchorWeld, since one is enough to keep the object
				// anchored.
				for (int i = 0; i < this.welds.Count; i++)
				{
					if(this.welds[i] is Game.Welding.AnchorWeld)
                    {
						hasAnchorWeld = true;
						break;
                    }
                }

				if (!hasAnchorWeld)
					this.rb.isKinematic = false;
			}


			GetComponent<PhotonTransformView>().m_SynchronizePosition = true;
			GetComponent<PhotonTransformView>().m_SynchronizeRotation = true;
		}

		/// <summary>
		/// The settings are recorded before the component is destroyed so EnableRigidbody can
		/// restore them later.
		/// </summary>
		public virtual void DisableRigidbody()
		{
			if (GetComponent<Rigidbody>() == null) { return; }

			RecordRBInfo();


			Destroy(GetComponent<Rigidbody>());

		}

		/// <summary>
		/// Returns early when a Rigidbody already exists; otherwise the new body takes every
		/// recorded setting.
		/// </summary>
		public virtual void EnableRigidbody()
		{
			if (GetComponent<Rigidbody>() != null) { return; }

			this.rb = gameObject.AddComponent<Rigidbody>();

			rb.mass = rigidBody_Mass;
			rb.drag = rigidBody_Drag;
			rb.angularDrag = rigidBody_AngularDrag;
			rb.interpolation = rigidBody_Interpolation;
			rb.collisionDetectionMode = rigidBody_CollisionDetection;
			rb.isKinematic = rigidBody_Kinematic;

			// Recomputes the centre of mass from the current colliders rather than keeping any
			// value derived while welded.
			rb.ResetCenterOfMass();
		}

		/// <summary>
		/// Reads the current Rigidbody directly, so it must only be called while one exists, as
		/// Awake and DisableRigidbody do.
		/// </summary>
		protected void RecordRBInfo()
        {
			Rigidbody rb = GetComponent<Rigidbody>();
			rigidBody_Mass = rb.mass;
			rigidBody_Drag = rb.drag;
			rigidBody_AngularDrag = rb.angularDrag;
			rigidBody_Interpolation = rb.interpolation;
			rigidBody_CollisionDetection = rb.collisionDetectionMode;

			// Non-master peers record true, so a body they rebuild with EnableRigidbody starts
			// kinematic.
			if (PhotonNetwork.IsMasterClient)
			{
				rigidBody_Kinematic = rb.isKinematic; // this could be a source of problems just so you know
			}
			else
				rigidBody_Kinematic = true;
		}




		/// <summary>
		/// Expects a BasicUniversalControlPanel in the children and reads it without a null check.
		/// </summary>
		[PunRPC]
		protected virtual void SetUCPIsOn(bool isOn)
        {
			GetComponentInChildren<BasicUniversalControlPanel>().SetIsOn(isOn);
        }

		/// <summary>
		/// Replies only when a panel exists, sending its current on state to the given actor.
		/// </summary>
		[PunRPC]
		protected void PushUCPDataToPlayer(int plrIndex)
		{
			if (GetComponentInChildren<BasicUniversalControlPanel>())
			{
				Photon.Realtime.Player p = PhotonNetwork.CurrentRoom.GetPlayer(plrIndex);
				pView.RPC("RecieveUCPData", p, GetComponentInChildren<BasicUniversalControlPanel>().isOn);
			}
		}

		/// <summary>
		/// Ignored on objects without a panel in their children.
		/// </summary>
		[PunRPC]
		protected void RecieveUCPData(bool _isOn)
		{
			if (GetComponentInChildren<BasicUniversalControlPanel>())
			{
				GetComponentInChildren<BasicUniversalControlPanel>().SetIsOn(_isOn);
			}
		}

		/// <summary>
		/// Sends each linked machine input and output to one player in the same format used for
		/// saves, so ParseMachineIOSave on the receiver applies them the same way as a load.
		/// </summary>
		public void PushMachIODataToPlayer(int plrIndex)
		{
			Photon.Realtime.Player p = PhotonNetwork.CurrentRoom.GetPlayer(plrIndex);

			for (int i = 0; i < this.machIns.Count; i++)
			{
				if (machIns[i].linkedOutput == null)
					continue;

				MachineIO_Save machInSave = new MachineIO_Save(i, machIns[i].linkedOutput.GetComponentInParent<PlaceableObject>().GUID.ToString(),
									machIns[i].linkedOutput.GetComponentInParent<PlaceableObject>().machOuts.IndexOf(machIns[i].linkedOutput));

				string saveString = JsonUtility.ToJson(machInSave, true);
				pView.RPC("ParseMachineIOSave", p, saveString, true);
			}

			for (int i = 0; i < this.machOuts.Count; i++)
			{
				if (machOuts[i].linkedInput == null)
					continue;

				MachineIO_Save machOutSave = new MachineIO_Save(i, machOuts[i].linkedInput.GetComponentInParent<PlaceableObject>().GUID.ToString(),
									machOuts[i].linkedInput.GetComponentInParent<PlaceableObject>().machIns.IndexOf(machOuts[i].linkedInput));

				string saveString = JsonUtility.ToJson(machOutSave, true);
				pView.RPC("ParseMachineIOSave", p, saveString, false);
			}
		}
	}
}
