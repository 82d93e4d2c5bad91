// Stands in for Unity's engine services: Time, Screen, Application, Resources (files under dataPath/Resources),
// the asset types (TextAsset, Texture2D, Sprite, AudioClip, Font), JsonUtility (handed to System.Text.Json),
// AudioSettings, and the drawing-only Shader, Material, Mesh, GL and Gizmos, which keep state and draw nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// <summary>Unity's clock, advanced by UnityHost.Step.</summary>
    public static class Time
    {
        /// <summary>Scaled seconds since start.</summary>
        public static float time { get; internal set; }
        /// <summary>Scaled length of this frame.</summary>
        public static float deltaTime { get; internal set; }
        /// <summary>Unscaled seconds since start.</summary>
        public static float unscaledTime { get; internal set; }
        /// <summary>Unscaled length of this frame.</summary>
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>Game-time multiplier.</summary>
        public static float timeScale { get; set; } = 1f;
        // Frames run.
        internal static int frameCount { get; set; }
    }

    /// <summary>The screen, sized by the host; dpi is 0 (unknown), as Unity reports on many desktops.</summary>
    public static class Screen
    {
        /// <summary>Pixels.</summary>
        public static int width { get; internal set; } = 1920;
        /// <summary>Pixels.</summary>
        public static int height { get; internal set; } = 1080;
        /// <summary>Always 0 here.</summary>
        public static float dpi => 0f;
    }

    /// <summary>The running application: data paths from the host, Quit tells the host.</summary>
    public static class Application
    {
        /// <summary>Folder for saved data.</summary>
        public static string persistentDataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "unity-persistent");
        /// <summary>The Assets folder.</summary>
        public static string dataPath { get; internal set; } = "Assets";
        /// <summary>Asks the host to stop.</summary>
        public static void Quit() => UnityHost.QuitRequested = true;
        /// <summary>True for a build scene's name or path.</summary>
        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.BuildIndexOf(levelName) >= 0;
    }

    /// <summary>Assets loaded from Application.dataPath/Resources by path without extension; missing gives null.</summary>
    public static class Resources
    {
        internal static readonly Dictionary<(string, Type), Object> Cache = new Dictionary<(string, Type), Object>();

        private static string Root => Path.Combine(Application.dataPath, "Resources");

        /// <summary>Loads the asset of type T at the path, or null.</summary>
        public static T Load<T>(string path) where T : Object => string.IsNullOrEmpty(path) ? null : (T)LoadFile(Path.Combine(Root, path), typeof(T));

        /// <summary>Every asset of type T in the folder and its subfolders, by path.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return list.ToArray();
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            var seen = new HashSet<string>();
            foreach (var f in files)
            {
                string stem = Path.ChangeExtension(f, null);
                if (seen.Add(stem) && LoadFile(stem, typeof(T)) is T t) list.Add(t);
            }
            return list.ToArray();
        }

        /// <summary>No built-in resources here: always null.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => null;

        private static Object LoadFile(string stem, Type type)
        {
            if (Cache.TryGetValue((stem, type), out var hit)) return hit;
            Object o = null;
            if (type == typeof(TextAsset)) o = First(stem, new[] { ".json", ".txt" }, f => new TextAsset(File.ReadAllText(f)));
            else if (type == typeof(Texture2D)) o = First(stem, new[] { ".png" }, Texture2D.FromPng);
            else if (type == typeof(Sprite))
            {
                var tex = (Texture2D)LoadFile(stem, typeof(Texture2D));
                if (tex != null) o = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            else if (type == typeof(AudioClip)) o = First(stem, new[] { ".wav", ".ogg", ".mp3" }, f => new AudioClip());
            else if (type == typeof(Font)) o = First(stem, new[] { ".ttf", ".otf" }, f => new Font());
            if (o != null) o.name = Path.GetFileName(stem);
            return Cache[(stem, type)] = o;
        }

        private static Object First(string stem, string[] exts, Func<string, Object> make)
        {
            foreach (var e in exts) if (File.Exists(stem + e)) return make(stem + e);
            return null;
        }
    }

    /// <summary>A text file asset.</summary>
    public class TextAsset : Object
    {
        internal TextAsset(string text) { this.text = text; }
        /// <summary>The file's text.</summary>
        public string text { get; }
    }

    /// <summary>Texture filtering (kept only).</summary>
    public enum FilterMode { Point, Bilinear }
    /// <summary>Texture wrapping (kept only).</summary>
    public enum TextureWrapMode { Clamp = 1 }
    /// <summary>Texture pixel format (kept only).</summary>
    public enum TextureFormat { RGBA32 = 4 }

    /// <summary>An image's size and sampling settings.</summary>
    public class Texture : Object
    {
        /// <summary>Pixels.</summary>
        public int width { get; protected set; }
        /// <summary>Pixels.</summary>
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A texture whose pixels are kept in memory.</summary>
    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        private static Texture2D _white;

        /// <summary>Makes a texture.</summary>
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        /// <summary>Makes a texture.</summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        /// <summary>A 4x4 white texture.</summary>
        public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4);

        /// <summary>Sets one pixel.</summary>
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>Sets every pixel.</summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        /// <summary>Uploads to the GPU: nothing to do here.</summary>
        public void Apply() { }

        // The size is read from the PNG header (IHDR width and height, big-endian); pixels are not decoded.
        internal static Object FromPng(string file)
        {
            var b = new byte[24];
            using (var s = File.OpenRead(file)) if (s.Read(b, 0, 24) < 24) return new Texture2D(0, 0);
            int w = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], h = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
            return new Texture2D(w, h);
        }
    }

    /// <summary>A region of a texture with a pivot and pixels-per-unit; its bounds are computed.</summary>
    public class Sprite : Object
    {
        /// <summary>The texture.</summary>
        public Texture2D texture { get; private set; }
        /// <summary>Region in pixels.</summary>
        public Rect rect { get; private set; }
        /// <summary>Pivot in pixels from the region's corner.</summary>
        public Vector2 pivot { get; private set; }
        /// <summary>Pixels per world unit.</summary>
        public float pixelsPerUnit { get; private set; }

        /// <summary>World-space box around the pivot.</summary>
        public Bounds bounds => new Bounds((rect.size / 2f - pivot) / pixelsPerUnit, rect.size / pixelsPerUnit);

        /// <summary>Makes a sprite; the pivot is given as a 0..1 fraction of the region.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    /// <summary>A sound asset (opaque).</summary>
    public class AudioClip : Object { }

    /// <summary>Font styles (kept only).</summary>
    public enum FontStyle { Normal, Bold }

    /// <summary>A font asset (opaque).</summary>
    public class Font : Object
    {
        /// <summary>Any OS font: an opaque font with the first name.</summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname ?? "" };
    }

    /// <summary>The audio clock.</summary>
    public static class AudioSettings
    {
        /// <summary>Seconds of audio time: the host's real clock.</summary>
        public static double dspTime => Time.unscaledTime;
    }

    /// <summary>Unity's JSON for [Serializable] classes: public fields only, unknown keys ignored, missing keys keep initialisers.</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions _read = Options(false), _write = Options(true);

        private static JsonSerializerOptions Options(bool indent)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            // Only fields, as Unity serializes: properties (computed, read-only) are dropped.
            resolver.Modifiers.Add(ti =>
            {
                if (ti.Kind != JsonTypeInfoKind.Object) return;
                for (int i = ti.Properties.Count - 1; i >= 0; i--)
                    if (ti.Properties[i].AttributeProvider is not FieldInfo f || f.IsDefined(typeof(NonSerializedAttribute))) ti.Properties.RemoveAt(i);
            });
            return new JsonSerializerOptions
            {
                IncludeFields = true,
                AllowTrailingCommas = true,
                ReadCommentHandling = JsonCommentHandling.Skip,
                WriteIndented = indent,
                IndentSize = 4,
                TypeInfoResolver = resolver,
            };
        }

        /// <summary>Reads an object; empty or blank text gives null.</summary>
        public static T FromJson<T>(string json) => string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, _read);

        /// <summary>Writes an object's serialized fields.</summary>
        public static string ToJson(object obj, bool prettyPrint = false) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? _write : _read);
    }

    /// <summary>A shader by name (opaque).</summary>
    public class Shader : Object
    {
        /// <summary>A shader object with that name.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>A material (kept only).</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, int> _ints = new Dictionary<string, int>();
        /// <summary>Makes a material using a shader.</summary>
        public Material(Shader shader) { }
        public void SetInt(string name, int value) => _ints[name] = value;
        /// <summary>Nothing to bind here; reports success.</summary>
        public bool SetPass(int pass) => true;
    }

    /// <summary>A mesh: keeps the vertices, colours and triangles set.</summary>
    public class Mesh : Object
    {
        internal readonly List<Vector3> Vertices = new List<Vector3>();
        internal readonly List<Color> Colors = new List<Color>();
        internal readonly List<int> Triangles = new List<int>();

        /// <summary>Empties the mesh.</summary>
        public void Clear() { Vertices.Clear(); Colors.Clear(); Triangles.Clear(); }
        /// <summary>Nothing to do here.</summary>
        public void MarkDynamic() { }
        /// <summary>Nothing to do here.</summary>
        public void RecalculateBounds() { }
        /// <summary>Sets the vertices.</summary>
        public void SetVertices(List<Vector3> v) { Vertices.Clear(); Vertices.AddRange(v); }
        /// <summary>Sets the vertex colours.</summary>
        public void SetColors(List<Color> c) { Colors.Clear(); Colors.AddRange(c); }
        /// <summary>Sets the triangles.</summary>
        public void SetTriangles(List<int> t, int submesh) { Triangles.Clear(); Triangles.AddRange(t); }
    }

    /// <summary>Immediate-mode drawing: calls are accepted and nothing is drawn.</summary>
    public static class GL
    {
        /// <summary>Primitive modes.</summary>
        public const int LINES = 1, QUADS = 7;
        public static Matrix4x4 modelview { get; set; }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadProjectionMatrix(Matrix4x4 m) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) { }
    }

    /// <summary>Editor gizmos: never drawn outside the Unity editor.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
