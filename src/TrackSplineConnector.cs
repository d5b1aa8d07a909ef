using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Keeps a <see cref="SplineContainer"/>'s knots tracking a set of anchor transforms, so the track
    /// spline always meets the anchors exactly. Each knot takes its anchor's position and rotation,
    /// with tangent handles along the anchor's forward axis, sized to the distance to the nearer
    /// neighbouring anchor. While nothing changes, it does nothing — no per-frame rebuild, so the
    /// spline stays free to edit from other code.
    /// </summary>
    [ExecuteAlways]
    [RequireComponent(typeof(SplineContainer))]
    public class TrackSplineConnector : MonoBehaviour
    {
        /// <summary>
        /// Anchors the spline passes through, in order.
        /// </summary>
        [Tooltip("Anchors the spline passes through, in order.")]
        public Transform[] anchors = new Transform[0];

        /// <summary>
        /// Connect the last anchor back to the first, making a loop.
        /// </summary>
        [Tooltip("Connect the last anchor back to the first, making a loop.")]
        public bool closed;

        /// <summary>
        /// Tangent length as a fraction of the distance to the neighbouring anchor. ~0.33 gives
        /// smooth curves.
        /// </summary>
        [Tooltip("Tangent length as a fraction of the distance to the neighbouring anchor. ~0.33 gives smooth curves.")]
        [Range(0f, 1f)]
        public float tangentScale = 0.33f;

        private SplineContainer m_Container;
        private Matrix4x4[] m_LastPoses = new Matrix4x4[0];
        private bool m_LastClosed;
        private float m_LastTangentScale;
        private Matrix4x4 m_LastContainerPose;

        private void OnEnable()
        {
            m_Container = GetComponent<SplineContainer>();
            // Emptied so the next AnchorsMoved sees a mismatch even if Rebuild returns early.
            m_LastPoses = new Matrix4x4[0];
            Rebuild();
        }

        private void LateUpdate()
        {
            if (AnchorsMoved())
                Rebuild();
        }

        private bool AnchorsMoved()
        {
            // A change in the array's length, the loop flag, the handle scale or the container's
            // own pose counts as moved, even when no anchor did.
            if (m_LastPoses.Length != anchors.Length || m_LastClosed != closed
                || m_LastTangentScale != tangentScale || m_LastContainerPose != transform.localToWorldMatrix)
                return true;

            for (int i = 0; i < anchors.Length; i++)
            {
                // A null slot was stored as the zero matrix, which no anchor's pose is, so clearing
                // a slot counts as moved.
                if (anchors[i] == null ? m_LastPoses[i] != default(Matrix4x4) : anchors[i].localToWorldMatrix != m_LastPoses[i])
                    return true;
            }
            return false;
        }

        public void Rebuild()
        {
            if (m_Container == null)
                return;

            Spline spline = m_Container.Spline;
            Matrix4x4 worldToContainer = transform.worldToLocalMatrix;
            Quaternion worldToContainerRot = Quaternion.Inverse(transform.rotation);

            int anchorCount = 0;
            for (int i = 0; i < anchors.Length; i++)
            {
                if (anchors[i] != null)
                    anchorCount++;
            }

            if (spline.Count != anchorCount)
            {
                // Knot count follows the non-null anchors, so null slots leave no knot; knots are
                // all rebuilt when that count changes.
                spline.Clear();
                for (int i = 0; i < anchorCount; i++)
                    spline.Add(new BezierKnot(float3.zero), TangentMode.Mirrored);
            }

            if (spline.Closed != closed)
                spline.Closed = closed;

            m_LastClosed = closed;
            m_LastTangentScale = tangentScale;
            m_LastContainerPose = transform.localToWorldMatrix;
            // Stores one pose per slot, including null slots, so indices match anchors for
            // AnchorsMoved.
            m_LastPoses = new Matrix4x4[anchors.Length];

            int knotIndex = 0;
            for (int i = 0; i < anchors.Length; i++)
            {
                Transform anchor = anchors[i];
                if (anchor == null)
                    continue;

                m_LastPoses[i] = anchor.localToWorldMatrix;

                // An anchor 6 m and 9 m from its neighbours with scale 0.33 gets handles 0.33 × 6
                // = 1.98 m long.
                float tangent = tangentScale * NeighbourDistance(i);

                float3 localPosition = worldToContainer.MultiplyPoint3x4(anchor.position);
                quaternion localRotation = worldToContainerRot * anchor.rotation;
                // The handle runs along the knot's local forward, so the curve leaves each anchor
                // along that anchor's forward axis.
                float3 localTangent = new float3(0f, 0f, tangent);

                var knot = new BezierKnot(localPosition, -localTangent, localTangent, localRotation);
                // Knots already equal are left alone, keeping the spline from reporting a change
                // when nothing moved.
                if (!spline[knotIndex].Equals(knot))
                    spline.SetKnot(knotIndex, knot);

                knotIndex++;
            }
        }

        /// <summary>
        /// The settings piece of the curve drawn between this anchor and the next (the loop edge, when
        /// closed, wraps back to the first). A curve with no piece, or no anchors at all, returns
        /// defaults.
        /// </summary>
        public SegmentSettings GetCurveSettings(int curve)
        {
            if (anchors.Length == 0)
                return default;

            // Reads the anchor after the curve's start, wrapping with modulo, so the last curve of
            // a loop takes the first anchor's piece.
            Transform next = anchors[(curve + 1) % anchors.Length];
            return next != null && next.TryGetComponent(out TrackPiece piece) ? piece.segment : default;
        }

        /// <summary>
        /// Distance from an anchor to its nearer neighbour, skipping empty slots. Pieces can be
        /// anywhere in the list, so their handles are tuned to the pieces actually around them.
        /// </summary>
        private float NeighbourDistance(int index)
        {
            Transform previous = FindAnchor(index, -1);
            Transform next = FindAnchor(index, 1);
            Vector3 position = anchors[index].position;

            if (previous != null && next != null)
                return Mathf.Min(Vector3.Distance(position, previous.position), Vector3.Distance(position, next.position));
            if (next != null)
                return Vector3.Distance(position, next.position);
            if (previous != null)
                return Vector3.Distance(position, previous.position);
            // A lone anchor gets zero-length handles.
            return 0f;
        }

        private Transform FindAnchor(int index, int step)
        {
            // Stops short of a full lap, so in a closed loop the search never lands back on the
            // starting anchor.
            for (int offset = 1; offset < anchors.Length; offset++)
            {
                int next = index + step * offset;
                if (closed)
                    next = (next % anchors.Length + anchors.Length) % anchors.Length;
                else if (next < 0 || next >= anchors.Length)
                    return null;

                if (anchors[next] != null)
                    return anchors[next];
            }
            return null;
        }
    }
}
