/*
 * Turns a UI object into a drag handle. Its Image is transparent at rest, faint white under the
 * pointer and brighter while dragging, and drag events are passed to callbacks set through Attach.
 * Two flags track hover and drag, so each event picks the right color when the two overlap.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TheEditorWasReplaced.Shared
{
    /// <summary>
    /// A drag handle that highlights on hover and drag and reports drag begin/update/end.
    /// </summary>
    internal sealed class TewrResizeHandle : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private static readonly Color _idleColor = new Color(1f, 1f, 1f, 0f);
        private static readonly Color _hoverColor = new Color(1f, 1f, 1f, 0.18f);
        private static readonly Color _dragColor = new Color(1f, 1f, 1f, 0.3f);

        private Image _image;
        /// <summary>
        /// _hot records whether the pointer is over the handle, and _dragging whether a drag is
        /// under way. Each pointer exit or drag end checks the other flag to choose the color.
        /// </summary>
        private bool _hot;
        private bool _dragging;
        private Action<PointerEventData> _onBegin;
        private Action<PointerEventData> _onUpdate;
        private Action _onEnd;

        private void Awake()
        {
            // The object needs an Image before this component wakes, or the color assignment
            // fails.
            _image = GetComponent<Image>();
            _image.color = _idleColor;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hot = true;
            _image.color = _hoverColor;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hot = false;
            // A drag keeps its color when the pointer leaves the thin handle.
            _image.color = _dragging ? _dragColor : _idleColor;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            _dragging = true;
            _image.color = _dragColor;
            _onBegin?.Invoke(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            _onUpdate?.Invoke(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            _dragging = false;
            // A drag that ends off the handle returns to the idle color, and one that ends over it
            // returns to the hover color.
            _image.color = _hot ? _hoverColor : _idleColor;
            _onEnd?.Invoke();
        }

        /// <summary>
        /// Calling Attach again on the same object reuses the component and replaces all three
        /// callbacks. Null callbacks are skipped when events fire.
        /// </summary>
        internal static TewrResizeHandle Attach(GameObject target, Action<PointerEventData> onBegin,
            Action<PointerEventData> onUpdate, Action onEnd)
        {
            if (target == null)
                return null;
            var handle = target.GetComponent<TewrResizeHandle>();
            if (handle == null)
                handle = target.AddComponent<TewrResizeHandle>();
            handle._onBegin = onBegin;
            handle._onUpdate = onUpdate;
            handle._onEnd = onEnd;
            return handle;
        }
    }
}
