using System;

namespace Maui.LevelEditor
{
    /// <summary>One grid cell: x is the column, y the row (rows grow downward). Negative
    /// cells are allowed, since shifted content is not clipped.</summary>
    public struct GridPos : IEquatable<GridPos>
    {
        /// <summary>Column and row.</summary>
        public int x, y;

        public GridPos(int x, int y) { this.x = x; this.y = y; }

        /// <summary>Same column and row.</summary>
        public bool Equals(GridPos o) { return x == o.x && y == o.y; }
        public override bool Equals(object o) { return o is GridPos p && Equals(p); }
        // Both axes are mixed in, so a row of cells and a column of cells hash apart.
        public override int GetHashCode() { return x * 73856093 ^ y * 19349663; }

        public static bool operator ==(GridPos a, GridPos b) { return a.Equals(b); }
        public static bool operator !=(GridPos a, GridPos b) { return !a.Equals(b); }

        /// <summary>"(x, y)", for messages.</summary>
        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }
}
