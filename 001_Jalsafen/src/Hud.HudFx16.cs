/*
 * Paints the pixel-art notice cards and the event banner in immediate-mode GUI. DrawNotices16
 * peeks the notice queue and measures the entry through NoticeMeasure16, which caches styles,
 * wrapped lines and card height in fields. It then searches downward for a slot that fits, ticks
 * the queue and lays out a Card16 with Layout16. Each card is painted back to front: CardBack16
 * (plate, glow, ring, back particles, emblem), then the text, then CardFront16 (front particles
 * and shine). DrawEventBanner16 reuses the same card path for a centred banner, while Meter16 and
 * Segments16 are standalone bar painters animated by Clock16.
 */
using UnityEngine;

namespace Jalsafen
{
    // Pixel-art polish for the text notices: a framed card with an emblem well,
    // a one-shot shine, and drifting particles (rising pixels behind the emblem,
    // soft sparkles in front of it for some emblem families).
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Snaps the rect to whole k-pixel cells, at least 8 cells each way, so every later offset
        /// lands on the cell grid. Example: width 301 with k 3 gives 100 cells and a width of 300.
        /// It also sizes the emblem well and works out where the text starts.
        /// </summary>
        Card16 Layout16(Rect r, string glyph, int region, Color accent, int style,
            float t, float alpha, float d, int k)
        {
            var c = new Card16 { glyph = glyph, region = region, accent = accent,
                emblemAccent = accent, style = style, t = t, alpha = alpha, reveal = 1f, k = k };
            int pw = Mathf.Max(8, Mathf.FloorToInt(r.width / k));
            int ph = Mathf.Max(8, Mathf.FloorToInt(r.height / k));
            c.r = new Rect(Mathf.Round(r.x), Mathf.Round(r.y), pw * k, ph * k);
            // Touch cards of style 2 use the tracker margin and emblem sizes instead of the
            // regular ones.
            bool pad = TouchControls.Active && style == 2;
            float marg = pad ? TrackerMargin22(d) : Margin16(d);
            // A plate exists when there is a glyph or a region index. Without one the emblem is 0,
            // the well has no width and text starts 14*d from the left edge.
            bool plate = !string.IsNullOrEmpty(glyph) || region >= 0;
            c.emblem = plate
                ? Mathf.Min(pad ? TrackerEmblem22(d) : EmblemSize19(d, k), Mathf.Floor(c.r.height - 2f * marg))
                : 0f;
            // Well width in cells. Example: emblem 48, margin 8, k 3 gives 64/3, which rounds up
            // to 22 cells (66 px).
            c.wellL = plate ? Mathf.CeilToInt((c.emblem + 2f * marg) / k) : 0;
            c.well = new Rect(c.r.x + 2 * k, c.r.y, c.wellL * k, c.r.height);
            // Text begins 5 cells past the well end plus a 6*d gap. NoticeMeasure16 and
            // DrawEventBanner16 repeat this formula, so change all three together.
            c.textX = plate ? c.r.x + (c.wellL + 5) * k + Mathf.Round(6f * d) : c.r.x + Mathf.Round(14f * d);
            // Rects are recorded only during Repaint, so layout passes in the same frame don't add
            // duplicates. The list is capped at 8.
            if (TouchControls.Active && Event.current != null && Event.current.type == EventType.Repaint
                && mobileNoticeRects19.Count < 8)
            {
                mobileNoticeRects19.Add(c.r);
                if (noticeReserved10.Count < VipGlyphPitch07) noticeReserved10.Add(c.r);
            }
            return c;
        }

        /// <summary>
        /// Buckets glyphs into particle families. Family 1 gets dense rising pixels, 2 gets a coin
        /// fountain plus front sparkles, 3 gets sparkles, and anything else falls to 4. Region
        /// crests are forced to 4 by Particles16.
        /// </summary>
        static int Family16(string glyph)
        {
            switch (glyph)
            {
                case "n_rift": case "n_exec": case "n_sealed": case "n_portal": return 1;
                case "n_goblin": case "n_coins": return 2;
                case "n_rare": case "n_level": return 3;
                default: return 4;
            }
        }

