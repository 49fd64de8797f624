// Stand-in for TextMeshPro (TMPro): TMP_Text and TextMeshProUGUI holding their settings, a font asset, the
// alignment and overflow enums, and text sizes estimated from the text (half the font size a letter, one font size a line).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104,
        Left = 0x201, Center = 0x202, Right = 0x204,
        Bottom = 0x402, BottomLeft = 0x401, BottomRight = 0x404,
        MidlineLeft = 0x1001, Midline = 0x1002, MidlineRight = 0x1004,
    }

    public enum HorizontalAlignmentOptions { Left = 0x1, Center = 0x2, Right = 0x4, Justified = 0x8, Flush = 0x10, Geometry = 0x20 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material;
        public Texture2D atlasTexture;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
    }

    public class TMP_Text : MaskableGraphic
    {
        private static readonly Regex tags = new Regex("<[^>]*>");
        private readonly TMP_TextInfo info = new TMP_TextInfo();
        private Material m_sharedMaterial;

        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public float fontSizeMin = 18f;
        public float fontSizeMax = 72f;
        /// <summary>
        /// Only stored: fontSize never changes to fit the rect, while TMP's auto sizing picks a
        /// size between fontSizeMin and fontSizeMax.
        /// </summary>
        public bool enableAutoSizing;
        public bool enableWordWrapping = true;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public int maxVisibleCharacters = 99999;
        public int firstVisibleCharacter;
        public float outlineWidth;

        public Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : font != null ? font.material : null;
            set => m_sharedMaterial = value;
        }

        public float alpha
        {
            get => color.a;
            set => color = new Color(color.r, color.g, color.b, value);
        }

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)alignment & 0xFF);
            set => alignment = (TextAlignmentOptions)(((int)alignment & ~0xFF) | (int)value);
        }

        // The letters of the current text, rich-text tags left out.
        public TMP_TextInfo textInfo
        {
            get { ForceMeshUpdate(); return info; }
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            info.characterCount = tags.Replace(text ?? "", "").Replace("\n", "").Length;
        }

        public Vector2 GetPreferredValues(string text)
        {
            string[] lines = tags.Replace(text ?? "", "").Split('\n');
            int widest = 0;
            foreach (string line in lines) widest = Math.Max(widest, line.Length);
            return new Vector2(widest * fontSize * 0.5f, lines.Length * fontSize);
        }

        // The text's box in local space, placed in the rect by the alignment.
        public Bounds textBounds
        {
            get
            {
                if (string.IsNullOrEmpty(text)) return default;
                Vector2 size = GetPreferredValues(text);
                RectTransform rt = rectTransform;
                Rect area = rt != null ? rt.rect : default;
                int a = (int)alignment;
                float x = (a & 0x4) != 0 ? area.xMax - size.x / 2f : (a & 0x2) != 0 ? area.center.x : area.xMin + size.x / 2f;
                float y = (a & 0x100) != 0 ? area.yMax - size.y / 2f : (a & 0x400) != 0 ? area.yMin + size.y / 2f : area.center.y;
                return new Bounds(new Vector3(x, y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
