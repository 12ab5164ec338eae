using PlayerState = Game.Player.PlayerControl.ePlayerState;
using System.Collections;
using UnityEngine;
using Game.Settings;
using Game.Saving;
using ExitGames.Client.Photon;
using Game.Networking;
using Photon.Pun;
using System.Collections.Generic;
using System;
using UnityEngine.UI;
using Game.Audio;
using Game.Utilities;

namespace Game.Player
{
	/// <summary>
	/// Needs a CharacterController on the same object; Awake reads it with GetComponent and every
	/// move, ground check and cast uses it.
	/// </summary>
	[RequireComponent(typeof(CharacterController))]
	public class PlayerMovement : Utilities.Singleton<PlayerMovement>
	{
		/// <summary>
		/// Separate from canMove: when false, Update skips MovePlayer and jump input, so gravity is
		/// not applied either, while animation, air time and footsteps still update.
		/// </summary>
		public bool movementEnabled_Master = true; //used by vehicles to control player movement such as in the Corvette convertable. This will stop the player from standing on the rooftop of the convertable while driving
		#region _VARIABLES

		[Header("Ability Settings")]
		[HideInInspector]
		public bool canMove = true;
		[HideInInspector]
		public bool movementConstricted;
		[HideInInspector]
		public bool canJump = true;

		[Header("Movement Settings")]
		[SerializeField]
		protected float walkSpeed = 5f;
		[SerializeField]
		protected float sprintMultiplier = 2f;
		[SerializeField]
		protected float jumpMultiplier = 4.5f;
		[SerializeField]
		protected float gravityMultiplier = 1f;

		[Header("Physics Interactions Settings")]
		[SerializeField]
		protected bool canInteractWithRigidbodies = true;
		[SerializeField, Range(0, 5)]
		protected float pushForceMultiplier = 1.5f;
		[SerializeField, Range(1, 20)]
		protected float maxPushForceMagnitude = 8.0f;

		[Header("Custom axis setttings")]
		[SerializeField]
		protected float sensitivity = 6;
		[SerializeField]
		protected float dead = 0.001f;

		[Header("Jumping and falling")]
		[SerializeField]
		protected AnimationCurve jumpCurve;
		protected Vector3 movement = Vector3.zero;

		protected CharacterController controller;

		private bool isJumping;

		[Header("Anti-jitter Settings")]
		[SerializeField]
		protected float slopeForce;
		[SerializeField]
		protected float slopeForceRayLength;

		[Header("References")]
		[SerializeField]
		protected PlayerControl playerControl;

		// Events
		public System.Action onJump;
		public System.Action onLand;
		#endregion
		#region _PROPERTIES
		public CharacterController pController
		{
			get { return controller; }
		}

		public Vector3 pMovement
		{
			get { return movement; }
		}

		public bool pIsJumping
		{
			get { return isJumping; }
		}

		public float airTime {
			get; protected set;
		} = 0f;

		#endregion

		#region MONOBEHAVIOUR


		/// <summary>
		/// The null check makes Awake return before the singleton base runs when the object is
		/// already destroyed, so no instance or controller is set.
		/// </summary>
		protected override void Awake()
		{
			if (gameObject == null || this == null)
				return;
			base.Awake();
			controller = GetComponent<CharacterController>();

			//check if we are in the golden valley
			if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "GoldenValley")
            {
				// Only in the scene named "GoldenValley"; with walkSpeed 5 this gives a sprint
				// speed of 75 units per second, before the game speed multiplier.
				sprintMultiplier = 15.0f;
            }
		}

		/// <summary>
		/// On scene start.
		/// </summary>
		protected virtual void Start()
		{
			airTime = 0;
			// Runs for the object's whole lifetime, since the loop inside never ends.
			StartCoroutine(RecordPosition());
		}

