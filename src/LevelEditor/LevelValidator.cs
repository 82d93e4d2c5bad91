using System;
using System.Collections.Generic;

namespace Maui.LevelEditor
{
    /// <summary>One finding of the validator, with the cell to jump to when there is one.</summary>
    public sealed class ValidationIssue
    {
        /// <summary>Errors stop play and saving; warnings only inform.</summary>
        public readonly Severity Severity;
        public readonly string Message;
        /// <summary>The cell the issues list centres on, or null.</summary>
        public readonly GridPos? Cell;

        public ValidationIssue(Severity severity, string message, GridPos? cell = null)
        {
            Severity = severity;
            Message = message;
            Cell = cell;
        }

        /// <summary>"ERROR: message at (x, y)".</summary>
        public override string ToString()
        {
            return (Severity == Severity.Error ? "ERROR: " : "WARNING: ") + Message + (Cell.HasValue ? " at " + Cell.Value : "");
        }
    }

    /// <summary>
    /// The checks a level must pass before it is played or saved. Errors stop play; warnings only
    /// inform. The arena script is checked against what the game's EntryBeat and restart code read.
    /// </summary>
    public static class LevelValidator
    {
        // Rows at the bottom of the grid that a vertical mover must not reach.
        const int BottomBand = 4;
        // EntryBeat lerps unclamped, so some overshoot past the full path is allowed.
        const float MaxEndFraction = 1.5f;
        static readonly string[] Whens = { "entryEnd", "afterBurst" };
        static readonly int[] BurstHps = { 7, 4, 1 };
        static readonly string[] Eases = { "linear", "easeIn", "easeOut", "easeInOut" };   // EntryBeat.Ease
        static readonly string[] Anchors = { "spawn", "player", "previous", "view" };     // EntryBeat.Resolve

        /// <summary>
        /// Checks a level. Without a context the boss, icon and size checks are skipped and the
        /// boss is taken to need cover. custom is true for a player-made level, which is also held
        /// to the custom-item limits.
        /// </summary>
        public static List<ValidationIssue> Validate(EditorLevel lv, IValidationContext ctx = null, bool custom = true)
        {
            var list = new List<ValidationIssue>();
            // The game refuses a level with neither (LevelData.FromJson).
            if (lv.CountCells(CellKind.Terrain) + lv.CountCells(CellKind.Platform) + lv.CountCells(CellKind.PlatformOneWay)
                + lv.CountCells(CellKind.PlatformSealed) == 0)
                Add(list, Severity.Error, "The level has no terrain or platforms.");

            int ground = lv.EffectiveGroundRow;
            if (!lv.Start.HasValue) Add(list, Severity.Error, "There is no player start.");
            else if (lv.Start.Value.y >= ground)
                Add(list, Severity.Error, "The player start is at or below the ground row: the player would spawn dead.", lv.Start);
            if (lv.GroundRow >= 0 && lv.SkyRow >= 0 && lv.GroundRow <= lv.SkyRow)
                Add(list, Severity.Error, "The ground row must be below the sky row.");

            // A ground row below the grid is legal; only platforms past it are unreachable.
            GridPos? low = null;
            int lowCount = 0;
            for (int y = ground + 1; y < lv.Height; y++)
                for (int x = 0; x < lv.Width; x++)
                    if (lv.Get(x, y).IsPlatform()) { if (lowCount++ == 0) low = new GridPos(x, y); }
            if (lowCount > 0)
                Add(list, Severity.Warning, lowCount + " platform cell(s) below the ground row (the kill line).", low);

            if (lv.CountCells(CellKind.PlatformSealed) > 0)
                Add(list, Severity.Warning, "Level uses sealed platforms, a draft feature: they are not cover.");

            foreach (var kv in lv.Items)
                if (lv.Get(kv.Key).IsHazard()) Add(list, Severity.Error, "An item sits on a hazard.", kv.Key);

            foreach (var m in lv.Movers)
                if (m.axis == "v" && m.y + m.range > lv.Height - BottomBand)
                    Add(list, Severity.Error, "A vertical mover travels into the bottom " + BottomBand + " rows.", new GridPos(m.x, m.y));

            ArenaSpec a = lv.Arena;
            if (a != null)
            {
                var corner = new GridPos(a.Rect.x, a.Rect.y);
                if (ctx != null && !ctx.BossKnown(a.BossId)) Add(list, Severity.Error, "Unknown boss '" + a.BossId + "'.", corner);
                if (ctx != null)
                {
                    GridRect min = ctx.MinArenaSize(a.BossId);
                    if (a.Rect.w < min.w || a.Rect.h < min.h)
                        Add(list, Severity.Error, "The arena is " + a.Rect.w + " × " + a.Rect.h + " cells; this boss needs " + min.w + " × " + min.h + ".", corner);
                }
                // A stub arena is not built yet, so its reminder stands in for the cover rule.
                if (a.IsStub) Add(list, Severity.Warning, "Stub arena: not built yet — play and save it.", corner);
                else if ((ctx == null || ctx.BossNeedsCover(a.BossId)) && !HasCover(lv, a.Rect))
                    Add(list, Severity.Error, "The arena has no shelter: put a plain or one-way platform inside it.", corner);
                CheckScript(a.Extra, list);
            }

            if (custom && ctx != null)
            {
                if (lv.CustomItems.Count > ctx.MaxCustomItems)
                    Add(list, Severity.Error, lv.CustomItems.Count + " custom items; a level may hold " + ctx.MaxCustomItems + ".");
                foreach (var it in lv.CustomItems)
                    if (!ctx.IconKnown(it.icon)) Add(list, Severity.Warning, "Custom item '" + it.id + "' has an unknown icon.");
            }
            return list;
        }

