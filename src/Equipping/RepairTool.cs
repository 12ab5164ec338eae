/*
 * Lets the player repair placed objects by holding the left mouse button while looking at them.
 * Every frame, Update casts a ray from the player camera, up to `range` and filtered by
 * `objectDetectionLayerMask`, to find a PlaceableObject. It then refreshes the name and health
 * texts and an outline tinted by the object's health. While the button is held and no menu is
 * open, it runs the flame, light, sounds and arm animation, and heals a damaged target with sparks
 * at the hit point. On release it reverses the arm animation and stops every effect. Equip parents
 * the tool to the right wrist; Unequip removes the outline and the separately spawned sparks, then
 * destroys the tool.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

using Game.EntityFramework;
using Game.Player;
using Game.AnimationFramework;
using Game.Building;
using Game.Utilities;
using Game.InventoryFramework;
using Game.Settings;
using Game.UI;
using Game.Audio;

using Photon.Pun;

using EPOOutline;
using Game.Effects;

namespace Game.Equipping
{
    public class RepairTool : CraftableObject, IEquippable
    {
        #region IEquippable Properties
        protected bool isEquipped = false;
        protected float durability = 100f;

        public bool pIsEquipped { get => isEquipped; }
        /// <summary>
        /// Setting durability also pushes the value to the inventory's currently equipped item, so
        /// the stored item and this held instance stay in step.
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

        public GameObject thirdPersonModelPrefab;
        public GameObject thirdPersonModel { get => thirdPersonModelPrefab; }
        #endregion

        #region RepairTool Settings
        /// <summary>
        /// The heal amount is multiplied by Time.deltaTime in Update, so it is a per-second rate:
        /// at 50 with a 0.02 s frame, one frame adds 1 health.
        /// </summary>
        [Header("Settings")]
        [SerializeField] protected float healPerSecond = 50f;

        [SerializeField] protected float range = 2.5f;

        /// <summary>
        /// GetHoveredObject and GetRaycastHit both use this mask with the same camera ray and
        /// `range`, so the spark position matches the object being healed.
        /// </summary>
        [SerializeField] protected LayerMask objectDetectionLayerMask;
        #endregion

        #region RepairTool References
        [Header("References")]
        [SerializeField] protected Text objectNameText;
        [SerializeField] protected Text healthText;

        [SerializeField] protected GameObject sparksPrefab;
        #endregion

        #region RepairTool Fields
        [SerializeField] protected Thruster flame;
        [SerializeField] protected Light flameLight;

        [SerializeField] protected AudioSource blowtorchOnSound;
        [SerializeField] protected AudioSource blowtorchLoopSound;
        [SerializeField] protected AudioSource weldSound;
        [SerializeField] protected AudioSource beepSound;
        [SerializeField] protected AudioSource equipSound;

        /// <summary>
        /// Stays false until CompleteAnimEquip runs 0.67 s after Awake, which blocks use during the
        /// equip animation.
        /// </summary>
        private bool equipAnimDone = false;
        /// <summary>
        /// The one object that currently carries an added outline component; UpdateOutlines moves
        /// it so that at most one object is outlined by this tool.
        /// </summary>
        private PlaceableObject outlinedObject;
        /// <summary>
        /// Instantiated without a parent in Awake, so it is not a child of the tool and Unequip
        /// must destroy it on its own.
        /// </summary>
        private ParticleSystem sparks;

        /// <summary>
        /// True while the button is held, so Update can tell the first held frame (ignition sound,
        /// forward arm clip) and the first released frame (reversed arm clip).
        /// </summary>
        private bool repairing;
        #endregion

        protected override void Awake()
        {
            base.Awake();

            sparks = Instantiate(sparksPrefab).GetComponent<ParticleSystem>();

            // Invoked by method name after a fixed delay; until it fires, Update ignores the mouse
            // button.
            Invoke("CompleteAnimEquip", 0.67f);
            StartCoroutine(Flicker());
        }
        /// <summary>
        /// Coroutine that loops until the tool is destroyed, which also stops the coroutine. While
        /// the light is on, it picks an intensity between 5/1.3 (about 3.85) and 5 and a range
        /// between 1/1.1 (about 0.91) and 1. It then waits a random 0.01 to 0.06 s before the next
        /// step.
        /// </summary>
        protected IEnumerator Flicker()
        {
            while (gameObject != null)
            {
                if (flameLight.enabled)
                {
                    float width = 5;
                    float rangeOffset = 1;
                    flameLight.intensity = Random.Range(width / 1.3f, width);
                    flameLight.range = Random.Range(rangeOffset / 1.1f, rangeOffset);
                }
                yield return new WaitForSeconds(Random.Range(0.01f, 0.06f));
            }
        }
        protected void CompleteAnimEquip()
        {
            equipAnimDone = true;
        }
        #region Update Methods
        protected override void Update()
        {
            base.Update();

            // The hovered object is resolved once per frame, so the screen, the outline and the
            // healing all act on the same object.
            PlaceableObject obj = GetHoveredObject();

            UpdateScreen(obj);
            UpdateOutlines(obj);

            // Use requires the equip delay to have passed and the pause menu, inventory, research
            // interface and object inventory display to be closed; otherwise the else branch turns
            // the tool off.
            if (equipAnimDone && Input.GetMouseButton(0) &&
                !Singleton<PauseMenu>.Instance.pIsPaused &&
                !Singleton<Inventory>.Instance.isOpen &&
                !Singleton<ResearchInterface>.Instance.isOpen &&
                !Singleton<ObjectInventoryDisplay>.Instance.isOpen)
            {
                // Flame length 10 while in use and 0 in the else branch shows and hides the flame.
                flame.thrusterLength = 10f;
                flameLight.enabled = true;

                // Runs only on the first held frame, because `repairing` is set to true below.
                if (!repairing)
                {
                    // Each volume is a base level scaled by the effects setting divided by 100;
                    // for example, effectsVolume 50 gives 0.04 * 50 / 100 = 0.02.
                    blowtorchOnSound.volume = (.04f * Singleton<SettingsManager>.Instance.effectsVolume) / 100;
                    blowtorchOnSound.Play();

                    // Speed is set back to 1 because the release branch leaves this clip at -1.
                    Singleton<ArmController>.Instance.pAnimations["Arms_RepairTool_Use"].speed = 1;
                    if (!Singleton<ArmController>.Instance.pAnimations.IsPlaying("Arms_RepairTool_Use"))
                    {
                        Singleton<ArmController>.Instance.pAnimations.Play("Arms_RepairTool_Use");
                    }
                }

                // Once the use clip has finished and is no longer playing, the shake clip is
                // started and restarted for as long as the button is held.
                if (!Singleton<ArmController>.Instance.pAnimations.IsPlaying("Arms_RepairTool_Use") &&
                    !Singleton<ArmController>.Instance.pAnimations.IsPlaying("Arms_RepairTool_Shake"))
                {
                    Singleton<ArmController>.Instance.pAnimations.Play("Arms_RepairTool_Shake");
                }

                blowtorchLoopSound.volume = (.04f * Singleton<SettingsManager>.Instance.effectsVolume) / 100;
                // The loop sound starts only after the one-shot ignition sound has finished.
                if (!blowtorchLoopSound.isPlaying && !blowtorchOnSound.isPlaying)
                {
                    blowtorchLoopSound.Play();
                }

                repairing = true;

                // Healing runs only on a damaged object. With no object, or one already at full
                // health, the flame stays on but the weld sound and sparks are stopped in the else
                // branch.
                if (obj != null && obj.currentHealth < obj.pMaxHealth)
                {
                    obj.ChangeHealth(healPerSecond * Time.deltaTime, true);

                    // The beep plays only on a frame where, after the change, the health exactly
                    // equals the maximum.
                    if (obj.currentHealth == obj.pMaxHealth)
                    {
                        beepSound.volume = (.12f * Singleton<SettingsManager>.Instance.effectsVolume) / 100;
                        beepSound.Play();
                    }

                    weldSound.volume = (.05f * Singleton<SettingsManager>.Instance.effectsVolume) / 100;
                    if (!weldSound.isPlaying)
                    {
                        weldSound.Play();
                    }

                    // The ray is cast again to get the hit point, because GetHoveredObject returns
                    // only the object.
                    RaycastHit hit = GetRaycastHit();

                    sparks.transform.position = hit.point;
                    if (!sparks.isEmitting)
                    {
                        sparks.Play();
                    }

                    return;
                }
                else
                {
                    if (weldSound.isPlaying)
                    {
                        weldSound.Stop();
                    }
                    if (sparks.isEmitting)
                    {
                        sparks.Stop();
                    }
                }
            }
            else
            {
                if (repairing)
                {
                    // With a speed of -1, a clip sitting at normalizedTime 0 has nothing to
                    // rewind, so it is moved to the end before being played backward.
                    if (Singleton<ArmController>.Instance.pAnimations["Arms_RepairTool_Use"].normalizedTime == 0)
                    {
                        Singleton<ArmController>.Instance.pAnimations["Arms_RepairTool_Use"].normalizedTime = 1;
                    }
                    Singleton<ArmController>.Instance.pAnimations["Arms_RepairTool_Use"].speed = -1;
                    if (!Singleton<ArmController>.Instance.pAnimations.IsPlaying("Arms_RepairTool_Use"))
                    {
                        Singleton<ArmController>.Instance.pAnimations.Play("Arms_RepairTool_Use");
                    }
                }

                // These stops run on every frame the tool is not in use, not just on the release
                // frame.
                weldSound.Stop();
                blowtorchLoopSound.Stop();
                repairing = false;

                flame.thrusterLength = 0f;
                flameLight.enabled = false;
                if (sparks.isEmitting)
                {
                    sparks.Stop();
                }
            }
        }
        /// <summary>
        /// Swaps the outline when the hovered object changes: it removes the old component and adds
        /// a new one. It recolors the current outline every frame so the tint follows the health.
        /// </summary>
        protected void UpdateOutlines(PlaceableObject hoveredObj)
        {
            if (hoveredObj != null)
            {
                if (hoveredObj != outlinedObject)
                {
                    if (outlinedObject != null)
                    {
                        RemoveOutlines(outlinedObject);
                        outlinedObject = null;
                    }
                    AddOutlines(hoveredObj);
                    outlinedObject = hoveredObj;
                }

                // The component is present here, because AddOutlines ran on this object when it
                // became `outlinedObject`.
                Outlinable outlineScript = outlinedObject.GetComponent<Outlinable>();

                // The gradient is sampled at the health fraction; for example, 30 of 120 health
                // samples at 0.25.
                Color32 col = Singleton<ObjectHealthDisplay>.Instance.healthNodeColorGradient.Evaluate(hoveredObj.currentHealth / hoveredObj.pMaxHealth);

                outlineScript.OutlineParameters.Color = col;
                // The fill uses the outline's RGB with an alpha of 50 out of 255, so it is a faint
                // tint of the same color.
                outlineScript.OutlineParameters.FillPass.SetColor("_PublicColor", new Color32(col.r, col.g, col.b, 50));
            }
            else
            {
                if (outlinedObject != null)
                {
                    RemoveOutlines(outlinedObject);
                    outlinedObject = null;
                }
            }
        }
        /// <summary>
        /// Updates the tool's screen texts for the hovered object; with no object, it shows a
        /// fallback message and clears the health text.
        /// </summary>
        protected void UpdateScreen(PlaceableObject hoveredObj)
        {
            if (hoveredObj != null)
            {
                // Set object name text
                objectNameText.text = hoveredObj.pEntityName;
                // Set color of health text
                healthText.color = Singleton<ObjectHealthDisplay>.Instance.healthNodeColorGradient.Evaluate(hoveredObj.currentHealth / hoveredObj.pMaxHealth);
                // Set health text depending if it is destroyable or not
                if (hoveredObj.pDestroyableObstacle)
                {
                    // Casting to int truncates, so 99.7 of 100 shows as "99 / 100".
                    healthText.text = ((int)hoveredObj.currentHealth).ToString() + " / " + ((int)hoveredObj.pMaxHealth).ToString();
                }
                else
                {
                    healthText.text = "INVINCIBLE";
                }
            }
            else
            {
                // Set object name text
                objectNameText.text = "No object detected";
                healthText.text = string.Empty;
            }
        }
        #endregion
        #region IEquippable Methods
        /// <summary>
        /// Equip turns the dropped physics object into a held tool. It freezes the rigidbody,
        /// disables the colliders and parents the tool to the right wrist at a fixed pose. It then
        /// starts the equip animations and makes the health display always visible. A repeated call
        /// returns early.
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
            transform.localEulerAngles = new Vector3(10.782f, 28.779f, -93.015f);
            transform.localPosition = new Vector3(.03f, .1199f, .02f);

            Singleton<ArmController>.Instance.ShowArms();
            Singleton<ArmController>.Instance.PlayAnimation("Arms_RepairTool_Equip", 1f, 0f, true);

            // The body trigger is sent to all clients, so other players see the hold pose.
            Singleton<PlayerControl>.Instance.pNetUtils.SendBodyAnimTrigger("HoldItemBegin", RpcTarget.All);

            Singleton<ObjectHealthDisplay>.Instance.alwaysShow = true;

            equipSound.volume = (.05f * Singleton<SettingsManager>.Instance.effectsVolume) / 100;
            equipSound.Play();
        }
        /// <summary>
        /// Undoes the global state that Equip and Update set up (health display, outline, sparks,
        /// arms, HUD), then destroys the tool. A repeated call returns early.
        /// </summary>
        public void Unequip()
        {
            if (!isEquipped) { return; }
            isEquipped = false;

            Singleton<ObjectHealthDisplay>.Instance.alwaysShow = false;

            if (outlinedObject != null)
            {
                RemoveOutlines(outlinedObject);
            }

            // The sparks live outside this object's hierarchy, so destroying the tool would not
            // remove them.
            Destroy(sparks.gameObject);

            Singleton<ArmController>.Instance.HideArms();
            Singleton<HUDSystem>.Instance.pRadialIndicator.fillAmount = 0;
            Singleton<HUDSystem>.Instance.pActionText.enabled = false;

            Destroy(gameObject);
        }
        #endregion

        /// <summary>
        /// Casts from the camera along its forward direction. GetComponentInParent lets a hit on a
        /// child collider resolve to its owning object. A miss, or a hit without that component,
        /// returns null.
        /// </summary>
        protected PlaceableObject GetHoveredObject()
        {
            RaycastHit hit;
            if (Physics.Raycast(Singleton<PlayerCamera>.Instance.transform.position,
                Singleton<PlayerCamera>.Instance.transform.TransformDirection(Vector3.forward),
                out hit,
                range,
                objectDetectionLayerMask))
            {
                if (hit.collider.GetComponentInParent<PlaceableObject>())
                {
                    return hit.collider.GetComponentInParent<PlaceableObject>();
                }
            }
            return null;
        }
        protected void AddOutlines(PlaceableObject obj)
        {
            // Add Repairable object to Outliner
            if (obj.gameObject.GetComponent<Outlinable>() == null)
            {
                // The component is added only when it is missing, so an outline already present on
                // the object is reused.
                obj.gameObject.AddComponent<Outlinable>();
            }

            Outlinable outlineScript = obj.gameObject.GetComponent<Outlinable>();

            // Every child renderer is registered, so multi-part objects are outlined as a whole.
            outlineScript.AddAllChildRenderersToRenderingList(RenderersAddingMode.All);
            outlineScript.OutlineParameters.FillPass.Shader = Resources.Load<Shader>("Easy performant outline/Shaders/Fills/ColorFill");
        }
        /// <summary>
        /// Removes the whole component instead of disabling it, so the next hover runs AddOutlines
        /// again.
        /// </summary>
        protected void RemoveOutlines(PlaceableObject obj)
        {
            if (obj == null)
            {
                return;
            }

            if (obj.GetComponent<Outlinable>() != null)
            {
                Destroy(obj.GetComponent<Outlinable>());
            }
        }
        /// <summary>
        /// Uses the same ray as GetHoveredObject but ignores whether it hit; on a miss the returned
        /// RaycastHit is default, so callers use it only after a successful hover.
        /// </summary>
        protected RaycastHit GetRaycastHit()
        {
            RaycastHit hit;
            Physics.Raycast(Singleton<PlayerCamera>.Instance.transform.position,
                Singleton<PlayerCamera>.Instance.transform.TransformDirection(Vector3.forward),
                out hit,
                range,
                objectDetectionLayerMask);
            return hit;
        }
    }
}
