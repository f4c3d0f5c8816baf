using TheEditorWasReplaced.Options;

namespace TheEditorWasReplaced.Output
{
    /// <summary>
    /// Keeps the game's log to the "output scrollback" limit, and lets "Preserve output" keep the
    /// log through the clear that a starting script run makes.
    /// </summary>
    internal static class LoggerPatches
    {
        /// <summary>
        /// True while a run on the main or the UI sim is starting, so its clear can be told apart
        /// from any other, such as the console's clear button.
        /// </summary>
        private static bool _starting;

        public static void WriteLogPostfix(Logger __instance)
        {
            trim(__instance);
        }

        public static void StartExecutionPrefix()
        {
            _starting = true;
        }

        public static void StartExecutionPostfix()
        {
            _starting = false;
        }

        /// <summary>Returning false skips the game's clear.</summary>
        public static bool ClearPrefix()
        {
            return !(_starting && OutputBar.Preserve);
        }

        /// <summary>
        /// Trims the current log at once, as when the limit changes. No output arrived, so the bar
        /// redraws without lighting its unread dot.
        /// </summary>
        public static void TrimCurrent()
        {
            Logger logger = MainSim.Inst != null ? MainSim.Inst.Logger : null;
            if (logger != null && trim(logger))
                OutputBar.Redraw();
        }

        // Drops the oldest lines past the limit; true when any were dropped.
        private static bool trim(Logger logger)
        {
            int excess = logger.lines.Count - ModConfig.OutputScrollbackLimit;
            if (excess <= 0)
                return false;
            logger.lines.RemoveRange(0, excess);
            return true;
        }
    }
}
