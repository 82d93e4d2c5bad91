/*
 * Converts a parsed LevelData and a GameConfig into world-space collision and placement data. Grid
 * rows are flipped so that row gy spans y from -(gy+1) to -gy, with y growing upward. Build fills
 * the box lists and copies boss arena metadata when an arena is present. It also derives the kill,
 * sky and camera heights. After Build, the geometry holds live state in its movers and breakable
 * blocks, which the tick, reset and capture/restore methods drive; the capture/restore pair relies
 * on the Movers list keeping its build order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Maui
{
    /// <summary>Pure level model. Cells run row-downward from zero.</summary>
    public class LevelGeometry
    {
        public string Name;
        public float Width, Height;
        public float KillY;
        /// <summary>
        /// NaN means the level gave no sky row; otherwise Build sets it to -skyRow, the top edge of
        /// that row.
        /// </summary>
        public float SkyY = float.NaN;
        public float CameraFloorY;
        public bool HasStart;
        public UnityEngine.Vector2 StartBodyPos;
        public float BossTriggerX;
        public bool HasBossArena;   // trigger/pin/entry metadata came from a level, never from defaults
        public LevelData.MusicSpec Music;   // boss-scoped music spec; null until a level sets one
        public Vector2 BossPin;
        public LevelData.EntrySequence EntrySequence;
        public LevelData.RestartPoint[] RestartPoints;
        public bool HasRestartPoints => RestartPoints != null && RestartPoints.Length > 0;
        public float GroundY
        {
            get
            {
                // With no solids there is no surface to pick, so the fallback is 3.5 units above
                // the bottom of the grid; for example, a Height of 22 gives -18.5.
                if (Solids.Count == 0) return -Height + 3.5f;
                float best = float.PositiveInfinity;
                // The lowest top among terrain and unsealed platforms wins, since world y grows
                // upward; sealed platforms are not in Solids and play no part here.
                foreach (var b in Solids) best = Mathf.Min(best, b.Top);
                return best;
            }
        }

        /// <summary>
        /// Build fills Solids once, from Terrain then Platforms; anything added to either list
        /// later is not reflected in it.
        /// </summary>
        public readonly List<Box> Terrain = new List<Box>(), Platforms = new List<Box>(), Solids = new List<Box>();
        public readonly List<Box> SealedPlatforms = new List<Box>();
        public readonly List<Box> Hazards = new List<Box>();
        public readonly List<Box> Grapples = new List<Box>();
        public readonly List<Box> PowerupCells = new List<Box>();
        public readonly List<MovingPlatform> Movers = new List<MovingPlatform>();
        public readonly List<BreakableBlock> Breakables = new List<BreakableBlock>();
        /// <summary>
        /// This list is index-aligned with PowerupCells. A null item id is stored as the empty
        /// string, which never matches an Items key because Build skips empty ids.
        /// </summary>
        public readonly List<string> PowerupItems = new List<string>();   // per powerup cell; "" for legacy
        public readonly Dictionary<string, LevelData.Item> Items = new Dictionary<string, LevelData.Item>();
        public readonly List<(Vector2 pos, string sprite, float scale, bool fitGround)> Backdrops = new List<(Vector2, string, float, bool)>();   // cell-space sprite placements

        /// <summary>Tick every mover once per simulation frame.</summary>
        public void TickMovers(float dt)
        {
            foreach (var m in Movers) m.Advance(dt);
        }

        public void ResetMovers()
        {
            foreach (var m in Movers) m.Reset();
        }

        public float[] CaptureMoverTimes()
        {
            var t = new float[Movers.Count];
            // Times are stored by list index, so a snapshot only fits this geometry's Movers in
            // their build order.
            for (int i = 0; i < t.Length; i++) t[i] = Movers[i].CycleTime;
            return t;
        }

        public void RestoreMoverTimes(float[] times)
        {
            if (times == null) return;
            // A null array is ignored, and a length mismatch restores only the shared prefix; any
            // extra movers keep their current time.
            for (int i = 0; i < Movers.Count && i < times.Length; i++) Movers[i].SetTime(times[i]);
        }

        public void ResetBreakables()
        {
            foreach (var b in Breakables) b.Reset();
        }

        /// <summary>Effect and value of the item at a powerup cell. An index out of range or an id
        /// absent from the level's item table yields the default effect and value.</summary>
        public string ItemEffect(int powerupIndex, out float value)
        {
            value = 0.1f;
            if (powerupIndex < 0 || powerupIndex >= PowerupItems.Count) return "hookLength";
            // A found item always supplies its own value; if its effect is empty, the effect falls
            // back to hookLength while the value stays the item's.
            if (Items.TryGetValue(PowerupItems[powerupIndex], out var it))
            {
                value = it.value;
                return string.IsNullOrEmpty(it.effect) ? "hookLength" : it.effect;
            }
            return "hookLength";
        }

        /// <summary>
        /// Row gy maps to a bottom of -(gy+1) with height 1, so CellRun(2, 3, 5) spans x 2..7 and y
        /// -4..-3.
        /// </summary>
        public static Box CellRun(int gx, int gy, int len) => new Box(gx, -(gy + 1), len, 1f);
        public static LevelGeometry Build(LevelData lv, GameConfig cfg)
        {
            var g = new LevelGeometry { Name = lv.name, Width = lv.gridW, Height = lv.gridH };
            if (lv.skyRow >= 0) g.SkyY = -lv.skyRow;
            // The camera never shows less than the grid height: gridH 22 with a config viewport of
            // 18 gives 22, so CameraFloorY is -22.
            float viewportHeight = Mathf.Max((float)lv.gridH, cfg.viewportHeight);
            g.CameraFloorY = -viewportHeight;
            // A given ground row puts the kill plane at that row's top edge; otherwise it sits
            // killPlaneBelowViewport under the camera floor.
            g.KillY = lv.groundRow >= 0 ? -lv.groundRow : -(viewportHeight + cfg.killPlaneBelowViewport);
            // The start position is the bottom-left corner of the start cell.
            if (lv.start != null && lv.start.IsSet) { g.HasStart = true; g.StartBodyPos = new UnityEngine.Vector2(lv.start.x, -(lv.start.y + 1)); }
            foreach (var r in lv.terrain) g.Terrain.Add(CellRun(r.x, r.y, r.len));
            foreach (var r in lv.platforms)
                (r.@sealed ? g.SealedPlatforms : g.Platforms).Add(CellRun(r.x, r.y, r.len));
            g.Solids.AddRange(g.Terrain); g.Solids.AddRange(g.Platforms);
            foreach (var r in lv.hazards) g.Hazards.Add(CellRun(r.x, r.y, r.len));
            foreach (var md in lv.movers) g.Movers.Add(new MovingPlatform(md));
            foreach (var r in lv.breakables) g.Breakables.Add(new BreakableBlock(r));
            foreach (var it in lv.items) { if (!string.IsNullOrEmpty(it.id)) g.Items[it.id] = it; }   // later duplicates win
            foreach (var bd in lv.backdrops)
                if (!string.IsNullOrEmpty(bd.sprite))
                    g.Backdrops.Add((new Vector2(bd.x, -bd.y), bd.sprite, bd.scale <= 0 ? 1f : bd.scale, bd.fitGround));
            // A grapple is a strip 0.2 wide along the left edge of its cell, at full cell height.
            foreach (var c in lv.grapples) g.Grapples.Add(new Box(c.x, -(c.y + 1), 0.2f, 1f));
            // Powerup boxes are squares of side powerupSize centred in their cell; with a size of
            // 0.6 the inset is 0.2, so cell (4, 2) gives x 4.2..4.8 and y -2.8..-2.2.
            float d = cfg.powerupSize, inset = (1f - d) * 0.5f;
            foreach (var c in lv.powerups) { g.PowerupCells.Add(new Box(c.x + inset, -(c.y + 1) + inset, d, d)); g.PowerupItems.Add(c.item ?? ""); }
            if (lv.bossArena != null && lv.bossArena.IsSet)
            {
                g.HasBossArena = true;
                g.BossTriggerX = lv.bossArena.x;
                // The half-cell offsets place the pin at the centre of the pin cell.
                g.BossPin = new Vector2(lv.bossArena.pinX + 0.5f, -(lv.bossArena.pinY + 0.5f));
                // Music, the entry sequence and restart points are copied only inside a set boss
                // arena, so a level without one leaves them null even if it defines music.
                if (lv.music != null && lv.music.IsSet) g.Music = lv.music;
                if (lv.bossArena.entrySequence != null && lv.bossArena.entrySequence.IsSet) g.EntrySequence = lv.bossArena.entrySequence;
                if (lv.bossArena.restartPoints != null && lv.bossArena.restartPoints.Length > 0) g.RestartPoints = lv.bossArena.restartPoints;
            }
            else g.BossTriggerX = g.Width - cfg.viewportWidth;
            return g;
        }
    }
}
