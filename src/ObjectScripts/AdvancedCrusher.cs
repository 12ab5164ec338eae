/*
 * Runs a networked crusher trap. While armed, a player or bot entering TriggerEnter makes the
 * master client raise onTriggered and send an RPC to every client. Each client then runs
 * Trigger_Process, which clears isArmed, drops the frame and briefly opens the kill window read by
 * KillTriggerEnter. Reset raises the frame again over timeToReset and re-arms it. Frame height is
 * handled as a normalized value from 0 (frameMinLim, dropped) to 1 (frameMaxLim, armed), and only
 * one lerp coroutine runs at a time through lerpFunction. The master client polls CheckReset to
 * reset automatically once a drop has finished.
 */
using System.Collections;
using Game.Settings;
using Game.Utilities;
using Game.Networking;
using Game.Player;
using Game.EntityFramework;
using Game.Programming;
using UnityEngine;
using Game.BotFramework;
using Photon.Pun;

namespace Game.ObjectScripts
{
    public class AdvancedCrusher : PlaceableObject
    {
        #region Variables

        #region Game Objects
        [Header("References")]
        [SerializeField] protected Transform frame;
        /// <summary>
        /// The four lasers are always switched together by SetLasersActive, and only show while
        /// laserIsOn is true.
        /// </summary>
        [SerializeField] protected Transform laser1;
        [SerializeField] protected Transform laser2;
        [SerializeField] protected Transform laser3;
        [SerializeField] protected Transform laser4;
        [SerializeField] protected ParticleSystem dustEffects;
        /// <summary>
        /// Each renderer's material is swapped between lightOnMat and lightOffMat in step with the
        /// matching point light's enabled flag.
        /// </summary>
        [SerializeField] protected MeshRenderer lightRend1;
        [SerializeField] protected MeshRenderer lightRend2;
        [SerializeField] protected MeshRenderer lightRend3;
        [SerializeField] protected MeshRenderer lightRend4;
        [SerializeField] protected Light pointLight1;
        [SerializeField] protected Light pointLight2;
        [SerializeField] protected Light pointLight3;
        [SerializeField] protected Light pointLight4;
        [SerializeField] protected Material lightOnMat;
        [SerializeField] protected Material lightOffMat;
        /// <summary>
        /// Played in sequence by Reset_Process: start at once, loop from 0.5 s, end at timeToReset.
        /// </summary>
        [SerializeField] protected AudioSource hydraulicStart;
        [SerializeField] protected AudioSource hydraulicLoop;
        [SerializeField] protected AudioSource hydraulicEnd;
        #endregion
        #region Settings
        [Header("Settings")]
        [SerializeField] protected float trapFallTime = 0.35f;
        /// <summary>
        /// Local Y of the frame at normalized position 1 (max) and 0 (min).
        /// </summary>
        [SerializeField] protected float frameMaxLim;
        [SerializeField] protected float frameMinLim;
        [SerializeField] protected float timeToReset = 5f;
        #endregion
        #region Audio
        [Header("Audio")]
        [SerializeField] protected AudioSource triggerSound;
        [SerializeField] protected AudioSource whooshSound;
        [SerializeField] protected AudioSource thudSound;
        #endregion
        #region Coding
        /// <summary>
        /// laserIsOn gates laser visibility, autoReset is read by CheckReset, and isArmed is the
        /// trap's armed state that the visuals follow.
        /// </summary>
        private MVariable_Conditional laserIsOn;
        private MVariable_Conditional autoReset;
        private MVariable_Conditional isArmed;

        private TriggerEvent onTriggered;
        private ResetTrap resetFunc;
        private TriggerTrap triggerFunc;
        #endregion

        #region Other
        /// <summary>
        /// isResetting stops overlapping resets, isDropping keeps CheckReset from resetting
        /// mid-drop, and killZoneActive opens the damage window.
        /// </summary>
        protected bool isResetting = false;
        /// <summary>
        /// Holds the running frame lerp so a new lerp can stop the old one before starting.
        /// </summary>
        private Coroutine lerpFunction;
        protected bool killZoneActive = false;
        private bool isDropping = false;
        #endregion

