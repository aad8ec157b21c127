/*
 * Turns an ability glyph name into 48x48 RGBA bytes in two stages. Labels runs Draw against a
 * fresh Painter, which strokes the glyph onto a byte label map on the 16-cell grid at 3 pixels per
 * cell, and caches the map per name. Paint and PaintEmblem then make a Color canvas: a framed
 * plate for Paint, an all-transparent one for PaintEmblem. Compose lays the labelled glyph over
 * that canvas, and Bytes packs the result row by row. The label cache is static and is emptied at
 * the start of play.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The 48px skill art of the items-16 look. Each ability glyph is the same drawing as the
    /// 16px icon (Icons.Ability), laid out on the 16-cell grid but stroked at 48px, so diagonals
    /// and rings come out smooth. A glyph is first a label map (which part each pixel belongs
    /// to: ink, accent, shade, wood or one of the fixed element colours); Paint colours it onto a
    /// plate framed in the tier's edge colour, PaintEmblem onto nothing. Output is RGBA bytes,
    /// top row first. Glyphs without a drawing have no labels (null), and callers fall back.
    /// </summary>
    public static class SkillArt16
    {
        public const int Size = 48;
        /// <summary>
        /// Pixels per grid cell, 48 / 16 = 3. Grid cell 5 covers pixels 15..17 and its centre sits
        /// at 16.5.
        /// </summary>
        const float Cell = Size / 16f;

        // Part labels. 0 is empty; fixed colours start at Fixed.
        const byte Ink = 1, Accent = 2, Shade = 3, Wood = 4, Fixed = 5;
        /// <summary>
        /// Entry i is the colour of label Fixed + i, so this list and the named constants below
        /// must stay in the same order.
        /// </summary>
        static readonly Color[] FixedColors =
        {
            Art.Hex("ff7a2a"), Art.Hex("ffd24a"), Art.Hex("3aa8ff"), Art.Hex("bff0ff"), Art.Hex("8a8aa0"),
            Art.Hex("6a6a80"), Art.Hex("a0a0b8"), Art.Hex("e0361a"), Art.Hex("ffb04a"), Color.black,
            Art.Hex("ffe08a"), Art.Hex("fff0b0"), Art.Hex("f0d890"), Art.Hex("b03a2a"), Art.Hex("b8c0cc"),
        };
        const byte Orange = Fixed, Yellow = Fixed + 1, Blue = Fixed + 2, Ice = Fixed + 3, Smoke1 = Fixed + 4,
            Smoke2 = Fixed + 5, Smoke3 = Fixed + 6, Red = Fixed + 7, Amber = Fixed + 8, Black = Fixed + 9,
            Sun = Fixed + 10, SunPale = Fixed + 11, Paper = Fixed + 12, Seal = Fixed + 13, Steel = Fixed + 14;

        /// <summary>
        /// Keyed by glyph name. A null entry is stored for names Draw does not know, so the switch
        /// runs only once per name.
        /// </summary>
        static readonly Dictionary<string, byte[]> labels = new Dictionary<string, byte[]>();

        /// <summary>
        /// Runs as play starts, so maps cached in an earlier session are dropped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState() { labels.Clear(); }

        /// <summary>The glyph's label map (Size x Size, top row first), or null when it has no drawing.</summary>
        public static byte[] Labels(string glyph)
        {
            // Returns early because a Dictionary cannot take a null key. Nothing is cached for
            // these names.
            if (string.IsNullOrEmpty(glyph)) return null;
            if (labels.TryGetValue(glyph, out var cached)) return cached;
            var p = new Painter();
            byte[] result = Draw(glyph, p) ? p.map : null;
            // The same array goes to every caller, so writing into a returned map would change
            // every later Paint of that glyph.
            labels[glyph] = result;
            return result;
        }

        /// <summary>
        /// The skill icon: a rounded plate tinted by the accent, framed in the edge colour (wider
        /// and studded at higher tiers), with the glyph outlined and lit on top.
        /// </summary>
        public static byte[] Paint(string glyph, float r, float g, float b, int tier, float er, float eg, float eb)
        {
            byte[] map = Labels(glyph);
            if (map == null) return null;
            Color accent = new Color(r, g, b, 1f), edge = new Color(er, eg, eb, 1f);
            // The tier is clamped to 0..4. Tier 2 and up widen the frame, and tier 3 and up add
            // corner studs.
            tier = Mathf.Clamp(tier, 0, 4);
            var px = new Color[Size * Size];
            float rim = tier >= 2 ? 3f : 2f;
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // d is the signed distance to the rounded square with corner radius 6. Pixels
                    // with d > 0 keep the default Color (0,0,0,0) and stay transparent.
                    float d = RoundedDistance(x, y, 6f);
                    if (d > 0f) continue;
                    Color c;
                    // Bands by depth. Tier 0 gives rim 2: d in (-2, 0] is the frame, (-3, -2] is a
                    // one-pixel dark line, and anything deeper is the bowl. The frame's upper half
                    // is lifted 15% toward white.
                    if (d > -rim) c = Color.Lerp(edge, Color.white, y < Size / 2 ? 0.15f : 0f);
                    else if (d > -rim - 1f) c = new Color(0.05f, 0.04f, 0.08f, 1f);
                    else
                    {
                        // A dithered bowl of the accent over the dark plate, lighter toward the centre.
                        float u = (x - 23.5f) / 24f, v = (y - 26f) / 24f;
                        // The bowl is centred at (23.5, 26), slightly below the middle. It is
                        // about 0.55 at that centre and falls to 0 at distance 24. A Bayer dither
                        // is added, and the sum is rounded to quarter steps for the banded lerp.
                        float bowl = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v)) * 0.55f + Art.Bayer(x, y) * 0.12f;
                        c = Color.Lerp(Art.Hex("0e1018"), Color.Lerp(Art.Hex("2a3048"), accent, 0.45f), Mathf.Round(bowl * 4f) / 4f);
                    }
                    c.a = 1f;
                    px[y * Size + x] = c;
                }
            // Tier 3 and up stud the four corners of the frame.
            if (tier >= 3)
                foreach (var s in new[] { new Vector2Int(5, 5), new Vector2Int(Size - 7, 5), new Vector2Int(5, Size - 7), new Vector2Int(Size - 7, Size - 7) })
                    for (int dy = 0; dy < 2; dy++) for (int dx = 0; dx < 2; dx++) px[(s.y + dy) * Size + s.x + dx] = Color.Lerp(edge, Color.white, 0.5f);
            // plate is true here, so Compose also casts the glyph's shadow onto the plate.
            Compose(map, accent, px, true);
            return Bytes(px);
        }

        /// <summary>The glyph alone on a transparent field, outlined, for notices.</summary>
        public static byte[] PaintEmblem(string glyph, float r, float g, float b)
        {
            byte[] map = Labels(glyph);
            if (map == null) return null;
            // A new Color array is all (0,0,0,0). Only outline and glyph pixels end up opaque, and
            // no shadow is drawn.
            var px = new Color[Size * Size];
            Compose(map, new Color(r, g, b, 1f), px, false);
            return Bytes(px);
        }

        /// <summary>Signed distance to a rounded square filling the canvas (negative inside).</summary>
        static float RoundedDistance(int x, int y, float radius)
        {
            // qx and qy say how far the pixel centre lies beyond the inner square, which spans 18
            // pixels from the centre. For pixel (0,0), qx = qy = 23.5 - 18 = 5.5, so outside is
            // about 7.78 and d is about 1.78: that corner pixel is cut. For pixel (0,24), qx = 5.5
            // and qy = -17.5, so d = -0.5: it is inside, on the frame.
            float half = Size / 2f, qx = Mathf.Abs(x + 0.5f - half) - (half - radius), qy = Mathf.Abs(y + 0.5f - half) - (half - radius);
            float outside = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude;
            return outside + Mathf.Min(Mathf.Max(qx, qy), 0f) - radius;
        }

        /// <summary>
        /// Lays the glyph over px: a dark outline around it, a drop shadow below-right on a plate,
        /// its parts coloured, lit along upper edges and shaded along lower ones.
        /// </summary>
        static void Compose(byte[] map, Color accent, Color[] px, bool plate)
        {
            // The Shade label takes the accent darkened 40%. Wood and Ink are fixed tones.
            Color ink = Art.Hex("f4eee0"), dark = Color.Lerp(accent, Color.black, 0.4f), wood = Art.Hex("c49060");
            Color outline = new Color(0.05f, 0.04f, 0.08f, 1f);
            // Cells off the canvas count as empty, so glyph pixels on the border get the top and
            // bottom edge lighting.
            bool At(int x, int y) => x >= 0 && y >= 0 && x < Size && y < Size && map[y * Size + x] != 0;
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // The first pass touches only empty pixels. A glyph pixel two up and two left
                    // darkens this one, so the shadow falls down-right. Any of the eight
                    // neighbours being glyph then overwrites it with the outline, so the shadow
                    // shows only beyond the one-pixel outline.
                    if (At(x, y)) continue;
                    int i = y * Size + x;
                    if (plate && At(x - 2, y - 2)) px[i] = Color.Lerp(px[i], Color.black, 0.5f);
                    if (At(x + 1, y) || At(x - 1, y) || At(x, y + 1) || At(x, y - 1)
                        || At(x + 1, y + 1) || At(x - 1, y - 1) || At(x + 1, y - 1) || At(x - 1, y + 1))
                        px[i] = outline;
                }
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // The second pass colours the glyph's own pixels, which the first pass never
                    // wrote.
                    byte label = map[y * Size + x];
                    if (label == 0) continue;
                    // Labels from Fixed upward index FixedColors. The index is clamped to the last
                    // entry, so a label past the table takes the last colour.
                    Color c = label == Ink ? ink : label == Accent ? accent : label == Shade ? dark : label == Wood ? wood
                        : FixedColors[Mathf.Min(label - Fixed, FixedColors.Length - 1)];
                    // A pixel with nothing above it in the glyph is lit 30%. Otherwise, one with
                    // nothing below it is darkened 25%. A run one pixel tall counts only as lit.
                    if (!At(x, y - 1)) c = Color.Lerp(c, Color.white, 0.3f);
                    else if (!At(x, y + 1)) c = Color.Lerp(c, Color.black, 0.25f);
                    c.a = 1f;
                    px[y * Size + x] = c;
                }
        }

        static byte[] Bytes(Color[] px)
        {
            var bytes = new byte[Size * Size * 4];
            for (int i = 0; i < px.Length; i++)
            {
                // The implicit Color to Color32 conversion clamps each channel and scales it to
                // 0..255. Bytes are written R, G, B, A for index y*Size + x, with y 0 first.
                Color32 c = px[i];
                bytes[i * 4] = c.r; bytes[i * 4 + 1] = c.g; bytes[i * 4 + 2] = c.b; bytes[i * 4 + 3] = c.a;
            }
            return bytes;
        }

        /// <summary>Strokes on the 16-cell grid of the small icons, rendered at 48px.</summary>
        sealed class Painter
        {
            /// <summary>
            /// Holds one label per pixel, with 0 for empty. Later strokes overwrite earlier ones,
            /// and drawing with label 0 erases.
            /// </summary>
            public readonly byte[] map = new byte[Size * Size];

            /// <summary>
            /// Writes outside the 48x48 canvas are dropped.
            /// </summary>
            void Px(int x, int y, byte label) { if (x >= 0 && y >= 0 && x < Size && y < Size) map[y * Size + x] = label; }

            /// <summary>The cell's centre in pixels.</summary>
            static Vector2 C(float x, float y) => new Vector2((x + 0.5f) * Cell, (y + 0.5f) * Cell);

            /// <summary>
            /// One cell, which is a 3x3 pixel block.
            /// </summary>
            public void Dot(float x, float y, byte label) => Fill(x, y, x, y, label);

            public void Fill(float x0, float y0, float x1, float y1, byte label)
            {
                // Covers cells x0..x1 and y0..y1 inclusive. Fill(6, 11, 9, 13) sets pixels x
                // 18..29 and y 33..41.
                for (int y = Mathf.RoundToInt(y0 * Cell); y < Mathf.RoundToInt((y1 + 1) * Cell); y++)
                    for (int x = Mathf.RoundToInt(x0 * Cell); x < Mathf.RoundToInt((x1 + 1) * Cell); x++) Px(x, y, label);
            }

            /// <summary>A stroke one cell thick between the two cells' centres.</summary>
            public void Line(float x0, float y0, float x1, float y1, byte label)
            {
                Vector2 a = C(x0, y0), b = C(x1, y1), d = b - a;
                // len2 has a floor so a line from a cell to itself does not divide by zero and
                // draws a small disc. The radius is 1.65 pixels, so strokes are about 3.3 pixels
                // wide.
                float len2 = Mathf.Max(0.0001f, d.sqrMagnitude), radius = Cell * 0.55f;
                int minX = Mathf.FloorToInt(Mathf.Min(a.x, b.x) - radius), maxX = Mathf.CeilToInt(Mathf.Max(a.x, b.x) + radius);
                int minY = Mathf.FloorToInt(Mathf.Min(a.y, b.y) - radius), maxY = Mathf.CeilToInt(Mathf.Max(a.y, b.y) + radius);
                for (int y = minY; y <= maxY; y++)
                    for (int x = minX; x <= maxX; x++)
                    {
                        Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                        // q is the nearest point on the segment, found by clamping the projection
                        // of p onto d to 0..1.
                        Vector2 q = a + d * Mathf.Clamp01(Vector2.Dot(p - a, d) / len2);
                        if ((p - q).sqrMagnitude <= radius * radius) Px(x, y, label);
                    }
            }

            /// <summary>A disc, or a ring about a cell wide, around the cell centre.</summary>
            public void Circle(float cx, float cy, float r, byte label, bool fill)
            {
                Vector2 c = C(cx, cy);
                // r is in cells. A disc reaches r*3 + 0.9 pixels. A ring is the band within 1.65
                // pixels of r*3. The scan box is padded by a cell on each side.
                float rr = r * Cell;
                for (int y = Mathf.FloorToInt(c.y - rr - Cell); y <= Mathf.CeilToInt(c.y + rr + Cell); y++)
                    for (int x = Mathf.FloorToInt(c.x - rr - Cell); x <= Mathf.CeilToInt(c.x + rr + Cell); x++)
                    {
                        float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), c);
                        if (fill ? d <= rr + Cell * 0.3f : Mathf.Abs(d - rr) < Cell * 0.55f) Px(x, y, label);
                    }
            }

            /// <summary>A shaft and an L-shaped head at the far end.</summary>
            public void Arrow(float x0, float y0, float x1, float y1, byte shaft, byte head)
            {
                Line(x0, y0, x1, y1, shaft);
                // Mathf.Sign(0) returns 1, so the zero checks make dx or dy 0 along an axis with
                // no travel. For Arrow(3, 3, 12, 12), the head strokes run from (10,12) and from
                // (12,10) to the tip at (12,12).
                float dx = Mathf.Sign(x1 - x0) * (x1 == x0 ? 0 : 1), dy = Mathf.Sign(y1 - y0) * (y1 == y0 ? 0 : 1);
                Line(x1 - 2f * dx, y1, x1, y1, head);
                Line(x1, y1 - 2f * dy, x1, y1, head);
            }
        }

        /// <summary>
        /// Gives a point r cells from (cx, cy) at the angle in radians, rounded to whole cells.
        /// Since y grows downward, positive angles turn clockwise on screen. Polar(8, 8, 6, π/3)
        /// gives (11, 13).
        /// </summary>
        static Vector2 Polar(float cx, float cy, float r, float angle) =>
            new Vector2(cx + Mathf.Round(Mathf.Cos(angle) * r), cy + Mathf.Round(Mathf.Sin(angle) * r));

        /// <summary>The glyph drawings, one per ability glyph name; false when there is none.</summary>
        static bool Draw(string glyph, Painter p)
        {
            // Calls run in order and later strokes cover earlier ones. An unknown name returns
            // false, and Labels then caches null for it.
            switch (glyph)
            {
                case "arrow": p.Arrow(3, 3, 12, 12, Wood, Ink); break;
                case "charged": p.Arrow(2, 4, 13, 11, Accent, Ink); p.Line(2, 5, 13, 12, Accent); p.Dot(4, 12, Ink); p.Dot(11, 3, Ink); break;
                case "roll":
                    for (int i = 0; i < 2; i++) { p.Line(4 + i * 5, 3, 8 + i * 5, 8, Accent); p.Line(8 + i * 5, 8, 4 + i * 5, 13, Accent); }
                    break;
                case "fan": p.Arrow(3, 3, 8, 13, Wood, Accent); p.Arrow(3, 3, 13, 11, Wood, Accent); p.Arrow(3, 3, 13, 5, Wood, Accent); break;
                case "trap":
                    // Five slanted teeth 3 cells apart hang below a two-row wooden bar.
                    for (int j = 0; j < 5; j++) p.Line(2 + j * 3, 4, 3 + j * 3, 11, Ink);
                    p.Line(1, 4, 14, 4, Wood); p.Line(1, 3, 14, 3, Wood); break;
                case "rain":
                    for (int k = 0; k < 4; k++) p.Arrow(4 + k * 3, 14, 2 + k * 3, 3 + (k % 2) * 2, Accent, Ink);
                    break;
                case "block":
                case "shield":
                    // Rows 3..13 of the shield. The half width stays 5 through row 8 and then
                    // narrows by one per row, down to 1 at row 13. Every third row is Accent and
                    // the rest are Shade.
                    for (int l = 3; l < 14; l++) { int hw = l < 9 ? 5 : 5 - (l - 9); p.Fill(8 - hw, l, 7 + hw, l, l % 3 == 0 ? Accent : Shade); }
                    p.Line(7, 4, 7, 12, Ink); p.Line(4, 7, 11, 7, Ink); break;
                case "sword": p.Line(3, 3, 12, 12, Ink); p.Line(4, 3, 12, 11, Steel); p.Line(2, 10, 6, 14, Wood); p.Dot(3, 12, Accent); p.Dot(2, 13, Accent); break;
                case "charge":
                    for (int n = 0; n < 3; n++) { p.Line(3 + n * 4, 3, 6 + n * 4, 8, Accent); p.Line(6 + n * 4, 8, 3 + n * 4, 13, Accent); }
                    p.Fill(1, 7, 3, 9, Ink); break;
                case "whirl": p.Circle(8, 8, 6, Accent, false); p.Circle(8, 8, 3, Ink, false); p.Line(8, 2, 13, 2, Ink); p.Line(8, 14, 3, 14, Ink); break;
                // Rings of radius 5, 7.5 and 10 cells around (5, 8). The Fill with label 0 then
                // clears columns 0..4, which is pixels 0..14.
                case "cry":
                    for (int o = 0; o < 3; o++) p.Circle(5, 8, 5 + o * 2.5f, Ink, false);
                    // Only the arcs right of the core remain.
                    p.Fill(0, 0, 4, 15, 0); p.Circle(5, 8, 3, Accent, true); break;
                case "fissure":
                    p.Line(8, 15, 6, 10, Accent); p.Line(6, 10, 9, 6, Accent); p.Line(9, 6, 7, 1, Accent);
                    p.Line(2, 13, 4, 9, Shade); p.Line(13, 13, 11, 9, Shade); p.Fill(6, 11, 9, 13, Ink); break;
                case "daggers": p.Line(3, 12, 10, 3, Ink); p.Line(6, 12, 13, 3, Ink); p.Line(2, 13, 4, 11, Wood); p.Line(5, 13, 7, 11, Wood); break;
                case "knives": for (int q = -1; q <= 1; q++) p.Arrow(8, 14, 8 + q * 5, 3, Ink, Accent); break;
                case "blink":
                    p.Circle(4, 10, 2, Shade, true); p.Circle(12, 5, 2, Accent, true);
                    for (int q = 0; q < 4; q++) p.Dot(5 + q * 2, 9 - q, Ink);
                    break;
                case "dance":
                    for (int r = 0; r < 4; r++)
                    {
                        // Four discs zig-zag between rows 4 and 11, three cells apart, each joined
                        // to the next by an Ink line.
                        p.Circle(3 + r * 3, 4 + (r % 2) * 7, 1f, Accent, true);
                        if (r < 3) p.Line(3 + r * 3, 4 + (r % 2) * 7, 6 + r * 3, 4 + ((r + 1) % 2) * 7, Ink);
                    }
                    break;
                case "smoke": p.Circle(6, 8, 4f, Smoke1, true); p.Circle(10, 9, 4f, Smoke2, true); p.Circle(8, 5, 3f, Smoke3, true); break;
                case "lotus":
                    // Six spokes 60° apart alternate Accent and Ink. Spoke 0 ends at (14, 8).
                    for (int s = 0; s < 6; s++) { Vector2 e = Polar(8, 8, 6, s * Mathf.PI / 3f); p.Line(8, 8, e.x, e.y, s % 2 == 0 ? Accent : Ink); }
                    break;
                case "parry": p.Line(2, 13, 13, 2, Ink); p.Line(2, 2, 13, 13, Accent); p.Circle(8, 8, 2f, Ink, true); break;
                case "bolt": p.Circle(9, 9, 3f, Accent, true); p.Circle(9, 9, 1.5f, Ink, true); p.Line(2, 2, 6, 6, Shade); p.Line(3, 1, 7, 5, Shade); break;
                case "weave": p.Circle(5, 10, 3f, Orange, true); p.Circle(11, 10, 3f, Blue, true); p.Circle(8, 5, 3f, Ice, true); p.Circle(8, 8, 1.5f, Ink, true); break;
                case "mist": p.Circle(8, 8, 5f, Accent, false); p.Circle(8, 8, 2f, Ink, false); p.Dot(3, 3, Ink); p.Dot(13, 12, Ink); break;
                case "flame": p.Circle(8, 6, 4f, Orange, true); p.Circle(8, 7, 2.5f, Yellow, true); p.Line(8, 1, 8, 4, Orange); p.Circle(8, 7, 1f, Ink, true); break;
                case "drop": p.Circle(8, 6, 4f, Blue, true); p.Line(8, 14, 5, 9, Blue); p.Line(8, 14, 11, 9, Blue); p.Fill(7, 10, 9, 12, Blue); p.Dot(6, 5, Ink); break;
                case "snow": p.Line(8, 1, 8, 14, Ice); p.Line(2, 4, 14, 11, Ice); p.Line(2, 11, 14, 4, Ice); p.Circle(8, 8, 1f, Ink, true); break;
                case "leap": p.Line(2, 13, 6, 4, Accent); p.Line(6, 4, 10, 4, Accent); p.Line(10, 4, 13, 13, Accent); p.Fill(4, 13, 12, 14, Ink); p.Dot(13, 13, Ink); break;
                case "berserk":
                    p.Circle(8, 8, 5f, Red, true); p.Circle(8, 8, 3f, Amber, true);
                    p.Line(5, 6, 7, 7, Black); p.Line(11, 6, 9, 7, Black); p.Line(6, 11, 10, 11, Black); break;
                case "lunge": p.Arrow(1, 8, 14, 8, Shade, Ink); p.Line(1, 6, 10, 6, Accent); p.Line(1, 10, 10, 10, Accent); break;
                case "clone": p.Circle(5, 7, 2f, Ink, true); p.Fill(4, 9, 6, 14, Ink); p.Circle(11, 7, 2f, Accent, true); p.Fill(10, 9, 12, 14, Accent); break;
                case "mark": p.Circle(8, 8, 6f, Accent, false); p.Line(4, 4, 12, 12, Ink); p.Line(12, 4, 4, 12, Ink); p.Circle(8, 8, 1.5f, Accent, true); break;
                case "wall":
                    // Five slanted Ice strokes rise alternately to rows 3 and 6 from an Ink base
                    // line.
                    for (int u = 0; u < 5; u++) p.Line(2 + u * 3, 14, 3 + u * 3, 3 + (u % 2) * 3, Ice);
                    p.Line(1, 14, 14, 14, Ink); break;
                case "sun":
                    p.Circle(8, 6, 3f, Sun, true); p.Fill(7, 9, 9, 15, SunPale);
                    // Eight Ink dots at 45° steps, five cells from the sun's centre.
                    for (int v = 0; v < 8; v++) { Vector2 e = Polar(8, 6, 5, v * Mathf.PI / 4f); p.Dot(e.x, e.y, Ink); }
                    break;
                case "spirits": p.Circle(5, 9, 2.5f, Orange, true); p.Circle(11, 6, 2.5f, Orange, true); p.Dot(5, 9, Ink); p.Dot(11, 6, Ink); break;
                case "invoke":
                    p.Circle(8, 8, 6f, Accent, false); p.Circle(5, 6, 1.5f, Ice, true); p.Circle(11, 6, 1.5f, Blue, true); p.Circle(8, 11, 1.5f, Orange, true); break;
                case "ward": p.Fill(4, 2, 11, 13, Paper); p.Line(6, 4, 9, 4, Seal); p.Line(7, 6, 8, 11, Seal); p.Line(5, 8, 10, 8, Seal); break;
                case "scythe":
                    p.Line(3, 14, 10, 2, Wood); p.Line(4, 14, 11, 2, Shade);
                    // Nine blade dots trace a flattened arc. Angles run from 0.2 to 2.5 radians,
                    // and each dot sits at x = 10 - round(7·cos), y = 2 + round(3·sin). The first
                    // lands at (3, 3).
                    for (int x = 0; x < 9; x++) { float ang = Mathf.Lerp(0.2f, 2.5f, x / 8f); p.Dot(10 - Mathf.Round(Mathf.Cos(ang) * 7), 2 + Mathf.Round(Mathf.Sin(ang) * 3), Ink); }
                    p.Line(3, 2, 9, 1, Accent); p.Dot(10, 2, Accent); break;
                case "chain":
                    // Mathf.Round sends .5 to the even number, so the five link centres are
                    // (3,12), (5,10), (8,7), (11,4) and (13,2), alternating Ink and Accent.
                    for (int z = 0; z < 5; z++) p.Circle(3 + Mathf.Round(z * 2.5f), 12 - Mathf.Round(z * 2.5f), 1.4f, z % 2 == 0 ? Ink : Accent, false);
                    p.Circle(14, 1, 1.2f, Accent, true); break;
                case "phase":
                    for (int a = 0; a < 3; a++) { p.Dot(2 + a * 2, 8 + a % 2, Accent); p.Dot(2 + a * 2, 11, Shade); }
                    // The two label 0 dots cut notches into the foot of the Ink body.
                    p.Circle(10, 6, 2.5f, Ink, true); p.Fill(8, 8, 12, 13, Ink); p.Dot(9, 13, 0); p.Dot(11, 13, 0); break;
                case "raise":
                    p.Line(1, 13, 14, 13, Shade); p.Line(1, 14, 14, 14, Wood);
                    p.Circle(8, 7, 2.5f, Accent, true); p.Fill(6, 9, 10, 12, Accent); p.Dot(7, 7, Ink); p.Dot(9, 7, Ink);
                    p.Line(8, 1, 8, 3, Ink); p.Line(6, 3, 8, 1, Ink); p.Line(10, 3, 8, 1, Ink); break;
                case "shift":
                    p.Circle(4, 6, 2f, Ink, true); p.Fill(3, 8, 5, 13, Ink); p.Arrow(6, 8, 10, 8, Accent, Accent);
                    p.Circle(12, 7, 3f, Accent, true); p.Dot(11, 6, Ink); p.Dot(13, 6, Ink); p.Line(10, 3, 11, 5, Accent); p.Line(14, 3, 13, 5, Accent); break;
                case "requiem":
                    p.Fill(2, 6, 5, 11, Shade); p.Fill(3, 7, 4, 10, Accent); p.Line(2, 5, 5, 5, Wood);
                    for (int b = 0; b < 3; b++)
                    {
                        // Three notes step down and right from (8, 4). The middle one is Ink. Each
                        // has a Shade bar on its left whose row follows b*3 and so can drift a
                        // little from the rounded disc centre.
                        p.Circle(8 + Mathf.Round(b * 2.5f), 4 + Mathf.Round(b * 3.5f), 1.6f, b == 1 ? Ink : Accent, true);
                        p.Line(6 + b * 2, 4 + b * 3, 8 + b * 2, 4 + b * 3, Shade);
                    }
                    break;
                // Two nested rings, Accent over Shade, enclose a disc with an Ink stem above and
                // an Ink dot at its centre.
                case "soulward": p.Circle(8, 8, 6f, Accent, false); p.Circle(8, 8, 5f, Shade, false); p.Circle(8, 9, 2.5f, Accent, true); p.Line(8, 3, 8, 6, Ink); p.Dot(8, 9, Ink); break;
                default: return false;
            }
            return true;
        }
    }
}
