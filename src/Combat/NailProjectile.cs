using Game.Audio;
using Game.BotFramework;
using Game.Effects;
using Game.EntityFramework;
using Game.Networking;
using Game.ObjectScripts;
using Game.Player;
using Game.Settings;
using Game.StorageUnitFramework;
using Game.Utilities;

using Photon.Pun;


using UnityEngine;
using UnityEngine.Serialization;

namespace Game.Combat
{
    /// <summary>
    /// Nail projectile that sticks into the first thing it hits. Unlike the knife, it has no
    /// master-client branch, so every hit goes through the owner checks.
    /// </summary>
    public class NailProjectile : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField]
        protected float speedMultiplier = 1f;

        [SerializeField]
        protected float damage = .25f;

        /// <summary>
        /// lifeTime is not read anywhere in this class.
        /// </summary>
        [SerializeField]
        protected float lifeTime = 1.5f;

        [Header("References")]
        [SerializeField]
        protected Rigidbody rb;

        [SerializeField]
        protected Collider col;

        [SerializeField]
        protected TrailRenderer trails;

        protected PhotonView ownerPlr;

        /// <summary>
        /// Setting the velocity every frame keeps the nail flying straight at a constant speed,
        /// overriding gravity and drag. speedMultiplier is therefore the speed itself, in units per
        /// second.
        /// </summary>
        protected void Update()
        {
            // Move projectile forward
            rb.velocity = transform.forward * speedMultiplier;
        }

        public void SetOwnerID(int id)
        {
            // Check for view
            PhotonView view = PhotonView.Find(id);

            // Find owner and ignore collisions
            if (view != null)
            {
                // Save owner view
                ownerPlr = view;

                // Loop through plr colliders
                foreach (Collider c in view.GetComponentsInChildren<Collider>())
                {
                    // Ignore nail collision
                    Physics.IgnoreCollision(c, col);
                }
            }
        }

        /// <summary>
        /// Runs once, because the rigidbody, the collider and this script are destroyed at the end.
        /// ownerPlr has to be set before a player or bot hit, or the owner check throws.
        /// </summary>
        protected virtual void OnCollisionEnter(Collision col)
        { 
            // If we hit a networked player
            if (col.transform.GetComponentInParent<NetworkedPlayer>() != null)
            {
                if (GameManager.Instance.pvp)
                {
                    // Set as child of hit object
                    transform.SetParent(col.transform);

                    // If we're the owner of this, damage the player
                    if (ownerPlr.gameObject == PlayerControl.Instance.gameObject)
                    {
                        // Hurt player
                        col.transform.GetComponentInParent<NetworkedPlayer>().ChangeHealth(-damage * GameManager.Instance.pvpDamageMultiplier);
                        col.transform.GetComponentInParent<NetworkedPlayer>().FlashDamageOverlay();
                        col.transform.GetComponentInParent<NetworkedPlayer>().FlinchCamera();

                        // Spawn sparks
                        EffectsManager.Instance.CreateSparks(transform.position, -transform.forward);

                        // Play hit effect audio
                        AudioManager.Instance.PlayEffectSound(col.contacts[0].point, "Metal_Pipe_05", .02f, Random.Range(.8f, 1.2f), 3f);
                    }
                }
            }

            // If we hit a bot
            else if (col.transform.GetComponentInParent<BotEntity>() != null)
            {
                // Set as child of hit object
                transform.SetParent(col.transform);

                // If we're the owner
                if (ownerPlr.gameObject == PlayerControl.Instance.gameObject)
                {
                    // Hurt bot
                    BotEntity b = col.transform.GetComponentInParent<BotEntity>();
                    // Damage scales by the defense multiplier, but the knockback below scales by
                    // playerDamage_Multiplier.
                    b.Damage(damage * GameManager.Instance.defenseDamageAgainstRobots_Multiplier, ownerPlr.GetComponent<NetworkedPlayer>());

                    // Set robot to have high aggression
                    b.ChangeAggression(85f, true);

                    // Knockback robot
                    b.botRB.AddForce(transform.forward * 20f * GameManager.Instance.playerDamage_Multiplier, ForceMode.Impulse);

                    // Spawn sparks
                    EffectsManager.Instance.CreateSparks(transform.position, -transform.forward);

                    // Play hit effect audio
                    AudioManager.Instance.PlayEffectSound(col.contacts[0].point, "Metal_Pipe_05", .03f, Random.Range(.8f, 1.2f), 3f);
                }
            }

            // If we hit a placed object with an EMP receiver script, trigger the EMP
            else if (col.collider.GetComponentInParent<PlaceableObject>())
            {
                // Set as child of hit object
                transform.SetParent(col.collider.gameObject.GetComponentInParent<PlaceableObject>().transform);

                // Check if bomb
                if (col.collider.gameObject.GetComponentInParent<EMPBomb>() != null)
                    col.collider.gameObject.GetComponentInParent<EMPBomb>().Detonate(true);
            }

            // Remove physics
            Destroy(rb);

            // Remove collider
            Destroy(GetComponent<Collider>());

            // Disable trails
            trails.emitting = false;

            // Remove self from control
            Destroy(this);
        }
    }
}
