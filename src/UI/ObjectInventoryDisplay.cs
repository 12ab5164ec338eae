/*
 * Shows a world object's inventory as a modal panel of input slots, one fuel area (coal slot,
 * petrol tank or battery port) and output slots, and keeps it updated while open. Open stores the
 * inventory, takes mouse and movement control from the player, builds slot objects with SetupUI
 * and fills them with item visuals with SetupItemUI. Update then refreshes the progress, fuel and
 * battery readouts each frame and handles the keys that close the panel. Close gives control back
 * and destroys everything SetupUI created. A grid of recipe buttons can be toggled over the first
 * output slot to pick what it produces.
 */
using Game.EntityFramework;
using Game.Manufacturing;
using Game.Power;
using Game.InventoryFramework;
using Game.Settings;
using Game.Utilities;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Game.Player;

namespace Game.UI
{
    public class ObjectInventoryDisplay : Singleton<ObjectInventoryDisplay>
    {
        [Header("References")]
        [SerializeField] protected Canvas canvas;
        [SerializeField] protected Text titleText;
        [SerializeField] protected RectTransform inputsContainer;
        [SerializeField] protected RectTransform fuelContainer;
        [SerializeField] protected RectTransform outputsContainer;
        [SerializeField] protected RectTransform progressContainer;
        [SerializeField] protected RectTransform content;
        [SerializeField] protected Slider progressSlider;
        public RectTransform mainRect;
        public GraphicRaycaster raycaster;
        [SerializeField] protected GameObject outputOptionButtonPrefab;
        [SerializeField] protected List<Image> batteryImages = new List<Image>();
        [SerializeField] protected List<Slider> batterySliders = new List<Slider>();
        [SerializeField] protected Slider liquidFuelSlider;
        [SerializeField] protected Text liquidAmountText;
        [SerializeField] protected GameObject batteryContainer;
        [SerializeField] protected Text fuelHeaderText;

        [Header("Settings")]
        [SerializeField] protected Gradient liquidFuelSliderColor;

        [Header("Prefabs")]
        [SerializeField] protected GameObject slotPrefab;

        /// <summary>
        /// Set once the interact key has been released after opening, so the press that opened the
        /// panel cannot also close it.
        /// </summary>
        protected bool interactReleased = false;
        /// <summary>
        /// True from the frame's Update that closed the panel by the interact key until LateUpdate;
        /// Open refuses while it is set, so that same press cannot reopen a panel.
        /// </summary>
        protected bool justClosed = false;

        public bool isOpen { get; protected set; }
        public bool pJustClosed { get { return justClosed; } }
        public ObjectInventory inventory { get; protected set; }
        /// <summary>
        /// Index-for-index with inventory.pInputSlots; GetItemContainer and SetupItemUI rely on
        /// this pairing.
        /// </summary>
        protected List<RectTransform> inputSlots = new List<RectTransform>();
        protected List<RectTransform> outputSlots = new List<RectTransform>();
        protected RectTransform fuelSlot;
        protected Slider remainingFuelSlider;
        /// <summary>
        /// Non-null only while the recipe option buttons are shown.
        /// </summary>
        protected RectTransform outputOptionsContainer;

        protected override void Awake()
        {
            base.Awake();

            isOpen = false;
            inventory = null;
            // The panel stays hidden until Open enables the canvas.
            canvas.enabled = false;
        }

