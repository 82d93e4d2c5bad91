using System;
using UnityEngine;

namespace Maui
{
    /// <summary>
    /// Kinematic platformer with body-AABB collision: horizontal then vertical movement,
    /// resolved against solids, moving platforms and breakable blocks; a rope constraint
    /// interface so GrapplingHook can interpose without itself moving the body.
    /// </summary>
    public class PlayerController : MonoBehaviour
    {
        public enum DeathCause { Hazard, Fell, RaBurst }

        public GameConfig cfg;
        public GrapplingHook hook;

        public Box Body;
        public Vector2 Velocity;
        public bool OnGround;
        public int Facing = 1;
        public int WalkFrame;
        private float _walkTimer;

        public Vector2 Center => Body.Center;

        public event Action<DeathCause> Died;

        private LevelGeometry _geo;
        private MovingPlatform _riding;
        private bool _airMomentum;

        // Body AABB contact tolerance: a body aligned flush to a platform top or wall can
        // pick up a tiny float gap from rounding. This epsilon classifies that as flush
        // contact.
        const float kContactEpsilon = 0.02f;

        // Solids spanning nearly the full world width are pushed out of vertically,
        // never sideways.
        const float kWideSolidMargin = 4f;

        public void Bind(LevelGeometry geo)
        {
            _geo = geo;
            Body.w = cfg.playerSize.x;
            Body.h = cfg.playerSize.y;
        }

        public void SpawnAtGridTopLeft(Vector2 gridTopLeft)
        {
            Body.x = gridTopLeft.x;
            // Grid coordinates grow downward: y is negated and the height subtracted so that the
            // grid's top-left becomes the body's top edge.
            Body.y = -gridTopLeft.y - Body.h;
            Velocity = Vector2.zero;
            OnGround = false;
            Facing = 1;
            _riding = null;
            _airMomentum = false;
            Sync();
        }

        /// <summary>Places the body at the level's start position if it has one;
        /// otherwise falls back to SpawnAtGridTopLeft.</summary>
        public void SpawnAtLevelStart(Vector2 fallbackGridTopLeft)
        {
            if (_geo != null && _geo.HasStart)
            {
                // The start position is a body-AABB world position, the same frame
                // RestoreAt uses.
                Body.x = _geo.StartBodyPos.x;
                Body.y = _geo.StartBodyPos.y;
                Velocity = Vector2.zero;
                OnGround = false;
                Facing = 1;
                _riding = null;
                _airMomentum = false;
                Sync();
                return;
            }
            SpawnAtGridTopLeft(fallbackGridTopLeft);
        }

        public void RestoreAt(Vector2 bodyPos)
        {
            Body.x = bodyPos.x;
            Body.y = bodyPos.y;
            Velocity = Vector2.zero; OnGround = false; _riding = null; _airMomentum = false;
            Sync();
        }

        /// <summary>
        /// Place the body just above the geometry's ground at a given world X.
        /// </summary>
        public void SpawnOnGround(float x)
        {
            Body.x = x;
            // The 0.5 gap means the body spawns airborne and falls onto the ground during the
            // collision step.
            Body.y = _geo.GroundY + 0.5f; // feet slightly above GroundY
            Velocity = Vector2.zero;
            OnGround = false; // collision step will set it on the next tick
            _riding = null; _airMomentum = false;
            Sync();
        }

