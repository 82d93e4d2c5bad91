using System.Collections.Generic;
using UnityEngine;

namespace Maui
{
    /// <summary>
    /// Instantiates a level from LevelData and the LevelGeometry layout engine.
    /// Each level is a JSON TextAsset exported from the level editor. The geometry math
    /// lives in LevelGeometry; this class only does the Unity asset loading
    /// (prefabs/sprites/catalogues) and the scene instantiation.
    /// </summary>
    public class LevelLoader : MonoBehaviour
    {
        [Tooltip("Level JSON files exported from the level editor, in play order.")]
        public TextAsset[] levels;

        [Header("Optional visual prefabs (scaled to fit each box)")]
        public GameObject terrainPrefab;
        public GameObject platformPrefab;
        public GameObject hazardPrefab;
        public GameObject grapplePrefab;
        public GameObject moverPrefab;
        public GameObject breakablePrefab;
        public PowerUp powerupPrefab;

        [Header("Ground & platform art (tiled, not stretched)")]
        [Tooltip("A ground-texture sprite (e.g. one 1×1-unit dirt/sand tile). Import it with Mesh Type = Full Rect and Wrap Mode = Repeat so SpriteRenderer.Tiled can repeat it seamlessly. A 210-cell-wide terrain run is one Box, so this is tiled across its width rather than stretched — a single stretched image would smear into a blur over that distance. Leave empty to keep terrainPrefab / the flat-colour fallback. As of §19 (2026-09-26) this should be the GRASS-FREE version of the sand texture — any hand-painted top-edge detail (grass tufts) belongs in groundGrassCap below, not in this tile, since this tile still repeats horizontally across the whole run.")]
        public Sprite groundTile;
        [Tooltip("A platform-texture sprite (e.g. wood planks or stone), same tiling rules as groundTile. Leave empty to keep platformPrefab / the flat-colour fallback.")]
        public Sprite platformTile;

        [Header("Hazard and mover art (2026-10-05, tree theme)")]
        [Tooltip("Spike hazard art: left cap, tileable middle, right cap. Leave empty to load Resources/Hazards/Spikes_Tree_Left, _Mid and _Right. If any of the three is missing the red placeholder quad is used. hazardPrefab, if assigned, still wins.")]
        public Sprite hazardLeft;
        public Sprite hazardMid;
        public Sprite hazardRight;
        [Tooltip("Mover (ferry and lift) art, tiled like platformTile. Leave empty to load Resources/Movers/Movers_Tile. moverPrefab, if assigned, still wins.")]
        public Sprite moverTile;
        [Tooltip("2026-10-05 (Q99): optional override for the theme-to-art mapping. Leave empty to read Resources/Config/theme_art.json. A level's `theme` picks the art set (hazard, platform, mover); the Inspector hazard and mover sprites above apply only to the default set (Tree).")]
        public TextAsset themeArtJson;
        ThemeArt.Set _artSet;

        [Tooltip("§19 (2026-09-26) — a separate, mostly-transparent sprite holding ONLY the grass/shell/driftwood top-edge detail (see GROUND_TEXTURE_BRIEF.md), cut out of the original Ground_Sand_01.png and overlaid on top of the surface cap instead of baked into the tiling ground texture. Rendered once, non-tiled vertically, flush with the terrain's true top edge, tiled horizontally only. Leave empty to render the surface cap with no grass overlay.")]
        public Sprite groundGrassCap;

        [Header("Sky — whole-level backdrop, behind everything (§10.3)")]
        [Tooltip("A single tileable image (e.g. bg_tile.png) repeated across the full level width and the fixed viewport height. Sits behind terrain, platforms and the §10.2 backdrops below. Global for now — one sky for every level, not level data; a per-level or per-theme sky is a LevelData schema change for later if it's ever needed. Import with Mesh Type = Full Rect and Wrap Mode = Repeat, same as groundTile/platformTile, so SpriteRenderer.Tiled can repeat it.")]
        public Sprite skyTile;

        [Header("Parallax sky — replaces the flat Sky Tile when layers are present (§10.3)")]
        [Tooltip("Back-to-front layers, each a seamless-in-X sprite that follows the camera at its own scroll factor. If empty and 'Auto Load Shore Background' is on, Resources/Backgrounds/Bg_Shore_Sky_01 (scroll 0.08) and Bg_Shore_Land_01 (scroll 0.25) are used. If nothing resolves, the flat Sky Tile above is used exactly as before.")]
        public ParallaxLayerDef[] parallaxLayers;

        [Tooltip("Load the two default shore layers from Resources/Backgrounds when 'Parallax Layers' is empty. Turn off to force the flat Sky Tile.")]
        public bool autoLoadShoreBackground = true;

        [Tooltip("Sorting order for the sky. Must stay below backdropSortingOrder (default −5) so the sky sits behind the rock faces / tree branches too, not just terrain and platforms.")]
        public int skySortingOrder = -10;

