using System;
using System.Collections.Generic;
using HarmonyLib;
using TheEditorWasReplaced.Api;
using TheEditorWasReplaced.Options;
using TMPro;
using UnityEngine;

namespace TheEditorWasReplaced.Editor;

// Makes the code editor indent with two spaces when the "code indent" option
// asks for it: tabs in the field are rewritten to two spaces, and the indent /
// unindent keys add or remove two spaces per line of the selection.

/// <summary>
/// Rewrites tab indentation in the code editor to two spaces.
/// </summary>
internal static class CodeIndentPatches
{
    /// <summary>
    /// null means recompute on the next call.
    /// </summary>
    private static bool? _twoSpace;
    private static bool _subscribed;

    internal static void Init()
    {
        // A second Init would otherwise subscribe the handler twice.
        if (_subscribed)
            return;

        _subscribed = true;
        OptionHolder.OnOptionChanged += onOptionChanged;
    }

    private static void onOptionChanged(string option)
    {
        if (option == "code indent")
            _twoSpace = null;
    }

    // Cached until "code indent" changes; the prefixes run on every edit.
    private static bool twoSpace()
    {
        // Only the exact two-space unit counts; "4 spaces" and "tab" leave the game's behaviour in
        // place.
        if (!_twoSpace.HasValue)
            _twoSpace = ModConfig.CodeIndentUnit == "  ";
        return _twoSpace.Value;
    }

    // Replaces every tab in the field with two spaces, keeping the caret after
    // the same character.
    public static bool UpdateTokensPrefix(CodeWindow __instance)
    {
        if (!twoSpace())
            return true;

        CodeInputField input = __instance.CodeInput;
        string text = input.text;
        if (!text.Contains("\t"))
            return true;

        // Clamp the caret to the text, then count the tabs before it so the
        // caret moves past the added spaces.
        string replaced = text.Replace("\t", "  ");
        int displayPosition = Mathf.Clamp(input.stringPosition, 0, text.Length);
        // Each tab before the caret adds one character. Example: "\tA\tB" with the caret at 3
        // gives before = 2, so the caret lands at 5 in "  A  B", still before B.
        int before = text.Substring(0, displayPosition).Split('\t').Length - 1;

        input.text = replaced;
        input.stringPosition = displayPosition + before;
        input.selectionStringFocusPosition = displayPosition + before;
        // The game's own UpdateTokens is skipped for this pass.
        return false;
    }

