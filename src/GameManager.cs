using System;
using Maui.LevelEditor;
using UnityEngine;

namespace Maui
{
    /// <summary>
    /// The Game scene's start: builds in code what the scene needs (as AlphaEditorHost builds the
    /// editor), runs the menu phase, and ticks the level each frame while playing — movers, hook,
    /// player, pick-ups, the arena cut-scene, the entry beat, the fight, deaths and restarts, and
    /// the level's completion.
    /// </summary>
    public class GameManager : MonoBehaviour
    {
        /// <summary>Where the game is: the menu, or which part of a level is running.</summary>
        public enum Phase { Menu, Playing, Arena, Entry, Fight }

        [Tooltip("Tunables; empty = the GameConfig defaults.")]
        public GameConfig config;
        [Tooltip("Shows Level Select in the menu and adds the hook trace (F8 writes it at once).")]
        public bool debugMode;

        /// <summary>The phase the menu follows: it shows only in Menu.</summary>
        public Phase CurrentPhase { get; private set; } = Phase.Menu;
        /// <summary>Whether the debug menu entries and the hook trace are on.</summary>
        public bool DebugMode => debugMode;
        /// <summary>How many shipped levels the loader holds.</summary>
        public int LevelCount => _loader.LevelCount;

        // Cells per second for the arena cut-scene's scroll and rise.
        const float CutsceneSpeed = 12f;

        LevelLoader _loader;
        CameraController _cam;
        PlayerController _player;
        GrapplingHook _hook;
        SunBoss _boss;
        EntryBeat _beat;
        EntryBeatView _beatView;
        MusicDirector _music;
        AudioSource _oneShot;
        IInputSource _input;
        PlayerProfile _profile;
        PlayerPositionTracker _tracker;

        int _levelIndex = -1;   // -1 for a custom level or a play test
        bool _playtest;
        bool _complete;
        int _stars;
        float _time;
        Checkpoint _checkpoint;

        /// <summary>A fight restart point: where everything was when it was reached.</summary>
        class Checkpoint
        {
            public Vector2 body;
            public CameraController.State cam;
            public SunBoss.Snapshot boss;
            public float[] movers;
        }

        void Awake()
        {
            AlphaReporter.Ensure();
            if (config == null) config = ScriptableObject.CreateInstance<GameConfig>();
            // Touches would otherwise also arrive as mouse clicks and fire the hook a second time.
            Input.simulateMouseWithTouches = false;

            _loader = GetComponent<LevelLoader>();
            if (_loader == null) _loader = gameObject.AddComponent<LevelLoader>();
            if (_loader.levels == null || _loader.levels.Length == 0)
            {
                _loader.levels = Resources.LoadAll<TextAsset>("AlphaLevels");
                Array.Sort(_loader.levels, (a, b) => string.CompareOrdinal(a.name, b.name));
            }

            // CameraController reads cfg in Awake, so it is set while the object is inactive.
            var camGo = new GameObject("Main Camera");
            camGo.SetActive(false);
            camGo.tag = "MainCamera";
            camGo.AddComponent<Camera>();
            camGo.AddComponent<AudioListener>();
            _cam = camGo.AddComponent<CameraController>();
            _cam.cfg = config;
            camGo.SetActive(true);

            // The player and boss art are blank quads scaled to their boxes until real sprites exist.
            var blank = Sprite.Create(Texture2D.whiteTexture,
                new Rect(0, 0, Texture2D.whiteTexture.width, Texture2D.whiteTexture.height),
                new Vector2(0.5f, 0.5f), Texture2D.whiteTexture.width);

            var bossGo = new GameObject("SunBoss");
            bossGo.transform.localScale = new Vector3(config.bossSize.x, config.bossSize.y, 1f);
            bossGo.AddComponent<SpriteRenderer>().sprite = blank;
            _boss = bossGo.AddComponent<SunBoss>();
            _boss.cfg = config;
            bossGo.AddComponent<SunBossView>().boss = _boss;
            _boss.Defeated += () => _complete = true;
            _boss.PhaseChanged += p => CaptureAt("afterBurst", _boss.Hp);
            _boss.ResetBoss();

            var playerGo = new GameObject("Player");
            playerGo.transform.localScale = new Vector3(config.playerSize.x, config.playerSize.y, 1f);
            playerGo.AddComponent<SpriteRenderer>().sprite = blank;
            _player = playerGo.AddComponent<PlayerController>();
            _hook = playerGo.AddComponent<GrapplingHook>();
            _player.cfg = _hook.cfg = config;
            _player.hook = _hook;
            _hook.player = _player;
            _hook.boss = _boss;
            _profile = PlayerProfile.Load();
            _hook.profile = _profile;
            _player.Died += OnDied;

            // The rope lives on its own object so the player's flipped scale never touches it.
            var rope = new GameObject("Rope").AddComponent<LineRenderer>();
            rope.useWorldSpace = true;
            rope.positionCount = 2;
            rope.startWidth = rope.endWidth = 0.12f;
            rope.material = new Material(Shader.Find("Sprites/Default"));
            rope.enabled = false;
            _hook.rope = rope;

            var view = playerGo.AddComponent<PlayerView>();
            view.player = _player;
            view.hook = _hook;
            if (debugMode)
            {
                _tracker = playerGo.AddComponent<PlayerPositionTracker>();
                _tracker.player = _player;
                _tracker.hook = _hook;
            }

            var shade = new GameObject("RaBurstShade").AddComponent<RaBurstShadeView>();
            shade.boss = _boss;
            shade.loader = _loader;

            _oneShot = gameObject.AddComponent<AudioSource>();
            _oneShot.playOnAwake = false;
            _music = new GameObject("Music").AddComponent<MusicDirector>();

            _beat = new EntryBeat(config, _boss, clip => _oneShot.PlayOneShot(clip), ViewRect, () => _player.Center);
            _beat.EntryEnd += () => { CurrentPhase = Phase.Fight; CaptureAt("entryEnd", 0); };
            _beatView = new GameObject("EntryBeat").AddComponent<EntryBeatView>();
            _beatView.beat = _beat;

            _input = new CompositeInput(new KeyboardMouseInput(), new TouchInput());

            // Last, so the menu finds this manager in its Awake.
            gameObject.AddComponent<MainMenuView>();
        }

