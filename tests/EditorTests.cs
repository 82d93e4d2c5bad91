using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Maui.LevelEditor;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;
using Object = UnityEngine.Object;

namespace Maui.Tests
{
    /// <summary>The level editor's jobs E1–E16 and E18, opened as the menu's Level Editor button opens it.</summary>
    public class EditorTests
    {
        /// <summary>
        /// Looked up again on every access, so after another Open or a reload it reaches whichever
        /// editor is in the world at that moment.
        /// </summary>
        static EditorSession S => Object.FindFirstObjectByType<EditorSession>();
        static EditorCamera Cam => Object.FindFirstObjectByType<EditorCamera>();
        /// <summary>
        /// Reads S.Level each time, so a test that keeps an earlier value, as
        /// BadPastedJsonKeepsTheLevel does, can compare it with the level the session holds later.
        /// </summary>
        static EditorLevel Lv => S.Level;

        // Ground on row 20, a start on it, and an arena with a shelter platform: no errors.
        const string Valid = "{\"name\":\"Valid\",\"gridW\":60,\"gridH\":22,\"start\":{\"x\":2,\"y\":19},"
            + "\"terrain\":[{\"x\":0,\"y\":20,\"len\":60}],\"platforms\":[{\"x\":30,\"y\":12,\"len\":3}],"
            + "\"bossArena\":{\"x\":25,\"y\":5,\"w\":30,\"h\":15}}";

        /// <summary>
        /// Opens the editor from the game's menu by its Level Editor button, then taps the middle of the
        /// level, which zooms in to painting size.
        /// </summary>
        static void Open(EditorLevel resume = null, bool zoom = true)
        {
            World.StartGame();
            // Set before the button is pressed so that the editor finds it when it opens; E1 shows
            // that a level passed here opens instead of a new Untitled one.
            PlaytestBridge.EditingLevel = resume;
            World.Click("Level Editor");
            // A new level is 200 by 22 (see E1), so cell (100, 11) is about its middle.
            if (zoom) Tap(100, 11);
        }

        /// <summary>
        /// Gives screen pixels from the bottom left, the space that UnityHost's pointer input uses.
        /// </summary>
        static Vector2 Px(float wx, float wy) => Cam.Cam.WorldToScreenPoint(new Vector3(wx, wy, 0f));
        /// <summary>
        /// Rows count downward while world y goes up, so a row sits at negative world y, and the
        /// cell's centre is half a cell in from its corner. For example, Cell(100, 10) asks for
        /// world (100.5, −10.5).
        /// </summary>
        static Vector2 Cell(int x, int y) => Px(x + 0.5f, -(y + 0.5f));

        /// <summary>
        /// ClickAt only queues the move, the press and the release for the next Step, so frames
        /// must run before the level is checked.
        /// </summary>
        static void Tap(int x, int y) { var p = Cell(x, y); UnityHost.ClickAt(p.x, p.y); UnityHost.Frames(2); }

        /// <summary>Presses at the first screen point, moves through the rest and releases.</summary>
        static void Stroke(int button, params Vector2[] pts)
        {
            // The pointer moves before the press because MouseButton takes the IMGUI event's
            // position from the current pointer, so the press lands on the first point.
            UnityHost.Pointer(pts[0].x, pts[0].y);
            UnityHost.MouseButton(button, true);
            // One frame with the button down and no movement lets the press be handled at the
            // first point before any drag.
            UnityHost.Frames(1);
            // While a button is held, each Pointer call also queues an IMGUI MouseDrag. A frame
            // per point lets each one be handled at its own place.
            foreach (var p in pts.Skip(1)) { UnityHost.Pointer(p.x, p.y); UnityHost.Frames(1); }
            UnityHost.MouseButton(button, false);
            UnityHost.Frames(2);
        }

        /// <summary>
        /// Strokes with the left button through the centres of the given cells.
        /// </summary>
        static void Drag(params (int x, int y)[] cells) => Stroke(0, cells.Select(c => Cell(c.x, c.y)).ToArray());

