using System;
using System.Collections.Generic;
using UnityEngine;

namespace Maui.LevelEditor
{
    /// <summary>
    /// The level being edited and what the tools, views and UI share about it: the current tool
    /// with its paint flags and templates, the undo history, the dirty flag and the change events.
    /// It is also the validation context, since it holds the boss ids and the kupu catalogue.
    /// </summary>
    public class EditorSession : MonoBehaviour, IValidationContext
    {
        /// <summary>Verified kupu and custom icons; set by the host before Awake, may be null.</summary>
        public EditorKupuCatalog catalogue;

        /// <summary>The bosses an arena may name.</summary>
        public string[] bossIds = { ArenaSpec.DefaultBossId };

        /// <summary>The level being edited; never null.</summary>
        public EditorLevel Level { get; private set; }

        /// <summary>Undo and redo for every edit, tools included.</summary>
        public CommandHistory History { get; private set; } = new CommandHistory(200);

        /// <summary>The palette's current tool.</summary>
        public IEditorTool Tool { get; private set; } = new PaintTool(CellKind.Terrain);

        /// <summary>True when the history has moved since the last save, load or new level.</summary>
        public bool Dirty => History.Version != _savedVersion;

        /// <summary>View toggles: not saved, not undone.</summary>
        public bool ShowGrid { get; set; } = true;
        /// <summary>Row and column rulers.</summary>
        public bool ShowRulers { get; set; } = true;
        /// <summary>The player-metrics key.</summary>
        public bool ShowKey { get; set; }
        /// <summary>Sky, ground and arena lines with their drag handles.</summary>
        public bool ShowLimits { get; set; }

        /// <summary>Pickups the key's hook reach assumes.</summary>
        public int KeyPickups { get; set; }

        /// <summary>Item id the Kupu tool places; null places the unassigned marker.</summary>
        public string CurrentItemId { get; set; }

        /// <summary>Boss a new arena names.</summary>
        public string CurrentBossId { get; set; } = ArenaSpec.DefaultBossId;

        /// <summary>Platform and hazard variants, read per painted cell.</summary>
        public bool PaintOneWay { get; set; }
        /// <summary>Paint sealed platforms (wins over one-way).</summary>
        public bool PaintSealed { get; set; }
        /// <summary>Paint hazards facing down.</summary>
        public bool PaintHazardDown { get; set; }

        /// <summary>
        /// The one template new movers clone; the inspector edits this same instance.
        /// </summary>
        public MoverSpec MoverTemplate { get; } = new MoverSpec();

        /// <summary>Measure tool end points; not in the history.</summary>
        public GridPos? MeasureA { get; set; }
        /// <summary>Second measure point.</summary>
        public GridPos? MeasureB { get; set; }

        /// <summary>Press cell to current cell of the gesture in progress, null between gestures.</summary>
        public GridRect? Stroke { get; set; }

        /// <summary>What the last Validate found.</summary>
        public List<ValidationIssue> Issues { get; private set; } = new List<ValidationIssue>();

        /// <summary>The importer's notes on the last load.</summary>
        public List<string> LoadNotes { get; private set; } = new List<string>();

        /// <summary>Run the A/Z compile before each save.</summary>
        public bool CompileOnSave { get; set; } = true;

        /// <summary>The ground row in use, the default kill line when none is set.</summary>
        public int EffectiveGroundRow => Level.EffectiveGroundRow;

        /// <summary>True when no ground row is set.</summary>
        public bool GroundIsAuto => Level.GroundRow < 0;

        /// <summary>The whole level must be redrawn.</summary>
        public event Action LevelReplaced;
        /// <summary>One cell changed.</summary>
        public event Action<GridPos> CellChanged;
        /// <summary>Side state (items, start, arena, movers, lines, theme) changed.</summary>
        public event Action SideChanged;

        private EditorCamera _cam;
        private string _compileSummary;
        private int _savedVersion;

