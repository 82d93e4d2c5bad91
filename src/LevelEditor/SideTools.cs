/*
 * Press-drag tools that edit level side state share SideTool. It creates a SideStateCommand at
 * press and runs Apply for every cell, with first true only on press, notifying after each call.
 * Release commits the command and pushes it as one undo step, and Cancel reverts it. MeasureTool
 * stands apart: it only sets the session's measure points and records no history.
 */
using UnityEngine;

namespace Maui.LevelEditor
{
    // Press-and-drag tools differ only in what one cell means.
    public abstract class SideTool : IEditorTool
    {
        /// <summary>
        /// A null value means no gesture is in progress, so stray drags and releases do nothing.
        /// </summary>
        protected SideStateCommand Cmd;
        public abstract string Name { get; }
        protected abstract void Apply(GridPos cell, EditorSession s, bool first);

        public virtual void Press(GridPos cell, EditorSession s)
        {
            Cmd = new SideStateCommand(Name, s.Level);
            Apply(cell, s, true);
            s.NotifySide();
        }
        public virtual void Drag(GridPos cell, EditorSession s)
        {
            if (Cmd == null) return;
            Apply(cell, s, false);
            s.NotifySide();
        }
        public virtual void Release(EditorSession s)
        {
            if (Cmd != null) { Cmd.Commit(s.Level); s.History.Push(Cmd); }
            Cmd = null;
        }
        public virtual void Cancel(EditorSession s)
        {
            if (Cmd != null) { Cmd.Undo(s.Level); s.NotifySide(); }
            Cmd = null;
        }
    }

    public sealed class StartTool : SideTool
    {
        public override string Name { get { return "Start"; } }
        protected override void Apply(GridPos cell, EditorSession s, bool first)
        {
            if (!s.Level.InBounds(cell)) return;
            s.Level.Start = cell;
        }
    }

    // A/Z range mark; clicking the same place again erases it.
    public sealed class MarkTool : SideTool
    {
        private readonly bool _z;
        private bool _cleared;
        public MarkTool(bool z) { _z = z; }
        public bool IsZ { get { return _z; } }
        public override string Name { get { return _z ? "Z end" : "A start"; } }

        protected override void Apply(GridPos cell, EditorSession s, bool first)
        {
            EditorLevel lv = s.Level;
            // Pressing the column already marked clears the mark, and _cleared stops the rest of
            // that drag from setting it again. With MarkA 7, a press at x 7 gives -1, and dragging
            // on to x 9 leaves it at -1.
            if (first)
            {
                _cleared = false;
                if (lv.InBounds(cell)
                    && (_z ? lv.MarkZ : lv.MarkA) == cell.x)
                {
                    if (_z) lv.MarkZ = -1; else lv.MarkA = -1;
                    _cleared = true;
                    return;
                }
            }
            if (_cleared || !lv.InBounds(cell)) return;
            if (_z) lv.MarkZ = cell.x; else lv.MarkA = cell.x;
        }
    }

    public sealed class SkyRowTool : SideTool
    {
        public override string Name { get { return "Sky"; } }
        protected override void Apply(GridPos cell, EditorSession s, bool first)
        {
            // Only the press counts, so a drag cannot flip the row back and forth; pressing the
            // current sky row sets it to -1.
            if (!first || !s.Level.InBounds(cell)) return;
            s.Level.SkyRow = s.Level.SkyRow == cell.y
                ? -1 : cell.y;
        }
    }

    public sealed class MeasureTool : IEditorTool
    {
        public string Name { get { return "Measure"; } }
        public void Press(GridPos cell, EditorSession s)
        {
            s.MeasureA = cell;
            s.MeasureB = cell;
        }
        public void Drag(GridPos cell, EditorSession s)
        {
            s.MeasureB = cell;
        }
        public void Release(EditorSession s) { }
        public void Cancel(EditorSession s) { }
    }

    public sealed class ArenaTool : SideTool
    {
        private GridPos _anchor;
        public override string Name { get { return "Arena"; } }

        protected override void Apply(GridPos cell, EditorSession s, bool first)
        {
            EditorLevel lv = s.Level;
            // Clamping lets a drag past the level edge still size the rectangle up to the border.
            cell = new GridPos(
                Mathf.Clamp(cell.x, 0, lv.Width - 1),
                Mathf.Clamp(cell.y, 0, lv.Height - 1));
            if (first) _anchor = cell;
            GridRect r = GridRect.FromCorners(_anchor, cell);
            ArenaSpec old = lv.Arena;
            // The arena is rebuilt on every Apply. A drag keeps the old entry side while a press
            // recomputes it, and the boss spawn survives only while it lies inside the new
            // rectangle.
            lv.Arena = new ArenaSpec
            {
                Rect = r,
                BossId = s.CurrentBossId ?? "te-ra",
                Entry = old != null && old.Entry != null && !first
                    ? old.Entry : DefaultEntry(lv, r),
                Spawn = old != null && old.Spawn != null && r.Contains(old.Spawn.Value)
                    ? old.Spawn : null
            };
        }

        public static string DefaultEntry(EditorLevel lv, GridRect r)
        {
            // With no start, a rectangle at column 0 opens right. If it also reaches the right
            // edge it opens top, or bottom when it also starts at row 0; any other rectangle opens
            // left.
            if (lv.Start == null)
            {
                if (r.x <= 0) return r.Right >= lv.Width
                    ? (r.y <= 0 ? "bottom" : "top") : "right";
                return "left";
            }
            // Otherwise the gate faces the start, checking left, then right, then top: a start at
            // (2,10) with the rectangle beginning at x 5 gives left.
            GridPos p = lv.Start.Value;
            if (p.x < r.x) return "left";
            if (p.x >= r.Right) return "right";
            if (p.y < r.y) return "top";
            return "bottom";
        }
    }

    public sealed class BossSpawnTool : SideTool
    {
        public override string Name { get { return "Boss spawn"; } }
        protected override void Apply(GridPos cell, EditorSession s, bool first)
        {
            ArenaSpec a = s.Level.Arena;
            // Cells outside the arena, or any cell when there is no arena, are ignored.
            if (a != null && a.Rect.Contains(cell)) a.Spawn = cell;
        }
    }

    public sealed class MoverTool : SideTool
    {
        private MoverSpec _m;
        public override string Name { get { return "Mover"; } }

        protected override void Apply(GridPos cell, EditorSession s, bool first)
        {
            EditorLevel lv = s.Level;
            if (first)
            {
                // A press outside the level leaves no mover selected, so the following drag
                // changes nothing.
                if (!lv.InBounds(cell)) { _m = null; return; }
                _m = null;
                // Pressing on an existing mover edits its range; pressing elsewhere adds a
                // template clone with range 0 at that cell.
                foreach (MoverSpec m in lv.Movers)
                    if (m.y == cell.y && cell.x >= m.x && cell.x < m.x + m.len)
                    { _m = m; break; }
                if (_m == null)
                {
                    _m = s.MoverTemplate.Clone();
                    _m.x = cell.x;
                    _m.y = cell.y;
                    _m.range = 0;
                    lv.Movers.Add(_m);
                }
                return;
            }
            if (_m == null) return;
            // Range is the distance from the mover's origin along its axis, never negative: a
            // horizontal mover at x 4 dragged to x 9 gets range 5, and dragged to x 2 gets 0.
            _m.range = _m.axis == "v"
                ? Mathf.Max(0, cell.y - _m.y) : Mathf.Max(0, cell.x - _m.x);
        }
    }
}
