// Stand-in for the Unity engine (not Unity's code): the immediate-mode GUI, whose calls draw nothing here.
namespace UnityEngine
{
    /// <summary>Immediate-mode GUI; the drawing calls are no-ops.</summary>
    public static class GUI
    {
        /// <summary>Tint applied to later GUI calls.</summary>
        public static Color color { get; set; } = Color.white;
        /// <summary>The active skin.</summary>
        public static GUISkin skin { get; set; } = new GUISkin();
        /// <summary>Draws a label (nothing here).</summary>
        public static void Label(Rect position, string text, GUIStyle style) { }
        /// <summary>Draws a box (nothing here).</summary>
        public static void Box(Rect position, string text) { }
    }

    /// <summary>A set of GUI styles.</summary>
    public sealed class GUISkin
    {
        /// <summary>Style of labels.</summary>
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    /// <summary>Look of a GUI element (held only).</summary>
    public sealed class GUIStyle
    {
        /// <summary>A default style.</summary>
        public GUIStyle() { }
        /// <summary>A copy of another style.</summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }
        /// <summary>Font size in points (0 = default).</summary>
        public int fontSize { get; set; }
        /// <summary>Font style.</summary>
        public FontStyle fontStyle { get; set; }
        /// <summary>Text alignment.</summary>
        public TextAnchor alignment { get; set; }
        /// <summary>Whether text wraps.</summary>
        public bool wordWrap { get; set; }
        /// <summary>Look in the normal state.</summary>
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    /// <summary>Look of a GUI style in one state.</summary>
    public sealed class GUIStyleState
    {
        /// <summary>Text colour.</summary>
        public Color textColor { get; set; } = Color.black;
    }

    /// <summary>Font style of GUI text.</summary>
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
}
