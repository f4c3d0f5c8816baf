using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TheEditorWasReplaced.Api;
using TheEditorWasReplaced.Core;
using TheEditorWasReplaced.Output;
using TheEditorWasReplaced.Windows;
using UnityEngine;

namespace TheEditorWasReplaced.Sidebar
{
    /// <summary>
    /// Saves the sidebar's state - which windows are open, the bottom output bar's
    /// expanded/preserve state and height, the sidebar width, and the file-browser's
    /// expanded folders and search-row visibility - into the save game JSON as a
    /// top-level "_tewr" section, and restores it when a save is loaded.
    /// </summary>
    internal static class StatePersistence
    {
        /// <summary>The top-level key of this mod's section in the save JSON.</summary>
        private const string SectionKey = "_tewr";

        /// <summary>
        /// Field names double as the JSON keys JsonUtility writes and the load regexes search for,
        /// so renaming one drops that value from saves already written. Every field is a string so
        /// each regex can capture a quoted value.
        /// </summary>
        [Serializable]
        private class StateData
        {
            /// <summary>name|1 or name|0 pairs, joined by '|'.</summary>
            public string shown;
            /// <summary>file-tree paths whose folders are expanded, joined by '|'.</summary>
            public string expandedDirs;
            /// <summary>The file-browser search row: "1" open, "0" closed; absent means open.</summary>
            public string search;
            /// <summary>The output bar's expanded state: "1" expanded, "0" collapsed.</summary>
            public string bar;
            /// <summary>The output bar's height, in screen px.</summary>
            public string barh;
            /// <summary>The sidebar panel's width in screen px; absent means default width.</summary>
            public string sidebarw;
            /// <summary>"1" = the output bar is set to preserve.</summary>
            public string preserve;
        }

        /// <summary>Reads this mod's section from the current save JSON and applies it;
        /// a missing section or key leaves the defaults.</summary>
        public static void ApplyLoadedState()
        {
            // Reset first: a start without a save (or without our section) leaves defaults.
            EditorWindows.SetLoadedShown(null);
            SidebarPanel.SetExpandedDirs(Enumerable.Empty<string>());

            var json = GameApi.GetCurrentSaveGameJson?.Invoke(null, Array.Empty<object>()) as string;
            if (string.IsNullOrEmpty(json))
                return;
            // Regex over the JSON text: our section is written on a single line as
            // "_tewr":{"shown":"...","expandedDirs":"...",...}. Absent section or absent
            // key means defaults.
            var shown = Regex.Match(json, @"""_tewr"":\{[^}]*""shown"":""([^""]*)""");
            // Each key is matched on its own, so key order inside the section does not matter.
            // "[^}]*" only lets the match run up to the section's first closing brace.
            var dirs = Regex.Match(json, @"""_tewr"":\{[^}]*""expandedDirs"":""([^""]*)""");
            var search = Regex.Match(json, @"""_tewr"":\{[^}]*""search"":""([^""]*)""");
            var bar = Regex.Match(json, @"""_tewr"":\{[^}]*""bar"":""([^""]*)""");
            var barh = Regex.Match(json, @"""_tewr"":\{[^}]*""barh"":""([^""]*)""");
            var sidebarw = Regex.Match(json, @"""_tewr"":\{[^}]*""sidebarw"":""([^""]*)""");
            var preserve = Regex.Match(json, @"""_tewr"":\{[^}]*""preserve"":""([^""]*)""");
            // With no key found at all, only the window and folder resets above are applied.
            if (!shown.Success && !dirs.Success && !search.Success && !bar.Success
                && !barh.Success && !sidebarw.Success && !preserve.Success)
                return;

            SidebarPanel.SetExpandedDirs(unpack(dirs.Success ? dirs.Groups[1].Value : ""));
            // An absent key or any value other than "0" means visible, and the bar does the same.
            // Preserve, below, is on only for exactly "1".
            SidebarSearch.SetSearchVisible(!search.Success || search.Groups[1].Value != "0");
            OutputBar.SetExpanded(!bar.Success || bar.Groups[1].Value != "0");
            // A value that does not parse leaves the current height untouched. The width below
            // works the same way.
            if (barh.Success
                && float.TryParse(barh.Groups[1].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var h))
                OutputBar.SetHeight(h);
            if (sidebarw.Success
                && float.TryParse(sidebarw.Groups[1].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var w))
                SidebarPanel.SetWidth(w);
            OutputBar.SetPreserve(preserve.Success && preserve.Groups[1].Value == "1");

            var savedShown = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var shownParts = unpack(shown.Success ? shown.Groups[1].Value : "");
            // The entries are read as name/flag pairs, and a trailing odd entry is ignored. For
            // example, "a|1|b|0" gives a open and b closed. Names compare case-insensitively, so a
            // later duplicate wins.
            for (var i = 0; i + 1 < shownParts.Length; i += 2)
                savedShown[shownParts[i]] = shownParts[i + 1] == "1";
            EditorWindows.SetLoadedShown(savedShown);
            // Windows that exist by now are restored immediately, in sorted order.
            foreach (var name in EditorWindows.SortedKeys())
                if (savedShown.TryGetValue(name, out var open))
                    EditorWindows.ApplyShown(name, open);
            Plugin.Logger.LogInfo($"Loaded sidebar state ({savedShown.Count} window states).");
        }

        /// <summary>Save time: sets the top-level "_tewr" key of the save JSON to the
        /// current state, adding it when absent.</summary>
        public static string InjectInto(string json)
        {
            // Anything that is not a JSON object is returned unchanged.
            if (string.IsNullOrEmpty(json) || json[0] != '{')
                return json;
            var data = new StateData
            {
                shown = pack(EditorWindows.ShownSnapshot()
                    .Select(p => $"{p.Key}|{(p.Value ? "1" : "0")}")),
                expandedDirs = pack(SidebarPanel.ExpandedDirsSnapshot()),
                search = SidebarSearch.SearchVisible ? "1" : "0",
                bar = OutputBar.Expanded ? "1" : "0",
                barh = Mathf.RoundToInt(OutputBar.Height).ToString(CultureInfo.InvariantCulture),
                sidebarw = Mathf.RoundToInt(SidebarPanel.Width).ToString(CultureInfo.InvariantCulture),
                preserve = OutputBar.Preserve ? "1" : "0",
            };
            // Single line, matching the load regexes.
            var section = $"\"{SectionKey}\":" + JsonUtility.ToJson(data);
            // The evaluator lambda keeps '$' sequences in the section from being read as
            // substitution patterns. When the section is absent, inserting at index 1 places it
            // right after the opening brace.
            return json.Contains($"\"{SectionKey}\":")
                ? Regex.Replace(json, @"""" + SectionKey + @""":\{[^}]*\}", m => section)
                : json.Insert(1, section + ",");
        }

        // Values are joined with '|'.
        private static string pack(IEnumerable<string> values) => string.Join("|", values);

        /// <summary>
        /// An empty input yields one empty-string element, not an empty array.
        /// </summary>
        private static string[] unpack(string packed) => packed.Split('|');

        /// <summary>Save hook, before the write: rewrites the JSON to carry the state.</summary>
        public static void WriteSaveGamePrefix(ref string json)
        {
            // Assigning through ref is what replaces the JSON the save hook goes on to write.
            json = InjectInto(json);
        }
    }
}
