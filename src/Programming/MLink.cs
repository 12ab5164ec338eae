/*
 * Draws and manages one programming wire from an OutputPoint to an InputPoint. SetupLink must run
 * first: it stores both endpoints, adds the link to their connectedLinks and to any computer
 * ports, decides whether the wire belongs inside a computer, builds its segment objects and
 * subscribes UpdateVisibility to the ProgrammingManager mode toggles. While its segments are
 * active, LateUpdate rebuilds and repositions them from the endpoint and anchor positions every
 * frame. Execution signals are queued with ProgrammingManager and flash the wire, and
 * FinalizeExecutionSignal passes them on downstream. GenerateSaveFiles serializes the link to
 * JSON, and Save writes that JSON only when it has changed or the file is missing.
 */
using Game.Saving;
using Game.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Game.EntityFramework;
using Game.ObjectScripts;
using Game.GUIDSystem;

namespace Game.Programming
{
    /// <summary>
    /// Registers with GUIDManager through SetGuid, and keeps its segment GameObjects as children of
    /// its own transform.
    /// </summary>
    public class MLink : MonoBehaviour, GUIDRegisterable
    {
        //== FIELDS ==
        public delegate void LinkChange(MLink changedLink);

        /// <summary>
        /// Assigned only in SetupLink. UpdateSegments, the GUID lookups and the owner lookups
        /// dereference these without null checks, so they rely on setup having run.
        /// </summary>
        protected OutputPoint upstream;
        protected InputPoint downstream;

        //All anchor "gizmos".
        public List<LinkAnchorPoint> linkAnchorPoints = new List<LinkAnchorPoint>();

        //Section of spider segments.
        protected List<Transform> segments = new List<Transform>();

        //If true, link rendering has been set.
        private bool setup = false;

        /// <summary>
        /// Chooses the segment materials and AutoUVScaler settings, and is stored as integers in
        /// the save data.
        /// </summary>
        [HideInInspector]
        public IOType ioType;
        [HideInInspector]
        public System.Type variableType;

        //If true,link is being shown overall.
        protected bool shownOverall = true;

        /// <summary>
        /// Only FlashLinkProcess reads these six materials: the _Overall set when shownOverall is
        /// true, the plain set otherwise.
        /// </summary>
        [Header("Materials")]

        [SerializeField]
        protected Material linkmat_Unlit_Overall;

        [SerializeField]
        protected Material linkmat_HalfLit_Overall;

        [SerializeField]
        protected Material linkmat_Lit_Overall;


        [SerializeField]
        protected Material linkmat_Unlit;

        [SerializeField]
        protected Material linkmat_HalfLit;

        [SerializeField]
        protected Material linkmat_Lit;

        /// <summary>
        /// Invoked only on the local path of DestroyLink, after the link has left both endpoints'
        /// lists and before its GameObject is destroyed.
        /// </summary>
        public LinkChange onLinkDestroyed;

        //== INITIALIZATION ==

        public Guid GUID { get; protected set; }
        public OutputPoint pUpstream
        {
            get
            {
                return upstream;
            }
        }
        public InputPoint pDownstream
        {
            get
            {
                return downstream;
            }
        }

        /// <summary>
        /// Set once in SetupLink. It decides the segment styling, the visibility rules, whether
        /// FlashLink runs outside programming mode, and whether GetOwnerComputer returns anything.
        /// </summary>
        public bool isComputerLink { get; protected set; }

