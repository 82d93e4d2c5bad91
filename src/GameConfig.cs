/*
 * Holds only plain fields with default values, grouped under inspector headers. An asset made from
 * the Create menu can change them, and GameManager makes an instance with these defaults when none
 * is assigned. The three boss arrays hold four entries each, one per burst or phase.
 */
using UnityEngine;

namespace Maui
{
    /// <summary>
    /// The game's tunables, one shared instance handed to the player, hook, camera, boss, entry beat
    /// and level loader. Units are cells (1 cell = 1 world unit) and seconds; the player and hook
    /// defaults are PlayerMetrics' numbers (Resources/Config/player_metrics.json).
    /// </summary>
    [CreateAssetMenu(menuName = "Maui/Game Config")]
    public class GameConfig : ScriptableObject
    {
        /// <summary>
        /// At 48 pixels per unit the 1920×1080 screen is 40 by 22.5 cells, so these two defaults
        /// keep its 16:9 shape.
        /// </summary>
        [Header("World")]
        [Tooltip("Visible width in cells; also the boss arena's width and the default arena trigger (the last screen).")]
        public float viewportWidth = 40f;
        [Tooltip("Visible height in cells: 1080 px at 48 PPU = 22.5 u.")]
        public float viewportHeight = 22.5f;
        [Tooltip("How far below the camera floor a falling body dies, unless the level sets groundRow.")]
        public float killPlaneBelowViewport = 4f;
        /// <summary>
        /// 0.5 makes the pick-up box half a cell wide and half a cell high.
        /// </summary>
        [Tooltip("Pick-up box side as a fraction of its cell.")]
        public float powerupSize = 0.5f;

        /// <summary>
        /// In cells, 1.9 wide and 2.6 tall; GameManager scales the player's quad to this size.
        /// </summary>
        [Header("Player")]
        public Vector2 playerSize = new Vector2(1.9f, 2.6f);
        public float moveSpeed = 10f;
        public float jumpVelocity = 26f;
        public float gravity = 40f;
        public float maxFallSpeed = 35f;
        public float walkFrameTime = 0.12f;
        [Tooltip("When horizontal speed is kept in the air: after a hook release (AfterRelease), always, or never (Prototype).")]
        public AirMomentum airMomentum = AirMomentum.AfterRelease;

        [Header("Swing")]
        public float hookSwingPump = 13f;
        [Tooltip("Soft cap: pumping stops adding speed above this (about 21 cells of pumped leap at 20).")]
        public float hookSwingMaxSpeed = 20f;
        [Tooltip("Hard cap on hooked speed when the cap mode is not Absolute.")]
        public float hookSwingAbsoluteMaxSpeed = 60f;
        [Tooltip("Absolute: hookSwingMaxSpeed caps every frame. Otherwise pumping stops at hookSwingMaxSpeed and hookSwingAbsoluteMaxSpeed is the hard cap.")]
        public HookSwingCapMode hookSwingCapMode = HookSwingCapMode.PumpOnly;
        [Tooltip("Drop the rope when the player lands while latched (this also rules out the ground slide).")]
        public bool hookRetractOnLanding;

        [Header("Hook")]
        public float hookBaseLength = 13f;
        /// <summary>
        /// With the 13-cell base, each pick-up adds 1.3 cells, so three pick-ups give a 16.9-cell
        /// rope.
        /// </summary>
        [Tooltip("Rope length added per hookLength pick-up, as a share of the base length.")]
        public float hookLengthPerStar = 0.1f;
        public float hookSpeed = 45f;
        public float hookMinLength = 2f;
        public bool grapplesAreHookable = true;
        [Tooltip("Cooldown after a miss or a cancelled flight.")]
        public float hookCooldownMiss = 0.3f;
        [Tooltip("Short cooldown after letting go of a latched rope.")]
        public float hookCooldownRelease = 0.1f;
        [Tooltip("A jump held from before the latch must be let go before it can release the rope.")]
        public bool hookReleaseRequiresFreshPress = true;
        [Tooltip("Holding jump while latched reels in; a tap releases.")]
        public bool hookHoldReelsIn = true;
        /// <summary>
        /// A jump held longer than 0.2 s reels in at hookReelSpeed, 15 cells per second; a shorter
        /// press counts as a tap and releases.
        /// </summary>
        [Tooltip("Seconds a jump press must be held before it counts as a reel rather than a tap.")]
        public float hookTapThreshold = 0.2f;
        public float hookReelSpeed = 15f;
        public float hookReelOutSpeed = 10f;
        [Tooltip("How far past the rope's reach the body may be carried before the rope drops.")]
        public float hookOvershootSlack = 1.5f;
        [Tooltip("A taut rope on the ground slides the body along the floor.")]
        public bool hookGroundSlide = true;
        [Tooltip("Airborne swing damping per second; 0 = off.")]
        public float hookSwingDamping;

