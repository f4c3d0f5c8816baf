using UnityEngine;

namespace TheEditorWasReplaced.Options;

// Every option goes through `OptionHolder` (which `GameOptions` registers the mod's values with); the getters below hide the option-string vocabulary behind int/bool/key shapes.

internal static class ModConfig
{
    public static bool HideDefaultFileWindows
        => OptionHolder.GetString("hide default file windows", "enabled") == "enabled";

    // Clamped to the slider's range, so a hand-edited value can't go past it.
    public static int OutputScrollbackLimit
        => Mathf.RoundToInt(Mathf.Clamp(OptionHolder.GetFloat("output scrollback", 100f), 10f, 5000f));

    public static string ConsoleFontName => OptionHolder.GetString("console font", "FiraCode");

    public static string EditorFontName => OptionHolder.GetString("editor font", "FiraCode");

    /// <summary>
    /// Width per tree level: "2 spaces" gives 12, "4 spaces" gives 24 and "tab" gives 40. An
    /// unknown value gets the 2-space width.
    /// </summary>
    public static float SidebarIndentWidth
        => OptionHolder.GetString("sidebar indent", "2 spaces") switch
        {
            "4 spaces" => 4 * 6f,
            "tab" => 4 * 10f,
            _ => 2 * 6f,
        };

    public static bool ShowFilePaths
        => OptionHolder.GetString("show file paths", "disabled") == "enabled";

    public static bool ShowDeleteButtons
        => OptionHolder.GetString("show delete buttons", "disabled") == "enabled";

    // What the code editor inserts when indenting.

    public static string CodeIndentUnit
        => OptionHolder.GetString("code indent", "2 spaces") switch
        {
            "tab" => "\t",
            "4 spaces" => "    ",
            _ => "  ",
        };

    public static bool IsFocusSearchPressed()
        => OptionHolder.GetKeyCombination("focus sidebar search").IsKeyPressed(true);

    public static bool IsToggleOutputBarPressed()
        => OptionHolder.GetKeyCombination("toggle output bar").IsKeyPressed(true);
}