        /// <summary>
        /// Order matters here: endpoints and anchors are stored before the computer-link test,
        /// anchors are sanitized before segments are built, and segments exist before
        /// UpdateVisibility toggles them.
        /// </summary>
        public void SetupLink(IOType type, System.Type varType, OutputPoint _upstream, InputPoint _downstream, List<LinkAnchorPoint> _linkAnchorPoints, bool freshLink)
        {
            //Ensure we only set up once!
            if (setup)
            {
                // A second call returns early, so the link is never added twice to an endpoint's
                // connectedLinks and never subscribes twice to the mode toggles.
                Debug.LogWarning("Wire segment already set up!");
                return;
            }
            setup = true;

            //Get a refference to the upstream and downstream connection.
            upstream = _upstream;
            downstream = _downstream;

            //Get our wire type.
            ioType = type;
            variableType = varType;

            //Get our anchors.
            linkAnchorPoints.AddRange(_linkAnchorPoints);

            //Register that we are connected to both spots.
            upstream.connectedLinks.Add(this);
            // Being in connectedLinks is what lets OutputPoint.ReceiveSignal forward execution
            // here, and lets OutputPoint.SetIOType destroy this link when the point's type
            // changes.
            downstream.connectedLinks.Add(this);

            //Connect to the dynamic variable if needed.
            if (upstream.owner_computerport != null)
            {
                // Computer ports are told about each link that is attached to them, at either end.
                upstream.owner_computerport.OnLinkAdded(this);
            }

            if (downstream.owner_computerport != null)
            {
                downstream.owner_computerport.OnLinkAdded(this);
            }

            //IF the port is a computer port, hide it when computer mode is not active no matter what.
            isComputerLink = false;
            // Since && binds tighter than ||, each line is its own test: an input computer port
            // upstream, or an upstream function, variable or event owned by a virtual object,
            // marks this as a computer link.
            if(_upstream.owner_computerport != null && _upstream.owner_computerport is MComputerPort_Input || 
                _upstream.owner_function != null && _upstream.owner_function.ownerVirtualObject != null ||
                _upstream.owner_variable != null && _upstream.owner_variable.ownerVirtualObject != null ||
                _upstream.owner_event != null && _upstream.owner_event.ownerVirtualObject != null)
            {
                isComputerLink = true;
            }

            // The downstream test mirrors the upstream one but uses the output port type and has
            // no event case.
            if (_downstream.owner_computerport != null && _downstream.owner_computerport is MComputerPort_Output ||
                _downstream.owner_function != null && _downstream.owner_function.ownerVirtualObject != null ||
                _downstream.owner_variable != null && _downstream.owner_variable.ownerVirtualObject != null)
            {
                isComputerLink = true;
            }

            //Sanitize the anchors.
            SanitizeLinkAnchors();

            //Setup our rendering.
            UpdateSegments();

            // Applies the current mode's visibility right away instead of waiting for the next
            // toggle event.
            UpdateVisibility(false);

            //Push dynamic value on fresh link.
            if(freshLink && downstream.GetUpstreamVariable() != null)
            {
                // Only a freshly created link pushes a value; this gives the new downstream input
                // the current value of the upstream variable at once.
                Debug.Log("Fresh link value push.");
                downstream.GetUpstreamVariable().PushValueDownstream();
            }

            // Both toggles recompute visibility. DestroyLink removes these handlers on its local
            // path.
            Singleton<ProgrammingManager>.Instance.onComputerViewToggled += UpdateVisibility;
            Singleton<ProgrammingManager>.Instance.onProgrammingToggled += UpdateVisibility;
        }

        /// <summary>
        /// Running in LateUpdate lets the wire follow endpoints and anchors that moved during this
        /// frame's Update. The segmentsActive gate skips hidden links.
        /// </summary>
        protected virtual void LateUpdate()
        {
            //If we are still visible and active, update our render positions.
            if (segmentsActive)
            {
                UpdateSegments();
            }
        }