        [Header("Backdrops — decorative art behind elevated platforms (§10.2)")]
        [Tooltip("A tree with a branch that is the platform, a rock face a platform sits on, etc. Catalogue ids referenced from a level's \"backdrops\" array resolve here. Not collidable, not hookable — purely visual, drawn behind terrain/platforms.")]
        public BackdropArt[] backdropCatalogue;

        [System.Serializable]
        public class BackdropArt
        {
            [Tooltip("Matches a level's backdrops[].sprite id, e.g. \"tree_branch_oak\", \"rock_face_01\".")]
            public string id;
            [Tooltip("Import with a pivot set to the exact pixel the platform should sit on (e.g. the top of the branch) — that pivot, not this component, is what lines the art up with the platform box.")]
            public Sprite sprite;
        }

        [Tooltip("Sorting order for backdrop sprites. Terrain/platforms render at 0, so this must stay negative to sit behind them; keep it above any far sky/parallax layer's own sorting order.")]
        public int backdropSortingOrder = -5;

        [Header("Item icons & pickup audio (kupu items)")]
        [Tooltip("Maps a level's powerup item id (LevelData.Cell.item, e.g. \"matau\") to its icon sprite and pickup audio clip — same id-string-in-data / asset-in-catalogue pattern as backdropCatalogue above. A plain untyped star (item == \"\", or an id with no entry here) keeps the flat gold-quad fallback and plays no pickup sound. Added 2026-09-29 for the matau (fish-hook) decision: its icon reuses the hook's own sprite rather than a separately commissioned one.")]
        public ItemArt[] itemArtCatalogue;

        [Tooltip("A single shared soft-glow sprite drawn behind every item icon (matau included), so a dark silhouette doesn't disappear against busy backdrop art — flagged from the 2026-09-29 gameplay recording. One reusable asset, not a per-item commission; applied to any powerup that resolves an icon from itemArtCatalogue above. Leave unassigned to fall back to the plain icon with no glow.")]
        public Sprite iconHalo;

        [Tooltip("Fraction of each cap's width that sits OUTSIDE the hit box (the rooted stump). The spikes fill the box.")]
        [Range(0f, 0.5f)] public float hazardCapOverhang = 0.3f;
        [Tooltip("Fraction of the art's height that hangs BELOW the log's base line (the vines). The base line sits on the hazard box's bottom edge, which is the ground line.")]
        [Range(0f, 1f)] public float hazardBaseline = 0.396f;
        [Tooltip("Sorting order of the whole hazard. Must stay above backdropSortingOrder (-5) and below the terrain surface (-2), so the vines that hang under the log are hidden by the ground.")]
        public int hazardSortingOrder = -4;

        [System.Serializable]
        public class ItemArt
        {
            [Tooltip("Matches a level's items[].id and powerups[].item, e.g. \"matau\".")]
            public string id;
            [Tooltip("Reused freely — e.g. matau's icon is the same sprite asset as the hook tip, not a new commission.")]
            public Sprite icon;
            [Tooltip("Played once, on pickup, via GameManager's shared one-shot AudioSource.")]
            public AudioClip pickupAudio;
        }

        [Tooltip("§13 fix — colour used to fill the ground BELOW its 1-unit surface strip (see PlaceTerrain). Everything below the surface cap (and its grass overlay) is this flat colour. Default sampled from Ground_Sand_01.png's own dirt tone so the seam is invisible; only visible at all if the camera ever looks below ground level.")]
        public Color groundFillColor = new Color(192f / 255f, 152f / 255f, 90f / 255f);

        [Tooltip("Height, in Unity units, of groundGrassCap when drawn — independent of groundTile's own tiling height so the cap's vertical size can be tuned without touching sprite import settings. Default 0.18 matches a 92px-tall cap image at the ground tile's own 512 px-per-unit convention (§10 of MECHANICS_SPEC.md); adjust to taste if the cap art changes size.")]
        public float groundGrassCapHeight = 0.18f;

        Transform _root;
        static Sprite _white;

        public LevelGeometry Geometry { get; private set; }
        public List<PowerUp> PowerUps { get; } = new List<PowerUp>();

        List<(MovingPlatform mover, Transform view)> _moverViews = new List<(MovingPlatform, Transform)>();
        List<(BreakableBlock block, GameObject view)> _breakableViews = new List<(BreakableBlock, GameObject)>();
        LevelData.Run[] _hazardRuns = System.Array.Empty<LevelData.Run>();

        /// <summary>Movers and breakables move or vanish at runtime, so their view transforms
        /// are synced from the geometry every frame.</summary>
        void LateUpdate()
        {
            foreach (var (mover, view) in _moverViews)
                if (view != null) view.position = mover.Current.Center;
            foreach (var (block, view) in _breakableViews)
                if (view != null && view.activeSelf == block.Broken) view.SetActive(!block.Broken);
        }

        public int LevelCount => levels?.Length ?? 0;

