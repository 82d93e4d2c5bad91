using UnityEngine;

namespace Maui
{
    // Sums several sources into one frame: bools OR'd, and a fire direction from
    // ANY source is taken (first one that fires wins).
    public class CompositeInput : IInputSource
    {
        readonly IInputSource[] _sources;

        public CompositeInput(params IInputSource[] sources)
        {
            _sources = sources;
        }

        public InputFrame Read(Vector2 p, Camera cam)
        {
            var f = new InputFrame();
            foreach (var s in _sources)
            {
                var x = s.Read(p, cam);
                // A bool is held if any source holds it.
                f.Left |= x.Left;
                f.Right |= x.Right;
                f.Up |= x.Up;
                f.Down |= x.Down;
                f.JumpHeld |= x.JumpHeld;
                f.JumpPressed |= x.JumpPressed;
                f.MenuPressed |= x.MenuPressed;

                // First source to fire gives the direction; later fires in the same frame are
                // dropped.
                if (x.FirePressed && !f.FirePressed)
                {
                    f.FirePressed = true;
                    f.FireDirection = x.FireDirection;
                }
            }
            return f;
        }
    }
}
