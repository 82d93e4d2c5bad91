using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Maui
{
    /// <summary>
    /// The alpha tester's two records, both kept in the custom levels folder so they go in the
    /// tester's zip: the best time per level, and the F9 reports (the game pauses, the tester types
    /// what they saw, and a Report_… file is saved).
    /// </summary>
    public class AlphaReporter : MonoBehaviour
    {
        /// <summary>The listed file name of the custom level being played; null for a shipped level.</summary>
        public static string CustomLevelFile { get; set; }

        // Starts with "_" so the level lists leave it off.
        const string BestTimesFile = "_best_times.json";
        const string FieldName = "AlphaReportText";

        static AlphaReporter _instance;

        bool _open;
        bool _focus;
        string _text = "";
        float _savedTimeScale = 1f;
        string _saved = "";
        float _savedUntil;
        GUIStyle _field;

        [Serializable]
        class BestTimes
        {
            public List<Entry> times = new List<Entry>();
        }

        [Serializable]
        class Entry
        {
            public string level;
            public float seconds;
        }

        [Serializable]
        class Report
        {
            public string text;
            public string time;
            public string scene;
            public string level;
            public string customLevelFile;
            public Vector2 player;
        }

        /// <summary>Creates the reporter once; it outlives scene changes, so F9 also works in the editor.</summary>
        public static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("AlphaReporter");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<AlphaReporter>();
        }

        /// <summary>Keeps <paramref name="seconds"/> as the level's best time when it beats the old one.
        /// A custom level is keyed by its file name, so levels of one pack each keep their own.</summary>
        public static void LevelCompleted(string levelName, float seconds)
        {
            string key = string.IsNullOrEmpty(CustomLevelFile) ? levelName : CustomLevelFile;
            string path = Path.Combine(AlphaPaths.CustomLevelsDir, BestTimesFile);
            try
            {
                var best = File.Exists(path) ? JsonUtility.FromJson<BestTimes>(File.ReadAllText(path)) : null;
                if (best == null) best = new BestTimes();
                if (best.times == null) best.times = new List<Entry>();
                var e = best.times.Find(t => t.level == key);
                if (e != null && e.seconds <= seconds) return;
                if (e == null) best.times.Add(e = new Entry { level = key });
                e.seconds = seconds;
                File.WriteAllText(path, JsonUtility.ToJson(best, true));
                Debug.Log("[Alpha] Best time for " + key + ": " + seconds.ToString("0.00") + " s");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Alpha] Could not keep the best time in " + path + ": " + ex.Message);
            }
        }

        void Update()
        {
            // Return and Escape are read in OnGUI: after the characters typed before them, and after
            // every Update, so the game does not take the same Escape once unpaused.
            if (!_open && Input.GetKeyDown(KeyCode.F9)) Open();
        }

        void Open()
        {
            _open = true;
            _focus = true;
            _text = "";
            _savedTimeScale = Time.timeScale;
            Time.timeScale = 0f;
        }

        void Close()
        {
            _open = false;
            Time.timeScale = _savedTimeScale;
        }

        void Submit()
        {
            var loader = FindFirstObjectByType<LevelLoader>();
            var player = FindFirstObjectByType<PlayerController>();
            var r = new Report
            {
                text = _text,
                time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                scene = SceneManager.GetActiveScene().name,
                level = loader != null && loader.Geometry != null ? loader.Geometry.Name : "",
                customLevelFile = CustomLevelFile ?? "",
                player = player != null ? player.Center : Vector2.zero,
            };
            // Milliseconds keep two reports sent within one second apart.
            string name = "Report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".json";
            string path = Path.Combine(AlphaPaths.CustomLevelsDir, name);
            try
            {
                File.WriteAllText(path, JsonUtility.ToJson(r, true));
                Debug.Log("[Alpha] Report saved: " + path);
                _saved = "Report saved: " + name;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Alpha] Could not save the report " + path + ": " + ex.Message);
                _saved = "Could not save the report: " + ex.Message;
            }
            // Unscaled, because the game may still be paused under the notice.
            _savedUntil = Time.unscaledTime + 3f;
            Close();
        }

        void OnGUI()
        {
            // Drawn above the menu and the editor's own IMGUI.
            GUI.depth = -1000;
            if (!_open)
            {
                if (_saved != "" && Time.unscaledTime < _savedUntil)
                    GUI.Label(new Rect(20f, Screen.height - 50f, Screen.width - 40f, 30f), _saved);
                return;
            }
            if (_field == null) _field = new GUIStyle(GUI.skin.textField) { wordWrap = true, fontSize = 20 };

            float w = Mathf.Min(Screen.width * 0.6f, 900f), h = 300f;
            var box = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            GUI.Box(box, "Report a problem");
            GUI.Label(new Rect(box.x + 20f, box.y + 30f, w - 40f, 30f),
                "The game is paused. Type what you saw, then Send (Return). Esc cancels.");
            GUI.SetNextControlName(FieldName);
            _text = GUI.TextField(new Rect(box.x + 20f, box.y + 70f, w - 40f, 150f), _text, _field);
            if (_focus)
            {
                GUI.FocusControl(FieldName);
                _focus = false;
            }
            if (Event.current.type == EventType.Repaint)
            {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) { Submit(); return; }
                if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            }
            if (GUI.Button(new Rect(box.x + 20f, box.yMax - 60f, 160f, 40f), "Send report")) Submit();
            else if (GUI.Button(new Rect(box.xMax - 180f, box.yMax - 60f, 160f, 40f), "Cancel")) Close();
        }
    }
}
