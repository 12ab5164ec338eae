/*
 * Relays player actions over Photon. Each public method sends an RPC through this object's
 * PhotonView, and the matching [PunRPC] method runs on the receiving clients. The receivers fire
 * animator triggers, swap the held item's third-person model, toggle that model's light, or spawn
 * knife, nail and EMP grenade projectiles. pView is cached in Awake, so the senders that use it
 * depend on Awake having run. The shared state is the third-person model instance:
 * SetEquippedItem_Networked creates or destroys it, and the active and flashlight RPCs act on it
 * only while it exists.
 */
using UnityEngine;
using Game.Power;
using Game.GUIDSystem;
using System;
using Game.Utilities;
using Game.Combat;
using Photon.Pun;
using Game.Player;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Equipping;

namespace Game.Networking
{
    public class NetworkUtilityInterface : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// These are set in the inspector: wristContainer is the parent that held models are
        /// instantiated under, and the three prefabs are spawned by the projectile RPCs.
        /// </summary>
        [Header("References")]
        [SerializeField]
        protected Animator bodyAnim;
        [SerializeField]
        protected Transform wristContainer;
        [SerializeField]
        protected GameObject thrownKnifePrefab;
        [SerializeField]
        protected GameObject nailPrefab;
        [SerializeField]
        protected GameObject empGrenadePrefab;

        /// <summary>
        /// This is the equipped item's model under wristContainer, or null when nothing is held;
        /// each new equip destroys the previous instance first, so at most one exists.
        /// </summary>
        protected GameObject thirdPersonModel;

        public PhotonView pView
        {
            get;
            protected set;
        }

        /// <summary>
        /// Caches the PhotonView on this GameObject; a missing component leaves pView null and
        /// every sender that uses it fails.
        /// </summary>
        protected virtual void Awake()
        {
            pView = GetComponent<PhotonView>();
        }

        public void SendBodyAnimTrigger(string trig, RpcTarget target = RpcTarget.All)
        {
            // Sent with RpcTarget.All, so the sender also fires the trigger through this RPC
            // rather than locally.
            pView.RPC("ReceiveBodyAnimTrigger", RpcTarget.All, trig);
        }

        [PunRPC]
        protected void ReceiveBodyAnimTrigger(string trig)
        {
            bodyAnim.SetTrigger(trig);
        }

        [PunRPC]
        public void DestroyPowerLine_Networked(string powerLineGUID)
        {
            // The Guid constructor throws on a string not in GUID format; an unregistered GUID
            // returns early, so a power line this client never knew is ignored.
            Guid guid = new Guid(powerLineGUID);
            if (!GUIDManager.Instance.IsGUIDAlreadyRegistered(guid))
                return;
            
            PowerLine powerLine = GUIDManager.Instance.GetObject<PowerLine>(guid);
            if (powerLine != null)
                powerLine.DestroyPowerLine_Networked();
        }

        public void SetEquippedItem(string assetPath)
        {
            photonView.RPC("SetEquippedItem_Networked", RpcTarget.All, assetPath);
        }

        [PunRPC]
        protected void SetEquippedItem_Networked(string assetPath)
        {
            // An empty path means unequip: the holding flag is cleared and the current model is
            // destroyed.
            if (assetPath == string.Empty)
            {
                bodyAnim.SetBool("IsHoldingItem", false);
                if (thirdPersonModel != null)
                    Destroy(thirdPersonModel);
                thirdPersonModel = null;
                return;
            }

            bodyAnim.SetBool("IsHoldingItem", true);

            if (!Game.InventoryFramework.Inventory.Instance.IsAssetPathValid(assetPath))
            {
                Debug.LogWarning("Error loading third-person equippable model.");
                return;
            }
            // The prefab is loaded from Resources by path and must carry a CraftableObject; at the
            // Instantiate call it is cast to IEquippable to reach its third-person model.
            CraftableObject t = Resources.Load<GameObject>(assetPath).GetComponent<CraftableObject>();
            if (t == null)
            {
                Debug.LogWarning("Error loading third-person equippable model.");
                return;
            }
            // The old model is destroyed before the replacement is created so only one stays under
            // the wrist.
            if (thirdPersonModel != null)
                Destroy(thirdPersonModel);
            thirdPersonModel = Instantiate(((IEquippable)t).thirdPersonModel, wristContainer);

            // Only the owning client moves the new model, with all its children, onto the "Player"
            // layer.
            if (photonView.IsMine)
                PlayerControl.Instance.pNetworkedPlayer.SetLayerRecursively(thirdPersonModel, LayerMask.NameToLayer("Player"));
        }

