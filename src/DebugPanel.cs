/*
 * Builds a world-space debug board in Awake and keeps it current. Each board button is a record
 * holding a label function, an optional lit test and a press action; Layout then places a
 * background quad, a title, a stats block and the buttons as two-column tiles. Each tile gets a
 * collider and a pokeable component whose Pressed event runs the button's action and then
 * refreshes every label at once. Update repeats that refresh every half second of unscaled time,
 * and each toggle acts on its referenced scene component only when that reference is set.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.XR;

namespace BrameNix.CoasterCreator
{
    // A board of debugging toggles and live readouts: FPS, triangles, how often the ground
    // shadow redraws, the sun's shadows, the eye buffer's resolution. When a slowdown shows up,
    // these numbers are what turn "the game is laggy" into something the next build can fix.
    public class DebugPanel : MonoBehaviour
    {
        /// <summary>
        /// Any of these references may be left empty: every use in this class checks for null
        /// first, and the matching readout or toggle then does nothing.
        /// </summary>
        public TrackBuilder builder;
        public TrackSupports supports;
        public GroundShadowSnapshot groundShadow;
        public FpsCounter fpsCounter;
        public Light sun;

        [Tooltip("Where Return to spawn puts the player.")]
        public Transform spawnPoint;

        /// <summary>
        /// These sizes are in the local units of this object, so any scale on the board scales them
        /// too.
        /// </summary>
        [Header("Layout (meters)")]
        public float buttonWidth = 0.26f;
        public float buttonHeight = 0.065f;
        public float gap = 0.015f;
        public float textHeight = 0.018f;

        [Header("Materials")]
        [Tooltip("Dark board behind everything, so the text stays readable against the sky.")]
        public Material backgroundMaterial;
        public Material tileMaterial;
        public Material activeTileMaterial;

        [Tooltip("Layer for the buttons, so the hands can poke them without grabbing.")]
        public int buttonLayer = 7;

        /// <summary>
        /// The order of adding is the layout order: button i goes to row i / 2 and column i % 2.
        /// </summary>
        private readonly List<Button> m_Buttons = new List<Button>();

        private TextMeshPro m_Stats;
        /// <summary>
        /// Starts at zero, so the first Update refreshes straight away.
        /// </summary>
        private float m_NextStats;

        /// <summary>
        /// Font size is a height divided by this, so the default 0.018 text height gives a font
        /// size of 0.18.
        /// </summary>
        private const float k_MetersPerPoint = 0.1f;

        /// <summary>
        /// The scales the render scale button cycles through, in this order.
        /// </summary>
        private static readonly float[] k_RenderScales = { 0.7f, 0.85f, 1f, 1.2f };
        /// <summary>
        /// Index 2 is the 1.0 entry. The eye texture scale itself is only written in
        /// CycleRenderScale, so until the first press this index only drives the label.
        /// </summary>
        private int m_RenderScaleIndex = 2;
        /// <summary>
        /// Fallback used if the sun is missing or starts with shadows off.
        /// </summary>
        private LightShadows m_SunShadows = LightShadows.Soft;

        // Remembered when the light's own shadow mode is off, so switching back on restores
        // whatever it was rather than assuming it was the one this scene happens to use.
        private void Awake()
        {
            if (sun != null)
            {
                // A sun starting with Hard keeps Hard here; one starting with None stores Soft, so
                // the first toggle on still gives visible shadows.
                m_SunShadows = sun.shadows == LightShadows.None ? LightShadows.Soft : sun.shadows;
            }

            // Every button takes a label function, a lit test (null means the tile is never lit)
            // and a press action, and all three are read again on each refresh.
            AddButton("FPS counter", () => "FPS counter: " + OnOff(fpsCounter != null && fpsCounter.Visible), () => fpsCounter != null && fpsCounter.Visible, () =>
            {
                if (fpsCounter != null)
                {
                    fpsCounter.Visible = !fpsCounter.Visible;
                }
            });
            AddButton("Slow motion", () => "Slow motion: " + OnOff(m_SlowMotion), () => m_SlowMotion, ToggleSlowMotion);

            // Both fixed tracks for measuring against.
            AddButton("Steel test", () => "Load steel test track", null, () => LoadTest(CoasterType.Steel));
            AddButton("Wooden test", () => "Load wooden test track", null, () => LoadTest(CoasterType.Wooden));
            AddButton("Clear", () => "Clear track", null, ClearTrack);
            AddButton("Spawn", () => "Return to spawn", null, ReturnToSpawn);
            AddButton("Supports", () => "Supports: " + OnOff(SupportsVisible), () => SupportsVisible, ToggleSupports);
            AddButton("Ground shadows", () => "Ground shadows: " + OnOff(GroundShadowsOn), () => GroundShadowsOn, ToggleGroundShadows);
            AddButton("Realtime shadows", () => "Real-time shadows: " + OnOff(sun != null && sun.shadows != LightShadows.None), () => sun != null && sun.shadows != LightShadows.None, ToggleRealtimeShadows);
            // The label is computed from the current index, so 0.85 reads "85%".
            AddButton("Render scale", () => "Render scale: " + (k_RenderScales[m_RenderScaleIndex] * 100f).ToString("0") + "%", null, CycleRenderScale);

            // Must run after every AddButton, since the row count and board size come from
            // m_Buttons.Count.
            Layout();
        }

        private static string OnOff(bool on)
        {
            return on ? "on" : "off";
        }

        private bool SupportsVisible
        {
            get { return supports != null && supports.enabled; }
        }

        private bool GroundShadowsOn
        {
            get { return groundShadow != null && groundShadow.enabled; }
        }

        private void AddButton(string name, Func<string> label, Func<bool> active, Action press)
        {
            m_Buttons.Add(new Button { name = name, label = label, active = active, press = press });
        }

        // Two columns of buttons below the stats block.
        private void Layout()
        {
            // Rounds up for an odd count: 10 buttons give 5 rows, and 9 would also give 5.
            int rows = (m_Buttons.Count + 1) / 2;
            float width = buttonWidth * 2f + gap;
            // Six and a half lines of text, which leaves room below the five lines the stats text
            // fills.
            float statsHeight = textHeight * 6.5f;
            // Puts half the stats-plus-buttons height above y = 0, centering that block. With the
            // defaults and 5 rows: (5 × 0.08 + 0.117) × 0.5 = 0.2585.
            float top = (rows * (buttonHeight + gap) + statsHeight) * 0.5f;

            // The title sits above the top of the stats, so the board is sized and centered
            // to fit it.
            float pad = 0.03f;
            float boardTop = top + textHeight * 2.2f + pad;
            // The last row's lower edge is top - statsHeight - rows × (buttonHeight + gap) + gap,
            // because no gap follows the last row; the pad goes below that. Defaults give about
            // -0.2735, and boardTop about 0.3281.
            float boardBottom = top - statsHeight - rows * (buttonHeight + gap) - pad + gap;

            // Without a background material no board is drawn, and the text and tiles float on
            // their own.
            if (backgroundMaterial != null)
            {
                GameObject bg = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Destroy(bg.GetComponent<Collider>());
                bg.name = "Board";
                bg.transform.SetParent(transform, false);
                // Positive z puts the board 4 mm behind the tiles at z = 0 and the text at -0.002.
                bg.transform.localPosition = new Vector3(0f, (boardTop + boardBottom) * 0.5f, 0.004f);
                bg.transform.localScale = new Vector3(width + pad * 2f, boardTop - boardBottom, 1f);
                Renderer r = bg.GetComponent<Renderer>();
                r.sharedMaterial = backgroundMaterial;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // The title box runs from 2.1 down to 0.1 text heights above the stats top,
            // bottom-aligned, so its text sits just above the stats.
            TextMeshPro title = CreateText("Title", new Vector2(-width * 0.5f, top + textHeight * 2.1f), new Vector2(width, textHeight * 2f), textHeight * 1.5f, TextAlignmentOptions.BottomLeft);
            title.text = "Debug";

            // Anchored at its top-left corner on the block's left edge, with the stats lines
            // flowing downward from top.
            m_Stats = CreateText("Stats", new Vector2(-width * 0.5f, top), new Vector2(width, statsHeight), textHeight, TextAlignmentOptions.TopLeft);
            m_Stats.color = new Color(0.75f, 0.9f, 1f);

            for (int i = 0; i < m_Buttons.Count; i++)
            {
                int row = i / 2;
                int column = i % 2;
                // Column 0 is centered half a button in from the left edge and column 1 one button
                // plus gap further right; with defaults, x = -0.1375 and 0.1375.
                float x = -width * 0.5f + buttonWidth * 0.5f + column * (buttonWidth + gap);
                // Row 0's center sits half a button below the stats block, and each later row is
                // one button height plus gap lower.
                float y = top - statsHeight - buttonHeight * 0.5f - row * (buttonHeight + gap);
                CreateButton(m_Buttons[i], new Vector2(x, y));
            }
        }

        private void CreateButton(Button button, Vector2 center)
        {
            GameObject go = new GameObject(button.name);
            go.layer = buttonLayer;
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(center.x, center.y, 0f);

            BoxCollider box = go.AddComponent<BoxCollider>();
            // The box runs from z = -0.006 to 0, so it starts at the tile's face and extends
            // toward the viewer.
            box.center = new Vector3(0f, 0f, -0.003f);
            box.size = new Vector3(buttonWidth, buttonHeight, 0.006f);

            TrackEndButton press = go.AddComponent<TrackEndButton>();
            press.pressOnTouch = true;

            // The tiles keep their size under the hand.
            press.hoverScale = 1f;
            // Refreshing right after the action shows the new state at once rather than on the
            // next half-second tick.
            press.Pressed += () =>
            {
                button.press();
                Refresh();
            };

            GameObject tile = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(tile.GetComponent<Collider>());
            tile.name = "Tile";
            // The tile shares the button layer with its parent.
            tile.layer = buttonLayer;
            tile.transform.SetParent(go.transform, false);
            tile.transform.localScale = new Vector3(buttonWidth, buttonHeight, 1f);
            button.tile = tile.GetComponent<Renderer>();
            button.tile.sharedMaterial = tileMaterial;
            button.tile.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Two centimeters narrower than the tile, leaving a one-centimeter margin each side;
            // passing the parent gives it a centered pivot.
            button.text = CreateText("Label", Vector2.zero, new Vector2(buttonWidth - 0.02f, buttonHeight), textHeight, TextAlignmentOptions.Center, go.transform);
            button.text.rectTransform.localPosition = new Vector3(0f, 0f, -0.002f);
        }

        /// <summary>
        /// With no parent the text hangs from this board with a top-left pivot at topLeft; with a
        /// parent, topLeft is the center point.
        /// </summary>
        private TextMeshPro CreateText(string name, Vector2 topLeft, Vector2 size, float height, TextAlignmentOptions alignment, Transform parent = null)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent != null ? parent : transform, false);

            TextMeshPro tmp = go.AddComponent<TextMeshPro>();

            // Text on the board is anchored by its top-left corner and button labels by
            // their center.
            tmp.rectTransform.pivot = parent != null ? new Vector2(0.5f, 0.5f) : new Vector2(0f, 1f);
            tmp.rectTransform.sizeDelta = size;
            tmp.rectTransform.localPosition = new Vector3(topLeft.x, topLeft.y, -0.002f);
            tmp.fontSize = height / k_MetersPerPoint;
            tmp.alignment = alignment;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.color = Color.white;
            return tmp;
        }

        private void Start()
        {
            Refresh();
        }

        private void Update()
        {
            // Labels are what change, and only half a second stale beats rebuilding them
            // every frame, which would be its own garbage collection churn per frame.
            if (Time.unscaledTime < m_NextStats)
            {
                return;
            }

            // Unscaled time keeps the interval at half a second when slow motion sets the time
            // scale to 0.25, where scaled time would stretch it to two seconds.
            m_NextStats = Time.unscaledTime + 0.5f;
            Refresh();
        }

        private void Refresh()
        {
            foreach (Button button in m_Buttons)
            {
                button.text.text = button.label();
                // A null lit test leaves the tile on the plain material.
                bool lit = button.active != null && button.active();
                button.tile.sharedMaterial = lit ? activeTileMaterial : tileMaterial;
            }

            UpdateStats();
        }

        private void UpdateStats()
        {
            if (m_Stats == null)
            {
                return;
            }

            // The Fps > 0 check keeps 1000 / Fps from dividing by zero; at 72 fps the line reads
            // "72 fps, 13.9 ms".
            string fps = fpsCounter != null && fpsCounter.Fps > 0f
                ? fpsCounter.Fps.ToString("0") + " fps, " + (1000f / fpsCounter.Fps).ToString("0.0") + " ms (worst " + fpsCounter.WorstFrameMs.ToString("0.0") + " ms)"
                : "measuring...";

            int trackTriangles = 0;
            string track = "no track";
            if (builder != null && builder.connector != null)
            {
                // A missing TrackFrames shows "?" for length, and a missing mesh leaves zero
                // triangles.
                TrackFrames frames = builder.connector.GetComponent<TrackFrames>();
                Mesh mesh = builder.connector.GetComponent<MeshFilter>().sharedMesh;
                if (mesh != null)
                {
                    trackTriangles = TriangleCount(mesh);
                }

                // Length is frames.Length times 16; a length of 5 shows "80 m full-size".
                track = builder.anchors.Count + " pieces, " + (frames != null ? (frames.Length * 16f).ToString("0") + " m full-size" : "?") + ", " + CoasterTypes.Get(builder.coasterType).name.ToLower();
            }

            // Supports that are switched off count as zero triangles.
            int supportTriangles = supports != null && supports.enabled ? supports.TriangleCount : 0;

            m_Stats.text = "Version " + Application.version
                + "\n" + fps
                + "\nTrack: " + track
                + "\nTriangles: track " + (trackTriangles / 1000f).ToString("0.0") + "k, supports " + (supportTriangles / 1000f).ToString("0.0") + "k"
                + "\nGround shadow redraws: " + (groundShadow != null ? groundShadow.Renders.ToString() : "-")
                + ", time scale " + Time.timeScale.ToString("0.##")
                + ", render scale " + (k_RenderScales[m_RenderScaleIndex] * 100f).ToString("0") + "%";
        }

        private static int TriangleCount(Mesh mesh)
        {
            // Sums in a long, each submesh's index count divided by three, and narrows to int only
            // once at the end.
            long n = 0;
            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                n += mesh.GetIndexCount(i) / 3;
            }

            return (int)n;
        }

        // Loads a fixed test track, for measuring frame rate against something the same every
        // time.
        private void LoadTest(CoasterType type)
        {
            // Test tracks load only while the builder is in editing mode.
            if (builder == null || !builder.Editing)
            {
                return;
            }

            DebugTracks.Load(builder, type);
        }

        private void ClearTrack()
        {
            if (builder == null || !builder.Editing)
            {
                return;
            }

            // A closed track is toggled open before its pieces are removed.
            if (builder.closed)
            {
                builder.ToggleLink();
            }

            // Ends only if each RemoveSegment call shrinks anchors; it runs until none are left.
            while (builder.anchors.Count > 0)
            {
                builder.RemoveSegment();
            }
        }

        private void ReturnToSpawn()
        {
            XROrigin origin = FindAnyObjectByType<XROrigin>();
            if (origin == null || spawnPoint == null)
            {
                return;
            }

            // The character controller is disabled around the move and enabled again after, the
            // usual way to teleport an object that carries one.
            CharacterController body = origin.GetComponent<CharacterController>();
            if (body != null)
            {
                body.enabled = false;
            }

            // Places the camera at the spawn point raised by the camera's current height in origin
            // space, keeping the player's head height.
            origin.MoveCameraToWorldLocation(spawnPoint.position + Vector3.up * origin.CameraInOriginSpaceHeight);
            // Then turns the rig so its up matches the spawn point's up and the camera looks along
            // its forward.
            origin.MatchOriginUpCameraForward(spawnPoint.up, spawnPoint.forward);

            if (body != null)
            {
                body.enabled = true;
            }
        }

        private void ToggleSlowMotion()
        {
            m_SlowMotion = !m_SlowMotion;
            // Quarter speed while on, normal speed while off.
            Time.timeScale = m_SlowMotion ? 0.25f : 1f;
        }

        /// <summary>
        /// Read by the slow motion button's label and lit test.
        /// </summary>
        private bool m_SlowMotion;

        // Supports have no renderer of their own, so toggling hides the mesh holder, which
        // is the one drawing. The ground shadow has to be redrawn with them, or it would
        // keep casting the shadow of the supports that are no longer there.
        private void ToggleSupports()
        {
            if (supports == null)
            {
                return;
            }

            bool on = !supports.enabled;
            supports.enabled = on;

            MeshRenderer renderer;
            if (supports.output != null && supports.output.TryGetComponent(out renderer))
            {
                renderer.enabled = on;
            }

            // Toggling back on rebuilds every support, so they all come back at once.
            if (on)
            {
                supports.RebuildAll();
            }

            // Only an enabled ground shadow is redrawn here.
            if (groundShadow != null && groundShadow.enabled)
            {
                groundShadow.RenderNow();
            }
        }

        // Turns the faked soft shadow under the track off and on, to compare.
        private void ToggleGroundShadows()
        {
            if (groundShadow != null)
            {
                groundShadow.enabled = !groundShadow.enabled;
            }
        }

        private void ToggleRealtimeShadows()
        {
            if (sun != null)
            {
                // Turning back on restores the mode remembered in Awake rather than a fixed one.
                sun.shadows = sun.shadows == LightShadows.None ? m_SunShadows : LightShadows.None;
            }
        }

        // Trading eye-buffer resolution for frame rate, which is the standard move on a
        // standalone headset. 100% is what the build asks for.
        private void CycleRenderScale()
        {
            // Wraps from the last entry to the first: after 120% comes 70%.
            m_RenderScaleIndex = (m_RenderScaleIndex + 1) % k_RenderScales.Length;
            XRSettings.eyeTextureResolutionScale = k_RenderScales[m_RenderScaleIndex];
        }

        /// <summary>
        /// One record per board button. Its text and tile are only set in CreateButton, and Refresh
        /// reads both, so Layout has to run before any refresh.
        /// </summary>
        private class Button
        {
            public string name;
            public Func<string> label;
            public Func<bool> active;
            public Action press;
            public TextMeshPro text;
            public Renderer tile;
        }
    }
}