        /// <summary>Loads level `index` (bounded — clamps nothing, returns null if missing).</summary>
        public LevelGeometry Load(int index, GameConfig cfg)
        {
            // Out-of-range or unset levels log an error and return null without clearing the
            // current level.
            if (levels == null || index < 0 || index >= levels.Length || levels[index] == null)
            {
                Debug.LogError($"Level {index} not found.");
                return null;
            }
            return LoadFromJson(levels[index].text, cfg);
        }

        public LevelGeometry LoadFromJson(string json, GameConfig cfg)
        {
            // Clear must run before Build and spawn so all new views go under a fresh root.
            // Destroy is deferred to the end of the frame, so the old root still exists for the
            // rest of this frame.
            Clear();
            var data = LevelData.FromJson(json);
            _artSet = ThemeArt.Resolve(data.theme, themeArtJson);
            Geometry = LevelGeometry.Build(data, cfg);
            // Hazard runs are read by index alongside Geometry.Hazards. The bounds check below
            // makes an extra hazard face up.
            _hazardRuns = data.hazards;
            SpawnVisuals(cfg);
            Debug.Log($"Level loaded: \"{Geometry.Name}\" — {Geometry.Solids.Count} solids, " +
                      $"{Geometry.PowerupCells.Count} power-ups, {Geometry.Width} cells wide");
            return Geometry;
        }

        public void Clear()
        {
            if (_root != null) Destroy(_root.gameObject);
            // Every load, or every Clear, makes a new root, so everything spawned here is removed
            // together by destroying it.
            _root = new GameObject("LevelRoot").transform;
            _root.SetParent(transform, false);
            PowerUps.Clear();
        }

        void SpawnVisuals(GameConfig cfg)
        {
            SpawnSky(cfg);
            SpawnBackdrops();

            // A non-default theme with its own ground art replaces the ground tile and the
            // terrain prefab, and gets no grass cap laid over it.
            var groundArt = _artSet != null && !ThemeArt.IsDefault(_artSet, themeArtJson)
                ? ThemeArt.LoadSprite(_artSet.ground) : null;
            bool themedGround = groundArt != null;

            foreach (var b in Geometry.Terrain)
                PlaceTerrain(themedGround ? null : terrainPrefab,
                    themedGround ? groundArt : groundTile, b, cfg,
                    new Color(0.48f, 0.35f, 0.06f), themedGround);

            foreach (var b in Geometry.Platforms)
            {
                // Themed art is tried first. If it declines, the prefab, tiled sprite and flat
                // quad follow in that order.
                if (!TryPlaceArtPlatform(b))
                    PlacePlatform(platformPrefab, platformTile, b, new Color(0.48f, 0.31f, 0.17f));
            }

            // Sealed platforms get a translucent purple overlay — the tell that this surface
            // stops hook pass-through.
            foreach (var p in Geometry.SealedPlatforms)
                MakeQuad("SealedPlatform", p, new Color(0.55f, 0.35f, 0.85f, 0.55f));

            for (int i = 0; i < Geometry.Hazards.Count; i++)
                PlaceHazard(Geometry.Hazards[i],
                    i < _hazardRuns.Length && _hazardRuns[i].facing == "down");
            foreach (var b in Geometry.Grapples)
                Place(grapplePrefab, b, "Grapple", new Color(0.6f, 0.6f, 0.7f));

            _moverViews.Clear();
            foreach (var m in Geometry.Movers)
            {
                GameObject view;
                if (moverPrefab != null)
                {
                    view = Instantiate(moverPrefab, _root);
                    // No position is set here; LateUpdate moves the view to the mover's centre
                    // each frame.
                    view.transform.localScale = new Vector3(m.Current.w, m.Current.h, 1f);
                }
                else view = MakeMover(m.Current);
                _moverViews.Add((m, view.transform));
            }

            _breakableViews.Clear();
            foreach (var b in Geometry.Breakables)
            {
                GameObject view;
                if (breakablePrefab != null)
                {
                    view = Instantiate(breakablePrefab, _root);
                    view.transform.position = b.Bounds.Center;
                    view.transform.localScale = new Vector3(b.Bounds.w, b.Bounds.h, 1f);
                }
                else view = MakeQuad("Breakable", b.Bounds, new Color(0.62f, 0.58f, 0.5f));
                _breakableViews.Add((b, view));
            }

            // Icon and pickup audio per powerup, keyed off the item id carried alongside
            // each powerup box (index-aligned by LevelGeometry.Build) — see itemArtCatalogue.
            Dictionary<string, ItemArt> artById = null;
            if (itemArtCatalogue != null)
            {
                artById = new Dictionary<string, ItemArt>();
                foreach (var art in itemArtCatalogue)
                    if (art != null && !string.IsNullOrEmpty(art.id)) artById[art.id] = art;
            }

            for (int i = 0; i < Geometry.PowerupCells.Count; i++)
            {
                var b = Geometry.PowerupCells[i];
                PowerUp p;
                if (powerupPrefab != null) p = Instantiate(powerupPrefab, _root);
                else
                {
                    var go = MakeQuad("PowerUp", b, new Color(1f, 0.84f, 0f));
                    p = go.AddComponent<PowerUp>();
                }
                // This overrides any position the prefab carried; the box's centre is the pickup's
                // location.
                p.transform.position = b.Center;
                p.Bounds = b;

                // item for this powerup box, or none
                string item = i < Geometry.PowerupItems.Count ? Geometry.PowerupItems[i] : "";
                // The icon, halo and clip are set only on a catalogue hit. Otherwise the prefab's
                // or fallback quad's defaults are kept.
                if (!string.IsNullOrEmpty(item) && artById != null && artById.TryGetValue(item, out var art))
                {
                    p.SetIcon(art.icon, iconHalo);
                    p.PickupClip = art.pickupAudio;
                }

                PowerUps.Add(p);
            }
        }