        /// <summary>
        /// Outside programming mode the wire is hidden with colliders off. In programming mode, a
        /// computer link shows only while its own computer is open, and any other link shows only
        /// while no computer is open.
        /// </summary>
        protected void UpdateVisibility(bool f)
        {
            //Cull missing anchors, as their coordinates are difficult to predict.
            SanitizeLinkAnchors();

            //Check for culling when we are not in programming mode.
            bool collidersEnabled = false;
            if (Singleton<ProgrammingManager>.Instance.programmingMode)
            {
                //If we are a computer link, hide if we are not on the correct computer.
                if (isComputerLink)
                {
                    // The null check stops a computer link whose GetOwnerComputer returns null
                    // from matching when no computer is open (null == null).
                    if (Singleton<ProgrammingManager>.Instance.computer != null && Singleton<ProgrammingManager>.Instance.computer == GetOwnerComputer())
                    {
                        UpdateSegments();
                        SetSegmentsActive(true);
                        collidersEnabled = true;
                    }
                    else
                    {
                        SetSegmentsActive(false);
                        collidersEnabled = false;
                    }

                }
                else
                {
                    //If not a computer link, show only when not in computer mode.
                    bool overallVisible = false;
                    // A computer is open, so this world-level wire stays hidden and cannot be
                    // clicked.
                    if (Singleton<ProgrammingManager>.Instance.computer != null)
                    {
                        collidersEnabled = false;
                    }
                    else
                    {
                        collidersEnabled = true;
                        overallVisible = true;
                    }

                    SetSegmentsActive(overallVisible);
                    if (overallVisible)
                    {
                        UpdateSegments();
                    }
                }
            }
            else
            {
                //Ensure we are hidden, we are in the real world.
                SetSegmentsActive(false);
            }

            // Colliders are set in every branch. In the non-programming branch collidersEnabled
            // keeps its initial false.
            SetCollidersActive(collidersEnabled);
        }

        /// <summary>
        /// Removes anchors whose anchor object has been destroyed, which shows up as a Unity null.
        /// Anchors that never had an object are kept.
        /// </summary>
        protected void SanitizeLinkAnchors()
        {
            for(int i = 0; i < linkAnchorPoints.Count; i++)
            {
                if(linkAnchorPoints[i].hasAnchorObject && linkAnchorPoints[i].anchorObject == null)
                {
                    linkAnchorPoints.RemoveAt(i);
                    // Steps back after a removal so the element that shifted into slot i is
                    // checked too. For [A, B (destroyed), C], B is removed at i=1, i drops to 0,
                    // and the loop then checks C at i=1.
                    i--;
                }
            }
        }

        /// <summary>
        /// Also records segmentsActive, which decides whether LateUpdate keeps repositioning the
        /// segments.
        /// </summary>
        protected void SetSegmentsActive(bool active)
        {
            segmentsActive = active;
            for (int i = 0; i < segments.Count; i++)
            {
                segments[i].gameObject.SetActive(active);
            }
        }

        protected void SetCollidersActive(bool active)
        {
            for (int i = 0; i < segments.Count; i++)
            {
                // Expects every segment prefab to have a child named "Model" with a Collider
                // component.
                segments[i].transform.Find("Model").GetComponent<Collider>().enabled = active;
            }
        }

