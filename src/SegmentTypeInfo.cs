using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// The rule for one segment type: its name, the settings it has and how its curve may bend.
    /// SegmentTypes holds the steel rules; CoasterTypes.Rule hands out copies with a coaster
    /// family's caps applied.
    /// </summary>
    public class SegmentTypeInfo
    {
        [Tooltip("Shown on the palette's button and in the panels' titles.")]
        public string name;

        [Tooltip("Range of the segment's speed setting, in full-size m/s; None when it has none.")]
        public SettingRange speed;

        [Tooltip("Range of the segment's force setting, in full-size m/s²; None when it has none.")]
        public SettingRange force;

        [Tooltip("The segment runs in a straight line along its start's forward, with its start's rotation.")]
        public bool straight;

        [Tooltip("Steepest the segment may climb or drop anywhere along it, in degrees.")]
        public float maxPitch = 90f;

        [Tooltip("Widest the segment's ends may bank, in degrees; 0 keeps them level sideways.")]
        public float maxRoll = 180f;

        [Tooltip("Largest heading change from the segment's start to its end, in degrees.")]
        public float maxTurn = 180f;

        /// <summary>The settings panel only opens for a type with something to slide.</summary>
        public bool HasSettings => speed.Exists || force.Exists;

        /// <summary>
        /// True when the rule is tighter than free track, so TrackBuilder has to settle the
        /// segment's ends against it. Any pitch under 90°, roll under 180° or turn under 180°
        /// is a real limit; at those values every pose is allowed.
        /// </summary>
        public bool Constrained => straight || maxPitch < 90f || maxRoll < 180f || maxTurn < 180f;
    }
}
