/*
 * Turns an EditorLevel into the JSON object tree the game reads, and ToJson renders that tree
 * through MiniJson.Write, passing !compact as the second argument. ToJsonObject writes the header,
 * grid size and marks, then the cell layers as horizontal runs (Runs) or single cells (Cells),
 * movers, the placed items with their catalogue entries, and the boss arena. The Extra bag is
 * walked twice: flat values go near the top and nested objects or lists after the breakables
 * layer.
 */
using System;
using System.Collections.Generic;

namespace Maui.LevelEditor
{
    /// Serialise an EditorLevel as the game reads it.
    ///
    /// Cell-based: terrain/platforms/hazards come out as horizontal runs, one entry per row per
    /// run, so a long platform is one line of JSON rather than a long list of coordinates.
    public static class LevelExporter
    {
        public const int SchemaVersion = 2;

        public static string ToJson(EditorLevel lv, bool compact = false)
        {
            return MiniJson.Write(ToJsonObject(lv), !compact);
        }

        /// The whole level as one object.
        public static JsonObject ToJsonObject(EditorLevel lv)
        {
            JsonObject root = new JsonObject();
            root.Add("name", lv.Name);
            root.Add("schema", SchemaVersion);
            if (!string.IsNullOrEmpty(lv.Theme)) root.Add("theme", lv.Theme);

            // Unknown flat keys read with the level are written back as they were; nested ones
            // are written after the known layers below.
            foreach (KeyValuePair<string, object> kv in lv.Extra)
            {
                // Objects and lists are skipped in this pass and picked up by the second Extra
                // loop, so each Extra key is written in exactly one of the two passes.
                if (kv.Value is JsonObject || kv.Value is List<object>) continue;
                root.Add(kv.Key, kv.Value);
            }
            if (!string.IsNullOrEmpty(lv.Notes)) root.Add("notes", lv.Notes);
            // A null or empty story writes no "story" key at all.
            if (lv.Story != null && !lv.Story.IsEmpty)
                root.Add("story", new JsonObject().Add("title", lv.Story.title).Add("intro", lv.Story.intro).Add("outro", lv.Story.outro));

            root.Add("gridW", lv.Width);
            root.Add("gridH", lv.Height);
            // The cell size is the constant 20, not a value read from the level.
            root.Add("cellSize", 20);
            root.Add("skyRow", lv.SkyRow);
            // A negative MarkA, MarkZ or GroundRow writes no key, so readers must treat these keys
            // as optional.
            if (lv.MarkA >= 0) root.Add("levelStartX", lv.MarkA);
            if (lv.MarkZ >= 0) root.Add("levelEndX", lv.MarkZ);
            if (lv.GroundRow >= 0) root.Add("groundRow", lv.GroundRow);
            if (lv.Start.HasValue) root.Add("start", Cell(lv.Start.Value));

            // A null oneWay adds no flag, so terrain runs carry only x, y and len.
            root.Add("terrain", Runs(lv, CellKind.Terrain, (bool?)null));
            root.Add("grapples", Cells(lv, CellKind.GrapplePost));

            // Platforms: plain, one-way and sealed, sorted by row then column.
            List<object> platforms = Runs(lv, CellKind.Platform, false, false);
            // The three platform kinds are merged into one list: one-way runs get "oneWay": true,
            // sealed runs get "sealed": true, plain runs get neither.
            platforms.AddRange(Runs(lv, CellKind.PlatformOneWay, true, false));
            platforms.AddRange(Runs(lv, CellKind.PlatformSealed, false, true));
            platforms.Sort(delegate(object a, object b)
            {
                // Each cell holds one kind, so no two runs share a start cell and the y-then-x
                // order leaves no ties between kinds.
                int cmp = MiniJson.Int((JsonObject)a, "y", 0).CompareTo(MiniJson.Int((JsonObject)b, "y", 0));
                if (cmp == 0) cmp = MiniJson.Int((JsonObject)a, "x", 0).CompareTo(MiniJson.Int((JsonObject)b, "x", 0));
                return cmp;
            });
            root.Add("platforms", platforms);

            List<object> movers = new List<object>();
            foreach (MoverSpec m in lv.Movers)
            {
                // Movers keep list order and always write every numeric field; "oneWay" appears
                // only when true.
                JsonObject mm = new JsonObject().Add("x", m.x).Add("y", m.y).Add("len", m.len)
                    .Add("axis", m.axis).Add("range", m.range).Add("speed", m.speed).Add("phase", m.phase);
                if (m.oneWay) mm.Add("oneWay", true);
                movers.Add(mm);
            }
            root.Add("movers", movers);

            // Hazards: plain runs, plus falling spikes that carry their facing.
            List<object> hazards = Runs(lv, CellKind.Hazard, (bool?)null);
            // Falling spikes get "facing": "down"; plain hazard runs have no facing key, and the
            // sort interleaves both by row then column.
            hazards.AddRange(Runs(lv, CellKind.HazardDown, (bool?)null, false, "down"));
            hazards.Sort(delegate(object a, object b)
            {
                int cmp = MiniJson.Int((JsonObject)a, "y", 0).CompareTo(MiniJson.Int((JsonObject)b, "y", 0));
                if (cmp == 0) cmp = MiniJson.Int((JsonObject)a, "x", 0).CompareTo(MiniJson.Int((JsonObject)b, "x", 0));
                return cmp;
            });
            root.Add("hazards", hazards);

            root.Add("breakables", Runs(lv, CellKind.Breakable, (bool?)null));

            // Nested unknown keys from the Extra bag.
            foreach (KeyValuePair<string, object> kv in lv.Extra)
                if (kv.Value is JsonObject || kv.Value is List<object>) root.Add(kv.Key, kv.Value);

            // Item cells with the catalogue article.
            List<object> items = new List<object>();
            List<GridPos> itemKeys = new List<GridPos>(lv.Items.Keys);
            // Sorting by row then column makes the item order independent of the dictionary's
            // enumeration order.
            itemKeys.Sort(delegate(GridPos a, GridPos b) { return a.y != b.y ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x); });
            HashSet<string> used = new HashSet<string>();
            foreach (GridPos p in itemKeys)
            {
                JsonObject it = Cell(p);
                string id = lv.Items[p];
                // A null id writes a bare cell with no "item" key and does not count as used.
                if (id != null) { it.Add("item", id); used.Add(id); }
                items.Add(it);
            }
            root.Add("powerups", items);