        //=============
        protected void UpdateSegments()
        {
            //Gather a list of actual world anchor coordinates.
            List<Vector3> anchorCoordinates = new List<Vector3>();

            //First, push the position of the upstream.
            Vector3 upstreamAnchor = upstream.GetConnectionPoint();
            // The coordinate list always runs upstream point, then each anchor in order, then
            // downstream point, so consecutive pairs bound one segment each.
            Vector3 downstreamAnchor = downstream.GetConnectionPoint();
            anchorCoordinates.Add(upstreamAnchor);

            //Fetch the world position of each anchor.
            for (int i = 0; i < linkAnchorPoints.Count; i++)
            {
                anchorCoordinates.Add(linkAnchorPoints[i].GetWorldPos());
            }

            //Fetch the downstream position.
            anchorCoordinates.Add(downstreamAnchor);


            //==============

            //Attempt to prune extra link segments.
            int segmentGoal = anchorCoordinates.Count - 1;
            // N points need N-1 segments. For example, two anchors give 4 points and 3 segments.
            // Extra segments are removed from the end of the list.
            while (segmentGoal < segments.Count)
            {
                Destroy(segments[segments.Count - 1].gameObject);
                segments.RemoveAt(segments.Count - 1);
            }

            //Add missing segments
            while (segmentGoal > segments.Count)
            {
                // Only newly created segments get styled here. Segments that already exist keep
                // their materials and scaling.
                Transform seg = Instantiate(Singleton<LinkManager>.Instance.linkSegmentPrefab, transform).transform;

                //If we are a computer link, set ourselves up for computer rendering.
                if (isComputerLink)
                {
                    // Computer links use a much thinner model than the prefab.
                    seg.Find("Model").localScale = new Vector3(0.0035f, 0.5f, 0.0035f);
                    
                    Singleton<ProgrammingVisuals>.Instance.SetupLinkSegmentMaterials(seg, ioType, variableType);
                    // Dynamic-variable wires tile less and slide more slowly than other computer
                    // wires (2.5 and 0.75 against 20 and 3).
                    if(variableType == typeof(MVariable_Dynamic))
                    {
                        seg.Find("Model").GetComponent<AutoUVScaler>().tileFactor = 2.5f;
                        seg.Find("Model").GetComponent<AutoUVScaler>().slideSpeed = 0.75f;
                    }
                    else
                    {
                        seg.Find("Model").GetComponent<AutoUVScaler>().tileFactor = 20f;
                        seg.Find("Model").GetComponent<AutoUVScaler>().slideSpeed = 3f;
                    }
                }
                else
                {
                    //Overall rendering (not on a computer).
                    Singleton<ProgrammingVisuals>.Instance.SetupLinkSegmentMaterials_Overall(seg, ioType, variableType);
                    // Non-dynamic overall wires keep the prefab's AutoUVScaler defaults.
                    if(variableType == typeof(MVariable_Dynamic))
                    {
                        seg.Find("Model").GetComponent<AutoUVScaler>().tileFactor = 0.5f;
                        seg.Find("Model").GetComponent<AutoUVScaler>().slideSpeed = 0.6f;
                    }
                }

                // The positioning call below distributes segments across the anchor coordinates.
                segments.Add(seg);
            }


            //============

            //Spread segments between the anchors.
            Singleton<LinkManager>.Instance.PositionSegments(segments, anchorCoordinates, true);
        }

        /// <summary>
        /// Recolors the segments that currently exist, using ProgrammingVisuals materials. The flag
        /// also decides which material set FlashLinkProcess uses.
        /// </summary>
        public virtual void SetLinkShownOverall(bool overall)
        {
            shownOverall = overall;
            if (overall)
            {
                //Valid overall.
                Material mat = Singleton<ProgrammingVisuals>.Instance.GetLinkMaterial_Overall(ioType, variableType);
                List<MeshRenderer> rends = new List<MeshRenderer>();
                for (int i = 0; i < segments.Count; i++)
                {
                    rends.Add(segments[i].Find("Model").GetComponent<MeshRenderer>());
                }
                ApplyMat(rends, mat);
            }
            else
            {
                //Return to specific link hue.
                Material mat = Singleton<ProgrammingVisuals>.Instance.GetLinkMaterial(ioType, variableType);
                List<MeshRenderer> rends = new List<MeshRenderer>();
                for (int i = 0; i < segments.Count; i++)
                {
                    rends.Add(segments[i].Find("Model").GetComponent<MeshRenderer>());
                }
                ApplyMat(rends, mat);
            }
        }
        //===========


        public virtual void SetGuid(Guid guid)
        {
            // A previously assigned GUID is deregistered first, so the manager does not keep the
            // old key. On the first call the GUID is still empty and the link is only registered.
            if (GUID != Guid.Empty)
            {
                Singleton<GUIDManager>.Instance.DeregisterObject(this);
            }

            GUID = guid;
            Singleton<GUIDManager>.Instance.RegisterObject(this);
        }

