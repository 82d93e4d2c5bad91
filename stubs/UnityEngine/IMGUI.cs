// Stands in for Unity's immediate-mode GUI (GUI, GUIUtility, Event, GUIStyle, GUISkin, GUIContent). Controls
// answer the host's mouse and key events with Unity's rules (MouseDown inside takes hotControl, MouseUp inside
// clicks), seen through GUI.matrix and open scroll views; each Repaint records what was drawn for UnityHost.Shown.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    /// <summary>IMGUI event kinds.</summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Used = 12, Ignore = 11 }

    /// <summary>Whether a control can take keyboard focus.</summary>
    public enum FocusType { Passive = 2 }

    /// <summary>Text alignment (kept only).</summary>
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft = 3, MiddleCenter, LowerLeft = 6, LowerRight = 8 }

    /// <summary>Text clipping (kept only).</summary>
    public enum TextClipping { Overflow }

    /// <summary>Texture scaling in DrawTexture (kept only).</summary>
    public enum ScaleMode { ScaleToFit = 2 }

    /// <summary>The event an OnGUI pass is handling.</summary>
    public sealed class Event
    {
        internal Vector2 Raw;

        /// <summary>The event being handled (null outside OnGUI).</summary>
        public static Event current { get; internal set; }
        /// <summary>Kind; Used once a control took it.</summary>
        public EventType type { get; set; }
        /// <summary>Mouse button (0 left).</summary>
        public int button { get; internal set; }
        /// <summary>1 for a click, 2 for a double click.</summary>
        public int clickCount { get; internal set; }
        // Key of a key event.
        internal KeyCode keyCode { get; set; }
        // Typed character of a key event.
        internal char character { get; set; }
        // Wheel movement.
        internal Vector2 delta { get; set; }

        /// <summary>Mouse position in the current GUI space (top-left origin, through GUI.matrix and scroll views).</summary>
        public Vector2 mousePosition => Imgui.Local(Raw, out _);

        /// <summary>Marks the event as taken.</summary>
        public void Use() => type = EventType.Used;

        /// <summary>The type as a control sees it: mouse events belong to the hot control while there is one.</summary>
        public EventType GetTypeForControl(int id)
        {
            bool mouse = type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag;
            if (mouse && GUIUtility.hotControl != 0 && GUIUtility.hotControl != id) return EventType.Ignore;
            if (!GUI.enabled && (mouse || type == EventType.KeyDown)) return EventType.Ignore;
            return type;
        }
    }

    /// <summary>Control ids, the hot and focused controls, the clipboard.</summary>
    public static class GUIUtility
    {
        /// <summary>The control holding the mouse (0 none).</summary>
        public static int hotControl { get; set; }
        /// <summary>The control with keyboard focus (0 none).</summary>
        public static int keyboardControl { get; set; }
        /// <summary>The clipboard.</summary>
        public static string systemCopyBuffer { get; set; } = "";

        /// <summary>The next id of this OnGUI pass; the same control gets the same id every pass.</summary>
        public static int GetControlID(int hint, FocusType focus) => Imgui.NextId();
    }

    /// <summary>Colours of a style state.</summary>
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    /// <summary>How a control's text looks (kept only).</summary>
    public class GUIStyle
    {
        internal GUIStyle() { }
        /// <summary>A copy of another style.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; wordWrap = other.wordWrap; clipping = other.clipping; fontSize = other.fontSize;
            fontStyle = other.fontStyle; normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    /// <summary>The styles of the built-in controls.</summary>
    public class GUISkin
    {
        /// <summary>Styles.</summary>
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
    }

    /// <summary>Content of a control; only the empty one is used.</summary>
    public class GUIContent
    {
        /// <summary>Empty content.</summary>
        public static GUIContent none => new GUIContent();
    }

    /// <summary>The IMGUI controls.</summary>
    public static class GUI
    {
        /// <summary>False makes the controls drawn after it inert.</summary>
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        /// <summary>Maps GUI space to the screen.</summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>Order among OnGUI scripts: lower gets input first.</summary>
        public static int depth { get; set; }
        /// <summary>The built-in styles.</summary>
        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>Draws text.</summary>
        public static void Label(Rect r, string text) => Imgui.Draw("label", text, r);
        /// <summary>Draws text in a style.</summary>
        public static void Label(Rect r, string text, GUIStyle style) => Imgui.Draw("label", text, r);
        /// <summary>Draws a box with a caption.</summary>
        public static void Box(Rect r, string text) => Imgui.Draw("box", text, r);
        /// <summary>Draws a box (the content is always empty).</summary>
        public static void Box(Rect r, GUIContent content) => Imgui.Draw("box", "", r);
        /// <summary>Draws a texture (nothing is recorded).</summary>
        public static void DrawTexture(Rect r, Texture image) { }
        /// <summary>Draws a texture (nothing is recorded).</summary>
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode) { }

        /// <summary>A button: true on the MouseUp that ends a press begun inside it.</summary>
        public static bool Button(Rect r, string text) => Imgui.Press(Imgui.NextId(), r, "button", text);

        /// <summary>A check box: flips on a click.</summary>
        public static bool Toggle(Rect r, bool value, string text) => Imgui.Press(Imgui.NextId(), r, value ? "toggle (on)" : "toggle", text) ? !value : value;

        /// <summary>A one-line text field of at most maxLength characters.</summary>
        public static string TextField(Rect r, string text, int maxLength) => Imgui.Text(r, text, maxLength, false);
        /// <summary>A one-line text field in a style.</summary>
        public static string TextField(Rect r, string text, GUIStyle style) => Imgui.Text(r, text, -1, false);
        /// <summary>A multi-line text area.</summary>
        public static string TextArea(Rect r, string text) => Imgui.Text(r, text, -1, true);

        /// <summary>Opens a scrolled, clipped area; the wheel over it scrolls.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect viewRect)
        {
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && Imgui.Hit(position))
            {
                scroll.y = Mathf.Clamp(scroll.y + e.delta.y * 20f, 0f, Mathf.Max(0f, viewRect.height - position.height));
                e.Use();
            }
            Imgui.Scrolls.Add((position, scroll + viewRect.position));
            return scroll;
        }

        /// <summary>Closes the last scroll view.</summary>
        public static void EndScrollView()
        {
            if (Imgui.Scrolls.Count > 0) Imgui.Scrolls.RemoveAt(Imgui.Scrolls.Count - 1);
        }

        /// <summary>Names the next control (for FocusControl).</summary>
        public static void SetNextControlName(string name) => Imgui.NextName = name;

        /// <summary>Gives keyboard focus to the named control.</summary>
        public static void FocusControl(string name)
        {
            if (Imgui.Names.TryGetValue(name ?? "", out int id)) GUIUtility.keyboardControl = id;
            else Imgui.PendingFocus = name;
        }
    }

    /// <summary>The IMGUI player: passes, ids, clipping and what the last Repaint drew.</summary>
    internal static class Imgui
    {
        internal static readonly List<Event> Queue = new List<Event>();
        internal static readonly List<(Rect Clip, Vector2 Offset)> Scrolls = new List<(Rect, Vector2)>();
        internal static readonly Dictionary<string, int> Names = new Dictionary<string, int>();
        internal static List<(string Kind, string Text, Rect Screen)> Drawn = new List<(string, string, Rect)>(), Building;
        internal static string NextName, PendingFocus;
        private static int _ids, _base, _nextGuiId;
        private static bool _focusTaken;

        internal static void Reset()
        {
            Queue.Clear(); Scrolls.Clear(); Names.Clear(); Drawn.Clear();
            Building = null; NextName = PendingFocus = null;
            GUIUtility.hotControl = GUIUtility.keyboardControl = 0;
            GUIUtility.systemCopyBuffer = "";
            _nextGuiId = 0;
        }

        internal static int NextId()
        {
            int id = _base + ++_ids;
            if (NextName != null) { Names[NextName] = id; if (PendingFocus == NextName) { GUIUtility.keyboardControl = id; PendingFocus = null; } NextName = null; }
            return id;
        }

        /// <summary>Queued events, then one Repaint, through every OnGUI in GUI.depth order.</summary>
        internal static void RunFrame()
        {
            var events = Queue.ToArray();
            Queue.Clear();
            foreach (var e in events) Dispatch(e);
            Building = new List<(string, string, Rect)>();
            Dispatch(new Event { type = EventType.Repaint, Raw = events.Length > 0 ? events[^1].Raw : UnityHost.GuiPointer });
            Drawn = Building;
            Building = null;
        }

        private static void Dispatch(Event e)
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in Engine.Objects.ToArray())
                if (go.activeInHierarchy)
                    foreach (var c in go._components)
                        if (c is MonoBehaviour b && b.enabled && !b._destroyed && Engine.Method(b.GetType(), "OnGUI") != null) list.Add(b);
            // OrderBy is stable: equal depths keep creation order.
            var sorted = list.OrderBy(b => b._guiDepth).ToList();
            bool down = e.type == EventType.MouseDown;
            _focusTaken = false;
            Event.current = e;
            foreach (var b in sorted)
            {
                if (b._destroyed || !b._go.activeInHierarchy) continue;
                if (b._guiId < 0) b._guiId = ++_nextGuiId;
                GUI.matrix = Matrix4x4.identity; GUI.enabled = true;
                GUI.color = GUI.backgroundColor = GUI.contentColor = Color.white;
                GUI.depth = b._guiDepth;
                Scrolls.Clear();
                _ids = 0; _base = b._guiId * 100000;
                Engine.Call(b, "OnGUI");
                b._guiDepth = GUI.depth;
            }
            Event.current = null;
            Scrolls.Clear();
            GUI.matrix = Matrix4x4.identity;
            // A click that no text field took clears keyboard focus, as in Unity.
            if (down && !_focusTaken) GUIUtility.keyboardControl = 0;
        }

        /// <summary>A screen point (top-left origin) in the current GUI space; inside is false when a scroll view clips it.</summary>
        internal static Vector2 Local(Vector2 raw, out bool inside)
        {
            Vector2 p = GUI.matrix.inverse.MultiplyPoint3x4(raw);
            inside = true;
            foreach (var s in Scrolls)
            {
                inside &= s.Clip.Contains(p);
                p = p - s.Clip.position + s.Offset;
            }
            return p;
        }

        internal static bool Hit(Rect r) => Event.current != null && r.Contains(Local(Event.current.Raw, out bool inside)) && inside;

        private static Vector2 ToScreen(Vector2 p)
        {
            for (int i = Scrolls.Count - 1; i >= 0; i--) p = p - Scrolls[i].Offset + Scrolls[i].Clip.position;
            return GUI.matrix.MultiplyPoint3x4(p);
        }

        /// <summary>Records a drawn control during Repaint, in screen pixels (top-left origin); clipped ones are left out.</summary>
        internal static void Draw(string kind, string text, Rect r)
        {
            if (Building == null || Event.current == null || Event.current.type != EventType.Repaint) return;
            Vector2 c = r.center;
            for (int i = Scrolls.Count - 1; i >= 0; i--)
            {
                c = c - Scrolls[i].Offset + Scrolls[i].Clip.position;
                if (!Scrolls[i].Clip.Contains(c)) return;
            }
            Vector2 a = ToScreen(r.position), b = ToScreen(new Vector2(r.xMax, r.yMax));
            Building.Add((kind, text ?? "", new Rect(a.x, a.y, b.x - a.x, b.y - a.y)));
        }

        /// <summary>Unity's button rule: MouseDown inside takes hotControl; the MouseUp that releases it clicks if inside.</summary>
        internal static bool Press(int id, Rect r, string kind, string text)
        {
            var e = Event.current;
            if (e == null) return false;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (Hit(r)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return Hit(r);
                    }
                    break;
                case EventType.Repaint:
                    Draw(kind + (GUI.enabled ? "" : " (disabled)"), text, r);
                    break;
            }
            return false;
        }

        /// <summary>A text control: focus by MouseDown inside; typed characters and backspace edit the focused one.</summary>
        internal static string Text(Rect r, string text, int max, bool multiline)
        {
            text ??= "";
            int id = NextId();
            var e = Event.current;
            if (e == null) return text;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (Hit(r)) { GUIUtility.keyboardControl = id; _focusTaken = true; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (GUIUtility.keyboardControl != id) break;
                    if (e.keyCode == KeyCode.Backspace)
                    {
                        if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                        e.Use();
                    }
                    else if (e.character != '\0' && (e.character != '\n' || multiline))
                    {
                        if (max <= 0 || text.Length < max) text += e.character;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    Draw((multiline ? "textarea" : "textfield") + (GUIUtility.keyboardControl == id ? " (focused)" : ""), text, r);
                    break;
            }
            return text;
        }

        internal static string Format((string Kind, string Text, Rect Screen) d)
        {
            static string F(float f) => Math.Round(f).ToString(CultureInfo.InvariantCulture);
            return d.Kind + " '" + d.Text + "' @(" + F(d.Screen.x) + "," + F(d.Screen.y) + "," + F(d.Screen.width) + "," + F(d.Screen.height) + ")";
        }
    }
}
