/*
 * Draws pause-menu pixel-art glyphs and panel chrome through Unity IMGUI. Glyph maps of '.', 'X'
 * and 'a' characters are baked on first request into point-filtered textures, cached per glyph id
 * and ink, and kept until ResetState destroys them when the subsystem registers. Pixels draws a
 * baked glyph only during Repaint, in screen space, with each cell a whole number of pixels;
 * PixelsSize and PixelsCentered lay glyphs out in canvas units. The remaining methods combine
 * UxDraw and UxFont calls into the column, menu rows, key caps, plates, glyph buttons, stat tiles
 * and a font-size fitter.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Palette pixel glyphs, baked once per ink into point-filtered textures.</summary>
    public static class UxPauseParts
    {
        /// <summary>
        /// Each member's integer value indexes the per-glyph texture array in the cache, so the
        /// order of members matters and their count must stay within InkCount.
        /// </summary>
        public enum Ink
        {
            Ivory,
            OnIvory,
            Danger,
            Success,
            Muted,
            Gold
        }

        /// <summary>
        /// Must match the number of Ink members; Get indexes an array of this length with (int)ink,
        /// so a seventh ink would throw there.
        /// </summary>
        const int InkCount = 6;

        /// <summary>
        /// Each string is one row, top row first; 'X' cells take the ink's main colour, 'a' cells
        /// its accent, and any other character stays transparent. Width is read from the first row,
        /// so every row must be at least that long or Get's inner loop throws.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string[]> Maps = new System.Collections.Generic.Dictionary<string, string[]>
        {
            { "play", new[] {
                "............", "...X........", "...XX.......", "...XXX......", "...XXXX.....",
                "...XXXXX....", "...XXXXXX...", "...XXXXX....", "...XXXX.....", "...XXX......",
                "...XX.......", "...X........" } },
            { "bag", new[] {
                "............", "....XXXX....", "...X....X...", ".XXXXXXXXXX.", ".XXXXXXXXXX.",
                ".XXXXaaXXXX.", ".XXXXaaXXXX.", ".XXXXXXXXXX.", ".XXXXXXXXXX.", ".XXXXXXXXXX.",
                "..XXXXXXXX..", "............" } },
            { "talent", new[] {
                "....aaaa....", "....aaaa....", "....aaaa....", ".....XX.....", ".....XX.....",
                "..XXXXXXXX..", "..XX....XX..", "..XX....XX..", ".aaaa..aaaa.", ".aaaa..aaaa.",
                ".aaaa..aaaa.", "............" } },
            { "map", new[] {
                "............", "....aaaa....", "XXXXaaaaXXXX", "XXXXaaaaXXXX", "XXXXaaaaXXXX",
                "XXXXaaaaXXXX", "XXXXaaaaXXXX", "XXXXaaaaXXXX", "XXXXaaaaXXXX", "XXXXaaaaXXXX",
                "XXXX....XXXX", "............" } },
            { "trophy", new[] {
                "............", "..XXXXXXXX..", "XXXXXXXXXXXX", "X.XXXXXXXX.X", "X.XXXXXXXX.X",
                ".XXXXXXXXXX.", "...XXXXXX...", ".....XX.....", ".....XX.....", "....aaaa....",
                "...aaaaaa...", "............" } },
            { "star", new[] {
                ".....XX.....", ".....XX.....", "....XXXX....", "XXXXXXXXXXXX", ".XXXXXXXXXX.",
                "..XXXXXXXX..", "...XXXXXX...", "...XXXXXX...", "..XXX..XXX..", "..XX....XX..",
                ".XX......XX.", "............" } },
            { "help", new[] {
                "............", "...XXXXXX...", "..XX....XX..", "..XX....XX..", "........XX..",
                ".......XX...", ".....XXX....", ".....XX.....", ".....XX.....", "............",
                ".....aa.....", ".....aa....." } },
            { "switch", new[] {
                "..X.........", ".XX.........", "XXXXXXXXXXX.", "XXXXXXXXXXX.", ".XX.........",
                "..X.........", ".........a..", ".........aa.", ".aaaaaaaaaaa", ".aaaaaaaaaaa",
                ".........aa.", ".........a.." } },
            { "social", new[] {
                "............", "..XX....aa..", ".XXXX..aaaa.", ".XXXX..aaaa.", "..XX....aa..",
                "............", ".XXXX..aaaa.", "XXXXXXaaaaaa", "XXXXXXaaaaaa", "XXXXXXaaaaaa",
                "XXXXXXaaaaaa", "............" } },
            { "gear", new[] {
                ".....XX.....", "..X..XX..X..", ".XXXXXXXXXX.", "..XXXXXXXX..", "..XXX..XXX..",
                "XXXX....XXXX", "XXXX....XXXX", "..XXX..XXX..", "..XXXXXXXX..", ".XXXXXXXXXX.",
                "..X..XX..X..", ".....XX....." } },
            { "exit", new[] {
                "............", "XXXXXX......", "X....X......", "X....X...a..", "X....X...aa.",
                "X..aaaaaaaaa", "X..aaaaaaaaa", "X....X...aa.", "X....X...a..", "X....X......",
                "XXXXXX......", "............" } },
            { "account", new[] {
                "............", "..XXX.......", ".XXXXX......", ".XXXXX...a..", "..XXX....a..",
                ".......aaaaa", "XXXXXXX..a..", "XXXXXXXX.a..", "XXXXXXXX....", "XXXXXXXX....",
                "XXXXXXXX....", "............" } },
            { "cloud", new[] {
                "....XXX.....", "..XXXXXXX...", ".XXXXXXXXX..", ".XXXXXXXXXX.", "XXXXXXXXXXXX",
                "XXXXXXXXXXXX", ".XXXXXXXXXX." } },
            { "pin", new[] {
                ".XXXX.", "XXXXXX", "XX..XX", "XX..XX", "XXXXXX", ".XXXX.", "..XX..", "..XX.." } },
            { "shield", new[] {
                "XXXXXXXX", "XXXXXXXX", "XXXaaXXX", "XXaaaaXX", "XXXaaXXX",
                ".XXXXXX.", ".XXXXXX.", "..XXXX..", "...XX..." } },
            { "close", new[] {
                "XX......XX", "XXX....XXX", ".XXX..XXX.", "..XXXXXX..", "...XXXX...",
                "...XXXX...", "..XXXXXX..", ".XXX..XXX.", "XXX....XXX", "XX......XX" } },
            { "prev", new[] {
                "....XX", "...XX.", "..XX..", ".XX...", "XX....", "XX....",
                ".XX...", "..XX..", "...XX.", "....XX" } },
            { "next", new[] {
                "XX....", ".XX...", "..XX..", "...XX.", "....XX", "....XX",
                "...XX.", "..XX..", ".XX...", "XX...." } },
            { "xmark", new[] {
                "X.....XX", ".X...XX.", "..X.XX..", "...XX...", "..XX.X..",
                ".XX...X.", "XX.....X", "........" } },
            { "insta", new[] {
                ".XXXXXX.", "X......X", "X..XX.XX", "X.X..X.X", "X.X..X.X",
                "X..XX..X", "X......X", ".XXXXXX." } }
        };

        /// <summary>
        /// Per-glyph arrays of InkCount textures, indexed by Ink; slots stay null until that ink is
        /// first requested.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Texture2D[]> baked =
            new System.Collections.Generic.Dictionary<string, Texture2D[]>();

        /// <summary>
        /// Runs at subsystem registration, before any scene loads, so a play session started
        /// without a domain reload does not reuse textures left from the previous one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            // Unity's bool conversion skips both empty slots and textures that were already
            // destroyed.
            foreach (var byInk in baked.Values)
                foreach (var tex in byInk)
                    if (tex) Object.Destroy(tex);
            baked.Clear();
        }

        /// <summary>
        /// Ivory, and any value outside the enum, falls to the default branch. Muted uses one
        /// colour for both roles, so accent cells merge into the shape.
        /// </summary>
        static void Colours(Ink ink, out Color main, out Color accent)
        {
            switch (ink)
            {
                case Ink.OnIvory: main = UxTokens.Violet500; accent = UxTokens.Violet700; break;
                case Ink.Danger: main = UxTokens.Danger; accent = UxTokens.DangerHi; break;
                case Ink.Success: main = UxTokens.Success; accent = UxTokens.Ivory; break;
                case Ink.Muted: main = UxTokens.Muted; accent = UxTokens.Muted; break;
                case Ink.Gold: main = UxTokens.Gold; accent = UxTokens.GoldHi; break;
                default: main = UxTokens.Ivory; accent = UxTokens.Violet300; break;
            }
        }

        /// <summary>
        /// Returns columns by rows in cells, taken from the first row's length and the row count;
        /// "pin" gives (6, 8), and an unknown id gives zero.
        /// </summary>
        public static Vector2Int Size(string id)
        {
            string[] map;
            return Maps.TryGetValue(id, out map) ? new Vector2Int(map[0].Length, map.Length) : Vector2Int.zero;
        }

        /// <summary>
        /// Bakes lazily: the first call for an id and ink builds the texture, and every later call
        /// returns the cached one.
        /// </summary>
        public static Texture2D Get(string id, Ink ink)
        {
            Texture2D[] byInk;
            if (!baked.TryGetValue(id, out byInk))
            {
                byInk = new Texture2D[InkCount];
                // The slot array is stored before the map lookup, so an unknown id still gets an
                // entry, and Get returns null for it on every call.
                baked[id] = byInk;
            }
            int index = (int)ink;
            // A destroyed texture tests false here and is rebuilt rather than returned.
            if (byInk[index]) return byInk[index];

            string[] map;
            // Pixels treats the null from an unknown id as "draw nothing".
            if (!Maps.TryGetValue(id, out map)) return null;
            Colours(ink, out var main, out var accent);
            // Colours are converted to 32-bit once; cells left unassigned keep the default
            // Color32, which is fully transparent.
            Color32 o = (Color32)main, d = (Color32)accent;
            var w = map[0].Length;
            var h = map.Length;
            var px = new Color32[w * h];
            // One texel per glyph cell; rows are flipped because textures start at the bottom.
            for (var row = 0; row < h; row++)
                for (var col = 0; col < w; col++)
                {
                    var c = map[row][col];
                    // For "pin" (w 6, h 8), cell row 0, column 1 lands at index (8-1-0)*6+1 = 43,
                    // the top row of the texture.
                    if (c == 'X') px[(h - 1 - row) * w + col] = o;
                    else if (c == 'a') px[(h - 1 - row) * w + col] = d;
                }
            // Point filtering keeps cell edges hard when drawn larger. HideAndDontSave keeps the
            // texture out of the hierarchy and scene saves, so only ResetState releases it.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
            {
                name = "UxPause " + id,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixels32(px);
            // Uploads without mipmaps and marks the texture no longer readable, dropping the
            // CPU-side pixel copy; the pixels cannot be read back or changed afterwards.
            tex.Apply(false, true);
            byInk[index] = tex;
            return tex;
        }

        /// <summary>
        /// IMGUI also calls OnGUI for layout and input events; Pixels returns before baking or
        /// drawing on all of them.
        /// </summary>
        static bool Painting => Event.current != null && Event.current.type == EventType.Repaint;

        /// <summary>Draws a glyph with its top-left at (x, y), each cell a whole number of physical pixels at the current UxFont scale.</summary>
        public static void Pixels(float x, float y, string id, Ink ink, float texel)
        {
            if (!Painting) return;
            var tex = Get(id, ink);
            if (!tex) return;
            var m = GUI.matrix;
            var uiScale = UxFont.Scale;
            // Cell size in physical pixels is the canvas texel times UxFont.Scale, rounded, and at
            // least 1. At texel 2 and scale 1.5 it gives 3; at scale 1.25 it gives 2.5, which
            // Mathf.Round takes to 2.
            var size = Mathf.Max(1f, Mathf.Round(texel * uiScale));
            // The corner is mapped through the caller's GUI.matrix first, because the matrix is
            // then set to identity so that the rounded rect sits on whole screen pixels.
            var p = m.MultiplyPoint3x4(new Vector3(x, y, 0f));
            var col = GUI.color;
            GUI.matrix = Matrix4x4.identity;
            // Draw in screen space at full colour, keeping only the caller's alpha.
            GUI.color = new Color(1f, 1f, 1f, col.a);
            // The finally block restores the caller's matrix and colour even if drawing throws, so
            // later GUI calls are not left in screen space.
            try
            {
                GUI.DrawTexture(new Rect(Mathf.Round(p.x), Mathf.Round(p.y),
                    tex.width * size, tex.height * size), tex);
            }
            finally
            {
                GUI.matrix = m;
                GUI.color = col;
            }
        }

        /// <summary>Size of a glyph at `texel` canvas units per cell.</summary>
        public static Vector2 PixelsSize(string id, float texel)
        {
            // Multiplies the cell counts by UxDraw.Texel(texel); an unknown id yields a zero size.
            var cell = Size(id);
            var unit = UxDraw.Texel(texel);
            return new Vector2(cell.x * unit, cell.y * unit);
        }

        public static void PixelsCentered(Vector2 c, string id, Ink ink, float texel)
        {
            var size = PixelsSize(id, texel);
            // Offsets by half the size so that c is the centre; Pixels then rounds the transformed
            // corner.
            Pixels(c.x - size.x / 2f, c.y - size.y / 2f, id, ink, texel);
        }

        // ------------------------------------------------------------------ chrome

        /// <summary>Shared column: Navy-900, flat 1px Steel frame, 3px Violet-500 seam on the right edge with a 1px Violet-300 band inside it.</summary>
        public static void Column(Rect panel, float bracketTexel)
        {
            // Later fills paint over earlier ones where they overlap. The Violet-300 band sits one
            // hairline left of the seam, from xMax - seam - pt.
            panel = UxDraw.Snap(panel);
            var pt = UxDraw.Hair;
            var seam = UxDraw.Texel(3f);
            UxDraw.Fill(panel, UxTokens.Navy900);
            UxDraw.Frame(panel, UxTokens.Steel, pt);
            UxDraw.Fill(new Rect(panel.xMax - seam, panel.y, seam, panel.height), UxTokens.Violet500);
            UxDraw.Fill(new Rect(panel.xMax - seam - pt, panel.y, pt, panel.height), UxTokens.Violet300);
            UxDraw.Brackets(panel, bracketTexel);
        }

        /// <summary>One menu row. hover runs 0..1; selection is drawn by the caller.</summary>
        public static void Row(Rect r, bool primary, float hover, bool pressed)
        {
            // For non-primary rows, pressed takes precedence over hover; a row with neither draws
            // nothing.
            r = UxDraw.Snap(r);
            var pt = UxDraw.Hair;
            if (primary)
            {
                // Pressed primary rows blend their face 30% toward Muted; the edge turns
                // Violet-300 only once hover passes 0.5.
                var face = pressed ? Color.Lerp(UxTokens.Ivory, UxTokens.Muted, 0.3f) : UxTokens.Ivory;
                var edge = hover > 0.5f ? UxTokens.Violet300 : UxTokens.Muted;
                UxDraw.Plate(r, face, UxTokens.Ivory, UxTokens.Muted, edge);
                if (hover > 0f && !pressed)
                {
                    // Violet-300 inner outline, faded in with hover.
                    var gui = GUI.color;
                    // Scales the caller's alpha by hover, so at hover 0.5 the outline draws at
                    // half opacity; the colour is restored right after.
                    GUI.color = new Color(gui.r, gui.g, gui.b, gui.a * hover);
                    UxDraw.ChamferOutline(new Rect(r.x + pt, r.y + pt, r.width - pt * 2f, r.height - pt * 2f),
                        UxTokens.Violet300, pt);
                    GUI.color = gui;
                }
            }
            else if (pressed)
                UxDraw.Fill(new Rect(r.x + pt, r.y + pt, r.width - pt * 2f, r.height - pt * 2f), UxTokens.Navy700);
            else if (hover > 0f)
            {
                // Selected fill with a 3px Violet-500 spine, faded in with hover.
                var gui = GUI.color;
                GUI.color = new Color(gui.r, gui.g, gui.b, gui.a * hover);
                // Inset by one hairline on every side, so the row's outer hairline is left
                // unpainted.
                UxDraw.Fill(new Rect(r.x + pt, r.y + pt, r.width - pt * 2f, r.height - pt * 2f), UxTokens.Selected);
                UxDraw.Fill(new Rect(r.x + pt, r.y + pt, UxDraw.Texel(3f), r.height - pt * 2f), UxTokens.Violet500);
                GUI.color = gui;
            }
        }

        /// <summary>Key cap width fitted to its label, never below 26.</summary>
        public static float KeyCapWidth(string rendered)
        {
            // Text width at size 13 plus 14 units of padding, floored at 26 and rounded up: a
            // width of 20 gives 34, and a width of 8 gives 26.
            return Mathf.Ceil(Mathf.Max(26f, UxFont.Width(rendered, 13, true) + 14f));
        }

        /// <summary>13px label centred inside a chamfered plate.</summary>
        public static void KeyCap(Rect r, string rawLabel, bool onIvory)
        {
            r = UxDraw.Snap(r);
            var pt = UxDraw.Hair;
            // onIvory selects the palette for caps drawn over ivory, including an ivory label in
            // place of Violet-300.
            UxDraw.Chamfer(r, onIvory ? UxTokens.Navy800 : UxTokens.Navy900, pt * 2f);
            UxDraw.ChamferOutline(r, onIvory ? UxTokens.Navy900 : UxTokens.Steel, pt);
            // The label box is inset 4 units on each side before centring.
            UxFont.Text(new Rect(r.x + 4f, r.y, r.width - 8f, r.height), rawLabel, 13,
                onIvory ? UxTokens.Ivory : UxTokens.Violet300, TextAnchor.MiddleCenter, true, 13);
        }

        public static void SmallPlate(Rect r, UxDraw.State st)
        {
            r = UxDraw.Snap(r);
            // Disabled has its own palette. Otherwise the face is Navy700 when pressed, Selected
            // on hover and Navy900 at rest, and hover also lifts the second and fourth colours to
            // SteelHi.
            if (st == UxDraw.State.Disabled)
                UxDraw.Plate(r, UxTokens.Navy900, UxTokens.Navy800, UxTokens.Navy900, UxTokens.DisabledInk);
            else
                UxDraw.Plate(r,
                    st == UxDraw.State.Pressed ? UxTokens.Navy700 : (st == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy900),
                    st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Navy700,
                    UxTokens.Navy900,
                    st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel);
        }

        /// <summary>Icon-only button: a small plate with a centred glyph.</summary>
        public static void GlyphButton(Rect r, string glyph, Ink ink, UxDraw.State st, float texel)
        {
            r = UxDraw.Snap(r);
            SmallPlate(r, st);
            var col = GUI.color;
            // A disabled button fades only the glyph, to 35% of the caller's alpha; the plate
            // keeps its disabled palette.
            if (st == UxDraw.State.Disabled)
                GUI.color = new Color(col.r, col.g, col.b, col.a * 0.35f);
            // On press the glyph shifts down one hairline while the plate stays in place.
            PixelsCentered(r.center + (st == UxDraw.State.Pressed ? new Vector2(0f, UxDraw.Hair) : Vector2.zero), glyph, ink, texel);
            GUI.color = col;
        }

        /// <summary>Branch sheet stat: headline on top, 13px Muted label below, both centred in the tile.</summary>
        public static void StatTile(Rect r, string rawValue, string label, Color valueInk, int valueSize)
        {
            // Centres both lines together in the tile. With a headline height of 24, a label
            // height of 16 and a centre y of 100, top is 80 and the label starts at 104.
            var headH = Mathf.Ceil(UxFont.LineHeight(valueSize, true));
            var labelH = Mathf.Ceil(UxFont.LineHeight(13, false));
            var top = Mathf.Round(r.center.y - (headH + labelH) / 2f);
            UxFont.Text(new Rect(r.x + 4f, top, r.width - 8f, headH), rawValue, valueSize, valueInk, TextAnchor.MiddleCenter, true, 13);
            UxFont.Text(new Rect(r.x + 4f, top + headH, r.width - 8f, labelH), label, 13, UxTokens.Muted, TextAnchor.MiddleCenter, false, 13);
        }

        /// <summary>Largest whole physical-pixel size up to px at which the text fits within width, returned in canvas units.</summary>
        public static float FitPx(string text, float width, float px)
        {
            // Works in physical pixels and steps down one at a time while the measured width,
            // converted to canvas units, still exceeds the limit. At scale 2 and a width of 60,
            // p=26 measuring 130 (65 > 60) moves on, p=24 measuring 120 stops, and 12 is returned.
            // The loop stops at 1 even if the text still does not fit.
            var scale = UxFont.Scale;
            var p = UxFont.Phys(px, scale);
            while (p > 1f && PixelFont.Width(text, p) / scale > width) p--;
            return p / scale;
        }
    }
}
