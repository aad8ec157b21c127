// Stand-in for the Unity engine: GUIStyle, GUIStyleState, GUIContent and RectOffset. Styles keep what the game
// sets; CalcSize/CalcHeight measure text with a plain fixed advance (half the point size per character,
// 1.2 × the point size per line) plus the padding, wrapping words when wordWrap is on.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    [System.Serializable]
    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    [System.Serializable]
    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    [System.Serializable]
    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; } = "";
    }

    [System.Serializable]
    public sealed class GUIStyle
    {
        static readonly Regex RichTag = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);
        static GUIStyle s_None;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        /// The shared empty style (no padding, no background).
        public static GUIStyle none => s_None ??= new GUIStyle { name = "none" };

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        /// Height of one line of text in this style.
        public float lineHeight => PointSize * 1.2f;

        // A size of 0 means the font's own size (the skin's font when the style has none).
        int PointSize
        {
            get
            {
                if (fontSize > 0) return fontSize;
                Font f = font != null ? font : GUI.skin.font;
                return f != null ? f.fontSize : 13;
            }
        }

        /// The text as it shows: rich-text tags are not drawn.
        internal string Shown(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return richText ? RichTag.Replace(text, "") : text;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Shown(content?.text).Replace("\r", "").Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Mathf.Max(longest, line.Length);
            int size = PointSize;
            // Every character gets the same advance, whatever the font's glyphs or fontStyle.
            // Unity measures real glyphs, so widths differ there.
            float width = longest * Font.Advance(size) + padding.horizontal;
            float height = lines.Length * lineHeight + padding.vertical;
            return new Vector2(fixedWidth > 0 ? fixedWidth : width, fixedHeight > 0 ? fixedHeight : height);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            string text = Shown(content?.text).Replace("\r", "");
            int lines = wordWrap ? Wrap(text, width - padding.horizontal).Count : text.Split('\n').Length;
            return lines * lineHeight + padding.vertical;
        }

        /// Breaks the text into lines that fit the width: greedy by words, a word longer than a line is cut.
        internal List<string> Wrap(string text, float width)
        {
            int perLine = Mathf.Max(1, Mathf.FloorToInt(width / Font.Advance(PointSize) + 0.0001f));
            var lines = new List<string>();
            foreach (string paragraph in text.Split('\n'))
            {
                string line = "";
                foreach (string word in paragraph.Split(' '))
                {
                    string rest = word;
                    string joined = line.Length == 0 ? rest : line + " " + rest;
                    if (joined.Length <= perLine) { line = joined; continue; }
                    if (line.Length > 0) { lines.Add(line); line = ""; }
                    while (rest.Length > perLine) { lines.Add(rest.Substring(0, perLine)); rest = rest.Substring(perLine); }
                    line = rest;
                }
                lines.Add(line);
            }
            return lines;
        }
    }
}
