using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Fades a track anchor's sphere between a faint idle opacity and a stronger hover opacity,
    /// driven by its XRGrabInteractable state each frame. Uses a MaterialPropertyBlock so
    /// instanced anchors don't spawn new material instances.
    /// </summary>
    [RequireComponent(typeof(XRGrabInteractable))]
    public class AnchorHighlight : MonoBehaviour
    {
        [Range(0f, 1f)] public float idleOpacity = 0.4f;
        [Range(0f, 1f)] public float hoverOpacity = 0.85f;
        [Tooltip("How fast the opacity changes, per second.")]
        public float fadeSpeed = 6f;

        XRGrabInteractable m_Interactable;
        Renderer m_Renderer;
        MaterialPropertyBlock m_Block;
        Color m_BaseColor;
        /// <summary>
        /// Starts negative so the first Update snaps straight to the target opacity instead of
        /// fading in from zero.
        /// </summary>
        float m_Opacity = -1f;

        void Awake()
        {
            m_Interactable = GetComponent<XRGrabInteractable>();
            m_Renderer = GetComponentInChildren<Renderer>();

            m_Block = new MaterialPropertyBlock();
            // The shared material's color is read once; only its alpha is overridden per renderer,
            // so every anchor keeps one shared material.
            m_BaseColor = m_Renderer.sharedMaterial.GetColor("_BaseColor");
        }

        void Update()
        {
            var target = m_Interactable.isHovered || m_Interactable.isSelected ? hoverOpacity : idleOpacity;
            var opacity = m_Opacity < 0f
                ? target
                : Mathf.MoveTowards(m_Opacity, target, fadeSpeed * Time.unscaledDeltaTime);
            // Skips the property block write once the fade has settled, so idle anchors cost
            // almost nothing per frame.
            if (Mathf.Approximately(opacity, m_Opacity))
                return;

            m_Opacity = opacity;
            var color = m_BaseColor;
            color.a = opacity;
            m_Block.SetColor("_BaseColor", color);
            m_Renderer.SetPropertyBlock(m_Block);
        }
    }
}
