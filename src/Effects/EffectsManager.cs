/*
 * Plays one-shot visual effects on every client in a Photon room. Each public method sends an RPC
 * to RpcTarget.All, so the caller receives it too, and the matching protected [PunRPC] method
 * instantiates the prefab locally. That method then sets the prefab's position, orientation and
 * uniform scale. RPCs are matched by their method name strings, so renaming a receiver without
 * changing its string breaks the call. None of the spawned objects is tracked or destroyed here,
 * and only the zap is parented.
 */
using UnityEngine;
using Game.BotFramework;
using Photon.Pun;

namespace Game.Effects
{
    public class EffectsManager : Utilities.Singleton<EffectsManager>
    {
        /// <summary>
        /// The view that sends every RPC of this manager; it must be assigned in the Inspector.
        /// </summary>
        [SerializeField]
        protected PhotonView photonView;
        [SerializeField][Header("Effect references")]
        protected GameObject sparksPrefab;
        [SerializeField]
        protected GameObject ironImpactEffects;
        [SerializeField]
        protected GameObject copperImpactEffects;
        [SerializeField]
        protected GameObject lithiumImpactEffects;
        [SerializeField]
        protected GameObject woodImpactEffects;
        [SerializeField]
        protected GameObject sandImpactEffects;
        [SerializeField]
        protected GameObject coalImpactEffects;
        [SerializeField]
        protected GameObject robotZapEffect;
        [SerializeField]
        protected GameObject fireTrailEffect;
        /// <summary>
        /// Read-only access to the fire trail prefab for other code; no method here spawns it.
        /// </summary>
        public GameObject pFireTrailEffect { get { return fireTrailEffect; } }
        [SerializeField]
        protected GameObject largeImpactEffect;
        [SerializeField]
        protected GameObject levelUpEffect;


        protected override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// Sparks point their forward axis along direction, while the impact and level-up effects
        /// align their up axis.
        /// </summary>
        public void CreateSparks(Vector3 position, Vector3 direction, float scale = 1)
        {
            photonView.RPC("CreateSparks_Networked", RpcTarget.All, position, direction, scale);
        }
        [PunRPC]
        protected void CreateSparks_Networked(Vector3 position, Vector3 direction, float scale)
        {
            Transform newObj = Instantiate(sparksPrefab).transform;
            newObj.position = position;
            newObj.forward = direction;
            newObj.localScale = new Vector3(scale, scale, scale);
        }

        /// <summary>
        /// All six resource helpers share one RPC and differ only in the ResourceTypes value, which
        /// is cast to int for the call.
        /// </summary>
        public void CreateIronImpactEffects(Vector3 position, Vector3 direction, float scale = 1)
        {
            photonView.RPC("CreateResourceImpacts_Networked", RpcTarget.All, position, direction, scale, (int)ResourceTypes.Iron);
        }
        public void CreateCopperImpactEffects(Vector3 position, Vector3 direction, float scale = 1)
        {
            photonView.RPC("CreateResourceImpacts_Networked", RpcTarget.All, position, direction, scale, (int)ResourceTypes.Copper);
        }
        public void CreateLithiumImpactEffects(Vector3 position, Vector3 direction, float scale = 1)
        {
            photonView.RPC("CreateResourceImpacts_Networked", RpcTarget.All, position, direction, scale, (int)ResourceTypes.Lithium);
        }
        public void CreateWoodImpactEffects(Vector3 position, Vector3 direction, float scale = 1)
        {
            photonView.RPC("CreateResourceImpacts_Networked", RpcTarget.All, position, direction, scale, (int)ResourceTypes.Wood);
        }
        public void CreateSandImpactEffects(Vector3 position, Vector3 direction, float scale = 1)
        {
            photonView.RPC("CreateResourceImpacts_Networked", RpcTarget.All, position, direction, scale, (int)ResourceTypes.Sand);
        }
        public void CreateCoalImpactEffects(Vector3 position, Vector3 direction, float scale = 1)
        {
            photonView.RPC("CreateResourceImpacts_Networked", RpcTarget.All, position, direction, scale, (int)ResourceTypes.Coal);
        }
        /// <summary>
        /// Maps the int back to a prefab. A value matching none of the six types spawns nothing,
        /// since newObj stays null and the setup below is skipped.
        /// </summary>
        [PunRPC]
        protected void CreateResourceImpacts_Networked(Vector3 position, Vector3 direction, float scale, int type)
        {
            Transform newObj = null;
            if (type == (int)ResourceTypes.Iron)
                newObj = Instantiate(ironImpactEffects).transform;
            else if (type == (int)ResourceTypes.Copper)
                newObj = Instantiate(copperImpactEffects).transform;
            else if (type == (int)ResourceTypes.Lithium)
                newObj = Instantiate(lithiumImpactEffects).transform;
            else if (type == (int)ResourceTypes.Wood)
                newObj = Instantiate(woodImpactEffects).transform;
            else if (type == (int)ResourceTypes.Sand)
                newObj = Instantiate(sandImpactEffects).transform;
            else if (type == (int)ResourceTypes.Coal)
                newObj = Instantiate(coalImpactEffects).transform;

            if(newObj != null)
            {
                newObj.position = position;
                newObj.up = direction;
                newObj.localScale = new Vector3(scale, scale, scale);
            }
        }

        /// <summary>
        /// A null view is ignored. Otherwise only its ViewID is sent, and each client resolves it
        /// to its own copy of the object.
        /// </summary>
        public void CreateZapEffect(PhotonView photonObject)
        {
            if (photonObject != null)
                photonView.RPC("CreateRobotZapEffect_Networked", RpcTarget.All, photonObject.ViewID);
        }
        [PunRPC]
        protected void CreateRobotZapEffect_Networked(int photonID)
        {
            // A client that cannot find the view skips the effect. The zap is parented to the
            // view's transform, so it follows the object. Targets with a Frank_Behaviour component
            // get a particle shape radius of 1, and writing through the ShapeModule value changes
            // the particle system itself.
            if (PhotonView.Find(photonID) != null)
            {
                GameObject newObj = Instantiate(robotZapEffect, PhotonView.Find(photonID).transform);
                if (PhotonView.Find(photonID).GetComponent<Frank_Behaviour>())
                {
                    ParticleSystem.ShapeModule ring = newObj.GetComponent<ParticleSystem>().shape;
                    ring.radius = 1f;
                }
            }
        }

        /// <summary>
        /// Only a position is sent, so the effect keeps the prefab's own rotation and scale.
        /// </summary>
        public void CreateLargeImpactEffect(Vector3 position)
        {
            photonView.RPC("CreateLargeImpactEffect_Networked", RpcTarget.All, position);
        }
        [PunRPC]
        protected void CreateLargeImpactEffect_Networked(Vector3 position)
        {
            GameObject newObj = Instantiate(largeImpactEffect);
            newObj.transform.position = position;
        }

        /// <summary>
        /// Aligns the effect's up axis with direction and scales it uniformly by scale.
        /// </summary>
        public void CreateLevelUp(Vector3 position, Vector3 direction, float scale = 1)
        {
            photonView.RPC("CreateLevelUp_Networked", RpcTarget.All, position, direction, scale);
        }
        [PunRPC]
        protected void CreateLevelUp_Networked(Vector3 position, Vector3 direction, float scale)
        {
            Transform newObj = Instantiate(levelUpEffect).transform;
            newObj.position = position;
            newObj.up = direction;
            newObj.localScale = new Vector3(scale, scale, scale);
        }
    }
}
