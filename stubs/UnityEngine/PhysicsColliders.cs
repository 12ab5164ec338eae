// Stand-in for UnityEngine's colliders and CharacterController (Unity engine, not rebuilt): world shapes from the transform (rigidbodies move them in PhysicsBodies.cs).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // World shape of a collider: an oriented box (center, unit axes, half sizes) or a sphere.
    internal struct Shape
    {
        public Vector3 c, ax, ay, az, h;
        public bool sphere;
        public float r;

        public static Shape Box(Transform t, Vector3 center, Vector3 size, bool upright)
        {
            Vector3 ls = t.lossyScale;
            Quaternion q = upright ? Quaternion.identity : t.rotation;
            Shape s = new Shape();
            s.c = upright ? t.position + Vector3.Scale(center, ls) : t.TransformPoint(center);
            s.ax = q * Vector3.right;
            s.ay = q * Vector3.up;
            s.az = q * Vector3.forward;
            s.h = new Vector3(Math.Abs(size.x * ls.x), Math.Abs(size.y * ls.y), Math.Abs(size.z * ls.z)) * 0.5f;
            return s;
        }

        public Bounds Aabb()
        {
            if (sphere)
            {
                return new Bounds(c, new Vector3(r, r, r) * 2f);
            }
            Vector3 e = new Vector3(
                Math.Abs(ax.x) * h.x + Math.Abs(ay.x) * h.y + Math.Abs(az.x) * h.z,
                Math.Abs(ax.y) * h.x + Math.Abs(ay.y) * h.y + Math.Abs(az.y) * h.z,
                Math.Abs(ax.z) * h.x + Math.Abs(ay.z) * h.y + Math.Abs(az.z) * h.z);
            return new Bounds(c, e * 2f);
        }

        public Vector3 Local(Vector3 p)
        {
            Vector3 d = p - c;
            return new Vector3(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az));
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            if (sphere)
            {
                Vector3 d = p - c;
                return d.magnitude <= r ? p : c + d.normalized * r;
            }
            Vector3 l = Local(p);
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return c + ax * l.x + ay * l.y + az * l.z;
        }

        // Half size along unit axis l (a sphere stands as its bounding cube in the body step).
        private float Reach(Vector3 l)
        {
            if (sphere)
            {
                return r * (Math.Abs(l.x) + Math.Abs(l.y) + Math.Abs(l.z));
            }
            return Math.Abs(h.x * Vector3.Dot(ax, l)) + Math.Abs(h.y * Vector3.Dot(ay, l)) + Math.Abs(h.z * Vector3.Dot(az, l));
        }

        private Vector3 Axis(int i)
        {
            if (sphere)
            {
                return i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
            }
            return i == 0 ? ax : i == 1 ? ay : az;
        }

        // Separating axes: a moves by d against b (both grown by grow). True when they meet within the move: t is the
        // fraction of d at first touch and n the normal from b toward a; when they already overlap, t is 0, n points the
        // shortest way out and depth is how deep they overlap (0 when they meet later).
        public static bool Sweep(Shape a, Vector3 d, Shape b, float grow, out float t, out Vector3 n, out float depth)
        {
            t = 0f;
            n = Vector3.zero;
            depth = float.PositiveInfinity;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            Vector3 enterNormal = Vector3.zero, outNormal = Vector3.zero;
            for (int k = 0; k < 15; k++)
            {
                Vector3 l = k < 3 ? a.Axis(k) : k < 6 ? b.Axis(k - 3) : Vector3.Cross(a.Axis((k - 6) / 3), b.Axis((k - 6) % 3));
                if (l.sqrMagnitude < 1e-6f)
                {
                    continue;
                }
                l.Normalize();
                float p = Vector3.Dot(a.c - b.c, l), reach = a.Reach(l) + b.Reach(l) + grow, dl = Vector3.Dot(d, l);
                if (reach - Math.Abs(p) < depth)
                {
                    depth = reach - Math.Abs(p);
                    outNormal = p > 0f || (p == 0f && dl < 0f) ? l : -l;
                }
                if (Math.Abs(dl) < 1e-9f)
                {
                    if (Math.Abs(p) >= reach)
                    {
                        return false;
                    }
                    continue;
                }
                float t0 = (-reach - p) / dl, t1 = (reach - p) / dl;
                if (t0 > t1)
                {
                    float tmp = t0;
                    t0 = t1;
                    t1 = tmp;
                }
                if (t0 > enter)
                {
                    enter = t0;
                    enterNormal = dl > 0f ? -l : l;
                }
                exit = Math.Min(exit, t1);
                if (enter >= exit || exit <= 0f || enter > 1f)
                {
                    return false;
                }
            }
            if (depth > 0f)
            {
                n = outNormal;
                return true;
            }
            t = Math.Max(enter, 0f);
            n = enterNormal;
            depth = 0f;
            return true;
        }

        // Ray (dir normalized) against the shape grown by `grow`; a ray starting inside does not hit, as in Unity.
        public bool Cast(Vector3 o, Vector3 dir, float grow, float max, out float dist, out Vector3 normal)
        {
            dist = 0f;
            normal = Vector3.zero;
            if (sphere)
            {
                float rr = r + grow;
                Vector3 m = o - c;
                float b = Vector3.Dot(m, dir), cc = Vector3.Dot(m, m) - rr * rr;
                if (cc <= 0f)
                {
                    return false;
                }
                float disc = b * b - cc;
                if (b > 0f || disc < 0f)
                {
                    return false;
                }
                dist = -b - (float)Math.Sqrt(disc);
                normal = (o + dir * dist - c).normalized;
                return dist <= max;
            }
            Vector3 lo = Local(o);
            Vector3 ld = new Vector3(Vector3.Dot(dir, ax), Vector3.Dot(dir, ay), Vector3.Dot(dir, az));
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 1f;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                // A box grows by grow on every half size and keeps square corners, so a ball of
                // radius grow cast this way meets a box corner up to (√3 − 1)·grow sooner along
                // the diagonal than Unity's sphere cast, which rounds it.
                float hi = h[i] + grow, oi = lo[i], di = ld[i];
                if (Math.Abs(oi) > hi)
                {
                    inside = false;
                }
                if (Math.Abs(di) < 1e-9f)
                {
                    if (Math.Abs(oi) > hi)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                }
                if (t1 > tmin)
                {
                    tmin = t1;
                    axis = i;
                    sign = di > 0f ? -1f : 1f;
                }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax)
                {
                    return false;
                }
            }
            if (inside || axis < 0 || tmin < 0f || tmin > max)
            {
                return false;
            }
            dist = tmin;
            normal = (axis == 0 ? ax : axis == 1 ? ay : az) * sign;
            return true;
        }
    }

    public class Collider : Component
    {
        [NonSerialized] internal static readonly List<Collider> all = new List<Collider>();
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;

        public Collider()
        {
            all.Add(this);
        }

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public bool isTrigger
        {
            get { return m_IsTrigger; }
            set { m_IsTrigger = value; }
        }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        return rb;
                    }
                }
                return null;
            }
        }

        internal bool Live
        {
            get { return !destroyed && m_Enabled && gameObject != null && gameObject.InScene && gameObject.activeInHierarchy; }
        }

        internal virtual Shape GetShape()
        {
            return Shape.Box(transform, Vector3.zero, Vector3.one, false);
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; }
        }

        public Vector3 size
        {
            get { return m_Size; }
            set { m_Size = value; }
        }

        internal override Shape GetShape()
        {
            return Shape.Box(transform, m_Center, m_Size, false);
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; }
        }

        public float radius
        {
            get { return m_Radius; }
            set { m_Radius = value; }
        }

        internal override Shape GetShape()
        {
            Vector3 ls = transform.lossyScale;
            float s = Math.Max(Math.Abs(ls.x), Math.Max(Math.Abs(ls.y), Math.Abs(ls.z)));
            return new Shape { sphere = true, c = transform.TransformPoint(m_Center), r = m_Radius * s };
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;
        [SerializeField] private int m_Direction = 1;

        /// <summary>
        /// Stands as a box around the capsule, its length along m_Direction and two radii across,
        /// so its rounded ends and sides meet others with square edges, unlike Unity's capsule.
        /// </summary>
        internal override Shape GetShape()
        {
            Vector3 size = Vector3.one * (m_Radius * 2f);
            size[m_Direction] = Math.Max(m_Height, m_Radius * 2f);
            return Shape.Box(transform, m_Center, size, false);
        }
    }

    // The mesh is a placeholder: the collider stands as a box of the mesh's bounds given in the prefab data (m_Center/m_Size).
    public class MeshCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        internal override Shape GetShape()
        {
            return Shape.Box(transform, m_Center, m_Size, false);
        }
    }

    // Flat ground: x/z from the transform's corner over m_Size (the terrain data's size), surface at the transform's height, one unit thick.
    public class TerrainCollider : Collider
    {
        [SerializeField] private Vector3 m_Size = new Vector3(1000f, 0f, 1000f);

        internal override Shape GetShape()
        {
            Vector3 size = m_Size;
            Vector3 p = transform.position;
            return new Shape
            {
                c = new Vector3(p.x + size.x * 0.5f, p.y - 0.5f, p.z + size.z * 0.5f),
                ax = Vector3.right,
                ay = Vector3.up,
                az = Vector3.forward,
                h = new Vector3(size.x * 0.5f, 0.5f, size.z * 0.5f)
            };
        }
    }

    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }

    /// <summary>
    /// Gives only the collider, point and move direction; Unity's hit also reports the surface
    /// normal, the move length and the controller.
    /// </summary>
    public class ControllerColliderHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point, m_MoveDirection;

        public Collider collider => m_Collider;
        public Vector3 point => m_Point;
        public Vector3 moveDirection => m_MoveDirection;
    }

    // Upright capsule; Move slides along nothing: it stops at walls (taller than stepOffset), lands on ground, stops at ceilings.
    public class CharacterController : Collider
    {
        [SerializeField] private float m_Height = 2f;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_SlopeLimit = 45f;
        [SerializeField] private float m_StepOffset = 0.3f;
        [SerializeField] private float m_SkinWidth = 0.08f;
        [NonSerialized] private bool grounded;
        [NonSerialized] private Vector3 lastVelocity;
        [NonSerialized] private CollisionFlags flags;

        public float height
        {
            get { return m_Height; }
            set { m_Height = value; }
        }

        public float radius
        {
            get { return m_Radius; }
            set { m_Radius = value; }
        }

        /// <summary>
        /// Stored only: Move never reads it, unlike Unity, which refuses to climb slopes steeper
        /// than this.
        /// </summary>
        public float slopeLimit
        {
            get { return m_SlopeLimit; }
            set { m_SlopeLimit = value; }
        }

        public float stepOffset
        {
            get { return m_StepOffset; }
            set { m_StepOffset = value; }
        }

        public bool isGrounded => grounded;
        public Vector3 velocity => lastVelocity;
        public CollisionFlags collisionFlags => flags;

        private float Scale
        {
            get
            {
                Vector3 ls = transform.lossyScale;
                return Math.Max(Math.Abs(ls.x), Math.Max(Math.Abs(ls.y), Math.Abs(ls.z)));
            }
        }

        internal override Shape GetShape()
        {
            // The controller likewise is an upright box around its capsule, so it touches others
            // with square corners and flat sides, unlike Unity's rounded capsule.
            return Shape.Box(transform, m_Center, new Vector3(m_Radius * 2f, Math.Max(m_Height, m_Radius * 2f), m_Radius * 2f), true);
        }

        private bool Blocks(Collider c)
        {
            return c != this && !c.isTrigger && !c.transform.IsChildOf(transform)
                && !Physics.IgnoresPair(this, c, gameObject.layer, c.gameObject.layer);
        }

        public CollisionFlags Move(Vector3 motion)
        {
            flags = CollisionFlags.None;
            if (!enabled || !gameObject.activeInHierarchy)
            {
                return flags;
            }
            float s = Scale, r = m_Radius * s, half = Math.Max(m_Height * s * 0.5f, r), skin = m_SkinWidth;
            Vector3 start = transform.position, pos = start;
            Vector3 centerOffset = m_Center * s;
            Vector3 horiz = new Vector3(motion.x, 0f, motion.z);
            List<ControllerColliderHit> hits = new List<ControllerColliderHit>();
            if (horiz.sqrMagnitude > 1e-12f)
            {
                float len = horiz.magnitude;
                Vector3 dir = horiz / len;
                Vector3 low = pos + centerOffset + Vector3.up * (-half + r + m_StepOffset);
                // One sphere cast stands for the whole capsule sideways: with the defaults (height
                // 2, radius 0.5, stepOffset 0.3, scale 1) it covers from 0.3 to 1.3 above the
                // feet, so an obstacle between 1.3 and 2 does not stop the move, unlike Unity's
                // full capsule sweep.
                if (Physics.Cast(low, dir, r, len + skin, Physics.AllLayers, Blocks, out RaycastHit hit))
                {
                    len = Math.Max(0f, hit.distance - skin);
                    flags |= CollisionFlags.Sides;
                    hits.Add(NewHit(hit, motion.normalized));
                }
                pos += dir * len;
            }
            // Vertical: a sphere a little narrower than the capsule is cast from its middle; `reach` is how far its centre
            // travels before the capsule's end touches.
            Vector3 mid = pos + centerOffset;
            float rs = r * 0.95f, reach = half - rs;
            Vector3 vdir = motion.y > 0f ? Vector3.up : Vector3.down;
            float along = Math.Abs(motion.y);
            if (Physics.Cast(mid, vdir, rs, reach + along + skin, Physics.AllLayers, Blocks, out RaycastHit vhit))
            {
                pos += vdir * (vhit.distance - reach);
                if (motion.y > 0f)
                {
                    pos.y = Math.Max(pos.y, mid.y - centerOffset.y);
                    flags |= CollisionFlags.Above;
                }
                else
                {
                    flags |= CollisionFlags.Below;
                }
                hits.Add(NewHit(vhit, motion.normalized));
            }
            else
            {
                pos.y += motion.y;
            }
            transform.position = pos;
            grounded = (flags & CollisionFlags.Below) != 0;
            float dt = Time.deltaTime;
            lastVelocity = dt > 0f ? (pos - start) / dt : Vector3.zero;
            foreach (ControllerColliderHit h in hits)
            {
                gameObject.SendMessage("OnControllerColliderHit", h, SendMessageOptions.DontRequireReceiver);
            }
            return flags;
        }

        private ControllerColliderHit NewHit(RaycastHit hit, Vector3 dir)
        {
            return new ControllerColliderHit { m_Collider = hit.collider, m_Point = hit.point, m_MoveDirection = dir };
        }
    }
}
