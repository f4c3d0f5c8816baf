using System;
using TheEditorWasReplaced.Core;
using TheEditorWasReplaced.Options;
using UnityEngine;

namespace TheEditorWasReplaced.Editor;

// Swaps the editor's text to the font picked in the "editor font" option.
// Picking the "--- System Fonts ---" separator row restores the previous choice.

/// <summary>
/// Applies the chosen editor font to text that uses the game's editor font.
/// </summary>
internal static class EditorFont
{
    /// <summary>
    /// Only TextMeshPro components whose font asset name starts with this, or that this option
    /// swapped before, are swapped.
    /// </summary>
    private const string _gameFontPrefix = "FiraCode";

    /// <summary>
    /// The font in use, loaded or chosen; picking the separator row resets the option to it.
    /// </summary>
    private static string _appliedFont = _gameFontPrefix;
    private static TMPro.TMP_FontAsset _swappedFont;
    private static bool _revertingFont = false;
    private static bool _subscribed = false;

    public static void Init()
    {
        if (_subscribed)
            return;

        _subscribed = true;
        OptionHolder.OnOptionChanged += OnOptionChanged;
    }

    private static void OnOptionChanged(string option) {
        if (option != "editor font")
            return;

        string selectedFont = ModConfig.EditorFontName;
        if (selectedFont == "--- System Fonts ---") {
            // Guards against re-entry if SetOption raises OnOptionChanged again for this option.
            if (!_revertingFont) {
                _revertingFont = true;
                OptionHolder.SetOption("editor font", _appliedFont); // The separator row isn't a font.
                _revertingFont = false;
            }
            return;
        }

        Apply();
    }

    public static void Apply() {
        // A font that can't be resolved leaves all text unchanged.
        TMPro.TMP_FontAsset font = TheEditorWasReplaced.Shared.FontAssets.Get(ModConfig.EditorFontName);
        if (font == null)
            return;
        _appliedFont = ModConfig.EditorFontName;

        int changed = 0;
        // FindObjectsOfTypeAll also returns inactive objects, so hidden editor windows are swapped
        // as well.
        foreach (TMPro.TextMeshProUGUI text in Resources.FindObjectsOfTypeAll<TMPro.TextMeshProUGUI>()) {
            if (text.font == null)
                continue;
            if (!text.font.name.StartsWith(_gameFontPrefix) && text.font != _swappedFont)
                continue; // Only text in the game's editor font, or in this option's last font, is swapped.
            if (IsModUi(text.transform))
                continue; // The mod's own UI keeps its font.

            text.font = font;
            changed++;
        }
        _swappedFont = font;

        Plugin.Logger.LogInfo($"EditorFont: swapped {changed} text components to '{font.name}'.");
    }

    // All mod UI nests under one of our named roots, so an ancestor walk decides without per-path listing.

    private static bool IsModUi(Transform transform) {
        while (transform != null) {
            // Any ancestor with this prefix exempts the text.
            if (transform.name.StartsWith("TEWR_"))
                return true;
            transform = transform.parent;
        }
        return false;
    }
}
