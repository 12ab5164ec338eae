// Stand-in for the Unity engine's scene object bookkeeping (Unity engine, not rebuilt): life-cycle order and destruction.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Registry
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<(Object obj, float due)> delayedDestroy = new List<(Object, float)>();
        internal static bool buildingTemplate;
        internal static bool deferAwake;

        internal static void Register(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                behaviours.Add(mb);
            }
        }

        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.destroyed || (deferAwake && !mb.awoken))
            {
                return;
            }
            if (!mb.awoken)
            {
                mb.awoken = true;
                Life.Awake(mb);
            }
            if (mb.enabled && !mb.enableCalled && !mb.destroyed && mb.gameObject.activeInHierarchy)
            {
                mb.enableCalled = true;
                Life.OnEnable(mb);
            }
        }

        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            if (go.isTemplate || go.destroyed)
            {
                return;
            }
            bool now = go.activeInHierarchy;
            if (!wasActive && now)
            {
                Activate(go);
            }
            else if (wasActive && !now)
            {
                Deactivate(go);
            }
        }

        internal static void Activate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (!go.activeInHierarchy)
                {
                    return;
                }
                Wake(c);
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf && go.activeInHierarchy)
                {
                    Activate(child.gameObject);
                }
            }
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.enableCalled)
                {
                    mb.enableCalled = false;
                    Life.OnDisable(mb);
                }
                if (c is MonoBehaviour m)
                {
                    Coroutines.StopAll(m);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    Deactivate(child.gameObject);
                }
            }
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            GameObject go = mb.gameObject;
            if (go == null || go.isTemplate || mb.destroyed || !mb.awoken || !go.activeInHierarchy)
            {
                return;
            }
            if (mb.enabled && !mb.enableCalled)
            {
                mb.enableCalled = true;
                Life.OnEnable(mb);
            }
            else if (!mb.enabled && mb.enableCalled)
            {
                mb.enableCalled = false;
                Life.OnDisable(mb);
            }
        }

        internal static void WakeDeferred()
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (!go.destroyed && go.activeInHierarchy)
                {
                    foreach (Component c in go.components.ToArray())
                    {
                        if (c is MonoBehaviour mb && !mb.awoken && go.activeInHierarchy)
                        {
                            Wake(mb);
                        }
                    }
                }
            }
        }

        internal static IEnumerable<Object> FindAll(Type type)
        {
            bool wantObjects = type.IsAssignableFrom(typeof(GameObject));
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy)
                {
                    continue;
                }
                if (wantObjects)
                {
                    yield return go;
                }
                foreach (Component c in go.components.ToArray())
                {
                    if (type.IsInstanceOfType(c) && !c.destroyed)
                    {
                        yield return c;
                    }
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                bool wasActive = go.activeInHierarchy && !go.isTemplate;
                if (wasActive)
                {
                    Deactivate(go);
                }
                if (go.destroyed)
                {
                    return;
                }
                go.transform.parentTransform?.children.Remove(go.transform);
                go.transform.parentTransform = null;
                DestroyTree(go);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.enableCalled)
                    {
                        mb.enableCalled = false;
                        Life.OnDisable(mb);
                    }
                    Coroutines.StopAll(mb);
                    if (mb.awoken)
                    {
                        Life.OnDestroy(mb);
                    }
                }
                c.destroyed = true;
                c.gameObject?.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    Coroutines.StopAll(mb);
                    if (mb.awoken)
                    {
                        Life.OnDestroy(mb);
                    }
                }
            }
            go.destroyed = true;
            foreach (Component c in go.components)
            {
                c.destroyed = true;
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                DestroyTree(child.gameObject);
            }
        }

        internal static void EndOfFrameDestroys()
        {
            for (int i = delayedDestroy.Count - 1; i >= 0; i--)
            {
                if (Time.time >= delayedDestroy[i].due || !Object.Alive(delayedDestroy[i].obj))
                {
                    pendingDestroy.Add(delayedDestroy[i].obj);
                    delayedDestroy.RemoveAt(i);
                }
            }
            for (int guard = 0; pendingDestroy.Count > 0 && guard < 100; guard++)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch)
                {
                    DestroyNow(o);
                }
            }
            Compact();
        }

        internal static void Compact()
        {
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        internal static void RunStarts()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                // An object already marked for destruction (e.g. a duplicate singleton removed in Awake) never starts.
                if (!mb.started && mb.enableCalled && !mb.destroyed && !pendingDestroy.Contains(mb) && !pendingDestroy.Contains(mb.gameObject))
                {
                    mb.started = true;
                    Life.Start(mb);
                }
            }
        }

        internal static void Tick(int kind)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.started && mb.enableCalled && !mb.destroyed)
                {
                    Life.Tick(mb, kind);
                }
            }
        }
    }
}
