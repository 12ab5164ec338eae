/*
 * Drives a machine control panel's screen: switching it on or off, a no-power message matched to
 * the machine's power source, a progress bar with a subtitle, and an error line. It reads the
 * inherited objInv inventory to choose the message.
 */
using UnityEngine;
using UnityEngine.UI;

using Game.InventoryFramework;
using Game.Manufacturing;
using Game.Power;
using Game.EntityFramework;
using Photon.Pun;
using Photon.Realtime;
using Game.Networking;
using Game.Saving;

namespace Game.Manufacturing
{
    public class UniversalControlPanel : BasicUniversalControlPanel
    {
        [Header("Screen")]
        [SerializeField] protected Text noPowerText;
        [SerializeField] protected Transform screenContainer;
        [SerializeField] protected Transform progressContainer;
        [SerializeField] protected Slider progressBar;
        [SerializeField] protected Text progressSubtitle;
        [SerializeField] protected Text errorText;

        public void SetScreenOn(bool isOn)
        {
            screenContainer.gameObject.SetActive(isOn);
        }
        public void SetPowerTextActive(bool active)
        {
            // The message depends on the power source, checked tank first, then battery, and
            // otherwise coal, the same order DrainFuel uses. The text is updated even when hiding,
            // so the next show is already correct.
            if (objInv.pFuelTank != null)
            {
                noPowerText.text = "NO PETROL";
            }
            else if (objInv.pBatteryPort != null)
            {
                noPowerText.text = "NO POWER";
            }
            else
            {
                noPowerText.text = "NO COAL";
            }

            noPowerText.enabled = active;
        }
        /// <summary>
        /// Shows the bar with its subtitle; the value comes separately through SetProgressBarValue.
        /// </summary>
        public void SetProgressBarOn(string subtitle)
        {
            progressSubtitle.text = subtitle;
            progressContainer.gameObject.SetActive(true);
        }
        public void SetProgressBarOff()
        {
            progressContainer.gameObject.SetActive(false);
        }
        public void SetProgressBarValue(float val)
        {
            // Written to the slider unchanged, so the caller must use the slider's own range.
            progressBar.value = val;
        }
        public void ShowScreenError(string message)
        {
            errorText.text = message;
            errorText.enabled = true;
        }
        public void HideScreenError()
        {
            // Only hides the text; the last message stays set until ShowScreenError replaces it.
            errorText.enabled = false;
        }
    }
}
