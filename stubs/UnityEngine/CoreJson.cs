// Stand-in for UnityEngine's JsonUtility (Unity engine, not rebuilt): serialized fields written and read through System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    /// <summary>
    /// Writes the fields that Serial.Fields gives through a Utf8JsonWriter. Reads JSON back by
    /// parsing it to a JsonObject and handing that to JsonRead, which matches keys to fields by
    /// name. UnityEngine.Object fields are written as an object holding only an instanceID. On
    /// reading they keep their current value, because JsonUtility passes no resolver.
    /// </summary>
    public static class JsonUtility
    {
        internal static readonly JsonDocumentOptions ParseOptions = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            using (MemoryStream ms = new MemoryStream())
            {
                using (Utf8JsonWriter w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    WriteObject(w, obj, obj.GetType(), 0);
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static T FromJson<T>(string json)
        {
            return (T)FromJson(json, typeof(T));
        }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            object target = Serial.New(type);
            FromJsonOverwrite(json, target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            JsonNode node;
            try
            {
                node = JsonNode.Parse(json, null, ParseOptions);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
            if (node is JsonObject o)
            {
                JsonRead.Into(o, objectToOverwrite, null);
            }
        }

        private static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth)
        {
            w.WriteStartObject();
            if (depth <= 10)
            {
                foreach (FieldInfo f in Serial.Fields(type))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, obj == null ? null : f.GetValue(obj), f.FieldType, depth + 1);
                }
            }
            w.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth)
        {
            if (typeof(Object).IsAssignableFrom(t))
            {
                w.WriteStartObject();
                w.WriteNumber("instanceID", v is Object o && o ? o.GetInstanceID() : 0);
                w.WriteEndObject();
            }
            else if (t == typeof(string))
            {
                w.WriteStringValue((string)v ?? "");
            }
            else if (t == typeof(bool))
            {
                w.WriteBooleanValue((bool)v);
            }
            else if (t.IsEnum)
            {
                w.WriteNumberValue(Convert.ToInt64(v));
            }
            else if (t == typeof(float) || t == typeof(double))
            {
                double d = Convert.ToDouble(v);
                if (double.IsNaN(d) || double.IsInfinity(d))
                {
                    w.WriteNumberValue(0);
                }
                else if (t == typeof(float))
                {
                    w.WriteNumberValue((float)v);
                }
                else
                {
                    w.WriteNumberValue(d);
                }
            }
            else if (t.IsPrimitive)
            {
                w.WriteRawValue(Convert.ToString(v is char c ? (int)c : v, CultureInfo.InvariantCulture));
            }
            else if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v != null)
                {
                    foreach (object item in (IEnumerable)v)
                    {
                        WriteValue(w, item, e, depth);
                    }
                }
                w.WriteEndArray();
            }
            else
            {
                WriteObject(w, v, t, depth);
            }
        }
    }

    // Reads JSON values into serialized fields; resolve handles UnityEngine.Object fields (prefab references).
    internal static class JsonRead
    {
        internal static void Into(JsonObject node, object target, Func<JsonNode, Type, Object> resolve)
        {
            Type type = target.GetType();
            FieldInfo[] fields = Serial.Fields(type);
            foreach (KeyValuePair<string, JsonNode> kv in node)
            {
                FieldInfo f = Array.Find(fields, x => x.Name == kv.Key);
                if (f != null)
                {
                    f.SetValue(target, Value(kv.Value, f.FieldType, f.GetValue(target), resolve));
                    continue;
                }
                // For stub types a key with no matching field may also set a public writable
                // property; Unity's JsonUtility reads fields only.
                PropertyInfo p = Serial.IsStub(type) ? type.GetProperty(kv.Key, BindingFlags.Instance | BindingFlags.Public) : null;
                if (p != null && p.CanWrite && p.GetIndexParameters().Length == 0)
                {
                    p.SetValue(target, Value(kv.Value, p.PropertyType, p.CanRead ? p.GetValue(target) : null, resolve));
                }
            }
        }

        private static JsonElement Element(JsonNode n)
        {
            return n is JsonValue v && v.TryGetValue(out JsonElement e) ? e : JsonDocument.Parse(n.ToJsonString()).RootElement;
        }

        internal static object Value(JsonNode n, Type t, object existing, Func<JsonNode, Type, Object> resolve)
        {
            if (typeof(Object).IsAssignableFrom(t))
            {
                return resolve != null ? resolve(n, t) : existing;
            }
            if (n == null)
            {
                return t.IsValueType ? Activator.CreateInstance(t) : null;
            }
            if (t == typeof(string))
            {
                return n is JsonValue ? Element(n).ValueKind == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString() : n.ToJsonString();
            }
            if (t.IsEnum)
            {
                JsonElement e = Element(n);
                return e.ValueKind == JsonValueKind.String ? Enum.Parse(t, e.GetString(), true) : Enum.ToObject(t, e.GetInt64());
            }
            if (t.IsPrimitive)
            {
                JsonElement e = Element(n);
                object raw = e.ValueKind == JsonValueKind.True ? true : e.ValueKind == JsonValueKind.False ? false : e.ValueKind == JsonValueKind.String ? (object)e.GetString() : e.GetRawText();
                if (raw is string text && t != typeof(bool) && t != typeof(float) && t != typeof(double) && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal exact))
                {
                    raw = decimal.Truncate(exact);
                }
                return Convert.ChangeType(raw, t, CultureInfo.InvariantCulture);
            }
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et));
                if (n is JsonArray a)
                {
                    foreach (JsonNode item in a)
                    {
                        list.Add(Value(item, et, null, resolve));
                    }
                }
                if (!t.IsArray)
                {
                    return list;
                }
                Array arr = Array.CreateInstance(et, list.Count);
                list.CopyTo(arr, 0);
                return arr;
            }
            if (t == typeof(LayerMask) && n is JsonValue)
            {
                return (LayerMask)Element(n).GetInt32();
            }
            // A JSON array is read into a struct here by filling its fields in Serial.Fields
            // order, and three numbers make a Quaternion from Euler angles. Unity's JsonUtility
            // reads structs only from JSON objects.
            if (n is JsonArray numbers && t.IsValueType)
            {
                if (t == typeof(Quaternion) && numbers.Count == 3)
                {
                    return Quaternion.Euler(numbers[0].GetValue<float>(), numbers[1].GetValue<float>(), numbers[2].GetValue<float>());
                }
                object boxed = Activator.CreateInstance(t);
                FieldInfo[] fs = Serial.Fields(t);
                for (int i = 0; i < numbers.Count && i < fs.Length; i++)
                {
                    fs[i].SetValue(boxed, Value(numbers[i], fs[i].FieldType, null, resolve));
                }
                return boxed;
            }
            object target = existing ?? Serial.New(t);
            if (n is JsonObject o)
            {
                Into(o, target, resolve);
            }
            return target;
        }
    }
}
