// Stand-in for Unity's Splines package: BezierCurve, the four control points of one cubic curve.
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public struct BezierCurve
    {
        public float3 P0;
        public float3 P1;
        public float3 P2;
        public float3 P3;
    }
}
