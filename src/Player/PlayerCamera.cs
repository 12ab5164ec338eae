/*
 * Drives the first-person and vehicle camera each frame: mouse look, a third-person orbit around a
 * vehicle, the landing bob, and field-of-view changes from sprinting, programming mode and
 * explicit overrides. Update reads input and moves transforms. LateUpdate then composes the final
 * field of view and pushes the post-processing values to the volume profile. Post-processing uses
 * per-frame requests: callers ask for a value with a priority, the highest priority wins, and
 * LateUpdate applies the winners and then resets every value to its default. Short transitions run
 * as coroutines, one slot per effect, so starting a new transition stops the one it replaces.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using System.Collections;
using Game.UI;
using Game.Utilities;
using Game.Settings;
using Game.Programming;
using Game.EntityFramework;
using Game.TimeManagement;

namespace Game.Player
{
    /// <summary>
    /// Scene-wide camera controller reached through the singleton Instance.
    /// </summary>
    public class PlayerCamera : Singleton<PlayerCamera>
    {
        [Header("Settings"), HideInInspector]
        public bool canLook = true;
        /// <summary>
        /// Base player field of view; Start overwrites it from the settings value before the first
        /// frame.
        /// </summary>
        [Range(10, 120), SerializeField] public float cameraFOV = 90;
        [Range(10, 120), SerializeField] protected float viewModelFOV = 70;
        [SerializeField] protected LayerMask vehicleCameraBlockingMask;
        [SerializeField] protected LayerMask surfaceDetectionLayerMask;
        /// <summary>
        /// Extra degrees added to the main camera while sprinting; the view-model camera gets this
        /// amount divided by 1.8.
        /// </summary>
        [SerializeField] protected float sprintFOVBoostAmount = 10f;
        [SerializeField] protected float sprintFOVBoostTime = 0.05f;
        [Range(0f, 1f), SerializeField] protected float landBobMultiplier = 0.2f;
        [Range(0f, 1f), SerializeField] protected float landBobTime = 0.2f;
        /// <summary>
        /// Last known screen size, compared each frame to detect a resolution change.
        /// </summary>
        private Vector2 resolution = Vector2.zero;
        /// <summary>
        /// Vehicle camera offset from the vehicle, kept from the previous frame; zero means no
        /// offset has been recorded yet.
        /// </summary>
        public Vector3 lastFrameCamOffset = Vector3.zero;

        /// <summary>
        /// Per-frame post-processing values; Override* methods write them and LateUpdate applies
        /// them and then resets them to the matching defaults.
        /// </summary>
        public float saturation = 8f;
        public float chromAbIntensity = 0.025f;
        public float vigLayerIntensity = 0.38f;
        public Color vigColor = Color.black;
        public float temperature = 2f;

        protected float saturation_Default = 8f;
        protected float chromAbIntensity_Default = 0.025f;
        protected float vigLayerIntensity_Default = 0.38f;
        public Color vigColor_Default = Color.black;
        protected float temperature_Default = 2f;

        [Header("References")]
        [SerializeField] protected Transform cameraTransform;
        [SerializeField] protected Camera screenShotCamera;
        [SerializeField] protected Transform tempCamera;
        [SerializeField] protected Camera playerCam;
        [SerializeField] protected Camera viewModelCam;
        protected Transform mapContainer;
        [SerializeField] protected Animation animations;
        [SerializeField] protected PlayerControl playerControl;
        [SerializeField] protected Camera UIScreenShotCamera;
        [SerializeField] protected Camera creationThumbnailCam;
        [SerializeField] protected PostProcessVolume volume;

        public Transform pCameraTransform { get { return cameraTransform; } }
        public Camera pScreenshotCamera { get { return screenShotCamera; } }
        public Transform pTempCamera { get { return tempCamera; } }
        public Camera pPlayerCam { get { return playerCam; } }
        public Camera pViewModelCam { get { return viewModelCam; } }
        public Camera pUIScreenshotCamera { get { return UIScreenShotCamera; } }
        public Camera pCreationThumbnailCam { get { return creationThumbnailCam; } }

        [Header("Camera Land Bob - Settings")]
        [SerializeField] protected AnimationCurve landBobCurve;
        [SerializeField] protected float landBobSmooth;
        private Vector3 landBob;
        private float timeSinceLanded;
        private float airTime;
        private Vector3 defaultCameraOffset;

        private Coroutine fovBoostCoroutine;
        private bool isFOVBoosted;

        public System.Action onScreenResolutionChange;

        private float sprintFOVBoost_Main;
        private float sprintFOVBoost_ViewModel;
        private float FOVChange_Main;
        private Coroutine bloomFadeCoroutine;
        private Coroutine baseFOVCoroutine;
        private Coroutine programmingModeCoroutine;

        private Quaternion pre_override_local_rotation = Quaternion.identity;

        /// <summary>
        /// Priority of the request currently held for each effect this frame; -999 lets any request
        /// with a higher priority win, and the values are reset after every apply.
        /// </summary>
        private int colorGradePriority = -999;
        private int chromABPriority = -999;
        private int vigIntensityPriority = -999;
        private int vigColorPriority = -999;

        /// <summary>
        /// While true, Update stops writing the land-bob local position so the pose set by
        /// OverrideCameraTransform stays in place.
        /// </summary>
        protected bool cameraTransformOverridden = false;
        protected bool fovOverriden = false;
        protected float fovOverride = 0f;

        #region Unity Functions
        protected override void Awake()
        {
            if (gameObject == null || this == null) { return; } // This is our failsafe in instances where singletons are created and destroyed on the same frame (usually when duplicates / multiples exist)

            base.Awake();

            // Sets the first reference size so the first Update does not report a resolution
            // change.
            resolution = new Vector2(Screen.width, Screen.height);
        }

        protected void RecordPPDefaults()
        {
            ColorGrading profileColorGrade;
            volume.profile.TryGetSettings(out profileColorGrade);

            ChromaticAberration profileChromatic;
            volume.profile.TryGetSettings(out profileChromatic);

            Vignette profileVignette;
            volume.profile.TryGetSettings(out profileVignette);
        }

        protected virtual void Start()
        {
            // The local position at startup becomes the resting offset to which the land bob is
            // added.
            defaultCameraOffset = transform.localPosition;
            cameraFOV = SettingsManager.Instance.pFOV;

            playerCam.fieldOfView = cameraFOV;
            viewModelCam.fieldOfView = viewModelFOV;
            // Starting at landBobTime puts the curve at its end point (1), so there is no bob when
            // the player spawns.
            timeSinceLanded = landBobTime;

            // airTime is only refreshed on this landing event, and the land bob scales with that
            // value.
            playerControl.pPlayerMovement.onLand += RecordLastTimeInAir;

            mapContainer = ObjectManager.Instance.pMapContainer;
            TimeManager.Instance.heightFog.mainCamera = playerCam;

            ProgrammingManager.Instance.onProgrammingToggled += ProgrammingToggled;
        }

        void Update()
        {
            // While paused, only the vehicle camera keeps following the vehicle; its own pause
            // check blocks rotation. All other camera work is skipped.
            if (PauseMenu.InstanceExists && PauseMenu.Instance.pIsPaused)
            {
                if (playerControl.isInVehicle)
                {
                    UpdateVehicleCamera();
                }

                return;
            }

            // Keeps programming-mode colours applied every frame once the transition coroutine has
            // finished; while it runs, the coroutine issues the requests itself.
            if (ProgrammingManager.Instance.programmingMode && programmingModeCoroutine == null)
            {
                UpdateProgrammingEffects();
            }

            if (playerControl.isInVehicle)
            {
                UpdateVehicleCamera();
            }
            else if (canLook && !playerControl.pPlayerHealth.isDead) // Normal Camera behaviour when not in a vehicle
            {
                RotateCamera();
            }

            // Fires the event once per size change, then stores the new size as the next
            // reference.
            if (Screen.width != resolution.x || Screen.height != resolution.y) // Screen resolution change
            {
                if (onScreenResolutionChange != null)
                {
                    onScreenResolutionChange();
                }

                resolution = new Vector2(Screen.width, Screen.height);
            }

            bool movementKeyPressed = false;
            if (Input.GetKey(SettingsManager.Instance.pKey_Forward) || Input.GetKey(SettingsManager.Instance.pKey_Left) || Input.GetKey(SettingsManager.Instance.pKey_Back) || Input.GetKey(SettingsManager.Instance.pKey_Right)) // If a movement key is pressed
            {
                if (playerControl.pPlayerMovement.canMove) { movementKeyPressed = true; }
            }

            // A sprint boost stops when movement keys are released or the player enters a vehicle,
            // and zooms back over DecreaseFOV.
            if (isFOVBoosted) // If movement key not pressed or in vehicle, stop the sprint FOV boost
            {
                if (!movementKeyPressed || playerControl.isInVehicle)
                {
                    if (fovBoostCoroutine != null) { StopCoroutine(fovBoostCoroutine); }
                    fovBoostCoroutine = StartCoroutine(DecreaseFOV());
                }
            }

            if (playerControl.pPlayerMovement.canMove && playerControl.pPlayerMovement.movementEnabled_Master && !playerControl.pIsTypingInputField)
            {
                if (!isFOVBoosted && movementKeyPressed && Input.GetKey(SettingsManager.Instance.pKey_Sprint) && PlayerHealth.Instance.CanSprint())
                {
                    if (fovBoostCoroutine != null) { StopCoroutine(fovBoostCoroutine); }
                    fovBoostCoroutine = StartCoroutine(IncreaseFOV());
                }

                if (Input.GetKeyDown(SettingsManager.Instance.pKey_Sprint) && movementKeyPressed && !isFOVBoosted && PlayerHealth.Instance.CanSprint())
                {
                    if (fovBoostCoroutine != null) { StopCoroutine(fovBoostCoroutine); }
                    fovBoostCoroutine = StartCoroutine(IncreaseFOV());
                }

                if (playerControl.pPlayerMovement.isGrounded())
                {
                    timeSinceLanded += Time.deltaTime;

                    // Bob height is curve(normalised time since landing) × √airTime × multiplier.
                    // Example: curve value 0.5, airTime 1 s, multiplier 0.2 gives a y offset of
                    // 0.1.
                    Vector3 newBob = new Vector3(0, landBobCurve.Evaluate(Mathf.Clamp(timeSinceLanded / landBobTime, 0f, 1f)) * Mathf.Sqrt(airTime) * landBobMultiplier, 0);
                    // Dividing by airTime makes the bob follow its target more slowly after longer
                    // falls; an airTime of zero is skipped, so the bob is not updated then.
                    if (airTime != 0) { landBob = Vector3.Lerp(landBob, newBob, (Time.deltaTime * landBobSmooth) / airTime); }
                }
                else
                {
                    timeSinceLanded = 0f;
                }
            }

            if (!cameraTransformOverridden)
            {
                transform.localPosition = defaultCameraOffset + landBob;
            }

            // Releasing the sprint key or losing the ability to sprint also ends an active boost.
            if (Input.GetKeyUp(SettingsManager.Instance.pKey_Sprint) || !PlayerHealth.Instance.CanSprint())
            {
                if (isFOVBoosted)
                {
                    if (fovBoostCoroutine != null) { StopCoroutine(fovBoostCoroutine); }
                    fovBoostCoroutine = StartCoroutine(DecreaseFOV());
                }
            }
        }

        /// <summary>
        /// Runs after Update, so field of view and post-processing use the values set during this
        /// frame.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (fovOverriden)
            {
                playerCam.fieldOfView = fovOverride;
            }
            else
            {
                // Example: base 90 + sprint boost 10 + programming-mode change -7 gives 93. An
                // active override replaces this whole sum, but the view-model camera still
                // receives its sprint boost.
                playerCam.fieldOfView = cameraFOV + sprintFOVBoost_Main + FOVChange_Main;
            }

            viewModelCam.fieldOfView = viewModelFOV + sprintFOVBoost_ViewModel;

            UpdatePostProcessing();
        }

        /// <summary>
        /// Applies the current winning values to the profile, then resets values and priorities.
        /// Any effect that should persist must therefore be requested again every frame before
        /// LateUpdate.
        /// </summary>
        protected void UpdatePostProcessing()
        {
            ColorGrading colorGrading;
            ChromaticAberration chromatic;
            Vignette vignette;
            volume.profile.TryGetSettings(out colorGrading);
            volume.profile.TryGetSettings(out chromatic);
            volume.profile.TryGetSettings(out vignette);
            colorGrading.saturation.value = saturation;
            colorGrading.temperature.value = temperature;
            chromatic.intensity.value = chromAbIntensity;
            vignette.intensity.value = vigLayerIntensity;
            vignette.color.value = vigColor;

            // reset to default
            saturation = saturation_Default;
            chromAbIntensity = chromAbIntensity_Default;
            vigLayerIntensity = vigLayerIntensity_Default;
            vigColor = vigColor_Default;
            temperature = temperature_Default;

            chromABPriority = -999;
            vigIntensityPriority = -999;
            vigColorPriority = -999;
            colorGradePriority = -999;
        }
        #endregion

        /// <summary>
        /// CancelCameraOverride first sets the offset to zero and restores the saved rotation, so
        /// the new offset is assigned after it.
        /// </summary>
        public void SetCameraLocalPos(Vector3 newPos)
        {
            CancelCameraOverride();
            defaultCameraOffset = newPos;
        }

        private void RecordLastTimeInAir()
        {
            airTime = playerControl.pPlayerMovement.airTime;
        }

        /// <summary>
        /// Pitch is applied to cameraTransform and yaw to the player body, so turning left or right
        /// rotates the whole player.
        /// </summary>
        private void RotateCamera()
        {
            if (cameraTransform == null)
            {
                Debug.LogWarning("cameraTransform not set in PlayerCamera!");
                return;
            }

            // Sensitivity is curved by the power 1.15 and divided by 30. Example: a sensitivity of
            // 2 gives about 2.219 / 30 ≈ 0.074 degrees per unit of axis input.
            float x = Input.GetAxis("Mouse X") * Mathf.Pow(SettingsManager.Instance.mouseSensitivity, 1.15f) / (30);
            float y = Input.GetAxis("Mouse Y") * Mathf.Pow(SettingsManager.Instance.mouseSensitivity, 1.15f) / (30);

            Vector3 currEuler = cameraTransform.rotation.eulerAngles;                   // Get camera current euler rotation
            Vector3 playerEuler = playerControl.gameObject.transform.rotation.eulerAngles;     // Get player current euler rotation

            if (SettingsManager.Instance.pInvertMouse) { y = -y; }                      // (if inverted mouse is on, invert Y input)

            currEuler.x -= Mathf.Clamp((y), -89, 89);        // Work out what the camera should be rotated to
            playerEuler.y += x;                         // Work out what the player should be rotated to
            currEuler.z = 0;

            // Clamp to limit how much the player views can be panned
            if (currEuler.x < 180f)
            {
                if (currEuler.x > 89f) { currEuler.x = 89f; }
            }
            else
            {
                if (currEuler.x < 271f) { currEuler.x = 271f; }
            }

            cameraTransform.rotation = Quaternion.Euler(currEuler);                     // Rotate the camera to (newly worked out) euler rotation
            // Leaves only local pitch on the camera, so any yaw or roll on the camera itself is
            // removed and yaw stays on the player body.
            cameraTransform.localEulerAngles 
                = new Vector3(cameraTransform.localEulerAngles.x, 0f, 0f);              // Zero local euler Y rotations, this is just in case something rotates the camera locally

            playerControl.gameObject.transform.rotation = Quaternion.Euler(playerEuler);       // Rotate the player in the world + update its euler rotation
        }

        /// <summary>
        /// Orbits a helper transform around a point 2.2 units above the vehicle. Rays are then cast
        /// from that point to the helper, and the real camera is pulled in front of the first map
        /// geometry that blocks the view.
        /// </summary>
        protected void UpdateVehicleCamera()
        {
            Vector3 aimOrigin = playerControl.currentVehicle.transform.position + new Vector3(0f, 2.2f, 0f);

            if (lastFrameCamOffset != Vector3.zero) // If we have had one successful camera offset calculation
            {
                // Moves the orbit helper along with the vehicle by reapplying last frame's offset;
                // on the first frame the helper stays where it is.
                tempCamera.position = playerControl.currentVehicle.transform.position + lastFrameCamOffset;
            }

            if (canLook && !PauseMenu.Instance.pIsPaused) // If we are allowed to rotate camera
            {
                tempCamera.RotateAround(aimOrigin, Vector3.up, Input.GetAxis("Mouse X") * SettingsManager.Instance.mouseSensitivity / 30);
            }

            lastFrameCamOffset = tempCamera.transform.position - playerControl.currentVehicle.transform.position; // Track tempCamera's offset

            // With reference to the aim origin, test if the tempCam is visible by firing rays towards it.
            // If it is, position the camera there.
            RaycastHit[] hitInfo = Physics.RaycastAll(aimOrigin, tempCamera.transform.position - aimOrigin, Vector3.Distance(aimOrigin, tempCamera.transform.position) + 0.2f, vehicleCameraBlockingMask, QueryTriggerInteraction.Ignore);
            // RaycastAll does not return hits in any set order, so they are sorted to find the
            // blocker nearest to the aim point.
            System.Array.Sort(hitInfo, (a, b) => a.distance.CompareTo(b.distance));

            bool visibilityFound = false;

            for (int i = 0; i < hitInfo.Length; i++)
            {
                if (hitInfo[i].collider == null) { continue; }
                // Only colliders under the map container count as blocking; other hits on the mask
                // are passed over.
                if (!hitInfo[i].collider.transform.IsChildOf(mapContainer)) { continue; }

                visibilityFound = true;
                cameraTransform.transform.position = hitInfo[i].point;
                break;
            }

            if (!visibilityFound)
            {
                cameraTransform.transform.position = tempCamera.position;
            }

            cameraTransform.LookAt(aimOrigin);

            // When blocked, the camera moves 0.2 units toward the aim point so it sits in front of
            // the surface it hit.
            if (visibilityFound)
            {
                cameraTransform.Translate(Vector3.forward * 0.2f, Space.Self);
            }
        }

        /// <summary>
        /// Setting isFOVBoosted happens synchronously when the coroutine starts, so Update's checks
        /// see the new state in the same frame.
        /// </summary>
        private IEnumerator IncreaseFOV()
        {
            isFOVBoosted = true;

            float init_Main = sprintFOVBoost_Main;
            float init_Viewmodel = sprintFOVBoost_ViewModel;

            // Duration scales with the boost still missing. Example: amount 10, time 0.05, current
            // boost 4 gives 0.05 × 0.6 = 0.03 s. SmoothStep clamps its input above 1, so the value
            // holds at the target for the rest of the loop.
            float lerpTime = sprintFOVBoostTime * (1 - (sprintFOVBoost_Main / sprintFOVBoostAmount));

            for (float t = 0f; t < sprintFOVBoostTime; t += Time.deltaTime)
            {
                sprintFOVBoost_Main = Mathf.SmoothStep(init_Main, sprintFOVBoostAmount, t / lerpTime);
                sprintFOVBoost_ViewModel = Mathf.SmoothStep(init_Viewmodel, sprintFOVBoostAmount / 1.8f, t / lerpTime);
                yield return new WaitForEndOfFrame();
            }

            sprintFOVBoost_Main = sprintFOVBoostAmount;
            sprintFOVBoost_ViewModel = sprintFOVBoostAmount / 1.8f;

            fovBoostCoroutine = null;
        }

        private IEnumerator DecreaseFOV()
        {
            isFOVBoosted = false;

            float init_Main = sprintFOVBoost_Main;
            float init_Viewmodel = sprintFOVBoost_ViewModel;

            // Duration scales with the boost still present. Example: amount 10, time 0.05, current
            // boost 5 gives 0.025 s.
            float lerpTime = sprintFOVBoostTime * (sprintFOVBoost_Main / sprintFOVBoostAmount);

            for (float t = 0f; t < sprintFOVBoostTime; t += Time.deltaTime)
            {
                sprintFOVBoost_Main = Mathf.SmoothStep(init_Main, 0f, t / lerpTime);
                sprintFOVBoost_ViewModel = Mathf.SmoothStep(init_Viewmodel, 0f, t / lerpTime);
                yield return new WaitForEndOfFrame();
            }

            sprintFOVBoost_Main = 0f;
            sprintFOVBoost_ViewModel = 0f;

            fovBoostCoroutine = null;
        }

        /// <summary>
        /// Restarts the change from the current value; the change always takes the full changeTime,
        /// however small the distance.
        /// </summary>
        public void SetBaseFOVChange(float change, float changeTime)
        {
            if (baseFOVCoroutine != null) { StopCoroutine(baseFOVCoroutine); }
            baseFOVCoroutine = StartCoroutine(LerpBaseFOVChange(change, changeTime));
        }

        private IEnumerator LerpBaseFOVChange(float endChange, float maxLerpTime)
        {
            float startChange = FOVChange_Main;

            float actualLerpTime = maxLerpTime;

            for (float t = 0f; t < actualLerpTime; t += Time.deltaTime)
            {
                FOVChange_Main = Mathf.SmoothStep(startChange, endChange, t / actualLerpTime);
                yield return new WaitForEndOfFrame();
            }

            FOVChange_Main = endChange;

            baseFOVCoroutine = null;
        }

        public void SetFOV(float newFOV)
        {
            cameraFOV = newFOV;
        }

        public void RestoreDefaultCameraOffset()
        {
            cameraTransform.localPosition = defaultCameraOffset;
        }

        public void PlayAnimation(string name)
        {
            animations.Stop();
            animations.Play(name);
        }

        /// <summary>
        /// Fades linearly from the current bloom intensity to 4; a fade already in progress is
        /// stopped and replaced.
        /// </summary>
        public void IncreaseBloom (float fadeTime)
        {
            if(bloomFadeCoroutine != null) { StopCoroutine(bloomFadeCoroutine); }
            bloomFadeCoroutine = StartCoroutine(FadeBloom(4f, fadeTime));
        }

        protected IEnumerator FadeBloom (float endAmount, float fadeTime)
        {
            // Reads the volume on this GameObject, not the serialized volume field; if the profile
            // has no Bloom, nothing changes and the slot is cleared.
            PostProcessVolume volume = GetComponent<PostProcessVolume>();

            Bloom bloom = null;

            volume.profile.TryGetSettings(out bloom);

            if(bloom != null)
            {
                float startAmount = bloom.intensity.value;

                for (float r = 0f; r < fadeTime; r += Time.deltaTime)
                {
                    bloom.intensity.value = Mathf.Lerp(startAmount, endAmount, r / fadeTime);
                    yield return new WaitForEndOfFrame();
                }

                bloom.intensity.value = endAmount;
            }

            bloomFadeCoroutine = null;
        }

        /// <summary>
        /// Fades linearly from the current bloom intensity to 1.25, replacing any fade in progress.
        /// </summary>
        public void DecreaseBloom(float fadeTime)
        {
            if (bloomFadeCoroutine != null) { StopCoroutine(bloomFadeCoroutine); }
            bloomFadeCoroutine = StartCoroutine(FadeBloom(1.25f, fadeTime));
        }

        /// <summary>
        /// The integer Random.Range excludes its upper bound, so this picks a clip from
        /// CameraFlinch1 to CameraFlinch4. Unlike PlayAnimation, it does not stop the current
        /// animation first.
        /// </summary>
        public void FlinchEffect()
        {
            animations.Play("CameraFlinch" + Random.Range(1, 5));
        }

        /// <summary>
        /// Entering programming mode narrows the view by 7 degrees over 0.15 s; leaving returns the
        /// change to 0. The colour transition runs alongside.
        /// </summary>
        public void ProgrammingToggled (bool active)
        {
            if (active) { SetBaseFOVChange(-7f, 0.15f); }
            else { SetBaseFOVChange(0f, 0.15f); }

            if (programmingModeCoroutine != null) { StopCoroutine(programmingModeCoroutine); }
            programmingModeCoroutine = StartCoroutine(ProgrammingMode_Process(active));
        }

        /// <summary>
        /// Requests a temperature of −4 and a blue vignette at priority 3, while keeping the
        /// saturation already requested this frame.
        /// </summary>
        protected void UpdateProgrammingEffects()
        {
            OverrideColorGrading(saturation, -4f, 3);
            OverrideVigColor(new Color(0f, 0f, 0.4f), 3);
        }

        /// <summary>
        /// Over 0.2 s, moves temperature from its current value to −4 (active) or 2 (inactive), and
        /// the vignette colour to dark blue or black. Each step is requested at priority 3.
        /// WaitForEndOfFrame resumes after LateUpdate has reset the values, so each request stays
        /// in place until the next LateUpdate applies it.
        /// </summary>
        protected IEnumerator ProgrammingMode_Process (bool active)
        {
            float startTemp = temperature;
            float endTemp = 2f;

            Color startVigColor = vigColor;
            Color endVigColor = new Color(0f, 0f, 0f);

            if (active)
            {
                endTemp = -4f;
                endVigColor = new Color(0f, 0f, 0.35f);
            }

            float lerpTime = 0.2f;
            for (float r = 0f; r < lerpTime; r += Time.deltaTime)
            {
                OverrideColorGrading(saturation, Mathf.Lerp(startTemp, endTemp, r / lerpTime), 3);
                OverrideVigColor(Color.Lerp(startVigColor, endVigColor, r / lerpTime), 3);
                yield return new WaitForEndOfFrame();
            }

            OverrideColorGrading(saturation, endTemp, 3);
            OverrideVigColor(endVigColor, 3);

            programmingModeCoroutine = null;
        }

        /// <summary>
        /// Sets the world pose directly. Call CapturePreOverrideRotation beforehand so
        /// CancelCameraOverride can restore the local rotation.
        /// </summary>
        public void OverrideCameraTransform(Vector3 position, Quaternion rotation)
        {
            cameraTransformOverridden = true;
            transform.position = position;
            transform.rotation = rotation;
        }

        public void CapturePreOverrideRotation()
        {
            pre_override_local_rotation = transform.localRotation;
        }

        /// <summary>
        /// Also resets the resting offset to zero; SetCameraLocalPos sets a new offset after
        /// calling this.
        /// </summary>
        public void CancelCameraOverride()
        {
            cameraTransformOverridden = false;
            defaultCameraOffset = Vector3.zero;
            transform.localRotation = pre_override_local_rotation;
        }

        /// <summary>
        /// Replaces the composed main-camera field of view in LateUpdate until CancelFOVOverride is
        /// called.
        /// </summary>
        public void OverrideFOV(float fov)
        {
            fovOverriden = true;
            fovOverride = fov;
        }

        public void CancelFOVOverride()
        {
            fovOverriden = false;
        }

        /// <summary>
        /// A request wins only with a strictly higher priority than the one already held this
        /// frame, so on equal priority the first caller keeps the value.
        /// </summary>
        public void OverrideColorGrading(float _saturation, float _temperature, int priority)
        {
            if (priority > colorGradePriority)
            {
                colorGradePriority = priority;
                saturation = _saturation;
                temperature = _temperature;
            }
        }

        public void OverrideChromAB(float _intensity, int priority)
        {
            if (priority > chromABPriority)
            {
                chromABPriority = priority;
                chromAbIntensity = _intensity;
            }
        }

        public void OverrideVigIntensity(float _intensity, int priority)
        {
            if (priority > vigIntensityPriority)
            {
                vigIntensityPriority = priority;
                vigLayerIntensity = _intensity;
            }
        }

        public void OverrideVigColor(Color32 color, int priority)
        {
            if (priority > vigColorPriority)
            {
                vigColorPriority = priority;
                vigColor = color;
            }
        }

        /// <summary>
        /// Casts up to 1000 units forward from the camera along the surface mask. Returns the
        /// distance to the hit, or −1 when nothing is hit.
        /// </summary>
        public float GetSurfaceRange()
        {
            float range = -1f;

            // cast a ray forwards, to see if we're lookign at a surface
            RaycastHit hit;
            if (Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.forward, out hit, 1000f, surfaceDetectionLayerMask))
            {
                range = Vector3.Distance(PlayerCamera.Instance.transform.position, hit.point);
            }

            return range;
        }
    }
}