        private void Awake()
        {
            _cam = FindFirstObjectByType<EditorCamera>();
            // A play test leaves its level here; it was never saved, so it comes back dirty.
            Level = PlaytestBridge.EditingLevel ?? new EditorLevel(200, 22, "Untitled");
            // -1 matches no version, so it stays dirty until saved.
            if (PlaytestBridge.EditingLevel != null) _savedVersion = -1;
        }

        private void Start()
        {
            // The views subscribe in OnEnable, after this object's Awake, so the first level is
            // announced here.
            Replaced(true);
        }

        /// <summary>Switches tool, dropping the old tool's gesture if one is in progress.</summary>
        public void SetTool(IEditorTool t)
        {
            if (Stroke != null) CancelGesture();
            Tool = t;
        }

        /// <summary>Drops the gesture in progress and redraws what it had changed.</summary>
        public void CancelGesture()
        {
            Tool?.Cancel(this);
            Stroke = null;
            // The tools' Cancel only raises SideChanged, which does not repaint reverted cells.
            LevelReplaced?.Invoke();
        }

        /// <summary>A tool changed one cell.</summary>
        public void NotifyCell(GridPos p)
        {
            CellChanged?.Invoke(p);
        }

        /// <summary>A tool or panel changed side state.</summary>
        public void NotifySide()
        {
            SideChanged?.Invoke();
        }

        /// <summary>Undoes the last edit.</summary>
        public void Undo()
        {
            History.Undo(Level);
            // A command may change the width (extend left, compile), so everything is redrawn.
            Replaced(false);
        }

        /// <summary>Redoes the last undone edit.</summary>
        public void Redo()
        {
            History.Redo(Level);
            Replaced(false);
        }

        /// <summary>Fills <see cref="Issues"/>; <paramref name="full"/> applies the custom-level rules.</summary>
        public void Validate(bool full)
        {
            Issues = LevelValidator.Validate(Level, this, full);
        }

        /// <summary>Play-tests the level, or returns false when it has errors (see Issues).</summary>
        public bool Play()
        {
            Validate(true);
            if (LevelValidator.HasErrors(Issues)) return false;
            PlaytestBridge.Play(this);
            return true;
        }

        /// <summary>The level as level JSON.</summary>
        public string ExportJson()
        {
            return LevelExporter.ToJson(Level);
        }

        /// <summary>Quick save into the custom levels folder; returns the file's slug.</summary>
        public string Save()
        {
            Compile();
            string slug = LevelStore.Save(Level.Name, ExportJson());
            _savedVersion = History.Version;
            return slug;
        }

        /// <summary>Dev save as <paramref name="stem"/>.json under the name given, backing up a replaced file.</summary>
        public DevLevelStore.SaveResult SaveProject(string stem, string levelName)
        {
            string name = levelName.Trim();
            if (name != Level.Name) SideEdit("rename", () => Level.Name = name);
            Compile();
            var r = DevLevelStore.Save(Level, ExportJson(), stem);
            Level.SourcePath = r.Path;
            _savedVersion = History.Version;
            return r;
        }

        /// <summary>What the last save's compile did, once; null when it did nothing.</summary>
        public string TakeCompileSummary()
        {
            string s = _compileSummary;
            _compileSummary = null;
            return s;
        }

        /// <summary>Replaces the level with the one in <paramref name="json"/>; throws when it is not a level.</summary>
        public LevelImporter.Result LoadJson(string json)
        {
            var res = LevelImporter.Import(json);
            Adopt(res);
            return res;
        }

        /// <summary>Opens a dev level file; a built-in one opens as a copy that saves elsewhere.</summary>
        public LevelImporter.Result LoadProjectFile(string path)
        {
            var res = LevelImporter.Import(DevLevelStore.Read(path), dev: true);
            res.Level.SourcePath = path;
            Adopt(res);
            return res;
        }

        /// <summary>Starts a blank level.</summary>
        public void NewLevel(int w, int h, string name)
        {
            Level = new EditorLevel(w, h, name);
            LoadNotes = new List<string>();
            Fresh();
        }

