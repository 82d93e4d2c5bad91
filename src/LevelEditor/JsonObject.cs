using System.Collections.Generic;

namespace Maui.LevelEditor
{
    /// <summary>A JSON object as an ordered list of pairs: key order is data (a dev level must
    /// come back byte for byte), and EditorLevel.ShiftNumber writes into a copy of the list.
    /// Values are null, bool, string, numbers, JsonObject or List&lt;object&gt;.</summary>
    public class JsonObject : List<KeyValuePair<string, object>>
    {
        /// <summary>Sets a key and returns this object, so calls chain. A key already present
        /// keeps its place, so a pass-through key that clashes with a written one is not
        /// doubled.</summary>
        public JsonObject Add(string key, object value)
        {
            int i = Find(key);
            if (i >= 0) this[i] = new KeyValuePair<string, object>(key, value);
            else Add(new KeyValuePair<string, object>(key, value));
            return this;
        }

        /// <summary>The value under a key; false when the key is missing.</summary>
        public bool TryGet(string key, out object value)
        {
            int i = Find(key);
            value = i >= 0 ? this[i].Value : null;
            return i >= 0;
        }

        /// <summary>True when the key is present, even with a null value.</summary>
        public bool Has(string key) { return Find(key) >= 0; }

        /// <summary>The value under a key, or null when it is missing.</summary>
        public object this[string key]
        {
            get { object v; TryGet(key, out v); return v; }
        }

        int Find(string key)
        {
            for (int i = 0; i < Count; i++) if (this[i].Key == key) return i;
            return -1;
        }
    }
}
