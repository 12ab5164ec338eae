/*
 * A singleton HUD controller: it holds the on-screen widget references, keeps the canvas scale in
 * step with the settings, and drives timed effects with coroutines. Update refreshes a smoothed
 * FPS readout and the ready-to-sleep label. LateUpdate consumes per-frame requests that other code
 * raises during Update (ShowUpperActionText, ShowDamageOverlay) and clears them at its end, so
 * those calls must be repeated every frame to keep their effect. All damage-overlay fades share
 * one coroutine handle, and a flash blocks the per-frame overlay logic until it finishes.
 */
using System.Collections;
using System.Collections.Generic;
using Game.Utilities;
using UnityEngine;
using UnityEngine.UI;
using Photon.Pun;
using Game.Settings;
using Game.Player;
using Game.InventoryFramework;

namespace Game.UI
{
    public class HUDSystem : Singleton<HUDSystem>
    {
        /// <summary>
        /// Toggles only the Canvas component, so the GameObject and this script keep running while
        /// the HUD is hidden.
        /// </summary>
        public bool CanvasIsActive
        {
            get
            {
                return canvas.enabled;
            }
            set
            {
                canvas.enabled = value;
            }
        }
        /// <summary>
        /// The getter uses activeInHierarchy, so it reads false when a parent is inactive, even
        /// right after the setter was passed true.
        /// </summary>
        public bool pCrosshairIsActive
        {
            get
            {
                return crosshair.gameObject.activeInHierarchy;
            }
            set
            {
                crosshair.gameObject.SetActive(value);
            }
        }
        public Canvas pCanvas => canvas;
        public Image pRadialIndicator => radialIndicator;
        public Text pActionText => actionText;
        public Image pWarningIcon => warningIcon;
        public Text pWarningText => warningText;
        public Transform pProgrammingMessageContainer => programmingMessageContainer;

        public enum WarningIconAppearance { Warning = 0, Error = 1 };
        protected bool showUpperActionText = true;

        [Header("References")]
        [SerializeField] protected RectTransform mainCanvasRect;
        [SerializeField] protected Canvas canvas;
        [SerializeField] protected RectTransform crosshair;
        [SerializeField] protected RectTransform FPSText;
        [SerializeField] protected Image radialIndicator;
        [SerializeField] protected Text actionText;
        [SerializeField] protected RectTransform actionText_Rect;
        [SerializeField] protected Text upperActionText;
        [SerializeField] protected Image damageOverlayImage;
        [SerializeField] protected GameObject autoSaveContainer;
        [SerializeField] protected RectTransform autoSaveSpinSection;
        [SerializeField] protected Image sleepOverlay;
        [SerializeField] protected Image warningIcon;
        [SerializeField] protected Text warningText;
        [SerializeField] protected Sprite warningSprite;
        [SerializeField] protected Sprite errorSprite;
        [SerializeField] protected Text debugText;
        [SerializeField] protected Text readyToSleepText;
        [SerializeField] protected RectTransform researchUnlockContainer;
        [SerializeField] protected Text researchUnlockSubtitle;
        [SerializeField] protected Transform programmingMessageContainer;
        [SerializeField] protected Text programmingBetaText;

        [Header("PlayerHealth Reference")]
        public Transform healthContainer;
        public Transform coolantContainer;
        public Transform powerContainer;
        public Transform staminaContainer;
        public RectTransform vitalsContainer;
        public Slider healthSlider;
        public Slider coolantSlider;
        public Slider powerSlider;
        public Slider staminaSlider;


        /// <summary>
        /// Exponentially smoothed frame time in seconds, used only for the FPS readout.
        /// </summary>
        float deltaTime;

        /// <summary>
        /// Handle to the running damage-overlay fade; every path stops it before starting another,
        /// so two fades never write the alpha at once.
        /// </summary>
        protected Coroutine fadeDamageOverlayCoroutine;

