/*
 * Plays the game end to end through a host that steps frames, holds keys, clicks menu entries and
 * records log lines, then checks GameManager's phase, the player, the hook, the boss and the
 * loaded geometry. Helpers build level JSON, write it to the custom levels folder and start it
 * from the menu. Others aim the hook by projecting a world point to the screen, hold keys for a
 * set number of frames, and poll a condition frame by frame until a limit. Each test boots afresh,
 * and tests that tune config values change them on the GameManager before the level starts.
 */
using System;
using System.IO;
using System.Linq;
using Maui.LevelEditor;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Maui.Tests
{
    /// <summary>The game jobs G1–G16 and E17, played through GameManager as the Game scene holds it.</summary>
    public class GameTests
    {
        /// <summary>
        /// With debug set, the menu offers Level Select and traces are written, as G9 and G16
        /// expect.
        /// </summary>
        static void Boot(bool debug = false) => World.StartGame(debug);

        /// <summary>
        /// Each of these looks the object up on every read instead of keeping it, so after a reload
        /// or scene change it finds the current one; once the editor takes over, Gm can be null, as
        /// E17 asserts.
        /// </summary>
        static GameManager Gm => Object.FindFirstObjectByType<GameManager>();
        static PlayerController Player => Object.FindFirstObjectByType<PlayerController>();
        static GrapplingHook Hook => Object.FindFirstObjectByType<GrapplingHook>();
        /// <summary>
        /// The boss is reached through the hook's own reference, so reading it needs a hook in the
        /// scene.
        /// </summary>
        static SunBoss Boss => Hook.boss;
        static LevelGeometry Geo => Object.FindFirstObjectByType<LevelLoader>().Geometry;
        static GameManager.Phase Phase => Gm.CurrentPhase;
        /// <summary>
        /// Counts lines that contain the text anywhere, so "Died" matches both "Died: Hazard" and
        /// "Died: Fell"; callers compare against an exact count taken after a known number of
        /// events.
        /// </summary>
        static int Logged(string s) => UnityHost.Log.Count(l => l.Contains(s));

        // A strip of ground on row 20 (top at y = -20) with the start standing on it at cell (2, 19).
        static string Level(string more = "", int w = 200, string terrain = null, int startX = 2, int startY = 19) =>
            "{\"name\":\"Test\",\"gridW\":" + w + ",\"gridH\":22,\"start\":{\"x\":" + startX + ",\"y\":" + startY + "},\"terrain\":["
            + (terrain ?? "{\"x\":0,\"y\":20,\"len\":" + w + "}") + "]" + more + "}";

        // An arena from column 20 to the end of a 60-wide level, a shelter roof over its right end
        // and a short entry with one dialogue line.
        static string ArenaLevel(string more = "", string top = "") => Level(",\"platforms\":[{\"x\":36,\"y\":14,\"len\":24}]"
            + ",\"bossArena\":{\"x\":20,\"y\":0,\"w\":40,\"h\":22,\"entrySequence\":{\"steps\":[{\"duration\":0.2,"
            + "\"start\":{\"anchor\":\"view\",\"offset\":{\"x\":0.5,\"y\":1.2}}}],"
            + "\"dialogue\":{\"lines\":[{\"te\":\"Kia ora\",\"en\":\"Hello\"}]}}" + more + "}" + top, 60);

        /// <summary>Plays a level from the custom levels folder through the menu.</summary>
        static void Play(string json, string file = "t")
        {
            // Creating the folder does nothing if it already exists, and it is needed before the
            // first write after a fresh boot.
            Directory.CreateDirectory(World.CustomLevels);
            File.WriteAllText(Path.Combine(World.CustomLevels, file + ".json"), json);
            // The list is opened only after the file is written so that the new file is in it; the
            // entry is labelled with the file name without ".json", which is why the best time is
            // kept under "t.json".
            World.Click("Custom Levels");
            World.Click(file);
        }

        /// <summary>
        /// The z value of the projected point is ignored by the callers, which pass only x and y to
        /// the pointer.
        /// </summary>
        static Vector3 Screen(Vector2 world) => Object.FindFirstObjectByType<CameraController>().Cam.WorldToScreenPoint(world);

        /// <summary>A left click at the screen point over <paramref name="world"/>.</summary>
        static void FireAt(Vector2 world)
        {
            var s = Screen(world);
            UnityHost.Pointer(s.x, s.y);
            // The press and the release come one frame apart, so the game sees the button go down
            // in one frame and come up in the next.
            UnityHost.MouseButton(0, true);
            UnityHost.Frames(1);
            UnityHost.MouseButton(0, false);
        }

        static void Hold(KeyCode k, int frames)
        {
            // Keeps the key down for the given number of frames, then steps one more frame after
            // the release so that the game has handled it before the caller reads any state.
            UnityHost.Hold(k);
            UnityHost.Frames(frames);
            UnityHost.Release(k);
            UnityHost.Frames(1);
        }

        static void Until(Func<bool> done, int frames = 1200, Action each = null)
        {
            // The each action runs before every step. The condition is checked again after the
            // loop, so a condition that first holds on the last frame still passes.
            for (int i = 0; i < frames && !done(); i++) { each?.Invoke(); UnityHost.Frames(1); }
            // The failure message gives the phase, the player's position and the last eight log
            // lines; Math.Max stops Skip from getting a negative count when the log is shorter.
            Assert.True(done(), $"timed out: {Phase}, player at {Player.Body.x:0.0},{Player.Body.y:0.0}\n"
                + string.Join("\n", UnityHost.Log.Skip(Math.Max(0, UnityHost.Log.Count - 8))));
        }

        /// <summary>Runs the arena entry to the fight, tapping the dialogue on.</summary>
        static void ToFight()
        {
            // n counts only frames spent in Entry, and Space goes down on every twentieth one (the
            // 20th, 40th and so on), which leaves the entry time to run between presses.
            int n = 0;
            Until(() => Phase == GameManager.Phase.Fight, 1200,
                () => { if (Phase == GameManager.Phase.Entry && ++n % 20 == 0) UnityHost.Press(KeyCode.Space); });
        }

        /// <summary>Fires at the boss until its HP is down to <paramref name="hp"/>, letting go of
        /// any rope that caught on the way.</summary>
        static void HitBoss(int hp) => Until(() => Boss.Hp <= hp, 900, () =>
        {
            // A latched rope is let go with Space first, so the hook is free to fire again. A shot
            // is made only when the hook is idle, its cooldown has run out and the boss can be
            // targeted, and it aims at the centre of the boss's bounds.
            if (Hook.State == GrapplingHook.HookState.Latched) UnityHost.Press(KeyCode.Space);
            else if (Hook.State == GrapplingHook.HookState.Idle && Hook.Cooldown <= 0f && Boss.IsTargetable) FireAt(Boss.Bounds.Center);
        });

        /// <summary>
        /// Level names are taken in ordinal file-name order, which is the order Start Game plays
        /// the levels and the order Level Select numbers them from 1.
        /// </summary>
        static string[] Shipped => Directory.GetFiles(Path.Combine(World.Root, "Assets/Resources/AlphaLevels"), "*.json")
            .OrderBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.Ordinal)
            .Select(f => LevelData.FromJson(File.ReadAllText(f)).name).ToArray();

        [Fact]
        public void G1_BootShowsTheMenu()
        {
            Boot();
            // Each entry's own text is the failure message, so a missing entry names itself.
            foreach (var t in new[] { "Start Game", "Custom Levels", "How to send levels", "Vocabulary", "Level Editor", "Settings", "Exit Game" })
                Assert.True(World.Shows(t), t);
            Assert.Equal(GameManager.Phase.Menu, Phase);
            // Settings and Vocabulary are listed, but the host's click on them is expected to
            // report false.
            Assert.False(UnityHost.Click("Settings"));
            Assert.False(UnityHost.Click("Vocabulary"));
        }

        [Fact]
        public void G2_StartGamePlaysTheFirstShippedLevel()
        {
            Boot();
            World.Click("Start Game");
            Assert.Equal(GameManager.Phase.Playing, Phase);
            Assert.False(World.Shows("Exit Game"));
            // Start Game loads the first shipped level in file-name order.
            Assert.Equal(Shipped[0], Geo.Name);
            Assert.Equal(Geo.StartBodyPos.x, Player.Body.x, 2);
        }

        [Fact]
        public void G3_RunJumpAndDieBackToTheStart()
        {
            Boot();
            // A gap at columns 2-5 left of the start (10), a hazard at 20.
            Play(Level(",\"hazards\":[{\"x\":20,\"y\":19,\"len\":1}]", 200,
                "{\"x\":0,\"y\":20,\"len\":2},{\"x\":6,\"y\":20,\"len\":194}", 10));
            var p = Player;
            // The start is at column 10, with ground at columns 0–1 and 6–199, a gap at columns
            // 2–5 and a hazard at column 20. Thirty frames of running right must carry the player
            // 4 to 6 units.
            Hold(KeyCode.D, 30);
            Assert.InRange(p.Body.x, 14f, 16f);
            UnityHost.Press(KeyCode.Space);
            UnityHost.Frames(15);
            // The ground top is at y = -20, so being above -16 after 15 frames shows that the jump
            // left the ground.
            Assert.True(p.Body.y > -16f);
            Until(() => p.OnGround);
            UnityHost.Hold(KeyCode.RightArrow);
            // Running right reaches the hazard at column 20, and the death puts the player back at
            // the start x of 10.
            Until(() => Logged("Died: Hazard") == 1);
            UnityHost.Release(KeyCode.RightArrow);
            Assert.Equal(10f, p.Body.x, 2);
            UnityHost.Hold(KeyCode.A);
            // Running left drops the player into the gap at columns 2–5, which is logged as a fall
            // and also returns them to x = 10 without leaving Playing.
            Until(() => Logged("Died: Fell") == 1);
            UnityHost.Release(KeyCode.A);
            Assert.Equal(10f, p.Body.x, 2);
            Assert.Equal(GameManager.Phase.Playing, Phase);
        }

        [Fact]
        public void G4_HookLatchesReelsReleasesAndSealedStopsIt()
        {
            Boot();
            // A post under a sealed platform, a solid one above that.
            Play(Level(",\"grapples\":[{\"x\":8,\"y\":12}],\"platforms\":[{\"x\":0,\"y\":10,\"len\":30,\"sealed\":true},{\"x\":0,\"y\":5,\"len\":30}]"));
            var h = Hook;
            // The grapple post is at cell (8, 12), and rows map to negative world y, so (8.1,
            // -12.5) lies inside that cell.
            FireAt(new Vector2(8.1f, -12.5f));
            Until(() => h.State == GrapplingHook.HookState.Latched, 30);
            float rope = h.RopeLength;
            // Holding Space while latched reels the rope in. It must get more than 2 units shorter
            // while the hook stays latched.
            Hold(KeyCode.Space, 40);
            Assert.True(h.RopeLength < rope - 2f, "reeled in");
            Assert.Equal(GrapplingHook.HookState.Latched, h.State);
            // A single press lets go, and two frames later the hook is idle.
            UnityHost.Press(KeyCode.Space);
            UnityHost.Frames(2);
            Assert.Equal(GrapplingHook.HookState.Idle, h.State);
            Until(() => Player.OnGround, 120);
            UnityHost.Frames(30);
            // Up at the solid platform: the sealed one under it stops the shot.
            FireAt(Player.Center + new Vector2(-1f, 6f));
            UnityHost.Frames(30);
            Assert.Equal(GrapplingHook.HookState.Idle, h.State);
            Assert.InRange(h.Tip.y, -11.1f, -10.9f);
            // A shot straight up along a box's left edge only grazes it: a miss, not a hit behind the tip.
            Assert.False(new Box(0f, 0f, 2f, 2f).SegmentHit(new Vector2(0f, 1f), new Vector2(0f, 3f), out _));
        }

        [Fact]
        public void G5_MoverCarriesPickupsLengthenTheRopeAndGrantHookBreak()
        {
            Boot();
            // The start stands on a mover that carries the player over two pick-ups, under a breakable roof.
            Play(Level(",\"movers\":[{\"x\":1,\"y\":17,\"len\":4,\"axis\":\"h\",\"range\":10,\"speed\":4},{\"x\":20,\"y\":12,\"len\":3,\"range\":0}]"
                + ",\"powerups\":[{\"x\":8,\"y\":16,\"item\":\"aho\"},{\"x\":10,\"y\":16,\"item\":\"matau\"}]"
                + ",\"items\":[{\"id\":\"aho\",\"effect\":\"hookLength\"},{\"id\":\"matau\",\"effect\":\"hookBreak\"}]"
                + ",\"breakables\":[{\"x\":0,\"y\":8,\"len\":30,\"hits\":1}]", startY: 16));
            float x0 = Player.Body.x, len0 = Hook.MaxLength;
            // The start (2, 16) stands on a mover with a horizontal range of 10. After 150 frames
            // the player must have been carried 9 to 11 units, passing the pick-ups at columns 8
            // and 10.
            UnityHost.Frames(150);
            Assert.InRange(Player.Body.x - x0, 9f, 11f);
            // The mover with no range stands still where it was placed.
            Assert.Equal(Geo.Movers[1].Start.x, Geo.Movers[1].Current.x);
            // The hookLength pick-up makes the maximum length 1.1 times what it was, so 20 would
            // become 22.
            Assert.Equal(len0 * 1.1f, Hook.MaxLength, 3);
            // The hookBreak grant is written to profile.json, so it is kept beyond the running
            // level.
            Assert.Contains("hookBreak", File.ReadAllText(Path.Combine(World.Data, "profile.json")));
            // The shot goes 5 units up into the breakable roof on row 8, which takes one hit. The
            // roof breaks and the hook goes back to idle instead of latching.
            FireAt(Player.Center + new Vector2(0f, 5f));
            UnityHost.Frames(20);
            Assert.True(Geo.Breakables[0].Broken);
            Assert.Equal(GrapplingHook.HookState.Idle, Hook.State);
        }

        [Fact]
        public void G6_ArenaCutSceneEntryAndFightToDefeat()
        {
            Boot();
            // The boss has 2 HP, the rope is long enough to reach it, and each burst charge lasts
            // 3 seconds, which leaves time to run for shelter.
            var c = Gm.config;
            c.bossHp = 2;
            c.hookBaseLength = 30f;
            c.raBurstChargeTimes = new[] { 3f, 3f, 3f, 3f };
            Play(ArenaLevel());
            UnityHost.Hold(KeyCode.D);
            Until(() => Phase == GameManager.Phase.Arena);
            UnityHost.Release(KeyCode.D);
            var cam = Object.FindFirstObjectByType<CameraController>();
            // Within 10 frames of entering the arena, the camera's left edge must move right.
            float left = cam.LeftX;
            UnityHost.Frames(10);
            Assert.True(cam.LeftX > left, "the camera scrolls to the arena");
            Until(() => World.Shows("Kia ora"));
            // After one press the game is still in Entry 40 frames later; the second press ends
            // the entry and starts the fight.
            UnityHost.Press(KeyCode.Space);
            UnityHost.Frames(40);
            Assert.Equal(GameManager.Phase.Entry, Phase);
            UnityHost.Press(KeyCode.Space);
            UnityHost.Frames(2);
            Assert.Equal(GameManager.Phase.Fight, Phase);
            // There are two rounds, at HP 1 and then HP 0. Each hit sends the boss into Charging,
            // and the player runs right under the roof platform over columns 36–59 on row 14 until
            // the burst is over. The player runs back left before every round except the last.
            for (int hp = 1; hp >= 0; hp--)
            {
                HitBoss(hp);
                Assert.Equal(SunBoss.BossState.Charging, Boss.State);
                Hold(KeyCode.D, 150);   // into the shelter before the burst
                Until(() => Boss.State != SunBoss.BossState.Aoe && Boss.State != SunBoss.BossState.Charging, 400);
                if (hp > 0) Hold(KeyCode.A, 150);
            }
            // Defeating the boss returns the game to the menu with no deaths and one completion
            // logged.
            Until(() => Phase == GameManager.Phase.Menu, 300);
            Assert.Equal(0, Logged("Died"));
            Assert.Equal(1, Logged("Level complete: Test"));
            // A custom level's best time is kept under its file name, not its level name.
            string times = File.ReadAllText(Path.Combine(World.CustomLevels, "_best_times.json"));
            Assert.Contains("\"t.json\"", times);
            Assert.DoesNotContain("\"Test\"", times);
        }

        [Fact]
        public void G7_LevelCompleteGoesToTheNextLevelThenTheMenuAndKeepsTheTime()
        {
            Boot();
            var c = Gm.config;
            c.bossHp = 1;
            // Very short charge, AoE and wait times, a 60-unit rope and 1 HP let each shipped
            // level finish with one hit.
            c.raBurstChargeTimes = new[] { 0.1f, 0.1f, 0.1f, 0.1f };
            c.raBurstAoeTime = c.raBurstFinalWait = 0.1f;
            c.hookBaseLength = 60f;
            c.lineOfSightHiddenFraction = 0f;   // every spot is shelter
            World.Click("Start Game");
            var names = Shipped;
            // Each completion loads the next shipped level, so every pass of the loop checks the
            // name of the level that is now loaded.
            for (int i = 0; i < names.Length; i++)
            {
                Assert.Equal(names[i], Geo.Name);
                // On the arena floor, then through the entry, and one hit ends the fight.
                float x = Geo.BossTriggerX + 1f;
                // The player is placed 1 unit past the boss trigger, standing on the highest solid
                // top that covers that x. Max throws if no solid covers it, so every shipped level
                // needs ground there.
                Player.RestoreAt(new Vector2(x, Geo.Solids.Where(b => b.x <= x && b.Right > x).Max(b => b.Top)));
                ToFight();
                HitBoss(0);
                Until(() => Logged("Level complete: " + names[i]) == 1, 300);
            }
            // After the last level the game goes back to the menu.
            UnityHost.Frames(2);
            Assert.Equal(GameManager.Phase.Menu, Phase);
            Assert.True(World.Shows("Start Game"));
            // A shipped level's best time is kept under its level name, whereas a custom level's
            // time is kept under its file name.
            Assert.Contains("\"" + names[0] + "\"", File.ReadAllText(Path.Combine(World.CustomLevels, "_best_times.json")));
        }

        [Fact]
        public void G8_EscapeFreezesTheLevelUnderTheMenu()
        {
            Boot();
            Play(Level());
            Hold(KeyCode.D, 10);
            // Escape in the middle of a run opens the menu.
            UnityHost.Press(KeyCode.Escape);
            UnityHost.Frames(2);
            Assert.Equal(GameManager.Phase.Menu, Phase);
            Assert.True(World.Shows("Start Game"));
            var at = Player.Body;
            // With the menu open, 30 frames of D must not move the player at all.
            Hold(KeyCode.D, 30);
            Assert.Equal(at.x, Player.Body.x);
            // LevelRoot stays in the scene, so the level is kept frozen under the menu and not
            // unloaded.
            Assert.Contains(UnityHost.Objects(), o => o.StartsWith("LevelRoot"));
        }

        [Fact]
        public void EscapeDuringTheEntryDialogueHidesItWithTheLevel()
        {
            Boot();
            Play(ArenaLevel());
            UnityHost.Hold(KeyCode.D);
            Until(() => World.Shows("Kia ora"));
            UnityHost.Release(KeyCode.D);
            // The dialogue is open when Escape is pressed, and it must be hidden along with the
            // level.
            UnityHost.Press(KeyCode.Escape);
            UnityHost.Frames(2);
            Assert.True(World.Shows("Start Game"));
            Assert.False(World.Shows("Kia ora"));
        }

        [Fact]
        public void G9_LevelSelectInDebugModeStartsEachLevel()
        {
            Boot(debug: true);
            World.Click("Level Select");
            var names = Shipped;
            // Entries are numbered from 1 in shipped order, in the form "1. Name".
            for (int i = 0; i < names.Length; i++) Assert.True(World.Shows($"{i + 1}. {names[i]}"));
            World.Click($"2. {names[1]}");
            Assert.Equal(GameManager.Phase.Playing, Phase);
            Assert.Equal(names[1], Geo.Name);
        }

        [Fact]
        public void G10_CustomLevelsListPlayAndBrokenFile()
        {
            Boot();
            World.Click("Custom Levels");
            // An empty folder shows a message instead of a list.
            Assert.True(World.Shows("No custom levels yet."));
            World.Click("Close");
            File.WriteAllText(Path.Combine(World.CustomLevels, "good.json"), Level());
            // This file has no terrain or platforms, so loading it fails with the message checked
            // below.
            File.WriteAllText(Path.Combine(World.CustomLevels, "broken.json"), "{\"name\":\"x\"}");
            // Files whose names start with an underscore and report files are left out of the
            // list.
            File.WriteAllText(Path.Combine(World.CustomLevels, "_playtest.json"), Level());
            File.WriteAllText(Path.Combine(World.CustomLevels, "Report_1.json"), "{}");
            World.Click("Custom Levels");
            Assert.True(World.Shows("good") && World.Shows("broken"));
            Assert.False(World.Shows("_playtest") || World.Shows("Report_1"));
            World.Click("broken");
            Assert.True(World.Shows("Could not load that level: Level has no terrain or platforms."));
            // A failed load keeps the game in the menu.
            Assert.Equal(GameManager.Phase.Menu, Phase);
            World.Click("good");
            Assert.Equal(GameManager.Phase.Playing, Phase);
            // The reporter records the file that is being played.
            Assert.Equal("good.json", AlphaReporter.CustomLevelFile);
        }

        [Fact]
        public void G11_HowToSendLevels()
        {
            Boot();
            World.Click("How to send levels");
            Assert.True(World.Shows("Email the zip to") && World.Shows("Press F9 at any time"));
            // Back slashes in the shown folder path are turned into forward slashes.
            Assert.True(World.Shows("Folder: " + World.CustomLevels.Replace('\\', '/')));
            Assert.True(World.Shows("Open levels folder"));
            World.Click("Copy email address");
            // The copy button places the address on the system clipboard.
            Assert.Equal("levels@game.example", GUIUtility.systemCopyBuffer);
            World.Click("Close");
            Assert.False(World.Shows("Copy email address"));
        }

        [Fact]
        public void G12_ExitGameQuits()
        {
            Boot();
            World.Click("Exit Game");
            Assert.True(UnityHost.QuitRequested);
        }

        [Fact]
        public void G13_F9PausesAndSavesAReport()
        {
            Boot();
            Play(Level());
            UnityHost.Press(KeyCode.F9);
            UnityHost.Frames(2);
            // F9 pauses the game by setting the time scale to 0, and holding a movement key then
            // does not move the player.
            Assert.Equal(0f, Time.timeScale);
            float x = Player.Body.x;
            Hold(KeyCode.RightArrow, 20);
            Assert.Equal(x, Player.Body.x);
            // Typed and sent within one frame, as the host's example script does.
            UnityHost.Type("the hook went through a wall");
            // Return sends the report, which sets the time scale back to 1 and writes one Report_
            // file containing the typed text to the custom levels folder.
            UnityHost.Press(KeyCode.Return);
            UnityHost.Frames(2);
            Assert.Equal(1f, Time.timeScale);
            var report = Assert.Single(Directory.GetFiles(World.CustomLevels, "Report_*.json"));
            Assert.Contains("the hook went through a wall", File.ReadAllText(report));
            Assert.Equal(GameManager.Phase.Playing, Phase);
        }

        [Fact]
        public void EscapeClosingTheF9ReportAfterTheEditorKeepsTheLevelPlaying()
        {
            // Back from the editor, the reporter ticks before the new GameManager.
            Boot();
            // The editor is entered and left before the level starts, so that closing the report
            // with Escape is tested after the editor round trip.
            World.Click("Level Editor");
            World.Click("MENU");
            Play(Level());
            UnityHost.Press(KeyCode.F9);
            UnityHost.Frames(2);
            UnityHost.Press(KeyCode.Escape);
            UnityHost.Frames(2);
            // Escape closes the report without opening the menu: time runs again and the level
            // keeps playing.
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(GameManager.Phase.Playing, Phase);
        }

        [Fact]
        public void G14_TouchMovesAndFires()
        {
            Boot();
            Play(Level(",\"platforms\":[{\"x\":0,\"y\":8,\"len\":30}]"));
            float x0 = Player.Body.x;
            // The d-pad's right side (its centre is 10 %, 13.3 % of the screen).
            UnityHost.Touch(1, 292f, 144f, TouchPhase.Began);
            // A held touch is reported as Stationary on each of 20 frames, and the player must
            // move more than 2 units right.
            for (int i = 0; i < 20; i++)
            {
                UnityHost.Frames(1);
                UnityHost.Touch(1, 292f, 144f, TouchPhase.Stationary);
            }
            UnityHost.Touch(1, 292f, 144f, TouchPhase.Ended);
            UnityHost.Frames(1);
            Assert.True(Player.Body.x > x0 + 2f);
            // Drag the dial a little, then flick up and let go in the same frame: the hook fires up
            // and latches on the platform.
            UnityHost.Touch(2, 1728f, 144f, TouchPhase.Began);
            UnityHost.Frames(1);
            UnityHost.Touch(2, 1728f, 150f, TouchPhase.Moved);
            UnityHost.Frames(1);
            UnityHost.Touch(2, 1728f, 344f, TouchPhase.Ended);
            UnityHost.Frames(1);
            Until(() => Hook.State == GrapplingHook.HookState.Latched, 30);
        }

        [Fact]
        public void G15_MusicPlaysAndStopsAtTheArena()
        {
            Boot();
            Play(ArenaLevel("", ",\"music\":{\"intro\":\"Music/alpha_intro\",\"loop\":\"Music/alpha_loop\",\"stopAtArena\":true}"));
            // MusicDirector's first source plays the intro; the loop is scheduled after it.
            var intro = Object.FindFirstObjectByType<MusicDirector>().GetComponent<AudioSource>();
            // At the start, the first audio source plays the intro clip named in the level.
            Assert.True(intro.isPlaying);
            Assert.Equal("alpha_intro", intro.clip.name);
            UnityHost.Hold(KeyCode.D);
            Until(() => Phase == GameManager.Phase.Arena);
            UnityHost.Release(KeyCode.D);
            // With stopAtArena set, the intro is no longer playing 70 frames after the arena is
            // reached.
            UnityHost.Frames(70);
            Assert.False(intro.isPlaying);
        }

        [Fact]
        public void G16_DebugTraceOnATeleportAndOnF8()
        {
            Boot(debug: true);
            // A comma decimal separator must not split the trace's columns.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // The German culture writes decimals with a comma, which would add fields to each row
            // if numbers were formatted with the current culture.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            // Spawning at the start is a teleport-sized jump from where the player stood.
            Play(Level());
            string dir = Path.Combine(World.Data, "HookDebugLogs");
            UnityHost.Frames(35);
            // The culture is set back before the assertions, so a failing check does not leave it
            // changed for later tests.
            System.Globalization.CultureInfo.CurrentCulture = culture;
            // There must be exactly one trace file, and every one of its lines must have 15
            // comma-separated fields.
            Assert.All(File.ReadAllLines(Assert.Single(Directory.GetFiles(dir, "trace_*.csv"))), l => Assert.Equal(15, l.Split(',').Length));
            int written = Logged("Trace written");
            // F8 writes one more trace on demand.
            UnityHost.Press(KeyCode.F8);
            UnityHost.Frames(2);
            Assert.Equal(written + 1, Logged("Trace written"));
        }

        [Fact]
        public void E17_PlayTestFromTheEditorAndBack()
        {
            Boot();
            World.Click("Level Editor");
            // The shipped shore level is placed on the clipboard and loaded through the editor's
            // paste path.
            GUIUtility.systemCopyBuffer = File.ReadAllText(Path.Combine(World.Root, "Assets/Resources/AlphaLevels/01_shore.json"));
            World.Click("LOAD");
            World.Click("Paste from clipboard");
            World.Click("LOAD JSON");
            World.Click("▶ PLAY");
            Assert.Equal(GameManager.Phase.Playing, Phase);
            Assert.Equal("Shore", Geo.Name);
            Assert.False(World.Shows("Start Game"));
            // Escape during a play test returns to the editor. The GameManager is gone, the editor
            // still holds Shore, and no play test is left pending.
            UnityHost.Press(KeyCode.Escape);
            UnityHost.Frames(3);
            Assert.Null(Object.FindFirstObjectByType<GameManager>());
            Assert.Equal("Shore", Object.FindFirstObjectByType<EditorSession>().Level.Name);
            Assert.False(PlaytestBridge.HasPending);
        }

        [Fact]
        public void RestartPointResumesTheFightWhereItWas()
        {
            Boot();
            // A hazard at column 30 is added inside the arena, and a restart point is set for the
            // end of the entry.
            Play(ArenaLevel(",\"restartPoints\":[{\"id\":\"fight\",\"when\":\"entryEnd\"}]").Replace("\"platforms\"",
                "\"hazards\":[{\"x\":30,\"y\":19,\"len\":1}],\"platforms\""));
            UnityHost.Hold(KeyCode.D);
            Until(() => Phase != GameManager.Phase.Playing);
            UnityHost.Release(KeyCode.D);
            ToFight();
            // The player's x at the start of the fight is where the restart point puts them back.
            float x = Player.Body.x;
            UnityHost.Hold(KeyCode.D);
            Until(() => Logged("Died: Hazard") == 1);
            UnityHost.Release(KeyCode.D);
            // Dying to the hazard resumes at that x, still in Fight and with the boss still
            // active.
            Assert.Equal(x, Player.Body.x, 2);
            Assert.Equal(GameManager.Phase.Fight, Phase);
            Assert.True(Boss.IsActive);
        }

        [Fact]
        public void AnEntryThatIsOffStillKeepsTheEntryEndRestartPoint()
        {
            Boot();
            // The arena starts at column 0, so the player begins inside it. With the entry off,
            // the fight starts at once and the entry-end restart point is still logged exactly
            // once.
            Play(Level(",\"bossArena\":{\"x\":0,\"y\":0,\"w\":40,\"h\":22,\"entrySequence\":{\"off\":true},"
                + "\"restartPoints\":[{\"id\":\"go\",\"when\":\"entryEnd\"}]}", 60));
            Until(() => Phase == GameManager.Phase.Fight, 120);
            Assert.Equal(1, Logged("Restart point: go"));
        }

        [Fact]
        public void DeathInAFightWithoutRestartPointsRestartsTheLevelAndItsPickups()
        {
            Boot();
            Play(ArenaLevel().Replace("\"platforms\"",
                "\"powerups\":[{\"x\":5,\"y\":19}],\"hazards\":[{\"x\":30,\"y\":19,\"len\":1}],\"platforms\""));
            UnityHost.Hold(KeyCode.D);
            Until(() => Phase != GameManager.Phase.Playing);
            UnityHost.Release(KeyCode.D);
            Assert.True(Hook.MaxLength > Gm.config.hookBaseLength);
            ToFight();
            UnityHost.Hold(KeyCode.D);
            Until(() => Logged("Died: Hazard") == 1);
            UnityHost.Release(KeyCode.D);
            // Without a restart point, death restarts the level: the player is back at the start x
            // of 2, the boss is inactive, the rope is at its base length and the pick-up is
            // uncollected again.
            Assert.Equal(GameManager.Phase.Playing, Phase);
            Assert.Equal(2f, Player.Body.x, 2);
            Assert.False(Boss.IsActive);
            Assert.Equal(Gm.config.hookBaseLength, Hook.MaxLength);
            Assert.False(Object.FindFirstObjectByType<LevelLoader>().PowerUps[0].Collected);
        }

        [Fact]
        public void ABadCustomLevelLeavesTheFrozenLevelIntact()
        {
            Boot();
            Play(Level(",\"powerups\":[{\"x\":30,\"y\":19}]"), "good");
            UnityHost.Press(KeyCode.Escape);
            UnityHost.Frames(2);
            // This file is not JSON at all, so its load fails while the first level is frozen
            // under the menu.
            File.WriteAllText(Path.Combine(World.CustomLevels, "bad.json"), "not json");
            World.Click("Custom Levels");
            World.Click("bad");
            Assert.True(World.Shows("Could not load that level:"));
            Assert.Equal(GameManager.Phase.Menu, Phase);
            // The frozen level's single pick-up is still there after the failed load.
            var pickups = Object.FindFirstObjectByType<LevelLoader>().PowerUps;
            Assert.Single(pickups);
            Assert.True(pickups[0] != null);
        }
    }
}
