using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Game.EntityFramework;
using Photon.Pun;
using Game.UI;
using Game.Utilities;
using Game.Manufacturing;
using Game.Saving;
using Game.Power;
using Game.Programming;
using Game.Audio;
using Game.Settings;
using UnityEngine.UI;

namespace Game.ObjectScripts
{
	/// <summary>
	/// Powered crafter for one output recipe. It uses up inputs and fuel once per item, runs a
	/// craftTime-long cycle kept in sync across players, and saves the item being crafted so it can
	/// resume.
	/// </summary>
	public class NewAutocrafter : PlaceableObject
	{
		#region VARIABLES
		MVariable_Conditional isOn;
		MVariable_Percentage craftProgress;
		MVariable_Conditional hasPower;
		#endregion

		#region FUNCTIONS
		CraftComplete onCraftComplete;
		#endregion

		#region REFERENCES
		[Header("References")]
		[SerializeField]
		protected UniversalControlPanel ucp;
		[SerializeField]
		protected ObjectInventory objInv;
		[SerializeField]
		protected UniversalLight uniLight;
		[SerializeField]
		protected ParticleSystem smokeParticles;
		[SerializeField]
		protected MachineSound sounds;
		[SerializeField]
		protected Animation anim;
		[SerializeField]
		protected ParticleSystem coolParticles;
		[SerializeField]
		protected List<Transform> fans = new List<Transform>();
		[SerializeField]
		protected GameObject craftContainer;
		[SerializeField]
		protected Text itemNameText;
		[SerializeField]
		protected Text noMatsText;
		[SerializeField]
		protected Image itemIconImage;
		[SerializeField]
		protected AudioSource compactSound;
		[SerializeField]
		protected AudioSource slamSound;
		[SerializeField]
		protected AudioSource hydraulic_Start;
		[SerializeField]
		protected AudioSource hydraulic_Loop;
		[SerializeField]
		protected PowerObject powerObj;
		[SerializeField]
		protected MachinePowerType powerType;
		float fanSpeedMultiplier = 0f;
		#endregion

		#region SETTINGS
		[Header("Settings")]
		[SerializeField]
		protected float craftTime = 8f;
		[SerializeField]
		protected float powerPerItem = 20f;
		#endregion

		#region PRIVATE VARIABLES
		protected bool isCrafting;
		Coroutine craftCoroutine;
		string displayedItemAssetPath = string.Empty;
		string craftedItemAssetPath = string.Empty;
		string loadedCraftedItemAssetPath = string.Empty;
		#endregion

		#region CUSTOM EVENTS
		public class CraftComplete : MEvent { }
		#endregion


		protected override void SetupFunctionality()
		{
			base.SetupFunctionality();

			isOn = new Programming.MVariable_Conditional();
			isOn.SetupVariable("Is on?", "Is the machine currently on?", this, false, true, true);
			// Every change of isOn updates the control panel switch and the lights.
			isOn.onValueChanged += new System.Action (() => { ucp.SetIsOn(isOn.GetValue()); });
			isOn.onValueChanged += new System.Action (UpdateVisuals);

			craftProgress = new Programming.MVariable_Percentage();
			craftProgress.SetupVariable("Craft progress", "The current craft progress expressed as a percentage.", this, 0f, false, true);

			hasPower = new Programming.MVariable_Conditional();
			hasPower.SetupVariable("Has fuel/power?", "Does the machine currently have sufficient fuel/power?", this, false, false, true);
			
			onCraftComplete = new CraftComplete();
			onCraftComplete.SetupEvent("On crafting complete", "This executes when an item has been successfully crafted.", this);
		}