        // Background card: framed plate with an emblem well, rising particles
        // behind the artwork and one eased burst.
        void CardBack16(Card16 c)
        {
            // Draws only on Repaint and skips cards that are practically invisible.
            if (Event.current.type != EventType.Repaint || c.alpha <= 0.003f) return;
            int pw = Mathf.RoundToInt(c.r.width / c.k), ph = Mathf.RoundToInt(c.r.height / c.k);
            // In the kit path UxGhNoticePlate draws the plate, so no plate texture is built.
            bool kit = UxNoticeKit || UxOvDeskNotice;
            var plate = kit ? null : Plate16(pw, ph, c.accent, c.style, c.wellL);
            if (kit) UxGhNoticePlate(c.r, c.well, c.alpha, c.reveal);
            else if (c.reveal >= 0.999f) Draw16(c.r, plate, new Color(1, 1, 1, c.alpha));
            else if (c.reveal > 0f)
            {
                // Mid-open: the plate wipes open from the left.
                float rw = Mathf.Max(c.k, Mathf.Round(c.r.width * c.reveal / c.k) * c.k);
                // Tint goes through GUI.color, which is restored right after so later draws are
                // not affected.
                var o = GUI.color; GUI.color = new Color(1, 1, 1, c.alpha);
                // The texture coordinates use the same fraction as the visible width, so the plate
                // is cropped rather than squashed. Example: reveal 0.5 on a 300 px card with k 3
                // shows 150 px and u from 0 to 0.5, never less than one cell.
                GUI.DrawTextureWithTexCoords(new Rect(c.r.x, c.r.y, rw, c.r.height), plate,
                    new Rect(0f, 0f, rw / c.r.width, 1f));
                GUI.color = o;
            }
            // Without an emblem there is no glow, ring, particles or artwork.
            if (c.emblem <= 0f) return;
            Vector2 ctr = c.well.center;
            // The glow spans 1.5 times the well width, and its alpha pulses between 0.20 and 0.40.
            // It fades in with the reveal and is full once reveal reaches 1/3.
            float gs = c.well.width * 1.5f;
            float gp = 0.30f + 0.10f * Mathf.Sin(c.t * 2.6f);
            Draw16(new Rect(ctr.x - gs / 2f, ctr.y - gs / 2f, gs, gs),
                Radial16, A16(c.emblemAccent, gp * c.alpha * Mathf.Clamp01(c.reveal * 3f)));
            // A ring bursts out during the first 0.6 s, growing from 0.7 to 2.2 times the emblem
            // size. Example: at t 0.3, p is 0.5, the size is 1.45× and alpha is 0.9·0.5^1.6 ≈
            // 0.30.
            if (c.t < 0.6f)
            {
                float p = c.t / 0.6f;
                float rs = Mathf.Round(c.emblem * (0.7f + 1.5f * p));
                Draw16(new Rect(Mathf.Round(ctr.x - rs / 2f), Mathf.Round(ctr.y - rs / 2f), rs, rs),
                    Ring16, A16(Color.Lerp(c.emblemAccent, Color.white, 0.35f),
                        Mathf.Pow(1f - p, 1.6f) * 0.9f * c.alpha));
            }
            // Back particles are drawn before the emblem so they sit behind it.
            Particles16(c, false);
            // The emblem zooms from 0.4 to full size over NpcPromptDotStep seconds, eased by
            // Back16.
            float zm = c.t < NpcPromptDotStep ? Mathf.Lerp(0.4f, 1f, Back16(c.t / NpcPromptDotStep)) : 1f;
            float isz = Mathf.Round(c.emblem * zm);
            // After 0.8 s the emblem bobs. The sine times 1.4 rounds to -1, 0 or 1, so it moves in
            // whole cells.
            float bob = c.t > 0.8f ? Mathf.Round(Mathf.Sin((c.t - 0.8f) * 2.3f) * 1.4f) * c.k : 0f;
            var er = new Rect(Mathf.Round(ctr.x - isz / 2f), Mathf.Round(ctr.y - isz / 2f + bob), isz, isz);
            if (c.region >= 0)
                RegionArtwork.DrawCrest(er, (MapId)c.region, new Color(1, 1, 1, c.alpha));
            else
            {
                Draw16(er, Emblem16(c.glyph, c.emblemAccent, false), new Color(1, 1, 1, c.alpha));
                // A flash variant of the emblem is laid on top and fades from 0.85 to 0 over the
                // first 0.24 s.
                if (c.t < 0.24f)
                    Draw16(er, Emblem16(c.glyph, c.emblemAccent, true),
                        new Color(1, 1, 1, (1f - c.t / 0.24f) * 0.85f * c.alpha));
            }
        }

        // Foreground: the front particles and the one-shot shine, repeating when
        // a period is given.
        void CardFront16(Card16 c, float period)
        {
            // Like CardBack16, this draws only on Repaint and only for cards that are not
            // practically invisible.
            if (Event.current.type != EventType.Repaint || c.alpha <= 0.003f) return;
            Particles16(c, true);
            // A period of 0 plays the shine once, and a positive period repeats it.
            float t = period > 0f ? Mathf.Repeat(c.t, period) : c.t;
            // The shine runs only from 0.30 s to 1.05 s of its cycle.
            if (t < 0.30f || t > 1.05f) return;
            float bw = Mathf.Round(c.r.height * 0.9f);
            // The band, 0.9 times the card height wide, sweeps from fully off the left edge to
            // past the right edge over 0.75 s with smoothing.
            float sx = -bw + (c.r.width + bw) * Smooth16((t - 0.30f) / 0.75f);
            // The clip makes coordinates card-local, which is why the band's y is 0, and cuts the
            // band off at the card edges.
            GUI.BeginClip(c.r);
            Draw16(new Rect(Mathf.Round(sx), 0f, bw, c.r.height), Shine16, new Color(1, 1, 1, 0.20f * c.alpha * c.reveal));
            GUI.EndClip();
        }

