/*
 * Turns the pattern strings into one shared, point-filtered atlas and draws text from it with
 * immediate-mode GUI. Build runs on first use of any public method. It paints every pattern into
 * its own cell and records each character's width, extra height and texture coordinates in the
 * glyph dictionary. Text is first passed through Loc.T and upper-cased, so lookups only see
 * upper-case characters. Width measures text in source pixels; Draw uses that measure to pick a
 * horizontal scale, then draws a dark shadow pass and a coloured pass. Reset clears the atlas and
 * the dictionary so the next call rebuilds them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Small 8px bitmap font baked into a point-filtered atlas, with a
    /// one-pixel separator between glyphs.
    /// </summary>
    public static class StreamTotemFont
    {
        public const int SourceHeight = 8;

        /// <summary>
        /// overhang is how many rows a pattern has beyond the 8-row body: 0 for every entry except
        /// Í, which has 10 rows and so 2.
        /// </summary>
        private struct Glyph { public int width, overhang; public Rect uv; }
        static readonly Dictionary<char, Glyph> glyphs = new Dictionary<char, Glyph>();
        static Texture2D atlas;

        /// <summary>
        /// Entries alternate between character and pattern. Rows are split by '|' and run top to
        /// bottom, '#' marks a lit pixel, and a glyph's width is the length of its first row.
        /// </summary>
        static readonly string[] letters =
        {
            "0", ".#####.|#######|##...##|##...##|##...##|##...##|#######|.#####.",
            "1", ".##|###|.##|.##|.##|.##|###|###",
            "2", ".#####.|#######|....###|...###.|..###..|.###...|#######|#######",
            "3", "######.|#######|.....##|..#####|..#####|.....##|#######|######.",
            "4", "##..##.|##..##.|##..##.|#######|#######|....##.|....##.|....##.",
            "5", "#######|#######|##.....|######.|.######|.....##|#######|######.",
            "6", "..####.|.#####.|##.....|######.|#######|##...##|#######|.#####.",
            "7", "#######|#######|....###|...###.|..###..|.###...|.##....|.##....",
            "8", ".#####.|#######|##...##|.#####.|.#####.|##...##|#######|.#####.",
            "9", ".#####.|#######|##...##|#######|.######|.....##|.#####.|.####..",
            "+", ".##..|.##..|.##..|#####|#####|.##..|.##..|.##..",
            "%", "##...##|##..###|...###.|..###..|.###...|###....|##...##|.....##",
            "L", "##...|##...|##...|##...|##...|##...|#####|#####",
            "I", "####|####|.##.|.##.|.##.|.##.|####|####",
            "V", "##...##|##...##|##...##|##...##|.##.##.|.##.##.|..###..|..###..",
            "E", "#####|#####|##...|####.|####.|##...|#####|#####",
            "X", "##...##|.##.##.|.##.##.|..###..|..###..|.##.##.|.##.##.|##...##",
            "P", "#####.|######|##..##|##..##|######|#####.|##....|##....",
            "M", "##...##|###.###|#######|##.#.##|##...##|##...##|##...##|##...##",
            "Y", "##.##|##.##|#####|.###.|..##.|..##.|..##.|..##.",
            "T", "#####|#####|.##..|.##..|.##..|.##..|.##..|.##..",
            "H", "##..##|##..##|######|######|##..##|##..##|##..##|##..##",
            "C", ".#####|######|##....|##....|##....|##....|######|.#####",
            "O", ".####.|######|##..##|##..##|##..##|##..##|######|.####.",
            "Í", "...#|..##|####|####|.##.|.##.|.##.|.##.|####|####"
        };

        /// <summary>
        /// Each glyph sits 1 px in from its cell corner, so patterns up to 9 wide and 11 tall keep
        /// at least one empty pixel before the next glyph.
        /// </summary>
        const int CellWidth = 10, CellHeight = 12, Columns = 16;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            atlas = null;
            glyphs.Clear();
        }

        static void Build()
        {
            // The atlas doubles as the built flag; Reset clears it together with the dictionary so
            // the two stay in step.
            if (atlas) return;
            int count = letters.Length / 2;
            // With 25 entries and 16 columns this gives 2 rows, an atlas of 160 by 24 pixels.
            int rows = Mathf.CeilToInt(count / (float)Columns);
            int width = Columns * CellWidth, height = rows * CellHeight;
            atlas = new Texture2D(width, height, TextureFormat.RGBA32, false);
            atlas.name = "StreamTotemFont";
            atlas.filterMode = FilterMode.Point;
            atlas.wrapMode = TextureWrapMode.Clamp;
            // Clears to transparent black so the unset texels between glyphs stay invisible.
            atlas.SetPixels32(new Color32[width * height]);

            for (int index = 0; index < count; index++)
            {
                var rows8 = letters[index * 2 + 1].Split('|');
                int left = index % Columns * CellWidth + 1;
                // Entry 17 ('P') lands at column 1, row 1, so left = 11 and bottom = 13.
                int bottom = index / Columns * CellHeight + 1;
                int glyphWidth = rows8[0].Length;
                for (int y = 0; y < rows8.Length; y++)
                    for (int x = 0; x < glyphWidth; x++)
                        if (rows8[y][x] == '#')
                        {
                            // Upper half full white, lower half slightly dimmer.
                            byte value = y < rows8.Length / 2 ? (byte)255 : (byte)244;
                            // Texture rows count upward, so pattern row 0 goes to the highest
                            // texel of the glyph; for the 10-row Í the first five rows are full
                            // white.
                            atlas.SetPixel(left + x, bottom + rows8.Length - 1 - y, new Color32(value, value, value, 255));
                        }
                // A repeated character would overwrite its earlier entry.
                glyphs[letters[index * 2][0]] = new Glyph
                {
                    width = glyphWidth,
                    overhang = rows8.Length - SourceHeight,
                    uv = new Rect((float)left / width, (float)bottom / height, (float)glyphWidth / width, (float)rows8.Length / height)
                };
            }
            // Uploads without mipmaps and drops the CPU copy; nothing writes to the atlas
            // afterwards, because Build returns early once it exists.
            atlas.Apply(false, true);
        }

        static string Resolve(string text)
        {
            // Null becomes an empty string. Upper-casing matters because the table holds only
            // capitals, and ToUpperInvariant also maps í to Í.
            return Loc.T(text ?? "").ToUpperInvariant();
        }

        public static bool Supports(string text)
        {
            Build();
            string value = Resolve(text);
            foreach (char ch in value)
                if (ch != ' ' && !glyphs.ContainsKey(ch)) return false;
            return true;
        }

        /// <summary>Advance width in source pixels: glyph widths plus a one-pixel
        /// separator between glyphs. Unknown characters count as 4 pixels.</summary>
        public static float Width(string text, float sourceScale = 1f, bool numeric = false)
        {
            Build();
            string value = Resolve(text);
            float sourceWidth = 0f;
            const float space = 1f;
            foreach (char ch in value) sourceWidth += (glyphs.TryGetValue(ch, out Glyph g) ? g.width : 4) + space;
            // Drops the separator after the last character, and empty text gives 0: "10" measures
            // 3 + 1 + 7 + 1 − 1 = 11.
            return Mathf.Max(0f, sourceWidth - (value.Length > 0 ? space : 0f)) * sourceScale;
        }

        /// <summary>Width of the text at the given body height, before fitting
        /// it into a cell.</summary>
        public static float NaturalWidth(string text, float bodyHeight, bool numeric = false)
        {
            // "10" at bodyHeight 16 gives 11 × 2 × 0.92 = 20.24.
            return Width(text) * (bodyHeight / SourceHeight) * (numeric ? .87f : .92f);
        }

        public struct Metrics
        {
            /// <summary>
            /// ink covers the body plus any overhang; drawn is one pixel taller so it includes the
            /// shadow.
            /// </summary>
            public Rect ink;
            public Rect drawn;
            /// <summary>
            /// xScale is the horizontal factor actually used; yScale is the vertical factor
            /// bodyHeight / 8.
            /// </summary>
            public float xScale, yScale, bodyHeight;
        }

        /// <summary>Draws the text centred in the cell with a dark drop shadow,
        /// narrowing it horizontally when it would not fit.</summary>
        public static StreamTotemFont.Metrics Draw(Rect cell, string text,
            float bodyHeight, Color color, bool numeric = false)
        {
            Build();
            string value = Resolve(text);
            float sourceWidth = Width(Loc.Raw(value), 1f, numeric);
            // Despite its name, this local is the vertical factor; the horizontal one is scale,
            // below.
            float xScale = bodyHeight / SourceHeight;
            float maxScale = numeric ? .87f : .92f;
            // The horizontal scale is the smaller of the narrowed natural scale and the scale that
            // fits the cell. "10" at bodyHeight 16 gets 1.84 in a 30 px cell but 15 / 11 ≈ 1.36 in
            // a 15 px cell, while its height stays 16.
            float scale = Mathf.Min(xScale * maxScale, cell.width / Mathf.Max(1f, sourceWidth));
            int overhang = 0;
            foreach (char ch in value) if (glyphs.TryGetValue(ch, out Glyph g)) overhang = Mathf.Max(overhang, g.overhang);
            // The total height grows by the tallest overhang, so a string containing Í is 2 ×
            // yScale taller.
            float advance = bodyHeight + overhang * xScale;
            float width = sourceWidth * scale;
            // Numeric text is nudged left by a twentieth of the body height; rounding keeps glyph
            // edges on whole pixels.
            float left = Mathf.Round(cell.center.x - (numeric ? bodyHeight / 20f : 0f) - width * 0.5f);
            // Centres the text together with the 1 px shadow below it.
            float top = Mathf.Round(cell.center.y - (advance + 1f) * 0.5f);
            // ink marks the top of the shared 8-row body; glyphs with overhang start higher so
            // every body row lines up.
            float ink = top + overhang * xScale;
            var metrics = new StreamTotemFont.Metrics {
                ink = new Rect(left, top, width, advance),
                drawn = new Rect(left, top, width, advance + 1f),
                xScale = scale,
                yScale = xScale, bodyHeight = bodyHeight
            };
            Color prior = GUI.color;
            // finally restores the caller's GUI colour even if a draw call throws.
            try
            {
                // Layer 0 is the shadow, drawn 1 px lower at 90% of the text alpha; layer 1 is the
                // text in the given colour.
                for (int layer = 0; layer < 2; layer++)
                {
                    GUI.color = layer == 0 ? new Color(.025f, .025f, .045f, color.a * .9f) : color;
                    float x = left;
                    foreach (char ch in value)
                        if (glyphs.TryGetValue(ch, out Glyph g))
                        {
                            GUI.DrawTextureWithTexCoords(new Rect(x, ink - g.overhang * xScale + (layer == 0 ? 1 : 0),
                                g.width * scale, (SourceHeight + g.overhang) * xScale), atlas, g.uv, true);
                            // The advance includes the 1-pixel separator; characters without a
                            // glyph, spaces included, leave a 5-pixel gap, matching Width.
                            x += (g.width + 1) * scale;
                        }
                        else x += (4 + 1) * scale;
                }
            }
            finally { GUI.color = prior; }
            return metrics;
        }
    }
}
