/*
 * A one-time pickup that gives the player one copy of the configured tool. Picking it up hides the
 * model and its interactable. The player's onDie event resets it so it can be collected again
 * after each death.
 */
using UnityEngine;
using Game.Player;
using Game.Utilities;
using Game.Interaction;
using Game.EntityFramework;

namespace Game.InventoryFramework
{
    public class ToolGiver : MonoBehaviour
    {
        [HideInInspector]
        public bool pickedUp = false;
        [SerializeField] protected CraftableObject toolToGive = null;
        [SerializeField] protected GameObject model = null;
        [SerializeField] protected InteractableObject intObject = null;

        protected virtual void Awake()
        {
            
        }

        protected virtual void Start()
        {
            // Subscribes to the death event so ResetPickup shows the pickup again.
            PlayerHealth.Instance.onDie += ResetPickup;
        }

        /// <summary>
        /// Does nothing once picked up, until SetPickedUp(false) is called. The item is added as
        /// one finite unit with durability 0.
        /// </summary>
        public void GiveItem()
        {
            if(pickedUp)
            {
                return;
            }
            
            SetPickedUp(true);
            Inventory.Instance.AddItemToInventory(toolToGive.pPrefabAssetPath, 1, false, false, 0);
        }

        /// <summary>
        /// Both the model and the interactable's object follow the value, so a hidden pickup cannot
        /// be interacted with.
        /// </summary>
        public void SetPickedUp(bool value)
        {
            pickedUp = value;

            if(pickedUp)
            {
                model.SetActive(false);
                intObject.enabled = false;
                intObject.gameObject.SetActive(false);
            }
            else
            {
                model.SetActive(true);
                intObject.enabled = true;
                intObject.gameObject.SetActive(true);
            }
        }

        protected void ResetPickup()
        {
            SetPickedUp(false);
        }
    }
}
