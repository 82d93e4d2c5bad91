using System;
using System.IO;
using UnityEngine;

namespace Maui.Tests
{
    /// <summary>
    /// Plays Unity's part for a test, as host/Program.cs does: a 1920×1080 screen, a fresh data folder,
    /// the repository's Assets as Application.dataPath, and one build scene built in code.
    /// </summary>
    public static class World
    {
        /// <summary>The repository root, found by walking up to the folder holding Maui.csproj.</summary>
        public static readonly string Root = FindRoot();

        /// <summary>Application.persistentDataPath of the current test.</summary>
        public static string Data { get; private set; }

        /// <summary>The custom levels folder of the current test.</summary>
        public static string CustomLevels => Path.Combine(Data, "Custom Levels");

        /// <summary>Starts a fresh world whose build scene 0, "Game", is made by <paramref name="build"/>, and loads it.</summary>
        public static void Start(Action build)
        {
            UnityHost.Reset();
            // A script error fails the test instead of only being logged.
            UnityHost.ThrowExceptions = true;
            // A new program has no play test waiting and no level left in the editor.
            Maui.LevelEditor.PlaytestBridge.TakePendingJson();
            Maui.LevelEditor.PlaytestBridge.EditingLevel = null;
            UnityHost.SetScreen(1920, 1080);
            Data = Path.Combine(Path.GetTempPath(), "maui-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Data);
            UnityHost.SetDataPaths(Data, Path.Combine(Root, "Assets"));
            UnityHost.AddBuildScene("Game", "Assets/Scenes/Game.unity", build);
            UnityHost.LoadScene(0);
            UnityHost.Frames(2);
        }

        /// <summary>Starts the game as host/Program.cs does: the Game scene holds one GameManager, whose
        /// Inspector values are set before its Awake.</summary>
        public static void StartGame(bool debug = false, GameConfig config = null)
        {
            Start(() =>
            {
                var go = new GameObject("Game");
                go.SetActive(false);
                var gm = go.AddComponent<GameManager>();
                gm.debugMode = debug;
                gm.config = config;
                go.SetActive(true);
            });
        }

        /// <summary>Clicks what shows <paramref name="text"/> and runs two frames; fails the test when nothing shows it.</summary>
        public static void Click(string text)
        {
            if (!UnityHost.Click(text))
                throw new Xunit.Sdk.XunitException("Nothing on screen shows '" + text + "':\n" + string.Join("\n", UnityHost.Shown()));
            UnityHost.Frames(2);
        }

        /// <summary>True when something on screen shows text containing <paramref name="text"/>.</summary>
        public static bool Shows(string text) => UnityHost.Shown().Exists(l => l.Contains(text));

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Maui.csproj"))) dir = dir.Parent;
            return dir?.FullName;
        }
    }
}