        void Particles16(Card16 c, bool front)
        {
            if (c.emblem <= 0f) return;
            // Region crests always use family 4, whatever glyph is set.
            int fam = c.region >= 0 ? 4 : Family16(c.glyph);
            Vector2 ctr = c.well.center;
            float R = c.emblem, k = c.k, t = c.t;
            Color br = Color.Lerp(c.emblemAccent, Color.white, 0.6f);
            if (!front)
            {
                // Coin fountain of eight coins, each starting 0.05 s after the last from 0.1 s.
                // Each coin re-launches every 2.6 s and is visible for only the first second of
                // its cycle.
                if (fam == 2)
                {
                    var gold = new Color(1f, 0.78f, 0.25f);
                    var pale = new Color(1f, 0.97f, 0.80f);
                    var walnut = new Color(0.62f, 0.38f, NpcPromptOutTime);
                    for (int i = 0; i < 8; i++)
                    {
                        float start = 0.1f + i * 0.05f;
                        if (t < start) continue;
                        float lt = Mathf.Repeat(t - start, 2.6f);
                        if (lt > 1f) continue;
                        float x = (Hash16(i, 4) * 2f - 0.45f) * 80f * k;
                        float up = (90f + 70f * Hash16(i, 5)) * k;
                        float g = 300f * k;
                        float px = Mathf.Round(ctr.x + x * lt);
                        // Ballistic path: an upward launch speed and a downward pull of 300·k.
                        // Example with k 1 and up 90: at lt 0.3 the coin is 27 − 13.5 = 13.5 px
                        // above its start.
                        float py = Mathf.Round(ctr.y - R * 0.1f - up * lt + 0.5f * g * lt * lt);
                        // Coins fade out over the last 0.3 of their one-second flight.
                        float a = (lt > 0.7f ? 1f - (lt - 0.7f) / 0.3f : 1f) * c.alpha;
                        float sz = (i % 3 == 0 ? 2 : 3) * k;
                        Fill16(new Rect(px, py, sz, sz), A16(gold, a));
                        Fill16(new Rect(px, py, k, k), A16(pale, a));
                        // Each coin is 2 or 3 cells with a pale top-left cell and a walnut
                        // bottom-right cell, which shades it.
                        Fill16(new Rect(px + sz - k, py + sz - k, k, k), A16(walnut, a));
                    }
                    // The return means the coin family gets no rising pixels.
                    return;
                }
                // Family 1 gets 10 brighter pixels with a peak alpha of 0.9. Other families get 5
                // pixels at 0.55.
                int count = fam == 1 ? 10 : 5;
                float peakA = fam == 1 ? 0.9f : 0.55f;
                for (int i = 0; i < count; i++)
                {
                    float speed = UxHdZoom + 0.7f * Hash16(i, 1);
                    // u is each pixel's loop phase in [0,1). The loop takes speed seconds, and the
                    // start is offset per index by Hash16.
                    float u = Mathf.Repeat((t + Hash16(i, 2) * speed) / speed, 1f);
                    float x = ctr.x + (Hash16(i, 3) - 0.5f) * R * 1.15f + Mathf.Sin(u * 6.3f + i) * 1.5f * k;
                    // Over one loop a pixel rises from 0.42R below the centre to 0.78R above it,
                    // wobbling sideways by a sine of 1.5 cells.
                    float y = ctr.y + R * 0.42f - u * R * 1.2f;
                    float sz = (i % 3 == 0 ? 2 : 1) * k;
                    Fill16(new Rect(Mathf.Round(x), Mathf.Round(y), sz, sz),
                        A16(i % 2 == 0 ? br : c.emblemAccent, Mathf.Sin(u * Mathf.PI) * peakA * c.alpha));
                }
            }
            else if (fam == 2 || fam == 3)
            {
                // Five front sparkles twinkle on a sine with period UxHdZoom. They show only while
                // the sine is above 0.2, with alpha rising as the square of the excess.
                for (int i = 0; i < 5; i++)
                {
                    float ph = Mathf.Sin((t / UxHdZoom + Hash16(i, 6)) * Mathf.PI * 2f);
                    if (ph <= 0.2f) continue;
                    float a = Mathf.Pow((ph - 0.2f) / 0.8f, 2f) * c.alpha;
                    float ang = Hash16(i, 7) * 6.283f;
                    float rr = R * (0.5f + NpcFadeInTime * Hash16(i, 8));
                    float px = Mathf.Round(ctr.x + Mathf.Cos(ang) * rr);
                    // Sparkles sit on an ellipse around the emblem, squashed to 0.8 vertically.
                    float py = Mathf.Round(ctr.y + Mathf.Sin(ang) * rr * 0.8f);
                    // Each sparkle is a plus of two 3-cell bars with a white centre cell.
                    Fill16(new Rect(px - k, py, 3f * k, k), A16(br, a * 0.8f));
                    Fill16(new Rect(px, py - k, k, 3f * k), A16(br, a * 0.8f));
                    Fill16(new Rect(px, py, k, k), A16(Color.white, a));
                }
            }
        }