		/// <summary>
		/// Records current position while moving
		/// </summary>
		protected IEnumerator RecordPosition()
		{
			// Waits one second first, so the first point is taken after spawn positioning has had
			// a second to settle.
			yield return new WaitForSeconds(1);
			while (true)
			{
				if (positionHistory.Count > 0)
				{

					// A point is added only after moving more than 0.1 units from the last one, so
					// standing still does not flush the history.
					if (Vector3.Distance(positionHistory[positionHistory.Count - 1], transform.position) > .1f)
					{
						positionHistory.Add(transform.position);
					}


				}
				else
				{
					positionHistory.Add(transform.position);
				}


				// Keeps at most posHistoryCapacity (8) points; at one sample every 0.25 s this
				// covers at least 2 seconds of movement.
				if (positionHistory.Count > posHistoryCapacity)
				{
					positionHistory.RemoveAt(0);
				}

				if (positionHistory.Count > 0)
				{
					// Sends the oldest kept point, not the newest, so the networked player gets a
					// position from some time back.
					playerControl.pNetworkedPlayer.SetMostRecentPosPoint(positionHistory[0]);
				}

				yield return new WaitForSeconds(0.25f);
			}

		}

		/// <summary>  
		/// Used for checking player input and providing movement.  
		/// Also checks player's position and resets position if the player falls out of bounds.
		/// </summary>
		float sprintAnimDelta = 0;
		/// <summary>
		/// Order matters: the axes are smoothed before MovePlayer reads them, and MovePlayer adds
		/// ground distance before UpdateFootsteps spends it.
		/// </summary>
		protected virtual void Update()
		{
			UpdateHorizontalAxis();
			UpdateVerticalAxis();

			if (canMove && !movementConstricted && !playerControl.pIsTypingInputField)
			{
				anim.SetFloat("Vertical", verticalAxis);
				anim.SetFloat("Horizontal", horizontalAxis);
			}
			else
			{
				anim.SetFloat("Vertical", 0);
				anim.SetFloat("Horizontal", 0);
			}

			// The spherecast result is used both for the animator and for jump and landing checks,
			// instead of controller.isGrounded.
			bool grounded = isGrounded();
			if (anim.GetBool("Grounded") != grounded)
			{
				anim.SetBool("Grounded", grounded);
			}

			//Movement
			if (movementEnabled_Master)
			{
				if (!playerControl.pPlayerHealth.isDead)
				{
					MovePlayer();
					// Needs current power above zero; with zero power the jump key is ignored even
					// when grounded.
					if (Input.GetKeyDown(SettingsManager.Instance.pKey_Jump) && !isJumping && canJump &&
						grounded && !movementConstricted && PlayerHealth.Instance.pCurrentPower > 0.0f && !playerControl.pIsTypingInputField)
					{
						isJumping = true;
						
						if (onJump != null)
							onJump.Invoke();

						jumpAudioSource.pitch = UnityEngine.Random.Range(0.85f, 1.15f);
						jumpAudioSource.volume = .15f * (SettingsManager.Instance.effectsVolume / 100f);
						jumpAudioSource.Play();
						StartCoroutine(Jump());
					}
				}
			}

			

			//reset air time if on ground
			if (!grounded && 
				playerControl.isInVehicle == false
				)
			{
				airTime += Time.deltaTime;
				anim.SetFloat("AirTime", airTime);
			}
			else
			{
				// Landing fires once, on the first grounded frame after any air time, and also
				// cancels isJumping in case the Jump coroutine is still running.
				if (airTime > 0 && playerControl.isInVehicle == false)
				{
				
					if (onLand != null)
						onLand.Invoke();

					if (airTime > minAirTimeForLandSound)
					{
						// Loudness scales with fall time: 0.8 s in the air gives 0.2 at full
						// effects volume; the factor is clamped to 0.2 to 2, so the top is 0.4.
						float volLevel = 0.2f * Mathf.Clamp(airTime / 0.8f, 0.2f, 2f) * (SettingsManager.Instance.effectsVolume / 100f);
						landAudioSource.volume = volLevel;
						landAudioSource.pitch = UnityEngine.Random.Range(0.75f, 1);
						landAudioSource.Play();
					}

					isJumping = false;
					
					anim.SetFloat("AirTime", 0);
					airTime = 0f;
				}
			}

			//reset position if player falls out of bounds
			if (transform.position.y <= -75f)
			{
				transform.position = new Vector3(transform.position.x, 20f, transform.position.z);
				movement.y = 0;
			}

			UpdateFootsteps();
		}
		#endregion

		#region PUBLIC FUNCTIONS

