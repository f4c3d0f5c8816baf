using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TheEditorWasReplaced.Shared
{
    /// <summary>
    /// Builds the small UI pieces the sidebar, output bar and window titles are made of.
    /// </summary>
    internal static class UiFactory
    {
        /// <summary>A text stretched over its parent; callers then set its offsets.</summary>
        public static TextMeshProUGUI CreateTmpText(RectTransform parent, string name, float fontSize, Color color,
            TextAlignmentOptions alignment)
        {
            var text = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            RectTransform rect = text.rectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = alignment;
            return text;
        }

        /// <summary>An icon of the given size, its centre at position from the parent's left edge, vertically centred.</summary>
        public static Image CreateIcon(RectTransform parent, string name, Sprite sprite, Color color, float size,
            Vector2 position)
        {
            var icon = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            RectTransform rect = icon.rectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0f, 0.5f);
            rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);
            rect.anchoredPosition = position;
            icon.sprite = sprite;
            icon.color = color;
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            return icon;
        }

        /// <summary>A button on a coloured background with a child "Icon" inset by the padding.</summary>
        public static RectTransform CreateIconButton(string name, RectTransform parent, Color background, Sprite sprite,
            Vector2 padding, out Button button)
        {
            var rect = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            var image = rect.GetComponent<Image>();
            image.color = background;
            button = rect.GetComponent<Button>();
            button.targetGraphic = image;

            var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            icon.rectTransform.SetParent(rect, false);
            icon.rectTransform.anchorMin = Vector2.zero;
            icon.rectTransform.anchorMax = Vector2.one;
            icon.rectTransform.offsetMin = padding;
            icon.rectTransform.offsetMax = -padding;
            icon.sprite = sprite;
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            return rect;
        }
    }
}
