// Stand-in for UnityEngine.Color, Pose and Bounds: plain value types.
using System;

namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }

    [Serializable]
    public struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;

        public Pose(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    // An axis-aligned box, held as its lowest and highest corners.
    public struct Bounds
    {
        Vector3 m_Min;
        Vector3 m_Max;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Min = center - size * 0.5f;
            m_Max = center + size * 0.5f;
        }

        public Vector3 min => m_Min;
        public Vector3 max => m_Max;
        public Vector3 size => m_Max - m_Min;

        // Grows the box just enough to take in the point.
        public void Encapsulate(Vector3 point)
        {
            m_Min = new Vector3(Mathf.Min(m_Min.x, point.x), Mathf.Min(m_Min.y, point.y), Mathf.Min(m_Min.z, point.z));
            m_Max = new Vector3(Mathf.Max(m_Max.x, point.x), Mathf.Max(m_Max.y, point.y), Mathf.Max(m_Max.z, point.z));
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.m_Min);
            Encapsulate(bounds.m_Max);
        }

        // Grows the size by the amount, half of it on each side.
        public void Expand(Vector3 amount)
        {
            m_Min -= amount * 0.5f;
            m_Max += amount * 0.5f;
        }

        // Whether the boxes overlap or touch: they do unless one lies wholly past the other on some axis.
        public bool Intersects(Bounds other) =>
            m_Min.x <= other.m_Max.x && other.m_Min.x <= m_Max.x
            && m_Min.y <= other.m_Max.y && other.m_Min.y <= m_Max.y
            && m_Min.z <= other.m_Max.z && other.m_Min.z <= m_Max.z;
    }
}
