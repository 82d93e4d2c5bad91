using System;
using System.Collections.Generic;
using UnityEngine;

namespace Maui
{
    /// <summary>
    /// Inspector-editable definition of one parallax layer.
    /// </summary>
    [Serializable]
    public class ParallaxLayerDef
    {
        [Tooltip("Seamless-in-X sprite, imported Full Rect / Wrap Repeat. Its height should equal the "
               + "viewport height in world units (Bg_Shore_* are 1080 px at 48 PPU = 22.5 u).")]
        public Sprite sprite;

        [Tooltip("Extra vertical offset in world units (positive = up).")]
        public float yOffset = 0f;

        [Range(0f, 1f)]
        [Tooltip("0 = locked to the camera (never appears to move, infinitely far); " +
                 "1 = fixed to the world (scrolls 1:1 with the level, like the old flat sky). Far layers should be low.")]
        public float scroll = 0.1f;

        [Tooltip("Must stay below LevelLoader.skySortingOrder (−10) and backdropSortingOrder (−5).")]
        public int sortingOrder = -12;
    }

    /// <summary>
    /// Parallax horizon backdrop. Pure renderer — no collider, rigidbody, or trigger.
    ///
    /// Seamless scrolling: each layer repeats one sprite across 2× the viewport width; a
    /// LateUpdate re-anchors the repeat window every frame, so a camera reset reads as
    /// a plain snap (no accumulated drift).
    /// </summary>
    public class ParallaxBackground : MonoBehaviour
    {
        private class Layer
        {
            public Transform t;
            public float tileW, scroll, yOff, snap;
        }

        private readonly List<Layer> _layers = new List<Layer>();
        private Camera _cam;

        public void Build(System.Collections.Generic.IList<ParallaxLayerDef> defs, float viewportWidth, float viewportHeight)
        {
            foreach (var def in defs)
            {
                if (def == null || def.sprite == null) continue;
                var b = def.sprite.bounds;
                if (b.size.x <= 0f || b.size.y <= 0f) continue;

                float scale = viewportHeight / b.size.y;            // fit the layer's height
                float tileW = b.size.x * scale;                     // world width of one tile
                // Two viewports of tiles plus four spare, so the window still covers the screen
                // when the phase sits at either end. Example: viewport 40 and tile 22.5 gives
                // ceil(3.56)+4 = 8 copies.
                int copies = Mathf.CeilToInt(viewportWidth * 2f / tileW) + 4;

                var holder = new GameObject("Parallax_" + def.sprite.name);
                holder.transform.SetParent(transform, false);
                holder.transform.localScale = new Vector3(scale, scale, 1f);

                // Tiles are children of the holder, so they inherit its scale.
                for (int i = 0; i < copies; i++)
                {
                    var tile = new GameObject("Tile" + i);
                    tile.transform.SetParent(holder.transform, false);
                    // This is in the holder's unscaled units (sprite width), because the holder's
                    // scale turns it into tileW in the world. The copies are centred on the
                    // holder's origin.
                    float xCenter = (i - (copies - 1) * 0.5f) * b.size.x;
                    // The sprite's own pivot/center offset is compensated on every tile so no seam
                    // can accumulate from an off-center pivot.
                    tile.transform.localPosition = new Vector3(xCenter - b.center.x, -b.center.y, 0f);
                    var sr = tile.AddComponent<SpriteRenderer>();
                    sr.sprite = def.sprite;
                    sr.sortingOrder = def.sortingOrder;
                }

                // Snap step (world units): one pixel of this layer's art. LateUpdate rounds the
                // phase to this step so the window only ever sits on whole-pixel offsets and the
                // pixel art stays crisp on subpixel camera moves.
                float snap = scale / def.sprite.pixelsPerUnit;
                // Only layers with a sprite of nonzero size get here, so every tileW is positive
                // for the Repeat in LateUpdate.
                _layers.Add(new Layer { t = holder.transform, tileW = tileW, scroll = def.scroll, yOff = def.yOffset, snap = snap });
            }
        }

        private void LateUpdate()
        {
            // The camera is looked up lazily, because it may not exist yet when Build runs. A
            // CameraController's camera is preferred over the main camera.
            if (_cam == null)
            {
                var ctl = FindFirstObjectByType<CameraController>();
                _cam = ctl != null ? ctl.GetComponent<Camera>() : Camera.main;
            }
            if (_cam == null) return;

            Vector3 camPos = _cam.transform.position;
            foreach (var L in _layers)
            {
                // Phase in [−tileW/2, tileW/2): keeps the repeated window centered on the camera.
                float x = Mathf.Repeat(-camPos.x * L.scroll + L.tileW * 0.5f, L.tileW) - L.tileW * 0.5f;
                if (L.snap > 0f) x = Mathf.Round(x / L.snap) * L.snap;
                // Y follows the camera 1:1 with no parallax. Only x scrolls at the layer's rate.
                L.t.position = new Vector3(camPos.x + x, camPos.y + L.yOff, 0f);
            }
        }
    }
}
