using UnityEngine;

namespace Maui
{
    /// <summary>
    /// The shared skeleton of a boss's entry cutscene:
    ///   1. Play a sequence of movement steps, each with its own pose (`state`) and its own curve
    ///      shape (`ease`).
    ///   2. Optionally then play a dialogue exchange, one line per screen-tap.
    ///
    /// Any step's `start`/`end` can be anchored to the spawn point, the player, the previous step's
    /// endpoint, or a fixed spot on screen — so where a given step ends up doesn't have to be hardcoded,
    /// and consecutive steps naturally connect end-to-start without restating coordinates.
    ///
    /// Every *step* ignores player input entirely. *Dialogue* progress is the one exception: a first tap
    /// completes the typewriter reveal, and each line then holds for a guaranteed minimum (`closeDelay`)
    /// before a tap advances it.
    ///
    /// When a level supplies no `entrySequence` steps, a default three-step sequence is used; dialogue
    /// only plays when the sequence defines it.
    /// </summary>
    public class EntryBeat
    {
        public enum Stage { Idle, Moving, Dialogue, Done }

        public Stage Current { get; private set; } = Stage.Idle;
        public bool Active => Current == Stage.Moving || Current == Stage.Dialogue;
        /// <summary>Seconds since the cutscene began. Lets a boss add effects of its own without holding
        /// a second timer of its own.</summary>
        public float Elapsed { get; private set; }
        public event System.Action EntryEnd;

        public LevelData.DialogueLine CurrentLine { get; private set; }
        public int LineIndex { get; private set; }
        public int LineCount => _dlg == null || _dlg.lines == null ? 0 : _dlg.lines.Length;
        /// <summary>How many characters of CurrentLine (te + en, across both) are shown so far — powers
        /// the typewriter reveal in EntryBeatView.</summary>
        public int VisibleChars { get; private set; }
        public int TotalChars { get; private set; }
        public bool LineFullyShown => VisibleChars >= TotalChars;
        public bool CanClose { get; private set; }

        readonly GameConfig _cfg;
        readonly SunBoss _boss;
        readonly System.Action<AudioClip> _playClip;
        readonly System.Func<Rect> _viewRect;
        readonly System.Func<Vector2> _playerCenter;

        LevelData.EntryStep[] _steps;
        LevelData.EntryDialogue _dlg;
        int _step;
        float _stepT;
        float _charClock;
        float _shownTime;
        float _closeDelay;
        float _cps;
        Vector2 _from, _to;
        Vector2 _prevEnd;

        public EntryBeat(GameConfig cfg, SunBoss boss, System.Action<AudioClip> playClip,
            System.Func<Rect> viewRect, System.Func<Vector2> playerCenter)
        {
            _cfg = cfg;
            _boss = boss;
            _playClip = playClip;
            _viewRect = viewRect;
            _playerCenter = playerCenter;
        }

        /// <summary>What a level gets when its JSON doesn't define `entrySequence` steps — a dive toward
        /// the player, a climb back up, and a float down to the spawn point.</summary>
        LevelData.EntryStep[] DefaultSteps()
        {
            return new[]
            {
                new LevelData.EntryStep
                {
                    state = "dive", duration = _cfg.entryDefaultDiveTime, ease = "easeIn",
                    start = new LevelData.EntryPoint { anchor = "view", offset = new Vector2(1.2f, 1.25f) },
                    end = new LevelData.EntryPoint { anchor = "player" },
                    endFraction = _cfg.entryDefaultDiveFraction
                },
                new LevelData.EntryStep
                {
                    state = "climb", duration = _cfg.entryDefaultClimbTime, ease = "easeOut",
                    start = new LevelData.EntryPoint { anchor = "previous" },
                    end = new LevelData.EntryPoint { anchor = "view", offset = new Vector2(0.12f, 1.25f) }
                },
                new LevelData.EntryStep
                {
                    state = "float", duration = _cfg.entryDefaultFloatTime, ease = "easeOut",
                    start = new LevelData.EntryPoint { anchor = "previous" },
                    end = new LevelData.EntryPoint { anchor = "spawn" }
                }
            };
        }

        Vector2 Resolve(LevelData.EntryPoint p)
        {
            var off = p != null ? p.offset : Vector2.zero;
            // A missing point resolves to the spawn point with no offset. So does any unknown
            // anchor name.
            switch (p != null ? p.anchor : "spawn")
            {
                case "player":
                    return _playerCenter() + off;
                case "previous":
                    return _prevEnd;
                case "view":
                {
                    // Resolves against the camera's view rect measured at the moment the step begins,
                    // with the offset as a fraction of the view, so an "entrance from off-screen" step
                    // can be authored once and not need editing per-level.
                    var r = _viewRect();
                    // With a view at x 0 and width 20, an offset x of 1.2 lands at 24, which is
                    // past the right edge.
                    return new Vector2(r.x + off.x * r.width, r.y + off.y * r.height);
                }
                default:
                    return _boss.SpawnCenter + off;
            }
        }

        void BeginStep()
        {
            var s = _steps[_step];
            _from = Resolve(s.start);
            var full = Resolve(s.end);
            // LerpUnclamped rather than Vector2.Lerp, which clamps t to [0,1] — extrapolation past the
            // authored end point is how an overshoot becomes possible at all.
            _to = Vector2.LerpUnclamped(_from, full, s.endFraction <= 0f ? 1f : s.endFraction);
        }

