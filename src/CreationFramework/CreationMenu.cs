/*
 * Runs the creation tool's menu and its in-world modes. Players pick placed objects, choose one of
 * their placement points and capture a thumbnail, and the selection is then written to a folder of
 * save files. Those folders can be listed, removed, spawned again as a ghost for placement, or
 * sent to the Steam Workshop. Update checks the mode flags in priority order, and SetOpen ends
 * whichever mode is active when the menu opens, then rebuilds the create tab. Local and downloaded
 * creations are read from disk into CreationData entries kept in one dictionary keyed by folder
 * path, so no folder is parsed twice.
 */
using Game.InventoryFramework;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Game.CreationFramework
{
    /// <summary>
    /// Menu singleton that derives from the project's Singleton base, whose Awake is chained below.
    /// All selection, placement point, thumbnail and upload state for the creation tool lives on
    /// this one component, and the public methods are the entry points for button events, the
    /// tool's unequip path and Workshop callbacks.
    /// </summary>
    public class CreationMenu : Utilities.Singleton<CreationMenu>
    {
        /// <summary>
        /// Gates only the second half of Update: toggling the menu with the interact key, closing
        /// it with Escape, the description character counter and placement point hover tinting.
        /// Screen hints and the mode-specific mouse handling earlier in Update run whether or not
        /// this is set.
        /// </summary>
        public bool takeInputs;

        #region Variables
        // General
        [Header("Settings")]
        [SerializeField] protected float objectDetectionRange = 8;
        /// <summary>
        /// Ghost copies that LoadCreation spawns for the creation being placed. The list is cleared
        /// together with ghostContainer and targetObject whenever placement is cancelled with
        /// right-click or the tool is unequipped, so a later load does not keep stale references.
        /// </summary>
        protected List<EntityFramework.PlaceableObject> ghostObjects = new List<EntityFramework.PlaceableObject>();
        /// <summary>
        /// Parents of the three tab buttons, added in Start in the order Local, Steam, Create.
        /// ShiftButtons lays them out left to right in this order, so index 0 is always the
        /// leftmost container and every later one is placed from the one before it.
        /// </summary>
        protected List<RectTransform> buttonContainers = new List<RectTransform>();

        [Header("References")]
        [SerializeField] protected Canvas canvas;
        [SerializeField] protected GameObject content;
        [SerializeField] protected Button button_Local;
        [SerializeField] protected Button button_Steam;
        [SerializeField] protected Button button_Create;
        [SerializeField] protected GameObject buttonContainer;
        [SerializeField] protected RectTransform tab_Local;
        [SerializeField] protected RectTransform tab_Steam;
        [SerializeField] protected RectTransform tab_Create;
        [SerializeField] protected LayerMask objectDetectionMask;
        [SerializeField] protected LayerMask buildPointDetectionMask;
        [SerializeField] protected Material pointerMat;
        [SerializeField] protected Material pointerMat_Selected;
        [SerializeField] protected Material pointerMat_Hovered;
        [SerializeField] protected LayerMask buildLayerMask;

        [Header("Prefabs")]
        [SerializeField] protected GameObject pointerPrefab;
        [SerializeField] protected GameObject objectEntryPrefab;
        public GameObject creationEntryPrefab;
        public GameObject constituentObjectEntryPrefab;

        [Header("Audio")]
        [SerializeField] protected AudioClip creationCreateClip;
        [SerializeField] protected AudioClip creationRemoveClip;
        [SerializeField] protected AudioClip selectClip;
        [SerializeField] protected AudioClip deselectClip;
        [SerializeField] protected AudioClip cameraSound;

        #region Local variables
        [Header("Local tab")]
        [SerializeField] protected RectTransform creationEntryContainer;
        [SerializeField] protected ScrollRect localScrollRect;
        [SerializeField] protected Text noCreationText;

        public RectTransform localContainer_Top;
        public RectTransform localContainer_Bottom;

        public List<CreationData> localCreationDatas = new List<CreationData>();
        #endregion

        #region Steam variables
        [Header("Steam tab")]
        [SerializeField] protected RectTransform steamCreationEntryContainer;
        [SerializeField] protected ScrollRect steamScrollRect;
        [SerializeField] protected Text noSubbedCreationText;
        [SerializeField] protected Button browseWorkshopButton;

        public RectTransform steamContainer_Top;
        public RectTransform steamContainer_Bottom;

        public List<CreationData> steamCreationDatas = new List<CreationData>();

        /// <summary>
        /// Maps a creation folder's full path to its loaded data, for both local and Steam
        /// creations. The load methods skip any path already in this map, so an entry has to be
        /// removed here, as RemoveCreation does, before its folder can be parsed again.
        /// LoadCreation also reads from this map to pass the creation's data on to the building
        /// system.
        /// </summary>
        protected Dictionary<string, CreationData> creationPathToData = new Dictionary<string, CreationData>();
        #endregion

        #region Create variables
        [Header("Create tab")]
        [SerializeField] protected UI.CustomInputField creationNameField;
        [SerializeField] protected RectTransform objectEntryContainer;
        [SerializeField] protected Text buildPointText;
        [SerializeField] protected Text buildPointPlaceholderText;
        [SerializeField] protected Text objectsCount;
        [SerializeField] protected Text weldsCount;
        [SerializeField] protected Text linksCount;
        [SerializeField] protected Text powerLinesCount;
        [SerializeField] protected UnityEngine.UI.Toggle includeWelds;
        [SerializeField] protected UnityEngine.UI.Toggle includeLinks;
        [SerializeField] protected ScrollRect objectEntriesScrollView;
        [SerializeField] protected UnityEngine.UI.Image thumbnailImg;
        [SerializeField] protected Text thumbnailCaptureText;
        [SerializeField] protected Text objReq;
        [SerializeField] protected Text buildPointReq;
        [SerializeField] protected Text thumbnailReq;
        [SerializeField] protected UnityEngine.UI.Button createButton;
        [SerializeField] protected UnityEngine.UI.Text createButtonText;
        /// <summary>
        /// Objects chosen for the creation being built. UpdateObjectSelection caps the list at
        /// creationObjectLimit. Every object it adds gets SelectedObjectDestroyed subscribed to its
        /// onDestroyed event, so an object destroyed in the world drops out of the selection and
        /// its UI entry.
        /// </summary>
        protected List<EntityFramework.PlaceableObject> selectedObjects = new List<EntityFramework.PlaceableObject>();
        protected List<RectTransform> objectEntries = new List<RectTransform>();
        /// <summary>
        /// entryToObj and objToEntry mirror each other and objectEntries. CreateObjectEntry adds to
        /// all three, and RemoveInvalidObjectsUI removes from all three together, so a lookup in
        /// either direction always finds a partner.
        /// </summary>
        protected Dictionary<RectTransform, EntityFramework.PlaceableObject> entryToObj = new Dictionary<RectTransform, EntityFramework.PlaceableObject>();
        protected Dictionary<EntityFramework.PlaceableObject, RectTransform> objToEntry = new Dictionary<EntityFramework.PlaceableObject, RectTransform>();
        /// <summary>
        /// All three collections hold the same indicators. buildPointIndicators is the flat list
        /// LateUpdate walks. objectBuildPointIndicators groups the indicators by owning object so
        /// they can be removed per object. indicatorToBuildPoint turns a hovered or clicked
        /// indicator back into its placement point.
        /// </summary>
        protected List<Transform> buildPointIndicators = new List<Transform>();
        protected Dictionary<EntityFramework.PlaceableObject, List<Transform>> objectBuildPointIndicators = new Dictionary<EntityFramework.PlaceableObject, List<Transform>>();
        protected Dictionary<Transform, Building.BuildPoint> indicatorToBuildPoint = new Dictionary<Transform, Building.BuildPoint>();
        /// <summary>
        /// Objects that currently carry outline components added by AddOutlinesToObject.
        /// RemoveOutlinesFromObject is the only method that removes entries, and it also destroys
        /// the components.
        /// </summary>
        protected List<EntityFramework.PlaceableObject> outlinedObjs = new List<EntityFramework.PlaceableObject>();
        /// <summary>
        /// Static cap on the size of selectedObjects, shared by every instance. Both the
        /// single-click path and the Shift group path in UpdateObjectSelection stop adding once the
        /// count reaches it.
        /// </summary>
        protected static int creationObjectLimit = 100;
        protected Transform ghostContainer;
        /// <summary>
        /// Reset to 0 at the start of LoadCreation. It ends as the largest pHoldDistance among the
        /// objects that load successfully.
        /// </summary>
        protected float holdDistance;
        /// <summary>
        /// Ghost object whose saved GUID matches the placement point owner recorded in the creation
        /// file. Its placement point sets the position and rotation of ghostContainer.
        /// </summary>
        protected EntityFramework.PlaceableObject targetObject;
        #endregion

        [Header("Upload display")]
        #region Upload display variables
        [SerializeField] protected GameObject uploadDisplay;
        [SerializeField] protected UnityEngine.UI.Image uploadDisplay_ThumbnailImg;
        [SerializeField] protected UI.CustomInputField uploadDisplay_NameInput;
        [SerializeField] protected UI.CustomInputField uploadDisplay_DescInput;
        [SerializeField] protected Text uploadDisplay_DescReq;
        [SerializeField] protected Text uploadDisplay_DescCharCount;
        [SerializeField] protected UnityEngine.UI.Button uploadButton;
        [SerializeField] protected UnityEngine.UI.Text uploadButtonText;
        [SerializeField] protected UnityEngine.UI.Image messageOverlayBackground;
        [SerializeField] protected Text messageOverlayText;
        /// <summary>
        /// The creation currently shown in the upload display. UploadButtonClicked and the three
        /// result handlers read and rewrite its creationinfo file.
        /// </summary>
        protected CreationData creationToUpload;
        /// <summary>
        /// True from the upload request until the first success, failure or terms-of-service
        /// callback. All three handlers return at once while it is false, so Workshop events from
        /// uploads not started here are ignored.
        /// </summary>
        protected bool uploadingToSteam;
        #endregion

        // General variables
        protected RectTransform currentTab;
        protected EntityFramework.PlaceableObject hoveredObject;
        /// <summary>
        /// thumbnailSprite drives the requirement check and the preview. thumbnailBytes keeps the
        /// PNG data that CreateButtonClicked writes to disk. CaptureThumbnail sets both, and
        /// CreateButtonClicked clears both after saving.
        /// </summary>
        protected Sprite thumbnailSprite;
        protected byte[] thumbnailBytes;
        public bool isOpen
        {
            get;
            protected set;
        }
        #endregion

        #region Accessors
        public RectTransform pCreationEntryContainer { get { return creationEntryContainer; } }
        public RectTransform pSteamCreationEntryContainer { get { return steamCreationEntryContainer; } }
        public bool selectingObjects
        {
            get;
            protected set;
        }

        public bool selectingBuildPoint
        {
            get;
            protected set;
        }
        /// <summary>
        /// Indicators currently tinted with the selected or hovered pointer material. Keeping them
        /// lets the previous one be reset to pointerMat when another indicator takes its place.
        /// </summary>
        protected Transform selectedBuildPointIndicator;
        protected Transform hoveredBuildPointIndicator;
        /// <summary>
        /// The chosen placement point, which is required before a creation can be made. It is
        /// nulled when its owner leaves the selection (EnsureBuildPointValidity) or when the
        /// owner's build mode stops matching buildPointRestriction.
        /// </summary>
        protected Building.BuildPoint selectedBuildPoint;
        /// <summary>
        /// Set by UpdateBuildPointRestriction from the build modes of the selected objects.
        /// SetBuildPointClicked only creates indicators on objects whose build mode matches it.
        /// </summary>
        protected Building.BuildMode buildPointRestriction;

        public bool capturingThumbnail
        {
            get;
            protected set;
        }
        #endregion

        // Start is called before the first frame update
        protected virtual void Start()
        {
            // All mode flags start off. The button containers must be collected before
            // ResizeButtons starts its coroutine, because the layout walks these containers and
            // divides the leftover width among all of them except the selected one.
            selectingObjects = false;
            selectingBuildPoint = false;
            capturingThumbnail = false;

            buttonContainers.Add(button_Local.transform.parent.gameObject.GetComponent<RectTransform>());
            buttonContainers.Add(button_Steam.transform.parent.gameObject.GetComponent<RectTransform>());
            buttonContainers.Add(button_Create.transform.parent.gameObject.GetComponent<RectTransform>());

            currentTab = tab_Local;
            ResizeButtons();

            creationNameField.BindToIsUsingInputField();
            // Each list is loaded, its entries' UI refreshed, and then visibility updated once, so
            // entries appear correctly before the first scroll event arrives.
            LoadLocalCreations();
            UpdateLocalCreationsUI();
            LocalTabScrolled();

            LoadSteamCreations();
            UpdateSteamCreationsUI();
            SteamTabScrolled();

            localScrollRect.verticalNormalizedPosition = 1;

            // The scroll position is ignored. Every scroll event rechecks visibility for every
            // entry in that tab, and each CreationData decides for itself whether it is shown.
            localScrollRect.onValueChanged.AddListener((Vector2 a) =>
            {
                LocalTabScrolled();
            });
            steamScrollRect.onValueChanged.AddListener((Vector2 a) =>
            {
                SteamTabScrolled();
            });

            uploadDisplay_NameInput.BindToIsUsingInputField();
            uploadDisplay_DescInput.BindToIsUsingInputField();
            uploadDisplay_DescInput.onSelect.AddListener(() =>
            {
                UploadDescSelected();
            });
            // Workshop results arrive as events from the workshop manager. Failure during item
            // creation and failure during submission share one handler, and each handler checks
            // uploadingToSteam first.
            SteamWorkshopManager.Instance.itemCreated_Fail += UploadFail;
            SteamWorkshopManager.Instance.itemSubmitted_Fail += UploadFail;
            SteamWorkshopManager.Instance.itemSubmitted_Success += UploadSuccess;
            SteamWorkshopManager.Instance.userHasToAcceptToS += MustAcceptToS;
        }

        // Awake is called when the script instance is being loaded
        protected override void Awake()
        {
            // The singleton base setup runs before the menu is marked closed. The canvas itself is
            // only toggled later, by SetOpen.
            base.Awake();
            isOpen = false;
        }

        // Update is called once per frame
        protected virtual void Update()
        {
            // Nothing runs unless the creation tool asset is the equipped item and programming
            // mode is off. The chain below picks one hint set in priority order: selecting
            // objects, selecting a placement point, capturing a thumbnail, placing a creation,
            // menu closed, and menu open, which clears the texts.
            if (Inventory.Instance.equippedItem == null || Inventory.Instance.equippedItem.objectAssetPath != "Tools/CreationTool/CreationTool" || Programming.ProgrammingManager.Instance.programmingMode)
                return;

            if (selectingObjects)
            {
                // Outlines are added only when the hovered object changes. UpdateObjectOutlines
                // then recolors or strips outlines every frame, so an object that stops being
                // hovered loses its outline unless it is selected.
                EntityFramework.PlaceableObject lastHoveredObject = hoveredObject;
                hoveredObject = GetHoveredObject();
                if (hoveredObject != lastHoveredObject)
                {
                    if (hoveredObject != null)
                    {
                        AddOutlinesToObject(hoveredObject);
                        SetOutlinesColor(hoveredObject, 1);
                    }
                }

                // Clicks are ignored while the inventory is open, so interacting with inventory UI
                // does not change the selection.
                if (Input.GetMouseButtonDown(0) && !Inventory.Instance.isOpen)
                {
                    UpdateObjectSelection();
                }

                UpdateObjectOutlines();

                string t1 = string.Empty;
                // t1 is the main hint, t2 names the key that leaves the mode and t3 describes the
                // Shift modifier. All three are sent to the tool's wrist display through
                // SetScreenText.
                string t2 = "<b>'" + Settings.SettingsManager.Instance.pKey_Interact + "'</b> to finish";
                string t3 = string.Empty;

                if (hoveredObject == null)
                {
                    t1 = "Hover an object to select/deselect";
                }
                else
                {
                    if (selectedObjects.Contains(hoveredObject))
                    {
                        t1 = "<b>Left-click</b> to <color=#D25050>deselect object</color>";
                        t3 = "<b>+Shift</b> to also deselect welded objects";
                    }
                    else
                    {
                        t1 = "<b>Left-click</b> to <color=#70D65E>select object</color>";
                        t3 = "<b>+Shift</b> to also select welded objects";
                    }
                }
                SetScreenText(t1, t2, t3);
            }
            else if (selectingBuildPoint)
            {
                // The mouse-down check gives one selection attempt per press.
                // UpdateBuildPointSelection does nothing unless a new indicator is under the
                // crosshair.
                if (Input.GetMouseButtonDown(0) && !Inventory.Instance.isOpen)
                {
                    UpdateBuildPointSelection();
                }

                string t1 = string.Empty;
                string t2 = "<b>'" + Settings.SettingsManager.Instance.pKey_Interact + "'</b> to cancel";
                string t3 = string.Empty;

                if (hoveredBuildPointIndicator == null)
                {
                    t1 = "Hover a placement point to select";
                }
                else
                {
                    t1 = "<b>Left-click</b> to <color=#70D65E>select placement point</color>";
                }
                SetScreenText(t1, t2, t3);
            }
            else if (capturingThumbnail)
            {
                if (Input.GetMouseButtonDown(0) && !Inventory.Instance.isOpen)
                {
                    CaptureThumbnail();
                }
                SetScreenText("<b>Left-click</b> to capture", "<b>'" + Settings.SettingsManager.Instance.pKey_Interact + "'</b> to cancel", string.Empty);
            }
            else if (Building.BuildingSystem.Instance.isBuildingCreation)
            {
                // Right-click cancels placement. StopBuilding is called, and this menu's
                // references to the ghost list, container and target are cleared, since
                // LoadCreation appends to ghostObjects rather than replacing it.
                if (Input.GetMouseButtonDown(1) && !Inventory.Instance.isOpen)
                {
                    Building.BuildingSystem.Instance.StopBuilding();
                    ghostObjects.Clear();
                    ghostContainer = null;
                    targetObject = null;
                }

                // The hint only reports BuildingSystem's material check. Nothing in this method
                // blocks placement on it.
                if (Building.BuildingSystem.Instance.AreCreationReqsMet())
                {
                    SetScreenText("<b>Left-click</b> to <color=#70D65E>place creation</color>", "<b>Right-click</b> to cancel", string.Empty);
                }
                else
                {
                    SetScreenText("<color=#D25050>Insufficient materials</color>", "<b>Right-click</b> to cancel", string.Empty);
                }
            }
            else if (!isOpen)
            {
                // Shown while the tool is equipped, the menu is closed and no mode is active. The
                // key name comes from the settings, so the hint follows rebinding.
                SetScreenText("<b>'" + Settings.SettingsManager.Instance.pKey_Interact + "'</b> to open" + " creation menu", string.Empty, string.Empty);
            }
            else
            {
                SetScreenText(string.Empty, string.Empty, string.Empty);
            }

            if (!takeInputs)
                return;

            #region UI input
            if (uploadDisplay.activeSelf)
            {
                // Live counter under the description field. With 42 characters typed and a limit
                // of 500 it reads "42/500".
                uploadDisplay_DescCharCount.text = uploadDisplay_DescInput.text.Length + "/" + uploadDisplay_DescInput.characterLimit;
            }
            #endregion

            // The interact key toggles the menu only when the inventory is closed, no input field
            // has focus and no creation is being placed. That keeps the key from closing the menu
            // while the player types into a name or description field.
            if (Input.GetKeyDown(Settings.SettingsManager.Instance.pKey_Interact) && !Inventory.Instance.isOpen && !Player.PlayerControl.Instance.pIsTypingInputField && !Building.BuildingSystem.Instance.isBuildingCreation)
            {
                SetOpen(!isOpen);
            }

            // Escape closes an open menu and raises the pause menu's anyMenuJustClosed flag in the
            // same frame.
            if (Input.GetKeyDown(KeyCode.Escape) && isOpen)
            {
                SetOpen(false);
                UI.PauseMenu.Instance.anyMenuJustClosed = true;
            }

            // Hover tinting for placement point indicators. A newly hovered indicator gets the
            // hovered material unless it is the selected one. The previously hovered indicator
            // goes back to pointerMat, and the selected indicator keeps its selected material even
            // after the crosshair leaves it.
            Transform hoveredBP = GetHoveredBuildPoint();
            if (hoveredBP != null)
            {
                if (hoveredBuildPointIndicator != hoveredBP)
                {
                    if (hoveredBuildPointIndicator != null)
                    {
                        hoveredBuildPointIndicator.Find("pointer").GetComponent<MeshRenderer>().material = pointerMat;
                    }
                    hoveredBuildPointIndicator = hoveredBP;
                    if (selectedBuildPointIndicator != hoveredBuildPointIndicator)
                        hoveredBuildPointIndicator.Find("pointer").GetComponent<MeshRenderer>().material = pointerMat_Hovered;
                }
            }
            else
            {
                if (hoveredBuildPointIndicator != null)
                {
                    if (hoveredBuildPointIndicator != selectedBuildPointIndicator)
                        hoveredBuildPointIndicator.Find("pointer").GetComponent<MeshRenderer>().material = pointerMat;
                    hoveredBuildPointIndicator = null;
                }
            }
        }

        // Happens after update
        protected virtual void LateUpdate()
        {
            // Runs after every Update, so indicators follow placement points whose objects moved
            // during the frame.
            RefreshBuildPointIndicators();
        }

        /// <summary>
        /// Turns off every in-world mode, drops ghost references and strips outlines and
        /// indicators. selectedObjects, the chosen placement point and the thumbnail are kept, so
        /// the creation in progress survives unequipping and re-equipping the tool.
        /// </summary>
        public void CreationToolUnequipped()
        {
            selectingBuildPoint = false;
            selectingObjects = false;
            capturingThumbnail = false;

            ghostObjects.Clear();
            ghostContainer = null;
            targetObject = null;

            RemoveAllOutlines();
            for (int i = 0; i < selectedObjects.Count; i++)
            {
                RemoveObjectBuildPointIndicators(selectedObjects[i]);
            }
        }

        /// <summary>
        /// Opening frees the cursor, disables camera look and the crosshair, and cancels any active
        /// mode by removing outlines or indicators or stopping placement. It then rebuilds the
        /// create tab from selectedObjects. Closing only restores the cursor lock, camera and
        /// crosshair. The mode buttons set their flag before calling SetOpen(false), so the mode is
        /// already active when Update runs with the menu hidden.
        /// </summary>
        public void SetOpen(bool open)
        {
            isOpen = open;
            if (open)
            {
                Player.PlayerCamera.Instance.canLook = false;
                UI.HUDSystem.Instance.pCrosshairIsActive = false;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;

                if (selectingObjects)
                {
                    selectingObjects = false;
                    RemoveAllOutlines();
                }

                if (selectingBuildPoint)
                {
                    selectingBuildPoint = false;
                    for (int j = 0; j < selectedObjects.Count; j++)
                    {
                        RemoveObjectBuildPointIndicators(selectedObjects[j]);
                    }
                }

                if (capturingThumbnail)
                {
                    capturingThumbnail = false;
                }

                if (Building.BuildingSystem.Instance.isBuildingCreation)
                {
                    Building.BuildingSystem.Instance.StopBuilding();
                }

                // Order matters. Entries for newly selected objects are created first,
                // RemoveInvalidObjectsUI then drops stale ones and closes the gaps, and
                // UpdateCreateReqs runs last on the final state.
                CreateSelectedObjectsUI();
                UpdateBuildPointDisplay();
                UpdateCreationInfo();
                RemoveInvalidObjectsUI();
                UpdateCreateReqs();

                objectEntriesScrollView.verticalNormalizedPosition = 1;

                LocalTabScrolled();
                // Each local creation rechecks its constituent object fulfillment every time the
                // menu opens, not only when the list is loaded.
                for (int i = 0; i < localCreationDatas.Count; i++)
                {
                    localCreationDatas[i].UpdateConstituentObjectsFulfillment();
                }
            }
            else
            {
                Player.PlayerCamera.Instance.canLook = true;
                UI.HUDSystem.Instance.pCrosshairIsActive = true;
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }

            // The canvas scale is read from settings on every open and close, so a changed setting
            // takes effect the next time the menu toggles.
            canvas.scaleFactor = Utilities.Singleton<Settings.SettingsManager>.Instance.canvasScale;
            canvas.enabled = open;
        }

        #region Object outline handling
        /// <summary>
        /// While selecting, outlines that belong to neither the hovered object nor a selected
        /// object are removed. The index steps back after each removal because
        /// RemoveOutlinesFromObject shrinks outlinedObjs. Selected objects always end with color 2
        /// and the hovered unselected object with color 1. Outside selection mode every outline is
        /// removed.
        /// </summary>
        protected virtual void UpdateObjectOutlines()
        {
            if (selectingObjects)
            {
                for (int i = 0; i < outlinedObjs.Count; i++)
                {
                    if (outlinedObjs[i] == hoveredObject)
                    {
                        if (!selectedObjects.Contains(hoveredObject))
                            SetOutlinesColor(outlinedObjs[i], 1);
                    }
                    else
                    {
                        if (!selectedObjects.Contains(outlinedObjs[i]))
                        {
                            RemoveOutlinesFromObject(outlinedObjs[i]);
                            i--;
                        }
                    }
                }
                for (int i = 0; i < selectedObjects.Count; i++)
                {
                    if (!outlinedObjs.Contains(selectedObjects[i]))
                        AddOutlinesToObject(selectedObjects[i]);
                    SetOutlinesColor(selectedObjects[i], 2);
                }
            }
            else
            {
                if (outlinedObjs.Count > 0)
                    RemoveAllOutlines();
            }
        }
        /// <summary>
        /// When an object has outline overrides, one Outlinable is added for each override
        /// renderer. Otherwise a single Outlinable on the root covers all child renderers, and it
        /// is skipped if the root already has one. The object is added to outlinedObjs in both
        /// cases, even when no component was added.
        /// </summary>
        protected virtual void AddOutlinesToObject(EntityFramework.PlaceableObject obj)
        {
            if (obj.totalOutlineOverrides.Count > 0)
            {
                for (int i = 0; i < obj.totalOutlineOverrides.Count; i++)
                {
                    EPOOutline.Outlinable newOutlinable = obj.totalOutlineOverrides[i].gameObject.AddComponent<EPOOutline.Outlinable>();
                    newOutlinable.TryAddTarget(new EPOOutline.OutlineTarget(obj.totalOutlineOverrides[i]));
                    // The outline is opaque 0,144,255 and the fill uses the same hue at alpha 50.
                    // This matches the selection color SetOutlinesColor uses for any value other
                    // than 1.
                    newOutlinable.OutlineParameters.Color = new Color32(0, 144, 255, 255);
                    newOutlinable.OutlineParameters.FillPass.Shader = Resources.Load<Shader>("Easy performant outline/Shaders/Fills/ColorFill");
                    newOutlinable.OutlineParameters.FillPass.SetColor("_PublicColor", new Color32(0, 144, 255, 50));
                }
            }
            else
            {
                if (obj.GetComponent<EPOOutline.Outlinable>() == null)
                {
                    EPOOutline.Outlinable newOutlinable = obj.gameObject.AddComponent<EPOOutline.Outlinable>();
                    newOutlinable.AddAllChildRenderersToRenderingList();
                    newOutlinable.OutlineParameters.Color = new Color32(0, 144, 255, 255);
                    newOutlinable.OutlineParameters.FillPass.Shader = Resources.Load<Shader>("Easy performant outline/Shaders/Fills/ColorFill");
                    newOutlinable.OutlineParameters.FillPass.SetColor("_PublicColor", new Color32(0, 144, 255, 50));
                }
            }
            outlinedObjs.Add(obj);
        }
        /// <summary>
        /// GetComponentsInChildren includes the object itself, so both root and override outlines
        /// are destroyed. List.Remove takes out only the first occurrence in outlinedObjs.
        /// </summary>
        protected virtual void RemoveOutlinesFromObject(EntityFramework.PlaceableObject obj)
        {
            EPOOutline.Outlinable[] oldOutlines = obj.gameObject.GetComponentsInChildren<EPOOutline.Outlinable>();
            for (int i = 0; i < oldOutlines.Length; i++)
            {
                Destroy(oldOutlines[i]);
            }
            outlinedObjs.Remove(obj);
        }
        /// <summary>
        /// A color of 1 gives the pale hover tint, and any other value gives the selection blue.
        /// The fill reuses the outline RGB at alpha 50, so the hover fill is 190,220,255,50.
        /// </summary>
        protected virtual void SetOutlinesColor(EntityFramework.PlaceableObject obj, int color)
        {
            Color32 newColor = Color.white;
            if (color == 1)
                newColor = new Color32(190, 220, 255, 255);
            else
                newColor = new Color32(0, 144, 255, 255);

            EPOOutline.Outlinable[] outlines = obj.gameObject.GetComponentsInChildren<EPOOutline.Outlinable>();
            for (int i = 0; i < outlines.Length; i++)
            {
                outlines[i].OutlineParameters.Color = newColor;
                outlines[i].OutlineParameters.FillPass.SetColor("_PublicColor", new Color32(newColor.r, newColor.g, newColor.b, 50));
            }
        }
        /// <summary>
        /// Walks a copy of outlinedObjs, because RemoveOutlinesFromObject removes entries from the
        /// list itself.
        /// </summary>
        protected void RemoveAllOutlines()
        {
            List<EntityFramework.PlaceableObject> toRemove = new List<EntityFramework.PlaceableObject>();
            toRemove.AddRange(outlinedObjs);
            for (int i = 0; i < toRemove.Count; i++)
            {
                RemoveOutlinesFromObject(toRemove[i]);
            }
        }
        #endregion

        #region Selection methods
        /// <summary>
        /// Handles a left-click while selecting. A hovered placement point indicator takes
        /// precedence and the click is ignored. With Shift held, the hovered object's whole welded
        /// group is added or removed, depending on whether the hovered object itself is selected.
        /// Without Shift, only the hovered object toggles. Added objects are watched for
        /// destruction and the placement point restriction is recomputed. Removed objects are
        /// unhooked and may clear the placement point.
        /// </summary>
        protected virtual void UpdateObjectSelection()
        {
            Transform hoveredBP = GetHoveredBuildPoint();
            if (hoveredBP != null)
                return;
            if (hoveredObject != null)
            {
                if (Input.GetKey(KeyCode.LeftShift))
                {
                    // A fresh list is passed as the visited set, so each click walks the weld
                    // graph from scratch.
                    List<EntityFramework.PlaceableObject> weldedObjs = GetWeldedObjects(hoveredObject, new List<EntityFramework.PlaceableObject>());
                    if (selectedObjects.Contains(hoveredObject))
                    {
                        // Removing
                        for (int i = 0; i < weldedObjs.Count; i++)
                        {
                            if (selectedObjects.Contains(weldedObjs[i]))
                            {
                                selectedObjects.Remove(weldedObjs[i]);
                                weldedObjs[i].onDestroyed -= SelectedObjectDestroyed;
                                EnsureBuildPointValidity(weldedObjs[i]);
                            }
                        }
                        Audio.AudioManager.Instance.PlayUISound(deselectClip, 0.1f, 0.035f);
                    }
                    else
                    {
                        // Adding
                        for (int i = 0; i < weldedObjs.Count; i++)
                        {
                            if (!selectedObjects.Contains(weldedObjs[i]))
                            {
                                if (selectedObjects.Count >= creationObjectLimit)
                                {
                                    Debug.Log("Creation object limit reached!");
                                    // Adding stops partway through a group. With 98 objects
                                    // selected and a group of five unselected objects, two are
                                    // added and the other three are left out.
                                    break;
                                }

                                selectedObjects.Add(weldedObjs[i]);
                                weldedObjs[i].onDestroyed += SelectedObjectDestroyed;
                            }
                        }
                        Audio.AudioManager.Instance.PlayUISound(selectClip, 0.1f, 0.06f);
                        UpdateBuildPointRestriction();
                    }
                }
                else
                {
                    if (selectedObjects.Contains(hoveredObject))
                    {
                        selectedObjects.Remove(hoveredObject);
                        hoveredObject.onDestroyed -= SelectedObjectDestroyed;
                        EnsureBuildPointValidity(hoveredObject);
                        Audio.AudioManager.Instance.PlayUISound(deselectClip, 1f, 0.035f);
                    }
                    else
                    {
                        // In the single-object path, reaching the cap returns before
                        // UpdateCreateReqs runs, which leaves the requirement labels as they were.
                        if (selectedObjects.Count >= creationObjectLimit)
                        {
                            Debug.Log("Creation object limit reached!");
                            return;
                        }

                        selectedObjects.Add(hoveredObject);
                        hoveredObject.onDestroyed += SelectedObjectDestroyed;

                        UpdateBuildPointRestriction();
                        Audio.AudioManager.Instance.PlayUISound(selectClip, 1f, 0.035f);
                    }
                }
            }
            UpdateCreateReqs();
        }
        /// <summary>
        /// IsChildOf is also true for the transform itself, so a placement point on the removed
        /// object or on any of its descendants is cleared and the label refreshed.
        /// </summary>
        protected void EnsureBuildPointValidity(EntityFramework.PlaceableObject removedObj)
        {
            if (selectedBuildPoint != null && selectedBuildPoint.transform.IsChildOf(removedObj.transform))
            {
                selectedBuildPoint = null;
                UpdateBuildPointDisplay();
            }
        }
        /// <summary>
        /// Depth-first walk over object welds. foundObjs doubles as the visited set, so cycles end,
        /// and the start object is always included. Anchor welds are not followed. For example, if
        /// A is welded to B and B is welded to C and back to A, the result is A, B, C.
        /// </summary>
        protected List<EntityFramework.PlaceableObject> GetWeldedObjects(EntityFramework.PlaceableObject obj, List<EntityFramework.PlaceableObject> foundObjs)
        {
            foundObjs.Add(obj);
            for (int i = 0; i < obj.welds.Count; i++)
            {
                if (obj.welds[i] is Welding.ObjectWeld && !foundObjs.Contains(((Welding.ObjectWeld)obj.welds[i]).GetOtherObject(obj)))
                {
                    GetWeldedObjects(((Welding.ObjectWeld)obj.welds[i]).GetOtherObject(obj), foundObjs);
                }
            }
            return foundObjs;
        }

        /// <summary>
        /// Only a newly hovered indicator counts, so clicking the one already selected does
        /// nothing. The previous indicator's material is reset, the new point is looked up through
        /// indicatorToBuildPoint, and SetOpen(true) then ends the mode and destroys all indicators.
        /// </summary>
        protected virtual void UpdateBuildPointSelection()
        {
            Transform hoveredBP = GetHoveredBuildPoint();
            if (hoveredBP != null && hoveredBP != selectedBuildPointIndicator)
            {
                if (selectedBuildPointIndicator != null)
                {
                    selectedBuildPointIndicator.Find("pointer").GetComponent<MeshRenderer>().material = pointerMat;
                }
                selectedBuildPointIndicator = hoveredBP;
                selectedBuildPoint = indicatorToBuildPoint[hoveredBP];
                selectedBuildPointIndicator.Find("pointer").GetComponent<MeshRenderer>().material = pointerMat_Selected;

                Audio.AudioManager.Instance.PlayUISound(selectClip, 1f, 0.06f);
                SetOpen(true);
            }
            UpdateCreateReqs();
        }

        /// <summary>
        /// Casts a ray along the camera's forward axis, up to objectDetectionRange on
        /// objectDetectionMask. It returns the nearest PlaceableObject on the hit collider or its
        /// parents, or null when nothing is hit.
        /// </summary>
        protected EntityFramework.PlaceableObject GetHoveredObject()
        {
            EntityFramework.PlaceableObject obj = null;
            RaycastHit hit;
            if (Physics.Raycast(Player.PlayerCamera.Instance.transform.position, Player.PlayerCamera.Instance.transform.TransformDirection(Vector3.forward), out hit, objectDetectionRange, objectDetectionMask))
            {
                GameObject colliderCheck = hit.collider.gameObject;
                if (colliderCheck.GetComponentInParent<EntityFramework.PlaceableObject>() != null)
                {
                    obj = colliderCheck.GetComponentInParent<EntityFramework.PlaceableObject>();
                }
            }
            return obj;
        }
        /// <summary>
        /// The collider's parent is returned because that parent is the indicator root stored as
        /// the key in indicatorToBuildPoint and compared against the selected and hovered
        /// indicators.
        /// </summary>
        protected Transform GetHoveredBuildPoint()
        {
            RaycastHit hit;
            if (Physics.Raycast(Player.PlayerCamera.Instance.transform.position, Player.PlayerCamera.Instance.transform.TransformDirection(Vector3.forward), out hit, objectDetectionRange, buildPointDetectionMask))
            {
                return hit.collider.transform.parent;
            }
            return null;
        }

        /// <summary>
        /// Texts are pushed only while the creation tool is equipped, because the receiving
        /// component is looked up under the player's wrist container.
        /// </summary>
        protected void SetScreenText(string t1, string t2, string t3)
        {
            if (Inventory.Instance.equippedItem != null && Inventory.Instance.equippedItem.objectAssetPath == "Tools/CreationTool/CreationTool")
                Player.PlayerControl.Instance.pWristContainer.GetComponentInChildren<Equipping.CreationTool>().SetTexts(t1, t2, t3);
        }
        #endregion

        #region Build point selection methods
        /// <summary>
        /// Spawns one indicator per placement point, aligned to the point's position and up axis.
        /// The object becomes a dictionary key, so calling this twice for the same object without
        /// RemoveObjectBuildPointIndicators in between throws.
        /// </summary>
        protected void CreateObjectBuildPointIndicators(EntityFramework.PlaceableObject obj)
        {
            List<Transform> indicators = new List<Transform>();
            for (int i = 0; i < obj.buildPoints.Count; i++)
            {
                Transform indicator = Instantiate(pointerPrefab).transform;
                indicator.transform.position = obj.buildPoints[i].gameObject.transform.position;
                indicator.transform.up = obj.buildPoints[i].gameObject.transform.up;

                indicatorToBuildPoint.Add(indicator, obj.buildPoints[i]);
                indicators.Add(indicator);
            }
            buildPointIndicators.AddRange(indicators);
            objectBuildPointIndicators.Add(obj, indicators);
        }
        /// <summary>
        /// Objects without indicators are skipped, so callers can pass every selected object. Each
        /// indicator is taken out of both indexes, its GameObject is destroyed, and then the
        /// object's group is removed.
        /// </summary>
        protected void RemoveObjectBuildPointIndicators(EntityFramework.PlaceableObject obj)
        {
            if (!objectBuildPointIndicators.ContainsKey(obj))
                return;

            for (int i = 0; i < objectBuildPointIndicators[obj].Count; i++)
            {
                buildPointIndicators.Remove(objectBuildPointIndicators[obj][i]);
                indicatorToBuildPoint.Remove(objectBuildPointIndicators[obj][i]);
                Destroy(objectBuildPointIndicators[obj][i].gameObject);
            }
            objectBuildPointIndicators.Remove(obj);
        }

        /// <summary>
        /// Moves every indicator to its placement point each frame. An indicator has to stay in
        /// indicatorToBuildPoint for as long as it is in buildPointIndicators, or the lookup
        /// throws.
        /// </summary>
        protected void RefreshBuildPointIndicators()
        {
            for (int i = 0; i < buildPointIndicators.Count; i++)
            {
                buildPointIndicators[i].transform.position = indicatorToBuildPoint[buildPointIndicators[i]].transform.position;
                buildPointIndicators[i].transform.up = indicatorToBuildPoint[buildPointIndicators[i]].transform.up;
            }
        }
        #endregion

        /// <summary>
        /// Builds a ghost of a saved creation and hands it to the building system. Each saved
        /// object is loaded with a fresh GUID as a visible ghost, and every object except conveyor
        /// belts gets a second, scaled-down hidden copy used only for collision checks. The
        /// container is placed on the saved placement point, power lines become ghost wires, and
        /// the menu closes as placement begins. If the creationinfo file fails to parse, the method
        /// returns before anything spawns.
        /// </summary>
        public void LoadCreation(string creationPath)
        {
            string creationDataString = File.ReadAllText(Path.Combine(creationPath, "creationinfo" + Utilities.Singleton<Saving.SaveManager>.Instance.pSaveFileExtension));
            Saving.Creation_Save data = null;
            try
            {
                data = JsonUtility.FromJson<Saving.Creation_Save>(creationDataString);
            }
            catch (ArgumentException)
            {
                Debug.LogWarning("Failed to load creationdata file.");
                return;
            }

            holdDistance = 0;
            // ghostToSave pairs each ghost with its parsed save data for StartBuildingCreation.
            // collisionObjs gathers the hidden collision copies until they are moved under their
            // own container.
            Dictionary<EntityFramework.PlaceableObject, Saving.PlaceableObject_Save> ghostToSave = new Dictionary<EntityFramework.PlaceableObject, Saving.PlaceableObject_Save>();
            List<EntityFramework.PlaceableObject> collisionObjs = new List<EntityFramework.PlaceableObject>();

            if (Directory.Exists(Path.Combine(creationPath, "Objects")))
            {
                string[] objectDirs = Directory.GetDirectories(Path.Combine(creationPath, "Objects"));
                for (int i = 0; i < objectDirs.Length; i++)
                {
                    string objectFilePath = Path.Combine(objectDirs[i], "objectinfo" + Utilities.Singleton<Saving.SaveManager>.Instance.pSaveFileExtension);
                    if (!File.Exists(objectFilePath))
                    {
                        Debug.LogWarning("PlaceableObject save file not found.");
                        continue;
                    }
                    string objectSaveData = File.ReadAllText(objectFilePath);
                    Saving.PlaceableObject_Save saveData = null;
                    try
                    {
                        saveData = JsonUtility.FromJson<Saving.PlaceableObject_Save>(objectSaveData);
                    }
                    catch (ArgumentException)
                    {
                        Debug.LogWarning("SaveManager LoadAllObjects: Failed to load object save from file.");
                        continue;
                    }

                    // Each object directory is handed to ObjectManager together with the raw save
                    // text and a newly generated GUID, so ghosts never share an identity with
                    // objects already in the world.
                    EntityFramework.PlaceableObject loadedObj = EntityFramework.ObjectManager.Instance.LoadObject(objectDirs[i], objectSaveData, GUIDSystem.GUIDManager.Instance.GenerateUniqueGUID(), true, false);

                    if (loadedObj != null)
                    {
                        ghostObjects.Add(loadedObj);
                        ghostToSave.Add(loadedObj, saveData);
                        loadedObj.enabled = false;
                        loadedObj.ResetObjectForCreation();
                        if (loadedObj.pHoldDistance > holdDistance)
                            holdDistance = loadedObj.pHoldDistance;

                        // The creation file names the placement point owner by its original GUID.
                        // It is matched against each object's saved objectGUID, because the loaded
                        // copy has a new one.
                        if (data.buildPointOwnerID == saveData.objectGUID)
                        {
                            targetObject = loadedObj;
                        }

                        if (!(loadedObj is ObjectScripts.NewConveyorBelt))
                        {
                            EntityFramework.PlaceableObject collisionObj = EntityFramework.ObjectManager.Instance.LoadObject(objectDirs[i], objectSaveData, GUIDSystem.GUIDManager.Instance.GenerateUniqueGUID(), true, false);
                            collisionObjs.Add(collisionObj);
                            collisionObj.enabled = false;
                            collisionObj.ResetObjectForCreation();
                        }
                    }
                }
            }
            // buildPointIndex indexes the target object's placement point list, matching
            // CreateButtonClicked, which stores buildPoints.IndexOf of the chosen point.
            Building.BuildPoint buildPoint = targetObject.buildPoints[data.buildPointIndex];

            // Ghosts are parented to this container further down with their world positions kept.
            // The container's origin therefore sits on the placement point, and moving or rotating
            // it moves the whole creation about that point.
            ghostContainer = new GameObject("GhostContainer").transform;
            ghostContainer.SetParent(GameObject.Find("_Dynamic").transform);
            ghostContainer.position = buildPoint.transform.position;
            ghostContainer.rotation = buildPoint.transform.rotation;

            if (Directory.Exists(Path.Combine(creationPath, "PowerLines")))
            {
                string[] powerLineFiles = Directory.GetFiles(Path.Combine(creationPath, "PowerLines"));
                for (int i = 0; i < powerLineFiles.Length; i++)
                {
                    if (!File.Exists(powerLineFiles[i]))
                    {
                        Debug.LogWarning("PowerLine save file not found.");
                        continue;
                    }
                    string objectSaveData = File.ReadAllText(powerLineFiles[i]);
                    Saving.PowerLine_Save saveData = null;
                    try
                    {
                        saveData = JsonUtility.FromJson<Saving.PowerLine_Save>(objectSaveData);
                    }
                    catch (ArgumentException)
                    {
                        Debug.LogWarning("SaveManager LoadAllObjects: Failed to load object save from file.");
                        continue;
                    }

                    // The ends of each power line are looked up by their saved GUIDs here, before
                    // ClearRedirections is called at the end of the load. A line is skipped when
                    // either end is not found.
                    EntityFramework.PlaceableObject obj1 = GUIDSystem.GUIDManager.Instance.GetObject<EntityFramework.PlaceableObject>(new System.Guid(saveData.object1Guid));
                    EntityFramework.PlaceableObject obj2 = GUIDSystem.GUIDManager.Instance.GetObject<EntityFramework.PlaceableObject>(new System.Guid(saveData.object2Guid));

                    if (obj1 != null && obj2 != null)
                    {
                        Transform powerLine = Power.PowerManager.Instance.CreateGhostPowerLine(obj1.pPowerNodes[saveData.object1PowerNodeIndex].GetConnectionPoint(), obj2.pPowerNodes[saveData.object2PowerNodeIndex].GetConnectionPoint());
                        Building.BuildingSystem.Instance.ApplyMaterialToObject(powerLine.gameObject, Building.BuildingSystem.Instance.pBuildingMaterial);
                        powerLine.SetParent(ghostContainer);
                    }
                }
            }

            // Each ghost is made inert and uniform: its colliders are disabled, its rigidbodies
            // made kinematic, the building material applied, and its lights, nav obstacles,
            // networking, canvases and sprite renderers switched off.
            for (int i = 0; i < ghostObjects.Count; i++)
            {
                Building.BuildingSystem.Instance.DisableObjectColliders(ghostObjects[i].gameObject);
                Building.BuildingSystem.Instance.MakeRigidbodiesKinematic(ghostObjects[i].gameObject);
                Building.BuildingSystem.Instance.ApplyMaterialToObject(ghostObjects[i].gameObject, Building.BuildingSystem.Instance.pBuildingMaterial);
                Building.BuildingSystem.Instance.DisableObjectLights(ghostObjects[i].gameObject);
                Building.BuildingSystem.Instance.DisableObjectNavObstacles(ghostObjects[i].gameObject);
                Building.BuildingSystem.Instance.DisableObjectNetworking(ghostObjects[i].gameObject);
                Building.BuildingSystem.Instance.DisableObjectCanvases(ghostObjects[i].gameObject);
                Building.BuildingSystem.Instance.DisableSpriteRenderers(ghostObjects[i].gameObject);
                ghostObjects[i].transform.SetParent(ghostContainer);
            }

            Transform collisionDetectionContainer = new GameObject("Creation collision detection").transform;
            collisionDetectionContainer.parent = ghostContainer;
            collisionDetectionContainer.transform.localPosition = Vector3.zero;
            collisionDetectionContainer.transform.localEulerAngles = Vector3.zero;
            for (int i = 0; i < collisionObjs.Count; i++)
            {
                // The scale factor is 1 minus the tolerance. An object tolerance of -1 falls back
                // to the global tolerance, so a global tolerance of 0.05 gives a scale of 0.95. An
                // object tolerance of 1 disables that copy's colliders instead of scaling it to
                // zero.
                float newValue = 1 - Building.BuildingSystem.Instance.pCollisionDetectionTolerance;
                if (collisionObjs[i].pCollisionTolerance == -1)
                {
                    newValue = 1 - Building.BuildingSystem.Instance.pCollisionDetectionTolerance;
                }
                else
                {
                    newValue = 1 - collisionObjs[i].pCollisionTolerance;
                }

                // Parts marked to ignore collision detection are deactivated and trigger colliders
                // disabled, so only solid colliders of the copy take part in overlap tracking.
                Building.IgnoreCollisionDetection[] ignoreColDectections = collisionObjs[i].GetComponentsInChildren<Building.IgnoreCollisionDetection>();
                for (int k = 0; k < ignoreColDectections.Length; k++)
                {
                    ignoreColDectections[k].gameObject.SetActive(false);
                }

                Collider[] colliders = collisionObjs[i].GetComponentsInChildren<Collider>();
                for (int k = 0; k < colliders.Length; k++)
                {
                    if (colliders[k].isTrigger)
                    {
                        colliders[k].enabled = false;
                    }
                }

                if (collisionObjs[i].pCollisionTolerance == 1)
                {
                    Building.BuildingSystem.Instance.DisableObjectColliders(collisionObjs[i].gameObject);
                }
                else
                {
                    collisionObjs[i].transform.localScale = new Vector3(newValue, newValue, newValue);
                }
                collisionObjs[i].transform.SetParent(collisionDetectionContainer);
            }
            // The whole collision container is then made kinematic and invisible, and its
            // canvases, nav obstacles, lights, networking and sprites are switched off, so the
            // copies only exist as colliders.
            Building.BuildingSystem.Instance.MakeRigidbodiesKinematic(collisionDetectionContainer.gameObject);
            Building.BuildingSystem.Instance.DisableObjectVisibility(collisionDetectionContainer.gameObject);
            Building.BuildingSystem.Instance.DisableObjectCanvases(collisionDetectionContainer.gameObject);
            Building.BuildingSystem.Instance.DisableObjectNavObstacles(collisionDetectionContainer.gameObject);
            Building.BuildingSystem.Instance.DisableObjectLights(collisionDetectionContainer.gameObject);
            Building.BuildingSystem.Instance.DisableObjectNetworking(collisionDetectionContainer.gameObject);
            Building.BuildingSystem.Instance.DisableSpriteRenderers(collisionDetectionContainer.gameObject);

            // A CollisionTracker goes on the container, and every other rigidbody under it gets a
            // sub-tracker. A rigidbody on the container itself is excluded.
            Building.CollisionTracker tracker = collisionDetectionContainer.gameObject.AddComponent<Building.CollisionTracker>();
            Rigidbody[] rbs = collisionDetectionContainer.gameObject.GetComponentsInChildren<Rigidbody>();
            for (int k = 0; k < rbs.Length; k++)
            {
                if (rbs[k] != collisionDetectionContainer.GetComponent<Rigidbody>())
                    rbs[k].gameObject.AddComponent<Building.CollisionTracker_SubRB>();
            }

            // The building system is told to ignore its next click before placement starts.
            // Placement receives the ghost list and the ghost-to-save map built above.
            GUIDSystem.GUIDManager.Instance.ClearRedirections();
            SetOpen(false);
            Building.BuildingSystem.Instance.ignoreNextClick = true;
            Building.BuildingSystem.Instance.StartBuildingCreation(creationPathToData[creationPath], ghostContainer, tracker, targetObject, ghostObjects, ghostToSave);
        }

        #region Local/Create tab setup
        /// <summary>
        /// Switching to the tab already shown does nothing. Otherwise the old tab is hidden, the
        /// new one shown, and the button row animates to its new widths.
        /// </summary>
        public void OpenTab(RectTransform tab)
        {
            if (currentTab == tab)
                return;
            if (currentTab != null)
                currentTab.gameObject.SetActive(false);
            currentTab = tab;
            currentTab.gameObject.SetActive(true);

            ResizeButtons();
        }
        /// <summary>
        /// Uses Unity's destroyed-object equality to return when this component has been destroyed.
        /// A running layout animation is stopped before a new one starts, so two coroutines never
        /// write to the same RectTransforms.
        /// </summary>
        protected void ResizeButtons()
        {
            if (this == null)
                return;

            if (buttonShiftCoroutine != null)
            {
                StopCoroutine(buttonShiftCoroutine);
            }
            buttonShiftCoroutine = StartCoroutine(ShiftButtons());
        }
        /// <summary>
        /// Maps currentTab to its button. It returns null when currentTab is none of the three
        /// tabs.
        /// </summary>
        protected Button GetSelectedButton()
        {
            if (currentTab == tab_Local)
            {
                return button_Local;
            }
            else if (currentTab == tab_Steam)
            {
                return button_Steam;
            }
            else if (currentTab == tab_Create)
            {
                return button_Create;
            }

            return null;
        }
        protected Coroutine buttonShiftCoroutine;
        /// <summary>
        /// Computes the final layout by applying it, records the end values, reverts, and then
        /// interpolates from start to end over 0.1 s. Applying the layout first is needed because
        /// each container's x depends on the final x and width of the one before it. Example: with
        /// a 600-wide row and an 80-wide selected title, the selected width is 80+25+35=140 and the
        /// others are (600-140)/2=230 each. With Local selected, x comes out as 70, then
        /// 70+70+115=255, then 255+115+115=485.
        /// </summary>
        protected IEnumerator ShiftButtons()
        {
            Button selectedButton = GetSelectedButton();
            float containerWidth = (buttonContainer.GetComponent<RectTransform>()).rect.width;

            float selectedWidth = selectedButton.transform.parent.Find("Title").GetComponent<Text>().preferredWidth;
            // Add padding and width of button element
            selectedWidth += 25;
            selectedWidth += 35;

            // Calculate
            float unselectedWidth = (containerWidth - selectedWidth) / (buttonContainers.Count - 1);

            Dictionary<RectTransform, Vector2> startSizeDelta = new Dictionary<RectTransform, Vector2>();
            Dictionary<RectTransform, Vector2> endSizeDelta = new Dictionary<RectTransform, Vector2>();
            Dictionary<RectTransform, Vector2> startAnchoredPos = new Dictionary<RectTransform, Vector2>();
            Dictionary<RectTransform, Vector2> endAnchoredPos = new Dictionary<RectTransform, Vector2>();

            Dictionary<RectTransform, Vector3> startButtonPos = new Dictionary<RectTransform, Vector3>();
            Dictionary<RectTransform, Vector3> endButtonPos = new Dictionary<RectTransform, Vector3>();
            Dictionary<RectTransform, Vector3> startTitlePos = new Dictionary<RectTransform, Vector3>();
            Dictionary<RectTransform, Vector3> endTitlePos = new Dictionary<RectTransform, Vector3>();
            for (int i = 0; i < buttonContainers.Count; i++)
            {
                startSizeDelta.Add(buttonContainers[i], buttonContainers[i].sizeDelta);
                startAnchoredPos.Add(buttonContainers[i], buttonContainers[i].anchoredPosition);
                startButtonPos.Add(buttonContainers[i], buttonContainers[i].Find("Button").GetComponent<RectTransform>().anchoredPosition);
                startTitlePos.Add(buttonContainers[i], buttonContainers[i].Find("Title").GetComponent<RectTransform>().anchoredPosition);

                if (buttonContainers[i] == selectedButton.transform.parent)
                {
                    buttonContainers[i].sizeDelta = new Vector2(selectedWidth, buttonContainers[i].sizeDelta.y);
                    endButtonPos.Add(buttonContainers[i], new Vector2(buttonContainers[i].Find("Button/Icon").GetComponent<RectTransform>().rect.width / 2 + 12.5f, buttonContainers[i].Find("Button").GetComponent<RectTransform>().anchoredPosition.y));
                    endTitlePos.Add(buttonContainers[i], new Vector2(48, 0));

                    // The selected tab's button is made non-interactable and the others
                    // interactable, so the active tab cannot be chosen again.
                    buttonContainers[i].Find("Button").GetComponent<Button>().interactable = false;
                }
                else
                {
                    buttonContainers[i].sizeDelta = new Vector2(unselectedWidth, buttonContainers[i].sizeDelta.y);
                    endButtonPos.Add(buttonContainers[i], new Vector2(buttonContainers[i].sizeDelta.x / 2, buttonContainers[i].Find("Button").GetComponent<RectTransform>().anchoredPosition.y));
                    endTitlePos.Add(buttonContainers[i], new Vector2(unselectedWidth, 0));

                    buttonContainers[i].Find("Button").GetComponent<Button>().interactable = true;
                }


                if (i == 0)
                {
                    buttonContainers[i].anchoredPosition = new Vector2(buttonContainers[i].sizeDelta.x / 2, buttonContainers[i].anchoredPosition.y);
                }
                else
                {
                    buttonContainers[i].anchoredPosition = new Vector2(buttonContainers[i - 1].anchoredPosition.x + buttonContainers[i - 1].sizeDelta.x / 2 + buttonContainers[i].sizeDelta.x / 2, buttonContainers[i].anchoredPosition.y);
                }
                endSizeDelta.Add(buttonContainers[i], buttonContainers[i].sizeDelta);
                endAnchoredPos.Add(buttonContainers[i], buttonContainers[i].anchoredPosition);
            }

            // Revert
            for (int i = 0; i < buttonContainers.Count; i++)
            {
                buttonContainers[i].anchoredPosition = startAnchoredPos[buttonContainers[i]];
                buttonContainers[i].sizeDelta = startSizeDelta[buttonContainers[i]];
            }

            float duration = 0.1f;
            // Interpolation stops while timer/duration is still below 1. The loop after it sets
            // the exact end values, so the row always lands on the computed layout.
            for (float timer = 0; timer < duration; timer += Time.deltaTime)
            {
                for (int i = 0; i < buttonContainers.Count; i++)
                {
                    buttonContainers[i].anchoredPosition = Vector2.Lerp(startAnchoredPos[buttonContainers[i]], endAnchoredPos[buttonContainers[i]], timer / duration);
                    buttonContainers[i].sizeDelta = Vector2.Lerp(startSizeDelta[buttonContainers[i]], endSizeDelta[buttonContainers[i]], timer / duration);
                    buttonContainers[i].Find("Button").GetComponent<RectTransform>().anchoredPosition = Vector2.Lerp(startButtonPos[buttonContainers[i]], endButtonPos[buttonContainers[i]], timer / duration);
                    buttonContainers[i].Find("Title").GetComponent<RectTransform>().anchoredPosition = Vector2.Lerp(startTitlePos[buttonContainers[i]], endTitlePos[buttonContainers[i]], timer / duration);
                }
                yield return new WaitForEndOfFrame();
            }

            for (int i = 0; i < buttonContainers.Count; i++)
            {
                buttonContainers[i].anchoredPosition = endAnchoredPos[buttonContainers[i]];
                buttonContainers[i].sizeDelta = endSizeDelta[buttonContainers[i]];
                buttonContainers[i].Find("Button").GetComponent<RectTransform>().anchoredPosition = endButtonPos[buttonContainers[i]];
                buttonContainers[i].Find("Title").GetComponent<RectTransform>().anchoredPosition = endTitlePos[buttonContainers[i]];
            }
        }

        #region Local
        /// <summary>
        /// Syncs the local list with the folders under localCreationsSavePath. New folders are
        /// parsed and get UI. Entries whose folder is gone lose their UI and leave the list.
        /// Visibility is refreshed, and the list is sorted newest first. Folders whose data cannot
        /// be fetched are left out of the list.
        /// </summary>
        protected void LoadLocalCreations()
        {
            System.IO.DirectoryInfo rootLocalStorageFolder = new DirectoryInfo(Saving.SaveManager.Instance.localCreationsSavePath);
            System.IO.DirectoryInfo[] creationDirs = rootLocalStorageFolder.GetDirectories();

            List<string> creationFilePaths = new List<string>();
            for (int i = 0; i < creationDirs.Length; i++)
            {
                creationFilePaths.Add(creationDirs[i].FullName);
                if (!creationPathToData.ContainsKey(creationDirs[i].FullName))
                {
                    CreationData newData = FetchCreationData(creationDirs[i].FullName, false);
                    if (newData != null)
                    {
                        localCreationDatas.Add(newData);
                        creationPathToData.Add(creationDirs[i].FullName, newData);
                        newData.CreateUI();
                    }
                }
            }

            for (int i = 0; i < localCreationDatas.Count; i++)
            {
                if (localCreationDatas[i] != null && !creationFilePaths.Contains(localCreationDatas[i].creationFilePath))
                {
                    localCreationDatas[i].DestroyUI();
                    localCreationDatas.RemoveAt(i);
                    i--;
                }
            }

            for (int i = 0; i < localCreationDatas.Count; i++)
            {
                localCreationDatas[i].UpdateVisibility();
            }
            // DateTime.Parse reads the string that CreateButtonClicked writes with the "G" format.
            // Sorting builds and assigns a new list.
            localCreationDatas = localCreationDatas.OrderByDescending(s => DateTime.Parse(s.dateOfCreation)).ToList();
        }
        /// <summary>
        /// Container height is 103 per entry with a minimum of 454. Three entries give 309, clamped
        /// to 454, and six give 618. The empty-list text shows only when there are no entries.
        /// </summary>
        protected void UpdateLocalCreationsUI()
        {
            for (int i = 0; i < localCreationDatas.Count; i++)
            {
                localCreationDatas[i].UpdateUI();
            }
            if (localCreationDatas.Count == 0)
                noCreationText.enabled = true;
            else
                noCreationText.enabled = false;

            pCreationEntryContainer.sizeDelta = new Vector2(pCreationEntryContainer.sizeDelta.x, Mathf.Clamp(localCreationDatas.Count * 103, 454, float.MaxValue));
        }
        #endregion

        #region Steam
        /// <summary>
        /// Reads a creation folder without spawning anything. It parses creationinfo, loads
        /// thumbnail.png into a sprite, and collects one prefab path per constituent from the
        /// functional objects, the non-functional objects and the power lines. It returns null when
        /// the folder or the creationinfo file is missing. downloaded marks Workshop copies, which
        /// RemoveCreation unsubscribes from instead of deleting.
        /// </summary>
        public CreationData FetchCreationData(string creationPath, bool downloaded)
        {
            if (!Directory.Exists(creationPath))
            {
                Debug.LogError("Creation directory does not exist!");
                return null;
            }

            #region Try load data from main file
            if (!File.Exists(Path.Combine(creationPath, "creationinfo" + Saving.SaveManager.Instance.pSaveFileExtension)))
            {
                Debug.LogError("Creation info file does not exist!");
                return null;
            }
            string path = Path.Combine(creationPath, "creationinfo" + Saving.SaveManager.Instance.pSaveFileExtension);
            string creationDataString = File.ReadAllText(path);
            Saving.Creation_Save data = JsonUtility.FromJson<Saving.Creation_Save>(creationDataString);
            #endregion

            #region Try load thumbnail
            string thumbnailPath = Path.Combine(creationPath, "thumbnail.png");
            byte[] bytes = File.ReadAllBytes(thumbnailPath);
            // The texture starts at 2x2, and LoadImage resizes it to the PNG's dimensions. The
            // sprite rect therefore uses the loaded width and height, with a bottom-left pivot and
            // 100 pixels per unit.
            Texture2D tempTexture = new Texture2D(2, 2);
            tempTexture.LoadImage(bytes);
            Sprite thumbnail = Sprite.Create(tempTexture, new Rect(0.0f, 0.0f, tempTexture.width, tempTexture.height), new Vector2(0, 0), 100.0f);
            #endregion

            #region Load constituent object paths
            // One path is added per object and duplicates are kept, so ten copies of one prefab
            // add its path ten times.
            List<string> constituentPrefabPaths = new List<string>();

            // Load functional objects
            string functionalObjectsFolder = Path.Combine(creationPath, "Objects");
            if (Directory.Exists(functionalObjectsFolder))
            {
                string[] objectDirs = Directory.GetDirectories(functionalObjectsFolder);
                for (int i = 0; i < objectDirs.Length; i++)
                {
                    string objectFilePath = Path.Combine(objectDirs[i], "objectinfo" + Saving.SaveManager.Instance.pSaveFileExtension);
                    if (!File.Exists(objectFilePath))
                    {
                        Debug.LogWarning("PlaceableObject save file not found.");
                        continue;
                    }
                    string objectSaveData = File.ReadAllText(objectFilePath);
                    Saving.PlaceableObject_Save saveData = null;
                    try
                    {
                        saveData = JsonUtility.FromJson<Saving.PlaceableObject_Save>(objectSaveData);
                    }
                    catch (ArgumentException)
                    {
                        Debug.LogWarning("SaveManager LoadAllObjects: Failed to load object save from file.");
                        continue;
                    }
                    constituentPrefabPaths.Add(saveData.objectPrefabAssetPath);
                }
            }

            // Load non-functional objects
            string nonFunctionalObjectsFolder = Path.Combine(creationPath, "NonFunctionalObjects");
            if (Directory.Exists(nonFunctionalObjectsFolder))
            {
                string[] objectDirs = Directory.GetDirectories(nonFunctionalObjectsFolder);
                for (int i = 0; i < objectDirs.Length; i++)
                {
                    // Non-functional objects are read from an objectdata file, while functional
                    // objects use objectinfo.
                    string objectFilePath = Path.Combine(objectDirs[i], "objectdata" + Saving.SaveManager.Instance.pSaveFileExtension);
                    if (!File.Exists(objectFilePath))
                    {
                        Debug.LogWarning("PlaceableObject save file not found.");
                        continue;
                    }
                    string objectSaveData = File.ReadAllText(objectFilePath);
                    Saving.PlaceableObject_Save saveData = null;
                    try
                    {
                        saveData = JsonUtility.FromJson<Saving.PlaceableObject_Save>(objectSaveData);
                    }
                    catch (ArgumentException)
                    {
                        Debug.LogWarning("SaveManager LoadAllObjects: Failed to load object save from file.");
                        continue;
                    }
                    constituentPrefabPaths.Add(saveData.objectPrefabAssetPath);
                }
            }

            // Load power lines
            if (Directory.Exists(Path.Combine(creationPath, "PowerLines")))
            {
                string[] powerLineFiles = Directory.GetFiles(Path.Combine(creationPath, "PowerLines"));
                for (int i = 0; i < powerLineFiles.Length; i++)
                {
                    if (!File.Exists(powerLineFiles[i]))
                    {
                        Debug.LogWarning("PowerLine save file not found.");
                        continue;
                    }
                    string objectSaveData = File.ReadAllText(powerLineFiles[i]);
                    Saving.PowerLine_Save saveData = null;
                    try
                    {
                        saveData = JsonUtility.FromJson<Saving.PowerLine_Save>(objectSaveData);
                    }
                    catch (ArgumentException)
                    {
                        Debug.LogWarning("SaveManager LoadAllObjects: Failed to load object save from file.");
                        continue;
                    }
                    // Each readable power line file adds one fixed wire component path. The parsed
                    // line data is only used to reject files that fail to parse.
                    constituentPrefabPaths.Add("Components/CopperWire/CopperWire");
                }
            }
            #endregion

            return new CreationData(data.creationName, data.creatorSteamID, data.dateOfCreation, thumbnail, creationPath, data.hasBeenUploaded, constituentPrefabPaths, downloaded, data.creationVersion);
        }

        /// <summary>
        /// Workshop creations are unsubscribed and local ones deleted recursively. A failed delete
        /// is only logged, and UI removal goes ahead. The matching list is then reloaded and
        /// redrawn, and its scroll position is clamped back into the 0 to 1 range.
        /// </summary>
        public void RemoveCreation(CreationData data)
        {
            if (data.downloadedCreation)
            {
                SteamWorkshopManager.Instance.UnsubscribeFromCreation(data.creationFilePath);
            }
            else
            {
                try
                {
                    Directory.Delete(data.creationFilePath, true);
                }
                catch
                {
                    Debug.LogError("Failed to delete blueprint");
                }
            }

            Audio.AudioManager.Instance.PlayUISound(creationRemoveClip, 1, 0.1f);
            data.DestroyUI();
            if (localCreationDatas.Contains(data))
            {
                localCreationDatas.Remove(data);
                LoadLocalCreations();
                UpdateLocalCreationsUI();
                localScrollRect.verticalNormalizedPosition = Mathf.Clamp(localScrollRect.verticalNormalizedPosition, 0, 1);
            }
            else
            {
                steamCreationDatas.Remove(data);
                LoadSteamCreations();
                UpdateSteamCreationsUI();
                steamScrollRect.verticalNormalizedPosition = Mathf.Clamp(steamScrollRect.verticalNormalizedPosition, 0, 1);
            }
            creationPathToData.Remove(data.creationFilePath);
        }

        /// <summary>
        /// Reapplies visibility to every local entry after a scroll or when the menu opens.
        /// </summary>
        protected void LocalTabScrolled()
        {
            for (int i = 0; i < localCreationDatas.Count; i++)
            {
                localCreationDatas[i].UpdateVisibility();
            }
        }

        /// <summary>
        /// Follows the same flow as LoadLocalCreations, but the folder list comes from the workshop
        /// manager's subscribed item paths. Every entry is built with downloaded set to true.
        /// </summary>
        public void LoadSteamCreations()
        {
            List<string> creationFilePaths = new List<string>();
            for (int i = 0; i < SteamWorkshopManager.Instance.steamCreationFilePaths.Count; i++)
            {
                creationFilePaths.Add(SteamWorkshopManager.Instance.steamCreationFilePaths[i]);
                if (!creationPathToData.ContainsKey(SteamWorkshopManager.Instance.steamCreationFilePaths[i]))
                {
                    CreationData newData = FetchCreationData(SteamWorkshopManager.Instance.steamCreationFilePaths[i], true);
                    if (newData != null)
                    {
                        steamCreationDatas.Add(newData);
                        creationPathToData.Add(SteamWorkshopManager.Instance.steamCreationFilePaths[i], newData);
                        newData.CreateUI();
                    }
                }
            }
            for (int i = 0; i < steamCreationDatas.Count; i++)
            {
                if (steamCreationDatas[i] != null && !creationFilePaths.Contains(steamCreationDatas[i].creationFilePath))
                {
                    steamCreationDatas[i].DestroyUI();
                    steamCreationDatas.RemoveAt(i);
                    i--;
                }
            }

            for (int i = 0; i < steamCreationDatas.Count; i++)
            {
                steamCreationDatas[i].UpdateVisibility();
            }
            steamCreationDatas = steamCreationDatas.OrderByDescending(s => DateTime.Parse(s.dateOfCreation)).ToList();
        }
        /// <summary>
        /// The browse button appears only when the list is empty, next to the empty-list text.
        /// Height is 103 per entry with a minimum of 424, so five entries give 515.
        /// </summary>
        public void UpdateSteamCreationsUI()
        {
            for (int i = 0; i < steamCreationDatas.Count; i++)
            {
                steamCreationDatas[i].UpdateUI();
            }
            if (steamCreationDatas.Count == 0)
            {
                noSubbedCreationText.enabled = true;
                browseWorkshopButton.gameObject.SetActive(true);
            }
            else
            {
                noSubbedCreationText.enabled = false;
                browseWorkshopButton.gameObject.SetActive(false);
            }

            pSteamCreationEntryContainer.sizeDelta = new Vector2(pSteamCreationEntryContainer.sizeDelta.x, Mathf.Clamp(steamCreationDatas.Count * 103, 424, float.MaxValue));
        }
        protected void SteamTabScrolled()
        {
            for (int i = 0; i < steamCreationDatas.Count; i++)
            {
                steamCreationDatas[i].UpdateVisibility();
            }
        }

        /// <summary>
        /// Only asks the workshop manager to fetch subscribed items again. The list here changes
        /// when LoadSteamCreations next runs.
        /// </summary>
        public void RefreshSteamCreations()
        {
            SteamWorkshopManager.Instance.FetchSubscribedItems();
        }
        /// <summary>
        /// Opens the Workshop page in the Steam overlay's web view.
        /// </summary>
        public void BrowseWorkshop()
        {
            SteamFriends.ActivateGameOverlayToWebPage("https://steamcommunity.com/app/YOUR_STEAM_APP_ID/workshop/", EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default);
        }
        #endregion
        #endregion

        #region Create tab
        #region Button events
        /// <summary>
        /// An empty name becomes "New Creation". Any other text, including spaces only, is kept as
        /// typed.
        /// </summary>
        public void CreationNameSubmitted()
        {
            string name = creationNameField.text;
            if (name == string.Empty)
            {
                name = "New Creation";
            }
            creationNameField.text = name;
        }

        /// <summary>
        /// The flag is set before closing, and Update handles selection once the menu is hidden.
        /// </summary>
        public void AddObjectsClicked()
        {
            selectingObjects = true;
            SetOpen(false);
        }
        /// <summary>
        /// Clears the selection and placement point but keeps the thumbnail. The refresh calls then
        /// empty the object list, zero the counts and disable the create button.
        /// </summary>
        public void ClearObjectsClicked()
        {
            selectedObjects.Clear();
            selectedBuildPoint = null;
            UpdateCreationInfo();
            RemoveInvalidObjectsUI();
            UpdateBuildPointRestriction();
            UpdateBuildPointDisplay();
            UpdateCreateReqs();
            Audio.AudioManager.Instance.PlayUISound(deselectClip, 1f, 0.035f);
        }
        /// <summary>
        /// The entry's object is removed through entryToObj before RemoveInvalidObjectsUI deletes
        /// the entry. EnsureBuildPointValidity runs in between so the placement point label
        /// updates.
        /// </summary>
        protected void EntryRemoveClicked(RectTransform entry)
        {
            selectedObjects.Remove(entryToObj[entry]);
            EnsureBuildPointValidity(entryToObj[entry]);
            RemoveInvalidObjectsUI();
            UpdateCreationInfo();
            UpdateBuildPointRestriction();
            UpdateCreateReqs();
            Audio.AudioManager.Instance.PlayUISound(deselectClip, 1f, 0.035f);
        }
        #endregion

        #region Object selection
        /// <summary>
        /// Creates entries only for selected objects that have none, so opening the menu repeatedly
        /// does not duplicate rows.
        /// </summary>
        protected void CreateSelectedObjectsUI()
        {
            for (int i = 0; i < selectedObjects.Count; i++)
            {
                if (!objToEntry.ContainsKey(selectedObjects[i]))
                    CreateObjectEntry(selectedObjects[i]);
            }
        }
        /// <summary>
        /// Removes entries whose object was destroyed (Unity null) or deselected, keeping the three
        /// collections in step. The remaining entries are then repositioned so the grid closes the
        /// gaps, and the container is resized.
        /// </summary>
        protected void RemoveInvalidObjectsUI()
        {
            for (int i = 0; i < objectEntries.Count; i++)
            {
                if (entryToObj[objectEntries[i]] == null || !selectedObjects.Contains(entryToObj[objectEntries[i]]))
                {
                    objToEntry.Remove(entryToObj[objectEntries[i]]);
                    entryToObj.Remove(objectEntries[i]);
                    RectTransform entryTF = objectEntries[i];
                    objectEntries.RemoveAt(i);
                    i--;
                    Destroy(entryTF.gameObject);
                }
            }

            RepositionAllEntries();
            ResizeObjectEntryContainer();
        }

        /// <summary>
        /// The remove button's listener captures this entry, so each row removes its own object.
        /// Position and container size update right away.
        /// </summary>
        protected void CreateObjectEntry(EntityFramework.PlaceableObject obj)
        {
            RectTransform newEntry = Instantiate(objectEntryPrefab, objectEntryContainer).GetComponent<RectTransform>();
            newEntry.Find("Padding/Icon").GetComponent<Image>().sprite = obj.pObjectIcon;
            newEntry.Find("Padding/Name").GetComponent<Text>().text = obj.pEntityName;

            newEntry.Find("Padding/Remove").GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() =>
            {
                EntryRemoveClicked(newEntry);
            });

            entryToObj.Add(newEntry, obj);
            objToEntry.Add(obj, newEntry);
            objectEntries.Add(newEntry);

            PositionObjectEntry(newEntry);
            ResizeObjectEntryContainer();
        }

        protected void RepositionAllEntries()
        {
            for (int i = 0; i < objectEntries.Count; i++)
            {
                PositionObjectEntry(objectEntries[i]);
            }
        }
        /// <summary>
        /// Lays entries out in two columns by list index: even indexes go left at half the entry
        /// width, odd ones right at one and a half widths. The row is index/2. With entry height
        /// 30, index 5 goes to the right column at y = -15 - 30*2 = -75.
        /// </summary>
        protected void PositionObjectEntry(RectTransform entry)
        {
            if (objectEntries.IndexOf(entry) % 2 == 0)
            {
                entry.anchoredPosition = new Vector2(entry.sizeDelta.x * 0.5f, entry.anchoredPosition.y);
            }
            else
            {
                entry.anchoredPosition = new Vector2(entry.sizeDelta.x * 1.5f, entry.anchoredPosition.y);
            }
            entry.anchoredPosition = new Vector2(entry.anchoredPosition.x, (-15 - entry.sizeDelta.y * (int)(objectEntries.IndexOf(entry) / 2)));
        }
        /// <summary>
        /// Height is 30 per row of two entries, rounded up, and never smaller than the parent
        /// viewport. Seven objects give four rows, or 120.
        /// </summary>
        protected void ResizeObjectEntryContainer()
        {
            // Resize to fit number of constituent objects
            float heightCheck = objectEntryContainer.transform.parent.GetComponent<RectTransform>().rect.height;
            if (selectedObjects.Count % 2 == 0)
            {
                objectEntryContainer.sizeDelta = new Vector2(objectEntryContainer.sizeDelta.x, Mathf.Clamp(((int)(selectedObjects.Count / 2)) * 30, heightCheck, float.MaxValue));
            }
            else
            {
                objectEntryContainer.sizeDelta = new Vector2(objectEntryContainer.sizeDelta.x, Mathf.Clamp(((int)((selectedObjects.Count + 1) / 2)) * 30, heightCheck, float.MaxValue));
            }
        }
        #endregion

        #region Build point selection
        /// <summary>
        /// Recomputes the restriction, then creates indicators only on selected objects whose build
        /// mode matches it, or on every object when the restriction is Default. Conveyor belts
        /// never get indicators.
        /// </summary>
        public void SetBuildPointClicked()
        {
            UpdateBuildPointRestriction();

            for (int i = 0; i < selectedObjects.Count; i++)
            {
                if (buildPointRestriction == Building.BuildMode.Default || buildPointRestriction == selectedObjects[i].pBuildMode)
                {
                    if (!(selectedObjects[i] is ObjectScripts.NewConveyorBelt))
                    {
                        CreateObjectBuildPointIndicators(selectedObjects[i]);
                    }
                }
            }

            selectingBuildPoint = true;
            SetOpen(false);
        }

        /// <summary>
        /// The label shows the owner's name and the point's index in its list, such as "Wall [2]".
        /// The placeholder is shown instead when no point is chosen.
        /// </summary>
        protected void UpdateBuildPointDisplay()
        {
            if (selectedBuildPoint != null)
            {
                buildPointPlaceholderText.enabled = false;
                buildPointText.text = selectedBuildPoint.GetComponentInParent<EntityFramework.PlaceableObject>().pEntityName + " [" + selectedBuildPoint.GetComponentInParent<EntityFramework.PlaceableObject>().buildPoints.IndexOf(selectedBuildPoint) + "]";
                buildPointText.enabled = true;
            }
            else
            {
                buildPointText.enabled = false;
                buildPointPlaceholderText.enabled = true;
            }
        }
        #endregion

        #region Creation info (welds + links + power lines) and requirements
        /// <summary>
        /// Plural suffixes drop only for a count of exactly one. Welds and links are counted only
        /// while their toggles are on, while power lines are always counted.
        /// </summary>
        public void UpdateCreationInfo()
        {
            string objectsAppend = "s";
            if (selectedObjects.Count == 1)
                objectsAppend = string.Empty;
            objectsCount.text = selectedObjects.Count + " object" + objectsAppend;

            int weldCount = 0;
            if (includeWelds.isOn)
            {
                weldCount = GetWelds().Count;
            }
            string weldsAppend = "s";
            if (weldCount == 1)
                weldsAppend = string.Empty;
            weldsCount.text = weldCount + " weld" + weldsAppend;

            int linkCount = 0;
            if (includeLinks.isOn)
            {
                linkCount = GetLinks().Count;
            }
            string linksAppend = "s";
            if (linkCount == 1)
                linksAppend = string.Empty;
            linksCount.text = linkCount + " programming link" + linksAppend;

            int powerLineCount = GetPowerLines().Count;
            string powerLinesAppend = "s";
            if (powerLineCount == 1)
                powerLinesAppend = string.Empty;
            powerLinesCount.text = powerLineCount + " power line" + powerLinesAppend;
        }

        /// <summary>
        /// An object weld is counted once, and only when the object at its other end is also
        /// selected. Anchor welds on selected objects are always counted, including the one on the
        /// placement point owner, which CreateButtonClicked leaves out when saving.
        /// </summary>
        protected List<Welding.BaseWeld> GetWelds()
        {
            List<Welding.BaseWeld> foundWelds = new List<Welding.BaseWeld>();
            for (int i = 0; i < selectedObjects.Count; i++)
            {
                for (int j = 0; j < selectedObjects[i].welds.Count; j++)
                {
                    if (selectedObjects[i].welds[j] is Welding.ObjectWeld)
                    {
                        Welding.ObjectWeld weld = (Welding.ObjectWeld)selectedObjects[i].welds[j];
                        if (!foundWelds.Contains(weld) && selectedObjects.Contains(weld.GetOtherObject(selectedObjects[i])))
                        {
                            foundWelds.Add(weld);
                        }
                    }
                    else if (selectedObjects[i].welds[j] is Welding.AnchorWeld)
                    {
                        Welding.AnchorWeld weld = (Welding.AnchorWeld)selectedObjects[i].welds[j];
                        if (!foundWelds.Contains(weld))
                        {
                            foundWelds.Add(weld);
                        }
                    }
                }
            }
            return foundWelds;
        }
        /// <summary>
        /// Scans every link under the link manager's container. A link is kept only when both its
        /// upstream and downstream owners are selected.
        /// </summary>
        protected List<Programming.MLink> GetLinks()
        {
            List<Programming.MLink> foundLinks = new List<Programming.MLink>();
            foundLinks.AddRange(Utilities.Singleton<Programming.LinkManager>.Instance.pLinkContainer.GetComponentsInChildren<Programming.MLink>());

            List<Programming.MLink> detectedLinks = new List<Programming.MLink>();
            for (int i = 0; i < foundLinks.Count; i++)
            {
                if (selectedObjects.Contains(foundLinks[i].GetUpstreamOwnerObject()) && selectedObjects.Contains(foundLinks[i].GetDownstreamOwnerObject()))
                {
                    detectedLinks.Add(foundLinks[i]);
                }
            }

            return detectedLinks;
        }
        #endregion

        #region Capture thumbnail
        /// <summary>
        /// Hides the menu and enters capture mode. The next left-click in Update calls
        /// CaptureThumbnail.
        /// </summary>
        public void CaptureThumbnailClicked()
        {
            capturingThumbnail = true;
            SetOpen(false);
        }
        /// <summary>
        /// Renders the player camera once into an 800x600 render texture, whatever the screen size,
        /// and reads the pixels back. The camera target and active render texture are reset before
        /// the texture is destroyed, so normal rendering resumes. The PNG bytes are kept for saving
        /// and decoded again into the preview sprite. The menu then reopens on the updated
        /// requirements.
        /// </summary>
        protected void CaptureThumbnail()
        {
            Vector2Int startingRes = new Vector2Int(800, 600);

            Camera cam = Player.PlayerCamera.Instance.pPlayerCam;
            cam.fieldOfView = Player.PlayerCamera.Instance.pPlayerCam.fieldOfView;

            RenderTexture rt = new RenderTexture(startingRes.x, startingRes.y, 24);
            cam.targetTexture = rt;
            Texture2D screenShot = new Texture2D(startingRes.x, startingRes.y, TextureFormat.RGB24, false);
            cam.Render();
            RenderTexture.active = rt;
            screenShot.ReadPixels(new Rect(0, 0, startingRes.x, startingRes.y), 0, 0);
            cam.targetTexture = null;
            RenderTexture.active = null;
            Destroy(rt);

            thumbnailBytes = screenShot.EncodeToPNG();
            Texture2D tempTexture = new Texture2D(2, 2);
            tempTexture.LoadImage(thumbnailBytes);
            thumbnailSprite = Sprite.Create(tempTexture, new Rect(0.0f, 0.0f, tempTexture.width, tempTexture.height), new Vector2(0, 0), 100.0f);

            UpdateThumbnailDisplay();
            UpdateCreateReqs();

            SetOpen(true);
            Audio.AudioManager.Instance.PlayUISound(cameraSound, 1.1f, 0.06f);
        }

        /// <summary>
        /// Shows the captured image, or the capture prompt when there is none.
        /// </summary>
        protected void UpdateThumbnailDisplay()
        {
            if (thumbnailSprite == null)
            {
                thumbnailCaptureText.enabled = true;
                thumbnailImg.enabled = false;
            }
            else
            {
                thumbnailCaptureText.enabled = false;
                thumbnailImg.sprite = thumbnailSprite;
                thumbnailImg.enabled = true;
            }
        }
        #endregion

        #region Save creation
        /// <summary>
        /// The guards repeat the checks in UpdateCreateReqs. A new folder is created with the
        /// subfolders Objects, ObjectWelds, AnchorWelds, PowerLines and Links, plus creationinfo
        /// and thumbnail.png. Afterwards the local list is reloaded, the create tab reset and the
        /// local tab shown.
        /// </summary>
        public void CreateButtonClicked()
        {
            if (selectedObjects.Count == 0)
            {
                Debug.Log("Must select at least one object!");
                return;
            }
            if (thumbnailSprite == null)
            {
                Debug.Log("Must capture a thumbnail!");
                return;
            }
            if (selectedBuildPoint == null)
            {
                Debug.Log("Must specify a placement point!");
                return;
            }

            string newCreationName = creationNameField.text;

            // The folder name comes from SaveManager's file-safe generator, which is given both
            // the typed name and the parent path.
            DirectoryInfo creationDirectory = Directory.CreateDirectory(Path.Combine(Utilities.Singleton<Saving.SaveManager>.Instance.localCreationsSavePath, Utilities.Singleton<Saving.SaveManager>.Instance.GenerateFilesafeDirectoryName(newCreationName, Utilities.Singleton<Saving.SaveManager>.Instance.localCreationsSavePath)));
            DirectoryInfo objectsDirectory = Directory.CreateDirectory(Path.Combine(creationDirectory.FullName, "Objects"));
            DirectoryInfo weldsDirectory = Directory.CreateDirectory(Path.Combine(creationDirectory.FullName, "ObjectWelds"));
            DirectoryInfo anchorWeldsDirectory = Directory.CreateDirectory(Path.Combine(creationDirectory.FullName, "AnchorWelds"));
            DirectoryInfo powerLinesDirectory = Directory.CreateDirectory(Path.Combine(creationDirectory.FullName, "PowerLines"));
            DirectoryInfo linksDirectory = Directory.CreateDirectory(Path.Combine(creationDirectory.FullName, "Links"));

            List<Welding.ObjectWeld> objectWelds = new List<Welding.ObjectWeld>();
            List<Welding.AnchorWeld> anchorWelds = new List<Welding.AnchorWeld>();
            List<Power.PowerLine> powerLines = GetPowerLines();

            for (int i = 0; i < selectedObjects.Count; i++)
            {
                // Each object generates its save files and then writes them into Objects. This
                // happens even when the weld toggle is off.
                selectedObjects[i].GenerateSaveFiles();
                selectedObjects[i].Save(objectsDirectory.FullName);

                if (includeWelds.isOn)
                {
                    for (int j = 0; j < selectedObjects[i].welds.Count; j++)
                    {
                        if (selectedObjects[i].welds[j] is Welding.ObjectWeld weld)
                        {
                            if (!objectWelds.Contains(weld) && selectedObjects.Contains(weld.GetOtherObject(selectedObjects[i])))
                            {
                                objectWelds.Add(weld);
                            }
                        }
                        else if(selectedObjects[i].welds[j] is Welding.AnchorWeld anchor)
                        {
                            // Anchor welds on the object that owns the chosen placement point are
                            // skipped.
                            if (!anchorWelds.Contains(anchor) && selectedObjects[i] != selectedBuildPoint.GetComponentInParent<EntityFramework.PlaceableObject>())
                            {
                                anchorWelds.Add(anchor);
                            }
                        }
                    }
                }
            }

            for (int i = 0; i < objectWelds.Count; i++)
            {
                objectWelds[i].Save_Creation(weldsDirectory.FullName);
            }

            for (int i = 0; i < anchorWelds.Count; i++)
            {
                anchorWelds[i].Save_Creation(anchorWeldsDirectory.FullName);
            }

            for (int i = 0; i < powerLines.Count; i++)
            {
                powerLines[i].Save_Creation(powerLinesDirectory.FullName);
            }

            // Links are saved only while their toggle is on. Power lines with both ends on
            // selected objects were gathered earlier and are saved regardless of either toggle.
            List<Programming.MLink> links = includeLinks.isOn ? GetLinks() : new List<Programming.MLink>();
            for (int i = 0; i < links.Count; i++)
            {
                links[i].GenerateSaveFiles();
                links[i].Save(linksDirectory.FullName);
            }

            string steamWorkshopID = string.Empty;
            // The creation file records the placement point by its owner's current GUID and the
            // point's index. LoadCreation finds the owner again by comparing this GUID with each
            // saved object's objectGUID.
            string creationDataString = JsonUtility.ToJson(new Saving.Creation_Save(newCreationName, steamWorkshopID, DateTime.Now.ToString("G"), selectedBuildPoint.GetComponentInParent<EntityFramework.PlaceableObject>().GUID.ToString(), selectedBuildPoint.GetComponentInParent<EntityFramework.PlaceableObject>().buildPoints.IndexOf(selectedBuildPoint), false, Saving.SaveManager.Instance.GetVersion()), true);

            string creationInfoPath = Path.Combine(creationDirectory.FullName, "creationinfo" + Saving.SaveManager.Instance.pSaveFileExtension);
            try
            {
                File.WriteAllText(creationInfoPath, creationDataString);
            }
            catch (IOException)
            {
                Debug.LogWarning("Error saving text file: System.IO.IOException");
            }

            string thumbnailSFilePath = Path.Combine(creationDirectory.FullName, "thumbnail.png");
            File.WriteAllBytes(thumbnailSFilePath, thumbnailBytes);

            // Reloading picks up the new folder as a fresh entry, because its path is not yet in
            // creationPathToData.
            LoadLocalCreations();
            UpdateLocalCreationsUI();

            selectedObjects.Clear();
            selectedBuildPoint = null;
            thumbnailSprite = null;
            thumbnailBytes = null;
            creationNameField.text = "New Creation";

            RemoveInvalidObjectsUI();
            UpdateBuildPointDisplay();
            UpdateThumbnailDisplay();
            UpdateCreateReqs();
            Audio.AudioManager.Instance.PlayUISound(creationCreateClip, 1f, 0.06f);

            localScrollRect.verticalNormalizedPosition = 1;
            for (int i = 0; i < localCreationDatas.Count; i++)
            {
                localCreationDatas[i].UpdateVisibility();
            }

            OpenTab(tab_Local);
        }

        /// <summary>
        /// Walks every PowerNode under the selected objects and keeps each line whose other node
        /// belongs to a selected object. A line is listed once even though both of its nodes reach
        /// it.
        /// </summary>
        protected List<Power.PowerLine> GetPowerLines()
        {
            List<Power.PowerLine> foundPowerLines = new List<Power.PowerLine>();
            for (int i = 0; i < selectedObjects.Count; i++)
            {
                List<Power.PowerNode> nodes = selectedObjects[i].GetComponentsInChildren<Power.PowerNode>().ToList();
                for (int j = 0; j < nodes.Count; j++)
                {
                    for (int k = 0; k < nodes[j].powerLines.Count; k++)
                    {
                        if (selectedObjects.Contains(nodes[j].powerLines[k].GetOtherNode(nodes[j]).GetComponentInParent<EntityFramework.PlaceableObject>()) && !foundPowerLines.Contains(nodes[j].powerLines[k]))
                        {
                            foundPowerLines.Add(nodes[j].powerLines[k]);
                        }
                    }
                }
            }
            return foundPowerLines;
        }
        #endregion

        #region Requirements
        /// <summary>
        /// Foundation takes priority over Door, and both over SurfaceAlignment. One selected
        /// foundation is enough to restrict placement points to foundations. A chosen point whose
        /// owner's build mode no longer matches is cleared.
        /// </summary>
        protected void UpdateBuildPointRestriction()
        {
            List<EntityFramework.PlaceableObject> foundports = new List<EntityFramework.PlaceableObject>();
            List<EntityFramework.PlaceableObject> foundDoors = new List<EntityFramework.PlaceableObject>();
            for (int i = 0; i < selectedObjects.Count; i++)
            {
                if (selectedObjects[i].pBuildMode == Building.BuildMode.Foundation)
                {
                    foundports.Add(selectedObjects[i]);
                }
                else if (selectedObjects[i].pBuildMode == Building.BuildMode.Door)
                {
                    foundDoors.Add(selectedObjects[i]);
                }
            }

            if (foundports.Count > 0)
            {
                buildPointRestriction = Building.BuildMode.Foundation;
            }
            else if (foundDoors.Count > 0)
            {
                buildPointRestriction = Building.BuildMode.Door;
            }
            else
            {
                buildPointRestriction = Building.BuildMode.SurfaceAlignment;
            }

            if (buildPointRestriction != Building.BuildMode.Default)
            {
                if (selectedBuildPoint != null && selectedBuildPoint.GetComponentInParent<EntityFramework.PlaceableObject>().pBuildMode != buildPointRestriction)
                {
                    selectedBuildPoint = null;
                    UpdateBuildPointDisplay();
                }
            }
        }

        /// <summary>
        /// Handler for onDestroyed on selected objects. It drops the object, revalidates the
        /// placement point, prunes its UI entry, and refreshes counts and the restriction.
        /// </summary>
        protected void SelectedObjectDestroyed(EntityFramework.PlaceableObject obj)
        {
            selectedObjects.Remove(obj);
            EnsureBuildPointValidity(obj);
            RemoveInvalidObjectsUI();
            UpdateCreationInfo();
            UpdateBuildPointRestriction();
        }

        /// <summary>
        /// Each requirement label shows while its condition is unmet. The create button is enabled
        /// only when there is at least one object, a placement point and a thumbnail, and its
        /// caption and color change to match.
        /// </summary>
        protected void UpdateCreateReqs()
        {
            if (selectedObjects.Count == 0)
            {
                objReq.enabled = true;
            }
            else
            {
                objReq.enabled = false;
            }

            if (selectedBuildPoint == null)
            {
                buildPointReq.enabled = true;
            }
            else
            {
                buildPointReq.enabled = false;
            }

            if (thumbnailSprite == null)
            {
                thumbnailReq.enabled = true;
            }
            else
            {
                thumbnailReq.enabled = false;
            }

            if (selectedObjects.Count > 0 && selectedBuildPoint != null && thumbnailSprite != null)
            {
                createButton.interactable = true;
                createButtonText.text = "Create";
                createButtonText.color = new Color32(225, 225, 230, 255);
            }
            else
            {
                createButton.interactable = false;
                createButtonText.text = "Must complete requirements";
                createButtonText.color = new Color32(44, 50, 58, 255);
            }
        }
        #endregion
        #endregion

        #region Upload display
        /// <summary>
        /// Fills the display from the creation's thumbnail and name. The description field keeps
        /// whatever text it had before.
        /// </summary>
        public void ShowUploadDisplay(CreationData creation)
        {
            creationToUpload = creation;
            creationToUpload = creation;

            uploadDisplay_ThumbnailImg.sprite = creation.thumbnail;
            uploadDisplay_NameInput.text = creation.creationName;

            uploadDisplay.gameObject.SetActive(true);
        }
        public void CloseUploadDisplay()
        {
            uploadDisplay.gameObject.SetActive(false);
        }

        /// <summary>
        /// Hides the missing-description warning once the field gains focus.
        /// </summary>
        public void UploadDescSelected()
        {
            uploadDisplay_DescReq.gameObject.SetActive(false);
        }

        /// <summary>
        /// An empty name falls back to the creation's stored name.
        /// </summary>
        public void UploadNameSubmitted()
        {
            string name = uploadDisplay_NameInput.text;
            if (name == string.Empty)
            {
                name = creationToUpload.creationName;
            }
            uploadDisplay_NameInput.text = name;
        }

        /// <summary>
        /// A description is required, and Steam must be initialized. The button is disabled with a
        /// blue disabled color while the upload runs. Before the request, the creationinfo file is
        /// rewritten with the user's Steam ID and hasBeenUploaded set to true. The failure and
        /// terms-of-service handlers reset those two fields.
        /// </summary>
        public void UploadButtonClicked()
        {
            if (uploadDisplay_DescInput.text == string.Empty)
            {
                uploadDisplay_DescReq.gameObject.SetActive(true);
                return;
            }

            if (!SteamManager.Initialized)
            {
                StartCoroutine(ShowUploadMessage("Could not connect To Steam", false));
                return;
            }

            ColorBlock newColors = uploadButton.colors;
            newColors.disabledColor = new Color32(60, 161, 231, 255);
            uploadButton.colors = newColors;
            uploadButton.interactable = false;

            string creationInfoPath = Path.Combine(creationToUpload.creationFilePath, "creationinfo" + Saving.SaveManager.Instance.pSaveFileExtension);
            Saving.Creation_Save creationData = JsonUtility.FromJson<Saving.Creation_Save>(File.ReadAllText(creationInfoPath));
            creationData.creatorSteamID = SteamUser.GetSteamID().ToString();
            creationData.hasBeenUploaded = true;
            string dataString = JsonUtility.ToJson(creationData, true);
            try
            {
                File.WriteAllText(creationInfoPath, dataString);
            }
            catch (IOException)
            {
                Debug.LogWarning("Error saving text file: System.IO.IOException");
            }

            uploadingToSteam = true;
            SteamWorkshopManager.Instance.UploadToWorkshop(creationToUpload, uploadDisplay_NameInput.text, uploadDisplay_DescInput.text);
            uploadButtonText.text = "Uploading to Steam...";
        }

        /// <summary>
        /// On success the creation's data is flagged as uploaded, the button restored, a
        /// confirmation shown and the display closed.
        /// </summary>
        public void UploadSuccess()
        {
            if (!uploadingToSteam)
                return;

            uploadingToSteam = false;

            creationToUpload.SetHasBeenUploaded(true);

            ColorBlock newColors = uploadButton.colors;
            newColors.disabledColor = new Color32(210, 210, 215, 255);
            uploadButton.colors = newColors;
            uploadButton.interactable = true;
            StartCoroutine(ShowUploadMessage("Upload successful!", true));
            CloseUploadDisplay();
        }
        /// <summary>
        /// On failure the button is restored and the Steam ID and upload flag written earlier are
        /// cleared from creationinfo. The message includes the reason reported by the workshop
        /// manager.
        /// </summary>
        public void UploadFail()
        {
            if (!uploadingToSteam)
                return;

            uploadingToSteam = false;

            ColorBlock newColors = uploadButton.colors;
            newColors.disabledColor = new Color32(210, 210, 215, 255);
            uploadButton.colors = newColors;
            uploadButton.interactable = true;

            string creationInfoPath = Path.Combine(creationToUpload.creationFilePath, "creationinfo" + Saving.SaveManager.Instance.pSaveFileExtension);
            Saving.Creation_Save creationData = JsonUtility.FromJson<Saving.Creation_Save>(File.ReadAllText(creationInfoPath));
            creationData.creatorSteamID = string.Empty;
            creationData.hasBeenUploaded = false;
            string dataString = JsonUtility.ToJson(creationData, true);
            try
            {
                File.WriteAllText(creationInfoPath, dataString);
            }
            catch (IOException)
            {
                Debug.LogWarning("Error saving text file: System.IO.IOException");
            }

            StartCoroutine(ShowUploadMessage("Upload failed (" + SteamWorkshopManager.Instance.uploadFailReason + ")", false));
        }

        /// <summary>
        /// Resets the creationinfo file and button the same way as UploadFail, with a
        /// terms-of-service message instead of a failure reason.
        /// </summary>
        public void MustAcceptToS()
        {
            if (!uploadingToSteam)
                return;

            uploadingToSteam = false;

            ColorBlock newColors = uploadButton.colors;
            newColors.disabledColor = new Color32(210, 210, 215, 255);
            uploadButton.colors = newColors;
            uploadButton.interactable = true;

            string creationInfoPath = Path.Combine(creationToUpload.creationFilePath, "creationinfo" + Saving.SaveManager.Instance.pSaveFileExtension);
            Saving.Creation_Save creationData = JsonUtility.FromJson<Saving.Creation_Save>(File.ReadAllText(creationInfoPath));
            creationData.creatorSteamID = string.Empty;
            creationData.hasBeenUploaded = false;
            string dataString = JsonUtility.ToJson(creationData, true);
            try
            {
                File.WriteAllText(creationInfoPath, dataString);
            }
            catch (IOException)
            {
                Debug.LogWarning("Error saving text file: System.IO.IOException");
            }

            StartCoroutine(ShowUploadMessage("Must first accept workshop terms of service", false));
        }

        /// <summary>
        /// Shows the overlay for three seconds, green for success and red otherwise, and then hides
        /// it.
        /// </summary>
        protected IEnumerator ShowUploadMessage(string message, bool isGood)
        {
            messageOverlayText.text = message;
            if (isGood)
            {
                messageOverlayBackground.color = new Color32(80, 210, 80, 255);
            }
            else
            {
                messageOverlayBackground.color = new Color32(210, 80, 80, 255);
            }
            messageOverlayBackground.gameObject.SetActive(true);
            yield return new WaitForSeconds(3);
            messageOverlayBackground.gameObject.SetActive(false);
        }
        #endregion
    }
}
