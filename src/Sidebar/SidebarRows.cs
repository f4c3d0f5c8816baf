using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Logging;
using TheEditorWasReplaced.Api;
using TheEditorWasReplaced.Options;
using TheEditorWasReplaced.Shared;
using TheEditorWasReplaced.Windows;

namespace TheEditorWasReplaced.Sidebar
{
    /// <summary>
    /// The sidebar's row pool: file rows (open list, plus reconfigurable file-tree)
    /// and directory rows, their construction, and the bindings for clicks.
    /// </summary>
    internal static class SidebarRows
    {
        /// <summary>The size of both per-row action buttons.</summary>
        private const float _actionButtonSize = 36f;
        // ========== Colors ==========
        private static readonly Color _buttonBackground = new Color(0.17f, 0.2f, 0.24f);
        private static readonly Color _fileShown = new Color(0.22f, 0.26f, 0.30f);
        private static readonly Color _fileHidden = new Color(0.15f, 0.17f, 0.20f);
        private static readonly Color _labelShown = new Color(0.92f, 0.93f, 0.95f);
        private static readonly Color _labelHidden = new Color(0.55f, 0.58f, 0.62f);
        private static readonly Color _dirBackground = new Color(0.15f, 0.17f, 0.20f);
        private static readonly Color _dirLabel = new Color(0.75f, 0.78f, 0.82f);

        /// <summary>A blue tint for the run icon's idle state.</summary>
        private static readonly Color _runIdleColor = new Color(0.30f, 0.62f, 0.94f);

        /// <summary>A red tint for the stop icon while the body is executing.</summary>
        private static readonly Color _runExecColor = new Color(0.95f, 0.32f, 0.32f);
        /// <summary>The idle file-row pool; retired rows reactivate here.</summary>
        private static readonly Stack<FileRow> _filePool = new Stack<FileRow>();
        /// <summary>The idle directory-row pool.</summary>
        private static readonly Stack<DirRow> _dirPool = new Stack<DirRow>();
        /// <summary>The rows currently in use, tracked so the pool can release them later.</summary>
        private static readonly List<FileRow> _boundFiles = new List<FileRow>();
        /// <summary>The directory rows currently in use, tracked so the pool can release them later.</summary>
        private static readonly List<DirRow> _boundDirs = new List<DirRow>();

        /// <summary>
        /// Drops every per-provider state this file holds: the cached window sprites,
        /// the idle pools and the in-use row lists.
        /// </summary>
        internal static void Reset()
        {
            // Only references are dropped; no GameObject is destroyed here, and any rows still in
            // the scene stay where they are.
            _windowSprites = null;
            _filePool.Clear();
            _dirPool.Clear();
            _boundFiles.Clear();
            _boundDirs.Clear();
        }
        // ========== Row pooling ==========

        /// <summary>Deactivates every bound row and returns it to its pool.</summary>
        internal static void ReleaseRows()
        {
            // Each bound row is hidden and pushed exactly once, and the list is cleared only after
            // both loops, so a row is never in a pool and the bound list at the same time.
            for (var i = 0; i < _boundFiles.Count; i++)
            {
                _boundFiles[i].Rect.gameObject.SetActive(false);
                _filePool.Push(_boundFiles[i]);
            }
            _boundFiles.Clear();
            for (var i = 0; i < _boundDirs.Count; i++)
            {
                _boundDirs[i].Rect.gameObject.SetActive(false);
                _dirPool.Push(_boundDirs[i]);
            }
            _boundDirs.Clear();
        }

        // ========== Binding ==========