    // Handles the indent/unindent keys: a tab at the caret becomes two spaces,
    // shift-tab removes two leading spaces, and a multi-line selection is
    // indented or unindented line by line from the pre-edit text.
    public static bool OnCodeInsertedPrefix(CodeWindow __instance, string inserted)
    {
        if (!twoSpace())
            return true; // Not two-space indentation.

        bool tabPressed = OptionHolder.GetKeyCombination("indent selection").IsKeyPressed(true);
        bool shiftTabPressed = OptionHolder.GetKeyCombination("unindent selection").IsKeyPressed(true);
        if (!tabPressed && !shiftTabPressed)
            return true; // Not a valid manual indent.

        CodeInputField input = __instance.CodeInput;
        // If the reflected fields are unavailable, the pre-edit state reads as empty text and a
        // zero selection.
        string prevText = GameApi.PrevText?.GetValue(__instance) as string ?? "";
        int prevSelectionStart = (int)(GameApi.PrevSelectionStart?.GetValue(__instance) ?? 0);
        int prevSelectionEnd = (int)(GameApi.PrevSelectionEnd?.GetValue(__instance) ?? 0);
        int selectionStart = Mathf.Min(prevSelectionStart, prevSelectionEnd);
        int selectionEnd = Mathf.Max(prevSelectionStart, prevSelectionEnd);
        // True when a newline lies between the selection start and end, so the selection covers
        // more than one line.
        bool spans = prevText.IndexOf('\n', Math.Max(0, selectionStart)) != -1
            && prevText.IndexOf('\n', Math.Max(0, selectionStart)) < selectionEnd;

        // A tab inserted at the caret, not spanning lines: shift-tab removes it
        // together with two leading spaces of the line; tab turns it into two
        // spaces.
        if (inserted == "\t" && !spans)
        {
            int caret = Mathf.Clamp(input.stringPosition, 0, input.text.Length);
            string field = input.text;
            // Searching from caret - 2 skips the just-inserted tab. Example: in "ab\n\t" with the
            // caret at 4, the newline at 2 gives lineStart 3.
            int lineStart = field.LastIndexOf('\n', Math.Max(0, caret - 2)) + 1;
            if (shiftTabPressed)
            {
                // Shift-tab still inserted a tab. It is removed together with up to two leading
                // spaces.
                if (caret >= 1 && field[caret - 1] == '\t')
                {
                    string dedented = field.Remove(caret - 1, 1);
                    int before = dedented.LastIndexOf('\n', Math.Max(0, caret - 2)) + 1;
                    if (dedented.Length - before >= 2 && dedented[before] == ' ' && dedented[before + 1] == ' ')
                    {
                        input.text = dedented.Remove(before, 2);
                        // The caret moves back past the tab and the two spaces, but never before
                        // the line start.
                        input.stringPosition = Math.Max(before, caret - 3);
                        input.selectionStringFocusPosition = input.stringPosition;
                        return false;
                    }
                    input.text = dedented;
                    input.stringPosition = caret - 1;
                    input.selectionStringFocusPosition = input.stringPosition;
                    return false;
                }
                // No tab at the caret: only two leading spaces are removed.
                if (field.Length - lineStart >= 2 && field[lineStart] == ' ' && field[lineStart + 1] == ' ')
                {
                    input.text = field.Remove(lineStart, 2);
                    input.stringPosition = Math.Max(lineStart, caret - 2);
                    input.selectionStringFocusPosition = input.stringPosition;
                    return false;
                }
                // The game's handler is skipped even when the line has nothing to unindent.
                return false;
            }
            // Tab: the inserted tab becomes two spaces, and the caret moves one past its old
            // position because the line gained one character.
            if (caret >= 1 && field[caret - 1] == '\t')
            {
                input.text = field.Remove(caret - 1, 1).Insert(caret - 1, "  ");
                input.stringPosition = caret + 1;
                input.selectionStringFocusPosition = caret + 1;
                return false;
            }
        }

        // Without pre-edit text there is nothing to re-indent, so the game handles it.
        if (prevText.Length == 0)
            return true;

        var lines = new List<int>();
        bool backwards = prevText.Length > input.text.Length; // Selection going backwards
        if (backwards)
        {
            int j = selectionEnd - 1;
            // Walks back from the selection end, recording each newline inside the selection. It
            // stops at the first newline before the selection start, or at -1 at text start. Each
            // index i marks a line starting at i + 1.
            for (; j >= 0 && (j >= selectionStart || prevText[j] != '\n'); j--)
            {
                if (prevText[j] == '\n')
                    lines.Add(j);
            }
            lines.Add(j);
        }
        else
        {
            // Starting at stringPosition - 2 skips the inserted character and finds the start of
            // the caret's line.
            int j = input.stringPosition - 2;
            for (; j >= 0 && prevText[j] != '\n'; j--)
            { }
            lines.Add(j);
        }

        // Not a multiline selection.
        if (!(lines.Count > 1 || shiftTabPressed))
            return true;

        var indented = new System.Text.StringBuilder(prevText);
        int shift = 0;
        // Indices come in descending order, so edits at later positions don't move the ones still
        // to be processed.
        foreach (int i in lines)
        {
            if (shiftTabPressed)
            {
                // Only lines with two leading spaces change; others are left as they are.
                if (indented.Length > i + 2 && indented[i + 1] == ' ' && indented[i + 2] == ' ')
                {
                    indented.Remove(i + 1, 2);
                    shift += 2;
                }
            }
            else
            {
                indented.Insert(i + 1, "  ");
                shift += 2;
            }
        }

        input.text = indented.ToString();
        if (shiftTabPressed)
        {
            if (backwards)
            {
                input.stringPosition = selectionEnd - shift;
                input.selectionStringFocusPosition = selectionStart - shift;
            }
            else
            {
                input.stringPosition -= shift;
            }
        }
        else
        {
            input.stringPosition = selectionEnd + shift;
            input.selectionStringFocusPosition = selectionStart + 1; // Opposite of unindent behaviour for user's sanity
        }
        if (__instance.workspace.codeCompleter.IsOpen)
            __instance.workspace.codeCompleter.Close();
        // The rewritten text is retokenized here because returning false skips the game's own
        // handling.
        __instance.UpdateTokens();
        return false;
    }
}
