using System;

namespace Maui.LevelEditor
{
    /// <summary>A rectangle of cells: x, y is the top-left cell, w and h are sizes in cells.
    /// Rows grow downward, so Bottom is the larger row. Replaced, not edited, when it moves.</summary>
    public struct GridRect : IEquatable<GridRect>
    {
        /// <summary>Top-left cell, then width and height in cells.</summary>
        public int x, y, w, h;

        public GridRect(int x, int y, int w, int h) { this.x = x; this.y = y; this.w = w; this.h = h; }

        /// <summary>The first column past the rect (exclusive).</summary>
        public int Right { get { return x + w; } }
        /// <summary>The first row below the rect (exclusive).</summary>
        public int Bottom { get { return y + h; } }

        /// <summary>True for a cell inside the rect; Right and Bottom are outside.</summary>
        public bool Contains(GridPos p) { return p.x >= x && p.x < Right && p.y >= y && p.y < Bottom; }

        /// <summary>The rect spanning two corner cells, both included, so a tap gives 1 × 1.</summary>
        public static GridRect FromCorners(GridPos a, GridPos b)
        {
            return new GridRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(a.x - b.x) + 1, Math.Abs(a.y - b.y) + 1);
        }

        /// <summary>Same position and size.</summary>
        public bool Equals(GridRect o) { return x == o.x && y == o.y && w == o.w && h == o.h; }
        public override bool Equals(object o) { return o is GridRect r && Equals(r); }
        public override int GetHashCode() { return HashCode.Combine(x, y, w, h); }
    }
}
