/*
 * Checks the mod's options. It covers their place and templates in the game's option list, font
 * dropdowns built from a scan of installed fonts, loading of options.txt, the link between code
 * indent and the game's tabs-to-spaces setting, and swapping editor fonts on game text. A module
 * initializer fills the scanned font folder with built sfnt files before any test starts the game.
 * Restoring snapshots the options dictionary, every text's font and main's visibility, and puts
 * them back after each test that changes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using Xunit;
using static OptionHolder;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declaring the attribute here lets the compiler accept [ModuleInitializer] on the method
    /// below, which then runs once when the test module loads.
    /// </summary>
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace TheEditorWasReplaced.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The header row that separates bundled fonts from installed ones in the font dropdowns.
        /// </summary>
        const string Sep = "--- System Fonts ---";

        // Before any test starts the game (and its one font scan): a Windows platform whose font
        // folder (%windir%/Fonts) is a temp folder holding the font files below.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void PointFontScanAtTempFolder()
        {
            string windir = Game.NewFolder(), fonts = Path.Combine(windir, "Fonts");
            Directory.CreateDirectory(Path.Combine(fonts, "sub"));
            void Write(string name, byte[] bytes) => File.WriteAllBytes(Path.Combine(fonts, name), bytes);
            // Each file tests one rule of the scan. b.ttf is proportional; sub/mac.otf sits in a
            // subfolder with platform 1 names; dupe.ttf repeats a bundled name in lower case;
            // nopost and noname each lack a table; cut.ttf is cut to 60 bytes.
            Write("a.ttf", Face("Zeta Mono"));
            Write("UPPER.TTF", Face("Upper Mono"));
            Write("b.ttf", Face("Plain Sans", pitch: 0));
            Write("sub/mac.otf", Face("Mac Mono", platform: 1));
            Write("dupe.ttf", Face("jetbrains mono"));
            Write("nopost.ttf", Face("No Post Mono", tags: "name"));
            Write("noname.ttf", Face("No Name Mono", tags: "post"));
            Write("cut.ttf", Face("Cut Mono").Take(60).ToArray());
            // A collection: header, two face offsets, then the faces (table offsets are absolute).
            byte[] first = Face("Coll Sans", pitch: 0, at: 20);
            // The collection header is five 4-byte fields, 20 bytes, so the first face starts at
            // 20 and the second at 20 plus the first's length.
            Write("pair.ttc", Concat(A("ttcf"), U32(0x10000), U32(2), U32(20), U32(20 + first.Length),
                first, Face("Coll Mono", at: 20 + first.Length)));
            Environment.SetEnvironmentVariable("windir", windir);
            Application.platform = RuntimePlatform.WindowsPlayer;
        }

        static byte[] A(string s) => Encoding.ASCII.GetBytes(s);
        /// <summary>
        /// U16 and U32 write big-endian, high byte first.
        /// </summary>
        static byte[] U16(int v) => new[] { (byte)(v >> 8), (byte)v };
        static byte[] U32(int v) => Concat(U16(v >> 16), U16(v));
        static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        // One sfnt face at file offset `at`: offset table, table directory, then the tables named.
        static byte[] Face(string family, int pitch = 1, int platform = 3, string tags = "post name", int at = 0)
        {
            // Platform 1 names are single-byte ASCII, and other platforms get UTF-16 big-endian.
            byte[] text = (platform == 1 ? Encoding.ASCII : Encoding.BigEndianUnicode).GetBytes(family);
            // The post table is 32 bytes with the pitch value at byte 12. The name table has one
            // record, nameID 1, whose string starts at 18, past the 6-byte header and the 12-byte
            // record.
            var data = new Dictionary<string, byte[]>
            {
                ["post"] = Concat(new byte[12], U32(pitch), new byte[16]),
                ["name"] = Concat(U16(0), U16(1), U16(18), U16(platform), U16(platform == 1 ? 0 : 1), U16(0), U16(1),
                    U16(text.Length), U16(0), text),
            };
            string[] names = tags.Split(' ');
            byte[] dir = Concat(U32(0x10000), U16(names.Length), new byte[6]), body = new byte[0];
            foreach (string tag in names)
            {
                // The directory header is 12 bytes and each entry 16. With two tables at offset 0,
                // the first table starts at 12 + 32 = 44 and the second at 44 plus the first's
                // length.
                dir = Concat(dir, A(tag), U32(0), U32(at + 12 + 16 * names.Length + body.Length), U32(data[tag].Length));
                body = Concat(body, data[tag]);
            }
            return Concat(dir, body);
        }

        [Fact]
        public void SettingsListHoldsTheModOptionsAfterTheGamesOnTheirTemplates()
        {
            _ = Game.Sim;
            OptionSO[] own = Resources.LoadAll<OptionSO>("Options/");
            List<OptionSO> all = GetAllOptions().ToList();
            // The game's own options come first, in load order, and the mod's follow in this
            // order, all in the game options category.
            Assert.Equal(own, all.Take(own.Length));
            Assert.Equal(new[] { "hide default file windows", "focus sidebar search", "toggle output bar", "output scrollback",
                "console font", "editor font", "sidebar indent", "show file paths", "show delete buttons", "code indent" },
                all.Skip(own.Length).Select(o => o.optionName));
            Assert.All(all.Skip(own.Length), o => Assert.Equal(Options.GameOptions.Category, o.category));
            OptionUI Ui(string n) => all.First(o => o.optionName == n).optionUI;
            // Each mod option reuses the UI template of the game option paired with it.
            foreach (var (game, mod) in new[] { ("file watcher", "code indent"), ("menu", "toggle output bar"),
                ("UI size", "output scrollback"), ("language", "editor font") })
                Assert.Same(Ui(game), Ui(mod));
            // Init again (as a start retried after a failure runs it) lists each option once.
            Options.GameOptions.Init();
            // A second Init lists the same names, so none is added twice.
            Assert.Equal(all.Select(o => o.optionName), GetAllOptions().Select(o => o.optionName));
        }

        [Fact]
        public void FontDropdownsListBundledFontsThenTheInstalledMonospacedFamilies()
        {
            _ = Game.Sim;
            // Only the console and editor font dropdowns end in " font". Both list the bundled
            // fonts, then the separator, then the installed monospaced families in name order.
            // Upper-case extensions and subfolders are scanned, and the collection gives only its
            // monospaced face.
            var fonts = GetAllOptions().OfType<DropdownOptionSO>().Where(o => o.optionName.EndsWith(" font"));
            // Proportional, no post/name table, truncated and bundled-name files are left out.
            Assert.All(fonts, o => Assert.Equal(new[] { "FiraCode", "JetBrains Mono", "Cascadia Mono", "IBM Plex Mono",
                "Noto Mono", Sep, "Coll Mono", "Mac Mono", "Upper Mono", "Zeta Mono" }, o.options));
            Assert.Equal(2, fonts.Count());
        }

        // Runs `body`, then puts back the options, every text's font and main's visibility.
        static void Restoring(Action body)
        {
            _ = Game.Sim;
            // A copy, so writes during the test don't reach the snapshot.
            var saved = new Dictionary<string, object>(options);
            var fonts = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().ToDictionary(t => t, t => t.font);
            bool shown = Windows.EditorWindows.IsShown("main");
            try { body(); }
            finally
            {
                // Setting the editor font through SetOption runs the swap back first; the
                // dictionary is then replaced wholesale, so the saved values win over anything
                // SetOption stored.
                SetOption("editor font", saved.TryGetValue("editor font", out var f) ? f : "FiraCode");
                options.Clear();
                foreach (var kv in saved) options[kv.Key] = kv.Value;
                foreach (var kv in fonts) kv.Key.font = kv.Value;
                Windows.EditorWindows.ApplyShown("main", shown);
                // Removes the file LoadOptionsFile writes, so later tests and starts don't read
                // it.
                File.Delete(Application.persistentDataPath + "/options.txt");
            }
        }

        static void LoadOptionsFile(params string[] lines)
        {
            // The lines are joined with \r\n, so the reader must cope with CRLF endings.
            File.WriteAllText(Application.persistentDataPath + "/options.txt", string.Join("\r\n", lines));
            LoadOptions();
        }

        [Fact]
        public void LoadOptionsSeedsDefaultsReadsTheModKeysAndResetsUnlistedFonts() => Restoring(() =>
        {
            options.Remove("sidebar indent");
            options["show file paths"] = "enabled";
            LoadOptionsFile("output scrollback = 250", "output scrollback = lots", "console font = Zeta Mono", "editor font = Menlo");
            // The removed key is reseeded with its default, and a key already held keeps its
            // value.
            Assert.Equal("2 spaces", options["sidebar indent"]);
            Assert.Equal("enabled", options["show file paths"]);
            // The later unparsable line leaves 250, stored as a float.
            Assert.Equal(250f, options["output scrollback"]);
            Assert.Equal("Zeta Mono", options["console font"]);
            // The installed font is kept, but Menlo is not among the choices and falls back to
            // FiraCode.
            Assert.Equal("FiraCode", options["editor font"]);
            LoadOptionsFile("console font = " + Sep);
            // The separator stored as a font also resets to FiraCode.
            Assert.Equal("FiraCode", options["console font"]);
        });

        [Fact]
        public void CodeIndentSetsTheGamesTabsToSpaces() => Restoring(() =>
        {
            SetOption("code indent", "tab");
            Assert.Equal("disabled", GetString("tabs to spaces", null));
            SetOption("code indent", "4 spaces");
            Assert.Equal("enabled", GetString("tabs to spaces", null));
        });

        [Fact]
        public void EditorFontSwapsTheGamesEditorTextHiddenToo() => Restoring(() =>
        {
            Windows.EditorWindows.TryHide("main");
            var texts = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Where(t => t.font).ToList();
            // A text belongs to the mod when it or any ancestor has a name starting with TEWR_.
            bool Mod(Transform t) => t && (t.name.StartsWith("TEWR_") || Mod(t.parent));
            var own = texts.Where(t => Mod(t.transform) && t.font.name.StartsWith("FiraCode")).ToList();
            Assert.NotEmpty(own);
            SetOption("editor font", "Zeta Mono");
            var swapped = texts.Where(t => t.font.name == "Zeta Mono").ToList();
            // The hidden main window's code text is swapped too, and the log line counts the
            // swapped texts.
            Assert.Contains(Game.Window("main").CodeInput.textComponent, swapped);
            Assert.Contains(ManualLogSource.Lines, l => l.EndsWith($"swapped {swapped.Count} text components to 'Zeta Mono'."));
            Assert.All(own, t => Assert.StartsWith("FiraCode", t.font.name));
            // The mod's own texts keep FiraCode, and no game text is left on it.
            Assert.DoesNotContain(texts, t => !Mod(t.transform) && t.font.name.StartsWith("FiraCode"));
            // A second choice swaps the texts the first one swapped.
            SetOption("editor font", "Cascadia Mono");
            Assert.All(swapped, t => Assert.Equal("Cascadia Mono", t.font.name));
            Assert.All(own, t => Assert.StartsWith("FiraCode", t.font.name));
            SetOption("editor font", Sep);
            // Choosing the separator leaves the previous choice in place.
            Assert.Equal("Cascadia Mono", GetString("editor font", null));

            // After a start with fonts from options.txt, the separator puts back those fonts.
            string data = Game.NewFolder();
            File.WriteAllText(data + "/options.txt", "editor font = Zeta Mono\nconsole font = Zeta Mono\n");
            // The result joins both names, so both must read Zeta Mono after the separator is
            // chosen.
            Assert.Equal("Zeta Mono|Zeta Mono", Game.StartApart(data, Game.NewSave(("main.py", "")), () =>
            {
                SetOption("editor font", Sep);
                SetOption("console font", Sep);
                return GetString("editor font", null) + "|" + GetString("console font", null);
            }));
        });

        [Fact]
        public void BundledFontIsWrittenToTheDataFolderAndAMissingFontFallsBack() => Restoring(() =>
        {
            TMP_Text code = Game.Window("main").CodeInput.textComponent;
            TMP_FontAsset fira = code.font;
            SetOption("editor font", "JetBrains Mono");
            Assert.Equal("JetBrains Mono", code.font.name);
            string file = Application.persistentDataPath + "/TheEditorWasReplaced/fonts/JetBrainsMonoNL-Regular.ttf";
            // The font file written to the data folder has the same length as the embedded
            // resource.
            Assert.Equal(typeof(Core.Plugin).Assembly.GetManifestResourceStream(
                "TheEditorWasReplaced.assets.fonts.JetBrainsMonoNL-Regular.ttf").Length, new FileInfo(file).Length);
            // Resetting the font first lets the next assertion show that the missing font changes
            // nothing.
            code.font = fira;
            SetOption("editor font", "No Such Mono");
            Assert.Same(fira, code.font);
            // The fallback is logged.
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("'No Such Mono' not found; falling back to FiraCode"));
        });
    }
}
