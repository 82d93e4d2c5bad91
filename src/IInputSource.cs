/*
 * Read returns one InputFrame, taking the player's world-space center and a camera.
 */
using UnityEngine;

namespace Maui
{
    public interface IInputSource
    {
        InputFrame Read(Vector2 playerCenterWorld, Camera cam);
    }
}