        #endregion

        #region Setup Functionality
        public class TriggerEvent : MEvent
        {

        }
        /// <summary>
        /// Scripted function that refuses while armed or already resetting and otherwise calls
        /// Reset_Networked directly on this instance instead of Reset, so it sends no RPC of its
        /// own.
        /// </summary>
        public class ResetTrap : MFunction
        {
            AdvancedCrusher trap;
            public override void SetupFunction(string _functionName, string _functionDesc, PlaceableObject _ownerObject)
            {
                base.SetupFunction(_functionName, _functionDesc, _ownerObject);
                // The cast requires the owner to be an AdvancedCrusher; any other owner throws
                // InvalidCastException here.
                trap = (AdvancedCrusher)_ownerObject;
            }
            public override void Execute_Internal()
            {
                base.Execute_Internal();
                // Both refusal paths report an error and return without calling FunctionDone.
                if (trap.isArmed.pValue == true)
                {
                    CreateErrorMessage("Already armed");
                    return;
                }
                if (trap.isResetting)
                {
                    CreateErrorMessage("Already resetting");
                    return;
                }
                trap.Reset_Networked();
                FunctionDone();
            }
        }
        public class TriggerTrap : MFunction
        {
            AdvancedCrusher trap;
            public override void SetupFunction(string _functionName, string _functionDesc, PlaceableObject _ownerObject)
            {
                base.SetupFunction(_functionName, _functionDesc, _ownerObject);
                trap = (AdvancedCrusher)_ownerObject;
            }
            public override void Execute_Internal()
            {
                base.Execute_Internal();
                // A trap that has already dropped cannot be triggered again until it is reset.
                if (trap.isArmed.pValue == false)
                {
                    CreateErrorMessage("Not armed");
                    return;
                }
                // Runs on every client, as the function itself is executed on all of them through an
                // RPC.
                trap.Trigger_Networked_Test();
                FunctionDone();
            }
        }
        /// <summary>
        /// Creates the scripting variables, the event and the two functions; isArmed, laserIsOn and
        /// autoReset must exist before Start or ObjectDataReceived read them.
        /// </summary>
        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();
            
            laserIsOn = new MVariable_Conditional();
            laserIsOn.SetupVariable("Automatic detection enabled?", "Is automatic laser detection enabled? If disabled, the trap will not operate unless manually triggered.", this, true, true, false);
            // Toggling detection at runtime re-evaluates the lasers at once against the current
            // armed state.
            laserIsOn.onValueChanged += UpdateLasers;

            autoReset = new MVariable_Conditional();
            autoReset.SetupVariable("Automatic reset enabled?", "Should the crusher automatically reset after being triggered?", this, true, true, false);

            isArmed = new MVariable_Conditional();
            isArmed.SetupVariable("Is armed?", "Is the trap currently armed and ready to operate?", this, true, false, true);

            onTriggered = new TriggerEvent();
            onTriggered.SetupEvent("On triggered", "This executes when an entity has triggered the crusher's automatic detection system.", this);
            
            triggerFunc = new TriggerTrap();
            triggerFunc.SetupFunction("Manually trigger trap", "Executing this will make cause the crusher to operate.", this);

            resetFunc = new ResetTrap();
            resetFunc.SetupFunction("Reset trap", "Executing this will reset the crusher after it has been triggered.", this);
        }
        #endregion

        #region Object Setup
        /// <summary>
        /// Snaps the visuals to the stored armed state without animation: armed means frame at 1
        /// with lights and lasers on, disarmed means frame at 0 with everything off.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            //If the trap is currently armed
            if (isArmed.GetValue() == true)
            {
                SetLightsActive(true);
                SetFramePosNormalized(1f);
                SetLasersActive(true);
            }
            else
            {
                SetLightsActive(false);
                SetFramePosNormalized(0f);
                SetLasersActive(false);
            }

