/*
 * Drives the death and boot overlays: ShowDeathScreen closes two panels over the view while fading
 * game volume out, and the respawn button fades to black, respawns the player and plays the boot
 * sequence. ShowBootScreen runs a 2-second progress radial, optionally types out a directive, then
 * SlideOut reopens the panels, restores volume and returns player control.
 * ShowBootScreen_AfterLoad starts from black with the panels already closed and waits for the
 * loading screen before booting. Coroutines chain one another, and the top/bottom offsets,
 * blackout alpha and SettingsManager's death-screen volume multiplier are shared state that each
 * step expects the previous one to have left.
 */
using UnityEngine;
using UnityEngine.UI;
using Game.Utilities;
using Game.Player;
using Game.Settings;
using Game.Audio;
using System.Collections;

namespace Game.UI
{
    public class DeathScreen : Singleton<DeathScreen>
    {
        #region Params
        [Header("References")]
        [SerializeField] protected Canvas canvas;

        [SerializeField] protected RectTransform top;
        [SerializeField] protected RectTransform bottom;
        [SerializeField] protected Text deathText;
        [SerializeField] protected Button deathButton;
        [SerializeField] protected Image radial;
        [SerializeField] protected Text bootText;
        [SerializeField] protected Image blackout;
        [SerializeField] protected AudioClip beepClip;
        [SerializeField] protected Text missionText;

        /// <summary>
        /// Blocks repeat clicks during a respawn; it is cleared only by ShowDeathScreen and
        /// RestoreDeathScreen, not when the respawn finishes.
        /// </summary>
        protected bool respawning = false;
        #endregion

        #region Properties
        /// <summary>
        /// True from ShowBootScreen until the boot animation finishes, just before the panels slide
        /// open.
        /// </summary>
        public bool bootScreenActive { get; protected set; }
        #endregion

        #region Core Methods

        protected virtual void Start()
        {
            canvas.enabled = false;
            bootScreenActive = false;
        }

        public void ShowDeathScreen()
        {
            deathText.enabled = true;
            deathButton.gameObject.SetActive(true);
            // Matches the HUD canvas scale so the overlay lines up with the HUD.
            canvas.scaleFactor = HUDSystem.Instance.pCanvas.scaleFactor;
            canvas.enabled = true;
            respawning = false;

            StartCoroutine(SlideIn());
        }

        public void ShowBootScreen_AfterLoad() //for loading into a game
        {
            radial.fillAmount = 0f;
            radial.enabled = true;
            bootText.enabled = true;
            deathButton.gameObject.SetActive(false);
            deathText.enabled = false;
            // Puts the overlay straight into the closed, silent, fully black state that SlideIn
            // would otherwise reach by animation.
            SettingsManager.Instance.deathScreenVolumeMultiplier = 0f;
            blackout.color = new Color(0f,0f,0f,1f);
            blackout.enabled = true;
            top.offsetMin = new Vector2(top.offsetMin.x, 0f);
            bottom.offsetMax = new Vector2(bottom.offsetMax.x, 0f);
            canvas.scaleFactor = SettingsManager.Instance.canvasScale;
            canvas.enabled = true;

            StartCoroutine(BootScreenLoadWait());
        }

        /// <summary>
        /// Waits for the loading screen to go away, then 3 seconds, fades the blackout out over 0.3
        /// seconds and only then starts the boot with the directive shown.
        /// </summary>
        protected IEnumerator BootScreenLoadWait()
        {
            yield return new WaitUntil(() => !LoadingScreen.Instance.loadingScreenShown);
            yield return new WaitForSeconds(3f);
            StartCoroutine(FadeBlackout(0f));
            yield return new WaitForSeconds(0.3f);
            ShowBootScreen(true);
        }

        public void ShowBootScreen(bool showDirective)
        {
            bootScreenActive = true;
            radial.fillAmount = 0f;
            radial.enabled = true;
            bootText.enabled = true;
            canvas.scaleFactor = SettingsManager.Instance.canvasScale;
            canvas.enabled = true;
            // Cleared so text from a previous boot is not visible while the radial fills.
            missionText.text = string.Empty;

            StartCoroutine(BootAnimation(showDirective));
        }

        public void RespawnButtonClicked()
        {
            if (respawning)
            {
                return;
            }
            StartCoroutine(Respawn());
        }

