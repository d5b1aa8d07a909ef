// Stand-in for Unity's Collections package. TrackFrames.cs has `using Unity.Collections;` but uses
// nothing from it; this class exists only so that the namespace does.
namespace Unity.Collections
{
    internal static class Collections
    {
    }
}
