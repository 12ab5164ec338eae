/*
 * Runs a linear tutorial from stage 0 to stage 16, showing one instruction at a time in an
 * on-screen box. InitializeStage sets the text, layout and event hooks for the stage just entered,
 * and ProgressStage moves forward by one. ProgressStage is called from three sources: per-frame
 * checks in Update that poll the inventory and crafting menu, handlers attached to crafting and
 * building events, and timed coroutines. The drop handler only counts drops and leaves the advance
 * to Update. currentStage is the shared state they all test, and SetStage or the Backspace key can
 * jump to any stage directly.
 */
using Game.Building;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Game.Utilities;
using Game.Settings;
using Game.Crafting;

namespace Game.InventoryFramework
{
    public class TutorialSystem : Singleton<TutorialSystem>
    {
        /// <summary>
        /// Read-only view of the stage index; only SetStage, ProgressStage and the Backspace
        /// shortcut change it.
        /// </summary>
        public int pCurrentStage { get { return currentStage; } }

        #region Fields
        [Header("Tutorial references")]
        [SerializeField]
        protected Text mainText;
        [SerializeField]
        protected Text subText;
        [SerializeField]
        protected GameObject tutorialBox;
        [SerializeField]
        protected GameObject closeInfo;

        /// <summary>
        /// Runs from 0 to 16; 16 is terminal and hides the box.
        /// </summary>
        protected int currentStage = 0;
        /// <summary>
        /// Counts iron ore drops made during stage 11 and is reset when that stage starts; Update
        /// advances once it reaches 1.
        /// </summary>
        protected int ironOreDrops = 0;

        /// <summary>
        /// Handle to the delay coroutine started for stages 0, 1, 14 and 15; DelayedProgression
        /// sets it back to null after its advance.
        /// </summary>
        protected Coroutine delayCoroutine;
        #endregion

        #region Methods
        /// <summary>
        /// Checks are separate ifs in rising stage order, so when one check advances the stage, the
        /// next stage's check runs in the same frame. For example, meeting stage 2's wood and stick
        /// counts moves to 3, and the stage 3 block sets the inventory prompt at once.
        /// </summary>
        protected virtual void Update()
        {
            // Backspace jumps straight to the final stage, which hides the tutorial box.
            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                currentStage = 16;
                InitializeStage(currentStage);
            }

            if (currentStage == 1)
            {
                // Rebuilt every frame so the shown keys follow the current bindings in
                // SettingsManager; InitializeStage gives stage 1 no text of its own.
                SetMainText("Use the <b>" + SettingsManager.Instance.pKey_Forward + "</b>, <b>" + SettingsManager.Instance.pKey_Left + "</b>, <b>" + SettingsManager.Instance.pKey_Back + "</b>, <b>" + SettingsManager.Instance.pKey_Right + "</b> keys to move and the <b>mouse</b> to look around.");
            }

            // Both counts must hold together; for example, 4 wood and 2 sticks keeps the stage at
            // 2.
            if (currentStage == 2 && Inventory.Instance.GetAmountOfObject("Components/Wood/Wood") >= 4
                && Inventory.Instance.GetAmountOfObject("Components/Stick/Stick") >= 3)
            {
                ProgressStage();
            }

            if (currentStage == 3)
            {
                // Stage 3 gets its text only here, since InitializeStage has no branch for it.
                SetMainText("Press <b>" + SettingsManager.Instance.pKey_OpenInv + "</b> to open your inventory.");

                if (Inventory.Instance.isOpen)
                {
                    ProgressStage();
                }
            }

            if (currentStage == 4)
            {
                if (CraftingMenu.Instance.isOpen)
                {
                    ProgressStage();
                }
            }

            if (currentStage == 6)
            {
                // Advances once the crafting menu is closed while the inventory stays open,
                // meaning the player has gone back to the inventory view.
                if (Inventory.Instance.isOpen && !CraftingMenu.Instance.isOpen)
                {
                    ProgressStage();
                }
            }

            if (currentStage == 7)
            {
                if (Inventory.Instance.IsItemInHotbar("Objects/Campfire/Campfire"))
                {
                    ProgressStage();
                }
            }