        [Header("Camera")]
        public float cameraDeadZoneY = 2.5f;
        /// <summary>
        /// At 0.35 of the 40-cell view, the player sits 14 cells from the left edge, leaving 26
        /// cells ahead.
        /// </summary>
        [Tooltip("Where the player sits across the view, from its left edge, as a share of viewportWidth.")]
        public float cameraLeadFraction = 0.35f;

        [Header("Boss")]
        public int bossHp = 10;
        /// <summary>
        /// With bossHp 10, bursts fire as HP falls to 7, 4 and 1, and the burst at 0 ends the
        /// fight. The charge time at the same index applies, so the burst at HP 4 charges for 2.2
        /// s.
        /// </summary>
        [Tooltip("HP at which bursts 1-4 fire, descending; the 4th ends the fight.")]
        public int[] raBurstHpThresholds = { 7, 4, 1, 0 };
        [Tooltip("Charge time before each of bursts 1-4.")]
        public float[] raBurstChargeTimes = { 2.5f, 2.2f, 2f, 2f };
        public float raBurstAoeTime = 1.2f;
        [Tooltip("Pause after the final burst before the boss counts as defeated.")]
        public float raBurstFinalWait = 2f;
        public RaBurstSafety raBurstSafety = RaBurstSafety.LineOfSight;
        [Tooltip("Share of the boss-to-player rays that must be blocked to be in shadow; 0 = always safe.")]
        public float lineOfSightHiddenFraction = 0.5f;
        [Tooltip("Highest cover above the head that still shelters; 0 = unlimited.")]
        public float underPlatformMaxOverhead;
        public Vector2 bossSize = new Vector2(5f, 5f);
        public float bossArenaMargin = 1.5f;
        /// <summary>
        /// 0.1 of the 22.5-cell view height puts the boss 2.25 cells below the view top.
        /// </summary>
        [Tooltip("Hover height below the view top, as a share of viewportHeight.")]
        public float bossHoverFraction = 0.1f;
        public float bossChargeHoverFraction = 0.2f;
        public float bossBobFraction = 0.02f;
        /// <summary>
        /// With the default 0.5, one full bob takes 2π × 0.5, about 3.14 s.
        /// </summary>
        [Tooltip("Bob time scale: the bob is sin(t / period), so keep it above 0.")]
        public float bossBobPeriod = 0.5f;
        public float bossBaseSpeed = 4f;
        /// <summary>
        /// Multiplies bossBaseSpeed: 4 cells per second becomes 5.2 in phase 2 and 8 in phase 4.
        /// </summary>
        [Tooltip("Patrol speed multiplier for phases 1-4.")]
        public float[] bossPhaseSpeedMult = { 1f, 1.3f, 1.6f, 2f };
        public float bossChargeSpeed = 2f;
        public float bossHitFlashTime = 0.15f;
        [Tooltip("Warning time when the boss starts without an entry beat.")]
        public float bossUnlockWarningTime = 2f;

        [Header("Entry beat")]
        public float entryDefaultDiveTime = 1.5f;
        /// <summary>
        /// At 0.75, a boss that starts 20 cells from the player ends its dive 15 cells along, 5
        /// cells short.
        /// </summary>
        [Tooltip("How far along the default dive goes toward the player (1 = all the way).")]
        public float entryDefaultDiveFraction = 0.75f;
        public float entryDefaultClimbTime = 1.2f;
        public float entryDefaultFloatTime = 1.5f;
        [Tooltip("Least time a fully shown dialogue line stays before a tap closes it.")]
        public float dialogueCloseDelay = 0.5f;
        /// <summary>
        /// At 30 characters per second, a 60-character line is fully shown after 2 s, and a tap can
        /// close it from 2.5 s.
        /// </summary>
        public float dialogueCharsPerSecond = 30f;
    }
}
