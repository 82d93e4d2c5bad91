using UnityEngine;
using UnityEngine.SceneManagement;

namespace Maui.LevelEditor
{
    // Hands the level being edited to the game scene for a test play and
    // brings the editor scene back afterwards.
    public static class PlaytestBridge
    {
        // The scene names a project must ship; override before Play() for other
        // scene names. If the game scene is missing, the handoff JSON is still
        // saved under LevelStore.Dir.
        public static string GameSceneName = "Game";
        public static string EditorSceneName = "LevelEditor";

        public static string PendingJson { get; private set; }
        public static bool HasPending { get { return PendingJson != null; } }
        public static bool ReturnToEditor { get; private set; }
        public static EditorLevel EditingLevel;

        // Play what is in the editor; the level is saved only as "_playtest".
        public static void Play(EditorSession session)
        {
            // EditingLevel keeps the live object so the editor can resume it after returning.
            EditingLevel = session.Level;
            PendingJson = session.ExportJson();
            ReturnToEditor = true;
            // Saved before the scene switch so the level survives even if the game scene is
            // absent.
            // Written under its own name: LevelStore.Save would slug it to "playtest", which the level lists show.
            System.IO.File.WriteAllText(System.IO.Path.Combine(LevelStore.Dir, "_playtest.json"), PendingJson);
            // LoadScene would fail for a scene missing from Build Settings, so it is checked
            // first.
            if (Application.CanStreamedLevelBeLoaded(GameSceneName))
                SceneManager.LoadScene(GameSceneName);
            else
            {
                Debug.LogWarning("[LevelEditor] Scene '" + GameSceneName
                    + "' is not in Build Settings; level saved to "
                    + LevelStore.Dir + "/_playtest.json");
            }
        }

        // The Game scene consumes this exactly once at startup.
        public static string TakePendingJson()
        {
            // Clears after reading so a later scene reload does not replay the same level.
            string j = PendingJson;
            PendingJson = null;
            return j;
        }
        // Back to the editor scene. EditingLevel is not cleared: the editor
        // picks it up after this scene load.
        public static void Return()
        {
            // Pending JSON is dropped so the game scene cannot pick up a stale handoff next time.
            ReturnToEditor = false;
            PendingJson = null;
            // If the editor scene is not in Build Settings, the flags are reset but no scene
            // changes.
            if (Application.CanStreamedLevelBeLoaded(EditorSceneName))
                SceneManager.LoadScene(EditorSceneName);
        }
    }
}
