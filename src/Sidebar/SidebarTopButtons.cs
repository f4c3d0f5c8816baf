using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TheEditorWasReplaced.Sidebar
{
    /// <summary>
    /// The sidebar's square icon-button row, reflowed together when the window resizes.
    /// </summary>
    internal static class SidebarTopButtons
    {
        private struct ButtonLayout
        {
            public RectTransform Rect;
            public int Index;
        }
        private static readonly List<ButtonLayout> _buttons = new List<ButtonLayout>();
        /// <summary>
        /// Total square icon buttons in the top row; place spreads them across the
        /// panel width.
        /// </summary>
        private const int _topButtonCount = 6;
        /// <summary>The square buttons' fill color.</summary>
        private static readonly Color _backgroundColor = new Color(0.15f, 0.17f, 0.20f);

        /// <summary>
        /// Creates one sidebar button: a square icon backdrop placed as a column of
        /// the panel's top icon row.
        /// </summary>
        internal static void Create(string name, Sprite iconSprite, int index, UnityEngine.Events.UnityAction onClick)
        {
            var iconBackdrop = TheEditorWasReplaced.Shared.UiFactory.CreateIconButton(name, SidebarPanel._panel, _backgroundColor, iconSprite,
                new Vector2(9f, 9f), out var button);
            place(iconBackdrop, index);
            button.onClick.AddListener(onClick);
            // The index is stored so Reflow can recompute the column for a new panel width.
            _buttons.Add(new ButtonLayout { Rect = iconBackdrop, Index = index });
        }
        /// <summary>
        /// Re-lays every registered button out for the current window width,
        /// dropping entries whose rect belongs to a destroyed sidebar panel.
        /// </summary>
        internal static void Reflow()
        {
            // Iterates backwards so RemoveAt does not shift unvisited entries past the index.
            for (int i = _buttons.Count - 1; i >= 0; i--)
            {
                if (_buttons[i].Rect == null || !_buttons[i].Rect)
                {
                    _buttons.RemoveAt(i);
                }
            }
            for (int i = 0; i < _buttons.Count; i++)
            {
                place(_buttons[i].Rect, _buttons[i].Index);
            }
        }

        /// <summary>Forgets every registered button so a recycled panel's stale rects are not repositioned.</summary>
        internal static void Reset()
        {
            _buttons.Clear();
        }

        /// <summary>
        /// Lays a top-row button out as a column of the panel's icon row, counted from
        /// the right edge: the six buttons fill the row with equal gaps between
        /// columns, inside the panel's side insets.
        /// </summary>
        private static void place(RectTransform rect, int index)
        {
            float iconBoxSize = 60f;
            // The 37.2 is the two 18.6 side insets. For Width 500: rowWidth = 500 - 37.2 - 360 =
            // 102.8 and gap = 102.8 / 5 = 25.7.
            float rowWidth = SidebarPanel.Width - 2f * SidebarPanel.Margin - _topButtonCount * iconBoxSize;
            float gap = rowWidth / (_topButtonCount - 1);
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 0.5f);
            // Index 0 is the rightmost column. With gap 25.7, index 1 spans 164.3 to 104.3 in from
            // the right edge.
            rect.offsetMin = new Vector2(-(SidebarPanel.Margin + (index + 1) * iconBoxSize + index * gap), -183.6f);
            rect.offsetMax = new Vector2(-(SidebarPanel.Margin + index * (iconBoxSize + gap)), -123.6f);
        }
    }
}
