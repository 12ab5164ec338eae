using System.Collections.Generic;
using UnityEngine;
using Game.BotFramework;
using Game.Networking;
using Game.Player;
using Game.Utilities;
using Photon.Pun;

namespace Game.ObjectScripts
{
    /// <summary>
    /// Trigger on the rake's head. While impactsEnabled (during a swing) it damages the local player
    /// and each robot at most once; the trap clears hitLocalPlayer and hitRobots before each swing.
    /// </summary>
    public class RakeTrapImpactDetection : MonoBehaviour
    {
        public bool impactsEnabled;
        public bool hitLocalPlayer;
        public List<BotEntity> hitRobots = new List<BotEntity>();

        protected virtual void OnTriggerEnter(Collider other)
        {
            Impact(other);
        }

        protected virtual void OnTriggerStay(Collider other)
        {
            Impact(other);
        }

        protected void Impact(Collider other)
        {
            if (!impactsEnabled)
                return;

            BotEntity bot = other.GetComponentInParent<BotEntity>();
            if (bot != null)
            {
                //Robots are damaged by the master only
                if (PhotonNetwork.IsMasterClient && !hitRobots.Contains(bot))
                {
                    hitRobots.Add(bot);
                    bot.Damage(GetDamage() * Singleton<GameManager>.Instance.defenseDamageAgainstRobots_Multiplier);
                }
                return;
            }

            //Only the local player carries PlayerHealth, so each client damages its own player
            PlayerHealth player = other.GetComponentInParent<PlayerHealth>();
            if (player != null && !hitLocalPlayer)
            {
                hitLocalPlayer = true;
                player.ChangeHealth(-GetDamage() * Singleton<GameManager>.Instance.defenseDamageAgainstPlayer_Multiplier);

                NetworkedPlayer netPlayer = other.GetComponentInParent<NetworkedPlayer>();
                if (netPlayer != null)
                {
                    netPlayer.FlashDamageOverlay();
                    netPlayer.FlinchCamera();
                }
            }
        }

        protected float GetDamage()
        {
            RakeTrap rakeTrap = GetComponentInParent<RakeTrap>();
            if (rakeTrap != null)
                return rakeTrap.pDamage;

            PrimitiveRakeTrap primitiveRakeTrap = GetComponentInParent<PrimitiveRakeTrap>();
            return primitiveRakeTrap != null ? primitiveRakeTrap.pDamage : 0f;
        }
    }
}
