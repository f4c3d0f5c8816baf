using System;
using System.Linq;
using TheEditorWasReplaced.Api;
using TheEditorWasReplaced.Options;
using TheEditorWasReplaced.Shared;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TheEditorWasReplaced.Windows
{
    /// <summary>
    /// Per-window chrome: a trash icon on the delete button and a hide button cloned from it,
    /// placed left of the minimize button; both sprites drawn by <see cref="ModIcons"/>.
    /// </summary>
    internal static class WindowChrome
    {
        /// <summary>
        /// Runs once per window: the TEWR_HideButton child is the marker, so a repeat call doesn't
        /// shift the buttons again.
        /// </summary>
        internal static void Apply(TrackedWindow entry)
        {
            Component window = entry.CodeWindow;

            // Locate the DeleteButton to clone.
            Button source = window.GetComponentsInChildren<Button>(true).FirstOrDefault(delegate (Button b) { return b.name == "DeleteButton"; });
            if (source == null) return; // game internals changed → whole feature off.
            RectTransform sourceRect = (RectTransform)source.transform;

            // Already applied to this window.
            if (sourceRect.parent.Find("TEWR_HideButton") != null) return;

            // delete→trash: give the delete button the trash sprite unless it already has it.
            Image ximg = sourceRect.Find("Image")?.GetComponent<Image>();
            if (ximg != null && (ximg.sprite == null || ximg.sprite.name != "TEWR_Trash"))
            {
                sourceRect.Find("TextTitle")?.gameObject.SetActive(false);

                ximg.sprite = ModIcons.TrashSprite(((RectTransform)ximg.transform).rect.height);
                ximg.type = Image.Type.Simple;
                ximg.preserveAspect = true;
                ximg.color = Color.white;
                ximg.raycastTarget = false;          // let clicks pass through the icon
            }

            // Shift the minimize and delete buttons left by one slot to make room for the hide button.
            Vector2 headerPos = sourceRect.anchoredPosition;
            // For example, a 40-wide button gives a 52 slot. Minimize and delete each move 52
            // left, and the hide button takes delete's old spot.
            float slot = sourceRect.sizeDelta.x + 12f; // header slot = button width + gap

            Button minimize = window.GetComponentsInChildren<Button>(true).FirstOrDefault(delegate (Button b) { return b.name == "MinimizeButton"; });
            if (minimize != null) ((RectTransform)minimize.transform).anchoredPosition -= new Vector2(slot, 0f);

            sourceRect.anchoredPosition -= new Vector2(slot, 0f);

            TMPro.TMP_InputField fileField = window.GetComponentInChildren<TMPro.TMP_InputField>(true);
            if (fileField != null && fileField.name == "FileNameText")
            {
                fileField.characterLimit = 60;
            }

            // The clone copies the delete button, including its trash icon. headerPos was taken
            // before the shift, so the clone lands where delete used to be.
            GameObject hide = UnityEngine.Object.Instantiate(source.gameObject, sourceRect.parent);
            hide.name = "TEWR_HideButton";
            ((RectTransform)hide.transform).anchoredPosition = headerPos;

            Image hide_img = hide.transform.Find("Image")?.GetComponent<Image>();
            if (hide_img != null)
            {
                hide_img.sprite = ModIcons.XMarkSprite(((RectTransform)hide_img.transform).rect.height);
            }

            Button hide_btn = hide.GetComponent<Button>();
            // A fresh event drops the cloned listeners, so the hide button never triggers the
            // delete action.
            hide_btn.onClick = new Button.ButtonClickedEvent();
            // entry.Key is read at click time, so a renamed window is still hidden under its
            // current key.
            hide_btn.onClick.AddListener(() => EditorWindows.TryHide(entry.Key));
            ColoredButton sourceButton = hide.GetComponent<ColoredButton>();
            if (sourceButton != null)
            {
                sourceButton.SetTooltipDescription("button_tooltip_close_docs");
            }
        }
    }

}
