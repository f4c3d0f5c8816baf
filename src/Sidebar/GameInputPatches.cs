namespace TheEditorWasReplaced.Sidebar
{
    /// <summary>
    /// Prefix for the file list's Open: a pending search reveal is consumed and hides the search;
    /// otherwise leftover search text is cleared instead of reopening, and with no search text
    /// the game's Open passes through.
    /// </summary>
    internal static class GameInputPatches
    {
        /// <summary>
        /// Returning false skips the game's Open. A pending search reveal takes priority over
        /// clearing leftover text.
        /// </summary>
        public static bool OpenPrefix()
        {
            if (SidebarSearch.ConsumeSearchReveal())
            {
                SidebarSearch.SetSearchVisible(false);
                return false;
            }
            if (!SidebarSearch.HasSearchText) return true;
            SidebarSearch.ClearSearch();
            return false;
        }
    }
}
