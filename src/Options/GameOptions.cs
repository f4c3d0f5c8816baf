/*
 * Builds the mod's option objects and exposes them through All for the game's option list. Each
 * option reuses the UI of an existing game option loaded from Resources "Options/". The "file
 * watcher" option supplies the cycle UI and "menu" supplies the key-bind UI. The first slider UI
 * and the first dropdown UI found supply those kinds. An option whose template is missing is left
 * out, and a missing cycle or key template registers nothing at all. Once registration succeeds, a
 * change handler keeps the game's "tabs to spaces" option following "code indent" and trims the
 * output log when "output scrollback" changes.
 */
using System.Collections.Generic;
using System.Linq;
using TheEditorWasReplaced.Core;
using TheEditorWasReplaced.Output;
using UnityEngine;

namespace TheEditorWasReplaced.Options;

// The mod's settings, registered in the game's settings menu under their own
// category. The option UIs are borrowed from the game's own option assets.
// Defaults live next to each other here and in `ModConfig`, so a change
// touching one should touch the other.
//
// Tunables to change:
//   output scrollback    option        slider option (10 to 5000 lines)
//   sidebar indent       option        cycle option ("2 spaces", "4 spaces", "tab")
//   code indent          option        cycle option ("2 spaces", "4 spaces", "tab"); kept in sync with the game's "tabs to spaces" option
//   focus sidebar search keybind       `OptionHolder.GetKeyCombination("focus sidebar search")`
//   toggle output bar    keybind       `OptionHolder.GetKeyCombination("toggle output bar")`

/// <summary>
/// The options our mod sidebar, menu, and panel UIs use.
/// </summary>
internal static class GameOptions
{
    /// <summary>
    /// The newline is part of the category string itself, so every option must use this constant
    /// rather than a retyped label.
    /// </summary>
    public const string Category = "The Editor\nWas Replaced";

    /// <summary>
    /// This is the live list, not a copy. It stays empty until Init gets past the template check,
    /// and OptionsPatches tests for that before adding anything.
    /// </summary>
    internal static List<OptionSO> All => _options;

