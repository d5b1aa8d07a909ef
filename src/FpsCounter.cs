using TMPro;
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Measures the frame rate over the last half second of unscaled time, so slow motion doesn't
    /// change the reading, and shows it on a small label of its own while visible.
    /// </summary>
    public class FpsCounter : MonoBehaviour
    {
        [Tooltip("Length of each measurement, in seconds of unscaled time.")]
        public float window = 0.5f;

        [Tooltip("Height of the label's text, in meters.")]
        public float textHeight = 0.012f;

        /// <summary>Frames per second over the last window; 0 until the first window has passed.</summary>
        public float Fps { get; private set; }

        /// <summary>The longest frame of the last window, in milliseconds.</summary>
        public float WorstFrameMs { get; private set; }

        public bool Visible
        {
            get => m_Label.gameObject.activeSelf;
            set => m_Label.gameObject.SetActive(value);
        }

        const float k_MetersPerPoint = 0.1f;

        TextMeshPro m_Label;
        int m_Frames;
        float m_Elapsed;
        float m_Worst;

        void Awake()
        {
            var go = new GameObject("FPS Label") { layer = gameObject.layer };
            go.transform.SetParent(transform, false);
            m_Label = go.AddComponent<TextMeshPro>();
            m_Label.fontSize = textHeight / k_MetersPerPoint;
            m_Label.alignment = TextAlignmentOptions.Center;
            m_Label.textWrappingMode = TextWrappingModes.NoWrap;
            m_Label.text = "";
            // Hidden until the debug panel turns it on.
            go.SetActive(false);
        }

        void Update()
        {
            var frame = Time.unscaledDeltaTime;
            m_Frames++;
            m_Elapsed += frame;
            m_Worst = Mathf.Max(m_Worst, frame);
            if (m_Elapsed < window)
                return;

            Fps = m_Frames / m_Elapsed;
            WorstFrameMs = m_Worst * 1000f;
            m_Label.text = Fps.ToString("0") + " fps";
            m_Frames = 0;
            m_Elapsed = 0f;
            m_Worst = 0f;
        }
    }
}
