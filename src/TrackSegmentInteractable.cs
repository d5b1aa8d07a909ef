using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// The pointable sleeve over one drawn curve of the track. Being pointed at is all it
    /// does — the selector reads the pointing and decides the selection itself.
    /// </summary>
    public class TrackSegmentInteractable : XRSimpleInteractable
    {
        /// <summary>Index of the drawn curve this sleeve covers, 0..count-2, matching the
        /// <see cref="TrackFrames"/> curve numbering.</summary>
        public int curve;

        /// <summary>The piece loaded on that curve — the editable one, end i+1. Null for the station
        /// curve, which is selected as the station itself.</summary>
        public TrackPiece piece;

        /// <summary>
        /// Filled in by the selector when it builds the sleeve; the mesh is shared by filter and
        /// collider, so rebuilding it once updates both.
        /// </summary>
        public MeshFilter meshFilter;
        public MeshRenderer meshRenderer;
        public MeshCollider meshCollider;

        /// <summary>
        /// This interactable is only pointed at; no interactor ever selects it.
        /// </summary>
        public override bool IsSelectableBy(IXRSelectInteractor interactor)
        {
            // Returning false keeps interactors from taking hold of the sleeve, so hover still
            // happens but activate is read by the selector instead of a select event.
            return false;
        }
    }
}
