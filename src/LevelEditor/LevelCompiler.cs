using System;
using System.Collections.Generic;

namespace Maui.LevelEditor
{
    /// Save-time fit-up as one undo step, so the grid agrees with its marks before it is saved.
    ///
    /// 1. MarkA fills rightwards: the ground of the first terrain column is copied back over the
    ///    empty columns between MarkA and that first terrain.
    ///
    /// 2. MarkZ follows the terrain:
    ///      - If Z lies inside the Boss Arena, the grid is widened to hold the arena where needed
    ///        and the ground is filled from the last terrain to the arena's right edge.
    ///      - Otherwise Z is pulled back to the last terrain column at or left of it.
    ///      - Anything past the final right edge that is not in the Boss Arena rectangle is
    ///        cleared, together with the items and movers placed there.
    ///
    /// 3. The grid is cut to the used area: at least 40 columns, and never left of the end, the
    ///    start pin or the arena's right edge.
    public static class LevelCompiler
    {
        /// What a compile did, for the toolbar message and the inspector.
        public sealed class Result
        {
            public IEditCommand Command;
            public int LeftColumns, LeftCells;
            public int RightColumns, RightCells;
            public int CutColumns;
            public int ClippedCells, ClippedItems, ClippedMovers;
            public int OldZ, NewZ;
            public bool WidenedForArena;
            public bool StartPastEnd;
            public string Summary;
            public bool Changed { get { return Command != null; } }
        }