        public void Tick(float dt, in InputFrame input)
        {
            // Read once before anything else, so a retract on landing later in this tick does not
            // change how this tick branches.
            bool rsAttached = hook != null && hook.State == GrapplingHook.HookState.Latched;

            // Riding a moving platform: carry the body by the platform's frame delta,
            // unless latched.
            if (_riding != null && !rsAttached)
            {
                // The carry uses the platform found by the previous tick and is then cleared; only
                // a new landing this tick sets it again.
                Body.x += _riding.Delta.x;
                Body.y += _riding.Delta.y;
            }
            _riding = null;

            // The flag stays set until the body lands; it only affects movement while OnGround is
            // false.
            if (hook != null && hook.ReleasedThisFrame) _airMomentum = true;
            bool airMomentumActive = !OnGround
                && (cfg.airMomentum == AirMomentum.Always ||
                    (cfg.airMomentum == AirMomentum.AfterRelease && _airMomentum));

            // ---- Horizontal intent ----
            // Free or grounded: walk and jump. Latched in the air: left/right pump the swing.
            if (!rsAttached || OnGround)
            {
                int move = (input.Right ? 1 : 0) - (input.Left ? 1 : 0);
                if (move != 0)
                {
                    Facing = move;
                    // With air momentum active, pressing INTO the current motion never
                    // slows a body already faster than cfg.moveSpeed.
                    if (!(airMomentumActive && Mathf.Sign(Velocity.x) == move && Mathf.Abs(Velocity.x) > cfg.moveSpeed))
                        Velocity.x = move * cfg.moveSpeed;
                }
                else if (!airMomentumActive)
                {
                    Velocity.x = 0f;
                }

                if (!rsAttached && input.JumpPressed && OnGround)
                {
                    Velocity.y = cfg.jumpVelocity;
                    OnGround = false;
                }
            }
            else
            {
                // Swing pump: impulse along the horizontal direction with its radial
                // part removed.
                int sustained = (input.Right ? 1 : 0) - (input.Left ? 1 : 0);
                if (sustained != 0)
                {
                    Vector2 radialOut = Center - hook.Tip;
                    if (radialOut.sqrMagnitude > 1e-6f)
                    {
                        radialOut.Normalize();
                        // This is the horizontal unit vector with its part along the rope removed,
                        // so pumping never stretches or shortens the rope.
                        Vector2 tangent = new Vector2(1f, 0f) - radialOut * radialOut.x;
                        Vector2 pumped = Velocity + tangent * (sustained * cfg.hookSwingPump * dt);
                        if (cfg.hookSwingCapMode == HookSwingCapMode.Absolute)
                        {
                            Velocity = pumped;
                        }
                        else
                        {
                            // PumpLimited: pump only below the cap or decelerating.
                            float pumpedSpeed = pumped.magnitude;
                            // A pump that would go over the soft cap is still taken if it does not
                            // increase speed, so pushing against the swing always works.
                            if (pumpedSpeed <= cfg.hookSwingMaxSpeed || pumpedSpeed <= Velocity.magnitude)
                                Velocity = pumped;
                        }
                    }
                }
                // Absolute: the cap runs every frame. PumpLimited: only the absolute
                // maximum speed is enforced here.
                float speed = Velocity.magnitude;
                if (cfg.hookSwingCapMode == HookSwingCapMode.Absolute)
                {
                    if (speed > cfg.hookSwingMaxSpeed) Velocity *= cfg.hookSwingMaxSpeed / speed;
                }
                else if (speed > cfg.hookSwingAbsoluteMaxSpeed)
                {
                    Velocity *= cfg.hookSwingAbsoluteMaxSpeed / speed;
                }
                if (Mathf.Abs(Velocity.x) > 0.5f) Facing = Velocity.x > 0f ? 1 : -1;
            }

            // ---- Gravity ----
            Velocity.y -= cfg.gravity * dt;
            // The clamp is applied before moving, so the body never moves down faster than
            // maxFallSpeed.
            if (Velocity.y < -cfg.maxFallSpeed) Velocity.y = -cfg.maxFallSpeed;

            // ---- Horizontal move ----
            Box prev = Body;
            // The x-move, clamp, y-move, rope solve, clamp and collision sequence means collision
            // sees the position after the rope constraint.
            Body.x += Velocity.x * dt;
            // Keep the body inside the world's horizontal bounds.
            Body.x = Mathf.Clamp(Body.x, 0f, _geo.Width - Body.w);

            // ---- Vertical move ----
            Body.y += Velocity.y * dt;

            // Rope constraint while latched.
            if (rsAttached) hook.ApplyRope(ref Body, ref Velocity, OnGround, dt);

            // The rope can move the body sideways, so clamp to the world bounds again.
            Body.x = Mathf.Clamp(Body.x, 0f, _geo.Width - Body.w);

            // ---- Collision ----
            OnGround = false;
            int sc = _geo.Solids.Count;
            int mc = _geo.Movers.Count;

            // One index covers three lists: [0,sc) solids, [sc,sc+mc) movers, and the rest
            // breakables.
            for (int i = 0; i < sc + mc + _geo.Breakables.Count; i++)
            {
                // Solids first, then moving platforms, then unbroken breakable blocks.
                bool isMover = i >= sc && i < sc + mc;
                MovingPlatform mp = isMover ? _geo.Movers[i - sc] : null;
                Box b;
                if (i < sc) b = _geo.Solids[i];
                else if (isMover) b = mp.Current;
                else
                {
                    var bb = _geo.Breakables[i - sc - mc];
                    if (bb.Broken) continue;
                    b = bb.Bounds;
                }
                if (!Body.Overlaps(b)) continue;
                // Flush-edge tolerance: the pre-move position counts as above/below the
                // box within kContactEpsilon.
                bool fromAbove = prev.y >= b.Top - kContactEpsilon;
                // Both tests use the pre-move box, so a body that was beside a box at the same
                // height is treated as a side hit.
                bool fromBelow = prev.Top <= b.y + kContactEpsilon;
                // Falling from above lands on the top; rising from below hits the bottom.
                if (Velocity.y <= 0f && fromAbove)
                {
                    Body.y = b.Top;
                    Velocity.y = 0f;
                    OnGround = true;
                    _airMomentum = false;
                    if (isMover) _riding = mp;
                    // When latched and landing, optionally retract the rope.
                    if (rsAttached && cfg.hookRetractOnLanding)
                        hook.Retract(GrapplingHook.RetractCause.Landing);
                }
                else if (Velocity.y > 0f && fromBelow)
                {
                    Body.y = b.y - Body.h;
                    Velocity.y = 0f;
                }
                else
                {
                    // Near-world-wide solids push the body out vertically, toward the
                    // side of the box its center is on.
                    bool wide = b.Right - b.x > _geo.Width - kWideSolidMargin;
                    if (wide)
                    {
                        if (Body.Center.y >= b.Center.y) { Body.y = b.Top; if (Velocity.y < 0f) Velocity.y = 0f; }
                        else { Body.y = b.y - Body.h; if (Velocity.y > 0f) Velocity.y = 0f; }
                        continue;
                    }
                    float pushL = Body.Right - b.x, pushR = b.Right - Body.x;
                    // Side push out along the shorter overlap.
                    Body.x = pushL <= pushR ? b.x - Body.w : b.Right;
                }
            }

            // ---- Sky ceiling ----
            // The body's top cannot rise above SkyY.
            if (!float.IsNaN(_geo.SkyY) && Body.Top > _geo.SkyY)
            {
                Body.y = _geo.SkyY - Body.h;
                if (Velocity.y > 0f) Velocity.y = 0f;
            }

            // ---- Hazards ----
            foreach (var hz in _geo.Hazards)
            {
                if (Body.Overlaps(hz))
                {
                    // Death returns straight away, so the walk animation and the fall check are
                    // skipped on that frame.
                    Died?.Invoke(DeathCause.Hazard);
                    Sync();
                    return;
                }
            }

            if (OnGround && Mathf.Abs(Velocity.x) > 0.5f)
            {
                _walkTimer += dt;
                // Only two walk frames are used; the value alternates 0 and 1.
                if (_walkTimer > cfg.walkFrameTime) { _walkTimer = 0f; WalkFrame = (WalkFrame + 1) % 2; }
            }
            else if (OnGround) { WalkFrame = 0; _walkTimer = 0f; }

            // The whole body must be below KillY, since the test uses its top edge.
            if (Body.Top < _geo.KillY)
            {
                Died?.Invoke(DeathCause.Fell);
                Sync();
                return;
            }
            Sync();
        }

        private void Sync()
        {
            transform.position = new Vector3(Body.Center.x, Body.Center.y, 0f);
            Vector3 s = transform.localScale;
            // The sign of Facing flips the sprite, and the scale size set in the editor is kept.
            s.x = Mathf.Abs(s.x) * Facing;
            transform.localScale = s;
        }

        private void OnDrawGizmosSelected()
        {
            // Cheap debug aid: outline the body AABB.
            Gizmos.color = OnGround ? Color.green : Color.cyan;
            Gizmos.DrawWireCube(Body.Center, new Vector3(Body.w, Body.h, 0));
        }
    }
}
