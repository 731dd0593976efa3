// Stand-in for the Unity engine (not Unity's code): UI graphics, masks, canvas helpers and buttons; nothing is drawn.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Base of the visible UI elements; holds colour and raycast flag.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        /// <summary>Tint of the element.</summary>
        public virtual Color color { get; set; } = Color.white;
        /// <summary>Whether the element receives pointer raycasts.</summary>
        public virtual bool raycastTarget { get; set; } = true;
        /// <summary>The element's RectTransform.</summary>
        public RectTransform rectTransform { get { return transform as RectTransform ?? GetComponent<RectTransform>(); } }
    }

    /// <summary>A graphic that masks can clip.</summary>
    public abstract class MaskableGraphic : Graphic { }

    /// <summary>Shows a sprite.</summary>
    public class Image : MaskableGraphic
    {
        /// <summary>How the sprite fills the rect.</summary>
        public enum Type { Simple, Sliced, Tiled, Filled }
        /// <summary>The sprite shown.</summary>
        public Sprite sprite { get; set; }
        /// <summary>How the sprite fills the rect.</summary>
        public Type type { get; set; }
        /// <summary>Whether the sprite keeps its aspect ratio.</summary>
        public bool preserveAspect { get; set; }
    }

    /// <summary>Shows a texture.</summary>
    public class RawImage : MaskableGraphic
    {
        /// <summary>The texture shown.</summary>
        public Texture texture { get; set; }
    }

    /// <summary>Clips children to the graphic on the same object.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        /// <summary>Whether the masking graphic itself is drawn.</summary>
        public bool showMaskGraphic { get; set; } = true;
    }

    /// <summary>Clips children to this rect.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }

    /// <summary>Lets a canvas receive pointer raycasts (a plain component here).</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }

    /// <summary>Scales a canvas to the screen (settings held only).</summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        /// <summary>How the canvas scales.</summary>
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        /// <summary>How width and height are weighed.</summary>
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        /// <summary>How the canvas scales.</summary>
        public ScaleMode uiScaleMode { get; set; }
        /// <summary>Resolution the layout was designed for.</summary>
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        /// <summary>How width and height are weighed.</summary>
        public ScreenMatchMode screenMatchMode { get; set; }
        /// <summary>0 matches width, 1 matches height.</summary>
        public float matchWidthOrHeight { get; set; }
    }

    /// <summary>Colours of a selectable in its states.</summary>
    public struct ColorBlock
    {
        /// <summary>Colour when idle.</summary>
        public Color normalColor { get; set; }
        /// <summary>Colour under the pointer.</summary>
        public Color highlightedColor { get; set; }
        /// <summary>Colour while pressed.</summary>
        public Color pressedColor { get; set; }
        /// <summary>Colour while selected.</summary>
        public Color selectedColor { get; set; }
        /// <summary>Colour when not interactable.</summary>
        public Color disabledColor { get; set; }
    }

    /// <summary>Base of the interactive UI elements.</summary>
    public class Selectable : UIBehaviour
    {
        /// <summary>Whether the element accepts input.</summary>
        public bool interactable { get; set; } = true;
        /// <summary>The graphic tinted by the state colours.</summary>
        public Graphic targetGraphic { get; set; }
        /// <summary>State colours.</summary>
        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
        };

        /// <summary>Makes this the event system's selected object.</summary>
        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(gameObject);
        }

        /// <summary>Called when the event system selects this object.</summary>
        internal virtual void OnSelected() { }
        /// <summary>Called when the event system deselects this object.</summary>
        internal virtual void OnDeselected() { }
    }

    /// <summary>A clickable button; tests click it with onClick.Invoke().</summary>
    public class Button : Selectable
    {
        /// <summary>The click event type.</summary>
        public class ButtonClickedEvent : UnityEvent { }
        /// <summary>Raised when the button is clicked.</summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}
