/*
 * Reads manifest resources compiled into the executing assembly, as a byte array or as text. When
 * the name is not found, both methods log a warning and return an empty array or an empty string,
 * so callers never get an exception for a missing resource.
 */
using System;
using System.IO;
using System.Reflection;
using TheEditorWasReplaced.Core;
using UnityEngine;

namespace TheEditorWasReplaced.Shared
{
    /// <summary>
    /// Reads bytes/strings embedded in the plugin assembly: files ship compiled into the DLL,
    /// not as loose files on disk. Resource names look like
    /// "TheEditorWasReplaced.assets.rotate.png".
    /// </summary>
    internal static class EmbeddedResources
    {
        public static byte[] ReadBytes(string resourceName)
        {
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                Plugin.Logger.LogWarning($"Embedded resource '{resourceName}' not found.");
                return Array.Empty<byte>();
            }
            // The resource stream and the buffer are both disposed when this block ends, and
            // ToArray copies the full contents out before that.
            using (stream)
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        public static string ReadText(string resourceName)
        {
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                Plugin.Logger.LogWarning($"Embedded resource '{resourceName}' not found.");
                return "";
            }
            // The default StreamReader uses a byte order mark when one is present and reads UTF-8
            // otherwise.
            using (stream)
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
