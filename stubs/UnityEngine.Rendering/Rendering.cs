// Stand-in for UnityEngine.Rendering: the settings the scripts give renderers and meshes.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32,
    }
}
