/*
 * Holds the creation tool in the player's hand and ties it to the creation menu and the building
 * system. Equip attaches the tool, plays equip sounds, halves view-model walk bob, lets
 * CreationMenu take input and subscribes to BuildingSystem's creation-built event. When a creation
 * is built the handler only sets a flag, and the next Update plays the push-forward arm and tool
 * animation with a pump sound. Unequip undoes those steps and stops any creation build in progress
 * before destroying the tool.
 */
using Game.AnimationFramework;
using Game.Building;
using Game.CreationFramework;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Player;
using Game.Settings;
using UnityEngine;
using UnityEngine.UI;
using Game.Utilities;

namespace Game.Equipping
{
    public class CreationTool : CraftableObject, IEquippable
    {
        [Header("IEquippable Settings")]
        private bool isEquipped;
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

        [Header("References")]
        [SerializeField] protected Text topText;
        [SerializeField] protected Text bottomText;
        [SerializeField] protected Text subtitleText;
        [SerializeField] protected Animation anim;
        [SerializeField] protected AudioSource equipSound1;
        [SerializeField] protected AudioSource equipSound2;
        [SerializeField] protected AudioSource shotgunPump;

        /// <summary>
        /// Set by the creation-built handler and used up by Update, so several builds between two
        /// frames play the push-forward effect once.
        /// </summary>
        private bool queueBullshit;

        protected override void Awake()
        {
            base.Awake();
        }

        protected override void Start()
        {
            base.Start();
        }

        public void Equip()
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
            transform.localEulerAngles = new Vector3(5.585f, 25.653f, -95.51701f);
            transform.localPosition = new Vector3(0.0027f, 0.0953f, 0.0357f);
            ArmController.Instance.ShowArms();
            ArmController.Instance.PlayAnimation("Arms_CreationTool_Equip");
            PlayerControl.Instance.pNetUtils.SendBodyAnimTrigger("CreationTool_Hold");

            // Each volume is a base level scaled by effectsVolume as a percentage, e.g. 0.035 at
            // 100 and 0.0175 at 50.
            equipSound1.volume = 0.035f * SettingsManager.Instance.effectsVolume / 100;
            equipSound1.Play();
            equipSound2.volume = 0.05f * SettingsManager.Instance.effectsVolume / 100;
            equipSound2.Play();

            // Restored to 1 in Unequip.
            ViewmodelMovement.Instance.walkBobMultiplier = 0.5f;

            CreationMenu.Instance.takeInputs = true;
            // Must be removed in Unequip before Destroy, or the event would keep calling into the
            // destroyed tool.
            BuildingSystem.Instance.onCreationBuilt += CreationBuilt;
        }

        protected override void Update()
        {
            base.Update();

            if(queueBullshit)
            {
                queueBullshit = false;
                PlayBullshit();
            }
        }

        public void Unequip()
        {
            if(!isEquipped)
            {
                return;
            }

            isEquipped = false;
            ArmController.Instance.HideArms();
            ViewmodelMovement.Instance.walkBobMultiplier = 1f;
            CreationMenu.Instance.takeInputs = false;

            // A creation still being placed is stopped, so building does not go on without the
            // tool.
            if(BuildingSystem.Instance.isBuildingCreation)
            {
                BuildingSystem.Instance.StopBuilding();
            }
            CreationMenu.Instance.CreationToolUnequipped();
            BuildingSystem.Instance.onCreationBuilt -= CreationBuilt;
            Destroy(gameObject);
        }

        /// <summary>
        /// Writes all three display labels at once; callers supply every string each time.
        /// </summary>
        public void SetTexts(string top, string bottom, string subtitle)
        {
            topText.text = top;
            bottomText.text = bottom;
            subtitleText.text = subtitle;
        }

        protected void CreationBuilt(string creatioName)
        {
            queueBullshit = true;
        }

        protected void PlayBullshit()
        {
            ArmController.Instance.PlayAnimation("Arms_CreationTool_PushForward");

            // Stopping first makes the clip restart from its beginning if it was still playing.
            anim.Stop();
            anim.Play("CreationTool_PushForward");

            shotgunPump.volume = 0.04f * SettingsManager.Instance.effectsVolume / 100;
            shotgunPump.Play();
        }
    }
}
