/*
 * Holds one EMP grenade in hand and throws it on left click. Equip attaches it and enables
 * throwing after 0.35 s; Update starts the Throw coroutine when no menu is open and no throw is
 * running. Throw plays click, beep and light effects, then at 0.65 s hides the held model, takes
 * one from the equipped stack and has the network utilities spawn the projectile from the camera.
 * It then unequips and re-equips the inventory item. An Unequip after the release waits for the
 * throw to finish before destroying the object.
 */
using Game.AnimationFramework;
using Game.Building;
using Game.Effects;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Player;
using Game.Settings;
using Game.UI;
using Game.Utilities;
using System.Collections;
using UnityEngine;

namespace Game.Equipping
{
    public class EMPGrenade : CraftableObject, IEquippable
    {
        protected bool isEquipped;
        protected float durability;
        public bool pIsEquipped { get => isEquipped; }
        public float pDurability
        {
            get
            {
                return durability;
            }
            set
            {
                durability = value;
                Inventory.Instance.equippedItem.SetDurability(value);
            }
        }
        public GameObject thirdPersonModelPrefab;
        public GameObject thirdPersonModel { get => thirdPersonModelPrefab; }

        /// <summary>
        /// throwing covers the whole Throw coroutine.
        /// </summary>
        protected bool throwing;
        protected bool completeEquip;

        [Header("Reference")]
        [SerializeField] protected GameObject model;
        [SerializeField] protected MeshRenderer lightRenderer;
        [SerializeField] protected Material lightOnMat;
        [SerializeField] protected AudioSource clickSource;
        [SerializeField] protected AudioSource beepSource;
        [SerializeField] protected AudioSource whooshSound;

        /// <summary>
        /// postThrow becomes true once the projectile is released and is never reset on this
        /// object.
        /// </summary>
        protected bool postThrow;

        public virtual void Equip()
        {
            if(isEquipped)
            {
                return;
            }

            isEquipped = true;
            GetComponent<Rigidbody>().useGravity = false;
            GetComponent<Rigidbody>().isKinematic = true;
            BuildingSystem.Instance.DisableObjectColliders(this.gameObject);
            transform.SetParent(ArmController.Instance.pRightWristContainer);
            transform.localEulerAngles = new Vector3(78.707f, -150.771f, -269.847f);
            transform.localPosition = new Vector3(0.0529f, 0.167f, 0.0597f);
            ArmController.Instance.ShowArms();
            ArmController.Instance.PlayAnimation("Arms_Grenade_Equip");
            PlayerControl.Instance.pNetUtils.SendBodyAnimTrigger("HoldItemBegin");

            // Invoked by its string name after 0.35 s; left clicks do nothing until then.
            Invoke("CompleteEquip", 0.35f);
        }

        private void CompleteEquip()
        {
            completeEquip = true;
        }

        public virtual void Unequip()
        {
            if(!isEquipped)
            {
                return;
            }

            isEquipped = false;

            // After release the object waits for Throw to end, because destroying it would stop
            // the coroutine before it clears throwing and re-equips. Before release it is
            // destroyed at once, so no grenade is thrown or consumed.
            if(throwing && postThrow)
            {
                StartCoroutine(DelayedUnequip());
            }
            else
            {
                ArmController.Instance.HideArms();
                Destroy(gameObject);
            }
        }

        protected IEnumerator DelayedUnequip()
        {
            yield return new WaitUntil(() => throwing == false);

            ArmController.Instance.HideArms();
            Destroy(this.gameObject);
        }

        protected override void Update()
        {
            base.Update();
            if(Input.GetMouseButtonDown(0) && !PauseMenu.Instance.pIsPaused && !Inventory.Instance.isOpen && !throwing && completeEquip && !ResearchInterface.Instance.isOpen && !ObjectInventoryDisplay.Instance.isOpen)
            {
                StartCoroutine(Throw());
            }
        }

        protected IEnumerator Throw()
        {
            throwing = true;
            ArmController.Instance.PlayAnimation("Arms_Grenade_Throw");
            clickSource.volume = 0.1f * SettingsManager.Instance.effectsVolume / 100;
            clickSource.Play();
            yield return new WaitForSeconds(0.1f);
            beepSource.volume = 0.07f * SettingsManager.Instance.effectsVolume / 100;
            beepSource.pitch = 1.2f;
            beepSource.Play();
            lightRenderer.material = lightOnMat;
            yield return new WaitForSeconds(0.55f);
            model.gameObject.SetActive(false);
            postThrow = true;
            // The stack shrinks at release, not at the click, so unequipping within the first 0.65
            // s costs nothing.
            Inventory.Instance.equippedItem.ChangeAmount(-1);
            CreateGrenadeProjectile();
            whooshSound.volume = 0.1f * SettingsManager.Instance.effectsVolume / 100;
            whooshSound.Play();
            yield return new WaitForSeconds(0.2f);
            throwing = false;

            // Unequip and Equip are called on the inventory item only if one is still equipped
            // after the amount change.
            if(Inventory.Instance.equippedItem != null)
            {
                Inventory.Instance.equippedItem.Unequip();
                Inventory.Instance.equippedItem.Equip();
            }
        }

        protected void CreateGrenadeProjectile()
        {
            // The spawn point is a fixed camera-space offset, 0.289 right, 0.150 below and 0.551
            // ahead, converted to world space. The direction is the camera forward, and the
            // player's movement velocity and view ID are passed along with them.
            Vector3 pos = PlayerCamera.Instance.transform.TransformPoint(0.289f, -0.150f, 0.551f);
            Vector3 dir = PlayerCamera.Instance.transform.forward;
            PlayerControl.Instance.pNetUtils.CreateEMPGrenade(pos, dir, PlayerControl.Instance.pNetworkedPlayer.photonView.ViewID, PlayerMovement.Instance.pController.velocity);
        }
    }
}