        /// <summary>Screen rects (top-left origin) of what the last frame showed matching kind and text.</summary>
        static Rect[] All(Func<string, string, bool> match) => UnityHost.Shown()
            .Select(l => Regex.Match(l, @"^(.+?) '(.*)' @\((-?\d+),(-?\d+),(-?\d+),(-?\d+)\)$", RegexOptions.Singleline))
            .Where(m => m.Success && match(m.Groups[1].Value, m.Groups[2].Value))
            .Select(m => new Rect(float.Parse(m.Groups[3].Value), float.Parse(m.Groups[4].Value), float.Parse(m.Groups[5].Value), float.Parse(m.Groups[6].Value)))
            .ToArray();

        /// <summary>The last match, so a dialog's control wins over the bar's beneath it.</summary>
        static Rect Where(Func<string, string, bool> match)
        {
            // Only lines shaped like "button 'SAVE' @(10,4,80,28)" parse, so the uGUI lines, which
            // carry no rect, are left out.
            var all = All(match);
            // The failure lists everything shown, so the reason a control was not found can be
            // seen.
            if (all.Length == 0) throw new Xunit.Sdk.XunitException("Nothing shown matches:\n" + string.Join("\n", UnityHost.Shown()));
            return all[^1];
        }

        /// <summary>
        /// Shown rects have a top-left origin and pointer input a bottom-left one, so the centre's
        /// y is flipped. On a 600-pixel-high screen, a rect at y 10 with height 20 has its centre
        /// at 20 and is pressed at y 580.
        /// </summary>
        static Vector2 Screen(Rect r) => new Vector2(r.center.x, UnityEngine.Screen.height - r.center.y);

        static void ClickOn(Rect r) { var p = Screen(r); UnityHost.ClickAt(p.x, p.y); UnityHost.Frames(2); }

        /// <summary>
        /// Labels and boxes are excluded, so a label with the same text is never chosen as the
        /// thing to click.
        /// </summary>
        static bool Control(string kind) => !kind.StartsWith("label") && !kind.StartsWith("box");

        /// <summary>Clicks the last control showing <paramref name="text"/>.</summary>
        static void ClickLast(string text) => ClickOn(Where((k, t) => Control(k) && t == text));

        /// <summary>Clicks the control showing <paramref name="text"/> on the row of the label <paramref name="label"/>.</summary>
        static void ClickBeside(string label, string text)
        {
            // Takes the top edge of the last label with that text.
            float y = Where((k, t) => k == "label" && t == label).y;
            // A control whose top is within 8 pixels of the label's top counts as on the same row.
            // ClickBeside("English", "") therefore picks the empty field beside English rather
            // than another empty field. First throws when no control qualifies.
            ClickOn(All((k, t) => Control(k) && t == text).First(r => Mathf.Abs(r.y - y) < 8f));
        }

        static void Key(KeyCode k, bool ctrl = false)
        {
            // Control is held before the press so both are queued for the same Step and the key
            // arrives with Control already down.
            if (ctrl) UnityHost.Hold(KeyCode.LeftControl);
            // Press releases the key after its first frame, so it is down for just one frame.
            UnityHost.Press(k);
            UnityHost.Frames(2);
            // The extra frame applies the Control release before the next action.
            if (ctrl) { UnityHost.Release(KeyCode.LeftControl); UnityHost.Frames(1); }
        }

        static void Paste(string json)
        {
            // The clipboard is filled before the dialog's "Paste from clipboard" reads it, and
            // LOAD JSON then loads what was pasted.
            GUIUtility.systemCopyBuffer = json;
            World.Click("LOAD");
            World.Click("Paste from clipboard");
            World.Click("LOAD JSON");
        }

        /// <summary>
        /// The editor's objects are named LevelEditor…; once the editor is left, none of them is
        /// active.
        /// </summary>
        static bool InEditor => UnityHost.Objects().Any(o => o.StartsWith("LevelEditor"));

