// Stand-in for Photon PUN 2's PhotonView, [PunRPC] and callback base classes (Photon game service, not rebuilt): RPCs run locally by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    /// <summary>
    /// This carries only Sender, while PUN's PhotonMessageInfo also gives the sending PhotonView
    /// and the server send time.
    /// </summary>
    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<(Type, string), List<MethodInfo>> rpcCache = new Dictionary<(Type, string), List<MethodInfo>>();
        private int viewId;
        private int ownerActorNr;

        public int ViewID
        {
            get { return viewId; }
            set
            {
                int old = viewId;
                viewId = value;
                PhotonNetwork.Register(this, old);
            }
        }

        // Scene and room objects (owner 0) belong to the master client, as in PUN.
        public bool IsMine => ownerActorNr == 0 ? PhotonNetwork.IsMasterClient : ownerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public Player Owner => ownerActorNr == PhotonNetwork.LocalPlayer.ActorNumber ? PhotonNetwork.LocalPlayer : null;

        internal void SetOwner(int _actorNumber)
        {
            ownerActorNr = _actorNumber;
        }

        // Views placed in a scene carry an ID in Unity; here they take a free scene ID when they wake without one.
        protected void Awake()
        {
            EnsureViewID();
        }

        protected void OnDestroy()
        {
            PhotonNetwork.Unregister(this);
        }

        private void EnsureViewID()
        {
            if (viewId == 0)
            {
                ViewID = PhotonNetwork.AllocateViewID(0);
            }
        }

        public static PhotonView Get(Component _component)
        {
            PhotonView view = _component.GetComponent<PhotonView>();
            if (view == null)
            {
                view = _component.GetComponentInParent<PhotonView>();
            }
            return view;
        }

        public static PhotonView Find(int _viewID) => PhotonNetwork.Find(_viewID);

        /// <summary>
        /// Calls run at once on this client only, and buffered targets store nothing for later
        /// joiners, unlike PUN, which also sends calls through the server and can buffer them in
        /// the room.
        /// </summary>
        public void RPC(string _methodName, RpcTarget _target, params object[] _parameters)
        {
            if (!PhotonNetwork.CanSendRpc(_methodName))
            {
                return;
            }
            // The local player is the only one and the master client: "Others" reach nobody.
            if (_target == RpcTarget.Others || _target == RpcTarget.OthersBuffered || (_target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient))
            {
                return;
            }
            Execute(_methodName, _parameters);
        }

        /// <summary>
        /// A player other than the local one gets nothing and no error is logged, as there is no
        /// one to send to.
        /// </summary>
        public void RPC(string _methodName, Player _targetPlayer, params object[] _parameters)
        {
            if (!PhotonNetwork.CanSendRpc(_methodName))
            {
                return;
            }
            if (_targetPlayer == null)
            {
                Debug.LogError("RPC can't be sent to target Player being null! Did not send \"" + _methodName + "\" call.");
                return;
            }
            if (_targetPlayer.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber)
            {
                Execute(_methodName, _parameters);
            }
        }

        private void Execute(string _methodName, object[] _parameters)
        {
            EnsureViewID();
            object[] args = _parameters ?? new object[0];
            bool found = false;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                if (behaviour == null)
                {
                    continue;
                }
                MethodInfo method = FindRpc(behaviour.GetType(), _methodName, args);
                if (method == null)
                {
                    continue;
                }
                found = true;
                object result;
                try
                {
                    // As in PUN, a method whose last parameter is PhotonMessageInfo is told the sender.
                    result = method.Invoke(behaviour, method.GetParameters().Length > args.Length ? args.Append(new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer }).ToArray() : args);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
                if (result is IEnumerator routine)
                {
                    behaviour.StartCoroutine(routine);
                }
            }
            if (!found)
            {
                Debug.LogError("PhotonView with ID " + viewId + " has no (non-static) method \"" + _methodName + "\" marked with [PunRPC] that takes " + args.Length + " argument(s).");
            }
        }

        private static MethodInfo FindRpc(Type _type, string _name, object[] _args)
        {
            List<MethodInfo> methods;
            if (!rpcCache.TryGetValue((_type, _name), out methods))
            {
                methods = new List<MethodInfo>();
                for (Type t = _type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name == _name && m.IsDefined(typeof(PunRPC), true) && !methods.Exists(x => x.GetBaseDefinition() == m.GetBaseDefinition()))
                        {
                            methods.Add(m);
                        }
                    }
                }
                rpcCache[(_type, _name)] = methods;
            }
            foreach (MethodInfo method in methods)
            {
                ParameterInfo[] parameters = method.GetParameters();
                int count = parameters.Length > 0 && parameters[parameters.Length - 1].ParameterType == typeof(PhotonMessageInfo) ? parameters.Length - 1 : parameters.Length;
                if (count != _args.Length)
                {
                    continue;
                }
                bool fits = true;
                for (int i = 0; i < count && fits; i++)
                {
                    Type p = parameters[i].ParameterType;
                    fits = _args[i] == null ? !p.IsValueType || Nullable.GetUnderlyingType(p) != null : p.IsInstanceOfType(_args[i]);
                }
                if (fits)
                {
                    return method;
                }
            }
            return null;
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView pvCache;

        public PhotonView photonView
        {
            get
            {
                if (pvCache == null)
                {
                    pvCache = PhotonView.Get(this);
                }
                return pvCache;
            }
        }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
        }

        public virtual void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        public virtual void OnConnectedToMaster()
        {
        }

        public virtual void OnDisconnected(DisconnectCause cause)
        {
        }

        public virtual void OnCreatedRoom()
        {
        }

        public virtual void OnCreateRoomFailed(short returnCode, string message)
        {
        }

        public virtual void OnJoinedRoom()
        {
        }

        public virtual void OnJoinRoomFailed(short returnCode, string message)
        {
        }

        public virtual void OnLeftRoom()
        {
        }

        /// <summary>
        /// OnMasterClientSwitched, OnPlayerEnteredRoom, OnPlayerLeftRoom and OnCreateRoomFailed are
        /// never raised by this stub's PhotonNetwork, since no other player or server exists.
        /// </summary>
        public virtual void OnMasterClientSwitched(Player newMasterClient)
        {
        }

        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }

        public virtual void OnPlayerLeftRoom(Player otherPlayer)
        {
        }
    }

    /// <summary>
    /// This holds only its two flags and sends nothing, unlike PUN's PhotonTransformView, which
    /// streams position and rotation to other clients.
    /// </summary>
    public class PhotonTransformView : MonoBehaviour
    {
        public bool m_SynchronizePosition = true;
        public bool m_SynchronizeRotation = true;
    }

    public class PhotonRigidbodyView : MonoBehaviour
    {
    }
}
