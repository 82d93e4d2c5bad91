using UnityEngine;

namespace Maui
{
    /// <summary>
    /// The visuals for an <see cref="EntryBeat"/> dialogue exchange: a centered speech box with the
    /// Japanese line above its translation, drawn with plain IMGUI at native resolution.
    /// </summary>
    public class EntryBeatView : MonoBehaviour
    {
        public EntryBeat beat;
        GUIStyle _te;
        GUIStyle _en;
        GUIStyle _hint;

        void OnGUI()
        {
            if (beat == null || beat.Current != EntryBeat.Stage.Dialogue || beat.CurrentLine == null) return;
            // Styles are built lazily here because GUI.skin may only be read inside OnGUI.
            if (_te == null)
            {
                _te = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, wordWrap = true, fontSize = 34, fontStyle = FontStyle.Bold };
                _te.normal.textColor = Color.white;
                _en = new GUIStyle(_te) { fontSize = 22, fontStyle = FontStyle.Normal };
                _en.normal.textColor = new Color(1f, 1f, 1f, 0.85f);
                _hint = new GUIStyle(_en) { fontSize = 16 };
                _hint.normal.textColor = new Color(1f, 1f, 1f, 0.6f);
            }

            // The width is capped for wide screens: 1920 gives 1100 and 1280 gives 1024.
            float w = Mathf.Min(Screen.width * 0.8f, 1100f);
            float h = Screen.height * 0.34f;
            var box = new Rect((Screen.width - w) * 0.5f, Screen.height * 0.30f, w, h);
            // The previous colour is restored so the black tint applies only to the backdrop, not
            // the text.
            var prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.72f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = prev;

            // JP and EN share one revealed-character budget, JP first, so the two lines finish
            // together rather than one racing ahead of the other.
            string te = beat.CurrentLine.te ?? "";
            string en = beat.CurrentLine.en ?? "";
            int n = beat.VisibleChars;
            string shownTe = te.Substring(0, Mathf.Min(te.Length, n));
            // With a 10-character JP line and 14 characters visible, EN shows its first 4.
            string shownEn = n > te.Length ? en.Substring(0, Mathf.Min(en.Length, n - te.Length)) : "";

            GUI.Label(new Rect(box.x + 24, box.y + 18, box.width - 48, h * 0.5f), shownTe, _te);
            GUI.Label(new Rect(box.x + 24, box.y + h * 0.5f, box.width - 48, h * 0.35f), shownEn, _en);
            // The advance marker appears only once a tap will actually move on.
            if (beat.CanClose) GUI.Label(new Rect(box.x, box.yMax - 30, box.width, 26), "▶", _hint);
        }
    }
}
