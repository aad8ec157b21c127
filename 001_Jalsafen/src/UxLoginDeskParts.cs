/*
 * Draws the login desk's controls in immediate-mode GUI on top of UxDraw, UxFont and Loc: a shared
 * text-field style and its plate, buttons that pick the first label that fits, the back chrome,
 * underlined links, chips and a price line. Every drawing method lays out with the same pattern:
 * snap or measure, then centre the group (icon, arrow or price plus its words) as one unit inside
 * the given rect, and shift it down one hairline when pressed. The style, font and scratch arrays
 * are static and reused across calls, and ResetState clears the cached style and font.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Login desk controls: text field style and well, buttons, back chrome, links, chips and prices.</summary>
    public static class UxLoginDeskParts
    {
        /// <summary>
        /// One GUIStyle instance is handed to every caller, and each FieldStyle call overwrites its
        /// font, size and colours, so a caller that keeps the style sees the size from the most
        /// recent call.
        /// </summary>
        static GUIStyle field;
        static Font fieldFont;

        /// <summary>
        /// One-element scratch array for the single-label Button overload, so that overload
        /// allocates nothing; its slot is overwritten on every call.
        /// </summary>
        static readonly string[] one = new string[1];
        /// <summary>
        /// Grows to the largest `labels` array seen and never shrinks; slots past the current label
        /// count are left as they were and are not read, because the count comes from
        /// `labels.Length`.
        /// </summary>
        static string[] rawScratch = new string[2];

        const float BackGap = 10f;
        const float BackMargin = 8f;

        /// <summary>
        /// Clears the cached style and font at subsystem registration, so a new play session builds
        /// them again instead of keeping objects from the previous one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            field = null;
            fieldFont = null;
        }

        /// <summary>The shared text field style: no backgrounds, no padding, clipped single line, ivory ink in every state.</summary>
        public static GUIStyle FieldStyle(int size)
        {
            // Unity's object truth test also treats a destroyed font as missing, so an unloaded
            // font is loaded again; the second path is tried only when the first finds nothing.
            if (!fieldFont)
            {
                fieldFont = Resources.Load<Font>("JalsafenArt/Unified/Barlow-Medium");
                if (!fieldFont) fieldFont = Resources.Load<Font>("JalsafenArt/PipSpeech10/Body");
            }
            if (field == null)
            {
                field = new GUIStyle
                {
                    padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(),
                    richText = false, clipping = TextClipping.Clip, wordWrap = false,
                    alignment = TextAnchor.MiddleLeft
                };
                // Backgrounds are cleared in all eight states so the field draws only text, with
                // FieldWell supplying the plate.
                foreach (var st in new[] { field.normal, field.hover, field.active, field.focused, field.onNormal, field.onHover, field.onActive, field.onFocused })
                    st.background = null;
            }
            // Font, size and colour are applied again on every call because the style is shared; a
            // size of 0 or below becomes 1.
            field.font = fieldFont;
            field.fontSize = Mathf.Max(1, size);
            field.fontStyle = FontStyle.Normal;
            var ink = UxTokens.Ivory;
            field.normal.textColor = field.hover.textColor = field.active.textColor = field.focused.textColor
                = field.onNormal.textColor = field.onHover.textColor = field.onActive.textColor = field.onFocused.textColor = ink;
            return field;
        }

        /// <summary>The field plate: Navy900 (Navy800 when disabled) with a hairline outline, doubled in violet on focus.</summary>
        public static void FieldWell(Rect r, bool focused, UxDraw.State st)
        {
            r = UxDraw.Snap(r);
            float h = UxDraw.Hair;
            // A disabled field gets the Navy800 fill; every other state gets Navy900.
            UxDraw.Chamfer(r, st == UxDraw.State.Disabled ? UxTokens.Navy800 : UxTokens.Navy900, h * 2f);
            // Focus takes precedence: a focused field is violet even while hovered or disabled;
            // otherwise hover and press share SteelHi.
            var c = focused ? UxTokens.Violet500 : st == UxDraw.State.Hover || st == UxDraw.State.Pressed ? UxTokens.SteelHi :
                    st == UxDraw.State.Disabled ? UxTokens.DisabledInk : UxTokens.Steel;
            UxDraw.ChamferOutline(r, c, h);
            // The focus ring is doubled by a second outline inset by one hairline on every side.
            if (focused) UxDraw.ChamferOutline(new Rect(r.x + h, r.y + h, r.width - h * 2f, r.height - h * 2f), UxTokens.Violet500, h);
        }

        /// <summary>A button whose label is the first of `labels` that fits; if none fits, the last is shrunk and trimmed.
        /// `iconWidth` reserves a slot left of the words, handed back in `iconSlot`. `raw` marks labels that are not looked up.</summary>
        public static void Button(Rect visual, string[] labels, UxDraw.Kind kind, UxDraw.State state, float labelPx, float iconWidth, out Rect iconSlot, bool raw = false)
        {
            // The base button is drawn with an empty label so only its plate comes from UxDraw;
            // the words and icon slot are laid out here.
            UxDraw.Button(visual, "", kind, state, labelPx);
            var ink = kind == UxDraw.Kind.Premium ? UxTokens.Navy900 : UxTokens.Ivory;
            if (state == UxDraw.State.Disabled) ink = UxTokens.Muted;
            bool housed = kind != UxDraw.Kind.Premium && state != UxDraw.State.Disabled;
            // The content box is inset 10 on each side and 2 top and bottom; e.g. a 120-wide
            // button leaves 100.
            var core = new Rect(visual.x + 10f, visual.y + 2f, visual.width - 20f, visual.height - 4f);
            if (state == UxDraw.State.Pressed) core.y += UxDraw.Hair;
            float gap = iconWidth > 0f ? 8 : 0;
            // Width left for words after the icon and its 8-unit gap: with 100 of core and a
            // 16-wide icon, 100 − 16 − 8 = 76.
            float wWord = Mathf.Max(0f, core.width - iconWidth - gap);
            var src = labels;
            // For raw labels each entry goes through Loc.Raw into the scratch array, and measuring
            // and drawing then use that copy.
            if (raw)
            {
                if (rawScratch.Length < labels.Length) rawScratch = new string[labels.Length];
                for (int i = 0; i < labels.Length; i++) rawScratch[i] = Loc.Raw(labels[i]);
                src = rawScratch;
            }
            int n = labels.Length;
            // Smallest size FirstDisplayFit may shrink to; e.g. with a UxFont.Scale of 2 this is
            // 1.
            float floorPx = 2f / UxFont.Scale;
            // A negative result means no label fits, and layout falls through to the fallback
            // branch.
            int pick = UxGateParts.FirstDisplayFit(src, n, wWord, Mathf.Max(labelPx, floorPx), floorPx, out float fontPx);
            string shown = null;
            int fitSize = 13;
            float textW;
            if (pick >= 0)
                textW = UxFont.DisplayWidth(src[pick], fontPx);
            else
            {
                // Fallback: the last label is run through Loc.T, sized by FitSize called with 16
                // and 13, and trimmed by FitString to the word width.
                var cand = Loc.T(src[n - 1]) ?? "";
                fitSize = UxFont.FitSize(cand, wWord, 16, 13, true);
                shown = UxFont.FitString(cand, wWord, fitSize, true);
                textW = Mathf.Min(wWord, UxFont.Width(shown, fitSize, true));
            }
            // The icon, gap and words are centred together: core centre 60, icon 16, gap 8, words
            // 40 gives x0 = 60 − 32 = 28, icon 28–44, words from 52.
            float x0 = core.center.x - (iconWidth + gap + textW) / 2f;
            iconSlot = new Rect(x0, core.y, iconWidth, core.height);
            // Two extra units of width keep the last glyph from being clipped; the width never
            // falls below 1.
            var label = new Rect(x0 + iconWidth + gap, core.y, Mathf.Max(textW + 2f, 1f), core.height);
            if (shown != null)
                UxFont.Text(label, Loc.Raw(shown), fitSize, ink, TextAnchor.MiddleLeft, true, 13);
            else
                UxGateParts.Display(label, src[pick], fontPx, ink, TextAnchor.MiddleLeft, housed, fontPx);
        }

        /// <summary>
        /// Single-label form: no icon slot, and the label travels through the shared `one` array.
        /// </summary>
        public static void Button(Rect visual, string label, UxDraw.Kind kind, UxDraw.State state, float labelPx, bool raw = false)
        {
            one[0] = label;
            Button(visual, one, kind, state, labelPx, 0f, out _, raw);
        }

        /// <summary>The width the back chrome needs for `label`.</summary>
        public static float BackWidth(string label, float px, float arrowTexel) =>
            Mathf.Ceil(18f + UxDraw.PixelsSize("back", arrowTexel).x + BackGap + UxVipDeskParts.DisplayWidth(label, px) + 20f);

        /// <summary>The back chrome: the back mark plus its word, centred on the band as one unit; the press drops it one hairline.</summary>
        public static void Back(Rect r, string label, UxDraw.State st, float px, float arrowTexel)
        {
            // Snapped first so the plate and the centring below use whole-pixel edges.
            r = UxDraw.Snap(r);
            bool lit = st == UxDraw.State.Hover || st == UxDraw.State.Pressed;
            UxDraw.Plate(r, st == UxDraw.State.Pressed ? UxTokens.Navy700 : lit ? UxTokens.Selected : UxTokens.Navy900,
                lit ? UxTokens.SteelHi : UxTokens.Navy700, UxTokens.Navy900, lit ? UxTokens.SteelHi : UxTokens.Steel);
            var arrow = UxDraw.PixelsSize("back", arrowTexel);
            float textWidth = UxVipDeskParts.DisplayWidth(label, px);
            // The arrow, the 10-unit gap and the words are measured as one group and centred on
            // the plate.
            float total = arrow.x + BackGap + textWidth;
            float press = st == UxDraw.State.Pressed ? UxDraw.Hair : 0f;
            // Rounded to whole units so the arrow glyph lands on the pixel grid; a press adds one
            // hairline downwards.
            float ox = Mathf.Round(r.center.x - total / 2f), oy = Mathf.Round(r.center.y - arrow.y / 2f + press);
            UxDraw.Pixels(ox, oy, "back", arrowTexel);
            // The words run from after the arrow to 8 units short of the plate's right edge, so
            // long labels stop before the border.
            UxVipDeskParts.Display(new Rect(ox + arrow.x + BackGap, r.y + press, r.xMax - BackMargin - (ox + arrow.x + BackGap), r.height), label, px, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
        }

        /// <summary>An underlined text link centred in `r`; returns the drawn words' rect.</summary>
        public static Rect Link(Rect r, string label, int size, UxDraw.State st)
        {
            // Layout comes from LinkWords, so the rect drawn here matches the one the public
            // LinkWords overload returns for the same input.
            var words = LinkWords(r, label, size, out string shown, out int used, out _);
            var ink = st == UxDraw.State.Disabled ? UxTokens.Muted :
                      st == UxDraw.State.Hover || st == UxDraw.State.Pressed ? UxTokens.Violet300 : UxTokens.Ivory;
            // The press offset is applied to `words` itself, so the returned rect includes the
            // one-hairline drop.
            if (st == UxDraw.State.Pressed) words.y += UxDraw.Hair;
            // The text rect is widened by 3 on each side so centred glyph edges are not clipped;
            // the underline below keeps the unwidened width.
            UxFont.Text(new Rect(words.x - 3f, words.y, words.width + 6f, words.height), Loc.Raw(shown), used, ink, TextAnchor.MiddleCenter, false, used);
            UxDraw.Fill(new Rect(words.x, words.yMax - UxDraw.Hair, words.width, UxDraw.Hair), ink);
            return words;
        }

        /// <summary>
        /// Same rect without drawing, for callers that need the link's extent.
        /// </summary>
        public static Rect LinkWords(Rect r, string label, int size) => LinkWords(r, label, size, out _, out _, out _);

        static Rect LinkWords(Rect r, string label, int size, out string shown, out int used, out float lineH)
        {
            var text = Loc.T(label) ?? "";
            // The label is fitted between `size` and 13 and trimmed to `r.width`; the rect is its
            // measured width rounded up plus 1, capped at `r.width`, and centred.
            used = UxFont.FitSize(text, r.width, size, 13, false);
            shown = UxFont.FitString(text, r.width, used, false);
            float w = Mathf.Min(r.width, Mathf.Ceil(UxFont.Width(shown, used, false)) + 1f);
            lineH = Mathf.Ceil(UxFont.LineHeight(used, false));
            return UxDraw.Snap(new Rect(r.center.x - w / 2f, r.center.y - lineH / 2f, w, lineH));
        }

        public static void Chip(Rect r)
        {
            r = UxDraw.Snap(r);
            UxDraw.Chamfer(r, UxTokens.Navy900, UxDraw.Hair * 2f);
            UxDraw.ChamferOutline(r, UxTokens.Steel, UxDraw.Hair);
        }

        /// <summary>A gold price with an optional muted note beside it, centred as one unit; the note is dropped when less than 40
        /// units remain for it. Returns false when there is no price.</summary>
        public static bool Price(Rect r, string price, string note, int priceSize, int noteSize)
        {
            // A null or empty price draws nothing and returns false.
            if (string.IsNullOrEmpty(price)) return false;
            var noteText = string.IsNullOrEmpty(note) ? "" : Loc.T(note) ?? "";
            // The price is fitted to the whole width first; the note only gets what is left after
            // the price and a 12-unit gap.
            int pricePx = UxFont.FitSize(price, r.width, priceSize, 13, true);
            float priceW = UxFont.Width(price, pricePx, true);
            float gap = noteText.Length > 0 ? 12 : 0;
            float room = r.width - priceW - gap;
            // E.g. width 200 and price width 170 leave 200 − 170 − 12 = 18, below 40, so the note
            // and its gap are dropped.
            if (noteText.Length > 0 && room < 40f)
            {
                noteText = "";
                gap = 0f;
                room = r.width - priceW;
            }
            int notePx = noteText.Length > 0 ? UxFont.FitSize(noteText, room, noteSize, 13, false) : noteSize;
            if (noteText.Length > 0) noteText = UxFont.FitString(noteText, room, notePx, false);
            float noteW = noteText.Length > 0 ? UxFont.Width(noteText, notePx, false) : 0f;
            // The group is capped at the rect's width and its left edge rounded before the price
            // and note are placed in order.
            float total = Mathf.Min(r.width, priceW + gap + noteW);
            float x0 = Mathf.Round(r.center.x - total / 2f);
            UxFont.Text(new Rect(x0, r.y, Mathf.Min(priceW + 1f, r.width), r.height), Loc.Raw(price), pricePx, UxTokens.Gold, TextAnchor.MiddleLeft, true, pricePx);
            if (noteText.Length > 0)
                UxFont.Text(new Rect(x0 + priceW + gap, r.y, noteW + 1f, r.height), Loc.Raw(noteText), notePx, UxTokens.Muted, TextAnchor.MiddleLeft, false, notePx);
            return true;
        }
    }
}
