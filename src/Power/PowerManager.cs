/*
 * Lets the local player run a power line from one power node to another. Each frame it previews
 * the line as a sagging chain of pooled segments, and it creates the real line on every client
 * through Photon RPCs. StartPowerLine records the start node. LateUpdate then calls
 * UpdateTempPowerLine, which places the free end, sets tempLineValid and lays out segments from
 * GetCatenaryPoints. Update reads the mouse to cancel, or to call FinishPowerLine, which spends
 * one copper wire and sends CreatePowerLine_Networked to all clients; because Update runs before
 * LateUpdate, the validity it tests is the one computed in the previous frame. The same curve code
 * positions ghost lines, and the class also drives the hover power-info panel, saves and loads
 * lines, and streams existing lines to a joining client in batches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Game.Audio;
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.Interaction;
using Game.InventoryFramework;
using Game.Networking;
using Game.Player;
using Game.Saving;
using Game.Settings;
using Game.UI;
using Game.Utilities;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Power
{
    /// <summary>
    /// Reached through Singleton&lt;PowerManager&gt;.Instance. A single instance holds all preview
    /// state, and StartPowerLine refuses to start while creatingPowerLine is set, so only one line
    /// can be under construction at a time.
    /// </summary>
    public class PowerManager : Singleton<PowerManager>
    {
        [Header("References")]
        [SerializeField]
        protected Transform powerLineContainer;
        /// <summary>
        /// Parent of the preview segments; switching this one object on or off shows or hides the
        /// whole preview at once.
        /// </summary>
        [SerializeField]
        protected Transform tempPowerLineContainer;
        [SerializeField]
        protected ParticleSystem sparkParticles;
        [SerializeField]
        protected Material powerLineMat;
        [SerializeField]
        protected Material powerLineMat_Red;
        /// <summary>
        /// A non-empty activeCollisions set marks the preview as obstructed. Cancelling and
        /// finishing both clear it, so a contact left over from one line cannot block the next.
        /// </summary>
        [SerializeField]
        protected PowerLineCollisionTracker colTracker;
        /// <summary>
        /// Panel that LateUpdate places above a hovered node and UpdatePowerInfo fills with text
        /// and colour.
        /// </summary>
        [SerializeField]
        protected RectTransform powerInfoContainer;
        [SerializeField]
        protected Text titleText;
        [SerializeField]
        protected TMPro.TextMeshProUGUI amountText;
        [SerializeField]
        protected Image bandImg;
        /// <summary>
        /// Every RPC in this class goes through this view; the string names passed to RPC refer to
        /// the [PunRPC] methods below.
        /// </summary>
        [SerializeField]
        protected PhotonView photonView;
        [SerializeField]
        protected AudioSource sparksAudio;
        [Header("Prefabs")]
        [SerializeField]
        protected GameObject powerLinePrefab;
        [SerializeField]
        protected GameObject powerLineSegmentPrefab;
        /// <summary>
        /// Layers the preview's aim ray can hit; a hit pins the free end of the line to that
        /// surface.
        /// </summary>
        [Header("Settings")]
        [SerializeField]
        protected LayerMask powerLineSettingMask;
        public Transform pPowerLineContainer
        {
            get => powerLineContainer;
        }
        public PhotonView pPhotonView
        {
            get => photonView;
        }
        public GameObject pPowerLineSegmentPrefab
        {
            get => powerLineSegmentPrefab;
        }

        /// <summary>
        /// Node the line under construction starts from; set by StartPowerLine and cleared by
        /// cancelling or finishing.
        /// </summary>
        protected PowerNode startPowerNode;

        /// <summary>
        /// Distance from the camera to the start node, captured when creation begins; it sets how
        /// far ahead of the camera the free end floats and how far the aim ray reaches.
        /// </summary>
        protected float tempPowerLineDist;

        public bool creatingPowerLine { protected set; get; }
        protected bool bounce;
        /// <summary>
        /// Written by UpdateTempPowerLine during LateUpdate and read by the next frame's Update to
        /// decide whether a click may finish the line.
        /// </summary>
        protected bool tempLineValid;
        /// <summary>
        /// HUD message shown while the preview is invalid; when both checks fail, the obstruction
        /// text is assigned last and replaces the length text.
        /// </summary>
        protected string invalidityReason = string.Empty;

        [HideInInspector]
        public bool deferNetworkUpdates;

        /// <summary>
        /// Each entry is re-sent to a joining client by PushPowerLinesToClient_Staggered.
        /// </summary>
        public List<PowerLine> powerLines = new List<PowerLine>();

        /// <summary>
        /// Pool of maxSegmentCount preview segments, created once in Start and repositioned every
        /// frame rather than rebuilt.
        /// </summary>
        protected List<Transform> tempPowerLineSegments = new List<Transform>();

        public static float lineWidth = .03f;
        /// <summary>
        /// Used in three places: as the validity limit for a preview, in the slack formula of
        /// GetCatenaryPoints, and to scale the segment count.
        /// </summary>
        public static float maxLineLength = 50.0f;

        /// <summary>
        /// A line gets between minSegmentCount and maxSegmentCount segments, more for longer spans;
        /// the preview pool holds maxSegmentCount, so the longest line still fits.
        /// </summary>
        public static int minSegmentCount = 4;
        public static int maxSegmentCount = 9;

        /// <summary>
        /// Set by a successful FinishPowerLine during Update and cleared at the end of the same
        /// frame's LateUpdate, so it stays true only for the rest of that frame.
        /// </summary>
        [HideInInspector]
        public bool justCreatedPowerLine;

        public PowerNode pStartPowerNode
        {
            get => startPowerNode;
        }

        protected bool powerLinesReplicated;

        protected override void Awake()
        {
            base.Awake();
            creatingPowerLine = false;
        }

        protected virtual void Start()
        {
            // Pre-builds the preview segments on the Ignore Raycast layer so default raycasts,
            // including the aim ray, pass through them. They start hidden, and PositionSegments
            // activates only as many as a line needs.
            for (int i = 0; i < maxSegmentCount; i++)
            {
                Transform newSeg = Instantiate(powerLineSegmentPrefab, tempPowerLineContainer).transform;
                tempPowerLineSegments.Add(newSeg);
                tempPowerLineSegments[tempPowerLineSegments.Count - 1].gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
                tempPowerLineSegments[tempPowerLineSegments.Count - 1].gameObject.SetActive(false);
            }
        }

        protected virtual void Update()
        {
            if (creatingPowerLine)
            {
                // Abandons creation if interacting is no longer allowed, the start node is gone,
                // or the player has died.
                if (!Singleton<InteractionManager>.Instance.CanInteractWhileUsingEquippedItem() || startPowerNode == null
                    || Singleton<PlayerHealth>.Instance.isDead)
                {
                    CancelPowerLine();
                    return;
                }
                // Right click cancels only when nothing interactable is hovered.
                if (Input.GetMouseButtonDown(1))
                {
                    if (Singleton<InteractionManager>.Instance.pHoveredInteractableObject == null)
                    {
                        CancelPowerLine();
                    }
                }
                // A left click finishes the line only if all of these hold: no inventory or pause
                // menu is open, the hovered object belongs to a different node that
                // CanNodesBeLinked accepts, and the preview was valid. FinishPowerLine still
                // checks for copper wire.
                if (Input.GetMouseButtonDown(0) && !Singleton<Inventory>.Instance.isOpen && !Singleton<PauseMenu>.Instance.pIsPaused
                    && Singleton<InteractionManager>.Instance.pHoveredInteractableObject != null
                    && tempLineValid && Singleton<InteractionManager>.Instance.pHoveredInteractableObject.gameObject.GetComponentInParent<PowerNode>() != null
                    && Singleton<InteractionManager>.Instance.pHoveredInteractableObject.gameObject.GetComponentInParent<PowerNode>() != startPowerNode
                    && CanNodesBeLinked(startPowerNode, Singleton<InteractionManager>.Instance.pHoveredInteractableObject.gameObject.GetComponentInParent<PowerNode>())
                    && tempLineValid)
                {
                    FinishPowerLine(Singleton<InteractionManager>.Instance.pHoveredInteractableObject.gameObject.GetComponentInParent<PowerNode>());
                }

                // Tints every preview segment red while the preview is invalid; the state used is
                // the one left by the previous LateUpdate.
                if (tempLineValid)
                {
                    SetSegmentsMat(powerLineMat);
                }
                else
                {
                    SetSegmentsMat(powerLineMat_Red);
                }
            }
        }

        protected void LateUpdate()
        {
            bool displayInfo = false;

            // Returns before touching the panel or the preview when no InteractionManager exists
            // yet.
            if(!Singleton<InteractionManager>.InstanceExists){
                return;
            }

            // The panel is shown only for a hovered node whose power object asks to display its
            // info.
            if (Singleton<InteractionManager>.Instance.CanInteractWhileUsingEquippedItem() && Singleton<InteractionManager>.Instance.pHoveredInteractableObject != null)
            {
                PowerNode hoveredNode = Singleton<InteractionManager>.Instance.pHoveredInteractableObject.gameObject.GetComponentInParent<PowerNode>();
                if (hoveredNode != null && hoveredNode.pPowerObj != null && hoveredNode.pPowerObj.pDisplayPowerInfo)
                {
                    displayInfo = true;

                    // The panel's screen offset shrinks with distance and grows with canvas scale.
                    // At 2 m and scaleFactor 1 it sits 80 px above the node with scale 0.7; at 4 m
                    // it sits 40 px above with scale 0.35.
                    float camDist = Vector3.Distance(Singleton<PlayerCamera>.Instance.pCameraTransform.position, hoveredNode.transform.position);
                    powerInfoContainer.position = Singleton<PlayerCamera>.Instance.pPlayerCam.WorldToScreenPoint(hoveredNode.transform.position)
                        + new Vector3(0, 160f / (camDist / Singleton<HUDSystem>.Instance.pCanvas.scaleFactor), 0);

                    float scale = 1.4f / camDist;
                    powerInfoContainer.localScale = new Vector3(scale, scale, 1f);

                    UpdatePowerInfo(hoveredNode.pPowerObj);
                }
            }

            // Toggles the panel only when its state changes, which hides it on any frame without
            // an eligible hovered node.
            if (powerInfoContainer.gameObject.activeSelf != displayInfo)
            {
                powerInfoContainer.gameObject.SetActive(displayInfo);
            }

            if (creatingPowerLine)
            {
                // The hint text is the same either way; only its colour shows whether the
                // inventory holds any copper wire.
                if (Singleton<Inventory>.Instance.GetAmountOfObject("Components/CopperWire/CopperWire") > 0)
                {
                    Singleton<HUDSystem>.Instance.ShowUpperActionText("Requires 1 copper wire", new Color32(75, 225, 50, 255));
                }
                else
                {
                    Singleton<HUDSystem>.Instance.ShowUpperActionText("Requires 1 copper wire", new Color32(250, 65, 65, 255));
                }

                // The validity this sets is what the next frame's Update tests before allowing a
                // finishing click.
                UpdateTempPowerLine();
            }

            // Cleared last, after everything that runs in LateUpdate this frame.
            justCreatedPowerLine = false;
        }

        /// <summary>
        /// Fills the panel for one power object. The consumption mode is checked first and the
        /// production mode second, so when a production branch applies, its text and colour replace
        /// what the consumption branch wrote. An inactive object always shows Inactive and zero.
        /// </summary>
        protected void UpdatePowerInfo(PowerObject obj)
        {
            if (obj.isActive)
            {
                if (obj.pConsumptionMode == PowerConsumptionMode.Static)
                {
                    if (obj.consumptionMet)
                    {
                        bandImg.color = new Color32(255, 155, 35, 255);
                        titleText.text = "Using";
                    }
                    else
                    {
                        bandImg.color = new Color32(255, 100, 35, 255);
                        titleText.text = "Requires";
                    }

                    amountText.text = "" + obj.pConsumption + "<sprite=\"PowerIcon_Text\" index=0>/ hour";
                }
                else if (obj.pConsumptionMode == PowerConsumptionMode.Dynamic)
                {
                    if (obj.consumptionMet)
                    {
                        bandImg.color = new Color32(255, 155, 35, 255);
                        titleText.text = "Using";
                    }
                    else
                    {
                        bandImg.color = new Color32(150, 150, 150, 255);
                        titleText.text = "Inactive";
                        amountText.text = "0<sprite=\"PowerIcon_Text\" index=0>/ hour";
                    }

                    amountText.text = "" + obj.pProvidedConsumption + "<sprite=\"PowerIcon_Text\" index=0>/ hour";
                }


                // Static production always overwrites all three fields.
                if (obj.pProductionMode == PowerProductionMode.Static)
                {
                    bandImg.color = new Color32(0, 145, 255, 255);
                    titleText.text = "Producing";
                    amountText.text = "" + obj.pProduction + "<sprite=\"PowerIcon_Text\" index=0>/ hour";
                }
                else if (obj.pProductionMode == PowerProductionMode.Dynamic)
                {
                    // Dynamic production shows the utilized amount when it is above zero. With
                    // none utilized, it falls back to Inactive only when the provided consumption
                    // is also zero; otherwise the consumption text stays.
                    if (obj.pUtilizedProduction > 0)
                    {
                        bandImg.color = new Color32(0, 145, 255, 255);
                        titleText.text = "Producing";
                        amountText.text = "" + obj.pUtilizedProduction + "<sprite=\"PowerIcon_Text\" index=0>/ hour";
                    }
                    else
                    {
                        if (obj.pProvidedConsumption == 0)
                        {
                            bandImg.color = new Color32(150, 150, 150, 255);
                            titleText.text = "Inactive";
                            amountText.text = "0<sprite=\"PowerIcon_Text\" index=0>/ hour";
                        }
                    }
                }
            }
            else
            {
                bandImg.color = new Color32(150, 150, 150, 255);
                titleText.text = "Inactive";
                amountText.text = "0<sprite=\"PowerIcon_Text\" index=0>/ hour";
            }

        }

        /// <summary>
        /// Begins a line from startNode; a call made while a line is already being made is ignored.
        /// </summary>
        public void StartPowerLine(PowerNode startNode)
        {
            if (creatingPowerLine)
            {
                return;
            }

            tempPowerLineContainer.gameObject.SetActive(true);
            // Fixing this distance now keeps the free end at the same depth in front of the camera
            // while the player moves or turns.
            tempPowerLineDist = Vector3.Distance(Singleton<Player.PlayerCamera>.Instance.transform.position,
                startNode.transform.position);
            startPowerNode = startNode;
            creatingPowerLine = true;
            Singleton<AudioManager>.Instance.PlayEffectSound_Networked(startNode.transform.position,
                "High_Voltage_Spark_Light_01", 0.06f, 0.9f, 1.0f, 50.0f);
            bounce = false;
        }

        /// <summary>
        /// Ends creation without building a line or spending wire.
        /// </summary>
        protected void CancelPowerLine()
        {
            tempPowerLineContainer.gameObject.SetActive(false);
            startPowerNode = null;
            creatingPowerLine = false;
            colTracker.ClearCollisions();
        }

        /// <summary>
        /// Completes the line to endNode. With no copper wire it returns before changing anything,
        /// so the preview stays active and the player can still cancel or retry.
        /// </summary>
        protected void FinishPowerLine(PowerNode endNode)
        {
            if (Singleton<Inventory>.Instance.GetAmountOfObject("Components/CopperWire/CopperWire") == 0)
            {
                return;
            }

            Debug.Log("Finish power line");

            // Creation state is dropped before the start-node check, so a missing start node still
            // ends creation.
            tempPowerLineContainer.gameObject.SetActive(false);
            creatingPowerLine = false;
            colTracker.ClearCollisions();

            if (startPowerNode == null)
            {
                Debug.LogWarning("Start node null");
                return;
            }

            Singleton<AudioManager>.Instance.PlayEffectSound(endNode.transform.position,
                "Electrical_Wall_Outlet_Plug_In_Two_Prong_Cord_Into_Outlet_Medium_01", 0.05f, 1.5f, 1.0f, 50.0f, RpcTarget.All);

            // The wire is removed only from this player's inventory, before the RPC goes out.
            Singleton<Inventory>.Instance.RemoveAmountOfObject("Components/CopperWire/CopperWire", 1);

            // The GUID is generated once here and sent with the RPC, so every client's copy of the
            // line carries the same id.
            string guid = Singleton<GUIDManager>.Instance.GenerateUniqueGUID().ToString();
            // Each node is sent as the ViewID of its parent PlaceableObject plus the node's index
            // in that object's pPowerNodes array. Array.IndexOf gives -1 for a node not in the
            // array, and the receiver rejects negative indices. RpcTarget.All includes this
            // client, so the local line is also built by the RPC.
            photonView.RPC("CreatePowerLine_Networked", RpcTarget.All, startPowerNode.GetComponentInParent<PlaceableObject>().pView.ViewID,
                Array.IndexOf(startPowerNode.GetComponentInParent<PlaceableObject>().pPowerNodes, startPowerNode),
                endNode.GetComponentInParent<PlaceableObject>().pView.ViewID,
                Array.IndexOf(endNode.GetComponentInParent<PlaceableObject>().pPowerNodes, endNode),
                guid);
            startPowerNode = null;
            justCreatedPowerLine = true;
        }

        /// <summary>
        /// Runs on each receiving client. It resolves both objects by ViewID, checks that both have
        /// power-node arrays, that both indices are in range and that both nodes exist, then
        /// instantiates the line prefab under powerLineContainer. Any failed check returns without
        /// creating anything.
        /// </summary>
        [PunRPC]
        protected void CreatePowerLine_Networked(int obj1_ID, int obj1NodeIndex, int obj2_ID, int obj2NodeIndex, string guid)
        {
            if (PhotonView.Find(obj1_ID) == null)
            {
                Debug.LogWarning("CreatePowerLine_Networked: couldn't find object");
                return;
            }
            if (PhotonView.Find(obj2_ID) == null)
            {
                Debug.LogWarning("CreatePowerLine_Networked: couldn't find object");
                return;
            }

            GameObject obj1 = PhotonView.Find(obj1_ID).gameObject;
            GameObject obj2 = PhotonView.Find(obj2_ID).gameObject;

            if(obj1 == null || obj2 == null)
            {
                return;
            }

            PlaceableObject placeable1 = obj1.GetComponent<PlaceableObject>();
            PlaceableObject placeable2 = obj2.GetComponent<PlaceableObject>();

            if (placeable1 == null || placeable2 == null || placeable1.pPowerNodes == null || placeable2.pPowerNodes == null)
            {
                Debug.LogWarning("CreatePowerLine_Networked: object has no power nodes");
                return;
            }

            if (obj1NodeIndex < 0 || obj1NodeIndex >= placeable1.pPowerNodes.Length
                || obj2NodeIndex < 0 || obj2NodeIndex >= placeable2.pPowerNodes.Length)
            {
                Debug.LogWarning("CreatePowerLine_Networked: power node index is not valid.");
                return;
            }

            PowerNode node1 = placeable1.pPowerNodes[obj1NodeIndex];
            PowerNode node2 = placeable2.pPowerNodes[obj2NodeIndex];

            if (node1 == null || node2 == null)
            {
                Debug.LogWarning("CreatePowerLine_Networked: power node not found.");
                return;
            }

            // Hands the two nodes to the new line, then applies the id chosen by the sender.
            PowerLine newLine = Instantiate(powerLinePrefab, powerLineContainer).GetComponent<PowerLine>();
            newLine.SetNodes(node1, node2);
            newLine.SetGUID(guid);
        }

		/// <summary>
		/// Rebuilds the preview for one frame: it picks the free end, checks length and
		/// obstruction, drives the spark effects, and lays the segments along a hanging curve. It
		/// cancels creation if the start node has disappeared.
		/// </summary>
		protected void UpdateTempPowerLine()
        {
            if (startPowerNode == null)
            {
                Debug.LogWarning("Start power node null");
                CancelPowerLine();
                return;
            }

            // Assumed valid at the start of each frame; the checks below can only clear it.
            tempLineValid = true;
            // The default free end is a point tempPowerLineDist straight ahead of the camera. If
            // the aim ray meets a surface on powerLineSettingMask first, the end is pulled in to
            // the hit point. Trigger colliders are ignored.
            Vector3 endPosition = Singleton<PlayerCamera>.Instance.transform.TransformPoint(0, 0, tempPowerLineDist);

            if (Physics.Raycast(Singleton<PlayerCamera>.Instance.transform.position, Singleton<PlayerCamera>.Instance.transform.forward,
                out RaycastHit hit, tempPowerLineDist, (int)powerLineSettingMask, QueryTriggerInteraction.Ignore))
            {
                endPosition = hit.point;
            }

            // Length is measured from the start node's connection point, not from the camera.
            float lineLength = Vector3.Distance(startPowerNode.GetConnectionPoint(), endPosition);

            bool connectingToNode = false;
            // With nothing hovered, the HUD shows the cancel hint; a hovered object that is not a
            // linkable node leaves the free end where the ray put it.
            if (Singleton<InteractionManager>.Instance.pHoveredInteractableObject == null)
            {
                if (!Singleton<Inventory>.Instance.isOpen)
                {
                    Singleton<HUDSystem>.Instance.pActionText.text = "Right click to cancel";
                    Singleton<HUDSystem>.Instance.pActionText.enabled = true;
                }
            }
            else if (Singleton<InteractionManager>.Instance.pHoveredInteractableObject.gameObject.GetComponentInParent<PowerNode>() != null
                && CanNodesBeLinked(startPowerNode, Singleton<InteractionManager>.Instance.pHoveredInteractableObject.gameObject.GetComponentInParent<PowerNode>()))
            {
                // Snaps the free end to the hovered node's connection point, so the preview ends
                // where the real line would.
                endPosition = Singleton<InteractionManager>.Instance.pHoveredInteractableObject.gameObject.GetComponentInParent<PowerNode>().GetConnectionPoint();
                lineLength = Vector3.Distance(startPowerNode.GetConnectionPoint(),
                    Singleton<InteractionManager>.Instance.pHoveredInteractableObject.gameObject.GetComponentInParent<PowerNode>().GetConnectionPoint());
                connectingToNode = true;
            }

            // Sparks and their sound run only while the end is loose, and stop once it rests on a
            // linkable node.
            if (connectingToNode)
            {
                if (sparkParticles.isEmitting)
                {
                    sparkParticles.Stop();
                }

                if (sparksAudio.isPlaying)
                {
                    sparksAudio.Stop();
                }
            }
            else
            {
                if (!sparkParticles.isEmitting)
                {
                    sparkParticles.Play();
                }

                // Volume follows the effects setting on a 0 to 100 scale: 100 gives 0.035 and 50
                // gives 0.0175.
                sparksAudio.volume = 0.035f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
                if (!sparksAudio.isPlaying)
                {
                    sparksAudio.Play();
                }
            }


            // For example, a 60 m span fails here even when nothing blocks it.
            if (lineLength > maxLineLength)
            {
                tempLineValid = false;
                invalidityReason = "Power line too long (50m max)";
            }

            // Any collision the tracker still holds marks the preview as obstructed.
            if (colTracker.activeCollisions.Count > 0)
            {
                tempLineValid = false;
                invalidityReason = "Power line obstructed";
            }

            if (!tempLineValid)
            {
                Singleton<HUDSystem>.Instance.pActionText.text = invalidityReason;
                Singleton<HUDSystem>.Instance.pActionText.enabled = true;
            }

            // Sparks sit on the last curve point, which is the free end.
            List<Vector3> points = GetCatenaryPoints(startPowerNode.GetConnectionPoint(), endPosition);
            PositionSegments(points, tempPowerLineSegments);

            sparkParticles.transform.position = points[points.Count - 1];
        }

        /// <summary>
        /// Lays any segment list along a sagging curve between two world points;
        /// CreateGhostPowerLine uses it for display-only lines.
        /// </summary>
        public void PositionPowerLine(Vector3 startPoint, Vector3 endPoint, List<Transform> segments)
        {
            List<Vector3> points = GetCatenaryPoints(startPoint, endPoint);
            PositionSegments(points, segments);
        }

        protected void SetSegmentsMat(Material mat)
        {
            for (int i = 0; i < tempPowerLineSegments.Count; i++)
            {
                tempPowerLineSegments[i].GetComponent<MeshRenderer>().material = mat;
            }
        }

        /// <summary>
        /// Places one segment per consecutive pair of points: centred at their midpoint, its up
        /// axis along the pair, and its local Y scale set to half their distance. Segments beyond
        /// the number of pairs are hidden. The loop runs over the preview pool's count, which Start
        /// makes maxSegmentCount, the same number CreateGhostPowerLine builds.
        /// </summary>
        protected void PositionSegments(List<Vector3> points, List<Transform> segments)
        {
            //Position new segments
            for (int i = 0; i < tempPowerLineSegments.Count; i++)
            {
                if (points.Count > i + 1)
                {
                    segments[i].transform.position = (points[i] + points[i + 1]) / 2.0f;
                    segments[i].transform.up = points[i + 1] - points[i];
                    segments[i].localScale = new Vector3(segments[i].localScale.x, Vector3.Distance(points[i],
                        points[i + 1]) / 2.0f, segments[i].localScale.z);
                    segments[i].gameObject.SetActive(true);
                }
                else
                {
                    segments[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Builds a display-only copy of a line. The PowerLine component is destroyed so the object
        /// is only geometry, and it receives a full set of segments on the Ignore Raycast layer
        /// before they are positioned between pos1 and pos2.
        /// </summary>
        public Transform CreateGhostPowerLine(Vector3 pos1, Vector3 pos2)
        {
            Transform newLine = Instantiate(powerLinePrefab).transform;
            Destroy(newLine.GetComponent<PowerLine>());

            List<Transform> line = new List<Transform>();
            for (int i = 0; i < maxSegmentCount; i++)
            {
                Transform newSeg = Instantiate(powerLineSegmentPrefab, newLine.transform).transform;
                line.Add(newSeg);
                newSeg.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
            }

            PositionPowerLine(pos1, pos2, line);

            return newLine;
        }

        /// <summary>
        /// Returns world points along a hanging cable from startPoint to endPoint. It chooses a
        /// cable length slightly longer than the span, solves the catenary through both ends in a
        /// vertical plane, and samples it at equal horizontal steps.
        /// </summary>
        public List<Vector3> GetCatenaryPoints(Vector3 startPoint, Vector3 endPoint)
        {
            Vector3 realStartPoint = startPoint;
            Vector3 realEndPoint = endPoint;
            List<Vector3> points = new List<Vector3>();
            float minRatio = 0.015f;
            // Slack factor: 1.015 minus 0.015 times (span / maxLineLength) to the power 0.05,
            // clamped to 1.0001 through 1.015, then multiplied by the span to give the cable
            // length L. A 10 m span gives about 1.00116, a cable of about 10.012 m. A 50 m span
            // gives 1.0, which clamps to 1.0001, so shorter lines carry proportionally more slack.
            float lengthRatio = 1.0f + minRatio - minRatio * Mathf.Pow(Vector3.Distance(startPoint, endPoint) / maxLineLength, .05f);
            lengthRatio = Mathf.Clamp(lengthRatio, 1.0001f, 1.0f + minRatio);
            lengthRatio *= Vector3.Distance(startPoint, endPoint);
            // Horizontal direction from start to end, used later to map the 2D solution back into
            // the world.
            Vector3 forwardDir = endPoint - startPoint;
            forwardDir.y = 0;
            forwardDir = forwardDir.normalized;

            // Recasts the problem in the vertical plane: the start moves to the origin, end.x
            // becomes the horizontal distance D, and end.y becomes the height difference h.
            endPoint.y -= startPoint.y;
            endPoint.x = Vector3.Distance(new Vector3(startPoint.x, 0, startPoint.z),
                new Vector3(endPoint.x, 0, endPoint.z));
            startPoint = Vector3.zero;

            //start catenary equation
            int iterCount = 0;
            // Search step grows with the square of the span, using at least 1 m: 0.01 for spans up
            // to 1 m, 1 for 10 m, and 25 for 50 m.
            float incAmount = .01f * Mathf.Pow(Mathf.Clamp(Vector3.Distance(realStartPoint, realEndPoint), 1, float.MaxValue), 2);
            // Here x is the catenary parameter a. Starting at 1 and stepping upward, the loop
            // finds the first a where sqrt(L² − h²) ≥ 2a·sinh(D/2a). The right side falls toward D
            // as a grows, and the left side exceeds D whenever the slack factor is above 1, so the
            // loop ends.
            float x = 1;
            do
            {
                x += incAmount;
                iterCount++;
            } while (Mathf.Sqrt(Mathf.Pow(lengthRatio, 2) - Mathf.Pow(endPoint.y - startPoint.y, 2)) < 2 * x * Math.Sinh((endPoint.x - startPoint.x) / (2 * x)));

            // Bisects the last step's bracket until it is narrower than 0.001. While 2a·sinh(D/2a)
            // still exceeds the target, a is too small, so min moves up; otherwise max moves down.
            iterCount = 0;
            float minDifference = .001f;
            float min = x - incAmount;
            float max = x;
            float mid;
            do
            {
                iterCount++;
                mid = (min + max) / 2.0f;
                if (Mathf.Sqrt(Mathf.Pow(lengthRatio, 2) - Mathf.Pow(endPoint.y - startPoint.y, 2)) < 2 * mid * Math.Sinh((endPoint.x - startPoint.x) / (2 * mid)))
                {
                    min = mid;
                }
                else
                {
                    max = mid;
                }
            } while (max - min > minDifference);

            x = mid;

            // c1 and c2 shift the curve y = a·cosh((x − c1)/a) + c2 so that it passes through both
            // ends. c1 uses ln((L + h)/(L − h)), and c2 uses L times the cosh/sinh ratio of D/2a.
            float c1 = (startPoint.x + endPoint.x - x * Mathf.Log((lengthRatio + endPoint.y - startPoint.y)/(lengthRatio - endPoint.y + startPoint.y))) / 2.0f;
            float coshVar = (float)(Math.Cosh((endPoint.x - startPoint.x) / (2.0 * x)) / Math.Sinh((endPoint.x - startPoint.x) / (2.0 * x)));
            float c2 = (startPoint.y + endPoint.y - lengthRatio * coshVar) / 2.0f;
            //end catenary equation

            int segmentCount = minSegmentCount + (int)((maxSegmentCount - minSegmentCount)
                * Mathf.Clamp(Vector3.Distance(realStartPoint, realEndPoint) / maxLineLength, 0.0f, 1.0f));

            // The segment count above is 4 plus the truncated value of 5 × min(span/50, 1): 10 m
            // gives 5, 25 m gives 6, and 50 m or more gives 9. Samples are taken at equal
            // horizontal steps from 0 to D, giving one more point than segments, with the first
            // and last points on the ends up to the solver's tolerance.
            float interval = endPoint.x / segmentCount;
            List<Vector2> values = new List<Vector2>();
            for (int i = 0; i <= segmentCount; i++)
            {
                float xVar = interval * i;
                float yVar = (float)(x * Math.Cosh((xVar - c1) / (x)) + c2);
				values.Add(new Vector2(xVar, yVar));
            }

            // Maps each 2D sample back to world space along forwardDir, with heights measured from
            // the real start point.
            for (int i = 0; i < values.Count; i++)
            {
                Vector3 newPoint = realStartPoint + forwardDir * values[i].x;
                newPoint.y = realStartPoint.y + values[i].y;
                points.Add(newPoint);
            }

            return points;
        }

        /// <summary>
        /// Coroutine that first collects the lines under powerLineContainer that report a save is
        /// needed and builds their save data. It then writes them to powerLineSavePath twenty per
        /// frame, and finally sets powerLinesSaved on SaveManager.
        /// </summary>
        public IEnumerator SavePowerLines_ASync()
        {
            PowerLine[] powerLines = powerLineContainer.GetComponentsInChildren<PowerLine>();
            List<PowerLine> powerLinesToSave = new List<PowerLine>();
            for (int i = 0; i < powerLines.Length; i++)
            {
                if (powerLines[i] != null && powerLines[i].IsSaveNecessary())
                {
                    powerLines[i].GenerateSaveFile();
                    powerLinesToSave.Add(powerLines[i]);
                }
            }

            // For example, 45 lines are written across three frames as 20, 20 and 5.
            int savesPerFrame = 20;
            int savesThisFrame = 0;
            for (int i = 0; i < powerLinesToSave.Count; i++)
            {
                powerLinesToSave[i].Save(Singleton<SaveManager>.Instance.powerLineSavePath);
                savesThisFrame++;
                if (savesThisFrame >= savesPerFrame)
                {
                    savesThisFrame = 0;
                    yield return new WaitForEndOfFrame();
                }
            }

            Debug.Log("Power lines saved");
            Singleton<SaveManager>.Instance.powerLinesSaved = true;
        }

        /// <summary>
        /// Reads every file in the save folder in one call and builds each line locally, without an
        /// RPC; a file whose JSON throws ArgumentException is skipped.
        /// </summary>
        public void LoadPowerLines()
        {
            string[] powerLineFiles = Directory.GetFiles(Singleton<SaveManager>.Instance.powerLineSavePath);

            for (int i = 0; i < powerLineFiles.Length; i++)
            {
                string path = Path.Combine(Singleton<SaveManager>.Instance.powerLineSavePath, powerLineFiles[i]);
                if (!File.Exists(path))
                {
                    Debug.LogWarning("Powerline save file not found.");
                    continue;
                }
                string json = File.ReadAllText(path);

                PowerLine_Save save = null;

                try
                {
                    save = JsonUtility.FromJson<PowerLine_Save>(json);
                }
                catch (ArgumentException)
                {
                    Debug.LogWarning("Powerline Load: Failed to load powerline save from file.");
                    continue;
                }

                LoadPowerLine(save);
            }
        }

		/// <summary>
		/// Rebuilds one line from save data on this client only. Both object GUIDs must be valid
		/// and resolve to PlaceableObjects, otherwise nothing is built.
		/// </summary>
		public void LoadPowerLine(PowerLine_Save save)
        {
            if (!Singleton<GUIDManager>.Instance.IsGUIDValid(save.object1Guid) ||
                !Singleton<GUIDManager>.Instance.IsGUIDValid(save.object2Guid))
            {
                return;
            }

            PlaceableObject obj1 = Singleton<GUIDManager>.Instance.GetObject<PlaceableObject>(new Guid(save.object1Guid));
            PlaceableObject obj2 = Singleton<GUIDManager>.Instance.GetObject<PlaceableObject>(new Guid(save.object2Guid));

            if (obj1 == null || obj2 == null)
            {
                return;
            }

            PowerNode node1 = null;
            PowerNode node2 = null;

            // Any exception here leaves at least one node null, so no line is built; this covers
            // an index out of range as well as a null pPowerNodes array.
            try
            {
                node1 = obj1.pPowerNodes[save.object1PowerNodeIndex];
                node2 = obj2.pPowerNodes[save.object2PowerNodeIndex];
            }
            catch
            {
                Debug.LogWarning("PowerLine load: power node index is not valid.");
            }

            if (node1 != null && node2 != null)
            {
                PowerLine newLine = Instantiate(powerLinePrefab, powerLineContainer).GetComponent<PowerLine>();
                newLine.SetNodes(node1, node2);
            }
        }

        /// <summary>
        /// RPC entry that parses a JSON save string and passes the result to the overload above.
        /// </summary>
        [PunRPC]
        public void LoadPowerLine(string saveString)
        {
            PowerLine_Save save = JsonUtility.FromJson<PowerLine_Save>(saveString);
            LoadPowerLine(save);
        }

        /// <summary>
        /// Coroutine variant of LoadPowerLines. Instead of building lines locally, it sends
        /// CreatePowerLine_Networked to all clients along with the saved line GUID, then sets
        /// powerLinesLoaded when every file has been read.
        /// </summary>
        public IEnumerator LoadPowerLines_ASync()
        {
            string[] powerLineFiles = Directory.GetFiles(Singleton<SaveManager>.Instance.powerLineSavePath);

            for (int i = 0; i < powerLineFiles.Length; i++)
            {
                // Yields before each file, so n files take at least n frames.
                yield return new WaitForEndOfFrame();
                string path = Path.Combine(Singleton<SaveManager>.Instance.powerLineSavePath, powerLineFiles[i]);
                if (!File.Exists(path))
                {
                    Debug.LogWarning("Powerline save file not found.");
                    continue;
                }
                string json = File.ReadAllText(path);

                PowerLine_Save save = null;

                try
                {
                    save = JsonUtility.FromJson<PowerLine_Save>(json);
                }
                catch (ArgumentException)
                {
                    Debug.LogWarning("Powerline Load: Failed to load powerline save from file.");
                    continue;
                }

                if (!Singleton<GUIDManager>.Instance.IsGUIDValid(save.object1Guid) ||
                    !Singleton<GUIDManager>.Instance.IsGUIDValid(save.object2Guid))
                {
                    continue;
                }

                PlaceableObject obj1 = Singleton<GUIDManager>.Instance.GetObject<PlaceableObject>(new Guid(save.object1Guid));
                PlaceableObject obj2 = Singleton<GUIDManager>.Instance.GetObject<PlaceableObject>(new Guid(save.object2Guid));

                if (obj1 == null || obj2 == null)
                {
                    continue;
                }

                // Indices are clamped to 0 through 999 before sending; the receiver still rejects
                // any index beyond the object's node count.
                photonView.RPC("CreatePowerLine_Networked", RpcTarget.All, obj1.pView.ViewID,
                    Mathf.Clamp(save.object1PowerNodeIndex, 0, 999), obj2.pView.ViewID,
                    Mathf.Clamp(save.object2PowerNodeIndex, 0, 999), save.powerlineGuid);
            }

            Singleton<SaveManager>.Instance.powerLinesLoaded = true;
        }

		/// <summary>
		/// Rejects null nodes, a node paired with itself, two nodes on the same power object, and a
		/// pair already joined by a line. Only n1's lines are searched, using GetOtherNode.
		/// </summary>
		public bool CanNodesBeLinked(PowerNode n1, PowerNode n2)
        {
            if (n1 == null || n2 == null)
            {
                return false;
            }

            if (n1 == n2)
            {
                return false;
            }

            if (n1.pPowerObj == n2.pPowerObj)
            {
                return false;
            }

            for (int i = 0; i < n1.powerLines.Count; i++)
            {
                if (n1.powerLines[i].GetOtherNode(n1) == n2)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Called by a client to ask the master client, identified by this player's actor number,
        /// to send every existing line.
        /// </summary>
        public void StartPowerLineReplication()
        {
            photonView.RPC("PushPowerLinesToClient", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
        }

        /// <summary>
        /// Runs on the master client and starts the staggered push, so a large network is spread
        /// across several frames.
        /// </summary>
        [PunRPC]
        protected void PushPowerLinesToClient(int playerID)
        {
            StartCoroutine(PushPowerLinesToClient_Staggered(playerID));
        }

        /// <summary>
        /// Sends one targeted CreatePowerLine_Networked per entry in powerLines, encoding the nodes
        /// the same way FinishPowerLine does. After the last one it calls SendPowerLinesReplicated
        /// for that player.
        /// </summary>
        protected IEnumerator PushPowerLinesToClient_Staggered(int playerID)
        {
            Photon.Realtime.Player player = PhotonNetwork.CurrentRoom.GetPlayer(playerID);
            int repsThisFrame = 0;

            for (int i = 0; i < powerLines.Count; i++)
            {
                photonView.RPC("CreatePowerLine_Networked", player, powerLines[i].pNode1.GetComponentInParent<PlaceableObject>().pView.ViewID,
                    Array.IndexOf(powerLines[i].pNode1.GetComponentInParent<PlaceableObject>().pPowerNodes, powerLines[i].pNode1),
                    powerLines[i].pNode2.GetComponentInParent<PlaceableObject>().pView.ViewID,
                    Array.IndexOf(powerLines[i].pNode2.GetComponentInParent<PlaceableObject>().pPowerNodes, powerLines[i].pNode2),
                    powerLines[i].GUID.ToString());

                repsThisFrame++;
                // Yields after each batch of powerLinesPerFrame sends: with a batch size of 3,
                // seven lines go out as 3, 3 and 1.
                if (repsThisFrame >= Singleton<ReplicationManager>.Instance.powerLinesPerFrame)
                {
                    repsThisFrame = 0;
                    yield return new WaitForEndOfFrame();
                }
            }

            Singleton<ReplicationManager>.Instance.SendPowerLinesReplicated(playerID);
        }
    }
}
