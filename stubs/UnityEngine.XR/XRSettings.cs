// Stand-in for UnityEngine.XR.XRSettings: the headset's eye buffer scale, kept for the host to read.
namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static float eyeTextureResolutionScale { get; set; } = 1f;
    }
}