        /// <summary>Adds <paramref name="n"/> columns on the left, moving everything right, as one undo step.</summary>
        public void ExtendLeft(int n)
        {
            Level.ShiftColumns(n);
            History.Push(new ShiftColumnsCommand(n));
            Replaced(false);
        }

        /// <summary>Sets the sky or ground row as one undo step.</summary>
        public void SetLine(bool sky, int row)
        {
            SideEdit(sky ? "sky" : "ground", () =>
            {
                if (sky) Level.SkyRow = row;
                else Level.GroundRow = row;
            });
        }

        /// <summary>Puts the sky or ground row back to its default.</summary>
        public void ClearLine(bool sky)
        {
            SetLine(sky, -1);
        }

        /// <summary>Sets the art theme ("" = default) as one undo step.</summary>
        public void SetTheme(string theme)
        {
            SideEdit("theme", () => Level.Theme = theme);
        }

        /// <summary>Counts for the status bar.</summary>
        public string StatusCounts()
        {
            EditorLevel lv = Level;
            return lv.CountCells(CellKind.Terrain) + " terrain · " + lv.Items.Count + " kupu · "
                + lv.Movers.Count + " movers · " + (lv.Start != null ? "start" : "no start") + " · "
                + (lv.Arena != null ? "arena" : "no arena");
        }

        /// <summary>World x span of the full-width sky and ground lines.</summary>
        public void LimitSpan(out float lo, out float hi)
        {
            lo = 0f;
            hi = Level.Width;
        }

        /// <summary>The rect drawn for an arena.</summary>
        public GridRect ArenaDisplayRect(ArenaSpec a)
        {
            return a.Rect;
        }

        /// <inheritdoc/>
        public bool BossKnown(string bossId)
        {
            return Array.IndexOf(bossIds, bossId) >= 0;
        }

        /// <inheritdoc/>
        public bool IconKnown(string iconPath)
        {
            return catalogue != null && catalogue.IconFor(iconPath) != null;
        }

        /// <inheritdoc/>
        public GridRect MinArenaSize(string bossId)
        {
            // No boss states a minimum yet.
            return new GridRect(0, 0, 0, 0);
        }

        /// <inheritdoc/>
        public bool BossNeedsCover(string bossId)
        {
            // Te Rā's bursts are survived in shelter, as the validator assumes without a context.
            return true;
        }

        /// <inheritdoc/>
        public int MaxCustomItems => int.MaxValue;

        /// <summary>Runs an edit of the session's own side state (name, sky and ground lines, theme) as one undo step.</summary>
        private void SideEdit(string label, Action edit)
        {
            // The command snapshots the side state before the edit and commits the state after it.
            // Undo then restores exactly what the edit changed, as one step.
            var cmd = new SideStateCommand(label, Level);
            edit();
            cmd.Commit(Level);
            History.Push(cmd);
            // Listeners are told after the history push, so they see the level and the undo stack
            // in step.
            NotifySide();
        }

        /// <summary>Runs the save-time compile when it is on, as one undo step.</summary>
        private void Compile()
        {
            if (!CompileOnSave) return;
            var r = LevelCompiler.Compile(Level);
            if (!r.Changed) return;
            History.Push(r.Command);
            _compileSummary = r.Summary;
            Replaced(false);
        }

        private void Adopt(LevelImporter.Result res)
        {
            Level = res.Level;
            LoadNotes = res.Warnings;
            // The load dialog points the designer to the Console for these.
            foreach (string w in res.Warnings) Debug.Log("[LevelEditor] " + w);
            Fresh();
        }

        /// <summary>A new level starts with an empty history and nothing unsaved.</summary>
        private void Fresh()
        {
            History = new CommandHistory(200);
            _savedVersion = History.Version;
            Replaced(true);
        }

        private void Replaced(bool fit)
        {
            if (fit && _cam != null) _cam.Fit(Level);
            LevelReplaced?.Invoke();
            // OverlayView listens only here, so item icons follow a replaced level too.
            SideChanged?.Invoke();
        }
    }
}
