using UnityEngine;

namespace Maui.LevelEditor
{
    /// <summary>
    /// Orthographic editor camera: zooms and pans, with cell (x,y) centred at
    /// (x+0.5, -(y+0.5)) in world space.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class EditorCamera : MonoBehaviour
    {
        public Camera Cam { get; private set; }
        public float minPixelsPerCell = 2f;
        public float maxPixelsPerCell = 160f;
        public float minPaintPixelsPerCell = 24f; // EnsurePaintZoom zooms in to at least this

        void Awake()
        {
            Cam = GetComponent<Camera>();
            Cam.orthographic = true;
            Cam.backgroundColor = new Color(0.05f, 0.05f, 0.09f);
            Cam.clearFlags = CameraClearFlags.SolidColor;
        }

        public float PixelsPerCell
        {
            // The vertical view spans 2*orthographicSize world units, one unit per cell: a 1080 px
            // screen at size 5 gives 108 px per cell.
            get { return Screen.height / (2f * Cam.orthographicSize); }
            // Setting clamps to [minPixelsPerCell, maxPixelsPerCell], so reading it back can
            // differ from the value assigned.
            set { Cam.orthographicSize = Screen.height / (2f * Mathf.Clamp(value, minPixelsPerCell, maxPixelsPerCell)); }
        }

        public Vector2 ScreenToWorld(Vector2 screen)
        {
            return (Vector2)Cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, 0f));
        }

        /// <summary>Floor each axis separately so positions left of or above the grid map to negative cells.</summary>
        public GridPos ScreenToCell(Vector2 screen)
        {
            Vector2 w = ScreenToWorld(screen);
            // Negating y is needed because rows grow downward in world space; world y -0.3 gives
            // row 0.
            return new GridPos(Mathf.FloorToInt(w.x), Mathf.FloorToInt(-w.y));
        }

        /// <summary>Cell (x,y) center in world space.</summary>
        public static Vector3 CellCenter(GridPos p)
        {
            return new Vector3(p.x + 0.5f, -(p.y + 0.5f), 0f);
        }

        public static Vector3 CellCenter(int x, int y)
        {
            return new Vector3(x + 0.5f, -(y + 0.5f), 0f);
        }

        public void PanByScreen(Vector2 screenDelta)
        {
            float s = 1f / PixelsPerCell; // world units per screen pixel
            // Subtracting moves the view with the drag, so the content follows the pointer.
            transform.position -= new Vector3(screenDelta.x * s, screenDelta.y * s, 0f);
        }

        /// <summary>Zoom keeping the world point under <paramref name="screenAnchor"/> fixed.</summary>
        public void ZoomAt(float factor, Vector2 screenAnchor)
        {
            Vector2 before = ScreenToWorld(screenAnchor);
            // The clamp can cancel part of the factor; the position correction below still keeps
            // the anchor fixed.
            PixelsPerCell *= factor;
            Vector2 after = ScreenToWorld(screenAnchor);
            transform.position += (Vector3)(before - after);
        }

        public void ZoomStep(bool zoomIn)
        {
            // 1.25 and 0.8 are inverses, so one step in followed by one step out returns to the
            // same zoom unless a clamp interfered.
            ZoomAt(zoomIn ? 1.25f : 0.8f, new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
        }

        public void Fit(EditorLevel lv)
        {
            // Fit the whole level (width x height).
            float aspect = (float)Screen.width / Screen.height;
            float halfH = lv.Height * 0.5f;
            // Half-height needed so the level width fits: width 32 at 16:9 needs 9; the larger of
            // the two wins, with 2% margin.
            float halfW = lv.Width / (2f * aspect);
            Cam.orthographicSize = Mathf.Max(halfH, halfW) * 1.02f;
            // Reassigning runs the setter's clamp on the size just computed.
            PixelsPerCell = PixelsPerCell; // clamp to the zoom limits
            // z = -10 keeps the camera in front of the z = 0 plane where the cells lie.
            transform.position = new Vector3(lv.Width * 0.5f, -lv.Height * 0.5f, -10f);
        }

        public void CenterOn(GridPos p)
        {
            transform.position = new Vector3(p.x + 0.5f, -(p.y + 0.5f), -10f);
        }

        public bool EnsurePaintZoom(Vector2 screenAnchor)
        {
            if (PixelsPerCell >= minPaintPixelsPerCell) return false;
            // Zooms by the ratio needed to reach exactly the minimum paint zoom; returns whether a
            // zoom happened.
            ZoomAt(minPaintPixelsPerCell / PixelsPerCell, screenAnchor);
            return true;
        }

        public void VisibleRows(out int y0, out int y1)
        {
            // Rows grow downward in world space: the upper screen edge gives
            // the first visible row.
            Vector2 bottomLeft = ScreenToWorld(Vector2.zero);
            Vector2 topRight = ScreenToWorld(new Vector2(Screen.width, Screen.height));
            y0 = Mathf.FloorToInt(-topRight.y);
            y1 = Mathf.CeilToInt(-bottomLeft.y);
        }

        public void VisibleCells(EditorLevel lv, out int x0, out int y0, out int x1, out int y1)
        {
            Vector2 bottomLeft = ScreenToWorld(Vector2.zero);
            Vector2 topRight = ScreenToWorld(new Vector2(Screen.width, Screen.height));
            x0 = Mathf.Max(0, Mathf.FloorToInt(bottomLeft.x));
            // Bounds are half-open: x1 and y1 are exclusive and clamped to the level size, so they
            // can be iterated directly.
            x1 = Mathf.Min(lv.Width, Mathf.CeilToInt(topRight.x));
            y0 = Mathf.Max(0, Mathf.FloorToInt(-topRight.y));
            y1 = Mathf.Min(lv.Height, Mathf.CeilToInt(-bottomLeft.y));
        }
    }
}
