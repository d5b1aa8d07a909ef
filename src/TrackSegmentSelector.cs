using System.Collections.Generic;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Lets each controller and hand point at a piece of track and select it.
    ///
    /// Every drawn curve gets a sleeve — a mesh around the rails that the near-far interactors
    /// can target. Pressing activate while pointing at a sleeve selects its piece, pressing it
    /// again on the selected piece deselects it, and pointing at the station's curve (or the
    /// station itself) selects or deselects the station. Pressing activate while pointing at
    /// nothing clears the selection.
    ///
    /// Hovered sleeves show the hover material, the selected one the selected material.
    /// <see cref="Select"/> and <see cref="SelectStation"/> are the only paths that change the
    /// selection; both fire <see cref="SelectionChanged"/>, which the settings panel hangs off.
    /// </summary>
    [DefaultExecutionOrder(150)]
    [RequireComponent(typeof(UnityEngine.Splines.SplineContainer), typeof(TrackSplineConnector), typeof(TrackFrames))]
    public class TrackSegmentSelector : MonoBehaviour
    {
        /// <summary>Selection is cleared and pointing is ignored while this builder isn't editing
        /// (during a test run).</summary>
        [Tooltip("Selection is cleared and pointing is ignored while this builder isn't editing (during a test run).")]
        public TrackBuilder builder;

        /// <summary>Sleeve width, in meters — wide enough to point at a sleeper of track comfortably.</summary>
        [Tooltip("Sleeve width, in meters.")]
        public float sleeveWidth = 0.1f;

        /// <summary>How far the sleeve reaches above the rails, in meters.</summary>
        [Tooltip("How far the sleeve reaches above the rails, in meters.")]
        public float sleeveTop = 0.016f;

        /// <summary>How far the sleeve reaches below the rails, in meters.</summary>
        [Tooltip("How far the sleeve reaches below the rails, in meters.")]
        public float sleeveBottom = 0.064f;

        /// <summary>Sleeve sections per meter.</summary>
        [Tooltip("Sleeve sections per meter.")]
        [Min(1f)]
        public float sectionsPerMeter = 16f;

        public Material hoverMaterial;
        public Material selectedMaterial;

        /// <summary>The selected piece. Set it through <see cref="Select"/>, which fires
        /// <see cref="SelectionChanged"/> for the settings panel; only the selector itself assigns it.</summary>
        public TrackPiece Selected { get; private set; }

        /// <summary>True while the station, rather than a track piece, is the selected thing. The
        /// settings panel reads its speed and car settings straight off the station. Set through
        /// <see cref="SelectStation"/>. A track piece and the station are mutually exclusive.</summary>
        public bool StationSelected { get; private set; }

        /// <summary>Fires whenever <see cref="Selected"/> changes, including to null when a test run
        /// clears it.</summary>
        public event System.Action<TrackPiece> SelectionChanged;

        /// <summary>
        /// Parallel to m_SleeveVersions: index i in both is curve i, so they are always grown and
        /// shrunk together.
        /// </summary>
        private readonly List<TrackSegmentInteractable> m_Sleeves = new List<TrackSegmentInteractable>();
        /// <summary>
        /// The curve revision each sleeve mesh was built from; -1 marks a new sleeve whose mesh
        /// hasn't been built yet, forcing a first build.
        /// </summary>
        private readonly List<int> m_SleeveVersions = new List<int>();
        /// <summary>
        /// Reused buffer for each interactor's valid targets, cleared before every query so no
        /// allocation happens per frame.
        /// </summary>
        private readonly List<IXRInteractable> m_Targets = new List<IXRInteractable>();
        private readonly HashSet<TrackSegmentInteractable> m_Hovered = new HashSet<TrackSegmentInteractable>();
        private TrackSplineConnector m_Connector;
        private TrackFrames m_Frames;
        /// <summary>
        /// Starts empty so UpdatePointing can loop before the first scene search runs.
        /// </summary>
        private NearFarInteractor[] m_Interactors = new NearFarInteractor[0];
        private bool m_StationHovered;
        /// <summary>
        /// Zero at start, so the first UpdatePointing always searches.
        /// </summary>
        private float m_NextInteractorSearch;

        private void Awake()
        {
            m_Connector = GetComponent<TrackSplineConnector>();
            m_Frames = GetComponent<TrackFrames>();
        }

        private void LateUpdate()
        {
            // Runs first: keeps the sleeve count matched to the curves, so a piece added or deleted
            // this frame has its sleeve — and its loaded piece — before pointing is read.
            RefreshSleeves();

            // A selected piece destroyed on its own — a piece deletion of the user's — deselects here.
            if (!ReferenceEquals(Selected, null) && Selected == null)
            {
                // ReferenceEquals sees the dead object that Unity's == reports as null; clearing
                // it here fires SelectionChanged once, with null.
                Selected = null;
                SelectionChanged?.Invoke(null);
            }

            // Only a piece being edited is selectable: the sleeves are off during a test run, so
            // pointing doesn't reach them — and a selection the run steps under wouldn't be shown.
            bool pointable = builder == null || builder.Editing;
            for (int i = 0; i < m_Sleeves.Count; i++)
            {
                // Only toggled on change, so active state isn't rewritten every frame.
                if (m_Sleeves[i].gameObject.activeSelf != pointable)
                    m_Sleeves[i].gameObject.SetActive(pointable);
            }

            if (!pointable)
            {
                // Select(null) also clears a station selection, since it resets StationSelected.
                Select(null);
                return;
            }

            UpdatePointing();
            RefreshHighlights();
        }

        /// <summary>Selects a piece — or clears the selection with null — and notifies
        /// <see cref="SelectionChanged"/> if that's a change. Selecting the piece already selected
        /// is no change; and selecting a piece clears the station's selection, just as selecting
        /// the station clears theirs.</summary>
        public void Select(TrackPiece piece)
        {
            // Returns early only when nothing would change; with the station selected,
            // Select(null) still goes through and clears it.
            if (piece == Selected && !StationSelected)
                return;

            Selected = piece;
            StationSelected = false;
            SelectionChanged?.Invoke(piece);
        }

        /// <summary>Selects the station — the settings panel switches to its speed and car rows — and
        /// clears the track selection, as selecting a piece clears this. A no-op if already selected.</summary>
        public void SelectStation()
        {
            if (StationSelected)
                return;

            // Selected is cleared first so listeners reading it on the event see no piece
            // alongside the station.
            Selected = null;
            StationSelected = true;
            SelectionChanged?.Invoke(null);
        }

        /// <summary>True if the pointed-at interactable is the station: the station curve's own sleeve
        /// (curve 0) or the builder's station itself.</summary>
        private bool IsStation(IXRInteractable target, TrackSegmentInteractable sleeve)
        {
            // A sleeve answers by its curve alone, so curve 0 counts as the station even if the
            // builder has no station set.
            if (sleeve != null)
                return sleeve.curve == 0;
            return target != null && builder != null && builder.station != null
                && target.transform == builder.station;
        }

        private void UpdatePointing()
        {
            // Searching the scene is heavy; refresh the interactors once a second.
            if (Time.unscaledTime >= m_NextInteractorSearch)
            {
                // Interactors created or destroyed in between are only seen after up to a second;
                // destroyed ones are skipped by the null check below.
                m_Interactors = FindObjectsByType<NearFarInteractor>();
                m_NextInteractorSearch = Time.unscaledTime + 1f;
            }

            // Computed from scratch every frame rather than by accumulating events, so no pointer
            // leaving the sleeve — or being destroyed while still over one — can strand a highlight.
            m_Hovered.Clear();
            m_StationHovered = false;
            foreach (NearFarInteractor interactor in m_Interactors)
            {
                if (interactor == null || !interactor.isActiveAndEnabled)
                    continue;

                // The first valid target, if any, is the one being pointed at.
                m_Targets.Clear();
                interactor.GetValidTargets(m_Targets);
                IXRInteractable target = m_Targets.Count > 0 ? m_Targets[0] : null;
                TrackSegmentInteractable sleeve = target as TrackSegmentInteractable;
                // Treated as the station ahead of the sleeve check, so activating on curve 0's
                // sleeve toggles the station rather than a null piece.
                bool station = IsStation(target, sleeve);

                if (sleeve != null)
                    m_Hovered.Add(sleeve);
                // Any one interactor hovering the station is enough to light curve 0.
                m_StationHovered |= station;

                // Reading the interactor's own activate input keeps selection apart from the
                // interactor's hover/select accounting.
                if (interactor.activateInput != null && interactor.activateInput.ReadWasPerformedThisFrame())
                {
                    // Several interactors activating in one frame each apply their press in turn,
                    // so two presses on one piece select and then deselect it.
                    if (station)
                    {
                        if (StationSelected)
                            Select(null);
                        else
                            SelectStation();
                    }
                    else if (sleeve != null)
                        Select(sleeve.piece == Selected ? null : sleeve.piece);
                    else if (target == null)
                        Select(null);
                }
            }
        }

        private void RefreshHighlights()
        {
            for (int i = 0; i < m_Sleeves.Count; i++)
            {
                TrackSegmentInteractable sleeve = m_Sleeves[i];
                bool station = sleeve.curve == 0;
                // Curve 0 shows the station's state; other sleeves compare pieces, and a null
                // piece never counts as selected.
                bool selected = station ? StationSelected : sleeve.piece != null && sleeve.piece == Selected;
                bool hovered = m_Hovered.Contains(sleeve) || (station && m_StationHovered);
                // The renderer is off unless hovered or selected; selected wins the material when
                // both hold.
                sleeve.meshRenderer.enabled = selected || hovered;
                Material wanted = selected ? selectedMaterial : hoverMaterial;
                if (sleeve.meshRenderer.sharedMaterial != wanted)
                    sleeve.meshRenderer.sharedMaterial = wanted;
            }
        }

        /// <summary>Keeps one sleeve per drawn curve — all of them, the station's and each track
        /// piece's, so both are selectable with one system — rebuilding only the curves that changed.</summary>
        private void RefreshSleeves()
        {
            // Brings the frames up to date before their curves are read.
            m_Frames.Sync();
            // Guards against a negative count, which would otherwise leave the shrink loop running
            // forever.
            int curveCount = Mathf.Max(0, m_Frames.CurveCount);

            while (m_Sleeves.Count > curveCount)
            {
                // The mesh was created by CreateSleeve and isn't owned by the GameObject, so it is
                // destroyed separately.
                Destroy(m_Sleeves[m_Sleeves.Count - 1].meshFilter.sharedMesh);
                Destroy(m_Sleeves[m_Sleeves.Count - 1].gameObject);
                m_Sleeves.RemoveAt(m_Sleeves.Count - 1);
                m_SleeveVersions.RemoveAt(m_SleeveVersions.Count - 1);
            }
            while (m_Sleeves.Count < curveCount)
            {
                m_Sleeves.Add(CreateSleeve(m_Sleeves.Count));
                m_SleeveVersions.Add(-1);
            }

            for (int curve = 0; curve < m_Sleeves.Count; curve++)
            {
                TrackSegmentInteractable sleeve = m_Sleeves[curve];
                // Reassigned every pass, since indices shift as sleeves are removed from the end.
                sleeve.curve = curve;

                // Curve i ends at anchor i + 1, which holds the piece loaded there. The station's
                // curve 0 gets no piece, which keeps its sleeve out of piece selection.
                Transform endAnchor = curve > 0 ? m_Connector.anchors[(curve + 1) % m_Connector.anchors.Length] : null;
                sleeve.piece = endAnchor != null ? endAnchor.GetComponent<TrackPiece>() : null;

                int version = m_Frames.CurveVersion(curve);
                if (m_SleeveVersions[curve] != version)
                {
                    m_SleeveVersions[curve] = version;
                    BuildSleeveMesh(curve, sleeve.meshFilter.sharedMesh);
                    // Assigning the shared mesh doesn't refresh an existing collider; clear and re-set it.
                    sleeve.meshCollider.sharedMesh = null;
                    // Rebuilt only when TrackFrames reports a new revision for this curve, so
                    // static track costs no mesh work.
                    sleeve.meshCollider.sharedMesh = sleeve.meshFilter.sharedMesh;
                }
            }
        }

        /// <summary>Creates an empty sleeve for a curve; its mesh is built once the curve's
        /// revision is seen, and again only when it changes.</summary>
        private TrackSegmentInteractable CreateSleeve(int curve)
        {
            // Shares this object's layer so the interactors' raycast masks that reach the track
            // also reach its sleeves.
            var sleeve = new GameObject("Segment " + curve) { layer = gameObject.layer };
            sleeve.transform.SetParent(transform, false);

            var mesh = new Mesh { name = "Segment Sleeve" };
            // Marked dynamic because the mesh is rewritten in place whenever its curve changes.
            mesh.MarkDynamic();

            var meshFilter = sleeve.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = mesh;
            var meshRenderer = sleeve.AddComponent<MeshRenderer>();
            // Hidden until hovered or selected; the collider still receives pointing while hidden.
            meshRenderer.enabled = false;
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;

            var meshCollider = sleeve.AddComponent<MeshCollider>();

            var sleeveInteractable = sleeve.AddComponent<TrackSegmentInteractable>();
            sleeveInteractable.meshFilter = meshFilter;
            sleeveInteractable.meshRenderer = meshRenderer;
            sleeveInteractable.meshCollider = meshCollider;
            return sleeveInteractable;
        }

        private void OnDestroy()
        {
            foreach (TrackSegmentInteractable sleeve in m_Sleeves)
            {
                // The GameObjects are children and go with this one; their meshes aren't, and
                // would otherwise leak.
                if (sleeve != null)
                    Destroy(sleeve.meshFilter.sharedMesh);
            }
        }

        /// <summary>A closed box tube along the curve: four sides following the track's frames,
        /// capped at both ends.</summary>
        private void BuildSleeveMesh(int curve, Mesh mesh)
        {
            float length = m_Frames.CurveLength(curve);
            var meshBuilder = new MeshBuilder();
            // At least one section even for a zero-length curve; a 2.3 m curve at 16 per meter
            // gets ceil(36.8) = 37 sections.
            int sections = Mathf.Max(1, Mathf.CeilToInt(length * sectionsPerMeter));
            float halfWidth = sleeveWidth * 0.5f;
            Vector2[] corners =
            {
                new Vector2(-halfWidth, -sleeveBottom),
                new Vector2(halfWidth, -sleeveBottom),
                new Vector2(halfWidth, sleeveTop),
                new Vector2(-halfWidth, sleeveTop)
            };

            var rings = new Vector3[sections + 1, 4];
            var forwards = new Vector3[sections + 1];
            for (int section = 0; section <= sections; section++)
            {
                // Sections are evenly spaced by distance: section s of n sits at length * s / n,
                // from 0 to the full length.
                TrackFrames.Frame frame = m_Frames.FrameOnCurve(curve, length * section / sections);
                forwards[section] = frame.forward;
                for (int corner = 0; corner < 4; corner++)
                    rings[section, corner] = frame.Offset(corners[corner].x, corners[corner].y);
            }

            for (int side = 0; side < 4; side++)
            {
                int next = (side + 1) % 4;
                for (int section = 0; section < sections; section++)
                {
                    // Corners 0 and 2 are diagonal, so their midpoint is the tube's centre on that
                    // ring.
                    Vector3 centre = (rings[section, 0] + rings[section, 2]) * 0.5f;
                    // The midpoint of a side minus the centre points out of the tube, giving each
                    // side face its normal.
                    Vector3 outward = (rings[section, side] + rings[section, next]) * 0.5f - centre;
                    meshBuilder.AddFlatQuad(rings[section, side], rings[section, next], rings[section + 1, next], rings[section + 1, side], outward.normalized);
                }
            }

            // End caps face back along the curve at the start and forward at the end, closing the
            // tube for the collider.
            meshBuilder.AddFlatQuad(rings[0, 0], rings[0, 1], rings[0, 2], rings[0, 3], -forwards[0]);
            meshBuilder.AddFlatQuad(rings[sections, 0], rings[sections, 1], rings[sections, 2], rings[sections, 3], forwards[sections]);
            meshBuilder.WriteTo(mesh);
        }
    }
}