        [Fact]
        public void E1_OpenShowsANewLevelOrTheOneAPlayTestLeft()
        {
            Open(zoom: false);
            // The message dumps everything shown if the default Untitled 200×22 level is missing.
            Assert.True(World.Shows("Untitled   200×22"), string.Join("\n", UnityHost.Shown()));
            Assert.True(World.Shows("Tool: Terrain"));
            // Opening again with a level handed over shows that level, at its own 60 by 30 size.
            Open(new EditorLevel(60, 30, "Resumed"), zoom: false);
            // It was never saved, so it is unsaved work.
            Assert.True(World.Shows("Resumed •   60×30"));
        }

        [Fact]
        public void E2_NewReplacesTheLevel()
        {
            Open();
            World.Click("NEW");
            // The preset sets 40 by 200. Clicking "Untitled" then clicks the name field that shows
            // it, ready for typing on the next frame.
            World.Click("Preset: vertical cavern 40 × 200");
            World.Click("Untitled");
            // Eight backspaces remove the eight letters of "Untitled" before "Ana" is typed. The
            // following frame delivers the key events.
            UnityHost.Type(new string('\b', 8) + "Ana");
            UnityHost.Frames(1);
            World.Click("CREATE");
            Assert.Equal((40, 200, "Ana"), (Lv.Width, Lv.Height, Lv.Name));
            Assert.True(World.Shows("Ana   40×200"));
        }

        [Fact]
        public void E3_PaintWithThePaletteAndErase()
        {
            Open();
            // Terrain is the tool on opening (E1), so this paints row 10 from 100 to 103.
            Drag((100, 10), (103, 10));
            World.Click("Platform"); World.Click("One-way"); Drag((100, 12), (101, 12));
            World.Click("Sealed (draft, FIX-001)"); Tap(102, 12);
            World.Click("Hazard"); World.Click("Down"); Tap(104, 12);
            World.Click("Up"); Tap(105, 12);
            World.Click("Breakable"); Tap(106, 12);
            World.Click("Post"); Tap(107, 12);
            // Erasing 102–103 leaves only 100 and 101 of the first stroke, which the next
            // assertion checks.
            World.Click("Erase"); Drag((102, 10), (103, 10));
            Assert.Equal(new[] { CellKind.Terrain, CellKind.Terrain, CellKind.None, CellKind.None },
                new[] { 100, 101, 102, 103 }.Select(x => Lv.Get(x, 10)));
            Assert.Equal(new[] { CellKind.PlatformOneWay, CellKind.PlatformOneWay, CellKind.PlatformSealed, CellKind.None,
                CellKind.HazardDown, CellKind.Hazard, CellKind.Breakable, CellKind.GrapplePost },
                Enumerable.Range(100, 8).Select(x => Lv.Get(x, 12)));
            // The grid view shows what the level holds.
            var terrain = Object.FindFirstObjectByType<Tilemap>();
            // Cell (101, 10) has its centre at world y −10.5, which falls in tile row −11. Cell
            // 102 was erased, so it has no tile.
            Assert.NotNull(terrain.GetTile<TileBase>(new Vector3Int(101, -11, 0)));
            Assert.Null(terrain.GetTile<TileBase>(new Vector3Int(102, -11, 0)));
        }

