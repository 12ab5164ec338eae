/*
 * Runs a self-contained coal hopper that keeps its own fuel: a slot holding up to 50 coal items
 * and an active fuel level from 0 to 100 that is burned down. Players feed it by click or hold, in
 * the same way as the panel-linked hopper. DrainFuel consumes active fuel and, when it runs out,
 * pulls one coal from the slot to refill it to 100. InsertFuel, DrainFuel and DrainFuelSlot apply
 * their change locally and then send it to the other clients with replicate set to false, and
 * clients that are not the master fetch the state from the master in Start. UnityEvents report
 * insertion, restoration and depletion, and Save and Load persist both values as JSON.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Game.Utilities;
using Game.Interaction;
using Game.InventoryFramework;
using Game.EntityFramework;
using Game.Audio;
using Game.Saving;
using Game.UI;
using Game.Settings;
using Photon.Pun;

namespace Game.Manufacturing
{
	[RequireComponent(typeof(PhotonView))]
	public class CoalHopper_Independent : MonoBehaviour
	{
		[Header("References")]
		[SerializeField] protected InteractableObject intObj;
		[SerializeField] protected Animation anim;
		[SerializeField] protected Text coalAmountText;
		[SerializeField] protected AudioSource openSound;
		[SerializeField] protected AudioSource closeSound;
		[SerializeField] protected AudioClip coalInsertClip;
		[SerializeField] protected Slider coalUsageSlider;
		[SerializeField] protected PhotonView pView;

		[Header("Events")]
		public UnityEvent onFuelInserted;
		public UnityEvent onFuelRestored;
		public UnityEvent onFuelDepleted;

		/// <summary>
		/// Active fuel on a 0 to 100 scale. One coal item refills it to 100.
		/// </summary>
		protected float activeFuelRemaining_Internal = 0;
		public float activeFuelRemaining { get { return activeFuelRemaining_Internal; } }

		public CoalHopperInventorySlot pFuelSlot { get { return fuelSlot; } }

		protected CoalHopperInventorySlot fuelSlot;

		
		protected virtual void Awake()
		{
			// Created in Awake, so the slot exists before Start's UpdateDisplay reads it.
			fuelSlot = new CoalHopperInventorySlot();
		}

		protected virtual void Start()
		{
			UpdateDisplay();
			UpdateIntObj();

			// Request data from master client if we are not one.
			if (!PhotonNetwork.IsMasterClient)
			{
				// Asks the master to send its state back to this actor only.
				pView.RPC("SendDataToPlayer", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
			}
		}

		[PunRPC]
		protected void SendDataToPlayer(int actorNumber)
		{
			// Replies only to the requesting player, with the slot count and the active fuel.
			pView.RPC("ReceiveData", PhotonNetwork.CurrentRoom.GetPlayer(actorNumber), fuelSlot.coalAmount, activeFuelRemaining_Internal);
		}

		[PunRPC]
		protected void ReceiveData(int slotAmount, float activeAmount)
		{
			// Incoming values are bounded to the 50-item capacity and the 0 to 100 fuel range. NaN
			// becomes 0.
			fuelSlot.coalAmount = Mathf.Clamp(slotAmount, 0, 50);
			activeFuelRemaining_Internal = float.IsNaN(activeAmount) ? 0 : Mathf.Clamp(activeAmount, 0, 100);

			UpdateDisplay();
		}

		protected virtual void Update()
		{
			if (isOpen)
			{
				if (holding)
				{
					holdTime += Time.deltaTime;

					if (holdTime > 0.2f)
					{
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
				if (timeSinceInteract >= 0.375f)
				{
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

			// The chute and sound run regardless, but coal leaves the player's inventory only when
			// the slot has room. At 50 nothing is taken.
			if (CanFuelBeInserted(1))
			{
				Inventory.Instance.RemoveAmountOfObject("Components/Coal/Coal", 1);
				InsertFuel(1);
			}
			UpdateDisplay();
		}

		public void UpdateIntObj()
		{
			// Inventory is full
			if (GetFuelItemCount() >= 50)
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
					intObj.overrideFullText = true;
					intObj.SetActionTitle("No coal in inventory");
					intObj.interactable = true;
				}
			}
		}

		protected void UpdateDisplay()
		{
			coalAmountText.text = GetFuelItemCount() + "/50";

			if (GetFuelItemCount() == 0) coalAmountText.color = new Color32(210, 80, 80, 255);
			else coalAmountText.color = new Color32(255, 255, 255, 255);

			coalUsageSlider.value = activeFuelRemaining / 100f;
		}


		[PunRPC] public void DrainFuelSlot(float amount, bool replicate = true)
		{
			if (fuelSlot.coalAmount == 0)
			{
				Debug.LogWarning("No fuel remaining!");
				return;
			}

			// If we have fuel
			if (fuelSlot.coalAmount > 0)
			{
				// Takes one coal item and refills active fuel to 100.
				fuelSlot.coalAmount--;
				activeFuelRemaining_Internal = 100;
			}

			if (replicate)
			{
				// Receivers get replicate set to false, so they do not send the change out again.
				pView.RPC("DrainFuelSlot", RpcTarget.Others, amount, false);
			}
		}


		public int GetFuelItemCount()
		{
			return fuelSlot.coalAmount;
		}

		public bool HasFuel()
		{
			// If we have fuel that is already "prepared"
			if (activeFuelRemaining > 0)
			{
				return true;
			}
			// We don't have any "prepared" fuel, but we have fuel that can be used to replenish it
			else if (GetFuelItemCount() > 0)
			{
				return true;
			}
			// We don't have no fuel
			else
			{
				return false;
			}
		}

		
		[PunRPC] public void DrainFuel(float amount, bool replicate = true)
		{
			// Written as a negated >= so that NaN is rejected as well as negative amounts.
			if (!(amount >= 0))
			{
				Debug.LogWarning("Invalid fuel drain amount!");
				return;
			}

			// Refills from the slot first. With active fuel 0 and 3 coal, draining 5 leaves 2 coal
			// and 95 active.
			if (activeFuelRemaining <= 0)
			{
				bool result = TryGetMoreFuel();

				if (!result) return;
			}

			// The clamp stops an oversized drain at 0 instead of going negative. Leftover demand
			// is not carried over to the next coal.
			activeFuelRemaining_Internal = Mathf.Clamp(activeFuelRemaining_Internal - amount, 0, 100);

			// We do not have any fuel in our internal storage or our and item storage. Send notify.
			if (activeFuelRemaining == 0 && fuelSlot.coalAmount == 0)
			{
				if (onFuelDepleted != null) { onFuelDepleted.Invoke(); }
			}

			if (replicate)
			{
				pView.RPC("DrainFuel", RpcTarget.Others, amount, false);
			}
		}

		protected bool TryGetMoreFuel()
		{
			// If we have fuel in fuel slot, drain one item from it and see if we can reactivate fuel
			if (GetFuelItemCount() > 0)
			{
				DrainFuelSlot(1, true);
				// Reports success once a coal item has been pulled. DrainFuelSlot also sends its
				// own change to the other clients.
				return true;
			}
			else
			{
				return false;
			}
		}

		public bool CanFuelBeInserted(int amount = 1)
		{
			if (fuelSlot == null)
			{
				Debug.LogWarning("Fuel slot does not exist!");
				return false;
			}

			// A negative amount would remove fuel instead of inserting it.
			if (amount < 0)
			{
				return false;
			}

			// We have more fuel than what there is space for. Return.
			if (fuelSlot.coalAmount + amount > 50)
			{
				return false;
			}

			return true;
		}

		[PunRPC] public void InsertFuel(int amount = 1, bool replicate = true)
		{
			// Check if there is space for fuel
			if (CanFuelBeInserted(amount) == false)
			{
				Debug.LogWarning("Fuel can't be inserted!");
				return;
			}

			fuelSlot.coalAmount += amount;

			// Check if the fuel restored our volume
			if (activeFuelRemaining == 0)
			{
				if (onFuelRestored != null) { onFuelRestored.Invoke(); }
			}

			// Process the insertion
			if (onFuelInserted != null) { onFuelInserted.Invoke(); }

			if (replicate)
			{
				pView.RPC("InsertFuel", RpcTarget.Others, amount, false);
			}
		}


		protected string originalSaveString = string.Empty;

		public virtual void Save(string parentPath)
		{
			CoalHopper_Save save = new CoalHopper_Save(fuelSlot.coalAmount, activeFuelRemaining);

			string fileString = JsonUtility.ToJson(save, true);

			// Writes only when the JSON differs from the last saved or loaded text.
			if (originalSaveString != fileString)
			{
				originalSaveString = fileString;
				SaveManager.Instance.WriteFile(Path.Combine(parentPath, "coalhopperdata" + SaveManager.Instance.pSaveFileExtension), fileString);
				// The path is recorded only when the file is written in this call.
				SaveManager.Instance.validPaths.Add(Path.Combine(parentPath, "coalhopperdata" + SaveManager.Instance.pSaveFileExtension));
			}
		}

		public virtual void Load(CoalHopper_Save save, string _saveString)
		{
			Debug.Log("Loading coal hopper");

			fuelSlot.coalAmount = save.fuelSlotAmount;
			// Loaded values are used as stored, without the clamping that ReceiveData applies.
			activeFuelRemaining_Internal = save.currentFuelAmount;

			// The loaded text becomes the baseline that Save compares against.
			originalSaveString = _saveString;
		}
	}
}
