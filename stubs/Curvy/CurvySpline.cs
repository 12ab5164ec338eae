// Stand-in for Curvy's CurvySpline (FluffyUnderware Curvy splines, not rebuilt): control points, interpolation, arc length by sampling, queries.
using System.Collections.Generic;
using UnityEngine;

namespace FluffyUnderware.Curvy
{
    public enum CurvyInterpolation { Linear, CatmullRom, Bezier, TCB }

    public enum CurvyOrientation { None, Static, Dynamic }

    public enum CurvyBezierModeEnum { None }

    public class CurvySpline : MonoBehaviour
    {
        [SerializeField] CurvyInterpolation m_Interpolation = CurvyInterpolation.CatmullRom;
        [SerializeField] CurvyOrientation m_Orientation = CurvyOrientation.Dynamic;
        [SerializeField] bool m_Closed;
        [SerializeField] bool m_AutoEndTangents = true;
        [SerializeField] int m_CacheDensity = 50;

        List<CurvySplineSegment> cps;
        bool dirty = true;
        int settingsKey = -1;
        Vector3[] pos = new Vector3[0];
        Quaternion[] rot = new Quaternion[0];
        Vector3[] hIn = new Vector3[0];
        Vector3[] hOut = new Vector3[0];
        int[] segA = new int[0];
        int samples;
        Vector3[][] segPts = new Vector3[0][];
        float[][] segDist = new float[0][];
        float[] segStart = new float[1];
        float length;

        public CurvyInterpolation Interpolation { get { return m_Interpolation; } set { m_Interpolation = value; } }
        public List<CurvySplineSegment> ControlPointsList
        {
            get
            {
                bool valid = cps != null;
                for (int i = 0; valid && i < cps.Count; i++)
                {
                    valid = cps[i] != null && !cps[i].removed && cps[i].transform.parent == transform;
                }
                if (!valid)
                {
                    cps = new List<CurvySplineSegment>();
                    for (int i = 0; i < transform.childCount; i++)
                    {
                        CurvySplineSegment s = transform.GetChild(i).GetComponent<CurvySplineSegment>();
                        if (s != null && !s.removed)
                        {
                            cps.Add(s);
                        }
                    }
                    dirty = true;
                }
                return cps;
            }
        }

        public int ControlPointCount { get { return ControlPointsList.Count; } }
        public float Length { get { EnsureCache(); return length; } }

        public static CurvySpline Create()
        {
            return new GameObject("Curvy Spline").AddComponent<CurvySpline>();
        }

        public CurvySplineSegment Add(Vector3 position, Space space = Space.Self)
        {
            List<CurvySplineSegment> list = ControlPointsList;
            GameObject go = new GameObject("CP" + list.Count.ToString("D4"));
            go.transform.SetParent(transform, false);
            if (space == Space.World)
            {
                go.transform.position = position;
            }
            else
            {
                go.transform.localPosition = position;
            }
            CurvySplineSegment seg = go.AddComponent<CurvySplineSegment>();
            list.Add(seg);
            dirty = true;
            return seg;
        }

        /// <summary>
        /// skipRefreshingAndEvents is ignored here, since this stub has no events and rebuilds on
        /// the next query; in Curvy, passing false refreshes the spline and raises its control
        /// point events at once.
        /// </summary>
        public void Delete(CurvySplineSegment controlPoint, bool skipRefreshingAndEvents = true)
        {
            if (controlPoint == null || !ControlPointsList.Remove(controlPoint))
            {
                return;
            }
            controlPoint.removed = true;
            Destroy(controlPoint.gameObject);
            dirty = true;
        }

        Vector3 Interpolate(float tf, Space space)
        {
            EnsureCache();
            int seg;
            float f = Locate(tf, out seg);
            return ToSpace(seg < 0 ? Single() : Eval(seg, f), space, true);
        }

        public Vector3 InterpolateByDistance(float distance, Space space = Space.Self)
        {
            return Interpolate(DistanceToTF(distance), space);
        }

        /// <summary>
        /// This takes the same path as InterpolateByDistance in this stub. In Curvy the Fast
        /// variants read a cached approximation while the plain ones evaluate the curve, so Curvy's
        /// two can differ slightly where these two cannot.
        /// </summary>
        public Vector3 InterpolateByDistanceFast(float distance, Space space = Space.Self)
        {
            return Interpolate(DistanceToTF(distance), space);
        }

