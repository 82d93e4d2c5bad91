// Level story text: what the intro pane shows, what the outro caption shows.
namespace Maui.LevelEditor
{
    // All fields optional. Stored as raw strings like Notes.
    public sealed class StorySpec
    {
        public string title = "";
        public string intro = "";
        public string outro = "";

        public bool IsEmpty { get { return string.IsNullOrEmpty(title) && string.IsNullOrEmpty(intro) && string.IsNullOrEmpty(outro); } }
        /// <summary>
        /// Only strings, so a memberwise copy is independent.
        /// </summary>
        public StorySpec Clone() { return (StorySpec)MemberwiseClone(); }
    }
}
