// Not Unity API: the host's handle on this stand-in for the Unity engine. A host (the console program, the tests)
// plays Unity's part through it: screen, data paths, build scenes, frames, input, and what the last frame showed.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Drives the stand-in engine: world setup, the player loop, input, and what is on screen.</summary>
    public static class UnityHost
    {
        private static readonly List<Action> _pending = new List<Action>(), _afterFrame = new List<Action>();
        private static Vector2 _pointer;
        private static readonly bool[] _buttons = new bool[3];
        private static float _lastDownTime = -1f;
        private static Vector2 _lastDownAt;
        private static int _clicks;

        /// <summary>True while Step runs a frame (scene loads wait for its end).</summary>
        internal static bool InFrame { get; private set; }
        /// <summary>The pointer in IMGUI screen space (top-left origin).</summary>
        internal static Vector2 GuiPointer => new Vector2(_pointer.x, Screen.height - _pointer.y);

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>Every Debug.Log/LogWarning/LogError line.</summary>
        public static List<string> Log { get; } = new List<string>();
        /// <summary>When true, an exception in a script method is rethrown to the host after being logged
        /// (Unity only logs it and goes on, which is the default).</summary>
        public static bool ThrowExceptions { get; set; }

        /// <summary>A fresh world: no objects or scenes, input and time and GUI state cleared.</summary>
        public static void Reset()
        {
            InFrame = false;
            foreach (var go in Engine.Objects.ToArray()) if (go.transform._parent == null) Engine.DestroyNow(go);
            Engine.Objects.Clear(); Engine.DestroyQueue.Clear(); Engine.Coroutines.Clear();
            Engine.DontDestroyScene = default;
            SceneManager.Reset();
            Resources.Cache.Clear();
            InputState.Reset();
            Imgui.Reset();
            _pending.Clear(); _afterFrame.Clear();
            _pointer = Vector2.zero;
            Array.Clear(_buttons);
            _lastDownTime = -1f; _clicks = 0;
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = 0f;
            Time.timeScale = 1f; Time.frameCount = 0;
            GUI.depth = 0; GUI.enabled = true; GUI.matrix = Matrix4x4.identity; GUI.skin = new GUISkin();
            QuitRequested = false;
            Log.Clear();
        }

        /// <summary>Sets Screen.width and Screen.height.</summary>
        public static void SetScreen(int width, int height) { Screen.width = width; Screen.height = height; }

        /// <summary>Sets Application.persistentDataPath and dataPath (Resources are under dataPath/Resources).</summary>
        public static void SetDataPaths(string persistentDataPath, string dataPath)
        {
            Application.persistentDataPath = persistentDataPath;
            Application.dataPath = dataPath;
            Resources.Cache.Clear();
        }

        /// <summary>Adds a build scene; its index is the order added; build makes its objects with the scene active.</summary>
        public static void AddBuildScene(string name, string path, Action build) => SceneManager.Build.Add((name, path, build));

        /// <summary>Loads a build scene, as SceneManager.LoadScene(index).</summary>
        public static void LoadScene(int index) => SceneManager.LoadScene(index);

        /// <summary>Runs one frame of dt seconds (deltaTime is scaled by Time.timeScale).</summary>
        public static void Step(float dt)
        {
            foreach (var a in _pending.ToArray()) a();
            _pending.Clear();
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            InFrame = true;
            try
            {
                foreach (var b in Live()) if (!b._started) { b._started = true; Engine.Call(b, "Start"); }
                foreach (var b in Live()) if (b._started) Engine.Call(b, "Update");
                Engine.TickCoroutines();
                foreach (var b in Live()) if (b._started) Engine.Call(b, "LateUpdate");
                Imgui.RunFrame();
                Engine.FlushDestroys();
            }
            finally { InFrame = false; }
            if (SceneManager.PendingLoad >= 0)
            {
                int i = SceneManager.PendingLoad;
                SceneManager.PendingLoad = -1;
                SceneManager.LoadScene(i);
            }
            InputState.EndFrame();
            _pending.AddRange(_afterFrame);
            _afterFrame.Clear();
        }

        /// <summary>Runs n frames.</summary>
        public static void Frames(int n, float dt = 1f / 60f) { for (int i = 0; i < n; i++) Step(dt); }

        private static bool Alive(MonoBehaviour b) => !b._destroyed && b.enabled && b._go.activeInHierarchy;

        // Enabled behaviours on active objects, in creation order; checked again as each is called.
        private static IEnumerable<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in Engine.Objects)
                if (go.activeInHierarchy)
                    foreach (var c in go._components) if (c is MonoBehaviour b && b._awoken) list.Add(b);
            foreach (var b in list) if (Alive(b)) yield return b;
        }

        // ---- Input (applies from the next Step on) ----

        /// <summary>Holds a key down (GetKeyDown true on the next frame only).</summary>
        public static void Hold(KeyCode key) { _pending.Add(() => InputState.Key(key, true)); KeyEvent(key, '\0'); }

        /// <summary>Releases a key.</summary>
        public static void Release(KeyCode key) => _pending.Add(() => InputState.Key(key, false));

        /// <summary>Holds a key for one frame and releases it after.</summary>
        public static void Press(KeyCode key) { Hold(key); _afterFrame.Add(() => InputState.Key(key, false)); }

        /// <summary>Moves the pointer (pixels from the bottom left); while a button is held, an IMGUI MouseDrag.</summary>
        public static void Pointer(float x, float y)
        {
            _pointer = new Vector2(x, y);
            var p = _pointer;
            _pending.Add(() => InputState.Pointer = p);
            for (int b = 0; b < 3; b++)
                if (_buttons[b]) { Imgui.Queue.Add(new Event { type = EventType.MouseDrag, button = b, Raw = GuiPointer }); break; }
        }

        /// <summary>Presses or releases a mouse button (0 left, 1 right, 2 middle) at the pointer; also IMGUI MouseDown/MouseUp.</summary>
        public static void MouseButton(int button, bool down)
        {
            if (_buttons[button] == down) return;
            _buttons[button] = down;
            _pending.Add(() => InputState.Button(button, down));
            int clicks = 1;
            if (down)
            {
                // A second press close in time and place is a double click.
                float now = Time.unscaledTime;
                _clicks = _lastDownTime >= 0f && now - _lastDownTime <= 0.3f && (_pointer - _lastDownAt).magnitude < 5f ? _clicks + 1 : 1;
                _lastDownTime = now; _lastDownAt = _pointer;
                clicks = _clicks;
            }
            Imgui.Queue.Add(new Event { type = down ? EventType.MouseDown : EventType.MouseUp, button = button, clickCount = clicks, Raw = GuiPointer });
        }

        /// <summary>One frame of mouse wheel (positive is up); also an IMGUI ScrollWheel over scroll views.</summary>
        public static void Scroll(float y)
        {
            _pending.Add(() => InputState.Scroll = new Vector2(0f, y));
            Imgui.Queue.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, -y), Raw = GuiPointer });
        }

        /// <summary>Sets a finger (pixels from the bottom left) for Input.GetTouch and Touchscreen.current.</summary>
        public static void Touch(int id, float x, float y, TouchPhase phase) => _pending.Add(() => InputState.SetTouch(id, new Vector2(x, y), phase));

        /// <summary>Types characters into the focused IMGUI text control ('\b' is backspace).</summary>
        public static void Type(string text)
        {
            foreach (char c in text)
                if (c == '\b') KeyEvent(KeyCode.Backspace, '\0');
                else KeyEvent(c == '\n' ? KeyCode.Return : KeyCode.None, c);
        }

        private static void KeyEvent(KeyCode key, char c) => Imgui.Queue.Add(new Event { type = EventType.KeyDown, keyCode = key, character = c, Raw = GuiPointer });

        /// <summary>A click (down and up) at screen pixels from the bottom left, on the next Step.</summary>
        public static void ClickAt(float x, float y)
        {
            Pointer(x, y);
            MouseButton(0, true);
            MouseButton(0, false);
        }

        /// <summary>Clicks what shows that text: a uGUI Button now (by its Text or its "Btn_" name), else an IMGUI
        /// button, toggle or text field from the last frame (a click at its centre on the next Step).</summary>
        public static bool Click(string text)
        {
            foreach (var go in Engine.Objects.ToArray())
            {
                if (!go.activeInHierarchy || go.GetComponent<UI.Button>() is not UI.Button b || !b.enabled || !b.interactable) continue;
                if (go.name == "Btn_" + text || TextsUnder(go.transform).Contains(text)) { b.onClick.Invoke(); return true; }
            }
            foreach (var d in Imgui.Drawn)
            {
                if (d.Text != text || !(d.Kind.StartsWith("button") || d.Kind.StartsWith("toggle") || d.Kind.StartsWith("text"))) continue;
                var c = d.Screen.center;
                ClickAt(c.x, Screen.height - c.y);
                return true;
            }
            return false;
        }

        private static List<string> TextsUnder(Transform t)
        {
            var list = new List<string>();
            if (!t._go.activeInHierarchy) return list;
            if (t._go.GetComponent<UI.Text>() is UI.Text x && x.enabled) list.Add(x.text);
            foreach (var c in t._children) list.AddRange(TextsUnder(c));
            return list;
        }

        // ---- What is on screen ----

        // A button's own texts are listed with the button.
        private static bool UnderButton(Transform t) => t._parent != null && (t._parent._go.GetComponent<UI.Button>() != null || UnderButton(t._parent));

        /// <summary>One line per visible thing: uGUI buttons and texts active in the hierarchy, then what the last
        /// IMGUI Repaint drew. IMGUI rects are screen pixels from the top left, e.g. "button 'SAVE' @(10,4,80,28)".</summary>
        public static List<string> Shown()
        {
            var list = new List<string>();
            foreach (var go in Engine.Objects)
            {
                if (!go.activeInHierarchy) continue;
                if (go.GetComponent<UI.Button>() is UI.Button b && b.enabled)
                    list.Add("ui-button" + (b.interactable ? "" : " (disabled)") + " '" + string.Join(" / ", TextsUnder(go.transform)) + "' " + go.name);
                else if (go.GetComponent<UI.Text>() is UI.Text t && t.enabled && !UnderButton(go.transform)) list.Add("ui-text '" + t.text + "'");
            }
            foreach (var d in Imgui.Drawn) list.Add(Imgui.Format(d));
            return list;
        }

        /// <summary>Active GameObjects with their world positions: "name (x, y)".</summary>
        public static List<string> Objects()
        {
            var list = new List<string>();
            foreach (var go in Engine.Objects)
                if (go.activeInHierarchy)
                {
                    var p = go.transform.position;
                    list.Add(go.name + " (" + p.x.ToString("0.##", CultureInfo.InvariantCulture) + ", " + p.y.ToString("0.##", CultureInfo.InvariantCulture) + ")");
                }
            return list;
        }
    }
}
