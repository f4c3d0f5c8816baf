using TheEditorWasReplaced.Output;

namespace TheEditorWasReplaced.Sidebar
{
    /// <summary>
    /// Prefix for the file list's scroll: the game's scrolling is skipped while the pointer is
    /// over the sidebar panel or the output bar.
    /// </summary>
    internal static class ScrollPatches
    {
        public static bool ScrollPrefix()
        {
            // False skips the game's scroll, so wheel input over either panel leaves the file list
            // still.
            return !SidebarPanel.IsPointerOver && !OutputBar.IsPointerOver;
        }
    }
}
