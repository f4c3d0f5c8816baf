/*
 * Drives the code window with simulated typing and selection. It checks how tabs turn into spaces
 * and indent selections under the "code indent" option, how the lexer keeps dotted import names as
 * single identifiers, how a run binds nested modules, and what the completer offers after a
 * from-import. Type holds keys down only while the text changes, and Select records a selection as
 * the state the next edit is judged against. WithWindow gives each block a window of its own.
 * Option changes and save loads are put back in finally blocks because both are global to the
 * game.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheEditorWasReplaced.Tests
{
    public class EditorTests
    {
        // The player types: the caret lands (within the old text) and the field's text changes
        // while the keys are down.
        private static void Type(CodeWindow w, string text, int caret, params KeyCode[] keys)
        {
            foreach (KeyCode key in keys)
                Input.PressKey(key);
            // The caret is set before the text, so the edit is measured against the old text.
            w.CodeInput.stringPosition = caret;
            w.CodeInput.text = text;
            // Releases every key, so the next call starts with none held.
            Input.Reset();
        }

        // The player selects from anchor to focus before the next edit.
        private static void Select(CodeWindow w, int anchor, int focus)
        {
            w.CodeInput.stringPosition = anchor;
            w.CodeInput.selectionStringFocusPosition = focus;
            // Called after both ends are set, so the recorded state holds this selection when the
            // next Type compares against it.
            w.RecordPreEditState();
        }

        // A fresh empty window for the duration of a test.
        private static void WithWindow(Action<CodeWindow> body)
        {
            CodeWindow w = Game.Workspace.OpenCodeWindow("tewr_editor_test");
            // The finally removes the window even when an assertion throws, so the fixed name is
            // free for the next block.
            try { body(w); }
            finally { Game.Workspace.RemoveWindow(w); }
        }

        /// <summary>
        /// Renders each token as type:value@startIndex and escapes newlines, so the whole list
        /// compares as one line.
        /// </summary>
        private static string Tokens(CodeWindow w) =>
            string.Join(" ", w.tokens.ToList().Select(t => t.type + ":" + t.value.Replace("\n", "\\n") + "@" + t.startIndex));

        [Fact]
        public void TwoSpaceIndentTurnsTabsIntoSpacesAndIndentsSelections()
        {
            WithWindow(w =>
            {
                Type(w, "ab\ncd", 0);
                // The tab at index 3 becomes two spaces and the text grows by one, so the caret
                // moves from 4 to 5.
                Type(w, "ab\n\tcd", 4, KeyCode.Tab);
                Assert.Equal("ab\n  cd", w.CodeInput.text);
                Assert.Equal(5, w.CodeInput.stringPosition);

                Type(w, "a\nb\nc", 0);
                Select(w, 0, 5);
                Game.Workspace.codeCompleter.Open();
                // Indenting the 0..5 selection puts two spaces before each of the three lines, so
                // 5 characters become 11. It also closes the completer opened above, and the
                // tokens are re-lexed with shifted starts.
                Type(w, "\t", 1, KeyCode.Tab);
                Assert.Equal("  a\n  b\n  c", w.CodeInput.text);
                Assert.False(Game.Workspace.codeCompleter.IsOpen);
                Assert.Equal("Identifier:a@2 NewLine:\\n@3 Identifier:b@6 NewLine:\\n@7 Identifier:c@10", Tokens(w));

                Select(w, 0, 11);
                // Shift+Tab over the whole 11-character text strips the two spaces from every
                // line.
                Type(w, "\t", 1, KeyCode.LeftShift, KeyCode.Tab);
                Assert.Equal("a\nb\nc", w.CodeInput.text);

                Type(w, "  xy", 0);
                // The typed tab and the two leading spaces both go, so the caret falls back by
                // three, from 4 to 1.
                Type(w, "  x\ty", 4, KeyCode.LeftShift, KeyCode.Tab);
                Assert.Equal("xy", w.CodeInput.text);
                Assert.Equal(1, w.CodeInput.stringPosition);
            });
        }

        [Fact]
        public void IndentBranchesBackwardsSelectionNoPreEditTextAndOtherUnits()
        {
            WithWindow(w =>
            {
                // A selection made from its end back to its start indents every line.
                Type(w, "a\nb\nc", 0);
                Select(w, 5, 0);
                Type(w, "\t", 1, KeyCode.Tab);
                Assert.Equal("  a\n  b\n  c", w.CodeInput.text);
                // The anchor at 5 moves to the new end, 11.
                Assert.Equal((11, 1), (w.CodeInput.stringPosition, w.CodeInput.selectionStringFocusPosition));

                // Unindent leaves a line without two leading spaces as it is.
                Type(w, "  a\n b\nc", 0);
                Select(w, 8, 0);
                Type(w, "\t", 1, KeyCode.LeftShift, KeyCode.Tab);
                Assert.Equal("a\n b\nc", w.CodeInput.text);
            });
            WithWindow(w =>
            {
                // No pre-edit text: the game handles the paste, and its tab still becomes spaces.
                Type(w, "\tx", 0, KeyCode.LeftShift, KeyCode.Tab);
                Assert.Equal("  x", w.CodeInput.text);
            });
            // The unit is saved and put back because the option outlives this test.
            string unit = OptionHolder.GetString("code indent", "2 spaces");
            try
            {
                OptionHolder.SetOption("code indent", "4 spaces");
                WithWindow(w =>
                {
                    Type(w, "ab", 0);
                    Type(w, "\tab", 1, KeyCode.Tab);
                    // Under the 4-space unit, the assertion expects the typed tab to stay a tab.
                    Assert.Equal("\tab", w.CodeInput.text);
                });
            }
            finally { OptionHolder.SetOption("code indent", unit); }
        }

        [Fact]
        public void DottedImportsLexAsOneNameAndBindNestedModules()
        {
            WithWindow(w =>
            {
                Type(w, "import a.b.c", 0);
                // Inside an import, a.b.c is one Identifier; at 115, x.y outside the import stays
                // three tokens.
                Assert.Equal("Import:import@0 Identifier:a.b.c@7", Tokens(w));
                Type(w, "import a.b, c\nx.y", 0);
                Assert.Equal("Import:import@0 Identifier:a.b@7 Operator:,@10 Identifier:c@12 NewLine:\\n@13 "
                    + "Identifier:x@14 Operator:.@15 Identifier:y@16", Tokens(w));
                // A run that is not name-dot-name passes through unchanged.
                Type(w, "from a..b import c", 0);
                Assert.Equal("From:from@0 Identifier:a@5 Operator:.@6 Operator:.@7 Identifier:b@8 Import:import@10 Identifier:c@17", Tokens(w));
            });

            // The finally reloads the default save, so later tests don't start in this one.
            Game.Load(Game.NewSave(("run.py", "import a.b.c\n"), ("a/b/c.py", "v = 3\n")));
            try
            {
                CodeWindow run = Game.Window("run");
                run.PressExecuteOrStop();
                run.PressExecuteOrStop();
                var a = Interpreter.LastScope.Get("a") as PyModule;
                var c = (a?.GetAttribute("b") as PyModule)?.GetAttribute("c") as PyModule;
                // The run binds a as a module whose attribute b holds module c, and v inside c
                // reads 3.
                Assert.Equal("3", (c?.GetAttribute("v") as PyValue)?.text);

                // An existing name is not rebound.
                Type(run, "a = 1\nimport a.b.c\n", 0);
                run.PressExecuteOrStop();
                run.PressExecuteOrStop();
                Assert.Equal("1", (Interpreter.LastScope.Get("a") as PyValue)?.text);
                // Since a already holds 1, the module is bound only under its full dotted name.
                Assert.IsType<PyModule>(Interpreter.LastScope.Get("a.b.c"));
            }
            finally { Game.Load(Game.SaveDir); }
        }

        [Fact]
        public void FromImportCompletesTheModulesNames()
        {
            WithWindow(w =>
            {
                string text = "from lib.util import ";
                Type(w, text, 0);
                w.CodeInput.stringPosition = text.Length;
                Assert.Equal(new[] { "helper" }, w.GetWordList());
                // After the import keyword of a from-statement, the position no longer counts as
                // an import statement, while after a plain import it does.
                Assert.False(CodeWindow.IsImportStatement(text + "he", text.Length + 2));
                Assert.True(CodeWindow.IsImportStatement("import lib", 10));

                text = "from nomod import ";
                Type(w, text, 0);
                w.CodeInput.stringPosition = text.Length;
                // An unknown module gives no names, and the assertion expects the ordinary word
                // list instead.
                Assert.Equal(new[] { "nomod", "import", "from", "def" }, w.GetWordList());
            });
        }
    }
}
