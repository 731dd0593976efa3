// Stand-in for the Unity engine (not Unity's code): TextMeshPro text components, which hold their text and settings.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Base of the TextMeshPro text components.</summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";
        /// <summary>The text (rich-text tags included).</summary>
        public string text { get { return _text; } set { _text = value ?? ""; } }
        /// <summary>Font size in points.</summary>
        public float fontSize { get; set; } = 36f;
        /// <summary>Style flags.</summary>
        public FontStyles fontStyle { get; set; }
        /// <summary>Alignment in the rect.</summary>
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        /// <summary>Font asset, or null for the default.</summary>
        public TMP_FontAsset font { get; set; }
        /// <summary>Whether rich-text tags are parsed.</summary>
        public bool richText { get; set; } = true;
        /// <summary>How lines wrap.</summary>
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        /// <summary>Whether the size adapts to the rect.</summary>
        public bool enableAutoSizing { get; set; }
        /// <summary>Extra line spacing.</summary>
        public float lineSpacing { get; set; }
        /// <summary>Extra character spacing.</summary>
        public float characterSpacing { get; set; }
    }

    /// <summary>TextMeshPro text on a canvas.</summary>
    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>A TextMeshPro font (a plain holder).</summary>
    public class TMP_FontAsset : UnityEngine.Object { }

    /// <summary>TextMeshPro style flags.</summary>
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    /// <summary>TextMeshPro alignments.</summary>
    public enum TextAlignmentOptions { TopLeft, Center, Midline, MidlineLeft, MidlineRight, BottomLeft }

    /// <summary>TextMeshPro wrapping modes.</summary>
    public enum TextWrappingModes { NoWrap, Normal }
}
