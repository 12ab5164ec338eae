/*
 * Builds and drives the crafting panel. At startup it creates one box for each craftable prefab
 * path that passes validation and files it under one of thirteen category tabs, recording each
 * box's asset path. Boxes are laid out as a grid sized from the inventory's column count and slot
 * width. Each frame LateUpdate raycasts the inventory canvas to find the box under the mouse,
 * moves the highlight there or along the grid on arrow keys, and crafts the highlighted item on
 * click or Enter. The highlight drives the detail panel, which reloads the prefab to show its
 * attributes, description and requirement counts scaled by the game's cost multiplier. Crafting
 * recomputes those counts, checks for inventory room, removes the inputs, adds one item and raises
 * onItemCrafted, while research and resolution events feed back into box states and layout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Audio;
using Game.Settings;
using Game.UI;
using UnityEngine.EventSystems;
using Photon.Pun;
using Game.Research;
using TMPro;

namespace Game.Crafting
{
    /// <summary>
    /// Derives from the project's Singleton base. Every category is tied together by parallel
    /// if-chains: tab field to button field, category to tab, category to box list, and tab back to
    /// category. A new category must be added to GetSelectedButton, GetTabFromCategory,
    /// GetCategoryBoxes, GetCategoryFromTab, the list chain in AddObjectToCraftingMenu and the
    /// button array in Awake together, or lookups fall through to their warning branches.
    /// </summary>
    public class CraftingMenu : Utilities.Singleton<CraftingMenu>
    {
        #region VARIABLES

        // References
        [HeaderAttribute("References"), SerializeField] protected GameObject content;
        /// <summary>
        /// One slot per distinct requirement of the highlighted item. RefreshDetailQuantities hides
        /// all of them and then fills slot i for the i-th distinct requirement, so the list must
        /// hold at least as many slots as any recipe has distinct inputs.
        /// </summary>
        [SerializeField] protected List<RectTransform> requirementSlots = new List<RectTransform>();
        [SerializeField] protected Material greyImageMaterial;
        /// <summary>
        /// Shown by CraftObject when the crafted item has no room in the inventory, then blinked
        /// and hidden by FadeInvFullText. Awake and OpenMenu hide it.
        /// </summary>
        public Text invFullText;
        [SerializeField] protected AudioClip invFullAudioClip;
        [SerializeField] protected AudioClip objectCraftedAudioClip;

        /// <summary>
        /// The detail panel's width and the tabs container's right edge are set together in
        /// ResizeDetailPanel, so the box grid and the panel share the content width between them.
        /// </summary>
        [SerializeField] protected RectTransform detailPanel;
        [SerializeField] protected RectTransform tabsContainer;
        [SerializeField] protected Sprite tickIcon;
        [SerializeField] protected Sprite crossIcon;

        [SerializeField] protected RectTransform detailPanel_Container;
        [SerializeField] protected Image detailPanel_Icon;
        [SerializeField] protected Text details_Amount;
        [SerializeField] protected Text detailPanel_Name;
        [SerializeField] protected RectTransform detailPanel_AttributesContainer;
        /// <summary>
        /// Shown only for research-locked items, where it names the research group that unlocks the
        /// item.
        /// </summary>
        [SerializeField] protected Text detailPanel_ResearchMessage;
        [SerializeField] protected RectTransform detailPanel_RequirementsContainer;
        [SerializeField] protected Text detailPanel_Description;
        [SerializeField] protected Image detailPanel_ReqsMetIcon;
        [SerializeField] protected GameObject detailPanel_ResearchBlocker;

        /// <summary>
        /// A single shared overlay image. FlashCraftIndicator reparents it onto whichever box was
        /// crafted, so only one flash can be visible at a time.
        /// </summary>
        [SerializeField] protected Image craftIndicator;
        [SerializeField] protected Material greyScaleImageMat;
        /// <summary>
        /// Parents of the thirteen tab buttons, filled in Awake in button order. That order is the
        /// left-to-right order in which ShiftButtons lays the containers out.
        /// </summary>
        protected List<RectTransform> buttonContainers = new List<RectTransform>();

        // Tabs
        [HeaderAttribute("Tabs"), SerializeField] protected RectTransform tab_Components;
        [SerializeField] protected RectTransform tab_Tools;
        [SerializeField] protected RectTransform tab_Programming;
        [SerializeField] protected RectTransform tab_Storage;
        [SerializeField] protected RectTransform tab_Electronics;
        [SerializeField] protected RectTransform tab_Power;
        [SerializeField] protected RectTransform tab_Machines;
        [SerializeField] protected RectTransform tab_Building;
        [SerializeField] protected RectTransform tab_Barricades;
        [SerializeField] protected RectTransform tab_Structure;
        [SerializeField] protected RectTransform tab_Decoration;
        [SerializeField] protected RectTransform tab_Defense;
        [SerializeField] protected RectTransform tab_Research;

        // Buttons
        [HeaderAttribute("Buttons"), SerializeField] protected Button button_Components;
        [SerializeField] protected Button button_Tools;
        [SerializeField] protected Button button_Programming;
        [SerializeField] protected Button button_Storage;
        [SerializeField] protected Button button_Electronics;
        [SerializeField] protected Button button_Power;
        [SerializeField] protected Button button_Machines;
        [SerializeField] protected Button button_Building;
        [SerializeField] protected Button button_Barricades;
        [SerializeField] protected Button button_Structure;
        [SerializeField] protected Button button_Decoration;
        [SerializeField] protected Button button_Defense;
        [SerializeField] protected Button button_Research;

        // Prefabs
        [HeaderAttribute("Prefabs"), SerializeField] protected GameObject craftingBoxPrefab;

        // Components
        protected RectTransform currentTab;
        /// <summary>
        /// Handle of the running FadeInvFullText. It is kept so a new inventory-full blink can stop
        /// the previous one instead of two blinks toggling the text at once.
        /// </summary>
        protected Coroutine textFadeCoroutine = null;

        // Item craft event
        public delegate void ItemCrafted(string itemAssetPath);
        /// <summary>
        /// Invoked at the end of a successful CraftObject with the crafted item's asset path. By
        /// then the inventory, box indicators and detail counts are already refreshed.
        /// </summary>
        public ItemCrafted onItemCrafted;

        // General
        protected Coroutine buttonShiftCoroutine = null;

        // Lists of hoverable rects
        protected List<RectTransform> component_Rects = new List<RectTransform>();
        protected List<RectTransform> tools_Rects = new List<RectTransform>();
        protected List<RectTransform> programming_Rects = new List<RectTransform>();
        protected List<RectTransform> storage_Rects = new List<RectTransform>();
        protected List<RectTransform> electronics_Rects = new List<RectTransform>();
        protected List<RectTransform> power_Rects = new List<RectTransform>();
        protected List<RectTransform> machine_Rects = new List<RectTransform>();
        protected List<RectTransform> building_Rects = new List<RectTransform>();
        protected List<RectTransform> barricade_Rects = new List<RectTransform>();
        protected List<RectTransform> structure_Rects = new List<RectTransform>();
        protected List<RectTransform> decoration_Rects = new List<RectTransform>();
        protected List<RectTransform> defense_Rects = new List<RectTransform>();
        protected List<RectTransform> research_Rects = new List<RectTransform>();
        protected List<RectTransform> boxRects = new List<RectTransform>(); // All crafting box rects
        /// <summary>
        /// Maps each box to the Resources path it was created from. The keys are boxes, so the same
        /// item could appear in two tabs without clashing. Every lookup in this class assumes the
        /// box came from AddObjectToCraftingMenu.
        /// </summary>
        protected Dictionary<RectTransform, string> boxRectToAssetPath = new Dictionary<RectTransform, string>();
        /// <summary>
        /// In the shown code only crafting boxes are added here, so RefreshHoverStack keeps the
        /// same set of rects that boxRects holds.
        /// </summary>
        protected List<RectTransform> hoverableElements = new List<RectTransform>(); // All hoverable items

        // Hover stack
        protected PointerEventData pointerEventData;
        protected EventSystem eventSystem;
        protected GraphicRaycaster raycaster;
        /// <summary>
        /// Rebuilt from scratch every LateUpdate. It holds only rects whose own GameObject was hit
        /// by the raycast.
        /// </summary>
        protected List<RectTransform> hoverStack = new List<RectTransform>(); // Ordered by sorting layer then by distance to the camera

        // Highlighted Box rect (needed for keyboard input)
        protected RectTransform highlightedBox;
        /// <summary>
        /// The box under the mouse when LateUpdate last ran with the menu open. Comparing against
        /// it means the mouse moves the highlight only when the hovered box changes, so arrow-key
        /// selection is not overwritten while the mouse rests on one box.
        /// </summary>
        protected RectTransform lastFrameHoveredBox;
        /// <summary>
        /// Path of the highlighted item. RefreshDetailQuantities and CraftObject read this field
        /// instead of taking a parameter, so it must be set before ShowObjectDetails runs.
        /// </summary>
        protected string highlightedObjectAssetPath = String.Empty;

        // Crafting complete feedback
        protected Coroutine craftIndicatorFlashCoroutine = null;

        // State
        public bool isOpen { get; protected set; }

        /// <summary>
        /// Topmost registered element under the mouse, or null when the pointer is over none of
        /// them.
        /// </summary>
        public RectTransform firstHoveredElement
        {
            get
            {
                if (hoverStack.Count > 0)
                    return hoverStack[0];

                return null;
            }
        }

        /// <summary>
        /// Scans the hover stack in raycast order and returns the first entry that is a crafting
        /// box, or null. With hoverableElements holding only boxes, this gives the same result as
        /// firstHoveredElement.
        /// </summary>
        public RectTransform firstHoveredBox
        {
            get
            {
                for (int i = 0; i < hoverStack.Count; i++)
                {
                    if (boxRects.Contains(hoverStack[i]))
                        return hoverStack[i];
                }

                return null;
            }
        }

        /// <summary>
        /// Boxes per grid row, derived from the inventory's column count with integer division: 10
        /// inventory columns give 10 / 2 + 2 = 7, and 9 give 4 + 2 = 6. RepositionCurrentTab and
        /// ResizeDetailPanel repeat the same formula, so all three must change together.
        /// </summary>
        protected int columnCount
        {
            get { return Inventory.Instance.pColumnCount / 2 + 2; }
        }

        #endregion
        #region FUNCTIONS

        /// <summary>
        /// Runs before Start, so no crafting boxes exist yet. Each OpenTab here therefore finds an
        /// empty box list and highlights nothing, but it still toggles the tabs active and runs the
        /// layout and refresh helpers against them.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            // Close the GUI
            isOpen = false;
            // Hidden until a craft is refused for lack of room.
            invFullText.enabled = false;

            // Add buttons
            foreach (Button button in new Button[] { button_Components, button_Tools, button_Programming,
            button_Storage, button_Electronics, button_Power, button_Machines,
            button_Building, button_Barricades, button_Structure, button_Decoration,
            button_Defense, button_Research })
            {
                // Each button's parent rect is the container that ShiftButtons resizes. The button
                // and its Title text are found by name beneath it.
                buttonContainers.Add(button.transform.parent.gameObject.GetComponent<RectTransform>());
            }

            //All tabs to should be open at first so size can be recorded
            OpenTab(tab_Components);

            // OpenTab returns early when the tab is already current, so every call here switches
            // tabs. Each tab is activated once and deactivated by the next call, and the sequence
            // ends with Components active and current.
            OpenTab(tab_Tools);
            OpenTab(tab_Components);

            OpenTab(tab_Programming);
            OpenTab(tab_Storage);
            OpenTab(tab_Electronics);
            OpenTab(tab_Power);
            OpenTab(tab_Machines);
            OpenTab(tab_Building);
            OpenTab(tab_Barricades);
            OpenTab(tab_Structure);
            OpenTab(tab_Decoration);
            OpenTab(tab_Defense);
            OpenTab(tab_Research);
            OpenTab(tab_Components);
        }

        /// <summary>
        /// Runs after every Awake, so other singletons and the inventory canvas can be read.
        /// SetupItems must come before ResizeButtons and RefreshCurrentTabRestrictions because
        /// those work on the box lists it fills. Box positions are computed later, when OpenMenu or
        /// OpenTab calls RepositionCurrentTab.
        /// </summary>
        protected virtual void Start()
        {
            // Get the raycaster
            raycaster = Inventory.Instance.pCanvas.gameObject.GetComponent<GraphicRaycaster>();

            SetupItems();
            ResizeButtons();
            RefreshCurrentTabRestrictions();

            // Add Listeners
            ResearchManager.Instance.onResearchCompleted += RefreshCurrentTabRestrictions;
            // A resolution change alters content width and slot size, so the buttons, detail panel
            // and grid are all recomputed. OnDestroy removes these three handlers.
            SettingsManager.Instance.onResolutionChange += ResizeButtons;
            SettingsManager.Instance.onResolutionChange += ResizeDetailPanel;
            SettingsManager.Instance.onResolutionChange += RepositionCurrentTab;

            // Setup
            highlightedObjectAssetPath = "Components/Screws/Screws";
            // Only the path is set here, not highlightedBox. The panel therefore shows this item
            // while no box has the white outline, and CraftObject refuses to craft until hover or
            // OpenTab highlights a box. Arrow keys also do nothing until then, because null is in
            // no box list.
            ShowObjectDetails("Components/Screws/Screws");
        }

        protected override void OnDestroy()
        {
            // InstanceExists is checked first, so destroying this menu during teardown does not
            // reach for a settings singleton that no longer exists.
            if (SettingsManager.InstanceExists)
            {
                SettingsManager.Instance.onResolutionChange -= ResizeButtons;
                SettingsManager.Instance.onResolutionChange -= ResizeDetailPanel;
                SettingsManager.Instance.onResolutionChange -= RepositionCurrentTab;
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Runs every frame, even while closed, so the hover stack stays current. Keyboard and
        /// mouse input is only acted on while this menu and the inventory are both open.
        /// </summary>
        protected virtual void LateUpdate()
        {
            // Refresh hover rect
            RefreshHoverStack();

            // Hover moves the highlight only on a frame where the hovered box changes to a
            // different non-null box. Moving the mouse off all boxes keeps the last highlight.
            if (firstHoveredBox != lastFrameHoveredBox && firstHoveredBox != null)
                SetHighlightedBox(firstHoveredBox);

            if (isOpen && Inventory.Instance.isOpen)
            {
                if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.RightArrow))
                {
                    // Navigation works on the linear index in the current tab's list, which is the
                    // row-major order that RepositionCurrentTab lays out. Left and Right step by
                    // one, so they wrap across row ends; Down and Up step by columnCount. With 7
                    // columns and 18 boxes, Down from index 13 needs 20 < 18, which fails, so the
                    // highlight stays; Up from 13 goes to 6.
                    List<RectTransform> currentBoxes = GetCategoryBoxes(GetCategoryFromTab(currentTab));

                    // A highlight from another tab is not in this list, so arrows do nothing until
                    // the current tab has a highlighted box.
                    if (currentBoxes.Contains(highlightedBox))
                    {
                        // Left at index 0 and Right at the last index do nothing. Otherwise the
                        // highlight moves, and SetHighlightedBox redraws the detail panel.
                        if (Input.GetKeyDown(KeyCode.LeftArrow) && currentBoxes.IndexOf(highlightedBox) != 0)
                            SetHighlightedBox(currentBoxes[currentBoxes.IndexOf(highlightedBox) - 1]);
                        if (Input.GetKeyDown(KeyCode.RightArrow) && currentBoxes.IndexOf(highlightedBox) != currentBoxes.Count - 1)
                            SetHighlightedBox(currentBoxes[currentBoxes.IndexOf(highlightedBox) + 1]);
                        // Several arrows pressed in the same frame are each applied in turn, each
                        // one using the index left by the previous move.
                        if (Input.GetKeyDown(KeyCode.DownArrow) && currentBoxes.IndexOf(highlightedBox) + columnCount < currentBoxes.Count)
                            SetHighlightedBox(currentBoxes[currentBoxes.IndexOf(highlightedBox) + columnCount]);
                        if (Input.GetKeyDown(KeyCode.UpArrow) && currentBoxes.IndexOf(highlightedBox) - columnCount >= 0)
                            SetHighlightedBox(currentBoxes[currentBoxes.IndexOf(highlightedBox) - columnCount]);
                    }
                }

                // Updated after keyboard handling, so the hover check at the top of the next frame
                // compares against this frame's hovered box.
                lastFrameHoveredBox = firstHoveredBox;

                // Crafting
                if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
                {
                    // A click crafts only when the box under the mouse is the highlighted one. A
                    // click on a newly hovered box still crafts in the same frame, because the
                    // hover check above has already moved the highlight to it.
                    if (firstHoveredBox == highlightedBox)
                    {
                        // A right click, or a left click with left Shift held, passes true, which
                        // reaches AddItemToInventory as its moveToHotbar argument.
                        if (Input.GetMouseButtonDown(1) || Input.GetKey(KeyCode.LeftShift))
                            CraftObject(true);
                        else
                            CraftObject(false);
                    }
                }

                // Enter crafts the highlighted box without any hover, but not while ChatSystem
                // reports the player typing, so sending a chat message does not also craft.
                if (Input.GetKeyDown(KeyCode.Return) && !ChatSystem.Instance.pIsTyping && highlightedBox != null)
                    CraftObject(false);
            }
        }

        /// <summary>
        /// The box must be non-null and registered through AddObjectToCraftingMenu, because the
        /// dictionary indexer below throws for an unknown or null key. Re-highlighting the current
        /// box returns at once without redrawing.
        /// </summary>
        protected void SetHighlightedBox(RectTransform box)
        {
            if (box == highlightedBox) return;

            // The outline colour is the only highlight state on a box: the previous box goes back
            // to its normal outline colour and the new one turns white. Each box prefab needs a
            // Content/Outline child with an Image.
            if (highlightedBox != null) // Reset last menu box
                highlightedBox.Find("Content/Outline").GetComponent<Image>().color = new Color32(60, 68, 80, 255);

            highlightedBox = box;
            // The path is updated before ShowObjectDetails, so RefreshDetailQuantities, which
            // reads the field, describes the same item.
            highlightedObjectAssetPath = boxRectToAssetPath[box];
            highlightedBox.Find("Content/Outline").GetComponent<Image>().color = new Color32(255, 255, 255, 255);

            ShowObjectDetails(highlightedObjectAssetPath);
        }

        /// <summary>
        /// Registers every craftable item. Within a category, the call order is the order in which
        /// boxes appear in the grid and are stepped through with the arrow keys. A path that fails
        /// validation is logged and skipped, so later items in that category move up one cell.
        /// </summary>
        protected void SetupItems()
        {
            // Components
            AddObjectToCraftingMenu("Components/SteelIngot/SteelIngot", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/CopperIngot/CopperIngot", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/LithiumIngot/LithiumIngot", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/Glass/Glass", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/Screws/Screws", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/Gear/Gear", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/SteelRod/SteelRod", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/CopperWire/CopperWire", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/CopperPipes/CopperPipes", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/CircuitBoard/CircuitBoard", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/AdvancedCircuitBoard/AdvancedCircuitBoard", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/Battery/Battery", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/EmptyBarrel/EmptyBarrel", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/Cloth/Cloth", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/Rope/Rope", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/Water/Water", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/Oil/Oil", CraftingCategory.Components);
            AddObjectToCraftingMenu("Components/Plastic/Plastic", CraftingCategory.Components);

            // Tools
            AddObjectToCraftingMenu("Objects/Campfire/Campfire", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Sustenance/CoolantShot/CoolantShot", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Sustenance/PowerShot/PowerShot", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Sustenance/StaminaShot/StaminaShot", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Sustenance/HealthShot/HealthShot", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Tools/JerryCan/JerryCan", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Tools/Pickaxe/Pickaxe", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Tools/Axe/Axe", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Tools/Shovel/Shovel", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Tools/Flashlight/Flashlight", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Tools/LiquidExtractor/LiquidExtractor", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Tools/RepairTool/RepairTool", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Tools/WeldTool/WeldTool", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Tools/CreationTool/CreationTool", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Tools/BaseballBat/BaseballBat", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Tools/SpikedBaseballBat/SpikedBaseballBat", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Tools/ThrowingKnife/ThrowingKnife", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Tools/ElectricBaseballBat/ElectricBaseballBat", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Tools/NailGun/NailGun", CraftingCategory.Tools);
            AddObjectToCraftingMenu("Tools/EMPGrenade/EMPGrenade", CraftingCategory.Tools);

            //Programming
            AddObjectToCraftingMenu("Objects/Computers/2x2/Computer_2x2", CraftingCategory.Programming);
            AddObjectToCraftingMenu("Objects/Computers/4x4/Computer_4x4", CraftingCategory.Programming);
            AddObjectToCraftingMenu("Objects/Computers/6x6/Computer_6x6", CraftingCategory.Programming);
            AddObjectToCraftingMenu("Objects/Computers/8x8/Computer_8x8", CraftingCategory.Programming);

            // Storage
            AddObjectToCraftingMenu("Objects/StorageBox/StorageBox", CraftingCategory.Storage);
            AddObjectToCraftingMenu("Objects/Basket/Basket", CraftingCategory.Storage);

            // Electronics
            AddObjectToCraftingMenu("Objects/Button/Button", CraftingCategory.Electronics);
            AddObjectToCraftingMenu("Objects/Switch/Switch", CraftingCategory.Electronics);
            AddObjectToCraftingMenu("Objects/VariableBlock/VariableBlock", CraftingCategory.Electronics);
            AddObjectToCraftingMenu("Objects/DistanceSensor/DistanceSensor", CraftingCategory.Electronics);
            AddObjectToCraftingMenu("Objects/Tripwire/Tripwire", CraftingCategory.Electronics);
            AddObjectToCraftingMenu("Objects/DigitalClock/DigitalClock", CraftingCategory.Electronics);
            AddObjectToCraftingMenu("Objects/SmallScreen/SmallScreen", CraftingCategory.Electronics);
            AddObjectToCraftingMenu("Objects/Screen/Screen", CraftingCategory.Electronics);
            AddObjectToCraftingMenu("Objects/PointLight/PointLight", CraftingCategory.Electronics);
            AddObjectToCraftingMenu("Objects/SpotLight/SpotLight", CraftingCategory.Electronics);
            AddObjectToCraftingMenu("Objects/FloorLamp/FloorLamp", CraftingCategory.Electronics);
            AddObjectToCraftingMenu("Objects/StandingSpotlight/StandingSpotlight", CraftingCategory.Electronics);
            AddObjectToCraftingMenu("Objects/OutdoorLamp/OutdoorLamp", CraftingCategory.Electronics);
            AddObjectToCraftingMenu("Objects/LightBox/LightBox", CraftingCategory.Electronics);


            // Power
            AddObjectToCraftingMenu("Objects/CoalGenerator/CoalGenerator", CraftingCategory.Power);
            AddObjectToCraftingMenu("Objects/Generator/Generator", CraftingCategory.Power);
            AddObjectToCraftingMenu("Objects/StandalonePowerNode/StandalonePowerNode", CraftingCategory.Power);
            AddObjectToCraftingMenu("Objects/PowerPole/PowerPole", CraftingCategory.Power);
            AddObjectToCraftingMenu("Objects/WallPowerNode/WallPowerNode", CraftingCategory.Power);
            AddObjectToCraftingMenu("Objects/PowerSwitch/PowerSwitch", CraftingCategory.Power);
            AddObjectToCraftingMenu("Objects/PowerPoleSwitch/PowerPoleSwitch", CraftingCategory.Power);
            AddObjectToCraftingMenu("Objects/SolarPanel/SolarPanel", CraftingCategory.Power);
            AddObjectToCraftingMenu("Objects/SmallSolarPanel/SmallSolarPanel", CraftingCategory.Power);
            AddObjectToCraftingMenu("Objects/PowerBank/PowerBank", CraftingCategory.Power);

            // Machines
            AddObjectToCraftingMenu("Objects/ConveyorBelt/ConveyorBelt", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/ItemMerger/ItemMerger", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/ItemSplitter/ItemSplitter", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/ItemBlocker/ItemBlocker", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Coal/Autominer/CoalAutominer", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Coal/Furnace/CoalFurnace", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Coal/Autodigger/CoalAutodigger", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Coal/WaterPump/CoalWaterPump", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Coal/Autocrafter/CoalAutocrafter", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Coal/Pumpjack/CoalPumpjack", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Coal/ChemicalCrafter/CoalChemicalCrafter", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Petrol/Autominer/PetrolAutominer", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Petrol/Furnace/PetrolFurnace", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Petrol/Autodigger/PetrolAutodigger", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Petrol/WaterPump/PetrolWaterPump", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Petrol/Autocrafter/PetrolAutocrafter", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Petrol/Pumpjack/PetrolPumpjack", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Petrol/ChemicalCrafter/PetrolChemicalCrafter", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Electric/Autominer/ElectricAutominer", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Electric/Furnace/ElectricFurnace", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Electric/Autodigger/ElectricAutodigger", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Electric/WaterPump/ElectricWaterPump", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Electric/Autocrafter/ElectricAutocrafter", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Electric/Pumpjack/ElectricPumpjack", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/Electric/ChemicalCrafter/ElectricChemicalCrafter", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/NewIncinerator/NewIncinerator", CraftingCategory.Machines);
            AddObjectToCraftingMenu("Objects/NewVacuum/NewVacuum", CraftingCategory.Machines);

            //Building
            AddObjectToCraftingMenu("Objects/WoodDoor/WoodDoor", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/BasicDoor/BasicDoor", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/GlassWindow/GlassWindow", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/ModularStep/ModularStep", CraftingCategory.Building);

            // Wood
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Wood/Foundation/Foundation_Wood", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/WoodFoundationStairs/WoodFoundationStairs", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Wood/Pillar/Pillar_Wood", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Wood/Post/Post_Wood", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Wood/Fence/Fence_Wood", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Wood/Wall/Wall_Wood", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Wood/Doorway/Doorway_Wood", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Wood/WindowFrame/WindowFrame_Wood", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/WoodWindow/WoodWindow", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Wood/DoubleDoorway/DoubleDoorway_Wood", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Wood/GarageWall/GarageWall_Wood", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Wood/Roof/Roof_Wood", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Wood/SkylightRoof/SkylightRoof_Wood", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Wood/StairwayRoof/StairwayRoof_Wood", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Wood/EdgeStairwayRoof/EdgeStairwayRoof_Wood", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Wood/Stairs/Stairs_Wood", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Wood/Ramp/Ramp_Wood", CraftingCategory.Building);

            // Steel
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Steel/Foundation/Foundation_Steel", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/MetalFoundationStairs/MetalFoundationStairs", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Steel/Pillar/Pillar_Steel", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Steel/Post/Post_Steel", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Steel/Fence/Fence_Steel", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Steel/Wall/Wall_Steel", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Steel/Doorway/Doorway_Steel", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/ArmouredDoor/ArmouredDoor", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Steel/WindowFrame/WindowFrame_Steel", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/MetalWindow/MetalWindow", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Steel/DoubleDoorway/DoubleDoorway_Steel", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Steel/GarageWall/GarageWall_Steel", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/GarageDoor/GarageDoor", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Steel/Roof/Roof_Steel", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Steel/SkylightRoof/SkylightRoof_Steel", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Steel/StairwayRoof/StairwayRoof_Steel", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Steel/EdgeStairwayRoof/EdgeStairwayRoof_Steel", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Steel/Stairs/Stairs_Steel", CraftingCategory.Building);
            AddObjectToCraftingMenu("Objects/NewBaseObjects/Steel/Ramp/Ramp_Steel", CraftingCategory.Building);

            // Barricades
            AddObjectToCraftingMenu("Objects/BarbedWireFence/BarbedWireFence", CraftingCategory.Barricades);
            AddObjectToCraftingMenu("Objects/DefensiveWall/DefensiveWall", CraftingCategory.Barricades);
            AddObjectToCraftingMenu("Objects/DefensiveDoorwayWall/DefensiveDoorwayWall", CraftingCategory.Barricades);
            AddObjectToCraftingMenu("Objects/TankTrap/TankTrap", CraftingCategory.Barricades);
            AddObjectToCraftingMenu("Objects/Bollard/Bollard", CraftingCategory.Barricades);

            // Structure
            AddObjectToCraftingMenu("Objects/Crate/Crate", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/Pallet/Pallet", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/WoodenBoards/WoodBoard_0.5m", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/WoodenBoards/WoodBoard_1m", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/WoodenBoards/WoodBoard_2m", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/WoodBeam/WoodBeam", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/WoodPanel/WoodPanel", CraftingCategory.Structure);
            // A different path from the Components barrel entry. Each path gets its own box, and
            // the two boxes are keyed separately in boxRectToAssetPath.
            AddObjectToCraftingMenu("Objects/EmptyBarrel/EmptyBarrel", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/MetalPole/MetalPole", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/LBracket/LBracket", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/Beams/ShortBeam", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/Beams/LongBeam", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/Beams/BeamCorner", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/Beams/BeamWedge_30", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/Beams/BeamWedge_45", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/Beams/BeamTJoint", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/Beams/BeamQuadJoint", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/SheetIron/SheetIron_1x1", CraftingCategory.Structure);
            AddObjectToCraftingMenu("Objects/VehicleChassis/VehicleChassis", CraftingCategory.Structure);

            // Decoration
            AddObjectToCraftingMenu("Objects/Bed/Bed", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/Table/Table", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/WoodenBench/WoodenBench", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/Bookshelf/Bookshelf", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/WoodBasket/WoodBasket", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/TrafficCone/TrafficCone", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/WallTorch/WallTorch", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/Torch/Torch", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/Painting/Gluttony/Painting_Gluttony", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/Painting/Merciless/Painting_Merciless", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/Painting/Long/Painting_Long", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/Painting/Foreboding/Painting_Foreboding", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/Shelf/Shelf_Wood", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/Shelf/Shelf_Steel", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/Couch/RedCouch", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/Couch/GreenCouch", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/Couch/BlueCouch", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/LoungeChair/RedLoungeChair", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/LoungeChair/GreenLoungeChair", CraftingCategory.Decoration);
            AddObjectToCraftingMenu("Objects/LoungeChair/BlueLoungeChair", CraftingCategory.Decoration);

            // Defense
            AddObjectToCraftingMenu("Objects/PrimitiveRakeTrap/PrimitiveRakeTrap", CraftingCategory.Defense);
            AddObjectToCraftingMenu("Objects/BearTrap/BearTrap", CraftingCategory.Defense);
            AddObjectToCraftingMenu("Objects/PrimitiveNooseTrap/PrimitiveNooseTrap", CraftingCategory.Defense);
            AddObjectToCraftingMenu("Objects/BasicCrusher/BasicCrusher", CraftingCategory.Defense);
            AddObjectToCraftingMenu("Objects/KnifeThrower/KnifeThrower", CraftingCategory.Defense);
            AddObjectToCraftingMenu("Objects/RakeTrap/RakeTrap", CraftingCategory.Defense);
            AddObjectToCraftingMenu("Objects/SpinningBladeTrap/SpinningBladeTrap", CraftingCategory.Defense);
            AddObjectToCraftingMenu("Objects/Sentry/Sentry", CraftingCategory.Defense);
            AddObjectToCraftingMenu("Objects/Flamethrower/Flamethrower", CraftingCategory.Defense);
            AddObjectToCraftingMenu("Objects/EMPBomb/EMPBomb", CraftingCategory.Defense);
            AddObjectToCraftingMenu("Objects/AdvancedNooseTrap/AdvancedNooseTrap", CraftingCategory.Defense);
            AddObjectToCraftingMenu("Objects/LaserSentry/LaserSentry", CraftingCategory.Defense);
            AddObjectToCraftingMenu("Objects/SpinningLaserTrap/SpinningLaserTrap", CraftingCategory.Defense);
            AddObjectToCraftingMenu("Objects/AdvancedCrusher/AdvancedCrusher", CraftingCategory.Defense);
            AddObjectToCraftingMenu("Objects/TeslaCoil/TeslaCoil", CraftingCategory.Defense);

            // Research
            AddObjectToCraftingMenu("Components/ScienceToken/ScienceToken_Blue", CraftingCategory.Research);
            AddObjectToCraftingMenu("Components/ScienceToken/ScienceToken_Orange", CraftingCategory.Research);
            AddObjectToCraftingMenu("Components/ScienceToken/ScienceToken_Purple", CraftingCategory.Research);
            AddObjectToCraftingMenu("Objects/ResearchStation/ResearchStation", CraftingCategory.Research);
        }

        /// <summary>
        /// Re-runs layout and every refresh on each open, so the tab reflects inventory, research
        /// and resolution changes made while it was hidden. The early return keeps a second call
        /// from repeating that work.
        /// </summary>
        public void OpenMenu()
        {
            if (isOpen) return;
            isOpen = true;
            content.SetActive(true);
            ResizeButtons();
            ResizeDetailPanel();
            RepositionCurrentTab();
            RefreshQuantities();
            RefreshCurrentTabRestrictions();
            invFullText.enabled = false;
        }

        /// <summary>
        /// Only hides the content. The current tab, highlight and hover stack are kept, so
        /// reopening resumes where the menu was left.
        /// </summary>
        public void CloseMenu()
        {
            if (!isOpen) return;
            isOpen = false;
            content.SetActive(false);
        }

        /// <summary>
        /// Switches the visible tab. Selecting the tab that is already current does nothing, so it
        /// neither refreshes nor resets the highlight.
        /// </summary>
        public void OpenTab(RectTransform tab)
        {
            if (currentTab == tab) return;

            // Only one tab is active at a time; the previous one is hidden before the new one is
            // shown.
            if (currentTab != null)
                currentTab.gameObject.SetActive(false);

            currentTab = tab;
            currentTab.gameObject.SetActive(true);

            // These refreshes all act on currentTab, so they must run after it is reassigned.
            // RefreshCurrentTabRestrictions also redraws the detail panel for the item that was
            // highlighted before the switch.
            RefreshQuantities();
            ResizeButtons();
            ResizeDetailPanel();
            RepositionCurrentTab();
            RefreshCurrentTabRestrictions();

            // Each tab change moves the highlight to the first box of the new tab, which redraws
            // the detail panel for that item. An empty tab keeps the previous highlight.
            if (GetCategoryBoxes(GetCategoryFromTab(tab)).Count > 0)
                SetHighlightedBox(GetCategoryBoxes(GetCategoryFromTab(tab))[0]); //Set first box to be selected
        }

        /// <summary>
        /// Creates one crafting box for a Resources path and files it under its category. The box
        /// is parented to the tab's Content child, which RepositionCurrentTab later sizes and fills
        /// as a grid.
        /// </summary>
        protected void AddObjectToCraftingMenu(string objectAssetPath, CraftingCategory category)
        {
            // Invalid paths are rejected before anything is instantiated, so they leave no box
            // behind.
            if (!Inventory.Instance.IsAssetPathValid(objectAssetPath))
            {
                Debug.LogWarning("Asset path invalid: " + objectAssetPath);
                return;
            }

            // Each tab needs a child named Content, and the category must map to a tab; otherwise
            // the calls below fail with an exception.
            Transform containerTransform = GetTabFromCategory(category).Find("Content");

            RectTransform itemBox = Instantiate(craftingBoxPrefab, containerTransform).GetComponent<RectTransform>();
            GameObject objectPrefab = Resources.Load(objectAssetPath) as GameObject;
            CraftableObject craftableObjectComponent = objectPrefab.GetComponent<CraftableObject>();

            if (craftableObjectComponent == null)
            {
                Debug.LogWarning("CraftingMenu: Failed to load object. Object info won't be loaded.");
                return;
            }

            // Only the icon and colour strip are set here. Requirement ticks and research blockers
            // are filled in later by the refresh methods for the current tab.
            itemBox.Find("Content/Icon").GetComponent<Image>().sprite = craftableObjectComponent.pObjectIcon;
            itemBox.Find("Content/ColorIndicator").GetComponent<Image>().color = Inventory.Instance.GetColourFromType(craftableObjectComponent.pInventoryColour);

            // Chooses the per-category list that drives layout, keyboard navigation and refreshes
            // for that tab.
            if (category == CraftingCategory.Components)
                component_Rects.Add(itemBox);
            else if (category == CraftingCategory.Tools)
                tools_Rects.Add(itemBox);
            else if (category == CraftingCategory.Storage)
                storage_Rects.Add(itemBox);
            else if (category == CraftingCategory.Electronics)
                electronics_Rects.Add(itemBox);
            else if (category == CraftingCategory.Power)
                power_Rects.Add(itemBox);
            else if (category == CraftingCategory.Machines)
                machine_Rects.Add(itemBox);
            else if (category == CraftingCategory.Building)
                building_Rects.Add(itemBox);
            else if (category == CraftingCategory.Barricades)
                barricade_Rects.Add(itemBox);
            else if (category == CraftingCategory.Structure)
                structure_Rects.Add(itemBox);
            else if (category == CraftingCategory.Decoration)
                decoration_Rects.Add(itemBox);
            else if (category == CraftingCategory.Defense)
                defense_Rects.Add(itemBox);
            else if (category == CraftingCategory.Programming)
                programming_Rects.Add(itemBox);
            else if (category == CraftingCategory.Research)
                research_Rects.Add(itemBox);

            // boxRects, hoverableElements and the dictionary are appended together, so every box
            // that hover detection can find also resolves to a path.
            boxRects.Add(itemBox);
            hoverableElements.Add(itemBox);
            boxRectToAssetPath.Add(itemBox, objectAssetPath);
        }

        /// <summary>
        /// Lays out the current tab's boxes as a grid of square slotWidth cells and sizes the
        /// scrollable Content to fit. The scrollbar value is read before resizing and written back
        /// afterwards, so the view keeps its scroll position.
        /// </summary>
        protected void RepositionCurrentTab()
        {
            if (!Inventory.InstanceExists) return;

            float scrollBarValue = currentTab.Find("Scrollbar").GetComponent<Scrollbar>().value;
            List<RectTransform> rects = GetCategoryBoxes(GetCategoryFromTab(currentTab));
            float height = 0;
            // Same formula as the columnCount property; this local hides the property inside the
            // method.
            int columnCount = Inventory.Instance.pColumnCount / 2 + 2;

            int rowCount = 0;

            // Calculate positions
            for (int i = 0; i < rects.Count; i++)
            {
                // Boxes are resized to the current slot width on every call, so a resolution
                // change that alters slotWidth also rescales them.
                rects[i].sizeDelta = new Vector2(Inventory.Instance.slotWidth, Inventory.Instance.slotWidth);
                
                // Row-major placement. With 7 columns and slotWidth 80, index 9 is row 1, column
                // 2, anchored at (2*80 + 40, -(1*80) - 40) = (200, -120). The half-slot offsets
                // put each position at its cell's centre, with rows going downward as negative y.
                int row = i / columnCount;

                //get the height of the last row
                if (i == rects.Count - 1)
                    rowCount = row + 1;

                int column = i % columnCount;
                rects[i].anchoredPosition = new Vector2(((column * Inventory.Instance.slotWidth) + (Inventory.Instance.slotWidth/2f)), -(row * Inventory.Instance.slotWidth) - (Inventory.Instance.slotWidth / 2f));
            }

            // The row count comes from the last box's row: 18 boxes in 7 columns end at index 17,
            // row 2, so there are 3 rows and a height of 240 at slotWidth 80. With no boxes,
            // rowCount stays 0. The clamp below keeps Content at least as tall as the tab's own
            // rect, so short or empty tabs still fill the view.
            height = rowCount * Inventory.Instance.slotWidth;

            // Size content window
            currentTab.Find("Content").GetComponent<RectTransform>().sizeDelta = new Vector2(currentTab.Find("Content").GetComponent<RectTransform>().sizeDelta.x, Mathf.Clamp(height, currentTab.rect.height, float.MaxValue));
            currentTab.Find("Scrollbar").GetComponent<Scrollbar>().value = scrollBarValue;
        }

        /// <summary>
        /// Refreshes both the tick on each box of the current tab and the detail panel's counts.
        /// OpenMenu, OpenTab and CraftObject call it after the inventory may have changed.
        /// </summary>
        public void RefreshQuantities()
        {
            RefreshCurrentTabIndicators();
            RefreshDetailQuantities();
        }

        /// <summary>
        /// Sets each current-tab box's CanCraft icon to a tick or a cross by checking inventory
        /// amounts against the item's recipe.
        /// </summary>
        public void RefreshCurrentTabIndicators()
        {
            List<RectTransform> currentBoxes = GetCategoryBoxes(GetCategoryFromTab(currentTab));
            for (int i = 0; i < currentBoxes.Count; i++)
            {
                string itemAssetPath = boxRectToAssetPath[currentBoxes[i]];

                GameObject objectPrefab = Resources.Load(itemAssetPath) as GameObject;

                CraftableObject craftableObjectComponent = objectPrefab.GetComponent<CraftableObject>();

                if (craftableObjectComponent == null)
                {
                    Debug.LogWarning("CraftingMenu: Failed to load object. Object info won't be loaded.");
                    return;
                }

                // Create a dictionary of how many of each requirement there are
                Dictionary<string, int> criticalReqsDictionary = new Dictionary<string, int>(); // Format: (key: required item name) -> (value: required amount)
                // pRequirements lists one entry per unit needed, so counting repeats gives the
                // amount: entries A, A, B become A:2 and B:1.
                for (int reqIndex = 0; reqIndex < craftableObjectComponent.pRequirements.Length; reqIndex++)
                {
                    if (criticalReqsDictionary.ContainsKey(craftableObjectComponent.pRequirements[reqIndex]))
                        criticalReqsDictionary[craftableObjectComponent.pRequirements[reqIndex]] += 1;
                    else
                        criticalReqsDictionary.Add(craftableObjectComponent.pRequirements[reqIndex], 1);
                }

                bool hasCriticalReqs = true;

                for (int dicIndex = 0; dicIndex < craftableObjectComponent.pRequirements.Length; dicIndex++)
                {
                    // The count is multiplied by GameManager's itemCraftCost_Multiplier and
                    // compared as a float. At 0.5, a need of 3 becomes 1.5, so holding 2 passes
                    // and holding 1 fails. The loop walks the raw list, so repeated entries are
                    // checked again with the same result, and the first shortfall ends it.
                    if (Inventory.Instance.GetAmountOfObject(craftableObjectComponent.pRequirements[dicIndex]) < criticalReqsDictionary[craftableObjectComponent.pRequirements[dicIndex]] * GameManager.Instance.itemCraftCost_Multiplier)
                    {
                        hasCriticalReqs = false;
                        break;
                    }
                }

                // The tick and cross use the same green and red as the detail panel's overall
                // requirement indicator.
                if (hasCriticalReqs)
                {
                    currentBoxes[i].Find("Content/CanCraft").GetComponent<Image>().sprite = tickIcon;
                    currentBoxes[i].Find("Content/CanCraft").GetComponent<Image>().color = new Color32(50, 190, 26, 255);

                }
                else
                {
                    currentBoxes[i].Find("Content/CanCraft").GetComponent<Image>().sprite = crossIcon;
                    currentBoxes[i].Find("Content/CanCraft").GetComponent<Image>().color = new Color32(230, 80, 80, 255);
                }
            }
        }

        /// <summary>
        /// Entry point for the tab-button animation, also hooked to resolution changes. Unity's
        /// overloaded == makes a destroyed component compare equal to null, so calls that arrive
        /// after destruction return here.
        /// </summary>
        protected void ResizeButtons()
        {
            if (this == null) return;

            // Stopping the running animation first keeps two coroutines from lerping the same
            // containers toward different targets. The new one starts from wherever the old one
            // left them.
            if (buttonShiftCoroutine != null)
                StopCoroutine(buttonShiftCoroutine);

            // StartCoroutine cannot run on an inactive GameObject, so while this object is
            // inactive the buttons keep their previous layout until the next call.
            if (gameObject.activeInHierarchy)
                buttonShiftCoroutine = StartCoroutine(ShiftButtons());
        }

        /// <summary>
        /// Animates the tab buttons so the selected tab's container is wide enough for its title
        /// and the others share the remaining width equally. Targets are found by writing the final
        /// sizes and positions into the containers and recording them. The start values are then
        /// restored, the containers are lerped over 0.1 seconds, and finally they are snapped to
        /// the targets.
        /// </summary>
        protected IEnumerator ShiftButtons()
        {
            Button currentTabButton = GetSelectedButton();

            float parentWidth = content.GetComponent<RectTransform>().rect.width;
            // The selected width is the title's preferred text width plus 25 and 35 units of
            // padding.
            float selectedButtonContainerWidth = currentTabButton.transform.parent.Find("Title").GetComponent<Text>().preferredWidth;

            selectedButtonContainerWidth += 25f; //Left spacer
            selectedButtonContainerWidth += 35f; //Right spacer

            // The remaining width is split across the other containers. With a content width of
            // 1300 and a 100-wide title, the selected container is 160 and each of the other 12
            // gets (1300 - 160) / 12 = 95.
            float unselectedButtonContainerWidth = (parentWidth - selectedButtonContainerWidth) / (buttonContainers.Count - 1);

            // Hold start position and size values
            Dictionary<RectTransform, Vector2> startSizeDelta = new Dictionary<RectTransform, Vector2>();
            Dictionary<RectTransform, Vector2> endSizeDelta = new Dictionary<RectTransform, Vector2>();
            Dictionary<RectTransform, Vector2> startAnchoredPos = new Dictionary<RectTransform, Vector2>();
            Dictionary<RectTransform, Vector2> endAnchoredPos = new Dictionary<RectTransform, Vector2>();
            Dictionary<RectTransform, Vector3> startButtonPos = new Dictionary<RectTransform, Vector3>();
            Dictionary<RectTransform, Vector3> endButtonPos = new Dictionary<RectTransform, Vector3>();
            Dictionary<RectTransform, Vector3> startTitlePos = new Dictionary<RectTransform, Vector3>();
            Dictionary<RectTransform, Vector3> endTitlePos = new Dictionary<RectTransform, Vector3>();

            // Final sizes are written into the live containers inside this loop because each
            // position is derived from the previous container's already-updated position and
            // width.
            for (int i = 0; i < buttonContainers.Count; i++)
            {

                startSizeDelta.Add(buttonContainers[i], buttonContainers[i].sizeDelta);
                startAnchoredPos.Add(buttonContainers[i], buttonContainers[i].anchoredPosition);
                startButtonPos.Add(buttonContainers[i], buttonContainers[i].Find("Button").GetComponent<RectTransform>().anchoredPosition);
                startTitlePos.Add(buttonContainers[i], buttonContainers[i].Find("Title").GetComponent<RectTransform>().anchoredPosition);

                // Set the new sizes
                if (buttonContainers[i] == currentTabButton.transform.parent)
                {
                    buttonContainers[i].sizeDelta = new Vector2(selectedButtonContainerWidth, buttonContainers[i].sizeDelta.y);
                    // The selected button is moved to half its icon width plus 12.5 from the left,
                    // and its title to x 45. The button for the selected tab is made
                    // non-interactable, and every other button interactable.
                    endButtonPos.Add(buttonContainers[i], new Vector2(buttonContainers[i].Find("Button/Icon").GetComponent<RectTransform>().rect.width / 2f + 12.5f, buttonContainers[i].Find("Button").GetComponent<RectTransform>().anchoredPosition.y));
                    endTitlePos.Add(buttonContainers[i], new Vector2(45f, 0f));
                    buttonContainers[i].Find("Button").GetComponent<Button>().interactable = false;
                }
                else
                {
                    // Unselected buttons are centred in their container, and their title is moved
                    // to an x equal to the container width.
                    buttonContainers[i].sizeDelta = new Vector2(unselectedButtonContainerWidth, buttonContainers[i].sizeDelta.y);
                    endButtonPos.Add(buttonContainers[i], new Vector2(buttonContainers[i].sizeDelta.x / 2f, buttonContainers[i].Find("Button").GetComponent<RectTransform>().anchoredPosition.y));
                    endTitlePos.Add(buttonContainers[i], new Vector2(unselectedButtonContainerWidth, 0f));
                    buttonContainers[i].Find("Button").GetComponent<Button>().interactable = true;
                }





                // Set the new positions
                if (i == 0)
                {
                    // The first container's centre sits half its width from the left edge.
                    buttonContainers[i].anchoredPosition = new Vector2(buttonContainers[i].sizeDelta.x / 2f, buttonContainers[i].anchoredPosition.y);
                }
                else
                {
                    // Each later centre is the previous centre plus both half-widths, so the
                    // containers sit edge to edge: widths 160 then 95 give centres 80 and 80 + 80
                    // + 47.5 = 207.5.
                    buttonContainers[i].anchoredPosition = new Vector2(buttonContainers[i - 1].anchoredPosition.x + buttonContainers[i - 1].sizeDelta.x / 2f + buttonContainers[i].sizeDelta.x / 2f, buttonContainers[i].anchoredPosition.y);
                }

                endSizeDelta.Add(buttonContainers[i], buttonContainers[i].sizeDelta);
                endAnchoredPos.Add(buttonContainers[i], buttonContainers[i].anchoredPosition);
            }

            // Reset to the start values
            for (int i = 0; i < buttonContainers.Count; i++)
            {
                // Restoring the start values lets the lerp below begin from the on-screen layout.
                // Button and title positions were only read above, never written, so they need no
                // reset.
                buttonContainers[i].anchoredPosition = startAnchoredPos[buttonContainers[i]];
                buttonContainers[i].sizeDelta = startSizeDelta[buttonContainers[i]];
            }

            // Set size and position values
            float duration = 0.1f;
            // Time.deltaTime advances t each frame, so the animation lasts about 0.1 seconds at
            // any frame rate. The loop ends before t / duration reaches 1, which is why the final
            // values are assigned explicitly afterwards.
            for (float t = 0; t < duration; t += Time.deltaTime)
            {
                for (int i = 0; i < buttonContainers.Count; i++)
                {
                    buttonContainers[i].anchoredPosition = Vector2.Lerp(startAnchoredPos[buttonContainers[i]], endAnchoredPos[buttonContainers[i]], t / duration);
                    buttonContainers[i].sizeDelta = Vector2.Lerp(startSizeDelta[buttonContainers[i]], endSizeDelta[buttonContainers[i]], t / duration);
                    buttonContainers[i].Find("Button").GetComponent<RectTransform>().anchoredPosition = Vector2.Lerp(startButtonPos[buttonContainers[i]], endButtonPos[buttonContainers[i]], t / duration);
                    buttonContainers[i].Find("Title").GetComponent<RectTransform>().anchoredPosition = Vector2.Lerp(startTitlePos[buttonContainers[i]], endTitlePos[buttonContainers[i]], t / duration);
                }

                yield return new WaitForEndOfFrame();
            }


            // Set values to final
            for (int i = 0; i < buttonContainers.Count; i++)
            {
                buttonContainers[i].anchoredPosition = endAnchoredPos[buttonContainers[i]];
                buttonContainers[i].sizeDelta = endSizeDelta[buttonContainers[i]];
                buttonContainers[i].Find("Button").GetComponent<RectTransform>().anchoredPosition = endButtonPos[buttonContainers[i]];
                buttonContainers[i].Find("Title").GetComponent<RectTransform>().anchoredPosition = endTitlePos[buttonContainers[i]];
            }
        }

        /// <summary>
        /// Maps currentTab to its button. Only the thirteen serialized tabs are recognised; any
        /// other value returns null, so currentTab must be one of them before ShiftButtons reads
        /// the button's transform.
        /// </summary>
        protected Button GetSelectedButton()
        {
            if (currentTab == tab_Components)
                return button_Components;

            if (currentTab == tab_Tools)
                return button_Tools;

            if (currentTab == tab_Programming)
                return button_Programming;

            if (currentTab == tab_Storage)
                return button_Storage;

            if (currentTab == tab_Electronics)
                return button_Electronics;

            if (currentTab == tab_Power)
                return button_Power;

            if (currentTab == tab_Machines)
                return button_Machines;

            if (currentTab == tab_Building)
                return button_Building;

            if (currentTab == tab_Barricades)
                return button_Barricades;

            if (currentTab == tab_Structure)
                return button_Structure;

            if (currentTab == tab_Decoration)
                return button_Decoration;

            if (currentTab == tab_Defense)
                return button_Defense;

            if (currentTab == tab_Research)
                return button_Research;

            Debug.LogWarning("CraftingMenu: Category button not found");
            return null;
        }

        /// <summary>
        /// The caller enables the text first. This coroutine then waits and toggles it off, on and
        /// off in 0.25-second steps, a 0.75-second blink. Clearing the handle at the end tells
        /// CraftObject there is nothing left to stop.
        /// </summary>
        protected IEnumerator FadeInvFullText()
        {
            yield return new WaitForSeconds(0.25f);
            invFullText.enabled = false;
            yield return new WaitForSeconds(0.25f);
            invFullText.enabled = true;
            yield return new WaitForSeconds(0.25f);
            invFullText.enabled = false;
            textFadeCoroutine = null;
        }

        /// <summary>
        /// Gives the detail panel whatever width the box grid does not use. With content 1300 wide,
        /// 7 columns and slotWidth 80, the grid takes 560 and the panel width is 740. Its sizeDelta
        /// becomes 732, while the tabs container's right offset becomes -740 + 12 = -728.
        /// </summary>
        protected void ResizeDetailPanel()
        {
            float slotsWidth = (Inventory.Instance.pColumnCount / 2 + 2) * Inventory.Instance.slotWidth;
            float detailPanelWidth = content.GetComponent<RectTransform>().rect.width - slotsWidth;
            // The reason we're removing 8 from the width is due to the 8 pixel border on either side
            detailPanel.sizeDelta = new Vector2(detailPanelWidth - 8, detailPanel.sizeDelta.y);
            // The reason we're adding 12 to the offset max is because of the 12 pixel spacing on the left side of the panel
            tabsContainer.offsetMax = new Vector2((-detailPanelWidth) + 12, tabsContainer.offsetMax.y);
        }

        /// <summary>
        /// Returns a Transform because callers only Find children under it. Every category used in
        /// SetupItems has a branch here.
        /// </summary>
        protected Transform GetTabFromCategory(CraftingCategory category)
        {
            if (category == CraftingCategory.Components)
                return tab_Components;
            else if (category == CraftingCategory.Tools)
                return tab_Tools;
            else if (category == CraftingCategory.Programming)
                return tab_Programming;
            else if (category == CraftingCategory.Storage)
                return tab_Storage;
            else if (category == CraftingCategory.Electronics)
                return tab_Electronics;
            else if (category == CraftingCategory.Power)
                return tab_Power;
            else if (category == CraftingCategory.Machines)
                return tab_Machines;
            else if (category == CraftingCategory.Building)
                return tab_Building;
            else if (category == CraftingCategory.Barricades)
                return tab_Barricades;
            else if (category == CraftingCategory.Structure)
                return tab_Structure;
            else if (category == CraftingCategory.Decoration)
                return tab_Decoration;
            else if (category == CraftingCategory.Defense)
                return tab_Defense;
            else if (category == CraftingCategory.Research)
                return tab_Research;

            Debug.LogWarning("Tab not found from category! Returning null.");

            return null;
        }

        /// <summary>
        /// Returns the live per-category list in registration order, so callers see boxes added
        /// later and share the same instance.
        /// </summary>
        protected List<RectTransform> GetCategoryBoxes(CraftingCategory category)
        {
            if (category == CraftingCategory.Components)
                return component_Rects;
            else if (category == CraftingCategory.Tools)
                return tools_Rects;
            else if (category == CraftingCategory.Storage)
                return storage_Rects;
            else if (category == CraftingCategory.Electronics)
                return electronics_Rects;
            else if (category == CraftingCategory.Power)
                return power_Rects;
            else if (category == CraftingCategory.Machines)
                return machine_Rects;
            else if (category == CraftingCategory.Building)
                return building_Rects;
            else if (category == CraftingCategory.Barricades)
                return barricade_Rects;
            else if (category == CraftingCategory.Structure)
                return structure_Rects;
            else if (category == CraftingCategory.Decoration)
                return decoration_Rects;
            else if (category == CraftingCategory.Defense)
                return defense_Rects;
            else if (category == CraftingCategory.Programming)
                return programming_Rects;
            else if (category == CraftingCategory.Research)
                return research_Rects;


            Debug.LogWarning("Rects not found from category! Returning null.");

            return null;
        }

        /// <summary>
        /// Compares currentTab against each tab field. Every caller passes currentTab itself, or in
        /// OpenTab the tab that was just assigned to it. An unrecognised tab is logged and falls
        /// back to Components.
        /// </summary>
        protected CraftingCategory GetCategoryFromTab(RectTransform tab)
        {
            if (currentTab == tab_Components)
                return CraftingCategory.Components;
            else if (currentTab == tab_Tools)
                return CraftingCategory.Tools;
            else if (currentTab == tab_Storage)
                return CraftingCategory.Storage;
            else if (currentTab == tab_Electronics)
                return CraftingCategory.Electronics;
            else if (currentTab == tab_Power)
                return CraftingCategory.Power;
            else if (currentTab == tab_Machines)
                return CraftingCategory.Machines;
            else if (currentTab == tab_Building)
                return CraftingCategory.Building;
            else if (currentTab == tab_Barricades)
                return CraftingCategory.Barricades;
            else if (currentTab == tab_Structure)
                return CraftingCategory.Structure;
            else if (currentTab == tab_Decoration)
                return CraftingCategory.Decoration;
            else if (currentTab == tab_Defense)
                return CraftingCategory.Defense;
            else if (currentTab == tab_Programming)
                return CraftingCategory.Programming;
            else if (currentTab == tab_Research)
                return CraftingCategory.Research;

            Debug.Log(tab);
            Debug.LogWarning("Category not found!");

            return CraftingCategory.Components;
        }

        /// <summary>
        /// Fills the detail panel for one item: icon, locked or blocked state, attributes,
        /// description and the position of the requirement list. It then hands the counts to
        /// RefreshDetailQuantities. An invalid path returns without touching the panel, so it keeps
        /// showing the previous item.
        /// </summary>
        protected void ShowObjectDetails(string objectAssetPath)
        {
            if (!Inventory.Instance.IsAssetPathValid(objectAssetPath))
                return;

            GameObject objectPrefab = Resources.Load(objectAssetPath) as GameObject;
            CraftableObject craftableObjectComponent = objectPrefab.GetComponent<CraftableObject>();

            if (craftableObjectComponent == null)
            {
                Debug.LogWarning("CraftingMenu: Failed to load object. Object info won't be loaded.");
                return;
            }


            detailPanel_Icon.sprite = craftableObjectComponent.pObjectIcon;

            bool isBlocked = false;

            // Three display states are checked in this order. Research-locked shows a greyscale
            // icon, the blocker, a red LOCKED prefix and the group to research. Not craftable in
            // the inventory shows the blocker and red attributes below. Available shows a normal
            // icon with no blocker. RefreshCurrentTabRestrictions and IsItemCraftingAvailable use
            // the same two checks.
            if (ResearchManager.Instance.IsItemResearchProtected(objectAssetPath))
            {
                detailPanel_Icon.material = greyScaleImageMat;
                detailPanel_Icon.color = new Color32(200, 200, 200, 255);
                detailPanel_ResearchBlocker.SetActive(true);
                detailPanel_Name.text = "<color=#E65050>[LOCKED]</color> " + craftableObjectComponent.pEntityName;
                detailPanel_ResearchMessage.gameObject.SetActive(true);
                detailPanel_ResearchMessage.text = "Research '" + ResearchManager.Instance.GetItemResearchGroupName(objectAssetPath) + "' to unlock";
            }
            else if (!ObjectManager.Instance.CanItemBeCraftedInInventory(objectAssetPath))
            {
                detailPanel_Icon.color = new Color32(255, 255, 255, 255);
                detailPanel_ResearchBlocker.SetActive(true);
                detailPanel_Name.text = craftableObjectComponent.pEntityName;
                detailPanel_ResearchMessage.gameObject.SetActive(false);
                isBlocked = true;
            }
            else
            {
                detailPanel_Icon.material = null;
                detailPanel_Icon.color = new Color32(255, 255, 255, 255);
                detailPanel_ResearchBlocker.SetActive(false);
                detailPanel_Name.text = craftableObjectComponent.pEntityName;
                detailPanel_ResearchMessage.gameObject.SetActive(false);
            }

            // Update attributes
            CraftableObject craftableObjectTemp = Instantiate(craftableObjectComponent).GetComponent<CraftableObject>(); // Instantiate a copy of this item to assign details too (copy is destroyed when the details are copied)

            // SetupAttributes_Wrapper fills objectAttributes on this scene instance rather than on
            // the asset returned by Resources.Load.
            craftableObjectTemp.SetupAttributes_Wrapper();

            // The container's children are a fixed pool of attribute rows. Row i shows attribute
            // i, rows beyond the attribute count are hidden, and attributes beyond the row count
            // are not shown.
            for (int i = 0; i < detailPanel_AttributesContainer.childCount; i++)
            {
                if (craftableObjectTemp.objectAttributes.Count > i)
                {
                    Color attributeColour = craftableObjectTemp.objectAttributes[i].GetColor(true);

                    // For items blocked from inventory crafting, every attribute is drawn in red
                    // instead of its own colour.
                    if (isBlocked)
                        attributeColour = new Color32(230, 80, 80, 255);

                    detailPanel_AttributesContainer.GetChild(i).Find("Icon").GetComponent<Image>().sprite = craftableObjectTemp.objectAttributes[i].icon;
                    detailPanel_AttributesContainer.GetChild(i).Find("Icon").GetComponent<Image>().color = attributeColour;
                    detailPanel_AttributesContainer.GetChild(i).Find("Text").GetComponent<TextMeshProUGUI>().text = craftableObjectTemp.objectAttributes[i].text;
                    detailPanel_AttributesContainer.GetChild(i).Find("Text").GetComponent<TextMeshProUGUI>().color = attributeColour;
                    detailPanel_AttributesContainer.GetChild(i).gameObject.SetActive(true);
                }
                else
                {
                    detailPanel_AttributesContainer.GetChild(i).gameObject.SetActive(false);
                }
            }

            // Unity defers Destroy to the end of the frame, and the instance's attributes have
            // already been copied into the rows above.
            Destroy(craftableObjectTemp.gameObject);

            detailPanel_AttributesContainer.gameObject.SetActive(true);

            // Update description
            detailPanel_Description.text = craftableObjectComponent.pEntityDesc;

            // Update requirements

            detailPanel_RequirementsContainer.anchoredPosition = new Vector2(detailPanel_RequirementsContainer.anchoredPosition.x, -146f - detailPanel_Description.preferredHeight);

            // The requirement list is placed 146 units below its anchor plus the description's
            // height, so a 60-high description puts it at -206. RefreshDetailQuantities then fills
            // it from highlightedObjectAssetPath, which every caller sets to this same item
            // beforehand.
            RefreshDetailQuantities();
        }

        /// <summary>
        /// Updates the owned amount, the overall tick or cross, and one requirement row per
        /// distinct input for the highlighted item. Costs are scaled through
        /// GetDifficultyScaledCraftingCost.
        /// </summary>
        protected void RefreshDetailQuantities()
        {
            // No object highlighted
            if (!Inventory.Instance.IsAssetPathValid(highlightedObjectAssetPath))
                return;

            GameObject objectPrefab = Resources.Load(highlightedObjectAssetPath) as GameObject;
            CraftableObject craftableObjectComponent = objectPrefab.GetComponent<CraftableObject>();

            if (craftableObjectComponent == null)
            {
                Debug.LogWarning("CraftingMenu: Failed to load object. Object info won't be loaded.");
                return;
            }

            // Update amount
            if (Inventory.Instance.GetAmountOfObject(highlightedObjectAssetPath) == 0)
                details_Amount.gameObject.SetActive(false);
            else
            {
                // The owned count is hidden at zero and otherwise shown with an x suffix, such as
                // 3x.
                details_Amount.text = Inventory.Instance.GetAmountOfObject(highlightedObjectAssetPath) + "x";
                details_Amount.gameObject.SetActive(true);
            }

            // Create a dictionary of how many of each requirement there are
            Dictionary<string, int> criticalReqsDictionary = new Dictionary<string, int>(); // Format: (key: required item name) -> (value: required amount)

            for (int reqIndex = 0; reqIndex < craftableObjectComponent.pRequirements.Length; reqIndex++)
            {
                if (criticalReqsDictionary.ContainsKey(craftableObjectComponent.pRequirements[reqIndex]))
                    criticalReqsDictionary[craftableObjectComponent.pRequirements[reqIndex]] += 1;
                else
                    criticalReqsDictionary.Add(craftableObjectComponent.pRequirements[reqIndex], 1);
            }

            // Convert to a list of each unique requirement (both lists should have the same objects in the same order)
            List<string> uniqueReqsList = new List<string>();

            // Distinct requirements in order of first appearance; slot i in requirementSlots shows
            // uniqueReqsList[i].
            for (int reqIndex = 0; reqIndex < craftableObjectComponent.pRequirements.Length; reqIndex++)
            {
                if (!uniqueReqsList.Contains(craftableObjectComponent.pRequirements[reqIndex]))
                    uniqueReqsList.Add(craftableObjectComponent.pRequirements[reqIndex]);
            }

            // Each distinct path is scaled once: A:3 and B:1 at multiplier 0.5 become A:2 and B:1.
            for (int i = 0; i < uniqueReqsList.Count; i++)
                criticalReqsDictionary[uniqueReqsList[i]] = GetDifficultyScaledCraftingCost(criticalReqsDictionary[uniqueReqsList[i]]);

            // Update icon indicator
            bool hasCriticalReqs = true;

            // Every raw entry is checked against the scaled totals. With A needing 2 and B needing
            // 1, holding two A and no B fails at the first B.
            for (int i = 0; i < craftableObjectComponent.pRequirements.Length; i++)
            {
                if (Inventory.Instance.GetAmountOfObject(craftableObjectComponent.pRequirements[i]) < criticalReqsDictionary[craftableObjectComponent.pRequirements[i]])
                {
                    hasCriticalReqs = false;
                    break;
                }
            }

            if (hasCriticalReqs)
            {
                detailPanel_ReqsMetIcon.sprite = tickIcon;
                detailPanel_ReqsMetIcon.color = new Color32(50, 190, 26, 255);

            }
            else
            {
                detailPanel_ReqsMetIcon.sprite = crossIcon;
                detailPanel_ReqsMetIcon.color = new Color32(230, 80, 80, 255);
            }

            // Hide disabled requirements boxes
            for (int i = 0; i < requirementSlots.Count; i++)
                requirementSlots[i].gameObject.SetActive(false);

            // Update amount icons
            for (int i = 0; i < uniqueReqsList.Count; i++)
            {
                // A requirement path that does not load leaves its slot hidden and moves on. A
                // loaded one without a CraftableObject logs a warning and ends the method, leaving
                // later slots hidden.
                GameObject itemRequired = Resources.Load(uniqueReqsList[i]) as GameObject;

                if (itemRequired == null)
                {
                    continue;
                }

                CraftableObject craftableObject = itemRequired.GetComponent<CraftableObject>();

                if (craftableObject == null)
                {
                    Debug.LogWarning("CraftingMenu: Failed to load req object.");
                    return;
                }

                Transform requirementSlot = requirementSlots[i];

                requirementSlot.Find("Icon").GetComponent<Image>().sprite = craftableObject.pObjectIcon;

                string requiredText = string.Empty;

                // Each row reads needed amount, name, and owned amount in parentheses. The owned
                // amount is green when it covers the need and red otherwise.
                if (Inventory.Instance.GetAmountOfObject(uniqueReqsList[i]) >= criticalReqsDictionary[uniqueReqsList[i]])
                    requiredText = "<color=#FFFFFF>" + criticalReqsDictionary[uniqueReqsList[i]] + "x</color>   " + craftableObject.pEntityName + "  <color=#32BE1A>(" + Inventory.Instance.GetAmountOfObject(uniqueReqsList[i]) + ")</color>";
                else
                    requiredText = "<color=#FFFFFF>" + criticalReqsDictionary[uniqueReqsList[i]] + "x</color>   " + craftableObject.pEntityName + "  <color=#E65050>(" + Inventory.Instance.GetAmountOfObject(uniqueReqsList[i]) + ")</color>";
                
                requirementSlot.Find("Text").GetComponent<Text>().text = requiredText;
                requirementSlot.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Applies the game's crafting cost multiplier to a per-item requirement count. Without a
        /// GameManager, the count is returned unchanged.
        /// </summary>
        protected int GetDifficultyScaledCraftingCost(int originalAmount)
        {
            if (GameManager.InstanceExists == false)
            {
                return originalAmount;
            }

            // At exactly 0.5, odd counts from 1 to 15 round up instead of truncating, so 1 stays 1
            // and 7 becomes 4; without this table 1 would become 0. Because 0.5 is exactly
            // representable as a float, the equality test is reliable.
            if (GameManager.Instance.itemCraftCost_Multiplier == 0.5f)
            {
                if (originalAmount == 1) return 1;
                else if (originalAmount == 3) return 2;
                else if (originalAmount == 5) return 3;
                else if (originalAmount == 7) return 4;
                else if (originalAmount == 9) return 5;
                else if (originalAmount == 11) return 6;
                else if (originalAmount == 13) return 7;
                else if (originalAmount == 15) return 8;
            }

            // Every other case truncates toward zero: 4 × 0.5 = 2, 17 × 0.5 = 8.5 gives 8, and 3 ×
            // 1.5 = 4.5 gives 4.
            return (int)(originalAmount * GameManager.Instance.itemCraftCost_Multiplier);
        }

        /// <summary>
        /// Raycasts the inventory canvas at the mouse position and keeps only registered hoverable
        /// rects, in the order the raycaster returns them.
        /// </summary>
        protected void RefreshHoverStack()
        {
            pointerEventData = new PointerEventData(eventSystem);
            pointerEventData.position = Input.mousePosition; //Set raycast position to mouse

            List<RaycastResult> raycastResults = new List<RaycastResult>();
            raycaster.Raycast(pointerEventData, raycastResults);

            List<RectTransform> newHoverStack = new List<RectTransform>();

            for (int i = 0; i < raycastResults.Count; i++) //Get the RaycastResults and go through each one
            {
                // Only a hit on an element's own GameObject counts. A hit on a child graphic of a
                // box matches only if that child is itself registered.
                if (hoverableElements.Contains(raycastResults[i].gameObject.GetComponent<RectTransform>()))
                {
                    newHoverStack.Add(raycastResults[i].gameObject.GetComponent<RectTransform>());
                }
            }

            // The list is replaced rather than edited, so the properties that read hoverStack see
            // one consistent frame's result.
            hoverStack = newHoverStack;
        }

        /// <summary>
        /// Crafts one unit of the highlighted item. The steps are: guards, requirement totals
        /// scaled as in RefreshDetailQuantities, an inventory check, a room check, removal of
        /// inputs and adding the item. Sound, refresh, flash and the onItemCrafted event follow.
        /// Any failed check returns before the inventory is changed.
        /// </summary>
        protected void CraftObject(bool moveToHotbar)
        {
            // Both a box and a path are needed: the flash is drawn on the box, and the craft
            // itself uses the path.
            if (highlightedBox == null)
                return;

            if (highlightedObjectAssetPath == String.Empty) // No object highlighted
                return;

            // Research-locked items and items not craftable in the inventory are refused here even
            // when their inputs are present.
            if (!IsItemCraftingAvailable(highlightedObjectAssetPath)) // Meeting restrictions
                return;

            GameObject objectPrefab = Resources.Load(highlightedObjectAssetPath) as GameObject;
            CraftableObject craftableObjectComponent = objectPrefab.GetComponent<CraftableObject>();

            if (craftableObjectComponent == null)
            {
                Debug.LogWarning("CraftingMenu: Failed to load object. Object info won't be loaded.");
                return;
            }

            // Update amount
            if (Inventory.Instance.GetAmountOfObject(highlightedObjectAssetPath) == 0)
                details_Amount.gameObject.SetActive(false);
            else
            {
                details_Amount.text = Inventory.Instance.GetAmountOfObject(highlightedObjectAssetPath) + "x";
                details_Amount.gameObject.SetActive(true);
            }

            // Create a dictionary of how many of each requirement there are
            Dictionary<string, int> criticalReqsDictionary = new Dictionary<string, int>(); // Format: (key: required item name) -> (value: required amount)

            // Same counting, distinct list and scaling as RefreshDetailQuantities, recomputed here
            // so the amounts removed match what the panel displayed.
            for (int reqIndex = 0; reqIndex < craftableObjectComponent.pRequirements.Length; reqIndex++)
            {
                if (criticalReqsDictionary.ContainsKey(craftableObjectComponent.pRequirements[reqIndex]))
                    criticalReqsDictionary[craftableObjectComponent.pRequirements[reqIndex]] += 1;
                else
                    criticalReqsDictionary.Add(craftableObjectComponent.pRequirements[reqIndex], 1);
            }

            // Convert to a list of each unique requirement (both lists should have the same objects in the same order)
            List<string> uniqueReqsList = new List<string>();

            for (int reqIndex = 0; reqIndex < craftableObjectComponent.pRequirements.Length; reqIndex++)
            {
                if (!uniqueReqsList.Contains(craftableObjectComponent.pRequirements[reqIndex]))
                    uniqueReqsList.Add(craftableObjectComponent.pRequirements[reqIndex]);
            }

            for (int i = 0; i < uniqueReqsList.Count; i++)
                criticalReqsDictionary[uniqueReqsList[i]] = GetDifficultyScaledCraftingCost(criticalReqsDictionary[uniqueReqsList[i]]);

            // Check if we have the required objects
            bool hasCriticalReqs = true;

            for (int i = 0; i < craftableObjectComponent.pRequirements.Length; i++)
            {
                if (Inventory.Instance.GetAmountOfObject(craftableObjectComponent.pRequirements[i]) < criticalReqsDictionary[craftableObjectComponent.pRequirements[i]])
                {
                    hasCriticalReqs = false;
                    break;
                }
            }

            // Missing inputs return silently; the red cross on the box and on the panel already
            // shows why.
            if (!hasCriticalReqs)
                return;

            // A full inventory refuses the craft and blinks its message, so nothing is taken.
            if (!Inventory.Instance.CanItemBeAddedToInventory(highlightedObjectAssetPath, craftableObjectComponent.pCanStackInInventory))
            {
                invFullText.enabled = true;
                AudioManager.Instance.PlayUISound(invFullAudioClip, 1f, 0.05f);
                // Restarting the blink on each refused craft keeps a single coroutine toggling the
                // text.
                if (textFadeCoroutine != null)
                    StopCoroutine(textFadeCoroutine);
                textFadeCoroutine = StartCoroutine(FadeInvFullText());
                return;
            }

            // Remove required objects
            for (int i = 0; i < uniqueReqsList.Count; i++)
            {
                // Each distinct input is removed once at its scaled total, so entries A, A, B at
                // multiplier 1 remove 2 of A and 1 of B.
                Inventory.Instance.RemoveAmountOfObject(uniqueReqsList[i], criticalReqsDictionary[uniqueReqsList[i]]);
            }

            // Add object to inventory
            Inventory.Instance.AddItemToInventory(highlightedObjectAssetPath, 1, false, moveToHotbar, craftableObjectComponent.pStartDurability, false);

            // Play object crafted sound
            AudioManager.Instance.PlayUISound(objectCraftedAudioClip, 1f, 0.05f);

            // Refresh the quantities and indicator
            RefreshQuantities();

            // Show feedback
            if (craftIndicatorFlashCoroutine != null)
            {
                StopCoroutine(craftIndicatorFlashCoroutine);
                craftIndicatorFlashCoroutine = null;
            }

            // Any running flash is stopped before a new one starts, because both would drive the
            // shared craftIndicator image. After this, onItemCrafted fires with the crafted path
            // once all refreshing is done.
            craftIndicatorFlashCoroutine = StartCoroutine(FlashCraftIndicator(highlightedBox));

            // Call event
            if (onItemCrafted != null)
                onItemCrafted(highlightedObjectAssetPath);
        }

        /// <summary>
        /// Briefly overlays the crafted box with the shared indicator image, raising its alpha to
        /// 0.15 and then fading it to 0.
        /// </summary>
        protected IEnumerator FlashCraftIndicator(RectTransform box)
        {
            // Position to box
            craftIndicator.transform.SetParent(box.parent);
            // The indicator was just moved under the box's parent, so box.anchoredPosition means
            // the same thing for it. It is sized 11 units smaller than a slot.
            craftIndicator.rectTransform.anchoredPosition = box.anchoredPosition;
            craftIndicator.rectTransform.sizeDelta = new Vector2(Inventory.Instance.slotWidth - 11, Inventory.Instance.slotWidth - 11);
            craftIndicator.gameObject.SetActive(true);

            // Starting from the image's current alpha lets a flash that interrupted another
            // continue from that brightness instead of jumping.
            float startAlpha = craftIndicator.color.a;
            float endAlpha = 0.15f;
            float fadeInTime = 0.03f;

            // The rise takes about 0.03 seconds and the fade about 0.08 seconds, each stepped per
            // frame. The last frame of each stops short of its target alpha, and the object is
            // deactivated at the end anyway.
            for (float t = 0; t < fadeInTime; t += Time.deltaTime)
            {
                craftIndicator.color = Color.Lerp(new Color(1, 1, 1, startAlpha), new Color(1, 1, 1, endAlpha), t / fadeInTime);
                yield return new WaitForEndOfFrame();
            }

            startAlpha = endAlpha;
            endAlpha = 0;
            float fadeOutTime = 0.08f;
            for (float t = 0; t < fadeOutTime; t += Time.deltaTime)
            {
                craftIndicator.color = Color.Lerp(new Color(1, 1, 1, startAlpha), new Color(1, 1, 1, endAlpha), t / fadeOutTime);
                yield return new WaitForEndOfFrame();
            }

            // Flash complete
            craftIndicator.gameObject.SetActive(false);
            // Clearing the handle marks that no flash is running, so CraftObject has nothing to
            // stop next time.
            craftIndicatorFlashCoroutine = null;
        }

        /// <summary>
        /// Sets each box in the current tab to locked, blocked or accessible, then redraws the
        /// detail panel; it also runs whenever ResearchManager reports completed research. Only the
        /// current tab is updated, so other tabs get their states when OpenTab switches to them.
        /// </summary>
        public void RefreshCurrentTabRestrictions()
        {
            List<RectTransform> currentBoxes = GetCategoryBoxes(GetCategoryFromTab(currentTab));

            for (int i = 0; i < currentBoxes.Count; i++)
            {
                string itemAssetPath = boxRectToAssetPath[currentBoxes[i]];

                // Get the blocked status of this item
                if (ResearchManager.Instance.IsItemResearchProtected(itemAssetPath))
                {
                    // Blocked
                    currentBoxes[i].Find("Content/Blocker").gameObject.SetActive(true);
                    // Locked boxes get the greyscale material and a grey tint, and lose the
                    // CanCraft tick and colour strip.
                    currentBoxes[i].Find("Content/Icon").GetComponent<Image>().material = greyScaleImageMat;
                    currentBoxes[i].Find("Content/Icon").GetComponent<Image>().color = new Color32(200, 200, 200, 255);
                    currentBoxes[i].Find("Content/CanCraft").gameObject.SetActive(false);
                    currentBoxes[i].Find("Content/ColorIndicator").gameObject.SetActive(false);
                }
                else if (!ObjectManager.Instance.CanItemBeCraftedInInventory(itemAssetPath))
                {
                    // Blocked boxes keep a normal icon but also hide the tick and colour strip
                    // behind the blocker.
                    currentBoxes[i].Find("Content/Blocker").gameObject.SetActive(true);
                    currentBoxes[i].Find("Content/Icon").GetComponent<Image>().material = null;
                    currentBoxes[i].Find("Content/Icon").GetComponent<Image>().color = new Color32(255, 255, 255, 255);
                    currentBoxes[i].Find("Content/CanCraft").gameObject.SetActive(false);
                    currentBoxes[i].Find("Content/ColorIndicator").gameObject.SetActive(false);
                }
                else
                {
                    // Accessible
                    currentBoxes[i].Find("Content/Blocker").gameObject.SetActive(false);
                    // Accessible boxes reset the material and tint that a locked state may have
                    // set, and show the tick and colour strip again.
                    currentBoxes[i].Find("Content/Icon").GetComponent<Image>().material = null;
                    currentBoxes[i].Find("Content/Icon").GetComponent<Image>().color = new Color32(255, 255, 255, 255);
                    currentBoxes[i].Find("Content/CanCraft").gameObject.SetActive(true);
                    currentBoxes[i].Find("Content/ColorIndicator").gameObject.SetActive(true);
                }
            }

            // Redraws the panel for the highlighted path, so a research change is reflected there
            // as well.
            ShowObjectDetails(highlightedObjectAssetPath);
        }

        /// <summary>
        /// True only when the item is not research-protected and ObjectManager allows crafting it
        /// in the inventory. CraftObject uses it as its first gameplay check.
        /// </summary>
        protected bool IsItemCraftingAvailable(string assetPath)
        {
            // Blocked?
            if (!ResearchManager.Instance.IsItemResearchProtected(assetPath) && ObjectManager.Instance.CanItemBeCraftedInInventory(assetPath))
                return true; // This item is available

            return false; // This item is not available
        }

        #endregion
    }
}
