/*
 * Tests the code window parts the plug-in adds: the hide button beside moved minimize and delete
 * buttons, a title label that renames the window, the hide option against saved per-window state,
 * and hidden windows being left out of pointer lookups and highlighting. Helpers find named
 * children of a window, and HideDefault and Retitle act as a player would, then run a frame before
 * anything is checked.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using TheEditorWasReplaced.Shared;
using TheEditorWasReplaced.Windows;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TheEditorWasReplaced.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Find returns null for a missing child, so a missing part fails later as a null reference
        /// in the caller.
        /// </summary>
        private static RectTransform Part(CodeWindow w, string name) => (RectTransform)w.transform.Find(name);

        private static Image Icon(CodeWindow w, string button) => Part(w, button).Find("Image").GetComponent<Image>();

        private static string Title(CodeWindow w) => Part(w, "TEWR_TitleLabel").GetComponent<TMP_Text>().text;

        private static TMP_InputField Edit(CodeWindow w) => Part(w, "TEWR_TitleEdit").GetComponent<TMP_InputField>();

        // The option as the settings menu sets it; the game then runs a frame.
        private static void HideDefault(bool on)
        {
            OptionHolder.SetOption("hide default file windows", on ? "enabled" : "disabled");
            EngineLoop.Run();
        }

        // A click on the title label, typing a name and leaving the field.
        private static void Retitle(CodeWindow w, string name)
        {
            Part(w, "TEWR_TitleLabel").GetComponent<Button>().onClick.Invoke();
            Edit(w).text = name;
            // Leaving the field commits the typed name; the frame that follows lets the rename
            // take effect.
            Edit(w).DeactivateInputField();
            EngineLoop.Run();
        }

        [Fact]
        public void PlayerShowsWindowsRenamesOneByItsTitleAndHidesIt()
        {
            CodeWindow main = Game.Window("main");
            // With the option off, every window in the workspace is shown.
            HideDefault(false);
            Assert.All(Game.Workspace.codeWindows.Values, w => Assert.True(w.gameObject.activeSelf));

            // Minimize and delete one slot left, the hide button in delete's old place.
            Assert.Equal(new Vector2(-134, -30), Part(main, "MinimizeButton").anchoredPosition);
            // The buttons sit 52 apart: -134, -82, -30.
            Assert.Equal(new Vector2(-82, -30), Part(main, "DeleteButton").anchoredPosition);
            Assert.Equal(new Vector2(-30, -30), Part(main, "TEWR_HideButton").anchoredPosition);
            Assert.Same(ModIcons.TrashSprite(32), Icon(main, "DeleteButton").sprite);
            Assert.Same(ModIcons.XMarkSprite(32), Icon(main, "TEWR_HideButton").sprite);
            // The game's own name field, though hidden, keeps a 60-character limit.
            Assert.Equal(60, Part(main, "FileNameText").GetComponent<TMP_InputField>().characterLimit);

            // Own title instead of the game's field; it edits the current name and follows a rename.
            Assert.False(Part(main, "FileNameText").gameObject.activeSelf);
            Assert.Equal("main", Title(main));
            Part(main, "TEWR_TitleLabel").GetComponent<Button>().onClick.Invoke();
            Assert.Equal("main", Edit(main).text);
            Edit(main).text = "renamed";
            Edit(main).DeactivateInputField();
            EngineLoop.Run();
            // A rename through the title moves the codeWindows key and the tracked entry to the
            // new name, and both still point at the same window object.
            Assert.Same(main, Game.Window("renamed"));
            Assert.Same(main, EditorWindows.FindTracked("renamed").CodeWindow);
            Assert.Equal("renamed", Title(main));
            Retitle(main, "main");
            Assert.Equal("main", Title(main));

            // The hide button hides the window and deletes nothing.
            Part(main, "TEWR_HideButton").GetComponent<Button>().onClick.Invoke();
            // Hiding only deactivates the window: it stays registered under its name and its file
            // stays on disk.
            Assert.False(main.gameObject.activeSelf);
            Assert.Same(main, Game.Window("main"));
            Assert.True(File.Exists(Path.Combine(Game.SaveDir, "main.py")));

            HideDefault(true);
            // Turning the option on hides every window, including ones the player showed.
            Assert.All(Game.Workspace.codeWindows.Values, w => Assert.False(w.gameObject.activeSelf));
        }

        [Fact]
        public void EmptyUnchangedOrTakenTitleRenamesNothing()
        {
            CodeWindow main = Game.Window("main"), util = Game.Window("lib.util");
            HideDefault(false);
            // Log lines are counted before the attempts so any rename would show up as a higher
            // count at the end.
            int renames = ManualLogSource.Lines.Count(l => l.Contains("Renamed tracked window"));
            // An empty title and the unchanged title are both ignored.
            Retitle(main, "");
            Retitle(main, "main");
            // The game refuses a name another window has.
            Retitle(util, "main");
            HideDefault(true);
            Assert.Same(main, Game.Window("main"));
            Assert.Equal("main", Title(main));
            Assert.Equal("lib.util", Title(util));
            Assert.Same(main, EditorWindows.FindTracked("main").CodeWindow);
            Assert.Same(util, EditorWindows.FindTracked("lib.util").CodeWindow);
            // An equal count proves none of the three attempts renamed a tracked window.
            Assert.Equal(renames, ManualLogSource.Lines.Count(l => l.Contains("Renamed tracked window")));
        }

        [Fact]
        public void SavedStateWinsOverTheHideOptionForItsOwnSaveOnly()
        {
            // The save file stores shown state under "_tewr" as name|flag pairs, 1 shown and 0
            // hidden, so a is shown and b hidden whatever the option says.
            string shown = Game.NewSave(("a.py", ""), ("b.py", ""), ("save.json", "{\"_tewr\":{\"shown\":\"a|1|b|0\"}}"));
            try
            {
                Game.Load(shown);
                Assert.True(Game.Window("a").gameObject.activeSelf);
                Assert.False(Game.Window("b").gameObject.activeSelf);
                // Another save with no states: its "a" is tracked anew and the option decides.
                Game.Load(Game.NewSave(("a.py", "")));
                // The new save's "a" is a different window, and tracking follows it rather than
                // keeping the old one.
                Assert.Same(Game.Window("a"), EditorWindows.FindTracked("a").CodeWindow);
                Assert.False(Game.Window("a").gameObject.activeSelf);
            }
            finally
            {
                // The shared save is loaded again even when an assertion fails.
                Game.Load(Game.SaveDir);
            }
        }

        [Fact]
        public void HiddenWindowIsNotUnderThePointerAndGetsNoHighlight()
        {
            CodeWindow last = Game.Workspace.codeWindows.Values.Last();
            var rect = (RectTransform)last.transform;
            // The screen point is the window's anchored position offset from (960, 540).
            Vector2 centre = new Vector2(960, 540) + rect.anchoredPosition;
            // Highlighter.calls counts calls that get through to the highlighter, so an unchanged
            // count means both calls for the hidden window were skipped.
            int calls = Highlighter.calls;
            HideDefault(true);
            Highlighter.GetWorldWordRect(0, 1, last, rect);
            Highlighter.GetWorldLineRect(0, last, rect);
            Assert.Null(Game.Workspace.GetOpenWindowByScreenPos(centre));
            Assert.Equal(calls, Highlighter.calls);

            HideDefault(false);
            Highlighter.GetWorldWordRect(0, 1, last, rect);
            Highlighter.GetWorldLineRect(0, last, rect);
            Assert.Same(last, Game.Workspace.GetOpenWindowByScreenPos(centre));
            // Once shown, each of the two calls reaches the highlighter, adding exactly 2.
            Assert.Equal(calls + 2, Highlighter.calls);
            HideDefault(true);
        }
    }
}
