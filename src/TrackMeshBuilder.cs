/*
 * Regenerates one mesh for the container's spline in one of three track styles, rebuilding only
 * the curves that changed. Rebuild syncs TrackFrames, rebuilds the per-curve chunks whose curve
 * version moved (or all of them after a style, curve-count, loop or inspector change), then
 * appends every chunk into one builder and writes it to the shared mesh. BuildChunk sets the
 * per-chunk fields (builder, curve, length, cap flags), and the sweep, placement and hardware
 * helpers read them, so those helpers only work during a BuildChunk call. Track shapes are 2D
 * profiles in each frame's (right, up) plane, swept along rings sampled from the curve, while ties
 * and hardware are boxes placed at even spacing. The builder's current submesh slot decides which
 * material each piece gets, so every style switches slots before it emits geometry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Builds a mesh for the track spline: half-pipe, a B&amp;M steel coaster (paired round running rails
    /// over a box spine joined by tie plates, plus ride hardware per piece type), or a wooden coaster (two
    /// wood rails topped with steel straps, cross ties, and a catwalk with handrails).
    ///
    /// The mesh is built in chunks, one per curve, which are merged into a single dynamic mesh.
    /// </summary>
    [ExecuteAlways]
    [DefaultExecutionOrder(100)]
    [RequireComponent(typeof(SplineContainer), typeof(MeshFilter), typeof(MeshRenderer))]
    public class TrackMeshBuilder : MonoBehaviour
    {
        /// <summary>
        /// Picks which of BuildHalfPipe, BuildBM or BuildWooden each chunk runs; Rebuild compares
        /// it against m_BuiltStyle, so switching it rebuilds every chunk rather than only changed
        /// curves.
        /// </summary>
        public TrackStyle style = TrackStyle.BM;

        /// <summary>
        /// BuildChunk samples ceil(curveLength × this) + 1 rings, at least 2; a 0.37 m curve at 20
        /// gives ceil(7.4) + 1 = 9 rings. Only swept profiles follow this count; ties and hardware
        /// use their own spacings.
        /// </summary>
        [Tooltip("Rings per meter along the spline.")]
        [Min(1f)] public float segmentsPerMeter = 20f;
        /// <summary>
        /// In BuildHalfPipe this sets the sign on frame.up in the arc directions: false sweeps the
        /// arc through −up so the trough opens upward, true sweeps it through +up.
        /// </summary>
        [Tooltip("Flip the trough so the open side faces down (a dome).")]
        public bool openSideDown;

        /// <summary>
        /// The inner wall radius is radius − thickness, clamped to at least 1 mm, so the defaults
        /// give 0.08 − 0.015 = 0.065 m; arcSegments + 1 points span the half circle.
        /// </summary>
        [Header("Half-pipe")]
        [Tooltip("Outer radius of the half-pipe, in meters.")]
        [Min(0.01f)] public float radius = 0.08f;
        [Tooltip("Wall thickness, in meters.")]
        [Min(0.001f)] public float thickness = 0.015f;
        [Tooltip("Segments around the half circle.")]
        [Range(2, 32)] public int arcSegments = 12;

        /// <summary>
        /// The wooden style also reads railGauge and railRadius: its straps are centered at
        /// ±railGauge/2 and topped at railRadius above the frame origin.
        /// </summary>
        [Header("B&M")]
        [Tooltip("Distance between the centers of the two running rails, in meters.")]
        [Min(0.01f)] public float railGauge = 0.07f;
        [Min(0.001f)] public float railRadius = 0.0055f;
        [Range(4, 24)] public int railSides = 10;
        /// <summary>
        /// The spine box is centered spineDrop below the frame origin, so with the defaults its top
        /// sits at −0.04 + 0.015 = −0.025 m, the height SpineTop reports for hardware.
        /// </summary>
        [Min(0.005f)] public float spineWidth = 0.030f;
        [Min(0.005f)] public float spineHeight = 0.030f;
        [Tooltip("How far the spine's center sits below the rails, in meters.")]
        [Min(0f)] public float spineDrop = 0.04f;
        /// <summary>
        /// PlaceAlong rounds curve length over this spacing to a whole count, so the real spacing
        /// stretches or shrinks to fit each curve exactly.
        /// </summary>
        [Tooltip("Distance between tie plates along the track, in meters.")]
        [Min(0.01f)] public float tieSpacing = 0.05f;
        /// <summary>
        /// Both dimensions feed AddTiePlate: thickness is measured along frame.forward, width
        /// across the line from rail to spine.
        /// </summary>
        [Tooltip("Tie plate thickness along the track, in meters.")]
        [Min(0.001f)] public float tieThickness = 0.005f;
        [Tooltip("Tie plate width across its face, in meters.")]
        [Min(0.001f)] public float tieWidth = 0.008f;

        [Header("Wooden")]
        [Tooltip("Width of each stacked wooden rail, in meters.")]
        [Min(0.002f)] public float woodRailWidth = 0.016f;
        /// <summary>
        /// The wooden rails run from −woodRailDepth up to the strap's underside; cross ties hang
        /// directly below that depth, and SpineTop mounts hardware there.
        /// </summary>
        [Tooltip("How far the wooden rails reach below the running surface, in meters.")]
        [Min(0.002f)] public float woodRailDepth = 0.030f;
        [Tooltip("Width of the steel running strap on top of each wooden rail, in meters.")]
        [Min(0.002f)] public float strapWidth = 0.012f;
        /// <summary>
        /// The strap occupies railRadius − strapThickness up to railRadius, which with the defaults
        /// is 3.5 mm to 5.5 mm above the frame origin.
        /// </summary>
        [Min(0.0005f)] public float strapThickness = 0.002f;
        [Tooltip("Distance between cross ties along the track, in meters.")]
        [Min(0.01f)] public float woodTieSpacing = 0.035f;
        [Tooltip("Cross tie length across the track, in meters.")]
        [Min(0.01f)] public float woodTieLength = 0.120f;
        /// <summary>
        /// Added to half the tie length to give each catwalk side's width on level track; with the
        /// defaults 0.06 + 0.045 = 0.105 m from the track center.
        /// </summary>
        [Tooltip("Walkable width beyond the ends of the cross ties on each side, in meters (about 0.7 m at full size).")]
        public float catwalkWalkWidth = 0.045f;
        [Tooltip("Gap between the bottom of the cross ties and the catwalk deck, in meters.")]
        public float catwalkGap = 0.008f;
        /// <summary>
        /// BuildCatwalk widens the low side to at least riderHeadHeight × sin(bank) +
        /// headClearance; at a 90° bank the defaults give 0.09 + 0.03 = 0.12 m, beyond the 0.105 m
        /// base width, while at 30° they give 0.075 m and the base width wins.
        /// </summary>
        [Tooltip("Height of a seated rider's head above the rails, in meters. On banked track the catwalk " +
                 "on the low side widens to reach past where the head leans out.")]
        public float riderHeadHeight = 0.09f;
        [Tooltip("Extra catwalk beyond the rider's head on banked track, in meters.")]
        public float headClearance = 0.03f;
        /// <summary>
        /// The fade runs SmoothStep over bankAngle / catwalkFadeAngle, so at the default 20° the
        /// high side is half faded at 10° and gone at 20°; its handrail is dropped once the fade
        /// passes one half.
        /// </summary>
        [Tooltip("Bank angle over which the high side's catwalk folds away, in degrees.")]
        [Range(1f, 45f)] public float catwalkFadeAngle = 20f;
        /// <summary>
        /// Posts rise from the deck plane to this height and the rail tube is centered on it.
        /// </summary>
        [Tooltip("Handrail height above the catwalk deck, in meters.")]
        public float handrailHeight = 0.030f;

        // Ride-hardware pieces, indexed by submesh. The slot order is fixed.
        //
        //   0 track      spine + running surface
        //   1 chain      chain lift
        //   2 brakes     brake fins
        //   3 tires      friction wheels
        //   4 motors     launch units
        //   5 wood       wooden rails and catwalk (wooden coaster only)
        //   6 strap      steel straps on the wooden rails and handrails
        private const int k_TrackSlot = 0;
        private const int k_ChainSlot = 1;
        private const int k_BrakeSlot = 2;
        private const int k_TireSlot = 3;
        private const int k_MotorSlot = 4;
        private const int k_WoodSlot = 5;
        private const int k_StrapSlot = 6;
        private const int k_LastSlot = k_StrapSlot;

        /// <summary>
        /// Extra depth below woodRailDepth at which BuildCatwalk measures the tie ends, and also
        /// how far the deck's inner edge tucks inside the tie edge.
        /// </summary>
        private const float k_CatwalkTuck = 0.008f;

        /// <summary>
        /// Found in OnEnable. Without m_Connector no ride hardware is built; without m_Frames,
        /// Rebuild does nothing.
        /// </summary>
        private SplineContainer m_Container;
        private TrackSplineConnector m_Connector;
        private TrackFrames m_Frames;
        private Mesh m_Mesh;
        /// <summary>
        /// m_Dirty asks for a rebuild of changed curves only; m_AllDirty also forces every chunk
        /// and is set only by OnValidate and MarkDirty.
        /// </summary>
        private bool m_Dirty = true;
        private bool m_AllDirty = true;
        // Last style and curve-loop state built, to detect a change that has to rebuild every chunk.
        private TrackStyle m_BuiltStyle;
        private bool m_BuiltClosed;

        // One chunk per curve, rebuilt only when that curve's shape changes. The chunks are merged into
        // one mesh.
        private readonly List<MeshBuilder> m_Chunks = new List<MeshBuilder>();
        /// <summary>
        /// Parallel to m_Chunks: the curve version each chunk was last built from. A chunk is
        /// skipped while this still equals TrackFrames.CurveVersion for its curve.
        /// </summary>
        private readonly List<int> m_ChunkVersions = new List<int>();
        private readonly MeshBuilder m_Combined = new MeshBuilder();
        /// <summary>
        /// Per-chunk working state. BuildChunk sets it before any style builder runs, and
        /// PlaceAlong, the sweeps and the hardware builders read it.
        /// </summary>
        private MeshBuilder m_Builder;
        private int m_Curve;
        private float m_CurveStart;
        private float m_CurveLength;
        /// <summary>
        /// Read by SweepSections and BuildHalfPipe to decide whether to close a swept end;
        /// BuildHandrail overrides both briefly and then restores them.
        /// </summary>
        private bool m_CapStart;
        private bool m_CapEnd;

        private void OnEnable()
        {
            // Components are looked up only here, so a TrackSplineConnector or TrackFrames added
            // or removed later is noticed only on the next enable.
            m_Container = GetComponent<SplineContainer>();
            m_Connector = GetComponent<TrackSplineConnector>();
            m_Frames = GetComponent<TrackFrames>();

            // The mesh is created once and kept across disable and enable, so the MeshFilter
            // receives the same instance each time.
            if (m_Mesh == null)
            {
                m_Mesh = new Mesh
                {
                    name = "Track Mesh",
                    // DontSave: the mesh is rebuilt from the spline, so it is never serialized.
                    hideFlags = HideFlags.DontSave,
                };
                // MarkDynamic tells Unity the buffers will be rewritten often, as they are on each
                // rebuild.
                m_Mesh.MarkDynamic();
            }

            GetComponent<MeshFilter>().sharedMesh = m_Mesh;
            // Spline.Changed is a static event raised for every spline, which is why OnDisable
            // detaches the handler again.
            Spline.Changed += OnSplineChanged;
            m_Dirty = true;
            Rebuild();
        }

        private void OnDisable()
        {
            Spline.Changed -= OnSplineChanged;
        }

        private void OnDestroy()
        {
            if (m_Mesh == null)
            {
                return;
            }
            // Destroy is not allowed outside play mode, so edit-mode teardown uses
            // DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(m_Mesh);
            }
            else
            {
                DestroyImmediate(m_Mesh);
            }
        }

        private void OnValidate()
        {
            // An inspector edit can change any dimension, so every chunk is marked; the rebuild
            // itself waits for LateUpdate or the next change to this spline.
            m_Dirty = true;
            m_AllDirty = true;
        }

        private void OnSplineChanged(Spline spline, int knotIndex, SplineModification modification)
        {
            // Edits to other splines are ignored; only this container's own spline marks the mesh
            // dirty.
            if (m_Container == null || !ReferenceEquals(spline, m_Container.Spline))
            {
                return;
            }
            m_Dirty = true;
            // Outside play mode LateUpdate isn't called every frame, so rebuild now.
            if (!Application.isPlaying)
            {
                Rebuild();
            }
        }

        private void LateUpdate()
        {
            // DefaultExecutionOrder(100) makes this LateUpdate run after scripts at the default
            // order, so spline changes they make in the same frame are picked up.
            if (m_Dirty)
            {
                Rebuild();
            }
        }

        /// <summary>
        /// Bumps once per rebuild.
        /// </summary>
        public int Version { get; private set; }

        /// <summary>
        /// Forces a full rebuild at the next LateUpdate or Rebuild call, for changes that
        /// Spline.Changed doesn't report.
        /// </summary>
        public void MarkDirty()
        {
            m_Dirty = true;
            m_AllDirty = true;
        }

        public void Rebuild()
        {
            // The flag is cleared before the component check, so missing components don't cause a
            // retry every frame; Version then stays the same.
            m_Dirty = false;
            if (m_Container == null || m_Mesh == null || m_Frames == null)
            {
                return;
            }

            // Sync refreshes the sampled frames and curve versions before the count and the
            // versions are read below.
            m_Frames.Sync();
            int curves = m_Frames.CurveCount;

            // A style, curve count or loop change rebuilds all chunks.
            bool allChunks = m_AllDirty ||
                style != m_BuiltStyle ||
                curves != m_Chunks.Count ||
                m_Frames.Closed != m_BuiltClosed;
            // The built style and loop state are recorded here so that later partial rebuilds
            // compare against what was actually built.
            m_AllDirty = false;
            m_BuiltStyle = style;
            m_BuiltClosed = m_Frames.Closed;

            // Chunks are trimmed or added at the end to match the curve count; any count change
            // already forces allChunks, so new chunks are always built.
            while (m_Chunks.Count > curves)
            {
                m_Chunks.RemoveAt(m_Chunks.Count - 1);
                m_ChunkVersions.RemoveAt(m_ChunkVersions.Count - 1);
            }
            while (m_Chunks.Count < curves)
            {
                m_Chunks.Add(new MeshBuilder());
                m_ChunkVersions.Add(-1);
            }

            for (int c = 0; c < curves; c++)
            {
                int version = m_Frames.CurveVersion(c);
                // Unchanged curves keep their previous chunk geometry and skip BuildChunk.
                if (!allChunks && m_ChunkVersions[c] == version)
                {
                    continue;
                }
                m_ChunkVersions[c] = version;
                BuildChunk(c, curves);
            }

            // The combined builder is reset and its slots set the same way BuildChunk does for
            // each chunk, then all chunks are appended in curve order and written to the mesh in
            // one pass.
            m_Combined.Clear();
            m_Combined.Submesh = k_LastSlot;
            m_Combined.Submesh = k_TrackSlot;
            foreach (MeshBuilder chunk in m_Chunks)
            {
                m_Combined.Append(chunk);
            }
            m_Combined.WriteTo(m_Mesh);
            // Incremented only after the mesh is written; an early return leaves it unchanged.
            Version++;
        }

        private void BuildChunk(int curve, int curves)
        {
            // The chunk's builder is reused and cleared, then set to the last slot and back to the
            // track slot, as in Rebuild.
            m_Builder = m_Chunks[curve];
            m_Builder.Clear();
            m_Builder.Submesh = k_LastSlot;
            m_Builder.Submesh = k_TrackSlot;

            // Each helper below reads these fields while this chunk builds.
            m_Curve = curve;
            m_CurveStart = m_Frames.CurveStart(curve);
            m_CurveLength = m_Frames.CurveLength(curve);
            // Caps close the open ends of a non-looping spline; a looping spline has no ends.
            m_CapStart = !m_Frames.Closed && curve == 0;
            // Only the first curve gets a start cap and only the last an end cap, and neither on a
            // closed loop, so joins between chunks stay open; a single open curve gets both.
            m_CapEnd = !m_Frames.Closed && curve == curves - 1;

            int rings = Mathf.Max(2, Mathf.CeilToInt(m_CurveLength * segmentsPerMeter) + 1);
            TrackFrames.Frame[] frames = new TrackFrames.Frame[rings];
            for (int i = 0; i < rings; i++)
            {
                // Rings sit at equal steps of m_CurveLength / (rings − 1) from 0 to the full
                // length, so the first and last rings land exactly on the curve's two ends.
                frames[i] = m_Frames.FrameOnCurve(curve, m_CurveLength * i / (rings - 1f));
            }

            // Any other style value adds no track to the chunk.
            switch (style)
            {
                case TrackStyle.HalfPipe: BuildHalfPipe(frames); break;
                case TrackStyle.BM: BuildBM(frames); break;
                case TrackStyle.Wooden: BuildWooden(frames); break;
            }
            m_Builder.Submesh = k_TrackSlot;
        }

        // ---- B&M steel coaster ------------------------------------------------------------------

        /// <summary>Places items along the curve at roughly <paramref name="spacing"/> meters, each at the
        /// midpoint of its span.</summary>
        private void PlaceAlong(float spacing, Action<TrackFrames.Frame> place)
        {
            // count = max(1, round(length / spacing)) and step = length / count; a 0.23 m curve at
            // 0.05 m spacing gives round(4.6) = 5 items 0.046 m apart, the first at 0.023 m. A
            // curve shorter than half the spacing still gets one item, at its midpoint.
            int count = Mathf.Max(1, Mathf.RoundToInt(m_CurveLength / spacing));
            float step = m_CurveLength / count;
            for (int i = 0; i < count; i++)
            {
                place(m_Frames.FrameOnCurve(m_Curve, (i + 0.5f) * step));
            }
        }

        private void BuildBM(TrackFrames.Frame[] frames)
        {
            // Every BM profile is laid out in the frame's (right, up) plane with its origin at the
            // center of the running surface.
            float halfGauge = 0.5f * railGauge;

            // Running rails: round tubes.
            Vector2[] railProfile = new Vector2[railSides];
            // Points go counterclockwise around the origin; Offset then moves one copy to each
            // rail center at ±halfGauge.
            for (int i = 0; i < railSides; i++)
            {
                float angle = 2f * Mathf.PI * i / railSides;
                railProfile[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * railRadius;
            }
            SweepConvex(frames, Offset(railProfile, -halfGauge, 0f), smooth: true);
            SweepConvex(frames, Offset(railProfile, halfGauge, 0f), smooth: true);

            // Spine: faceted box below the rails.
            float halfW = spineWidth * 0.5f, halfH = spineHeight * 0.5f;
            // Corners run counterclockwise from bottom left, the order SweepSections needs for its
            // faceted normals to face outward.
            Vector2[] spine =
            {
                new Vector2(-halfW, -spineDrop - halfH), new Vector2(halfW, -spineDrop - halfH),
                new Vector2(halfW, -spineDrop + halfH), new Vector2(-halfW, -spineDrop + halfH),
            };
            SweepConvex(frames, spine, smooth: false);

            // Tie plates: connecting each rail to the spine's upper edge.
            PlaceAlong(tieSpacing, frame =>
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector2 railXY = new Vector2(side * halfGauge, 0f);
                    // The spine end sits at 80% of the spine's half width and 90% of its half
                    // height above its center, just inside that side's upper corner, so both ends
                    // of the plate sink into solid geometry.
                    Vector2 spineXY = new Vector2(side * halfW * 0.8f, -spineDrop + halfH * 0.9f);
                    AddTiePlate(frame, railXY, spineXY);
                }
            });

            // Hardware comes after the track pieces and leaves the builder on the track slot.
            BuildSegmentDetails();
        }

        // ---- Wooden coaster ---------------------------------------------------------------------

        private void BuildWooden(TrackFrames.Frame[] frames)
        {
            float halfGauge = 0.5f * railGauge;
            float outer = railRadius;            // top of the stack sits on the running surface
            // With the defaults the strap spans 0.0035 to 0.0055 m and the wooden rail 0.0035 down
            // to −0.03 m, meeting at inner.
            float inner = railRadius - strapThickness;
            float half = strapWidth * 0.5f;
            float woodHalf = woodRailWidth * 0.5f;

            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * halfGauge;
                // Steel strap on top.
                m_Builder.Submesh = k_StrapSlot;
                // The slot is switched before each sweep because the builder files geometry under
                // whichever submesh is current.
                SweepConvex(frames, Box(x - half, x + half, inner, outer), smooth: false);
                // Wooden rail under it.
                m_Builder.Submesh = k_WoodSlot;
                SweepConvex(frames, Box(x - woodHalf, x + woodHalf, -woodRailDepth, inner), smooth: false);
            }

            // Cross ties.
            m_Builder.Submesh = k_WoodSlot;
            // Each tie is 8 mm tall and 10 mm along the track, woodTieLength across, with its top
            // at −woodRailDepth, flush with the rails' bottom.
            PlaceAlong(woodTieSpacing, frame =>
            {
                AddBox(frame, new Vector3(0f, -woodRailDepth - 0.004f, 0f),
                    new Vector3(woodTieLength * 0.5f, 0.004f, 0.005f));
            });

            // The catwalk sets its own slots; the reset after the hardware leaves the builder on
            // the track slot.
            BuildCatwalk(frames);
            BuildSegmentDetails();
            m_Builder.Submesh = k_TrackSlot;
        }

        /// <summary>
        /// Walkable catwalk on both sides of the cross ties, in a plane kept level across the track and
        /// dropped catwalkGap below the lower tie end. On banked track the low side widens to reach past
        /// a seated rider's leaning head, while the high side narrows to the ties' edge and fades out over
        /// catwalkFadeAngle, taking its handrail with it.
        /// </summary>
        private void BuildCatwalk(TrackFrames.Frame[] frames)
        {
            // Per ring: level holds the deck plane's frame, left and right each side's outer deck
            // width, leftVis and rightVis a fade from 1 to 0, and inner the deck's inner edge.
            int rings = frames.Length;
            TrackFrames.Frame[] level = new TrackFrames.Frame[rings];
            float[] left = new float[rings];
            float[] right = new float[rings];
            float[] leftVis = new float[rings];
            float[] rightVis = new float[rings];
            float[] inner = new float[rings];

            float halfTie = 0.5f * woodTieLength;
            float dropBelowTies = woodRailDepth + k_CatwalkTuck;
            for (int ring = 0; ring < rings; ring++)
            {
                TrackFrames.Frame frame = frames[ring];
                // Level sideways direction, falling back to the frame's right on vertical track.
                Vector3 outward = Vector3.Cross(Vector3.up, frame.forward);
                // Cross(up, forward) is horizontal and square to the track; on a vertical section
                // it vanishes, so the frame's own right is used instead.
                outward = outward.sqrMagnitude > 1e-6f ? outward.normalized : frame.right;

                // bank is the sine of the roll, positive when frame.right dips; the clamp keeps
                // Asin's input in range.
                float bank = Mathf.Clamp(-frame.right.y, -1f, 1f);
                // SmoothStep clamps its input, so blend is 0 on level track and 1 from
                // catwalkFadeAngle on; at 20°, a 10° bank gives 0.5.
                float blend = Mathf.SmoothStep(0f, 1f,
                    Mathf.Asin(Mathf.Abs(bank)) * Mathf.Rad2Deg / catwalkFadeAngle);

                // The low side widens to reach past the rider's head; the high side narrows to the ties'
                // edge as the bank grows.
                float baseWidth = halfTie + catwalkWalkWidth;
                float farWidth = Mathf.Max(baseWidth, riderHeadHeight * Mathf.Abs(bank) + headClearance);
                // halfTie × cos(bank), the horizontal reach of a tie end; a 60° bank with the
                // defaults gives 0.06 × 0.5 = 0.03 m.
                float tieEdge = halfTie * Mathf.Sqrt(1f - bank * bank);
                // Narrows the high side from the base width toward tieEdge as blend goes from 0 to
                // 1.
                float lowWidth = Mathf.Lerp(baseWidth, tieEdge, blend);
                // Positive bank: frame.right is the low side.
                right[ring] = bank >= 0f ? farWidth : lowWidth;
                // At zero bank blend is 0 and farWidth reduces to max(baseWidth, headClearance),
                // so with the defaults both sides get the 0.105 m base width.
                left[ring] = bank >= 0f ? lowWidth : farWidth;
                rightVis[ring] = bank >= 0f ? 1f : 1f - blend;
                leftVis[ring] = bank >= 0f ? 1f - blend : 1f;
                // The deck starts k_CatwalkTuck inside the tie edge so it reaches under the ties,
                // and stops at zero once the tie edge gets shorter than the tuck.
                inner[ring] = Mathf.Max(0f, tieEdge - k_CatwalkTuck);

                // Drop the deck along its normal below the lower of the two tie ends, then by catwalkGap.
                Vector3 normal = Vector3.Cross(frame.forward, outward);
                // Both tie ends are measured woodRailDepth + k_CatwalkTuck below the rails, and
                // reach keeps the lower one, the smaller dot product. On level track reach is
                // −(0.03 + 0.008) = −0.038 m, so with the default gap the deck sits at −0.046 m.
                Vector3 cornerBase = frame.position - frame.up * dropBelowTies;
                float reach = Mathf.Min(
                    Vector3.Dot(normal, (cornerBase + frame.right * halfTie) - frame.position),
                    Vector3.Dot(normal, (cornerBase - frame.right * halfTie) - frame.position));
                // The level frame keeps forward but takes outward as right and the computed normal
                // as up, so profiles swept along it stay level across the track while following
                // its pitch.
                level[ring] = new TrackFrames.Frame
                {
                    position = frame.position + normal * (reach - catwalkGap),
                    forward = frame.forward,
                    right = outward,
                    up = normal,
                };
            }

            // Deck: a thin slab on each side.
            m_Builder.Submesh = k_WoodSlot;
            // Each slab is 4 mm thick under the level plane. Min stops the inner edge from passing
            // the outer one when a side narrows below inner, which leaves the slab at zero width
            // instead of inverted.
            SweepSections(level, i => Box(Mathf.Min(inner[i], right[i]), right[i], -0.004f, 0f),
                smooth: false);
            SweepSections(level, i => Box(-left[i], -Mathf.Min(inner[i], left[i]), -0.004f, 0f),
                smooth: false);

            // Handrails use the steel strap material.
            m_Builder.Submesh = k_StrapSlot;
            // Each handrail follows its side's outer deck edge and fade.
            BuildHandrail(level, right, rightVis, side: 1f);
            BuildHandrail(level, left, leftVis, side: -1f);
        }

        /// <summary>Posted guard rail along one side of the catwalk, split wherever the bank swallows it.</summary>
        private void BuildHandrail(TrackFrames.Frame[] level, float[] edge, float[] visibility, float side)
        {
            int rings = level.Length;

            // Split the rail wherever the bank folds its catwalk away, so the handrail doesn't stand
            // floating where there's no walk for it to guard.
            int start = -1;
            // The loop runs one step past the last ring, where visible is false, so a run that
            // reaches the end of the curve is still closed and built.
            for (int ring = 0; ring <= rings; ring++)
            {
                // A ring counts as visible while its fade is above one half; with the default 20°
                // fade that means a bank under 10° on the high side.
                bool visible = ring < rings && visibility[ring] > 0.5f;
                if (visible && start < 0)
                {
                    start = ring;
                }
                if (!visible && start >= 0)
                {
                    int end = ring - 1;
                    // A run of a single ring can't be swept, so it is skipped, posts included.
                    if (end > start)
                    {
                        int count = end - start + 1;
                        TrackFrames.Frame[] section = new TrackFrames.Frame[count];
                        float[] edges = new float[count];
                        for (int i = 0; i < count; i++)
                        {
                            section[i] = level[start + i];
                            edges[i] = edge[start + i];
                        }

                        // Cap the rail where it ends inside the curve, then restore the chunk's cap flags.
                        bool savedStart = m_CapStart;
                        bool savedEnd = m_CapEnd;
                        // Run ends inside the curve are always capped; ends at the curve's
                        // boundary keep the chunk's own flags, so looping joins and chunk joins
                        // stay open.
                        m_CapStart = start > 0 || savedStart;
                        m_CapEnd = end < rings - 1 || savedEnd;
                        SweepSections(section, i => RailSection(side * edges[i], handrailHeight),
                            smooth: true);
                        m_CapStart = savedStart;
                        m_CapEnd = savedEnd;
                        // Posts go on every second ring of the run: for count 5 on 0, 2 and 4; for
                        // count 4 on 0 and 2, plus the extra post at 3 below.
                        for (int i = 0; i < count; i += 2)
                        {
                            AddPost(section[i], side * edges[i], handrailHeight);
                        }
                        // A post at the last ring when the even step above skipped it.
                        if ((count - 1) % 2 != 0)
                        {
                            AddPost(section[count - 1], side * edges[count - 1], handrailHeight);
                        }
                    }
                    start = -1;
                }
            }
        }

        /// <summary>Small six-sided tube for the handrail, centered at (<paramref name="x"/>,
        /// <paramref name="height"/>).</summary>
        private static Vector2[] RailSection(float x, float height)
        {
            // A counterclockwise hexagon of 1.5 mm radius around (x, height), swept in smooth
            // mode.
            Vector2[] profile = new Vector2[6];
            for (int i = 0; i < profile.Length; i++)
            {
                float angle = 2f * Mathf.PI * i / profile.Length;
                profile[i] = new Vector2(x + Mathf.Cos(angle) * 0.0015f, height + Mathf.Sin(angle) * 0.0015f);
            }
            return profile;
        }

        private void AddPost(TrackFrames.Frame frame, float x, float height)
        {
            // A 2 mm square post from the deck plane at y = 0 up to height.
            AddBox(frame, new Vector3(x, height * 0.5f, 0f), new Vector3(0.001f, height * 0.5f, 0.001f));
        }

        private static Vector2[] Box(float left, float right, float bottom, float top)
        {
            // Corners counterclockwise from bottom left; SweepSections' faceted normals face
            // outward only in this order.
            return new[]
            {
                new Vector2(left, bottom), new Vector2(right, bottom),
                new Vector2(right, top), new Vector2(left, top),
            };
        }

        // ---- Ride-hardware details --------------------------------------------------------------

        private void BuildSegmentDetails()
        {
            // Without a TrackSplineConnector no hardware is built. Otherwise the curve's segment
            // type picks at most one builder, and any other type adds nothing.
            if (m_Connector == null)
            {
                return;
            }
            switch (m_Connector.GetCurveSettings(m_Curve).type)
            {
                case SegmentType.ChainLift: BuildChain(); break;
                case SegmentType.Brakes: BuildBrakes(); break;
                case SegmentType.FrictionWheels: BuildTires(); break;
                case SegmentType.Launch: BuildMotors(); break;
            }
            m_Builder.Submesh = k_TrackSlot;
        }

        /// <summary>Chain lift: a row of plates along the spine with small links on top.</summary>
        private void BuildChain()
        {
            // At the nominal 20 mm spacing the 20.2 mm plates slightly overlap, with their tops at
            // top + 3 mm. Links are centered at top + 3.8 mm with a 1.2 mm half height, so they
            // sink 0.4 mm into the plates.
            m_Builder.Submesh = k_ChainSlot;
            float top = SpineTop;
            PlaceAlong(0.020f, frame =>
            {
                AddBox(frame, new Vector3(0f, top + 0.0015f, 0f), new Vector3(0.006f, 0.0015f, 0.0101f));
            });
            PlaceAlong(0.007f, frame =>
            {
                AddBox(frame, new Vector3(0f, top + 0.0038f, 0f), new Vector3(0.0018f, 0.0012f, 0.0025f));
            });
        }

        /// <summary>Brake run: a base plate with a pair of fins every 9 cm.</summary>
        private void BuildBrakes()
        {
            // The base plate is 70 mm long and 3 mm tall. The two fins, 2 mm thick at ±3 mm, start
            // at the plate's top and rise 9 mm.
            m_Builder.Submesh = k_BrakeSlot;
            float top = SpineTop;
            PlaceAlong(0.09f, frame =>
            {
                AddBox(frame, new Vector3(0f, top + 0.0015f, 0f), new Vector3(0.006f, 0.0015f, 0.035f));
                for (int side = -1; side <= 1; side += 2)
                {
                    AddBox(frame, new Vector3(side * 0.003f, top + 0.0075f, 0f),
                        new Vector3(0.001f, 0.0045f, 0.033f));
                }
            });
        }

        private void BuildTires()
        {
            m_Builder.Submesh = k_TireSlot;
            float top = SpineTop;
            // A wheel on a base plate every 22 mm.
            PlaceAlong(0.022f, frame =>
            {
                // The wheel's radius equals its center height above top, so it rests on the
                // mounting surface; it is 6 mm wide across the track.
                AddWheel(frame, new Vector2(0f, top + 0.0075f), 0.0075f, 0.003f);
                AddBox(frame, new Vector3(0f, top + 0.001f, 0f), new Vector3(0.006f, 0.001f, 0.006f));
            });
        }

        private void BuildMotors()
        {
            m_Builder.Submesh = k_MotorSlot;
            float top = SpineTop;
            PlaceAlong(0.030f, frame =>
            {
                // Each launch unit is a pair of blocks at ±3.5 mm, each 2.4 mm thick, 13 mm tall
                // from top and 28 mm long.
                for (int side = -1; side <= 1; side += 2)
                {
                    AddBox(frame, new Vector3(side * 0.0035f, top + 0.0065f, 0f),
                        new Vector3(0.0012f, 0.0065f, 0.014f));
                }
            });
        }

        /// <summary>Height the ride hardware sits on: the spine's top, or the wooden rails' bottom.</summary>
        private float SpineTop => style == TrackStyle.Wooden
            ? -woodRailDepth
            : -spineDrop + spineHeight * 0.5f;

        private void AddBox(TrackFrames.Frame frame, Vector3 center, Vector3 half)
        {
            // center.x and center.y go through frame.Offset, and center.z runs along forward; half
            // holds half extents along right, up and forward, and each face is one AddFlatQuad
            // with that face's normal.
            Vector3 c = frame.Offset(center.x, center.y) + frame.forward * center.z;
            Vector3 r = frame.right * half.x, u = frame.up * half.y, f = frame.forward * half.z;
            m_Builder.AddFlatQuad(c + r - u - f, c + r + u - f, c + r + u + f, c + r - u + f, frame.right);
            m_Builder.AddFlatQuad(c - r - u - f, c - r + u - f, c - r + u + f, c - r - u + f, -frame.right);
            m_Builder.AddFlatQuad(c - r + u - f, c + r + u - f, c + r + u + f, c - r + u + f, frame.up);
            m_Builder.AddFlatQuad(c - r - u - f, c + r - u - f, c + r - u + f, c - r - u + f, -frame.up);
            m_Builder.AddFlatQuad(c - r - u + f, c + r - u + f, c + r + u + f, c - r + u + f, frame.forward);
            m_Builder.AddFlatQuad(c - r - u - f, c + r - u - f, c + r + u - f, c - r + u - f, -frame.forward);
        }

        /// <summary>Cylinder with its axis across the track and flat ends.</summary>
        private void AddWheel(TrackFrames.Frame frame, Vector2 center, float wheelRadius, float halfWidth)
        {
            // The wheel's axis lies along frame.right, so the tread turns in the up/forward plane.
            const int k_Sides = 10;
            Vector3 c = frame.Offset(center.x, center.y);
            int firstRing = -1;
            // Each angle adds two vertices, left rim then right rim, so firstRing + 2i is left and
            // the next index is right; the indexing below relies on AddVertex returning
            // consecutive indices.
            for (int i = 0; i < k_Sides; i++)
            {
                float angle = 2f * Mathf.PI * i / k_Sides;
                Vector3 radial = frame.up * Mathf.Cos(angle) + frame.forward * Mathf.Sin(angle);
                int index = m_Builder.AddVertex(c + radial * wheelRadius - frame.right * halfWidth, radial);
                m_Builder.AddVertex(c + radial * wheelRadius + frame.right * halfWidth, radial);
                if (firstRing < 0) firstRing = index;
            }
            for (int i = 0; i < k_Sides; i++)
            {
                // The modulo joins the last tread face back to the first.
                int a = firstRing + i * 2, b = firstRing + ((i + 1) % k_Sides) * 2;
                m_Builder.AddQuad(a, b, b + 1, a + 1, m_Builder.GetNormal(a) + m_Builder.GetNormal(b));
            }
            // Each end cap is a fan with its own vertices carrying the flat ±right normal, kept
            // apart from the tread's radial normals.
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 right = frame.right * side;
                int cap = m_Builder.AddVertex(c + right * halfWidth, right);
                int prev = -1, first = -1;
                for (int i = 0; i < k_Sides; i++)
                {
                    float angle = 2f * Mathf.PI * i / k_Sides;
                    Vector3 radial = frame.up * Mathf.Cos(angle) + frame.forward * Mathf.Sin(angle);
                    int index = m_Builder.AddVertex(c + radial * wheelRadius + right * halfWidth, right);
                    if (prev >= 0) m_Builder.AddTriangle(cap, prev, index, right); else first = index;
                    prev = index;
                }
                m_Builder.AddTriangle(cap, prev, first, right);
            }
        }

        // ---- Sweeping ---------------------------------------------------------------------------

        private static Vector2[] Offset(Vector2[] points, float x, float y)
        {
            // Returns a translated copy and leaves the input array unchanged.
            Vector2[] result = new Vector2[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                result[i] = points[i] + new Vector2(x, y);
            }
            return result;
        }

        /// <summary>
        /// Sweeps a convex profile along the frames. Smooth sweeps share one vertex per profile point and
        /// average the face normals (tubes); faceted sweeps give every quad its own profile edge (boxes and
        /// strips whose crease is the point of them).
        /// </summary>
        private void SweepConvex(TrackFrames.Frame[] frames, Vector2[] section, bool smooth)
        {
            // Passes the same profile array for every ring.
            SweepSections(frames, i => section, smooth);
        }

        /// <summary>
        /// The general sweep: the profile can differ per ring. Open ends are capped with a triangle fan
        /// from the section's center when m_CapStart or m_CapEnd is set.
        /// </summary>
        private void SweepSections(TrackFrames.Frame[] frames, Func<int, Vector2[]> sectionAt, bool smooth)
        {
            // Every section from sectionAt must have ring 0's point count; the index arithmetic
            // below depends on it.
            int points = sectionAt(0).Length;
            if (smooth)
            {
                // Smooth mode adds one vertex per point per ring, with its normal pointing from
                // the section's center out through the point, which suits round profiles.
                int first = -1;
                for (int i = 0; i < frames.Length; i++)
                {
                    Vector2[] section = sectionAt(i);
                    Vector2 centroid = Center(section);
                    for (int p = 0; p < points; p++)
                    {
                        Vector2 radial = (section[p] - centroid).normalized;
                        int index = m_Builder.AddVertex(
                            frames[i].Offset(section[p].x, section[p].y),
                            frames[i].right * radial.x + frames[i].up * radial.y);
                        if (first < 0)
                        {
                            first = index;
                        }
                    }
                }
                // The vertex for ring i and point p is first + i × points + p; each quad joins
                // points p and p + 1 (wrapping) on rings i and i + 1.
                for (int i = 0; i < frames.Length - 1; i++)
                {
                    for (int p = 0; p < points; p++)
                    {
                        int q = (p + 1) % points;
                        int a = first + i * points + p;
                        int b = first + i * points + q;
                        int c = first + (i + 1) * points + q;
                        int d = first + (i + 1) * points + p;
                        m_Builder.AddQuad(a, b, c, d, m_Builder.GetNormal(a) + m_Builder.GetNormal(c));
                    }
                }
            }
            else
            {
                // Faceted mode sweeps each profile edge as its own strip with two vertices per
                // ring, so neighboring strips share no normals.
                for (int p = 0; p < points; p++)
                {
                    int first = -1;
                    for (int i = 0; i < frames.Length; i++)
                    {
                        Vector2[] section = sectionAt(i);
                        Vector2 from = section[p];
                        Vector2 to = section[(p + 1) % points];
                        Vector2 along = to - from;
                        // Turning the edge direction clockwise gives the outward normal of a
                        // counterclockwise profile; a bottom edge running (+1, 0) gets (0, −1).
                        Vector2 facet = new Vector2(along.y, -along.x).normalized;
                        Vector3 normal = frames[i].right * facet.x + frames[i].up * facet.y;
                        int index = m_Builder.AddVertex(frames[i].Offset(from.x, from.y), normal);
                        m_Builder.AddVertex(frames[i].Offset(to.x, to.y), normal);
                        if (first < 0)
                        {
                            first = index;
                        }
                    }
                    for (int i = 0; i < frames.Length - 1; i++)
                    {
                        // Within a strip, ring i's from and to vertices are a and a + 1, and ring
                        // i + 1's are a + 2 and a + 3.
                        int a = first + i * 2;
                        m_Builder.AddQuad(a, a + 1, a + 3, a + 2,
                            m_Builder.GetNormal(a) + m_Builder.GetNormal(a + 2));
                    }
                }
            }
            // Caps use the first and last rings' sections and face backward and forward along the
            // track.
            if (m_CapStart)
            {
                Vector2[] front = sectionAt(0);
                AddSectionCap(frames[0], front, Center(front), -frames[0].forward);
            }
            if (m_CapEnd)
            {
                Vector2[] back = sectionAt(frames.Length - 1);
                TrackFrames.Frame frame = frames[frames.Length - 1];
                AddSectionCap(frame, back, Center(back), frame.forward);
            }
        }

        private static Vector2 Center(Vector2[] section)
        {
            // The plain mean of the points; for the symmetric profiles here (circles, boxes, the
            // hexagon) it is the profile's true center.
            Vector2 sum = Vector2.zero;
            foreach (Vector2 point in section)
            {
                sum += point;
            }
            return sum / section.Length;
        }

        /// <summary>Triangle fan over a section from the given center.</summary>
        private void AddSectionCap(TrackFrames.Frame frame, Vector2[] section, Vector2 center, Vector3 normal)
        {
            // The fan uses its own vertices, all with the single cap normal, so the cap shades
            // flat regardless of the swept sides.
            int middle = m_Builder.AddVertex(frame.Offset(center.x, center.y), normal);
            int first = -1, prev = -1;
            foreach (Vector2 point in section)
            {
                int index = m_Builder.AddVertex(frame.Offset(point.x, point.y), normal);
                if (prev >= 0)
                {
                    m_Builder.AddTriangle(middle, prev, index, normal);
                }
                else
                {
                    first = index;
                }
                prev = index;
            }
            m_Builder.AddTriangle(middle, prev, first, normal);
        }

        /// <summary>A thin flat plate from <paramref name="a"/> to <paramref name="b"/>, tieWidth wide and
        /// tieThickness thick along the track.</summary>
        private void AddTiePlate(TrackFrames.Frame frame, Vector2 a, Vector2 b)
        {
            // dir runs from the rail point to the spine point; side is square to it in the profile
            // plane and half the tie width long.
            Vector2 dir = (b - a).normalized;
            Vector2 side = new Vector2(-dir.y, dir.x) * (tieWidth * 0.5f);
            Vector3 t = frame.forward * (tieThickness * 0.5f);

            // a0/a1 and b0/b1 are the plate's two long edges at each end, and ±t moves them to the
            // front and back faces along the track.
            Vector3 a0 = frame.Offset(a.x - side.x, a.y - side.y), a1 = frame.Offset(a.x + side.x, a.y + side.y);
            Vector3 b0 = frame.Offset(b.x - side.x, b.y - side.y), b1 = frame.Offset(b.x + side.x, b.y + side.y);

            Vector3 widthLeft = (frame.right * side.x + frame.up * side.y).normalized;
            Vector3 topEdge = (frame.right * dir.x + frame.up * dir.y).normalized;
            m_Builder.AddFlatQuad(a0 + t, a1 + t, b1 + t, b0 + t, frame.forward);
            m_Builder.AddFlatQuad(a0 - t, a1 - t, b1 - t, b0 - t, -frame.forward);
            // Front and back face ±forward, the long sides ±widthLeft, and the end faces at b and
            // a face ±topEdge.
            m_Builder.AddFlatQuad(a1 - t, a1 + t, b1 + t, b1 - t, widthLeft);
            m_Builder.AddFlatQuad(a0 - t, a0 + t, b0 + t, b0 - t, -widthLeft);
            m_Builder.AddFlatQuad(b0 - t, b0 + t, b1 + t, b1 - t, topEdge);
            m_Builder.AddFlatQuad(a0 - t, a0 + t, a1 + t, a1 - t, -topEdge);
        }

        private void BuildHalfPipe(TrackFrames.Frame[] frames)
        {
            int rings = frames.Length;
            int arc = arcSegments + 1;
            float innerRadius = Mathf.Max(0.001f, radius - thickness);
            float sign = (openSideDown ? 1f : -1f);

            // Arc directions per ring, from one side around to the other.
            Vector3[] directions = new Vector3[rings * arc];
            // Unit directions for each ring and arc point, indexed ring × arc + s; both surfaces,
            // the foot faces and the caps reuse them, scaled by radius or innerRadius.
            for (int i = 0; i < rings; i++)
            {
                for (int s = 0; s < arc; s++)
                {
                    // s = 0 points along +right and s = arcSegments along −right, the two rims of
                    // the trough.
                    float angle = Mathf.PI * s / arcSegments;
                    directions[i * arc + s] = frames[i].right * Mathf.Cos(angle)
                        + frames[i].up * (sign * Mathf.Sin(angle));
                }
            }

            // Outer normals point along each direction and inner ones against it, so both faces of
            // the wall face away from the material.
            int outerStart = AddSurface(frames, directions, arc, radius, 1f);
            int innerStart = AddSurface(frames, directions, arc, innerRadius, -1f);
            StitchSurface(outerStart, rings, arc, directions, 1f);
            StitchSurface(innerStart, rings, arc, directions, -1f);

            // Flat faces closing the wall's edges at both feet.
            for (int i = 0; i < rings - 1; i++)
            {
                // Foot faces face the open side: with sign −1 the normal is +up, matching a trough
                // that opens upward.
                Vector3 normal = (frames[i].up + frames[i + 1].up) * -sign;
                for (int s = 0; s < 2; s++)
                {
                    int foot = s == 0 ? 0 : arcSegments;
                    Vector3 d0 = directions[i * arc + foot];
                    Vector3 d1 = directions[(i + 1) * arc + foot];
                    m_Builder.AddFlatQuad(
                        frames[i].position + d0 * radius, frames[i + 1].position + d1 * radius,
                        frames[i + 1].position + d1 * innerRadius, frames[i].position + d0 * innerRadius,
                        normal.normalized);
                }
            }

            // Caps appear only at the chunk ends chosen in BuildChunk.
            if (m_CapStart)
            {
                AddHalfPipeCap(frames[0].position, directions, 0, arc, innerRadius, -frames[0].forward);
            }
            if (m_CapEnd)
            {
                AddHalfPipeCap(frames[rings - 1].position, directions, (rings - 1) * arc, arc, innerRadius,
                    frames[rings - 1].forward);
            }
        }

        private int AddSurface(
            TrackFrames.Frame[] frames, Vector3[] directions, int arcPoints, float surfaceRadius, float normalSign)
        {
            // The first vertex index is returned; rows are laid out ring × arcPoints + s, and
            // StitchSurface depends on that layout.
            int firstIndex = -1;
            for (int i = 0; i < frames.Length; i++)
            {
                for (int s = 0; s < arcPoints; s++)
                {
                    Vector3 d = directions[i * arcPoints + s];
                    int index = m_Builder.AddVertex(frames[i].position + d * surfaceRadius, d * normalSign);
                    if (firstIndex < 0)
                    {
                        firstIndex = index;
                    }
                }
            }
            return firstIndex;
        }

        /// <summary>
        /// Joins consecutive rings of an arc surface with quads. Each quad's normal hint averages the two
        /// arc directions it spans.
        /// </summary>
        private void StitchSurface(int start, int rings, int arcPoints, Vector3[] directions, float normalSign)
        {
            for (int i = 0; i < rings - 1; i++)
            {
                for (int arcIndex = 0; arcIndex < arcPoints - 1; arcIndex++)
                {
                    // a and b are neighboring arc points on ring i; d and c are the same two
                    // points on ring i + 1.
                    int a = start + i * arcPoints + arcIndex;
                    int b = a + 1;
                    int c = a + arcPoints + 1;
                    int d = a + arcPoints;
                    Vector3 normalHint = ((directions[i * arcPoints + arcIndex]
                        + directions[i * arcPoints + arcIndex + 1]) * normalSign);
                    m_Builder.AddQuad(a, b, c, d, normalHint);
                }
            }
        }

        private void AddHalfPipeCap(
            Vector3 center, Vector3[] directions, int offset, int arcPoints, float innerRadius, Vector3 normal)
        {
            // Each arc step gets a flat quad from outer to inner radius at the end ring, closing
            // the wall's cross section.
            for (int s = 0; s < arcPoints - 1; s++)
            {
                Vector3 dTop = directions[offset + s];
                Vector3 dBottom = directions[offset + s + 1];
                m_Builder.AddFlatQuad(
                    center + dTop * radius, center + dBottom * radius,
                    center + dBottom * innerRadius, center + dTop * innerRadius,
                    normal);
            }
        }
    }
}
