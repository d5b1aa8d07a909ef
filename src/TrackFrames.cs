/*
 * Caches per-curve arc-length tables and sampled up vectors for a SplineContainer's spline, so
 * that position and orientation can be looked up by distance along the track. Sync compares each
 * curve's knots with the cached ones and rebuilds only the curves that changed. When anything
 * changed, it bumps the version counters and recomputes the running start distances. Query methods
 * see spline edits only after Sync runs. CurveAt maps a track distance to a curve and a local
 * distance, and FrameOnCurve turns that into a position, unit tangent and right and up axes. Up is
 * interpolated from normals that ComputeNormals transports by double reflection and twists to meet
 * the end knot's rotation.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

namespace BrameNix.CoasterCreator
{
    [ExecuteAlways]
    [RequireComponent(typeof(SplineContainer))]
    public class TrackFrames : MonoBehaviour
    {
        /// <summary>
        /// A position with axes at a point on the track. Offset(0.5f, 0) gives the point half a
        /// unit along right from position.
        /// </summary>
        public struct Frame
        {
            public Vector3 position;
            public Vector3 forward;
            public Vector3 right;
            public Vector3 up;

            public Vector3 Offset(float x, float y) => position + right * x + up * y;
        }

        // Per-curve data, rebuilt whenever that curve changes.
        class Curve
        {
            public BezierKnot start;
            public BezierKnot end;
            /// <summary>
            /// False on a new Curve, so the knot comparison in Sync can't skip a curve that was
            /// never built.
            /// </summary>
            public bool valid;

            public BezierCurve bezier;

            // Arc-length table along the curve.
            public readonly DistanceToInterpolation[] lengths = new DistanceToInterpolation[k_LengthResolution];
            public float length;

            // Normals for evenly spaced times along the curve.
            public readonly float3[] normals = new float3[k_Normals];

            /// <summary>
            /// Incremented on every rebuild, so callers can detect through CurveVersion that this
            /// curve's data changed.
            /// </summary>
            public int version;
        }

        const int k_LengthResolution = 30;
        const int k_Normals = 16;

        readonly List<Curve> m_Curves = new List<Curve>();
        /// <summary>
        /// Distance from the track start to each curve's start, in m_Curves order and
        /// non-decreasing, which CurveAt's binary search relies on.
        /// </summary>
        readonly List<float> m_Starts = new List<float>();

        SplineContainer m_Container;
        float m_Length;
        bool m_Closed;
        /// <summary>
        /// Bumped when any curve rebuilds or when the curve count or closedness changes.
        /// </summary>
        int m_Version;

        // One curve per pair of adjacent knots; a closed spline adds one joining its last knot to its first.
        public int CurveCount => m_Curves.Count;
        public float Length => m_Length;
        public bool Closed => m_Closed;
        public int Version => m_Version;
        public float CurveStart(int curve) => m_Starts[curve];
        public float CurveLength(int curve) => m_Curves[curve].length;
        public int CurveVersion(int curve) => m_Curves[curve].version;

        void OnEnable() => m_Container = GetComponent<SplineContainer>();

        public void Sync()
        {
            if (m_Container == null)
                m_Container = GetComponent<SplineContainer>();
            var spline = m_Container.Spline;

            // Four knots give 3 curves when open and 4 when closed. Fewer than 2 knots give none.
            var curves = spline.Count < 2 ? 0 : spline.Closed ? spline.Count : spline.Count - 1;
            // Compared before m_Closed is overwritten on the next line.
            var changed = curves != m_Curves.Count || spline.Closed != m_Closed;
            m_Closed = spline.Closed;

            while (m_Curves.Count > curves)
                m_Curves.RemoveAt(m_Curves.Count - 1);
            while (m_Curves.Count < curves)
                m_Curves.Add(new Curve());

            for (var i = 0; i < curves; i++)
            {
                var data = m_Curves[i];
                var start = spline[i];
                // The modulo wraps only for the closing curve of a closed spline.
                var end = spline[(i + 1) % spline.Count];

                // A curve whose knots match the cached ones skips the length and normal rebuild.
                if (data.valid && data.start.Equals(start) && data.end.Equals(end))
                    continue;

                data.start = start;
                data.end = end;
                data.valid = true;
                data.bezier = spline.GetCurve(i);

                CurveUtility.CalculateCurveLengths(data.bezier, data.lengths);
                // The last table entry holds the curve's total length.
                data.length = data.lengths[k_LengthResolution - 1].Distance;

                ComputeNormals(data);
                data.version++;
                changed = true;
            }

            if (!changed)
                return;

            m_Version++;
            m_Starts.Clear();

            m_Length = 0;
            foreach (var data in m_Curves)
            {
                m_Starts.Add(m_Length);
                m_Length += data.length;
            }
        }

        // The curve and the distance within it for a distance along the whole track.
        public int CurveAt(float distance, out float curveDistance)
        {
            var curves = m_Curves.Count;
            if (curves == 0)
            {
                curveDistance = 0;
                return -1;
            }

            // A closed track of length 10 maps 12 to 2 and -1 to 9. An open track clamps to its
            // ends.
            distance = m_Closed ? Mathf.Repeat(distance, m_Length) : Mathf.Clamp(distance, 0, m_Length);

            // Binary search for the last curve that starts at or before the distance.
            var lo = 0;
            var hi = curves - 1;
            while (lo < hi)
            {
                // Rounding mid up makes lo = mid always progress. With starts [0, 4, 9] and
                // distance 5, mid 1 gives lo = 1, then mid 2 (start 9) gives hi = 1, so the result
                // is curve 1 with curveDistance 1.
                var mid = (lo + hi + 1) / 2;
                if (m_Starts[mid] <= distance)
                    lo = mid;
                else
                    hi = mid - 1;
            }

            curveDistance = distance - m_Starts[lo];
            return lo;
        }

        public Frame FrameAt(float distance)
        {
            var curve = CurveAt(distance, out var curveDistance);
            if (curve >= 0)
                return FrameOnCurve(curve, curveDistance);

            // An empty track yields a frame at the origin aligned with the world axes.
            return new Frame { forward = Vector3.forward, right = Vector3.right, up = Vector3.up };
        }

        public Frame FrameOnCurve(int curve, float curveDistance)
        {
            var data = m_Curves[curve];
            var distance = Mathf.Clamp(curveDistance, 0, data.length);
            // t is looked up from the arc-length table, so equal distance steps map to roughly
            // equal spacing despite the Bezier parameterization.
            var t = CurveUtility.GetDistanceToInterpolation(data.lengths, distance);

            var position = (Vector3)CurveUtility.EvaluatePosition(data.bezier, t);

            var tangent = CurveUtility.EvaluateTangent(data.bezier, t);
            // A near-zero tangent falls back to world forward so normalize never divides by zero.
            var forward = math.lengthsq(tangent) > 1e-10f ? (Vector3)math.normalize(tangent) : Vector3.forward;

            var right = Vector3.Cross(UpAt(data, t), forward);
            // When the sampled up is parallel to forward, the cross product vanishes, so world up
            // is used instead.
            right = right.sqrMagnitude > 1e-8f ? right.normalized : Vector3.Cross(Vector3.up, forward).normalized;

            // Up is rebuilt as forward × right, making it exactly perpendicular to both instead of
            // the raw interpolated normal.
            return new Frame
            {
                position = position,
                forward = forward,
                right = right,
                up = Vector3.Cross(forward, right),
            };
        }

        // The normal within a curve is seeded from the knot rotations and then parallel transported.
        static void ComputeNormals(Curve data)
        {
            var curve = data.bezier;
            // The up axis of each knot's rotation seeds the start normal and is the target at the
            // end.
            var start = math.rotate(data.start.Rotation, math.up());
            var end = math.rotate(data.end.Rotation, math.up());

            var direct = curve.P3 - curve.P0;
            // A zero-length handle would make P1 - P0 impossible to normalize, so collapsed
            // handles are replaced with a third of the chord.
            if (math.lengthsq(curve.P1 - curve.P0) < 1e-12f) curve.P1 = curve.P0 + direct / 3;
            if (math.lengthsq(curve.P2 - curve.P3) < 1e-12f) curve.P2 = curve.P3 - direct / 3;

            // Double reflection.
            float3 position = curve.P0;
            var tangent0 = math.normalize(curve.P1 - curve.P0);
            var n = start;
            var v1 = math.cross(tangent0, n);
            float3[] tangents;

            // If the start normal is parallel to the start tangent, no rotation axis exists, so
            // the normals just blend from start to end.
            if (math.lengthsq(v1) < 1e-12f)
            {
                for (var i = 0; i < k_Normals; i++)
                    data.normals[i] = math.normalize(math.lerp(start, end, i / (float)(k_Normals - 1)));
                return;
            }
            else
            {
                v1 = math.normalize(v1);
                tangents = new float3[k_Normals];
                // v1 is the sideways vector, tangent × normal, carried along the curve, and each
                // normal is rebuilt as v1 × tangent.
                data.normals[0] = n;
                tangents[0] = math.normalize(tangent0);

                for (var i = 1; i < k_Normals; i++)
                {
                    // Samples the Bezier parameter at 0, 1/15, … 1. This is the same parameter
                    // UpAt receives, not distance.
                    var t = i / (float)(k_Normals - 1);

                    float3 positionI = CurveUtility.EvaluatePosition(curve, t);
                    float3 tangentI = math.normalize(CurveUtility.EvaluateTangent(curve, t));

                    var v2 = positionI - position;
                    var v2l = math.dot(v2, v2);

                    // Reflects across the plane bisecting the step between samples, then across a
                    // second plane to match the new tangent. This is the double-reflection
                    // rotation-minimizing frame. The tangents are unit length, since the second
                    // reflection maps one onto the other only when their lengths match.
                    var nl = v1 - v2 * (2 / v2l) * math.dot(v2, v1);
                    var tl = tangent0 - v2 * (2 / v2l) * math.dot(v2, tangent0);
                    var v3 = tangentI - tl;
                    var v3l = math.dot(v3, v3);

                    v1 = v3l > 1e-12f ? math.normalize(nl - v3 * (2 / v3l) * math.dot(v3, nl)) : math.normalize(nl);
                    n = math.normalize(math.cross(v1, tangentI));

                    position = positionI;
                    tangent0 = tangentI;
                    data.normals[i] = n;
                    tangents[i] = math.normalize(tangentI);
                }

                var final = data.normals[k_Normals - 1];
                // The transported end normal generally misses the end knot's up. This angle is the
                // twist left to spread along the curve.
                var rotationAngle = math.acos(math.clamp(math.dot(final, end), -1, 1));
                if (rotationAngle != 0)
                {
                    var rotationAxis = tangents[k_Normals - 1];
                    var positive = math.rotate(quaternion.AxisAngle(rotationAxis, rotationAngle), end);
                    var negative = math.rotate(quaternion.AxisAngle(rotationAxis, -rotationAngle), end);

                    // Picks the sign whose rotation of end lands nearer the final normal, so
                    // rotating by the negated angle carries final onto end.
                    if (math.acos(math.clamp(math.dot(positive, final), -1, 1)) >
                        math.acos(math.clamp(math.dot(negative, final), -1, 1)))
                    {
                        rotationAngle = -rotationAngle;
                    }

                    // Each sample turns about its own tangent by a share of the correction
                    // proportional to t. Sample 0 is untouched and sample 15 gets the full
                    // correction.
                    for (var i = 1; i < k_Normals; i++)
                    {
                        var t = i / (float)(k_Normals - 1);
                        data.normals[i] = math.rotate(
                            quaternion.AxisAngle(tangents[i], -rotationAngle * t),
                            data.normals[i]);
                    }
                }
            }
        }

        // The sampled surface normal of a curve at a normalized time along it.
        static Vector3 UpAt(Curve data, float t)
        {
            // With t = 0.5, span is 7.5 and low is 7, giving a halfway slerp of normals 7 and 8.
            // With t = 1, span is 15 and low clamps to 14 with weight 1, returning normals[15].
            var span = Mathf.Clamp01(t) * (k_Normals - 1);
            var low = Mathf.Min(Mathf.FloorToInt(span), k_Normals - 2);
            return Vector3.Slerp(data.normals[low], data.normals[low + 1], span - low);
        }
    }
}