        /// <summary>
        /// Fades to black over 0.3 seconds and holds until 1 second has passed, swaps the death UI
        /// for the boot UI and respawns the player while the screen is black, then fades back and
        /// starts a boot without the directive.
        /// </summary>
        protected IEnumerator Respawn()
        {
            respawning = true;
            blackout.color = new Color(0f,0f,0f,0f);
            blackout.enabled = true;
            StartCoroutine(FadeBlackout(1f));
            yield return new WaitForSeconds(1f);
            deathButton.gameObject.SetActive(false);
            deathText.enabled = false;
            missionText.text = string.Empty;
            radial.fillAmount = 0f;
            radial.enabled = true;
            bootText.text = "Booting System   -   0%";
            bootText.enabled = true;
            PlayerHealth.Instance.Respawn();
            StartCoroutine(FadeBlackout(0f));
            yield return new WaitForSeconds(0.5f);
            // Left enabled but at zero alpha after the fade, so it no longer hides the boot UI.
            blackout.enabled = true;
            ShowBootScreen(false);
        }

        protected IEnumerator SlideIn()
        {
            top.gameObject.SetActive(true);
            bottom.gameObject.SetActive(true);

            // The panels start half the canvas height away and ease to zero offset, the same
            // closed position that RestoreDeathScreen and ShowBootScreen_AfterLoad set directly.
            float startOffset = canvas.gameObject.GetComponent<RectTransform>().rect.height / 2f;
            float endOffset = 0f;
            float slideTime = 1f;

            top.offsetMin = new Vector2(top.offsetMin.x, startOffset);
            bottom.offsetMax = new Vector2(bottom.offsetMax.x, -startOffset);
            // Holds for a second before the panels start moving.
            yield return new WaitForSeconds(1f);
            for (float i = 0f; i < slideTime; i += Time.deltaTime)
            {
                top.offsetMin = new Vector2(top.offsetMin.x, Mathf.SmoothStep(startOffset, endOffset, i/slideTime));
                bottom.offsetMax = new Vector2(bottom.offsetMax.x, -Mathf.SmoothStep(startOffset, endOffset, i/slideTime));
                SettingsManager.Instance.deathScreenVolumeMultiplier = Mathf.Lerp(1f, 0f, i / slideTime);
                yield return new WaitForEndOfFrame();
            }
            // The loop exits before reaching t = 1, so the end values are written explicitly.
            SettingsManager.Instance.deathScreenVolumeMultiplier = 0f;
            top.offsetMin = new Vector2(top.offsetMin.x, endOffset);
            bottom.offsetMax = new Vector2(bottom.offsetMax.x, -endOffset);
        }

        protected IEnumerator SlideOut()
        {
            // Control is returned as soon as the panels start opening, not after the slide ends.
            PlayerControl.Instance.pPlayerMovement.canMove = true;
            PlayerControl.Instance.pPlayerMovement.movementConstricted = false;
            PlayerControl.Instance.pPlayerCamera.canLook = true;
            float startOffset = 0f;
            float endOffset = canvas.gameObject.GetComponent<RectTransform>().rect.height / 2f;
            float slideTime = 1f;
            top.offsetMin = new Vector2(top.offsetMin.x, startOffset);
            bottom.offsetMax = new Vector2(bottom.offsetMax.x, -startOffset);
            for (float i = 0f; i < slideTime; i += Time.deltaTime)
            {
                top.offsetMin = new Vector2(top.offsetMin.x, Mathf.SmoothStep(startOffset, endOffset, i/slideTime));
                bottom.offsetMax = new Vector2(bottom.offsetMax.x, -Mathf.SmoothStep(startOffset, endOffset, i/slideTime));
                SettingsManager.Instance.deathScreenVolumeMultiplier = Mathf.Lerp(0f, 1f, i / slideTime);
                yield return new WaitForEndOfFrame();
            }
            SettingsManager.Instance.deathScreenVolumeMultiplier = 1f;
            top.offsetMin = new Vector2(top.offsetMin.x, endOffset);
            bottom.offsetMax = new Vector2(bottom.offsetMax.x, -endOffset);
            top.gameObject.SetActive(false);
            bottom.gameObject.SetActive(false);
        }

