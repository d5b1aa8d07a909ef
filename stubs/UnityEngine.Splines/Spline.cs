// Stand-in for Unity's Splines package: Spline, a list of Bézier knots joined by cubic curves,
// open or closed, that reports every change through Spline.Changed. Curve lengths, arc-length
// tables and up vectors are cached per curve and dropped only for curves an edit touches, since
// the train asks for lengths and positions many times a frame.
using System;
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public enum TangentMode
    {
        // TangentIn is kept opposite TangentOut.
        Mirrored,
    }

    public enum SplineModification
    {
        ClosedModified,
        KnotModified,
        KnotInserted,
        // Fired by Clear with knot index -1.
        KnotRemoved,
    }

    public class Spline
    {
        // The same resolution as TrackFrames' table, so the train and the track mesh agree on lengths.
        const int k_LengthResolution = 30;
        const int k_UpSamples = 16;

        class CurveCache
        {
            public bool valid;
            public BezierCurve curve;
            public readonly DistanceToInterpolation[] lengths = new DistanceToInterpolation[k_LengthResolution];
            public float length;
            // Up vectors at evenly spaced curve times.
            public readonly float3[] ups = new float3[k_UpSamples];
        }

        readonly List<BezierKnot> m_Knots = new List<BezierKnot>();
        readonly List<TangentMode> m_Modes = new List<TangentMode>();
        readonly List<CurveCache> m_Curves = new List<CurveCache>();
        // Distance along the spline at the end of each curve.
        float[] m_Ends = new float[0];
        bool m_EndsValid;
        bool m_Closed;

        public static event Action<Spline, int, SplineModification> Changed;

        public int Count => m_Knots.Count;

        public BezierKnot this[int index] => m_Knots[index];

        public bool Closed
        {
            get => m_Closed;
            set
            {
                if (m_Closed == value)
                    return;
                m_Closed = value;
                Reshape();
                Changed?.Invoke(this, -1, SplineModification.ClosedModified);
            }
        }

        // Open n knots give n-1 curves, closed give n; fewer than two knots give none.
        int CurveCount => m_Knots.Count < 2 ? 0 : m_Closed ? m_Knots.Count : m_Knots.Count - 1;

        public void Add(BezierKnot knot, TangentMode mode)
        {
            m_Knots.Add(ApplyMode(knot, mode));
            m_Modes.Add(mode);
            Reshape();
            Changed?.Invoke(this, m_Knots.Count - 1, SplineModification.KnotInserted);
        }

        public void Clear()
        {
            if (m_Knots.Count == 0)
                return;
            m_Knots.Clear();
            m_Modes.Clear();
            Reshape();
            Changed?.Invoke(this, -1, SplineModification.KnotRemoved);
        }

        public void SetKnot(int index, BezierKnot knot)
        {
            m_Knots[index] = ApplyMode(knot, m_Modes[index]);
            // The knot ends the curve before it (wrapping when closed) and starts its own.
            var curves = CurveCount;
            if (index < curves)
                m_Curves[index].valid = false;
            var before = m_Closed ? (index + curves - 1) % Math.Max(curves, 1) : index - 1;
            if (before >= 0 && before < curves)
                m_Curves[before].valid = false;
            m_EndsValid = false;
            Changed?.Invoke(this, index, SplineModification.KnotModified);
        }

        // Curve i runs from knot i to knot i+1, the last of a closed spline back to knot 0; the
        // handles are the knots' tangents turned by their rotations.
        public BezierCurve GetCurve(int index)
        {
            var start = m_Knots[index];
            var end = m_Knots[(index + 1) % m_Knots.Count];
            return new BezierCurve
            {
                P0 = start.Position,
                P1 = start.Position + math.rotate(start.Rotation, start.TangentOut),
                P2 = end.Position + math.rotate(end.Rotation, end.TangentIn),
                P3 = end.Position,
            };
        }

        public float GetCurveLength(int index) => Cached(index).length;

        public float GetLength()
        {
            var ends = Ends();
            return ends.Length > 0 ? ends[ends.Length - 1] : 0f;
        }

        /// <summary>
        /// Position, derivative and up vector in the spline's own space at normalized time t, by arc
        /// length over the whole spline. SplineContainer.Evaluate takes them to world space.
        /// </summary>
        internal void EvaluateLocal(float t, out float3 position, out float3 tangent, out float3 up)
        {
            var curves = CurveCount;
            if (curves == 0)
            {
                // A lone knot is its own spline; an empty one sits at the origin.
                var knot = m_Knots.Count > 0 ? m_Knots[0] : new BezierKnot(float3.zero);
                position = knot.Position;
                tangent = float3.zero;
                up = math.rotate(knot.Rotation, math.up());
                return;
            }

            t = m_Closed ? t - MathF.Floor(t) : math.clamp(t, 0f, 1f);
            var ends = Ends();
            var distance = t * ends[curves - 1];

            // Binary search for the first curve ending at or past the distance.
            var lo = 0;
            var hi = curves - 1;
            while (lo < hi)
            {
                var mid = (lo + hi) / 2;
                if (ends[mid] < distance)
                    lo = mid + 1;
                else
                    hi = mid;
            }

            var data = Cached(lo);
            var curveT = CurveUtility.GetDistanceToInterpolation(data.lengths, distance - (lo > 0 ? ends[lo - 1] : 0f));
            position = CurveUtility.EvaluatePosition(data.curve, curveT);
            tangent = CurveUtility.EvaluateTangent(data.curve, curveT);

            var span = curveT * (k_UpSamples - 1);
            var low = Math.Min((int)span, k_UpSamples - 2);
            up = Blend(data.ups[low], data.ups[low + 1], span - low);
        }

        static BezierKnot ApplyMode(BezierKnot knot, TangentMode mode)
        {
            if (mode == TangentMode.Mirrored)
                knot.TangentIn = -knot.TangentOut;
            return knot;
        }

        // After knots are added or removed or the spline opens or closes: one cache per curve, all stale.
        void Reshape()
        {
            var curves = CurveCount;
            while (m_Curves.Count > curves)
                m_Curves.RemoveAt(m_Curves.Count - 1);
            while (m_Curves.Count < curves)
                m_Curves.Add(new CurveCache());
            foreach (var data in m_Curves)
                data.valid = false;
            m_EndsValid = false;
        }

        CurveCache Cached(int index)
        {
            var data = m_Curves[index];
            if (data.valid)
                return data;

            data.curve = GetCurve(index);
            CurveUtility.CalculateCurveLengths(data.curve, data.lengths);
            data.length = data.lengths[k_LengthResolution - 1].Distance;
            var startUp = math.rotate(m_Knots[index].Rotation, math.up());
            var endUp = math.rotate(m_Knots[(index + 1) % m_Knots.Count].Rotation, math.up());
            ComputeUps(data.curve, startUp, endUp, data.ups);
            data.valid = true;
            return data;
        }

        float[] Ends()
        {
            if (m_EndsValid)
                return m_Ends;
            var curves = CurveCount;
            if (m_Ends.Length != curves)
                m_Ends = new float[curves];
            var distance = 0f;
            for (var i = 0; i < curves; i++)
            {
                distance += Cached(i).length;
                m_Ends[i] = distance;
            }
            m_EndsValid = true;
            return m_Ends;
        }

        /// <summary>
        /// The start knot's up, carried along the curve by parallel transport (each step turns it by
        /// the least rotation between successive tangents, so it never twists about the track by
        /// itself). What twist is left to meet the end knot's up is spread evenly over curve time,
        /// so a curve between two banked knots rolls steadily from one bank to the other.
        /// </summary>
        static void ComputeUps(BezierCurve curve, float3 startUp, float3 endUp, float3[] ups)
        {
            var last = ups.Length - 1;
            Span<float3> directions = stackalloc float3[ups.Length];
            var degenerate = false;
            for (var i = 0; i <= last; i++)
            {
                directions[i] = Direction(curve, i / (float)last);
                degenerate |= math.lengthsq(directions[i]) == 0f;
            }

            var up = startUp - directions[0] * math.dot(startUp, directions[0]);
            // A curve with no direction, or an up along the track, has nothing to transport
            // across, so the two knots' ups are simply blended.
            if (degenerate || math.lengthsq(up) < 1e-12f)
            {
                for (var i = 0; i <= last; i++)
                    ups[i] = Blend(startUp, endUp, i / (float)last);
                return;
            }

            ups[0] = math.normalize(up);
            for (var i = 1; i <= last; i++)
            {
                var from = directions[i - 1];
                var to = directions[i];
                var axis = math.cross(from, to);
                var sin = math.length(axis);
                up = ups[i - 1];
                if (sin > 1e-6f)
                    up = math.rotate(quaternion.AxisAngle(axis / sin, MathF.Atan2(sin, math.dot(from, to))), up);
                // Projecting onto the plane across the new tangent keeps rounding from tilting up into it.
                up -= to * math.dot(up, to);
                ups[i] = math.normalize(up);
            }

            var end = directions[last];
            var target = endUp - end * math.dot(endUp, end);
            if (math.lengthsq(target) < 1e-12f)
                return;
            // The signed angle about the end tangent from the transported up to the end knot's up.
            var twist = MathF.Atan2(math.dot(math.cross(ups[last], target), end), math.dot(ups[last], target));
            for (var i = 1; i <= last; i++)
                ups[i] = math.rotate(quaternion.AxisAngle(directions[i], twist * i / last), ups[i]);
        }

        // The unit direction of travel at curve time t. Where a handle sits on its knot the
        // derivative vanishes, so the direction is read from nearby points instead; zero only when
        // the curve is a single point.
        static float3 Direction(BezierCurve curve, float t)
        {
            var direction = CurveUtility.EvaluateTangent(curve, t);
            if (math.lengthsq(direction) < 1e-12f)
                direction = CurveUtility.EvaluatePosition(curve, MathF.Min(t + 1e-3f, 1f)) -
                    CurveUtility.EvaluatePosition(curve, MathF.Max(t - 1e-3f, 0f));
            return math.lengthsq(direction) < 1e-12f ? float3.zero : math.normalize(direction);
        }

        static float3 Blend(float3 a, float3 b, float t)
        {
            var blend = math.lerp(a, b, t);
            return math.lengthsq(blend) > 1e-12f ? math.normalize(blend) : a;
        }
    }
}
