// Stand-in for UnityEngine.Camera and Light. Nothing is drawn, so Render has nothing to do.
namespace UnityEngine
{
    public enum LightShadows
    {
        None,
        Soft,
    }

    public sealed class Camera : MonoBehaviour
    {
        // The first enabled camera tagged MainCamera, as in Unity.
        public static Camera main
        {
            get
            {
                foreach (var camera in FindObjectsByType<Camera>())
                    if (camera.isActiveAndEnabled && camera.gameObject.tag == "MainCamera")
                        return camera;
                return null;
            }
        }

        public void Render()
        {
        }
    }

    public sealed class Light : MonoBehaviour
    {
        public LightShadows shadows = LightShadows.None;
    }
}
