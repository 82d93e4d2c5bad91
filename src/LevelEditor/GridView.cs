using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Maui.LevelEditor
{
    // The level as it looks in the editor: one Tilemap per cell kind (terrain, platform,
    // platformOneWay, platformSealed, hazard, hazardDown, breakable, grapplePost). Each
    // uses a coloured placeholder sprite (a solid 1x1, or the post marker for grapple
    // posts); the terrain layer wears the theme's ground texture when the theme has one.
    public class GridView : MonoBehaviour
    {
        [Header("Placeholder colours (match LevelLoader)")]
        public Color terrain = new Color(0.48f, 0.35f, 0.06f);
        public Color platform = new Color(0.48f, 0.31f, 0.17f);
        public Color platformOneWay = new Color(0.62f, 0.45f, 0.25f);
        public Color platformSealed = new Color(0.45f, 0.3f, 0.62f);
        public Color hazard = new Color(0.8f, 0.12f, 0f);
        public Color hazardDown = new Color(0.8f, 0.3f, 0f);
        public Color grapplePost = new Color(0.6f, 0.6f, 0.7f);
        public Color breakable = new Color(0.62f, 0.58f, 0.5f);

        [Header("Grid lines")]
        public Color gridLine = new Color(1, 1, 1, 0.06f);
        public Color gridLineMid = new Color(1, 1, 1, 0.13f);   // every 5th
        public Color gridLineBold = new Color(1, 1, 1, 0.26f);  // every 10th
        public Color gridBorder = new Color(1, 1, 1, 0.35f);    // the level rectangle itself

        // Below this many screen pixels per cell the grid lines are hidden.
        public float hideGridBelowPixelsPerCell = 6f;

        // Below this the minor lines (every cell) are skipped; the lines per 5/10 cells still show.
        public float minorLinesFromPixelsPerCell = 16f;

        // --- themed ground (claim row 95) -----------------------------------
        [Header("Themed ground (claim row 95)")]
        [Tooltip("How many cells one ground tile spans each way. Must equal the game's tile size " +
                 "in units: texture width / the texture's Pixels Per Unit (512 / 64 = 8 for " +
                 "Ground_Sky).")]
        public int groundCellsPerTile = 8;

        readonly Dictionary<CellKind, Tilemap> _maps = new Dictionary<CellKind, Tilemap>();
        readonly Dictionary<CellKind, Tile> _tiles = new Dictionary<CellKind, Tile>();
        string _groundKey = "";                 // ground path it was built for: "" = placeholder
        Tile[] _groundTiles;                    // ground-tile index % groundCellsPerTile

        EditorSession _s;
        EditorCamera _cam;
        Grid _grid;                              // the level's own grid; tile (0,0) = cell (0,0)

        void Awake()
        {
            // Takes the session on this object if there is one, otherwise any in the scene;
            // OnEnable and OnDisable skip subscribing while it is null.
            _s = GetComponent<EditorSession>() ?? FindFirstObjectByType<EditorSession>();
            _cam = FindFirstObjectByType<EditorCamera>();

            // Cell (x,y) sits at world (x + 0.5, -(y + 0.5)).
            var gridObj = new GameObject("EditorGrid");
            _grid = gridObj.AddComponent<Grid>();
            _grid.transform.SetParent(transform, false);
            // One world unit per cell, matching the 1-unit placeholder sprites and the ground
            // slices.
            _grid.cellSize = Vector3.one;

            // The last argument is the sorting order: terrain 0, platforms and breakables 1,
            // hazards 2, grapple posts 3 on top.
            MakeLayer(CellKind.Terrain, terrain, 0);
            MakeLayer(CellKind.Platform, platform, 1);
            MakeLayer(CellKind.PlatformOneWay, platformOneWay, 1);
            MakeLayer(CellKind.PlatformSealed, platformSealed, 1);
            MakeLayer(CellKind.Hazard, hazard, 2);
            MakeLayer(CellKind.HazardDown, hazardDown, 2);
            MakeLayer(CellKind.Breakable, breakable, 1);
            MakeLayer(CellKind.GrapplePost, grapplePost, 3);
        }

        void OnEnable()
        {
            if (_s == null) return;
            _s.LevelReplaced += Rebuild;
            _s.CellChanged += OnCell;
            _s.SideChanged += OnSide;
        }

        void OnDisable()
        {
            if (_s == null) return;
            _s.LevelReplaced -= Rebuild;
            _s.CellChanged -= OnCell;
            _s.SideChanged -= OnSide;
        }

        void MakeLayer(CellKind kind, Color c, int order)
        {
            var go = new GameObject("Tiles_" + kind);
            go.transform.SetParent(_grid.transform, false);
            var map = go.AddComponent<Tilemap>();
            var tr = go.AddComponent<TilemapRenderer>();
            tr.sortingOrder = order;
            _maps[kind] = map;

            Tile t = ScriptableObject.CreateInstance<Tile>();
            t.sprite = Placeholder.Sprite(kind);
            t.color = c;
            _tiles[kind] = t;
        }

        // world cell (x, y) -> tilemap index. Tilemap y runs up while our rows run
        // down, so row y sits at tilemap y = -(y + 1).
        static Vector3Int TilePos(int x, int y) { return new Vector3Int(x, -(y + 1), 0); }

        // --- themed ground ---------------------------------------------------

        // Path (relative to Assets/Resources) of the theme's ground texture, from the
        // Config/theme_art data. "" = the theme has none and the plain tile stands.
        static string GroundPathFor(string theme)
        {
            if (string.IsNullOrEmpty(theme)) return "";
            string set = theme;
            try
            {
                var res = UnityEngine.Resources.Load<TextAsset>("Config/theme_art");
                if (res != null)
                {
                    JsonObject root = MiniJson.ParseObject(res.text);
                    var themes = MiniJson.Arr(root, "themes");
                    if (themes != null) foreach (var o in themes)
                    {
                        var m = o as JsonObject;
                        if (m != null && string.Equals(MiniJson.Str(m, "theme", ""), theme,
                                StringComparison.Ordinal)) { set = MiniJson.Str(m, "set", set); break; }
                    }
                    var sets = MiniJson.Arr(root, "sets");
                    if (sets != null) foreach (var o in sets)
                    {
                        var m = o as JsonObject;
                        if (m != null && string.Equals(MiniJson.Str(m, "id", ""), set,
                                StringComparison.Ordinal)) return MiniJson.Str(m, "ground", "") ?? "";
                    }
                    // Once the config is read, a theme with no matching set, or a set with no
                    // ground, means no ground texture.
                    return "";
                }
            }
            catch (Exception) { }
            // Reached only when theme_art is missing or fails to parse; then only the "sky" set
            // has a built-in ground path.
            return string.Equals(set, "sky", StringComparison.Ordinal) ? "Ground/Ground_Sky" : "";
        }

        // One tile per (i, j) modulo the texture's cell span, so a level bigger than the
        // texture still tiles.
        Tile[] BuildGroundTiles(Texture2D tex)
        {
            // Clamped to 1 so a zero or negative inspector value cannot divide by zero or allocate
            // an empty array.
            int per = Mathf.Max(1, groundCellsPerTile);
            // Integer division drops leftover pixels: a 512 texture with 8 cells per tile gives 64
            // px per cell, and a 500 one gives 62, leaving 4 px unused.
            int u = Mathf.Max(1, tex.width / per);       // pixels per grid cell
            var arr = new Tile[per * per];
            for (int j = 0; j < per; j++)
            for (int i = 0; i < per; i++)
            {
                // tilemap y runs up, our rows run down: flip j.
                Sprite sp = Sprite.Create(tex, new Rect(i * u, (per - 1 - j) * u, u, u),
                                          new Vector2(0.5f, 0.5f), u);
                Tile t = ScriptableObject.CreateInstance<Tile>();
                t.sprite = sp;
                t.color = Color.white;
                arr[j * per + i] = t;
            }
            return arr;
        }

        // Which tile a cell of this kind stands on: the terrain layer wears the theme's ground;
        // every other kind keeps its flat colour. When there is no ground texture this is the
        // same single tile it always was.
        TileBase TileAt(CellKind k, Vector3Int pos)
        {
            if (k == CellKind.Terrain && _groundTiles != null)
            {
                int per = Mathf.Max(1, groundCellsPerTile);
                // Double modulo keeps the index in 0..per-1 for negative x: with per 8, x -1 gives
                // ((-1 % 8) + 8) % 8 = 7.
                int i = ((pos.x % per) + per) % per;
                // Inverts TilePos: tilemap y -3 gives row 2, then wraps modulo per, so rows 0..7
                // use texture rows 0..7 and row 8 starts over.
                int r = (((-(pos.y + 1)) % per) + per) % per;   // row index from tilemap y
                return _groundTiles[r * per + i];
            }
            return _tiles[k];
        }

        void OnSide()
        {
            if (RefreshGroundTiles()) Rebuild();
        }

        // true when the ground tiles changed and the terrain layer needs re-painting.
        bool RefreshGroundTiles()
        {
            string key = _s != null && _s.Level != null ? GroundPathFor(_s.Level.Theme) : "";
            // Same path as last time means the tiles already built still apply, so no reload and
            // no repaint.
            if (key == _groundKey) return false;
            _groundKey = key;
            // The old theme's tiles and their sprites are destroyed, or every switch would leak them.
            if (_groundTiles != null)
                foreach (var t in _groundTiles) { Destroy(t.sprite); Destroy(t); }
            // Cleared before loading so a missing texture leaves terrain on the flat placeholder
            // tile instead of the previous theme's ground.
            _groundTiles = null;
            if (key != "")
            {
                var tex = Resources.Load<Texture2D>(key);
                if (tex != null) _groundTiles = BuildGroundTiles(tex);
                else Debug.LogWarning("GridView: ground texture '" + key +
                    "' not found in Resources; terrain keeps the placeholder colour.");
            }
            // True even when the load failed, because terrain must still be repainted back to the
            // placeholder.
            return true;
        }

        public void Rebuild()
        {
            // Runs before painting so TileAt below already sees the ground tiles for the new
            // theme.
            RefreshGroundTiles();      // load/replace switches the theme; the ground must follow
            // Clear first, then group cells by kind and write each layer with ONE
            // SetTiles batch call: never a per-cell SetTile loop.
            foreach (var m in _maps.Values) m.ClearAllTiles();

            EditorLevel level = _s.Level;
            var byKind = new Dictionary<CellKind, List<Vector3Int>>();
            foreach (CellKind k in _maps.Keys) byKind[k] = new List<Vector3Int>();
            var raw = level.RawCells;
            for (int y = 0; y < level.Height; y++)
                for (int x = 0; x < level.Width; x++)
                {
                    CellKind k = raw[y * level.Width + x];
                    // None cells are skipped; ClearAllTiles above has already emptied them on
                    // every layer.
                    if (k != CellKind.None) byKind[k].Add(TilePos(x, y));
                }

            foreach (var kv in byKind)
            {
                if (kv.Value.Count == 0) continue;
                Vector3Int[] pos = kv.Value.ToArray();
                TileBase[] tiles = new TileBase[pos.Length];
                for (int i = 0; i < tiles.Length; i++) tiles[i] = TileAt(kv.Key, pos[i]);
                // Each layer holds only its own kind, so positions and tiles line up index for
                // index in this one call.
                _maps[kv.Key].SetTiles(pos, tiles);   // positions first, one call per layer
            }
        }

        void OnCell(GridPos p)
        {
            Vector3Int tp = TilePos(p.x, p.y);
            CellKind now = _s.Level.Get(p);
            // Clear every layer but the new home.
            foreach (var kv in _maps)
                kv.Value.SetTile(tp, kv.Key == now ? TileAt(now, tp) : null);
        }

        // --- grid lines --------------------------------------------------------
        //
        // Drawn with GL in OnRenderObject, not a LineRenderer per cell; GL appends to the
        // pass the editor camera is already rendering, and the material is created once.

        Material _lineMat;

        void OnRenderObject()
        {
            // OnRenderObject runs for every camera, so drawing is limited to the editor camera.
            if (_s == null || _cam == null || Camera.current != _cam.Cam) return;

            if (_lineMat == null)
            {
                // "Hidden/Internal-Colored" is Unity's own vertex-colour line shader; GL
                // vertices take their colour from GL.Color.
                var sh = Shader.Find("Hidden/Internal-Colored");
                _lineMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
                // With depth writes off, the lines do not hide anything drawn after them.
                _lineMat.SetInt("_ZWrite", 0);
            }

            EditorLevel level = _s.Level;
            _lineMat.SetPass(0);
            GL.PushMatrix();
            GL.Begin(GL.LINES);

            float ppc = _cam.PixelsPerCell;
            if (_s.ShowGrid && ppc >= hideGridBelowPixelsPerCell)
            {
                bool minor = ppc >= minorLinesFromPixelsPerCell;
                int x0, y0, x1, y1;
                _cam.VisibleCells(level, out x0, out y0, out x1, out y1);
                // Overwrites y0/y1 from VisibleCells with grid rows, which are negated below to
                // give world y.
                _cam.VisibleRows(out y0, out y1);   // in grid rows, not world y

                for (int x = x0; x <= x1; x++)
                {
                    // Lines on multiples of 5 survive at low zoom; the minor flag only adds the
                    // in-between lines.
                    if (x % 5 != 0 && !minor) continue;
                    GL.Color(x % 10 == 0 ? gridLineBold : x % 5 == 0 ? gridLineMid : gridLine);
                    GL.Vertex3(x, -y0, 0); GL.Vertex3(x, -y1, 0);
                }
                for (int edge = y0; edge <= y1; edge++)
                {
                    if (edge % 5 != 0 && !minor) continue;
                    GL.Color(edge % 10 == 0 ? gridLineBold : edge % 5 == 0 ? gridLineMid : gridLine);
                    GL.Vertex3(x0, -edge, 0); GL.Vertex3(x1, -edge, 0);
                }
            }

            // The level's rectangle, always (so the border is findable even at low zoom).
            GL.Color(gridBorder);
            // Four separate segments, since GL.LINES takes vertices in pairs and does not join
            // them into a strip.
            GL.Vertex3(0, 0, 0); GL.Vertex3(level.Width, 0, 0);
            GL.Vertex3(level.Width, 0, 0); GL.Vertex3(level.Width, -level.Height, 0);
            GL.Vertex3(level.Width, -level.Height, 0); GL.Vertex3(0, -level.Height, 0);
            GL.Vertex3(0, -level.Height, 0); GL.Vertex3(0, 0, 0);

            GL.End();
            GL.PopMatrix();
        }
    }

    // The placeholder sprites: a solid 1x1, the grapple post marker, and a 16x16
    // star. Built once, shared.
    public static class Placeholder
    {
        static Sprite _full, _post, _star;

        public static Sprite Sprite(CellKind k)
        {
            return k == CellKind.GrapplePost ? Post : Full;
        }

        public static Sprite Full
        {
            get
            {
                // Each sprite is made on first request and then reused by every layer that asks
                // for it.
                if (_full != null) return _full;
                var tex = new Texture2D(1, 1);
                tex.SetPixel(0, 0, Color.white);
                tex.Apply();
                _full = UnityEngine.Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
                return _full;
            }
        }

        public static Sprite Post
        {
            get
            {
                if (_post != null) return _post;
                var tex = new Texture2D(16, 16) { filterMode = FilterMode.Point };
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                        tex.SetPixel(x, y, (x >= 6 && x <= 9) ? Color.white : Color.clear);
                tex.Apply();
                // 16 px / 16 ppu = a 1x1 world sprite.
                _post = UnityEngine.Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 16f);
                return _post;
            }
        }

        public static Sprite Star
        {
            get
            {
                if (_star != null) return _star;
                var tex = new Texture2D(16, 16) { filterMode = FilterMode.Point };
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                    {
                        // diamond
                        float dx = Mathf.Abs(x - 7.5f), dy = Mathf.Abs(y - 7.5f);
                        // Pixels whose Manhattan distance from the centre 7.5,7.5 is at most 7.
                        tex.SetPixel(x, y, (dx + dy <= 7f) ? Color.white : Color.clear);
                    }
                tex.Apply();
                _star = UnityEngine.Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 16f);
                return _star;
            }
        }
    }
}