        static void Meter16(Rect r, float value, Color color, float d)
        {
            // Snaps the rect to whole pixels and keeps the height at least 2.
            r = new Rect(Mathf.Round(r.x), Mathf.Round(r.y), Mathf.Round(r.width), Mathf.Max(2f, Mathf.Round(r.height)));
            Fill16(r, new Color(0.07f, 0.06f, NpcPromptOutTime, 0.95f));
            Fill16(new Rect(r.x, r.yMax - 1f, r.width, 1f), new Color(1, 1, 1, 0.06f));
            float fillW = Mathf.Round(r.width * Mathf.Clamp01(value));
            // An empty or nearly empty fill draws only the dark track and the bottom highlight.
            if (fillW < 1f) return;
            // The fill body is the colour pulled 25% toward deep violet. The top 40% is a lighter
            // band and the leading edge is a near-white strip about d wide.
            Fill16(new Rect(r.x, r.y, fillW, r.height), Color.Lerp(color, new Color(0.1f, 0.08f, 0.2f), 0.25f));
            Fill16(new Rect(r.x, r.y, fillW, Mathf.Max(1f, Mathf.Round(r.height * 0.4f))),
                Color.Lerp(color, Color.white, 0.3f));
            Fill16(new Rect(r.x + fillW - Mathf.Max(1f, Mathf.Round(d)), r.y, Mathf.Max(1f, Mathf.Round(d)), r.height),
                Color.Lerp(color, Color.white, 0.7f));
            // A glint travels across the fill, looping about every 2.2 s (1/0.45). It starts 6*d
            // before the left edge and is drawn only while wholly inside the fill.
            float cx = Mathf.Repeat(Clock16 * 0.45f, 1f) * (fillW + UxSdSep * d) - 6f * d;
            float cs = Mathf.Round(4f * d);
            if (cx > 0f && cx + cs < fillW)
                Fill16(new Rect(r.x + Mathf.Round(cx), r.y, cs, r.height), new Color(1, 1, 1, 0.35f));
        }

        // Segment strip: n small bars, the number already earned lit.
        static void Segments16(Rect r, int n, int lit, Color color, float d)
        {
            float gap = Mathf.Max(2f, Mathf.Round(3f * d));
            // Segment width is floored from the width left after the gaps. Example: width 100, n
            // 5, gap 3 gives (100 − 12)/5 = 17.6, floored to 17.
            float sw = Mathf.Floor((r.width - gap * (n - 1)) / n);
            for (int i = 0; i < n; i++)
            {
                var s = new Rect(Mathf.Round(r.x + i * (sw + gap)), Mathf.Round(r.y), sw, Mathf.Max(2f, Mathf.Round(r.height)));
                // The last lit segment pulses its alpha between 0.5 and 1. Unlit segments show
                // only the dark track.
                float f = i == lit - 1 ? 0.75f + 0.25f * Mathf.Sin(Clock16 * 5f) : 1f;
                Fill16(s, new Color(0.07f, 0.06f, NpcPromptOutTime, 0.95f));
                if (i < lit)
                {
                    Fill16(s, A16(Color.Lerp(color, new Color(0.1f, 0.08f, 0.2f), 0.25f), f));
                    Fill16(new Rect(s.x, s.y, s.width, Mathf.Max(1f, Mathf.Round(s.height * 0.4f))),
                        A16(Color.Lerp(color, Color.white, 0.35f), f));
                }
            }
        }

