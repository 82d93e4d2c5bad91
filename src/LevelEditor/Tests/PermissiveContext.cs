namespace Maui.LevelEditor.Tests
{
    /// <summary>
    /// A validation context that knows every boss and icon and sets no size or item limit, so only
    /// the level's own rules speak. The boss still needs cover: the shelter rule stays in force.
    /// </summary>
    public sealed class PermissiveContext : IValidationContext
    {
        public bool BossKnown(string bossId) { return true; }
        public bool IconKnown(string iconPath) { return true; }
        public GridRect MinArenaSize(string bossId) { return new GridRect(0, 0, 0, 0); }
        public bool BossNeedsCover(string bossId) { return true; }
        public int MaxCustomItems { get { return int.MaxValue; } }
    }
}
