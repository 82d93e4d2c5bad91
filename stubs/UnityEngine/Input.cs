// Stands in for Unity's two input APIs, the legacy UnityEngine.Input and the Input System (Keyboard.current,
// Mouse.current, Touchscreen.current). Both read one state that UnityHost sets between frames.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The keys src names (Unity's values).</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Return = 13, Escape = 27, Space = 32, Minus = 45, Equals = 61,
        A = 97, D = 100, F = 102, G = 103, K = 107, M = 109, R = 114, S = 115, W = 119, Y = 121, Z = 122,
        KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F8 = 289, F9 = 290,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightCommand = 309, LeftCommand = 310,
    }

    /// <summary>Where a touch is in its life.</summary>
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    /// <summary>One finger on the screen.</summary>
    public struct Touch
    {
        /// <summary>Stable id while the finger is down.</summary>
        public int fingerId { get; set; }
        /// <summary>Pixels from the bottom left.</summary>
        public Vector2 position { get; set; }
        /// <summary>Phase this frame.</summary>
        public TouchPhase phase { get; set; }
    }

    /// <summary>The legacy input API, read from the host-set state.</summary>
    public static class Input
    {
        /// <summary>Kept only (touches never make mouse events here).</summary>
        public static bool simulateMouseWithTouches { get; set; } = true;
        /// <summary>Held now.</summary>
        public static bool GetKey(KeyCode key) => InputState.Held.Contains(key);
        /// <summary>Pressed this frame.</summary>
        public static bool GetKeyDown(KeyCode key) => InputState.Down.Contains(key);
        /// <summary>Mouse button pressed this frame.</summary>
        public static bool GetMouseButtonDown(int b) => InputState.Mouse[b, 1];
        /// <summary>Pointer in pixels from the bottom left.</summary>
        public static Vector3 mousePosition => InputState.Pointer;
        /// <summary>Fingers down this frame.</summary>
        public static int touchCount => InputState.Touches.Count;
        /// <summary>A finger by index.</summary>
        public static Touch GetTouch(int index) => InputState.Touches[index];
    }

    /// <summary>The one input state both APIs read; UnityHost fills it at the start of each frame.</summary>
    internal static class InputState
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();
        // [button, 0 held / 1 down this frame / 2 up this frame]
        internal static bool[,] Mouse = new bool[3, 3];
        internal static Vector2 Pointer, Scroll;
        internal static readonly List<Touch> Touches = new List<Touch>();
        internal static bool TouchSeen;

        internal static void Reset()
        {
            Held.Clear(); Down.Clear(); Up.Clear();
            Mouse = new bool[3, 3];
            Pointer = Scroll = Vector2.zero;
            Touches.Clear();
            TouchSeen = false;
        }

        internal static void Key(KeyCode k, bool down)
        {
            if (down && Held.Add(k)) Down.Add(k);
            else if (!down && Held.Remove(k)) Up.Add(k);
        }

        internal static void Button(int b, bool down)
        {
            if (down && !Mouse[b, 0]) Mouse[b, 1] = true;
            if (!down && Mouse[b, 0]) Mouse[b, 2] = true;
            Mouse[b, 0] = down;
        }

        internal static void SetTouch(int id, Vector2 p, TouchPhase phase)
        {
            TouchSeen = true;
            int i = Touches.FindIndex(t => t.fingerId == id);
            var touch = new Touch { fingerId = id, position = p, phase = phase };
            if (i < 0) Touches.Add(touch); else Touches[i] = touch;
        }

        /// <summary>End of frame: one-frame flags clear, lifted fingers go, new ones become stationary.</summary>
        internal static void EndFrame()
        {
            Down.Clear(); Up.Clear();
            for (int b = 0; b < 3; b++) Mouse[b, 1] = Mouse[b, 2] = false;
            Scroll = Vector2.zero;
            Touches.RemoveAll(t => t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled);
            for (int i = 0; i < Touches.Count; i++) { var t = Touches[i]; t.phase = TouchPhase.Stationary; Touches[i] = t; }
        }
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    /// <summary>Input System touch phases.</summary>
    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    /// <summary>The keyboard, read from the host-set keys; always present.</summary>
    public class Keyboard
    {
        private static readonly Keyboard _current = new Keyboard();

        /// <summary>The keyboard.</summary>
        public static Keyboard current => _current;

        /// <summary>Keys the editor polls.</summary>
        public KeyControl leftCtrlKey { get; } = new KeyControl(KeyCode.LeftControl);
        public KeyControl rightCtrlKey { get; } = new KeyControl(KeyCode.RightControl);
        public KeyControl leftCommandKey { get; } = new KeyControl(KeyCode.LeftCommand);
        public KeyControl rightCommandKey { get; } = new KeyControl(KeyCode.RightCommand);
        public KeyControl leftShiftKey { get; } = new KeyControl(KeyCode.LeftShift);
        public KeyControl rightShiftKey { get; } = new KeyControl(KeyCode.RightShift);
        public KeyControl zKey { get; } = new KeyControl(KeyCode.Z);
        public KeyControl yKey { get; } = new KeyControl(KeyCode.Y);
        public KeyControl fKey { get; } = new KeyControl(KeyCode.F);
        public KeyControl gKey { get; } = new KeyControl(KeyCode.G);
        public KeyControl kKey { get; } = new KeyControl(KeyCode.K);
        public KeyControl mKey { get; } = new KeyControl(KeyCode.M);
        public KeyControl rKey { get; } = new KeyControl(KeyCode.R);
        public KeyControl equalsKey { get; } = new KeyControl(KeyCode.Equals);
        public KeyControl minusKey { get; } = new KeyControl(KeyCode.Minus);
        public KeyControl numpadPlusKey { get; } = new KeyControl(KeyCode.KeypadPlus);
        public KeyControl numpadMinusKey { get; } = new KeyControl(KeyCode.KeypadMinus);
        public KeyControl leftArrowKey { get; } = new KeyControl(KeyCode.LeftArrow);
        public KeyControl rightArrowKey { get; } = new KeyControl(KeyCode.RightArrow);
        public KeyControl upArrowKey { get; } = new KeyControl(KeyCode.UpArrow);
        public KeyControl downArrowKey { get; } = new KeyControl(KeyCode.DownArrow);
    }

    /// <summary>The mouse, read from the host-set pointer and buttons; always present.</summary>
    public class Mouse
    {
        private static readonly Mouse _current = new Mouse();

        /// <summary>The mouse.</summary>
        public static Mouse current => _current;
        /// <summary>Buttons.</summary>
        public ButtonControl leftButton { get; } = new ButtonControl(0);
        public ButtonControl rightButton { get; } = new ButtonControl(1);
        public ButtonControl middleButton { get; } = new ButtonControl(2);
        /// <summary>Pixels from the bottom left.</summary>
        public Vector2Control position { get; } = new Vector2Control(() => InputState.Pointer);
        /// <summary>Wheel this frame.</summary>
        public Vector2Control scroll { get; } = new Vector2Control(() => InputState.Scroll);
    }

    /// <summary>The touch screen: null until the host has sent a touch (a desktop has none).</summary>
    public class Touchscreen
    {
        private static readonly Touchscreen _current = new Touchscreen();

        /// <summary>The touch screen, or null when no touch was ever made.</summary>
        public static Touchscreen current => InputState.TouchSeen ? _current : null;

        /// <summary>Ten touch slots; unused ones read phase None.</summary>
        public IReadOnlyList<TouchControl> touches { get; } = new TouchControl[]
        {
            new TouchControl(0), new TouchControl(1), new TouchControl(2), new TouchControl(3), new TouchControl(4),
            new TouchControl(5), new TouchControl(6), new TouchControl(7), new TouchControl(8), new TouchControl(9),
        };
    }
}

