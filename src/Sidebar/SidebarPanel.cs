using System;
using System.Collections.Generic;
using System.Text;
using TheEditorWasReplaced.Api;
using TheEditorWasReplaced.CodeFiles;
using TheEditorWasReplaced.Core;
using TheEditorWasReplaced.Shared;
using TheEditorWasReplaced.Windows;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TheEditorWasReplaced.Sidebar
{
    /// <summary>
    /// The workspace's fixed left sidebar listing the editor's files as a directory tree.
    /// The panel is created for the focused workspace and rebuilt whenever workspace focus changes.
    /// </summary>
    internal static class SidebarPanel
    {
        private const string _panelName = "TEWR_Sidebar";

        /// <summary>Default on-screen width in canvas units. Resizable via <see cref="SetWidth"/>.</summary>
        internal const float DefaultWidth = 400f;

        /// <summary>Minimum sidebar width in canvas units; <see cref="SetWidth"/> clamps to it while the
        /// panel exists, so the drag handle in <see cref="UpdateResize"/> never goes below this floor.</summary>
        internal const float MinWidth = 400f;

        /// <summary>Widest the sidebar may ever become. The effective ceiling is additionally capped at
        /// half the canvas width (see <see cref="effectiveMaxWidth"/>) so a very wide panel never swallows a
        /// small screen.</summary>
        internal const float MaxWidth = 1200f;

        // Thin grab strip overlapping the panel's right edge; drag it to call SetWidth.
        private const float _handleThickness = 12f;

        /// <summary>Vertical gap kept between the panel's top and the game's HUD.</summary>
        internal const float HudInset = 105f;

        /// <summary>Gap kept between the panel's edges and its content (search bar, buttons,
        /// scrollbar, viewport). The resize handle sits outside this margin: it
        /// overlaps the panel's full-height right edge.</summary>
        internal const float Margin = 18.6f;

        /// <summary>Height of the search bar; the width is always the full panel minus the margin on each side, independent of the "row width" option.</summary>
        internal const float SearchHeight = 60f;

        /// <summary>Vertical gap between the search bar and the button row below it.</summary>
        internal const float ButtonRowGap = 9f;

        // Scrollbar on the panel's right side: 6 wide, from 24.6 to 18.6 in from the right edge.
        private const float _scrollbarWidth = 6f;

        /// <summary>Gap between the rows viewport's right edge and the scrollbar sitting in the panel margin.</summary>
        internal const float ScrollbarGap = 6f;

        /// <summary>Height of one row in the directory tree, file rows and directory rows alike.</summary>
        internal const float RowHeight = 48f;

        /// <summary>Vertical spacing between consecutive rows.</summary>
        internal const float RowGap = 4f;

        /// <summary>
        /// Paths are compared case-sensitively. reset doesn't clear this set, so expansion carries
        /// over between workspaces.
        /// </summary>
        private static readonly HashSet<string> _expandedDirs = new HashSet<string>(StringComparer.Ordinal);

        // Reused builder and row list for the per-frame signature check, so Tick doesn't
        // allocate a fresh string every frame.
        private static readonly StringBuilder _signatureBuilder = new StringBuilder(2048);
        private static readonly List<SidebarTree.RowInfo> _visibleRows = new List<SidebarTree.RowInfo>();
        /// <summary>
        /// -1 never equals a real key length, so it always forces the next rebuild.
        /// </summary>
        private static int _signatureLength = -1;

        internal static RectTransform _panel;
        internal static RectTransform _content;
        internal static RectTransform _viewportRect;
        internal static RectTransform _trackRect;
        private static Canvas _rootCanvas;
        private static bool _uiScaleSubscribed;

        /// <summary>
        /// Width is static, so the user's width carries over when the panel is rebuilt for another
        /// workspace.
        /// </summary>
        internal static float Width { get; private set; } = DefaultWidth;

        /// <summary>The panel's RectTransform, or null until <see cref="ensure"/> has run.</summary>
        internal static RectTransform Panel { get { return _panel; } }

        /// <summary>Whether the mouse cursor is currently over the panel's on-screen area.</summary>
        internal static bool IsPointerOver
        {
            get
            {
                // The implicit bool also rejects a panel whose GameObject was destroyed while this
                // static reference survived.
                return _panel != null && _panel && RectTransformUtility.RectangleContainsScreenPoint(_panel, Input.mousePosition);
            }
        }

        internal static bool IsExpanded(string dir) { return _expandedDirs.Contains(dir); }
        internal static void ToggleExpanded(string dir)
        {
            // Remove returns false when the directory is absent, which turns this into a toggle.
            if (!_expandedDirs.Remove(dir))
                _expandedDirs.Add(dir);
        }

        /// <summary>
        /// This returns the live set itself, so later toggles show through it, and changing the set
        /// while enumerating this throws.
        /// </summary>
        internal static IEnumerable<string> ExpandedDirsSnapshot() { return _expandedDirs; }
        internal static void SetExpandedDirs(IEnumerable<string> dirs)
        {
            _expandedDirs.Clear();
            foreach (string dir in dirs)
                _expandedDirs.Add(dir);
        }

        /// <summary>Forces the next <see cref="Tick"/>'s signature check to rebuild rows, for
        /// changes the signature doesn't cover (such as the row display options).</summary>
        internal static void RowOptionsChanged() { _signatureLength = -1; }

        /// <summary>Sets the panel width, clamped to the valid range while the panel exists, and
        /// reflows the top buttons so they stay tiled edge to edge. Without a panel the width is
        /// only remembered, with non-finite values falling back to the default.</summary>
        internal static void SetWidth(float width)
        {
            if (_panel != null && _panel)
            {
                Width = Mathf.Clamp(width, MinWidth, effectiveMaxWidth());
                applyUiScale();
                SidebarTopButtons.Reflow();
            }
            else
                Width = float.IsNaN(width) || float.IsInfinity(width) ? DefaultWidth : width;
        }

        private static Vector2 _resizeStartPointer;
        private static float _resizeStartWidth;

        /// <summary>Begins an edge-drag resize: captures the pointer's panel-local start position
        /// and the panel's current width as the drag baseline.</summary>
        internal static void BeginResize(PointerEventData eventData)
        {
            if (_panel == null || !_panel)
                return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_panel, eventData.position, eventData.pressEventCamera, out _resizeStartPointer);
            // Each update is measured from this fixed baseline rather than the previous frame, so
            // rounding never accumulates during a drag.
            _resizeStartWidth = Width;
        }

        /// <summary>Continues an edge-drag resize, called repeatedly while the pointer stays down:
        /// the drag-start width plus the horizontal pointer travel, routed through
        /// <see cref="SetWidth"/> for clamping and reflow.</summary>
        internal static void UpdateResize(PointerEventData eventData)
        {
            if (_panel == null || !_panel)
                return;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_panel, eventData.position, eventData.pressEventCamera, out local))
                return;
            // Pointer positions are panel-local, so the panel's scale is already divided out and
            // travel maps 1:1 onto the unscaled Width. The left-bottom pivot keeps local.x steady
            // while the width changes.
            SetWidth(_resizeStartWidth + (local.x - _resizeStartPointer.x));
        }

        /// <summary>
        /// Per-frame update: follows the focused workspace (creating a panel for it when it
        /// changes), hides the panel behind the pause menu, keeps the width in range and
        /// rebuilds the rows whenever their signature changed.
        /// </summary>
        internal static void Tick()
        {
            syncWorkspace();
            if (_panel == null || !_panel)
                return;
            updatePauseVisibility();
            syncWidthClamp();
            if (_content == null || !_content)
                return;
            if (signatureChanged())
                rebuildRows();
        }

        private static object _workspace;
        private static bool _ensureFailed;
        private static long _signatureHash;

        internal static void CollapseAllDirectories() { _expandedDirs.Clear(); }

        internal static void ExpandAllDirectories()
        {
            // Every directory is added, and the next Tick's signature check picks up the change
            // and rebuilds.
            _expandedDirs.Clear();
            var dirs = new List<string>();
            SidebarTree.CollectDirectories(SidebarTree.BuildTree(EditorWindows.SortedKeys()), dirs);
            foreach (string dir in dirs)
                _expandedDirs.Add(dir);
        }

        /// <summary>Destroys the panel and drops every per-workspace reference.</summary>
        private static void reset()
        {
            if (_panel != null && _panel)
                UnityEngine.Object.Destroy(_panel.gameObject);
            _panel = null;
            _content = null;
            _viewportRect = null;
            _trackRect = null;
            _rootCanvas = null;
            _signatureLength = -1;
            _resizeStartPointer = Vector2.zero;
            SidebarSearch.Reset();
            SidebarRows.Reset();
            SidebarTopButtons.Reset();
        }

        private static void syncWorkspace()
        {
            object current = EditorWindows.CurrentWorkspace;
            if (_workspace == current)
                return;
            _workspace = current;
            _ensureFailed = false;
            // The old references must be dropped first, because ensure returns early while _panel
            // still points at a live panel.
            reset();
            ensureForWorkspace();
        }

        private static void ensureForWorkspace()
        {
            var comp = _workspace as Component;
            // A null or non-Component workspace gets no panel, and Tick then stops at the panel
            // check.
            if (comp is null)
                return;
            Canvas root = comp.GetComponentInParent<Canvas>();
            if (root == null)
            {
                // The warning is logged once per focus change rather than on every attempt.
                if (!_ensureFailed)
                {
                    _ensureFailed = true;
                    Plugin.Logger.LogWarning("No canvas found above the workspace; sidebar unavailable.");
                }
                return;
            }
            ensure(root);
        }

        /// <summary>
        /// The refresh header button: re-scans the save's files for the current workspace.
        /// </summary>
        private static void refresh()
        {
            var ws = EditorWindows.CurrentWorkspace as Workspace;
            if (ws == null)
                return;
            WorkspaceFiles.OpenExternalFiles(ws);
            // Apply the freshly indexed layout right away.
            StatePersistence.ApplyLoadedState();
            Plugin.Logger.LogInfo("Sidebar refresh: rescanned the save directory.");
        }

        /// <summary>
        /// The create-file header button: asks the game to add a new window to the current
        /// workspace; the next Tick's signature check rebuilds the rows with it.
        /// </summary>
        private static void createFile()
        {
            var ws = EditorWindows.CurrentWorkspace as Workspace;
            if (ws == null)
                return;
            // If the game hook is unset, the button does nothing.
            GameApi.AddNewWindow?.Invoke(ws, Array.Empty<object>());
        }
        private static void ensure(Canvas rootCanvas)
        {
            if (_panel != null && _panel)
                return;

            _panel = new GameObject(_panelName, typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _panel.SetParent(rootCanvas.transform, false);
            _panel.anchorMin = Vector2.zero;
            _panel.anchorMax = Vector2.up;
            _panel.pivot = new Vector2(0f, 0.5f);
            _panel.offsetMin = Vector2.zero;
            // These anchors are provisional; applyUiScale at the end replaces them with the
            // bottom-left, scaled layout.
            _panel.offsetMax = new Vector2(Width, 0f);

            var background = _panel.GetComponent<Image>();
            background.color = new Color(0.09f, 0.10f, 0.12f, 0.95f);
            background.raycastTarget = true;

            // Masked viewport hosting the scrolled content.
            _viewportRect = new GameObject("TEWR_Viewport", typeof(RectTransform), typeof(Image), typeof(Mask), typeof(ScrollRect)).GetComponent<RectTransform>();
            _viewportRect.SetParent(_panel, false);
            _viewportRect.anchorMin = Vector2.zero;
            _viewportRect.anchorMax = Vector2.one;
            // Starts below the search bar and button row, ends a margin above the panel's bottom
            // and leaves room on the right for the scrollbar.
            _viewportRect.offsetMin = new Vector2(0f, Margin);
            // The right inset of 24.6 is Margin plus _scrollbarWidth. The track below uses the
            // same top and bottom insets, so it spans exactly the viewport's height.
            _viewportRect.offsetMax = new Vector2(-(Margin + _scrollbarWidth), -261.6f);

            var viewportMask = _viewportRect.GetComponent<Mask>();
            viewportMask.showMaskGraphic = false;

            var scrollRect = _viewportRect.GetComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 24f;
            scrollRect.verticalScrollbar = createScrollbar();
            scrollRect.verticalScrollbarSpacing = 4f;

            _content = new GameObject("TEWR_Content", typeof(RectTransform)).GetComponent<RectTransform>();
            _content.SetParent(_viewportRect, false);
            // The content is stretched across the top with its pivot at the top. Its height is set
            // by rebuildRows, and rows are placed at negative y offsets from the top.
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;
            _content.sizeDelta = new Vector2(0f, 0f);
            scrollRect.content = _content;
            scrollRect.viewport = _viewportRect;

            SidebarSearch.CreateSearchField();
            SidebarTopButtons.Create("TEWR_CreateFile", ModIcons.PlusSprite(28f), 4, createFile);
            SidebarTopButtons.Create("TEWR_ExpandAll", ModIcons.CaretDownSprite(28f), 3, ExpandAllDirectories);
            SidebarTopButtons.Create("TEWR_CollapseAll", ModIcons.CaretUpSprite(28f), 2, CollapseAllDirectories);
            SidebarTopButtons.Create("TEWR_CloseAll", ModIcons.XMarkSprite(28f), 1, EditorWindows.CloseAll);
            SidebarTopButtons.Create("TEWR_Refresh", ModIcons.RotateSprite(28f), 0, refresh);
            SidebarTopButtons.Create("TEWR_SearchToggle", ModIcons.SearchSprite(28f), 5, SidebarSearch.ToggleSearch);
            SidebarSearch.SetSearchVisible(SidebarSearch.SearchVisible);

            createHandle();
            // A fresh panel has no rows, so the first Tick must rebuild them.
            _signatureLength = -1;
            Plugin.Logger.LogInfo(string.Format("Created {0} ({1:0} canvas units wide).", _panelName, Width));
            // This must be set before applyUiScale, which does nothing without a canvas. Until
            // then effectiveMaxWidth returns MaxWidth.
            _rootCanvas = rootCanvas;
            applyUiScale();
            // The handler is static and reset never removes it, so it is subscribed only once
            // across workspace rebuilds.
            if (!_uiScaleSubscribed)
            {
                _uiScaleSubscribed = true;
                OptionHolder.OnOptionChanged += onOptionChanged;
            }
        }

        private static void onOptionChanged(string option)
        {
            if (option == "UI size")
                applyUiScale();
            else if (option == "sidebar indent" || option == "show file paths" || option == "show delete buttons")
                RowOptionsChanged();
        }

        /// <summary>
        /// Applies the "UI size" multiplier: the panel is anchored to the canvas's bottom-left
        /// corner with its anchored height divided by the multiplier and then scaled up by it, so
        /// its hand-coded layout stays as at 1x while the panel still fills the canvas height.
        /// </summary>
        private static void applyUiScale()
        {
            if (_panel == null || !_panel || _rootCanvas == null)
                return;
            Width = Mathf.Clamp(Width, MinWidth, effectiveMaxWidth());
            // The 0.5 floor keeps the anchor division finite and positive even if the option is
            // set to zero or below.
            float multiplier = Mathf.Max(0.5f, OptionHolder.GetFloat("UI size", 1f));
            _panel.anchorMin = new Vector2(0f, 0f);
            // The anchored height is 1/multiplier of the canvas and is then scaled up by the
            // multiplier, so the panel still fills the canvas height. At 1.5 the anchor spans 2/3
            // of the canvas, and a Width of 400 shows as 600 on screen.
            _panel.anchorMax = new Vector2(0f, 1f / multiplier);
            _panel.pivot = new Vector2(0f, 0f);
            _panel.offsetMin = Vector2.zero;
            _panel.offsetMax = new Vector2(Width, 0f);
            _panel.localScale = new Vector3(multiplier, multiplier, 1f);
        }

        /// <summary>Widest the sidebar may become given the current canvas width and "UI size"
        /// multiplier: caps at <see cref="MaxWidth"/>, but never lets the panel exceed half the
        /// canvas. Always at least <see cref="MinWidth"/>.</summary>
        private static float effectiveMaxWidth()
        {
            if (_rootCanvas == null)
                return MaxWidth;
            float canvasWidth = ((RectTransform)_rootCanvas.transform).rect.width;
            float multiplier = Mathf.Max(0.5f, OptionHolder.GetFloat("UI size", 1f));
            // On screen the panel is Width times the multiplier wide, so half the canvas in
            // un-scaled units is canvasWidth / multiplier / 2.
            return Mathf.Max(MinWidth, Mathf.Min(MaxWidth, canvasWidth / multiplier * 0.5f));
        }

        /// <summary>
        /// Called every <see cref="Tick"/>: clamps the remembered <see cref="Width"/> back into
        /// the current valid range, so a "UI size" or canvas change can never leave the panel
        /// wider than the new ceiling. The common in-range case is a cheap no-op.
        /// </summary>
        private static void syncWidthClamp()
        {
            // This only ever shrinks the width. A width below MinWidth or a grown ceiling is left
            // for SetWidth to handle.
            if (Width <= effectiveMaxWidth())
                return;
            SetWidth(Width);
        }

        private static void createHandle()
        {
            var handle = new GameObject("TEWR_SidebarResizeHandle", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            handle.SetParent(_panel, false);
            handle.anchorMin = new Vector2(1f, 0f);
            handle.anchorMax = new Vector2(1f, 1f);
            handle.pivot = new Vector2(1f, 0.5f);
            // The handle is a 12-wide strip inside the panel's right edge, spanning its full
            // height.
            handle.offsetMin = new Vector2(-_handleThickness, 0f);
            handle.offsetMax = new Vector2(0f, 0f);
            TewrResizeHandle.Attach(handle.gameObject, BeginResize, UpdateResize, null);
            TewrTextTooltip.Attach(handle.gameObject, "Drag to resize");
        }

        /// <summary>
        /// Hides the panel while the game's pause menu is showing and shows it again once the
        /// menu is gone.
        /// </summary>
        private static void updatePauseVisibility()
        {
            Menu menu = MainSim.Inst != null ? MainSim.Inst.menu : null;
            if (menu == null)
                return;
            bool paused = menu.gameObject.activeInHierarchy;
            // SetActive is called only when the state actually differs. With no menu object the
            // visibility is left as it was.
            if (_panel.gameObject.activeSelf == paused)
                _panel.gameObject.SetActive(!paused);
        }

        private static bool signatureChanged()
        {
            // Search text, the window set with each window's shown state, the expanded
            // directories, and which windows are executing.
            StringBuilder key = _signatureBuilder;
            key.Clear();
            key.Append(SidebarSearch.Query()).Append('|');
            List<string> keys = EditorWindows.SortedKeys();
            for (int i = 0; i < keys.Count; i++)
                key.Append(keys[i]).Append(':').Append(EditorWindows.IsShown(keys[i]) ? '1' : '0').Append(';');
            key.Append('#').Append(_expandedDirs.Count);
            // The set's enumeration order is used as is, so an equal set reached by a different
            // toggle history can still count as a change and cost one extra rebuild.
            foreach (string dir in _expandedDirs)
                key.Append(dir).Append(';');
            key.Append('#');
            for (int i = 0; i < keys.Count; i++)
                if (EditorWindows.IsExecuting(keys[i]))
                    key.Append(keys[i]).Append(';');
            long hash = unchecked((long)0xcbf29ce484222325L);
            for (int i = 0; i < key.Length; ++i)
            {
                hash ^= key[i];
                hash *= 1099511628211L;
            }
            // This is a 64-bit FNV-1a hash of the key. The length is compared too, so a hash
            // collision must also match the length before a change is missed. A length of -1 never
            // matches, which forces a rebuild.
            if (hash == _signatureHash && key.Length == _signatureLength)
                return false;
            _signatureHash = hash;
            _signatureLength = key.Length;
            return true;
        }

        private static void rebuildRows()
        {
            // Old rows are released before any new ones are placed at the same offsets.
            SidebarRows.ReleaseRows();
            string query = SidebarSearch.Query();
            float content = 0f;
            int rows = 0;
            // While searching, expansion state is ignored: every matching file is listed flat at
            // depth 0.
            if (query.Length > 0)
            {
                // Flat result list of matching files, no tree.
                List<string> keys = EditorWindows.SortedKeys();
                for (int i = 0; i < keys.Count; ++i)
                {
                    // This is a case-insensitive substring match against the whole key, path
                    // included.
                    if (keys[i].IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    SidebarRows.CreateFileRow(keys[i], 0, content);
                    content -= RowHeight + RowGap;
                    ++rows;
                }
            }
            else
            {
                _visibleRows.Clear();
                // The list is reused and cleared each rebuild to avoid a per-rebuild allocation.
                SidebarTree.FlattenVisible(SidebarTree.BuildTree(EditorWindows.SortedKeys()), 0, _visibleRows);
                foreach (SidebarTree.RowInfo row in _visibleRows)
                {
                    if (row.IsDir)
                        SidebarRows.CreateDirRow(row.Key, row.Name, row.Depth, row.IsExpanded, content);
                    else
                        SidebarRows.CreateFileRow(row.Key, row.Depth, content);
                    content -= RowHeight + RowGap;
                    ++rows;
                }
            }
            // Rows sit at 0, -52, -104 and so on. Three rows need 3*48 + 2*4 = 152. Zero rows give
            // 0 rather than -4.
            _content.sizeDelta = new Vector2(0f, rows > 0 ? rows * RowHeight + (rows - 1) * RowGap : 0f);
        }

        private static Scrollbar createScrollbar()
        {
            // Track on the panel's right side beside the viewport, spanning the same height,
            // with a handle the ScrollRect drives.
            var trackObj = new GameObject("TEWR_Scrollbar", typeof(RectTransform), typeof(Image));
            var trackRect = trackObj.GetComponent<RectTransform>();
            trackRect.SetParent(_panel, false);
            trackRect.anchorMin = new Vector2(1f, 0f);
            trackRect.anchorMax = new Vector2(1f, 1f);
            trackRect.pivot = new Vector2(1f, 0.5f);
            // These are the same vertical insets as the viewport, so the handle's travel matches
            // the scrolled area.
            trackRect.offsetMin = new Vector2(-(Margin + _scrollbarWidth), Margin);
            trackRect.offsetMax = new Vector2(-Margin, -261.6f);
            trackRect.GetComponent<Image>().color = new Color(0.13f, 0.15f, 0.18f);
            _trackRect = trackRect;

            var scrollbar = trackObj.AddComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            var handleObj = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleObj.transform.SetParent(trackRect, false);
            var handleImg = handleObj.GetComponent<Image>();
            handleImg.rectTransform.anchorMin = new Vector2(0f, 0f);
            handleImg.rectTransform.anchorMax = new Vector2(1f, 0f);
            handleImg.rectTransform.sizeDelta = Vector2.zero;
            handleImg.color = new Color(0.36f, 0.41f, 0.47f);
            scrollbar.handleRect = handleImg.rectTransform;
            scrollbar.targetGraphic = handleImg;
            return scrollbar;
        }
    }
}
