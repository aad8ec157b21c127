using UnityEngine;

namespace Jalsafen
{
    // The atoms of "Desk 3", the settings sheet: a quieter two-column layout than the Art
    // dialog, with tabs, a VIP tag, key caps, a field well, wrapped notes and a live pill.
    public static class UxDesk3Parts
    {
        // A texel that never falls below `minPhys` physical pixels at the current UI scale.
        public static float Texel(float css, float minPhys) { return Mathf.Max(css, minPhys / UxFont.Scale); }
        /// <summary>
        /// Tints by the current GUI.color alpha, for a draw that takes its colour as given.
        /// </summary>
        public static Color Faded(Color c) { c.a *= GUI.color.a; return c; }

        // A gem followed by its title, laid out as a group (centred on its own mass when the
        // anchor is MiddleCenter). Returns the x where the title's own width ends, so the caller
        // can lay its next badge out from there.
        public static float GemTitle(Rect row, string title, float px, TextAnchor align, float gemTexel)
        {
            Vector2 g = UxDraw.PixelsSize("gem", gemTexel);
            // Clamped to the room left after the gem and its 8 gap, and never negative.
            float wordW = Mathf.Min(UxVipDeskParts.DisplayWidth(title, px), Mathf.Max(0f, row.width - g.x - 8f));
            float gx = align == TextAnchor.MiddleCenter ? row.center.x - (g.x + 8f + wordW) / 2f : row.x;
            UxDraw.Pixels(gx, Mathf.Round(row.center.y - g.y / 2f), "gem", gemTexel);
            float wx = gx + g.x + 8f;
            // The label rect may extend to the row end past wordW, but the return value uses wordW
            // alone.
            UxVipDeskParts.Display(new Rect(wx, row.y, Mathf.Max(wordW, row.xMax - wx), row.height),
                title, px, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            return wx + wordW;
        }

        // A settings tab; the disabled state draws its own faded plate and label.
        public static void Tab(Rect r, string label, bool selected, UxDraw.State state, float px)
        {
            if (state != UxDraw.State.Disabled) { UxVipDeskParts.Tab(r, label, selected, state, px); return; }
            r = UxDraw.Snap(r);
            float h = UxDraw.Hair;
            UxDraw.Chamfer(r, UxTokens.Navy900, h * 2f);
            UxDraw.ChamferOutline(r, UxTokens.Navy700, h);
            UxVipDeskParts.Display(new Rect(r.x + 10f, r.y + 2f, r.width - 20f, r.height - 6f),
                label, px, UxTokens.Muted, TextAnchor.MiddleCenter, false);
        }

        // The VIP tag: a chamfered gold plate with its own navy label at the host's top corner.
        // The reserve is the tag's width, so a column's min-fit width can count it like a row.
        public static float VipTagReserve()
        {
            float px = UxVipDeskParts.DisplayPx(1.25f);
            // Must match the width computed in VipTag, or the reserved column space drifts from
            // the drawn tag.
            return Mathf.Ceil(UxFont.DisplayWidth("VIP", px) + 10f);
        }

        public static void VipTag(Rect host)
        {
            float px = UxVipDeskParts.DisplayPx(1.25f);
            float w = Mathf.Ceil(UxFont.DisplayWidth("VIP", px) + 10f);   // padX 5
            float h = Mathf.Ceil(UxFont.DisplayHeight(px) + 6f);          // padY 3
            // Overhangs the host's right edge by 4 and straddles its top edge.
            Rect tag = UxDraw.Snap(new Rect(host.xMax - w + 4f, host.y - h / 2f - 1f, w, h));
            UxDraw.Chamfer(tag, UxTokens.Gold, UxDraw.Hair);
            UxDraw.ChamferOutline(tag, UxTokens.GoldInk, UxDraw.Hair);
            UxFont.Display(tag, "VIP", px, Faded(UxTokens.Navy900), TextAnchor.MiddleCenter, false, px);
        }

        // The key cell. While capturing, the plate pulses between gold-lo and gold-hi with the
        // caller's `pulse`; at rest it is the shared navy plate.
        public static void KeyCap(Rect r, string label, bool capturing, UxDraw.State state, float px, float pulse)
        {
            r = UxDraw.Snap(r);
            if (capturing)
            {
                // A pulse of 0 to 1 lerps the fill 35 to 70 percent toward gold ink and the rim
                // from gold-lo to gold-hi.
                UxDraw.Plate(r, Color.Lerp(UxTokens.Navy800, UxTokens.GoldInk, 0.35f + 0.35f * pulse),
                    UxTokens.GoldLo, UxTokens.Navy900, Color.Lerp(UxTokens.GoldLo, UxTokens.GoldHi, pulse));
                UxVipDeskParts.Display(new Rect(r.x + 6f, r.y, r.width - 12f, r.height), label, px,
                    UxTokens.GoldHi, TextAnchor.MiddleCenter, true);
                return;
            }
            UxInventoryParts.NavyPlate(r, state, false);
            float off = state == UxDraw.State.Pressed ? UxDraw.Hair : 0f;
            UxVipDeskParts.Display(new Rect(r.x + 6f, r.y + off, r.width - 12f, r.height), label, px,
                UxTokens.Ivory, TextAnchor.MiddleCenter, true);
        }
        public static float KeyCapWidth(string label, float px, float min)
        {
            // Adds 24 of padding to the label width and never returns less than min.
            return Mathf.Max(min, Mathf.Ceil(UxVipDeskParts.DisplayWidth(label, px) + 24f));
        }

        // A chamfered field well: a violet double-weight rim while focused, steel-hi on hover,
        // steel at rest.
        public static void FieldWell(Rect r, bool focused, bool hover)
        {
            r = UxDraw.Snap(r);
            float h = UxDraw.Hair;
            UxDraw.Chamfer(r, UxTokens.Navy900, h * 2f);
            UxDraw.ChamferOutline(r, focused ? UxTokens.Violet500 : hover ? UxTokens.SteelHi : UxTokens.Steel,
                         focused ? h * 2f : h);
        }

        // A wrapped description block, centred vertically in `r`. The font shrinks one step at a
        // time (never below 13) while the text would be cut, then wraps to the width. Returns the
        // font size it was drawn at.
        public static int Note(Rect r, string text, int size, Color color, TextAnchor align, int maxLines)
        {
            string s = Loc.T(text) ?? "";
            int f = size;
            UxSettingsParts.Wrapped w = UxSettingsParts.Wrap(s, r.width, f, false, maxLines);
            // Shrinks one size at a time while the text is cut, stopping at 13, where it may still
            // be cut.
            while (w.Cut && f > 13) { f--; w = UxSettingsParts.Wrap(s, r.width, f, false, maxLines); }
            float lh = Mathf.Ceil(UxFont.LineHeight(f, false));
            // Centres the wrapped block, e.g. 3 lines at 18 high put the top 27 above the centre.
            float y0 = Mathf.Round(r.center.y - w.Lines.Length * lh / 2f);
            UxSettingsParts.Lines(r, y0, w.Lines, f, color, align, false, lh);
            return f;
        }

        // ---- Live pill
        public static float PillWidth(string label)
        {
            return Mathf.Ceil(UxVipDeskParts.DisplayWidth(label, 1.50f) + 28f);
        }

        // Chamfered with a dark rim and a status dot; the caller toggles `dotOn` to blink it.
        public static void Pill(Rect r, string label, bool live, bool dotOn)
        {
            r = UxDraw.Snap(r);
            float h = UxDraw.Hair;
            UxDraw.Chamfer(r, live ? UxTokens.Danger : UxTokens.Disabled, h * 2f);
            UxDraw.ChamferOutline(r, live ? UxTokens.DangerInk : UxTokens.DisabledInk, h);
            float dot = UxDraw.Texel(5f);
            UxDraw.Fill(new Rect(r.x + 8f, r.center.y - dot / 2f, dot, dot),
                live ? dotOn ? UxTokens.Ivory : UxTokens.DangerHi : UxTokens.Muted);
            UxVipDeskParts.Display(new Rect(r.x + 18f, r.y, r.width - 22f, r.height), label, 1.50f,
                live ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleLeft, live);
        }

        // A hairline from x0 to x1 with one lead dot at its left end, for a caller laying its
        // own rows out by hand.
        public static void LeadRule(float x0, float x1, float y, float dotTexel)
        {
            // Spans under 12 are skipped: the rule starts 6 in, past the lead dot.
            if (x1 - x0 < 12f) return;
            UxDraw.HLine(x0 + 6f, x1, y, UxTokens.Steel);
            UxDraw.PixelsCentered(new Vector2(x0 + 2f, y), "dot", dotTexel);
        }
    }
}
