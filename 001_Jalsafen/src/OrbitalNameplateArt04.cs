/*
 * Generates UI textures in memory on first use and draws them with IMGUI. The textures are a
 * chamfered plaque split into two end caps and a one-pixel centre strip that stretches to any
 * width, four colour tiers of a round seal picked by rank, and a bitmap font atlas built from the
 * text patterns in LetterForms. All pixel art is rasterised by Fill, an even-odd polygon scanner
 * over one shared vertex buffer, then uploaded by Bake and kept in static fields until Reset
 * destroys it. The Draw methods paint only during Repaint events, reuse one GUIStyle and one
 * GUIContent, and put GUI.matrix and GUI.color back after changing them. Text made only of
 * characters in the pixel font is drawn glyph by glyph, and any other text falls back to
 * DrawDetail with a loaded font.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Raster art for orbital nameplates: slender chamfered plaques,
    /// rank-coded embossed seals, and an original pixel name font.
    /// Every generated texture is privately cached.
    /// </summary>
    public static class OrbitalNameplateArt04
    {
        /// <summary>
        /// Seal textures are square, and every angle and radius in Seal, Disc, Wedge and Gem is
        /// measured in these pixels around the centre (96, 96).
        /// </summary>
        private const int SealSize = 192;
        /// <summary>
        /// Plaque polygons are authored in this 512x192 pixel space, with y growing downward,
        /// before the image is cut into caps and a centre strip.
        /// </summary>
        private const int PlaqueWidth = 512;
        private const int PlaqueHeight = 192;
        /// <summary>
        /// One cached seal per tier. Index 0 serves every rank above 3, and indices 1 to 3 serve
        /// ranks 1 to 3.
        /// </summary>
        private static readonly Texture2D[] seals = new Texture2D[4];
        /// <summary>
        /// The one-pixel-wide centre column, stretched horizontally between the caps by DrawPlaque.
        /// </summary>
        private static Texture2D plaque;
        /// <summary>
        /// The 75-pixel-wide left and right ends of the plaque. Both are created in the same Plaque
        /// call that sets the plaque field, so a non-null plaque implies both caps exist.
        /// </summary>
        private static Texture2D plaqueLeft;
        private static Texture2D plaqueRight;
        private static Font detailFont;
        private static GUIStyle detailStyle;
        /// <summary>
        /// A single reusable GUIContent, so measuring and labelling do not allocate. Each call
        /// overwrites its text before use.
        /// </summary>
        private static readonly GUIContent content = new GUIContent();

        /// <summary>
        /// Builds the decimal strings for ranks 0 to 9999 once, so drawing a rank in that range
        /// never formats or allocates a string.
        /// </summary>
        private static string[] BuildRankText()
        {
            string[] text = new string[10000];
            for (int rank = 0; rank < text.Length; rank++)
                text[rank] = rank.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return text;
        }

        /// <summary>
        /// Never cleared by Reset, because its contents do not depend on any session state.
        /// </summary>
        private static readonly string[] rankText = BuildRankText();
        /// <summary>
        /// Strings for ranks of 10000 and above. DrawMedallion empties it entirely when it reaches
        /// 128 entries, which bounds its size.
        /// </summary>
        private static readonly Dictionary<int, string> largeRankText = new Dictionary<int, string>();
        /// <summary>
        /// Maps prefixed input strings to their stripped form for Literal. It uses ordinal
        /// comparison and is also cleared wholesale at 128 entries.
        /// </summary>
        private static readonly Dictionary<string, string> literalCache =
            new Dictionary<string, string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Scratch vertex buffer shared by every shape helper. Each helper overwrites the first N
        /// slots and passes N to Fill, so at most 32 vertices can be used per shape.
        /// </summary>
        private static readonly Vector2[] polygon = new Vector2[32];
        /// <summary>
        /// Ink is the dark shadow colour used behind all text passes. Ivory is the foreground text
        /// colour.
        /// </summary>
        private static readonly Color Ink = Hex(0x05091b);
        private static readonly Color Ivory = Hex(0xfff4dc);

        /// <summary>
        /// SubsystemRegistration runs when play mode is entered even with domain reload disabled,
        /// so textures and caches from a previous session are destroyed instead of surviving in
        /// statics.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            for (int i = 0; i < seals.Length; i++)
            {
                Release(seals[i]);
                seals[i] = null;
            }
            Release(plaque);
            Release(plaqueLeft);
            Release(plaqueRight);
            plaqueRight = null;
            plaqueLeft = null;
            plaque = null;
            // The glyph map is cleared along with the atlas, so the two are always rebuilt
            // together by NameFont.
            Release(nameAtlas);
            nameAtlas = null;
            // Only the reference is dropped here. The font came from Resources, so it is not
            // destroyed like the baked textures.
            detailFont = null;
            detailStyle = null;
            glyphs.Clear();
            literalCache.Clear();
            largeRankText.Clear();
        }

        /// <summary>
        /// Unity's bool conversion treats a destroyed texture as false, so textures that are
        /// already destroyed and null references are both skipped.
        /// </summary>
        private static void Release(Texture2D texture)
        {
            if (!texture)
                return;
            // Object.Destroy is not permitted outside play mode in the editor, so edit-time calls
            // use DestroyImmediate instead.
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(texture);
            else
                UnityEngine.Object.DestroyImmediate(texture);
        }

        /// <summary>
        /// Splits 0xRRGGBB into opaque channels. For example, 0xff8000 gives (1, 0.502, 0, 1).
        /// </summary>
        private static Color Hex(uint rgb)
        {
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
        }

        /// <summary>
        /// Gatekeeper for all drawing. Layout and input events, zero-sized rects and non-positive
        /// alpha return false, so nothing is painted or created in those cases.
        /// </summary>
        private static bool Paint(Rect rect, float alpha)
        {
            return Event.current != null && Event.current.type == EventType.Repaint && rect.width > 0f &&
                rect.height > 0f && alpha > 0f;
        }

        /// <summary>
        /// The texture is linear=false (sRGB) and has no mipmaps. HideAndDontSave keeps it out of
        /// the hierarchy and out of saved scenes, which is why Reset must destroy it explicitly.
        /// </summary>
        private static Texture2D Bake(string name, int width, int height, Color32[] pixels, bool point = false)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false, false)
            {
                name = "Orbital nameplate 04 / " + name,
                filterMode = point ? FilterMode.Point : FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                anisoLevel = 0,
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.SetPixels32(pixels);
            // The second argument makes the texture non-readable after upload, which frees the CPU
            // copy. The pixels cannot be read back from the texture afterwards.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Even-odd fill of the first count vertices of polygon into a top-down coordinate space.
        /// Only pixels inside the vertex bounding box, clamped to the texture, are tested.
        /// </summary>
        private static void Fill(Color32[] pixels, int width, int height, Color color, int count)
        {
            float minX = width, maxX = 0f, minY = height, maxY = 0f;
            for (int i = 0; i < count; i++)
            {
                minX = Mathf.Min(minX, polygon[i].x);
                maxX = Mathf.Max(maxX, polygon[i].x);
                minY = Mathf.Min(minY, polygon[i].y);
                maxY = Mathf.Max(maxY, polygon[i].y);
            }
            int left = Mathf.Max(0, Mathf.FloorToInt(minX));
            int right = Mathf.Min(width - 1, Mathf.CeilToInt(maxX));
            int bottom = Mathf.Max(0, Mathf.FloorToInt(minY));
            int top = Mathf.Min(height - 1, Mathf.CeilToInt(maxY));
            for (int y = bottom; y <= top; y++)
                for (int x = left; x <= right; x++)
                {
                    // Each pixel is sampled at its centre, so an edge lying exactly on integer
                    // coordinates does not cover half-pixels twice.
                    float px = x + .5f, py = y + .5f;
                    bool inside = false;
                    for (int a = 0, b = count - 1; a < count; b = a++)
                    {
                        Vector2 p = polygon[a], q = polygon[b];
                        // The ray cast toggles on each edge that crosses the row to the right of
                        // the point. Horizontal edges fail the first test, so their zero-height
                        // division is never evaluated.
                        if (p.y > py != q.y > py && px < (q.x - p.x) * (py - p.y) / (q.y - p.y) + p.x)
                            inside = !inside;
                    }
                    // Texture rows are stored bottom-up, so polygon row y is written to texture
                    // row height-1-y. This makes y=0 the top of the image, matching GUI
                    // coordinates.
                    if (inside)
                        pixels[(height - 1 - y) * width + x] = color;
                }
        }

        /// <summary>
        /// Packs flat x,y pairs into the shared buffer. An odd trailing value is ignored, and more
        /// than 16 pairs would run past the 32-slot buffer.
        /// </summary>
        private static void Poly(Color32[] pixels, int width, int height, uint rgb, params float[] points)
        {
            for (int i = 0; i < points.Length / 2; i++)
                polygon[i] = new Vector2(points[i * 2], points[i * 2 + 1]);
            Fill(pixels, width, height, Hex(rgb), points.Length / 2);
        }

        /// <summary>
        /// Angles are in degrees around the seal centre. Because y grows downward, -90 degrees
        /// points to the top: Polar(80, -90) is (96, 16).
        /// </summary>
        private static Vector2 Polar(float radius, float angle)
        {
            float a = angle * Mathf.Deg2Rad;
            return new Vector2(SealSize * .5f + Mathf.Cos(a) * radius,
                SealSize * .5f + Mathf.Sin(a) * radius);
        }

        /// <summary>
        /// Approximates a circle with a 24-sided polygon in 15-degree steps, starting at the top.
        /// </summary>
        private static void Disc(Color32[] pixels, float radius, Color color)
        {
            for (int i = 0; i < 24; i++)
                polygon[i] = Polar(radius, -90f + i * 15f);
            Fill(pixels, SealSize, SealSize, color, 24);
        }

        /// <summary>
        /// A ring segment between radii inner and outer, covering angles a to b, filled as a
        /// straight-edged quad.
        /// </summary>
        private static void Wedge(Color32[] pixels, float outer, float inner, float a, float b, Color color)
        {
            polygon[0] = Polar(outer, a);
            polygon[1] = Polar(outer, b);
            polygon[2] = Polar(inner, b);
            polygon[3] = Polar(inner, a);
            Fill(pixels, SealSize, SealSize, color, 4);
        }

        /// <summary>
        /// Draws a diamond centred at (cx, cy) with half-extents w and h. The steps are an Ink
        /// outline 3 pixels larger, the mid-colour body, a pale upper-left triangle, a dark
        /// lower-right triangle, and finally a narrow vertical highlight sliver. The later fills
        /// overwrite the earlier ones.
        /// </summary>
        private static void Gem(Color32[] pixels, float cx, float cy, float w, float h,
            Color pale, Color mid, Color dark)
        {
            polygon[0] = new Vector2(cx, cy - h - 3f); polygon[1] = new Vector2(cx + w + 3f, cy);
            polygon[2] = new Vector2(cx, cy + h + 3f); polygon[3] = new Vector2(cx - w - 3f, cy);
            Fill(pixels, SealSize, SealSize, Ink, 4);
            polygon[0] = new Vector2(cx, cy - h); polygon[1] = new Vector2(cx + w, cy);
            polygon[2] = new Vector2(cx, cy + h); polygon[3] = new Vector2(cx - w, cy);
            Fill(pixels, SealSize, SealSize, mid, 4);
            polygon[0] = new Vector2(cx, cy - h); polygon[1] = new Vector2(cx, cy);
            polygon[2] = new Vector2(cx - w, cy);
            Fill(pixels, SealSize, SealSize, pale, 3);
            polygon[0] = new Vector2(cx, cy); polygon[1] = new Vector2(cx + w, cy);
            polygon[2] = new Vector2(cx, cy + h);
            Fill(pixels, SealSize, SealSize, dark, 3);
            polygon[0] = new Vector2(cx, cy - h); polygon[1] = new Vector2(cx + 2f, cy - 2f);
            polygon[2] = new Vector2(cx, cy + h - 2f); polygon[3] = new Vector2(cx - 2f, cy - 2f);
            Fill(pixels, SealSize, SealSize, Color.Lerp(pale, mid, .15f), 4);
        }

        private static Texture2D Seal(int rank)
        {
            // Rank 0, negative ranks and ranks above 3 all share tier 0, which keeps the default
            // palette set below.
            int tier = rank >= 1 && rank <= 3 ? rank : 0;
            if (seals[tier])
                return seals[tier];
            Color gold = Hex(0xeac9ff);
            Color flame = Hex(0xa66cf2);
            Color shadow = Hex(0x6531be);
            if (tier == 1) { gold = Hex(0xffefb4); flame = Hex(0xefbd50); shadow = Hex(0x996316); }
            if (tier == 2) { gold = Hex(0xf0f6ff); flame = Hex(0xc6d0e8); shadow = Hex(0x687994); }
            if (tier == 3) { gold = Hex(0xffd6bd); flame = Hex(0xd99272); shadow = Hex(0x854630); }
            // A new Color32 array starts fully transparent, so everything outside the outer disc
            // stays see-through.
            Color32[] pixels = new Color32[SealSize * SealSize];
            // The discs are painted from the largest radius to the smallest, so each one
            // overwrites the centre of the previous disc and leaves a ring of it visible.
            Disc(pixels, 80f, Ink);
            Disc(pixels, 76f, shadow);
            Disc(pixels, 63f, Hex(0x222d50));
            Disc(pixels, 58f, Hex(0x10192f));
            // Re-shades the inner face, within radius 55, as a vertical gradient. Because of the
            // top-down flip, y=40 is the top of the face and gets the first colour. The 58-pixel
            // disc beneath remains visible as a 3-pixel rim.
            for (int y = 40; y < 152; y++)
                for (int x = 40; x < 152; x++)
                {
                    float dx = x + .5f - SealSize * .5f, dy = y + .5f - SealSize * .5f;
                    if (dx * dx + dy * dy < 55f * 55f)
                        pixels[(SealSize - 1 - y) * SealSize + x] = Color.Lerp(Hex(0x1a2545), Hex(0x10172d),
                            (y - 40f) / 112f);
                }
            // Sixteen 22.5-degree bezel segments. Each spans 20.9 degrees starting 0.8 degrees in,
            // so a 1.6-degree gap is left centred on every boundary.
            for (int i = 0; i < 16; i++)
            {
                float a0 = -90f + i * 22.5f + .8f, a1 = a0 + 20.9f;
                // The light level is taken at the segment middle, so it is brightest at the top.
                // Segment 0 (middle at -79.2 degrees) gets 0.46 + 0.462 - 0.024 = 0.90, and
                // segment 8 (middle at 100.8 degrees) gets about 0.02.
                float light = Mathf.Clamp01(.46f - Mathf.Sin((a0 + 10f) * Mathf.Deg2Rad) * .47f -
                    Mathf.Cos((a0 + 10f) * Mathf.Deg2Rad) * .13f);
                Color metal = Color.Lerp(shadow, gold, light);
                Wedge(pixels, 76f, 72f, a0, a1, Color.Lerp(metal, gold, .62f));
                Wedge(pixels, 72f, 63f, a0, a1, Color.Lerp(metal, flame, .22f));
                Wedge(pixels, 63f, 59f, a0, a1, Color.Lerp(metal, shadow, .52f));
            }
            // Four gems sit 75 pixels from the centre at top, right, bottom and left. They overlap
            // the 80-pixel rim, and the two horizontal ones are wider than tall.
            Gem(pixels, 96f, 21f, 14f, 17f, gold, flame, shadow);
            Gem(pixels, 171f, 96f, 17f, 14f, gold, flame, shadow);
            Gem(pixels, 96f, 171f, 14f, 17f, gold, flame, shadow);
            Gem(pixels, 21f, 96f, 17f, 14f, gold, flame, shadow);
            seals[tier] = Bake(tier == 2 ? "silver seal" : tier == 1 ? "gold seal" : tier == 0 ? "violet seal" : "bronze seal",
                SealSize, SealSize, pixels);
            return seals[tier];
        }

        /// <summary>
        /// Builds the whole 512x192 plaque once, then keeps only its two end caps and one centre
        /// column as separate textures. The full image is discarded.
        /// </summary>
        private static Texture2D Plaque()
        {
            if (plaque)
                return plaque;
            Color32[] pixels = new Color32[PlaqueWidth * PlaqueHeight];
            // The outer octagon has 48-pixel chamfers. Each following octagon is inset and
            // overwrites the one before, producing border bands.
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0x040719, 48, 0, 464, 0, 512, 48, 512, 144, 464,
                192, 48, 192, 0, 144, 0, 48);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0x292146, 51, 6, 461, 6, 506, 51, 506, 141, 461,
                186, 51, 186, 6, 141, 6, 51);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0x53518e, 54, 12, 458, 12, 500, 54, 500, 138, 458,
                180, 54, 180, 12, 138, 12, 54);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0x0b142b, 56, 22, 456, 22, 486, 57, 486, 135, 456,
                170, 56, 170, 26, 135, 26, 57);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0x131b35, 56, 22, 456, 22, 486, 57, 486, 88, 26,
                110, 26, 57);
            // Horizontal highlight and shadow strips along the top and bottom, then vertical bars
            // on both sides.
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0x969bd7, 54, 12, 458, 12, 458, 20, 54, 20);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0xdce8ff, 54, 12, 102, 12, 102, 20, 54, 20);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0x56558d, 54, 174, 458, 174, 458, 182, 54, 182);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0x514b94, 12, 60, 24, 60, 24, 132, 12, 132);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0x514b94, 488, 60, 500, 60, 500, 132, 488, 132);
            // Bevelled facets at each of the four chamfered corners, drawn as a base face with
            // lighter and darker overlays.
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0xdda5ff, 16, 49, 53, 17, 53, 57, 16, 57);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0xf3d7ff, 16, 49, 53, 17, 53, 29, 29, 49);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0x8352bd, 16, 50, 41, 50, 53, 57, 16, 61);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0xce8ff7, 459, 17, 496, 49, 496, 57, 459, 57);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0xf1cbff, 459, 17, 496, 49, 483, 49, 459, 29);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0x8850c2, 459, 57, 470, 50, 496, 50, 496, 61);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0xd4a2ff, 16, 136, 53, 136, 53, 176, 16, 144);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0xf4d8ff, 16, 136, 53, 136, 41, 145, 16, 145);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0x8951c1, 16, 145, 41, 145, 53, 176);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0xc48cf0, 459, 136, 496, 136, 496, 144, 459, 176);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0xebc4ff, 459, 136, 496, 136, 496, 145, 471, 145);
            Poly(pixels, PlaqueWidth, PlaqueHeight, 0x7947b4, 459, 176, 471, 145, 496, 145);
            // 75 of 192 pixels is 0.39 of the height, the same ratio DrawPlaque uses for its cap
            // width, so caps keep roughly their authored aspect.
            Color32[] left = new Color32[75 * PlaqueHeight];
            Color32[] right = new Color32[75 * PlaqueHeight];
            Color32[] center = new Color32[PlaqueHeight];
            for (int y = 0; y < PlaqueHeight; y++)
            {
                Array.Copy(pixels, y * PlaqueWidth, left, y * 75, 75);
                Array.Copy(pixels, y * PlaqueWidth + PlaqueWidth - 75, right, y * 75, 75);
                // Only column 256 of the middle section is kept. Every column between the two caps
                // is stretched from this single column.
                center[y] = pixels[y * PlaqueWidth + PlaqueWidth / 2];
            }
            plaqueLeft = Bake("plaque left cap", 75, PlaqueHeight, left);
            plaqueRight = Bake("plaque right cap", 75, PlaqueHeight, right);
            plaque = Bake("plaque continuous center", 1, PlaqueHeight, center);
            return plaque;
        }

        /// <summary>
        /// Multiplies the current GUI tint's alpha by the clamped alpha and then restores the tint.
        /// Alpha blending is always on.
        /// </summary>
        private static void Layer(Rect rect, Texture2D texture, float alpha)
        {
            Color old = GUI.color;
            GUI.color = old * new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
            GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill, true);
            GUI.color = old;
        }

        /// <summary>
        /// Nine-slice style drawing along one axis only. The caps are sized by cut and the centre
        /// strip stretches. For example, a 300x60 rect gives cut = min(23.4, 120) = 23.4, with a
        /// 253.2-pixel centre.
        /// </summary>
        public static void DrawPlaque(Rect rect, float alpha = 1f)
        {
            if (!Paint(rect, alpha))
                return;
            Texture2D center = Plaque();
            // Limiting cut to 40% of the width keeps the two caps from overlapping on very short
            // plaques, leaving at least 20% of the width for the centre.
            float cut = Mathf.Min(rect.height * .39f, rect.width * .4f);
            Matrix4x4 matrix = GUI.matrix;
            // When GUI.matrix has no rotation or shear and positive scale, the three edges are
            // converted to screen pixels and rounded. The strips then meet on whole pixels with no
            // seam or overlap.
            if (Mathf.Abs(matrix.m01) < .00001f && Mathf.Abs(matrix.m10) < .00001f && matrix.m00 > 0f &&
                matrix.m11 > 0f)
            {
                float x0 = Mathf.Round(rect.x * matrix.m00 + matrix.m03);
                float x1 = Mathf.Round((rect.x + cut) * matrix.m00 + matrix.m03);
                float x2 = Mathf.Round((rect.xMax - cut) * matrix.m00 + matrix.m03);
                float x3 = Mathf.Round(rect.xMax * matrix.m00 + matrix.m03);
                float y0 = Mathf.Round(rect.y * matrix.m11 + matrix.m13);
                float y1 = Mathf.Round(rect.yMax * matrix.m11 + matrix.m13);
                try
                {
                    // The rounded rects are already in screen space, so they are drawn under the
                    // identity matrix. The caller's matrix is restored in finally even if drawing
                    // throws.
                    GUI.matrix = Matrix4x4.identity;
                    Layer(new Rect(x0, y0, x1 - x0, y1 - y0), plaqueLeft, alpha);
                    Layer(new Rect(x1, y0, x2 - x1, y1 - y0), center, alpha);
                    Layer(new Rect(x2, y0, x3 - x2, y1 - y0), plaqueRight, alpha);
                }
                finally
                {
                    GUI.matrix = matrix;
                }
            }
            else
            {
                // Rotated, sheared or mirrored matrices skip rounding, and the strips are drawn in
                // local coordinates.
                Layer(new Rect(rect.x, rect.y, cut, rect.height), plaqueLeft, alpha);
                Layer(new Rect(rect.x + cut, rect.y, rect.width - cut * 2f, rect.height), center, alpha);
                Layer(new Rect(rect.xMax - cut, rect.y, cut, rect.height), plaqueRight, alpha);
            }
        }

        /// <summary>
        /// Draws nothing for ranks below 1. The "RANK" caption sits in a band at 29% of the height,
        /// and the number sits in the region from 42.5% to 73.5%.
        /// </summary>
        public static void DrawMedallion(Rect rect, int rank, float alpha = 1f)
        {
            if (!Paint(rect, alpha) || rank < 1)
                return;
            Layer(rect, Seal(rank), alpha);
            DrawDetail(new Rect(rect.x + rect.width * .23f, rect.y + rect.height * .29f,
                rect.width * .54f, rect.height * .15f), "RANK", rect.height * .117f, alpha);
            string text;
            if (rank < rankText.Length)
                text = rankText[rank];
            else if (!largeRankText.TryGetValue(rank, out text))
            {
                // Cleared entirely rather than trimmed, which is a cheap way to bound memory when
                // many large ranks pass through.
                if (largeRankText.Count >= 128)
                    largeRankText.Clear();
                text = rank.ToString(System.Globalization.CultureInfo.InvariantCulture);
                largeRankText[rank] = text;
            }
            // Longer numbers get smaller type so they fit the face. With a height of 100, "57" is
            // drawn at 27.4 (rounded to 27), "100" at 22.8 and "12345" at 17.
            float glyph = rect.height * (text.Length <= 2 ? .274f : text.Length == 3 ? .228f : .170f);
            DrawDetail(new Rect(rect.x + rect.width * .19f, rect.y + rect.height * .425f,
                rect.width * .62f, rect.height * .31f), text, glyph, alpha);
        }

        /// <summary>
        /// Lazily loads the detail font and builds the shared style. If the resource does not load,
        /// the style uses the current GUI skin font, so it must be read inside OnGUI.
        /// </summary>
        private static GUIStyle DetailStyle
        {
            get
            {
                // Resources.Load is retried on every access while the font is missing.
                if (!detailFont)
                    detailFont = Resources.Load<Font>("JalsafenArt/ClassSelect03/PressStart2P");
                // Every caller overwrites fontSize and textColor on this one instance before use,
                // so those values carry no meaning between calls.
                if (detailStyle == null)
                    detailStyle = new GUIStyle { alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip,
                        richText = false, wordWrap = false, padding = new RectOffset(), margin = new RectOffset() };
                detailStyle.font = detailFont ? detailFont : GUI.skin.font;
                return detailStyle;
            }
        }

        private static string Literal(string text)
        {
            if (string.IsNullOrEmpty(text) || text[0] != '\u2060')
                return text;
            if (literalCache.TryGetValue(text, out string result))
                return result;
            if (literalCache.Count >= 128)
                literalCache.Clear();
            result = text.Substring(1);
            literalCache[text] = result;
            return result;
        }

        /// <summary>
        /// Draws shadowed single-line text squeezed horizontally to fit. Text is never wider than
        /// 86% of its natural width, and it is narrowed further only if it would overflow the rect.
        /// </summary>
        public static void DrawDetail(Rect rect, string text, float fontSize, float alpha = 1f)
        {
            if (!Paint(rect, alpha) || string.IsNullOrEmpty(text))
                return;
            text = Literal(text);
            GUIStyle style = DetailStyle;
            style.fontSize = Mathf.Max(1, Mathf.RoundToInt(fontSize));
            content.text = text;
            // For a rect 101 wide, text measuring 200 gets fit = 100/200 = 0.5, while text
            // measuring 100 gets min(0.86, 1.0) = 0.86. The max calls keep the division finite for
            // tiny rects and empty measurements.
            float fit = Mathf.Min(.86f, Mathf.Max(.01f, rect.width - 1f) / Mathf.Max(1f, style.CalcSize(content).x));
            Matrix4x4 matrix = GUI.matrix;
            Color color = GUI.color;
            try
            {
                // Moves the origin to the top centre of the rect and scales only x by fit. The
                // local rect is widened by 1/fit, so after scaling it spans exactly the original
                // rect width.
                GUI.matrix = matrix * Matrix4x4.TRS(new Vector3(rect.center.x, rect.y, 0f),
                    Quaternion.identity, new Vector3(fit, 1f, 1f));
                Rect localized = new Rect(-rect.width / fit * .5f, 0f,
                    rect.width / fit, rect.height);
                // The Ink pass is drawn first, offset down and right by a fraction of a pixel, and
                // the Ivory pass goes on top of it.
                style.normal.textColor = Ink;
                GUI.color = color * new Color(1f, 1f, 1f, alpha);
                GUI.Label(new Rect(localized.x + .5f, localized.y + .65f, localized.width, localized.height),
                    content, style);
                style.normal.textColor = Ivory;
                GUI.Label(localized, content, style);
            }
            finally
            {
                GUI.matrix = matrix;
                GUI.color = color;
            }
        }

        /// <summary>
        /// Paints a dark box just wide enough for the text and centred in the rect, then draws the
        /// text in it through DrawDetail.
        /// </summary>
        public static void DrawLevel(Rect rect, string text, float fontSize, float alpha = 1f)
        {
            if (!Paint(rect, alpha) || string.IsNullOrEmpty(text))
                return;
            text = Literal(text);
            GUIStyle style = DetailStyle;
            style.fontSize = Mathf.Max(1, Mathf.RoundToInt(fontSize));
            content.text = text;
            // The width mirrors DrawDetail's 0.86 squeeze plus 4 pixels of margin. For text
            // measuring 50, the box is ceil(43) + 4 = 47, and DrawDetail then renders the text 43
            // wide inside it.
            float width = Mathf.Min(rect.width, Mathf.Ceil(style.CalcSize(content).x * .86f) + 4f);
            Rect shadow = new Rect(rect.center.x - width * .5f, rect.y, width, rect.height);
            Color color = GUI.color;
            // whiteTexture tinted by this colour yields a near-black box at 96% of the requested
            // opacity.
            GUI.color = color * new Color(.027f, .039f, .086f, Mathf.Clamp01(alpha) * .96f);
            GUI.DrawTexture(shadow, Texture2D.whiteTexture);
            GUI.color = color;
            DrawDetail(shadow, text, fontSize, alpha);
        }

        /// <summary>
        /// Pairs of a character and its bitmap. Rows are separated by '|', '#' marks a lit pixel,
        /// and any other character is empty. Capitals and digits are 9 rows tall, and descenders
        /// add rows below. The 67 entries fill the atlas built by NameFont.
        /// </summary>
        private static readonly string[] LetterForms =
        {
            "A","..###..|.##.##.|##...##|##...##|#######|##...##|##...##|##...##|###.###",
            "B","######.|.##..##|.##..##|.#####.|.##..##|.##..##|.##..##|.##..##|######.",
            "C",".######|##...##|##....#|##.....|##.....|##.....|##....#|##...##|.#####.",
            "D","######.|.##..##|.##..##|.##..##|.##..##|.##..##|.##..##|.##..##|######.",
            "E","#######|.##...#|.##.#..|.##.#..|.####..|.##.#..|.##.#..|.##...#|#######",
            "F","#######|.##...#|.##.#..|.##.#..|.####..|.##.#..|.##....|.##....|####...",
            "G",".######|##...##|##....#|##.....|##.####|##...##|##...##|##...##|.#####.",
            "H","###.###|.##.##.|.##.##.|.##.##.|.#####.|.##.##.|.##.##.|.##.##.|###.###",
            "I","#####|.###.|.###.|.###.|.###.|.###.|.###.|.###.|#####",
            "J","..#####|...###.|...###.|...###.|...###.|...###.|##.###.|##.##..|.###...",
            "K","###..##|.##..#.|.##.#..|.####..|.#####.|.##.##.|.##..##|.##..##|###..##",
            "L","####...|.##....|.##....|.##....|.##....|.##....|.##...#|.##..##|#######",
            "M","###...###|.###.###.|.#######.|.##.#.##.|.##...##.|.##...##.|.##...##.|.##...##.|###...###",
            "N","###..###|.###..#.|.####.#.|.####.#.|.##.###.|.##.###.|.##..##.|.##..##.|###...#.",
            "O",".#####.|##...##|##...##|##...##|##...##|##...##|##...##|##...##|.#####.",
            "P","######.|.##..##|.##..##|.##..##|.#####.|.##....|.##....|.##....|####...",
            "Q",".#####.|##...##|##...##|##...##|##...##|##...##|##.####|##..###|.#####.|.....##",
            "R","######.|.##..##|.##..##|.##..##|.#####.|.##.##.|.##..##|.##..##|###..##",
            "S",".######|##...##|##....#|.###...|..###..|....###|#....##|##...##|######.",
            "T","#######|##.#.##|#..#..#|..###..|..###..|..###..|..###..|..###..|.#####.",
            "U","###.###|.##.##.|.##.##.|.##.##.|.##.##.|.##.##.|.##.##.|.##.##.|..###..",
            "V","###.###|.##.##.|.##.##.|.##.##.|.##.##.|..###..|..###..|...#...|...#...",
            "W","###...###|.##...##.|.##...##.|.##.#.##.|.##.#.##.|.#######.|.#######.|..##.##..|..##.##..",
            "X","###.###|.##.##.|..###..|..###..|...#...|..###..|..###..|.##.##.|###.###",
            "Y","###.###|.##.##.|.##.##.|..###..|..###..|...#...|..###..|..###..|.#####.",
            "Z","#######|##...##|#...##.|...##..|..##...|.##....|##....#|##...##|#######",
            "a","......|......|......|.####.|....##|.#####|##..##|##..##|.######",
            "b","###....|.##....|.##....|.#####.|.##..##|.##..##|.##..##|.##..##|######.",
            "c","......|......|......|.#####|##..##|##....|##....|##..##|.####.",
            "d","...###.|....##.|....##.|.#####.|##..##.|##..##.|##..##.|##..##.|.######",
            "e","......|......|......|.####.|##..##|######|##....|##..##|.####.",
            "f","..###.|.##.##|.##...|#####.|.##...|.##...|.##...|.##...|####..",
            "g",".......|.......|.......|.######|##..##.|##..##.|##..##.|.#####.|....##.|##..##.|.####..",
            "h","###....|.##....|.##....|.#####.|.##..##|.##..##|.##..##|.##..##|###.###",
            "i",".##.|....|....|###.|.##.|.##.|.##.|.##.|####",
            "j","...##|.....|.....|..###|...##|...##|...##|...##|...##|##.##|.###.",
            "k","###....|.##....|.##....|.##.###|.##.##.|.####..|.##.##.|.##..##|###..##",
            "l","###.|.##.|.##.|.##.|.##.|.##.|.##.|.##.|####",
            "m",".........|.........|.........|########.|.##.##.##|.##.##.##|.##.##.##|.##.##.##|###.##.##",
            "n",".......|.......|.......|######.|.##..##|.##..##|.##..##|.##..##|###.###",
            "o","......|......|......|.####.|##..##|##..##|##..##|##..##|.####.",
            "p",".......|.......|.......|######.|.##..##|.##..##|.##..##|.##..##|.#####.|.##....|####...",
            "q",".......|.......|.......|.######|##..##.|##..##.|##..##.|##..##.|.#####.|....##.|...####",
            "r",".......|.......|.......|###.###|.####.#|.##....|.##....|.##....|####...",
            "s","......|......|......|.#####|##...#|.###..|...###|#...##|#####.",
            "t","..#...|.##...|.##...|#####.|.##...|.##...|.##...|.##.##|..###.",
            "u",".......|.......|.......|###.###|.##..##|.##..##|.##..##|.##..##|..#####",
            "v",".......|.......|.......|###.###|.##.##.|.##.##.|..###..|..###..|...#...",
            "w",".........|.........|.........|###...###|.##...##.|.##.#.##.|.#######.|..##.##..|..##.##..",
            "x",".......|.......|.......|###.###|.##.##.|..###..|..###..|.##.##.|###.###",
            "y",".......|.......|.......|###.###|.##.##.|.##.##.|.##.##.|..####.|...##..|...##..|..##...|###....",
            "z","......|......|......|######|#..##.|..##..|.##...|##...#|######",
            "0",".####.|##..##|##..##|##..##|##..##|##..##|##..##|##..##|.####.",
            "1","..##..|.###..|####..|..##..|..##..|..##..|..##..|..##..|######",
            "2",".####.|##..##|....##|...##.|..##..|.##...|##....|##..##|######",
            "3","#####.|....##|....##|...##.|..###.|....##|....##|##..##|.####.",
            "4","...##.|..###.|.####.|##.##.|##.##.|######|...##.|...##.|..####",
            "5","######|##....|##....|#####.|....##|....##|....##|##..##|.####.",
            "6","..###.|.##...|##....|#####.|##..##|##..##|##..##|##..##|.####.",
            "7","######|##..##|....##|...##.|..##..|..##..|..##..|..##..|..##..",
            "8",".####.|##..##|##..##|##..##|.####.|##..##|##..##|##..##|.####.",
            "9",".####.|##..##|##..##|##..##|.#####|....##|....##|...##.|.###..",
            "-",".....|.....|.....|.....|#####|#####|.....|.....|.....",
            "_","......|......|......|......|......|......|......|......|......|######",
            ".","..|..|..|..|..|..|..|##|##",
            "'","##|##|#.|..|..|..|..|..|..",
            " ","...|...|...|...|...|...|...|...|..."
        };

        /// <summary>
        /// Index is the character's position in LetterForms, which gives its atlas cell. Width is
        /// its widest row in font pixels, used for advance and measurement.
        /// </summary>
        private readonly struct Glyph
        {
            public readonly int index, width;
            public Glyph(int i, int w) { index = i; width = w; }
        }

        /// <summary>
        /// Each 12x16 cell is larger than any bitmap, which is at most 9 wide and 12 tall, so the
        /// 1-pixel and 2-pixel padding in NameFont keeps neighbouring glyphs apart.
        /// </summary>
        private const int CellWidth = 12, CellHeight = 16, AtlasColumns = 16;
        private static Texture2D nameAtlas;
        private static readonly Dictionary<char, Glyph> glyphs = new Dictionary<char, Glyph>();

        /// <summary>
        /// Builds the atlas and glyph map on first use. With 67 glyphs and 16 columns, the atlas
        /// has (67 + 15) / 16 = 5 rows, so it is 192x80.
        /// </summary>
        private static void NameFont()
        {
            if (nameAtlas)
                return;
            int count = LetterForms.Length / 2;
            int rows = (count + AtlasColumns - 1) / AtlasColumns;
            int width = CellWidth * AtlasColumns;
            int height = CellHeight * rows;
            Color32[] pixels = new Color32[width * height];
            for (int i = 0; i < count; i++)
            {
                string[] form = LetterForms[i * 2 + 1].Split('|');
                int actual = 0;
                for (int y = 0; y < form.Length; y++)
                {
                    actual = Mathf.Max(actual, form[y].Length);
                    for (int x = 0; x < form[y].Length; x++)
                        if (form[y][x] == '#')
                        {
                            // The bitmap is placed 1 pixel right and 2 pixels down inside its
                            // cell. DrawName subtracts this same offset when it positions each
                            // cell.
                            int px = (i % AtlasColumns) * CellWidth + x + 1;
                            int py = (i / AtlasColumns) * CellHeight + y + 2;
                            // Rows are flipped for bottom-up storage, the same as in Fill.
                            pixels[(height - 1 - py) * width + px] = Color.white;
                        }
                }
                // If a character were listed twice, the later entry would replace the earlier one
                // in the map.
                glyphs[LetterForms[i * 2][0]] = new Glyph(i, actual);
            }
            // Point filtering keeps the enlarged pixel glyphs sharp, and the glyphs are white so
            // GUI.color can tint them.
            nameAtlas = Bake("original mixed-case pixel serif alphabet", width, height, pixels, true);
        }

        /// <summary>
        /// Returns true only if every character has a glyph. It must run after NameFont, because
        /// with an empty map every non-empty text is rejected.
        /// </summary>
        private static bool NativeName(string text)
        {
            for (int i = 0; i < text.Length; i++)
                if (!glyphs.ContainsKey(text[i]))
                    return false;
            return true;
        }

        /// <summary>
        /// Width that DrawName would use before squeezing. Text outside the pixel font is measured
        /// as DrawDetail would render it at full squeeze.
        /// </summary>
        public static float MeasureName(string text, float fontSize)
        {
            if (string.IsNullOrEmpty(text))
                return 0f;
            text = Literal(text);
            NameFont();
            if (!NativeName(text))
            {
                GUIStyle fallback = DetailStyle;
                fallback.fontSize = Mathf.Max(1, Mathf.RoundToInt(fontSize));
                content.text = text;
                return fallback.CalcSize(content).x * .86f;
            }
            // Starting at -1 removes the spacing after the last glyph. For example, "Ab" is 7 + 1
            // + 7 + 1 - 1 = 15 font pixels, which is 30 at fontSize 18.
            int total = -1;
            for (int i = 0; i < text.Length; i++)
                total += glyphs[text[i]].width + 1;
            // fontSize is treated as the 9-row capital height, so one font pixel is fontSize/9
            // screen units.
            return Mathf.Max(0, total) * fontSize / 9f;
        }

        /// <summary>
        /// Text containing any character outside the pixel font goes to DrawDetail as a whole, so
        /// the two styles are never mixed in one name.
        /// </summary>
        public static void DrawName(Rect rect, string text, float fontSize, float alpha = 1f)
        {
            if (!Paint(rect, alpha) || string.IsNullOrEmpty(text))
                return;
            text = Literal(text);
            NameFont();
            if (!NativeName(text))
            {
                DrawDetail(rect, text, fontSize, alpha);
                return;
            }
            float unit = fontSize / 9f;
            float width = MeasureName(text, fontSize);
            // Only the horizontal size is squeezed, and only when the name is wider than the rect.
            // The height always follows fontSize.
            float fit = Mathf.Min(1f, rect.width / Mathf.Max(1f, width));
            float left = rect.center.x - width * fit * .5f;
            // Centres the capital height vertically, then lifts it by 8% of fontSize.
            float top = rect.center.y - fontSize * .5f - fontSize * .08f;
            Color old = GUI.color;
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 draws the whole string in Ink, shifted down and right by at least half a
                // pixel. Pass 1 draws the Ivory text on top of it.
                Color tint = pass == 0 ? Ink : Ivory;
                tint.a = alpha;
                GUI.color = old * tint;
                float x = left;
                float shadow = pass == 0 ? Mathf.Max(.5f, unit * .45f) : 0f;
                for (int i = 0; i < text.Length; i++)
                {
                    Glyph glyph = glyphs[text[i]];
                    int column = glyph.index % AtlasColumns;
                    int row = glyph.index / AtlasColumns;
                    // Atlas rows are stored bottom-up, so row r spans v from 1-(r+1)*16/height
                    // upward. For example, 'R' (index 17) uses column 1 and row 1, giving u =
                    // 0.0625 and v = 1 - 32/80 = 0.6.
                    Rect uv = new Rect((float)(column * CellWidth) / nameAtlas.width,
                        1f - (float)((row + 1) * CellHeight) / nameAtlas.height,
                        (float)CellWidth / nameAtlas.width, (float)CellHeight / nameAtlas.height);
                    // The whole cell is drawn, shifted back by the 1-pixel and 2-pixel padding
                    // added in NameFont, so the bitmap's top-left lands at (x, top).
                    GUI.DrawTextureWithTexCoords(new Rect(x - unit * fit + shadow, top - unit * 2f + shadow,
                        CellWidth * unit * fit, CellHeight * unit), nameAtlas, uv, true);
                    // Advances by the glyph width plus one font pixel of spacing, matching the sum
                    // in MeasureName.
                    x += (glyph.width + 1) * unit * fit;
                }
            }
            GUI.color = old;
        }
    }
}
