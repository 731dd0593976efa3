// Stand-in for the Unity engine (not Unity's code): Random numbers and layer names.
namespace UnityEngine
{
    /// <summary>Random numbers from a shared generator.</summary>
    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();

        /// <summary>Random int in [min, max) (max exclusive, as Unity; min when max &lt;= min).</summary>
        public static int Range(int min, int max) { return max <= min ? min : Rng.Next(min, max); }
    }

    /// <summary>Layer helpers.</summary>
    public struct LayerMask
    {
        private static readonly string[] Builtin = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        /// <summary>Index of a named layer; -1 for a name the project does not define (only Unity's built-in layers exist here).</summary>
        public static int NameToLayer(string layerName) { return layerName == null ? -1 : System.Array.IndexOf(Builtin, layerName); }
    }
}
