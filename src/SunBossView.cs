/*
 * Picks one sprite per frame for the boss's SpriteRenderer in priority order: a state sprite
 * matching the entry tag, the current phase's flash sprite, the phase sprite, then fallbackSprite.
 */
using System;
using UnityEngine;

namespace Maui
{
    // Swaps the boss's single sprite by phase, with a hit-flash sprite while
    // SunBoss.HitFlashTimer runs and a matching state sprite during the entry
    // beat.
    [RequireComponent(typeof(SpriteRenderer))]
    public class SunBossView : MonoBehaviour
    {
        public SunBoss boss;
        [Header("Phase 1..4 sprites (index 0 = Phase 1)")] public Sprite[] phaseSprites;

        [Tooltip("Shown instead of the matching phaseSprites entry while boss.HitFlashTimer > 0.")]
        public Sprite[] phaseFlashSprites;

        [Tooltip("Fallback shown if a phase index has no sprite assigned yet.")]
        public Sprite fallbackSprite;

        [Header("Entry-beat sprite states (Q25 animation-by-code; art hooks)")]
        [Tooltip("While the entry beat runs, SunBoss.EntryState names the state (default beat: \"enter\"). "
                 + "A matching entry here is shown; with none, the normal Phase 1 sprite is used (placeholder). "
                 + "Real art replaces a state's sprite later and the timing stays.")]
        public StateSprite[] stateSprites;

        [Serializable]
        public class StateSprite
        {
            public string state;
            public Sprite sprite;
        }

        SpriteRenderer _sr;

        void Awake()
        {
            _sr = GetComponent<SpriteRenderer>();
        }

        void LateUpdate()
        {
            if (boss == null || _sr == null) return;
            // The renderer is hidden whenever the boss is inactive.
            _sr.enabled = boss.IsActive;
            if (!boss.IsActive) return;

            // Phase is clamped into indices 0 to 3, so a phase of 5 still uses the last entry.
            int idx = Mathf.Clamp(boss.Phase - 1, 0, 3);
            bool flash = boss.HitFlashTimer > 0f;
            Sprite s = null;
            if (boss.State == SunBoss.BossState.Entering && !string.IsNullOrEmpty(boss.EntryState) && stateSprites != null)
                foreach (var ss in stateSprites)
                    if (ss != null && ss.state == boss.EntryState && ss.sprite != null) { s = ss.sprite; break; }
            // A missing or null flash entry falls through to the normal phase sprite.
            if (s == null && flash && phaseFlashSprites != null && idx < phaseFlashSprites.Length)
                s = phaseFlashSprites[idx];
            if (s == null && phaseSprites != null && idx < phaseSprites.Length)
                s = phaseSprites[idx];
            if (s == null) s = fallbackSprite;
            // When every source is null, the previously shown sprite stays in place.
            if (s != null) _sr.sprite = s;
        }
    }
}
