namespace Maui.LevelEditor
{
    /// <summary>Every editor tool's shape.
    /// </summary>
    public interface IEditorTool
    {
        string Name { get; }
        /// <summary>
        /// Press starts a gesture, Drag continues it per cell, and Release or Cancel ends it.
        /// </summary>
        void Press(GridPos cell, EditorSession s);
        void Drag(GridPos cell, EditorSession s);
        void Release(EditorSession s);

        /// <summary>Drop the mid-gesture anchor.
        /// </summary>
        void Cancel(EditorSession s);
    }
}
