// Stand-in for the Unity engine: KeyCode, Input (fed by the host) and the input system's Mouse.
using System.Collections.Generic;

namespace UnityEngine
{
    // Printable keys carry their ASCII code; the rest are numbered from 256 on.
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand, LeftCommand, LeftWindows, RightWindows, AltGr, Help, Print, SysReq, Break, Menu,
        Mouse0 = 330, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public class Input
    {
        static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Pressed = new HashSet<KeyCode>(), Released = new HashSet<KeyCode>();
        static Vector3 _mouse;
        static Vector2 _scroll;
        static string _text = "";

        // Host side: the start program feeds device input here between frames.
        public static void HostKey(KeyCode key, bool down)
        {
            if (down) { if (Held.Add(key)) Pressed.Add(key); }
            else if (Held.Remove(key)) Released.Add(key);
        }
        public static void HostMouse(Vector2 screenPosBottomLeft) { _mouse = new Vector3(screenPosBottomLeft.x, screenPosBottomLeft.y, 0f); }
        public static void HostButton(int button, bool down) { if (button >= 0 && button <= 6) HostKey(KeyCode.Mouse0 + button, down); }
        public static void HostScroll(Vector2 delta) { _scroll += delta; }
        public static void HostText(string chars) { _text += chars; }
        // The per-frame edges end with the frame.
        internal static void EndFrame() { Pressed.Clear(); Released.Clear(); _scroll = Vector2.zero; _text = ""; }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Released.Contains(key);
        /// <summary>
        /// An unknown name gives false here, unlike Unity, which throws an ArgumentException. Names
        /// are matched against KeyCode member names with case ignored, so Unity's spaced names such
        /// as "left shift" are never found.
        /// </summary>
        public static bool GetKey(string name) => System.Enum.TryParse(name, true, out KeyCode k) && GetKey(k);
        public static bool GetKeyDown(string name) => System.Enum.TryParse(name, true, out KeyCode k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => System.Enum.TryParse(name, true, out KeyCode k) && GetKeyUp(k);
        public static Vector3 mousePosition => _mouse;
        public static string inputString => _text;
        /// <summary>
        /// Only these three axes are built in, and any other name gives 0 here, unlike Unity, which
        /// throws for an axis missing from its Input Manager.
        /// </summary>
        public static float GetAxisRaw(string axisName) => axisName switch
        {
            "Mouse ScrollWheel" => _scroll.y * 0.1f,
            "Horizontal" => (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f),
            "Vertical" => (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f),
            _ => 0f,
        };
    }
}

namespace UnityEngine.InputSystem.Controls
{
    // One mouse button, read from Input's state.
    public class ButtonControl
    {
        readonly KeyCode _key;
        internal ButtonControl(KeyCode key) { _key = key; }
        public bool isPressed => Input.GetKey(_key);
        public bool wasPressedThisFrame => Input.GetKeyDown(_key);
        public bool wasReleasedThisFrame => Input.GetKeyUp(_key);
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl middleButton { get; } = new ButtonControl(KeyCode.Mouse2);
        public ButtonControl backButton { get; } = new ButtonControl(KeyCode.Mouse3);
        public ButtonControl forwardButton { get; } = new ButtonControl(KeyCode.Mouse4);
    }
}
