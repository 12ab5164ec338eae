/*
 * Adds a flashlight that can be held and toggled. Equip fixes it to the right wrist, turns off
 * physics and collisions, and starts the arm and networked body animations. Update turns clicks
 * into Toggle when no menu or pause screen is active. Toggle switches the first-person light, the
 * third-person point light and the lens material together, reports the state through network
 * utils, and plays a click animation and sound. Unequip destroys the object, so a later equip uses
 * a new instance.
 */
using UnityEngine;
using UnityEngine.UI;
using Photon.Pun;
using Game.Settings;
using Game.Utilities;
using Game.InventoryFramework;
using Game.EntityFramework;
using Game.Player;
using Game.AnimationFramework;
using Game.UI;
using Game.Building;

namespace Game.Equipping {

    public class Flashlight : CraftableObject, IEquippable {

        [Header("Audio")]
        [SerializeField] protected AudioSource clickSound;

        [Header("References")]
        [SerializeField] protected MeshRenderer lightRend;
        [SerializeField] protected Light lightComp;
        [SerializeField] protected Material lightOffMat;
        [SerializeField] protected Material lightOnMat;

        private bool isEquipped = false;

        public bool pIsEquipped {
            get {
                return isEquipped;
            }
        }

        protected float durability = 0;
        /// <summary>
        /// Writing durability also pushes the value to the inventory's currently equipped item, so
        /// it should only be set while this flashlight is that item.
        /// </summary>
        public float pDurability {
            get {
                return durability;
            }
            set {
                durability = value;
                Singleton<Inventory>.Instance.equippedItem.SetDurability(value);
            }
        }

        public GameObject thirdPersonModelPrefab;
        public GameObject thirdPersonModel {
            get {
                return thirdPersonModelPrefab;
            }
        }

        public void Equip() {
            // Guard that makes repeated Equip calls do nothing, so physics, parenting and
            // animations are set up once per instance.
            if (isEquipped == true) return;
            isEquipped = true;

            //Physics
            GetComponent<Rigidbody>().useGravity = false;
            // Kinematic with no gravity, so the held light follows the wrist transform instead of
            // falling or being pushed by physics.
            GetComponent<Rigidbody>().isKinematic = true;

            //Ignore Player Collisions
            Singleton<BuildingSystem>.Instance.DisableObjectColliders(this.gameObject);

            //Parent to Wrist Container
            this.transform.SetParent(Singleton<ArmController>.Instance.pRightWristContainer);
            // Fixed pose relative to the right wrist container, chosen for the hold animation;
            // changing the arm rig or the model needs new values.
            this.transform.localEulerAngles = new Vector3(-0.299f, 118.704f, -13.026f);
            this.transform.localPosition = new Vector3(0.0187f, 0.1486f, 0.037f);

            //Display Arms
            Singleton<ArmController>.Instance.ShowArms();

            //Arms Animations
            Singleton<ArmController>.Instance.pAnimations.Stop();
            Singleton<ArmController>.Instance.PlayAnimation("Arms_Flashlight_Equip", 1f, 0, true);

            //Third Person Animation
            Singleton<PlayerControl>.Instance.pNetUtils.SendBodyAnimTrigger("Flashlight_Hold", RpcTarget.All);
        }
        /// <summary>
        /// Hides the arms and destroys the object instead of restoring physics, so an unequipped
        /// flashlight does not stay in the world.
        /// </summary>
        public void Unequip() {
            if (isEquipped == false) return;
            isEquipped = false;

            Singleton<ArmController>.Instance.HideArms();


            //Destroy flashlight
            Destroy(this.gameObject);
        }

        protected bool isOn = false;
        protected override void Update() {
            base.Update();

            //Flashlight toggle
            if (isEquipped && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))) {
                // Either mouse button toggles the light, but only while equipped and while no
                // pause, inventory, research or object-inventory screen is open, so clicks on
                // those screens do not switch it.
                if (Singleton<PauseMenu>.Instance.pIsPaused == false && Singleton<Inventory>.Instance.isOpen == false && Singleton<ResearchInterface>.Instance.isOpen == false && Singleton<ObjectInventoryDisplay>.Instance.isOpen == false) {
                    Toggle();
                }
            }
        }
        /// <summary>
        /// isOn starts false, so the first toggle turns the light on. The on and off branches
        /// change the same three visuals, keeping the light, the point light and the lens material
        /// in step.
        /// </summary>
        protected void Toggle() {

            //Flip bool
            isOn = !isOn;

            //Light  
            if (isOn) {
                lightComp.enabled = true;
                // pointLight belongs to the third-person model and is switched together with the
                // first-person light.
                pointLight.enabled = true;
                lightRend.material = lightOnMat;
                clickSound.pitch = 1f;
                // Other clients are told the new state here, so the local toggle is not the only
                // place the state exists.
                Singleton<PlayerControl>.Instance.pNetUtils.SetFlashLightEnabled(true);
            }
            else {
                lightComp.enabled = false;
                pointLight.enabled = false;
                lightRend.material = lightOffMat;
                // A lower pitch when switching off makes the off click sound different from the on
                // click.
                clickSound.pitch = 0.8f;
                Singleton<PlayerControl>.Instance.pNetUtils.SetFlashLightEnabled(false);
            }

            //Animation
            Singleton<ArmController>.Instance.pAnimations["Flashlight_Click"].layer = 1;
            Singleton<ArmController>.Instance.pAnimations.Play("Flashlight_Click");
            Singleton<ArmController>.Instance.pAnimations["Flashlight_Click"].weight = 0.5f;

            //Click sound
            clickSound.volume = 0.04f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
            clickSound.Play();
        }

        [Header("Third person model")]
        [SerializeField] protected Light pointLight;

    }

}
