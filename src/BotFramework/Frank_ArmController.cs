/*
 * Drives a networked robot's two arms: a blade on one side and a charge-up laser gun on the other,
 * plus the arms' idle tilt. Public commands such as DrawBlade, SwingBlade or StartFiringGun check
 * local state flags and then send a Photon RPC to every client. Each RPC handler sets the flags
 * and starts a timed coroutine that plays the animation, sound and effect steps. Damage is applied
 * only on the master client, from blade trigger contacts and from a sphere-cast beam checked every
 * physics step while the laser particles play. On death the component shuts down its effects and
 * loops and then removes itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Game.Networking;
using Game.Utilities;
using Game.Player;
using Game.Settings;
using Game.EntityFramework;
using Game.Effects;
using Game.UI;
using Game.BotFramework;
using Game.Audio;

namespace Game.BotFramework
{
    public class Frank_ArmController : MonoBehaviour
	{
        #region VARIABLES
        [Header("References")]
        [SerializeField]
        protected Transform upperArm_R;
        [SerializeField]
        protected Transform upperArm_L;
        [SerializeField]
        protected Frank_Motion fMotion;
        [SerializeField]
        protected Frank_Behaviour fBehaviour;
        [SerializeField]
        protected Animation armAnims;
        [SerializeField]
        protected MeleeWeaponTrail bladeTrailEffects;
        [SerializeField]
        protected Collider bladeCol;
        [SerializeField]
        protected Transform gunStartPoint;
        [SerializeField]
        protected Transform laserStartPoint;
        [SerializeField]
        protected ParticleSystem powerUpEffects;
        [SerializeField]
        protected ParticleSystem laserEffects;
        [SerializeField]
        protected MeshRenderer powerUpBallRenderer;
        [SerializeField]
        protected PhotonView pView;
        [Header("Audio")]
        [SerializeField]
        protected AudioSource servoSound_R;
        [SerializeField]
        protected AudioSource bladeDrawSound;
        [SerializeField]
        protected AudioSource bladeConcealSound;
        [SerializeField]
        protected AudioSource bladeWooshSound;
        [SerializeField]
        protected AudioSource hydraulicSound;
        [SerializeField]
        protected AudioSource bladeSwingSound;
        [SerializeField]
        protected AudioSource servoSound_L;
        [SerializeField]
        protected AudioSource gunCockSound;
        [SerializeField]
        protected AudioSource gunPowerUpSound;
        [SerializeField]
        protected AudioSource laserFireSound;
        [SerializeField]
        protected AudioSource laserFireLoop;
        [SerializeField]
        protected AudioSource laserRumbleLoop;
        [SerializeField]
        protected AudioSource explosionSound;
        [SerializeField]
        protected AudioSource laserStopSound;
        [SerializeField]
        protected AudioClip[] metalObstacleSounds;
        [SerializeField]
        protected AudioClip[] woodObstacleSounds;

        // SETTINGS
        [Header("Settings")]
        [SerializeField]
        protected float linearVelocity_AngleInfluence = 10f;
        /// <summary>
        /// Largest tilt, in degrees, added to or taken from each arm by the body's yaw speed.
        /// </summary>
        [SerializeField]
        protected float linearVelocity_RotationInfluence = 15f;
        [SerializeField]
        protected LayerMask gunDetectionMask;
        [SerializeField]
        protected float bladeDamage = 35f;
        [SerializeField]
        protected float beamDamagePerSec = 50f;

        /// <summary>
        /// Number of physics-step samples of yaw speed kept in yAngVelHistory, oldest first.
        /// </summary>
        protected const int yAngVelHistory_Length = 15;
        // IN-SCRIPT
        public bool bladeDrawn { get; protected set; }
        /// <summary>
        /// True while a blade draw or conceal coroutine runs; the blade commands refuse to start
        /// while it is set.
        /// </summary>
        public bool drawingOrConcealingBlade { get; protected set; }
        public bool swingingBlade { get; protected set; }
        public bool gunDrawn { get; protected set; }
        public bool drawingOrConcealingGun { get; protected set; }
        public bool firingGun { get; protected set; }
        /// <summary>
        /// Player the beam is currently hitting; FixedUpdate sets it and clears it once the beam
        /// misses, stops or the player dies.
        /// </summary>
        protected NetworkedPlayer laserBeamTarget;
        /// <summary>
        /// Held so StopFiringGun_Networked can cancel a charge-up that has not yet fired the laser.
        /// </summary>
        protected Coroutine fireGunRoutine;
        protected Coroutine powerUpFadeRoutine;
        /// <summary>
        /// Last arm targets worked out by UpdateArmAngle on the master client.
        /// </summary>
        protected Quaternion rot_R;
        protected Quaternion rot_L;

        /// <summary>
        /// Players already damaged by the current swing; cleared when the swing coroutine ends, so
        /// each player takes blade damage at most once per swing.
        /// </summary>
        protected List<NetworkedPlayer> slicedPlrs = new List<NetworkedPlayer>();
        protected List<float> yAngVelHistory = new List<float>();

#endregion
#region UNITY CALLS

        // Start is called before the first frame update
        protected virtual void Start()
        {
            // Died runs from the behaviour's pre-death event, so effects and looping sounds are
            // stopped before the component goes away.
            fBehaviour.onPreDeath += Died;

            bladeDrawn = false;
            drawingOrConcealingBlade = false;
            swingingBlade = false;
            gunDrawn = false;
            drawingOrConcealingGun = false;
            firingGun = false;

            // The blade collider stays off except during the active window of a swing.
            bladeCol.enabled = false;
        }

        protected void ReplicateArmShit()
		{
		}

        // Update is called once per frame
        protected virtual void Update()
        {
            UpdateArmAngle();

            // Volumes of the two beam loops are refreshed every frame so a change to the effects
            // volume setting applies while they play, e.g. 0.08 * 50 / 100 = 0.04 at half volume.
            if (laserRumbleLoop.isPlaying)
            {
                laserRumbleLoop.volume = (0.08f * SettingsManager.Instance.effectsVolume) / 100f;
            }

            if (laserFireLoop.isPlaying)
            {
                laserFireLoop.volume = (0.06f * SettingsManager.Instance.effectsVolume) / 100f;
            }
        }

        protected virtual void FixedUpdate()
        {
            // Keeps a rolling window of yaw speed: one sample per physics step, dropping the
            // oldest once there are more than 15.
            yAngVelHistory.Add(fMotion.angularVelocity.y);

            if (yAngVelHistory.Count > yAngVelHistory_Length)
            {
                yAngVelHistory.RemoveAt(0);
            }

            // Stays false unless the beam hits a living player this step; it is used below to drop
            // the previous target.
            bool laserHit = false;
            // Check for beam hits
            if (laserEffects.isPlaying)
            {
                // Give recoil effect
                fMotion.pRb.AddForce(-laserStartPoint.forward * 2500f, ForceMode.Force);

                // Beam
                if (Physics.SphereCast(laserStartPoint.transform.position, 0.1f, laserStartPoint.transform.forward, out RaycastHit hit, (laserEffects.startSpeed * laserEffects.startLifetime), gunDetectionMask))
                {
                    // Player Hit
                    NetworkedPlayer npScript = hit.collider.transform.GetComponentInParent<NetworkedPlayer>();

                    // Hits on level geometry or objects in the mask do nothing beyond stopping the
                    // cast.
                    if (npScript != null)
                    {
                        // Damage scales with the fixed step, so with beamDamagePerSec 50, a
                        // multiplier of 1 and a 0.02 s step each step removes 1 health, or 50 per
                        // second held on target.
                        if (!npScript.isDead)
                        {
                            laserHit = true;
                            laserBeamTarget = npScript;

                            //Damage
                            if (PhotonNetwork.IsMasterClient) laserBeamTarget.ChangeHealth(-beamDamagePerSec * GameManager.Instance.robotDamage_Multiplier * Time.fixedDeltaTime);

                            // Burn sounds
                            if (npScript.GetComponentInParent<PlayerHealth>() != null)
                            {
                                // Player taking damage
                                HUDSystem.Instance.ShowDamageOverlay();
                                // The beam check runs on every client where the laser plays, so
                                // the overlay and burning sound can show on a non-master client
                                // even though only the master changes health.
                                PlayerHealth.Instance.PlayBurningSound();
                            }
                        }
                    }
                }

            }

            // A step without a hit ends the current target.
            if (!laserHit && laserBeamTarget != null)
            {
                // Stop affecting laser target
                laserBeamTarget = null;
            }

            // Remove laser if dead
            if (laserBeamTarget != null && laserBeamTarget.isDead)
            {
                laserBeamTarget = null;
            }
        }

        /// <summary>
        /// Works out target tilts for both upper arms from forward speed, yaw speed and, while
        /// firing, the direction to the target player. It does nothing while the behaviour's EMP
        /// timer is running and works only on the master client.
        /// </summary>
        protected void UpdateArmAngle()
        {
            if (fBehaviour.pEmpTimeLeft > 0f) return;

            if (PhotonNetwork.IsMasterClient)
            {
                // INFLUENCES
                float linearVelToThrottle = transform.InverseTransformDirection(fMotion.pRb.velocity).z;
                // Forward speed of 1.5 gives 10 * 1.5 / 3 = 5 degrees; -6 gives -20, clamped to
                // -10.
                float velAngleInfluence = Mathf.Clamp(linearVelocity_AngleInfluence * (linearVelToThrottle / 3f), -linearVelocity_AngleInfluence, linearVelocity_AngleInfluence);
                // A negative tilt is moved into the 0–360 range, e.g. -10 becomes 350, which
                // Quaternion.Euler treats as the same angle.
                if (velAngleInfluence < 0f) velAngleInfluence += 360f;

                // Calculate average velocity overtime
                float currentYAngVelAvg = 0f;
                // With an empty history the division below gives NaN; the result is not read
                // anywhere in this method.
                for (int i = 0; i < yAngVelHistory.Count; i++)
                {
                    currentYAngVelAvg += yAngVelHistory[i];
                }
                currentYAngVelAvg /= yAngVelHistory.Count;

                // Uses the current yaw speed, not the average: 1.5 gives 15 * 1.5 / 3 = 7.5
                // degrees, capped at ±15.
                float velRotationInfluence = Mathf.Clamp(linearVelocity_RotationInfluence * (fMotion.angularVelocity.y / 3f), -linearVelocity_RotationInfluence, linearVelocity_RotationInfluence);

                // A NaN here would corrupt the arm rotations, so the frame is skipped.
                if (float.IsNaN(velRotationInfluence))
                {
                    return;
                }

                float rightAimAngle = 0f;
                float leftAimAngle = 0f;

                // While firing, both aim angles are measured in the gun muzzle's local frame
                // toward the target player.
                if (firingGun)
                {
                    // Right Arm Aim Angle
                    Vector3 offsetVec = fBehaviour.pTargetPlayer.transform.position - gunStartPoint.transform.position;
                    offsetVec = gunStartPoint.InverseTransformDirection(offsetVec);
                    // Dropping the local x part leaves only the up/down offset, so the signed
                    // angle about the muzzle's right axis is the pitch to the target.
                    offsetVec.x = 0f;

                    rightAimAngle = Vector3.SignedAngle(gunStartPoint.forward, gunStartPoint.TransformDirection(offsetVec), gunStartPoint.right);
                    // Pitch is limited to ±50 degrees and then shifted by 8, giving a range of -42
                    // to 58.
                    rightAimAngle = Mathf.Clamp(rightAimAngle, -50f, 50f) + 8f;

                    // Left Arm Aim Angle
                    offsetVec = fBehaviour.pTargetPlayer.transform.position - gunStartPoint.transform.position;
                    offsetVec = gunStartPoint.InverseTransformDirection(offsetVec);
                    // Dropping the local y part leaves the sideways offset, giving the yaw to the
                    // target about the muzzle's up axis, limited to ±12.5 degrees.
                    offsetVec.y = 0f;

                    leftAimAngle = Vector3.SignedAngle(gunStartPoint.forward, gunStartPoint.TransformDirection(offsetVec), gunStartPoint.up);
                    leftAimAngle = Mathf.Clamp(leftAimAngle, -12.5f, 12.5f);
                }

                // Arm Anim Control
                Quaternion newRot_R = Quaternion.Euler(velAngleInfluence + velRotationInfluence, 0f, 0f);
                // Yaw speed tilts the two arms in opposite directions; both aim angles are applied
                // to the left arm, pitch on x and yaw on z.
                Quaternion newRot_L = Quaternion.Euler(velAngleInfluence - velRotationInfluence + rightAimAngle, 0f, -leftAimAngle);

                rot_R = newRot_R;
                rot_L = newRot_L;

                // Called as a plain local method, so it only eases this client's arms toward the
                // targets.
                SetArmAngles(newRot_R, newRot_L);

            }
        }

        [PunRPC]
        protected void SetArmAngles(Quaternion newRot_R, Quaternion newRot_L)
        {
            float lerpVal = 4f;

            // Eases a share of the remaining gap each frame: at 60 fps, 4 / 60 ≈ 0.067 of the way,
            // so the arms approach the target smoothly and never jump.
            upperArm_R.localRotation = Quaternion.Lerp(upperArm_R.localRotation, newRot_R, Time.deltaTime * lerpVal);
            upperArm_L.localRotation = Quaternion.Lerp(upperArm_L.localRotation, newRot_L, Time.deltaTime * lerpVal);
        }
        
        protected void LerpArmsToRotations(Quaternion newRot_R, Quaternion newRot_L)
        {
        }

        /// <summary>
        /// Stops the animations, trail, particles, power-up ball and beam loops, then destroys only
        /// this component, which ends its Update, FixedUpdate and trigger handling.
        /// </summary>
        protected void Died()
        {
            // Make sure nothing goes dangerous

            armAnims.Stop();
            bladeTrailEffects.Emit = false;
            powerUpEffects.Stop();
            laserEffects.Stop();
            powerUpBallRenderer.gameObject.SetActive(false);
            laserRumbleLoop.Stop();
            laserFireLoop.Stop();

            Destroy(this);
        }

        #endregion

        /// <summary>
        /// Puts the arms straight into their final equipped pose by starting the equip clips at 99
        /// percent, with no sounds or draw coroutine; false values set only the flags and play
        /// nothing.
        /// </summary>
        public void SetArmStatus(bool _bladeDrawn, bool _gunDrawn)
        {
            bladeDrawn = _bladeDrawn;
            gunDrawn = _gunDrawn;

            if (bladeDrawn)
            {
                armAnims["Blade_Equip"].normalizedTime = 0.99f;
                armAnims.Play("Blade_Equip");
            }

            if (gunDrawn)
            {
                armAnims["Gun_Equip"].normalizedTime = 0.99f;
                armAnims.Play("Gun_Equip");
            }
        }

    #region BLADE CONTROL

        /// <summary>
        /// The guards use this client's flags; once they pass, the RPC runs on every client, this
        /// one included.
        /// </summary>
        public void DrawBlade()
        {
            // Return nothing if presently: blade drawn or already drawing/concealing blade
            if (bladeDrawn) return;
            if (drawingOrConcealingBlade) return;

            // Draw Blade Events
            pView.RPC("DrawBlade_Networked", RpcTarget.All);
        }

        [PunRPC]
        protected void DrawBlade_Networked()
        {
            // Set before the coroutine so a repeated DrawBlade returns at once on this client.
            bladeDrawn = true;
            StartCoroutine(DrawBlade_Process());
        }

        /// <summary>
        /// Takes 0.5 s in all: the servo sound after 0.1 s, the blade sound 0.3 s later, then 0.1 s
        /// until the busy flag clears.
        /// </summary>
        protected IEnumerator DrawBlade_Process()
        {
            // Start drawing blade
            drawingOrConcealingBlade = true;

            // Animate arm reload
            armAnims["Blade_Equip"].speed = 1f;
            armAnims["Blade_Equip"].normalizedTime = 0f;
            armAnims.Play("Blade_Equip");

            // Draw blade SFX
            yield return new WaitForSeconds(0.1f);
            servoSound_R.volume = (0.1f * SettingsManager.Instance.effectsVolume)/100;
            servoSound_R.Play();

            yield return new WaitForSeconds(0.3f);
            bladeDrawSound.volume = (0.1f * SettingsManager.Instance.effectsVolume)/100f;
            bladeDrawSound.Play();

            yield return new WaitForSeconds(0.1f);

            drawingOrConcealingBlade = false;
            bladeDrawn = true;
        }

        public void ConcealBlade()
        {
            // Return nothing if presently: blade is not drawn or already drawing/concealing blade or swing blade
            if (!bladeDrawn) return;
            if (drawingOrConcealingBlade) return;
            if (swingingBlade) return;

            // Conceal Blade events
            pView.RPC("ConcealBlade_Networked", RpcTarget.All);
        }

        [PunRPC]
        protected void ConcealBlade_Networked()
        {
            bladeDrawn = false;
            StartCoroutine(ConcealBlade_Process());
        }

        /// <summary>
        /// Plays the equip clip backwards from its end (speed -1, normalized time 1) and keeps the
        /// busy flag on for 0.5 s.
        /// </summary>
        protected IEnumerator ConcealBlade_Process()
        {
            // Start concealing blade
            drawingOrConcealingBlade = true;

            // Animate arm reload
            armAnims["Blade_Equip"].speed = -1f;
            armAnims["Blade_Equip"].normalizedTime = 1f;
            armAnims.Play("Blade_Equip");

            // Conceal blade SFX
            bladeConcealSound.volume = (0.1f * SettingsManager.Instance.effectsVolume)/100f;
            bladeConcealSound.Play();

            yield return new WaitForSeconds(0.5f);

            drawingOrConcealingBlade = false;
            bladeDrawn = false;
        }

        /// <summary>
        /// Besides being drawn, the blade must be idle and not already swinging.
        /// </summary>
        public void SwingBlade()
        {
            // Return nothing if presently: blade is not drawn or already drawing/concealing blade or ALREADY swinging blade
            if (!bladeDrawn) return;
            if (drawingOrConcealingBlade) return;
            if (swingingBlade) return;

            // Swing Blade events
            pView.RPC("SwingBlade_Networked", RpcTarget.All);
        }

        [PunRPC]
        protected void SwingBlade_Networked()
        {
            StartCoroutine(SwingBlade_Process());
        }

        /// <summary>
        /// Lasts 1.67 s: 0.67 s wind-up, then 0.25 s with the trail and blade collider on, then
        /// 0.75 s recovery before another swing is allowed.
        /// </summary>
        protected IEnumerator SwingBlade_Process()
        {
            // Start swinging blade
            swingingBlade = true;

            // Animate blade attack
            int randAttack = UnityEngine.Random.Range(1, 4);
            // Random.Range with integers excludes the upper bound, so this picks Blade_Attack1, 2
            // or 3.
            armAnims.Play("Blade_Attack" + randAttack);

            // Blade SFX
            hydraulicSound.volume = (0.1f * SettingsManager.Instance.effectsVolume)/100f;
            hydraulicSound.Play();

            yield return new WaitForSeconds(0.67f);

            bladeSwingSound.volume = (0.13f * SettingsManager.Instance.effectsVolume)/100f;
            bladeSwingSound.pitch = UnityEngine.Random.Range(0.8f, 1f);
            bladeSwingSound.Play();

            bladeWooshSound.volume = (0.1f * SettingsManager.Instance.effectsVolume)/100f;
            bladeWooshSound.Play();

            bladeTrailEffects.Emit = true;
            // The collider is enabled on every client, but OnTriggerEnter applies damage only on
            // the master.
            bladeCol.enabled = true;

            yield return new WaitForSeconds(0.25f);

            bladeTrailEffects.Emit = false;
            bladeCol.enabled = false;

            yield return new WaitForSeconds(0.75f);

            swingingBlade = false;
            // Clearing here, after the collider is off, lets the next swing hit the same players
            // again.
            slicedPlrs.Clear();
        }

        // BLADE DAMAGE
        protected virtual void OnTriggerEnter(Collider other)
        {
            // Only contacts during a swing, handled on the master client, do anything.
            if (!swingingBlade) return;
            if (!PhotonNetwork.IsMasterClient) return;

            // Check if colliding with player
            if (other.GetComponentInParent<NetworkedPlayer>() != null)
            {
                NetworkedPlayer npScript = other.GetComponentInParent<NetworkedPlayer>();
                // Make sure it doesn't hit multiple times with same swing attack
                if (slicedPlrs.Contains(npScript)) return;

                // Recorded before damage so a second collider of the same player in this swing
                // returns above.
                slicedPlrs.Add(npScript);
                npScript.FlashDamageOverlay();
                npScript.FlinchCamera();

                // Damage
                npScript.ChangeHealth(-bladeDamage * GameManager.Instance.robotDamage_Multiplier);

                // Hit sound
                AudioManager.Instance.PlayEffectSound(npScript.transform.position, "Bayonet_Stab_09", 0.1f, UnityEngine.Random.Range(0.9f, 1.1f), 1f, 50f, RpcTarget.All);

                // A player hit skips the object checks below.
                return;
            }

            // Check if colliding with an object
            PlaceableObject poScript = other.GetComponentInParent<PlaceableObject>();
            if (poScript != null)
            {
                // Obstacles are not tracked per swing, so each new trigger entry damages them
                // again.
                if (poScript.pDestroyableObstacle && poScript.enabled)
                {
                    if (PhotonNetwork.IsMasterClient)
                    {
                        // Damage
                        poScript.ChangeHealth(-bladeDamage * GameManager.Instance.robotDamageAgainstObjectsMultiplier * 0.5f, true);

                        // Play Sound
                        if (poScript.pObstacleType == PlaceableObject.DestroyableObstacleType.Metal)
                        {
                            // Play metal sound
                            AudioClip metalSound = metalObstacleSounds[UnityEngine.Random.Range(0, metalObstacleSounds.Length)];
                            // The metal and wood clip arrays each need at least one clip when an
                            // obstacle of that kind is hit, since an empty array would make the
                            // indexing fail.
                            AudioManager.Instance.PlayEffectSound(poScript.transform.position, metalSound.name, 0.12f, UnityEngine.Random.Range(0.8f, 1.1f), 1f, 50f, RpcTarget.All);
                        }
                        else if (poScript.pObstacleType == PlaceableObject.DestroyableObstacleType.Wood)
                        {
                            // Play Wood Sound
                            AudioClip woodSound = woodObstacleSounds[UnityEngine.Random.Range(0, woodObstacleSounds.Length)];
                            AudioManager.Instance.PlayEffectSound(poScript.transform.position, woodSound.name, 0.1f, UnityEngine.Random.Range(0.8f, 1.1f), 1f, 50f, RpcTarget.All);
                        }

                        // Spawn spark
                        RaycastHit detectionHit;
                        // Sparks appear where a ray cast backward from this transform, up to 5
                        // units, meets an obstacle on the behaviour's obstacle mask; with no hit,
                        // none are made.
                        if (Physics.Raycast(transform.position, -transform.forward, out detectionHit, 5f, fBehaviour.obstacleDetectionLayerMask))
                        {
                            EffectsManager.Instance.CreateSparks(detectionHit.point, detectionHit.normal, 1f);
                        }
                    }
                }
            }


        }
    #endregion

    #region GUN CONTROL

        public void DrawGun()
        {
            // Return nothing if presently: gun is drawn or already drawing/concealing gun
            if (gunDrawn) return;
            if (drawingOrConcealingGun) return;

            // Draw Gun Events
            pView.RPC("DrawGun_Networked", RpcTarget.All);
        }

        [PunRPC]
        protected void DrawGun_Networked()
        {
            // Set before the coroutine so a repeated DrawGun returns at once.
            gunDrawn = true;
            StartCoroutine(DrawGun_Process());
        }

        /// <summary>
        /// Keeps the busy flag on for 0.7 s in all: 0.1 s before the servo and cocking sounds, then
        /// 0.6 s.
        /// </summary>
        protected IEnumerator DrawGun_Process()
        {
            // Start drawing gun
            drawingOrConcealingGun = true;

            // Animate arm reload
            armAnims["Gun_Equip"].speed = 1f;
            armAnims["Gun_Equip"].normalizedTime = 0f;
            armAnims.Play("Gun_Equip");

            // Draw gun SFX
            yield return new WaitForSeconds(0.1f);
            servoSound_L.volume = (0.1f * SettingsManager.Instance.effectsVolume)/100;
            servoSound_L.Play();

            gunCockSound.volume = (0.1f * SettingsManager.Instance.effectsVolume)/100f;
            gunCockSound.Play();

            yield return new WaitForSeconds(0.6f);

            drawingOrConcealingGun = false;
        }

        public void ConcealGun()
        {
            // Return nothing if presently: gun is not drawn or already drawing/concealing gun or firing gun
            if (!gunDrawn) return;
            if (drawingOrConcealingGun) return;
            if (firingGun) return;

            // Conceal Gun events
            pView.RPC("ConcealGun_Networked", RpcTarget.All);
        }

        [PunRPC]
        protected void ConcealGun_Networked()
        {
            gunDrawn = false;
            StartCoroutine(ConcealGun_Process());
        }

        /// <summary>
        /// Plays the gun equip clip backwards and blocks other gun commands for 0.7 s.
        /// </summary>
        protected IEnumerator ConcealGun_Process()
        {
            // Start concealing gun
            drawingOrConcealingGun = true;

            // Animate arm reload
            armAnims["Gun_Equip"].speed = -1f;
            armAnims["Gun_Equip"].normalizedTime = 1f;
            armAnims.Play("Gun_Equip");

            yield return new WaitForSeconds(0.7f);

            drawingOrConcealingGun = false;
        }

        /// <summary>
        /// Firing needs a drawn, idle gun that is not already firing.
        /// </summary>
        public void StartFiringGun()
        {
            // Return nothing if presently: gun is not drawn or already firing gun or drawing/concealing gun
            if (!gunDrawn) return;
            if (firingGun) return;
            if (drawingOrConcealingGun) return;

            // Start Firing events
            pView.RPC("StartFiringGun_Networked", RpcTarget.All);
        }

        [PunRPC]
        protected void StartFiringGun_Networked()
        {
            firingGun = true;
            // The handle lets StopFiringGun_Networked cancel the charge-up before the laser
            // starts.
            fireGunRoutine = StartCoroutine(FireGun_Process());
        }

        /// <summary>
        /// Charges for 3 s, the same length as the ball fade, then starts the laser particles;
        /// FixedUpdate begins beam hits and a steady backward push as soon as they play. After 0.2
        /// s more it starts the fire loop and gives one 5000 impulse of recoil.
        /// </summary>
        protected IEnumerator FireGun_Process()
        {
            // Give gun powering up effects
            gunPowerUpSound.volume = (0.2f * SettingsManager.Instance.effectsVolume)/100f;
            gunPowerUpSound.Play();
            powerUpEffects.Play();
            powerUpFadeRoutine = StartCoroutine(FadeInPowerUpBall());

            yield return new WaitForSeconds(3f);

            // Fire up
            laserEffects.Play();

            // Laser rumble
            laserRumbleLoop.volume = (0.08f * SettingsManager.Instance.effectsVolume)/100;
            laserRumbleLoop.Play();

            // Give blast sound
            explosionSound.pitch = 1f;
            explosionSound.volume = (0.15f * SettingsManager.Instance.effectsVolume)/100;
            explosionSound.Play();

            yield return new WaitForSeconds(0.2f);

            // Fire sounds
            laserFireLoop.volume = (0.06f * SettingsManager.Instance.effectsVolume)/100;
            laserFireLoop.Play();

            // Give recoil effect
            fMotion.pRb.AddForce(-laserStartPoint.forward * 5000f, ForceMode.Impulse);
        }

        /// <summary>
        /// Raises the core's emission from -4 to 9 times the base colour over 3 s; halfway, at 1.5
        /// s, the factor is -4 + 13 * 0.5 = 2.5.
        /// </summary>
        protected IEnumerator FadeInPowerUpBall()
        {
            // Fade in glowing core
            float startEmission = -4f;
            float endEmission = 9f;
            // Setting .material gives this renderer its own material instance, so only this
            // robot's ball changes.
            powerUpBallRenderer.material.SetColor("_EmissionColor", (new Color32(190, 40, 0, 255)) * startEmission);
            powerUpBallRenderer.material.EnableKeyword("_EMISSION");

            float fadeTime = 3f;
            for (float i = 0; i < fadeTime; i += Time.deltaTime)
            {
                // Lerp color
                powerUpBallRenderer.material.SetColor("_EmissionColor", (new Color32(190, 40, 0, 255)) * Mathf.Lerp(startEmission, endEmission, i/fadeTime));

                yield return new WaitForEndOfFrame();
            }
            // Sets the exact end value, since the loop stops on a frame before i reaches 3.
            powerUpBallRenderer.material.SetColor("_EmissionColor", (new Color32(190, 40, 0, 255)) * endEmission);
        }

        /// <summary>
        /// Stopping needs a drawn gun that is firing and not mid draw or conceal.
        /// </summary>
        public void StopFiringGun()
        {
            // Return nothing if presently: gun is not drawn or not firing gun or drawing/concealing gun
            if (!gunDrawn) return;
            if (!firingGun) return;
            if (drawingOrConcealingGun) return;

            // Stop Firing events
            pView.RPC("StopFiringGun_Networked", RpcTarget.All);
        }

        [PunRPC]
        protected void StopFiringGun_Networked()
        {
            firingGun = false;
            // Cancelling both routines during the 3 s charge keeps the laser from starting
            // afterward and stops the fade.
            if (fireGunRoutine != null) StopCoroutine(fireGunRoutine);
            if (powerUpFadeRoutine != null) StopCoroutine(powerUpFadeRoutine);
            StartCoroutine(StopFiringGun_Process());
        }

        protected IEnumerator StopFiringGun_Process()
        {
            // Returns the core to the fade's starting emission of -4.
            powerUpBallRenderer.material.SetColor("_EmissionColor", (new Color32(190, 40, 0, 255)) * -4f);
            
            // Ending laser effects
            laserEffects.Stop();
            powerUpEffects.Stop();

            // Laser SFX
            explosionSound.pitch = 0.7f;
            explosionSound.volume = (0.07f * SettingsManager.Instance.effectsVolume)/100;
            explosionSound.Play();

            yield return new WaitForSeconds(0.1f);

            laserStopSound.volume = (0.15f * SettingsManager.Instance.effectsVolume)/100;
            laserStopSound.Play();

            // Both beam loops stop 0.1 s after the stop sequence starts, once the stop sound has
            // begun.
            laserFireLoop.Stop();
            laserRumbleLoop.Stop();
        }

#endregion
    }
}
