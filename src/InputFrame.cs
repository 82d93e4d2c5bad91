/*
 * Holds one read of input: direction and button flags plus a fire direction.
 */
using UnityEngine;

namespace Maui
{
    public struct InputFrame
    {
        public bool Left, Right, Up, Down;
        public bool JumpHeld, JumpPressed, FirePressed;
        public Vector2 FireDirection;
        public bool MenuPressed;
    }
}
