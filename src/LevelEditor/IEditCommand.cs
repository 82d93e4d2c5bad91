namespace Maui.LevelEditor
{
    /// <summary>One undoable edit step.
    /// </summary>
    public interface IEditCommand
    {
        /// <summary>
        /// Undo and Redo take the level, so one command can be replayed against it repeatedly.
        /// </summary>
        void Undo(EditorLevel level);
        void Redo(EditorLevel level);

        /// <summary>Whether applying this command changed anything.
        /// </summary>
        bool HasEffect { get; }

        /// <summary>Human-readable.</summary>
        string Label { get; }
    }
}
