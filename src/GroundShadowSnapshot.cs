using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// The faked soft shadow under the track: a camera looking straight down renders the track,
    /// supports and station into the texture the ground shows. A real-time shadow of that much
    /// geometry costs every frame; the snapshot costs one render each time something is rebuilt.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public class GroundShadowSnapshot : MonoBehaviour
    {
        [Tooltip("Camera looking straight down at the track. It stays disabled and renders only on demand.")]
        public Camera shadowCamera;

        [Tooltip("The ground renderer that shows the shadow texture.")]
        public Renderer shadowReceiver;

        public TrackMeshBuilder track;
        public TrackSupports supports;
        public CoasterStation station;

        /// <summary>How many times the shadow has been redrawn.</summary>
        public int Renders { get; private set; }

        int m_TrackVersion = -1;
        int m_SupportsVersion = -1;
        int m_StationVersion = -1;

        void OnEnable()
        {
            if (shadowReceiver != null)
                shadowReceiver.enabled = true;
            // Whatever changed while the shadow was off is caught up at once.
            RenderNow();
        }

        void OnDisable()
        {
            if (shadowReceiver != null)
                shadowReceiver.enabled = false;
        }

        // Runs after the track mesh and the supports have rebuilt for the frame, so one redraw
        // covers everything that changed in it.
        void LateUpdate()
        {
            if (Version(track) != m_TrackVersion || SupportsVersion != m_SupportsVersion || StationVersion != m_StationVersion)
                RenderNow();
        }

        public void RenderNow()
        {
            m_TrackVersion = Version(track);
            m_SupportsVersion = SupportsVersion;
            m_StationVersion = StationVersion;
            if (shadowCamera != null)
                shadowCamera.Render();
            Renders++;
        }

        static int Version(TrackMeshBuilder builder) => builder != null ? builder.Version : 0;
        int SupportsVersion => supports != null ? supports.Version : 0;
        int StationVersion => station != null ? station.Version : 0;
    }
}
