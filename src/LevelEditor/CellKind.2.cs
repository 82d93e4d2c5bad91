namespace Maui.LevelEditor
{
    /// <summary>The editor-wide per-cell vocabulary.
    /// </summary>
    public enum CellKind : byte
    {
        None = 0,
        Terrain = 1,
        GrapplePost = 2,
        Platform = 3,
        PlatformOneWay = 4,
        Hazard = 5,
        /// <summary>Breakable brick.</summary>
        Breakable = 6,
        /// <summary>
        /// Stored as a byte; HazardDown is 8 and PlatformSealed is 7, so never renumber by
        /// declaration order.
        /// </summary>
        HazardDown = 8,
        PlatformSealed = 7,
    }
}
