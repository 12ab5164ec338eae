/*
 * Measures the distance straight ahead of raycastStart and publishes it as a number variable. It
 * takes one reading in Start and then one every 0.1 seconds from a coroutine. Each reading casts a
 * ray up to 500 units against the mask layers and stores the hit distance rounded to three
 * decimals. On a miss it raises an error message on the variable and reports 500.
 */
using UnityEngine;
using System.Collections;
using System.Xml.Schema;
using System.Xml.Serialization;
using Photon.Pun;
using Game.EntityFramework;
using Game.Programming;

namespace Game.ObjectScripts
{
    public class DistanceSensor : PlaceableObject
    {
        // Objects and components

        [Header("Distance Sensor")]
        [SerializeField] protected Transform raycastStart;
        /// <summary>
        /// Only colliders on these layers can end the ray; anything else is passed through.
        /// </summary>
        [SerializeField] protected LayerMask mask;

        private MVariable_Number dist;

        //--- Setup Functions Start ---
        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            dist = new MVariable_Number();
            dist.SetupVariable("Distance", "The measured distance. Maximum 500m.", this, 0, false, true);
        }
        protected override void Start ()
        {
            base.Start();
            // Takes an immediate reading so the variable is valid before the first loop tick.
            GetDist();
            StartCoroutine(GetDistLoop());
        }
        //--- Setup Functions End ---

        // Called when the object is destroyed. Cancels all coroutines
        [PunRPC]
        public override void DestroyObject(bool replicate = true)
        {
            StopCoroutine(GetDistLoop());
            base.DestroyObject(replicate);
        }

        // Gets distance at a rate of 10hz
        protected IEnumerator GetDistLoop()
        {
            while (gameObject != null)
            {
                // The wait comes before the reading, so the first loop reading lands 0.1 seconds
                // after the one taken directly in Start.
                yield return new WaitForSeconds(0.1f);
                GetDist();
            }
        }

        // Gets distance to the nearest object
        protected void GetDist()
        {
            RaycastHit hit;
            // 500 is both the ray length and the value reported on a miss, so a reading of 500
            // means nothing was found in range.
            if (Physics.Raycast(raycastStart.position, raycastStart.forward, out hit, 500, mask))
            {
                // Measures from the ray origin to the hit point and rounds it, so 12.34567 is
                // stored as 12.346.
                dist.SetValue(System.Math.Round(Vector3.Distance(raycastStart.position, hit.point), 3));
            }
            else
            {
                dist.CreateErrorMessage("Maximum range exceeded");
                dist.SetValue(500);
            }
        }
    }
}
