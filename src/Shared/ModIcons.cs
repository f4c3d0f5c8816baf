/*
 * Turns embedded PNG icons into Unity sprites and makes tinted copies of any sprite. Each icon
 * accessor reads its bytes through EmbeddedResources once and decodes them with decodeRgba into
 * bottom-up RGBA pixels. It then caches the sprite in its own static field, so later calls return
 * that sprite whatever designSize they pass. Tinted reads the sprite's rectangle out of its
 * texture, going through a GPU blit when the texture can't be read directly. It multiplies every
 * pixel by the color and caches the new sprite, or caches the source itself when anything throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using TheEditorWasReplaced.Core;
using UnityEngine;

namespace TheEditorWasReplaced.Shared
{
    /// <summary>
    /// The mod's own UI icons, embedded PNGs loaded as sprites, plus a tint cache. The PNGs
    /// are RGBA non-interlaced 8-bit, which the minimal decoder below reads.
    /// </summary>
    internal static class ModIcons
    {
        private const string ResourcePrefix = "TheEditorWasReplaced.assets.";
        /// <summary>
        /// Keyed by instance ID and the color's text. A failed tint stores the source sprite here,
        /// so the same sprite and color are not tried again.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _tinted = new Dictionary<string, Sprite>();

        /// <summary>The source sprite multiplied by a tint color, as a shared cached sprite.
        /// When the source's texture is not readable, it is blitted to a readable copy first;
        /// any failure falls back to the untinted source.</summary>
        public static Sprite Tinted(Sprite source, Color color)
        {
            if (source == null)
                return null;
            var key = $"{source.GetInstanceID()}:{color}";
            if (_tinted.TryGetValue(key, out var cached))
                return cached;
            try
            {
                var atlas = source.texture;
                var rect = source.textureRect;
                // The rect is clamped into the texture so GetPixels stays in bounds. For a 64x64
                // atlas and a rect at x=60 with width 10, x0 is 60 and w is clamped to 64-60 = 4.
                // Width and height never drop below 1.
                var x0 = Mathf.Clamp((int)rect.x, 0, atlas.width - 1);
                var y0 = Mathf.Clamp((int)rect.y, 0, atlas.height - 1);
                var w = Mathf.Clamp(Mathf.CeilToInt(rect.width), 1, atlas.width - x0);
                var h = Mathf.Clamp(Mathf.CeilToInt(rect.height), 1, atlas.height - y0);
                Color[] pixels;
                try
                {
                    // GetPixels throws when the texture is not marked readable, and that exception
                    // is what sends control to the blit path.
                    pixels = atlas.GetPixels(x0, y0, w, h);
                }
                catch (Exception)
                {
                    // Non-readable atlas: blit to a readable temporary and read that instead.
                    Plugin.Logger.LogInfo("ModIcons: atlas texture not readable, blitting for tint.");
                    var readable = blitToReadable(atlas);
                    pixels = readable.GetPixels(x0, y0, w, h);
                    // The readable copy is only needed for this one read, so it is destroyed right
                    // away.
                    UnityEngine.Object.Destroy(readable);
                }
                // Color multiplication is per channel, alpha included. A white pixel times (1,
                // 0.5, 0, 1) becomes (1, 0.5, 0, 1), and a tint alpha below 1 makes the icon more
                // transparent.
                for (var i = 0; i < pixels.Length; i++)
                    pixels[i] *= color;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.SetPixels(pixels);
                // Passing true for makeNoLongerReadable uploads the pixels and frees the CPU copy.
                // The tinted sprite's texture then cannot be read, so tinting it again would take
                // the blit path.
                tex.Apply(false, true);
                // The new sprite spans its whole texture with a centered pivot and keeps the
                // source's pixels-per-unit, so it shows at the same size as the source.
                var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f),
                    source.pixelsPerUnit);
                _tinted[key] = sprite;
                return sprite;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"ModIcons: tint failed, using untinted sprite ({ex.Message}).");
                _tinted[key] = source;
                return source;
            }
        }

        /// <summary>GPU blit to a readable copy of the texture.</summary>
        private static Texture2D blitToReadable(Texture2D atlas)
        {
            var temp = RenderTexture.GetTemporary(atlas.width, atlas.height, 0, RenderTextureFormat.ARGB32);
            // ReadPixels reads from the active render target. The temporary is made active for the
            // read, and the previous target is restored before the temporary is released.
            var previous = RenderTexture.active;
            RenderTexture.active = temp;
            Graphics.Blit(atlas, temp);
            var copy = new Texture2D(atlas.width, atlas.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, atlas.width, atlas.height), 0, 0);
            // Passing false for makeNoLongerReadable keeps the copy readable, which the caller's
            // GetPixels needs.
            copy.Apply(false, false);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);
            return copy;
        }

        /// <summary>
        /// Each icon is built on its first request and kept here. The designSize of that first call
        /// fixes the sprite's pixels-per-unit for all later calls.
        /// </summary>
        private static Sprite _rotate;
        private static Sprite _trash;
        private static Sprite _chevron;
        private static Sprite _caretUp;
        private static Sprite _caretDown;
        private static Sprite _xmark;
        private static Sprite _plus;
        private static Sprite _folder;
        private static Sprite _search;
        private static Sprite _terminal;
        private static Sprite _externalLink;

        /// <summary>rotate - the dirty state of a file/window button.</summary>
        public static Sprite RotateSprite(float designSize) => _rotate ?? (_rotate = createSprite(
            EmbeddedResources.ReadBytes(ResourcePrefix + "rotate.png"), designSize));

        /// <summary>trash - a file/window button's delete.</summary>
        public static Sprite TrashSprite(float designSize) => _trash ?? (_trash = createSprite(
            EmbeddedResources.ReadBytes(ResourcePrefix + "trash.png"), designSize));

        /// <summary>chevron-right - folder fold state.</summary>
        public static Sprite ChevronSprite(float designSize) => _chevron ?? (_chevron = createSprite(
            EmbeddedResources.ReadBytes(ResourcePrefix + "chevron-right.png"), designSize));

        /// <summary>folder - file-browser folder rows.</summary>
        public static Sprite FolderSprite(float designSize) => _folder ?? (_folder = createSprite(
            EmbeddedResources.ReadBytes(ResourcePrefix + "folder.png"), designSize));

        /// <summary>caret-up.</summary>
        public static Sprite CaretUpSprite(float designSize) => _caretUp ?? (_caretUp = createSprite(
            EmbeddedResources.ReadBytes(ResourcePrefix + "caret-up.png"), designSize));

        /// <summary>caret-down.</summary>
        public static Sprite CaretDownSprite(float designSize) => _caretDown ?? (_caretDown = createSprite(
            EmbeddedResources.ReadBytes(ResourcePrefix + "caret-down.png"), designSize));

        /// <summary>x mark.</summary>
        public static Sprite XMarkSprite(float designSize) => _xmark ?? (_xmark = createSprite(
            EmbeddedResources.ReadBytes(ResourcePrefix + "xmark.png"), designSize));

        /// <summary>plus - the "Add Window" header button.</summary>
        public static Sprite PlusSprite(float designSize) => _plus ?? (_plus = createSprite(
            EmbeddedResources.ReadBytes(ResourcePrefix + "plus.png"), designSize));

        /// <summary>search - the file-browser search row's toggle button.</summary>
        public static Sprite SearchSprite(float designSize) => _search ?? (_search = createSprite(
            EmbeddedResources.ReadBytes(ResourcePrefix + "search.png"), designSize));

        /// <summary>terminal.</summary>
        public static Sprite TerminalSprite(float designSize) => _terminal ?? (_terminal = createSprite(
            EmbeddedResources.ReadBytes(ResourcePrefix + "terminal.png"), designSize));

        /// <summary>external-link.</summary>
        public static Sprite ExternalLinkSprite(float designSize) => _externalLink ?? (_externalLink = createSprite(
            EmbeddedResources.ReadBytes(ResourcePrefix + "external-link.png"), designSize));

        /// <summary>Builds a PPU-correct sprite from an embedded RGBA PNG.</summary>
        private static Sprite createSprite(byte[] png, float designSize)
        {
            // An exception from the decoder is not caught here, so it reaches the accessor's
            // caller and the icon field stays null.
            var pixels = decodeRgba(png, out var w, out var h);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels32(pixels);        // bottom-up origin; decodeRgba flips the PNG rows
            tex.Apply(false, true);
            tex.name = "TEWR_Icon";
            // Pixels per unit is the image height over designSize. A 48 px tall PNG with
            // designSize 24 gets 2 pixels per unit, so it is 24 units tall.
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), h / designSize);
        }

        /// <summary>
        /// Minimal PNG decoder for RGBA, 8-bit, non-interlaced images using filter type 0 only.
        /// Parses IHDR/IDAT/IEND chunks, skips the zlib header, inflates with DeflateStream, and
        /// copies each scanline. Out-of-spec files throw InvalidDataException.
        /// </summary>
        private static Color32[] decodeRgba(byte[] png, out int width, out int height)
        {
            width = height = 0;
            var idat = new List<byte>();
            // The chunk walk starts after the 8-byte PNG signature, which is skipped without being
            // checked.
            var offset = 8;
            // The loop stops at IEND or when fewer than 8 bytes remain. Other chunk types are
            // skipped unread, and CRCs are never checked.
            while (offset + 8 <= png.Length)
            {
                var length = readInt(png, offset);
                var type = System.Text.Encoding.ASCII.GetString(png, offset + 4, 4);
                if (type == "IHDR")
                {
                    width = readInt(png, offset + 8);
                    height = readInt(png, offset + 12);
                    // IHDR data holds width and height as big-endian ints, then bit depth and
                    // color type. Color type 6 is RGB with alpha, so only 8-bit RGBA images get
                    // past this check.
                    var depth = png[offset + 16];
                    var colorType = png[offset + 17];
                    if (depth != 8 || colorType != 6)
                        throw new InvalidDataException(
                            $"Unsupported PNG: depth {depth}, color {colorType}");
                }
                else if (type == "IDAT")
                {
                    // The compressed stream may be split across several IDAT chunks, and their
                    // data is concatenated in file order before inflating.
                    for (var i = 0; i < length; i++)
                        idat.Add(png[offset + 8 + i]);
                }
                else if (type == "IEND")
                {
                    break;
                }
                // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, hence
                // the step of 12 plus the data length.
                offset += 12 + length;
            }

            // IDAT holds a zlib stream: 2-byte header before the raw DEFLATE data.
            using (var compressed = new MemoryStream(idat.ToArray(), 2, idat.Count - 2))
            using (var inflater = new DeflateStream(compressed, CompressionMode.Decompress))
            {
                var stride = width * 4;
                // Each decoded scanline is one filter byte followed by width*4 RGBA bytes. A 16x16
                // icon inflates to (64+1)*16 = 1040 bytes.
                var raw = new byte[(stride + 1) * height];
                var read = 0;
                // Read may return fewer bytes than requested, so this loops until the buffer is
                // full. A zero return before that means the data ended early.
                while (read < raw.Length)
                {
                    var n = inflater.Read(raw, read, raw.Length - read);
                    if (n == 0)
                        throw new InvalidDataException("Truncated PNG data.");
                    read += n;
                }
                var pixels = new Color32[width * height];
                for (var row = 0; row < height; row++)
                {
                    var rowStart = row * (stride + 1);
                    // Only filter type 0 is handled, where the stored bytes are already the pixel
                    // bytes. Any other filter byte throws.
                    if (raw[rowStart] != 0)
                        throw new InvalidDataException(
                            $"Unsupported PNG filter {raw[rowStart]}.");
                    var target = height - 1 - row;          // PNG row 0 is the image top
                    for (var x = 0; x < width; x++)
                    {
                        var px = rowStart + 1 + x * 4;
                        // PNG row 0 lands in the last row of the array, matching Texture2D's
                        // bottom-up order. Pixel x of that row sits at index target*width + x.
                        pixels[target * width + x] = new Color32(
                            raw[px], raw[px + 1], raw[px + 2], raw[px + 3]);
                    }
                }
                return pixels;
            }
        }

        /// <summary>
        /// Reads a big-endian 32-bit integer, the byte order PNG uses. Bytes 00 00 00 0D give 13.
        /// </summary>
        private static int readInt(byte[] data, int offset) =>
            (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }
}
