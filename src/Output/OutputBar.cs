/*
 * Builds and runs a bottom console panel under the workspace's root canvas that shows the text of
 * the sim's Logger. Tick drives it. It first rebuilds the panel when the workspace object changes,
 * then follows the pause menu's visibility and moves its event subscription to whichever Logger is
 * current. It reapplies layout when the canvas size, UI scale or sidebar width moves, and last
 * redraws the text when it is dirty, held back briefly during bursts. The header strip holds the
 * title, an unread dot, a preserve toggle and the clear, expand and open-file buttons. The body is
 * a read-only TMP input field inside a ScrollRect, and a handle on the top edge feeds drags into
 * SetHeight. All state is static, so there is one bar at a time, and the _dirty flag is the single
 * link from logger events, option changes and Redraw to refreshText.
 */
using System.Diagnostics;
using System.IO;
using BepInEx;
using TheEditorWasReplaced.Core;
using TheEditorWasReplaced.Options;
using TheEditorWasReplaced.Shared;
using TheEditorWasReplaced.Sidebar;
using TheEditorWasReplaced.Windows;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TheEditorWasReplaced.Output
{
    // Bottom output console, logs from the game's Logger. It's pinned to the bottom of
    // the canvas beside the sidebar, and hidden while the pause menu is up.
    internal static class OutputBar
    {
        /// <summary>
        /// Name of the bar's GameObject, also echoed in the log line written when the bar is built.
        /// </summary>
        private const string _barName = "TEWR_OutputBar";

        /// <summary>
        /// Height of the header strip, and the bar's whole height while collapsed.
        /// </summary>
        internal const float StripHeight = 56f;
        /// <summary>
        /// Starting body height, and the fallback SetHeight stores for a NaN or infinite height
        /// before the bar exists.
        /// </summary>
        internal const float DefaultHeight = 260f;
        /// <summary>
        /// Lower clamp for the expanded height, and also the floor applyLayout puts under
        /// _maxHeight.
        /// </summary>
        internal const float MinHeight = 140f;
        // Keeps the bar at least this wide on a narrow canvas.
        private const float _minBarWidth = 500f;

        /// <summary>
        /// Sizes below are in the bar's own units, before its UI scale is applied. One strip button
        /// takes a 48-unit slot (44 plus a 4 gap). _handleThickness is reused as the unread dot's
        /// size and as the preserve box's left inset.
        /// </summary>
        private const float _buttonSize = 44f;
        private const float _buttonGap = 4f;
        private const float _handleThickness = 10f;
        private const float _textInsetX = 14f;
        private const float _textInsetY = 6f;
        private const float _scrollbarWidth = 6f;
        private const float _textFontSize = 24f;
        private const float _checkSize = 18f;
        private const float _preserveFontSize = 16f;
        private const float _preserveRowWidth = 180f;

        // The whole buffer is rebuilt as one string, so the redraw is capped to a few
        // frames a second rather than rebuilding every print of a chugging sim.
        private const float _refreshInterval = 0.1f;

        // Prints landing closer together than this count as one burst. Inside a burst the
        // redraw cap holds off; outside one, fresh output is on screen the same frame.
        private const float _streamWindow = 0.25f;

        // Dark blue panel.
        private static readonly Color _panelColor = new Color(0.09f, 0.10f, 0.12f, 0.95f);
        // Header strip behind the title and the buttons.
        private static readonly Color _stripColor = new Color(0.15f, 0.17f, 0.20f);
        // Default button background, matching the footer dropdowns.
        private static readonly Color _buttonBackground = new Color(0.22f, 0.25f, 0.29f);
        // Full brightness for the title bar's text and icons.
        private static readonly Color _textColor = new Color(0.92f, 0.93f, 0.95f);
        // Same gray the expand/collapse caret uses, so the console's icons match.
        private static readonly Color _iconColor = new Color(0.75f, 0.78f, 0.82f);
        /// <summary>
        /// Red used for the unread dot on the collapsed strip.
        /// </summary>
        private static readonly Color _unreadColor = new Color(0.95f, 0.32f, 0.32f);

        /// <summary>
        /// reset leaves this alone, so a bar rebuilt for a new workspace comes back expanded or
        /// collapsed as before.
        /// </summary>
        private static bool _expanded = true;
        /// <summary>
        /// Set when the shown text may lag the logger; it starts true so the first Tick after
        /// creation draws.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// -1 stands for never drawn, so the throttle test in Tick passes at once; SetExpanded and
        /// clearOutput put it back to -1.
        /// </summary>
        private static float _lastRefreshAt = -1f;
        /// <summary>
        /// Starts far in the past so nothing counts as a burst before the first output arrives.
        /// </summary>
        private static float _lastOutputChange = -100f;
        /// <summary>
        /// The user's chosen body height; it is kept while collapsed and clamped against
        /// _maxHeight, which applyLayout derives from the canvas.
        /// </summary>
        private static float _height = DefaultHeight;
        private static float _maxHeight = DefaultHeight;
        /// <summary>
        /// Inputs of the last applyLayout call; -1 never matches a real size, so syncLayout
        /// relayouts after a reset.
        /// </summary>
        private static float _layoutCanvasWidth = -1f;
        private static float _layoutCanvasHeight = -1f;
        private static float _layoutScale = -1f;
        private static float _layoutSidebarWidth = -1f;

        /// <summary>
        /// UI references to the built bar. reset nulls them all, and every check pairs "!= null"
        /// with Unity's bool test so a destroyed object also counts as missing.
        /// </summary>
        private static RectTransform _bar;
        private static RectTransform _strip;
        private static RectTransform _content;
        private static RectTransform _handle;
        private static Image _unreadDot;
        private static Image _expandIcon;
        private static ScrollRect _bodyScroll;
        private static TMP_InputField _field;
        private static TMP_Text _text;
        private static TewrTextTooltip _stripTooltip;
        private static TewrTextTooltip _expandTooltip;
        private static Image _preserveBox;
        private static RectTransform _preserveCheck;
        private static TMP_Text _preserveLabel;
        /// <summary>
        /// The font in use, loaded or accepted from the option, used as the fallback when the header
        /// row is picked.
        /// </summary>
        private static string _appliedFont = "FiraCode";

        /// <summary>
        /// Root canvas the bar was built under; syncLayout reads its rect each Tick.
        /// </summary>
        private static Canvas _rootCanvas;
        /// <summary>
        /// Logger whose OnOutputChanged is subscribed; updateLogger swaps it when the sim's Logger
        /// changes.
        /// </summary>
        private static Logger _logger;
        /// <summary>
        /// Kept as a plain object and compared by reference in syncWorkspace to spot a workspace
        /// change.
        /// </summary>
        private static object _workspace;
        private static bool _unread;
        private static bool _preserve;
        /// <summary>
        /// Limits the missing-canvas warning to once per workspace; syncWorkspace clears it on each
        /// change.
        /// </summary>
        private static bool _ensureFailed;
        /// <summary>
        /// The option handler is added once for the process, since reset does not clear this flag.
        /// </summary>
        private static bool _optionSubscribed;
        /// <summary>
        /// The previous Tick's _dirty, so Tick can spot the moment output goes from clean to dirty.
        /// </summary>
        private static bool _wasDirty;
        /// <summary>
        /// Pointer and height captured by BeginResize; UpdateResize measures the drag from them.
        /// </summary>
        private static Vector2 _dragStartPointer;
        private static float _dragStartHeight;
        /// <summary>
        /// Cached dot sprite; reset does not clear it, so it is built once and shared by every
        /// rebuilt bar.
        /// </summary>
        private static Sprite _dotSprite;

        internal static bool Expanded => _expanded;

        // Keeps the output when a new script runs.
        internal static bool Preserve => _preserve;

        /// <summary>
        /// Stores the flag and updates the checkbox only; acting on Preserve is left to whoever
        /// reads it. It works before the bar exists because updatePreserveVisual returns early
        /// then.
        /// </summary>
        internal static void SetPreserve(bool preserve)
        {
            _preserve = preserve;
            updatePreserveVisual();
        }

        internal static float Height => _height;
        /// <summary>
        /// True only while a bar exists and its Unity object has not been destroyed.
        /// </summary>
        internal static bool CanHandle => _bar != null && _bar;

        /// <summary>
        /// Screen-space hit test over the bar; while it is hidden for the pause menu this reports
        /// false.
        /// </summary>
        internal static bool IsPointerOver =>
            _bar != null && _bar && _bar.gameObject.activeInHierarchy
            && RectTransformUtility.RectangleContainsScreenPoint(_bar, Input.mousePosition);

        /// <summary>
        /// syncWorkspace runs first because it may rebuild or drop _bar; the guard then stops the
        /// other steps from touching a missing bar.
        /// </summary>
        internal static void Tick()
        {
            syncWorkspace();
            if (_bar == null || !_bar)
            {
                return;
            }

            updatePauseVisibility();
            updateLogger();
            syncLayout();

            float now = Time.realtimeSinceStartup;
            // Marks the clean-to-dirty edge. Example: the last draw was at 4.95 and a print lands
            // at 5.00. The edge sets _lastOutputChange to 5.00, so isStreaming is true and 0.05 is
            // under 0.1, so nothing draws. At 5.05 the gap reaches 0.1 and the text is drawn.
            if (_dirty && !_wasDirty)
            {
                _lastOutputChange = now;
            }
            _wasDirty = _dirty;

            // Draws when at least 0.1s has passed since the last draw, or when the dirty state is
            // older than the 0.25s window.
            if (_dirty
                && (!isStreaming(now) || now - _lastRefreshAt >= _refreshInterval))
            {
                refreshText();
            }
            refreshUnread();
        }

        /// <summary>
        /// True for 0.25s after the clean-to-dirty edge that Tick records.
        /// </summary>
        private static bool isStreaming(float now)
        {
            return now - _lastOutputChange < _streamWindow;
        }

        internal static void Show()
        {
            SetExpanded(true);
        }

        internal static void Toggle()
        {
            SetExpanded(!_expanded);
        }

        /// <summary>
        /// Expanding clears the unread flag and resets the refresh time, so pending output draws on
        /// the next dirty Tick without waiting. Before a bar exists only the flag is stored; ensure
        /// applies it after creation.
        /// </summary>
        internal static void SetExpanded(bool expanded)
        {
            _expanded = expanded;
            if (expanded)
            {
                _unread = false;
                _lastRefreshAt = -1f;
            }
            if (_bar != null && _bar)
            {
                applyBarSize();
            }
        }

        /// <summary>
        /// With a bar, the height is clamped to the range from MinHeight to _maxHeight and applied
        /// only while expanded. Example: with _maxHeight 600, SetHeight(900) stores 600 and
        /// SetHeight(50) stores 140. Without a bar, _maxHeight is not yet known, so the raw value
        /// is kept and applyLayout clamps it once the bar is built.
        /// </summary>
        internal static void SetHeight(float height)
        {
            if (_bar != null && _bar)
            {
                _height = Mathf.Clamp(height, MinHeight, _maxHeight);
                if (_expanded)
                {
                    applyBarSize();
                }
                return;
            }
            _height = float.IsNaN(height) || float.IsInfinity(height) ? DefaultHeight : height;
        }

        /// <summary>
        /// Stores the pointer in the bar's local space, plus the current height, as the origin of
        /// the drag.
        /// </summary>
        internal static void BeginResize(PointerEventData eventData)
        {
            if (_bar == null || !_bar)
            {
                return;
            }
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _bar, eventData.position, eventData.pressEventCamera, out _dragStartPointer);
            _dragStartHeight = _height;
        }

        /// <summary>
        /// Ignored while collapsed. A failed point conversion leaves the height unchanged.
        /// </summary>
        internal static void UpdateResize(PointerEventData eventData)
        {
            if (_bar == null || !_bar || !_expanded)
            {
                return;
            }
            Vector2 pointer;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _bar, eventData.position, eventData.pressEventCamera, out pointer))
            {
                return;
            }
            // The bar is anchored at the bottom, so pulling the handle up adds height.
            SetHeight(_dragStartHeight + (pointer.y - _dragStartPointer.y));
        }

        /// <summary>
        /// A new workspace only nulls the old references through reset, and ensure builds a fresh
        /// bar. A null or non-Component workspace leaves no bar, and Tick then returns early.
        /// </summary>
        private static void syncWorkspace()
        {
            object workspace = EditorWindows.CurrentWorkspace;
            if (_workspace == workspace)
            {
                return;
            }

            _workspace = workspace;
            _ensureFailed = false;
            reset();
            ensureForWorkspace();
        }

        private static void ensureForWorkspace()
        {
            Component component = _workspace as Component;
            // A plain reference check: only a null or a workspace that is not a Component stops
            // here.
            if ((object)component == null)
            {
                return;
            }
            Canvas canvas = component.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                if (!_ensureFailed)
                {
                    _ensureFailed = true;
                    Plugin.Logger.LogWarning("No canvas found above the workspace; output bar unavailable.");
                }
                return;
            }
            ensure(canvas);
        }

        /// <summary>
        /// Returns if a live bar already exists. Otherwise it builds the panel first, because the
        /// strip, body, scrollbar and handle are all parented to _bar.
        /// </summary>
        private static void ensure(Canvas rootCanvas)
        {
            if (_bar != null && _bar)
            {
                return;
            }
            _rootCanvas = rootCanvas;

            _bar = new GameObject(_barName, typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _bar.SetParent(rootCanvas.transform, false);
            Image panelImage = _bar.GetComponent<Image>();
            panelImage.color = _panelColor;
            // Lets the panel catch pointer events across its whole area, including gaps between
            // children.
            panelImage.raycastTarget = true;

            createStrip();
            createBody();
            createHandle();
            // applyLayout sets the anchors, scale and height limit first, so the kept expanded
            // state then sizes the bar against them, collapsed or not.
            applyLayout((RectTransform)rootCanvas.transform, uiScale());
            SetExpanded(_expanded);

            _dirty = true;
            Plugin.Logger.LogInfo($"Created {_barName} ({StripHeight:0} strip, default body {DefaultHeight:0}).");
            // The option handler outlives rebuilds, so it checks _text before touching it.
            if (!_optionSubscribed)
            {
                _optionSubscribed = true;
                OptionHolder.OnOptionChanged += onOptionChanged;
            }
        }

        /// <summary>
        /// The strip is anchored to the bar's top and is StripHeight tall. The whole strip is a
        /// button wired to Show, so a click anywhere on a collapsed strip expands it.
        /// </summary>
        private static void createStrip()
        {
            _strip = new GameObject("TEWR_OutputStrip", typeof(RectTransform), typeof(Image), typeof(Button))
                .GetComponent<RectTransform>();
            _strip.SetParent(_bar, false);
            _strip.anchorMin = new Vector2(0f, 1f);
            _strip.anchorMax = Vector2.one;
            _strip.pivot = new Vector2(0.5f, 1f);
            _strip.offsetMin = new Vector2(0f, -StripHeight);
            _strip.offsetMax = Vector2.zero;
            Image stripImage = _strip.GetComponent<Image>();
            stripImage.color = _stripColor;
            Button stripButton = _strip.GetComponent<Button>();
            stripButton.targetGraphic = stripImage;
            stripButton.onClick.AddListener(Show);
            _stripTooltip = TewrTextTooltip.Attach(_strip.gameObject, "Expand the output console");

            UiFactory.CreateIcon(_strip, "TerminalIcon", ModIcons.TerminalSprite(26f), _iconColor,
                26f, new Vector2(28f, 0f));

            _unreadDot = createUnreadDot(_strip);

            TextMeshProUGUI title = UiFactory.CreateTmpText(_strip, "Label", _textFontSize, _textColor,
                TextAlignmentOptions.MidlineLeft);
            title.rectTransform.offsetMin = new Vector2(48f, 0f);
            // A right inset of 366 keeps the title clear of the preserve row and buttons, which
            // reach 170 + 180 = 350 from the right edge.
            title.rectTransform.offsetMax = new Vector2(-366f, 0f);
            title.text = "Output";
            title.raycastTarget = false;

            createPreserveRow();

            // Slots count from the right edge: index 0 (clear) sits at 26, index 1 (expand) at 74,
            // index 2 (open file) at 122. Slot order is set by the index, not by the order of
            // creation.
            Button clearButton;
            RectTransform clear = UiFactory.CreateIconButton(
                "TEWR_OutputClear", _strip, _buttonBackground, ModIcons.TrashSprite(28f), new Vector2(7f, 7f),
                out clearButton);
            placeStripButton(clear, 0);
            clearButton.onClick.AddListener(clearOutput);
            TewrTextTooltip.Attach(clear.gameObject, "Clear the output");

            Button openFileButton;
            RectTransform openFile = UiFactory.CreateIconButton(
                "TEWR_OutputOpenFile", _strip, _buttonBackground, ModIcons.ExternalLinkSprite(28f), new Vector2(7f, 7f),
                out openFileButton);
            placeStripButton(openFile, 2);
            openFileButton.onClick.AddListener(openOutputFile);
            TewrTextTooltip.Attach(openFile.gameObject, "Open output.txt in your text editor");

            Button expandButton;
            RectTransform expand = UiFactory.CreateIconButton(
                "TEWR_OutputExpand", _strip, _buttonBackground, null, new Vector2(7f, 7f), out expandButton);
            placeStripButton(expand, 1);
            expandButton.onClick.AddListener(Toggle);
            // The button is created with no sprite; the caret is set here and swapped by
            // applyBarSize on each expand or collapse.
            _expandIcon = expand.Find("Icon").GetComponent<Image>();
            _expandIcon.sprite = ModIcons.CaretUpSprite(28f);
            _expandTooltip = TewrTextTooltip.Attach(expand.gameObject, "Expand the output console");
        }

        /// <summary>
        /// The row's image is transparent, so the whole 180-wide row acts as one click target for
        /// togglePreserve.
        /// </summary>
        private static void createPreserveRow()
        {
            RectTransform row = new GameObject(
                    "TEWR_OutputPreserve",
                    typeof(RectTransform),
                    typeof(Image),
                    typeof(Button))
                .GetComponent<RectTransform>();
            row.transform.SetParent(_strip, false);
            row.anchorMin = new Vector2(1f, 0.5f);
            row.anchorMax = new Vector2(1f, 0.5f);
            row.pivot = new Vector2(1f, 0.5f);
            row.sizeDelta = new Vector2(_preserveRowWidth, StripHeight);
            // Sits 26 plus three button slots (170) in from the right edge, left of the clear,
            // caret and open-file buttons.
            row.anchoredPosition = new Vector2(-(26f + (_buttonSize + _buttonGap) * 3f), 0f);

            Image rowImage = row.GetComponent<Image>();
            rowImage.color = Color.clear;
            Button toggle = row.GetComponent<Button>();
            toggle.targetGraphic = rowImage;
            toggle.onClick.AddListener(togglePreserve);
            TewrTextTooltip.Attach(row.gameObject, "Keep the output when a new script runs");

            _preserveBox = new GameObject("Box", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            _preserveBox.transform.SetParent(row, false);
            _preserveBox.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            _preserveBox.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            _preserveBox.rectTransform.pivot = new Vector2(0f, 0.5f);
            _preserveBox.rectTransform.sizeDelta = new Vector2(_checkSize, _checkSize);
            // The box sits 10 in from the row's left edge and ends at 28. The label starts at 34
            // (44 minus 10), just past the box.
            _preserveBox.rectTransform.anchoredPosition = new Vector2(_handleThickness, 0);
            _preserveBox.color = _buttonBackground;
            _preserveBox.raycastTarget = false;
            _preserveCheck = createCheck(_preserveBox.rectTransform);

            TextMeshProUGUI label =
                UiFactory.CreateTmpText(row, "Label", _preserveFontSize, _iconColor, TextAlignmentOptions.MidlineLeft);
            label.text = "Preserve output";
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = new Vector2(_buttonSize - 10f, 0f);
            label.rectTransform.offsetMax = new Vector2(-2f, 0f);
            _preserveLabel = label;

            updatePreserveVisual();
        }

        /// <summary>
        /// Fills the box so the check's bars are centred on it; updatePreserveVisual shows or hides
        /// the whole check.
        /// </summary>
        private static RectTransform createCheck(RectTransform box)
        {
            RectTransform check = new GameObject("Check", typeof(RectTransform)).GetComponent<RectTransform>();
            check.transform.SetParent(box, false);
            check.anchorMin = Vector2.zero;
            check.anchorMax = Vector2.one;
            check.offsetMin = Vector2.zero;
            check.offsetMax = Vector2.zero;
            // Two rotated bars form the check mark.
            createBar(check, new Vector2(6.5f, 3f), new Vector2(-4f, -2.5f), -51.3f);
            createBar(check, new Vector2(14.5f, 3f), new Vector2(2.5f, .5f), 50.7f);
            return check;
        }

        /// <summary>
        /// One white bar of the check, rotated about its own centre; it has no raycast so clicks
        /// reach the row.
        /// </summary>
        private static void createBar(RectTransform check, Vector2 size, Vector2 position, float angle)
        {
            RectTransform bar = new GameObject("Bar", typeof(RectTransform), typeof(Image))
                .GetComponent<RectTransform>();
            bar.transform.SetParent(check, false);
            bar.sizeDelta = size;
            bar.anchoredPosition = position;
            bar.localRotation = Quaternion.Euler(0f, 0f, angle);
            bar.GetComponent<Image>().color = _textColor;
            bar.GetComponent<Image>().raycastTarget = false;
        }

        /// <summary>
        /// Flips the flag through SetPreserve so the checkbox follows, then logs the new state.
        /// </summary>
        private static void togglePreserve()
        {
            SetPreserve(!_preserve);
            Plugin.Logger.LogInfo("Preserve output " + (_preserve ? "enabled" : "disabled") + ".");
        }

        /// <summary>
        /// Returns before the strip is built. The check shows only while preserving, and the label
        /// brightens to match.
        /// </summary>
        private static void updatePreserveVisual()
        {
            if (_preserveBox == null || !_preserveBox)
            {
                return;
            }

            if (_preserveCheck != null && _preserveCheck)
            {
                _preserveCheck.gameObject.SetActive(_preserve);
            }
            if (_preserveLabel != null && _preserveLabel)
            {
                _preserveLabel.color = _preserve ? _textColor : _iconColor;
            }
        }

        /// <summary>
        /// The viewport fills the bar below the strip and is its own ScrollRect. Its mask clips the
        /// text without drawing the mask image. The content is top-anchored with zero height, and
        /// refreshText sizes it to the text.
        /// </summary>
        private static void createBody()
        {
            RectTransform viewport = new GameObject(
                    "TEWR_OutputViewport",
                    typeof(RectTransform),
                    typeof(Image),
                    typeof(Mask),
                    typeof(ScrollRect))
                .GetComponent<RectTransform>();
            viewport.SetParent(_bar, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = Vector2.zero;
            viewport.offsetMax = new Vector2(0f, -StripHeight);
            viewport.GetComponent<Mask>().showMaskGraphic = false;

            _bodyScroll = viewport.GetComponent<ScrollRect>();
            _bodyScroll.horizontal = false;
            _bodyScroll.vertical = true;
            _bodyScroll.movementType = ScrollRect.MovementType.Clamped;
            _bodyScroll.scrollSensitivity = _textFontSize;
            // Set after _bodyScroll is assigned, because createScrollbar hands _bodyScroll to its
            // forwarder.
            _bodyScroll.verticalScrollbar = createScrollbar();
            _bodyScroll.verticalScrollbarSpacing = 4f;

            _content = new GameObject("TEWR_OutputContent", typeof(RectTransform)).GetComponent<RectTransform>();
            _content.SetParent(viewport, false);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;
            _content.sizeDelta = Vector2.zero;
            _bodyScroll.content = _content;
            _bodyScroll.viewport = viewport;

            // The text sits in a read-only input field, so the log cannot be edited.
            _field = _content.gameObject.AddComponent<TMP_InputField>();
            _field.readOnly = true;
            _field.lineType = TMP_InputField.LineType.MultiLineNewline;

            _text = UiFactory.CreateTmpText(_content, "Text", _textFontSize, _textColor,
                TextAlignmentOptions.TopLeft);
            _text.richText = true;
            _text.font = FontAssets.Get(ModConfig.ConsoleFontName);
            // Recorded as the font to fall back on if the option later lands on the list's header
            // row.
            _appliedFont = ModConfig.ConsoleFontName;
            _text.rectTransform.offsetMin = new Vector2(_textInsetX, _textInsetY);
            _text.rectTransform.offsetMax = new Vector2(-38.6f, -_textInsetY);
            _field.textComponent = _text;
            _text.textWrappingMode = TextWrappingModes.PreserveWhitespace;
            _field.text = string.Empty;

            TewrScrollForwarder.Attach(_text.gameObject, _bodyScroll);
            TewrScrollForwarder.Attach(_content.gameObject, _bodyScroll);
        }

        /// <summary>
        /// Parented to _bar rather than the viewport and placed inside the sidebar margin. The -60
        /// top offset clears the 56 strip with a gap of 4. BottomToTop makes 0 the bottom, which
        /// matches the ScrollRect's normalized position.
        /// </summary>
        private static Scrollbar createScrollbar()
        {
            RectTransform sb = new GameObject("TEWR_OutputScrollbar", typeof(RectTransform), typeof(Image))
                .GetComponent<RectTransform>();
            sb.SetParent(_bar, false);
            sb.anchorMin = new Vector2(1f, 0f);
            sb.anchorMax = new Vector2(1f, 1f);
            sb.pivot = new Vector2(1f, 0.5f);
            sb.offsetMin = new Vector2(-(SidebarPanel.Margin + _scrollbarWidth), 4f);
            sb.offsetMax = new Vector2(-SidebarPanel.Margin, -60f);
            sb.GetComponent<Image>().color = new Color(0.13f, 0.15f, 0.18f);

            Scrollbar bar = sb.gameObject.AddComponent<Scrollbar>();
            bar.direction = Scrollbar.Direction.BottomToTop;
            Image handle = new GameObject("Handle", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            handle.transform.SetParent(sb, false);
            handle.rectTransform.anchorMin = new Vector2(0f, 0f);
            handle.rectTransform.anchorMax = new Vector2(1f, 0f);
            handle.rectTransform.sizeDelta = Vector2.zero;
            handle.color = new Color(0.36f, 0.41f, 0.47f);
            bar.handleRect = handle.rectTransform;
            bar.targetGraphic = handle;
            TewrScrollForwarder.Attach(sb.gameObject, _bodyScroll);
            return bar;
        }

        /// <summary>
        /// A 10-tall strip along the bar's top edge, over the top of the header strip, that passes
        /// drags to BeginResize and UpdateResize; applyBarSize shows it only while expanded.
        /// </summary>
        private static void createHandle()
        {
            _handle = new GameObject("TEWR_OutputResizeHandle", typeof(RectTransform), typeof(Image))
                .GetComponent<RectTransform>();
            _handle.SetParent(_bar, false);
            _handle.anchorMin = new Vector2(0f, 1f);
            _handle.anchorMax = Vector2.one;
            _handle.pivot = new Vector2(0.5f, 1f);
            _handle.offsetMin = new Vector2(0f, -_handleThickness);
            _handle.offsetMax = Vector2.zero;
            TewrResizeHandle.Attach(_handle.gameObject, BeginResize, UpdateResize, null);
            TewrTextTooltip.Attach(_handle.gameObject, "Drag to resize");
        }

        /// <summary>
        /// A 10 by 10 red dot placed at 44 right and 10 up from the strip's left-middle anchor. It
        /// starts hidden, and refreshUnread drives it.
        /// </summary>
        private static Image createUnreadDot(RectTransform parent)
        {
            Image dot = new GameObject("UnreadDot", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            dot.transform.SetParent(parent, false);
            dot.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            dot.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            dot.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            dot.rectTransform.sizeDelta = new Vector2(_handleThickness, _handleThickness);
            dot.rectTransform.anchoredPosition = new Vector2(_buttonSize, _handleThickness);
            dot.sprite = dotSprite();
            dot.color = _unreadColor;
            dot.raycastTarget = false;
            dot.gameObject.SetActive(false);
            return dot;
        }

        /// <summary>
        /// The cached inputs are stored first so syncLayout can compare against them. The bar spans
        /// the canvas bottom, with its pivot at the bottom-right, so the scale shrinks it toward
        /// that corner. Its left inset of W + S - W/scale leaves W - S*scale on screen. Example: W
        /// 1920, S 300. At scale 1 the inset is 300 and the bar is 1620 wide. At scale 2 the inset
        /// is 1260 and the unscaled width of 660 shows as 1320.
        /// </summary>
        private static void applyLayout(RectTransform canvasRect, float scale)
        {
            _layoutCanvasWidth = canvasRect.rect.width;
            _layoutCanvasHeight = canvasRect.rect.height;
            _layoutScale = scale;
            _layoutSidebarWidth = SidebarPanel.Width;

            float sidebarWidth = SidebarPanel.Width;
            float barWidth = _layoutCanvasWidth + sidebarWidth - (_layoutCanvasWidth / scale);
            float maxBarWidth = _layoutCanvasWidth - _minBarWidth;
            // Caps the inset so the bar's unscaled width stays at least 500, or spans the whole
            // canvas when it is narrower than 500.
            if (barWidth > maxBarWidth)
            {
                barWidth = Mathf.Max(0f, maxBarWidth);
            }

            // Highest expanded height: the canvas height in bar units minus the HUD inset and
            // margin, but never below MinHeight.
            _maxHeight = Mathf.Max(MinHeight,
                (_layoutCanvasHeight / scale) - SidebarPanel.HudInset - SidebarPanel.Margin);

            _bar.anchorMin = new Vector2(0f, 0f);
            _bar.anchorMax = new Vector2(1f, 0f);
            _bar.pivot = new Vector2(1f, 0f);
            _bar.offsetMin = new Vector2(barWidth, 0f);
            _bar.localScale = new Vector3(scale, scale, 1f);
            // Re-clamps the kept height against the new limit; an expanded bar takes it at once.
            SetHeight(_height);
        }

        /// <summary>
        /// Collapsed, the bar is only the strip, with the body and handle hidden. Expanding redraws
        /// at once, because refreshText skips drawing while the body is inactive.
        /// </summary>
        private static void applyBarSize()
        {
            float height = _expanded ? Mathf.Clamp(_height, MinHeight, _maxHeight) : StripHeight;
            _bar.offsetMax = new Vector2(0f, height);
            _bodyScroll.gameObject.SetActive(_expanded);
            _handle.gameObject.SetActive(_expanded);

            _expandIcon.sprite = _expanded ? ModIcons.CaretDownSprite(28f) : ModIcons.CaretUpSprite(28f);
            if (_expandTooltip != null)
            {
                _expandTooltip.Text = _expanded ? "Collapse the output console" : "Expand the output console";
            }
            if (_stripTooltip != null)
            {
                _stripTooltip.Text = _expanded
                    ? "The game's output: prints, warnings and errors"
                    : "Expand the output console";
            }
            if (_expanded)
            {
                refreshText();
            }
        }

        /// <summary>
        /// Relayouts only when the canvas size, UI scale or sidebar width differs from the cached
        /// values; without a root canvas there is nothing to lay out.
        /// </summary>
        private static void syncLayout()
        {
            if (_rootCanvas == null)
            {
                return;
            }

            RectTransform canvasRect = (RectTransform)_rootCanvas.transform;
            float scale = uiScale();
            if (Mathf.Approximately(canvasRect.rect.width, _layoutCanvasWidth)
                && Mathf.Approximately(canvasRect.rect.height, _layoutCanvasHeight)
                && Mathf.Approximately(scale, _layoutScale)
                && Mathf.Approximately(SidebarPanel.Width, _layoutSidebarWidth))
            {
                return;
            }
            applyLayout(canvasRect, scale);
        }

        // Hides while the pause menu is up.
        private static void updatePauseVisibility()
        {
            // With no sim or menu the bar keeps its current visibility.
            Menu menu = MainSim.Inst != null ? MainSim.Inst.menu : null;
            if (menu == null)
            {
                return;
            }

            bool paused = menu.gameObject.activeInHierarchy;
            // Toggles only on a mismatch, so a steady state costs no SetActive call each frame.
            if (_bar.gameObject.activeSelf == paused)
            {
                _bar.gameObject.SetActive(!paused);
            }
        }

        // The sim's logger can change, so it has to be tracked rather than read once.
        private static void updateLogger()
        {
            // Unsubscribes from the old logger before subscribing to the new one, so only the
            // current logger marks output dirty. The change also dirties the text, since the new
            // logger's output differs.
            MainSim sim = MainSim.Inst;
            Logger current = sim != null ? sim.Logger : null;
            if (_logger == current)
            {
                return;
            }

            if (_logger != null)
            {
                _logger.OnOutputChanged -= onOutputChanged;
            }
            _logger = current;
            if (_logger != null)
            {
                _logger.OnOutputChanged += onOutputChanged;
            }
            _dirty = true;
        }

        /// <summary>Redraws the log on a later tick without counting it as new output.</summary>
        internal static void Redraw()
        {
            _dirty = true;
        }

        /// <summary>
        /// Does no UI work: it only flags a redraw for the next Tick and marks output unread while
        /// collapsed.
        /// </summary>
        private static void onOutputChanged()
        {
            _dirty = true;
            if (!_expanded)
            {
                _unread = true;
            }
        }

        /// <summary>
        /// Clears dirty first, so each early return below leaves it clean unless it is set again.
        /// </summary>
        private static void refreshText()
        {
            _dirty = false;
            if (_field == null || !_field)
            {
                return;
            }

            string output = _logger != null ? _logger.GetOutputString() : string.Empty;
            // An empty log, after a clear for example, also clears the unread flag so the dot goes
            // away.
            if (string.IsNullOrEmpty(output))
            {
                _unread = false;
            }

            if (_field.text == output)
            {
                return;
            }

            // Laying out a log goes through TMP's mesh, and doing that for a body nobody
            // can see is a cost with no payoff. The log catches up when the body opens.
            if (!_bodyScroll.gameObject.activeSelf)
            {
                _dirty = true;
                return;
            }

            // A position of 0 is the bottom. Within 2% of it counts as following the tail, so new
            // output keeps it pinned; a view scrolled further up stays where it is.
            bool stickToBottom = _bodyScroll.verticalNormalizedPosition <= 0.02f;
            _lastRefreshAt = Time.realtimeSinceStartup;
            _field.text = output;
            // Forces the text layout so preferredHeight reflects the new string before the content
            // is sized to it plus 6 above and below.
            Canvas.ForceUpdateCanvases();
            _content.sizeDelta = new Vector2(0f, _text.preferredHeight + _textInsetY * 2f);
            if (stickToBottom)
            {
                _bodyScroll.verticalNormalizedPosition = 0f;
            }
        }

        /// <summary>
        /// The dot shows only while collapsed and holding unread output.
        /// </summary>
        private static void refreshUnread()
        {
            if (_unreadDot != null && _unreadDot)
            {
                _unreadDot.gameObject.SetActive(_unread && !_expanded);
            }
        }

        /// <summary>
        /// Makes an empty output.txt in the persistent data folder if none exists, so the opener
        /// always gets a real file.
        /// </summary>
        private static void openOutputFile()
        {
            string path = Path.Combine(Helper.persistentDataPath, "output.txt");
            if (!File.Exists(path))
            {
                File.WriteAllText(path, string.Empty);
            }
            // With the .NET Framework's default of shell execute, a file path opens in the program
            // the OS associates with it. Mono on Linux doesn't hand a file to the desktop's opener
            // that way, so the opener is called by name there.
            if (Application.platform == RuntimePlatform.LinuxPlayer)
            {
                // The path is quoted so spaces in it reach xdg-open as one argument.
                Process.Start("xdg-open", "\"" + path + "\"");
            }
            else
            {
                Process.Start(path);
            }
        }

        /// <summary>
        /// Clears the sim's current Logger and resets both timers, so the next output draws at once
        /// and does not count as a burst.
        /// </summary>
        private static void clearOutput()
        {
            Logger logger = MainSim.Inst != null ? MainSim.Inst.Logger : null;
            logger?.Clear();
            _lastRefreshAt = -1f;
            _lastOutputChange = -100f;
        }

        /// <summary>
        /// Pins the button to the strip's right-middle edge, one 48-unit slot further left for each
        /// index, starting 26 in.
        /// </summary>
        private static void placeStripButton(RectTransform rect, int index)
        {
            rect.anchorMin = new Vector2(1f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(_buttonSize, _buttonSize);
            rect.anchoredPosition = new Vector2(-(26f + index * (_buttonSize + _buttonGap)), 0f);
        }

        // The minimum keeps a stray zero in the option from shrinking the bar to
        // nothing.
        private static float uiScale()
        {
            // Example: a value of 0 becomes 0.5, while 1.25 is used as is; 1 is passed as the
            // default value.
            return Mathf.Max(0.5f, OptionHolder.GetFloat("UI size", 1f));
        }

        /// <summary>
        /// A UI size change relayouts, with syncLayout reading the new scale through uiScale.
        /// </summary>
        private static void onOptionChanged(string option)
        {
            if (option == "UI size")
            {
                syncLayout();
            }
            if (option == "console font")
            {
                string selected = ModConfig.ConsoleFontName;
                // The header row in the list isn't a font the console can pick.
                if (selected == "--- System Fonts ---")
                {
                    // If setting the option calls back into this handler, the flag stops that
                    // nested call from reverting again; the nested call then finds a real font and
                    // applies it.
                    if (!_revertingFont)
                    {
                        _revertingFont = true;
                        OptionHolder.SetOption("console font", _appliedFont);
                        _revertingFont = false;
                    }
                    return;
                }

                // Records the accepted font as the new fallback, then swaps the text's font.
                _appliedFont = selected;
                if (_text != null && _text)
                {
                    _text.font = FontAssets.Get(ModConfig.ConsoleFontName);
                    // refreshText skips unchanged text, so the content is sized to the new font here.
                    Canvas.ForceUpdateCanvases();
                    _content.sizeDelta = new Vector2(0f, _text.preferredHeight + _textInsetY * 2f);
                    // Flags a redraw for the next Tick, although refreshText will skip it when the
                    // text is unchanged.
                    _dirty = true;
                }
            }
        }

        /// <summary>
        /// True only while the header-row revert is inside SetOption.
        /// </summary>
        private static bool _revertingFont;

        /// <summary>
        /// Builds a 16 by 16 white disc of radius 7, tested at pixel centres, with transparent
        /// pixels outside it. Example: pixel (0,0) gives 7.5 squared twice, which is 112.5 and
        /// above 49, so it is clear; pixel (8,8) is inside. At 16 pixels per unit the sprite is one
        /// unit, and the Image scales it to 10.
        /// </summary>
        private static Sprite dotSprite()
        {
            if (_dotSprite != null)
            {
                return _dotSprite;
            }

            Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[16 * 16];
            float radius = 8f - 1f;
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    float dx = x - 8f + 0.5f;
                    float dy = y - 8f + 0.5f;
                    pixels[y * 16 + x] = dx * dx + dy * dy <= radius * radius
                        ? new Color32(255, 255, 255, 255)
                        : default;
                }
            }
            texture.SetPixels32(pixels);
            // Uploads the pixels without mipmaps and marks the texture no longer readable.
            texture.Apply(false, true);
            return _dotSprite = Sprite.Create(texture, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 16);
        }

        /// <summary>
        /// Drops the UI references and the layout cache so ensure rebuilds and relayouts. Expanded
        /// state, height, preserve, unread, the logger subscription, the applied font and the dot
        /// sprite all carry over to the new bar.
        /// </summary>
        private static void reset()
        {
            _bar = null;
            _strip = null;
            _content = null;
            _handle = null;
            _unreadDot = null;
            _expandIcon = null;
            _bodyScroll = null;
            _field = null;
            _text = null;
            _stripTooltip = null;
            _expandTooltip = null;
            _preserveBox = null;
            _preserveCheck = null;
            _preserveLabel = null;
            _rootCanvas = null;
            _layoutCanvasWidth = -1f;
            _layoutCanvasHeight = -1f;
            _layoutScale = -1f;
            _layoutSidebarWidth = -1f;
            _dragStartPointer = Vector2.zero;
        }
    }
}
