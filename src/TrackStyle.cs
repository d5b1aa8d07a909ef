namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// How TrackMeshBuilder draws the track; each coaster type names the style of its family.
    /// </summary>
    public enum TrackStyle
    {
        /// <summary>A plain half-pipe trough.</summary>
        HalfPipe,
        /// <summary>Steel box-spine track with two round running rails.</summary>
        BM,
        /// <summary>Stacked wooden rails with steel straps, ties and a catwalk.</summary>
        Wooden
    }
}
