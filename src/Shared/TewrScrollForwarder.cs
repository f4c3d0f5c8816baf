/*
 * Passes scroll-wheel events received by a UI object on to a ScrollRect, so scrolling over that
 * object scrolls the view.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TheEditorWasReplaced.Shared
{
    /// <summary>
    /// Forwards scroll events to a target ScrollRect while it is enabled and active.
    /// </summary>
    internal sealed class TewrScrollForwarder : MonoBehaviour, IScrollHandler
    {
        private ScrollRect _target;

        public void OnScroll(PointerEventData eventData)
        {
            // Events are dropped while the target is missing or destroyed, disabled, or inactive
            // in the hierarchy.
            if (_target != null && _target.enabled && _target.gameObject.activeInHierarchy)
                _target.OnScroll(eventData);
        }

        internal static void Attach(GameObject target, ScrollRect scroll)
        {
            if (target == null)
                return;
            var forwarder = target.GetComponent<TewrScrollForwarder>();
            if (forwarder == null)
                forwarder = target.AddComponent<TewrScrollForwarder>();
            // A repeated Attach keeps a single forwarder and only changes its target.
            forwarder._target = scroll;
        }
    }
}