namespace UnityEngine.InputSystem.Controls
{
    using System;

    /// <summary>A control whose value is read.</summary>
    public class InputControl<T>
    {
        private readonly Func<T> _read;
        internal InputControl(Func<T> read) { _read = read; }
        /// <summary>The value now.</summary>
        public T ReadValue() => _read();
    }

    /// <summary>A 2D value (position, scroll).</summary>
    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control(Func<Vector2> read) : base(read) { }
    }

    /// <summary>An integer value.</summary>
    public class IntegerControl : InputControl<int>
    {
        internal IntegerControl(Func<int> read) : base(read) { }
    }

    /// <summary>A touch phase value.</summary>
    public class TouchPhaseControl : InputControl<TouchPhase>
    {
        internal TouchPhaseControl(Func<TouchPhase> read) : base(read) { }
    }

    /// <summary>A mouse button (0 left, 1 right, 2 middle).</summary>
    public class ButtonControl
    {
        private readonly int _b;
        internal ButtonControl(int button) { _b = button; }
        /// <summary>Held now.</summary>
        public virtual bool isPressed => InputState.Mouse[_b, 0];
        /// <summary>Pressed this frame.</summary>
        public virtual bool wasPressedThisFrame => InputState.Mouse[_b, 1];
        /// <summary>Released this frame.</summary>
        public virtual bool wasReleasedThisFrame => InputState.Mouse[_b, 2];
    }

    /// <summary>A keyboard key.</summary>
    public class KeyControl : ButtonControl
    {
        private readonly KeyCode _k;
        internal KeyControl(KeyCode key) : base(0) { _k = key; }
        /// <summary>Held now.</summary>
        public override bool isPressed => InputState.Held.Contains(_k);
        /// <summary>Pressed this frame.</summary>
        public override bool wasPressedThisFrame => InputState.Down.Contains(_k);
        /// <summary>Released this frame.</summary>
        public override bool wasReleasedThisFrame => InputState.Up.Contains(_k);
    }

    /// <summary>One touch slot, mapped from the legacy touch with the same index.</summary>
    public class TouchControl
    {
        internal TouchControl(int slot)
        {
            Func<Touch?> t = () => slot < InputState.Touches.Count ? InputState.Touches[slot] : (Touch?)null;
            position = new Vector2Control(() => t()?.position ?? Vector2.zero);
            touchId = new IntegerControl(() => t()?.fingerId ?? 0);
            phase = new TouchPhaseControl(() => t() is Touch x ? (TouchPhase)Enum.Parse(typeof(TouchPhase), x.phase.ToString()) : TouchPhase.None);
        }

        /// <summary>Pixels from the bottom left.</summary>
        public Vector2Control position { get; }
        /// <summary>The finger's id.</summary>
        public IntegerControl touchId { get; }
        /// <summary>The phase.</summary>
        public TouchPhaseControl phase { get; }
    }
}