        public void Begin(LevelData.EntrySequence seq)
        {
            _steps = seq != null && seq.HasSteps ? seq.steps : DefaultSteps();
            // This seeds "previous" so that a first step anchored to it starts at the spawn point.
            _prevEnd = _boss.SpawnCenter;

            _dlg = seq != null && seq.HasDialogue ? seq.dialogue : null;
            // A closeDelay of 0 is honoured and only a negative value falls back. The speed must
            // be positive to be used.
            _closeDelay = _dlg != null && _dlg.closeDelay >= 0f ? _dlg.closeDelay : _cfg.dialogueCloseDelay;
            _cps = _dlg != null && _dlg.charsPerSecond > 0f ? _dlg.charsPerSecond : _cfg.dialogueCharsPerSecond;

            Elapsed = 0f;
            _step = 0;
            _stepT = 0f;
            LineIndex = 0;
            CurrentLine = null;
            Current = Stage.Moving;
            BeginStep();
            // The boss is posed immediately so it is never drawn where it stood before the
            // cutscene.
            ApplyPose();
        }

        /// <summary>Ends the cutscene without handing control back to the boss or raising
        /// <see cref="EntryEnd"/>.</summary>
        public void Cancel()
        {
            Current = Stage.Idle;
            CurrentLine = null;
        }

        public void Tick(float dt, bool pressed)
        {
            // Elapsed freezes once Done or cancelled.
            if (Active) Elapsed += dt;
            switch (Current)
            {
                case Stage.Moving:
                    var step = _steps[_step];
                    _stepT += dt;
                    // The floor on duration avoids dividing by zero, so a zero-length step
                    // completes on its first tick.
                    float duration = Mathf.Max(1e-4f, step.duration);
                    if (_stepT >= duration)
                    {
                        // This snaps to the exact endpoint before advancing, because the eased
                        // pose of the last frame can stop short of it.
                        _boss.SetEntryPose(_to, step.state);
                        _prevEnd = _to;

                        _step++;
                        _stepT = 0f;
                        // The break skips ApplyPose, leaving the boss at the final endpoint set
                        // above.
                        if (_step >= _steps.Length) { FinishMotion(); break; }
                        BeginStep();
                    }
                    ApplyPose();
                    break;
                case Stage.Dialogue:
                    TickDialogue(dt, pressed);
                    break;
            }
        }

        /// <summary>Places the boss along the current step's eased path.</summary>
        void ApplyPose()
        {
            // The index is clamped so ApplyPose stays in range even after the last step.
            var s = _steps[Mathf.Min(_step, _steps.Length - 1)];
            float t = Mathf.Clamp01(_stepT / Mathf.Max(1e-4f, s.duration));
            _boss.SetEntryPose(Vector2.LerpUnclamped(_from, _to, Ease(s.ease, t)), s.state);
        }

        /// <summary>Named presets rather than a free-form number, so every level's JSON reads the same
        /// way without anyone having to author raw curve math.</summary>
        static float Ease(string e, float t)
        {
            switch (e)
            {
                case "linear": return t;
                case "easeIn": return t * t;
                case "easeInOut": return t * t * (3f - 2f * t);
                default: return 1f - (1f - t) * (1f - t);   // easeOut
            }
        }

        void FinishMotion()
        {
            if (_dlg != null && _dlg.lines.Length > 0)
            {
                Current = Stage.Dialogue;
                ShowLine(0);
            }
            else
            {
                Finish();
            }
        }

        void ShowLine(int i)
        {
            LineIndex = i;
            CurrentLine = _dlg.lines[i];
            // Null text counts as empty, so a line with only one language still reveals and
            // completes.
            TotalChars = (CurrentLine.te ?? "").Length + (CurrentLine.en ?? "").Length;
            VisibleChars = 0;
            _charClock = 0f;
            _shownTime = 0f;
            CanClose = false;
            if (_playClip != null && !string.IsNullOrEmpty(CurrentLine.audio))
            {
                var clip = Resources.Load<AudioClip>(CurrentLine.audio);
                // A path that loads no clip is skipped silently.
                if (clip != null) _playClip(clip);
            }
        }

        void TickDialogue(float dt, bool pressed)
        {
            if (!LineFullyShown)
            {
                _charClock += dt * _cps;
                // At 30 characters per second, 0.1s shows 3 characters.
                VisibleChars = Mathf.Min(TotalChars, (int)_charClock);
                if (pressed) VisibleChars = TotalChars;   // first tap completes the line
                // A tap that completes the reveal returns here, so it cannot also advance. The
                // close delay only starts counting once the line is fully shown.
                return;
            }
            _shownTime += dt;
            // Once set, CanClose stays true until the next line resets it.
            if (_shownTime >= _closeDelay) CanClose = true;
            if (CanClose && pressed)
            {
                if (LineIndex + 1 < LineCount) ShowLine(LineIndex + 1);
                else Finish();
            }
        }

        void Finish()
        {
            Current = Stage.Done;
            CurrentLine = null;
            // The boss is released before EntryEnd fires, so listeners see it already out of its
            // entry.
            _boss.FinishEntry();
            EntryEnd?.Invoke();
        }
    }
}
