using UnityEngine;

namespace Maui
{
    /// <summary>
    /// The grappling hook. Owns the rope's state, firing, attachment, and length.
    /// It does NOT move the player's position directly — it exposes the rope's interface
    /// (Tip, RopeLength, Dir) and lets PlayerController consume it in its constraint solve.
    /// </summary>
    public class GrapplingHook : MonoBehaviour
    {
        public enum HookState { Idle, Flying, Latched }
        public enum RetractCause { Miss, FlightCancel, LatchedRelease, Landing, Overshoot }

        public GameConfig cfg;
        public PlayerController player;
        public SunBoss boss;          // optional — if null, hook skips boss hits
        public PlayerProfile profile; // owned upgrades; null => block breaking disabled
        public LineRenderer rope; // 2 positions: player center -> tip
        public Transform tip;     // the tip node / hook art; optional

        public HookState State { get; private set; } = HookState.Idle;
        public Vector2 Tip;
        public Vector2 Dir;
        public float Cooldown;

        // The rope's current length, L. For a static anchor this is the latch distance.
        public float RopeLength { get; private set; }
        // True while the rope is acting as a constraint this frame.
        public bool IsTaut { get; private set; }
        // True while reeling in (latched and pressing up or holding jump). Drives the
        // reel pull in ApplyRope.
        public bool IsReeling { get; private set; }

        /// <summary>
        /// True for exactly the frame a jump-press released the hook. The player's
        /// air-momentum window keys off this.
        /// </summary>
        public bool ReleasedThisFrame { get; private set; }

        /// <summary>
        /// Candidate boxes for the flight ray, rebuilt by Bind. Movers and breakables are not
        /// stored here because their positions or broken state change; they are read from the
        /// geometry each frame.
        /// </summary>
        private readonly System.Collections.Generic.List<Box> _hookables = new System.Collections.Generic.List<Box>();

        private LevelGeometry _geo;
        private MovingPlatform _anchorMover;
        private Vector2 _anchorOffset;
        /// <summary>
        /// Latched-jump bookkeeping: _jumpArmed blocks a jump held from before the latch;
        /// _jumpWasDown and _jumpHeldTime measure the current press; _pressWasReel records whether
        /// that press already became a reel, so letting go does not also release.
        /// </summary>
        private bool _jumpArmed;
        private bool _jumpWasDown;
        private float _jumpHeldTime;
        private bool _pressWasReel;

        public void Bind(LevelGeometry geo)
        {
            _geo = geo;
            _hookables.Clear();
            _hookables.AddRange(geo.Solids);
            // Grapples are added after the solids, so with equal hit fractions the strict "t <
            // best" test keeps the solid.
            if (cfg.grapplesAreHookable) _hookables.AddRange(geo.Grapples);
            // State is forced to Idle without Retract, so a rebind neither pays a cooldown nor
            // leaves a moving-platform anchor from the old level alive on the next latch.
            State = HookState.Idle;
            Cooldown = 0f;
            IsTaut = false;
            IsReeling = false;
        }

        // ---- hook upgrades ----

        private int _starsCollected; // star count that extends the rope's reach (set via SetStars)

        /// <summary>Sets the star count used to extend the rope's maximum length
        /// (hookLengthPerStar per star).</summary>
        public void SetStars(int n) => _starsCollected = n;

        // The rope's live maximum, from cfg.hookBaseLength * (1 + n * cfg.hookLengthPerStar)
        // with n = the star count. Bind() doesn't reset _starsCollected.
        public float MaxLength => cfg.hookBaseLength * (1f + _starsCollected * cfg.hookLengthPerStar);

        /// <summary>True once the player owns the hookBreak upgrade. When true the
        /// hook shatters a BreakableBlock it strikes in flight instead of latching.</summary>
        public bool CanBreak => profile != null && profile.Has("hookBreak");

        /// <summary>Raised for every BreakableBlock the flying hook strikes while
        /// CanBreak is true (bool: whether the block shattered).</summary>
        public event System.Action<BreakableBlock, bool> BlockStruck;

        public void Fire(Vector2 dir)
        {
            // A positive cooldown swallows the press completely, including a press meant to cancel
            // a flying or latched hook.
            if (Cooldown > 0f) return;
            if (State != HookState.Idle)
            {
                // Firing while the hook is out only retracts it, which also starts a cooldown, so
                // a later press can fire only once that cooldown has run out.
                Retract(State == HookState.Latched ? RetractCause.LatchedRelease : RetractCause.FlightCancel);
                return; // a fresh fire requires Idle; the next press will arm it
            }
            // The flight starts at the body centre, not the hand; PlayerView only moves the drawn
            // rope end.
            Tip = player.Center;
            Dir = dir;
            State = HookState.Flying;
            // The 0.1 dead zone keeps a near-vertical shot from flipping the facing.
            if (dir.x > 0.1f) player.Facing = 1;
            else if (dir.x < -0.1f) player.Facing = -1;
        }