		/// <summary>
		/// Disables the Character Controller component.
		/// </summary>
		public void DisableController()
		{
			controller.enabled = false;
		}

		/// <summary>
		/// Enables the Character Controller component.
		/// </summary>
		public void EnableController()
		{
			controller.enabled = true;
		}

		/// <summary>
		/// Move the character controller by given amount over time.
		/// </summary>
		public void Move(Vector3 movement, float moveTime)
		{
			StartCoroutine(Move_Process(movement, moveTime));
		}

		/// <summary>
		/// Process movement of this transform over time. Use this to move platforms while riding them. Use only if not using a rigidbody!
		/// </summary>
		protected IEnumerator Move_Process(Vector3 movement, float moveTime)
		{
			// Applies a share of the vector each frame scaled by delta time, so the total distance
			// matches the given vector; the time counts up after each end-of-frame wait.
			float i = 0;
			while (i < moveTime)
			{
				float step = Mathf.Min(Time.deltaTime, moveTime - i);
				controller.Move(movement * (step / moveTime));
				yield return new WaitForEndOfFrame();
				i += Time.deltaTime;
			}
		}
		#endregion

		#region PROTECTED FUNCTIONS

		/// <summary>
		/// Checks if the character is grounded by sending a spherecast down and returning true if something is hit.
		/// </summary>
		public bool isGrounded()
		{
			RaycastHit hitInfo = new RaycastHit();
			bool hit = Physics.SphereCast(transform.position, controller.radius * 0.75f, Vector3.down, out hitInfo, controller.height / 2 + 0.02f);

			return hit;
		}

		/// <summary>
		/// Applies movement to player's character. Includes walking, sprinting, gravity, as well as movement based on ground's angle.
		/// </summary>
		protected float groundDistanceTravelled = 0;
		/// <summary>
		/// Separate counter so the footsteps other players hear can use their own stride length.
		/// </summary>
		protected float groundDistanceTravelled_1 = 0; //for when other players hear the footsteps from third person

		[Header("Footsteps")]
		[SerializeField]
		protected float footstepRequiredDistance = 1;
		[SerializeField]
		protected float footstepRequiredDistance_ThirdPerson = 1;
		[SerializeField]
		protected AudioClip[] sandFootstepSounds;
		[SerializeField]
		protected AudioClip[] genericFootstepSounds;
		[SerializeField]
		protected AudioClip[] conreteFootstepSounds;
		[SerializeField]
		protected GameObject audioSourceObject;
		[SerializeField]
		protected float minAirTimeForLandSound = .5f;
		
		[HideInInspector]
		public List<Vector3> positionHistory = new List<Vector3>();
		protected int posHistoryCapacity = 8;

		[Header("Jumping and Landing")]
		[SerializeField]
		protected AudioSource jumpAudioSource;
		[SerializeField]
		protected AudioSource landAudioSource;

		[Header("Animation")]
		[SerializeField]
		protected Animator anim;
		public Animator pAnim { get { return anim; } }

