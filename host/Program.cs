// The start: plays Unity's part for the game's scripts. It builds the scenes the code loads, runs the player loop
// and feeds one frame's input a line (from standard input or --input FILE), printing the game's log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Unity's data path is always absolute; a relative folder is taken from the working directory.
            string dataPath = Path.GetFullPath(args.Length > 0 && !args[0].StartsWith("-") ? args[0] : Path.Combine(Path.GetTempPath(), "gamedata"));
            int inputAt = Array.IndexOf(args, "--input");
            TextReader input = inputAt >= 0 && inputAt + 1 < args.Length ? new StreamReader(args[inputAt + 1]) : Console.In;
            EngineLoop.Initialize(dataPath);
            Scenes.Register();
            SceneManager.LoadScene("Menu");
            string line;
            while (!EngineLoop.QuitRequested && (line = input.ReadLine()) != null)
            {
                Apply(line);
            }
            return EngineLoop.Exceptions.Count == 0 ? 0 : 1;
        }

        // One line: `key E`, `hold W 30` (`hold LeftShift+W 30` holds both), `mouse 0`, `look 15 -5` (one frame's mouse
        // movement; `look 15 -5 Mouse0` with the keys held that frame: held on through the look lines that follow and a
        // `hold` of them), `click Name` (a player's click on an active, interactable button or toggle), `type Name text`,
        // `point Name` (the mouse onto a UI object, or onto a screen point `x,y`), `drag From To` (`drag From To 1` with
        // the right button: press on one UI object or screen point, release on another), `set Name 2.5` (a slider's value
        // or a toggle's true/false), `wait 120`. A name may be a path (`NewGameMenu/speedSlider`, `/Root/Child` from a root
        // object only); `Name#2` is the second of them in hierarchy order.
        public static void Apply(string line)
        {
            string[] p = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0 || p[0].StartsWith("#"))
            {
                return;
            }
            switch (p[0])
            {
                case "key":
                case "hold":
                    KeyCode[] keys = Array.ConvertAll(p[1].Split('+'), k => Enum.Parse<KeyCode>(k, true));
                    Array.ForEach(keys, k => Input.SetKey(k, true));
                    Frames(p.Length > 2 ? int.Parse(p[2]) : 1);
                    Array.ForEach(keys, k => Input.SetKey(k, false));
                    break;
                case "mouse":
                    Input.SetMouseButton(int.Parse(p[1]), true);
                    Frames(1);
                    Input.SetMouseButton(int.Parse(p[1]), false);
                    break;
                case "look":
                    string[] moved = p[2].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    KeyCode[] held = moved.Length > 1 ? Array.ConvertAll(moved[1].Split('+'), k => Enum.Parse<KeyCode>(k, true)) : new KeyCode[0];
                    Array.ForEach(held, k => Input.SetKey(k, true));
                    Input.SetAxis("Mouse X", float.Parse(p[1]));
                    Input.SetAxis("Mouse Y", float.Parse(moved[0]));
                    Frames(1);
                    Input.SetAxis("Mouse X", 0f);
                    Input.SetAxis("Mouse Y", 0f);
                    Array.ForEach(held, k => Input.SetKey(k, false));
                    return;
                case "click":
                    Click(Find(p[1]));
                    break;
                case "drag":
                    string[] ends = p.Length > 2 ? p[2].Split(' ') : new string[0];
                    Vector3? from = Spot(p[1]), to = ends.Length > 0 ? Spot(ends[0]) : null;
                    if (from != null && to != null)
                    {
                        int button = ends.Length > 1 ? int.Parse(ends[1]) : 0;
                        Input.SetMousePosition(from.Value);
                        Input.SetMouseButton(button, true);
                        Frames(1);
                        Input.SetMousePosition(to.Value);
                        Frames(1);
                        Input.SetMouseButton(button, false);
                    }
                    break;
                case "type":
                    GameObject field = Find(p[1]);
                    string text = p.Length > 2 ? p[2] : "";
                    if (field?.GetComponent<InputField>() != null)
                    {
                        field.GetComponent<InputField>().text = text;
                    }
                    else if (field?.GetComponent<TMPro.TMP_InputField>() != null)
                    {
                        field.GetComponent<TMPro.TMP_InputField>().text = text;
                    }
                    break;
                case "point":
                    Vector3? target = Spot(p[1]);
                    if (target != null)
                    {
                        Input.SetMousePosition(target.Value);
                    }
                    break;
                case "set":
                    GameObject control = Find(p[1]);
                    if (control?.GetComponent<Slider>() != null)
                    {
                        control.GetComponent<Slider>().value = float.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else if (control?.GetComponent<Toggle>() != null)
                    {
                        control.GetComponent<Toggle>().isOn = bool.Parse(p[2]);
                    }
                    break;
                case "wait":
                    Frames(int.Parse(p[1]));
                    return;
                default:
                    Debug.LogWarning("Unknown input: " + line);
                    return;
            }
            Frames(1);
        }

        private static void Frames(int count)
        {
            for (int i = 0; i < count && !EngineLoop.QuitRequested; i++)
            {
                EngineLoop.RunFrame();
                Steamworks.SteamAPI.RunCallbacks();
            }
        }

        // A player's click reaches only what is shown and can be used: an active, interactable button under no hidden
        // canvas, through its own pointer-click handlers.
        private static void Click(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            Selectable selectable = go.GetComponent<Selectable>();
            bool shown = selectable != null && selectable.isActiveAndEnabled && selectable.IsInteractable();
            for (Transform t = go.transform; t != null && shown; t = t.parent)
            {
                shown = t.GetComponent<Canvas>() == null || t.GetComponent<Canvas>().enabled;
            }
            if (!shown)
            {
                Debug.LogWarning("Can't click " + go.name + ": not a shown, interactable button");
                return;
            }
            PointerEventData data = new PointerEventData(EventSystem.current) { position = go.transform.position };
            foreach (IPointerClickHandler handler in go.GetComponents<IPointerClickHandler>())
            {
                if (((MonoBehaviour)handler).isActiveAndEnabled)
                {
                    handler.OnPointerClick(data);
                }
            }
        }

        // Where the mouse goes for a name: onto that UI object, or to a screen point given as `x,y` (pixels).
        private static Vector3? Spot(string name)
        {
            string[] xy = name.Split(',');
            if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                return new Vector3(x, y, 0f);
            }
            return Find(name)?.transform.position;
        }

        // The first active object of that name or path in hierarchy order; `Name#n` picks the n-th of them.
        private static GameObject Find(string name)
        {
            int hash = name.LastIndexOf('#'), n = 1;
            if (hash > 0 && int.TryParse(name.Substring(hash + 1), out int nth))
            {
                name = name.Substring(0, hash);
                n = nth;
            }
            string[] path = name.TrimStart('/').Split('/');
            List<GameObject> found = new List<GameObject>();
            foreach (GameObject root in Object.FindObjectsOfType<GameObject>())
            {
                if (root.transform.parent == null)
                {
                    Walk(root.transform, path, name.StartsWith("/"), found);
                }
            }
            if (found.Count < n || n < 1)
            {
                Debug.LogWarning("No object named " + name + (n > 1 ? " #" + n : ""));
                return null;
            }
            return found[n - 1];
        }

        // A path's parts are the object's nearest ancestors (from a root object where the path starts with '/').
        private static void Walk(Transform t, string[] path, bool rooted, List<GameObject> found)
        {
            if (!t.gameObject.activeInHierarchy)
            {
                return;
            }
            Transform at = t;
            int i = path.Length - 1;
            for (; i > 0 && at.name == path[i] && at.parent != null; i--)
            {
                at = at.parent;
            }
            if (i == 0 && at.name == path[0] && (!rooted || at.parent == null))
            {
                found.Add(t.gameObject);
            }
            for (int c = 0; c < t.childCount; c++)
            {
                Walk(t.GetChild(c), path, rooted, found);
            }
        }
    }
}
