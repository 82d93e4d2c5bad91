using System;
using UnityEngine;

namespace Maui
{
    /// <summary>
    /// Loading and resolution of the per-theme art catalogue (<c>Resources/Config/theme_art.json</c>).
    /// The level's theme picks the art set, so skinning a level stays a data change.
    /// </summary>
    public static class ThemeArt
    {
        /// <summary>One skin: a set of sprite paths plus the numbers that place them.</summary>
        [Serializable]
        public class Set
        {
            public string id = "tree";
            public string label = "Te Rā arc (Theme 1)";
            public string hazard = "Hazards/Spikes_Tree";
            /// Empty ⇒ platforms keep their default art.
            public string platform = "";
            public string mover = "Movers/Movers_Tile";
            /// Tile used as the top cap of the ground strip. Empty ⇒ no cap art.
            public string ground = "";
            /// Optional fill under the cap. Empty ⇒ no fill.
            public string groundFill = "";
            public float capOverhang = 0.3f;
            public float baseline = 0.396f;
            public float platformCapOverhang = 0.3f;
            public float platformTopInset = 0.09f;
            public float platformMidStep = 0.78f;
        }

        /// <summary>Maps a level theme to an art set id.</summary>
        [Serializable]
        public class ThemeRef
        {
            public string theme = "";
            public string set = "";
        }

        [Serializable]
        public class Catalogue
        {
            public string defaultSet = "tree";
            public Set[] sets = Array.Empty<Set>();
            public ThemeRef[] themes = Array.Empty<ThemeRef>();
        }

        /// <summary>
        /// Built-in default set, used when the catalogue is missing, unreadable, or lacks its
        /// default set.
        /// </summary>
        private static readonly Set Fallback = new Set();

        private static Catalogue _cat;
        private static TextAsset _catSrc;

        /// <summary>
        /// Load and cache the catalogue shipped in Resources. A malformed file warns and falls back
        /// to the built-in default rather than throwing. <paramref name="over"/> is a test seam;
        /// a changed source reloads rather than returning stale data.
        /// </summary>
        public static Catalogue GetCatalogue(TextAsset over = null)
        {
            var asset = over != null ? over : Resources.Load<TextAsset>("Config/theme_art");
            // Cached by source asset. Passing a different override, or going back to none,
            // triggers a full reparse.
            if (_cat != null && asset == _catSrc) return _cat; // cheap repeat-build path
            _catSrc = asset;
            try
            {
                _cat = asset != null ? JsonUtility.FromJson<Catalogue>(asset.text) : null;
            }
            catch (Exception e)
            {
                Debug.LogWarning("theme_art.json could not be read: " + e.Message);
                _cat = null;
            }
            if (_cat == null)
            {
                // The fallback set is put into the sets array, so Find can locate the "tree"
                // default even with no file.
                _cat = new Catalogue { sets = new[] { Fallback } };
            }
            // Absorb a file that omits the arrays.
            if (_cat.sets == null)
                _cat.sets = Array.Empty<Set>();
            if (_cat.themes == null)
                _cat.themes = Array.Empty<ThemeRef>();
            return _cat;
        }

        /// <summary>The set with this id, or null if the catalogue does not know it (case-insensitive).</summary>
        public static Set Find(string setId, TextAsset over = null)
        {
            if (string.IsNullOrEmpty(setId)) return null;
            // Case-insensitive, and the first match wins when ids repeat.
            foreach (var s in GetCatalogue(over).sets)
                if (string.Equals(s.id, setId, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        /// <summary>
        /// The catalogue's default set; <see cref="Fallback"/> keeps it drawable if that id is
        /// missing.
        /// </summary>
        public static Set Default(TextAsset over = null)
        {
            return Find(GetCatalogue(over).defaultSet, over) ?? Fallback;
        }

        /// <summary>
        /// The set a level theme draws with. The catalogue's theme map is consulted first, then
        /// <paramref name="theme"/> is treated as a set id itself; anything else — empty or
        /// unknown — is the default set.
        /// </summary>
        public static Set Resolve(string theme, TextAsset over = null)
        {
            var cat = GetCatalogue(over);
            if (!string.IsNullOrEmpty(theme))
            {
                foreach (var r in cat.themes)
                    if (string.Equals(r.theme, theme, StringComparison.OrdinalIgnoreCase))
                    {
                        // A theme entry pointing to an unknown set does not stop the search. Later
                        // entries and the direct id lookup are still tried.
                        var s = Find(r.set, over);
                        if (s != null) return s;
                    }
                var direct = Find(theme, over);
                if (direct != null) return direct;
            }
            return Default(over);
        }

        /// <summary>
        /// True when the given set is null or has the default set's id.
        /// </summary>
        public static bool IsDefault(Set s, TextAsset over = null)
        {
            // Compared by id, not by reference, so a catalogue set that shares the default's id
            // counts as default.
            return s == null || string.Equals(s.id, Default(over).id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One sprite asset by its Resources path, or null for an empty path.
        /// </summary>
        public static Sprite LoadSprite(string path)
        {
            return string.IsNullOrEmpty(path) ? null : Resources.Load<Sprite>(path);
        }

        /// <summary>Every set id in the catalogue.</summary>
        public static string[] SetIds(TextAsset over = null)
        {
            var sets = GetCatalogue(over).sets;
            var ids = new string[sets.Length];
            for (int i = 0; i < ids.Length; i++) ids[i] = sets[i].id;
            return ids;
        }
    }
}
