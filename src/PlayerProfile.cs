using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Maui
{
    /// <summary>
    /// The player's persistent progress — which abilities they've earned — saved to a JSON file in
    /// <see cref="Application.persistentDataPath"/>.
    ///
    /// Abilities are stored as stable string IDs (see <see cref="Ability"/>) rather than as numbers or
    /// enum indices, so reordering or renaming a value in code later never silently remaps someone's
    /// saved progress onto the wrong ability.
    /// </summary>
    [Serializable]
    public class PlayerProfile
    {
        /// <summary>Bump this when the save format changes shape.</summary>
        public int version = 1;
        /// <summary>
        /// Abilities are kept in the order they were granted. Has is a linear search.
        /// </summary>
        public List<string> abilities = new();

        public const string FileName = "profile.json";

        // Stable save-file IDs for abilities. Keep these strings forever once shipped — changing one
        // changes what every existing save file thinks it means.
        public static class Ability
        {
            public const string HookBreak = "hookBreak";
        }

        public bool Has(string ability) => abilities.Contains(ability);

        /// <summary>Adds an ability and saves immediately. Returns true only if it was newly granted.</summary>
        public bool Grant(string ability)
        {
            // Empty IDs and duplicates are rejected without touching the file.
            if (string.IsNullOrEmpty(ability) || abilities.Contains(ability)) return false;
            abilities.Add(ability);
            // A failed save is only logged. The ability still counts as granted for this session
            // and true is returned.
            Save();
            return true;
        }

        /// <summary>Wipes abilities and saves immediately.</summary>
        public void Reset()
        {
            abilities.Clear();
            Save();
        }

        /// <summary>
        /// This shadows System.IO.Path, hence the fully qualified call.
        /// </summary>
        static string Path => System.IO.Path.Combine(Application.persistentDataPath, FileName);

        /// <summary>
        /// Loads the profile from disk, or returns a fresh one if no save exists yet (or if the file
        /// can't be read/parsed — a corrupted save should never be able to block the level from loading).
        /// </summary>
        public static PlayerProfile Load()
        {
            try
            {
                if (File.Exists(Path))
                {
                    var saved = JsonUtility.FromJson<PlayerProfile>(File.ReadAllText(Path));
                    if (saved != null)
                    {
                        // A save with no abilities field is normalised so Has and Grant never see
                        // null.
                        if (saved.abilities == null) saved.abilities = new List<string>();
                        return saved;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"PlayerProfile: could not read {Path}: {e.Message}");
            }
            // The fresh profile is not written until the first Grant or Reset.
            return new PlayerProfile();
        }

        /// <summary>
        /// Saves profile.json. Writes with <see cref="JsonUtility.ToJson(object, bool)"/>'s
        /// pretty-print so the file is still human-readable if someone peeks at it.
        /// </summary>
        public void Save()
        {
            try
            {
                File.WriteAllText(Path, JsonUtility.ToJson(this, prettyPrint: true));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"PlayerProfile: could not write {Path}: {e.Message}");
            }
        }
    }
}
