// Stand-in for the Unity engine (not Unity's code): the Input System's devices (one keyboard, gamepad and mouse) and the old Input class.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>An input device with its controls.</summary>
    public abstract class InputDevice : InputControl
    {
        internal readonly List<InputControl> controls = new List<InputControl>();
        /// <summary>Buttons by control path inside the device (InputHost's names).</summary>
        internal readonly Dictionary<string, ButtonControl> buttons = new Dictionary<string, ButtonControl>(StringComparer.OrdinalIgnoreCase);
        internal InputDevice(string name) : base(name) { }
        /// <summary>Every control of the device.</summary>
        public IReadOnlyList<InputControl> allControls { get { return controls; } }

        internal T Add<T>(T c, string path = null) where T : InputControl
        {
            controls.Add(c);
            if (c is ButtonControl b) buttons[path ?? c.name] = b;
            if (c is Vector2Control v && v.dirs != null)
            {
                foreach (ButtonControl d in v.dirs) { controls.Add(d); buttons[c.name + "/" + d.name] = d; }
            }
            return c;
        }
    }

    /// <summary>The keyboard; keys are named as in the Input System (enter, w, upArrow, backquote...).</summary>
    public class Keyboard : InputDevice
    {
        /// <summary>The stand-in keyboard (always present).</summary>
        public static Keyboard current { get; } = new Keyboard();
        /// <summary>Raised with each character typed.</summary>
        public event Action<char> onTextInput;
        /// <summary>Pressed while any key is held.</summary>
        public ButtonControl anyKey { get; } = new ButtonControl("anyKey");
        /// <summary>Pressed while either Ctrl key is held.</summary>
        public ButtonControl ctrlKey { get; } = new ButtonControl("ctrl");

        private Keyboard() : base("Keyboard")
        {
            foreach (string n in new[] { "enter", "tab", "leftShift", "rightShift", "leftAlt", "rightAlt", "leftCtrl", "rightCtrl",
                "leftMeta", "rightMeta", "contextMenu", "escape", "leftArrow", "rightArrow", "upArrow", "downArrow", "backspace",
                "pageDown", "pageUp", "home", "end", "insert", "delete", "capsLock", "numLock", "printScreen", "scrollLock", "pause", "numpadEnter" })
            {
                Add(new KeyControl(n));
            }
            Add(new KeyControl("space", ' '));
            string punct = "backquote`~ quote'\" semicolon;: comma,< period.> slash/? backslash\\| leftBracket[{ rightBracket]} minus-_ equals=+";
            foreach (string p in punct.Split(' ')) Add(new KeyControl(p.Substring(0, p.Length - 2), p[p.Length - 2], p[p.Length - 1]));
            for (char c = 'a'; c <= 'z'; c++) Add(new KeyControl(c.ToString(), c, char.ToUpperInvariant(c)));
            for (int i = 0; i < 10; i++) Add(new KeyControl(i.ToString(), (char)('0' + i), ")!@#$%^&*("[i]));
            for (int i = 0; i < 10; i++) Add(new KeyControl("numpad" + i, (char)('0' + i)));
            string numpad = "numpadDivide/ numpadMultiply* numpadPlus+ numpadMinus- numpadPeriod. numpadEquals=";
            foreach (string p in numpad.Split(' ')) Add(new KeyControl(p.Substring(0, p.Length - 1), p[p.Length - 1]));
            for (int i = 1; i <= 12; i++) Add(new KeyControl("f" + i));
            foreach (string side in new[] { "left", "right" })
            {
                foreach (string alias in new[] { "Command", "Windows", "Apple" }) buttons[side + alias] = buttons[side + "Meta"];
            }
        }

        internal KeyControl Key(string name) { return (KeyControl)buttons[name]; }

        /// <summary>The A key.</summary>
        public KeyControl aKey { get { return Key("a"); } }
        /// <summary>The C key.</summary>
        public KeyControl cKey { get { return Key("c"); } }
        /// <summary>The D key.</summary>
        public KeyControl dKey { get { return Key("d"); } }
        /// <summary>The K key.</summary>
        public KeyControl kKey { get { return Key("k"); } }
        /// <summary>The M key.</summary>
        public KeyControl mKey { get { return Key("m"); } }
        /// <summary>The S key.</summary>
        public KeyControl sKey { get { return Key("s"); } }
        /// <summary>The V key.</summary>
        public KeyControl vKey { get { return Key("v"); } }
        /// <summary>The W key.</summary>
        public KeyControl wKey { get { return Key("w"); } }
        /// <summary>The space bar.</summary>
        public KeyControl spaceKey { get { return Key("space"); } }
        /// <summary>The Enter key.</summary>
        public KeyControl enterKey { get { return Key("enter"); } }
        /// <summary>The numpad Enter key.</summary>
        public KeyControl numpadEnterKey { get { return Key("numpadEnter"); } }
        /// <summary>The Escape key.</summary>
        public KeyControl escapeKey { get { return Key("escape"); } }
        /// <summary>The up arrow.</summary>
        public KeyControl upArrowKey { get { return Key("upArrow"); } }
        /// <summary>The down arrow.</summary>
        public KeyControl downArrowKey { get { return Key("downArrow"); } }
        /// <summary>The left arrow.</summary>
        public KeyControl leftArrowKey { get { return Key("leftArrow"); } }
        /// <summary>The right arrow.</summary>
        public KeyControl rightArrowKey { get { return Key("rightArrow"); } }
        /// <summary>The left Command (meta) key.</summary>
        public KeyControl leftCommandKey { get { return Key("leftMeta"); } }
        /// <summary>The right Command (meta) key.</summary>
        public KeyControl rightCommandKey { get { return Key("rightMeta"); } }

        internal void RaiseText(char c) { onTextInput?.Invoke(c); }
    }

    /// <summary>The gamepad; controls are named gamepad/buttonSouth, gamepad/dpad/up, gamepad/leftStick/left... in InputHost.</summary>
    public class Gamepad : InputDevice
    {
        /// <summary>The stand-in gamepad (always present).</summary>
        public static Gamepad current { get; } = new Gamepad();

        private Gamepad() : base("Gamepad")
        {
            buttonSouth = Add(new ButtonControl("buttonSouth"));
            buttonEast = Add(new ButtonControl("buttonEast"));
            buttonNorth = Add(new ButtonControl("buttonNorth"));
            buttonWest = Add(new ButtonControl("buttonWest"));
            startButton = Add(new ButtonControl("start"));
            selectButton = Add(new ButtonControl("select"));
            leftShoulder = Add(new ButtonControl("leftShoulder"));
            rightShoulder = Add(new ButtonControl("rightShoulder"));
            leftTrigger = Add(new ButtonControl("leftTrigger"));
            rightTrigger = Add(new ButtonControl("rightTrigger"));
            dpad = Add(new DpadControl("dpad"));
            leftStick = Add(new StickControl("leftStick"));
            rightStick = Add(new StickControl("rightStick"));
        }

        /// <summary>Bottom face button (A / Cross).</summary>
        public ButtonControl buttonSouth { get; }
        /// <summary>Right face button (B / Circle).</summary>
        public ButtonControl buttonEast { get; }
        /// <summary>Top face button (Y / Triangle).</summary>
        public ButtonControl buttonNorth { get; }
        /// <summary>Left face button (X / Square).</summary>
        public ButtonControl buttonWest { get; }
        /// <summary>The A button (buttonSouth).</summary>
        public ButtonControl aButton { get { return buttonSouth; } }
        /// <summary>The B button (buttonEast).</summary>
        public ButtonControl bButton { get { return buttonEast; } }
        /// <summary>Start button.</summary>
        public ButtonControl startButton { get; }
        /// <summary>Select button.</summary>
        public ButtonControl selectButton { get; }
        /// <summary>Left shoulder button.</summary>
        public ButtonControl leftShoulder { get; }
        /// <summary>Right shoulder button.</summary>
        public ButtonControl rightShoulder { get; }
        /// <summary>Left trigger (0 or 1 here).</summary>
        public ButtonControl leftTrigger { get; }
        /// <summary>Right trigger (0 or 1 here).</summary>
        public ButtonControl rightTrigger { get; }
        /// <summary>Directional pad.</summary>
        public DpadControl dpad { get; }
        /// <summary>Left stick.</summary>
        public StickControl leftStick { get; }
        /// <summary>Right stick.</summary>
        public StickControl rightStick { get; }
    }

    /// <summary>The mouse (its wheel reads zero here).</summary>
    public class Mouse : InputDevice
    {
        /// <summary>The stand-in mouse (always present).</summary>
        public static Mouse current { get; } = new Mouse();
        /// <summary>
        /// Only the scroll control exists here; Unity's mouse also has position, delta and button
        /// controls.
        /// </summary>
        private Mouse() : base("Mouse") { scroll = Add(new Vector2Control("scroll")); }
        /// <summary>Wheel movement in this frame.</summary>
        public Vector2Control scroll { get; }
    }

    /// <summary>A generic joystick (none is connected in the stand-in).</summary>
    public class Joystick : InputDevice
    {
        internal Joystick() : base("Joystick") { stick = Add(new StickControl("stick")); }
        /// <summary>The main stick.</summary>
        public StickControl stick { get; }
    }

    /// <summary>The Input System's device list.</summary>
    public static class InputSystem
    {
        /// <summary>The connected devices: the keyboard, gamepad and mouse.</summary>
        public static IReadOnlyList<InputDevice> devices { get; } = new InputDevice[] { Keyboard.current, Gamepad.current, Mouse.current };
    }
}

namespace UnityEngine
{
    /// <summary>The old input manager, answering from the Input System's key state.</summary>
    public static class Input
    {
        /// <summary>Whether any key or gamepad button went down in this frame.</summary>
        public static bool anyKeyDown { get { return InputSystem.InputHost.AnyButtonDown(); } }
    }
}