        public void Retract(RetractCause cause = RetractCause.Miss)
        {
            State = HookState.Idle;
            _anchorMover = null;
            IsTaut = false;
            IsReeling = false;
            // LatchedRelease, Landing and Overshoot pay the short release cooldown;
            // a genuine Miss and a FlightCancel pay cfg.hookCooldownMiss.
            bool releaseFumble = cause == RetractCause.LatchedRelease
                              || cause == RetractCause.Landing
                              || cause == RetractCause.Overshoot;
            // Every path to Idle goes through here, so every retract starts a cooldown, and Fire
            // refuses new shots until it runs out.
            Cooldown = (releaseFumble) ? cfg.hookCooldownRelease : cfg.hookCooldownMiss;
        }

        /// <summary>
        /// Called on jump-press while latched: releases the rope and flags the release
        /// for this frame.
        /// </summary>
        public void Release()
        {
            // Set before Retract; Tick clears it at the start of its next call, so it stays true
            // for the rest of this frame, which is when PlayerController reads it.
            ReleasedThisFrame = true;
            Retract(RetractCause.LatchedRelease);
        }

        public void Tick(float dt, in InputFrame input)
        {
            // Cleared first so that a release from an earlier tick is not seen again.
            ReleasedThisFrame = false;
            // The cooldown may go slightly negative; only its sign is checked.
            if (Cooldown > 0f) Cooldown -= dt;

            if (input.FirePressed) Fire(input.FireDirection);

            if (State == HookState.Idle) { Render(); return; }

            Vector2 a = player.Center;
            float maxLen = MaxLength;

            if (State == HookState.Flying)
            {
                // The hook never travels beyond the maximum rope length.
                Vector2 pos = Tip - a;
                // The range check uses the tip before this frame's step, so the last step can
                // carry the tip up to hookSpeed * dt past maxLen. A hit found on that step still
                // latches, with the length clamped to maxLen.
                if (pos.magnitude >= maxLen)
                {
                    Retract(RetractCause.Miss);
                    Render();
                    return;
                }

                // Linear step; the segment Tip->next is what every hit test below sweeps. With a
                // Dir of length 1, hookSpeed 40 and dt 0.02, the step is 0.8 units.
                Vector2 next = Tip + Dir * (cfg.hookSpeed * dt);

                // Ray against all hookable solids (the level's solids, plus its Grapples
                // when the cfg toggle makes them hookable).
                float best = 1f;
                bool hit = false;
                MovingPlatform hitMover = null;
                BreakableBlock hitBreakable = null; // non-null iff the hit is a breakable block
                foreach (var s in _hookables)
                {
                    // t is the fraction along Tip->next, and best starts at 1, so only hits inside
                    // this frame's step count. The nearest hit across all lists wins.
                    if (s.SegmentHit(Tip, next, out float t) && t < best) { best = t; hit = true; hitMover = null; }
                }
                // Moving platforms and breakable blocks: the ray is tested against the
                // mover's CURRENT position.
                if (_geo != null)
                {
                    foreach (var m in _geo.Movers)
                    {
                        // Movers are tested at this frame's position, and _anchorOffset later
                        // stores the tip relative to this same box.
                        if (m.Current.SegmentHit(Tip, next, out float tm) && tm < best)
                        { best = tm; hit = true; hitMover = m; hitBreakable = null; }
                    }
                    foreach (var b in _geo.Breakables)
                        if (!b.Broken && b.Bounds.SegmentHit(Tip, next, out float tb) && tb < best)
                        { best = tb; hit = true; hitMover = null; hitBreakable = b; }
                }
                // Sealed platforms block the hook: if one is hit first, the shot is a miss.
                if (_geo != null && _geo.SealedPlatforms.Count > 0)
                {
                    var hz = float.PositiveInfinity;
                    foreach (var h in _geo.SealedPlatforms)
                        if (h.SegmentHit(Tip, next, out float th) && th < hz) hz = th;
                    // hz <= 1 means inside this step; a sealed platform only wins when it is
                    // strictly nearer than the best hookable hit, so on a tie the hook latches.
                    if (hz <= 1f && (!hit || hz < best))
                    {
                        // The tip is placed on the sealed surface, so a frame that still draws it
                        // shows where the shot stopped.
                        Tip += (next - Tip) * hz;
                        Retract(RetractCause.Miss);
                        Render();
                        return;
                    }
                }
                // A breakable block hit first is struck instead of anchored to. Checked
                // after solids/movers so a nearer wall stops the hook first.
                if (hit && hitBreakable != null && CanBreak)
                {
                    Tip += (next - Tip) * best;
                    bool shattered = hitBreakable.Hit();
                    BlockStruck?.Invoke(hitBreakable, shattered);
                    // The strike counts as a Miss, so the longer miss cooldown applies even when
                    // the block breaks.
                    Retract(RetractCause.Miss); // hook consumed; State returns to Idle
                    Render();
                    return;
                }
                if (hit)
                {
                    Tip += (next - Tip) * best;
                    _anchorMover = hitMover;
                    // The offset is stored from the box's x,y corner; later frames add it back to
                    // that corner, so the tip keeps its place on the platform.
                    if (hitMover != null) _anchorOffset = Tip - new Vector2(hitMover.Current.x, hitMover.Current.y);

                    State = HookState.Latched;
                    // L is the current anchor distance, clamped to [hookMinLength, MaxLength].
                    pos = Tip - a;
                    // The clamp can leave L shorter than the real distance (hookMinLength, or
                    // maxLen after the overshooting last step). ApplyRope then pulls the body in
                    // to L on its first solve.
                    RopeLength = Mathf.Clamp(pos.magnitude, cfg.hookMinLength, maxLen);
                    // Fresh-press latch guard: a still-held jump must not release the rope
                    // the frame it latched.
                    _jumpArmed = !cfg.hookReleaseRequiresFreshPress;
                    _jumpWasDown = false;
                    _jumpHeldTime = 0f;
                    _pressWasReel = false;
                    IsReeling = false;

                    // On the latch frame, discard any outward (away-from-anchor)
                    // velocity component.
                    IsTaut = false;
                    // This points from the tip to the body, so a positive dot product is motion
                    // away from the anchor.
                    Vector2 posVec = a - Tip;
                    float posMag = posVec.magnitude;
                    if (posMag > 0.0001f)
                    {
                        Vector2 dirV = posVec / posMag;
                        Vector2 v = player.Velocity;
                        float outward = Vector2.Dot(v, dirV);
                        // Only the outward part is removed: the body keeps its sideways and inward
                        // speed and does not bounce off the end of the rope.
                        if (outward > 0f) player.Velocity = v - dirV * outward;
                    }
                }
                else
                {
                    // Boss target check — only if the boss is present and targetable.
                    if (boss != null && boss.IsTargetable && boss.Bounds.SegmentHit(Tip, next, out float tb))
                    {
                        boss.Hit();
                        Retract(RetractCause.Miss);
                        Render();
                        return;
                    }
                    // With no hit, the tip advances the full step; the range check runs again at
                    // the start of the next tick.
                    Tip = next;
                }
            }

            if (State == HookState.Latched)
            {
                // Anchor tracking: a hook latched on a moving platform follows it.
                if (_anchorMover != null)
                    Tip = new Vector2(_anchorMover.Current.x, _anchorMover.Current.y) + _anchorOffset;

                // Latched jump input: a hold past the tap threshold reels in (when
                // enabled), a quick tap releases.
                if (!input.JumpHeld) _jumpArmed = true;
                // Until armed, a held jump counts as not pressed, so it neither reels nor
                // releases.
                bool jumpDown = _jumpArmed && input.JumpHeld;
                bool secondsReel = false;
                if (jumpDown)
                {
                    if (!_jumpWasDown)
                    {
                        _jumpHeldTime = 0f;
                        _pressWasReel = false;
                    }
                    else
                    {
                        // On the first frame of a press the held time stays 0 and only grows on
                        // later frames. With dt 0.02 and hookTapThreshold 0.2, reeling starts on
                        // about the eleventh held frame.
                        _jumpHeldTime += dt;
                    }
                    if (cfg.hookHoldReelsIn && _jumpHeldTime >= cfg.hookTapThreshold)
                    {
                        _pressWasReel = true;
                        secondsReel = true;
                    }
                }
                if (_jumpWasDown && !jumpDown)
                {
                    // On letting go: a press that never turned into a reel releases the rope.
                    _jumpWasDown = false;
                    // With hold-to-reel off, every press releases when it ends. With it on, only
                    // presses that never reached the threshold release.
                    bool quickTap = !cfg.hookHoldReelsIn || !_pressWasReel;
                    _pressWasReel = false;
                    // A release ends this tick: the length and overshoot code below does not run
                    // on a rope that is already Idle.
                    if (quickTap) { Release(); Render(); return; }
                }
                _jumpWasDown = jumpDown;

                // Reel in on Up OR a held jump; reel out on Down.
                int lenInput = (input.Up || secondsReel ? 1 : 0)
                             - (input.Down ? 1 : 0);
                IsReeling = lenInput > 0;
                if (lenInput > 0)
                {
                    // Reel-in stops at hookMinLength and reel-out stops at maxLen, so L stays in
                    // [hookMinLength, maxLen] apart from a MaxLength that drops later.
                    RopeLength = Mathf.Max(cfg.hookMinLength, RopeLength - cfg.hookReelSpeed * dt);
                }
                else if (lenInput < 0)
                {
                    RopeLength = Mathf.Min(maxLen, RopeLength + cfg.hookReelOutSpeed * dt);
                }

                // Overshoot: body is further than MaxLength + hookOvershootSlack from the tip.
                Vector2 pos = a - Tip;
                // The check uses the body centre read at the start of the tick, before this
                // frame's move. A body more than the slack past max reach drops the rope.
                if (pos.magnitude > cfg.hookOvershootSlack + maxLen)
                {
                    Retract(RetractCause.Overshoot);
                    Render();
                    return;
                }
            }

            Render();
        }

