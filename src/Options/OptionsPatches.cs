using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TheEditorWasReplaced.Api;

namespace TheEditorWasReplaced.Options;

// Adds the mod's options to the game's option list and loads their values
// from the game's options file.
internal static class OptionsPatches
{
    public static void GetAllOptionsPostfix(ref IEnumerable<OptionSO> __result)
    {
        // Nothing to add when `Init` skipped registration.
        if (GameOptions.All.Count == 0)
            return;
        // The mod's options follow the game's own, in registration order.
        __result = __result.Concat(GameOptions.All);
    }

    public static void LoadOptionsPostfix()
    {
        // The game's option dictionary is reached by reflection. If it is unavailable, nothing is
        // seeded or loaded.
        var dict = GameApi.OptionsDict?.GetValue(null) as IDictionary;
        if (dict == null)
            return;
        foreach (OptionSO option in GameOptions.All)
        {
            // Only keys the game hasn't filled get the default, so values already present stay.
            if (dict.Contains(option.optionName))
                continue;
            object value = GameApi.ValueOfString?.Invoke(null, new object[] { option.defaultValue, option.ValueType });
            if (value != null)
                dict[option.optionName] = value;
        }

        string path = Helper.persistentDataPath + "/options.txt";
        if (!File.Exists(path))
            return;
        // Read the mod's keys from the options file.
        string[] lines = File.ReadAllText(path).Split('\n');
        foreach (string line in lines)
        {
            string[] parts = line.Split(new[] { " = " }, System.StringSplitOptions.None);
            if (parts.Length != 2)
                continue;
            string key = parts[0];
            string value = parts[1].TrimEnd('\r');
            foreach (OptionSO option in GameOptions.All)
            {
                if (option.optionName != key)
                    continue;
                // A null parse result keeps the value already in the dictionary.
                object parsed = GameApi.ValueOfString?.Invoke(null, new object[] { value, option.ValueType });
                if (parsed != null)
                    dict[key] = parsed;
            }
        }
        // Runs after the file values are read, so font names loaded from disk are checked too.
        ResyncAppliedValues(dict);
    }

    // A stored font name the dropdown no longer offers (or the separator row) falls back to the default.
    private static void ResyncAppliedValues(IDictionary dict)
    {
        foreach (OptionSO option in GameOptions.All)
        {
            if (option is not DropdownOptionSO dropdown)
                continue;
            if (option.optionName != "console font" && option.optionName != "editor font")
                continue;
            if (dict.Contains(option.optionName))
            {
                string value = dict[option.optionName] as string;
                // Example: "Menlo" saved on a machine that no longer lists it resets to
                // "FiraCode".
                if (value != null && (!dropdown.options.Contains(value) || value == "--- System Fonts ---"))
                    dict[option.optionName] = option.defaultValue;
            }
        }
    }
}
