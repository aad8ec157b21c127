/*
 * Turns the character-grid art in Maps into point-filtered textures and draws them at whole device
 * pixels. It also builds the social screens' widgets (buttons, rail rows, header bars, segments,
 * toggles, pagers, text wells, chips, frames, list rows and a ring pedestal) from UxDraw plates
 * and chamfers, UxFont text and those textures. Art goes through Pixels, which acts only on
 * Repaint events, so layout and input passes never bake or draw it. Baked textures and wrapped
 * lines each sit in a static cache keyed by their inputs. ResetState empties both caches and drops
 * the cached font and field style when runtime subsystems register. Texel sizes, label floors and
 * fit steps are all rounded against UxFont.Scale so art cells land on whole device pixels.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen {
    // The shared pixel / text-field / presence layer for the social surfaces: lock to integer cells, derive geometry from the cell.
    public static class UxSocialParts {
        /// <summary>
        /// Each string is one row of a map from top to bottom, and each character is one cell. A
        /// '.' cell is left transparent and any other character is coloured through Ink. A map's
        /// width is taken from its first row, so the rows of a map are meant to share that length.
        /// </summary>
        static readonly Dictionary<string, string[]> Maps = new Dictionary<string, string[]> {
            { "friends", new[] {
                "............","..oo....oo..",".oIIo..oIIo.",".oIIo..oIIo.","..oo....oo..","............",".oooo..oooo.","oIIIIooIIIIo","oIIIIooIIIIo","oIIIIooIIIIo","oooooooooooo","............"} },
            { "group", new[] {
                "............",".....oo.....","....oVVo....",".oo.oVVo.oo.","oIIo.oo.oIIo","oIIo....oIIo",".oo.oooo.oo.","ooooVVVVoooo","oIIoVVVVoIIo","oIIoVVVVoIIo","oooooooooooo","............"} },
            { "chronicle", new[] {
                "............","............",".oooo..oooo.","oIIIIooIIIIo","oIddIooIddIo","oIIIIooIIIIo","oIddIooIddIo","oIIIIooIIIIo","oIIIIVVIIIIo",".ooooVVoooo.",".....oo.....","............"} },
            { "privacy", new[] {
                "............","....oooo....","...oIIIIo...","..oIo..oIo..","..oIo..oIo..",".oooooooooo.",".oIIIIIIIIo.",".oIIIVVIIIo.",".oIIIVVIIIo.",".oIIIIIIIIo.",".oooooooooo.","............"} },
            { "more", new[] {
                "II..II..II","II..II..II"} },
            { "plus", new[] {
                "..III..","..III..","IIIIIII","IIIIIII","IIIIIII","..III..","..III.."} },
            { "search", new[] {
                "..IIII....",".I....I...","I......I..","I......I..","I......I..",".I....I...","..IIIIII..",".......II.","........II",".........I"} },
            { "arrow", new[] {
                "......I...","......II..","IIIIIIIII.","IIIIIIIIII","IIIIIIIII.","......II..","......I..."} },
            { "close", new[] {
                "oo.....oo","oIo...oIo",".oIo.oIo.","..oIoIo..","...oIo...","..oIoIo..",".oIo.oIo.","oIo...oIo","oo.....oo"} },
            { "chev", new[] {
                "....oo","...oIo","..oIo.",".oIo..","oIo...",".oIo..","..oIo.","...oIo","....oo"} },
            { "rift", new[] {
                "....oooo....","..ooVVVVoo..",".oVVuuuuVVo.",".oVuvvvvuVo.","oVuvoooovuVo","oVuvoIIovuVo","oVuvoIIovuVo","oVuvoooovuVo",".oVuvvvvuVo.",".oVVuuuuVVo.","..ooVVVVoo..","....oooo...."} },
            { "boss", new[] {
                "...oooooo...","..oIIIIIIo..",".oIIIIIIIIo.",".oIIIIIIIIo.",".oIooIIooIo.",".oIooIIooIo.",".oIIIooIIIo.","..oIIIIIIo..","...oIIIIo...","...oIoIoIo..","...oooooo...","............"} },
            { "seal", new[] {
                ".....oo.....","....oGGo....","....oGGo....","oooooGGooooo","oGGGGHHGGGGo",".oGGGHHGGGo.","..oGGGGGGo..","..oGGGGGGo..",".oGGGooGGGo.",".oGGo..oGGo.","oGGo....oGGo","ooo......ooo"} },
            { "armor", new[] {
                "............",".ooo....ooo.","oTTTo..oTTTo","oTTTTooTTTTo",".oTTTVVTTTo.","..oTTVVTTo..","..oTTVVTTo..","..oTTTTTTo..","..oTTVVTTo..","..oTTTTTTo..","...oooooo...","............"} },
            { "eye", new[] {
                "............","............","............","....oooo....","..ooIIIIoo..",".oIIIVVIIIo.","oIIIVooVIIIo",".oIIIVVIIIo.","..ooIIIIoo..","....oooo....","............","............"} },
            { "bond", new[] {
                "............",".ooo....ooo.","oVVVo..oVVVo","oVIVVooVVVVo","oVVVVVVVVVVo",".oVVVVVVVVo.","..oVVVVVVo..","...oVVVVo...","....oVVo....",".....oo.....","............","............"} }
        };

        /// <summary>
        /// Textures baked by Get, keyed by the full id, so a base map and its "-r" mirror are
        /// stored separately.
        /// </summary>
        static readonly Dictionary<string, Texture2D> baked = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Maps a cell character to its palette colour. Characters not listed here return a fully
        /// transparent colour, but Get forces alpha to 255 after the lookup.
        /// </summary>
        static Color32 Ink(char k) {
            switch (k) {
                case 'o': return UxTokens.Navy900;
                case 'I': return UxTokens.Ivory;
                case 'd': return UxTokens.Muted;
                case 'V': return UxTokens.Violet300;
                case 'v': return UxTokens.Violet500;
                case 'u': return UxTokens.Violet700;
                case 'G': return UxTokens.Gold;
                case 'g': return UxTokens.GoldLo;
                case 'H': return UxTokens.GoldHi;
                case 'T': return UxTokens.SteelHi;
                case 's': return UxTokens.Steel;
                case 'R': return UxTokens.Danger;
                default: return new Color32(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, including on play-mode entry
        /// when the domain is not reloaded. Without this, textures and styles from the previous
        /// session would stay in the static caches. The baked textures are destroyed explicitly
        /// because HideAndDontSave keeps them alive otherwise.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState() {
            foreach (Texture2D t in baked.Values) {
                if (t) Object.Destroy(t);
            }
            baked.Clear();
            wraps.Clear();
            bodyFont = null;
            fieldStyle = null;
        }

        // An id ending in "-r" is the mirrored copy of its base map, baked as its own texture.
        static string Base(string id) {
            // For example, "chev-r" yields "chev", and any id without the suffix is returned
            // unchanged.
            return id.EndsWith("-r") ? id.Substring(0, id.Length - 2) : id;
        }

        /// <summary>
        /// Gives a map's size in cells as (columns, rows), with a mirrored id reporting the same
        /// size as its base. An unknown id gives zero, which FitTexel treats as nothing to fit.
        /// </summary>
        public static Vector2Int Size(string id) {
            string[] map;
            return Maps.TryGetValue(Base(id), out map) ? new Vector2Int(map[0].Length, map.Length) : Vector2Int.zero;
        }

        public static Texture2D Get(string id) {
            Texture2D cached;
            // A cached texture that Unity has since destroyed compares false here, so it is baked
            // again rather than returned.
            if (baked.TryGetValue(id, out cached) && cached) return cached;
            string[] rows;
            // Unknown ids yield null, and Pixels then draws nothing.
            if (!Maps.TryGetValue(Base(id), out rows)) return null;
            bool mirror = id.EndsWith("-r");
            int w = rows[0].Length, h = rows.Length;
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++) {
                for (int x = 0; x < w; x++) {
                    // A row shorter than the first row is padded with empty cells. A mirrored id
                    // reads each row from its right end, so column x takes character w-1-x.
                    char k = x < rows[y].Length ? rows[y][mirror ? w - 1 - x : x] : '.';
                    if (k == '.') continue;
                    Color32 c = Ink(k);
                    c.a = 255;
                    // Texture pixel rows start at the bottom, so map row y is written to texture
                    // row h-1-y. With a 12-row map, the top row (y = 0) lands in texture row 11.
                    px[(h - 1 - y) * w + x] = c;
                }
            }
            // No mipmaps and a linear colour space. Point filtering with clamping keeps each cell
            // a hard-edged square when it is scaled up.
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false, false) {
                name = "UxSocial " + id,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            t.SetPixels32(px);
            // Uploads without mipmaps and marks the texture no longer readable, which frees its
            // CPU-side pixel copy.
            t.Apply(false, true);
            baked[id] = t;
            return t;
        }

        // Raw placement: the art is drawn under an identity matrix at whole device pixels, each cell `texel` canvas pixels times the display scale,
        // and the caller's matrix and color are restored afterwards.
        static bool Painting {
            // Only the Repaint pass paints. This also means textures are baked lazily on the first
            // repaint that needs them.
            get { return Event.current != null && Event.current.type == EventType.Repaint; }
        }

        /// <summary>
        /// Draws a map with its top-left corner at (x, y) in the caller's GUI space. Nothing is
        /// drawn outside Repaint, and nothing is drawn for an unknown id.
        /// </summary>
        public static void Pixels(float x, float y, string id, float texel) {
            if (!Painting) return;
            Texture2D t = Get(id);
            if (!t) return;
            Matrix4x4 matrix = GUI.matrix;
            float scale = UxFont.Scale;
            // Each cell becomes a whole number of device pixels, never less than one. For example,
            // texel 1.5 at scale 2 gives 3 pixels, so a 12-cell-wide map is drawn 36 pixels wide;
            // texel 1.25 at scale 1 gives 1 pixel.
            float draw = Mathf.Max(1f, Mathf.Round(texel * scale));
            // The corner is carried through the caller's matrix, then rounded, so the art starts
            // on a device pixel even under a scaled matrix.
            Vector3 p = matrix.MultiplyPoint3x4(new Vector3(x, y, 0f));
            Color tint = GUI.color;
            GUI.matrix = Matrix4x4.identity;
            // The caller's RGB tint is dropped and only its alpha is kept, which is how GlyphPlate
            // fades a disabled glyph.
            GUI.color = new Color(1f, 1f, 1f, tint.a);
            // Restoring in finally keeps the caller's matrix and colour intact even if the draw
            // throws.
            try { GUI.DrawTexture(new Rect(Mathf.Round(p.x), Mathf.Round(p.y), t.width * draw, t.height * draw), t); }
            finally { GUI.matrix = matrix; GUI.color = tint; }
        }

        /// <summary>
        /// Gives the map's canvas size at the given texel, using UxDraw.Texel for the per-cell
        /// size. Unknown ids give zero.
        /// </summary>
        public static Vector2 PixelsSize(string id, float texel) {
            Vector2Int s = Size(id);
            float c = UxDraw.Texel(texel);
            return new Vector2(s.x * c, s.y * c);
        }

        /// <summary>
        /// Centres the art on point c using the canvas size from PixelsSize.
        /// </summary>
        public static void PixelsCentered(Vector2 c, string id, float texel) {
            Vector2 s = PixelsSize(id, texel);
            Pixels(c.x - s.x / 2f, c.y - s.y / 2f, id, texel);
        }

        // The largest whole device-pixel multiple of the art that fits the box, capped at `cap`.
        public static float FitTexel(string id, Vector2 box, float cap) {
            Vector2Int s = Size(id);
            if (s.x <= 0 || s.y <= 0) return 1f;
            float scale = UxFont.Scale;
            // For example, a 12×12 map in a 40×30 box with cap 3 at scale 2 gives min(3.33, 2.5,
            // 3) × 2 = 5, returned as 2.5. At scale 1 the same inputs give floor(2.5) = 2.
            float fit = Mathf.Floor(Mathf.Min(box.x / s.x, box.y / s.y, cap) * scale);
            // The result is never below one device pixel, even when the box is smaller than the
            // art.
            return Mathf.Max(1f, fit) / scale;
        }

        // ---- Wrapped speech ----
        //
        // Greedy word-fit to the cell, up to `maxLines` rows; on the last row a run that still will not fit is fitted to its own cell.

        static readonly Dictionary<WrapKey, string[]> wraps = new Dictionary<WrapKey, string[]>();
        static readonly List<string> wrapLines = new List<string>(8);

        /// <summary>
        /// Breaks already-rendered text into at most maxLines rows, each no wider than width at the
        /// given size and weight. The returned array is cached and handed to every later caller
        /// with the same key, so writing into it changes what they receive. Empty text, maxLines
        /// below 1 or a width of 1 or less all return the shared empty array.
        /// </summary>
        public static string[] Wrap(string rendered, float width, int size, bool bold, int maxLines) {
            if (string.IsNullOrEmpty(rendered) || maxLines < 1 || width <= 1f) return NoLines;
            // Width is floored into the key, so 120.2 and 120.7 share one cached result, and the
            // floored value is also the cell used for fitting.
            WrapKey key = new WrapKey { Text = rendered, Width = Mathf.FloorToInt(width), Size = size, Lines = maxLines, Bold = bold };
            string[] cached;
            if (wraps.TryGetValue(key, out cached)) return cached;
            // The bound only keeps the cache from growing without limit.
            if (wraps.Count > 768) wraps.Clear();
            // wrapLines is scratch space shared by every call; the result is copied out with
            // ToArray before caching.
            wrapLines.Clear();
            // Explicit line breaks become spaces, so the rows depend only on the greedy fit below.
            string text = rendered.Replace('\n', ' ').Replace('\r', ' ');
            int i = 0, n = text.Length;
            float cell = key.Width;
            while (wrapLines.Count < maxLines && i < n) {
                while (i < n && text[i] == ' ') i++;
                if (i >= n) break;
                // Everything left fits this row whole.
                string rest = text.Substring(i);
                if (UxFont.Width(rest, size, bold) <= cell) { wrapLines.Add(rest); i = n; break; }
                // Last row and still too wide: the rest, fitted to its own cell.
                if (wrapLines.Count == maxLines - 1) { wrapLines.Add(UxFont.FitString(rest, cell, size, bold)); i = n; break; }
                // Greedy: the longest run of whole words that still fits this row.
                int fit = -1;
                // Only ends at a space or at the end of the text are tried. The loop stops at the
                // first candidate that overflows. Example: with "ab cd ef" where "ab cd" fits but
                // the whole does not, fit becomes 2, then 5, and the check at 8 breaks, so the row
                // is "ab cd" and scanning resumes at the space.
                for (int k = i + 1; k <= n; k++) {
                    if (k < n && text[k] != ' ') continue;
                    if (UxFont.Width(text.Substring(i, k - i), size, bold) <= cell) fit = k; else break;
                }
                if (fit < 0) {
                    // No word fits even alone -- it takes this row to itself and is fitted.
                    int end = i;
                    while (end < n && text[end] != ' ') end++;
                    wrapLines.Add(UxFont.FitString(text.Substring(i, end - i), cell, size, bold));
                    // The scan resumes at the space after the over-long word, or at the end of the
                    // text.
                    i = end;
                } else {
                    wrapLines.Add(text.Substring(i, fit - i));
                    i = fit;
                }
            }
            // A text that runs past maxLines is cut here without a marker, except where the last
            // row went through FitString.
            string[] lines = wrapLines.ToArray();
            wraps[key] = lines;
            return lines;
        }

        /// <summary>
        /// Cache key for Wrap. Two calls share a result only when text, floored width, size, line
        /// limit and weight all match.
        /// </summary>
        struct WrapKey : System.IEquatable<WrapKey> {
            public string Text;
            public int Width, Size, Lines;
            public bool Bold;

            public bool Equals(WrapKey o) { return Width == o.Width && Size == o.Size && Lines == o.Lines && Bold == o.Bold && string.Equals(Text, o.Text); }
            public override bool Equals(object o) { return o is WrapKey && Equals((WrapKey)o); }
            /// <summary>
            /// Mixes the text hash with a weighted sum of the numeric fields. Null text hashes as
            /// 0, matching the null-aware string.Equals above.
            /// </summary>
            public override int GetHashCode() { return ((Text != null ? Text.GetHashCode() : 0) * 397) ^ (Width * 31 + Size * 7 + Lines * 3 + (Bold ? 1 : 0)); }
        }

        /// <summary>
        /// Shared empty result, so the early exits in Wrap allocate nothing.
        /// </summary>
        static readonly string[] NoLines = new string[0];

        // Stacked wrapped lines, one DrawText row per line.
        public static void Lines(float x, float top, float width, string[] lines, int size, Color color, TextAnchor align, bool bold, float pitch) {
            // Row i is placed at top + i × pitch. Each row's rect is 2 units taller than the pitch
            // so descenders are not cut off.
            for (int i = 0; i < lines.Length; i++)
                UxFont.Text(new Rect(x, top + i * pitch, width, pitch + 2f), Loc.Raw(lines[i]), size, color, align, bold, Mathf.Min(13, size));
        }

        // The largest size <= px at which EVERY label still fits `width`, stepping down one device pixel at a time.
        public static float CommonDisplayPx(string[] labels, float width, float px) {
            // The step is one device pixel in canvas units. For example, px 20 at scale 2 tries
            // 20, 19.5, 19 and so on. An empty label array returns px at once. If nothing fits
            // above 1, the result is 1.
            float step = 1f / UxFont.Scale;
            for (float cand = px; cand > 1f; cand -= step) {
                bool fits = true;
                foreach (string label in labels)
                    if (UxFont.DisplayWidth(label, cand) > width) { fits = false; break; }
                if (fits) return cand;
            }
            return 1f;
        }

        // Labels never go below the smallest whole-device-pixel size.
        public static float MinPx {
            // Rounds 1.33 device-scaled up to whole device pixels. Scale 1 gives 2; scale 2 gives
            // ceil(2.65) = 3, returned as 1.5; scale 1.5 gives ceil(1.985) = 2, returned as 1.33.
            get { float sc = UxFont.Scale; return Mathf.Ceil(1.33f * sc - 0.01f) / sc; }
        }

        /// <summary>
        /// The size is clamped up to MinPx, and the same floor is passed on to UxFont.Display.
        /// </summary>
        public static void Label(Rect r, string text, float px, Color ink, TextAnchor align = TextAnchor.MiddleLeft, bool shadow = true) {
            float floor = MinPx;
            UxFont.Display(r, text, Mathf.Max(px, floor), ink, align, shadow, floor);
        }

        // ---- The chamfered plate family ----
        //
        // `tone` overrides the disabled Muted ink; ignored off Disabled.
        public static void Button(Rect visual, string label, UxDraw.Kind kind, UxDraw.State state, float labelPx, Color? tone = null) {
            // Picks a five-colour palette by kind, with Primary, Premium and Danger as their own
            // families and every other kind using the navy and steel plate. The palette is then
            // adjusted for state before the plate and centred label are drawn.
            Color fill, hover, press, rim, ink;
            switch (kind) {
                case UxDraw.Kind.Primary:
                    fill = UxTokens.Violet500; hover = UxTokens.Violet300; press = UxTokens.Violet700; rim = UxTokens.VioletInk; ink = UxTokens.Ivory; break;
                case UxDraw.Kind.Premium:
                    fill = UxTokens.Gold; hover = UxTokens.GoldHi; press = UxTokens.GoldLo; rim = UxTokens.GoldInk; ink = UxTokens.Navy900; break;
                case UxDraw.Kind.Danger:
                    fill = UxTokens.Danger; hover = UxTokens.DangerHi; press = UxTokens.DangerLo; rim = UxTokens.DangerInk; ink = UxTokens.Ivory; break;
                default:
                    fill = UxTokens.Navy800; hover = UxTokens.SteelHi; press = UxTokens.Navy900; rim = UxTokens.Steel; ink = UxTokens.Ivory; break;
            }
            if (state == UxDraw.State.Hover) {
                // Hover lightens the base fill 12% toward white and the hover colour 20%.
                fill = Color.Lerp(fill, Color.white, 0.12f); hover = Color.Lerp(hover, Color.white, 0.20f);
            } else if (state == UxDraw.State.Pressed) {
                // Pressed darkens the fill 18%, derives hover from that darker fill, and uses it
                // as the press colour too.
                fill = Color.Lerp(fill, Color.black, 0.18f); hover = Color.Lerp(fill, Color.black, 0.10f); press = fill;
            } else if (state == UxDraw.State.Disabled) {
                // The quiet shared plate and muted text, whatever the kind.
                fill = UxTokens.Disabled;
                hover = Color.Lerp(UxTokens.Disabled, Color.white, 0.08f);
                press = UxTokens.DisabledInk;
                rim = UxTokens.DisabledInk;
                ink = tone ?? UxTokens.Muted;
            }
            UxDraw.Plate(visual, fill, hover, press, rim);
            // The label sits inside an 8-unit side inset and a 2-unit top and bottom inset.
            Rect label2 = new Rect(visual.x + 8f, visual.y + 2f, visual.width - 16f, visual.height - 4f);
            if (state == UxDraw.State.Pressed) label2.y += UxDraw.Hair;
            // The text shadow is dropped on Premium's gold plate and on disabled buttons.
            Label(label2, label, labelPx, ink, TextAnchor.MiddleCenter, kind != UxDraw.Kind.Premium && state != UxDraw.State.Disabled);
        }

        // A navigation rail row: pixel glyph + label on a chamfered plate, optional notification pip.
        public static void RailRow(Rect r, string icon, string label, float labelPx, bool on, UxDraw.State st, float iconTexel, bool dot, bool dotLit) {
            // The row is snapped first so the plate, glyph and label all derive from the same
            // pixel-aligned rect.
            r = UxDraw.Snap(r);
            float pad, gap;
            if (on) {
                // A row that is on keeps the violet plate under hover and only darkens when
                // pressed.
                UxDraw.Plate(r, st == UxDraw.State.Pressed ? UxTokens.Violet700 : UxTokens.Violet500, UxTokens.Violet300, UxTokens.Violet700, UxTokens.VioletInk);
            } else {
                Color fill = st == UxDraw.State.Pressed ? UxTokens.Navy700 : st == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy800;
                UxDraw.Plate(r, fill, UxTokens.SteelHi, UxTokens.Navy900, st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel);
            }
            // Padding follows the row height: 12 for rows 46 or taller, otherwise 8. The gap
            // between glyph and label is 0.8 of the padding.
            pad = RailPad(r.height);
            gap = pad * 0.8f;
            Vector2 glyph = PixelsSize(icon, iconTexel);
            float press = st == UxDraw.State.Pressed ? UxDraw.Hair : 0f;
            // The glyph is vertically centred and nudged down one hairline while pressed, together
            // with the label.
            Pixels(r.x + pad, r.center.y - glyph.y / 2f + press, icon, iconTexel);
            float lx = r.x + pad + glyph.x + gap;
            // The label cell runs from after the glyph to 6 units short of the row's right edge.
            Label(new Rect(lx, r.y + press, r.xMax - 6f - lx, r.height), label, labelPx, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            if (dot) {
                float pip = UxDraw.Texel(6f);
                // The pip sits 5 units in from the top-right corner, with a one-hairline DangerHi
                // highlight along its top.
                Rect p = UxDraw.Snap(new Rect(r.xMax - pip - 5f, r.y + 5f, pip, pip));
                UxDraw.Fill(p, dotLit ? UxTokens.Danger : UxTokens.DangerLo);
                UxDraw.Fill(new Rect(p.x, p.y, p.width, UxDraw.Hair), UxTokens.DangerHi);
            }
        }

        /// <summary>
        /// Padding shared by RailRow and RailLabelWidth, so both compute the same geometry.
        /// </summary>
        static float RailPad(float h) { return h >= 46f ? 12f : 8f; }

        // The label cell a text column derives from the row instead of carrying a literal x-offset.
        public static float RailLabelWidth(float rowWidth, float rowHeight, float iconTexel) {
            float pad = RailPad(rowHeight);
            // Repeats RailRow's label-cell sum using the "friends" glyph as the icon width. It
            // matches RailRow only for icons as wide as that 12-cell map. Example: a 200-wide,
            // 48-tall row with a 24-wide glyph gives 200 − 12 − 24 − 9.6 − 6 = 148.4.
            return rowWidth - pad - PixelsSize("friends", iconTexel).x - pad * 0.8f - 6f;
        }

        // A small chamfered plate for in-place glyph actions -- the back arrow's family exactly.
        public static void SmallPlate(Rect r, UxDraw.State st) {
            // A disabled plate keeps the dark navy fill but uses the disabled rim, and it returns
            // before the hover and press colours are chosen.
            if (st == UxDraw.State.Disabled) {
                UxDraw.Plate(r, UxTokens.Navy900, UxTokens.Navy800, UxTokens.Navy900, UxTokens.DisabledInk);
                return;
            }
            Color fill = st == UxDraw.State.Pressed ? UxTokens.Navy700 : st == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy900;
            UxDraw.Plate(r, fill, st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Navy700, UxTokens.Navy900, st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel);
        }

        /// <summary>
        /// Snaps the rect, draws the small plate, and centres the glyph on it, moving the glyph
        /// down one hairline while pressed.
        /// </summary>
        public static void GlyphPlate(Rect r, string glyph, float texel, UxDraw.State st) {
            r = UxDraw.Snap(r);
            SmallPlate(r, st);
            Color was = GUI.color;
            // Disabled glyphs are faded by scaling GUI.color alpha to 35%. Pixels keeps only that
            // alpha, and the original colour is restored afterwards.
            if (st == UxDraw.State.Disabled) GUI.color = new Color(was.r, was.g, was.b, was.a * 0.35f);
            PixelsCentered(r.center + (st == UxDraw.State.Pressed ? new Vector2(0f, UxDraw.Hair) : Vector2.zero), glyph, texel);
            GUI.color = was;
        }

        // ---- Chamfered bar chrome ----
        //
        // `bar` is the full header row (its title sits on the bar's own centerline); `back` is the plate before it; the rules end before `rightX`.

        public static void PhoneBar(Rect bar, Rect back, string title, float titlePx, UxDraw.State backSt, bool compact, float rightX) {
            // The back plate uses the same colours as SmallPlate, but without its disabled branch.
            float press = UxDraw.Hair;
            UxDraw.Plate(back, backSt == UxDraw.State.Pressed ? UxTokens.Navy700 : backSt == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy900,
                backSt == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Navy700, UxTokens.Navy900, backSt == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel);
            // The back and gem art come from UxDraw rather than this class's maps, at a smaller
            // texel when compact.
            UxDraw.PixelsCentered(back.center + (backSt == UxDraw.State.Pressed ? new Vector2(0f, press) : Vector2.zero), "back", compact ? 1.25f : 1.5f);
            float icon = compact ? 1.25f : 1.5f;
            Vector2 gem = UxDraw.PixelsSize("gem", icon);
            float tx = back.xMax + (compact ? 10f : 14f);
            float cy = bar.center.y; // the shared centerline, so the glyph, the title and the rules cannot drift apart
            UxDraw.Pixels(tx, cy - gem.y / 2f, "gem", icon);
            float lx = tx + gem.x + (compact ? 6f : 8f);
            // The title's own derived cell ends before the hint, and the rule starts where the title ends.
            float rule = UxFont.DisplayWidth(title, titlePx);
            // The title cell is its measured width plus 2, capped so it ends 16 units before
            // rightX, and never narrower than 8. Example: a title 100 wide at lx 80 with rightX
            // 300 gives min(102, 204) = 102.
            float cell = Mathf.Max(8f, Mathf.Min(rule + 2f, rightX - 16f - lx));
            Label(new Rect(lx, bar.y, cell, bar.height), title, titlePx, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            // The rule's left end is where the title text ends, or the cell's end if the title was
            // cut short.
            Rule(bar, lx + Mathf.Min(rule, cell), rightX, compact);
        }

        // The desk header: the gem and the title on the bar's left, the rule, and a close glyph plate.
        public static void DeskBar(Rect bar, Rect close, string title, float titlePx, UxDraw.State closeSt, float rightX) {
            // Same title and rule arithmetic as PhoneBar, but the gem starts at the bar's left
            // edge at texel 2 and the header ends in a close glyph plate.
            float icon = 2f;
            Vector2 gem = UxDraw.PixelsSize("gem", icon);
            float tx = bar.x;
            float cy = bar.center.y;
            UxDraw.Pixels(tx, cy - gem.y / 2f, "gem", icon);
            float lx = tx + gem.x + 12f;
            float rule = UxFont.DisplayWidth(title, titlePx);
            float cell = Mathf.Max(8f, Mathf.Min(rule + 2f, rightX - 16f - lx));
            Label(new Rect(lx, bar.y, cell, bar.height), title, titlePx, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            Rule(bar, lx + Mathf.Min(rule, cell), rightX, false);
            // The close plate reuses GlyphPlate, so its disabled fade and press offset match the
            // other glyph buttons.
            GlyphPlate(close, "close", 2f, closeSt);
        }

        // Two rules with dot caps around a centered gem on the bar's centerline; skipped when there is no room.
        static void Rule(Rect bar, float leftEnd, float rightX, bool compact) {
            // Everything is centred on the bar's own centre, not on the space left between the
            // title and rightX.
            float cx = bar.center.x, cy = bar.center.y;
            float half = compact ? 13f : 16f; // clear of the centered gem
            // Each arm is the smaller of its cap and the room on either side, keeping 18 units
            // clear of the title end and of rightX. Example: centre 400, half 16, leftEnd 180,
            // rightX 700 gives min(140, min(186, 266)) = 140.
            float arm = Mathf.Min(compact ? 72f : 140f, Mathf.Min(cx - half - (leftEnd + 18f), rightX - 18f - (cx + half)));
            // When the narrower side allows 20 units or less, nothing is drawn, including the
            // centre gem.
            if (arm <= 20f) return;
            float dotPx = compact ? 1f : 1.25f;
            UxDraw.HLine(cx - half - arm, cx - half, cy, UxTokens.Steel);
            UxDraw.HLine(cx + half, cx + half + arm, cy, UxTokens.Steel);
            UxDraw.PixelsCentered(new Vector2(cx - half - arm, cy), "dot", dotPx);
            UxDraw.PixelsCentered(new Vector2(cx + half + arm, cy), "dot", dotPx);
            UxDraw.PixelsCentered(new Vector2(cx, cy), "gem", compact ? 1.5f : 1.75f);
        }

        /// <summary>
        /// Splits r into n equal cells separated by gap, writing them into the caller's array. The
        /// array needs room for n entries.
        /// </summary>
        public static void Cells(Rect r, int n, Rect[] cells, float gap) {
            // Example: width 300, gap 10, n 3 gives w = (300 − 20) / 3 = 93.33, so the cells start
            // at 0, 103.33 and 206.67 from r.x.
            float w = (r.width - gap * (n - 1)) / n;
            for (int i = 0; i < n; i++) {
                float x = r.x + (w + gap) * i;
                float right = i == n - 1 ? r.xMax : x + w; // the last cell reclaims the rounding so the cluster ends flush with the card inset
                cells[i] = UxDraw.Snap(Rect.MinMaxRect(x, r.y, right, r.yMax));
            }
        }

        // ---- Segmented choices ----
        //
        // `st` splits hover from press. `waiting` is a choice asked and still unanswered -- a soft gold chamfered frame.
        // `dot` is a notification pip.

        public static void Segment(Rect c, string label, float px, bool on, UxDraw.State st, bool waiting = false, bool dot = false) {
            // The plate depends on state in this order: on beats disabled, and disabled beats the
            // normal state's hover and press.
            c = UxDraw.Snap(c);
            bool dim = st == UxDraw.State.Disabled;
            if (on) {
                UxDraw.Plate(c, st == UxDraw.State.Pressed ? UxTokens.Violet700 : UxTokens.Violet500, UxTokens.Violet300, UxTokens.Violet700, UxTokens.VioletInk);
            } else if (dim) {
                UxDraw.Plate(c, UxTokens.Navy900, UxTokens.Navy800, UxTokens.Navy900, UxTokens.DisabledInk);
            } else {
                Color fill = st == UxDraw.State.Pressed ? UxTokens.Navy700 : st == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy800;
                // A waiting choice takes a gold rim in place of the hover or steel rim.
                UxDraw.Plate(c, fill, UxTokens.SteelHi, UxTokens.Navy900, waiting ? UxTokens.Gold : st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel);
            }
            // The inner GoldLo outline is inset one hairline, inside the outer rim.
            if (waiting) UxDraw.ChamferOutline(new Rect(c.x + UxDraw.Hair, c.y + UxDraw.Hair, c.width - UxDraw.Hair * 2f, c.height - UxDraw.Hair * 2f), UxTokens.GoldLo, UxDraw.Hair);
            float press = st == UxDraw.State.Pressed ? UxDraw.Hair : 0f;
            // Label ink follows the same order: on is Ivory, disabled is Muted, waiting is Gold,
            // otherwise Ivory.
            Color labelInk = on ? UxTokens.Ivory : dim ? UxTokens.Muted : waiting ? UxTokens.Gold : UxTokens.Ivory;
            // The shadow is off only for a disabled segment that is not on.
            Label(new Rect(c.x + 6f, c.y + press, c.width - 12f, c.height), label, px, labelInk, TextAnchor.MiddleCenter, on || !dim);
            // A 5-texel pip, 4 units in from the top-right corner.
            if (dot) { float p = UxDraw.Texel(5f); UxDraw.Fill(new Rect(c.xMax - p - 4f, c.y + 4f, p, p), UxTokens.Danger); }
        }

        // ---- The slider toggle ----

        public static void Toggle(Rect r, bool on, UxDraw.State st, bool saving) {
            // px is two hairlines, used as the chamfer size and as the inset of the top light.
            float hair = UxDraw.Hair, px = hair * 2f;
            r = UxDraw.Snap(r);
            // While saving, a disabled toggle keeps its normal look and shows a gold outline
            // instead of going dim.
            bool dim = st == UxDraw.State.Disabled && !saving;
            Color track = dim ? UxTokens.Disabled : on ? UxTokens.Violet500 : UxTokens.Navy900;
            if (st == UxDraw.State.Hover) track = Color.Lerp(track, Color.white, 0.10f);
            else if (st == UxDraw.State.Pressed) track = Color.Lerp(track, Color.black, 0.18f);
            UxDraw.Chamfer(r, track, px);
            if (on && !dim) UxDraw.Fill(new Rect(r.x + px, r.y + hair, r.width - px * 2f, hair), UxTokens.Violet300); // the held face's top light
            UxDraw.ChamferOutline(r, saving ? UxTokens.Gold : dim ? UxTokens.DisabledInk : on ? UxTokens.VioletInk : st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel, hair);

            float p = UxDraw.Texel(3f);
            float knobSide = r.height - p * 2f;
            // The knob is square, inset p on every side, and sits at the right end when on and the
            // left end when off.
            Rect knob = UxDraw.Snap(new Rect(on ? r.xMax - p - knobSide : r.x + p, r.y + p, knobSide, knobSide));
            // Each state draws its knob and returns, so only one knob plate is painted.
            if (dim) { UxDraw.Plate(knob, UxTokens.Muted, UxTokens.Muted, UxTokens.Steel, UxTokens.DisabledInk); return; }
            if (on) { UxDraw.Plate(knob, UxTokens.Ivory, UxTokens.Ivory, UxTokens.Muted, UxTokens.VioletInk); return; }
            UxDraw.Plate(knob, UxTokens.Muted, UxTokens.Ivory, UxTokens.Steel, UxTokens.Navy900);
        }

        // ---- Pager ----
        //
        // Previous / next glyph plates at the row's ends with the page label centered between them; the plate rects are handed back for hit-testing.

        public static void Pager(Rect r, string label, UxDraw.State prevSt, UxDraw.State nextSt, out Rect prev, out Rect next, int size) {
            r = UxDraw.Snap(r);
            // Each plate is at least 40 units wide even on shorter rows, so a short row gets wide
            // plates.
            float side = Mathf.Max(r.height, 40f);
            prev = UxDraw.Snap(new Rect(r.x, r.y, side, r.height));
            next = UxDraw.Snap(new Rect(r.xMax - side, r.y, side, r.height));
            // Rows under 34 units tall use the smaller 1.25 texel for the chevrons.
            float texel = r.height < 34f ? 1.25f : 1.5f;
            GlyphPlate(prev, "chev", texel, prevSt);
            // "chev-r" is the mirrored "chev" map, baked as its own texture by Get.
            GlyphPlate(next, "chev-r", texel, nextSt);
            // The page label fills the space between the two plates, 4 units clear of each.
            UxFont.Text(Rect.MinMaxRect(prev.xMax + 4f, r.y, next.x - 4f, r.yMax), Loc.Raw(label), size, UxTokens.Muted, TextAnchor.MiddleCenter, true, 13);
        }

        // ---- Typed text fields ----
        //
        // The caller owns the row's full Rect, so the hit rect IS the visual well: a chamfered Navy900 inset, Violet500 outline when open,
        // an optional search glyph at the left.

        public static void FieldWell(Rect r, bool open, bool search) {
            // The open state doubles the outline to two hairlines in Violet500. The search glyph
            // sits 10 units in from the left and is vertically centred.
            r = UxDraw.Snap(r);
            float hair = UxDraw.Hair;
            UxDraw.Chamfer(r, UxTokens.Navy900, hair * 2f);
            UxDraw.ChamferOutline(r, open ? UxTokens.Violet500 : UxTokens.Steel, open ? hair * 2f : hair);
            if (search) Pixels(r.x + 10f, r.center.y - PixelsSize("search", 1.25f).y / 2f, "search", 1.25f);
        }

        /// <summary>
        /// Where typed text should start so it clears the well's search glyph: 10 units, plus the
        /// glyph width and an 8-unit gap when the glyph is shown.
        /// </summary>
        public static float FieldInset(bool search) {
            return search ? 10f + PixelsSize("search", 1.25f).x + 8f : 10f;
        }

        static Font bodyFont;

        // The body face for typed text, falling back to the built-in runtime font.
        public static Font BodyFont {
            get {
                // The loaded font is cached, and the null-or-destroyed check reloads it if Unity
                // has since unloaded it.
                if (!bodyFont) bodyFont = Resources.Load<Font>("JalsafenArt/Unified/Barlow-Medium");
                // If the project font cannot be loaded, the built-in runtime font is used instead.
                if (!bodyFont) bodyFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return bodyFont;
            }
        }

        static GUIStyle fieldStyle;

        // The one shared input style: body font, zero padding, left-anchored, no wrap, clipped, flat Ivory ink and no backgrounds across states.
        public static GUIStyle FieldStyle(int size) {
            // Built once from GUI.skin, which Unity only allows inside OnGUI, so the first call
            // has to come from a GUI pass.
            if (fieldStyle == null) {
                fieldStyle = new GUIStyle(GUI.skin.textField) {
                    padding = new RectOffset(0, 0, 0, 0),
                    margin = new RectOffset(),
                    alignment = TextAnchor.MiddleLeft,
                    richText = false,
                    wordWrap = false,
                    clipping = TextClipping.Clip
                };
                fieldStyle.normal.background = fieldStyle.hover.background = fieldStyle.focused.background = fieldStyle.active.background = null;
                fieldStyle.normal.textColor = fieldStyle.hover.textColor = fieldStyle.focused.textColor = fieldStyle.active.textColor = UxTokens.Ivory;
            }
            // The single instance is shared, so font and size are set on every call. A style held
            // across calls carries whatever size the most recent call set.
            fieldStyle.font = BodyFont; // re-established on every use
            fieldStyle.fontSize = size;
            return fieldStyle;
        }

        // ---- Chips: live markers, game chips, keycaps ----
        //
        // A chip is a single line inside its own derived cell.

        public static float ChipWidth(string rendered, int size) {
            // Bold text width plus 16 units, rounded up to a whole unit. That leaves 2 units
            // beyond the 6-unit text inset Chip uses on each side.
            return Mathf.Ceil(UxFont.Width(rendered, size, true) + 16f);
        }

        /// <summary>
        /// Draws a chamfered fill and a one-hairline rim, then the bold text centred in a cell
        /// inset 6 units on each side.
        /// </summary>
        public static void Chip(Rect r, string rendered, int size, Color fill, Color rim, Color ink) {
            r = UxDraw.Snap(r);
            float hair = UxDraw.Hair;
            UxDraw.Chamfer(r, fill, hair * 2f);
            UxDraw.ChamferOutline(r, rim, hair);
            UxFont.Text(new Rect(r.x + 6f, r.y, r.width - 12f, r.height), Loc.Raw(rendered), size, ink, TextAnchor.MiddleCenter, true, 13);
        }

        // The live state label: a Danger chip with a small dot that the caller can blink.
        public static float LiveChip(float x, float y, float h, int size, bool dotOn) {
            // Measures the translated label and returns the chip's width so the caller can place
            // what follows it.
            string text = Loc.T("LIVE");
            // The extra 26 units cover the dot at 7 units from the left and the text cell that
            // runs from 15 units in to 4 units short of the right edge.
            float w = Mathf.Ceil(UxFont.Width(text, size, true) + 26f);
            Rect r = UxDraw.Snap(new Rect(x, y, w, h));
            float hair = UxDraw.Hair;
            UxDraw.Chamfer(r, UxTokens.Danger, hair * 2f);
            UxDraw.ChamferOutline(r, UxTokens.DangerInk, hair);
            float dot = UxDraw.Texel(4f);
            // The dot switches between Ivory and DangerHi, so the caller blinks it by alternating
            // dotOn.
            UxDraw.Fill(new Rect(r.x + 7f, r.center.y - dot / 2f, dot, dot), dotOn ? UxTokens.Ivory : UxTokens.DangerHi);
            UxFont.Text(new Rect(r.x + 15f, r.y, r.width - 19f, r.height), Loc.Raw(text), size, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);
            return w;
        }

        // ---- Avatar plate ----
        //
        // Leader Gold / selected Violet300 outline -- the leader wins, with an inner inset in GoldLo or Violet500.

        public static void PortraitFrame(Rect r, bool selected, bool leader) {
            // Draws a navy chamfered well, an outer rim chosen by role, and an inner inset outline
            // only when the portrait is selected or a leader.
            r = UxDraw.Snap(r);
            float hair = UxDraw.Hair;
            UxDraw.Chamfer(r, UxTokens.Navy900, hair * 2f);
            UxDraw.ChamferOutline(r, leader ? UxTokens.Gold : selected ? UxTokens.Violet300 : UxTokens.Steel, hair);
            if (selected || leader)
                UxDraw.ChamferOutline(new Rect(r.x + hair, r.y + hair, r.width - hair * 2f, r.height - hair * 2f), leader ? UxTokens.GoldLo : UxTokens.Violet500, hair);
        }

        // A small chamfered presence square: state 2 Success, 1 Gold, otherwise Muted.
        public static void Presence(float x, float y, float size, int state) {
            // Centred on (x, y). Any state other than 1 or 2, including negative values, draws
            // Muted.
            Rect r = UxDraw.Snap(new Rect(x - size / 2f, y - size / 2f, size, size));
            Color c = state == 2 ? UxTokens.Success : state == 1 ? UxTokens.Gold : UxTokens.Muted;
            UxDraw.Chamfer(r, c, UxDraw.Hair);
        }

        // ---- Inset panels and list rows ----

        public static void InsetBox(Rect r, bool lit = false) {
            // Draws a navy inset, or a Selected fill with a Violet300 rim when lit, using the rect
            // exactly as given.
            float hair = UxDraw.Hair;
            UxDraw.Chamfer(r, lit ? UxTokens.Selected : UxTokens.Navy900, hair * 2f);
            UxDraw.ChamferOutline(r, lit ? UxTokens.Violet300 : UxTokens.Steel, hair);
        }

        /// <summary>
        /// The fill is chosen in this order: selected first, then pressed, then hover, otherwise
        /// Navy800. A selected row adds an inner Violet500 outline and a bar down its left side.
        /// </summary>
        public static void Row(Rect r, bool selected, UxDraw.State st) {
            r = UxDraw.Snap(r);
            float hair = UxDraw.Hair;
            Color fill = selected ? UxTokens.Selected : st == UxDraw.State.Pressed ? UxTokens.Navy700 : st == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy800;
            UxDraw.Chamfer(r, fill, hair * 2f);
            UxDraw.ChamferOutline(r, selected ? UxTokens.Violet300 : st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel, hair);
            if (selected) {
                UxDraw.ChamferOutline(new Rect(r.x + hair, r.y + hair, r.width - hair * 2f, r.height - hair * 2f), UxTokens.Violet500, hair);
                // The bar starts two hairlines in from the left and three hairlines below the top,
                // and stops three hairlines above the bottom.
                UxDraw.Fill(new Rect(r.x + hair * 2f, r.y + hair * 3f, UxDraw.Texel(3f), r.height - hair * 6f), UxTokens.Violet300); // the selected-row current bar
            }
        }

        // ---- Pedestal ----
        //
        // Three concentric ground rings under a figure: a filled Violet700 base, a pulsing Violet500 band, a Violet300 ring. Reduced motion holds the rings still.

        public static void Pedestal(Vector2 c, float rx, bool reduce) {
            // The vertical radius is 0.28 of rx, rounded, and at least 4; for example rx 50 gives
            // 14.
            float ry = Mathf.Max(4f, Mathf.Round(rx * 0.28f));
            float px = UxDraw.Texel(2f);
            float t = reduce ? 0f : Time.unscaledTime;
            for (int i = 0; i < 3; i++) {
                // The rings are scaled by 1, 0.78 and 0.56 from the outside in.
                float k = 1f - i * 0.22f;
                float rw = rx * k, rh = ry * k;
                Color outline = i == 0 ? UxTokens.Violet700 : i == 1 ? UxTokens.Violet500 : UxTokens.Violet300;
                if (i == 0) {
                    Color fill = UxTokens.Violet700;
                    fill.a = 0.35f;
                    // The outer base is filled as horizontal strips one dot tall, each half-width
                    // rw × sqrt(1 − y²/rh²), at 35% alpha.
                    for (float y = -rh; y <= rh; y += px) {
                        float span = rw * Mathf.Sqrt(Mathf.Max(0f, 1f - y * y / (rh * rh)));
                        UxDraw.Fill(new Rect(c.x - span, c.y + y, span * 2f, px), fill);
                    }
                }
                // The dot count grows with the ring's width and never drops below 12. Example: rx
                // 50 gives 45 dots on the outer ring and round(28 × 0.9) = 25 on the inner one.
                int segs = Mathf.Max(12, Mathf.RoundToInt(rw * 0.9f));
                for (int s = 0; s < segs; s++) {
                    float a = (float)s / segs * Mathf.PI * 2f;
                    float x = c.x + Mathf.Cos(a) * rw;
                    float y = c.y + Mathf.Sin(a) * rh;
                    Color d = outline;
                    // The middle band's alpha swings between 0.1 and 1.0. The 0.7 phase step per
                    // dot makes the brightness travel around the ring, and reduced motion skips
                    // this so the band stays at its full colour.
                    if (i == 1 && !reduce) d.a = 0.55f + 0.45f * Mathf.Sin(t * 2f + s * 0.7f);
                    // Each dot is snapped to the dot-size grid, so dots on neighbouring rings line
                    // up instead of blurring between pixels.
                    UxDraw.Fill(new Rect(Mathf.Round(x / px) * px, Mathf.Round(y / px) * px, px, px), d);
                }
            }
        }
    }
}
