// Stand-in for the XR Interaction Toolkit's button reader: one controller button. The host sets
// whether it is held; a press counts as performed this frame on the first frame it is held.
namespace UnityEngine.XR.Interaction.Toolkit.Inputs.Readers
{
    public class XRInputButtonReader
    {
        bool m_Performed;
        int m_PerformedFrame = -1;

        // The host: holds the button down (or lets it go) from the next frame on.
        public void SetPerformed(bool performed)
        {
            if (performed && !m_Performed)
                m_PerformedFrame = Time.frameCount + 1;
            m_Performed = performed;
        }

        public bool ReadIsPerformed() => m_Performed;

        public bool ReadWasPerformedThisFrame() => m_Performed && m_PerformedFrame == Time.frameCount;
    }
}
