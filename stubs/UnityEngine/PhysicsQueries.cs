// Stand-in for UnityEngine's Physics queries, RaycastHit and Collision (Unity engine, not rebuilt): answered from collider shapes; bodies move in PhysicsBodies.cs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;

        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;

        public Transform transform
        {
            get
            {
                Rigidbody rb = rigidbody;
                return rb != null ? rb.transform : m_Collider != null ? m_Collider.transform : null;
            }
        }
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal;
        internal Collider m_This;

        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public Collider thisCollider => m_This;
    }

    public class Collision
    {
        internal Collider m_Collider;
        internal Rigidbody m_Rigidbody;
        internal Vector3 m_RelativeVelocity;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];

        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Rigidbody;
        public Transform transform => m_Rigidbody != null ? m_Rigidbody.transform : m_Collider.transform;
        public GameObject gameObject => m_Rigidbody != null ? m_Rigidbody.gameObject : m_Collider.gameObject;
        public Vector3 relativeVelocity => m_RelativeVelocity;
        public ContactPoint[] contacts => m_Contacts;
        public int contactCount => m_Contacts.Length;

        public ContactPoint GetContact(int index)
        {
            return m_Contacts[index];
        }
    }

    public static class Physics
    {
        internal const int DefaultRaycastLayers = -5;
        internal const int AllLayers = -1;

        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static int defaultSolverIterations = 6;
        internal static bool queriesHitTriggers = true;

        private static readonly int[] layerIgnores = new int[32];
        private static readonly HashSet<long> ignoredPairs = new HashSet<long>();
        private static readonly List<Collider> buffer = new List<Collider>();
        private static Dictionary<long, Contact> contacts = new Dictionary<long, Contact>();

        private sealed class Contact
        {
            public Collider a, b;
            public bool trigger;
            public Vector3 point, normal, relative;
        }

        private struct Entry
        {
            public Collider c;
            public Vector3 min, max;
            public Rigidbody rb;
            public bool body, dynamic;
        }

        internal static long Key(Collider a, Collider b)
        {
            long x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x << 32) | (uint)y : (y << 32) | (uint)x;
        }

        // Enabled colliders of active scene objects; destroyed ones and those of prefab templates leave the registry here.
        internal static List<Collider> Live(List<Collider> into)
        {
            into.Clear();
            List<Collider> all = Collider.all;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                Collider c = all[i];
                if (c.destroyed || ReferenceEquals(c.gameObject, null) || c.gameObject.destroyed || c.gameObject.isTemplate)
                {
                    all[i] = all[all.Count - 1];
                    all.RemoveAt(all.Count - 1);
                }
                else if (c.Live)
                {
                    into.Add(c);
                }
            }
            return into;
        }

        private static bool Accept(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (((1 << c.gameObject.layer) & layerMask) == 0)
            {
                return false;
            }
            return !c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        }

        internal static bool IgnoresPair(Collider a, Collider b, int layerA, int layerB)
        {
            return (layerIgnores[layerA] & (1 << layerB)) != 0 || ignoredPairs.Contains(Key(a, b));
        }

        private static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, Func<Collider, bool> filter)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f)
            {
                return hits;
            }
            Vector3 dir = direction / len;
            foreach (Collider c in Live(buffer))
            {
                if (!Accept(c, layerMask, q) || (filter != null && !filter(c)))
                {
                    continue;
                }
                if (c.GetShape().Cast(origin, dir, radius, maxDistance, out float d, out Vector3 n))
                {
                    hits.Add(new RaycastHit { m_Point = origin + dir * d - n * radius, m_Normal = n, m_Distance = d, m_Collider = c });
                }
            }
            hits.Sort((x, y) => x.m_Distance.CompareTo(y.m_Distance));
            return hits;
        }

        internal static bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, Func<Collider, bool> filter, out RaycastHit hitInfo)
        {
            List<RaycastHit> hits = CastAll(origin, direction, radius, maxDistance, layerMask, QueryTriggerInteraction.Ignore, filter);
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, null).Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, null);
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>
        /// Hits come back sorted nearest first here, because CastAll sorts them by distance, while
        /// Unity gives RaycastAll results in no guaranteed order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, null).ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = CastAll(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, null);
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Live(buffer))
            {
                if (Accept(c, layerMask, queryTriggerInteraction) && (c.GetShape().ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null)
            {
                return;
            }
            if (ignore)
            {
                ignoredPairs.Add(Key(collider1, collider2));
            }
            else
            {
                ignoredPairs.Remove(Key(collider1, collider2));
            }
        }

        /// <summary>
        /// Layers are used as indexes into a 32-entry array with no range check here, so a first
        /// layer of 32 or more throws IndexOutOfRangeException, while Unity rejects layers outside
        /// 0 to 31 with an error message.
        /// </summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore)
            {
                layerIgnores[layer1] |= 1 << layer2;
                layerIgnores[layer2] |= 1 << layer1;
            }
            else
            {
                layerIgnores[layer1] &= ~(1 << layer2);
                layerIgnores[layer2] &= ~(1 << layer1);
            }
        }

        // Forgets contacts, ignored pairs and layer settings (for tests, with EngineLoop.Reset).
        internal static void Reset()
        {
            contacts.Clear();
            ignoredPairs.Clear();
            Array.Clear(layerIgnores, 0, layerIgnores.Length);
            gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitTriggers = true;
        }

        // Called by the player loop once per fixed step, after the bodies moved: trigger messages while shapes overlap (faces
        // that only touch, within float rounding, don't), collision messages while a non-kinematic body's collider touches
        // another non-trigger collider (within Unity's contact offset, so a body resting on the ground stays in contact).
        internal static void StepTriggers()
        {
            List<Entry> list = new List<Entry>();
            foreach (Collider c in Live(new List<Collider>()))
            {
                Bounds bb = c.GetShape().Aabb();
                Rigidbody rb = c.attachedRigidbody;
                list.Add(new Entry { c = c, min = bb.min, max = bb.max, rb = rb, body = rb != null || c is CharacterController, dynamic = rb != null && !rb.isKinematic });
            }
            list.Sort((x, y) => x.min.x.CompareTo(y.min.x));
            Dictionary<long, Contact> now = new Dictionary<long, Contact>();
            const float near = Dynamics.ContactOffset, touch = 1e-4f;
            for (int i = 0; i < list.Count; i++)
            {
                Entry a = list[i];
                for (int j = i + 1; j < list.Count && list[j].min.x < a.max.x + near; j++)
                {
                    Entry b = list[j];
                    bool trigger = a.c.isTrigger || b.c.isTrigger;
                    float grow = trigger ? -touch : near;
                    if (!(a.body || b.body) || b.min.x >= a.max.x + grow || b.min.y >= a.max.y + grow || b.max.y <= a.min.y - grow
                        || b.min.z >= a.max.z + grow || b.max.z <= a.min.z - grow)
                    {
                        continue;
                    }
                    if ((a.rb != null && ReferenceEquals(a.rb, b.rb)) || (!trigger && !(a.dynamic || b.dynamic))
                        || IgnoresPair(a.c, b.c, a.c.gameObject.layer, b.c.gameObject.layer))
                    {
                        continue;
                    }
                    if (!Shape.Sweep(a.c.GetShape(), Vector3.zero, b.c.GetShape(), grow, out _, out Vector3 normal, out _))
                    {
                        continue;
                    }
                    // The single contact point is the centre of the box where the two bounding
                    // boxes overlap. For example, boxes spanning x 0 to 2 and x 1 to 3 give x 1.5.
                    // Unity instead reports one or more points taken from the real shapes where
                    // they touch.
                    Vector3 lo = Vector3.Max(a.min, b.min), hi = Vector3.Min(a.max, b.max);
                    long key = Key(a.c, b.c);
                    Vector3 relative = (a.rb != null ? a.rb.velocity : Vector3.zero) - (b.rb != null ? b.rb.velocity : Vector3.zero);
                    if (Dynamics.impacts.TryGetValue(key, out Dynamics.Impact met))
                    {
                        relative = ReferenceEquals(met.mover, a.c) ? met.relative : -met.relative;
                    }
                    now[key] = new Contact
                    {
                        a = a.c,
                        b = b.c,
                        trigger = trigger,
                        point = (lo + hi) * 0.5f,
                        normal = normal,
                        relative = relative
                    };
                }
            }
            // A pair that met during the step is in contact even if the bodies came apart again by its end.
            foreach (KeyValuePair<long, Dynamics.Impact> kv in Dynamics.impacts)
            {
                Dynamics.Impact met = kv.Value;
                if (!now.ContainsKey(kv.Key) && met.mover.Live && met.other.Live)
                {
                    now[kv.Key] = new Contact { a = met.mover, b = met.other, point = met.point, normal = met.normal, relative = met.relative };
                }
            }
            Dictionary<long, Contact> before = contacts;
            contacts = now;
            foreach (KeyValuePair<long, Contact> kv in now)
            {
                if (before.TryGetValue(kv.Key, out Contact old) && old.trigger == kv.Value.trigger)
                {
                    Notify(kv.Value, "Stay");
                    continue;
                }
                if (old != null)
                {
                    Notify(old, "Exit");
                }
                Notify(kv.Value, "Enter");
            }
            foreach (KeyValuePair<long, Contact> kv in before)
            {
                if (!now.ContainsKey(kv.Key))
                {
                    Notify(kv.Value, "Exit");
                }
            }
        }

        private static void Notify(Contact k, string phase)
        {
            if (k.a == null || k.b == null)
            {
                return;
            }
            Deliver(k.a, k, phase, true);
            Deliver(k.b, k, phase, false);
        }

        private static void Deliver(Collider self, Contact k, string phase, bool first)
        {
            Collider other = first ? k.b : k.a;
            object arg = other;
            if (!k.trigger)
            {
                Collision col = new Collision { m_Collider = other, m_Rigidbody = other.attachedRigidbody, m_RelativeVelocity = first ? k.relative : -k.relative };
                if (phase != "Exit")
                {
                    col.m_Contacts = new[] { new ContactPoint { m_Point = k.point, m_Normal = first ? k.normal : -k.normal, m_This = self } };
                }
                arg = col;
            }
            string message = (k.trigger ? "OnTrigger" : "OnCollision") + phase;
            GameObject go = self.gameObject;
            if (go != null)
            {
                go.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            }
            Rigidbody rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != go)
            {
                rb.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            }
        }
    }
}
