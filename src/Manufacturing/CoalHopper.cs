/*
 * Runs a coal chute that moves coal from the player's inventory into a control panel's fuel store
 * and shows how much is held. A click inserts one coal at once. Holding keeps inserting one coal
 * every 0.2 seconds while the chute is open and the player still has coal. The chute animation
 * opens on the first insertion and closes itself 0.375 seconds after the last one, and Update
 * refreshes the count text and fuel bar every frame.
 */
using UnityEngine;
using UnityEngine.UI;
using Game.Utilities;
using Game.Interaction;
using Game.InventoryFramework;
using Game.EntityFramework;
using Game.Audio;
using Game.UI;
using Game.Settings;

namespace Game.Manufacturing
{
	public class CoalHopper : MonoBehaviour
	{
		[Header("References")]
		[SerializeField] protected InteractableObject intObj;
		[SerializeField] protected Animation anim;
		[SerializeField] protected UniversalControlPanel ucp;
		[SerializeField] protected Text coalAmountText;
		[SerializeField] protected AudioSource openSound;
		[SerializeField] protected AudioSource closeSound;
		[SerializeField] protected AudioClip coalInsertClip;
		[SerializeField] protected Slider coalUsageSlider;

		protected virtual void Start()
		{
			UpdateDisplay();
			UpdateIntObj();
		}

		protected virtual void Update()
		{
			if (isOpen)
			{
				// Holding only advances while the chute is open, and the chute opens only on an
				// insertion.
				if (holding)
				{
					holdTime += Time.deltaTime;

					if (holdTime > 0.2f)
					{
						// Any time past 0.2 is discarded rather than carried over to the next
						// insert.
						holdTime = 0;

						// Only insert if we have enough in inventory.
						if (Inventory.Instance.GetAmountOfObject("Components/Coal/Coal") > 0)
						{
							InsertCoal();
						}
						else
						{
							holding = false;
						}
					}
				}

				timeSinceInteract += Time.deltaTime;
				// Each insertion resets this timer, so the chute stays open through a held stream
				// and closes 0.375 s after the last coal.
				if (timeSinceInteract >= 0.375f)
				{
					// Plays the open clip backwards from its end to close the chute.
					anim["CoalChute_Open"].normalizedTime = 1;
					anim["CoalChute_Open"].speed = -1;
					anim.Play("CoalChute_Open");
					isOpen = false;
					timeSinceInteract = 0;
					closeSound.volume = 0.03f * SettingsManager.Instance.effectsVolume / 100.0f;
					closeSound.Play();
				}
			}

			UpdateDisplay();
		}

		float timeSinceInteract = 0;
		bool isOpen = false;

		float holdTime = 0;
		bool holding = false;

		public void Interacted()
		{
			if (Inventory.Instance.GetAmountOfObject("Components/Coal/Coal") > 0)
			{
				InsertCoal();
			}

			// Set even when there is no coal, but Update only acts on it while the chute is open.
			holding = true;
			holdTime = 0;
		}

		public void InteractStop()
		{
			holding = false;
			holdTime = 0;
		}

		protected void InsertCoal()
		{
			// Open if not already open
			if (!isOpen)
			{
				isOpen = true;
				anim["CoalChute_Open"].speed = 1;
				anim.Play("CoalChute_Open");
				openSound.volume = 0.03f * SettingsManager.Instance.effectsVolume / 100.0f;
				openSound.Play();
			}

			timeSinceInteract = 0;

			AudioManager.Instance.PlayEffectSound(this.transform.position, coalInsertClip.name, 0.025f, UnityEngine.Random.Range(0.8f, 1.1f), 1.0f, 50, Photon.Pun.RpcTarget.All);

			Inventory.Instance.RemoveAmountOfObject("Components/Coal/Coal", 1);
			// The fuel goes to the panel's ObjectInventory, not to this component.
			ucp.pObjInv.InsertFuel(1, true);
			UpdateDisplay();
		}

		public void UpdateIntObj()
		{
			// Inventory is full
			if (ucp.pObjInv.GetFuelItemCount() >= ucp.pObjInv.pFuelSlot.stackLimit)
			{
				intObj.interactable = false;
			}
			// Inventory is not full
			else
			{
				// We have coal to insert
				if (Inventory.Instance.GetAmountOfObject("Components/Coal/Coal") > 0)
				{
					intObj.overrideFullText = false;
					intObj.SetActionTitle("insert coal");
					intObj.interactable = true;
				}
				// We don't have coal to insert
				else
				{
					// Still interactable, but the action title becomes the no-coal message.
					intObj.overrideFullText = true;
					intObj.SetActionTitle("No coal in inventory");
					intObj.interactable = true;
				}
			}
		}

		protected void UpdateDisplay()
		{
			// Shows count over capacity, for example 12/50 when stackLimit is 50. An empty store
			// turns the text red.
			coalAmountText.text = ucp.pObjInv.GetFuelItemCount() + "/" + ucp.pObjInv.pFuelSlot.stackLimit;

			if (ucp.pObjInv.GetFuelItemCount() == 0) coalAmountText.color = new Color32(210, 80, 80, 255);
			else coalAmountText.color = new Color32(255, 255, 255, 255);

			// Active fuel is read on a 0 to 100 scale, so 40 fills the bar to 0.4.
			coalUsageSlider.value = ucp.pObjInv.activeFuelRemaining / 100f;
		}
	}
}