        void Place(GameObject prefab, Box b, string label, Color fallback)
        {
            // With no prefab, the label and fallback colour go to a flat quad of the same box.
            if (prefab == null) { MakeQuad(label, b, fallback); return; }
            var go = Instantiate(prefab, _root);
            go.name = label;
            go.transform.position = b.Center;
            // The prefab is scaled to the box, assuming its art is one unit across at scale 1.
            go.transform.localScale = new Vector3(b.w, b.h, 1f);
        }

        void PlacePlatform(GameObject prefab, Sprite tile, Box b, Color fallback)
        {
            if (prefab != null) { Place(prefab, b, "Platform", fallback); return; }
            if (tile == null) { MakeQuad("Platform", b, fallback); return; }

            // Tiled rather than stretched: a single stretched image smears into a blur over
            // more than a couple of cells. Tiled + Wrap Mode = Repeat repeats the texture
            // seamlessly across b.w; the collider still comes from b, unchanged.
            var go = new GameObject("Platform");
            go.transform.SetParent(_root, false);
            go.transform.position = b.Center;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = tile;
            sr.drawMode = SpriteDrawMode.Tiled;
            // With Tiled mode, size is in world units, so the sprite repeats every tile's width
            // across b.w.
            sr.size = new Vector2(b.w, b.h);
        }

