using System;
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// What one segment is and how it's set: its type, and the speed and force its hardware
    /// works with, in full-size units (TrackTrain scales them down). default is plain track
    /// with nothing set, which is what a segment without a piece runs as.
    /// </summary>
    [Serializable]
    public struct SegmentSettings
    {
        [Tooltip("What the segment carries.")]
        public SegmentType type;

        [Tooltip("Speed the segment's hardware works towards, in full-size m/s. Unused by plain track.")]
        public float speed;

        [Tooltip("How hard the segment's hardware pushes or brakes, in full-size m/s². Unused by plain track and chain lifts.")]
        public float force;

        /// <summary>
        /// A segment of this type as it's first placed: the type's default speed and force, or 0
        /// for a setting the type doesn't have.
        /// </summary>
        public static SegmentSettings Default(SegmentType type)
        {
            var info = SegmentTypes.Get(type);
            return new SegmentSettings
            {
                type = type,
                speed = info.speed.Exists ? info.speed.defaultValue : 0f,
                force = info.force.Exists ? info.force.defaultValue : 0f,
            };
        }
    }
}
