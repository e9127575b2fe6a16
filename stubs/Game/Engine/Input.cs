// Stand-in for Unity's Input and KeyCode: key and mouse state set by the typed commands (press, hold, release,
// clicks), read per frame with Unity's down/held/up edges.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Only the KeyCode overloads of GetKey and GetKeyDown exist here, with no GetKeyUp or string
    /// key names as in Unity; key state changes only through the typed commands and shows at the
    /// next Frame call.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Exclaim = 33,
        DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Print = 316, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static HashSet<KeyCode> now = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        static Vector2 gui, scroll, scrollNext;

        internal static void SetKey(KeyCode k, bool down) { if (down) held.Add(k); else held.Remove(k); }
        internal static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);
        internal static void SetMousePosition(Vector2 guiPos) => gui = guiPos;
        internal static void AddScroll(float dy) => scrollNext.y += dy;
        // The player loop calls this at the start of each frame: the commands' state becomes this frame's.
        internal static void Frame()
        {
            before = now; now = new HashSet<KeyCode>(held);
            scroll = scrollNext; scrollNext = Vector2.zero;
        }

        // Parameter names as Unity's: the plug-in's Harmony prefixes bind them by name.
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKey(KeyCode key) => now.Contains(key);
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyDown(KeyCode key) => now.Contains(key) && !before.Contains(key);
        public static Vector3 mousePosition => new Vector3(gui.x, Screen.height - gui.y, 0f);
        public static Vector2 mouseScrollDelta => scroll;
    }
}
