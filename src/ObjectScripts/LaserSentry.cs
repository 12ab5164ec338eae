using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Game.EntityFramework;
using Photon.Pun;
using Game.Utilities;
using Game.BotFramework;
using Game.Effects;

namespace Game.ObjectScripts
{
	/// <summary>
	/// Sentry that fires a hitscan laser at targetRobot, damages and knocks back robots, and shows
	/// a short-lived beam on every client.
	/// </summary>
	public class LaserSentry : Sentry
	{
		#region REFERENCES
		[Header("Laser sentry references")]
		[SerializeField]
		protected GameObject rayPrefab;
		#endregion

		#region SETTINGS
		[Header("Laser sentry settings")]
		[SerializeField]
		protected float rayDisplayTime = 0.1f;
		#endregion



		/// <summary>
		/// The coroutine handle is stored before the coroutine body first runs.
		/// </summary>
		protected override void Shoot()
		{
			shootCoroutine = StartCoroutine(Shoot_Process());
		}


		protected IEnumerator Shoot_Process()
		{
			// If already shooting, exit
			if(shootCoroutine != null)
			{
				yield return null;
			}

			// If no target is set, exit immediately
			if(targetRobot == null)
			{
				yield return null;
			}

			// Formatting data to send
			pView.RPC("Shoot_Networked_Wrapper", RpcTarget.Others);

			// Playing shooting sound
			Singleton<Audio.AudioManager>.Instance.PlayEffectSound(transform.position, shootSoundClip.name, 0.1f, Random.Range(0.8f, 1.2f), 3f, 150f, RpcTarget.All);
			
			// Performing a raycast to find which target was hit
			Vector3 shootDir = Vector3.Normalize(targetRobot.transform.position - shootPoint.transform.position);
			RaycastHit hit;
			// The ray reaches five times detectionRange, so a target at the edge of detection is
			// still hit.
			if(Physics.Raycast(shootPoint.position, shootDir, out hit, detectionRange * 5f, visionLayerMask))
			{
				if(hit.transform.gameObject.layer == LayerMask.NameToLayer("Robot"))
				{
					BotEntity hitBot = hit.transform.gameObject.GetComponentInParent<BotEntity>();
					if(hitBot != null)
					{
						// Damaging bot
						hitBot.Damage(bulletDamage * GameManager.Instance.defenseDamageAgainstRobots_Multiplier, null);
						hitBot.ChangeAggression(95f, true, 1f);
						hitBot.botRB.AddForce(shootDir.normalized * 40f * GameManager.Instance.defenseDamageAgainstRobots_Multiplier, ForceMode.Impulse);
						EffectsManager.Instance.CreateSparks(hit.point, hit.normal, 1f);
					}
				}

				pView.RPC("CreateRay", RpcTarget.All, shootPoint.position, hit.point);
			}
			else
			{
				// On a miss the beam is still drawn, out to the full ray length along shootDir.
				pView.RPC("CreateRay", RpcTarget.All, shootPoint.position, shootPoint.position + (shootDir * (detectionRange * 5f)));
			}

			// Yielding so that the ray will show
			yield return new WaitForSeconds(rayDisplayTime);

			// A small delay to prevent machine gunning
			yield return new WaitForSeconds(0.5f);

			shootCoroutine = null;
		}


		[PunRPC]
		protected override void Shoot_Networked_Wrapper()
		{
			// Remote copies only wait out the display and cooldown delays; damage is applied only
			// where Shoot_Process runs.
			StartCoroutine(Shoot_Networked());
		}

		protected IEnumerator Shoot_Networked()
		{
			// If already shooting, exit
			if(shootCoroutine != null)
			{
				yield return null;
			}
			
			// Yielding so that the ray will show
			yield return new WaitForSeconds(rayDisplayTime);

			// A small delay to prevent machine gunning
			yield return new WaitForSeconds(1f);

			shootCoroutine = null;
		}


		/// <summary>
		/// Draws a beam between two points and destroys it after rayDisplayTime.
		/// </summary>
		[PunRPC]
		protected void CreateRay(Vector3 start, Vector3 end)
		{
			// Creating a visible ray
			Transform renderObj = Instantiate(rayPrefab).transform;
			renderObj.name = "LaserSentryRay";
			Vector3 middlePos = (start + end) / 2f;
			renderObj.transform.position = middlePos;
			// The scale is halved because the prefab's length seems to span two units along local
			// Y; for a 10-unit shot the Y scale is 5.
			float newScaleZ = Vector3.Distance(start, end) / 2f;
			renderObj.localScale = new Vector3(renderObj.localScale.x, newScaleZ, renderObj.localScale.z);

			renderObj.LookAt(start, Vector3.up);
			// LookAt points local Z at start, and the extra 90 degrees on X lines local Y, the
			// stretched axis, up with the beam.
			renderObj.eulerAngles = new Vector3(renderObj.eulerAngles.x + 90f, renderObj.eulerAngles.y, renderObj.eulerAngles.z);
			Destroy(renderObj.gameObject, rayDisplayTime);
		}
	}
}