        protected virtual void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape) && isOpen)
            {
                PauseMenu.Instance.anyMenuJustClosed = true;
                Close();
            }

            if (Input.GetKeyUp(SettingsManager.Instance.pKey_Interact) && isOpen && !interactReleased)
            {
                interactReleased = true;
            }

            // Ignored while chat is typing, so typing the interact key into chat does not close
            // the panel.
            if (Input.GetKeyDown(SettingsManager.Instance.pKey_Interact) && isOpen && !ChatSystem.Instance.pIsTyping && interactReleased)
            {
                justClosed = true;
                Close();
            }

            if (isOpen && inventory != null)
            {
                if (progressSlider.gameObject.activeSelf)
                {
                    // Progress is divided by 100, so a progress of 50 gives a slider value of 0.5.
                    progressSlider.value = inventory.progress / 100f;
                }

                // Only set when a coal fuel slot was built; the bar hides itself once the active
                // fuel reaches zero.
                if (remainingFuelSlider != null)
                {
                    if (inventory.activeFuelRemaining > 0f)
                    {
                        remainingFuelSlider.value = inventory.activeFuelRemaining / 100f;
                        remainingFuelSlider.gameObject.SetActive(true);
                    }
                    else
                    {
                        remainingFuelSlider.gameObject.SetActive(false);
                    }
                }

                if (liquidFuelSlider != null)
                {
                    // The tank reading is divided by 50 for both the fill and the gradient colour,
                    // so 25 litres shows a half bar; the label turns red at zero and is formatted
                    // to one decimal place, e.g. 12.34 shows as "12.3L".
                    liquidFuelSlider.value = inventory.activeFuelRemaining / 50f;
                    liquidFuelSlider.fillRect.GetComponent<Image>().color = liquidFuelSliderColor.Evaluate(inventory.activeFuelRemaining / 50f);

                    if (inventory.activeFuelRemaining > 0f)
                    {
                        liquidAmountText.color = new Color32(255, 255, 255, 255);
                    }
                    else
                    {
                        liquidAmountText.color = new Color32(210, 80, 80, 255);
                    }

                    liquidAmountText.text = inventory.activeFuelRemaining.ToString("0.0") + "L";
                }

                if (batteryContainer.activeSelf)
                {
                    // One image and one slider per charge slot, so batteryImages and
                    // batterySliders need at least as many entries as pSlotCharge; an empty slot
                    // is greyed and each bar shows charge as a fraction of
                    // BatteryPort.FULL_CHARGE.
                    for (int i = 0; i < inventory.pBatteryPort.pSlotCharge.Count; i++)
                    {
                        if (inventory.pBatteryPort.pSlotCharge[i] > 0f)
                        {
                            batteryImages[i].color = Color.white;
                        }
                        else
                        {
                            batteryImages[i].color = Color.grey;
                        }

                        batterySliders[i].value = inventory.pBatteryPort.pSlotCharge[i] / BatteryPort.FULL_CHARGE;
                    }
                }
                // The recipe buttons are dropped as soon as the first output slot holds at least
                // one item.
                if (outputOptionsContainer != null && inventory.pOutputSlots[0].storedItem != null && inventory.pOutputSlots[0].storedItem.amount > 0)
                {
                    RemoveOutputOptionButtons();
                }
            }
        }

        protected virtual void LateUpdate()
        {
            justClosed = false;
        }

        /// <summary>
        /// Does nothing if already open or if the interact key closed the panel earlier this frame.
        /// </summary>
        public void Open(ObjectInventory inv)
        {
            if (isOpen || justClosed)
            {
                return;
            }

            inventory = inv;
            isOpen = true;
            interactReleased = false;
            titleText.text = inv.GetComponent<PlaceableObject>().pEntityName;

            PlayerMovement.Instance.canMove = false;
            PlayerMovement.Instance.canJump = false;
            PlayerCamera.Instance.canLook = false;
            HUDSystem.Instance.pCrosshairIsActive = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // SetupUI must run first: SetupItemUI parents item visuals under the slot objects it
            // creates.
            SetupUI();
            SetupItemUI();

            if (progressSlider.gameObject.activeSelf)
            {
                progressSlider.value = inventory.progress / 100f;
            }

            // The scale from settings is applied before the canvas is shown.
            canvas.scaleFactor = SettingsManager.Instance.canvasScale;
            canvas.enabled = true;
        }

        /// <summary>
        /// Creates one slot object per input and output slot, links each to its slot class and the
        /// shared hover and lookup tables, then lays the containers out side by side. Slots in a
        /// row are centred on the container: with slotWidth 50 and three slots the row is 150 wide
        /// and the slots sit at x = -50, 0 and 50.
        /// </summary>
        protected void SetupUI()
        {
            float inputsWidth = (float)inventory.pInputSlots.Count * Inventory.Instance.slotWidth;
            if (inventory.pInputSlots.Count > 0)
            {
                for (int i = 0; i < inventory.pInputSlots.Count; i++)
                {
                    RectTransform rect = Instantiate(slotPrefab, inputsContainer).GetComponent<RectTransform>();
                    rect.sizeDelta = new Vector2(Inventory.Instance.slotWidth, Inventory.Instance.slotWidth);

                    inventory.pInputSlots[i].slotRect = rect;
                    inventory.pInputSlots[i].UICreated();
                    Inventory.Instance.itemSlotRectToClass.Add(rect, inventory.pInputSlots[i]);
                    Inventory.Instance.AddHoverableElement(rect);

                    float startX = (-inputsWidth / 2f) + (Inventory.Instance.slotWidth / 2f) + (Inventory.Instance.slotWidth * i);
                    rect.anchoredPosition = new Vector2(startX, 0f);

                    inputSlots.Add(rect);
                }

                inputsContainer.gameObject.SetActive(true);
            }
            else
            {
                inputsContainer.gameObject.SetActive(false);
            }

            batteryContainer.gameObject.SetActive(false);

            float fuelWidth = 0f;
            // Only one fuel kind is shown, chosen in this order: coal slot, petrol tank, battery
            // port; with none the fuel area is hidden.
            if (inventory.pFuelSlot != null)
            {
                RectTransform rect = Instantiate(slotPrefab, fuelContainer).GetComponent<RectTransform>();
                rect.sizeDelta = new Vector2(Inventory.Instance.slotWidth, Inventory.Instance.slotWidth);

                // The slot prefab instance must contain a child named "RemainingFuelSlider".
                remainingFuelSlider = rect.Find("RemainingFuelSlider").GetComponent<Slider>();

                Inventory.Instance.itemSlotRectToClass.Add(rect, inventory.pFuelSlot);
                Inventory.Instance.AddHoverableElement(rect);

                inventory.pFuelSlot.slotRect = rect;
                inventory.pFuelSlot.UICreated();

                fuelWidth = Inventory.Instance.slotWidth;
                liquidFuelSlider.transform.parent.gameObject.SetActive(false);

                fuelContainer.gameObject.SetActive(true);
                fuelHeaderText.text = "Coal";

                fuelSlot = rect;
            }
            else if (inventory.pFuelTank != null)
            {
                liquidFuelSlider.transform.parent.gameObject.SetActive(true);
                fuelWidth = Inventory.Instance.slotWidth;
                liquidFuelSlider.value = inventory.activeFuelRemaining / 50f;
                liquidFuelSlider.fillRect.GetComponent<Image>().color = liquidFuelSliderColor.Evaluate(inventory.activeFuelRemaining / 50f);

                if (inventory.activeFuelRemaining > 0f)
                {
                    liquidAmountText.color = new Color32(255, 255, 255, 255);
                }
                else
                {
                    liquidAmountText.color = new Color32(210, 80, 80, 255);
                }

                liquidAmountText.text = inventory.activeFuelRemaining.ToString("0.0") + "L";

                fuelContainer.gameObject.SetActive(true);
                fuelHeaderText.text = "Petrol";
            }
            else if (inventory.pBatteryPort != null)
            {
                liquidFuelSlider.transform.parent.gameObject.SetActive(false);
                fuelWidth = Inventory.Instance.slotWidth;

                batteryContainer.gameObject.SetActive(true);
                fuelContainer.gameObject.SetActive(true);

                fuelHeaderText.text = "Batteries";

                // With four charge slots the first two images move up to 32.5 and 11 and all four
                // are shown; any other count shows only the first two, at 11 and -11.
                if (inventory.pBatteryPort.pSlotCharge.Count == 4)
                {
                    batteryImages[0].rectTransform.anchoredPosition = new Vector2(0f, 32.5f);
                    batteryImages[1].rectTransform.anchoredPosition = new Vector2(0f, 11f);
                    batteryImages[2].gameObject.SetActive(true);
                    batteryImages[3].gameObject.SetActive(true);
                }
                else
                {
                    batteryImages[0].rectTransform.anchoredPosition = new Vector2(0f, 11f);
                    batteryImages[1].rectTransform.anchoredPosition = new Vector2(0f, -11f);
                    batteryImages[2].gameObject.SetActive(false);
                    batteryImages[3].gameObject.SetActive(false);
                }
            }
            else
            {
                fuelContainer.gameObject.SetActive(false);
            }

            float outputsWidth = inventory.pOutputSlots.Count * Inventory.Instance.slotWidth;
            if (inventory.pOutputSlots.Count > 0)
            {
                for (int i = 0; i < inventory.pOutputSlots.Count; i++)
                {
                    RectTransform rect = Instantiate(slotPrefab, outputsContainer).GetComponent<RectTransform>();
                    rect.sizeDelta = new Vector2(Inventory.Instance.slotWidth, Inventory.Instance.slotWidth);

                    inventory.pOutputSlots[i].slotRect = rect;
                    inventory.pOutputSlots[i].UICreated();
                    Inventory.Instance.itemSlotRectToClass.Add(rect, inventory.pOutputSlots[i]);
                    Inventory.Instance.AddHoverableElement(rect);

                    float startX = (-outputsWidth / 2f) + (Inventory.Instance.slotWidth / 2f) + (Inventory.Instance.slotWidth * i);
                    rect.anchoredPosition = new Vector2(startX, 0f);

                    outputSlots.Add(rect);
                }

                outputsContainer.gameObject.SetActive(true);
            }
            else
            {
                outputsContainer.gameObject.SetActive(false);
            }

            if (inventory.pHasProgress)
            {
                progressContainer.gameObject.SetActive(true);
            }
            else
            {
                progressContainer.gameObject.SetActive(false);
            }

            // The three containers' bottom offset is 40 when the progress row is visible and 10
            // otherwise.
            if (progressContainer.gameObject.activeSelf)
            {
                inputsContainer.offsetMin = new Vector2(inputsContainer.anchorMin.x, 40f);
                fuelContainer.offsetMin = new Vector2(fuelContainer.anchorMin.x, 40f);
                outputsContainer.offsetMin = new Vector2(outputsContainer.anchorMin.x, 40f);
            }
            else
            {
                inputsContainer.offsetMin = new Vector2(inputsContainer.anchorMin.x, 10f);
                fuelContainer.offsetMin = new Vector2(fuelContainer.anchorMin.x, 10f);
                outputsContainer.offsetMin = new Vector2(outputsContainer.anchorMin.x, 10f);
            }

            // Each shown area gets three quarters of a slot of padding. With slotWidth 50, three
            // inputs, a fuel area and one output, the widths are 187.5, 87.5 and 87.5, total
            // 362.5, putting the container centres at x = -87.5, 50 and 137.5.
            if (inputsWidth > 0f) { inputsWidth += Inventory.Instance.slotWidth * 0.75f; }
            if (fuelWidth > 0f) { fuelWidth += Inventory.Instance.slotWidth * 0.75f; }
            if (outputsWidth > 0f) { outputsWidth += Inventory.Instance.slotWidth * 0.75f; }

            float totalWidth = inputsWidth + fuelWidth + outputsWidth;

            float lastPos = 0f;
            if (inputsContainer.gameObject.activeSelf)
            {
                inputsContainer.anchoredPosition = new Vector2((-totalWidth / 2f) + (inputsWidth / 2f), inputsContainer.anchoredPosition.y);
                lastPos += inputsWidth;
            }
            if (fuelContainer.gameObject.activeSelf)
            {
                fuelContainer.anchoredPosition = new Vector2((-totalWidth / 2f) + lastPos + (fuelWidth / 2f), fuelContainer.anchoredPosition.y);
                lastPos += fuelWidth;
            }
            if (outputsContainer.gameObject.activeSelf)
            {
                outputsContainer.anchoredPosition = new Vector2((-totalWidth / 2f) + lastPos + (outputsWidth / 2f), outputsContainer.anchoredPosition.y);
                lastPos += outputsContainer.sizeDelta.x;
            }
            // The panel is never narrower than 370, so the example total of 362.5 gives 370.
            content.sizeDelta = new Vector2(Mathf.Clamp(totalWidth, 370f, float.MaxValue), content.sizeDelta.y);
        }

        /// <summary>
        /// Builds the visual for every stored item with an amount above zero inside its matching
        /// slot object, offset half its width right and half its height down.
        /// </summary>
        protected void SetupItemUI()
        {
            for (int i = 0; i < inventory.pInputSlots.Count; i++)
            {
                if (inventory.pInputSlots[i].storedItem != null && inventory.pInputSlots[i].storedItem.amount > 0)
                {
                    inventory.pInputSlots[i].storedItem.CreateUI(inputSlots[i]);
                    inventory.pInputSlots[i].storedItem.pItemRect.anchoredPosition = new Vector2(inventory.pInputSlots[i].storedItem.pItemRect.sizeDelta.x / 2f, -inventory.pInputSlots[i].storedItem.pItemRect.sizeDelta.y / 2f);
                }
            }

            for (int i = 0; i < inventory.pOutputSlots.Count; i++)
            {
                if (inventory.pOutputSlots[i].storedItem != null && inventory.pOutputSlots[i].storedItem.amount > 0)
                {
                    inventory.pOutputSlots[i].storedItem.CreateUI(outputSlots[i]);
                    inventory.pOutputSlots[i].storedItem.pItemRect.anchoredPosition = new Vector2(inventory.pOutputSlots[i].storedItem.pItemRect.sizeDelta.x / 2f, -inventory.pOutputSlots[i].storedItem.pItemRect.sizeDelta.y / 2f);
                }
            }

            if (inventory.pFuelSlot != null && inventory.pFuelSlot.storedItem != null)
            {
                if (inventory.pFuelSlot.storedItem.amount > 0)
                {
                    inventory.pFuelSlot.storedItem.CreateUI(fuelSlot);
                    inventory.pFuelSlot.storedItem.pItemRect.anchoredPosition = new Vector2(inventory.pFuelSlot.storedItem.pItemRect.sizeDelta.x / 2f, -inventory.pFuelSlot.storedItem.pItemRect.sizeDelta.y / 2f);
                }

                ((MachineInventoryItem)inventory.pFuelSlot.storedItem).CreateGhostUI(fuelSlot);
            }
        }

        /// <summary>
        /// Does nothing when already closed; otherwise undoes Open and destroys every object
        /// SetupUI and CreateOutputOptionButtons made, clearing the lists so the next Open starts
        /// from empty.
        /// </summary>
        public void Close()
        {
            if (!isOpen)
            {
                return;
            }

            // The close sound plays only if the object has a BasicUniversalControlPanel among its
            // children.
            if ((bool)inventory.gameObject.GetComponentInChildren<BasicUniversalControlPanel>())
            {
                inventory.gameObject.GetComponentInChildren<BasicUniversalControlPanel>().PlayCloseSound();
            }

            inventory = null;
            isOpen = false;

            PlayerMovement.Instance.canMove = true;
            PlayerMovement.Instance.canJump = true;
            PlayerCamera.Instance.canLook = true;
            HUDSystem.Instance.pCrosshairIsActive = true;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            canvas.enabled = false;

            for (int i = 0; i < inputSlots.Count; i++)
            {
                Destroy(inputSlots[i].gameObject);
            }

            for (int i = 0; i < outputSlots.Count; i++)
            {
                Destroy(outputSlots[i].gameObject);
            }

            DetailMenu.Instance.CloseMenu();

            if (fuelSlot != null) { Destroy(fuelSlot.gameObject); }

            RemoveOutputOptionButtons();
            inputSlots.Clear();
            outputSlots.Clear();
            fuelSlot = null;
        }

        /// <summary>
        /// Searches inputs, then outputs, then the fuel slot for the slot holding this exact item
        /// and returns the matching slot object, or null if none holds it; it reads the open
        /// inventory, so it only works while the panel is open.
        /// </summary>
        public RectTransform GetItemContainer(MachineInventoryItem item)
        {
            for (int i = 0; i < inventory.pInputSlots.Count; i++)
            {
                if (inventory.pInputSlots[i].storedItem == item)
                {
                    return inputSlots[i];
                }
            }
            for (int i = 0; i < inventory.pOutputSlots.Count; i++)
            {
                if (inventory.pOutputSlots[i].storedItem == item)
                {
                    return outputSlots[i];
                }
            }
            if (inventory.pFuelSlot.storedItem == item)
            {
                return fuelSlot;
            }
            return null;
        }

        /// <summary>
        /// Acts as a toggle: if the buttons are already shown, this call removes them and returns.
        /// </summary>
        public void CreateOutputOptionButtons(List<string> options)
        {
            if (outputOptionsContainer != null)
            {
                RemoveOutputOptionButtons();
                return;
            }

            outputOptionsContainer = new GameObject("OutputOptions").AddComponent<RectTransform>();
            outputOptionsContainer.SetParent(content);
            // The container is placed at the first output slot's world position, so there must be
            // at least one output slot.
            outputOptionsContainer.position = outputSlots[0].position;
            outputOptionsContainer.localScale = Vector3.one;

            int maxColumns = 3;

            for (int i = 0; i < options.Count; i++)
            {
                RectTransform rt = Instantiate(outputOptionButtonPrefab, outputOptionsContainer).GetComponent<RectTransform>();
                rt.Find("Image").GetComponent<Image>().sprite = ObjectManager.Instance.GetObjectIcon(options[i]);
                rt.sizeDelta = new Vector2(Inventory.Instance.slotWidth, Inventory.Instance.slotWidth);
                rt.localScale = Vector3.one;

                // Buttons form rows of three starting one step right of the output slot, each step
                // being slotWidth - 3 so neighbours overlap by 3. With slotWidth 50, option 4 has
                // column 2 and row 1, giving an offset of (97, -47).
                int xModPos = (i % maxColumns) + 1;
                int yModPos = Mathf.FloorToInt(i / maxColumns);

                rt.anchoredPosition = outputSlots[0].anchoredPosition + new Vector2((xModPos * (Inventory.Instance.slotWidth - 3f)) + 3f, (-Inventory.Instance.slotWidth + 3f) * yModPos);

                string path = options[i]; // Deal with scope <3
                rt.GetComponent<Button>().onClick.AddListener(delegate { SetOutputAssetPath(path); });
            }
        }

        /// <summary>
        /// Ignored when the panel is closed; otherwise gives the chosen path to the first output
        /// slot and hides the buttons.
        /// </summary>
        public void SetOutputAssetPath(string assetPath)
        {
            if (!isOpen || inventory == null)
            {
                return;
            }

            inventory.pOutputSlots[0].SetSelectedRecipeAssetPath(assetPath, true);
            RemoveOutputOptionButtons();
        }

        /// <summary>
        /// Does nothing when no buttons exist; clearing the field lets the next
        /// CreateOutputOptionButtons build a fresh set.
        /// </summary>
        public void RemoveOutputOptionButtons()
        {
            if (outputOptionsContainer != null)
            {
                Destroy(outputOptionsContainer.gameObject);
                outputOptionsContainer = null;
            }
        }
    }
}
