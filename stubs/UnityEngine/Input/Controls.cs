// Stand-in for the Unity engine (not Unity's code): Input System controls (buttons, keys, sticks, d-pads) whose state InputHost sets.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>Base of every input control and device.</summary>
    public abstract class InputControl
    {
        internal InputControl(string name) { this.name = name; }
        /// <summary>The control's name, as in the Input System's layouts.</summary>
        public string name { get; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button with its state in the current frame.</summary>
    public class ButtonControl : InputControl
    {
        internal bool pressed, down, up;
        internal ButtonControl(string name) : base(name) { }
        /// <summary>Whether the button is held.</summary>
        public bool isPressed { get { return pressed; } }
        /// <summary>Whether the button went down in this frame.</summary>
        public bool wasPressedThisFrame { get { return down; } }
        /// <summary>Whether the button went up in this frame.</summary>
        public bool wasReleasedThisFrame { get { return up; } }
        /// <summary>1 while held, else 0.</summary>
        public float ReadValue() { return pressed ? 1f : 0f; }

        /// <summary>Applies a new state; returns whether it changed.</summary>
        internal bool Set(bool value)
        {
            if (value == pressed) return false;
            pressed = value;
            if (value) down = true; else up = true;
            return true;
        }

        /// <summary>Sets a combined button (any key, ctrl) from its parts.</summary>
        internal void Derive(bool now, bool partWentDown)
        {
            bool prev = pressed;
            pressed = now;
            down = !prev && partWentDown;
            up = (prev || down) && !now;
        }

        internal void Release() { pressed = down = up = false; }
    }

    /// <summary>A keyboard key, with the characters it types.</summary>
    public class KeyControl : ButtonControl
    {
        internal readonly char ch, shiftCh;
        internal KeyControl(string name, char ch = '\0', char shiftCh = '\0') : base(name) { this.ch = ch; this.shiftCh = shiftCh == '\0' ? ch : shiftCh; }
    }

    /// <summary>A two-axis control.</summary>
    public class Vector2Control : InputControl
    {
        internal Vector2 value;
        /// <summary>Up, down, left and right buttons of sticks and d-pads.</summary>
        internal readonly ButtonControl[] dirs;
        internal Vector2Control(string name, bool directional = false) : base(name)
        {
            if (directional) dirs = new[] { new ButtonControl("up"), new ButtonControl("down"), new ButtonControl("left"), new ButtonControl("right") };
        }
        /// <summary>Current value; a held direction reads as full deflection.</summary>
        public Vector2 ReadValue()
        {
            if (dirs == null) return value;
            // Sticks only give full deflection on each axis from their direction buttons, so up
            // and right together read (1, 1); Unity's stick reports its analogue position.
            return new Vector2(dirs[3].ReadValue() - dirs[2].ReadValue(), dirs[0].ReadValue() - dirs[1].ReadValue());
        }
    }

    /// <summary>An analogue stick.</summary>
    public class StickControl : Vector2Control
    {
        internal StickControl(string name) : base(name, true) { }
    }

    /// <summary>A directional pad.</summary>
    public class DpadControl : Vector2Control
    {
        internal DpadControl(string name) : base(name, true) { }
        /// <summary>Up button.</summary>
        public ButtonControl up { get { return dirs[0]; } }
        /// <summary>Down button.</summary>
        public ButtonControl down { get { return dirs[1]; } }
        /// <summary>Left button.</summary>
        public ButtonControl left { get { return dirs[2]; } }
        /// <summary>Right button.</summary>
        public ButtonControl right { get { return dirs[3]; } }
    }
}
