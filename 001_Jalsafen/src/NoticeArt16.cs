/*
 * Paints small RGBA images in code and returns them as byte arrays with four bytes per pixel,
 * row-major from row 0. Plate builds a chamfered panel in layers. It first sorts pixels into
 * outside, ink outline, fill ring and navy body, then shades each class. After that it stamps a
 * separator with a diamond, a colored strip, corner brackets and, depending on style, gold studs
 * and a right-hand box. Radial, Ring and Shine return white images whose shape is carried only in
 * alpha. All color math uses the float C3 type and is quantized once, at the end, by Bytes.
 */
using System;
using UnityEngine;

namespace Jalsafen {
    public static class NoticeArt16 {
        /// <summary>
        /// Style codes for Plate's style argument: Event and Action switch the trim to gold, and
        /// Tracker lowers the body alpha.
        /// </summary>
        public const int Notice = 0;
        public const int Event = 1;
        public const int Tracker = 2;
        public const int Action = 3;

        /// <summary>
        /// Float RGB triple, nominally 0..1, used for all intermediate math; out-of-range values
        /// are clamped only when B packs them.
        /// </summary>
        private struct C3 {
            public float r, g, b;
            public C3(float r, float g, float b) { this.r = r; this.g = g; this.b = b; }
        }

        private static readonly C3 White = new C3(1f, 1f, 1f);
        private static readonly C3 Ivory = Hex(0xEFE6D4);
        private static readonly C3 Ink = Hex(0x07060E);
        private static readonly C3 NavyTop = Hex(0x221E3D);
        private static readonly C3 NavyBottom = Hex(0x0C0A19);
        private static readonly C3 Hatch = Hex(0x2A2547);
        private static readonly C3 GoldMetal = Hex(0xE5BF72);
        private static readonly C3 GoldHi = Hex(0xFFF0C8);
        private static readonly C3 GoldLo = Hex(0x8C6A3A);

        private static C3 Lerp(C3 a, C3 b, float t) { return new C3(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t); }
        private static C3 Mul(C3 a, float k) { return new C3(a.r * k, a.g * k, a.b * k); }
        /// <summary>
        /// Unpacks a 0xRRGGBB integer into channels in 0..1.
        /// </summary>
        private static C3 Hex(int h) { return new C3(((h >> 16) & 255) / 255f, ((h >> 8) & 255) / 255f, (h & 255) / 255f); }

        /// <summary>
        /// Chamfer size chosen from the plate height (h = 30 gives 4); Plate reuses it for the cut
        /// corners, the bracket diagonals and several insets.
        /// </summary>
        public static int Cut(int h) {
            return h < 26 ? 3 : (h < 44 ? 4 : 6);
        }

