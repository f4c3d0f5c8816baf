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
            Button source = window.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == "DeleteButton");
            if (source == null) return; // game internals changed → whole feature off.
            RectTransform sourceRect = (RectTransform)source.transform;

            // Already applied to this window.
            if (sourceRect.parent.Find("TEWR_HideButton") != null) return;

            // delete→trash: give the delete button the trash sprite unless it already has it.
            Image deleteIcon = sourceRect.Find("Image")?.GetComponent<Image>();
            if (deleteIcon != null && (deleteIcon.sprite == null || deleteIcon.sprite.name != "TEWR_Trash"))
            {
                sourceRect.Find("TextTitle")?.gameObject.SetActive(false);

                deleteIcon.sprite = ModIcons.TrashSprite(((RectTransform)deleteIcon.transform).rect.height);
                deleteIcon.type = Image.Type.Simple;
                deleteIcon.preserveAspect = true;
                deleteIcon.color = Color.white;
                deleteIcon.raycastTarget = false;          // let clicks pass through the icon
            }

            // Shift the minimize and delete buttons left by one slot to make room for the hide button.
            Vector2 headerPos = sourceRect.anchoredPosition;
            // For example, a 40-wide button gives a 52 slot. Minimize and delete each move 52
            // left, and the hide button takes delete's old spot.
            float slot = sourceRect.sizeDelta.x + 12f; // header slot = button width + gap

            Button minimize = window.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == "MinimizeButton");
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

            Image hideIcon = hide.transform.Find("Image")?.GetComponent<Image>();
            if (hideIcon != null)
            {
                hideIcon.sprite = ModIcons.XMarkSprite(((RectTransform)hideIcon.transform).rect.height);
            }

            Button hideButton = hide.GetComponent<Button>();
            // A fresh event drops the cloned listeners, so the hide button never triggers the
            // delete action.
            hideButton.onClick = new Button.ButtonClickedEvent();
            // entry.Key is read at click time, so a renamed window is still hidden under its
            // current key.
            hideButton.onClick.AddListener(() => EditorWindows.TryHide(entry.Key));
            ColoredButton coloredButton = hide.GetComponent<ColoredButton>();
            if (coloredButton != null)
            {
                coloredButton.SetTooltipDescription("button_tooltip_close_docs");
            }
        }
    }

}
