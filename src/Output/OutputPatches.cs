using HarmonyLib;
using TheEditorWasReplaced.Shared;

namespace TheEditorWasReplaced.Output;

// When a pane asks for the output docs page, the output bar takes over: while
// `OutputBar.CanHandle`, both navigation prefixes show the bar instead and skip
// the original call. Every other page behaves as in the game.

/// <summary>
/// Prefixes that route the output docs page to the output bar.
/// </summary>
internal static class OutputPatches
{
    private const string _outputDocsPage = "docs/output.md";

    // Both gate out the same way: only our bar consumes the navigation.

    public static bool OpenAndGoToPrefix(string doc)
    {
        // Returning true lets the game navigate as usual; false skips the original call once the
        // bar is shown.
        if (doc != _outputDocsPage || !OutputBar.CanHandle)
            return true;
        OutputBar.Show();
        return false;
    }

    /// <summary>
    /// Same gate as OpenAndGoToPrefix, so either navigation path reaches the bar.
    /// </summary>
    public static bool LoadDocPrefix(string doc)
    {
        if (doc != _outputDocsPage || !OutputBar.CanHandle)
            return true;
        OutputBar.Show();
        return false;
    }
}
