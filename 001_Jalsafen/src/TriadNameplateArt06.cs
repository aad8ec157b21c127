/*
 * Draws nameplate badges and text with Unity IMGUI from pixel art generated in code. Capsule
 * badges, a crown and a dot are rasterised from polygon lists into point-filtered textures, and
 * two bitmap alphabets are built from '#'-pattern strings into atlas textures. Each texture is
 * built lazily on first use and cached in static fields; a reset hook releases them at subsystem
 * registration so the next draw rebuilds them. Public draw methods return early outside the
 * Repaint event, and when GUI.matrix has only positive scale and translation they snap rects to
 * whole pixels. Text uses an alphabet only when it has a glyph for every character, otherwise a
 * font label with an ink outline, and the measure methods make the same choice.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /* Nameplate badge and text art, baked at runtime: a 288x96 bevel per
       LEVEL/rank colour, a 48x40 crown and a 24x24 live point as transparent
       pixel-art sprites, plus two pixel alphabets for names and details. */
    public static class TriadNameplateArt06
    {
        /// <summary>
        /// Every capsule texture is 288x96; polygon coordinates below are in this pixel space, with
        /// x from the left and y from the top.
        /// </summary>
        private const int CapsuleWidth = 288;
        private const int CapsuleHeight = 96;
        /// <summary>
        /// Ten cache slots: 0–4 hold plain capsules and 5–9 the integrated variant, indexed as
        /// Capsule computes.
        /// </summary>
        private static readonly Texture2D[] capsules = new Texture2D[10];
        private static Texture2D crown;
        private static Texture2D livePoint;
        /// <summary>
        /// Scratch vertex buffer shared by Poly and Fill: Poly overwrites its first points.Length/2
        /// entries and Fill reads only that many, so a shape may have at most 32 vertices.
        /// </summary>
        private static readonly Vector2[] polygon = new Vector2[32];
        /// <summary>
        /// Maps marker-prefixed strings to their stripped form with ordinal keys, so repeated
        /// frames reuse one substring instead of calling Substring again.
        /// </summary>
        private static readonly Dictionary<string, string> literalCache =
            new Dictionary<string, string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Reused by MeasureFallback and DrawFallback; each call overwrites its text before use, so
        /// it carries nothing between calls.
        /// </summary>
        private static readonly GUIContent content = new GUIContent();
        /// <summary>
        /// Ink is the outline colour for both text paths, Ivory the default text tint and Gold the
        /// VIP label tint; Hex gives each full alpha.
        /// </summary>
        private static readonly Color Ink = Hex(0x050A1B), Ivory = Hex(0xFFF4DC), Gold = Hex(0xFFD852);
        /// <summary>
        /// Arguments are cell width, cell height and cap height: each glyph lives in a 16x18 atlas
        /// cell, and a font size maps to fontSize/9 screen pixels per art pixel, so 18 gives 2.
        /// </summary>
        private static readonly PixelAlphabet names = new PixelAlphabet(16, 18, 9);
        /// <summary>
        /// Smaller cells for detail text; a font size maps to fontSize/7 screen pixels per art
        /// pixel.
        /// </summary>
        private static readonly PixelAlphabet details = new PixelAlphabet(12, 12, 7);
        /// <summary>
        /// Both fallback fields are built lazily by FallbackStyle and cleared by Reset.
        /// </summary>
        private static Font fallbackFont;
        private static GUIStyle fallbackStyle;

        /* Released nameplate assets cannot survive Unity play mode transitions.
           Drop every GPU texture and its CPU metadata together, then let the
           next visible frame rebuild only the shapes actually used. */
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            // Slots are nulled after release so the cache holds no references to destroyed
            // textures and Capsule rebakes on next use.
            for (int i = 0; i < capsules.Length; i++) { Release(capsules[i]); capsules[i] = null; }
            Release(crown);
            Release(livePoint);
            livePoint = null;
            crown = null;
            // The alphabets release their own atlases and glyph tables; their next Ensure call
            // rebuilds them.
            names.Clear();
            details.Clear();
            // Cached strings and the fallback font and style are dropped as well, so nothing from
            // the previous session is reused.
            literalCache.Clear();
            fallbackFont = null;
            fallbackStyle = null;
        }

        private static void Release(Texture2D texture)
        {
            // Unity's overloaded bool is false for both null and already destroyed objects, so a
            // repeat release does nothing.
            if (!texture) return;
            // Object.Destroy is not allowed outside play mode, so edit-mode releases go through
            // DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(texture);
            else Object.DestroyImmediate(texture);
        }

        private static Color Hex(uint rgb)
        {
            // Splits a 0xRRGGBB integer into 0–1 channels; for example 0xFF8000 gives (1, 0.502,
            // 0, 1). Bits above the low 24 are ignored.
            return new Color(
                ((rgb >> 16) & 0xFF) / 255f,
                ((rgb >> 8) & 0xFF) / 255f,
                (rgb & 0xFF) / 255f, 1f);
        }

        private static bool Paint(Rect rect, float alpha)
        {
            // Drawing happens only during Repaint; Layout and input events, empty rects and zero
            // or negative alpha return false, so callers skip both texture baking and GUI calls.
            return Event.current != null && Event.current.type == EventType.Repaint &&
                rect.width > 0f && rect.height > 0f && alpha > 0f;
        }

        private static Texture2D Bake(string label, int width, int height, Color32[] pixels)
        {
            // RGBA32 with no mip chain and linear set to false, so colours are treated as sRGB and
            // the texture exists only at its native size.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32,
                false, false);
            texture.name = "Triad nameplate 06 / " + label;
            // Point filtering and clamping keep hard pixel edges and stop the opposite border from
            // bleeding in when the texture is scaled.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.anisoLevel = 0;
            // Runtime-only GPU cache, kept out of Unity serialization.
            texture.hideFlags = HideFlags.HideAndDontSave;
            // pixels must hold exactly width*height entries in bottom-up row order, which Fill and
            // PixelAlphabet.Ensure both produce by flipping y.
            texture.SetPixels32(pixels);
            texture.Apply(false, true); // CPU copy is released after upload.
            return texture;
        }

        /// <summary>
        /// Rasterises the first count vertices of the shared polygon buffer into pixels in one
        /// solid colour, testing only pixels inside the polygon's bounding box.
        /// </summary>
        private static void Fill(Color32[] pixels, int width, int height,
            Color color, int count)
        {
            // The bounding box starts inverted so any vertex narrows it; with a count of zero the
            // box stays empty and no pixel is tested.
            float minX = width, maxX = 0f, minY = height, maxY = 0f;
            for (int i = 0; i < count; i++)
            {
                minX = Mathf.Min(minX, polygon[i].x);
                maxX = Mathf.Max(maxX, polygon[i].x);
                minY = Mathf.Min(minY, polygon[i].y);
                maxY = Mathf.Max(maxY, polygon[i].y);
            }
            // The box is widened to whole pixels and clamped to the image, so vertices on or past
            // the border, such as x=288 on a 288-wide capsule, are accepted and only the visible
            // part is filled.
            int left = Mathf.Max(0, Mathf.FloorToInt(minX));
            int right = Mathf.Min(width - 1, Mathf.CeilToInt(maxX));
            int bottom = Mathf.Max(0, Mathf.FloorToInt(minY));
            int top = Mathf.Min(height - 1, Mathf.CeilToInt(maxY));
            for (int y = bottom; y <= top; y++)
                for (int x = left; x <= right; x++)
                {
                    // Each pixel is tested at its centre: a shape spanning x=4 to x=10 fills
                    // columns 4 through 9, six pixels.
                    float px = x + 0.5f, py = y + 0.5f;
                    bool inside = false;
                    // Even-odd crossing test: each edge that straddles the centre's y and crosses
                    // to its right toggles the flag. The straddle check also rules out horizontal
                    // edges, so the division never divides by zero.
                    for (int a = 0, b = count - 1; a < count; b = a++)
                    {
                        Vector2 A = polygon[a], B = polygon[b];
                        if ((A.y > py) != (B.y > py) &&
                            px < (B.x - A.x) * (py - A.y) / (B.y - A.y) + A.x)
                            inside = !inside;
                    }
                    // Polygon y grows downward while texture rows grow upward, so row y is written
                    // at height-1-y; later fills overwrite earlier colours, which is how shapes
                    // are layered.
                    if (inside)
                        pixels[(height - 1 - y) * width + x] = color;
                }
        }

        /// <summary>
        /// Loads coordinates given as flat x,y pairs into the shared buffer and fills them in one
        /// colour.
        /// </summary>
        private static void Poly(Color32[] pixels, int width, int height,
            uint rgb, bool mirror, params float[] points)
        {
            // An odd trailing value is ignored. Mirroring reflects x about the image width, so
            // x=50 becomes 238 on a 288-wide capsule.
            for (int i = 0; i < points.Length / 2; i++)
                polygon[i] = new Vector2(
                    mirror ? width - points[i * 2] : points[i * 2],
                    points[i * 2 + 1]);
            Fill(pixels, width, height, Hex(rgb), points.Length / 2);
        }

        /// <summary>
        /// Returns a cached badge texture or builds one: picks a slot and palette from the level
        /// flag and rank, paints polygons back to front into a 288x96 buffer and bakes it.
        /// </summary>
        private static Texture2D Capsule(bool level, int rank, bool integrated = false)
        {
            // A level badge uses index 4 whatever the rank, ranks 1–3 use their own number and any
            // other rank gets 0; integrated adds 5, so rank 2 integrated lands in slot 7 and a
            // level badge in slot 4 or 9.
            int index = level ? 4 : ((rank >= 1 && rank <= 3) ? rank : 0);
            int cacheIndex = index + (integrated ? 5 : 0);
            // A baked texture is returned as is; the polygon work below runs once per slot until
            // Reset clears the cache.
            if (capsules[cacheIndex]) return capsules[cacheIndex];
            var p = new Color32[CapsuleWidth * CapsuleHeight];
            // Only ranks 1–3 count as lit: for level and index 0 badges the rim layers use fixed
            // colours and the lit-only accents are skipped, though the left facets still use the
            // palette.
            bool lit = index >= 1 && index <= 3;
            // Four palette tones per badge kind, from front face to edge, chosen by the level flag
            // first and then by index.
            uint front = level ? 0xFFFFFFu :
                (index == 3 ? 0xFFD0A5u : index == 2 ? 0xFFFFFFu :
                    index == 1 ? 0xFFF49Au : 0xF0C9FFu);
            uint mid = level ? 0xE0E2EFu :
                (index == 3 ? 0xD99768u : index == 2 ? 0xDDE3F2u :
                    index == 1 ? 0xF6C744u : 0xB875FCu);
            uint shade = level ? 0x929BB3u :
                (index == 3 ? 0xA95C35u : index == 2 ? 0x969EAFu :
                    index == 1 ? 0xC18A1Du : 0x8439DBu);
            uint edge = level ? 0x505A77u :
                (index == 3 ? 0x64361Fu : index == 2 ? 0x525A6Fu :
                    index == 1 ? 0x6D4911u : 0x532397u);
            // The integrated variant has its own outline geometry; each branch bakes, caches and
            // returns, so only one branch runs per call.
            if (integrated)
            {
                // Layers are painted back to front and each overwrites what lies under it, so
                // reordering these calls changes the picture. Passing level as the mirror flag
                // flips a level badge left to right.
                Poly(p, CapsuleWidth, CapsuleHeight, 0x030719, level,
                    50, 0, 254, 0, 288, 38, 254, 96, 32, 96, 0, 60);
                Poly(p, CapsuleWidth, CapsuleHeight, lit ? shade : 0x27334E, level,
                    52, 4, 252, 4, 281, 38,
                    251, 92, 34, 92, 7, 60);
                Poly(p, CapsuleWidth, CapsuleHeight, 0x11192E, level,
                    60, 13, 246, 13, 269, 39, 246, 89, 40, 89, 19, 59);
                Poly(p, CapsuleWidth, CapsuleHeight, 0x182139, level,
                    60, 13, 246, 13, 269, 39, 260, 55, 24, 55);
                Poly(p, CapsuleWidth, CapsuleHeight, lit ? mid : 0x5D6B8D, level,
                    52, 4, 252, 4, 245, 13, 47, 13);
                Poly(p, CapsuleWidth, CapsuleHeight, lit ? front : 0x7B86A1, level,
                    53, 4, 250, 4, 247, 7, 51, 7);
                Poly(p, CapsuleWidth, CapsuleHeight, mid, level,
                    52, 5, 77, 5, 23, 60, 37, 89, 32, 93, 7, 60);
                Poly(p, CapsuleWidth, CapsuleHeight, front, level,
                    52, 5, 69, 5, 17, 57, 11, 65, 7, 60);
                Poly(p, CapsuleWidth, CapsuleHeight, shade, level,
                    69, 5, 77, 5, 23, 60, 37, 89, 32, 93, 17, 60);
                Poly(p, CapsuleWidth, CapsuleHeight, edge, level,
                    17, 60, 23, 60, 37, 89, 32, 93);
                // These accents pass false for mirror; level badges are never lit, so they never
                // reach this block.
                if (lit)
                {
                    Poly(p, CapsuleWidth, CapsuleHeight, mid, false,
                        251, 5, 281, 38, 251, 92, 245, 88, 269, 39, 244, 13);
                    Poly(p, CapsuleWidth, CapsuleHeight, front, false,
                        251, 5, 263, 20, 257, 25, 244, 11);
                    Poly(p, CapsuleWidth, CapsuleHeight, edge, false,
                        269, 39, 281, 38, 251, 92, 245, 88);
                    Poly(p, CapsuleWidth, CapsuleHeight, front, false,
                        185, 4, 215, 4, 207, 12, 181, 12);
                }
                // The lower panel and its trim come after the accents and overwrite any accent
                // pixels they overlap.
                Poly(p, CapsuleWidth, CapsuleHeight, 0x0A1126, level,
                    34, 59, 260, 59, 246, 89, 40, 89);
                Poly(p, CapsuleWidth, CapsuleHeight, 0x687391, level,
                    35, 57, 261, 57, 260, 59, 34, 59);
                Poly(p, CapsuleWidth, CapsuleHeight, 0x28344F, level,
                    34, 59, 260, 59, 259, 61, 34, 61);
                Poly(p, CapsuleWidth, CapsuleHeight, lit ? mid : 0x343E5B, level,
                    38, 91, 249, 91, 247, 94, 35, 94);
                // The label names the variant, such as "integrated rank metal 3" for rank 3, so
                // baked textures can be told apart by name.
                capsules[cacheIndex] = Bake("integrated " + (level ? "level ivory bevel" : index == 0 ? "rank violet bevel" : "rank metal " + index), CapsuleWidth, CapsuleHeight, p);
                return capsules[cacheIndex];
            }
            // Plain capsule: the same back-to-front layering as the integrated branch, with its
            // own outline and an extra lower rim layer.
            Poly(p, CapsuleWidth, CapsuleHeight, 0x030719, level, 44, 0, 254, 0,
                288, 48, 254, 96, 16, 96, 0, 76);
            Poly(p, CapsuleWidth, CapsuleHeight, lit ? shade : 0x27334E, level,
                46, 4, 252, 4, 282, 48, 251, 91, 18, 91, 6, 75);
            Poly(p, CapsuleWidth, CapsuleHeight, 0x11192E, level,
                54, 13, 246, 13, 270, 48, 246, 83, 26, 83, 17, 74);
            Poly(p, CapsuleWidth, CapsuleHeight, 0x182139, level,
                54, 13, 246, 13, 266, 43, 29, 55);
            Poly(p, CapsuleWidth, CapsuleHeight, 0x10172B, level,
                29, 55, 266, 43, 270, 48, 246, 83, 26, 83, 17, 74);
            Poly(p, CapsuleWidth, CapsuleHeight, lit ? mid : 0x5D6B8D, level,
                46, 4, 252, 4, 242, 14, 40, 14);
            Poly(p, CapsuleWidth, CapsuleHeight, lit ? front : 0x7B86A1, level,
                47, 4, 250, 4, 247, 7, 45, 7);
            Poly(p, CapsuleWidth, CapsuleHeight, lit ? edge : 0x080D22, level,
                18, 87, 251, 87, 251, 92, 18, 92);
            Poly(p, CapsuleWidth, CapsuleHeight, mid, level,
                46, 5, 72, 5, 19, 90, 7, 75);
            Poly(p, CapsuleWidth, CapsuleHeight, front, level,
                46, 5, 67, 5, 13, 82, 7, 75);
            Poly(p, CapsuleWidth, CapsuleHeight, shade, level,
                67, 5, 72, 5, 19, 90, 13, 82);
            Poly(p, CapsuleWidth, CapsuleHeight, edge, level,
                19, 90, 25, 81, 34, 81, 25, 92, 18, 92);
            // The lit-only accents are again drawn unmirrored.
            if (lit)
            {
                Poly(p, CapsuleWidth, CapsuleHeight, mid, false,
                    251, 5, 282, 48, 251, 91, 244, 82, 268, 48, 243, 14);
                Poly(p, CapsuleWidth, CapsuleHeight, front, false,
                    251, 5, 261, 18, 256, 25, 244, 11);
                Poly(p, CapsuleWidth, CapsuleHeight, edge, false,
                    268, 48, 282, 48, 251, 91, 244, 82);
                Poly(p, CapsuleWidth, CapsuleHeight, mid, false,
                    25, 87, 249, 87, 246, 92, 19, 92);
                Poly(p, CapsuleWidth, CapsuleHeight, front, false,
                    185, 4, 215, 4, 207, 12, 181, 12);
            }
            capsules[cacheIndex] = Bake(level ? "level ivory bevel" : index == 0 ? "rank violet bevel" : "rank metal " + index,
                CapsuleWidth, CapsuleHeight, p);
            return capsules[cacheIndex];
        }

        private static Texture2D Crown()
        {
            // Built once and cached; 48x40 gives the 1.2 width-to-height ratio that DrawVip uses
            // to size the icon.
            if (crown) return crown;
            var p = new Color32[48 * 40];
            // The back layer goes first, then face and highlight layers overwrite parts of it;
            // coordinates are top-down in the 48x40 image.
            Poly(p, 48, 40, 0x050A1B, false,
                 0, 8,  9, 8, 13, 15, 18,  3, 27,  3, 32, 15, 38,  8, 47,  8, 44, 38, 4,  38);
            Poly(p, 48, 40, 0xFFD747, false,
                 5, 14, 12, 14, 17, 22, 21,  8, 25,  8, 30, 22, 36, 14, 42, 14, 39, 32, 8, 32);
            Poly(p, 48, 40, 0xFFF39A, false,
                 5, 14, 11, 14, 16, 23, 12, 25,  8, 20,  8, 29,  6, 29);
            Poly(p, 48, 40, 0xFFEE85, false,
                 21, 8, 25,  8, 29, 22, 24, 20, 21, 17, 18, 23, 16, 23);
            Poly(p, 48, 40, 0xE8A725, false,
                 35, 16, 42, 14, 39, 32, 30, 32, 30, 28, 35, 28);
            Poly(p, 48, 40, 0x8B5510, false,
                 7, 30, 41, 30, 41, 35,  7, 35);
            Poly(p, 48, 40, 0xFFE66C, false,
                 8, 29, 40, 29, 40, 32,  8, 32);
            crown = Bake("pixel gold crown", 48, 40, p);
            return crown;
        }

        private static Texture2D LivePoint()
        {
            // Cached after the first bake; the 24x24 square matches the square rect DrawLive
            // reserves for it.
            if (livePoint) return livePoint;
            var p = new Color32[24 * 24];
            // The first shape covers the whole image as an outer rim; the smaller shapes painted
            // after it overwrite its interior.
            Poly(p, 24, 24, 0x050A1B, false,
                 7, 0, 17, 0, 24, 7, 24, 17, 17, 24,  7, 24,  0, 17, 0, 7);
            Poly(p, 24, 24, 0xE93842, false,
                 8, 4, 16, 4, 20, 8, 20, 16, 16, 20,  8, 20,  4, 16, 4, 8);
            Poly(p, 24, 24, 0xFF7071, false,
                 8,  4, 16,  4, 19,  7,  9,  8,  5, 12,  4,  8);
            Poly(p, 24, 24, 0xFFDFDA, false,
                 8,  5, 11,  5, 11,  8,  8,  8);
            Poly(p, 24, 24, 0xAD1C35, false,
                 17, 10, 20,  8, 20, 16, 16, 20,
                  8, 20,  8, 17, 16, 17);
            livePoint = Bake("pixel red live point", 24, 24, p);
            return livePoint;
        }

        private static bool AxisAligned(Matrix4x4 matrix)
        {
            // True when GUI.matrix has no rotation or skew and a positive scale on both axes; only
            // then can rects be mapped to screen pixels by scale and offset alone. The 0.00001
            // tolerance absorbs float noise.
            return Mathf.Abs(matrix.m01) < 0.00001f &&
                Mathf.Abs(matrix.m10) < 0.00001f &&
                matrix.m00 > 0f && matrix.m11 > 0f;
        }

        private static Rect PixelRect(Rect rect, Matrix4x4 matrix)
        {
            // Both edges on each axis are mapped and rounded separately, and the size comes from
            // the rounded edges, so neighbouring rects share edges without gaps. Example: x=10.3,
            // width 20 at scale 1.5 maps to edges 15 and 45, a 30-pixel-wide rect.
            float left = Mathf.Round(rect.x * matrix.m00 + matrix.m03);
            float top = Mathf.Round(rect.y * matrix.m11 + matrix.m13);
            return new Rect(left, top,
                Mathf.Round(rect.xMax * matrix.m00 + matrix.m03) - left,
                Mathf.Round(rect.yMax * matrix.m11 + matrix.m13) - top);
        }

        /// <summary>
        /// Draws one baked texture into rect with a tint and alpha, pixel-snapped when the matrix
        /// allows it.
        /// </summary>
        private static void Layer(Rect rect, Texture2D texture, Color tint,
            float alpha)
        {
            // GUI.matrix and GUI.color are global IMGUI state; they are saved here and restored in
            // the finally block, so a throw inside DrawTexture cannot leave them changed for later
            // drawing.
            Matrix4x4 matrix = GUI.matrix;
            Color color = GUI.color;
            try
            {
                // A snapped rect is drawn exactly under the identity matrix; a rotated or mirrored
                // matrix is left in place and the rect is drawn unsnapped.
                if (AxisAligned(matrix))
                {
                    rect = PixelRect(rect, matrix);
                    GUI.matrix = Matrix4x4.identity;
                }
                // Alpha is clamped to 0–1 and folded into the tint, then multiplied with the
                // incoming GUI.color so outer fades still apply.
                tint.a *= Mathf.Clamp01(alpha);
                GUI.color = color * tint;
                // StretchToFill ignores aspect ratio, so callers must size rects to the texture's
                // proportions; the true argument enables alpha blending.
                GUI.DrawTexture(rect, texture,
                    ScaleMode.StretchToFill, true);
            }
            finally
            {
                GUI.matrix = matrix;
                GUI.color = color;
            }
        }

        public static void DrawCapsule(Rect rect, bool isLevel, int rank,
            float alpha = 1f)
        {
            // Capsule bakes only after Paint passes, so the bake cost falls on the first repaint
            // that shows the badge.
            if (!Paint(rect, alpha)) return;
            Layer(rect, Capsule(isLevel, rank, false), Color.white, alpha);
        }

        public static void DrawIntegratedCapsule(Rect rect, bool isLevel, int rank,
            float alpha = 1f)
        {
            if (!Paint(rect, alpha)) return;
            // Same as DrawCapsule, but uses the integrated cache slots 5–9.
            Layer(rect, Capsule(isLevel, rank, true), Color.white, alpha);
        }

        // Text passes through unchanged unless it starts with a word-joiner
        // marker, which is stripped; stripped results are cached (at most
        // 128 entries).
        private static string Literal(string text)
        {
            if (string.IsNullOrEmpty(text) || text[0] != '\u2060') return text;
            string transported;
            if (literalCache.TryGetValue(text, out transported)) return transported;
            // At capacity the whole cache is emptied rather than one entry evicted, and the
            // following strings refill it.
            if (literalCache.Count >= 128) literalCache.Clear();
            transported = text.Substring(1);
            literalCache[text] = transported;
            return transported;
        }

        /// <summary>
        /// One shared style is built lazily; each caller sets its fontSize and text colour before
        /// use, so values left from an earlier call have no effect.
        /// </summary>
        private static GUIStyle FallbackStyle
        {
            get
            {
                // Fallback text uses the Press Start font when available,
                // otherwise the current skin font.
                if (!fallbackFont)
                    fallbackFont = Resources.Load<Font>(
                        "JalsafenArt/ClassSelect03/PressStart2P");
                // Zero padding and margin make CalcSize report only the text, and centred
                // alignment places the label in whatever rect DrawFallback passes.
                if (fallbackStyle == null)
                    fallbackStyle = new GUIStyle
                    {
                        alignment = TextAnchor.MiddleCenter,
                        clipping = TextClipping.Clip,
                        richText = false, wordWrap = false,
                        padding = new RectOffset(), margin = new RectOffset()
                    };
                // The font is reassigned on every access, so when the resource font is missing a
                // change of skin is still picked up.
                fallbackStyle.font = fallbackFont != null
                    ? fallbackFont : GUI.skin.font;
                return fallbackStyle;
            }
        }

        private static float MeasureFallback(string text, float fontSize)
        {
            GUIStyle style = FallbackStyle;
            // The font size is rounded and kept at least 1, because a GUIStyle fontSize of 0 means
            // the style's default size.
            style.fontSize = Mathf.Max(1,
                Mathf.RoundToInt(fontSize));
            content.text = text;
            // Adds twice max(2, fontSize/9) for the outline: fontSize 18 gets 4 extra pixels and
            // fontSize 36 gets 8.
            return style.CalcSize(content).x +
                Mathf.Max(2f, fontSize / 9f) * 2f;
        }

        /// <summary>
        /// Font path for text an alphabet cannot draw: eight outline copies in Ink, then the label
        /// itself in the tint.
        /// </summary>
        private static void DrawFallback(Rect rect, string text,
            float fontSize, Color tint, float alpha)
        {
            GUIStyle style = FallbackStyle;
            content.text = text;
            Matrix4x4 matrix = GUI.matrix;
            Color color = GUI.color;
            try
            {
                if (AxisAligned(matrix))
                {
                    rect = PixelRect(rect, matrix);
                    // Under the identity matrix the font must be rendered at screen size, so it is
                    // scaled by the vertical scale; at scale 2 a 12-point label renders at 24.
                    fontSize *= matrix.m11;
                    GUI.matrix = Matrix4x4.identity;
                }
                style.fontSize = Mathf.Max(1,
                    Mathf.RoundToInt(fontSize));
                // Keep Unicode readability outside Press Start sizing rules:
                // one pixelated outer outline, never sub-pixel text shadow.
                float width = Mathf.Max(1f,
                    Mathf.Round(fontSize / 9f));
                // Only alpha is folded into GUI.color here; colour comes from the style's text
                // colour, which each pass sets.
                GUI.color = color *
                    new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
                style.normal.textColor = Ink;
                // Eight copies, offset by one outline width in every direction, form the outline;
                // at fontSize 27 each offset is 3 pixels. The tinted centre copy is drawn last so
                // it sits on top.
                for (int y = -1; y <= 1; y++)
                    for (int x = -1; x <= 1; x++)
                        if (x != 0 || y != 0)
                            GUI.Label(new Rect(rect.x + x * width,
                                rect.y + y * width,
                                rect.width, rect.height), content, style);
                style.normal.textColor = tint;
                GUI.Label(rect, content, style);
            }
            finally
            {
                GUI.matrix = matrix;
                GUI.color = color;
            }
        }

        // Text fully covered by the pixel alphabet is measured from it;
        // anything else is measured with the fallback font.
        public static float MeasureName(string text, float fontSize)
        {
            // Null or empty input returns 0 before any atlas is built.
            if (string.IsNullOrEmpty(text)) return 0f;
            text = Literal(text);
            if (text.Length == 0) return 0f;
            // Builds the atlas on the first call only; afterwards Ensure returns at once.
            names.Ensure(NameForms);
            // Coverage is all or nothing: one missing character sends the whole string to the font
            // path, so glyph and font text are never mixed in one string.
            if (!names.Has(text)) return MeasureFallback(text, fontSize);
            // Example at fontSize 18: "Ab" spans 1+8+8 = 17 art units, giving 17*18/9 = 34 pixels.
            return names.Measure(text, fontSize);
        }

        public static float MeasureDetail(string text, float fontSize)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            text = Literal(text);
            if (text.Length == 0) return 0f;
            // The detail alphabet has capitals, digits, a lowercase v and a few symbols, so "v1.2"
            // stays on the glyph path while most lowercase text falls back to the font.
            details.Ensure(DetailForms);
            if (!details.Has(text)) return MeasureFallback(text, fontSize);
            return details.Measure(text, fontSize);
        }

        public static void DrawName(Rect rect, string text, float fontSize,
            float alpha = 1f)
        {
            // No length check after Literal is needed: Has accepts an empty string, and Draw then
            // returns without drawing because it finds no inked rows.
            if (!Paint(rect, alpha) || string.IsNullOrEmpty(text)) return;
            text = Literal(text);
            names.Ensure(NameForms);
            if (names.Has(text))
                names.Draw(rect, text, fontSize, Ivory, alpha);
            else DrawFallback(rect, text, fontSize, Ivory, alpha);
        }

        public static void DrawDetail(Rect rect, string text, float fontSize,
            float alpha = 1f)
        {
            // Uses the tinted path with the default Ivory tint.
            DrawDetailTinted(rect, text, fontSize, Ivory, alpha);
        }

        private static void DrawDetailTinted(Rect rect, string text, float fontSize,
            Color tint, float alpha)
        {
            // Same glyph-or-font choice as DrawName, but with the detail alphabet and a
            // caller-chosen tint.
            if (!Paint(rect, alpha) || string.IsNullOrEmpty(text)) return;
            text = Literal(text);
            details.Ensure(DetailForms);
            if (details.Has(text)) details.Draw(rect, text, fontSize, tint, alpha);
            else DrawFallback(rect, text, fontSize, tint, alpha);
        }

        public static void DrawVip(Rect rect, float alpha = 1f)
        {
            if (!Paint(rect, alpha)) return;
            // Font size is limited by both height and width so that the crown and text fit; a
            // 100x20 rect gives min(14.4, 24) = 14.4.
            float fontSize = Mathf.Min(rect.height * 0.72f,
                rect.width * 0.24f);
            // Continuing that example, "VIP" is 1+6+4+6 = 17 detail units, so 17*14.4/7 ≈ 35
            // pixels wide.
            float textWidth = MeasureDetail("VIP", fontSize);
            // The icon height is capped at the rect height and its width is 1.2 times that,
            // matching the 48x40 crown: about 18.7 high by 22.5 wide here.
            float source = Mathf.Min(rect.height, fontSize * 1.3f);
            float iconSize = source * 1.2f;
            float gap = Mathf.Max(1f, fontSize * 0.1f);
            float total = iconSize + gap + textWidth;
            // If icon, gap and text overrun the rect, all three shrink by the same factor; in the
            // example the total of about 58.9 fits in 100, so fit stays 1.
            float fit = Mathf.Min(1f, rect.width / total);
            total *= fit;
            // The group is centred horizontally and the icon vertically; the text rect starts
            // after the scaled gap and keeps the full rect height, so DrawDetailTinted centres the
            // text vertically on its own.
            Rect iconRect = new Rect(rect.center.x - total * 0.5f,
                rect.center.y - source * fit * 0.5f, iconSize * fit, source * fit);
            Layer(iconRect, Crown(), Color.white, alpha);
            DrawDetailTinted(new Rect(iconRect.xMax + gap * fit, rect.y,
                textWidth * fit, rect.height), "VIP",
                fontSize * fit, Gold, alpha);
        }

        public static void DrawLive(Rect rect, float alpha = 1f,
            bool hovered = false)
        {
            if (!Paint(rect, alpha)) return;
            // Same layout as DrawVip with a square dot and a wider gap: an 80x16 rect gives
            // fontSize 11.52, "LIVE" 23 units ≈ 37.9 pixels, a 10.94 dot and a 2.07 gap, about
            // 50.9 in all, so nothing shrinks.
            float fontSize = Mathf.Min(rect.height * 0.72f,
                rect.width * 0.22f);
            float textWidth = MeasureDetail("LIVE", fontSize);
            float source = Mathf.Min(rect.height, fontSize * 0.95f);
            float dotSize = source;
            float gap = Mathf.Max(1f, fontSize * 0.18f);
            float total = dotSize + gap + textWidth;
            float fit = Mathf.Min(1f, rect.width / total);
            // Unlike the crown in DrawVip, the dot size itself is scaled by fit, so its rect stays
            // square.
            dotSize = source * fit;
            total *= fit;
            Rect dotRect = new Rect(rect.center.x - total * 0.5f,
                rect.center.y - dotSize * 0.5f, dotSize, dotSize);
            Layer(dotRect, LivePoint(), Color.white, alpha);
            // Hovering only swaps the text tint to white; the dot is unchanged.
            DrawDetailTinted(new Rect(dotRect.xMax + gap * fit, rect.y,
                textWidth * fit, rect.height), "LIVE",
                fontSize * fit,
                hovered ? Color.white : Ivory, alpha);
        }

        /// <summary>
        /// Name glyphs as key/pattern pairs: the key's first character is the glyph, '|' separates
        /// rows from top to bottom, '#' is an inked pixel and anything else is blank. The widest
        /// row sets the glyph width, and some glyphs have more rows than others. A pattern may be
        /// at most 13 columns by 15 rows so that padding and outline stay inside its cell. These 67
        /// glyphs fill five rows of a 256x90 atlas.
        /// </summary>
        private static readonly string[] NameForms = new[] {
            "A", "..###..|.##.##.|##...##|##...##|#######|##...##|##...##|##...##|###.###",
            "B", "######.|.##..##|.##..##|.#####.|.##..##|.##..##|.##..##|.##..##|######.",
            "C", ".######|##...##|##....#|##.....|##.....|##.....|##....#|##...##|.#####.",
            "D", "######.|.##..##|.##..##|.##..##|.##..##|.##..##|.##..##|.##..##|######.",
            "E", "#######|.##...#|.##.#..|.##.#..|.####..|.##.#..|.##.#..|.##...#|#######",
            "F", "#######|.##...#|.##.#..|.##.#..|.####..|.##.#..|.##....|.##....|####...",
            "G", ".######|##...##|##....#|##.....|##.####|##...##|##...##|##...##|.#####.",
            "H", "###.###|.##.##.|.##.##.|.##.##.|.#####.|.##.##.|.##.##.|.##.##.|###.###",
            "I", "#####|.###.|.###.|.###.|.###.|.###.|.###.|.###.|#####",
            "J", "..#####|...###.|...###.|...###.|...###.|...###.|##.###.|##.##..|.###...",
            "K", "###..##|.##..#.|.##.#..|.####..|.#####.|.##.##.|.##..##|.##..##|###..##",
            "L", "####...|.##....|.##....|.##....|.##....|.##....|.##...#|.##..##|#######",
            "M", "###...###|.###.###.|.#######.|.##.#.##.|.##...##.|.##...##.|.##...##.|.##...##.|###...###",
            "N", "###..###|.###..#.|.####.#.|.####.#.|.##.###.|.##.###.|.##..##.|.##..##.|###...#.",
            "O", ".#####.|##...##|##...##|##...##|##...##|##...##|##...##|##...##|.#####.",
            "P", "######.|.##..##|.##..##|.##..##|.#####.|.##....|.##....|.##....|####...",
            "Q", ".#####.|##...##|##...##|##...##|##...##|##...##|##.####|##..###|.#####.|.....##",
            "R", "######.|.##..##|.##..##|.##..##|.#####.|.##.##.|.##..##|.##..##|###..##",
            "S", ".######|##...##|##....#|.###...|..###..|....###|#....##|##...##|######.",
            "T", "#######|##.#.##|#..#..#|..###..|..###..|..###..|..###..|..###..|.#####.",
            "U", "###.###|.##.##.|.##.##.|.##.##.|.##.##.|.##.##.|.##.##.|.##.##.|..###..",
            "V", "###.###|.##.##.|.##.##.|.##.##.|.##.##.|..###..|..###..|...#...|...#...",
            "W", "###...###|.##...##.|.##...##.|.##.#.##.|.##.#.##.|.#######.|.#######.|..##.##..|..##.##..",
            "X", "###.###|.##.##.|..###..|..###..|...#...|..###..|..###..|.##.##.|###.###",
            "Y", "###.###|.##.##.|.##.##.|..###..|..###..|...#...|..###..|..###..|.#####.",
            "Z", "#######|##...##|#...##.|...##..|..##...|.##....|##....#|##...##|#######",
            "a", "......|......|......|.####.|....##|.#####|##..##|##..##|.######",
            "b", "###....|.##....|.##....|.#####.|.##..##|.##..##|.##..##|.##..##|######.",
            "c", "......|......|......|.#####|##..##|##....|##....|##..##|.####.",
            "d", "...###.|....##.|....##.|.#####.|##..##.|##..##.|##..##.|##..##.|.######",
            "e", "......|......|......|.####.|##..##|######|##....|##..##|.####.",
            "f", "..###.|.##.##|.##...|#####.|.##...|.##...|.##...|.##...|####..",
            "g", ".......|.......|.......|.######|##..##.|##..##.|##..##.|.#####.|....##.|##..##.|.####..",
            "h", "###....|.##....|.##....|.#####.|.##..##|.##..##|.##..##|.##..##|###.###",
            "i", ".##.|....|....|###.|.##.|.##.|.##.|.##.|####",
            "j", "...##|.....|.....|..###|...##|...##|...##|...##|...##|##.##|.###.",
            "k", "###....|.##....|.##....|.##.###|.##.##.|.####..|.##.##.|.##..##|###..##",
            "l", "###.|.##.|.##.|.##.|.##.|.##.|.##.|.##.|####",
            "m", ".........|.........|.........|########.|.##.##.##|.##.##.##|.##.##.##|.##.##.##|###.##.##",
            "n", ".......|.......|.......|######.|.##..##|.##..##|.##..##|.##..##|###.###",
            "o", "......|......|......|.####.|##..##|##..##|##..##|##..##|.####.",
            "p", ".......|.......|.......|######.|.##..##|.##..##|.##..##|.##..##|.#####.|.##....|####...",
            "q", ".......|.......|.......|.######|##..##.|##..##.|##..##.|##..##.|.#####.|....##.|...####",
            "r", ".......|.......|.......|###.###|.####.#|.##....|.##....|.##....|####...",
            "s", "......|......|......|.#####|##...#|.###..|...###|#...##|#####.",
            "t", "..#...|.##...|.##...|#####.|.##...|.##...|.##...|.##.##|..###.",
            "u", ".......|.......|.......|###.###|.##..##|.##..##|.##..##|.##..##|..#####",
            "v", ".......|.......|.......|###.###|.##.##.|.##.##.|..###..|..###..|...#...",
            "w", ".........|.........|.........|###...###|.##...##.|.##.#.##.|.#######.|..##.##..|..##.##..",
            "x", ".......|.......|.......|###.###|.##.##.|..###..|..###..|.##.##.|###.###",
            "y", ".......|.......|.......|###.###|.##.##.|.##.##.|.##.##.|..####.|...##..|...##..|..##...|###....",
            "z", "......|......|......|######|#..##.|..##..|.##...|##...#|######",
            "0", ".####.|##..##|##..##|##..##|##..##|##..##|##..##|##..##|.####.",
            "1", "..##..|.###..|####..|..##..|..##..|..##..|..##..|..##..|######",
            "2", ".####.|##..##|....##|...##.|..##..|.##...|##....|##..##|######",
            "3", "#####.|....##|....##|...##.|..###.|....##|....##|##..##|.####.",
            "4", "...##.|..###.|.####.|##.##.|##.##.|######|...##.|...##.|..####",
            "5", "######|##....|##....|#####.|....##|....##|....##|##..##|.####.",
            "6", "..###.|.##...|##....|#####.|##..##|##..##|##..##|##..##|.####.",
            "7", "######|##..##|....##|...##.|..##..|..##..|..##..|..##..|..##..",
            "8", ".####.|##..##|##..##|##..##|.####.|##..##|##..##|##..##|.####.",
            "9", ".####.|##..##|##..##|##..##|.#####|....##|....##|...##.|.###..",
            "-", ".....|.....|.....|.....|#####|#####|.....|.....|.....",
            "_", "......|......|......|......|......|......|......|......|......|######",
            ".", "..|..|..|..|..|..|..|##|##",
            "'", "##|##|#.|..|..|..|..|..|..",
            " ", "...|...|...|...|...|...|...|...|..." };

        /// <summary>
        /// Detail glyphs in the same format for 12x12 cells, so each pattern may be at most 9 by 9;
        /// these 41 glyphs fill three rows of a 192x36 atlas.
        /// </summary>
        private static readonly string[] DetailForms = new[] {
            "A", ".###.|##.##|##.##|#####|##.##|##.##|##.##",
            "B", "####.|##.##|##.##|####.|##.##|##.##|####.",
            "C", ".####|##...|##...|##...|##...|##...|.####",
            "D", "####.|##.##|##.##|##.##|##.##|##.##|####.",
            "E", "#####|##...|##...|####.|##...|##...|#####",
            "F", "#####|##...|##...|####.|##...|##...|##...",
            "G", ".####|##...|##...|##.##|##.##|##.##|.####",
            "H", "##.##|##.##|##.##|#####|##.##|##.##|##.##",
            "I", "###|.#.|.#.|.#.|.#.|.#.|###",
            "J", "..###|...##|...##|...##|...##|##.##|.###.",
            "K", "##.##|##.##|####.|###..|####.|##.##|##.##",
            "L", "##...|##...|##...|##...|##...|##...|#####",
            "M", "##...##|###.###|#######|##.#.##|##...##|##...##|##...##",
            "N", "##..#|###.#|#####|#.###|#..##|#..##|#..##",
            "O", ".###.|##.##|##.##|##.##|##.##|##.##|.###.",
            "P", "####.|##.##|##.##|####.|##...|##...|##...",
            "Q", ".###.|##.##|##.##|##.##|##.##|.###.|...##",
            "R", "####.|##.##|##.##|####.|####.|##.##|##.##",
            "S", ".####|##...|##...|.###.|...##|...##|####.",
            "T", "#####|.###.|..#..|..#..|..#..|..#..|..#..",
            "U", "##.##|##.##|##.##|##.##|##.##|##.##|.###.",
            "V", "##.##|##.##|##.##|##.##|##.##|.###.|..#..",
            "W", "##...##|##...##|##...##|##.#.##|#######|###.###|##...##",
            "X", "##.##|##.##|.###.|..#..|.###.|##.##|##.##",
            "Y", "##.##|##.##|##.##|.###.|..#..|..#..|..#..",
            "Z", "#####|...##|..##.|.##..|##...|##...|#####",
            "v", ".....|.....|##.##|##.##|##.##|.###.|..#..",
            "0", ".###.|##.##|##.##|##.##|##.##|##.##|.###.",
            "1", ".##|###|.##|.##|.##|.##|###",
            "2", ".###.|#..##|...##|..##.|.##..|##...|#####",
            "3", "####.|...##|...##|.###.|...##|...##|####.",
            "4", "..##.|.###.|##.#.|##.#.|#####|...#.|...#.",
            "5", "#####|##...|##...|####.|...##|...##|####.",
            "6", ".###.|##...|##...|####.|##.##|##.##|.###.",
            "7", "#####|...##|..##.|..##.|.##..|.##..|.##..",
            "8", ".###.|##.##|##.##|.###.|##.##|##.##|.###.",
            "9", ".###.|##.##|##.##|.####|...##|...##|.###.",
            "#", ".#.#.|#####|.#.#.|.#.#.|#####|.#.#.|.#.#.",
            ".", "..|..|..|..|..|##|##",
            "-", "....|....|....|####|....|....|....",
            " ", "..|..|..|..|..|..|.." };

        /// <summary>
        /// A bitmap font built from pattern strings. Ensure rasterises every glyph once into two
        /// atlases with the same grid: a fill atlas of inked pixels and an outline atlas where each
        /// inked pixel is grown by one in every direction. Has, Measure and Draw then look glyphs
        /// up by character. Glyph positions come from their index, so both atlases and the glyph
        /// table must be built and cleared together, which Ensure and Clear do.
        /// </summary>
        private sealed class PixelAlphabet
        {
            /// <summary>
            /// index is the atlas cell, width the widest pattern row, and top/bottom the first
            /// inked row and one past the last; a glyph with no ink keeps top=cellHeight and
            /// bottom=0.
            /// </summary>
            private struct Glyph { public int index, width, top, bottom; }
            /// <summary>
            /// 16 cells per atlas row; Padding is the blank margin inside each cell that leaves
            /// room for the outline, and Draw offsets by it to line glyphs back up.
            /// </summary>
            private const int Columns = 16, Padding = 2;
            private readonly int cellWidth, cellHeight, capHeight;
            /// <summary>
            /// fill also marks the alphabet as built: Ensure does nothing while it exists.
            /// </summary>
            private Texture2D fill, outline;
            private readonly Dictionary<char, Glyph> glyphs =
                new Dictionary<char, Glyph>();

            public PixelAlphabet(int cellWidth, int cellHeight, int capHeight)
            {
                this.cellWidth = cellWidth; this.cellHeight = cellHeight;
                this.capHeight = capHeight;
            }

            public void Clear()
            {
                Release(fill); Release(outline);
                fill = outline = null; glyphs.Clear();
            }

            public void Ensure(string[] forms)
            {
                // Once built, later calls return at once, even if they pass a different forms
                // array.
                if (fill) return;
                int count = forms.Length / 2;
                // Row count rounds up: 67 glyphs need 5 atlas rows and 41 need 3.
                int rows = (count + Columns - 1) / Columns;
                int width = Columns * cellWidth, height = rows * cellHeight;
                var fillPixels = new Color32[width * height];
                var outlinePixels = new Color32[width * height];
                for (int index = 0; index < count; index++)
                {
                    // Glyph i lands in column i%16 and row i/16, so the order of the forms array
                    // decides atlas placement.
                    string[] rows8 = forms[index * 2 + 1].Split('|');
                    int glyphWidth = 0, top = cellHeight, bottom = 0;
                    int originX = (index % Columns) * cellWidth + Padding;
                    int originY = (index / Columns) * cellHeight + Padding;
                    for (int y = 0; y < rows8.Length; y++)
                    {
                        // Width counts blank columns too, so the spacing written into a pattern is
                        // part of the glyph's advance.
                        glyphWidth = Mathf.Max(glyphWidth, rows8[y].Length);
                        for (int x = 0; x < rows8[y].Length; x++)
                        {
                            if (rows8[y][x] != '#') continue;
                            int px = originX + x;
                            int py = originY + y;
                            // Atlas rows are stored bottom up, so the top-down row py is flipped
                            // the same way Fill flips its rows.
                            fillPixels[(height - 1 - py) * width + px] = Color.white;
                            top = Mathf.Min(top, y); bottom = Mathf.Max(bottom, y + 1);
                            // Writes the 3x3 block around each inked pixel; padding keeps these
                            // writes inside the glyph's cell as long as the pattern is at most
                            // cellWidth-3 wide and cellHeight-3 tall.
                            for (int dy = -1; dy <= 1; dy++)
                                for (int dx = -1; dx <= 1; dx++)
                                    outlinePixels[(height - 1 - py - dy) * width + px + dx] = Color.white;
                        }
                    }
                    // Keyed by the first character of the key string; a repeated key replaces the
                    // earlier table entry.
                    glyphs[forms[index * 2][0]] = new Glyph
                    { index = index, width = glyphWidth, top = top, bottom = bottom };
                }
                // The label is chosen by cap height alone, so the alphabet built with 9 gets the
                // name label.
                fill = Bake(capHeight == 9 ? "name alphabet fill" : "detail alphabet fill",
                    width, height, fillPixels);
                outline = Bake(capHeight == 9 ? "name alphabet outline" : "detail alphabet outline",
                    width, height, outlinePixels);
            }

            public bool Has(string text)
            {
                // The empty string has no character to miss, so it counts as covered.
                for (int i = 0; i < text.Length; i++)
                    if (!glyphs.ContainsKey(text[i])) return false;
                return true;
            }

            private int Units(string text)
            {
                // One leading unit plus each glyph's width and one spacing unit: "IP" in the
                // detail set is 1+4+6 = 11 units.
                int units = 1;
                for (int i = 0; i < text.Length; i++)
                    units += glyphs[text[i]].width + 1;
                return units;
            }

            public float Measure(string text, float fontSize)
            {
                // Units convert to pixels at fontSize/capHeight each; this is the unclamped width,
                // while Draw may shrink text to fit its rect.
                return Units(text) * fontSize / capHeight;
            }

            public void Draw(Rect rect, string text, float fontSize,
                Color tint, float alpha)
            {
                // top and bottom become the union of inked rows across the string, so the text is
                // centred vertically on its ink rather than on the cell.
                int units = Units(text), top = cellHeight, bottom = 0;
                for (int i = 0; i < text.Length; i++)
                {
                    Glyph glyph = glyphs[text[i]];
                    top = Mathf.Min(top, glyph.top);
                    bottom = Mathf.Max(bottom, glyph.bottom);
                }
                if (bottom <= top) return; // no visible strokes
                // Scale is the smallest of the font-size scale, the width fit and the height fit
                // of the inked rows plus padding. Example: "Ab" at fontSize 18 in a 40x20 rect
                // gives min(2, 40/17 ≈ 2.35, 20/13 ≈ 1.54) = 1.54, so height limits it.
                float scale = Mathf.Min(fontSize / capHeight,
                    rect.width / Mathf.Max(1, units));
                scale = Mathf.Min(scale, rect.height /
                    Mathf.Max(1, bottom - top + Padding * 2));
                // The text is centred on the rect, then moved right by one scaled unit to skip the
                // leading unit that Units counts.
                float x = rect.center.x - units * scale * 0.5f + scale;
                // Puts the middle of the inked rows at the rect's centre; y is where pattern row 0
                // is drawn.
                float y = rect.center.y - (bottom + top) * scale * 0.5f;
                Matrix4x4 matrix = GUI.matrix;
                Color color = GUI.color;
                // Snapping happens per glyph below, so the matrix is swapped for identity only
                // when the rects can be converted to pixels.
                bool aligned = AxisAligned(matrix);
                try
                {
                    if (aligned) GUI.matrix = Matrix4x4.identity;
                    // First the ink outline pass, then the tinted fill.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        Color layer = pass == 0 ? Ink : tint;
                        layer.a *= Mathf.Clamp01(alpha);
                        GUI.color = color * layer;
                        // The outline atlas pairs with the Ink pass and the fill atlas with the
                        // tint pass; both share the cell layout, so one source rect serves both.
                        Texture2D texture = pass == 0 ? outline : fill;
                        float drawX = x;
                        for (int i = 0; i < text.Length; i++)
                        {
                            Glyph glyph = glyphs[text[i]];
                            int originX = (glyph.index % Columns) * cellWidth;
                            int originY = (glyph.index / Columns) * cellHeight;
                            // UV origin is at the bottom of the texture while cells are laid out
                            // from the top, so v is flipped; the whole cell, padding included, is
                            // sampled.
                            Rect sourceRect = new Rect(
                                originX / (float)texture.width,
                                1f - (originY + cellHeight) / (float)texture.height,
                                cellWidth / (float)texture.width,
                                cellHeight / (float)texture.height);
                            // The cell rect is shifted back by the scaled padding so the pattern's
                            // first column lands at drawX.
                            Rect drawRect = new Rect(drawX - Padding * scale,
                                y - Padding * scale, cellWidth * scale,
                                cellHeight * scale);
                            // Each glyph rect is snapped on its own, so cell edges land on whole
                            // screen pixels.
                            if (aligned) drawRect = PixelRect(drawRect, matrix);
                            GUI.DrawTextureWithTexCoords(drawRect, texture,
                                sourceRect, true);
                            // The advance is the glyph width plus one spacing unit, matching
                            // Units, so the drawn width equals the measured width at the same
                            // scale.
                            drawX += (glyph.width + 1) * scale;
                        }
                    }
                }
                finally
                {
                    GUI.matrix = matrix;
                    GUI.color = color;
                }
            }
        }
    }
}
