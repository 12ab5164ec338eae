/*
 * Holds a throwing knife and throws it on a left mouse click. Once the equip delay after Start has
 * passed and no menu is open, one click starts ThrowKnife. ThrowKnife plays the arm, camera and
 * body animations, then a whoosh, and spawns a networked knife through the player's net utilities.
 * It then takes one from the inventory stack and calls Unequip and Equip on the inventory's
 * equipped item if one remains.
 */
using System.Collections;
using UnityEngine;

using Game.AnimationFramework;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Player;
using Game.Settings;
using Game.UI;
using Game.Building;

using Game.Utilities;
using Photon.Pun;
using Game.Audio;

namespace Game.Equipping
{
    public class ThrowingKnife : CraftableObject, IEquippable
    {
        #region IEquippable Methods
        protected bool isEquipped = false;
        protected float durability = 100f;

        public bool pIsEquipped { get => isEquipped; }
        /// <summary>
        /// Setting durability also pushes the value to the inventory's currently equipped item.
        /// </summary>
        public float pDurability
        {
            get => durability;
            set
            {
                durability = value;
                Singleton<Inventory>.Instance.equippedItem.SetDurability(value);
            }
        }

        [Header("References")]
        public GameObject thirdPersonModelPrefab;
        public GameObject thirdPersonModel { get => thirdPersonModelPrefab; }
        #endregion

        #region ThrowingKnife Settings
        [Header("Settings")]
        [SerializeField] protected float damage = 12.5f;
        #endregion

        #region ThrowingKnife References
        [SerializeField] protected GameObject knifePrefab;
        /// <summary>
        /// The held knife model, hidden by CreateKnife once the knife has left the hand.
        /// </summary>
        [SerializeField] protected GameObject model;
        #endregion

        protected bool equipAnimDone = false;
        /// <summary>
        /// Set by ThrowKnife and never cleared in this class, so each instance throws at most once.
        /// </summary>
        protected bool thrown;
        protected override void Awake()
        {
            base.Awake();
        }
        /// <summary>
        /// The equip delay starts in Start, 0.4 s before clicks are accepted.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            Invoke("CompleteAnimEquip", 0.4f);
        }
        protected void CompleteAnimEquip()
        {
            equipAnimDone = true;
        }
        protected override void Update()
        {
            base.Update();

            // Fires only on the frame the button goes down, so holding it does not queue throws.
            if (Input.GetMouseButtonDown(0))
            {
                if (equipAnimDone &&
                    !Singleton<PauseMenu>.Instance.pIsPaused &&
                    !Singleton<Inventory>.Instance.isOpen &&
                    !thrown &&
                    !Singleton<ResearchInterface>.Instance.isOpen &&
                    !Singleton<ObjectInventoryDisplay>.Instance.isOpen)
                {
                    StartCoroutine(ThrowKnife());
                }
            }
        }
        #region IEquippable Methods
        /// <summary>
        /// Freezes the physics body, disables the colliders, parents the knife to the right wrist
        /// at a fixed pose and plays the equip animations. A repeated call returns early.
        /// </summary>
        public void Equip()
        {
            if (isEquipped) { return; }
            isEquipped = true;

            // Disable gravity and kinematic on clone
            GetComponent<Rigidbody>().useGravity = false;
            GetComponent<Rigidbody>().isKinematic = true;

            // Disable gameobject colliders
            Singleton<BuildingSystem>.Instance.DisableObjectColliders(gameObject);

            // Re-parent gameObject
            transform.SetParent(Singleton<ArmController>.Instance.pRightWristContainer);

            // Reset transform
            transform.localEulerAngles = new Vector3(-51.593f, 26.102f, 0.857f);
            transform.localPosition = new Vector3(.163f, .163f, -.043f);

            Singleton<ArmController>.Instance.ShowArms();
            Singleton<ArmController>.Instance.PlayAnimation("Arms_ThrowingKnife_Equip", 1f, 0f, true);

            Singleton<PlayerControl>.Instance.pNetUtils.SendBodyAnimTrigger("HoldItemBegin", RpcTarget.All);
        }
        public void Unequip()
        {
            if (!isEquipped) { return; }
            isEquipped = false;

            Singleton<ArmController>.Instance.HideArms();
            Destroy(gameObject);
        }
        #endregion

        /// <summary>
        /// The knife spawns 0.38 s after the throw starts (0.16 + 0.22 s). The stack is reduced on
        /// the same frame, and the equipped item is cycled 0.2 s later.
        /// </summary>
        protected IEnumerator ThrowKnife()
        {
            // Enable thrown bool to prevent more knives from being thrown
            thrown = true;

            Singleton<ArmController>.Instance.PlayAnimation("Arms_ThrowingKnife_Use", 1f, 0f, true);
            Singleton<PlayerCamera>.Instance.PlayAnimation("Camera_KnifeThrowJolt");

            Singleton<PlayerControl>.Instance.pNetUtils.SendBodyAnimTrigger("ThrowingKnife_Use", RpcTarget.All);

            yield return new WaitForSeconds(0.16f);

            // The whoosh plays at the camera position for all clients, with a pitch between 1.1
            // and 1.3.
            Singleton<AudioManager>.Instance.PlayEffectSound(Singleton<PlayerCamera>.Instance.transform.position, "Golf_Swing_Whoosh_04", .07f, Random.Range(1.1f, 1.3f), 2f, 25f,RpcTarget.All);

            yield return new WaitForSeconds(0.22f);

            CreateKnife();

            // Takes one knife from the inventory stack of the equipped item.
            Singleton<Inventory>.Instance.equippedItem.ChangeAmount(-1);

            yield return new WaitForSeconds(0.2f);
            // The cycle runs only if the inventory still reports an equipped item after the
            // decrement.
            if (Singleton<Inventory>.Instance.equippedItem != null)
            {
                Singleton<Inventory>.Instance.equippedItem.Unequip();
                Singleton<Inventory>.Instance.equippedItem.Equip();
            }
        }
        protected void CreateKnife()
        {
            // The spawn point is in camera space: 0.085 right, 0.25 down and 0.6 forward of the
            // camera.
            Vector3 spawnPos = Singleton<PlayerCamera>.Instance.transform.TransformPoint(0.085f, -0.25f, 0.6f);
            // The camera's forward direction is rotated about the parent's up axis by minus the
            // parent's local yaw. It is then tilted by -4 degrees about the parent's right axis to
            // give the throw direction.
            Vector3 objectRotation = Quaternion.AngleAxis(-Singleton<PlayerCamera>.Instance.transform.parent.localEulerAngles.y, Singleton<PlayerCamera>.Instance.transform.parent.up) * Singleton<PlayerCamera>.Instance.transform.forward;
            objectRotation = Quaternion.AngleAxis(-4f, Singleton<PlayerCamera>.Instance.transform.parent.right) * objectRotation;

            // The player's photon view ID is passed with the spawn so the knife is tied to its
            // thrower.
            Singleton<PlayerControl>.Instance.pNetUtils.CreatePlayerThrownKnife(spawnPos, objectRotation, Singleton<PlayerControl>.Instance.pNetworkedPlayer.photonView.ViewID);
            // The third-person model is hidden on all clients, and the held model below is hidden
            // locally, so the knife appears only as the thrown object.
            Singleton<PlayerControl>.Instance.pNetUtils.SetThirdPersonModelActive(false);

            // Turn off model
            model.SetActive(false);
        }
    }
}