        void Start()
        {
            // The editor's play test hands its level over once, at startup.
            if (!PlaytestBridge.HasPending) return;
            _playtest = true;
            AlphaReporter.CustomLevelFile = "_playtest.json";
            StartCustomLevel(PlaytestBridge.TakePendingJson());
        }

        /// <summary>The shipped level's name from its JSON, for Level Select.</summary>
        public string LevelDisplayName(int i) => LevelData.FromJson(_loader.levels[i].text).name;

        /// <summary>Starts shipped level <paramref name="index"/> and leaves the menu.</summary>
        public void StartGame(int index)
        {
            var geo = _loader.Load(index, config);
            if (geo == null) return;
            AlphaReporter.CustomLevelFile = null;
            _levelIndex = index;
            Begin();
        }

        /// <summary>Starts a level from its JSON. Throws on a bad level, leaving the menu and the
        /// current level as they were.</summary>
        public void StartCustomLevel(string json)
        {
            // Parsed first: LoadFromJson clears the current level before it parses.
            LevelData.FromJson(json);
            _loader.LoadFromJson(json, config);
            _levelIndex = -1;
            Begin();
        }

        void Begin()
        {
            _time = 0f;
            _complete = false;
            _player.Bind(_loader.Geometry);
            Restart();
        }

        /// <summary>Puts the whole level back as it was at its start, the player at its start.</summary>
        void Restart()
        {
            var geo = _loader.Geometry;
            _checkpoint = null;
            geo.ResetMovers();
            geo.ResetBreakables();
            foreach (var p in _loader.PowerUps) p.Respawn();
            _stars = 0;
            _hook.Bind(geo);
            _hook.SetStars(0);
            _player.SpawnAtLevelStart(new Vector2(1f, 1f));
            _cam.Bind(geo);
            _cam.SnapY(_player.Center.y);
            _boss.ResetBoss();
            _beat.Cancel();
            _music.Play(geo.Music);
            CurrentPhase = Phase.Playing;
        }

        void Update()
        {
            if (_tracker != null && Input.GetKeyDown(KeyCode.F8)) _tracker.DumpNow();
            // The dialogue is IMGUI, drawn over everything: it hides with the level under the menu.
            _beatView.enabled = CurrentPhase != Phase.Menu;
            // The menu and a paused game (F9 report) leave the level frozen.
            if (CurrentPhase == Phase.Menu || Time.timeScale == 0f) return;

            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            var input = _input.Read(_player.Center, _cam.Cam);
            if (input.MenuPressed)
            {
                if (_playtest) EndPlaytest();
                else CurrentPhase = Phase.Menu;
                return;
            }

            var geo = _loader.Geometry;
            // The cut-scene and the entry beat ignore the player's input.
            var play = CurrentPhase == Phase.Arena || CurrentPhase == Phase.Entry ? default : input;
            // Movers first, so a rider is carried by this frame's step; the hook before the
            // player, which reads its release.
            geo.TickMovers(dt);
            _hook.Tick(dt, play);
            _player.Tick(dt, play);
            Collect(geo);
            _cam.Tick(dt);

            switch (CurrentPhase)
            {
                case Phase.Playing:
                    if (_player.Body.x >= geo.BossTriggerX) EnterArena(geo);
                    break;
                case Phase.Arena:
                    // Scroll to the arena, rise to the rest height if below it, then the boss.
                    if (_cam.Mode != CameraController.AutoMode.None) break;
                    if (_cam.TopY < -0.01f) _cam.BeginRise(CutsceneSpeed);
                    else StartBoss(geo);
                    break;
                case Phase.Entry:
                    _beat.Tick(dt, input.JumpPressed || Tapped());
                    break;
            }
            if (_boss.Tick(dt, _player, geo)) OnDied(PlayerController.DeathCause.RaBurst);
            if (_complete) { Complete(); return; }

            _cam.Follow(_player.Center.x, _player.Center.y);
            _time += dt;
        }

