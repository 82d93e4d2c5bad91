namespace Maui.LevelEditor
{
    /// <summary>What the validator needs from the surroundings it cannot see
    /// from the level alone.
    /// </summary>
    public interface IValidationContext
    {
        bool BossKnown(string bossId);
        bool IconKnown(string iconPath);

        /// <summary>
        /// Returns a rectangle, so the smallest arena size a boss needs is given as a grid area.
        /// </summary>
        GridRect MinArenaSize(string bossId);

        bool BossNeedsCover(string bossId);

        /// <summary>
        /// Upper bound on custom items a level may hold before validation reports it.
        /// </summary>
        int MaxCustomItems { get; }
    }
}