        [Fact]
        public void E4_KupuMarkersCustomKupuAndRemoval()
        {
            Open();
            World.Click("Kupu");
            Assert.True(World.Shows("Verified kupu — none yet (to confirm with the te reo advisor)"));
            Tap(100, 10);
            // A kupu marker placed with nothing chosen is stored with a null id.
            Assert.True(Lv.Items.ContainsKey(new GridPos(100, 10)) && Lv.Items[new GridPos(100, 10)] == null);
            // The kupu field keeps te reo letters only; the macron key adds ō.
            ClickOn(All((k, t) => k.StartsWith("textfield") && t == "")[0]);
            UnityHost.Type("k");
            UnityHost.Frames(1);
            World.Click("ō");
            // Clicks what now shows "kō", so the rest of the word is typed into it.
            World.Click("kō");
            // The exclamation marks are dropped, so the kupu is kōhatu.
            UnityHost.Type("hatu!!");
            UnityHost.Frames(1);
            ClickBeside("English", "");
            UnityHost.Type("stone");
            World.Click("›");
            World.Click("Add custom kupu");
            var spec = Lv.CustomItems.Single();
            // The id drops the macron (kōhatu gives custom-kohatu), and the new kupu starts
            // unverified.
            Assert.Equal(("custom-kohatu", "kōhatu", "stone", "icons/kohatu.png", false), (spec.id, spec.kupu, spec.english, spec.icon, spec.verified));
            Tap(101, 10);
            Assert.Equal("custom-kohatu", Lv.Items[new GridPos(101, 10)]);
            // Removing the custom kupu leaves its marker in place as a plain one with a null id.
            World.Click("✕");
            Assert.Empty(Lv.CustomItems);
            Assert.Null(Lv.Items[new GridPos(101, 10)]);
        }

        [Fact]
        public void E5_MoverPlacedRangedAndItsTemplate()
        {
            Open();
            World.Click("Mover");
            ClickBeside("Length", "＋");
            World.Click("Solid");
            // The mover starts at the press cell (100, 12). The expected range matches the release
            // column minus the mover's x: 106 − 100 = 6.
            Drag((100, 12), (103, 12), (106, 12));
            var m = Lv.Movers.Single();
            Assert.Equal((100, 12, 4, 6, true), (m.x, m.y, m.len, m.range, m.oneWay));
            // Pressing on a mover re-ranges it instead of adding one.
            Drag((101, 12), (104, 12));
            // Released at 104, the range becomes 104 − 100 = 4.
            Assert.Equal(4, Lv.Movers.Single().range);
        }

        [Fact]
        public void E6_StartSkyAndMarks()
        {
            Open();
            World.Click("Start"); Tap(100, 19);
            World.Click("Sky"); Tap(100, 3);
            World.Click("A start"); Tap(90, 10);
            World.Click("Z end"); Tap(110, 10);
            // Marks keep only the tapped column (90 and 110), while the start keeps the whole
            // cell.
            Assert.Equal((new GridPos(100, 19), 3, 90, 110), (Lv.Start.Value, Lv.SkyRow, Lv.MarkA, Lv.MarkZ));
            Assert.True(World.Shows("A start 90") && World.Shows("Z end 110"));
            // The same mark again clears it.
            Tap(110, 4);
            // The row differs but column 110 matches the Z mark, so the mark is cleared to −1.
            Assert.Equal(-1, Lv.MarkZ);
        }

        [Fact]
        public void E7_ArenaBossGateStubScriptAndRemove()
        {
            Open();
            World.Click("Arena");
            Drag((105, 4), (110, 10), (115, 18));
            // Both ends count: columns 105–115 give width 11, and rows 4–18 give height 15.
            Assert.True(Lv.Arena.Rect.Equals(new GridRect(105, 4, 11, 15)));
            World.Click("right");
            World.Click("Stub arena (design later)");
            World.Click("te-ra");
            Assert.Equal(("right", true, "te-ra"), (Lv.Arena.Entry, Lv.Arena.IsStub, Lv.Arena.BossId));
            World.Click("Arena script…");
            World.Click("{}");
            // The script field showed "{}"; two backspaces empty it before the new script is
            // typed.
            UnityHost.Type("\b\b{\"phases\":[]}");
            UnityHost.Frames(1);
            World.Click("APPLY");
            Assert.Contains("phases", Lv.Arena.GetScriptJson());
            World.Click("Boss pos"); Tap(110, 10);
            Assert.Equal(new GridPos(110, 10), Lv.Arena.Spawn.Value);
            World.Click("Remove arena");
            Assert.Null(Lv.Arena);
        }

