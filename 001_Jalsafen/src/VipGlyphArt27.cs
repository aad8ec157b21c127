/*
 * Builds and caches five 32×32 point-filtered icons, each made of axis-aligned rectangles painted
 * in order. Get rejects unknown ids and returns a cached texture if it still exists. Otherwise it
 * paints a fresh buffer with Box and uploads it. The static dictionary is shared by all callers
 * and is emptied by Reset when a play session starts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Ce fichier complète VipCrownArt avec cinq pictogrammes 32px
    // du même langage géométrique que la couronne, sans fond.
    internal static class VipGlyphArt27
    {
        /// <summary>
        /// Keyed by id. A texture destroyed elsewhere stays in the map until Get rebuilds it or
        /// Reset clears it.
        /// </summary>
        static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Shared palette for all five icons, built once through Art.Hex when the class
        /// initialises.
        /// </summary>
        static readonly Color32 Ink = Art.Hex("171126"), Gold = Art.Hex("c18b43"), Light = Art.Hex("f6d58d"), Ivory = Art.Hex("fff1ce");
        static readonly Color32 Purple = Art.Hex("7842c5"), Lilac = Art.Hex("c4a0ff"), Shade = Art.Hex("47246f"), Brown = Art.Hex("704323");

        internal static Texture2D Get(string id)
        {
            // Any id outside these five, including null, returns null without allocating.
            if (id != "backpack" && id != "people" && id != "bookmark" && id != "gift" && id != "chest") return null;
            Texture2D cached;
            // The bool check on the texture also catches one destroyed on the native side, which
            // is then redrawn and replaces the entry.
            if (cache.TryGetValue(id, out cached) && cached) return cached;
            // A new Color32 array starts fully transparent, so untouched pixels form the
            // background.
            var pixels = new Color32[32 * 32];
            if (id == "backpack")
            {
                // The last box paints transparent pixels inside the gold one, cutting the handle's
                // opening.
                Box(pixels, 11, 2, 10, 8, Ink); Box(pixels, 13, 4, 6, 6, Gold); Box(pixels, 14, 5, 4, 5, new Color32(0, 0, 0, 0));
                Box(pixels, 5, 10, 22, 19, Ink); Box(pixels, 7, 8, 18, 22, Ink);
                Box(pixels, 7, 11, 18, 16, Gold); Box(pixels, 9, 9, 14, 19, Gold);
                Box(pixels, 8, 11, 2, 14, Light); Box(pixels, 22, 11, 2, 16, Brown); Box(pixels, 9, 26, 14, 2, Brown);
                Box(pixels, 8, 10, 16, 6, Light); Box(pixels, 10, 11, 12, 3, Gold);
                Box(pixels, 11, 18, 10, 8, Brown); Box(pixels, 12, 18, 8, 6, Light); Box(pixels, 14, 20, 4, 2, Gold);
                Box(pixels, 14, 13, 4, 5, Ink); Box(pixels, 15, 13, 2, 3, Ivory);
            }
            else if (id == "people")
            {
                // Draws the two back figures at x = 3 and x = 19, and the middle figure is then
                // painted over them.
                for (int offset = 0; offset < 2; offset++)
                {
                    int x = offset == 0 ? 3 : 19;
                    Box(pixels, x + 1, 4, 8, 9, Ink); Box(pixels, x + 2, 5, 6, 6, Ivory); Box(pixels, x + 6, 6, 2, 5, Light);
                    Box(pixels, x, 15, 10, 13, Ink); Box(pixels, x + 1, 14, 8, 13, Ink);
                    Box(pixels, x + 1, 17, 8, 9, Purple); Box(pixels, x + 2, 15, 6, 12, Purple);
                    Box(pixels, x + 2, 16, 2, 9, Lilac); Box(pixels, x + 7, 18, 2, 9, Shade); Box(pixels, x + 4, 15, 2, 3, Light);
                }
                Box(pixels, 11, 12, 10, 10, Ink); Box(pixels, 12, 13, 8, 6, Ivory); Box(pixels, 18, 14, 2, 5, Light);
                Box(pixels, 9, 23, 14, 7, Ink); Box(pixels, 11, 21, 10, 9, Ink);
                Box(pixels, 11, 23, 10, 5, Lilac); Box(pixels, 12, 22, 8, 6, Lilac);
                Box(pixels, 19, 24, 2, 4, Purple); Box(pixels, 15, 22, 2, 3, Ivory);
            }
            else if (id == "bookmark")
            {
                Box(pixels, 8, 3, 18, 25, Ink); Box(pixels, 9, 4, 16, 22, Shade);
                Box(pixels, 5, 6, 19, 24, Ink); Box(pixels, 7, 8, 15, 20, Purple);
                Box(pixels, 7, 8, 2, 20, Lilac); Box(pixels, 9, 8, 13, 2, Lilac);
                Box(pixels, 10, 12, 9, 2, Ivory); Box(pixels, 10, 17, 9, 2, Light); Box(pixels, 10, 22, 6, 2, Lilac);
                Box(pixels, 20, 10, 2, 18, Shade); Box(pixels, 7, 27, 15, 1, Shade);
            }
            else if (id == "gift")
            {
                Box(pixels, 7, 3, 7, 8, Ink); Box(pixels, 18, 3, 7, 8, Ink); Box(pixels, 9, 5, 4, 4, Light); Box(pixels, 19, 5, 4, 4, Light);
                Box(pixels, 12, 7, 8, 5, Gold); Box(pixels, 14, 8, 4, 3, Ivory);
                Box(pixels, 4, 10, 24, 7, Ink);
                Box(pixels, 6, 17, 20, 13, Ink); Box(pixels, 6, 12, 20, 3, Lilac);
                Box(pixels, 8, 17, 16, 11, Purple); Box(pixels, 8, 18, 2, 9, Lilac); Box(pixels, 22, 17, 2, 11, Shade);
                Box(pixels, 10, 26, 12, 2, Shade);
                Box(pixels, 13, 11, 6, 18, Gold); Box(pixels, 14, 11, 3, 17, Light); Box(pixels, 14, 11, 3, 4, Ivory);
            }
            else
            {
                // Reached only for "chest", since Get has already rejected every other id.
                Box(pixels, 5, 6, 22, 5, Ink); Box(pixels, 3, 10, 26, 19, Ink);
                Box(pixels, 7, 8, 18, 4, Gold); Box(pixels, 5, 11, 22, 6, Gold); Box(pixels, 5, 19, 22, 8, Brown);
                Box(pixels, 6, 12, 20, 2, Light); Box(pixels, 7, 20, 18, 4, Gold);
                Box(pixels, 7, 9, 3, 18, Light); Box(pixels, 22, 9, 3, 18, Light);
                Box(pixels, 4, 16, 24, 3, Ink); Box(pixels, 5, 16, 22, 2, Light);
                Box(pixels, 13, 16, 6, 8, Ink); Box(pixels, 14, 17, 4, 5, Light); Box(pixels, 15, 19, 2, 2, Brown);
            }
            // Built without mipmaps. Apply's second argument frees the CPU copy, so the icon is
            // read-only afterwards.
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.name = "VIP faceted " + id; texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp; texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels32(pixels); texture.Apply(false, true); cache[id] = texture; return texture;
        }

        /// <summary>
        /// Unlike the crown's helper, this one does no clipping: every rectangle must lie within
        /// 0–31 on both axes, or the array index throws. Rows are flipped so y = 0 is the top row;
        /// for example, (0, 0) goes to index 31 × 32 = 992.
        /// </summary>
        static void Box(Color32[] pixels, int x, int y, int w, int h, Color32 color)
        {
            for (int row = y; row < y + h; row++)
                for (int column = x; column < x + w; column++)
                    pixels[(31 - row) * 32 + column] = color;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            // Destroys each cached texture that still exists before emptying the map, so the next
            // Get repaints from scratch.
            foreach (var glyph in cache) if (glyph.Value) Object.Destroy(glyph.Value);
            cache.Clear();
        }
    }
}
