using System.Collections.Generic;

namespace Maui.LevelEditor
{
    /// <summary>
    /// Reads level JSON into an EditorLevel: what LevelExporter writes, the game's own LevelData
    /// files and the older editor export, with items as an array or as a dictionary keyed by id.
    /// The player profile (LOAD, paste) drops keys the model does not hold, with a warning each;
    /// the dev profile keeps them in Extra so a developer file is written back unchanged.
    /// </summary>
    public static class LevelImporter
    {
        /// <summary>The level and the migration notes met on the way (not errors).</summary>
        public sealed class Result
        {
            public EditorLevel Level;
            public List<string> Warnings = new List<string>();
        }

        // Every key read into the model; anything else is pass-through (dev) or dropped (player).
        static readonly HashSet<string> TopKeys = new HashSet<string> { "name", "schema", "theme", "notes", "story",
            "gridW", "gridH", "cellSize", "skyRow", "groundRow", "levelStartX", "levelEndX", "start", "terrain",
            "grapples", "platforms", "movers", "hazards", "breakables", "items", "powerups", "bossArena" };
        static readonly HashSet<string> ArenaKeys = new HashSet<string> { "x", "y", "w", "h", "boss", "entry", "spawn" };

        /// <summary>The level alone, read with the player profile.</summary>
        public static EditorLevel FromJson(string json)
        {
            return Import(json).Level;
        }

        /// <summary>Reads a level. Throws FormatException when the text is not a JSON object.</summary>
        public static Result Import(string json, bool dev = false)
        {
            var r = new Result();
            JsonObject o = MiniJson.ParseObject(json);

            int schema = MiniJson.Int(o, "schema", 1);
            if (schema > LevelExporter.SchemaVersion)
                r.Warnings.Add("Schema " + schema + " is newer than this editor's " + LevelExporter.SchemaVersion + ".");
            int cellSize = MiniJson.Int(o, "cellSize", EditorLevel.CellSizePx);
            if (cellSize != EditorLevel.CellSizePx)
                r.Warnings.Add("cellSize " + cellSize + " is read as " + EditorLevel.CellSizePx + ".");

            // The model refuses a grid below the minimum, so a small one is widened; large ones
            // are taken as they are.
            int w = MiniJson.Int(o, "gridW", EditorLevel.MinWidth);
            int h = MiniJson.Int(o, "gridH", EditorLevel.MinHeight);
            if (w < EditorLevel.MinWidth || h < EditorLevel.MinHeight)
            {
                r.Warnings.Add("Grid " + w + " × " + h + " grown to the minimum " + EditorLevel.MinWidth + " × " + EditorLevel.MinHeight + ".");
                if (w < EditorLevel.MinWidth) w = EditorLevel.MinWidth;
                if (h < EditorLevel.MinHeight) h = EditorLevel.MinHeight;
            }
            var lv = new EditorLevel(w, h, MiniJson.Str(o, "name", null));
            r.Level = lv;

            lv.Theme = MiniJson.Str(o, "theme", "");
            lv.Notes = MiniJson.Str(o, "notes", "");
            JsonObject story = MiniJson.Obj(o, "story");
            if (story != null)
            {
                lv.Story.title = MiniJson.Str(story, "title", "");
                lv.Story.intro = MiniJson.Str(story, "intro", "");
                lv.Story.outro = MiniJson.Str(story, "outro", "");
            }
            lv.SkyRow = MiniJson.Int(o, "skyRow", -1);
            // A ground row below the grid is legal (it is the kill line), so it is not clipped.
            lv.GroundRow = MiniJson.Int(o, "groundRow", -1);
            lv.MarkA = MiniJson.Int(o, "levelStartX", -1);
            lv.MarkZ = MiniJson.Int(o, "levelEndX", -1);
            // The game writes an unset start as -1, -1.
            JsonObject start = MiniJson.Obj(o, "start");
            if (start != null && MiniJson.Int(start, "x", -1) >= 0 && MiniJson.Int(start, "y", -1) >= 0)
                lv.Start = Pos(start);

            foreach (JsonObject run in Each(o, "terrain")) Paint(lv, run, CellKind.Terrain);
            foreach (JsonObject run in Each(o, "platforms"))
                Paint(lv, run, MiniJson.Bool(run, "sealed", false) ? CellKind.PlatformSealed
                    : MiniJson.Bool(run, "oneWay", false) ? CellKind.PlatformOneWay : CellKind.Platform);
            foreach (JsonObject run in Each(o, "hazards"))
            {
                string facing = MiniJson.Str(run, "facing", "");
                if (facing != "" && facing != "up" && facing != "down")
                    r.Warnings.Add("Hazard at " + Pos(run) + ": facing '" + facing + "' is not supported, loaded as up.");
                Paint(lv, run, facing == "down" ? CellKind.HazardDown : CellKind.Hazard);
            }
            foreach (JsonObject run in Each(o, "breakables")) Paint(lv, run, CellKind.Breakable);
            foreach (JsonObject c in Each(o, "grapples")) lv.Set(Pos(c), CellKind.GrapplePost);
            // A powerup with no item is the older editor's unassigned slot.
            foreach (JsonObject c in Each(o, "powerups"))
            {
                string item = MiniJson.Str(c, "item", null);
                lv.Items[Pos(c)] = string.IsNullOrEmpty(item) ? null : item;
            }
            // Missing mover keys take the game's defaults (LevelData.Mover), so it plays the same.
            foreach (JsonObject m in Each(o, "movers"))
                lv.Movers.Add(new MoverSpec
                {
                    x = MiniJson.Int(m, "x", 0), y = MiniJson.Int(m, "y", 0), len = MiniJson.Int(m, "len", 1),
                    axis = MiniJson.Str(m, "axis", "h"), range = MiniJson.Int(m, "range", 0),
                    speed = MiniJson.Float(m, "speed", 4f), phase = MiniJson.Float(m, "phase", 0f),
                    oneWay = MiniJson.Bool(m, "oneWay", false)
                });

            // Items: the array the exporter writes, or a dictionary whose keys are the ids.
            object items = o["items"];
            if (items is List<object> itemList)
                foreach (object e in itemList) AddItem(lv, e as JsonObject, null);
            else if (items is JsonObject itemDict)
                foreach (var kv in itemDict) AddItem(lv, kv.Value as JsonObject, kv.Key);

            JsonObject ar = MiniJson.Obj(o, "bossArena");
            if (ar != null)
            {
                var a = new ArenaSpec
                {
                    Rect = new GridRect(MiniJson.Int(ar, "x", 0), MiniJson.Int(ar, "y", 0), MiniJson.Int(ar, "w", 0), MiniJson.Int(ar, "h", 0)),
                    BossId = MiniJson.Str(ar, "boss", ArenaSpec.DefaultBossId),
                    Entry = MiniJson.Str(ar, "entry", "left")
                };
                JsonObject spawn = MiniJson.Obj(ar, "spawn");
                if (spawn != null) a.Spawn = Pos(spawn);
                bool pinDropped = false;
                foreach (var kv in ar)
                {
                    if (ArenaKeys.Contains(kv.Key)) continue;
                    // The player profile still keeps the battle script and the stub flag, which
                    // ArenaSpec edits.
                    if (dev || kv.Key == "stub" || System.Array.IndexOf(ArenaSpec.ScriptKeys, kv.Key) >= 0)
                        a.Extra.Add(kv.Key, kv.Value);
                    else if (kv.Key == "pinX" || kv.Key == "pinY")
                    {
                        if (!pinDropped) r.Warnings.Add("bossArena: the legacy pinX/pinY were dropped.");
                        pinDropped = true;
                    }
                    else r.Warnings.Add("bossArena: unknown key '" + kv.Key + "' dropped.");
                }
                lv.Arena = a;
            }

            foreach (var kv in o)
            {
                if (TopKeys.Contains(kv.Key)) continue;
                if (dev) lv.Extra.Add(kv.Key, kv.Value);
                else r.Warnings.Add("Unknown key '" + kv.Key + "' dropped.");
            }
            return r;
        }