        //Local function call, usually from network.
        public virtual void DestroyLink(bool network)
        {
            // With network true, removal is handed to LinkManager.DestroyLink and nothing is torn
            // down here.
            if (network)
            {
                Singleton<LinkManager>.Instance.DestroyLink(this);
            }
            else
            {
                // These null checks let the teardown run on a link whose SetupLink never assigned
                // its endpoints.
                if (upstream != null)
                {
                    upstream.connectedLinks.Remove(this);
                }

                if (downstream != null)
                {
                    downstream.connectedLinks.Remove(this);
                }

                if(onLinkDestroyed != null)
                {
                    onLinkDestroyed(this);
                }

                // Unsubscribing keeps the ProgrammingManager singleton from calling
                // UpdateVisibility on a destroyed link.
                Singleton<ProgrammingManager>.Instance.onComputerViewToggled -= UpdateVisibility;
                Singleton<ProgrammingManager>.Instance.onProgrammingToggled -= UpdateVisibility;

                // Unity defers the actual destruction to the end of the current frame.
                Destroy(gameObject);
            }
        }



        //Called by the owner process (i.e. function or event), NOT the link.
        public void ReceiveExecutionSignal()
        {
            //Add ourselves to the execution queue.
            Singleton<ProgrammingManager>.Instance.QueueLinkExecution(this);
            // The flash starts when the signal is queued. Delivery to the downstream input happens
            // separately, in FinalizeExecutionSignal.
            FlashLink();
        }

        public void FinalizeExecutionSignal()
        {
            // Completes the hop begun in ReceiveExecutionSignal by handing the signal to the
            // downstream InputPoint.
            downstream.RecieveSignal();
        }

        protected void FlashLink()
        {
            //Dont show if the link is a computer link and programming mode is not active.
            if (isComputerLink && !Singleton<ProgrammingManager>.Instance.programmingMode)
            {
                return;
            }

            // Stopping the running flash keeps two coroutines from interleaving material swaps
            // when signals arrive close together.
            if (flashCoroutine != null)
            {
                StopCoroutine(flashCoroutine);
            }
            flashCoroutine = StartCoroutine(FlashLinkProcess());
        }

        private Coroutine flashCoroutine;
        /// <summary>
        /// Steps through half-lit, lit, half-lit and unlit, 0.025 s apart, so each flash lasts
        /// about 0.075 s. The renderer list is taken at the start, so segments added during a flash
        /// are not recolored.
        /// </summary>
        protected IEnumerator FlashLinkProcess()
        {
            List<MeshRenderer> rends = new List<MeshRenderer>();
            for (int i = 0; i < segments.Count; i++)
            {
                rends.Add(segments[i].Find("Model").GetComponent<MeshRenderer>());
            }

            //Flash.
            if (shownOverall)
            {
                ApplyMat(rends, linkmat_HalfLit_Overall);
            }
            else
            {
                ApplyMat(rends, linkmat_HalfLit);
            }
            yield return new WaitForSeconds(0.025f);

            if (shownOverall)
            {
                ApplyMat(rends, linkmat_Lit_Overall);
            }
            else
            {
                ApplyMat(rends, linkmat_Lit);
            }
            yield return new WaitForSeconds(0.025f);

            if (shownOverall)
            {
                ApplyMat(rends, linkmat_HalfLit_Overall);
            }
            else
            {
                ApplyMat(rends, linkmat_HalfLit);
            }
            yield return new WaitForSeconds(0.025f);

            if (shownOverall)
            {
                ApplyMat(rends, linkmat_Unlit_Overall);
            }
            else
            {
                ApplyMat(rends, linkmat_Unlit);
            }
            // Clearing the handle tells FlashLink that no flash is running.
            flashCoroutine = null;
        }

