/*
 * Single-use EMP bomb that a program triggers through its "Detonate" function. Detonate plays the
 * explosion and electricity sounds and spawns a short-lived light and particle effect on each
 * client that runs it. On the master client only, it finds bots within 12 units on the
 * robotDetection layers, applies the EMP for duration seconds to each bot once, plays a shutdown
 * sound at each and changes its aggression. It can then forward the call to other clients and
 * destroys the bomb at the end of the frame.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Game.EntityFramework;
using Game.Programming;
using Game.Utilities;
using Game.Player;
using Game.BotFramework;
using Game.UI;
using Game.Saving;
using Game.Audio;
using UnityEngine;

namespace Game.ObjectScripts
{
    public class EMPBomb : PlaceableObject
    {
        // Objects and components
        [Header("EMP bomb")]
        [SerializeField] protected float duration = 5;
        [SerializeField] protected LayerMask robotDetection;
        [SerializeField] protected AudioClip robotShutdown;
        [SerializeField] protected AudioClip electricity;
        [SerializeField] protected AudioClip explosion;
        [SerializeField] protected GameObject lightPrefab;
        [SerializeField] protected GameObject explosionParticles;

        /// <summary>
        /// Set on the first Detonate so that any later call, including a networked one, returns
        /// immediately.
        /// </summary>
        protected bool detonated;

        private DetonateFunction detonate;

        //--- Setup Functions Start ---
        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            detonate = new DetonateFunction();
            detonate.SetupFunction("Detonate", "Detonates the EMP bomb, disabling all nearby enemies. Single-use.", this);
        }
        //--- Setup Functions End ---

        // Detonates the EMP, disabling all nearby robots
        [PunRPC]
        public void Detonate(bool replicate)
        {
            if(detonated) { return; }
            detonated = true;
            
            // The final argument is passed as 120 here, 60 for the electricity sound and 30 for
            // each bot's shutdown sound.
            Singleton<AudioManager>.Instance.PlayEffectSound(transform.position, explosion.name, 0.4f, Random.Range(0.9f, 1.1f), 1, 120);
            Singleton<AudioManager>.Instance.PlayEffectSound(transform.position, electricity.name, 0.15f, Random.Range(0.9f, 1.1f), 1, 60);
            
            Transform t = Instantiate(lightPrefab).transform;
            t.position = transform.position;
            // The flash light lasts 0.12 seconds and the particles 0.25 seconds.
            Destroy(t.gameObject, 0.12f);
            
            ParticleSystem ps = Instantiate(explosionParticles).GetComponent<ParticleSystem>();
            ps.transform.position = transform.position;
            ps.transform.localScale = new Vector3(2, 2, 2);
            ps.Play();
            Destroy(ps.gameObject, 0.25f);

            // Bot effects are applied by the master client alone, so each bot is affected once
            // across the network rather than once per client.
            if (PhotonNetwork.IsMasterClient)
            {
                // Tracks bots already hit. A bot with several colliders inside the sphere is found
                // several times but is afflicted only once; for example, three colliders produce
                // one AfflictEMP call.
                List<BotEntity> robotEntities = new List<BotEntity>();
                // Radius 12 around the bomb, restricted to the robotDetection layers.
                Collider[] detectedBotEntities = Physics.OverlapSphere(transform.position, 12, robotDetection);
                for (int i = 0; i < detectedBotEntities.Length; i++)
                {
                    if (detectedBotEntities[i].gameObject.GetComponentInParent<BotEntity>() != null
                        && !robotEntities.Contains(detectedBotEntities[i].gameObject.GetComponentInParent<BotEntity>()))
                    {
                        detectedBotEntities[i].gameObject.GetComponentInParent<BotEntity>().AfflictEMP(duration);
                        robotEntities.Add(detectedBotEntities[i].gameObject.GetComponentInParent<BotEntity>());
                        Singleton<AudioManager>.Instance.PlayEffectSound(detectedBotEntities[i].gameObject.GetComponentInParent<BotEntity>().transform.position, robotShutdown.name, 
                            0.2f, Random.Range(0.9f, 1.1f), 1, 30);
                        detectedBotEntities[i].gameObject.GetComponentInParent<BotEntity>().ChangeAggression(90, true, 0.5f);
                    }
                }
            }

            if (replicate)
            {
                // Others receive replicate false, so they do not send the call on again.
                pView.RPC("Detonate", RpcTarget.Others, false);
            }
            // Destruction waits until the end of the current frame through the coroutine below.
            StartCoroutine(DelayedDestroy());
        }

        // End of frame destroy
        protected IEnumerator DelayedDestroy()
        {
            yield return new WaitForEndOfFrame();
            DestroyObject();
        }

        /// <summary>
        /// Program-callable function that detonates its owning bomb without replicating. It calls
        /// FunctionDone whether or not an owner is set, so the program continues in both cases.
        /// </summary>
        protected class DetonateFunction : MFunction
        {
            public override void Execute_Internal()
            {
                base.Execute_Internal();
                if (ownerObject != null)
                {
                    ((EMPBomb)ownerObject).Detonate(false);
                }
                FunctionDone();
            }
        }
    }
}
