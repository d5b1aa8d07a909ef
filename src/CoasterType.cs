using System;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// The kind of coaster being built. Each type has its own track family: which add-ons exist
    /// and how the allowed pitch and roll are limited. Hanging, flying, hybrid and water track
    /// families aren't made yet; their buttons are greyed out.
    /// </summary>
    public enum CoasterType
    {
        /// <summary>
        /// The order must match CoasterTypes.k_Info, because Get indexes that array by the enum's
        /// value.
        /// </summary>
        Steel,
        Wooden,
        Hanging,
        Flying,
        Hybrid,
        Water
    }

    /// <summary>
    /// What one coaster type's track family is: its style, which add-ons it lacks, and its
    /// pitch and roll limits.
    /// </summary>
    public class CoasterTypeInfo
    {
        /// <summary>Name shown on the type panel.</summary>
        public string name;

        /// <summary>When false the type's track family isn't made yet; its panel shows greyed out.</summary>
        public bool available;

        /// <summary>Style the family's track is drawn in.</summary>
        public TrackStyle style = TrackStyle.BM;

        /// <summary>Add-on pieces this family doesn't have.</summary>
        public SegmentType[] missingSegments = new SegmentType[0];

        /// <summary>Steepest pitch the family allows, in degrees; caps the segment rules.</summary>
        public float maxPitch = 90f;

        /// <summary>Widest roll the family allows, in degrees; caps the segment rules.</summary>
        public float maxRoll = 180f;

        /// <summary>True when this family lets the given add-on pieces onto its track.</summary>
        public bool Allows(SegmentType segment)
        {
            // With an empty list every add-on is allowed.
            return Array.IndexOf(missingSegments, segment) < 0;
        }
    }
}
