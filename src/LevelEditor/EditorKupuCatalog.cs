using System.Collections.Generic;
using UnityEngine;

namespace Maui.LevelEditor
{
    /// <summary>
    /// The kupu the editor offers: the verified pack and the icons a custom kupu may use. It is made
    /// with CreateInstance, so no serialized data arrives; it reads Resources/Config/kupu_catalog.json.
    /// </summary>
    public class EditorKupuCatalog : ScriptableObject
    {
        /// <summary>Kupu confirmed with the te reo advisor; may be empty.</summary>
        public List<ItemSpec> verified = new List<ItemSpec>();

        private readonly List<string> _icons = new List<string>();
        private readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();

        /// <summary>Icon paths (the data form an ItemSpec stores) a custom kupu may pick.</summary>
        public IEnumerable<string> IconPaths => _icons;

        private void OnEnable()
        {
            verified.Clear();
            _icons.Clear();
            var ta = Resources.Load<TextAsset>("Config/kupu_catalog");
            if (ta == null)
            {
                Debug.LogWarning("[LevelEditor] Resources/Config/kupu_catalog.json not found; the kupu catalogue is empty.");
                return;
            }
            JsonObject root = MiniJson.ParseObject(ta.text);
            foreach (object o in MiniJson.Arr(root, "icons") ?? new List<object>())
                if (o is string s) _icons.Add(s);
            foreach (object o in MiniJson.Arr(root, "verified") ?? new List<object>())
            {
                if (!(o is JsonObject e)) continue;
                verified.Add(new ItemSpec
                {
                    id = MiniJson.Str(e, "id", ""),
                    kupu = MiniJson.Str(e, "kupu", ""),
                    english = MiniJson.Str(e, "english", ""),
                    icon = MiniJson.Str(e, "icon", null),
                    audio = MiniJson.Str(e, "audio", null),
                    effect = MiniJson.Str(e, "effect", "hookLength"),
                    value = MiniJson.Float(e, "value", 0.1f),
                });
            }
        }

        /// <summary>A fresh level item for a verified entry.</summary>
        public ItemSpec ToSpec(ItemSpec e)
        {
            ItemSpec s = e.Clone();
            s.verified = true;
            return s;
        }

        /// <summary>The sprite for an icon path, or null when there is none.</summary>
        public Sprite IconFor(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (!_sprites.TryGetValue(path, out Sprite sprite))
            {
                // Resources paths carry no extension: "icons/kohatu.png" loads "icons/kohatu".
                sprite = Resources.Load<Sprite>(System.IO.Path.ChangeExtension(path, null));
                _sprites[path] = sprite;
            }
            return sprite;
        }
    }
}
