using Game.Settings;
using Game.Utilities;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI
{
    /// <summary>
    /// Persistent overlay shown while scenes load. isLoading guards against starting the fade and
    /// animation coroutines twice.
    /// </summary>
    public class LoadingScreen : PersistentSingleton<LoadingScreen>
    {
        #region Components

        [Header("References")]

        [SerializeField]
        protected Canvas canvas;
        [SerializeField]
        protected Text loadingText;
        [SerializeField]
        protected CanvasGroup canvasGroup;
        [SerializeField]
        protected RectTransform logoRect;
        [SerializeField]
        protected RectTransform container;

        #endregion

        #region Settings

        /// <summary>
        /// Inspector tuning values.
        /// </summary>
        [Header("Settings")]

        [SerializeField]
        protected float minTimeForLoadingSave = 2f;
        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        protected bool giveAdditionalTime = true;
        
        #endregion

        #region Getters/Setters

        /// <summary>
        /// The boot screen is the screen that just shows the logo and has no board on the top and bottom of the screen. This bool keeps track if that screen is currently active.
        /// </summary>
        public bool bootScreenActive
        {
            get;
            protected set;
        }

        /// <summary>
        /// True from Show until Hide. While false, Update counts up timeSinceLoadingDone.
        /// </summary>
        public bool loadingScreenShown
        {
            get;
            protected set;
        }

        /// <summary>
        /// Seconds since the last Hide, counted with scaled time. Reset to 0 by Show(operation,
        /// time) but not by Show().
        /// </summary>
        public float timeSinceLoadingDone
        {
            get;
            protected set;
        }

        #endregion

        #region Property Values

        protected bool isLoading = false;
        /// <summary>
        /// Public so other code can read the load's progress. Cleared on Hide.
        /// </summary>
        public AsyncOperation operation;
        protected float additionalElapsedTime = 0f;
        private Coroutine fadeOutRoutine;
        private Coroutine spinRoutine;
        #endregion

        /// <summary>
        /// Set all initial values.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            bootScreenActive = false;
            loadingScreenShown = false;
            timeSinceLoadingDone = 0f;
        }
        #region Behaviour Methods

        /// <summary>
        /// Update how long ago loading finished.
        /// </summary>
        protected virtual void Update()
        {   
            // Uses scaled deltaTime, so this counter stops while the game is paused with a zero
            // time scale.
            if (!loadingScreenShown)
                timeSinceLoadingDone += Time.deltaTime;
        }
        #endregion

        /// <summary>
        /// Show an animation on the load text.
        /// </summary>
        /// <returns></returns>
        protected IEnumerator AnimateLoadText()
        {
            // Checked only after each 0.4 s wait, so one more dot can be drawn after Hide. If the
            // text is something other than the four forms below, it stays unchanged.
            while (isLoading)
            {
                // Realtime wait, so the dots keep moving while the time scale is zero.
                yield return new WaitForSecondsRealtime(0.4f);
                if (loadingText.text == "Loading")
                    loadingText.text = "Loading.";
                else if (loadingText.text == "Loading.")
                    loadingText.text = "Loading..";
                else if (loadingText.text == "Loading..")
                    loadingText.text = "Loading...";
                else if (loadingText.text == "Loading...")
                    loadingText.text = "Loading";
            }
        }
        
        /// <summary>
        /// Show the screen getting ready to show the actual loading screen. DO NOT CALL THIS EXCEPT FOR BOOT/CONCURRENCY SETUP
        /// </summary>
        public void Preshow()
        {
            // Makes the overlay fully visible at once, with no fade-in and no coroutines;
            // isLoading stays false.
            canvas.scaleFactor = SettingsManager.Instance.canvasScale;
            loadingText.text = "Loading";
            canvasGroup.alpha = 1f;
            canvas.enabled = true;
        }

        /// <summary>
        /// Call this to show the loading screen ASAP, use this on the last call of asynchrous scene loading.
        /// </summary>
        /// <param name="_operation">The operation to listen for progress on which needs a scene to load as the next operation.</param>
        /// <param name="_additionalTime">Option for how much additional time to give the screen (the screen will close at the end of the additional time even if it's supposed to close because loading is completed).</param>
        public void Show(AsyncOperation _operation, float _additionalTime)
        {
            operation = _operation;
            // Lets the scene activate as soon as it finishes loading.
            operation.allowSceneActivation = true; // This allows us to switch scenes when done loading.
            additionalElapsedTime = _additionalTime;
            loadingText.text = "Loading";
            logoRect.localEulerAngles = Vector3.zero;
            canvas.scaleFactor = SettingsManager.Instance.canvasScale;
            // Calling this again while already showing only swaps the operation and resets the
            // timers; the coroutines are not started a second time.
            bool dontStart = isLoading;
            isLoading = true;
            loadingScreenShown = true;
            timeSinceLoadingDone = 0f;
            if (!dontStart)
            {
                StopFadeOut();
                StartCoroutine(FadeMenuIn());
                StartCoroutine(AnimateLoadText());
                spinRoutine = StartCoroutine(SpinLogo());
            }
        }

        /// <summary>
        /// Show the loading screen without starting on a scene load.
        /// </summary>
        public void Show()
        {
            // Does nothing if already showing. This overload leaves the operation, the extra time
            // and timeSinceLoadingDone unchanged.
            if (isLoading)
                return;
            loadingText.text = "Loading";
            logoRect.localEulerAngles = Vector3.zero;
            canvas.scaleFactor = SettingsManager.Instance.canvasScale;
            isLoading = true;
            loadingScreenShown = true;
            StopFadeOut();
            StartCoroutine(FadeMenuIn());
            StartCoroutine(AnimateLoadText());
            spinRoutine = StartCoroutine(SpinLogo());
        }

        /// <summary>
        /// Hide the loading screen. Only call this when loading is done and additional time is over.
        /// </summary>
        public void Hide()
        {
            // Clearing isLoading makes AnimateLoadText exit. SpinLogo keeps going until
            // FadeMenuOut disables the canvas.
            if (!isLoading) // It has never been shown or we are already hiding it.
                return;
            operation = null;
            additionalElapsedTime = 0f;
            isLoading = false;
            loadingScreenShown = false;
            fadeOutRoutine = StartCoroutine(FadeMenuOut());
        }

        private void StopFadeOut()
        {
            if (fadeOutRoutine == null)
                return;
            StopCoroutine(fadeOutRoutine);
            fadeOutRoutine = null;
            if (spinRoutine != null)
                StopCoroutine(spinRoutine);
            spinRoutine = null;
        }

        /// <summary>
        /// Fade the menu in after the canvas is now set to true - this function handles the canvas.
        /// </summary>
        /// <returns></returns>
        protected IEnumerator FadeMenuIn()
        {
            // Resets alpha and scale every time, so it starts from hidden even if a fade-out is
            // still running. The two fades can then overlap.
            canvasGroup.alpha = 0f;
            canvas.enabled = true;
            container.localScale = new Vector3(1.25f, 1.25f, 1.25f);
            Vector3 startScale = container.localScale;
            Vector3 endScale = Vector3.one;
            float timeToFade = 0.4f;
            // Unscaled time, so the fade-in finishes even at a zero time scale.
            for (float i = 0f; i < timeToFade; i += Time.unscaledDeltaTime)
            {
                canvasGroup.alpha = Mathf.Lerp(0, 1f, (i / timeToFade));
                // PingPong of a value from 0 to below 1 is the same value, so the scale goes
                // straight from 1.25 down to 1.
                container.localScale = Vector3.Lerp(startScale, endScale, Mathf.PingPong((i / timeToFade), 1));
                yield return new WaitForEndOfFrame();
            }
            // Snaps to the final values, since the loop stops before i reaches 0.4.
            container.localScale = endScale;
            canvasGroup.alpha = 1f;
        }

        /// <summary>
        /// Fade the menu out before the canvas is set to false - this function handles the canvas.
        /// </summary>
        /// <returns></returns>
        protected IEnumerator FadeMenuOut()
        {
            canvasGroup.alpha = 1f;
            container.localScale = Vector3.one;
            Vector3 startScale = container.localScale;
            Vector3 endScale = new Vector3(1.25f, 1.25f, 1.25f);
            float timeToFade = 0.2f;
            // Unscaled time, so the fade-out finishes even at a zero time scale.
            for (float i = 0f; i < timeToFade; i += Time.unscaledDeltaTime)
            {
                canvasGroup.alpha = Mathf.Lerp(1f, 0f, (i / timeToFade));
                container.localScale = Vector3.Lerp(startScale, endScale, Mathf.PingPong((i / timeToFade), 1));
                yield return new WaitForEndOfFrame();
            }
            container.localScale = endScale;
            canvasGroup.alpha = 0f;
            // Disabling the canvas is what stops SpinLogo.
            canvas.enabled = false;
        }

        protected IEnumerator SpinLogo()
        {
            // Runs until the canvas is disabled, not until isLoading is cleared.
            while (canvas.enabled)
            {
                // Turns 180° per real second clockwise (negative Z); at 60 fps that is 3° per
                // frame.
                logoRect.localRotation = Quaternion.Euler(new Vector3(0f, 0f, logoRect.localEulerAngles.z - (180f * Time.unscaledDeltaTime)));
                yield return new WaitForEndOfFrame();
            }
        }
    }
}
