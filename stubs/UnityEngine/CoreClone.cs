// Stand-in for Unity's serialized-field copying behind Object.Instantiate (Unity engine, not rebuilt): reflection deep copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Serial
    {
        internal static readonly Assembly StubAssembly = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static bool IsStub(Type t)
        {
            return t.Assembly == StubAssembly;
        }

        // The fields Unity would serialize: public or [SerializeField], not readonly/[NonSerialized], of a serializable type.
        // Stand-in types (this assembly) keep all their instance fields but [NonSerialized] ones.
        internal static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out FieldInfo[] cached))
                {
                    return cached;
                }
                List<Type> chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    chain.Insert(0, t);
                }
                List<FieldInfo> list = new List<FieldInfo>();
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(Flags))
                    {
                        if (f.IsNotSerialized || f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType))
                        {
                            continue;
                        }
                        if (IsStub(t) || (((f.IsPublic && !f.IsInitOnly) || f.IsDefined(typeof(SerializeField), true)) && IsSerializable(f.FieldType)))
                        {
                            list.Add(f);
                        }
                    }
                }
                cached = list.ToArray();
                fieldCache[type] = cached;
                return cached;
            }
        }

        internal static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && IsSerializableElement(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializableElement(t.GetGenericArguments()[0]);
            }
            if (t.IsInterface || t.IsAbstract || t == typeof(object) || t.IsPointer || typeof(Delegate).IsAssignableFrom(t))
            {
                return false;
            }
            if (IsStub(t))
            {
                return true;
            }
            return t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System");
        }

        private static bool IsSerializableElement(Type t)
        {
            return !t.IsArray && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) && IsSerializable(t);
        }

        internal static object New(Type t)
        {
            if (t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                return Activator.CreateInstance(t, true);
            }
            if (IsStub(t))
            {
                ConstructorInfo[] ctors = t.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                Array.Sort(ctors, (a, b) => a.GetParameters().Length.CompareTo(b.GetParameters().Length));
                foreach (ConstructorInfo c in ctors)
                {
                    try
                    {
                        return c.Invoke(Array.ConvertAll(c.GetParameters(), p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return RuntimeHelpers.GetUninitializedObject(t);
        }

        // Unity's serializer gives a new component empty strings, lists, arrays and [Serializable] objects where its
        // fields hold null.
        internal static void FillDefaults(object obj, int depth)
        {
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                Type t = f.FieldType;
                if (IsStub(f.DeclaringType) || f.GetValue(obj) != null || typeof(Object).IsAssignableFrom(t) || depth > 7)
                {
                    continue;
                }
                if (t == typeof(string))
                {
                    f.SetValue(obj, "");
                }
                else if (t.IsArray)
                {
                    f.SetValue(obj, Array.CreateInstance(t.GetElementType(), 0));
                }
                else if (!t.IsValueType)
                {
                    object v = New(t);
                    if (!(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
                    {
                        FillDefaults(v, depth + 1);
                    }
                    f.SetValue(obj, v);
                }
            }
        }

        internal static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            foreach (FieldInfo f in Fields(src.GetType()))
            {
                f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
            }
        }

        internal static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null || v is string)
            {
                return v;
            }
            if (v is Object o)
            {
                return map != null && map.TryGetValue(o, out object r) ? r : o;
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is Delegate || v is Type)
            {
                return v;
            }
            if (depth > 10)
            {
                return t.IsValueType ? v : null;
            }
            if (v is Array arr)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++)
                {
                    copy.SetValue(CopyValue(arr.GetValue(i), map, depth + 1), i);
                }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v)
                {
                    copy.Add(CopyValue(e, map, depth + 1));
                }
                return copy;
            }
            if (t.IsValueType && (IsStub(t) || t.Assembly == typeof(object).Assembly))
            {
                return v;
            }
            if (t.Assembly == typeof(object).Assembly || t.Namespace?.StartsWith("System") == true)
            {
                try
                {
                    return Activator.CreateInstance(t, v);
                }
                catch (Exception)
                {
                    return v;
                }
            }
            object n = New(t);
            CopyFields(v, n, map, depth + 1);
            return n;
        }
    }

    internal static class Cloner
    {
        internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (ReferenceEquals(original, null))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject srcRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (srcRoot == null)
            {
                // A non-GameObject asset is copied with MemberwiseClone here, so its
                // reference-type fields such as lists stay shared with the original. Unity's
                // Instantiate gives the copy its own serialized data.
                Object asset = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
                asset.NewId();
                asset.name = original.name + "(Clone)";
                return asset;
            }
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<(Component, Component)> pairs = new List<(Component, Component)>();
            GameObject copy = CloneTree(srcRoot, map, pairs);
            copy.name = srcRoot.name + "(Clone)";
            foreach ((Component s, Component d) in pairs)
            {
                Serial.CopyFields(s, d, map, 0);
            }
            Transform t = copy.transform;
            Vector3 worldPos = srcRoot.transform.position;
            Quaternion worldRot = srcRoot.transform.rotation;
            if (parent != null)
            {
                t.parentTransform = parent;
                parent.children.Add(t);
            }
            if (pos.HasValue)
            {
                t.position = pos.Value;
                t.rotation = rot.Value;
            }
            else if (parent == null || worldStays)
            {
                t.position = worldPos;
                t.rotation = worldRot;
            }
            if (copy.activeInHierarchy)
            {
                Registry.Activate(copy);
            }
            return (Object)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            GameObject dst = new GameObject(src.name, false, false);
            dst.SetActiveRaw(src.activeSelf);
            dst.layer = src.layer;
            dst.tag = src.tag;
            map[src] = dst;
            foreach (Component c in src.components)
            {
                if (c.destroyed)
                {
                    continue;
                }
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.gameObject = dst;
                if (c is Behaviour b)
                {
                    ((Behaviour)n).SetEnabledRaw(b.enabled);
                }
                dst.components.Add(n);
                map[c] = n;
                pairs.Add((c, n));
                Registry.Register(n);
            }
            foreach (Transform child in src.transform.children)
            {
                GameObject cc = CloneTree(child.gameObject, map, pairs);
                cc.transform.parentTransform = dst.transform;
                dst.transform.children.Add(cc.transform);
            }
            return dst;
        }
    }
}
