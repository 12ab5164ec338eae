// Stand-in for UnityEngine's Time, Application, Debug, PlayerPrefs, Screen, Cursor and LayerMask (Unity engine, not rebuilt): plain values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class Time
    {
        internal static float now, unscaledNow, delta, unscaledDelta, fixedNow, levelLoadTime;
        private static float scale = 1f;

        public static float deltaTime
        {
            get { return EngineLoop.inFixed ? fixedDeltaTime : delta; }
        }

        public static float unscaledDeltaTime
        {
            get { return unscaledDelta; }
        }

        public static float time
        {
            get { return EngineLoop.inFixed ? fixedNow : now; }
        }

        public static float unscaledTime
        {
            get { return unscaledNow; }
        }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float timeSinceLevelLoad
        {
            get { return now - levelLoadTime; }
        }

        public static float timeScale
        {
            get { return scale; }
            set { scale = Math.Max(0f, value); }
        }

        internal static void Reset()
        {
            now = unscaledNow = delta = unscaledDelta = fixedNow = levelLoadTime = 0f;
            scale = 1f;
            fixedDeltaTime = ProjectSettings.fixedDeltaTime;
        }
    }

    public static class Application
    {
        public static event Action quitting;

        public static string persistentDataPath { get; internal set; } = "";

        public static string version
        {
            get { return ProjectSettings.version; }
        }

        /// <summary>
        /// Always false in this stub, whereas Unity reports true while running inside the editor.
        /// </summary>
        public static bool isEditor
        {
            get { return false; }
        }

        public static int targetFrameRate { get; set; } = -1;

        public static void Quit()
        {
            if (EngineLoop.QuitRequested)
            {
                return;
            }
            EngineLoop.QuitRequested = true;
            try
            {
                quitting?.Invoke();
            }
            catch (Exception e)
            {
                Life.Report(e);
            }
        }

        internal static void ClearQuitting()
        {
            quitting = null;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Always false in this stub, whereas Unity reports true in the editor and in development
        /// builds.
        /// </summary>
        public static bool isDebugBuild
        {
            get { return false; }
        }

        /// <summary>
        /// Writes to standard output here rather than to Unity's log and console; the methods below
        /// only add a Warning:, Error: or Exception: prefix.
        /// </summary>
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine("Exception: " + exception);
        }
    }

    public static class PlayerPrefs
    {
        private static JsonObject data;
        private static string loadedFrom;

        private static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); }
        }

        private static JsonObject Data
        {
            get
            {
                if (data == null || loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    data = File.Exists(loadedFrom) ? JsonNode.Parse(File.ReadAllText(loadedFrom)) as JsonObject : null;
                    data ??= new JsonObject();
                }
                return data;
            }
        }

        /// <summary>
        /// Each set writes the whole store to PlayerPrefs.json at once, whereas Unity keeps changes
        /// in memory until Save is called or the application quits.
        /// </summary>
        private static void Set(string key, JsonNode value)
        {
            Data[key] = value;
            Save();
        }

        internal static void Save()
        {
            if (!string.IsNullOrEmpty(Application.persistentDataPath))
            {
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(FilePath, Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        internal static void Reset()
        {
            data = null;
        }

        public static bool HasKey(string key)
        {
            return Data.ContainsKey(key);
        }

        public static void SetInt(string key, int value)
        {
            Set(key, new JsonObject { ["int"] = value });
        }

        public static void SetFloat(string key, float value)
        {
            Set(key, new JsonObject { ["float"] = value });
        }

        public static void SetString(string key, string value)
        {
            Set(key, new JsonObject { ["string"] = value ?? "" });
        }

        private static JsonNode Get(string key, string kind)
        {
            return Data[key] is JsonObject o ? o[kind] : null;
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            JsonNode n = Get(key, "int");
            return n != null ? n.GetValue<int>() : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            JsonNode n = Get(key, "float");
            return n != null ? n.GetValue<float>() : defaultValue;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            JsonNode n = Get(key, "string");
            return n != null ? n.GetValue<string>() : defaultValue;
        }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString()
        {
            return width + " x " + height + " @ " + refreshRate + "Hz";
        }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        internal static FullScreenMode mode = FullScreenMode.FullScreenWindow;

        /// <summary>
        /// A fixed list of three 60 Hz modes in this stub, whereas Unity lists the modes the
        /// monitor supports.
        /// </summary>
        public static Resolution[] resolutions
        {
            get
            {
                return new[]
                {
                    new Resolution { width = 1280, height = 720, refreshRate = 60 },
                    new Resolution { width = 1600, height = 900, refreshRate = 60 },
                    new Resolution { width = 1920, height = 1080, refreshRate = 60 }
                };
            }
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        }

        /// <summary>
        /// The refresh rate is ignored here, unlike Unity, which passes it on as the preferred
        /// rate.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
        {
            SetResolution(width, height, fullscreen);
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            mode = fullscreenMode;
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }

    public struct LayerMask
    {
        private int m_Mask;

        public int value
        {
            get { return m_Mask; }
            set { m_Mask = value; }
        }

        public static implicit operator int(LayerMask mask)
        {
            return mask.m_Mask;
        }

        public static implicit operator LayerMask(int intVal)
        {
            return new LayerMask { m_Mask = intVal };
        }

        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(ProjectSettings.layers, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int i = NameToLayer(n);
                if (i >= 0)
                {
                    mask |= 1 << i;
                }
            }
            return mask;
        }
    }

    internal static class ProjectSettings
    {
        internal static string version = "0.0.0";
        internal static string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        internal static string[] tags = { "Untagged" };
        internal static float fixedDeltaTime = 0.02f;

        internal static void Load(string resourcesRoot)
        {
            string path = Path.Combine(resourcesRoot, "ProjectSettings.json");
            if (!File.Exists(path))
            {
                Debug.LogWarning("No project settings at " + path);
                return;
            }
            JsonNode root = JsonNode.Parse(File.ReadAllText(path));
            version = root["version"]?.GetValue<string>() ?? version;
            fixedDeltaTime = root["fixedDeltaTime"]?.GetValue<float>() ?? fixedDeltaTime;
            if (root["layers"] is JsonObject lo)
            {
                string[] l = new string[32];
                foreach (KeyValuePair<string, JsonNode> kv in lo)
                {
                    l[int.Parse(kv.Key)] = kv.Value.GetValue<string>();
                }
                layers = l;
            }
            if (root["tags"] is JsonArray ta)
            {
                List<string> t = new List<string>();
                foreach (JsonNode n in ta)
                {
                    t.Add(n.GetValue<string>());
                }
                tags = t.ToArray();
            }
        }
    }
}
