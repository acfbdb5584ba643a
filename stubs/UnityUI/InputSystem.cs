// Stand-in for Unity's Input System (the host is not on this machine): only what the plugin uses, plus the host's key and mouse feed.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputDevice
    {
        public bool enabled { get; internal set; } = true;
        public string name { get; protected set; }
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        /// <summary>
        /// Always the same instance and never null, unlike Unity, where Keyboard.current is null
        /// when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>
        /// Fires only for characters given to HostType, during HostNextFrame, not for real typing.
        /// </summary>
        public event Action<char> onTextInput;

        private Keyboard()
        {
            name = "Keyboard";
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) keys[k] = new KeyControl(this, k);
            ctrlKey = new ButtonControl(this, "ctrl", "Ctrl", keys[Key.LeftCtrl], keys[Key.RightCtrl]);
            var all = new List<ButtonControl>(keys.Values);
            anyKey = new ButtonControl(this, "anyKey", "Any Key", all.ToArray());
        }

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var control)) throw new ArgumentOutOfRangeException(nameof(key));
                return control;
            }
        }

        public ButtonControl anyKey { get; }
        public ButtonControl ctrlKey { get; }
        public KeyControl backspaceKey => keys[Key.Backspace];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl numpadEnterKey => keys[Key.NumpadEnter];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl eKey => keys[Key.E];
        public KeyControl fKey => keys[Key.F];
        public KeyControl hKey => keys[Key.H];
        public KeyControl qKey => keys[Key.Q];
        public KeyControl rKey => keys[Key.R];
        public KeyControl tKey => keys[Key.T];
        public KeyControl vKey => keys[Key.V];
        public KeyControl f8Key => keys[Key.F8];

        internal void Type(char c) => onTextInput?.Invoke(c);
    }

    public class Mouse : InputDevice
    {
        /// <summary>
        /// Never null, and position and delta change only through HostMoveMouse and HostNextFrame,
        /// not from a real mouse.
        /// </summary>
        public static Mouse current { get; } = new Mouse();

        private Mouse()
        {
            name = "Mouse";
            position = new Vector2Control(this, "position");
            delta = new Vector2Control(this, "delta");
            leftButton = new ButtonControl(this, "leftButton", "Left Button");
            rightButton = new ButtonControl(this, "rightButton", "Right Button");
            middleButton = new ButtonControl(this, "middleButton", "Middle Button");
            backButton = new ButtonControl(this, "backButton", "Back");
            forwardButton = new ButtonControl(this, "forwardButton", "Forward");
        }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl backButton { get; }
        public ButtonControl forwardButton { get; }

        internal ButtonControl Button(int index)
        {
            switch (index)
            {
                case 0: return leftButton;
                case 1: return rightButton;
                case 2: return middleButton;
                case 3: return backButton;
                case 4: return forwardButton;
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }

    public class InputAction
    {
        private readonly List<ButtonControl> controls = new List<ButtonControl>();
        private Vector2 vector;

        public InputAction(string name = null) { this.name = name ?? ""; }

        public string name { get; }
        public bool enabled { get; private set; }
        public void Enable() { enabled = true; }
        public void Disable() { enabled = false; }

        public void HostBind(ButtonControl control) { if (control != null) controls.Add(control); }
        public void HostSetValue(Vector2 value) { vector = value; }

        // A 2D vector from four buttons (up, down, left, right), as a 2D Vector composite binding gives it.
        private readonly List<ButtonControl[]> composites = new List<ButtonControl[]>();
        public void HostBindComposite(ButtonControl up, ButtonControl down, ButtonControl left, ButtonControl right)
        {
            var parts = new[] { up, down, left, right };
            composites.Add(parts);
            controls.AddRange(parts);
        }

        private Vector2 Composite()
        {
            var v = Vector2.zero;
            foreach (var c in composites)
                v += new Vector2((c[3].isPressed ? 1f : 0f) - (c[2].isPressed ? 1f : 0f), (c[0].isPressed ? 1f : 0f) - (c[1].isPressed ? 1f : 0f));
            return v.sqrMagnitude > 1f ? v.normalized : v;
        }

        public bool triggered => WasPressedThisFrame();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool IsPressed()
        {
            if (!enabled) return false;
            foreach (var c in controls) if (c.isPressed) return true;
            return false;
        }

        public bool WasPressedThisFrame()
        {
            if (!enabled) return false;
            foreach (var c in controls) if (c.wasPressedThisFrame) return true;
            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool WasReleasedThisFrame()
        {
            if (!enabled) return false;
            foreach (var c in controls) if (c.wasReleasedThisFrame) return true;
            return false;
        }

        /// <summary>
        /// Reads only the HostSetValue vector and HostBind buttons, since this action has no
        /// binding paths as Unity's do; a float is 1 while any bound button is held, else the
        /// vector's length.
        /// </summary>
        public T ReadValue<T>() where T : struct
        {
            object v;
            if (!enabled) v = default(T);
            else if (typeof(T) == typeof(Vector2)) v = vector + Composite();
            else if (typeof(T) == typeof(float)) v = IsPressed() ? 1f : vector.magnitude;
            else if (typeof(T) == typeof(bool)) v = IsPressed();
            else v = default(T);
            return (T)v;
        }
    }

    public static class InputSystem
    {
        private static readonly List<InputDevice> all = new List<InputDevice> { Keyboard.current, Mouse.current };
        private static readonly List<(ButtonControl control, bool down, bool tap)> queued = new List<(ButtonControl, bool, bool)>();
        private static readonly List<ButtonControl> taps = new List<ButtonControl>();
        private static readonly List<char> typed = new List<char>();
        private static Vector2 mouseTo;
        private static bool mouseMoved;

        /// <summary>
        /// wasPressedThisFrame and wasReleasedThisFrame compare against this counter, which only
        /// HostNextFrame advances, whereas Unity advances with its own update cycle.
        /// </summary>
        internal static int frame;

        public static IReadOnlyList<InputDevice> devices => all;

        public static void HostPress(Key key) => queued.Add((Keyboard.current[key], true, true));
        public static void HostHold(Key key, bool down) => queued.Add((Keyboard.current[key], down, false));
        public static void HostPressMouse(int button) => queued.Add((Mouse.current.Button(button), true, true));
        public static void HostHoldMouse(int button, bool down) => queued.Add((Mouse.current.Button(button), down, false));
        public static void HostMoveMouse(Vector2 position) { mouseTo = position; mouseMoved = true; }
        public static void HostType(string text) { if (text != null) typed.AddRange(text); }

        public static void HostNextFrame()
        {
            frame++;
            var mouse = Mouse.current;
            mouse.delta.value = mouseMoved ? mouseTo - mouse.position.value : Vector2.zero;
            if (mouseMoved) mouse.position.value = mouseTo;
            mouseMoved = false;
            var released = new List<ButtonControl>(taps);
            foreach (var c in taps) c.Set(false, frame);
            taps.Clear();
            var later = new List<(ButtonControl, bool, bool)>();
            foreach (var q in queued)
            {
                if (q.down && released.Contains(q.control)) { later.Add(q); continue; }
                q.control.Set(q.down, frame);
                if (q.tap) taps.Add(q.control);
            }
            queued.Clear();
            queued.AddRange(later);
            var chars = typed.ToArray();
            typed.Clear();
            foreach (var ch in chars) Keyboard.current.Type(ch);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl
    {
        protected InputControl(InputDevice device, string name, string displayName)
        {
            this.device = device; this.name = name; this.displayName = displayName ?? name;
        }

        public InputDevice device { get; }
        public string name { get; }
        public string displayName { get; }
    }

    public class ButtonControl : InputControl
    {
        private readonly ButtonControl[] parts;
        private bool down;
        internal int pressedFrame;
        internal int releasedFrame;

        public ButtonControl(InputDevice device, string name, string displayName, params ButtonControl[] parts) : base(device, name, displayName)
        {
            this.parts = parts ?? Array.Empty<ButtonControl>();
        }

        internal void Set(bool value, int frame)
        {
            if (value == down) return;
            down = value;
            if (value) pressedFrame = frame; else releasedFrame = frame;
        }

        public bool isPressed
        {
            get
            {
                if (parts.Length == 0) return down;
                foreach (var p in parts) if (p.isPressed) return true;
                return false;
            }
        }

        public bool wasPressedThisFrame
        {
            get
            {
                if (parts.Length == 0) return down && pressedFrame == InputSystem.frame;
                foreach (var p in parts) if (p.wasPressedThisFrame) return true;
                return false;
            }
        }

        public bool wasReleasedThisFrame
        {
            get
            {
                if (parts.Length == 0) return !down && releasedFrame == InputSystem.frame;
                if (isPressed) return false;
                foreach (var p in parts) if (p.wasReleasedThisFrame) return true;
                return false;
            }
        }

        public float ReadValue() => isPressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Keyboard keyboard, Key key) : base(keyboard, key.ToString(), Display(key)) { keyCode = key; }

        public Key keyCode { get; }

        /// <summary>
        /// The display name is the enum name with Digit cut off, so Digit5 gives "5" and LeftShift
        /// stays "LeftShift", not the layout-based name Unity reports.
        /// </summary>
        private static string Display(Key key)
        {
            var s = key.ToString();
            return s.StartsWith("Digit", StringComparison.Ordinal) ? s.Substring(5) : s;
        }
    }

    public class Vector2Control : InputControl
    {
        internal Vector2 value;
        public Vector2Control(InputDevice device, string name) : base(device, name, name) { }
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// An empty module: it passes no input to UI handlers, unlike Unity's, which turns pointer and
    /// navigation input into UI events.
    /// </summary>
    public class InputSystemUIInputModule : global::UnityEngine.EventSystems.BaseInputModule { }
}