		protected override void Start()
		{
			base.Start();

			// Setting up UCP delegates
			ucp.SetPowerTextActive(true);
			ucp.onSwitchOn += new System.Action (TurnOn);
			ucp.onSwitchOff += new System.Action (TurnOff);

			// Setting up object inventory delegates
			objInv.onPowerInserted += new System.Action (UpdateVisuals);
			objInv.onPowerRestored += new System.Action (() => { SetHasFuel(true); });
			objInv.onPowerDepleted += new System.Action (() => { SetHasFuel(false); });

			// If created fresh from a creation, then hasFuel is false.
			if(loadedAsCreation)
			{
				SetHasFuel(false);
			}

			UpdateVisuals();

			// Turning the machine on, if it was left on
			if(PhotonNetwork.IsMasterClient && isOn.GetValue() == true)
			{
				ucp.SetIsOn(true);
			}

			// If the power was saved off, then loaded with the machine off, and then the power refueled, this makes sure it starts
			if(hasPower.GetValue() == true)
			{
				ucp.SetPowerTextActive(false);
			}

			// Crucial for what happens if the object was saved off halfway through crafting: because it was previously assumed that the object had been saved
			// during the middle of the crafting process, it would simply create the crafted item at the end of the crafting process if the object was loaded.
			// however, this is problematic because if the object was saved just before resource removal from the inputs, then loaded again, the reagents will never have been removed!
			// so now if an object is loaded, the checking is handled differently
			if(	PhotonNetwork.IsMasterClient &&
				loadedAsCreation == false && 
				enabled == true &&
				isGhost == false && 
				(float)craftProgress.GetValue() > 0f && 
				loadedCraftedItemAssetPath != string.Empty)
			{
				// Resumes at the saved progress. With 50% and craftTime 8 the craft starts at 4
				// seconds, and since _startTime is not 0 no fuel is drained again.
				StartCrafting(loadedCraftedItemAssetPath, (float)craftProgress.GetValue() / 100f * craftTime, true);
			}

			// Computing power per item
			if(powerType == MachinePowerType.Electric)
			{
				// Electric power cost grows with craftTime compared to day length: with a max
				// consumption of 10, an 8s craft and a 320s day, 10 * 8/800 gives 0.1.
				powerPerItem = powerObj.pMaxConsumption * (craftTime / (Singleton<GameManager>.Instance.ingameDayLength * 2.5f)); // The division here is magic, trust me ;)
			}
		}


		public override void ResetObjectForCreation()
		{
			base.ResetObjectForCreation();

			// Resetting all variables
			hasPower.SetValue(false, false);
			craftProgress.SetValue(0f, false);
			isCrafting = false;
			craftedItemAssetPath = string.Empty;
			displayedItemAssetPath = string.Empty;
		}





		// Check objectdata
		protected override void ObjectDataReceived()
		{
			base.ObjectDataReceived();

			// A joining client asks the master for the item being crafted, since craftProgress
			// alone cannot restart the craft.
			pView.RPC("SendObjectDataToPlayer", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);

			UpdateVisuals();
		}
		[PunRPC]
		protected void SendObjectDataToPlayer(int plrIndex)
		{
			// Nothing is sent while no craft has started.
			if(craftedItemAssetPath != string.Empty)
			{
				pView.RPC("ReceiveObjectData", PhotonNetwork.CurrentRoom.GetPlayer(plrIndex), craftedItemAssetPath);
			}
		}
		[PunRPC]
		protected void ReceiveObjectData(string _craftedItemAssetPath)
		{
			// The client joins the craft partway through, starting at the synced progress with
			// replicate false.
			if((float)craftProgress.GetValue() > 0f)
			{
				isCrafting = true;
				StartCrafting(_craftedItemAssetPath, (float)craftProgress.GetValue() / 100f * craftTime, false);
			}

			UpdateVisuals();
		}





		protected override void SetupAttributes()
		{
			base.SetupAttributes();

			if(powerType == MachinePowerType.Electric)
			{
				// Shown as coal with powerPerItem divided by 100.
				objectAttributes.Add(new ObjectAttribute(ObjectManager.Instance.attributeIcon_Power, "Coal usage: " + (powerPerItem / 100f) + " / item", new Color32(44, 50, 58, 255), new Color32(225, 225, 230, 255)));
			}
			else if(powerType == MachinePowerType.Petrol)
			{
				objectAttributes.Add(new ObjectAttribute(ObjectManager.Instance.attributeIcon_Power, "Petrol usage: " + powerPerItem + "L / item", new Color32(44, 50, 58, 255), new Color32(225, 225, 230, 255)));
			}

			objectAttributes.Add(new ObjectAttribute(ObjectManager.Instance.attributeIcon_Production, "Craft time: " + craftTime + "s", new Color32(44, 50, 58, 255), new Color32(225, 225, 230, 255)));
		}


