/*
 * Runs the in-world programming mode: switching it on and off, the close-up computer view with
 * camera tilt, zoom and panning, mouse hovering, drag-and-drop of virtual objects on a computer's
 * grid, and a fixed-rate tick that executes queued links. Each frame, Update handles keys and
 * zoom; then LateUpdate, only while a computer is open, moves the camera and runs plane
 * projection, hovering, outline drawing and dragging in that order. Hover results (hoveredVO,
 * hoveredGridCoordinates) feed the drag and placement checks. Grid outlines are requested through
 * TryOutlineGrid, then drawn and forgotten by the next UpdateGridOutlines. Creating a virtual
 * object is mirrored to other clients through a Photon RPC, and ProgrammingMessage is a timed
 * message shown through ProgrammingVisuals while it lives.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using TMPro;
using System;
using Game.InventoryFramework;
using Game.Utilities;
using Game.UI;
using Game.Audio;
using Game.Player;
using Game.AnimationFramework;
using Game.GUIDSystem;
using Game.ObjectScripts;
using Game.Settings;
using Game.Interaction;
using Game.CreationFramework;
using Screen = UnityEngine.Screen;

namespace Game.Programming
{
    /// <summary>
    /// Scene-wide singleton that owns the open computer, the drag state, the outline pool and the
    /// link execution queue; the other classes reach it through Instance.
    /// </summary>
    public class ProgrammingManager : Singleton<ProgrammingManager>
    {
        [Header("Prefabs")]
        [SerializeField] protected GameObject gridOutline_Prefab;

        [Header("References")]
        [SerializeField] protected Transform gridOutline_Container;
        /// <summary>
        /// Photon view used to send the CreateVirtualObject RPC to the other clients.
        /// </summary>
        [SerializeField] public PhotonView pView;

        // sim
        public int pTickRate { get { return tickRate; } }
        /// <summary>
        /// Length of one execution tick in seconds; at the default 60 ticks this is about 0.0167 s.
        /// </summary>
        public float tickTime {  get { return 1f / tickRate; } }
        [Header("General Settings")]
        [SerializeField] protected int tickRate = 60;

        // audio
        [Header("Audio")]
        [SerializeField] protected AudioClip programmingEnabled_Sound;
        [SerializeField] protected AudioClip programmingDisabled_Sound;
        [SerializeField] protected AudioClip virtualObjectCreated_Sound;

        // computer view
        [Header("Computer view settings")]
        [SerializeField] protected float maxCamTilt_X = 10f;
        [SerializeField] protected float maxCamTilt_Y = 10f;
        [SerializeField] protected float minZoomDelta = 0.5f;
        [SerializeField] protected float zoomRate = 3f;
        [SerializeField] protected float cameraPosition_SmoothTime = 0.1f;
        [SerializeField] protected float cameraMoveRate = 0.2f;
        /// <summary>
        /// Pan limits for the camera, computed in OpenComputer from the open computer's grid size.
        /// </summary>
        private float maxCameraOffset_X;
        private float maxCameraOffset_Y;
        /// <summary>
        /// Zoom factor in the range [minZoomDelta, 1.2]; 1 puts the camera at cameraPoint, lower
        /// values pull it forward and values above 1 push it back.
        /// </summary>
        protected float currentZoomDelta = 1f;
        private float currentCameraOffset_X;
        private float currentCameraOffset_Y;
        private Vector3 cameraVelocity = Vector3.zero;

        // misc
        public delegate void ProgrammingToggled(bool active);
        /// <summary>
        /// Both events receive the new state: programming mode on or off, and computer view open or
        /// closed.
        /// </summary>
        public ProgrammingToggled onProgrammingToggled;
        public ProgrammingToggled onComputerViewToggled;

        public bool programmingMode { get; set; }
        public bool isDragging { get { return draggedVO != null; } }

        /// <summary>
        /// Plane through the projection object that the mouse ray is cast onto, so dragged objects
        /// follow the cursor across it.
        /// </summary>
        private Plane projectionPlane;
        private List<Transform> hoverIndicators = new List<Transform>();
        [HideInInspector] public Vector3 currentMousePosition = Vector3.zero;
        [HideInInspector] public Vector2 hoveredGridCoordinates;
        /// <summary>
        /// Cells queued for outlining since the last UpdateGridOutlines, in request order; each
        /// cell appears only once.
        /// </summary>
        List<Vector2> outlinedGridCoordinates = new List<Vector2>();
        /// <summary>
        /// Colour for each queued cell; the last colour requested wins.
        /// </summary>
        Dictionary<Vector2, Color> outlinedGridColors = new Dictionary<Vector2, Color>();
        protected VirtualObject hoveredVO;
        /// <summary>
        /// Object being dragged, or null; isDragging is derived from it.
        /// </summary>
        private VirtualObject draggedVO;
        /// <summary>
        /// Grid cell the dragged object came from, used to put it back when a drop is invalid.
        /// </summary>
        private Vector2 draggedVO_originalPos = Vector2.zero;

        #region Core
        /// <summary>
        /// Sets up the singleton, starts with programming mode off, builds the outline pool and
        /// starts the link tick coroutine.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            programmingMode = false;

            projectionPlane = new Plane();
            // Builds a pool of 60 hidden outline quads sized to one grid cell; UpdateGridOutlines
            // can only show as many cells at once as the container has children.
            for(int h = 0; h < 60; h++)
            {
                Transform hInd = Instantiate(gridOutline_Prefab, gridOutline_Container).transform;
                hInd.localScale = new Vector3(Computer.gridUnitSize, Computer.gridUnitSize, Computer.gridUnitSize);
                hInd.gameObject.SetActive(false);
            }

            StartCoroutine(ExecutionLoop());
        }
        /// <summary>
        /// Reads the toggle, close and zoom input; the camera and grid work happen later, in
        /// LateUpdate.
        /// </summary>
        protected void Update()
        {
            if(Input.GetKeyDown(SettingsManager.Instance.pKey_ToggleProgramming)
                && !InventoryFramework.Inventory.Instance.isOpen
                && !PauseMenu.Instance.pIsPaused
                && !ResearchInterface.Instance.isOpen
                && !VariableDisplay.Instance.isOpen
                && !PlayerControl.Instance.pIsTypingInputField
                && !CreationMenu.Instance.isOpen)
            {
                // Turning programming mode off while a computer is open closes the computer first,
                // so the view is never left open with the mode off.
                if(programmingMode && editingComputer)
                {
                    CloseComputer();
                }
                ToggleProgramming();
            }

            // Escape closes the view and sets the pause menu's flag so the same press does not
            // also open the pause menu.
            if(Input.GetKeyDown(KeyCode.Escape)
                && editingComputer)
            {
                CloseComputer();
                PauseMenu.Instance.anyMenuJustClosed = true;
            }
            // The interact key closes the view only when nothing interactable is under the mouse,
            // so interacting with an element inside the view does not close it.
            if(Input.GetKeyDown(SettingsManager.Instance.pKey_Interact)
                && editingComputer
                && !VariableDisplay.Instance.isOpen
                && InteractionManager.Instance.pHoveredInteractableObject == null)
            {
                CloseComputer();
            }

            // update zoom
            if (Mathf.Abs(Input.mouseScrollDelta.y) > 0f)
            {
                // Scrolling up lowers the zoom factor, which moves the camera forward. For
                // example, one scroll step with zoomRate 3 at 0.016 s per frame lowers it by
                // 0.048. This also runs outside the computer view, but OpenComputer overwrites the
                // value with the computer's saved zoom.
                currentZoomDelta = Mathf.Clamp(currentZoomDelta - Input.mouseScrollDelta.y * Time.deltaTime * zoomRate, minZoomDelta, 1.2f);
            }
        }
        // use late update to correct visual glitches when moving projection object
        protected void LateUpdate()
        {
            // Everything here depends on computer being set, so it runs only while editing.
            if (editingComputer)
            {
                // apply tilt from camera
                Quaternion yawRot = computer.cameraPoint.rotation;
                // Mouse offset from the screen centre, normalized to -1 at one edge and +1 at the
                // other.
                float xInfluence = (Input.mousePosition.x - Screen.width / 2f) / (Screen.width / 2f);
                float yInfluence = (Input.mousePosition.y - Screen.height / 2f) / (Screen.height / 2f);
                // With the mouse at the right edge the camera yaws by maxCamTilt_X degrees; at the
                // top edge it pitches up by maxCamTilt_Y (negative X rotation).
                Quaternion xyRot = Quaternion.Euler(-1 * maxCamTilt_Y * yInfluence, maxCamTilt_X * xInfluence, 0);
                yawRot *= xyRot;

                Vector3 targetCamPos = GetCamTargetPos();
                // Eases the camera toward the target instead of snapping, using cameraVelocity as
                // the SmoothDamp state that carries over between frames.
                Vector3 smoothPos = Vector3.SmoothDamp(PlayerCamera.Instance.transform.position, targetCamPos, ref cameraVelocity, cameraPosition_SmoothTime);
                PlayerCamera.Instance.OverrideCameraTransform(smoothPos, yawRot);

                // Order matters: projection and hovering must be updated before dragging reads
                // currentMousePosition and hoveredGridCoordinates. Outlines queued by
                // UpdateDragging are drawn by the next frame's UpdateGridOutlines.
                UpdatePlaneProjection();
                UpdateHovering();
                UpdateGridOutlines();
                UpdateDragging();
            }
            else
            {
                // our computer went away, abort put-down and return
                if (isDragging)
                {
                    // The drag is resolved here if editing ended while something was still being
                    // dragged.
                    EndDrag();
                }
            }
        }
        /// <summary>
        /// Moves the camera along cameraPoint.forward by (1 - zoom) times cameraPoint's local
        /// height. With a height of 2 and zoom 0.5 it moves 1 unit forward; with zoom 1.2 it moves
        /// 0.4 back. The pan offsets are then added along right and up.
        /// </summary>
        protected Vector3 GetCamTargetPos()
        {
            Vector3 targetCamPos = computer.cameraPoint.position + computer.cameraPoint.forward * (1f - currentZoomDelta) * computer.cameraPoint.localPosition.y;

            // Also applies keyboard panning as a side effect, so each call can change the offsets.
            UpdateCameraMovement();
            targetCamPos += computer.cameraPoint.right * currentCameraOffset_X;
            targetCamPos += computer.cameraPoint.up * currentCameraOffset_Y;
            return targetCamPos;
        }
        /// <summary>
        /// Pans with the movement keys at cameraMoveRate units per second, clamping each axis to
        /// its ± limit.
        /// </summary>
        protected void UpdateCameraMovement()
        {
            // don't move cam while listening to variable entry
            if(VariableDisplay.Instance.isOpen)
            {
                return;
            }

            // Forward and back move the camera along cameraPoint.up, and left and right along
            // cameraPoint.right.
            if(Input.GetKey(SettingsManager.Instance.pKey_Forward))
            {
                currentCameraOffset_Y = Mathf.Clamp(currentCameraOffset_Y + cameraMoveRate * Time.deltaTime, -1 * maxCameraOffset_Y, maxCameraOffset_Y);
            }
            if (Input.GetKey(SettingsManager.Instance.pKey_Back))
            {
                currentCameraOffset_Y = Mathf.Clamp(currentCameraOffset_Y - cameraMoveRate * Time.deltaTime, -1 * maxCameraOffset_Y, maxCameraOffset_Y);
            }
            if (Input.GetKey(SettingsManager.Instance.pKey_Right))
            {
                currentCameraOffset_X = Mathf.Clamp(currentCameraOffset_X + cameraMoveRate * Time.deltaTime, -1 * maxCameraOffset_X, maxCameraOffset_X);
            }
            if (Input.GetKey(SettingsManager.Instance.pKey_Left))
            {
                currentCameraOffset_X = Mathf.Clamp(currentCameraOffset_X - cameraMoveRate * Time.deltaTime, -1 * maxCameraOffset_X, maxCameraOffset_X);
            }
        }
        /// <summary>
        /// Flips programming mode, plays the matching UI sound and notifies the
        /// onProgrammingToggled listeners with the new state.
        /// </summary>
        protected void ToggleProgramming()
        {
            programmingMode = !programmingMode;
            
            if(programmingMode)
            {
                AudioManager.Instance.PlayUISound(programmingEnabled_Sound, 1f, 0.03f);
            }
            else
            {
                AudioManager.Instance.PlayUISound(programmingDisabled_Sound, 1f, 0.02f);
            }

            if (onProgrammingToggled != null) { onProgrammingToggled(programmingMode); }
        }
        /// <summary>
        /// Creates the object on this client, then has the other clients create it under the same
        /// computer with the same GUID so that every copy has the same identity.
        /// </summary>
        public VirtualObject CreateVirtualObject(Computer comp, VirtualObject template, Vector2 gridCoordinates, Guid guid, bool playSound)
        {
            // instantiate locally
            VirtualObject vo = Instantiate(template, comp.virtualObjectContainer);
            // Other clients receive only the template's class name, the computer GUID and the
            // object GUID as strings, because the RPC sends plain values rather than objects; the
            // sound plays only on the creating client.
            vo.SetupVirtualObject(comp, gridCoordinates, guid);

            // instantiate over the network
            pView.RPC(nameof(CreateVirtualObject), RpcTarget.Others, comp.GUID.ToString(), template.GetType().Name, gridCoordinates, guid.ToString());

            // playing sound locally
            if (playSound)
            {
                AudioManager.Instance.PlayUISound(virtualObjectCreated_Sound, 1f, 0.05f);
            }

            return vo;
        }
        /// <summary>
        /// Receiving side of the RPC: Photon matches this overload because its parameters fit the
        /// string arguments that were sent.
        /// </summary>
        [PunRPC]
        public void CreateVirtualObject(string ownerCompGuid, string templateName, Vector2 gridCoordinates, string guid)
        {
            // Looks up the template by the sent class name and the computer by its GUID; if either
            // cannot be found, nothing is created and no error is raised.
            VirtualObject template = FunctionLibrary.Instance.GetVirtualObjectByName(templateName);
            Computer comp = GUIDManager.Instance.GetObject<Computer>(new Guid(ownerCompGuid));
            if(template != null && comp != null)
            {
                VirtualObject vo = Instantiate(template, comp.virtualObjectContainer);
                vo.SetupVirtualObject(comp, gridCoordinates, new Guid(guid));
            }
        }
        /// <summary>
        /// While dragging, moves the object with the mouse, drops it when the button is released,
        /// and queues outlines for its footprint. Otherwise, a click on a hovered object starts a
        /// drag.
        /// </summary>
        protected void UpdateDragging()
        {
            if(draggedVO != null)
            {
                // Lifts the dragged object 0.031 units along the projection plane's normal so it
                // sits above the grid surface.
                draggedVO.transform.position = currentMousePosition + FunctionLibrary.Instance.projectionObject.up * 0.031f;

                // letting go - place or return
                if(!Input.GetMouseButton(0))
                {
                    EndDrag();
                    return;
                }

                // The whole footprint is coloured yellow when the drop would be accepted and red
                // when it would not.
                bool goodPos = IsDraggedFunctionPositionValid();
                // The footprint is 6 columns wide and entityOrder.Count + 1 rows tall, running
                // down from the hovered cell. For example, with 2 entities and the mouse over (4,
                // 10), it covers x 4–9 and y 10, 9 and 8, which is 18 cells.
                for (int x = 0; x < 6; x++)
                {
                    for (int y = 0; y < draggedVO.entityOrder.Count + 1; y++)
                    {
                        Vector2 targetCoordinates = ProgrammingManager.Instance.hoveredGridCoordinates + new Vector2(x, -1 * y);
                        if (goodPos)
                        {
                            ProgrammingManager.Instance.TryOutlineGrid(ProgrammingManager.Instance.hoveredGridCoordinates + new Vector2(x, -1 * y), Color.yellow);
                        }
                        else
                        {
                            ProgrammingManager.Instance.TryOutlineGrid(ProgrammingManager.Instance.hoveredGridCoordinates + new Vector2(x, -1 * y), Color.red);
                        }
                    }
                }
            }
            else if(Input.GetMouseButtonDown(0)
                && hoveredVO != null
                && InteractionManager.Instance.pHoveredInteractableObject == null
                && !LinkManager.Instance.isLinking
                && !VariableDisplay.Instance.isOpen)
            {
                // A drag starts only when no interactable object, link operation or variable entry
                // is competing for the click.
                draggedVO = hoveredVO;
                draggedVO_originalPos = hoveredVO.gridPosition;
                // Releases the object's own cells so the validity check does not count them as
                // blocked by itself.
                draggedVO.ClearOccupiedGrids();
            }
        }
        /// <summary>
        /// Places the object at the hovered cell and replicates the position if the spot is valid;
        /// otherwise it returns the object to where it came from. Then the drag state is cleared.
        /// </summary>
        protected void EndDrag()
        {
            if (IsDraggedFunctionPositionValid())
            {
                draggedVO.SetCoordinates(hoveredGridCoordinates);
                computer.ReplicateVirtualObjectPosition(draggedVO);
            }
            else
            {
                draggedVO.SetCoordinates(draggedVO_originalPos);
            }

            // Refreshes the outline pool right away, so the drop frame does not keep stale
            // footprint outlines.
            UpdateGridOutlines();

            draggedVO = null;
            draggedVO_originalPos = Vector2.zero;
        }
        protected bool IsDraggedFunctionPositionValid()
        {
            // (-1, -1) is the marker UpdateHovering sets when the mouse is not over the grid.
            if (ProgrammingManager.Instance.hoveredGridCoordinates == new Vector2(-1, -1))
            {
                return false;
            }
            // Tests the same 6 by (entities + 1) footprint as UpdateDragging; one out-of-bounds or
            // occupied cell rejects the whole placement.
            for (int x = 0; x < 6; x++)
            {
                for (int y = 0; y < draggedVO.entityOrder.Count + 1; y++)
                {
                    Vector2 targetCoordinates = ProgrammingManager.Instance.hoveredGridCoordinates + new Vector2(x, -1 * y);
                    // Bounds are checked before gridOccupied is read, so cells outside the grid
                    // are never looked up.
                    if (!ProgrammingManager.Instance.computer.AreCoordinatesInBound(targetCoordinates))
                    {
                        return false;
                    }
                    if (ProgrammingManager.Instance.computer.gridOccupied[targetCoordinates])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Finds where the mouse ray from the main camera meets the projection object's plane.
        /// </summary>
        protected void UpdatePlaneProjection()
        {
            projectionPlane.SetNormalAndPosition(FunctionLibrary.Instance.projectionObject.up, FunctionLibrary.Instance.projectionObject.position);
            Ray pRay = Camera.main.ScreenPointToRay(Input.mousePosition);
            float distance = 0f;
            // If the ray misses the plane (for example when it runs parallel to it),
            // currentMousePosition keeps its previous value.
            if (projectionPlane.Raycast(pRay, out distance))
            {
                currentMousePosition = pRay.GetPoint(distance);
            }
        }
        /// <summary>
        /// Resets both hover results every frame, then fills them from a raycast against the
        /// ProgrammingElement layer, limited to three times the camera point's local height.
        /// </summary>
        protected void UpdateHovering()
        {
            hoveredVO = null;
            hoveredGridCoordinates = new Vector2(-1, -1);

            Ray targetRay = PlayerCamera.Instance.pPlayerCam.ScreenPointToRay(Input.mousePosition);
            var hits = Physics.RaycastAll(targetRay, computer.cameraPoint.localPosition.y * 3f, 1 << LayerMask.NameToLayer("ProgrammingElement"));
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == computer.grid_Collider)
                {
                    // Turns the hit point into grid-origin space and divides by the cell size,
                    // then rounds to the nearest cell. For example, local (0.34, 0.21) with a cell
                    // size of 0.1 gives (3.4, 2.1), which rounds to (3, 2).
                    Vector2 coordinates = (Vector2)computer.gridOrigin.InverseTransformPoint(hit.point);
                    coordinates /= Computer.gridUnitSize;
                    hoveredGridCoordinates = new Vector2(Mathf.Round(coordinates.x), Mathf.Round(coordinates.y));
                }
                // Any hit collider under a VirtualObject counts as hovering it; if several are
                // hit, the last one in the RaycastAll results wins, and those results come in no
                // guaranteed order.
                if (hit.collider.GetComponentInParent<VirtualObject>() != null)
                {
                    hoveredVO = hit.collider.GetComponentInParent<VirtualObject>();
                }
            }
        }

        /// <summary>
        /// Queues a cell to be outlined in the given colour on the next UpdateGridOutlines; cells
        /// outside the grid are ignored.
        /// </summary>
        public void TryOutlineGrid(Vector2 coordinates, Color col)
        {
            if (!computer.AreCoordinatesInBound(coordinates))
            {
                return;
            }
            // A repeated request keeps the cell's first position in the list and only replaces its
            // colour.
            if (!outlinedGridCoordinates.Contains(coordinates))
            {
                outlinedGridCoordinates.Add(coordinates);
                outlinedGridColors.Add(coordinates, col);
            }
            else
            {
                outlinedGridColors[coordinates] = col;
            }
        }
        /// <summary>
        /// Shows one pooled quad per queued cell, hides the rest, then empties the queue, so
        /// outlines last only until the next refresh unless they are requested again. computer must
        /// be set when this runs.
        /// </summary>
        public void UpdateGridOutlines()
        {
            for (int i = 0; i < gridOutline_Container.childCount; i++)
            {
                if (outlinedGridCoordinates.Count > i)
                {
                    // Offsets each quad 0.01 units against gridOrigin.forward so it does not
                    // z-fight with the grid surface.
                    gridOutline_Container.GetChild(i).transform.position = computer.GetGridPosition(outlinedGridCoordinates[i]) - computer.gridOrigin.forward * 0.01f;
                    gridOutline_Container.GetChild(i).transform.rotation = computer.GetGridRotation();
                    // Keeps the requested RGB but forces alpha to 0.15 so the outline stays
                    // translucent.
                    gridOutline_Container.GetChild(i).Find("Quad").GetComponent<MeshRenderer>().material.color = new Color(outlinedGridColors[outlinedGridCoordinates[i]].r, outlinedGridColors[outlinedGridCoordinates[i]].g,
                        outlinedGridColors[outlinedGridCoordinates[i]].b, 0.15f);
                    gridOutline_Container.GetChild(i).gameObject.SetActive(true);
                }
                else
                {
                    gridOutline_Container.GetChild(i).gameObject.SetActive(false);
                }
            }
            outlinedGridCoordinates.Clear();
            outlinedGridColors.Clear();
        }
        #endregion

        #region Magic
        /// <summary>
        /// Runs as many link ticks per frame as the elapsed time covers, and carries the leftover
        /// milliseconds into the next frame.
        /// </summary>
        protected IEnumerator ExecutionLoop()
        {
            while(true)
            {
                // calculate how much time we should take this frame, and whether any time should remain
                int thisTickTarget_MS = (int)(tickTime * 1000);
                // Worked example at 60 ticks: 1000/60 is truncated to 16 ms per tick. A 35 ms
                // frame with no carry gives 2 ticks and a 3 ms remainder.
                int totalTargetMS = (int)(Time.deltaTime * 1000) + overflow_MS;
                int thisTickTotal = totalTargetMS / thisTickTarget_MS;
                int newOverflow_MS = totalTargetMS % thisTickTarget_MS;

                for (int t = 0; t < thisTickTotal; t++)
                {
                    ExecuteQueuedLinks();
                }
                // The remainder is saved only after the ticks have run, so a slow frame produces
                // several ticks rather than losing time.
                overflow_MS = newOverflow_MS;

                yield return new WaitForEndOfFrame();
            }
        }
        /// <summary>
        /// Runs one tick: every link queued so far finalizes its signal.
        /// </summary>
        protected void ExecuteQueuedLinks()
        {
            // The queue is copied and cleared before anything runs, so links queued during this
            // pass wait for the next tick instead of changing the list being iterated.
            List<MLink> linksToExecute = new List<MLink>();
            linksToExecute.AddRange(queuedLinks);
            queuedLinks.Clear();

            for (int l = 0; l < linksToExecute.Count; l++)
            {
                if (linksToExecute[l] != null)
                {
                    linksToExecute[l].FinalizeExecutionSignal();
                }
            }
        }
        /// <summary>
        /// Adds a link to the next tick; a link already waiting is not added twice, and a warning
        /// is logged instead.
        /// </summary>
        public void QueueLinkExecution(MLink link)
        {
            if (queuedLinks.Contains(link))
            {
                Debug.LogWarning("QueuedLinks already contains this link!");
                return;
            }

            queuedLinks.Add(link);
        }

        /// <summary>
        /// Milliseconds left over from earlier frames that were not enough for a whole tick.
        /// </summary>
        protected int overflow_MS = 0;
        protected List<MLink> queuedLinks = new List<MLink>();
        /// <summary>
        /// Maps the six variable classes to codes 0–5; IntToVariableType is its inverse, so both
        /// must change together. A null type gives -1, and an unknown type gives -1 with a warning.
        /// </summary>
        public int VariableTypeToInt(Type type)
        {
            if (type == null)
            {
                return -1;
            }

            // Conditional
            if (type == typeof(MVariable_Conditional))
            {
                return 0;
            }
            // Number
            else if (type == typeof(MVariable_Number))
            {
                return 1;
            }
            // Text
            else if (type == typeof(MVariable_Text))
            {
                return 2;
            }
            // Percentage
            else if (type == typeof(MVariable_Percentage))
            {
                return 3;
            }
            // Color
            else if (type == typeof(MVariable_Color))
            {
                return 4;
            }
            // Dynamic
            else if (type == typeof(MVariable_Dynamic))
            {
                return 5;
            }

            Debug.LogWarning("VariableTypeToInt: could not find int for type '" + type + "'");
            return -1;
        }
        /// <summary>
        /// Returns the variable class for codes 0–5; any other code logs a warning and returns
        /// null.
        /// </summary>
        public Type IntToVariableType(int n)
        {
            switch (n)
            {
                case 0:
                    // Conditional
                    return typeof(MVariable_Conditional);
                case 1:
                    // Number
                    return typeof(MVariable_Number);
                case 2:
                    // Text
                    return typeof(MVariable_Text);
                case 3:
                    // Percentage
                    return typeof(MVariable_Percentage);
                case 4:
                    // Color
                    return typeof(MVariable_Color);
                case 5:
                    // Dynamic
                    return typeof(MVariable_Dynamic);
            }

            Debug.LogWarning("IntToVariableType: could not find type for int '" + n + "'");
            return null;
        }
        #endregion

        #region Computer Management
        public Computer computer { get; set; }
        public bool editingComputer { get; set; }
        public bool computerJustClosed { get; set; }
        /// <summary>
        /// Enters the computer view: frees the cursor, locks player movement and looking, narrows
        /// the field of view, hides the arms, makes interaction raycast from the mouse, and
        /// restores the computer's saved zoom and pan.
        /// </summary>
        public void OpenComputer(Computer _computer)
        {
            // Ignored for 0.1 s after a close, so the press that just closed the view cannot
            // reopen it.
            if (computerJustClosed)
            {
                return;
            }
            computer = _computer;
            editingComputer = true;

            HUDSystem.Instance.pCrosshairIsActive = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            PlayerMovement.Instance.canMove = false;
            PlayerMovement.Instance.canJump = false;
            PlayerCamera.Instance.canLook = false;
            PlayerCamera.Instance.OverrideFOV(40f);
            PlayerCamera.Instance.CapturePreOverrideRotation();
            ArmController.Instance.HideArms();
            InteractionManager.Instance.raycastFromMouse = true;

            currentZoomDelta = _computer.lastEdit_Zoom;

            // Panning is limited to the grid's size divided by 2.5 on each axis. For example, 20
            // cells of 0.1 units gives ±0.8.
            maxCameraOffset_X = (_computer.pGridDimensions.x * Computer.gridUnitSize) / 2.5f;
            maxCameraOffset_Y = (_computer.pGridDimensions.y * Computer.gridUnitSize) / 2.5f;
            currentCameraOffset_X = _computer.lastEdit_CameraX;
            currentCameraOffset_Y = _computer.lastEdit_CameraY;

            // Puts the camera at its target straight away instead of easing in from the player's
            // head; this call also applies one step of keyboard panning.
            PlayerCamera.Instance.OverrideCameraTransform(GetCamTargetPos(), computer.cameraPoint.rotation);

            if (onComputerViewToggled != null) { onComputerViewToggled(true); }
        }
        /// <summary>
        /// Leaves the computer view: resolves any drag, saves zoom and pan back onto the computer,
        /// clears the computer reference, and restores normal player control and camera.
        /// </summary>
        public void CloseComputer()
        {
            // A block still being dragged is put down while the computer reference is valid.
            if (isDragging)
            {
                EndDrag();
            }
            // The saved values are written before computer is cleared, because nothing can reach
            // the computer after that.
            computer.OnComputerEditEnd();
            computer.lastEdit_Zoom = currentZoomDelta;
            computer.lastEdit_CameraX = currentCameraOffset_X;
            computer.lastEdit_CameraY = currentCameraOffset_Y;
            computer = null;
            editingComputer = false;

            HUDSystem.Instance.pCrosshairIsActive = true;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            PlayerMovement.Instance.canMove = true;
            PlayerMovement.Instance.canJump = true;
            PlayerCamera.Instance.canLook = true;
            PlayerCamera.Instance.CancelFOVOverride();
            PlayerCamera.Instance.CancelCameraOverride();
            ArmController.Instance.ShowArms();
            InteractionManager.Instance.raycastFromMouse = false;
            // Starts the short debounce that OpenComputer checks; CloseDebounce clears it 0.1 s
            // later.
            computerJustClosed = true;
            Invoke(nameof(CloseDebounce), 0.1f);

            if (onComputerViewToggled != null) { onComputerViewToggled(false); }
        }
        protected void CloseDebounce()
        {
            computerJustClosed = false;
        }
        #endregion
    }

    /// <summary>
    /// Text message attached to a function or a variable, shown for remainingLife seconds in the
    /// colour messageColor.
    /// </summary>
    public class ProgrammingMessage
    {
        public string messageText;
        public float remainingLife;
        public Color32 messageColor;
        public MFunction ownerFunction;
        public MVariableBase ownerVar;
        
        /// <summary>
        /// Anchors the message to the function's model when there is an owner function, and to the
        /// variable's model otherwise.
        /// </summary>
        public Transform transform
        {
            get
            {
                if(ownerFunction != null)
                {
                    return ownerFunction.pFunctionModel.transform;
                }
                else
                {
                    return ownerVar.pVariableModel.transform;
                }
            }
        }

        /// <summary>
        /// Coroutine that has to be started by a MonoBehaviour: it registers the message with
        /// ProgrammingVisuals, counts down each frame, then removes the message from its owner and
        /// from the visuals list.
        /// </summary>
        public IEnumerator Process()
        {
            ProgrammingVisuals.Instance.messages.Add(this);

            // A starting life of 0 still runs one frame; a negative starting life skips the loop,
            // so the message is added and removed at once.
            while(remainingLife >= 0f)
            {
                yield return new WaitForEndOfFrame();
                remainingLife -= Time.deltaTime;
                // On expiry, the message is detached from its owners so their message lists no
                // longer hold it.
                if(remainingLife <= 0)
                {
                    if(ownerFunction != null)
                    {
                        ownerFunction.messages.Remove(this);
                        ownerFunction = null;
                    }

                    if(ownerVar != null)
                    {
                        ownerVar.messages.Remove(this);
                        ownerVar = null;
                    }
                    break;
                }
            }

            ProgrammingVisuals.Instance.messages.Remove(this);
        }
    }
}
