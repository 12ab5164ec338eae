// Stand-in for Steamworks.NET's SteamAPI, Callback<T>, CallResult<T> and the SteamManager helper (Steam platform, not rebuilt): results wait for RunCallbacks.
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace Steamworks
{
    public static class SteamAPI
    {
        private static readonly List<Action> queued = new List<Action>();
        internal static readonly List<Action> resets = new List<Action>();
        private static ulong lastCall;

        /// <summary>
        /// This stub always reports success, while Steamworks.NET's SteamAPI.Init returns false
        /// when the Steam client is not running or cannot be reached.
        /// </summary>
        public static bool Init() => true;

        // Delivers what was queued before this call; results queued by the handlers wait for the next call, as in Steam.
        public static void RunCallbacks()
        {
            Action[] due = queued.ToArray();
            queued.Clear();
            foreach (Action action in due)
            {
                action();
            }
        }

        // For EngineLoop.Reset (tests): drops queued results, registrations, lobbies and pending item updates.
        internal static void Reset()
        {
            queued.Clear();
            foreach (Action reset in resets.ToArray())
            {
                reset();
            }
        }

        internal static void Post<T>(T _data)
        {
            queued.Add(() => Callback<T>.Dispatch(_data));
        }

        internal static SteamAPICall_t PostCall<T>(T _data)
        {
            SteamAPICall_t call = new SteamAPICall_t(++lastCall);
            queued.Add(() =>
            {
                CallResult<T>.Dispatch(call, _data);
                Callback<T>.Dispatch(_data);
            });
            return call;
        }

        internal static void Invoke(Action _handler)
        {
            try
            {
                _handler();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    // Registered for good, as Steamworks.NET keeps every created Callback until it is disposed.
    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> registered = new List<Callback<T>>();

        static Callback()
        {
            SteamAPI.resets.Add(() => registered.Clear());
        }
        private DispatchDelegate func;

        public static Callback<T> Create(DispatchDelegate func)
        {
            Callback<T> callback = new Callback<T> { func = func };
            registered.Add(callback);
            return callback;
        }

        internal static void Dispatch(T _data)
        {
            foreach (Callback<T> callback in registered.ToArray())
            {
                if (callback.func != null)
                {
                    SteamAPI.Invoke(() => callback.func(_data));
                }
            }
        }
    }

    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private static readonly List<CallResult<T>> waiting = new List<CallResult<T>>();

        static CallResult()
        {
            SteamAPI.resets.Add(() => waiting.Clear());
        }
        private APIDispatchDelegate func;
        private ulong handle;

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T> { func = func };

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null)
            {
                this.func = func;
            }
            handle = hAPICall.m_SteamAPICall;
            if (!waiting.Contains(this))
            {
                waiting.Add(this);
            }
        }

        internal static void Dispatch(SteamAPICall_t _call, T _data)
        {
            foreach (CallResult<T> result in waiting.ToArray())
            {
                if (result.handle != _call.m_SteamAPICall)
                {
                    continue;
                }
                result.handle = 0;
                waiting.Remove(result);
                if (result.func != null)
                {
                    // The IO-failure flag is always false here, while Steam passes true when a
                    // call's result could not be delivered.
                    SteamAPI.Invoke(() => result.func(_data, false));
                }
            }
        }
    }
}

public class SteamManager : MonoBehaviour
{
    private static SteamManager s_instance;
    private bool m_bInitialized;

    // As the helper: asking for it creates the kept object that starts Steam.
    protected static SteamManager Instance
    {
        get
        {
            if (s_instance == null)
            {
                return new GameObject("SteamManager").AddComponent<SteamManager>();
            }
            return s_instance;
        }
    }

    public static bool Initialized => Instance.m_bInitialized;

    protected virtual void Awake()
    {
        if (s_instance != null)
        {
            Destroy(gameObject);
            return;
        }
        s_instance = this;
        DontDestroyOnLoad(gameObject);
        m_bInitialized = SteamAPI.Init();
    }

    protected virtual void Update()
    {
        if (m_bInitialized)
        {
            SteamAPI.RunCallbacks();
        }
    }
}
