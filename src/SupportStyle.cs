namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// What TrackSupports holds the track up with; it follows the track style.
    /// </summary>
    public enum SupportStyle
    {
        /// <summary>No supports are built.</summary>
        None,
        /// <summary>Round steel columns on concrete footings.</summary>
        SteelColumns,
        /// <summary>Braced timber bents on concrete footings.</summary>
        WoodenBents
    }
}
