/*
 * Forwards Photon room-creation callbacks to SaveManager: success, or failure with its return
 * code. DontDestroyOnLoad keeps this listener alive across scene loads, so callbacks arriving
 * after a scene change still reach it.
 */
using Photon.Pun;
using UnityEngine;

using Game.Networking;
using Game.Saving;
using Game.Utilities;

namespace Game.Saving
{
	public class SaveManager_Networked : MonoBehaviourPunCallbacks
	{
		#region Networked Methods

		protected virtual void Awake()
		{
            DontDestroyOnLoad(this);
        }

        #endregion

        #region Photon Callbacks

        public delegate void RoomCreated(string roomName);

        public override void OnCreatedRoom()
		{
            base.OnCreatedRoom();

			SaveManager.Instance.RoomCreated();
        }

		public override void OnCreateRoomFailed(short returnCode, string message)
		{
            base.OnCreateRoomFailed(returnCode, message);

            SaveManager.Instance.CreateRoomFailed(returnCode);
        }

		#endregion
	}
}
