// Stand-in for TextMeshPro (TMPro): fonts hold the characters given to them, and the text's layout is
// a plain one computed from its input, with no real glyph metrics and no mesh.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
        private readonly HashSet<char> _characters = new HashSet<char>();
        public Material material;
        public List<TMP_FontAsset> fallbackFontAssetTable;

        /// <summary>Gives the font glyphs for these characters.</summary>
        public bool TryAddCharacters(string characters)
        {
            _characters.UnionWith(characters);
            return true;
        }

        /// <summary>True when the font, or with searchFallbacks one of its fallback fonts, holds the character.</summary>
        public bool HasCharacter(char character, bool searchFallbacks)
        {
            if (_characters.Contains(character)) return true;
            return searchFallbacks && fallbackFontAssetTable != null
                && fallbackFontAssetTable.Exists(f => f != null && f.HasCharacter(character, true));
        }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public enum TextAlignmentOptions { TopLeft }
    public enum TextWrappingModes { Normal }
    public enum TextOverflowModes { Overflow }
    public enum FontStyles { Normal = 0, Bold = 1 }

    public class TextMeshProUGUI : Graphic
    {
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public float lineSpacing { get; set; }
        public FontStyles fontStyle { get; set; }
        public float fontSize { get; set; }
        public string text { get; set; }
        public float preferredHeight { get; private set; }
        public RectTransform rectTransform => gameObject.GetComponent<RectTransform>();

        /// <summary>
        /// Lays the text out: tags take no room, each character is fontSize wide, and a new line starts
        /// at each '\n' and wherever a line would pass the rect's width.
        /// </summary>
        public void ForceMeshUpdate()
        {
            int perLine = System.Math.Max(1, (int)(rectTransform.sizeDelta.x / fontSize));
            int lines = 0;
            foreach (var line in Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n'))
                lines += System.Math.Max(1, (line.Length + perLine - 1) / perLine);
            preferredHeight = lines * fontSize + (lines - 1) * fontSize * lineSpacing / 100f;
        }
    }
}
