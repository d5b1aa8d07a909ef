// Stand-in for Unity's Mathematics package: quaternion, a unit rotation, with AxisAngle and the
// implicit conversion from UnityEngine.Quaternion.
using System;
using UnityEngine;

// Unity's own lower-case type name.
#pragma warning disable CS8981

namespace Unity.Mathematics
{
    public struct quaternion : IEquatable<quaternion>
    {
        internal float x;
        internal float y;
        internal float z;
        internal float w;

        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        // A rotation of angle radians about a unit axis.
        public static quaternion AxisAngle(float3 axis, float angle)
        {
            var sin = MathF.Sin(angle * 0.5f);
            return new quaternion(axis.x * sin, axis.y * sin, axis.z * sin, MathF.Cos(angle * 0.5f));
        }

        public static implicit operator quaternion(Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);

        public bool Equals(quaternion other) => x == other.x && y == other.y && z == other.z && w == other.w;
    }
}
