// Stands in for Unity's built-in components. Camera does real orthographic maths (aim and editor taps go
// through it); the renderers, audio and the rest keep what was set and draw or play nothing.
namespace UnityEngine
{
    /// <summary>Base of the renderers (kept only).</summary>
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Material sharedMaterial { get; set; }
        /// <summary>Kept only (shares the sharedMaterial slot).</summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    /// <summary>How a sprite fills its renderer.</summary>
    public enum SpriteDrawMode { Tiled = 2 }

    /// <summary>Draws a sprite (kept only).</summary>
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        public bool flipY { get; set; }
    }

    /// <summary>Draws a mesh (kept only).</summary>
    public class MeshRenderer : Renderer { }

    /// <summary>Holds a mesh (kept only).</summary>
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Draws a polyline; its points are kept.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[0];

        /// <summary>Number of points (resizing keeps the first ones).</summary>
        public int positionCount { get => _points.Length; set => System.Array.Resize(ref _points, value); }
        /// <summary>Sets one point.</summary>
        public void SetPosition(int index, Vector3 p) => _points[index] = p;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
    }

    /// <summary>Plays clips: nothing sounds, but the playing state is kept and read back.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        /// <summary>True from PlayScheduled until Stop (a clip never ends on its own here).</summary>
        public bool isPlaying { get; private set; }

        /// <summary>Starts playing at an audio-clock time.</summary>
        public void PlayScheduled(double time) => isPlaying = clip != null;
        /// <summary>Stops.</summary>
        public void Stop() => isPlaying = false;
        /// <summary>Plays a clip once over whatever plays.</summary>
        public void PlayOneShot(AudioClip c) { }
    }

    /// <summary>The ears of the scene (marker).</summary>
    public class AudioListener : Behaviour { }

    /// <summary>A tile grid (kept only).</summary>
    public class Grid : Behaviour
    {
        public Vector3 cellSize { get; set; } = Vector3.one;
    }

    /// <summary>How a canvas renders.</summary>
    public enum RenderMode { ScreenSpaceOverlay }

    /// <summary>A uGUI root (kept only).</summary>
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    /// <summary>How a camera clears.</summary>
    public enum CameraClearFlags { SolidColor = 2 }

    /// <summary>An orthographic camera: maps between screen pixels (origin bottom left) and the world.</summary>
    public class Camera : Behaviour
    {
        /// <summary>Half the view's height in world units.</summary>
        public float orthographicSize { get; set; } = 5f;
        /// <summary>Kept (always treated as orthographic).</summary>
        public bool orthographic { get; set; } = true;
        /// <summary>Width over height of the screen.</summary>
        public float aspect => Screen.height == 0 ? 1f : (float)Screen.width / Screen.height;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Matrix4x4 projectionMatrix { get; set; }
        public Matrix4x4 worldToCameraMatrix { get; set; }

        /// <summary>The first enabled camera on an active object tagged "MainCamera", or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (var go in Engine.Objects)
                    if (go.activeInHierarchy && go.tag == "MainCamera" && go.GetComponent<Camera>() is Camera c && c.enabled) return c;
                return null;
            }
        }

        /// <summary>Only set while a camera renders; nothing renders here.</summary>
        public static Camera current => null;

        /// <summary>Screen pixels (z = distance in front of the camera) to a world point.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            var c = transform.position;
            float h = orthographicSize, w = h * aspect;
            return new Vector3(c.x + (p.x / Screen.width * 2f - 1f) * w, c.y + (p.y / Screen.height * 2f - 1f) * h, c.z + p.z);
        }

        /// <summary>A world point to screen pixels (z = distance in front of the camera).</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var c = transform.position;
            float h = orthographicSize, w = h * aspect;
            return new Vector3(((p.x - c.x) / w + 1f) / 2f * Screen.width, ((p.y - c.y) / h + 1f) / 2f * Screen.height, p.z - c.z);
        }
    }
}
