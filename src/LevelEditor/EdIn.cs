/*
 * Reads keyboard, mouse and touchscreen state from the Input System's current devices and returns
 * it through static queries shaped like the older polling API. Each query looks up its control
 * afresh, so a missing device yields false, zero or an empty list instead of an exception. Fingers
 * hands back the same shared list on every call.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Maui.LevelEditor {
/// <summary>New-Input-System <-> Input façade with the old UnityEngine.Input-style call signatures.
/// Mouse buttons map 0=left,1=right,2=middle.
/// Keyboard is mapped for every key the editor polls.</summary>
internal static class EdIn {
    /// <summary>
    /// Returns null when no keyboard is attached or the KeyCode is not in the switch, and Key and
    /// KeyDown then report not pressed.
    /// </summary>
    private static KeyControl Ctl(KeyCode k) {
        var kb = Keyboard.current; if (kb == null) return null;
        switch (k) {
            case KeyCode.LeftControl: return kb.leftCtrlKey;   case KeyCode.RightControl: return kb.rightCtrlKey;
            case KeyCode.LeftCommand: return kb.leftCommandKey; case KeyCode.RightCommand: return kb.rightCommandKey;
            case KeyCode.LeftShift: return kb.leftShiftKey;    case KeyCode.RightShift: return kb.rightShiftKey;
            case KeyCode.Z: return kb.zKey; case KeyCode.Y: return kb.yKey; case KeyCode.F: return kb.fKey;
            case KeyCode.Equals: return kb.equalsKey; case KeyCode.Minus: return kb.minusKey;
            case KeyCode.KeypadPlus: return kb.numpadPlusKey; case KeyCode.KeypadMinus: return kb.numpadMinusKey;
            case KeyCode.LeftArrow: return kb.leftArrowKey;  case KeyCode.RightArrow: return kb.rightArrowKey;
            case KeyCode.UpArrow: return kb.upArrowKey;      case KeyCode.DownArrow: return kb.downArrowKey;
            case KeyCode.G: return kb.gKey; case KeyCode.K: return kb.kKey; case KeyCode.M: return kb.mKey; case KeyCode.R: return kb.rKey;
            default: return null; // unmapped
        }
    }
    public static bool Key(KeyCode k)     { var c = Ctl(k); return c != null && c.isPressed; }
    /// <summary>
    /// True only on the frame the key went down, while Key stays true as long as it is held.
    /// </summary>
    public static bool KeyDown(KeyCode k) { var c = Ctl(k); return c != null && c.wasPressedThisFrame; }

    /// <summary>
    /// Any index other than 0 or 1, including negatives, falls through to the middle button.
    /// </summary>
    private static ButtonControl Btn(int b) { var m = Mouse.current; if (m == null) return null; return b == 1 ? m.rightButton : b == 0 ? m.leftButton : m.middleButton; }
    public static Vector2 MousePos => Mouse.current == null ? Vector2.zero : Mouse.current.position.ReadValue();
    /// <summary>
    /// Keeps only the scroll direction: a delta of 120 gives 1, -0.5 gives -1, and any magnitude
    /// under 0.01 gives 0.
    /// </summary>
    public static float   Wheel    { get { if (Mouse.current == null) return 0f; var s = Mouse.current.scroll.ReadValue().y; return Mathf.Abs(s) < 0.01f ? 0f : Mathf.Sign(s); } }
    public static bool    MouseHeld(int b) { var c = Btn(b); return c != null && c.isPressed; }
    public static bool    MouseDown(int b) { var c = Btn(b); return c != null && c.wasPressedThisFrame; }
    public static bool    MouseUp(int b)   { var c = Btn(b); return c != null && c.wasReleasedThisFrame; }

    public struct Finger { public Vector2 position; public int id; public int phase; } // old API: TouchPhase.{Began=0,Moved=1,Ended=2}
    public static bool TouchSupported => Touchscreen.current != null;
    /// <summary>
    /// Cleared at the start of each Fingers call, so a list kept from an earlier call is
    /// overwritten.
    /// </summary>
    private static readonly List<Finger> _fingers = new List<Finger>();
    /// <summary>All currently-active touches.</summary>
    public static List<Finger> Fingers() {
        _fingers.Clear();
        var ts = Touchscreen.current; if (ts == null) return _fingers;
        for (int i = 0; i < ts.touches.Count; i++) {
            var t = ts.touches[i];
            var ph = t.phase.ReadValue();
            // Slots with phase None hold no active touch.
            if (ph == UnityEngine.InputSystem.TouchPhase.None) continue;
            // Began maps to 0, Ended and Canceled to 2, and every other phase, Stationary
            // included, to 1.
            int legacy = ph == UnityEngine.InputSystem.TouchPhase.Began ? 0 : (ph == UnityEngine.InputSystem.TouchPhase.Ended || ph == UnityEngine.InputSystem.TouchPhase.Canceled ? 2 : 1);
            _fingers.Add(new Finger { position = t.position.ReadValue(), id = t.touchId.ReadValue(), phase = legacy });
        }
        return _fingers;
    }
}
}
