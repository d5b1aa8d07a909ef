namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// What a segment of track carries. The values run from zero in this order, because
    /// CoasterTypes.Rule indexes its table by them and the palette lays its buttons out in
    /// SegmentTypes.All order.
    /// </summary>
    public enum SegmentType
    {
        /// <summary>Plain track, free to curve, climb and bank.</summary>
        Track,
        /// <summary>Pulls the train up at no less than its speed.</summary>
        ChainLift,
        /// <summary>Slows a train down to its speed.</summary>
        Brakes,
        /// <summary>Drive tires that push the train towards their speed, faster or slower.</summary>
        FrictionWheels,
        /// <summary>Accelerates the train up to its speed.</summary>
        Launch
    }
}
