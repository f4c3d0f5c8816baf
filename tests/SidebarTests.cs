/*
 * Drives the sidebar file tree through the buttons, keys, options and drags a player would use,
 * then reads the visible rows back as one compact string to compare against. The helpers take the
 * active children of TEWR_Content in on-screen order and render each as its label plus the depth
 * recovered from its left offset. Every click or key press is followed by engine frames so the
 * panel can rebuild before an assertion reads it. Tests that change options or load other saves
 * end by loading Game.SaveDir again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TheEditorWasReplaced.Options;
using TheEditorWasReplaced.Shared;
using TheEditorWasReplaced.Sidebar;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace TheEditorWasReplaced.Tests
{
    public class SidebarTests
    {
        /// <summary>
        /// Makes a save with one top-level file, one file a folder down and one two folders down,
        /// so the tree holds lib (with more/deep and util) and main. It returns the directory so a
        /// test can add files to it on disk.
        /// </summary>
        static string Load3()
        {
            string dir = Game.NewSave(("main.py", "x = 1\n"), ("lib/util.py", "y = 2\n"), ("lib/more/deep.py", "z = 3\n"));
            Game.Load(dir);
            return dir;
        }

        /// <summary>
        /// Inactive children are left out, so only rows actually shown count. Sorting by the top
        /// edge, largest first, gives top-to-bottom order, because a higher row has a larger
        /// offsetMax.y.
        /// </summary>
        static RectTransform[] RowRects()
        {
            var content = Game.Find<RectTransform>("TEWR_Content");
            return Enumerable.Range(0, content.childCount).Select(i => (RectTransform)content.GetChild(i))
                .Where(r => r.gameObject.activeSelf).OrderByDescending(r => r.offsetMax.y).ToArray();
        }

        static string Label(RectTransform r) => r.Find("Label").GetComponent<TMP_Text>().text;

        // "+": a folder row; depth from the indent.
        static string Rows() => string.Join(" ", RowRects().Select(r => (r.name == "TEWR_DirRow" ? "+" : "")
            + Label(r) + "@" + Mathf.RoundToInt((r.offsetMin.x - 18.6f) / ModConfig.SidebarIndentWidth)));

        /// <summary>
        /// First throws when no visible row has the label, which fails the test at that point; with
        /// equal labels the topmost row wins.
        /// </summary>
        static RectTransform Row(string label) => RowRects().First(r => Label(r) == label);

        /// <summary>
        /// Invokes onClick directly rather than sending pointer events, then runs two frames before
        /// the caller looks at the result.
        /// </summary>
        static void Click(Component c) { c.GetComponent<Button>().onClick.Invoke(); EngineLoop.Run(2); }

        static void Click(string name) => Click(Game.Find<Button>(name));

        /// <summary>
        /// All keys are pressed before any frame runs, so LeftControl and K together act as a
        /// chord. Input is reset afterwards so no key stays held into later steps.
        /// </summary>
        static void Press(params KeyCode[] keys)
        {
            keys.ToList().ForEach(Input.PressKey);
            EngineLoop.Run(2);
            Input.Reset();
        }

        /// <summary>
        /// Reads the sprite on a row's run button; the tests compare it before and after a run to
        /// tell the idle icon from the running one.
        /// </summary>
        static Sprite Icon(string r) => Row(r).Find("Run/Icon").GetComponent<Image>().sprite;

        [Fact]
        public void PlayerUsesTheFileTreeItsRowsAndTopButtons()
        {
            MainSim sim = Game.Sim;
            string save = Load3();
            // At first only top-level entries show and the folder is collapsed, so lib and main
            // both sit at depth 0.
            Assert.Equal("+lib@0 main@0", Rows());
            Click(Row("lib"));
            // Clicking a folder row opens it; its children show one level deeper, while "more"
            // stays collapsed and hides deep.
            Assert.Equal("+lib@0 +more@1 util@1 main@0", Rows());
            Click("TEWR_CollapseAll");
            Assert.Equal("+lib@0 main@0", Rows());
            Click("TEWR_ExpandAll");
            // Expand all also opens nested folders, so deep appears at depth 2 under more.
            Assert.Equal("+lib@0 +more@1 deep@2 util@1 main@0", Rows());

            // Window keys join folders with dots, so lib/more/deep.py is the window
            // "lib.more.deep".
            GameObject deep = Game.Window("lib.more.deep").gameObject;
            // The row colour is taken while the window is hidden; after the click the window is
            // active and the row colour differs.
            Color hidden = Row("deep").GetComponent<Image>().color;
            Click(Row("deep"));
            Assert.True(deep.activeSelf);
            Assert.NotEqual(hidden, Row("deep").GetComponent<Image>().color);

            Sprite idle = Icon("main");
            // The same Run button starts execution and, clicked again, stops it; the icon changes
            // while running and returns to the very same sprite.
            Click(Row("main").Find("Run"));
            Assert.True(sim.IsExecuting());
            Assert.NotEqual(idle, Icon("main"));
            Click(Row("main").Find("Run"));
            Assert.False(sim.IsExecuting());
            Assert.Equal(idle, Icon("main"));

            Click("TEWR_CloseAll");
            // Close all only deactivates windows; they stay in codeWindows.
            Assert.All(Game.Workspace.codeWindows.Values, w => Assert.False(w.gameObject.activeSelf));
            var before = Game.Workspace.codeWindows.Keys.ToList();
            Click("TEWR_CreateFile");
            // Single fails unless create added exactly one key, which then shows as a top-level
            // row.
            string added = Game.Workspace.codeWindows.Keys.Except(before).Single();
            Assert.Contains(added + "@0", Rows());

            // A file written straight to disk shows up only after refresh, with its text loaded
            // into a new window; after expanding, it is listed after deep under the existing more
            // folder.
            File.WriteAllText(Path.Combine(save, "lib/more/new2.py"), "w = 4\n");
            Click("TEWR_Refresh");
            Assert.Equal("w = 4\n", Game.Window("lib.more.new2").CodeInput.text);
            Click("TEWR_ExpandAll");
            Assert.Contains("deep@2 new2@2", Rows());

            // Sets the three options together: "enabled" with "tab" for the checks, "disabled"
            // with "2 spaces" to put them back.
            void Options(string on, string indent)
            {
                OptionHolder.SetOption("show file paths", on);
                OptionHolder.SetOption("sidebar indent", indent);
                OptionHolder.SetOption("show delete buttons", on);
            }
            Options("enabled", "tab");
            EngineLoop.Run();
            // With file paths shown, rows are labelled by full key, and each level here adds 40,
            // so deep at depth 2 starts at 18.6 + 2 × 40 = 98.6.
            Assert.Equal(18.6f + 2 * 40f, Row("lib.more.deep").offsetMin.x, 3);
            // The row's Delete button removes both the window and its row.
            Click(Row("lib.util").Find("Delete"));
            Assert.DoesNotContain("lib.util", Game.Workspace.codeWindows.Keys);
            Assert.DoesNotContain("lib.util@", Rows());
            Options("disabled", "2 spaces");
            Game.Load(Game.SaveDir);

            // A window opened in another workspace on the same canvas, then one in the first
            // again, leaves one sidebar.
            Assert.Equal(1, Game.StartApart(Game.NewFolder(), Game.NewSave(("main.py", "")), () =>
            {
                Workspace first = MainSim.Inst.workspace;
                GameScene.Child(first.transform.parent, "Workspace2", Vector2.zero, Vector2.one).gameObject
                    .AddComponent<Workspace>().OpenCodeWindow("other");
                EngineLoop.Run(2);
                first.OpenCodeWindow("main");
                EngineLoop.Run(2);
                // FindObjectsOfTypeAll also returns inactive objects, so a hidden second sidebar
                // would still be counted.
                return Resources.FindObjectsOfTypeAll<RectTransform>().Count(r => r.name == "TEWR_Sidebar");
            }));
        }

        [Fact]
        public void TreeNestsAFileThatBecomesAFolderAndKeepsDuplicateAndOddKeys()
        {
            // "x" is both a file and the prefix of x.y and x.x, it appears twice, and the last
            // three keys hold empty segments.
            var keys = new[] { "x.y", "x", "x", "x.x", "a..b", ".h", "m." };
            var dirs = new List<string>();
            // Every folder key is collected and marked expanded so FlattenVisible lists every row.
            // The expanded set lives on SidebarPanel, so it is saved first and restored
            // afterwards.
            SidebarTree.CollectDirectories(SidebarTree.BuildTree(keys), dirs);
            var expanded = SidebarPanel.ExpandedDirsSnapshot().ToList();
            SidebarPanel.SetExpandedDirs(dirs);
            var rows = new List<SidebarTree.RowInfo>();
            SidebarTree.FlattenVisible(SidebarTree.BuildTree(keys), 0, rows);
            SidebarPanel.SetExpandedDirs(expanded);
            // The file x nests inside folder x beside x.x and x.y, the two "x" keys give one row,
            // ".h" sits under a folder with an empty key, and "a..b" sits two levels under a then
            // "a.".
            Assert.Equal("+/0 .h/1 +a/0 +a./1 a..b/2 +m/0 m./1 +x/0 x/1 x.x/1 x.y/1",
                string.Join(" ", rows.Select(r => (r.IsDir ? "+" : "") + r.Key + "/" + r.Depth)));
        }

        [Fact]
        public void SearchFiltersAndTheHotkeyAndMenuKeyTakeTheirTurns()
        {
            MainSim sim = Game.Sim;
            Load3();
            var search = Game.Find<TMP_InputField>("TEWR_Search");
            // The field may already be showing, and the toggle would hide it again, so it is
            // clicked only when hidden.
            if (!search.gameObject.activeSelf)
                Click("TEWR_SearchToggle");
            // "L" matches lib.util and lib.more.deep but not main, so matching ignores case;
            // filtered rows are flat, at depth 0 with full keys.
            search.text = "L";
            EngineLoop.Run();
            Assert.Equal("lib.more.deep@0 lib.util@0", Rows());
            search.text = "zzz";
            EngineLoop.Run();
            Assert.Empty(RowRects());

            // While the search holds text, Escape clears it and restores the tree without opening
            // the game menu.
            Press(KeyCode.Escape);
            Assert.False(sim.menu.gameObject.activeSelf);
            Assert.Equal("", search.text);
            Assert.Equal("+lib@0 main@0", Rows());

            Click("TEWR_SearchToggle");
            Assert.False(search.gameObject.activeSelf);
            // Ctrl+K brings back the hidden field and gives it focus.
            Press(KeyCode.LeftControl, KeyCode.K);
            Assert.True(search.gameObject.activeSelf && search.isFocused);
            // With the search empty the first Escape hides the field; only the second one reaches
            // the game, which opens the menu and hides the sidebar panel.
            Press(KeyCode.Escape);
            Assert.False(sim.menu.gameObject.activeSelf || search.gameObject.activeSelf);
            Press(KeyCode.Escape);
            Assert.True(sim.menu.gameObject.activeSelf);
            Assert.False(SidebarPanel.Panel.gameObject.activeSelf);
            sim.menu.Close();
            // After the menu closes, the search toggle shows the panel again along with the field.
            Click("TEWR_SearchToggle");
            Assert.True(SidebarPanel.Panel.gameObject.activeSelf && search.gameObject.activeSelf);
            Game.Load(Game.SaveDir);
        }

        [Fact]
        public void DragClampsTheWidthUiSizeScalesItAndTheWheelSkipsThePanels()
        {
            float scroll = Game.Workspace.scrollOffset;
            RectTransform panel = SidebarPanel.Panel;
            // Half the parent's width is the widest the panel may get.
            float half = ((RectTransform)panel.parent).rect.width / 2;
            var handle = Game.Find<TewrResizeHandle>("TEWR_SidebarResizeHandle");
            // Calls the handle's drag callbacks directly; only the x change between start and
            // current position sets the width.
            void Drag(float from, float to)
            {
                handle.OnBeginDrag(new PointerEventData(null) { position = new Vector2(from, 500) });
                handle.OnDrag(new PointerEventData(null) { position = new Vector2(to, 500) });
            }
            // A drag far past the right edge stops at half the parent width.
            Drag(panel.rect.width, 5000);
            Assert.Equal(half, panel.rect.width);
            // UI size 1.5 scales the panel by 1.5 and cuts its rect width to half / 1.5, so its
            // on-screen width stays at half.
            OptionHolder.SetOption("UI size", 1.5f);
            EngineLoop.Run();
            Assert.Equal(1.5f, panel.localScale.x);
            Assert.Equal(half / 1.5f, panel.rect.width, 3);
            OptionHolder.SetOption("UI size", 1f);
            // A drag far to the left stops at SidebarPanel.MinWidth.
            Drag(500, -5000);
            Assert.Equal(SidebarPanel.MinWidth, panel.rect.width);

            foreach (var at in new[] { new Vector2(100, 500), new Vector2(1500, 10), new Vector2(1500, 800) })
            {
                Input.mousePosition = at;
                Input.mouseScrollDelta = new Vector2(0, 1);
                EngineLoop.Run();
            }
            Input.Reset();
            // Three wheel ticks but only one step of scrolling: exactly one of the three pointer
            // positions reaches the workspace, the others fall on the panels.
            Assert.Equal(scroll + 1, Game.Workspace.scrollOffset);
        }
    }
}
