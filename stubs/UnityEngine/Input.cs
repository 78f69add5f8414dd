// Stand-in for the Unity engine: legacy Input, the Input System mouse, the touch keyboard.
// The host feeds the state at the start of each frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262,
        Keypad7 = 263, Keypad8 = 264, Keypad9 = 265, KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        JoystickButton0 = 330, JoystickButton4 = 334, JoystickButton5 = 335, JoystickButton6 = 336, JoystickButton7 = 337,
        JoystickButton14 = 344, JoystickButton15 = 345
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        // Joysticks the host has connected; their buttons arrive as keys.
        internal static readonly List<string> joysticks = new List<string>();

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        /// <summary>
        /// touchCount is fixed at 0 here, whereas Unity reports how many touches are active, so
        /// code that depends on touches never runs against this stub.
        /// </summary>
        public static int touchCount => 0;
        public static string[] GetJoystickNames() => joysticks.ToArray();
    }

    public enum TouchScreenKeyboardType { Default = 0, ASCIICapable = 1, NumbersAndPunctuation = 2, URL = 3 }

    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }

        // A desktop player has no touch keyboard.
        public static bool isSupported => false;
        public static bool hideInput { get; set; }
        public string text { get; set; } = "";
        public bool active { get; set; }
        public Status status { get; private set; } = Status.Visible;

        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection,
            bool multiline, bool secure, bool alert, string textPlaceholder, int characterLimit) => null;
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputControl<T>
    {
        public abstract T ReadValue();
    }

    public class ButtonControl
    {
        public bool isPressed { get; internal set; }
    }

    public class TouchPressControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        public override Vector2 ReadValue() => value;
    }

    public class Pointer
    {
        public Vector2Control position { get; } = new Vector2Control();
    }

    /// <summary>Position in pixels from the bottom-left of the screen.</summary>
    public class Mouse : Pointer
    {
        /// <summary>
        /// Mouse.current is never null in this stub, unlike the Input System, where it is null when
        /// no mouse is connected; its position and buttons change only when the host sets them.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
    }

    public class TouchControl
    {
        public TouchPressControl press { get; } = new TouchPressControl();
        public Vector2Control position { get; } = new Vector2Control();
    }

    public class Touchscreen : Pointer
    {
        // No touchscreen on the desktop.
        public static Touchscreen current => null;
        public TouchControl primaryTouch { get; } = new TouchControl();
    }
}
