// The start: plays Unity's part for the game's scripts. It builds the scenes the code loads, runs the player loop
// and feeds one frame's input a line (from standard input or --input FILE), printing the game's log.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dataPath = args.Length > 0 && !args[0].StartsWith("-") ? args[0] : Path.Combine(Path.GetTempPath(), "gamedata");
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

        // One line: `key E`, `hold W 30` (`hold LeftShift+W 30` holds both), `mouse 0`, `look 15 -5`, `click Name`,
        // `type Name text`, `point Name` (the mouse onto a UI object), `set Name 2.5` (a slider's value or a toggle's
        // true/false), `wait 120`. A name may be a path from a root object (`NewGameMenu/speedSlider`).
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
                    Input.SetAxis("Mouse X", float.Parse(p[1]));
                    Input.SetAxis("Mouse Y", float.Parse(p[2]));
                    break;
                case "click":
                    Find(p[1])?.GetComponent<Button>()?.onClick.Invoke();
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
                    GameObject target = Find(p[1]);
                    if (target != null)
                    {
                        Input.SetMousePosition(target.transform.position);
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

        private static GameObject Find(string name)
        {
            GameObject go = GameObject.Find(name);
            if (go == null)
            {
                Debug.LogWarning("No object named " + name);
            }
            return go;
        }
    }
}
