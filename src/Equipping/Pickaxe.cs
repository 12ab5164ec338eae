/*
 * Handheld mining tool that swings while the left mouse button is held and damages crystals or ore
 * deposits the camera points at. Update starts the Swing coroutine when no swing is running, the
 * equip animation has finished and no menu is open, and it refreshes the HUD through
 * UpdateHoverText each frame. A deposit is treated together with its neighbourResources: their
 * amounts are summed for display and to decide whether to hit, and a single member of the group is
 * picked to take the damage. Equip must run first, and Unequip clears the HUD and destroys the
 * tool.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Game.Utilities;
using Game.InventoryFramework;
using Game.AnimationFramework;
using Game.Building;
using Game.UI;
using Game.NaturalResources;
using Game.EntityFramework;
using Game.Settings;
using Game.Player;
using Game.Interaction;
using Game.Audio;
using Game.Effects;

namespace Game.Equipping
{
	public class Pickaxe : CraftableObject, IEquippable
	{
		[Header("IEquippable Settings")]
		bool isEquipped = false;
		public bool pIsEquipped { get => isEquipped; }

		protected float durability;
		public float pDurability 
		{ 
			get => durability;
			// Setting durability also writes the value to the inventory's equipped item.
			set
			{
				durability = value;
				Inventory.Instance.equippedItem.SetDurability(value);
			}
		}

		/// <summary>
		/// Held true for the whole swing so Update starts no overlapping swing.
		/// </summary>
		protected bool isSwinging = false;
		/// <summary>
		/// Swings stay blocked until this is set, half a second after Equip.
		/// </summary>
		protected bool equipAnimDone = false;
		protected bool queueSwing = false;
		[SerializeField] protected LayerMask detectionMask;

		[Header("Pickaxe Settings")]
		[SerializeField] protected float hitRange = 1.5f;
		/// <summary>
		/// Passed to the chosen deposit's Hit each swing; at 25, a swing that starts at a
		/// hitProgress of 75 or more is treated as the finishing hit.
		/// </summary>
		[SerializeField] protected float hitDamage = 25f; 

		[Header("References")]
		[SerializeField] protected AudioClip[] swingClips;
		[SerializeField] protected AudioSource swingSource;
		[SerializeField] protected AudioClip[] impactClips;
		[SerializeField] protected AudioClip[] glassImpactClips;
		public GameObject thirdPersonModelPrefab;
		public GameObject thirdPersonModel { get => thirdPersonModelPrefab; }

		protected override void Awake()
		{
			base.Awake();
		}

		public void Equip() 
		{
			if (isEquipped) return;
			isEquipped = true;

			GetComponent<Rigidbody>().useGravity = false;
			GetComponent<Rigidbody>().isKinematic = true;
			// Physics and colliders are switched off so the held tool follows the wrist.
			BuildingSystem.Instance.DisableObjectColliders(gameObject);
			transform.SetParent(ArmController.Instance.pRightWristContainer);
			transform.localEulerAngles = new Vector3(-88.524f, 133.689f, -194.284f);
			transform.localPosition = new Vector3(0.0456f, 0.1451f, 0.0169f);

			ArmController.Instance.ShowArms();
			ArmController.Instance.PlayAnimation("Arms_Pickaxe_Equip", 1f, 0f, true);
			PlayerControl.Instance.pNetUtils.SendBodyAnimTrigger("HoldItemBegin", Photon.Pun.RpcTarget.All);

			Invoke("CompleteAnimEquip", 0.5f);
		}

		protected void CompleteAnimEquip() 
		{
			equipAnimDone = true;
		}

		public void Unequip() 
		{
			if (!isEquipped) return;
			isEquipped = false;

			HUDSystem.Instance.pActionText.enabled = false;
			HUDSystem.Instance.pRadialIndicator.enabled = false;
			ArmController.Instance.HideArms();
			Destroy(gameObject);
		}

		protected override void Update()
		{
			base.Update();

			// Holding the button chains swings back to back, a new one starting on the first frame
			// after the previous one ends.
			if (Input.GetMouseButton(0) || queueSwing)
			{
				if (isSwinging == false && equipAnimDone == true &&
				!PauseMenu.Instance.pIsPaused &&
				!Inventory.Instance.isOpen &&
				!ResearchInterface.Instance.isOpen &&
				!ObjectInventoryDisplay.Instance.isOpen)
				{
					StartCoroutine(Swing());
				}
			}

			UpdateHoverText();
		}

		protected void UpdateHoverText()
		{
			// An interactable under the cursor owns the HUD, so this method leaves it alone.
			if (InteractionManager.Instance.pHoveredInteractableObject != null) return;
			if (Inventory.Instance.isOpen)
			{
				HUDSystem.Instance.pActionText.enabled = false;
				HUDSystem.Instance.pRadialIndicator.enabled = false;
				return;
			}

			RaycastHit hit;
			if (Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.forward, out hit, hitRange, detectionMask))
			{
				// Crystals are found through a parent component, so any child collider counts;
				// deposits need the hit collider itself to be a trigger carrying the component.
				if (hit.collider.gameObject.GetComponentInParent<CrystalSource>())
				{
					HUDSystem.Instance.pRadialIndicator.fillAmount = hit.collider.gameObject.GetComponentInParent<CrystalSource>().hitProgress;
					HUDSystem.Instance.pRadialIndicator.enabled = true;
				}
				else if (hit.collider.isTrigger && hit.collider.gameObject.GetComponent<NaturalResource>())
				{
					NaturalResource resource = hit.collider.gameObject.GetComponent<NaturalResource>();

					//Compute total amount
					int resourceMaxAmount = resource.pMaxAmount;
					for (int i = 0; i < resource.neighbourResources.Count; i++)
					{
						resourceMaxAmount += resource.neighbourResources[i].pMaxAmount;
					}

					int resourceAmount = resource.amount;
					for (int i = 0; i < resource.neighbourResources.Count; i++)
					{
						resourceAmount += resource.neighbourResources[i].amount;
					}

					//Compute highest Hit progress neighbour
					HUDSystem.Instance.pActionText.text = resource.pResourceToDrop.pEntityName + " (" + resourceAmount + " / " + resourceMaxAmount + ")";
					HUDSystem.Instance.pActionText.enabled = true;

					// The ring follows the group member furthest along, the same one Swing damages
					// once any progress exists.
					float highestHitProgress = resource.hitProgress;
					NaturalResource highestNeighbour = resource;
					for (int i = 0; i < resource.neighbourResources.Count; i++)
					{
						if (resource.neighbourResources[i].hitProgress > highestHitProgress)
						{
							highestHitProgress = resource.neighbourResources[i].hitProgress;
							highestNeighbour = resource.neighbourResources[i];
						}
					}

					// A crystal's hitProgress is shown as-is while a deposit's is divided by 100,
					// so a deposit at 50 fills half the ring.
					HUDSystem.Instance.pRadialIndicator.fillAmount = highestNeighbour.hitProgress / 100f;
					HUDSystem.Instance.pRadialIndicator.enabled = true;
				}
			}
		}

		protected IEnumerator Swing()
		{
			//Set animations
			if (isSwinging) yield return null;
			isSwinging = true;

			ArmController.Instance.PlayAnimation("Pickaxe_Swing", 1f, 0f, true);
			PlayerControl.Instance.pNetUtils.SendBodyAnimTrigger("Pickaxe_Swing", Photon.Pun.RpcTarget.All);

			// 0.266 s into the animation the whoosh plays, 0.117 s later the impact ray is cast,
			// and 0.33 s after that a new swing may start, about 0.71 s per swing.
			yield return new WaitForSeconds(0.266f);

			//Play sound
			swingSource.clip = swingClips[Random.Range(0, swingClips.Length)];
			swingSource.volume = 0.03f * (SettingsManager.Instance.effectsVolume / 100f);
			swingSource.pitch = Random.Range(0.75f, 0.85f);
			swingSource.Play();

			yield return new WaitForSeconds(0.11666667f);

			//Damage natural resource
			RaycastHit hit;
			// The target is tested at the moment of impact rather than at the start of the swing,
			// so turning mid-swing changes what is hit.
			if (Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.forward, out hit, hitRange, detectionMask))
			{
				if (hit.collider.gameObject.GetComponentInParent<CrystalSource>())
				{
					CrystalSource crystal = hit.collider.gameObject.GetComponentInParent<CrystalSource>();
					AudioManager.Instance.PlayEffectSound(hit.point, glassImpactClips[Random.Range(0, glassImpactClips.Length)].name, 0.25f, Random.Range(0.95f, 1.15f), 1f, 50f);
					EffectsManager.Instance.CreateSparks(hit.point, hit.normal, 0.6f);
					// Each normal hit passes 1 / pNormalHitsRequired, so with 4 required hits each
					// swing passes 0.25.
					crystal.Hit(1f / crystal.pNormalHitsRequired * 1f, hit.point, hit.normal);
				}
				else if (hit.collider.isTrigger && hit.collider.gameObject.GetComponent<NaturalResource>())
				{
					NaturalResource resource = hit.collider.gameObject.GetComponent<NaturalResource>();
					bool doHit = false;

					int totalAmount = resource.amount;
					for (int i = 0; i < resource.neighbourResources.Count; i++)
					{
						totalAmount += resource.neighbourResources[i].amount;
					}

					// An exhausted group, with a total amount of 0, takes no hit and gets no sound
					// or effect.
					if (totalAmount > 0)
					{
						doHit = true;
					}

					if (doHit == true)
					{
						//Get highest hit progress resource
						float highestHitProgress = resource.hitProgress;
						NaturalResource highestProgressResource = resource;

						for (int i = 0; i < resource.neighbourResources.Count; i++)
						{
							if (resource.neighbourResources[i].hitProgress > highestHitProgress)
							{
								highestHitProgress = resource.neighbourResources[i].hitProgress;
								highestProgressResource = resource.neighbourResources[i];
							}
						}
						// When no member has progress yet, the one with the largest amount is
						// chosen instead; with amounts 2, 6 and 6 the first 6 wins.
						if (highestHitProgress == 0)
						{
							int highestAmount = resource.amount;
							highestProgressResource = resource;

							for (int i = 0; i < resource.neighbourResources.Count; i++)
							{
								if (resource.neighbourResources[i].amount > highestAmount)
								{
									highestAmount = resource.neighbourResources[i].amount;
									highestProgressResource = resource.neighbourResources[i];
								}
							}
						}

						// Impact effects depend on the dropped item's name, and any other name
						// gets none.
						if (highestProgressResource.pResourceToDrop.pEntityName == "Iron Ore")
						{
							EffectsManager.Instance.CreateIronImpactEffects(hit.point, hit.normal, 1f);
						}
						else if (highestProgressResource.pResourceToDrop.pEntityName == "Copper Ore")
						{
							EffectsManager.Instance.CreateCopperImpactEffects(hit.point, hit.normal, 1f);
						}
						else if (highestProgressResource.pResourceToDrop.pEntityName == "Lithium Ore")
						{
							EffectsManager.Instance.CreateLithiumImpactEffects(hit.point, hit.normal, 1f);
						}
						else if (highestProgressResource.pResourceToDrop.pEntityName == "Coal")
						{
							EffectsManager.Instance.CreateCoalImpactEffects(hit.point, hit.normal, 1f);
						}

						// A hit that brings progress to 100 or more gets a louder, higher sound
						// with sparks; others get a quieter, lower one.
						if (highestProgressResource.hitProgress + hitDamage >= 100)
						{
							//Disappearing natural resource
							AudioManager.Instance.PlayEffectSound(hit.point, impactClips[Random.Range(0, impactClips.Length)].name, 0.1f, Random.Range(1.1f, 1.3f), 1f, 50f);
							EffectsManager.Instance.CreateSparks(hit.point, hit.normal, 0.35f);
						}
						else
						{
							AudioManager.Instance.PlayEffectSound(hit.point, impactClips[Random.Range(0, impactClips.Length)].name, 0.075f, Random.Range(0.75f, 0.95f), 1f, 50f);
						}

						// Damage is applied after the feedback, which was chosen from the
						// hitProgress read before this hit.
						highestProgressResource.Hit(hit.point, hit.normal, hitDamage);
					}
				}
			}

			yield return new WaitForSeconds(0.33f);

			isSwinging = false;
		}
	}
}
