/*
 * A thrown grenade that, after a fuse, plays explosion sounds and brief visuals. On the client
 * whose local player owns it, it also applies an EMP to each bot inside a sphere. Start launches
 * the body and schedules Detonate with Invoke. SetOwnerID saves the thrower's PhotonView and turns
 * off collisions with that player; it needs to have found a view before the fuse ends, because
 * Detonate compares that view to the local player. Detonate destroys the grenade at its end.
 */
using Game.Audio;
using Game.BotFramework;
using Game.Effects;
using Game.Networking;
using Game.Player;

using Photon.Pun;

using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Serialization;

namespace Game.Combat
{
    public class EMPGrenadeProjectile : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField]
        protected float fuseTime = 3.5f;

        /// <summary>
        /// Radius of the OverlapSphere that Detonate uses to find bots; detectionMask limits which
        /// layers that query returns.
        /// </summary>
        [SerializeField]
        protected float rangeRadius = 6f;

        [SerializeField]
        protected LayerMask detectionMask;

        [SerializeField]
        protected float unscaledEMPTime = 5f;

        [Header("Audio")]
        [SerializeField]
        protected AudioClip explosion;
        [SerializeField]
        protected AudioClip electricity;
        [SerializeField]
        protected AudioClip robotShutdown;

        [Header("References")]
        [SerializeField]
        protected GameObject lightPrefab;

        [SerializeField]
        protected GameObject explosionParticles;

        [SerializeField]
        protected Rigidbody rb;

        [SerializeField]
        protected Collider col;

        /// <summary>
        /// Set only by SetOwnerID. Detonate applies the EMP only when this view's object is the
        /// local player's object.
        /// </summary>
        protected PhotonView ownerPlr;

        protected void Start()
        {
            // Set self to detonate after fuseTimer
            Invoke("Detonate", fuseTime);

            // Set velocity to match spawn outwards 
            rb.AddForce(-transform.forward * 13f, ForceMode.VelocityChange);
            // Both calls are velocity changes, so mass does not matter. With a level transform the
            // grenade gains 13 units per second opposite its forward axis and 3 upward, about 13.3
            // in total.
            rb.AddForce(Vector3.up * 3, ForceMode.VelocityChange);

            // Add some torque
            rb.AddRelativeTorque(-Vector3.right * 10, ForceMode.VelocityChange);
        }

        protected void Detonate()
        {
            // Play explosion sounds
            AudioManager.Instance.PlayEffectSound(transform.position, explosion.name, .4f, Random.Range(.9f, 1.1f), 1f, 120);
            AudioManager.Instance.PlayEffectSound(transform.position, electricity.name, .15f, Random.Range(.9f, 1.1f), 1f, 60);

            // Spawn glowy part
            Transform glow = Instantiate(lightPrefab).transform;
            glow.position = transform.position;
            // The flash lasts 0.12 seconds and the particles 0.25. They live on their own objects
            // because the grenade itself is destroyed at the end of this method.
            Destroy(glow.gameObject, .12f);

            // Spawn particles
            ParticleSystem p = Instantiate(explosionParticles).GetComponent<ParticleSystem>();
            p.transform.position = transform.position;
            p.Play();
            Destroy(p.gameObject, .25f);

            // If we're the owner, then apply EMP to stuff
            if (ownerPlr.gameObject == PlayerControl.Instance.gameObject)
            {
                // List of robots already hit
                List<BotFramework.BotEntity> hitBots = new List<BotFramework.BotEntity>();

                // Find nearby robots
                Collider[] hits = Physics.OverlapSphere(transform.position, rangeRadius, detectionMask);
                for (int i = 0; i < hits.Length; i++)
                {
                    // GetComponentInParent maps a collider on a bot or any of its children to the
                    // same BotEntity. A bot with three colliders in the sphere therefore gives
                    // three hits, and the hitBots check lets only the first of them apply the EMP,
                    // sound and aggression.
                    if (hits[i].gameObject.GetComponentInParent<BotEntity>() != null && !hitBots.Contains(hits[i].gameObject.GetComponentInParent<BotEntity>()))
                    {
                        // Register hit on network
                        hits[i].gameObject.GetComponentInParent<BotEntity>().AfflictEMP(unscaledEMPTime);

                        // Add bot to list
                        hitBots.Add(hits[i].gameObject.GetComponentInParent<BotEntity>());

                        // Play shutdown sound on bots
                        AudioManager.Instance.PlayEffectSound(hits[i].gameObject.GetComponentInParent<BotEntity>().transform.position, robotShutdown.name, .2f, Random.Range(.9f, 1.1f), 1f, 30);

                        // Set agression on bots
                        hits[i].gameObject.GetComponentInParent<BotEntity>().ChangeAggression(90f, true, .5f);
                    }
                }
            }

            // Destroy self
            Destroy(gameObject);
        }

        /// <summary>
        /// When no view has this ID, ownerPlr stays unchanged. Otherwise each active collider under
        /// the owner stops colliding with the grenade's collider.
        /// </summary>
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
                    // Ignore grenade collision
                    Physics.IgnoreCollision(c, col);
                }
            }
        }

        public void SetVelocity(Vector3 velocity)
        {
            // Replaces the current velocity outright, unlike the added impulses in Start.
            rb.velocity = velocity;
        }
    }
}
