using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Maui
{
    /// <summary>
    /// The boot screen: one illustration end to end, the title over its plain
    /// ground on the left, and the buttons on a stone plank set into that ground.
    /// No art is a world scene with a sun and props, so there is nothing
    /// sky-shaped in it and nothing photographed to heal — the laws in
    /// docs/MENU_DESIGN.md §2 all came from working with photographs.
    ///
    /// The UI is built in code (no prefab to drift out of sync), follows the
    /// `Phase.Menu` game phase, and swallows input there so the level beneath it
    /// stays frozen.
    /// </summary>
    public class MainMenuView : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // Tunables — docs/MENU_DESIGN.md §2
        public const float ArtWidthPx = 5120f;
        public const float ArtHeightPx = 2160f;

        const float RefW = 1920f;
        const float RefH = 1080f;
        const float Margin = 96f;
        const float ButtonW = 560f;
        const float ButtonH = 82f;
        const float Gap = 10f;

        [Header("Alpha: how to send levels (edit freely; shown on the 'How to send levels' screen)")]
        [TextArea(6, 14)]
        public string sendLevelsText =
            "Thank you for helping build levels!\n\n" +
            "1.  Press \"Open levels folder\" below. A window opens with the levels you have saved.\n" +
            "2.  Select EVERYTHING in that folder and zip it up (right-click, Send to, Compressed (zipped) folder).\n" +
            "3.  Name the zip file with your name, for example  Sam Smith.zip\n" +
            "4.  Email the zip to  levels@game.example";

        [Tooltip("Shown on the 'How to send levels' screen under the steps (F9 report feature).")]
        [TextArea(3, 8)]
        public string reportText = "Something broken, or something felt wrong?\n" +
            "Press F9 at any time. The game pauses, you type what you saw, and a report is saved into this same folder, so it goes in your zip.";

        [Tooltip("Which part of the art stays in view when the screen is a different shape from the art. 0,0 = keep top-left, 1,1 = keep bottom-right. Default favours the right side (the subject) and the top (the head).")]
        public Vector2 artFocus = new Vector2(0.85f, 0.2f);

        [Header("Legibility scrim behind the title and buttons")]
        [Range(0f, 1f)] public float scrimStrength = 0.5f;

        [Tooltip("Logo width in 1920x1080 reference pixels; height follows the sprite's own aspect.")]
        public float logoWidth = 900f;

        [Header("Content (empty list = built-in defaults)")]
        public string titleMain = "Māui:";
        public string titleSub = "Tama Tū";
        // ------------------------------------------------------------------

        // Wiring (auto-found if left empty)
        [Header("Wiring (auto-found if left empty)")]
        public GameManager manager;

        [Header("Title art (any shape; see docs/MENU_DESIGN.md §5). Empty = blocking-out gradient.")]
        public Sprite titleArt;

        [Header("Title logo (transparent PNG, see docs/MENU_DESIGN.md §5.4). Empty = live text title below.")]
        public Sprite titleLogo;

        public Entry[] entries;

        [Header("Button style (docs/MENU_DESIGN.md §5.5). Empty = auto-load from Assets/Resources/UI/, else flat buttons.")]
        [Tooltip("Plank + koru frame cut from the logo (Button_Frame_01.png). Empty = looks for Resources/UI/Button_Frame_01.")]
        public Sprite buttonFrame;

        [Header("Optional")]
        [Tooltip("Menu font. Empty = Resources/UI/Bevan-Regular (the closest open-licence match to the logo lettering), then Unity's built-in font.")]
        public Font font;

        // --- built ---
        readonly List<Button> _buttons = new List<Button>();
        GameObject _root;
        RectTransform _safe;
        RectTransform _stack;
        bool _debugBuilt;
        GameObject _levelPanel;
        RectTransform _artRt;
        float _artAspect = ArtWidthPx / ArtHeightPx;
        Vector2Int _lastScreen;

        static readonly Color ColText = new Color(1f, 0.94f, 0.82f, 1f);

        // Un-framed buttons (flat fallback and the debug panel).
        static readonly Color ColBtn = new Color(0.09f, 0.07f, 0.06f, 0.74f);
        static readonly Color ColBtnHi = new Color(0.86f, 0.52f, 0.16f, 0.95f);
        static readonly Color ColBtnPress = new Color(0.65f, 0.36f, 0.1f, 0.95f);
        static readonly Color ColBtnOff = new Color(0.09f, 0.07f, 0.06f, 0.38f);

        // Framed (plank) buttons: the frame provides the ground for the label,
        // so the colours map onto it rather than laying a panel over it.
        static readonly Color ColFrameNormal = new Color(0.78f, 0.78f, 0.84f, 1f);
        static readonly Color ColFrameHi = new Color(1f, 1f, 1f, 1f);
        static readonly Color ColFramePress = new Color(0.62f, 0.58f, 0.55f, 1f);
        static readonly Color ColFrameOff = new Color(0.5f, 0.5f, 0.56f, 0.8f);

        // Flatter orange for the label, darkened to a grounded indigo so it
        // reads against the trim of the frame.
        static readonly Color ColLabel = new Color(0.98f, 0.67f, 0.27f, 1f);
        static readonly Color ColLabelOutline = new Color(0.03f, 0.055f, 0.20f, 1f);

        /// <summary>
        /// One menu row: the id picks the action in Activate, the reo and English strings are the
        /// labels, and enabled sets whether it can be pressed.
        /// </summary>
        [Serializable]
        public class Entry
        {
            public string id;
            public string reo;
            public string english;
            public bool enabled;
            public Entry() { }
            public Entry(string id, string reo, string english, bool enabled)
            {
                this.id = id; this.reo = reo; this.english = english; this.enabled = enabled;
            }
        }

        // ------------------------------------------------------------------
        // Alpha tweaks.

        // Alpha: a scene (or the community pot) can still bring its own list,
        // so drop credits, add the custom-level and send-level rows after Start,
        // switch the level editor on and keep Exit Game last.
        void AlphaEnsureEntries()
        {
            // This runs only for a list brought in by the scene. An empty or null list gets
            // DefaultEntries instead, which already has this shape.
            var l = new System.Collections.Generic.List<Entry>(entries);
            l.RemoveAll(e => e.id == "credits");
            // FindIndex returns -1 when there is no "start" row, which makes this 0, so the added
            // rows then go to the top of the list.
            int afterStart = l.FindIndex(e => e.id == "start") + 1;
            // The post-increment puts "How to send levels" straight after "Custom Levels" when
            // both are added. Rows the list already has keep their own place.
            if (!l.Exists(e => e.id == "custom")) l.Insert(afterStart++, new Entry("custom", "", "Custom Levels", true));
            if (!l.Exists(e => e.id == "sendlevels")) l.Insert(afterStart, new Entry("sendlevels", "", "How to send levels", true));
            foreach (var e in l) if (e.id == "editor") e.enabled = true;
            // Any existing quit rows, duplicates included, are removed and exactly one is
            // appended, so Exit Game is always the last button.
            l.RemoveAll(e => e.id == "quit");
            l.Add(new Entry("quit", "", "Exit Game", true));
            entries = l.ToArray();
        }

        void QuitGame()
        {
            Application.Quit();
        }

        void TryEnterEditor()
        {
            if (!AlphaEditorHost.Enter())
                ShowAlphaNotice(AlphaEditorHost.LastError);
        }

        Coroutine _noticeCo;
        Text _notice;

        // Shown when a menu action cannot do what the label promised — not built,
        // or refused with a reason. Silence after pressing a button is the worst
        // answer, so the message stays on screen for a few seconds.
        void ShowAlphaNotice(string msg)
        {
            if (_notice == null)
            {
                _notice = MakeText(_safe, msg, 26, new Color(1f, 0.62f, 0.5f, 1f), TextAnchor.UpperCenter);
                _notice.horizontalOverflow = HorizontalWrapMode.Wrap;
                var r = _notice.rectTransform;
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
                r.pivot = new Vector2(0.5f, 1f);
                r.anchoredPosition = new Vector2(0, -20);
                r.sizeDelta = new Vector2(1100, 100);
            }
            _notice.text = msg;
            _notice.gameObject.SetActive(true);
            // Restarting the timer gives a newer message its full time, not what was left of the
            // old one.
            if (_noticeCo != null) StopCoroutine(_noticeCo);
            _noticeCo = StartCoroutine(HideNoticeLater());
        }

        IEnumerator HideNoticeLater()
        {
            // Realtime, so the notice still clears while the game's timeScale is zero.
            yield return new WaitForSecondsRealtime(9f);
            if (_notice != null) _notice.gameObject.SetActive(false);
        }

        // Back to the four buttons: custom levels and the report steps replace
        // one another in the same place, opened from the buttons.
        void AlphaHidePanels()
        {
            if (_customPanel != null) _customPanel.SetActive(false);
            if (_sendPanel != null) _sendPanel.SetActive(false);
        }

        GameObject _customPanel;
        GameObject _sendPanel;
        RectTransform _customContent;
        Text _customStatus;

        void ToggleCustomPanel()
        {
            // A second press on the same button closes the panel. Opening any panel hides the
            // other two first, so only one panel shows at a time in the shared spot.
            if (_customPanel != null && _customPanel.activeSelf) { _customPanel.SetActive(false); return; }
            if (_levelPanel != null) _levelPanel.SetActive(false);
            if (_sendPanel != null) _sendPanel.SetActive(false);
            if (_customPanel == null)
                _customPanel = BuildAlphaPanel("CustomLevelsPanel", 640f, out _customContent);
            // The list is rebuilt on every opening, so files added to the folder since the last
            // opening appear.
            RefreshCustomList();
            _customPanel.SetActive(true);
        }

        void RefreshCustomList()
        {
            // Destroy is deferred to the end of the frame, but the old children are inactive in
            // the layout only after that. The new rows are added in the same call regardless.
            for (int i = _customContent.childCount - 1; i >= 0; i--)
                Destroy(_customContent.GetChild(i).gameObject);

            AddPanelText(_customContent, "Custom Levels", 40, ColLabel, FontStyle.Bold);
            AddPanelButton(_customContent, "Open levels folder", () => AlphaPaths.OpenCustomLevelsDir());

            string[] files;
            // A missing or unreadable folder results in an empty list with a warning, not an
            // exception out of the menu.
            try { files = System.IO.Directory.GetFiles(AlphaPaths.CustomLevelsDir, "*.json"); }
            catch (Exception ex) { files = new string[0]; Debug.LogWarning("[Alpha] " + ex.Message); }
            files = Array.FindAll(files, f =>
            {
                string nm = System.IO.Path.GetFileName(f);
                // Files whose names begin with "_" or "Report_" are left off the list. F9 reports
                // are saved into this same folder, and the "Report_" check keeps them from showing
                // as levels.
                return !nm.StartsWith("_") && !nm.StartsWith("Report_");
            });
            // The sort is case-insensitive ordinal, so the order does not depend on the file
            // system or the machine's culture.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            if (files.Length == 0)
                AddPanelText(_customContent,
                    "No custom levels yet.\n" +
                    "Save a level from the Level Editor, or put a level .json file in the levels folder, then open this list again.",
                    26, ColText, FontStyle.Normal);

            foreach (string f in files)
            {
                // A per-iteration copy, captured by the play callback.
                string path = f;
                AddPanelButton(_customContent, System.IO.Path.GetFileNameWithoutExtension(path), () => PlayCustomFile(path));
            }

            // A new empty status line is made on each refresh, so an old load error disappears
            // when the list is opened again.
            _customStatus = AddPanelText(_customContent, "", 24, new Color(1f, 0.55f, 0.45f, 1f), FontStyle.Normal);
            AddPanelButton(_customContent, "Close", () => _customPanel.SetActive(false));
        }

        void PlayCustomFile(string path)
        {
            try
            {
                string text = System.IO.File.ReadAllText(path);
                // Score goes under the same name the file is listed under, so
                // several levels opened from a pack each keep their own best time.
                AlphaReporter.CustomLevelFile = System.IO.Path.GetFileName(path);
                // The panel is hidden before the level starts. If reading or starting throws, the
                // catch shows it again with the reason.
                _customPanel.SetActive(false);
                manager.StartCustomLevel(text);
            }
            catch (Exception ex)
            {
                // Keep the list on screen with a reason, not a dead menu.
                Debug.LogWarning("[Alpha] Could not start " + path + ": " + ex);
                if (_customPanel != null) _customPanel.SetActive(true);
                if (_customStatus != null) _customStatus.text = "Could not load that level: " + ex.Message;
            }
        }

        void ToggleSendPanel()
        {
            // The send panel is built only once, so later edits to sendLevelsText or reportText
            // show only after a restart.
            if (_sendPanel != null && _sendPanel.activeSelf) { _sendPanel.SetActive(false); return; }
            if (_levelPanel != null) _levelPanel.SetActive(false);
            if (_customPanel != null) _customPanel.SetActive(false);
            if (_sendPanel == null)
            {
                RectTransform content;
                _sendPanel = BuildAlphaPanel("SendLevelsPanel", 760f, out content);
                AddPanelText(content, "How to send levels", 40, ColLabel, FontStyle.Bold);
                AddPanelText(content, sendLevelsText, 27, ColText, FontStyle.Normal);
                AddPanelText(content, reportText, 24, ColText, FontStyle.Normal);
                AddPanelButton(content, "Open levels folder", () => AlphaPaths.OpenCustomLevelsDir());
                AddPanelButton(content, "Copy email address", () => GUIUtility.systemCopyBuffer = "levels@game.example");
                AddPanelText(content, "Folder: " + AlphaPaths.CustomLevelsDir.Replace('\\', '/'), 18,
                             new Color(ColText.r, ColText.g, ColText.b, 0.6f), FontStyle.Normal);
                AddPanelButton(content, "Close", () => _sendPanel.SetActive(false));
            }
            _sendPanel.SetActive(true);
        }

        // Alpha: a vertically scrolling list panel, the same shape as the level select.
        GameObject BuildAlphaPanel(string name, float width, out RectTransform content)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            go.transform.SetParent(_safe, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            // These panels open to the right of the button stack: Margin plus ButtonW plus a gap.
            rt.anchoredPosition = new Vector2(680, 96);
            rt.sizeDelta = new Vector2(width, 760);
            go.GetComponent<Image>().color = new Color(0.05f, 0.04f, 0.03f, 0.88f);

            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(rt, false);
            var vr = (RectTransform)viewport.transform;
            vr.anchorMin = Vector2.zero; vr.anchorMax = Vector2.one;
            vr.offsetMin = new Vector2(20, 16);
            vr.offsetMax = new Vector2(-20, -16);

            var contentGo = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            contentGo.transform.SetParent(vr, false);
            content = (RectTransform)contentGo.transform;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;
            var lay = contentGo.GetComponent<VerticalLayoutGroup>();
            lay.spacing = 12f;
            lay.childControlWidth = lay.childControlHeight = true;
            lay.childForceExpandWidth = true;
            lay.childForceExpandHeight = false;
            contentGo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = go.GetComponent<ScrollRect>();
            scroll.viewport = vr;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;
            // The panel is built hidden; the caller decides when to show it.
            go.SetActive(false);
            return go;
        }

        Text AddPanelText(RectTransform parent, string s, int size, Color col, FontStyle style)
        {
            var t = MakeText(parent, s, size, col, TextAnchor.UpperLeft);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.fontStyle = style;
            return t;
        }

        Button AddPanelButton(RectTransform parent, string label, Action onClick)
        {
            // Panel buttons are always flat (framed is false) and 64 tall, whatever buttonFrame
            // is.
            var b = MakeButton(parent, label, "", true, onClick, 64f, false);
            // A preferred width of -1 leaves width to the list's force-expand, so panel buttons
            // fill the panel instead of keeping ButtonW.
            b.GetComponent<LayoutElement>().preferredWidth = -1f;   // respect the content width
            return b;
        }

        public static Entry[] DefaultEntries() => new[]
        {
            new Entry("start",    "",     "Start Game",      true),
            new Entry("custom",   "",     "Custom Levels",   true),
            new Entry("sendlevels","",    "How to send levels", true),
            new Entry("kupu",     "Kupu", "Vocabulary",      false),
            new Entry("editor",   "",     "Level Editor",    true),
            new Entry("settings", "",     "Settings",        false),
            new Entry("quit",     "",     "Exit Game",      true),
        };

        void Awake()
        {
            if (manager == null) manager = GetComponent<GameManager>();
            if (manager == null) manager = FindFirstObjectByType<GameManager>();

            // The entries must be settled before Build, because BuildStack makes one button per
            // entry and never rebuilds.
            if (entries == null || entries.Length == 0) entries = DefaultEntries();
            else AlphaEnsureEntries();
            // The font and frame are resolved before Build because MakeText and MakeButton read
            // them at build time. Text made without a font would not render.
            if (font == null) font = Resources.Load<Font>("UI/Bevan-Regular");
            if (font == null) font = LoadFont();
            // The frame is resolved before Build because buttons made before a frame is found stay
            // flat.
            if (buttonFrame == null) buttonFrame = LoadSprite("UI/Button_Frame_01");
            EnsureEventSystem();
            Build();
        }

        void Update()
        {
            if (manager == null || _root == null) return;

            bool inMenu = manager.CurrentPhase == GameManager.Phase.Menu;
            if (inMenu != _root.activeSelf)
            {
                _root.SetActive(inMenu);
                // LayoutArt runs again on entering the menu, because the resize check below is
                // skipped while the menu is hidden, so the screen may have changed shape
                // meanwhile.
                if (inMenu) LayoutArt();
                if (inMenu) SelectFirst();
                else
                {
                    // Leaving the menu closes every side panel, so returning to it shows only the
                    // buttons.
                    if (_levelPanel != null) _levelPanel.SetActive(false);
                    AlphaHidePanels();
                }
            }
            if (!inMenu) return;

            // Checked every frame because no event is raised when the window is resized.
            if (Screen.width != _lastScreen.x || Screen.height != _lastScreen.y) LayoutArt();
            // The debug button and panel are built lazily, the first time the menu is shown with
            // DebugMode on. After that they are never removed.
            if (manager.DebugMode && !_debugBuilt) BuildDebug();

            // Controller navigation: nothing selected (mouse last used) → select first on d-pad.
            var es = EventSystem.current;
            // With nothing selected, the arrow keys do nothing in uGUI, so the first up or down
            // press selects a button and then normal navigation takes over.
            if (es != null && es.currentSelectedGameObject == null &&
                (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow)))
                SelectFirst();
        }

        // ------------------------------------------------------------------
        // Build

        void Build()
        {
            // The menu is its own overlay canvas, a child of this object, so hiding _root hides
            // and un-raycasts the whole menu in one step.
            _root = new GameObject("MainMenu", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            _root.transform.SetParent(transform, false);

            var canvas = _root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;                      // above the HUD (sort order 1)

            var scaler = _root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(RefW, RefH);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Height is matched, so the 16:9 layout keeps its vertical size. Wider or narrower
            // screens gain or lose width only.
            scaler.matchWidthOrHeight = 1f;

            // Art, cover-fitted and centred — one illustration, so nothing on it needs holding clear.
            BuildArt(_root.transform);

            // Every anchored element below lives within this safe 16:9 region.
            var safeGo = new GameObject("SafeFrame16x9", typeof(RectTransform), typeof(AspectRatioFitter));
            safeGo.transform.SetParent(_root.transform, false);
            _safe = (RectTransform)safeGo.transform;
            var fit = safeGo.GetComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            fit.aspectRatio = RefW / RefH;

            // Scrim is behind the title block only; the buttons sit on the art's own darkness
            // and the plank, so its fade ends past the midline rather than washing the lower third out.
            BuildScrim();
            BuildTitle();
            BuildStack();
            LayoutArt();
        }

        void BuildArt(Transform parent)
        {
            var go = new GameObject("TitleArt", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;

            _artRt = (RectTransform)go.transform;
            _artRt.anchorMin = _artRt.anchorMax = _artRt.pivot = new Vector2(0.5f, 0.5f);

            bool missing = titleArt == null;
            img.sprite = missing ? MakePlaceholderSprite() : titleArt;
            // The art's own aspect drives the cover fit. Any shape of title art works, while the
            // placeholder uses the 5120x2160 proportions.
            _artAspect = missing ? (ArtWidthPx / ArtHeightPx) : (titleArt.rect.width / titleArt.rect.height);

            if (missing)
            {
                var note = MakeText(go.transform, "TITLE ART PLACEHOLDER  -  5120 x 2160 (blocking-out only, never ships)",
                                    30, new Color(1f, 1f, 1f, 0.45f), TextAnchor.LowerRight);
                var nr = note.rectTransform;
                nr.anchorMin = new Vector2(0.5f, 0f); nr.anchorMax = new Vector2(1f, 0f);
                nr.pivot = new Vector2(1f, 0f);
                nr.offsetMin = new Vector2(0, 24); nr.offsetMax = new Vector2(-260, 80);
            }
        }

        // Cover-fit: fill the screen, keep the art's own proportions, and let the overflow
        // be cropped. artFocus biases which part survives the crop — the screens do not
        // share a shape, so this is what keeps the subject and the head in frame everywhere.
        void LayoutArt()
        {
            if (_artRt == null) return;
            // The size is recorded before the zero-size check, so a minimised window is not laid
            // out again every frame; Update waits for the next real change.
            _lastScreen = new Vector2Int(Screen.width, Screen.height);
            if (Screen.width <= 0 || Screen.height <= 0) return;

            // In reference-canvas units; the scaler matches height, so the canvas is RefH tall.
            float cw = Screen.width * RefH / Screen.height, ch = RefH;
            float h, w;                       // displayed size of the art
            // If the art is at least as wide as the screen shape, fill the height and let the
            // sides overflow. Otherwise fill the width and let the top and bottom overflow. Either
            // way one axis matches exactly and the other is at least as large, so no edge of the
            // screen shows through.
            if (_artAspect >= cw / ch) { h = ch; w = ch * _artAspect; }   // screen is taller/narrower than art: fill height, crop width
            else { w = cw; h = cw / _artAspect; }                         // screen is shorter/wider: fill width, crop height

            // Focus 0.5 centres the crop, 0 keeps the left or top edge, and 1 keeps the right or
            // bottom edge. The value is clamped so the art can never slide past an edge and
            // uncover the screen.
            float fx = Mathf.Clamp01(artFocus.x), fy = Mathf.Clamp01(artFocus.y);
            _artRt.sizeDelta = new Vector2(w, h);
            _artRt.anchoredPosition = new Vector2(
                (w - cw) * 0.5f * (1f - 2f * fx),
                (ch - h) * 0.5f * (1f - 2f * fy)
            );
        }

        void BuildScrim()
        {
            if (scrimStrength <= 0f) return;
            var c = new Color(0.05f, 0.03f, 0.04f, scrimStrength);

            // Solid plate behind the label column, then a fade west of the midline.
            var left = new GameObject("ScrimSolid", typeof(RectTransform), typeof(Image));
            left.transform.SetParent(_safe, false);
            var lr = (RectTransform)left.transform;
            lr.anchorMin = new Vector2(0f, 0f); lr.anchorMax = new Vector2(0f, 1f);
            // The plate's right edge sits on the safe frame's left edge and runs 4000 units to the
            // left, so it also covers the band outside the 16:9 frame on wide screens.
            lr.pivot = new Vector2(1f, 0.5f); lr.sizeDelta = new Vector2(4000f, 0);
            lr.anchoredPosition = Vector2.zero;
            var limg = left.GetComponent<Image>();
            limg.color = c;
            limg.raycastTarget = false;

            var fade = new GameObject("ScrimFade", typeof(RectTransform), typeof(Image));
            fade.transform.SetParent(_safe, false);
            var fr = (RectTransform)fade.transform;
            // The fade spans the left 55% of the safe frame, starting at full scrim strength where
            // the plate ends.
            fr.anchorMin = new Vector2(0f, 0f); fr.anchorMax = new Vector2(0.55f, 1f);
            fr.offsetMin = fr.offsetMax = Vector2.zero;
            var fimg = fade.GetComponent<Image>();
            fimg.sprite = MakeFadeSprite();                     // strong west, gone by the east edge of the left block
            fimg.color = c;
            fimg.raycastTarget = false;

            // The scrim is placed under the title and buttons in the safe frame, whatever order
            // they were built in.
            left.transform.SetAsFirstSibling();
            fade.transform.SetSiblingIndex(1);
        }

        // Horizontal alpha ramp, 1.0 at x=0 down to 0.0 at x=1.
        // texture x=0 at the west.
        static Sprite MakeFadeSprite()
        {
            var tex = new Texture2D(256, 1, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            for (int x = 0; x < 256; x++)
            {
                // Example: at x = 128, t is about 0.502 and alpha is about 0.498^1.6, roughly
                // 0.33. The fade is already a third of the way down at the middle of the block.
                float t = x / 255f;
                float a = Mathf.Pow(1f - t, 1.6f);              // strong west, eases to nothing
                tex.SetPixel(x, 0, new Color(1f, 1f, 1f, a));
            }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 256, 1), new Vector2(0.5f, 0.5f), 100f);
        }

        void BuildTitle()
        {
            if (titleLogo != null)
            {
                // A transparent logo PNG is the right tool over the illustration's own plate —
                // the menu is its diegetic screen (docs/MENU_DESIGN.md §4, §5.4).
                var go = new GameObject("TitleLogo", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(_safe, false);
                var img = go.GetComponent<Image>();
                img.sprite = titleLogo;
                img.preserveAspect = true;
                img.raycastTarget = false;

                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                // The height follows the sprite's own aspect. For example, a 2:1 logo at width 900
                // is 450 tall.
                float aspect = titleLogo.rect.width / titleLogo.rect.height;
                rt.sizeDelta = new Vector2(logoWidth, logoWidth / aspect);
                rt.anchoredPosition = new Vector2(Margin, -56f);
                return;
            }

            // No logo: the same message as live text. The art carries no words of its own.
            var title = MakeText(_safe, titleMain + "\n" + titleSub, 104, ColText, TextAnchor.UpperLeft);
            title.fontStyle = FontStyle.Bold;
            title.lineSpacing = 0.95f;
            var sh = title.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.55f);
            sh.effectDistance = new Vector2(3f, -3f);

            var r = title.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(Margin, -96f);
            r.sizeDelta = new Vector2(1000f, 260f);
        }

        void BuildStack()
        {
            var go = new GameObject("ButtonStack", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            go.transform.SetParent(_safe, false);
            _stack = (RectTransform)go.transform;
            _stack.anchorMin = _stack.anchorMax = Vector2.zero;
            _stack.pivot = Vector2.zero;
            _stack.anchoredPosition = new Vector2(Margin, Margin);

            var lay = go.GetComponent<VerticalLayoutGroup>();
            lay.spacing = Gap;
            lay.childAlignment = TextAnchor.LowerLeft;
            lay.childControlWidth = lay.childControlHeight = true;
            lay.childForceExpandWidth = lay.childForceExpandHeight = false;

            var fit = go.GetComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            foreach (var e in entries)
            {
                // Copied so each button's callback activates its own entry's id.
                var entry = e;
                // A row with a reo label shows it as the main line, with the English text
                // underneath. A row without one shows the English text alone, or adds "coming
                // soon" beneath it when the row is disabled.
                string main = string.IsNullOrEmpty(entry.reo) ? entry.english : entry.reo;
                string sub = !string.IsNullOrEmpty(entry.reo) ? entry.english : (entry.enabled ? "" : "coming soon");
                // A disabled entry still gets a button, but it is not interactable, so SelectFirst
                // skips it.
                _buttons.Add(MakeButton(_stack, main, sub, entry.enabled, () => Activate(entry.id)));
            }
        }

        void BuildDebug()
        {
            _debugBuilt = true;

            // Insert just under Start Game.
            var dbg = MakeButton(_stack, "Level Select", "debug", true, ToggleLevelPanel);
            // Index 1 assumes Start Game is the first button. The matching insert into _buttons
            // keeps SelectFirst and the on-screen order in step.
            dbg.transform.SetSiblingIndex(1);
            _buttons.Insert(1, dbg);

            // Scrollable panel of every level.
            var panelGo = new GameObject("LevelSelectPanel", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            panelGo.transform.SetParent(_safe, false);
            _levelPanel = panelGo;
            var panelRt = (RectTransform)panelGo.transform;
            panelRt.anchorMin = panelRt.anchorMax = Vector2.zero;
            panelRt.pivot = Vector2.zero;
            // This places the panel to the right of the button stack: the button width of 560 plus
            // a 120 gap.
            panelRt.anchoredPosition = new Vector2(560f + 120f, Margin);
            panelRt.sizeDelta = new Vector2(560, 520);
            panelGo.GetComponent<Image>().color = new Color(0.05f, 0.04f, 0.03f, 0.82f);

            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(panelRt, false);
            var vr = (RectTransform)viewport.transform;
            vr.anchorMin = Vector2.zero; vr.anchorMax = Vector2.one;
            vr.offsetMin = new Vector2(12, 12); vr.offsetMax = new Vector2(-12, -12);

            var content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(vr, false);
            var cr = (RectTransform)content.transform;
            cr.anchorMin = new Vector2(0f, 1f);
            cr.anchorMax = new Vector2(1f, 1f);
            cr.pivot = new Vector2(0.5f, 1f);
            cr.anchoredPosition = Vector2.zero;
            cr.sizeDelta = Vector2.zero;
            var lay = content.GetComponent<VerticalLayoutGroup>();
            lay.spacing = Gap;
            lay.childControlWidth = lay.childControlHeight = true;
            lay.childForceExpandWidth = true;
            lay.childForceExpandHeight = false;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = panelGo.GetComponent<ScrollRect>();
            scroll.viewport = vr;
            scroll.content = cr;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;

            // Each button starts the game at its own zero-based index, while the label shows it
            // one-based. For example, the button labelled "3. ..." calls StartGame(2).
            int n = manager.LevelCount;
            if (n == 0) MakeText(cr, "(no levels wired into LevelLoader)", 28, ColText, TextAnchor.MiddleLeft);
            for (int i = 0; i < n; i++)
            {
                // A per-iteration copy, so each button's callback keeps its own index and not the
                // loop's final value.
                int index = i;
                var b = MakeButton(cr, $"{i + 1}. {manager.LevelDisplayName(i)}", "", true,
                                   () => { panelGo.SetActive(false); manager.StartGame(index); }, 64f, false);
                b.GetComponent<LayoutElement>().preferredWidth = -1f;   // respect content width
            }

            panelGo.SetActive(false);
        }

        // ------------------------------------------------------------------
        // Behaviour

        void Activate(string id)
        {
            switch (id)
            {
                case "start":
                    manager.StartGame(0);
                    break;
                case "custom": ToggleCustomPanel(); break;
                case "sendlevels": ToggleSendPanel(); break;
                case "editor": TryEnterEditor(); break;
                case "quit": QuitGame(); break;
                default: Debug.Log($"[Menu] '{id}' is not built yet."); break;
            }
        }

        void ToggleLevelPanel()
        {
            if (_levelPanel != null) _levelPanel.SetActive(!_levelPanel.activeSelf);
        }

        void SelectFirst()
        {
            var es = EventSystem.current;
            if (es == null) return;
            // The first interactable button in _buttons order gets the selection, skipping
            // disabled rows and destroyed buttons.
            foreach (var b in _buttons)
                if (b != null && b.interactable) { es.SetSelectedGameObject(b.gameObject); return; }
        }

        // ------------------------------------------------------------------
        // Helpers

        // `framed` puts content into a button that already has its own ground —
        // the plank and its alpha silhouette — so the block behind the label is
        // dropped. The labels are then tinted for the plank (ColLabel, and a clean
        // indigo outline) rather than being left in the colours
        // that worked on a flat gradient. Debug panels and entries still
        // fall back to the old behaviour.
        Button MakeButton(Transform parent, string main, string sub, bool enabled, Action onClick,
                          float height = 82f, bool framed = true)
        {
            // Framing is dropped whenever no frame sprite was found, so every button falls back to
            // the flat style.
            framed = framed && buttonFrame != null;
            var go = new GameObject("Btn_" + main, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.transform.SetParent(parent, false);

            var img = go.GetComponent<Image>();
            img.color = Color.white;
            if (framed)
            {
                // Simple, not Filled: the plank and its alpha silhouette are the
                // whole artwork, so there is nothing to crop away, and Simple
                // keeps it crisp at any width without a 9-slice border guess.
                img.sprite = buttonFrame;
                // The frame sprite is stretched to the button's full size.
                img.type = Image.Type.Simple;
                img.preserveAspect = false;
            }

            var le = go.GetComponent<LayoutElement>();
            le.preferredHeight = height;
            le.preferredWidth = ButtonW;

            var btn = go.GetComponent<Button>();
            btn.targetGraphic = img;
            btn.transition = Selectable.Transition.ColorTint;
            var c = btn.colors;
            if (framed)
            {
                c.normalColor = ColFrameNormal;
                c.highlightedColor = ColFrameHi;
                c.selectedColor = ColFrameHi;
                c.pressedColor = ColFramePress;
                c.disabledColor = ColFrameOff;
            }
            else
            {
                c.normalColor = ColBtn;
                c.highlightedColor = ColBtnHi;
                c.selectedColor = ColBtnHi;
                c.pressedColor = ColBtnPress;
                c.disabledColor = ColBtnOff;
            }
            c.colorMultiplier = 1f;
            c.fadeDuration = 0.08f;
            btn.colors = c;
            btn.interactable = enabled;
            // The listener is added only when there is an action; a null action gives a button
            // that does nothing.
            if (onClick != null) btn.onClick.AddListener(() => onClick());

            bool hasSub = !string.IsNullOrEmpty(sub);

            if (framed)
            {
                // The label sits on the wood of the frame, so the colour is chosen
                // for contrast with that and not with the scrim behind it. The
                // un-framed colours were for a near-empty panel and leave this
                // warm wood pale; ColLabel and the indigo outline read cleanly on it.
                var labelCol = enabled ? ColLabel : new Color(ColLabel.r, ColLabel.g, ColLabel.b, 0.55f);
                // The main label drops from 34 to 30 when a subtitle shares the plank. The
                // subtitle takes the band from 0.08 to 0.42, and the label sits above it from
                // 0.40.
                var label = MakeText(go.transform, main, hasSub ? 30 : 34, labelCol, TextAnchor.MiddleCenter);
                AddLabelOutline(label, enabled);
                var lr = label.rectTransform;
                lr.anchorMin = new Vector2(0.14f, hasSub ? 0.40f : 0.08f);
                lr.anchorMax = new Vector2(0.86f, 0.92f);
                lr.offsetMin = lr.offsetMax = Vector2.zero;
                if (hasSub)
                {
                    var subText = MakeText(go.transform, sub, 18,
                        new Color(ColText.r, ColText.g, ColText.b, enabled ? 0.85f : 0.6f), TextAnchor.MiddleCenter);
                    AddLabelOutline(subText, enabled);
                    var sr = subText.rectTransform;
                    sr.anchorMin = new Vector2(0.14f, 0.08f);
                    sr.anchorMax = new Vector2(0.86f, 0.42f);
                    sr.offsetMin = sr.offsetMax = Vector2.zero;
                }
                return btn;
            }

            var textColor = enabled ? ColText : new Color(ColText.r, ColText.g, ColText.b, 0.45f);
            // Flat buttons shorter than 70 (the panel rows) get 28-point text. Taller ones without
            // a subtitle get 36.
            var t = MakeText(go.transform, main, hasSub ? 34 : (height < 70 ? 28 : 36), textColor, TextAnchor.MiddleLeft);
            var r = t.rectTransform;
            r.anchorMin = new Vector2(0f, hasSub ? 0.34f : 0f);
            r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(28, 0);
            r.offsetMax = new Vector2(-16, -4);

            if (hasSub)
            {
                var s = MakeText(go.transform, sub, 22,
                    new Color(textColor.r, textColor.g, textColor.b, textColor.a * 0.75f), TextAnchor.UpperLeft);
                var sr = s.rectTransform;
                sr.anchorMin = Vector2.zero;
                sr.anchorMax = new Vector2(1f, 0.38f);
                sr.offsetMin = new Vector2(28, 4);
                sr.offsetMax = new Vector2(-16, 0);
            }

            return btn;
        }

        // Drops shadow behind the label: two flat colour-blocks sitting side
        // by side (shield next to crest — docs/MENU_DESIGN.md §5.5c) tempt it to show
        // through, and the Bevan strokes are deep enough to supply their own separation.
        static void AddLabelOutline(Text t, bool enabled)
        {
            var o = t.gameObject.AddComponent<Outline>();
            o.effectColor = enabled ? ColLabelOutline : new Color(ColLabelOutline.r, ColLabelOutline.g, ColLabelOutline.b, 0.6f);
            o.effectDistance = new Vector2(2f, -2f);
        }

        static Sprite LoadSprite(string path)
        {
            var s = Resources.Load<Sprite>(path);
            if (s != null) return s;

            // Not yet re-imported as a Sprite asset: build one from the texture.
            var tex = Resources.Load<Texture2D>(path);
            if (tex == null) return null;
            // The sprite is built from the whole texture with a centred pivot, in case the asset
            // was imported as a plain texture.
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        Text MakeText(Transform parent, string s, int size, Color color, TextAnchor anchor)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = font;
            t.text = s;
            t.fontSize = size;
            t.color = color;
            t.alignment = anchor;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        static Sprite MakePlaceholderSprite()
        {
            // A 1-pixel-wide texture, stretched by the Image to the cover-fit size.
            int w = 1, h = 256;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // Muted vertical wash, matching the game's pastel register until the real
            // art exists (docs/VISUAL_INTEROP.md §1): deep slate-cyan sky → dusty rust mid → soft sage-umber base.
            var blue = new Color(0.10f, 0.16f, 0.30f);
            var rust = new Color(0.78f, 0.40f, 0.22f);
            var soil = new Color(0.16f, 0.12f, 0.09f);
            for (int y = 0; y < h; y++)
            {
                // The bottom 30% blends soil to rust, and the rest blends rust to blue. Row 0 is
                // soil, row 76 (ty about 0.298) is nearly rust, and the top row is blue.
                float ty = y / (float)(h - 1);
                var col = ty < 0.30f ? Color.Lerp(soil, rust, ty / 0.30f)
                                     : Color.Lerp(rust, blue, (ty - 0.30f) / 0.70f);
                tex.SetPixel(0, y, col);
            }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
        }

        static Font LoadFont()
        {
            Font f = null;
            // Each built-in name is tried in turn, and a failed lookup is swallowed so the next
            // fallback runs.
            try { f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
            if (f == null) { try { f = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { } }
            if (f == null)
                f = Font.CreateDynamicFontFromOSFont("Arial", 16);   // last resort
            return f;
        }

        static void EnsureEventSystem()
        {
            // Only one EventSystem is made. Without one, no button would respond to the mouse,
            // keyboard or controller.
            if (FindFirstObjectByType<EventSystem>() != null) return;
            new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
        }
    }
}
