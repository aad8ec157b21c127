using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Jalsafen {
    /// <summary>
    /// The HUD's bitmap text: capitals, digits and punctuation drawn cell by cell with flat rects.
    /// Glyphs are 7 cells tall; accents sit in the 3 cells above and descents in the 2 below.
    /// Each glyph advances by its width plus one blank cell, and <see cref="Width"/> sums exactly
    /// those advances (without the trailing blank), so a line drawn at x spans x to x + Width.
    /// Bold thickens strokes inside each glyph's own box and outline/shadow sit outside the ink,
    /// so neither changes the measured width.
    /// </summary>
    public static class PixelFont {
        public const int Rows = 7, Above = 3, Below = 2;
        const int Space = 3, Unknown = 4;
        /// <summary>Bold widens every run by this share of a cell on each side, clamped to the glyph box.</summary>
        const float BoldGrow = 0.25f;

        struct Run { public int row; public int x0, x1; }
        sealed class Glyph { public int width; public Run[] runs; }

        /// <summary>
        /// Pairs of character and pattern; rows split on '|' and run top to bottom, '#' is ink.
        /// Seven rows for the body, two more for a descent. Every glyph has ink in its first and
        /// last column, so the measured box is the inked box.
        /// </summary>
        static readonly string[] letters = {
            "A", ".###.|#...#|#...#|#####|#...#|#...#|#...#",
            "B", "####.|#...#|#...#|####.|#...#|#...#|####.",
            "C", ".###.|#...#|#....|#....|#....|#...#|.###.",
            "D", "####.|#...#|#...#|#...#|#...#|#...#|####.",
            "E", "#####|#....|#....|####.|#....|#....|#####",
            "F", "#####|#....|#....|####.|#....|#....|#....",
            "G", ".###.|#...#|#....|#.###|#...#|#...#|.####",
            "H", "#...#|#...#|#...#|#####|#...#|#...#|#...#",
            "I", "###|.#.|.#.|.#.|.#.|.#.|###",
            "J", "..###|...#.|...#.|...#.|...#.|#..#.|.##..",
            "K", "#...#|#..#.|#.#..|##...|#.#..|#..#.|#...#",
            "L", "#....|#....|#....|#....|#....|#....|#####",
            "M", "#...#|##.##|#.#.#|#.#.#|#...#|#...#|#...#",
            "N", "#...#|#...#|##..#|#.#.#|#..##|#...#|#...#",
            "O", ".###.|#...#|#...#|#...#|#...#|#...#|.###.",
            "P", "####.|#...#|#...#|####.|#....|#....|#....",
            "Q", ".###.|#...#|#...#|#...#|#.#.#|#..#.|.##.#",
            "R", "####.|#...#|#...#|####.|#.#..|#..#.|#...#",
            "S", ".####|#....|#....|.###.|....#|....#|####.",
            "T", "#####|..#..|..#..|..#..|..#..|..#..|..#..",
            "U", "#...#|#...#|#...#|#...#|#...#|#...#|.###.",
            "V", "#...#|#...#|#...#|#...#|#...#|.#.#.|..#..",
            "W", "#...#|#...#|#...#|#.#.#|#.#.#|#.#.#|.#.#.",
            "X", "#...#|#...#|.#.#.|..#..|.#.#.|#...#|#...#",
            "Y", "#...#|#...#|.#.#.|..#..|..#..|..#..|..#..",
            "Z", "#####|....#|...#.|..#..|.#...|#....|#####",
            "0", ".###.|#...#|#..##|#.#.#|##..#|#...#|.###.",
            "1", ".#.|##.|.#.|.#.|.#.|.#.|###",
            "2", ".###.|#...#|....#|...#.|..#..|.#...|#####",
            "3", "####.|....#|....#|.###.|....#|....#|####.",
            "4", "...#.|..##.|.#.#.|#..#.|#####|...#.|...#.",
            "5", "#####|#....|####.|....#|....#|#...#|.###.",
            "6", "..##.|.#...|#....|####.|#...#|#...#|.###.",
            "7", "#####|....#|...#.|..#..|.#...|.#...|.#...",
            "8", ".###.|#...#|#...#|.###.|#...#|#...#|.###.",
            "9", ".###.|#...#|#...#|.####|....#|...#.|.##..",
            ".", ".|.|.|.|.|.|#",
            ",", "..|..|..|..|..|..|.#|.#|#.",
            ":", ".|#|.|.|.|#|.",
            ";", "..|.#|..|..|..|.#|.#|#.",
            "!", "#|#|#|#|#|.|#",
            "?", ".###.|#...#|....#|...#.|..#..|.....|..#..",
            "'", "#|#|.|.|.|.|.",
            "\"", "#.#|#.#|...|...|...|...|...",
            "-", "...|...|...|###|...|...|...",
            "+", ".....|..#..|..#..|#####|..#..|..#..|.....",
            "=", "....|....|####|....|####|....|....",
            "/", "....#|....#|...#.|..#..|.#...|#....|#....",
            "%", "##..#|##..#|...#.|..#..|.#...|#..##|#..##",
            "(", ".#|#.|#.|#.|#.|#.|.#",
            ")", "#.|.#|.#|.#|.#|.#|#.",
            "[", "##|#.|#.|#.|#.|#.|##",
            "]", "##|.#|.#|.#|.#|.#|##",
            "<", "...#|..#.|.#..|#...|.#..|..#.|...#",
            ">", "#...|.#..|..#.|...#|..#.|.#..|#...",
            "*", ".....|#.#.#|.###.|#####|.###.|#.#.#|.....",
            "#", ".#.#.|.#.#.|#####|.#.#.|#####|.#.#.|.#.#.",
            "&", ".##..|#..#.|#.#..|.#...|#.#.#|#..#.|.##.#",
            "$", "..#..|.####|#.#..|.###.|..#.#|####.|..#..",
            "_", "....|....|....|....|....|....|####",
            "·", ".|.|.|#|.|.|.",
            "•", "...|...|###|###|###|...|...",
            "…", ".....|.....|.....|.....|.....|.....|#.#.#",
            "×", ".....|#...#|.#.#.|..#..|.#.#.|#...#|.....",
            "–", "....|....|....|####|....|....|....",
            "—", ".....|.....|.....|#####|.....|.....|.....",
        };

        /// <summary>Combining marks (after decomposition) and their cells: accents take rows -3 and
        /// -2 above the cap, a cedilla the two descent rows.</summary>
        static readonly Dictionary<char, string> marks = new Dictionary<char, string> {
            { '\u0301', "..#|.#." },   // acute
            { '\u0300', "#..|.#." },   // grave
            { '\u0302', ".#.|#.#" },   // circumflex
            { '\u0303', ".#.#|#.#." }, // tilde
            { '\u0308', "...|#.#" },   // diaeresis
            { '\u0327', ".#|#." },     // cedilla
        };

        static readonly Dictionary<char, Glyph> glyphs = new Dictionary<char, Glyph>();
        static Dictionary<char, string> patterns;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState() { glyphs.Clear(); }

        static void AddRuns(List<Run> runs, string pattern, int firstRow, int offset) {
            string[] rows = pattern.Split('|');
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++) {
                    if (rows[r][c] != '#') continue;
                    int end = c;
                    while (end < rows[r].Length && rows[r][end] == '#') end++;
                    runs.Add(new Run { row = firstRow + r, x0 = offset + c, x1 = offset + end });
                    c = end;
                }
        }

        static Glyph Make(string pattern) {
            var runs = new List<Run>();
            AddRuns(runs, pattern, 0, 0);
            return new Glyph { width = pattern.Split('|')[0].Length, runs = runs.ToArray() };
        }

        /// <summary>
        /// The glyph for one character, upper-cased. An accented letter is its base letter with
        /// the marks above (or a cedilla below); anything else unknown is drawn as a hollow box.
        /// </summary>
        static Glyph For(char ch) {
            if (glyphs.TryGetValue(ch, out Glyph g)) return g;
            if (patterns == null) {
                patterns = new Dictionary<char, string>();
                for (int i = 0; i < letters.Length; i += 2) patterns[letters[i][0]] = letters[i + 1];
            }
            char up = char.ToUpperInvariant(ch);
            if (ch == ' ' || ch == '\u00a0') g = new Glyph { width = Space, runs = new Run[0] };
            else if (patterns.TryGetValue(up, out string p)) g = Make(p);
            else {
                string parts = up.ToString().Normalize(NormalizationForm.FormD);
                if (parts.Length > 1 && patterns.TryGetValue(parts[0], out string basePattern)) {
                    g = Make(basePattern);
                    var runs = new List<Run>(g.runs);
                    for (int i = 1; i < parts.Length; i++) {
                        if (!marks.TryGetValue(parts[i], out string mark)) continue;
                        int markWidth = mark.Split('|')[0].Length;
                        AddRuns(runs, mark, parts[i] == '\u0327' ? Rows : -Above, Mathf.Max(0, (g.width - markWidth) / 2));
                    }
                    g.runs = runs.ToArray();
                } else g = Make(BoxPattern());
            }
            glyphs[ch] = g;
            return g;
        }

        static string BoxPattern() {
            var sb = new StringBuilder();
            for (int r = 0; r < Rows; r++) {
                if (r > 0) sb.Append('|');
                sb.Append(r == 0 || r == Rows - 1 ? new string('#', Unknown) : "#" + new string('.', Unknown - 2) + "#");
            }
            return sb.ToString();
        }

        /// <summary>The string as drawn: localised (a `Loc.Raw` string stays as it is) and upper-cased.</summary>
        static string Resolve(string text) => string.IsNullOrEmpty(text) ? "" : (Loc.T(text) ?? "").ToUpperInvariant();

        static float Cells(string resolved) {
            int cells = 0;
            foreach (char ch in resolved) cells += For(ch).width + 1;
            return resolved.Length > 0 ? cells - 1 : 0;
        }

        /// <summary>Width of one line at `px` units per cell (one unit by default): every glyph and the one-cell gaps between them.</summary>
        public static float Width(string text, float px = 1f) => Cells(Resolve(text)) * px;

        /// <summary>
        /// Draws one line with its top at y, starting at x (or centred on x). Bold thickens the
        /// strokes inside each glyph's box; outline rings the ink with one dark cell.
        /// </summary>
        public static void Draw(float x, float y, string text, float px, Color color,
                                bool center = false, bool bold = false, bool outline = false) {
            if (Event.current != null && Event.current.type != EventType.Repaint) return;
            string s = Resolve(text);
            if (s.Length == 0 || px <= 0f || color.a <= 0f) return;
            float left = center ? x - Cells(s) * px / 2f : x;
            Color prior = GUI.color;
            // The caller's GUI alpha (a panel fading in or out) carries over to the text.
            color.a *= prior.a;
            try {
                if (outline) {
                    GUI.color = Dark(color);
                    DrawOutline(left, y, s, px);
                }
                GUI.color = color;
                float gx = left;
                foreach (char ch in s) {
                    Glyph g = For(ch);
                    foreach (Run r in g.runs) {
                        float x0 = r.x0, x1 = r.x1;
                        if (bold) { x0 = Mathf.Max(0f, x0 - BoldGrow); x1 = Mathf.Min(g.width, x1 + BoldGrow); }
                        Cell(new UnityEngine.Rect(gx + x0 * px, y + r.row * px, (x1 - x0) * px, px));
                    }
                    gx += (g.width + 1) * px;
                }
            } finally { GUI.color = prior; }
        }

        /// <summary>
        /// Physical-pixel path for <see cref="UxFont.DrawPixels"/>: x, y and `phys` are whole device
        /// pixels under an identity matrix. Every run grows `heavy` pixels to the right (the
        /// display-weight stud that UxFont adds to the measured width) and the shadow sits below
        /// the ink, so the line spans x to x + Width(text, phys) + heavy.
        /// </summary>
        public static void DrawUx(float x, float y, string text, float phys, Color color, bool shadow, float heavy) {
            string s = Resolve(text);
            if (s.Length == 0 || phys <= 0f || color.a <= 0f) return;
            Color prior = GUI.color;
            color.a *= prior.a;
            try {
                for (int layer = shadow ? 0 : 1; layer < 2; layer++) {
                    GUI.color = layer == 0 ? Dark(color) : color;
                    float drop = layer == 0 ? Mathf.Max(1f, heavy) : 0f;
                    float gx = x;
                    foreach (char ch in s) {
                        Glyph g = For(ch);
                        foreach (Run r in g.runs)
                            Cell(new UnityEngine.Rect(gx + r.x0 * phys, y + drop + r.row * phys,
                                                      (r.x1 - r.x0) * phys + heavy, phys));
                        gx += (g.width + 1) * phys;
                    }
                }
            } finally { GUI.color = prior; }
        }

        static Color Dark(Color c) => new Color(.025f, .025f, .045f, c.a * .9f);

        static void Cell(UnityEngine.Rect r) => GUI.DrawTexture(r, Texture2D.whiteTexture);

        // One shared mask for outlines: the line's ink cells grown by one cell in all eight
        // directions, drawn as horizontal runs so no outline cell is painted twice.
        static bool[] mask = new bool[0];

        static void DrawOutline(float left, float y, string s, float px) {
            int width = Mathf.RoundToInt(Cells(s)) + 2, top = -Above - 1, height = Above + Rows + Below + 2;
            if (mask.Length < width * height) mask = new bool[width * height];
            System.Array.Clear(mask, 0, width * height);
            int gx = 1;
            foreach (char ch in s) {
                Glyph g = For(ch);
                foreach (Run r in g.runs)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int c = gx + r.x0 - 1; c <= gx + r.x1; c++)
                            mask[(r.row + dy - top) * width + c] = true;
                gx += g.width + 1;
            }
            for (int row = 0; row < height; row++)
                for (int c = 0; c < width; c++) {
                    if (!mask[row * width + c]) continue;
                    int end = c;
                    while (end < width && mask[row * width + end]) end++;
                    Cell(new UnityEngine.Rect(left + (c - 1) * px, y + (row + top) * px, (end - c) * px, px));
                    c = end;
                }
        }
    }
}
