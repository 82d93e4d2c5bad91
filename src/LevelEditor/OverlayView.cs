/*
 * Draws the editor's grid overlays with immediate-mode GL in two passes over one blended material:
 * first tinted quads (arena, movers, start, boss spawn, hover cell, player box), then lines (jump
 * arcs, hook circle, leap reach, measure, start ring, unassigned-item rings, arena outline and
 * gate, A/Z marks). It draws from OnRenderObject under the built-in pipeline and from
 * endCameraRendering under a scriptable one, and only for the editor camera. Item icons are pooled
 * SpriteRenderers rebuilt whenever the session raises SideChanged. Grid rows are negated into
 * world y, so higher row numbers sit lower in world y.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Maui.LevelEditor
{
    public class OverlayView : MonoBehaviour
    {
        /// <summary>
        /// Unity serializes these public fields, so values set in the Inspector replace these
        /// initializers.
        /// </summary>
        public Color startColor = new Color(0f, 1f, 0.53f);
        public Color skyColor = new Color(0f, 0.9f, 1f, 0.9f);
        public Color groundColor = new Color(0.62f, 0.4f, 0.18f, 0.75f);
        public Color arenaFill = new Color(1f, 0.55f, 0f, 0.1f);
        public Color arenaLine = new Color(1f, 0.55f, 0f, 0.8f);
        public Color gateColor = new Color(1f, 0.25f, 0.35f, 0.9f);
        public Color bossSpawnColor = new Color(1f, 0.85f, 0.2f);
        public Color moverColor = new Color(0.35f, 0.55f, 0.45f);
        public Color moverGhost = new Color(0.35f, 0.55f, 0.45f, 0.25f);
        public Color itemColor = new Color(1f, 0.84f, 0f);
        public Color itemUnassigned = new Color(1f, 0.84f, 0f, 0.4f);

        /// <summary>
        /// Static colors are not serialized and are the same for every instance.
        /// </summary>
        public static readonly Color MarkColor = new Color(1f, 0.9f, 0.2f, 0.95f);
        public static readonly Color KeyBody = new Color(0.3f, 1f, 0.6f, 1f);
        public static readonly Color KeyJump = new Color(1f, 0.9f, 0.3f, 1f);
        public static readonly Color KeyHook = new Color(1f, 0.6f, 0.2f, 1f);
        public static readonly Color KeyLeap = new Color(0.9f, 0.4f, 1f, 1f);
        public static readonly Color ArenaBoxColor = new Color(1f, 0.92f, 0f, 0.95f);
        public Color hoverColor = new Color(1f, 1f, 1f, 0.15f);

        private EditorSession _s;
        private EditorCamera _cam;
        private EditorDebugUI _ui;
        private Material _mat;
        private Transform _iconRoot;
        private readonly List<SpriteRenderer> _iconPool
            = new List<SpriteRenderer>();

        /// <summary>
        /// Prefers an EditorSession on the same object and falls back to the first one in the
        /// scene; the camera and UI may stay null, and the draw paths check them.
        /// </summary>
        private void Awake()
        {
            _s = GetComponent<EditorSession>()
                ?? FindFirstObjectByType<EditorSession>();
            _cam = FindFirstObjectByType<EditorCamera>();
            _ui = FindFirstObjectByType<EditorDebugUI>();
            _iconRoot = new GameObject("ItemIcons").transform;
            _iconRoot.SetParent(transform, false);
        }

        private void OnEnable()
        {
            // Awake runs before OnEnable, so the session is already resolved here; icons refresh
            // only when SideChanged fires, not every frame.
            if (_s != null) _s.SideChanged += RefreshIcons;
            RenderPipelineManager.endCameraRendering += OnEndCamera;
        }

        private void OnDisable()
        {
            if (_s != null) _s.SideChanged -= RefreshIcons;
            RenderPipelineManager.endCameraRendering -= OnEndCamera;
        }

        // Item icons: live GameObjects, not fake 3D overlays.
        private void RefreshIcons()
        {
            EditorLevel lv = _s.Level;
            // Pool slots are filled in dictionary order; used counts the slots taken, and the loop
            // at the end hides the rest, so deleting an item just disables a spare renderer.
            int used = 0;
            foreach (KeyValuePair<GridPos, string> kv in lv.Items)
            {
                Sprite icon = null;
                ItemSpec spec = lv.FindItem(kv.Value);
                if (spec != null && _s.catalogue != null)
                    icon = _s.catalogue.IconFor(spec.icon);
                SpriteRenderer sr = Icon(used++);
                // Unresolved icons show the star placeholder
                sr.sprite = icon ?? Placeholder.Star;
                // A null item id gets the faded unassigned color, an item whose spec is found but
                // not verified gets pink, and everything else is untinted.
                sr.color = kv.Value == null
                    ? itemUnassigned
                    : (spec != null && !spec.verified
                        ? new Color(1f, 0.6f, 0.9f)
                        : Color.white);
                // Centered on the cell, nudged to z -0.1 off the grid plane, and scaled to 80% of
                // a cell.
                sr.transform.position = EditorCamera.CellCenter(kv.Key)
                    + Vector3.back * 0.1f;
                sr.transform.localScale = Vector3.one * 0.8f;
                sr.enabled = true;
            }
            for (; used < _iconPool.Count; used++)
                _iconPool[used].enabled = false;
        }

        private SpriteRenderer Icon(int i)
        {
            // Grows the pool up to index i; RefreshIcons asks for indices in order, so each call
            // adds at most one renderer.
            while (_iconPool.Count <= i)
            {
                GameObject go = new GameObject("Icon");
                go.transform.SetParent(_iconRoot, false);
                SpriteRenderer r = go.AddComponent<SpriteRenderer>();
                r.sortingOrder = 20;
                _iconPool.Add(r);
            }
            return _iconPool[i];
        }

        // Built-in RP draws this through GL here. When SRP is active, the same draw
        // is emitted at endCameraRendering instead.
        private void OnRenderObject()
        {
            if (GraphicsSettings.currentRenderPipeline != null) return;
            // Camera.current limits the draw to the editor camera, so other cameras render without
            // overlays.
            if (_s == null || _cam == null || Camera.current != _cam.Cam)
                return;
            DrawGL(null);
        }

        private void OnEndCamera(ScriptableRenderContext ctx, Camera cam)
        {
            // The pipeline calls this for every camera it renders; only the editor camera gets the
            // overlay.
            if (_s == null || _cam == null || cam != _cam.Cam) return;
            DrawGL(cam);
        }

        private void DrawGL(Camera srpCam)
        {
            // Made once and reused. HideAndDontSave keeps the material out of the scene and saved
            // assets, SrcAlpha/OneMinusSrcAlpha blending lets translucent colors tint what lies
            // beneath, and ZWrite 0 leaves the depth buffer untouched.
            if (_mat == null)
            {
                _mat = new Material(Shader.Find("Hidden/Internal-Colored"));
                _mat.hideFlags = HideFlags.HideAndDontSave;
                _mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _mat.SetInt("_ZWrite", 0);
            }
            EditorLevel lv = _s.Level;

            // Fill pass (before lines so lines read on top of tinted regions)
            _mat.SetPass(0);
            // Paired with PopMatrix at the end, so matrices loaded for SRP do not carry over to
            // other GL drawing.
            GL.PushMatrix();
            if (srpCam != null)
            {
                // SRP runs outside OnRenderObject's implicit camera setup.
                GL.LoadProjectionMatrix(srpCam.projectionMatrix);
                GL.modelview = srpCam.worldToCameraMatrix;
            }
            // Inside GL.QUADS every four vertices form one quad, so each fill helper must emit
            // exactly four. With ShowLimits on, the arena fill drops to the box color at 0.05
            // alpha.
            GL.Begin(GL.QUADS);
            // Arena fill + movers
            if (lv.Arena != null)
                Quad(_s.ArenaDisplayRect(lv.Arena), _s.ShowLimits
                    ? new Color(ArenaBoxColor.r, ArenaBoxColor.g,
                        ArenaBoxColor.b, 0.05f) : arenaFill);
            foreach (MoverSpec m in lv.Movers)
            {
                // The ghost shows the travel area: vertical movers span len columns by range+1
                // rows, and horizontal ones span len+range columns in one row. For example,
                // horizontal len 3 with range 4 gives a 7-cell ghost, with the 3-cell body drawn
                // over it.
                Quad(m.axis == "v"
                        ? new GridRect(m.x, m.y, m.len, m.range + 1)
                        : new GridRect(m.x, m.y, m.len + m.range, 1),
                    moverGhost);
                Quad(new GridRect(m.x, m.y, m.len, 1), moverColor);
            }
            // Start alpha pulses as 0.25 + 0.15·sin(4t), between 0.10 and 0.40, repeating about
            // every 1.57 seconds.
            if (lv.Start.HasValue)
                Quad(new GridRect(lv.Start.Value.x, lv.Start.Value.y, 1, 1),
                    new Color(startColor.r, startColor.g, startColor.b,
                        0.25f + 0.15f * Mathf.Sin(Time.time * 4f)));
            if (lv.Arena != null && lv.Arena.Spawn.HasValue)
                Quad(new GridRect(lv.Arena.Spawn.Value.x,
                        lv.Arena.Spawn.Value.y, 1, 1),
                    new Color(bossSpawnColor.r, bossSpawnColor.g,
                        bossSpawnColor.b, 0.5f));
            // Hover comes from the UI; with no UI there is no hover cell and therefore no player
            // box.
            GridPos? hover = _ui != null ? _ui.HoverCell : null;
            if (hover.HasValue && lv.InBounds(hover.Value))
                Quad(new GridRect(hover.Value.x, hover.Value.y, 1, 1), hoverColor);
            // Jump-clearance: player box under the cursor, sized from the
            // player metrics. Its fill is drawn here, its lines in the line pass.
            DrawLineBands(lv);
            Vector2? keyAnchor = KeyAnchor(lv, hover);
            if (keyAnchor != null)
            {
                // Tinted fill of the player's body box.
                Rect r = KeyBodyRect(keyAnchor.Value);
                GL.Color(new Color(KeyBody.r, KeyBody.g, KeyBody.b, 0.18f));
                GL.Vertex3(r.xMin, r.yMin, 0f);
                GL.Vertex3(r.xMax, r.yMin, 0f);
                GL.Vertex3(r.xMax, r.yMax, 0f);
                GL.Vertex3(r.xMin, r.yMax, 0f);
            }
            GL.End();

            // Line pass: inside GL.LINES every two vertices form one segment, which is exactly
            // what Seg emits.
            GL.Begin(GL.LINES);
            if (keyAnchor != null) DrawKey(keyAnchor.Value);
            DrawMeasure();

            // Start ring
            if (lv.Start.HasValue)
                Outline(new GridRect(lv.Start.Value.x, lv.Start.Value.y, 1, 1), startColor);

            // Placeholder rings for unassigned items, drawn as line segments.
            foreach (KeyValuePair<GridPos, string> kv in lv.Items)
                if (kv.Value == null)
                    Ring(kv.Key.x + 0.5f, -(kv.Key.y + 0.5f), 0.36f,
                        new Color(1f, 0.78f, 0.2f, 0.95f));

            // Arena gate + selection box
            if (lv.Arena != null)
            {
                GridRect ar = _s.ArenaDisplayRect(lv.Arena);
                // With ShowLimits on the outline is skipped, leaving only the gate edge.
                if (!_s.ShowLimits) Outline(ar, arenaLine);
                GL.Color(gateColor);
                // Entry selects which rectangle edge is drawn as the gate; any other value,
                // including null and left, draws the left edge.
                switch (lv.Arena.Entry)
                {
                    case "right": Seg(ar.Right, -ar.y, ar.Right, -ar.Bottom); break;
                    case "top": Seg(ar.x, -ar.y, ar.Right, -ar.y); break;
                    case "bottom": Seg(ar.x, -ar.Bottom, ar.Right, -ar.Bottom); break;
                    default: Seg(ar.x, -ar.y, ar.x, -ar.Bottom); break;
                }
                if (lv.Arena.Spawn.HasValue)
                    Outline(new GridRect(lv.Arena.Spawn.Value.x,
                        lv.Arena.Spawn.Value.y, 1, 1), bossSpawnColor);
            }

            // A/Z range marks as vertical lines over the full level height.
            GL.Color(MarkColor);
            // Marks are column indices, with -1 meaning unset. A is drawn on its column's left
            // edge and Z on its right edge, so A 2 and Z 5 give lines at x 2 and x 6 that enclose
            // columns 2 to 5.
            if (lv.MarkA >= 0)
                Seg(lv.MarkA, 0f, lv.MarkA, -lv.Height);
            if (lv.MarkZ >= 0)
                Seg(lv.MarkZ + 1, 0f, lv.MarkZ + 1, -lv.Height);
            GL.End();

            GL.PopMatrix();
        }

        // Where the level rows draw. During a drag the dragged row follows the
        // cursor; outside a drag this is just the committed value.
        public int SkyDrawRow(EditorLevel lv)
        {
            if (_ui != null && _ui.DragSkyRow.HasValue) return _ui.DragSkyRow.Value;
            // A negative committed row, such as the -1 left by the sky tool's toggle, is drawn at
            // row 0.
            return lv.SkyRow < 0 ? 0 : lv.SkyRow;
        }

        public int GroundDrawRow(EditorLevel lv)
        {
            // The drag preview takes precedence over the session's effective ground row.
            if (_ui != null && _ui.DragGroundRow.HasValue)
                return _ui.DragGroundRow.Value;
            return _s.EffectiveGroundRow;
        }

        private void DrawLineBands(EditorLevel lv)
        {
            // Deliberately empty: no horizontal bands are drawn.
        }

        private static void Band(float y, float thick, Color c, float fade,
            float gapCentre, float gapWidth, float x0, float x1)
        {
            c.a *= fade;
            GL.Color(c);
            float gl = Mathf.Clamp(gapCentre - gapWidth * 0.5f, x0, x1);
            float gr = Mathf.Clamp(gapCentre + gapWidth * 0.5f, x0, x1);
            float t = thick * 0.5f;
            if (gl > x0)        // left segment
            {
                GL.Vertex3(x0 - t, y + t, 0f);
                GL.Vertex3(gl, y + t, 0f);
                GL.Vertex3(gl, y - t, 0f);
                GL.Vertex3(x0 - t, y - t, 0f);
            }
            if (gr < x1)        // right segment
            {
                GL.Vertex3(gr, y + t, 0f);
                GL.Vertex3(x1 + t, y + t, 0f);
                GL.Vertex3(x1 + t, y - t, 0f);
                GL.Vertex3(gr, y - t, 0f);
            }
        }

        private static void VBand(float x, float yLow, float yHigh,
            float thick, Color c)
        {
            GL.Color(c);
            float t = thick * 0.5f;
            GL.Vertex3(x - t, yHigh + t, 0f);
            GL.Vertex3(x + t, yHigh + t, 0f);
            GL.Vertex3(x + t, yLow - t, 0f);
            GL.Vertex3(x - t, yLow - t, 0f);
        }

        // Feet sit on the hovered plane (cell top): y = -(row+1).
        public Vector2? KeyAnchor(EditorLevel lv, GridPos? hover)
        {
            // Returns null when the key overlay is off, nothing is hovered, or the hovered column
            // lies outside the level width.
            if (!_s.ShowKey || hover == null || hover.Value.x < 0
                || hover.Value.x >= lv.Width) return null;
            return new Vector2(hover.Value.x + 0.5f, -(hover.Value.y + 1f));
        }

        public static Rect KeyBodyRect(Vector2 feet)
        {
            PlayerMetrics m = PlayerMetricsStore.Current;
            // Centered on the feet and rising by PlayerHeight: width 0.8 with feet at (3.5, -5)
            // spans x 3.1 to 3.9 and y -5 to -5 + PlayerHeight.
            return new Rect(feet.x - m.PlayerWidth * 0.5f, feet.y,
                m.PlayerWidth, m.PlayerHeight);
        }

        private void DrawKey(Vector2 feet)
        {
            PlayerMetrics m = PlayerMetricsStore.Current;
            Rect body = KeyBodyRect(feet);

            // Gap check: the player's box at this spot.
            GL.Color(KeyBody);
            Seg(body.xMin, body.yMin, body.xMax, body.yMin);
            Seg(body.xMax, body.yMin, body.xMax, body.yMax);
            Seg(body.xMax, body.yMax, body.xMin, body.yMax);
            Seg(body.xMin, body.yMax, body.xMin, body.yMin);

            // Jump: the arc in both directions, as 40 segments of the
            // run speed, jump velocity and gravity. GL has no curve primitive.
            GL.Color(KeyJump);
            // Both arcs use the same flight time. With RunSpeed 8, JumpVelocity 12, Gravity 30 and
            // air time 0.8, the last point lies 6.4 units out at y 9.6 - 9.6 = 0, back at feet
            // height.
            float time = m.JumpAirTime;
            for (int dir = -1; dir <= 1; dir += 2)
            {
                float px = feet.x, py = feet.y;
                for (int k = 1; k <= 40; k++)
                {
                    float t = time * k / 40f;
                    float x = feet.x + dir * m.RunSpeed * t;
                    float y = feet.y + m.JumpVelocity * t
                        - 0.5f * m.Gravity * t * t;
                    Seg(px, py, x, y);
                    px = x; py = y;
                }
            }

            // Hook and leap are measured from the shoulder, half the player height above the feet.
            Vector2 shoulder = new Vector2(feet.x, feet.y + m.PlayerHeight * 0.5f);

            // Hook: the full reach circle around the shoulder.
            float R = m.HookLength(_s.KeyPickups);
            GL.Color(KeyHook);
            float px2 = shoulder.x + R, py2 = shoulder.y;
            // 72 steps of 5 degrees each, starting at angle 0; step 72 lands back on the start
            // point and closes the circle.
            for (int k = 1; k <= 72; k++)
            {
                float a = k * Mathf.PI * 2f / 72f;
                float x = shoulder.x + Mathf.Cos(a) * R;
                float y = shoulder.y + Mathf.Sin(a) * R;
                Seg(px2, py2, x, y);
                px2 = x; py2 = y;
            }

            // Leap: horizontal reach at shoulder height, with end ticks.
            float h = m.SwingPumpedLeap;
            GL.Color(KeyLeap);
            // A span of SwingPumpedLeap to each side, with 1.2-unit ticks at both ends.
            Seg(shoulder.x - h, shoulder.y, shoulder.x + h, shoulder.y);
            Seg(shoulder.x - h, shoulder.y - 0.6f, shoulder.x - h, shoulder.y + 0.6f);
            Seg(shoulder.x + h, shoulder.y - 0.6f, shoulder.x + h, shoulder.y + 0.6f);
        }

        private void DrawMeasure()
        {
            // Needs both endpoints. The white line joins the two cell centers, and the faint pair
            // forms an L that runs along A's row to B's column, then along that column to B.
            if (_s.MeasureA == null || _s.MeasureB == null) return;
            GridPos a = _s.MeasureA.Value, b = _s.MeasureB.Value;
            GL.Color(Color.white);
            Seg(a.x + 0.5f, -(a.y + 0.5f), b.x + 0.5f, -(b.y + 0.5f));
            GL.Color(new Color(1f, 1f, 1f, 0.5f));
            Seg(a.x + 0.5f, -(a.y + 0.5f), b.x + 0.5f, -(a.y + 0.5f));
            Seg(b.x + 0.5f, -(a.y + 0.5f), b.x + 0.5f, -(b.y + 0.5f));
        }

        // --- GL quad/line builders ---

        private static void Quad(GridRect r, Color c)
        {
            // Emits the four corners in order for GL.QUADS, negating rows into world y.
            GL.Color(c);
            GL.Vertex3(r.x, -r.y, 0f);
            GL.Vertex3(r.Right, -r.y, 0f);
            GL.Vertex3(r.Right, -r.Bottom, 0f);
            GL.Vertex3(r.x, -r.Bottom, 0f);
        }

        private static void Outline(GridRect r, Color c)
        {
            // Four Seg calls, eight vertices, for use inside GL.LINES.
            GL.Color(c);
            Seg(r.x, -r.y, r.Right, -r.y);
            Seg(r.Right, -r.y, r.Right, -r.Bottom);
            Seg(r.Right, -r.Bottom, r.x, -r.Bottom);
            Seg(r.x, -r.Bottom, r.x, -r.y);
        }

        private static void Ring(float cx, float cy, float r, Color c)
        {
            GL.Color(c);
            // 16 chords approximate the circle; for example, the caller centers a ring for cell
            // (2,3) at (2.5, -3.5).
            const int seg = 16;
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.PI * 2f / seg, a1 = (i + 1) * Mathf.PI * 2f / seg;
                Seg(cx + Mathf.Cos(a0) * r, cy + Mathf.Sin(a0) * r,
                    cx + Mathf.Cos(a1) * r, cy + Mathf.Sin(a1) * r);
            }
        }

        private static void Seg(float x0, float y0, float x1, float y1)
        {
            // Valid only inside GL.LINES; inside QUADS these two vertices would be grouped with
            // others into quads.
            GL.Vertex3(x0, y0, 0f);
            GL.Vertex3(x1, y1, 0f);
        }
    }
}
