/*
 * Draws overlay decorations from UxDraw primitives (strips, meters, segmented meters, gate
 * markers, a flame) and small glyphs defined as character maps. Get turns a map into a
 * point-filtered texture the first time its id is requested and caches it in `baked`; Pixels draws
 * that texture in screen pixels, and PixelsSize reports the extent for callers that centre a
 * glyph. ResetState destroys the cached textures so a new session bakes them again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Overlay decoration: strips, meters, gate markers, the flame and small baked pixel glyphs.</summary>
    public static class UxOverlayParts
    {
        /// <summary>Glyph palette, by map character.</summary>
        static readonly Dictionary<char, Color32> Ink = new Dictionary<char, Color32>
        {
            {'o', (Color32)Art.Hex("140d24")}, {'I', (Color32)Art.Hex("f0e8d8")},
            {'d', (Color32)Art.Hex("c9bfa8")}, {'r', (Color32)Art.Hex("561923")}
        };

        /// <summary>
        /// Each map is a list of rows from top to bottom; width is taken from the first row and
        /// every cell is indexed by row and column, so all rows must be as long as the first.
        /// </summary>
        static readonly Dictionary<string, string[]> Maps = new Dictionary<string, string[]>
        {
            
                                {
                                    "skull", new[] { // 9 × 9
                          "..ooooo..",
                          ".oIIIIIo.",
                          "oIIIIIIIo",
                          "oIrrIrrIo",
                          "oIrrIrrIo",
                          "oIIIrIIIo",
                          ".oIdIdIo.",
                          "..oIdIo..",
                          "...ooo..."
                                }
                            }
        };

        /// <summary>
        /// Textures baked by Get, keyed by map id.
        /// </summary>
        static readonly Dictionary<string, Texture2D> baked = new Dictionary<string, Texture2D>();

        /// <summary>Chamfered plate (Navy900 unless `fill` is given) with a hairline outline.</summary>
        public static void Strip(UnityEngine.Rect r, UnityEngine.Color line, UnityEngine.Color? fill = null)
        {
            float w = UxDraw.Hair;
            UxDraw.Chamfer(r, fill ?? UxTokens.Navy900, w * 2f);
            UxDraw.ChamferOutline(r, line, w);
        }

        /// <summary>
        /// The ghost bar is drawn under the main fill; both fractions are clamped to 0..1.
        /// </summary>
        public static void Meter(UnityEngine.Rect r, float frac, UnityEngine.Color fill, UnityEngine.Color hi, float ghost, UnityEngine.Color ghostColor, UnityEngine.Color line)
        {
            float w = UxDraw.Hair;
            r = UxDraw.Snap(r);
            UxDraw.Chamfer(r, UxTokens.Navy900, w);
            var inner = new UnityEngine.Rect(r.x + w, r.y + w, r.width - w * 2f, r.height - w * 2f);
            if (ghost > 0f) UxDraw.Fill(new UnityEngine.Rect(inner.x, inner.y, inner.width * UnityEngine.Mathf.Clamp01(ghost), inner.height), ghostColor);
            float fw = inner.width * UnityEngine.Mathf.Clamp01(frac);
            if (fw > 0f)
            {
                UxDraw.Fill(new UnityEngine.Rect(inner.x, inner.y, fw, inner.height), fill);
                // The highlight band is 30% of the inner height, rounded to whole hairlines and at
                // least one: an inner height of 10 with a hairline of 1 gives 3.
                UxDraw.Fill(new UnityEngine.Rect(inner.x, inner.y, fw, UnityEngine.Mathf.Max(w, UnityEngine.Mathf.Round(inner.height * 0.3f / w) * w)), hi);
            }
            UxDraw.ChamferOutline(r, line, w);
        }

        /// <summary>A segmented meter: `lit` of `n` cells are on; `pulse` breathes only the leading cell.</summary>
        public static void Segments(UnityEngine.Rect r, int n, int lit, UnityEngine.Color fill, UnityEngine.Color hi, float pulse)
        {
            // The gap is 60% of the height, rounded, but at least two hairlines; e.g. width 100,
            // height 5, five cells gives gap 3 and cells (100 − 12) / 5 = 17.6 wide.
            float w = UxDraw.Hair, gap = UnityEngine.Mathf.Max(w * 2f, UnityEngine.Mathf.Round(r.height * 0.6f));
            float cw = (r.width - gap * (n - 1)) / n;
            for (int i = 0; i < n; i++)
            {
                var c = UxDraw.Snap(new UnityEngine.Rect(r.x + i * (cw + gap), r.y, cw, r.height));
                UxDraw.Chamfer(c, UxTokens.Navy900, w);
                if (i < lit)
                {
                    // Only the last lit cell uses `pulse`, at alpha 0.75 + 0.25 × pulse; earlier
                    // lit cells are fully opaque.
                    float a = i == lit - 1 ? 0.75f + 0.25f * pulse : 1f;
                    var f = new UnityEngine.Rect(c.x + w, c.y + w, c.width - w * 2f, c.height - w * 2f);
                    UxDraw.Fill(f, UxChatColor(fill, a));
                    UxDraw.Fill(new UnityEngine.Rect(f.x, f.y, f.width, w), UxChatColor(hi, a));
                }
                UxDraw.ChamferOutline(c, i < lit ? UxTokens.SteelHi : UxTokens.Steel, w);
            }
        }

        /// <summary>The gate marker: a Navy900 tick across the bar and a two-colour diamond below it, lit once passed.</summary>
        public static void Gate(UnityEngine.Rect bar, float x, UnityEngine.Color lit, bool passed)
        {
            float w = UxDraw.Hair;
            // `x` is snapped to the hairline grid and the tick spans one hairline either side of
            // it.
            UxDraw.Fill(new UnityEngine.Rect(UnityEngine.Mathf.Round(x / w) * w - w, bar.y, w * 2f, bar.height), UxTokens.Navy900);
            float pitch = UxDraw.Texel(1.25f);
            float cx = x, cy = bar.yMax + pitch;
            // The diamond sits one pitch below the bar; a size-2 Navy900 diamond is drawn first
            // and the size-1 coloured one over it, leaving a dark rim.
            UxDeskHudParts.Diamond(new UnityEngine.Vector2(cx, cy), pitch, 2, UxTokens.Navy900);
            UxDeskHudParts.Diamond(new UnityEngine.Vector2(cx, cy), pitch, 1, passed ? lit : UxTokens.Steel);
        }

        /// <summary>Flame: a stem that rises one cell when `flick`, a 5×5 body, and a lighter core.</summary>
        public static void Flame(float x, float y, float cell, UnityEngine.Color c, bool flick)
        {
            // The stem is 3 cells wide and 8 tall, starting one cell below `y`, and moves up one
            // cell when `flick`; the 5×5 body starts 4 cells down and the 2×4 core is the colour
            // moved 70% towards Ivory.
            float up = flick ? cell : 0f;
            UxDraw.Fill(new UnityEngine.Rect(x + cell * 2f, y + cell - up, cell * 3f, cell * 8f), c);
            UxDraw.Fill(new UnityEngine.Rect(x + cell, y + cell * 4f, cell * 5f, cell * 5f), c);
            UxDraw.Fill(new UnityEngine.Rect(x + cell * 2.5f, y + cell * 5f, cell * 2f, cell * 4f), UnityEngine.Color.Lerp(c, UxTokens.Ivory, 0.7f));
        }

        /// <summary>
        /// Scales the colour's existing alpha rather than replacing it.
        /// </summary>
        public static UnityEngine.Color UxChatColor(UnityEngine.Color c, float a) { c.a *= a; return c; }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            // Textures already destroyed are skipped, then the cache is emptied.
            foreach (var v in baked.Values) if (v) UnityEngine.Object.Destroy(v);
            baked.Clear();
        }

        static UnityEngine.Texture2D Get(string id)
        {
            UnityEngine.Texture2D cached;
            // A cached texture counts only while it still exists; a destroyed one is baked again.
            if (baked.TryGetValue(id, out cached) && cached) return cached;
            // Unknown ids return null, and Pixels then draws nothing.
            if (!Maps.TryGetValue(id, out var map)) return null;
            int w = map[0].Length, h = map.Length;
            var pixels = new UnityEngine.Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (Ink.TryGetValue(map[y][x], out var c)) pixels[(h - 1 - y) * w + x] = c;
            cached = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, false, false)
            {
                name = "UxOverlay " + id, filterMode = UnityEngine.FilterMode.Point,
                wrapMode = UnityEngine.TextureWrapMode.Clamp, hideFlags = UnityEngine.HideFlags.DontSave
            };
            cached.SetPixels32(pixels);
            // No mipmaps, and the pixel data is released from CPU memory once uploaded.
            cached.Apply(false, true);
            baked[id] = cached;
            return cached;
        }

        /// <summary>Drawn extent of a glyph, for callers that centre it as a whole.</summary>
        public static UnityEngine.Vector2 PixelsSize(string id, float texel)
        {
            // An unknown id measures as zero; a known one is its cell count times UxDraw.Texel.
            if (!Maps.TryGetValue(id, out var m)) return UnityEngine.Vector2.zero;
            float unit = UxDraw.Texel(texel);
            return new UnityEngine.Vector2(m[0].Length * unit, m.Length * unit);
        }

        /// <summary>Draws a baked glyph at (x, y) through the GUI matrix, on repaint only, scaled by a whole number of surface pixels.</summary>
        public static void Pixels(float x, float y, string id, float texel)
        {
            // Only repaint events draw, so layout and input passes do nothing here.
            if (UnityEngine.Event.current == null || UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;
            var t = Get(id);
            if (!t) return;
            var m = UnityEngine.GUI.matrix;
            // Each glyph cell becomes a whole number of screen pixels, at least 1: texel 1.25 at
            // scale 3 gives 3.75, rounded to 4.
            float s = UxFont.Scale, mul = UnityEngine.Mathf.Max(1f, UnityEngine.Mathf.Round(texel * s));
            // The position goes through the current GUI matrix, then the texture is drawn under
            // the identity matrix so its size is not scaled a second time.
            var p = m.MultiplyPoint3x4(new UnityEngine.Vector3(x, y, 0f));
            var was = UnityEngine.GUI.color;
            UnityEngine.GUI.matrix = UnityEngine.Matrix4x4.identity;
            // White tint keeps the glyph's own colours while keeping the caller's alpha.
            UnityEngine.GUI.color = new UnityEngine.Color(1, 1, 1, was.a);
            // The matrix and colour are restored in `finally`, so a failing draw does not leave
            // the GUI state changed.
            try { UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(UnityEngine.Mathf.Round(p.x), UnityEngine.Mathf.Round(p.y), t.width * mul, t.height * mul), t); }
            finally { UnityEngine.GUI.matrix = m; UnityEngine.GUI.color = was; }
        }
    }
}
