/*
 * Draws IMGUI HUD pieces: anti-aliased discs, small pixel-art icons and text with a dark outline.
 * A disc is one cached white disc texture tinted through GUI.color. Icons are built on first use
 * from character maps into point-filtered textures and cached by id. Every draw method returns
 * outside Repaint events, and GUI.color and GUI.matrix are restored in finally blocks. ResetState
 * destroys all generated textures when play begins, and the getters rebuild them on demand.
 * PixelsSize repeats the rounding that Pixels uses, so centred icons line up.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static class UxGameHudParts
    {
        private const int DiscSize = 256;
        private static Texture2D disc;
        /// <summary>
        /// Map characters missing from this table, such as '.', leave their pixel at the default
        /// Color32, which is fully transparent.
        /// </summary>
        private static readonly Dictionary<char, Color> Ink = new Dictionary<char, Color>
        {
            { 'I', UxTokens.Ivory }, { 'M', UxTokens.Muted }, { 'o', UxTokens.Navy900 }, { 'n', UxTokens.Navy700 },
            { 'C', UxTokens.Gold }, { 'c', UxTokens.GoldLo }, { 'h', UxTokens.GoldHi },
            { 'V', UxTokens.Violet300 }, { 'v', UxTokens.Violet500 },
            { 'S', UxTokens.SteelHi }
        };

        /// <summary>
        /// Every row is read up to the length of row 0, so each row must be at least that long.
        /// </summary>
        private static readonly Dictionary<string, string[]> Maps = new Dictionary<string, string[]>
        {
            { "menu", new[] { ".IIIIIIII.", ".IIIIIIII.", "..........", ".IIIIIIII.", ".IIIIIIII.", "..........", ".IIIIIIII.", ".IIIIIIII." } },
            { "chat", new[] { ".IIIIIII.", "IIIIIIIII", "IoIIoIIoI", "IIIIIIIII", ".IIIIIII.", "..II.....", ".II......", "I........" } },
            { "emote", new[] { "..CCCCC..", ".CCCCCCC.", "CCoCCCoCC", "CCCCCCCCC", "CoCCCCCoC", "CCoooooCC", ".CCCCCCC.", "..CCCCC.." } },
            { "bag", new[] { "...ccc...", "..c...c..", ".CCCCCCC.", "ChhhhhhhC", "CCCCCCCCC", "CCCcocCCC", "CCCCCCCCC", ".ccccccc." } },
            { "app", new[] { "....I....", "....I....", "..I.I.I..", "...III...", "....I....", ".........", "I.......I", "IIIIIIIII" } },
            { "chevron", new[] { "II...II", ".II.II.", "..III..", "...I..." } },
            { "diamond", new[] { "...o...", "..oIo..", ".oIIIo.", "oIIMIIo", ".oIIIo.", "..oIo..", "...o..." } }
        };

        private static Texture2D DiscTexture
        {
            get
            {
                // A destroyed texture tests false here, so the disc is rebuilt after ResetState or
                // after an external Destroy.
                if (disc) return disc;
                disc = new Texture2D(DiscSize, DiscSize, TextureFormat.RGBA32, true, false)
                {
                    name = "Ux gamehud disc",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                Color32[] p = new Color32[DiscSize * DiscSize];
                float c = (DiscSize - 1) / 2f;
                // The centre is at 127.5 and the radius is 127, which leaves a one-pixel margin
                // inside the 256-pixel texture.
                float r = DiscSize / 2f - 1f;
                for (int y = 0; y < DiscSize; y++)
                {
                    for (int x = 0; x < DiscSize; x++)
                    {
                        float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                        // Alpha is 0.5 exactly at the radius, full within one pixel inside it and
                        // zero one pixel outside. This gives a two-pixel soft edge that the
                        // mipmaps keep smooth when the disc is drawn small.
                        float a = Mathf.Clamp01((r - d) / 2f + 0.5f);
                        p[y * DiscSize + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                    }
                }
                disc.SetPixels32(p);
                // Mipmaps are generated, and the CPU copy is released, which makes the texture no
                // longer readable.
                disc.Apply(true, true);
                return disc;
            }
        }

        private static bool Painting { get { return Event.current != null && Event.current.type == EventType.Repaint; } }

        public static void Disc(Vector2 c, float r, Color color, float alpha = 1f)
        {
            if (!Painting || r <= 0f) return;
            Color old = GUI.color;
            // The final alpha multiplies the current GUI alpha, the alpha argument and the
            // colour's own alpha. When any of these is zero, nothing is drawn.
            float a = old.a * alpha * color.a;
            if (a <= 0f) return;
            Color tint = UxTokens.Tint(color);
            tint.a = a;
            GUI.color = tint;
            try { GUI.DrawTexture(new Rect(c.x - r, c.y - r, r * 2f, r * 2f), DiscTexture); }
            finally { GUI.color = old; }
        }

        /// <summary>
        /// The fill is drawn over the ring. For r = 20 and line = 3, the fill radius is 17, so a
        /// band 3 units wide shows. A line of r or more leaves only the ring, because Disc skips a
        /// radius of zero.
        /// </summary>
        public static void RingedDisc(Vector2 c, float r, float line, Color ring, Color fill, float fillAlpha = 1f)
        {
            Disc(c, r, ring);
            Disc(c, Mathf.Max(0f, r - line), fill, fillAlpha);
        }

        /// <summary>
        /// SubsystemRegistration runs at the start of play, before scenes load. Static fields can
        /// survive between play sessions, so generated textures are dropped here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState()
        {
            foreach (Texture2D t in baked.Values) if (t) Object.Destroy(t);
            baked.Clear();
            if (disc) Object.Destroy(disc);
            disc = null;
        }

        public static Vector2Int Size(string id)
        {
            string[] rows;
            if (!Maps.TryGetValue(id, out rows)) return Vector2Int.zero;
            // Width comes from the first row, and an unknown id gives zero.
            return new Vector2Int(rows[0].Length, rows.Length);
        }

        private static readonly Dictionary<string, Texture2D> baked = new Dictionary<string, Texture2D>();

        private static Texture2D Get(string id)
        {
            Texture2D t;
            // A cached texture is reused only while it is still alive; otherwise it is built again
            // and replaces the cache entry.
            if (baked.TryGetValue(id, out t) && t) return t;
            string[] rows;
            if (!Maps.TryGetValue(id, out rows)) return null;

            int width = rows[0].Length;
            int height = rows.Length;
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color ink;
                    // Texture rows start at the bottom, so map row 0 is written to the last
                    // texture row. With height 8, row 0 goes to row 7, which makes the icon appear
                    // upright in GUI space.
                    if (Ink.TryGetValue(rows[y][x], out ink)) pixels[(height - 1 - y) * width + x] = ink;
                }
            }

            t = new Texture2D(width, height, TextureFormat.RGBA32, false, false)
            {
                name = "Ux gamehud " + id,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            t.SetPixels32(pixels);
            t.Apply(false, true);
            baked[id] = t;
            return t;
        }

        /// <summary>
        /// Each texel becomes a whole number of device pixels, with a minimum of 1. For texel 2 at
        /// a scale of 1.5, that is 3 pixels. The origin is transformed by the current GUI.matrix
        /// and rounded, and the matrix is then cleared so the matrix cannot stretch the icon
        /// between pixels. The colour is reset to white with the previous alpha, so the icon keeps
        /// its ink colours but still fades.
        /// </summary>
        public static void Pixels(float x, float y, string id, float texel)
        {
            if (!Painting) return;
            Texture2D t = Get(id);
            if (!t) return;
            Matrix4x4 m = GUI.matrix;
            float s = UxFont.Scale;
            float texelPx = Mathf.Max(1f, Mathf.Round(texel * s));
            Vector3 origin = m.MultiplyPoint3x4(new Vector3(x, y, 0f));
            Color prev = GUI.color;
            GUI.matrix = Matrix4x4.identity;
            GUI.color = new Color(1f, 1f, 1f, prev.a);
            try { GUI.DrawTexture(new Rect(Mathf.Round(origin.x), Mathf.Round(origin.y), t.width * texelPx, t.height * texelPx), t); }
            finally { GUI.matrix = m; GUI.color = prev; }
        }

        /// <summary>
        /// Converts the same rounded device-pixel size back into GUI units. For texel 2 at a scale
        /// of 1.5, that is 3 / 1.5 = 2 per texel, so a 9 × 8 map measures 18 × 16.
        /// </summary>
        public static Vector2 PixelsSize(string id, float texel)
        {
            Vector2Int s = Size(id);
            float k = UxFont.Scale;
            float texelPx = Mathf.Max(1f, Mathf.Round(texel * k)) / k;
            return new Vector2(s.x * texelPx, s.y * texelPx);
        }

        /// <summary>
        /// Pixels rounds the top-left corner, so the drawn centre can be off by up to half a device
        /// pixel.
        /// </summary>
        public static void PixelsCentered(Vector2 c, string id, float texel)
        {
            Vector2 s = PixelsSize(id, texel);
            Pixels(c.x - s.x / 2f, c.y - s.y / 2f, id, texel);
        }

        /// <summary>
        /// The text is drawn in Navy900 four times, shifted by one hairline left, right, up and
        /// down. It is then drawn once more in the requested colour, and this final draw sits on
        /// top of the outline.
        /// </summary>
        public static void OutlinedText(Rect r, string text, int size, Color color, TextAnchor align = TextAnchor.MiddleCenter, int floor = 13)
        {
            if (!Painting) return;
            float h = UxDraw.Hair;
            UxFont.Text(new Rect(r.x - h, r.y, r.width, r.height), text, size, UxTokens.Navy900, align, true, floor);
            UxFont.Text(new Rect(r.x + h, r.y, r.width, r.height), text, size, UxTokens.Navy900, align, true, floor);
            UxFont.Text(new Rect(r.x, r.y - h, r.width, r.height), text, size, UxTokens.Navy900, align, true, floor);
            UxFont.Text(new Rect(r.x, r.y + h, r.width, r.height), text, size, UxTokens.Navy900, align, true, floor);
            UxFont.Text(r, text, size, color, align, true, floor);
        }
    }
}
