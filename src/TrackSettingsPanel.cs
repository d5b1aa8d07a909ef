using System.Collections.Generic;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Inputs.Readers;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// The selected segment's settings, as panel rows on the controller — a "Speed" slider
    /// (m/s) and a "Force" slider (m/s²), or on the station "Entry speed" and "Exit speed"
    /// sliders and a "Cars" count — with one slider of its own per setting. Shows whenever
    /// the selection is the station or a segment type with settings to dial.
    ///
    /// A slider is dragged by pressing the grab button with the poke point near its bar and
    /// moving across it; while that happens the grab interactor is kept from grabbing anything else.
    /// </summary>
    public class TrackSettingsPanel : ControllerPanel
    {
        /// <summary>
        /// Interactor on the hand that drags the sliders. Its grab (select) button holds a
        /// slider.
        /// </summary>
        [Tooltip("Interactor on the hand that drags the sliders. Its grab (select) button holds a slider.")]
        public XRBaseInputInteractor grabInteractor;

        /// <summary>
        /// How close the poke point must be to a slider for the grab button to take hold of it,
        /// in meters.
        /// </summary>
        [Tooltip("How close the poke point must be to a slider for the grab button to take hold of it, in meters.")]
        public float grabReach = 0.02f;

        public float width = 0.2f;
        public float margin = 0.01f;
        public float titleHeight = 0.012f;
        public float labelHeight = 0.009f;
        public float rowHeight = 0.032f;

        /// <summary>
        /// Width of the value readout to the right of each slider, in meters.
        /// </summary>
        [Tooltip("Width of the value readout to the right of each slider, in meters.")]
        public float valueWidth = 0.045f;

        private readonly List<Row> m_Rows = new List<Row>();
        private readonly List<Setting> m_Settings = new List<Setting>();
        private Transform m_Background;
        private TMPro.TextMeshPro m_Title;
        private Row m_Dragging;
        private bool m_BlockingGrab;
        private CoasterStation m_Station;

        protected override void Awake()
        {
            base.Awake();

            // Unit quad scaled each frame in Layout to the panel's current size.
            m_Background = CreateQuad(Content, "Background", Vector2.zero, Vector2.one, 0f, panelMaterial);
            m_Title = CreateText(Content, "Title", Vector2.zero, new Vector2(width - margin * 2f, titleHeight * 1.5f), titleHeight, alignment: TMPro.TextAlignmentOptions.Left);

            // The most rows a pick shows — the station's three — created once up front.
            for (int i = 0; i < 3; i++)
                m_Rows.Add(CreateRow("Row " + i));

            // Hidden until the base panel shows it for a selection with settings.
            Content.gameObject.SetActive(false);
        }

        private Row CreateRow(string name)
        {
            var row = new Row { root = new GameObject(name).transform };
            row.root.gameObject.layer = gameObject.layer;
            row.root.SetParent(Content, false);

            float left = -width * 0.5f + margin;
            row.barLeft = left + 0.006f;
            row.barRight = width * 0.5f - margin - valueWidth;
            row.barY = -rowHeight * 0.2f;

            // The width k_MetersPerPoint is only the text box size passed to CreateText.
            row.label = CreateText(row.root, "Label", new Vector2(left + 0.05f, rowHeight * 0.22f), new Vector2(k_MetersPerPoint, labelHeight * 1.5f), labelHeight, alignment: TMPro.TextAlignmentOptions.Left);
            CreateQuad(row.root, "Bar", new Vector2((row.barLeft + row.barRight) * 0.5f, row.barY), new Vector2(row.barRight - row.barLeft, 0.003f), 0.001f, buttonMaterial);
            row.knob = CreateDot(row.root, "Knob", 0.012f, 0.003f, accentMaterial);
            row.value = CreateText(row.root, "Value", new Vector2(row.barRight + valueWidth * 0.5f + 0.004f, row.barY), new Vector2(valueWidth, labelHeight * 1.5f), labelHeight, alignment: TMPro.TextAlignmentOptions.Right);

            return row;
        }

        private CoasterStation Station
        {
            get
            {
                if (m_Station == null && builder != null && builder.station != null)
                    builder.station.TryGetComponent(out m_Station);
                return m_Station;
            }
        }

        /// <summary>
        /// Also requires a CoasterStation on the station, so Gather never reads a missing one.
        /// </summary>
        private bool StationSelected => selector != null && selector.StationSelected && Station != null;

        /// <summary>
        /// Looked up from the selected piece's segment type every time, so a type change shows at
        /// once.
        /// </summary>
        private SegmentTypeInfo SelectedRule =>
            selector != null && selector.Selected != null
                ? SegmentTypes.Get(selector.Selected.segment.type)
                : null;

        protected override bool ShowContent =>
            base.ShowContent && (StationSelected || (SelectedRule != null && SelectedRule.HasSettings));

        protected override void LateUpdate()
        {
            base.LateUpdate();

            if (!Content.gameObject.activeSelf)
            {
                // A drag ends when the panel hides, and grabbing is handed back at the same time.
                m_Dragging = null;
                BlockGrabbing(false);
                return;
            }

            m_Title.text = Gather();
            Layout();

            // Rows hold positions from Layout just above; the dragged index points into m_Settings
            // as gathered this frame.
            if (Drag(out int dragged, out float value))
                Apply(m_Settings[dragged], value);

            // While the poke point is near a slider, the grab button is kept from grabbing
            // anything else.
            bool onSlider = false;
            if (TryGetTip(out Vector3 tip))
            {
                for (int i = 0; i < m_Settings.Count; i++)
                    onSlider |= NearBar(m_Rows[i], tip);
            }
            BlockGrabbing(m_Dragging != null || onSlider);

            // The drag above may have changed the selection's settings — rows are re-gathered
            // after it, so the change lands on screen the same frame.
            Gather();
            for (int i = 0; i < m_Settings.Count; i++)
                ShowValue(m_Rows[i], m_Settings[i]);
        }

        /// <summary>
        /// Title and settings for the selection, re-read every frame — settings change under
        /// the panel while it stays open, so nothing here is cached.
        /// </summary>
        private string Gather()
        {
            m_Settings.Clear();
            if (StationSelected)
            {
                CoasterStation station = Station;
                m_Settings.Add(new Setting(SettingId.EntrySpeed, "Entry speed", CoasterStation.EntrySpeedRange, station.entrySpeed, "m/s", "0.0"));
                m_Settings.Add(new Setting(SettingId.ExitSpeed, "Exit speed", CoasterStation.ExitSpeedRange, station.exitSpeed, "m/s", "0.0"));
                m_Settings.Add(new Setting(SettingId.Cars, "Cars", CoasterStation.CarCountRange, station.carCount, "", "0"));
                return "Station";
            }

            SegmentTypeInfo info = SelectedRule;
            SegmentSettings settings = selector.Selected.segment;
            if (info.speed.Exists)
                m_Settings.Add(new Setting(SettingId.Speed, "Speed", info.speed, settings.speed, "m/s", "0.0"));
            if (info.force.Exists)
                m_Settings.Add(new Setting(SettingId.Force, "Force", info.force, settings.force, "m/s<sup>2</sup>", "0.0"));
            return info.name;
        }

        private void Apply(Setting setting, float value)
        {
            switch (setting.id)
            {
                case SettingId.EntrySpeed:
                    Station.SetEntrySpeed(value);
                    break;
                case SettingId.ExitSpeed:
                    Station.SetExitSpeed(value);
                    break;
                case SettingId.Cars:
                    // Rounded because the slider gives a float while the car count is whole.
                    Station.SetCarCount(Mathf.RoundToInt(value));
                    break;
                default:
                    TrackPiece piece = selector.Selected;
                    SegmentSettings settings = piece.segment;
                    if (setting.id == SettingId.Speed)
                        settings.speed = value;
                    else
                        settings.force = value;
                    // Changes are written back through the builder with a copy of the settings,
                    // not by editing the piece in place.
                    builder.SetSegmentSettings(piece, settings);
                    break;
            }
        }

        /// <summary>One row per current setting, top to bottom; rows past the count are hidden.</summary>
        private void Layout()
        {
            int shown = m_Settings.Count;
            float titleBottom = titleHeight * 1.5f;
            // Three rows at the defaults give 0.02 + 0.018 + 3 × 0.032 = 0.134 m tall.
            float panelHeight = margin * 2f + titleBottom + shown * rowHeight;
            m_Background.localScale = new Vector3(width, panelHeight, 1f);

            float y = panelHeight * 0.5f - margin - titleBottom * 0.5f;
            m_Title.rectTransform.localPosition = new Vector3(0f, y, -0.002f);
            y -= titleBottom * 0.5f + rowHeight * 0.5f;

            for (int i = 0; i < m_Rows.Count; i++)
            {
                bool visible = i < shown;
                m_Rows[i].root.gameObject.SetActive(visible);
                if (!visible)
                    continue;

                m_Rows[i].root.localPosition = new Vector3(0f, y, 0f);
                m_Rows[i].label.text = m_Settings[i].label;
                y -= rowHeight;
            }

            // Drops a drag on a row that the new selection no longer shows.
            if (m_Dragging != null && m_Rows.IndexOf(m_Dragging) >= shown)
                m_Dragging = null;
        }

        /// <summary>
        /// While the grab button is held on a slider, follows the poke point across its bar.
        /// Returns the dragged row's index and new value when that value differs from the current one.
        /// </summary>
        private bool Drag(out int index, out float value)
        {
            index = -1;
            value = 0f;

            XRInputButtonReader grab = grabInteractor != null ? grabInteractor.selectInput : null;
            // Releasing the button, or losing the poke point, always ends a drag.
            if (grab == null || !grab.ReadIsPerformed() || !TryGetTip(out Vector3 tip))
            {
                m_Dragging = null;
                return false;
            }

            if (m_Dragging == null)
            {
                // Only a fresh press near a slider's bar takes hold — an already-held grab
                // passing over the panel does nothing.
                if (!grab.ReadWasPerformedThisFrame())
                    return false;

                // The first row in order whose bar is near wins, so overlapping reach picks the
                // upper row.
                for (int i = 0; i < m_Settings.Count && m_Dragging == null; i++)
                {
                    if (NearBar(m_Rows[i], tip))
                        m_Dragging = m_Rows[i];
                }

                if (m_Dragging == null)
                    return false;
            }

            index = m_Rows.IndexOf(m_Dragging);
            Setting setting = m_Settings[index];
            SettingRange range = setting.range;
            // InverseLerp clamps to 0..1, so a tip past either end of the bar pins the value at
            // min or max.
            float fraction = Mathf.InverseLerp(m_Dragging.barLeft, m_Dragging.barRight, tip.x);
            value = Mathf.Lerp(range.min, range.max, fraction);
            if (range.step > 0f)
                value = Mathf.Clamp(Mathf.Round(value / range.step) * range.step, range.min, range.max);

            // Reports no drag when the value is unchanged, so Apply isn't called every frame while
            // held.
            return !Mathf.Approximately(setting.value, value);
        }

        /// <summary>
        /// Keeps the grab interactor from selecting while a slider is held or near, so the grab
        /// button moves the slider rather than picking something up. Blocking only starts while
        /// the interactor holds nothing, and is lifted once it's no longer wanted.
        /// </summary>
        private void BlockGrabbing(bool block)
        {
            if (grabInteractor == null)
                return;

            // Never blocks while something is held, so a held object isn't dropped by turning
            // selection off.
            if (block && !m_BlockingGrab && !grabInteractor.hasSelection)
            {
                grabInteractor.allowSelect = false;
                m_BlockingGrab = true;
            }
            else if (!block && m_BlockingGrab)
            {
                grabInteractor.allowSelect = true;
                m_BlockingGrab = false;
            }
        }

        private void OnDisable()
        {
            // Hands selection back if the panel is disabled mid-block.
            BlockGrabbing(false);
        }

        /// <summary>
        /// Near a row's bar, measured in panel space: across its length (with a little past
        /// the ends, so dragging onto a value clamps rather than cutting off), close to it,
        /// and within a grab's reach of the panel's plane.
        /// </summary>
        private bool NearBar(Row row, Vector3 tip)
        {
            // Compares against the row's local position only, so the tip is taken to be already in
            // panel content space.
            Vector3 local = tip - row.root.localPosition;
            return local.x >= row.barLeft - grabReach
                && local.x <= row.barRight + grabReach
                && Mathf.Abs(local.y - row.barY) <= grabReach
                && Mathf.Abs(local.z) <= grabReach;
        }

        private static void ShowValue(Row row, Setting setting)
        {
            // Knob position clamps to the bar's ends for a value outside the range.
            float fraction = Mathf.InverseLerp(setting.range.min, setting.range.max, setting.value);
            row.knob.localPosition = new Vector3(Mathf.Lerp(row.barLeft, row.barRight, fraction), row.barY, -0.003f);
            row.value.text = setting.unit.Length > 0 ? setting.value.ToString(setting.format) + " " + setting.unit : setting.value.ToString(setting.format);
        }

        private class Row
        {
            public Transform root;
            public TMPro.TextMeshPro label;
            public TMPro.TextMeshPro value;
            public Transform knob;
            public float barLeft;
            public float barRight;
            public float barY;
        }

        private enum SettingId
        {
            Speed,
            Force,
            EntrySpeed,
            ExitSpeed,
            Cars
        }

        private struct Setting
        {
            public SettingId id;
            public string label;
            public SettingRange range;
            public float value;
            public string unit;
            public string format;

            public Setting(SettingId id, string label, SettingRange range, float value, string unit, string format = "0.0")
            {
                this.id = id;
                this.label = label;
                this.range = range;
                this.value = value;
                this.unit = unit;
                this.format = format;
            }
        }
    }
}
