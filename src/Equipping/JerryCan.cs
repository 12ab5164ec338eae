/*
 * Lets the player pour fuel from a held can into the fuel tank under the cursor. Equip pins the
 * object to the arm rig, and Start unlocks use after 0.35 seconds. Update then starts the
 * RefillTank coroutine when the interact key is pressed over a NewFuelTank. The coroutine shows a
 * growing preview on the tank, commits the fuel, lowers the equipped inventory item's amount by
 * one and re-equips. CancelPour is reached from the tank's interactEnd event or from
 * CheckEndConditions, and it rolls the preview back. isPouring, currentFuelTank and pourCoroutine
 * are set and cleared together on both paths.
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
    public class JerryCan : CraftableObject, IEquippable
    {
        /// <summary>
        /// Fuel added to the tank by one completed pour, and the ceiling the preview ramp climbs
        /// to.
        /// </summary>
        [SerializeField]
        protected float fillAmount = 50f;

        protected bool isEquipped = false;

        protected bool equipAnimDone = false;

        protected float durability = 0;

        [SerializeField]
        protected AudioSource pourSound = null;

        public bool pIsEquipped { get { return isEquipped; } }

        /// <summary>
        /// The setter also writes to the inventory's equipped item, so it assumes an equipped item
        /// exists whenever it is assigned.
        /// </summary>
        public float pDurability { get { return durability; } set { durability = value; Singleton<Inventory>.Instance.equippedItem.SetDurability(value); } }

        public GameObject thirdPersonModelPrefab = null;

        public GameObject thirdPersonModel { get { return thirdPersonModelPrefab; } }

        protected bool isPouring;

        public bool pIsPouring { get { return isPouring; } }

        protected Coroutine pourCoroutine;

        /// <summary>
        /// Tank of the pour in progress, or null when idle. CancelPour treats null as "nothing to
        /// cancel".
        /// </summary>
        protected NewFuelTank currentFuelTank = null;

        protected override void Awake()
        {
            base.Awake();
        }

        protected override void Start()
        {
            base.Start();
            // Until this delayed call sets equipAnimDone, Update ignores the interact key.
            Invoke("CompleteAnimEquip", 0.35f);
        }

        protected void CompleteAnimEquip()
        {
            equipAnimDone = true;
        }

        protected override void Update()
        {
            base.Update();

            // A press counts only over an object carrying a NewFuelTank, and only when no pour is
            // running, so repeated presses cannot start overlapping coroutines.
            if (Input.GetKeyDown(Singleton<Settings.SettingsManager>.Instance.pKey_Interact) && Singleton<InteractionManager>.Instance.pHoveredInteractableObject != null && !isPouring && equipAnimDone && Singleton<InteractionManager>.Instance.pHoveredInteractableObject.gameObject.GetComponent<NewFuelTank>() != null)
            {
                isPouring = true;
                currentFuelTank = Singleton<InteractionManager>.Instance.pHoveredInteractableObject.gameObject.GetComponent<NewFuelTank>();
                pourCoroutine = StartCoroutine(RefillTank(currentFuelTank));
            }
        }

        public void Equip()
        {
            if (isEquipped)
                return;

            isEquipped = true;
            // Gravity off, kinematic and colliders disabled keep the held can from falling or
            // pushing the player. The fixed local pose below is relative to the wrist, and the
            // negative x scale mirrors the model.
            GetComponent<Rigidbody>().useGravity = false;
            GetComponent<Rigidbody>().isKinematic = true;
            Singleton<Building.BuildingSystem>.Instance.DisableObjectColliders(gameObject);
            transform.SetParent(Singleton<AnimationFramework.ArmController>.Instance.pRightWristContainer);
            transform.localScale = new Vector3(-1f, 1f, 1f);
            transform.localEulerAngles = new Vector3(-4.214f, 209.381f, 110.305f);
            transform.localPosition = new Vector3(-0.0218f, 0.3642f, 0.0779f);

            Singleton<AnimationFramework.ArmController>.Instance.ShowArms();
            Singleton<AnimationFramework.ArmController>.Instance.PlayAnimation("Arms_Jerrycan_Equip", 1f, 0f, true);

            Singleton<Player.PlayerControl>.Instance.pNetUtils.SendBodyAnimTrigger("JerryCan_Hold", RpcTarget.All);
        }

        public void Unequip()
        {
            if (!isEquipped)
                return;

            isEquipped = false;

            // The pour is cancelled before destruction because destroying the object stops the
            // coroutine without closing the cap or clearing the preview.
            if (isPouring)
            {
                CancelPour();
            }

            Singleton<AnimationFramework.ArmController>.Instance.HideArms();
            Destroy(gameObject);
        }

        protected IEnumerator RefillTank(NewFuelTank ft)
        {
            isPouring = true;
            // Ending the interaction on the tank cancels the pour through this handler.
            ft.interactEnd += CancelPour;
            float fillTime = 1.5f;

            // The clip's speed and time are reset because CancelPour may have left it playing
            // backwards.
            Singleton<AnimationFramework.ArmController>.Instance.pAnimations["Jerrycan_Pour"].speed = 1f;
            Singleton<AnimationFramework.ArmController>.Instance.pAnimations["Jerrycan_Pour"].normalizedTime = 0f;
            Singleton<AnimationFramework.ArmController>.Instance.PlayAnimation("Jerrycan_Pour", 1f, 0f, true);

            Singleton<Player.PlayerControl>.Instance.pNetUtils.SendBodyAnimTrigger("JerryCan_Use", RpcTarget.All);

            ft.SetCapOpen(true);

            float i = 0f;

            // The 0.15-second lead-in before the sound still checks each frame whether the pour
            // must end.
            while (i < 0.15f)
            {
                CheckEndConditions(ft);
                if (!isPouring)
                    yield break;
                yield return new WaitForEndOfFrame();
                i += Time.deltaTime;
            }

            // Scales by the effects setting; at 100 the volume is 0.015, at 50 it is 0.0075.
            pourSound.volume = 0.015f * Singleton<Game.Settings.SettingsManager>.Instance.effectsVolume / 100f;
            pourSound.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
            pourSound.Play();

            i = 0f;

            // The ramp lasts fillTime - 0.3 = 1.2 seconds. With fillAmount 50, at i = 0.6 the
            // preview is 0.6 / 1.2 * 50 = 25.
            while (i < fillTime - 0.3f)
            {
                CheckEndConditions(ft);
                if (!isPouring)
                    yield break;
                ft.SetTempExtraAmount(i / (fillTime - 0.3f) * fillAmount);
                yield return new WaitForEndOfFrame();
                i += Time.deltaTime;
            }

            ft.interactEnd -= CancelPour;
            ft.SetCapOpen(false);

            if (ft != null)
                ft.ChangeAmount(fillAmount, true);
            else
            {
                //Refresh equipped item
                Singleton<Inventory>.Instance.equippedItem.Unequip();
                Singleton<Inventory>.Instance.equippedItem.Equip();
                yield break;
            }

            // One can is used up per completed pour.
            Singleton<Inventory>.Instance.equippedItem.ChangeAmount(-1);

            i = 0f;

            // A 0.15-second tail keeps isPouring true, so Update cannot start another pour at
            // once.
            while (i < 0.15f)
            {
                yield return new WaitForEndOfFrame();
                i += Time.deltaTime;
            }

            pourCoroutine = null;
            currentFuelTank = null;
            isPouring = false;

            // Unequip followed by Equip rebuilds the held object from the inventory after its
            // amount changed.
            if (Singleton<Inventory>.Instance.equippedItem != null)
            {
                Singleton<Inventory>.Instance.equippedItem.Unequip();
                Singleton<Inventory>.Instance.equippedItem.Equip();
            }
        }

        /// <summary>
        /// Ends the pour when the tank has been destroyed or is exactly at maxFill.
        /// </summary>
        protected void CheckEndConditions(NewFuelTank ft)
        {
            if (ft == null)
            {
                CancelPour();
                return;
            }

            if (ft.pCurrentFill == NewFuelTank.maxFill)
            {
                CancelPour();
                return;
            }
        }

        protected void CancelPour()
        {
            // ReferenceEquals skips Unity's overloaded null check. It returns only when no pour
            // was recorded, so a destroyed tank still reaches the sound and coroutine cleanup.
            if (ReferenceEquals(currentFuelTank, null))
                return;

            // The negative speed plays the pour clip backwards at double speed.
            Singleton<AnimationFramework.ArmController>.Instance.pAnimations["Jerrycan_Pour"].speed = -2f;
            pourSound.Stop();
            // When reached from CheckEndConditions inside the coroutine, the coroutine also exits
            // on its own through the isPouring check that follows.
            if (pourCoroutine != null)
                StopCoroutine(pourCoroutine);
            // This Unity null check skips the tank calls if the tank object is already destroyed.
            if (currentFuelTank != null)
            {
                currentFuelTank.SetCapOpen(false);
                currentFuelTank.SetTempExtraAmount(0f);
            }
            pourCoroutine = null;
            currentFuelTank = null;
            isPouring = false;
        }
    }
}
