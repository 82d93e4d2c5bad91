using System.Collections.Generic;

// A moving platform in the editor model.
namespace Maui.LevelEditor
{
    // One mover: a horizontal run of cells that oscillates between its start
    // pose and an end pose `range` further along `axis`. x,y is the leftmost
    // cell of the run at the start pose.
    public sealed class MoverSpec
    {
        public int x, y;
        public int len = 3;                  // run length, cells
        public string axis = "h";            // "h" | "v"
        public int range = 6;                // travel distance, cells
        public float speed = 4f;             // cells per second
        public float phase;                  // offset along the outbound leg at level start (0 = depart the start pose)

        // One-way platform flag; off by default.
        public bool oneWay;

        /// <summary>
        /// Every field is a value or a string, so a memberwise copy is independent.
        /// </summary>
        public MoverSpec Clone() { return (MoverSpec)MemberwiseClone(); }

        // The union of cells a mover passes through while oscillating: both run
        // poses plus every cell between them along the axis.
        public IEnumerable<GridPos> SweptCells()
        {
            // The bound is inclusive, so range 6 and len 3 give 7 poses, 21 cells for "h", many of
            // them overlapping.
            for (int off = 0; off <= range; off++)
                for (int r = 0; r < len; r++)
                    yield return axis == "v" ? new GridPos(x + r, y + off)
                                              : new GridPos(x + off + r, y);
        }
    }
}
