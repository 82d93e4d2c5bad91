using System;
using UnityEngine;

namespace Maui
{
    // The sun boss in the boss viewport: patrols above it, speeds up by phase,
    // and each time its HP crosses a configured threshold it charges, then
    // fires a burst. A player who is not sheltered while the burst is live
    // dies (Tick returns true). 4 bursts total; the 4th ends the fight.
    public class SunBoss : MonoBehaviour
    {
        /// <summary>
        /// Charging runs into Aoe; Aoe leads back to Patrol, except that burst 4 leads to FinalWait
        /// and then Defeated.
        /// </summary>
        public enum BossState { Inactive, Entering, Patrol, Charging, Aoe, FinalWait, Defeated }

        public GameConfig cfg;
        public Box Bounds;

        public BossState State { get; private set; } = BossState.Inactive;
        public int Phase { get; private set; } = 1;
        public int Dir = 1;
        public int Hp { get; private set; }
        /// <summary>
        /// 0 until the first threshold is crossed.
        /// </summary>
        public int BurstIndex { get; private set; } // 1-4; 4 is the final burst
        public float HitFlashTimer { get; private set; }
        public float UnlockWarningTimer { get; private set; }
        public float StateTimer { get; private set; }
        public float StateDuration { get; private set; }

        // Entry-beat tag set while entering, read by the view ("" = none).
        public string EntryState { get; private set; } = "";
        /// <summary>
        /// Center of the resting spot, derived from the stored hover height rather than the current
        /// bob.
        /// </summary>
        public Vector2 SpawnCenter { get { return new Vector2(_spawnCenterX, _hoverY + Bounds.h * 0.5f); } }
        public bool IsTargetable { get { return State == BossState.Patrol; } }
        public bool IsActive { get { return State != BossState.Inactive; } }

        public event Action<int> Damaged;
        public event Action<int> BurstStarted;
        public event Action AoeStarted;
        public event Action<int> PhaseChanged;
        public event Action Defeated;

        /// <summary>
        /// One flag per HP threshold, so each burst fires at most once even after a restore.
        /// </summary>
        readonly bool[] _burstFired = new bool[4];
        float _spawnCenterX, _arenaLeft, _arenaRight;
        float _hoverY, _bobAmp, _chargeHoverY, _bobT;

        public void ResetBoss()
        {
            State = BossState.Inactive;
            Hp = cfg.bossHp;
            Phase = 1;
            BurstIndex = 0;
            Dir = 1;
            UnlockWarningTimer = StateTimer = HitFlashTimer = 0f;
            // Clears the threshold flags so a restarted fight can fire every burst again.
            Array.Clear(_burstFired, 0, 4);
            Bounds.w = cfg.bossSize.x;
            Bounds.h = cfg.bossSize.y;
            gameObject.SetActive(false);
        }

        // Activate inside a given boss viewport. arenaCamX = the boss camera's
        // world x (the boss viewport's left edge); viewportTopY anchors the
        // hover height. `entering` holds the boss in the entry beat until
        // FinishEntry().
        public void Activate(float arenaCamX, float viewportTopY, bool entering = false)
        {
            gameObject.SetActive(true);
            State = entering ? BossState.Entering : BossState.Patrol;
            EntryState = "";
            // An entering boss gets no warning here; the warning covers only a direct activation.
            UnlockWarningTimer = entering ? 0f : cfg.bossUnlockWarningTime; // ambient warning
            _arenaLeft = arenaCamX + cfg.bossArenaMargin;
            // Right limit is for Bounds.x, the left edge, so the boss width is taken off to keep
            // the whole body inside the margin.
            _arenaRight = arenaCamX + cfg.viewportWidth - Bounds.w - cfg.bossArenaMargin;
            // Hover height is measured from the top of the viewport; Bounds.h is taken off because
            // Bounds.y is the bottom edge.
            _hoverY = viewportTopY - cfg.viewportHeight * cfg.bossHoverFraction - Bounds.h;
            _chargeHoverY = viewportTopY - cfg.viewportHeight * cfg.bossChargeHoverFraction - Bounds.h;
            _bobAmp = cfg.viewportHeight * cfg.bossBobFraction;
            Bounds.x = arenaCamX + cfg.viewportWidth * 0.5f - Bounds.w * 0.5f;
            Bounds.y = _hoverY;
            _spawnCenterX = Bounds.x + Bounds.w * 0.5f;
            Sync();
        }

        // Entry-beat pose (only while State == Entering): `center` is the world
        // center of Bounds; `state` = the entry tag for the view ("" = none).
        public void SetEntryPose(Vector2 center, string state)
        {
            if (State != BossState.Entering) return;
            Bounds.x = center.x - Bounds.w * 0.5f;
            Bounds.y = center.y - Bounds.h * 0.5f;
            EntryState = state ?? "";
            Sync();
        }