		/// <summary>
		/// Runs once a frame while alive and with master movement on; it builds the move vector,
		/// drains stamina while sprinting and adds ground distance for footsteps.
		/// </summary>
		private void MovePlayer()
		{
			float playerSpeedMultiplier = 1.0f;
			if (GameManager.InstanceExists)
				playerSpeedMultiplier = GameManager.Instance.playerSpeedMultiplier;

			float forwardSpeed = walkSpeed * playerSpeedMultiplier;
			float velocity = Mathf.Sqrt(Mathf.Pow(controller.velocity.x, 2) + Mathf.Pow(controller.velocity.z, 2));
			// Maps speed above walking onto 0 to 1 for the sprint blend. With forward speed 5 and
			// multiplier 2, a speed of 7.5 gives 2.5 / 5 = 0.5. A multiplier of 1 makes the
			// divisor zero.
			float forwardSprintRate = Mathf.Clamp(velocity - forwardSpeed, 0, forwardSpeed * sprintMultiplier) / ((forwardSpeed * sprintMultiplier) - forwardSpeed);
			sprintAnimDelta = Mathf.Lerp(sprintAnimDelta, forwardSprintRate, Time.deltaTime * 3);

			anim.SetFloat("Sprint", sprintAnimDelta);

			if (Input.GetKey(SettingsManager.Instance.pKey_Sprint) && PlayerHealth.Instance.CanSprint())
			{
				// Stamina drains only while there is horizontal movement, at 8 per second times
				// the game's drain multiplier.
				if (Mathf.Abs(movement.x) > 0.0f || Mathf.Abs(movement.z) > 0.0f)
				{
					forwardSpeed = forwardSpeed * sprintMultiplier;
					float playerStaminaDrainRate_Multiplier = 1.0f;
					if (GameManager.InstanceExists)
						playerStaminaDrainRate_Multiplier = GameManager.Instance.playerStaminaDrainRate_Multiplier;
					
					PlayerHealth.Instance.currentStamina -= 8 * Time.deltaTime * playerStaminaDrainRate_Multiplier;
				}
				
			}

			if (controller.isGrounded)
			{
				if (canMove && !movementConstricted && !playerControl.pIsTypingInputField)
				{
					// On the ground, a downward speed equal to stepOffset keeps the controller
					// pressed to the floor so isGrounded stays true on the next frame.
					movement = new Vector3(horizontalAxis * forwardSpeed, -controller.stepOffset, verticalAxis * forwardSpeed);
					movement = transform.TransformDirection(movement);
					ClampMovement();
				}
				else
				{
					movement = new Vector3(0, -controller.stepOffset, 0);
				}
			}
			else
			{
				if (canMove && !movementConstricted && !playerControl.pIsTypingInputField)
				{

					// In the air the vertical speed is kept, so gravity builds up over frames
					// while steering still follows the input.
					movement = new Vector3(horizontalAxis * forwardSpeed, movement.y, verticalAxis * forwardSpeed);
					movement = transform.TransformDirection(movement);
					ClampMovement();
				}
			}

			if (!canMove || movementConstricted || playerControl.pIsTypingInputField)
			{
				movement.x = 0;
				movement.z = 0;
			}

			// Gravity is added every frame, including on the ground, after the stepOffset
			// push-down has been set.
			movement.y += Physics.gravity.y * gravityMultiplier * Time.deltaTime;

			if (horizontalAxis != 0f || verticalAxis != 0)
			{
				if (IsOnSlope())
				{
					// Only while there is input on a slope; the extra push down keeps the
					// controller on the slope instead of stepping off it while walking down.
					controller.Move((movement * Time.deltaTime) + (Vector3.down * controller.height / 2 * slopeForce * Time.deltaTime));
				}
				else
				{
					controller.Move(movement * Time.deltaTime);
				}
			}
			else
			{
				controller.Move(movement * Time.deltaTime);
			}

			if (isGrounded())
			{
				// Distance is counted as |x| + |z|, not the straight-line length, so diagonal
				// walking fills it faster than straight walking.
				groundDistanceTravelled += Mathf.Abs(movement.x * Time.deltaTime) + Mathf.Abs(movement.z * Time.deltaTime);
				groundDistanceTravelled_1 += Mathf.Abs(movement.x * Time.deltaTime) + Mathf.Abs(movement.z * Time.deltaTime);
			}
		}

		/// <summary>
		/// Jump the player using an animation curve to allow for varying height jumps.
		/// </summary>
		private IEnumerator Jump()
		{
			// Slope limit is raised to 90 for the jump so rising along a wall does not count as
			// hitting a slope; it is put back when the loop ends.
			float savedSlopeLimit = controller.slopeLimit;
			controller.slopeLimit = 90.0f;
			controller.velocity.Set(controller.velocity.x, 0, controller.velocity.y);

			playerControl.pNetUtils.SendBodyAnimTrigger("Jump", RpcTarget.All);

			float timeInAir = 0f;
			do
			{
				// The curve is read by seconds since the jump started, so its time axis sets the
				// rise over time; it stacks on the normal movement, which keeps pulling down with
				// gravity.
				float jumpForce = jumpCurve.Evaluate(timeInAir);
				controller.Move(Vector3.up * jumpForce * jumpMultiplier * Time.deltaTime);
				timeInAir += Time.deltaTime;
				yield return null;
			} while (!controller.isGrounded && controller.collisionFlags != CollisionFlags.Above && playerControl.isInVehicle == false);

			controller.slopeLimit = savedSlopeLimit;
			isJumping = false;
		}