        // Artwork and card style per notice of the queue.
        static void NoticeKind16(HudNoticeQueue10<Notice10>.Entry e,
            out string glyph, out int region, out int style)
        {
            // Checks run in order and the first match wins; the glyph defaults to the gem. A
            // "region:" key with a negative payload region falls through to the title checks.
            // Titles are matched as stored in the payload, not as translated.
            string k = e.key ?? "", title = e.payload.title ?? "";
            glyph = "n_gem"; region = -1; style = 0;
            if (k.StartsWith("zone:")) { glyph = "n_zone"; return; }
            if (k.StartsWith("region:") && e.payload.region >= 0)
            { glyph = null; region = e.payload.region; style = 1; return; }
            if (e.group == "level" || title.StartsWith("LEVEL ")) { glyph = "n_level"; style = 1; return; }
            if (title.StartsWith("RENOWN")) { glyph = "n_level"; return; }
            if (title == "CONTRACT COMPLETE") { glyph = "n_scroll"; return; }
            if (title.Contains("STREAK")) { glyph = "n_coins"; return; }
            if (title == "NEW REGION OPEN") glyph = "n_zone";
        }

        void NoticeMeasure16(Notice10 item, float width, float d, bool touch) {
            bool kit = touch ? UxNoticeKit : UxOvDeskNotice;
            // Cache check: if item, width, density, locale version and kit path are all unchanged,
            // the fields from the last measure stay in use. DrawNotices16 reads those fields right
            // after calling.
            if (item == noticeMeasured16 && noticeMeasuredWidth16 == width
                && noticeMeasuredD16 == d && noticeMeasuredLocale16 == Loc.Version
                && noticeMeasuredKit16 == kit) return;
            noticeMeasured16 = item; noticeMeasuredWidth16 = width; noticeMeasuredD16 = d;
            noticeMeasuredLocale16 = Loc.Version; noticeMeasuredKit16 = kit;
            int k = EmblemK16(d, touch);
            float margin = Margin16(d);
            float plate = EmblemSize19(d, k);
            noticeTitleStyle16 = Style16(touch
                ? Mathf.Max(13, Mathf.RoundToInt(UxDeskReadPx * d))
                : Mathf.RoundToInt(19f * d), true);
            noticeBodyStyle16 = Style16(touch
                ? Mathf.Max(12, Mathf.RoundToInt(UxSdSep * d))
                : Mathf.RoundToInt(17f * d), false);
            // The text width available inside the card repeats Layout16's textX offset. It also
            // subtracts the right margin and 2 cells of padding.
            float available = width - ((Mathf.Ceil((plate + 2f * margin) / k) + 5f) * k
                + Mathf.Round(6f * d)) - margin - 2 * k;
            noticeTitle16 = touch ? NoticeLiteral20(Loc.T(item.title))
                : ChatText09.Clean(Loc.T(item.title), 160);
            // Touch uses a fixed pixel title size. On desktop, TitlePx16 can return 0, which
            // switches the title to wrapped label lines.
            noticePx16 = touch ? NoticeTitlePx20(d)
                : TitlePx16(noticeTitle16, Mathf.Max(2, Mathf.CeilToInt(16f * d / 7f)),
                    Mathf.Max(2, Mathf.CeilToInt(13f * d / 7f)), available);
            // In the desktop pixel-title path the title lines are null, and heights then count a
            // single row.
            noticeTitleLines16 = touch ? NoticePixelWrap20(noticeTitle16, noticePx16, available)
                : noticePx16 > 0 ? null : ChatText09.Wrap(noticeTitle16, noticeTitleStyle16, available, 0);
            noticeSubLines16 = kit ? UxNoticeWrap(Loc.T(item.sub), UxNoticeBodySize(d), available)
                : touch ? NoticeWrap20(Loc.T(item.sub), noticeBodyStyle16, available)
                : ChatText09.Wrap(ChatText09.Clean(Loc.T(item.sub), 1024), noticeBodyStyle16, available, 0);
            // Pixel titles take 9 rows per pixel size, or UxNoticeTitleRows in the kit path. This
            // must match the titleH worked out in DrawNotices16.
            float titleHeight = noticePx16 > 0
                ? (kit ? UxNoticeTitleRows : 9) * noticePx16 * (touch ? noticeTitleLines16.lines.Length : 1)
                : noticeTitleLines16.lines.Length * LineHeight16(noticeTitleStyle16);
            float bodyHeight = noticeSubLines16.lines.Length == 0 ? 0f
                : Mathf.Round(4f * d) + noticeSubLines16.lines.Length
                    * (kit ? UxNoticeBodyLine(UxNoticeBodySize(d)) : LineHeight16(noticeBodyStyle16));
            float inset = 2f * margin + 2 * k;
            // On screens at most 320 px tall the inset shrinks by 4 px but stays at least 4.
            if (touch && SafeFrame.Frame.height <= 320f) inset = Mathf.Max(4f, inset - 4f);
            // The height is at least the plate plus margins and is rounded up to whole cells.
            // Example: 70 px with k 3 becomes 72.
            noticeHeight16 = Mathf.Ceil(Mathf.Max(plate + 2f * margin, titleHeight + bodyHeight + inset) / k) * k;
        }

