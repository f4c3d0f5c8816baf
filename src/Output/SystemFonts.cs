/*
 * Builds a case-insensitive map from font family name to file path and face index for monospaced
 * fonts in the platform font folders, and resolves a family name to a loadable file. The scan runs
 * once, on the first call to MonospacedNames or TryGetFontFile, and its result is kept, even a
 * partial one after an exception. Each .ttf, .otf or .ttc file is read directly. A collection
 * header lists its faces, and each face's table directory locates the post table, whose
 * fixed-pitch flag decides inclusion, and the name table, which gives the family name. Bundled
 * fonts bypass the scan and are written out from embedded resources.
 */
using System.Collections.Generic;
using System.IO;
using TheEditorWasReplaced.Core;
using UnityEngine;

namespace TheEditorWasReplaced.Output;

// Discovers the monospaced fonts installed on the machine by reading the
// font files' own tables, and extracts the fonts we bundle on demand.
internal static class SystemFonts
{
    /// <summary>
    /// One face of a font file. Face is the index inside a .ttc collection and 0 for single-face
    /// files.
    /// </summary>
    private class FontFile
    {
        public readonly string Path;
        public readonly int Face;
        public FontFile(string path, int face) { Path = path; Face = face; }
    }

    /// <summary>
    /// Pairs a display name with the file name appended to the embedded fonts resource prefix.
    /// </summary>
    private class BundledFont
    {
        public readonly string Name;
        public readonly string Resource;
        public BundledFont(string name, string resource) { Name = name; Resource = resource; }
    }

    // Fonts we ship, extracted from our own assembly on demand.
    private static readonly BundledFont[] _bundled = new[]
    {
        new BundledFont("JetBrains Mono", "JetBrainsMonoNL-Regular.ttf"),
        new BundledFont("Cascadia Mono", "CascadiaMono-Regular.ttf"),
        new BundledFont("IBM Plex Mono", "IBMPlexMono-Regular.ttf"),
    };

    /// <summary>
    /// Keys ignore case, so two families whose names differ only in case share one entry, and the
    /// first one found keeps it.
    /// </summary>
    private static Dictionary<string, FontFile> _system; // lazy
    /// <summary>
    /// Set when the scan throws. The entries added before the exception stay in _system.
    /// </summary>
    private static bool _scanFailed;

