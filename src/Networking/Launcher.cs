/*
 * Connects to Photon and joins a named room in a requested region. When the client is not already
 * on the master server in that region, it disconnects or connects and parks the room name in
 * joinOnMasterConnect_RoomName. OnConnectedToMaster or Update then joins that room and clears the
 * name. Joins wait for SaveManager.connectedToMaster, which OnConnectedToMaster sets. A failed
 * join hides the loading screen and shows the reason in a popup.
 */
using Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Game.Networking
{
	public class Launcher : MonoBehaviourPunCallbacks
	{
		private string gameVersion = "1";
		private bool isConnecting;
		private string joinOnMasterConnect_RoomName = string.Empty;
		private string regionName = string.Empty;
		private string roomName = string.Empty;
		protected bool flip;

		protected void Awake()
		{
			PhotonNetwork.AutomaticallySyncScene = true;
		}

		protected void Start()
		{
		}

		protected void Update()
		{
			// Backs up OnConnectedToMaster by retrying each frame until the client is ready;
			// clearing the name after the call limits it to one attempt.
			if (joinOnMasterConnect_RoomName != string.Empty && PhotonNetwork.IsConnectedAndReady && Utilities.Singleton<Saving.SaveManager>.Instance.connectedToMaster)
			{
				Debug.Log("Joining room: " + joinOnMasterConnect_RoomName);
				PhotonNetwork.JoinRoom(joinOnMasterConnect_RoomName);
				joinOnMasterConnect_RoomName = string.Empty;
			}
		}

		public void Connect()
		{
			if (!PhotonNetwork.IsConnected)
			{
				Debug.Log("Connect");
				isConnecting = PhotonNetwork.ConnectUsingSettings();
				PhotonNetwork.GameVersion = gameVersion;
				
			}
		}

		public override void OnConnectedToMaster()
		{
			Utilities.Singleton<Saving.SaveManager>.Instance.connectedToMaster = true;
			Debug.Log("Connected to master. App version: " + Application.version);
			PhotonNetwork.NetworkingClient.AppVersion = Application.version;
			
			if (joinOnMasterConnect_RoomName != string.Empty)
			{
				Debug.Log("Joining room: " + joinOnMasterConnect_RoomName);
				PhotonNetwork.JoinRoom(joinOnMasterConnect_RoomName);
				joinOnMasterConnect_RoomName = string.Empty;
			}
		}

		public override void OnJoinedRoom()
		{
			_ = PhotonNetwork.CurrentRoom.PlayerCount;
		}

		public override void OnJoinRoomFailed(short returnCode, string message)
		{
			base.OnJoinRoomFailed(returnCode, message);
			Debug.LogError("Join room fail: " + message);
			Utilities.Singleton<UI.LoadingScreen>.Instance.Hide();
			Utilities.Singleton<UI.InfoPopup>.Instance.Show("Failed to join game (Reason: " + message + ")");
		}    

		public void SetJoinOnMasterConnect(string _roomName, string _regionName)
        {
			if (_roomName == "DEVTEST")
				Utilities.Singleton<UI.LoadingScreen>.Instance.Show();
			
			// Joins at once only if already on the master server in the requested region; any
			// other region needs a reconnect first.
			if (PhotonNetwork.IsConnectedAndReady && Utilities.Singleton<Saving.SaveManager>.Instance.connectedToMaster && PhotonNetwork.CloudRegion == _regionName)
            {
				Debug.Log("Joining room: " + _roomName);
				PhotonNetwork.JoinRoom(_roomName);
			}
            else
            {
				if (PhotonNetwork.IsConnected)
				{
					PhotonNetwork.Disconnect();
					// Marks this disconnect as requested, so OnDisconnected reconnects to the
					// stored region and queues the stored room.
					flip = true;
					regionName = _regionName;
					roomName = _roomName;
				} else
                {
					// A fresh connection pins the region through FixedRegion and sends
					// Application.version as both app and game version.
					PhotonNetwork.ConnectUsingSettings(new AppSettings { AppIdRealtime = PhotonNetwork.PhotonServerSettings.AppSettings.AppIdRealtime, AppVersion = Application.version, FixedRegion = _regionName });
					PhotonNetwork.GameVersion = Application.version;
					PhotonNetwork.OfflineMode = false;
					joinOnMasterConnect_RoomName = _roomName;
				}               
            }
        }

        public override void OnDisconnected(DisconnectCause cause)
        {
            base.OnDisconnected(cause);
            // Only requested disconnects reconnect; flip is cleared first, so later disconnects
            // end the session.
            if (flip)
            {
				flip = false;
				PhotonNetwork.ConnectToRegion(regionName);
				PhotonNetwork.GameVersion = Application.version;
				PhotonNetwork.OfflineMode = false;
				joinOnMasterConnect_RoomName = roomName;
			}
        }
	}
}
