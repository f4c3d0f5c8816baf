/*
 * Supplies a tooltip with a label's whole text, but only when TextMeshPro laid out fewer
 * characters than the text contains, which is taken to mean truncation. Attach adds this component
 * and a TooltipAccessor pointing at the label's object.
 */
using System;
using TMPro;
using UnityEngine;

namespace TheEditorWasReplaced.Shared
{
    /// <summary>
    /// Shows a label's full text as a tooltip when the label is truncated.
    /// </summary>
    internal sealed class TewrNameTooltip : MonoBehaviour, ITooltipHandler
    {
        private const float Delay = 0.4f;
        private TMP_Text _label;

        public TooltipInfo GetTooltipInfo(Action updateCallback)
        {
            var info = _label == null ? null : _label.textInfo;
            // A label with no text info built yet gets no tooltip.
            if (info == null || info.characterCount >= _label.text.Length)
                return null;
            return new TooltipInfo(_label.text, Delay, default(Vector3), default(TooltipInfo.Anchor), "");
        }

        public void TooltipGone()
        {
        }

        internal static void Attach(TMP_Text label)
        {
            if (label == null || label.gameObject.GetComponent<TewrNameTooltip>() != null)
                return;
            var target = label.gameObject;
            target.AddComponent<TewrNameTooltip>()._label = label;
            target.AddComponent<TooltipAccessor>().tooltipHandler = target;
        }
    }
}
