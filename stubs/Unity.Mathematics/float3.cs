// Stand-in for Unity's Mathematics package: float3, the three-component vector, with the
// operators the scripts use and the implicit conversions to and from UnityEngine.Vector3.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float3 : IEquatable<float3>
    {
        public float x;
        public float y;
        public float z;

        public static readonly float3 zero = new float3(0f, 0f, 0f);

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);

        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);

        // Exact component equality, as Unity's: knots compare equal only when nothing moved.
        public bool Equals(float3 other) => x == other.x && y == other.y && z == other.z;
    }
}
