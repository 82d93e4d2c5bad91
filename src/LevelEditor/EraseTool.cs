/*
 * Clears painted cells and any side object (item, start, sky row, boss spawn, mover) under the
 * pointer during one press-drag-release gesture. Cell changes go into a stroke command and side
 * changes into a state command created at press. On release both become one composite undo entry,
 * and cancel reverts them.
 */
namespace Maui.LevelEditor
{
    public sealed class EraseTool : IEditorTool
    {
        private PaintStrokeCommand _cells;
        private SideStateCommand _side;
        /// <summary>
        /// Set once any dragged cell held a side object; only then is the state command committed
        /// and added to the composite.
        /// </summary>
        private bool _sideTouched;

        public string Name { get { return "Erase"; } }

        public void Press(GridPos cell, EditorSession s)
        {
            _cells = new PaintStrokeCommand("erase");
            _side = new SideStateCommand("erase", s.Level);
            _sideTouched = false;
            Drag(cell, s);
        }
        public void Drag(GridPos cell, EditorSession s)
        {
            if (_cells == null || !s.Level.InBounds(cell)) return;
            EditorLevel lv = s.Level;
            _cells.Paint(lv, cell, CellKind.None);
            bool side = lv.Items.ContainsKey(cell)
                || (lv.Start != null && lv.Start.Value == cell)
                || lv.SkyRow == cell.y
                || (lv.Arena != null && lv.Arena.Spawn != null
                    && lv.Arena.Spawn.Value == cell);
            // A mover covers columns m.x to m.x+len-1 on its row, e.g. x 4 with len 3 covers 4, 5
            // and 6.
            foreach (MoverSpec m in lv.Movers)
                if (m.y == cell.y && cell.x >= m.x && cell.x < m.x + m.len) side = true;
            if (side)
            {
                lv.EraseAt(cell);
                _sideTouched = true;
                s.NotifySide();
            }
            s.NotifyCell(cell);
        }
        public void Release(EditorSession s)
        {
            if (_cells == null) return;
            CompositeCommand c = new CompositeCommand("erase");
            c.Add(_cells);
            if (_sideTouched)
            {
                _side.Commit(s.Level);
                c.Add(_side);
            }
            s.History.Push(c);
            _cells = null;
            _side = null;
        }
        public void Cancel(EditorSession s)
        {
            if (_cells == null) return;
            // Cells are reverted even when no side object was hit; NotifySide then refreshes the
            // side-driven views.
            if (_sideTouched) _side.Undo(s.Level);
            _cells.Undo(s.Level);
            _cells = null;
            _side = null;
            s.NotifySide();
        }
    }
}