        // Entry beat complete: back to the spawn spot and start patrolling.
        public void FinishEntry()
        {
            if (State != BossState.Entering) return;
            Bounds.x = _spawnCenterX - Bounds.w * 0.5f;
            Bounds.y = _hoverY;
            EntryState = "";
            State = BossState.Patrol;
            Sync();
        }

        public struct Snapshot
        {
            public int hp, phase, burstIndex, dir;
            public float x, y, bobT;
            /// <summary>
            /// Cloned in Capture so the snapshot does not share the live array.
            /// </summary>
            public bool[] burstFired;
        }

        // Mid-run checkpoint persistence: which boss-fight step we're in.
        public Snapshot Capture()
        {
            return new Snapshot
            {
                hp = Hp, phase = Phase, burstIndex = BurstIndex, dir = Dir,
                x = Bounds.x, y = Bounds.y, bobT = _bobT,
                burstFired = (bool[])_burstFired.Clone(),
            };
        }

        public void Restore(Snapshot s)
        {
            gameObject.SetActive(true);
            // Restores always resume in Patrol, so a charge or burst that was in progress is
            // dropped.
            State = BossState.Patrol;
            Hp = s.hp;
            Phase = s.phase;
            BurstIndex = s.burstIndex;
            Dir = s.dir;
            Bounds.x = s.x;
            Bounds.y = s.y;
            _bobT = s.bobT;
            if (s.burstFired != null)
                Array.Copy(s.burstFired, _burstFired, Mathf.Min(s.burstFired.Length, _burstFired.Length));
            UnlockWarningTimer = StateTimer = HitFlashTimer = 0f;
            EntryState = "";
            Sync();
        }

        public void Hit()
        {
            if (!IsTargetable) return;
            Hp--;
            HitFlashTimer = cfg.bossHitFlashTime;
            // Damaged reports the HP after the hit and before any burst changes it.
            Damaged?.Invoke(Hp);
            // The highest unfired threshold that HP has reached fires its burst
            // (each threshold once).
            for (int i = 3; i >= 0; i--)
            {
                if (Hp <= cfg.raBurstHpThresholds[i] && !_burstFired[i])
                {
                    _burstFired[i] = true;
                    // Final burst forces HP to 0, so no later hit can cross a threshold again.
                    if (i == 3) Hp = 0; // seal: no re-entry (MDR-16)
                    StartBurst(i + 1);
                    return;
                }
            }
        }

        void StartBurst(int index)
        {
            BurstIndex = index;
            State = BossState.Charging;
            // Charge times are indexed 0..3 by burst number 1..4.
            StateDuration = StateTimer = cfg.raBurstChargeTimes[index - 1];
            BurstStarted?.Invoke(index);
        }

        public float Speed
        {
            get
            {
                if (State == BossState.Charging) return cfg.bossChargeSpeed;
                // Clamped so a phase beyond the speed table reuses its last entry.
                int idx = Mathf.Clamp(Phase - 1, 0, cfg.bossPhaseSpeedMult.Length - 1);
                return cfg.bossBaseSpeed * cfg.bossPhaseSpeedMult[idx];
            }
        }

        // Returns true while the burst is live and the player is not sheltered.
        public bool Tick(float dt, PlayerController player, LevelGeometry geo)
        {
            if (!IsActive) return false;
            if (UnlockWarningTimer > 0f) UnlockWarningTimer -= dt;
            if (HitFlashTimer > 0f) HitFlashTimer -= dt;
            _bobT += dt;

            switch (State)
            {
                case BossState.FinalWait:
                    StateTimer -= dt;
                    if (StateTimer <= 0f)
                    {
                        State = BossState.Defeated;
                        Defeated?.Invoke();
                    }
                    // Nothing kills the player while the boss waits out the end of the fight.
                    return false;

                case BossState.Aoe:
                    StateTimer -= dt;
                    bool killed = false;
                    // The frame on which the burst expires never kills; only frames while it is
                    // still live do.
                    if (StateTimer <= 0f)
                    {
                        if (BurstIndex == 4)
                        {
                            State = BossState.FinalWait;
                            StateDuration = StateTimer = cfg.raBurstFinalWait;
                        }
                        else
                        {
                            // After burst n the fight moves to phase n+1, for example burst 2
                            // leads into phase 3.
                            Phase = BurstIndex + 1; // burst n precedes phase n+1 (MDR-14)
                            State = BossState.Patrol;
                            PhaseChanged?.Invoke(Phase);
                        }
                    }
                    else if (!IsPlayerSafe(player, geo))
                    {
                        killed = true;
                    }
                    return killed;

                case BossState.Charging:
                    StateTimer -= dt;
                    if (StateTimer <= 0f)
                    {
                        // Charging keeps patrolling at bossChargeSpeed while it counts down.
                        State = BossState.Aoe;
                        StateDuration = StateTimer = cfg.raBurstAoeTime;
                        AoeStarted?.Invoke();
                    }
                    Patrol(dt);
                    return false;

                case BossState.Patrol:
                    Patrol(dt);
                    return false;

                default: // Entering: the pose comes from SetEntryPose
                    return false;
            }
        }

