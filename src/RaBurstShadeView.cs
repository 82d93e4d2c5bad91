/*
 * Every LateUpdate turns the boss state into one intensity value, then places a tinted radial
 * sprite on the boss center and rebuilds a single mesh of shadow quads from the level geometry.
 * Intensity ramps up during the charge, holds at full through the burst, then fades linearly over
 * fadeOutTime. Both renderers are created once in Awake, and the mesh is refilled from reused
 * vertex, color and index lists on each visible frame. With the boss, the loader or its geometry
 * missing, or intensity near zero, both renderers are switched off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Maui
{
    // Burst telegraph: a compact sun glow pooled on the burst point plus sharp
    // flat-alpha shadows cast from every object on the map. Real geometry
    // (mesh + sprite), visual only: it changes nothing in the level.
    public class RaBurstShadeView : MonoBehaviour
    {
        public SunBoss boss;
        public LevelLoader loader;

        [Header("Look")]
        public Color bloomColor = new Color(1f, 0.92f, 0.55f, 1f);
        [Range(0f, 1f)] public float bloomMaxAlpha = 0.55f;
        public float bloomRadius = 48f;            // world units, COMPACT pool
        public Color shadeColor = new Color(0.05f, 0.03f, 0.1f, 1f);
        [Range(0f, 1f)] public float shadeMaxAlpha = 0.6f;
        public float shadeLength = 80f;
        public float fadeOutTime = 0.6f;
        public bool includeTerrain;
        public bool includeMovers = true;

        [Header("Sorting")]
        public string sortingLayer = "Default";
        public int bloomOrder = 50;
        public int shadeOrder = 51;

        /// <summary>
        /// Side of the generated radial texture in pixels; at one pixel per unit the sprite is this
        /// many world units wide, which is why the bloom scale divides by it.
        /// </summary>
        const int RadialSize = 256;
        /// <summary>
        /// Shared by every instance and built on first use only.
        /// </summary>
        static Sprite _radial;

        SpriteRenderer _bloom;
        MeshFilter _mf;
        MeshRenderer _mr;
        Mesh _mesh;
        readonly List<Vector3> _verts = new List<Vector3>();
        readonly List<int> _tris = new List<int>();
        readonly List<Color> _cols = new List<Color>();

        float _intensity; // bloom alpha + shadow alpha
        /// <summary>
        /// Seconds of fade left; it is reset to fadeOutTime on each charging or burst frame, so the
        /// fade always starts from full once the burst ends.
        /// </summary>
        float _fade;

        void Awake()
        {
            var bg = new GameObject("Bloom");
            bg.transform.SetParent(transform, false);
            _bloom = bg.AddComponent<SpriteRenderer>();
            _bloom.sprite = RadialSprite();
            _bloom.sortingLayerName = sortingLayer;
            _bloom.sortingOrder = bloomOrder;
            _bloom.enabled = false;

            var sg = new GameObject("Shade");
            sg.transform.SetParent(transform, false);
            _mf = sg.AddComponent<MeshFilter>();
            _mr = sg.AddComponent<MeshRenderer>();
            // Sprites/Default multiplies by vertex color, so the per-vertex shade colors set in
            // BuildShade supply both tint and alpha.
            _mr.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            _mr.sortingLayerName = sortingLayer;
            _mr.sortingOrder = shadeOrder;
            _mesh = new Mesh { name = "RaBurstShade" };
            // The mesh is cleared and refilled every visible frame.
            _mesh.MarkDynamic();
            _mf.sharedMesh = _mesh;
            _mr.enabled = false;
        }

        void LateUpdate()
        {
            if (boss == null || loader == null || loader.Geometry == null)
            {
                Hide();
                return;
            }

            // Alert envelope: full through the charge and the pool, fades after.
            switch (boss.State)
            {
                case SunBoss.BossState.Charging:
                    // StateTimer counts down from StateDuration, so f goes from 0 to 1 over the
                    // charge; halfway through, f is 0.5 and intensity is 0.25. A zero duration
                    // gives full intensity at once.
                    var f = boss.StateDuration > 0f ? 1f - boss.StateTimer / boss.StateDuration : 1f;
                    _intensity = f * f;
                    _fade = fadeOutTime;
                    break;
                case SunBoss.BossState.Aoe:
                    _intensity = 1f;
                    _fade = fadeOutTime;
                    break;
                default:
                    if (_fade > 0f)
                    {
                        _fade -= Time.deltaTime;
                        // Linear fade: with fadeOutTime 0.6 and 0.3 s left, intensity is 0.5.
                        _intensity = Mathf.Clamp01(_fade / fadeOutTime);
                    }
                    else
                        _intensity = 0f;
                    break;
            }
            if (_intensity <= 0.001f)
            {
                Hide();
                return;
            }

            Vector2 sun = boss.Bounds.Center;

            _bloom.enabled = true;
            _bloom.transform.position = new Vector3(sun.x, sun.y, 0f);
            // With bloomRadius 48 the scale is 96/256 = 0.375, so the 256-unit sprite spans 96
            // world units, a diameter of twice the radius.
            _bloom.transform.localScale = Vector3.one * (bloomRadius * 2f / RadialSize);
            var bc = bloomColor;
            bc.a = bloomMaxAlpha * _intensity;
            _bloom.color = bc;

            BuildShade(sun, loader.Geometry);
            // The shade renderer stays off when no caster edge faces away from the sun.
            _mr.enabled = _verts.Count > 0;
        }

        void Hide()
        {
            if (_bloom != null) _bloom.enabled = false;
            if (_mr != null) _mr.enabled = false;
        }

        void BuildShade(Vector2 sun, LevelGeometry geo)
        {
            _verts.Clear();
            _tris.Clear();
            _cols.Clear();
            var col = shadeColor;
            col.a = shadeMaxAlpha * _intensity;

            // Only unbroken breakables cast, movers cast from their current position, and terrain
            // is added only when includeTerrain is set.
            foreach (var b in geo.Platforms) AddCaster(in b, sun, col);
            if (includeMovers)
                foreach (var m in geo.Movers) AddCaster(in m.Current, sun, col);
            foreach (var bb in geo.Breakables)
                if (!bb.Broken) AddCaster(in bb.Bounds, sun, col);
            if (includeTerrain)
                foreach (var t in geo.Terrain) AddCaster(in t, sun, col);

            // Clearing before setting keeps the mesh from holding old triangles that point past
            // the new vertex count.
            _mesh.Clear();
            if (_verts.Count == 0) return;
            _mesh.SetVertices(_verts);
            _mesh.SetColors(_cols);
            _mesh.SetTriangles(_tris, 0);
            _mesh.RecalculateBounds();
        }

        void AddCaster(in Box b, Vector2 sun, Color col)
        {
            var bl = new Vector2(b.x, b.y);
            var br = new Vector2(b.Right, b.y);
            var tr = new Vector2(b.Right, b.Top);
            var tl = new Vector2(b.x, b.Top);
            Edge(bl, br, new Vector2(0, -1), sun, col);
            Edge(br, tr, new Vector2(1, 0), sun, col);
            Edge(tr, tl, new Vector2(0, 1), sun, col);
            Edge(tl, bl, new Vector2(-1, 0), sun, col);
        }

        // Emit a shadow quad from an edge facing away from the sun. Outward
        // normal dotted with edge→sun ≥ 0 means the edge faces the sun: skipped.
        void Edge(Vector2 a, Vector2 b, Vector2 outward, Vector2 sun, Color col)
        {
            // With the sun above a box, the bottom edge's outward (0,-1) dotted with an upward
            // edge-to-sun vector is negative, so the bottom edge casts and the top edge is
            // skipped.
            if (Vector2.Dot(outward, sun - (a + b) * 0.5f) >= 0f) return;
            // Each endpoint is pushed shadeLength along its own ray from the sun, so the quad
            // widens with distance like a point-light shadow.
            var a2 = a + (a - sun).normalized * shadeLength;
            var b2 = b + (b - sun).normalized * shadeLength;
            int i = _verts.Count;
            _verts.Add(a);
            _verts.Add(b);
            _verts.Add(b2);
            _verts.Add(a2);
            for (int k = 0; k < 4; k++) _cols.Add(col);
            // Two triangles sharing the diagonal from a to b2 cover the quad a, b, b2, a2.
            _tris.Add(i);
            _tris.Add(i + 2);
            _tris.Add(i + 1);
            _tris.Add(i);
            _tris.Add(i + 3);
            _tris.Add(i + 2);
        }

        // Unit-alpha white with a smooth (Hermite) core→edge falloff; the spot
        // is carried by the GameObject scale × tinted bloomColor.
        static Sprite RadialSprite()
        {
            if (_radial != null) return _radial;
            var tex = new Texture2D(RadialSize, RadialSize, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[RadialSize * RadialSize];
            // c is the pixel center (127.5); r is 1 at the middle of each texture edge, so the
            // corners lie beyond it and clamp to zero alpha.
            float c = (RadialSize - 1) * 0.5f;
            for (int y = 0; y < RadialSize; y++)
                for (int x = 0; x < RadialSize; x++)
                {
                    float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    float a = Mathf.Clamp01(1f - r);
                    // Smoothstep falloff: r 0.5 gives alpha 0.5, while r 0.75 gives 0.25 before
                    // easing and about 0.156 after.
                    a = a * a * (3f - 2f * a);
                    px[y * RadialSize + x] = new Color(1f, 1f, 1f, a);
                }
            tex.SetPixels(px);
            tex.Apply();
            // One pixel per unit and a centered pivot, so transform scale alone sets the world
            // size.
            _radial = Sprite.Create(tex, new Rect(0, 0, RadialSize, RadialSize),
                new Vector2(0.5f, 0.5f), 1f);
            return _radial;
        }
    }
}
