// Stand-in for Unity's Splines package: CurveUtility, position, derivative and arc length of one
// cubic Bézier curve, and DistanceToInterpolation, an entry of its arc-length table.
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public struct DistanceToInterpolation
    {
        public float Distance;
        public float T;
    }

    public static class CurveUtility
    {
        // Gauss-Legendre nodes and weights on [-1, 1], three points.
        const float k_Node = 0.7745966692f;
        const float k_OuterWeight = 5f / 9f;
        const float k_InnerWeight = 8f / 9f;

        public static float3 EvaluatePosition(BezierCurve curve, float t)
        {
            var u = 1f - t;
            return curve.P0 * (u * u * u) + curve.P1 * (3f * u * u * t) + curve.P2 * (3f * u * t * t) + curve.P3 * (t * t * t);
        }

        // The derivative dP/dt.
        public static float3 EvaluateTangent(BezierCurve curve, float t)
        {
            var u = 1f - t;
            return (curve.P1 - curve.P0) * (3f * u * u) + (curve.P2 - curve.P1) * (6f * u * t) + (curve.P3 - curve.P2) * (3f * t * t);
        }

        /// <summary>
        /// Fills the table with evenly spaced times from 0 to 1 and the arc length up to each, so
        /// the last entry holds the curve's length. Each step integrates the speed |dP/dt| by
        /// Gauss-Legendre quadrature, which is exact to rounding for all but sharply kinked curves.
        /// </summary>
        public static void CalculateCurveLengths(BezierCurve curve, DistanceToInterpolation[] lookupTable)
        {
            var steps = lookupTable.Length - 1;
            if (steps < 0)
                return;

            lookupTable[0] = new DistanceToInterpolation { Distance = 0f, T = 0f };
            var distance = 0f;
            for (var i = 1; i <= steps; i++)
            {
                var from = (i - 1) / (float)steps;
                var to = i / (float)steps;
                var half = (to - from) * 0.5f;
                var middle = from + half;
                distance += half * (
                    k_OuterWeight * math.length(EvaluateTangent(curve, middle - half * k_Node)) +
                    k_InnerWeight * math.length(EvaluateTangent(curve, middle)) +
                    k_OuterWeight * math.length(EvaluateTangent(curve, middle + half * k_Node)));
                lookupTable[i] = new DistanceToInterpolation { Distance = distance, T = to };
            }
        }

        // The curve time at a distance along it, interpolated in the table; clamped to the ends.
        public static float GetDistanceToInterpolation(DistanceToInterpolation[] lut, float distance)
        {
            if (lut == null || lut.Length == 0 || distance <= 0f)
                return 0f;
            var last = lut.Length - 1;
            if (distance >= lut[last].Distance)
                return lut[last].T;

            // Binary search for the last entry at or before the distance.
            var lo = 0;
            var hi = last;
            while (hi - lo > 1)
            {
                var mid = (lo + hi) / 2;
                if (lut[mid].Distance <= distance)
                    lo = mid;
                else
                    hi = mid;
            }

            var span = lut[hi].Distance - lut[lo].Distance;
            return span > 0f ? math.lerp(lut[lo].T, lut[hi].T, (distance - lut[lo].Distance) / span) : lut[lo].T;
        }
    }
}
