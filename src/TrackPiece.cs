using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// A track anchor pair: the spline ends at this piece's position, and its start at the parent's.
    /// Carries the segment data and, once a segment's limits have been applied, a memory of where
    /// the anchor was moved from.
    /// </summary>
    public class TrackPiece : MonoBehaviour
    {
        /// <summary>
        /// Settings of the curve that ends at this piece; the connector reads it off the anchor
        /// after a curve's start, so this piece governs the curve arriving here.
        /// </summary>
        public SegmentSettings segment;

        /// <summary>True while the segment's start anchor has been moved to fit this segment's limits,
        /// and savedStart holds where it was before.</summary>
        [Tooltip("True while the segment's start anchor has been moved to fit this segment's limits, and savedStart holds where it was before.")]
        public bool hasSavedStart;

        /// <summary>World pose of the start anchor before this segment's limits adjusted it.</summary>
        [Tooltip("World pose of the start anchor before this segment's limits adjusted it.")]
        public Pose savedStart;
    }
}
