/*
 * Adds a handheld handbook with a menu of screens. Equip fixes it to the right wrist, turns off
 * physics and collisions, plays animations and sounds, and opens the main screen. Update uses the
 * arrow keys to move selectionIndex over the buttons, and Enter or Right opens the screen for that
 * index from the main screen. Escape or Left returns from a sub-screen to the main screen.
 * UpdateScreen hides all seven screens and then shows the one that matches the index. The
 * selection indicator is moved onto the selected button every frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Photon.Pun;
using Game.Settings;
using Game.Utilities;
using Game.InventoryFramework;
using Game.EntityFramework;
using Game.UI;
using Game.Building;
using Game.AnimationFramework;
using Game.Player;
using UnityEngine.EventSystems;

namespace Game.Equipping {
    public class Handbook : CraftableObject, IEquippable {

        [Header("Audio")]
        [SerializeField] protected AudioSource equipSound;
        [SerializeField] protected AudioSource screenOnSound;
        [SerializeField] protected AudioSource enterSound;
        [SerializeField] protected AudioSource exitSound;

        [Header("References")]
        [SerializeField] protected RectTransform seletionIndicator;
        /// <summary>
        /// Order matters: a button's position in this list is the index passed to UpdateScreen, so
        /// button 0 opens the objects screen and button 5 opens programming2. The list must not be
        /// empty, because the indicator reads buttons[selectionIndex] every frame.
        /// </summary>
        [SerializeField] protected List<Button> buttons = new List<Button>();
        [SerializeField] protected GameObject mainScreen;
        [SerializeField] protected GameObject objectsScreen;
        [SerializeField] protected GameObject craftingScreen;
        [SerializeField] protected GameObject vitalityScreen;
        [SerializeField] protected GameObject programmingScreen;
        [SerializeField] protected GameObject programming1Screen;
        [SerializeField] protected GameObject programming2Screen;

        /// <summary>
        /// Index of the highlighted button, kept between 0 and buttons.Count − 1; it is not reset
        /// on Equip, but each instance is destroyed on Unequip.
        /// </summary>
        protected int selectionIndex = 0;
        private bool isEquipped = false;

        public bool pIsEquipped {
            get {
                return isEquipped;
            }
        }

        protected float durability = 0;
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

        /// <summary>
        /// Guard against repeated calls, then the same held-item setup as other tools. The screen
        /// is reset to the main menu with index −1 before the equip and screen-on sounds play.
        /// </summary>
        public void Equip() {
            if (isEquipped == true) return;
            isEquipped = true;

            //Physics
            GetComponent<Rigidbody>().useGravity = false;
            GetComponent<Rigidbody>().isKinematic = true;

            //Ignore Player Collisions
            Singleton<BuildingSystem>.Instance.DisableObjectColliders(this.gameObject);

            //Parent to Wrist Container
            this.transform.SetParent(Singleton<ArmController>.Instance.pRightWristContainer);
            // The negative x scale mirrors the model along that axis for the wrist pose.
            this.transform.localScale = new Vector3(-0.9f, 0.9f, 0.9f);
            this.transform.localEulerAngles = new Vector3(51.504f, 541.705f, 64.75f);
            this.transform.localPosition = new Vector3(0.0315f, 0.1399f, 0.0392f);

            //Display Arms
            Singleton<ArmController>.Instance.ShowArms();

            //Arms Animations
            Singleton<ArmController>.Instance.pAnimations.Stop();
            Singleton<ArmController>.Instance.PlayAnimation("Arms_BlueprintTool_Equip", 1f, 0, true);

            //Third Person Animation
            Singleton<PlayerControl>.Instance.pNetUtils.SendBodyAnimTrigger("HoldItemBegin", RpcTarget.All);

            //Reset screen
            UpdateScreen(-1);

            //Sound
            equipSound.volume *= Singleton<SettingsManager>.Instance.effectsVolume / 100;
            // Both sounds multiply their own inspector volume instead of setting it, so an
            // inspector volume of 0.5 with effectsVolume 80 plays at 0.4. This happens once per
            // instance, because Equip is guarded and Unequip destroys the object.
            equipSound.Play();
            screenOnSound.volume *= Singleton<SettingsManager>.Instance.effectsVolume / 100;
            screenOnSound.Play();
        }
        /// <summary>
        /// Same teardown as the flashlight: hide the arms and destroy the handbook, so each equip
        /// needs a new instance.
        /// </summary>
        public void Unequip() {
            if (isEquipped == false) return;
            isEquipped = false;

            Singleton<ArmController>.Instance.HideArms();

            //Destroy handbook
            Destroy(this.gameObject);
        }

        protected override void Update() {
            base.Update();

            //Screen selection cursor
            if (Input.GetKeyDown(KeyCode.DownArrow)) {
                // The clamp stops at the ends of the list instead of wrapping; pressing Down on
                // the last of 6 buttons keeps the index at 5.
                selectionIndex = Mathf.Clamp(selectionIndex + 1, 0, buttons.Count - 1);
            }
            if (Input.GetKeyDown(KeyCode.UpArrow)) {
                selectionIndex = Mathf.Clamp(selectionIndex - 1, 0, buttons.Count - 1);
            }

            //Enter
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.RightArrow)) {
                // Entering only works from the main screen, so Enter on a sub-screen does nothing.
                // The enter and exit sounds set an absolute volume from UIVolume, for example 0.05
                // × 100 / 100 = 0.05.
                if (mainScreen.gameObject.activeSelf == true) {
                    enterSound.volume = 0.05f * Singleton<SettingsManager>.Instance.UIVolume / 100;
                    enterSound.Play();
                    UpdateScreen(selectionIndex);
                }
            }
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.LeftArrow)) {
                if (mainScreen.gameObject.activeSelf == false) {
                    // Sets the PauseMenu's flag that a menu has just closed when this Escape or
                    // Left press returns from a sub-screen.
                    Singleton<PauseMenu>.Instance.anyMenuJustClosed = true;
                    exitSound.volume = 0.05f * Singleton<SettingsManager>.Instance.UIVolume / 100;
                    exitSound.Play();
                    UpdateScreen(-1);
                }
            }

            //Update
            UpdateSelectionIndicator();
        }

        /// <summary>
        /// Every screen is turned off first and then at most one is turned on. Index −1 shows the
        /// main screen and 0–5 show the sub-screens in button order. Any other index leaves all
        /// screens hidden.
        /// </summary>
        protected void UpdateScreen(int index) {

            //Disable others screens
            mainScreen.gameObject.SetActive(false);
            objectsScreen.gameObject.SetActive(false);
            craftingScreen.gameObject.SetActive(false);
            vitalityScreen.gameObject.SetActive(false);
            programmingScreen.gameObject.SetActive(false);
            programming1Screen.gameObject.SetActive(false);
            programming2Screen.gameObject.SetActive(false);

            //Enable correct screen
            if(index == -1) {
                mainScreen.gameObject.SetActive(true);
            }

            //Object data screen
            if(index == 0) {
                objectsScreen.gameObject.SetActive(true);
            }

            //Crafting
            if(index == 1) {
                craftingScreen.gameObject.SetActive(true);
            }

            //Vitality
            if (index == 2) {
                vitalityScreen.gameObject.SetActive(true);
            }

            //Programming
            if (index == 3) {
                programmingScreen.gameObject.SetActive(true);
            }
            if (index == 4) {
                programming1Screen.gameObject.SetActive(true);
            }
            if (index == 5) {
                programming2Screen.gameObject.SetActive(true);
            }
        }
        protected void UpdateSelectionIndicator() {
            // Moves the indicator to the selected button's anchored position, which only lines up
            // if the indicator and the buttons share the same parent layout space.
            seletionIndicator.anchoredPosition = buttons[selectionIndex].gameObject.GetComponent<RectTransform>().anchoredPosition;
        }
    }

}
