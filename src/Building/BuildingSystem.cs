/*
 * Runs the placement preview for building: it loads a placeable prefab, spawns a visible ghost
 * copy and a hidden, slightly shrunk copy for overlap tests, and moves them each frame until the
 * player places or cancels. Update reads the hotkeys for surface switching, welding, alignment,
 * snapping and rotation. LateUpdate then repositions the ghost through TransformTemplate, sets
 * creation ghosts to the allowed or blocked material, and tries to place when the left mouse
 * button is released. A null templateObject means no session is active, and both per-frame methods
 * return early in that case. StartBuilding or StartBuildingCreation opens a session, and
 * StopBuilding tears down everything it created.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Game.Utilities;
using Game.Settings;
using Game.Player;
using Game.EntityFramework;
using Game.CreationFramework;
using Game.InventoryFramework;
using Game.Saving;
using System.Linq;
using Steamworks;
using Game.UI;
using FluffyUnderware.Curvy;
using Game.Manufacturing;
using FluffyUnderware.Curvy.Generator;
using Photon.Pun;

namespace Game.Building
{
    public partial class BuildingSystem : Singleton<BuildingSystem>
    {
        /// <summary>
        /// Scene objects assigned in the inspector; the Text and Image fields make up the on-screen
        /// hint panel shown while a ghost exists.
        /// </summary>
        [Header("References")]

        [SerializeField]
        protected Transform templateContainer;
        [SerializeField]
        protected Canvas buildingCanvas;
        public Canvas pBuildingCanvas
        {
            get
            {
                return buildingCanvas;
            }
        }
        [SerializeField]
        protected Text autoWeldText;
        [SerializeField]
        protected Text autoWeldToggleKey;
        [SerializeField]
        protected Image autoWeldKeyBackground;
        [SerializeField]
        protected RectTransform switchSurfaceContainer;
        [SerializeField]
        protected Text switchSurfaceKey;
        [SerializeField]
        protected Text alignsToPlayerText;
        [SerializeField]
        protected Text alignsToPlayerToggleKey;
        [SerializeField]
        protected Image alignsToPlayerBackground;
        [SerializeField]
        protected Text precisionRotateKey;
        /// <summary>
        /// Turned on when a session starts and off when StopBuilding runs.
        /// </summary>
        [SerializeField]
        protected GameObject weldIndicator;
        public GameObject pWeldIndicator
        {
            get
            {
                return weldIndicator;
            }
        }
        [SerializeField]
        protected GameObject conveyorGenerator;
        public GameObject pConveyorGenerator
        {
            get
            {
                return conveyorGenerator;
            }
        }

        [SerializeField]
        protected GameObject ghostConveyorGenerator;
        public GameObject pGhostConveyorGenerator
        {
            get
            {
                return ghostConveyorGenerator;
            }
        }

        [SerializeField]
        protected GameObject ghostSupportPrefab;


        /// <summary>
        /// Conveyor preview object; StopBuilding hides it whether or not a conveyor was ever
        /// started.
        /// </summary>
        [SerializeField]
        protected GameObject conveyorAlphaGhost;


        /// <summary>
        /// Overlap tracker for conveyor placement; its collision list is emptied when a
        /// conveyor-mode session starts, and its object is deactivated on stop once a conveyor was
        /// begun.
        /// </summary>
        [SerializeField]
        protected CollisionTracker conveyorColTracker;


        /// <summary>
        /// Ghosts wear buildingMaterial when placement is allowed and unableToPlaceMaterial
        /// otherwise; for creation builds LateUpdate swaps between them every frame.
        /// </summary>
        [Header("Settings")]

        [SerializeField]
        protected Material buildingMaterial;
        public Material pBuildingMaterial
        {
            get
            {
                return buildingMaterial;
            }
        }
        [SerializeField]
        protected Material unableToPlaceMaterial;
        public Material pUnableToPlaceMaterial
        {
            get
            {
                return unableToPlaceMaterial;
            }
        }
        [SerializeField]
        protected LayerMask buildLayerMask;



        public float pSurfaceAlignmentSmoothing
        {
            get
            {
                return surfaceAlignmentSmoothing;
            }
        }
        public float pRotationMultiplier
        {
            get
            {
                return rotationMultiplier;
            }
        }
        [SerializeField]
        protected AnimationCurve rotationSpeedCurve;
        public AnimationCurve pRotationSpeedCurve
        {
            get
            {
                return rotationSpeedCurve;
            }
        }
        public float pCurveTime
        {
            get
            {
                return curveTime;
            }
        }
        /// <summary>
        /// Flipped by the alignment key in Update, which then refreshes the on-screen label.
        /// </summary>
        [Header("Settings - Rotation")]
        public bool objectFacesPlayer;
        public float pScrollRotationAmount
        {
            get
            {
                return scrollRotationAmount;
            }
        }
        public float pRotationSmooth
        {
            get
            {
                return rotationSmooth;
            }
        }
        public float pWorldAlignmentSlopeMin
        {
            get
            {
                return worldAlignmentSlopeMin;
            }
        }




        [SerializeField]
        protected Font disabledFont;
        [SerializeField]
        protected Font enabledFont;

        [SerializeField]
        protected GameObject snapPointPrefab;


        [Header("Settings - Ground Raycast")]

        [SerializeField]
        protected LayerMask groundRaycastLayerMask;
        public LayerMask pGroundRaycastLayerMask
        {
            get
            {
                return groundRaycastLayerMask;
            }
        }


        public float pCollisionDetectionTolerance
        {
            get
            {
                return collisionDetectionTolerance;
            }
        }



        /// <summary>
        /// The visible ghost. While it is null, Update and LateUpdate return early; for creation
        /// builds it is the caller's ghost container rather than a new instance.
        /// </summary>
        private GameObject templateObject;
        public GameObject pTemplateObject
        {
            get
            {
                return templateObject;
            }
        }
        private PlaceableObject templateObjectClass;
        /// <summary>
        /// Index into templateObjectClass.buildPoints, seeded from the equipped item and clamped in
        /// StartBuilding; for example, a stored index of 3 with two BuildPoint components becomes
        /// 1.
        /// </summary>
        private int currentBuildPointIndex;
        /// <summary>
        /// Throws if read while templateObjectClass is null or the index is out of range, so it is
        /// only meaningful during a session.
        /// </summary>
        private BuildPoint activeBuildPoint
        {
            get
            {
                return templateObjectClass.buildPoints[currentBuildPointIndex];
            }
        }
        public bool isBuilding { get; protected set; }

        private float yAxisRot;
        private float timeSinceRotStart;
        private float calculatedRotationRate;
        /// <summary>
        /// A middle click sets this to zero; StopBuilding zeroes both this and yAxisRot so the next
        /// session starts with no yaw.
        /// </summary>
        private float targetYAxisRot;
        public float pTargetYAxisRot
        {
            get
            {
                return targetYAxisRot;
            }
        }
        /// <summary>
        /// Looked up on every read, so it follows whatever transform PlayerCamera reports at that
        /// moment.
        /// </summary>
        private Transform playerCam
        {
            get
            {
                return Singleton<PlayerCamera>.Instance.pCameraTransform;
            }
        }
        /// <summary>
        /// Invoked at the top of every Update, before the no-template early return, so subscribers
        /// run even when nothing is being built.
        /// </summary>
        public System.Action onUpdate;


        /// <summary>
        /// Hidden duplicate of the prefab used only for overlap tests; StartBuildingCreation does
        /// not create one and relies on the tracker it is given instead.
        /// </summary>
        protected Transform colDetectionObject;
        public Transform pColDetectionObject
        {
            get
            {
                return colDetectionObject;
            }
        }
        /// <summary>
        /// Tracks overlaps for the current session; LateUpdate treats an empty activeCollisions
        /// list as free space when checking a creation.
        /// </summary>
        protected CollisionTracker colTracker;
        protected bool wasCollidingLastFrame;


        protected float dwSnapAngle;
        protected float targetDWSnapAngle;
        protected bool hoveringDirt;


        [HideInInspector]
        public bool ignoreNextClick;


        /// <summary>
        /// Parent for snap indicators, created under the scene object named "_Dynamic" for each
        /// session and destroyed by StopBuilding.
        /// </summary>
        private Transform snapPointContainer;

        /// <summary>
        /// When true, the next positioning skips smoothing, so the ghost appears at its target
        /// instead of easing from an old pose; set in Start and after each session begins.
        /// </summary>
        private bool skipNextFrameSmoothing;

        public ObjectBuilt onObjectBuilt;
        public ObjectBuilt onCreationBuilt;

        /// <summary>
        /// Set only by StartBuildingCreation; creationTargetObject also becomes
        /// templateObjectClass, so build mode and build points come from it.
        /// </summary>
        protected CreationData creationData;
        protected Transform creationGhostContainer;
        public bool isBuildingCreation { get; protected set; }
        public bool allCreationObjectsExist { get; protected set; }
        protected PlaceableObject creationTargetObject;



        #region ConveyorVariables

        /// <summary>
        /// StopBuilding releases the temporary splines, generator and supports and clears the
        /// machine endpoints only while conveyorStarted is true.
        /// </summary>
        private bool conveyorStarted;
        private MachineInput startMachineInput;
        private MachineOutput startMachineOutput;
        private ConveyorTransferPoint startInputTransferPoint;
        private ConveyorTransferPoint startOutputTransferPoint;
        private MachineInput endInput;
        private MachineOutput endOutput;
        private CurvySpline tempLinearSpline;
        private CurvySpline tempCurvedSpline;
        private CurvyGenerator tempGenerator;
        private Material conveyorMat;


        #endregion




        protected override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// Fills the hint labels from the current key bindings, hides the canvas until a session
        /// starts, and subscribes to resolution changes; OnDestroy removes that subscription.
        /// </summary>
        public virtual void Start()
        {
            isBuildingCreation = false;
            allCreationObjectsExist = true;
            autoWeldToggleKey.text = Singleton<SettingsManager>.Instance.pKey_ToggleWeld.ToString();
            alignsToPlayerToggleKey.text = Singleton<SettingsManager>.Instance.pKey_ToggleAlignment.ToString();
            switchSurfaceKey.text = Singleton<SettingsManager>.Instance.pKey_SwitchSurface.ToString();
            // The label joins both rotate bindings with a slash, for example "Q / E".
            precisionRotateKey.text = Singleton<SettingsManager>.Instance.pKey_RotateLeft + " / " + Singleton<SettingsManager>.Instance.pKey_RotateRight.ToString();
            UpdateAutoweldDisplay();
            UpdateObjectAlignmentDisplay();
            buildingCanvas.enabled = false;
            skipNextFrameSmoothing = true;
            Singleton<SettingsManager>.Instance.onResolutionChange += UpdateCanvasScale;
        }
        /// <summary>
        /// Repeats the label part of Start; call it after the bindings change, because Start reads
        /// them only once.
        /// </summary>
        public void UpdateKeybinds()
        {
            autoWeldToggleKey.text = Singleton<SettingsManager>.Instance.pKey_ToggleWeld.ToString();
            alignsToPlayerToggleKey.text = Singleton<SettingsManager>.Instance.pKey_ToggleAlignment.ToString();
            switchSurfaceKey.text = Singleton<SettingsManager>.Instance.pKey_SwitchSurface.ToString();
            precisionRotateKey.text = Singleton<SettingsManager>.Instance.pKey_RotateLeft + " / " + Singleton<SettingsManager>.Instance.pKey_RotateRight.ToString();
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Skips the unsubscribe when the settings singleton no longer exists, so the order in
            // which the two are torn down does not matter.
            if (Singleton<SettingsManager>.InstanceExists)
            {
                Singleton<SettingsManager>.Instance.onResolutionChange -= UpdateCanvasScale;
            }
        }
        /// <summary>
        /// Copies the global canvas scale; it runs on resolution changes and at every session start
        /// so the hint panel matches the rest of the UI.
        /// </summary>
        public void UpdateCanvasScale()
        {
            buildingCanvas.scaleFactor = Singleton<SettingsManager>.Instance.canvasScale;
        }

        protected virtual void Update()
        {
            if (onUpdate != null)
            {
                onUpdate();
            }

            if (templateObject == null)
            {
                return;
            }



            // Build hotkeys are ignored while the inventory is open or the game is paused; the
            // keys act on release, except the middle click, which acts on press.
            if (!Singleton<Inventory>.Instance.isOpen && !Singleton<PauseMenu>.Instance.pIsPaused)
            {
                if (Input.GetKeyUp(Singleton<SettingsManager>.Instance.pKey_SwitchSurface))
                {
                    SwitchBuildPoint();
                }
                if (Input.GetKeyUp(Singleton<SettingsManager>.Instance.pKey_ToggleWeld))
                {
                    // For objects that always weld, autoWeld stays unchanged, so the toggle key
                    // does nothing.
                    if (!templateObjectClass.pAlwaysWeld)
                    {
                        autoWeld = !autoWeld;
                        UpdateAutoweldDisplay();
                    }
                }
                if (Input.GetKeyUp(Singleton<SettingsManager>.Instance.pKey_ToggleAlignment))
                {
                    objectFacesPlayer = !objectFacesPlayer;
                    UpdateObjectAlignmentDisplay();
                }

                

                // Snapping is recomputed every frame, so it is off only while Left Control is held
                // down.
                if (Input.GetKey(KeyCode.LeftControl))
                {
                    snappingEnabled = false;
                }
                else
                {
                    snappingEnabled = true;
                }
                Rotate();
                if (Input.GetKeyDown(KeyCode.Mouse2))
                {
                    targetYAxisRot = 0;
                }
            }
            // Together these two checks make canvas visibility follow the inventory: hidden while
            // it is open and shown again once it closes. They run even while paused, but only
            // while a template exists.
            if (Singleton<Inventory>.Instance.isOpen && buildingCanvas.enabled)
            {
                buildingCanvas.enabled = false;
            }
            if (!buildingCanvas.enabled && !Singleton<Inventory>.Instance.isOpen)
            {
                buildingCanvas.enabled = true;
            }
        }


        /// <summary>
        /// Starts a ghost session for the prefab at a Resources path, stopping any current session
        /// first, including a creation build. An invalid path or a prefab without PlaceableObject
        /// returns early, which leaves the system idle because the old session is already stopped.
        /// </summary>
        public void StartBuilding(string objectAssetPath)
        {
            if (isBuilding || isBuildingCreation)
            {
                StopBuilding();
            }

            if (!Singleton<Inventory>.Instance.IsAssetPathValid(objectAssetPath))
            {
                Debug.LogWarning("Asset path not valid");
                return;
            }

            GameObject assetReference = Resources.Load(objectAssetPath) as GameObject;
            PlaceableObject placeableObject = assetReference.GetComponent<PlaceableObject>();
            if (placeableObject == null)
            {
                Debug.LogWarning("Could not load PlaceableObject");
                return;
            }
            isBuilding = true;

            snapPointContainer = new GameObject("SnapPointContainer").transform;
            snapPointContainer.SetParent(GameObject.Find("_Dynamic").transform);

            // Both copies are instantiated while the prefab's PlaceableObject is disabled, so they
            // start with that component disabled and it gets no OnEnable or Start on them; the
            // asset's own flag is restored once both copies exist.
            bool placeableObjectEnabledBefore = placeableObject.enabled;
            placeableObject.enabled = false;
            templateObject = GameObject.Instantiate(assetReference, templateContainer);
            templateObjectClass = templateObject.GetComponent<PlaceableObject>();
            templateObjectClass.isGhost = true;

            currentBuildPointIndex = Mathf.Clamp(Singleton<Inventory>.Instance.equippedItem.activeBuildPointIndex, 0, templateObjectClass.gameObject.GetComponentsInChildren<BuildPoint>().Length - 1);

            // The ghost becomes purely visual: it gets the ghost material, loses its colliders,
            // gets kinematic bodies, and has its nav obstacles, canvases, lights and sprites
            // turned off.
            ApplyMaterialToObject(templateObject, buildingMaterial);
            DisableObjectColliders(templateObject);
            MakeRigidbodiesKinematic(templateObject);
            DisableObjectNavObstacles(templateObject);
            DisableObjectCanvases(templateObject);
            DisableObjectLights(templateObject);
            DisableSpriteRenderers(templateObject);


            // The second copy keeps its solid colliders for overlap tests, but it is made
            // invisible and stripped of its lights, canvases, sprites and nav obstacles further
            // down.
            colDetectionObject = GameObject.Instantiate(assetReference, templateContainer).transform;
            colDetectionObject.name = templateObjectClass.pEntityName + " - Collision Detection";
            MakeRigidbodiesKinematic(colDetectionObject.gameObject);

            placeableObject.enabled = placeableObjectEnabledBefore;
            float scale = 1;
            // A per-object tolerance of -1 means the global collisionDetectionTolerance is used.
            // For example, a tolerance of 0.05 gives a scale of 0.95, which shrinks the copy so
            // that contact right at its edges is less likely to register.
            if (templateObjectClass.pCollisionTolerance == -1)
            {
                scale = 1 - collisionDetectionTolerance;
            }
            else
            {
                scale = 1 - templateObjectClass.pCollisionTolerance;
            }


            {
                // Parts marked IgnoreCollisionDetection are deactivated, so they take no part in
                // overlap tests.
                IgnoreCollisionDetection[] ignorable = colDetectionObject.GetComponentsInChildren<IgnoreCollisionDetection>();
                for (int i = 0; i < ignorable.Length; i++)
                {
                    ignorable[i].gameObject.SetActive(false);
                }
            }


            // Disable trigger colliders, keeping only the physical ones
            Collider[] cols = colDetectionObject.GetComponentsInChildren<Collider>();
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i].isTrigger == true)
                {
                    cols[i].enabled = false;
                }
            }


            // A tolerance of 1 would scale the copy to zero, so its colliders are switched off
            // instead, and this object then never blocks placement through the tracker.
            if (templateObjectClass.pCollisionTolerance == 1)
            {
                DisableObjectColliders(colDetectionObject.gameObject);
            }
            else
            {
                colDetectionObject.localScale = new Vector3(scale, scale, scale);
            }

            DisableObjectVisibility(colDetectionObject.gameObject);
            DisableObjectCanvases(colDetectionObject.gameObject);
            DisableSpriteRenderers(colDetectionObject.gameObject);
            DisableObjectNavObstacles(colDetectionObject.gameObject);
            DisableObjectLights(colDetectionObject.gameObject);




            // Added after the colliders are set up; this root tracker collects the copy's
            // contacts.
            colTracker = colDetectionObject.gameObject.AddComponent<CollisionTracker>();



            // Rigidbodies below the root of the collision detection object report to the root's tracker
            {
                Rigidbody[] rbs = colDetectionObject.gameObject.GetComponentsInChildren<Rigidbody>();
                for (int i = 0; i < rbs.Length; i++)
                {
                    if (rbs[i] == colDetectionObject.GetComponent<Rigidbody>())
                    {
                        continue;
                    }
                    else
                    {
                        rbs[i].gameObject.AddComponent<CollisionTracker_SubRB>();
                    }
                }
            }

            // Collects the ghost's distinct snap point types in first-seen order; for example,
            // points of types A, A and B give [A, B].
            objectSnapPoints.Clear();
            objectSnapPoints = new List<SnapPoint>(templateObject.GetComponentsInChildren<SnapPoint>());
            snapPointTypes.Clear();
            for (int i = 0; i < objectSnapPoints.Count; i++)
            {
                if (!snapPointTypes.Contains(objectSnapPoints[i].pType))
                {
                    snapPointTypes.Add(objectSnapPoints[i].pType);
                }
            }


            // The surface-switch hint appears only in BuildPoints mode with more than one build
            // point.
            if (templateObjectClass.pBuildMode == BuildMode.BuildPoints && templateObjectClass.buildPoints.Count > 1)
            {
                switchSurfaceContainer.gameObject.SetActive(true);
            }
            else
            {
                switchSurfaceContainer.gameObject.SetActive(false);
            }
            UpdateCanvasScale();
            buildingCanvas.enabled = true;
            UpdateAutoweldDisplay();
            weldIndicator.SetActive(true);
            // TransformTemplate positions the ghost right away, and skipNextFrameSmoothing stops
            // the following update from easing in from that starting pose.
            TransformTemplate();
            skipNextFrameSmoothing = true;


            // Conveyor mode clears contacts left in the conveyor tracker and shows the machine
            // input and output indicators.
            if (templateObjectClass.pBuildMode == BuildMode.FancyConveyorBelt)
            {
                conveyorColTracker.activeCollisions.Clear();
                ShowIOIndicatorsForConveyor();
            }
        }





        /// <summary>
        /// Places a whole saved creation using ghosts the caller has prepared; only the Photon
        /// master client may do this. Unlike StartBuilding, it does not stop an active session or
        /// build a collision copy. The supplied container becomes templateObject and is destroyed
        /// by StopBuilding, and the supplied tracker decides whether anything overlaps.
        /// </summary>
        public void StartBuildingCreation(CreationData _creationData, Transform _ghostContainer, CollisionTracker _colTracker, PlaceableObject _targetObject, List<PlaceableObject> _ghostObjects, Dictionary<PlaceableObject, PlaceableObject_Save> _ghostObjectSaveFiles)
        {
            if (PhotonNetwork.IsMasterClient == false)
            {
                Debug.Log("Remote clients can't deploy creations!");
                return;
            }

            isBuildingCreation = true;

            creationData = _creationData;
            creationGhostContainer = _ghostContainer;
            creationTargetObject = _targetObject;
            ghostObjects = _ghostObjects;
            ghostObjectSaveFiles = _ghostObjectSaveFiles;

            templateObject = _ghostContainer.gameObject;
            templateObjectClass = _targetObject;

            colTracker = _colTracker;



            if (_targetObject.pBuildMode == BuildMode.BuildPoints && _targetObject.buildPoints.Count > 1)
            {
                switchSurfaceContainer.gameObject.SetActive(true);
            }
            else
            {
                switchSurfaceContainer.gameObject.SetActive(false);
            }

            switchSurfaceContainer.gameObject.SetActive(false);

            UpdateCanvasScale();
            UpdateAutoweldDisplay();
            buildingCanvas.enabled = true;
            weldIndicator.SetActive(true);
            TransformTemplate();
            skipNextFrameSmoothing = true;
        }




        /// <summary>
        /// Ends either kind of session and does nothing when none is active. The flags and the
        /// template are cleared up front, so Update and LateUpdate stop touching objects that Unity
        /// destroys only at the end of the frame.
        /// </summary>
        public void StopBuilding()
        {
            if (!isBuilding && !isBuildingCreation)
            {
                return;
            }
            buildingCanvas.enabled = false;
            isBuilding = false;
            isBuildingCreation = false;
            Destroy(templateObject);
            templateObject = null;
            templateObjectClass = null;



            if (colDetectionObject != null)
            {
                Destroy(colDetectionObject.gameObject);
                colDetectionObject = null;
            }

            colTracker = null;
            objectSnapPoints.Clear();

            weldIndicator.SetActive(false);

            if (snapPointContainer != null)
            {
                Destroy(snapPointContainer.gameObject);
            }

            // The indicator list and both lookup dictionaries are cleared together, so no entry
            // outlives the destroyed container.
            snapPointIndicators.Clear();
            snapPointClassToIndicator.Clear();
            snapPointIndicatorToClass.Clear();
            activeObjectSnapPoints.Clear();

            yAxisRot = 0;
            targetYAxisRot = 0;


            // Disable conveyor stuff
            conveyorAlphaGhost.gameObject.SetActive(false);
            // tempGenerator is destroyed without a null check, so it must exist whenever
            // conveyorStarted is true; either spline may be absent.
            if (conveyorStarted)
            {
                conveyorStarted = false;
                Destroy(tempGenerator.gameObject);
                tempGenerator = null;

                if (tempLinearSpline != null)
                {
                    Destroy(tempLinearSpline.gameObject);
                    tempLinearSpline = null;
                }

                if (tempCurvedSpline != null)
                {
                    Destroy(tempCurvedSpline.gameObject);
                    tempCurvedSpline = null;
                }

                startMachineInput = null;
                startMachineOutput = null;
                endInput = null;
                endOutput = null;
                startInputTransferPoint = null;
                startOutputTransferPoint = null;
                DestroyTempSupports();


                conveyorColTracker.gameObject.SetActive(false);
            }


            // Input and output indicators are hidden, not destroyed, and null entries are skipped
            // so that indicators destroyed elsewhere do not throw.
            for (int i = 0; i < inputIndicators.Count; i++)
            {
                if (inputIndicators[i] != null)
                {
                    inputIndicators[i].gameObject.SetActive(false);
                }
            }
            for (int i = 0; i < outputIndicators.Count; i++)
            {
                if (outputIndicators[i] != null)
                {
                    outputIndicators[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Runs after every Update, so this frame's rotation and snapping input is applied before
        /// TransformTemplate moves the ghost and placement is tried.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (templateObject == null || templateObjectClass == null)
            {
                return;
            }
            TransformTemplate();



            // Constantly refresh whether or not the building is allowed to be placed
            if (isBuildingCreation)
            {
                // A creation can be placed only when materials suffice and the tracker reports no
                // overlaps; the shortage message appears only when materials are the cause and the
                // inventory is closed.
                if (AreCreationReqsMet() == true && colTracker.activeCollisions.Count == 0)
                {
                    ApplyMaterialToObject(templateObject, buildingMaterial);
                }
                else
                {
                    ApplyMaterialToObject(templateObject, unableToPlaceMaterial);

                    if (Singleton<Inventory>.Instance.isOpen == false && AreCreationReqsMet() == false)
                    {
                        Singleton<HUDSystem>.Instance.pActionText.text = "Insufficient materials";
                        Singleton<HUDSystem>.Instance.pActionText.enabled = true;
                    }
                }
            }






            // Checked again before each later stage, so a session cleared by the calls above ends
            // this frame early instead of reaching a null template.
            if (templateObject == null || templateObjectClass == null)
            {
                return;
            }

            // Attempt to build the object if the click button was released this frame
            if (Input.GetMouseButtonUp(0))
            {
                // Creations also need enough materials before placement is tried, and conveyor
                // mode is left out of this release-to-place path.
                if (isBuildingCreation)
                {
                    if (AreCreationReqsMet())
                    {
                        AttemptPlaceObject();
                    }
                }
                else if (templateObjectClass.pBuildMode != BuildMode.FancyConveyorBelt)
                {
                    AttemptPlaceObject();
                }
            }



            if (templateObject == null || templateObjectClass == null)
            {
                return;
            }

            // The snapping hint shows while snap targets are active and snapping is on. It is
            // hidden only if the action text still holds that exact hint, so other messages, such
            // as the material shortage, are left alone.
            if (templateObjectClass.pBuildMode != BuildMode.FancyConveyorBelt)
            {
                if (activeObjectSnapPoints.Count > 0 && snappingEnabled == true && !Singleton<Inventory>.Instance.isOpen)
                {
                    Singleton<HUDSystem>.Instance.pActionText.text = "Hold 'control' to ignore snapping";
                    Singleton<HUDSystem>.Instance.pActionText.enabled = true;
                }
                else
                {
                    if (Singleton<HUDSystem>.Instance.pActionText.text == "Hold 'control' to ignore snapping")
                    {
                        Singleton<HUDSystem>.Instance.pActionText.enabled = false;
                    }
                }
            }
        }
    }
}