        /// <summary>
        /// Renders one full terrain Box (e.g. a complete 210-cell plateau) as a layered composite:
        ///   1. The ground tile, tiled (SpriteRenderer.Tiled, never stretched) from the box's
        ///      drawn bottom up to its top edge.
        ///   2. (groundGrassCap != null, unthemed ground) The grass/shell/driftwood detail as its
        ///      own mostly-transparent sprite, tiled horizontally across the full box width,
        ///      flush with the box's true top edge, groundGrassCapHeight tall.
        ///   3. A flat groundFillColor rectangle (or the theme's ground fill) from the drawn
        ///      bottom up to the box's own bottom edge, behind the surface.
        /// </summary>
        void PlaceTerrain(GameObject prefab, Sprite tile, Box b, GameConfig cfg, Color fallback, bool themedGround = false)
        {
            // The drawn bottom of the box is decided per box by whether another terrain box
            // borders its top edge from below:
            //   • WITH something beneath it (a mesa on a ground plateau): draw down to the top
            //     of that box, but never above the camera-depth floor.
            //   • ALONE, and raised above the lowest terrain: draw from its own bottom edge.
            //   • Otherwise: draw down to the camera-depth floor, so no gap shows below it.
            float cameraDepthFloor =
                Mathf.Min(-cfg.viewportHeight * 2f,
                          -Mathf.Max(Geometry.Height, cfg.viewportHeight) - cfg.viewportHeight);
            float groundYBottom = cameraDepthFloor;
            float lowestTerrainY = float.MaxValue;
            // The lowest terrain y across the level tells a raised, unsupported box apart from
            // base ground.
            foreach (var g in Geometry.Terrain)
                lowestTerrainY = Mathf.Min(lowestTerrainY, g.y);
            // The nearest box whose top face lies at or below this one's bottom face and
            // overlaps it horizontally.
            float surfaceTop = float.NegativeInfinity;
            foreach (var other in Geometry.Terrain)
            {
                if (ReferenceEquals(other, b)) continue;
                // The 0.001 tolerance lets boxes whose faces exactly touch still count as stacked,
                // despite float rounding.
                if (other.Top > b.y + 0.001f) continue;                 // other reaches above b's bottom
                // Boxes that only touch b at a side edge are excluded, so a neighbour beside b is
                // never treated as lying beneath it.
                if (other.x + other.w <= b.x + 0.001f) continue;        // other entirely left of b
                if (other.x >= b.x + b.w - 0.001f) continue;            // other entirely right of b
                surfaceTop = Mathf.Max(surfaceTop, other.Top);
            }
            // The lower box's top wins, but the Max keeps the drawn bottom from going below the
            // camera-depth floor. A lone raised box is drawn only from its own bottom. The lowest
            // box (or any box at that height) runs down to the floor.
            if (surfaceTop > float.NegativeInfinity)
                groundYBottom = Mathf.Max(groundYBottom, surfaceTop);
            else if (b.y > lowestTerrainY + 0.001f)
                groundYBottom = b.y;

            if (prefab != null)
            {
                // Prefab path: a single sprite scaled to the extended box directly.
                var terrainBox = new Box(b.x, groundYBottom, b.w, b.Top - groundYBottom);
                Place(prefab, terrainBox, "Terrain", fallback);
                return;
            }
            if (tile == null)
            {
                // Flat-colour fallback when art is missing, scoped to the extended box.
                var terrainBox = new Box(b.x, groundYBottom, b.w, b.Top - groundYBottom);
                MakeQuad("Terrain", terrainBox, fallback);
                return;
            }

            // --- Layer 1: tiled surface from the drawn bottom to the box's top edge.
            var surface = new Box(b.x, groundYBottom, b.w, b.Top - groundYBottom);
            var surfaceGo = new GameObject("Terrain_Surface");
            surfaceGo.transform.SetParent(_root, false);
            surfaceGo.transform.position = surface.Center;
            var sr = surfaceGo.AddComponent<SpriteRenderer>();
            sr.sprite = tile;
            sr.drawMode = SpriteDrawMode.Tiled;
            sr.size = new Vector2(surface.w, surface.h);
            sr.sortingOrder = -2;

            // --- Layer 2: grass/shell/driftwood overlay, on top of the surface, flush
            //    with the box's true top edge.
            if (!themedGround && groundGrassCap != null && groundGrassCapHeight > 0f)
            {
                // The cap's top edge equals b.Top, so it overlays the top groundGrassCapHeight of
                // the surface and never extends above the box.
                var capBox = new Box(b.x, b.Top - groundGrassCapHeight, b.w, groundGrassCapHeight);
                var capGo = new GameObject("Terrain_GrassCap");
                capGo.transform.SetParent(_root, false);
                capGo.transform.position = capBox.Center;
                var capSr = capGo.AddComponent<SpriteRenderer>();
                capSr.sprite = groundGrassCap;
                capSr.drawMode = SpriteDrawMode.Tiled;
                capSr.size = new Vector2(capBox.w, capBox.h);
                capSr.sortingOrder = -1;
            }

            // --- Layer 3: flat fill from the drawn bottom up to the box's own bottom edge.
            //    Skipped when the box is drawn from its own bottom edge.
            float fillHeight = b.y - groundYBottom;
            if (fillHeight > 0f)
            {
                var fillBox = new Box(b.x, groundYBottom, b.w, fillHeight);
                var fillGo = new GameObject("Terrain_Fill");
                fillGo.transform.SetParent(_root, false);
                fillGo.transform.position = fillBox.Center;
                fillGo.transform.localScale = new Vector3(fillBox.w, fillBox.h, 1f);
                var fillSr = fillGo.AddComponent<SpriteRenderer>();
                fillSr.sprite = WhiteSprite;
                Color fill = groundFillColor;
                // The theme's fill colour applies only to themed ground, and only if it parses as
                // an HTML colour. A bad or empty string keeps groundFillColor.
                if (themedGround && _artSet != null && !string.IsNullOrEmpty(_artSet.groundFill) &&
                    ColorUtility.TryParseHtmlString(_artSet.groundFill, out var t))
                    fill = t;
                fillSr.color = fill;
                // Sort orders, back to front: sky -10 (parallax -12/-11), backdrops -5, hazards
                // -4, fill -3, surface -2, grass cap -1, then platforms and other pieces at the
                // default 0.
                fillSr.sortingOrder = -3;
            }
        }

        /// <summary>Spawns the whole-level backdrop sprite(s) (§10.3) — resolved, in order:
        /// Inspector parallaxLayers, then auto-loaded shore layers, then the flat Sky Tile.</summary>
        void SpawnSky(GameConfig cfg)
        {
            var parallax = ResolveParallaxLayers();
            if (parallax != null && parallax.Length > 0)
            {
                var skyGo = new GameObject("ParallaxSky");
                skyGo.transform.SetParent(_root, false);
                skyGo.AddComponent<ParallaxBackground>().Build(parallax,
                    cfg.viewportWidth, cfg.viewportHeight);
                return;
            }

            // With no parallax layers and no sky tile, no backdrop is drawn at all.
            if (skyTile == null) return;

            // Spans the full level width, and the level's height (at least one viewport)
            // below the world origin.
            var skyGo2 = new GameObject("Sky");
            skyGo2.transform.SetParent(_root, false);
            float skyHeight = Mathf.Max(Geometry.Height, cfg.viewportHeight);
            // The sky is centred so that its top edge is at y = 0 and it hangs skyHeight below.
            skyGo2.transform.position = new Vector3(Geometry.Width * 0.5f, -skyHeight * 0.5f, 0f);
            var sr = skyGo2.AddComponent<SpriteRenderer>();
            sr.sprite = skyTile;
            sr.drawMode = SpriteDrawMode.Tiled;
            sr.size = new Vector2(Geometry.Width, skyHeight);
            sr.sortingOrder = skySortingOrder;
        }