		protected override void Update()
		{
			base.Update();

			if(powerObj != null)
			{
				powerObj.SetIsActive(isOn.GetValue(), false);
			}

			// If the machine is on and has power
			if(hasPower.GetValue() == true && isOn.GetValue() == true)
			{
				sounds.Startup();

				// If the machine doesn't have a recipe
				if(objInv.pOutputSlots[0].selectedRecipeAssetPath == string.Empty)
				{
					ucp.ShowScreenError("NO RECIPE SELECTED");
					craftContainer.gameObject.SetActive(false);
				}
				// If the machine can craft
				else
				{
					ucp.HideScreenError();

					// If the item being displayed and the item on the recipe are different, refresh
					if(displayedItemAssetPath != objInv.pOutputSlots[0].selectedRecipeAssetPath)
					{
						RefreshCraftContainerVisuals();
					}
					
					craftContainer.gameObject.SetActive(true);

					// If not currently crafting, start crafting
					if(isCrafting == false)
					{
						if(AreReqsFulfilled() == true)
						{
							noMatsText.enabled = false;

							if(objInv.Output_CanItemBeInserted(objInv.pOutputSlots[0].selectedRecipeAssetPath) == true)
							{
								ucp.HideScreenError();

								// Only the master removes inputs and starts crafting, so inputs
								// are used up once; other clients start through the StartCrafting
								// RPC.
								if(PhotonNetwork.IsMasterClient == true)
								{
									RemoveReqs();

									StartCrafting(objInv.pOutputSlots[0].selectedRecipeAssetPath, 0f, true);
								}
							}
							else
							{
								ucp.ShowScreenError("OUTPUT FULL");
							}
						}
						else
						{
							noMatsText.enabled = true;
						}
					}
					else
					{
						noMatsText.enabled = false;
					}
				}
			}
			// If the machine isn't on / doesn't have power
			else
			{
				craftContainer.gameObject.SetActive(false);
				noMatsText.enabled = false;
				sounds.Shutdown();
			}
		}


		protected virtual void AnimateVisuals()
		{
			if(isOn.GetValue() == true && hasPower.GetValue() == true)
			{
				// The fans take about three seconds to spin up from still to full speed or to spin
				// down again.
				fanSpeedMultiplier = Mathf.Clamp(fanSpeedMultiplier += (0.333f  * Time.deltaTime), 0f, 1f);
			}
			else
			{
				fanSpeedMultiplier = Mathf.Clamp(fanSpeedMultiplier -= (0.333f  * Time.deltaTime), 0f, 1f);
			}

			for(int i = 0; i < fans.Count; i ++)
			{
				// Every second fan turns 5% faster so that the fans stay out of step.
				fans[i].Rotate (Vector3.forward, (720f * Time.deltaTime) * fanSpeedMultiplier * (1f + (0.05f * (i % 2))), Space.Self);
			}
		}




		#region LOGIC
		protected virtual void TurnOn()
		{
			isOn.SetValue(true, false);

			// Both the local value and the RPC set isOn, so the caller is up to date before the
			// RPC comes back.
			pView.RPC("SetIsOn", RpcTarget.All, true);
		}

		protected virtual void TurnOff()
		{
			isOn.SetValue(false, false);

			pView.RPC("SetIsOn", RpcTarget.All, false);
		}
		[PunRPC]
		protected virtual void SetIsOn(bool _isOn)
		{
			isOn.SetValue(_isOn, false);
			ucp.SetIsOn(_isOn);
			UpdateVisuals();
		}


		protected void SetHasFuel(bool hasFuel)
		{
			// Setting hasPower MVariable
			hasPower.SetValue(hasFuel, false);

			ucp.SetPowerTextActive(!hasFuel);

			UpdateVisuals();
		}
		#endregion