            // Only the master polls, first after 0.25 s and then every 0.25 s. InvokeRepeating
            // finds CheckReset by its string name, so renaming the method silently stops auto
            // reset.
            if(PhotonNetwork.IsMasterClient)
                InvokeRepeating("CheckReset", 0.25f, 0.25f);
        }

        protected void CheckReset()
        {
            // Resets only when disarmed, not mid-drop and with auto reset on. Reset returns early
            // while isResetting, so polling during the lift does not restart it. The master check
            // matters because Trigger_Process calls this on every client.
            if(PhotonNetwork.IsMasterClient && isArmed.pValue == false && isDropping == false && autoReset.GetValue() == true)
            {
                    Reset();
            }
        }

        /// <summary>
        /// Applies the same snap-to-state as Start whenever object data arrives, so late joiners
        /// see the correct frame height and lights.
        /// </summary>
        protected override void ObjectDataReceived()
        {
            base.ObjectDataReceived();
                if (isArmed.GetValue() == true)
                {
                    SetLightsActive(true);
                    SetFramePosNormalized(1f);
                    SetLasersActive(true);
                }
                else
                {
                    SetLightsActive(false);
                    SetFramePosNormalized(0f);
                    SetLasersActive(false);
                    }
            }
        #endregion

        #region Trigger Event
        /// <summary>
        /// The isArmed null check covers calls made before SetupFunctionality has run. Detection
        /// needs four things: the trap is armed, the collider is solid or belongs to a player, this
        /// component is enabled, and a bot or player is in the collider's parents.
        /// </summary>
        public virtual void TriggerEnter(Collider other)
        {
            if (isArmed == null)
                return;
            //If the trap is currently operating and a player or bot has been detected
            if (
                isArmed.GetValue() == true
                && (other.isTrigger == false
                || other.GetComponentInParent<NetworkedPlayer>())
                && enabled == true
                && (other.gameObject.GetComponentInParent<BotEntity>() 
                || other.gameObject.GetComponentInParent<NetworkedPlayer>()))
            {
                // Only the master raises the event and sends the RPC; RpcTarget.All includes the
                // master, so it also runs the drop itself.
                if(PhotonNetwork.IsMasterClient)
                {
                    onTriggered.InvokeEvent(false);
                    pView.RPC("Trigger_Networked_Test", RpcTarget.All);
                }
            }
        }
        /// <summary>
        /// The RPC is sent by this exact string name, so the method name must stay unchanged.
        /// </summary>
        [PunRPC]
        protected virtual void Trigger_Networked_Test()
        {
            StartCoroutine(Trigger_Process());
        }
        protected IEnumerator Trigger_Process()
        {
            // Each client sets isArmed false before its first yield, so a second trigger that
            // arrives later ends here instead of dropping twice.
            if (isArmed.GetValue() == false)
                yield break;

            // Stays true until 0.5 s after impact so CheckReset cannot start a reset during the
            // drop.
            isDropping = true;
            //Act as if the trap is being triggered
            SetLasersActive(false);
            SetLightsActive(false);

            // Volumes scale by effectsVolume as a percentage: at 50 this gives 0.03 * 50 / 100 =
            // 0.015.
            triggerSound.volume = 0.03f * SettingsManager.Instance.effectsVolume / 100;
            triggerSound.Play();

            whooshSound.volume = .25f * SettingsManager.Instance.effectsVolume / 100;
            whooshSound.Play();


            //Update our public state so everyone knows the trap is no longer armed
            isArmed.SetValue(false, false);

            //Lerp our frame down to its lowest position
            LerpFrameToNormalizedPosition(0, trapFallTime);
            //Wait until the frame is halfway down
            yield return new WaitForSeconds(trapFallTime/2);
            
            //Have the player be launched up when the trap hits the ground
            killZoneActive = true;
            // Worked timeline with trapFallTime 0.35: kill zone opens at 0.175 s, dust and thud at
            // 0.2625 s, kill zone closes at 0.35 s, and isDropping clears at 0.85 s.
            yield return new WaitForSeconds(trapFallTime/4);

            dustEffects.Play();
            thudSound.volume = .35f * SettingsManager.Instance.effectsVolume / 100;
            thudSound.Play();

            yield return new WaitForSeconds(trapFallTime/4);
            killZoneActive = false;

            yield return new WaitForSeconds(.5f);
            isDropping = false;
            // Non-master clients reach this as well, but CheckReset's master check makes it do
            // nothing there.
            CheckReset();
        }
        #endregion

        #region Kill Trigger
        /// <summary>
        /// Acts only inside the kill window while enabled. Bot damage is applied only on the
        /// master, whereas player damage runs on whichever client sees the collision.
        /// </summary>
        public virtual void KillTriggerEnter(Collider other)
        {
            if (killZoneActive == false)
                return;
            if (enabled == false)
                return;
            if (other.gameObject.GetComponentInParent<BotEntity>() && PhotonNetwork.IsMasterClient)
            {
                var bot = other.gameObject.GetComponentInParent<BotEntity>();
                // Bots get aggression set to 100 and 250 base damage scaled by the robot damage
                // multiplier.
                bot.ChangeAggression(100f, false);
                bot.Damage(250f * GameManager.Instance.defenseDamageAgainstRobots_Multiplier);
            }
                //If the object colliding has a player health component the player is hit by the trap
                if (other.gameObject.GetComponentInParent<PlayerHealth>() && !other.gameObject.GetComponentInParent<PlayerControl>().isInVehicle)
            {
                var player = other.gameObject.GetComponentInParent<NetworkedPlayer>();
                //Do damage to the player, push the player up, and flash damage overlay
                player.FlashDamageOverlay();
                player.FlinchCamera();
                // Players take 200 base damage scaled by the player damage multiplier, unless they
                // are in a vehicle.
                player.ChangeHealth(-200f * GameManager.Instance.defenseDamageAgainstPlayer_Multiplier);

                // Survivors are lifted; PushLocalPlayer moves the PlayerMovement singleton, not
                // the collided object.
                if(!player.isDead)
                    PushLocalPlayer();
            }
        }
        protected void PushLocalPlayer()
        {
            // Moves by one unit along the crusher's up axis, so a tilted crusher pushes along its
            // tilt.
            PlayerMovement.Instance.transform.position += transform.up * 1f;
        }
        #endregion

        #region Movement
        /// <summary>
        /// Stopping the previous lerp first keeps a drop and a reset from driving the frame at the
        /// same time.
        /// </summary>
        protected void LerpFrameToNormalizedPosition(float endPos, float lerpTime)
        {
            if (lerpFunction != null)
            {
                StopCoroutine(lerpFunction);
                lerpFunction = null;
            }
            lerpFunction = StartCoroutine(LerpFrameToNormalizedPosition_Process(endPos, lerpTime));
        }
        protected IEnumerator LerpFrameToNormalizedPosition_Process(float endPos, float lerpTime)
        {
            //Setup some variables needed for our lerping function
            var startPos = ((frame.localPosition.y - frameMinLim) / (frameMaxLim - frameMinLim));

            //Do the lerp using our normalized values
            for (float i = 0; i < lerpTime; i += Time.deltaTime)
            {
                SetFramePosNormalized(Mathf.Lerp(startPos, endPos, i / lerpTime));
                yield return new WaitForEndOfFrame();
            }

            SetFramePosNormalized(endPos);

            // Cleared so the next call does not try to stop a coroutine that has already finished.
            lerpFunction = null;
        }
        protected void SetFramePosNormalized(float pos)
        {
            // Mathf.Lerp clamps pos to 0..1, so 0 gives frameMinLim and 1 gives frameMaxLim.
            frame.localPosition = new Vector3(frame.localPosition.x, Mathf.Lerp(frameMinLim, frameMaxLim, pos), frame.localPosition.z);
        }
        protected void SetLasersActive(bool active)
        {
            // With detection disabled, every laser is hidden whatever value of active is passed.
            if (laserIsOn.GetValue())
            {
                laser1.gameObject.SetActive(active);
                laser2.gameObject.SetActive(active);
                laser3.gameObject.SetActive(active);
                laser4.gameObject.SetActive(active);
            }
            else
            {
                laser1.gameObject.SetActive(false);
                laser2.gameObject.SetActive(false);
                laser3.gameObject.SetActive(false);
                laser4.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Subscribed to laserIsOn changes; the armed state decides whether the lasers may show.
        /// </summary>
        protected void UpdateLasers()
        {
            if (isArmed.GetValue() == true)
                SetLasersActive(true);
            else
                SetLasersActive(false);
        }
        protected void SetLightsActive(bool active)
        {
            //If we are enabling the lights
            if (active)
            {
                //Toggle them on
                pointLight1.enabled = true;
                pointLight2.enabled = true;
                pointLight3.enabled = true;
                pointLight4.enabled = true;

                //Set their renderer colours
                lightRend1.material = lightOnMat;
                lightRend2.material = lightOnMat;
                lightRend3.material = lightOnMat;
                lightRend4.material = lightOnMat;
            }
            //Otherwise we are disabling them
            else
            {
                //Toggle them off
                pointLight1.enabled = false;
                pointLight2.enabled = false;
                pointLight3.enabled = false;
                pointLight4.enabled = false;

                lightRend1.material = lightOffMat;
                lightRend2.material = lightOffMat;
                lightRend3.material = lightOffMat;
                lightRend4.material = lightOffMat;
            }
        }
        #endregion

        #region Reset
        /// <summary>
        /// Runs locally and then sends the RPC to All including this client; the isResetting guard
        /// in Reset_Networked turns that second local call into a no-op.
        /// </summary>
        public void Reset()
        {
            //Don't let anyone reset if the trap is already resetting
            if (isResetting)
                return;
            //Reset the trap
            Reset_Networked();

            pView.RPC("Reset_Networked", RpcTarget.All);
        }
        [PunRPC]
        protected void Reset_Networked()
        {
            // Blocks duplicate resets from the local call, the RPC, the scripted function or
            // polling.
            if (isResetting)
                return;

            //Make sure no one tries to reset this trap while it is resetting
            isResetting = true;

            StartCoroutine(Reset_Process());
        }
        /// <summary>
        /// Lifts the frame over timeToReset with timed sounds, and re-arms only after the full
        /// duration has passed.
        /// </summary>
        protected IEnumerator Reset_Process()
        {
            //Lift up the frame to activate the trap
            LerpFrameToNormalizedPosition(1, timeToReset);

            //Start playing the hydraulic startup sound
            hydraulicStart.volume = 0.075f * SettingsManager.Instance.effectsVolume / 100;
            hydraulicStart.Play();
            //Wait for the hydraulics to begin lifting before starting the hydraulic loop sound
            yield return new WaitForSeconds(0.5f);
            hydraulicLoop.volume = 0.075f * SettingsManager.Instance.effectsVolume / 100;
            hydraulicLoop.Play();
            //Wait for the hydraulics to lift the frame back to their original position before stopping the lifting sound and playing the hydraulic end lock sound
            yield return new WaitForSeconds(timeToReset - 0.5f);
            hydraulicLoop.Stop();
            hydraulicEnd.volume = 0.075f * SettingsManager.Instance.effectsVolume / 100;
            hydraulicEnd.Play();

            //Update our public state to allow the trap to operate again
            isArmed.SetValue(true, false);

            //Reset our locals
            isResetting = false;

            //Toggle them on
            SetLasersActive(true);
            SetLightsActive(true);

            // Snaps to fully raised in case the lerp has not yet quite reached 1 when the waits
            // finish.
            SetFramePosNormalized(1f);

        }
        #endregion
    }
}