        [Fact]
        public void E8_MeasurePanAndZoom()
        {
            Open();
            World.Click("Measure");
            Drag((100, 10), (104, 7));
            // The drag spans 4 columns and 3 rows, so the distance is √(16 + 9) = 5.0.
            Assert.True(World.Shows("dx 4  dy 3") && World.Shows("distance 5.0"));
            float ppc = Cam.PixelsPerCell;
            World.Click("＋");
            // Each zoom step multiplies the pixels per cell by 1.25, and the minus key takes one
            // step back.
            Assert.Equal(ppc * 1.25f, Cam.PixelsPerCell, 3);
            Key(KeyCode.Minus);
            Assert.Equal(ppc, Cam.PixelsPerCell, 3);
            var mid = Cell(100, 10);
            // One wheel notch up, with the pointer over the level, zooms in by the same step.
            UnityHost.Pointer(mid.x, mid.y); UnityHost.Scroll(1f); UnityHost.Frames(2);
            Assert.Equal(ppc * 1.25f, Cam.PixelsPerCell, 3);
            // Back at ppc, so the pan distances below are measured at the original zoom.
            World.Click("－");
            // Pan tool, right drag and two fingers all move the view with the pointer.
            float x0 = Cam.transform.position.x;
            World.Click("Pan");
            Stroke(0, new Vector2(900, 500), new Vector2(1000, 500));
            Stroke(1, new Vector2(900, 500), new Vector2(1000, 500));
            // Two 100-pixel drags to the right, one with the Pan tool and one with the right
            // button, move the camera 200/ppc world units to the left.
            Assert.Equal(x0 - 200f / ppc, Cam.transform.position.x, 2);
            UnityHost.Touch(0, 900, 500, TouchPhase.Began); UnityHost.Touch(1, 1000, 500, TouchPhase.Began); UnityHost.Frames(1);
            UnityHost.Touch(0, 850, 500, TouchPhase.Moved); UnityHost.Touch(1, 1050, 500, TouchPhase.Moved); UnityHost.Frames(1);
            UnityHost.Touch(0, 850, 500, TouchPhase.Ended); UnityHost.Touch(1, 1050, 500, TouchPhase.Ended); UnityHost.Frames(2);
            // The fingers start 100 pixels apart and end 200 apart, and the zoom doubles.
            Assert.Equal(ppc * 2f, Cam.PixelsPerCell, 2);
            World.Click("FIT");
            Assert.True(Cam.PixelsPerCell < 10f);
        }

        [Fact]
        public void E9_UndoAndRedoByButtonsAndKeys()
        {
            Open();
            Drag((100, 10), (101, 10));
            World.Click("UNDO");
            Assert.Equal(CellKind.None, Lv.Get(100, 10));
            World.Click("REDO");
            Assert.Equal(CellKind.Terrain, Lv.Get(100, 10));
            // Ctrl+Z undoes the redone stroke again, so 101 is empty.
            Key(KeyCode.Z, ctrl: true);
            Assert.Equal(CellKind.None, Lv.Get(101, 10));
            Key(KeyCode.Y, ctrl: true);
            Assert.Equal(CellKind.Terrain, Lv.Get(101, 10));
        }

