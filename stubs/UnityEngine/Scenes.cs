// Stands in for Unity's scene management (UnityEngine.SceneManagement), the render-pipeline hooks
// (UnityEngine.Rendering, none active here) and tilemaps (UnityEngine.Tilemaps, a dictionary of tiles).
// Build scenes are given by the host with the code that builds each.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    /// <summary>A loaded scene (a handle; default is no scene).</summary>
    public struct Scene
    {
        internal int Handle;

        /// <summary>The scene's name.</summary>
        public string name => SceneManager.Info(Handle).Name;
        /// <summary>The scene's asset path ("" for a created scene).</summary>
        public string path => SceneManager.Info(Handle).Path;
        internal bool IsValid() => Handle != 0;
        internal bool isLoaded { get { int h = Handle; return SceneManager.Loaded.Exists(s => s.Handle == h); } }

        public static bool operator ==(Scene a, Scene b) => a.Handle == b.Handle;
        public static bool operator !=(Scene a, Scene b) => a.Handle != b.Handle;
        /// <summary>Same handle.</summary>
        public override bool Equals(object o) => o is Scene s && s.Handle == Handle;
        /// <summary>The handle.</summary>
        public override int GetHashCode() => Handle;
    }

    /// <summary>A pending scene operation; here it is already done.</summary>
    public class AsyncOperation { }

    /// <summary>Loads, creates and unloads scenes; objects belong to the scene active when they were made.</summary>
    public static class SceneManager
    {
        internal sealed class SceneInfo { public int Handle; public string Name = "", Path = ""; }

        internal static readonly List<(string Name, string Path, Action Build)> Build = new List<(string, string, Action)>();
        internal static readonly List<SceneInfo> Loaded = new List<SceneInfo>();
        private static readonly Dictionary<int, SceneInfo> _all = new Dictionary<int, SceneInfo>();
        private static Scene _active;
        private static int _handles;
        internal static int PendingLoad = -1;

        internal static SceneInfo Info(int handle) => _all.TryGetValue(handle, out var i) ? i : new SceneInfo();

        internal static void Reset()
        {
            Build.Clear(); Loaded.Clear(); _all.Clear();
            _active = default;
            PendingLoad = -1;
        }

        internal static int BuildIndexOf(string nameOrPath) => Build.FindIndex(b => b.Name == nameOrPath || b.Path == nameOrPath);

        private static Scene Make(string name, string path)
        {
            var info = new SceneInfo { Handle = ++_handles, Name = name, Path = path };
            _all[info.Handle] = info;
            Loaded.Add(info);
            return new Scene { Handle = info.Handle };
        }

        /// <summary>The scene new objects go to.</summary>
        public static Scene GetActiveScene() => _active;

        /// <summary>Makes an empty scene (not active).</summary>
        public static Scene CreateScene(string sceneName) => Make(sceneName, "");

        /// <summary>Makes a loaded scene the active one.</summary>
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            _active = scene;
            return true;
        }

        /// <summary>Loads a build scene by name or path (during a frame, at its end).</summary>
        public static void LoadScene(string sceneName)
        {
            int i = BuildIndexOf(sceneName);
            if (i < 0) { Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings"); return; }
            LoadScene(i);
        }

        /// <summary>Loads a build scene by index: every object outside DontDestroyOnLoad goes, then the scene is built.
        /// During a frame this happens at the frame's end, as in Unity.</summary>
        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= Build.Count) { Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded"); return; }
            if (UnityHost.InFrame) { PendingLoad = sceneBuildIndex; return; }
            foreach (var go in Engine.Objects.ToArray())
                if (go.transform._parent == null && !(Engine.DontDestroyScene.IsValid() && go.scene == Engine.DontDestroyScene)) Engine.DestroyNow(go);
            Loaded.RemoveAll(s => s.Handle != Engine.DontDestroyScene.Handle);
            var b = Build[sceneBuildIndex];
            _active = Make(b.Name, b.Path);
            b.Build?.Invoke();
        }

        /// <summary>Unloads a scene: its objects are destroyed (at the end of the frame) and it is no longer loaded.</summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            foreach (var go in Engine.Objects.ToArray())
                if (go.transform._parent == null && go.scene == scene) Object.Destroy(go);
            Loaded.RemoveAll(s => s.Handle == scene.Handle);
            if (_active == scene) _active = Loaded.Count > 0 ? new Scene { Handle = Loaded[0].Handle } : default;
            return new AsyncOperation();
        }

        internal static Scene MakeDontDestroy() => Make("DontDestroyOnLoad", "");
    }

    /// <summary>Build-settings queries.</summary>
    public static class SceneUtility
    {
        /// <summary>The build index of a scene path, or -1.</summary>
        public static int GetBuildIndexByScenePath(string scenePath) => string.IsNullOrEmpty(scenePath) ? -1 : SceneManager.Build.FindIndex(b => b.Path == scenePath);
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>A render pipeline asset (none is active here).</summary>
    public class RenderPipelineAsset : Object { }

    /// <summary>Graphics settings: the built-in pipeline.</summary>
    public static class GraphicsSettings
    {
        /// <summary>Always null: the built-in pipeline.</summary>
        public static RenderPipelineAsset currentRenderPipeline => null;
    }

    /// <summary>A scriptable pipeline's context (opaque).</summary>
    public struct ScriptableRenderContext { }

    /// <summary>Scriptable pipeline callbacks; never raised here.</summary>
    public static class RenderPipelineManager
    {
#pragma warning disable 67 // never raised: nothing renders here
        /// <summary>Never raised.</summary>
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
#pragma warning restore 67
    }

    /// <summary>Blend factors (Unity's values).</summary>
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine.Tilemaps
{
    /// <summary>Base of tiles.</summary>
    public class TileBase : ScriptableObject { }

    /// <summary>A sprite tile (kept only).</summary>
    public class Tile : TileBase
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    /// <summary>A grid of tiles, kept in a dictionary.</summary>
    public class Tilemap : Component
    {
        private readonly Dictionary<Vector3Int, TileBase> _tiles = new Dictionary<Vector3Int, TileBase>();

        /// <summary>Sets (or with null clears) one cell.</summary>
        public void SetTile(Vector3Int p, TileBase tile) { if (tile == null) _tiles.Remove(p); else _tiles[p] = tile; }
        /// <summary>Sets many cells.</summary>
        public void SetTiles(Vector3Int[] ps, TileBase[] tiles) { for (int i = 0; i < ps.Length; i++) SetTile(ps[i], tiles[i]); }
        /// <summary>The tile at a cell, or null.</summary>
        public T GetTile<T>(Vector3Int p) where T : TileBase => _tiles.TryGetValue(p, out var t) ? t as T : null;
        /// <summary>Clears every cell.</summary>
        public void ClearAllTiles() => _tiles.Clear();
    }

    /// <summary>Draws a tilemap (kept only).</summary>
    public class TilemapRenderer : Renderer { }
}