        private void ApplyMat(List<MeshRenderer> rends, Material mat)
        {
            for (int i = 0; i < rends.Count; i++)
            {
                rends[i].material = mat;
            }
        }
        //=============================================
        public Guid GetUpstreamGUID()
        {
            // Checks owners in the order function, event, variable, computer port, and returns
            // Guid.Empty when none is set. GenerateSaveFiles stores the result to identify the
            // upstream end.
            if (upstream.owner_function != null)
            {
                return upstream.owner_function.GUID;
            }
            else if (upstream.owner_event != null)
            {
                return upstream.owner_event.GUID;
            }
            else if (upstream.owner_variable != null)
            {
                return upstream.owner_variable.GUID;
            }
            else if (upstream.owner_computerport != null)
            {
                return upstream.owner_computerport.GUID;
            }

            //If no idea return empty.
            return Guid.Empty;
        }

        public Guid GetDownstreamGUID()
        {
            // Same lookup as upstream, but without an event case.
            if (downstream.owner_function != null)
            {
                return downstream.owner_function.GUID;
            }
            else if (downstream.owner_variable != null)
            {
                return downstream.owner_variable.GUID;
            }
            else if (downstream.owner_computerport != null)
            {
                return downstream.owner_computerport.GUID;
            }

            //If no idea return empty.
            return Guid.Empty;
        }

        /// <summary>
        /// The computer is read from the downstream side only. For a port, the as-cast yields null
        /// when the port's owner object is not a Computer.
        /// </summary>
        public Computer GetOwnerComputer()
        {
            //When computer links are not active, return null.
            if (!isComputerLink)
            {
                return null;
            }

            //Fetch from the downstream owner.
            if (downstream.owner_function != null && downstream.owner_function.ownerVirtualObject != null)
            {
                return downstream.owner_function.ownerVirtualObject.ownerComputer;
            }
            else if (downstream.owner_variable != null && downstream.owner_variable.ownerVirtualObject != null)
            {
                return downstream.owner_variable.ownerVirtualObject.ownerComputer;
            }
            else if (downstream.owner_computerport != null)
            {
                return downstream.owner_computerport.ownerObject as Computer;
            }

            return null;
        }

        public PlaceableObject GetUpstreamOwnerObject()
        {
            // A computer port wins only if it has an owner object; otherwise the event, function
            // and variable owners are tried in that order.
            if (upstream.owner_computerport != null && upstream.owner_computerport.ownerObject != null)
            {
                return upstream.owner_computerport.ownerObject;
            }
            else if (upstream.owner_event != null)
            {
                if (upstream.owner_event.ownerObject != null)
                {
                    return upstream.owner_event.ownerObject;
                }
                else
                {
                    // When an owner has no physical object, its virtual object's computer is used,
                    // so ownerVirtualObject must be set in that case.
                    return upstream.owner_event.ownerVirtualObject.ownerComputer;
                }
            }
            else if (upstream.owner_function != null)
            {
                if (upstream.owner_function.ownerObject != null)
                {
                    return upstream.owner_function.ownerObject;
                }
                else
                {
                    return upstream.owner_function.ownerVirtualObject.ownerComputer;
                }
            }
            else if (upstream.owner_variable != null)
            {
                if (upstream.owner_variable.ownerObject != null)
                {
                    return upstream.owner_variable.ownerObject;
                }
                else
                {
                    return upstream.owner_variable.ownerVirtualObject.ownerComputer;
                }
            }

            return null;
        }

        public PlaceableObject GetDownstreamOwnerObject()
        {
            // Same as the upstream lookup, but without an event case.
            if (downstream.owner_computerport != null && downstream.owner_computerport.ownerObject != null)
            {
                return downstream.owner_computerport.ownerObject;
            }
            else if (downstream.owner_function != null)
            {
                if (downstream.owner_function.ownerObject != null)
                {
                    return downstream.owner_function.ownerObject;
                }
                else
                {
                    return downstream.owner_function.ownerVirtualObject.ownerComputer;
                }
            }
            else if (downstream.owner_variable != null)
            {
                if (downstream.owner_variable.ownerObject != null)
                {
                    return downstream.owner_variable.ownerObject;
                }
                else
                {
                    return downstream.owner_variable.ownerVirtualObject.ownerComputer;
                }
            }

            return null;
        }

