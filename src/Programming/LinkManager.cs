/*
 * Lets the player draw a programming link starting from either an output point or an input point,
 * and place bend anchors along the way; finished links are created locally and across the Photon
 * room. Interacting with a point starts linking: the point is stored in startInput or startOutput,
 * and a preview chain of segments is built. While linking, Update redraws that chain each frame
 * from the start point, through the anchors, to the cursor, a surface or a valid hovered point.
 * Interacting with a point of the other kind calls CreateLink, which checks IsLinkValid, picks the
 * link's type, instantiates an MLink under linkContainer and sends a CreateLink RPC with owner
 * GUIDs and anchor data to the other clients. The same RPC overload rebuilds links when saves are
 * loaded and when the master client replays existing links to a joining player; destroying a link
 * goes through an RPC sent to all clients. The hover fields are cleared in LateUpdate, so they
 * only hold what was set during the current frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.UI;
using Game.GUIDSystem;
using Game.Audio;
using Game.AnimationFramework;
using Game.Networking;
using Game.Player;
using Game.Saving;
using Game.Interaction;
using Game.Utilities;

namespace Game.Programming
{
    /// <summary>
    /// Reached elsewhere through LinkManager.Instance, which LoadLinks also uses on itself.
    /// </summary>
    public class LinkManager : Singleton<LinkManager>
    {

        #region Basics

        [Header("Prefabs")]
        public GameObject linkPrefab;
        /// <summary>
        /// Instantiated once for each preview segment. It needs a child named "Model" with a
        /// MeshRenderer and an AutoUVScaler, because CreateTempSegment and UpdateTempLinkMaterials
        /// look that child up by name.
        /// </summary>
        public GameObject linkSegmentPrefab;
        /// <summary>
        /// Spawned at the hit point, with its up axis on the surface normal, whenever a world
        /// anchor is placed; this class never destroys it.
        /// </summary>
        public GameObject anchorPlacedFXPrefab;

        [Header("References")]
        [SerializeField] protected Transform linkContainer;
        public Transform pLinkContainer => linkContainer;

        [SerializeField] protected Transform anchorContainer;
        public Transform pAnchorContainer => anchorContainer;

        /// <summary>
        /// Carries the CreateLink, DestroyLink_Networked and ReplicateLinksToPlayer RPCs; the
        /// method names passed as strings must match the [PunRPC] methods in this class.
        /// </summary>
        public PhotonView pView;

        [Header("Settings")]
        [SerializeField] protected float surfaceDetectionRange = 8.0f;
        [SerializeField] protected LayerMask surfaceDetectionMask;

        [Header("Audio")]
        [SerializeField] protected AudioClip linkStart_Sound;
        [SerializeField] protected AudioClip linkCancel_Sound;
        [SerializeField] protected AudioClip linkFinish_Sound;
        /// <summary>
        /// Volume passed to PlayUISound for the cancel and finish sounds.
        /// </summary>
        [SerializeField] protected float soundVolume = 0.1f;

        #endregion Basics

        /// <summary>
        /// StartLinking sets only one of startInput and startOutput, and only while nothing is
        /// being linked, so at most one is non-null. Both null means idle, and CancelLinking clears
        /// both.
        /// </summary>
        private InputPoint startInput;
        public bool isLinking => startInput != null || startOutput != null;
        public InputPoint pStartInput => startInput;
        private OutputPoint startOutput;
        public OutputPoint pStartOutput => startOutput;

        /// <summary>
        /// Set in StartLinking from the owner of the start point. It decides whether anchors go
        /// onto the computer grid and which material set, model scale and UV settings preview
        /// segments get.
        /// </summary>
        public bool isComputerLinking { get; protected set; }

        /// <summary>
        /// This class only ever resets these in LateUpdate, so any value set on them lasts for the
        /// frame it was written in.
        /// </summary>
        [HideInInspector] public InputPoint hoveredInputPoint;
        [HideInInspector] public OutputPoint hoveredOutputPoint;

        /// <summary>
        /// Preview segments after the first. The chain always has 1 + Count segments, one for each
        /// gap between consecutive points in UpdateTempLink.
        /// </summary>
        private List<Transform> additionalTempLinkSegments = new List<Transform>();
        /// <summary>
        /// First preview segment. InitializeTempStuff creates it and DestroyTempStuff nulls it;
        /// UpdateTempLink draws nothing while it is null.
        /// </summary>
        private Transform tempLinkSegment;
        /// <summary>
        /// Distance from the camera to the start point when linking began; the preview end floats
        /// this far in front of the camera when no surface is hit.
        /// </summary>
        private float tempLinkHoldDistance;
        /// <summary>
        /// Anchors in the order they were placed, starting at the start point. They become the
        /// link's anchors, reversed when linking began at an input.
        /// </summary>
        private List<LinkAnchorPoint> tempLinkAnchors = new List<LinkAnchorPoint>();

        /// <summary>
        /// Counts direct children of linkContainer, whatever they are.
        /// </summary>
        public int linkCount => linkContainer.childCount;

        public static float signalSpeed = 200f;
        public static float offsetToUpdateLink = 0.01f;


        /// <summary>
        /// Each frame while linking: a right click undoes an anchor or cancels, a left click places
        /// an anchor, then the preview is recoloured, cleaned of dead anchors and redrawn. Leaving
        /// programming mode cancels linking.
        /// </summary>
        protected void Update()
        {
            if (isLinking == true)
            {
                //Updating linking
                if (ProgrammingManager.Instance.programmingMode == true)
                {
                    // Only the clicks are ignored while the inventory is open or the game is
                    // paused; the recolouring and redrawing below still run.
                    if ((Inventory.Instance.isOpen == false) && (PauseMenu.Instance.pIsPaused == false))
                    {
                        // A right click removes the newest anchor first. With no anchors left it
                        // cancels; the return skips drawing, since the preview objects have just
                        // been destroyed.
                        if (Input.GetMouseButtonDown(1) == true)
                        {
                            if (tempLinkAnchors.Count > 0)
                            {
                                tempLinkAnchors.RemoveAt(tempLinkAnchors.Count - 1);
                            }
                            else
                            {
                                CancelLinking();
                                return;
                            }
                        }

                        // An anchor can only be placed when no interactable is hovered and the
                        // camera ray hits a surface, so a click on an interactable is not also
                        // taken as an anchor.
                        if ((InteractionManager.Instance.pHoveredInteractableObject == null) && (GetSurface(out RaycastHit hit) == true))
                        {
                            if (Input.GetMouseButtonDown(0) == true)
                            {
                                if (hoveredInputPoint == null && hoveredOutputPoint == null)
                                {
                                    // In computer linking an anchor needs hoveredGridCoordinates
                                    // to differ from (-1, -1); outside computer linking any hit
                                    // will do.
                                    if ((isComputerLinking == true && ProgrammingManager.Instance.hoveredGridCoordinates != new Vector2(-1, -1)) || (isComputerLinking == false))
                                    {
                                        LinkAnchorPoint tempLinkAnchor = new LinkAnchorPoint();
                                        if (isComputerLinking == true)
                                        {
                                            // A computer anchor stores grid coordinates rather
                                            // than a hit point. The Vector2 becomes a Vector3 with
                                            // z = 0, so grid (3, 5) is stored as offset (3, 5, 0)
                                            // on the computer object.
                                            tempLinkAnchor.anchorObject = ProgrammingManager.Instance.computer;
                                            tempLinkAnchor.hasAnchorObject = true;
                                            tempLinkAnchor.anchorOffset = ProgrammingManager.Instance.hoveredGridCoordinates;
                                        }
                                        else
                                        {
                                            // On a PlaceableObject the hit point is stored in that
                                            // object's local space through InverseTransformPoint;
                                            // otherwise the world hit point is stored as it is.
                                            if (hit.collider.GetComponentInParent<PlaceableObject>() != null)
                                            {
                                                tempLinkAnchor.hasAnchorObject = true;
                                                tempLinkAnchor.anchorObject = hit.collider.GetComponentInParent<PlaceableObject>();
                                                tempLinkAnchor.anchorOffset = tempLinkAnchor.anchorObject.transform.InverseTransformPoint(hit.point);
                                            }
                                            else
                                            {
                                                tempLinkAnchor.hasAnchorObject = false;
                                                tempLinkAnchor.anchorOffset = hit.point;
                                            }

                                            // The placement effect is spawned only for world
                                            // anchors, not for computer-grid anchors.
                                            Transform newFXTransform = Instantiate(anchorPlacedFXPrefab).transform;
                                            newFXTransform.position = hit.point;
                                            newFXTransform.up = hit.normal;
                                        }

                                        tempLinkAnchors.Add(tempLinkAnchor);
                                    }
                                }
                            }
                        }
                    }
                    //Update temp link mat colors
                    if ((startInput != null && startInput.owner_computerport != null && startInput.owner_computerport.isTypeAssigned == false) || (startOutput != null && startOutput.owner_computerport != null && startOutput.owner_computerport.isTypeAssigned == false))
                    {
                        UpdateGlobalDynamicLinking();
                    }
                    if ((startInput != null && startInput.owner_variable != null && startInput.owner_variable is MVariable_Dynamic && ((MVariable_Dynamic)startInput.owner_variable).specifiedVariable == null) || (startOutput != null && startOutput.owner_variable != null && startOutput.owner_variable is MVariable_Dynamic && ((MVariable_Dynamic)startOutput.owner_variable).specifiedVariable == null))
                    {
                        UpdateVarDynamicLinking();
                    }

                    // Dead anchors are removed before UpdateTempLink reads each anchor's world
                    // position.
                    SanitizeTempLinkAnchors();

                    UpdateTempLink();
                }
                else
                {
                    // Leaving programming mode in the middle of a link cancels it, with the cancel
                    // animation and sound.
                    CancelLinking();
                }
            }
        }

        /// <summary>
        /// Runs after every Update, so a hover has to be written again each frame to persist into
        /// the next one.
        /// </summary>
        protected void LateUpdate()
        {
            hoveredInputPoint = null;
            hoveredOutputPoint = null;
        }

        /// <summary>
        /// Removes anchors whose anchor object has been destroyed, which Unity's overloaded == null
        /// detects. m-- re-checks the index that the removal shifted into: for [A, dead, B],
        /// removing index 1 makes m = 0, and the loop then checks B at index 1.
        /// </summary>
        protected void SanitizeTempLinkAnchors()
        {
            for (int m = 0; m < tempLinkAnchors.Count; m++)
            {
                if (tempLinkAnchors[m].hasAnchorObject == true && tempLinkAnchors[m].anchorObject == null)
                {
                    tempLinkAnchors.RemoveAt(m); m--;
                }
            }
        }

        /// <summary>
        /// Previews the type that an untyped computer port would take. When the hovered opposite
        /// point forms a valid link, the port and the preview show that point's ioType and
        /// variableType; otherwise the port resets to Dynamic and the preview uses the start
        /// point's own type.
        /// </summary>
        protected void UpdateGlobalDynamicLinking()
        {
            if (startInput != null)
            {
                if (IsLinkValid(hoveredOutputPoint, startInput) == true)
                {
                    startInput.owner_computerport.RefreshVisuals(true, hoveredOutputPoint.ioType, hoveredOutputPoint.variableType);
                    UpdateTempLinkMaterials(hoveredOutputPoint.ioType, hoveredOutputPoint.variableType);
                }
                else
                {
                    startInput.owner_computerport.RefreshVisuals(false, IOType.Dynamic, null);
                    UpdateTempLinkMaterials(startInput.ioType, startInput.variableType);
                }
            }
            else if (startOutput != null)
            {
                if (IsLinkValid(startOutput, hoveredInputPoint) == true)
                {
                    startOutput.owner_computerport.RefreshVisuals(true, hoveredInputPoint.ioType, hoveredInputPoint.variableType);
                    UpdateTempLinkMaterials(hoveredInputPoint.ioType, hoveredInputPoint.variableType);
                }
                else
                {
                    startOutput.owner_computerport.RefreshVisuals(false, IOType.Dynamic, null);
                    UpdateTempLinkMaterials(startOutput.ioType, startOutput.variableType);
                }
            }
        }

        /// <summary>
        /// Same preview for a dynamic variable with nothing specified, except that the reset passes
        /// IOType.Execute with a null type to UpdateVisuals.
        /// </summary>
        protected void UpdateVarDynamicLinking()
        {
            if (startInput != null)
            {
                if (IsLinkValid(hoveredOutputPoint, startInput) == true)
                {
                    startInput.owner_variable.UpdateVisuals(true, hoveredOutputPoint.ioType, hoveredOutputPoint.variableType);
                    UpdateTempLinkMaterials(hoveredOutputPoint.ioType, hoveredOutputPoint.variableType);
                }
                else
                {
                    startInput.owner_variable.UpdateVisuals(false, IOType.Execute, null);
                    UpdateTempLinkMaterials(startInput.ioType, startInput.variableType);
                }
            }
            else if (startOutput != null)
            {
                if (IsLinkValid(startOutput, hoveredInputPoint) == true)
                {
                    startOutput.owner_variable.UpdateVisuals(true, hoveredInputPoint.ioType, hoveredInputPoint.variableType);
                    UpdateTempLinkMaterials(hoveredInputPoint.ioType, hoveredInputPoint.variableType);
                }
                else
                {
                    startOutput.owner_variable.UpdateVisuals(false, IOType.Execute, null);
                    UpdateTempLinkMaterials(startOutput.ioType, startOutput.variableType);
                }
            }
        }

        /// <summary>
        /// The last material key applied to the preview. These start at the IOType default and
        /// null, and they persist across links, so materials are only swapped when the key actually
        /// changes.
        /// </summary>
        private IOType _tempLinkMaterial_IOType;
        private Type _tempLinkMaterial_VarType;

        /// <summary>
        /// Swaps the preview material only when the (ioType, variableType) pair differs from the
        /// cached one. Computer-side links use GetLinkMaterial and all others use
        /// GetLinkMaterial_Overall. The computer test matches StartLinking, with events counted
        /// only on the output side.
        /// </summary>
        protected void UpdateTempLinkMaterials(IOType ioType, Type variableType)
        {
            if (_tempLinkMaterial_IOType != ioType || _tempLinkMaterial_VarType != variableType)
            {
                _tempLinkMaterial_IOType = ioType;
                _tempLinkMaterial_VarType = variableType;

                bool isComputer = false;

                if (startOutput != null)
                {
                    if ((startOutput.owner_computerport is MComputerPort_Input)
                        || ((startOutput.owner_function != null && startOutput.owner_function.ownerVirtualObject != null)
                        || (startOutput.owner_variable != null && startOutput.owner_variable.ownerVirtualObject != null)
                        || (startOutput.owner_event != null && startOutput.owner_event.ownerVirtualObject != null)))
                    {
                        isComputer = true;
                    }
                }
                if (startInput != null)
                {
                    if ((startInput.owner_computerport is MComputerPort_Output)
                        || (startInput.owner_function != null && startInput.owner_function.ownerVirtualObject != null)
                        || (startInput.owner_variable != null && startInput.owner_variable.ownerVirtualObject != null))
                    {
                        isComputer = true;
                    }
                }

                Material mat = null;
                if (isComputer == true)
                {
                    mat = ProgrammingVisuals.Instance.GetLinkMaterial(ioType, variableType);
                }
                else
                {
                    mat = ProgrammingVisuals.Instance.GetLinkMaterial_Overall(ioType, variableType);
                }

                // The same material goes onto the first segment and every extra segment, through
                // each segment's "Model" child.
                tempLinkSegment.Find("Model").GetComponent<MeshRenderer>().material = mat;
                for (int m = 0; m < additionalTempLinkSegments.Count; m++)
                {
                    additionalTempLinkSegments[m].Find("Model").GetComponent<MeshRenderer>().material = mat;
                }
            }
        }

        /// <summary>
        /// Builds the point list (start, each anchor's world position, end) and keeps exactly one
        /// segment for each gap. The end is chosen in order, and later choices override earlier
        /// ones: the camera-forward point at the hold distance, then a surface hit, then the
        /// computer mouse position, then a valid hovered opposite point. For example, two anchors
        /// give four points and three segments.
        /// </summary>
        protected void UpdateTempLink()
        {
            if (tempLinkSegment != null)
            {
                List<Vector3> points = new List<Vector3>();

                // With flip, segments built from an output face back toward it. Without it,
                // segments built from an input face toward the end. Either way, forward points to
                // the output side of the chain.
                bool flip = false;

                // Stays zero only if neither start point is set, which Update rules out by
                // checking isLinking first.
                Vector3 start = Vector3.zero;

                if (startOutput != null)
                {
                    start = startOutput.GetConnectionPoint();
                }
                else if (startInput != null)
                {
                    start = startInput.GetConnectionPoint();
                }

                Vector3 end = PlayerCamera.Instance.transform.position + PlayerCamera.Instance.transform.forward * tempLinkHoldDistance;

                if (GetSurface(out RaycastHit hit) == true)
                {
                    end = hit.point;
                }

                // In computer linking the computer's mouse position replaces any surface hit.
                if (isComputerLinking == true)
                {
                    end = ProgrammingManager.Instance.currentMousePosition;
                }
                if (startInput != null)
                {
                    if (IsLinkValid(hoveredOutputPoint, startInput) == true)
                    {
                        end = hoveredOutputPoint.GetConnectionPoint();
                    }
                }

                if (startOutput != null)
                {
                    flip = true;

                    if (IsLinkValid(startOutput, hoveredInputPoint) == true)
                    {
                        end = hoveredInputPoint.GetConnectionPoint();
                    }
                }

                points.Add(start);
                for (int p = 0; p < tempLinkAnchors.Count; p++)
                {
                    points.Add(tempLinkAnchors[p].GetWorldPos());
                }
                points.Add(end);

                // There are always at least two points, so at least one segment is expected and
                // the first segment is never trimmed.
                int expectedTotalSegmentNum = points.Count - 1;

                while (expectedTotalSegmentNum < (1 + additionalTempLinkSegments.Count))
                {
                    // Destroy is deferred, but the list entry is removed at once, so the loop
                    // ends.
                    Destroy(additionalTempLinkSegments[additionalTempLinkSegments.Count - 1].gameObject);
                    additionalTempLinkSegments.RemoveAt(additionalTempLinkSegments.Count - 1);
                }

                while (expectedTotalSegmentNum > (1 + additionalTempLinkSegments.Count))
                {
                    additionalTempLinkSegments.Add(CreateTempSegment());
                }

                // Segment order matches point order: segment m spans points m and m + 1.
                List<Transform> allSegments = new List<Transform>();
                allSegments.Add(tempLinkSegment);
                allSegments.AddRange(additionalTempLinkSegments);

                PositionSegments(allSegments, points, flip);
            }
        }

        /// <summary>
        /// Places each segment at the midpoint of its two points, points its forward along the gap
        /// (reversed when flip is set) and stretches local z to the gap's length. points needs at
        /// least segments.Count + 1 entries. Example: points (0,0,0) and (0,0,4) give position
        /// (0,0,2), forward (0,0,1) and z scale 4.
        /// </summary>
        public void PositionSegments(List<Transform> segments, List<Vector3> points, bool flip)
        {
            for (int m = 0; m < segments.Count; m++)
            {
                segments[m].position = ((points[m]) + (points[m + 1])) / 2f;

                if (flip == false)
                {
                    segments[m].forward = (points[m + 1] - points[m]).normalized;
                }
                else
                {
                    segments[m].forward = (points[m] - points[m + 1]).normalized;
                }

                segments[m].localScale = new Vector3(segments[m].localScale.x, segments[m].localScale.y, Vector3.Distance(points[m], points[m + 1]));
            }
        }

        /// <summary>
        /// Casts from the camera along its forward axis, limited by surfaceDetectionRange and
        /// surfaceDetectionMask; trigger colliders are ignored.
        /// </summary>
        protected bool GetSurface(out RaycastHit hit)
        {
            return Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.forward, out hit, surfaceDetectionRange, surfaceDetectionMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Has to run after startInput or startOutput and isComputerLinking are set, because the
        /// hold distance and the new segment's type come from them. With anchors cleared, the
        /// UpdateTempLink call trims any leftover extra segments down to the single first one.
        /// </summary>
        protected void InitializeTempStuff()
        {
            if (tempLinkSegment != null)
            {
                Destroy(tempLinkSegment.gameObject);
            }

            if (startInput != null)
            {
                tempLinkHoldDistance = Vector3.Distance(startInput.GetConnectionPoint(), PlayerCamera.Instance.transform.position);
            }
            else if (startOutput != null)
            {
                tempLinkHoldDistance = Vector3.Distance(startOutput.GetConnectionPoint(), PlayerCamera.Instance.transform.position);
            }

            tempLinkSegment = CreateTempSegment();

            tempLinkAnchors.Clear();
            UpdateTempLink();
        }

        /// <summary>
        /// Makes one preview segment in the start point's type, falling back to Execute with a null
        /// type. Computer linking thins the model and uses the computer material set. The UV tiling
        /// and slide speed differ for dynamic and other types; outside computer linking only
        /// dynamic types change the prefab's values.
        /// </summary>
        protected Transform CreateTempSegment()
        {
            IOType ioType = IOType.Execute;
            Type varType = null;
            if (startInput != null)
            {
                ioType = startInput.ioType;
                varType = startInput.variableType;
            }
            else if (startOutput != null)
            {
                ioType = startOutput.ioType;
                varType = startOutput.variableType;
            }

            Transform newTempLinkSegment = Instantiate(linkSegmentPrefab).transform;
            if (isComputerLinking == true)
            {
                newTempLinkSegment.Find("Model").localScale = new Vector3(0.0035f, 0.5f, 0.0035f);
                ProgrammingVisuals.Instance.SetupLinkSegmentMaterials(newTempLinkSegment, ioType, varType);

                if (varType == typeof(MVariable_Dynamic))
                {
                    newTempLinkSegment.Find("Model").GetComponent<AutoUVScaler>().tileFactor = 2.5f;
                    newTempLinkSegment.Find("Model").GetComponent<AutoUVScaler>().slideSpeed = 0.75f;
                }
                else
                {
                    newTempLinkSegment.Find("Model").GetComponent<AutoUVScaler>().tileFactor = 20;
                    newTempLinkSegment.Find("Model").GetComponent<AutoUVScaler>().slideSpeed = 3;
                }
            }
            else
            {
                ProgrammingVisuals.Instance.SetupLinkSegmentMaterials_Overall(newTempLinkSegment, ioType, varType);

                if (varType == typeof(MVariable_Dynamic))
                {
                    newTempLinkSegment.Find("Model").GetComponent<AutoUVScaler>().tileFactor = 0.5f;
                    newTempLinkSegment.Find("Model").GetComponent<AutoUVScaler>().slideSpeed = 0.6f;
                }
            }

            // Colliders on preview segments are turned off so the preview cannot be hit by physics
            // queries such as GetSurface's raycast.
            Collider[] childColliders = newTempLinkSegment.GetComponentsInChildren<Collider>();
            for (int c = 0; c < childColliders.Length; c++)
            {
                childColliders[c].enabled = false;
            }

            return newTempLinkSegment;
        }

        /// <summary>
        /// Destroys every preview segment and clears the anchors. It leaves startInput and
        /// startOutput alone; CancelLinking clears those.
        /// </summary>
        protected void DestroyTempStuff()
        {
            if (tempLinkSegment != null)
            {
                Destroy(tempLinkSegment.gameObject); tempLinkSegment = null;
            }
            for (int m = 0; m < additionalTempLinkSegments.Count; m++)
            {
                Destroy(additionalTempLinkSegments[m].gameObject);
            }
            additionalTempLinkSegments.Clear();

            tempLinkAnchors.Clear();
        }

        /// <summary>
        /// Draws a single segment between two points. It returns early on identical points, so
        /// forward is never set from a zero vector.
        /// </summary>
        protected void PositionTempLink(Vector3 startPoint, Vector3 endPoint)
        {
            if (endPoint - startPoint == Vector3.zero)
            {
                return;
            }

            tempLinkSegment.position = ((startPoint) + (endPoint)) / 2f;
            tempLinkSegment.forward = (endPoint - startPoint).normalized;
            tempLinkSegment.localScale = new Vector3(tempLinkSegment.localScale.x, tempLinkSegment.localScale.y, Vector3.Distance(startPoint, endPoint));
        }

        /// <summary>
        /// Ends linking. The cancel animation and sound play only in programming mode and when
        /// playanim is true; after a successful link, callers pass false and play the finish
        /// animation instead.
        /// </summary>
        public void CancelLinking(bool playanim = true)
        {
            startInput = null;
            startOutput = null;

            if (ProgrammingManager.Instance.programmingMode && playanim)
            {
                ArmController.Instance.PlayAnimation("Arms_ProgrammingMode_LinkStart", -1, 1, true);

                AudioManager.Instance.PlayUISound(linkCancel_Sound, 1, soundVolume);
            }

            DestroyTempStuff();
        }

        /// <summary>
        /// Checks, in order: both ends exist; at least one end is not an untyped computer port;
        /// ioTypes and variable types are compatible; a variable-side input is still free; a
        /// read-only input variable is refused unless checkReadonly is false; the link is not a
        /// duplicate; the link is not a self-link.
        /// </summary>
        public bool IsLinkValid(OutputPoint output, InputPoint input, bool checkReadonly = true)
        {
            // A null end gives false, so callers can pass the current hover even when nothing is
            // hovered.
            if (output == null || input == null)
            {
                return false;
            }



            // If both ends are untyped computer ports, neither can supply a type, so the link is
            // refused.
            if (output.owner_computerport != null && output.owner_computerport.isTypeAssigned == false &&
                input.owner_computerport != null && input.owner_computerport.isTypeAssigned == false)
            {
                return false;
            }
            // Type matching is only enforced when neither end is an untyped computer port; an
            // untyped port accepts any type here.
            if (!(output.owner_computerport != null && output.owner_computerport.isTypeAssigned == false) &&
                !(input.owner_computerport != null && input.owner_computerport.isTypeAssigned == false))
            {
                if (output.ioType != input.ioType)
                {
                    return false;
                }
                // For variables, the runtime type of the owner's GetVar() replaces the declared
                // variableType. Two concrete types must be equal. One dynamic end accepts any
                // concrete type on the other end, but two dynamic ends are refused.
                if (output.ioType == IOType.Variable)
                {
                    Type outputVarType = output.variableType;
                    if (output.owner_variable != null)
                    {
                        outputVarType = output.owner_variable.GetVar().GetType();
                    }

                    Type inputVarType = input.variableType;
                    if (input.owner_variable != null)
                    {
                        inputVarType = input.owner_variable.GetVar().GetType();
                    }

                    if (inputVarType != typeof(MVariable_Dynamic) && outputVarType != typeof(MVariable_Dynamic))
                    {
                        if (outputVarType != inputVarType)
                        {
                            return false;
                        }
                    }
                    else if ((inputVarType == typeof(MVariable_Dynamic)) && (outputVarType == typeof(MVariable_Dynamic)))
                    {
                        return false;
                    }
                }
            }

            // Applies to any link involving a variable. The input may have no other incoming link,
            // and a dynamic variable with nothing specified cannot connect to an untyped computer
            // port in either direction.
            if (output.ioType == IOType.Variable || input.ioType == IOType.Variable)
            {
                if (input.connectedLinks.Count != 0)
                {
                    return false;
                }

                //Variable Dynamic Condition 1
                if (output.owner_variable is MVariable_Dynamic && ((MVariable_Dynamic)output.owner_variable).specifiedVariable == null && input.owner_computerport != null && input.owner_computerport.isTypeAssigned == false)
                {
                    return false;
                }

                //Variable Dynamic Condition 2
                if (input.owner_variable is MVariable_Dynamic && ((MVariable_Dynamic)input.owner_variable).specifiedVariable == null && output.owner_computerport != null && output.owner_computerport.isTypeAssigned == false)
                {
                    return false;
                }
            }

            //Read-only check
            if (input.owner_variable != null & checkReadonly == true)
            {
                if (input.owner_variable.pCanSet == false)
                {
                    return false;
                }
            }

            //No duplicate links between the same points.
            for (int l = 0; l < output.connectedLinks.Count; l++)
            {
                if (output.connectedLinks[l].pDownstream == input)
                {
                    return false;
                }
            }


            // A function or variable cannot be linked to itself.
            if (input.owner_function != null && input.owner_function == output.owner_function)
            {
                Debug.LogWarning("Link invalid");
                return false;
            }
            else if (input.owner_variable != null && input.owner_variable == output.owner_variable)
            {
                Debug.LogWarning("Link invalid");
                return false;
            }

            return true;
        }

        /// <summary>
        /// When idle, starts linking from this input. If linking already began from an input,
        /// clicking another input cancels. Otherwise it links startOutput to this input, with the
        /// anchors already ordered from the output side.
        /// </summary>
        public void InputInteracted(InputPoint inputPoint)
        {
            if (isLinking == true)
            {
                if (startOutput == null)
                {
                    CancelLinking();
                    return;
                }
                CreateLink(startOutput, inputPoint, tempLinkAnchors, true, true);

                AudioManager.Instance.PlayUISound(linkFinish_Sound, 1, soundVolume);

                // Runs even when CreateLink returned null, so a refused link still ends linking.
                CancelLinking(false);

                ArmController.Instance.PlayAnimation("Arms_ProgrammingMode_LinkFinish", 1, 0, true);
            }
            else
            {
                StartLinking(inputPoint);
            }
        }

        public void OutputInteracted(OutputPoint outputPoint)
        {
            if (isLinking == true)
            {
                if (startInput == null)
                {
                    CancelLinking();
                    return;
                }
                // Anchors were placed from the input side, so they are reversed to run from output
                // to input: anchors placed as A, B, C are passed as C, B, A.
                List<LinkAnchorPoint> backwardsAnchorList = new List<LinkAnchorPoint>();
                for (int m = tempLinkAnchors.Count - 1; m >= 0; m--)
                {
                    backwardsAnchorList.Add(tempLinkAnchors[m]);
                }

                AudioManager.Instance.PlayUISound(linkFinish_Sound, 1, soundVolume);

                CreateLink(outputPoint, startInput, backwardsAnchorList, true, true);

                CancelLinking(false);

                ArmController.Instance.PlayAnimation("Arms_ProgrammingMode_LinkFinish", 1, 0, true);
            }
            else
            {
                StartLinking(outputPoint);
            }
        }

        /// <summary>
        /// Sets the start point, plays the start animation, and marks computer linking when the
        /// input belongs to an output computer port or to a function or variable with an
        /// ownerVirtualObject. InitializeTempStuff comes last because it reads both.
        /// </summary>
        protected void StartLinking(InputPoint inputPoint)
        {
            startInput = inputPoint;

            ArmController.Instance.PlayAnimation("Arms_ProgrammingMode_LinkStart", 1, 0, false);

            if (inputPoint.owner_computerport != null && (inputPoint.owner_computerport is MComputerPort_Output) || (inputPoint.owner_function != null && inputPoint.owner_function.ownerVirtualObject != null) || (inputPoint.owner_variable != null && inputPoint.owner_variable.ownerVirtualObject != null))
            {
                isComputerLinking = true;
            }
            else
            {
                isComputerLinking = false;
            }

            InitializeTempStuff();
        }

        /// <summary>
        /// Output version of StartLinking. Here an input computer port, or an event with an
        /// ownerVirtualObject, also counts as computer linking.
        /// </summary>
        protected void StartLinking(OutputPoint outputPoint)
        {
            startOutput = outputPoint;

            ArmController.Instance.PlayAnimation("Arms_ProgrammingMode_LinkStart", 1, 0, false);

            if (outputPoint.owner_computerport != null && (outputPoint.owner_computerport is MComputerPort_Input) || (outputPoint.owner_function != null && outputPoint.owner_function.ownerVirtualObject != null) || (outputPoint.owner_variable != null && outputPoint.owner_variable.ownerVirtualObject != null) || (outputPoint.owner_event != null && outputPoint.owner_event.ownerVirtualObject != null))
            {
                isComputerLinking = true;
            }
            else
            {
                isComputerLinking = false;
            }

            InitializeTempStuff();
        }

        #region Link creation
        /// <summary>
        /// Picks the link's type and a fresh GUID. The input's type wins only when its ioType is
        /// not Dynamic and its variableType is set and not MVariable_Dynamic; otherwise the
        /// output's type is used. Example: a dynamic-variable output linked into an input of
        /// concrete type X gives a link of type X, which the core overload then gives to the
        /// dynamic variable through SetSpecifiedType.
        /// </summary>
        protected MLink CreateLink(OutputPoint outputPoint, InputPoint inputPoint, List<LinkAnchorPoint> linkAnchorPoints, bool network = true, bool isFresh = false)
        {
            if (inputPoint.ioType != IOType.Dynamic)
            {
                if (inputPoint.variableType != null && inputPoint.variableType != typeof(MVariable_Dynamic))
                {
                    return CreateLink(outputPoint, inputPoint, linkAnchorPoints, inputPoint.ioType, inputPoint.variableType, GUIDManager.Instance.GenerateUniqueGUID().ToString(), network, isFresh);
                }
                else
                {
                    return CreateLink(outputPoint, inputPoint, linkAnchorPoints, outputPoint.ioType, outputPoint.variableType, GUIDManager.Instance.GenerateUniqueGUID().ToString(), network, isFresh);
                }
            }
            else
            {
                return CreateLink(outputPoint, inputPoint, linkAnchorPoints, outputPoint.ioType, outputPoint.variableType, GUIDManager.Instance.GenerateUniqueGUID().ToString(), network, isFresh);
            }
        }

        /// <summary>
        /// Rebuilds a link from serialized data for RPCs and loading. It resolves both owners by
        /// GUID, validates the link and the anchor arrays, and parses the link GUID, logging and
        /// returning null at the first failure. It passes network false, so the link is not sent
        /// again and local linking is left alone.
        /// </summary>
        [PunRPC]
        public MLink CreateLink(string outputOwnerGUID, string inputOwnerGUID, Vector3[] linkAnchorOffsets, bool[] linkAnchorHasObject, string[] linkAnchorObjectGUID, int ioType, int varType, string guid, bool isFresh)
        {
            InputPoint input = GetDestinationFromOwnerGUID(inputOwnerGUID);
            OutputPoint ouput = GetSourceFromOwnerGUID(outputOwnerGUID);

            if (ouput == null)
            {
                Debug.LogWarning("CreateLink: could not find source");
                return null;
            }
            if (input == null)
            {
                Debug.LogWarning("CreateLink: could not find destination");
                return null;
            }
            if (IsLinkValid(ouput, input) == false)
            {
                Debug.LogWarning("CreateLink: link is not valid");
                return null;
            }
            // The three anchor arrays must all be non-null and the same length, one entry per
            // anchor.
            if (linkAnchorOffsets == null || linkAnchorHasObject == null || linkAnchorObjectGUID == null
                || linkAnchorHasObject.Length != linkAnchorOffsets.Length || linkAnchorObjectGUID.Length != linkAnchorOffsets.Length)
            {
                Debug.LogWarning("CreateLink: anchor data is inconsistent");
                return null;
            }
            if (Guid.TryParse(guid, out _) == false)
            {
                Debug.LogWarning("CreateLink: link GUID is not valid");
                return null;
            }

            List<LinkAnchorPoint> linkAnchorPoints = new List<LinkAnchorPoint>();
            for (int m = 0; m < linkAnchorOffsets.Length; m++)
            {
                LinkAnchorPoint newLinkAnchorPoint = new LinkAnchorPoint();

                newLinkAnchorPoint.anchorOffset = linkAnchorOffsets[m];

                // An anchor whose object GUID does not parse or does not resolve keeps its offset
                // but gets no anchor object.
                if (linkAnchorHasObject[m] == true && Guid.TryParse(linkAnchorObjectGUID[m], out Guid anchorObjectGuid))
                {
                    PlaceableObject anchorObject = GUIDManager.Instance.GetObject<PlaceableObject>(anchorObjectGuid);
                    if (anchorObject != null)
                    {
                        newLinkAnchorPoint.hasAnchorObject = true;
                        newLinkAnchorPoint.anchorObject = anchorObject;
                    }
                }

                linkAnchorPoints.Add(newLinkAnchorPoint);
            }

            Type varTypeConv = null;
            // -1 leaves the type null; any other value is mapped back through IntToVariableType.
            if (varType != -1)
            {
                varTypeConv = ProgrammingManager.Instance.IntToVariableType(varType);
            }

            return CreateLink(ouput, input, linkAnchorPoints, (IOType)ioType, varTypeConv, guid, false, isFresh);
        }

        /// <summary>
        /// Maps an owner GUID to that owner's input point, using the type the GUIDManager reports
        /// for it. Only functions, variables and computer ports are checked; anything else gives
        /// null. IsSubclassOf excludes the base class itself, so only derived owner types match.
        /// </summary>
        public InputPoint GetDestinationFromOwnerGUID(string inputOwnerGUID)
        {
            if (GUIDManager.Instance.IsGUIDValid(inputOwnerGUID) == true)
            {
                Type inputOwnerType = GUIDManager.Instance.GetObjectType(new Guid(inputOwnerGUID));
                if (inputOwnerType == null)
                {
                    Debug.LogWarning("Failed to load link input owner");
                    return null;
                }

                if (inputOwnerType.IsSubclassOf(typeof(MFunction)))
                {
                    return GUIDManager.Instance.GetObject<MFunction>(new Guid(inputOwnerGUID)).inputPoint;
                }
                else if (inputOwnerType.IsSubclassOf(typeof(MVariableBase)))
                {
                    return GUIDManager.Instance.GetObject<MVariableBase>(new Guid(inputOwnerGUID)).inputPoint;
                }
                else if (inputOwnerType.IsSubclassOf(typeof(MComputerPort)))
                {
                    return GUIDManager.Instance.GetObject<MComputerPort>(new Guid(inputOwnerGUID)).inputPoint;
                }
            }
            return null;
        }

        /// <summary>
        /// Output-side counterpart: events, variables and computer ports are checked, and anything
        /// else gives null.
        /// </summary>
        public OutputPoint GetSourceFromOwnerGUID(string outputOwnerGUID)
        {
            if (GUIDManager.Instance.IsGUIDValid(outputOwnerGUID) == true)
            {
                Type outputOwnerType = GUIDManager.Instance.GetObjectType(new Guid(outputOwnerGUID));
                if (outputOwnerType == null)
                {
                    Debug.LogWarning("Failed to load link output owner");
                    return null;
                }

                if (outputOwnerType.IsSubclassOf(typeof(MEvent)))
                {
                    return GUIDManager.Instance.GetObject<MEvent>(new Guid(outputOwnerGUID)).outputPoint;
                }
                else if (outputOwnerType.IsSubclassOf(typeof(MVariableBase)))
                {
                    return GUIDManager.Instance.GetObject<MVariableBase>(new Guid(outputOwnerGUID)).outputPoint;
                }
                else if (outputOwnerType.IsSubclassOf(typeof(MComputerPort)))
                {
                    return GUIDManager.Instance.GetObject<MComputerPort>(new Guid(outputOwnerGUID)).outputPoint;
                }


            }
            return null;
        }

        /// <summary>
        /// GUID-based validity check, used by LoadLinks before it attempts a link; an owner that
        /// cannot be resolved gives false.
        /// </summary>
        public bool IsLinkValid(string outputOwnerGUID, string inputOwnerGUID)
        {

            InputPoint input = GetDestinationFromOwnerGUID(inputOwnerGUID);
            OutputPoint ouput = GetSourceFromOwnerGUID(outputOwnerGUID);

            if (ouput == null)
            {
                return false;
            }
            if (input == null)
            {
                return false;
            }

            return IsLinkValid(ouput, input);
        }

        /// <summary>
        /// Core creation: validates again, gives the link's variableType to any dynamic variable at
        /// either end, instantiates and sets up the MLink with the given GUID, and, when network is
        /// true, serializes the anchors and sends the link to the other clients. The point linking
        /// began from also gets the type when network is true.
        /// </summary>
        protected MLink CreateLink(OutputPoint outputPoint, InputPoint inputPoint, List<LinkAnchorPoint> linkAnchorPoints, IOType ioType, Type variableType, string guid, bool network = true, bool isFresh = false)
        {
            if (IsLinkValid(outputPoint, inputPoint) == false)
            {
                Debug.LogWarning("Link is not valid!");
                return null;
            }

            if (outputPoint.owner_variable != null && outputPoint.owner_variable is MVariable_Dynamic)
            {
                ((MVariable_Dynamic)outputPoint.owner_variable).SetSpecifiedType(variableType);
            }

            if (inputPoint.owner_variable != null && inputPoint.owner_variable is MVariable_Dynamic)
            {
                ((MVariable_Dynamic)inputPoint.owner_variable).SetSpecifiedType(variableType);
            }

            if (network == true && startOutput != null && startOutput.owner_variable != null && startOutput.owner_variable is MVariable_Dynamic)
            {
                ((MVariable_Dynamic)startOutput.owner_variable).SetSpecifiedType(variableType);
            }

            if (network == true && startInput != null && startInput.owner_variable != null && startInput.owner_variable is MVariable_Dynamic)
            {
                ((MVariable_Dynamic)startInput.owner_variable).SetSpecifiedType(variableType);
            }

            MLink newLink = Instantiate(linkPrefab, pLinkContainer).GetComponent<MLink>();
            newLink.SetupLink(ioType, variableType, outputPoint, inputPoint, linkAnchorPoints, isFresh);
            newLink.SetGuid(new Guid(guid));

            if (network == true)
            {
                List<Vector3> linkPointOffsets = new List<Vector3>();
                List<string> linkPointObjectGUIDs = new List<string>();
                List<bool> linkPointHasObject = new List<bool>();
                for (int p = 0; p < linkAnchorPoints.Count; p++)
                {
                    linkPointOffsets.Add(linkAnchorPoints[p].anchorOffset);
                    linkPointHasObject.Add(linkAnchorPoints[p].hasAnchorObject);
                    if (linkAnchorPoints[p].anchorObject != null)
                    {
                        linkPointObjectGUIDs.Add(linkAnchorPoints[p].anchorObject.GUID.ToString());
                    }
                    else
                    {
                        // An empty string marks an anchor without an object; the receiving
                        // overload then fails to parse it and leaves that anchor without an
                        // object.
                        linkPointObjectGUIDs.Add(String.Empty);
                    }
                }

                // Sent to Others only, since this client already made the link. The variable type
                // travels as an int through VariableTypeToInt.
                pView.RPC("CreateLink", RpcTarget.Others, outputPoint.GetOwnerGUID().ToString(), inputPoint.GetOwnerGUID().ToString(), linkPointOffsets.ToArray(), linkPointHasObject.ToArray(), linkPointObjectGUIDs.ToArray(), (int)ioType, ProgrammingManager.Instance.VariableTypeToInt(variableType), guid, isFresh);
            }

            // Creating a link locally ends any linking in progress on this client. A link that
            // arrives over the network or from loading leaves it as it is.
            if (network == true)
            {
                CancelLinking(false);
            }

            return newLink;
        }

        /// <summary>
        /// Sent to All, including this client, so the local link is also removed through
        /// DestroyLink_Networked.
        /// </summary>
        public void DestroyLink(MLink link)
        {
            pView.RPC("DestroyLink_Networked", RpcTarget.All, link.GUID.ToString());
        }

        /// <summary>
        /// Ignores GUIDs that are invalid or unknown, so a link that is already gone on this client
        /// causes no error.
        /// </summary>
        [PunRPC]
        protected void DestroyLink_Networked(string linkGUID)
        {
            if (GUIDManager.Instance.IsGUIDValid(linkGUID) == true && GUIDManager.Instance.GetObject<MLink>(new Guid(linkGUID)) != null)
            {
                GUIDManager.Instance.GetObject<MLink>(new Guid(linkGUID)).DestroyLink(false);
            }
        }

        #endregion Link creation

        #region Link saving

        /// <summary>
        /// Runs GenerateSaveFiles on every link before any Save call, then saves 20 per frame.
        /// Example: 45 links yield after the 20th and 40th saves and finish on the third frame. The
        /// link list is taken once at the start; linksSaved is set only after the last save.
        /// </summary>
        public IEnumerator SaveLinks()
        {
            SaveManager.Instance.CreateDirectory(SaveManager.Instance.linkSavePath);

            MLink[] links = linkContainer.GetComponentsInChildren<MLink>();

            List<MLink> linksToSave = new List<MLink>();
            for (int l = 0; l < links.Length; l++)
            {
                links[l].GenerateSaveFiles();
                linksToSave.Add(links[l]);
            }

            //Save those links
            int savesPerFrame = 20;
            int savesThisFrame = 0;
            for (int i = 0; i < linksToSave.Count; i++)
            {
                linksToSave[i].Save(SaveManager.Instance.linkSavePath);

                savesThisFrame++;
                if (savesThisFrame >= savesPerFrame)
                {
                    savesThisFrame = 0;
                    yield return new WaitForEndOfFrame();
                }
            }

            Debug.Log("Links saved");
            SaveManager.Instance.linksSaved = true;
        }

        /// <summary>
        /// Loads in passes over the files still remaining. A file whose link validates is created,
        /// loaded and dropped from the list; one that fails validation, parses to null or throws
        /// stays for the next pass. Links created earlier can change what later ones validate
        /// against, because creation sets dynamic variable types. Passes stop when one loads
        /// nothing, when no files remain, or after 100 passes.
        /// </summary>
        public IEnumerator LoadLinks()
        {
            SaveManager.Instance.CreateDirectory(SaveManager.Instance.linkSavePath);

            int loadsPerFrame = 10;
            int loadsThisFrame = 0;

            List<string> linkFiles = new List<string>(System.IO.Directory.GetFiles(SaveManager.Instance.linkSavePath));

            bool good_load_this_frame = true;
            int nesting = 0;
            while (good_load_this_frame == true && linkFiles.Count > 0 && nesting < 100)
            {
                nesting++;

                good_load_this_frame = false;
                for (int f = 0; f < linkFiles.Count; f++)
                {
                    try
                    {
                        string saveData = System.IO.File.ReadAllText(linkFiles[f]);
                        MLink_Save mLinkInfo = JsonUtility.FromJson<MLink_Save>(saveData);

                        if (mLinkInfo != null)
                        {
                            if (LinkManager.Instance.IsLinkValid(mLinkInfo.upstreamGUID, mLinkInfo.downstreamGUID) == true)
                            {
                                MLink tempLink = CreateLink(mLinkInfo.upstreamGUID, mLinkInfo.downstreamGUID, mLinkInfo.anchorOffsets.ToArray(), mLinkInfo.hasAnchorObject.ToArray(), mLinkInfo.anchorObjectGUIDs.ToArray(), mLinkInfo.ioType, mLinkInfo.variableType, mLinkInfo.GUID, false);

                                if (tempLink != null)
                                {
                                    tempLink.Load(mLinkInfo, saveData, false);
                                }

                                // The file is dropped once its pre-check passes, even if
                                // CreateLink then returned null.
                                linkFiles.RemoveAt(f); f--;
                                good_load_this_frame = true;
                            }
                            else
                            {
                                Debug.Log("Link not valid; will attempt load in next iteration.");
                            }
                        }
                    }
                    catch
                    {
                        Debug.LogWarning("Link load failed");
                    }

                    if (loadsThisFrame >= loadsPerFrame)
                    {
                        loadsThisFrame = 0;
                        yield return new WaitForEndOfFrame();
                    }
                }
            }

            Debug.Log("Links loaded");
            SaveManager.Instance.linksLoaded = true;
        }

        #endregion Link saving

        #region Link networking
        /// <summary>
        /// A joining client asks the master client to replay all links to it, identified by its
        /// actor number.
        /// </summary>
        public void StartLinkReplication()
        {
            pView.RPC("ReplicateLinksToPlayer", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
        }

        [PunRPC]
        protected void ReplicateLinksToPlayer(int plrNumber)
        {
            StartCoroutine(ReplicateLinksToPlayer_Process(plrNumber));
        }

        /// <summary>
        /// On the master client, each existing link is sent only to the requesting player through
        /// the same CreateLink RPC, with isFresh false. It sends ReplicationManager.linksPerFrame
        /// links per frame and then reports completion. The receiver validates each link and drops
        /// it without retrying if its endpoints cannot be resolved there yet.
        /// </summary>
        protected IEnumerator ReplicateLinksToPlayer_Process(int plrNumber)
        {
            Photon.Realtime.Player player = PhotonNetwork.CurrentRoom.GetPlayer(plrNumber);

            MLink[] links = linkContainer.GetComponentsInChildren<MLink>();

            int repsThisFrame = 0;
            for (int i = 0; i < links.Length; i++)
            {
                List<Vector3> linkPointOffsets = new List<Vector3>();
                List<string> linkPointObjectGUIDs = new List<string>();
                List<bool> linkPointHasObject = new List<bool>();
                for (int p = 0; p < links[i].linkAnchorPoints.Count; p++)
                {
                    linkPointOffsets.Add(links[i].linkAnchorPoints[p].anchorOffset);
                    linkPointHasObject.Add(links[i].linkAnchorPoints[p].hasAnchorObject);
                    if (links[i].linkAnchorPoints[p].anchorObject != null)
                    {
                        linkPointObjectGUIDs.Add(links[i].linkAnchorPoints[p].anchorObject.GUID.ToString());
                    }
                    else
                    {
                        linkPointObjectGUIDs.Add(String.Empty);
                    }
                }

                pView.RPC("CreateLink", player, links[i].GetUpstreamGUID().ToString(), links[i].GetDownstreamGUID().ToString(), linkPointOffsets.ToArray(), linkPointHasObject.ToArray(), linkPointObjectGUIDs.ToArray(), (int)links[i].ioType, ProgrammingManager.Instance.VariableTypeToInt(links[i].variableType), links[i].GUID.ToString(), false);

                repsThisFrame++;
                if (repsThisFrame >= ReplicationManager.Instance.linksPerFrame)
                {
                    repsThisFrame = 0;
                    yield return new WaitForEndOfFrame();
                }
            }

            ReplicationManager.Instance.SendLinksReplicated(plrNumber);
        }
        #endregion Link networking
    }
}
