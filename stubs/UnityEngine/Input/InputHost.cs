// Stand-in for the Unity engine (not Unity's code): the host API (not Unity's) through which player/ and the tests press keys and type text.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>Stand-in host API (not Unity's): key and gamepad state and typed text for the stand-in devices.</summary>
    public static class InputHost
    {
        private const string GamepadPrefix = "gamepad/";
        private static readonly object _lock = new object();
        private static readonly List<(ButtonControl control, bool down)> _queue = new List<(ButtonControl, bool)>();

        /// <summary>Number of frames begun so far.</summary>
        internal static int Frame { get; private set; }

        /// <summary>Queues a key change for the next frame; false for an unknown name (keyboard names as in the Input System, gamepad ones prefixed "gamepad/").</summary>
        public static bool SetKey(string name, bool down)
        {
            ButtonControl c = Find(name);
            if (c == null) return false;
            lock (_lock) _queue.Add((c, down));
            return true;
        }

        /// <summary>Types text into the focused input field, raising Keyboard.onTextInput for each character.</summary>
        public static void Type(string text)
        {
            foreach (char c in text) TypeChar(c);
        }

        /// <summary>Releases every key and clears the input focus.</summary>
        public static void Reset()
        {
            lock (_lock) _queue.Clear();
            foreach (InputDevice d in InputSystem.devices)
            {
                foreach (InputControl c in d.controls)
                {
                    if (c is ButtonControl b) b.Release();
                    else if (c is Vector2Control v) v.value = Vector2.zero;
                }
            }
            Keyboard.current.anyKey.Release();
            Keyboard.current.ctrlKey.Release();
            TMP_InputField.ClearFocus();
            EventSystem.current = null;
        }

        /// <summary>Starts a frame: applies the queued key changes, sets the frame's press/release edges and types the pressed keys' characters.</summary>
        internal static void BeginFrame()
        {
            Frame++;
            List<(ButtonControl control, bool down)> queue;
            lock (_lock)
            {
                queue = new List<(ButtonControl, bool)>(_queue);
                _queue.Clear();
            }
            foreach (InputDevice d in InputSystem.devices)
            {
                foreach (InputControl c in d.controls)
                {
                    if (c is ButtonControl b) b.down = b.up = false;
                }
            }
            Keyboard kb = Keyboard.current;
            var typed = new List<char>();
            foreach (var (control, down) in queue)
            {
                if (!control.Set(down) || !down || !(control is KeyControl key)) continue;
                bool ctrl = kb.Key("leftCtrl").pressed || kb.Key("rightCtrl").pressed || kb.Key("leftMeta").pressed || kb.Key("rightMeta").pressed;
                bool shift = kb.Key("leftShift").pressed || kb.Key("rightShift").pressed;
                if (key.name == "backspace") typed.Add('\b');
                else if (key.ch != '\0' && !ctrl) typed.Add(shift ? key.shiftCh : key.ch);
            }
            bool anyHeld = false, anyDown = false;
            foreach (InputControl c in kb.controls)
            {
                var b = (ButtonControl)c;
                anyHeld |= b.pressed;
                anyDown |= b.down;
            }
            kb.anyKey.Derive(anyHeld, anyDown);
            kb.ctrlKey.Derive(kb.Key("leftCtrl").pressed || kb.Key("rightCtrl").pressed, kb.Key("leftCtrl").down || kb.Key("rightCtrl").down);
            foreach (char c in typed)
            {
                if (c == '\b') FocusedField()?.Backspace();
                else TypeChar(c);
            }
        }

        /// <summary>Whether any keyboard key or gamepad button went down in this frame.</summary>
        internal static bool AnyButtonDown()
        {
            foreach (InputDevice d in InputSystem.devices)
            {
                foreach (InputControl c in d.controls)
                {
                    if (c is ButtonControl b && b.down) return true;
                }
            }
            return false;
        }

        private static ButtonControl Find(string name)
        {
            InputDevice device = Keyboard.current;
            if (name.StartsWith(GamepadPrefix, StringComparison.OrdinalIgnoreCase))
            {
                device = Gamepad.current;
                name = name.Substring(GamepadPrefix.Length);
            }
            return device.buttons.TryGetValue(name, out ButtonControl c) ? c : null;
        }

        private static TMP_InputField FocusedField()
        {
            TMP_InputField f = TMP_InputField.Focused;
            return f != null && f.isFocused && f.isActiveAndEnabled && f.interactable ? f : null;
        }

        private static void TypeChar(char c)
        {
            if (char.IsControl(c)) return;
            TMP_InputField target = FocusedField();
            Keyboard.current.RaiseText(c);
            if (target != null && target.isFocused) target.Insert(c);
        }
    }
}
