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
        Terrain,        // world terrain
        Platform,       // cover platform
        PlatformOneWay, // pass-through (one-way) cover platform
        Player,         // Kai's spawn — exactly one per level
        Item,           // a collectible — kind lives in a sidecar label
        Breakable,      // terrain that shatters on enough hits
        Spring,         // bounces the player straight up
        Seed,           // floral seed-drop
        GrapplePost,    // the grapple's anchor point
        Hazard,         // hurts on any touch, every side
        HazardDown,     // hurts only when moving downward onto it — spikes
        Conveyor,       // a floor that drags the player along its own ground
        Custom,         // a cell with no engine yet — empty collider, inert
        Background,     // sky marker: everything above it is backdrop
        Arena,          // marker cell inside the arena rectangle
        // Extend strictly below this line only — values above are written to
        // saved .json levels and are part of the data contract.
        PlatformSealed, // sealed cover platform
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
            // Every other kind counts, including Background, Arena and Custom markers.
            return k != CellKind.None && k != CellKind.GrapplePost;
        }
    }
}
