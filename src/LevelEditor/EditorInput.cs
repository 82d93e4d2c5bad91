using System.Collections.Generic;
using UnityEngine;

namespace Maui.LevelEditor
{
    /// <summary>
    /// Reads the pointer, touches and keys (through EdIn) and drives the editor: gestures on the
    /// canvas go to the current tool cell by cell, drags, the wheel and pinches move the camera,
    /// and the mapped keys are the shortcuts.
    /// </summary>
    public class EditorInput : MonoBehaviour
    {
        /// <summary>Arrow-key pan speed, screen pixels per second.</summary>
        public float keyPanSpeed = 600f;

        private EditorSession _s;
        private EditorDebugUI _ui;
        private EditorCamera _cam;

        private bool _stroking;          // a left gesture is going to the tool
        private bool _panning;
        private GridPos _pressCell, _cell;
        private Vector2 _last;

        private bool _pinching;
        private float _pinchDist;
        private Vector2 _pinchMid;
        private readonly List<EdIn.Finger> _fingers = new List<EdIn.Finger>();

        private void Awake()
        {
            _s = GetComponent<EditorSession>();
            _ui = GetComponent<EditorDebugUI>();
            _cam = FindFirstObjectByType<EditorCamera>();
        }

        private void Update()
        {
            if (_s == null || _ui == null || _cam == null) return;
            // EdIn refills one shared list on every call, so the fingers are copied first.
            _fingers.Clear();
            if (EdIn.TouchSupported) _fingers.AddRange(EdIn.Fingers());
            // While fingers are down the mouse is ignored, so nothing is handled twice.
            if (_fingers.Count > 0 || _pinching) Touches();
            else MouseInput();
            Keys();
        }

        private void OnDisable()
        {
            Cancel();
            _panning = false;
        }

        private void OnApplicationFocus(bool focus)
        {
            if (!focus) { Cancel(); _panning = false; }
        }

        private void MouseInput()
        {
            Vector2 pos = EdIn.MousePos;
            bool overUI = _ui.IsPointerOverUI(pos);
            _ui.SetHoverCell(overUI && !_stroking ? (GridPos?)null : _cam.ScreenToCell(pos));

            float wheel = EdIn.Wheel;
            if (wheel != 0f && !overUI) _cam.ZoomAt(wheel > 0f ? 1.25f : 0.8f, pos);

            if (EdIn.MouseDown(1) || EdIn.MouseDown(2))
            {
                // A right or middle press mid-stroke drops the stroke; the drag pans instead.
                Cancel();
                if (!overUI) { _panning = true; _last = pos; }
            }
            if (EdIn.MouseDown(0)) Down(pos);
            else Move(pos);
            if (!EdIn.MouseHeld(0) && !EdIn.MouseHeld(1) && !EdIn.MouseHeld(2)) Up();
        }

        private void Touches()
        {
            int active = 0;
            foreach (EdIn.Finger f in _fingers) if (f.phase != 2) active++;
            if (active >= 2)
            {
                // A second finger turns the gesture into a pinch: the stroke so far is dropped.
                Cancel();
                _panning = false;
                Vector2 a = Vector2.zero, b = Vector2.zero;
                int n = 0;
                foreach (EdIn.Finger f in _fingers)
                {
                    if (f.phase == 2) continue;
                    if (n == 0) a = f.position; else if (n == 1) b = f.position;
                    n++;
                }
                Vector2 mid = (a + b) * 0.5f;
                float dist = Vector2.Distance(a, b);
                if (_pinching && _pinchDist > 0f && dist > 0f)
                {
                    _cam.ZoomAt(dist / _pinchDist, mid);
                    _cam.PanByScreen(mid - _pinchMid);
                }
                _pinching = true;
                _pinchDist = dist;
                _pinchMid = mid;
                return;
            }
            // The finger left over from a pinch starts nothing until every finger is up.
            if (_pinching)
            {
                if (active == 0) _pinching = false;
                return;
            }
            if (_fingers.Count == 0) return;
            EdIn.Finger one = _fingers[0];
            _ui.SetHoverCell(_cam.ScreenToCell(one.position));
            if (one.phase == 0) Down(one.position);
            else Move(one.position);
            if (one.phase == 2) Up();
        }

