// Stand-in for the Unity engine's UI: UnityEvents, pointer events and the uGUI components (no drawing;
// the host plays the pointer by calling the handler methods and clicks by invoking onClick).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> calls = new List<Delegate>();

        public void RemoveAllListeners() => calls.Clear();

        internal UnityEventBase Copy()
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            copy.calls.AddRange(calls);
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => calls.Add(call);
        /// <summary>
        /// Removes only the first matching entry, while Unity's RemoveListener removes every
        /// registration of the same target and method.
        /// </summary>
        public void RemoveListener(UnityAction call) => calls.Remove(call);

        public void Invoke()
        {
            foreach (UnityAction call in calls.ToArray())
                call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in calls.ToArray())
                call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour { }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler { void OnScroll(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : MonoBehaviour { }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    [RequireComponent(typeof(RectTransform))]
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
    }

    // Vertical scrolling only: moves the content within the viewport, clamped unless Unrestricted.
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : MonoBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public float verticalScrollbarSpacing { get; set; }

        // over: how far the content's top is above the viewport's top; hidden: how much content does not fit.
        void Measure(out float over, out float hidden)
        {
            var view = viewport != null ? viewport : (RectTransform)transform;
            var cr = content.rect;
            var top = view.ScreenToLocal(content.LocalToScreen(new Vector2(0f, cr.yMax))).y;
            var bottom = view.ScreenToLocal(content.LocalToScreen(new Vector2(0f, cr.yMin))).y;
            over = top - view.rect.yMax;
            hidden = top - bottom - view.rect.height;
        }

        void MoveContent(float from, float to) => content.anchoredPosition += new Vector2(0f, to - from);

        // 1 at the top, 0 at the bottom.
        public float verticalNormalizedPosition
        {
            get
            {
                Measure(out var over, out var hidden);
                return hidden > 0f ? 1f - over / hidden : over < hidden ? 1f : 0f;
            }
            set
            {
                Measure(out var over, out var hidden);
                MoveContent(over, (1f - value) * Mathf.Max(hidden, 0f));
            }
        }

        public void OnScroll(PointerEventData data)
        {
            if (!vertical || content == null)
                return;
            Measure(out var over, out var hidden);
            var to = over - data.scrollDelta.y * scrollSensitivity;
            // Elastic is clamped at once here, just like Clamped. Unity lets elastic content
            // overshoot and eases it back over later frames.
            MoveContent(over, movementType == MovementType.Unrestricted ? to : Mathf.Clamp(to, 0f, Mathf.Max(hidden, 0f)));
        }
    }
}
