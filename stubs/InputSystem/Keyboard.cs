// Stand-in for Unity's new Input System package (assembly Unity.InputSystem): Keyboard.current[Key] with isPressed and
// wasPressedThisFrame, answering from the keys the host-side driver (UnityEngine.Engine) pressed.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        /// <summary>
        /// Unlike Unity, where Keyboard.current is null while no keyboard is attached, this one
        /// always exists, and each indexer call builds a new KeyControl rather than returning the
        /// device's own.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => new KeyControl(ToKeyCode(key));

        static KeyCode ToKeyCode(Key key)
        {
            string n = key.ToString();
            if (key == Key.Enter) n = "Return";
            else if (key == Key.NumpadEnter) n = "KeypadEnter";
            else if (n.EndsWith("Ctrl")) n = n.Replace("Ctrl", "Control");
            else if (n.StartsWith("Digit")) n = "Alpha" + n.Substring(5);
            else if (n.StartsWith("Numpad")) n = "Keypad" + n.Substring(6);
            return Enum.TryParse(n, true, out KeyCode k) ? k : KeyCode.None;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        readonly KeyCode _key;
        internal KeyControl(KeyCode key) => _key = key;
        public bool isPressed => Engine.IsHeld(_key);
        public bool wasPressedThisFrame => Engine.WasPressedThisFrame(_key);
    }
}
