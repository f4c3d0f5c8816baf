using UnityEngine;
using UnityEngine.UI;
using TheEditorWasReplaced.Shared;

namespace TheEditorWasReplaced.Sidebar
{
    /// <summary>
    /// The sidebar's search field: its creation, show/hide, hotkey focus, and the
    /// reveal-consumed latch. Hiding it is cosmetic only — `_lastQuery` persists,
    /// so the filter keeps applying while the field is hidden.
    /// </summary>
    internal static class SidebarSearch
    {
        /// <summary>
        /// The field starts visible, and Reset does not restore this flag or the hotkey latch.
        /// </summary>
        private static bool _searchVisible = true;
        private static TMPro.TMP_InputField _search;
        private static RectTransform _searchRect;
        /// <summary>The last search query seen, updated as it changes.</summary>
        private static string _lastQuery;

        /// <summary>
        /// True when the hotkey revealed the field. One-shot — cleared by
        /// ConsumeSearchReveal, ToggleSearch, or hiding the field.
        /// </summary>
        private static bool _searchRevealedByHotkey;
        /// <summary>Whether the search field is currently revealed (distinct from its query text).</summary>
        internal static bool SearchVisible => _searchVisible;
        /// <summary>Whether the list is currently filtered by a non-empty query (hidden field included).</summary>
        internal static bool HasSearchText => !string.IsNullOrEmpty(_lastQuery);

        // ========== Query ==========
        internal static string Query()
        {
            // Returns empty before the field exists or after Unity destroyed it, matching the null
            // check with the object's truth test.
            return (_search != null && _search) ? _search.text : string.Empty;
        }

