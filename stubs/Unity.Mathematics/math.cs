// Stand-in for Unity's Mathematics package: the math functions the scripts and the Splines
// stand-in call, on float and float3.
using System;

// Unity's own lower-case type name.
#pragma warning disable CS8981

namespace Unity.Mathematics
{
    public static class math
    {
        public static float3 up() => new float3(0f, 1f, 0f);

        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static float3 cross(float3 a, float3 b) =>
            new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static float lengthsq(float3 v) => dot(v, v);

        public static float length(float3 v) => MathF.Sqrt(dot(v, v));

        // Like Unity's, a zero vector gives NaNs; callers check the length first.
        public static float3 normalize(float3 v) => v / length(v);

        public static float lerp(float a, float b, float t) => a + (b - a) * t;

        public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;

        public static float clamp(float value, float min, float max) => MathF.Max(min, MathF.Min(max, value));

        public static float acos(float value) => MathF.Acos(value);

        // Rotates v by the unit quaternion q: v + 2w(u x v) + 2u x (u x v), with u the vector part.
        public static float3 rotate(quaternion q, float3 v)
        {
            var u = new float3(q.x, q.y, q.z);
            var t = cross(u, v) * 2f;
            return v + t * q.w + cross(u, t);
        }
    }
}