        void DrawNotices16(Player p) {
            // While notices are covered the queue still ticks, with fits false, and nothing is
            // drawn.
            if (NoticeCovered10) { notices10.Tick(Time.unscaledTime, false); return; }
            HudNoticeQueue10<Notice10>.Entry head = notices10.Peek();
            if (head == null) { notices10.Tick(Time.unscaledTime, false); return; }
            Rect frame = SafeFrame.Frame;
            bool touch = TouchControls.Active;
            // On desktop the density is taken from the GUI matrix x scale, never below 1. The
            // matrix is later reset to identity, so this d carries the scale.
            float d = touch ? NoticeDensity19 : Mathf.Max(1f, Mathf.Abs(GUI.matrix.m00));
            NoticeStyles10(d);
            NoticeObstacles10();
            // The free lane runs from the region HUD to the minimap. It is pushed right past the
            // protected and onboarding rects when they are shown.
            float left = frame.x + regionHudRect.xMax * regionHudScale + 8f * d;
            float right = frame.x + regionHudMinimapRectPixels.xMin - 8f * d;
            if (noticeProtect10.height > 0f) left = Mathf.Max(left, noticeProtect10.xMax + 8f * d);
            if (regionHudOnboardingRectPixels.height > 0f)
                left = Mathf.Max(left, frame.x + regionHudOnboardingRectPixels.xMax + 8f * d);
            float available = right - left;
            float width = touch
                ? Mathf.Min(280f * d, Mathf.Min(frame.width > frame.height ? frame.width * 0.42f : frame.width - 24f * d,
                    frame.width - 24f * d))
                : Mathf.Min(UxDcDeskH * d, frame.width - 24f * d);
            float centeredX = frame.center.x - width / 2f;
            // If the lane is at least 280*d wide, the card is centred in the lane. Otherwise it is
            // centred on the whole frame.
            if (available >= 280f * d) {
                width = Mathf.Min(width, available);
                centeredX = left + (available - width) / 2f;
            }
            width = Mathf.Floor(width);
            NoticeMeasure16(head.payload, width, d, touch);
            // On touch, a notice taller than a quarter of the frame is widened to a reader width
            // and measured again, which shortens it.
            if (touch && noticeHeight16 > frame.height * 0.25f) {
                float reader = Mathf.Floor(Mathf.Min(400f * d, frame.width * 0.58f));
                if (reader > width) { width = reader; centeredX = frame.center.x - width / 2f;
                    NoticeMeasure16(head.payload, width, d, true); }
            }
            float height = noticeHeight16;
            Rect bounds = default;
            bool fits = false;
            // Tries up to 8 slots stacked downward, each one card height plus 8*d lower, and keeps
            // the first that fits.
            for (int tier = 0; tier < 8; tier++) {
                bounds = new Rect(Mathf.Round(centeredX), Mathf.Round(frame.y
                    + UxSdSep * d + tier * (height + 8f * d)), width, height);
                if (NoticeFits10(bounds, frame, 6f * d)) { fits = true; break; }
            }
            // Whether a slot fits goes into Tick, so the queue can react when no slot fits.
            notices10.Tick(Time.unscaledTime, fits);
            HudNoticeQueue10<Notice10>.Entry e = notices10.Current;
            if (!fits || e == null) return;
            // Tick can change the current entry away from the peeked head. That entry is measured
            // again at the head's position, and if it no longer fits the queue is suspended.
            if (!ReferenceEquals(head, e)) {
                NoticeMeasure16(e.payload, width, d, touch);
                bounds.height = noticeHeight16;
                if (!NoticeFits10(bounds, frame, 6f * d)) { notices10.Suspend(Time.unscaledTime); return; }
            }
            noticeBounds10 = bounds;
            noticeDrawnFrame10 = Time.frameCount;
            // One sound per notice, played at its moment of entry.
            if (!ReferenceEquals(e, noticeSounded10)) {
                noticeSounded10 = e; if (e.payload.sound != null) Sfx.Play(e.payload.sound, e.payload.volume, 0.08f);
            }
            float t = e.visible;
            // Alpha fades in over 0.08 s and out over the last 0.4 s. Example: duration 3 at t 2.8
            // gives 0.5.
            float a = Mathf.Min(Mathf.Clamp01(t / 0.08f), Mathf.Clamp01((e.duration - t) / 0.4f));
            NoticeKind16(e, out string glyph, out int region, out int style);
            var oldM = GUI.matrix; var oldC = GUI.color;
            try {
                // Identity matrix: the card is drawn in raw screen pixels so the cells stay crisp.
                GUI.matrix = Matrix4x4.identity; GUI.color = Color.white;
                var card = Layout16(bounds, glyph, region, e.payload.color, style, t, a, d, EmblemK16(d, touch));
                // The plate wipes open over 0.26 s.
                card.reveal = Ease16(t / 0.26f);
                CardBack16(card);
                // Text waits 0.08 s before fading in, and it slides left 10*d to rest between 0.05
                // s and 0.35 s.
                float ca = a * Mathf.Clamp01((t - 0.08f) / NpcFadeInTime);
                float slide = Mathf.Round((1f - Ease16((t - 0.05f) / 0.3f)) * 10f * d);
                float margin = Margin16(d);
                float tx = card.textX + slide;
                float wc = card.r.xMax - card.textX - margin - 2 * card.k;
                bool kit = noticeMeasuredKit16;
                int rows = kit ? UxNoticeTitleRows : 9;
                int bodyPx = kit ? UxNoticeBodySize(d) : 0;
                float titleH = noticePx16 > 0
                    ? rows * noticePx16 * (touch ? noticeTitleLines16.lines.Length : 1)
                    : noticeTitleLines16.lines.Length * LineHeight16(noticeTitleStyle16);
                float bodyLine = kit ? UxNoticeBodyLine(bodyPx) : LineHeight16(noticeBodyStyle16);
                float bodyH = noticeSubLines16.lines.Length == 0 ? 0f
                    : Mathf.Round(4f * d) + noticeSubLines16.lines.Length * bodyLine;
                // The title and body block is centred vertically in the card.
                float ty = Mathf.Round(card.r.y + (card.r.height - titleH - bodyH) / 2f);
                Color ci = Color.Lerp(e.payload.color, Color.white, 0.5f);
                if (noticePx16 > 0) {
                    if (touch) {
                        float yy = ty;
                        foreach (var ln in noticeTitleLines16.lines) {
                            if (kit) UxNoticeTitle(tx, yy, Loc.Raw(ln), noticePx16, A16(ci, ca));
                            else Pixel16(tx, yy, Loc.Raw(ln), noticePx16, A16(ci, ca));
                            yy += rows * noticePx16;
                        }
                    } else if (kit) UxNoticeTitle(tx, ty, Loc.Raw(noticeTitle16), noticePx16, A16(ci, ca));
                    else Pixel16(tx, ty, noticeTitle16, noticePx16, A16(ci, ca));
                } else {
                    foreach (var ln in noticeTitleLines16.lines) {
                        Label16(new Rect(tx, ty, wc, LineHeight16(noticeTitleStyle16)), ln,
                            noticeTitleStyle16, A16(ci, ca));
                        ty += LineHeight16(noticeTitleStyle16);
                    }
                }
                // Pixel titles don't advance ty while drawing, so their height is added here. The
                // label path already advanced it.
                if (noticePx16 > 0) ty += titleH;
                ty += Mathf.Round(4f * d);
                foreach (var ln in noticeSubLines16.lines) {
                    if (kit) UxNoticeBody(new Rect(tx, ty, wc, bodyLine), ln, bodyPx, A16(UxTokens.Ivory, ca));
                    else Label16(new Rect(tx, ty, wc, bodyLine), ln,
                        noticeBodyStyle16, new Color(0.94f, 0.91f, 0.97f, ca));
                    ty += bodyLine;
                }
                CardFront16(card, 0f);
            } finally { GUI.matrix = oldM; GUI.color = oldC; }
        }

