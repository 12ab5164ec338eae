/*
 * Shows the TimeManager's in-game time on a text display and publishes it as two program
 * variables: a number for the time and a conditional for night. SetupFunctionality creates both
 * variables. Start draws the display once and subscribes PassMin to the manager's per-minute
 * event, and DestroyObject removes that subscription again. Each minute, PassMin copies the time
 * into the number variable, redraws the text and recomputes the night flag. Time is handled as an
 * integer in hhmm form, such as 1330 for 1:30PM.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Xml.Schema;
using System.Xml.Serialization;
using Photon.Pun;
using Game.EntityFramework;
using Game.Programming;
using Game.Interaction;
using Game.TimeManagement;
using Game.Saving;
using Game.Utilities;

namespace Game.ObjectScripts
{
    public class DigitalClock : PlaceableObject
    {
        // Objects and components
        [Header("Digital clock references")]
        [SerializeField] protected Text timeText;

        /// <summary>
        /// Holds the last time copied in by PassMin. It stays at its initial 0 until the first
        /// minute event fires, even though Start has already drawn the display.
        /// </summary>
        private MVariable_Number currentTime;
        /// <summary>
        /// True outside the 600–1800 window, as computed in PassMin.
        /// </summary>
        private MVariable_Conditional isNight;

        //--- Setup Functions Start ---
        protected override void Start ()
        {
            base.Start();
            // Draws the clock straight away from the manager's time, so the text is correct before
            // the first minute event arrives.
            UpdateDisplay();
            // This handler is removed in DestroyObject; without that, the manager's event would
            // keep invoking PassMin on a destroyed clock.
            Singleton<TimeManager>.Instance.onNewMin += PassMin;
        }
        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            currentTime = new MVariable_Number();
            currentTime.SetupVariable("Current time", "The current in-game time expressed in 24-hour format (i.e. 1:30PM = 1330).", this, 0, false, true);

            isNight = new MVariable_Conditional();
            isNight.SetupVariable("Is night?", "Is it currently night? Night is defined as the time between 6PM and 6AM.", this, false, false, true);
        }
        //--- Setup Functions End ---

        // Called when the object is destroyed. Cancels all listeners
        [PunRPC]
        public override void DestroyObject(bool replicate = true)
        {
            // Unsubscribes before base destruction, matching the subscription made in Start.
            Singleton<TimeManager>.Instance.onNewMin -= PassMin;
            base.DestroyObject(replicate);
        }

        // Updates the time and display every minute
        protected void PassMin()
        {
            currentTime.SetValue(Singleton<TimeManager>.Instance.time);
            UpdateDisplay();
            // The comparisons are strict, so exactly 600 and exactly 1800 count as day. For
            // example, 559 and 1801 are night, while 600 and 1800 are not.
            if (Singleton<TimeManager>.Instance.time < 600 || Singleton<TimeManager>.Instance.time > 1800)
            {
                isNight.SetValue(true);
            }
            else
            {
                isNight.SetValue(false);
            }
        }

        // Updates the clock display
        protected void UpdateDisplay()
        {
            string time = Singleton<TimeManager>.Instance.time.ToString();
            // These three checks run in sequence and left-pad the value to four digits. For
            // example, 5 becomes "05", then "005", then "0005", and 930 becomes "0930".
            if (time.Length == 1)
            {
                time = "0" + time;
            }
            if (time.Length == 2)
            {
                time = "0" + time;
            }
            if (time.Length == 3)
            {
                time = "0" + time;
            }
            // Splits the padded string into two halves, so "0930" becomes "09" and "30" and is
            // displayed as "09-30".
            string text1 = time.Substring(0, time.Length / 2);
            string text2 = time.Substring(time.Length / 2, time.Length / 2);

            timeText.text = text1 + "-" + text2;
        }
    }
}
