// Stand-in for the Unity player loop and SceneManager (Unity engine, not rebuilt): host-driven frames and code-built scenes.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Replaces Unity's player loop with RunFrame, which the host calls once per frame. It advances
    /// input and time, runs a pending scene load, then the fixed steps, update passes, coroutine
    /// passes and end-of-frame destroys in a set order. SceneManager builds a scene by running the
    /// code registered for its name. AsyncOperation lacks Unity's progress and completed.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        internal float progressValue;

        public bool isDone
        {
            get { return done; }
        }

        public bool allowSceneActivation { get; set; } = true;
    }

    // Host-facing (stand-in only): drives the frames that Unity's player loop would run.
    public static class EngineLoop
    {
        internal static int frame;
        internal static int fixedStep;
        internal static bool inFixed;
        internal static bool inEndOfFrame;
        private static float fixedAccumulator;

        public static float FrameDelta { get; set; } = 1f / 60f;
        public static bool QuitRequested { get; internal set; }
        public static readonly List<Exception> Exceptions = new List<Exception>();
        public static string ResourcesRoot { get; private set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        public static int FrameCount
        {
            get { return frame; }
        }

        public static void Initialize(string persistentDataPath, string resourcesRoot = null)
        {
            ResourcesRoot = resourcesRoot ?? Path.Combine(AppContext.BaseDirectory, "Resources");
            Directory.CreateDirectory(persistentDataPath);
            Application.persistentDataPath = persistentDataPath;
            ProjectSettings.Load(ResourcesRoot);
            Reset();
        }

        // Runs build with Awake/OnEnable held back until it returns, as when Unity loads a scene.
        public static void Build(Action build)
        {
            if (Registry.deferAwake)
            {
                build();
                return;
            }
            Registry.deferAwake = true;
            try
            {
                build();
            }
            finally
            {
                Registry.deferAwake = false;
                Registry.WakeDeferred();
            }
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count && !QuitRequested; i++)
            {
                RunFrame();
            }
        }

        public static void RunFrame()
        {
            Input.BeginFrame();
            frame++;
            Time.unscaledDelta = FrameDelta;
            Time.unscaledNow += FrameDelta;
            Time.delta = FrameDelta * Time.timeScale;
            Time.now += Time.delta;
            SceneManager.RunPendingLoad();
            Registry.RunStarts();
            fixedAccumulator += Time.delta;
            int steps = 0;
            while (fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f && steps < 10)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                steps++;
                fixedStep++;
                Time.fixedNow += Time.fixedDeltaTime;
                inFixed = true;
                try
                {
                    // As Unity: FixedUpdate, the physics step, its trigger and collision messages, then WaitForFixedUpdate.
                    Registry.Tick(1);
                    Dynamics.Step(Time.fixedDeltaTime);
                    Physics.StepTriggers();
                    Coroutines.Resume(2);
                }
                finally
                {
                    inFixed = false;
                }
            }
            // Catch-up stops after 10 fixed steps in one frame and the leftover time is dropped;
            // Unity bounds catch-up by Time.maximumDeltaTime instead.
            if (steps == 10)
            {
                fixedAccumulator = 0f;
            }
            Registry.RunStarts();
            Registry.Tick(0);
            Coroutines.RunInvokes();
            Coroutines.Resume(0);
            Registry.RunStarts();
            Registry.Tick(2);
            inEndOfFrame = true;
            Coroutines.Resume(1);
            inEndOfFrame = false;
            Registry.EndOfFrameDestroys();
            Input.EndFrame();
        }

        // Clears the scene and all engine state (for tests): every object is destroyed, time, input and quit reset.
        public static void Reset()
        {
            foreach (GameObject go in Registry.objects.ToArray())
            {
                if (go.transform.parentTransform == null)
                {
                    Registry.DestroyNow(go);
                }
            }
            Registry.objects.Clear();
            Registry.behaviours.Clear();
            Registry.pendingDestroy.Clear();
            Registry.delayedDestroy.Clear();
            Registry.deferAwake = false;
            Coroutines.running.Clear();
            Coroutines.invokes.Clear();
            Resources.ClearCache();
            Physics.Reset();
            Photon.Pun.PhotonNetwork.Reset();
            Steamworks.SteamAPI.Reset();
            SceneManager.Reset();
            Input.Reset();
            Time.Reset();
            FrameDelta = 1f / 60f;
            PlayerPrefs.Reset();
            Application.ClearQuitting();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            Time.timeScale = 1f;
            frame = 0;
            fixedStep = 0;
            fixedAccumulator = 0f;
            QuitRequested = false;
            Exceptions.Clear();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only the name is kept; Unity's Scene also has buildIndex, path and isLoaded.
    /// </summary>
    public struct Scene
    {
        internal string sceneName;

        public string name
        {
            get { return sceneName; }
        }
    }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        private static Scene active = new Scene { sceneName = "" };
        private static string pending;
        private static AsyncOperation pendingOp;
        private static readonly List<AsyncOperation> superseded = new List<AsyncOperation>();

        // Host-facing (stand-in only): the code that creates a scene's objects when that scene name is loaded.
        public static void RegisterSceneBuilder(string sceneName, Action build)
        {
            builders[sceneName] = build;
        }

        public static Scene GetActiveScene()
        {
            return active;
        }

        // Loads at the start of the next frame, as Unity does.
        public static void LoadScene(string sceneName)
        {
            if (pendingOp != null)
            {
                superseded.Add(pendingOp);
            }
            pending = sceneName;
            pendingOp = null;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            if (pendingOp != null)
            {
                superseded.Add(pendingOp);
            }
            pending = sceneName;
            pendingOp = new AsyncOperation();
            return pendingOp;
        }

        internal static void RunPendingLoad()
        {
            if (pending == null)
            {
                return;
            }
            // An async load runs in the background for some frames (its progress rising to 0.9) while the current scene
            // plays on, and activates once allowed.
            if (pendingOp != null && (pendingOp.progressValue < 0.9f || !pendingOp.allowSceneActivation))
            {
                pendingOp.progressValue = Mathf.Min(0.9f, pendingOp.progressValue + 0.1f);
                return;
            }
            string sceneName = pending;
            AsyncOperation op = pendingOp;
            pending = null;
            pendingOp = null;
            Load(sceneName);
            if (op != null)
            {
                superseded.Add(op);
            }
            // Loads that were superseded are marked done without their scene ever being built,
            // whereas Unity loads queued scenes in turn.
            foreach (AsyncOperation o in superseded)
            {
                o.progressValue = 1f;
                o.done = true;
            }
            superseded.Clear();
        }

        private static void Load(string sceneName)
        {
            foreach (GameObject go in Registry.objects.ToArray())
            {
                if (!go.destroyed && go.transform.parentTransform == null && !go.keepOnLoad)
                {
                    Registry.DestroyNow(go);
                }
            }
            Registry.Compact();
            active = new Scene { sceneName = sceneName };
            Time.levelLoadTime = Time.now;
            if (builders.TryGetValue(sceneName, out Action build))
            {
                try
                {
                    EngineLoop.Build(build);
                }
                catch (Exception e)
                {
                    Life.Report(e);
                }
            }
            else
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because no builder is registered for it.");
            }
        }

        internal static void Reset()
        {
            active = new Scene { sceneName = "" };
            pending = null;
            pendingOp = null;
            superseded.Clear();
        }
    }
}
