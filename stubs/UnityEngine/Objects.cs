// Stands in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject,
// Transform, RectTransform, coroutines and the attributes src puts on its fields. The lifecycle methods
// (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy) are found by reflection, as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Unity's hide flags (kept only).</summary>
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    /// <summary>Base of every engine object; a destroyed object compares equal to null.</summary>
    public class Object
    {
        internal bool _destroyed;
        private string _name = "";

        /// <summary>The object's name (a component shares its GameObject's).</summary>
        public string name
        {
            get => this is Component c && c._go != null ? c._go.name : _name;
            set { if (this is Component c && c._go != null) c._go.name = value; else _name = value; }
        }

        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Unity's equality (destroyed equals null).</summary>
        public override bool Equals(object o) => o is Object x ? this == x : o is null && _destroyed;

        /// <summary>Reference hash.</summary>
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>The name.</summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Destroys the object at the end of the frame (a GameObject takes its children with it).</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null && !Engine.DestroyQueue.Contains(obj)) Engine.DestroyQueue.Add(obj);
        }

        /// <summary>Keeps a root object alive across scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?._go;
            if (go == null) return;
            if (!Engine.DontDestroyScene.IsValid()) Engine.DontDestroyScene = SceneManagement.SceneManager.MakeDontDestroy();
            go.transform.root.gameObject._scene = Engine.DontDestroyScene;
        }

        /// <summary>Copies a GameObject (or a component's GameObject) under a parent; a shallow copy of each component.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject g) return (T)(Object)Engine.Clone(g, parent);
            var c = (Component)(Object)original;
            var copy = Engine.Clone(c._go, parent);
            return (T)(Object)copy._components[c._go._components.IndexOf(c)];
        }


        /// <summary>The first component of type T on an active GameObject, or null.</summary>
        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var go in Engine.Objects.ToArray())
            {
                if (go._destroyed || !go.activeInHierarchy) continue;
                foreach (var c in go._components) if (c is T t && !c._destroyed) return t;
            }
            return null;
        }

        internal Object RawCopy() => (Object)MemberwiseClone();
    }

    /// <summary>Unity's scene object: a name, a transform, components, and an active flag.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal SceneManagement.Scene _scene;
        private Transform _transform;

        /// <summary>Makes an active GameObject with a Transform in the active scene.</summary>
        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        /// <summary>Makes a GameObject and adds the listed components in order (a RectTransform replaces the Transform).</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _scene = SceneManagement.SceneManager.GetActiveScene();
            Engine.Objects.Add(this);
            _transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            _transform._go = this;
            _components.Add(_transform);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, bool active, Transform transform)
        {
            this.name = name;
            _activeSelf = active;
            _scene = SceneManagement.SceneManager.GetActiveScene();
            Engine.Objects.Add(this);
            _transform = transform;
            _transform._go = this;
            _components.Add(_transform);
        }

        /// <summary>The object's transform.</summary>
        public Transform transform => _transform;
        /// <summary>The tag ("MainCamera" marks Camera.main).</summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>This object's own active flag.</summary>
        public bool activeSelf => _activeSelf;
        /// <summary>Active itself and all its parents.</summary>
        internal bool activeInHierarchy => _activeSelf && (_transform._parent == null || _transform._parent._go.activeInHierarchy);
        /// <summary>The scene the object belongs to (its root's).</summary>
        internal SceneManagement.Scene scene => _transform.root._go._scene;

        /// <summary>Activates or deactivates; runs deferred Awake/OnEnable, or OnDisable.</summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            Engine.HierarchyChanged(this, was);
        }

        /// <summary>Adds a component of type T (and any it requires).</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component (and any it requires); Awake and OnEnable run now if the object is active.</summary>
        internal Component AddComponent(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
                foreach (RequireComponent rc in t.GetCustomAttributes(typeof(RequireComponent), false))
                    if (GetComponent(rc._type) == null) AddComponent(rc._type);
            var c = (Component)Activator.CreateInstance(type, true);
            c._go = this;
            _components.Add(c);
            if (activeInHierarchy) Engine.Enable(c);
            return c;
        }

        /// <summary>The first component of type T, or a real null.</summary>
        public T GetComponent<T>()
        {
            foreach (var c in _components) if (c is T t && !c._destroyed) return t;
            return default;
        }

        /// <summary>The first component of the type, or a real null.</summary>
        internal Component GetComponent(Type type)
        {
            foreach (var c in _components) if (type.IsInstanceOfType(c) && !c._destroyed) return c;
            return null;
        }
    }

    /// <summary>Requires components to be added with this one.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        // The required type.
        internal Type _type;
        /// <summary>Requires one type.</summary>
        public RequireComponent(Type t) { _type = t; }
    }

    /// <summary>Inspector attributes: kept for the compiler only.</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    /// <summary>Inspector tooltip.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    /// <summary>Inspector slider range.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    /// <summary>Inspector multi-line text.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute(int minLines, int maxLines) { } }
    /// <summary>Editor asset-menu entry: kept for the compiler only.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }

    /// <summary>Anything attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject _go;

        /// <summary>The GameObject this is attached to.</summary>
        public GameObject gameObject => _go;
        /// <summary>The GameObject's transform.</summary>
        public Transform transform => _go?.transform;
        /// <summary>The first component of type T on the same GameObject, or a real null.</summary>
        public T GetComponent<T>() => _go.GetComponent<T>();
    }

    /// <summary>A component that can be enabled.</summary>
    public class Behaviour : Component
    {
        private bool _enabled = true;

        /// <summary>Enabled behaviours get their per-frame calls; toggling runs OnEnable/OnDisable.</summary>
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_go != null && _go.activeInHierarchy) { if (value) Engine.Enable(this); else Engine.Disable(this); }
            }
        }
    }

    /// <summary>A script: lifecycle methods found by reflection, coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _enabledOn, _started;
        internal int _guiDepth, _guiId = -1;

        /// <summary>Starts a coroutine; it runs to its first yield now.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Owner = this };
            co.Stack.Push(routine);
            Engine.Advance(co);
            if (!co.Done) Engine.Coroutines.Add(co);
            return co;
        }

        /// <summary>Stops a coroutine started by this behaviour.</summary>
        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.Done = true;
        }

    }

    /// <summary>A data asset not attached to a GameObject.</summary>
    public class ScriptableObject : Object
    {
        /// <summary>Makes an instance.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            // As in Unity, a new instance runs Awake then OnEnable before it is handed back.
            foreach (string name in new[] { "Awake", "OnEnable" })
                typeof(T).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(o, null);
            return o;
        }
    }

    /// <summary>Handle to a running coroutine.</summary>
    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Wait;
        internal double Until;
        internal int Frame;
        internal bool Done;
    }

    /// <summary>Waits a number of seconds of real (unscaled) time.</summary>
    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        /// <summary>Waits this many seconds.</summary>
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    /// <summary>Position, scale and rotation in a parent/child hierarchy (rotation is kept but not applied).</summary>
    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();

        /// <summary>Position relative to the parent.</summary>
        public Vector3 localPosition { get; set; }
        /// <summary>Scale relative to the parent.</summary>
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>Rotation (kept only).</summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;

        /// <summary>World position.</summary>
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        // World scale.
        internal Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                if (_parent == null) return s;
                var p = _parent.lossyScale;
                return new Vector3(s.x * p.x, s.y * p.y, s.z * p.z);
            }
        }

        internal Transform root => _parent == null ? this : _parent.root;
        /// <summary>Number of children.</summary>
        public int childCount => _children.Count;
        /// <summary>A child by index.</summary>
        public Transform GetChild(int index) => _children[index];

        /// <summary>Local point to world (scale then translate, up the hierarchy).</summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            var s = localScale;
            var w = new Vector3(p.x * s.x, p.y * s.y, p.z * s.z) + localPosition;
            return _parent == null ? w : _parent.TransformPoint(w);
        }

        internal Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            var s = localScale;
            p -= localPosition;
            return new Vector3(s.x == 0f ? 0f : p.x / s.x, s.y == 0f ? 0f : p.y / s.y, s.z == 0f ? 0f : p.z / s.z);
        }

        /// <summary>Re-parents; with worldPositionStays the world position and scale are kept.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            bool was = _go.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            if (_parent == null) _go._scene = default;
            else
            {
                _parent._children.Remove(this);
                if (p == null) _go._scene = _parent.root._go._scene;
            }
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ps.x == 0f ? 0f : ws.x / ps.x, ps.y == 0f ? 0f : ws.y / ps.y, ps.z == 0f ? 0f : ws.z / ps.z);
            }
            Engine.HierarchyChanged(_go, was);
        }

        /// <summary>Moves this to a place among its siblings.</summary>
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            var l = _parent._children;
            l.Remove(this);
            l.Insert(Math.Clamp(index, 0, l.Count), this);
        }

        /// <summary>Moves this first among its siblings.</summary>
        public void SetAsFirstSibling() => SetSiblingIndex(0);
    }

    /// <summary>A UI transform: anchors and sizes are kept; no layout is computed.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    /// <summary>The player loop's state: every object, the lifecycle calls, coroutines and deferred destruction.</summary>
    internal static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> DestroyQueue = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static SceneManagement.Scene DontDestroyScene;
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Finds a lifecycle method (any visibility, declared anywhere up the hierarchy).</summary>
        internal static MethodInfo Method(Type type, string name)
        {
            if (_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _methods[(type, name)] = m;
        }

        internal static void Call(MonoBehaviour b, string name)
        {
            var m = Method(b.GetType(), name);
            if (m == null) return;
            try
            {
                var r = m.Invoke(b, null);
                if (r is IEnumerator e) b.StartCoroutine(e);
            }
            catch (TargetInvocationException e)
            {
                // As in Unity, an exception in one script is logged and the frame goes on.
                Debug.LogError(e.InnerException);
                if (UnityHost.ThrowExceptions) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        /// <summary>Awake (once) then OnEnable for a component whose object is active.</summary>
        internal static void Enable(Component c)
        {
            if (c is not MonoBehaviour b || b._destroyed) return;
            if (!b._awoken) { b._awoken = true; Call(b, "Awake"); }
            if (b.enabled && !b._enabledOn && !b._destroyed && b._go.activeInHierarchy) { b._enabledOn = true; Call(b, "OnEnable"); }
        }

        internal static void Disable(Component c)
        {
            if (c is not MonoBehaviour b || !b._enabledOn) return;
            b._enabledOn = false;
            foreach (var co in Coroutines) if (co.Owner == b) co.Done = true;
            Call(b, "OnDisable");
        }

        /// <summary>Runs enable or disable calls down a hierarchy whose activeInHierarchy changed.</summary>
        internal static void HierarchyChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (was == now) return;
            foreach (var c in go._components.ToArray()) if (now) Enable(c); else Disable(c);
            foreach (var t in go.transform._children.ToArray()) if (t._go._activeSelf) HierarchyChanged(t._go, was);
        }

        /// <summary>Destroys an object at once: OnDisable and OnDestroy, then it reads as null.</summary>
        internal static void DestroyNow(Object o)
        {
            if (o is null || o._destroyed) return;
            if (o is GameObject go)
            {
                foreach (var t in go.transform._children.ToArray()) DestroyNow(t._go);
                foreach (var c in go._components.ToArray()) DestroyNow(c);
                go._destroyed = true;
                go.transform._parent?._children.Remove(go.transform);
                Objects.Remove(go);
            }
            else if (o is Component c)
            {
                Disable(c);
                if (c is MonoBehaviour b && b._awoken) Call(b, "OnDestroy");
                c._destroyed = true;
                if (c is not Transform) c._go._components.Remove(c);
            }
            else o._destroyed = true;
        }

        internal static void FlushDestroys()
        {
            while (DestroyQueue.Count > 0)
            {
                var o = DestroyQueue[0];
                DestroyQueue.RemoveAt(0);
                DestroyNow(o);
            }
        }

        /// <summary>Copies a GameObject tree: fresh transforms, shallow copies of the other components.</summary>
        internal static GameObject Clone(GameObject src, Transform parent)
        {
            var t = (Transform)src.transform.RawCopy();
            t._parent = null;
            t._children = new List<Transform>();
            var go = new GameObject(src.name, false, t);
            foreach (var c in src._components)
            {
                if (c is Transform) continue;
                var copy = (Component)c.RawCopy();
                copy._go = go;
                if (copy is MonoBehaviour b) { b._awoken = b._enabledOn = b._started = false; b._guiId = -1; }
                go._components.Add(copy);
            }
            if (parent != null) t.SetParent(parent, false);
            foreach (var child in src.transform._children.ToArray()) Clone(child._go, t);
            if (src._activeSelf) go.SetActive(true);
            return go;
        }

        /// <summary>Runs a coroutine until it yields something to wait for, or ends.</summary>
        internal static void Advance(Coroutine co)
        {
            while (!co.Done)
            {
                var top = co.Stack.Peek();
                if (!top.MoveNext())
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) co.Done = true;
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { co.Stack.Push(nested); continue; }
                co.Wait = y;
                co.Frame = Time.frameCount;
                if (y is WaitForSecondsRealtime r) co.Until = Time.unscaledTime + r.Seconds;
                return;
            }
        }

        internal static void TickCoroutines()
        {
            foreach (var co in Coroutines.ToArray())
            {
                // A coroutine that yielded during this frame waits at least until the next.
                if (co.Done || co.Frame == Time.frameCount || co.Owner == null || !co.Owner._go.activeInHierarchy) continue;
                bool ready = co.Wait switch
                {
                    WaitForSecondsRealtime => Time.unscaledTime >= co.Until,
                    Coroutine other => other.Done,
                    _ => true,
                };
                if (ready) Advance(co);
            }
            Coroutines.RemoveAll(c => c.Done);
        }
    }
}
