using System.IO;
using TheEditorWasReplaced.Core;
using TheEditorWasReplaced.Shared;

namespace TheEditorWasReplaced.CodeFiles
{
    internal static class WorkspaceFiles
    {
        /// <summary>
        /// Opens the .py files in the save folder's subfolders, which the game does not load itself,
        /// as code windows under their dotted keys. A key that already has a window is left as it is.
        /// </summary>
        public static void OpenExternalFiles(Workspace workspace)
        {
            string saveDir = SavePaths.SaveDirectory();
            if (saveDir == null || workspace == null)
                return;
            foreach (string file in Directory.GetFiles(saveDir, "*.py", SearchOption.AllDirectories))
            {
                string rel = SavePaths.RelativePath(saveDir, file);
                string key = SavePaths.DottedName(rel);
                if (!rel.Contains("/") || workspace.codeWindows.ContainsKey(key))
                    continue;
                CodeWindow window = workspace.OpenCodeWindow(key);
                if (window == null)
                    continue;
                window.CodeInput.text = File.ReadAllText(file);
                Plugin.Logger.LogInfo("Opened nested code file '" + rel + "' as '" + key + "'.");
            }
        }
    }
}