        /// <summary>
        /// well is the width of an optional left area, with 0 disabling it. The accent color ar,
        /// ag, ab is passed through Vivid so that dim or grey input still reads strongly. Sizes
        /// below 8 are raised to 8, which also keeps h - 1 nonzero in the vertical gradients.
        /// </summary>
        public static byte[] Plate(int w, int h, float ar, float ag, float ab, int style, int well) {
            w = Math.Max(8, w);
            h = Math.Max(8, h);
            var fill = Vivid(new C3(ar, ag, ab));
            int c = Cut(h);
            var col = new C3[w * h];
            var al = new float[w * h];
            bool gold = style == Event || style == Action;
            C3 metal = gold ? GoldMetal : Lerp(fill, Ivory, 0.5f);
            C3 hi = gold ? GoldHi : Lerp(metal, White, 0.45f);
            C3 lo = gold ? GoldLo : Mul(metal, 0.55f);
            var kind = new byte[w * h]; // 0 outside,1 ink,2 exposed fill,3 navy
            // Every pixel inside the chamfered outline starts as navy.
            for (int y = 0; y < h; y++) {
                for (int x = 0; x < w; x++) kind[y * w + x] = Inside(x, y, w, h, c) ? (byte)3 : (byte)0;
            }
            // Navy pixels touching the outside or the image edge become a one-pixel ink outline;
            // turning 3 into 1 in place creates no new outside pixels, so one pass suffices.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (kind[y * w + x] == 3 && (Out(kind, x + 1, y, w, h) || Out(kind, x - 1, y, w, h) || Out(kind, x, y + 1, w, h) || Out(kind, x, y - 1, w, h)))
                        kind[y * w + x] = 1;
            // Must follow the ink pass, because it turns navy pixels that touch ink into a
            // one-pixel fill ring just inside the outline.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (kind[y * w + x] == 3 && (Is(kind, x + 1, y, w, h, 1) || Is(kind, x - 1, y, w, h, 1) || Is(kind, x, y + 1, w, h, 1) || Is(kind, x, y - 1, w, h, 1)))
                        kind[y * w + x] = 2;

            // The glow is centered near the left of the well at mid-height, with a radius of 0.62
            // times the larger of well and h.
            float wellX = 2f + well * 0.5f;
            float wellY = h * 0.5f;
            float wellR = Math.Max(well, h) * 0.62f;
            int stripY = h - 4;
            // The strip starts just right of the well separator, or just past the chamfer when
            // there is no well.
            int stripS = well > 0 ? well + 6 : c + 3;
            int stripE = w - c - 4;
            for (int y = 0; y < h; y++) {
                for (int x = 0; x < w; x++) {
                    int i = y * w + x;
                    byte k = kind[i];
                    if (k == 0) continue;
                    // v is 0 on the top row and 1 on the bottom row.
                    float v = (float)y / (h - 1);
                    if (k == 1) { col[i] = Ink; al[i] = 1f; continue; }
                    if (k == 2) {
                        var light = Lerp(fill, White, 0.32f);
                        var dark = Mul(fill, 0.42f);
                        // The fill ring fades from a lightened accent at the top to a darkened
                        // one; the 1.15 factor makes it reach full dark a little before the bottom
                        // row.
                        col[i] = Lerp(light, dark, Math.Min(1f, v * 1.15f));
                        al[i] = 1f;
                        continue;
                    }
                    C3 c0 = Lerp(NavyTop, NavyBottom, v);
                    // Every fourth diagonal gets the hatch tint, row 2 is lightened and row h - 3
                    // is darkened, giving inner bevel lines.
                    if (((x + y) % 4) == 0) c0 = Lerp(c0, Hatch, 0.42f);
                    if (y == 2) c0 = Lerp(c0, White, 0.09f);
                    if (y == h - 3) c0 = Mul(c0, 0.72f);
                    if (well > 0 && x <= well + 1) {
                        float dx = x + 0.5f - wellX, dy = y + 0.5f - wellY;
                        // r is the distance from the well center as a fraction of wellR. The blend
                        // weight (1 - r)^1.6 * 0.62 is 0.62 at the center and 0 at the rim, and
                        // only columns up to well + 1 are affected.
                        float r = (float)Math.Sqrt(dx * dx + dy * dy) / wellR;
                        if (r < 1f) c0 = Lerp(c0, Lerp(Mul(fill, 0.6f), NavyTop, 0.25f), (float)Math.Pow(1f - r, 1.6f) * 0.62f);
                    }
                    col[i] = c0;
                    // The body stays slightly translucent, and more so for Tracker.
                    al[i] = style == Tracker ? 0.9f : 0.95f;
                }
            }

            // Draws a separator column one pixel right of the well, then a radius-2 diamond
            // centered at h / 2 with highlight on top and shadow below. Both use Put, so they can
            // overwrite outline pixels.
            if (well > 0 && well + 2 < w - c) {
                int gx = well + 2;
                for (int y = c + 2; y <= h - c - 3; y++) Put(col, al, w, h, gx, y, Lerp(fill, NavyBottom, 0.5f), 0.9f);
                int cy = h / 2;
                Put(col, al, w, h, gx, cy - 2, hi, 1f);
                Put(col, al, w, h, gx - 1, cy - 1, metal, 1f); Put(col, al, w, h, gx + 1, cy - 1, metal, 1f); Put(col, al, w, h, gx, cy - 1, hi, 1f);
                Put(col, al, w, h, gx - 2, cy, metal, 1f); Put(col, al, w, h, gx + 2, cy, metal, 1f); Put(col, al, w, h, gx - 1, cy, metal, 1f);
                Put(col, al, w, h, gx, cy, fill.r + fill.g + fill.b > 0 ? Lerp(fill, White, 0.5f) : metal, 1f);
                Put(col, al, w, h, gx + 1, cy, metal, 1f); Put(col, al, w, h, gx - 1, cy + 1, lo, 1f); Put(col, al, w, h, gx, cy + 1, metal, 1f);
                Put(col, al, w, h, gx + 1, cy + 1, lo, 1f); Put(col, al, w, h, gx, cy + 2, lo, 1f);
            }
            if (stripE > stripS + 4 && stripY > c) {
                for (int x = stripS; x <= stripE; x++) {
                    float t = (float)(x - stripS) / (stripE - stripS);
                    int i = stripY * w + x;
                    // Only navy pixels on row h - 4 are tinted; the accent weight falls from 0.82
                    // at stripS to 0.12 at stripE.
                    if (kind[i] == 3) col[i] = Lerp(col[i], fill, 0.7f * (1f - t) + 0.12f);
                }
            }
            // Bracket arm length is min(w, h) / 6 clamped to 3..7; for example w = 200 and h = 30
            // give 5.
            int notch = Math.Max(3, Math.Min(7, Math.Min(w, h) / 6));
            for (int q = 0; q < 4; q++) {
                // Bit 0 of q selects the right side and bit 1 the bottom, and sx, sy mirror the
                // offsets so the same code draws all four corners inward from ox, oy.
                bool right = (q & 1) != 0, bottom = (q & 2) != 0;
                int sx = right ? -1 : 1, sy = bottom ? -1 : 1;
                int ox = right ? w - 1 : 0, oy = bottom ? h - 1 : 0;
                // A diagonal of c + 1 pixels parallel to the chamfer edge, with the middle pixel
                // highlighted.
                for (int i = 0; i <= c; i++) PutIf(col, al, kind, w, h, ox + sx * (c + 1 - i), oy + sy * (1 + i), i == c / 2 ? hi : metal);
                // The arms run along row 2 and column 2 starting just past the chamfer, each
                // beginning with a highlight, with a shadow line one pixel shorter on row 3 and
                // column 3.
                for (int n = 0; n < notch; n++) {
                    PutIf(col, al, kind, w, h, ox + sx * (c + 2 + n), oy + sy * 2, n == 0 ? hi : metal);
                    PutIf(col, al, kind, w, h, ox + sx * 2, oy + sy * (c + 2 + n), n == 0 ? hi : metal);
                    if (n < notch - 1) {
                        PutIf(col, al, kind, w, h, ox + sx * (c + 2 + n), oy + sy * 3, lo);
                        PutIf(col, al, kind, w, h, ox + sx * 3, oy + sy * (c + 2 + n), lo);
                    }
                }
                // Gold styles add a 2x2 stud in the top-left (q = 0) and bottom-right (q = 3)
                // corners.
                if (gold && (q == 0 || q == 3)) {
                    int gx = ox + sx * (c / 2 + 2), gy = oy + sy * (c / 2 + 2);
                    PutIf(col, al, kind, w, h, gx, gy, Lerp(fill, White, 0.55f));
                    PutIf(col, al, kind, w, h, gx + sx, gy, fill);
                    PutIf(col, al, kind, w, h, gx, gy + sy, fill);
                    PutIf(col, al, kind, w, h, gx + sx, gy + sy, Mul(fill, 0.6f));
                }
            }
            if (style == Action) {
                // The box is at least 10 pixels wide, or 0.62 of h if that is wider. It ends two
                // pixels inside the chamfer and spans rows 5 to h - 6, covering navy pixels only.
                int zw = Math.Max(10, (int)(h * 0.62f));
                int zr = w - c - 2, zl = zr - zw;
                int zt = 5, zb = h - 6;
                for (int y = zt; y <= zb; y++) {
                    for (int x = zl; x <= zr; x++) {
                        int i = y * w + x;
                        if (kind[i] != 3) continue;
                        bool edge = x == zl || x == zr || y == zt || y == zb;
                        // Box corners are left as navy so the frame looks rounded. The top edge is
                        // highlighted, the bottom edge shaded and the sides metal, while the
                        // interior follows a dark vertical gradient.
                        bool corner = (x == zl || x == zr) && (y == zt || y == zb);
                        if (!corner) { col[i] = edge ? (y == zt ? hi : (y == zb ? lo : metal)) : Lerp(Hex(0x29283A), Hex(0x1A1828), (float)(y - zt) / (zb - zt)); al[i] = 1f; }
                    }
                }
            }
            return Bytes(col, al);
        }