            if (currentStage == 8)
            {
                // The null check comes first so the asset path comparison never reads a missing
                // item; the inventory must also be closed.
                if (Inventory.Instance.equippedItem != null && !Inventory.Instance.isOpen
                    && Inventory.Instance.equippedItem.objectAssetPath == "Objects/Campfire/Campfire")
                {
                    ProgressStage();
                }
            }

            if (currentStage == 10)
            {
                if (Inventory.Instance.GetAmountOfObject("Components/IronOre/IronOre") >= 1)
                {
                    ProgressStage();
                }
            }

            if (currentStage == 11)
            {
                // CheckDrop raises ironOreDrops, so this stage advances on the next Update after a
                // qualifying drop.
                if (ironOreDrops >= 1)
                {
                    ProgressStage();
                }
            }

            if (currentStage == 12)
            {
                if (Inventory.Instance.GetAmountOfObject("Components/SteelIngot/SteelIngot") >= 1)
                {
                    ProgressStage();
                }
            }
        }

        /// <summary>
        /// Every entry first restores a default layout: box shown, sub text hidden, main text's
        /// bottom offset at 0 and close hint shown. Each branch then changes only what its stage
        /// needs. Event-driven stages subscribe here and the following stage unsubscribes, so when
        /// stages are entered one by one a handler is attached only while its stage is current.
        /// </summary>
        protected void InitializeStage(int stage)
        {
            tutorialBox.gameObject.SetActive(true);
            subText.gameObject.SetActive(false);
            mainText.rectTransform.offsetMin = new Vector2(mainText.rectTransform.offsetMin.x, 0);
            closeInfo.gameObject.SetActive(true);

            if (stage == 0)
            {
                SetMainText("Welcome to Mechanica");
                // Lifts the main text's bottom edge by 10 units while the sub text is shown.
                mainText.rectTransform.offsetMin = new Vector2(mainText.rectTransform.offsetMin.x, 10);
                subText.gameObject.SetActive(true);
                // The welcome screen has no prompt to satisfy; it moves to stage 1 after 20
                // seconds.
                delayCoroutine = StartCoroutine(DelayedProgression(20f));
                closeInfo.gameObject.SetActive(false);
            }
            else if (stage == 1)
            {
                delayCoroutine = StartCoroutine(DelayedProgression(8f));
            }
            else if (stage == 2)
            {
                SetMainText("Find a nearby tree and press the <b>left mouse button</b> to punch it until it falls. Then gather at least <b>4 wood</b> and <b>3 sticks</b> from it.");
            }
            else if (stage == 4)
            {
                SetMainText("Click on <b>'crafting'</b> to open the crafting menu.");
            }
            else if (stage == 5)
            {
                SetMainText("Click on the <b>tools tab</b> (second from the left) and then click on <b>'campfire'</b> to craft a campfire with the wood and sticks you just gathered.");
                // CheckCraft is attached on entering stages 5 and 13 and removed on entering 6 and
                // 14 respectively.
                CraftingMenu.Instance.onItemCrafted += CheckCraft;
            }
            else if (stage == 6)
            {
                CraftingMenu.Instance.onItemCrafted -= CheckCraft;
                SetMainText("Click on <b>'inventory'</b> to return to your inventory.");
            }
            else if (stage == 7)
            {
                SetMainText("<b>Click and drag</b> or <b>shift-click</b> on the campfire to move it to your <b>hotbar</b> at the bottom of the screen.");
            }
            else if (stage == 8)
            {
                SetMainText("Close your inventory and use the <b>number keys</b> or <b>scroll wheel</b> to equip the campfire.");
            }
            else if (stage == 9)
            {
                SetMainText("Use the <b>left mouse button</b> to place the campfire down. This will act as a temporary method of smelting ores until you can build a furnace.");
                // CheckBuild is attached only for stage 9 and removed on entering stage 10.
                BuildingSystem.Instance.onObjectBuilt += CheckBuild;
            }
            else if (stage == 10)
            {
                BuildingSystem.Instance.onObjectBuilt -= CheckBuild;
                SetMainText("Find a nearby <b>iron ore source</b> and punch it until it drops iron ore. Iron ore sources are the blueish-gray patches on the ground.");
            }
            else if (stage == 11)
            {
                SetMainText("Return to your campfire, press <b>" + SettingsManager.Instance.pKey_Interact + "</b> to light it and then press <b>" 
                    + SettingsManager.Instance.pKey_DropItem + "</b> with the iron ore equipped to throw it into the fire.");
                // Reset on each entry, so a count left from an earlier pass through stage 11
                // cannot advance it at once.
                ironOreDrops = 0;
                Inventory.Instance.onItemDropped += CheckDrop;
            }
            else if (stage == 12)
            {
                Inventory.Instance.onItemDropped -= CheckDrop;
                SetMainText("Wait for the iron ore to smelt into a <b>steel ingot</b> and then pick it up.");
                
            }
            else if (stage == 13)
            {
                SetMainText("Open the <b>crafting menu</b> again and navigate to the <b>'tools'</b> tab. Click on the 'pickaxe' entry to craft a pickaxe. This will allow you mine ores faster.");
                CraftingMenu.Instance.onItemCrafted += CheckCraft;
            }
            else if (stage == 14)
            {
                CraftingMenu.Instance.onItemCrafted -= CheckCraft;
                SetMainText("Continue gathering resources to craft and build more objects. Remember to keep your <b>coolant</b> and <b>power</b> levels up by crafting <b>coolant shots</b> and <b>power shots</b>.");
                // The last two stages are informational and advance on timers: 12 seconds here,
                // then 8 seconds at stage 15, reaching 16.
                delayCoroutine = StartCoroutine(DelayedProgression(12f));
            }
            else if (stage == 15)
            {
                SetMainText("You may also want to be cautious of the less-than-friendly robots that inhabit this wasteland...");
                delayCoroutine = StartCoroutine(DelayedProgression(8f));
            }
            else if (stage == 16)
            {
                // Terminal stage: only the box is hidden, and later ProgressStage calls do
                // nothing.
                tutorialBox.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Advances by exactly one stage and sets it up. Stage 16 is a ceiling, so a late timer or
        /// event at the end cannot push the index past 16.
        /// </summary>
        protected void ProgressStage()
        {
            if (currentStage == 16)
            {
                return;
            }

            currentStage++;
            InitializeStage(currentStage);
        }

        /// <summary>
        /// Handles crafting events for two stages: the campfire at stage 5 and the pickaxe at stage
        /// 13; other items and stages are ignored.
        /// </summary>
        protected void CheckCraft(string assetPath)
        {
            if (currentStage == 5)
            {
                if (assetPath == "Objects/Campfire/Campfire")
                {
                    ProgressStage();
                }
            }  
            else if (currentStage == 13)
            {
                if (assetPath == "Tools/Pickaxe/Pickaxe")
                {
                    ProgressStage();
                }
            }
        }

        /// <summary>
        /// Compares the built object's name rather than an asset path; only "Campfire" at stage 9
        /// advances.
        /// </summary>
        protected void CheckBuild(string objectName)
        {
            if (currentStage == 9)
            {
                if (objectName == "Campfire")
                {
                    ProgressStage();
                }
            }
        }

        /// <summary>
        /// Only counts; the advance happens in Update's stage 11 check.
        /// </summary>
        protected void CheckDrop(string assetPath)
        {
            if (currentStage == 11)
            {
                if (assetPath == "Components/IronOre/IronOre")
                {
                    ironOreDrops++;
                }
            }
        }

        /// <summary>
        /// Waits the given seconds of scaled game time, then advances from whatever stage is
        /// current at that moment, which need not be the stage that started the wait.
        /// </summary>
        protected IEnumerator DelayedProgression(float delayTime)
        {
            yield return new WaitForSeconds(delayTime);
            ProgressStage();
            delayCoroutine = null;
        }

        protected void SetMainText(string newText)
        {
            mainText.text = newText;
        }

        /// <summary>
        /// Jumps to any stage without passing through the ones between, running only the target
        /// stage's setup. A value outside 0 to 16 matches no branch and just shows the default
        /// layout.
        /// </summary>
        public void SetStage(int newStage)
        {
            currentStage = newStage;

            InitializeStage(currentStage);
        }
        #endregion
    }
}