		protected virtual void UpdateVisuals()
		{
			bool hasPower_bool = false;

			// On
			if(isOn.GetValue() == true)
			{
				if(hasPower.GetValue() == true)
				{
					uniLight.SetColor(UniversalLight.Color.Green);
					hasPower_bool = true;
				}
				else
				{
					uniLight.SetColor(UniversalLight.Color.Red);
				}

				ucp.SetScreenOn(true);
			}

			// Off
			else
			{
				uniLight.SetColor(UniversalLight.Color.Off);
				ucp.SetScreenOn(false);
			}

			// Setting smoke
			if(powerType != MachinePowerType.Electric)
			{
				if(hasPower_bool == true)
				{
					smokeParticles.Play();
				}
				else
				{
					smokeParticles.Stop();
				}
			}

			ucp.SetPowerTextActive(!hasPower.GetValue());
		}




		#region CRAFTING

		/// <summary>
		/// A recipe lists each input once per unit, so the paths are counted into amounts: [A, A,
		/// B] needs 2 of A and 1 of B.
		/// </summary>
		protected bool AreReqsFulfilled()
		{
			// Return false if the machine doesn't have a recipe selected
			if(objInv.pOutputSlots[0].selectedRecipeAssetPath == string.Empty)
			{
				return false;
			}

			// First, grab the list of requisites
			List<string> requisiteItemAssetPaths = new List<string>();
			List<string> distinctRequisiteItemAssetPaths = new List<string>();
			Dictionary<string, int> distinctReqAmounts = new Dictionary<string, int>();
			requisiteItemAssetPaths = ObjectManager.Instance.GetObjectReqs(objInv.pOutputSlots[0].selectedRecipeAssetPath);

			for(int i = 0; i < requisiteItemAssetPaths.Count; i ++)
			{
				if(distinctRequisiteItemAssetPaths.Contains(requisiteItemAssetPaths[i]) == false)
				{
					distinctRequisiteItemAssetPaths.Add(requisiteItemAssetPaths[i]);
					distinctReqAmounts.Add(requisiteItemAssetPaths[i], 1);
				}
				else
				{
					distinctReqAmounts[requisiteItemAssetPaths[i]] += 1;
				}
			}

			// For each distinct req, amount of the item in this machine must be greater than the count of that item in the reqlist
			for(int i = 0; i < distinctRequisiteItemAssetPaths.Count; i ++)
			{
				if(objInv.GetItemAmountInInputs(distinctRequisiteItemAssetPaths[i]) < distinctReqAmounts[distinctRequisiteItemAssetPaths[i]])
				{
					return false;
				}
			}

			return true;
		}
		/// <summary>
		/// Uses the same counting as AreReqsFulfilled, and must only run after it has returned
		/// true.
		/// </summary>
		protected void RemoveReqs()
		{
			// First, grab the list of requisites
			List<string> requisiteItemAssetPaths = new List<string>();
			List<string> distinctRequisiteItemAssetPaths = new List<string>();
			Dictionary<string, int> distinctReqAmounts = new Dictionary<string, int>();
			requisiteItemAssetPaths = ObjectManager.Instance.GetObjectReqs(objInv.pOutputSlots[0].selectedRecipeAssetPath);

			for(int i = 0; i < requisiteItemAssetPaths.Count; i ++)
			{
				if(distinctRequisiteItemAssetPaths.Contains(requisiteItemAssetPaths[i]) == false)
				{
					distinctRequisiteItemAssetPaths.Add(requisiteItemAssetPaths[i]);
					distinctReqAmounts.Add(requisiteItemAssetPaths[i], 1);
				}
				else
				{
					distinctReqAmounts[requisiteItemAssetPaths[i]] += 1;
				}
			}

			// For each distinct requisite, remove the appropriate amount of that item
			for(int i = 0; i < distinctRequisiteItemAssetPaths.Count; i ++)
			{
				objInv.RemoveAmountOfItem(distinctRequisiteItemAssetPaths[i], distinctReqAmounts[distinctRequisiteItemAssetPaths[i]], true);
			}
		}


