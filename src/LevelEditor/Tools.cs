/*
 * Two editor tools: one toggles an item pickup on a level cell, and the other's handlers are
 * empty.
 */
using System.Collections.Generic;

namespace Maui.LevelEditor
{
    /// <summary>Paints / erases item pickups one cell at a time.</summary>
    public sealed class ItemTool : SideTool
    {
        public override string Name => "Item";

        protected override void Apply(GridPos cell, EditorSession s, bool first)
        {
            // Only calls with first set act, so a cell toggles once; out-of-bounds cells are
            // skipped.
            if (!first || !s.Level.InBounds(cell)) return;
            Dictionary<GridPos, string> items = s.Level.Items;
            // An occupied cell is cleared, not replaced, even when its id differs from
            // CurrentItemId.
            if (items.ContainsKey(cell)) items.Remove(cell);
            else items[cell] = s.CurrentItemId;
        }
    }

    /// <summary>Pan tool (placeholder); its handlers do nothing.</summary>
    public sealed class PanTool : IEditorTool
    {
        public string Name => "Pan";
        public void Press(GridPos cell, EditorSession s) {}
        public void Drag(GridPos cell, EditorSession s) {}
        public void Release(EditorSession s) {}
        public void Cancel(EditorSession s) {}
    }
}
