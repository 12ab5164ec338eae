// Stand-in for UnityEngine's MonoBehaviour and coroutines (Unity engine, not rebuilt): life-cycle messages called by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;
        [NonSerialized] internal bool enableCalled;
        [NonSerialized] internal Action updateCall;
        [NonSerialized] internal Action fixedUpdateCall;
        [NonSerialized] internal Action lateUpdateCall;
        [NonSerialized] internal bool callsMade;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                return null;
            }
            if (destroyed || owner == null || !owner.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(this, routine);
            Coroutines.running.Add(c);
            Coroutines.Step(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this)
            {
                routine.done = true;
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in Coroutines.running)
            {
                if (c.owner == this && c.root == routine)
                {
                    c.done = true;
                }
            }
        }

        /// <summary>
        /// When the timer is due, Coroutines.RunInvokes resolves the name through Life.Call, which
        /// also accepts a method with one parameter and passes it null. Unity's Invoke calls only
        /// parameterless methods.
        /// </summary>
        public void Invoke(string methodName, float time)
        {
            Coroutines.invokes.Add(new Coroutines.InvokeTimer { owner = this, method = methodName, due = Time.time + time, repeat = -1f });
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            Coroutines.invokes.Add(new Coroutines.InvokeTimer { owner = this, method = methodName, due = Time.time + time, repeat = repeatRate });
        }

    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float until = -1f;

        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0f)
                {
                    until = Time.unscaledTime + waitTime;
                }
                if (Time.unscaledTime < until)
                {
                    return true;
                }
                until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return !predicate(); }
        }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return predicate(); }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal object waitFor;
        internal int waitFrame;
        internal int waitFixed;
        internal bool waitInEnd;
        internal float waitUntil;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            stack.Push(routine);
        }
    }

    internal static class Coroutines
    {
        internal class InvokeTimer
        {
            internal MonoBehaviour owner;
            internal string method;
            internal float due;
            internal float repeat;
        }

        internal static readonly List<Coroutine> running = new List<Coroutine>();
        internal static readonly List<InvokeTimer> invokes = new List<InvokeTimer>();

        internal static void StopAll(MonoBehaviour mb)
        {
            foreach (Coroutine c in running)
            {
                if (c.owner == (object)mb)
                {
                    c.done = true;
                }
            }
        }

        internal static void Step(Coroutine c)
        {
            while (!c.done)
            {
                if (c.stack.Count == 0)
                {
                    c.done = true;
                    foreach (Coroutine waiter in running.ToArray())
                    {
                        if (!waiter.done && waiter.waitFor == c && Object.Alive(waiter.owner))
                        {
                            Step(waiter);
                        }
                    }
                    return;
                }
                IEnumerator top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Life.Report(e);
                    c.done = true;
                    return;
                }
                if (!moved)
                {
                    c.stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction))
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.waitFor = y;
                c.waitFrame = EngineLoop.frame;
                c.waitFixed = EngineLoop.fixedStep;
                c.waitInEnd = EngineLoop.inEndOfFrame;
                if (y is WaitForSeconds w)
                {
                    c.waitUntil = Time.time + w.seconds;
                }
                return;
            }
        }

        // phase: 0 = after Update, 1 = end of frame, 2 = after FixedUpdate
        internal static void Resume(int phase)
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done)
                {
                    continue;
                }
                if (!Object.Alive(c.owner) || !c.owner.gameObject.activeInHierarchy)
                {
                    c.done = true;
                    continue;
                }
                if (Ready(c, phase))
                {
                    Step(c);
                }
            }
            running.RemoveAll(c => c.done);
        }

        private static bool Ready(Coroutine c, int phase)
        {
            object w = c.waitFor;
            if (w is WaitForEndOfFrame)
            {
                return phase == 1 && (c.waitFrame < EngineLoop.frame || !c.waitInEnd);
            }
            if (w is WaitForFixedUpdate)
            {
                return phase == 2 && c.waitFixed < EngineLoop.fixedStep;
            }
            if (phase != 0 || c.waitFrame >= EngineLoop.frame)
            {
                return false;
            }
            switch (w)
            {
                case WaitForSeconds _:
                    return Time.time >= c.waitUntil;
                case CustomYieldInstruction cy:
                    try
                    {
                        return !cy.keepWaiting;
                    }
                    catch (Exception e)
                    {
                        Life.Report(e);
                        c.done = true;
                        return false;
                    }
                case Coroutine other:
                    return other.done;
                case AsyncOperation op:
                    return op.isDone;
                default:
                    return true;
            }
        }

        internal static void RunInvokes()
        {
            foreach (InvokeTimer t in invokes.ToArray())
            {
                if (!Object.Alive(t.owner))
                {
                    invokes.Remove(t);
                    continue;
                }
                if (Time.time < t.due || !invokes.Contains(t))
                {
                    continue;
                }
                if (t.repeat > 0f)
                {
                    t.due += t.repeat;
                }
                else
                {
                    invokes.Remove(t);
                }
                Life.Call(t.owner, t.method);
            }
        }
    }

    internal static class Life
    {
        private sealed class Info
        {
            internal MethodInfo awake, start, update, fixedUpdate, lateUpdate, onEnable, onDisable, onDestroy;
        }

        private static readonly Dictionary<Type, Info> infos = new Dictionary<Type, Info>();
        private static readonly Dictionary<(Type, string), MethodInfo> byName = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, bool oneParam)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && !m.IsGenericMethodDefinition && (m.GetParameters().Length == 0 || (oneParam && m.GetParameters().Length == 1)))
                    {
                        return m;
                    }
                }
            }
            return null;
        }

        private static Info Get(Type type)
        {
            if (!infos.TryGetValue(type, out Info info))
            {
                info = new Info
                {
                    awake = Find(type, "Awake", false),
                    start = Find(type, "Start", false),
                    update = Find(type, "Update", false),
                    fixedUpdate = Find(type, "FixedUpdate", false),
                    lateUpdate = Find(type, "LateUpdate", false),
                    onEnable = Find(type, "OnEnable", false),
                    onDisable = Find(type, "OnDisable", false),
                    onDestroy = Find(type, "OnDestroy", false)
                };
                infos[type] = info;
            }
            return info;
        }

        internal static void Report(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
            {
                e = e.InnerException;
            }
            if (EngineLoop.Exceptions.Count < 1000)
            {
                EngineLoop.Exceptions.Add(e);
            }
            Debug.LogException(e);
        }

        private static void Invoke(MonoBehaviour mb, MethodInfo m, object[] args = null)
        {
            if (m == null)
            {
                return;
            }
            try
            {
                object r = m.Invoke(mb, args);
                if (r is IEnumerator routine && mb.isActiveAndEnabled)
                {
                    mb.StartCoroutine(routine);
                }
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        private static Action MakeCall(MonoBehaviour mb, MethodInfo m)
        {
            if (m == null)
            {
                return null;
            }
            if (m.ReturnType == typeof(void))
            {
                return (Action)Delegate.CreateDelegate(typeof(Action), mb, m);
            }
            return () => m.Invoke(mb, null);
        }

        internal static void Awake(MonoBehaviour mb)
        {
            Invoke(mb, Get(mb.GetType()).awake);
        }

        internal static void Start(MonoBehaviour mb)
        {
            Invoke(mb, Get(mb.GetType()).start);
        }

        internal static void OnEnable(MonoBehaviour mb)
        {
            Invoke(mb, Get(mb.GetType()).onEnable);
        }

        internal static void OnDisable(MonoBehaviour mb)
        {
            Invoke(mb, Get(mb.GetType()).onDisable);
        }

        internal static void OnDestroy(MonoBehaviour mb)
        {
            Invoke(mb, Get(mb.GetType()).onDestroy);
        }

        // kind: 0 Update, 1 FixedUpdate, 2 LateUpdate
        internal static void Tick(MonoBehaviour mb, int kind)
        {
            if (!mb.callsMade)
            {
                Info info = Get(mb.GetType());
                mb.updateCall = MakeCall(mb, info.update);
                mb.fixedUpdateCall = MakeCall(mb, info.fixedUpdate);
                mb.lateUpdateCall = MakeCall(mb, info.lateUpdate);
                mb.callsMade = true;
            }
            Action a = kind == 0 ? mb.updateCall : kind == 1 ? mb.fixedUpdateCall : mb.lateUpdateCall;
            if (a == null)
            {
                return;
            }
            try
            {
                a();
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        internal static bool Send(MonoBehaviour mb, string method, object value)
        {
            Type type = mb.GetType();
            if (!byName.TryGetValue((type, method), out MethodInfo m))
            {
                m = Find(type, method, true);
                byName[(type, method)] = m;
            }
            if (m == null)
            {
                return false;
            }
            Invoke(mb, m, m.GetParameters().Length == 1 ? new[] { value } : null);
            return true;
        }

        internal static void Call(MonoBehaviour mb, string method)
        {
            if (!Send(mb, method, null))
            {
                Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + method + " couldn't be called.");
            }
        }
    }
}
