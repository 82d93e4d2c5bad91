/*
 * Defines the serializable level description read through Unity's JsonUtility, along with the Box
 * rectangle that LevelGeometry uses for every collider. FromJson parses the text and rejects
 * levels that have neither terrain nor platforms. It then replaces null arrays with empty ones,
 * but leaves bossArena and music as parsed, so consumers test those for null. The nested types use
 * IsSet properties to tell authored values apart from defaults. Box stores its bottom-left corner
 * with y growing upward, matching the flipped rows that LevelGeometry builds.
 */
using System;
using UnityEngine;

namespace Maui
{
    [Serializable]
    public class LevelData
    {
        public string name = "Untitled";
        public string theme = "";
        public int gridW = 40;
        public int gridH = 22;
        public int cellSize = 20;
        public int stage;
        /// <summary>
        /// A value of -1 means the row is not given; LevelGeometry checks for a value of 0 or more
        /// before using skyRow or groundRow.
        /// </summary>
        public int skyRow = -1;
        public int groundRow = -1;
        public StartCell start = new StartCell();
        public Run[] terrain = Array.Empty<Run>();
        public Run[] platforms = Array.Empty<Run>();
        public Run[] hazards = Array.Empty<Run>();
        public Cell[] grapples = Array.Empty<Cell>();
        public Cell[] powerups = Array.Empty<Cell>();
        public Mover[] movers = Array.Empty<Mover>();
        public Run[] breakables = Array.Empty<Run>();
        public Item[] items = Array.Empty<Item>();
        public Backdrop[] backdrops = Array.Empty<Backdrop>();
        public BossArena bossArena;
        public MusicSpec music;
        public string notes = "";

        /// <summary>
        /// Both coordinates default to -1, so a start counts as set only when the level gives both.
        /// </summary>
        [Serializable] public class StartCell { public int x = -1, y = -1; public bool IsSet => x >= 0 && y >= 0; }
        [Serializable]
        public class Run
        {
            public int x, y, len;
            /// <summary>
            /// A sealed platform run goes into LevelGeometry's SealedPlatforms instead of its
            /// Platforms and Solids lists.
            /// </summary>
            public bool @sealed;
            public int hits = 1;
            public string facing = "";
        }
        [Serializable] public class Cell { public int x, y; public string item = ""; }
        /// <summary>A pickup definition resolved by ID at build time.</summary>
        [Serializable]
        public class Item
        {
            /// <summary>
            /// Items with an empty id are skipped when LevelGeometry builds its lookup table, so no
            /// powerup cell can resolve to them.
            /// </summary>
            public string id = "";
            public string kupu = "";
            public string english = "";
            public string icon = "";
            public string audio = "";
            /// <summary>
            /// These defaults are the same as the fallbacks LevelGeometry.ItemEffect returns when
            /// an item cannot be resolved.
            /// </summary>
            public string effect = "hookLength";
            public float value = 0.1f;
            public bool verified;
        }
        /// <summary>A moving (horizontal or vertical) solid platform.</summary>
        [Serializable]
        public class Mover
        {
            public int x, y, len;
            public string axis = "h";
            public int range;
            public float speed = 4f;
            public float phase = 0f;
        }
        /// <summary>Looping background music: an intro, then a loop.</summary>
        [Serializable]
        public class MusicSpec
        {
            public string intro = "";
            public string loop = "";
            public float bpm = 85f;
            public int introBars = 4;
            public int beatsPerBar = 4;
            public float volume = 0.8f;
            public bool stopAtArena = true;
            /// <summary>
            /// Only a non-empty loop makes the spec count as set; an intro alone does not.
            /// </summary>
            public bool IsSet => !string.IsNullOrEmpty(loop);
        }
        [Serializable]
        public class BossArena
        {
            public int pinX, pinY;
            public int x, y, w, h;
            public EntrySequence entrySequence;
            public RestartPoint[] restartPoints;
            /// <summary>
            /// Only x, w and h decide whether an arena exists. An arena with just a pin, or with x
            /// 0 and zero size, reads as unset, and LevelGeometry then places the trigger one
            /// viewport width before the level's right edge.
            /// </summary>
            public bool IsSet => w > 0 || h > 0 || x > 0;
        }

        [Serializable]
        public class RestartPoint
        {
            public string id = "", when = "";
            public int hp;
        }

        [Serializable]
        public class EntryPoint
        {
            public string anchor = "spawn";
            public Vector2 offset;
        }

        [Serializable]
        public class EntryStep
        {
            public string state = "enter";
            public float duration = 1.5f;
            public string ease = "easeOut";
            /// <summary>
            /// The two ends have different defaults: start uses the "previous" anchor and end uses
            /// the "spawn" anchor, each with a zero offset.
            /// </summary>
            public EntryPoint start = new EntryPoint { anchor = "previous" };
            public EntryPoint end = new EntryPoint();
            public float endFraction = 1.0f;
        }

        /// <summary>A localized authored line with optional pre-rendered VO clip id.</summary>
        [Serializable] public class DialogueLine { public string te = "", en = "", audio = ""; }

        [Serializable] public class EntryDialogue
        {
            public float charsPerSecond;
            public DialogueLine[] lines = Array.Empty<DialogueLine>();
            public float closeDelay = -1f;
        }