        /// <summary>
        /// True during the 0.15 s of a flash; while set, LateUpdate leaves the overlay alone.
        /// </summary>
        protected bool flashingDamageOverlay = false;
        /// <summary>
        /// Per-frame request raised by ShowDamageOverlay and cleared at the end of each LateUpdate.
        /// </summary>
        protected bool showDamageOverlayThisFrame = false;
        /// <summary>
        /// State LateUpdate last drove the overlay to, so a fade starts only when the request
        /// changes, not on every frame.
        /// </summary>
        protected bool damageOverlayShown = false;



        void Start()
        {
            UpdateCanvasScale();
            // Paired with the unsubscribe in OnDestroy so the settings manager holds no handler
            // for a destroyed HUD.
            SettingsManager.Instance.onResolutionChange += UpdateCanvasScale;

            autoSaveContainer.gameObject.SetActive(false);

            // Host or Remote is decided once here and not refreshed later.
            if (PhotonNetwork.IsMasterClient)
            {
                debugText.text = Application.version + " (Host)";
            }
            else
            {
                debugText.text = Application.version + " (Remote)";
            }

            programmingBetaText.text = "PROGRAMMING OPEN BETA - NOTHING IS FINALIZED!\nPRESS '" + SettingsManager.Instance.pKey_ToggleProgramming.ToString().ToUpper() + "' TO TOGGLE PROGRAMMING MODE";
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Skips the unsubscribe when SettingsManager.InstanceExists is false.
            if (SettingsManager.InstanceExists)
            {
                SettingsManager.Instance.onResolutionChange -= UpdateCanvasScale;
            }
        }

        protected void UpdateCanvasScale()
        {
            canvas.scaleFactor = SettingsManager.Instance.canvasScale;
        }

        void Update()
        {
            // Moves 10% of the way toward the latest frame time each frame; e.g. a stored 0.020 s
            // and a 0.030 s frame give 0.021 s.
            deltaTime += (Time.unscaledDeltaTime - deltaTime) * 0.1f;

            // Dividing by 0.1, rounding and multiplying back keeps one decimal place; e.g. 0.016 s
            // gives 62.5 FPS.
            FPSText.GetComponent<Text>().text = (Mathf.Round(1.0f / deltaTime / 0.1f) * 0.1f) + " FPS";

            if (PlayerControl.InstanceExists)
            {
                if (PlayerControl.Instance.pNetworkedPlayer.pReadyToSleep)
                {
                    readyToSleepText.enabled = true;
                }
                else
                {
                    readyToSleepText.enabled = false;
                }
            }
        }

        void LateUpdate()
        {
            // Any open inventory, object inventory or research panel hides the upper text even if
            // ShowUpperActionText ran this frame.
            if (Inventory.Instance.isOpen)
            {
                showUpperActionText = false;
            }
            if (ObjectInventoryDisplay.Instance.isOpen)
            {
                showUpperActionText = false;
            }
            if (ResearchInterface.Instance.isOpen)
            {
                showUpperActionText = false;
            }

            if (!showUpperActionText)
            {
                upperActionText.enabled = false;
            }


            // Runs only on a change of request: a request while hidden fades in to 0.4 alpha, no
            // request while shown fades out to 0.
            if (!flashingDamageOverlay)
            {
                if (showDamageOverlayThisFrame)
                {
                    if (!damageOverlayShown)
                    {
                        damageOverlayShown = true;

                        if (fadeDamageOverlayCoroutine != null)
                        {
                            StopCoroutine(fadeDamageOverlayCoroutine);
                        }

                        fadeDamageOverlayCoroutine = StartCoroutine(FadeDamageOverlay(0.4f));
                    }
                }
                else
                {
                    if (damageOverlayShown)
                    {
                        damageOverlayShown = false;

                        if (fadeDamageOverlayCoroutine != null)
                        {
                            StopCoroutine(fadeDamageOverlayCoroutine);
                        }

                        fadeDamageOverlayCoroutine = StartCoroutine(FadeDamageOverlay(0f));
                    }
                }
            }

            // Clearing both requests here means the upper text disappears and the overlay fades
            // out one frame after callers stop asking.
            showUpperActionText = false;
            showDamageOverlayThisFrame = false;
        } 

        public void ShowDamageOverlay()
        {
            showDamageOverlayThisFrame = true;
        }