        /// <summary>
        /// Rejects any pixel whose x + y distance to an image corner is below c, cutting each
        /// corner at 45 degrees.
        /// </summary>
        private static bool Inside(int x, int y, int w, int h, int c) {
            if (x + y < c || (w - 1 - x) + y < c || x + (h - 1 - y) < c || (w - 1 - x) + (h - 1 - y) < c) return false;
            return true;
        }

        /// <summary>
        /// Out-of-range coordinates count as outside, so plate pixels on the image border become
        /// part of the outline.
        /// </summary>
        private static bool Out(byte[] k, int x, int y, int w, int h) {
            return x < 0 || y < 0 || x >= w || y >= h || k[y * w + x] == 0;
        }

        private static bool Is(byte[] k, int x, int y, int w, int h, byte v) {
            return x >= 0 && y >= 0 && x < w && y < h && k[y * w + x] == v;
        }

        private static void Put(C3[] col, float[] al, int w, int h, int x, int y, C3 c, float a) {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            col[y * w + x] = c; al[y * w + x] = a;
        }

        /// <summary>
        /// Writes only over fill or navy pixels, so decorations never cover the ink outline or the
        /// transparent exterior; alpha is set to opaque.
        /// </summary>
        private static void PutIf(C3[] col, float[] al, byte[] kind, int w, int h, int x, int y, C3 c) {
            if (x < 0 || y < 0 || x >= w || y >= h || kind[y * w + x] < 2) return;
            col[y * w + x] = c; al[y * w + x] = 1f;
        }

