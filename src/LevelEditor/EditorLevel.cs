using System;
using System.Collections.Generic;

// The editor's document model: one grid of CellKind, item placements, a player
// start and a single arena. No Unity dependencies — serialisable and testable.
namespace Maui.LevelEditor
{
    public sealed class EditorLevel
    {
        public const int MinWidth = 40;
        public const int MinHeight = 22;
        public const int MaxHeight = 2000;
        /// <summary>
        /// EnsureColumn caps growth at this width and EnsureRow caps growth at MaxHeight.
        /// </summary>
        public const int MaxWidth = 5000;
        public const int CellSizePx = 20;

        public string Name;
        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>
        /// Stored row by row: cell (x, y) is at index y * Width + x.
        /// </summary>
        CellKind[] _cells;

        // Sky / ground are editor markers, NOT painted cells.
        public int SkyRow = -1;                        // cell row; -1 = no marker
        // Base-ground marks; -1 = column unmarked.
        public int MarkA = -1;
        public int MarkZ = -1;
        public int GroundRow = -1;                     // -1 = use DefaultGroundRow
        // Rows of kill space below the grid where the default ground row sits.
        public const int LegacyKillBelowGrid = 4;
        public GridPos? Start;
        public ArenaSpec Arena;   // null = arena deleted
        public readonly Dictionary<GridPos, string> Items = new Dictionary<GridPos, string>();
        public readonly List<ItemSpec> CustomItems = new List<ItemSpec>();   // custom-item inventions
        // The IMPORTED item library, kept SEPARATE from the per-level working set.
        // A cell references entries in either list by id.
        public readonly List<ItemSpec> CatalogueItems = new List<ItemSpec>();
        public readonly List<MoverSpec> Movers = new List<MoverSpec>();   // moving platforms
        public string Notes = "";   // plain-text level notes
        // Level theme name ("" = none).
        public string Theme = "";
        public StorySpec Story = new StorySpec();
        // PRESERVED UNKNOWN SCHEMA: top-level keys the model doesn't model ride
        // here through load → save instead of being silently dropped.
        public JsonObject Extra = new JsonObject();

        /// <param name="width">Grid columns (minimum MinWidth).</param>
        /// <param name="height">Grid rows of DATA — rows 0..height-1 (minimum MinHeight).</param>
        /// <param name="name">Level name (metadata only; never shown in the world).</param>
        public EditorLevel(int width, int height, string name)
        {
            if (width < MinWidth)
                throw new ArgumentOutOfRangeException("width", "minimum " + MinWidth);
            if (height < MinHeight)
                throw new ArgumentOutOfRangeException("height", "minimum " + MinHeight);
            Width = width;
            Height = height;
            Name = string.IsNullOrEmpty(name) ? "Untitled" : name;
            // The height cap is not enforced here, only in EnsureRow.
            _cells = new CellKind[width * height];
        }

        // Default base_ground top: LegacyKillBelowGrid rows below the grid.
        public int DefaultGroundRow { get { return Height + LegacyKillBelowGrid; } }
        /// <summary>
        /// For example, with Height 22 and no ground mark, the ground row is 26.
        /// </summary>
        public int EffectiveGroundRow { get { return GroundRow < 0 ? DefaultGroundRow : GroundRow; } }

        public bool InBounds(int x, int y) { return x >= 0 && x < Width && y >= 0 && y < Height; }
        public bool InBounds(GridPos p) { return InBounds(p.x, p.y); }

        /// <summary>
        /// Out-of-bounds reads return None, so callers can probe neighbours past the edge.
        /// </summary>
        public CellKind Get(int x, int y) { return InBounds(x, y) ? _cells[y * Width + x] : CellKind.None; }
        public CellKind Get(GridPos p) { return Get(p.x, p.y); }

        public void Set(int x, int y, CellKind k) { if (InBounds(x, y)) _cells[y * Width + x] = k; }
        public void Set(GridPos p, CellKind k) { Set(p.x, p.y, k); }

