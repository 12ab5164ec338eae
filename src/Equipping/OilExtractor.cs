/*
 * Handheld tool that fills an empty barrel from a water or oil source the camera points at. Update
 * drives the whole cycle from the left mouse button. A press over a source starts BeginExtraction,
 * and holding keeps the same source in view while the pump timer runs. A release after pumping has
 * finished starts FinalizeExtraction, while an early release or looking away calls
 * CancelExtraction. The flags operating, pumpingComplete, isFilling and shaking are shared by
 * these steps and by UpdateScreen, which reads them each frame to choose the tool's screen text;
 * Equip must run before use and Unequip destroys the tool.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Game.Utilities;
using Game.InventoryFramework;
using Game.Building;
using Game.AnimationFramework;
using Game.Player;
using Game.Interaction;
using Game.EntityFramework;
using Game.Settings;
using Game.UI;
using Game.Audio;
using Game.Effects;
using Game.NaturalResources;

namespace Game.Equipping
{
	public class OilExtractor : CraftableObject, IEquippable
	{
		/// <summary>
		/// Guards Equip and Unequip so each acts once per change of state.
		/// </summary>
		bool isEquipped = false;
		public bool pIsEquipped { get => isEquipped; }

		protected float durability;
		public float pDurability 
		{ 
			get => durability;
			// Setting durability also pushes the value to the inventory's equipped item, so the
			// stored item and this tool stay in step.
			set
			{
				durability = value;
				Inventory.Instance.equippedItem.SetDurability(value);
			}
		}

		[Header("Oil extractor references")]
		[SerializeField] protected Text screenText;
		[SerializeField] protected Text extractingText;
		[SerializeField] protected Image progressIndicator;
		[SerializeField] protected GameObject waterBarrelPrefab;
		[SerializeField] protected GameObject oilBarrelPrefab;
		public GameObject thirdPersonModelPrefab;
		public GameObject thirdPersonModel { get => thirdPersonModelPrefab; }
		[SerializeField] protected LayerMask detectionMask;

		[Header("Oil extractor settings")]
		[SerializeField] protected float pumpRange = 3f;
		[SerializeField] protected float pumpTime = 5f;

		[Header("Audio")]
		[SerializeField] protected AudioSource equipSound;
		[SerializeField] protected AudioSource screenWhirlSound;
		[SerializeField] protected AudioSource clickSound;
		[SerializeField] protected AudioSource completeSound;
		[SerializeField] protected AudioSource cancelSound;
		[SerializeField] protected AudioSource humSound;
		[SerializeField] protected AudioSource liquidSound;

		/// <summary>
		/// Set half a second after Equip by the invoked CompleteAnimEquip.
		/// </summary>
		protected bool equipAnimDone = false;
		/// <summary>
		/// True from the start of BeginExtraction until FinalizeExtraction or CancelExtraction
		/// resets it, and while true no new extraction can start.
		/// </summary>
		protected bool operating = false;
		/// <summary>
		/// Starts true so nothing reads as pumping before the first extraction; BeginExtraction
		/// clears it and sets it again once pumpTime has passed.
		/// </summary>
		protected bool pumpingComplete = true;

		/// <summary>
		/// Seconds the button has been held on the same source, including the 0.4 second start-up
		/// that UpdateScreen subtracts.
		/// </summary>
		protected float extractionProgress = 0f;
		/// <summary>
		/// True while FinalizeExtraction plays the transfer, so looking away or releasing the
		/// button can no longer cancel.
		/// </summary>
		protected bool isFilling = false;
		/// <summary>
		/// Collider captured when extraction began; IsStillHoveringSource compares later hits
		/// against it.
		/// </summary>
		protected GameObject liquidSource;

		/// <summary>
		/// Kept so CancelExtraction can stop the running BeginExtraction.
		/// </summary>
		protected Coroutine extractCoroutine;
		/// <summary>
		/// Set once the start-up animation has given way to the shake loop; decides how
		/// CancelExtraction reverses the arms.
		/// </summary>
		protected bool shaking = false;

		protected GameObject barrel;
		/// <summary>
		/// Local pose of the barrel spawned on the left wrist during FinalizeExtraction.
		/// </summary>
		Vector3 barrelAngles = new Vector3(47.88f, 26.297f, 97.06801f);
		Vector3 barrelScale = new Vector3(0.6f, 0.6f, 0.6f);
		Vector3 barrelPos = new Vector3(0.1211732f, 0.1462719f, 0.1758281f);

		protected override void Awake()
		{
			base.Awake();
		}

		protected override void Start()
		{
			base.Start();
		}

		public void Equip() 
		{
			if (isEquipped) return;
			isEquipped = true;

			// Physics is turned off and colliders disabled so the held tool follows the wrist
			// instead of falling or colliding.
			GetComponent<Rigidbody>().useGravity = false;
			GetComponent<Rigidbody>().isKinematic = true;
			BuildingSystem.Instance.DisableObjectColliders(gameObject);
			transform.SetParent(ArmController.Instance.pRightWristContainer);
			transform.localScale = new Vector3(-0.95f, 0.95f, 0.95f);
			transform.localEulerAngles = new Vector3(-79.579f, 96.495f, -156.564f);
			transform.localPosition = new Vector3(-0.0662f, 0.1551f, 0.0767f);

			ArmController.Instance.ShowArms();
			ArmController.Instance.PlayAnimation("Arms_LiquidExtractor_Equip", 1f, 0f, true);
			PlayerControl.Instance.pNetUtils.SendBodyAnimTrigger("HoldItemBegin", Photon.Pun.RpcTarget.All);
			GetComponent<Animation>().Play("WeldTool_Equip");
			GetComponent<Animation>()["WeldTool_Equip"].layer = 1;

			// Volumes scale with the effects setting as a percentage; at an effects volume of 50
			// the equip sound plays at 0.05 × 0.5 = 0.025.
			equipSound.volume = 0.05f * (SettingsManager.Instance.effectsVolume / 100f);
			screenWhirlSound.volume = 0.0025f * (SettingsManager.Instance.effectsVolume / 100f);
			equipSound.Play();
			screenWhirlSound.Play();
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

			ArmController.Instance.HideArms();
			HUDSystem.Instance.pRadialIndicator.fillAmount = 0;
			HUDSystem.Instance.pActionText.enabled = false;
			// A barrel still held from an unfinished transfer is destroyed along with the tool.
			if (barrel != null) Destroy(barrel);
			Destroy(gameObject);
		}

		protected override void Update()
		{
			// Runs the base per-frame update.
			base.Update();
			// The screen is refreshed before input is handled, so it shows the state left by the
			// previous frame.
			UpdateScreen();

			//Audio
			if (operating && pumpingComplete == false)
			{
				// The hum plays only while pumping is under way and stops once it completes, is
				// cancelled or finalized.
				humSound.volume = 0.035f * (SettingsManager.Instance.effectsVolume / 100f);
				if (humSound.isPlaying == false) humSound.Play();	
			}
			else
			{
				if (humSound.isPlaying == true) humSound.Stop();
			}

			//Oil extraction
			if (Input.GetMouseButtonDown(0) &&
			!operating &&
			!PlayerControl.Instance.pIsTypingInputField &&
			!PauseMenu.Instance.pIsPaused &&
			!Inventory.Instance.isOpen)
			{
				// A new extraction needs a source within pumpRange and at least one empty barrel
				// in the inventory.
				if (IsHoveringOil() || IsHoveringWater())
				{
					if (Inventory.Instance.GetAmountOfObject("Components/EmptyBarrel/EmptyBarrel") > 0)
					{
						// The handle is stored so a later cancel can stop this coroutine.
						extractCoroutine = StartCoroutine(BeginExtraction());
					}
				}
			}

			// Progress only grows while the ray still hits the exact collider captured at the
			// start; pointing at another source of the same kind counts as looking away.
			if (operating && Input.GetMouseButton(0))
			{
				if (IsStillHoveringSource())
				{
					extractionProgress += Time.deltaTime;
				}
				else
				{
					if (isFilling == false)CancelExtraction();
				}
			}

			// On release, a finished pump moves on to the transfer and anything earlier is
			// cancelled; both are skipped while the transfer runs.
			if (Input.GetMouseButtonUp(0) && isFilling == false)
			{
				if (operating && pumpingComplete == true)
				{
					StartCoroutine(FinalizeExtraction());
					return;
				}

				if (operating) 
				{
					CancelExtraction();
				}
			}
		}

		/// <summary>
		/// Picks the screen text from the barrel count, the extraction flags and what the camera
		/// points at, checked in that order.
		/// </summary>
		protected void UpdateScreen()
		{
			//Show no empty barrel text if needed
			if (Inventory.Instance.GetAmountOfObject("Components/EmptyBarrel/EmptyBarrel") == 0)
			{
				// With no empty barrel this warning wins over every other state, and the method
				// returns before touching the progress elements.
				screenText.text = "<color=#E63C3C>No empty liquid containers in inventory</color>";
				return;
			}
			else
			{
				screenText.enabled = true;
			}

			// Progress elements are hidden by default and shown only in the operating branch
			// below.
			extractingText.enabled = false;
			progressIndicator.enabled = false;

			//Show release text
			if (operating && pumpingComplete)
			{
				if (isFilling)
				{
					screenText.text = "Transferring contents...";
					return;
				}
				screenText.text = "<b>Release left click</b> to <color=#48E63C>complete extraction</color>";
				return;
			}
			//Fill text
			else if (IsHoveringOil() || IsHoveringWater())
			{
				if (operating)
				{
					screenText.enabled = false;
					extractingText.enabled = true;
					// The 0.4 subtraction removes the start-up wait from the bar; with pumpTime 5,
					// holding for 2.9 seconds gives (2.9 − 0.4) / 5 = 0.5, and before 0.4 seconds
					// the value is negative.
					progressIndicator.fillAmount = (extractionProgress - 0.4f) / pumpTime;
					progressIndicator.enabled = true;
				}
				else if (IsHoveringOil())
				{
					screenText.text = "<b>Hold left click</b> to extract oil";
				}
				else if (IsHoveringWater())
				{
					screenText.text = "<b>Hold left click</b> to extract water";
				}
			}
			else
			{
				screenText.text = "<color=#E63C3C>No liquid detected</color>";
			}
		}

		protected bool IsHoveringOil()
		{
			RaycastHit hit;
			// Each hover check casts its own ray from the camera along its forward direction,
			// limited to pumpRange and detectionMask, and judges only the first hit.
			if (Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.forward, out hit, pumpRange, detectionMask))
			{
				if (hit.collider.gameObject.layer == LayerMask.NameToLayer("OilSource"))
				{
					return true;
				}
			}

			return false;
		}

		protected bool IsHoveringWater()
		{
			RaycastHit hit;
			if (Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.forward, out hit, pumpRange, detectionMask))
			{
				if (hit.collider.gameObject.layer == LayerMask.NameToLayer("WaterSource"))
				{
					return true;
				}
			}

			return false;
		}

		protected GameObject GetHoveredLiquidSource()
		{
			RaycastHit hit;
			if (Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.forward, out hit, pumpRange, detectionMask))
			{
				// Returns the hit object only if it sits on one of the two source layers,
				// otherwise null.
				if (hit.collider.gameObject.layer == LayerMask.NameToLayer("WaterSource") || hit.collider.gameObject.layer == LayerMask.NameToLayer("OilSource"))
				{
					return hit.collider.gameObject;
				}
			}

			return null;
		}

		protected bool IsStillHoveringSource()
		{
			RaycastHit hit;
			if (Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.forward, out hit, pumpRange, detectionMask))
			{
				if (hit.collider.gameObject == liquidSource)
				{
					return true;
				}
			}

			return false;
		}

		protected IEnumerator BeginExtraction()
		{
			// Everything before the first yield runs within the StartCoroutine call, so operating
			// is raised in the same frame as the click.
			extractionProgress = 0f;

			pumpingComplete = false;
			operating = true;

			clickSound.volume = 0.1f * (SettingsManager.Instance.effectsVolume / 100f);
			clickSound.Play();
			shaking = false;

			ArmController.Instance.pAnimations.Stop();
			ArmController.Instance.pAnimations["Arms_LiquidExtractor_Begin"].speed = 1f;
			ArmController.Instance.pAnimations.Play("Arms_LiquidExtractor_Begin");

			if (IsHoveringOil() || IsHoveringWater())
			{
				// The source is captured now so later frames can check that the player keeps
				// looking at it.
				liquidSource = GetHoveredLiquidSource();
			}

			// 0.4 seconds of start-up animation before the shake loop; the progress bar in
			// UpdateScreen accounts for this offset.
			yield return new WaitForSeconds(0.4f);

			shaking = true;

			ArmController.Instance.pAnimations["Arms_LiquidExtractor_Begin"].speed = 1f;
			ArmController.Instance.pAnimations.Play("Arms_LiquidExtractor_Shake");

			// Pumping lasts pumpTime seconds of game time, counted here; extractionProgress is
			// summed separately in Update and feeds the progress bar.
			yield return new WaitForSeconds(pumpTime);
			
			completeSound.volume = 0.1f * (SettingsManager.Instance.effectsVolume / 100f);
			completeSound.Play();
			// From here a release of the button starts FinalizeExtraction.
			pumpingComplete = true;
		}

		/// <summary>
		/// Shows a barrel of the matching liquid on the left wrist, waits for the pour, then trades
		/// one empty barrel for one unit of water or oil and resets every extraction flag.
		/// </summary>
		protected IEnumerator FinalizeExtraction()
		{
			//Instantiate barrel
			if (liquidSource.layer == LayerMask.NameToLayer("WaterSource"))
				barrel = Instantiate(waterBarrelPrefab, ArmController.Instance.pleftWristContainer);
			else if (liquidSource.layer == LayerMask.NameToLayer("OilSource"))
				barrel = Instantiate(oilBarrelPrefab, ArmController.Instance.pleftWristContainer);

			// Stays empty when the source is on neither layer, which skips the inventory trade
			// below.
			string productAssetPath = string.Empty;
			if (liquidSource.layer == LayerMask.NameToLayer("WaterSource"))
				productAssetPath = "Components/Water/Water";
			else if (liquidSource.layer == LayerMask.NameToLayer("OilSource"))
				productAssetPath = "Components/Oil/Oil";


			if (barrel != null)
			{
				barrel.transform.localScale = barrelScale;
				barrel.transform.localEulerAngles = barrelAngles;
				barrel.transform.localPosition = barrelPos;
			}


			ArmController.Instance.pAnimations.Play("Arms_LiquidExtractor_Finish");
			// Raised before the first yield so Update neither cancels nor starts a second finalize
			// during the transfer.
			isFilling = true;

			// 0.6 seconds of arm animation, then the liquid sound, then 1.9 seconds more before
			// the barrel is removed and the inventory updated, 2.5 seconds in all.
			yield return new WaitForSeconds(0.6f);

			liquidSound.pitch = 1.2f;
			liquidSound.volume = 0.02f * (SettingsManager.Instance.effectsVolume / 100f);
			liquidSound.Play();

			yield return new WaitForSeconds(1.9f);

			Destroy(barrel);

			// The barrel count is checked again because the inventory may have changed during the
			// 2.5 second transfer.
			if (Inventory.Instance.GetAmountOfObject("Components/EmptyBarrel/EmptyBarrel") > 0 && productAssetPath != string.Empty)
			{
				Inventory.Instance.RemoveAmountOfObject("Components/EmptyBarrel/EmptyBarrel", 1);
				Inventory.Instance.AddItemToInventory(productAssetPath, 1, false);
			}

			extractionProgress = 0;

			pumpingComplete = false;
			operating = false;
			shaking = false;
			liquidSource = null;
			isFilling = false;
		}

		protected void CancelExtraction()
		{
			// Stopping BeginExtraction keeps its later steps, such as setting pumpingComplete,
			// from running after the cancel.
			StopCoroutine(extractCoroutine);

			// During the shake loop the start-up clip is replayed backwards from its end; before
			// that, the clip still playing is reversed from where it is.
			if (shaking)
			{
				ArmController.Instance.pAnimations["Arms_LiquidExtractor_Begin"].normalizedTime = 1f;
				ArmController.Instance.pAnimations["Arms_LiquidExtractor_Begin"].speed = -1f;
				ArmController.Instance.pAnimations.Play("Arms_LiquidExtractor_Begin");
			}
			else
			{
				ArmController.Instance.pAnimations["Arms_LiquidExtractor_Begin"].speed = -1f;
			}

			cancelSound.volume = 0.1f * (SettingsManager.Instance.effectsVolume / 100f);
			cancelSound.Play();

			// Returns the tool to idle; isFilling is left alone because both callers cancel only
			// while it is false.
			extractionProgress = 0;

			pumpingComplete = false;
			operating = false;
			shaking = false;
			liquidSource = null;
		}
	}
}