        //=== SAVE/LOAD ====
        protected string originalSaveString = string.Empty;
        /// <summary>
        /// Holds the JSON built by GenerateSaveFiles. Save compares it with originalSaveString to
        /// decide whether to write.
        /// </summary>
        protected string saveString = string.Empty;
        /// <summary>
        /// Starts true, so LateUpdate repositions segments until SetSegmentsActive first turns them
        /// off.
        /// </summary>
        protected bool segmentsActive = true;

        /// <summary>
        /// The three lists are parallel, one entry per anchor. A free anchor stores an empty GUID
        /// string so the indices stay aligned: anchors [object X, free, object Y] give [X's GUID,
        /// "", Y's GUID].
        /// </summary>
        public void GenerateSaveFiles()
        {
            List<Vector3> anchorOffsets = new List<Vector3>();
            List<string> anchorObjectGUIDs = new List<string>();
            List<bool> anchorObjectsActive = new List<bool>();
            for (int i = 0; i < linkAnchorPoints.Count; i++)
            {
                anchorOffsets.Add(linkAnchorPoints[i].anchorOffset);
                anchorObjectsActive.Add(linkAnchorPoints[i].hasAnchorObject);
                if (linkAnchorPoints[i].anchorObject != null)
                {
                    anchorObjectGUIDs.Add(linkAnchorPoints[i].anchorObject.GUID.ToString());
                }
                else
                {
                    anchorObjectGUIDs.Add(string.Empty);
                }
            }
            // variableType is stored as the integer that ProgrammingManager maps it to, since a
            // System.Type value cannot be serialized directly.
            MLink_Save saveClass = new MLink_Save(GUID.ToString(), GetUpstreamGUID().ToString(), GetDownstreamGUID().ToString(), (int)ioType, Singleton<ProgrammingManager>.Instance.VariableTypeToInt(variableType), anchorOffsets, anchorObjectsActive, anchorObjectGUIDs);
            // The true argument makes JsonUtility produce indented output.
            saveString = JsonUtility.ToJson(saveClass, true);
        }
        public void Save(string parentPath)
        {
            // The file name is "Link_" plus the first six characters of the GUID's standard string
            // form plus the save extension.
            string path = Path.Combine(parentPath, Singleton<SaveManager>.Instance.GenerateFilesafeName_IgnoreDupes("Link_" + GUID.ToString().Substring(0,6) + Singleton<SaveManager>.Instance.pSaveFileExtension));
            // The path is recorded before the early return below, so it is listed whether or not a
            // write happens.
            Singleton<SaveManager>.Instance.validPaths.Add(path);

            //If we already exist and not changed don't screw with the disk.
            if (saveString == originalSaveString && File.Exists(Path.Combine(path)))
            {
                // Skips the write when the JSON matches what was last loaded or written and the
                // file is still on disk.
                return;
            }

            // The baseline is updated only when a write actually happens.
            originalSaveString = saveString;
            Singleton<SaveManager>.Instance.WriteFile(path, saveString);
        }

        public void Load(MLink_Save saveClass, string _saveString, bool loadedAsCreation)
        {
            // Keeping the loaded JSON as the baseline means an unchanged link is not rewritten on
            // the next Save.
            originalSaveString = _saveString;

            //IF loaded as part of a paste, cull empty invalid links.
            if (loadedAsCreation)
            {
                for(int i = 0; i < linkAnchorPoints.Count; i++)
                {
                    // A pasted link drops every anchor without an anchor object. The i-- keeps the
                    // loop from skipping the element that shifts into the freed slot.
                    if (!linkAnchorPoints[i].hasAnchorObject)
                    {
                        linkAnchorPoints.RemoveAt(i);
                        i--;
                    }
                }
            }
        }
    }
}
