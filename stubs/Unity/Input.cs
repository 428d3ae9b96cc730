// Stand-in for Unity's Input System (UnityEngine.InputSystem) and immediate-mode GUI (UnityEngine):
// keys and the mouse are state that the host sets (Keyboard.current.Press, Mouse.current.leftButton.Press,
// Mouse.current.scroll.Set); a key pressed before a frame reads wasPressedThisFrame during that frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputDevice { }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; set; } = new Keyboard();
        private readonly Dictionary<Key, Controls.KeyControl> keys = new Dictionary<Key, Controls.KeyControl>();

        public Controls.KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var k)) keys[key] = k = new Controls.KeyControl(key);
                return k;
            }
        }

        /// <summary>Stand-in's own call: holds the key down from the next frame on.</summary>
        public void Press(Key key) => this[key].Press();
        /// <summary>Stand-in's own call: lets the key go.</summary>
        public void Release(Key key) => this[key].Release();
        /// <summary>Stand-in's own call: lets every key go.</summary>
        public void ReleaseAll() { foreach (var k in keys.Values) k.Release(); }

        public Controls.KeyControl enterKey => this[Key.Enter];
        public Controls.KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public Controls.KeyControl backspaceKey => this[Key.Backspace];
        public Controls.KeyControl escapeKey => this[Key.Escape];
        public Controls.KeyControl spaceKey => this[Key.Space];
        public Controls.KeyControl leftShiftKey => this[Key.LeftShift];
        public Controls.KeyControl rightShiftKey => this[Key.RightShift];
        public Controls.KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public Controls.KeyControl rightCtrlKey => this[Key.RightCtrl];
        public Controls.KeyControl tabKey => this[Key.Tab];
        public Controls.KeyControl leftArrowKey => this[Key.LeftArrow];
        public Controls.KeyControl rightArrowKey => this[Key.RightArrow];
        public Controls.KeyControl aKey => this[Key.A];
        public Controls.KeyControl dKey => this[Key.D];
        public Controls.KeyControl eKey => this[Key.E];
        public Controls.KeyControl fKey => this[Key.F];
        public Controls.KeyControl qKey => this[Key.Q];
        public Controls.KeyControl rKey => this[Key.R];
        public Controls.KeyControl sKey => this[Key.S];
        public Controls.KeyControl wKey => this[Key.W];
        /// <summary>
        /// shiftKey and ctrlKey make a new control on each read that is driven only by isPressed,
        /// so their wasPressedThisFrame and wasReleasedThisFrame are always false, unlike Unity,
        /// where these combined keys report presses and releases too.
        /// </summary>
        public Controls.ButtonControl shiftKey => new Controls.ButtonControl(() => leftShiftKey.isPressed || rightShiftKey.isPressed);
        public Controls.ButtonControl ctrlKey => new Controls.ButtonControl(() => leftCtrlKey.isPressed || rightCtrlKey.isPressed);
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; set; } = new Mouse();
        public Controls.Vector2Control position { get; } = new Controls.Vector2Control();
        public Controls.Vector2Control delta { get; } = new Controls.Vector2Control();
        public Controls.Vector2Control scroll { get; } = new Controls.Vector2Control();
        public Controls.ButtonControl leftButton { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl rightButton { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl middleButton { get; } = new Controls.ButtonControl();
    }

    public abstract class InputControl { }
    public abstract class InputControl<T> : InputControl where T : struct { public abstract T ReadValue(); }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        private readonly Func<bool> held;
        private bool down;
        private int pressedFrame = -1, releasedFrame = -1;
        public ButtonControl() { }
        internal ButtonControl(Func<bool> held) { this.held = held; }
        /// <summary>Stand-in's own call: holds the button down from the next frame on.</summary>
        public void Press() { if (!down) pressedFrame = Time.frameCount + 1; down = true; }
        /// <summary>Stand-in's own call: lets the button go.</summary>
        public void Release() { if (down) releasedFrame = Time.frameCount + 1; down = false; }
        /// <summary>Stand-in's own call: a click that reads as pressed during the next frame.</summary>
        public void Click() { pressedFrame = Time.frameCount + 1; releasedFrame = Time.frameCount + 2; }
        public bool isPressed => held != null ? held() : down;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;
        public override float ReadValue() => isPressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key key) { keyCode = key; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        private Vector2 value;
        /// <summary>Stand-in's own call: where the pointer is.</summary>
        public void Set(Vector2 v) => value = v;
        public override Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}

namespace UnityEngine
{
    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, KeypadEnter = 271 }
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type;
        public KeyCode keyCode;
        public char character;
        public Vector2 mousePosition;
        public void Use() => type = EventType.Used;
    }

    public sealed class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyleState { public Color textColor = Color.white; public Texture2D background; }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only font size, alignment, wrapping, rich text, the normal state and padding;
        /// fontStyle, hover and focused keep their defaults, unlike Unity, which copies the whole
        /// style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), focused = new GUIStyleState();
        public RectOffset padding = new RectOffset();
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class GUISkin
    {
        public GUIStyle box = new GUIStyle(), label = new GUIStyle(), textField = new GUIStyle(), button = new GUIStyle();
    }

    /// <summary>Immediate-mode GUI: nothing is drawn; a text field hands back the text the host typed.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        private static string next, focused;
        /// <summary>Stand-in's own: the text a host types into the focused text field.</summary>
        public static string Typed;
        public static void Box(Rect r, GUIContent c, GUIStyle s) { }
        public static void Box(Rect r, string text) { }
        public static void Label(Rect r, string text) { }
        public static void Label(Rect r, string text, GUIStyle s) { }
        /// <summary>
        /// Always false here, so no button ever reports a click, unlike Unity, which returns true
        /// when it is clicked.
        /// </summary>
        public static bool Button(Rect r, string text) => false;
        public static void DrawTexture(Rect r, Texture t) { }
        public static void SetNextControlName(string name) => next = name;
        public static void FocusControl(string name) => focused = name;
        public static string GetNameOfFocusedControl() => focused ?? "";
        public static string TextField(Rect r, string text, int maxLength, GUIStyle s)
        {
            string name = next; next = null;
            if (Typed != null && name == focused) { text = Typed; Typed = null; }
            return text != null && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c)
        {
            Color32 c32 = c;
            return $"{c32.r:X2}{c32.g:X2}{c32.b:X2}";
        }
        public static string ToHtmlStringRGBA(Color c)
        {
            Color32 c32 = c;
            return $"{c32.r:X2}{c32.g:X2}{c32.b:X2}{c32.a:X2}";
        }
        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = Color.white;
            if (string.IsNullOrEmpty(s)) return false;
            if (s[0] == '#') s = s.Substring(1);
            // Only six or eight hex digits parse here, unlike Unity, which also takes three- or
            // four-digit forms and colour names such as red.
            if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out uint v)) return false;
            if (s.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
