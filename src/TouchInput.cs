using UnityEngine;

namespace Maui
{
    // Phone controls. LEFT: a fixed 4-way d-pad — left/right move, up = hold
    // to jump, down = Down. RIGHT: a drag-dial — touch, drag to aim, release
    // to fire. Sizes are fractions of the screen height.
    public class TouchInput : IInputSource
    {
        public Vector2 dpadCenter = new Vector2(0.10f, 0.13333333f);   // left d-pad, normalized screen
        public Vector2 dialCenter = new Vector2(0.90f, 0.13333333f);   // right dial, normalized screen
        public float dpadRadius = 0.12444445f;    // × screen height
        public float dialRadius = 0.11111111f;    // × screen height
        public float deadZone = 0.031111112f;     // centre dead zone on each control

        int _dpadId = -1, _dialId = -1;
        Vector2 _dialStart, _dialCur;
        bool _dpadUp, _dpadDown, _wasUp;

        public InputFrame Read(Vector2 playerCenterWorld, Camera cam)
        {
            InputFrame f = default;
            // All distances are fractions of screen height, so the controls stay round and keep
            // their size on any aspect ratio.
            float H = Screen.height;
            var dpadCenterPx = new Vector2(dpadCenter.x * Screen.width, dpadCenter.y * H);
            var dialCenterPx = new Vector2(dialCenter.x * Screen.width, dialCenter.y * H);
            for (int i = 0; i < Input.touchCount; i++)
            {
                var t = Input.GetTouch(i);
                switch (t.phase)
                {
                    case TouchPhase.Began:
                        // A touch may start a little outside each control's ring.
                        if (_dpadId < 0 && (t.position - dpadCenterPx).magnitude < (dpadRadius + 0.031111112f) * H)
                        {
                            // One finger owns each control until it lifts; other touches are
                            // ignored for that control.
                            _dpadId = t.fingerId;
                            UpdateDpad(t.position, dpadCenterPx, H, ref f);
                        }
                        if (_dialId < 0 && (t.position - dialCenterPx).magnitude < (dialRadius + 0.053333335f) * H)
                        {
                            _dialId = t.fingerId;
                            // Aim is the drag from the first touch point, not from the dial
                            // centre, so the dial can be grabbed anywhere in its zone.
                            _dialStart = _dialCur = t.position;
                        }
                        break;

                    case TouchPhase.Moved:
                    case TouchPhase.Stationary:
                        if (t.fingerId == _dpadId) UpdateDpad(t.position, dpadCenterPx, H, ref f);
                        if (t.fingerId == _dialId) _dialCur = t.position;
                        break;

                    case TouchPhase.Ended:
                    case TouchPhase.Canceled:
                        if (t.fingerId == _dpadId)
                        {
                            _dpadId = -1;
                            _dpadUp = _dpadDown = _wasUp = false;
                        }
                        if (t.fingerId == _dialId)
                        {
                            // A quick flick can move and lift within one frame, so the release
                            // point is read here too.
                            _dialCur = t.position;
                            Vector2 drag = _dialCur - _dialStart;
                            // A short tap inside the dead zone releases without firing.
                            if (drag.magnitude > deadZone * H)
                            {
                                f.FirePressed = true;
                                f.FireDirection = drag.normalized;
                            }
                            _dialId = -1;
                        }
                        break;
                }
            }

            if (_dpadId >= 0)
            {
                f.JumpHeld = _dpadUp;
                // Rising edge of up across frames gives one JumpPressed per press.
                f.JumpPressed = _dpadUp && !_wasUp;
                _wasUp = _dpadUp;
                // Left and Right are set directly in UpdateDpad; Up and Down persist from the
                // stored state because a frame with no touch event still holds them.
                f.Up = _dpadUp;
                f.Down = _dpadDown;
            }

            return f;
        }

        // 4-way sectors around the d-pad center; inside the dead zone nothing is held.
        void UpdateDpad(Vector2 pos, Vector2 center, float H, ref InputFrame f)
        {
            Vector2 off = pos - center;
            if (off.magnitude < deadZone * H)
            {
                _dpadUp = _dpadDown = false;
                return;
            }
            float angle = Mathf.Atan2(off.y, off.x) * Mathf.Rad2Deg;
            // Each direction covers a 90° sector; exactly ±45° and ±135° fall into no direction.
            _dpadUp = angle > 45f && angle < 135f;
            _dpadDown = angle < -45f && angle > -135f;
            f.Left = angle > 135f || angle < -135f;
            f.Right = angle > -45f && angle < 45f;
        }
    }
}
