// Stand-in for Unity's Splines package: BezierKnot, a spline knot whose tangents are in the knot's
// own space, turned by its Rotation.
using System;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public struct BezierKnot : IEquatable<BezierKnot>
    {
        public float3 Position;
        public float3 TangentIn;
        public float3 TangentOut;
        public quaternion Rotation;

        public BezierKnot(float3 position)
            : this(position, float3.zero, float3.zero, quaternion.identity)
        {
        }

        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut, quaternion rotation)
        {
            Position = position;
            TangentIn = tangentIn;
            TangentOut = tangentOut;
            Rotation = rotation;
        }

        public bool Equals(BezierKnot other) =>
            Position.Equals(other.Position) && TangentIn.Equals(other.TangentIn) &&
            TangentOut.Equals(other.TangentOut) && Rotation.Equals(other.Rotation);
    }
}