        public void SetThirdPersonModelActive(bool active)
        {
            pView.RPC("SetThirdPersonModelActive_Networked", RpcTarget.All, active);
        }

        [PunRPC]
        protected void SetThirdPersonModelActive_Networked(bool active)
        {
            if (thirdPersonModel != null)
                thirdPersonModel.SetActive(active);
        }

        public void SetFlashLightEnabled(bool enabled)
        {
            // Sent to Others only, so this RPC never toggles the sender's own copy of the light.
            pView.RPC("SetFlashLightEnabled_Networked", RpcTarget.Others, enabled);
        }

        [PunRPC]
        protected void SetFlashLightEnabled_Networked(bool enabled)
        {
            // Acts on the first Light found among the model's children; a model without one is
            // left alone.
            if (thirdPersonModel != null && thirdPersonModel.GetComponentInChildren<Light>() != null)
                thirdPersonModel.GetComponentInChildren<Light>().enabled = enabled;
        }

        public void CreatePlayerThrownKnife(Vector3 pos, Vector3 forwardDir, int ownerID)
        {
            pView.RPC("CreatePlayerThrownKnife_Networked", RpcTarget.All, pos, forwardDir, ownerID);
        }

        [PunRPC]
        protected void CreatePlayerThrownKnife_Networked(Vector3 pos, Vector3 forwardDir, int ownerID)
        {
            // Instantiate is a local Unity call, so each client that receives the RPC spawns its
            // own unsynchronised knife, the sender included.
            GameObject p = Instantiate(thrownKnifePrefab);
            p.transform.position = pos;
            p.transform.forward = forwardDir;

            p.GetComponent<Combat.ThrowingKnife>().initialDir = forwardDir;
            p.GetComponent<Combat.ThrowingKnife>().thrownByPlayer = true;
            p.GetComponent<Combat.ThrowingKnife>().SetOwnerID(ownerID);
        }

        public void CreateNailProjectile(Vector3 pos, Vector3 forwardDir, int ownerID)
        {
            pView.RPC("CreateNailProjectile_Networked", RpcTarget.All, pos, forwardDir, ownerID);
        }

        [PunRPC]
        protected void CreateNailProjectile_Networked(Vector3 pos, Vector3 forwardDir, int ownerID)
        {
            GameObject p = Instantiate(nailPrefab);
            p.transform.position = pos;
            p.transform.forward = forwardDir;

            p.GetComponent<NailProjectile>().SetOwnerID(ownerID);
        }

        public void CreateEMPGrenade(Vector3 pos, Vector3 forwardDir, int ownerID, Vector3 startVelocity)
        {
            pView.RPC("CreateEMPGrenade_Networked", RpcTarget.All, pos, forwardDir, ownerID, startVelocity);
        }

        [PunRPC]
        protected void CreateEMPGrenade_Networked(Vector3 pos, Vector3 forwardDir, int ownerID, Vector3 startVelocity)
        {
            GameObject p = Instantiate(empGrenadePrefab);
            p.transform.position = pos;
            // The grenade is faced opposite to forwardDir; its motion comes from startVelocity,
            // not from this facing.
            p.transform.forward = -forwardDir;

            p.GetComponent<EMPGrenadeProjectile>().SetOwnerID(ownerID);
            p.GetComponent<EMPGrenadeProjectile>().SetVelocity(startVelocity);
        }
    }
}
