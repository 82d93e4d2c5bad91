/*
 * Runs the game from a console and drives it by text. It reads the flags, then finds the
 * repository by walking up to Maui.csproj, first from the build folder and then from the working
 * directory. It sets the screen, the data and asset folders and the one build scene, loads that
 * scene and runs two frames. Each later line of standard input is one command, which Run turns
 * into UnityHost calls for time, keys, pointer, touch and text, or into a print of what is shown.
 * Reading stops at end of input or once the game asks to quit; bad flags or a missing repository
 * exit with code 2, otherwise 0.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Maui.Host
{
    /// <summary>
    /// Plays Unity's part for the game through the stand-in's UnityHost: a 1920×1080 screen, the data
    /// paths, the "Game" build scene holding the GameManager, and frames of 1/60 s driven by one
    /// command per line from standard input (see Usage).
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed on a bad flag, and again after each command that fails to parse.
        /// </summary>
        const string Usage =
            "usage: dotnet run --project host [--debug] [--data DIR] < commands\n" +
            "commands: frames N | press KEY | hold KEY | release KEY | click TEXT | pointer X Y |\n" +
            "          mousedown B | mouseup B | scroll N | touch ID X Y began|moved|ended | type TEXT |\n" +
            "          screen | objects";

        public static int Main(string[] args)
        {
            bool debug = false;
            // Saves go to .maui in the user's home folder unless --data names another folder,
            // which is created if it is missing.
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".maui");
            for (int i = 0; i < args.Length; i++)
            {
                // An unknown flag, or --data as the last argument with no folder after it, prints
                // Usage and exits with 2.
                if (args[i] == "--debug") debug = true;
                else if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else { Console.Error.WriteLine(Usage); return 2; }
            }
            string root = FindRoot(AppContext.BaseDirectory) ?? FindRoot(Directory.GetCurrentDirectory());
            if (root == null) { Console.Error.WriteLine("Cannot find the repository (the folder holding Maui.csproj)."); return 2; }
            Directory.CreateDirectory(data);

            UnityHost.SetScreen(1920, 1080);
            UnityHost.SetDataPaths(Path.GetFullPath(data), Path.Combine(root, "Assets"));
            // The Game scene as it is saved in Unity: one object holding the GameManager, whose debug
            // flag is set before its Awake runs.
            UnityHost.AddBuildScene("Game", "Assets/Scenes/Game.unity", () =>
            {
                var go = new GameObject("Game");
                go.SetActive(false);
                go.AddComponent<GameManager>().debugMode = debug;
                go.SetActive(true);
            });
            UnityHost.LoadScene(0);
            UnityHost.Frames(2);

            string line;
            while (!UnityHost.QuitRequested && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                try
                {
                    // Only bad numbers, unknown key or phase names, unknown commands and missing
                    // arguments are caught and reported; any other exception ends the program.
                    Run(line);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("? " + line + " (" + e.Message + ")\n" + Usage);
                }
            }
            return 0;
        }

        static void Run(string line)
        {
            // The command is the text before the first space, and rest keeps everything after it,
            // so click and type get text that holds spaces. The array a splits rest on runs of
            // spaces: "pointer  960 540" gives ["960", "540"].
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp);
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (cmd)
            {
                case "frames":
                    // Stops early when the game quits.
                    for (int n = int.Parse(a[0]); n > 0 && !UnityHost.QuitRequested; n--) UnityHost.Step(1f / 60f);
                    break;
                case "press": UnityHost.Press(Key(a[0])); break;
                case "hold": UnityHost.Hold(Key(a[0])); break;
                case "release": UnityHost.Release(Key(a[0])); break;
                case "click":
                    if (!UnityHost.Click(rest)) Console.WriteLine("nothing on screen shows '" + rest + "'");
                    break;
                case "pointer": UnityHost.Pointer(Num(a[0]), Num(a[1])); break;
                case "mousedown": UnityHost.MouseButton(int.Parse(a[0]), true); break;
                case "mouseup": UnityHost.MouseButton(int.Parse(a[0]), false); break;
                case "scroll": UnityHost.Scroll(Num(a[0])); break;
                case "touch":
                    UnityHost.Touch(int.Parse(a[0]), Num(a[1]), Num(a[2]), Enum.Parse<TouchPhase>(a[3], true));
                    break;
                case "type": UnityHost.Type(rest); break;
                case "screen": foreach (var s in UnityHost.Shown()) Console.WriteLine(s); break;
                case "objects": foreach (var s in UnityHost.Objects()) Console.WriteLine(s); break;
                default: throw new ArgumentException("unknown command");
            }
        }

        static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);

        /// <summary>
        /// Invariant culture makes "0.5" parse the same under any system locale.
        /// </summary>
        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static string FindRoot(string from)
        {
            var dir = new DirectoryInfo(from);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Maui.csproj"))) dir = dir.Parent;
            return dir?.FullName;
        }
    }
}
