using System;
using System.IO;

namespace TheEditorWasReplaced.Shared
{
    /// <summary>
    /// Save-directory and save-path helpers: static string helpers shared by the file tree
    /// and file windows.
    /// </summary>
    internal static class SavePaths
    {
        /// <summary>
        /// Root save directory for the active save, or null when it does not exist. Looked up
        /// on every call.
        /// </summary>
        public static string SaveDirectory()
        {
            // "Save0" is used when no active save has been chosen.
            var path = Saver.GetPathOfSaveDirectory(OptionHolder.GetString("activeSave", "Save0"));
            return Directory.Exists(path) ? path : null;
        }

        /// <summary>
        /// The path of fullPath relative to basePath, slash-separated, without a leading slash.
        /// </summary>
        public static string RelativePath(string basePath, string fullPath)
        {
            // Characters are removed by the base path's length only, so fullPath must lie under
            // basePath. For example, base "C:\s" and full "C:\s\a\b.py" give "a/b.py".
            return Path.GetFullPath(fullPath)
                .Substring(Path.GetFullPath(basePath).Length).Replace('\\', '/').TrimStart('/');
        }

        /// <summary>
        /// Null-if-outside variant of RelativePath: null when fullPath does not lie under
        /// basePath, else RelativePath's result.
        /// </summary>
        public static string RelativePathOrNull(string basePath, string fullPath)
        {
            // Both paths go through GetFullPath so ".." segments are resolved before the prefix
            // comparison, which is ordinal and ends at a separator so a sibling such as "Save01"
            // is not under "Save0".
            var root = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(fullPath);
            return full.StartsWith(root, StringComparison.Ordinal) ? RelativePath(root, full) : null;
        }

        /// <summary>
        /// Dotted module name: the relative path with its '.py' extension stripped and
        /// separators replaced by dots.
        /// </summary>
        public static string DottedName(string relativePath)
        {
            // The extension is matched case-insensitively. For example, "lib/util.PY" becomes
            // "lib.util", while "lib/data.txt" becomes "lib.data.txt".
            var extLen = ".py".Length;
            var stem = relativePath.EndsWith(".py", StringComparison.OrdinalIgnoreCase)
                ? relativePath.Substring(0, relativePath.Length - extLen)
                : relativePath;
            return stem.Replace('\\', '.').Replace('/', '.');
        }
    }
}