        static IEnumerable<object> Each(JsonObject o, string key)
        {
            return MiniJson.Arr(o, key) ?? new List<object>();
        }

        static GridPos Pos(JsonObject c)
        {
            return new GridPos(MiniJson.Int(c, "x", 0), MiniJson.Int(c, "y", 0));
        }

        // A horizontal run; a run with no len is one cell. Cells past the grid are dropped.
        static void Paint(EditorLevel lv, JsonObject run, CellKind k)
        {
            int x = MiniJson.Int(run, "x", 0), y = MiniJson.Int(run, "y", 0);
            int len = MiniJson.Int(run, "len", 1);
            for (int i = 0; i < len; i++) lv.Set(x + i, y, k);
        }

        // Ids made by KupuText.MakeId start with "custom-"; everything else is catalogue.
        static void AddItem(EditorLevel lv, JsonObject e, string key)
        {
            if (e == null) return;
            var it = new ItemSpec
            {
                id = MiniJson.Str(e, "id", key), kupu = MiniJson.Str(e, "kupu", null),
                english = MiniJson.Str(e, "english", null), icon = MiniJson.Str(e, "icon", null),
                audio = MiniJson.Str(e, "audio", null), effect = MiniJson.Str(e, "effect", "hookLength"),
                value = MiniJson.Float(e, "value", 0.1f), verified = MiniJson.Bool(e, "verified", false)
            };
            if (it.id != null && it.id.StartsWith("custom-")) lv.CustomItems.Add(it);
            else lv.CatalogueItems.Add(it);
        }
    }
}
