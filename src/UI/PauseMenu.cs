/*
 * Runs the in-game pause menu of a Photon-networked game that also uses Steam. Escape opens it
 * only when no other UI, typing, loading or death blocks it. Pausing frees the cursor and stops
 * movement and looking, and in offline mode it also mutes audio and stops time. Resuming restores
 * input according to whatever other mode the player is in. The master client gets a menu with a
 * save button, plus an invite button when online, while other clients get a shorter menu with only
 * Quit. For an online master, LoadComplete creates a private Steam lobby; the lobby ID recorded on
 * entering it is later used by the invite dialog and when quitting.
 */
using Game.InventoryFramework;
using Game.Player;
using Game.Saving;
using Game.Settings;
using Game.Utilities;
using Photon.Pun;
using Steamworks;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI
{
    public class PauseMenu : Singleton<PauseMenu>
    {
        /* Variables */
        [Header("References")]
        [SerializeField]
        protected Canvas canvas;
        [SerializeField]
        protected RectTransform menu;
        [SerializeField]
        protected Text saveText;
        [SerializeField]
        protected Button inviteButton;
        [SerializeField]
        protected Button optionsButton;
        [SerializeField]
        protected Button saveButton;
        [SerializeField]
        protected Button saveAndQuitButton;

        /// <summary>
        /// isPaused and menuOpen differ while the options menu is up: HideMenu clears menuOpen but
        /// leaves isPaused true, so the game stays paused behind the options screen.
        /// </summary>
        protected bool isPaused = false;
        public bool pIsPaused {
            get {return isPaused;}
        }
        protected bool menuOpen = false;
        /// <summary>
        /// Set by Pause and ShowMenu and cleared at the end of Update; while it is true, Escape is
        /// ignored, so the press that opened the menu cannot close it in the same frame.
        /// </summary>
        protected bool menuShownThisFrame = false;
        /// <summary>
        /// Cleared in every LateUpdate, so a true value blocks the Escape toggle only for the
        /// remainder of the frame in which it was set.
        /// </summary>
        public bool anyMenuJustClosed = false;
        public float canvasScaleFactor {
            get {return canvas.scaleFactor;}
        }
        /// <summary>
        /// True from Resume until the end of that frame, when SetJustClosed clears it.
        /// </summary>
        public bool justClosed {
            get;
            protected set;
        }

        /// <summary>
        /// Handle to the running fade, kept so that a new save can stop a fade that is still in
        /// progress.
        /// </summary>
        protected Coroutine textFadeCoroutine = null;

        /* Multiplayer */
        protected ulong inviteLobby_ID;
        protected Steamworks.Callback<LobbyCreated_t> Callback_lobbyCreated;
        protected Steamworks.Callback<LobbyEnter_t> Callback_lobbyEnter;

        /* Unity Functions */
        protected override void Awake()
        {
            base.Awake();
            justClosed = false;
        }

        protected virtual void Start()
        {
            // The canvas stays hidden until Pause enables it.
            canvas.enabled = false;

            // This subscription is removed in OnDestroy.
            SettingsManager.Instance.onResolutionChange += UpdateCanvasScale;

            Callback_lobbyCreated = Steamworks.Callback<LobbyCreated_t>.Create(OnLobbyCreated);
            Callback_lobbyEnter = Steamworks.Callback<LobbyEnter_t>.Create(OnLobbyEntered);

            // The limited layout is applied first as the default; only the master client is then
            // switched to a full layout, with no invite button in offline mode.
            SetMenuLimited();
            if (PhotonNetwork.IsMasterClient)
            {
                if (PhotonNetwork.OfflineMode)
                {
                    SetMenuFull_NoInvite();
                }
                else
                {
                    SetMenuFull();
                }
            }
            else
            {
                SetMenuLimited();
            }
        }

        /// <summary>
        /// Creates a private Steam lobby sized to Lobby.maxPlayers only when this is the online,
        /// connected master and Steam is initialised and logged on. The result arrives through
        /// OnLobbyCreated.
        /// </summary>
        public void LoadComplete()
        {
            if (PhotonNetwork.IsMasterClient && !PhotonNetwork.OfflineMode && PhotonNetwork.IsConnected && SteamManager.Initialized && SteamUser.BLoggedOn())
            {
                SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePrivate, Lobby.maxPlayers);
            }
        }

        protected void OnLobbyCreated(LobbyCreated_t result)
        {
            // Stores the Photon room name and region in the lobby data, then joins the lobby; the
            // join triggers OnLobbyEntered, which records the ID used for invites and leaving.
            SteamMatchmaking.SetLobbyData(new CSteamID(result.m_ulSteamIDLobby), "autojoin_room_name", PhotonNetwork.CurrentRoom.Name);
            SteamMatchmaking.SetLobbyData(new CSteamID(result.m_ulSteamIDLobby), "autojoin_region_name", PhotonNetwork.CloudRegion);
            SteamMatchmaking.JoinLobby(new CSteamID(result.m_ulSteamIDLobby));
        }

        protected void OnLobbyEntered(LobbyEnter_t result)
        {
            inviteLobby_ID = result.m_ulSteamIDLobby;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Guarded so that no unsubscribe is attempted once the settings singleton no longer
            // exists.
            if (SettingsManager.InstanceExists)
            {
                SettingsManager.Instance.onResolutionChange -= UpdateCanvasScale;
            }
        }
        protected void UpdateCanvasScale()
        {
            canvas.scaleFactor = SettingsManager.Instance.canvasScale;
        }

        protected virtual void Update()
        {
            // Check for menu toggle
            if (PlayerControl.InstanceExists && !PlayerControl.Instance.pIsTypingInputField && Input.GetKeyDown(KeyCode.Escape) && !menuShownThisFrame && LoadingScreen.Instance.operation == null && !PlayerHealth.Instance.isDead && !Inventory.Instance.isOpen && !anyMenuJustClosed && !ResearchInterface.Instance.isOpen && !CreationFramework.CreationMenu.Instance.isOpen && !ObjectInventoryDisplay.Instance.isOpen)
            {
                // Resume runs only when the game is paused and the menu itself is showing.
                // Otherwise Pause is called, which returns at once if already paused, so Escape
                // does nothing while the options menu is open (isPaused true, menuOpen false).
                if (isPaused && menuOpen)
                {
                    Resume();
                }
                else
                {
                    Pause();
                }
            }

            // Manage button being interactable during save
            if (menuOpen)
            {
                // The save button is disabled while a save is in progress, and this is only
                // refreshed while the menu is shown.
                if (Saving.SaveManager.Instance.isSaving)
                {
                    saveButton.interactable = false;
                }
                else
                {
                    saveButton.interactable = true;
                }
            }

            // Manage invite enable logic
            if (PhotonNetwork.CurrentRoom != null) // this check as it can momentarily be null
            {
                // Invites are disabled when offline, when the room already holds Lobby.maxPlayers,
                // or when Steam is not initialised or not logged on.
                if (PhotonNetwork.OfflineMode)
                {
                    inviteButton.interactable = false;
                }
                else if (PhotonNetwork.CurrentRoom.PlayerCount == Lobby.maxPlayers)
                {
                    inviteButton.interactable = false;
                }
                else if (!SteamManager.Initialized)
                {
                    inviteButton.interactable = false;
                }
                else if (!SteamUser.BLoggedOn())
                {
                    inviteButton.interactable = false;
                }
                else
                {
                    inviteButton.interactable = true;
                }
            }
            else
            {
                // While there is no current room, the button is left interactable.
                inviteButton.interactable = true;
            }

            // Handles menuShownThisFrame so that we don't immediately close the menu after opening it
            menuShownThisFrame = false; // Set the flag at the end of Update
        }

        protected virtual void LateUpdate()
        {
            anyMenuJustClosed = false;
        }

        /* Menu Functions */
        protected void Pause()
        {
            // The early return makes repeated Pause calls harmless.
            if (isPaused)
                return;

            UpdateCanvasScale();

            HUDSystem.Instance.pCrosshairIsActive = false;

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            PlayerMovement.Instance.canMove = false;
            PlayerMovement.Instance.canJump = false;
            PlayerCamera.Instance.canLook = false;

            canvas.enabled = true;

            menuOpen = true;
            menuShownThisFrame = true; // This flag is needed to ensure the menu is not immediatly hidden right after it being shown
            isPaused = true;

            // Audio and time scale are changed only in offline mode, so in an online session the
            // simulation keeps running.
            if (PhotonNetwork.OfflineMode)
            {
                AudioListener.volume = 0f;
                Time.timeScale = 0f;
            }
        }
        // Resumes the game
        public void Resume()
        {
            if (!isPaused)
                return;

            // Each branch restores a different amount of control. With the inventory or blueprint
            // menu open, only movement and jumping come back, and the cursor and camera stay free.
            // In a vehicle, the cursor is locked and looking is restored, but the crosshair is
            // not. Otherwise, everything is restored.
            if (Inventory.Instance.isOpen)
            {
                PlayerMovement.Instance.canMove = true;
                PlayerMovement.Instance.canJump = true;
            }
            else if (PlayerControl.Instance.blueprintMenuOpen)
            {
                PlayerMovement.Instance.canMove = true;
                PlayerMovement.Instance.canJump = true;
            }
            else if (PlayerControl.Instance.isInVehicle)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                PlayerMovement.Instance.canMove = true;
                PlayerMovement.Instance.canJump = true;
                PlayerCamera.Instance.canLook = true;
            }
            else
            {
                HUDSystem.Instance.pCrosshairIsActive = true;
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                PlayerMovement.Instance.canMove = true;
                PlayerMovement.Instance.canJump = true;
                PlayerCamera.Instance.canLook = true;
            }

            canvas.enabled = false;

            isPaused = false;
            justClosed = true;

            // Volume and time scale are reset unconditionally, even online where Pause left them
            // unchanged.
            AudioListener.volume = 1f;
            Time.timeScale = 1f;

            StartCoroutine(SetJustClosed());
        }

        /// <summary>
        /// Waiting for the end of the frame keeps justClosed true for all remaining code in the
        /// frame of the Resume call.
        /// </summary>
        protected IEnumerator SetJustClosed()
        {
            yield return new WaitForEndOfFrame();
            justClosed = false;
        }

        public void ResumeButtonClicked()
        {
            if(isPaused)
                Resume();
        }
        /// <summary>
        /// Hides the pause panel but stays paused; OptionsMenu calls ShowMenu when it closes.
        /// </summary>
        public void OptionsButtonClicked()
        {
            OptionsMenu.Instance.OpenMenu(false);
            HideMenu();
        }
        public void SaveButtonClicked()
        {
            // The text alpha is reset to full because an earlier fade may have left it transparent
            // or partway faded.
            saveText.text = "Saving...";
            saveText.enabled = true;
            if (textFadeCoroutine != null)
            {
                StopCoroutine(textFadeCoroutine);
                textFadeCoroutine = null;
            }
            saveText.color = new Color32(255, 255, 255, 255);
            StartCoroutine(DelayedSave());
        }

        protected IEnumerator DelayedSave()
        {
            // The wait uses real time so that it still finishes when Time.timeScale is 0 in an
            // offline pause.
            yield return new WaitForSecondsRealtime(0.05f); // this is done to ensure that the UI is fully shown before attempting to save
            if (SaveManager.Instance.autoSaving)
            {
                // A running auto-save is flagged to cancel before the manual save starts.
                SaveManager.Instance.cancelSaving = true; // cancel auto save
            }
            // Only the master client saves and waits for saveCompleted; on other clients the code
            // goes straight to the success text.
            if (PhotonNetwork.IsMasterClient)
            {
                StartCoroutine(SaveManager.Instance.Save());
                SaveManager.Instance.ResetAutoSaveCountdown();
                yield return new WaitUntil(() => SaveManager.Instance.saveCompleted); // wait until save is completed to show that it completed
            }
            textFadeCoroutine = StartCoroutine(FadeText());
        }
        protected IEnumerator FadeText()
        {
            saveText.text = "Save successful!";
            saveText.enabled = true;
            // All timing here uses unscaled time, so the message behaves the same while paused.
            // The text is held for 2 seconds and then faded over 1 second; for example, when i is
            // 0.5 the alpha is halfway, at about 128.
            yield return new WaitForSecondsRealtime(2f);
            Color startColor = new Color32(255, 255, 255, 255);
            Color endColor = new Color32(255, 255, 255, 0);
            float fadeTime = 1f;
            for (float i = 0; i < fadeTime; i += Time.unscaledDeltaTime)
            {
                saveText.color = Color.Lerp(startColor, endColor, i / fadeTime);
                yield return new WaitForEndOfFrame();
            }
            saveText.enabled = false;
        }

        public void QuitButtonClicked()
        {
            if (!isPaused)
            {
                Debug.LogError("NOT PAUSED");
                return;
            }
            // The master leaves the Steam lobby recorded in inviteLobby_ID and saves before
            // exiting. Other clients call RequestPlayerSave on their networked player and then
            // exit without saving locally.
            if (PhotonNetwork.IsMasterClient)
            {
                if (SteamManager.Initialized)
                {
                    SteamMatchmaking.LeaveLobby(new CSteamID(inviteLobby_ID));
                }
                Debug.Log("Exiting");
                if (SaveManager.InstanceExists)
                    SaveManager.Instance.SaveAndExit();
            }
            else
            {
                Debug.Log("Exiting, no save");
                PlayerControl.Instance.pNetworkedPlayer.RequestPlayerSave();

                SaveManager.Instance.Exit_NoSave(string.Empty, true);
            }
        }

        // Called by OptionsMenu when closed
        public void ShowMenu()
        {
            // Setting menuShownThisFrame means an Escape press in the same frame does not
            // immediately resume the game.
            menu.gameObject.SetActive(true);
            menuOpen = true;
            menuShownThisFrame = true;
        }
        // Called by OptionsMenu when opened
        public void HideMenu()
        {
            menu.gameObject.SetActive(false);
            menuOpen = false;
        }

        public void InviteButtonClicked()
        {
            SteamFriends.ActivateGameOverlayInviteDialog(new CSteamID(inviteLobby_ID));
        }

        /// <summary>
        /// Layouts use the same x as the options button and fixed y offsets. Limited: options at
        /// -65, quit at -110, panel height 200. Full: options at -110, quit at -200, height 290.
        /// No-invite: options at -65, save at -110, quit at -155 (45 units apart), height 245.
        /// </summary>
        protected void SetMenuLimited()
        {
            inviteButton.gameObject.SetActive(false);
            saveButton.gameObject.SetActive(false);

            optionsButton.gameObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(optionsButton.gameObject.GetComponent<RectTransform>().anchoredPosition.x, -65);
            saveAndQuitButton.gameObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(optionsButton.gameObject.GetComponent<RectTransform>().anchoredPosition.x, -110);

            saveAndQuitButton.transform.Find("Text").GetComponent<Text>().text = "Quit";

            menu.sizeDelta = new Vector2(menu.sizeDelta.x, 200);
        }
        /// <summary>
        /// The full layout does not move the save button, so it keeps its current anchored
        /// position.
        /// </summary>
        protected void SetMenuFull()
        {
            inviteButton.gameObject.SetActive(true);
            saveButton.gameObject.SetActive(true);

            optionsButton.gameObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(optionsButton.gameObject.GetComponent<RectTransform>().anchoredPosition.x, -110);
            saveAndQuitButton.gameObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(optionsButton.gameObject.GetComponent<RectTransform>().anchoredPosition.x, -200);

            saveAndQuitButton.transform.Find("Text").GetComponent<Text>().text = "Save & Quit";

            menu.sizeDelta = new Vector2(menu.sizeDelta.x, 290);
        }
        protected void SetMenuFull_NoInvite()
        {
            inviteButton.gameObject.SetActive(false);
            saveButton.gameObject.SetActive(true);

            optionsButton.gameObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(optionsButton.gameObject.GetComponent<RectTransform>().anchoredPosition.x, -65);
            saveButton.gameObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(optionsButton.gameObject.GetComponent<RectTransform>().anchoredPosition.x, -110);
            saveAndQuitButton.gameObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(optionsButton.gameObject.GetComponent<RectTransform>().anchoredPosition.x, -155);

            saveAndQuitButton.transform.Find("Text").GetComponent<Text>().text = "Save & Quit";

            menu.sizeDelta = new Vector2(menu.sizeDelta.x, 245);
        }
    }
}