		/// <summary>
		/// Ensures that the controller does not move faster than what the walk speed is while jumping.
		/// </summary>
		private void ClampMovement()
		{
			float playerSpeedMultiplier = 1.0f;
			if (GameManager.InstanceExists)
				playerSpeedMultiplier = GameManager.Instance.playerSpeedMultiplier;

			float forwardSpeed = walkSpeed * playerSpeedMultiplier;
			if (Input.GetKey(SettingsManager.Instance.pKey_Sprint) && PlayerHealth.Instance.CanSprint())
			{
				forwardSpeed = forwardSpeed * sprintMultiplier;
			}

			// With no coolant left the speed cap drops to 65%, so sprint speed 10 becomes 6.5.
			if (PlayerHealth.Instance.pCurrentCoolant == 0)
			{
				forwardSpeed *= 0.65f;
			}

			float movementY = movement.y;
			// Only horizontal speed is clamped; the vertical part is saved and put back so gravity
			// and the step push are not cut off.
			movement = Vector3.ClampMagnitude(new Vector3(movement.x, 0, movement.z), forwardSpeed);
			movement.y = movementY;
		}

		/// <summary>
		/// [CALLED INHERENTLY] Applies force to hit rigidbodies while walking.
		/// </summary>
		protected virtual void OnControllerColliderHit(ControllerColliderHit hit)
		{
			if (!canInteractWithRigidbodies) return;

			Rigidbody body = hit.collider.attachedRigidbody;
			if (body == null || body.isKinematic)
				return;

			// Pushes only sideways along the move direction, capped at maxPushForceMagnitude, as
			// one impulse at the contact point per hit.
			Vector3 pushForce = new Vector3(hit.moveDirection.x, 0, hit.moveDirection.z) * pushForceMultiplier;
			pushForce = Vector3.ClampMagnitude(pushForce, maxPushForceMagnitude);
			body.AddForceAtPosition(pushForce, hit.point, ForceMode.Impulse);
		}

		protected bool IsOnSlope()
		{
			// Never a slope while jumping, so the extra downward push cannot cut a jump short.
			if (isJumping)
				return false;

			RaycastHit hit;

			if (Physics.Raycast(transform.position, Vector3.down, out hit, (controller.height / 2) * slopeForceRayLength))
				if (hit.normal != Vector3.up)
					return true;

			return false;
		}

		/// <summary>
		/// Overrides the current movement vector.
		/// </summary>
		public void SetMovementVector(Vector3 newMovement)
		{
			movement = newMovement;
		}

		/// <summary>
		/// Returns true if the player is able to move and is holding the sprint key.
		/// </summary>
		public bool isSprinting()
		{
			if (!canMove || movementConstricted || playerControl.pIsTypingInputField)
				return false;

			return Input.GetKey(SettingsManager.Instance.pKey_Sprint);
		}

		#endregion
		#region Input Axis

		/// <summary>
		/// Sets horizontal axis for updating the transform component.
		/// </summary>
		protected void UpdateHorizontalAxis()
		{
			int horizontal = 0;

			if (Input.GetKey(SettingsManager.Instance.pKey_Left))
				horizontal--;

			if (Input.GetKey(SettingsManager.Instance.pKey_Right))
				horizontal++;

			// Sends the horizontal value to the smoothing function.
			var horizontalAxis = Mathf.MoveTowards(this.horizontalAxis, horizontal, sensitivity * Time.deltaTime);

			// If horizontal is not in use and axis is neutral then remove all fake axis movement.
			this.horizontalAxis = Mathf.Abs(horizontalAxis) < dead ? 0 : horizontalAxis;
		}

		protected float horizontalAxis;

		/// <summary>
		/// Sets vertical axis for updating the transform component.
		/// </summary>
		protected void UpdateVerticalAxis()
		{
			int vertical = 0;

			if (Input.GetKey(SettingsManager.Instance.pKey_Back))
				vertical--;

			if (Input.GetKey(SettingsManager.Instance.pKey_Forward))
				vertical++;

			// Sends the vertical value to the smoothing function.
			var verticalAxis = Mathf.MoveTowards(this.verticalAxis, vertical, sensitivity * Time.deltaTime);

			// If vertical is not in use and axis is neutral then remove all fake axis movement.
			this.verticalAxis = Mathf.Abs(verticalAxis) < dead ? 0 : verticalAxis;


		}