		[PunRPC]
		protected void StartCrafting(string _craftedItemAssetPath, float _startTime, bool replicate)
		{
			// Deal with an existing coroutine
			if(craftCoroutine != null)
			{
				StopCoroutine(craftCoroutine);
				craftCoroutine = null;
			}

			isCrafting = true;
			craftedItemAssetPath = _craftedItemAssetPath;
			ucp.SetProgressBarOn(string.Empty);

			// Crafting process
			craftCoroutine = StartCoroutine(Craft(_craftedItemAssetPath, _startTime));

			// Resetting progress bar
			StartCoroutine(MoveProgressBar(_startTime));

			// Playing sounds
			StartCoroutine(PlayCraftSounds());

			// If needs propagation (i.e. this is the first call)
			if(replicate == true)
			{
				// Other clients get the same start time and replicate false, so the RPC is not
				// sent back again.
				pView.RPC("StartCrafting", RpcTarget.Others, _craftedItemAssetPath, _startTime, false);
			}
		}


		protected IEnumerator MoveProgressBar(float startTime)
		{
			// Counts up from startTime, so a resumed craft shows its saved progress right away.
			for(float i = startTime; i < craftTime; i += Time.deltaTime)
			{
				if(craftProgress != null)
				{
					craftProgress.SetValue((i / craftTime) * 100f, false);
				}

				ucp.SetProgressBarValue(i / craftTime);
				objInv.SetProgress((i / craftTime) * 100f);
				yield return new WaitForEndOfFrame();
			}

			if(craftProgress != null)
			{
				craftProgress.SetValue(100f, false);
			}

			ucp.SetProgressBarValue(1f);
			objInv.SetProgress(100f);
		}


		protected IEnumerator Craft(string _craftedItemAssetPath, float startTime)
		{
			// Sounds and animations
			// All of these are designed for a 8-second long crafting animation - but varying crafting lengths need resizing
			anim["coalautocrafter_craft"].speed = anim["coalautocrafter_craft"].length / craftTime;
			anim["coalautocrafter_craft"].time = 0f;
			anim.Play("coalautocrafter_craft");	

			// Draining fuel when the craft cycle begins
			if(startTime == 0f && PhotonNetwork.IsMasterClient == true)
			{
				objInv.DrainFuel(powerPerItem, true);
			}

			// The wait is split into 2s, craftTime-3 and 1s phases, with cool particles during the
			// middle one. Each phase either waits out what remains or removes its length from
			// startTime; with craftTime 8 and startTime 4 the waits are 0, 3 and 1 seconds.
			if(startTime < 2f)
			{
				yield return new WaitForSeconds(2f - startTime);
				startTime = 0f;
			}
			else
			{
				startTime -= 2f;
			}

			coolParticles.Play();
			float coolParticleTime = craftTime - 2f - 1f;
			if(startTime < coolParticleTime)
			{
				yield return new WaitForSeconds(coolParticleTime - startTime);
				startTime = 0f;
			}
			else
			{
				startTime -= coolParticleTime;
			}
			coolParticles.Stop();

			// Remaining
			if(startTime < 1f)
			{
				yield return new WaitForSeconds(1f - startTime);
			}
			else
			{
				startTime -= 1f;
			}


			// Inserting crafted item
			if(PhotonNetwork.IsMasterClient == true)
			{
				// Only the master inserts the item, so exactly one item is added, with a fill
				// level of 100.
				objInv.Output_InsertItem(_craftedItemAssetPath, 1, 100f, true);
				Singleton<AudioManager>.Instance.PlayEffectSound(transform.position, "glossy_click_10", 0.1f, 1.2f, 2f, 100f, RpcTarget.All);
			}
			yield return new WaitForEndOfFrame();





			// These represents the end of the crafting action
			isCrafting = false;
			craftCoroutine = null;

			// Event
			onCraftComplete.InvokeEvent(true);

			// Resetting visuals
			craftProgress.SetValue(0f, false);
			ucp.SetProgressBarValue(0f);
			objInv.SetProgress(0f);
		}