        protected void HideDamageOverlay()
        {
            if (fadeDamageOverlayCoroutine != null)
            {
                StopCoroutine(fadeDamageOverlayCoroutine);
            }

            fadeDamageOverlayCoroutine = StartCoroutine(FadeDamageOverlay(0f));
        }

        /// <summary>
        /// Fades to 0.4 at once, then FinishFlashDamageOverlay fades back to 0 after 0.15 s;
        /// damageOverlayShown is not changed.
        /// </summary>
        public void FlashDamageOverlay()
        {
            if (fadeDamageOverlayCoroutine != null)
            {
                StopCoroutine(fadeDamageOverlayCoroutine);
            }

            fadeDamageOverlayCoroutine = StartCoroutine(FadeDamageOverlay(0.4f));

            flashingDamageOverlay = true;
            // Invoke finds the method by its string name, so renaming FinishFlashDamageOverlay
            // needs this string changed too.
            Invoke("FinishFlashDamageOverlay", 0.15f);
        }

        protected void FinishFlashDamageOverlay()
        {
            if (fadeDamageOverlayCoroutine != null)
            {
                StopCoroutine(fadeDamageOverlayCoroutine);
            }

            flashingDamageOverlay = false;
            fadeDamageOverlayCoroutine = StartCoroutine(FadeDamageOverlay(0f));
        }

        /// <summary>
        /// The image is enabled only for a nonzero target and disabled only once the target 0 is
        /// reached, so a fully clear overlay is not drawn.
        /// </summary>
        protected IEnumerator FadeDamageOverlay(float newTransparency)
        {
            if (newTransparency > 0f)
            {
                damageOverlayImage.enabled = true;
            }

            // Starting from the current alpha lets an interrupted fade continue from where it
            // stopped instead of jumping.
            float startTransparency = damageOverlayImage.color.a;

            // Lerps over 0.075 s of scaled time, one step per frame, then sets the exact target
            // because the loop ends before i reaches 1.
            for (float i = 0f; i < 0.075f; i += Time.deltaTime)
            {
                damageOverlayImage.color = new Color(damageOverlayImage.color.r, damageOverlayImage.color.g, damageOverlayImage.color.b, Mathf.Lerp(startTransparency, newTransparency, i / 0.075f));
                yield return new WaitForEndOfFrame();
            }
            damageOverlayImage.color = new Color(damageOverlayImage.color.r, damageOverlayImage.color.g, damageOverlayImage.color.b, newTransparency);

            if (newTransparency == 0f)
            {
                damageOverlayImage.enabled = false;
            }

            // Clearing the handle tells the other methods there is no fade left to stop.
            fadeDamageOverlayCoroutine = null;
        }

        public void ShowAutosaveIndicator()
        {
            autoSaveContainer.gameObject.SetActive(true);

            StartCoroutine(SpinLogo());
        }

        public void HideAutosaveIndicator()
        {
            autoSaveContainer.gameObject.SetActive(false);
        }

        protected IEnumerator SpinLogo()
        {
            while(autoSaveContainer.gameObject.activeSelf)
            {
                // Turns by -180 degrees per second of unscaled time, and stops by itself once
                // HideAutosaveIndicator deactivates the container.
                autoSaveSpinSection.localRotation = Quaternion.Euler(new Vector3(0f, 0f, autoSaveSpinSection.localEulerAngles.z - 180f * Time.unscaledDeltaTime));
                yield return new WaitForEndOfFrame();
            }
        }

