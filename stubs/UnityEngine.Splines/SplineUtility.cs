// Stand-in for Unity's Splines package: SplineUtility.ConvertIndexUnit between distance along a
// spline and its normalized time, and the PathIndexUnit it takes.
namespace UnityEngine.Splines
{
    public enum PathIndexUnit
    {
        Distance,
        Normalized,
    }

    public static class SplineUtility
    {
        // Normalized time is by arc length over the whole spline, as SplineContainer.Evaluate reads it.
        public static float ConvertIndexUnit(Spline spline, float value, PathIndexUnit from, PathIndexUnit to)
        {
            if (from == to)
                return value;
            var length = spline.GetLength();
            if (from == PathIndexUnit.Distance)
                return length > 0f ? value / length : 0f;
            return value * length;
        }
    }
}