            // Catalogue entries that are actually placed, plus every custom item; the key is
            // left out when there are none.
            List<object> catalogue = new List<object>();
            // Catalogue items appear only if some placed cell uses their id, while custom items
            // are always written; with catalogue A and B, one cell using A and custom item C,
            // "items" is [A, C].
            foreach (ItemSpec it in lv.CatalogueItems)
                if (used.Contains(it.id)) catalogue.Add(Item(it));
            foreach (ItemSpec it in lv.CustomItems) catalogue.Add(Item(it));
            if (catalogue.Count > 0) root.Add("items", catalogue);

            // Boss arena: absence is written as null explicitly.
            if (lv.Arena != null)
            {
                // A null boss id is written as "te-ra" and a null entry as "left".
                JsonObject ar = new JsonObject().Add("x", lv.Arena.Rect.x).Add("y", lv.Arena.Rect.y)
                    .Add("w", lv.Arena.Rect.w).Add("h", lv.Arena.Rect.h)
                    .Add("boss", lv.Arena.BossId ?? "te-ra").Add("entry", lv.Arena.Entry ?? "left");
                if (lv.Arena.Spawn.HasValue) ar.Add("spawn", Cell(lv.Arena.Spawn.Value));
                // Unknown arena keys survive.
                if (lv.Arena.Extra != null)
                    foreach (KeyValuePair<string, object> kv in lv.Arena.Extra) ar.Add(kv.Key, kv.Value);
                root.Add("bossArena", ar);
            }
            else
            {
                // The key stays present with a null value when there is no arena.
                root.Add("bossArena", null);
            }
            return root;
        }

        private static JsonObject Cell(GridPos p)
        {
            return new JsonObject().Add("x", p.x).Add("y", p.y);
        }

        private static JsonObject Item(ItemSpec it)
        {
            // Null kupu, english and icon become empty strings and a null effect becomes
            // "hookLength"; audio is written as it stands.
            return new JsonObject().Add("id", it.id).Add("kupu", it.kupu ?? "")
                .Add("english", it.english ?? "").Add("icon", it.icon ?? "")
                .Add("audio", it.audio).Add("effect", it.effect ?? "hookLength")
                .Add("value", it.value).Add("verified", it.verified);
        }

        /// Horizontal runs of one cell type. oneWay true marks each run as one-way.
        public static List<object> Runs(EditorLevel lv, CellKind kind, bool? oneWay,
            bool sealedFlag = false, string facing = null)
        {
            List<object> outList = new List<object>();
            for (int y = 0; y < lv.Height; y++)
            {
                int start = -1, len = 0;
                // The loop runs one step past the last column, where match is false, so a run
                // touching the right edge is still closed; in a width-5 row with matches at x 3
                // and 4, step x = 5 writes x 3, len 2.
                for (int x = 0; x <= lv.Width; x++)
                {
                    bool match = x < lv.Width && lv.Get(x, y) == kind;
                    if (match)
                    {
                        if (start < 0) start = x;
                        len++;
                    }
                    else if (start >= 0)
                    {
                        JsonObject entry = new JsonObject().Add("x", start).Add("y", y).Add("len", len);
                        // Comparing the nullable with true means both null and false add no flag.
                        if (oneWay == true) entry.Add("oneWay", true);
                        if (sealedFlag) entry.Add("sealed", true);
                        if (facing != null) entry.Add("facing", facing);
                        outList.Add(entry);
                        start = -1;
                        len = 0;
                    }
                }
            }
            return outList;
        }

        private static List<object> Cells(EditorLevel lv, CellKind kind)
        {
            List<object> outList = new List<object>();
            // One entry per matching cell, in row-major order; used for grapple posts.
            for (int y = 0; y < lv.Height; y++)
                for (int x = 0; x < lv.Width; x++)
                    if (lv.Get(x, y) == kind) outList.Add(new JsonObject().Add("x", x).Add("y", y));
            return outList;
        }
    }
}
