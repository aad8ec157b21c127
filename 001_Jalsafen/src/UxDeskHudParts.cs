using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The deskhud fabrication vocabulary: display plate, socket, perimeter trace, cap, seal,
    /// progress cell, check tick, diamond field, the 5-pip difficulty row, and the framed pixel
    /// icon painter.
    /// </summary>
    public static class UxDeskHudParts
    {
        static float Hair => UxDraw.Hair;

        /// <summary>
        /// The plate socket: a chamfered fill behind a rim outline, repeated <paramref name="ring"/>
        /// times, each ring one hairline further in.
        /// </summary>
        public static void Socket(Rect r, Color fill, Color rim, int ring)
        {
            var w = Hair;
            UxDraw.Chamfer(r, fill, w * 2f);
            UxDraw.ChamferOutline(r, rim, w);
            // Ring 1 is the outer outline. Each extra ring moves in by one hairline on every side,
            // so the rect shrinks by 2 hairlines per ring. A ring count of 0 or less still draws
            // the outer ring.
            for (int i = 1; i < ring; i++)
                UxDraw.ChamferOutline(new Rect(r.x + w * i, r.y + w * i, r.width - w * i * 2, r.height - w * i * 2), rim, w);
        }

        /// <summary>
        /// Traces <paramref name="frac"/> of the rect's perimeter clockwise from the top-left corner,
        /// in strokes <paramref name="th"/> thick.
        /// </summary>
        public static void Perimeter(Rect r, float frac, Color c, float th)
        {
            // Clockwise order is top, right, bottom, left. Each leg takes what remains of the
            // length, up to that edge's size, so frac 0.5 on a square fills the top and right
            // edges.
            var total = 2f * (r.width + r.height);
            var left = Mathf.Clamp01(frac) * total;
            var run = Mathf.Min(left, r.width);
            if (run > 0f)
                UxDraw.Fill(new Rect(r.x, r.y, run, th), c);
            left -= run;
            run = Mathf.Min(left, r.height);
            if (run > 0f)
                UxDraw.Fill(new Rect(r.xMax - th, r.y, th, run), c);
            left -= run;
            run = Mathf.Min(left, r.width);
            if (run > 0f)
                UxDraw.Fill(new Rect(r.xMax - run, r.yMax - th, run, th), c);
            left -= run;
            run = Mathf.Min(left, r.height);
            if (run > 0f)
                UxDraw.Fill(new Rect(r.x, r.yMax - run, th, run), c);
        }

        /// <summary>
        /// The point at fraction <paramref name="t"/> (wrapped to 0..1) along the rect's perimeter,
        /// clockwise from the top-left corner.
        /// </summary>
        public static Vector2 PerimeterPoint(Rect r, float t)
        {
            var total = 2f * (r.width + r.height);
            // Repeat wraps t so that 1.25 behaves like 0.25. The final leg needs no check because
            // along is then below the height.
            var along = Mathf.Repeat(t, 1f) * total;
            if (along < r.width)
                return new Vector2(r.x + along, r.y);
            along -= r.width;
            if (along < r.height)
                return new Vector2(r.xMax, r.y + along);
            along -= r.height;
            if (along < r.width)
                return new Vector2(r.xMax - along, r.yMax);
            along -= r.width;
            return new Vector2(r.x, r.yMax - along);
        }

        /// <summary>
        /// A cap let down into the socket: exposed rim, navy fill, ivory display text, centred on the
        /// slot's top edge.
        /// </summary>
        public static void Cap(Rect slot, string label, Color rim, float px)
        {
            var h = Mathf.Round(7f * px + 6f);
            var w = Mathf.Min(slot.width + 16f, UxFont.DisplayWidth(label, px) + 10f);
            // A short label still gets a cap at least 4 wider than it is tall, so the rim chamfers
            // never meet.
            w = Mathf.Max(w, h + 4f);
            // The cap is centred vertically on slot.y, so half of it sits above the slot.
            var cap = UxDraw.Snap(new Rect(slot.center.x - w / 2f, slot.y - h / 2f, w, h));
            var s = Hair;
            UxDraw.Chamfer(cap, UxTokens.Navy900, s * 2f);
            UxDraw.ChamferOutline(cap, rim, s);
            UxFont.Display(new Rect(cap.x + 3, cap.y, cap.width - 6, cap.height), label, px, UxTokens.Ivory, TextAnchor.MiddleCenter, true);
        }

        /// <summary>
        /// An achievement seal: navy face, gold rim and ivory text when current, steel rim and violet
        /// text otherwise.
        /// </summary>
        public static void Seal(Rect r, string rendered, bool current, int size = 14)
        {
            var s = Hair;
            UxDraw.Chamfer(r, UxTokens.Navy900, s * 2f);
            UxDraw.ChamferOutline(r, current ? UxTokens.Gold : UxTokens.Steel, s);
            UxChatParts.Raw(r, rendered, size, current ? UxTokens.Ivory : UxTokens.Violet300, TextAnchor.MiddleCenter, true);
        }

        /// <summary>The instrument bar and its pixel-perfect fill; instruments never spring.</summary>
        public static void Bar(Rect r, float frac, Color fill, Color hi)
        {
            var s = Hair;
            r = UxDraw.Snap(r);
            UxDraw.Chamfer(r, UxTokens.Navy900, s);
            // The fill is inset by one hairline on each side so the outline drawn last stays
            // visible.
            var w = (r.width - s * 2f) * Mathf.Clamp01(frac);
            if (w > 0f)
            {
                UxDraw.Fill(new Rect(r.x + s, r.y + s, w, r.height - s * 2f), fill);
                UxDraw.Fill(new Rect(r.x + s, r.y + s, w, s), hi);
            }
            UxDraw.ChamferOutline(r, UxTokens.Steel, s);
        }

        /// <summary>The check cell: a tick, never a dot.</summary>
        public static void Check(Rect r, bool done)
        {
            var s = Hair;
            r = UxDraw.Snap(r);
            UxDraw.Fill(r, done ? UxTokens.Success : UxTokens.Navy900);
            UxDraw.Frame(r, done ? UxTokens.Success : UxTokens.SteelHi, s);
            if (!done)
                return;
            // Tick thickness is about 1/8 of the cell width, rounded to whole hairlines and never
            // below one. The five squares step down one, then up three, to form the tick.
            var tk = Mathf.Max(s, Mathf.Round(r.width / 8f / s) * s);
            var x0 = r.x + r.width * 0.2f;
            var y0 = r.y + r.height * 0.5f;
            UxDraw.Fill(new Rect(x0, y0, tk, tk), UxTokens.Navy900);
            UxDraw.Fill(new Rect(x0 + tk, y0 + tk, tk, tk), UxTokens.Navy900);
            UxDraw.Fill(new Rect(x0 + tk * 2, y0, tk, tk), UxTokens.Navy900);
            UxDraw.Fill(new Rect(x0 + tk * 3, y0 - tk, tk, tk), UxTokens.Navy900);
            UxDraw.Fill(new Rect(x0 + tk * 4, y0 - tk * 2, tk, tk), UxTokens.Navy900);
        }

        /// <summary>Diamond counters as pixel diamonds behind the type.</summary>
        public static void Diamond(Vector2 c, float cell, int rows, Color col)
        {
            for (int d = -rows; d <= rows; d++)
            {
                // Row half-width shrinks by one cell per step from the centre. Example: rows 2
                // gives widths of 2, 4, 6, 4 and 2 cells.
                int half = rows + 1 - Mathf.Abs(d);
                UxDraw.Fill(new Rect(c.x - half * cell, c.y + d * cell - cell / 2f, half * cell * 2f, cell), col);
            }
        }

        /// <summary>The gem slot glyph at pixel scale <paramref name="s"/>, with an optional glint and,
        /// when mythic, a frame whose opacity follows <paramref name="pulse"/>.</summary>
        public static void Gem(float x, float y, float s, Color c, bool mythic, bool glint, float pulse)
        {
            // Any incoming alpha is forced opaque, so the glyph is never translucent. Only the
            // glint and the mythic frame use transparency.
            c.a = 1f;
            var bevel = new Color(c.r * 0.8f, c.g * 0.8f, c.b * 0.8f, 1f);
            UxDraw.Fill(new Rect(x + 8 * s, y, 8 * s, 24 * s), UxTokens.Navy900);
            UxDraw.Fill(new Rect(x, y + 8 * s, 24 * s, 8 * s), UxTokens.Navy900);
            UxDraw.Fill(new Rect(x + 4 * s, y + 4 * s, 16 * s, 16 * s), UxTokens.Navy900);
            UxDraw.Fill(new Rect(x + 9 * s, y + 2 * s, 6 * s, 20 * s), bevel);
            UxDraw.Fill(new Rect(x + 2 * s, y + 9 * s, 20 * s, 6 * s), bevel);
            UxDraw.Fill(new Rect(x + 5 * s, y + 5 * s, 14 * s, 14 * s), c);
            UxDraw.Fill(new Rect(x + 7 * s, y + 7 * s, 4 * s, 4 * s), UxTokens.Ivory);
            if (glint)
                UxDraw.Fill(new Rect(x + 11 * s, y + 1 * s, 2 * s, 22 * s), UxChatParts.Alpha(UxTokens.Ivory, 0.6f));
            if (mythic)
                UxDraw.Frame(new Rect(x - 2 * s, y - 2 * s, 28 * s, 28 * s), UxChatParts.Alpha(UxTokens.Violet300, Mathf.Clamp01(pulse)), Hair);
        }

        // ---------- icons: 7x7 grids, top row first; . is transparent ----------

        static readonly Dictionary<char, Color> Ink = new Dictionary<char, Color>
        {
            {'C', UxTokens.Gold}, {'h', UxTokens.GoldHi}, {'c', UxTokens.GoldLo}, {'S', UxTokens.Steel}, {'s', UxTokens.SteelHi}, {'o', UxTokens.Navy900},
        };

        static readonly Dictionary<string, string[]> Maps = new Dictionary<string, string[]>
        {
            {"star-on", new[] {"...o...", "..oho..", "ooohooo", "oCCCCCo", ".oCCCo.", ".oCocCo", "oco.oco"}},
            {"star-off", new[] {"...o...", "..oso..", "ooosooo", "oSSSSSo", ".oSSSo.", ".oSoSSo", "oSo.oSo"}},
        };

        static readonly Dictionary<string, Texture2D> baked = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Runs before scene load, including when domain reload is off in the editor. This stops
        /// textures from a previous play session from lingering in the static cache.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            foreach (var tex in baked.Values)
                if (tex)
                    Object.Destroy(tex);
            baked.Clear();
        }

        static Texture2D Get(string id)
        {
            // The second check catches a texture that was destroyed, for example by ResetState,
            // while its entry was still cached. In that case the texture is baked again.
            if (baked.TryGetValue(id, out var cached) && cached)
                return cached;
            if (!Maps.TryGetValue(id, out var rows))
                return null;
            // Width comes from the first row only, so every row of a map must have the same
            // length.
            int w = rows[0].Length, h = rows.Length;
            var px = new Color32[w * h];
            for (int row = 0; row < h; row++)
                for (int c = 0; c < w; c++)
                    if (Ink.TryGetValue(rows[row][c], out var ink))
                        px[(h - 1 - row) * w + c] = ink;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
            {
                name = "Ux deskhud " + id,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            tex.SetPixels32(px);
            // makeNoLongerReadable frees the CPU copy after upload, so the pixels cannot be read
            // back from this texture.
            tex.Apply(false, true);
            baked[id] = tex;
            return tex;
        }

        /// <summary>
        /// Paints one of the baked icons at design coordinates, integer texels, ignoring the screen
        /// translation so the glyph sits exactly on the deck line the design drew it on.
        /// </summary>
        public static void Pixels(float x, float y, string id, float texel)
        {
            // IMGUI calls OnGUI for layout and input events too. Painting only on Repaint skips
            // work that would not show.
            if (Event.current == null || Event.current.type != EventType.Repaint)
                return;
            var tex = Get(id);
            if (!tex)
                return;
            var m = GUI.matrix;
            // The texel is an integer number of real device pixels. GUI space is 1/scale of device
            // pixels under the fit matrix, so N texels = Round(N * scale) real pixels, drawn 1:1 with
            // point filtering at the transformed screen position.
            float s = UxFont.Scale;
            // Round the texel to whole device pixels, never below 1, so every star texel is the
            // same size on screen. Example: texel 1 at scale 1.5 gives 2 device pixels, not 1.5.
            float d = Mathf.Max(1f, Mathf.Round(texel * s));
            var sp = m.MultiplyPoint3x4(new Vector3(x, y, 0f));
            var c = GUI.color;
            // Draw under the identity matrix so the scaled GUI transform cannot stretch the
            // texture by a fractional factor. The position was already mapped through the old
            // matrix above.
            GUI.matrix = Matrix4x4.identity;
            // White tint keeps the baked colours as they are, but the caller's alpha still fades
            // the icon.
            GUI.color = new Color(1f, 1f, 1f, c.a);
            // Rounding the transformed origin keeps point-filtered texels on pixel boundaries. The
            // finally block restores the matrix and colour even if the draw throws, so later IMGUI
            // calls keep the caller's transform.
            try { GUI.DrawTexture(new Rect(Mathf.Round(sp.x), Mathf.Round(sp.y), tex.width * d, tex.height * d), tex); }
            finally { GUI.matrix = m; GUI.color = c; }
        }

        /// <summary>The difficulty row's width in design pixels: five <paramref name="texel"/>-texel
        /// stars nine apart, in the same expression <see cref="Stars"/> paints with, so a caller can
        /// take room for the row without re-deriving it and falling out of step.</summary>
        public static float StarsWidth(float texel)
        {
            // Five 7-texel stars and four 2-texel gaps between them.
            float d = Mathf.Max(1f, Mathf.Round(texel * UxFont.Scale)) / UxFont.Scale;
            // Example: texel 1, scale 1 gives d = 1, so the row is 43 design pixels.
            return 35f * d + 8f * d;
        }

        /// <summary>The five-pip difficulty row, gold where earned.</summary>
        public static void Stars(float x, float y, int lit, float texel)
        {
            // Same device-pixel texel size as Pixels, converted back to design pixels. Star i
            // starts 9 texels along: 7 for the star plus a 2-texel gap.
            float d = Mathf.Max(1f, Mathf.Round(texel * UxFont.Scale)) / UxFont.Scale;
            for (int i = 0; i < 5; i++)
                Pixels(x + i * 9 * d, y, i < lit ? "star-on" : "star-off", texel);
        }
    }
}
