using UnityEngine;

namespace Maui
{
    /// <summary>
    /// A platform that slides back and forth along one axis over a fixed run of cells, following a
    /// triangle wave so it never jumps at the turn.
    /// </summary>
    public class MovingPlatform
    {
        public Box Start;
        public bool Horizontal;
        public float Range;      // signed travel, world units
        public float Speed;      // world units per second along the run
        public float Phase;      // 0..1 head start, so a row of platforms never moves in lockstep
        public Box Current;
        public Vector2 Delta;    // last step taken, so a rider can be carried along

        public MovingPlatform(LevelData.Mover m)
        {
            Start = LevelGeometry.CellRun(m.x, m.y, m.len);
            Horizontal = m.axis != "v";
            // Vertical ranges are negated, so a positive range moves a vertical platform down in
            // world y.
            Range = Horizontal ? m.range : -m.range;
            // Clamped so a zero or negative speed cannot make the cycle length zero or infinite in
            // At.
            Speed = Mathf.Max(0.01f, m.speed);
            // Wrapped into [0,1), so a phase of 1.25 acts as 0.25.
            Phase = Mathf.Repeat(m.phase, 1f);
            Reset();
        }

        public void Reset()
        {
            _t = 0f;
            Current = At(0f);
            Delta = Vector2.zero;
        }

        // Position the platform will have at a given cycle time.
        public Box At(float t)
        {
            // Example: range 3, speed 2 gives 3 seconds per round trip. A zero range makes the
            // cycle 0, so such a platform stays at its start instead of dividing by it.
            float cycle = 2f * Mathf.Abs(Range) / Speed; // seconds per round trip
            float u = cycle > 0f ? Mathf.Repeat(t / cycle + Phase, 1f) : 0f;
            // u 0.25 gives f 0.5 (halfway out), and u 0.75 gives f 0.5 (halfway back).
            float f = u < 0.5f ? u * 2f : (1f - u) * 2f;  // triangle wave: out, then back
            Box b = Start;
            if (Horizontal) b.x += Range * f; else b.y += Range * f;
            return b;
        }

        public float CycleTime => _t;
        private float _t;

        /// <summary>
        /// Delta is zeroed so that a jump in time does not fling a rider by the size of the jump.
        /// </summary>
        public void SetTime(float t) { _t = t; Current = At(_t); Delta = Vector2.zero; }

        public void Advance(float dt)
        {
            _t += dt;
            Box next = At(_t);
            // Must be taken before Current is overwritten, because it is the difference between
            // the old and the new position.
            Delta = new Vector2(next.x - Current.x, next.y - Current.y);
            Current = next;
        }
    }
}