    /// <summary>
    /// Can run more than once. Each run rebuilds the options from the freshly loaded game assets.
    /// </summary>
    internal static void Init()
    {
        // A repeated call starts the list and the change handler afresh rather than adding to them.
        _options.Clear();
        // Removing the handler before adding it again at the end keeps a single subscription
        // however often Init runs. Removing a handler that isn't attached does nothing.
        OptionHolder.OnOptionChanged -= onOptionChanged;
        OptionSO[] loaded = Resources.LoadAll<OptionSO>("Options/");
        // Borrow the UI templates of existing game options.
        OptionSO cycle = loaded.FirstOrDefault(o => o.optionName == "file watcher");
        // Templates are found by the game's optionName strings, so a renamed game option turns
        // this integration off.
        OptionSO key = loaded.FirstOrDefault(o => o.optionName == "menu");
        // Most options below need these two templates. If either is missing, All stays empty and
        // no change handler is subscribed.
        if (cycle == null || key == null)
        {
            Plugin.Logger.LogWarning("Option templates not found; settings menu integration inactive.");
            return;
        }

        {
            // Every block creates a fresh ScriptableObject. optionName is the key that
            // OptionHolder and the options file use, and name is kept identical to it.
            CycleOptionSO option = ScriptableObject.CreateInstance<CycleOptionSO>();
            option.optionUI = cycle.optionUI;
            option.name = "hide default file windows";
            option.optionName = "hide default file windows";
            option.tooltip = "Hide the game's default floating file windows; they fold into the sidebar instead.";
            option.defaultValue = "enabled";
            option.category = Category;
            option.importance = 3f;
            option.options = new List<string> { "enabled", "disabled" };
            _options.Add(option);
        }
        {
            KeyBindOptionSO option = ScriptableObject.CreateInstance<KeyBindOptionSO>();
            option.optionUI = key.optionUI;
            option.name = "focus sidebar search";
            option.optionName = "focus sidebar search";
            option.tooltip = "Focus the sidebar's search box.";
            // Defaults are strings in the game's option vocabulary. OptionsPatches converts them
            // to the option's value type when the options file has no entry for the key.
            option.defaultValue = "Ctrl K";
            option.category = Category;
            option.importance = 2f;
            _options.Add(option);
        }        
        {
            KeyBindOptionSO option = ScriptableObject.CreateInstance<KeyBindOptionSO>();
            option.optionUI = key.optionUI;
            option.name = "toggle output bar";
            option.optionName = "toggle output bar";
            option.tooltip = "Show or hide the output console bar at the bottom of the screen.";
            option.defaultValue = "Ctrl J";
            option.category = Category;
            option.importance = 2.5f;
            _options.Add(option);
        }
        // Any slider UI will do, because the range comes from the min, max and stepSize set below.
        SliderOptionUI slider = loaded
            .Select(o => o.optionUI)
            .OfType<SliderOptionUI>()
            .FirstOrDefault();
        if (slider != null)
        {
            var option = ScriptableObject.CreateInstance<SliderOptionSO>();
            option.optionUI = slider;
            option.name = "output scrollback";
            option.optionName = "output scrollback";
            option.tooltip = "How many output lines the console keeps before dropping the oldest.";
            // Matches ModConfig's fallback of 100f. ModConfig also clamps to the same 10 to 5000
            // range.
            option.defaultValue = "100";
            option.category = Category;
            option.importance = 2.4f;
            option.min = 10f;
            option.max = 5000f;
            option.stepSize = 1f;
            _options.Add(option);
        }
        else
            Plugin.Logger.LogWarning("Slider option template not found; output scrollback stays at the game's default.");
        // Looked up only while the field is null, so it is kept across Init calls.
        // CreateFontDropdown reads this field, so it must be set before the font options are
        // built.
        if (_dropdownTemplate is null)
            _dropdownTemplate = loaded
                .Select(o => o.optionUI)
                .OfType<DropdownOptionUI>()
                .FirstOrDefault();
        if (_dropdownTemplate != null)
        {
            // These names appear before the separator row. They are also passed as the exclude
            // set, so a scanned system family of the same name, compared case-insensitively, is
            // not listed twice.
            var installed = new List<string>
            {
                "FiraCode", "JetBrains Mono", "Cascadia Mono", "IBM Plex Mono", "Noto Mono"
            };
            // The separator is a real list entry. EditorFont resets the option when this entry is
            // picked, and OptionsPatches replaces it with the default on load.
            var dropdownItems = new List<string>(installed) { "--- System Fonts ---" };
            // The first call triggers the system font scan. Later Init calls reuse the cached scan
            // result.
            dropdownItems.AddRange(SystemFonts.MonospacedNames(installed));
            _options.Add(CreateFontDropdown("console font", dropdownItems, "The monospaced font the output console renders in. System fonts are discovered from the files installed on this machine."));
            // Both dropdowns receive the same dropdownItems list object, not separate copies.
            _options.Add(CreateFontDropdown("editor font", dropdownItems, "The monospaced font the builtin editor renders code in. Applies to every open editor window."));
        }
        else
            Plugin.Logger.LogWarning("Dropdown option template not found; the font settings are unavailable.");
        {
            CycleOptionSO option = ScriptableObject.CreateInstance<CycleOptionSO>();
            option.optionUI = cycle.optionUI;
            option.name = "sidebar indent";
            option.optionName = "sidebar indent";
            option.tooltip = "Sidebar tree indent per directory level.";
            option.defaultValue = "2 spaces";
            option.category = Category;
            option.importance = 1f;
            // ModConfig.SidebarIndentWidth maps these strings to pixel widths. Any other stored
            // value falls back to the two-space width.
            option.options = new List<string> { "2 spaces", "4 spaces", "tab" };
            _options.Add(option);
        }
        {
            CycleOptionSO option = ScriptableObject.CreateInstance<CycleOptionSO>();
            option.optionUI = cycle.optionUI;
            option.name = "show file paths";
            option.optionName = "show file paths";
            option.tooltip = "Show full dotted paths on file rows instead of bare names.";
            option.defaultValue = "disabled";
            option.category = Category;
            option.importance = .5f;
            option.options = new List<string> { "disabled", "enabled" };
            _options.Add(option);
        }
        {
            CycleOptionSO option = ScriptableObject.CreateInstance<CycleOptionSO>();
            option.optionUI = cycle.optionUI;
            option.name = "show delete buttons";
            option.optionName = "show delete buttons";
            option.tooltip = "Show delete buttons on file rows in the sidebar.";
            option.defaultValue = "disabled";
            option.category = Category;
            option.importance = .4f;
            option.options = new List<string> { "disabled", "enabled" };
            _options.Add(option);
        }
        {
            CycleOptionSO option = ScriptableObject.CreateInstance<CycleOptionSO>();
            option.optionUI = cycle.optionUI;
            option.name = "code indent";
            option.optionName = "code indent";
            option.tooltip = "What the code editor inserts when indenting.";
            // ModConfig.CodeIndentUnit turns "2 spaces" into "  ". CodeIndentPatches compares
            // against that string to decide whether to rewrite tabs.
            option.defaultValue = "2 spaces";
            option.category = Category;
            option.importance = .3f;
            option.options = new List<string> { "2 spaces", "4 spaces", "tab" };
            _options.Add(option);
        }

        // Keep derived settings in sync whenever an option changes.
        OptionHolder.OnOptionChanged += onOptionChanged;
    }

    /// <summary>
    /// Both font options use the cached dropdown template. They default to FiraCode, which is the
    /// first installed name and ModConfig's fallback.
    /// </summary>
    private static DropdownOptionSO CreateFontDropdown(string name, List<string> options, string tooltip)
    {
        var option = ScriptableObject.CreateInstance<DropdownOptionSO>();
        option.optionUI = _dropdownTemplate;
        option.name = name;
        option.optionName = name;
        option.tooltip = tooltip;
        option.defaultValue = "FiraCode";
        option.category = Category;
        option.importance = 2.3f;
        option.options = options;
        return option;
    }

    /// <summary>
    /// Static so it survives repeated Init calls. It stays null until a dropdown UI is found.
    /// </summary>
    private static DropdownOptionUI _dropdownTemplate;

    /// <summary>
    /// Runs for every option change. It reacts only to the two names below.
    /// </summary>
    private static void onOptionChanged(string optionName)
    {
        if (optionName == "code indent")
            syncTabsToSpaces();
        if (optionName == "output scrollback")
            LoggerPatches.TrimCurrent();
    }

    private static void syncTabsToSpaces()
    {
        // Example: "tab" sets "tabs to spaces" to "disabled", while "2 spaces" or "4 spaces" set
        // it to "enabled". A change reported for "tabs to spaces" itself matches neither branch
        // above.
        string indentMode = OptionHolder.GetString("code indent", "2 spaces");
        OptionHolder.SetOption("tabs to spaces", indentMode == "tab" ? "disabled" : "enabled");
    }

    /// <summary>
    /// Filled by Init and cleared at the start of each Init run.
    /// </summary>
    private static readonly List<OptionSO> _options = new();
}
