/*
 * Holds the per-window state shared by the registry, the chrome and the title code, together with
 * patch bodies that feed window events into EditorWindows and make inactive windows invisible to
 * the game's lookups.
 */
using UnityEngine;

namespace TheEditorWasReplaced.Windows
{
    /// <summary>A tracked code window: its registry key = file name.</summary>
    internal sealed class TrackedWindow
    {
        public Component CodeWindow;
        public GameObject Go;
        public string Key;
        /// <summary>
        /// Last state set through EditorWindows; the GameObject's activeSelf can drift from it.
        /// </summary>
        public bool Shown;
        /// <summary>
        /// Filled in lazily by WindowTitleUi.Tick on first lookup and reused afterwards.
        /// </summary>
        public RectTransform FileNameRect;
        public RectTransform MinimizeRect;
    }

    /// <summary>Patch bodies that keep <see cref="EditorWindows"/> in step with the game's code windows.</summary>
    internal static class WindowCapturePatches
    {
        public static void OpenCodeWindowPostfix(object __instance, string fileName)
        {
            EditorWindows.OnCodeWindowOpened(__instance, fileName);
            // The editor font is re-applied after every window open.
            Editor.EditorFont.Apply();
        }

        public static void RemoveWindowPostfix(object __instance, object window)
        {
            EditorWindows.OnWindowRemoved(window);
        }

        public static void RenameWindowPostfix(object __instance, object window, string newWindowName)
        {
            EditorWindows.OnWindowRenamed(window, newWindowName);
        }

        // Skip the original while the code window is inactive.
        public static bool GetWorldWordRectPrefix(int start, int end, CodeWindow codeWindow, RectTransform topWindowRect)
        {
            // Returning false skips the game's method for an inactive window; a null window lets
            // it run.
            return codeWindow == null || codeWindow.gameObject.activeInHierarchy;
        }

        public static bool GetWorldLineRectPrefix(int stringIndex, CodeWindow codeWindow, RectTransform topWindowRect)
        {
            return codeWindow == null || codeWindow.gameObject.activeInHierarchy;
        }

        public static void GetOpenWindowPostfix(ref object __result)
        {
            Component result = __result as Component;
            // A hidden window is reported as no open window, so callers treat it as closed.
            if (result != null && !result.gameObject.activeInHierarchy) __result = null;
        }
    }
}
