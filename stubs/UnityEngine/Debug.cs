// Stands in for Unity's UnityEngine.Debug: the log goes to standard output and to UnityHost.Log.
using System;

namespace UnityEngine
{
    /// <summary>Unity's console log, written to standard output.</summary>
    public static class Debug
    {
        /// <summary>Logs a message.</summary>
        public static void Log(object message) => Write("" + message);

        /// <summary>Logs a warning.</summary>
        public static void LogWarning(object message) => Write("Warning: " + message);

        /// <summary>Logs an error.</summary>
        public static void LogError(object message) => Write("Error: " + message);

        private static void Write(string line)
        {
            UnityHost.Log.Add(line);
            Console.WriteLine(line);
        }
    }
}
