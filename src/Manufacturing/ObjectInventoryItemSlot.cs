/*
 * A slot in a machine's ObjectInventory, identified by slotType and slotIndex. Amount changes and
 * recipe choices go out to the owner inventory through the public methods, while the _Internal
 * variants do the actual work on the slot. Type 1 slots raise the inventory's power events when
 * fuel changes. Type 2 slots with selectable recipes show a change-output button while empty and
 * hide it once they hold items.
 */
using Game.Interaction;
using Game.InventoryFramework;
using Game.UI;
using Game.Utilities;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Manufacturing
{
    public class ObjectInventoryItemSlot : ItemSlot
    {
        public ObjectInventory ownerInventory {  get; protected set; }
        public string selectedRecipeAssetPath { get; protected set; }
        /// <summary>
        /// While this list is empty, no recipe choice is offered and the button stays hidden.
        /// </summary>
        protected List<string> selectableItemAssetPaths = new List<string>();

        //. Slot stuff
        public RectTransform slotRect = null;
        public int slotType = 0;
        public int slotIndex = 0;

        /// <summary>
        /// A restricted slot starts with a zero-amount item of its restricted asset, so storedItem
        /// is not null even when empty.
        /// </summary>
        public ObjectInventoryItemSlot(string _itemRestriction, int _stackLimit, int _slotType, int _slotIndex, ObjectInventory _ownerInventory) : base(_stackLimit, _itemRestriction)
        {
            //. Item Slot constructor
            ownerInventory = _ownerInventory;
            selectedRecipeAssetPath = string.Empty;
            slotType = _slotType;
            slotIndex = _slotIndex;

            if (_itemRestriction != string.Empty)
            {
                itemRestriction = _itemRestriction;
                storedItem = new MachineInventoryItem(_itemRestriction, 0, 100.0f, _ownerInventory, this);
            }
        }

        public override void SetNewStoredItem(string assetPath, int amount = 1, float durability = 100.0f)
        {
            //. Remove ghost ui item if there is one
            if(storedItem != null)
            {
                // The old item's UI is removed first so a ghost item does not linger.
                storedItem.RemoveUI(true);
            }

            storedItem = new MachineInventoryItem(assetPath, amount, durability, ownerInventory, this);

            // Once the slot holds stock, the recipe button is hidden.
            if (storedItem.amount > 0 && slotRect != null)
            {
                SetOutputItemButtonActive(false);
            }
        }

        public void EnableOutputItemSelecting(List<string> _selectableItemAssetPaths)
        {
            // The list is kept by reference, so later changes by the caller show up here.
            selectableItemAssetPaths = _selectableItemAssetPaths;
        }

        public override void ChangeStoredItemAmount(int change)
        {
            // The slot itself is not changed here. The owner inventory receives the slot's type
            // and index.
            ownerInventory.ChangeStoredItemAmount(slotType, slotIndex, change, true);
        }

        public void ChangeStoredItemAmount_Internal(int change)
        {
            //.Item Slot stuff
            if (storedItem == null)
            {
                Debug.LogWarning("No stored item!");
                return;
            }

            // The old amount is captured before the change so that transitions can be detected.
            int oldAmount = storedItem.amount;
            storedItem.ChangeAmount(change);

            //. Fuel inventory stuff
            if (slotType == 1)
            {
                if (change > 0)
                {
                    // Going from 0 to 3 fires restored and then inserted, while going from 2 to 5
                    // fires only inserted.
                    if(oldAmount == 0)
                    {
                        //. Fuel was resupplied, call events
                        ownerInventory.onPowerRestored?.Invoke();
                    }

                    ownerInventory.onPowerInserted?.Invoke();
                }
                else if(storedItem.amount == 0 || storedItem == null)
                {
                    // Depleted also requires the inventory's active fuel to be exactly zero, so
                    // fuel still burning delays the event.
                    if(oldAmount > 0 && ownerInventory.activeFuelRemaining == 0.0f)
                    {
                        //. Fuel has been depleted, call events
                        ownerInventory.onPowerDepleted?.Invoke();
                    }
                }
            }

            //. Recipe output item stuff
            if (storedItem != null && slotType == 2)
            {
                // An emptied output slot shows the button again, but only if there are recipes to
                // choose from.
                if (storedItem.amount == 0 && slotRect != null && selectableItemAssetPaths.Count > 0)
                {
                    SetOutputItemButtonActive(true);
                }

                //. In case its past 0, or any other nonsense value
                if (storedItem.amount > 0 && slotRect != null)
                {
                    SetOutputItemButtonActive(false);
                }
            }
        }

        public void UICreated()
        {
            // Runs after the slot's UI is built, so slotRect is available for the button and the
            // ghost item.
            if(selectableItemAssetPaths.Count > 0)
            {
                if(storedItem == null || storedItem.amount == 0)
                {
                    SetOutputItemButtonActive(true);
                }

                //. Create fake ui item if theres a selected one
                if(selectedRecipeAssetPath != string.Empty)
                {
                    ((MachineInventoryItem)storedItem).CreateGhostUI(slotRect);
                }
            }
        }

        protected void SetOutputItemButtonActive(bool active)
        {
            // The child must be named exactly ChangeOutputButton, and the same lookup is repeated
            // for each step.
            slotRect.Find("ChangeOutputButton").gameObject.SetActive(active);
            // Any earlier listener from this slot is removed before adding, so the button holds
            // only one handler.
            slotRect.Find("ChangeOutputButton").GetComponent<Button>().onClick.RemoveListener(ChangeOutputItemClicked);
            slotRect.Find("ChangeOutputButton").GetComponent<Button>().onClick.AddListener(ChangeOutputItemClicked);
            UpdateChangeOutputButton();
        }

        //. Called when no longer able to spawn holder items/has cleared out
        protected void UpdateChangeOutputButton()
        {
            if (slotRect == null)
            {
                return;
            }

            // The label and the image both depend on whether a recipe has been chosen yet.
            if (selectedRecipeAssetPath == string.Empty)
            {
                slotRect.Find("ChangeOutputButton/Text").GetComponent<Text>().text = "Click to\n select recipe";
            }
            else
            {
                slotRect.Find("ChangeOutputButton/Text").GetComponent<Text>().text = "Click to\n change recipe";
            }

            if (selectedRecipeAssetPath == string.Empty)
            {
                slotRect.Find("ChangeOutputButton/Image").gameObject.SetActive(true);
            }
            else
            {
                slotRect.Find("ChangeOutputButton/Image").gameObject.SetActive(false);
            }
        }

        protected void ChangeOutputItemClicked()
        {
            // Opens the shared display's option buttons using this slot's recipe list.
            ObjectInventoryDisplay.Instance.CreateOutputOptionButtons(selectableItemAssetPaths);
        }

        public void SetSelectedRecipeAssetPath(string path, bool replicate)
        {
            // Only slotIndex is passed, so the owner must resolve the slot without slotType.
            ownerInventory.SetOutputRecipeAssetPath(slotIndex, path, replicate);
        }

        public void SetSelectedRecipeAssetPath_Internal(string path)
        {
            // The chosen path becomes both the restriction and a zero-amount stored item, which
            // lets an empty slot show the recipe as a ghost.
            selectedRecipeAssetPath = path;

            itemRestriction = path;

            // A zero amount leaves the button visible, because SetNewStoredItem hides it only when
            // the amount is positive.
            SetNewStoredItem(path, 0);

            if (slotRect != null)
            {
                ((MachineInventoryItem)storedItem).CreateGhostUI(slotRect);
                // The ghost item and the button text are updated only when the UI exists.
                // Otherwise UICreated handles them later.
                UpdateChangeOutputButton();
            }
        }
    }
}
