// Stand-in for UnityEngine's Object, GameObject and Component (Unity engine, not rebuilt): plain object model in memory.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every object in memory. Object supplies instance IDs and Unity's null rule, under
    /// which a destroyed object equals null and converts to false. GameObject holds its component
    /// list with the Transform first, and Component and Behaviour pass lookups to their owner.
    /// Scene objects are registered with Registry, while templates stay out of it and are never
    /// active in the hierarchy.
    /// </summary>
    public class Object
    {
        [NonSerialized] internal bool destroyed;
        private static int nextId;
        [NonSerialized] private int instanceId = ++nextId;
        [NonSerialized] private string objectName;

        public virtual string name
        {
            // A destroyed object still gives its name here; Unity throws
            // MissingReferenceException.
            get { return objectName ?? ""; }
            set { objectName = value; }
        }

        internal void NewId()
        {
            instanceId = ++nextId;
        }

        /// <summary>
        /// Internal here; Unity's GetInstanceID is public.
        /// </summary>
        internal int GetInstanceID()
        {
            return instanceId;
        }

        internal static bool Alive(Object o)
        {
            return !ReferenceEquals(o, null) && !o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !Alive(a), bNull = !Alive(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return Alive(o);
        }

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return !Alive(this);
            }
            return other is Object o && this == o;
        }

        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(this);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Instantiate(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Instantiate(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent, true, position, rotation);
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        internal static bool IsAsset(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null && go.isTemplate)
            {
                Debug.LogError("Destroying assets is not permitted to avoid data loss.");
                return true;
            }
            return false;
        }

        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj) || IsAsset(obj))
            {
                return;
            }
            if (t <= 0f)
            {
                Registry.pendingDestroy.Add(obj);
            }
            else
            {
                Registry.delayedDestroy.Add((obj, Time.time + t));
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsAsset(obj))
            {
                Registry.DestroyNow(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // For a child, this marks its root to be kept. Unity only warns that DontDestroyOnLoad
            // works for root GameObjects and does not keep the child.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (Alive(go))
            {
                Transform t = go.transform;
                while (t.parentTransform != null)
                {
                    t = t.parentTransform;
                }
                t.gameObject.keepOnLoad = true;
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Registry.FindAll(typeof(T)))
            {
                return (T)o;
            }
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object o in Registry.FindAll(typeof(T)))
            {
                list.Add((T)o);
            }
            return list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool isTemplate;
        [NonSerialized] internal bool keepOnLoad;
        [NonSerialized] private bool active = true;
        [NonSerialized] private int layerIndex;
        [NonSerialized] private string tagName = "Untagged";

        public GameObject(string name) : this(name, Registry.buildingTemplate, true)
        {
        }

        internal GameObject(string name, bool template, bool withTransform)
        {
            this.name = name;
            isTemplate = template;
            if (withTransform)
            {
                components.Add(new Transform { gameObject = this });
            }
            if (!isTemplate)
            {
                Registry.objects.Add(this);
            }
        }

        public Transform transform
        {
            get { return components.Count > 0 ? (Transform)components[0] : null; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public int layer
        {
            get { return layerIndex; }
            set
            {
                if (value < 0 || value > 31)
                {
                    Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                    return;
                }
                layerIndex = value;
            }
        }

        public string tag
        {
            get { return tagName; }
            set
            {
                // An undefined tag is logged and still stored here; Unity throws a UnityException
                // and keeps the old tag.
                if (Array.IndexOf(ProjectSettings.tags, value) < 0)
                {
                    Debug.LogError("Tag: " + value + " is not defined.");
                }
                tagName = value ?? "Untagged";
            }
        }

        public bool activeSelf
        {
            get { return active; }
        }

        // A prefab asset is in no scene, so it is never active in the hierarchy (as in Unity).
        public bool activeInHierarchy
        {
            get { return !isTemplate && ActiveChain; }
        }

        private bool ActiveChain
        {
            get
            {
                if (destroyed)
                {
                    return false;
                }
                for (Transform t = transform; t != null; t = t.parentTransform)
                {
                    if (!t.gameObject.active)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        internal bool InScene
        {
            get { return !isTemplate && !destroyed; }
        }

        public void SetActive(bool value)
        {
            if (active == value || destroyed)
            {
                return;
            }
            bool was = activeInHierarchy;
            active = value;
            Registry.ActivationChanged(this, was);
        }

        internal void SetActiveRaw(bool value)
        {
            active = value;
        }

        public static GameObject Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                foreach (GameObject go in Registry.objects.ToArray())
                {
                    if (go.transform.parentTransform == null && go.name == first && go.activeInHierarchy)
                    {
                        Transform found = slash < 0 ? go.transform : go.transform.Find(path.Substring(slash + 1));
                        if (found != null && found.gameObject.activeInHierarchy)
                        {
                            return found.gameObject;
                        }
                    }
                }
                return null;
            }
            foreach (GameObject go in Registry.objects)
            {
                if (!go.destroyed && go.name == name && go.activeInHierarchy)
                {
                    return go;
                }
            }
            return null;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            if (destroyed)
            {
                return null;
            }
            foreach (RequireComponent req in (RequireComponent[])Attribute.GetCustomAttributes(type, typeof(RequireComponent), true))
            {
                // Only m_Type0 is read, so a second or third type named in RequireComponent is not
                // added here, unlike Unity.
                Type t = req.m_Type0;
                if (t != null && t != type && !t.IsAbstract && GetComponent(t) == null)
                {
                    AddComponent(t);
                }
            }
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform))
                {
                    Transform old = transform;
                    RectTransform rt = new RectTransform { gameObject = this };
                    rt.TakeOver(old);
                    components[0] = rt;
                    old.destroyed = true;
                    return rt;
                }
                return transform;
            }
            // DisallowMultipleComponent is not checked, so a second copy of such a component is
            // added here; Unity refuses it and logs an error.
            Component c = (Component)Activator.CreateInstance(type, true);
            Serial.FillDefaults(c, 0);
            c.gameObject = this;
            components.Add(c);
            if (!isTemplate)
            {
                Registry.Register(c);
                if (activeInHierarchy && !Registry.deferAwake)
                {
                    Registry.Wake(c);
                }
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    return t;
                }
            }
            return default(T);
        }

        internal Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        internal void Collect<T>(List<T> list, bool children, bool includeInactive)
        {
            if (!includeInactive && !ActiveChain)
            {
                return;
            }
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    list.Add(t);
                }
            }
            if (children)
            {
                foreach (Transform child in transform.children.ToArray())
                {
                    child.gameObject.Collect(list, true, includeInactive);
                }
            }
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            Collect(list, false, true);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            List<T> list = new List<T>();
            Collect(list, true, false);
            return list.Count > 0 ? list[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(list, true, includeInactive);
            return list.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parentTransform)
            {
                if (t.gameObject.activeInHierarchy || isTemplate)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default(T);
        }

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            if (!activeInHierarchy)
            {
                return;
            }
            bool received = false;
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    received |= Life.Send(mb, methodName, value);
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver! (" + name + ")");
            }
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject
        {
            get { return owner; }
            internal set { owner = value; }
        }

        public Transform transform
        {
            get { return owner?.transform; }
        }

        public override string name
        {
            get { return owner != null ? owner.name : base.name; }
            set
            {
                if (owner != null)
                {
                    owner.name = value;
                }
            }
        }

        public string tag
        {
            get { return owner.tag; }
            set { owner.tag = value; }
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return owner.GetComponents<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return owner.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return owner.GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return owner.GetComponentInParent<T>();
        }

    }

    public class Behaviour : Component
    {
        [NonSerialized] private bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value)
                {
                    return;
                }
                isEnabled = value;
                if (this is MonoBehaviour mb)
                {
                    Registry.EnabledChanged(mb);
                }
            }
        }

        internal void SetEnabledRaw(bool value)
        {
            isEnabled = value;
        }

        public bool isActiveAndEnabled
        {
            get { return isEnabled && owner != null && owner.activeInHierarchy; }
        }
    }
}
