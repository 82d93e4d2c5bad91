using System.Collections.Generic;
using System.Text;

namespace Maui.LevelEditor
{
    /// <summary>
    /// The te reo Māori alphabet for custom kupu: a e i o u with their macron forms, h k m n p r t
    /// w, and g (for ng); either case, and spaces between words.
    /// </summary>
    public static class KupuText
    {
        const string Letters = "aeiouāēīōūhkmnprtwg";

        /// <summary>The macron vowels, one key each for the on-screen row.</summary>
        public static readonly string[] MacronRow = { "ā", "ē", "ī", "ō", "ū" };

        static bool Allowed(char c) { return c == ' ' || Letters.IndexOf(char.ToLowerInvariant(c)) >= 0; }

        /// <summary>Drops every character outside the alphabet. It keeps case and spaces and does
        /// not trim, since it runs on the text field while the designer types.</summary>
        public static string Filter(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "") if (Allowed(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>True for a non-blank word or phrase written only in the alphabet.</summary>
        public static bool IsValid(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            foreach (char c in s) if (!Allowed(c)) return false;
            return true;
        }

        /// <summary>"custom-" and the kupu's slug ("kōhatu" gives "custom-kohatu"), with -2, -3 …
        /// added while the id is taken.</summary>
        public static string MakeId(string kupu, ICollection<string> taken = null)
        {
            string id = "custom-" + LevelStore.Slug(kupu);
            if (taken == null || !taken.Contains(id)) return id;
            int n = 2;
            while (taken.Contains(id + "-" + n)) n++;
            return id + "-" + n;
        }
    }
}