        public static Result Compile(EditorLevel lv)
        {
            // An empty result has a null Command, so Changed is false and the caller has nothing
            // to push or undo.
            Result res = new Result();
            // A mark outside 0..Width-1, negative included, counts as not laid.
            bool hasA = lv.MarkA >= 0 && lv.MarkA < lv.Width;
            bool hasZ = lv.MarkZ >= 0 && lv.MarkZ < lv.Width;
            if (!hasA && !hasZ) return res;          // no rails laid yet: nothing to fit to
            // With both marks laid, A must lie strictly left of Z; otherwise nothing is changed at
            // all.
            if (hasA && hasZ && lv.MarkA >= lv.MarkZ) return res;

            CompositeCommand comp = new CompositeCommand("compile on save");
            SideStateCommand sideCmd = new SideStateCommand("compile on save", lv);
            bool sideDirty = false;

            // All fills and clears go through one stroke, so they undo together.
            PaintStrokeCommand stroke = new PaintStrokeCommand("compile fill");

            // Cells that hold an item, the start pin, the arena spawn or a mover's sweep are
            // never filled over.
            ArenaSpec arenaForKeep = lv.Arena;
            // Copied into a new set, so clipping items later does not alter what Fill protects.
            HashSet<GridPos> keep = new HashSet<GridPos>(lv.Items.Keys);
            if (lv.Start.HasValue) keep.Add(lv.Start.Value);
            if (arenaForKeep != null && arenaForKeep.Spawn.HasValue) keep.Add(arenaForKeep.Spawn.Value);
            foreach (MoverSpec mv in lv.Movers)
                foreach (GridPos p in mv.SweptCells()) keep.Add(p);

            // True only when Z falls inside the arena's columns, Rect.x up to but not including
            // Rect.Right.
            bool arenaReachesPastZ = hasZ && arenaForKeep != null
                && lv.MarkZ >= arenaForKeep.Rect.x && lv.MarkZ < arenaForKeep.Rect.Right;

            // The arena needs columns that do not exist yet: widen first, then the arena is fillable.
            if (arenaReachesPastZ && arenaForKeep.Rect.Right > lv.Width
                && arenaForKeep.Rect.Right <= 5000)
            {
                int oldW = lv.Width;
                // Widening is skipped past 5000 columns; the fill below then stops at the current
                // width, since right is clamped to Width.
                lv.EnsureColumn(arenaForKeep.Rect.Right - 1);
                // The width change is added before the stroke, so undo restores the cells before
                // shrinking back.
                comp.Add(new WidthCommand(oldW, lv.Width));
                res.WidenedForArena = true;
            }

            // ---- 1. MarkA: fill from the first terrain back to MarkA ----
            if (hasA)
            {
                int firstTerrain = -1;
                // Search starts at MarkA itself; if MarkA already has terrain, firstTerrain equals
                // MarkA and nothing is filled.
                for (int x = lv.MarkA; x < lv.Width; x++)
                    if (ColumnHasTerrain(lv, x)) { firstTerrain = x; break; }
                // Also false when no terrain exists at or right of A (firstTerrain stays -1).
                if (firstTerrain > lv.MarkA)
                {
                    // Example: MarkA 3 and first terrain at 7 give 4 columns, 3..6, copied from
                    // column 7.
                    res.LeftColumns = firstTerrain - lv.MarkA;
                    res.LeftCells = Fill(lv, stroke, firstTerrain, lv.MarkA, firstTerrain - 1, keep);
                }
            }

            // ---- 2. MarkZ: fill to it, or pull it back ----
            if (hasZ)
            {
                int zEff = -1;
                res.OldZ = lv.MarkZ;

                if (arenaReachesPastZ)
                {
                    // Clamped to Width because the arena may still reach past the grid when
                    // widening was skipped.
                    int right = Math.Min(arenaForKeep.Rect.Right, lv.Width);
                    int lastTerrain = LastTerrain(lv, right - 1);
                    // Filling needs some terrain to copy; with none, nothing is filled but Z is
                    // still taken as the arena's right edge.
                    if (lastTerrain >= 0 && lastTerrain < right - 1)
                    {
                        res.RightColumns = right - 1 - lastTerrain;
                        res.RightCells = Fill(lv, stroke, lastTerrain, lastTerrain + 1, right - 1, keep);
                    }
                    // zEff is the working end, the arena's last column; MarkZ itself is not moved
                    // in this branch.
                    zEff = right - 1;
                }
                else
                {
                    // Z is kept where it is when its column has terrain; with no terrain at or
                    // left of Z, zEff stays -1 and no clearing or trimming happens.
                    int last = LastTerrain(lv, lv.MarkZ);
                    if (last >= 0)
                    {
                        zEff = last;
                        if (last < lv.MarkZ)
                        {
                            lv.MarkZ = last;
                            sideDirty = true;
                        }
                    }
                }
                // Read after the pull-back, so OldZ and NewZ differ only when Z moved.
                res.NewZ = lv.MarkZ;

                if (zEff >= 0)
                {
                    // Clear everything past the final right edge that is not the Boss Arena, and
                    // the items and movers placed there.
                    int ax0 = arenaForKeep != null ? arenaForKeep.Rect.x : int.MaxValue;
                    // With no arena, ax0 > ax1, so the arena test below never skips a column.
                    int ax1 = arenaForKeep != null ? arenaForKeep.Rect.Right : int.MinValue;
                    for (int x = zEff + 1; x < lv.Width; x++)
                    {
                        // Arena columns are kept whole even when they lie right of zEff.
                        if (x >= ax0 && x < ax1) continue;
                        for (int y = 0; y < lv.Height; y++)
                            if (lv.Get(x, y) != CellKind.None)
                            {
                                stroke.Paint(lv, new GridPos(x, y), CellKind.None);
                                res.ClippedCells++;
                            }
                    }
                    // Keys are gathered first because a Dictionary cannot be changed while it is
                    // enumerated.
                    List<GridPos> clipItems = new List<GridPos>();
                    foreach (GridPos p in lv.Items.Keys)
                        if (p.x > zEff && (p.x < ax0 || p.x >= ax1)) clipItems.Add(p);
                    foreach (GridPos p in clipItems) lv.Items.Remove(p);
                    res.ClippedItems = clipItems.Count;
                    res.ClippedMovers = lv.Movers.RemoveAll(
                        delegate (MoverSpec m) { return m.x > zEff && (m.x < ax0 || m.x >= ax1); });
                    if (clipItems.Count > 0 || res.ClippedMovers > 0) sideDirty = true;

                    // The start pin is never cleared; it only widens the cut below and is
                    // reported.
                    if (lv.Start.HasValue && lv.Start.Value.x > zEff) res.StartPastEnd = true;

                    // Cut the grid to the used area: at least 40 columns, and never left of the
                    // end, the start pin or the arena's right edge.
                    int cut = Math.Max(40, zEff + 1);
                    // Example: zEff 30 and start pin at column 45 give a cut of 46 columns, not
                    // 40.
                    if (lv.Start.HasValue) cut = Math.Max(cut, lv.Start.Value.x + 1);
                    if (arenaForKeep != null) cut = Math.Max(cut, Math.Min(arenaForKeep.Rect.Right, lv.Width));

                    if (sideDirty)
                    {
                        // Commit snapshots the marks, items and movers after the edits, so undo
                        // and redo can swap whole states.
                        sideCmd.Commit(lv);
                        comp.Add(sideCmd);
                        sideDirty = false;
                    }
                    // The stroke is added even when empty; Finish decides from HasEffect whether
                    // anything happened.
                    comp.Add(stroke);
                    if (cut < lv.Width)
                    {
                        int oldW = lv.Width;
                        // TrimWidth may refuse; only an actual shrink is counted and recorded.
                        if (lv.TrimWidth(cut)) { res.CutColumns = oldW - lv.Width; comp.Add(new WidthCommand(oldW, lv.Width)); }
                    }
                    return Finish(res, comp);
                }
            }

            if (sideDirty)
            {
                sideCmd.Commit(lv);
                comp.Add(sideCmd);
            }
            comp.Add(stroke);
            return Finish(res, comp);
        }

