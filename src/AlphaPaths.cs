using System.Diagnostics;
using UnityEngine;

namespace Maui
{
    /// <summary>
    /// Where hand-made levels live, and how the player gets there.
    /// </summary>
    public static class AlphaPaths
    {
        /// <summary>Subfolder name under the app's persistent data folder.</summary>
        public const string FolderName = "Custom Levels";

        public const string SendEmail = "feedback@studio.example";

        public static string CustomLevelsDir
        {
            get
            {
                // Reading this property also creates the folder, and a failure only warns. The
                // path is returned even if the folder does not exist.
                string dir = System.IO.Path.Combine(Application.persistentDataPath, FolderName);
                try { System.IO.Directory.CreateDirectory(dir); }
                catch (System.Exception e)
                { UnityEngine.Debug.LogWarning("[Alpha] Could not create " + dir + ": " + e.Message); }
                return dir;
            }
        }

        /// <summary>
        /// Open the custom levels folder in the platform's file browser.
        /// </summary>
        public static void OpenCustomLevelsDir()
        {
            string dir = CustomLevelsDir;
            try
            {
                // Native separators: Application.persistentDataPath uses '/'.
                string nativePath = System.IO.Path.GetFullPath(dir).Replace('/', System.IO.Path.DirectorySeparatorChar);
                // Shell execution is needed to open a folder path in the file browser instead of
                // running it as a program.
                var info = new System.Diagnostics.ProcessStartInfo { FileName = nativePath, UseShellExecute = true };
                System.Diagnostics.Process.Start(info);
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning("[Alpha] Could not open " + dir + ": " + e.Message);
            }
        }
    }
}
