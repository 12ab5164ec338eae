/*
 * Digs sand with a shovel held in the player's right hand. Update starts the Swing coroutine while
 * the left mouse button is held, or while `queueSwing` is set, once the equip delay has passed and
 * no menu is open. Swing plays a wind-up, then probes the ground with a ray tilted 45 degrees from
 * the camera's forward direction. A miss, or a hit on anything but a terrain collider, reverses
 * the wind-up and ends the swing. A terrain hit plays dig sounds and animations and spawns a
 * networked sand storage unit at a second, 20-degree probe point, or at the first point if that
 * probe misses. `isSwinging` keeps swings from overlapping.
 */
using System.Collections;
using UnityEngine;

using Game.AnimationFramework;
using Game.Player;
using Game.Building;
using Game.EntityFramework;
using Game.InventoryFramework;
using Game.Utilities;
using Game.UI;
using Game.Effects;
using Game.StorageUnitFramework;

using Photon.Pun;
using Game.Audio;

namespace Game.Equipping
{
    public class Shovel : CraftableObject, IEquippable
    {
        #region IEquippable Variables
        [Header("IEquippable Settings")]
        private bool isEquipped;
        /// <summary>
        /// Setting durability also pushes the value to the inventory's currently equipped item.
        /// </summary>
        protected float durability = 100f;

        public bool pIsEquipped { get => isEquipped; }
        public float pDurability
        {
            get => durability;
            set
            {
                durability = value;
                Singleton<Inventory>.Instance.equippedItem.SetDurability(value);
            }
        }

        public GameObject thirdPersonModelPrefab;
        public GameObject thirdPersonModel { get => thirdPersonModelPrefab; }
        #endregion

        #region Pickaxe Settings
        /// <summary>
        /// The maximum length of both probe rays in Swing.
        /// </summary>
        [Header("Pickaxe Settings")]
        [SerializeField] protected float hitRange = 1.5f;
        #endregion

        /// <summary>
        /// Set at the start of Swing and cleared only at its two exits; it blocks new swings in
        /// both Update and Swing.
        /// </summary>
        protected bool isSwinging;
        /// <summary>
        /// Becomes true 0.5 s after Equip through an invoke by method name.
        /// </summary>
        protected bool equipAnimDone;
        /// <summary>
        /// When true, Update tries a swing even without the mouse button held.
        /// </summary>
        protected bool queueSwing;

        /// <summary>
        /// Layer filter for both probe rays in Swing.
        /// </summary>
        [SerializeField] protected LayerMask detectionMask;
        protected override void Awake()
        {
            base.Awake();
        }
        #region IEquippable Methods
        /// <summary>
        /// Freezes the physics body, disables the colliders, parents the shovel to the right wrist
        /// at a fixed pose and plays the equip animations. A repeated call returns early. The equip
        /// delay is timed from here, not from Awake.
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
            transform.localEulerAngles = new Vector3(-71.186f, -136.344f, 65.295f);
            transform.localPosition = new Vector3(.1363f, .1573f, -.0164f);

            Singleton<ArmController>.Instance.ShowArms();
            Singleton<ArmController>.Instance.PlayAnimation("Arms_Shovel_Equip", 1f, 0f, true);

            // The hold trigger is sent to all clients, so other players see the pose.
            Singleton<PlayerControl>.Instance.pNetUtils.SendBodyAnimTrigger("Shovel_Hold", RpcTarget.All);

            Invoke("CompleteAnimEquip", 0.5f);
        }
        protected void CompleteAnimEquip()
        {
            equipAnimDone = true;
        }
        /// <summary>
        /// Hides the HUD action text and radial indicator and the arms, then destroys the shovel. A
        /// repeated call returns early.
        /// </summary>
        public void Unequip()
        {
            if (!isEquipped) { return; }
            isEquipped = false;

            Singleton<HUDSystem>.Instance.pActionText.enabled = false;
            Singleton<HUDSystem>.Instance.pRadialIndicator.enabled = false;

            Singleton<ArmController>.Instance.HideArms();

            Destroy(gameObject);
        }
        #endregion

        protected override void Update()
        {
            base.Update();

            // Holding the button makes swings repeat: a new one starts on the first frame after
            // the previous swing clears `isSwinging`.
            if (Input.GetMouseButton(0) || queueSwing)
            {
                if (!isSwinging &&
                    equipAnimDone &&
                    !Singleton<PauseMenu>.Instance.pIsPaused &&
                    !Singleton<Inventory>.Instance.isOpen &&
                    !Singleton<ResearchInterface>.Instance.isOpen &&
                    !Singleton<ObjectInventoryDisplay>.Instance.isOpen)
                {
                    // Start Swing
                    StartCoroutine(Swing());
                }
            }
        }


