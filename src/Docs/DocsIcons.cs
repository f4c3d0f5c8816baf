/*
 * Builds a TextMeshPro sprite asset holding the mod's docs icons and attaches it to the default
 * sprite asset as a fallback, so rich text can show the icons by name. EnsureSpriteAsset creates
 * the asset once. atlas decodes the embedded PNG with a small built-in decoder into a cached
 * texture, and cellX and cellY map each name's index to its 256-pixel cell. One glyph and one
 * character are added per name before the lookup tables are rebuilt. Any failure sets _failed,
 * which stops every later attempt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using BepInEx;
using TheEditorWasReplaced.Api;
using TheEditorWasReplaced.Core;
using TheEditorWasReplaced.Shared;
using TMPro;
using UnityEngine;

namespace TheEditorWasReplaced.Docs
{
    static class DocsIcons
    {
        // The 12 glyphs, in atlas-cell order.
        const string _resourceName = "TheEditorWasReplaced.assets.icons-atlas.png";
        /// <summary>
        /// Used as both cell width and cell height in pixels; glyph rects and atlasHeight are
        /// derived from it.
        /// </summary>
        const int _cellSize = 256;
        const int _columns = 3;

        /// <summary>
        /// Each entry's index is at once its glyph index, its atlas cell and its offset from the
        /// unicode base, so reordering names requires reordering the atlas too.
        /// </summary>
        static readonly string[] _names =
        {
            "plus", "caret-down", "caret-up", "xmark", "rotate", "search",
            "trash", "chevron-right", "folder", "terminal", "run", "stop",
        };

        static TMP_SpriteAsset _spriteAsset;
        static Texture2D _atlas;
        static bool _failed;

        // Idempotent; a no-op once the asset exists, so safe to call from
        // ModDocs.Markdown's accessor, which fires on every fetch of the page.
        internal static void EnsureSpriteAsset()
        {
            // A failed build is not retried: _failed stays set for the rest of the run.
            if (_spriteAsset != null || _failed)
            {
                return;
            }

            try
            {
                // Without a default sprite asset there is nothing to register a fallback on, so
                // this throws into the catch below and marks the build as failed.
                TMP_SpriteAsset host = TMP_Settings.defaultSpriteAsset
                                       ?? throw new InvalidOperationException("No default TMP sprite asset to attach to.");

                _spriteAsset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
                _spriteAsset.name = "TEWR Docs Icons";
                // m_Version is non-public, so it is set by reflection.
                typeof(TMP_Asset).GetField("m_Version", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(_spriteAsset, "1.1.0");
                _spriteAsset.spriteSheet = atlas();
                // atlas() returns its cached texture, so the sprite sheet and the material share
                // one Texture2D.
                _spriteAsset.material = new Material(host.material) { mainTexture = atlas() };

                for (int i = 0; i < _names.Length; i++)
                {
                    // Glyphs are 32 units square with a bearing of 26 above the baseline, matching
                    // the ascent line set in setFaceInfo; the rect covers one full 256-pixel atlas
                    // cell.
                    var glyph = new TMP_SpriteGlyph(
                        (uint)i,
                        new UnityEngine.TextCore.GlyphMetrics(32f, 32f, 0f, 26f, 34f),
                        new UnityEngine.TextCore.GlyphRect(cellX(i), cellY(i), _cellSize, _cellSize),
                        1f,
                        0);
                    _spriteAsset.spriteGlyphTable.Add(glyph);

                    // Character i takes codepoint 0xF8000 + i and the name tewr-<name>, the name
                    // that lookups use, as the check below does with tewr-plus.
                    _spriteAsset.spriteCharacterTable.Add(new TMP_SpriteCharacter
                    {
                        unicode = 0xF8000u + (uint)i,
                        glyph = glyph,
                        glyphIndex = (uint)i,
                        name = "tewr-" + _names[i],
                        scale = 1f,
                    });
                }

                setFaceInfo(_spriteAsset);
                // Name and unicode lookups go through these tables, so they are rebuilt only after
                // both tables are filled.
                _spriteAsset.UpdateLookupTables();

                // Registered as a fallback of the default sprite asset, so text
                // using the default asset finds the icons.
                List<TMP_SpriteAsset> fallbacks = host.fallbackSpriteAssets;
                // A host that has no fallback list yet gets a new one attached before the icons
                // are added.
                if (fallbacks == null)
                {
                    fallbacks = new List<TMP_SpriteAsset>();
                    host.fallbackSpriteAssets = fallbacks;
                }
                // This runs once per run, because the early return above keeps later calls from
                // getting here.
                fallbacks.Add(_spriteAsset);

                // A check through the default asset with fallbacks included; its result is only
                // logged.
                TMP_SpriteAsset found = TMP_SpriteAsset.SearchForSpriteByHashCode(
                    TMP_Settings.defaultSpriteAsset, TMP_TextUtilities.GetHashCode("tewr-plus"), true, out int index);
                Plugin.Logger.LogInfo($"Docs icons registered ({_names.Length} glyphs); lookup tewr-plus -> {(found != null ? found.name : "NOT FOUND")} (index {index}).");
            }
            catch (Exception e)
            {
                // Set before logging, so the next page fetch returns early instead of retrying.
                _failed = true;
                Plugin.Logger.LogWarning("Docs icon registration failed; the docs page will show no inline icons: " + e.Message);
            }
        }

        // `m_FaceInfo` is non-public, so its fields are set by reflection.
        static void setFaceInfo(TMP_SpriteAsset asset)
        {
            // If the field is missing, the face info keeps the new asset's defaults and the
            // sprites still register.
            FieldInfo field = typeof(TMP_Asset).GetField("m_FaceInfo", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
            {
                return;
            }

            // The fields are changed on the object that GetValue returned, and that object is then
            // written back; this matters when the field's type is a struct and GetValue hands back
            // a boxed copy.
            object faceInfo = field.GetValue(asset);
            setFieldOn(field.FieldType, faceInfo, "pointSize", 24f);
            setFieldOn(field.FieldType, faceInfo, "scale", 1f);
            setFieldOn(field.FieldType, faceInfo, "lineHeight", 30f);
            setFieldOn(field.FieldType, faceInfo, "ascentLine", 26f);
            setFieldOn(field.FieldType, faceInfo, "baseline", 0f);
            setFieldOn(field.FieldType, faceInfo, "descentLine", -6f);
            field.SetValue(asset, faceInfo);
        }

        /// <summary>
        /// A field name the type lacks is skipped by the null-conditional instead of throwing.
        /// </summary>
        static void setFieldOn(Type type, object target, string name, float value)
        {
            type.GetField(name)?.SetValue(target, value);
        }

        /// <summary>
        /// The atlas is decoded and uploaded on first use only; later calls return the same
        /// texture.
        /// </summary>
        static Texture2D atlas()
        {
            if (_atlas != null)
            {
                return _atlas;
            }

            Color32[] pixels = decodeRgba(
                EmbeddedResources.ReadBytes(_resourceName),
                out int width,
                out int height);

            _atlas = new Texture2D(width, height, TextureFormat.RGBA32, false);
            _atlas.SetPixels32(pixels);
            // No mipmaps are built, and makeNoLongerReadable is true, so the CPU-side pixel copy
            // is released after upload.
            _atlas.Apply(false, true);
            return _atlas;
        }

        // Minimal PNG decoder: 8-bit RGBA with the None filter on every
        // scanline; chunks other than IHDR, IDAT and IEND are skipped.
        static Color32[] decodeRgba(byte[] png, out int width, out int height)
        {
            width = 0;
            height = 0;

            var idat = new List<byte>();
            int offset = 8; // past the 8-byte signature
            // Each chunk needs at least its 4-byte length and its 4-byte type before it can be
            // read.
            while (offset + 8 <= png.Length)
            {
                // Chunk lengths and the IHDR dimensions are big-endian 32-bit integers.
                int length = readInt(png, offset);
                string type = Encoding.ASCII.GetString(png, offset + 4, 4);

                if (type == "IHDR")
                {
                    width = readInt(png, offset + 8);
                    height = readInt(png, offset + 12);
                    int depth = png[offset + 16];
                    int color = png[offset + 17];
                    // Bit depth 8 with colour type 6 (RGBA) is the only layout accepted, so every
                    // pixel is exactly four bytes.
                    if (depth != 8 || color != 6)
                    {
                        throw new InvalidDataException($"Unsupported PNG: depth {depth}, color {color}");
                    }
                }
                else if (type == "IDAT")
                {
                    // Data from every IDAT chunk is joined in order, since one zlib stream may be
                    // split across several chunks.
                    for (int i = 0; i < length; i++)
                    {
                        idat.Add(png[offset + 8 + i]);
                    }
                }
                else if (type == "IEND")
                {
                    break;
                }

                // Chunks of every type, IHDR included, are stepped over by this same stride.
                offset += 12 + length; // length + type + data + crc
            }

            // `DeflateStream` over the IDAT data minus its 2-byte zlib header.
            using (var compressed = new MemoryStream(idat.ToArray(), 2, idat.Count - 2))
            using (var inflater = new DeflateStream(compressed, CompressionMode.Decompress))
            {
                // Each row is one filter byte plus four bytes per pixel; a 2-by-3 image needs
                // (2*4+1)*3 = 27 bytes.
                byte[] raw = new byte[(width * 4 + 1) * height];
                // Read may return fewer bytes than asked for, so this loops until the buffer is
                // full; a zero read before then means the stream ended early.
                for (int read = 0, total = 0; total < raw.Length; total += read)
                {
                    int n = inflater.Read(raw, total, raw.Length - total);
                    if (n == 0)
                    {
                        throw new InvalidDataException("Truncated PNG data.");
                    }
                    read = n;
                }

                // PNG rows run top-down where a Unity texture runs bottom-up, so
                // the rows are flipped.
                var pixels = new Color32[width * height];
                for (int y = 0; y < height; y++)
                {
                    int row = y * (width * 4 + 1);
                    // Only filter 0 (None) is accepted, so each row's bytes are the pixels exactly
                    // as stored.
                    int filter = raw[row];
                    if (filter != 0)
                    {
                        throw new InvalidDataException($"Unsupported PNG filter {filter}.");
                    }

                    // PNG row y lands in texture row height-1-y; with a height of 3, PNG row 0
                    // becomes texture row 2.
                    int target = height - 1 - y;
                    for (int x = 0; x < width; x++)
                    {
                        // Skips the row's filter byte, then steps four bytes per pixel in R, G, B,
                        // A order.
                        int p = row + 1 + x * 4;
                        pixels[target * width + x] = new Color32(raw[p], raw[p + 1], raw[p + 2], raw[p + 3]);
                    }
                }

                return pixels;
            }
        }

        static int readInt(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }

        // Atlas layout: row-major, 3 cells to a row, last row partial, row 0 at the
        // top; `TMP_SpriteGlyph.glyphRect` is measured from the image's bottom-left corner.
        static int cellX(int index) => (index % _columns) * _cellSize;

        /// <summary>
        /// The row is counted from the top and turned into a bottom-left origin: with 12 names the
        /// atlas is 1024 high, so index 0 gets y = 768 and index 11 gets y = 0.
        /// </summary>
        static int cellY(int index) => atlasHeight() - ((index / _columns) + 1) * _cellSize;

        /// <summary>
        /// Rows round up: (12 + 2) / 3 = 4 rows of 256, so 1024 pixels. This comes from the name
        /// count, not from the decoded texture, so the cells line up only if the embedded image is
        /// that tall.
        /// </summary>
        static int atlasHeight() => ((_names.Length + _columns - 1) / _columns) * _cellSize;
    }
}
