using System.Collections.Generic;
using System.Diagnostics;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Generates support structures for the track: steel columns under steel track, laddered
    /// wooden bents under wooden track.
    ///
    /// Two planning steps keep supports clear of the train:
    ///   - BuildSamples    dense samples of the finished track, fed into a spatial grid
    ///   - IsClear         does a straight segment of tube come within the train's sweep (plus a
    ///                     margin) of any sample? Used to pick support locations and place beams
    ///                     away from the track.
    ///
    /// Steel columns move sideways out from under crossing track; wooden bents never move sideways
    /// and leave out the posts and braces that would cross the track instead.
    /// </summary>
    [ExecuteAlways]
    [DefaultExecutionOrder(120)]
    [RequireComponent(typeof(SplineContainer), typeof(TrackFrames))]
    public class TrackSupports : MonoBehaviour
    {
        /// <summary>Track mesh this structure belongs to: its style picks the support style, and its dimensions are used for fitting.</summary>
        [Tooltip("Track mesh this structure belongs to: its style picks the support style, and its dimensions are used for fitting.")]
        public TrackMeshBuilder trackMesh;

        /// <summary>Renderer for the supports. Needs three materials: steel, concrete, wood.</summary>
        [Tooltip("Renderer for the supports. Needs three materials: steel, concrete, wood.")]
        public MeshFilter output;

        /// <summary>World height of the ground the supports stand on.</summary>
        [Tooltip("World height of the ground the supports stand on.")]
        public float groundHeight = 0f;

        /// <summary>While the track keeps changing (an arrow being dragged), rebuild at most this often, in seconds.</summary>
        [Tooltip("While the track keeps changing (an arrow being dragged), rebuild at most this often, in seconds.")]
        [Min(0f)]
        public float minRebuildInterval = 0.1f;

        [Header("Clearance (meters, in the track's frame)")]
        /// <summary>Half the width of the space the train sweeps through.</summary>
        [Tooltip("Half the width of the space the train sweeps through.")]
        public float envelopeHalfWidth = 0.075f;

        /// <summary>How far below the rails the train reaches (wheels). The spine is below this, so arms can meet it.</summary>
        [Tooltip("How far below the rails the train reaches (wheels). The spine is below this, so arms can meet it.")]
        public float envelopeBelow = 0.028f;

        /// <summary>How far above the rails the train reaches (riders' heads).</summary>
        [Tooltip("How far above the rails the train reaches (riders' heads).")]
        public float envelopeAbove = 0.14f;

        /// <summary>Distance between track samples used for clearance checks.</summary>
        [Tooltip("Distance between track samples used for clearance checks.")]
        [Min(0.005f)]
        public float sampleSpacing = 0.03f;

        [Header("Steel columns")]
        /// <summary>Target distance between columns along the track.</summary>
        [Tooltip("Target distance between columns along the track.")]
        [Min(0.05f)]
        public float columnSpacing = 0.36f;
        public float columnRadius = 0.009f;
        /// <summary>Extra column radius per meter of height, so tall columns are thicker.</summary>
        [Tooltip("Extra column radius per meter of height, so tall columns are thicker.")]
        public float columnRadiusPerMeter = 0.006f;
        public float maxColumnRadius = 0.016f;
        [Range(6, 24)] public int columnSides = 10;

        /// <summary>How far a column moves out to the side when the track above or below is in the way.</summary>
        [Tooltip("How far a column moves out to the side when the track above or below is in the way.")]
        public float sideOffset = 0.13f;

        /// <summary>Track closer to the ground than this gets no column.</summary>
        [Tooltip("Track closer to the ground than this gets no column.")]
        public float minColumnHeight = 0.015f;

        [Header("Wooden bents")]
        /// <summary>Target distance between bents along the track (about 9 ft at full size).</summary>
        [Tooltip("Target distance between bents along the track (about 9 ft at full size).")]
        [Min(0.03f)]
        public float bentSpacing = 0.17f;
        /// <summary>Thickness of the posts.</summary>
        [Tooltip("Thickness of the posts.")]
        public float postSize = 0.008f;
        /// <summary>Thickness of girts and braces.</summary>
        [Tooltip("Thickness of girts and braces.")]
        public float braceSize = 0.0045f;
        /// <summary>Height of the ledger under the ties.</summary>
        [Tooltip("Height of the ledger under the ties.")]
        public float ledgerSize = 0.007f;
        /// <summary>How far the ledgers reach past the posts.</summary>
        [Tooltip("How far the ledgers reach past the posts.")]
        public float ledgerOverhang = 0.012f;
        /// <summary>Vertical distance between girts (about 9 ft at full size).</summary>
        [Tooltip("Vertical distance between girts (about 9 ft at full size).")]
        [Min(0.03f)]
        public float girtSpacing = 0.15f;
        /// <summary>How much the posts lean outward, per meter of height.</summary>
        [Tooltip("How much the posts lean outward, per meter of height.")]
        public float batter = 0.06f;

        const int k_SteelSlot = 0;
        const int k_ConcreteSlot = 1;
        const int k_WoodSlot = 2;
        const float k_Cell = 0.1f; // grid cell size

        readonly List<CurveData> m_Curves = new List<CurveData>();
        readonly List<Sample> m_Samples = new List<Sample>();
        readonly Dictionary<long, List<int>> m_Grid = new Dictionary<long, List<int>>();
        readonly List<Bounds> m_NewTrackBounds = new List<Bounds>();
        readonly MeshBuilder m_Combined = new MeshBuilder();

        SplineContainer m_Container;
        TrackFrames m_Frames;
        Mesh m_Mesh;
        SupportStyle m_BuiltStyle = (SupportStyle)(-1);
        float m_LastBuildTime = float.NegativeInfinity;
        float m_GroundY;
        bool m_Hold;

        /// <summary>
        /// While true in play mode, curves whose shape changes are hidden instead of rebuilt,
        /// since rebuilding the supports takes long.
        /// </summary>
        public bool Hold { get => m_Hold; set => m_Hold = value; }

        /// <summary>Incremented after each rebuild that changed the mesh.</summary>
        public int Version { get; private set; }
        /// <summary>Triangles currently in the mesh.</summary>
        public int TriangleCount { get; private set; }
        /// <summary>Milliseconds the last rebuild took.</summary>
        public float LastBuildMilliseconds { get; private set; }
        /// <summary>Curves rebuilt by the last rebuild (all of them, or just the dirty ones).</summary>
        public int LastRebuiltCurves { get; private set; }
        /// <summary>Support pieces the last rebuild could not move or drop below, summed over all curves.</summary>
        public int BlockedPieces { get; private set; }

        class CurveData
        {
            public bool hidden;                // geometry cleared while held
            public Bounds track;               // bounds of its samples
            public Bounds footprint;           // columns/bents placed so far (for culling)
            public bool hasFootprint;
            public int version = -1;           // TrackFrames curve version the geometry is from
            public int blocked;
            public readonly MeshBuilder geometry = new MeshBuilder();
        }

        class Bent
        {
            public bool hasLeft;
            public bool hasRight;
            public Vector3 leftTop;
            public Vector3 leftBottom;
            public Vector3 rightTop;
            public Vector3 rightBottom;
            public List<float> levels = new List<float>();
        }

        public SupportStyle Style => trackMesh == null ? SupportStyle.None
            : trackMesh.style == TrackStyle.Wooden ? SupportStyle.WoodenBents : SupportStyle.SteelColumns;

        void OnEnable()
        {
            m_Container = GetComponent<SplineContainer>();
            m_Frames = GetComponent<TrackFrames>();
            if (m_Mesh == null)
            {
                // DontSave keeps the generated mesh out of saved scenes; it is rebuilt from the
                // track.
                m_Mesh = new Mesh { name = "Track Supports", hideFlags = HideFlags.DontSave };
                m_Mesh.MarkDynamic();
            }
            if (output != null)
            {
                output.sharedMesh = m_Mesh;
                if (output.TryGetComponent<MeshRenderer>(out var meshRenderer))
                    meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // Resetting the built style forces a full rebuild on the next refresh after enabling.
            m_BuiltStyle = (SupportStyle)(-1);
        }

        void OnDestroy()
        {
            if (m_Mesh == null)
                return;
            if (Application.isPlaying)
                Destroy(m_Mesh);
            else
                DestroyImmediate(m_Mesh);
        }

        void LateUpdate() => Refresh(false);

        /// <summary>Drop every cache and rebuild from scratch.</summary>
        public void RebuildAll()
        {
            m_BuiltStyle = (SupportStyle)(-1);
            Refresh(true);
        }

        /// <summary>Rebuild only the curves whose geometry changed since the last build.</summary>
        public void RebuildChanged() => Refresh(true);

        void Refresh(bool force)
        {
            if (m_Frames == null || m_Mesh == null)
                return;
            m_Frames.Sync();
            int curves = m_Frames.CurveCount;
            SupportStyle style = Style;

            // A style change or a different curve count invalidates every curve, since stored
            // per-curve data is indexed by curve number.
            bool styleChanged = style != m_BuiltStyle || curves != m_Curves.Count;
            var changed = new List<int>();
            for (int c = 0; c < curves; c++)
                if (styleChanged || c >= m_Curves.Count || m_Curves[c].version != m_Frames.CurveVersion(c))
                    changed.Add(c);
            if (changed.Count == 0)
                return;
            // Holding only delays rebuilds for changes that leave style and count alone; forced
            // calls and edit mode always build.
            if (m_Hold && !styleChanged && !force && Application.isPlaying)
            {
                HideWhileHeld(changed);
                return;
            }
            // The rate limit applies only to per-frame play-mode refreshes; RebuildAll and
            // RebuildChanged pass force and ignore it.
            if (!force && Application.isPlaying && Time.unscaledTime - m_LastBuildTime < minRebuildInterval)
                return;

            Build(curves, style, changed, styleChanged);
        }

        void HideWhileHeld(List<int> changed)
        {
            bool hidAny = false;
            foreach (int curve in changed)
            {
                var data = m_Curves[curve];
                // Already hidden curves are skipped, so repeated frames of a drag do not recombine
                // the mesh each time.
                if (data.hidden)
                    continue;
                data.hidden = true;
                data.geometry.Clear();
                data.blocked = 0;
                hidAny = true;
            }

            if (hidAny)
                Combine();
        }

        void Build(int curves, SupportStyle style, List<int> changed, bool all)
        {
            var stopwatch = Stopwatch.StartNew();
            m_LastBuildTime = Time.unscaledTime;
            // Ground height is world space, but the mesh is written in object space, hence the
            // offset by this object's height.
            m_GroundY = groundHeight - transform.position.y; // mesh is in object space

            // Each changed curve's track bounds before its shape changed. A moved arrow takes
            // supports over that it is no longer on, which the bounds of its new shape do not cover.
            var before = new Dictionary<int, Bounds>();

            // Only curves built before (version 0 or more) have meaningful old bounds; new curves
            // have nothing to add.
            foreach (int curve in changed)
                if (curve < m_Curves.Count && m_Curves[curve].version >= 0)
                    before[curve] = m_Curves[curve].track;

            while (m_Curves.Count > curves)
                m_Curves.RemoveAt(m_Curves.Count - 1);
            while (m_Curves.Count < curves)
                m_Curves.Add(new CurveData());

            // Samples must cover every curve, not just the changed ones, because clearance checks
            // test against all track.
            BuildSamples(curves);

            var redo = new HashSet<int>(changed);

            if (!all)
            {
                // Columns sit just outside their samples, vertical bracing reaches back down to the
                // lower level's posts, and a moved column drops below where it stood before.
                float reach = envelopeAbove + sideOffset + 0.05f;
                foreach (int curve in changed)
                {
                    Bounds bounds = m_NewTrackBounds[curve];
                    if (before.TryGetValue(curve, out Bounds was))
                        bounds.Encapsulate(was);
                    // The bounds are made very tall so only x/z overlap counts; footprints are
                    // likewise flat with a huge height.
                    bounds.Expand(new Vector3(reach * 2f, 1000f, reach * 2f));
                    for (int other = 0; other < curves; other++)
                        if (m_Curves[other].hasFootprint && m_Curves[other].footprint.Intersects(bounds))
                            redo.Add(other);
                }
            }

            foreach (int curve in redo)
            {
                CurveData data = m_Curves[curve];
                // The version is stored before generation so the next Refresh treats this curve as
                // current.
                data.version = m_Frames.CurveVersion(curve);
                data.hidden = false;
                data.track = m_NewTrackBounds[curve];
                Generate(curve, style, data);
            }

            m_BuiltStyle = style;
            Combine();

            LastRebuiltCurves = redo.Count;
            LastBuildMilliseconds = (float)stopwatch.Elapsed.TotalMilliseconds;
        }

        void Combine()
        {
            m_Combined.Clear();
            // Setting the wood slot then the steel slot makes sure all three material slots exist
            // even when no wood is added, keeping the submesh count matched to the renderer's three
            // materials.
            m_Combined.Submesh = k_WoodSlot;
            m_Combined.Submesh = k_SteelSlot;

            int blocked = 0;
            foreach (var data in m_Curves)
            {
                m_Combined.Append(data.geometry);
                blocked += data.blocked;
            }

            m_Combined.WriteTo(m_Mesh);
            Version++;
            TriangleCount = m_Combined.TriangleCount;
            BlockedPieces = blocked;
        }

        // ---------- clearance planning (all in the container's local space) ----------

        struct Sample
        {
            public Vector3 position;
            public Vector3 forward, right, up; // track frame at this sample
        }

        void BuildSamples(int curves)
        {
            m_Samples.Clear();
            m_NewTrackBounds.Clear();
            // Buckets are emptied but kept in the dictionary, reusing their lists from one build
            // to the next.
            foreach (var indices in m_Grid.Values)
                indices.Clear();

            for (int c = 0; c < curves; c++)
            {
                float length = m_Frames.CurveLength(c);
                // At least one piece, so a zero-length curve still yields two samples at the same
                // point. Example: length 1.0 and spacing 0.03 give 34 pieces and 35 samples.
                int pieces = Mathf.Max(1, Mathf.CeilToInt(length / sampleSpacing));
                Bounds bounds = default;
                for (int i = 0; i <= pieces; i++)
                {
                    TrackFrames.Frame frame = m_Frames.FrameOnCurve(c, length * i / pieces);
                    Sample sample = new Sample
                    {
                        position = frame.position,
                        forward = frame.forward,
                        right = frame.right,
                        up = frame.up
                    };

                    int index = m_Samples.Count;
                    m_Samples.Add(sample);

                    long cell = CellKey(frame.position.x, frame.position.z);
                    if (!m_Grid.TryGetValue(cell, out var bucket))
                    {
                        bucket = new List<int>();
                        m_Grid[cell] = bucket;
                    }
                    bucket.Add(index);

                    if (i == 0)
                        bounds = new Bounds(frame.position, Vector3.zero);
                    else
                        bounds.Encapsulate(frame.position);
                }

                m_NewTrackBounds.Add(bounds);
            }
        }

        static long CellKey(float x, float z)
        {
            long ix = Mathf.FloorToInt(x / k_Cell);
            long iz = Mathf.FloorToInt(z / k_Cell);
            // Masking iz keeps a negative z cell from setting every high bit and wiping out the x
            // index; both cell indices fit in 32 bits, so distinct cells give distinct keys.
            return (ix << 32) ^ (iz & 0xffffffff);
        }

        /// <summary>
        /// Does the straight segment a-b come within the train's sweep (inflated by radius) of
        /// track? The sweep is a box in each sample's own frame: ±half-width sideways, below the
        /// rails a little, above them a lot.
        /// </summary>
        bool IsClear(Vector3 a, Vector3 b, float radius)
        {
            // Any sweep point is within this distance of an endpoint, so a sample further away can
            // never touch the segment.
            float reach = Mathf.Sqrt(envelopeHalfWidth * envelopeHalfWidth + envelopeAbove * envelopeAbove)
                + radius + sampleSpacing;

            int cx0 = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - reach) / k_Cell);
            int cx1 = Mathf.FloorToInt((Mathf.Max(a.x, b.x) + reach) / k_Cell);
            int cz0 = Mathf.FloorToInt((Mathf.Min(a.z, b.z) - reach) / k_Cell);
            int cz1 = Mathf.FloorToInt((Mathf.Max(a.z, b.z) + reach) / k_Cell);

            float sampleReach = sampleSpacing * 0.5f + radius;
            float halfWidth = envelopeHalfWidth + radius;
            float below = envelopeBelow + radius;
            float above = envelopeAbove + radius;

            for (int ix = cx0; ix <= cx1; ix++)
                for (int iz = cz0; iz <= cz1; iz++)
                {
                    // Same cell key as CellKey, built from integer cell indices: x in the high 32
                    // bits, z masked into the low 32 bits so a negative z does not sign-extend
                    // over x.
                    if (!m_Grid.TryGetValue(((long)ix << 32) ^ (iz & 0xffffffff), out var bucket))
                        continue;
                    foreach (int index in bucket)
                    {
                        Sample sample = m_Samples[index];
                        Vector3 d;
                        // Both endpoints are moved into the sample's frame (x right, y up, z
                        // forward), so the sweep becomes an axis-aligned box and the slab test
                        // applies.
                        d = a - sample.position; Vector3 da = new Vector3(Vector3.Dot(d, sample.right), Vector3.Dot(d, sample.up), Vector3.Dot(d, sample.forward));
                        d = b - sample.position; Vector3 db = new Vector3(Vector3.Dot(d, sample.right), Vector3.Dot(d, sample.up), Vector3.Dot(d, sample.forward));
                        // Along the track the box spans half a sample spacing each way (plus
                        // radius), so neighbouring samples' boxes meet and leave no gap in the
                        // tube.
                        if (SegmentHitsBox(da, db, new Vector3(-halfWidth, -below, -sampleReach), new Vector3(halfWidth, above, sampleReach)))
                            return false;
                    }
                }
            return true;
        }

        static bool SegmentHitsBox(Vector3 a, Vector3 b, Vector3 min, Vector3 max)
        {
            float t0 = 0f, t1 = 1f;
            // slab test per axis
            for (int axis = 0; axis < 3; axis++)
            {
                float delta = b[axis] - a[axis];
                // A segment parallel to this slab is inside only if its fixed coordinate lies
                // between min and max; dividing by a near-zero delta would give infinities
                // instead.
                if (Mathf.Abs(delta) < 1e-9f)
                {
                    if (a[axis] < min[axis] || a[axis] > max[axis])
                        return false;
                    continue;
                }

                float near = (min[axis] - a[axis]) / delta;
                float far = (max[axis] - a[axis]) / delta;
                if (near > far)
                    (near, far) = (far, near);
                t0 = Mathf.Max(t0, near);
                t1 = Mathf.Min(t1, far);
                // Once the entry parameter passes the exit parameter, the segment misses the box
                // on at least one axis.
                if (t0 > t1)
                    return false;
            }
            return true;
        }

        // ---------- geometry generation (still container-local) ----------

        CurveData m_Current;

        void Generate(int curve, SupportStyle style, CurveData data)
        {
            m_Current = data;
            MeshBuilder builder = data.geometry;
            builder.Clear();
            builder.Submesh = k_WoodSlot;
            builder.Submesh = k_SteelSlot;
            data.hasFootprint = false;
            data.blocked = 0;

            // Curve 0 never gets supports, and neither does a curve shorter than 0.02.
            if (curve == 0 || style == SupportStyle.None || trackMesh == null)
                return;
            float start = m_Frames.CurveStart(curve);
            float length = m_Frames.CurveLength(curve);
            if (length < 0.02f)
                return;

            if (style == SupportStyle.SteelColumns)
                GenerateColumns(start, length, builder);
            else
                GenerateBents(start, length, builder);
        }

        void AddFootprint(Vector3 point)
        {
            Vector3 flat = new Vector3(point.x, 0f, point.z);
            if (!m_Current.hasFootprint)
            {
                // The first point starts a 0.05-wide box so the footprint has area even with a
                // single support.
                m_Current.footprint = new Bounds(flat, new Vector3(0.05f, 2000f, 0.05f));
                m_Current.hasFootprint = true;
            }
            else
            {
                m_Current.footprint.Encapsulate(flat);
            }
        }

        // Steel columns: a column at every column spacing along the track. When the track above
        // or below is in the way, the column moves out to either side instead, first by
        // sideOffset and then farther.
        void GenerateColumns(float start, float length, MeshBuilder builder)
        {
            // Rounding, not ceiling, spreads columns evenly. Example: length 1.0 and spacing 0.36
            // give 3 columns, 0.333 apart, placed at the centres of their spans.
            int pieces = Mathf.Max(1, Mathf.RoundToInt(length / columnSpacing));
            float step = length / pieces;
            float spineDrop = trackMesh.spineDrop;
            float halfSpine = trackMesh.spineHeight * 0.5f;
            float halfWidth = trackMesh.spineWidth * 0.5f;

            for (int i = 0; i < pieces; i++)
            {
                TrackFrames.Frame frame = m_Frames.FrameAt(start + (i + 0.5f) * step);
                Vector3 spine = frame.position - frame.up * spineDrop;

                // A column goes straight under the track only where the track is roughly upright.
                bool canDropCenter = frame.up.y > 0.25f;
                // The first side tried is the one whose right axis does not point upward, so on
                // banked track the column starts on the lower side.
                float side = frame.right.y <= 0f ? 1f : -1f;

                bool placed = false;
                // Attempts: 0 under the spine, 1 and 2 first side then other side at sideOffset, 3
                // and 4 the same at 1.8 × sideOffset. Attempt 0 is skipped when the track is far
                // from upright.
                for (int attempt = canDropCenter ? 0 : 1; attempt < 5 && !placed; attempt++)
                {
                    if (attempt == 0)
                        placed = TryColumnUnder(frame, spine, halfSpine, builder);
                    else
                    {
                        float sign = (attempt % 2 == 1) ? side : -side;
                        float reach = attempt <= 2 ? sideOffset : sideOffset * 1.8f;
                        placed = TryColumnBeside(frame, spine, halfWidth, sign, reach, builder);
                    }

                    // Blocked counts only the failure of the first option, one per column
                    // position, and not every fallback.
                    if (!placed && attempt == (canDropCenter ? 0 : 1))
                        m_Current.blocked++;
                }
            }
        }

        /// <summary>
        /// Example: height 0.5 gives 0.009 + 0.003 = 0.012; heights past about 1.17 hit the 0.016
        /// cap.
        /// </summary>
        float RadiusFor(float height)
            => Mathf.Min(maxColumnRadius, columnRadius + Mathf.Max(0f, height) * columnRadiusPerMeter);

        bool TryColumnUnder(TrackFrames.Frame frame, Vector3 spine, float spineHalfHeight, MeshBuilder builder)
        {
            // Cap block just under the spine, column from just below the block.
            Vector3 top = spine - frame.up * (spineHalfHeight + 0.004f);
            Vector3 bottom = top - frame.up * 0.004f;
            float height = bottom.y - m_GroundY;
            if (height < minColumnHeight)
                return true; // too low to care
            float radius = RadiusFor(height);

            Vector3 ground = new Vector3(bottom.x, m_GroundY, bottom.z);
            // The clearance segment stops 0.01 above the ground, so the column's own foot on the
            // ground is not tested.
            if (!IsClear(bottom, ground + Vector3.up * 0.01f, radius))
                return false;

            builder.Submesh = k_SteelSlot;
            AddBox(builder, top, frame.right, frame.up, frame.forward,
                   new Vector3(0.017f, 0.004f, 0.013f));
            AddColumn(builder, ground, bottom, radius);
            return true;
        }

        bool TryColumnBeside(TrackFrames.Frame frame, Vector3 spine, float spineHalfWidth, float side, float reach, MeshBuilder builder)
        {
            Vector3 outward = frame.right * side;
            Vector3 flat = new Vector3(outward.x, 0f, outward.z);
            // A sideways direction with a horizontal length under 0.2 (squared 0.04) is almost
            // vertical; flattening it would point in an unreliable direction.
            if (flat.sqrMagnitude < 0.04f)
                return false; // track is vertical here; sideways is not an option
            flat.Normalize();

            // Low on the spine, so the column meets the spine without crossing the train.
            Vector3 from = spine + outward * (spineHalfWidth + 0.004f);
            Vector3 to = from + flat * reach;
            float height = to.y - m_GroundY;
            if (height < minColumnHeight)
                return false;
            float radius = RadiusFor(height);

            Vector3 ground = new Vector3(to.x, m_GroundY, to.z);
            // The arm must be clear too.
            if (!IsClear(from + flat * 0.01f, to, 0.007f) || !IsClear(to, ground + Vector3.up * 0.01f, radius))
                return false;

            builder.Submesh = k_SteelSlot;
            // Short tie block at the spine, then the arm, then the column.
            AddBox(builder, from, frame.up, outward, frame.forward,
                   new Vector3(0.016f, 0.004f, 0.012f));
            AddBeam(builder, from, to + flat * radius * 0.5f, 0.012f, 0.012f, Vector3.up);
            AddColumn(builder, ground, to + Vector3.up * 0.006f, radius);
            return true;
        }

        void AddColumn(MeshBuilder builder, Vector3 bottom, Vector3 top, float radius)
        {
            builder.Submesh = k_SteelSlot;
            AddCylinder(builder, bottom, top, radius, columnSides, true);
            AddCylinder(builder, bottom + Vector3.up * 0.008f, bottom + Vector3.up * 0.011f,
                        radius * 1.45f, columnSides, true); // base plate above the footing
            builder.Submesh = k_ConcreteSlot;
            AddCylinder(builder, bottom - Vector3.up * 0.002f, bottom + Vector3.up * 0.008f,
                        radius * 1.9f, columnSides, true); // footing
            AddFootprint(bottom);
        }

        // Wooden bents: a vertical plane across the track at every bent spacing, with girts at
        // each level and crossed diagonal braces between them (a ladder), tied to the previous
        // bent. Sideways moves never happen; a post or brace that would cross the track is left
        // out instead.
        void GenerateBents(float start, float length, MeshBuilder builder)
        {
            int pieces = Mathf.Max(1, Mathf.RoundToInt(length / bentSpacing));
            float step = length / pieces;
            float halfTie = trackMesh.woodTieLength * 0.5f;
            float drop = trackMesh.woodRailDepth + 0.008f;

            Bent previous = null;
            for (int i = 0; i < pieces; i++)
            {
                TrackFrames.Frame frame = m_Frames.FrameAt(start + (i + 0.5f) * step);
                Vector3 across = Vector3.Cross(Vector3.up, frame.forward);
                // On vertical track forward is parallel to up, so the cross product is zero and
                // the track's right axis is used instead.
                across = across.sqrMagnitude > 1e-6f ? across.normalized : frame.right;

                Bent bent = new Bent();
                Vector3 ledgerCenter = frame.position - frame.up * (drop + ledgerSize * 0.5f);
                Vector3 overhang = frame.right * (halfTie + ledgerOverhang);
                // Once the ledger is within 0.012 of the ground, the bent is skipped and the chain
                // breaks, so the next bent is not braced back to one lying beyond the gap.
                if (ledgerCenter.y - m_GroundY < 0.012f)
                    previous = null;
                else
                {
                    builder.Submesh = k_WoodSlot;
                    AddBeam(builder, ledgerCenter - overhang, ledgerCenter + overhang, postSize, ledgerSize, frame.up);

                    Vector3 leftTop = ledgerCenter - frame.up * (ledgerSize * 0.5f) - frame.right * halfTie;
                    Vector3 rightTop = ledgerCenter - frame.up * (ledgerSize * 0.5f) + frame.right * halfTie;
                    bent.leftTop = leftTop; bent.rightTop = rightTop;
                    bent.hasLeft = TryPost(leftTop, -across, out bent.leftBottom);
                    bent.hasRight = TryPost(rightTop, across, out bent.rightBottom);
                    if (bent.hasLeft)
                        AddPost(builder, leftTop, bent.leftBottom, frame.forward);
                    if (bent.hasRight)
                        AddPost(builder, rightTop, bent.rightBottom, frame.forward);

                    float lowest = Mathf.Min(leftTop.y, rightTop.y) - 0.03f; // full posts leave room below the frame
                    // Girt levels start 0.6 spacing above ground and stop 0.03 below the lower
                    // post top. Example: ground 0, spacing 0.15 and post top 0.5 give levels 0.09,
                    // 0.24 and 0.39.
                    for (float y = m_GroundY + girtSpacing * 0.6f; y < lowest; y += girtSpacing)
                        bent.levels.Add(y);

                    // Crossing girts and braces need both posts; a bent with a missing post keeps
                    // only its ledger and remaining post.
                    if (bent.hasLeft && bent.hasRight)
                        BraceBent(builder, bent, frame.forward);
                    if (previous != null)
                        BraceBetween(builder, previous, bent);
                    previous = bent;
                }
            }
        }

        bool TryPost(Vector3 top, Vector3 outward, out Vector3 bottom)
        {
            float height = top.y - m_GroundY;
            // The foot moves outward by height × batter. Example: height 0.5 and batter 0.06 put
            // the foot 0.03 out.
            bottom = new Vector3(top.x, m_GroundY, top.z) + outward * (height * batter);
            // Under 0.01 high, the post is dropped without counting as blocked.
            if (height < 0.01f)
                return false;
            if (IsClear(top, bottom + Vector3.up * 0.01f, postSize * 0.5f))
                return true;
            m_Current.blocked++;
            return false;
        }

        void AddPost(MeshBuilder builder, Vector3 top, Vector3 bottom, Vector3 forward)
        {
            builder.Submesh = k_WoodSlot;
            AddBeam(builder, bottom, top, postSize, postSize, forward);
            builder.Submesh = k_ConcreteSlot;
            Vector3 flat = new Vector3(forward.x, 0f, forward.z);
            flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward;
            AddBox(builder, bottom + Vector3.up * 0.002f, Vector3.Cross(Vector3.up, flat),
                   Vector3.up, flat, new Vector3(postSize * 1.1f, 0.004f, postSize * 1.1f));
            AddFootprint(bottom);
        }

        static Vector3 PostAt(Vector3 top, Vector3 bottom, float y)
        {
            // The position is interpolated along the battered post, so girts meet the sloped post
            // and not its top's plumb line.
            float t = Mathf.InverseLerp(bottom.y, top.y, y);
            return Vector3.Lerp(bottom, top, t);
        }

        void BraceBent(MeshBuilder builder, Bent bent, Vector3 forward)
        {
            builder.Submesh = k_WoodSlot;
            Vector3 prevLeft = Vector3.zero, prevRight = Vector3.zero;
            for (int i = 0; i < bent.levels.Count; i++)
            {
                Vector3 left = PostAt(bent.leftTop, bent.leftBottom, bent.levels[i]);
                Vector3 right = PostAt(bent.rightTop, bent.rightBottom, bent.levels[i]);
                TryBeam(builder, left, right, forward);
                if (i > 0)
                {
                    // Rungs of the ladder: two diagonals per bay, braces crossing at midheight.
                    TryBeam(builder, prevLeft, right, forward);
                    TryBeam(builder, prevRight, left, forward);
                }
                prevLeft = left; prevRight = right;
            }
            if (bent.levels.Count > 0)
            {
                // The last braces run from the top level up to the opposite post tops, closing the
                // ladder under the ledger.
                TryBeam(builder, prevLeft, bent.rightTop, forward);
                TryBeam(builder, prevRight, bent.leftTop, forward);
            }
        }

        void BraceBetween(MeshBuilder builder, Bent a, Bent b)
        {
            builder.Submesh = k_WoodSlot;
            // Levels are matched by index, so only the levels both bents have get linked.
            int common = Mathf.Min(a.levels.Count, b.levels.Count);
            for (int side = 0; side < 2; side++)
            {
                bool hasA = side == 0 ? a.hasLeft : a.hasRight;
                bool hasB = side == 0 ? b.hasLeft : b.hasRight;
                if (!hasA || !hasB)
                    continue;

                Vector3 aTop = side == 0 ? a.leftTop : a.rightTop;
                Vector3 aBottom = side == 0 ? a.leftBottom : a.rightBottom;
                Vector3 bTop = side == 0 ? b.leftTop : b.rightTop;
                Vector3 bBottom = side == 0 ? b.leftBottom : b.rightBottom;
                for (int i = 0; i < common; i++)
                {
                    Vector3 from = PostAt(aTop, aBottom, a.levels[i]);
                    Vector3 to = PostAt(bTop, bBottom, b.levels[i]);
                    TryBeam(builder, from, to, Vector3.up);
                    // Diagonals between bents alternate bays, and the left and right sides are
                    // offset by one bay, so each bay gets one diagonal per side in a zigzag.
                    if (i + 1 < common && (i % 2) == side)
                        TryBeam(builder, from, PostAt(bTop, bBottom, b.levels[i + 1]), Vector3.up);
                }
            }
        }

        void TryBeam(MeshBuilder builder, Vector3 a, Vector3 b, Vector3 upHint)
        {
            if (IsClear(a, b, braceSize * 0.5f))
                AddBeam(builder, a, b, braceSize, braceSize, upHint);
            else
                m_Current.blocked++;
        }

        // ---------- mesh primitives ----------

        // A box with the given local axes (normalized here) and half extents.
        static void AddBox(MeshBuilder builder, Vector3 center, Vector3 xAxis, Vector3 yAxis, Vector3 zAxis, Vector3 half)
        {
            Vector3 xv = xAxis.normalized * half.x;
            Vector3 yv = yAxis.normalized * half.y;
            Vector3 zv = zAxis.normalized * half.z;
            Vector3 c = center;
            builder.AddFlatQuad(c + xv - yv - zv, c + xv + yv - zv, c + xv + yv + zv, c + xv - yv + zv, xv); // +x
            builder.AddFlatQuad(c - xv - yv - zv, c - xv + yv - zv, c - xv + yv + zv, c - xv - yv + zv, -xv); // -x
            builder.AddFlatQuad(c - xv + yv - zv, c + xv + yv - zv, c + xv + yv + zv, c - xv + yv + zv, yv); // +y
            builder.AddFlatQuad(c - xv - yv - zv, c + xv - yv - zv, c + xv - yv + zv, c - xv - yv + zv, -yv); // -y
            builder.AddFlatQuad(c - xv - yv + zv, c + xv - yv + zv, c + xv + yv + zv, c - xv + yv + zv, zv); // +z
            builder.AddFlatQuad(c - xv - yv - zv, c + xv - yv - zv, c + xv + yv - zv, c - xv + yv - zv, -zv); // -z
        }

        // A box beam from a to b, without end caps. upHint picks the beam's roll.
        static void AddBeam(MeshBuilder builder, Vector3 a, Vector3 b, float width, float height, Vector3 upHint)
        {
            Vector3 d = b - a;
            if (d.sqrMagnitude < 1e-10f)
                return;
            d.Normalize();
            Vector3 lateral = Vector3.Cross(upHint, d);
            // If the beam runs along upHint, world right is used as the roll reference instead.
            if (lateral.sqrMagnitude < 1e-6f)
                lateral = Vector3.Cross(Vector3.right, d);
            lateral = lateral.normalized * (width * 0.5f);
            Vector3 lift = Vector3.Cross(d, lateral).normalized * (height * 0.5f);

            builder.AddFlatQuad(a + lateral - lift, a + lateral + lift, b + lateral + lift, b + lateral - lift, lateral);
            builder.AddFlatQuad(a - lateral - lift, a - lateral + lift, b - lateral + lift, b - lateral - lift, -lateral);
            builder.AddFlatQuad(a - lateral + lift, a + lateral + lift, b + lateral + lift, b - lateral + lift, lift);
            builder.AddFlatQuad(a - lateral - lift, a + lateral - lift, b + lateral - lift, b - lateral - lift, -lift);
        }

        static void AddCylinder(MeshBuilder builder, Vector3 bottom, Vector3 top, float radius, int sides, bool capTop)
        {
            Vector3 up = (top - bottom).normalized;
            // The seed axis is switched near vertical so the cross product with the cylinder's
            // axis never degenerates.
            Vector3 seed = Mathf.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right;
            Vector3 x = Vector3.Cross(up, seed).normalized;
            Vector3 z = Vector3.Cross(up, x);

            // Sides are smooth-shaded so steel columns read as round tubes.
            int ring = -1;
            for (int i = 0; i < sides; i++)
            {
                float angle = Mathf.PI * 2f * i / sides;
                Vector3 normal = x * Mathf.Cos(angle) + z * Mathf.Sin(angle);
                int b = builder.AddVertex(bottom + normal * radius, normal);
                builder.AddVertex(top + normal * radius, normal);
                if (ring < 0)
                    ring = b;
            }
            for (int i = 0; i < sides; i++)
            {
                // Vertices were added in bottom/top pairs, so the bottom of side i is ring + 2i
                // and its top is the next index; the modulo closes the ring.
                int b0 = ring + i * 2, b1 = ring + ((i + 1) % sides) * 2;
                // The sum of the two edge normals points outward from the quad's middle, which
                // orients the face.
                builder.AddQuad(b0, b1, b1 + 1, b0 + 1, builder.GetNormal(b0) + builder.GetNormal(b1));
            }

            if (capTop)
            {
                int center = builder.AddVertex(top, up);
                int first = -1, prev = -1;
                for (int i = 0; i < sides; i++)
                {
                    float angle = Mathf.PI * 2f * i / sides;
                    int v = builder.AddVertex(top + (x * Mathf.Cos(angle) + z * Mathf.Sin(angle)) * radius, up);
                    if (prev >= 0)
                        builder.AddTriangle(center, prev, v, up);
                    else
                        first = v;
                    prev = v;
                }
                builder.AddTriangle(center, prev, first, up);
            }
        }
    }
}
