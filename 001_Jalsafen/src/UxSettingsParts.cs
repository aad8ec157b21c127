using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The atoms of the Settings sheet (and the panels that borrow them): the rail with its tab
    /// icons, wrapped copy, page arrows and the close button, segment bars, the slider, stepper,
    /// toggle, stat tile, text field, live pill and the touch-stick preview.
    /// </summary>
    public static class UxSettingsParts
    {
        // ---- Pixel icons: rail tabs and card marks. 'X' ivory, 'a' violet 300, 'v' violet 500,
        // 'g' success green, 'o' navy; any other character stays transparent.
        static Dictionary<char, Color32> ink;
        static Dictionary<char, Color32> Ink => ink ?? (ink = new Dictionary<char, Color32>
        {
            { 'X', UxTokens.Ivory }, { 'a', UxTokens.Violet300 }, { 'v', UxTokens.Violet500 },
            { 'g', UxTokens.Success }, { 'o', UxTokens.Navy900 }
        });

        static readonly Dictionary<string, string[]> Maps = new Dictionary<string, string[]>
        {
            { "game", new[] {
                "............", "............", ".XXXXXXXXXX.", "XXXXXXXXXXXX", "XX.XXXXXXaXX",
                "X...XXXXa.aX", "XX.XXXXXXaXX", "XXXXXXXXXXXX", "XXXX....XXXX", ".XX......XX.",
                "............", "............" } },
            { "controls", new[] {
                "............", "............", "XXXXXXXXXXXX", "Xa.a.a.a.a.X", "X..........X",
                "X.a.a.a.a.aX", "X..........X", "X..aaaaaa..X", "XXXXXXXXXXXX", "............",
                "............", "............" } },
            { "graphics", new[] {
                "XXXXXXXXXXXX", "X..........X", "X.aa.......X", "X.a........X", "X..........X",
                "X......a...X", "X.....aaa..X", "X....aaaaa.X", "XXXXXXXXXXXX", ".....XX.....",
                "...XXXXXX...", "............" } },
            { "live", new[] {
                "............", ".X........X.", "X..X....X..X", "X.X......X.X", "X.X..aa..X.X",
                "X.X.aaaa.X.X", "X.X.aaaa.X.X", "X.X..aa..X.X", "X.X......X.X", "X..X....X..X",
                ".X........X.", "............" } },
            { "hud", new[] {
                "XXXXXXXXXXXX", "X..........X", "X.aaaa.....X", "X.aaa......X", "X..........X",
                "X..........X", "X..........X", "X......aaa.X", "X.aaaa.aaa.X", "X..........X",
                "XXXXXXXXXXXX", "............" } },
            { "notifications", new[] {
                ".....XX.....", "....XXXX....", "...XXXXXX...", "..XXXXXXXX..", "..XXXXXXXX..",
                "..XXXXXXXX..", "..XXXXXXXX..", ".XXXXXXXXXX.", "XXXXXXXXXXXX", "............",
                ".....aa.....", "............" } },
            { "kick", new[] {
                "gggggggggggg", "googggggoogg", "googgggooggg", "googggoogggg", "googgooggggg",
                "gooooogggggg", "gooooogggggg", "googgooggggg", "googggoogggg", "googgggooggg",
                "googggggoogg", "gggggggggggg" } },
            { "twitch", new[] {
                "vvvvvvvvvvvv", "vXXXXXXXXXXv", "vXXXvXXvXXXv", "vXXXvXXvXXXv", "vXXXvXXvXXXv",
                "vXXXXXXXXXXv", "vXXXXXXXXXvv", "vXXXXXXXXvv.", "vvvvvvvvvv..", "..vvv.......",
                "..vv........", "..v........." } },
        };

        static readonly Dictionary<string, Texture2D> baked = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Statics are cleared before scene load, so a session with domain reload disabled bakes
        /// its icons and wraps again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            foreach (var tex in baked.Values)
                if (tex) Object.Destroy(tex);
            baked.Clear(); wraps.Clear(); ink = null;
        }

        public static Vector2Int Size(string id)
        {
            return id != null && Maps.TryGetValue(id, out var map) ? new Vector2Int(map[0].Length, map.Length) : Vector2Int.zero;
        }

        static Texture2D Get(string id)
        {
            if (id == null) return null;
            if (baked.TryGetValue(id, out var cached) && cached) return cached;
            if (!Maps.TryGetValue(id, out var rows)) return null;
            int w = rows[0].Length, h = rows.Length;
            var px = new Color32[w * h];
            // Rows are flipped because a texture's first row is the bottom one.
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                    if (Ink.TryGetValue(rows[row][col], out var c)) px[(h - 1 - row) * w + col] = c;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
            { name = "UxSettings " + id, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            tex.SetPixels32(px);
            tex.Apply(false, true);
            baked[id] = tex;
            return tex;
        }

        static bool Painting => Event.current != null && Event.current.type == EventType.Repaint;

        /// <summary>An icon with its top-left at (x, y), each cell a whole number of physical pixels.</summary>
        public static void Pixels(float x, float y, string id, float texel)
        {
            if (!Painting) return;
            var tex = Get(id);
            if (!tex) return;
            var m = GUI.matrix;
            float k = Mathf.Max(1f, Mathf.Round(texel * UxFont.Scale));
            // Mapped through the matrix and drawn under identity, so the art is never resampled.
            var p = m.MultiplyPoint3x4(new Vector3(x, y, 0f));
            var col = GUI.color;
            GUI.matrix = Matrix4x4.identity;
            GUI.color = new Color(1f, 1f, 1f, col.a);
            try { GUI.DrawTexture(new Rect(Mathf.Round(p.x), Mathf.Round(p.y), tex.width * k, tex.height * k), tex); }
            finally { GUI.matrix = m; GUI.color = col; }
        }

        /// <summary>An icon's size in GUI units, with the same rounded texel Pixels draws at.</summary>
        public static Vector2 PixelsSize(string id, float texel)
        {
            var cells = Size(id);
            float t = UxDraw.Texel(texel);
            return new Vector2(cells.x * t, cells.y * t);
        }

        // ---- Rail ----

        /// <summary>The width left for a rail row's label: the row less padding, icon, gap and the 6 right inset.</summary>
        public static float RailLabelWidth(float rowWidth, bool compact)
        {
            float pad = compact ? 8 : 12;
            Vector2 icon = PixelsSize("game", UxJournalParts.RailIconTexel(compact));
            return rowWidth - pad - icon.x - (compact ? 8 : 10) - 6f;
        }

        /// <summary>A rail row: the journal's plate, the tab icon at the left and the label after it.</summary>
        public static void RailRow(Rect r, string icon, string label, float labelPx, bool on, UxDraw.State st, bool compact)
        {
            r = UxDraw.Snap(r);
            UxJournalParts.RailPlate(r, on, st);
            float texel = UxJournalParts.RailIconTexel(compact);
            float pad = compact ? 8 : 12, gap = compact ? 8 : 10;
            Vector2 size = PixelsSize(icon, texel);
            float press = st == UxDraw.State.Pressed ? UxDraw.Hair : 0f;
            float ix = r.x + pad;
            Pixels(ix, Mathf.Round(r.center.y - size.y / 2f + press), icon, texel);
            float textX = ix + size.x + gap;
            UxFont.Display(new Rect(textX, r.y + press, r.xMax - 6f - textX, r.height), label, labelPx,
                st == UxDraw.State.Disabled ? UxTokens.Muted : UxTokens.Ivory, TextAnchor.MiddleLeft, true, 1f);
        }

        /// <summary>The largest display size up to px at which every label fits width.</summary>
        public static float CommonDisplayPx(string[] labels, float width, float px) =>
            UxJournalParts.CommonDisplayPx(labels, width, px);

        // ---- Wrapped copy ----

        /// <summary>Rendered lines of a wrap; `Cut` is set when the text did not fit whole in the line cap.</summary>
        public sealed class Wrapped
        {
            public string[] Lines;
            public bool Cut;
        }

        struct WrapKey : System.IEquatable<WrapKey>
        {
            public string Text;
            public int Width, Size, Lines;
            public bool Bold;
            public bool Equals(WrapKey o) => Width == o.Width && Size == o.Size && Lines == o.Lines && Bold == o.Bold
                && string.Equals(Text, o.Text, System.StringComparison.Ordinal);
            public override bool Equals(object o) => o is WrapKey k && Equals(k);
            public override int GetHashCode() => ((Text?.GetHashCode() ?? 0) * 397) ^ (Width * 31 + Size * 7 + Lines * 3 + (Bold ? 1 : 0));
        }

        static readonly Dictionary<WrapKey, Wrapped> wraps = new Dictionary<WrapKey, Wrapped>();
        static readonly List<string> wrapLines = new List<string>(8);
        static readonly Wrapped Empty = new Wrapped { Lines = new string[0], Cut = false };

        /// <summary>
        /// Greedy word wrap of already-rendered text to `width` at (size, bold), up to maxLines.
        /// A word wider than the row is fitted with an ellipsis; text left over at the last row is
        /// fitted to it with an ellipsis and marks the result Cut. Results are shared: never modify them.
        /// </summary>
        public static Wrapped Wrap(string rendered, float width, int size, bool bold, int maxLines)
        {
            if (string.IsNullOrEmpty(rendered)) return Empty;
            var key = new WrapKey { Text = rendered, Width = Mathf.FloorToInt(width), Size = size, Lines = maxLines, Bold = bold };
            if (wraps.TryGetValue(key, out var cached)) return cached;
            if (wraps.Count > 768) wraps.Clear();
            bool cut = false;
            wrapLines.Clear();
            string text = rendered.Replace('\n', ' ').Replace('\r', ' ');
            float cell = key.Width;
            int i = 0, n = text.Length;
            while (wrapLines.Count < maxLines && cell > 1f && i < n)
            {
                while (i < n && text[i] == ' ') i++;
                if (i >= n) break;
                string rest = text.Substring(i).TrimEnd();
                if (UxFont.Width(rest, size, bold) <= cell) { wrapLines.Add(rest); i = n; break; }
                // Last row and still too wide: the rest, shortened to the row.
                if (wrapLines.Count == maxLines - 1) { wrapLines.Add(UxFont.FitString(rest, cell, size, bold)); cut = true; i = n; break; }
                // The longest run of whole words that still fits this row.
                int fit = -1;
                for (int k = i + 1; k <= n; k++)
                {
                    if (k < n && text[k] != ' ') continue;
                    if (UxFont.Width(text.Substring(i, k - i), size, bold) <= cell) fit = k; else break;
                }
                if (fit < 0)
                {
                    // One word wider than the row takes the row to itself, shortened.
                    int end = i;
                    while (end < n && text[end] != ' ') end++;
                    wrapLines.Add(UxFont.FitString(text.Substring(i, end - i), cell, size, bold));
                    cut = true;
                    i = end;
                }
                else { wrapLines.Add(text.Substring(i, fit - i)); i = fit; }
            }
            // Anything left unplaced (no line room, or no width) also counts as cut.
            if (text.Substring(Mathf.Min(i, n)).Trim().Length > 0) cut = true;
            var result = new Wrapped { Lines = wrapLines.ToArray(), Cut = cut };
            wraps[key] = result;
            return result;
        }

        /// <summary>Wrapped lines stacked from `top` every `pitch`, each aligned within r's x span.</summary>
        public static void Lines(Rect r, float top, string[] lines, int size, Color color, TextAnchor align, bool bold, float pitch)
        {
            if (lines == null) return;
            UxSocialParts.Lines(r.x, top, r.width, lines, size, color, align, bold, pitch);
        }

        // ---- Buttons ----

        static UxPauseParts.Ink GlyphInk(UxDraw.State st) => st == UxDraw.State.Disabled ? UxPauseParts.Ink.Muted : UxPauseParts.Ink.Ivory;

        /// <summary>A page arrow: the small plate with the prev/next chevron scaled to the plate's height.</summary>
        public static void PageArrow(Rect r, bool next, UxDraw.State st)
        {
            UxPauseParts.GlyphButton(r, next ? "next" : "prev", GlyphInk(st), st, Mathf.Max(1f, r.height / 20f));
        }

        /// <summary>The panel's close button: the small plate with the close mark, smaller when compact.</summary>
        public static void CloseButton(Rect r, UxDraw.State st, bool compact)
        {
            UxPauseParts.GlyphButton(r, "close", GlyphInk(st), st, compact ? 1.25f : 1.5f);
        }

        // ---- Segments ----

        /// <summary>The widest option label, bold at `size`, as the selected segment and stepper draw it.</summary>
        public static float WidestOption(string[] options, int size)
        {
            float w = 0f;
            if (options != null)
                foreach (string o in options) w = Mathf.Max(w, UxFont.Width(Loc.T(o) ?? "", size, true));
            return Mathf.Ceil(w);
        }

        /// <summary>The widest option label in the regular weight at `size`: the least text room a segment needs.</summary>
        public static float SegmentTextMin(string[] options, int size)
        {
            float w = 0f;
            if (options != null)
                foreach (string o in options) w = Mathf.Max(w, UxFont.Width(Loc.T(o) ?? "", size, false));
            return Mathf.Ceil(w);
        }

        /// <summary>Splits r into `count` equal snapped cells with `gap` between them, written into `cells`.</summary>
        public static void SegmentCells(Rect r, int count, Rect[] cells, float gap)
        {
            count = Mathf.Min(count, cells.Length);
            if (count <= 0) return;
            float w = (r.width - gap * (count - 1)) / count;
            for (int k = 0; k < count; k++)
            {
                // Each cell's right edge is the next cell's left edge less the gap, so rounding
                // never opens or closes a seam.
                float x0 = r.x + k * (w + gap), x1 = k == count - 1 ? r.xMax : x0 + w;
                cells[k] = UxDraw.Snap(Rect.MinMaxRect(x0, r.y, x1, r.yMax));
            }
        }

        /// <summary>
        /// A segment bar over cells laid out by SegmentCells: the selected one is a violet plate
        /// with a bold label, the others navy plates that lighten on hover and darken when pressed.
        /// </summary>
        public static void Segments(Rect[] cells, int count, string[] options, int index, int hover, int pressed, bool enabled, int size)
        {
            count = Mathf.Min(count, Mathf.Min(cells.Length, options.Length));
            for (int k = 0; k < count; k++)
            {
                Rect c = UxDraw.Snap(cells[k]);
                bool on = k == index, down = enabled && k == pressed, over = enabled && k == hover;
                if (!enabled)
                    UxDraw.Plate(c, on ? UxTokens.Disabled : UxTokens.Navy900, UxTokens.Navy800, UxTokens.Navy900, UxTokens.DisabledInk);
                else if (on)
                    UxDraw.Plate(c, down ? UxTokens.Violet700 : UxTokens.Violet500, UxTokens.Violet300, UxTokens.Violet700, UxTokens.VioletInk);
                else
                    UxDraw.Plate(c, down ? UxTokens.Navy700 : over ? UxTokens.Selected : UxTokens.Navy900,
                        over ? UxTokens.SteelHi : UxTokens.Navy700, UxTokens.Navy900, over ? UxTokens.SteelHi : UxTokens.Steel);
                float press = down ? UxDraw.Hair : 0f;
                Color labelInk = !enabled ? UxTokens.Muted : on ? UxTokens.Ivory : over ? UxTokens.Ivory : UxTokens.Muted;
                UxFont.Text(new Rect(c.x + 4f, c.y + press, c.width - 8f, c.height), options[k], size, labelInk,
                    TextAnchor.MiddleCenter, on, Mathf.Min(13, size));
            }
        }

        // ---- Slider, stepper, toggle ----

        /// <summary>The knob's width for a track of this height.</summary>
        static float KnobWidth(Rect track) => Mathf.Round(Mathf.Max(8f, track.height * 0.6f));

        /// <summary>
        /// A slider: a well, a violet fill up to t and a square knob whose centre sits at the
        /// fraction t of the track, the same mapping SliderAt inverts.
        /// </summary>
        public static void Slider(Rect track, float t, UxDraw.State st)
        {
            track = UxDraw.Snap(track);
            t = Mathf.Clamp01(t);
            bool dis = st == UxDraw.State.Disabled;
            float hair = UxDraw.Hair, bar = Mathf.Max(hair * 4f, UxDraw.Texel(track.height * 0.3f));
            Rect rail = UxDraw.Snap(new Rect(track.x, track.center.y - bar / 2f, track.width, bar));
            UxDraw.Fill(rail, UxTokens.Navy900);
            UxDraw.Frame(rail, dis ? UxTokens.DisabledInk : st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel, hair);
            float cx = track.x + track.width * t;
            if (cx - rail.x > hair * 2f)
                UxDraw.Fill(new Rect(rail.x + hair, rail.y + hair, cx - rail.x - hair, rail.height - hair * 2f),
                    dis ? UxTokens.Disabled : UxTokens.Violet500);
            float kw = KnobWidth(track);
            Rect knob = UxDraw.Snap(new Rect(cx - kw / 2f, track.y, kw, track.height));
            if (dis) UxDraw.Plate(knob, UxTokens.Disabled, UxTokens.Muted, UxTokens.DisabledInk, UxTokens.DisabledInk);
            else if (st == UxDraw.State.Pressed) UxDraw.Plate(knob, UxTokens.Violet300, UxTokens.Ivory, UxTokens.Violet500, UxTokens.VioletInk);
            else UxDraw.Plate(knob, UxTokens.Ivory, UxTokens.Ivory, UxTokens.Muted,
                st == UxDraw.State.Hover ? UxTokens.Violet500 : UxTokens.VioletInk);
        }

        /// <summary>The track fraction under pointer x, clamped to 0..1: the inverse of Slider's knob position.</summary>
        public static float SliderAt(Rect track, float x)
        {
            return track.width <= 0f ? 0f : Mathf.Clamp01((x - track.x) / track.width);
        }

        /// <summary>
        /// A stepper: a well with square prev/next arrows at its ends and the current value
        /// centred between them. The arrow rects are handed back for the caller's hit tests.
        /// </summary>
        public static void Stepper(Rect r, string value, UxDraw.State prevSt, UxDraw.State nextSt,
                                   out Rect prevArrow, out Rect nextArrow, int size)
        {
            r = UxDraw.Snap(r);
            UxPanelsParts.Well(r, false);
            prevArrow = UxDraw.Snap(new Rect(r.x, r.y, r.height, r.height));
            nextArrow = UxDraw.Snap(new Rect(r.xMax - r.height, r.y, r.height, r.height));
            PageArrow(prevArrow, false, prevSt);
            PageArrow(nextArrow, true, nextSt);
            UxFont.Text(Rect.MinMaxRect(prevArrow.xMax + 6f, r.y, nextArrow.x - 6f, r.yMax), value ?? "", size,
                UxTokens.Ivory, TextAnchor.MiddleCenter, true, Mathf.Min(13, size));
        }

        /// <summary>
        /// A switch: a chamfered track, violet when on, with a square knob inset by a 3-texel
        /// padding at the right end when on and the left end when off.
        /// </summary>
        public static void Toggle(Rect r, bool on, UxDraw.State st)
        {
            r = UxDraw.Snap(r);
            float hair = UxDraw.Hair, ring = hair * 2f;
            bool dis = st == UxDraw.State.Disabled;
            Color bg = dis ? UxTokens.Disabled : on ? UxTokens.Violet500 : UxTokens.Navy900;
            if (st == UxDraw.State.Hover) bg = Color.Lerp(bg, Color.white, .1f);
            else if (st == UxDraw.State.Pressed) bg = Color.Lerp(bg, Color.black, .18f);
            UxDraw.Chamfer(r, bg, ring);
            if (on && !dis) UxDraw.Fill(new Rect(r.x + ring, r.y + hair, r.width - ring * 2f, hair), UxTokens.Violet300);
            UxDraw.ChamferOutline(r, dis ? UxTokens.DisabledInk : on ? UxTokens.VioletInk
                : st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel, hair);
            float pad = UxDraw.Texel(3f), side = r.height - pad * 2f;
            Rect knob = UxDraw.Snap(new Rect(on ? r.xMax - pad - side : r.x + pad, r.y + pad, side, side));
            if (dis) UxDraw.Plate(knob, UxTokens.Muted, UxTokens.Muted, UxTokens.Steel, UxTokens.DisabledInk);
            else if (on) UxDraw.Plate(knob, UxTokens.Ivory, UxTokens.Ivory, UxTokens.Muted, UxTokens.VioletInk);
            else UxDraw.Plate(knob, UxTokens.Muted, UxTokens.Ivory, UxTokens.Steel, UxTokens.Navy900);
        }

        // ---- Tiles, pill, field ----

        /// <summary>A stat tile in a well: the raw value on top, its label below; the well and value light up while live.</summary>
        public static void StatTile(Rect r, string rawValue, string label, bool live)
        {
            UxPanelsParts.Well(r, live);
            UxPauseParts.StatTile(r, Loc.Raw(rawValue ?? ""), label, live ? UxTokens.Ivory : UxTokens.Muted, 15);
        }

        public static float PillWidth(string label) => UxDesk3Parts.PillWidth(label);

        public static void Pill(Rect r, string label, bool live, bool dotOn) => UxDesk3Parts.Pill(r, label, live, dotOn);

        /// <summary>A text field: the well with the typed text, or the hint while it is empty.</summary>
        public static void Field(Rect r, string text, string hint, bool typing) =>
            UxVipTabsParts.Field(r, text, hint, typing, false);

        // ---- Touch stick preview ----

        /// <summary>
        /// A small preview of the touch stick at its chosen size: a ringed base (62 is the stick's
        /// base radius) and a knob circling inside it with `time`. A fixed stick keeps its base at
        /// home; a floating one moves its base to where the thumb lands, every two seconds.
        /// </summary>
        public static void MiniStick(Rect r, bool fixedStyle, float stickR, float time)
        {
            r = UxDraw.Snap(r);
            UxPanelsParts.Well(r, false);
            float scale = Mathf.Clamp(stickR / 62f, 0.6f, 1.5f);
            float baseR = Mathf.Min(r.height * 0.3f * scale, r.height * 0.45f, r.width * 0.3f);
            float room = r.width - baseR * 2f - 16f;
            Vector2 home = new Vector2(r.x + 8f + baseR, r.center.y);
            if (!fixedStyle && room > 0f)
            {
                // Each landing is a step along the well, wrapping back to home after four.
                int landing = Mathf.FloorToInt(time / 2f) % 4;
                home.x += room * landing / 3f;
            }
            UxGameHudParts.RingedDisc(home, baseR, UxDraw.Texel(2f), UxTokens.Steel, UxTokens.Navy800);
            Vector2 knob = home + new Vector2(Mathf.Cos(time * 2.4f), Mathf.Sin(time * 2.4f)) * baseR * 0.45f;
            UxGameHudParts.RingedDisc(knob, baseR * 0.45f, UxDraw.Texel(1.5f), UxTokens.VioletInk, UxTokens.Violet300);
        }
    }
}
