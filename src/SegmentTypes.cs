namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// The segment types and their rules as a steel coaster has them. Speeds and forces are
    /// full-size; CoasterTypes.Rule caps the angles for other coaster families.
    /// </summary>
    public static class SegmentTypes
    {
        /// <summary>
        /// Every type in enum order, which is also the palette's button order.
        /// </summary>
        public static readonly SegmentType[] All =
        {
            SegmentType.Track,
            SegmentType.ChainLift,
            SegmentType.Brakes,
            SegmentType.FrictionWheels,
            SegmentType.Launch,
        };

        // The hardware types all run straight and level sideways, since a train can't be
        // gripped by a chain, fins or tires while it turns or banks. maxTurn is 0 for them
        // because a straight piece doesn't turn. Indexed by the enum's value, like All.
        static readonly SegmentTypeInfo[] k_Info =
        {
            new SegmentTypeInfo
            {
                name = "Track",
                speed = SettingRange.None,
                force = SettingRange.None,
                maxPitch = 90f,
                maxRoll = 180f,
                maxTurn = 180f,
            },
            new SegmentTypeInfo
            {
                name = "Chain lift",
                // Only a speed: the chain holds the train at it, so there is no force to set.
                speed = new SettingRange(1f, 6f, 3f, 0.5f),
                force = SettingRange.None,
                straight = true,
                maxPitch = 60f,
                maxRoll = 0f,
                maxTurn = 0f,
            },
            new SegmentTypeInfo
            {
                name = "Brakes",
                // The speed is the one the brakes slow the train to.
                speed = new SettingRange(0f, 10f, 2f, 0.5f),
                force = new SettingRange(1f, 10f, 4f, 0.5f),
                straight = true,
                maxPitch = 10f,
                maxRoll = 0f,
                maxTurn = 0f,
            },
            new SegmentTypeInfo
            {
                name = "Friction wheels",
                speed = new SettingRange(0f, 10f, 2f, 0.5f),
                force = new SettingRange(1f, 8f, 3f, 0.5f),
                straight = true,
                maxPitch = 20f,
                maxRoll = 0f,
                maxTurn = 0f,
            },
            new SegmentTypeInfo
            {
                name = "Launch",
                speed = new SettingRange(5f, 40f, 20f, 1f),
                force = new SettingRange(5f, 20f, 10f, 1f),
                straight = true,
                maxPitch = 90f,
                maxRoll = 0f,
                maxTurn = 0f,
            },
        };

        /// <summary>
        /// The steel rule for a type. The same object is returned every time, so callers must
        /// not change it; CoasterTypes.Rule copies it before capping.
        /// </summary>
        public static SegmentTypeInfo Get(SegmentType type)
        {
            return k_Info[(int)type];
        }
    }
}