    // Installed-minus-`exclude`, sorted.
    public static List<string> MonospacedNames(ICollection<string> exclude)
    {
        // Example: with exclude {"A Mono"} and scanned families "a mono" and "B Mono", only "B
        // Mono" is returned, because the skip set also ignores case.
        Scan();
        var result = new List<string>();
        if (_system == null)
            return result;
        var skip = new HashSet<string>(exclude ?? System.Array.Empty<string>(),
            System.StringComparer.OrdinalIgnoreCase);
        foreach (string name in _system.Keys)
            if (!skip.Contains(name))
                result.Add(name);
        result.Sort(System.StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// Bundled names are checked first, so a bundled font wins over a system family of the same
    /// name. A bundled font that fails to extract returns false without falling back to the scan.
    /// </summary>
    public static bool TryGetFontFile(string name, out string path, out int faceIndex)
    {
        foreach (BundledFont bundled in _bundled)
        {
            if (bundled.Name == name)
            {
                path = BundledPath(bundled.Resource);
                faceIndex = 0;
                return path != null;
            }
        }
        Scan();
        if (_system != null && _system.TryGetValue(name, out FontFile file))
        {
            path = file.Path;
            faceIndex = file.Face;
            return true;
        }
        path = null;
        faceIndex = 0;
        return false;
    }

    // Extracts a bundled font to the persistent data folder once and returns its path.
    private static string BundledPath(string resource)
    {
        try
        {
            // Extracted once into a fonts folder under the persistent data path. An existing file
            // is reused as is, and CreateDirectory does nothing if the folder exists.
            string dir = System.IO.Path.Combine(Helper.persistentDataPath, "TheEditorWasReplaced", "fonts");
            Directory.CreateDirectory(dir);
            string path = System.IO.Path.Combine(dir, resource);
            if (!File.Exists(path))
                File.WriteAllBytes(path,
                    TheEditorWasReplaced.Shared.EmbeddedResources.ReadBytes("TheEditorWasReplaced.assets.fonts." + resource));
            return path;
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning("Could not extract bundled font '" + resource + "': " + e.Message);
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Scanning

    private static void Scan()
    {
        if (_system != null || _scanFailed)
            return;
        // Assigned before the try block, so a failed scan still leaves a non-null map and Scan
        // does not run again.
        _system = new Dictionary<string, FontFile>(System.StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (string directory in FontDirectories())
                EnumerateDirectory(directory, 0);
            Plugin.Logger.LogInfo("SystemFonts: found " + _system.Count + " installed monospaced fonts.");
        }
        catch (System.Exception e)
        {
            _scanFailed = true;
            Plugin.Logger.LogWarning("System font scan failed: " + e.Message);
        }
    }

    private static IEnumerable<string> FontDirectories()
    {
        // Only macOS and Windows have folders listed. On any other platform nothing is scanned,
        // and MonospacedNames returns an empty list.
        RuntimePlatform platform = Application.platform;
        if (platform == RuntimePlatform.OSXPlayer || platform == RuntimePlatform.OSXEditor)
        {
            yield return "/System/Library/Fonts";
            yield return "/Library/Fonts";
            yield return System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) + "/Library/Fonts";
        }
        else if (platform == RuntimePlatform.WindowsPlayer || platform == RuntimePlatform.WindowsEditor)
        {
            // Falls back to the standard Windows folder when the windir variable is unset.
            string windows = System.Environment.GetEnvironmentVariable("windir") ?? "C:\\Windows";
            yield return System.IO.Path.Combine(windows, "Fonts");
        }
    }

    // Walks a font directory and up to two levels of subdirectories below it.
    private static void EnumerateDirectory(string directory, int depth)
    {
        // A folder that can't be listed ends only that branch. Files already parsed stay in the
        // map.
        try
        {
            foreach (string file in Directory.GetFiles(directory))
            {
                if (IsFontFile(file))
                    ParseFontFile(file);
            }
            if (depth >= 2)
                return;
            foreach (string subdirectory in Directory.GetDirectories(directory))
                EnumerateDirectory(subdirectory, depth + 1);
        }
        catch (System.Exception)
        {
            // Best effort over files this process may not read.
        }
    }

    private static bool IsFontFile(string path)
    {
        // The extension is compared in lower case, so ".TTF" also matches.
        string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return extension == ".ttf" || extension == ".otf" || extension == ".ttc";
    }

    private static void ParseFontFile(string path)
    {
        try
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The first 12 bytes are enough for both a collection header and a single face's
                // offset table.
                byte[] header = Read(stream, 0, 12);
                if (TagIs(header, 0, "ttcf")) // TrueType Collection
                {
                    // The face count is a big-endian 32-bit value at byte 8. Files claiming more
                    // than 64 faces are skipped, which keeps the offset read bounded.
                    int count = (int)BigEndianUInt32(header, 8);
                    if (count <= 0 || count > 64)
                        return;
                    byte[] offsets = Read(stream, 12, 4 * count);
                    for (int i = 0; i < count; i++)
                        ParseSfntFace(stream, path, BigEndianUInt32(offsets, 4 * i), i);
                }
                else
                {
                    // A single-face file has its offset table at byte 0.
                    ParseSfntFace(stream, path, 0L, 0);
                }
            }
        }
        catch (System.Exception)
        {
            // A malformed font file isn't usable here — skip it.
        }
    }

    private static void ParseSfntFace(FileStream stream, string path, long baseOffset, int faceIndex)
    {
        byte[] header = Read(stream, baseOffset, 12);
        // TrueType outlines, OpenType/CFF (`OTTO`), or Apple's `true`
        // sfnt — anything else isn't a usable vector font.
        uint version = BigEndianUInt32(header, 0);
        if (version != 0x00010000 && version != 0x4F54544F && !TagIs(header, 0, "true"))
            return;
        int numTables = BigEndianUInt16(header, 4);
        // The cap of 512 tables keeps the directory read bounded.
        if (numTables <= 0 || numTables > 512)
            return;
        // Each directory record is 16 bytes long, with the tag at +0, the table offset at +8 and
        // the length at +12.
        byte[] directory = Read(stream, baseOffset + 12, 16 * numTables);
        long postOffset = -1;
        long nameOffset = -1, nameSize = -1;
        for (int i = 0; i < numTables; i++)
        {
            int tableBase = i * 16;
            long tableOffset = BigEndianUInt32(directory, tableBase + 8);
            long tableLength = BigEndianUInt32(directory, tableBase + 12);
            // The post table must be at least 16 bytes because isFixedPitch is read from bytes 12
            // to 15.
            if (TagIs(directory, tableBase, "post") && tableLength >= 16)
            {
                postOffset = tableOffset;
            }
            else if (TagIs(directory, tableBase, "name") && tableLength > 0)
            {
                nameOffset = tableOffset;
                nameSize = tableLength;
            }
        }
        if (postOffset < 0 || nameOffset < 0)
            return;
        byte[] postHeader = Read(stream, postOffset, 16);
        // A zero value means a proportional font, so the face is dropped before its name table is
        // read.
        if (BigEndianUInt32(postHeader, 12) == 0) // isFixedPitch
            return;
        // The name table read is capped at 64 KiB. ReadFamilyName skips records whose strings lie
        // past the bytes read.
        string family = ReadFamilyName(Read(stream, nameOffset, (int)System.Math.Min(nameSize, 65536)));
        if (family == null)
            family = System.IO.Path.GetFileNameWithoutExtension(path); // Best effort
        family = family.Trim();
        if (family.Length == 0)
            return;
        // First install wins (user font dirs are enumerated last).
        if (!_system.ContainsKey(family))
            _system[family] = new FontFile(path, faceIndex);
    }

    // Prefer the Windows Unicode record; fall back to the Macintosh record.
    private static string ReadFamilyName(byte[] table)
    {
        // Name table header: the record count is at +2 and the string storage offset at +4.
        // Records are 12 bytes each, starting at +6.
        int count = BigEndianUInt16(table, 2);
        int stringBase = BigEndianUInt16(table, 4);
        string best = null;
        int bestRank = 0;
        for (int i = 0; i < count; i++)
        {
            int record = 6 + i * 12;
            if (record + 12 > table.Length)
                break;
            if (BigEndianUInt16(table, record + 6) != 1) // nameID: Font Family
                continue;
            int platform = BigEndianUInt16(table, record + 0);
            int encoding = BigEndianUInt16(table, record + 2);
            int length = BigEndianUInt16(table, record + 8);
            int offset = BigEndianUInt16(table, record + 10);
            // Example: a Windows Unicode record (platform 3, encoding 1) ranks 3, and any
            // Macintosh record ranks 1. Every other record ranks 0 and is never taken, because a
            // record's rank must exceed bestRank, which starts at 0.
            int rank = (platform == 3 && encoding == 1) ? 3 : ((platform == 1) ? 1 : 0);
            // A strict comparison, so among records of equal rank the first non-blank one is kept.
            if (rank <= bestRank || stringBase + offset + length > table.Length)
                continue;
            // Windows-platform strings are decoded as UTF-16 big-endian; all others are decoded as
            // ASCII.
            string decoded = platform == 3
                ? System.Text.Encoding.BigEndianUnicode.GetString(table, stringBase + offset, length)
                : System.Text.Encoding.ASCII.GetString(table, stringBase + offset, length);
            decoded = decoded.Trim();
            // A blank name leaves bestRank unchanged, so a later record of the same rank can still
            // supply the name.
            if (decoded.Length > 0)
            {
                best = decoded;
                bestRank = rank;
            }
        }
        return best;
    }

    /// <summary>
    /// Loops because FileStream.Read may return fewer bytes than asked. Reaching the end of the
    /// file throws, and ParseFontFile catches that to skip the file.
    /// </summary>
    private static byte[] Read(FileStream stream, long offset, int count)
    {
        var buffer = new byte[count];
        stream.Position = offset;
        int read = 0;
        while (read < count)
        {
            int step = stream.Read(buffer, read, count - read);
            if (step <= 0)
                throw new System.IO.EndOfStreamException();
            read += step;
        }
        return buffer;
    }

    private static uint BigEndianUInt32(byte[] data, int offset)
    {
        // Font tables are big-endian. Example: bytes 00 00 01 02 give 258.
        return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
    }

    private static int BigEndianUInt16(byte[] data, int offset)
    {
        // Returned as an int, so values stay non-negative, from 0 up to 65535.
        return (data[offset] << 8) | data[offset + 1];
    }

    /// <summary>
    /// Compares four bytes with the tag's first four characters, so the tag must have at least four
    /// characters.
    /// </summary>
    private static bool TagIs(byte[] data, int offset, string tag)
    {
        for (int i = 0; i < 4; i++)
        {
            if (data[offset + i] != tag[i])
                return false;
        }
        return true;
    }
}
