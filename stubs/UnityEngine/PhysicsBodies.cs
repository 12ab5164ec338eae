// Stand-in for UnityEngine's Rigidbody and joints (Unity engine, not rebuilt): they keep what they are given; no forces are simulated.
using System;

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
        [NonSerialized] private Vector3 linear, angular;
        [NonSerialized] private Vector3? com;
        [NonSerialized] private float maxAngular = 7f;
        [NonSerialized] private int iterations = Physics.defaultSolverIterations;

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
            get { return com ?? Vector3.zero; }
            set { com = value; }
        }

        public float maxAngularVelocity
        {
            get { return maxAngular; }
            set { maxAngular = value; }
        }

        public int solverIterations
        {
            get { return iterations; }
            set { iterations = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public void ResetCenterOfMass()
        {
            com = null;
        }

        public void WakeUp()
        {
        }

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
                linear += Change(force, mode);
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
                angular = Vector3.ClampMagnitude(angular + Change(torque, mode), maxAngular);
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
        [SerializeField] private Rigidbody m_ConnectedBody;
        [SerializeField] private Vector3 m_ConnectedAnchor;
        [SerializeField] private float m_BreakForce = float.PositiveInfinity;
        [SerializeField] private float m_BreakTorque = float.PositiveInfinity;
        [SerializeField] private float m_MassScale = 1f;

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
