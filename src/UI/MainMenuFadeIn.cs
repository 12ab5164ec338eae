/*
 * After a two-second wait, starts the menu music unless a save is being loaded, then fades the
 * overlay image from opaque to transparent over a quarter second and disables it. Start launches
 * the single coroutine that does all of this.
 */
using Game.Audio;
using Game.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI
{
    /// <summary>
    /// Currently, this script also initially plays the menu music.
    /// </summary>
    public class MainMenuFadeIn : Utilities.Singleton<MainMenuFadeIn>
    {
        [SerializeField] protected Image img;

        [SerializeField] protected AudioSource menuMusic;

        protected virtual void Start()
        {
            StartCoroutine(FadeIn());
        }

        protected System.Collections.IEnumerator FadeIn()
        {
            yield return new WaitForSeconds(2);
            if (!Saving.SaveManager.Instance.isLoading)
            {
                menuMusic.Play();
            }
            for (float i = 0; i < 0.25f; i += Time.deltaTime)
            {
                // i is the elapsed fade time, so at 0.125 s the alpha is Lerp(1, 0, 0.5) = 0.5.
                img.color = new Color(img.color.r, img.color.g, img.color.b, Mathf.Lerp(1, 0, i / 0.25f));
                yield return new WaitForEndOfFrame();
            }
            img.enabled = false;
        }
    }
}