        /// <summary>True when any issue is an error.</summary>
        public static bool HasErrors(IEnumerable<ValidationIssue> issues)
        {
            foreach (var i in issues) if (i.Severity == Severity.Error) return true;
            return false;
        }

        static void Add(List<ValidationIssue> list, Severity s, string message, GridPos? cell = null)
        {
            list.Add(new ValidationIssue(s, message, cell));
        }

        // Sealed platforms are not cover (IsCover), so they give no shelter.
        static bool HasCover(EditorLevel lv, GridRect r)
        {
            for (int y = r.y; y < r.Bottom; y++)
                for (int x = r.x; x < r.Right; x++)
                    if (lv.Get(x, y).IsCover()) return true;
            return false;
        }

        // The arena's battle script: restart points and entry steps as the game reads them.
        static void CheckScript(JsonObject extra, List<ValidationIssue> list)
        {
            List<object> points = MiniJson.Arr(extra, "restartPoints");
            if (points != null)
            {
                var ids = new HashSet<string>();
                var triggers = new HashSet<string>();
                for (int i = 0; i < points.Count; i++)
                {
                    var p = points[i] as JsonObject;
                    string at = "restartPoints[" + i + "]";
                    string when = MiniJson.Str(p, "when", "");
                    int hp = MiniJson.Int(p, "hp", 0);
                    bool whenOk = Array.IndexOf(Whens, when) >= 0;
                    if (!whenOk) Add(list, Severity.Error, at + ": 'when' must be entryEnd or afterBurst, not '" + when + "'.");
                    else if (when == "afterBurst" && Array.IndexOf(BurstHps, hp) < 0)
                        Add(list, Severity.Error, at + ": afterBurst needs hp 7, 4 or 1.");
                    string id = MiniJson.Str(p, "id", "");
                    if (id == "") Add(list, Severity.Warning, at + " has no id.");
                    else if (!ids.Add(id)) Add(list, Severity.Warning, at + ": duplicate id '" + id + "'.");
                    if (whenOk && !triggers.Add(when == "afterBurst" ? when + " " + hp : when))
                        Add(list, Severity.Warning, at + ": two points share the trigger " + when + ".");
                }
            }

            JsonObject seq = MiniJson.Obj(extra, "entrySequence");
            List<object> steps = MiniJson.Arr(seq, "steps");
            for (int i = 0; steps != null && i < steps.Count; i++)
            {
                var s = steps[i] as JsonObject;
                string at = "entrySequence step " + (i + 1);
                if (MiniJson.Float(s, "duration", 1f) <= 0f) Add(list, Severity.Error, at + ": duration must be above 0.");
                string e = MiniJson.Str(s, "ease", null);
                if (e != null && Array.IndexOf(Eases, e) < 0)
                    Add(list, Severity.Error, at + ": ease '" + e + "' is not linear, easeIn, easeOut or easeInOut.");
                foreach (string anchor in new[] { MiniJson.Str(s, "from", null), MiniJson.Str(s, "to", null),
                    MiniJson.Str(MiniJson.Obj(s, "start"), "anchor", null), MiniJson.Str(MiniJson.Obj(s, "end"), "anchor", null) })
                    if (anchor != null && Array.IndexOf(Anchors, anchor) < 0)
                        Add(list, Severity.Error, at + ": unknown anchor '" + anchor + "' (spawn, player, previous or view).");
                if (MiniJson.Float(s, "endFraction", 1f) > MaxEndFraction)
                    Add(list, Severity.Error, at + ": endFraction is past 1.5.");
                CheckLines(MiniJson.Arr(s, "dialogue"), at, list);
            }
            CheckLines(MiniJson.Arr(MiniJson.Obj(seq, "dialogue"), "lines"), "entrySequence dialogue", list);

            if (extra.Has("phases") || extra.Has("transition"))
                Add(list, Severity.Warning, "The arena script has phases or a transition: the game does not read them yet.");
        }

        // The te reo line is the one the player must see; English never stands alone.
        static void CheckLines(List<object> lines, string at, List<ValidationIssue> list)
        {
            if (lines == null) return;
            foreach (object l in lines)
                if (MiniJson.Str(l as JsonObject, "te", "") == "")
                    Add(list, Severity.Warning, at + ": a dialogue line has no te reo text.");
        }
    }
}
