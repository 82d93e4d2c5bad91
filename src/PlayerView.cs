using UnityEngine;

namespace Maui
{
    /// <summary>
    /// Cosmetic-only presentation of the player: state-based frame selection and the
    /// hook rope's origin anchored to the throw/swing sprite's grip point (NOT the
    /// body center — the rope must come out of the hand).
    /// Reads the player + hook it is given; writer of this object's SpriteRenderer.
    /// Writes nothing game-state. A state without a sprite falls through to the next
    /// candidate, and the renderer keeps its current sprite if none applies.
    /// </summary>
    [RequireComponent(typeof(SpriteRenderer))]
    public class PlayerView : MonoBehaviour
    {
        public PlayerController player;
        public GrapplingHook hook;

        [Header("Idle")] public Sprite[] idleFrames;
        /// <summary>Seconds per idle frame (cosmetic).</summary>
        public float idleFrameTime = 0.18f;
        [Header("Run")] public Sprite[] runFrames;
        /// <summary>Seconds per run frame.</summary>
        public float runFrameTime = 0.09f;
        [Header("Jump (airborne, not latched)")]
        public Sprite jumpRiseFrame, jumpApexFrame, jumpFallFrame;
        /// <summary>Vertical speed (units/sec) below which the player counts as at the apex rather than rising/falling.</summary>
        [Tooltip("Vertical speed (units/sec) below which the player counts as at the apex rather than rising/falling.")]
        public float apexThreshold = 1.5f;
        [Header("Swing")] public Sprite swingFrame;
        [Header("Throw (hook flying)")] public Sprite throwFrame;

        // ---- Rope anchor: the fist, in the throw/swing sprite's own pixel coordinates ----
        [Header("Rope origin")]
        [Tooltip("Draw the rope's near end from the sprite's grip point while the throw or swing sprite is showing. Off = body centre, as before.")]
        public bool ropeFromGrip = true;
        /// <summary>
        /// The value is measured from the top-left, while Unity's rect and pivot are measured from
        /// the bottom-left; RopeOrigin converts between them.
        /// </summary>
        [Tooltip("The fist, in pixels on the throw/swing sprite canvas, measured from the TOP-LEFT. Must be the same pixel on both sprites.")]
        public Vector2 gripPixel = new Vector2(236f, 19f);

        private SpriteRenderer _sr;
        private int _idleFrame, _runFrame;
        private float _idleTimer, _runTimer;

        private void Awake() { _sr = GetComponent<SpriteRenderer>(); }

        private void LateUpdate()
        {
            if (player == null || _sr == null) return;
            PickSprite();
            UpdateRopeOrigin();
        }

        // States are read in LateUpdate, after this frame's simulation tick.
        private void PickSprite()
        {
            bool latched = hook != null && hook.State == GrapplingHook.HookState.Latched;

            // Throw while the hook flies, swing once latched and airborne (grounded
            // latches use idle/run frames).
            if (hook != null && hook.State == GrapplingHook.HookState.Flying && throwFrame != null)
            { _sr.sprite = throwFrame; ResetCycles(); return; }
            // A latched body on the ground uses the normal idle and run frames.
            if (latched && !player.OnGround && swingFrame != null)
            { _sr.sprite = swingFrame; return; }

            // Airborne and not latched: pick the rise/apex/fall jump frame off
            // vertical velocity.
            if (!player.OnGround && !latched)
            {
                float vy = player.Velocity.y;
                // For example, with threshold 1.5, vy 3 shows the rise frame, vy -2 the fall
                // frame, and vy 0.4 the apex frame.
                Sprite jump = vy > apexThreshold ? jumpRiseFrame
                            : vy < -apexThreshold ? jumpFallFrame
                            : jumpApexFrame;
                // A missing jump sprite falls through to the run and idle selection below.
                if (jump != null) { _sr.sprite = jump; ResetCycles(); return; }
            }

            // Grounded + moving: run cycle.
            if (player.OnGround && Mathf.Abs(player.Velocity.x) > 0.5f
                && runFrames != null && runFrames.Length > 0)
            {
                _runTimer += Time.deltaTime;
                if (_runTimer >= runFrameTime)
                {
                    _runTimer = 0f;
                    _runFrame = (_runFrame + 1) % runFrames.Length;
                }
                _sr.sprite = runFrames[_runFrame];
                _idleTimer = 0f; _idleFrame = 0; // idle cycle restarts from frame 0 on stop
                return;
            }
            _runTimer = 0f; _runFrame = 0;

            if (idleFrames != null && idleFrames.Length > 0)
            {
                _idleTimer += Time.deltaTime;
                if (_idleTimer >= idleFrameTime)
                {
                    _idleTimer = 0f;
                    _idleFrame = (_idleFrame + 1) % idleFrames.Length;
                }
                _sr.sprite = idleFrames[_idleFrame];
            }
        }

        private void ResetCycles() { _runTimer = 0f; _runFrame = 0; _idleTimer = 0f; _idleFrame = 0; }

        /// <summary>
        /// World point of the fist on the sprite currently showing, through the body's
        /// full transform — Facing flip (localScale.x) included.
        /// Falls back to body center on other frames or when off. Cosmetic only.
        /// </summary>
        public Vector2 RopeOrigin
        {
            get
            {
                Sprite s = _sr != null ? _sr.sprite : null;
                if (!ropeFromGrip || s == null
                    || (s != throwFrame && s != swingFrame))
                    return player != null ? (Vector2)player.Center
                                          : (Vector2)transform.position;
                float ppu = s.pixelsPerUnit;
                Vector2 local = new Vector2(
                    (gripPixel.x - s.pivot.x) / ppu,
                    (s.rect.height - gripPixel.y - s.pivot.y) / ppu);
                // TransformPoint applies the Facing flip stored in localScale.x, so the grip point
                // mirrors with the sprite.
                return transform.TransformPoint(local);
            }
        }

        /// <summary>
        /// Visual only: re-root the drawn rope's origin at the fist. GrapplingHook writes
        /// the body-centre endpoints when it renders the rope during its tick, so this
        /// runs afterwards in LateUpdate — the solver and hit test keep body-centre
        /// geometry unchanged. Only while the hook is out and the rope is visible.
        /// </summary>
        private void UpdateRopeOrigin()
        {
            if (hook == null || hook.rope == null) return;
            if (hook.State == GrapplingHook.HookState.Idle || !hook.rope.enabled) return;
            if (hook.rope.positionCount < 2) return;
            // Only end 0 is replaced; the tip end written by GrapplingHook is left as it is.
            hook.rope.SetPosition(0, RopeOrigin);
        }
    }
}
