/*
 * Runs a networked knife-throwing machine: an RPC or a programmable function fires a knife, and
 * that starts a cooldown which Update counts down and turns into the isArmed variable. ThrowKnife
 * spawns the knife locally and, when asked to replicate, repeats itself on other clients with
 * replication off. LateUpdate places an aiming dot and sizes a light from the cooldown left, and
 * the programming function only throws while isArmed is true.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Game.EntityFramework;
using Photon.Pun;
using Game.Utilities;
using Game.UI;
using Game.Networking;
using Game.Saving;
using Game.Programming;
using Game.Combat;

namespace Game.ObjectScripts
{
	public class KnifeThrower : PlaceableObject
	{
		#region REFERENCES
		[Header("Knife thrower")]
		[SerializeField]
		protected GameObject knifePrefab;
		[SerializeField]
		protected Transform knifeThrowPoint;
		[SerializeField]
		protected Animation anim;
		[SerializeField]
		protected AudioSource throwAudio;
		[SerializeField]
		protected Transform dot;
		[SerializeField]
		protected Transform laserStartPoint;
		[SerializeField]
		protected LayerMask laserMask;
		[SerializeField]
		protected AudioClip cooldownCompleteSound;
		#endregion

		#region SETTINGS
		[SerializeField]
		protected float coolDownTime = 3f;
		#endregion

		#region VARIABLES
		MVariable_Conditional isArmed;
		#endregion

		#region FUNCTIONS
		ThrowKnifeFunction throwKnife;
		#endregion

		#region PRIVATE VARIABLES
		protected float currentCooldown = 0f;
		#endregion



		protected override void SetupFunctionality()
		{
			base.SetupFunctionality();

			isArmed = new MVariable_Conditional();
			isArmed.SetupVariable("Is armed?", "Is the knife thrower currently armed and ready to throw?", this, true, false, true);

			throwKnife = new ThrowKnifeFunction();
			throwKnife.SetupFunction("Throw knife", "Executing this will cause a knife to be thrown. Will not work if the knife thrower is not currently armed.", this);
		}


		protected override void Update()
		{
			base.Update();

			// Handling cooldown
			if(currentCooldown > 0f)
			{
				// The clamp stops the countdown at exactly 0, which the equality test in
				// ThrowKnife needs; a negative remainder would never rearm the thrower.
				currentCooldown = Mathf.Clamp(currentCooldown - Time.deltaTime, 0f, coolDownTime);
				isArmed.SetValue(false, false);
			}
			else
			{
				isArmed.SetValue(true, false);
			}
		}


		protected virtual void LateUpdate()
		{
			// Handling laser
			RaycastHit hit;
			if(Physics.Raycast(laserStartPoint.transform.position, laserStartPoint.forward, out hit, 30f, laserMask, QueryTriggerInteraction.Ignore))
			{
				dot.position = hit.point;
				dot.gameObject.SetActive(true);
			}
			else
			{
				dot.gameObject.SetActive(false);
			}

			// Handling light
			if(currentCooldown > 0f)
			{
				// Light size grows as the cooldown runs out: with coolDownTime 3 and 1.5 seconds
				// left it is 1 - 0.5 = 0.5.
				throwKnife.lightSize = 1f - (currentCooldown / coolDownTime);
				throwKnife.SetLightOn(true);
			}
			else
			{
				throwKnife.SetLightOn(false);
			}
		}


		[PunRPC]
		protected virtual void ThrowKnife(bool replicate)
		{
			if(currentCooldown == 0f)
			{
				anim.Play("knifethrower_throw");

				GameObject newKnife = Instantiate(knifePrefab);
				newKnife.transform.position = knifeThrowPoint.position;
				newKnife.transform.rotation = knifeThrowPoint.rotation;
				// Doubles the force on this spawned knife only; each client that runs this method
				// spawns its own local knife.
				newKnife.GetComponent<ThrowingKnife>().startForce *= 2f;
				newKnife.GetComponent<ThrowingKnife>().initialDir = -transform.right;
				currentCooldown = coolDownTime;

				// Scales a base volume of 0.1 by the effects setting out of 100, so a setting of
				// 50 gives 0.05.
				throwAudio.volume = 0.1f * Singleton<Settings.SettingsManager>.Instance.effectsVolume / 100f;
				throwAudio.pitch = Random.Range(0.9f, 1.1f);
				throwAudio.Play();

				// Sending to everyone else
				if(replicate)
				{
					// Other clients receive false, so they do not send the throw on again.
					pView.RPC("ThrowKnife", RpcTarget.Others, false);
				}

				StartCoroutine(Cooldown());
			}
		}


		protected IEnumerator Cooldown()
		{
			yield return new WaitForSeconds(2.5f);

			// Every client that threw runs this wait, so only the master client plays the ready
			// sound, sending it to all so it is heard once.
			if(PhotonNetwork.IsMasterClient)
			{
				Singleton<Audio.AudioManager>.Instance.PlayEffectSound(transform.position, cooldownCompleteSound.name, 0.1f, 1f, 2f, 50f, RpcTarget.All);
			}
		}



		// FUNCTIONS
		public class ThrowKnifeFunction : MFunction
		{
			KnifeThrower thrower;

			public override void SetupFunction(string _functionName, string _functionDesc, PlaceableObject _ownerObject)
			{
				base.SetupFunction(_functionName, _functionDesc, _ownerObject);

				thrower = (Game.ObjectScripts.KnifeThrower)_ownerObject;
			}

			public override void Execute_Internal()
			{
				base.Execute_Internal();

				if(thrower.isArmed.pValue == true)
				{
					// Passes false, so a throw started from here is not sent to other clients.
					thrower.ThrowKnife(false);
				}
				else
				{
					CreateErrorMessage("Not armed");
				}

				// Reported as done whether or not a knife was thrown.
				FunctionDone();
			}
		}
	}
}
