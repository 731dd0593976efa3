// Stand-in for the Unity engine (not Unity's code): ScrollRect, layout groups and ContentSizeFitter (settings held, no layout pass).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A scrollable view of a content rect (position held only).</summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        /// <summary>How the content may move past its bounds.</summary>
        public enum MovementType { Unrestricted, Elastic, Clamped }
        /// <summary>When a scrollbar is shown.</summary>
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        /// <summary>The scrolled content.</summary>
        public RectTransform content { get; set; }
        /// <summary>The visible area.</summary>
        public RectTransform viewport { get; set; }
        /// <summary>Whether the content scrolls sideways.</summary>
        public bool horizontal { get; set; } = true;
        /// <summary>Whether the content scrolls up and down.</summary>
        public bool vertical { get; set; } = true;
        /// <summary>Wheel scroll speed.</summary>
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>How the content may move past its bounds.</summary>
        public MovementType movementType { get; set; } = MovementType.Elastic;
        /// <summary>When the vertical scrollbar is shown.</summary>
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        /// <summary>Vertical scroll position, 0 = bottom, 1 = top.</summary>
        public float verticalNormalizedPosition { get; set; } = 1f;
    }

    /// <summary>Base of the layout groups.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        /// <summary>Where children sit when they do not fill the group.</summary>
        public TextAnchor childAlignment { get; set; }
    }

    /// <summary>Base of the horizontal and vertical layout groups.</summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        /// <summary>Gap between children.</summary>
        public float spacing { get; set; }
        /// <summary>Whether children are stretched to the width.</summary>
        public bool childForceExpandWidth { get; set; } = true;
        /// <summary>Whether children are stretched to the height.</summary>
        public bool childForceExpandHeight { get; set; } = true;
        /// <summary>Whether the group sets its children's widths.</summary>
        public bool childControlWidth { get; set; } = true;
        /// <summary>Whether the group sets its children's heights.</summary>
        public bool childControlHeight { get; set; } = true;
    }

    /// <summary>Lays children out in a column.</summary>
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    /// <summary>Lays children out in a row.</summary>
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    /// <summary>Sizes its rect to its content (settings held only).</summary>
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        /// <summary>Which size the rect takes.</summary>
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        /// <summary>Width fitting.</summary>
        public FitMode horizontalFit { get; set; }
        /// <summary>Height fitting.</summary>
        public FitMode verticalFit { get; set; }
    }
}
