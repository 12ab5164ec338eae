/*
 * Tracks the player's health, stamina, power and coolant, keeps the HUD sliders and "Critical"
 * markers in step with them, and handles death, respawn and a looping burn sound. Power and
 * coolant drain once per in-game minute through TimeManager.onNewMin into UpdateVitalities, which
 * can also regenerate health. Stamina regenerates each frame in Update after two seconds of rest.
 * The Change methods clamp each value and play the critical sound only when a value first crosses
 * its threshold, and ChangeHealth calls Die when health first reaches zero. HUD references are
 * only filled in Start, so UpdateVitalityDisplay does nothing until then, and callers must call
 * PlayBurningSound every frame or LateUpdate fades the sound out.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Game.Settings;
using Game.UI;
using Game.Utilities;
using Game.Saving;
using Game.Audio;
using Game.Player;
using Game.TimeManagement;
using Game.Networking;
using Game.ObjectScripts;
using Game.Programming;
using Game.InventoryFramework;


namespace Game.Player
{
    /// <summary>
    /// Derives from Singleton&lt;PlayerHealth&gt;, and this class itself reaches its own instance
    /// through Singleton&lt;PlayerHealth&gt;.Instance in UpdateStamina and UpdateVitalities.
    /// </summary>
    public class PlayerHealth : Singleton<PlayerHealth>
    {
        #region Inspector Variables

        [Header("References")]
        [SerializeField] protected Transform spawnPointContainer = null;
        /// <summary>
        /// Copied from HUDSystem in Start, and each must have a child named "Critical" that
        /// UpdateVitalityDisplay switches on and off.
        /// </summary>
        protected Transform healthContainer, coolantContainer, powerContainer, staminaContainer;
        /// <summary>
        /// Moved up and down only by SlideVitals when programming mode is toggled.
        /// </summary>
        protected RectTransform vitalsContainer;
        /// <summary>
        /// Each slider is given a value from 0 to 1, the current amount divided by that vital's
        /// maximum.
        /// </summary>
        protected Slider healthSlider, coolantSlider, powerSlider, staminaSlider;

        /// <summary>
        /// systemCritcalSound plays when coolant or power first reaches zero, or when health first
        /// drops to 25 or below while still alive, and shutdownSound plays on death.
        /// </summary>
        [SerializeField] protected AudioClip systemCritcalSound = null, shutdownSound = null;
        /// <summary>
        /// Its volume is recomputed from the effects volume while it plays and faded out by
        /// StopBurnSound_Process.
        /// </summary>
        [SerializeField] protected AudioSource burnSound = null;

        [SerializeField] protected PlayerControl playerControl = null;

        #endregion


        #region Private Variables

        /// <summary>
        /// Index of the child of spawnPointContainer used as the spawn point, and
        /// SetSpawnLocationIndex treats an old value of -1 as a cue to move.
        /// </summary>
        protected int spawnLocationIndex = 0;

        /// <summary>
        /// Seconds since the player last held sprint while able to move, and regeneration starts
        /// once this reaches 2.
        /// </summary>
        [HideInInspector] public float timeSinceRestStart = 0f;
        /// <summary>
        /// lastFrameStamina is compared with currentStamina each frame to tell whether stamina
        /// changed, which decides when the bar is shown or hidden.
        /// </summary>
        protected float timeSinceLastStaminaChange = 0f, lastFrameStamina;

        /// <summary>
        /// Holds whichever stamina fade is running so a new fade can stop it first, and
        /// staminaBarShown flips at the start of each fade rather than the end.
        /// </summary>
        protected Coroutine staminaCoroutine = null;
        protected bool staminaBarShown = false;

        /// <summary>
        /// Invoked by Die after the death screen is shown and before the network is told about the
        /// death.
        /// </summary>
        public Action onDie = null;

        /// <summary>
        /// Filled from the save in LoadVitalities, counted down by VitalityCheckCountdown and read
        /// through pTimeUntilNextVitalityCheck.
        /// </summary>
        protected float timeUntilNextVitalityCheck;

        #endregion


        #region Properties

        public int pSpawnLocationIndex
        {
            get { return spawnLocationIndex; }
        }

        /// <summary>
        /// Transform.GetChild throws for an index outside the container's children, so this only
        /// works once spawnLocationIndex is a valid child index.
        /// </summary>
        public Transform SpawnPoint
        {
            get { return spawnPointContainer.GetChild(spawnLocationIndex); }
        }

        #endregion



        #region Start/Update Functions

        /// <summary>
        /// Fills health and stamina to their maxima before any save is loaded, and LoadVitalities
        /// overwrites them later if one is.
        /// </summary>
        protected override void Awake()
        {
            if (gameObject == null || this == null)
                return;

            base.Awake();
            currentHealth = maxHealth;
            currentStamina = maxStamina;


            // Replaces any inspector value with the scene object of this name, and if none exists
            // the .transform access throws.
            spawnPointContainer = GameObject.Find("SpawnPointContainer").transform;
        }

        /// <summary>
        /// Must run after HUDSystem has its references set, because every HUD field used by the
        /// display and the stamina fades is copied from it here.
        /// </summary>
        protected virtual void Start()
        {
            healthContainer = HUDSystem.Instance.healthContainer; coolantContainer = HUDSystem.Instance.coolantContainer;
            powerContainer = HUDSystem.Instance.powerContainer; staminaContainer = HUDSystem.Instance.staminaContainer;
            vitalsContainer = HUDSystem.Instance.vitalsContainer;
            healthSlider = HUDSystem.Instance.healthSlider; coolantSlider = HUDSystem.Instance.coolantSlider;
            powerSlider = HUDSystem.Instance.powerSlider; staminaSlider = HUDSystem.Instance.staminaSlider;
            // These child paths must match the HUD hierarchy, and a missing child makes Find
            // return null and the GetComponent call throw.
            staminaBackground = staminaContainer.Find("Slider/Background").GetComponent<Image>(); staminaIcon = staminaContainer.Find("Icon").GetComponent<Image>();
            staminaFill = staminaContainer.Find("Slider/Fill Area/Fill").GetComponent<Image>(); staminaText = staminaContainer.Find("Name").GetComponent<Text>();

            // Without a TimeManager, UpdateVitalities is never subscribed, so power and coolant
            // never drain through this path.
            if (TimeManager.InstanceExists)
                TimeManager.Instance.onNewMin += UpdateVitalities;

            UpdateVitalityDisplay();     //Updates the vitality display without any randomness

            StartCoroutine(ResumeVitalityCheck());     //Waits out the time remaining until the next vitality check

            // Lets the vitals panel slide off screen while programming is active and back when it
            // ends.
            ProgrammingManager.Instance.onProgrammingToggled += ProgrammingToggled;
        }

        /// <summary>
        /// Stamina is updated before the display so the sliders show this frame's stamina value.
        /// </summary>
        protected virtual void Update()
        {
            UpdateStamina();
            UpdateVitalityDisplay();

            #region Burn Sound

            // While the sound plays and no fade-out is running, this keeps its volume tied to the
            // setting (effects volume 100 gives 0.06, 50 gives 0.03) and counts play time for the
            // 0.3 second minimum in StopBurnSound_Process.
            if (burnSound.isPlaying)
            {
                if (stopBurnSoundFunction == null)
                {
                    timeSinceBurnSoundStart += Time.deltaTime;

                    burnSound.volume = 0.06f * SettingsManager.Instance.effectsVolume / 100f;
                }
            }
            #endregion

            #region Health Change From Key

            // Editor-only debug key, where each press of K deals 10 damage through the normal
            // ChangeHealth checks.
            if (Application.isEditor)
            {
                if (Input.GetKeyDown(KeyCode.K))
                {
                    ChangeHealth(-10f);
                }
            }
            #endregion

            UpdateLowHealthEffects();
        }

        /// <summary>
        /// Clearing justRespawned here makes it true only from a Respawn call until the end of that
        /// frame.
        /// </summary>
        protected virtual void LateUpdate()
        {
            justRespawned = false;

            #region Burn Sound

            // PlayBurningSound sets playBurnSound each frame it is called, and this check runs
            // after all Updates, so the first frame without a call starts the fade-out. The flag
            // is then reset for the next frame.
            if (!playBurnSound)
            {
                if (burnSound.isPlaying)
                {
                    if (stopBurnSoundFunction == null)
                    {
                        playingBurnSound = false;
                        stopBurnSoundFunction = StartCoroutine(StopBurnSound_Process());
                    }
                }
            }
            playBurnSound = false;
            #endregion
        }
        #endregion


        #region Stamina

        [Header("Stamina")]
        [SerializeField] protected float maxStamina = 100f;
        public float currentStamina { get; set; }
        
        /// <summary>
        /// Energy, restored after 2 seconds of rest.
        /// </summary>
        protected virtual void UpdateStamina()
        {
            #region Stamina Regeneration
            // Regenerates 15 points per second once rested for 2 seconds, so stamina at 40 takes 2
            // seconds of waiting plus 4 seconds to refill to 100. The clamp after this also bounds
            // any value set from outside through the public setter.
            if (timeSinceRestStart >= 2f && currentStamina < maxStamina)
            {
                Singleton<PlayerHealth>.Instance.currentStamina += (15f) * Time.deltaTime;
            }
            currentStamina = Mathf.Clamp(currentStamina, 0f, maxStamina);
            #endregion

            #region Update Timer
            // Resting means the sprint key is not held or movement is disabled. Holding sprint
            // while able to move resets the timer even if the player is standing still.
            if (!Input.GetKey(SettingsManager.Instance.pKey_Sprint) || !playerControl.pPlayerMovement.canMove || !playerControl.pPlayerMovement.movementEnabled_Master)     //If the player is trying to rest,
            {
                timeSinceRestStart += Time.deltaTime;                                //Increment the rest timer
            }
            else                                      //Else if they are not trying to rest
            {
                timeSinceRestStart = 0f;                                              //Reset the timer
            }
            #endregion


            #region Show/Hide Bar
            // Uses an exact float comparison, so any change at all, including slow regeneration,
            // counts as a change and keeps the bar visible.
            if (currentStamina != lastFrameStamina)      //If the energy value changes,
            {
                // Starts a fade-in only if the bar is not already shown, and stops a running
                // fade-out first so the two fades do not fight over the colours.
                if (!staminaBarShown)
                {
                    if (staminaCoroutine != null)
                        StopCoroutine(staminaCoroutine);
                    staminaCoroutine = StartCoroutine(ShowStaminaBar());
                }

                timeSinceLastStaminaChange = 0f;     //Reset the timer for how long since a change happened
            }
            else        //Otherwise, (if it did not change)
                timeSinceLastStaminaChange += Time.deltaTime;      //Increment the timer for how long since a change happened


            // After 3 seconds without change the bar fades out, and because HideStaminaBar clears
            // staminaBarShown at once, this starts only one fade-out.
            if (timeSinceLastStaminaChange > 3f && staminaBarShown)
            {
                if (staminaCoroutine != null)
                    StopCoroutine(staminaCoroutine);
                staminaCoroutine = StartCoroutine(HideStaminaBar());
            }

            lastFrameStamina = currentStamina;


            #endregion
        }

        /// <summary>
        /// Fades in over 0.15 seconds, taking background and fill to full opacity and icon and
        /// label to 0.39215687 alpha, with all four starting from the background's current alpha.
        /// The loop exits before i reaches fadeTime, so the final assignments set the exact end
        /// values.
        /// </summary>
        protected IEnumerator ShowStaminaBar()
        {
            staminaBarShown = true;

            float startTransparency = staminaBackground.color.a, endTransparency = 1f;
            float endTransparency_2 = 0.39215687f;
            float fadeTime = 0.15f;
            for (float i = 0; i < fadeTime; i += Time.deltaTime)
            {
                staminaBackground.color = new Color(1f, 1f, 1f, Mathf.Lerp(startTransparency, endTransparency, i / fadeTime));
                staminaFill.color = new Color(1f, 1f, 1f, Mathf.Lerp(startTransparency, endTransparency, i / fadeTime));
                staminaIcon.color = new Color(1f, 1f, 1f, Mathf.Lerp(startTransparency, endTransparency_2, i / fadeTime));
                staminaText.color = new Color(1f, 1f, 1f, Mathf.Lerp(startTransparency, endTransparency_2, i / fadeTime));

                yield return new WaitForEndOfFrame();
            }

            staminaBackground.color = new Color(1f, 1f, 1f, endTransparency);
            staminaFill.color = new Color(1f, 1f, 1f, endTransparency);
            staminaIcon.color = new Color(1f, 1f, 1f, endTransparency_2);
            staminaText.color = new Color(1f, 1f, 1f, endTransparency_2);

            staminaCoroutine = null;
        }

        /// <summary>
        /// Fades everything to transparent over 0.5 seconds, and the icon and label start from the
        /// label's own alpha because they stop at a lower alpha than the background when shown.
        /// </summary>
        protected IEnumerator HideStaminaBar()
        {
            staminaBarShown = false;

            float startTransparency = staminaBackground.color.a, endTransparency = 0f;
            float startTransparency_2 = staminaText.color.a;
            float fadeTime = 0.5f;
            for (float i = 0; i < fadeTime; i += Time.deltaTime)
            {
                staminaBackground.color = new Color(1f, 1f, 1f, Mathf.Lerp(startTransparency, endTransparency, i / fadeTime));
                staminaFill.color = new Color(1f, 1f, 1f, Mathf.Lerp(startTransparency, endTransparency, i / fadeTime));
                staminaIcon.color = new Color(1f, 1f, 1f, Mathf.Lerp(startTransparency_2, endTransparency, i / fadeTime));
                staminaText.color = new Color(1f, 1f, 1f, Mathf.Lerp(startTransparency_2, endTransparency, i / fadeTime));

                yield return new WaitForEndOfFrame();
            }

            staminaBackground.color = new Color(1f, 1f, 1f, endTransparency);
            staminaFill.color = new Color(1f, 1f, 1f, endTransparency);
            staminaIcon.color = new Color(1f, 1f, 1f, endTransparency);
            staminaText.color = new Color(1f, 1f, 1f, endTransparency);

            staminaCoroutine = null;
        }

        #endregion


        #region Health Functions

        [Header("Health")]
        [SerializeField] protected float maxHealth = 100f;

        /// <summary>
        /// Only this class can set it, so outside damage or healing must go through ChangeHealth
        /// and its checks.
        /// </summary>
        public float currentHealth { get; protected set; }
        /// <summary>
        /// There is no separate dead flag, so any code that sets health above zero (Respawn or
        /// LoadVitalities) also ends the dead state.
        /// </summary>
        public bool isDead
        {
            get
            {
                if (currentHealth <= 0f)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Order matters here: health is zeroed and the UI and inventory are shut down first, then
        /// the sound and death screen play, then onDie listeners run, and finally the networked
        /// player and game manager are told.
        /// </summary>
        protected void Die()
        {
            EnableDeathState();

            AudioManager.Instance.PlayUISound(shutdownSound, 1f, 0.04f);

            DeathScreen.Instance.ShowDeathScreen();


            if (onDie != null)
                onDie();


            playerControl.pNetworkedPlayer.Died();
            NetworkedGameManager.Instance.InvokePlayerDied();
        }

        /// <summary>
        /// Shared by Die and LoadVitalities, so a save loaded with zero health reaches the same
        /// state without the sound, onDie or network calls.
        /// </summary>
        protected void EnableDeathState()
        {
            currentHealth = 0f;

            OptionsMenu.Instance.CloseMenu(false);
            PauseMenu.Instance.Resume();

            HUDSystem.Instance.pCanvas.scaleFactor = SettingsManager.Instance.canvasScale;
            HUDSystem.Instance.pCanvas.enabled = false;

            // Drops the inventory before closing the storage screen, the inventory and the hotbar.
            Inventory.Instance.DropInventory();
            if (Inventory.Instance.storageScreenOpen)
                Inventory.Instance.CloseStorageScreen();

            Inventory.Instance.CloseInventory();
            Inventory.Instance.HideHotbar();


            // Blocks movement and looking and lowers the camera by 0.2 units, and Respawn puts the
            // camera back to zero.
            playerControl.pPlayerMovement.canMove = false; playerControl.pPlayerCamera.canLook = false;
            playerControl.pPlayerCamera.SetCameraLocalPos(new Vector3(0f, -0.2f, 0f));

            HUDSystem.Instance.pCrosshairIsActive = false;

            // Frees and shows the cursor so the death screen can be used with the mouse.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;


            TimeManager.Instance.daysSurvived = 0;
        }

        /// <summary>
        /// Does nothing unless the player is dead, and then sets all four vitals to full, with
        /// power and coolant set to 100 since they use a fixed 0 to 100 scale.
        /// </summary>
        public void Respawn()
        {
            if (!isDead)
                return;

            justRespawned = true;

            currentHealth = maxHealth;
            currentStamina = maxStamina;
            currentPower = 100f; currentCoolant = 100f;
            UpdateVitalityDisplay();

            UpdateLowHealthEffects();


            HUDSystem.Instance.pCanvas.enabled = true;
            Inventory.Instance.pCanvas.enabled = true;
            Inventory.Instance.ShowHotbar();

            playerControl.pPlayerCamera.SetCameraLocalPos(new Vector3(0f, 0f, 0f));

            HUDSystem.Instance.pCrosshairIsActive = true;

            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;


            // A chosen bed takes priority over the indexed spawn point and places the player with
            // identity rotation, while a spawn point also supplies its own rotation.
            if (respawnBed != null)
            {
                playerControl.pPlayerMovement.transform.position = respawnBed.GetRespawnLocation();
                playerControl.pPlayerMovement.transform.rotation = Quaternion.identity;
            }
            else
            {
                playerControl.pPlayerMovement.transform.position = SpawnPoint.position;
                playerControl.pPlayerMovement.transform.rotation = SpawnPoint.rotation;
            }


            // Levels the camera before the networked player is told of the respawn, so the new
            // position and view are already set.
            playerControl.pPlayerCamera.transform.localEulerAngles = Vector3.zero;
            Inventory.Instance.UpdateCanvasScale();


            playerControl.pNetworkedPlayer.Respawn();
        }

        #endregion


        #region Vitalities

        [Header("Vitality settings")]
        [SerializeField] protected float hungerDrainPerMin = 0.03472f;
        [SerializeField] protected float thirstDrainPerMin = 0.0694f;
        [SerializeField] protected float healthRestorationPerMin = 1f;
        [SerializeField] protected float vitalityCheckInterval = 30f;
        [SerializeField] protected float zeroVitalityHealthImpact = 10f;

        /// <summary>
        /// Unlike health and stamina these have no max field and are always clamped to 0 to 100.
        /// </summary>
        protected float currentPower = 100f;
        protected float currentCoolant = 100f;


        /// <summary>
        /// Runs once per in-game minute. Drain is doubled while the player sprints and is still
        /// allowed to, and both drains are scaled by the game manager's multiplier. Dead players
        /// are skipped entirely.
        /// </summary>
        protected void UpdateVitalities()
        {
            float vitalityDecayRateMultiplier = 1f;

            if (isDead)
                return;

            if (playerControl.pPlayerMovement.isSprinting() && Singleton<PlayerHealth>.Instance.CanSprint())      //If they are currently sprinting, and start
                vitalityDecayRateMultiplier = 2f;                                    //Drain their food/water double rate

            //Drain power
            ChangePower(-hungerDrainPerMin * vitalityDecayRateMultiplier * GameManager.Instance.playerVitalityDrainRate_Multiplier);

            //Drain coolant
            ChangeCoolant(-thirstDrainPerMin * vitalityDecayRateMultiplier * GameManager.Instance.playerVitalityDrainRate_Multiplier);

            //Update Health regeneration.   
            if (currentPower > 75f && currentCoolant > 75f && currentHealth < 100f)       //If the player's food and water are both above 75, and they have below max health,
                ChangeHealth(((((currentPower - 75f) + (currentCoolant - 75f)) / 2f) / 25f) * healthRestorationPerMin);    //Regenerate health based on food and water



            #region Update Display
            UpdateVitalityDisplay();
            #endregion
        }

        /// <summary>
        /// Called every frame from Update and after each change. The coolantSlider check skips all
        /// work until Start has copied the HUD references.
        /// </summary>
        protected void UpdateVitalityDisplay()
        {
            if (coolantSlider == null)
                return;

            coolantSlider.value = currentCoolant / 100f;
            powerSlider.value = currentPower / 100f;
            healthSlider.value = currentHealth / maxHealth;
            staminaSlider.value = currentStamina / maxStamina;

            #region Critical Check
            // Power and coolant are clamped to exactly 0, so the equality test is reliable, while
            // health is marked critical from 25 down.
            if (currentCoolant == 0f)
                coolantContainer.Find("Critical").gameObject.SetActive(true);
            else
                coolantContainer.Find("Critical").gameObject.SetActive(false);

            if (currentPower == 0f)
                powerContainer.Find("Critical").gameObject.SetActive(true);
            else
                powerContainer.Find("Critical").gameObject.SetActive(false);

            if (currentHealth <= 25f)
                healthContainer.Find("Critical").gameObject.SetActive(true);
            else
                healthContainer.Find("Critical").gameObject.SetActive(false);
            #endregion
        }


        /// <summary>
        /// Clamps every saved value into range before use, then updates effects and display, and
        /// restores the death screen for a save with zero health instead of calling Die.
        /// </summary>
        public void LoadVitalities(Player_Save save)
        {
            currentHealth = Mathf.Clamp(save.health, 0f, maxHealth);
            currentStamina = Mathf.Clamp(save.stamina, 0f, maxStamina);
            currentPower = Mathf.Clamp(save.food, 0f, 100f);
            currentCoolant = Mathf.Clamp(save.water, 0f, 100f);
            timeUntilNextVitalityCheck = save.timeUntilNextVitalsCheck;

            #region Set low health effects
            UpdateLowHealthEffects();
            #endregion


            #region Update Display
            UpdateVitalityDisplay();
            #endregion

            #region Dying
            if (currentHealth <= 0f)      //If the player's actual health is zero,
            {
                EnableDeathState();

                DeathScreen.Instance.RestoreDeathScreen();
            }
            #endregion
        }

#endregion


        #region Vitality Check Timer

        /// <summary>
        /// The second WaitForSeconds is built only after the first half-second wait, so it reads
        /// timeUntilNextVitalityCheck after LoadVitalities has had time to set it.
        /// </summary>
        protected IEnumerator ResumeVitalityCheck()
        {
            yield return new WaitForSeconds(0.5f);          //Wait for half a second, giving the vitalities time to load in case this starts early

            yield return new WaitForSeconds(timeUntilNextVitalityCheck);
        }

        /// <summary>
        /// Resets the remaining time to the full interval and lowers it by each frame's delta, so
        /// after 30 seconds at the default interval it is near zero.
        /// </summary>
        protected IEnumerator VitalityCheckCountdown()
        {
            timeUntilNextVitalityCheck = vitalityCheckInterval;
            for (float i = 0; i < vitalityCheckInterval; i += Time.deltaTime)         //Constantly run and update the time reamining for vitality to be updated
            {
                timeUntilNextVitalityCheck -= Time.deltaTime;
                yield return new WaitForEndOfFrame();
            }
        }

        public float pTimeUntilNextVitalityCheck
        {
            get { return timeUntilNextVitalityCheck; }
        }

        #endregion


        #region Update Functions

        
        /// <summary>
        /// wasAtZero makes the warning sound play only on the call that first reaches zero. For
        /// example, coolant 0.05 minus 0.0694 clamps to 0 and plays the sound, and later calls at 0
        /// stay silent.
        /// </summary>
        public void ChangeCoolant(float amount)
        {
            bool wasAtZero = currentCoolant == 0f;
            currentCoolant = Mathf.Clamp(currentCoolant += amount, 0f, 100f);

            if (currentCoolant == 0f && !wasAtZero)                     //If this has run the value down to zero
            {
                AudioManager.Instance.PlayUISound(systemCritcalSound, 1.1f, 0.02f);
            }

            UpdateVitalityDisplay();
        }


        /// <summary>
        /// Same transition rule as ChangeCoolant, applied to power.
        /// </summary>
        public void ChangePower(float amount)
        {
            bool wasAtZero = currentPower == 0f;
            currentPower = Mathf.Clamp(currentPower += amount, 0f, 100f);              //Increment food amount

            if (currentPower == 0f && !wasAtZero)                     //If this has run the value down to zero
            {
                AudioManager.Instance.PlayUISound(systemCritcalSound, 1.1f, 0.02f);
            }

            UpdateVitalityDisplay();
        }

        public float pCurrentPower
        {
            get { return currentPower; }
        }

        public float pCurrentCoolant
        {
            get { return currentCoolant; }
        }


        /// <summary>
        /// The new value is clamped to 0 to 100, and the sliders are refreshed at once.
        /// </summary>
        public void ChangeStamina(float amount)
        {
            currentStamina = Mathf.Clamp(currentStamina = currentStamina + (amount), 0f, 100f);

            UpdateVitalityDisplay();
        }




        /// <summary>
        /// Both damage and healing are dropped while the boot or loading screen shows, for 3
        /// seconds after loading, or until replication is complete.
        /// </summary>
        public void ChangeHealth(float amount)
        {
            if (DeathScreen.Instance.bootScreenActive)       //If the boot screen is active when this was called,
            {
                return;      //Ignore the call, player does not need to (unfairly) die right after spawning in
            }
            
            if (LoadingScreen.Instance.loadingScreenShown)      //If the loading screen is active when called
                return;         //Ignore the call, player should not need to die right after spawning in

            if (LoadingScreen.Instance.timeSinceLoadingDone < 3f)     //If (3) seconds have not passed since the loading screen was finally done,
                return;          //Ignore this call, player should not need to die right after spawning

            if (!ReplicationManager.Instance.fullyReplicated)   //If the replication manager is still replicating,
                return;         //Ignore this call, likely due to the miners bug where they spawn on top of eachother



            // Captured before the change so Die runs only on the call that takes health from above
            // zero to zero, and the warning only on entering the critical range while alive.
            bool wasCritical = currentHealth <= 25f;
            float startHealth = currentHealth;


            currentHealth = Mathf.Clamp(currentHealth += amount, 0f, maxHealth);
            if (currentHealth <= 0f && startHealth > 0f)      //If the player's health hits zero, and that was not already 0 before
            {
                Die();
            }


            // For example, 30 minus 10 gives 20 and plays the sound, 20 minus 10 plays nothing,
            // and 5 minus 10 gives 0, which calls Die and skips this sound.
            if (currentHealth <= 25f && !wasCritical && currentHealth > 0)      //If this change causes the player to go into critical status
            {
                AudioManager.Instance.PlayUISound(systemCritcalSound, 1.1f, 0.02f);
            }


            UpdateLowHealthEffects();
        }

        #endregion


        #region Set Spawn Location Based off  -1 OR A bed's spawn point

        /// <summary>
        /// Moves this object to the new spawn point only when the old index was -1. Any other
        /// change just stores the index for the next Respawn.
        /// </summary>
        public void SetSpawnLocationIndex(int newIndex)
        {
            int oldIndex = spawnLocationIndex;
            spawnLocationIndex = newIndex;
            if (oldIndex == -1)
            {
                transform.position = SpawnPoint.position;
                transform.rotation = SpawnPoint.rotation;
            }
        }

        /// <summary>
        /// justRespawned is true from Respawn until that frame's LateUpdate, and respawnBed, when
        /// set, overrides the indexed spawn point.
        /// </summary>
        [HideInInspector] public bool justRespawned;
        [HideInInspector] public Bed respawnBed;

        #endregion


        #region Vitality Check Timer

        /// <summary>
        /// Scales the screen effects by t = 1 - health / 25. At health 12.5, t is 0.5, giving
        /// colour grading -8, chromatic aberration 0.13 and vignette 0.43, and at 0 these become
        /// -24, 0.23 and 0.48.
        /// </summary>
        protected void UpdateLowHealthEffects()
        {
            if (currentHealth < 25f)              //If (health) is below (25)
            {
                PlayerCamera.Instance.OverrideColorGrading(8f - (32f * (1f - (currentHealth / 25f))), PlayerCamera.Instance.temperature, 2);
                PlayerCamera.Instance.OverrideChromAB(0.03f + (0.2f * (1f - (currentHealth / 25f))), 2);
                PlayerCamera.Instance.OverrideVigIntensity(0.38f + (0.1f * (1f - (currentHealth / 25f))), 2);
            }
        }


        protected bool playingBurnSound = false;
        protected float timeSinceBurnSoundStart = 0f;
        private bool playBurnSound = false;
        private Image staminaBackground;
        private Image staminaIcon;
        private Image staminaFill;
        private Text staminaText;
        private Coroutine stopBurnSoundFunction = null;
        private Coroutine vitalSlideCoroutine;

        /// <summary>
        /// Sprinting is blocked when stamina or coolant is exactly zero, and power plays no part.
        /// </summary>
        public bool CanSprint()
        {
            if (currentStamina == 0f)
                return false;
            if (currentCoolant == 0f)
                return false;

            return true;
        }

        /// <summary>
        /// The flag is set before any early return so the sound counts as requested this frame. If
        /// a fade-out is running, it is cancelled and the sound restarts at full volume. A dead
        /// player cannot start it.
        /// </summary>
        public void PlayBurningSound()
        {
            playBurnSound = true;

            if (burnSound.isPlaying)
                if (stopBurnSoundFunction == null)
                    return;
            if (isDead)
                return;

            if (stopBurnSoundFunction != null)
            {
                StopCoroutine(stopBurnSoundFunction);
                stopBurnSoundFunction = null;
            }

            playingBurnSound = true;
            burnSound.volume = 0.06f * SettingsManager.Instance.effectsVolume / 100f;
            burnSound.Play();
            timeSinceBurnSoundStart = 0f;
        }

        /// <summary>
        /// Starts the same fade-out LateUpdate uses, and does nothing if the sound is silent or
        /// already fading.
        /// </summary>
        protected void StopBurningSound()
        {
            if (!burnSound.isPlaying)
                return;

            if (stopBurnSoundFunction != null)
                return;



            playingBurnSound = false;
            stopBurnSoundFunction = StartCoroutine(StopBurnSound_Process());
        }

        protected IEnumerator StopBurnSound_Process()        //This eliminates the issue of the sound stopping abruptly
        {
            // Keeps the sound playing at least 0.3 seconds in total. Stopping 0.1 seconds after
            // the start waits another 0.2 seconds before fading.
            if (timeSinceBurnSoundStart < 0.3f)
                yield return new WaitForSeconds(Mathf.Clamp(0.3f - timeSinceBurnSoundStart, 0f, 0.3f));


            // Fades linearly to silence over 0.4 seconds from the current volume, then stops and
            // clears the handle so PlayBurningSound can start it again.
            float startVolume = burnSound.volume, fadeTime = 0.4f;
            for (float i = 0f; i < fadeTime; i += Time.deltaTime)
            {
                burnSound.volume = Mathf.Lerp(startVolume, 0f, i / fadeTime);

                yield return new WaitForEndOfFrame();
            }

            burnSound.Stop();
            stopBurnSoundFunction = null;
        }
        #endregion


        #region Show/Hide Vitals based off of programming

        public void ProgrammingToggled(bool active)
        {
            if (active)     //If the player entered programming
            {
                SetVitalsOnScreen(false);
            }
            else     //Otherwise, if the player exited programming
            {
                SetVitalsOnScreen(true);
            }
        }

        /// <summary>
        /// Stops any slide still running and starts the new one from the panel's current height, so
        /// reversing mid-slide continues smoothly from there.
        /// </summary>
        public void SetVitalsOnScreen(bool onScreen)
        {
            if (vitalSlideCoroutine != null)
                StopCoroutine(vitalSlideCoroutine);


            if (onScreen)
            {
                vitalSlideCoroutine = StartCoroutine(SlideVitals(0f, 0.15f));
            }
            else
            {
                vitalSlideCoroutine = StartCoroutine(SlideVitals(-200f, 0.15f));
            }
        }

        /// <summary>
        /// Slides the panel's anchored y to yPos over the given time while keeping x, with 0 on
        /// screen and -200 off, and sets the exact end value after the loop.
        /// </summary>
        protected IEnumerator SlideVitals(float yPos, float time)
        {
            float startY = vitalsContainer.anchoredPosition.y;

            for (float i = 0f; i < time; i += Time.deltaTime)
            {
                vitalsContainer.anchoredPosition = new Vector2(vitalsContainer.anchoredPosition.x, Mathf.Lerp(startY, yPos, i / time));

                yield return new WaitForEndOfFrame();
            }


            vitalsContainer.anchoredPosition = new Vector2(vitalsContainer.anchoredPosition.x, yPos);
            vitalSlideCoroutine = null;
        }

        #endregion
    }
}
