/*
 * Runs a fixed series of assertions over the level editor's model, JSON import and export,
 * validator, undo history, grid growth and compile step, and keeps a tally in two shared counters
 * through Check. RunAll zeroes the counters and runs the synthetic checks first. It then runs the
 * shipped-level round trip only when the given directory exists, and the dev-profile round trip
 * only when the MAUI_DEV_LEVELS environment variable names an existing directory. Most checks
 * build a small EditorLevel, turn it into JSON with LevelExporter, read it back with LevelImporter
 * or MiniJson, and compare cells, markers or validator messages. The counters are static, so
 * calling a check outside RunAll adds to whatever tally is already there.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Maui.LevelEditor.Tests
{
    /// <summary>
    /// Runs against real level files and against synthetic models. Plain console pass/fail.
    /// RunAll returns the number of failures.
    /// </summary>
    public static class CoreTests
    {
        /// <summary>
        /// Shared tallies for every check in the class. They are static, so RunAll must zero them
        /// before a run, or the counts from an earlier run would be added to the new ones.
        /// </summary>
        static int _fail, _pass;

        /// <summary>
        /// Records one assertion. A true result only raises the pass count. A false one raises the
        /// fail count and prints the description, which is why most callers build that text to show
        /// both the value they got and the value they expected.
        /// </summary>
        static void Check(bool ok, string what)
        {
            if (ok) _pass++;
            else { _fail++; Console.WriteLine("  FAIL: " + what); }
        }

        /// <summary>
        /// Paints a single row at y=5 from a pattern string and checks how the exporter groups it
        /// into horizontal runs for each array. Each case holds the row, then the expected terrain,
        /// platform and hazard runs as space-separated "x+len" pairs in export order. An empty
        /// string means no runs or no array at all. The cases show that a run ends wherever the
        /// kind changes, and that one-way and plain platform cells side by side still make separate
        /// platform runs.
        /// </summary>
        public static void Check_RunLength()
        {
            // rows → "terrain@y=5: x+len … platforms hazards"
            var cases = new[]
            {
                new[] { "TTT.PPP.", "0+3", "4+3", "" },
                new[] { "PPP.TTT.", "4+3", "0+3", "" },
                new[] { "PT......", "1+1", "0+1", "" },
                new[] { "HHH.....", "", "", "0+3" },
                new[] { "TTPTT...", "0+2 3+2", "2+1", "" },
                new[] { "HHTT....", "2+2", "", "0+2" },
                new[] { "TTTPPP..", "0+3", "3+3", "" },
                new[] { "PPPTTT..", "3+3", "0+3", "" },
                new[] { "TTTTTTTT", "0+8", "", "" },
                new[] { "PPOOPP..", "", "0+2 2+2 4+2", "" }
            };
            // Each case gets a fresh 40×22 level, so runs painted for an earlier case cannot leak
            // into the next one.
            foreach (var c in cases)
            {
                var lv = new EditorLevel(40, 22, "rows");
                string row = c[0];
                // Only columns 0-7 are painted. Any character other than T, P, O or H maps to
                // CellKind.None, so '.' leaves its cell empty.
                for (int x = 0; x < row.Length; x++)
                    lv.Set(x, 5, row[x] == 'T' ? CellKind.Terrain
                        : row[x] == 'P' ? CellKind.Platform
                        : row[x] == 'O' ? CellKind.PlatformOneWay
                        : row[x] == 'H' ? CellKind.Hazard : CellKind.None);
                // ToJsonObject returns the object form directly, so no text parse is needed. Each
                // array is then rendered with RunsToString for a literal string comparison.
                var json = LevelExporter.ToJsonObject(lv);
                // The expected strings are compared literally, so the exporter must emit runs from
                // left to right. For example, "TTPTT..." must give terrain "0+2 3+2", because the
                // platform at x=2 splits the terrain into two runs.
                Check(RunsToString(MiniJson.Arr(json, "terrain")) == c[1],
                    "terrain for " + row + " → " + RunsToString(MiniJson.Arr(json, "terrain")) + " expected " + c[1]);
                Check(RunsToString(MiniJson.Arr(json, "platforms")) == c[2],
                    "platforms for " + row + " → " + RunsToString(MiniJson.Arr(json, "platforms")) + " expected " + c[2]);
                Check(RunsToString(MiniJson.Arr(json, "hazards")) == c[3],
                    "hazards for " + row + " → " + RunsToString(MiniJson.Arr(json, "hazards")) + " expected " + c[3]);
            }
            // one-way terrain survives a round trip inside its platform run
            var one = new EditorLevel(40, 22, "ow");
            // Two one-way cells sit next to a plain platform cell in one row. The import must give
            // each cell back its own kind and must not merge the three into a single kind.
            one.Set(3, 4, CellKind.PlatformOneWay); one.Set(4, 4, CellKind.PlatformOneWay); one.Set(5, 4, CellKind.Platform);
            // This goes through the JSON text, not the object form, so both the writer and the
            // parser take part in the round trip.
            var back = LevelImporter.FromJson(LevelExporter.ToJson(one, compact: true));
            Check(back.Get(3, 4) == CellKind.PlatformOneWay && back.Get(5, 4) == CellKind.Platform, "oneWay round trip");
        }

        /// <summary>
        /// Renders a run array as "x+len" pairs joined by spaces, in array order. A missing array
        /// gives "", which matches the empty expectation in the cases above. A missing x or len is
        /// printed as 0.
        /// </summary>
        static string RunsToString(List<object> runs)
        {
            if (runs == null) return "";
            var parts = new List<string>();
            foreach (JsonObject r in runs) parts.Add(MiniJson.Int(r, "x", 0) + "+" + MiniJson.Int(r, "len", 0));
            return string.Join(" ", parts);
        }

        /// <summary>Import every shipped level and write it back out. The result must be valid and stable.</summary>
        public static void Check_RoundTrip(string levelsDir)
        {
            // Only the top-level *.json files are read. They are sorted because GetFiles does not
            // promise an order, and sorting keeps the failure output in the same order from run to
            // run.
            var files = Directory.GetFiles(levelsDir, "*.json");
            Array.Sort(files);
            // Guards against a wrong or empty directory passing silently. Fewer than 11 files
            // counts as one failure, but the loop still checks every file that was found.
            Check(files.Length >= 11, "found " + files.Length + " level files in " + levelsDir);
            foreach (string path in files)
            {
                string orig = File.ReadAllText(path);
                // Import returns the Level together with its warnings. Only the Level is used
                // here.
                var imported = LevelImporter.Import(orig);
                // first is the export of the original file. second re-imports first and exports it
                // again. Equal strings mean the exporter's output is a fixed point, even where
                // first differs in text from the original.
                string first = LevelExporter.ToJson(imported.Level);
                string second = LevelExporter.ToJson(LevelImporter.FromJson(first));
                string name = Path.GetFileName(path);

                // 1. our own output is a fixed point
                Check(first == second, name + ": export is idempotent");

                // 2. every field the game reads round-trips
                var src = MiniJson.ParseObject(orig);
                // From here on the comparisons use parsed values, not text, so key order,
                // whitespace and run grouping in the source files may differ from the export
                // without a failure.
                var out2 = MiniJson.ParseObject(first);
                // Each field has its own default. A missing skyRow reads as -1 on both sides, so a
                // file without one only passes if the export also leaves it out or writes -1.
                Check(MiniJson.Str(src, "name", null) == MiniJson.Str(out2, "name", null)
                      && MiniJson.Int(src, "gridW", 0) == MiniJson.Int(out2, "gridW", 0)
                      && MiniJson.Int(src, "gridH", 0) == MiniJson.Int(out2, "gridH", 0)
                      && MiniJson.Int(src, "skyRow", -1) == MiniJson.Int(out2, "skyRow", -1), name + ": header");
                // Runs are expanded into cell sets, so a source that groups its cells differently
                // from the exporter still matches when the same cells are covered. For example,
                // {x:0,len:3} and the pair {x:0,len:1},{x:1,len:2} both give the cells 0, 1 and 2.
                foreach (string arr in new[] { "terrain", "platforms", "hazards" })
                    Check(SetEq(ExpandRuns(MiniJson.Arr(src, arr)), ExpandRuns(MiniJson.Arr(out2, arr))),
                        name + ": " + arr + " cells identical");
                // Grapples and powerups are single-cell lists compared as position sets. The item
                // id on a powerup is not part of this comparison.
                Check(SetEq(Cells(MiniJson.Arr(src, "grapples")), Cells(MiniJson.Arr(out2, "grapples"))), name + ": grapples identical");
                Check(SetEq(Cells(MiniJson.Arr(src, "powerups")), Cells(MiniJson.Arr(out2, "powerups"))), name + ": powerups identical");
                // Movers are compared pairwise by index, not as a set, so the export must keep the
                // source order.
                Check(MoversEq(MiniJson.Arr(src, "movers"), MiniJson.Arr(out2, "movers")), name + ": movers identical");
                // Either both sides have a bossArena or neither does. When one is present, only
                // the x, y, w and h rectangle is compared, because the export may add keys such as
                // boss and entry.
                var srcA = MiniJson.Obj(src, "bossArena");
                var outA = MiniJson.Obj(out2, "bossArena");
                Check((srcA == null) == (outA == null) && (srcA == null || (
                    MiniJson.Int(srcA, "x", 0) == MiniJson.Int(outA, "x", 0)
                    && MiniJson.Int(srcA, "y", 0) == MiniJson.Int(outA, "y", 0)
                    && MiniJson.Int(srcA, "w", 0) == MiniJson.Int(outA, "w", 0)
                    && MiniJson.Int(srcA, "h", 0) == MiniJson.Int(outA, "h", 0))), name + ": bossArena rect");
                // an exported arena carries the default boss and entry
                Check(outA == null || (MiniJson.Str(outA, "boss", null) == "te-ra" && MiniJson.Str(outA, "entry", null) == "left"),
                    name + ": arena defaults migrated");
                // A missing notes field and an empty one count as the same thing, through ?? "".
                Check((MiniJson.Str(src, "notes", null) ?? "") == (MiniJson.Str(out2, "notes", null) ?? ""), name + ": notes");

                // 3. the validator passes on our own export
                var issues = LevelValidator.Validate(imported.Level, new PermissiveContext(), false);
                // The validator is given the Level imported from the original file, with a
                // PermissiveContext and false as the last argument. Only issues with Error
                // severity fail this check.
                Check(!LevelValidator.HasErrors(issues), name + ": validator reports no errors");
                // Errors are always printed. Issues of any other severity are printed only when
                // the VERBOSE environment variable is exactly "1".
                foreach (var iss in issues)
                    if (iss.Severity == Severity.Error || Environment.GetEnvironmentVariable("VERBOSE") == "1")
                        Console.WriteLine("    " + name + " " + iss);
            }
        }

        /// <summary>
        /// Turns run objects into a set of "x,y" strings, one for each cell a run covers. A run
        /// with no len falls back to the default of 1 passed here, and a len of 0 or less adds
        /// nothing. Cells covered twice collapse into one entry in the set. For example,
        /// {x:4,y:2,len:3} gives "4,2", "5,2" and "6,2".
        /// </summary>
        static HashSet<string> ExpandRuns(List<object> runs)
        {
            var s = new HashSet<string>();
            if (runs == null) return s;
            foreach (JsonObject r in runs)
                for (int i = 0; i < MiniJson.Int(r, "len", 1); i++)
                    s.Add((MiniJson.Int(r, "x", 0) + i) + "," + MiniJson.Int(r, "y", 0));
            return s;
        }

        /// <summary>
        /// Builds the same "x,y" keys as ExpandRuns but from single-cell entries, so the results
        /// can be compared with SetEq. Order and duplicates are ignored.
        /// </summary>
        static HashSet<string> Cells(List<object> cells)
        {
            var s = new HashSet<string>();
            if (cells == null) return s;
            foreach (JsonObject c in cells) s.Add(MiniJson.Int(c, "x", 0) + "," + MiniJson.Int(c, "y", 0));
            return s;
        }

        /// <summary>
        /// Order-insensitive equality. Both sets must be non-null, and ExpandRuns, Cells and
        /// SealedCells always return a set, even when the array is missing.
        /// </summary>
        static bool SetEq(HashSet<string> a, HashSet<string> b) { return a.SetEquals(b); }

        /// <summary>
        /// A missing mover array counts as an empty one, and different lengths fail at once.
        /// Integer fields must match exactly. Speed and phase are floats and may differ by up to
        /// 1e-5, so small round-off from writing a value and reading it back still passes.
        /// </summary>
        static bool MoversEq(List<object> a, List<object> b)
        {
            a = a ?? new List<object>(); b = b ?? new List<object>();
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                var x = (JsonObject)a[i]; var y = (JsonObject)b[i];
                if (MiniJson.Int(x, "x", 0) != MiniJson.Int(y, "x", 0) || MiniJson.Int(x, "y", 0) != MiniJson.Int(y, "y", 0)
                    || MiniJson.Int(x, "len", 0) != MiniJson.Int(y, "len", 0) || MiniJson.Str(x, "axis", null) != MiniJson.Str(y, "axis", null)
                    || MiniJson.Int(x, "range", 0) != MiniJson.Int(y, "range", 0)
                    || Math.Abs(MiniJson.Float(x, "speed", 0f) - MiniJson.Float(y, "speed", 0f)) > 1e-5
                    || Math.Abs(MiniJson.Float(x, "phase", 0f) - MiniJson.Float(y, "phase", 0f)) > 1e-5)
                    return false;
            }
            return true;
        }

        /// <summary>An older editor export (grapples, powerups, pinned boss arena) still loads.</summary>
        public static void Check_LegacyEditorExport()
        {
            // Uses the shape an older editor wrote: a grapples list, a powerup with no item key,
            // and a bossArena that has pinX/pinY beside its rectangle but no boss or entry.
            const string legacy = @"{ ""name"": ""L"", ""gridW"": 200, ""gridH"": 40, ""cellSize"": 20, ""skyRow"": 3, ""start"": {""x"": 2, ""y"": 36},""terrain"": [{""x"":0,""y"":37,""len"":50}], ""grapples"": [{""x"":10,""y"":30}], ""platforms"": [], ""hazards"": [{""x"":50,""y"":37,""len"":3}],""powerups"": [{""x"":5,""y"":35}], ""bossArena"": {""pinX"":150,""pinY"":20,""x"":140,""y"":15,""w"":20,""h"":10} }";
            var r = LevelImporter.Import(legacy);
            var lv = r.Level;
            Check(lv.Start.HasValue && lv.Start.Value == new GridPos(2, 36), "legacy start read");
            // A grapple entry becomes a GrapplePost cell in the grid, not an entry in a separate
            // list.
            Check(lv.Get(10, 30) == CellKind.GrapplePost, "legacy grapple → post");
            // The powerup has no item key, so it lands in Items under its position with a null
            // value, which means an item slot is placed but no item is assigned.
            Check(lv.Items.Count == 1 && lv.Items[new GridPos(5, 35)] == null, "legacy powerup → unassigned item");
            // The rectangle comes from x, y, w and h, not from the pin. The missing boss and entry
            // are filled with "te-ra" and "left".
            Check(lv.Arena != null && lv.Arena.Rect.Equals(new GridRect(140, 15, 20, 10)) && lv.Arena.BossId == "te-ra" && lv.Arena.Entry == "left", "legacy arena migrated");
            bool warned = false;
            // Any warning whose text contains "pinX" counts, so the exact wording of the warning
            // can change without breaking the check.
            foreach (string w in r.Warnings) if (w.Contains("pinX")) warned = true;
            Check(warned, "pinX/pinY migration warned");
            // and our export of it still has the keys LevelData needs
            var o = LevelExporter.ToJsonObject(lv);
            // The 50-cell terrain and the 3-cell hazard must each still export as a single run,
            // and the arena must keep w.
            Check(MiniJson.Int(MiniJson.Obj(o, "bossArena"), "w", 0) == 20 && MiniJson.Arr(o, "terrain").Count == 1 && MiniJson.Arr(o, "hazards").Count == 1, "export keeps LevelData-compatible shape");
        }

        /// <summary>
        /// Covers two sources of items. Catalogue entries come from an items object keyed by id,
        /// and custom items are added straight to the model. Cells refer to both through the Items
        /// map.
        /// </summary>
        public static void Check_Items()
        {
            // dict-form items + catalogue reference, custom item with a macron, unverified flag
            var lv = LevelImporter.FromJson(@"{""name"":""i"",""gridW"":40,""gridH"":22,""terrain"":[{""x"":0,""y"":20,""len"":40}],""items"":{""harakeke"":{""kupu"":""harakeke"",""english"":""flax"",""icon"":""icons/harakeke.png"",""audio"":""audio/harakeke.ogg"",""verified"":true}},""powerups"":[{""x"":3,""y"":18,""item"":""harakeke""}]}");
            // The powerup's item key links the cell at (3,18) to the catalogue id "harakeke".
            Check(lv.CatalogueItems.Count == 1 && lv.CatalogueItems[0].id == "harakeke" && lv.Items[new GridPos(3, 18)] == "harakeke", "dict-form items load");
            // The custom item has no audio path and verified=false. The export must write these as
            // an explicit null and an explicit false, not leave them out.
            lv.CustomItems.Add(new ItemSpec { id = KupuText.MakeId("kōhatu"), kupu = "kōhatu", english = "stone", icon = "icons/kohatu.png", verified = false });
            lv.Items[new GridPos(6, 18)] = "custom-kohatu";
            string txt = LevelExporter.ToJson(lv, compact: true);
            // This is plain text matching, so it depends on the exporter writing a space after the
            // colon, even with compact: true, and on the macron being written as the character
            // itself.
            Check(txt.Contains("\"kōhatu\"") && txt.Contains("\"audio\": null") && txt.Contains("\"verified\": false"), "custom item written with macron, null audio, verified:false");
            var back = LevelImporter.FromJson(txt);
            // After the round trip the catalogue item and the custom item are still held in
            // separate lists, one item in each.
            Check(back.CustomItems.Count == 1 && back.CustomItems[0].kupu == "kōhatu" && back.CatalogueItems.Count == 1, "items round trip");
            // The filter accepts a multi-word entry with a space and rejects "stone" and "ka3".
            // Which characters are allowed is decided inside KupuText.
            Check(KupuText.IsValid("Te Rā") && KupuText.IsValid("whakapapa") && !KupuText.IsValid("stone") && !KupuText.IsValid("ka3"), "kupu alphabet filter");
            // Filter removes the rejected characters and keeps the macron letter.
            Check(KupuText.Filter("kōhatu!!") == "kōhatu", "kupu filter strips");
        }

        /// <summary>
        /// Drives a CommandHistory with capacity 3. PaintStrokeCommand.Paint edits the level while
        /// it records, and each side-state command is built before its change and committed after
        /// it. In both cases the edit is already on the level when the command is pushed.
        /// </summary>
        public static void Check_Commands()
        {
            var lv = new EditorLevel(40, 22, "cmd");
            var hist = new CommandHistory(capacity: 3);
            var a = new PaintStrokeCommand("paint");
            // The stroke paints (1,1) twice. Undo must return that cell to the state it had before
            // its first paint (None), not to the Terrain it held in the middle of the stroke.
            a.Paint(lv, new GridPos(1, 1), CellKind.Terrain); a.Paint(lv, new GridPos(2, 1), CellKind.Terrain);
            a.Paint(lv, new GridPos(1, 1), CellKind.Hazard);
            hist.Push(a);
            Check(lv.Get(1, 1) == CellKind.Hazard && lv.Get(2, 1) == CellKind.Terrain, "stroke applied");
            hist.Undo(lv);
            Check(lv.Get(1, 1) == CellKind.None && lv.Get(2, 1) == CellKind.None, "stroke undone to first 'before'");
            hist.Redo(lv);
            Check(lv.Get(1, 1) == CellKind.Hazard, "stroke redone");
            // Painting a cell with the kind it already has changes nothing, so this stroke records
            // no effect.
            var same = new PaintStrokeCommand("noop");
            same.Paint(lv, new GridPos(1, 1), CellKind.Hazard);   // no change
            // After this push the top undo label is still "paint", which shows the empty stroke
            // was dropped and not stacked.
            hist.Push(same);
            Check(!hist.CanRedo && hist.NextUndoLabel == "paint", "no-effect stroke discarded");
            // side state + capacity
            var s1 = new SideStateCommand("start", lv);
            // Each command is created before its change and committed after it, so it holds the
            // state on both sides of the edit for undo and redo.
            lv.Start = new GridPos(4, 20); s1.Commit(lv); hist.Push(s1);
            var s2 = new SideStateCommand("sky", lv);
            lv.SkyRow = 2; s2.Commit(lv); hist.Push(s2);
            var s3 = new SideStateCommand("arena", lv);
            lv.Arena = new ArenaSpec { Rect = new GridRect(0, 0, 20, 10) }; s3.Commit(lv); hist.Push(s3);
            // capacity 3: the paint stroke has fallen off
            hist.Undo(lv); hist.Undo(lv); hist.Undo(lv);
            // Four commands went into a history that holds three. Three undos remove the arena,
            // the sky row and the start, and then nothing is left, so the paint stroke was
            // evicted.
            Check(!hist.CanUndo, "capacity 3 dropped the oldest");
            // Undo brings SkyRow back to -1, the value of a new level. The hazard at (1,1) stays
            // because its stroke can no longer be undone.
            Check(lv.Arena == null && lv.SkyRow == -1 && !lv.Start.HasValue && lv.Get(1, 1) == CellKind.Hazard,
                "side state undone in order; oldest (paint) fell off the history and stays applied");
        }

        public static void Check_Validator()
        {
            var lv = new EditorLevel(40, 22, "v");
            // A brand-new 40×22 level with nothing placed must produce at least one error.
            var i = LevelValidator.Validate(lv);
            Check(LevelValidator.HasErrors(i), "empty custom level has errors");
            // A full floor on row 20 and a start just above it at row 19.
            for (int x = 0; x < 40; x++) lv.Set(x, 20, CellKind.Terrain);
            lv.Start = new GridPos(2, 19);
            // The arena spans x 15-38 and y 5-19 and has no platform inside it, so a "shelter"
            // message must appear. This check does not look at the severity.
            lv.Arena = new ArenaSpec { Rect = new GridRect(15, 5, 24, 15), Entry = "left" };
            i = LevelValidator.Validate(lv);
            bool cover = false;
            foreach (var x in i) if (x.Message.Contains("shelter")) cover = true;
            Check(cover, "arena without cover is an error");
            // Two platform cells inside the arena give it cover. After that the level must have no
            // errors, and the failure text lists every issue so it shows what blocked the pass.
            lv.Set(20, 12, CellKind.Platform); lv.Set(21, 12, CellKind.Platform);
            i = LevelValidator.Validate(lv);
            Check(!LevelValidator.HasErrors(i), "minimal valid custom level passes: "
                + string.Join(" | ", i.ConvertAll(iss => iss.ToString()).ToArray()));
            // movers near the bottom kill band
            lv.Movers.Add(new MoverSpec { x = 5, y = 15, len = 3, axis = "v", range = 5 });
            i = LevelValidator.Validate(lv);
            // A vertical mover at y 15 with range 5 reaches y 20, which is past 22 − 4 = 18, so it
            // enters the bottom band and must be an error.
            Check(LevelValidator.HasErrors(i), "vertical mover into the bottom rows is an error (y + range > gridH − 4)");
        }

        /// <summary>Every key the game reads is in EditorLevel; everything else survives the round trip.</summary>
        public static void Check_DevRoundTrip(string levelsDir)
        {
            // Walks subdirectories too. Files that do not start with '{' or lack a "gridW" key are
            // skipped as non-level JSON.
            foreach (string path in Directory.GetFiles(levelsDir, "*.json", SearchOption.AllDirectories))
            {
                string name = Path.GetFileName(path);
                string orig = File.ReadAllText(path);
                if (!orig.TrimStart().StartsWith("{") || !orig.Contains("\"gridW\"")) continue;   // stories, indexes
                var src = MiniJson.ParseObject(orig);
                // With dev: true the importer keeps keys it does not model in the level's Extra
                // store, so they can be written back out.
                var res = LevelImporter.Import(orig, dev: true);
                string first = LevelExporter.ToJson(res.Level);
                var out2 = MiniJson.ParseObject(first);

                // 1. At the top level, nothing the game reads is lost, and every key we do not use is untouched.
                foreach (var kv in src)
                {
                    // Every source key, owned or not, must still be present after the export.
                    Check(out2.Has(kv.Key), name + ": top-level key '" + kv.Key + "' survives");
                    // For keys outside OwnedTopKeys the value is compared as text from
                    // MiniJson.Write, so any change at all fails. Owned keys may be rewritten, as
                    // long as the checks that follow still match.
                    if (!OwnedTopKeys.Contains(kv.Key))
                        Check(MiniJson.Write(kv.Value, false) == MiniJson.Write(out2[kv.Key], false), name + ": '" + kv.Key + "' unchanged");
                }
                // bossArena keeps every one of its keys unchanged
                var srcA = MiniJson.Obj(src, "bossArena");
                var outA = MiniJson.Obj(out2, "bossArena");
                // Each existing bossArena key must come back with the same written text. The
                // export may still add new keys to the arena.
                if (srcA != null)
                    foreach (var kv in srcA)
                        Check(outA != null && outA.Has(kv.Key) && MiniJson.Write(kv.Value, false) == MiniJson.Write(outA[kv.Key], false),
                            name + ": bossArena." + kv.Key + " survives");
                // sealed platform cells survive the round trip
                Check(SetEq(SealedCells(src), SealedCells(out2)), name + ": sealed platform cells identical");
                // The same cell-set comparison as the shipped-level round trip, repeated here
                // under the dev profile.
                foreach (string arr in new[] { "terrain", "platforms", "hazards" })
                    Check(SetEq(ExpandRuns(MiniJson.Arr(src, arr)), ExpandRuns(MiniJson.Arr(out2, arr))),
                        name + ": " + arr + " cells identical (dev)");
                // Exporting, re-importing with dev: true and exporting again must give text
                // identical to first.
                Check(LevelExporter.ToJson(LevelImporter.Import(first, dev: true).Level) == first, name + ": dev export is idempotent");
                // the player profile drops every unknown key
                Check(LevelImporter.Import(orig, dev: false).Level.Extra.Count == 0, name + ": player import carries no pass-through keys");
            }
        }

        /// <summary>
        /// Expands only the platform runs whose "sealed" flag is true, into the same "x,y" keys
        /// that ExpandRuns uses. A run with no len counts as one cell.
        /// </summary>
        static HashSet<string> SealedCells(JsonObject o)
        {
            var s = new HashSet<string>();
            var arr = MiniJson.Arr(o, "platforms");
            if (arr == null) return s;
            foreach (JsonObject r in arr)
                if (MiniJson.Bool(r, "sealed", false))
                    for (int x = 0; x < MiniJson.Int(r, "len", 1); x++)
                        s.Add((MiniJson.Int(r, "x", 0) + x) + "," + MiniJson.Int(r, "y", 0));
            return s;
        }

        public static void Check_Sealed()
        {
            // A 60×22 level with a floor on row 19. The arena covers x 10-49 and y 7-18.
            var lv = new EditorLevel(60, 22, "sealed");
            lv.Start = new GridPos(3, 18);
            for (int x = 0; x < 60; x++) lv.Set(x, 19, CellKind.Terrain);
            lv.Arena = new ArenaSpec { Rect = new GridRect(10, 7, 40, 12) };
            // a sealed platform is visible and grapplable but not shelter, so an arena that has
            // only sealed platforms still has no cover (Q5, Q26)
            lv.Set(20, 12, CellKind.PlatformSealed); lv.Set(21, 12, CellKind.PlatformSealed);
            // The cover finding must be an Error. The draft flag accepts any severity whose
            // message mentions sealed platforms.
            var i = LevelValidator.Validate(lv, new PermissiveContext());
            bool cover = false, draft = false;
            foreach (var x in i)
            {
                if (x.Severity == Severity.Error && x.Message.Contains("shelter")) cover = true;
                if (x.Message.Contains("sealed platforms") || x.Message.Contains("Level uses sealed")) draft = true;
            }
            Check(cover, "an arena whose only platforms are sealed has no cover");
            Check(draft, "sealed use is flagged as a draft");
            // one real platform in the arena gives cover
            lv.Set(30, 14, CellKind.Platform);
            // This time a "shelter" message of any severity counts, so even a warning about cover
            // fails the check.
            i = LevelValidator.Validate(lv, new PermissiveContext());
            cover = false;
            foreach (var x in i) if (x.Message.Contains("shelter")) cover = true;
            Check(!cover, "one real platform in the arena gives cover");
            // round trip: the sealed run exports as its own run with "sealed": true
            var o = LevelExporter.ToJsonObject(lv);
            // Passes with the runs in either order, or with any two platform runs. The next check
            // pins down which cells carry the sealed flag.
            Check(RunsToString(MiniJson.Arr(o, "platforms")) == "20+2 30+1" || RunsToString(MiniJson.Arr(o, "platforms")) == "30+1 20+2"
                || MiniJson.Arr(o, "platforms").Count == 2,
                "sealed and normal platforms export as separate runs");
            // Exactly the two sealed cells at x 20-21 carry the flag. The plain cell at x 30 must
            // not.
            Check(SealedCells(o).Count == 2, "sealed flag exported on the sealed run only");
            var back = LevelImporter.FromJson(LevelExporter.ToJson(lv));
            Check(back.Get(20, 12) == CellKind.PlatformSealed && back.Get(30, 14) == CellKind.Platform, "sealed round trip");
            // The sealed kind belongs to the platform group but is neither cover nor solid.
            Check(!CellKindExtensions.IsCover(CellKind.PlatformSealed) && CellKindExtensions.IsPlatform(CellKind.PlatformSealed)
                  && !CellKindExtensions.IsSolid(CellKind.PlatformSealed), "sealed is a platform that is neither cover nor solid (Q26)");
        }

        /// <summary>
        /// In this model CellKind.Hazard faces up and HazardDown faces down. The two kinds are kept
        /// apart through export, import, counting and validation.
        /// </summary>
        public static void Check_HazardFacing()
        {
            var lv = new EditorLevel(60, 22, "facing");
            lv.Start = new GridPos(3, 18);
            for (int x = 0; x < 60; x++) lv.Set(x, 19, CellKind.Terrain);
            // an up run on the floor, and a down run under a ceiling
            lv.Set(10, 18, CellKind.Hazard); lv.Set(11, 18, CellKind.Hazard);
            // Three down-facing cells in row 10, away from the two up-facing cells on the floor at
            // row 18.
            lv.Set(20, 10, CellKind.HazardDown); lv.Set(21, 10, CellKind.HazardDown); lv.Set(22, 10, CellKind.HazardDown);
            var o = LevelExporter.ToJsonObject(lv);
            var runs = MiniJson.Arr(o, "hazards");
            // Two runs are expected, one for each facing.
            Check(runs.Count == 2, "an up run and a down run export as two hazard runs");
            int down = 0, up = 0;
            // A run with no facing reads as "" and is counted as up.
            foreach (object r in runs) if (MiniJson.Str((JsonObject)r, "facing", "") == "down") down++; else up++;
            Check(down == 1 && up == 1, "only the down run carries facing: down; the up run carries none");
            string txt = LevelExporter.ToJson(lv);
            // Accepts the key with or without a space after the colon.
            Check(txt.Contains("\"facing\": \"down\"") || txt.Contains("\"facing\":\"down\""), "facing is written to the JSON");
            var back = LevelImporter.FromJson(txt);
            Check(back.Get(10, 18) == CellKind.Hazard && back.Get(21, 10) == CellKind.HazardDown
                  && back.Get(22, 10) == CellKind.HazardDown, "hazard facing round trip");
            Check(back.CountCells(CellKind.HazardDown) == 3 && back.CountCells(CellKind.Hazard) == 2, "cell counts survive the round trip");
            // A hand-written level whose hazard has facing "left". The importer must still load
            // it, turn the cell into a plain Hazard, and record at least one warning.
            var res = LevelImporter.Import("{\"gridW\":60,\"gridH\":22,\"terrain\":[{\"x\":0,\"y\":19,\"len\":60}],\"hazards\":[{\"x\":5,\"y\":18,\"len\":2,\"facing\":\"left\"}]}");
            Check(res.Level != null && res.Level.Get(5, 18) == CellKind.Hazard && res.Warnings.Count > 0,
                "an unsupported facing loads as up with a warning");
            // IsHazard covers both facings and excludes terrain. IsRunKind must include the down
            // kind, or it would not be grouped into runs on export.
            Check(CellKindExtensions.IsHazard(CellKind.HazardDown) && CellKindExtensions.IsHazard(CellKind.Hazard)
                  && !CellKindExtensions.IsHazard(CellKind.Terrain) && CellKindExtensions.IsRunKind(CellKind.HazardDown), "IsHazard / IsRunKind");
            // an item on the down run gets the same error as on an up run
            lv.Items[new GridPos(21, 10)] = "x";
            // The item id "x" sits on a down-facing cell. Any message that mentions "hazard"
            // counts as the finding.
            var i = LevelValidator.Validate(lv, new PermissiveContext());
            bool burned = false;
            foreach (var x in i) if (x.Message.Contains("hazard")) burned = true;
            Check(burned, "an item on a down-facing hazard is flagged like an up one");
        }

        /// <summary>
        /// Shared fixture: a 60×22 level with a floor on row 19, a start at (3,18), and an arena at
        /// x 10-49, y 7-18 that holds one plain platform at (30,14) for cover. The script checks
        /// therefore start from an arena that has shelter.
        /// </summary>
        static EditorLevel ScriptLv()
        {
            var lv = new EditorLevel(60, 22, "script");
            lv.Start = new GridPos(3, 18);
            for (int x = 0; x < 60; x++) lv.Set(x, 19, CellKind.Terrain);
            lv.Arena = new ArenaSpec { Rect = new GridRect(10, 7, 40, 12) };
            lv.Set(30, 14, CellKind.Platform);
            return lv;
        }

        /// <summary>
        /// Counts issues of one severity whose message contains the given text, so a check can
        /// demand exactly one finding of a given kind.
        /// </summary>
        static int Count(List<ValidationIssue> l, Severity s, string frag)
        {
            int n = 0;
            foreach (var x in l) if (x.Severity == s && x.Message.Contains(frag)) n++;
            return n;
        }

        /// <summary>
        /// SetScript returns null when it accepts a script and a non-null message when it refuses
        /// one. GetScriptJson reads the current script back as text.
        /// </summary>
        public static void Check_ArenaScript()
        {
            var lv = ScriptLv();
            Check(lv.Arena.GetScriptJson().Trim() == "{}", "no script reads as {}");
            // Two restart points, one triggered at entryEnd and one afterBurst with hp 4.
            Check(lv.Arena.SetScript("{\"restartPoints\":[{\"id\":\"a\",\"when\":\"entryEnd\"},{\"id\":\"b\",\"when\":\"afterBurst\",\"hp\":4}]}") == null, "valid script accepted");
            var l = LevelValidator.Validate(lv, new PermissiveContext());
            Check(Count(l, Severity.Error, "restartPoints") == 0, "valid restart points have no errors");
            // SetScript replaces only the script keys; pass-through survives (Q33)
            lv.Arena.Extra.Add("legacy", true);
            // Extra is the arena's key store. Setting a script that has only phases removes
            // restartPoints from it and adds phases, but leaves the unrelated "legacy" key alone.
            Check(lv.Arena.SetScript("{\"phases\":[]}") == null && lv.Arena.Extra.Has("legacy") && !lv.Arena.Extra.Has("restartPoints") && lv.Arena.Extra.Has("phases"),
                "SetScript replaces only script keys");
            // a script the game cannot parse is refused, loud and clear (Q34)
            string before = lv.Arena.GetScriptJson();
            // A refused script must leave the arena as it was, which is checked by comparing the
            // script text read back against the copy taken before.
            Check(lv.Arena.SetScript("{oops") != null && lv.Arena.GetScriptJson() == before, "bad JSON rejected, arena untouched");
            Check(lv.Arena.SetScript("{\"bogus\":1}") != null, "unknown key rejected");
            Check(lv.Arena.SetScript("{\"restartPoints\":3}") != null, "wrong type rejected");
            // the validator's content level findings
            lv.Arena.SetScript("{\"restartPoints\":[{\"id\":\"a\",\"when\":\"later\"},{\"id\":\"b\",\"when\":\"afterBurst\",\"hp\":5},{\"when\":\"entryEnd\"},{\"id\":\"b\",\"when\":\"entryEnd\"}]}");
            // Four points, each breaking one rule. "later" is not an accepted value for when, and
            // hp 5 is not one of 7, 4 or 1. The third point has no id, and the fourth repeats id
            // "b". Because the third and fourth both fire on entryEnd, they also share a trigger.
            l = LevelValidator.Validate(lv, new PermissiveContext());
            Check(Count(l, Severity.Error, "'when' must be") == 1, "bad 'when' is an error");
            Check(Count(l, Severity.Error, "hp 7, 4 or 1") == 1, "bad afterBurst hp is an error");
            Check(Count(l, Severity.Warning, "no id") == 1 && Count(l, Severity.Warning, "duplicate id") == 1
                  && Count(l, Severity.Warning, "share the trigger") == 1, "missing id, duplicate id and duplicate trigger warn");
            // entrySequence steps
            lv.Arena.SetScript("{\"entrySequence\":{\"steps\":[{\"duration\":0,\"ease\":\"bounce\",\"from\":\"moon\",\"endFraction\":2,\"dialogue\":[{\"en\":\"hi\"}]}]},\"transition\":{}}");
            // One step breaks four rules at once: duration 0, ease "bounce", from "moon" (reported
            // as an anchor error) and endFraction 2. Its dialogue line has only en text, and
            // transition is a key the validator reports the game does not read.
            l = LevelValidator.Validate(lv, new PermissiveContext());
            Check(Count(l, Severity.Error, "duration") == 1 && Count(l, Severity.Error, "ease") == 1
                  && Count(l, Severity.Error, "anchor") == 1 && Count(l, Severity.Error, "endFraction") == 1, "entrySequence step errors");
            Check(Count(l, Severity.Warning, "te reo text") == 1 && Count(l, Severity.Warning, "does not read them") == 1,
                "dialogue and phases/transition warnings");
            // survives export/import (dev profile)
            var back = LevelImporter.Import(LevelExporter.ToJson(lv), dev: true).Level;
            // The dev profile keeps the arena's script keys through a full export and import.
            Check(back.Arena.Extra.Has("entrySequence"), "script survives export/import (dev profile)");
            // stub arena: the reminder replaces the cover requirement (Q16)
            var stub = ScriptLv();
            // Switching the stub flag on, off and on again checks that SetStub both sets and
            // clears IsStub.
            stub.Arena.SetStub(true);
            Check(stub.Arena.IsStub, "SetStub on");
            stub.Arena.SetStub(false);
            Check(!stub.Arena.IsStub, "SetStub off");
            stub.Arena.SetStub(true);
            // This removes the arena's only platform, so a non-stub arena would fail for lack of
            // cover. The stub must get exactly one reminder warning instead.
            stub.Set(30, 14, CellKind.None);
            l = LevelValidator.Validate(stub, new PermissiveContext());
            Check(Count(l, Severity.Error, "shelter") == 0 && Count(l, Severity.Warning, "Stub arena") == 1,
                "stub arena: reminder instead of cover error");
        }

        public static void Check_Metrics()
        {
            // The expected numbers assume default values of jump velocity 26, gravity 40, run
            // speed 10 and hook base length 13. The round-trip check below also pins these
            // defaults.
            var m = PlayerMetrics.Defaults();
            // the player's jump derives from the same numbers
            Check(Math.Abs(m.JumpHeight - 8.45f) < 0.001f, "jump height = 26² / 80 = 8.45");
            Check(Math.Abs(m.JumpAirTime - 1.3f) < 0.001f, "air time = 2 × 26 / 40 = 1.3");
            Check(Math.Abs(m.JumpFlatDistance - 13.0f) < 0.001f, "flat jump = 10 × 1.3 = 13");
            // HookLength(3) = 13 × (1 + 3 × 0.1) = 16.9, so the length grows linearly with
            // pickups. Compounding would give 13 × 1.1³ ≈ 17.3.
            Check(Math.Abs(m.HookLength(0) - 13f) < 0.001f && Math.Abs(m.HookLength(3) - 16.9f) < 0.001f, "hook length +10 % per pickup");
            var b = PlayerMetrics.FromJson(m.ToJson());
            // Floats are compared with ==, so writing each default and parsing it back must return
            // exactly the same value.
            Check(b.PlayerWidth == 1.9f && b.PlayerHeight == 2.6f && b.RunSpeed == 10f && b.JumpVelocity == 26f
                  && b.Gravity == 40f && b.HookBaseLength == 13f && b.SwingPumpedLeap == 21f, "metrics round trip");
            // partial overrides keep the defaults for the rest
            var p = PlayerMetrics.FromJson("{\"jump\":{\"velocity\":30}}");
            // Only jump.velocity is overridden. Gravity, which is missing from the JSON, keeps its
            // default of 40.
            Check(p.JumpVelocity == 30f && p.Gravity == 40f, "missing keys keep their defaults");
            bool threw = false;
            // FromJson reports a bad value by throwing FormatException. Gravity is a divisor in
            // the jump formulas above, and zero must be refused this way.
            try { PlayerMetrics.FromJson("{\"jump\":{\"gravity\":0}}"); } catch (FormatException) { threw = true; }
            Check(threw, "zero gravity is rejected");
        }

        public static void Check_GroundRow()
        {
            // A 60×22 level with a floor on row 19 and a start at (3,18) above it.
            var lv = new EditorLevel(60, 22, "ground");
            lv.Start = new GridPos(3, 18);
            for (int x = 0; x < 60; x++) lv.Set(x, 19, CellKind.Terrain);
            // an unset ground row is old content: it stays unset and effective is the old kill plane (Q21)
            Check(!LevelExporter.ToJson(lv).Contains("groundRow"), "an unset ground row is not written");
            // An unset ground row falls back to gridH + 4, so a 22-row grid gives 22 + 4 = 26 for
            // both properties.
            Check(lv.EffectiveGroundRow == 26 && lv.DefaultGroundRow == 26, "unset ground row = the old kill plane, 4 rows below a 22-row grid");
            // below the grid is allowed, not an error (Q27)
            lv.GroundRow = 26; lv.SkyRow = 2;
            // Only Error issues whose message mentions "ground", in any letter case, count against
            // a ground row below the grid.
            bool err = false;
            foreach (var i in LevelValidator.Validate(lv, new PermissiveContext(), false))
                if (i.Severity == Severity.Error && i.Message.ToLowerInvariant().Contains("ground")) err = true;
            Check(!err, "a ground row below the grid is allowed (it is the kill line)");
            Check(LevelImporter.FromJson(LevelExporter.ToJson(lv)).GroundRow == 26, "ground row below the grid round trips");
            // both wire fields survive the round trip when set, and back through the Level ops
            lv.GroundRow = -1;
            lv.GroundRow = 19; lv.SkyRow = 2;
            var back = LevelImporter.FromJson(LevelExporter.ToJson(lv));
            Check(back.GroundRow == 19 && back.SkyRow == 2, "ground row and sky row round trip");
            // Clone must copy the ground row along with the grid.
            Check(back.Clone().GroundRow == 19, "clone keeps the ground row");
            // The command is built before the change and committed after it, then undone directly
            // without a history. The ground row must return to 19.
            var cmd = new SideStateCommand("t", lv);
            lv.GroundRow = 15; cmd.Commit(lv); cmd.Undo(lv);
            Check(lv.GroundRow == 19, "ground row is undoable");
            // checks: above the sky row is an error, a platform below it is flagged, start below the kill line
            lv.GroundRow = 1;
            // Ground row 1 lies above sky row 2, which must give an error mentioning "below the
            // sky row".
            err = false;
            foreach (var i in LevelValidator.Validate(lv, new PermissiveContext(), false))
                if (i.Severity == Severity.Error && i.Message.Contains("below the sky row")) err = true;
            Check(err, "ground row above the sky row is an error");
            // Ground row 16 with a platform at row 18, so the platform sits below the kill line.
            // Any severity of the finding counts.
            lv.GroundRow = 16; lv.Set(10, 18, CellKind.Platform);
            bool warned = false;
            foreach (var i in LevelValidator.Validate(lv, new PermissiveContext(), false))
                if (i.Message.Contains("below the ground row")) warned = true;
            Check(warned, "a platform below the kill line is flagged");
            // A start at row 18 is below ground row 16, so the player would spawn past the kill
            // line. This must be an Error.
            lv.Start = new GridPos(3, 18);
            err = false;
            foreach (var i in LevelValidator.Validate(lv, new PermissiveContext(), false))
                if (i.Severity == Severity.Error && i.Message.Contains("spawn dead")) err = true;
            Check(err, "a start below the kill line is an error");
        }

        /// <summary>
        /// EnsureRow(r) grows the grid downward so that row r exists, making Height r + 1. Rows
        /// that already exist keep their y, so the start, the sky row and the ground row need no
        /// adjustment.
        /// </summary>
        public static void Check_GrowHeight()
        {
            // growth, and what must not move: existing rows, start, markers, sky row (Q28, Q29)
            var lv = new EditorLevel(40, 22, "tall");
            lv.Set(3, 21, CellKind.Terrain);
            lv.Start = new GridPos(2, 20);
            lv.SkyRow = 2; lv.GroundRow = 59;
            Check(!lv.EnsureRow(21) && lv.Height == 22, "EnsureRow inside the grid changes nothing");
            Check(!lv.EnsureRow(-5) && lv.Height == 22, "EnsureRow ignores negative rows");
            // 150 + 1 = 151 rows.
            Check(lv.EnsureRow(150) && lv.Height == 151, "EnsureRow(150) grows to 151 rows");
            Check(lv.Get(3, 21) == CellKind.Terrain, "existing cells keep their place after growth");
            Check(lv.Start.Value.y == 20 && lv.SkyRow == 2 && lv.GroundRow == 59, "start, sky row and ground row are untouched by growth");
            Check(lv.Get(10, 150) == CellKind.None, "new rows are empty");
            lv.Set(10, 150, CellKind.Platform);
            Check(lv.Get(10, 150) == CellKind.Platform, "a cell can be set in a grown row");
            // A row already inside the grown grid returns false and leaves the height at 151.
            Check(!lv.EnsureRow(100) && lv.Height == 151, "never shrinks");
            // The cap is 2000 rows. EnsureRow(2050) still returns true because the grid grew, but
            // it stops at 2000, and any later request past the cap returns false.
            Check(lv.EnsureRow(2050) && lv.Height == 2000, "growth is capped at MaxHeight");
            Check(!lv.EnsureRow(2100), "no further growth past the cap");
            // survives export and import
            var tall = new EditorLevel(40, 22, "tall2");
            tall.EnsureRow(120); tall.Set(7, 120, CellKind.Terrain);
            // The export and import must keep all 121 rows and the cell in the last one.
            var back = LevelImporter.FromJson(LevelExporter.ToJson(tall));
            Check(back.Height == 121 && back.Get(7, 120) == CellKind.Terrain, "a tall level survives export and import");
            // a grown level's stroke undoes to its true size
            var grown = new EditorLevel(40, 22, "undo");
            var hist = new CommandHistory(capacity: 10);
            // The grid is grown before the stroke, so the stroke records a cell in row 60 of a
            // 61-row grid. Undo must clear that cell and keep the height at 61.
            grown.EnsureRow(60);
            var paint = new PaintStrokeCommand("paint");
            paint.Paint(grown, new GridPos(4, 60), CellKind.Terrain);
            hist.Push(paint);
            hist.Undo(grown);
            Check(grown.Get(4, 60) == CellKind.None && grown.Height == 61, "undo clears the far cell");
            hist.Redo(grown);
            Check(grown.Get(4, 60) == CellKind.Terrain, "redo restores the far cell");
        }

        /// <summary>
        /// EnsureColumn grows to the right and leaves every x as it is. ShiftColumns(n) adds n
        /// columns on the left, so every x-based position in the level must move by n: cells,
        /// start, items, movers, arena, boss spawn and x values stored in Extra data.
        /// </summary>
        public static void Check_GrowWidth()
        {
            // growth right keeps cells; growth left shifts everything and follows marks, items and arena (Q30-32)
            var lv = new EditorLevel(40, 22, "wide");
            lv.Set(5, 5, CellKind.Terrain);
            Check(!lv.EnsureColumn(39) && lv.Width == 40, "EnsureColumn inside the grid changes nothing");
            // 299 + 1 = 300 columns. The cells that were already there keep their x.
            Check(lv.EnsureColumn(299) && lv.Width == 300, "EnsureColumn(299) grows to 300 columns");
            Check(lv.Get(5, 5) == CellKind.Terrain && lv.Get(299, 5) == CellKind.None, "right growth keeps cells and adds empty columns");
            lv.Set(299, 21, CellKind.Platform);
            Check(lv.Get(299, 21) == CellKind.Platform, "a cell can be set in a grown column");
            // 5010 is clamped to 5000 and returns true. 5020 then returns false.
            Check(lv.EnsureColumn(5010) && lv.Width == 5000 && !lv.EnsureColumn(5020), "width growth is capped at MaxWidth");
            // grow left: shift everything right, markers, items, arena, extras
            var l2 = new EditorLevel(40, 22, "left");
            l2.Set(3, 4, CellKind.Terrain); l2.Set(39, 21, CellKind.Hazard);
            l2.Start = new GridPos(2, 3);
            l2.Items[new GridPos(7, 8)] = null;
            l2.Movers.Add(new MoverSpec { x = 10, y = 6, len = 3, range = 4 });
            l2.Arena = new ArenaSpec { Rect = new GridRect(20, 2, 18, 10), Spawn = new GridPos(30, 5) };
            l2.Arena.Extra.Add("pinX", 35.0);
            // The arena's pinX and a backdrops list are kept only as Extra data, yet the shift
            // must still move their x values.
            l2.Extra.Add("backdrops", new List<object> { new JsonObject().Add("x", 23.0).Add("y", 12.0).Add("sprite", "rock") });

            // A snapshot taken before the shift, used below to prove that Clone does not share
            // nested Extra objects with the level.
            var snap = l2.Clone();
            // A shift of 15 moves the cell (3,4) to (18,4), the start from x 2 to 17, the item
            // from 7 to 22, the mover from 10 to 25, the arena from 20 to 35, the spawn from 30 to
            // 45, pinX from 35 to 50 and the backdrop from 23 to 38. The width goes from 40 to 55.
            l2.ShiftColumns(15);
            Check(l2.Width == 55, "width grows by the shift");
            Check(l2.Get(18, 4) == CellKind.Terrain && l2.Get(3, 4) == CellKind.None && l2.Get(54, 21) == CellKind.Hazard, "cells move right by the shift");
            Check(l2.Start.Value.x == 17 && l2.Start.Value.y == 3, "start moves");
            Check(l2.Items.ContainsKey(new GridPos(22, 8)) && !l2.Items.ContainsKey(new GridPos(7, 8)), "items move");
            Check(l2.Movers[0].x == 25 && l2.Movers[0].y == 6, "movers move");
            Check(l2.Arena.Rect.x == 35 && l2.Arena.Rect.w == 18 && l2.Arena.Spawn.Value.x == 45, "arena and boss spawn move");
            object px; l2.Arena.Extra.TryGet("pinX", out px);
            Check(px is double && (double)px == 50, "arena pinX moves");
            object bd; l2.Extra.TryGet("backdrops", out bd);
            object bx; ((JsonObject)((List<object>)bd)[0]).TryGet("x", out bx);
            Check(bx is double && (double)bx == 38, "backdrop x moves");
            // A clone taken before the shift, such as an undo snapshot, keeps the old positions.
            snap.Extra.TryGet("backdrops", out bd); ((JsonObject)((List<object>)bd)[0]).TryGet("x", out bx);
            snap.Arena.Extra.TryGet("pinX", out px);
            // If Clone shared the backdrop object or the arena's Extra with the level, the shift
            // would have moved the snapshot's values to 38 and 50 as well.
            Check((double)bx == 23 && (double)px == 35, "a clone's backdrop and pinX stay put");
            // A negative shift removes 15 columns on the left and moves every position back by 15.
            l2.ShiftColumns(-15);
            Check(l2.Width == 40 && l2.Get(3, 4) == CellKind.Terrain && l2.Start.Value.x == 2 && l2.Movers[0].x == 10 && l2.Arena.Rect.x == 20,
                "a negative shift undoes it exactly");
            l2.Arena.Extra.TryGet("pinX", out px);
            Check(px is double && (double)px == 35, "pinX is back after the undo");
            // through the history: a paint, then the shift, undo the shift: the paint is still there, shifted (the design §7.7 test)
            var hist = new EditorLevel(40, 22, "hist");
            var cmds = new CommandHistory(10);
            var paint = new PaintStrokeCommand("paint");
            paint.Paint(hist, new GridPos(4, 4), CellKind.Terrain);
            cmds.Push(paint);
            // The shift is applied to the level first and a ShiftColumnsCommand(10) is pushed for
            // it afterwards, the same edit-then-push order used for the other commands.
            hist.ShiftColumns(10);
            cmds.Push(new ShiftColumnsCommand(10));
            Check(hist.Get(14, 4) == CellKind.Terrain, "stroke cell moved with the level");
            // The shift is undone first, bringing the width back to 40 and the cell back to x 4.
            // The stroke recorded x 4 before the shift, so only after this step does its own undo
            // hit the right cell.
            cmds.Undo(hist);
            Check(hist.Width == 40 && hist.Get(4, 4) == CellKind.Terrain, "undo of the shift puts the level back");
            cmds.Undo(hist);
            Check(hist.Get(4, 4) == CellKind.None, "and the older stroke then undoes cleanly");
            // ReplaceLevelCommand is size-safe both ways: undo after a widen lands on the snapshot's width (Q31)
            var clr = new EditorLevel(40, 22, "clr");
            clr.Set(5, 5, CellKind.Terrain); clr.Set(39, 6, CellKind.Platform);
            var before = clr.Clone();
            clr.Clear();
            // Holds the snapshot taken before Clear and the live level that was cleared.
            var rep = new ReplaceLevelCommand("clear", before, clr);
            // The level is widened after the replace command was made. Undo must restore the
            // 40-wide snapshot: the width goes back to 40, the snapshot cells come back and the
            // extra columns are gone.
            clr.EnsureColumn(99);
            // The level is now 100 columns wide. Undo must restore the snapshot's 40 columns and
            // its cells, and (60,5) lies past the restored width.
            rep.Undo(clr);
            Check(clr.Width == 40 && clr.Get(5, 5) == CellKind.Terrain && clr.Get(39, 6) == CellKind.Platform && clr.Get(60, 5) == CellKind.None,
                "undo of Clear is clean when the level has grown wider");
            // a level wider than the old cap survives export and import
            var wide = new EditorLevel(40, 22, "wide2");
            // 499 + 1 = 500 columns, with a cell in the last column that must survive the export
            // and import.
            wide.EnsureColumn(499); wide.Set(499, 3, CellKind.Terrain);
            var backW = LevelImporter.FromJson(LevelExporter.ToJson(wide));
            Check(backW.Width == 500 && backW.Get(499, 3) == CellKind.Terrain, "a wide level survives export and import");
        }

        // 120-wide level with terrain on rows 18-19 from x=30 — A at 10 gives a 20-wide left gap,
        // Z at 59 leaves terrain and start pin before the cut
        static EditorLevel CompileLevel(int w = 120)
        {
            // Terrain is on rows 18 and 19 for x 30-59 only. Everything else is empty.
            var lv = new EditorLevel(w, 22, "compile");
            for (int x = 30; x <= 59; x++) { lv.Set(x, 18, CellKind.Terrain); lv.Set(x, 19, CellKind.Terrain); }
            // The start pin at (32,15) stands above the terrain, left of any Z used in the cases
            // below.
            lv.Start = new GridPos(32, 15);
            return lv;
        }

        /// <summary>
        /// LevelCompiler.Compile returns a result with Changed, fill and clip counts, and an
        /// undoable Command. MarkA fills terrain from A up to the first terrain column. MarkZ cuts
        /// the grid after the end of the level, unless an arena or the start pin needs the space.
        /// Each case builds a fresh fixture level.
        /// </summary>
        public static void Check_Compile()
        {
            // no marks: nothing happens, silently
            var lv = CompileLevel(120);
            lv.Set(100, 5, CellKind.Platform);
            // The platform at x 100 stays, because with neither marker set nothing is filled or
            // clipped.
            Check(!LevelCompiler.Compile(lv).Changed && lv.Width == 120, "no A or Z marker: the compile does nothing");
            // A alone: fill the edge columns to the first terrain, whatever is above; never widens (Q35)
            lv = CompileLevel(120);
            // With A at 10 and terrain starting at x 30, the fill covers columns 10 through 29,
            // which is 30 − 10 = 20 columns. It copies rows 18 and 19, the terrain rows of the
            // edge column at x 30.
            lv.MarkA = 10;
            lv.Items[new GridPos(15, 18)] = null;   // an item on an empty cell: never built over
            var r = LevelCompiler.Compile(lv);
            Check(r.Changed && r.LeftColumns == 20, "A fills " + r.LeftColumns + " columns");
            Check(lv.Get(10, 18) == CellKind.Terrain && lv.Get(29, 19) == CellKind.Terrain && lv.Get(9, 18) == CellKind.None && lv.Get(0, 18) == CellKind.None,
                "fill runs from A to the first terrain only");
            // Row 17 above the edge terrain stays empty, because only the rows that are terrain in
            // the edge column are copied.
            Check(lv.Get(10, 17) == CellKind.None, "only the edge column's terrain rows are copied");
            Check(lv.Get(15, 18) == CellKind.None && lv.Items.ContainsKey(new GridPos(15, 18)), "an item cell is not built over");
            Check(lv.Width == 120, "A alone never changes the width");
            // A second compile finds terrain already reaching A, so nothing changes.
            Check(!LevelCompiler.Compile(lv).Changed, "A: idempotent");
            // The command in the result is undone directly, without a history. The fill goes away
            // and the original terrain stays.
            r.Command.Undo(lv);
            Check(lv.Get(10, 18) == CellKind.None && lv.Get(30, 18) == CellKind.Terrain, "A: undo removes the fill");
            // A already on terrain: nothing to fill
            lv = CompileLevel(120);
            // A at 40 is already on terrain, so there is no gap to fill.
            lv.MarkA = 40;
            Check(!LevelCompiler.Compile(lv).Changed, "A on terrain: nothing to fill");
            // Z alone: clip beyond (cell edge for a cut marker in the middle) — Q36, Q37, Q38
            lv = CompileLevel(120);
            // Z at 80 stands in empty space and the last terrain column is 59. Z is pulled back to
            // 59 and the width becomes 59 + 1 = 60, which clips the platform at x 70, the item at
            // x 75 and the mover at x 90.
            lv.MarkZ = 80;
            lv.Set(70, 5, CellKind.Platform);
            lv.Items[new GridPos(75, 3)] = null;
            lv.Movers.Add(new MoverSpec { x = 90, y = 10, len = 3, range = 2 });
            r = LevelCompiler.Compile(lv);
            Check(r.Changed && lv.MarkZ == 59 && lv.Width == 60, "Z with no terrain is pulled back to 59 and the grid cut (" + lv.MarkZ + ", " + lv.Width + ")");
            Check(lv.Get(70, 5) == CellKind.None && lv.Items.Count == 0 && lv.Movers.Count == 0, "content beyond the end is clipped");
            Check(lv.Get(59, 18) == CellKind.Terrain && lv.Start.HasValue, "terrain at the end and the start pin are kept");
            // One item and one mover were removed, and the result reports both counts.
            Check(r.ClippedItems == 1 && r.ClippedMovers == 1, "clip counts reported");
            Check(!LevelCompiler.Compile(lv).Changed, "Z: idempotent");
            r.Command.Undo(lv);
            Check(lv.Width == 120 && lv.MarkZ == 80 && lv.Get(70, 5) == CellKind.Platform && lv.Items.ContainsKey(new GridPos(75, 3)) && lv.Movers.Count == 1,
                "Z: undo restores width, marker, cells, items, movers");
            // Redo applies the same clip again after the undo.
            r.Command.Redo(lv);
            Check(lv.Width == 60 && lv.MarkZ == 59 && lv.Get(70, 5) == CellKind.None, "Z: redo clips again");
            // Z on terrain: keeps the marker and clips beyond
            lv = CompileLevel(120);
            // Z at 59 already stands on the last terrain column, so it stays there and only the
            // content past it is cut.
            lv.MarkZ = 59;
            lv.Set(70, 5, CellKind.Platform);
            LevelCompiler.Compile(lv);
            Check(lv.MarkZ == 59 && lv.Get(70, 5) == CellKind.None && lv.Width == 60, "Z on terrain keeps Z and clips beyond it");
            // Z in an arena: terrain in the arena's width counts, the arena is not moved (Q38)
            lv = CompileLevel(120);
            // The arena spans x 90-119 and contains Z at 100. Terrain is extended from x 60
            // through 119, the arena's right edge, and the width stays 90 + 30 = 120.
            lv.MarkZ = 100;
            lv.Arena = new ArenaSpec { Rect = new GridRect(90, 2, 30, 15) };
            LevelCompiler.Compile(lv);
            Check(lv.Get(60, 18) == CellKind.Terrain && lv.Get(75, 19) == CellKind.Terrain && lv.Get(119, 18) == CellKind.Terrain,
                "Z in an arena: terrain filled through the arena's right edge");
            Check(lv.Width == 120 && lv.MarkZ == 100, "Z in an arena is not moved; width ends at the arena edge");
            // the arena hits the right wall: widen, fill the whole opening (Q35)
            lv = CompileLevel(100);
            lv.MarkZ = 80;
            // The arena starts at x 70 with width 60, so it ends at 130, past the 100-wide grid.
            // The grid is widened to 130, terrain is filled to x 129, and WidenedForArena is set.
            lv.Arena = new ArenaSpec { Rect = new GridRect(70, 2, 60, 15) };
            r = LevelCompiler.Compile(lv);
            Check(lv.Width == 130 && lv.Get(129, 18) == CellKind.Terrain && r.WidenedForArena, "arena past the grid: widened to 130 and filled (" + lv.Width + ")");
            r.Command.Undo(lv);
            // The cell (95,18) was empty before the compile, so after the undo it must be None
            // again.
            Check(lv.Width == 100 && lv.Get(95, 18) == CellKind.None, "arena widening: undo restores the width and the cells");
            r.Command.Redo(lv);
            Check(lv.Width == 130 && lv.Get(129, 18) == CellKind.Terrain, "arena widening: redo");
            // Z before an arena: outside the arena is clipped, width = arena right edge
            lv = CompileLevel(120);
            lv.MarkZ = 59;
            // The arena spans x 80-109, right of Z at 59. Its cells are kept, the cells between Z
            // and the arena are clipped, and the width becomes 80 + 30 = 110.
            lv.Arena = new ArenaSpec { Rect = new GridRect(80, 2, 30, 15) };
            lv.Set(85, 18, CellKind.Terrain);
            lv.Set(85, 5, CellKind.Platform);
            lv.Set(70, 5, CellKind.Platform);
            LevelCompiler.Compile(lv);
            Check(lv.Get(85, 18) == CellKind.Terrain && lv.Get(85, 5) == CellKind.Platform, "arena content is kept");
            Check(lv.Get(70, 5) == CellKind.None && lv.Width == 110, "outside the arena is clipped, the grid ends at the arena edge (" + lv.Width + ")");
            // a start pin right of Z: kept, and the grid still reaches it (design §7.8)
            lv = CompileLevel(120);
            lv.MarkZ = 59;
            // The start pin at x 90 lies right of Z at 59. It is kept, so the width must be at
            // least 90 + 1 = 91.
            lv.Start = new GridPos(90, 10);
            LevelCompiler.Compile(lv);
            Check(lv.Start.Value.x == 90 && lv.Width >= 91, "a start pin right of Z is kept");
            // A at or right of Z: nothing to compile
            lv = CompileLevel(120);
            // With A at 50 and Z at 40, A is not left of Z, so nothing is compiled.
            lv.MarkA = 50; lv.MarkZ = 40;
            Check(!LevelCompiler.Compile(lv).Changed, "A at or right of Z: the compile does nothing");
            // survives export and import; unset markers are not written
            lv = CompileLevel(120);
            lv.MarkA = 10; lv.MarkZ = 59;
            var back = LevelImporter.FromJson(LevelExporter.ToJson(lv));
            Check(back.MarkA == 10 && back.MarkZ == 59, "A and Z survive export and import");
            var none = LevelImporter.FromJson(LevelExporter.ToJson(CompileLevel(120)));
            // Unset markers read back as -1, and the export has no levelStartX key at all.
            Check(none.MarkA == -1 && none.MarkZ == -1 && !LevelExporter.ToJson(CompileLevel(120)).Contains("levelStartX"), "unset markers are not written");
            // markers move with the content
            lv.ShiftColumns(5);
            // ShiftColumns(5) moves A from 10 to 15 and Z from 59 to 64, the same as any other x
            // position.
            Check(lv.MarkA == 15 && lv.MarkZ == 64, "markers move with an inserted left edge");
            var cl = lv.Clone();
            // Clone copies both markers.
            Check(cl.MarkA == 15 && cl.MarkZ == 64, "markers are cloned");
        }

        /// <summary>Every top-level key the game reads into the Level, so the dev pass-through test knows what is ours.</summary>
        static readonly HashSet<string> OwnedTopKeys = new HashSet<string> { "name", "schema", "notes", "story", "gridW", "gridH", "cellSize",
            "skyRow", "groundRow", "start", "terrain", "grapples", "platforms", "movers", "hazards", "breakables", "items", "powerups", "bossArena" };

        /// <summary>
        /// The synthetic checks build their own levels and share only the counters. The file-based
        /// checks run last, and only when their directories exist.
        /// </summary>
        public static int RunAll(string levelsDir)
        {
            // The counters are reset here, so the returned count covers only this run.
            _fail = _pass = 0;
            Console.WriteLine("Check_RunLength"); Check_RunLength();
            Console.WriteLine("Check_LegacyEditorExport"); Check_LegacyEditorExport();
            Console.WriteLine("Check_Items"); Check_Items();
            Console.WriteLine("Check_Commands"); Check_Commands();
            Console.WriteLine("Check_Validator"); Check_Validator();
            Console.WriteLine("Check_Sealed"); Check_Sealed();
            Console.WriteLine("Check_HazardFacing"); Check_HazardFacing();
            Console.WriteLine("Check_ArenaScript"); Check_ArenaScript();
            Console.WriteLine("Check_Metrics"); Check_Metrics();
            Console.WriteLine("Check_GroundRow"); Check_GroundRow();
            Console.WriteLine("Check_GrowHeight"); Check_GrowHeight();
            Console.WriteLine("Check_GrowWidth"); Check_GrowWidth();
            Console.WriteLine("Check_Compile"); Check_Compile();
            // A null or missing levels directory prints a note and is skipped. It does not count
            // as a failure.
            if (levelsDir != null && Directory.Exists(levelsDir)) { Console.WriteLine("Check_RoundTrip " + levelsDir); Check_RoundTrip(levelsDir); }
            else Console.WriteLine("(skipping round-trip: no levels dir)");
            // When MAUI_DEV_LEVELS is unset or names a missing directory, the dev round trip is
            // skipped without printing anything.
            string dev = Environment.GetEnvironmentVariable("MAUI_DEV_LEVELS");
            if (dev != null && Directory.Exists(dev)) { Console.WriteLine("Check_DevRoundTrip " + dev); Check_DevRoundTrip(dev); }
            Console.WriteLine(_pass + " passed, " + _fail + " failed");
            // The return value is the number of failed assertions, so zero means every check
            // passed.
            return _fail;
        }
    }
}
