/*
 * A programmable rake trap that swings when its laser is tripped or when the scripted "Trigger
 * trap" function runs, and re-arms itself after a timed return. Swing clears isReady and enables
 * impacts for about 0.6 s. After a further wait it lerps the joint from -90 back to 0 over
 * resetTime before setting isReady again. LateUpdate copies isReady into the isArmed variable that
 * TriggerTrap checks. laserOn shows or hides the laser through UpdateLaser on Start, on every
 * value change and when object data arrives.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Game.EntityFramework;
using Game.Utilities;
using Game.Interaction;
using Photon.Pun;

using Game.Saving;
using Game.Programming;
using Game.Settings;

namespace Game.ObjectScripts
{
	public class RakeTrap : PlaceableObject
	{
		/// <summary>
		/// A script-callable function that triggers the owning trap. If the trap is not armed it
		/// reports "Not armed" instead. It calls FunctionDone in both cases, so the script
		/// continues either way.
		/// </summary>
		public class TriggerTrap : MFunction
		{
			public RakeTrap rakeTrap;

			public override void SetupFunction(string _functionName, string _functionDesc, PlaceableObject _ownerObject)
			{
				base.SetupFunction(_functionName, _functionDesc, _ownerObject);

				// The cast requires the owner to be a RakeTrap.
				rakeTrap = (RakeTrap)_ownerObject;
			}
			
			public override void Execute_Internal()
			{
				base.Execute_Internal();

				if(rakeTrap.isArmed.pValue)
				{
					rakeTrap.ManuallyTrigger();
				}
				else
				{
					CreateErrorMessage("Not armed");
				}

				FunctionDone();
			}
		}


		[Header("RakeTrap")]
        [SerializeField] protected HingeJoint joint;
        [SerializeField] protected float resetTime = 5.0f;
		[SerializeField] protected float damage = 60f;

		public float pDamage
		{
			get
			{
				return damage;
			}
		}

        [SerializeField] protected GameObject laser;
        [SerializeField] protected MeshRenderer lightRenderer;
        [SerializeField] protected Material lightRedMat;
        [SerializeField] protected Material lightYellowMat;
        [SerializeField] protected AudioSource beepAudio;
        [SerializeField] protected AudioSource whooshAudio;
        [SerializeField] protected RakeTrapImpactDetection impactDetection;
        protected bool isReady = true;

		//Programming
		public MVariable_Conditional laserOn = null;
        private MVariable_Conditional isArmed = null;


		private TriggerTrap triggerRakeTrap = null;

		protected override void SetupFunctionality()
		{
			base.SetupFunctionality();

			laserOn = new MVariable_Conditional();
			laserOn.SetupVariable("Automatic detection enabled?", "Is automatic laser detection enabled? If disabled, the trap will not operate unless manually triggered.", this, true, true, false);
			// Subscribing applies a toggle to the laser object as soon as the value changes.
			laserOn.onValueChanged += UpdateLaser;

			isArmed = new MVariable_Conditional();
			isArmed.SetupVariable("Is armed?", "Is the rake trap currently armed and ready to operate?", this, true, false, true);

			triggerRakeTrap = new TriggerTrap();
			triggerRakeTrap.SetupFunction("Trigger trap", "Manually triggers the rake trap. Will not work if the rake trap is not currently armed.", this);
		}

		protected override void Awake()
		{
			base.Awake();
		}

		protected override void Start()
		{
			base.Start();
        
			UpdateLaser();
		}

		protected virtual void LateUpdate()
        {
			// Refreshed every frame so scripts always read the current readiness.
			isArmed.SetValue(isReady, false);
		}

		protected override void ObjectDataReceived()
		{
			base.ObjectDataReceived();
			
			//Updating laser
			UpdateLaser();
		}

        protected void UpdateLaser()
        {
            if (laserOn.GetValue())
            {
                laser.SetActive(true);
            }
            else
            {
                laser.SetActive(false);
            }
        }

        public void LaserTripped()
        {
            if (isReady)
            {
                // Every client runs the swing through the RPC, and each one checks isReady again
                // inside Swing.
                pView.RPC("Swing_Networked", RpcTarget.All);
            }
        }

		/// <summary>
		/// Unlike LaserTripped, this starts Swing only on the local client and sends no RPC.
		/// </summary>
		protected void ManuallyTrigger()
		{
			if(isReady)
			{
				StartCoroutine(Swing());
			}
		}

		[PunRPC]
		protected void Swing_Networked()
		{
			StartCoroutine(Swing());
		}

		protected IEnumerator Swing()
        {
			// A swing already under way is not started a second time.
			if (!isReady)
			{
				yield break;
			}

            isReady = false;

            // The beep plays only while laser detection is on.
            if (laser.activeSelf)
            {
                beepAudio.pitch = Random.Range(1.1f, 1.2f);
                beepAudio.volume = ((0.05f * Singleton<SettingsManager>.Instance.effectsVolume) / 100f);
                beepAudio.Play();
            }
            // The light stays yellow from the swing until the return finishes, then turns red when
            // the trap is ready.
            lightRenderer.material = lightYellowMat;

			impactDetection.hitLocalPlayer = false;
            impactDetection.hitRobots.Clear();
            impactDetection.impactsEnabled = true;

            // A target of -90 swings the arm; 0 is the armed position.
            JointSpring js = new JointSpring { spring = 1100, damper = 120, targetPosition = -90 };
            joint.spring = js;

			yield return new WaitForSeconds(0.05f);
            whooshAudio.pitch = Random.Range(0.6f, 0.8f);
            whooshAudio.volume = ((0.15f * Singleton<SettingsManager>.Instance.effectsVolume) / 100f);
            whooshAudio.Play();

            yield return new WaitForSeconds(0.6f);

			impactDetection.impactsEnabled = false;

			// With the default resetTime of 5, the trap is ready again after about 0.05 + 0.6 +
			// 1.1 + 5 = 6.75 s.
			yield return new WaitForSeconds(1.1f);

            // Advances the spring target from -90 toward 0 once per frame in proportion to the
            // elapsed time.
            for (float i = 0f; i < resetTime; i += Time.deltaTime)
            {
                js.targetPosition = Mathf.Lerp(-90f, 0f, i/resetTime);
                joint.spring = js;
                yield return new WaitForEndOfFrame();
            }

            lightRenderer.material = lightRedMat;

            isReady = true;
        }
	}
}