        [Fact]
        public void E10_GridRulersKeyLimitsAndArt()
        {
            Open();
            World.Click("GRID");
            World.Click("RULERS");
            // GRID and RULERS each toggle off, and with rulers off no "row" label is drawn.
            Assert.False(S.ShowGrid || S.ShowRulers || World.Shows("label 'row'"));
            Key(KeyCode.G);
            Assert.True(S.ShowGrid);
            World.Click("KEY");
            ClickBeside("Pickups", "＋");
            Assert.Equal(1, S.KeyPickups);
            World.Click("reload file");
            Assert.True(World.Shows("Reloaded player metrics"));
            // LIMITS shows the sky and ground tags; dragging the sky tag sets the row, a double click resets it.
            World.Click("LIMITS");
            var tag = Screen(Where((k, t) => t == "sky (not set)"));
            // Dragging the tag to the screen height of world y −5, the boundary above row 5, sets
            // sky row 5.
            Stroke(0, tag, new Vector2(tag.x, Px(0f, -5f).y));
            Assert.Equal(5, Lv.SkyRow);
            tag = Screen(Where((k, t) => t == "sky 5"));
            UnityHost.ClickAt(tag.x, tag.y); UnityHost.Frames(1);
            // The two presses are one frame (1/60 s) apart at the same point, within UnityHost's
            // 0.3 s and 5-pixel limits. The second therefore reaches IMGUI with clickCount 2,
            // which resets the row to −1.
            UnityHost.ClickAt(tag.x, tag.y); UnityHost.Frames(2);
            Assert.Equal(-1, Lv.SkyRow);
            World.Click("ART: default");
            Assert.NotEqual("", Lv.Theme);
            Assert.True(World.Shows("ART: " + Lv.Theme));
        }

        [Fact]
        public void E11_ExtendLeftByTheEdgeHandle()
        {
            Open();
            World.Click("Start"); Tap(100, 19);
            World.Click("RULERS");
            World.Click("FIT");
            World.Click("Pan");
            // Panning 500 pixels right brings the level's left edge and its "< extend left" handle
            // into view.
            Stroke(0, new Vector2(600, 540), new Vector2(1100, 540));
            var h = Screen(Where((k, t) => t == "< extend left"));
            // Dragging the handle to world x −5 adds 5 columns. The width goes from 200 to 205,
            // and the start at column 100 moves to 105.
            Stroke(0, h, new Vector2(Px(-5f, 0f).x, h.y));
            Assert.Equal((205, new GridPos(105, 19)), (Lv.Width, Lv.Start.Value));
            Assert.True(World.Shows("Added 5 columns on the left; everything moved right by 5"));
            World.Click("UNDO");
            Assert.Equal((200, new GridPos(100, 19)), (Lv.Width, Lv.Start.Value));
        }

        [Fact]
        public void E12_SaveWritesTheCustomLevelWithTheCompileSummary()
        {
            Open();
            // Terrain on row 15 from 95 to 110, with marker A at 90 and Z at 105.
            Drag((95, 15), (110, 15));
            World.Click("A start"); Tap(90, 10);
            World.Click("Z end"); Tap(105, 10);
            Assert.True(World.Shows("Untitled •"));
            World.Click("SAVE");
            string file = Path.Combine(World.CustomLevels, "untitled.json");
            Assert.True(File.Exists(file));
            // Compile on save starts on (E14 turns it off), and filling from A leaves terrain at
            // column 90 although the stroke began at 95.
            Assert.Equal(CellKind.Terrain, Lv.Get(90, 15));
            Assert.Contains("\"levelStartX\": 90", File.ReadAllText(file));
            // The dot after the name, which marks unsaved work, is gone once the file is written.
            Assert.True(World.Shows("Saved untitled.json\n") && !World.Shows("Untitled •"));
        }

        [Fact]
        public void E13_LoadDeleteAndPasteJson()
        {
            Open();
            World.Click("Start"); Tap(100, 19);
            World.Click("SAVE");
            // The new level has no start, so restoring (100, 19) afterwards can only come from the
            // loaded file.
            World.Click("NEW"); World.Click("CREATE");
            Assert.Null(Lv.Start);
            World.Click("LOAD");
            ClickOn(Where((k, t) => k == "button" && t.StartsWith("Untitled   (untitled.json, ")));
            Assert.Equal(new GridPos(100, 19), Lv.Start.Value);
            World.Click("LOAD");
            // ✕ in the load list deletes that file from the folder.
            World.Click("✕");
            Assert.False(File.Exists(Path.Combine(World.CustomLevels, "untitled.json")));
            World.Click("Cancel");
            Paste(Valid);
            Assert.Equal(("Valid", 60), (Lv.Name, Lv.Width));
            Assert.True(World.Shows("Loaded"));
        }

