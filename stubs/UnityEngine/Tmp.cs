// Stand-in for TextMeshPro and the engine's TextCore: text and input-field components with a plain text
// layout estimate, and font/sprite assets as data holders (no rasterising, no drawing).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize, scale, lineHeight, ascentLine, baseline, descentLine;
    }

    public struct GlyphMetrics
    {
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
        {
            this.width = width;
            this.height = height;
            horizontalBearingX = bearingX;
            horizontalBearingY = bearingY;
            horizontalAdvance = advance;
        }

        public float width, height, horizontalBearingX, horizontalBearingY, horizontalAdvance;
    }

    public struct GlyphRect
    {
        public GlyphRect(int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public int x, y, width, height;
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH, RASTER, SDF, SDFAA }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_TextInfo
    {
        public int characterCount;
    }

    // Layout estimate: a character is fontSize * 0.6 wide, a line fontSize * 1.2 tall.
    public abstract class TMP_Text : Graphic
    {
        string content = "";

        public string text { get => content; set => content = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        float CharWidth => fontSize * 0.6f;

        public float preferredHeight
        {
            get
            {
                if (content.Length == 0)
                    return 0f;
                var width = rectTransform.rect.width;
                var wraps = textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
                var lines = 0;
                foreach (var line in content.Split('\n'))
                    lines += wraps && width > 0f ? Mathf.Max(1, Mathf.CeilToInt(line.Length * CharWidth / width)) : 1;
                return lines * fontSize * 1.2f;
            }
        }

        // Truncating overflow modes lay out only the characters that fit on the rect's width.
        public TMP_TextInfo textInfo
        {
            get
            {
                var fit = Mathf.Max(0, (int)(rectTransform.rect.width / CharWidth));
                var truncates = overflowMode == TextOverflowModes.Ellipsis || overflowMode == TextOverflowModes.Truncate;
                return new TMP_TextInfo { characterCount = truncates ? Mathf.Min(content.Length, fit) : content.Length };
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string content = "";
        int limit, anchor, focus;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        public Graphic placeholder { get; set; }
        public bool readOnly { get; set; }
        public LineType lineType { get; set; }
        public bool isFocused { get; private set; }

        // Shows the text in textComponent (the placeholder while empty); onValueChanged only on a change.
        public string text
        {
            get => content;
            set
            {
                value = value ?? "";
                if (limit > 0 && value.Length > limit)
                    value = value.Substring(0, limit);
                var changed = value != content;
                content = value;
                anchor = Mathf.Min(anchor, value.Length);
                focus = Mathf.Min(focus, value.Length);
                if (textComponent != null)
                    textComponent.text = value;
                if (placeholder != null)
                    placeholder.enabled = value.Length == 0;
                if (changed)
                    onValueChanged.Invoke(value);
            }
        }

        public int characterLimit
        {
            get => limit;
            set
            {
                limit = Mathf.Max(0, value);
                text = content;
            }
        }

        // The caret's string index; setting it collapses the selection.
        public int stringPosition
        {
            get => anchor;
            set => anchor = focus = Mathf.Clamp(value, 0, content.Length);
        }

        public int selectionStringFocusPosition
        {
            get => focus;
            set => focus = Mathf.Clamp(value, 0, content.Length);
        }


        public void Select() => ActivateInputField();

        /// <summary>
        /// TMP defers activation to the field's next update, so isFocused turns true only then,
        /// while this stub sets it at once.
        /// </summary>
        public void ActivateInputField() => isFocused = true;

        // Ending an edit sends onEndEdit with the text.
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused)
                return;
            isFocused = false;
            onEndEdit.Invoke(content);
        }
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        string m_Version;
        FaceInfo m_FaceInfo;
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        // An asset named after the font file when it exists, else null. Nothing is sampled.
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            // TMP's own CreateFontAsset also builds an atlas texture and a material for the asset,
            // while here the material stays null.
            if (!File.Exists(fontFilePath))
                return null;
            var font = CreateInstance<TMP_FontAsset>();
            font.name = Path.GetFileNameWithoutExtension(fontFilePath);
            return font;
        }
    }

    public class TMP_SpriteGlyph
    {
        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex)
        {
            this.index = index;
            this.metrics = metrics;
            this.glyphRect = glyphRect;
            this.scale = scale;
            this.atlasIndex = atlasIndex;
        }

        public uint index;
        public GlyphMetrics metrics;
        public GlyphRect glyphRect;
        public float scale;
        public int atlasIndex;
    }

    public class TMP_SpriteCharacter
    {
        public uint unicode;
        public TMP_SpriteGlyph glyph;
        public uint glyphIndex;
        public string name;
        public float scale;
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        Dictionary<int, int> nameLookup;

        public Texture spriteSheet;
        public List<TMP_SpriteGlyph> spriteGlyphTable = new List<TMP_SpriteGlyph>();
        public List<TMP_SpriteCharacter> spriteCharacterTable = new List<TMP_SpriteCharacter>();
        public List<TMP_SpriteAsset> fallbackSpriteAssets;

        // Indexes the characters by the hash of their names (the first of equal names wins).
        public void UpdateLookupTables()
        {
            nameLookup = new Dictionary<int, int>();
            for (var i = 0; i < spriteCharacterTable.Count; i++)
            {
                var hash = TMP_TextUtilities.GetHashCode(spriteCharacterTable[i].name ?? "");
                if (!nameLookup.ContainsKey(hash))
                    nameLookup[hash] = i;
            }
        }

        // The asset holding a sprite whose name has this hash: this one, else (when asked) its fallbacks, depth first.
        public static TMP_SpriteAsset SearchForSpriteByHashCode(TMP_SpriteAsset spriteAsset, int hashCode, bool includeFallbacks, out int spriteIndex) =>
            Search(spriteAsset, hashCode, includeFallbacks, new HashSet<TMP_SpriteAsset>(), out spriteIndex);

        /// <summary>
        /// Unlike TMP, which also tries TMP_Settings.defaultSpriteAsset when includeFallbacks is
        /// set and the asset's own fallbacks miss, this stub searches only the given asset and its
        /// fallback tree.
        /// </summary>
        static TMP_SpriteAsset Search(TMP_SpriteAsset asset, int hashCode, bool includeFallbacks, HashSet<TMP_SpriteAsset> seen, out int spriteIndex)
        {
            spriteIndex = -1;
            if (asset == null || !seen.Add(asset))
                return null;
            if (asset.nameLookup == null)
                asset.UpdateLookupTables();
            if (asset.nameLookup.TryGetValue(hashCode, out spriteIndex))
                return asset;
            spriteIndex = -1;
            if (includeFallbacks && asset.fallbackSpriteAssets != null)
                foreach (var fallback in asset.fallbackSpriteAssets)
                {
                    var found = Search(fallback, hashCode, true, seen, out spriteIndex);
                    if (found != null)
                        return found;
                }
            return null;
        }
    }

    public static class TMP_TextUtilities
    {
        // Case-insensitive FNV-1a.
        public static int GetHashCode(string s)
        {
            var hash = 2166136261;
            foreach (var c in s)
                hash = (hash ^ char.ToUpperInvariant(c)) * 16777619u;
            return (int)hash;
        }
    }

    public static class TMP_Settings
    {
        // Settable by the host.
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
    }
}
