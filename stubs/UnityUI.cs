// Stand-in for Unity's UI (RectTransform, Canvas, UnityEngine.UI, EventSystems, TextMesh Pro):
// rectangle geometry in screen-space overlay, no rendering.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new(100f, 100f);

        // A rect that is not under another RectTransform lies in the screen.
        private Rect ParentRect => parent is RectTransform rect ? rect.rect : new Rect(0f, 0f, Screen.width, Screen.height);
        private Vector2 Size
        {
            get
            {
                Rect p = ParentRect;
                return new Vector2(p.width * (anchorMax.x - anchorMin.x), p.height * (anchorMax.y - anchorMin.y)) + sizeDelta;
            }
        }

        public Rect rect
        {
            get { Vector2 size = Size; return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect p = ParentRect;
            if (axis == Axis.Horizontal) sizeDelta.x = size - p.width * (anchorMax.x - anchorMin.x);
            else sizeDelta.y = size - p.height * (anchorMax.y - anchorMin.y);
        }

        // Where this rect's pivot lies on the screen.
        internal Vector2 ScreenPivot
        {
            get
            {
                Rect p = ParentRect;
                Vector2 reference = new Vector2(p.x + p.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), p.y + p.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
                Vector2 local = reference + anchoredPosition;
                if (parent is RectTransform rectParent) return rectParent.ScreenPivot + local * rectParent.LossyScale;
                return local;
            }
        }

        internal override void CopyTo(Transform target)
        {
            base.CopyTo(target);
            var rectTarget = (RectTransform)target;
            rectTarget.anchorMin = anchorMin; rectTarget.anchorMax = anchorMax; rectTarget.pivot = pivot;
            rectTarget.anchoredPosition = anchoredPosition; rectTarget.sizeDelta = sizeDelta;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and every rect is treated as a screen-space overlay, so the result
        /// is always true, unlike Unity, which projects through the camera for a camera or
        /// world-space canvas and can return false.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = (screenPoint - rect.ScreenPivot) / rect.LossyScale;
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => rect != null && rect.gameObject.activeInHierarchy && ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum FontStyle { Normal }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting;
        public int sortingOrder;
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent) root = t.gameObject.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour { public bool interactable, blocksRaycasts, ignoreParentGroups; }
    public sealed class CanvasRenderer : Component { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void Invoke(T0 arg0) { foreach (var listener in _listeners.ToArray()) listener(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
        public Vector2 position;
    }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic { }
    public sealed class GraphicRaycaster : Behaviour { }

    public sealed class Text : Graphic
    {
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public string text = "";
        public bool supportRichText, resizeTextForBestFit;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        // A plain estimate: each character is about half the font size wide.
        public float preferredWidth => text.Length * fontSize * 0.5f;
    }

    public class Slider : Behaviour
    {
        public class SliderEvent : Events.UnityEvent<float> { }
        private float _value;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue, maxValue = 1f;
        public bool wholeNumbers;
        public float value
        {
            get => _value;
            set
            {
                float previous = _value;
                SetValueWithoutNotify(value);
                if (_value != previous) onValueChanged.Invoke(_value);
            }
        }
        public void SetValueWithoutNotify(float input)
        {
            float clamped = Mathf.Clamp(input, minValue, maxValue);
            _value = wholeNumbers ? MathF.Round(clamped) : clamped;
        }
    }

    public sealed class VerticalLayoutGroup : Behaviour { public float spacing; }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing, and no layout group in this stub arranges its children, unlike Unity,
        /// which rebuilds the layout of the rect and its layout groups later in the frame.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour { public string text = ""; }
}
