/*
 * Checks that the docs window's home page carries the mod's link exactly once, right after the
 * first known anchor line, and that a page without such an anchor is left unchanged. It also
 * checks that the linked page is the markdown embedded in the plugin assembly, and that every
 * sprite icon it names resolves through a fallback of the host's default sprite asset. Both tests
 * swap the DocLoader.pages entry for the home page and show it through DocsWindow. Afterwards they
 * restore the entry and the window's active state, so the game's own page survives each run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using TheEditorWasReplaced.Core;
using TMPro;
using Xunit;

namespace TheEditorWasReplaced.Tests
{
    public class DocsTests
    {
        private const string Home = "docs/home.md";
        private const string Link = "[The Editor Was Replaced](docs/tewr.md)";

        /// <summary>
        /// Counts occurrences as the number of split pieces minus one. For example, "aXbXc" split
        /// on "X" gives three pieces, so the count is two.
        /// </summary>
        private static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

        /// <summary>Shows the given home page (or the game's own when null) twice in the docs window; returns the last text.</summary>
        private static string ShowHomeTwice(string page)
        {
            DocsWindow window = Game.Find<DocsWindow>("DocsWindow");
            string own = DocLoader.pages[Home];
            bool active = window.gameObject.activeSelf;
            // The game's page and the window's active state are read before the swap, so the
            // finally block can put both back even when showing throws.
            try
            {
                DocLoader.pages[Home] = page ?? own;
                // The same page is loaded a second time by LoadDoc, so a link that was added on
                // every load would make the count checks fail.
                DocsWindow.OpenAndGoTo(Home);
                window.LoadDoc(Home);
                return window.shownText;
            }
            finally
            {
                DocLoader.pages[Home] = own;
                window.gameObject.SetActive(active);
            }
        }

        [Fact]
        public void HomeLinksTheModPageWhichServesItsMarkdownWithEveryIconRegistered()
        {
            // Only the getter's effect is wanted here, and the value is discarded.
            _ = Game.Sim;
            string home = ShowHomeTwice(null);
            Assert.Equal(1, Count(home, Link));
            Assert.Contains("[External Editor](docs/external_editor.md)\n" + Link, home);

            DocsWindow window = Game.Find<DocsWindow>("DocsWindow");
            bool active = window.gameObject.activeSelf;
            DocsWindow.OpenAndGoTo("docs/tewr.md");
            // Opening the page may change whether the window is active, so the state read before
            // is put back right away.
            window.gameObject.SetActive(active);
            using (var reader = new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream("TheEditorWasReplaced.assets.tewr.md")))
                Assert.Equal(reader.ReadToEnd(), window.shownText);

            TMP_SpriteAsset host = TMP_Settings.defaultSpriteAsset;
            var names = Regex.Matches(window.shownText, "<sprite name=\"([^\"]+)\">").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
            Assert.Equal(12, names.Count);
            foreach (string name in names)
            {
                TMP_SpriteAsset found = TMP_SpriteAsset.SearchForSpriteByHashCode(host, TMP_TextUtilities.GetHashCode(name), true, out int index);
                // Each name must resolve to a fallback asset rather than the host asset itself,
                // and index must point at the character with exactly that name.
                Assert.True(found != null && found != host, name);
                Assert.Equal(name, found.spriteCharacterTable[index].name);
            }
            // Single throws unless exactly one fallback asset is registered on the host.
            TMP_SpriteAsset icons = host.fallbackSpriteAssets.Single();
            Assert.Equal((768, 1024), (icons.spriteSheet.width, icons.spriteSheet.height));
            Assert.Same(icons.spriteSheet, icons.material.mainTexture);
        }

        [Fact]
        public void HomeLinkIsAddedOnceAfterTheFirstKnownAnchorAndNeverToAPageWithoutOne()
        {
            _ = Game.Sim;
            string linked = "# Home\n" + Link + "\n[Getting Started](docs/getting_started.md)\n";
            Assert.Equal(linked, ShowHomeTwice(linked));

            string twice = "[Getting Started](docs/getting_started.md)\nA\n[Getting Started](docs/getting_started.md)\n";
            string shown = ShowHomeTwice(twice);
            Assert.Equal(1, Count(shown, Link));
            // The link goes directly after the first anchor line, and the second anchor gets none.
            Assert.StartsWith("[Getting Started](docs/getting_started.md)\n" + Link + "\nA", shown);

            string bare = "# Home\nNo links here.\n";
            int before = ManualLogSource.Lines.Count(l => l.Contains("Docs home page has no known link"));
            Assert.Equal(bare, ShowHomeTwice(bare));
            Assert.Equal(bare, ShowHomeTwice(bare));
            // Across both calls the warning is logged exactly once, counted against the lines that
            // were already logged before.
            Assert.Equal(1, ManualLogSource.Lines.Count(l => l.Contains("Docs home page has no known link")) - before);
        }
    }
}
