using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Maui
{
    /// <summary>
    /// Debug-only trace that records the player's position, velocity, and hook state every frame into
    /// a small in-memory ring buffer, and automatically writes that history to a CSV file whenever the
    /// player's position makes an implausibly large jump in a single frame — which is the exact shape
    /// of the hook-swing teleport bug this was built to help diagnose. Without it, by the time you've
    /// noticed the bug by watching the camera, the frames that explain it are already gone.
    ///
    /// It only does anything while `player` is assigned. Calling `DumpNow()` from a debug key/button
    /// works too if you'd rather grab a trace by hand before the bug happens.
    ///
    /// Output lands in `Application.persistentDataPath/HookDebugLogs/` — on Windows:
    /// `%APPDATA%\..\LocalLow\<CompanyName>\<ProductName>\HookDebugLogs\`.
    ///
    /// The anomaly threshold is deliberately set well above anything a correct frame could produce.
    /// `hookSwingMaxSpeed` defaults to 20 units/sec, with the frame timestep clamped to 0.05s — so even
    /// a fast legitimate swing moves only around a unit in one frame.
    /// A 6-unit jump in a single frame therefore can't be real motion; it's almost always the symptom
    /// we're hunting, and the buffered frames right before it already show where the velocity diverged.
    /// </summary>
    public class PlayerPositionTracker : MonoBehaviour
    {
        [Header("Wiring")]
        public PlayerController player;
        public GrapplingHook hook;

        [Header("Ring buffer")]
        [Tooltip("How many frames of history to keep in memory before the oldest frames fall off. 600 = 10s of trailing history at 60fps.")]
        public int bufferFrames = 600;

        [Header("Anomaly detection")]
        [Tooltip("A single-frame displacement above this many units auto-triggers a dump. hookSwingMaxSpeed defaults to 20 units/sec and the frame timestep is clamped to 0.05s, so even the fastest legitimate swing moves under ~1.2 units in one frame (more with the reel-in speed floor added on top) — this threshold sits well above that with margin, so it should only fire on a genuine bad frame.")]
        public float teleportThresholdUnits = 6f;
        [Tooltip("How many more frames to capture after an anomaly fires before writing the dump, so the trace also shows where the player ended up, not just the jump itself.")]
        public int framesAfterAnomaly = 30;
        [Tooltip("Minimum seconds between automatic dumps, so one bad stretch of frames (e.g. bouncing between two invalid positions) can't spam the disk with files.")]
        public float dumpCooldownSeconds = 5f;

        readonly List<Frame> _buffer = new List<Frame>();
        int _frameCounter;

        Vector2 _lastPos;
        bool _havePrev;

        int _framesLeftToCapture;
        float _cooldownUntil;

        public string LastDumpPath { get; private set; }

        struct Frame
        {
            public int index;
            public float time;
            public float dt;
            public Vector2 pos;
            public Vector2 vel;
            public bool onGround;
            public string hookState;
            public Vector2 hookTip;
            public float ropeLength;
            public bool isTaut;
            public bool isReeling;
            public int facing;
        }

        void LateUpdate()
        {
            // With no player assigned, nothing is recorded and _havePrev keeps its last value.
            if (player == null) return;

            // This clamp only affects the recorded dt. Detection compares raw positions regardless
            // of frame time.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            Vector2 pos = player.Center;

            var f = new Frame
            {
                index = _frameCounter++,
                time = Time.time,
                dt = dt,
                pos = pos,
                vel = player.Velocity,
                onGround = player.OnGround,
                hookState = hook != null ? hook.State.ToString() : "-",
                hookTip = hook != null ? hook.Tip : Vector2.zero,
                ropeLength = hook != null ? hook.RopeLength : 0f,
                isTaut = hook != null && hook.IsTaut,
                isReeling = hook != null && hook.IsReeling,
                facing = player.Facing
            };
            _buffer.Add(f);
            // Only one frame is dropped per frame. If bufferFrames is lowered at runtime, the
            // buffer shrinks gradually rather than at once.
            if (_buffer.Count > bufferFrames) _buffer.RemoveAt(0);

            if (_havePrev)
            {
                // The distance is between consecutive recorded frames, so a frame where player is
                // unassigned is not bridged.
                float jump = Vector2.Distance(pos, _lastPos);
                if (jump > teleportThresholdUnits)
                {
                    Debug.LogWarning(
                        $"[PositionTracker] Frame {f.index}: player position jumped " +
                        $"{jump:0.00} units in one frame ({_lastPos} -> {pos}), " +
                        $"hook={f.hookState}, ropeLength={f.ropeLength:0.00}, " +
                        $"onGround={f.onGround}. Capturing trace...");
                    TriggerDump();
                }
            }

            // This is updated after the check so each frame is compared with the one before it.
            _lastPos = pos;
            _havePrev = true;

            if (_framesLeftToCapture > 0)
            {
                _framesLeftToCapture--;
                // The countdown starts on the anomaly frame itself. With 30, the dump is written
                // 29 frames after the jump, holding 30 frames from the jump onward.
                if (_framesLeftToCapture == 0) WriteDump();
            }
        }

        /// <summary>
        /// Schedules a dump on an anomaly, but arms this only once per cooldown window so a run of bad
        /// frames still produces one useful file rather than hundreds.
        /// </summary>
        void TriggerDump()
        {
            // A jump during an armed capture neither re-arms it nor extends the cooldown.
            if (_framesLeftToCapture > 0) return;
            if (Time.time < _cooldownUntil) return;
            _cooldownUntil = Time.time + dumpCooldownSeconds;
            // A value of 0 or below still writes, on the anomaly frame itself.
            _framesLeftToCapture = Mathf.Max(1, framesAfterAnomaly);
        }

        /// <summary>Immediate dump of whatever is already in the buffer, without waiting on an anomaly.</summary>
        public void DumpNow() => WriteDump();

        void WriteDump()
        {
            try
            {
                string dir = Path.Combine(Application.persistentDataPath, "HookDebugLogs");
                Directory.CreateDirectory(dir);

                // Names resolve to the second, so two dumps within one second overwrite each
                // other. DumpNow can do that, since the cooldown does not apply to it.
                var name = $"trace_{System.DateTime.Now:yyyy-MM-dd_HH-mm-ss}.csv";
                var path = Path.Combine(dir, name);

                var sb = new System.Text.StringBuilder();
                // The column order here must match the Join below.
                sb.AppendLine("frame,time,dt,posX,posY,velX,velY,onGround,hookState,hookTipX,hookTipY,ropeLength,isTaut,isReeling,facing");
                foreach (var fr in _buffer)
                {
                    // Invariant numbers: a comma decimal separator would split a column in two.
                    sb.AppendLine(string.Join(",",
                        fr.index,
                        fr.time.ToString("0.0000", CultureInfo.InvariantCulture),
                        fr.dt.ToString("0.0000", CultureInfo.InvariantCulture),
                        fr.pos.x.ToString("0.0000", CultureInfo.InvariantCulture), fr.pos.y.ToString("0.0000", CultureInfo.InvariantCulture),
                        fr.vel.x.ToString("0.0000", CultureInfo.InvariantCulture), fr.vel.y.ToString("0.0000", CultureInfo.InvariantCulture),
                        fr.onGround,
                        fr.hookState,
                        fr.hookTip.x.ToString("0.0000", CultureInfo.InvariantCulture), fr.hookTip.y.ToString("0.0000", CultureInfo.InvariantCulture),
                        fr.ropeLength.ToString("0.0000", CultureInfo.InvariantCulture),
                        fr.isTaut,
                        fr.isReeling,
                        fr.facing));
                }
                // Booleans are written as True or False.
                File.WriteAllText(path, sb.ToString());

                LastDumpPath = path;
                Debug.LogWarning($"[PositionTracker] Trace written: {path}");
            }
            catch (System.Exception e)
            {
                // Failures are only logged so LateUpdate keeps running. LastDumpPath keeps the
                // previous successful path.
                Debug.LogError($"[PositionTracker] Failed to write trace dump: {e}");
            }
        }
    }
}
