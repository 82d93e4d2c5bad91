using UnityEngine;

namespace Maui
{
    // A level-authored breakable block: geometry + hit count, no logic of its
    // own beyond counting hits until it breaks.
    public class BreakableBlock
    {
        public Box Bounds;
        public int HitsToBreak;

        public int HitsTaken;
        public bool Broken => HitsTaken >= HitsToBreak;

        public BreakableBlock(LevelData.Run r)
        {
            Bounds = LevelGeometry.CellRun(r.x, r.y, r.len);
            // Zero or negative hit counts become 1, so every block needs at least one hit.
            HitsToBreak = Mathf.Max(1, r.hits);
        }

        // Returns true when this hit breaks it; false while it is just cracked
        // or was already broken.
        public bool Hit()
        {
            // Hits on a broken block are not counted, so HitsTaken never goes past HitsToBreak.
            if (Broken) return false;
            HitsTaken++;
            return Broken;
        }

        public void Reset()
        {
            HitsTaken = 0;
        }
    }
}
