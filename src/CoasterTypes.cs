using System;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// All the coaster types and the segment rules that apply on each.
    /// </summary>
    public static class CoasterTypes
    {
        /// <summary>
        /// This order fixes the order of the buttons on the panel and of iconMaterials.
        /// </summary>
        public static readonly CoasterType[] All =
        {
            CoasterType.Steel,
            CoasterType.Wooden,
            CoasterType.Hanging,
            CoasterType.Flying,
            CoasterType.Hybrid,
            CoasterType.Water,
        };

        // Steel keeps every add-on and the full pitch and roll range. Wooden lacks the launch and
        // caps pitch and roll at 85 degrees. The other types aren't available yet.
        static readonly CoasterTypeInfo[] k_Info =
        {
            new CoasterTypeInfo { name = "Steel", available = true, style = TrackStyle.BM },
            new CoasterTypeInfo { name = "Wooden", available = true, style = TrackStyle.Wooden, missingSegments = new[] { SegmentType.Launch }, maxPitch = 85f, maxRoll = 85f },
            new CoasterTypeInfo { name = "Hanging" },
            new CoasterTypeInfo { name = "Flying" },
            new CoasterTypeInfo { name = "Hybrid" },
            new CoasterTypeInfo { name = "Water" },
        };

        public static CoasterTypeInfo Get(CoasterType type)
        {
            // Casts the enum straight to an index, so k_Info must list the types in enum order.
            return k_Info[(int)type];
        }

        // Built on first use.
        static SegmentTypeInfo[,] s_Rules;

        /// <summary>
        /// The rule that applies to a segment on this coaster type, with the type's caps applied.
        /// </summary>
        public static SegmentTypeInfo Rule(CoasterType coaster, SegmentType segment)
        {
            // The table is built once and never rebuilt, so changes to the segment rules made
            // after the first call are not seen.
            if (s_Rules == null)
            {
                s_Rules = new SegmentTypeInfo[k_Info.Length, SegmentTypes.All.Length];
                for (var c = 0; c < k_Info.Length; c++)
                for (var s = 0; s < SegmentTypes.All.Length; s++)
                {
                    // Assumes SegmentType values run from zero in the same order as
                    // SegmentTypes.All.
                    var steel = SegmentTypes.Get((SegmentType)s);
                    s_Rules[c, s] = new SegmentTypeInfo
                    {
                        name = steel.name,
                        speed = steel.speed,
                        force = steel.force,
                        straight = steel.straight,
                        maxPitch = Math.Min(steel.maxPitch, k_Info[c].maxPitch),
                        maxRoll = Math.Min(steel.maxRoll, k_Info[c].maxRoll),
                        maxTurn = steel.maxTurn,
                    };
                }
            }

            return s_Rules[(int)coaster, (int)segment];
        }
    }
}
