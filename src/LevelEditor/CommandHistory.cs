using System.Collections.Generic;

namespace Maui.LevelEditor
{
    /// <summary>
    /// The editor's undo and redo stacks. Push records a command that has already been applied;
    /// Undo and Redo replay it against the level.
    /// </summary>
    public sealed class CommandHistory
    {
        readonly int _capacity;
        // A list, not a stack, so the oldest entry can fall off the bottom past capacity.
        readonly List<IEditCommand> _undo = new List<IEditCommand>();
        readonly List<IEditCommand> _redo = new List<IEditCommand>();

        public CommandHistory(int capacity) { _capacity = capacity; }

        /// <summary>Counts every push, undo and redo, so the session can tell the level changed
        /// since it was saved (Dirty = Version differs from the one seen at the save).</summary>
        public int Version { get; private set; }

        public bool CanUndo { get { return _undo.Count > 0; } }
        public bool CanRedo { get { return _redo.Count > 0; } }

        /// <summary>The label of the command Undo would take back, or null.</summary>
        public string NextUndoLabel { get { return CanUndo ? _undo[_undo.Count - 1].Label : null; } }

        /// <summary>Records an applied command. One that changed nothing is dropped and leaves
        /// both stacks as they were; a real one clears the redo stack.</summary>
        public void Push(IEditCommand c)
        {
            if (c == null || !c.HasEffect) return;
            _undo.Add(c);
            if (_undo.Count > _capacity) _undo.RemoveAt(0);
            _redo.Clear();
            Version++;
        }

        /// <summary>Takes back the newest command; nothing happens when there is none.</summary>
        public void Undo(EditorLevel level) { Move(_undo, _redo, level, true); }

        /// <summary>Applies the last undone command again; nothing happens when there is none.</summary>
        public void Redo(EditorLevel level) { Move(_redo, _undo, level, false); }

        void Move(List<IEditCommand> from, List<IEditCommand> to, EditorLevel level, bool undo)
        {
            if (from.Count == 0) return;
            IEditCommand c = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            if (undo) c.Undo(level); else c.Redo(level);
            to.Add(c);
            Version++;
        }
    }
}