        Vector3 GetTangent(float tf, Space space)
        {
            EnsureCache();
            int seg;
            float f = Locate(tf, out seg);
            return ToSpace(seg < 0 ? Vector3.forward : Tangent(seg, f), space, false);
        }

        public Vector3 GetTangentFast(float tf, Space space = Space.Self)
        {
            return GetTangent(tf, space);
        }

        public Vector3 GetTangentByDistanceFast(float distance, Space space = Space.Self)
        {
            return GetTangent(DistanceToTF(distance), space);
        }

        public Vector3 GetOrientationUpFast(float tf, Space space = Space.Self)
        {
            EnsureCache();
            int seg;
            float f = Locate(tf, out seg);
            if (seg < 0)
            {
                return ToSpace(pos.Length > 0 ? rot[0] * Vector3.up : Vector3.up, space, false);
            }
            Vector3 t = Tangent(seg, f);
            Vector3 up = m_Orientation == CurvyOrientation.None ? Vector3.up : Quaternion.Slerp(rot[segA[seg]], rot[Next(segA[seg])], f) * Vector3.up;
            Vector3 o = up - Vector3.Dot(up, t) * t;
            if (o.sqrMagnitude < 1e-8f)
            {
                o = Vector3.Cross(t, Mathf.Abs(t.y) < 0.9f ? Vector3.up : Vector3.right);
                o = Vector3.Cross(o, t);
            }
            return ToSpace(o.normalized, space, false);
        }

        public float TFToDistance(float tf)
        {
            EnsureCache();
            int seg;
            float f = Locate(tf, out seg);
            if (seg < 0)
            {
                return 0f;
            }
            float x = f * samples;
            int k = Mathf.Min((int)x, samples - 1);
            return segStart[seg] + Mathf.Lerp(segDist[seg][k], segDist[seg][k + 1], x - k);
        }

        public float DistanceToTF(float distance)
        {
            EnsureCache();
            int n = segA.Length;
            if (n == 0 || length <= 0f)
            {
                return 0f;
            }
            distance = m_Closed ? Mathf.Repeat(distance, length) : Mathf.Clamp(distance, 0f, length);
            int seg = 0;
            while (seg < n - 1 && distance > segStart[seg + 1])
            {
                seg++;
            }
            float d = distance - segStart[seg];
            float[] table = segDist[seg];
            int lo = 0, hi = samples;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (table[mid] < d)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            float span = table[hi] - table[lo];
            float f = (lo + (span > 0f ? Mathf.Clamp01((d - table[lo]) / span) : 0f)) / samples;
            return (seg + f) / n;
        }

