// The editor's world: a grid of solid-ground cells (terrain + platforms), plus
// items, a player start and one arena.
namespace Maui.LevelEditor
{
    // Every kind of thing you can put on a level cell. One byte per cell, so a
    // variant is never a special case — it is a value.
    public enum CellKind : byte
    {
        /// <summary>
        /// Zero is the default of a fresh cell array, so an unpainted cell reads as None and
        /// Array.Clear erases to None.
        /// </summary>
        None = 0,
        Terrain = 1,        // world terrain
        GrapplePost = 2,    // the grapple's anchor point
        Platform = 3,       // cover platform
        PlatformOneWay = 4, // pass-through (one-way) cover platform
        Hazard = 5,         // hurts on any touch, every side
        /// <summary>Breakable brick.</summary>
        Breakable = 6,      // terrain that shatters on enough hits
        PlatformSealed = 7, // sealed cover platform
        // The numbers live only in memory (RawCells): levels are saved as runs by kind, so no
        // file holds them.
        HazardDown = 8,     // hurts only when moving downward onto it — spikes
    }

    // Centralised predicates so overlays, the level converter and validation all
    // agree on what a cell kind means.
    public static class CellKindExtensions
    {
        // Blocks the player's movement.
        public static bool IsSolid(this CellKind k)
        {
            // PlatformSealed is not listed, so it does not block movement here even though
            // IsPlatform counts it.
            switch (k)
            {
                case CellKind.Terrain:
                case CellKind.Platform:
                case CellKind.PlatformOneWay:
                case CellKind.Breakable:
                    return true;
                default:
                    return false;
            }
        }

        // The soft platform: cover, not a pit wall.
        public static bool IsPlatform(this CellKind k)
        {
            // Unlike IsCover, this includes PlatformSealed; IsCover is the narrower test.
            return k == CellKind.Platform || k == CellKind.PlatformOneWay || k == CellKind.PlatformSealed;
        }

        // A cover platform the player lands on.
        public static bool IsCover(this CellKind k)
        {
            return k == CellKind.Platform || k == CellKind.PlatformOneWay;
        }

        // Either hazard variant.
        public static bool IsHazard(this CellKind k)
        {
            return k == CellKind.Hazard || k == CellKind.HazardDown;
        }

        // Something a run can touch at all. `None` and grapple posts are excluded.
        public static bool IsRunKind(this CellKind k)
        {
            // Every other kind counts.
            return k != CellKind.None && k != CellKind.GrapplePost;
        }
    }
}
