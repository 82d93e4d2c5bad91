using System;

namespace Maui.LevelEditor
{
    /// The player's numbers, one place: size, run speed, jump, hook, swing and viewport.
    ///
    /// Units: grid cells (1 cell = 20 px = 1 Unity unit) and seconds.
    public sealed class PlayerMetrics
    {
        /// Where the numbers are stored, relative to the project.
        public const string RelativePath = "Resources/Config/player_metrics.json";

        // ---- The physics ----

        public float PlayerWidth = 1.9f;

        /// <summary>
        /// Sizes, speeds and lengths are in cells and seconds, as set out for the class.
        /// </summary>
        public float PlayerHeight = 2.6f;

        public float RunSpeed = 10f;

        public float JumpVelocity = 26f;

        public float Gravity = 40f;

        /// Falling speed cap.
        public float MaxFallSpeed = 35f;

        /// The hook's length with zero pickups.
        public float HookBaseLength = 13f;

        /// Share of the base length each pickup adds.
        public float HookLengthPerPickup = 0.1f;

        /// The hook's extend rate.
        public float HookSpeed = 45f;

        /// Shortest rope.
        public float HookMinRope = 2f;

        public int MaxPickups = 10;

        // ---- Swing ----
        public float SwingPump = 13f;

        public float SwingSpeedCap = 20f;

        public float SwingAbsoluteCap = 60f;

        /// Pumped leap on a long swing, in cells.
        public float SwingPumpedLeap = 21f;

        /// World viewport in cells.
        public float ViewportWidth = 40f;

        public float ViewportHeight = 22.5f;

        /// How far below the viewport the kill plane lies.
        public float KillPlaneBelowViewport = 4f;

        /// Jump height in cells when released from rest: v^2 / (2g).
        /// On the numbers above: 8.45 cells.
        public float JumpHeight
        {
            get { return JumpVelocity * JumpVelocity / (2f * Gravity); }
        }

        /// Air time to the apex and back. On the numbers above: 1.3 s.
        public float JumpAirTime
        {
            // Example: 2 * 26 / 40 = 1.3 s.
            get { return 2f * JumpVelocity / Gravity; }
        }

        /// Horizontal travel of a jump on flat ground: RunSpeed * JumpAirTime.
        public float JumpFlatDistance
        {
            // Example: 10 * 1.3 = 13 cells.
            get { return RunSpeed * JumpAirTime; }
        }

        /// Hook length given this many pickups: base * (1 + perPickup * n).
        /// On the numbers above: zero pickups 13, ten 26.
        public float HookLength(int pickups)
        {
            // Negative pickups count as zero; the count is not capped at MaxPickups here. Example:
            // 13 * (1 + 0.1 * 10) = 26.
            return HookBaseLength * (1f + HookLengthPerPickup * Math.Max(0, pickups));
        }

        // ---- Plumbing ----

        /// The default numbers.
        public static PlayerMetrics Defaults()
        {
            return new PlayerMetrics();
        }

