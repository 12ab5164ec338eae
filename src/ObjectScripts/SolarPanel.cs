using Game.EntityFramework;
using Game.Power;
using Game.Programming;
using Game.TimeManagement;
using Game.Utilities;
using UnityEngine;
using Photon.Pun;

namespace Game.ObjectScripts
{
    /// <summary>
    /// Produces power while the game time is between 600 and 1800 and at least one sky-check point
    /// has a clear view upward.
    /// </summary>
    public class SolarPanel : PlaceableObject
    {
        //External references
        [Header("Generator References")]
        [SerializeField] protected PowerObject powerObj = null;
        /// <summary>
        /// If this array is empty, obstructed equals the length (0), so the panel never gets sun.
        /// </summary>
        [SerializeField] protected Transform[] sunCheckStartPoints = new Transform[0];
        [SerializeField] protected LayerMask sunExposureMask = new LayerMask();

        //Variables
        private MVariable_Conditional hasSun = null;

        //Functions

        /// <summary>
        /// Called to initialise the functionality of this object
        /// </summary>
        protected override void SetupFunctionality() 
        {
            //Base func
            base.SetupFunctionality();

            //Add data
            hasSun = new MVariable_Conditional();
            // Read-only status. It is set locally on each client and never replicated.
            hasSun.SetupVariable("Exposed to sun?", "Is the solar panel exposed to sun and currently generating power?", this, false, false, true);
        }

        /// <summary>
        /// Called on start of object creation
        /// </summary>
        protected override void Start()
        {
            //Base func
            base.Start();

            //Start producing
            powerObj.SetIsActive(true, false);

            //Start exposure update
            InvokeRepeating("UpdateExposure", 0f, 0.5f);
            // InvokeRepeating with 0 delay already runs on the next frame; this call applies the
            // state at once.
            UpdateExposure();
        }

        /// <summary>
        /// Checks if the sun is visible and updates active production
        /// </summary>
        protected void UpdateExposure()
        {
            //Failsafe
            if (this == null) { return; }

            //Check if time is between 6am and 6pm and object can see sun
            bool hasSun = false;
            // Both bounds are inclusive, and time is compared as values like 600 and 1800.
            if (TimeManager.Instance.time >= 600 && TimeManager.Instance.time <= 1800)
            {
                //Check if can see sun
                int obstructed = 0;
                for (int i = 0; i < sunCheckStartPoints.Length; i++)
                {
                    // Any collider in the mask within 8 units straight up counts as shade, and
                    // triggers are ignored.
                    if (Physics.Raycast(sunCheckStartPoints[i].position, Vector3.up, 8f, sunExposureMask, QueryTriggerInteraction.Ignore))
                    {
                        //Can't see, add one
                        obstructed++;
                    }
                }
                //If at least one is not obscured, give sun
                if (obstructed < sunCheckStartPoints.Length)
                {
                    // Just one clear point is enough for full production.
                    hasSun = true;
                }
            }

            //Update power object
            if (PhotonNetwork.IsMasterClient)
            {
                if (hasSun)
                {
                    // Only the master client sets production and replicates it. Every client still
                    // computes hasSun for display.
                    powerObj.SetIsProducing(true, true);
                }
                else
                {
                    powerObj.SetIsProducing(false, true);
                }
            }

            //Update local result
            this.hasSun.SetValue(hasSun, false);
        }
    }
}
