// Stand-in for UnityEngine's Rigidbody and joints (Unity engine, not rebuilt): bodies move by their velocity each fixed step.
// Each fixed step (Dynamics.Step, from the player loop) a non-kinematic body takes the forces added since the last step (by
// ForceMode), gravity where useGravity, drag and angular drag; it turns by its angular velocity (not into a static or kinematic
// collider; a dynamic body in the way is pushed aside) and moves by its velocity, stopping at the surface of any non-trigger
// collider of another body or object that it would enter: the velocity into that surface is lost and the rest kept, with no
// bounce and no friction model.
// A body that starts inside such a collider is pushed out at up to 10 m/s (Unity's default). The pairs that met keep their
// relative velocity for the collision messages (Physics.StepTriggers). There are no joint dynamics: a body with a joint, or
// named by one as its connected body, is held where it is. No stacking solver: bodies move one after another.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous,
        ContinuousDynamic,
        ContinuousSpeculative
    }

    public class Rigidbody : Component
    {
        [SerializeField] private float m_Mass = 1f;
        [SerializeField] private float m_Drag;
        [SerializeField] private float m_AngularDrag = 0.05f;
        [SerializeField] private bool m_UseGravity = true;
        [SerializeField] private bool m_IsKinematic;
        [SerializeField] private RigidbodyInterpolation m_Interpolate;
        [SerializeField] private CollisionDetectionMode m_CollisionDetection;
        [NonSerialized] internal static readonly List<Rigidbody> all = new List<Rigidbody>();
        [NonSerialized] internal Vector3 linear, angular, addedLinear, addedAngular;
        [NonSerialized] private Vector3? com;
        [NonSerialized] private float maxAngular = 7f;
        [NonSerialized] private int iterations = Physics.defaultSolverIterations;

        public Rigidbody()
        {
            all.Add(this);
        }

        public Vector3 velocity
        {
            get { return linear; }
            set { linear = value; }
        }

        public Vector3 angularVelocity
        {
            get { return angular; }
            set { angular = value; }
        }

        public float mass
        {
            get { return m_Mass; }
            set { m_Mass = Math.Max(value, 1e-7f); }
        }

        public float drag
        {
            get { return m_Drag; }
            set { m_Drag = value; }
        }

        public float angularDrag
        {
            get { return m_AngularDrag; }
            set { m_AngularDrag = value; }
        }

        public bool useGravity
        {
            get { return m_UseGravity; }
            set { m_UseGravity = value; }
        }

        public bool isKinematic
        {
            get { return m_IsKinematic; }
            set { m_IsKinematic = value; }
        }

        /// <summary>
        /// Stored only: the body step ignores interpolation and sweeps every move whatever
        /// detection mode is set, so Unity's discrete and continuous modes behave alike here.
        /// </summary>
        public RigidbodyInterpolation interpolation
        {
            get { return m_Interpolate; }
            set { m_Interpolate = value; }
        }

        public CollisionDetectionMode collisionDetectionMode
        {
            get { return m_CollisionDetection; }
            set { m_CollisionDetection = value; }
        }

        public Vector3 centerOfMass
        {
            // With no value set this gives the local origin, where Unity works the centre of mass
            // out from the attached colliders.
            get { return com ?? Vector3.zero; }
            set { com = value; }
        }

        public float maxAngularVelocity
        {
            get { return maxAngular; }
            set { maxAngular = value; }
        }

        /// <summary>
        /// Stored only; the body step has no iterative solver that reads it.
        /// </summary>
        public int solverIterations
        {
            get { return iterations; }
            set { iterations = value; }
        }

        /// <summary>
        /// Reads and writes the transform at once, where Unity's setter changes the body's pose and
        /// the transform follows after the next physics step.
        /// </summary>
        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public void ResetCenterOfMass()
        {
            com = null;
        }

        /// <summary>
        /// Empty body: this stub keeps no sleep state, so every live, free dynamic body is moved
        /// each fixed step anyway.
        /// </summary>
        public void WakeUp()
        {
        }

        /// <summary>
        /// Sets the transform's rotation straight away, with no interpolation, whatever
        /// interpolation is set.
        /// </summary>
        public void MoveRotation(Quaternion rot)
        {
            transform.rotation = rot;
        }

        // The change of velocity a force gives in one fixed step, as Unity's solver would apply it.
        private Vector3 Change(Vector3 f, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force:
                    return f * (Time.fixedDeltaTime / m_Mass);
                case ForceMode.Acceleration:
                    return f * Time.fixedDeltaTime;
                case ForceMode.Impulse:
                    return f / m_Mass;
                default:
                    return f;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!m_IsKinematic)
            {
                addedLinear += Change(force, mode);
            }
        }

        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            AddForce(transform.TransformDirection(force), mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (!m_IsKinematic)
            {
                // Torque is scaled by mass alone, where Unity divides it by the inertia tensor: a
                // torque of (0, 2, 0) in Force mode with mass 1 and fixedDeltaTime 0.02 adds (0,
                // 0.04, 0) rad/s, whatever the body's size or shape.
                addedAngular += Change(torque, mode);
            }
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            AddTorque(transform.TransformDirection(torque), mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - transform.TransformPoint(centerOfMass), force), mode);
        }
    }

    // The body step (stand-in only): called by the player loop once per fixed step, before the collision messages.
    internal static class Dynamics
    {
        internal const float ContactOffset = 0.01f;
        private const float Slop = 0.005f, MaxDepenetration = 10f;

        // Collider pairs that met this step: the moving body's collider, the other, the mover's velocity relative to the
        // other before they met, the normal from the other toward the mover and the point where they met.
        internal static readonly Dictionary<long, Impact> impacts = new Dictionary<long, Impact>();

        internal struct Impact
        {
            public Collider mover, other;
            public Vector3 relative, normal, point;
        }

        private sealed class Part
        {
            public Collider c;
            public Rigidbody rb;
            public Shape s;
            public Vector3 min, max;

            public void Refresh()
            {
                s = c.GetShape();
                Bounds b = s.Aabb();
                min = b.min;
                max = b.max;
            }
        }

        private static bool Live(Component c)
        {
            return !c.destroyed && c.gameObject != null && c.gameObject.InScene && c.gameObject.activeInHierarchy;
        }

        // Destroyed, or part of a prefab template (which never comes into the scene): leaves the registry.
        private static bool Gone(Component c)
        {
            return c.destroyed || (c.gameObject != null && c.gameObject.isTemplate);
        }

        internal static void Step(float dt)
        {
            impacts.Clear();
            List<Part> parts = new List<Part>();
            foreach (Collider c in Physics.Live(new List<Collider>()))
            {
                if (!c.isTrigger)
                {
                    Part p = new Part { c = c, rb = c.attachedRigidbody };
                    p.Refresh();
                    parts.Add(p);
                }
            }
            HashSet<Rigidbody> held = new HashSet<Rigidbody>();
            Joint.all.RemoveAll(Gone);
            foreach (Joint j in Joint.all)
            {
                if (Live(j))
                {
                    held.Add(j.GetComponent<Rigidbody>());
                    held.Add(j.connectedBody);
                }
            }
            Rigidbody.all.RemoveAll(Gone);
            foreach (Rigidbody rb in Rigidbody.all.ToArray())
            {
                if (!Live(rb) || rb.isKinematic || held.Contains(rb))
                {
                    if (!rb.isKinematic && Live(rb))
                    {
                        // A held body has both velocities zeroed each step, so a velocity set on a
                        // jointed body reads back as zero after the next fixed step; forces added
                        // to any body skipped here are dropped too.
                        rb.linear = rb.angular = Vector3.zero;
                    }
                    rb.addedLinear = rb.addedAngular = Vector3.zero;
                    continue;
                }
                Move(rb, parts, dt);
            }
        }

        private static void Move(Rigidbody rb, List<Part> parts, float dt)
        {
            Vector3 v = rb.linear + rb.addedLinear, w = rb.angular + rb.addedAngular;
            rb.addedLinear = rb.addedAngular = Vector3.zero;
            if (rb.useGravity)
            {
                v += Physics.gravity * dt;
            }
            v *= Math.Max(0f, 1f - rb.drag * dt);
            w = Vector3.ClampMagnitude(w * Math.Max(0f, 1f - rb.angularDrag * dt), rb.maxAngularVelocity);
            Transform t = rb.transform;
            List<Part> own = parts.FindAll(p => ReferenceEquals(p.rb, rb));
            List<Part> near = new List<Part>();
            if (own.Count > 0)
            {
                float reach = (v.magnitude + w.magnitude) * dt * 2f + MaxDepenetration * dt + 1f;
                Vector3 lo = own[0].min, hi = own[0].max;
                foreach (Part p in own)
                {
                    lo = Vector3.Min(lo, p.min);
                    hi = Vector3.Max(hi, p.max);
                }
                lo -= Vector3.one * reach;
                hi += Vector3.one * reach;
                near = parts.FindAll(p => !ReferenceEquals(p.rb, rb) && p.min.x <= hi.x && p.max.x >= lo.x && p.min.y <= hi.y
                    && p.max.y >= lo.y && p.min.z <= hi.z && p.max.z >= lo.z);
            }
            if (w.sqrMagnitude > 1e-12f)
            {
                // Turning that would push the body deeper into a static or kinematic collider is refused, and the spin is
                // lost; a dynamic body in the way is pushed aside, out of the turned body and at least as fast as its surface.
                List<Part> solid = near.FindAll(p => p.rb == null || p.rb.isKinematic), loose = near.FindAll(p => !solid.Contains(p));
                Vector3 pos = t.position;
                Quaternion rot = t.rotation;
                float before = Deepest(own, solid, out _, out _);
                Quaternion q = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized);
                Vector3 pivot = t.TransformPoint(rb.centerOfMass);
                t.rotation = q * rot;
                t.position = pivot + q * (pos - pivot);
                Refresh(own);
                if (Deepest(own, solid, out _, out _) > Math.Max(before, Slop))
                {
                    t.rotation = rot;
                    t.position = pos;
                    Refresh(own);
                    w = Vector3.zero;
                }
                for (int k = 0; k < 4 && w != Vector3.zero; k++)
                {
                    float depth = Deepest(own, loose, out Vector3 n, out Part other);
                    if (depth <= Slop)
                    {
                        break;
                    }
                    other.rb.transform.position -= n * depth;
                    float push = Vector3.Dot(Vector3.Cross(w, pivot - other.s.c), n) - Vector3.Dot(other.rb.linear, -n);
                    if (push > 0f)
                    {
                        other.rb.linear -= n * push;
                    }
                    Refresh(parts.FindAll(p => ReferenceEquals(p.rb, other.rb)));
                }
            }
            float budget = MaxDepenetration * dt;
            for (int k = 0; k < 4 && budget > 0f; k++)
            {
                float depth = Deepest(own, near, out Vector3 n, out Part other);
                if (depth <= Slop)
                {
                    break;
                }
                t.position += n * Math.Min(depth, budget);
                budget -= depth;
                Refresh(own);
                v = Blocked(v, n, other, out _);
            }
            Vector3 motion = v * dt;
            for (int k = 0; k < 4 && motion.sqrMagnitude > 1e-14f; k++)
            {
                float first = 1f;
                Vector3 normal = Vector3.zero;
                Part mover = null, hit = null;
                foreach (Part a in own)
                {
                    Vector3 lo = Vector3.Min(a.min, a.min + motion) - Vector3.one * ContactOffset;
                    Vector3 hi = Vector3.Max(a.max, a.max + motion) + Vector3.one * ContactOffset;
                    foreach (Part b in near)
                    {
                        if (b.min.x > hi.x || b.max.x < lo.x || b.min.y > hi.y || b.max.y < lo.y || b.min.z > hi.z || b.max.z < lo.z
                            || Physics.IgnoresPair(a.c, b.c, a.c.gameObject.layer, b.c.gameObject.layer))
                        {
                            continue;
                        }
                        // ContactOffset only widens the candidate box; the sweep itself uses the
                        // exact shapes with no growth, so a body stops flush against the surface.
                        if (Shape.Sweep(a.s, motion, b.s, 0f, out float at, out Vector3 an, out float _) && Vector3.Dot(motion, an) < 0f
                            && (hit == null || at < first))
                        {
                            first = at;
                            normal = an;
                            mover = a;
                            hit = b;
                        }
                    }
                }
                t.position += motion * first;
                Refresh(own);
                if (hit == null)
                {
                    break;
                }
                long key = Physics.Key(mover.c, hit.c);
                Vector3 vo = Velocity(hit);
                v = Blocked(v, normal, hit, out Vector3 relative);
                // Only the first meeting of a collider pair in a step is recorded; later slides
                // against the same pair in that step leave its relative velocity and point
                // unchanged.
                if (!impacts.ContainsKey(key))
                {
                    impacts[key] = new Impact { mover = mover.c, other = hit.c, relative = relative, normal = normal, point = hit.s.ClosestPoint(mover.s.c) };
                }
                // The rest of the step slides along the surface (the other body's own motion is its own to make).
                motion = (v - vo) * dt * (1f - first);
                float into = Vector3.Dot(motion, normal);
                if (into < 0f)
                {
                    motion -= normal * into;
                }
            }
            rb.linear = v;
            rb.angular = w;
        }

        private static Vector3 Velocity(Part other)
        {
            // Kinematic bodies count as at rest even while their transform is being moved, so
            // their motion adds nothing to the relative velocity or to the slide.
            return other.rb != null && !other.rb.isKinematic ? other.rb.linear : Vector3.zero;
        }

        // The velocity left after meeting a surface with normal n: none into it, the rest kept (no friction model).
        private static Vector3 Blocked(Vector3 v, Vector3 n, Part other, out Vector3 relative)
        {
            Vector3 vo = Velocity(other);
            relative = v - vo;
            float vn = Vector3.Dot(relative, n);
            if (vn >= 0f)
            {
                return v;
            }
            return v - n * vn;
        }

        private static float Deepest(List<Part> own, List<Part> near, out Vector3 normal, out Part other)
        {
            float deepest = 0f;
            normal = Vector3.zero;
            other = null;
            foreach (Part a in own)
            {
                foreach (Part b in near)
                {
                    if (b.min.x >= a.max.x || b.max.x <= a.min.x || b.min.y >= a.max.y || b.max.y <= a.min.y || b.min.z >= a.max.z || b.max.z <= a.min.z
                        || Physics.IgnoresPair(a.c, b.c, a.c.gameObject.layer, b.c.gameObject.layer))
                    {
                        continue;
                    }
                    if (Shape.Sweep(a.s, Vector3.zero, b.s, 0f, out _, out Vector3 n, out float depth) && depth > deepest)
                    {
                        deepest = depth;
                        normal = n;
                        other = b;
                    }
                }
            }
            return deepest;
        }

        private static void Refresh(List<Part> own)
        {
            foreach (Part p in own)
            {
                p.Refresh();
            }
        }
    }

    public struct JointSpring
    {
        public float spring;
        public float damper;
        public float targetPosition;
    }

    public enum ConfigurableJointMotion
    {
        Locked,
        Limited,
        Free
    }

    public enum JointProjectionMode
    {
        None,
        PositionAndRotation,
        PositionOnly
    }

    public class Joint : Component
    {
        [NonSerialized] internal static readonly List<Joint> all = new List<Joint>();

        [SerializeField] private Rigidbody m_ConnectedBody;
        [SerializeField] private Vector3 m_ConnectedAnchor;
        [SerializeField] private float m_BreakForce = float.PositiveInfinity;
        [SerializeField] private float m_BreakTorque = float.PositiveInfinity;
        [SerializeField] private float m_MassScale = 1f;

        public Joint()
        {
            all.Add(this);
        }

        public Rigidbody connectedBody
        {
            get { return m_ConnectedBody; }
            set { m_ConnectedBody = value; }
        }

        public Vector3 connectedAnchor
        {
            get { return m_ConnectedAnchor; }
            set { m_ConnectedAnchor = value; }
        }

        /// <summary>
        /// Stored only: the joint never breaks, whatever force it bears, and no OnJointBreak
        /// message is sent, unlike Unity.
        /// </summary>
        public float breakForce
        {
            get { return m_BreakForce; }
            set { m_BreakForce = value; }
        }

        public float breakTorque
        {
            get { return m_BreakTorque; }
            set { m_BreakTorque = value; }
        }

        public float massScale
        {
            get { return m_MassScale; }
            set { m_MassScale = value; }
        }
    }

    public class FixedJoint : Joint
    {
    }

    public class HingeJoint : Joint
    {
        [SerializeField] private JointSpring m_Spring;

        public JointSpring spring
        {
            get { return m_Spring; }
            set { m_Spring = value; }
        }
    }

    public class SpringJoint : Joint
    {
        [SerializeField] private float m_Tolerance = 0.025f;

        public float tolerance
        {
            get { return m_Tolerance; }
            set { m_Tolerance = value; }
        }
    }

    /// <summary>
    /// Even with every motion Free, both bodies stay held in place, as for any other joint.
    /// </summary>
    public class ConfigurableJoint : Joint
    {
        [SerializeField] private ConfigurableJointMotion m_XMotion = ConfigurableJointMotion.Free;
        [SerializeField] private ConfigurableJointMotion m_YMotion = ConfigurableJointMotion.Free;
        [SerializeField] private ConfigurableJointMotion m_ZMotion = ConfigurableJointMotion.Free;
        [SerializeField] private ConfigurableJointMotion m_AngularXMotion = ConfigurableJointMotion.Free;
        [SerializeField] private ConfigurableJointMotion m_AngularYMotion = ConfigurableJointMotion.Free;
        [SerializeField] private ConfigurableJointMotion m_AngularZMotion = ConfigurableJointMotion.Free;
        [SerializeField] private JointProjectionMode m_ProjectionMode;
        [SerializeField] private float m_ProjectionDistance = 0.1f;
        [SerializeField] private float m_ProjectionAngle = 180f;

        public ConfigurableJointMotion xMotion
        {
            get { return m_XMotion; }
            set { m_XMotion = value; }
        }

        public ConfigurableJointMotion yMotion
        {
            get { return m_YMotion; }
            set { m_YMotion = value; }
        }

        public ConfigurableJointMotion zMotion
        {
            get { return m_ZMotion; }
            set { m_ZMotion = value; }
        }

        public ConfigurableJointMotion angularXMotion
        {
            get { return m_AngularXMotion; }
            set { m_AngularXMotion = value; }
        }

        public ConfigurableJointMotion angularYMotion
        {
            get { return m_AngularYMotion; }
            set { m_AngularYMotion = value; }
        }

        public ConfigurableJointMotion angularZMotion
        {
            get { return m_AngularZMotion; }
            set { m_AngularZMotion = value; }
        }

        public JointProjectionMode projectionMode
        {
            get { return m_ProjectionMode; }
            set { m_ProjectionMode = value; }
        }

        public float projectionDistance
        {
            get { return m_ProjectionDistance; }
            set { m_ProjectionDistance = value; }
        }

        public float projectionAngle
        {
            get { return m_ProjectionAngle; }
            set { m_ProjectionAngle = value; }
        }
    }
}
