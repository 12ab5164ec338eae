/*
 * Runs the local player's item UI: a 60-slot main grid and a 9-slot hotbar, each built from
 * ItemSlot objects whose stored InventoryItem owns its own on-screen rect. Every frame Update
 * reads keys and the mouse, rebuilds a hover stack from UI raycasts, and routes clicks into
 * picking up, moving and releasing a dragged stack or a ctrl-click quick move, while number keys
 * and the scroll wheel choose the equipped hotbar slot. Items enter through AddItemToInventory,
 * which tops up matching stacks before opening new slots and drops what doesn't fit into the
 * world, and leave through DropObject or RemoveAmountOfObject. Slot rects are built in
 * PlayerLoaded, and the storage screen reuses the same drag code by registering a box's slots in
 * the shared slot and hover maps. Save writes one JSON file per stored item and Load puts items
 * back by their saved slot index.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Photon.Pun;
using Game.StorageUnitFramework;
using Game.Player;
using Game.ObjectScripts;
using Game.Building;
using Game.UI;
using Game.EntityFramework;
using Game.Audio;
using Game.Crafting;
using Game.Networking;
using Game.Settings;
using Game.CreationFramework;
using Game.Programming;
using Game.Utilities;
using Game.Saving;
using Game.Interaction;
using Game.Manufacturing;

namespace Game.InventoryFramework
{
	/// <summary>
	/// Singleton component; other systems reach the player's items, hover state and equipped hotbar
	/// item through Inventory.Instance.
	/// </summary>
	public class Inventory : Singleton<Inventory>
	{
		/// <summary>
		/// Target slot width in pixels; the width actually used is slotWidth, which bends this so a
		/// whole number of columns fills the grid's content width.
		/// </summary>
		[Header("Settings")]
		[Range(10, 400)][SerializeField] protected int desiredSlotWidth = 100;
		/// <summary>
		/// Seconds the dragged item's outline and colour indicator take to fade when the cursor
		/// leaves every item panel, and to fade back in.
		/// </summary>
		[SerializeField] protected float outlineFadeTime = 0.4f;
		/// <summary>
		/// When set, Start fills the inventory with a fixed list of items, but only in the editor
		/// or a debug build.
		/// </summary>
		public bool giveDevItems;

		[Header("References")]
		[SerializeField] protected Canvas canvas;
		[SerializeField] protected RectTransform inventoryRect;
		[SerializeField] protected RectTransform mainScrollViewContent;
		[SerializeField] protected RectTransform slotContainer;
		[SerializeField] protected RectTransform itemContainer;
		[SerializeField] protected RectTransform hotBarSlotContainer;
		[SerializeField] protected RectTransform hotBarItemContainer;
		[SerializeField] protected RectTransform hotBarContainer;
		[SerializeField] protected RectTransform draggedItemBackground;
		[SerializeField] protected RectTransform hotBarHoverIndicator;
		[SerializeField] protected RectTransform equipIndicator;
		[SerializeField] protected ScrollRect scrollRect;
		[SerializeField] protected Text equippedItemText;
		[SerializeField] protected UnityEngine.UI.Button inventoryButton;
		[SerializeField] protected UnityEngine.UI.Button craftingButton;
		[SerializeField] protected GameObject seperator;
		[SerializeField] protected GameObject exitButton;
		[SerializeField] protected ScrollRect storageScrollRect;

		[Header("Prefabs")]
		[SerializeField] protected GameObject slotPrefab;
		[SerializeField] protected GameObject itemPrefab;
		[SerializeField] protected GameObject hotBarSlotPrefab;
		[SerializeField] protected GameObject hotBarItemPrefab;
	
		public Canvas pCanvas 
		{ 
			get{return canvas;} 
		}
		public int pDesiredSlotWidth
		{
			get{return desiredSlotWidth;}
		}
		public float pOutlineFadeTime
		{
			get{return outlineFadeTime;}
		}
		/// <summary>
		/// Set to 50 in Awake; it is the cap AddItemToInventory, AddItemsToNew*Stack and AutoSort
		/// use when filling stacks, separate from each slot's own stackLimit that dragging and
		/// quick move use.
		/// </summary>
		public int stackSize
		{ 
			get; protected set; 
		}
		/// <summary>
		/// Fixes both the length of the items array and how many grid rects CreateSlots builds, so
		/// the two stay index-aligned.
		/// </summary>
		protected const int slotCount = 60;
		/// <summary>
		/// Set by RefreshHoverStack when the raycast hits the inventory, storage or object panel
		/// background; Update uses it to fade the dragged item out while the cursor is outside
		/// every panel.
		/// </summary>
		protected bool hoveringAnyItemMenu;
		/// <summary>
		/// Each element is created once in Awake; afterwards only its storedItem changes, so rects
		/// mapped to these slots stay valid for the whole session.
		/// </summary>
		protected ItemSlot[] items = new ItemSlot[slotCount];
		protected List<RectTransform> slotRects = new List<RectTransform>();
		/// <summary>
		/// Maps grid, hotbar and open storage slot rects to their ItemSlot; firstHoveredItemSlot
		/// and EndItemDrag rely on it to tell which slot is under the cursor, and the storage
		/// screen adds and removes its entries on open and close.
		/// </summary>
		public Dictionary<RectTransform, ItemSlot> itemSlotRectToClass = new Dictionary<RectTransform, ItemSlot>();
		/// <summary>
		/// Only rects in this list can enter the hover stack; raycast hits on any other graphic are
		/// ignored.
		/// </summary>
		protected List<RectTransform> hoverableElements = new List<RectTransform>();
		/// <summary>
		/// Rebuilt every frame by RefreshHoverStack in raycast order, so index 0 is the topmost
		/// registered element under the cursor.
		/// </summary>
		protected List<RectTransform> hoverStack = new List<RectTransform>();
		/// <summary>
		/// Lets StartItemDrag and CheckItemHover find which item a hovered rect shows; this class
		/// only reads the map.
		/// </summary>
		public Dictionary<RectTransform, InventoryItem> itemRectToClass = new Dictionary<RectTransform, InventoryItem>();
		/// <summary>
		/// Cursor position minus the item's position at drag start, so the item keeps its grab
		/// point instead of snapping its pivot to the cursor.
		/// </summary>
		protected Vector3 draggedItemOffset = Vector3.zero;
		protected List<RectTransform> hotBarSlotRects = new List<RectTransform>();
		/// <summary>
		/// Nine slots; the 1 to 9 keys and the scroll wrap at index 8 in UpdateEquipping assume
		/// this length.
		/// </summary>
		protected HotbarItemSlot[] hotBarItems = new HotbarItemSlot[9];
		PointerEventData pointerEventData;
		EventSystem eventSystem;
		GraphicRaycaster raycaster;
		protected InventoryItem hoveredItem;
		/// <summary>
		/// A stand-alone InventoryItem with no slot, built at drag start; the units it carries were
		/// already taken out of the origin slot, so until EndItemDrag places, returns or drops them
		/// they exist only here.
		/// </summary>
		protected InventoryItem draggedItem;
		/// <summary>
		/// Slot the drag came from; EndItemDrag returns units here when the target can't take them.
		/// </summary>
		protected ItemSlot draggedItemOriginSlot;
		protected Coroutine outlineFadeCoroutine;
		/// <summary>
		/// Set as soon as a fade coroutine starts, not when it ends, so Update's checks don't
		/// restart the same fade on each following frame.
		/// </summary>
		bool isOutlineFaded = false;
		/// <summary>
		/// Coroutine showing and fading the equipped item's name; EquipSlot stops it before
		/// starting a new one.
		/// </summary>
		protected Coroutine fadeCoroutine;

		/// <summary>
		/// Storage screen slot rects are built per box in OpenStorageScreen and destroyed in
		/// CloseStorageScreen; storageSlotRects holds them in slot order.
		/// </summary>
		[Header("Storage screen")]
		[SerializeField] protected RectTransform storageScreenRect;
		[SerializeField] protected RectTransform storageSlotContainer;
		protected List<RectTransform> storageSlotRects = new List<RectTransform>();
		[SerializeField] protected RectTransform storageScrollViewContent;
		[SerializeField] protected RectTransform storageScreenItemContainer;
		[SerializeField] protected Text storageScreenTitleText;
		[SerializeField] protected RectTransform draggedStorageItemBackground;

		public RectTransform pItemContainer 
		{ 
			get{return itemContainer;} 
		}
		public RectTransform pHotbarItemContainer 
		{ 
			get{return hotBarItemContainer;} 
		}
		/// <summary>
		/// Width of one grid slot, recomputed on every read from the current content width.
		/// </summary>
		public float slotWidth
		{
			get
			{
				// One pixel is taken off the content width, which leaves contentWidth / slotWidth
				// a little above a whole number, so the int cast in PositionInventory yields the
				// intended column count; e.g. width 601 with target 100 gives 600 / 6 = 100 px and
				// 6 columns.
				return CalculateNearestCleanDivisor(GetContentWidth() - 1, desiredSlotWidth);
			}
		}
		/// <summary>
		/// Topmost registered element under the cursor, or null when nothing registered is hovered.
		/// </summary>
		public RectTransform firstHoveredElement
		{
			get
			{
				// Reading index 0 alone is enough because RefreshHoverStack keeps the list in
				// front-to-back order.
				if(hoverStack.Count > 0)
				{
					return hoverStack[0];
				}
				return null;
			}
		}
		/// <summary>
		/// First slot in the hover stack, skipping hovered entries that aren't slots such as item
		/// rects, so a slot is still found when an item icon sits on top of it.
		/// </summary>
		public ItemSlot firstHoveredItemSlot
		{
			get
			{
				// Walks front to back and returns the first hit found in the slot map, or null
				// when no slot is hovered.
				for(int i = 0; i < hoverStack.Count; i++)
				{
					if(itemSlotRectToClass.ContainsKey(hoverStack[i]))
					{
						return itemSlotRectToClass[hoverStack[i]];
					}
				}
				return null;
			}
		}
		/// <summary>
		/// Same front-to-back search as firstHoveredItemSlot, limited to hotbar slot rects;
		/// UpdateItemDrag uses it to place the hover indicator.
		/// </summary>
		public RectTransform firstHoveredHotbarSlot
		{
			get
			{
				for(int i = 0; i < hoverStack.Count; i++)
				{
					if(hotBarSlotRects.Contains(hoverStack[i]))
					{
						return hoverStack[i];
					}
				}
				return null;
			}
		}
		/// <summary>
		/// Same search limited to the main grid slot rects.
		/// </summary>
		public RectTransform firstHoveredInventorySlot
		{
			get
			{
				for(int i = 0; i < hoverStack.Count; i++)
				{
					if(slotRects.Contains(hoverStack[i]))
					{
						return hoverStack[i];
					}
				}
				return null;
			}
		}
		/// <summary>
		/// Same search limited to the storage screen's slot rects, which exist only while a box is
		/// open.
		/// </summary>
		public RectTransform firstHoveredStorageInventorySlot
		{
			get
			{
				for(int i = 0; i < hoverStack.Count; i++)
				{
					if(storageSlotRects.Contains(hoverStack[i]))
					{
						return hoverStack[i];
					}
				}
				return null;
			}
		}
		public bool isOpen
		{ 
			get; protected set; 
		}
		public GameObject pSlotPrefab
		{
			get{return slotPrefab;}
		}
		public GameObject pItemPrefab
		{
			get{return itemPrefab;}
		}
		public GameObject pHotbarSlotPrefab
		{
			get{return hotBarSlotPrefab;}
		}
		public GameObject pHotbarItemPrefab
		{
			get{return hotBarItemPrefab;}
		}
		public int equipIndex
		{ 
			get; protected set; 
		}
		/// <summary>
		/// True when the hotbar slot at equipIndex holds an item.
		/// </summary>
		public bool isAnythingEquipped
		{
			get
			{
				if(hotBarItems[equipIndex].storedItem != null)
				{
					return true;
				}
				return false;
			}
		}
		/// <summary>
		/// The equipped slot's item as a HotbarItem, or null when that slot is empty.
		/// </summary>
		public HotbarItem equippedItem
		{
			get
			{
				// A hard cast, so a stored item that isn't a HotbarItem would throw here; hotbar
				// slots are expected to hold HotbarItem instances.
				return (HotbarItem)hotBarItems[equipIndex].storedItem;
			}
		}
		public HotbarItemSlot equippedSlot
		{
			get
			{
				return hotBarItems[equipIndex];
			}
		}
		public RectTransform pStorageScreenItemContainer
		{
			get{return storageScreenItemContainer;}
		}
		public bool storageScreenOpen
		{ 
			get; protected set; 
		}
		protected StorageBox openedStorageBox;
		public StorageBox pOpenedStorageBox
		{
			get{return openedStorageBox;}
		}
		public GameObject hotbar;
		public GameObject equipText;
		public Canvas buildCanvas;
		/// <summary>
		/// Raised by DropObject once per unit dropped, with that unit's asset path.
		/// </summary>
		public ItemDropped onItemDropped;
		public delegate void ItemDropped(string itemAssetPath);
		/// <summary>
		/// Set by PositionInventory from the current content width and slot width.
		/// </summary>
		protected int columnCount;
		public int pColumnCount
		{
			get
			{
				return columnCount;
			}
		}
		/// <summary>
		/// Colour tags for items; GetColourFromType turns each into RGB, and LightBlue and
		/// ElectricMachine map to the same colour.
		/// </summary>
		public enum ItemColour
		{
			White,
			Blue,
			Orange,
			LightGreen,
			Yellow,
			LightBlue,
			StrongOrange,
			Magenta,
			Cyan,
			Red,
			BrightGreen,
			DeepBlue,
			LightPurple,
			StrongYellow,
			LimeGreen,
			Grey,
			CoalMachine,
			PetrolMachine,
			ElectricMachine
		}
		/// <summary>
		/// Used by DropInventory to send the dropped items to the master client.
		/// </summary>
		protected PhotonView photonView;

		[Header("Audio")]
		[SerializeField] protected AudioClip[] pickupSounds;
		[SerializeField] protected AudioClip[] dropSounds;
		[SerializeField] protected AudioClip dragStartSound;
		[SerializeField] protected AudioClip dragEndSound;
		
		/// <summary>
		/// Slot objects are created here, before any Start runs, so items can be added before the
		/// slot rects exist.
		/// </summary>
		protected override void Awake()
		{
			base.Awake();
			// **** Get components ****
			photonView = GetComponent<PhotonView>();

			// Each grid slot gets a stack limit of 50.
			for(int i = 0; i < items.Length; i++)
			{
				items[i] = new ItemSlot(50, "");
			}
			for(int i = 0; i < hotBarItems.Length; i++)
			{
				// Each hotbar slot also gets a stack limit of 50.
				hotBarItems[i] = new HotbarItemSlot(50);
			}
			// Must match the per-slot limits above, since the add paths cap stacks with stackSize
			// while drag and quick move cap them with stackLimit.
			stackSize = 50;
		}

		/// <summary>
		/// Hides the panels, fetches the raycaster and event system used for hovering, grants debug
		/// items if asked, and subscribes to settings, player-load and programming events.
		/// </summary>
		protected virtual void Start()
		{
			// isOpen is forced true so the guarded CloseInventory runs its full body, hiding the
			// panel, locking the cursor and restoring camera look.
			isOpen = true;
			if(isOpen)
			{
				CloseInventory();
			}
			storageScreenOpen = false;
			storageScreenRect.gameObject.SetActive(false);
			// The inventory canvas raycaster and the current EventSystem are both needed by
			// RefreshHoverStack.
			raycaster = canvas.gameObject.GetComponent<GraphicRaycaster>();
			eventSystem = EventSystem.current;
			draggedItemBackground.gameObject.SetActive(false);
			draggedStorageItemBackground.gameObject.SetActive(false);

			if(giveDevItems)
			{
				// Dev items need both the giveDevItems flag and an editor or debug build.
				if(Application.isEditor || Debug.isDebugBuild)
				{
					// isInfinite is false and prioritiseHotbar defaults to false, so these fill
					// the main grid first and spill into the hotbar.
					AddItemToInventory("Components/SteelIngot/SteelIngot", 100, false);
					AddItemToInventory("Components/CopperIngot/CopperIngot", 100, false);
					AddItemToInventory("Components/Screws/Screws", 50, false);
					AddItemToInventory("Components/CopperWire/CopperWire", 50, false);
					AddItemToInventory("Components/CircuitBoard/CircuitBoard", 50, false);
					AddItemToInventory("Components/Battery/Battery", 50, false);
					AddItemToInventory("Components/Wood/Wood", 50, false);
					AddItemToInventory("Components/Glass/Glass", 50, false);
					AddItemToInventory("Components/EmptyBarrel/EmptyBarrel", 50, false);
					AddItemToInventory("Components/Plastic/Plastic", 50, false);
					AddItemToInventory("Components/Oil/Oil", 50, false);
					AddItemToInventory("Sustenance/CoolantShot/CoolantShot", 50, false);
					AddItemToInventory("Components/Sand/Sand", 50, false);
					AddItemToInventory("Components/Stick/Stick", 50, false);
					AddItemToInventory("Components/PlantThreads/PlantThreads", 50, false);
					AddItemToInventory("Components/Rope/Rope", 50, false);
					AddItemToInventory("Components/ResearchCrystal/ResearchCrystal", 50, false);
					AddItemToInventory("Components/Coal/Coal", 50, false);
					AddItemToInventory("Components/IronOre/IronOre", 50, false);
					AddItemToInventory("Tools/JerryCan/JerryCan", 3, false);
					AddItemToInventory("Objects/Computers/4x4/Computer_4x4", 50, false);
				}
			}

			// **** Subscription ****
			SettingsManager.Instance.onResolutionChange += UpdateCanvasScale;
			// PlayerLoaded builds the slot rects, which needs the local player's UI to be ready.
			NetworkedGameManager.Instance.onLocalPlayerLoaded += PlayerLoaded;
			ProgrammingManager.Instance.onProgrammingToggled += ProgrammingToggled;
		}

		/// <summary>
		/// Runs once: it unsubscribes itself, builds grid and hotbar rects, hooks layout updates to
		/// resolution changes, and selects hotbar slot 0.
		/// </summary>
		public void PlayerLoaded()
		{
			// Unsubscribing first keeps a second load event from building a second set of slots.
			NetworkedGameManager.Instance.onLocalPlayerLoaded -= PlayerLoaded;
			// The grid must exist before the hotbar indicator and layout calls below read
			// slotWidth and slot rects.
			CreateSlots();
			SetupHotbarSlots();
			// Every resolution change re-lays out the grid, hotbar, equip indicator and open
			// storage screen.
			PlayerCamera.Instance.onScreenResolutionChange += PositionInventory;
			PlayerCamera.Instance.onScreenResolutionChange += PositionHotbar;
			PlayerCamera.Instance.onScreenResolutionChange += UpdateEquipIndicator;
			PlayerCamera.Instance.onScreenResolutionChange += PositionStorageScreen;
			// Set directly rather than through EquipSlot, so nothing is unequipped or equipped
			// here; only the indicator moves.
			equipIndex = 0;
			UpdateEquipIndicator();
			UpdateCanvasScale();
		}

		/// <summary>
		/// Unsubscribes from the settings event, checking InstanceExists so teardown doesn't touch
		/// a settings manager already gone.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();
			// **** Unsubscription ****
			if(SettingsManager.InstanceExists)
			{
				SettingsManager.Instance.onResolutionChange -= UpdateCanvasScale;
			}
		}

		public void UpdateCanvasScale()
		{ 
			// The canvas scale comes from settings; OpenInventory and OpenStorageScreen reapply it
			// each time they open.
			canvas.scaleFactor = SettingsManager.Instance.canvasScale;
		}
		
		public void AutoSortButtonPressed()
		{
			AutoSort();
		}

		/// <summary>
		/// Rebuilds the grid in category order, merges split stacks, then recreates every item in
		/// slots from index 0. Only the main grid is sorted; hotbar slots are untouched.
		/// </summary>
		protected void AutoSort()
		{
			// Items are gathered by reference, so the list below is the sort input and the grid is
			// cleared only after the new order is known.
			Debug.Log("Autosorting inventory");

			// **** Get items to sort ****
			List<InventoryItem> itemsToEdit = new List<InventoryItem>();
			// Receives items in their final order; Contains checks against it stop an item being
			// placed twice.
			List<InventoryItem> structuredItems = new List<InventoryItem>();
			for(int i = 0; i < items.Length; i++)
			{
				if(items[i].storedItem != null) 
				{
					itemsToEdit.Add(items[i].storedItem);
				}
			}

			// **** Sort ****
			List<string> structure = new List<string>();
			// Category order for the sort: items whose objectType matches an earlier entry come
			// first, e.g. all Tool items before any Crafting Component.
			structure.Add("Tool");
			structure.Add("Systems Regulator");
			structure.Add("Crafting Component");
			structure.Add("Survival");
			structure.Add("Power");
			structure.Add("Transport");
			structure.Add("Defense");
			structure.Add("Machine");
			structure.Add("Manufacturing");
			structure.Add("Storage");
			structure.Add("Input Device");
			structure.Add("Sensor");
			structure.Add("Screen");
			structure.Add("Light");
			structure.Add("Building");
			structure.Add("Barricade");
			structure.Add("Decoration");
			// For each category, the first unplaced item of that type pulls in every item with its
			// asset path, so equal items end up adjacent for the merge step.
			for(int i = 0; i < structure.Count; i++)
			{
				for(int j = 0; j < itemsToEdit.Count; j++)
				{
					if(!structuredItems.Contains(itemsToEdit[j]))
					{
						// objectType must match the category string exactly, including case and
						// spaces.
						if(itemsToEdit[j].objectType == structure[i])
						{
							string pathToCheck = itemsToEdit[j].objectAssetPath;
							// Add every item sharing this asset path
							for(int n = 0; n < itemsToEdit.Count; n++)
							{
								if(!structuredItems.Contains(itemsToEdit[n]))
								{
									if(itemsToEdit[n].objectAssetPath == pathToCheck)
									{
										structuredItems.Add(itemsToEdit[n]);
									}
								}
							}
						}
					}
				}
			}

			// Make sure everything's added
			for(int i = 0; i < itemsToEdit.Count; i++)
			{
				// Items whose type is in no category are appended here, grouped first by asset
				// path and then by type, so unknown types still end up together.
				if(!structuredItems.Contains(itemsToEdit[i]))
				{
					string pathToCheck = itemsToEdit[i].objectAssetPath;
					string typeToCheck = itemsToEdit[i].objectType;
					// Check path
					for(int n = 0; n < itemsToEdit.Count; n++)
					{
						// Same-path items go first, then same-type items with other paths follow
						// behind them.
						if(!structuredItems.Contains(itemsToEdit[n]))
						{
							if(itemsToEdit[n].objectAssetPath == pathToCheck)
							{
								structuredItems.Add(itemsToEdit[n]);
							}
						}
					}
					// Check type
					for(int n = 0; n < itemsToEdit.Count; n++)
					{
						if(!structuredItems.Contains(itemsToEdit[n]))
						{
							if(itemsToEdit[n].objectType == typeToCheck)
							{
								structuredItems.Add(itemsToEdit[n]);
							}
						}
					}
				}
			}

			// **** Combine stacks ****
			for(int i = 0; i < structuredItems.Count; i++)
			{
				// Merge pass: each stack tops up the previous one when they share an asset path
				// and can stack; e.g. 30 and 40 Screws become 50 and 20.
				if(i != 0)
				{
					if(structuredItems[i - 1].objectAssetPath == structuredItems[i].objectAssetPath && structuredItems[i].canStack)
					{
						// Moves one unit per step until the earlier stack reaches stackSize or the
						// later one is empty.
						for(int n = structuredItems[i - 1].amount; n < stackSize; n++)
						{
							structuredItems[i - 1].ChangeAmount(1);
							structuredItems[i].ChangeAmount(-1);
							if(structuredItems[i].amount == 0)
							{
								// An emptied stack is removed and i steps back so the next stack
								// is compared with the same predecessor; e.g. 30 and 10 become a
								// single 40.
								structuredItems.RemoveAt(i);
								i--;
								break;
							}
						}
					}
				}
			}

			// **** Remove everything ****
			for(int i = 0; i < items.Length; i++)
			{
				// Every old item's UI is removed and its slot cleared before the new order is
				// written, so no old rect survives.
				if(items[i].storedItem != null) 
				{
					items[i].storedItem.RemoveUI(true);
					items[i].storedItem = null;
				}
			}

			// **** Add And Refresh UI stuff ****
			for(int i = 0; i < structuredItems.Count; i++)
			{
				// New items are rebuilt from path, amount and durability into slots 0 onward;
				// structuredItems never exceeds the slot count because it came from those slots.
				items[i].SetNewStoredItem(structuredItems[i].objectAssetPath, structuredItems[i].amount, structuredItems[i].durability);
			}
			// UI is created only after all slots are filled.
			for(int i = 0; i < items.Length; i++)
			{
				if(items[i].storedItem != null)
				{
					items[i].storedItem.CreateUI();
				}
			}
		}
		
		/// <summary>
		/// Per-frame input loop; does nothing until the player exists, while paused, or while in a
		/// vehicle.
		/// </summary>
		protected virtual void Update()
		{
			if(!PlayerControl.InstanceExists) 
			{
				return;
			}
			if(PauseMenu.Instance.pIsPaused || PlayerControl.Instance.isInVehicle)
			{
				return;
			}
			// Hides the equipped item's name once the equipped slot is empty, e.g. after dropping
			// its last unit.
			if(equippedItem == null && equippedItemText.enabled) 
			{
				equippedItemText.enabled = false;
			}

			// First check what's getting hovered
			if(Input.GetKeyDown(SettingsManager.Instance.pKey_OpenInv) || Input.GetKeyDown(KeyCode.Escape))
			{
				// The open key or Escape toggles the inventory only when no text field, other
				// menu, storage screen or death state is active.
				if(!PlayerControl.Instance.pIsTypingInputField && !PlayerControl.Instance.blueprintMenuOpen && !storageScreenOpen && !PlayerHealth.Instance.isDead && !ResearchInterface.Instance.isOpen && !ChatSystem.Instance.pIsTyping && !CreationMenu.Instance.isOpen && !ObjectInventoryDisplay.Instance.isOpen && !RadialMenu.Instance.isOpen && !ProgrammingManager.Instance.editingComputer)
				{
					if(isOpen)
					{
						// Tells the pause menu a menu just closed, so the same Escape press
						// doesn't also open the pause menu.
						PauseMenu.Instance.anyMenuJustClosed = true;
						CloseInventory();
					}
					else if(!Input.GetKeyDown(KeyCode.Escape))
					{
						// Escape only closes; the open key alone opens.
						OpenInventory();
					}
				}		
			}

			// Runs every frame, whether or not the inventory is open.
			UpdateEquipping();

			// If storage screen is open and we press something to close it
			if(storageScreenOpen)
			{
				// Movement or interact keys close the storage screen unless a hotbar item is
				// hovered; Escape closes it whenever the game isn't paused.
				if((Input.GetKeyDown(SettingsManager.Instance.pKey_Interact) || Input.GetKeyDown(SettingsManager.Instance.pKey_Forward) || Input.GetKeyDown(SettingsManager.Instance.pKey_Back) || Input.GetKeyDown(SettingsManager.Instance.pKey_Left) || Input.GetKeyDown(SettingsManager.Instance.pKey_Right)) && (storageScreenOpen && (hoveredItem == null || !(hoveredItem is HotbarItem))) || Input.GetKeyDown(KeyCode.Escape) && !PauseMenu.Instance.pIsPaused)
				{
					if(Input.GetKeyDown(SettingsManager.Instance.pKey_Interact))
					{
						// Keeps the interaction system from taking this same key press as the
						// start of a new interaction.
						InteractionManager.Instance.ignoreNextInteractStart = true;
					}
					PauseMenu.Instance.anyMenuJustClosed = true;
					CloseStorageScreen();
				}
			}

			// Inventory must be open for item dragging to happen
			if(isOpen || ObjectInventoryDisplay.Instance.isOpen)
			{
				// The hover stack has to be rebuilt before CheckItemHover and the drag code, since
				// all of them read it.
				RefreshHoverStack();
				CheckItemHover();

				// Fade out inventory for dragged item
				if(draggedItem != null && draggedItem.pItemRect != null)
				{
					// Vertical scrolling is off in both scroll views while dragging, so moving the
					// mouse with the button held doesn't scroll the panels.
					scrollRect.vertical = false; storageScrollRect.vertical = false;

					// Leaving all item panels fades the dragged item's outline and colour
					// indicator out; returning fades them back in.
					if(!hoveringAnyItemMenu && !isOutlineFaded)
					{
						// Only the outline fade is stored, so only that one is stopped before a
						// new fade starts.
						if(outlineFadeCoroutine != null) StopCoroutine(outlineFadeCoroutine);
						// Expects the item prefab to have Content/Outline and
						// Content/ColorIndicator children with Image components.
						outlineFadeCoroutine = StartCoroutine(FadeImageOut(draggedItem.pItemRect.Find("Content/Outline").GetComponent<Image>()));
						StartCoroutine(FadeImageOut(draggedItem.pItemRect.Find("Content/ColorIndicator").GetComponent<Image>()));
					}
					if(hoveringAnyItemMenu && isOutlineFaded)
					{ 
						if(outlineFadeCoroutine != null) StopCoroutine(outlineFadeCoroutine);
						outlineFadeCoroutine = StartCoroutine(FadeImageIn(draggedItem.pItemRect.Find("Content/Outline").GetComponent<Image>()));
						StartCoroutine(FadeImageIn(draggedItem.pItemRect.Find("Content/ColorIndicator").GetComponent<Image>()));
					}
				}
				else 
				{
					scrollRect.vertical = true; storageScrollRect.vertical = true;
				}

				// Use ctrl click to quick move items
				if(draggedItem == null && Input.GetMouseButtonDown(0) && Input.GetKey(KeyCode.LeftControl))
				{
					// Ctrl plus left click on a filled slot quick moves the whole stack; this
					// check runs before the drag start below.
					if(firstHoveredItemSlot != null && firstHoveredItemSlot.storedItem != null)
					{
						QuickMoveItem();
					}
				}

				// Regulars
				if(draggedItem == null)
				{
					if(Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
					{
						// Left click picks up the whole stack and right click half of it, as
						// StartItemDrag decides.
						StartItemDrag();
					}
				}
				else 
				{
					UpdateItemDrag();
					// The drag ends only when both mouse buttons are up, so a stack picked up with
					// either button is carried until both are released.
					if(!Input.GetMouseButton(0) && !Input.GetMouseButton(1)) 
					{
						EndItemDrag();
					}
				}
			}

			// Drop item
			if(!PlayerControl.Instance.pIsTypingInputField && !PlayerControl.Instance.pIsUsingDropdown && !ResearchInterface.Instance.isOpen && !ChatSystem.Instance.pIsTyping && !CreationMenu.Instance.isOpen && !ObjectInventoryDisplay.Instance.isOpen && !ProgrammingManager.Instance.programmingMode)
			if(Input.GetKeyDown(SettingsManager.Instance.pKey_DropItem) && equippedItem != null)
			{
				// The drop key drops one unit of the equipped item, but only when no text field,
				// dropdown or menu has focus; the outer if has no braces and guards just this
				// inner if.
				DropObject(equippedItem.objectAssetPath, false, equippedItem.durability);
				equippedItem.ChangeAmount(-1);

				// Picks a random drop sound and a random pitch between 0.7 and 0.9.
				AudioManager.Instance.PlayUISound(dropSounds[Random.Range(0, dropSounds.Length)], Random.Range(0.7f, 0.9f), 0.03f);

				// The crafting menu's ingredient counts change when an item is dropped, so they
				// are refreshed.
				if(CraftingMenu.Instance.isOpen)
				{
					CraftingMenu.Instance.RefreshQuantities();
				}
			}
		}

		/// <summary>
		/// Reference search over grid and hotbar slots; storage box items are not checked.
		/// </summary>
		public bool IsItemInInventory(InventoryItem item)
		{
			for(int i = 0; i < items.Length; i++)
			{
				if(items[i].storedItem == item)
				{
					return true;
				}
			}
			for(int i = 0; i < hotBarItems.Length; i++)
			{
				if(hotBarItems[i].storedItem == item)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Keeps the detail menu in step with the hovered item and handles dropping one unit of it
		/// with the interact key.
		/// </summary>
		private void CheckItemHover()
		{
			// If we are hovering something
			if(firstHoveredElement != null) 
			{
				// If hovering item menu
				if(itemRectToClass.ContainsKey(firstHoveredElement))
				{
					// If we're not already hovering the item
					if(itemRectToClass[firstHoveredElement] != hoveredItem && draggedItem == null)
					{
						// A new item only opens the detail menu while nothing is being dragged.
						hoveredItem = itemRectToClass[firstHoveredElement];
						DetailMenu.Instance.OpenMenu(itemRectToClass[firstHoveredElement]);
					}
				}
				else if(firstHoveredElement != DetailMenu.Instance.pHoverDetection)
				{
					// Hovering the detail menu's own detection rect keeps the menu open; any other
					// hover closes it.
					if(hoveredItem != null)
					{
						hoveredItem = null;
						DetailMenu.Instance.CloseMenu();
					}
				}
			}
			else
			{
				if(hoveredItem != null)
				{
					hoveredItem = null;
					DetailMenu.Instance.CloseMenu();
				}
			}
			// If we press the drop button while hovering
			if(hoveredItem != null)
			{
				// The interact key drops one unit of the hovered item.
				if(Input.GetKeyDown(SettingsManager.Instance.pKey_Interact))
				{
					// While the storage screen or an object panel is open only hotbar items can be
					// dropped this way, since the interact key has other meanings there.
					if(!storageScreenOpen || hoveredItem is HotbarItem)
					{
						if(!ObjectInventoryDisplay.Instance.isOpen || hoveredItem is HotbarItem)
						{
							// This path passes the hovered item's isInfinite flag through to
							// DropObject.
							DropObject(hoveredItem.objectAssetPath, hoveredItem.isInfinite, hoveredItem.durability);
							hoveredItem.ChangeAmount(-1);

							AudioManager.Instance.PlayUISound(dropSounds[Random.Range(0, dropSounds.Length)], Random.Range(0.7f, 0.9f), 0.03f);

							if(CraftingMenu.Instance.isOpen)
							{
								CraftingMenu.Instance.RefreshQuantities();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Shows the inventory, unlocks the cursor, and rebuilds any item rects that are missing
		/// before marking the inventory open.
		/// </summary>
		public void OpenInventory()
		{
			// Opening twice is a no-op.
			if(isOpen) return;

			// Layout is redone on every open, so a resolution change while closed is picked up
			// here.
			PositionInventory();

			UpdateCanvasScale();
			inventoryRect.gameObject.SetActive(true);
			// Camera look and the crosshair are turned off while the cursor is free.
			PlayerCamera.Instance.canLook = false;
			HUDSystem.Instance.pCrosshairIsActive = false;
			Cursor.lockState = CursorLockMode.None;
			Cursor.visible = true;

			// Any stored item without a rect gets one now, so every item in a slot is visible when
			// the panel opens.
			for(int i = 0; i < items.Length; i++)
			{
				if(items[i].storedItem != null)
				{
					if(items[i].storedItem.pItemRect == null)
					{
						Debug.Log("UI did not exist.");
						items[i].storedItem.CreateUI();
					}
				}
			} 
			for(int i = 0; i < hotBarItems.Length; i++)
			{
				if(hotBarItems[i].storedItem != null)
				{
					if(hotBarItems[i].storedItem.pItemRect == null)
					{
						Debug.Log("UI did not exist.");
						hotBarItems[i].storedItem.CreateUI();
					}
				}
			} 

			// Crafting menu
			if(CraftingMenu.Instance.isOpen)
			{
				// With the crafting tab showing, quantities and tab restrictions are refreshed
				// against what the player now holds.
				CraftingMenu.Instance.RefreshQuantities();
				CraftingMenu.Instance.RefreshCurrentTabRestrictions();
				CraftingMenu.Instance.invFullText.enabled = false;
			}

			// isOpen is set last, after everything above has been set up.
			isOpen = true;	
		}

		/// <summary>
		/// Handler for the close button.
		/// </summary>
		public void CloseInvButtonPushed()
		{
			if(BuildingSystem.Instance.isBuilding)
			{
				// Keeps the building system from also acting on the click that pressed this
				// button.
				BuildingSystem.Instance.ignoreNextClick = true;
			}
			CloseInventory();
		}

		/// <summary>
		/// Hides the inventory and hands control back to the camera; a running drag is finished
		/// first.
		/// </summary>
		public void CloseInventory()
		{
			if(!isOpen) return;

			// End dragging
			if(draggedItem != null)
			{
				// Ending the drag first puts the carried units into a slot, back into their
				// origin, or on the ground before the panel hides.
				EndItemDrag();
			}

			// Detail menu
			DetailMenu.Instance.CloseMenu();

			inventoryRect.gameObject.SetActive(false);
			isOpen = false;

			// The InstanceExists checks let this run from Start or during teardown, when those
			// systems may not exist.
			if(PlayerCamera.InstanceExists)
			{
				PlayerCamera.Instance.canLook = true;
			}
			if(HUDSystem.InstanceExists)
			{
				HUDSystem.Instance.pCrosshairIsActive = true;
			}
			Cursor.lockState = CursorLockMode.Locked;
			Cursor.visible = false;
		}

		/// <summary>
		/// Switches from the crafting tab back to the grid; does nothing unless the crafting menu
		/// is open.
		/// </summary>
		public void OnInventoryClicked()
		{
			if(!CraftingMenu.Instance.isOpen) return;

			CraftingMenu.Instance.CloseMenu();
			ShowSlots();

			// Both tab buttons share one ColorBlock copied from inventoryButton, changing only the
			// normal colour: light for the active tab, grey for the other.
			ColorBlock colorBlock = new ColorBlock();
			colorBlock.normalColor = new Color32(225, 225, 230, 255);
			colorBlock.highlightedColor = inventoryButton.colors.highlightedColor;
			colorBlock.selectedColor = inventoryButton.colors.selectedColor;
			colorBlock.disabledColor = inventoryButton.colors.disabledColor;
			colorBlock.pressedColor = inventoryButton.colors.pressedColor;
			colorBlock.fadeDuration = inventoryButton.colors.fadeDuration;
			colorBlock.colorMultiplier = inventoryButton.colors.colorMultiplier;
			inventoryButton.colors = colorBlock;
			// The same block with the grey colour is then given to the crafting button.
			colorBlock.normalColor = new Color32(142, 142, 142, 255);
			craftingButton.colors = colorBlock;
		}
		
		/// <summary>
		/// Switches from the grid to the crafting tab; does nothing if crafting is already open.
		/// </summary>
		public void OnCraftingClicked()
		{
			if(CraftingMenu.Instance.isOpen) return;

			// Slots are hidden before the crafting menu opens, so the two don't show at once.
			HideSlots();
			CraftingMenu.Instance.OpenMenu();

			// Mirror of OnInventoryClicked: the crafting button gets the light normal colour and
			// the inventory button the grey one.
			ColorBlock colorBlock = new ColorBlock();
			colorBlock.normalColor = new Color32(225, 225, 230, 255);
			colorBlock.highlightedColor = inventoryButton.colors.highlightedColor;
			colorBlock.selectedColor = inventoryButton.colors.selectedColor;
			colorBlock.disabledColor = inventoryButton.colors.disabledColor;
			colorBlock.pressedColor = inventoryButton.colors.pressedColor;
			colorBlock.fadeDuration = inventoryButton.colors.fadeDuration;
			colorBlock.colorMultiplier = inventoryButton.colors.colorMultiplier;
			craftingButton.colors = colorBlock;
			colorBlock.normalColor = new Color32(142, 142, 142, 255);
			inventoryButton.colors = colorBlock;
		}

		public void ShowSlots()
		{
			mainScrollViewContent.gameObject.SetActive(true);
		}

		public void HideSlots()
		{
			mainScrollViewContent.gameObject.SetActive(false);
			// The detail menu is closed too, since its item is no longer on screen.
			DetailMenu.Instance.CloseMenu();
		}

		/// <summary>
		/// Rebuilds hoverStack from UI raycasts at the mouse position and sets hoveringAnyItemMenu.
		/// </summary>
		protected void RefreshHoverStack()
		{
			// A fresh PointerEventData each frame, carrying only the current mouse position.
			pointerEventData = new PointerEventData(eventSystem);
			pointerEventData.position = Input.mousePosition;
			List<RaycastResult> results = new List<RaycastResult>();
			// Raycasts are appended into one list in this order: detail menu, object panel,
			// inventory canvas, so elements of the detail menu come first in the stack.
			if(DetailMenu.Instance.isOpen)
			{
				DetailMenu.Instance.raycaster.Raycast(pointerEventData, results);
			}
			if(ObjectInventoryDisplay.Instance.isOpen)
			{
				ObjectInventoryDisplay.Instance.raycaster.Raycast(pointerEventData, results);
			}
			raycaster.Raycast(pointerEventData, results);
							
			List<RectTransform> newHoverStack = new List<RectTransform>();
			hoveringAnyItemMenu = false;
			for(int i = 0; i < results.Count; i++)
			{
				// Panel backgrounds set hoveringAnyItemMenu but never enter the stack.
				if(results[i].gameObject == inventoryRect.gameObject || results[i].gameObject == storageScreenRect.gameObject || results[i].gameObject == ObjectInventoryDisplay.Instance.mainRect.gameObject)
				{
					hoveringAnyItemMenu = true;
					continue;
				}
				// Only registered rects enter the stack, keeping raycast order.
				if(hoverableElements.Contains(results[i].gameObject.GetComponent<RectTransform>()))
				{
					newHoverStack.Add(results[i].gameObject.GetComponent<RectTransform>());
				}
			}
			// The list is replaced, not edited, so no entries carry over from the last frame.
			hoverStack = newHoverStack;
		}

		/// <summary>
		/// Returns dividend divided by the nearest whole number of divisor-sized parts.
		/// </summary>
		protected float CalculateNearestCleanDivisor(float dividend, float divisor)
		{
			float ratio = dividend / divisor;
			// Mathf.Round sends halves to the even integer: 650 / 100 = 6.5 rounds to 6, giving
			// about 108.3. If the dividend is under half the divisor the count rounds to 0 and the
			// float division gives infinity.
			return dividend/Mathf.Round(ratio);
		}

		/// <summary>
		/// Maps each ItemColour to a fixed RGB colour at full alpha.
		/// </summary>
		public Color32 GetColourFromType(ItemColour colour)
		{
			switch(colour)
			{
				case ItemColour.White:
				return new Color32(255, 255, 255, 255);
				case ItemColour.Blue:
				return new Color32(66, 137, 255, 255);
				case ItemColour.Orange:
				return new Color32(255, 145, 0, 255);
				case ItemColour.LightGreen:
				return new Color32(80, 200, 100, 255);
				case ItemColour.Yellow:
				return new Color32(255, 230, 90, 255);
				case ItemColour.LightBlue:
				return new Color32(100, 200, 255, 255);
				case ItemColour.StrongOrange:
				return new Color32(240, 90, 0, 255);
				case ItemColour.Magenta:
				return new Color32(180, 0, 255, 255);
				
				case ItemColour.Cyan:
				return new Color32(0, 255, 240, 255);
				case ItemColour.Red:
				return new Color32(255, 75, 75, 255);
				case ItemColour.BrightGreen:
				return new Color32(125, 225, 55, 255);
				case ItemColour.DeepBlue:
				return new Color32(0, 160, 255, 255);
				case ItemColour.LightPurple:
				return new Color32(230, 90, 255, 255);
				case ItemColour.StrongYellow:
				return new Color32(255, 190, 0, 255);
				case ItemColour.LimeGreen:
				return new Color32(140, 255, 80, 255);
				case ItemColour.Grey:
				return new Color32(155, 155, 155, 255);

				case ItemColour.CoalMachine:
				return new Color32(175, 90, 90, 255);
				case ItemColour.PetrolMachine:
				return new Color32(225, 175, 95, 255);
				case ItemColour.ElectricMachine:
				return new Color32(100, 200, 255, 255);
			}
			// Reached only for values outside the enum, such as a cast integer; those fall back to
			// white.
			Debug.LogWarning("Colour enum not accounted for. Colour will default to white.");
			return new Color32(255, 255, 255, 255);
		}

		/// <summary>
		/// Ctrl-click transfer: moves the hovered slot's stack to the other side of whichever
		/// screen is open, storage box, object panel, or hotbar and grid, as far as space allows.
		/// </summary>
		protected void QuickMoveItem()
		{
			// Quick move is off in programming mode.
			if(ProgrammingManager.Instance.programmingMode) {return;}

			AudioManager.Instance.PlayUISound(dragEndSound, 1f, 0.035f);
			
			// If we have storage screen open then transfter items between inv and box
			if(storageScreenOpen)
			{
				// Transfer items from storage box to players inventory
				int _amount = firstHoveredItemSlot.storedItem.amount;
				// The direction depends on whether the hovered item's slot belongs to the opened
				// box: box to player, or player to box.
				if(IsItemStoredInOpenedBox(firstHoveredItemSlot.storedItem))
				{
					// _amount was read before the loop because the stored amount shrinks on each
					// step.
					for(int i = 0; i < _amount; i++)
					{
						// Moves one unit at a time, checking space before each, so a partial stack
						// stays in the source when the target fills up.
						if(!CanItemBeAddedToInventory(firstHoveredItemSlot.storedItem.objectAssetPath, firstHoveredItemSlot.storedItem.canStack))
						{
							break;
						}
						// Each unit keeps its durability and goes through the normal add path,
						// grid first.
						AddItemToInventory(firstHoveredItemSlot.storedItem.objectAssetPath, 1, false, false, firstHoveredItemSlot.storedItem.durability);
						
						firstHoveredItemSlot.ChangeStoredItemAmount(-1);	
						// Stops once the source slot is empty.
						if(firstHoveredItemSlot.storedItem == null || firstHoveredItemSlot.storedItem.amount == 0) 
						{
							break;
						}
					}
				}
				// Transfer items from players inventory to storage box
				else
				{
					for(int i = 0; i < _amount; i++)
					{
						// Same one-at-a-time transfer into the box, checked with the box's own
						// CanItemBeStored.
						if(!openedStorageBox.CanItemBeStored(firstHoveredItemSlot.storedItem.objectAssetPath, firstHoveredItemSlot.storedItem.canStack))
						{
							break;
						}
						openedStorageBox.InsertItem(firstHoveredItemSlot.storedItem.objectAssetPath, firstHoveredItemSlot.storedItem.canStack, firstHoveredItemSlot.storedItem.durability);
						
						firstHoveredItemSlot.ChangeStoredItemAmount(-1);	
						if(firstHoveredItemSlot.storedItem == null || firstHoveredItemSlot.storedItem.amount == 0)
						{
							break;
						}
					}
				}

				// Refresh storage variables
				if(openedStorageBox != null)
				{
					// The box's stored variables are refreshed once after the transfer.
					openedStorageBox.RefreshStorageVars();
				}
			}
			// We don't have storage screen open. We need to check if object menu (generator, autocrafter) is open and handle transfer
			else if(ObjectInventoryDisplay.Instance.isOpen)
			{
				// With an object panel open, a hotbar stack goes into the object's inventory; any
				// other slot's stack goes to the hotbar and then the grid.
				if(firstHoveredItemSlot is HotbarItemSlot)
				{
					// Check if fuel slot is open for this generator menu
					if(ObjectInventoryDisplay.Instance.inventory.pFuelSlot != null && firstHoveredItemSlot.storedItem.objectAssetPath == "Components/Coal/Coal")
					{
						// Coal goes to the object's fuel slot first when the object has one.
						ObjectInventoryItemSlot slot = ObjectInventoryDisplay.Instance.inventory.pFuelSlot;
						if(slot.storedItem == null)
						{
							// An empty fuel slot takes the whole stack and the source item is
							// destroyed.
							slot.SetNewStoredItem(firstHoveredItemSlot.storedItem.objectAssetPath, firstHoveredItemSlot.storedItem.amount, firstHoveredItemSlot.storedItem.durability);
							slot.storedItem.CreateUI();
							firstHoveredItemSlot.storedItem.DestroyItem();
						}
						else
						{
							// However much of slot for available space, we subtract from the hotbar slot and add the opposite to the fuel slot
							for(int i = slot.storedItem.amount; i < slot.stackLimit; i++)
							{
								// Otherwise the fuel slot is topped up one unit at a time; e.g.
								// fuel 45 with limit 50 and 10 coal moves 5, leaving 50 and 5.
								firstHoveredItemSlot.ChangeStoredItemAmount(-1);
								slot.ChangeStoredItemAmount(1);
								if(firstHoveredItemSlot.storedItem == null || firstHoveredItemSlot.storedItem.amount == 0) 
								{
									break;
								}
							}
						}
					}
					// Insert whatever reamins of the entire slot (what couldn't fit into fuel slot)
					if(firstHoveredItemSlot.storedItem != null)
					{
						// Whatever is left is inserted one unit at a time; units the object can't
						// accept stay in the hotbar slot.
						int _amount = firstHoveredItemSlot.storedItem.amount;
						for(int i = 0; i < _amount; i++)
						{
							if(ObjectInventoryDisplay.Instance.inventory.CanItemBeInserted(firstHoveredItemSlot.storedItem.objectAssetPath, 1))
							{
								ObjectInventoryDisplay.Instance.inventory.InsertItem(firstHoveredItemSlot.storedItem.objectAssetPath, 1, firstHoveredItemSlot.storedItem.durability, true);
								firstHoveredItemSlot.storedItem.ChangeAmount(-1);
							}
						}
					}
				}
				// Inventory slot -> straight into hotbar
				else
				{
					// Hotbar slots are tried in order: an empty slot takes the whole remaining
					// stack, and a matching stackable stack is topped up to its stackLimit.
					for(int i = 0; i < hotBarItems.Length; i++)
					{
						if(hotBarItems[i].storedItem == null)
						{
							hotBarItems[i].SetNewStoredItem(firstHoveredItemSlot.storedItem.objectAssetPath, firstHoveredItemSlot.storedItem.amount, firstHoveredItemSlot.storedItem.durability);
							hotBarItems[i].storedItem.CreateUI();
							// Removing the full amount empties the source slot, which ends the
							// loop at the check below.
							firstHoveredItemSlot.ChangeStoredItemAmount(-firstHoveredItemSlot.storedItem.amount);
						}
						else if(hotBarItems[i].storedItem.objectAssetPath == firstHoveredItemSlot.storedItem.objectAssetPath && firstHoveredItemSlot.storedItem.canStack)
						{
							for(int j = hotBarItems[i].storedItem.amount; j < hotBarItems[i].stackLimit; j++)
							{
								firstHoveredItemSlot.ChangeStoredItemAmount(-1);
								hotBarItems[i].ChangeStoredItemAmount(1);
								if(firstHoveredItemSlot.storedItem == null || firstHoveredItemSlot.storedItem.amount == 0) 
								{
									break;
								}
							}
						}
						if(firstHoveredItemSlot.storedItem == null || firstHoveredItemSlot.storedItem.amount == 0)
						{
							break;
						}
					}
					// any remaining items go to main inventory
					if(firstHoveredItemSlot.storedItem != null)
					{
						// What the hotbar couldn't take goes to the main grid with the same
						// empty-or-top-up rule.
						for(int i = 0; i < items.Length; i++)
						{
							if(items[i].storedItem == null)
							{
								items[i].SetNewStoredItem(firstHoveredItemSlot.storedItem.objectAssetPath, firstHoveredItemSlot.storedItem.amount, firstHoveredItemSlot.storedItem.durability);
								items[i].storedItem.CreateUI();
								firstHoveredItemSlot.ChangeStoredItemAmount(-firstHoveredItemSlot.storedItem.amount);
							}
							else if(items[i].storedItem.objectAssetPath == firstHoveredItemSlot.storedItem.objectAssetPath && firstHoveredItemSlot.storedItem.canStack)
							{
								for(int j = items[i].storedItem.amount; j < items[i].stackLimit; j++)
								{
									firstHoveredItemSlot.ChangeStoredItemAmount(-1);
									items[i].ChangeStoredItemAmount(1);
									if(firstHoveredItemSlot.storedItem == null || firstHoveredItemSlot.storedItem.amount == 0) 
									{
										break;
									}
								}
							}
							if(firstHoveredItemSlot.storedItem == null || firstHoveredItemSlot.storedItem.amount == 0)
							{
								break;
							}
						}
					}
				}
			}
			// We don't have storage screen open. We need to transfer items between hotbar and main inventory
			else
			{
				// With nothing else open, quick move swaps sides: a hotbar stack moves to the grid
				// and any other stack moves to the hotbar.
				if(firstHoveredItemSlot is HotbarItemSlot)
				{
					for(int i = 0; i < items.Length; i++)
					{
						if(items[i].storedItem == null)
						{
							items[i].SetNewStoredItem(firstHoveredItemSlot.storedItem.objectAssetPath, firstHoveredItemSlot.storedItem.amount, firstHoveredItemSlot.storedItem.durability);
							items[i].storedItem.CreateUI();
							// An empty target takes the whole stack, and the source item is
							// destroyed rather than emptied by count.
							firstHoveredItemSlot.storedItem.DestroyItem();
						}
						else if(items[i].storedItem.objectAssetPath == firstHoveredItemSlot.storedItem.objectAssetPath && firstHoveredItemSlot.storedItem.canStack)
						{
							for(int j = items[i].storedItem.amount; j < items[i].stackLimit; j++)
							{
								firstHoveredItemSlot.ChangeStoredItemAmount(-1);
								items[i].ChangeStoredItemAmount(1);
								if(firstHoveredItemSlot.storedItem == null || firstHoveredItemSlot.storedItem.amount == 0) 
								{
									break;
								}
							}
						}
						if(firstHoveredItemSlot.storedItem == null || firstHoveredItemSlot.storedItem.amount == 0)
						{
							break;
						}
					}
				}
				else
				{
					for(int i = 0; i < hotBarItems.Length; i++)
					{
						if(hotBarItems[i].storedItem == null)
						{
							hotBarItems[i].SetNewStoredItem(firstHoveredItemSlot.storedItem.objectAssetPath, firstHoveredItemSlot.storedItem.amount, firstHoveredItemSlot.storedItem.durability);
							hotBarItems[i].storedItem.CreateUI();
							// Same whole-stack move into the first empty hotbar slot.
							firstHoveredItemSlot.storedItem.DestroyItem();
						}
						else if(hotBarItems[i].storedItem.objectAssetPath == firstHoveredItemSlot.storedItem.objectAssetPath && firstHoveredItemSlot.storedItem.canStack)
						{
							for(int j = hotBarItems[i].storedItem.amount; j < hotBarItems[i].stackLimit; j++)
							{
								firstHoveredItemSlot.ChangeStoredItemAmount(-1);
								hotBarItems[i].ChangeStoredItemAmount(1);
								if(firstHoveredItemSlot.storedItem == null || firstHoveredItemSlot.storedItem.amount == 0) 
								{
									break;
								}
							}
						}
						if(firstHoveredItemSlot.storedItem == null || firstHoveredItemSlot.storedItem.amount == 0)
						{
							break;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Picks up the hovered item: builds a carried copy, removes that many units from the
		/// origin slot and shows the drag background.
		/// </summary>
		protected void StartItemDrag()
		{
			// A drag only starts when the topmost hovered element is an item rect.
			if(firstHoveredElement == null) {return;}
			if(!itemRectToClass.ContainsKey(firstHoveredElement)) {return;}

			int amount = itemRectToClass[firstHoveredElement].amount;
			if(Input.GetMouseButtonDown(1))
			{
				// Right click takes half, rounded up: 7 gives 4, 1 gives 1.
				amount = (int)(itemRectToClass[firstHoveredElement].amount / 2f + 0.5f);
			}
			// The origin slot is remembered before its amount changes, so EndItemDrag can return
			// units to it.
			draggedItemOriginSlot = itemRectToClass[firstHoveredElement].slot;
			// The carried item has no slot of its own; isInfinite and durability are copied from
			// the source.
			draggedItem = new InventoryItem(itemRectToClass[firstHoveredElement].objectAssetPath, amount, itemRectToClass[firstHoveredElement].isInfinite, itemRectToClass[firstHoveredElement].durability, null);
			// The grab offset keeps the item under the cursor where it was clicked.
			draggedItemOffset = Input.mousePosition - firstHoveredElement.position;
			// The carried item is drawn on the HUD canvas.
			draggedItem.CreateUI(HUDSystem.Instance.pCanvas.GetComponent<RectTransform>());
			draggedItem.pItemRect.SetSiblingIndex(canvas.GetComponent<RectTransform>().childCount - 1);
			// Removes the carried units from the origin; taking the whole stack can leave it
			// empty, which EndItemDrag checks when it has to put units back.
			draggedItemOriginSlot.ChangeStoredItemAmount(-amount);
			draggedItemBackground.gameObject.SetActive(true);
			// The background is drawn 10 px smaller than a slot.
			draggedItemBackground.sizeDelta = new Vector2(slotWidth - 10, slotWidth - 10);
			// Positions the item at once, before the next frame.
			UpdateItemDrag();
			// The detail menu closes while dragging; CheckItemHover won't reopen it until the drag
			// ends.
			DetailMenu.Instance.CloseMenu();
		} 

		/// <summary>
		/// Moves the carried item and its background with the cursor, and shows the hover indicator
		/// over a hovered hotbar slot.
		/// </summary>
		protected void UpdateItemDrag()
		{
			if(draggedItem == null) {return;}
			draggedItem.pItemRect.position = Input.mousePosition - draggedItemOffset;
			draggedItemBackground.position = draggedItem.pItemRect.position;

			// The indicator marks the hotbar slot the item would land in; otherwise it is hidden.
			if(firstHoveredHotbarSlot != null && hotBarSlotRects.Contains(firstHoveredHotbarSlot))
			{
				ShowHoverIndicator(firstHoveredHotbarSlot.position);
				return;
			}
			HideHoverIndicator();
		}

		/// <summary>
		/// Places the carried units where the cursor is, returns them to the origin, or drops them
		/// in the world, then always calls FinalizeDrag.
		/// </summary>
		protected void EndItemDrag()
		{
			// If our first hovered thing is a item slot (so we aren't hovering the purge button or not hovering anything)
			if(firstHoveredItemSlot != null) 
			{
				// If target slot for drag contains nothing
				if(firstHoveredItemSlot.storedItem == null)
				{
					// There's 2 reasons the drag can still fail from here
					// 1) We restrict the insertion of different items into this slot, and this is the item we're restricted to
					// 2) We are not allowed to insert items into this slot (machines, for example)
					// (We check both right here)
                    if (firstHoveredItemSlot.itemRestriction == string.Empty || firstHoveredItemSlot.itemRestriction == draggedItem.objectAssetPath)
                    {
                        // An empty target takes the whole carried stack only if its restriction
                        // allows this item and the player may insert into it.
                        if (firstHoveredItemSlot.playerCanInsertItems)
                        {
							// Instruct storable to update itself now it's been added to slot
							firstHoveredItemSlot.SetNewStoredItem(draggedItem.objectAssetPath, draggedItem.amount, draggedItem.durability);
							firstHoveredItemSlot.storedItem.CreateUI();
							// FinalizeDrag runs here and the method returns, so the code below is
							// skipped.
							FinalizeDrag();
							return;
						}
					}
					// We failed to insert into empty slot
					// Try to restore items back to hand
					if(draggedItemOriginSlot.storedItem == null)
					{
						// We can't insert this item into that slot, so we just return it
						draggedItemOriginSlot.SetNewStoredItem(draggedItem.objectAssetPath, draggedItem.amount, draggedItem.durability);
						// The units go back into an empty origin as a new item.
						draggedItemOriginSlot.storedItem.CreateUI();
					}
					else if(draggedItemOriginSlot.storedItem.objectAssetPath == draggedItem.objectAssetPath)
					{
						// We can't insert this item into that slot, so we just return it
						draggedItemOriginSlot.ChangeStoredItemAmount(draggedItem.amount);
					}
					else
					{
						// If something else now fills the origin, each unit is dropped in the
						// world with a growing vertical offset so they don't spawn inside each
						// other.
						for(int i = 0; i < draggedItem.amount; i++)
						{
							DropObject(draggedItem.objectAssetPath, false, draggedItem.durability, i);
						}
					}
				}
				// If target slot contains item that's the same as what we're trying to drop in it, and the slot allows item insertion...
				else if(firstHoveredItemSlot.storedItem.objectAssetPath == draggedItem.objectAssetPath && firstHoveredItemSlot.playerCanInsertItems)
				{
					// We need to remember the amount as it changes when we stack
					int temp = draggedItem.amount;
					// Same item in the target: tops it up to its stackLimit one unit at a time;
					// e.g. target 45 with limit 50 and 12 carried adds 5 and leaves 7.
					for(int i = firstHoveredItemSlot.storedItem.amount; i < firstHoveredItemSlot.stackLimit; i++)
					{
						firstHoveredItemSlot.ChangeStoredItemAmount(1);
						temp--;
						// Breaks early once everything carried fits.
						if(temp == 0) {break;}
					}
					// Replace the items we couldn't stack
					if(temp > 0)
					{
						// Leftovers return to the origin, or are dropped if the origin now holds
						// something else.
						if(draggedItemOriginSlot.storedItem == null)
						{
							draggedItemOriginSlot.SetNewStoredItem(draggedItem.objectAssetPath, temp, draggedItem.durability);
							draggedItemOriginSlot.storedItem.CreateUI();
						}
						else if(draggedItemOriginSlot.storedItem.objectAssetPath == draggedItem.objectAssetPath)
						{
							draggedItemOriginSlot.ChangeStoredItemAmount(temp);
						}
						else
						{
							for(int i = 0; i < temp; i++)
							{
								DropObject(draggedItem.objectAssetPath, false, draggedItem.durability, i);
							}
						}
					}
				}
				// If target slot is a type that's different to the item we tried to drop
				else
				{
					// Before we swap items let's make sure the target slot can hold the item we're trying to put in it. (Restriction is empty or it's what we're dragging.)
					// Then let's make sure the slot allows item insertion (machines, for example)
                    if (firstHoveredItemSlot.itemRestriction == string.Empty || firstHoveredItemSlot.itemRestriction == draggedItem.objectAssetPath)
                    {
                        // A different item in the target is swapped only if the restriction and
                        // insert checks pass.
                        if (firstHoveredItemSlot.playerCanInsertItems)
                        {
							// Now swap items...
							if(draggedItemOriginSlot.storedItem == null)
							{
								// Swap: an empty origin takes the target's item, then the target
								// takes the carried stack.
								draggedItemOriginSlot.SetNewStoredItem(firstHoveredItemSlot.storedItem.objectAssetPath, firstHoveredItemSlot.storedItem.amount, firstHoveredItemSlot.storedItem.durability);
								draggedItemOriginSlot.storedItem.CreateUI();
								// Set new slot
								firstHoveredItemSlot.SetNewStoredItem(draggedItem.objectAssetPath, draggedItem.amount, draggedItem.durability);
								firstHoveredItemSlot.storedItem.CreateUI();
								FinalizeDrag();
								return;
							}
							else if(draggedItemOriginSlot.storedItem.objectAssetPath == draggedItem.objectAssetPath)
							{
								// If the origin still holds the same item, as after a right-click
								// half pickup, the carried units go back there and no swap
								// happens.
								draggedItemOriginSlot.ChangeStoredItemAmount(draggedItem.amount);
								FinalizeDrag();
								return;
							}
							else
							{
								// Otherwise the carried units are dropped.
								for(int i = 0; i < draggedItem.amount; i++)
								{
									DropObject(draggedItem.objectAssetPath, false, draggedItem.durability, i);
								}
								FinalizeDrag();
								return;
							}
						}
					}
					// When the target refuses the item, the units go back to the origin or are
					// dropped, by the same rule as above.
					if(draggedItemOriginSlot.storedItem == null)
					{
						draggedItemOriginSlot.SetNewStoredItem(draggedItem.objectAssetPath, draggedItem.amount, draggedItem.durability);
						draggedItemOriginSlot.storedItem.CreateUI();
					}
					else if(draggedItemOriginSlot.storedItem.objectAssetPath == draggedItem.objectAssetPath)
					{
						draggedItemOriginSlot.ChangeStoredItemAmount(draggedItem.amount);
					}
					else
					{
						for(int i = 0; i < draggedItem.amount; i++)
						{
							DropObject(draggedItem.objectAssetPath, false, draggedItem.durability, i);
						}
					}
				}
			}
			// If the mouse is above nothing... drop item
			else
			{
				// No slot under the cursor, whether over empty space or a non-slot element: every
				// carried unit is dropped.
				for(int i = 0; i < draggedItem.amount; i++)
				{
					DropObject(draggedItem.objectAssetPath, false, draggedItem.durability, i);
				}
			}
			// Regardless of drop just finalise stuff
			FinalizeDrag();
		}

		/// <summary>
		/// Clears drag state after EndItemDrag: removes the carried item's rect, refreshes the open
		/// box and hides the drag visuals.
		/// </summary>
		protected void FinalizeDrag()
		{
			// draggedItem must still be set here; this removes its UI before the reference is
			// cleared.
			draggedItem.RemoveUI(true);
			draggedItem = null;
			draggedItemOffset = Vector3.zero;
			// A drag may have moved units into or out of the open box, so its variables are
			// refreshed.
			if(openedStorageBox != null)
			{
				openedStorageBox.RefreshStorageVars();
			}
			AudioManager.Instance.PlayUISound(dragEndSound, 1f, 0.035f);
			HideHoverIndicator();
			draggedItemBackground.gameObject.SetActive(false);
			draggedStorageItemBackground.gameObject.SetActive(false);
		}

		/// <summary>
		/// Sets an item rect's amount label to a given number without changing the item.
		/// </summary>
		protected void SetTemporaryDisplayAmount(RectTransform itemRect, int tempAmount)
		{
			if(itemRect == null)
			{
				Debug.LogWarning("ItemRect null");
				return;
			}
			
			// An amount of 1 hides the label.
			if(tempAmount == 1)
			{
				itemRect.Find("Content").Find("Amount").gameObject.SetActive(false);
				return;
			}
			
			string amount = "Amount";
			// Above 999 the label shows "999+", otherwise e.g. 12 shows "12x".
			if(tempAmount > 999)
			{
				amount = "999+";
			}
			else
			{
				amount = tempAmount.ToString() + "x";
			}
			itemRect.Find("Content").Find("Amount").GetComponent<Text>().text = amount;
			itemRect.Find("Content").Find("Amount").gameObject.SetActive(true);
		}

		/// <summary>
		/// Answers whether one more unit would fit: any empty slot, or a matching stackable stack
		/// below its stackLimit.
		/// </summary>
		public bool CanItemBeAddedToInventory(string _assetPath, bool _canStack)
		{
			for(int i = 0; i < items.Length; i++)
			{
				if(items[i].storedItem != null)
				{
					// With _canStack false, only empty slots count.
					if(items[i].storedItem.objectAssetPath == _assetPath && _canStack && items[i].storedItem.amount < items[i].stackLimit)
					{
						return true;
					}
				}
				else
				{
					// The first empty slot returns true at once, before any later stacks are
					// checked.
					return true;
				}
			} 
			// Hotbar slots are checked only when every grid slot is filled and none can take the
			// unit.
			for(int i = 0; i < hotBarItems.Length; i++)
			{
				if(hotBarItems[i].storedItem != null)
				{
					if(hotBarItems[i].storedItem.objectAssetPath == _assetPath && _canStack && hotBarItems[i].storedItem.amount < hotBarItems[i].stackLimit)
					{
						return true;
					}
				}
				else
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Adds an amount of an item: stackable items top up existing stacks and then open new
		/// ones, non-stackable items take one free slot per unit, and anything that won't fit is
		/// dropped.
		/// </summary>
		public void AddItemToInventory(string _assetPath, int _amount, bool _isInfinite, bool prioritiseHotbar = false, float _durability = 0f, bool playSound = false)
		{
			// Listed asset paths are rewritten to their replacements before validation.
			_assetPath = GetRedundancyCorrectedAssetPath(_assetPath);

			// Paths that are empty or don't load from Resources are rejected with a warning.
			if(!IsAssetPathValid(_assetPath))
			{
				Debug.LogWarning("AddItemToInventory: _assetPath isn't valid. Item won't be added to inventory.");
				return;
			}

			// The prefab at the path must carry a CraftableObject; its flag decides between the
			// stacking and one-per-slot paths.
			bool _canStack = Resources.Load<GameObject>(_assetPath).GetComponent<CraftableObject>().pCanStackInInventory;

			// added turns true only when an existing stack absorbs the whole amount.
			bool added = false;

			if(playSound)
			{
				// Random.Range with int bounds excludes the upper value, so the pick is from index
				// 0 up to Length - 2.
				AudioManager.Instance.PlayUISound(pickupSounds[Random.Range(0, pickupSounds.Length - 1)], Random.Range(1f, 1.3f), 0.04f);
			}

			if(_canStack)
			{
				// Try to add to hotbar first
				if(prioritiseHotbar)
				{
					// With prioritiseHotbar, matching hotbar stacks are topped up to stackSize
					// first, carrying any remainder on.
					for(int i = 0; i < hotBarItems.Length; i++)
					{
						if(hotBarItems[i].storedItem != null && hotBarItems[i].storedItem.objectAssetPath == _assetPath)
						{
							if(hotBarItems[i].storedItem.amount + _amount > stackSize)
							{
								// E.g. a stack of 45 with 20 incoming: 5 fit, the stack reaches 50
								// and 15 carry over.
								int leftOver = stackSize - hotBarItems[i].storedItem.amount;
								hotBarItems[i].storedItem.ChangeAmount(leftOver);
								_amount -= leftOver;
							}
							else
							{
								hotBarItems[i].storedItem.ChangeAmount(_amount);
								added = true;
								break;
							}
						}
					}

					// Try to add to inventory
					if(!added)
					{
						// Try to add to a new hotbar stack if there's a free hotbar slot
						if(prioritiseHotbar && GetFirstFreeHotbarIndex() != -1)
						{
							// A free hotbar slot takes the remainder as new stacks; _amount is
							// zeroed, so the later new-stack step, which still runs because added
							// stays false, adds nothing.
							AddItemsToNewHotbarStack(_assetPath, _amount, _isInfinite, _durability);
							_amount = 0;
						}
						else
						{
							// With no free hotbar slot, matching grid stacks are topped up
							// instead.
							for(int i = 0; i < items.Length; i++)
							{
								if(items[i].storedItem != null && items[i].storedItem.objectAssetPath == _assetPath)
								{
									if(items[i].storedItem.amount + _amount > stackSize)
									{
										int leftOver = stackSize - items[i].storedItem.amount;
										items[i].storedItem.ChangeAmount(leftOver);
										_amount -= leftOver;
									}
									else
									{
										items[i].storedItem.ChangeAmount(_amount);
										added = true;
										break;
									}
								}
							}
						}
					}
				}
				// Try to add to inventory first
				else
				{
					// Add to full stack
					for(int i = 0; i < items.Length; i++)
					{
						// Without prioritiseHotbar, matching grid stacks are topped up first, then
						// matching hotbar stacks.
						if(items[i].storedItem != null && items[i].storedItem.objectAssetPath == _assetPath)
						{
							// E.g. grid Screws at 45 with 20 incoming: the stack reaches 50 and 15
							// go on to the hotbar stacks and then to new stacks.
							if(items[i].storedItem.amount + _amount > stackSize)
							{
								int leftOver = stackSize - items[i].storedItem.amount;
								items[i].storedItem.ChangeAmount(leftOver);
								_amount -= leftOver;
							}
							else
							{
								items[i].storedItem.ChangeAmount(_amount);
								added = true;
								break;
							}
						}
					}

					// Try to add to hotbar
					if(!added)
					{
						for(int i = 0; i < hotBarItems.Length; i++)
						{
							if(hotBarItems[i].storedItem != null && hotBarItems[i].storedItem.objectAssetPath == _assetPath)
							{
								if(hotBarItems[i].storedItem.amount + _amount > stackSize)
								{
									int leftOver = stackSize - hotBarItems[i].storedItem.amount;
									hotBarItems[i].storedItem.ChangeAmount(leftOver);
									_amount -= leftOver;
								}
								else
								{
									hotBarItems[i].storedItem.ChangeAmount(_amount);
									added = true;
									break;
								}
							}
						}
					}
				}
			}
 
			// Whatever the existing stacks didn't absorb goes into new stacks or single slots.
			if(!added)
			{
				if(_canStack)
				{
					// Try to add a new inventory stack, if there's free hotbar slot then add to that instead
					if(prioritiseHotbar && GetFirstFreeHotbarIndex() != -1)
					{
						// New stacks go to the hotbar when prioritised and a hotbar slot is free,
						// else to the grid, which overflows into the hotbar.
						AddItemsToNewHotbarStack(_assetPath, _amount, _isInfinite, _durability);
					}
					else
					{
						AddItemsToNewInvStack(_assetPath, _amount, _isInfinite, _durability);
					}
				}
				else
				{
					// Non-stackable items take one free slot per unit.
					int asset;
					// Try to add to hotbar first
					if(prioritiseHotbar)
					{
						// Hotbar first; when it's full the grid, and when both are full the rest
						// is dropped.
						while(_amount > 0)
						{
							// Hotbar
							asset = GetFirstFreeHotbarIndex();
							if(asset == -1)
							{
								// Then to inventory if hotbar is full
								asset = GetFirstFreeSlotIndex();
								if(asset == -1)
								{
									// Both inventories are full, drop the items
									Debug.LogWarning("Inventory full: items will be dropped.");
									for(int i = 0; i < _amount; i++)
									{
										DropObject(_assetPath, _isInfinite, _durability);
									}
									// Returns straight after dropping, since nothing is left to
									// place.
									return;
								}
								items[asset].SetNewStoredItem(_assetPath, 1, _durability);
								items[asset].storedItem.CreateUI();
								_amount -= 1;
							}
							// Else, add to hotbar
							else
							{
								hotBarItems[asset].SetNewStoredItem(_assetPath, 1, _durability);
								hotBarItems[asset].storedItem.CreateUI();
								_amount -= 1;
								// A unit landing in the equipped hotbar slot is equipped at once,
								// unless in programming mode.
								if(equipIndex == asset && !ProgrammingManager.Instance.programmingMode)
								{
									HotbarItem hotbarItem = (HotbarItem)hotBarItems[asset].storedItem;
									hotbarItem.Equip();
								}
							}
						}
					}
					// Try to add to inventory first
					else
					{
						// Grid first, then hotbar, then dropped.
						while(_amount > 0)
						{
							// Inventory
							asset = GetFirstFreeSlotIndex();
							if(asset == -1)
							{
								// Then hotbar if no space in inventory
								asset = GetFirstFreeHotbarIndex();
								if(asset == -1)
								{
									// Both inventories are full, drop the items
									Debug.LogWarning("Inventory full: items will be dropped.");
									for(int i = 0; i < _amount; i++)
									{
										DropObject(_assetPath, _isInfinite, _durability);
									}
									// Same early return once the remainder is dropped.
									return;
								}
								hotBarItems[asset].SetNewStoredItem(_assetPath, 1, _durability);
								hotBarItems[asset].storedItem.CreateUI();
								_amount -= 1;
								// Same equip rule when the unit lands in the equipped hotbar slot.
								if(equipIndex == asset && !ProgrammingManager.Instance.programmingMode)
								{
									HotbarItem hotbarItem = (HotbarItem)hotBarItems[asset].storedItem;
									hotbarItem.Equip();
								}
							}
							else
							{
								items[asset].SetNewStoredItem(_assetPath, 1, _durability);
								items[asset].storedItem.CreateUI();
								_amount -= 1;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Splits an amount into stacks of at most stackSize and puts each in the next free hotbar
		/// slot; e.g. 120 becomes 50, 50 and 20.
		/// </summary>
		public void AddItemsToNewHotbarStack(string _assetPath, int _amount, bool _isInfinite, float _durability)
		{
			while(_amount > 0)
			{
				int _stackSize = _amount;
				if(_amount > stackSize)
				{
					_stackSize = stackSize;
				}

				// Hotbar
				int asset = GetFirstFreeHotbarIndex();
				// With no free hotbar slot, every remaining unit is dropped one by one.
				if(asset == -1)
				{
					Debug.LogWarning("Inventory full: items will be dropped.");
					for(int i = 0; i < _amount; i++)
					{
						DropObject(_assetPath, _isInfinite, _durability);
					}
					return;
				}
				else
				{
					hotBarItems[asset].SetNewStoredItem(_assetPath, _stackSize, _durability);
					hotBarItems[asset].storedItem.CreateUI();

					// A stack placed in the equipped slot is equipped, unless in programming mode.
					if(equipIndex == asset && !ProgrammingManager.Instance.programmingMode)
					{
						HotbarItem hotbarItem = (HotbarItem)hotBarItems[asset].storedItem;
						hotbarItem.Equip();
					}
				}
				_amount -= _stackSize;
			}
		}
		
		/// <summary>
		/// Same split into stacks of at most stackSize, filling free grid slots in order.
		/// </summary>
		protected void AddItemsToNewInvStack(string _assetPath, int _amount, bool _isInfinite, float _durability)
		{
			while(_amount > 0)
			{
				int _stackSize = _amount;
				if(_amount > stackSize)
				{
					_stackSize = stackSize;
				}

				// Inventory
				int asset = GetFirstFreeSlotIndex();
				if(asset == -1)
				{
					// When the grid is full the rest goes to AddItemsToNewHotbarStack, which drops
					// anything that doesn't fit there either.
					AddItemsToNewHotbarStack(_assetPath, _amount, _isInfinite, _durability);
					return;
				}
				else
				{
					items[asset].SetNewStoredItem(_assetPath, _stackSize, _durability);
					items[asset].storedItem.CreateUI();
				}
				_amount -= _stackSize;
			}
		}

		/// <summary>
		/// Index of the first empty grid slot, or -1 when all are filled.
		/// </summary>
		protected int GetFirstFreeSlotIndex()
		{
			for(int i = 0; i < items.Length; i++)
			{
				if(items[i].storedItem == null)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Index of the first empty hotbar slot, or -1 when all are filled.
		/// </summary>
		public int GetFirstFreeHotbarIndex()
		{
			for(int i = 0; i < hotBarItems.Length; i++)
			{
				if(hotBarItems[i].storedItem == null)
				{
					return i;
				}
			}
			return -1;
		}
		
		/// <summary>
		/// Builds one slot rect per grid slot, registers each in the slot list, the slot map and
		/// the hover list, then lays them out.
		/// </summary>
		public void CreateSlots()
		{		
			// Guards against building the slots a second time.
			if(slotRects.Count > 1)
			{
				Debug.LogWarning("Slots already exist");
				return;
			}
			for(int i = 0; i < slotCount; i++)
			{
				RectTransform slotRect = GameObject.Instantiate(slotPrefab, slotContainer).GetComponent<RectTransform>();
				slotRect.gameObject.name = "Slot_" + i;
				slotRects.Add(slotRect);
				// Rect i maps to items[i], so the grid order on screen matches the array order.
				itemSlotRectToClass.Add(slotRect, items[i]);
				hoverableElements.Add(slotRect);
			}
			// Layout needs the rects to exist, so it runs after they are created.
			PositionInventory();
		}

		/// <summary>
		/// Lays out the grid row by row from the content width, then sizes and places the window,
		/// and the storage screen too when it is open.
		/// </summary>
		public void PositionInventory()
		{
			// Column count is the whole number of slots that fit; with slotWidth 100 on a 601 px
			// content width that is 6.
			int width = (int)(GetContentWidth() / slotWidth);
			columnCount = width;
			// Position slots
			for(int i = 0; i < slotRects.Count; i++)
			{
				// Slots are positioned by centre from the top-left: with slotWidth 100 and 6
				// columns, slot 7 is row 1, column 1, at (150, -150).
				slotRects[i].sizeDelta = new Vector2(slotWidth, slotWidth);
				int row = i / width;
				int column = i % width;
				slotRects[i].anchoredPosition = new Vector2(column * slotWidth + slotWidth / 2, -(row * slotWidth) - slotWidth / 2);
			}

			// Position inventory items
			for(int i = 0; i < items.Length; i++)
			{
				// Item rects follow their slots after a slot moves or resizes.
				if(items[i].storedItem != null) 
				{
					items[i].storedItem.RefreshItemUITransform();
				}	
			}

			// Integer division gives the last row index: 60 slots in 6 columns gives 59 / 6 = 9,
			// so 9 * 100 + 100 = 1000 px.
			float prefferedMainContentHeight = (slotRects.Count - 1) / width * slotWidth + slotWidth;
			
			// Resize Inventory window
			float maxInventoryWindowHeight = 668f;
			// The window is capped at 668 px, or with the storage screen open at twice its inner
			// height plus 55; e.g. a 250 px screen gives 475.
			if(storageScreenOpen)
			{
				maxInventoryWindowHeight = (storageScreenRect.rect.height - 40f) * 2f + 55f;
			}
			// The window gets 46 px on top of the grid height, clamped to that cap.
			ResizeInventoryWindow(Mathf.Clamp(prefferedMainContentHeight + 46, 0, maxInventoryWindowHeight));

			// Resize content area
			ResizeMainContent(prefferedMainContentHeight);
			// Moving the content to -height/2 puts its top at the viewport top, so the scroll view
			// starts at the first row.
			mainScrollViewContent.anchoredPosition = new Vector2(mainScrollViewContent.anchoredPosition.x, -prefferedMainContentHeight / 2);

			// Position the inventory
			if(storageScreenOpen)
			{
				// With storage open, the inventory moves down and the storage screen up, leaving a
				// 20 px gap between them.
				inventoryRect.anchoredPosition = new Vector2(inventoryRect.anchoredPosition.x, -inventoryRect.sizeDelta.y / 2 + storageScreenRect.sizeDelta.y / 2);
				storageScreenRect.anchoredPosition = new Vector2(storageScreenRect.anchoredPosition.x, storageScreenRect.sizeDelta.y / 2 + storageScreenRect.sizeDelta.y / 2 + 20);
			}
			else
			{
				// Without storage, the inventory is centred vertically.
				inventoryRect.anchoredPosition = new Vector2(inventoryRect.anchoredPosition.x, 0);
			}
		}

		/// <summary>
		/// Sets the grid content height, never below the viewport's height, so short grids still
		/// fill the scroll view.
		/// </summary>
		public void ResizeMainContent(float newHeight)
		{
			newHeight = Mathf.Clamp(newHeight, mainScrollViewContent.parent.GetComponent<RectTransform>().rect.height, float.MaxValue);
			mainScrollViewContent.sizeDelta = new Vector2(mainScrollViewContent.sizeDelta.x, newHeight);
		}

		protected void ResizeInventoryWindow(float newHeight)
		{
			inventoryRect.sizeDelta = new Vector2(inventoryRect.sizeDelta.x, newHeight);
		}

		protected float GetContentWidth()
		{
			return mainScrollViewContent.rect.width;
		}

		/// <summary>
		/// True when the path isn't empty and Resources.Load finds an asset there.
		/// </summary>
		public bool IsAssetPathValid(string assetPath)
		{
			if(assetPath == string.Empty)
			{
				return false;
			}
			// Loads the asset only to test that it exists.
			if(Resources.Load(assetPath) == null)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Anchored position of grid slot rect slotIndex; indices past the last rect give
		/// Vector2.zero.
		/// </summary>
		public Vector2 GetSlotPosition(int slotIndex)
		{
			if(slotIndex > slotRects.Count - 1)
			{
				return Vector2.zero;
			}
			return slotRects[slotIndex].anchoredPosition;
		}

		/// <summary>
		/// Same for the storage screen's slot rects.
		/// </summary>
		public Vector2 GetStorageSlotPosition(int slotIndex)
		{
			if(slotIndex > storageSlotRects.Count - 1)
			{
				return Vector2.zero;
			}
			return storageSlotRects[slotIndex].anchoredPosition;
		}

		/// <summary>
		/// Grid index of the given item by reference, or -1 when it isn't in the grid.
		/// </summary>
		public int GetInventoryItemIndex(InventoryItem item)
		{
			for(int i = 0; i < items.Length; i++)
			{
				if(items[i].storedItem == item)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Adds a rect to the hover list once; repeat calls do nothing.
		/// </summary>
		public void AddHoverableElement(RectTransform element)
		{
			if(hoverableElements.Contains(element)) return;
			hoverableElements.Add(element);
		}

		/// <summary>
		/// Removes a rect from the hover list if it is there.
		/// </summary>
		public void RemoveHoverableElement(RectTransform element)
		{
			if(!hoverableElements.Contains(element)) return;
			hoverableElements.Remove(element);
		}

		/// <summary>
		/// Builds a stand-alone item visual on the inventory canvas showing icon, colour, amount
		/// and durability, named DraggedItem.
		/// </summary>
		protected RectTransform CreateItemRectDuplicate(InventoryItem item)
		{
			RectTransform rect = GameObject.Instantiate(itemPrefab, canvas.transform).GetComponent<RectTransform>();
			rect.sizeDelta = new Vector2(slotWidth, slotWidth);

			rect.Find("Content").Find("Icon").GetComponent<Image>().sprite = item.objectIcon;
			rect.Find("Content").Find("ColorIndicator").GetComponent<Image>().color = item.objectInvColour;
			// Amounts of 1 and infinite items hide the amount label.
			if(item.amount == 1 || item.isInfinite)
			{
				rect.Find("Content").Find("Amount").gameObject.SetActive(false);
			}
			else
			{
				string amount = "Amount";
				// Same label rule as SetTemporaryDisplayAmount: "999+" above 999, otherwise the
				// number followed by x.
				if(item.amount > 999)
				{
					amount = "999+";
				}
				else
				{
					amount = item.amount.ToString() + "x";
				}
				rect.Find("Content").Find("Amount").GetComponent<Text>().text = amount;
				rect.Find("Content").Find("Amount").gameObject.SetActive(true);
			}
			if(item.showDurability)
			{
				// Durability strictly between 0 and 1 shows "1%", so it doesn't round down to 0%.
				if(item.durability < 1 && item.durability > 0f)
				{
					rect.Find("Content").Find("Durability").GetComponent<Text>().text = "1%";
				}
				else
				{
					rect.Find("Content").Find("Durability").GetComponent<Text>().text = Mathf.Round(item.durability).ToString() + "%";
				}
				if(item.durability >= 50)
				{
					// 50 to 100 fades yellow to green; e.g. 75 is halfway between them.
					rect.Find("Content").Find("Durability").GetComponent<Text>().color = Color.Lerp(Color.yellow, Color.green, (item.durability - 50) / 50);
				}
				else
				{
					// Below 50 fades red to yellow; e.g. 25 is halfway between them.
					rect.Find("Content").Find("Durability").GetComponent<Text>().color = Color.Lerp(Color.red, Color.yellow, (item.durability) / 50);
				}
				rect.Find("Content").Find("Durability").gameObject.SetActive(true);
			}
			else
			{
				rect.Find("Content").Find("Durability").gameObject.SetActive(false);
			}
			rect.name = "DraggedItem";

			return rect;
		}

		/// <summary>
		/// Builds the 9 hotbar slot rects, maps each to its hotbar slot, makes them hoverable and
		/// lays them out.
		/// </summary>
		protected void SetupHotbarSlots()
		{
			// Guards against building the hotbar twice.
			if(hotBarSlotRects.Count > 0)
			{
				Debug.LogWarning("Hotbar slots already exist.");
				return;
			}
			for(int i = 0; i < 9; i++)
			{
				RectTransform slotRect = GameObject.Instantiate(hotBarSlotPrefab, hotBarSlotContainer).GetComponent<RectTransform>();
				slotRect.gameObject.name = "Slot_" + i;
				hotBarSlotRects.Add(slotRect);
				// Hotbar rects share the slot map with the grid, so drag and quick move treat both
				// alike.
				itemSlotRectToClass.Add(slotRect, hotBarItems[i]);

				AddHoverableElement(slotRect);
			}
			PositionHotbar();
		}

		/// <summary>
		/// Scales the hotbar to the screen aspect and spaces its slots one slot width apart around
		/// the centre.
		/// </summary>
		public void PositionHotbar()
		{
			// The scale is aspect / (16/9), capped at 1: 16:9 and wider stay at 1, while 4:3 gives
			// 0.75.
			float scaleValue = Mathf.Clamp(Camera.main.aspect / 1.7777778f, 0, 1);
			hotbar.transform.localScale = new Vector3(scaleValue, scaleValue, 1);

			// Position slots
			for(int i = 0; i < hotBarSlotRects.Count; i++)
			{
				// Hotbar slots are 50 px taller than they are wide.
				hotBarSlotRects[i].sizeDelta = new Vector2(slotWidth, slotWidth + 50);
				// x = (i - 4) * slotWidth, so slot 4 sits at 0 and slots 0 and 8 at -4 and +4 slot
				// widths.
				hotBarSlotRects[i].anchoredPosition = new Vector2(i * slotWidth - (slotWidth + 0) * 4 + 0 * i, 0);
			}

			// Position hotbar items
			for(int i = 0; i < hotBarItems.Length; i++)
			{
				// Item rects follow their slots after layout changes.
				if(hotBarItems[i].storedItem != null)
				{
					hotBarItems[i].storedItem.RefreshItemUITransform();
				}
			}
		}

		/// <summary>
		/// Hotbar index of the item's slot, or -1 when that slot isn't in the hotbar.
		/// </summary>
		public int GetHotbarItemIndex(HotbarItem item)
		{
			return System.Array.IndexOf(hotBarItems, item.slot);
		}

		/// <summary>
		/// Indices past the end and -1, which GetHotbarItemIndex returns for items outside the
		/// hotbar, both give Vector2.zero.
		/// </summary>
		public Vector2 GetHotbarSlotPosition(int index)
		{
			if(index > hotBarSlotRects.Count - 1)
			{
				return Vector2.zero;
			}
			if(index == -1)
			{
				return Vector2.zero;
			}
			return hotBarSlotRects[index].anchoredPosition;
		}

		/// <summary>
		/// Fades an image's alpha to 0 over outlineFadeTime seconds, starting from its current
		/// alpha, so reversing mid-fade carries on from where it stopped.
		/// </summary>
		protected IEnumerator FadeImageOut(Image img)
		{
			// Set at once, so Update sees the fade as begun on the next frame.
			isOutlineFaded = true;
			float startAlpha = img.color.a;
			float endAlpha = 0f;
			// time advances by deltaTime / outlineFadeTime, so it reaches 1 after outlineFadeTime
			// seconds.
			for(float time = 0f; time < 1f; time += Time.deltaTime / outlineFadeTime)
			{
				// Stops if the image is destroyed, as when the dragged item is removed mid-fade.
				if(img == null) break;
				float alpha = Mathf.Lerp(startAlpha, endAlpha, time);
				img.color = new Color(img.color.r, img.color.g, img.color.b, alpha);
				yield return new WaitForEndOfFrame();
			}
			// Sets the exact end alpha, since the loop stops short of time 1.
			if(img != null) img.color = new Color(img.color.r, img.color.g, img.color.b, endAlpha);
			outlineFadeCoroutine = null;
		}
		
		/// <summary>
		/// Same as FadeImageOut but towards alpha 1, clearing isOutlineFaded at the start.
		/// </summary>
		protected IEnumerator FadeImageIn(Image img)
		{
			isOutlineFaded = false;
			float startAlpha = img.color.a;
			float endAlpha = 1f;
			for(float time = 0f; time < 1f; time += Time.deltaTime / outlineFadeTime)
			{
				if(img == null) break;
				float alpha = Mathf.Lerp(startAlpha, endAlpha, time);
				img.color = new Color(img.color.r, img.color.g, img.color.b, alpha);
				yield return new WaitForEndOfFrame();
			}
			if(img != null) img.color = new Color(img.color.r, img.color.g, img.color.b, endAlpha);
			outlineFadeCoroutine = null;
		}

		protected void ShowHoverIndicator(Vector3 position)
		{
			hotBarHoverIndicator.position = position;
			// The indicator is drawn 12 px smaller than a slot.
			hotBarHoverIndicator.sizeDelta = new Vector2(slotWidth - 12, slotWidth - 12); 
			hotBarHoverIndicator.gameObject.SetActive(true);
		}

		protected void HideHoverIndicator()
		{
			hotBarHoverIndicator.gameObject.SetActive(false);
		}

		/// <summary>
		/// Programming mode unequips the held item and slides the hotbar off screen; leaving it
		/// re-equips and slides the hotbar back.
		/// </summary>
		public void ProgrammingToggled(bool active)
		{
			if(active)
			{
				// The isEquipped checks stop an item being unequipped or equipped twice.
				if(equippedItem != null && equippedItem.isEquipped)
				{
					equippedItem.Unequip();
				}
				SetHotbarOnScreen(false);
			}
			else
			{
				if(equippedItem != null && !equippedItem.isEquipped)
				{
					equippedItem.Equip();
				}
				SetHotbarOnScreen(true);
			}
		}

		/// <summary>
		/// Reads the 1 to 9 keys and the scroll wheel to pick the equipped hotbar slot, unless a
		/// text field, menu or programming mode is active.
		/// </summary>
		protected void UpdateEquipping()
		{
			// Each of these states returns early, so neither keys nor scroll change the slot while
			// they are active.
			if(PlayerControl.Instance.pIsTypingInputField) 
			{
				return;
			}
			if(PlayerControl.Instance.blueprintMenuOpen) 
			{
				return;
			}
			if(ChatSystem.Instance.pIsTyping) 
			{
				return;
			}
			if(ResearchInterface.Instance.isOpen) 
			{
				return;
			}
			if(CreationMenu.Instance.isOpen) 
			{
				return;
			}
			if(ObjectInventoryDisplay.Instance.isOpen) 
			{
				return;
			}
			if(ProgrammingManager.Instance.programmingMode) 
			{
				return;
			}
			// Keys 1 to 9 select slots 0 to 8.
			if(Input.GetKeyDown(KeyCode.Alpha1))
			{
				EquipSlot(0);
			}
			else if(Input.GetKeyDown(KeyCode.Alpha2))
			{
				EquipSlot(1);
			}
			else if(Input.GetKeyDown(KeyCode.Alpha3))
			{
				EquipSlot(2);
			}
			else if(Input.GetKeyDown(KeyCode.Alpha4))
			{
				EquipSlot(3);
			}
			else if(Input.GetKeyDown(KeyCode.Alpha5))
			{
				EquipSlot(4);
			}
			else if(Input.GetKeyDown(KeyCode.Alpha6))
			{
				EquipSlot(5);
			}
			else if(Input.GetKeyDown(KeyCode.Alpha7))
			{
				EquipSlot(6);
			}
			else if(Input.GetKeyDown(KeyCode.Alpha8))
			{
				EquipSlot(7);
			}
			else if(Input.GetKeyDown(KeyCode.Alpha9))
			{
				EquipSlot(8);
			}
			
			// The scroll wheel cycles slots only with the inventory closed and the game unpaused.
			if(!PlayerControl.Instance.pIsTypingInputField && !PauseMenu.Instance.pIsPaused && !Inventory.Instance.isOpen)
			{
				// Alt plus scroll while building is left to the building system.
				if(!Input.GetKey(KeyCode.LeftAlt) || !BuildingSystem.Instance.isBuilding)
				{
					if(!ResearchInterface.Instance.isOpen && !CreationMenu.Instance.isOpen && !ObjectInventoryDisplay.Instance.isOpen && !VariableDisplay.Instance.isOpen && !ProgrammingManager.Instance.programmingMode && !BuildingSystem.Instance.isBuildingCreation)
					{
						// Scrolling down moves right and wraps 8 to 0; scrolling up moves left and
						// wraps 0 to 8.
						if(Input.mouseScrollDelta.y < 0)
						{
							if(equipIndex == 8)
							{
								EquipSlot(0);
							}
							else
							{
								EquipSlot(equipIndex + 1);
							}
						}
						else if(Input.mouseScrollDelta.y > 0)
						{
							if(equipIndex == 0)
							{
								EquipSlot(8);
							}
							else
							{
								EquipSlot(equipIndex - 1);
							}
						}
					}
				} 
			}
		}

		/// <summary>
		/// Switches the equipped hotbar slot: unequips the old item, moves the indicator, equips
		/// the new item and shows its name briefly.
		/// </summary>
		public void EquipSlot(int index)
		{
			// Picking the slot already equipped does nothing.
			if(index == equipIndex) return;

			// Unequip current item if there was one
			if(hotBarItems[equipIndex].storedItem != null)
			{
				// The old item is unequipped using equipIndex before it changes.
				HotbarItem oldEquippedItem = (HotbarItem)hotBarItems[equipIndex].storedItem;
				oldEquippedItem.Unequip();
			}

			// The index is clamped to the 9 slots.
			index = Mathf.Clamp(index, 0, 8);
			equipIndex = index;
			UpdateEquipIndicator();

			// Any running name fade stops, so a fade started by an earlier switch can't hide the
			// new name.
			if(fadeCoroutine != null) StopCoroutine(fadeCoroutine);

			// Equip new item if there's one (might be null)
			if(hotBarItems[equipIndex].storedItem != null)
			{
				// Cancel any punch instances
				PlayerControl.Instance.CancelPunchIfNecessary();

				// Only equip model if not programming
				if(!ProgrammingManager.Instance.programmingMode)
				{
					// The new item is equipped only outside programming mode; ProgrammingToggled
					// equips it when that mode ends.
					HotbarItem newEquippedItem = (HotbarItem)hotBarItems[equipIndex].storedItem;
					newEquippedItem.Equip();
				}

				// Equipped item text
				equippedItemText.text = hotBarItems[equipIndex].storedItem.objectName;
				// Shows the item's name, then fades it out.
				fadeCoroutine = StartCoroutine(FadeEquipIndicator());
			}
			else
			{
				// An empty slot hides the name at once.
				equippedItemText.enabled = false;
			}
		}

		/// <summary>
		/// Sizes the equip indicator 9 px smaller than a slot and moves it over the equipped hotbar
		/// slot.
		/// </summary>
		protected void UpdateEquipIndicator()
		{
			// Make sure equip indicator is the same size as the slot
			equipIndicator.sizeDelta = new Vector2(slotWidth - 9, slotWidth - 9);
			// Slots may not exist yet on the first call
			if(hotBarSlotRects.Count > 0)
			{
				// Before SetupHotbarSlots runs there are no rects, so only the size is set.
				equipIndicator.position = hotBarSlotRects[equipIndex].position;
			}
		}

		/// <summary>
		/// Shows the equipped item's name at full opacity for 3 seconds, fades it out over about
		/// one second, then hides it.
		/// </summary>
		protected IEnumerator FadeEquipIndicator()
		{
			equippedItemText.enabled = true;
			equippedItemText.color = new Color32(240, 240, 240, 255);
			yield return new WaitForSeconds(3f);
			for(float i = 0; i < 1; i += Time.deltaTime) 
			{
				// Alpha runs from 255 to 0 as i goes from 0 to 1.
				equippedItemText.color = new Color32(240,240,240,(byte)Mathf.Lerp(255, 0, i));
				yield return new WaitForEndOfFrame();
			}
			// fadeCoroutine is cleared only when the fade ends on its own; EquipSlot stops it
			// otherwise.
			equippedItemText.enabled = false;
			fadeCoroutine = null;
		}

		/// <summary>
		/// Rewrites the player's inventory and hotbar save files: old files are removed, then each
		/// stored item is written as JSON with its slot index.
		/// </summary>
		public virtual void Save()
		{
			// Get userID
			string userID = "Player";
			// A logged-in client that isn't the master client saves under its Steam ID; in every
			// other case the ID is "Player".
			if(Steamworks.SteamUser.BLoggedOn() && !PhotonNetwork.IsMasterClient)
			{ 
				Steamworks.CSteamID playerSteamID = Steamworks.SteamUser.GetSteamID();
				userID = playerSteamID.ToString(); 
			}

			// Delete old inventory files
			PlayerControl.Instance.pNetworkedPlayer.RemoveInventoryAndHotbarFiles(userID);

			// Counts repeated item names so each file name is unique.
			Dictionary<string, int> count = new Dictionary<string, int>();

			// Hotbar items
			for(int i = 0; i < hotBarItems.Length; i++)
			{
				if(hotBarItems[i].storedItem != null)
				{
					// Save
					string json = JsonUtility.ToJson(new HotbarItem_Save(hotBarItems[i].storedItem.objectAssetPath, hotBarItems[i].storedItem.amount, hotBarItems[i].storedItem.isInfinite, i, hotBarItems[i].storedItem.durability), true);

					// The first file of a name has no suffix, the next gets " 0", then " 1"; e.g.
					// three Wood stacks give Wood, Wood 0 and Wood 1.
					string countText = string.Empty;
					if(count.ContainsKey(hotBarItems[i].storedItem.objectName)) 
					{
						countText = " " + count[hotBarItems[i].storedItem.objectName].ToString();
					}
					string _objectName = hotBarItems[i].storedItem.objectName + countText;
					// File name is the item name plus suffix plus the save extension; the slot
					// index lives inside the JSON.
					PlayerControl.Instance.pNetworkedPlayer.WritePlayerHotbarItem(userID, _objectName + SaveManager.Instance.pSaveFileExtension, json);
					if(!count.ContainsKey(hotBarItems[i].storedItem.objectName))
					{
						count.Add(hotBarItems[i].storedItem.objectName, 0);
					}
					else
					{
						count[hotBarItems[i].storedItem.objectName]++;
					}
				}
			}

			// Inventory
			count.Clear();
			// The count is cleared above, since grid and hotbar files are written through separate
			// calls and their names are counted apart.
			for(int i = 0; i < items.Length; i++)
			{
				if(items[i].storedItem != null)
				{
					string json = JsonUtility.ToJson(new InventoryItem_Save(items[i].storedItem.objectAssetPath, items[i].storedItem.amount, items[i].storedItem.isInfinite, i, items[i].storedItem.durability), true);

					string countText = string.Empty;
					if(count.ContainsKey(items[i].storedItem.objectName)) 
					{
						countText = " " + count[items[i].storedItem.objectName].ToString();
					}
					string _objectName = items[i].storedItem.objectName + countText;
					PlayerControl.Instance.pNetworkedPlayer.WritePlayerInventoryItem(userID, _objectName + SaveManager.Instance.pSaveFileExtension, json);
					if(!count.ContainsKey(items[i].storedItem.objectName))
					{
						count.Add(items[i].storedItem.objectName, 0);
					}
					else
					{
						count[items[i].storedItem.objectName]++;
					}
				}
			}
		}

		/// <summary>
		/// False while SaveInventory is writing and true once it has written the last file.
		/// </summary>
		public bool invSaveDone
		{
			get; protected set;
		}
		/// <summary>
		/// Writes the same files as Save; it also checks SteamManager.Initialized before querying
		/// the Steam login, and reports completion through invSaveDone.
		/// </summary>
		public void SaveInventory()
		{
			// Cleared first so a reader can tell a save is under way.
			invSaveDone = false;

			// Get userID
			string userID = "Player";
			if(SteamManager.Initialized && Steamworks.SteamUser.BLoggedOn() && !PhotonNetwork.IsMasterClient)
			{ 
				Steamworks.CSteamID playerSteamID = Steamworks.SteamUser.GetSteamID();
				userID = playerSteamID.ToString(); 
			}

			// Old files are removed first, so items no longer held leave no file behind.
			PlayerControl.Instance.pNetworkedPlayer.RemoveInventoryAndHotbarFiles(userID);

			Dictionary<string, int> count = new Dictionary<string, int>();

			// Hotbar items
			for(int i = 0; i < hotBarItems.Length; i++)
			{
				if(hotBarItems[i].storedItem != null)
				{
					// Save
					string json = JsonUtility.ToJson(new HotbarItem_Save(hotBarItems[i].storedItem.objectAssetPath, hotBarItems[i].storedItem.amount, hotBarItems[i].storedItem.isInfinite, i, hotBarItems[i].storedItem.durability), true);

					string countText = string.Empty;
					if(count.ContainsKey(hotBarItems[i].storedItem.objectName)) 
					{
						countText = " " + count[hotBarItems[i].storedItem.objectName].ToString();
					}
					string _objectName = hotBarItems[i].storedItem.objectName + countText;
					PlayerControl.Instance.pNetworkedPlayer.WritePlayerHotbarItem(userID, _objectName + SaveManager.Instance.pSaveFileExtension, json);
					if(!count.ContainsKey(hotBarItems[i].storedItem.objectName))
					{
						count.Add(hotBarItems[i].storedItem.objectName, 0);
					}
					else
					{
						count[hotBarItems[i].storedItem.objectName]++;
					}
				}
			}

			// Inventory
			count.Clear();
			for(int i = 0; i < items.Length; i++)
			{
				if(items[i].storedItem != null)
				{
					string json = JsonUtility.ToJson(new InventoryItem_Save(items[i].storedItem.objectAssetPath, items[i].storedItem.amount, items[i].storedItem.isInfinite, i, items[i].storedItem.durability), true);

					string countText = string.Empty;
					if(count.ContainsKey(items[i].storedItem.objectName)) 
					{
						countText = " " + count[items[i].storedItem.objectName].ToString();
					}
					string _objectName = items[i].storedItem.objectName + countText;
					PlayerControl.Instance.pNetworkedPlayer.WritePlayerInventoryItem(userID, _objectName + SaveManager.Instance.pSaveFileExtension, json);
					if(!count.ContainsKey(items[i].storedItem.objectName))
					{
						count.Add(items[i].storedItem.objectName, 0);
					}
					else
					{
						count[items[i].storedItem.objectName]++;
					}
				}
			}

			// Set only after every item file has been written.
			invSaveDone = true;
		}

		/// <summary>
		/// Puts saved items back by slot index, replacing anything already in those slots, and
		/// equips an item that lands in the equipped slot.
		/// </summary>
		public virtual void Load(List<HotbarItem_Save> _hotbarItems, List<InventoryItem_Save> inventoryItems)
		{
			// Hotbar items
			for(int i = 0; i < _hotbarItems.Count; i++)
			{
				// Saved indices are clamped into range, e.g. 12 becomes 8 and -3 becomes 0, so
				// later entries with the same clamped index replace earlier ones.
				if(hotBarItems[Mathf.Clamp(_hotbarItems[i].hotbarIndex, 0, hotBarItems.Length - 1)].storedItem != null)
				{
					hotBarItems[Mathf.Clamp(_hotbarItems[i].hotbarIndex, 0, hotBarItems.Length - 1)].storedItem.DestroyItem();
				}
				// Items are rebuilt from path, amount and durability only.
				hotBarItems[Mathf.Clamp(_hotbarItems[i].hotbarIndex, 0, hotBarItems.Length - 1)].SetNewStoredItem(_hotbarItems[i].objectAssetPath, _hotbarItems[i].amount, _hotbarItems[i].durability);
				hotBarItems[Mathf.Clamp(_hotbarItems[i].hotbarIndex, 0, hotBarItems.Length - 1)].storedItem.CreateUI();

				// Equipping here lets a loaded item in the current slot show without a slot
				// change.
				if(equipIndex == Mathf.Clamp(_hotbarItems[i].hotbarIndex, 0, hotBarItems.Length - 1))
				{
					((HotbarItem)hotBarItems[Mathf.Clamp(_hotbarItems[i].hotbarIndex, 0, hotBarItems.Length - 1)].storedItem).Equip();
				}
			}

			// Inventory
			for(int i = 0; i < inventoryItems.Count; i++)
			{
				// Grid items follow the same clamp and replace rule with the grid's 60 slots.
				if(items[Mathf.Clamp(inventoryItems[i].inventoryIndex, 0, items.Length - 1)].storedItem != null)
				{
					items[Mathf.Clamp(inventoryItems[i].inventoryIndex, 0, items.Length - 1)].storedItem.DestroyItem();
				}
				items[Mathf.Clamp(inventoryItems[i].inventoryIndex, 0, items.Length - 1)].SetNewStoredItem(inventoryItems[i].objectAssetPath, inventoryItems[i].amount, inventoryItems[i].durability);
				items[Mathf.Clamp(inventoryItems[i].inventoryIndex, 0, items.Length - 1)].storedItem.CreateUI();
			}
		}

		/// <summary>
		/// Spawns one unit of an item in the world just above the player, thrown forward from the
		/// camera, then raises onItemDropped.
		/// </summary>
		public void DropObject(string objectAssetPath, bool infinite, float durability, int vertOffsetIndex = 0)
		{
			// Physics stuff
			Vector3 newVelocity = Vector3.zero;
			// The dropped unit starts with the player's current velocity, so items dropped while
			// moving keep up.
			if(PlayerMovement.InstanceExists)
			{
				newVelocity = PlayerMovement.Instance.pController.velocity;
			}
			Vector3 forwardForce_HVel = PlayerCamera.Instance.transform.forward;
			// The thrown force is 200 upward plus 450 along the camera's forward direction.
			Vector3 upwardForce_HVel = Vector3.up * 200 + (forwardForce_HVel * 450) * 1;
			
			// Place
			StorageUnitManager.Instance.CreateStorageUnit(objectAssetPath, durability, PlayerMovement.Instance.transform.position + new Vector3(0, 0.4f + vertOffsetIndex * 0.3f, 0), PlayerMovement.Instance.transform.rotation, newVelocity, Vector3.zero, upwardForce_HVel, Vector3.zero, false, "");
			// vertOffsetIndex stacks units 0.3 m apart from 0.4 m up; e.g. index 2 spawns 1.0 m
			// above the player's position.
			if(onItemDropped != null)
			{
				onItemDropped.Invoke(objectAssetPath);
			}
		}
		
		/// <summary>
		/// Totals how many units of an item the player holds across grid and hotbar.
		/// </summary>
		public int GetAmountOfObject(string objectAssetPath)
		{
			int amount = 0;
			for(int i = 0; i < items.Length; i++)
			{
				if(items[i].storedItem != null)
				{
					if(items[i].storedItem.objectAssetPath == objectAssetPath)
					{
						// An infinite grid stack adds 999999 each; e.g. 30 plus one infinite stack
						// gives 1000029.
						if(items[i].storedItem.isInfinite)
						{
							amount = amount + 999999;
						}
						else
						{
							amount = amount + items[i].storedItem.amount;
						}
					}
				}
			}
			for(int i = 0; i < hotBarItems.Length; i++)
			{
				if(hotBarItems[i].storedItem != null)
				{
					if(hotBarItems[i].storedItem.objectAssetPath == objectAssetPath)
					{
						// Hotbar stacks add their amount as it stands.
						amount = amount + hotBarItems[i].storedItem.amount;
					}
				}
			}
			return amount;
		}
		
		/// <summary>
		/// Removes units of an item, hotbar first and then the grid, emptying stacks in slot order
		/// until the request is met.
		/// </summary>
		public void RemoveAmountOfObject(string assetPath, int amountToRemove)
		{
			// Hotbar first
			for(int i = 0; i < hotBarItems.Length; i++)
			{
				if(hotBarItems[i].storedItem != null)
				{
					if(hotBarItems[i].storedItem.objectAssetPath == assetPath)
					{
						// E.g. removing 30 with 20 in the hotbar and 50 in the grid empties the
						// hotbar stack and leaves 40 in the grid.
						if(amountToRemove > hotBarItems[i].storedItem.amount)
						{
							int rem = amountToRemove - hotBarItems[i].storedItem.amount;
							hotBarItems[i].storedItem.ChangeAmount(-hotBarItems[i].storedItem.amount);
							amountToRemove = rem;
						}
						else
						{
							// Returns as soon as the request is met.
							hotBarItems[i].storedItem.ChangeAmount(-amountToRemove);
							return;
						}
					}
				}
			}
			// Then inventory
			for(int i = 0; i < items.Length; i++)
			{
				if(items[i].storedItem != null)
				{
					if(items[i].storedItem.objectAssetPath == assetPath)
					{
						if(amountToRemove > items[i].storedItem.amount)
						{
							int rem = amountToRemove - items[i].storedItem.amount;
							items[i].storedItem.ChangeAmount(-items[i].storedItem.amount);
							amountToRemove = rem;
						}
						else
						{
							// If the player holds less than requested, every matching stack is
							// emptied and the method returns without error.
							items[i].storedItem.ChangeAmount(-amountToRemove);
							return;
						}
					}
				}
			}
		}

		/// <summary>
		/// True when any grid or hotbar slot is empty.
		/// </summary>
		public bool GetAnyFreeSlots()
		{
			for(int i = 0; i < items.Length; i++)
			{
				if(items[i].storedItem == null)
				{
					return true;
				}
			}
			for(int i = 0; i < hotBarItems.Length; i++)
			{
				if(hotBarItems[i].storedItem == null)
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Empties grid and hotbar and asks the master client to spawn a death storage unit holding
		/// those items at the player's position.
		/// </summary>
		public void DropInventory()
		{
			// Store all items to spawn them later
			List<InventoryItem> dropItems = new List<InventoryItem>();

			// First hotbar then inventory for the spawning so the hotbar items priortise a lower job ID when the master client executes the spawn operation
			for(int i = 0; i < hotBarItems.Length; i++)
			{
				// Add the item
				if(hotBarItems[i].storedItem != null)
				{
					// Item references are kept before DestroyItem, so their path, amount and
					// durability can be written out below.
					dropItems.Add(hotBarItems[i].storedItem);
					hotBarItems[i].storedItem.DestroyItem();
				}
			}
			for(int i = 0; i < items.Length; i++)
			{
				if(items[i].storedItem != null)
				{
					dropItems.Add(items[i].storedItem);
					items[i].storedItem.DestroyItem();
				}
			}

			// Nothing is sent when the player held nothing.
			if(dropItems.Count == 0) return;

			// Convert items to a string to send over the network, this cannot contain other classes
			List<string> droppingItemsJsons = new List<string>();
			for(int i = 0; i < dropItems.Count; i++)
			{
				// The index stored here is the item's place in this list, not its old slot.
				InventoryItem_Save saveItem = new InventoryItem_Save(dropItems[i].objectAssetPath, dropItems[i].amount, dropItems[i].isInfinite, i, dropItems[i].durability);
				droppingItemsJsons.Add(JsonUtility.ToJson(saveItem));
			}

			// The RPC payload is a plain string array of JSON items.
			string[] s = droppingItemsJsons.ToArray(); // convert list to array

			// Sent to the master client only, together with the player's position, rotation, Steam
			// ID and name.
			photonView.RPC("DropInventory_Networked", RpcTarget.MasterClient, PlayerMovement.Instance.transform.position, PlayerMovement.Instance.transform.rotation, PlayerControl.Instance.pNetworkedPlayer.pSteamID, PlayerControl.Instance.pNetworkedPlayer.pPlayerName, s);
		}

		/// <summary>
		/// Runs on the master client and creates the networked death storage unit.
		/// </summary>
		[PunRPC]
		public void DropInventory_Networked(Vector3 pos, Quaternion rot, string playerID, string playerName, object storedItems)
		{
			// The array arrives as a plain object, so each element is turned back into a string.
			string[] decodedStoredItemJsons = ((IEnumerable)storedItems).Cast<object>().Select(x => x.ToString()).ToArray();

			// Created as a Photon room object, so it belongs to the room rather than to the player
			// who dropped the items.
			InventoryStorageUnit deathStorageBox = PhotonNetwork.InstantiateRoomObject("StorageUnits/DeathStorageUnit", pos, rot).GetComponent<InventoryStorageUnit>();
			deathStorageBox.transform.SetParent(StorageUnitManager.Instance.pInventoryStorageUnitContainer);
			// Setup hands the unit its owner's ID, name and item list.
			deathStorageBox.Setup(playerID, playerName, decodedStoredItemJsons);
		}

		/// <summary>
		/// Opens a storage box next to the inventory: builds a slot rect per box slot, shows box
		/// items, freezes movement and frees the cursor.
		/// </summary>
		public void OpenStorageScreen(string title, StorageBox storageBox)
		{
			// Opening while a box is already open does nothing.
			if(storageScreenOpen) return;

			// Show and set params
			UpdateCanvasScale();
			// isOpen is set too, so Update's hover and drag code runs for both panels.
			storageScreenOpen = true;
			isOpen = true;
			// The box is kept so quick move, drag and close can reach it.
			openedStorageBox = storageBox;
			// Camera, movement and jumping are all frozen while the box is open.
			PlayerCamera.Instance.canLook = false;
			PlayerMovement.Instance.canMove = false;
			PlayerMovement.Instance.canJump = false;
			HUDSystem.Instance.pCrosshairIsActive = false;
			Cursor.lockState = CursorLockMode.None;
			Cursor.visible = true;

			// Set title
			storageScreenTitleText.text = title;
			
			// Create UI stuff
			for(int i = 0; i < storageBox.storedItems.Length; i++)
			{
				// Box slot rects are registered in the hover list and slot map like grid slots, so
				// drag code needs no storage branch.
				RectTransform slotRect = GameObject.Instantiate(slotPrefab, storageSlotContainer).GetComponent<RectTransform>();
				slotRect.gameObject.name = "Slot_" + i;
				hoverableElements.Add(slotRect);
				storageSlotRects.Add(slotRect);
				// Each box slot is cast to ItemSlot for the shared map.
				itemSlotRectToClass.Add(slotRect, (ItemSlot)storageBox.storedItems[i]);
			}

			// Spawn items
			for(int i = 0; i < storageBox.storedItems.Length; i++)
			{
				// Only box slots that hold an item get UI.
				if(storageBox.storedItems[i].storedItem != null)
				{
					storageBox.storedItems[i].storedItem.CreateUI();
				}
			}

			// Create any missing item UI for inventory and hotbar items
			for(int i = 0; i < items.Length; i++)
			{
				// Any player item missing its rect gets one, as in OpenInventory.
				if(items[i].storedItem != null)
				{
					if(items[i].storedItem.pItemRect == null)
					{
						Debug.Log("UI did not exist.");
						items[i].storedItem.CreateUI();
					}
				}
			} 
			for(int i = 0; i < hotBarItems.Length; i++)
			{
				if(hotBarItems[i].storedItem != null)
				{
					if(hotBarItems[i].storedItem.pItemRect == null)
					{
						Debug.Log("UI did not exist.");
						hotBarItems[i].storedItem.CreateUI();
					}
				}
			} 

			// Setup screen
			seperator.SetActive(false);
			// The exit button, separator and crafting button are hidden while a box is open.
			exitButton.SetActive(false);
			craftingButton.gameObject.SetActive(false);
			// Switches back to the grid if the crafting tab was showing.
			OnInventoryClicked();
			// Storage layout runs before inventory layout, since PositionInventory reads the
			// storage screen's height.
			PositionStorageScreen();
			PositionInventory();
			UpdateCanvasScale();
			// Both panels become visible only after layout.
			storageScreenRect.gameObject.SetActive(true);
			inventoryRect.gameObject.SetActive(true);
		}

		/// <summary>
		/// Closes the box screen: finishes any drag, tears down box slot rects and UI, releases the
		/// box and restores player control.
		/// </summary>
		public void CloseStorageScreen()
		{
			// Closing with no box open does nothing.
			if(!storageScreenOpen) return;

			// End dragging
			if(draggedItem != null)
			{
				// The drag ends while the box slots are still mapped, so carried units can still
				// return to a box slot.
				EndItemDrag();
			}

			storageScreenOpen = false;
			isOpen = false;
			// The detail menu might show a box item, so it closes.
			DetailMenu.Instance.CloseMenu();
			
			// Destroy UI
			for(int i = 0; i < openedStorageBox.storedItems.Length; i++)
			{
				// Box items keep their data; only their rects are removed.
				if(openedStorageBox.storedItems[i].storedItem != null)
				{
					openedStorageBox.storedItems[i].storedItem.RemoveUI(true);
				}
			}
			for(int i = 0; i < storageSlotRects.Count; i++)
			{
				// Each box rect leaves the slot map before it is destroyed.
				itemSlotRectToClass.Remove(storageSlotRects[i]);
				Destroy(storageSlotRects[i].gameObject);
			}

			// Clear
			openedStorageBox.SetPlayerUserID(string.Empty);
			// The box's player ID is cleared before the reference is dropped.
			openedStorageBox = null;
			storageSlotRects.Clear();

			// Setup screen
			storageScreenRect.gameObject.SetActive(false);
			// The inventory panel is hidden too; its isOpen flag was cleared above.
			inventoryRect.gameObject.SetActive(false);
			seperator.SetActive(true);
			exitButton.SetActive(true);
			craftingButton.gameObject.SetActive(true);
			// Camera, movement, jumping and the crosshair come back, and the cursor is locked
			// again.
			PlayerCamera.Instance.canLook = true;
			PlayerMovement.Instance.canMove = true;
			PlayerMovement.Instance.canJump = true;
			HUDSystem.Instance.pCrosshairIsActive = true;
			Cursor.lockState = CursorLockMode.Locked;
			Cursor.visible = false;
		}

		/// <summary>
		/// Lays out the box's slots like the grid, from the storage content width, then sizes the
		/// screen and its content.
		/// </summary>
		protected void PositionStorageScreen()
		{
			// Does nothing while no box is open, which lets it stay subscribed to resolution
			// changes.
			if(!storageScreenOpen) return;

			// Columns come from the storage content width, using the same slotWidth as the grid.
			int width = (int)(GetStorageContentWidth() / slotWidth);
			// Position slots
			for(int i = 0; i < storageSlotRects.Count; i++)
			{
				storageSlotRects[i].sizeDelta = new Vector2(slotWidth, slotWidth);
				int row = i / width;
				int column = i % width;
				// Same centre-based placement as the grid slots.
				storageSlotRects[i].anchoredPosition = new Vector2(column * slotWidth + slotWidth / 2, -(row * slotWidth) - slotWidth / 2);
			}

			// Position storage items
			for(int i = 0; i < openedStorageBox.storedItems.Length; i++)
			{
				// Box items move with their slots, if they have UI.
				if(openedStorageBox.storedItems[i].storedItem != null && openedStorageBox.storedItems[i].storedItem.pItemRect != null) 
				{
					openedStorageBox.storedItems[i].storedItem.RefreshItemUITransform();
				}	
			}

			// E.g. 30 slots in 6 columns of 100 px: 29 / 6 = 4, so 4 * 100 + 100 = 500 px.
			float prefferedMainContentHeight = (storageSlotRects.Count - 1) / width * slotWidth + slotWidth;

			// Resize storage screen main content height
			ResizeStorageScreen(prefferedMainContentHeight + 5);
			// The screen height is capped separately, so 500 px of content scrolls inside a
			// shorter window.
			ResizeStorageScreenContent(prefferedMainContentHeight);
			// Puts the content's top at the viewport top.
			storageScrollViewContent.anchoredPosition = new Vector2(storageScrollViewContent.anchoredPosition.x, -prefferedMainContentHeight / 2);
		}

		protected float GetStorageContentWidth()
		{
			return storageScrollViewContent.rect.width;
		}

		/// <summary>
		/// Index of the item's slot in the open box, or -1 when no box is open or the item isn't in
		/// it.
		/// </summary>
		public int GetStorageScreenInventoryItemIndex(InventoryItem item)
		{
			if(openedStorageBox == null) return -1;
			return System.Array.IndexOf(openedStorageBox.storedItems, item.slot);
		}

		/// <summary>
		/// True only when a box is open and the item's slot is one of its slots.
		/// </summary>
		public bool IsItemStoredInOpenedBox(InventoryItem item)
		{
			if(openedStorageBox == null) return false;
			if(System.Array.IndexOf(openedStorageBox.storedItems, item.slot) != -1)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// The inner height is capped at 210 px, then 40 px are added; e.g. 505 gives 250.
		/// </summary>
		protected void ResizeStorageScreen(float newHeight)
		{
			newHeight = Mathf.Clamp(newHeight, 0, 210f);
			storageScreenRect.sizeDelta = new Vector2(storageScreenRect.sizeDelta.x, 40 + newHeight);
		}

		public void ResizeStorageScreenContent(float newHeight)
		{
			// Content is never shorter than its viewport.
			newHeight = Mathf.Clamp(newHeight, storageScrollViewContent.parent.GetComponent<RectTransform>().rect.height, float.MaxValue);
			storageScrollViewContent.sizeDelta = new Vector2(storageScrollViewContent.sizeDelta.x, newHeight);
		}

		/// <summary>
		/// Deactivates this component's whole GameObject, which stops its Update and coroutines
		/// until ShowHotbar.
		/// </summary>
		public void HideHotbar()
		{
			this.gameObject.SetActive(false);
		}

		public void ShowHotbar()
		{
			this.gameObject.SetActive(true);
		}

		/// <summary>
		/// True when any hotbar slot holds an item with this exact path.
		/// </summary>
		public bool IsItemInHotbar(string assetPath)
		{
			for(int i = 0; i < hotBarItems.Length; i++)
			{
				if(hotBarItems[i].storedItem != null)
				{
					if(hotBarItems[i].storedItem.objectAssetPath == assetPath)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Maps each listed asset path to a replacement path; unlisted paths come back unchanged.
		/// </summary>
		public string GetRedundancyCorrectedAssetPath(string assetPath)
		{
			string _assetPath = assetPath;
			// Matching is exact string equality, so case or separators must match.
			if(assetPath == "Objects/Functional/Autominer/Autominer")
			{
				_assetPath = "Objects/Functional/Coal/Autominer/CoalAutominer";
			}
			else if(assetPath == "Objects/Functional/Autocrafter/Autocrafter")
			{
				_assetPath = "Objects/Functional/Coal/Autocrafter/CoalAutocrafter";
			}
			else if(assetPath == "Objects/Functional/Furnace/Furnace")
			{
				_assetPath = "Objects/Functional/Coal/Furnace/CoalFurnace";
			}
			else if(assetPath == "Objects/Functional/ChemicalRefinery/ChemicalRefinery")
			{
				_assetPath = "Objects/Functional/Coal/ChemicalCrafter/CoalChemicalCrafter";
			}
			else if(assetPath == "Objects/Functional/GlassRefinery/GlassRefinery")
			{
				_assetPath = "Objects/Functional/Coal/Autodigger/CoalAutodigger";
			}
			else if(assetPath == "Objects/Functional/Pumpjack/Pumpjack")
			{
				_assetPath = "Objects/Functional/Coal/Pumpjack/CoalPumpjack";
			}
			else if(assetPath == "Objects/Functional/WaterPump/WaterPump")
			{
				_assetPath = "Objects/Functional/Coal/WaterPump/CoalWaterPump";
			}
			else if(assetPath == "Objects/Functional/ConveyorBelt/ConveyorBelt")
			{
				// All three conveyor belt paths map to the same belt.
				_assetPath = "Objects/NonFunctional/ConveyorBelt/ConveyorBelt";
			}
			else if(assetPath == "Objects/Functional/ConveyorBelt/ConveyorBeltLeft")
			{
				_assetPath = "Objects/NonFunctional/ConveyorBelt/ConveyorBelt";	
			}
			else if(assetPath == "Objects/Functional/ConveyorBelt/ConveyorBeltRight")
			{
				_assetPath = "Objects/NonFunctional/ConveyorBelt/ConveyorBelt";
			}
			else if(assetPath == "Objects/NonFunctional/BasePieces/Foundation/Foundation")
			{
				// Base piece paths map to steel versions.
				_assetPath = "Objects/NonFunctional/NewBaseObjects/Steel/Foundation/Foundation_Steel";
			}
			else if(assetPath == "Objects/NonFunctional/BasePieces/Wall/Wall")
			{
				_assetPath = "Objects/NonFunctional/NewBaseObjects/Steel/Wall/Wall_Steel";
			}
			else if(assetPath == "Objects/NonFunctional/BasePieces/DoorWall/DoorWall")
			{
				_assetPath = "Objects/NonFunctional/NewBaseObjects/Steel/Doorway/Doorway_Steel";
			}
			else if(assetPath == "Objects/NonFunctional/BasePieces/WindowWall/WindowWall")
			{
				_assetPath = "Objects/NonFunctional/NewBaseObjects/Steel/WindowFrame/WindowFrame_Steel";
			}
			else if(assetPath == "Objects/NonFunctional/BasePieces/Roof/Roof")
			{
				_assetPath = "Objects/NonFunctional/NewBaseObjects/Steel/Roof/Roof_Steel";
			}
			else if(assetPath == "Objects/NonFunctional/FoundationStairs/FoundationStairs")
			{
				_assetPath = "Objects/NonFunctional/MetalFoundationStairs/MetalFoundationStairs";
			}
			else if(assetPath == "Sustenance/WaterBottle/WaterBottle")
			{
				_assetPath = "Components/Water/Water";
			}
			else if(assetPath == "Objects/Functional/Incinerator/Incinerator")
			{
				_assetPath = "Objects/Functional/NewIncinerator/NewIncinerator";
			}
			else if(assetPath == "Objects/Functional/Vacuum/Vacuum")
			{
				_assetPath = "Objects/Functional/NewVacuum/NewVacuum";
			}
			else if(assetPath == "Objects/Functional/BatteryBank/BatteryBank")
			{
				_assetPath = "Objects/Functional/PowerBank/PowerBank";
			}
			// AddItemToInventory calls this before validation, so a listed path resolves to its
			// replacement prefab.
			return _assetPath;
		}

		/// <summary>
		/// Only one hotbar slide runs at a time.
		/// </summary>
		Coroutine vitalSlideCoroutine;
		public void SetHotbarOnScreen(bool onScreen)
		{
			// Stops the previous slide so the two don't fight over the position.
			if(vitalSlideCoroutine != null) StopCoroutine(vitalSlideCoroutine);
			if(onScreen)
			{
				// On screen is y 65 and off screen y -65, each reached in 0.15 seconds.
				vitalSlideCoroutine = StartCoroutine(SlideHotbar(65, 0.15f));
			}
			else
			{
				vitalSlideCoroutine = StartCoroutine(SlideHotbar(-65, 0.15f));
			}
		}

		/// <summary>
		/// Moves the hotbar container's y from where it is now to yPos over time seconds.
		/// </summary>
		protected IEnumerator SlideHotbar(float yPos, float time)
		{
			// Starting from the current position lets a reversed slide continue smoothly from
			// mid-way.
			float startY = hotBarContainer.anchoredPosition.y;
			for(float i = 0; i < time; i += Time.deltaTime)
			{
				// i / time runs from 0 towards 1 each frame.
				hotBarContainer.anchoredPosition = new Vector2(hotBarContainer.anchoredPosition.x, Mathf.Lerp(startY, yPos, (i / time)));
				yield return new WaitForEndOfFrame();
			}
			// Snaps to the exact end value, since the loop stops short of it.
			hotBarContainer.anchoredPosition = new Vector2(hotBarContainer.anchoredPosition.x, yPos);
			// Clearing the field marks that no slide is running.
			vitalSlideCoroutine = null;
		}
	}
}