        /// Read the JSON back; missing objects and keys keep their defaults.
        public static PlayerMetrics FromJson(string json)
        {
            // Starts from the defaults, so a missing section or key keeps its default value.
            PlayerMetrics m = new PlayerMetrics();
            JsonObject root = MiniJson.ParseObject(json);
            JsonObject o;
            if ((o = MiniJson.Obj(root, "player")) != null)
            {
                m.PlayerWidth = MiniJson.Float(o, "width", m.PlayerWidth);
                m.PlayerHeight = MiniJson.Float(o, "height", m.PlayerHeight);
            }
            if ((o = MiniJson.Obj(root, "run")) != null)
                m.RunSpeed = MiniJson.Float(o, "speed", m.RunSpeed);
            if ((o = MiniJson.Obj(root, "jump")) != null)
            {
                m.JumpVelocity = MiniJson.Float(o, "velocity", m.JumpVelocity);
                m.Gravity = MiniJson.Float(o, "gravity", m.Gravity);
                m.MaxFallSpeed = MiniJson.Float(o, "maxFallSpeed", m.MaxFallSpeed);
            }
            if ((o = MiniJson.Obj(root, "hook")) != null)
            {
                m.HookBaseLength = MiniJson.Float(o, "baseLength", m.HookBaseLength);
                m.HookLengthPerPickup = MiniJson.Float(o, "lengthPerPickup", m.HookLengthPerPickup);
                m.HookSpeed = MiniJson.Float(o, "speed", m.HookSpeed);
                m.HookMinRope = MiniJson.Float(o, "minRopeLength", m.HookMinRope);
                m.MaxPickups = MiniJson.Int(o, "maxPickups", m.MaxPickups);
            }
            if ((o = MiniJson.Obj(root, "swing")) != null)
            {
                m.SwingPump = MiniJson.Float(o, "pump", m.SwingPump);
                m.SwingSpeedCap = MiniJson.Float(o, "speedCap", m.SwingSpeedCap);
                m.SwingAbsoluteCap = MiniJson.Float(o, "absoluteSpeedCap", m.SwingAbsoluteCap);
                m.SwingPumpedLeap = MiniJson.Float(o, "pumpedLeapCells", m.SwingPumpedLeap);
            }
            if ((o = MiniJson.Obj(root, "world")) != null)
            {
                m.ViewportWidth = MiniJson.Float(o, "viewportWidth", m.ViewportWidth);
                m.ViewportHeight = MiniJson.Float(o, "viewportHeight", m.ViewportHeight);
                m.KillPlaneBelowViewport = MiniJson.Float(o, "killPlaneBelowViewport", m.KillPlaneBelowViewport);
            }
            // Parsed values are checked before return; a bad file throws FormatException rather
            // than giving half-usable numbers.
            m.Validate();
            return m;
        }

        /// Refuses the numbers that cannot be physics.
        public void Validate()
        {
            if (PlayerWidth <= 0f || PlayerHeight <= 0f)
                throw new FormatException("player size must be positive");
            // RunSpeed may be zero; only gravity and jump velocity must be strictly positive, as
            // JumpHeight and JumpAirTime divide by Gravity.
            if (Gravity <= 0f || JumpVelocity <= 0f || RunSpeed < 0f)
                throw new FormatException("jump velocity and gravity must be positive");
            if (HookBaseLength <= 0f || HookLengthPerPickup < 0f)
                throw new FormatException("hook length must be positive");
            if (MaxPickups < 0) throw new FormatException("maxPickups must be 0 or more");
        }

        /// Render as the nested JSON file; the note comes first after the schema.
        public string ToJson()
        {
            JsonObject root = new JsonObject();
            // Keys are written in insertion order, so schema then note lead the file.
            root.Add("schema", 1);
            root.Add("note", "One shared source for the player's numbers. Units are grid cells (1 cell = 20 px = 1 Unity unit). Read by the level editor's key; the game's GameConfig should read or be checked against it (FIX-022, Q72). Base numbers only: jump height, hang time and jump length are worked out from them. Sources: MECHANICS_SPEC 2.1, 2.2, 3.1, 12; GameConfig defaults.");
            root.Add("player", new JsonObject().Add("width", PlayerWidth).Add("height", PlayerHeight));
            root.Add("run", new JsonObject().Add("speed", RunSpeed));
            root.Add("jump", new JsonObject().Add("velocity", JumpVelocity).Add("gravity", Gravity)
                .Add("maxFallSpeed", MaxFallSpeed));
            root.Add("hook", new JsonObject().Add("baseLength", HookBaseLength)
                .Add("lengthPerPickup", HookLengthPerPickup).Add("speed", HookSpeed).Add("minRopeLength", HookMinRope)
                .Add("maxPickups", MaxPickups));
            root.Add("swing", new JsonObject().Add("pump", SwingPump).Add("speedCap", SwingSpeedCap)
                .Add("absoluteSpeedCap", SwingAbsoluteCap).Add("pumpedLeapCells", SwingPumpedLeap)
                .Add("pumpedLeapNote", "About 21 cells at speedCap 20, from the GameConfig tooltip. An estimate: re-measure in play before relying on it."));
            root.Add("world", new JsonObject().Add("viewportWidth", ViewportWidth)
                .Add("viewportHeight", ViewportHeight).Add("killPlaneBelowViewport", KillPlaneBelowViewport));
            return MiniJson.Write(root, true);
        }
    }
}