        [Fact]
        public void E14_DevSaveWithBackupAndDevLoad()
        {
            Open();
            Paste(Valid);
            World.Click("DEV SAVE");
            World.Click("Compile on save (uses the A and Z markers): fill from A, fill to the arena end if Z is in an arena, otherwise clip at Z");
            // Clicking the compile checkbox turns it off. ClickLast then picks the dialog's SAVE
            // over the bar's SAVE beneath it.
            Assert.False(S.CompileOnSave);
            ClickLast("SAVE");
            Assert.True(File.Exists(Path.Combine(World.CustomLevels, "valid.json")));
            Assert.True(World.Shows("Saved new valid.json"));
            World.Click("DEV SAVE");
            World.Click("REPLACE (with backup)");
            // Replacing an existing file first copies the old one into Backups, so exactly one
            // backup exists.
            Assert.Single(Directory.GetFiles(Path.Combine(World.CustomLevels, "Backups")));
            World.Click("NEW"); World.Click("CREATE");
            World.Click("DEV LOAD");
            ClickOn(Where((k, t) => k == "button" && t.StartsWith("Valid   (valid.json)")));
            // SourcePath records the file that was loaded.
            Assert.Equal(("Valid", Path.Combine(World.CustomLevels, "valid.json")), (Lv.Name, Lv.SourcePath));
        }

        [Fact]
        public void E15_JsonIsCopiedToTheClipboard()
        {
            Open();
            Drag((100, 10), (101, 10));
            World.Click("JSON");
            Assert.Equal(S.ExportJson(), GUIUtility.systemCopyBuffer);
            Assert.True(World.Shows("Level JSON (already copied to the clipboard)"));
            World.Click("Close");
            Assert.False(World.Shows("Level JSON"));
        }

        [Fact]
        public void E16_CheckListsIssuesAndCentresOnOne()
        {
            Open();
            World.Click("Arena"); Drag((105, 4), (115, 18));
            World.Click("CHECK");
            Assert.True(World.Shows("Fix the errors before playing:") && World.Shows("✖ There is no player start."));
            // Clicking the issue closes the list and centres on (105.5, −4.5). That point is the
            // centre of the arena's top-left cell (105, 4) by the Cell mapping.
            World.Click("✖ The arena has no shelter: put a plain or one-way platform inside it.");
            Assert.Equal((105.5f, -4.5f), (Cam.transform.position.x, Cam.transform.position.y));
            Assert.False(World.Shows("Fix the errors"));
        }

        [Fact]
        public void E18_FolderAndMenu()
        {
            Open();
            World.Click("FOLDER");
            // FOLDER ensures the custom level folder exists and keeps the editor open.
            Assert.True(Directory.Exists(World.CustomLevels) && InEditor);
            World.Click("MENU");
            Assert.False(InEditor);
            Assert.True(World.Shows("Start Game"));
        }

        [Fact]
        public void UnsavedChangesAskBeforeLeavingAndASaveDisarms()
        {
            Open();
            Drag((100, 10), (101, 10));
            World.Click("MENU");
            // With unsaved changes, the first MENU stays in the editor and asks.
            Assert.True(InEditor && World.Shows("Unsaved changes. Press LEAVE? to discard them."));
            World.Click("SAVE");
            // Saving clears the warning, and MENU shows as a plain button again.
            Assert.True(World.Shows("button 'MENU'") && !World.Shows("Unsaved changes"));
            Drag((100, 11), (101, 11));
            World.Click("MENU");
            World.Click("LEAVE?");
            Assert.False(InEditor);
        }

