using System;
using System.Collections.Generic;
using TheEditorWasReplaced.Core;
using TheEditorWasReplaced.Output;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TheEditorWasReplaced.Shared
{
    /// <summary>
    /// The console font registry: fonts are identified by name. Bundled fonts load from
    /// Resources; any other name is looked up among the system fonts and turned into an
    /// SDF font asset. Missing fonts fall back to FiraCode.
    /// </summary>
    internal static class FontAssets
    {
        private static bool _fallbackWarned;
        private static readonly Dictionary<string, TMP_FontAsset> _cache = new Dictionary<string, TMP_FontAsset>();

        /// <summary>The TMP font asset for a font name, cached per name.</summary>
        public static TMP_FontAsset Get(string name)
        {
            // A null or destroyed cached asset is loaded again rather than returned.
            if (_cache.TryGetValue(name, out var cached) && cached != null)
                return cached;
            var font = Load(name);
            _cache[name] = font;
            return font;
        }

        private static TMP_FontAsset Load(string name)
        {
            // Bundled font names must match exactly, case included.
            if (name == "FiraCode")
                return Resources.Load<TMP_FontAsset>("FiraCode-Regular SDF");
            if (name == "Noto Mono")
                return Resources.Load<TMP_FontAsset>("NotoMono-Regular SDF");
            return LoadFromFile(name);                             // resolved from the system fonts
        }

        private static TMP_FontAsset LoadFromFile(string name)
        {
            if (!SystemFonts.TryGetFontFile(name, out var path, out var faceIndex))
                return MissingFont(name);
            try
            {
                // This samples at 90 pt with 9 px padding into a 1024x1024 SDF atlas.
                var font = TMP_FontAsset.CreateFontAsset(path, faceIndex, 90, 9,
                    GlyphRenderMode.SDFAA, 1024, 1024);
                if (font == null)
                    return MissingFont(name);
                font.name = name;
                return font;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"Console font '{name}' failed to load ({ex.Message}); falling back.");
                return FallbackFont();
            }
        }

        private static TMP_FontAsset MissingFont(string name)
        {
            Plugin.Logger.LogWarning($"Console font '{name}' not found; falling back to FiraCode.");
            return FallbackFont();
        }

        private static TMP_FontAsset FallbackFont()
        {
            // Only the first fallback goes through Load. Both paths return the bundled FiraCode
            // asset.
            if (_fallbackWarned)
                return Resources.Load<TMP_FontAsset>("FiraCode-Regular SDF");
            _fallbackWarned = true;
            return Load("FiraCode");
        }
    }
}
