// Stand-in for Photon PUN 2's PhotonNetwork (Photon game service, not rebuilt): one local player, local rooms, callbacks pumped once a frame.
using System;
using System.Collections.Generic;
using Photon.Pun.UtilityScripts;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private enum State { Disconnected, Connecting, ConnectedToMaster, Joining, Joined, Leaving, Disconnecting }

        private const string defaultRegion = "local";
        private static State state = State.Disconnected;
        private static bool offlineMode;
        private static Room room;
        private static string region;
        private static string gameVersion;
        private static PhotonCallbackPump pump;
        private static readonly List<Action> pending = new List<Action>();
        private static readonly List<MonoBehaviourPunCallbacks> targets = new List<MonoBehaviourPunCallbacks>();
        private static readonly List<GameObject> instantiated = new List<GameObject>();
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static readonly int[] lastSubId = new int[2];
        private static int overflowId = 1000000;

        public static Player LocalPlayer { get; } = new Player { ActorNumber = 1 };
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static AuthenticationValues AuthValues { get; set; }
        /// <summary>
        /// This is only stored: nothing in this stub reads it and no scene loading is synced,
        /// unlike PUN, where the master client's level loads follow to the other clients.
        /// </summary>
        public static bool AutomaticallySyncScene { get; set; }

        public static string GameVersion
        {
            get { return gameVersion; }
            set
            {
                gameVersion = value;
                NetworkingClient.AppVersion = value;
            }
        }

        public static string CloudRegion => !offlineMode && state != State.Disconnected ? region : null;

        public static bool IsConnected => offlineMode || state != State.Disconnected;

        public static bool IsConnectedAndReady => offlineMode || state == State.ConnectedToMaster || state == State.Joined;

        public static bool InRoom => room != null;

        public static Room CurrentRoom => room;

        /// <summary>
        /// This is true whenever there is a room or offline mode is on, because the local player is
        /// the only player and creates every room. PUN gives true only to the client that the
        /// server names master.
        /// </summary>
        public static bool IsMasterClient => offlineMode || room != null;

        /// <summary>
        /// This lists only the local player, the sole member of every room here.
        /// </summary>
        public static Player[] PlayerList => room == null ? new Player[0] : new List<Player>(room.Players).ToArray();

        public static bool OfflineMode
        {
            get { return offlineMode; }
            set
            {
                if (value == offlineMode)
                {
                    return;
                }
                if (value && state != State.Disconnected)
                {
                    Debug.LogError("Can't start OFFLINE mode while connected!");
                    return;
                }
                offlineMode = value;
                if (value)
                {
                    AssignUserId();
                    Raise(t => t.OnConnectedToMaster());
                }
                else if (room != null)
                {
                    LeftRoom();
                    Raise(t => t.OnLeftRoom());
                }
            }
        }

        // For EngineLoop.Reset (tests): back to a fresh, disconnected client.
        internal static void Reset()
        {
            state = State.Disconnected;
            offlineMode = false;
            room = null;
            region = null;
            AuthValues = null;
            LocalPlayer.NickName = string.Empty;
            LocalPlayer.UserId = null;
            pending.Clear();
            targets.Clear();
            instantiated.Clear();
            views.Clear();
            lastSubId[0] = lastSubId[1] = 0;
        }

        /// <summary>
        /// This always returns 0 because there is no server round trip to measure, unlike PUN,
        /// which reports the measured ping in milliseconds.
        /// </summary>
        public static int GetPing() => 0;

        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();

        public static bool ConnectUsingSettings() => Connect(null);

        /// <summary>
        /// Only FixedRegion is read from the settings: the app ID and version in AppSettings are
        /// ignored.
        /// </summary>
        public static bool ConnectUsingSettings(AppSettings _settings) => Connect(_settings == null ? null : _settings.FixedRegion);

        public static bool ConnectToRegion(string _region) => Connect(_region);

        /// <summary>
        /// No server is contacted. The call only moves to Connecting, and the queued step reports
        /// OnConnectedToMaster on the next pump frame, with region "local" when none is given. PUN
        /// instead reaches a name server and picks the best region.
        /// </summary>
        private static bool Connect(string _region)
        {
            if (offlineMode)
            {
                OfflineMode = false;
                Debug.LogWarning("ConnectUsingSettings() disabled the offline mode. No longer offline.");
            }
            if (state != State.Disconnected)
            {
                Debug.LogWarning("Connect failed: can only connect while in state 'Disconnected'. Current state: " + state);
                return false;
            }
            state = State.Connecting;
            region = string.IsNullOrEmpty(_region) ? defaultRegion : _region;
            Enqueue(() =>
            {
                if (state != State.Connecting)
                {
                    return;
                }
                state = State.ConnectedToMaster;
                AssignUserId();
                Raise(t => t.OnConnectedToMaster());
            });
            return true;
        }

        public static void Disconnect()
        {
            if (offlineMode)
            {
                OfflineMode = false;
                Raise(t => t.OnDisconnected(DisconnectCause.DisconnectByClientLogic));
                return;
            }
            if (state == State.Disconnected || state == State.Disconnecting)
            {
                return;
            }
            state = State.Disconnecting;
            Enqueue(() =>
            {
                if (room != null)
                {
                    LeftRoom();
                    Raise(t => t.OnLeftRoom());
                }
                state = State.Disconnected;
                Raise(t => t.OnDisconnected(DisconnectCause.DisconnectByClientLogic));
            });
        }

        /// <summary>
        /// This never fails on a room name already in use and never raises OnCreateRoomFailed,
        /// unlike PUN, where the server can refuse such a name.
        /// </summary>
        public static bool CreateRoom(string _roomName, RoomOptions _roomOptions)
        {
            if (!CanMatchmake("CreateRoom"))
            {
                return false;
            }
            if (offlineMode)
            {
                EnterRoom(_roomName, _roomOptions);
                return true;
            }
            state = State.Joining;
            Enqueue(() =>
            {
                if (state == State.Joining)
                {
                    EnterRoom(_roomName, _roomOptions);
                }
            });
            return true;
        }

        public static bool JoinRoom(string _roomName)
        {
            if (!CanMatchmake("JoinRoom"))
            {
                return false;
            }
            if (offlineMode)
            {
                EnterRoom(_roomName, null);
                return true;
            }
            state = State.Joining;
            Enqueue(() =>
            {
                if (state != State.Joining)
                {
                    return;
                }
                // One process, one player: no other client can host the named room.
                state = State.ConnectedToMaster;
                Raise(t => t.OnJoinRoomFailed(32758, "Game does not exist"));
            });
            return true;
        }

        public static bool LeaveRoom()
        {
            if (offlineMode)
            {
                LeftRoom();
                Raise(t => t.OnLeftRoom());
                Raise(t => t.OnConnectedToMaster());
                return true;
            }
            if (room == null || state != State.Joined)
            {
                Debug.LogWarning("PhotonNetwork.CurrentRoom is null. You don't have to call LeaveRoom() when you're not in one.");
                return false;
            }
            state = State.Leaving;
            Enqueue(() =>
            {
                if (state != State.Leaving)
                {
                    return;
                }
                LeftRoom();
                state = State.Connecting;
                Raise(t => t.OnLeftRoom());
                Enqueue(() =>
                {
                    if (state == State.Connecting)
                    {
                        state = State.ConnectedToMaster;
                        Raise(t => t.OnConnectedToMaster());
                    }
                });
            });
            return true;
        }

        /// <summary>
        /// The group argument is ignored, whereas in PUN it sets the interest group that the
        /// object's updates go to.
        /// </summary>
        public static GameObject Instantiate(string _prefabName, Vector3 _position, Quaternion _rotation, byte _group = 0) => Spawn(_prefabName, _position, _rotation, LocalPlayer.ActorNumber);

        public static GameObject InstantiateRoomObject(string _prefabName, Vector3 _position, Quaternion _rotation, byte _group = 0)
        {
            if (!IsMasterClient)
            {
                Debug.LogError("Failed to InstantiateRoomObject prefab: " + _prefabName + ". Client is not the MasterClient in this room.");
                return null;
            }
            return Spawn(_prefabName, _position, _rotation, 0);
        }

        /// <summary>
        /// This destroys any GameObject locally, with no PhotonView or ownership check, unlike PUN,
        /// which only destroys networked objects that this client owns or controls as master, and
        /// removes them on every client.
        /// </summary>
        public static void Destroy(GameObject _target)
        {
            if (_target != null)
            {
                UnityEngine.Object.Destroy(_target);
            }
        }

        public static void Destroy(PhotonView _targetView)
        {
            if (_targetView != null)
            {
                UnityEngine.Object.Destroy(_targetView.gameObject);
            }
        }

        private static GameObject Spawn(string _path, Vector3 _position, Quaternion _rotation, int _owner)
        {
            if (room == null)
            {
                Debug.LogError("Failed to Instantiate prefab: " + _path + ". Client should be in a room.");
                return null;
            }
            GameObject prefab = Resources.Load<GameObject>(_path);
            if (prefab == null)
            {
                Debug.LogError("Failed to Instantiate prefab: " + _path + ". Verify the Prefab is in a Resources folder.");
                return null;
            }
            // As PUN's pool: the copy is made inactive so that its Awake already sees ViewID and owner.
            bool wasActive = prefab.activeSelf;
            if (wasActive)
            {
                prefab.SetActive(false);
            }
            GameObject copy = UnityEngine.Object.Instantiate(prefab, _position, _rotation);
            if (wasActive)
            {
                prefab.SetActive(true);
            }
            foreach (PhotonView view in copy.GetComponentsInChildren<PhotonView>(true))
            {
                view.SetOwner(_owner);
                view.ViewID = AllocateViewID(_owner);
            }
            instantiated.RemoveAll(go => go == null);
            instantiated.Add(copy);
            if (wasActive)
            {
                copy.SetActive(true);
            }
            return copy;
        }

        private static bool CanMatchmake(string _operation)
        {
            if (offlineMode ? room != null : state != State.ConnectedToMaster)
            {
                Debug.LogError(_operation + " failed. Client is not on the Master Server or not yet ready to call operations. Wait for callback: OnConnectedToMaster.");
                return false;
            }
            return true;
        }

        private static void EnterRoom(string _name, RoomOptions _options)
        {
            room = new Room(string.IsNullOrEmpty(_name) ? Guid.NewGuid().ToString() : _name, _options, LocalPlayer);
            if (!offlineMode)
            {
                state = State.Joined;
            }
            Raise(t => t.OnCreatedRoom());
            Raise(t => t.OnJoinedRoom());
        }

        private static void LeftRoom()
        {
            room = null;
            foreach (GameObject go in instantiated)
            {
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
            instantiated.Clear();
        }

        private static void AssignUserId()
        {
            if (AuthValues != null && !string.IsNullOrEmpty(AuthValues.UserId))
            {
                LocalPlayer.UserId = AuthValues.UserId;
            }
            else if (string.IsNullOrEmpty(LocalPlayer.UserId))
            {
                LocalPlayer.UserId = Guid.NewGuid().ToString();
            }
        }

        #region Views

        internal static int AllocateViewID(int _owner)
        {
            int slot = _owner == 0 ? 0 : 1;
            for (int i = 0; i < 999; i++)
            {
                lastSubId[slot] = lastSubId[slot] % 999 + 1;
                int id = _owner * 1000 + lastSubId[slot];
                if (Find(id) == null)
                {
                    return id;
                }
            }
            while (Find(++overflowId) != null)
            {
            }
            return overflowId;
        }

        internal static void Register(PhotonView _view, int _oldId)
        {
            PhotonView old;
            if (_oldId != 0 && views.TryGetValue(_oldId, out old) && ReferenceEquals(old, _view))
            {
                views.Remove(_oldId);
            }
            if (_view.ViewID != 0)
            {
                if (Find(_view.ViewID) != null && !ReferenceEquals(views[_view.ViewID], _view))
                {
                    Debug.LogWarning("PhotonView ID duplicate found: " + _view.ViewID + ". The newer view replaces the older one.");
                }
                views[_view.ViewID] = _view;
            }
        }

        internal static void Unregister(PhotonView _view)
        {
            PhotonView old;
            if (views.TryGetValue(_view.ViewID, out old) && ReferenceEquals(old, _view))
            {
                views.Remove(_view.ViewID);
            }
        }

        internal static PhotonView Find(int _viewId)
        {
            PhotonView view;
            return views.TryGetValue(_viewId, out view) && view != null ? view : null;
        }

        internal static bool CanSendRpc(string _methodName)
        {
            if (string.IsNullOrEmpty(_methodName))
            {
                Debug.LogError("RPC method name cannot be null or empty.");
                return false;
            }
            if (!IsConnected)
            {
                Debug.LogError("Cannot send messages when not connected. Either connect to Photon OR use offline mode!");
                return false;
            }
            if (room == null)
            {
                Debug.LogWarning("RPCs can only be sent in rooms. Call of \"" + _methodName + "\" gets executed locally only, if at all.");
                return false;
            }
            return true;
        }

        #endregion

        #region Callbacks

        internal static void AddCallbackTarget(MonoBehaviourPunCallbacks _target)
        {
            if (!targets.Contains(_target))
            {
                targets.Add(_target);
            }
        }

        internal static void RemoveCallbackTarget(MonoBehaviourPunCallbacks _target)
        {
            targets.Remove(_target);
        }

        private static void Raise(Action<MonoBehaviourPunCallbacks> _callback)
        {
            foreach (MonoBehaviourPunCallbacks target in targets.ToArray())
            {
                if (target == null || !targets.Contains(target))
                {
                    continue;
                }
                try
                {
                    _callback(target);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static void Enqueue(Action _action)
        {
            pending.Add(_action);
            if (pump == null)
            {
                GameObject go = new GameObject("PhotonMono");
                UnityEngine.Object.DontDestroyOnLoad(go);
                pump = go.AddComponent<PhotonCallbackPump>();
            }
        }

        // Runs what was queued before this call, as PUN dispatches incoming server replies once a frame.
        internal static void DispatchPending()
        {
            Action[] due = pending.ToArray();
            pending.Clear();
            foreach (Action action in due)
            {
                action();
            }
        }

        #endregion
    }
}

namespace Photon.Pun.UtilityScripts
{
    internal class PhotonCallbackPump : MonoBehaviour
    {
        private void Update()
        {
            PhotonNetwork.DispatchPending();
        }
    }
}
