// Stands in for Unity's uGUI (UnityEngine.UI), UnityEvent (UnityEngine.Events) and the EventSystem
// (UnityEngine.EventSystems). Nothing is laid out or drawn: components keep what is set, Button.onClick is a
// real event, and UnityHost.Click invokes it for an interactable button active in the hierarchy.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>A parameterless callback.</summary>
    public delegate void UnityAction();

    /// <summary>A list of callbacks invoked together.</summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();

        /// <summary>Adds a callback.</summary>
        public void AddListener(UnityAction call) => _calls.Add(call);
        // Calls every callback in order (UnityHost.Click fires it).
        internal void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components.</summary>
    public class UIBehaviour : MonoBehaviour { }

    /// <summary>Keeps the selected UI object.</summary>
    public class EventSystem : UIBehaviour
    {
        /// <summary>The first EventSystem on an active object.</summary>
        public static EventSystem current => FindFirstObjectByType<EventSystem>();
        /// <summary>The selected object, or null.</summary>
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>Selects an object.</summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }

    /// <summary>Feeds input to the EventSystem (marker).</summary>
    public class StandaloneInputModule : UIBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    /// <summary>Base of the drawn UI elements (kept only).</summary>
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>The object's RectTransform.</summary>
        public RectTransform rectTransform => transform as RectTransform;
    }

    /// <summary>Text wrapping.</summary>
    public enum HorizontalWrapMode { Wrap, Overflow }
    /// <summary>Vertical overflow.</summary>
    public enum VerticalWrapMode { Overflow = 1 }

    /// <summary>A text label; its text is what UnityHost.Shown reports.</summary>
    public class Text : Graphic
    {
        /// <summary>The text.</summary>
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    /// <summary>An image (kept only).</summary>
    public class Image : Graphic
    {
        /// <summary>Image fill kinds.</summary>
        public enum Type { Simple }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    /// <summary>Tint colours of a selectable (kept only).</summary>
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
    }

    /// <summary>A UI control that can be interactable.</summary>
    public class Selectable : UIBehaviour
    {
        /// <summary>Transition kinds.</summary>
        public enum Transition { ColorTint = 1 }
        /// <summary>False makes the control ignore clicks.</summary>
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; }
    }

    /// <summary>A clickable button.</summary>
    public class Button : Selectable
    {
        /// <summary>The click event type.</summary>
        public class ButtonClickedEvent : Events.UnityEvent { }
        /// <summary>Invoked on a click.</summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    /// <summary>A scrolling area (kept only).</summary>
    public class ScrollRect : UIBehaviour
    {
        /// <summary>Movement kinds.</summary>
        public enum MovementType { Clamped = 2 }
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
    }

    /// <summary>Stacks children vertically (kept only).</summary>
    public class VerticalLayoutGroup : UIBehaviour
    {
        public float spacing { get; set; }
        public TextAnchor childAlignment { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    /// <summary>Sizes to content (kept only).</summary>
    public class ContentSizeFitter : UIBehaviour
    {
        /// <summary>Fit kinds.</summary>
        public enum FitMode { PreferredSize = 2 }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    /// <summary>Layout sizes (kept only).</summary>
    public class LayoutElement : UIBehaviour
    {
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    /// <summary>Keeps an aspect ratio (kept only).</summary>
    public class AspectRatioFitter : UIBehaviour
    {
        /// <summary>Aspect kinds.</summary>
        public enum AspectMode { FitInParent = 3 }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    /// <summary>Canvas scaling (kept only).</summary>
    public class CanvasScaler : UIBehaviour
    {
        /// <summary>Scale kinds.</summary>
        public enum ScaleMode { ScaleWithScreenSize = 1 }
        /// <summary>Match kinds.</summary>
        public enum ScreenMatchMode { MatchWidthOrHeight }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    /// <summary>A drop shadow (kept only).</summary>
    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    /// <summary>An outline (kept only).</summary>
    public class Outline : Shadow { }

    /// <summary>Clips children (marker).</summary>
    public class RectMask2D : UIBehaviour { }

    /// <summary>Raycasts into the canvas (marker).</summary>
    public class GraphicRaycaster : UIBehaviour { }
}