        protected IEnumerator Swing()
        {
            if (isSwinging) { yield break; }
            isSwinging = true;

            //Play take out animation
            Singleton<ArmController>.Instance.pAnimations["Arms_Shovel_Start"].speed = 1f;
            // Speed 1 and normalizedTime 0 restart the wind-up forward from its first frame, even
            // after a missed swing left it reversed.
            Singleton<ArmController>.Instance.pAnimations["Arms_Shovel_Start"].normalizedTime = 0f;
            Singleton<ArmController>.Instance.PlayAnimation("Arms_Shovel_Start", 1f, 0f, true);
            // The ground is probed only after 0.65 s, once the wind-up has reached the dig pose.
            yield return new WaitForSeconds(.65f);


            bool hitSand = false;


            // The camera's forward direction is rotated 45 degrees about the player body's right
            // axis, so the probe is tilted from where the player looks.
            Vector3 dir = Quaternion.AngleAxis(45f, Singleton<PlayerMovement>.Instance.transform.right) * Singleton<PlayerCamera>.Instance.transform.forward;
            RaycastHit hit;
            if (Physics.Raycast(Singleton<PlayerCamera>.Instance.transform.position,
                                dir,
                                out hit,
                                hitRange,
                                detectionMask))
            {
                // Only terrain counts as sand; hits on other colliders in the mask are treated as
                // misses.
                if (hit.collider is TerrainCollider)
                {
                    hitSand = true;
                    // The sound is played through the audio manager for all clients, with a pitch
                    // between 0.8 and 1.2.
                    Singleton<AudioManager>.Instance.PlayEffectSound(hit.point, "digstart", .05f, Random.Range(0.8f, 1.2f), 1.5f, 30f, RpcTarget.All);
                }
            }

            if (hitSand)
            {
                Singleton<PlayerControl>.Instance.pNetUtils.SendBodyAnimTrigger("Shovel_Use", RpcTarget.All);
            }
            yield return new WaitForSeconds(0.35f);


            // On a miss, the wind-up plays backward at 1.3 times speed. The coroutine then waits
            // until it is back at normalizedTime 0 before allowing a new swing.
            if (!hitSand)
            {
                // Put animation back to before hitting
                Singleton<ArmController>.Instance.pAnimations["Arms_Shovel_Start"].speed = -1.3f;
                Singleton<ArmController>.Instance.pAnimations.Play("Arms_Shovel_Start");

                // Wait for animation to finish
                yield return new WaitUntil(() => Singleton<ArmController>.Instance.pAnimations["Arms_Shovel_Start"].normalizedTime == 0);

                // Enable new swings
                isSwinging = false;
                yield break;
            }


            //Wait for take out animation to finish
            yield return new WaitUntil(() => !Singleton<ArmController>.Instance.pAnimations.IsPlaying("Arms_Shovel_Start"));
            // The dig animation starts only after the wind-up clip has stopped playing.
            Singleton<ArmController>.Instance.PlayAnimation("Arms_Shovel_Use", 1f, 0f, true);
            yield return new WaitForSeconds(.15f);

            Singleton<AudioManager>.Instance.PlayEffectSound(hit.point, "diglift", .15f, Random.Range(0.8f, 1.2f), 1.5f, 30f, RpcTarget.All);

            // The second probe uses a 20-degree tilt instead of 45 to choose where the sand
            // appears.
            Vector3 dir2 = Quaternion.AngleAxis(20f, Singleton<PlayerMovement>.Instance.transform.right) * Singleton<PlayerCamera>.Instance.transform.forward;
            RaycastHit hit2;
            if (Physics.Raycast(Singleton<PlayerCamera>.Instance.transform.position,
                                dir2,
                                out hit2,
                                hitRange,
                                detectionMask))
            {
                // The spawn point is lifted 0.1 along the surface normal; for example, on flat
                // ground with normal (0,1,0) it is 0.1 above the hit.
                Singleton<EffectsManager>.Instance.CreateSandImpactEffects(hit2.point + (hit2.normal.normalized * 0.1f), hit.normal, 1f);

                // The sand unit is created with the surface normal scaled by 150 as its explosion
                // force, which pushes it away from the surface.
                Singleton<StorageUnitManager>.Instance.CreateStorageUnit(
                                    "Components/Sand/Sand", // prefabName
                                    0, // writtenHealth
                                    hit2.point + (hit2.normal.normalized * 0.1f), // position
                                    Quaternion.Euler(hit2.normal), // rotation
                                    Vector3.zero, // velocity
                                    Vector3.zero, // angularVelocity
                                    hit2.normal * 150, // prefabExplosionForce
                                    Vector3.zero, // droppedPosition
                                    false, "");
            }
            else
            {
                // If the second probe misses, the first terrain hit is used for both the effects
                // and the spawned sand.
                Singleton<EffectsManager>.Instance.CreateSandImpactEffects(hit.point + (hit.normal.normalized * 0.1f), hit.normal, 1f);

                Singleton<StorageUnitManager>.Instance.CreateStorageUnit(
                                    "Components/Sand/Sand", // prefabName
                                    0, // writtenHealth
                                    hit.point + (hit.normal.normalized * 0.1f), // position
                                    Quaternion.Euler(hit.normal), // rotation
                                    Vector3.zero, // velocity
                                    Vector3.zero, // angularVelocity
                                    hit.normal * 150, // prefabExplosionForce
                                    Vector3.zero, // droppedPosition
                                    false, "");
            }

            // A 0.75 s pause after the dig before `isSwinging` is cleared; a full successful swing
            // takes at least 1.9 s plus the wait for the wind-up clip.
            yield return new WaitForSeconds(0.75f);

            // Re-enable swing
            isSwinging = false;
        }
    }
}
