/*
 * Drives a machine control panel: a breaker switch that turns the machine on and off over the
 * network, status lights, panel sounds, and opening the machine's inventory display. A click on
 * the switch sends the flipped state to every client through the parent PlaceableObject's
 * PhotonView. SetIsOn then plays the breaker animation and sound, raises onSwitchOn or
 * onSwitchOff, and recolours the lights. Clients that are not the master ask the master for the
 * current panel state when they start.
 */
using System;
using UnityEngine;
using Photon.Pun;
using Game.Interaction;
using Game.Utilities;
using Game.UI;
using Game.CreationFramework;
using Game.EntityFramework;
using Game.Settings;

namespace Game.Manufacturing
{
	public class BasicUniversalControlPanel : MonoBehaviour
	{
		[Header("References")]
		[SerializeField] protected InteractableObject switchIntObj;
		[SerializeField] protected InteractableObject mainIntObj;
		[SerializeField] protected Animation anim;
		[SerializeField] protected MeshRenderer lightRend;
		[SerializeField] protected Light redLight;
		[SerializeField] protected Light greenLight;
		[SerializeField] protected AudioSource switchOnSound;
		[SerializeField] protected AudioSource switchOffSound;
		[SerializeField] protected AudioSource openSound;
		[SerializeField] protected AudioSource closeSound;
		[SerializeField] protected CoalHopper coalHopper;
		[SerializeField] protected ObjectInventory objInv;

		[Header("Materials")]
		[SerializeField] protected Material redLightMat;
		[SerializeField] protected Material greenLightMat;

		// Actions
		public Action onSwitchOn = null;
		public Action onSwitchOff = null;

		public CoalHopper pCoalHopper { get { return coalHopper; } }
		public ObjectInventory pObjInv { get { return objInv; } }
		public bool isOn { get; protected set; } = false;

		protected virtual void Start()
		{
			// We are a client and need to get the status of the machine.
			if (!PhotonNetwork.IsMasterClient)
			{
				GetUCPDataFromMaster();
			}
		}

		protected virtual void GetUCPDataFromMaster()
		{
			PlaceableObject parent = GetComponentInParent<PlaceableObject>();
			// The master is told which actor asked, so it can reply to that player alone.
			parent.pView.RPC("PushUCPDataToPlayer", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
		}

		public void SwitchInteracted()
		{
			PlaceableObject parent = GetComponentInParent<PlaceableObject>();
			// isOn is not changed here. Each client, this one included, updates only when the RPC
			// arrives.
			parent.pView.RPC("SetUCPIsOn", RpcTarget.All, !isOn);
		}

		public virtual void SetIsOn(bool _isOn)
		{
			// Store old status to determine whether we are actually changing the state
			bool old = isOn;

			// Set new status
			isOn = _isOn;

			// Setting the same value again skips the animation, sound and callbacks, and only
			// refreshes the lights.
			if (isOn == false && old == true)
			{
				switchIntObj.SetActionTitle("turn on");

				// Animation.Stop rewinds the clip, so the current point is read first. A flip in
				// progress then reverses from where it is, while a fresh turn-off starts at the
				// end and plays backwards.
				float time = anim["UCP_BreakerFlip"].normalizedTime;
				anim.Stop();

				if (time != 0) anim["UCP_BreakerFlip"].normalizedTime = time;
				else anim["UCP_BreakerFlip"].normalizedTime = 1;
				anim["UCP_BreakerFlip"].speed = -1;
				anim.Play("UCP_BreakerFlip");

				// Scales a base volume by the settings value: an effectsVolume of 50 gives 0.05.
				switchOffSound.volume = 0.1f * SettingsManager.Instance.effectsVolume / 100.0f;
				switchOffSound.Play();

				// Notify anyone listening
				if (onSwitchOff != null) { onSwitchOff(); }
			}
			else if (isOn == true && old == false)
			{
				switchIntObj.SetActionTitle("turn off");

				float time = anim["UCP_BreakerFlip"].normalizedTime;
				anim.Stop();

				if (time != 0) anim["UCP_BreakerFlip"].normalizedTime = time;
				else anim["UCP_BreakerFlip"].normalizedTime = 0;
				anim["UCP_BreakerFlip"].speed = 1;
				anim.Play("UCP_BreakerFlip");

				switchOnSound.volume = 0.1f * SettingsManager.Instance.effectsVolume / 100.0f;
				switchOnSound.Play();

				// Notify anyone listening
				if (onSwitchOn != null) { onSwitchOn(); }
			}

			// Runs on every call, so the lights match isOn even when the state did not change.
			UpdateLight();
		}

		protected void UpdateLight()
		{
			if (isOn)
			{
				redLight.enabled = false;
				greenLight.enabled = true;
				lightRend.material = greenLightMat;
			}
			else
			{
				redLight.enabled = true;
				greenLight.enabled = false;
				lightRend.material = redLightMat;
			}
		}

		public void PlayOpenSound()
		{
			openSound.volume = 0.06f * SettingsManager.Instance.effectsVolume / 100.0f;
			openSound.Play();
		}

		public void PlayCloseSound()
		{
			closeSound.volume = 0.06f * SettingsManager.Instance.effectsVolume / 100.0f;
			closeSound.Play();
		}

		public void Interacted()
		{
			// Ignores clicks while the inventory display or the creation menu is open, or while
			// the display reports that it was just closed.
			if (ObjectInventoryDisplay.Instance.isOpen || ObjectInventoryDisplay.Instance.pJustClosed || CreationMenu.Instance.isOpen)
			{
				return;
			}

			PlayOpenSound();

			// Uses the ObjectInventory found on this object or its parents, not the objInv field.
			ObjectInventoryDisplay.Instance.Open(GetComponentInParent<ObjectInventory>());
		}

		public void Hovered()
		{
			if (ObjectInventoryDisplay.Instance.isOpen)
			{
				// Blocks the main interaction while the inventory display is open. It is
				// re-enabled on the next hover after the display closes.
				mainIntObj.interactable = false;
				return;
			}

			mainIntObj.interactable = true;
		}
	}
}