        private static Result Finish(Result res, CompositeCommand comp)
        {
            // Nothing changed leaves Command null and Summary null.
            if (!comp.HasEffect) return res;
            res.Command = comp;
            List<string> parts = new List<string>();
            if (res.LeftCells > 0) parts.Add("filled " + res.LeftColumns + " columns from A to the first terrain");
            if (res.RightCells > 0) parts.Add("filled " + res.RightColumns + " columns to the end of the arena");
            if (res.WidenedForArena) parts.Add("widened the grid to hold the arena");
            // OldZ 0 is not reported, as a move from column 0 cannot be a pull-back.
            if (res.NewZ != res.OldZ && res.OldZ > 0)
                parts.Add("Z had no terrain: clipped back from column " + res.OldZ + " to " + res.NewZ);
            if (res.ClippedCells > 0 || res.ClippedItems > 0 || res.ClippedMovers > 0)
                parts.Add("removed " + res.ClippedCells + " cells, " + res.ClippedItems + " items and "
                    + res.ClippedMovers + " movers beyond the end");
            if (res.CutColumns > 0) parts.Add("cut " + res.CutColumns + " columns on the right");
            if (res.StartPastEnd) parts.Add("note: the start pin is right of Z and was kept");
            res.Summary = "Compile: " + string.Join("; ", parts.ToArray());
            return res;
        }

        private static bool ColumnHasTerrain(EditorLevel lv, int x)
        {
            for (int y = 0; y < lv.Height; y++)
                if (lv.Get(x, y) == CellKind.Terrain) return true;
            return false;
        }

        private static int LastTerrain(EditorLevel lv, int maxX)
        {
            // maxX is clamped to the last column; returns -1 when no column up to it has terrain.
            for (int x = Math.Min(maxX, lv.Width - 1); x >= 0; x--)
                if (ColumnHasTerrain(lv, x)) return x;
            return -1;
        }

        /// Copy the terrain of column srcX over x0..x1, only into cells that are empty and not
        /// kept. Returns the number of cells painted.
        private static int Fill(EditorLevel lv, PaintStrokeCommand stroke, int srcX,
            int x0, int x1, HashSet<GridPos> keep)
        {
            int n = 0;
            for (int x = x0; x <= x1; x++)
                for (int y = 0; y < lv.Height; y++)
                    if (lv.Get(srcX, y) == CellKind.Terrain)
                    {
                        GridPos t = new GridPos(x, y);
                        // Existing cells of any kind and kept cells are never overwritten.
                        if (lv.Get(t) == CellKind.None && !keep.Contains(t))
                        {
                            stroke.Paint(lv, t, CellKind.Terrain);
                            n++;
                        }
                    }
            return n;
        }
    }
}
