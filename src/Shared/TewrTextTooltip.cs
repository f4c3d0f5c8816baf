/*
 * Gives a UI object a tooltip with fixed text that callers can change later through Text. Attach
 * reuses or adds the component, sets its text, and adds a TooltipAccessor pointing at the object
 * only when it has none.
 */
using System;
using UnityEngine;

namespace TheEditorWasReplaced.Shared
{
    /// <summary>
    /// A fixed-text tooltip; no tooltip while the text is empty.
    /// </summary>
    internal sealed class TewrTextTooltip : MonoBehaviour, ITooltipHandler
    {
        private const float Delay = 0.4f;
        private string _text;

        internal string Text
        {
            get => _text;
            set => _text = value;
        }

        public TooltipInfo GetTooltipInfo(Action updateCallback)
        {
            // Null or empty text yields no tooltip, so clearing Text hides the tooltip without
            // removing the component.
            if (!string.IsNullOrEmpty(_text))
                return new TooltipInfo(_text, Delay, default(Vector3), default(TooltipInfo.Anchor), "");
            return null;
        }

        public void TooltipGone()
        {
        }

        internal static TewrTextTooltip Attach(GameObject target, string text)
        {
            if (target == null)
                return null;
            var tooltip = target.GetComponent<TewrTextTooltip>();
            if (tooltip == null)
                tooltip = target.AddComponent<TewrTextTooltip>();
            tooltip._text = text;
            if (target.GetComponent<TooltipAccessor>() == null)
                target.AddComponent<TooltipAccessor>().tooltipHandler = target;
            return tooltip;
        }
    }
}
