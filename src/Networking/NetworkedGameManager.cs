/*
 * Tracks the players in the room and ends the session for non-host clients when the host is gone.
 * Start spawns the local player through Photon if none exists and gathers the NetworkedPlayer
 * components under "PlayerContainer". The master client then broadcasts its UserId in a buffered
 * RPC so that late joiners also learn host_UserID. Photon callbacks keep a static snapshot of room
 * players current for IsPlayerInRoom, and Update prunes destroyed players and exits when the
 * host's id is absent from that snapshot. Lookup helpers and a player-died event relayed to all
 * clients complete the class.
 */
using System.Collections.Generic;
using Game.GUIDSystem;
using Game.Player;
using Game.Saving;
using Game.UI;
using Game.Utilities;
using Photon.Pun;
using Photon.Realtime;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game.Networking
{
    public class NetworkedGameManager : MonoBehaviourPunCallbacks
    {
        [Tooltip("The prefab to use for representing the player")]

        public Action onLocalPlayerLoaded;
        public Action onAnyPlayerDied;

        /// <summary>
        /// Assigned in both Awake and Start, so the latest manager to wake owns it.
        /// </summary>
        public static NetworkedGameManager Instance;
        public GameObject TEMP_CAMERA;

        /// <summary>
        /// Destroyed players can remain here as entries that compare equal to null until Update
        /// removes them.
        /// </summary>
        public List<NetworkedPlayer> players = new List<NetworkedPlayer>();
        /// <summary>
        /// This is a static snapshot replaced wholesale by UpdatePlayerList; being static, it
        /// outlives any one manager instance.
        /// </summary>
        protected static List<Photon.Realtime.Player> playerList = new List<Photon.Realtime.Player>();

        /// <summary>
        /// Null until the SetHostUserID RPC arrives from the master client.
        /// </summary>
        public string host_UserID
        {
            get;
            protected set;
        }

        protected void Awake()
        {
            Instance = this;
        }

        protected void Start()
        {
            Instance = this;

            // Only non-master clients mark the game as loaded here.
            if (!PhotonNetwork.IsMasterClient)
            {
                SaveManager.Instance.gameLoaded = true;

            }
            

            if (NetworkedPlayer.LocalPlayerInstance == null)
            {
                // PhotonNetwork.Instantiate loads "Player/Player" from Resources and creates it on
                // every client, placed at (0, 5, 0).
                PhotonNetwork.Instantiate("Player/Player", new Vector3(0, 5, 0), Quaternion.identity, 0);

                if (onLocalPlayerLoaded != null)
                    onLocalPlayerLoaded();
            }

            // Find returns null when the scene has no object named PlayerContainer, and this line
            // then throws.
            NetworkedPlayer[] networkPlayers = GameObject.Find("PlayerContainer").transform.GetComponentsInChildren<NetworkedPlayer>();
            players.AddRange(new List<NetworkedPlayer>(networkPlayers));
            if (PhotonNetwork.IsMasterClient)
                photonView.RPC("SetHostUserID", RpcTarget.AllBuffered, PhotonNetwork.LocalPlayer.UserId);

            UpdatePlayerList();
        }

        protected void UpdatePlayerList()
        {
            playerList = new List<Photon.Realtime.Player>(PhotonNetwork.PlayerList);
        }

        [PunRPC]
        protected void SetHostUserID(string id)
        {
            host_UserID = id;
        }

        public override void OnDisconnected(DisconnectCause cause)
        {
            // Non-hosts leave without saving only on unexpected disconnects; the None and
            // DisconnectByClientLogic causes are skipped. Offline mode is then set in every case.
            if (!PhotonNetwork.IsMasterClient && cause != DisconnectCause.DisconnectByClientLogic && cause != DisconnectCause.None && SaveManager.InstanceExists)
            {
                SaveManager.Instance.Exit_NoSave("Disconnected: " + cause.ToString(), false);
            }

            PhotonNetwork.OfflineMode = true;
        }

        public override void OnLeftRoom()
        {
            if (SaveManager.InstanceExists)
            {
                SaveManager.Instance.StartExitMenuWait(SceneManager.LoadSceneAsync("Menu"));
            }
        }

        public override void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
        {
            base.OnMasterClientSwitched(newMasterClient);

            // A master switch within the first second of the level is ignored; after that, any
            // switch makes this client exit without saving.
            if (Time.timeSinceLevelLoad > 1)
            {
                SaveManager.Instance.Exit_NoSave("Host left the game", false);
            }
        }

        protected virtual void Update()
        {
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] == null)
                {
                    players.RemoveAt(i);
                    // Steps back after RemoveAt so the element shifted into slot i is checked too.
                    i--;
                }
            }

            // This waits for a received host id, at least five seconds of level time and more than
            // one player in the room. For example, if the host leaves a three-player room, the
            // snapshot holds two entries without the host's id, the count is 2, and the client
            // exits.
            if(host_UserID != null && host_UserID != string.Empty && Time.timeSinceLevelLoad > 5 && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.PlayerCount > 1 && !IsPlayerInRoom(host_UserID))
            {
                Debug.LogError("Host left room");
                SaveManager.Instance.Exit_NoSave("Host left the game", false);
            }
        }

        public void RefreshPlayerList()
        {
            NetworkedPlayer[] networkPlayers = GameObject.Find("PlayerContainer").transform.GetComponentsInChildren<NetworkedPlayer>();
            // Clears first, so unlike Start this never leaves duplicate entries.
            players.Clear();
            players.AddRange(new List<NetworkedPlayer>(networkPlayers));
        }

        public override void OnPlayerEnteredRoom(Photon.Realtime.Player other)
        {
            UpdatePlayerList();
        }

        public override void OnPlayerLeftRoom(Photon.Realtime.Player other)
        {
            UpdatePlayerList();

            // Only the master client creates the leave message, so a single client produces it.
            if (!PhotonNetwork.IsMasterClient)
                return;

            ChatSystem.Instance.CreateSystemMessage(other.NickName + " left the game", true);
        }

        public void InvokePlayerDied()
        {
            photonView.RPC("InvokePlayerDied_Networked", RpcTarget.All);
        }

        [PunRPC]
        protected void InvokePlayerDied_Networked()
        {
            if (onAnyPlayerDied != null)
                onAnyPlayerDied();
        }

        public NetworkedPlayer GetPlayerBySteamID(string ID)
        {
            for (int i = 0; i < players.Count; i++)
            {
                // This is an exact string match; the first player with that pSteamID wins, and
                // null is returned if none has it.
                if (players[i] != null && players[i].pSteamID == ID)
                    return players[i];
            }

            return null;
        }

        public static bool IsPlayerInRoom(string ID)
        {
            // An empty snapshot counts every ID as present, which keeps the host check in Update
            // from firing before the list is filled.
            if (playerList.Count == 0)
                return true;

            foreach (Photon.Realtime.Player player in playerList)
            {
                if (player.UserId == ID)
                    return true;
            }

            return false;
        }

        public NetworkedPlayer GetRandomAlivePlayer()
        {
            List<NetworkedPlayer> alivePlayers = new List<NetworkedPlayer>();
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] == null)
                    continue;
                if(!players[i].isDead)
                    alivePlayers.Add(players[i]);
            }

            if (alivePlayers.Count == 0)
                return null;

            // The integer Random.Range excludes its maximum, so the index runs from 0 to Count-1;
            // destroyed and dead players were filtered out above.
            return alivePlayers[UnityEngine.Random.Range(0, alivePlayers.Count)];
        }

        public List<NetworkedPlayer> GetPlayerByName(string name)
        {
            List<NetworkedPlayer> namedPlayers = new List<NetworkedPlayer>();

            for (int i = 0; i < players.Count; i++)
            {
                // This is a case-insensitive substring match, so an empty name matches every
                // player; a result with no matches comes back as an empty list.
                if(players[i].pPlayerName.ToLower().Contains(name.ToLower()))
                    namedPlayers.Add(players[i]);
            }

            return namedPlayers;
        }
    }
}