		protected IEnumerator PlayCraftSounds()
		{
			// Compact
			compactSound.volume = 0.06f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
			compactSound.Play();
			yield return new WaitForSeconds(0.25f);

			// Slam
			slamSound.volume = 0.25f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
			slamSound.Play();
			yield return new WaitForSeconds(0.75f);

			// Hydraulic start
			hydraulic_Start.volume = 0.06f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
			hydraulic_Start.Play();
			yield return new WaitForSeconds(2.4f);

			// Hydraulic loop
			hydraulic_Loop.volume = 0.06f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
			hydraulic_Loop.Play();

			// The loop waits for craftTime minus the earlier waits and a 1.5s fade window; with
			// craftTime 8 that is 3.6 seconds.
			yield return new WaitForSeconds(craftTime - 0.25f - 0.75f - 2.4f - 1.5f);

			// Fade out
			for(float i = 0f; i < 1f; i += Time.deltaTime)
			{
				hydraulic_Loop.volume = (0.06f * Singleton<SettingsManager>.Instance.effectsVolume / 100f) * (1f - i);
				yield return new WaitForEndOfFrame();
			}
			hydraulic_Loop.Stop();
		}
		#endregion




		#region CRAFTCONTAINERREFRESHER
		protected void RefreshCraftContainerVisuals()
		{
			displayedItemAssetPath = objInv.pOutputSlots[0].selectedRecipeAssetPath;
			itemIconImage.sprite = ObjectManager.Instance.GetObjectIcon(objInv.pOutputSlots[0].selectedRecipeAssetPath);
			itemNameText.text = ObjectManager.Instance.GetObjectName(objInv.pOutputSlots[0].selectedRecipeAssetPath);
		}
		#endregion




		/// <summary>
		/// Rewrites saveString as the crafter save, which adds the item being crafted, then runs
		/// the base save that writes it.
		/// </summary>
		public override void Save(string parentPath)
		{
			// Generate a filesafe directory name
			Singleton<SaveManager>.Instance.GenerateFilesafeDirectoryName(entityName, parentPath);
			
			// De-serializing
			PlaceableObject_Save baseSave = null;
			try
			{
				// If saveString cannot be parsed, the method returns and keeps the base save.
				baseSave = JsonUtility.FromJson<PlaceableObject_Save>(saveString);
			}
			catch(System.ArgumentException)
			{
				// Error catching: if JSONutilty throws exception as saveString has been corrupted somewhere along the way
				Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
				base.Save(parentPath);
				return;
			}

			// Creating the autocrafter save file
			NewAutocrafter_Save autocrafterSave = new NewAutocrafter_Save(
				baseSave.entityName,
				baseSave.objectGUID,
				baseSave.objectType,
				baseSave.position,
				baseSave.rotation,
				baseSave.objectPrefabAssetPath,
				baseSave.velocity,
				baseSave.angularVelocity,
				baseSave.currentHealth,

				// Autocrafter specific data
				craftedItemAssetPath);

			saveString = JsonUtility.ToJson(autocrafterSave, true);
			base.Save(parentPath);
		}


		public override void Load(string loadedString, string pathToObjectFolder)
		{
			// Call the base load function
			base.Load(loadedString, pathToObjectFolder);

			// If the item was loaded via Weather reconstruct (and is therefore a one-time creation protocol from the old chunk, then exit)
			if(loadedAsCreation == true)
			{
				return;
			}

			// Grab additional save data
			NewAutocrafter_Save autocrafterSave = null;
			
			try
			{
				autocrafterSave = JsonUtility.FromJson<NewAutocrafter_Save>(loadedString);
			}
			catch(System.ArgumentException)
			{
				Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
				return;
			}

			// Assign data
			if(autocrafterSave != null)
			{
				// Used only in Start, where the master resumes the craft.
				loadedCraftedItemAssetPath = autocrafterSave.craftedItem;
			}
		}
	}
}
