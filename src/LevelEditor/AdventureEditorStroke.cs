using System.Collections.Generic;

// Everything that makes the adventure editor's undo honest — as pure data, with
// no Unity dependencies.
namespace Maui.LevelEditor
{
    // ONE undo entry per drag / stamp / paste, carrying the before and after
    // values of every cell it changed. A stroke that changed nothing — repainting
    // the same tile, an erase of empty ground — has no effect.
    public sealed class PaintStrokeCommand : IEditCommand
    {
        /// <summary>
        /// A struct, so an edit must read the element, change it and write it back into the list.
        /// </summary>
        struct Change { public GridPos pos; public CellKind before, after; }

        readonly Dictionary<GridPos, int> _index = new Dictionary<GridPos, int>();
        readonly List<Change> _changes = new List<Change>();

        public string Label { get; }
        public PaintStrokeCommand(string label) { Label = label; }

        // Coalesces a re-painted cell into its ONE change, so undo lands on the
        // whole stroke, not the last cell.
        public void Paint(EditorLevel level, GridPos pos, CellKind after)
        {
            // Out-of-bounds cells are ignored, not recorded, so undo never writes outside the
            // grid.
            if (!level.InBounds(pos)) return;
            var before = level.Get(pos);
            // The first paint of a cell fixes its `before`, so undo restores the state from before
            // the whole stroke.
            if (_index.TryGetValue(pos, out int at))
            {
                // RE-paint same stroke: keep the first `before`, update `after`.
                var c = _changes[at];
                // A repaint can bring `after` back to `before`; the entry stays, and HasEffect
                // skips it.
                c.after = after;
                _changes[at] = c;
            }
            else
            {
                // Only a first touch that changes nothing is dropped; a later repaint of an
                // indexed cell is always recorded.
                if (before == after) return;          // repaint swept nothing: no entry
                _index[pos] = _changes.Count;
                _changes.Add(new Change { pos = pos, before = before, after = after });
            }
            level.Set(pos, after);
        }

        public bool HasEffect
        {
            // True only if some cell really ends different, e.g. Terrain→Spring→Terrain alone
            // gives false.
            get { foreach (var c in _changes) if (c.before != c.after) return true; return false; }
        }
        /// <summary>
        /// Undo order does not matter: each position appears once, through _index.
        /// </summary>
        public void Undo(EditorLevel level) { foreach (var c in _changes) level.Set(c.pos, c.before); }
        public void Redo(EditorLevel level) { foreach (var c in _changes) level.Set(c.pos, c.after); }
    }

    // The ONE side-field snapshot command: sky / ground rows, the marks, the
    // player start, the one arena, items, movers, the story.
    public sealed class SideStateCommand : IEditCommand
    {
        sealed class Snap
        {
            public int skyRow, groundRow, markA, markZ;
            public GridPos? start;
            public ArenaSpec arena;
            public List<KeyValuePair<GridPos, string>> items;
            public List<ItemSpec> custom;
            public List<ItemSpec> catalogue;
            public List<MoverSpec> movers;
            public string name, notes, theme;
            public StorySpec story;
        }

        Snap _before;
        Snap _after;

        public string Label { get; }
        /// <summary>
        /// The "before" snapshot is taken at construction, so build the command before the field
        /// edit.
        /// </summary>
        public SideStateCommand(string label, EditorLevel level) { Label = label; _before = Take(level); }

        // Push the "after" state: call right after the field's edit is applied.
        public void Commit(EditorLevel level) { _after = Take(level); }

        /// <summary>
        /// Items are copied as value pairs; specs, arena and story are cloned, so later edits to
        /// the live level do not reach the snapshot.
        /// </summary>
        static Snap Take(EditorLevel l)
        {
            var s = new Snap
            {
                skyRow = l.SkyRow, groundRow = l.GroundRow, markA = l.MarkA, markZ = l.MarkZ,
                start = l.Start, arena = l.Arena?.Clone(), name = l.Name, theme = l.Theme,
                notes = l.Notes, story = l.Story.Clone(),
                items = new List<KeyValuePair<GridPos, string>>(l.Items),
                custom = new List<ItemSpec>(), catalogue = new List<ItemSpec>(),
                movers = new List<MoverSpec>()
            };
            foreach (var i in l.CustomItems) s.custom.Add(i.Clone());
            foreach (var i in l.CatalogueItems) s.catalogue.Add(i.Clone());
            foreach (var m in l.Movers) s.movers.Add(m.Clone());
            return s;
        }

        static void Apply(EditorLevel l, Snap s)
        {
            l.SkyRow = s.skyRow; l.GroundRow = s.groundRow; l.MarkA = s.markA; l.MarkZ = s.markZ;
            // Cloned again on apply, so undo then redo never shares a mutable arena with the
            // level.
            l.Start = s.start; l.Arena = s.arena?.Clone(); l.Name = s.name; l.Theme = s.theme; l.Notes = s.notes;
            l.Story = s.story.Clone();
            l.Items.Clear();
            foreach (var kv in s.items) l.Items[kv.Key] = kv.Value;
            l.CustomItems.Clear();
            foreach (var i in s.custom) l.CustomItems.Add(i.Clone());
            l.CatalogueItems.Clear();
            foreach (var i in s.catalogue) l.CatalogueItems.Add(i.Clone());
            l.Movers.Clear();
            foreach (var m in s.movers) l.Movers.Add(m.Clone());
        }

