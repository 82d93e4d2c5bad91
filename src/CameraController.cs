using UnityEngine;

namespace Maui
{
    [RequireComponent(typeof(Camera))]
    public class CameraController : MonoBehaviour
    {
        public GameConfig cfg;

        /// <summary>
        /// Width follows the screen's aspect ratio, so it is only known once the camera exists. At
        /// size 5 and 16:9 this is about 8.89.
        /// </summary>
        public float HalfWidth => Cam.orthographicSize * Cam.aspect;

        public Camera Cam { get; private set; }
        public float LeftX { get; private set; }
        public bool Locked { get; private set; }
        public float LockedLeftX { get; private set; }
        /// <summary>Which cutscene (if any) is currently driving the camera.</summary>
        public AutoMode Mode { get; private set; }
        float _autoSpeed;
        float _scrollEndLeftX;

        // Vertical position of the view's center, and its value while locked.
        float _centerY;
        /// <summary>Fires once per cutscene when it hands back to normal follow.</summary>
        public event System.Action AutoFinished;
        float _lockedCenterY;

        // Where the camera rests when following the player normally. Entry cutscenes animate away
        // from and back to this.
        float RestCenterY => -cfg.viewportHeight * 0.5f;

        void Awake()
        {
            Cam = GetComponent<Camera>();
            Cam.orthographic = true;
            // Orthographic size is half the view height, so the view spans exactly viewportHeight.
            Cam.orthographicSize = cfg.viewportHeight * 0.5f;
        }

        public void Bind(LevelGeometry geo)
        {
            _levelWidth = geo.Width;
            // Capping the floor at -viewportHeight keeps ClampCenterY's lower bound at or below
            // RestCenterY. With viewportHeight 10 and a floor of -8, the floor becomes -10, so
            // both bounds equal -5.
            _levelFloorY = Mathf.Min(geo.CameraFloorY, -cfg.viewportHeight);
            Locked = false;
            Mode = AutoMode.None;
            LeftX = 0f;
            _centerY = RestCenterY;
            Apply();
        }

        public void Lock() { Locked = true; LockedLeftX = LeftX; _lockedCenterY = _centerY; }

        /// <summary>
        /// State holds only per-session values. Level width and floor come from Bind and are not
        /// captured.
        /// </summary>
        public struct State
        {
            public float leftX, lockedLeftX;
            public bool locked;
            public float centerY, lockedCenterY;
            public AutoMode mode;
            public float autoSpeed, scrollEndLeftX;
        }

        public State Capture() => new State
        {
            leftX = LeftX, lockedLeftX = LockedLeftX, locked = Locked,
            centerY = _centerY, lockedCenterY = _lockedCenterY,
            mode = Mode, autoSpeed = _autoSpeed, scrollEndLeftX = _scrollEndLeftX
        };

        public void Restore(State s)
        {
            LeftX = s.leftX; LockedLeftX = s.lockedLeftX; Locked = s.locked;
            _centerY = s.centerY; _lockedCenterY = s.lockedCenterY;
            Mode = s.mode; _autoSpeed = s.autoSpeed; _scrollEndLeftX = s.scrollEndLeftX;
            Apply();
        }

        public void BeginRise(float cellsPerSecond)
            { Mode = AutoMode.Rise; _autoSpeed = Mathf.Max(0f, cellsPerSecond); }

        public void BeginScrollRight(float cellsPerSecond, float finalLeftX)
        {
            Mode = AutoMode.ScrollRight;
            _autoSpeed = Mathf.Max(0f, cellsPerSecond);
            _scrollEndLeftX = finalLeftX;
        }

        /// <summary>Ends whatever cutscene is running and brings the camera back to following normally,
        /// handing off from its current position so there's no jump.</summary>
        public void EndAuto()
        {
            if (Mode == AutoMode.None) return;
            Mode = AutoMode.None;
            LockedLeftX = LeftX;
            _lockedCenterY = _centerY;
            // Locking at the handoff point makes Follow hold here. Only Bind or Restore clear it.
            Locked = true;
            // Raised after Mode is None, so a handler may start the next cutscene straight away.
            AutoFinished?.Invoke();
        }

