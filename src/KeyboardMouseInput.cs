/*
 * Polls Unity's legacy Input on every call and builds one InputFrame from the current key and
 * mouse state; nothing is kept between calls, so the Pressed fields rely on GetKeyDown and
 * GetMouseButtonDown firing only on the frame the button goes down.
 */
using UnityEngine;

namespace Maui
{
    // PC/editor: WASD or arrows move, W/Up/Space hold to jump, left-mouse fires toward the cursor.
    public class KeyboardMouseInput : IInputSource
    {
        public InputFrame Read(Vector2 playerCenterWorld, Camera cam)
        {
            var f = new InputFrame
            {
                Left = Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow),
                Right = Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow),
                Up = Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow),
                Down = Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow),
                JumpHeld = Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.Space),
                JumpPressed = Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.Space),
                MenuPressed = Input.GetKeyDown(KeyCode.Escape),
            };

            if (Input.GetMouseButtonDown(0))
            {
                Vector2 to = (Vector2)cam.ScreenToWorldPoint(Input.mousePosition) - playerCenterWorld;
                // The aim is the cursor's world point minus the player center, so a click at
                // offset (3,4) fires along (0.6,0.8); a click closer than 0.01 units to the center
                // leaves FirePressed false instead of firing a zero direction.
                if (to.sqrMagnitude >= 0.0001f)
                {
                    f.FirePressed = true;
                    f.FireDirection = to.normalized;
                }
            }

            return f;
        }
    }
}
