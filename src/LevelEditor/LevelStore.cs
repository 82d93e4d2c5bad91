using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Maui.LevelEditor
{
    // Saved levels live in AlphaPaths.CustomLevelsDir as <slug>.json, the directory the
    // game reads custom levels from, so a level made here needs no copy step.
    public static class LevelStore
    {
        public static string Dir { get { return AlphaPaths.CustomLevelsDir; } }

        public struct Entry
        {
            public string Slug;       // file name without .json
            public string Name;       // display name from inside the file
            public string Path;
            public DateTime Modified;
        }

        // Display name -> file slug. The game reads the name FROM the file, so the
        // file name only has to be a safe, stable identifier: lower-case, hyphens,
        // no spaces or punctuation ("Whakatuwhera Awhina!" -> whakatuwhera-awhina).
        // Macrons are folded away ("Ngā Kōhatu Mōrea" -> nga-kohatu-morea).
        public static string Slug(string name)
        {
            var sb = new StringBuilder();
            string n = (name ?? "").ToLowerInvariant();
            foreach (char c in n)
            {
                // Lowercasing comes first, so only lower-case macron vowels need folding here.
                if (char.IsLetterOrDigit(c)) sb.Append(FoldMacron(c));
                else if (c == ' ' || c == '-' || c == '_') sb.Append('-');
            }
            // Trimming happens before hyphen runs are collapsed, so "--a--" becomes "a"; a name
            // with no letters or digits becomes "untitled".
            string s = sb.ToString().Trim('-');
            while (s.Contains("--")) s = s.Replace("--", "-");
            return string.IsNullOrEmpty(s) ? "untitled" : s;
        }

        static char FoldMacron(char c)
        {
            switch (c)
            {
                case 'ā': return 'a';
                case 'ē': return 'e';
                case 'ī': return 'i';
                case 'ō': return 'o';
                case 'ū': return 'u';
                default: return c;
            }
        }

        // Writes the level JSON under the right slug, overwriting anything there
        // (re-saving the same level is the normal case). Creates the directory.
        public static string Save(string name, string json)
        {
            Directory.CreateDirectory(Dir);
            string slug = Slug(name);
            // Written as UTF-8 without a byte-order mark. Names that give the same slug overwrite
            // each other's file.
            File.WriteAllText(Path.Combine(Dir, slug + ".json"), json, new UTF8Encoding(false));
            return slug;
        }

        public static string Load(string slug)
        {
            return File.ReadAllText(Path.Combine(Dir, slug + ".json"), Encoding.UTF8);
        }

        public static bool Delete(string slug)
        {
            string p = Path.Combine(Dir, slug + ".json");
            if (!File.Exists(p)) return false;
            File.Delete(p);
            return true;
        }

        // Newest first.
        public static List<Entry> List()
        {
            var list = new List<Entry>();
            if (!Directory.Exists(Dir)) return list;
            foreach (string path in Directory.GetFiles(Dir, "*.json"))
            {
                string slug = System.IO.Path.GetFileNameWithoutExtension(path);
                // Files starting with "_" or "Report_" in the same folder are not listed as
                // levels.
                if (slug.StartsWith("_") || slug.StartsWith("Report_")) continue;
                string name = slug;
                // Unreadable or unparsable files still appear, using the slug as their name.
                try { name = MiniJson.Str(MiniJson.ParseObject(File.ReadAllText(path, Encoding.UTF8)), "name", slug); }
                catch (Exception) { }
                list.Add(new Entry { Slug = System.IO.Path.GetFileNameWithoutExtension(path), Name = name, Path = path, Modified = File.GetLastWriteTime(path) });
            }
            // Compared b to a, so the most recently written files come first.
            list.Sort((a, b) => b.Modified.CompareTo(a.Modified));
            return list;
        }
    }
}
