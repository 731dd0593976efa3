// Stand-in for the Unity engine (not Unity's code): RenderSettings, QualitySettings, ScreenCapture and Profiler.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>Scene render settings (held only).</summary>
    public static class RenderSettings
    {
        /// <summary>Skybox material.</summary>
        public static Material skybox { get; set; }
    }

    /// <summary>Quality levels "Low", "Medium", "High" (held only).</summary>
    public static class QualitySettings
    {
        private static int _level = 2;

        /// <summary>The quality level names.</summary>
        public static string[] names => new[] { "Low", "Medium", "High" };
        /// <summary>Frames per vertical blank (held only).</summary>
        public static int vSyncCount { get; set; } = 1;

        /// <summary>The current level index.</summary>
        public static int GetQualityLevel() { return _level; }

        /// <summary>Selects a level (clamped to the names).</summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { _level = Math.Clamp(index, 0, 2); }
    }

    /// <summary>Screenshots: writes a blank PNG of the screen size.</summary>
    public static class ScreenCapture
    {
        /// <summary>Writes a blank PNG of Screen.width x Screen.height (times superSize) to filename.</summary>
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            int s = Math.Max(1, superSize);
            var tex = new Texture2D(Screen.width * s, Screen.height * s);
            File.WriteAllBytes(filename, tex.EncodeToPNG());
            Object.DestroyImmediate(tex);
        }
    }
}

namespace UnityEngine.Profiling
{
    /// <summary>Memory figures taken from the .NET garbage collector.</summary>
    public static class Profiler
    {
        /// <summary>Bytes allocated on the managed heap.</summary>
        public static long GetTotalAllocatedMemoryLong() { return GC.GetTotalMemory(false); }
        /// <summary>Bytes committed by the garbage collector.</summary>
        public static long GetTotalReservedMemoryLong() { return GC.GetGCMemoryInfo().TotalCommittedBytes; }
        /// <summary>Bytes in use on the managed heap.</summary>
        public static long GetMonoUsedSizeLong() { return GC.GetTotalMemory(false); }
        /// <summary>Size of the managed heap.</summary>
        public static long GetMonoHeapSizeLong() { return GC.GetGCMemoryInfo().HeapSizeBytes; }
    }
}
