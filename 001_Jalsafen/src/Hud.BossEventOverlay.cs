/*
 * Draws the HUD's overlay cards with Unity's immediate-mode GUI: a boss health card, a boss intro
 * letterbox, a timed world-event card, a desktop banner and a death recap. It also runs one
 * throttled auto-reforge step and a one-shot item tooltip. Each card method pushes a scaled
 * GUI.matrix with UxOvPush, lays out in overlay units (UxOvK converts HUD-scale sizes) and
 * restores the matrix in a finally block. Cards stack through per-frame shared state: the boss
 * card records its bottom and frame number, and the event card reads them to sit below it. The
 * event card records its own bottom the same way, and the banner reads it, so the boss card must
 * draw before the event card, and the event card before the banner, within one frame.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Performs at most one reroll per call and stops the loop through StopAutoReforge once a
        /// stop condition holds.
        /// </summary>
        void UxOrAutoStep(Player p, int rcost)
        {
            if (!Entitlements.Vip || !autoReforge || autoItem == null) return;
            // OnGUI runs several event passes per frame, so the Repaint check plus the 0.14 s
            // unscaled-time gate keep spending to about seven rerolls a second, independent of
            // frame rate.
            if (Event.current.type != EventType.Repaint || Time.unscaledTime < autoNext) return;
            autoNext = Time.unscaledTime + 0.14f;
            // Gold now plus gold already spent rebuilds the amount held when the loop started, so
            // the budget stays fixed as gold drains: 700 held after spending 300, at factor 0.5,
            // gives floor(1000 * 0.5) = 500.
            int budget = Mathf.FloorToInt((p.inv.gold + autoSpent) * AutoBudget[autoBudgetStep]);
            float q = Loot.AvgRollQuality(autoItem);
            bool worn = false;
            // Compares by reference against every equipped slot, so the loop stops if the item is
            // taken off.
            foreach (var kv in p.inv.equipped) if (kv.Value == autoItem) worn = true;
            // Stops when the item is unequipped, reaches the target quality, is unaffordable, or
            // when the next cost would pass the budget: spent 450 plus cost 60 is 510, over 500,
            // so it stops.
            if (!worn || q >= autoTarget || p.inv.gold < rcost || autoSpent + rcost > budget)
            { StopAutoReforge(p); return; }
            // Gold is taken and counted before the reroll, so autoSpent always includes every paid
            // attempt.
            p.inv.gold -= rcost; autoSpent += rcost; autoTries++;
            Telemetry.Record("gold_sink", rcost, "reforge_auto", autoItem);
            // Stats are recalculated right after the affixes change, then listeners are notified,
            // so displays never show the old rolls.
            Loot.RerollAffixes(autoItem); p.RecalcStats();
            if (p.inv.onChanged != null) p.inv.onChanged();
            Sfx.Play("gold", 0.25f, 0.15f);
        }

        void UxOrrinCard(Player p)
        {
            // The pending item is cleared as soon as it is read, so the tooltip draws only on
            // frames where something set uxOrTipItem again.
            Item it = uxOrTipItem; uxOrTipItem = null;
            if (it == null || !p) return;
            Big(1080f);
            ItemTooltip(it, mouse + new Vector2(18, 10), p);
            Small();
        }

        static bool UxOvOn
        {
            get
            {
                // Caches the result per frame number, so the config lookup runs once a frame
                // however often the property is read; on touch the HUD flag must also be on.
                if (uxOvFrame != Time.frameCount) { uxOvFrame = Time.frameCount;
                    uxOvValue = LiveConfig.F("ux.hudover", 0f, 0f, 1f) > 0.5f
                        && (!TouchControls.Active || UxHudOn); }
                return uxOvValue;
            }
        }
        static bool UxOvDeskNotice { get { return !TouchControls.Active && UxOvOn; } }
        /// <summary>
        /// On touch the scale is UxMetrics.Unit; on desktop it is the larger of ui and Unit. Both
        /// are floored at 0.01 so divisions by it stay finite.
        /// </summary>
        float UxOvL { get { return TouchControls.Active ? Mathf.Max(0.01f, UxMetrics.Unit) : Mathf.Max(0.01f, Mathf.Max(ui, UxMetrics.Unit)); } }
        /// <summary>
        /// Converts HUD-scale sizes into overlay units: with ui 2 and Unit 1.5, L is 2 and K is 1;
        /// with ui 1 and Unit 1.5, L is 1.5 and K is about 0.667.
        /// </summary>
        float UxOvK { get { return ui / UxOvL; } }
        /// <summary>
        /// Moves the origin to the safe frame and scales by UxOvL; the caller owns the returned
        /// matrix and must restore it.
        /// </summary>
        Matrix4x4 UxOvPush()
        {
            var old = GUI.matrix; var f = SafeFrame.Frame; float l = UxOvL;
            GUI.matrix = Matrix4x4.TRS(new Vector3(f.x, f.y, 0f), Quaternion.identity, new Vector3(l, l, 1f));
            return old;
        }
        /// <summary>
        /// Same scale as UxOvPush but with no safe-frame offset, for layouts anchored to the screen
        /// origin.
        /// </summary>
        Matrix4x4 UxOvPushScreen()
        {
            var old = GUI.matrix; float l = UxOvL;
            GUI.matrix = Matrix4x4.Scale(new Vector3(l, l, 1f));
            return old;
        }
        Rect UxOvFromHud(Rect r) { float s = UxOvK; return new Rect(r.x * s, r.y * s, r.width * s, r.height * s); }
        /// <summary>
        /// Inverse of UxOvFromHud, with K floored at 0.0001 so the division never hits zero.
        /// </summary>
        Rect UxOvToHud(Rect r) { float s = Mathf.Max(0.0001f, UxOvK); return new Rect(r.x / s, r.y / s, r.width / s, r.height / s); }
        float UxOvW { get { return SafeFrame.Frame.width / UxOvL; } }
        float UxOvH { get { return SafeFrame.Frame.height / UxOvL; } }
        float UxOvLane { get { return TopLaneWidth16(TouchControls.Active ? NoticeDensity19 : Mathf.Max(1f, ui)) / UxOvL; } }
        static Color UxOvA(Color c, float a) { c.a *= a; return c; }
        static float UxOvTitleH(float px) { return UxFont.DisplayAccent(px) + UxFont.DisplayHeight(px) + px; }

        /// <summary>
        /// f is the fill fraction handed to the meter; the two gates flip when f falls to one third
        /// and two thirds.
        /// </summary>
        void UxOvBoss(Boss b, float f)
        {
            Color rc = UxGhLegacy(Regions.Meta(World.Map).color);
            bool touch = TouchControls.Active;
            var old = UxOvPush();
            try {
                float s = UxOvK; float w = UxOvW;
                float cardW = touch ? 440f : (740f * s);
                // Bar width is the card width capped by the lane minus 16, but never below
                // min(cardW, 240): a lane of 200 with cardW 440 gives 184, which is raised to 240.
                float barW = Mathf.Round(Mathf.Min(cardW, UxOvLane - 16f));
                barW = Mathf.Max(barW, Mathf.Min(cardW, 240f));
                float et = touch ? 2f : 2.5f;
                float epad = touch ? 6 : 8, pg = touch ? 16 : 20, lGap = touch ? 7 : 9;
                float titH = UxOvTitleH(et);
                // On touch, the safe-pixel top is expressed relative to the safe frame origin in
                // overlay units, plus 4, and is at least 6.
                float topY = touch ? Mathf.Max(6f, UxMetrics.SafePixels.yMin / UxOvL - SafeFrame.Frame.y / UxOvL + 4f)
                                   : Mathf.Max(8f, UxSdSep * s);
                // Card height stacks top padding, title, a 4-unit gap, the bar height pg and a
                // lower gap.
                Rect bg = UxDraw.Snap(new Rect(Mathf.Round(w / 2f - barW / 2f), topY, barW, epad + titH + 4f + pg + lGap));
                UxDraw.Card(bg, false, touch ? 1f : 1.25f);
                int phPx = touch ? 13 : 15;
                string ph = Loc.T("PHASE " + b.phase);
                // The phase label's width is reserved on the right and subtracted from both sides
                // of the name rect, so the name stays centered.
                float phW = Mathf.Ceil(UxFont.Width(ph, phPx, true)) + 4f;
                Rect headR = new Rect(bg.x + UxSdSep, bg.y + epad, bg.width - 24f, titH);
                // While bossPhaseFlash is positive the name grows by up to 30 percent, rounded to
                // quarter steps: et 2.5 at flash 1 gives 3.25.
                float pulse = 1f + bossPhaseFlash * 0.3f;
                UxFont.Display(new Rect(headR.x + phW + 8f, headR.y + UxFont.DisplayAccent(et),
                    headR.width - (phW + 8f) * 2f, UxFont.DisplayHeight(et)), b.displayName.ToUpperInvariant(),
                    Mathf.Round(et * pulse * 4f) / 4f, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 1.25f);
                UxFont.Text(new Rect(headR.xMax - phW, headR.y, phW, headR.height), Loc.Raw(ph), phPx,
                    b.phase >= 3 ? UxTokens.DangerHi : UxTokens.Muted, TextAnchor.MiddleRight, true, 13);
                Vector2 gz = UxDraw.PixelsSize("gem", touch ? 1f : 1.25f);
                UxDraw.Pixels(headR.x, headR.y + UxFont.DisplayAccent(et) + UxFont.DisplayHeight(et) / 2f - gz.y / 2f, "gem", touch ? 1f : 1.25f);
                Rect bar = UxDraw.Snap(new Rect(bg.x + UxSdSep, bg.y + epad + titH + 4f, bg.width - 24f, pg));
                // From phase 3 the colour oscillates: (sin + 1) * 0.25 spans 0 to 0.5, so it
                // reaches at most halfway to DangerHi, about once a second.
                Color dang = b.phase >= 3
                    ? Color.Lerp(UxTokens.Danger, UxTokens.DangerHi, (Mathf.Sin(Time.unscaledTime * 6f) + 1f) * 0.25f)
                    : UxTokens.Danger;
                UxOverlayParts.Meter(bar, f, dang, UxTokens.DangerHi,
                    bossGhost, UxOvA(UxTokens.GoldHi, 0.8f), UxTokens.SteelHi);
                if (bossPhaseFlash > 0f) UxDraw.Fill(bar, UxOvA(UxTokens.Ivory, bossPhaseFlash * 0.6f));
                UxChatParts.Outlined(bar, Mathf.CeilToInt(b.hp) + " / " + Mathf.CeilToInt(b.maxHp), phPx,
                    UxTokens.Ivory, UxTokens.Navy900, TextAnchor.MiddleCenter, true);
                // Gate markers sit at 66 and 33 percent of the bar; the last argument becomes true
                // once f is at or below that mark.
                UxOverlayParts.Gate(bar, bar.x + bar.width * 0.66f, rc, f <= 0.66f);
                UxOverlayParts.Gate(bar, bar.x + bar.width * 0.33f, rc, f <= 0.33f);
                ReserveNotice10(bg);
                // The bottom is stored in HUD units via UxOvToHud, so UxOvEvent multiplies it by
                // UxOvK again; the frame stamp tells readers whether it is current.
                Rect bU = UxOvToHud(bg);
                uxOvBossBottom = bU.yMax; uxOvBossFrame = Time.frameCount;
            } finally { GUI.matrix = old; }
        }

        void UxOvBossIntro(Boss b, float t)
        {
            // t is the intro's elapsed time. Bars close over 0.35 s and open over the last 0.5 s
            // before EmoteLife; shut takes the smaller of the two.
            float arrive = Mathf.Clamp01(t / 0.35f), leave = Mathf.Clamp01((EmoteLife - t) / 0.5f);
            float shut = Mathf.Min(arrive, leave);
            // Cubic ease-out: shut 0.5 gives 1 - 0.125 = 0.875, so the bars are 61.25 tall.
            float barH = 70f * (1f - Mathf.Pow(1f - shut, 3f));
            // The letterbox bars are drawn before the matrix push, so they use unscaled VW and VH
            // coordinates.
            UxDraw.Fill(Bleed(new Rect(0, 0, VW, barH)), UxOvA(UxTokens.Navy900, 0.92f));
            UxDraw.Fill(Bleed(new Rect(0, VH - barH, VW, barH)), UxOvA(UxTokens.Navy900, 0.92f));
            float hr = UxDraw.Hair;
            UxDraw.Fill(new Rect(0, barH - hr, VW, hr), UxOvA(UxTokens.Steel, shut));
            UxDraw.Fill(new Rect(0, VH - barH, VW, hr), UxOvA(UxTokens.Steel, shut));
            Color rc = UxGhLegacy(Regions.Meta(World.Map).color);
            bool touch = TouchControls.Active;
            var old = UxOvPush();
            try {
                float s = UxOvK; float w = UxOvW;
                float top = VH * 0.36f * s;
                // The name starts two sizes larger and shrinks in steps over the first 0.25 s: t 0
                // adds 2, t 0.125 adds 1.
                float namePx = (touch ? 3f : 5f) + (t < 0.25f ? Mathf.Round((1f - t / 0.25f) * 2f) : 0f);
                string nm = b.displayName.ToUpperInvariant();
                float nameH = UxFont.DisplayHeight(namePx);
                UxFont.Display(new Rect(24, top, w - MobileTouch, nameH), nm, namePx,
                    UxOvA(Color.Lerp(UxTokens.Ivory, rc, 0.25f), shut), TextAnchor.MiddleCenter, true, 1.5f);
                // The underline widens from t 0.15 to 0.55 toward the name width plus 40, capped
                // at w minus 80; widths of 8 or less are skipped along with the gem and diamonds.
                float lineW = Mathf.Min(UxFont.DisplayWidth(nm, touch ? 3f : 5f) + 40f, w - 80f) * Mathf.Clamp01((t - 0.15f) / 0.4f);
                float lineY = Mathf.Round(top + nameH + (touch ? 10 : 16));
                if (lineW > 8f) {
                    UxDraw.Fill(new Rect(w / 2f - lineW / 2f, lineY, lineW, UxDraw.Hair * 2f), UxOvA(rc, shut));
                    float tx = UxDraw.Texel(1.25f);
                    UxDeskHudParts.Diamond(new Vector2(w / 2f - lineW / 2f, lineY + UxDraw.Hair), tx, 1, UxOvA(rc, shut));
                    UxDeskHudParts.Diamond(new Vector2(w / 2f + lineW / 2f, lineY + UxDraw.Hair), tx, 1, UxOvA(rc, shut));
                    UxDraw.PixelsCentered(new Vector2(w / 2f, lineY + UxDraw.Hair), "gem", touch ? 1f : 1.5f);
                }
                // The subtitle fades in between t 0.3 and 0.6, and also follows the letterbox
                // fade.
                float colA = shut * Mathf.Clamp01((t - 0.3f) / 0.3f);
                float subPx = touch ? 1.5f : 2f;
                UxFont.Display(new Rect(24, lineY + (touch ? 10 : 16) + UxFont.DisplayAccent(subPx), w - MobileTouch, UxFont.DisplayHeight(subPx)), "COLOSSUS OF " + Regions.Meta(World.Map).title.ToUpperInvariant(), subPx,
                    UxOvA(UxTokens.Muted, colA), TextAnchor.MiddleCenter, true, 1.25f);
            } finally { GUI.matrix = old; }
        }

        void UxOvEvent()
        {
            bool boss = Boss.I && Boss.I.Engaged; bool touch = TouchControls.Active;
            Color ec = WorldEvents.Tint; ec.a = 1f; ec = UxGhLegacy(ec);
            bool showBoot = !touch && Online.Guest && !Online.SignedIn;
            var old = UxOvPush();
            try {
                float s = UxOvK; float w = UxOvW;
                // If the boss card drew this frame, the card sits 6 below its recorded bottom. If
                // a boss is engaged but that stamp is stale it uses a fixed 104, and otherwise 14.
                // All are in HUD units scaled by s.
                float top = boss && uxOvBossFrame == Time.frameCount ? uxOvBossBottom * s + 6f : (boss ? 104 : 14) * s;
                // The guest sign-in notice on desktop pushes the card down a further 60 HUD units.
                if (showBoot) top += 60f * s;
                if (touch && !boss) top = Mathf.Max(top, 6f);
                float cardW = Mathf.Round(Mathf.Min(touch ? 320f : 360f * Mathf.Max(1f, s), UxOvLane - 16f));
                float et = touch ? 1.5f : 2f;
                float epad = touch ? 6 : 8;
                float titH = Mathf.Max(UxOvTitleH(et), touch ? 17f : 20f);
                bool showHint = ShowDetail12(HudPart12.Events) && !string.IsNullOrEmpty(WorldEvents.Hint);
                int bodyPx = touch ? 13 : 14;
                int hintPx = 13;
                float bodyH = showHint ? Mathf.Ceil(UxFont.LineHeight(hintPx, false)) : 0f;
                // Height is padding, title, an optional hint row with a 2-unit gap, then 6 + 3
                // units around the 4-unit meter, and bottom padding minus 2.
                float cardH = epad + titH + (showHint ? 2f + bodyH : 0f) + 6f + 3f + epad - 2f;
                Rect bgE = UxDraw.Snap(new Rect(Mathf.Round(w / 2f - cardW / 2f), top, cardW, cardH));
                UxDraw.Card(bgE, false, 1f);
                // Floor of twice the repeating fraction flips between 0 and 1 every third of a
                // second, blinking the chamfer glyph between full and half alpha.
                float pulse = Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 1.5f, 1f) * 2f);
                float gs = touch ? 6 : 8, cxg = bgE.x + 10f;
                UxDraw.Chamfer(new Rect(cxg, bgE.y + epad + titH / 2f - gs / 2f, gs, gs), pulse > 0f ? ec : UxOvA(ec, 0.5f), UxDraw.Hair);
                string tLeft = Mathf.CeilToInt(WorldEvents.Remaining) + "s";
                float tickW = Mathf.Ceil(UxFont.Width(tLeft, bodyPx, true)) + 2f;
                UxFont.Text(new Rect(bgE.xMax - 10f - tickW, bgE.y + epad, tickW, titH), Loc.Raw(tLeft),
                    bodyPx, UxTokens.Ivory, TextAnchor.MiddleRight, true, 13);
                // The event name fills the space between the glyph and the right-aligned
                // countdown.
                UxFont.Display(new Rect(cxg + gs + 8f, bgE.y + epad + UxFont.DisplayAccent(et), bgE.xMax - 10f - tickW - 8f - (cxg + gs + 8f), UxFont.DisplayHeight(et)), WorldEvents.Name.ToUpperInvariant(), et, Color.Lerp(ec, UxTokens.Ivory, 0.35f), TextAnchor.MiddleLeft, true, 1.25f);
                float by = bgE.y + epad + titH;
                if (showHint) {
                    UxFont.Text(new Rect(bgE.x + 10f, by + 2f, bgE.width - 20f, bodyH), WorldEvents.Hint, hintPx,
                        UxTokens.Ivory, TextAnchor.MiddleLeft, false, 13);
                    by += 2f + bodyH;
                }
                // Duration is floored at 1 to avoid dividing by zero; 30 s left of 60 fills the
                // meter halfway.
                float frac = Mathf.Clamp01(WorldEvents.Remaining / Mathf.Max(1f, WorldEvents.Duration));
                UxOverlayParts.Meter(new Rect(bgE.x + 10f, by + 5f, bgE.width - 20f, 4f), frac, ec,
                    Color.Lerp(ec, UxTokens.Ivory, 0.35f), -1f, ec, UxTokens.Steel);
                ReserveNotice10(bgE);
                Rect eU = UxOvToHud(bgE);
                uxOvEventBottom = eU.yMax; uxOvEventFrame = Time.frameCount;
            } finally { GUI.matrix = old; }
        }

        void UxOvBannerDesk()
        {
            if (bannerT > 4f || bannerTitle == null) return;
            // The banner lives 4 s: alpha ramps up over 0.25 s, holds until 3 s, then fades
            // linearly, so t 3.5 gives 0.5.
            float t = bannerT; float a = t < 0.25f ? t / 0.25f : t > 3f ? 1f - (t - 3f) : 1f;
            Color rc = UxGhLegacy(bannerColor);
            var old = UxOvPush(); var oldC = GUI.color;
            try {
                float s = UxOvK; float w = UxOvW;
                float topY = 176f * s;
                // When the event card drew this frame, the banner moves below it by at least
                // UxSdSep.
                if (WorldEvents.Running && WorldEvents.Name != null && uxOvEventFrame == Time.frameCount)
                    topY = Mathf.Max(topY, uxOvEventBottom * s + UxSdSep);
                // The banner slides down 14 units into place during its first 0.3 s: t 0 offsets
                // -14 and t 0.15 offsets -7.
                topY += Mathf.Round((1f - Mathf.Clamp01(t / 0.3f)) * -14f);
                float pad = 14f, iconS = UxSdBar, px = 3f;
                string bTitle = Loc.T(bannerTitle), bSubL = string.IsNullOrEmpty(bannerSub) ? "" : Loc.T(bannerSub);
                float nocap = Mathf.Min(980f * Mathf.Max(1f, s), UxOvLane - 16f);
                float tW = UxFont.DisplayWidth(Loc.Raw(bTitle), px);
                float sW = bSubL.Length > 0 ? UxFont.Width(bSubL, 17, false) : 0f;
                // Width fits the icon plus the wider of the title and subtitle, clamped between
                // min(420, nocap) and nocap.
                float wTrim = Mathf.Round(Mathf.Clamp(pad + iconS + 14 + Mathf.Max(tW, sW) + pad,
                    Mathf.Min(420f, nocap), nocap));
                float trimW = wTrim - pad - iconS - 14 - pad;
                UxSettingsParts.Wrapped tip = bSubL.Length > 0 ? UxSettingsParts.Wrap(bSubL, trimW, 17, false, 2) : null;
                float subLineH = Mathf.Ceil(UxFont.LineHeight(17, false));
                float titH = UxOvTitleH(px);
                float textH = titH + 6f + (tip != null ? 4f + tip.Lines.Length * subLineH : 0f);
                // Height is whichever is larger: the icon with padding less 8, or the text block
                // with padding.
                float height = Mathf.Max(iconS + pad * 2f - 8f, textH + pad * 2f);
                Rect bg = UxDraw.Snap(new Rect(Mathf.Round(w / 2f - wTrim / 2f), topY, wTrim, height));
                // GUI.color alpha fades the whole card at once; the previous colour is restored in
                // finally.
                GUI.color = new Color(1f, 1f, 1f, oldC.a * a);
                UxDraw.Card(bg, false, 1.25f);
                Rect ib = UxDraw.Snap(new Rect(bg.x + pad, bg.center.y - iconS / 2f, iconS, iconS));
                UxDraw.Chamfer(ib, UxTokens.Navy900, UxDraw.Hair * 2f); UxDraw.ChamferOutline(ib, UxTokens.Steel, UxDraw.Hair);
                Rect ig = new Rect(ib.x + 8f, ib.y + 8f, ib.width - 16f, ib.height - 16f);
                // Textures are drawn only on Repaint. The order of preference is the glyph, then
                // the region crest, then the gem as fallback.
                if (Event.current.type == EventType.Repaint) {
                    if (bannerGlyph16 != null) GUI.DrawTexture(ig, Emblem16(bannerGlyph16, bannerColor, false));
                    else if (bannerRegion.HasValue) RegionArtwork.DrawCrest(ig, bannerRegion.Value, new Color(1f, 1f, 1f, a), true);
                    else UxDraw.PixelsCentered(ig.center, "gem", 3f);
                }
                float tx = ib.xMax + 14; float ty = Mathf.Round(bg.y + (bg.height - textH) / 2f);
                // Types the title at 40 characters a second, always at least one: t 0.1 shows
                // floor(4) + 1 = 5 characters.
                int n = Mathf.Min(bTitle.Length, Mathf.FloorToInt(t * 40) + 1);
                UxFont.Display(new Rect(tx, ty + UxFont.DisplayAccent(px), trimW, UxFont.DisplayHeight(px)), Loc.Raw(bTitle.Substring(0, n)), px, UxOvA(Color.Lerp(rc, UxTokens.Ivory, 0.45f), a), TextAnchor.MiddleLeft, true, 1.5f);
                // The rule under the title grows to full width over the first third of a second.
                float rw = Mathf.Min(tW, trimW) * Mathf.Clamp01(t * 3f); UxDraw.Fill(new Rect(tx, ty + titH + 2, rw, UxDraw.Hair * 2), rc);
                if (tip != null) for (int i = 0; i < tip.Lines.Length; i++) UxFont.Text(new Rect(tx, ty + titH + 10 + i * subLineH, trimW, subLineH), Loc.Raw(tip.Lines[i]), 17, UxTokens.Ivory, TextAnchor.MiddleLeft, false, 13);
            } finally { GUI.matrix = old; GUI.color = oldC; }
        }

        void UxOvDeath(Player p)
        {
            var hits = p.recentHits; int show = Mathf.Min(6, hits.Count);
            // Ramps from 0 to 1 as RespawnIn falls from 5 to 4, fading in the vignette and tint:
            // 4.5 gives 0.5.
            float pAccumulate = Mathf.Clamp01((5f - p.RespawnIn) / 1f);
            // Six translucent layers, each inset further, pile up so the edges darken more than
            // the center.
            for (int i = 0; i < 6; i++) {
                float pr = i * 28f;
                Color m = new Color(0.18f, 0.02f, 0.03f, 0.09f * pAccumulate);
                Rect(new Rect(0, 0, VW, 60 - pr * 0.3f + 40), m);
                Rect(new Rect(0, VH - 100 + pr * 0.3f, VW, 100), m);
                Rect(new Rect(0, 0, 140 - pr * 0.5f + 60, VH), m);
                Rect(new Rect(VW - 200 + pr * 0.5f, 0, 200, VH), m);
            }
            Rect(new Rect(0, 0, VW, VH), new Color(0.05f, 0f, 0.02f, 0.25f * pAccumulate));
            float tot = 0f, phys = 0f, dot = 0f, big = 0f;
            // Totals only the last show hits (at most six): all damage, damage over time, physical
            // damage and the largest single non-over-time hit.
            for (int i = hits.Count - show; i < hits.Count; i++) { var hh = hits[i]; tot += hh.amount; if (hh.dot) dot += hh.amount; if (hh.el == Element.Physical) phys += hh.amount; if (!hh.dot) big = Mathf.Max(big, hh.amount); }
            // The first matching case wins. The order is no damage, then flask charges left, then
            // damage over time above 40 percent, then one hit above 45 percent of max life, then
            // physical above 70 percent, else elemental.
            string tip = tot <= 0 ? "Stay near the waystone while you recover." : p.flaskAtDeath > 0
                ? "You fell with " + p.flaskAtDeath + " flask charge" + (p.flaskAtDeath > 1 ? "s" : "") + " left - press G to heal when life runs low."
                : dot > tot * 0.4f ? "Damage over time did you in: dash out of pools and burns sooner."
                : big > p.maxHp * 0.45f ? "One big hit took most of your life: watch the red markers and dodge on the flash."
                : phys > tot * 0.7f ? "Mostly physical blows: more armor or a shield talent will help."
                : "Elemental damage: gear with resistances or life will help here.";
            bool touch = TouchControls.Active;
            var old = UxOvPush();
            try {
                float s = UxOvK; float w = UxOvW; float th = UxOvH;
                float cardW = Mathf.Min(480f, w - 32);
                float pad = UxSdSep, rowH = touch ? 18 : 22, line = UxPauseSessionTitle;
                float headH = 34;
                int rowPx = touch ? 13 : 14;
                UxSettingsParts.Wrapped tipWrap = UxSettingsParts.Wrap(Loc.T(tip), cardW - pad * 2f, 13, false, 2);
                float tipH = tipWrap.Lines.Length * 16;
                int reqs = p.deathDrops.Count;
                // The card height for a given number of hit rows and listed drops includes one
                // extra line for the "+N" entry when some drops are hidden.
                float Height(int rows, int dShown) { return pad + headH + 6 + rows * rowH + 4 + line + (reqs > 0 ? 6 + line + (dShown + (dShown < reqs ? 1 : 0)) * line : 0) + 8 + tipH + 8 + UxHdAccount + pad; }
                // To fit th minus 24, the drop list shrinks first, down to zero, then hit rows
                // down to two; the card can still exceed the limit.
                int dShow = reqs; float ceiling = th - 24;
                while (Height(show, dShow) > ceiling && dShow > 0) dShow--;
                int bUx = show; while (Height(bUx, dShow) > ceiling && bUx > 2) bUx--;
                float height = Height(bUx, dShow);
                float cardY = touch ? Mathf.Round((th - height) / 2f) : VH * 0.42f * s;
                // Clamped so the card stays UxSdSep inside the top and bottom edges.
                cardY = Mathf.Max(UxSdSep, Mathf.Min(cardY, th - UxSdSep - height));
                Rect bg = UxDraw.Snap(new Rect(Mathf.Round(w / 2f - cardW / 2f), cardY, cardW, height));
                UxDraw.Panel(bg, touch ? 1f : 1.25f);
                Rect skull = new Rect(bg.x + pad, bg.y + pad, bg.width - pad * 2f, headH);
                Vector2 sz = UxOverlayParts.PixelsSize("skull", touch ? 2f : 2.5f);
                UxOverlayParts.Pixels(skull.x, skull.center.y - sz.y / 2f, "skull", touch ? 2f : 2.5f);
                UxFont.Display(new Rect(skull.x + sz.x + 10, skull.y, skull.width - sz.x - 10, skull.height), "SLAIN BY " + (p.lastKiller ?? "THE WILDS").ToUpperInvariant(), touch ? 2f : 2.5f, UxTokens.DangerHi, TextAnchor.MiddleLeft, true, 1.25f);
                UxDraw.HLine(bg.x + pad, bg.xMax - pad, skull.yMax + 3f, UxTokens.Steel);
                float news = skull.yMax + 6;
                float agoW = UxCdBar, amountW = UxSdBar;
                for (int i = hits.Count - bUx; i < hits.Count; i++) {
                    Player.HitRecord bh = hits[i];
                    Color bel = UxGhLegacy(Elements.Color(bh.el));
                    UxDraw.Fill(new Rect(bg.x + pad, news + rowH / 2f - 5, 10, 10), bel);
                    UxDraw.Frame(new Rect(bg.x + pad, news + rowH / 2f - 5, 10, 10), UxTokens.Navy900, UxDraw.Hair);
                    // Each age is measured from the newest hit; under 0.05 s the row reads
                    // "final".
                    float bts = hits[hits.Count - 1].t - bh.t;
                    Rect aw = new Rect(bg.xMax - pad - agoW, news, agoW, rowH);
                    Rect ax = new Rect(aw.x - 8 - amountW, news, amountW, rowH);
                    UxFont.Text(new Rect(bg.x + pad + UxPauseSessionTitle, news, ax.x - 8 - (bg.x + pad + UxPauseSessionTitle), rowH), bh.from + (bh.dot ? "  (over time)" : ""), rowPx, UxTokens.Ivory, TextAnchor.MiddleLeft, false, 13);
                    UxFont.Text(ax, Loc.Raw(Mathf.RoundToInt(bh.amount).ToString()), rowPx, bel, TextAnchor.MiddleRight, true, 13);
                    UxFont.Text(aw, bts < 0.05f ? "final" : Loc.Raw("-" + UxFormat.Num(bts, "0.0") + "s"), 13, UxTokens.Muted, TextAnchor.MiddleRight, false, 13);
                    news += rowH;
                }
                news += 4;
                // The summary counts show hits and their total, even when fewer rows were drawn.
                UxFont.Text(new Rect(bg.x + pad, news, bg.width - pad * 2f, line), "Last " + show + " hits: " + Mathf.RoundToInt(tot) + " damage", 13, UxTokens.Muted, TextAnchor.MiddleLeft, true, 13);
                news += line;
                if (reqs > 0) {
                    news += 6;
                    UxFont.Text(new Rect(bg.x + pad, news, bg.width - pad * 2f, line), "Dropped where you fell:", 13, UxTokens.DangerHi, TextAnchor.MiddleLeft, true, 13);
                    news += line;
                    for (int i = 0; i < dShow; i++) {
                        Item bi = p.deathDrops[i];
                        UxFont.Text(new Rect(bg.x + pad + 14, news, bg.width - pad * 2 - 14, line), bi.name, 13, UxGhLegacy(bi.Color), TextAnchor.MiddleLeft, true, 13);
                        news += line;
                    }
                    if (dShow < reqs) {
                        UxFont.Text(new Rect(bg.x + pad + 14, news, bg.width - pad * 2 - 14, line), Loc.Raw("+" + (reqs - dShow)), 13, UxTokens.Muted, TextAnchor.MiddleLeft, true, 13);
                        news += line;
                    }
                }
                news += 8;
                for (int i = 0; i < tipWrap.Lines.Length; i++)
                    UxFont.Text(new Rect(bg.x + pad, news + i * 16, bg.width - pad * 2, 16), Loc.Raw(tipWrap.Lines[i]), 13, UxTokens.Violet300, TextAnchor.MiddleCenter, false, 13);
                news += tipH + 8;
                float respawn = Mathf.Max(0f, p.RespawnIn);
                float respawnPx = touch ? 1.5f : 2f;
                UxFont.Display(new Rect(bg.x + pad, news + UxFont.DisplayAccent(respawnPx), bg.width - pad * 2f, UxFont.DisplayHeight(respawnPx)), "RESPAWN IN " + Mathf.CeilToInt(respawn), respawnPx, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 1.25f);
                // The respawn meter fills as 1 - respawn / 5, so it is full at zero seconds.
                UxOverlayParts.Meter(new Rect(bg.center.x - UxSdTextMin, news + 22, 240, 6), Mathf.Clamp01(1f - respawn / 5f), UxTokens.Violet500, UxTokens.Violet300, -1f, UxTokens.Violet500, UxTokens.SteelHi);
            } finally { GUI.matrix = old; }
        }
    }
}
