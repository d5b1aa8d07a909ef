// Stand-in for Unity's Splines package: SplineContainer, the component holding a spline in its
// transform's space and evaluating it in world space.
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public class SplineContainer : MonoBehaviour
    {
        public Spline Spline { get; } = new Spline();

        /// <summary>
        /// Position, derivative dP/dt and up vector in world space at normalized time t, which
        /// runs by arc length over the whole spline (wrapping when closed, clamped when open).
        /// </summary>
        public bool Evaluate(float t, out float3 position, out float3 tangent, out float3 upVector)
        {
            if (Spline == null)
            {
                position = tangent = upVector = float3.zero;
                return false;
            }

            Spline.EvaluateLocal(t, out var localPosition, out var localTangent, out var localUp);
            var localToWorld = transform.localToWorldMatrix;
            position = localToWorld.MultiplyPoint3x4(localPosition);
            tangent = localToWorld.MultiplyVector(localTangent);
            upVector = transform.rotation * (Vector3)localUp;
            return true;
        }
    }
}