        // ---- Constraint interface, called by PlayerController during its solve ----

        /// <summary>
        /// While latched, clamp the body to the rope's length. This runs INSIDE
        /// PlayerController's simulation step after the body has moved. It projects the
        /// position radially to L, removes outward velocity, optionally slides at max
        /// reach on the ground, reels toward the tip, and optionally damps velocity.
        /// </summary>
        public void ApplyRope(ref Box body, ref Vector2 velocity, bool onGround, float dt)
        {
            if (State != HookState.Latched) return;

            Vector2 a = body.Center;
            Vector2 offset = a - Tip;
            float dist = offset.magnitude;
            // With the body on the tip there is no direction to push along, so the rope does
            // nothing this frame.
            if (dist < 0.0001f) { IsTaut = false; return; }
            Vector2 dir = offset / dist; // from tip to player

            // Ground slide: a taut rope while grounded slides the body along the floor
            // to maximum reach.
            bool groundSlid = false;
            const float kGroundSlideMinRemainder = 0.01f;
            // Slack rope (dist <= L) adds no position or velocity change, but the reel pull and
            // damping below still run.
            IsTaut = dist > RopeLength;
            if (IsTaut && onGround && cfg.hookGroundSlide)
            {
                // This is the horizontal reach left at the current height: L^2 - dy^2. For L 5 and
                // dy 3 that is 16, so x is placed 4 units from the tip.
                float vsq = RopeLength * RopeLength - offset.y * offset.y;
                // Below the minimum, the body is almost straight under or over the tip, so the
                // slide is skipped and the radial projection is used instead.
                if (vsq > kGroundSlideMinRemainder)
                {
                    float sign = offset.x >= 0f ? 1f : -1f;
                    float clampedX = Tip.x + sign * Mathf.Sqrt(vsq);
                    body.x += clampedX - a.x;
                    // Only zero if the player was moving away from the hook.
                    if (velocity.x * sign > 0f) velocity.x = 0f;
                    groundSlid = true;
                }
            }

            // Hard positional projection when past L; cancel only the outward velocity
            // component. Skipped while ground-sliding.
            if (IsTaut && !groundSlid)
            {
                // The body is moved to radius L along its current direction; this can lift it off
                // the ground.
                Vector2 rimPos = Tip + dir * RopeLength;
                body.x += rimPos.x - a.x;
                body.y += rimPos.y - a.y;
                float outwardVel = Vector2.Dot(velocity, dir);
                if (outwardVel > 0f) velocity = velocity - dir * outwardVel;
            }

            // Reel: ensure at least hookReelSpeed toward the tip. Skipped while
            // ground-sliding.
            if (IsReeling && !groundSlid)
            {
                float along = Vector2.Dot(velocity, dir); // negative = toward tip
                // Only a pull toward the tip that is slower than hookReelSpeed is raised; a faster
                // inward speed is kept.
                if (along > -cfg.hookReelSpeed)
                    velocity = velocity + dir * (-cfg.hookReelSpeed - along);
            }

            // Swing damping (optional): scales down the whole velocity while airborne.
            if (cfg.hookSwingDamping > 0f && !onGround)
            {
                // Clamped at 0, so a large damping times a large dt stops the body but never
                // reverses it.
                velocity = velocity * Mathf.Max(0f, 1f - cfg.hookSwingDamping * dt);
            }

        }

        // ---- Rendering ----

        private void Render()
        {
            bool visible = State != HookState.Idle;
            if (rope != null)
            {
                rope.enabled = visible;
                if (visible)
                {
                    // Both ends start at the body centre; PlayerView may later move end 0 to the
                    // hand.
                    rope.positionCount = 2;
                    rope.SetPosition(0, player.Center);
                    rope.SetPosition(1, Tip);
                }
            }
            if (tip != null)
            {
                tip.gameObject.SetActive(visible);
                if (visible)
                {
                    tip.position = Tip;
                    // The tip art is rotated by the firing direction, not the rope's direction, so
                    // it keeps its angle after latching.
                    float ang = Mathf.Atan2(Dir.y, Dir.x) * Mathf.Rad2Deg;
                    tip.rotation = Quaternion.Euler(0, 0, ang);
                }
            }
        }
    }
}
