/*
 * Gives a fixed crop stack for a one-time harvest and mirrors that state to other clients over
 * Photon. Harvest marks the object, pays out, plays a sound, tells the other clients by RPC
 * through the shared NaturalResourceManager view, then deactivates the object. An inactive object
 * is later read as harvested when a joining player is caught up.
 */
using UnityEngine;
using Photon.Pun;
using Game.Saving;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Audio;
using Game.Utilities;

namespace Game.NaturalResources
{
    public class AgriculturalResource : MonoBehaviour
    {
        [Header("Agricultural Resources references")]
        [SerializeField] protected CraftableObject crop;
        [SerializeField] protected int cropAmount = 1;
        [SerializeField] protected AudioClip harvestAudioClip;

        public bool harvested {get; protected set;}

        protected virtual void Awake() 
        {
            harvested = false;
        }

        public void Harvest()
        {
            // Repeat calls return early, so the crop is given at most once per object.
            if(harvested == true)
            {
                return;
            }

            harvested = true;
            Inventory.Instance.AddItemToInventory(crop.pPrefabAssetPath, cropAmount, false, false, 0f, false);
            // The sound is placed 0.25 units below the object.
            AudioManager.Instance.PlayEffectSound(transform.position - new Vector3(0f, 0.25f, 0f), harvestAudioClip.name, 0.06f, Random.Range(0.6f, 1f), 1f, 20f);
            NaturalResourceManager.Instance.pPhotonView.RPC("SetAgriculturalResourceHarvested", RpcTarget.Others, new object[]{gameObject.name, harvested});
            gameObject.SetActive(false);
        }

        public void PushResourceDataToPlayer(int playerId)
        {
            // An active object has not been harvested, so there is nothing to send.
            if(gameObject.activeSelf == true)
            {
                return;
            }

            Photon.Realtime.Player pushTarget = PhotonNetwork.CurrentRoom.GetPlayer(playerId);

            if(pushTarget != null)
            {
                NaturalResourceManager.Instance.pPhotonView.RPC("SetAgriculturalResourceHarvested", pushTarget, new object[]{gameObject.name, true});
            }
        }
    }
}