        // Add rows at the bottom only (height is capped). Returns true when the board
        // grew — the caller records one undoable whole-level add.
        public bool EnsureRow(int row)
        {
            if (row < Height) return false;
            // Capped at MaxHeight, so a request past it grows only up to the cap, or not at all.
            int newH = Math.Min(MaxHeight, row + 1);
            if (newH <= Height) return false;
            // Resizing the array is enough, because rows are stored one after another, so new rows
            // come at the end and start as None.
            Array.Resize(ref _cells, Width * newH);
            Height = newH;
            return true;
        }

        /// <summary>
        /// Takes another size outright with every cell empty, so a whole-level undo can restore
        /// a snapshot's size before copying its cells back.
        /// </summary>
        public void Resize(int width, int height)
        {
            _cells = new CellKind[width * height];
            Width = width;
            Height = height;
        }

        // Grow the board to the RIGHT until `col` is in bounds. New columns are
        // empty; everything else keeps its column.
        public bool EnsureColumn(int col)
        {
            if (col < Width) return false;
            int newW = Math.Min(MaxWidth, col + 1);
            if (newW <= Width) return false;
            // Changing the width changes every row's stride, so the cells are copied into a new
            // array.
            Relayout(newW, 0);
            Width = newW;
            return true;
        }

        // Shift every column right by n (positive) or left by n (negative); rows are
        // unchanged. Vacated columns are empty.
        public void ShiftColumns(int n)
        {
            if (n == 0) return;
            // Never narrower than MinWidth; a negative shift drops the leftmost |n| columns.
            int newW = Math.Max(MinWidth, Width + n);
            Relayout(newW, n);
            Width = newW;
            // Content coordinates ride the same translation, so the level plays identically.
            var oldItems = new List<KeyValuePair<GridPos, string>>(Items);
            Items.Clear();
            // Positions are not clipped; content shifted off the left edge keeps a negative x.
            foreach (var kv in oldItems) Items[new GridPos(kv.Key.x + n, kv.Key.y)] = kv.Value;
            if (Start.HasValue) Start = new GridPos(Start.Value.x + n, Start.Value.y);
            if (MarkA >= 0) MarkA += n;   // base_ground marks ride the column translation
            if (MarkZ >= 0) MarkZ += n;
            if (Arena != null)
            {
                var r0 = Arena.Rect;
                Arena.Rect = new GridRect(r0.x + n, r0.y, r0.w, r0.h);
                if (Arena.Spawn.HasValue)
                    Arena.Spawn = new GridPos(Arena.Spawn.Value.x + n, Arena.Spawn.Value.y);
                // pinX is world data in Extra, so it moves with the grid like Rect.
                Arena.Extra = ShiftNumber(Arena.Extra, "pinX", n);
            }
            foreach (var m in Movers) m.x += n;
            // Backdrop instances carry authored world x — they ride the same translation. Clones
            // share Extra, so the list and the bag are replaced by shifted copies.
            object bd;
            if (Extra.TryGet("backdrops", out bd) && bd is List<object> bdl)
            {
                var bag = new JsonObject();
                bag.AddRange(Extra);
                Extra = bag.Add("backdrops", bdl.ConvertAll<object>(e => e is JsonObject o ? ShiftNumber(o, "x", n) : e));
            }
        }

        // Shrink the level width, never below the minimum width. Returns true when
        // it shrank.
        public bool TrimWidth(int newW)
        {
            // The width is clamped first, so a request below MinWidth trims to MinWidth.
            newW = Math.Max(MinWidth, newW);
            if (newW >= Width) return false;
            Relayout(newW, 0);
            Width = newW;
            return true;
        }

