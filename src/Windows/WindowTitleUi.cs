/*
 * Replaces each tracked window's file name field with a label plus a hidden edit field, built
 * lazily by Tick and recorded in a dictionary keyed by the field's instance ID. Tick, given the
 * registry's entries, builds a title once its window is active, drops records whose objects were
 * destroyed, and copies entry.Key into the label while not editing. Clicking the label calls
 * beginTitleEdit; ending the edit calls endTitleEdit, which invokes the game's rename by
 * reflection. The registry learns the new name through the rename postfix, and the next Tick
 * updates the label. Reset drops all records on a workspace switch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TheEditorWasReplaced.Api;
using TheEditorWasReplaced.Core;
using TheEditorWasReplaced.Shared;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TheEditorWasReplaced.Windows
{
    /// <summary>
    /// Own title for code windows: the game's FileNameText field is hidden and replaced by a label
    /// that turns into an edit field on click; finishing the edit renames the window through
    /// GameApi.RenameCodeWindow.
    /// </summary>
    internal static class WindowTitleUi
    {
        /// <summary>
        /// Editing stops Tick from overwriting the label while the user types.
        /// </summary>
        private sealed class TitleUi
        {
            public TMPro.TMP_Text Label;
            public TMPro.TMP_InputField EditField;
            public bool Editing;
        }

        /// <summary>
        /// Keyed by the field's instance ID rather than the name, so a rename keeps the same
        /// record.
        /// </summary>
        private static readonly Dictionary<int, TitleUi> _titles = new Dictionary<int, TitleUi>();

        internal static void Reset()
        {
            _titles.Clear();
        }

        internal static void Tick(IEnumerable<TrackedWindow> windows)
        {
            // Creates missing titles, drops destroyed ones and keeps the label in step with the key.
            foreach (TrackedWindow entry in windows)
            {
                // Unity's == also treats a destroyed window as null.
                if (entry.CodeWindow == null) continue;

                RectTransform field = entry.FileNameRect;
                if (field == null)
                {
                    // Transform.Find with a plain name searches direct children only, including
                    // inactive ones.
                    field = entry.CodeWindow.transform.Find("FileNameText") as RectTransform;
                    if (field == null) continue;
                    entry.FileNameRect = field;
                }

                // The field stays findable after createTitle deactivates it, so this key remains
                // stable.
                int key = field.GetInstanceID();
                TitleUi title;
                if (!_titles.TryGetValue(key, out title))
                {
                    // Deferred until the window is active.
                    if (!entry.CodeWindow.gameObject.activeInHierarchy) continue;

                    // Cached like FileNameRect; without a minimize button no title is built and
                    // the next Tick retries.
                    RectTransform minimize = entry.MinimizeRect;
                    if (minimize == null)
                    {
                        minimize = entry.CodeWindow.transform.Find("MinimizeButton") as RectTransform;
                        if (minimize == null) continue;
                        entry.MinimizeRect = minimize;
                    }

                    _titles[key] = createTitle(entry, field, minimize);
                }
                else if (title.Label == null || title.EditField == null)
                {
                    // If the field itself still exists, a later Tick builds a new title for it.
                    _titles.Remove(key); // torn down with a destroyed window
                }
                else if (!title.Editing && title.Label.text != entry.Key)
                {
                    // Skipped while editing so the typed text is not disturbed.
                    title.Label.text = entry.Key;
                }
            }
        }

        private static TitleUi createTitle(TrackedWindow entry, RectTransform field, RectTransform minimize)
        {
            // The label sits over the game's title slot and spans to the minimize button's left edge.
            TMPro.TMP_InputField gameField = field.GetComponent<TMPro.TMP_InputField>();
            // Only deactivated, not destroyed, so later ticks still find the field by name.
            if (gameField != null) gameField.gameObject.SetActive(false); // hide the game's own title field

            TitleUi title = new TitleUi();

            // Display label.
            GameObject labelGo = new GameObject("TEWR_TitleLabel", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            title.Label = labelGo.GetComponent<TMPro.TextMeshProUGUI>();
            // worldPositionStays false keeps the rect values set below relative to the parent.
            labelGo.transform.SetParent(field.parent, false);
            RectTransform labelRect = title.Label.rectTransform;
            labelRect.anchorMin = new Vector2(0f, 1f);
            labelRect.anchorMax = new Vector2(1f, 1f);
            // Example: field offsetMin (10, -40) gives a label offsetMin of (10, -46).
            labelRect.offsetMin = new Vector2(field.offsetMin.x, field.offsetMin.y - 6f); // left+vertical parity
            // Continuing the example: field offsetMax.y -5 and minimize offsetMin.x -60 give
            // offsetMax (-68, 1).
            labelRect.offsetMax = new Vector2(minimize.offsetMin.x - 8f, field.offsetMax.y + 6f); // up 6, right to the minimize button
            // The game title's font size, else 24.
            title.Label.fontSize = gameField != null && gameField.textComponent != null ? gameField.textComponent.fontSize : 24f;
            title.Label.color = Color.white;
            title.Label.alignment = TMPro.TextAlignmentOptions.Left;
            title.Label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            // Rich text is off so names containing angle brackets are shown literally.
            title.Label.richText = false;
            title.Label.raycastTarget = true; // clicking it starts editing
            title.Label.text = entry.Key;

            // Tooltip with the full name for truncated labels.
            TewrNameTooltip.Attach(title.Label);

            Button labelButton = labelGo.AddComponent<Button>();
            labelButton.targetGraphic = title.Label;
            // The listener captures this entry and record, so it always edits the same window.
            labelButton.onClick.AddListener(() => beginTitleEdit(entry, title));

            // Edit field over the label's rect, hidden until beginTitleEdit shows it.
            GameObject editGo = new GameObject("TEWR_TitleEdit", typeof(RectTransform), typeof(Image));
            RectTransform editRect = editGo.GetComponent<RectTransform>();
            editGo.transform.SetParent(field.parent, false);
            // The edit field copies the label's rect so the two swap in place.
            editRect.anchorMin = labelRect.anchorMin;
            editRect.anchorMax = labelRect.anchorMax;
            editRect.offsetMin = labelRect.offsetMin;
            editRect.offsetMax = labelRect.offsetMax;
            Image editBg = editGo.GetComponent<Image>();
            editBg.color = new Color(0.15f, 0.17f, 0.2f);

            // Added after the Image component so it can be set as the field's target graphic.
            title.EditField = editGo.AddComponent<TMPro.TMP_InputField>();

            // Text area inset 10px horizontally and 3px vertically.
            GameObject viewportGo = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            RectTransform viewport = viewportGo.GetComponent<RectTransform>();
            viewportGo.transform.SetParent(editRect, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(10f, 3f);
            viewport.offsetMax = new Vector2(-10f, -3f);

            TMPro.TextMeshProUGUI valueText = UiFactory.CreateTmpText(viewport, "Value", title.Label.fontSize, Color.white, TMPro.TextAlignmentOptions.Left);
            TMPro.TextMeshProUGUI placeholder = UiFactory.CreateTmpText(viewport, "Placeholder", title.Label.fontSize, new Color(0.45f, 0.48f, 0.53f), TMPro.TextAlignmentOptions.Left);
            placeholder.text = "name...";

            title.EditField.textViewport = viewport;
            title.EditField.textComponent = valueText;
            title.EditField.placeholder = placeholder;
            title.EditField.targetGraphic = editBg;
            // Matches the 60-character limit WindowChrome gives the game's own field.
            title.EditField.characterLimit = 60;

            // On end of edit, rename the window to the typed name.
            title.EditField.onEndEdit.AddListener((string value) => endTitleEdit(entry, title, value));

            // Deactivated last, after all wiring is done.
            editGo.SetActive(false); // hidden until editing
            Plugin.Logger.LogInfo("Own title created for '" + entry.Key + "'.");
            return title;
        }

        private static void beginTitleEdit(TrackedWindow entry, TitleUi title)
        {
            // Ignores repeat clicks while an edit is already open.
            if (title.Editing || title.EditField == null) return;
            title.Editing = true;
            title.Label.gameObject.SetActive(false);
            title.EditField.gameObject.SetActive(true);
            // Starts from the window's current file name, falling back to the key.
            title.EditField.text = currentKeyFor(entry);
            title.EditField.Select();
            title.EditField.ActivateInputField();
        }

        private static void endTitleEdit(TrackedWindow entry, TitleUi title, string value)
        {
            // Cleared before any rename so Tick resumes syncing the label straight away.
            title.Editing = false;
            if (title.Label != null) title.Label.gameObject.SetActive(true);
            if (title.EditField != null) title.EditField.gameObject.SetActive(false);

            // Empty input or an unchanged name skips the rename; the comparison is case-sensitive,
            // so changing only the case still renames.
            if (!string.IsNullOrEmpty(value) && !string.Equals(value, currentKeyFor(entry)))
            {
                MethodInfo rename = GameApi.RenameCodeWindow;
                // With the rename method unresolved, the edit ends with no rename.
                if (rename == null) return;
                // The registry updates only through the rename postfix, which re-keys the entry
                // when the window's file name no longer equals its key.
                rename.Invoke(entry.CodeWindow, new object[] { value });
            }
        }

        private static string currentKeyFor(TrackedWindow entry)
        {
            // Prefers the live file name, so a rename the game refused is not shown as applied.
            return EditorWindows.GetFileName(entry.CodeWindow) ?? entry.Key;
        }
    }
}