        /// <summary>Inspector layers win as soon as any of them has a sprite; otherwise the two
        /// shore layers are loaded from Resources when enabled. Null means the flat Sky Tile.</summary>
        ParallaxLayerDef[] ResolveParallaxLayers()
        {
            if (parallaxLayers != null)
            {
                foreach (var l in parallaxLayers)
                    if (l != null && l.sprite != null)
                        return parallaxLayers;
            }
            if (!autoLoadShoreBackground) return null;

            var sky = Resources.Load<Sprite>("Backgrounds/Bg_Shore_Sky_01");
            var land = Resources.Load<Sprite>("Backgrounds/Bg_Shore_Land_01");
            // Returns null only if both shore sprites are missing. If just one loads, the other
            // layer is passed on with a null sprite.
            if (sky == null && land == null) return null;
            return new[]
            {
                new ParallaxLayerDef { sprite = sky,  scroll = 0.08f, sortingOrder = -12 },
                new ParallaxLayerDef { sprite = land, scroll = 0.25f, sortingOrder = -11 },
            };
        }

        /// <summary>
        /// Spawns each level-data backdrop at its own pivot. Sprite resolves through
        /// backdropCatalogue by id; a missing id or an unassigned/missing sprite falls back
        /// to a faint, untextured green-tinted quad — so a typo, or authored-but-not-
        /// yet-art'd level data, is visibly obvious in-game rather than failing silently.
        /// Rendered behind terrain/platforms via backdropSortingOrder.
        /// </summary>
        void SpawnBackdrops()
        {
            // Catalogue dictionary built once per call, not once per backdrop.
            Dictionary<string, Sprite> byId = null;
            if (backdropCatalogue != null)
            {
                byId = new Dictionary<string, Sprite>();
                foreach (var art in backdropCatalogue)
                    if (art != null && !string.IsNullOrEmpty(art.id) && art.sprite != null)
                        byId[art.id] = art.sprite;
            }

            foreach (var (pos, spriteId, dataScale, fitGround) in Geometry.Backdrops)
            {
                var go = new GameObject("Backdrop_" + spriteId);
                go.transform.SetParent(_root, false);
                go.transform.position = pos;

                var sr = go.AddComponent<SpriteRenderer>();
                sr.sortingOrder = backdropSortingOrder;

                if (byId != null && byId.TryGetValue(spriteId, out var sprite) && sprite != null)
                {
                    sr.sprite = sprite;
                    float scale = ResolveScale(spriteId, pos, sprite, dataScale, fitGround);
                    go.transform.localScale = new Vector3(scale, scale, 1f);
                }
                else
                {
                    // fallback — faint tint, clearly "not art", never silently invisible
                    sr.sprite = WhiteSprite;
                    sr.color = new Color(0.2f, 0.45f, 0.2f, 0.35f);
                    // The fallback quad is 4 units square times the data scale, because
                    // WhiteSprite is 1 unit at scale 1.
                    go.transform.localScale = new Vector3(4f * dataScale, 4f * dataScale, 1f);
                }
            }
        }

        /// <summary>A backdrop with fitGround set is scaled so that the sprite's extent below its
        /// pivot (from sprite.bounds) exactly reaches the top of the terrain box beneath it.
        /// Falls back to the data scale when no terrain is found or the numbers are not sane.</summary>
        float ResolveScale(string spriteId, Vector2 pos, Sprite sprite, float dataScale, bool fitGround)
        {
            if (!fitGround) return dataScale;

            float? groundTop = GroundYBelow(pos.x);
            if (groundTop == null)
            {
                Debug.LogWarning($"Backdrop '{spriteId}' at {pos}: fitGround is set but no terrain was " +
                                 $"found below x={pos.x} (over a pit?) — using data scale {dataScale} instead.");
                return dataScale;
            }

            // Example: the pivot sits 3 units above the asset's bottom, pos.y = 10 and the ground
            // top is 4. The desired reach is 6, so the scale is 6 / 3 = 2.
            float beneathPivot = -sprite.bounds.min.y; // local units from pivot to the asset's bottom edge
            float desiredTotal = pos.y - groundTop.Value;
            // A pivot at or below the asset's bottom edge, or a pivot at or under the ground,
            // would give a zero, negative or unbounded scale.
            if (beneathPivot <= 0.0001f || desiredTotal <= 0f)
            {
                Debug.LogWarning($"Backdrop '{spriteId}' at {pos}: fitGround couldn't compute a sane scale " +
                                 $"(reach below pivot {beneathPivot}, desired reach {desiredTotal}) — using data scale {dataScale} instead.");
                return dataScale;
            }
            return desiredTotal / beneathPivot;
        }

        /// <summary>Top edge of the first terrain box whose x-range covers `x`, or null if none
        /// (e.g. over a pit).</summary>
        float? GroundYBelow(float x)
        {
            if (Geometry == null) return null;
            foreach (var terr in Geometry.Terrain)
                if (x >= terr.Left && x < terr.Right)
                    return terr.Top;
            return null;
        }