        // A copy of `o` with `dx` added to a numeric JSON key (one level, no recursion). Clones
        // share Extra objects, so the original is never written.
        static JsonObject ShiftNumber(JsonObject o, string key, int dx)
        {
            if (o == null) return null;
            // JsonObject is a list of pairs; the pairs cannot be changed in place, so each is
            // replaced.
            var list = new JsonObject();
            list.AddRange(o);
            for (int i = 0; i < o.Count; i++)
                if (o[i].Key == key)
                {
                    var v = o[i].Value;
                    // Only numbers are shifted; other values stay as they are, and the key's type
                    // is kept.
                    if (v is double) list[i] = new KeyValuePair<string, object>(key, (double)v + dx);
                    else if (v is int) list[i] = new KeyValuePair<string, object>(key, (int)v + dx);
                    else if (v is long) list[i] = new KeyValuePair<string, object>(key, (long)v + dx);
                    break;
                }
            return list;
        }

        void Relayout(int newW, int offsetX)
        {
            var neu = new CellKind[newW * Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    int nx = x + offsetX;
                    // Cells moved outside the new width are dropped, and gaps left behind stay
                    // None.
                    if (nx < 0 || nx >= newW) continue;
                    neu[y * newW + nx] = _cells[y * Width + x];
                }
            _cells = neu;
        }

        public void Clear()
        {
            Array.Clear(_cells, 0, _cells.Length);
            SkyRow = -1; GroundRow = -1; MarkA = -1; MarkZ = -1; Start = null; Arena = null; Items.Clear();
            CustomItems.Clear();
            // Name, Notes, Theme and Story are left as they were.
            CatalogueItems.Clear(); // level catalogues are document data, not library data
            Movers.Clear();
            Extra = new JsonObject();
        }

        // Erasing a cell removes whatever authored content was ON it: the cell, its
        // item, the player start, the arena spawn, the sky marker on this row and
        // any mover whose run covers the cell.
        public void EraseAt(GridPos p)
        {
            Set(p, CellKind.None);
            Items.Remove(p);
            if (Start.HasValue && Start.Value == p) Start = null;
            if (Arena != null && Arena.Spawn.HasValue && Arena.Spawn.Value == p) Arena.Spawn = null;
            if (SkyRow == p.y) SkyRow = -1;
            // Only the start-pose run is tested; the cells a mover sweeps through do not count.
            Movers.RemoveAll(m => m.y == p.y && p.x >= m.x && p.x < m.x + m.len);
        }

        // Resolve an item id in this level's custom items, then its imported catalogue.
        public ItemSpec FindItem(string id)
        {
            // Custom items win over catalogue items with the same id.
            if (id == null) return null;
            foreach (var c in CustomItems) if (c.id == id) return c;
            foreach (var c in CatalogueItems) if (c.id == id) return c;
            return null;
        }

        // How many cells are exactly this kind.
        public int CountCells(CellKind k)
        {
            int n = 0;
            for (int i = 0; i < _cells.Length; i++) if (_cells[i] == k) n++;
            return n;
        }

        public EditorLevel Clone()
        {
            var c = new EditorLevel(Width, Height, Name);
            Array.Copy(_cells, c._cells, _cells.Length);
            c.SkyRow = SkyRow; c.GroundRow = GroundRow; c.MarkA = MarkA; c.MarkZ = MarkZ;
            c.Start = Start;
            c.Arena = Arena?.Clone();
            foreach (var kv in Items) c.Items[kv.Key] = kv.Value;
            foreach (var it in CustomItems) c.CustomItems.Add(it.Clone());
            foreach (var it in CatalogueItems) c.CatalogueItems.Add(it.Clone());
            foreach (var m in Movers) c.Movers.Add(m.Clone());
            c.Notes = Notes;
            c.Theme = Theme;
            // Extra is shared with the clone, not deep copied.
            c.Extra = Extra;
            c.Story = Story.Clone();
            c.SourcePath = SourcePath;   // the file the board came from
            return c;
        }

        // WHERE this level came from: the file the editor loaded / last saved to.
        public string SourcePath;

        // The backing array itself, not a copy; Clone is the one place that copies.
        public CellKind[] RawCells { get { return _cells; } }
    }
}
