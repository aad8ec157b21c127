using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Small drawing parts shared by the panels: pixel-matrix marks baked to textures, the bordered number
    // badge, the square status dot, tiles, wells, coin price labels, odds rows, steppers and two-line tabs
    // and buttons.
    public static class UxPanelsParts
    {
        // Ink - ivory #f0e8d8, navy #0d1b2e - for the char-matrices below.
        static readonly Dictionary<char, Color32> Ink = new Dictionary<char, Color32>
        {
            { 'I', Art.Hex("f0e8d8") }, { 'o', Art.Hex("0d1b2e") },
        };

        // The Discord mark as a 14x9 char-matrix.
        static readonly Dictionary<string, string[]> Maps = new Dictionary<string, string[]>
        {
            { "discord", new[]
            {
                "..II......II..",
                ".IIIIIIIIIIII.",
                "IIIIIIIIIIIIII",
                "IIIIIIIIIIIIII",
                "III..IIII..III",
                "III..IIII..III",
                "IIIIIIIIIIIIII",
                ".IIII....IIII.",
                "..II......II..",
            } },
        };

        static readonly Dictionary<string, Texture2D> baked = new Dictionary<string, Texture2D>();

        /// <summary>
        /// This runs before scene load, even when domain reload is off, so textures from an earlier
        /// play session are destroyed rather than reused or leaked.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            // The check skips entries whose texture was already destroyed.
            foreach (Texture2D t in baked.Values) if (t) Object.Destroy(t);
            baked.Clear();
        }

        static Texture2D Get(string id)
        {
            Texture2D t;
            // A cached texture that Unity has already destroyed compares false, so it is rebuilt,
            // not returned.
            if (baked.TryGetValue(id, out t) && t) return t;
            // Unknown ids return null, and every caller checks for that before drawing. The width
            // comes from the first row, so all rows of a matrix must be the same length.
            string[] rows; if (!Maps.TryGetValue(id, out rows)) return null;
            int w = rows[0].Length, h = rows.Length;
            Color32[] px = new Color32[w * h];
            for (int r = 0; r < h; r++)
                for (int x = 0; x < w; x++)
                {
                    // Any char outside Ink, such as '.', is skipped and keeps the default Color32,
                    // which is fully transparent.
                    Color32 ink; if (!Ink.TryGetValue(rows[r][x], out ink)) continue;
                    // Texture rows run bottom-up, so matrix row 0 (the top) lands in the last
                    // texture row; for the 9-row mark, row 0 fills pixels 8*14 to 8*14+13.
                    px[(h - 1 - r) * w + x] = ink;
                }
            // Point filtering and clamping keep each texel a hard-edged square with no bleed at
            // the borders. HideAndDontSave keeps the texture alive across scene loads until
            // ResetState destroys it.
            t = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
            { name = "UxPanels " + id, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            // Passing true for makeNoLongerReadable frees the CPU copy after upload. The pixels
            // cannot be read back, and the cache cannot be rewritten in place.
            t.SetPixels32(px); t.Apply(false, true);
            baked[id] = t; return t;
        }

        // Draw size of the matrix in GUI points - content the caller lays out around.
        public static Vector2 Size(string id, float texel)
        {
            string[] rows; if (!Maps.TryGetValue(id, out rows)) return Vector2.zero;
            // Texel rounding goes through the same helper as the draws, so the measured size
            // matches what is drawn.
            float t = UxDraw.Texel(texel);
            return new Vector2(rows[0].Length * t, rows.Length * t);
        }

        // Pixel-exact nearest blit in screen space: the texel size rounds in screen pixels so every texel
        // lands whole.
        public static void PixelsAt(Vector2 c, string id, float texel)
        {
            // Only Repaint draws, so the layout and input passes of the same frame cost nothing.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Texture2D tex = Get(id); if (!tex) return;
            Matrix4x4 prev = GUI.matrix; float s = UxFont.Scale;
            // The texel is rounded in screen pixels, not GUI points. For example, texel 2 at scale
            // 1.25 gives 3 px, never 2.5, and the minimum is 1 px.
            float t = Mathf.Max(1f, Mathf.Round(texel * s));
            // The centre is taken to screen space through the current matrix first, because the
            // draw below runs under the identity matrix.
            Vector3 g = prev.MultiplyPoint3x4(new Vector3(c.x, c.y, 0));
            Color col = GUI.color;
            // The tint is reset to white so the baked colours show as they are, keeping only the
            // caller's alpha for fades.
            GUI.matrix = Matrix4x4.identity; GUI.color = new Color(1, 1, 1, col.a);
            try
            {
                // The top-left corner is rounded to whole pixels so no texel straddles a pixel
                // boundary.
                GUI.DrawTexture(new Rect(Mathf.Round(g.x - tex.width * t / 2f), Mathf.Round(g.y - tex.height * t / 2f),
                                         tex.width * t, tex.height * t), tex);
            }
            finally { GUI.matrix = prev; GUI.color = col; }
        }

        // The colour with the current GUI alpha applied.
        public static Color Faded(Color c) { c.a *= GUI.color.a; return c; }

        // The display face, as the VIP desk draws it.
        public static float Display(Rect r, string text, float px, Color color, TextAnchor align = TextAnchor.MiddleCenter, bool shadow = true)
        { return UxVipDeskParts.Display(r, text, px, color, align, shadow); }

        public static float DisplayWidth(string text, float px)
        { return UxVipDeskParts.DisplayWidth(text, px); }

        // A wrapped paragraph of up to `maxLines` lines; the line alignment maps to its upper-row anchor.
        public static float Para(Rect r, string text, int size, Color color, TextAnchor lineAlign, int maxLines, bool bold = false)
        {
            // Empty or null text draws nothing and takes no height.
            if (string.IsNullOrEmpty(text)) return 0f;
            // Wrap anchors to the upper row, so the middle and upper alignments fold onto their
            // upper variant, and any other anchor becomes UpperLeft.
            TextAnchor h = lineAlign == TextAnchor.MiddleCenter || lineAlign == TextAnchor.UpperCenter ? TextAnchor.UpperCenter
                         : lineAlign == TextAnchor.MiddleRight  || lineAlign == TextAnchor.UpperRight  ? TextAnchor.UpperRight : TextAnchor.UpperLeft;
            float end;
            return UxVipDeskParts.Wrap(r, text, size, color, h, out end, maxLines, bold, 13);
        }

        // The same wrap measured only: the block's height, so a panel can place what sits around it first.
        public static float ParaHeight(float width, string text, int size, int maxLines, bool bold = false)
        {
            // This guard must match the one in Para so that measuring and drawing agree on empty
            // text.
            if (string.IsNullOrEmpty(text)) return 0f;
            return UxVipDeskParts.WrapHeight(width, text, size, maxLines, bold, 13);
        }

        // A number on navy inside a gold border, in bold ivory.
        public static void NumberBadge(Rect r, string number)
        {
            r = UxDraw.Snap(r);
            float s = UxDraw.Hair;
            UxDraw.Chamfer(r, UxTokens.Navy900, s * 2);                              // navy fill, 2px chamfer
            UxDraw.ChamferOutline(r, UxTokens.Gold, s);                              // 1px gold border
            // The number scales to 58% of the badge height, never below 13. A 30-point badge gives
            // 17.
            UxFont.Text(r, Loc.Raw(number), Mathf.Max(13, Mathf.RoundToInt(r.height * 0.58f)),
                        UxTokens.Ivory, TextAnchor.MiddleCenter, true);
        }

        // A square dot centred on `c`, whose colour is the state.
        public static void Dot(Vector2 c, float side, Color color)
        {
            float t = UxDraw.Texel(side);
            UxDraw.Fill(new Rect(c.x - t / 2f, c.y - t / 2f, t, t), color);
        }

        // A status line: a StepIcon badge when `chain`, otherwise a 6px dot, then the text. Returns the text's left edge.
        public static float Status(Rect r, string text, Color color, int size, bool chain, bool bold = true)
        {
            float lx;
            if (chain)
            {
                // The badge is capped by the row height, so a small row shrinks it rather than
                // overflowing.
                float t = Mathf.Min(r.height, size + 7);
                StreamEntryArt01.StepIcon(UxDraw.Snap(new Rect(r.x, r.center.y - t / 2f, t, t)), 0);
                // The returned x is relative here; Status adds r.x when it returns.
                lx = t + 8f;
            }
            else { Dot(new Vector2(r.x + 4f, r.center.y), 6f, color); lx = 16f; }
            UxFont.Text(Rect.MinMaxRect(r.x + lx, r.y, r.xMax, r.yMax), text, size, color, TextAnchor.MiddleLeft, bold, 13);
            return r.x + lx;
        }

        // A navy tile. `selected` takes the selected fill, a SteelHi rule and violet corners; `marked` wins the
        // border with a 2px violet 500 rule in every state; `locked` holds the darkest fill.
        public static void Tile(Rect r, bool selected, UxDraw.State st, bool locked, bool marked)
        {
            r = UxDraw.Snap(r);
            float g = UxDraw.Hair;
            // Locked wins over selected, and selected wins over the pointer states. Hover shares
            // the selected fill.
            Color fill = locked ? UxTokens.Navy900 : selected ? UxTokens.Selected
                       : st == UxDraw.State.Pressed ? UxTokens.Navy700 : st == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy800;
            // The marked stroke takes precedence over selected, hover and locked, and it is drawn
            // twice as thick.
            Color stroke = marked ? UxTokens.Violet500 : selected || st == UxDraw.State.Hover ? UxTokens.SteelHi : locked ? UxTokens.Navy700 : UxTokens.Steel;
            UxDraw.Chamfer(r, fill, g * 2);                                          // 2px chamfer
            UxDraw.ChamferOutline(r, stroke, marked ? g * 2 : g);
            if (selected) UxPetsParts.Corners(r, UxTokens.Violet300,
                Mathf.Round(Mathf.Min(r.width, r.height) * 0.22f), UxDraw.Texel(2f), UxDraw.Texel(3f));
        }

        // Coin + running total in one plain chip.
        public static float GoldWidth(string rawValue, int size, float coinTexel)
        {
            Vector2 cs = UxDraw.PixelsSize("coin", coinTexel);
            // This must mirror Gold's layout: a 10-point inset, the coin, an 8-point gap, the bold
            // value, and 12 points of trailing room. The result is rounded up so the text is not
            // clipped.
            return Mathf.Ceil(10f + cs.x + 8f + UxFont.Width(rawValue, size, true) + 12f);
        }

        public static void Gold(Rect r, string rawValue, int size, float coinTexel, Color ink)
        {
            r = UxDraw.Snap(r);
            UxVipDeskParts.Chip(r, false);
            Vector2 cs = UxDraw.PixelsSize("coin", coinTexel);
            UxDraw.PixelsCentered(new Vector2(r.x + 10f + cs.x / 2f, r.center.y), "coin", coinTexel);
            UxFont.Text(Rect.MinMaxRect(r.x + 10f + cs.x + 8f, r.y, r.xMax - 8f, r.yMax), Loc.Raw(rawValue), size, ink, TextAnchor.MiddleLeft, true);
        }

        // A price - coin then value. `centre` centres the coin+price pair in the rect; otherwise it sits at
        // the rect's left edge.
        public static void Price(Rect r, string rawValue, int size, float coinTexel, Color ink, bool centre)
        {
            Vector2 cs = UxDraw.PixelsSize("coin", coinTexel);
            // The value's width is capped to the space left after the coin and its 6-point gap, so
            // a long value cannot push a centred pair past the left edge.
            float num = Mathf.Min(UxFont.Width(rawValue, size, true), r.width - cs.x - 6f);
            float tw = cs.x + 6f + num;
            float lx = centre ? Mathf.Round(r.center.x - tw / 2f) : r.x;
            UxDraw.PixelsCentered(new Vector2(lx + cs.x / 2f, r.center.y), "coin", coinTexel);
            UxFont.Text(Rect.MinMaxRect(lx + cs.x + 6f, r.y, r.xMax, r.yMax), Loc.Raw(rawValue), size, ink, TextAnchor.MiddleLeft, true);
        }

        // An odds row: a dot in `mark` before the name in ivory, the bold value at the row's right,
        // and a steel rule beneath when `rule`.
        public static void OddsRow(Rect r, Color mark, string name, string rawChance, int size, bool rule)
        {
            // An 8-point dot centred 6 points in spans x+2 to x+10, leaving room before the name
            // at x+18.
            Dot(new Vector2(r.x + 6f, r.center.y), 8f, mark);
            // The value column is sized to its text plus 2 points; the name is then cut 8 points
            // short of it.
            float cw = Mathf.Ceil(UxFont.Width(rawChance, size, true)) + 2f;
            UxFont.Text(Rect.MinMaxRect(r.x + 18f, r.y, r.xMax - cw - 8f, r.yMax), name, size, UxTokens.Ivory, TextAnchor.MiddleLeft);
            UxFont.Text(new Rect(r.xMax - cw, r.y, cw, r.height), Loc.Raw(rawChance), size, UxTokens.Ivory, TextAnchor.MiddleRight, true);
            if (rule) UxDraw.HLine(r.x, r.xMax, r.yMax, UxTokens.Steel);
        }

        // A well: navy fill, 2px chamfer, a steel border - violet 500 when `lit`.
        public static void Well(Rect r, bool lit)
        {
            r = UxDraw.Snap(r);
            float g = UxDraw.Hair;
            UxDraw.Chamfer(r, UxTokens.Navy900, g * 2);                              // 2px chamfer
            UxDraw.ChamferOutline(r, lit ? UxTokens.Violet500 : UxTokens.Steel, g);
        }

        // A 1px horizontal rule.
        public static void Rule(float x0, float x1, float y)
        { UxVipDeskParts.Rule(x0, x1, y, 1f); }

        // Prev arrow, caption above a value centred between the arrows, next arrow, in a well. The arrow
        // cells are square, as high as the well.
        public static void CaptionStepper(Rect r, string caption, string rawValue, UxDraw.State prevSt, UxDraw.State nextSt,
                                          out Rect prev, out Rect next)
        {
            r = UxDraw.Snap(r);
            Well(r, false);
            // Both arrow cells are square, with the well's height as their side. On a well
            // narrower than twice its height, they overlap.
            prev = UxDraw.Snap(new Rect(r.x, r.y, r.height, r.height));
            next = UxDraw.Snap(new Rect(r.xMax - r.height, r.y, r.height, r.height));
            UxSettingsParts.PageArrow(prev, false, prevSt);
            UxSettingsParts.PageArrow(next, true, nextSt);
            Caption(Rect.MinMaxRect(prev.xMax + 4f, r.y + 2f, next.x - 4f, r.yMax - 2f), caption, rawValue, UxTokens.Ivory);
        }

        // A secondary button holding a caption over a value in `valueInk` (muted when disabled).
        public static void CaptionButton(Rect r, string caption, string rawValue, Color valueInk, UxDraw.State st)
        {
            r = UxDraw.Snap(r);
            UxDraw.Button(r, "", UxDraw.Kind.Secondary, st, 1.5f);
            // A pressed button shifts its content down a hairline to follow the pressed face.
            Caption(new Rect(r.x + 6f, r.y + 2f + (st == UxDraw.State.Pressed ? UxDraw.Hair : 0f), r.width - 12f, r.height - 4f),
                    caption, rawValue, st == UxDraw.State.Disabled ? UxTokens.Muted : valueInk);
        }

        // A tab with a display label over a small sub-caption; the sub-caption is violet 300 when selected.
        public static void TwoLineTab(Rect r, string label, string sub, bool selected, UxDraw.State st, float labelPx)
        {
            // The tab draws its frame with an empty label; the two lines are laid out over it
            // afterwards.
            UxVipDeskParts.Tab(r, "", selected, st, labelPx);
            r = UxDraw.Snap(r);
            // A selected tab does not sink when pressed.
            float press = st == UxDraw.State.Pressed && !selected ? UxDraw.Hair : 0f;
            float labelH = UxFont.DisplayHeight(UxVipDeskParts.DisplayPx(labelPx));
            const float gap = 4f;
            float subH = 15f;
            // Four points are taken off the height before centring, so the pair sits in the tab
            // above its bottom 4 points. TwoLineButton centres over the full height.
            float y0 = Mathf.Round(r.y + (r.height - 4f - (labelH + gap + subH)) / 2f) + press;
            Display(new Rect(r.x + 8f, y0, r.width - 16f, labelH), label, labelPx, UxTokens.Ivory, TextAnchor.MiddleCenter);
            UxFont.Text(new Rect(r.x + 8f, y0 + labelH + gap, r.width - 16f, subH), sub, 13,
                        selected ? UxTokens.Violet300 : UxTokens.Muted, TextAnchor.MiddleCenter);
        }

        // A secondary button with a display label over a small muted detail. `labelPx` the label size.
        public static void TwoLineButton(Rect r, string label, string sub, UxDraw.State st, float labelPx)
        {
            r = UxDraw.Snap(r);
            UxDraw.Button(r, "", UxDraw.Kind.Secondary, st, labelPx);
            float press = st == UxDraw.State.Pressed ? UxDraw.Hair : 0f;
            float labelH = UxFont.DisplayHeight(UxVipDeskParts.DisplayPx(labelPx));
            const float gap = 4f;
            float subH = 15f;
            float y0 = Mathf.Round(r.y + (r.height - (labelH + gap + subH)) / 2f) + press;
            bool off = st == UxDraw.State.Disabled;
            // Disabled buttons drop the label shadow as well as muting its colour.
            Display(new Rect(r.x + 8f, y0, r.width - 16f, labelH), label, labelPx, off ? UxTokens.Muted : UxTokens.Ivory, TextAnchor.MiddleCenter, !off);
            UxFont.Text(new Rect(r.x + 8f, y0 + labelH + gap, r.width - 16f, subH), sub, 13,
                        UxTokens.Muted, TextAnchor.MiddleCenter);
        }

        static void Caption(Rect r, string caption, string rawValue, Color valueInk)
        {
            // The caption gets the upper half, anchored to its bottom; the value gets the lower
            // half, anchored to its top, so the two meet at the middle.
            float hh = Mathf.Round(r.height / 2f);
            UxFont.Text(new Rect(r.x, r.y, r.width, hh), caption, 13, UxTokens.Muted, TextAnchor.LowerCenter);
            UxFont.Text(new Rect(r.x, r.y + hh, r.width, r.height - hh), Loc.Raw(rawValue), 13, valueInk, TextAnchor.UpperCenter, true);
        }
    }
}