        /// <summary>
        /// Hazards drawn from three pieces: a left cap, a tiled middle and a right cap, facing
        /// up or (flipped) down.
        ///
        ///   hazardCapOverhang  : the caps stick past the hit box by this fraction of their own width.
        ///   hazardBaseline     : the art's base line is this fraction of the art height from its
        ///                        bottom, and sits on the hit box's bottom edge (or, facing down, its
        ///                        top edge). The hit box itself is untouched.
        ///   hazardSortingOrder : between the backdrops and the terrain surface, so the vines that hang
        ///                        under the log are hidden by the ground rather than drawn over it.
        /// A non-default theme uses its own art, overhang and baseline.
        /// </summary>
        void PlaceHazard(Box b, bool down = false)
        {
            // hazardPrefab, if assigned, overrides the art.
            var fallback = new Color(0.8f, 0.12f, 0f);
            if (hazardPrefab != null) { Place(hazardPrefab, b, "Hazard", fallback); return; }

            // The Inspector sprites are the default (Tree) set's art, so they apply only when this
            // level uses that set; any other set resolves its own.
            var set = _artSet ?? ThemeArt.Resolve("", themeArtJson);
            bool tree = ThemeArt.IsDefault(set, themeArtJson);
            // Each Inspector sprite is used only for the default set, and only when assigned.
            // Otherwise the set's "<hazard>_Left/_Mid/_Right" resources are loaded. Missing any
            // one of the three falls back to the flat quad.
            var left  = tree && hazardLeft  != null ? hazardLeft  : ThemeArt.LoadSprite(set.hazard + "_Left");
            var mid   = tree && hazardMid   != null ? hazardMid   : ThemeArt.LoadSprite(set.hazard + "_Mid");
            var right = tree && hazardRight != null ? hazardRight : ThemeArt.LoadSprite(set.hazard + "_Right");
            if (left == null || mid == null || right == null) { MakeQuad("Hazard", b, fallback); return; }

            // A non-default theme takes its overhang and baseline from its art set, so the
            // Inspector sliders affect only the Tree art.
            float overhang = tree ? hazardCapOverhang : set.capOverhang;
            float baseline = tree ? hazardBaseline    : set.baseline;

            var root = new GameObject("Hazard").transform;
            root.SetParent(_root, false);

            // Baseline measured from the art's own bounds, so it holds wherever the export's pivot
            // sits (and for an upside-down hazard, the same baseline lands on the ceiling line).
            float artH = left.bounds.size.y;
            // Upward hazards put the art's base line on the box's bottom edge. Example: with artH
            // = 2, baseline 0.396 and b.y = 0, the centre is 0 - 0.792 + 1 = 0.208, so the art
            // spans -0.792..1.208 and its base line sits at 0. Facing down (flipY), the same base
            // line lands on the box's top edge instead.
            float y = down ? b.y + b.h + baseline * artH - artH * 0.5f
                           : b.y - baseline * artH + artH * 0.5f;

            float lw = left.bounds.size.x, rw = right.bounds.size.x;
            // lx and rx are the inner edges of the two caps. Example: lw = 1, overhang 0.3, b.x =
            // 0 gives lx = 0.7. The left cap is then centred at 0.2 and spans -0.3..0.7, so 0.3 of
            // its width lies outside the hit box.
            float lx = b.x + lw * (1f - overhang), rx = b.x + b.w - rw * (1f - overhang);

            // The middle strip is one unit wider than the gap between the caps, reaching half a
            // unit under each one. It is skipped only when that width drops to 0.01 or less, i.e.
            // when the caps overlap by almost a unit.
            if (rx - lx + 1f > 0.01f)
            {
                var go = new GameObject("Mid"); go.transform.SetParent(root, false);
                go.transform.position = new Vector3((lx + rx) * 0.5f, y, 0.01f);   // behind the caps at any sort order
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = mid; sr.drawMode = SpriteDrawMode.Tiled;
                // The width runs along X only. The height is the mid sprite's own height, so the
                // tiled strip never stretches vertically.
                sr.size = new Vector2(rx - lx + 1f, mid.bounds.size.y);
                sr.sortingOrder = hazardSortingOrder;
                sr.flipY = down;
            }
            // These x positions are cap centres, half a cap width outboard of lx and rx. They must
            // stay in step with the lx/rx formula above, or the middle strip and caps will
            // separate.
            AddHazardPiece(root, "Left",  left,  b.x + lw * (1f - overhang) - lw * .5f, y, down);
            AddHazardPiece(root, "Right", right, b.x + b.w - rw * (1f - overhang) + rw * .5f, y, down);
        }

