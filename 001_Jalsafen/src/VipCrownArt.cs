/*
 * Paints a set of 50×50 layer textures for a VIP crown badge pixel by pixel in code, then stacks
 * them with time- and hover-driven tints inside Unity IMGUI. Draw is the only public entry point.
 * On each repaint event it calls Resolve, which builds the textures from polygons, boxes and a
 * radial falloff, and Bake uploads each pixel buffer. The textures live in static fields shared by
 * all callers. Reset destroys them when a play session starts, so the next Draw rebuilds them.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public static class VipCrownArt
    {
        /// <summary>
        /// Edge length of every buffer and texture; Pixel, Polygon and the halo loop all iterate
        /// over or clip against it.
        /// </summary>
        const int Size = 50;
        /// <summary>
        /// Lazily built layers that stay null until Resolve runs and become null again after Reset;
        /// Draw stacks them in a fixed order.
        /// </summary>
        static Texture2D tile;
        static Texture2D crown;
        static Texture2D crystal;
        static Texture2D edge;
        static Texture2D activeMark;
        static Texture2D halo;
        static Texture2D glint;

        /// <summary>
        /// Runs at the earliest load stage of each play session, so textures held in these statics
        /// from a previous session are destroyed rather than reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            Release(tile); Release(crown); Release(crystal); Release(edge);
            Release(activeMark); Release(halo); Release(glint);
            tile = null; crown = null; crystal = null; edge = null;
            activeMark = null; halo = null; glint = null;
        }
        static void Release(Texture2D texture)
        {
            // Unity's overloaded bool check also treats a texture already destroyed on the native
            // side as missing.
            if (!texture) return;
            // Destroy defers removal and is meant for play mode; DestroyImmediate is used outside
            // it.
            if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
            else UnityEngine.Object.DestroyImmediate(texture);
        }

        static Color32 ColorOf(uint rgb, byte alpha = 255)
        {
            // Unpacks 0xRRGGBB by shifting, and the byte cast keeps the low 8 bits of each shift.
            return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, alpha);
        }
        static void Pixel(Color32[] pixels, int x, int y, uint rgb, byte alpha = 255)
        {
            // Silently clips out-of-range coordinates, so shapes may extend past the edges.
            if (x < 0 || x >= Size || y < 0 || y >= Size) return;
            // Flips y so callers draw top-down. Texture rows start at the bottom, so y = 0 lands
            // in row 49, at index 49 × 50 + x.
            pixels[(Size - 1 - y) * Size + x] = ColorOf(rgb, alpha);
        }
        static void Box(Color32[] pixels, int left, int top, int width, int height, uint rgb, byte alpha = 255)
        {
            for (int y = top; y < top + height; y++)
                for (int x = left; x < left + width; x++) Pixel(pixels, x, y, rgb, alpha);
        }
        /// <summary>
        /// Fills a polygon given as flat x,y pairs by testing each pixel centre with the even-odd
        /// crossing rule. Later fills overwrite earlier ones, so the order of calls sets the
        /// layering.
        /// </summary>
        static void Polygon(Color32[] pixels, uint color, params int[] points)
        {
            int count = points.Length / 2;
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float px = x + .5f, py = y + .5f;
                    bool inside = false;
                    for (int i = 0, j = count - 1; i < count; j = i++)
                    {
                        int xi = points[i * 2], yi = points[i * 2 + 1];
                        int xj = points[j * 2], yj = points[j * 2 + 1];
                        // Toggles once for every edge whose span straddles the centre's y and
                        // whose crossing lies to its right, and an odd total means inside. The
                        // straddle check also keeps horizontal edges out of the division.
                        if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (float)(yj - yi) + xi) inside = !inside;
                    }
                    if (inside) Pixel(pixels, x, y, color);
                }
            }
        }
        /// <summary>
        /// Builds an RGBA texture without mipmaps; clamp wrapping stops edge pixels bleeding across
        /// sides under bilinear sampling.
        /// </summary>
        static Texture2D Bake(string name, Color32[] pixels, FilterMode filter = FilterMode.Point)
        {
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false, false);
            texture.name = "VIP crown / " + name;
            texture.filterMode = filter; texture.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the texture out of the scene and out of saved assets, so only
            // Reset releases it.
            texture.hideFlags = HideFlags.HideAndDontSave; texture.anisoLevel = 0;
            // Apply's second argument drops the CPU-side copy, so the pixels cannot be read back
            // or edited afterwards.
            texture.SetPixels32(pixels); texture.Apply(false, true); return texture;
        }

        static void Resolve()
        {
            // Rebuilds all seven layers if any one is missing, for example after Reset.
            if (tile && crown && crystal && edge && activeMark && halo && glint) return;

            var pixels = new Color32[Size * Size];
            // Dark base with a beveled edge.
            Polygon(pixels, 0x060912, 6,0, 44,0, 50,6, 50,44, 44,50, 6,50, 0,44, 0,6);
            // Each nested octagon is inset further, so painting them from outer to inner leaves
            // concentric bevel rings.
            Polygon(pixels, 0x80603a, 6,1, 44,1, 49,6, 49,44, 44,49, 6,49, 1,44, 1,6);
            Polygon(pixels, 0xdbc084, 7,2, 43,2, 48,7, 48,43, 43,48, 7,48, 2,43, 2,7);
            Polygon(pixels, 0x383146, 7,3, 43,3, 47,7, 47,43, 43,47, 7,47, 3,43, 3,7);
            Polygon(pixels, 0x111b2a, 8,5, 42,5, 45,8, 45,42, 42,45, 8,45, 5,42, 5,8);
            // Diagonal luminous facet and bevel edges.
            Polygon(pixels, 0x171e34, 8,5, 42,5, 45,8, 45,22, 5,34, 5,8);
            Box(pixels, 8, 5, 34, 1, 0x34405b);
            Box(pixels, 9, 45, 32, 1, 0x070b13);
            Box(pixels, 3, 6, 3, 7, 0xb58942);
            Box(pixels, 6, 3, 7, 3, 0xe8ca85);
            Box(pixels, 44, 37, 3, 7, 0x97713c);
            Box(pixels, 37, 44, 7, 3, 0xc29b59);
            Pixel(pixels, 6,6, 0xffe4a3);
            Pixel(pixels, 43,43, 0xffdda1);
            tile = Bake("beveled navy tile", pixels);

            pixels = new Color32[Size * Size];
            // Faceted gold crown with a jewel set in its band.
            Polygon(pixels, 0x050910, 7,14, 11,13, 17,21, 24,7, 27,7, 33,21, 40,13, 44,15, 40,36, 36,41, 14,41, 10,36);
            Polygon(pixels, 0x815022, 8,15, 11,14, 18,24, 25,9, 32,24, 41,15, 38,35, 35,39, 15,39, 12,35);
            Polygon(pixels, 0xf1be50, 10,17, 18,26, 25,11, 32,26, 40,17, 36,33, 14,33);
            Polygon(pixels, 0xffe49a, 10,17, 18,26, 18,30, 13,29);
            Polygon(pixels, 0xffe8a2, 18,26, 25,11, 25,29, 18,31);
            Polygon(pixels, 0xd58c2d, 25,11, 32,26, 30,31, 25,29);
            Polygon(pixels, 0xffd471, 32,26, 40,17, 37,28, 31,31);
            Polygon(pixels, 0x9e642b, 14,30, 25,28, 36,30, 35,36, 15,36);
            Polygon(pixels, 0xffde83, 14,31, 25,30, 36,31, 36,34, 14,34);
            Polygon(pixels, 0xbc7a2c, 14,34, 36,34, 34,38, 16,38);
            Box(pixels, 16, 35, 18, 1, 0xffca60);
            Box(pixels, 16, 38, 18, 1, 0x4a3022);
            Box(pixels, 15, 32, 3, 2, 0xfff3b9);
            Box(pixels, 33, 32, 2, 2, 0xfff1ad);
            Polygon(pixels, 0x3b163e, 25,27, 30,32, 25,37, 20,32);
            Polygon(pixels, 0xc58bff, 25,28, 29,32, 25,36, 21,32);
            Polygon(pixels, 0x8a31d4, 25,28, 29,32, 25,36);
            Polygon(pixels, 0xf2c6ff, 25,28, 25,32, 21,32);
            crown = Bake("faceted gold crown", pixels);

            pixels = new Color32[Size * Size];
            // Purple shard in the negative space above the crown.
            Polygon(pixels, 0x21122e, 25,5, 30,12, 25,19, 20,12);
            Polygon(pixels, 0xd7a5ff, 25,6, 29,12, 25,18, 21,12);
            Polygon(pixels, 0x8f36e9, 25,6, 29,12, 25,18);
            Polygon(pixels, 0xf4dfff, 25,6, 25,12, 21,12);
            Polygon(pixels, 0xae52f2, 21,12, 25,12, 25,18);
            Pixel(pixels, 25,7, 0xffffff);
            crystal = Bake("violet shard", pixels);

            // Radial glow centred at (24.5, 23) with a 25-pixel radius, where alpha is the squared
            // falloff. The pixel at (24, 23) gets g = 0.98 and alpha 245. The corner (0, 0) lies
            // about 1.34 radii away and gets 0.
            pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++)
            {
                float dx = (x - 24.5f) / 25f, dy = (y - 23f) / 25f;
                float g = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                Pixel(pixels, x, y, 0xae67e8, (byte)Mathf.RoundToInt(g * g * 255f));
            }
            // Bilinear filtering, unlike the point-filtered layers, keeps the soft gradient smooth
            // when scaled.
            halo = Bake("jewel light", pixels, FilterMode.Bilinear);

            pixels = new Color32[Size * Size];
            Box(pixels, 8,2, 34,1, 0xffefbc);
            Box(pixels, 2,8, 1,33, 0xffdd8f);
            Box(pixels, 8,47, 34,1, 0xdbbfff);
            Box(pixels, 47,8, 1,33, 0xd2a2ff);
            edge = Bake("hover rim", pixels);

            pixels = new Color32[Size * Size];
            Polygon(pixels, 0x07151b, 35,35, 44,35, 47,38, 47,44, 44,47, 35,47, 32,44, 32,38);
            Polygon(pixels, 0x427f72, 36,36, 43,36, 46,39, 46,43, 43,46, 36,46, 33,43, 33,39);
            Polygon(pixels, 0x183831, 36,37, 43,37, 45,39, 45,43, 43,45, 36,45, 34,43, 34,39);
            Polygon(pixels, 0xa4f5ce, 35,40, 37,40, 39,42, 42,38, 44,39, 39,44, 35,41);
            activeMark = Bake("active VIP check", pixels);

            pixels = new Color32[Size * Size];
            Box(pixels, 10,15, 1,5, 0xfff9d7);
            Box(pixels, 8,17, 5,1, 0xfff9d7);
            Pixel(pixels, 10,17, 0xffffff);
            Pixel(pixels, 37,27, 0xffeac1);
            glint = Bake("brief gold glint", pixels);
        }

        static void Layer(Rect rect, Texture2D texture, Color tint)
        {
            var previous = GUI.color;
            // Multiplies the caller's GUI.color rather than replacing it and restores it
            // afterwards, so outer tints and fades still apply.
            GUI.color = previous * tint;
            GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill, true);
            GUI.color = previous;
        }

        public static void Draw(Rect rect, bool active, float hover, float time)
        {
            // Draws only on repaint events and for non-empty rects, so Resolve never builds
            // textures during layout or input passes.
            if (Event.current == null || Event.current.type != EventType.Repaint || rect.width <= 0f || rect.height <= 0f) return;
            Resolve();
            hover = Mathf.Clamp01(hover);
            // pulse swings between 0 and 1. firefly repeats it only while inactive, so an idle
            // badge shimmers and an active one stays steady.
            float pulse = .5f + .5f * Mathf.Sin(time * 2.243995f);
            float firefly = active ? 0f : pulse;

            // The drop shadow is the tile again, shifted 2 px right and 3 px down and tinted black
            // at 42% alpha.
            Layer(new Rect(rect.x + 2f, rect.y + 3f, rect.width, rect.height), tile, new Color(0f, 0f, 0f, .42f));
            Layer(rect, tile, Color.white);
            // Halo alpha adds up its terms: idle with hover 0 and pulse 1 gives 0.32 + 0.14 + 0.12
            // = 0.58.
            Layer(rect, halo, new Color(1f, 1f, 1f, .32f + .14f * pulse + .18f * hover + (active ? .1f : 0f) + .12f * firefly));
            Layer(rect, crown, new Color(1f, 1f, 1f, active ? 1f : .72f + .28f * pulse));
            Layer(rect, crystal, Color.Lerp(new Color(.91f, .86f, 1f), Color.white, .35f + .45f * pulse + .2f * hover));
            // Hover wins once hover × 0.85 exceeds the idle shimmer. An active badge without hover
            // gets 0 and skips the rim layer.
            float rimAmount = Mathf.Max(hover * .85f, active ? 0f : .12f + .48f * firefly);
            if (rimAmount > .001f) Layer(rect, edge, new Color(1f, 1f, 1f, rimAmount));

            // A quick flash every few seconds gives the crest a "catch light".
            float loop = Mathf.Repeat(time / 3.6f, 1f);
            // loop repeats every 3.6 s. sweep peaks at 1 where loop is 0.16, which is 0.576 s into
            // the cycle, and is 0 outside loop 0.06–0.26, so the glint shows for about 0.72 s.
            float sweep = Mathf.Clamp01(1f - Mathf.Abs(loop - .16f) / .1f);
            if (sweep > .001f) Layer(rect, glint, new Color(1f, 1f, 1f, sweep * (.45f + .35f * hover)));
            // The check mark is drawn last so it sits above every other layer.
            if (active) Layer(rect, activeMark, Color.white);
        }
    }
}