		protected float verticalAxis;

		#endregion

		#region Audio

		protected void UpdateFootsteps()
		{
			if (isGrounded() == true)
			{
				// Subtracting the stride instead of resetting keeps the extra distance, so
				// footstep spacing stays even at any frame rate.
				if (groundDistanceTravelled >= footstepRequiredDistance)
				{
					int maxLayerMask = LayerMask.GetMask("Default");

					RaycastHit hitInfo;
					// Only the Default layer is hit, so ground on other layers plays no footsteps,
					// but the stride counter is still used up.
					bool hit = Physics.SphereCast(transform.position, controller.radius, Vector3.down, out hitInfo, controller.height / 2 + 1, maxLayerMask);

					if (hit)
					{
						// A fresh source for each step, so steps can overlap; it is removed once
						// the clip has played.
						AudioSource t = audioSourceObject.AddComponent<AudioSource>();

						AudioClip playClip = null;
						if (hitInfo.collider is TerrainCollider)
						{
							playClip = sandFootstepSounds[UnityEngine.Random.Range(0, sandFootstepSounds.Length)];
							t.volume = 0.04f * (SettingsManager.Instance.effectsVolume / 100f);
							t.pitch = UnityEngine.Random.Range(0.75f, 1.25f);
						}
						else if (hitInfo.collider.tag == "Concrete")
						{
							playClip = conreteFootstepSounds[UnityEngine.Random.Range(0, conreteFootstepSounds.Length)];
							t.volume = 0.05f * (SettingsManager.Instance.effectsVolume / 100f);
							t.pitch = UnityEngine.Random.Range(0.6f, 0.85f);
						}
						else
						{
							playClip = genericFootstepSounds[UnityEngine.Random.Range(0, genericFootstepSounds.Length)];
							t.volume = 0.07f * (SettingsManager.Instance.effectsVolume / 100f);
							t.pitch = UnityEngine.Random.Range(0.7f, 1.2f);
						}

						t.clip = playClip;
						t.spatialBlend = 1;
						t.Play();
						Destroy(t, playClip.length);
					}

					groundDistanceTravelled -= footstepRequiredDistance;
				}
				
				//for third person
				if (groundDistanceTravelled_1 >= footstepRequiredDistance_ThirdPerson)
				{
					int maxLayerMask = LayerMask.GetMask("Default");

					RaycastHit hitInfo;
					bool hit = Physics.SphereCast(transform.position, controller.radius, Vector3.down, out hitInfo, controller.height / 2 + 1, maxLayerMask);

					if (hit)
					{
						AudioClip playClip = null;
						if (hitInfo.collider is TerrainCollider)
						{
							playClip = sandFootstepSounds[UnityEngine.Random.Range(0, sandFootstepSounds.Length)];
							// Played for the other players only, by clip name, with range 75; the
							// local player hears the first-person source above.
							AudioManager.Instance.PlayEffectSound(audioSourceObject.transform.position, playClip.name, .1f,
								UnityEngine.Random.Range(0.75f, 1.25f), 1, 75, Photon.Pun.RpcTarget.Others);
						}
						else if (hitInfo.collider.tag == "Concrete")
						{
							playClip = conreteFootstepSounds[UnityEngine.Random.Range(0, conreteFootstepSounds.Length)];
							AudioManager.Instance.PlayEffectSound(audioSourceObject.transform.position, playClip.name, .12f,
								UnityEngine.Random.Range(0.6f, 0.85f), 1, 75, Photon.Pun.RpcTarget.Others);
						}
						else
						{
							playClip = genericFootstepSounds[UnityEngine.Random.Range(0, genericFootstepSounds.Length)];
							AudioManager.Instance.PlayEffectSound(audioSourceObject.transform.position, playClip.name, .15f,
								UnityEngine.Random.Range(0.7f, 1.2f), 1, 75, Photon.Pun.RpcTarget.Others);
						}
					}

					groundDistanceTravelled_1 -= footstepRequiredDistance_ThirdPerson;
				}
			}
		}
		#endregion
	}
}