        [Serializable]
        public class EntrySequence
        {
            public EntryStep[] steps = Array.Empty<EntryStep>();
            public EntryDialogue dialogue = new EntryDialogue();
            public bool off;
            public bool HasSteps => steps != null && steps.Length > 0;
            public bool HasDialogue => dialogue != null && dialogue.lines != null && dialogue.lines.Length > 0;
            /// <summary>
            /// An explicitly disabled sequence still counts as set, so LevelGeometry copies it and
            /// the off flag reaches consumers instead of the sequence being left null.
            /// </summary>
            public bool IsSet => off || HasSteps || HasDialogue;
        }
        /// <summary>A placed env sprite, cell coordinates (same convention as the grids: row 0 at the top).</summary>
        [Serializable]
        public class Backdrop
        {
            public int x, y;
            public string sprite = "";
            public float scale = 1f;
            /// <summary>Keep the sprite's bottom edge on the ground surface instead of its cell top.</summary>
            public bool fitGround;
        }

        public static LevelData FromJson(string json)
        {
            var lv = JsonUtility.FromJson<LevelData>(json);
            // A null parse result is reported as a FormatException rather than returned.
            if (lv == null) throw new FormatException("Level JSON could not be parsed.");
            // A level needs at least one terrain or platform run, and this check runs before the
            // null arrays are filled in.
            if ((lv.terrain == null || lv.terrain.Length == 0) && (lv.platforms == null || lv.platforms.Length == 0))
                throw new FormatException("Level has no terrain or platforms.");
            // Normalising here lets LevelGeometry.Build loop over every array without null checks.
            lv.terrain ??= Array.Empty<Run>(); lv.platforms ??= Array.Empty<Run>(); lv.hazards ??= Array.Empty<Run>();
            lv.grapples ??= Array.Empty<Cell>(); lv.powerups ??= Array.Empty<Cell>(); lv.movers ??= Array.Empty<Mover>();
            lv.breakables ??= Array.Empty<Run>(); lv.items ??= Array.Empty<Item>(); lv.backdrops ??= Array.Empty<Backdrop>();
            lv.theme = lv.theme ?? ""; lv.start = lv.start ?? new StartCell();
            return lv;
        }
    }

    /// <summary>Axis-aligned rectangle used for all geometry.</summary>
    public struct Box
    {
        /// <summary>
        /// x and y give the bottom-left corner; w extends right and h extends up.
        /// </summary>
        public float x, y, w, h;

        public Box(float x, float y, float w, float h) { this.x = x; this.y = y; this.w = w; this.h = h; }

        public float Left => x;
        public float Right => x + w;
        public float Bottom => y;
        public float Top => y + h;
        public Vector2 Center => new Vector2(x + w * 0.5f, y + h * 0.5f);

        /// <summary>
        /// The strict comparisons mean boxes that only share an edge do not overlap: for (0,0,1,1)
        /// and (1,0,1,1), the test Right 1 &gt; x 1 is false.
        /// </summary>
        public bool Overlaps(in Box b) => x < b.Right && Right > b.x && y < b.Top && Top > b.y;

        public Rect ToRect() => new Rect(x, y, w, h);

        /// <summary>Slab intersection of segment a→b against this box; t in [0,1] is the first hit point
        /// along the segment (0 if the start point is already inside).</summary>
        public bool SegmentHit(Vector2 a, Vector2 b, out float t)
        {
            // Take box (0,0,1,1) with a (-1,0.5) and b (1,0.5). Here d is (2,0), so the x slab
            // gives t 0.5..1 and the y slab, with its infinite inverse, gives -inf..+inf. That
            // leaves t0 0.5 and t1 1, a hit at t 0.5.
            Vector2 d = b - a;
            float t0 = 0f, t1 = 1f;
            // A zero direction component uses an infinite inverse, so that axis's slab covers
            // every t when the start lies strictly inside the box's range on that axis, and none
            // when it lies outside.
            float invX = d.x == 0 ? float.PositiveInfinity : 1f / d.x;
            float invY = d.y == 0 ? float.PositiveInfinity : 1f / d.y;
            float tx1 = (x - a.x) * invX, tx2 = (Right - a.x) * invX;
            // The swap keeps the near bound first when the segment runs in the negative direction.
            if (tx1 > tx2) (tx1, tx2) = (tx2, tx1);
            t0 = Mathf.Max(t0, tx1); t1 = Mathf.Min(t1, tx2);
            float ty1 = (y - a.y) * invY, ty2 = (Top - a.y) * invY;
            if (ty1 > ty2) (ty1, ty2) = (ty2, ty1);
            t0 = Mathf.Max(t0, ty1); t1 = Mathf.Min(t1, ty2);
            t = t0;
            // A NaN bound comes from 0 × infinity on a zero-length axis, and it is reported as a
            // miss. The bounds themselves are tested, because Max and Min drop a NaN.
            if (float.IsNaN(tx1) || float.IsNaN(tx2) || float.IsNaN(ty1) || float.IsNaN(ty2)) { t = 0f; return false; }
            // Equal bounds count as a hit, so a segment that only touches a face, or ends exactly
            // on one, still reports that t.
            return t1 >= t0;
        }
    }
}