        bool DrawEventBanner16() {
            // Returns false, drawing nothing, when there is no banner glyph or touch is active.
            // Once a banner glyph is set it returns true even after 4 s or without a title, and
            // then draws nothing.
            if (bannerGlyph16 == null || TouchControls.Active) return false;
            if (bannerT > 4f || bannerTitle == null) return true;
            float t = bannerT; float ui = Mathf.Max(1f, this.ui);
            // Fades in over 0.06 s and fades out over 0.6 s after ToastLife.
            float alpha = Mathf.Clamp01(t / 0.06f) * (t > ToastLife ? Mathf.Clamp01(1f - (t - ToastLife) / 0.6f) : 1f);
            // Cell size scales with ui: ui 1 gives k 2, and ui 1.4 gives floor(3.05), which is 3.
            // The plate is a fixed 48 cells.
            int k = Mathf.Max(1, Mathf.FloorToInt(2f * ui + 0.25f));
            float margin = Mathf.Round(8f * ui), plate = 48 * k;
            var titleStyle = Style16(Mathf.RoundToInt(20f * ui), false);
            var head = Style16(Mathf.RoundToInt(MobileTrackDivider * ui), true);
            string sub = ChatText09.Clean(SafeText(Loc.T(bannerSub ?? "")), 240);
            var frame = SafeFrame.Frame;
            // Text offset repeats Layout16's textX formula for this plate size.
            float left = (Mathf.Ceil((plate + 2f * margin) / k) + 5f) * k + Mathf.Round(6f * ui);
            float maxW = Mathf.Min(980f * ui, TopLaneWidth16(ui));
            int titleScale = TitlePx16(bannerTitle, Mathf.CeilToInt(27f * ui / 7f),
                Mathf.CeilToInt(20f * ui / 7f), maxW - left - 2f * margin);
            float titleW = titleScale > 0 ? PixelFont.Width(bannerTitle, titleScale) : head.CalcSize(new GUIContent(Loc.T(bannerTitle))).x;
            float bodyW = string.IsNullOrEmpty(sub) ? 0f : titleStyle.CalcSize(new GUIContent(sub)).x;
            // Width fits the wider of the title and subtitle, clamped between min(480·ui, maxW)
            // and maxW.
            float w = Mathf.Clamp(left + Mathf.Max(titleW, bodyW) + 2f * margin + UxSdSep * ui,
                Mathf.Min(480f * ui, maxW), maxW);
            ChatText09.Layout sl = bodyW > 0f ? ChatText09.Wrap(sub, titleStyle, w - left - 2f * margin, 2) : null;
            float titleH = titleScale > 0 ? 9 * titleScale : LineHeight16(head);
            float lines = sl != null ? Mathf.Round(6f * ui) + sl.lines.Length * LineHeight16(titleStyle) : 0f;
            float h = Mathf.Ceil(Mathf.Max(plate + 2f * margin, titleH + lines + 2f * margin + 4 * k) / k) * k;
            // The top lane defaults to 176 units scaled by ui. It moves down while a named world
            // event runs, further when a boss is engaged or a guest is not signed in.
            float topLane = 176f;
            if (WorldEvents.Running && WorldEvents.Name != null)
                topLane = Mathf.Max(topLane, (Boss.I && Boss.I.Engaged ? 104f : 14f)
                    + (Online.Guest && !Online.SignedIn ? 60f : 0f) + 46f + UxSdSep);
            // The banner drops in from 14·ui above its rest position over 0.3 s.
            float slide = Mathf.Round((1f - Ease16(t / 0.3f)) * -14f * ui);
            var bounds = new Rect(Mathf.Round(frame.x + (frame.width - w) / 2f), Mathf.Round(frame.y + topLane * this.ui + slide), w, h);
            var oldM = GUI.matrix; var oldC = GUI.color;
            try {
                GUI.matrix = Matrix4x4.identity; GUI.color = Color.white;
                var card = Layout16(bounds, bannerGlyph16, -1, bannerColor, 1, t, alpha, ui, k);
                // The plate reveal trails the banner's open slightly.
                card.reveal = Ease16((t - 0.04f) / 0.3f);
                // A dark radial shadow, larger than the card, is drawn behind it and fades in with
                // the reveal.
                Draw16(new Rect(card.r.x - UxHdAccount * ui, card.r.y - UxPauseSessionTitle * ui, card.r.width + 60f * ui, card.r.height + 44f * ui),
                    Radial16, new Color(0f, 0f, 0f, 0.35f * alpha * card.reveal));
                CardBack16(card);
                // Title alpha and slide-in start after the card opens. The subtitle then fades in
                // from 0.2 s over 0.25 s.
                float a = alpha * Mathf.Clamp01((t - NpcPromptOutTime) / NpcFadeInTime);
                float slideIn = Mathf.Round((1f - Ease16((t - 0.08f) / NpcPromptDotStep)) * 14f * ui);
                float tx = card.textX + slideIn;
                float wc = card.r.xMax - card.textX - 2f * margin;
                float ty = Mathf.Round(card.r.y + (card.r.height - titleH - lines) / 2f);
                var col = Color.Lerp(bannerColor, Color.white, 0.45f);
                if (titleScale > 0)
                    Pixel16(tx, ty, bannerTitle, titleScale, A16(col, a));
                else Label16(new Rect(tx, ty, wc, titleH), ChatText09.FitLine(Loc.T(bannerTitle), head, wc),
                    head, A16(col, a));
                if (sl != null) {
                    float sa = alpha * Mathf.Clamp01((t - 0.2f) / 0.25f);
                    float yy = ty + titleH + Mathf.Round(6f * ui);
                    foreach (string ln in sl.lines) {
                        Label16(new Rect(tx, yy, wc, LineHeight16(titleStyle)), ln,
                            titleStyle, new Color(0.95f, 0.92f, 0.98f, sa));
                        yy += LineHeight16(titleStyle);
                    }
                }
                CardFront16(card, 0f);
            } finally { GUI.matrix = oldM; GUI.color = oldC; }
            return true;
        }
    }
}
