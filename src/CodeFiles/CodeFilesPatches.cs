using System.Collections.Generic;
using System.IO;
using TheEditorWasReplaced.Core;
using TheEditorWasReplaced.Output;
using TheEditorWasReplaced.Shared;
using TheEditorWasReplaced.Sidebar;
using TheEditorWasReplaced.Windows;

namespace TheEditorWasReplaced.CodeFiles
{
    internal static class CodeFilesPatches
    {
        public static void LoadPostfix(MainSim mainSim)
        {
            // External files are opened before the saved sidebar state is reapplied.
            WorkspaceFiles.OpenExternalFiles(mainSim.workspace);
            // The windows just opened took the previous save's states; the option's first.
            EditorWindows.ApplyHideDefault();
            StatePersistence.ApplyLoadedState();
        }

        // Dotted code keys are kept as nested files on disk: "x.y" lives at "x/y.py".
        public static void WriteCodeFilesPostfix(Dictionary<string, string> code, string savePath)
        {
            // Move dotted files written at the top level into their subdirectories.
            string full = Path.GetFullPath(savePath);
            foreach (string key in code.Keys)
            {
                if (!key.Contains("."))
                    continue;

                // Example: key "x.y" moves savePath/x.y.py to savePath/x/y.py.
                string rootFile = Path.Combine(savePath, key + ".py");
                if (!File.Exists(rootFile))
                    continue;

                string nested = Path.Combine(savePath, key.Replace('.', '/') + ".py");
                Directory.CreateDirectory(Path.GetDirectoryName(nested));
                // File.Move throws if the destination exists. The older nested copy is deleted so
                // the freshly written file replaces it.
                if (File.Exists(nested))
                    File.Delete(nested);
                File.Move(rootFile, nested);
                Plugin.Logger.LogDebug("Moved '" + key + ".py' into subdirectory.");
            }

            // Delete subdirectory files that no longer belong to any code key.
            foreach (string diskFile in Directory.GetFiles(savePath, "*.py", SearchOption.AllDirectories))
            {
                string rel = SavePaths.RelativePath(full, diskFile);
                // Files must end exactly in ".py" and lie in a subdirectory. Top-level files are
                // never deleted here.
                if (Path.GetExtension(diskFile) != ".py" || !rel.Contains("/"))
                    continue;
                // A __builtins__.py at any depth is always kept.
                if (Path.GetFileName(diskFile) == "__builtins__.py")
                    continue;
                // Maps the relative path back to a dotted key. A file survives only while that key
                // is in the saved code.
                if (code.ContainsKey(SavePaths.DottedName(rel)))
                    continue;

                File.Delete(diskFile);
                Plugin.Logger.LogInfo("Deleted stale subdirectory code file '" + rel + "'.");
            }
        }
    }
}
