// Stand-in for the Unity engine (not Unity's code): TMP_InputField with focus, typed text (from InputHost) and Enter to submit.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>A text field: focused by Select/ActivateInputField, fed by InputHost, submitted by Enter.</summary>
    public class TMP_InputField : Selectable
    {
        /// <summary>Event raised with the text on submit or end of edit.</summary>
        public class SubmitEvent : UnityEvent<string> { }
        /// <summary>Event raised with the text when it changes.</summary>
        public class OnChangeEvent : UnityEvent<string> { }
        /// <summary>What Enter does.</summary>
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        private string _text = "";
        private TMP_Text _textComponent;
        private Graphic _placeholder;
        private int _activatedFrame = -1;
        private bool _selectAll;

        /// <summary>The field that has keyboard focus, or null.</summary>
        internal static TMP_InputField Focused { get; private set; }

        /// <summary>The text; setting it raises onValueChanged.</summary>
        public string text
        {
            get { return _text; }
            set
            {
                value ??= "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                _selectAll = false;
                if (value == _text) return;
                _text = value;
                caretPosition = System.Math.Min(caretPosition, _text.Length);
                UpdateLabel();
                onValueChanged.Invoke(_text);
            }
        }
        /// <summary>The text component that shows the text.</summary>
        public TMP_Text textComponent { get { return _textComponent; } set { _textComponent = value; UpdateLabel(); } }
        /// <summary>Graphic shown while the text is empty.</summary>
        public Graphic placeholder { get { return _placeholder; } set { _placeholder = value; UpdateLabel(); } }
        /// <summary>The clipping area of the text.</summary>
        public RectTransform textViewport { get; set; }
        /// <summary>Maximum number of characters, 0 = no limit.</summary>
        public int characterLimit { get; set; }
        /// <summary>What Enter does.</summary>
        public LineType lineType { get; set; }
        /// <summary>Font of the text.</summary>
        public TMP_FontAsset fontAsset { get; set; }
        /// <summary>Font size of the text.</summary>
        public float pointSize { get; set; }
        /// <summary>Colour of the caret.</summary>
        public Color caretColor { get; set; }
        /// <summary>Colour of the selection highlight.</summary>
        public Color selectionColor { get; set; }
        /// <summary>Caret index in the text.</summary>
        public int caretPosition { get; set; }
        /// <summary>Whether the field has keyboard focus.</summary>
        public bool isFocused { get; private set; }
        /// <summary>Raised with the text when Enter is pressed while focused.</summary>
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        /// <summary>Raised with the text when the field loses focus.</summary>
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        /// <summary>Raised with the text whenever it changes.</summary>
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        /// <summary>Focuses the field: it takes typed text, and its current text is replaced by the first character typed.</summary>
        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || !interactable) return;
            if (Focused != null && Focused != this) Focused.DeactivateInputField();
            Focused = this;
            _activatedFrame = InputHost.Frame;
            if (!isFocused)
            {
                isFocused = true;
                _selectAll = _text.Length > 0;
                caretPosition = _text.Length;
            }
            EventSystem es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
        }

        /// <summary>Removes focus and raises onEndEdit.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            _selectAll = false;
            if (Focused == this) Focused = null;
            onEndEdit.Invoke(_text);
        }

        internal override void OnSelected() { ActivateInputField(); }
        internal override void OnDeselected() { DeactivateInputField(); }

        /// <summary>Loses focus when disabled.</summary>
        protected override void OnDisable() { DeactivateInputField(); }

        /// <summary>Enter submits, Escape ends the edit (not in the frame the field was focused).</summary>
        protected virtual void LateUpdate()
        {
            if (!isFocused || _activatedFrame == InputHost.Frame) return;
            Keyboard kb = Keyboard.current;
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                if (lineType == LineType.MultiLineNewline) { Insert('\n'); return; }
                onSubmit.Invoke(_text);
                DeactivateInputField();
            }
            else if (kb.escapeKey.wasPressedThisFrame) DeactivateInputField();
        }

        /// <summary>Types one character at the end (or over the whole text right after focusing).</summary>
        internal void Insert(char c)
        {
            string t = _selectAll ? "" : _text;
            if (characterLimit > 0 && t.Length >= characterLimit) return;
            text = t + c;
            caretPosition = _text.Length;
        }

        /// <summary>Deletes the last character (or the whole text right after focusing).</summary>
        internal void Backspace()
        {
            if (_selectAll) text = "";
            else if (_text.Length > 0) text = _text.Substring(0, _text.Length - 1);
            caretPosition = _text.Length;
        }

        /// <summary>Clears the focus without events (InputHost.Reset).</summary>
        internal static void ClearFocus()
        {
            if (Focused != null) Focused.isFocused = false;
            Focused = null;
        }

        private void UpdateLabel()
        {
            if (_textComponent != null) _textComponent.text = _text;
            if (_placeholder != null) _placeholder.enabled = _text.Length == 0;
        }
    }
}
