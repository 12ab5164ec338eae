/*
 * Lets the player eat or drink a held item. Equip places it at the configured grip on the right
 * wrist and enables use after equipTime. Each left click then starts Consume, which plays the
 * animation and sound and, if the same hotbar item is still equipped, applies hydration and hunger
 * to player health. It then removes one from the stack and re-equips the hotbar item. isConsuming
 * and equipDone gate the click, and walkBobMultiplier is lowered while consuming and restored
 * afterwards or on Unequip.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Game.EntityFramework;
using Game.Utilities;
using Game.Interaction;
using Game.AnimationFramework;
using Game.UI;
using Game.Effects;
using Game.Audio;
using Game.InventoryFramework;
using Game.Settings;
using Game.NaturalResources;
using Game.Building;
using Game.Player;

namespace Game.Equipping
{
    public class Consumable : CraftableObject, IEquippable
    {
        [Header("IEquippable Settings")]
        private bool isEquipped;
        protected float durability;

        [Header("Consumble settings")]
        [SerializeField] protected string equipAnimName;
        [SerializeField] protected string consumeAnimName;
        /// <summary>
        /// Applied as local rotation and position under the wrist container when equipped.
        /// </summary>
        [SerializeField] protected Vector3 gripEulerAngles;
        [SerializeField] protected Vector3 gripPosition;

        [SerializeField] protected float equipTime = 0.5f;
        [SerializeField] protected AudioSource consumeSound;
        [SerializeField] protected float consumeSoundVolume = 0.2f;
        [SerializeField] protected float consumeSoundDelay = 0.5f;
        [SerializeField] protected float consumeTimeAfterSound = 1f;

        [Header("Sustenance")]
        [SerializeField] protected float hydration;
        /// <summary>
        /// Passed to PlayerHealth.ChangePower when consumed; hydration goes to ChangeCoolant.
        /// </summary>
        [SerializeField] protected float hunger; //equalt to "power"

        public GameObject thirdPersonModelPrefab;

        protected bool isConsuming;
        protected bool equipDone;
        
        public bool pIsEquipped { get { return isEquipped; } }
        /// <summary>
        /// The setter mirrors the value onto the inventory's equipped item, which must be non-null.
        /// </summary>
        public float pDurability
        {
            get { return durability; }
            set
            {
                durability = value;
                Inventory.Instance.equippedItem.SetDurability(value);
            }
        }

        public GameObject thirdPersonModel { get { return thirdPersonModelPrefab; } }

        public void Equip()
        {
            if (isEquipped) { return; }
            isEquipped = true;

            this.GetComponent<Rigidbody>().useGravity = false;
            this.GetComponent<Rigidbody>().isKinematic = true;
            BuildingSystem.Instance.DisableObjectColliders(this.gameObject);

            this.transform.SetParent(ArmController.Instance.pRightWristContainer);
            this.transform.localEulerAngles = gripEulerAngles;
            this.transform.localPosition = gripPosition;

            ArmController.Instance.ShowArms();
            ArmController.Instance.PlayAnimation(equipAnimName, 1f, 0f);

            // Clicks are ignored until this named Invoke sets equipDone, after equipTime (0.5 s by
            // default).
            Invoke("SetEquipDone", equipTime);
        }
        public void Unequip()
        {
            if (!isEquipped) { return; }
            isEquipped = false;

            HUDSystem.Instance.pActionText.enabled = false;
            HUDSystem.Instance.pRadialIndicator.enabled = false;

            // Puts back the normal view bob, which Consume lowers while the item is in use.
            ViewmodelMovement.Instance.walkBobMultiplier = 1f;

            ArmController.Instance.HideArms();

            StopCoroutine(Consume());

            Destroy(this.gameObject);
        }

        protected void SetEquipDone()
        {
            equipDone = true;
        }
        protected override void Update()
        {
            base.Update();

            // GetMouseButtonDown fires once per press, so each consumption needs its own click.
            if (Input.GetMouseButtonDown(0) && !isConsuming && equipDone && !PauseMenu.Instance.pIsPaused && !Inventory.Instance.isOpen)
            {
                StartCoroutine(Consume());
            }
        }
        protected IEnumerator Consume()
        {
            isConsuming = true;
            ArmController.Instance.PlayAnimation(consumeAnimName, 1f, 0f);

            // Dampens the view bob to a quarter while the consume animation plays.
            ViewmodelMovement.Instance.walkBobMultiplier = 0.25f;

            // The item is captured here so a switch during the waits can be detected before any
            // effect is applied.
            HotbarItem startItem = Inventory.Instance.equippedItem;

            yield return new WaitForSeconds(consumeSoundDelay);

            // Example: with consumeSoundVolume 0.2 and effectsVolume 80, the volume is 0.2 × 80 /
            // 100 = 0.16.
            consumeSound.volume = consumeSoundVolume * SettingsManager.Instance.effectsVolume / 100f;
            consumeSound.pitch = Random.Range(0.75f, 1f);
            consumeSound.Play();

            // With the defaults, the effects land 0.5 + 1 = 1.5 s after the click.
            yield return new WaitForSeconds(consumeTimeAfterSound);

            // If the player switched items mid-use, the coroutine stops without applying stats or
            // using up the item.
            if (Inventory.Instance.equippedItem != startItem) { yield break; }

            ViewmodelMovement.Instance.walkBobMultiplier = 1f;

            // Zero values are skipped so an item can restore only one of the two stats.
            if (hydration != 0) { PlayerHealth.Instance.ChangeCoolant(hydration); }
            if (hunger != 0) { PlayerHealth.Instance.ChangePower(hunger); }
            Inventory.Instance.equippedItem.ChangeAmount(-1);

            // The amount change can leave nothing equipped, so the item is cycled through Unequip
            // and Equip only while an equipped item remains.
            if (Inventory.Instance.equippedItem != null)
            {
                Inventory.Instance.equippedItem.Unequip();
                Inventory.Instance.equippedItem.Equip();
            }
        }
    }
}
