// Stand-in for the Unity engine (not Unity's code): RectTransform, Canvas, CanvasGroup, Screen and TextAnchor.
namespace UnityEngine
{
    /// <summary>A Transform with a UI rectangle; its size follows the anchors, sizeDelta and the parent's rect.</summary>
    public sealed class RectTransform : Transform
    {
        /// <summary>Lower-left anchor, normalised in the parent's rect.</summary>
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>Upper-right anchor, normalised in the parent's rect.</summary>
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>Normalised point the rectangle is placed and scaled around.</summary>
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>Position of the pivot relative to the anchors.</summary>
        public Vector2 anchoredPosition { get; set; }
        /// <summary>Size added to the distance between the anchors.</summary>
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get { return anchoredPosition - sizeDelta * pivot; }
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += d * (Vector2.one - pivot);
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get { return anchoredPosition + sizeDelta * (Vector2.one - pivot); }
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += d * pivot;
            }
        }

        /// <summary>The rectangle in local space (a root canvas is screen-sized).</summary>
        public Rect rect
        {
            get
            {
                Vector2 size;
                if (parent is RectTransform p)
                {
                    Rect pr = p.rect;
                    size = new Vector2(pr.width, pr.height) * (anchorMax - anchorMin) + sizeDelta;
                }
                else if (GetComponent<Canvas>() != null) size = new Vector2(Screen.width, Screen.height);
                else size = sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    /// <summary>How a canvas is placed.</summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>Root of a UI hierarchy; holds its settings, draws nothing.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        /// <summary>How the canvas is placed.</summary>
        public RenderMode renderMode { get; set; }
        /// <summary>Draw order among canvases.</summary>
        public int sortingOrder { get; set; }
        /// <summary>Whether a nested canvas uses its own sortingOrder.</summary>
        public bool overrideSorting { get; set; }
    }

    /// <summary>Groups UI elements for a shared alpha and interaction flags.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        /// <summary>Opacity of the group's elements.</summary>
        public float alpha { get; set; } = 1f;
        /// <summary>Whether the group's elements accept input.</summary>
        public bool interactable { get; set; } = true;
        /// <summary>Whether the group's elements receive raycasts.</summary>
        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>The stand-in screen (1920x1080 at 60 Hz).</summary>
    public static class Screen
    {
        /// <summary>Screen width in pixels.</summary>
        public static int width { get; internal set; } = 1920;
        /// <summary>Screen height in pixels.</summary>
        public static int height { get; internal set; } = 1080;
        /// <summary>The current display mode.</summary>
        public static Resolution currentResolution
        {
            get { return new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } }; }
        }
    }

    /// <summary>A display mode.</summary>
    public struct Resolution
    {
        /// <summary>Width in pixels.</summary>
        public int width;
        /// <summary>Height in pixels.</summary>
        public int height;
        /// <summary>Refresh rate.</summary>
        public RefreshRate refreshRateRatio;
    }

    /// <summary>A refresh rate as a fraction.</summary>
    public struct RefreshRate
    {
        /// <summary>Numerator of the rate in Hz.</summary>
        public uint numerator;
        /// <summary>Denominator of the rate.</summary>
        public uint denominator;
        /// <summary>The rate in Hz.</summary>
        public double value { get { return denominator == 0 ? 0 : (double)numerator / denominator; } }
        /// <summary>The rate in Hz as text.</summary>
        public override string ToString() { return value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }

    /// <summary>Where text or children sit in a box.</summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}
