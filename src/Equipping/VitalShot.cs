/*
 * A consumable held on the right wrist that restores player stats when used. Equip parents it to
 * the wrist container, turns off physics and colliders, and plays the arm equip animation; after
 * 0.5 seconds it can be used. While it is equipped, holding the left mouse button with no pause,
 * inventory, research or object-inventory screen open starts the Use coroutine. Use plays the
 * injection sequence, applies any nonzero restorations, takes one from the inventory's equipped
 * item, then calls Unequip and Equip on that item. Unequip hides the arms and wrist canvas and
 * destroys this object.
 */
using UnityEngine;
using Photon.Pun;
using Game.AnimationFramework;
using Game.InventoryFramework;
using Game.Building;
using Game.Utilities;
using Game.Player;
using Game.UI;
using System.Collections;
using Game.EntityFramework;
using Game.Settings;

namespace Game.Equipping
{
    public class VitalShot : CraftableObject, IEquippable 
    {
        [Header("Vital Shot Settings")]
        [SerializeField] protected float powerRestoration;
        [SerializeField] protected float coolantRestoration;
        [SerializeField] protected float staminaRestoration;
        [SerializeField] protected float healthRestoration;
        bool isEquipped;
        public bool pIsEquipped { get { return isEquipped; } }
        protected float durability;
        /// <summary>
        /// The setter also writes the value to the inventory's equipped item, so assigning it needs
        /// that item to exist.
        /// </summary>
        public float pDurability { get { return durability; } set { durability = value; Inventory.Instance.equippedItem.SetDurability(value); } }
        [SerializeField] protected Color32 wristSliderColor = new Color32(255, 255, 255, 255);

        [Header("References")]
        [SerializeField] protected Transform liquid;
        [SerializeField] protected AudioSource beepSound;
        [SerializeField] protected AudioSource liquidSound;

        public GameObject thirdPersonModelPrefab;
        public GameObject thirdPersonModel { get { return thirdPersonModelPrefab; } }

        protected override void Awake()
        {
            base.Awake();
        }

        public void Equip()
        {
            if (isEquipped)
                return;
            isEquipped = true;

            // Gravity off and kinematic keep the rigidbody from moving the object away from the
            // wrist parent.
            GetComponent<Rigidbody>().useGravity = false;
            GetComponent<Rigidbody>().isKinematic = true;

            BuildingSystem.Instance.DisableObjectColliders(gameObject);
            transform.SetParent(ArmController.Instance.pRightWristContainer);
            // The negative x scale mirrors the model along its local x axis.
            transform.localScale = new Vector3(-1, 1, 1);
            transform.localEulerAngles = new Vector3(3.371f, 29.559f, -87.331f);
            transform.localPosition = new Vector3(-0.101f, 0.132f, 0.129f);

            ArmController.Instance.ShowArms();
            ArmController.Instance.PlayAnimation("Arms_VitalShot_Equip", 1, 0, true);

            PlayerControl.Instance.pNetUtils.SendBodyAnimTrigger("HoldItemBegin", RpcTarget.All);

            // Update checks equipAnimDone, so use cannot start until this callback runs half a
            // second after equipping.
            Invoke("CompleteAnimEquip", 0.5f);
        }

        protected void CompleteAnimEquip()
        {
            equipAnimDone = true;
        }

        public void Unequip()
        {
            if (!isEquipped)
                return;
            isEquipped = false;

            // Use raises bloom by 0.1 partway through; this takes 0.1 off again when unequipping
            // during use.
            if (isUsing)
                PlayerCamera.Instance.DecreaseBloom(0.1f);

            ArmController.Instance.DisableWristCanvas();

            ArmController.Instance.HideArms();
            Destroy(gameObject);
        }

        protected bool isUsing;

        protected override void Update()
        {
            base.Update();

            // GetMouseButton is true on every frame the button is held, so the isUsing check stops
            // each frame from starting another Use coroutine.
            if (Input.GetMouseButton(0) && !isUsing && equipAnimDone && !PauseMenu.Instance.pIsPaused 
                 && !Inventory.Instance.isOpen && !ResearchInterface.Instance.isOpen && !ObjectInventoryDisplay.Instance.isOpen)
                StartCoroutine(Use());
        }

        protected bool equipAnimDone;

        protected IEnumerator Use()
        {
            if (isUsing)
                yield return null;
            isUsing = true;

            ArmController.Instance.SetSliderValue(0);
            ArmController.Instance.SetSliderColour(wristSliderColor);
            ArmController.Instance.EnableWristCanvas();

            ArmController.Instance.PlayAnimation("Arms_VitalShot_Use", 1, 0, true);
            PlayerControl.Instance.pNetUtils.SendBodyAnimTrigger("VitalShot_Use", RpcTarget.All);
            yield return new WaitForSeconds(0.55f);

            PlayerCamera.Instance.IncreaseBloom(0.1f);

            // effectsVolume is treated as a percentage, so at 50 the volume is 0.02 × 50 / 100 =
            // 0.01.
            liquidSound.volume = 0.02f * SettingsManager.Instance.effectsVolume / 100;
            liquidSound.Play();
            yield return new WaitForSeconds(0.45f);

            PlayerCamera.Instance.DecreaseBloom(1);

            float liquidTime = 1.35f;
            // The step is the frame time, so the drain lasts about 1.35 seconds whatever the frame
            // rate. For example, at i = 0.675 the liquid's z scale and the slider are both 0.5.
            for (float i = 0.0f; i < liquidTime; i += Time.deltaTime)
            {
                liquid.transform.localScale = new Vector3(1, 1, Mathf.Lerp(1, 0, (i / liquidTime)));

                ArmController.Instance.SetSliderValue(i / liquidTime);
                yield return new WaitForEndOfFrame();
            }

            // The loop stops before i / liquidTime reaches 1, so the final empty scale and full
            // slider are set here.
            liquid.transform.localScale = new Vector3(1, 1, 0);

            ArmController.Instance.SetSliderValue(1);

            yield return new WaitForSeconds(0.15f);

            // The slider drops to 0 and returns to 1 twice, each time with a beep.
            ArmController.Instance.SetSliderValue(0);
            beepSound.volume = 0.03f * SettingsManager.Instance.effectsVolume / 100;
            beepSound.Play();
            yield return new WaitForSeconds(0.15f);
            ArmController.Instance.SetSliderValue(1);

            yield return new WaitForSeconds(0.15f);

            ArmController.Instance.SetSliderValue(0);
            beepSound.volume = 0.03f * SettingsManager.Instance.effectsVolume / 100;
            beepSound.Play();
            yield return new WaitForSeconds(0.15f);
            ArmController.Instance.SetSliderValue(1);

            yield return new WaitForSeconds(0.55f);

            // A restoration of zero skips its call, so an item can restore any subset of the four
            // stats.
            if (coolantRestoration != 0)
                PlayerHealth.Instance.ChangeCoolant(coolantRestoration);
            if (powerRestoration != 0)
                PlayerHealth.Instance.ChangePower(powerRestoration);
            if (staminaRestoration != 0)
                PlayerHealth.Instance.ChangeStamina(staminaRestoration);
            if (healthRestoration != 0)
                PlayerHealth.Instance.ChangeHealth(healthRestoration);

            ArmController.Instance.DisableWristCanvas();
            // One unit is taken from the stack before the equipped item is unequipped and equipped
            // again.
            Inventory.Instance.equippedItem.ChangeAmount(-1);
            if (Inventory.Instance.equippedItem != null)
            {
                Inventory.Instance.equippedItem.Unequip();
                Inventory.Instance.equippedItem.Equip();
            }

            yield return null;
        }
    }
}
