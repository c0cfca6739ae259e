// Stand-in for TextMeshPro (TMPro): text components with a plain layout of their text; rich-text tags are read for size and not drawn.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight,
        Left, Center, Right,
        BottomLeft, Bottom, BottomRight,
        Justified,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate,
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
        PreserveWhitespace,
        PreserveWhitespaceNoWrap,
    }

    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
    }

    public enum FontWeight
    {
        Thin = 100,
        Light = 300,
        Regular = 400,
        Medium = 500,
        SemiBold = 600,
        Bold = 700,
        Black = 900,
    }

    public struct VertexGradient
    {
        public Color topLeft;
        public Color topRight;
        public Color bottomLeft;
        public Color bottomRight;

        public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }
    }

    public sealed class TMP_ColorGradient : Object
    {
    }

    public sealed class TMP_FontAsset : Object
    {
        public Texture2D atlasTexture { get; set; }
        public Material material { get; set; }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int lineNumber;
        public bool isVisible;
        public float pointSize;
        public Vector3 bottomLeft;
        public Vector3 topLeft;
        public Vector3 topRight;
        public Vector3 bottomRight;
    }

    public sealed class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// Metrics are fixed in ems: each glyph advances 0.55 of its point size, whitespace 0.25,
        /// and a line is 1.2 high, whereas TextMeshPro takes these from the font asset.
        /// </summary>
        private const float GlyphWidth = 0.55f;
        private const float SpaceWidth = 0.25f;
        private const float LineHeight = 1.2f;

        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);
        public TMP_ColorGradient colorGradientPreset { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public float preferredWidth => GetPreferredValues().x;

        public Vector2 GetPreferredValues() => GetPreferredValues(text);

        public Vector2 GetPreferredValues(string value)
        {
            List<List<TMP_CharacterInfo>> lines = Layout(value);
            float width = 0f, height = 0f;
            foreach (List<TMP_CharacterInfo> line in lines)
            {
                width = Mathf.Max(width, LineWidth(line));
                height += LineHeightOf(line);
            }
            return new Vector2(width, height);
        }

        // Lays the text out in its rect and fills textInfo: lines, and for each character its line, visibility and corners.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Lines break only at newlines. Wrapping, overflow, fontStyle, fontWeight and
            // wordSpacing are ignored, the block is always centred vertically in the rect, and
            // Justified is placed as centred.
            List<List<TMP_CharacterInfo>> lines = Layout(text);
            Rect area = rectTransform.rect;
            float total = 0f;
            foreach (List<TMP_CharacterInfo> line in lines) total += LineHeightOf(line);
            float top = area.center.y + total * 0.5f;
            List<TMP_CharacterInfo> placed = new List<TMP_CharacterInfo>();
            for (int i = 0; i < lines.Count; i++)
            {
                List<TMP_CharacterInfo> line = lines[i];
                float width = LineWidth(line);
                float x = IsLeft ? area.xMin : IsRight ? area.xMax - width : area.center.x - width * 0.5f;
                float bottom = top - LineHeightOf(line);
                foreach (TMP_CharacterInfo glyph in line)
                {
                    TMP_CharacterInfo info = glyph;
                    float advance = Advance(glyph);
                    info.lineNumber = i;
                    info.bottomLeft = new Vector3(x, bottom);
                    info.topLeft = new Vector3(x, bottom + glyph.pointSize);
                    info.topRight = new Vector3(x + advance, bottom + glyph.pointSize);
                    info.bottomRight = new Vector3(x + advance, bottom);
                    placed.Add(info);
                    x += advance;
                }
                top = bottom;
            }
            textInfo.lineCount = lines.Count;
            textInfo.characterCount = placed.Count;
            textInfo.characterInfo = placed.ToArray();
        }

        private bool IsLeft => alignment == TextAlignmentOptions.Left || alignment == TextAlignmentOptions.TopLeft || alignment == TextAlignmentOptions.BottomLeft;
        private bool IsRight => alignment == TextAlignmentOptions.Right || alignment == TextAlignmentOptions.TopRight || alignment == TextAlignmentOptions.BottomRight;

        private float Advance(TMP_CharacterInfo glyph) =>
            glyph.character == '\n' ? 0f : glyph.pointSize * ((char.IsWhiteSpace(glyph.character) ? SpaceWidth : GlyphWidth) + characterSpacing * 0.01f);

        private float LineWidth(List<TMP_CharacterInfo> line)
        {
            float width = 0f;
            foreach (TMP_CharacterInfo glyph in line) width += Advance(glyph);
            return width;
        }

        private float LineHeightOf(List<TMP_CharacterInfo> line)
        {
            float size = line.Count == 0 ? fontSize : 0f;
            foreach (TMP_CharacterInfo glyph in line) size = Mathf.Max(size, glyph.pointSize);
            return size * LineHeight + lineSpacing * 0.01f * fontSize;
        }

        // Splits the text into lines of characters with their point size; <size=N> and </size> change the size, other tags are skipped.
        private List<List<TMP_CharacterInfo>> Layout(string value)
        {
            List<List<TMP_CharacterInfo>> lines = new List<List<TMP_CharacterInfo>> { new List<TMP_CharacterInfo>() };
            Stack<float> sizes = new Stack<float>();
            float size = fontSize;
            string source = value ?? string.Empty;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                int close = c == '<' && richText ? source.IndexOf('>', i) : -1;
                if (close > i)
                {
                    string tag = source.Substring(i + 1, close - i - 1).Trim();
                    // Only an absolute point value is read: a size given in percent or em fails to
                    // parse, so the tag is skipped and the size is unchanged, unlike TextMeshPro.
                    if (tag.StartsWith("size=") && float.TryParse(tag.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out float newSize))
                    {
                        sizes.Push(size);
                        size = newSize;
                    }
                    else if (tag == "/size" && sizes.Count > 0)
                    {
                        size = sizes.Pop();
                    }
                    i = close;
                    continue;
                }
                TMP_CharacterInfo glyph = new TMP_CharacterInfo { character = c, pointSize = size, isVisible = !char.IsWhiteSpace(c) };
                lines[lines.Count - 1].Add(glyph);
                if (c == '\n') lines.Add(new List<TMP_CharacterInfo>());
            }
            return lines;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