        void AddHazardPiece(Transform parent, string label, Sprite s, float x, float y, bool flipY = false)
        {
            var go = new GameObject(label); go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(x, y, 0f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = s; sr.flipY = flipY;
            sr.sortingOrder = hazardSortingOrder;
        }

        /// <summary>A ferry or a lift: the theme's mover tile, tiled across the box, with a flat
        /// green-grey quad as the last resort.</summary>
        GameObject MakeMover(Box b)
        {
            var set = _artSet ?? ThemeArt.Resolve("", themeArtJson);
            // Per theme, with the Inspector tile or Movers_Tile as the last resort.
            Sprite tile = ThemeArt.IsDefault(set, themeArtJson) && moverTile != null
                ? moverTile : ThemeArt.LoadSprite(set.mover);
            // If the theme's mover sprite doesn't load, it falls back to the Inspector tile, then
            // Resources Movers/Movers_Tile, then a flat quad.
            if (tile == null) tile = moverTile != null ? moverTile : Resources.Load<Sprite>("Movers/Movers_Tile");
            if (tile == null) return MakeQuad("Mover", b, new Color(0.35f, 0.55f, 0.45f));

            var go = new GameObject("Mover");
            go.transform.SetParent(_root, false);
            go.transform.position = b.Center;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = tile;
            sr.drawMode = SpriteDrawMode.Tiled;
            sr.size = new Vector2(b.w, b.h);
            return go;
        }

        /// <summary>
        /// Themed platform art: left cap, repeated mid pieces, right cap, hung from the box's top
        /// edge (plus the set's top inset). Returns false when a platform prefab is assigned, the
        /// theme has no platform set, or any piece is missing, so the prefab, tiled and
        /// flat-colour paths still run.
        /// </summary>
        bool TryPlaceArtPlatform(Box b)
        {
            // platformPrefab wins over art, as for terrain
            if (platformPrefab != null) return false;
            var set = _artSet ?? ThemeArt.Resolve("", themeArtJson);
            // With no platform set, the caller falls through to the prefab, tiled or flat path.
            if (set == null || string.IsNullOrEmpty(set.platform)) return false;
            var left  = ThemeArt.LoadSprite(set.platform + "_Left");
            var mid   = ThemeArt.LoadSprite(set.platform + "_Mid");
            var right = ThemeArt.LoadSprite(set.platform + "_Right");
            if (left == null || mid == null || right == null) return false;

            var root = new GameObject("Platform").transform;
            root.SetParent(_root, false);
            // The art hangs from the box's top edge plus the set's inset; the collider still comes
            // only from b.
            float top = b.y + b.h + set.platformTopInset;
            float lw = left.bounds.size.x, rw = right.bounds.size.x;
            float lx = b.x + lw * (1f - set.platformCapOverhang);
            float rx = b.x + b.w - rw * (1f - set.platformCapOverhang);
            float midW = mid.bounds.size.x;
            float step = Mathf.Max(0.2f, set.platformMidStep) * midW;

            // Mid pieces repeat from the left cap's inner edge toward the right cap (at most 200),
            // each placed a hair further back than the one before.
            int n = 0;
            // The step is at least 0.2 of a mid-piece width, so the loop always advances. It is
            // also capped at 200 pieces, which bounds the work for a very wide box. Example: midW
            // 2 and platformMidStep 0.9 give a step of 1.8, so neighbouring pieces overlap by 0.2.
            for (float cx = lx; cx - midW * 0.5f <= rx && n < 200; n++)
            {
                var go = new GameObject("Mid"); go.transform.SetParent(root, false);
                // The z offset shrinks by 0.0001 per piece, giving overlapping mid pieces a fixed
                // draw order instead of letting them fight.
                go.transform.position = new Vector3(cx, top - mid.bounds.size.y * 0.5f, 0.02f - n * 0.0001f);
                go.AddComponent<SpriteRenderer>().sprite = mid;
                cx += step;
            }
            AddPlatformPiece(root, "Left",  left,  b.x + lw * (1f - set.platformCapOverhang) - lw * .5f, top - left.bounds.size.y * .5f);
            AddPlatformPiece(root, "Right", right, b.x + b.w - rw * (1f - set.platformCapOverhang) + rw * .5f, top - right.bounds.size.y * .5f);
            return true;
        }

        void AddPlatformPiece(Transform parent, string label, Sprite s, float x, float y)
        {
            var go = new GameObject(label); go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(x, y, 0f);
            go.AddComponent<SpriteRenderer>().sprite = s;
        }

        GameObject MakeQuad(string label, Box b, Color c)
        {
            var go = new GameObject(label);
            go.transform.SetParent(_root, false);
            go.transform.position = b.Center;
            go.transform.localScale = new Vector3(b.w, b.h, 1f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = WhiteSprite;
            sr.color = c;
            return go;
        }

        static Sprite WhiteSprite
        {
            get
            {
                if (_white != null) return _white;
                var tex = new Texture2D(1, 1);
                tex.SetPixel(0, 0, Color.white);
                tex.Apply();
                // At one pixel per unit the sprite is 1×1 world unit, so a transform scale equals
                // the drawn size. The static cache shares one texture across all loaders and
                // loads.
                _white = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
                return _white;
            }
        }
    }
}