        void Patrol(float dt)
        {
            Bounds.x += Dir * Speed * dt;
            // Clamp, then turn back, so the boss never leaves the arena even after a long frame.
            if (Bounds.x > _arenaRight) { Bounds.x = _arenaRight; Dir = -1; }
            if (Bounds.x < _arenaLeft) { Bounds.x = _arenaLeft; Dir = 1; }
            Bounds.y = State == BossState.Charging
                ? _chargeHoverY
                : _hoverY + Mathf.Sin(_bobT / cfg.bossBobPeriod) * _bobAmp;
            Sync();
        }

        // Shelter test: standing on a solid, breakable or mover top (feet within
        // a small band) and/or under a platform, breakable or mover with
        // horizontal overlap; the config's safety rule picks which counts.
        bool IsPlayerSafe(PlayerController p, LevelGeometry geo)
        {
            var pb = p.Body;
            bool onGround = false; // standing on a top
            bool under = false;    // under an overhead piece, within the overhead limit
            // A zero or negative limit lets a piece at any height above count as cover.
            float overhead = cfg.underPlatformMaxOverhead; // 0 = unlimited (MDR-29)

            foreach (var b in geo.Solids)
            {
                // Feet may be up to 0.5 above or 0.2 below a top and still count as standing on
                // it.
                if (pb.Right > b.x && pb.x < b.Right && pb.Bottom <= b.Top + 0.5f && pb.Bottom >= b.Top - 0.2f)
                    onGround = true;
            }

            foreach (var b in geo.Platforms)
            {
                // The piece's underside must be at or above the player's head, with some
                // horizontal overlap.
                if (pb.Right > b.x && pb.x < b.Right && b.Bottom >= pb.Top &&
                    (overhead <= 0f || b.Bottom - pb.Top <= overhead))
                    under = true;
            }

            foreach (var bb in geo.Breakables)
            {
                if (bb.Broken) continue;
                var b = bb.Bounds;
                if (!(pb.Right > b.x && pb.x < b.Right)) continue;
                if (pb.Bottom <= b.Top + 0.5f && pb.Bottom >= b.Top - 0.2f) onGround = true;
                if (b.Bottom >= pb.Top && (overhead <= 0f || b.Bottom - pb.Top <= overhead)) under = true;
            }

            foreach (var mv in geo.Movers)
            {
                var b = mv.Current;
                if (!(pb.Right > b.x && pb.x < b.Right)) continue;
                if (pb.Bottom <= b.Top + 0.5f && pb.Bottom >= b.Top - 0.2f) onGround = true;
                if (b.Bottom >= pb.Top && (overhead <= 0f || b.Bottom - pb.Top <= overhead)) under = true;
            }

            // LineOfSight: safe only when enough boss→player rays are occluded.
            if (cfg.raBurstSafety == RaBurstSafety.LineOfSight)
                return InShadow(in pb, geo);

            switch (cfg.raBurstSafety)
            {
                case RaBurstSafety.UnderPlatform: return under;
                case RaBurstSafety.OnSolidAndUnderPlatform: return onGround && under;
                // Any other rule counts standing on a top as safe.
                default: return onGround;
            }
        }

        // Source = boss center; target = body center + four corners, nudged
        // inward 0.1 u so ground footing isn't a grazing occluder; a platform
        // or mover hit anywhere on the segment blocks that ray. Safe when
        // ≥ CeilToInt(lineOfSightHiddenFraction × raysCast) rays are occluded.
        bool InShadow(in Box b, LevelGeometry geo)
        {
            Vector2 src = Bounds.Center;
            var targets = new[]
            {
                b.Center,
                new Vector2(b.x + 0.1f, b.y + 0.1f),
                new Vector2(b.Right - 0.1f, b.y + 0.1f),
                new Vector2(b.x + 0.1f, b.Top - 0.1f),
                new Vector2(b.Right - 0.1f, b.Top - 0.1f),
            };
            int hidden = 0;
            foreach (var to in targets)
            {
                bool hit = false;
                foreach (var p in geo.Platforms)
                    if (p.SegmentHit(src, to, out _)) { hit = true; break; }
                if (!hit)
                    foreach (var mv in geo.Movers)
                        if (mv.Current.SegmentHit(src, to, out _)) { hit = true; break; }
                if (hit) hidden++;
            }
            // With 5 rays and a fraction of 0.5, CeilToInt gives 3 hidden rays needed; a fraction
            // of 0 always counts as safe.
            return hidden >= Mathf.CeilToInt(cfg.lineOfSightHiddenFraction * targets.Length);
        }

        void Sync() => transform.position = Bounds.Center;

        void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireCube(Bounds.Center, new Vector3(Bounds.w, Bounds.h, 0));
        }
    }
}
