/*
 * Runs a lobby panel on top of a Steam matchmaking lobby and shows its members in a fixed row of
 * player slots. When told to, it hands the group over to a Photon room through the Launcher. Start
 * registers the Steam callbacks, sets Photon's user id and joins any lobby named on the command
 * line. Steam callbacks for lobby entry, member changes and chat messages then update
 * current_lobbyID and redraw the slots. The host steers the other members with plain ASCII chat
 * commands ("kickplayer:", "joinroom:", "showloadscreen"). A current_lobbyID of zero means no
 * lobby, and most methods then treat the local user as the only player.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Steamworks;
using Game.Networking;
using Game.Settings;
using Game.Saving;
using Photon.Realtime;
using Photon.Pun;

namespace Game.UI
{
    /// <summary>
    /// Derives from the project's Singleton base and calls its Awake and OnDestroy before doing its
    /// own work.
    /// </summary>
    public class Lobby : Utilities.Singleton<Lobby>
    {
        #region Variables

        #region General
        protected bool isOpen;

        /// <summary>
        /// Capacity passed to CreateLobby and compared with the member count to hide the invite
        /// button and refuse invites. Slots are indexed by member index, so playerSlots needs at
        /// least this many entries.
        /// </summary>
        public static byte maxPlayers = 8;
        /// <summary>
        /// Slot i shows lobby member i. Outside a lobby, slot 0 shows the local player.
        /// </summary>
        [SerializeField] protected List<RectTransform> playerSlots = new List<RectTransform>();
        /// <summary>
        /// Links each drawn slot to the Steam ID it shows, so KickButtonPressed can tell which user
        /// a slot's remove button targets. FullLobbyUIRefresh clears and rebuilds it.
        /// </summary>
        protected Dictionary<RectTransform, CSteamID> plrSlotToSteamID = new Dictionary<RectTransform, CSteamID>();

        #endregion

        #region References
        [Header("References")]
        [SerializeField] protected Canvas canvas;
        [SerializeField] protected Text titleText;
        [SerializeField] protected RectTransform lobbyContainer;
        [SerializeField] protected RectTransform inviteButton;
        [SerializeField] protected Text playerCountText;
        [SerializeField] protected RectTransform leaveButton;
        /// <summary>
        /// Receives a room and region name through SetJoinOnMasterConnect whenever this client is
        /// told to move into a Photon room.
        /// </summary>
        [SerializeField] protected Launcher launcher;
        #endregion

        #region Settings

        /// <summary>
        /// Awake forces this off outside the editor and debug builds. When on, Start connects to
        /// Photon at once and skips the Steam identity, and pressing J asks the Launcher for room
        /// "DEVTEST" in region "au".
        /// </summary>
        [Header("Settings")]
        [SerializeField] protected bool DEVTEST_ENABLED = false;
        #endregion

        #region Callbacks

        /// <summary>
        /// Steamworks.NET only delivers callbacks while the Callback object stays referenced, so
        /// these fields keep the handlers alive for the component's lifetime.
        /// </summary>
        protected Callback<LobbyCreated_t> Callback_lobbyCreated;
        protected Callback<LobbyMatchList_t> Callback_lobbyList;
        protected Callback<LobbyEnter_t> Callback_lobbyEnter;
        protected Callback<LobbyDataUpdate_t> Callback_lobbyInfo;
        protected Callback<LobbyChatUpdate_t> Callback_chatUpdate;
        protected Callback<GameLobbyJoinRequested_t> Callback_joinRequest;
        protected Callback<LobbyChatMsg_t> Callback_lobbyMessage;
        #endregion

        #region Booleans
        /// <summary>
        /// Raw Steam ID of the joined lobby, or 0 when not in one. OnLobbyEntered sets it and
        /// LeaveLobby resets it.
        /// </summary>
        protected ulong current_lobbyID = 0;
        #endregion

        #region Properties

        /// <summary>
        /// True with no lobby, or when Steam's live owner of the lobby is the local user. This
        /// reads Steam's owner, not the "owner" lobby data key.
        /// </summary>
        public bool isHostOrSingleplayer
        {
            get
            {
                if (current_lobbyID == 0) return true;
                if (SteamMatchmaking.GetLobbyOwner(new CSteamID(current_lobbyID)) == SteamUser.GetSteamID())
                {
                    return true;
                }
                return false;
            }
        }

        public ulong pCurrent_lobbyID
        {
            get
            {
                return current_lobbyID;
            }
        }

        #endregion

        /// <summary>
        /// CreateLobby is asynchronous, so an invite pressed outside a lobby is remembered here.
        /// The overlay is opened in OnLobbyEntered once the new lobby ID exists.
        /// </summary>
        protected bool inviteOverlayQueued = false;
        #endregion

        #region Functions

        protected override void Awake()
        {
            base.Awake();

            // Keeps dev-test mode from being active in release player builds even if the
            // serialized field was left on.
            if (!Application.isEditor && !Debug.isDebugBuild) DEVTEST_ENABLED = false;
            
        }

        protected virtual void Start()
        {
            if (DEVTEST_ENABLED)
            {
                PhotonNetwork.ConnectUsingSettings();
                PhotonNetwork.GameVersion = Application.version;
                PhotonNetwork.OfflineMode = false;
            }
            // Removed again in OnDestroy, so SettingsManager does not keep calling into a
            // destroyed Lobby.
            Utilities.Singleton<SettingsManager>.Instance.onResolutionChange += UpdateCanvasScale;

            Callback_lobbyCreated = Callback<LobbyCreated_t>.Create(OnLobbyCreated);
            Callback_lobbyEnter = Callback<LobbyEnter_t>.Create(OnLobbyEntered);
            Callback_chatUpdate = Callback<LobbyChatUpdate_t>.Create(PlayerEnterOrLeave);
            Callback_joinRequest = Callback<GameLobbyJoinRequested_t>.Create(LobbyJoinRequested);
            Callback_lobbyMessage = Callback<LobbyChatMsg_t>.Create(RecieveLobbyMessage);

            // With Steam running, the local player is drawn in slot 0 and the Steam ID becomes
            // Photon's user id. Of the three assignments, the last one is the value that stays.
            if (SteamManager.Initialized && !DEVTEST_ENABLED)
            {
                string name = SteamFriends.GetPersonaName();

                UpdatePlayerCount();
                UpdateLobbyName();
                CreateUIForPlayer(SteamUser.GetSteamID());

                PhotonNetwork.AuthValues = new AuthenticationValues
                {
                    UserId = SteamUser.GetSteamID().ToString()
                };
                PhotonNetwork.AuthValues.UserId = SteamUser.GetSteamID().ToString();
                PhotonNetwork.AuthValues = new AuthenticationValues(SteamUser.GetSteamID().ToString());
            }
            else
            {
                // Offline or dev test: each call draws a fresh random id in 0..99999998
                // (Random.Range excludes its int maximum), and the last draw is kept.
                titleText.text = "Offline";

                PhotonNetwork.AuthValues = new AuthenticationValues
                {
                    UserId = UnityEngine.Random.Range(0, 99999999).ToString()
                };
                PhotonNetwork.AuthValues.UserId = UnityEngine.Random.Range(0, 99999999).ToString();
                PhotonNetwork.AuthValues = new AuthenticationValues(UnityEngine.Random.Range(0, 99999999).ToString());
            }
            PhotonNetwork.OfflineMode = false;

            // The local player fills slot 0 at start and must not get a button to remove
            // themselves.
            playerSlots[0].transform.Find("Content/RemoveButton").gameObject.SetActive(false);
            UpdateLeaveButton();
            UpdateCanvasScale();

            // A lobby given as "+connect_lobby <id>" is joined at once. A non-numeric or
            // out-of-range id makes ulong.Parse throw, and that is only logged.
            string s_lobby = GetLaunchLobby();
            if (s_lobby != null && s_lobby != string.Empty)
            {
                try
                {
                    SteamMatchmaking.JoinLobby(new CSteamID(ulong.Parse(s_lobby)));
                }
                catch (Exception)
                {
                    Debug.LogWarning("There is an issue with launch commands.");
                }
            }
        }

        protected virtual void Update()
        {
            if (Input.GetKeyDown(KeyCode.J) && DEVTEST_ENABLED)
            {
                launcher.SetJoinOnMasterConnect("DEVTEST", "au");
            }
        }

        /// <summary>
        /// Scans the arguments case-insensitively and returns the one after the flag. For example,
        /// "+Connect_Lobby 1234" gives "1234". An absent flag, or a flag in last position, gives an
        /// empty string.
        /// </summary>
        protected string GetLaunchLobby()
        {
            string[] args = System.Environment.GetCommandLineArgs();

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].ToLower() == "+connect_lobby" &&
                    args.Length > i + 1)
                {
                    return args[i + 1];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Stores the creator's Steam ID under "owner". OnLobbyEntered reads it later to detect a
        /// host who left before others arrived.
        /// </summary>
        private void OnLobbyCreated(LobbyCreated_t result)
        {
            if (result.m_eResult == EResult.k_EResultOK)
            {
                Debug.Log("Lobby created -- SUCCESS!");
            }
            else
            {
                Debug.Log("Lobby created -- failure ...");
            }

            SteamMatchmaking.SetLobbyData(new CSteamID(result.m_ulSteamIDLobby), "owner", SteamUser.GetSteamID().ToString());
        }

        private void OnLobbyEntered(LobbyEnter_t result)
        {
            Debug.Log(current_lobbyID);

            // A lobby that sets a non-empty "autojoin_room_name", and is not the lobby already
            // tracked, only triggers the loading screen and a Launcher join of that room and
            // "autojoin_region_name". It returns without recording the lobby or drawing slots.
            if (SteamMatchmaking.GetLobbyData(new CSteamID(result.m_ulSteamIDLobby), "autojoin_room_name") != string.Empty && current_lobbyID != result.m_ulSteamIDLobby)
            {
                Utilities.Singleton<LoadingScreen>.Instance.Show();
                Debug.Log(SteamMatchmaking.GetLobbyData(new CSteamID(result.m_ulSteamIDLobby), "autojoin_room_name"));
                launcher.SetJoinOnMasterConnect(SteamMatchmaking.GetLobbyData(new CSteamID(result.m_ulSteamIDLobby), "autojoin_room_name"), SteamMatchmaking.GetLobbyData(new CSteamID(result.m_ulSteamIDLobby), "autojoin_region_name"));
                return;
            }
            
            // Assigned before the owner check because IsPlayerInLobby reads current_lobbyID to
            // list members.
            current_lobbyID = result.m_ulSteamIDLobby;

            // An empty "owner" key, or an owner ID not among the current members, makes this
            // client leave at once.
            if (SteamMatchmaking.GetLobbyData(new CSteamID(result.m_ulSteamIDLobby), "owner") == string.Empty ||
                !IsPlayerInLobby(new CSteamID(Convert.ToUInt64(SteamMatchmaking.GetLobbyData(new CSteamID(result.m_ulSteamIDLobby), "owner")))))
            {
                // Problem with lobby found (host left before lobby entered).
                Debug.LogWarning("Owner no longer in lobby");
                LeaveLobby();
                return;
            }

            // The enter response is only logged; the refresh below runs whether or not entry
            // succeeded.
            if (result.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                Debug.Log("Lobby joined!");
            }
            else
            {
                Debug.Log("Failed to join lobby.");
            }

            current_lobbyID = result.m_ulSteamIDLobby;

            FullLobbyUIRefresh();

            // Completes an invite queued by InviteButtonPressed, now that the created lobby's ID
            // is known.
            if (inviteOverlayQueued)
            {
                SteamFriends.ActivateGameOverlayInviteDialog(new CSteamID(current_lobbyID));
                inviteOverlayQueued = false;
            }
        }

        /// <summary>
        /// Steam fires this for both joins and departures. A user still listed is drawn into the
        /// slot matching their member index. Otherwise a full refresh runs, because a departure
        /// shifts the index of every later member.
        /// </summary>
        private void PlayerEnterOrLeave(LobbyChatUpdate_t result)
        {
            Debug.Log("Player joined: " + SteamFriends.GetFriendPersonaName(new CSteamID(result.m_ulSteamIDUserChanged)));

            if (IsPlayerInLobby(new CSteamID(result.m_ulSteamIDUserChanged)))
            {
                CreateUIForPlayer(new CSteamID(result.m_ulSteamIDUserChanged));
                UpdateUIPosition();
                UpdateInviteButton();
                UpdatePlayerCount();
                UpdateLobbyName();
            }
            else
            {
                FullLobbyUIRefresh();
            }
        }

        /// <summary>
        /// Linear scan of Steam's member list. GetPlayerLobbyIndex below does the same scan but
        /// returns the position, or -1 when absent, and that position picks the slot.
        /// </summary>
        protected bool IsPlayerInLobby(CSteamID id)
        {
            if (current_lobbyID.ToString() == string.Empty) return false;

            int amount = SteamMatchmaking.GetNumLobbyMembers(new CSteamID(current_lobbyID));
            for (int i = 0; i < amount; i++)
            {
                if (SteamMatchmaking.GetLobbyMemberByIndex(new CSteamID(current_lobbyID), i) == id)
                {
                    return true;
                }
            }
            return false;
        }

        protected int GetPlayerLobbyIndex(CSteamID id)
        {
            if (current_lobbyID.ToString() == string.Empty) return -1;

            int amount = SteamMatchmaking.GetNumLobbyMembers(new CSteamID(current_lobbyID));
            for (int i = 0; i < amount; i++)
            {
                if (SteamMatchmaking.GetLobbyMemberByIndex(new CSteamID(current_lobbyID), i) == id)
                {
                    return i;
                }
            }
            return -1;
        }

        // Important lobby details
        private void RecieveLobbyMessage(LobbyChatMsg_t message)
        {
            // Copies up to 128 bytes of the chat entry, decodes them as ASCII and trims the
            // trailing NULs left in the unused part of the buffer. kickplayer and joinroom are
            // obeyed only when the sender is Steam's current lobby owner.
            CSteamID sendingPlayer;
            EChatEntryType entryType;
            byte[] bytes = new byte[128];
            int size = 128;

            SteamMatchmaking.GetLobbyChatEntry(new CSteamID(current_lobbyID), (int)message.m_iChatID, out sendingPlayer, bytes, size, out entryType);
            
            string stringMessage = System.Text.Encoding.ASCII.GetString(bytes);
            stringMessage = stringMessage.TrimEnd('\0');

            bool sentByOwner = sendingPlayer == SteamMatchmaking.GetLobbyOwner(new CSteamID(current_lobbyID));

            // "kickplayer:42" splits into "kickplayer" and "42". Only the client whose own Steam
            // ID string equals "42" leaves.
            if (stringMessage.Contains("kickplayer:"))
            {
                string[] separatedStringMessage = stringMessage.Split(':');
                if (sentByOwner && separatedStringMessage[1] != null)
                {
                    if (separatedStringMessage[1].TrimEnd() == SteamUser.GetSteamID().ToString())
                    {
                        Debug.Log("Kicked from lobby");
                        LeaveLobby();
                    }
                }
            }
            else if (stringMessage.Contains("joinroom:"))
            {
                // The expected form is region then room: "joinroom:eu:Room1" leaves the Steam
                // lobby and calls SetJoinOnMasterConnect("Room1", "eu"). Clients already in a
                // Photon room ignore it.
                string[] separatedStringMessage = stringMessage.Split(':');
                if (sentByOwner && separatedStringMessage[1] != null && PhotonNetwork.CurrentRoom == null)
                {
                    SteamMatchmaking.LeaveLobby(new CSteamID(current_lobbyID));
                    launcher.SetJoinOnMasterConnect(separatedStringMessage[2], separatedStringMessage[1]);
                }
            }
            else if (stringMessage.Contains("showloadscreen"))
            {
                // Every member except the owner shows the loading screen, whoever sent the
                // message.
                if (SteamMatchmaking.GetLobbyOwner(new CSteamID(current_lobbyID)) != SteamUser.GetSteamID())
                {
                    Utilities.Singleton<LoadingScreen>.Instance.Show();
                }
            }
        }

        /// <summary>
        /// Requests a private lobby capped at maxPlayers. The outcome arrives later through
        /// OnLobbyCreated and then OnLobbyEntered.
        /// </summary>
        protected void CreateLobby()
        {
            Debug.Log("Creating lobby");
            SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePrivate, maxPlayers);
        }

        /// <summary>
        /// Draws one player into the slot matching their member index (slot 0 outside a lobby). It
        /// sets the avatar and a tooltip of "You" or the persona name, with " (Host)" added for the
        /// owner. The remove button appears only for the host, and never on the host's own slot.
        /// </summary>
        protected void CreateUIForPlayer(CSteamID steamID)
        {
            Texture2D playerTexture = GetMediumAvatar(steamID);
            int index = 0;
            if (current_lobbyID != 0) index = GetPlayerLobbyIndex(steamID);

            playerSlots[index].transform.Find("Content/Icon/Image").GetComponent<RawImage>().texture = playerTexture;

            if (steamID != SteamUser.GetSteamID())
            {
                playerSlots[index].transform.Find("Content/Icon").GetComponent<TooltipElement>().message = SteamFriends.GetFriendPersonaName(steamID);
                if(current_lobbyID != 0 && SteamMatchmaking.GetLobbyOwner(new CSteamID(current_lobbyID)) == steamID)
                { playerSlots[index].transform.Find("Content/Icon").GetComponent<TooltipElement>().message = SteamFriends.GetFriendPersonaName(steamID) + " (Host)"; }
            }
            else
            {
                playerSlots[index].transform.Find("Content/Icon").GetComponent<TooltipElement>().message = "You";
                if (current_lobbyID != 0 && SteamMatchmaking.GetLobbyOwner(new CSteamID(current_lobbyID)) == SteamUser.GetSteamID())
                { playerSlots[index].transform.Find("Content/Icon").GetComponent<TooltipElement>().message = "You (Host)"; }
            }

            playerSlots[index].gameObject.SetActive(true);

            if (SteamUser.GetSteamID() == SteamMatchmaking.GetLobbyOwner(new CSteamID(current_lobbyID)) && steamID != SteamUser.GetSteamID())
            {
                playerSlots[index].transform.Find("Content/RemoveButton").gameObject.SetActive(true);
            }
            else
            {
                playerSlots[index].transform.Find("Content/RemoveButton").gameObject.SetActive(false);
            }

            // Removing first lets a slot be reassigned to another player without Add throwing on a
            // duplicate key.
            if (plrSlotToSteamID.ContainsKey(playerSlots[index])) plrSlotToSteamID.Remove(playerSlots[index]);
            plrSlotToSteamID.Add(playerSlots[index], steamID);

        }

        /// <summary>
        /// Shifts the row left 55 units per extra member, so three members give x = -110 and a solo
        /// player gives 0.
        /// </summary>
        protected void UpdateUIPosition()
        {
            int playerSlotIndex = 0;
            if (current_lobbyID != 0)
            {
                playerSlotIndex = SteamMatchmaking.GetNumLobbyMembers(new CSteamID(current_lobbyID)) - 1;
            }
            lobbyContainer.anchoredPosition = new Vector2(-55 * playerSlotIndex, lobbyContainer.anchoredPosition.y);
        }

        /// <summary>
        /// Puts the invite button 55 units right of the last filled slot; with three members it
        /// sits at slot 2's x + 55. It is hidden once the count reaches maxPlayers. Outside a lobby
        /// the count is taken as 1.
        /// </summary>
        protected void UpdateInviteButton()
        {
            int playerSlotIndex = 1;
            if (current_lobbyID != 0)
            {
                playerSlotIndex = SteamMatchmaking.GetNumLobbyMembers(new CSteamID(current_lobbyID));
            }
            if (playerSlotIndex == maxPlayers)
            {
                inviteButton.gameObject.SetActive(false);
            }
            else
            {
                inviteButton.gameObject.SetActive(true);
            }
            inviteButton.anchoredPosition = new Vector2(playerSlots[playerSlotIndex - 1].anchoredPosition.x + 55, inviteButton.anchoredPosition.y);
        }

        /// <summary>
        /// The title names the owner's persona as reported by Steam, for example "Name's Lobby".
        /// </summary>
        protected void UpdateLobbyName()
        {
            if (current_lobbyID == 0)
            {
                titleText.text = "Not currently in a lobby";
                return;
            }

            CSteamID owner = SteamMatchmaking.GetLobbyOwner(new CSteamID(current_lobbyID));

            titleText.text = SteamFriends.GetFriendPersonaName(owner) + "'s Lobby";
        }

        /// <summary>
        /// Shows members over capacity, for example "3/8", and hides the text outside a lobby.
        /// </summary>
        protected void UpdatePlayerCount()
        {
            if (current_lobbyID == 0)
            {
                playerCountText.enabled = false;
                return;
            }

            int current = SteamMatchmaking.GetNumLobbyMembers(new CSteamID(current_lobbyID));
            playerCountText.text = current.ToString() + "/" + maxPlayers.ToString();
            playerCountText.enabled = true;
        }

        /// <summary>
        /// Runs when the user accepts an invite through the Steam overlay. It leaves any current
        /// lobby first, which also disconnects Photon, then reconnects Photon and joins.
        /// OnLobbyEntered finishes the job.
        /// </summary>
        private void LobbyJoinRequested(GameLobbyJoinRequested_t result)
        {
            if (current_lobbyID != 0)
            {
                LeaveLobby();
            }

            if (!PhotonNetwork.IsConnected)
            {
                PhotonNetwork.ConnectUsingSettings();
                PhotonNetwork.GameVersion = Application.version;
            }
            SteamMatchmaking.JoinLobby(result.m_steamIDLobby);
        }

        /// <summary>
        /// Checks InstanceExists so that teardown does not reach for a SettingsManager that is
        /// already gone.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (Utilities.Singleton<SettingsManager>.InstanceExists)
            {
                Utilities.Singleton<SettingsManager>.Instance.onResolutionChange -= UpdateCanvasScale;
            }
        }

        /// <summary>
        /// Applies the scale held by SettingsManager; also run whenever its resolution changes.
        /// </summary>
        protected void UpdateCanvasScale()
        {
            canvas.scaleFactor = Utilities.Singleton<SettingsManager>.Instance.canvasScale;
        }

        #region BUTTONS

        /// <summary>
        /// Returns a 0x0 texture when Steam reports no usable size. If the RGBA copy fails, the
        /// sized texture is still returned without pixel data. The buffer holds 4 bytes per pixel,
        /// so 64x64 needs 16384 bytes.
        /// </summary>
        public Texture2D GetMediumAvatar(CSteamID user)
        {
            //this gets a handle to the avatar, which we can then use to get the raw image
            int avatarHandle = SteamFriends.GetMediumFriendAvatar(user);

            //now we get that image's height and width, and only go on when they are valid
            if (Steamworks.SteamUtils.GetImageSize(avatarHandle, out uint width, out uint height) && width > 0 && height > 0)
            {
                //this creates a buffer to store the raw image
                byte[] avatarImageBuffer = new byte[width * height * 4];

                //this creates a new texture that we will use to output the raw image to the screen
                Texture2D newTexture = new Texture2D((int)width, (int)height, TextureFormat.RGBA32, false, true);

                //this gets the raw image data, and copies it to the avatarImageBuffer array
                if (SteamUtils.GetImageRGBA(avatarHandle, avatarImageBuffer, (int)(width * height * 4)))
                {
                    //copies the data from avatarImageBuffer to the texture (newTexture)
                    newTexture.LoadRawTextureData(avatarImageBuffer);
                    //this uploads the modified texture data
                    newTexture.Apply();
                }
                return newTexture;
            }
            else
            {
                Debug.LogWarning("Couldn't get avatar.");
                return new Texture2D(0, 0);
            }
        }

        /// <summary>
        /// Outside a lobby, creates one and defers the overlay. Inside one, refuses at capacity,
        /// makes sure Photon is connecting, refreshes the header and opens Steam's invite dialog
        /// for the current lobby.
        /// </summary>
        public void InviteButtonPressed()
        {
            if (current_lobbyID == 0)
            {
                inviteOverlayQueued = true;
                CreateLobby();

                if (!PhotonNetwork.IsConnected)
                {
                    PhotonNetwork.ConnectUsingSettings();
                    PhotonNetwork.GameVersion = Application.version;
                    PhotonNetwork.OfflineMode = false;
                }
                return;
            }
            if(SteamMatchmaking.GetNumLobbyMembers(new CSteamID(current_lobbyID)) == maxPlayers)
            {
                Debug.Log("Already at max capacity!");
                return;
            }
            if (!PhotonNetwork.IsConnected)
            {
                PhotonNetwork.ConnectUsingSettings();
                PhotonNetwork.GameVersion = Application.version;
                PhotonNetwork.OfflineMode = false;
            }
            UpdateLeaveButton();
            UpdateLobbyName();
            UpdatePlayerCount();
            SteamFriends.ActivateGameOverlayInviteDialog(new CSteamID(current_lobbyID));
        }

        /// <summary>
        /// Disconnects Photon and clears SaveManager's connectedToMaster even when no lobby was
        /// joined, then redraws the solo view.
        /// </summary>
        public void LeaveLobby()
        {
            if (current_lobbyID != 0)
            {
                SteamMatchmaking.LeaveLobby(new CSteamID(current_lobbyID));
                Debug.Log("Leaving lobby");
            }
            current_lobbyID = 0;
            Debug.Log("Disconnecting from Photon.");
            PhotonNetwork.Disconnect();
            Utilities.Singleton<SaveManager>.Instance.connectedToMaster = false;
            FullLobbyUIRefresh();
        }

        protected void UpdateLeaveButton()
        {
            if (current_lobbyID != 0)
            {
                leaveButton.gameObject.SetActive(true);
            }
            else
            {
                leaveButton.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The slot must be one drawn by CreateUIForPlayer, or the dictionary lookup throws. The
        /// broadcast "kickplayer:&lt;id&gt;" is obeyed only by that user's client, and only when
        /// the owner sent it.
        /// </summary>
        public void KickButtonPressed(RectTransform playerSlot)
        {
            CSteamID kickedUser = plrSlotToSteamID[playerSlot];
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes("kickplayer:" + kickedUser.ToString());
            SteamMatchmaking.SendLobbyChatMsg(new CSteamID(current_lobbyID), bytes, bytes.Length);
        }

        /// <summary>
        /// Clears the map and hides every slot before redrawing, so slots past the current member
        /// count lose their old player. Each member i then goes into slot i, or the local player
        /// into slot 0 when there is no lobby.
        /// </summary>
        protected void FullLobbyUIRefresh()
        {
            UpdateLeaveButton();
            UpdateLobbyName();
            UpdatePlayerCount();
            UpdateInviteButton();

            plrSlotToSteamID.Clear();

            for(int i = 0; i < playerSlots.Count; i++)
            {
                playerSlots[i].gameObject.SetActive(false);
            }
           
            if(current_lobbyID != 0)
            {
                int amount = SteamMatchmaking.GetNumLobbyMembers(new CSteamID(current_lobbyID));
                for(int i = 0; i < amount; i++)
                {
                    SteamMatchmaking.GetLobbyMemberByIndex(new CSteamID(current_lobbyID), i);
                    CreateUIForPlayer(SteamMatchmaking.GetLobbyMemberByIndex(new CSteamID(current_lobbyID), i));
                }
            }
            else
            {
                CreateUIForPlayer(SteamUser.GetSteamID());
            }

            UpdateUIPosition();
        }

        /// <summary>
        /// Broadcasts to the lobby and does nothing outside one. Receivers other than the owner
        /// show their loading screens.
        /// </summary>
        public void ShowAllLoadingScreens()
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes("showloadscreen");
            if (current_lobbyID != 0)
            {
                SteamMatchmaking.SendLobbyChatMsg(new CSteamID(current_lobbyID), bytes, bytes.Length);
            }
        }

        /// <summary>
        /// Counts the local user as a single player when no lobby is joined.
        /// </summary>
        public int GetAmountOfPlayers()
        {
            if (current_lobbyID == 0) return 1;
            return SteamMatchmaking.GetNumLobbyMembers(new CSteamID(current_lobbyID));
        }
        #endregion
    }
    #endregion
}
