/*
 * Checks how saving and loading map code windows to files and keep the sidebar and output-bar
 * layout in the save. Window keys with dots are stored as nested paths, so lib.util becomes
 * lib/util.py, and nested files load back under dotted keys. A file watcher opens, updates and
 * closes windows as files change on disk. A _tewr section in save.json holds search visibility,
 * expanded folders, shown windows and panel sizes. Each test runs inside InSave on a fresh save
 * directory, and Until drives frames while it waits for watcher events.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TheEditorWasReplaced.Output;
using TheEditorWasReplaced.Shared;
using TheEditorWasReplaced.Sidebar;
using TheEditorWasReplaced.Windows;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace TheEditorWasReplaced.Tests
{
    public class SaveTests
    {
        /// <summary>Loads a new save holding the files, runs the test, then puts the shared state back.</summary>
        private static void InSave(Action<string> test, params (string path, string text)[] files)
        {
            _ = Game.Sim;
            // The layout values are captured first because loading a save applies its own section,
            // and the tests' clicks and drags change them.
            bool search = SidebarSearch.SearchVisible, bar = OutputBar.Expanded, preserve = OutputBar.Preserve;
            float width = SidebarPanel.Width, height = OutputBar.Height;
            string dir = Game.NewSave(files);
            try
            {
                Game.Load(dir);
                test(dir);
            }
            finally
            {
                // The default save is loaded before the captured values are reapplied, so those
                // values win over whatever the load applies.
                Game.Load(Game.SaveDir);
                SidebarSearch.SetSearchVisible(search);
                OutputBar.SetExpanded(bar);
                OutputBar.SetPreserve(preserve);
                SidebarPanel.SetWidth(width);
                OutputBar.SetHeight(height);
            }
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so only rows active in the hierarchy
        /// with the matching Label text count; First throws when no row matches.
        /// </summary>
        private static Button Row(string name, string label) => Resources.FindObjectsOfTypeAll<Button>().First(b =>
            b.name == name && b.gameObject.activeInHierarchy && b.transform.Find("Label").GetComponent<TMP_Text>().text == label);

        private static void Click(string name) => Game.Find<Button>(name).onClick.Invoke();

        private static void Drag(string handle, Vector2 from, Vector2 by)
        {
            TewrResizeHandle h = Game.Find<TewrResizeHandle>(handle);
            h.OnBeginDrag(new PointerEventData(null) { position = from });
            // The handle moves by the given offset, so +120 in x widens the sidebar by 120 and +40
            // in y raises the bar by 40.
            h.OnDrag(new PointerEventData(null) { position = from + by });
        }

        private static bool Exists(string dir, string path) => File.Exists(Path.Combine(dir, path));

        private static string Json(string dir) => File.ReadAllText(Path.Combine(dir, "save.json"));

        /// <summary>Runs frames until the condition holds (the watcher's events come off the main thread).</summary>
        private static bool Until(Func<bool> done, int tries = 100)
        {
            // Each try sleeps 50 ms and runs the engine loop so queued watcher events are handled.
            // The default 100 tries wait about five seconds, and the condition is checked once
            // more after the last try.
            for (int i = 0; i < tries && !done(); i++)
            {
                Thread.Sleep(50);
                EngineLoop.Run();
            }
            return done();
        }

        [Fact]
        public void SavingMovesDottedKeysIntoSubfoldersAndDeletesStaleNestedFiles() => InSave(dir =>
        {
            Game.Window("lib.util").CodeInput.text = "u = 2\n";
            Click("TEWR_CreateFile");
            Game.Window("new_file").RenameCodeWindow("lib.more.deep");
            Game.Window("lib.more.deep").CodeInput.text = "d = 1\n";
            File.WriteAllText(Path.Combine(dir, "extra.py"), "top\n");
            File.WriteAllText(Path.Combine(dir, "lib/__builtins__.py"), "b = 1\n");
            // Saving writes lib.util over the older lib/util.py and lib.more.deep to
            // lib/more/deep.py, so no flat dotted file names are left.
            Saver.Save(Game.Sim);

            Assert.Equal("u = 2\n", File.ReadAllText(Path.Combine(dir, "lib/util.py")));
            Assert.Equal("d = 1\n", File.ReadAllText(Path.Combine(dir, "lib/more/deep.py")));
            Assert.True(Exists(dir, "main.py"));
            Assert.False(Exists(dir, "lib.util.py") || Exists(dir, "lib.more.deep.py"));
            // The file created on disk opens; the save's own moves and replacing of an older copy
            // open no second windows and close none.
            Assert.True(Until(() => Game.Workspace.codeWindows.ContainsKey("lib.__builtins__")));
            // The condition never holds, so this only runs ten more frames, giving any stray open
            // or close time to show before the keys are checked.
            Until(() => false, 10);
            Assert.Equal(new[] { "lib.__builtins__", "lib.more.deep", "lib.util", "main" },
                Game.Workspace.codeWindows.Keys.OrderBy(k => k));

            foreach (string key in new[] { "lib.more.deep", "lib.__builtins__" })
                Game.Window(key).transform.Find("DeleteButton").GetComponent<Button>().onClick.Invoke();
            Saver.Save(Game.Sim);
            // After the two windows are deleted, the save removes lib/more/deep.py, while the
            // assertion expects lib/util.py, lib/__builtins__.py and extra.py to remain.
            Assert.False(Exists(dir, "lib/more/deep.py"));
            Assert.True(Exists(dir, "lib/util.py") && Exists(dir, "lib/__builtins__.py") && Exists(dir, "extra.py"));
        }, ("main.py", "m = 1\n"), ("lib/util.py", "old\n"));

        [Fact]
        public void NestedFilesOpenAsWindowsOnLoadAndOnRefresh() => InSave(dir =>
        {
            // A nested file in the save loads under its dotted key.
            Assert.Equal("d = 1\n", Game.Window("lib.more.deep").CodeInput.text);
            File.WriteAllText(Path.Combine(dir, "lib/added.py"), "a = 1\n");
            Click("TEWR_Refresh");
            Assert.Equal("a = 1\n", Game.Window("lib.added").CodeInput.text);
            // A file picked up by refresh is also tracked by EditorWindows, not only opened.
            Assert.NotNull(EditorWindows.FindTracked("lib.added"));
        }, ("main.py", "m = 1\n"), ("lib/more/deep.py", "d = 1\n"));

        [Fact]
        public void NestedFilesEditedCreatedOrDeletedOnDiskUpdateOpenOrCloseTheirWindows() => InSave(dir =>
        {
            File.WriteAllText(Path.Combine(dir, "lib/util.py"), "u = 5\n");
            File.WriteAllText(Path.Combine(dir, "lib/brand_new.py"), "n = 1\n");
            File.Delete(Path.Combine(dir, "lib/gone.py"));
            // Each change arrives through the watcher, so every check waits with Until.
            Assert.True(Until(() => Game.Window("lib.util").CodeInput.text == "u = 5\n"));
            Assert.True(Until(() => !Game.Workspace.codeWindows.ContainsKey("lib.gone")));
            Assert.True(Until(() => Game.Workspace.codeWindows.ContainsKey("lib.brand_new")));
            // The untouched main window keeps its text.
            Assert.Equal("m = 1\n", Game.Window("main").CodeInput.text);
            // The save keeps the new file.
            Saver.Save(Game.Sim);
            Assert.Equal("n = 1\n", File.ReadAllText(Path.Combine(dir, "lib/brand_new.py")));
        }, ("main.py", "m = 1\n"), ("lib/util.py", "u = 1\n"), ("lib/gone.py", "g = 1\n"));

        [Fact]
        public void SidebarStateIsWrittenToTheSaveAndRestoredOnTheNextLoad() => InSave(dir =>
        {
            bool other = !EditorWindows.IsShown("other");
            // Clicking the file row flips the shown state of other, so the variable other holds
            // the value the save should record.
            Row("TEWR_FileRow", "other").onClick.Invoke();
            Row("TEWR_DirRow", "lib").onClick.Invoke();
            if (SidebarSearch.SearchVisible)
                Click("TEWR_SearchToggle");
            float width = SidebarPanel.Width + 120f, height = OutputBar.Height + 40f;
            Drag("TEWR_SidebarResizeHandle", new Vector2(400f, 500f), new Vector2(120f, 0f));
            Drag("TEWR_OutputResizeHandle", new Vector2(1000f, 300f), new Vector2(0f, 40f));
            Saver.Save(Game.Sim);
            // After the layout changes, the save holds a _tewr section.
            Assert.Contains("\"_tewr\":{", Json(dir));

            // Every value is moved away from what was saved, so the load below must restore each
            // one.
            EditorWindows.ApplyShown("other", !other);
            SidebarPanel.SetExpandedDirs(new string[0]);
            SidebarSearch.SetSearchVisible(true);
            SidebarPanel.SetWidth(SidebarPanel.DefaultWidth);
            OutputBar.SetHeight(height - 100f);
            Game.Load(dir);

            Assert.Equal(other, EditorWindows.IsShown("other"));
            Assert.True(SidebarPanel.IsExpanded("lib"));
            Assert.False(SidebarSearch.SearchVisible);
            Assert.Equal(width, SidebarPanel.Width);
            Assert.Equal(height, OutputBar.Height);
        }, ("main.py", "m = 1\n"), ("other.py", "o = 1\n"), ("lib/util.py", "u = 1\n"));

        [Fact]
        public void SavingReplacesTheSectionInPlaceOrInsertsItFirst() => InSave(dir =>
        {
            Saver.Save(Game.Sim);
            string json = Json(dir);
            Assert.StartsWith("{\"a\":{\"b\":1},\"_tewr\":{\"shown\":\"c$0|", json);
            Assert.EndsWith("},\"z\":2}", json);
            // The existing section is replaced where it stood, between a and z, and appears only
            // once; the shown value begins with the file name c$0 as it stands.
            Assert.Single(Regex.Matches(json, "_tewr"));

            string plain = Game.NewSave(("save.json", "{\"version\":1}"));
            Game.Load(plain);
            Saver.Save(Game.Sim);
            // A save.json without the section gets one inserted as its first key, ahead of
            // version.
            Assert.Matches("^\\{\"_tewr\":\\{[^}]*\\},\"version\":1\\}$", Json(plain));
        }, ("save.json", "{\"a\":{\"b\":1},\"_tewr\":{\"search\":\"0\"},\"z\":2}"), ("c$0.py", "c = 1\n"));

        [Fact]
        public void LoadingKeepsDefaultsForAbsentKeysAndCurrentValuesForUnparsableOnes() => InSave(dir =>
        {
            SidebarPanel.SetWidth(480f);
            OutputBar.SetHeight(200f);
            SidebarSearch.SetSearchVisible(false);
            OutputBar.SetPreserve(true);
            // This save has no search or preserve keys, holds unparsable barh and sidebarw values,
            // and collapses the bar.
            Game.Load(dir);
            // "" and "tall" don't parse, so the width and height set above stay.
            Assert.Equal(480f, SidebarPanel.Width);
            Assert.Equal(200f, OutputBar.Height);
            // Absent keys take their defaults: search shown and preserve off.
            Assert.True(SidebarSearch.SearchVisible);
            Assert.False(OutputBar.Preserve);
            Assert.False(OutputBar.Expanded);
            Assert.True(SidebarPanel.IsExpanded("lib"));
            // main is listed twice, and the assertion expects it shown, as in the later pair.
            Assert.True(EditorWindows.IsShown("main"));

            // A save without the section leaves the folders collapsed.
            Game.Load(Game.NewSave(("main.py", "m = 1\n"), ("lib/util.py", "u = 1\n")));
            Assert.False(SidebarPanel.IsExpanded("lib"));
        }, ("save.json", "{\"_tewr\":{\"shown\":\"main|0|main|1\",\"expandedDirs\":\"lib\",\"bar\":\"0\",\"barh\":\"tall\",\"sidebarw\":\"\"}}"),
           ("main.py", "m = 1\n"), ("lib/util.py", "u = 1\n"));
    }
}
