/*
 * Runs a held nail gun whose durability doubles as its magazine. Durability goes from 0 to 100 and
 * each shot spends 10, so a full load is ten shots. Equip attaches the gun to the arm rig and
 * starts Equip_Process, which opens input through equipDone. Update then reads mouse and reload
 * input every frame and starts Fire or Reload_Process, remembering one pending action if the gun
 * is busy. Reload_Process and AnimateRadial run side by side over the same 2.45 seconds: one plays
 * the sounds and trades a screw for ammo, the other fills the HUD radial. Meanwhile
 * ProcessAnimEvent creates and removes a hand-held magazine on arm-animation events. Unequip
 * unsubscribes, clears leftovers and destroys the gun.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Game.InventoryFramework;
using Game.Utilities;
using Game.Player;
using Game.EntityFramework;
using Photon.Pun;
using System;
using Game.Interaction;
using Game.Manufacturing;

namespace Game.Equipping
{
    public class NailGun : CraftableObject, IEquippable
    {
        #region VARIABLES

        protected bool isEquipped = false;

        protected float durability = 0;

        public bool pIsEquipped { get { return isEquipped; } }

        /// <summary>
        /// Fire and Reload_Process write through this setter so the inventory item keeps the same
        /// ammo. RefreshAmmoDisplay reads the field directly.
        /// </summary>
        public float pDurability { get { return durability; } set { durability = value; Singleton<InventoryFramework.Inventory>.Instance.equippedItem.SetDurability(value); } }

        public GameObject thirdPersonModelPrefab = null;

        public GameObject thirdPersonModel { get { return thirdPersonModelPrefab; } }

        [Header("NailGun References")]
        [SerializeField]
        protected Animation anim = null;

        [SerializeField]
        protected ParticleSystem barrelSmoke = null;

        [SerializeField]
        protected ParticleSystem shootParticles = null;

        /// <summary>
        /// Expected to hold children named "1" to "10", one per shot.
        /// </summary>
        [SerializeField]
        protected Transform ammoCountContainer = null;

        [SerializeField]
        protected GameObject magazinePrefab = null;

        [SerializeField]
        protected GameObject noAmmoIndicator = null;

        [SerializeField]
        protected GameObject reloadIndicator = null;

        [Header("Audio")]
        [SerializeField]
        protected AudioSource equipSound = null;

        [SerializeField]
        protected AudioSource slideReleaseSound = null;

        [SerializeField]
        protected AudioSource gunShotSound1 = null;

        [SerializeField]
        protected AudioSource gunShotSound2 = null;

        [SerializeField]
        protected AudioSource airReleaseSound = null;

        [SerializeField]
        protected AudioSource triggerPullSound = null;

        [SerializeField]
        protected AudioSource magazineReleaseSound = null;

        [SerializeField]
        protected AudioSource magazineInsertSound = null;

        [SerializeField]
        protected AudioSource boltPullSound = null;

        /// <summary>
        /// True for the 0.27-second window after each shot.
        /// </summary>
        protected bool isFiring = false;

        /// <summary>
        /// Stays false until Equip_Process finishes, which blocks both firing and reloading.
        /// </summary>
        protected bool equipDone = false;

        /// <summary>
        /// queueFire and queueReload remember a press made while busy. Each is set only while the
        /// other is clear, and Fire and Reload_Process clear both, so at most one is pending.
        /// </summary>
        protected bool queueFire = false;

        protected bool reloading = false;

        protected bool queueReload = false;

        private GameObject tempMagazine = null;

        /// <summary>
        /// Fraction from 0 to 1, copied from AnimateRadial so Update can reapply it to the HUD.
        /// </summary>
        private float reloadProgress = 0;

        #endregion

        public virtual void Equip()
        {
            if (isEquipped)
                return;
            isEquipped = true;
            GetComponent<Rigidbody>().useGravity = false;
            GetComponent<Rigidbody>().isKinematic = true;
            Singleton<Building.BuildingSystem>.Instance.DisableObjectColliders(gameObject);
            transform.SetParent(Singleton<AnimationFramework.ArmController>.Instance.pRightWristContainer);
            transform.localEulerAngles = new Vector3(-81.509f, 49.623f, -110.485f);
            transform.localPosition = new Vector3(0.1491f, 0.1546f, -0.033f);

            Singleton<AnimationFramework.ArmController>.Instance.ShowArms();
            Singleton<AnimationFramework.ArmController>.Instance.PlayAnimation("Arms_NailGun_Equip", 1f, 0f, true);
            // Pairs with the removal in Unequip. The arm controller is a singleton that outlives
            // this gun, so without the removal it would keep a handler for a destroyed object.
            Singleton<AnimationFramework.ArmController>.Instance.onArmAnimEvent += ProcessAnimEvent;

            anim.Play("NailGun_Equip");

            Singleton<Player.PlayerControl>.Instance.pNetUtils.SendBodyAnimTrigger("HoldItemBegin", RpcTarget.All);

            StartCoroutine(Equip_Process());
        }

        protected IEnumerator Equip_Process()
        {
            RefreshAmmoDisplay();
            // Sound volumes scale by the effects setting; at 50 this gives 0.025.
            equipSound.volume = 0.05f * Singleton<Game.Settings.SettingsManager>.Instance.effectsVolume / 100f;
            equipSound.Play();
            yield return new WaitForSeconds(0.5f);
            slideReleaseSound.volume = 0.055f * Singleton<Game.Settings.SettingsManager>.Instance.effectsVolume / 100f;
            slideReleaseSound.Play();
            yield return new WaitForSeconds(0.28f);
            // The gun becomes usable 0.78 seconds after Equip.
            equipDone = true;
        }

        public virtual void Unequip()
        {
            if (!isEquipped)
                return;

            isEquipped = false;

            // The temporary magazine is parented under the left wrist rather than this object, so
            // destroying the gun alone would leave it in the hand.
            if(tempMagazine != null)
            {
                Destroy(tempMagazine.gameObject);
                tempMagazine = null;
            }

            Singleton<AnimationFramework.ArmController>.Instance.onArmAnimEvent -= ProcessAnimEvent;
            Singleton<AnimationFramework.ArmController>.Instance.HideArms();

            // Destroying the gun stops AnimateRadial before it can hide the radial, so the radial
            // is hidden here instead.
            if (reloading)
                Singleton<UI.HUDSystem>.Instance.pRadialIndicator.enabled = false;

            Destroy(gameObject);
        }

        protected override void Update()
        {
            base.Update();

            if (durability > 0)
            {
                // The click is blocked while paused, while reloading, or while the inventory,
                // research or object inventory panel is open.
                if ((Input.GetMouseButtonDown(0) || queueFire) && !Singleton<UI.PauseMenu>.Instance.pIsPaused && !Singleton<Inventory>.Instance.isOpen && !reloading && !Singleton<UI.ResearchInterface>.Instance.isOpen && !Singleton<UI.ObjectInventoryDisplay>.Instance.isOpen)
                {
                    // A click during a shot or before equip finishes is queued, and Update fires
                    // it on the first frame both conditions clear.
                    if (!isFiring && equipDone)
                        StartCoroutine(Fire());
                    else
                    {
                        if (!queueReload)
                            queueFire = true;
                    }
                }
            }
            else if(Input.GetMouseButtonDown(0) && !Singleton<UI.PauseMenu>.Instance.pIsPaused && !Singleton<Inventory>.Instance.isOpen && !reloading && !Singleton<AnimationFramework.ArmController>.Instance.pAnimations.isPlaying)
            {
                // With an empty magazine, a click only plays a dry trigger pull. This is skipped
                // while any arm animation is playing, so spam clicks cannot restart it.
                Singleton<AnimationFramework.ArmController>.Instance.PlayAnimation("Arms_NailGun_TriggerPull", 1f, 0f, true);
                triggerPullSound.volume = 0.04f * Singleton<Game.Settings.SettingsManager>.Instance.effectsVolume / 100f;
                triggerPullSound.Play();
            }

            // Reloading is offered only when the magazine is not full, no reload is running and
            // chat is not being typed.
            if(durability < 100 && !Singleton<UI.PauseMenu>.Instance.pIsPaused && !Singleton<Inventory>.Instance.isOpen && !reloading && !Singleton<Game.UI.ChatSystem>.Instance.pIsTyping && equipDone)
            {
                if (Input.GetKeyDown(Singleton<Settings.SettingsManager>.Instance.pKey_Reload) || queueReload)
                {
                    // At least one screw is required; one screw buys one full magazine.
                    if(Singleton<Inventory>.Instance.GetAmountOfObject("Components/Screws/Screws") > 0)
                    {
                        if (!isFiring)
                            StartCoroutine(Reload_Process());
                        else
                        {
                            if (!queueFire)
                                queueReload = true;
                        }
                    }
                }
            }

            // With an empty magazine, shows the reload prompt if screws are available and the
            // no-ammo sign if not. Otherwise both are hidden.
            if(durability == 0 && !reloading)
            {
                if (Singleton<Inventory>.Instance.GetAmountOfObject("Components/Screws/Screws") > 0)
                {
                    reloadIndicator.gameObject.SetActive(true);
                    // The prompt text is the current reload key's name, so it follows key
                    // rebinding.
                    reloadIndicator.transform.Find("Image/Text").GetComponent<Text>().text = Singleton<Settings.SettingsManager>.Instance.pKey_Reload.ToString();
                    noAmmoIndicator.gameObject.SetActive(false);
                }
                else
                {
                    noAmmoIndicator.gameObject.SetActive(true);
                    reloadIndicator.gameObject.SetActive(false);
                }
            }
            else
            {
                noAmmoIndicator.gameObject.SetActive(false);
                reloadIndicator.gameObject.SetActive(false);
            }

            // The radial fill is rewritten every frame from reloadProgress while the inventory is
            // closed.
            if(reloading && !Singleton<Inventory>.Instance.isOpen)
            {
                Singleton<UI.HUDSystem>.Instance.pRadialIndicator.fillAmount = reloadProgress;
            }
        }

        /// <summary>
        /// Arm-animation events are handled only during a reload. The null checks stop a repeated
        /// event from creating a second magazine or destroying one twice.
        /// </summary>
        protected void ProcessAnimEvent(string eventName)
        {
            if (!reloading)
                return;
            if(eventName == "CreateMagazine" && tempMagazine == null)
            {
                tempMagazine = Instantiate(magazinePrefab, Singleton<AnimationFramework.ArmController>.Instance.pleftWristContainer);
            }
            if(eventName == "DestroyMagazine" && tempMagazine != null)
            {
                Destroy(tempMagazine.gameObject);
                tempMagazine = null;
            }
        }

        protected IEnumerator Fire()
        {
            isFiring = true;
            queueFire = false;
            queueReload = false;

            // A shot costs 10, for example 100 to 90, and the setter pushes the new value to the
            // inventory.
            pDurability -= 10;
            RefreshAmmoDisplay();

            #region ANIMATION

            //Begin arm animation

            Singleton<AnimationFramework.ArmController>.Instance.PlayAnimation("Arms_NailGun_Shoot" + UnityEngine.Random.Range(1, 4), 1f, 0f, true);

            //Begin nail gun animation
            anim.Play("NailGun_Shoot");

            //Jolt camera
            Singleton<PlayerCamera>.Instance.PlayAnimation("Camera_NailGunJolt");

            // Stopping with StopEmitting lets earlier smoke fade out while Play starts a fresh
            // puff.
            barrelSmoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            barrelSmoke.Play();

            shootParticles.Play();

            Singleton<Player.PlayerControl>.Instance.pNetUtils.SendBodyAnimTrigger("NailGun_Shoot", RpcTarget.All);

            CreateNail();

            #endregion

            #region SOUND

            //Begin bullet shot sound effect
            float random = UnityEngine.Random.Range(0.8f, 1.1f);
            // All local shot layers share one random pitch between 0.8 and 1.1, so they sound like
            // a single shot.
            gunShotSound1.volume = 0.04f * Singleton<Game.Settings.SettingsManager>.Instance.effectsVolume / 100f;
            gunShotSound1.pitch = random;
            gunShotSound1.Play();

            gunShotSound2.volume = 0.06f * Singleton<Game.Settings.SettingsManager>.Instance.effectsVolume / 100f;
            gunShotSound2.pitch = random;
            gunShotSound2.Play();

            // Other clients hear positional shot sounds. The local player already hears the
            // AudioSources above, hence RpcTarget.Others.
            Singleton<Audio.AudioManager>.Instance.PlayEffectSound(transform.position, "Gun_Bullet_Silencer_Single_01", 0.06f, random, 3f, 100f, RpcTarget.Others);
            Singleton<Audio.AudioManager>.Instance.PlayEffectSound(transform.position, "Handgun_With_Silencer_Single_Shot_02", 0.06f, random, 3f, 100f, RpcTarget.Others);

            airReleaseSound.volume = 0.01f * Singleton<Game.Settings.SettingsManager>.Instance.effectsVolume / 100f;
            airReleaseSound.pitch = random;
            airReleaseSound.Play();
            #endregion

            // A queued shot waits for this 0.27-second lockout to end.
            yield return new WaitForSeconds(0.27f);
            isFiring = false;
        }

        protected void CreateNail()
        {
            // TransformPoint turns an offset in camera space (right, down, forward) into a world
            // spawn point, so the nail leaves near the barrel and travels along the view
            // direction.
            Vector3 position = Singleton<PlayerCamera>.Instance.transform.TransformPoint(0.22f, -0.15f, 0.49f);
            Vector3 direction = Singleton<PlayerCamera>.Instance.transform.forward;

            // The local player's view ID is sent along with the projectile request.
            Singleton<PlayerControl>.Instance.pNetUtils.CreateNailProjectile(position, direction, Singleton<Player.PlayerControl>.Instance.pNetworkedPlayer.photonView.ViewID);
        }

        protected void RefreshAmmoDisplay()
        {
            // Every mark is hidden first, then the first N are shown. For example, durability 70
            // gives (int)(0.7 * 10) = 7 marks, and 35 gives (int)3.5 = 3.
            for(int i = 1; i <= 10; i++)
            {
                ammoCountContainer.Find(i.ToString()).gameObject.SetActive(false);
            }

            int ammoAmount = (int)(((float)durability / 100f) * 10);

            for(int i = 1; i <= ammoAmount; i++)
            {
                ammoCountContainer.Find(i.ToString()).gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// The waits below add up to 0.35 + 0.05 + 1.05 + 0.3 + 0.45 + 0.25 = 2.45 seconds, the
        /// same as AnimateRadial's reloadTime.
        /// </summary>
        protected IEnumerator Reload_Process()
        {
            reloading = true;
            queueReload = false;
            queueFire = false;
            StartCoroutine(AnimateRadial());
            anim.Play("NailGun_Reload");
            Singleton<AnimationFramework.ArmController>.Instance.PlayAnimation("Arms_NailGun_Reload", 1f, 0f, true);
            Singleton<PlayerCamera>.Instance.PlayAnimation("Camera_NailGun_Reload");
            yield return new WaitForSeconds(0.35f);
            boltPullSound.volume = 0.03f * Singleton<Game.Settings.SettingsManager>.Instance.effectsVolume / 100f;
            boltPullSound.Play();
            yield return new WaitForSeconds(0.05f);
            magazineReleaseSound.volume = 0.03f * Singleton<Game.Settings.SettingsManager>.Instance.effectsVolume / 100f;
            magazineReleaseSound.Play();
            yield return new WaitForSeconds(1.05f);
            magazineInsertSound.volume = 0.06f * Singleton<Game.Settings.SettingsManager>.Instance.effectsVolume / 100f;
            magazineInsertSound.Play();
            yield return new WaitForSeconds(0.3f);
            // Screws are checked again 1.75 seconds in, since the inventory may have changed. If
            // none are left, the reload finishes without refilling.
            if (Singleton<InventoryFramework.Inventory>.Instance.GetAmountOfObject("Components/Screws/Screws") > 0)
            {
                Singleton<InventoryFramework.Inventory>.Instance.RemoveAmountOfObject("Components/Screws/Screws", 1);
                // A partly used magazine is reset to full for a single screw.
                pDurability = 100f;
                RefreshAmmoDisplay();
            }
            yield return new WaitForSeconds(0.45f);
            slideReleaseSound.volume = 0.07f * Singleton<Game.Settings.SettingsManager>.Instance.effectsVolume / 100f;
            slideReleaseSound.Play();
            yield return new WaitForSeconds(0.25f);
            reloading = false;
        }

        protected IEnumerator AnimateRadial()
        {
            // Must match the total of Reload_Process's waits so the radial finishes as the reload
            // does.
            float reloadTime = 2.45f;

            float i = 0;
            while (i < reloadTime)
            {
                // Halfway through, at i = 1.225, the fill is 1.225 / 2.45 = 0.5.
                Singleton<UI.HUDSystem>.Instance.pRadialIndicator.fillAmount = i / reloadTime;
                Singleton<UI.HUDSystem>.Instance.pRadialIndicator.enabled = true;
                reloadProgress = i / reloadTime;
                yield return new WaitForEndOfFrame();
                i += Time.deltaTime;
            }

            Singleton<UI.HUDSystem>.Instance.pRadialIndicator.enabled = false;
        }
    }
}