        /// <summary>
        /// Returned to the caller to run as a coroutine: fades to black and mutes audio over 0.5 s,
        /// holds 2 s, then fades both back, about 3 s in all.
        /// </summary>
        public IEnumerator DisplaySleepOverlay()
        {
            sleepOverlay.color = new Color32(0, 0, 0, 0);
            sleepOverlay.enabled = true;

            float fadeTime = 0.5f;
            for (float i = 0f; i < fadeTime; i += Time.deltaTime)
            {
                // The byte cast truncates; halfway through (i/fadeTime 0.5) the alpha is 127.
                sleepOverlay.color = new Color32(0, 0, 0, (byte)Mathf.Lerp(0f, 255f, i / fadeTime));
                AudioListener.volume = Mathf.Lerp(1f, 0f, i / fadeTime);
                yield return new WaitForEndOfFrame();
            }
            sleepOverlay.color = new Color32(0, 0, 0, 255);

            yield return new WaitForSeconds(2f);

            for (float i = 0f; i < fadeTime; i += Time.deltaTime)
            {
                sleepOverlay.color = new Color32(0, 0, 0, (byte)Mathf.Lerp(255f, 0f, i / fadeTime));
                AudioListener.volume = Mathf.Lerp(0f, 1f, i / fadeTime);
                yield return new WaitForEndOfFrame();
            }
            sleepOverlay.color = new Color32(0, 0, 0, 0);
            // Sets volume to exactly 1 at the end, since the loop stops just short of it.
            AudioListener.volume = 1f;
            sleepOverlay.enabled = false;
        }

        public void SetWarningIconAppearance(WarningIconAppearance appearance)
        {
            // Any other value leaves the current sprite unchanged.
            switch(appearance)
            {
                case WarningIconAppearance.Warning:
                    warningIcon.sprite = warningSprite;
                    break;
                case WarningIconAppearance.Error:
                    warningIcon.sprite = errorSprite;
                    break;
            }
        }

        public void DisplayUnlockedResearch(string researchName)
        {
            StartCoroutine(DisplayUnlockedResearch_Process(researchName));
        }

        /// <summary>
        /// Slides the banner down from y 40 to -60 over 0.3 s, holds it 5 s, slides it back up,
        /// then hides it.
        /// </summary>
        protected IEnumerator DisplayUnlockedResearch_Process(string researchName)
        {
            researchUnlockSubtitle.text = researchName;
            researchUnlockContainer.gameObject.SetActive(true);

            float startY = 40f;
            float endY = -60f;

            float slideTime = 0.3f;
            for(float i = 0f; i < slideTime; i += Time.deltaTime)
            {
                researchUnlockContainer.anchoredPosition = new Vector2(researchUnlockContainer.anchoredPosition.x, Mathf.Lerp(startY, endY, i / slideTime));
                yield return new WaitForEndOfFrame();
            }
            researchUnlockContainer.anchoredPosition = new Vector2(researchUnlockContainer.anchoredPosition.x, endY);
            
            // WaitForSeconds uses scaled time, so the hold lasts longer when the time scale is
            // below 1.
            yield return new WaitForSeconds(5f);

            for (float i = 0f; i < slideTime; i += Time.deltaTime)
            {
                researchUnlockContainer.anchoredPosition = new Vector2(researchUnlockContainer.anchoredPosition.x, Mathf.Lerp(endY, startY, i / slideTime));
                yield return new WaitForEndOfFrame();
            }
            researchUnlockContainer.gameObject.SetActive(false);
        }

        /// <summary>
        /// Lasts only until the end of this frame's LateUpdate, so callers must call this every
        /// frame they want the text shown.
        /// </summary>
        public void ShowUpperActionText(string text, Color col)
        {
            upperActionText.text = text;
            upperActionText.color = col;

            showUpperActionText = true;
            upperActionText.enabled = true;
        }

        /// <summary>
        /// Sets the world position, while ResetActionTextPosition sets the anchored position to 0,
        /// -25 relative to the anchors.
        /// </summary>
        public void SetActionTextPosition(Vector2 pos)
        {
            actionText_Rect.position = pos;
        }

        public void ResetActionTextPosition()
        {
            actionText_Rect.anchoredPosition = new Vector2(0f, -25f);
        }

        /// <summary>
        /// World position; ResetRadialIndicatorPosition puts it back on its anchor point.
        /// </summary>
        public void SetRadialIndicatorPosition(Vector2 pos)
        {
            radialIndicator.rectTransform.position = pos;
        }

        public void ResetRadialIndicatorPosition()
        {
            radialIndicator.rectTransform.anchoredPosition = new Vector2(0f, 0f);
        }
    }
}
