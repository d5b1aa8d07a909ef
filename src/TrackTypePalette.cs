/*
 * Lays out a row of buttons, one per entry of SegmentTypes.All, under a title line, and turns
 * fingertip touches on them into type changes sent to the builder. Awake sizes the panel from the
 * button count and creates every quad once. While the content is shown, LateUpdate then checks for
 * a touch, rewrites the title and restyles each button every frame. m_Armed latches a press, so
 * one touch fires at most one press until the finger pulls back or leaves; m_PressTimers only
 * drive how long a button stays sunk.
 */
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    // The next piece's type, one button per type: the chosen one stands out, the ones the current
    // coaster's track can't be built from are greyed out. Pressing the track button makes the next
    // piece a plain track piece again.
    public class TrackTypePalette : ControllerPanel
    {
        /// <summary>
        /// Icons are matched to buttons by index in SegmentTypes.All. A button without an icon
        /// still works, because LateUpdate skips a null icon renderer.
        /// </summary>
        [Tooltip("One icon per type, in the order Track, Chain lift, Brakes, Friction wheels, Launch.")]
        public Material[] iconMaterials = new Material[0];

        [Tooltip("Button size, in meters.")]
        public float buttonSize = 0.03f;
        public float buttonGap = 0.006f;
        public float margin = 0.008f;
        public float titleHeight = 0.011f;

        [Tooltip("How far a button sinks when pressed, in meters.")]
        public float pressDepth = 0.002f;

        bool m_Armed = true;

        Transform[] m_Buttons;
        Renderer[] m_ButtonRenderers;
        Renderer[] m_IconRenderers;
        MaterialPropertyBlock m_DimBlock;
        Vector2[] m_Centers;
        float[] m_PressTimers;
        TMPro.TextMeshPro m_Title;
        Vector2 m_PanelSize;

        protected override void Awake()
        {
            base.Awake();

            var count = SegmentTypes.All.Length;
            // With five types and the default sizes: 5 × 0.03 + 4 × 0.006 + 2 × 0.008 = 0.19 m
            // wide.
            var width = count * buttonSize + (count - 1) * buttonGap + margin * 2;
            // The title row is 1.6 times the text height, which leaves room above and below the
            // text.
            var titleRow = titleHeight * 1.6f;

            m_PanelSize = new Vector2(width, buttonSize + margin * 2 + titleRow);

            CreateQuad(Content, "Background", Vector2.zero, m_PanelSize, 0, panelMaterial);

            var top = m_PanelSize.y * 0.5f;
            m_Title = CreateText(Content, "Title", new Vector2(0, top - margin * 0.6f - titleRow * 0.5f),
                new Vector2(width - margin * 2, titleRow), titleHeight, TMPro.TextAlignmentOptions.Center);

            m_Buttons = new Transform[count];
            m_ButtonRenderers = new Renderer[count];
            m_IconRenderers = new Renderer[count];
            m_DimBlock = new MaterialPropertyBlock();
            // An alpha of 0.2 fades the icons of types the coaster can't use. Passing a null block
            // in LateUpdate removes the fade again.
            m_DimBlock.SetColor("_BaseColor", new Color(1, 1, 1, 0.2f));
            m_Centers = new Vector2[count];
            m_PressTimers = new float[count];

            // The button row sits on the bottom margin, and the title row takes the space above
            // it.
            var rowCenterY = -m_PanelSize.y * 0.5f + margin + buttonSize * 0.5f;
            for (var i = 0; i < count; i++)
            {
                // Centers step by size plus gap from the left margin. For example, button 0 is at
                // −0.095 + 0.008 + 0.015 = −0.072 m.
                var centerX = -width * 0.5f + margin + buttonSize * 0.5f + i * (buttonSize + buttonGap);
                m_Centers[i] = new Vector2(centerX, rowCenterY);

                var button = new GameObject(SegmentTypes.Get(SegmentTypes.All[i]).name).transform;
                button.gameObject.layer = gameObject.layer;
                button.SetParent(Content, false);
                button.localPosition = new Vector3(centerX, rowCenterY, 0);
                m_Buttons[i] = button;

                m_ButtonRenderers[i] = CreateQuad(button, "Face", Vector2.zero, Vector2.one * buttonSize, 0.001f, buttonMaterial).GetComponent<Renderer>();

                if (i < iconMaterials.Length && iconMaterials[i] != null)
                {
                    m_IconRenderers[i] = CreateQuad(button, "Icon", Vector2.zero, Vector2.one * buttonSize * 0.85f, 0.0015f, iconMaterials[i]).GetComponent<Renderer>();
                }
            }
        }

        /// <summary>
        /// With no builder assigned, every type counts as allowed.
        /// </summary>
        bool Allowed(SegmentType type) => builder == null || CoasterTypes.Get(builder.coasterType).Allows(type);

        // The selected piece's type, or else the type of the next piece to be placed.
        SegmentType ActiveType => selector != null && selector.Selected != null
            ? selector.Selected.segment.type
            : builder != null ? builder.nextSegment.type : SegmentType.Track;

        protected override void LateUpdate()
        {
            base.LateUpdate();

            if (!Content.gameObject.activeSelf)
            {
                // Re-arming while hidden makes the first touch after the panel reappears count as
                // a press.
                m_Armed = true;
                return;
            }

            CheckTouch();

            var current = ActiveType;
            var selected = selector != null && selector.Selected != null;
            m_Title.text = (selected ? "Selected: " : "Next piece: ") + SegmentTypes.Get(current).name;

            for (var i = 0; i < m_Buttons.Length; i++)
            {
                var allowed = Allowed(SegmentTypes.All[i]);
                // The active type gets the accent even when it isn't allowed. Disallowed types
                // take the panel material, so they blend into the background.
                var background = SegmentTypes.All[i] == current ? accentMaterial : allowed ? buttonMaterial : panelMaterial;

                // The material is only assigned when it differs, so unchanged buttons are left
                // alone.
                if (m_ButtonRenderers[i].sharedMaterial != background)
                    m_ButtonRenderers[i].sharedMaterial = background;

                if (m_IconRenderers[i] != null)
                    m_IconRenderers[i].SetPropertyBlock(allowed ? null : m_DimBlock);

                // A button sinks by pressDepth only while its timer is above zero, so it pops back
                // up 0.15 s after a press.
                m_PressTimers[i] -= Time.deltaTime;
                var sink = m_PressTimers[i] > 0 ? pressDepth : 0f;
                m_Buttons[i].localPosition = new Vector3(m_Centers[i].x, m_Centers[i].y, sink);
            }
        }

        void CheckTouch()
        {
            if (!TryGetTip(out var localTip))
                return;

            var hoverIndex = -1;
            for (var i = 0; i < m_Centers.Length; i++)
            {
                // If more than one button contains the tip, the last matching index wins.
                if (Inside(localTip, m_Centers[i], Vector2.one * buttonSize))
                    hoverIndex = i;
            }

            // A press needs the latch armed, the tip over a button, and AtSurface to accept the
            // tip's depth.
            if (m_Armed && hoverIndex >= 0 && AtSurface(localTip))
            {
                m_Armed = false;
                Press(hoverIndex);
                return;
            }

            if (!m_Armed)
            {
                // Ready again once the finger has pulled back from the panel or left its area.
                if (localTip.z < -releaseDistance || !Inside(localTip, Vector2.zero, m_PanelSize * 1.2f))
                    m_Armed = true;
            }
        }

        void Press(int index)
        {
            var type = SegmentTypes.All[index];
            // No builder or a greyed-out type means nothing happens. The timer is set after this
            // check, so the button doesn't sink either.
            if (builder == null || !Allowed(type))
                return;

            m_PressTimers[index] = 0.15f;

            // With a piece selected the button changes it; without, it names the next piece to be placed.
            if (selector != null && selector.Selected != null)
                builder.SetSegmentType(selector.Selected, type);
            else
                builder.SetNextSegmentType(type);
        }
    }
}
