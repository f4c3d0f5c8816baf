using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using TheEditorWasReplaced.Core;
using TheEditorWasReplaced.Shared;

namespace TheEditorWasReplaced.CodeFiles
{
    /// <summary>
    /// Extends the game's watcher of the save folder, which follows only top-level files, to the
    /// nested code files.
    /// </summary>
    internal static class WatcherPatches
    {
        /// <summary>Nested files edited on disk, by dotted key, waiting for the main thread.</summary>
        private static readonly ConcurrentDictionary<string, string> _changed = new ConcurrentDictionary<string, string>();

        public static void StartFileWatcherPostfix(FileSystemWatcher ___watcher)
        {
            if (___watcher != null)
                ___watcher.IncludeSubdirectories = true;
        }

        /// <summary>Runs on the watcher's thread, so it only notes the change.</summary>
        public static void OnFileChangedPostfix(FileSystemEventArgs e)
        {
            string saveDir = SavePaths.SaveDirectory();
            string rel = saveDir == null ? null : SavePaths.RelativePathOrNull(saveDir, e.FullPath);
            // Top-level files are the game's own to handle.
            if (rel == null || !rel.Contains("/") || Path.GetExtension(rel) != ".py")
                return;
            string key = SavePaths.DottedName(rel);
            if (e.ChangeType == WatcherChangeTypes.Deleted)
                ExternalFileChanges.QueueDeleted(key, e.FullPath);
            else
                _changed[key] = e.FullPath;
        }

        /// <summary>On the main thread: each edited nested file's text goes into its window, as the
        /// game does for top-level files; a new nested file opens as on load.</summary>
        public static void ApplyCodeChangesPostfix()
        {
            Workspace workspace = MainSim.Inst != null ? MainSim.Inst.workspace : null;
            foreach (string key in _changed.Keys)
            {
                if (!_changed.TryRemove(key, out string path) || workspace == null || !File.Exists(path))
                    continue;
                if (!workspace.codeWindows.TryGetValue(key, out CodeWindow window) || window == null)
                {
                    WorkspaceFiles.OpenExternalFiles(workspace);
                    continue;
                }
                window.CodeInput.text = File.ReadAllText(path);
                window.UpdateTokens();
            }
        }
    }

    /// <summary>
    /// Closes the windows of nested files deleted on disk. The watcher's events arrive off the main
    /// thread, so the windows close on the next frame.
    /// </summary>
    internal static class ExternalFileChanges
    {
        private static readonly ConcurrentQueue<KeyValuePair<string, string>> _deleted =
            new ConcurrentQueue<KeyValuePair<string, string>>();

        internal static void QueueDeleted(string key, string path)
        {
            _deleted.Enqueue(new KeyValuePair<string, string>(key, path));
        }

        public static void ProcessDeleted()
        {
            while (_deleted.TryDequeue(out KeyValuePair<string, string> deleted))
            {
                // A file the save replaced (its older copy deleted, the new one moved in) is back.
                string key = deleted.Key;
                if (File.Exists(deleted.Value))
                    continue;
                Workspace workspace = MainSim.Inst != null ? MainSim.Inst.workspace : null;
                if (workspace == null || !workspace.codeWindows.TryGetValue(key, out CodeWindow window) || window == null)
                    continue;
                workspace.RemoveWindow(window);
                Plugin.Logger.LogInfo("Closed code window '" + key + "': its file was deleted on disk.");
            }
        }
    }
}
