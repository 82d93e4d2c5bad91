using Maui.LevelEditor;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Maui
{
    /// <summary>
    /// Opens the Level Editor as a separate scene and brings the player back to the game's
    /// scene when they leave it.
    /// </summary>
    public class AlphaEditorHost : MonoBehaviour
    {
        public const string EditorSceneName = "AlphaLevelEditor";

        public static string LastError { get; private set; } = "";

        /// <summary>
        /// Static, so it survives the scene switch that destroys every host instance. A value of -1
        /// means Enter has not succeeded.
        /// </summary>
        private static int _returnBuildIndex = -1;
        private static string _returnSceneName = "";
        private static bool _leaving;

        /// <summary>
        /// Create the Editor scene, switch to it, and unload the current scene.
        /// <para>Returns false (and explains in <see cref="LastError"/>) when the active scene is not
        /// in Build Settings: a scene absent from the build has no build index and the game could
        /// not load it again.</para>
        /// </summary>
        public static bool Enter()
        {
            Scene s = SceneManager.GetActiveScene();
            // Already in the editor: treated as success and leaves the stored return scene
            // untouched.
            if (s.name == EditorSceneName) return true;

            int idx = SceneUtility.GetBuildIndexByScenePath(s.path);
            if (idx < 0)
            {
                LastError =
                    "The Level Editor cannot open yet: the scene '" + s.name + "' is not in Build Settings. "
                    + "In Unity: File > Build Profiles (or Build Settings) > Scene List > add the open scene, then try again.";
                Debug.LogWarning("[Alpha] " + LastError);
                return false;
            }

            _returnBuildIndex = idx;
            _returnSceneName = s.name;
            // Cleared so that a new visit can leave again after an earlier ExitToMenu.
            _leaving = false;
            LastError = "";

            // Tell the play-test bridge where the game lives.
            PlaytestBridge.GameSceneName = s.name;
            PlaytestBridge.EditorSceneName = EditorSceneName;

            // Create and activate the new scene before unloading the old one, so there is always
            // a loaded scene.
            Scene editor = SceneManager.CreateScene(EditorSceneName);
            SceneManager.SetActiveScene(editor);

            BuildEditorObjects();

            // Async, and the result is not awaited. The editor is already active, so nothing
            // depends on when the unload finishes.
            SceneManager.UnloadSceneAsync(s);
            return true;
        }

        public static void ExitToMenu()
        {
            if (_leaving) return;
            // Set before the load, so a second click during the same frame or the load cannot
            // queue another scene load. It stays set if there is no return scene.
            _leaving = true;
            PlaytestBridge.EditingLevel = null; // a play test must never resurface a level being edited
            if (_returnBuildIndex < 0)
            {
                Debug.LogWarning("[Alpha] No menu scene to return to (was '" + _returnSceneName + "').");
                return;
            }
            // Loaded by build index, which is why Enter refuses scenes that have no index.
            SceneManager.LoadScene(_returnBuildIndex);
        }

        private static void BuildEditorObjects()
        {
            // The editor camera carries its own AudioListener.
            var camGo = new GameObject("EditorCamera", typeof(Camera), typeof(AudioListener),
                                       typeof(EditorCamera));
            camGo.transform.position = new Vector3(0f, 0f, -10f);

            var core = new GameObject("LevelEditor");
            // Adding components to an inactive object defers their Awake. Each one can then fetch
            // its siblings in Awake, as the host does with GetComponent.
            core.SetActive(false); // build before Awake so every component initialises once, cleanly
            var s = core.AddComponent<EditorSession>();
            s.catalogue = ScriptableObject.CreateInstance<EditorKupuCatalog>();
            core.AddComponent<EditorDebugUI>();
            core.AddComponent<EditorInput>();
            core.AddComponent<GridView>();
            core.AddComponent<OverlayView>();
            core.AddComponent<AlphaEditorHost>();

            // All components are in place; activating now runs their Awake calls together.
            core.SetActive(true);
        }

        private void Awake()
        {
            _session = GetComponent<EditorSession>();
            _ui = GetComponent<EditorDebugUI>();
        }

        private bool _confirmLeave;
        private EditorSession _session;
        private EditorDebugUI _ui;

        /// <summary>
        /// Top-right corner: a FOLDER button that opens the custom levels folder, and a MENU button
        /// that asks for confirmation before discarding unsaved changes.
        /// </summary>
        private void OnGUI()
        {
            if (_ui == null || _session == null) return;
            // GUI.depth only orders between OnGUI scripts, and lower values are drawn on top.
            GUI.depth = -100; // foremost, like the editor's own panels

            // Match the editor's other panels: the same GuiScale matrix, so everything is measured
            // and drawn in design units.
            float scale = Mathf.Max(0.1f, _ui.GuiScale);
            Matrix4x4 prev = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // Screen width in design units, so right-anchored rects stay at the edge under any
            // scale.
            float screenW = Screen.width / scale;

            // The custom levels folder, to the left of the menu button.
            Rect folder = new Rect(screenW - 6f - 70f - 6f - 84f, 3f, 84f, 46f);
            if (GUI.Button(folder, "FOLDER"))
                AlphaPaths.OpenCustomLevelsDir();

            bool dirty = _session.Dirty;
            Rect r = new Rect(screenW - 6f - 70f, 3f, 70f, 46f);
            Color prevBg = GUI.backgroundColor;
            if (_confirmLeave) GUI.backgroundColor = new Color(0.91f, 0.27f, 0.38f); // red when armed
            string label = _confirmLeave ? "LEAVE?" : "MENU";
            if (GUI.Button(r, label))
            {
                // The first click on a dirty session only arms the confirmation. A clean session
                // leaves straight away.
                if (dirty && !_confirmLeave) _confirmLeave = true;
                else ExitToMenu();
            }
            GUI.backgroundColor = prevBg;

            if (_confirmLeave && !dirty) _confirmLeave = false; // a save in hand disarms it
            if (_confirmLeave)
                GUI.Label(new Rect(folder.x - 10f - 320f, 15f, 320f, 24f),
                    "Unsaved changes. Press LEAVE? to discard them.");
            // Restored so that later OnGUI code is not drawn with this scale.
            GUI.matrix = prev;
        }
    }
}