        /// <summary>Configures a pooled row as a file leaf at the vanilla-matching position.</summary>
        internal static void CreateFileRow(string key, int depth, float y)
        {
            var row = acquireFileRow();
            row.Key = key;
            var shown = EditorWindows.IsShown(key);
            // Left edge indents by depth from an 18.6 margin, and the bottom sits 48 below y, so y
            // is the row's top edge. With indent 20 at depth 2: x = 58.6, bottom = y - 48.
            row.Rect.offsetMin = new Vector2(SidebarPanel.Margin + depth * ModConfig.SidebarIndentWidth, y - SidebarPanel.RowHeight);
            row.Rect.offsetMax = new Vector2(-6f, y);
            // Pooled rows keep the previous binding's colors, so both shown and hidden states are
            // set on every bind.
            row.Background.color = shown ? _fileShown : _fileHidden;
            row.Label.color = shown ? _labelShown : _labelHidden;
            // Tree rows compact by dropping the directory prefix the leaf already
            // shows below its folder. The prefix-strip case (when ShowFilePaths is
            // false and depth>0) skips directly to the part after the last '.' so
            // each row reads as a plain leaf name.
            row.Label.text = (depth > 0 && !ModConfig.ShowFilePaths)
                ? key.Substring(key.LastIndexOf('.') + 1)
                : key;
            // The icon reflects execution state only at bind time; it changes only when the rows
            // are bound again.
            row.RunIcon.sprite = EditorWindows.IsExecuting(key) ? executeStopSprite() : executeRunSprite();
            row.DeleteRect.gameObject.SetActive(ModConfig.ShowDeleteButtons);
            // Pooled buttons still carry the previous key's listeners. Without this, one click
            // would toggle, run or delete every key the row was ever bound to.
            row.Button.onClick.RemoveAllListeners();
            // The lambda reads row.Key when clicked, so it always acts on the key of the current
            // binding.
            row.Button.onClick.AddListener(() => EditorWindows.TryToggle(row.Key));
            row.RunButton.onClick.RemoveAllListeners();
            row.RunButton.onClick.AddListener(() => runClicked(row.Key));
            row.DeleteButton.onClick.RemoveAllListeners();
            row.DeleteButton.onClick.AddListener(() =>
            {
                // If no window is tracked for the key, or it has no CodeWindow, the click does
                // nothing.
                var tracked = EditorWindows.FindTracked(row.Key);
                tracked?.CodeWindow.GetComponent<CodeWindow>()?.PromptDelete();
            });
            // Tracked so ReleaseRows can hide this row and return it to the pool.
            _boundFiles.Add(row);
        }

        /// <summary>
        /// Configures a pooled row as a folder node. Clicking it toggles expansion and
        /// rebuilds the sidebar: folder state never touches file buffers or save paths,
        /// so unlike a file toggle there is nothing to flush first.
        /// </summary>
        internal static void CreateDirRow(string fullPath, string name, int depth, bool expanded, float y)
        {
            var row = acquireDirRow();
            row.Path = fullPath;
            row.Rect.offsetMin = new Vector2(SidebarPanel.Margin + depth * ModConfig.SidebarIndentWidth, y - SidebarPanel.RowHeight);
            row.Rect.offsetMax = new Vector2(-6f, y);
            row.Background.color = _dirBackground;
            row.Label.color = _dirLabel;
            row.Label.text = name;
            // The rotation is set both ways every bind because a pooled row keeps the last
            // rotation it was given.
            row.Chevron.rectTransform.localEulerAngles = expanded ? new Vector3(0f, 0f, -90f) : Vector3.zero;
            row.Button.onClick.RemoveAllListeners();
            row.Button.onClick.AddListener(() => SidebarPanel.ToggleExpanded(row.Path));
            _boundDirs.Add(row);
        }

        // ========== Buttons ==========

        /// <summary>
        /// Runs or stops a row's body: a running body is stopped through the provider's
        /// stop path, otherwise the window's own execute button is pressed.
        /// </summary>
        private static void runClicked(string key)
        {
            // Null when the key has no tracked window or the window lacks a CodeWindow, and then
            // the click is ignored.
            var codeWindow = EditorWindows.FindTracked(key)?.CodeWindow.GetComponent<CodeWindow>();
            if (codeWindow == null)
            {
                return;
            }
            // The sim instance may be absent, and then the stop branch is skipped.
            var sim = MainSim.Inst;
            // The provider's own stop path clears its windows' executing UI;
            // PressExecuteOrStop remains the fallback for a sim with no current script.
            if (EditorWindows.IsExecuting(key) && sim != null && sim.IsExecuting())
            {
                // This returns even when the stop delegate is unresolved, so a running row never
                // falls through to pressing execute.
                GameApi.StopMainExecution?.Invoke(GameApi.MainSimInstance(), System.Array.Empty<object>());
                return;
            }
            codeWindow.PressExecuteOrStop();
        }

