using System.Collections.Generic;

// One arena per level: the boss fight's box. The battle script stays code; the
// level picks WHICH boss and its player entry.
namespace Maui.LevelEditor
{
    // The level's one arena. Rect is in grid cells. Spawn is optional.
    public sealed class ArenaSpec
    {
        public GridRect Rect;
        /// <summary>
        /// This id is written into level data; renaming it changes which boss saved levels point
        /// at.
        /// </summary>
        public const string DefaultBossId = "te-ra";   // battle-data ids stay Maori
        public string BossId = DefaultBossId;
        /// <summary>
        /// The allowed values for Entry.
        /// </summary>
        public static readonly string[] Entries = { "left", "right", "top", "bottom" };
        public static readonly string[] ScriptKeys = { "entrySequence", "restartPoints", "phases", "transition" };
        public string Entry = "left";
        public GridPos? Spawn;
        // PRESERVED extra keys (pinX and the like) ride here through a
        // load → save round-trip.
        public JsonObject Extra = new JsonObject();

        /// <summary>
        /// A shallow copy: Extra is shared, so SetStub and SetScript swap in a new object instead
        /// of editing it.
        /// </summary>
        public ArenaSpec Clone()
        {
            return new ArenaSpec
            {
                Rect = Rect, BossId = BossId, Entry = Entry, Spawn = Spawn, Extra = Extra
            };
        }

        // "Not built yet — play and save it."
        public bool IsStub { get { return MiniJson.Bool(Extra, "stub", false); } }
        public void SetStub(bool on)
        {
            // Builds a new object rather than editing the old one, because clones share Extra.
            var n = new JsonObject();
            foreach (var kv in Extra) if (kv.Key != "stub") n.Add(kv.Key, kv.Value);
            if (on) n.Add("stub", true);
            Extra = n;
        }

        // The arena's OPTIONAL battle script as a raw-JSON block:
        // {entrySequence, restartPoints, phases, transition} and nothing else.
        public string GetScriptJson()
        {
            var o = new JsonObject();
            foreach (var k in ScriptKeys)
            {
                object v; if (Extra.TryGet(k, out v)) o.Add(k, v);
            }
            // Keys come out in ScriptKeys order, and any missing key is left out.
            return MiniJson.Write(o, true);
        }

        // Strict setter: a blank block CLEARS the script; anything else must be a
        // JSON object with only the known keys. Returns an error message, or null.
        public string SetScript(string json)
        {
            JsonObject parsed;
            // A blank input parses as {}, which removes every script key below.
            try { parsed = MiniJson.ParseObject(string.IsNullOrWhiteSpace(json) ? "{}" : json); }
            catch (System.Exception e) { return "Not valid JSON: " + e.Message; }
            foreach (var kv in parsed)
            {
                if (System.Array.IndexOf(ScriptKeys, kv.Key) < 0)
                    return "Unknown key '" + kv.Key + "' (allowed: " + string.Join(", ", ScriptKeys) + ").";
                // restartPoints and phases must be arrays; the other two keys may be an object or
                // an array.
                if (kv.Key == "restartPoints" || kv.Key == "phases")
                {
                    if (!(kv.Value is List<object>)) return "'" + kv.Key + "' must be an array.";
                }
                else if (!(kv.Value is JsonObject) && !(kv.Value is List<object>))
                    return "'" + kv.Key + "' must be an object or array.";
            }
            // The keys are checked first, so a rejected script leaves Extra as it was.
            var neu = new JsonObject();
            foreach (var kv in Extra)
                if (System.Array.IndexOf(ScriptKeys, kv.Key) < 0) neu.Add(kv.Key, kv.Value);
            foreach (var kv in parsed) neu.Add(kv.Key, kv.Value);
            Extra = neu;
            return null;
        }
    }
}
