using System;
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// The range of one slider setting: its ends, the value it starts at and the step it snaps
    /// to. A segment type without such a setting has <see cref="None"/>, so panels can ask
    /// <see cref="Exists"/> instead of keeping a second flag.
    /// </summary>
    [Serializable]
    public struct SettingRange
    {
        /// <summary>The range of a setting a type doesn't have; the same as default(SettingRange).</summary>
        public static readonly SettingRange None = default;

        [Tooltip("Lowest value the slider reaches.")]
        public float min;

        [Tooltip("Highest value the slider reaches.")]
        public float max;

        [Tooltip("Value a new piece or station starts with.")]
        public float defaultValue;

        [Tooltip("The slider snaps to whole multiples of this; 0 leaves it smooth.")]
        public float step;

        public SettingRange(float min, float max, float defaultValue, float step)
        {
            this.min = min;
            this.max = max;
            this.defaultValue = defaultValue;
            this.step = step;
        }

        /// <summary>
        /// False for <see cref="None"/>: a range with no width has nothing to slide over, which is
        /// how a missing setting is told apart without a flag that a default struct would leave
        /// unset anyway.
        /// </summary>
        public bool Exists => max > min;
    }
}