        /// <summary>
        /// Without Commit there is no "after", and the command counts as a no-op.
        /// </summary>
        public bool HasEffect { get { return _after != null; } }
        public void Undo(EditorLevel level) { Apply(level, _before); }
        public void Redo(EditorLevel level) { Apply(level, _after); }
    }

    // A WHOLE level, before and after: bulk cell writes such as the manual
    // bottom extension (EnsureRow) and File > New.
    public sealed class ReplaceLevelCommand : IEditCommand
    {
        readonly EditorLevel _before;
        readonly EditorLevel _after;

        public string Label { get; }
        // Clones the endpoints: callers mutate the live level afterwards.
        public ReplaceLevelCommand(string label, EditorLevel before, EditorLevel after)
        { Label = label; _before = before.Clone(); _after = after.Clone(); }

        public bool HasEffect { get { return true; } }   // constructed only on a real change
        public void Undo(EditorLevel level) { CopyInto(_before, level); }
        public void Redo(EditorLevel level) { CopyInto(_after, level); }

        static void CopyInto(EditorLevel src, EditorLevel dst)
        {
            // The destination takes the source's size, so undoing a bottom extension or File > New
            // restores the level's dimensions along with its cells.
            dst.Resize(src.Width, src.Height);
            System.Array.Clear(dst.RawCells, 0, dst.RawCells.Length);
            int w = System.Math.Min(src.Width, dst.Width);
            int h = System.Math.Min(src.Height, dst.Height);
            for (int y = 0; y < h; y++)
                System.Array.Copy(src.RawCells, y * src.Width, dst.RawCells, y * dst.Width, w);
            dst.Name = src.Name;
            dst.SkyRow = src.SkyRow; dst.GroundRow = src.GroundRow; dst.MarkA = src.MarkA; dst.MarkZ = src.MarkZ;
            dst.Start = src.Start;
            dst.Arena = src.Arena?.Clone();
            // Extra is shared by reference, not copied.
            dst.Notes = src.Notes; dst.Theme = src.Theme; dst.Story = src.Story.Clone(); dst.Extra = src.Extra;
            dst.Items.Clear();
            foreach (var kv in src.Items) dst.Items[kv.Key] = kv.Value;
            dst.CustomItems.Clear();
            foreach (var i in src.CustomItems) dst.CustomItems.Add(i.Clone());
            dst.CatalogueItems.Clear();
            foreach (var i in src.CatalogueItems) dst.CatalogueItems.Add(i.Clone());
            dst.Movers.Clear();
            foreach (var m in src.Movers) dst.Movers.Add(m.Clone());
        }
    }

    // Insert N grid columns at the LEFT. A side shift is an exact data
    // translation: whatever occupied the board's left edge plays on exactly as
    // before. Undo shifts the inserted columns back out.
    public sealed class ShiftColumnsCommand : IEditCommand
    {
        readonly int _n;
        public string Label { get { return "extend left"; } }
        public ShiftColumnsCommand(int n) { _n = n; }
        public bool HasEffect { get { return _n != 0; } }
        /// <summary>
        /// ShiftColumns never goes below MinWidth, so a negative shift can cut columns that redo
        /// cannot bring back.
        /// </summary>
        public void Undo(EditorLevel level) { level.ShiftColumns(-_n); }
        public void Redo(EditorLevel level) { level.ShiftColumns(_n); }
    }

    // Shrink / grow the level width. Columns lost to a shrink cannot be restored
    // exactly — re-widening brings them back empty.
    public sealed class WidthCommand : IEditCommand
    {
        readonly int _oldW, _newW;
        public string Label { get { return "grid width"; } }
        public WidthCommand(int oldW, int newW) { _oldW = oldW; _newW = newW; }
        public bool HasEffect { get { return _newW != _oldW; } }
        public void Undo(EditorLevel level) { Set(level, _oldW); }
        public void Redo(EditorLevel level) { Set(level, _newW); }
        static void Set(EditorLevel level, int w)
        {
            // Growing adds empty columns on the right; shrinking cuts the rightmost columns.
            if (w > level.Width) level.EnsureColumn(w - 1); else level.TrimWidth(w);
        }
    }

    // A gesture that changes more than one part records as one entry, undoing
    // its parts in reverse order.
    public sealed class CompositeCommand : IEditCommand
    {
        readonly List<IEditCommand> _parts = new List<IEditCommand>();
        public string Label { get; }
        public CompositeCommand(string label) { Label = label; }
        /// <summary>
        /// Parts with no effect are dropped, so an empty composite reports no effect.
        /// </summary>
        public void Add(IEditCommand c) { if (c != null && c.HasEffect) _parts.Add(c); }
        public bool HasEffect { get { return _parts.Count > 0; } }
        public void Undo(EditorLevel level)
        { for (int i = _parts.Count - 1; i >= 0; i--) _parts[i].Undo(level); }
        public void Redo(EditorLevel level)
        { foreach (var p in _parts) p.Redo(level); }
    }
}