        // ========== Pool acquisition ==========

        /// <summary>Pops an idle file row if one exists, else builds a new one.</summary>
        private static FileRow acquireFileRow()
        {
            while (_filePool.Count > 0)
            {
                var row = _filePool.Pop();
                // Rows whose GameObject was destroyed compare equal to null under Unity's
                // overloaded operator. They are discarded here rather than reused, and the loop
                // tries the next one.
                if (row.Rect != null && row.Rect)
                {
                    row.Rect.gameObject.SetActive(true);
                    return row;
                }
            }
            return buildFileRow();
        }

        /// <summary>Pops an idle directory row if one exists, else builds a new one.</summary>
        private static DirRow acquireDirRow()
        {
            while (_dirPool.Count > 0)
            {
                var row = _dirPool.Pop();
                if (row.Rect != null && row.Rect)
                {
                    row.Rect.gameObject.SetActive(true);
                    return row;
                }
            }
            return buildDirRow();
        }

        // ========== Row construction ==========

        /// <summary>Builds a file row shaped and spaced exactly like the vanilla rows.</summary>
        private static FileRow buildFileRow()
        {
            // Top-stretch anchors with a top pivot make offsets measure down from the content's
            // top edge, which is what CreateFileRow's y values assume.
            var rect = new GameObject("TEWR_FileRow", typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<RectTransform>();
            rect.SetParent(SidebarPanel._content, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);

            var row = new FileRow { Rect = rect, Background = rect.GetComponent<Image>(), Button = rect.GetComponent<Button>() };
            // Points the button's color transitions at the row background.
            row.Button.targetGraphic = row.Background;

            row.Label = UiFactory.CreateTmpText(rect, "Label", 24f, Color.white, TMPro.TextAlignmentOptions.MidlineLeft);
            row.Label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            // Reserve room on the right for the run and delete buttons.
            row.Label.rectTransform.offsetMin = new Vector2(16f, 6f);
            // The -90 keeps the label clear of both buttons. Delete is centered 62 from the right
            // edge and is 36 wide, so its left edge sits at 80, leaving a 10 gap.
            row.Label.rectTransform.offsetMax = new Vector2(-90f, -6f);
            TewrNameTooltip.Attach(row.Label);
            rect.gameObject.AddComponent<TooltipAccessor>().tooltipHandler = row.Label.gameObject;

            // Created with no sprite; CreateFileRow sets the run or stop sprite on RunIcon at each
            // bind.
            row.RunRect = UiFactory.CreateIconButton("Run", rect, _buttonBackground, null, new Vector2(6f, 6f), out var runButton);
            placeActionButton(row.RunRect, 0);
            row.RunButton = runButton;
            // Depends on CreateIconButton naming its icon child "Icon".
            row.RunIcon = row.RunRect.Find("Icon").GetComponent<Image>();

            row.DeleteRect = UiFactory.CreateIconButton("Delete", rect, _buttonBackground, ModIcons.TrashSprite(_actionButtonSize * 0.4f), new Vector2(6f, 6f), out var deleteButton);
            placeActionButton(row.DeleteRect, 1);
            row.DeleteButton = deleteButton;
            return row;
        }

        /// <summary>
        /// builds a folder row: chevron, folder icon, then the directory name
        /// in the vanilla row's own font and left margin. No action buttons: directories
        /// are never run or deleted.
        /// </summary>
        private static DirRow buildDirRow()
        {
            var rect = new GameObject("TEWR_DirRow", typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<RectTransform>();
            rect.SetParent(SidebarPanel._content, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);

            var row = new DirRow { Rect = rect, Background = rect.GetComponent<Image>(), Button = rect.GetComponent<Button>() };
            row.Button.targetGraphic = row.Background;

            row.Chevron = UiFactory.CreateIcon(rect, "Chevron", ModIcons.ChevronSprite(20f), new Color(0.55f, 0.58f, 0.62f), 20f, new Vector2(26f, 0f));
            UiFactory.CreateIcon(rect, "FolderIcon", ModIcons.FolderSprite(24f), new Color(0.75f, 0.78f, 0.82f), 24f, new Vector2(56f, 0f));

            row.Label = UiFactory.CreateTmpText(rect, "Label", 24f, _dirLabel, TMPro.TextAlignmentOptions.MidlineLeft);
            row.Label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            // The 74 left offset starts the name after the chevron and folder icon, which are
            // created above.
            row.Label.rectTransform.offsetMin = new Vector2(74f, 6f);
            row.Label.rectTransform.offsetMax = new Vector2(-16f, -6f);
            TewrNameTooltip.Attach(row.Label);
            rect.gameObject.AddComponent<TooltipAccessor>().tooltipHandler = row.Label.gameObject;
            return row;
        }

        /// <summary>
        /// Pins a tree row's action button to the row's right edge.
        /// The first button (index 0) is the run button; the second is delete.
        /// Buttons are laid out with a 4px horizontal gap between them. Vertically centered.
        /// </summary>
        private static void placeActionButton(RectTransform rect, int index)
        {
            rect.anchorMin = new Vector2(1f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(_actionButtonSize, _actionButtonSize);
            // Centers are 22 and 62 from the right edge. 62 - 22 = 40, minus the 36 width, gives
            // the 4 gap.
            rect.anchoredPosition = new Vector2(-(22f + index * 40f), 0f);
        }

        // ========== Run button state ==========

        /// <summary>The Execute sprite, tinted for idle display.</summary>
        private static Sprite executeRunSprite()
        {
            return ModIcons.Tinted(fetchWindowSprites()?.Execute, _runIdleColor);
        }

        /// <summary>The Stop sprite, tinted red while a body is executing.</summary>
        private static Sprite executeStopSprite()
        {
            return ModIcons.Tinted(fetchWindowSprites()?.Stop, _runExecColor);
        }

        /// <summary>The Execute and Stop sprites taken from a tracked window.</summary>
        private sealed class WindowSprites
        {
            public Sprite Execute;
            public Sprite Stop;
        }
        /// <summary>The cached window sprites, cleared by Reset.</summary>
        private static WindowSprites _windowSprites;

        /// <summary>
        /// Fetches the Execute and Stop sprites from the first tracked window that has
        /// them, caching the result.
        /// </summary>
        private static WindowSprites fetchWindowSprites()
        {
            // Only a successful lookup is cached. While no tracked window supplies an Execute
            // sprite, this returns null and every call searches again.
            if (_windowSprites != null)
            {
                return _windowSprites;
            }
            foreach (var tracked in EditorWindows.TrackedSnapshot())
            {
                if (tracked.CodeWindow == null || GameApi.ExecuteSprite == null)
                {
                    continue;
                }
                // Both sprites are read by reflection from the window instance, not from the
                // sidebar's own assets.
                var execute = GameApi.ExecuteSprite.GetValue(tracked.CodeWindow) as Sprite;
                if (execute == null)
                {
                    continue;
                }
                // Stop may be null if the StopSprite accessor is missing or yields no Sprite; only
                // Execute is required to cache.
                _windowSprites = new WindowSprites
                {
                    Execute = execute,
                    Stop = GameApi.StopSprite?.GetValue(tracked.CodeWindow) as Sprite,
                };
                break;
            }
            return _windowSprites;
        }

        /// <summary>A pooled file row's transform, background, leaf button, label, and run and delete buttons.</summary>
        private sealed class FileRow
        {
            public string Key;
            public RectTransform Rect;
            public Image Background;
            public Button Button;
            public TMPro.TMP_Text Label;
            public RectTransform RunRect;
            public Image RunIcon;
            public Button RunButton;
            public RectTransform DeleteRect;
            public Button DeleteButton;
        }

        /// <summary>A pooled folder row: name label with a chevron and a folder icon; no action buttons.</summary>
        private sealed class DirRow
        {
            public string Path;
            public RectTransform Rect;
            public Image Background;
            public Button Button;
            public Image Chevron;
            public TMPro.TMP_Text Label;
        }
    }
}
