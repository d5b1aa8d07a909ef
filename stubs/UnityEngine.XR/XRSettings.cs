// Stand-in for UnityEngine.XR.XRSettings: the headset's eye buffer scale. The debug panel's render
// scale button sets it; with no headset here, only the tests read it back.
namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static float eyeTextureResolutionScale { get; set; } = 1f;
    }
}
