namespace Maui
{
    /// <summary>Where a burst is allowed to fire.
    /// </summary>
    public enum RaBurstSafety
    {
        /// <summary>
        /// Numbers are explicit, so keep them fixed when members are added or reordered.
        /// </summary>
        OnAnySolid = 0,
        UnderPlatform = 1,
        OnSolidAndUnderPlatform = 2,
        LineOfSight = 3,
    }
}
