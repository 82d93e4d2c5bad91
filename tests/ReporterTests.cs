using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Maui.Tests
{
    /// <summary>AlphaReporter through the running game: the best time kept under a custom level's
    /// file name (G7; the F9 report is G13 in GameTests).</summary>
    public class ReporterTests
    {
        [Fact]
        public void BeatingACustomLevelKeepsItsTimeUnderTheFileName()
        {
            // The scene's Inspector values: every spot is shelter, and the rope reaches across the arena.
            var cfg = ScriptableObject.CreateInstance<GameConfig>();
            cfg.lineOfSightHiddenFraction = 0f;
            cfg.hookBaseLength = 40f;
            World.StartGame(config: cfg);
            Directory.CreateDirectory(World.CustomLevels);
            File.WriteAllText(Path.Combine(World.CustomLevels, "pack-a.json"),
                "{\"name\":\"Arena\",\"gridW\":40,\"gridH\":22,\"start\":{\"x\":18,\"y\":18},\"terrain\":[{\"x\":0,\"y\":19,\"len\":40}]," +
                "\"bossArena\":{\"x\":0,\"y\":0,\"w\":40,\"h\":22,\"entrySequence\":{\"off\":true}}}");
            World.Click("Custom Levels");
            World.Click("pack-a");
            string best = Path.Combine(World.CustomLevels, "_best_times.json");
            // Click at the boss until it falls: the view spans x 0..40 and y -22.5..0 at 48 px a cell.
            for (int i = 0; i < 400 && !File.Exists(best); i++)
            {
                var boss = UnityHost.Objects().Find(o => o.StartsWith("SunBoss ("));
                if (boss != null)
                {
                    var m = Regex.Match(boss, @"\((-?[\d.]+), (-?[\d.]+)\)");
                    float x = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    float y = float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    UnityHost.Pointer(x * 48f, (y + 22.5f) * 48f);
                    UnityHost.MouseButton(0, true);
                    UnityHost.Frames(1);
                    UnityHost.MouseButton(0, false);
                }
                UnityHost.Frames(20);
            }
            Assert.True(File.Exists(best), "the level never completed");
            string times = File.ReadAllText(best);
            Assert.Contains("pack-a.json", times);
            Assert.DoesNotContain("Arena", times);
            Assert.True(World.Shows("Start Game"));
        }
    }
}
