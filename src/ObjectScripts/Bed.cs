/*
 * Lets a player hold the interaction on a bed at night to toggle their ready-to-sleep state and
 * make this bed their respawn bed, and picks a free spot to respawn beside it. Hovered chooses the
 * prompt, and HoldStart and HoldEnd open and close a hold that Update times. The hold is dropped
 * if the clock reaches daytime or a robot comes within 25 units. Daytime is a TimeManager time
 * from 600 up to, but not including, 1800.
 */
using Game.EntityFramework;
using Game.Interaction;
using Game.TimeManagement;
using Game.UI;
using Game.Utilities;
using UnityEngine;
using System.Collections.Generic;
using Game.Player;
using Game.BotFramework;

namespace Game.ObjectScripts
{
    public class Bed : PlaceableObject
    {
        [Header("References")]
        [SerializeField] protected List<Transform> respawnPoints = new List<Transform>();
        [SerializeField] protected InteractableObject intObj;
        [SerializeField] protected LayerMask respawnCheckMask;

        protected float holdTime;
        /// <summary>
        /// Seconds of holding needed; the hold completes only once holdTime is strictly greater
        /// than this value.
        /// </summary>
        protected float reqHoldTime = 1f;

        /// <summary>
        /// Set by HoldStart and cleared by HoldEnd, by completion or by interruption; Update times
        /// the hold only while it is true.
        /// </summary>
        protected bool hovered;

        protected override void Update()
        {
            base.Update();

            if(hovered)
            {
                if((Singleton<TimeManager>.Instance.time < 1800 && Singleton<TimeManager>.Instance.time >= 600) || AnyNearbyRobots())
                {
                    hovered = false;
                    holdTime = 0;
                    return;
                }

                holdTime += Time.deltaTime;
                // The ring fills with progress, for example 0.5 after half a second of the 1 s
                // hold.
                Singleton<HUDSystem>.Instance.pRadialIndicator.fillAmount = holdTime / reqHoldTime;

                if(holdTime > reqHoldTime)
                {
                    hovered = false;
                    // Completing a hold toggles the state: a player who is already ready cancels,
                    // otherwise this bed becomes their respawn bed and they are marked ready.
                    if(Singleton<PlayerControl>.Instance.pNetworkedPlayer.pReadyToSleep)
                    {
                        Singleton<PlayerControl>.Instance.pNetworkedPlayer.SetReadyToSleep(false);
                    }
                    else
                    {
                        Singleton<PlayerHealth>.Instance.respawnBed = this;
                        Singleton<PlayerControl>.Instance.pNetworkedPlayer.SetReadyToSleep(true);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the prompt in priority order: daytime, then a player who is already ready, then
        /// nearby robots. The daytime and enemy messages replace the full text; the other two do
        /// not.
        /// </summary>
        public void Hovered()
        {
            if (Singleton<TimeManager>.Instance.time < 1800 && Singleton<TimeManager>.Instance.time >= 600)
            {
                intObj.SetActionTitle("You can only use this at night");
                intObj.overrideFullText = true;
                return;
            }
            if (Singleton<PlayerControl>.Instance.pNetworkedPlayer.pReadyToSleep)
            {
                intObj.SetActionTitle("cancel hibernation");
                intObj.overrideFullText = false;
                return;
            }
            if (AnyNearbyRobots())
            {
                intObj.SetActionTitle("There are enemies nearby");
                intObj.overrideFullText = true;
                return;
            }
            intObj.SetActionTitle("use hibernation pod");
            intObj.overrideFullText = false;
        }

        /// <summary>
        /// Returns true as soon as any non-null bot in RobotsManager is within 25 units, and
        /// reports none when no RobotsManager exists.
        /// </summary>
        public bool AnyNearbyRobots()
        {
            if(!Singleton<RobotsManager>.InstanceExists)
            {
                return false;
            }

            for(int i = 0; i < Singleton<RobotsManager>.Instance.pBots.Count; i++)
            {
                if(Singleton<RobotsManager>.Instance.pBots[i] != null && Vector3.Distance(Singleton<RobotsManager>.Instance.pBots[i].transform.position, transform.position) < 25)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Starts a hold only at night with no robots nearby; otherwise the HUD ring stays hidden
        /// and nothing is timed.
        /// </summary>
        public void HoldStart()
        {
            if (Singleton<TimeManager>.Instance.time >= 1800 || Singleton<TimeManager>.Instance.time < 600)
            {
                if(!AnyNearbyRobots())
                {
                    holdTime = 0;

                    hovered = true;
                    Singleton<HUDSystem>.Instance.pRadialIndicator.enabled = true;
                }
            }
        }
        public void HoldEnd()
        {
            holdTime = 0;

            hovered = false;
            Singleton<HUDSystem>.Instance.pRadialIndicator.enabled = false;
        }

        /// <summary>
        /// Returns the first respawn point, in list order, with no respawnCheckMask collider within
        /// 0.4 units. If all are blocked it falls back to the last point, so the list needs at
        /// least one entry.
        /// </summary>
        public Vector3 GetRespawnLocation()
        {
            Vector3 respawnLocation = Vector3.zero;

            for(int i = 0; i < respawnPoints.Count; i++)
            {
                if(!Physics.CheckSphere(respawnPoints[i].position, 0.4f, respawnCheckMask))
                {
                    respawnLocation = respawnPoints[i].position;
                    break;
                }
            }
            if(respawnLocation == Vector3.zero)
            {
                respawnLocation = respawnPoints[respawnPoints.Count - 1].position;
            }

            return respawnLocation;
        }
    }
}