        protected IEnumerator BootAnimation(bool showDirective)
        {
            float bootTime = 2f;
            for (float i = 0f; i < bootTime; i += Time.deltaTime)
            {
                radial.fillAmount = i / bootTime;
                // Percentage follows elapsed time, e.g. 0.5 s into the 2 s fill shows 25%.
                bootText.text = "Booting System   -   " + Mathf.Round((i / bootTime) * 100f) + "%";
                yield return new WaitForEndOfFrame();
            }
            radial.fillAmount = 1f;
            bootText.text = "Booting System   -   100%";
            yield return new WaitForSeconds(0.2f);
            AudioManager.Instance.PlayUISound(beepClip, 1.1f, 0.03f);
            // Fades the boot text, radial and mission text to transparent over 0.5 seconds; the
            // wait below lets it finish.
            StartCoroutine(FadeText(0f));
            yield return new WaitForSeconds(1f);
            if (showDirective)
            {
                missionText.text = string.Empty;
                bootText.text = string.Empty;
                // The fade left both texts at zero alpha, so alpha is restored before typing;
                // missionText takes bootText's RGB.
                bootText.color = new Color(bootText.color.r, bootText.color.g, bootText.color.b, 1f);
                missionText.color = new Color(bootText.color.r, bootText.color.g, bootText.color.b, 1f);
                float t = 0.055f;
                string finalMessageText = "Prime Directive:";
                // Runs Length + 1 steps so the last step shows the whole string: 17 steps of 0.055
                // s for "Prime Directive:", about 0.94 s.
                for (int i = 0; i < (finalMessageText.Length + 1); i++)
                {
                    missionText.text = finalMessageText.Substring(0, i);
                    yield return new WaitForSeconds(t);
                }

                yield return new WaitForSeconds(0.5f);

                string finalDirectiveText = "Survive and expand.";
                for (int i = 0; i < (finalDirectiveText.Length + 1); i++)
                {
                    bootText.text = finalDirectiveText.Substring(0, i);
                    yield return new WaitForSeconds(t);
                }

                yield return new WaitForSeconds(1.5f);
                StartCoroutine(FadeText(0f));
                yield return new WaitForSeconds(0.5f);
            }
            
            yield return new WaitForSeconds(0.5f);
            // Resets colors to opaque black while disabling, undoing the zero alpha left by
            // FadeText before the next boot enables them.
            bootText.color = new Color(0f, 0f, 0f, 1f);
            radial.color = new Color(0f, 0f, 0f, 1f);
            radial.enabled = false;
            bootText.enabled = false;
            bootScreenActive = false;
            StartCoroutine(SlideOut());
        }

        /// <summary>
        /// Starts from the blackout's current alpha, so the same routine fades in or out depending
        /// on the target.
        /// </summary>
        protected IEnumerator FadeBlackout(float endTransparency)
        {
            float startTransparency = blackout.color.a;
            float fadeTime = 0.3f;
            for (float i = 0f; i < fadeTime; i += Time.deltaTime)
            {
                blackout.color = new Color(0f, 0f, 0f, Mathf.Lerp(startTransparency, endTransparency, i / fadeTime));
                yield return new WaitForEndOfFrame();
            }
            blackout.color = new Color(0f, 0f, 0f, endTransparency);
        }

        /// <summary>
        /// Shows the death screen already closed and silent, skipping the SlideIn animation.
        /// </summary>
        public void RestoreDeathScreen()
        {
            deathText.enabled = true;
            deathButton.gameObject.SetActive(true);
            canvas.scaleFactor = HUDSystem.Instance.pCanvas.scaleFactor;
            canvas.enabled = true;
            respawning = false;
            float value = 0f;
            SettingsManager.Instance.deathScreenVolumeMultiplier = 0f;
            top.offsetMin = new Vector2(top.offsetMin.x, value);
            bottom.offsetMax = new Vector2(bottom.offsetMax.x, -value);
        }

        /// <summary>
        /// Fades boot text, radial and mission text together from their own starting alphas to one
        /// target over 0.5 seconds.
        /// </summary>
        protected IEnumerator FadeText(float endTransparency)
        {
            float startTransparency = bootText.color.a;
            float radialStartT = radial.color.a;
            float fadeTime = 0.5f;
            float missionStartT = missionText.color.a;
            for (float i = 0f; i < fadeTime; i += Time.deltaTime)
            {
                bootText.color = new Color(bootText.color.r, bootText.color.g, bootText.color.b, Mathf.Lerp(startTransparency, endTransparency, i / fadeTime));
                // The radial takes bootText's RGB each frame, so after a fade it carries the
                // text's color, not its own.
                radial.color = new Color(bootText.color.r, bootText.color.g, bootText.color.b, Mathf.Lerp(radialStartT, endTransparency, i / fadeTime));
                missionText.color = new Color(missionText.color.r, missionText.color.g, missionText.color.b, Mathf.Lerp(missionStartT, endTransparency, i / fadeTime));
                yield return new WaitForEndOfFrame();
            }
            bootText.color = new Color(bootText.color.r, bootText.color.g, bootText.color.b, endTransparency);
            radial.color = new Color(bootText.color.r, bootText.color.g, bootText.color.b, endTransparency);
            missionText.color = new Color(missionText.color.r, missionText.color.g, missionText.color.b, endTransparency);
        }
        #endregion
    }
}