        /// <summary>A click or a new touch anywhere: what advances the entry dialogue.</summary>
        static bool Tapped()
        {
            if (Input.GetMouseButtonDown(0)) return true;
            for (int i = 0; i < Input.touchCount; i++)
                if (Input.GetTouch(i).phase == TouchPhase.Began) return true;
            return false;
        }

        void Collect(LevelGeometry geo)
        {
            var pickups = _loader.PowerUps;
            // PowerUps is index-aligned with the geometry's powerup cells and their items.
            for (int i = 0; i < pickups.Count; i++)
            {
                var p = pickups[i];
                if (p.Collected || !_player.Body.Overlaps(p.Bounds)) continue;
                p.Collect();
                if (p.PickupClip != null) _oneShot.PlayOneShot(p.PickupClip);
                string effect = geo.ItemEffect(i, out _);
                if (effect == "hookLength") _hook.SetStars(++_stars);
                else if (effect == PlayerProfile.Ability.HookBreak && _profile.Grant(effect))
                    Debug.Log("[Game] Ability granted: " + effect);
            }
        }

        void EnterArena(LevelGeometry geo)
        {
            CurrentPhase = Phase.Arena;
            _cam.BeginScrollRight(CutsceneSpeed, geo.BossTriggerX);
            if (geo.Music != null && geo.Music.stopAtArena) _music.Stop(1f);
        }

        void StartBoss(LevelGeometry geo)
        {
            bool entering = !(geo.EntrySequence?.off ?? false);
            _boss.Activate(_cam.transform.position.x - _cam.HalfWidth, _cam.TopY, entering);
            // With the entry off, it ends at once: the fight's start is still the entryEnd restart point.
            if (!entering) { CurrentPhase = Phase.Fight; CaptureAt("entryEnd", 0); return; }
            CurrentPhase = Phase.Entry;
            _beat.Begin(geo.EntrySequence);
        }

        Rect ViewRect() => new Rect(_cam.transform.position.x - _cam.HalfWidth, _cam.BottomY,
            _cam.HalfWidth * 2f, config.viewportHeight);

        /// <summary>Keeps a checkpoint when the level names this moment as a restart point.</summary>
        void CaptureAt(string when, int hp)
        {
            var geo = _loader.Geometry;
            if (!geo.HasRestartPoints) return;
            foreach (var rp in geo.RestartPoints)
            {
                if (rp.when != when || (when == "afterBurst" && rp.hp != hp)) continue;
                _checkpoint = new Checkpoint
                {
                    body = new Vector2(_player.Body.x, _player.Body.y),
                    cam = _cam.Capture(),
                    boss = _boss.Capture(),
                    movers = geo.CaptureMoverTimes(),
                };
                Debug.Log("[Game] Restart point: " + (string.IsNullOrEmpty(rp.id) ? when : rp.id));
                return;
            }
        }

        void OnDied(PlayerController.DeathCause cause)
        {
            Debug.Log("[Game] Died: " + cause);
            if (_checkpoint == null) { Restart(); return; }
            var c = _checkpoint;
            _player.RestoreAt(c.body);
            _cam.Restore(c.cam);
            _boss.Restore(c.boss);
            _loader.Geometry.RestoreMoverTimes(c.movers);
            _hook.Bind(_loader.Geometry);
            CurrentPhase = Phase.Fight;
        }

        void Complete()
        {
            _complete = false;
            Debug.Log($"[Game] Level complete: {_loader.Geometry.Name} in {_time:0.0} s");
            AlphaReporter.LevelCompleted(_loader.Geometry.Name, _time);
            if (_playtest) EndPlaytest();
            else if (_levelIndex >= 0 && _levelIndex + 1 < LevelCount) StartGame(_levelIndex + 1);
            else
            {
                _music.Stop(0.5f);
                CurrentPhase = Phase.Menu;
            }
        }

        /// <summary>Back to the editor. Its scene is made at run time and is no build scene, so
        /// PlaytestBridge.Return only clears the hand-off and the editor is entered here.</summary>
        void EndPlaytest()
        {
            _playtest = false;
            enabled = false;
            PlaytestBridge.Return();
            AlphaEditorHost.Enter();
        }
    }
}