        private void Down(Vector2 pos)
        {
            _last = pos;
            // Buttons, panels, handles and any open dialog take the whole gesture, so nothing
            // paints through them.
            if (_ui.IsPointerOverUI(pos) || GUIUtility.hotControl != 0) return;
            // A press on the canvas ends typing, so the shortcuts work again.
            GUIUtility.keyboardControl = 0;
            if (_s.Tool is PanTool) { _panning = true; return; }
            // Too far out to paint a cell: the tap zooms in around itself instead.
            if (_cam.EnsurePaintZoom(pos)) return;
            _pressCell = _cell = _cam.ScreenToCell(pos);
            _stroking = true;
            _s.Stroke = GridRect.FromCorners(_pressCell, _cell);
            _s.Tool.Press(_cell, _s);
        }

        private void Move(Vector2 pos)
        {
            if (_panning)
            {
                _cam.PanByScreen(pos - _last);
            }
            else if (_stroking)
            {
                GridPos c = _cam.ScreenToCell(pos);
                if (c != _cell)
                {
                    // Every cell on the line from the last one, so a fast move leaves no gaps.
                    int dx = c.x - _cell.x, dy = c.y - _cell.y;
                    int steps = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy));
                    GridPos from = _cell;
                    for (int i = 1; i <= steps; i++)
                        _s.Tool.Drag(new GridPos(from.x + Mathf.RoundToInt(dx * (float)i / steps),
                                                 from.y + Mathf.RoundToInt(dy * (float)i / steps)), _s);
                    _cell = c;
                    _s.Stroke = GridRect.FromCorners(_pressCell, c);
                }
            }
            _last = pos;
        }

        private void Up()
        {
            if (_stroking)
            {
                _stroking = false;
                _s.Tool.Release(_s);
                _s.Stroke = null;
            }
            _panning = false;
        }

        private void Cancel()
        {
            if (!_stroking) return;
            _stroking = false;
            _s.CancelGesture();
        }

        private void Keys()
        {
            // Typing a kupu spells K, M, R and G, so no shortcut fires while a field or a dialog
            // has the keyboard.
            if (_ui.TextFieldFocused || _ui.ModalOpen) return;
            bool ctrl = EdIn.Key(KeyCode.LeftControl) || EdIn.Key(KeyCode.RightControl)
                || EdIn.Key(KeyCode.LeftCommand) || EdIn.Key(KeyCode.RightCommand);
            bool shift = EdIn.Key(KeyCode.LeftShift) || EdIn.Key(KeyCode.RightShift);
            if (ctrl)
            {
                if (EdIn.KeyDown(KeyCode.Z)) { Cancel(); if (shift) _s.Redo(); else _s.Undo(); }
                else if (EdIn.KeyDown(KeyCode.Y)) { Cancel(); _s.Redo(); }
                return;
            }
            if (EdIn.KeyDown(KeyCode.F)) _cam.Fit(_s.Level);
            if (EdIn.KeyDown(KeyCode.Equals) || EdIn.KeyDown(KeyCode.KeypadPlus)) _cam.ZoomStep(true);
            if (EdIn.KeyDown(KeyCode.Minus) || EdIn.KeyDown(KeyCode.KeypadMinus)) _cam.ZoomStep(false);
            if (EdIn.KeyDown(KeyCode.G)) _s.ShowGrid = !_s.ShowGrid;
            if (EdIn.KeyDown(KeyCode.R)) _s.ShowRulers = !_s.ShowRulers;
            if (EdIn.KeyDown(KeyCode.K)) _s.ShowKey = !_s.ShowKey;
            if (EdIn.KeyDown(KeyCode.M)) { Cancel(); _s.SetTool(new MeasureTool()); }

            Vector2 dir = Vector2.zero;
            if (EdIn.Key(KeyCode.LeftArrow)) dir.x -= 1f;
            if (EdIn.Key(KeyCode.RightArrow)) dir.x += 1f;
            if (EdIn.Key(KeyCode.UpArrow)) dir.y += 1f;
            if (EdIn.Key(KeyCode.DownArrow)) dir.y -= 1f;
            // The view moves the way the arrow points, so the content moves the other way.
            if (dir != Vector2.zero) _cam.PanByScreen(-dir * keyPanSpeed * Time.unscaledDeltaTime);
        }
    }
}
