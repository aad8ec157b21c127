/*
 * Draws small IMGUI widgets for the VIP desk tabs and fits text into fixed-width boxes. Pixel-art
 * icons are built from character maps into point-filtered textures on first use, cached, and drawn
 * at whole physical-pixel scales around a centre point. Tiles, wells, steps and toggles are drawn
 * with UxDraw chamfers, outlines and plates whose colours depend on state. Text goes through one
 * cached fitting routine that picks a size and a line split, and Measure and Lines both read it,
 * so a measured height matches the drawn one. Every static cache is emptied at
 * SubsystemRegistration, before scenes load.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Small visual helpers for the VIP desk tabs: pixel art, chips, tiles, wells, steps,
    /// toggles and width-constrained text.
    /// </summary>
    public static class UxVipDeskTabsParts
    {
        /// <summary>
        /// Built lazily so the UxTokens colours are read on first use, and rebuilt after ResetState
        /// nulls it; any map character not listed here, such as '.', stays fully transparent.
        /// </summary>
        static Dictionary<char, Color32> ink;
        static Dictionary<char, Color32> Ink => ink ?? (ink = new Dictionary<char, Color32>
        {
            { 'Y', UxTokens.GoldHi }, { 'C', UxTokens.Gold }, { 'I', UxTokens.Ivory },
            { 'V', UxTokens.Violet300 }, { 'v', UxTokens.Violet500 }
        });
        /// <summary>
        /// Each string is one row of texels, top row first; both maps are 7 by 7.
        /// </summary>
        static readonly Dictionary<string, string[]> Maps = new Dictionary<string, string[]>
        {
            { "spark", new[] { "...Y...", "...C...", "..CYC..", "YCYIYCY", "..CYC..", "...C...", "...Y..." } },
            { "spark-v", new[] { "...V...", "...v...", "..vVv..", "VvVIVvV", "..vVv..", "...v...", "...V..." } }
        };
        /// <summary>
        /// Baked textures by map id; Get rebuilds an entry whose texture has been destroyed.
        /// </summary>
        static readonly Dictionary<string, Texture2D> baked = new Dictionary<string, Texture2D>();
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            // The textures are HideAndDontSave, so they are destroyed here by hand before the
            // cache is emptied.
            foreach (var cached in baked.Values)
                if (cached) Object.Destroy(cached);
            // Nulling the field style and font makes FieldStyle rebuild the style and reload its
            // font on its next call.
            baked.Clear(); fits.Clear(); ink = null; fieldStyle = null; fieldFont = null;
        }
        static Texture2D Get(string id)
        {
            // Unity's overloaded bool test treats a destroyed texture as false, so such an entry
            // is baked again.
            if (baked.TryGetValue(id, out var cached) && cached) return cached;
            // An unknown id yields null, and Art then draws nothing.
            if (!Maps.TryGetValue(id, out var rows)) return null;
            // Width comes from the first row; a shorter row leaves its tail transparent and a
            // longer row is cut by the col < width test.
            int width = rows[0].Length, height = rows.Length;
            var pixels = new Color32[width * height];
            for (int row = 0; row < height; row++) for (int col = 0; col < width && col < rows[row].Length; col++)
                if (Ink.TryGetValue(rows[row][col], out var colour)) pixels[(height - 1 - row) * width + col] = colour;
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false, false)
            { name = "UxVipDeskTabs " + id, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            // Mipmaps are skipped, and makeNoLongerReadable releases the CPU-side pixel copy once
            // uploaded.
            texture.SetPixels32(pixels); texture.Apply(false, true); baked[id] = texture;
            return texture;
        }

        /// <summary>
        /// Drawing happens only in Repaint events; layout and input passes return early.
        /// </summary>
        static bool Painting => Event.current != null && Event.current.type == EventType.Repaint;
        /// <summary>
        /// texel is the GUI size of one art pixel; it is scaled by UxFont.Scale and rounded to at
        /// least one whole physical pixel, e.g. texel 3 at scale 1.25 gives 3.75, rounded to 4, so
        /// a 7×7 map covers 28×28 pixels.
        /// </summary>
        public static void Art(Vector2 c, string id, float texel)
        {
            var texture = Get(id);
            if (!texture) return;
            float pixel = UxFont.Scale;
            Tex(c, texture, Mathf.Max(1f, Mathf.Round(texel * pixel)));
        }
        /// <summary>
        /// Uses the largest whole multiple whose long side fits side×scale, with 0.001 absorbing
        /// float error just under a whole number; a 64-pixel icon in a 32 box at scale 1 gives 0.5,
        /// floored to 0 and raised to 1, so it draws at 1:1 rather than shrunk.
        /// </summary>
        public static void TexFit(Vector2 c, Texture tex, float side)
        {
            if (!tex) return;
            float pixel = UxFont.Scale, longSide = Mathf.Max(tex.width, tex.height);
            float physical = Mathf.Max(1f, Mathf.Floor(side * pixel / longSide + 0.001f));
            Tex(c, tex, physical);
        }
        /// <summary>
        /// c is mapped through the current GUI matrix to screen space, then the matrix is reset to
        /// identity so phys is not scaled again and rounding lands on whole pixels. The tint is
        /// reset to white but keeps its alpha so fades still apply, and finally restores both
        /// values.
        /// </summary>
        static void Tex(Vector2 c, Texture tex, float phys)
        {
            if (!Painting || !tex) return;
            var old = GUI.matrix;
            float w = tex.width * phys, h = tex.height * phys;
            var p = old.MultiplyPoint3x4(new Vector3(c.x, c.y, 0));
            var saved = GUI.color;
            GUI.matrix = Matrix4x4.identity; GUI.color = new Color(1, 1, 1, saved.a);
            try { GUI.DrawTexture(new Rect(Mathf.Round(p.x - w / 2), Mathf.Round(p.y - h / 2), w, h), tex); }
            finally { GUI.matrix = old; GUI.color = saved; }
        }
        /// <summary>
        /// Applies the current GUI fade to a colour that is passed explicitly rather than taken
        /// from GUI.color.
        /// </summary>
        public static Color Faded(Color c) { c.a *= GUI.color.a; return c; }

        /// <summary>
        /// Both sizes go through DisplayPx, and the floor is clamped so it never exceeds the
        /// requested size.
        /// </summary>
        public static float Title(Rect r, string text, float px, float floorPx, Color color,
                                  TextAnchor align = TextAnchor.MiddleLeft, bool shadow = true)
        {
            px = UxVipDeskParts.DisplayPx(px);
            float floor = Mathf.Min(px, UxVipDeskParts.DisplayPx(floorPx));
            return UxFont.Display(r, text, px, Faded(color), align, shadow, floor);
        }

        /// <summary>
        /// The chip is inset 12 at the sides and 14 from the top and is 48 tall; an icon takes a
        /// 32-wide box starting 16 inside it, otherwise the "gem" pixel art is used. The title
        /// starts 12 after either one, and the chip's bottom is returned for the caller's layout.
        /// </summary>
        public static float Header(Rect card, string title, float px, float gemTexel, Texture icon = null)
        {
            var chip = UxDraw.Snap(new Rect(card.x + 12, card.y + 14, card.width - 24, 48));
            UxVipDeskParts.Chip(chip, false);
            float x = chip.x + 16;
            if (icon)
            {
                TexFit(new Vector2(x + 16, chip.center.y), icon, 32);
                x += 32;
            }
            else
            {
                var gem = UxDraw.PixelsSize("gem", gemTexel);
                UxDraw.Pixels(x, chip.center.y - gem.y / 2, "gem", gemTexel);
                x += gem.x;
            }
            Title(Rect.MinMaxRect(x + 12, chip.y, chip.xMax - 12, chip.yMax), title, px, 2, UxTokens.Ivory);
            return chip.yMax;
        }

        public static void Tile(Rect r, bool lit = false)
        {
            r = UxDraw.Snap(r);
            UxDraw.Chamfer(r, UxTokens.Navy900, UxDraw.Hair * 2);
            UxDraw.ChamferOutline(r, lit ? UxTokens.SteelHi : UxTokens.Steel, UxDraw.Hair);
        }

        /// <summary>
        /// Focus overrides every state colour and also doubles the outline thickness.
        /// </summary>
        public static void Well(Rect r, bool focused, UxDraw.State state)
        {
            r = UxDraw.Snap(r);
            float px = UxDraw.Hair;
            UxDraw.Chamfer(r, UxTokens.Navy900, px * 2);
            UxDraw.ChamferOutline(r, focused ? UxTokens.Violet500 : state == UxDraw.State.Disabled ? UxTokens.DisabledInk : state == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel, focused ? px * 2 : px);
        }

        /// <summary>
        /// The number plate is a square inset 8 with side height - 16, and the label starts 12 to
        /// its right. The number goes through Loc.Raw and the label through Loc.T, wrapping to at
        /// most two lines with a floor no larger than size.
        /// </summary>
        public static void Step(Rect r, string number, string label, bool on, int size, int floor = 13)
        {
            r = UxDraw.Snap(r);
            float px = UxDraw.Hair;
            UxDraw.Chamfer(r, on ? UxTokens.Selected : UxTokens.Navy900, px * 2);
            UxDraw.ChamferOutline(r, on ? UxTokens.Violet300 : UxTokens.Steel, px);
            float side = r.height - 16;
            var plate = UxDraw.Snap(new Rect(r.x + 8, r.y + 8, side, side));
            if (on) UxDraw.Plate(plate, UxTokens.Violet500, UxTokens.Violet300, UxTokens.Violet700, UxTokens.VioletInk);
            else UxDraw.Plate(plate, UxTokens.Navy700, UxTokens.SteelHi, UxTokens.Navy900, UxTokens.Steel);
            UxFont.Text(plate, Loc.Raw(number), size, on ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleCenter, true, Mathf.Min(13, size));
            if (on)
            {
                // Active steps get a 3-texel violet bar along the bottom, kept just above the
                // border.
                float line = UxDraw.Texel(3);
                UxDraw.Fill(new Rect(plate.xMax + 10, r.yMax - line - px * 2, r.xMax - plate.xMax - 18, line), UxTokens.Violet500);
            }
            Lines(Rect.MinMaxRect(plate.xMax + 12, r.y + 2, r.xMax - 10, r.yMax - 2), Loc.T(label) ?? "", size,
                  on ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleLeft, 2, true, Mathf.Min(floor, size));
        }

        /// <summary>
        /// Disabled overrides the on colour, hover lightens the fill by 10% and pressed darkens it
        /// by 18%. The knob is a square of side height minus twice the 4-texel pad, which sits at
        /// the left when off and at the right when on.
        /// </summary>
        public static void Toggle(Rect r, bool on, UxDraw.State st)
        {
            float px = UxDraw.Hair, ring = px * 2;
            r = UxDraw.Snap(r);
            bool dis = st == UxDraw.State.Disabled;
            var bg = dis ? UxTokens.Disabled : (on ? UxTokens.Violet500 : UxTokens.Navy900);
            if (st == UxDraw.State.Hover) bg = Color.Lerp(bg, Color.white, .1f);
            else if (st == UxDraw.State.Pressed) bg = Color.Lerp(bg, Color.black, .18f);
            UxDraw.Chamfer(r, bg, ring);
            // When on, a one-hair highlight runs along the top edge inside the chamfer.
            if (on && !dis) UxDraw.Fill(new Rect(r.x + ring, r.y + px, r.width - ring * 2, px), UxTokens.Violet300);
            UxDraw.ChamferOutline(r, dis ? UxTokens.DisabledInk : (on ? UxTokens.VioletInk : (st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel)), px);
            float pad = UxDraw.Texel(4), side = r.height - pad * 2;
            var knob = UxDraw.Snap(new Rect(on ? r.xMax - pad - side : r.x + pad, r.y + pad, side, side));
            if (dis) UxDraw.Plate(knob, UxTokens.Muted, UxTokens.Muted, UxTokens.Steel, UxTokens.DisabledInk);
            else if (on) UxDraw.Plate(knob, UxTokens.Ivory, UxTokens.Ivory, UxTokens.Muted, UxTokens.VioletInk);
            else UxDraw.Plate(knob, UxTokens.Muted, UxTokens.Ivory, UxTokens.Steel, UxTokens.Navy900);
        }

        /// <summary>
        /// Field-input text style. One shared style is reused for every call; only the
        /// font size changes between calls.
        /// </summary>
        static GUIStyle fieldStyle;
        /// <summary>
        /// While both loads fail, the font stays null and loading is retried on every call.
        /// </summary>
        static Font fieldFont;
        /// <summary>
        /// Every property is set again on each call because the one style is shared, so a caller
        /// must use the result before another call changes its size. Null backgrounds mean only the
        /// ivory text is drawn.
        /// </summary>
        public static GUIStyle FieldStyle(int size)
        {
            if (!fieldFont)
            {
                fieldFont = Resources.Load<Font>("JalsafenArt/Unified/Barlow-Medium");
                if (!fieldFont) fieldFont = Resources.Load<Font>("JalsafenArt/PipSpeech10/Body");
            }
            if (fieldStyle == null)
                fieldStyle = new GUIStyle { padding = new RectOffset(), margin = new RectOffset(),
                    richText = false, clipping = TextClipping.Clip, wordWrap = false,
                    alignment = TextAnchor.MiddleLeft };
            fieldStyle.font = fieldFont;
            fieldStyle.fontSize = size;
            fieldStyle.fontStyle = FontStyle.Normal;
            fieldStyle.normal.textColor = fieldStyle.focused.textColor =
                fieldStyle.active.textColor = fieldStyle.hover.textColor = UxTokens.Ivory;
            fieldStyle.normal.background = fieldStyle.hover.background =
                fieldStyle.active.background = fieldStyle.focused.background = null;
            return fieldStyle;
        }

        // --- Width-constrained copy ----------------------------------------------
        // Keep the box geometry exact: first try a single line at up to two steps below the
        // requested size, then wrap at word boundaries down to the floor size within the line
        // cap, and only then force-fit. Results are memoised in a capped cache keyed by text,
        // width, size, floor, line cap and weight.

        struct FitKey : System.IEquatable<FitKey>
        {
            /// <summary>
            /// Width holds the box width in quarter units, so 100.1 and 100.2 map to 400 and 401
            /// and get separate entries.
            /// </summary>
            public string Text;
            public int Width, Size, Floor, Lines;
            public bool Bold;
            public bool Equals(FitKey o) => string.Equals(Text, o.Text, System.StringComparison.Ordinal)
                && Width == o.Width && Size == o.Size && Floor == o.Floor && Lines == o.Lines && Bold == o.Bold;
            public override bool Equals(object obj) => obj is FitKey k && Equals(k);
            public override int GetHashCode() => (((((Text?.GetHashCode() ?? 0) * 31 + Width) * 31 + Size) * 31 + Floor) * 31 + Lines) * 2 + (Bold ? 1 : 0);
        }
        /// <summary>
        /// Raw holds the chosen lines after Loc.Raw, Size the font size used, and Fits is false
        /// when the forced fallback was needed.
        /// </summary>
        sealed class Fit { public string[] Raw; public int Size; public bool Fits; }
        static readonly Dictionary<FitKey, Fit> fits = new Dictionary<FitKey, Fit>();

        static Fit Get(string rendered, float width, int size, int floor, int maxLines, bool bold)
        {
            rendered = rendered ?? "";
            // The clamped floor and line cap go into the key, so calls that clamp to the same
            // values share one entry.
            floor = Mathf.Min(floor, size); maxLines = Mathf.Max(1, maxLines);
            var key = new FitKey { Text = rendered, Width = Mathf.RoundToInt(width * 4), Size = size, Floor = floor, Lines = maxLines, Bold = bold };
            if (fits.TryGetValue(key, out var cached)) return cached;
            var result = new Fit();
            string[] raw = null;
            // Single-line pass: for size 16 with floor 13 it tries 16, 15 and 14 on one line.
            for (int s = size; s >= Mathf.Max(floor, size - 2) && raw == null; s--)
                if (UxFont.Width(rendered, s, bold) <= width) { raw = new[] { rendered }; result.Size = s; }
            // Wrap pass, only when more than one line is allowed: it starts again at the full
            // size, so two lines at 16 are chosen before one line at 13.
            for (int s = size; s >= floor && raw == null && maxLines > 1; s--)
            {
                raw = Break(rendered, width, s, bold, maxLines);
                if (raw != null) result.Size = s;
            }
            result.Fits = raw != null;
            if (raw == null)
            {
                // Forced lines use the floor size and may be cut by FitString.
                raw = Forced(rendered, width, floor, bold, maxLines);
                result.Size = floor;
            }
            result.Raw = new string[raw.Length];
            // Loc.Raw runs on each line after measuring, so widths are measured on the unprocessed
            // text.
            for (int i = 0; i < raw.Length; i++) result.Raw[i] = Loc.Raw(raw[i]);
            // Once more than 384 entries exist, the whole cache is cleared before the new result
            // is stored.
            if (fits.Count > 384) fits.Clear();
            fits[key] = result;
            return result;
        }

        /// <summary>
        /// Greedy word wrap; returns null when any single word is wider than the box or when the
        /// text needs more than maxLines lines.
        /// </summary>
        static string[] Break(string rendered, float width, int size, bool bold, int maxLines)
        {
            var words = rendered.Split(' ');
            var lines = new List<string>(maxLines);
            string current = null;
            foreach (var word in words)
            {
                // Empty pieces from repeated spaces are skipped, so runs of spaces collapse to
                // one.
                if (word.Length == 0) continue;
                string candidate = current == null ? word : current + " " + word;
                if (UxFont.Width(candidate, size, bold) <= width) { current = candidate; continue; }
                if (current == null) return null;
                lines.Add(current); current = word;
                // Reaching the cap after starting a new line means this word would need one line
                // too many.
                if (lines.Count >= maxLines || UxFont.Width(current, size, bold) > width) return null;
            }
            if (current != null) lines.Add(current);
            return lines.Count <= maxLines ? lines.ToArray() : null;
        }

        // A deterministic, bounded pathological-word fallback: preserve as many translated
        // words as possible, break only an over-cap word to make room for the final tail.
        static string[] Forced(string rendered, float width, int size, bool bold, int maxLines)
        {
            // The first maxLines - 1 lines are filled greedily, and an over-wide word is cut by
            // FitString onto a line of its own. All remaining words are joined onto the last line,
            // which FitString cuts to the width.
            var words = rendered.Split(' ');
            var lines = new List<string>(maxLines);
            int i = 0;
            while (lines.Count < maxLines - 1 && i < words.Length)
            {
                string line = words[i++];
                if (UxFont.Width(line, size, bold) > width)
                {
                    lines.Add(UxFont.FitString(line, width, size, bold));
                    continue;
                }
                while (i < words.Length && UxFont.Width(line + " " + words[i], size, bold) <= width)
                    line += " " + words[i++];
                lines.Add(line);
            }
            if (i < words.Length) lines.Add(UxFont.FitString(string.Join(" ", words, i, words.Length - i), width, size, bold));
            if (lines.Count == 0) lines.Add("");
            return lines.ToArray();
        }

        /// <summary>
        /// Line pitch is at least 1.2 times the size, rounded up, e.g. size 15 gives at least 18.
        /// </summary>
        public static float Pitch(int size, bool bold = false) =>
            Mathf.Ceil(Mathf.Max(UxFont.LineHeight(size, bold), size * 1.2f));

        /// <summary>
        /// Uses the same cached fit and pitch as Lines, so it returns the height that Lines would
        /// draw for the same arguments.
        /// </summary>
        public static float Measure(string rendered, float width, int size, int maxLines, bool bold = false, int floor = 13)
        {
            var fit = Get(rendered, width, size, floor, maxLines, bold);
            return Pitch(fit.Size, bold) * fit.Raw.Length;
        }

        public static float Lines(Rect r, string rendered, int size, Color color, TextAnchor align, int maxLines, bool bold = false, int floor = 13)
        {
            var fit = Get(rendered, r.width, size, floor, maxLines, bold);
            float pitch = Pitch(fit.Size, bold), height = pitch * fit.Raw.Length;
            // The block is placed at the top, bottom or middle of r by the anchor's vertical part,
            // and the returned height may exceed r.
            float y = align == TextAnchor.UpperLeft || align == TextAnchor.UpperCenter || align == TextAnchor.UpperRight
                ? r.y : align == TextAnchor.LowerLeft || align == TextAnchor.LowerCenter || align == TextAnchor.LowerRight
                ? r.yMax - height : r.center.y - height / 2;
            TextAnchor horizontal = align == TextAnchor.UpperLeft || align == TextAnchor.MiddleLeft || align == TextAnchor.LowerLeft
                ? TextAnchor.MiddleLeft : align == TextAnchor.UpperRight || align == TextAnchor.MiddleRight || align == TextAnchor.LowerRight
                ? TextAnchor.MiddleRight : TextAnchor.MiddleCenter;
            for (int i = 0; i < fit.Raw.Length; i++)
                UxFont.Text(new Rect(r.x, y + i * pitch, r.width, pitch), fit.Raw[i], fit.Size, color, horizontal, bold, fit.Size);
            return height;
        }

        /// <summary>
        /// A null translation becomes an empty string before fitting.
        /// </summary>
        public static float Text(Rect r, string english, int size, Color color, TextAnchor align, int maxLines, bool bold = false, int floor = 13) =>
            Lines(r, Loc.T(english) ?? "", size, color, align, maxLines, bold, floor);
    }
}