        public void Tick(float dt)
        {
            switch (Mode)
            {
                case AutoMode.Rise:
                    _centerY += _autoSpeed * dt;
                    // Rise expects to start below the resting height and climbs up to it. At a
                    // speed of 0 it never ends on its own.
                    if (_centerY >= RestCenterY) { _centerY = RestCenterY; EndAuto(); }
                    break;
                case AutoMode.ScrollRight:
                    float max = Mathf.Max(0f, _levelWidth - HalfWidth * 2f);
                    // Capping the target at the last valid left edge lets a finalLeftX past the
                    // level's end still finish. A target left of LeftX jumps there and ends at
                    // once.
                    float end = Mathf.Min(_scrollEndLeftX, max);
                    LeftX = Mathf.Min(LeftX + _autoSpeed * dt, end);
                    if (LeftX >= end) EndAuto();
                    break;
            }
            if (Mode != AutoMode.None) Apply();
        }

        /// <summary>Moves the camera straight to a given height, kept within the vertical bounds.</summary>
        public void SnapY(float playerCenterY)
        {
            _centerY = ClampCenterY(playerCenterY);
            Apply();
        }

        /// <summary>
        /// Keeps the vertical follow between the level's floor and the resting height. When the level
        /// is no taller than the viewport there's no room to move and the resting height wins outright.
        /// </summary>
        float ClampCenterY(float y)
        {
            float max = _levelFloorY + cfg.viewportHeight * 0.5f;
            float min = RestCenterY;
            // The bounds can only meet, not cross, because of the floor cap in Bind.
            return max >= min ? min : Mathf.Clamp(y, max, min);
        }

        public void Follow(float playerX, float playerY = float.NaN)
        {
            // While a cutscene runs, player input is ignored and the camera only re-applies its
            // position.
            if (Mode != AutoMode.None) { Apply(); return; }
            if (Locked) { LeftX = LockedLeftX; _centerY = _lockedCenterY; Apply(); return; }

            if (!float.IsNaN(playerY))
            {
                // Dead zone: the camera only moves once the player is outside the band around the
                // current center.
                float dz = cfg.cameraDeadZoneY;
                float c = _centerY;
                // With dz 2 and the center at -5, a player at -2 pulls the center to -4.
                if (playerY > c + dz) c = playerY - dz;
                else if (playerY < c - dz) c = playerY + dz;
                _centerY = ClampCenterY(c);
            }

            // With a width of 16 and a lead of 0.3, a player at 20 gives a left edge of 15.2.
            float leftX = playerX - cfg.viewportWidth * cfg.cameraLeadFraction;
            float maxLeft = Mathf.Max(0f, _levelWidth - HalfWidth * 2f);
            LeftX = Mathf.Clamp(leftX, 0f, maxLeft);
            Apply();
        }
        public float TopY => _centerY + cfg.viewportHeight * 0.5f;
        /// <summary>The viewport's bottom edge, for anything held to a screen position.</summary>
        public float BottomY => _centerY - cfg.viewportHeight * 0.5f;
        void Apply()
        {
            float half = HalfWidth;
            float cx;
            // A level no wider than the view stays centered and ignores LeftX.
            if (_levelWidth <= half * 2f) cx = _levelWidth * 0.5f;
            else cx = Mathf.Clamp(LeftX + half, half, _levelWidth - half);
            transform.position = new Vector3(cx, _centerY, -10f);
        }

        public enum AutoMode { None, Rise, ScrollRight }
        float _levelWidth;
        /// <summary>
        /// This is only used until Bind supplies the level's floor.
        /// </summary>
        float _levelFloorY = -22.5f;
    }
}
