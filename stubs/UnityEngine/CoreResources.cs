// Stand-in for UnityEngine's Resources (Unity engine, not rebuilt): prefabs read from plain JSON files, art as blank placeholders.
//
// Prefab data format, file <resources root>/<path>.json (root: EngineLoop.ResourcesRoot, by default a "Resources"
// folder beside the running assembly):
//   { "name": "Foo", "tag": "Untagged", "layer": 0 or "LayerName", "active": true,
//     "position": [x, y, z] or {"x":..,"y":..,"z":..}, "rotation": [ex, ey, ez] (euler degrees), "scale": [x, y, z],
//     "components": [ { "type": "Full.Type.Name", "enabled": true, "fields": { "fieldName": value, ... } } ],
//     "children": [ { ...same as above... } ] }
// All keys are optional. "fields" also sets public properties of stand-in types (e.g. "text", "size", "anchoredPosition").
// Field values: numbers (a LayerMask too), strings, bools, enums (by name or number), vectors/colours as arrays
// ([x,y,z], [r,g,b,a]) or objects ({"x":..}), lists/arrays as JSON arrays, nested [Serializable] objects as JSON objects.
// UnityEngine.Object fields: {"ref": "Child/Sub"} (relative path from the prefab root, "" = root; the field's type picks
// the GameObject, Transform or component; "type": "Full.Type.Name" picks a specific component), {"asset": "Objects/Foo"}
// or a plain string "Objects/Foo" (another prefab or an art asset by Resources path), or null.
// Components are looked up by full type name across all loaded assemblies (a simple name works when unique).
// "UnityEngine.RectTransform" as a component turns the object's Transform into a RectTransform.
// An asset that is not a prefab: { "type": "Full.Type.Name", "fields": { ... } } (no "components").
// Art types without a file (Sprite, Texture2D, AudioClip, Material, Shader...) load as a blank object named after the path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> prefabs = new Dictionary<string, Object>();
        private static readonly Dictionary<(string, Type), Object> assets = new Dictionary<(string, Type), Object>();
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        public static Object Load(string path)
        {
            return LoadFile(path);
        }

        public static T Load<T>(string path) where T : Object
        {
            return (T)Load(path, typeof(T));
        }

        internal static Object Load(string path, Type type)
        {
            Object o = LoadFile(path);
            if (o is GameObject go && !typeof(GameObject).IsAssignableFrom(type))
            {
                return typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) : null;
            }
            if (o != null)
            {
                return type.IsInstanceOfType(o) ? o : null;
            }
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                return null;
            }
            if (!assets.TryGetValue((path, type), out Object asset) || !Object.Alive(asset))
            {
                asset = (Object)Serial.New(type);
                asset.name = Path.GetFileName(path);
                assets[(path, type)] = asset;
            }
            return asset;
        }

        internal static void ClearCache()
        {
            prefabs.Clear();
            assets.Clear();
        }

        private static Object LoadFile(string path)
        {
            if (path == null)
            {
                return null;
            }
            if (prefabs.TryGetValue(path, out Object cached))
            {
                return cached;
            }
            string file = Path.Combine(EngineLoop.ResourcesRoot, path + ".json");
            Object result = null;
            if (File.Exists(file))
            {
                JsonObject root = (JsonObject)JsonNode.Parse(File.ReadAllText(file), null, JsonUtility.ParseOptions);
                prefabs[path] = null;
                result = root["components"] == null && root["children"] == null && root["type"] != null ? LoadAsset(root, path) : LoadPrefab(root, path);
            }
            prefabs[path] = result;
            return result;
        }

        private static Object LoadAsset(JsonObject root, string path)
        {
            Object asset = (Object)Serial.New(FindType((string)root["type"]));
            asset.name = Path.GetFileName(path);
            if (root["fields"] is JsonObject fields)
            {
                JsonRead.Into(fields, asset, (n, t) => Reference(n, t, null));
            }
            return asset;
        }

        private static GameObject LoadPrefab(JsonObject root, string path)
        {
            List<(Component, JsonObject)> fills = new List<(Component, JsonObject)>();
            bool was = Registry.buildingTemplate;
            Registry.buildingTemplate = true;
            try
            {
                GameObject go = Build(root, null, fills, Path.GetFileName(path));
                prefabs[path] = go;
                foreach ((Component c, JsonObject fields) in fills)
                {
                    JsonRead.Into(fields, c, (n, t) => Reference(n, t, go));
                }
                return go;
            }
            finally
            {
                Registry.buildingTemplate = was;
            }
        }

        private static GameObject Build(JsonObject node, Transform parent, List<(Component, JsonObject)> fills, string defaultName)
        {
            GameObject go = new GameObject((string)node["name"] ?? defaultName);
            if (node["tag"] != null)
            {
                go.tag = (string)node["tag"];
            }
            if (node["layer"] is JsonValue layer)
            {
                go.layer = layer.TryGetValue(out string layerName) ? LayerMask.NameToLayer(layerName) : (int)layer;
                if (go.layer < 0)
                {
                    Debug.LogError("Prefab " + defaultName + ": unknown layer " + layerName);
                    go.layer = 0;
                }
            }
            go.SetActiveRaw(node["active"] == null || (bool)node["active"]);
            if (node["components"] is JsonArray comps)
            {
                List<Component> claimed = new List<Component>();
                foreach (JsonNode cn in comps)
                {
                    Type t = FindType((string)cn["type"]);
                    if (t == null)
                    {
                        Debug.LogError("Prefab " + defaultName + ": unknown component type " + cn["type"]);
                        continue;
                    }
                    Component c = go.components.Find(x => x.GetType() == t && !claimed.Contains(x)) ?? go.AddComponent(t);
                    claimed.Add(c);
                    if (c is Behaviour b && cn["enabled"] != null)
                    {
                        b.SetEnabledRaw((bool)cn["enabled"]);
                    }
                    if (cn["fields"] is JsonObject f)
                    {
                        fills.Add((c, f));
                    }
                }
            }
            Transform tr = go.transform;
            if (parent != null)
            {
                tr.parentTransform = parent;
                parent.children.Add(tr);
            }
            if (node["position"] != null)
            {
                tr.localPosition = (Vector3)JsonRead.Value(node["position"], typeof(Vector3), null, null);
            }
            if (node["rotation"] != null)
            {
                tr.localRotation = Quaternion.Euler((Vector3)JsonRead.Value(node["rotation"], typeof(Vector3), null, null));
            }
            if (node["scale"] != null)
            {
                tr.localScale = (Vector3)JsonRead.Value(node["scale"], typeof(Vector3), null, null);
            }
            if (node["children"] is JsonArray children)
            {
                foreach (JsonNode child in children)
                {
                    Build((JsonObject)child, tr, fills, "GameObject");
                }
            }
            return go;
        }

        private static Object Reference(JsonNode n, Type fieldType, GameObject root)
        {
            if (n == null)
            {
                return null;
            }
            if (n is JsonValue v && v.TryGetValue(out string assetPath))
            {
                return Load(assetPath, fieldType);
            }
            if (!(n is JsonObject o))
            {
                return null;
            }
            if (o["asset"] != null)
            {
                return Load((string)o["asset"], fieldType);
            }
            if (o["ref"] == null || root == null)
            {
                return null;
            }
            string refPath = (string)o["ref"];
            Transform target = refPath.Length == 0 || refPath == "." ? root.transform : root.transform.Find(refPath);
            if (target == null)
            {
                Debug.LogError("Prefab " + root.name + ": no object at " + refPath);
                return null;
            }
            Type want = o["type"] != null ? FindType((string)o["type"]) : fieldType;
            if (typeof(GameObject).IsAssignableFrom(want))
            {
                return target.gameObject;
            }
            return want != null ? target.gameObject.GetComponent(want) : null;
        }

        internal static Type FindType(string name)
        {
            if (name == null)
            {
                return null;
            }
            lock (types)
            {
                if (types.TryGetValue(name, out Type found))
                {
                    return found;
                }
                if (types.Count == 0)
                {
                    try
                    {
                        Assembly.Load("Game");
                    }
                    catch (Exception)
                    {
                    }
                }
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    found = a.GetType(name);
                    if (found != null)
                    {
                        break;
                    }
                }
                if (found == null)
                {
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        try
                        {
                            foreach (Type t in a.GetTypes())
                            {
                                if (t.Name == name && typeof(Object).IsAssignableFrom(t))
                                {
                                    found = t;
                                }
                            }
                        }
                        catch (ReflectionTypeLoadException)
                        {
                        }
                    }
                }
                if (found != null)
                {
                    types[name] = found;
                }
                return found;
            }
        }
    }
}
