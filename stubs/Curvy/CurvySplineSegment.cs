// Stand-in for Curvy's CurvySplineSegment (FluffyUnderware Curvy splines, not rebuilt): a control point whose transform is its position, with Bezier handles.
using UnityEngine;

namespace FluffyUnderware.Curvy
{
    public class CurvySplineSegment : MonoBehaviour
    {
        [SerializeField] bool m_AutoHandles = true;
        [SerializeField] Vector3 m_HandleIn = new Vector3(-1f, 0f, 0f);
        [SerializeField] Vector3 m_HandleOut = new Vector3(1f, 0f, 0f);

        internal bool removed;

        public bool AutoHandles { get { return m_AutoHandles; } set { m_AutoHandles = value; } }
        public Vector3 HandleIn { get { return m_HandleIn; } set { m_HandleIn = value; } }
        public Vector3 HandleOut { get { return m_HandleOut; } set { m_HandleOut = value; } }

        public Vector3 HandleInPosition
        {
            get { return ToWorld(m_HandleIn); }
            set { m_HandleIn = FromWorld(value); }
        }

        public Vector3 HandleOutPosition
        {
            get { return ToWorld(m_HandleOut); }
            set { m_HandleOut = FromWorld(value); }
        }

        public void SetPosition(Vector3 value)
        {
            transform.position = value;
        }

        /// <summary>
        /// mode is ignored, so only this handle changes; in Curvy a mode other than None also
        /// adjusts the opposite handle to keep its direction or length in step.
        /// </summary>
        public void SetBezierHandleIn(Vector3 position, Space space = Space.Self, CurvyBezierModeEnum mode = CurvyBezierModeEnum.None)
        {
            if (space == Space.World)
            {
                HandleInPosition = position;
            }
            else
            {
                m_HandleIn = position;
            }
        }

        public void SetBezierHandleOut(Vector3 position, Space space = Space.Self, CurvyBezierModeEnum mode = CurvyBezierModeEnum.None)
        {
            if (space == Space.World)
            {
                HandleOutPosition = position;
            }
            else
            {
                m_HandleOut = position;
            }
        }

        Vector3 ToWorld(Vector3 handle)
        {
            Transform space = transform.parent;
            return space != null ? space.TransformPoint(space.InverseTransformPoint(transform.position) + handle) : transform.position + handle;
        }

        Vector3 FromWorld(Vector3 world)
        {
            Transform space = transform.parent;
            return space != null ? space.InverseTransformPoint(world) - space.InverseTransformPoint(transform.position) : world - transform.position;
        }
    }
}
