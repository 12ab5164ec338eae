/*
 * Gives the player a hand-held welding tool with two jobs: deleting welds and welding groups of
 * placeable objects. It shows a marker at each nearby weld, and holding right click on a marker
 * deletes that weld. Left click on a placeable object starts a weld: BeginWeld builds a
 * see-through copy of the object's whole connected group, plus a shrunken, hidden copy that
 * carries collision trackers. UpdateWelding moves both copies each frame to follow a surface
 * raycast and tints the visible copy when placement is blocked. FinishWeld then moves the real
 * objects to the copy's pose and creates the weld, while CancelWeld throws the copies away. Equip
 * must run before Update, because it creates the marker container and finds the screen text that
 * later frames write to.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Game.Player;
using Game.Utilities;
using Game.AnimationFramework;
using Game.InventoryFramework;
using Game.EntityFramework;
using Game.Welding;
using Game.Building;
using Game.UI;
using UnityEngine.UI;
using Game.Settings;

namespace Game.Equipping {
    public class WeldTool : CraftableObject, IEquippable {
        [Header("Settings - Welding")]
        [SerializeField][Range(0, 500)] protected float weldDisplayRange = 64;
        /// <summary>
        /// Length of the camera raycast that picks the hovered weld marker; only layers in
        /// weldIndicatorDetection are hit.
        /// </summary>
        [SerializeField][Range(0, 100)] protected float weldDetectionRange = 8;
        [SerializeField] protected Color outlineEffectColor = Color.white;
        [SerializeField][Range(0, 10)] protected float outlineEffectWidth = 5;
        /// <summary>
        /// Seconds right click must be held on one marker before its weld is destroyed. The radial
        /// fill is holdTime divided by this, so 0.19 s held with the default 0.38 shows half full.
        /// </summary>
        [SerializeField][Range(0, 1)] protected float weldDestroyHoldTime = 0.38f;
        /// <summary>
        /// BeginWeld refuses when the connected group has more objects than this. With the default
        /// 100, a group of 100 is allowed and a group of 101 flashes the limit message.
        /// </summary>
        [SerializeField][Range(0, 500)] protected int maxConnections = 100;
        /// <summary>
        /// Cleared while a weld is in progress, which makes UpdateWeldIndicators remove every
        /// marker. Set again when the weld finishes or is cancelled.
        /// </summary>
        [SerializeField] protected bool displayWeldIndicators = true;
        /// <summary>
        /// Each collision-test copy is scaled by 1 minus this value. The default 0.3 gives a scale
        /// of 0.7, so light touching at the edges does not count as a collision.
        /// </summary>
        [SerializeField][Range(0, 1)] protected float collisionTolerance = 0.3f;
        [Header("Settings - Object Hover")]
        [SerializeField][Range(0, 100)] protected float objectDetectionRange = 8;

        [HeaderAttribute("IEquippable Settings")]
        private bool isEquipped = false;
        protected float durability;

        /// <summary>
        /// Layers the hover raycast may hit; weld marker prefabs must be on one of these layers to
        /// be hoverable.
        /// </summary>
        [SerializeField] protected LayerMask weldIndicatorDetection;
        /// <summary>
        /// Layers the object hover raycast may hit when looking for something to weld.
        /// </summary>
        [SerializeField] protected LayerMask objectDetectionLayerMask;

        [HeaderAttribute("Weld Prefabs")]
        [SerializeField] protected GameObject weldIndicatorPrefab;
        [SerializeField] protected GameObject canvasPrefab;
        [SerializeField] protected Material weldIndicatorMat;
        [SerializeField] protected Material hoveredWeldIndicatorMat;
        /// <summary>
        /// Returned through thirdPersonModel.
        /// </summary>
        public GameObject thirdPersonModelPrefab;

        [HeaderAttribute("Audio")]
        [SerializeField] protected AudioSource equipSound;
        [SerializeField] protected AudioSource screenWhirlSound;
        [SerializeField] protected AudioSource weldConfirmSound;
        [SerializeField] protected AudioSource weldRemoveSound;

        protected Transform weldIndicatorContainer;
        /// <summary>
        /// These three collections form a two-way map between markers and welds.
        /// CreateWeldIndicator and RemoveWeldIndicator keep them matched, and UpdateWeldIndicators
        /// prunes list entries whose mapping has gone.
        /// </summary>
        protected List<Transform> weldIndicators = new List<Transform>();
        protected Dictionary<Transform, BaseWeld> weldIndicatorToClass = new Dictionary<Transform, BaseWeld>();
        protected Dictionary<BaseWeld, Transform> weldClassToIndicator = new Dictionary<BaseWeld, Transform>();
        /// <summary>
        /// Set afresh every Update by UpdateWeldHover: the registered marker under the crosshair,
        /// or null.
        /// </summary>
        protected Transform hoveredWeldIndicator;
        /// <summary>
        /// Seconds right click has been held on the same hovered marker; reset to 0 on any frame
        /// without that.
        /// </summary>
        protected float holdTime;
        protected Text screenText;

        /// <summary>
        /// The placeable object that was clicked to start the weld; null whenever no weld is in
        /// progress.
        /// </summary>
        protected PlaceableObject targetObject;
        /// <summary>
        /// The rigidbody-bearing object under the original click. FinishWeld uses it as the first
        /// side of the new weld and as the frame for the local anchor.
        /// </summary>
        protected GameObject targetSubObject;
        protected bool isWelding;
        /// <summary>
        /// Mean pHoldDistance of the copies; how far in front of the camera the copy floats when no
        /// surface is hit.
        /// </summary>
        protected float averageHoldDistance;
        /// <summary>
        /// A child of the copied target whose up axis points into the clicked face (the negated
        /// normal) at the clicked point. Alignment and twisting turn the copy around this point.
        /// </summary>
        protected Transform hitIndicator;
        /// <summary>
        /// The clicked point in the target's local space. UpdateWelding uses it to put that same
        /// point onto the surface hit.
        /// </summary>
        protected Vector3 weldHitOffset;
        protected Transform templateContainer;
        protected PlaceableObject targetTemplateObject;
        /// <summary>
        /// Pose of each non-target copy in the real target's local frame, captured in BeginWeld and
        /// replayed onto the copies.
        /// </summary>
        protected Dictionary<PlaceableObject, Vector3> objectRelativePosition = new Dictionary<PlaceableObject, Vector3>();
        protected Dictionary<PlaceableObject, Quaternion> objectRelativeRotation = new Dictionary<PlaceableObject, Quaternion>();
        protected List<PlaceableObject> templateObjects = new List<PlaceableObject>();
        /// <summary>
        /// While true, hover code leaves screenText alone so the flashing limit message is not
        /// overwritten.
        /// </summary>
        protected bool isDisplayingExceededLimit;
        protected Coroutine exceededLimitCoroutine;
        /// <summary>
        /// yAxisRot is the smoothed twist in degrees about hitIndicator's up axis; targetYAxisRot
        /// is the value it eases toward.
        /// </summary>
        protected float yAxisRot;
        protected float targetYAxisRot;
        /// <summary>
        /// Elapsed press time divided by the curve duration, used to sample the rotation speed
        /// curve.
        /// </summary>
        protected float timeSinceRotStart;
        protected float calculatedRotRate;
        /// <summary>
        /// The copy container's rotation after the previous frame's smoothing; the starting point
        /// of the next Lerp.
        /// </summary>
        private Quaternion lastRotation = Quaternion.identity;
        /// <summary>
        /// Makes the first aligned frame of a weld snap to the surface instead of easing from the
        /// floating pose.
        /// </summary>
        protected bool skipNextFrameSmoothing;
        /// <summary>
        /// A hidden, shrunken duplicate of the copy container whose CollisionTrackers decide
        /// whether placement is blocked.
        /// </summary>
        protected Transform collisionDetectionContainer;
        protected List<CollisionTracker> collisionTrackers = new List<CollisionTracker>();
        /// <summary>
        /// Placement validity from the previous frame, so the copies' material is only reapplied
        /// when validity changes.
        /// </summary>
        protected bool ableToPlaceLastFrame = true;

        /// <summary>
        /// Set when a weld finishes and cleared on left-mouse release. The left click that finishes
        /// a weld is still a button-down in the same LateUpdate, when UpdateObjectHover runs right
        /// after; without this flag that click would start a new weld at once.
        /// </summary>
        protected bool finishedWeldLastMouseDown = false;

        public bool pIsEquipped { get { return isEquipped; } }
        /// <summary>
        /// Setting durability also writes the value through to the inventory's equipped item.
        /// </summary>
        public float pDurability { get { return durability; } set { durability = value; Inventory.Instance.equippedItem.SetDurability(value); } }

        public GameObject thirdPersonModel { get { return thirdPersonModelPrefab; } }

        protected Transform playerCam { get { return PlayerCamera.Instance.pPlayerCam.transform; } }

        protected override void Awake() {
            base.Awake();
        }

        /// <summary>
        /// Parents the tool to the right wrist with fixed local offsets. It turns off gravity,
        /// makes the rigidbody kinematic and disables the tool's colliders, so the tool follows the
        /// hand without physics pushing it. It then plays the equip animations, creates the marker
        /// container under the scene object named "_Dynamic" and finds the screen text by child
        /// path.
        /// </summary>
        public void Equip() {
            if (isEquipped) { return; }
            isEquipped = true;

            GetComponent<Rigidbody>().useGravity = false;
            GetComponent<Rigidbody>().isKinematic = true;
            BuildingSystem.Instance.DisableObjectColliders(gameObject);

            transform.SetParent(ArmController.Instance.pRightWristContainer);
            transform.localEulerAngles = new Vector3(6.71f, -198.321f, 96.8f);
            transform.localPosition = new Vector3(-0.1002f, -0.0064f, -0.16f);
            ArmController.Instance.ShowArms();
            ArmController.Instance.PlayAnimation("Arms_WeldTool_Equip", 1, 0, true);

            GetComponent<Animation>().Play("WeldTool_Equip");
            GetComponent<Animation>()["WeldTool_Equip"].layer = 1;

            weldIndicatorContainer = new GameObject("WeldIndicatorContainer").transform;
            weldIndicatorContainer.SetParent(GameObject.Find("_Dynamic").transform);
            screenText = transform.Find("model/Screen/Canvas/Image/Text").GetComponent<Text>();
            screenText.text = "Nothing detected";

            // The effects volume setting is a percentage, so a clip volume of 0.5 with a setting
            // of 80 becomes 0.5 × 80 / 100 = 0.4.
            equipSound.volume *= SettingsManager.Instance.effectsVolume / 100.0f;
            screenWhirlSound.volume *= SettingsManager.Instance.effectsVolume / 100.0f;

            equipSound.Play();
            screenWhirlSound.Play();
        }

        /// <summary>
        /// Outlines are removed before the maps are cleared, because looking up the hovered weld
        /// needs its map entry. Destroying the container also destroys every marker object in it,
        /// and the tool destroys itself last, so the tool cannot be equipped again.
        /// </summary>
        public void Unequip() {
            if (!isEquipped) { return; }
            isEquipped = false;

            ArmController.Instance.HideArms();
            
            if (hoveredWeldIndicator != null) {
                RemoveOutlines(weldIndicatorToClass[hoveredWeldIndicator]);
            }
            // An active weld owns copy and collision containers in the scene; cancelling destroys
            // them before the tool goes away.
            if (isWelding) {
                CancelWeld();
            }

            // Clears the hold-to-delete HUD so a half-filled ring does not stay on screen after
            // unequipping.
            HUDSystem.Instance.pRadialIndicator.fillAmount = 0;
            HUDSystem.Instance.pActionText.enabled = false;

            weldIndicators.Clear();
            weldClassToIndicator.Clear();
            weldIndicatorToClass.Clear();
            Destroy(weldIndicatorContainer.gameObject);
            Destroy(this.gameObject);
        }


        protected override void Update() {
            // The indicators are updated before the pause check so they still track welds while the
            // game is paused.
            base.Update();
            UpdateWeldIndicators();

            // While paused, hover, delete and rotation input are skipped.
            if (PauseMenu.Instance.pIsPaused) { return; }

            UpdateWeldHover();
            // Releasing left click re-arms weld starting after a finished weld.
            if (Input.GetMouseButtonUp(0)) { finishedWeldLastMouseDown = false; }

            if (isWelding) {
                CalculateAxisRotation();
                // Right click cancels only when the inventory is closed, so inventory clicks do
                // not drop the weld.
                if (Input.GetMouseButtonDown(1) && !Inventory.Instance.isOpen) { CancelWeld(); }
                // Middle mouse resets only the target twist; yAxisRot then eases back to 0 through
                // the Lerp in CalculateAxisRotation.
                if (Input.GetKeyDown(KeyCode.Mouse2)) { targetYAxisRot = 0f; }
            }
        }

        /// <summary>
        /// Runs after every Update, so cancels and hover changes from this frame are already
        /// applied. isWelding is tested twice instead of using else: when UpdateWelding finishes a
        /// weld, UpdateObjectHover runs in the same frame, and finishedWeldLastMouseDown stops it
        /// from starting another.
        /// </summary>
        protected virtual void LateUpdate() {
            if (isWelding) {
                UpdateWelding();
            }
            if (!isWelding) {
                UpdateObjectHover();
            }
        }



        /// <summary>
        /// First pass: drops list entries that have no mapping or map to null, and removes markers
        /// whose weld reports isDestroyed. After each removal i is stepped back because the next
        /// entry shifts down; for example, in [A, B, C] removing A at index 0 moves B to 0, which
        /// is checked next. Second pass: makes sure each weld in range has a marker while markers
        /// are shown, and removes the rest.
        /// </summary>
        protected void UpdateWeldIndicators() {
            for (int i = 0; i < weldIndicators.Count; i++) {
                if (!weldIndicatorToClass.ContainsKey(weldIndicators[i])) {
                    Transform indicator = weldIndicators[i];

                    weldIndicators.Remove(indicator);
                    i--;
                    Destroy(indicator.gameObject);
                } else if (weldIndicatorToClass[weldIndicators[i]] == null) {
                    Transform indicator = weldIndicators[i];

                    weldIndicators.Remove(indicator);
                    i--;
                    Destroy(indicator.gameObject);
                } else if (weldIndicatorToClass[weldIndicators[i]].isDestroyed) {
                    RemoveOutlines(weldIndicatorToClass[weldIndicators[i]]);
                    RemoveWeldIndicator(weldIndicatorToClass[weldIndicators[i]]);
                    i--;
                }
            }
            for (int i = 0; i < WeldingSystem.Instance.welds.Count; i++) {
                if (Vector3.Distance(WeldingSystem.Instance.welds[i].object1WeldWorldPos, playerCam.position) <= weldDisplayRange && displayWeldIndicators) {
                    if (!weldClassToIndicator.ContainsKey(WeldingSystem.Instance.welds[i])) {
                        CreateWeldIndicator(WeldingSystem.Instance.welds[i]);
                    }
                    // Markers are re-placed every frame, so they follow welded objects as they
                    // move; the weld's object1WeldWorldRot is used as the marker's up direction.
                    weldClassToIndicator[WeldingSystem.Instance.welds[i]].position = WeldingSystem.Instance.welds[i].object1WeldWorldPos;
                    weldClassToIndicator[WeldingSystem.Instance.welds[i]].up = WeldingSystem.Instance.welds[i].object1WeldWorldRot;
                } else if (weldClassToIndicator.ContainsKey(WeldingSystem.Instance.welds[i])) {
                    RemoveWeldIndicator(WeldingSystem.Instance.welds[i]);
                }
            }
        }
        /// <summary>
        /// Ignores null welds and welds that already have a marker, so calling it twice for one
        /// weld creates one marker.
        /// </summary>
        protected void CreateWeldIndicator(BaseWeld weld) {
            if (weld == null) { return; }
            if (weldClassToIndicator.ContainsKey(weld)) { return; }

            Transform indicator = Instantiate(weldIndicatorPrefab, weldIndicatorContainer).transform;

            weldClassToIndicator.Add(weld, indicator);
            weldIndicatorToClass.Add(indicator, weld);
            weldIndicators.Add(indicator);
        }
        /// <summary>
        /// Removes a weld's marker from all three collections and destroys it; welds without a
        /// marker are ignored.
        /// </summary>
        protected void RemoveWeldIndicator(BaseWeld weld) {
            if (weld == null) { return; }
            if (!weldClassToIndicator.ContainsKey(weld)) { return; }

            Transform indicator = weldClassToIndicator[weld];
            if (hoveredWeldIndicator == indicator) {
                RemoveOutlines(weld);
            }

            weldIndicatorToClass.Remove(indicator);
            weldClassToIndicator.Remove(weld);
            weldIndicators.Remove(indicator);
            Destroy(indicator.gameObject);
        }

        /// <summary>
        /// Casts from the camera along its forward axis, and a hit counts only if it is a
        /// registered marker. All hold-to-delete handling is skipped while welding. newHoldTime
        /// starts at 0, so holdTime resets on any frame where the hovered marker changed, nothing
        /// is hovered, or right click is up. For example, holding right click steadily on one
        /// marker for 0.4 s passes the default 0.38 s and destroys the weld.
        /// </summary>
        protected void UpdateWeldHover() {
            RaycastHit hit;
            Transform lastHoveredWeldIndicator = hoveredWeldIndicator;
            hoveredWeldIndicator = null;
            string hoverText = "No weld detected";

            if (Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.TransformDirection(Vector3.forward), out hit, weldDetectionRange, weldIndicatorDetection)) {
                Transform indicator = hit.transform;
                if (weldIndicatorToClass.ContainsKey(indicator)) {
                    hoveredWeldIndicator = indicator;
                }
            }
            float newHoldTime = 0;

            if (!isWelding) {
                if (hoveredWeldIndicator != lastHoveredWeldIndicator) {
                    if (lastHoveredWeldIndicator != null && weldIndicatorToClass.ContainsKey(lastHoveredWeldIndicator)) {
                        BaseWeld lastWeld = weldIndicatorToClass[lastHoveredWeldIndicator];
                        RemoveOutlines(lastWeld);
                    }

                    if (hoveredWeldIndicator != null) {
                        BaseWeld weld = weldIndicatorToClass[hoveredWeldIndicator];
                        AddOutlines(weld);
                    }
                } else if (hoveredWeldIndicator != null) {
                    if (Input.GetMouseButton(1)) {
                        newHoldTime = holdTime + Time.deltaTime;
                        HUDSystem.Instance.pActionText.enabled = true;
                    } else { HUDSystem.Instance.pActionText.enabled = false; }
                }
                holdTime = newHoldTime;


                // Written every non-welding frame, so the ring empties on the first frame holdTime
                // resets.
                HUDSystem.Instance.pRadialIndicator.fillAmount = holdTime / weldDestroyHoldTime;
                HUDSystem.Instance.pRadialIndicator.enabled = true;
                HUDSystem.Instance.pActionText.text = "Destroying weld...";

                // With no hovered marker holdTime is 0, so for a positive threshold the left test
                // fails before the dictionary lookup runs.
                if (holdTime >= weldDestroyHoldTime && weldIndicatorToClass.ContainsKey(hoveredWeldIndicator)) {
                    BaseWeld weld = weldIndicatorToClass[hoveredWeldIndicator];
                    RemoveOutlines(weld);
                    // The marker is removed before WeldingSystem destroys the weld, so the lookup
                    // still finds it.
                    RemoveWeldIndicator(weldIndicatorToClass[hoveredWeldIndicator]);
                    WeldingSystem.Instance.DestroyWeld(weld);

                    // Cleared so the screen shows the no-weld text below and the next frame starts
                    // a fresh hover.
                    hoveredWeldIndicator = null;
                    holdTime = 0;

                    // The UI volume percentage is scaled by 0.1; a setting of 50 gives 0.05. The
                    // pitch is randomised slightly between 0.8 and 0.85.
                    weldRemoveSound.volume = 0.1f * SettingsManager.Instance.UIVolume / 100.0f;
                    weldRemoveSound.volume = 0.1f * SettingsManager.Instance.UIVolume / 100.0f;
                    weldRemoveSound.pitch = Random.Range(0.8f, 0.85f);
                    weldRemoveSound.Play();
                }
                if (hoveredWeldIndicator != null) {
                    hoverText = "<b>Hold right click</b> to <color=#E63C3C>delete</color> weld";
                }
                if (!isDisplayingExceededLimit) { screenText.text = hoverText; }
            }



        }
        protected void AddOutlines(BaseWeld weld) {
        }
        protected void RemoveOutlines(BaseWeld weld) {
        }
        /// <summary>
        /// Weld deletion has priority: while a marker is hovered this returns without looking for
        /// objects. A weld starts only on a fresh left click that did not just finish a weld, with
        /// the inventory closed and the game not paused.
        /// </summary>
        protected void UpdateObjectHover() {
            if (hoveredWeldIndicator == null) {
                if (!isDisplayingExceededLimit) { screenText.text = "Nothing detected"; }
            } else { return; }
            RaycastHit hit;

            if (Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.TransformDirection(Vector3.forward), out hit, objectDetectionRange, objectDetectionLayerMask)) {
                if (WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject) != null) {
                    if (!isDisplayingExceededLimit) { screenText.text = "<b>Left click</b> to begin weld"; }

                    if (Input.GetMouseButtonDown(0) && !finishedWeldLastMouseDown && !Inventory.Instance.isOpen && !PauseMenu.Instance.pIsPaused) {
                        BeginWeld(hit);
                    }
                }
            }
        }
        /// <summary>
        /// The group is every object joined to the clicked one. Over-limit groups only flash a
        /// message and leave all state untouched. Otherwise each object is cloned into a copy
        /// container, and the clones are stripped so they cannot collide, move under physics or
        /// stay jointed to the originals.
        /// </summary>
        protected void BeginWeld(RaycastHit hit) {
            targetObject = WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject);
            objectRelativePosition.Clear();
            objectRelativeRotation.Clear();
            weldHitOffset = targetObject.transform.InverseTransformPoint(hit.point);
            List<PlaceableObject> connectedObjects = WeldingSystem.Instance.GatherConnectedObjects(WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject), new List<PlaceableObject>());

            // Any earlier flashing run is stopped first, so only one coroutine writes the limit
            // message at a time.
            if (connectedObjects.Count > maxConnections) {
                if (exceededLimitCoroutine != null) { StopCoroutine(exceededLimitCoroutine); exceededLimitCoroutine = null; }
                exceededLimitCoroutine = StartCoroutine(DisplayExceededConnectionLimit());
                return;
            }

            GetComponent<Animation>().Play("WeldTool_RodPush");
            targetSubObject = WeldingSystem.Instance.GetRigidbodyAncestor(hit.transform.gameObject).gameObject;

            // Hides all weld markers for the duration of the weld, through UpdateWeldIndicators.
            displayWeldIndicators = false;
            templateContainer = new GameObject("TemplateObjectsContainer").transform;
            templateContainer.SetParent(GameObject.Find("_Dynamic").transform);
            templateObjects.Clear();

            for (int i = 0; i < connectedObjects.Count; i++) {
                PlaceableObject obj = Instantiate(connectedObjects[i], templateContainer).GetComponent<PlaceableObject>();
                // Clones stay inactive while they are stripped; they are shown only after
                // UpdateWelding has placed them.
                obj.gameObject.SetActive(false);
                obj.enabled = false;

                BuildingSystem.Instance.DisableObjectColliders(obj.gameObject);
                BuildingSystem.Instance.MakeRigidbodiesKinematic(obj.gameObject);
                BuildingSystem.Instance.ApplyMaterialToObject(obj.gameObject, BuildingSystem.Instance.pBuildingMaterial);

                RemoveExternalJoints(obj.gameObject);
                if (obj.GetComponent<OnJointBreakHandler>()) { Destroy(obj.GetComponent<OnJointBreakHandler>()); }
                if (obj.GetComponent<FixedJoint>()) { Destroy(obj.GetComponent<FixedJoint>()); }
                

                // The target's copy sits at the container origin with no rotation, so the
                // container's pose equals the copied target's pose. The other copies store their
                // pose relative to the real target.
                if (connectedObjects[i] == targetObject) {
                    targetTemplateObject = obj;
                    obj.transform.localPosition = Vector3.zero;
                    obj.transform.localEulerAngles = Vector3.zero;
                } else {
                    objectRelativePosition.Add(obj, targetObject.transform.InverseTransformPoint(connectedObjects[i].transform.position));
                    objectRelativeRotation.Add(obj, Quaternion.Inverse(targetObject.transform.rotation) * connectedObjects[i].transform.rotation);
                }
                templateObjects.Add(obj);

            }

            // hitIndicator is parented to the real target first, to find the local rotation whose
            // up axis faces into the clicked surface. It is then moved to the copied target with
            // that local rotation and the clicked point as its local position.
            hitIndicator = new GameObject("HitIndicator").transform;
            hitIndicator.parent = targetObject.transform;
            hitIndicator.transform.up = -hit.normal;
            Quaternion targetRotOffset = hitIndicator.transform.localRotation;
            hitIndicator.parent = targetTemplateObject.transform;
            hitIndicator.localRotation = targetRotOffset;
            hitIndicator.localPosition = targetObject.transform.InverseTransformPoint(hit.point);

            ApplyTemplateObjectsRelativeTransform();

            // The collision copy is cloned after the relative poses are applied, so its children
            // already match the layout of the visible copies.
            collisionDetectionContainer = Instantiate(templateContainer, GameObject.Find("_Dynamic").transform);
            collisionDetectionContainer.name = "WeldToolCollisionDetection";

            // With the default tolerance of 0.3, every collision-test child becomes 0.7 of its
            // size. Children marked IgnoreCollisionDetection are deactivated and do not take part.
            float targetScale = 1f - collisionTolerance;
            foreach (IgnoreCollisionDetection ignoreCollisionDetection in collisionDetectionContainer.GetComponentsInChildren<IgnoreCollisionDetection>()) {
                ignoreCollisionDetection.gameObject.SetActive(false);
            }
            for (int i = 0; i < collisionDetectionContainer.childCount; i++) {
                collisionDetectionContainer.GetChild(i).localScale = new Vector3(targetScale, targetScale, targetScale);
                BuildingSystem.Instance.DisableObjectColliders(collisionDetectionContainer.GetChild(i).gameObject);
                BuildingSystem.Instance.DisableObjectVisibility(collisionDetectionContainer.GetChild(i).gameObject);
                BuildingSystem.Instance.MakeRigidbodiesKinematic(collisionDetectionContainer.GetChild(i).gameObject);

                RemoveExternalJoints(collisionDetectionContainer.GetChild(i).gameObject);
                if (collisionDetectionContainer.GetChild(i).GetComponent<OnJointBreakHandler>()) { 
                    Destroy(collisionDetectionContainer.GetChild(i).GetComponent<OnJointBreakHandler>());
                }
                if (collisionDetectionContainer.GetChild(i).GetComponent<FixedJoint>()) {
                    Destroy(collisionDetectionContainer.GetChild(i).GetComponent<FixedJoint>());
                }

                collisionTrackers.Add(collisionDetectionContainer.GetChild(i).gameObject.AddComponent<CollisionTracker>());
            }

            // Every tracker ignores all collision copies and every real object in the group, so
            // only contact with something outside the moving group counts.
            List<Transform> targetObjectTransforms = new List<Transform>();
            for (int i = 0; i < collisionTrackers.Count; i++) { targetObjectTransforms.Add(collisionTrackers[i].transform); }

            List<Transform> connectedObjectTransforms = new List<Transform>();
            for (int i = 0; i < connectedObjects.Count; i++) { connectedObjectTransforms.Add(connectedObjects[i].transform); }
            for (int i = 0; i < collisionTrackers.Count; i++) {
                collisionTrackers[i].ignoreList.AddRange(targetObjectTransforms);
                collisionTrackers[i].ignoreList.AddRange(connectedObjectTransforms);
            }

            // The collision copy is activated and the hold distance set before the first
            // UpdateWelding call. The copies are positioned by that call before they are made
            // visible, so they never appear at the container's spawn pose.
            skipNextFrameSmoothing = true;
            collisionDetectionContainer.gameObject.SetActive(true);
            CalculateAverageHoldDistance();
            ableToPlaceLastFrame = true;
            isWelding = true;

            UpdateWelding();

            for (int i = 0; i < templateObjects.Count; i++) {
                templateObjects[i].gameObject.SetActive(true);
            }
            StartCoroutine(ActivateNextFrame(templateObjects));
        }
        private IEnumerator ActivateNextFrame(List<PlaceableObject> objs) {
            yield return new WaitForSeconds(1f);
        }
        /// <summary>
        /// Collects joints from obj and its descendants. Used on clones so that no joint can tie a
        /// clone to an object outside itself. Destroy takes effect at the end of the frame.
        /// </summary>
        public void RemoveExternalJoints(GameObject obj) {
            Joint[] existingJoints = obj.GetComponentsInChildren<Joint>();
            for (int i = 0; i < existingJoints.Length; i++) {
                // A joint is removed when its connected body lies outside obj, or when it is
                // anchored to the world (a null body).
                if (existingJoints[i].connectedBody == null || !existingJoints[i].connectedBody.transform.IsChildOf(obj.transform)) {
                    Destroy(existingJoints[i]);
                }
            }
        }

        /// <summary>
        /// Ends weld mode without moving any real object. It shows the markers again, plays the
        /// rod-pull animation, drops the target and stored poses, destroys the copies and hides the
        /// surface marker. yAxisRot and targetYAxisRot are left as they are, so the next weld
        /// starts with the same twist.
        /// </summary>
        protected void CancelWeld() {
            isWelding = false;
            displayWeldIndicators = true;
            GetComponent<Animation>().Play("WeldTool_RodPull");

            targetObject = null;
            targetSubObject = null;
            objectRelativePosition.Clear();
            objectRelativeRotation.Clear();
            RemoveTemplate();

            if (collisionDetectionContainer != null) {
                Destroy(collisionDetectionContainer.gameObject);
                collisionDetectionContainer = null;
            }
            BuildingSystem.Instance.pWeldIndicator.SetActive(false);
            collisionTrackers.Clear();
        }
        /// <summary>
        /// Blinks the message three times, 0.2 s blank then 0.4 s shown each time, for 1.8 s in
        /// total. The flag is held for the whole run.
        /// </summary>
        protected IEnumerator DisplayExceededConnectionLimit() {
            isDisplayingExceededLimit = true;
            for (int i = 0; i < 3; i++) {
                screenText.text = "";
                yield return new WaitForSeconds(0.2f);
                screenText.text = "Too many connected objects!";
                yield return new WaitForSeconds(0.4f);
            }
            isDisplayingExceededLimit = false;
        }
        /// <summary>
        /// Replays the stored relative poses as local transforms under the copy container; the
        /// copied target itself is skipped.
        /// </summary>
        protected void ApplyTemplateObjectsRelativeTransform() {
            for (int i = 0; i < templateObjects.Count; i++) {
                if (templateObjects[i] != targetTemplateObject) {
                    templateObjects[i].transform.localPosition = objectRelativePosition[templateObjects[i]];
                    templateObjects[i].transform.localRotation = objectRelativeRotation[templateObjects[i]];
                }
            }
        }

        /// <summary>
        /// Runs every LateUpdate while welding. If the real target has been destroyed, the weld is
        /// cancelled. With a surface hit, the copy is aligned to the hit normal with smoothing,
        /// twisted by yAxisRot and shifted so the clicked point lands on the hit point. Without a
        /// surface hit, it floats averageHoldDistance in front of the camera, facing the player.
        /// The collision copy then follows, and the material reflects whether placement is valid.
        /// </summary>
        protected void UpdateWelding() {
            if (!isWelding) { return; }
            if (targetObject == null) { CancelWeld(); return; }

            RaycastHit hit;
            if (BuildingSystem.Instance.Raycast_SurfaceAlignment(out hit, true)) {
                screenText.text = "<b>Left click</b> to <color=#48E63C>finish</color> weld";

                // Computes the aligned rotation as newRotation, puts back last frame's rotation
                // and eases toward it. The Lerp factor is deltaTime × smoothing × max(sqrt(angle),
                // smoothing), raised to at least 0.09. For example, with smoothing 2 and deltaTime
                // 0.016, a 100° gap gives 0.016 × 2 × 10 = 0.32, while a 1° gap gives 0.064, which
                // is raised to 0.09.
                Quaternion oldRotation = lastRotation;
                templateContainer.transform.up = hit.normal;
                templateContainer.transform.rotation *= Quaternion.Inverse(hitIndicator.transform.rotation) * templateContainer.transform.rotation;
                Quaternion newRotation = templateContainer.transform.rotation;
                templateContainer.transform.rotation = oldRotation;
                templateContainer.transform.rotation = Quaternion.Lerp(
                    oldRotation,
                    newRotation,
                    Mathf.Clamp(
                        Time.deltaTime * BuildingSystem.Instance.pSurfaceAlignmentSmoothing * 
                        Mathf.Clamp(Mathf.Sqrt(Quaternion.Angle(oldRotation, newRotation)),
                        BuildingSystem.Instance.pSurfaceAlignmentSmoothing,
                        float.MaxValue),
                    0.09f, 
                    float.MaxValue
                ));
                lastRotation = templateContainer.transform.rotation;
                // Overrides the Lerp on the first frame after BeginWeld, so the copy snaps onto
                // the surface.
                if (skipNextFrameSmoothing) {
                    templateContainer.transform.rotation = newRotation;
                    lastRotation = newRotation;
                    skipNextFrameSmoothing = false;
                }

                // The twist is applied after lastRotation is saved, so smoothing always works on
                // the untwisted alignment.
                templateContainer.transform.RotateAround(hitIndicator.transform.position, hitIndicator.transform.TransformDirection(Vector3.up), yAxisRot);

                // The copied target is at the container origin, so this moves the container until
                // the copied target's clicked point (weldHitOffset) lies on the hit point.
                templateContainer.transform.position = hit.point + (targetTemplateObject.transform.position - targetTemplateObject.transform.TransformPoint(weldHitOffset));

                BuildingSystem.Instance.pWeldIndicator.transform.position = hit.point;
                BuildingSystem.Instance.pWeldIndicator.transform.rotation = hitIndicator.transform.rotation;

                // The surface marker is shown only when the hit belongs to a weldable or placeable
                // object.
                if (WeldingSystem.Instance.GetWeldableObjectAncestor(hit.transform.gameObject) || WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject)) {
                    if (!BuildingSystem.Instance.pWeldIndicator.activeSelf) {
                        BuildingSystem.Instance.pWeldIndicator.SetActive(true);
                    }
                } else {
                    if (BuildingSystem.Instance.pWeldIndicator.activeSelf) {
                        BuildingSystem.Instance.pWeldIndicator.SetActive(false);
                    }
                }


                if (Input.GetMouseButtonDown(0) && IsCurrentPositionValid(hit) && !Inventory.Instance.isOpen && !PauseMenu.Instance.pIsPaused) {
                    FinishWeld(hit);
                }
            } else {
                // With no surface hit, the copy keeps the tilt and roll but zero yaw, floats ahead
                // of the camera and turns to face the player. lastRotation is saved before the
                // twist, so easing starts from this pose when a surface is found again.
                screenText.text = "<b>Right click</b> to <color=#E63C3C>cancel</color> weld";

                templateContainer.transform.eulerAngles = Vector3.down;
                templateContainer.transform.rotation *= Quaternion.Inverse(hitIndicator.transform.rotation) * templateContainer.transform.rotation;
                templateContainer.transform.eulerAngles = new Vector3(templateContainer.transform.eulerAngles.x, 0, templateContainer.transform.eulerAngles.z);
                templateContainer.transform.position = playerCam.TransformPoint(Vector3.forward * averageHoldDistance) + (targetTemplateObject.transform.position - targetTemplateObject.transform.TransformPoint(weldHitOffset));

                float facePlayerAngle = BuildingSystem.Instance.CalculateFacePlayerAngle(hitIndicator.transform);
                templateContainer.transform.RotateAround(hitIndicator.transform.position, hitIndicator.transform.TransformDirection(Vector3.up), facePlayerAngle);
                lastRotation = templateContainer.transform.rotation;

                templateContainer.transform.RotateAround(hitIndicator.transform.position, hitIndicator.transform.TransformDirection(Vector3.up), yAxisRot);

                BuildingSystem.Instance.pWeldIndicator.SetActive(false);
            }

            // The collision copy copies the visible copy's pose, so the trackers test exactly
            // where the group would go.
            if (collisionDetectionContainer != null) {
                collisionDetectionContainer.position = templateContainer.position;
                collisionDetectionContainer.rotation = templateContainer.rotation;
            }

            // When no surface is hit, hit.transform is null and the else branch runs, so a
            // floating copy always shows the normal building material. The material is reapplied
            // only on the frame validity changes.
            if (!IsCurrentPositionValid(hit) && hit.transform != null) {
                if (ableToPlaceLastFrame) {
                    ableToPlaceLastFrame = false;
                    for (int i = 0; i < templateObjects.Count; i++) {
                        BuildingSystem.Instance.ApplyMaterialToObject(templateObjects[i].gameObject, BuildingSystem.Instance.pUnableToPlaceMaterial);
                    }
                }
            } else if (IsCurrentPositionValid(hit) || hit.transform == null) {
                if (!ableToPlaceLastFrame) {
                    ableToPlaceLastFrame = true;
                    for (int i = 0; i < templateObjects.Count; i++) {
                        BuildingSystem.Instance.ApplyMaterialToObject(templateObjects[i].gameObject, BuildingSystem.Instance.pBuildingMaterial);
                    }
                }
            }

        }
        /// <summary>
        /// Placement is invalid with no hit, when the real target is gone, when the hit collider
        /// lies inside any object of the group being moved (a group cannot be welded to itself), or
        /// when any tracker reports a collision.
        /// </summary>
        protected bool IsCurrentPositionValid(RaycastHit hit) {
            if (hit.transform == null) { return false; }
            if (targetObject == null) { return false; }
            if (WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject) != null) {
                List<PlaceableObject> connectedObjects = WeldingSystem.Instance.GatherConnectedObjects(targetObject, new List<PlaceableObject>());
                for (int i = 0; i < connectedObjects.Count; i++) {
                    if (hit.collider.transform.IsChildOf(connectedObjects[i].transform)) { return false; }
                }
            }

            if (GetTotalCollisions() > 0) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The copy's pose is read before RemoveTemplate destroys it. Relative poses are recomputed
        /// from the real objects into locals that shadow the fields. Every rigidbody in the group
        /// is made kinematic while objects are moved one by one, and its earlier state is restored
        /// at the end. A new weld is created only when the hit is under a placeable object;
        /// otherwise the group is moved and its broken welds are not replaced.
        /// </summary>
        protected void FinishWeld(RaycastHit hit) {
            if (!isWelding) { return; }
            if (!IsCurrentPositionValid(hit)) { return; }
            if (targetObject == null) { return; }

            BuildingSystem.Instance.pWeldIndicator.SetActive(false);
            GetComponent<Animation>().Play("WeldTool_RodPull");
            isWelding = false;
            displayWeldIndicators = true;

            Vector3 templatePosition = templateContainer.transform.position;
            Quaternion templateRotation = templateContainer.transform.rotation;
            RemoveTemplate();
            List<PlaceableObject> connectedObjects = WeldingSystem.Instance.GatherConnectedObjects(targetObject, new List<PlaceableObject>());


            Dictionary<PlaceableObject, Vector3> objectRelativePosition = new Dictionary<PlaceableObject, Vector3>();
            Dictionary<PlaceableObject, Quaternion> objectRelativeRotation = new Dictionary<PlaceableObject, Quaternion>();
            for (int i = 0; i < connectedObjects.Count; i++) {
                objectRelativePosition.Add(connectedObjects[i], targetObject.transform.InverseTransformPoint(connectedObjects[i].transform.position));
                objectRelativeRotation.Add(connectedObjects[i], Quaternion.Inverse(targetObject.transform.rotation) * connectedObjects[i].transform.rotation);
            }

            // Welds not chosen for breaking are collected once each into weldsToMaintain, even
            // when they are listed on both of the objects they join.
            List<BaseWeld> weldsToBreak = GatherWeldsToBreak(connectedObjects);
            List<BaseWeld> weldsToMaintain = new List<BaseWeld>();
            Dictionary<Rigidbody, bool> rigidbodyKinematicStatus = new Dictionary<Rigidbody, bool>();

            for (int i = 0; i < connectedObjects.Count; i++) {
                Rigidbody[] rbs = connectedObjects[i].GetComponentsInChildren<Rigidbody>();
                for (int j = 0; j < rbs.Length; j++) {
                    rigidbodyKinematicStatus.Add(rbs[j], rbs[j].isKinematic);
                    rbs[j].isKinematic = true;
                }

                for (int j = 0; j < connectedObjects[i].welds.Count; j++) {
                    if (!weldsToBreak.Contains(connectedObjects[i].welds[j]) && !weldsToMaintain.Contains(connectedObjects[i].welds[j])) {
                        weldsToMaintain.Add(connectedObjects[i].welds[j]);
                    }
                }
            }

            for (int i = 0; i < weldsToBreak.Count; i++) {
                WeldingSystem.Instance.DestroyWeld(weldsToBreak[i]);
            }

            Dictionary<BaseWeld, float> currentForces = new Dictionary<BaseWeld, float>();
            Dictionary<BaseWeld, float> currentTorques = new Dictionary<BaseWeld, float>();
            for (int i = 0; i < weldsToMaintain.Count; i++) {
                if (weldsToMaintain[i].joint == null) { continue; }
                // Kept joints get infinite break limits while parts are repositioned one at a
                // time, since the intermediate poses would strain them. A kept weld whose joint is
                // null is skipped here and when the limits are restored.
                if (weldsToMaintain[i].joint.gameObject.GetComponent<OnJointBreakHandler>()) { weldsToMaintain[i].joint.gameObject.GetComponent<OnJointBreakHandler>().enabled = false; }
                currentForces.Add(weldsToMaintain[i], weldsToMaintain[i].joint.breakForce);
                currentTorques.Add(weldsToMaintain[i], weldsToMaintain[i].joint.breakTorque);
                weldsToMaintain[i].joint.breakForce = Mathf.Infinity;
                weldsToMaintain[i].joint.breakTorque = Mathf.Infinity;
            }

            // The target is moved first; the others are then placed from the target's new
            // transform using their recorded relative poses.
            targetObject.transform.position = templatePosition;
            targetObject.transform.rotation = templateRotation;

            for (int i = 0; i < connectedObjects.Count; i++) {
                if (connectedObjects[i] == targetObject) { continue; }
                connectedObjects[i].transform.rotation = targetObject.transform.rotation * objectRelativeRotation[connectedObjects[i]];
                connectedObjects[i].transform.position = targetObject.transform.TransformPoint(objectRelativePosition[connectedObjects[i]]);
            }

            for (int i = 0; i < weldsToMaintain.Count; i++) {
                if (weldsToMaintain[i].joint == null) { continue; }
                if (weldsToMaintain[i].joint.gameObject.GetComponent<OnJointBreakHandler>()) { weldsToMaintain[i].joint.gameObject.GetComponent<OnJointBreakHandler>().enabled = true; }
                weldsToMaintain[i].joint.breakForce = currentForces[weldsToMaintain[i]];
                weldsToMaintain[i].joint.breakTorque = currentTorques[weldsToMaintain[i]];
            }


            GameObject subTarget = this.targetSubObject;
            if (WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject) != null) {
                // Both anchors are stored in local space: in subTarget's space for the first side,
                // and in the hit rigidbody's space for the second. The normal is stored in
                // subTarget's space.
                WeldingSystem.Instance.CreateObjectWeld(
                    this.targetObject,
                    subTarget,
                    WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject),
                    WeldingSystem.Instance.GetRigidbodyAncestor(hit.transform.gameObject).gameObject,
                    subTarget.transform.InverseTransformPoint(hit.point),
                    WeldingSystem.Instance.GetRigidbodyAncestor(hit.transform.gameObject).transform.InverseTransformPoint(hit.point),
                    subTarget.transform.InverseTransformDirection(hit.normal)
                );

            }

            for (int i = 0; i < connectedObjects.Count; i++) {
                Rigidbody[] rbs = connectedObjects[i].GetComponentsInChildren<Rigidbody>();
                for (int j = 0; j < rbs.Length; j++) {
                    if (rigidbodyKinematicStatus.ContainsKey(rbs[j])) {
                        rbs[j].isKinematic = rigidbodyKinematicStatus[rbs[j]];
                    }
                }
            }
            weldConfirmSound.volume = 0.1f * SettingsManager.Instance.UIVolume / 100.0f;
            weldConfirmSound.pitch = Random.Range(0.8f, 0.85f);
            weldConfirmSound.Play();

            targetObject = null;
            targetSubObject = null;
            // Keeps this same left click from starting a new weld in UpdateObjectHover later in
            // this frame.
            finishedWeldLastMouseDown = true;

        }

        /// <summary>
        /// With no copies, the previous value is kept. For example, hold distances 2 and 4 average
        /// to 3.
        /// </summary>
        protected void CalculateAverageHoldDistance() {
            if (templateObjects.Count == 0) { return; }
            float sum = 0;
            for (int i = 0; i < templateObjects.Count; i++) {
                sum += templateObjects[i].pHoldDistance;
            }
            averageHoldDistance = sum / templateObjects.Count;
        }

        /// <summary>
        /// With neither rotate key or both held, the curve time resets, so speed builds up again
        /// from the start of the curve on the next press. A held key adds 90° per second times the
        /// curve rate; at rate 1 and deltaTime 0.02 that is 1.8° per frame. Each scroll notch adds
        /// a fixed step.
        /// </summary>
        protected void CalculateAxisRotation() {
            UpdateRotationRate();
            if (
                (!Input.GetKey(SettingsManager.Instance.pKey_RotateLeft) && !Input.GetKey(SettingsManager.Instance.pKey_RotateRight)) ||
                (Input.GetKey(SettingsManager.Instance.pKey_RotateLeft) && Input.GetKey(SettingsManager.Instance.pKey_RotateRight))
            ) {
                timeSinceRotStart = 0;
            }

            if (Input.GetKey(SettingsManager.Instance.pKey_RotateLeft) && !Input.GetKey(SettingsManager.Instance.pKey_RotateRight)) {
                targetYAxisRot -= 90f * Time.deltaTime * calculatedRotRate;
            }
            if (Input.GetKey(SettingsManager.Instance.pKey_RotateRight) && !Input.GetKey(SettingsManager.Instance.pKey_RotateLeft)) {
                targetYAxisRot += 90f * Time.deltaTime * calculatedRotRate;
            }

            if (Input.mouseScrollDelta.y > 0) {
                targetYAxisRot += BuildingSystem.Instance.pScrollRotationAmount;
            } else if (Input.mouseScrollDelta.y < 0) {
                targetYAxisRot -= BuildingSystem.Instance.pScrollRotationAmount;

            }
            // yAxisRot closes the gap to the target by deltaTime × pRotationSmooth of the gap each
            // frame.
            yAxisRot = Mathf.Lerp(yAxisRot, targetYAxisRot, Time.deltaTime * BuildingSystem.Instance.pRotationSmooth);
        }
        /// <summary>
        /// Time is measured in units of pCurveTime and clamped to [0, 1] when the curve is sampled,
        /// so after one curve length the rate stays at the curve's end value.
        /// </summary>
        protected void UpdateRotationRate() {
            timeSinceRotStart += Time.deltaTime / BuildingSystem.Instance.pCurveTime;

            calculatedRotRate = BuildingSystem.Instance.pRotationSpeedCurve.Evaluate(Mathf.Clamp(timeSinceRotStart, 0, 1)) * BuildingSystem.Instance.pRotationMultiplier;
        }

        /// <summary>
        /// Sum of the active collisions counted by all trackers; any value above 0 makes placement
        /// invalid.
        /// </summary>
        protected int GetTotalCollisions() {
            int total = 0;
            for (int i = 0; i < collisionTrackers.Count; i++) {
                total += collisionTrackers[i].activeCollisions.Count;
            }
            return total;
        }

        /// <summary>
        /// Destroying each container also destroys all the copies under it. Destroy completes at
        /// the end of the frame, while the references are cleared at once.
        /// </summary>
        protected void RemoveTemplate() {
            targetTemplateObject = null;
            templateObjects.Clear();
            if (templateContainer != null) {
                Destroy(templateContainer.gameObject);
                templateContainer = null;
            }
            collisionTrackers.Clear();
            if (collisionDetectionContainer != null) {
                Destroy(collisionDetectionContainer.gameObject);
                collisionDetectionContainer = null;
            }
            hitIndicator = null;
        }

        /// <summary>
        /// Anchor welds on any object in the group are always broken. A weld of another kind is
        /// broken only when it is an ObjectWeld whose other object has pAffectedByWeldTool false. A
        /// weld listed on two objects in the group can be added once for each.
        /// </summary>
        protected List<BaseWeld> GatherWeldsToBreak(List<PlaceableObject> objects) {
            List<BaseWeld> weldsToBreak = new List<BaseWeld>();

            for (int i = 0; i < objects.Count; i++) {
                for (int j = 0; j < objects[i].welds.Count; j++) {
                    if (objects[i].welds[j] is AnchorWeld) { // There is an anchor weld, that's confirmed
                        weldsToBreak.Add(objects[i].welds[j]);
                    } else if (objects[i].welds[j] is ObjectWeld && !((ObjectWeld)objects[i].welds[j]).GetOtherObject(objects[i]).pAffectedByWeldTool) { // There isn't an anchor weld, so if the other object is not affected by weld tool, break weld
                        weldsToBreak.Add(objects[i].welds[j]);
                    }
                }
            }
            return weldsToBreak;
        }

    }
}