        // ========== Field construction ==========
        /// <summary>
        /// Builds the search field box and its wiring, starting with an empty query.
        /// </summary>
        internal static void CreateSearchField()
        {
            var rect = new GameObject("TEWR_Search", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _searchRect = rect;
            rect.SetParent(SidebarPanel._panel, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // These starting offsets are replaced by applySearchLayout whenever visibility is set
            // with a live panel.
            rect.offsetMin = new Vector2(SidebarPanel.Margin, -183.6f);
            rect.offsetMax = new Vector2(-SidebarPanel.Margin, -123.6f);
            rect.GetComponent<Image>().color = new Color(0.15f, 0.17f, 0.20f);

            _search = rect.gameObject.AddComponent<TMPro.TMP_InputField>();
            _search.textComponent = UiFactory.CreateTmpText(rect, "Value", 24f, new Color(0.92f, 0.93f, 0.95f), TMPro.TextAlignmentOptions.MidlineLeft);
            _search.textComponent.rectTransform.offsetMin = new Vector2(14f, 6f);
            _search.textComponent.rectTransform.offsetMax = new Vector2(-14f, -6f);

            var placeholder = UiFactory.CreateTmpText(rect, "Placeholder", 24f, new Color(0.45f, 0.48f, 0.53f), TMPro.TextAlignmentOptions.MidlineLeft);
            placeholder.rectTransform.offsetMin = new Vector2(14f, 6f);
            placeholder.rectTransform.offsetMax = new Vector2(-14f, -6f);
            placeholder.text = "Search files...";
            _search.placeholder = placeholder;
            _search.targetGraphic = rect.GetComponent<Image>();

            _search.onValueChanged.AddListener(value =>
            {
                // Ignore the clear that Escape causes so the tracked query survives.
                if (string.IsNullOrEmpty(value) && Input.GetKeyDown(KeyCode.Escape))
                {
                    return;
                }
                // _lastQuery can differ from Query(): after Escape empties the field, the text is
                // blank but this keeps the old query, and HasSearchText still reports it.
                _lastQuery = value;
            });

            _search.text = "";
        }

        // ========== Focus and hotkeys ==========

        /// <summary>Reveals (if needed) and focuses the search field; the sidebar-open hotkey calls this.</summary>
        internal static void FocusSearch()
        {
            if (_search == null || !_search)
            {
                return;
            }
            if (!_searchVisible)
            {
                SetSearchVisible(true);
                // Set only when the hotkey is what made the field visible; focusing an already
                // visible field leaves the latch untouched.
                _searchRevealedByHotkey = true;
            }
            // Select alone does not start editing; ActivateInputField gives the field the caret so
            // typing goes straight in.
            _search.Select();
            _search.ActivateInputField();
        }

        /// <summary>
        /// Returns true (and clears itself) once after the hotkey revealed the field.
        /// </summary>
        internal static bool ConsumeSearchReveal()
        {
            if (!_searchRevealedByHotkey)
            {
                return false;
            }
            _searchRevealedByHotkey = false;
            return true;
        }

        /// <summary>Toggles the search field, clearing the one-shot hotkey flag.</summary>
        internal static void ToggleSearch()
        {
            _searchRevealedByHotkey = false;
            SetSearchVisible(!_searchVisible);
        }

        // ========== Show/hide ==========

        /// <summary>
        /// Shows or hides the search field. Hiding is COSMETIC ONLY: _lastQuery
        /// keeps its value, so the filter keeps applying invisibly.
        /// </summary>
        internal static void SetSearchVisible(bool visible)
        {
            // The flag is stored before the panel check, so applySearchLayout uses it once a panel
            // exists.
            _searchVisible = visible;
            if (!visible)
            {
                // Hiding cancels a pending hotkey reveal, so ConsumeSearchReveal returns false
                // afterwards.
                _searchRevealedByHotkey = false;
            }
            if (SidebarPanel._panel == null || !SidebarPanel._panel || _searchRect == null)
            {
                return;
            }
            _searchRect.gameObject.SetActive(visible);
            applySearchLayout();
        }

        /// <summary>Clears the query and the field's text, and leaves the field.</summary>
        internal static void ClearSearch()
        {
            // Cleared even when the field is gone, so the filter stops applying either way.
            _lastQuery = "";
            if (_search == null || !_search)
            {
                return;
            }
            _search.text = "";
            _search.DeactivateInputField();
        }

        /// <summary>Drops the field references and the stored query.</summary>
        internal static void Reset()
        {
            _search = null;
            _searchRect = null;
            _lastQuery = "";
        }

        // ========== Layout ==========

        /// <summary>
        /// The search field sits below the top-button row when shown (otherwise the
        /// rows butt against the bottom of the top buttons). Both the viewport and the
        /// scrollbar track pin to its bottom edge so neither overlaps it.
        /// </summary>
        private static void applySearchLayout()
        {
            if (SidebarPanel._viewportRect == null || _searchRect == null)
            {
                return;
            }
            _searchRect.gameObject.SetActive(_searchVisible);
            // The field spans 192.6 to 252.6 from the top. When shown, the list starts at 192.6 +
            // 69 = 261.6, which is 60 of field height plus a 9 gap. When hidden, the list starts
            // at 192.6.
            float gap = _searchVisible ? SidebarPanel.SearchHeight + SidebarPanel.ButtonRowGap : 0f;
            float searchTop = 192.6f;
            _searchRect.offsetMin = new Vector2(SidebarPanel.Margin, -(searchTop + SidebarPanel.SearchHeight));
            _searchRect.offsetMax = new Vector2(-SidebarPanel.Margin, -searchTop);
            float viewportTop = searchTop + gap;
            SidebarPanel._viewportRect.offsetMax = new Vector2(
                SidebarPanel._viewportRect.offsetMax.x,
                -viewportTop);
            // The scrollbar track is optional; when present its top follows the viewport's.
            if (SidebarPanel._trackRect != null)
            {
                SidebarPanel._trackRect.offsetMax = new Vector2(
                    SidebarPanel._trackRect.offsetMax.x,
                    -viewportTop);
            }
        }
    }
}
