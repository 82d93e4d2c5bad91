/*
 * Paints a chosen cell kind along a press-drag, recording every changed cell in one stroke command
 * so the whole drag undoes as a single history entry; cancel reverts the stroke.
 */
using UnityEngine;

namespace Maui.LevelEditor
{
    public sealed class PaintTool : IEditorTool
    {
        public CellKind Kind;
        private PaintStrokeCommand _stroke;
        public PaintTool(CellKind kind) { Kind = kind; }

        public string Name
        {
            // All platform variants report the single name Platform.
            get { return Kind.IsPlatform() ? "Platform" : Kind.ToString(); }
        }

        private CellKind Effective(EditorSession s)
        {
            if (Kind.IsPlatform())
            {
                // Sealed wins over one-way: with both flags set the cell becomes PlatformSealed.
                if (s.PaintSealed) return CellKind.PlatformSealed;
                return s.PaintOneWay ? CellKind.PlatformOneWay : CellKind.Platform;
            }
            if (Kind == CellKind.Hazard && s.PaintHazardDown)
                return CellKind.HazardDown;
            return Kind;
        }

        public void Press(GridPos cell, EditorSession s)
        {
            _stroke = new PaintStrokeCommand("paint " + Name);
            Drag(cell, s);
        }
        public void Drag(GridPos cell, EditorSession s)
        {
            // Ignores drags with no live stroke, such as after Release or Cancel, and cells
            // outside the level.
            if (_stroke == null || !s.Level.InBounds(cell)) return;
            _stroke.Paint(s.Level, cell, Effective(s));
            s.NotifyCell(cell);
        }
        public void Release(EditorSession s)
        {
            if (_stroke != null) s.History.Push(_stroke);
            _stroke = null;
        }
        public void Cancel(EditorSession s)
        {
            if (_stroke != null) { _stroke.Undo(s.Level); s.NotifySide(); }
            _stroke = null;
        }
    }
}