        [Fact]
        public void UndoStepsBackAcrossTools()
        {
            Open();
            Drag((100, 10), (102, 10));
            World.Click("Kupu"); Tap(100, 9);
            World.Click("Arena"); Drag((105, 4), (115, 18));
            World.Click("UNDO");
            // Each UNDO reverses one action in reverse order, across tools: first the arena, then
            // the kupu marker, then the whole terrain stroke.
            Assert.True(Lv.Arena == null && Lv.Items.Count == 1);
            World.Click("UNDO");
            Assert.True(Lv.Items.Count == 0 && Lv.Get(102, 10) == CellKind.Terrain);
            World.Click("UNDO");
            Assert.Equal(0, Lv.CountCells(CellKind.Terrain));
            // With nothing left to undo, the UNDO button is drawn disabled.
            Assert.True(World.Shows("button (disabled) 'UNDO'"));
        }

        [Fact]
        public void PlayAndDevSaveAreRefusedWhileTheLevelHasErrors()
        {
            Open();
            World.Click("▶ PLAY");
            Assert.True(InEditor && World.Shows("Fix the errors before playing:"));
            World.Click("Close");
            World.Click("DEV SAVE");
            Assert.True(World.Shows("Fix the errors before saving") && !World.Shows("DEV SAVE — into"));
            // Passes only if nothing was written, meaning the folder is missing or empty.
            Assert.False(Directory.Exists(World.CustomLevels) && Directory.GetFiles(World.CustomLevels).Length > 0);
            World.Click("Close");
            Paste(Valid);
            // Valid has a start on the ground and a shelter platform in its arena, so PLAY leaves
            // the editor and hands the level to PlaytestBridge.
            World.Click("▶ PLAY");
            Assert.False(InEditor);
            Assert.Equal("Valid", PlaytestBridge.EditingLevel.Name);
        }

        [Fact]
        public void BadPastedJsonKeepsTheLevel()
        {
            Open();
            // The reference is kept so the final assertion can prove the session still holds the
            // very same level object.
            var before = Lv;
            World.Click("LOAD");
            ClickOn(Where((k, t) => k.StartsWith("textarea")));
            UnityHost.Type("{oops");
            UnityHost.Frames(1);
            World.Click("LOAD JSON");
            Assert.True(World.Shows("Not a level: ") && World.Shows("LOAD JSON"));
            Assert.Same(before, Lv);
        }

        [Fact]
        public void ShortcutsWaitWhileTypingAndARightClickDropsAStroke()
        {
            Open();
            World.Click("Kupu");
            ClickOn(All((k, t) => k.StartsWith("textfield") && t == "")[0]);
            // While the kupu field has focus, K goes into the text and does not toggle the key
            // panel.
            UnityHost.Type("k"); Key(KeyCode.K);
            Assert.False(S.ShowKey);
            Assert.True(World.Shows("textfield (focused) 'k'"));
            // A press on the canvas ends typing; then a right click mid-stroke drops the stroke.
            World.Click("Terrain");
            var a = Cell(100, 10); var b = Cell(103, 10);
            UnityHost.Pointer(a.x, a.y); UnityHost.MouseButton(0, true); UnityHost.Frames(1);
            UnityHost.Pointer(b.x, b.y); UnityHost.Frames(1);
            // Cells are painted while the stroke is still in progress, so 102 is terrain before
            // any release.
            Assert.Equal(CellKind.Terrain, Lv.Get(102, 10));
            // A right press while the left button is held drops the stroke. Its cells are cleared
            // and no undo step is recorded.
            UnityHost.MouseButton(1, true); UnityHost.Frames(1);
            UnityHost.MouseButton(1, false); UnityHost.MouseButton(0, false); UnityHost.Frames(2);
            Assert.Equal(0, Lv.CountCells(CellKind.Terrain));
            Assert.False(S.History.CanUndo);
            // The press on the canvas ended typing, so K now toggles the key panel.
            Key(KeyCode.K);
            Assert.True(S.ShowKey);
        }
    }
}
