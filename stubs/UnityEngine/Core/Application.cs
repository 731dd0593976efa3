// Stand-in for the Unity engine (not Unity's code): Application, Debug logging, and SystemInfo.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>Application paths, platform and quit.</summary>
    public static class Application
    {
        static string createdPath;

        /// <summary>Receives log messages (main thread only).</summary>
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>Raised for every log message written on the main thread.</summary>
        public static event LogCallback logMessageReceived;

        /// <summary>$OSMTA_DATA, or else ~/.local/share/OSMTA (created if missing).</summary>
        public static string persistentDataPath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("OSMTA_DATA");
                if (string.IsNullOrEmpty(p))
                    p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "OSMTA");
                if (p != createdPath)
                {
                    Directory.CreateDirectory(p);
                    createdPath = p;
                }
                return p;
            }
        }
        /// <summary>The folder the game runs from.</summary>
        public static string dataPath { get { return AppContext.BaseDirectory.TrimEnd('/', '\\'); } }
        /// <summary>Always true in the stand-in.</summary>
        public static bool isPlaying { get { return true; } }
        /// <summary>The platform the player runs on.</summary>
        public static RuntimePlatform platform
        {
            get
            {
                return OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
                    : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
            }
        }
        /// <summary>Version string of the engine stand-in.</summary>
        public static string unityVersion { get { return "6000.0-standin"; } }
        /// <summary>Requested frame rate (-1 = platform default).</summary>
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>Asks the player to quit (sets EngineHost.QuitRequested).</summary>
        public static void Quit() { EngineHost.QuitRequested = true; }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            if (EngineHost.mainThreadId == -1 || Environment.CurrentManagedThreadId == EngineHost.mainThreadId)
                logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    /// <summary>Platforms the player reports.</summary>
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }

    /// <summary>Kind of a log message.</summary>
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    /// <summary>Logging to standard output.</summary>
    public static class Debug
    {
        /// <summary>Prints a message.</summary>
        public static void Log(object message) { Write(LogType.Log, message); }
        /// <summary>Prints a message.</summary>
        public static void Log(object message, Object context) { Write(LogType.Log, message); }
        /// <summary>Prints "[Warning] message".</summary>
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        /// <summary>Prints "[Warning] message".</summary>
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
        /// <summary>Prints "[Error] message".</summary>
        public static void LogError(object message) { Write(LogType.Error, message); }
        /// <summary>Prints "[Error] message".</summary>
        public static void LogError(object message, Object context) { Write(LogType.Error, message); }
        /// <summary>Prints "[Exception] " and the exception with its stack trace.</summary>
        public static void LogException(Exception exception) { LogException(exception, null); }
        /// <summary>Prints "[Exception] " and the exception with its stack trace.</summary>
        public static void LogException(Exception exception, Object context)
        {
            Console.WriteLine("[Exception] " + exception);
            Application.RaiseLog(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }

        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine(type == LogType.Warning ? "[Warning] " + text : type == LogType.Error ? "[Error] " + text : text);
            Application.RaiseLog(text, "", type);
        }
    }

    /// <summary>Device information.</summary>
    public static class SystemInfo
    {
        /// <summary>Name of the graphics device (none in the stand-in).</summary>
        public static string graphicsDeviceName { get { return "Null Device"; } }
    }
}