        /// <summary>
        /// Alpha is (1 - r)^2.2, where r is the distance from the center divided by half the size:
        /// 1 near the middle, and 0 on and beyond the inscribed circle.
        /// </summary>
        public static byte[] Radial(int n) {
            var col = new C3[n * n]; var al = new float[n * n];
            float c = n * 0.5f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++) {
                    float dx = x + 0.5f - c, dy = y + 0.5f - c;
                    float r = (float)Math.Sqrt(dx * dx + dy * dy) / c;
                    col[y * n + x] = White;
                    al[y * n + x] = r >= 1f ? 0f : (float)Math.Pow(1f - r, 2.2f);
                }
            return Bytes(col, al);
        }

        public static byte[] Ring(int n) {
            var col = new C3[n * n]; var al = new float[n * n];
            float c = n * 0.5f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++) {
                    float dx = x + 0.5f - c, dy = y + 0.5f - c;
                    float r = (float)Math.Sqrt(dx * dx + dy * dy);
                    // d is the distance from a circle whose radius is 0.9 of the half-size; alpha
                    // is 1 within 1.1 pixels of it, 0.35 out to 2.2 pixels, and 0 beyond.
                    float d = Math.Abs(r - c * 0.9f);
                    col[y * n + x] = White;
                    al[y * n + x] = d <= 1.1f ? 1f : (d <= 2.2f ? 0.35f : 0f);
                }
            return Bytes(col, al);
        }

        public static byte[] Shine(int w, int h) {
            var col = new C3[w * h]; var al = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) {
                    // Projects each pixel onto a slanted axis (x plus 0.45 per row measured up
                    // from the bottom), normalizes by the full span, and takes the distance from
                    // the middle as a value from 0 to 1. The band below 0.18 is opaque; outside it
                    // alpha fades from about 0.37 down to 0.
                    float drop = Math.Abs(((x + (h - 1 - y) * 0.45f) / (w + h * 0.45f)) - 0.5f) / 0.5f;
                    col[y * w + x] = White;
                    al[y * w + x] = drop >= 1f ? 0f : (drop < 0.18f ? 1f : (float)Math.Pow(1f - drop, 2) * 0.55f);
                }
            return Bytes(col, al);
        }

        /// <summary>
        /// Packs each pixel as R, G, B, A bytes in that order.
        /// </summary>
        private static byte[] Bytes(C3[] col, float[] al) {
            var b = new byte[col.Length * 4];
            for (int i = 0; i < col.Length; i++) {
                b[i * 4] = B(col[i].r); b[i * 4 + 1] = B(col[i].g); b[i * 4 + 2] = B(col[i].b); b[i * 4 + 3] = B(al[i]);
            }
            return b;
        }

        /// <summary>
        /// Scales to 0..255, rounds and clamps, so out-of-range floats saturate.
        /// </summary>
        private static byte B(float v) { return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v * 255f))); }

        /// <summary>
        /// Converts to HSV, keeps the hue, raises saturation to at least 0.5 and value to at least
        /// 0.8, then converts back. Near-grey input (saturation under 0.08) is given hue 0.7 first.
        /// For example, (0.5, 0.5, 0.5) becomes h 0.7, s 0.5, v 0.8; hh is then 4.2, the sector is
        /// 4, and the result is (0.48, 0.4, 0.8).
        /// </summary>
        private static C3 Vivid(C3 c) {
            float max = Math.Max(c.r, Math.Max(c.g, c.b));
            float min = Math.Min(c.r, Math.Min(c.g, c.b));
            float d = max - min, h = 0f, s = max > 0 ? d / max : 0f, v = max;
            if (d > 0.00001f) {
                // When red is the maximum and blue exceeds green this is negative; the + 1 after
                // dividing by 6 wraps it back into 0..1.
                if (max == c.r) h = (((c.g - c.b) / d) % 6f);
                else if (max == c.g) h = ((c.b - c.r) / d) + 2f;
                else h = ((c.r - c.g) / d) + 4f;
                h /= 6f;
                if (h < 0f) h += 1f;
            }
            if (s < 0.08f) { h = 0.7f; s = 0.25f; }
            s = Math.Max(s, 0.5f);
            v = Math.Max(0.8f, v);
            float hh = h * 6f;
            float f = hh - (float)Math.Floor(hh);
            float p = v * (1f - s), q = v * (1f - s * f), t = v * (1f - s * (1f - f));
            switch (((int)Math.Floor(hh)) % 6) {
                case 0: return new C3(v, t, p);
                case 1: return new C3(q, v, p);
                case 2: return new C3(p, v, t);
                case 3: return new C3(p, q, v);
                case 4: return new C3(t, p, v);
                default: return new C3(v, p, q);
            }
        }
    }
}
