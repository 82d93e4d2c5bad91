/*
 * Draws the level editor's on-screen controls with Unity's immediate-mode GUI on every OnGUI pass,
 * reading and changing the shared EditorSession and mapping between world, screen and GUI space
 * through EditorCamera. Each pass scales the GUI from the screen DPI, clears the tracked
 * rectangles and rebuilds them as panels and buttons are drawn, so IsPointerOverUI always answers
 * from the latest pass. Drawing order sets stacking: limit lines go first, bars, rulers, handles,
 * labels and panels follow, and the modal dialog goes last over everything. The public drag fields
 * hold a sky row, ground row or left-column count only while a handle is held, and are written
 * back to the session on release.
 */
namespace Maui.LevelEditor
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using UnityEngine;

    /// <summary>
    /// IMGUI overlay: top bar, rulers, a selectable line per painting choice (sky/ground when limits
    /// are shown, arena border when there is one), inspectors. Every tappable control is tracked.
    /// </summary>
    public class EditorDebugUI : MonoBehaviour
    {
        /// <summary>
        /// Screen.dpi divided by this gives the GUI scale, so a 320 dpi screen draws at 2× and a
        /// 160 dpi screen at 1×.
        /// </summary>
        public float referenceDpi = 160f;
        /// <summary>
        /// Lower and upper bounds on the DPI-derived scale; a 480 dpi screen would give 3 but is
        /// held at 2.5.
        /// </summary>
        public float minScale = 1f;
        public float maxScale = 2.5f;

        /// <summary>
        /// Both references are found once in Awake; OnGUI draws nothing while the session is
        /// missing.
        /// </summary>
        private EditorSession _s;
        private EditorCamera _cam;
        /// <summary>
        /// Scale applied through GUI.matrix; all layout numbers below are in GUI units, which
        /// become scale × that many screen pixels.
        /// </summary>
        private float _scale = 1f;
        /// <summary>
        /// Every tracked control's rectangle for the current pass, in GUI units; cleared at the
        /// start of each OnGUI.
        /// </summary>
        private readonly List<Rect> _uiRects = new List<Rect>();

        /// <summary>
        /// Set from outside through SetHoverCell; drives the status bar, key labels and floating
        /// readout.
        /// </summary>
        public GridPos? HoverCell { get; private set; }

        // Row of the sky or ground line while it is being dragged.
        public int? DragSkyRow;
        public int? DragGroundRow;

        public void SetHoverCell(GridPos? c) => HoverCell = c;

        /// <summary>
        /// True while any IMGUI control, such as a text field, holds keyboard focus, since
        /// keyboardControl is zero only when none does.
        /// </summary>
        public bool TextFieldFocused => GUIUtility.keyboardControl != 0;
        /// <summary>
        /// True whenever any dialog is open; IsPointerOverUI then treats the whole screen as UI.
        /// </summary>
        public bool ModalOpen => _modal != Modal.None;
        public float GuiScale => _scale;

        /// <summary>
        /// Layout sizes in GUI units: bar height, button size, spacing and limit line thickness.
        /// </summary>
        private const float Bar = 52f;
        private const float Btn = 48f;
        private const float Pad = 6f;
        private const float LimitThick = 3f;

        /// <summary>
        /// Width of a line tag; also used as the 100 in the zoom percentage and as the label column
        /// width in the New dialog.
        /// </summary>
        public const float LineLabelWidth = 100f;
        private const float RulerH = 20f;
        private const float RulerW = 34f;

        // Set while the left-edge handle is being dragged.
        public int? DragLeftCols;

        /// <summary>
        /// Small centred label style, created once on the first OnGUI and shared by rulers, tags
        /// and the arena label.
        /// </summary>
        private GUIStyle _small;
        /// <summary>
        /// Becomes true once the file name has been typed or comes from the level's own file; after
        /// that, editing the level name no longer regenerates the file name.
        /// </summary>
        private bool _saveFileEdited;
        private Modal _modal = Modal.None;
        /// <summary>
        /// Scroll position of the kupu list in the item inspector.
        /// </summary>
        private Vector2 _scroll;
        /// <summary>
        /// Scroll position shared by every modal's list; opening DEV LOAD resets it to the top.
        /// </summary>
        private Vector2 _scroll2;
        private string _toast;
        private float _toastUntil;
        /// <summary>
        /// One entry per palette button, in display order; Make builds a fresh tool when tapped and
        /// Is tells whether the session's current tool belongs to that button, so Platform lights
        /// up for any platform kind and the two MarkTool buttons are told apart by IsZ.
        /// </summary>
        private static readonly ToolDef[] Tools = new ToolDef[]
        {
            new ToolDef { Label = "Terrain", Make = () => new PaintTool(CellKind.Terrain), Is = t => t is PaintTool p && p.Kind == CellKind.Terrain },
            new ToolDef { Label = "Platform", Make = () => new PaintTool(CellKind.Platform), Is = t => t is PaintTool p && p.Kind.IsPlatform() },
            new ToolDef { Label = "Hazard", Make = () => new PaintTool(CellKind.Hazard), Is = t => t is PaintTool p && p.Kind == CellKind.Hazard },
            new ToolDef { Label = "Breakable", Make = () => new PaintTool(CellKind.Breakable), Is = t => t is PaintTool p && p.Kind == CellKind.Breakable },
            new ToolDef { Label = "Post", Make = () => new PaintTool(CellKind.GrapplePost), Is = t => t is PaintTool p && p.Kind == CellKind.GrapplePost },
            new ToolDef { Label = "Kupu", Make = () => new ItemTool(), Is = t => t is ItemTool },
            new ToolDef { Label = "Mover", Make = () => new MoverTool(), Is = t => t is MoverTool },
            new ToolDef { Label = "Start", Make = () => new StartTool(), Is = t => t is StartTool },
            new ToolDef { Label = "Sky", Make = () => new SkyRowTool(), Is = t => t is SkyRowTool },
            new ToolDef { Label = "A start", Make = () => new MarkTool(false), Is = t => t is MarkTool m && !m.IsZ },
            new ToolDef { Label = "Z end", Make = () => new MarkTool(true), Is = t => t is MarkTool m && m.IsZ },
            new ToolDef { Label = "Arena", Make = () => new ArenaTool(), Is = t => t is ArenaTool },
            new ToolDef { Label = "Boss pos", Make = () => new BossSpawnTool(), Is = t => t is BossSpawnTool },
            new ToolDef { Label = "Erase", Make = () => new EraseTool(), Is = t => t is EraseTool },
            new ToolDef { Label = "Measure", Make = () => new MeasureTool(), Is = t => t is MeasureTool },
            new ToolDef { Label = "Pan", Make = () => new PanTool(), Is = t => t is PanTool },
        };
        /// <summary>
        /// Text buffers for the dialogs and the custom kupu form; they keep their contents between
        /// frames because IMGUI text fields return the edited string each pass.
        /// </summary>
        private string _saveName = "";
        private string _saveFile = "";
        /// <summary>
        /// Default size offered by the New dialog, matching its horizontal preset.
        /// </summary>
        private string _newW = "200";
        private string _newH = "22";
        private string _newName = "Untitled";
        private string _pasteJson = "";
        private string _jsonOut = "";
        private string _arenaScript = "";
        private string _arenaScriptErr = "";
        private int _iconIndex;
        private string _kupu = "";
        private string _english = "";
        /// <summary>
        /// Running x position for top-bar buttons; TopBar resets it and Next advances it past each
        /// button.
        /// </summary>
        private float _tx;

        /// <summary>
        /// Which dialog is showing; only one can be open, and None means no dialog.
        /// </summary>
        private enum Modal
        {
            None,
            New,
            Load,
            Issues,
            Json,
            DevLoad,
            DevSaveAs,
            ArenaScript,
        }

        /// <summary>
        /// A palette entry: its label, a factory for the tool, and a test that matches the
        /// session's current tool.
        /// </summary>
        private struct ToolDef
        {
            public string Label;
            public Func<IEditorTool> Make;
            public Func<IEditorTool, bool> Is;
        }

        /// <summary>
        /// Prefers a session on the same GameObject and falls back to the first one in the scene;
        /// the camera is always looked up scene-wide.
        /// </summary>
        private void Awake()
        {
            _s = GetComponent<EditorSession>() ?? FindFirstObjectByType<EditorSession>();
            _cam = FindFirstObjectByType<EditorCamera>();
        }

        // --- geometry / hit testing ---------------------------------------

        /// <summary>Row numbers and ground offsets take one ruler width each.</summary>
        private float LeftRulerW => _s.ShowRulers ? RulerW * 2f : 0f;

        /// <summary>
        /// Takes a screen position with its origin at the bottom left, flips y and divides by the
        /// scale to reach GUI space, then tests it against the rectangles from the last pass. With
        /// a screen 1000 pixels high at scale 2, the point (100, 950) maps to (50, 25), which lies
        /// inside the 52-unit top bar.
        /// </summary>
        public bool IsPointerOverUI(Vector2 screenPos)
        {
            var g = new Vector2(screenPos.x / _scale, (Screen.height - screenPos.y) / _scale);
            foreach (var r in _uiRects)
            {
                if (r.Contains(g))
                {
                    return true;
                }
            }
            // No rectangle was hit, but an open dialog still makes every point count as UI so
            // painting cannot go on behind it.
            return _modal != Modal.None;
        }

        /// <summary>
        /// Converts a world point to GUI coordinates: through the camera to screen pixels, then y
        /// flipped and divided by the scale. Level rows run downward while world y runs upward, so
        /// callers pass -row as the world y.
        /// </summary>
        private Vector2 W2G(Vector2 world)
        {
            var sp = _cam.Cam.WorldToScreenPoint(new Vector3(world.x, world.y, 0f));
            return new Vector2(sp.x / _scale, (Screen.height - sp.y) / _scale);
        }

        // --- Dev save / load -----------------------------------------------

        private void DevSave()
        {
            // Validation comes first; any error opens the issues list with a toast, and the save
            // dialog does not open.
            _s.Validate(true);
            if (LevelValidator.HasErrors(_s.Issues))
            {
                _modal = Modal.Issues;
                Toast("Fix the errors before saving", 3f);
                return;
            }
            _saveName = _s.Level.Name;
            // A level loaded from a file keeps that file's stem (TargetPath with no stem gives its
            // current target), marked as edited so renaming the level does not move it to a new
            // file.
            if (!string.IsNullOrEmpty(_s.Level.SourcePath))
            {
                _saveFile = Path.GetFileNameWithoutExtension(DevLevelStore.TargetPath(_s.Level, null));
                _saveFileEdited = true;
            }
            else
            {
                // A level with no file gets a stem from its name's slug, with hyphens turned into
                // underscores, and the stem keeps following the name as it is typed.
                _saveFile = LevelStore.Slug(_saveName).Replace('-', '_');
                _saveFileEdited = false;
            }
            _modal = Modal.DevSaveAs;
        }

        /// <summary>
        /// Runs after the dialog has closed, so its toast is visible; any compile summary goes on
        /// its own line above the saved-file message, and the backup name appears only when an
        /// existing file was replaced.
        /// </summary>
        private void DevSaveNow(string stem, string levelName)
        {
            try
            {
                var r = _s.SaveProject(stem, levelName);
                var summary = _s.TakeCompileSummary();
                Toast((string.IsNullOrEmpty(summary) ? "" : summary + "\n") + (r.Created
                    ? "Saved new " + Path.GetFileName(r.Path)
                    : "Saved " + Path.GetFileName(r.Path) + " (backup: " + Path.GetFileName(r.BackupPath) + ")"), 6f);
            }
            catch (Exception ex)
            {
                // Any exception from saving or compiling becomes a toast instead of reaching the
                // GUI loop.
                Toast("Save failed: " + ex.Message, 6f);
            }
        }


        /// <summary>
        /// Only one toast shows at a time and a new one replaces it; expiry uses unscaled time, so
        /// it still times out while the game's time scale is zero.
        /// </summary>
        private void Toast(string msg, float seconds = 2.5f) { _toast = msg; _toastUntil = Time.unscaledTime + seconds; }

        // --- main GUI ------------------------------------------------------

        private void OnGUI()
        {
            if (_s == null)
            {
                return;
            }
            // Screen.dpi is zero when the platform cannot report it, and the reference DPI then
            // stands in, giving a scale of 1.
            _scale = Mathf.Clamp((Screen.dpi > 0 ? Screen.dpi : referenceDpi) / referenceDpi, minScale, maxScale);
            // Every later GUI call is scaled by this matrix, so W and H are the screen size in GUI
            // units.
            GUI.matrix = Matrix4x4.Scale(new Vector3(_scale, _scale, 1f));
            var W = Screen.width / _scale;
            var H = Screen.height / _scale;
            // IMGUI calls OnGUI for layout, repaint and each input event, and every pass tracks
            // its controls again from scratch.
            _uiRects.Clear();

            var skin = GUI.skin;
            int buttonFont = 14;
            // The font size is set on the shared skin, so every button, label, toggle and text
            // field drawn afterwards uses 14.
            skin.button.fontSize = skin.label.fontSize = skin.toggle.fontSize = skin.textField.fontSize = buttonFont;
            _small ??= new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow };

            // Limit lines are drawn first so every bar, ruler and panel paints over them; modals
            // come last so they cover everything.
            LimitLines(W, H);
            TopBar(W);
            Rulers(W, H);
            // The draggable row tags go on after the rulers so their labels are not covered.
            if (_s.ShowLimits)
            {
                LineHandle(sky: true, W, H);
                LineHandle(sky: false, W, H);
                ArenaLabel(W, H);
            }
            LeftEdgeHandle(W, H);
            KeyLabels(W, H);
            MarkLabels(W, H);
            KeyPanel(W, H);
            Palette(W, H);
            Inspector(W, H);
            StatusBar(W, H);
            FloatingReadout(W, H);
            Modals(W, H);

            // The toast sits centred just above the palette for as long as its time lasts.
            if (_toast != null && Time.unscaledTime < _toastUntil)
            {
                GUI.Box(new Rect(W * 0.5f - 200f, H - Bar - 70f, 400f, 30f), _toast);
            }
        }

        /// <summary>
        /// Records a rectangle so pointer input over it is kept from the map, then returns it
        /// unchanged for drawing.
        /// </summary>
        private Rect Track(Rect r) { _uiRects.Add(r); return r; }

        /// <summary>
        /// Tracks the rectangle even when GUI.enabled is false, so greyed buttons still block
        /// painting; the highlight tint is undone straight after drawing so it does not spread to
        /// the next control.
        /// </summary>
        private bool Button(Rect r, string label, bool active = false)
        {
            Track(r);
            Color was = GUI.backgroundColor;
            if (active)
            {
                GUI.backgroundColor = new Color(0.91f, 0.27f, 0.38f);
            }
            bool pressed = GUI.Button(r, label);
            GUI.backgroundColor = was;
            return pressed;
        }

        // --- top bar -------------------------------------------------------

        private void TopBar(float W)
        {
            // The whole bar is tracked, not just its buttons, so gaps between buttons do not paint
            // on the map.
            Track(new Rect(0f, 0f, W, Bar));
            GUI.Box(new Rect(0f, 0f, W, Bar), GUIContent.none);

            _tx = 6f;
            if (Button(Next(70f), "NEW")) { _modal = Modal.New; }
            if (Button(Next(70f), "LOAD")) { _modal = Modal.Load; _pasteJson = ""; }
            // SAVE reports the name returned by the session with .json added, and any compile
            // summary on a second line.
            if (Button(Next(70f), "SAVE")) { string n = _s.Save(); string cs = _s.TakeCompileSummary(); Toast("Saved " + n + ".json" + (string.IsNullOrEmpty(cs) ? "" : "\n" + cs), 5f); }
            if (Button(Next(96f), "DEV LOAD")) { _modal = Modal.DevLoad; _scroll2 = Vector2.zero; }
            if (Button(Next(96f), "DEV SAVE")) { DevSave(); }
            // The exported JSON is copied to the clipboard and also kept in _jsonOut so the JSON
            // dialog can show it.
            if (Button(Next(80f), "JSON"))
            {
                _jsonOut = _s.ExportJson();
                GUIUtility.systemCopyBuffer = _jsonOut;
                _modal = Modal.Json;
                Toast("JSON copied to clipboard");
            }
            if (Button(Next(80f), "CHECK"))
            {
                _s.Validate(true);
                _modal = Modal.Issues;
            }
            // Play is called only when the button is pressed, since && stops at the first false;
            // the issues list opens only when Play returns false.
            if (Button(Next(80f), "▶ PLAY") && !_s.Play()) { _modal = Modal.Issues; }

            _tx += Pad;
            // A disabled button is drawn greyed and ignores clicks; GUI.enabled is put back to
            // true afterwards or every later control would stay disabled.
            GUI.enabled = _s.History.CanUndo;
            if (Button(Next(70f), "UNDO")) { _s.Undo(); }
            GUI.enabled = _s.History.CanRedo;
            if (Button(Next(70f), "REDO")) { _s.Redo(); }
            GUI.enabled = true;

            _tx += Pad;
            if (Button(Next(44f), "－")) { _cam.ZoomStep(false); }
            if (Button(Next(60f), "FIT")) { _cam.Fit(_s.Level); }
            if (Button(Next(44f), "＋")) { _cam.ZoomStep(true); }
            // Zoom as a percentage of 20 pixels per cell: pixels per cell divided by 20, times
            // 100, so 30 pixels per cell reads 150%.
            GUI.Label(new Rect(_tx, 6f, 60f, 46f), Mathf.RoundToInt((_cam.PixelsPerCell / RulerH) * LineLabelWidth) + "%");
            _tx += 64f;
            if (Button(Next(56f), "GRID", _s.ShowGrid)) { _s.ShowGrid = !_s.ShowGrid; }
            if (Button(Next(64f), "RULERS", _s.ShowRulers)) { _s.ShowRulers = !_s.ShowRulers; }
            // The KEY button is Bar wide, 52 units.
            if (Button(Next(Bar), "KEY", _s.ShowKey)) { _s.ShowKey = !_s.ShowKey; }
            if (Button(Next(72f), "LIMITS", _s.ShowLimits)) { _s.ShowLimits = !_s.ShowLimits; }
            // Each tap moves the level to the next art theme in ThemeOptions order.
            if (Button(Next(150f), "ART: " + ThemeLabel())) { CycleTheme(); }

            _tx += Pad;
            // The label takes all space left after the buttons; a trailing bullet marks unsaved
            // changes.
            GUI.Label(new Rect(_tx, 6f, W - _tx - 6f, 46f), _s.Level.Name + (_s.Dirty ? " •" : "") + "   " + _s.Level.Width + "×" + _s.Level.Height);
        }

        /// <summary>
        /// Builds the cycle of art themes: the empty string for the default comes first, then each
        /// distinct non-empty id from the theme_art resource's sets array, in file order.
        /// </summary>
        private string[] ThemeOptions()
        {
            var list = new List<string> { "" };
            try
            {
                var ta = Resources.Load<TextAsset>("Config/theme_art");
                var root = ta != null ? MiniJson.ParseObject(ta.text) : null;
                var sets = root != null ? MiniJson.Arr(root, "sets") : null;
                if (sets != null)
                {
                    foreach (var o in sets)
                    {
                        if (o is JsonObject jo)
                        {
                            var id = MiniJson.Str(jo, "id", "");
                            if (!string.IsNullOrEmpty(id) && !list.Contains(id))
                            {
                                list.Add(id);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            // With no ids found, three built-in names follow the default.
            if (list.Count == 1) { list.Add("tree"); list.Add("sky"); list.Add("underground"); }
            var cur = _s.Level.Theme;
            // A theme on the level that the list lacks is placed just after the default, so
            // cycling from it still moves forward.
            if (!string.IsNullOrEmpty(cur) && !list.Contains(cur))
            {
                list.Insert(1, cur);
            }
            return list.ToArray();
        }

        private string ThemeLabel() => string.IsNullOrEmpty(_s.Level.Theme) ? "default" : _s.Level.Theme;

        private void CycleTheme()
        {
            var opts = ThemeOptions();
            // A null theme is looked up as the empty default. With options "", tree, sky,
            // underground, the theme sky sits at index 2 and becomes underground, and underground
            // wraps to index 0, the default.
            var i = System.Array.IndexOf(opts, _s.Level.Theme ?? "");
            _s.SetTheme(opts[(i + 1) % opts.Length]);
            Toast("Art theme: " + ThemeLabel() + ". It changes the hazard art when you PLAY, and is saved with the level.", 3f);
        }

        /// <summary>
        /// Lays buttons left to right at a fixed y of 3 and height 46, with 6 units between them.
        /// </summary>
        private Rect Next(float w)
        {
            var r = new Rect(_tx, 3f, w, 46f);
            _tx += w + 6f;
            return r;
        }

        // --- palette -------------------------------------------------------

        private void Palette(float W, float H)
        {
            // The palette sits directly above the 22-unit status bar.
            float top = H - Bar - 22f;
            Track(new Rect(0f, top, W, Bar));
            GUI.Box(new Rect(0f, top, W, Bar), GUIContent.none);
            // Sixteen tools: size them to fit the bar instead of overflowing it.
            float w = Mathf.Min(96f, (W - 6f) / Tools.Length - 6f);
            float x = 6f;
            foreach (var def in Tools)
            {
                // A button is highlighted when its Is test matches the current tool; pressing it
                // always hands the session a new tool instance, even for the tool already in use.
                if (Button(new Rect(x, top + 3f, w, 42f), def.Label, def.Is(_s.Tool)))
                {
                    _s.SetTool(def.Make());
                }
                x += w + 6f;
            }
        }

        // --- status --------------------------------------------------------

        private void StatusBar(float W, float H)
        {
            var r = new Rect(0f, H - 22f, W, 22f);
            Track(r);
            GUI.Box(r, GUIContent.none);
            // The cell part appears only while a hovered cell lies inside the level.
            string where = HoverCell is GridPos c && _s.Level.InBounds(c)
                ? "Cell " + c + "  " + AboveGroundText(c) + "   "
                : "";
            GUI.Label(new Rect(6f, H - 22f, W - 12f, 22f), where + "Tool: " + (_s.Tool != null ? _s.Tool.Name : "–") + "    " + _s.StatusCounts());
        }

        /// <summary>
        /// Where a cell sits against the ground line, in words a designer reads: 5 cells above the
        /// ground, or on the ground row, or 3 below.
        /// </summary>
        private string AboveGroundText(GridPos c)
        {
            // Rows grow downward, so the ground row minus the cell's row is positive above the
            // ground. With the ground at row 20, row 15 reads "5 above ground" and row 23 reads "3
            // below ground line"; the suffix is added when the ground line is the automatic one.
            int above = _s.EffectiveGroundRow - c.y;
            string suffix = _s.GroundIsAuto ? " (default kill line)" : "";
            if (above > 0) return above + " above ground" + suffix;
            if (above == 0) return "on the ground line" + suffix;
            return (-above) + " below ground line" + suffix;
        }

        // --- rulers --------------------------------------------------------

        private static int LabelStep(float pixelsPerCell)
        {
            // Picks the smallest step at which neighbouring labels sit at least 30 pixels apart:
            // at 8 pixels per cell, 1 and 2 give 8 and 16, so 5 is chosen at 40.
            int[] steps = { 1, 2, 5, 10, 20, 50, 100 };
            foreach (var s in steps)
            {
                if (s * pixelsPerCell >= 30f)
                {
                    return s;
                }
            }
            // Below 0.3 pixels per cell even 100 is too tight, and every 200th cell is labelled.
            return 200;
        }

        private void Rulers(float W, float H)
        {
            if (!_s.ShowRulers)
            {
                return;
            }
            var level = _s.Level;
            float top = Bar, bottom = H - Bar - 22f;
            // Two label columns down the left: row numbers, then rows counted from the ground.
            float left = LeftRulerW;
            var corner = new Rect(0f, top, left, RulerH);
            var colRuler = new Rect(left, top, W - left, RulerH);
            var rowRuler = new Rect(0f, top + RulerH, left, bottom - top - RulerH);
            // The corner and both rulers are tracked so pointer input over them does not reach the
            // map.
            Track(corner);
            Track(colRuler);
            Track(rowRuler);
            GUI.Box(corner, GUIContent.none);
            GUI.Box(colRuler, GUIContent.none);
            GUI.Box(rowRuler, GUIContent.none);
            var oldColour = GUI.contentColor;
            GUI.contentColor = new Color(1f, 1f, 1f, 0.7f);
            GUI.Label(new Rect(0f, top, RulerW, RulerH), "row", _small);
            GUI.contentColor = new Color(0.85f, 0.6f, 0.3f);
            GUI.Label(new Rect(RulerW, top, RulerW, RulerH), "ground", _small);
            GUI.contentColor = new Color(1f, 1f, 1f, 0.85f);

            int step = LabelStep(_cam.PixelsPerCell);
            // Columns.
            _cam.VisibleCells(level, out var c0, out _, out var c1, out _);
            _cam.VisibleRows(out var r0, out var r1);
            for (int x = c0; x < c1; x++)
            {
                // Only every step-th column is labelled.
                if (x % step != 0)
                {
                    continue;
                }
                // A label is centred on its cell and skipped if its 34-unit width would cross into
                // the row ruler or past the right edge.
                float sx = W2G(new Vector2(x + 0.5f, 0f)).x;
                if (sx - 17f < left || sx + 17f > W)
                {
                    continue;
                }
                GUI.Label(new Rect(sx - 17f, top + 2f, RulerW, RulerH - 4f), x.ToString(), _small);
            }
            // Rows, including rows below the map for the ground plane.
            int ground = _s.EffectiveGroundRow;
            for (int row = r0; row < r1; row++)
            {
                // Each label is centred on its row and skipped unless its 16-unit height fits
                // wholly inside the row ruler.
                float sy = W2G(new Vector2(0f, -(row + 0.5f))).y;
                if (sy - 8f < rowRuler.yMin || sy + 8f > rowRuler.yMax)
                {
                    continue;
                }
                if (row % step == 0)
                {
                    GUI.contentColor = new Color(1f, 1f, 1f, 0.85f);
                    GUI.Label(new Rect(0f, sy - 8f, RulerW, 16f), row.ToString(), _small);
                }
                // C#'s % keeps the sign of the dividend, so rows below the ground give negative
                // counts that still divide evenly; with ground 20 and step 5, rows 15, 20 and 25
                // read 5, 0 and −5.
                if ((ground - row) % step == 0)
                {
                    GUI.contentColor = new Color(0.85f, 0.6f, 0.3f);
                    GUI.Label(new Rect(RulerW, sy - 8f, RulerW, 16f), (ground - row).ToString(), _small);
                }
            }
            GUI.contentColor = oldColour;
        }

        // --- level limits: sky, ground, arena -----------------------------

        /// <summary>World x where the "sky"/"ground" tag is drawn for that line (a fixed fraction across the screen, kept within the level's span).</summary>
        public float LineLabelWorldX(bool sky)
        {
            // Sky on the left and ground on the right keeps the two tags from overlapping at any fraction.
            float frac = sky ? 0.42f : 0.62f;
            float wx = _cam.ScreenToWorld(new Vector2(Screen.width * frac, 0f)).x;
            _s.LimitSpan(out var a, out var b);
            return Mathf.Clamp(wx, a, b);
        }

        /// <summary>Sky, ground and arena as full-width lines so the designer sees the targets while painting.</summary>
        private void LimitLines(float W, float H)
        {
            // Only solid fills are drawn and there is no input, so only the repaint pass needs to
            // run.
            if (!_s.ShowLimits || Event.current.type != EventType.Repaint)
            {
                return;
            }
            var level = _s.Level;
            // Lines stop below the column ruler when it is shown, and above the palette.
            float top = _s.ShowRulers ? Bar + RulerH : Bar;
            float bottom = H - Bar - 22f;
            float left = LeftRulerW;
            _s.LimitSpan(out float lo, out float hi);
            // While a line is being dragged it lives in the drag field, not the level.
            int skyRow = DragSkyRow ?? (level.SkyRow >= 0 ? level.SkyRow : 0);
            int groundRow = DragGroundRow ?? _s.EffectiveGroundRow;
            bool skyIsDefault = level.SkyRow < 0 && !DragSkyRow.HasValue;
            bool groundIsDefault = _s.GroundIsAuto && !DragGroundRow.HasValue;
            // The gap left in each line for its tag: 110 units against a 100-unit tag, leaving 5
            // on each side.
            float labelW = 110f;

            var sky = new Color(0f, 0.9f, 1f, skyIsDefault ? 0.4f : 0.9f);
            var ground = new Color(0.62f, 0.4f, 0.18f, groundIsDefault ? 0.35f : 0.8f);
            // A fainter default means "not set" - the stronger colour means it is a deliberate line.
            HLine(-groundRow, lo, hi, ground, LineLabelWorldX(false), labelW, left, W, top, bottom);
            HLine(-skyRow, lo, hi, sky, LineLabelWorldX(true), labelW, left, W, top, bottom);

            // The arena's top edge gets a gap mid-way for ArenaLabel; its bottom edge has a zero
            // gap and draws whole.
            var arena = level.Arena;
            if (arena != null)
            {
                var r = _s.ArenaDisplayRect(arena);
                var c = OverlayView.ArenaBoxColor;
                HLine(-r.y, r.x, r.Right, c, r.x + r.w * 0.5f, labelW, left, W, top, bottom);
                HLine(-r.Bottom, r.x, r.Right, c, r.x + r.w * 0.5f, 0f, left, W, top, bottom);
                VLine(r.x, -r.y, -r.Bottom, c, left, W, top, bottom);
                VLine(r.Right, -r.y, -r.Bottom, c, left, W, top, bottom);
            }
        }

        /// <summary>
        /// Draws a solid rectangle by tinting the built-in white texture, then restores the
        /// previous tint.
        /// </summary>
        private static void Fill(Rect r, Color c)
        {
            var was = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = was;
        }

        /// <summary>
        /// Draws a horizontal line from world x0 to x1 at world y wy, leaving a gap of the given
        /// width centred on gapCentre for a tag; the whole line is skipped if its y lies outside
        /// top to bottom.
        /// </summary>
        private void HLine(float wy, float x0, float x1, Color c, float gapCentre, float gap, float left, float W, float top, float bottom)
        {
            float sy = W2G(new Vector2(0f, wy)).y;
            if (sy < top || sy > bottom)
            {
                return;
            }
            float s0 = W2G(new Vector2(x0, wy)).x;
            float s1 = W2G(new Vector2(x1, wy)).x;
            float gx = W2G(new Vector2(gapCentre, wy)).x;
            // With gap 0, a0 equals a1 and the two segments meet, giving one unbroken line.
            float a0 = gx - gap * 0.5f, a1 = gx + gap * 0.5f;
            Seg(s0, Mathf.Min(s1, a0), sy, c, left, W);
            Seg(Mathf.Max(s0, a1), s1, sy, c, left, W);
        }

        /// <summary>
        /// Clips the segment to the map area between the row ruler and the right edge, and draws
        /// nothing if no length is left.
        /// </summary>
        private static void Seg(float xa, float xb, float y, Color c, float left, float W)
        {
            xa = Mathf.Max(xa, left);
            xb = Mathf.Min(xb, W);
            if (xb <= xa)
            {
                return;
            }
            Fill(new Rect(xa, y - LimitThick * 0.5f, xb - xa, LimitThick), c);
        }

        /// <summary>
        /// Vertical counterpart of HLine with no gap: skipped when its x lies off the map area and
        /// clipped to top and bottom.
        /// </summary>
        private void VLine(float wx, float wyTop, float wyBottom, Color c, float left, float W, float top, float bottom)
        {
            float sx = W2G(new Vector2(wx, 0f)).x;
            if (sx < left || sx > W)
            {
                return;
            }
            // World top has the smaller GUI y because GUI y grows downward.
            float a = Mathf.Max(W2G(new Vector2(wx, wyTop)).y, top);
            float b = Mathf.Min(W2G(new Vector2(wx, wyBottom)).y, bottom);
            if (b <= a)
            {
                return;
            }
            Fill(new Rect(sx - LimitThick * 0.5f, a, LimitThick, b - a), c);
        }

        /// <summary>Draws the arena's name over its top edge, mid-way along the line.</summary>
        private void ArenaLabel(float W, float H)
        {
            // The label is drawn only on repaint and only when an arena exists.
            var arena = _s.Level.Arena;
            if (arena == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            var r = _s.ArenaDisplayRect(arena);
            var sp = W2G(new Vector2(r.x + r.w * 0.5f, -r.y));
            float top = _s.ShowRulers ? Bar + RulerH : Bar;
            float bottom = H - Bar - 22f;
            // A 100-unit box centred on the middle of the arena's top edge, matching the gap
            // LimitLines leaves there.
            var rect = new Rect(sp.x - 50f, sp.y - 11f, LineLabelWidth, 22f);
            // The label is hidden whole rather than clipped when any part would fall outside the
            // map area.
            if (rect.yMin < top || rect.yMax > bottom || rect.xMin < LeftRulerW || rect.xMax > W)
            {
                return;
            }
            // Colour, size and weight are put back afterwards because _small is shared with the
            // rulers and tags.
            var was = GUI.contentColor;
            int fontWas = _small.fontSize;
            FontStyle styleWas = _small.fontStyle;
            GUI.contentColor = OverlayView.ArenaBoxColor;
            _small.fontSize = 13;
            _small.fontStyle = FontStyle.Bold;
            GUI.Label(rect, "Arena", _small);
            GUI.contentColor = was;
            _small.fontSize = fontWas;
            _small.fontStyle = styleWas;
        }

        /// <summary>
        /// Draggable tag for a painting choice line. The screen sets it with the pointer and saves
        /// on release (no keyboard field to lose). Tap-drag starts; double tap resets to default.
        /// </summary>
        private void LineHandle(bool sky, float W, float H)
        {
            var level = _s.Level;
            // While dragging, the drag field supplies the row; otherwise the saved row, with an
            // unset sky row shown at 0.
            int row = (sky ? DragSkyRow : DragGroundRow) ?? (sky ? (level.SkyRow >= 0 ? level.SkyRow : 0) : _s.EffectiveGroundRow);
            // Distinct hints give the sky and ground handles separate control ids, which IMGUI
            // uses to hand mouse capture to one control.
            int id = GUIUtility.GetControlID(sky ? 7001 : 7002, FocusType.Passive);
            float top = _s.ShowRulers ? Bar + RulerH : Bar;
            float bottom = H - Bar - 22f;
            var g = W2G(new Vector2(LineLabelWorldX(sky), -row));
            var rect = new Rect(g.x - 50f, g.y - 11f, 100f, 22f);
            // The handle is tracked and clickable only when its whole box fits inside the map
            // area.
            bool visible = rect.yMin >= top && rect.yMax <= bottom && rect.xMin >= LeftRulerW && rect.xMax <= W;
            if (visible)
            {
                Track(rect);
            }

            var ev = Event.current;
            // GetTypeForControl sends mouse events to this control while it holds hotControl, so
            // the drag keeps working after the pointer leaves the tag.
            switch (ev.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (visible && ev.button == 0 && rect.Contains(ev.mousePosition))
                    {
                        // A double tap resets the line through ClearLine and does not start a
                        // drag.
                        if (ev.clickCount >= 2)
                        {
                            _s.ClearLine(sky);
                        }
                        else
                        {
                            // Capturing the mouse and seeding the drag field with the current row
                            // means a release without movement saves the same row.
                            GUIUtility.hotControl = id;
                            if (sky) DragSkyRow = row; else DragGroundRow = row;
                        }
                        ev.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        var ps = ev.mousePosition;
                        // GUI mouse coordinates are turned back into bottom-origin screen pixels
                        // (times scale, y flipped) before the camera converts them; the negated
                        // world y, rounded, is the row. Sky is held to 0 to Height − 1, ground to
                        // 1 to Height + 200, so with Height 22 the ground can go down to row 222.
                        int v = Mathf.Clamp(Mathf.RoundToInt(-_cam.ScreenToWorld(new Vector2(ps.x * _scale, Screen.height - ps.y * _scale)).y),
                            sky ? 0 : 1, sky ? level.Height - 1 : level.Height + 200);
                        if (sky) DragSkyRow = v; else DragGroundRow = v;
                        ev.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        // The drag field is cleared before SetLine so the next drawing reads the
                        // value from the level rather than the drag.
                        int final = sky ? (DragSkyRow ?? row) : (DragGroundRow ?? row);
                        if (sky) DragSkyRow = null; else DragGroundRow = null;
                        _s.SetLine(sky, final);
                        ev.Use();
                    }
                    break;
            }

            // The tag reads "(not set)" or "(default)" only for an unset line that is not being
            // dragged; otherwise it shows the row number.
            if (visible && ev.type == EventType.Repaint)
            {
                bool dflt = sky ? level.SkyRow < 0 : _s.GroundIsAuto;
                string tag = (sky ? "sky" : "ground") + (dflt && !(sky ? DragSkyRow : DragGroundRow).HasValue
                    ? (sky ? " (not set)" : " (default)")
                    : " " + row);
                Color was = GUI.backgroundColor;
                Color textWas = GUI.contentColor;
                GUI.backgroundColor = sky ? new Color(0f, 0.7f, 0.8f) : new Color(0.5f, 0.32f, 0.14f);
                GUI.contentColor = Color.white;
                GUI.Box(rect, tag);
                GUI.backgroundColor = was;
                GUI.contentColor = textWas;
            }
        }

        /// <summary>
        /// The handle at the level's left edge for adding columns there. Dragging it left both
        /// widens the level and moves everything the designer has placed right by the same amount.
        /// </summary>
        private void LeftEdgeHandle(float W, float H)
        {
            var level = _s.Level;
            // Its own hint keeps this handle's control id apart from the two line handles.
            int id = GUIUtility.GetControlID(7003, FocusType.Passive);
            float top = _s.ShowRulers ? Bar + RulerH : Bar;
            float bottom = H - Bar - 22f;

            // The handle follows the vertical middle of the screen so it stays in view as the
            // camera pans.
            float row = _cam.ScreenToWorld(new Vector2(0f, Screen.height * 0.5f)).y;
            // During a drag the handle sits at the new left edge, DragLeftCols columns left of
            // world x 0.
            float x = DragLeftCols.HasValue ? -DragLeftCols.Value : 0f;
            var g = W2G(new Vector2(x, row));
            string label = DragLeftCols.HasValue ? "+" + DragLeftCols.Value + " columns" : "< extend left";
            var rect = new Rect(g.x + 4f, g.y - 11f, 116f, 22f);
            bool visible = rect.yMin >= top && rect.yMax <= bottom && rect.xMin >= LeftRulerW && rect.xMax <= W;
            if (visible)
            {
                Track(rect);
            }

            var ev = Event.current;
            switch (ev.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (visible && ev.button == 0 && rect.Contains(ev.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        // A drag starts at zero added columns.
                        DragLeftCols = 0;
                        ev.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        var ps = ev.mousePosition;
                        var world = _cam.ScreenToWorld(new Vector2(ps.x * _scale, Screen.height - ps.y * _scale));
                        // Columns added equal how far left of world x 0 the pointer is, rounded:
                        // at world x −12.4 that is 12. The upper bound keeps the level at most
                        // 5000 columns wide, so a 200-wide level can add up to 4800.
                        DragLeftCols = Mathf.Clamp(Mathf.RoundToInt(-world.x), 0, 5000 - level.Width);
                        ev.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        int add = DragLeftCols ?? 0;
                        DragLeftCols = null;
                        // A release at or right of the current left edge adds nothing and shows no
                        // toast.
                        if (add > 0)
                        {
                            // ExtendLeft widens the level and the toast reports the same shift the
                            // session applies to placed content.
                            _s.ExtendLeft(add);
                            Toast("Added " + add + " columns on the left; everything moved right by " + add, 4f);
                        }
                        ev.Use();
                    }
                    break;
            }

            if (visible && ev.type == EventType.Repaint)
            {
                Color was = GUI.backgroundColor;
                Color textWas = GUI.contentColor;
                GUI.backgroundColor = new Color(0.25f, 0.25f, 0.4f);
                GUI.contentColor = Color.white;
                GUI.Box(rect, label);
                GUI.backgroundColor = was;
                GUI.contentColor = textWas;
            }
        }

        /// <summary>Plain text, no backplate: a solid box over the A marker hides where it is exactly.</summary>
        private void MarkLabels(float W, float H)
        {
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            var level = _s.Level;
            float top = _s.ShowRulers ? Bar + RulerH : Bar;
            float bottom = H - Bar - 22f;
            // Both marks are labelled at the world height of 30% up the screen, so they stay in
            // view as the camera pans.
            var midRow = _cam.ScreenToWorld(new Vector2(0f, Screen.height * 0.3f)).y;
            // A negative mark column means that mark is not set.
            if (level.MarkA >= 0)
            {
                Tag(W2G(new Vector2(level.MarkA + 0.5f, midRow)), "A start " + level.MarkA, OverlayView.MarkColor, top, bottom, W);
            }
            if (level.MarkZ >= 0)
            {
                Tag(W2G(new Vector2(level.MarkZ + 0.5f, midRow)), "Z end " + level.MarkZ, OverlayView.MarkColor, top, bottom, W);
            }
        }

        /// <summary>
        /// Estimates the label width at 6.6 units per character plus 10, so "A start 12" (10
        /// characters) is 76 wide; a black copy one unit down and right gives the text a shadow,
        /// and the tag is skipped whole if it would leave the map area.
        /// </summary>
        private void Tag(Vector2 g, string text, Color c, float top, float bottom, float W)
        {
            float w = text.Length * 6.6f + 10f;
            var rect = new Rect(g.x - w * 0.5f, g.y - 9f, w, 18f);
            if (rect.yMin < top || rect.yMax > bottom || rect.xMin < LeftRulerW || rect.xMax > W)
            {
                return;
            }
            var was = GUI.contentColor;
            GUI.contentColor = Color.black;
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, _small);
            GUI.contentColor = c;
            GUI.Label(rect, text, _small);
            GUI.contentColor = was;
        }

        /// <summary>Labels for the key measures at the hovered cell, with the current numbers on each.</summary>
        private void KeyLabels(float W, float H)
        {
            // Only the hovered column is checked against the level; rows outside it still get
            // labels.
            if (!_s.ShowKey || !HoverCell.HasValue || HoverCell.Value.x < 0 || HoverCell.Value.x >= _s.Level.Width ||
                Event.current.type != EventType.Repaint)
            {
                return;
            }
            var m = PlayerMetricsStore.Current;
            // A cell spans world y from −y to −(y + 1), so this is the middle of the cell's bottom
            // edge, where the player's feet would stand.
            var cornerW = new Vector2(HoverCell.Value.x + 0.5f, -(HoverCell.Value.y + 1f)); // bottom, centre
            // The body centre is half a player height above the feet; hook and swing labels are
            // placed from it.
            var centre = new Vector2(cornerW.x, cornerW.y + m.PlayerHeight * 0.5f);
            float top = _s.ShowRulers ? Bar + RulerH : Bar;
            float bottom = H - Bar - 22f;
            float air = m.JumpAirTime;

            // Body box on its right, jump arc at its top, hook from its grapple point, swing at its end.
            Tag(W2G(new Vector2(cornerW.x + m.PlayerWidth * 0.5f + 1.6f, cornerW.y + m.PlayerHeight)),
                m.PlayerWidth.ToString("0.#") + " × " + m.PlayerHeight.ToString("0.#"), OverlayView.KeyBody, top, bottom, W);
            // The jump label sits at the apex of the arc: half of RunSpeed × air time across,
            // JumpHeight plus 0.9 up.
            Tag(W2G(new Vector2(cornerW.x + m.RunSpeed * air * 0.5f, cornerW.y + m.JumpHeight + 0.9f)),
                "jump " + m.JumpHeight.ToString("0.##") + " up", OverlayView.KeyJump, top, bottom, W);
            Tag(W2G(new Vector2(cornerW.x + m.JumpFlatDistance, cornerW.y + 0.9f)),
                m.JumpFlatDistance.ToString("0.#") + " across", OverlayView.KeyJump, top, bottom, W);
            // Hook reach depends on the pickup count chosen in the key panel; 0.7071 places the
            // label along a 45° line from the body centre.
            float hook = m.HookLength(_s.KeyPickups);
            Tag(W2G(new Vector2(centre.x + hook * 0.7071f, centre.y + hook * 0.7071f + 0.9f)),
                "hook " + hook.ToString("0.#"), OverlayView.KeyHook, top, bottom, W);
            Tag(W2G(new Vector2(centre.x + m.SwingPumpedLeap, centre.y + 1.5f)),
                "swing ≈" + m.SwingPumpedLeap.ToString("0.#") + " (est.)", OverlayView.KeyLeap, top, bottom, W);
        }

        /// <summary>Legend, with the steppers that change how far the hook and the upgrade reach.</summary>
        private void KeyPanel(float W, float H)
        {
            // The legend sits in the bottom-left corner, just right of the rulers and above the
            // palette.
            if (!_s.ShowKey)
            {
                return;
            }
            var m = PlayerMetricsStore.Current;
            float w = 290f, h = 200f;
            float left = LeftRulerW + 6f;
            float top = H - Bar - 22f - h - 6f;
            Panel(left, top, w, h, "KEY (cells) — hover a cell to place it");
            float y = top + 30f;
            KeyRow(left, ref y, OverlayView.KeyBody, "Māui  " + m.PlayerWidth.ToString("0.#") + " wide × " + m.PlayerHeight.ToString("0.#") + " tall");
            KeyRow(left, ref y, OverlayView.KeyJump, "Jump  " + m.JumpHeight.ToString("0.##") + " high · " + m.JumpFlatDistance.ToString("0.#") + " across");
            KeyRow(left, ref y, OverlayView.KeyHook, "Hook reach  " + m.HookLength(_s.KeyPickups).ToString("0.#") + "  (" + _s.KeyPickups + " pickups)");
            KeyRow(left, ref y, OverlayView.KeyLeap, "Swing leap  ≈" + m.SwingPumpedLeap.ToString("0.#") + "  (estimate)");

            // Pickup count affects the hook, not the body.
            GUI.Label(new Rect(left + 6f, y, 80f, 28f), "Pickups");
            // The pickup count stays between 0 and the metrics' MaxPickups.
            if (Button(new Rect(left + 80f, y, 36f, 28f), "－")) { _s.KeyPickups = Mathf.Max(0, _s.KeyPickups - 1); }
            GUI.Label(new Rect(left + 120f, y, 40f, 28f), _s.KeyPickups.ToString());
            if (Button(new Rect(left + 150f, y, 36f, 28f), "＋")) { _s.KeyPickups = Mathf.Min(m.MaxPickups, _s.KeyPickups + 1); }
            // Reloads the player metrics from their source so changed numbers show straight away.
            if (Button(new Rect(left + 196f, y, w - 196f - 6f, 28f), "reload file")) { PlayerMetricsStore.Reload(); Toast("Reloaded player metrics"); }
            y += 32f;
            string src = PlayerMetricsStore.Source;
            // Only the file name is shown, cut after the last forward or back slash.
            int slash = src.LastIndexOfAny(new[] { '/', '\\' });
            var prev = GUI.contentColor;
            // When the metrics store reports a problem, the problem replaces the source line, in
            // red.
            if (PlayerMetricsStore.Problem != null)
            {
                GUI.contentColor = new Color(1f, 0.6f, 0.6f);
                GUI.Label(new Rect(left + 6f, y, w - 12f, 36f), PlayerMetricsStore.Problem);
            }
            else
            {
                GUI.contentColor = new Color(1f, 1f, 1f, 0.6f);
                GUI.Label(new Rect(left + 6f, y, w - 12f, 22f), "from " + (slash >= 0 ? src.Substring(slash + 1) : src));
            }
            GUI.contentColor = prev;
        }

        /// <summary>
        /// Draws a colour swatch and its text, then moves y down one 22-unit row for the next call.
        /// </summary>
        private void KeyRow(float x, ref float y, Color c, string text)
        {
            var swatch = new Rect(x + 6f, y + Pad, 14f, 10f);
            var was = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(swatch, Texture2D.whiteTexture);
            GUI.color = was;
            GUI.Label(new Rect(x + 6f + RulerH, y, 260f, 22f), text);
            y += 22f;
        }

        // --- floating readout near the cursor ------------------------------

        private void FloatingReadout(float W, float H)
        {
            // Nothing is drawn while a dialog is open or outside the repaint pass.
            if (Event.current.type != EventType.Repaint || _modal != Modal.None)
            {
                return;
            }
            Vector2 m = EdIn.MousePos;
            // The readout hides when the pointer is over any tracked UI or the hovered cell's
            // column is outside the level.
            if (IsPointerOverUI(m) || HoverCell is not GridPos c || c.x < 0 || c.x >= _s.Level.Width)
            {
                return;
            }
            var lines = new List<string>
            {
                "x " + c.x + "   row " + c.y,
            };
            string ground = AboveGroundText(c);
            if (ground.Length > 0)
            {
                lines.Add(ground);
            }
            // A stroke's size is listed while one is in progress, except with the measure tool,
            // which lists its own numbers.
            if (_s.Stroke is GridRect st && !(_s.Tool is MeasureTool))
            {
                lines.Add(st.w + " × " + st.h + " cells");
            }
            if (_s.Tool is MeasureTool && _s.MeasureA is GridPos a && _s.MeasureB is GridPos b)
            {
                // dy is first row minus second row so upward reads positive; from (2, 10) to (5,
                // 6) that is dx 3, dy 4, distance 5.0.
                int dx = b.x - a.x, dy = a.y - b.y;
                lines.Add("dx " + dx + "  dy " + dy);
                lines.Add("distance " + Mathf.Sqrt(dx * dx + dy * dy).ToString("0.0"));
            }
            // The box goes 16 units right of and below the pointer, and flips to the left or above
            // when it would pass the right edge or the palette.
            float px = m.x / _scale + 16f, py = (Screen.height - m.y) / _scale + 16f;
            float bw = 190f, bh = lines.Count * 18f + 8f;
            if (px + bw > W) { px = m.x / _scale - bw - 8f; }
            if (py + bh > H - Bar - 22f) { py = (Screen.height - m.y) / _scale - bh - 8f; }
            GUI.Box(new Rect(px, py, bw, bh), string.Join("\n", lines));
        }

        // --- inspector -----------------------------------------------------

        private void Inspector(float W, float H)
        {
            // At most one panel is shown, picked from the current tool's type; the first matching
            // branch draws and returns.
            var tool = _s.Tool;
            var level = _s.Level;
            float w = 250f;
            float left = W - w - 6f;
            float top = Bar + Pad;
            // Height available between the top bar and the palette, used for the item list.
            float itemH = H - Bar * 2f - 22f - 12f;

            if (tool is PaintTool { Kind: var kind } && kind.IsPlatform())
            {
                Panel(left, top, w, 134f, "Platform");
                // Equal halves with a gutter between them, so the two buttons never share a border.
                float hw = (w - Pad * 3f) / 2f, gap = Pad;
                // Solid and One-way are lit only when Sealed is off, and tapping either one also
                // turns Sealed off; Sealed toggles on its own.
                if (Button(new Rect(left + Pad, top + RulerW, hw, 40f), "Solid", !_s.PaintOneWay && !_s.PaintSealed))
                {
                    _s.PaintOneWay = false;
                    _s.PaintSealed = false;
                }
                if (Button(new Rect(left + Pad + hw + gap, top + RulerW, hw, 40f), "One-way", _s.PaintOneWay && !_s.PaintSealed))
                {
                    _s.PaintOneWay = true;
                    _s.PaintSealed = false;
                }
                if (Button(new Rect(left + Pad, top + RulerW + Btn - 4f, w - Pad * 2f, RulerW), "Sealed (draft, FIX-001)", _s.PaintSealed))
                {
                    _s.PaintSealed = !_s.PaintSealed;
                }
                return;
            }

            if (tool is PaintTool { Kind: CellKind.Hazard })
            {
                Panel(left, top, w, 90f, "Hazard");
                float hw = (w - Pad * 3f) / 2f, gap = Pad;
                if (Button(new Rect(left + Pad, top + RulerW, hw, 40f), "Up", !_s.PaintHazardDown))
                {
                    _s.PaintHazardDown = false;
                }
                if (Button(new Rect(left + Pad + hw + gap, top + RulerW, hw, 40f), "Down", _s.PaintHazardDown))
                {
                    _s.PaintHazardDown = true;
                }
                return;
            }

            if (tool is ArenaTool || tool is BossSpawnTool)
            {
                // The arena tool and the boss position tool share this panel.
                Panel(left, top, w, 300f, "Boss arena");
                float y = top + RulerW;
                GUI.Label(new Rect(left + Pad, y, w, RulerH), "Boss");
                y += 22f;
                // Boss buttons share the width equally; Max(1, …) keeps the division valid when
                // there are no boss ids.
                float cellW = (w - Pad * 2f) / Mathf.Max(1, _s.bossIds.Length);
                for (int i = 0; i < _s.bossIds.Length; i++)
                {
                    if (Button(new Rect(left + Pad + i * cellW, y, cellW - 2f, Btn - 12f), _s.bossIds[i], _s.CurrentBossId == _s.bossIds[i]))
                    {
                        _s.CurrentBossId = _s.bossIds[i];
                        // The session's boss choice always changes; an existing arena is also
                        // updated, as one undo step.
                        if (level.Arena != null) { SideEdit("boss", () => level.Arena.BossId = _s.CurrentBossId); }
                    }
                }
                y += 40f;
                GUI.Label(new Rect(left + Pad, y, w, RulerH), "Gate on the " + (level.Arena != null ? level.Arena.Entry : "–") + " edge");
                y += 22f;
                // Gate buttons are each a quarter of the width.
                float ecw = (w - Pad * 2f) / 4f;
                for (int i = 0; i < ArenaSpec.Entries.Length; i++)
                {
                    string e = ArenaSpec.Entries[i];
                    // Gate, stub, script and remove buttons are disabled until an arena exists.
                    GUI.enabled = level.Arena != null;
                    if (Button(new Rect(left + Pad + i * ecw, y, ecw - 2f, Btn - 12f), e, level.Arena != null && level.Arena.Entry == e))
                    {
                        SideEdit("entry", () => level.Arena.Entry = e);
                    }
                    GUI.enabled = true;
                }
                y += 44f;
                GUI.enabled = level.Arena != null;
                if (Button(new Rect(left + Pad, y, w - Pad * 2f, Btn - 12f), "Stub arena (design later)", level.Arena != null && level.Arena.IsStub))
                {
                    // The new stub state is worked out before the edit runs, so the lambda sets
                    // the toggled value.
                    bool now = level.Arena == null || !level.Arena.IsStub;
                    SideEdit("stub arena", () => level.Arena.SetStub(now));
                }
                y += 40f;
                if (Button(new Rect(left + Pad, y, w - Pad * 2f, Btn - 12f), "Arena script…"))
                {
                    // The dialog opens with the arena's current script JSON and no error.
                    _arenaScript = level.Arena.GetScriptJson();
                    _arenaScriptErr = "";
                    _modal = Modal.ArenaScript;
                }
                y += 40f;
                if (Button(new Rect(left + Pad, y, w - Pad * 2f, Btn - 12f), "Remove arena"))
                {
                    SideEdit("remove arena", () => level.Arena = null);
                }
                GUI.enabled = true;
                GUI.Label(new Rect(left + Pad, y + 40f, w - Pad * 2f, 40f), "Drag a rectangle to draw the arena. Tap inside it with Boss pos to set where the boss appears.");
                return;
            }

            if (tool is MoverTool)
            {
                Panel(left, top, w, 250f, "Mover (new placements)");
                // Changes here shape movers placed from now on, not the ones already in the level.
                var m = _s.MoverTemplate;
                float y = top + RulerW;
                Row(left, ref y, w, "Axis", m.axis == "h" ? "→ right" : "↓ down", () => m.axis = m.axis == "h" ? "v" : "h");
                // Mover length stays within 1 to 12 cells.
                Stepper(left, ref y, w, "Length", m.len, v => m.len = Mathf.Clamp(v, 1, 12));
                // Speed moves in half-cell steps: the stepper counts speed × 2, so 3.0 shows as 6
                // and + gives 7, stored as 3.5; the range is 0.5 to 12 cells per second.
                Stepper(left, ref y, w, "Speed", Mathf.RoundToInt(m.speed * 2f), v => m.speed = Mathf.Clamp(v, 1, 24) * 0.5f, m.speed.ToString("0.0") + " cells/s");
                // Phase toggles between 0 and 0.5.
                Row(left, ref y, w, "Phase", m.phase.ToString("0.0"), () => m.phase = m.phase >= 0.5f ? 0f : 0.5f);
                Row(left, ref y, w, "Surface", m.oneWay ? "One-way" : "Solid", () => m.oneWay = !m.oneWay);
                GUI.Label(new Rect(left + Pad, y, w - Pad * 2f, Btn - 8), "Tap to place, drag along the axis to set the range. Tap an existing mover to change its range.");
                return;
            }

            // Only the item tool's panel takes the full height between the bars.
            if (tool is ItemTool)
            {
                ItemInspector(left, top, w, itemH);
            }
        }

        /// <summary>
        /// A tracked background box with a title line at its top.
        /// </summary>
        private void Panel(float x, float y, float w, float h, string title)
        {
            var r = new Rect(x, y, w, h);
            Track(r);
            GUI.Box(r, GUIContent.none);
            GUI.Label(new Rect(x + Pad, y + Pad, w - Pad * 2f, 22f), title);
        }

        /// <summary>
        /// A label with a button showing the current value; tapping runs the action, then y moves
        /// down 40.
        /// </summary>
        private void Row(float x, ref float y, float w, string label, string value, System.Action onTap)
        {
            GUI.Label(new Rect(x + Pad, y, 80f, Btn - 12f), label);
            if (Button(new Rect(x + 90f, y, w - 90f - Pad, Btn - 12f), value))
            {
                onTap();
            }
            y += 40f;
        }

        /// <summary>
        /// Passes value − 1 or value + 1 to the setter, which does any clamping; display, when
        /// given, replaces the plain number.
        /// </summary>
        private void Stepper(float x, ref float y, float w, string label, int value, System.Action<int> set, string display = null)
        {
            GUI.Label(new Rect(x + Pad, y, 80f, Btn - 12f), label);
            if (Button(new Rect(x + 90f, y, 40f, Btn - 12f), "－")) { set(value - 1); }
            GUI.Label(new Rect(x + 134f, y, w - 134f - 50f, Btn - 12f), display ?? value.ToString());
            if (Button(new Rect(x + w - Pad - 40f, y, 40f, Btn - 12f), "＋")) { set(value + 1); }
            y += 40f;
        }

        /// <summary>Runs an arena / boss edit as one undo step.</summary>
        private void SideEdit(string label, System.Action edit)
        {
            // The command records the level before the edit and Commit records it after, so the
            // command must be created before edit runs; the step is pushed to history and the
            // session is told about the change.
            var cmd = new SideStateCommand(label, _s.Level);
            edit();
            cmd.Commit(_s.Level);
            _s.History.Push(cmd);
            _s.NotifySide();
        }

        /// <summary>
        /// Catalogue kupu to place: the verified pack first, then the designer's own unverified
        /// kupu tagged UNVERIFIED (which saves and counts in totals but is never voiced in the game).
        /// </summary>
        private void ItemInspector(float x, float y, float w, float h)
        {
            Panel(x, y, w, h, "Kupu to place");
            var level = _s.Level;
            float top = y + 30f;
            var view = new Rect(x + Pad, top, w - Pad * 2f, h - 30f - Pad);
            float row = Btn - 10f;
            int verifiedCount = _s.catalogue != null ? _s.catalogue.verified.Count : 0;
            // Content height: one row per verified kupu, per custom kupu and for the unassigned
            // button, plus 260 for the form below.
            float contentH = (verifiedCount + level.CustomItems.Count + 1) * row + 260f;
            // 16 units are kept free on the right for the vertical scrollbar.
            _scroll = GUI.BeginScrollView(view, _scroll, new Rect(0f, 0f, view.width - 16f, contentH));
            float iy = 0f, vw = view.width - 16f;

            // A null item id places markers with no kupu attached.
            if (Button(new Rect(0f, iy, vw, row - 4f), "(unassigned marker)", _s.CurrentItemId == null))
            {
                _s.CurrentItemId = null;
            }
            iy += row;

            GUI.Label(new Rect(0f, iy, vw, RulerH), verifiedCount > 0 ? "Verified kupu" : "Verified kupu — none yet (to confirm with the te reo advisor)");
            iy += 22f;
            if (_s.catalogue != null)
            {
                foreach (var e in _s.catalogue.verified)
                {
                    if (Button(new Rect(0f, iy, vw, row - 4f), e.kupu + "  ·  " + e.english, _s.CurrentItemId == e.id))
                    {
                        _s.CurrentItemId = e.id;
                        // The first time a verified kupu is picked it is copied into the level's
                        // catalogue items as an undo step; later picks only select it.
                        if (level.FindItem(e.id) == null)
                        {
                            SideEdit("add catalogue item", () => level.CatalogueItems.Add(_s.catalogue.ToSpec(e)));
                        }
                    }
                    iy += row;
                }
            }

            GUI.Label(new Rect(0f, iy, vw, RulerH), "Custom kupu in this level (unverified, silent)");
            iy += 22f;
            for (int i = 0; i < level.CustomItems.Count; i++)
            {
                var spec = level.CustomItems[i];
                if (Button(new Rect(0f, iy, vw - 50f, row - 4f), spec.kupu + "  ·  " + spec.english + "  [" + ShortIcon(spec.icon) + "]", _s.CurrentItemId == spec.id))
                {
                    _s.CurrentItemId = spec.id;
                }
                if (Button(new Rect(vw - 46f, iy, 46f, row - 4f), "✕"))
                {
                    // The id is copied before the lambda, which removes the kupu and sets every
                    // cell that used it back to an unassigned marker instead of deleting the cell.
                    string id = spec.id;
                    SideEdit("remove custom item", () =>
                    {
                        level.CustomItems.RemoveAll(c => c.id == id);
                        // The keys are copied to a list because changing dictionary values while
                        // enumerating the dictionary itself would throw.
                        foreach (var k in new List<GridPos>(level.Items.Keys))
                        {
                            if (level.Items[k] == id)
                            {
                                level.Items[k] = null;
                            }
                        }
                    });
                    // A selection pointing at the removed kupu falls back to unassigned.
                    if (_s.CurrentItemId == id)
                    {
                        _s.CurrentItemId = null;
                    }
                }
                iy += row;
            }
            iy += 6f;
            GUI.Label(new Rect(0f, iy, vw, RulerH), "New custom kupu");
            iy += 22f;
            // The field allows at most 40 characters, and KupuText.Filter is applied to whatever
            // was typed each pass.
            string typed = GUI.TextField(new Rect(0f, iy, vw, 30f), _kupu, 40);
            _kupu = KupuText.Filter(typed);
            iy += RulerW;
            const float keyW = RulerW;
            // Macron keys share the row width equally; a tap appends that letter to the kupu text.
            float keyRowW = vw / KupuText.MacronRow.Length;
            for (int k = 0; k < KupuText.MacronRow.Length; k++)
            {
                if (GUI.Button(new Rect(k * keyRowW, iy, keyRowW - 2f, keyW), KupuText.MacronRow[k]))
                {
                    _kupu = _kupu + KupuText.MacronRow[k];
                }
            }
            iy += 38f;
            GUI.Label(new Rect(0f, iy, 60f, 30f), "English");
            _english = GUI.TextField(new Rect(64f, iy, vw - 64f, 30f), _english, 60);
            iy += RulerW;
            var icons = _s.catalogue != null ? new List<string>(_s.catalogue.IconPaths) : new List<string>();
            GUI.Label(new Rect(0f, iy, 60f, 30f), "Icon");
            if (icons.Count == 0)
            {
                GUI.Label(new Rect(64f, iy, vw - 64f, 30f), "no icons in the catalogue asset");
            }
            else
            {
                // The index is clamped each pass because the icon list can be shorter than when it
                // was chosen.
                _iconIndex = Mathf.Clamp(_iconIndex, 0, icons.Count - 1);
                if (GUI.Button(new Rect(64f, iy, keyW, 30f), "‹"))
                {
                    // Steps back with wrap-around: with 5 icons, index 0 becomes (0 + 5 − 1) % 5 =
                    // 4.
                    _iconIndex = (_iconIndex + icons.Count - 1) % icons.Count;
                }
                var sprite = _s.catalogue.IconFor(icons[_iconIndex]);
                if (sprite != null)
                {
                    GUI.DrawTexture(new Rect(102f, iy - 2f, keyW, keyW), sprite.texture, ScaleMode.ScaleToFit);
                }
                GUI.Label(new Rect(140f, iy, vw - 178f, 30f), ShortIcon(icons[_iconIndex]));
                if (GUI.Button(new Rect(vw - keyW, iy, keyW, 30f), "›"))
                {
                    _iconIndex = (_iconIndex + 1) % icons.Count;
                }
            }
            iy += 36f;
            // Add is enabled only for valid kupu text, non-blank English and at least one icon.
            GUI.enabled = KupuText.IsValid(_kupu) && !string.IsNullOrWhiteSpace(_english) && icons.Count > 0;
            if (GUI.Button(new Rect(0f, iy, vw, row - 4f), "Add custom kupu"))
            {
                // Ids already used by custom and catalogue items are passed to MakeId so the new
                // id is built with them in view.
                var taken = new HashSet<string>();
                foreach (var c in level.CustomItems)
                {
                    taken.Add(c.id);
                }
                foreach (var c in level.CatalogueItems)
                {
                    taken.Add(c.id);
                }
                var spec = new ItemSpec
                {
                    id = KupuText.MakeId(_kupu, taken),
                    kupu = _kupu.Trim(),
                    english = _english.Trim(),
                    icon = icons[_iconIndex],
                    audio = null,
                    verified = false,
                };
                // The new kupu is added as one undo step, becomes the current selection, and the
                // form is cleared for the next entry.
                SideEdit("add custom item", () => level.CustomItems.Add(spec));
                _s.CurrentItemId = spec.id;
                _kupu = "";
                _english = "";
                Toast("Added “" + spec.kupu + "” — unverified: shown with a marker, never voiced");
            }
            GUI.enabled = true;
            GUI.EndScrollView();
        }

        /// <summary>The icon's file name without folder or extension.</summary>
        private static string ShortIcon(string path)
        {
            // Only '/' separates folders; a dot at position 0 is not taken as an extension, so a
            // name like ".png" stays whole, while "Icons/bird.png" becomes "bird".
            if (string.IsNullOrEmpty(path))
            {
                return "no icon";
            }
            int slash = path.LastIndexOf('/');
            string file = slash >= 0 ? path.Substring(slash + 1) : path;
            int dot = file.LastIndexOf('.');
            return dot > 0 ? file.Substring(0, dot) : file;
        }

        // --- modals --------------------------------------------------------

        private void Modals(float W, float H)
        {
            if (_modal == Modal.None)
            {
                return;
            }
            GUI.Box(new Rect(0f, 0f, W, H), GUIContent.none);
            GUI.Box(new Rect(0f, 0f, W, H), GUIContent.none); // blocks clicks through

            // The dialog is at most 560 × 460 and keeps a 20-unit margin on each side of smaller
            // screens.
            float w = Mathf.Min(560f, W - 40f), h = Mathf.Min(H - 40f, 460f);
            var r = new Rect((W - w) / 2f, (H - h) / 2f, w, h);
            GUI.Box(r, GUIContent.none);
            float x = r.x + 16f, y = r.y + 16f, fw = w - 32f;

            switch (_modal)
            {
                case Modal.New:
                    GUI.Label(new Rect(x, y, fw, 24f), "New level  (minimum " + 40 + " × " + 22 + "; one viewport is 40 × 22.5)");
                    y += 30f;
                    if (GUI.Button(new Rect(x, y, fw / 2f - 4f, 40f), "Preset: horizontal 200 × 22")) { _newW = "200"; _newH = "22"; }
                    if (GUI.Button(new Rect(x + fw / 2f + 4f, y, fw / 2f - 4f, 40f), "Preset: vertical cavern 40 × 200")) { _newW = "40"; _newH = "200"; }
                    y += 50f;
                    GUI.Label(new Rect(x, y, LineLabelWidth, 30f), "Width");
                    _newW = GUI.TextField(new Rect(x + LineLabelWidth, y, LineLabelWidth, 30f), _newW, 5);
                    y += 36f;
                    GUI.Label(new Rect(x, y, LineLabelWidth, 30f), "Height");
                    _newH = GUI.TextField(new Rect(x + LineLabelWidth, y, LineLabelWidth, 30f), _newH, 5);
                    y += 36f;
                    GUI.Label(new Rect(x, y, LineLabelWidth, 30f), "Name");
                    _newName = GUI.TextField(new Rect(x + LineLabelWidth, y, fw - LineLabelWidth, 30f), _newName, 60);
                    y += 46f;
                    if (GUI.Button(new Rect(x, y, fw / 2f - 4f, 44f), "CREATE"))
                    {
                        // A width or height that does not parse becomes 0, which the minimums then
                        // raise, so "abc" for width gives 40.
                        int.TryParse(_newW, out int nw);
                        int.TryParse(_newH, out int nh);
                        _s.NewLevel(Mathf.Max(40, nw), Mathf.Max(22, nh), _newName);
                        _modal = Modal.None;
                    }
                    if (GUI.Button(new Rect(x + fw / 2f + 4f, y, fw / 2f - 4f, 44f), "Cancel"))
                    {
                        _modal = Modal.None;
                    }
                    break;

                case Modal.Load:
                    GUI.Label(new Rect(x, y, fw, 24f), "Saved levels (" + LevelStore.Dir + ")");
                    y += 28f;
                    // The saved-level list is read again each pass, so a deletion shows at once.
                    var entries = LevelStore.List();
                    // The list's content is at least as tall as its 170-unit view, 44 units per
                    // entry.
                    _scroll2 = GUI.BeginScrollView(new Rect(x, y, fw, 170f), _scroll2, new Rect(0f, 0f, fw - 16f, Mathf.Max(170, entries.Count * 44)));
                    float iy = 0f;
                    foreach (var e in entries)
                    {
                        var entry = e;
                        if (GUI.Button(new Rect(0f, iy, fw - 16f - 60f, 40f), entry.Name + "   (" + entry.Slug + ".json, " + entry.Modified.ToString("yyyy-MM-dd HH:mm") + ")"))
                        {
                            // Loading and closing happen only if LoadJson does not throw; a
                            // failure leaves the dialog open with a toast.
                            try { _s.LoadJson(LevelStore.Load(entry.Slug)); _modal = Modal.None; Toast("Loaded " + entry.Name); }
                            catch (Exception ex) { Toast("Load failed: " + ex.Message, 5f); }
                        }
                        // Deletes that saved level's file straight away.
                        if (GUI.Button(new Rect(fw - 16f - 56f, iy, 56f, 40f), "✕")) { LevelStore.Delete(entry.Slug); }
                        iy += 44f;
                    }
                    GUI.EndScrollView();
                    y += 180f;
                    GUI.Label(new Rect(x, y, fw, 24f), "…or paste level JSON:");
                    y += 26f;
                    _pasteJson = GUI.TextArea(new Rect(x, y, fw, 80f), _pasteJson);
                    y += 88f;
                    // A null clipboard is taken as empty text.
                    if (GUI.Button(new Rect(x, y, fw / 3f - 4f, 44f), "Paste from clipboard")) { _pasteJson = GUIUtility.systemCopyBuffer ?? ""; }
                    if (GUI.Button(new Rect(x + fw / 3f + 2f, y, fw / 3f - 4f, 44f), "LOAD JSON"))
                    {
                        // Migration warnings from loading are counted in the toast; their text is
                        // pointed to in the console.
                        try { var res = _s.LoadJson(_pasteJson); _modal = Modal.None; Toast(res.Warnings.Count == 0 ? "Loaded" : "Loaded with " + res.Warnings.Count + " migration note(s) — see Console", 4f); }
                        catch (Exception ex) { Toast("Not a level: " + ex.Message, 5f); }
                    }
                    if (GUI.Button(new Rect(x + 2f * fw / 3f + 4f, y, fw / 3f - 4f, 44f), "Cancel")) { _modal = Modal.None; }
                    break;

                case Modal.DevLoad:
                    GUI.Label(new Rect(x, y, fw, 24f), "DEV — your saved levels, then the built-in levels (loading a built-in level opens a copy; saving never changes it)");
                    y += 28f;
                    var devEntries = DevLevelStore.List();
                    float vh = h - 120f;
                    // Content height is one 44-unit row per entry plus 30 for a group header, and
                    // at least the view's height.
                    _scroll2 = GUI.BeginScrollView(new Rect(x, y, fw, vh), _scroll2, new Rect(0f, 0f, fw - 16f, Mathf.Max(vh, devEntries.Count * 44f + 30f)));
                    float gy = 0f;
                    string lastGroup = null;
                    foreach (var e in devEntries)
                    {
                        // Entries are labelled by source; a group header is drawn each time the
                        // group differs from the entry before it.
                        string group = e.Source == DevLevelStore.Source.Live ? "YOUR LEVELS — Custom Levels folder"
                            : e.Source == DevLevelStore.Source.Bundled ? "BUILT-IN LEVELS"
                            : "GENERATED — " + e.Batch;
                        if (group != lastGroup)
                        {
                            GUI.Label(new Rect(0f, gy, fw - 16f, 24f), group);
                            gy += 26f;
                            lastGroup = group;
                        }
                        // Built-in and generated entries are marked when a saved copy with the
                        // same name exists.
                        string mark = e.Source != DevLevelStore.Source.Live && e.LiveCopyExists ? "  (a saved copy of this name exists)" : "";
                        if (GUI.Button(new Rect(0f, gy, fw - 16f, 40f), e.Name + "   (" + e.FileName + ")" + mark))
                        {
                            try { var res = _s.LoadProjectFile(e.Path); _modal = Modal.None; Toast(res.Warnings.Count == 0 ? "Loaded " + e.Name : "Loaded " + e.Name + " — " + res.Warnings.Count + " note(s), see Console", 4f); }
                            catch (Exception ex) { Toast("Load failed: " + ex.Message, 5f); }
                        }
                        gy += 44f;
                    }
                    GUI.EndScrollView();
                    if (GUI.Button(new Rect(x, r.yMax - 60f, fw, 44f), "Close")) { _modal = Modal.None; }
                    break;

                case Modal.DevSaveAs:
                    {
                        GUI.Label(new Rect(x, y, fw, 24f), "DEV SAVE — into " + DevLevelStore.LiveDir);
                        y += 30f;
                        GUI.Label(new Rect(x, y, 110f, 30f), "Level name");
                        // Typing a new level name also regenerates the file stem, but only while
                        // the file name has not been edited.
                        string typedName = GUI.TextField(new Rect(x + 110f, y, fw - 110f, 30f), _saveName, 60);
                        if (typedName != _saveName)
                        {
                            _saveName = typedName;
                            if (!_saveFileEdited)
                            {
                                _saveFile = LevelStore.Slug(typedName).Replace('-', '_');
                            }
                        }
                        y += 38f;
                        GUI.Label(new Rect(x, y, 110f, 30f), "File name");
                        // Any edit to the file name stops it following the level name.
                        string typedFile = GUI.TextField(new Rect(x + 110f, y, fw - 110f - 50f, 30f), _saveFile, 60);
                        if (typedFile != _saveFile)
                        {
                            _saveFile = typedFile;
                            _saveFileEdited = true;
                        }
                        GUI.Label(new Rect(x + fw - 46f, y, 46f, 30f), ".json");
                        y += 40f;
                        // The stem is cleaned before building the target path; the message then
                        // says whether the save makes a new file, replaces this level's own file,
                        // or replaces a different file.
                        string safe = DevLevelStore.SafeStem(_saveFile);
                        string target = DevLevelStore.TargetPath(_s.Level, safe);
                        bool exists = File.Exists(target);
                        bool replaces = exists && DevLevelStore.IsSameFile(target, _s.Level.SourcePath);
                        string what = !exists ? "New file " + safe + ".json. Any older file is left untouched."
                            : replaces ? safe + ".json is this level's own file — it is replaced (a backup is made first)."
                            : "Another file already uses " + safe + ".json — saving REPLACES it (a backup is made first).";
                        // A note is added when cleaning changed the typed file name.
                        if (safe != _saveFile.Trim())
                        {
                            what += "\nFile name is cleaned up to letters, digits, - and _ .";
                        }
                        // A note is added when the typed name differs from the level's current
                        // name once trimmed.
                        if (_saveName.Trim() != _s.Level.Name)
                        {
                            what += "\nThe level's name changes from “" + _s.Level.Name + "” to “" + _saveName.Trim() + "”.";
                        }
                        GUI.Label(new Rect(x, y, fw, 70f), what);
                        y += 74f;
                        // The toggle writes straight to the session, so the choice holds even if
                        // the dialog is cancelled.
                        _s.CompileOnSave = GUI.Toggle(new Rect(x, y, fw, RulerH + Pad), _s.CompileOnSave,
                            "Compile on save (uses the A and Z markers): fill from A, fill to the arena end if Z is in an arena, otherwise clip at Z");
                        y += 26f + Pad;
                        if (_s.LoadNotes.Count > 0)
                        {
                            GUI.Label(new Rect(x, y, fw, 24f), "On load the editor reported (these are dropped on save):");
                            y += 26f;
                            // The notes list fills the space down to the buttons, but is never
                            // shorter than 40 units.
                            float lh = Mathf.Max(40f, r.yMax - 70f - y);
                            _scroll2 = GUI.BeginScrollView(new Rect(x, y, fw, lh), _scroll2, new Rect(0f, 0f, fw - 16f, Mathf.Max(lh, _s.LoadNotes.Count * 22f)));
                            for (int i = 0; i < _s.LoadNotes.Count; i++)
                            {
                                GUI.Label(new Rect(0f, i * 22f, fw - 16f, 22f), "• " + _s.LoadNotes[i]);
                            }
                            GUI.EndScrollView();
                        }
                        // SAVE is disabled while the level name is blank.
                        GUI.enabled = _saveName.Trim().Length > 0;
                        if (GUI.Button(new Rect(x, r.yMax - 60f, fw / 2f - 4f, 44f), exists ? "REPLACE (with backup)" : "SAVE"))
                        {
                            // The dialog closes before saving so the result toast is not hidden
                            // behind it.
                            _modal = Modal.None;
                            DevSaveNow(safe, _saveName);
                        }
                        GUI.enabled = true;
                        if (GUI.Button(new Rect(x + fw / 2f + 4f, r.yMax - 60f, fw / 2f - 4f, 44f), "Cancel"))
                        {
                            _modal = Modal.None;
                        }
                        break;
                    }
                case Modal.Issues:
                    bool hasErrors = LevelValidator.HasErrors(_s.Issues);
                    // The heading tells apart no issues, errors that block play, and warnings
                    // only.
                    GUI.Label(new Rect(x, y, fw, 24f), _s.Issues.Count == 0 ? "No problems found." : hasErrors ? "Fix the errors before playing:" : "Warnings only — playable:");
                    y += 28f;
                    _scroll2 = GUI.BeginScrollView(new Rect(x, y, fw, r.height - 120f), _scroll2, new Rect(0f, 0f, fw - 16f, Mathf.Max(r.height - 120f, _s.Issues.Count * 44f)));
                    float py = 0f;
                    foreach (var i in _s.Issues)
                    {
                        var issue = i;
                        var was = GUI.color;
                        GUI.color = issue.Severity == Severity.Error ? new Color(1f, 0.55f, 0.55f) : new Color(1f, 0.9f, 0.6f);
                        // Tapping an issue tied to a cell centres the camera there, zooms in
                        // enough to paint and closes the dialog; issues with no cell do nothing.
                        if (GUI.Button(new Rect(0f, py, fw - 16f, 40f), (issue.Severity == Severity.Error ? "✖ " : "⚠ ") + issue.Message) && issue.Cell is GridPos c)
                        {
                            _cam.CenterOn(c);
                            _cam.EnsurePaintZoom(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
                            _modal = Modal.None;
                        }
                        GUI.color = was;
                        py += 44f;
                    }
                    GUI.EndScrollView();
                    if (GUI.Button(new Rect(x, r.yMax - 60f, fw, 44f), "Close")) { _modal = Modal.None; }
                    break;

                case Modal.ArenaScript:
                    GUI.Label(new Rect(x, y, fw, 24f), "Arena script: entrySequence, restartPoints, phases, transition (JSON)");
                    y += 28f;
                    // The text area grows 16 units per line, so long scripts scroll inside the
                    // view.
                    var content = new Rect(0f, 0f, fw - 16f, Mathf.Max(r.height - 160f, _arenaScript.Split('\n').Length * 16f));
                    _scroll2 = GUI.BeginScrollView(new Rect(x, y, fw, r.height - 160f), _scroll2, content);
                    _arenaScript = GUI.TextArea(new Rect(0f, 0f, fw - 16f, Mathf.Max(r.height - 160f, _arenaScript.Split('\n').Length * 16f)), _arenaScript);
                    GUI.EndScrollView();
                    if (_arenaScriptErr.Length > 0)
                    {
                        GUI.Label(new Rect(x, r.yMax - 100f, fw, 36f), _arenaScriptErr);
                    }
                    if (GUI.Button(new Rect(x, r.yMax - 60f, fw / 2f - 4f, 44f), "APPLY"))
                    {
                        // Check on a clone first so a bad script leaves the arena untouched.
                        string err = null;
                        var text = _arenaScript;
                        if (_s.Level.Arena == null)
                        {
                            err = "There is no arena.";
                        }
                        else
                        {
                            // SetScript returns an error message or null; the clone takes the
                            // first try, so only a script that passes is applied to the real
                            // arena.
                            err = _s.Level.Arena.Clone().SetScript(text);
                            if (err == null)
                            {
                                // The passing script is applied again to the real arena as one
                                // undo step.
                                SideEdit("arena script", () => _s.Level.Arena.SetScript(text));
                            }
                        }

                        // Success closes the dialog; an error stays in the dialog above the
                        // buttons until the next try.
                        if (err == null) { _modal = Modal.None; Toast("Arena script applied"); }
                        else { _arenaScriptErr = err; }
                    }
                    if (GUI.Button(new Rect(x + fw / 2f + 4f, r.yMax - 60f, fw / 2f - 4f, 44f), "Cancel")) { _modal = Modal.None; }
                    break;

                case Modal.Json:
                    GUI.Label(new Rect(x, y, fw, 24f), "Level JSON (already copied to the clipboard)");
                    y += 28f;
                    var ct = new Rect(0f, 0f, fw - 16f, Mathf.Max(r.height - 120f, _jsonOut.Split('\n').Length * 16f));
                    _scroll2 = GUI.BeginScrollView(new Rect(x, y, fw, r.height - 120f), _scroll2, ct);
                    // The text area's return value is not stored, so typing in it does not change
                    // the exported JSON.
                    GUI.TextArea(new Rect(0f, 0f, fw - 16f, Mathf.Max(r.height - 120f, _jsonOut.Split('\n').Length * 16f)), _jsonOut);
                    GUI.EndScrollView();
                    if (GUI.Button(new Rect(x, r.yMax - 60f, fw, 44f), "Close")) { _modal = Modal.None; }
                    break;
            }
        }
    }
}
