/*
 * Lets the player chop trees with a held axe. Equip pins the object to the right wrist with
 * physics and colliders off, starts the equip animation, and allows swings once the 0.5 s timer
 * sets equipAnimDone. Each frame, Update starts the Swing coroutine while the left button is held
 * or a swing is queued, provided no swing is running and no menu is open. It also shows the
 * hovered tree's hit progress. Swing times its sound and its raycast hit against the animation,
 * and isSwinging blocks overlapping swings until the coroutine ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Game.Utilities;
using Game.Interaction;
using Game.AnimationFramework;
using Game.UI;
using Game.NaturalResources;
using Game.Effects;
using Game.Audio;
using Game.InventoryFramework;
using Game.Building;
using Game.Player;
using Photon.Pun;
using Game.Settings;
using Tree = Game.NaturalResources.Tree;

namespace Game.Equipping
{
    public class Axe : EntityFramework.CraftableObject, IEquippable
    {
        [Header("IEquippable Settings")]
        private bool isEquipped;
        protected float durability;

        [Header("Pickaxe Settings")]
        [SerializeField] protected float hitRange = 1.5f;
        [SerializeField] protected float hitDamage = 25f;

        protected bool isSwinging;
        /// <summary>
        /// Set only by CompleteAnimEquip, so swings stay blocked for the first 0.5 s after Equip.
        /// </summary>
        protected bool equipAnimDone;
        /// <summary>
        /// Update treats this like a held mouse button, but this class only reads it.
        /// </summary>
        protected bool queueSwing;
        /// <summary>
        /// Both the hover raycast and the swing raycast are filtered by this mask.
        /// </summary>
        [SerializeField] protected LayerMask detectionMask;

        [Header("References")]
        [SerializeField] protected AudioClip[] swingClips;
        [SerializeField] protected AudioSource swingSource;
        [SerializeField] protected AudioClip[] impactClips;

        public GameObject thirdPersonModelPrefab;
        
        public bool pIsEquipped { get { return isEquipped; } }
        /// <summary>
        /// The setter also writes to the inventory's equipped item so the stored durability
        /// matches, which needs Inventory.Instance.equippedItem to be non-null.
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

        protected override void Awake()
        {
            base.Awake();
        }

        public void Equip()
        {
            // The early return stops a repeated Equip from reparenting the axe and replaying the
            // animation.
            if (isEquipped) { return; }
            isEquipped = true;

            // Kinematic with no gravity, the rigidbody does not drag the held model away from the
            // wrist it is parented to.
            this.GetComponent<Rigidbody>().useGravity = false;
            this.GetComponent<Rigidbody>().isKinematic = true;
            BuildingSystem.Instance.DisableObjectColliders(this.gameObject);

            // The angles and position below are local to the wrist container, so they fix the grip
            // pose relative to the hand.
            this.transform.SetParent(ArmController.Instance.pRightWristContainer);
            this.transform.localEulerAngles = new Vector3(-85.96301f, 50.113f, -110.76f);
            this.transform.localPosition = new Vector3(0.0456f, 0.1451f, 0.0169f);

            ArmController.Instance.ShowArms();
            ArmController.Instance.PlayAnimation("Arms_Axe_Equip", 1f, 0f);

            // With RpcTarget.All the trigger runs on every client, so other players see the body
            // hold pose too.
            PlayerControl.Instance.pNetUtils.SendBodyAnimTrigger("HoldItemBegin", RpcTarget.All);

            // Invoke finds the method by its string name, so renaming CompleteAnimEquip would
            // silently stop swings from ever being allowed.
            Invoke("CompleteAnimEquip", 0.5f);
        }
        protected void CompleteAnimEquip()
        {
            equipAnimDone = true;
        }
        public void Unequip()
        {
            if (!isEquipped) { return; }
            isEquipped = false;

            HUDSystem.Instance.pActionText.enabled = false;
            HUDSystem.Instance.pRadialIndicator.enabled = false;

            ArmController.Instance.HideArms();

            // The instance is destroyed instead of being kept, so equipping again needs a new axe
            // object.
            Destroy(this.gameObject);
        }

        protected override void Update()
        {
            base.Update();

            // GetMouseButton is true on every frame the button is down, so holding it chains
            // swings and isSwinging spaces them apart.
            if (Input.GetMouseButton(0) || queueSwing)
            {
                if (!isSwinging && equipAnimDone && !PauseMenu.Instance.pIsPaused && !Inventory.Instance.isOpen && !ResearchInterface.Instance.isOpen && !ObjectInventoryDisplay.Instance.isOpen)
                {
                    StartCoroutine(Swing());
                }
            }

            UpdateHoverText();
        }

        protected void UpdateHoverText()
        {
            // When an interactable is hovered, this returns early and leaves the HUD to that
            // object's prompt.
            if (InteractionManager.Instance.pHoveredInteractableObject != null) { return; }
            if (Inventory.Instance.isOpen)
            {
                HUDSystem.Instance.pActionText.enabled = false;
                HUDSystem.Instance.pRadialIndicator.enabled = false;
                return;
            }

            // The ray starts at the camera and reaches only hitRange (1.5 by default), the same
            // reach as an actual swing.
            if (Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.forward, out RaycastHit hit, hitRange, detectionMask))
            {
                if (hit.collider.gameObject.GetComponentInParent<Tree>())
                {
                    // The radial fill shows the tree's own hitProgress, so it tracks chopping
                    // progress across swings.
                    HUDSystem.Instance.pRadialIndicator.fillAmount = hit.collider.gameObject.GetComponentInParent<Tree>().hitProgress;
                    HUDSystem.Instance.pRadialIndicator.enabled = true;
                }
            }
        }

        protected IEnumerator Swing()
        {
            if (isSwinging)
            {
                yield return null;
            }

            isSwinging = true;

            ArmController.Instance.PlayAnimation("Axe_Swing", 1f, 0f);

            PlayerControl.Instance.pNetUtils.SendBodyAnimTrigger("Axe_Swing", RpcTarget.All);

            // The swing sound plays 0.24 s in and the hit lands 0.13 s later, 0.37 s after the
            // swing starts.
            yield return new WaitForSeconds(0.24f);

            swingSource.clip = swingClips[Random.Range(0, swingClips.Length)];
            // Example: with effectsVolume 50 the volume is 0.03 × 50 / 100 = 0.015.
            swingSource.volume = 0.03f * SettingsManager.Instance.effectsVolume / 100f;
            swingSource.pitch = Random.Range(0.75f, 0.85f);
            swingSource.Play();

            yield return new WaitForSeconds(0.13f);

            // The ray is cast at impact time, not at the click, so turning during the windup
            // changes what gets hit.
            if (Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.forward, out RaycastHit hit, hitRange, detectionMask))
            {
                if (hit.collider.gameObject.GetComponentInParent<Tree>())
                {
                    Tree tree = hit.collider.gameObject.GetComponentInParent<Tree>();
                    
                    // The impact sound is sent by clip name to all clients at the hit point.
                    AudioManager.Instance.PlayEffectSound(hit.point, impactClips[Random.Range(0, impactClips.Length)].name, 0.15f, Random.Range(0.75f, 0.95f), 1f, 50f, RpcTarget.All);

                    EffectsManager.Instance.CreateWoodImpactEffects(hit.point, hit.normal, 1f);
                    
                    // Example: with pScaledHitAmount 4, each swing passes 1 / 4 = 0.25 to Hit.
                    tree.Hit(1f / tree.pScaledHitAmount * 1f, hit.point, hit.normal);
                }
            }

            // The recovery wait makes a full swing cycle 0.24 + 0.13 + 0.36 = 0.73 s before
            // isSwinging clears and the next swing can start.
            yield return new WaitForSeconds(0.36f);

            isSwinging = false;
        }
    }
}
