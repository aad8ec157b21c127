// Stand-in for the Unity engine: Font and CharacterInfo with a plain fixed-advance measure
// (each glyph advances half the point size; ink from the baseline up to the ascent).
using System.Collections.Generic;

namespace UnityEngine
{
    public struct CharacterInfo
    {
        public int advance { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
    }

    public sealed class Font : Object
    {
        // Glyphs put into the font texture by RequestCharactersInTexture, by char, size and style.
        readonly HashSet<(char, int, FontStyle)> requested = new HashSet<(char, int, FontStyle)>();

        internal Font(string name) { this.name = name; fontSize = 13; }
        Font() : this("") { }

        /// The default point size of the font (used where a style asks for size 0).
        public int fontSize { get; private set; }

        /// Distance from the baseline to the top of the line, at fontSize.
        public int ascent => Ascent(fontSize);

        internal static int Ascent(int size) => Mathf.RoundToInt(size * 0.8f);

        internal static float Advance(int size) => size * 0.5f;

        public bool HasCharacter(char c) => !char.IsControl(c) && !char.IsSurrogate(c);

        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal)
        {
            if (characters == null) return;
            if (size <= 0) size = fontSize;
            foreach (char c in characters) if (HasCharacter(c)) requested.Add((c, size, style));
        }

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            if (size <= 0) size = fontSize;
            info = default;
            if (!requested.Contains((ch, size, style))) return false;
            int advance = Mathf.RoundToInt(Advance(size));
            info.advance = advance;
            if (char.IsWhiteSpace(ch)) return true;
            info.minX = 0;
            info.maxX = advance;
            info.minY = "gjpqy,;".IndexOf(ch) >= 0 ? -Mathf.RoundToInt(size * 0.2f) : 0;
            info.maxY = Ascent(size);
            return true;
        }
    }
}
