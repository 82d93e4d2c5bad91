// A collectible as the EDITOR sees it.
namespace Maui.LevelEditor
{
    // What an item cell holds. id is what the level's item list references.
    // Gameplay effect stays symbolic (effect + value); player-facing text is the
    // Kupu pair, English separate.
    public sealed class ItemSpec
    {
        public string id;              // stable snake_case key, e.g. "nanea_red"
        public string kupu;            // Hawaiian word, e.g. "Nānea"
        public string english;         // English gloss — NEVER stands alone
        public string icon;            // data record: sprite path or asset id
        public string audio;           // data record: sound key or path
        public bool verified;          // the single unverified marker
        public string effect = "hookLength"; // effect kind
        public float value = 0.1f;           // magnitude, effect-relative

        /// <summary>
        /// A memberwise copy; every field is a string, bool or number, so nothing mutable is
        /// shared.
        /// </summary>
        public ItemSpec Clone() { return (ItemSpec)MemberwiseClone(); }
    }
}