        public float GetNearestPointTF(Vector3 position, Space space = Space.Self)
        {
            EnsureCache();
            if (space == Space.World)
            {
                position = transform.InverseTransformPoint(position);
            }
            float best = float.MaxValue, bestTF = 0f;
            for (int s = 0; s < segA.Length; s++)
            {
                Vector3[] p = segPts[s];
                for (int k = 0; k < samples; k++)
                {
                    Vector3 ab = p[k + 1] - p[k];
                    float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - p[k], ab) / ab.sqrMagnitude) : 0f;
                    float d = (p[k] + ab * t - position).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        bestTF = (s + (k + t) / samples) / segA.Length;
                    }
                }
            }
            return bestTF;
        }

        Vector3 ToSpace(Vector3 v, Space space, bool point)
        {
            if (space != Space.World)
            {
                return v;
            }
            return point ? transform.TransformPoint(v) : transform.TransformDirection(v);
        }

        Vector3 Single()
        {
            return pos.Length > 0 ? pos[0] : Vector3.zero;
        }

        int Next(int i)
        {
            return (i + 1) % pos.Length;
        }

        float Locate(float tf, out int seg)
        {
            int n = segA.Length;
            if (n == 0)
            {
                seg = -1;
                return 0f;
            }
            tf = m_Closed ? Mathf.Repeat(tf, 1f) : Mathf.Clamp01(tf);
            float x = tf * n;
            seg = Mathf.Min((int)x, n - 1);
            return x - seg;
        }

        Vector3 Neighbour(int i, int dir)
        {
            int n = pos.Length;
            int j = i + dir;
            if (m_Closed)
            {
                return pos[(j + n) % n];
            }
            if (j >= 0 && j < n)
            {
                return pos[j];
            }
            return 2f * pos[i] - pos[i - dir];
        }

        Vector3 Eval(int seg, float f)
        {
            int a = segA[seg], b = Next(a);
            Vector3 p1 = pos[a], p2 = pos[b];
            switch (m_Interpolation)
            {
                case CurvyInterpolation.Linear:
                    return Vector3.LerpUnclamped(p1, p2, f);
                case CurvyInterpolation.Bezier:
                    Vector3 c1 = p1 + hOut[a], c2 = p2 + hIn[b];
                    float u = 1f - f;
                    return u * u * u * p1 + 3f * u * u * f * c1 + 3f * u * f * f * c2 + f * f * f * p2;
                // TCB falls through to Catmull-Rom here, so no tension, continuity or bias is
                // applied, unlike Curvy's TCB interpolation.
                default:
                    Vector3 p0 = Neighbour(a, -1), p3 = Neighbour(b, 1);
                    return 0.5f * (2f * p1 + (p2 - p0) * f + (2f * p0 - 5f * p1 + 4f * p2 - p3) * (f * f) + (3f * p1 - p0 - 3f * p2 + p3) * (f * f * f));
            }
        }

        Vector3 Tangent(int seg, float f)
        {
            const float h = 0.001f;
            Vector3 d = Eval(seg, Mathf.Min(f + h, 1f)) - Eval(seg, Mathf.Max(f - h, 0f));
            if (d.sqrMagnitude < 1e-12f)
            {
                d = Eval(seg, 1f) - Eval(seg, 0f);
            }
            return d.sqrMagnitude < 1e-12f ? Vector3.forward : d.normalized;
        }

        void EnsureCache()
        {
            List<CurvySplineSegment> list = ControlPointsList;
            int n = list.Count;
            bool changed = dirty;
            if (pos.Length != n)
            {
                pos = new Vector3[n];
                rot = new Quaternion[n];
                hIn = new Vector3[n];
                hOut = new Vector3[n];
                changed = true;
            }
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            for (int i = 0; i < n; i++)
            {
                Transform t = list[i].transform;
                Vector3 p = transform.InverseTransformPoint(t.position);
                Quaternion r = inv * t.rotation;
                changed |= p != pos[i] || r != rot[i];
                pos[i] = p;
                rot[i] = r;
            }
            if (m_Interpolation == CurvyInterpolation.Bezier)
            {
                for (int i = 0; i < n; i++)
                {
                    if (list[i].AutoHandles)
                    {
                        Vector3 prev = i > 0 || m_Closed ? pos[(i - 1 + n) % n] : pos[i];
                        Vector3 next = i < n - 1 || m_Closed ? pos[(i + 1) % n] : pos[i];
                        Vector3 dir = (next - prev).normalized;
                        list[i].HandleIn = -dir * (pos[i] - prev).magnitude * 0.39f;
                        list[i].HandleOut = dir * (next - pos[i]).magnitude * 0.39f;
                    }
                }
            }
            for (int i = 0; i < n; i++)
            {
                changed |= list[i].HandleIn != hIn[i] || list[i].HandleOut != hOut[i];
                hIn[i] = list[i].HandleIn;
                hOut[i] = list[i].HandleOut;
            }
            int key = (int)m_Interpolation | (int)m_Orientation << 3 | (m_Closed ? 32 : 0) | (m_AutoEndTangents ? 64 : 0) | m_CacheDensity << 8;
            if (!changed && key == settingsKey)
            {
                return;
            }
            settingsKey = key;
            dirty = false;
            Rebuild();
        }

        void Rebuild()
        {
            int n = pos.Length;
            bool tangentEnds = !m_Closed && !m_AutoEndTangents && n >= 4 && (m_Interpolation == CurvyInterpolation.CatmullRom || m_Interpolation == CurvyInterpolation.TCB);
            int first = tangentEnds ? 1 : 0;
            int count = n < 2 ? 0 : m_Closed ? n : n - 1 - 2 * first;
            segA = new int[count];
            segPts = new Vector3[count][];
            segDist = new float[count][];
            segStart = new float[count + 1];
            samples = Mathf.Max(8, m_CacheDensity);
            for (int s = 0; s < count; s++)
            {
                segA[s] = first + s;
                segPts[s] = new Vector3[samples + 1];
                segDist[s] = new float[samples + 1];
                for (int k = 0; k <= samples; k++)
                {
                    segPts[s][k] = Eval(s, (float)k / samples);
                    segDist[s][k] = k == 0 ? 0f : segDist[s][k - 1] + Vector3.Distance(segPts[s][k - 1], segPts[s][k]);
                }
                segStart[s + 1] = segStart[s] + segDist[s][samples];
            }
            length = segStart[count];
        }
    }
}
