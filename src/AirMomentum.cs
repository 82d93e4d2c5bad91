namespace Maui
{
    /// <summary>Which air state carries horizontal momentum.
    /// </summary>
    public enum AirMomentum
    {
        /// <summary>
        /// Values are explicit, so keep each number when adding or reordering members.
        /// </summary>
        Prototype = 0,
        AfterRelease = 1,
        Always = 2,
    }
}
