/*
 * Loads player movement metrics on first access and caches them, trying a JSON file under
 * DevLevelStore.AssetsDir, then the bundled Resources asset, then built-in defaults. Source and
 * Problem report which one was used and why a step failed.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Maui.LevelEditor
{
    // Player metrics for the jump-clearance overlay.
    public static class PlayerMetricsStore
    {
        private static PlayerMetrics _current;
        public static string Source { get; private set; } = "built-in defaults";
        public static string Problem { get; private set; }

        public static PlayerMetrics Current
        {
            get { if (_current == null) Reload(); return _current; }
        }

        // Disk first, then the bundled Resources copy, then built-in defaults.
        public static void Reload()
        {
            // Cleared first so that a message from an earlier load does not outlive a successful
            // one.
            Problem = null;
            string json = null;
            try
            {
                string path = Path.Combine(DevLevelStore.AssetsDir,
                    "Resources/Config/player_metrics.json");
                if (File.Exists(path))
                {
                    json = File.ReadAllText(path, Encoding.UTF8);
                    Source = path;
                }
            }
            catch (Exception e) { Problem = e.Message; }
            if (json == null)
            {
                TextAsset a = Resources.Load<TextAsset>("Config/player_metrics");
                if (a != null) { json = a.text; Source = "Resources/Config/player_metrics"; }
            }
            if (json != null)
            {
                try { _current = PlayerMetrics.FromJson(json); }
                catch (Exception e)
                {
                    // Malformed JSON from either source falls back to defaults instead of leaving
                    // Current null.
                    Problem = "player_metrics.json not used: " + e.Message;
                    _current = PlayerMetrics.Defaults();
                    Source = "built-in defaults";
                }
            }
            else { _current = PlayerMetrics.Defaults(); Source = "built-in defaults"; }
        }
    }
}
