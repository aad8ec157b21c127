/*
 * Draws the onboarding progress HUD with immediate-mode GUI calls: reward chips, a progress
 * counter and bar, a step track with chest gates, reward particles flying to their HUD slots,
 * keycaps and a chapter cinematic banner. DrawObPortraitFooter stacks the counter, distance,
 * reward chips and DrawObTrack top to bottom, threading a running y through each block and
 * returning where the block ends. It also stores the first chip's centre in obAnchor, which
 * DrawObFlyers later uses as the start point for every flyer. While drawing, several methods
 * record hit rectangles in the regionHud fields; they append only while the fixed arrays have
 * room, and DrawObTrack resets its marker count on each call. Diamonds come from a static texture
 * cache keyed by size, unit and fill, and octagons are built from horizontal rectangle rows.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Portrait chip sized by ObPortraitChipSize and capped at maxWidth. The label is wrapped
        /// into lines, so the chip can be taller than one line. glow (0..1) adds a translucent
        /// halo, brightens the frame from 0.55 to 1.0 alpha and lerps the text toward white.
        /// </summary>
        private void ObPortraitChip(float x, float y, string label, Color color, bool coin, float glow, float maxWidth)
        {
            Vector2 chipSize = ObPortraitChipSize(label, maxWidth);
            Rect chip = new Rect(x, y, chipSize.x, chipSize.y);
            // The rect is recorded only while the fixed array has room; extra chips are still
            // drawn but get no hit rect.
            if (regionHudOnboardingRewardChipCount < regionHudOnboardingRewardChipRectsPixels.Length)
                regionHudOnboardingRewardChipRectsPixels[regionHudOnboardingRewardChipCount++] = RegionHudPixels(chip);
            if (glow > 0f)
                Rect(new Rect(chip.x - 2f, chip.y - 2f, chip.width + 4f, chip.height + 4f), new Color(color.r, color.g, color.b, 0.35f * glow));
            Rect(chip, new Color(color.r * 0.16f, color.g * 0.16f, color.b * 0.16f, 0.95f));
            Frame(chip, new Color(color.r, color.g, color.b, 0.55f + glow * 0.45f), 1f);
            Vector2 iconC = new Vector2(chip.x + 11f, chip.center.y);
            // The coin is two overlapping rects forming a rounded square, plus a dark vertical
            // slot; otherwise the icon is a crystal made of a coloured diamond with a small white
            // core.
            if (coin)
            {
                Rect(new Rect(iconC.x - 4, iconC.y - 5, 8, 10), color);
                Rect(new Rect(iconC.x - 5, iconC.y - 4, 10, 8), color);
                Rect(new Rect(iconC.x - 1, iconC.y - 3, 2, 6), new Color(0.6f, 0.4f, 0.1f, 1));
            }
            else
            {
                ObDiamond(iconC, 5, color, true, 1f);
                ObDiamond(iconC, 2, Color.white, true, 1f);
            }
            float chipPx = ObPortraitPixel(1.5f);
            // The wrap width is the chip width minus UxHdAccount, floored at 1 so the wrapper
            // never receives a zero or negative width.
            string[] chipLines = ObPortraitLines(label, Mathf.Max(1f, chip.width - UxHdAccount), chipPx);
            float cty = chip.y + 3f + chipPx;
            foreach (string chipLine in chipLines)
            {
                ObPortraitFooterText(chip.x + 22f, cty, chipLine, chipPx, Color.Lerp(Art.Hex("f2e8d5"), Color.white, glow));
                cty += ObPortraitLineHeight(chipPx);
            }
        }

        /// <summary>
        /// Draws the footer from y downward and returns the new bottom edge, so the caller can
        /// continue below it. counted adds the Have/Need counter and bar, distance adds a metres
        /// row, and chestMode switches the colours and caption to the chest's rarity. since is the
        /// time since completion and drives the chip glow.
        /// </summary>
        private float DrawObPortraitFooter(Player p, Rect r, float y, int ch, bool chestMode, bool done, bool counted, bool distance, float dist, string firstChip, string secondChip, int marked, float since)
        {
            float ix = r.x + UxSdSep;
            float w = r.width - 24f;
            Color ac = Onboarding.ChapterColor[ch];
            Color rc = Loot.RarityColor(Onboarding.ChestRarity[ch]);

            if (counted)
            {
                // obHaveSeen remembers the last count shown. A pop and a pickup sound fire only
                // when the count rises from a real earlier value, never on the first frame after
                // the -1 reset. The pitch rises with progress: Have 3 of Need 5 gives 1 + 0.6*3/5
                // = 1.36.
                if (Onboarding.Have != obHaveSeen)
                {
                    if (obHaveSeen >= 0 && Onboarding.Have > obHaveSeen)
                    {
                        obPop = 1f;
                        Sfx.PlayPitch("pickup", 0.4f, 1f + 0.6f * Onboarding.Have / Onboarding.Need);
                    }
                    obHaveSeen = Onboarding.Have;
                }
                // The pop decays at 3 per second, so a full pop fades in about a third of a
                // second.
                obPop = Mathf.Max(0f, obPop - GuiDt * 3f);
                bool lv = Onboarding.Current != null && Onboarding.Current.goal == Onboarding.Goal.Level;
                string cnt = (lv ? "LV " : "") + Onboarding.Have + " / " + Onboarding.Need;
                float cntPx = ObPortraitPixel(1.6f + obPop * 0.6f);
                // The counter width sets where the bar starts. Because the text scale grows with
                // obPop, the bar shifts slightly while the counter pops.
                float cntW = PixelFont.Width(Loc.Raw(Loc.T(cnt)), cntPx) + 3 * cntPx;
                ObPortraitFooterText(ix + cntPx, y + 5f, cnt, cntPx, Color.Lerp(Art.Hex("fff3d6"), Color.white, obPop));
                float barX = ix + cntW + 10f;
                float barW = w - cntW - 10f;
                // The bar is skipped when the remaining width is too narrow, so on narrow layouts
                // only the counter shows.
                if (barW > UxHdAccount)
                {
                    Rect b = new Rect(barX, y + 6, barW, 10f);
                    // For level goals, progress counts whole levels past 1 plus the fraction of
                    // the current level over Need-1 spans. Level 3 with 50/100 xp and Need 5 gives
                    // (2 + 0.5) / 4 = 0.625. Other goals use Have/Need. The fill is clamped to
                    // 0..1 below.
                    float pr = lv ? ((p.level - 1) + Mathf.Clamp01((float)p.xp / p.XpToNext)) / Mathf.Max(1, Onboarding.Need - 1) : (float)Onboarding.Have / Onboarding.Need;
                    Rect(b, new Color(0, 0, 0, 0.5f));
                    Frame(b, new Color(ac.r, ac.g, ac.b, 0.5f), 1f);
                    Rect(new Rect(b.x + 1, b.y + 1, (b.width - 2) * Mathf.Clamp01(pr), b.height - 2), Color.Lerp(ac, Color.white, obPop));
                    regionHudOnboardingProgressBarRectPixels = RegionHudPixels(b);
                }
                y += 28f;
            }
            else
            {
                // Resetting to -1 means the next counted frame records the value silently instead
                // of popping.
                obHaveSeen = -1;
            }

            if (distance)
            {
                Color dc = chestMode ? rc : ac;
                ObDiamond(new Vector2(ix + 5, y + 11), 4, dc, true, 1f);
                ObPortraitFooterText(ix + UxDeskReadPx, y + 5f, Mathf.RoundToInt(dist) + " M", ObPortraitPixel(1.6f), dc);
                y += 24f;
            }

            // The small gap keeps the divider off the header when neither the counter nor the
            // distance row was drawn.
            if (!counted && !distance) y += 2f;
            Rect(new Rect(ix, y - 3, w, 1), new Color(ac.r, ac.g, ac.b, 0.18f));
            ObPortraitFooterText(ix + 2f, y + 4f, chestMode ? "INSIDE" : (done ? "EARNED" : "REWARD"), ObPortraitPixel(1.4f), done ? Art.Hex("8affc0") : Art.Hex("8f86a8"));
            y += 20f;

            Vector2 firstSize = ObPortraitChipSize(firstChip, w);
            Vector2 secondSize = ObPortraitChipSize(secondChip, w);
            // The two chips share a row only if both widths plus the 6 px gap fit in w; otherwise
            // the second chip goes under the first.
            bool sameRow = firstSize.x + secondSize.x + 6f <= w;
            // After completion the glow starts at 1 and fades linearly to 0 over 1.2 seconds. In
            // chest mode the first chip instead pulses between 0 and 0.6 and the coin chip stays
            // unlit.
            float glow = done ? Mathf.Clamp01(1f - since / 1.2f) : 0f;
            ObPortraitChip(ix, y, firstChip, chestMode ? rc : Art.Hex("b48cff"), false, chestMode ? 0.3f + 0.3f * Mathf.Sin(Time.unscaledTime * 4f) : glow, w);
            ObPortraitChip(sameRow ? ix + firstSize.x + 6f : ix, sameRow ? y : y + firstSize.y + 6f, secondChip, chestMode ? rc : Art.Hex("ffd34a"), true, chestMode ? 0f : glow, w);
            // obAnchor is the first chip's centre in GUI space. DrawObFlyers reads it as the
            // launch point, so it holds whatever the most recent footer draw left there.
            obAnchor = new Vector2(ix + firstSize.x * 0.5f, y + firstSize.y * 0.5f);
            y += (sameRow ? Mathf.Max(firstSize.y, secondSize.y) : firstSize.y + secondSize.y + 6f) + 6f;

            float ph = ObPortraitTrackHeight(w);
            DrawObTrack(new Rect(ix, y + 4, w, ph), marked, done);
            return y + 4 + ph;
        }

        /// <summary>
        /// Draws one bar segment for the intro slot and one per step, plus a chest after the last
        /// step of each chapter. marked segments are filled in; doneNow flashes the latest one.
        /// </summary>
        private void DrawObTrack(Rect r, int marked, bool doneNow)
        {
            regionHudOnboardingTrackMarkerCount = 0;
            regionHudOnboardingTrackRectPixels = RegionHudPixels(new Rect(r.x, r.y, r.width, 20));
            int n = Onboarding.Steps.Length + 1;
            float now = Time.unscaledTime;
            List<int> gates = new List<int>();
            // A gate is placed after step k when the next step belongs to another chapter or k is
            // the last step. The stored value k+1 is the segment index in the draw loop, and a
            // gate's position in the list is used as its chapter ordinal.
            for (int k = 0; k < Onboarding.Steps.Length; k++)
                if (k == Onboarding.Steps.Length - 1 || Onboarding.Steps[k + 1].chapter != Onboarding.Steps[k].chapter)
                    gates.Add(k + 1);
            // Each segment takes one unit of width and each chest 1.4 units. Example: 6 steps in 3
            // chapters of 2 gives n=7 and 3 gates, so 7 + 4.2 = 11.2 units; on a 224 px track one
            // unit is 20 px.
            float units = n + gates.Count * 1.4f;
            float unit = r.width / units;
            float x = r.x;
            float cy = r.y + 8;
            // chest is the ordinal of the chest being worked toward: the awaited chest, else the
            // current step's chapter. It is 3 when there is no current step, which marks all lower
            // chests as opened.
            int chest = Onboarding.AwaitChest ? Onboarding.ChestChapter : (Onboarding.Current != null ? Onboarding.Current.chapter : 3);
            for (int k = 0; k < n; k++)
            {
                // Segment 0 has no step, so it uses chapter 0's colour.
                int step = k - 1;
                Color c = step < 0 ? Onboarding.ChapterColor[0] : Onboarding.ChapterColor[Onboarding.Steps[step].chapter];
                bool done = k < marked;
                // Only the newest completed segment gets the whitened flash, and only when doneNow
                // is set.
                bool lastDone = doneNow && k == marked - 1;
                float sw = unit - 2f;
                Rect rt = new Rect(Mathf.Round(x), cy - 3, Mathf.Max(2, Mathf.Round(sw)), 6);
                if (regionHudOnboardingTrackMarkerCount < regionHudOnboardingTrackMarkerRectsPixels.Length) regionHudOnboardingTrackMarkerRectsPixels[regionHudOnboardingTrackMarkerCount++] = RegionHudPixels(rt);
                Rect(rt, done ? (lastDone ? Color.Lerp(c, Color.white, 0.6f) : c) : new Color(1, 1, 1, 0.08f));
                if (done) Rect(new Rect(rt.x, rt.y, rt.width, 2f), new Color(1, 1, 1, 0.3f));
                x += unit;
                int g = gates.IndexOf(k);
                if (g < 0) continue;
                Color rc = Loot.RarityColor(Onboarding.ChestRarity[g]);
                bool opened = g < chest || Onboarding.Finished;
                bool current = g == chest && !Onboarding.Finished;
                float scale = g == 3 ? 2.1f : 1.6f;
                float breath = current ? 1f + 0.12f * Mathf.Sin(now * 5f) : 1f;
                // In portrait mode the chest is shrunk so its 12*scale*breath footprint fits
                // inside its 1.4-unit slot, but never below 0.3 scale.
                if (RegionHudPortrait) scale = Mathf.Min(scale, Mathf.Max(0.3f, (unit * 1.4f - 2f) / (12 * breath)));
                Vector2 oc = new Vector2(x + unit * 0.7f, cy);
                // Gate 3 gets a larger chest and, while still closed, three faint halo diamonds
                // drawn largest first. In portrait mode the halo is limited to 0.65 of a unit.
                if (g == 3 && !opened)
                    for (int h = 3; h >= 1; h--)
                    {
                        float halo = 9 + h * 2 + Mathf.Sin(now * 3f) * 1.5f;
                        if (RegionHudPortrait) halo = Mathf.Min(halo, unit * 0.65f);
                        ObDiamond(oc, halo, new Color(rc.r, rc.g, rc.b, 0.08f), true, 1f);
                    }
                // The chest hit rect is a 12*scale*breath square centred on the chest, so it
                // pulses with the breathing current chest.
                if (regionHudOnboardingTrackMarkerCount < regionHudOnboardingTrackMarkerRectsPixels.Length) regionHudOnboardingTrackMarkerRectsPixels[regionHudOnboardingTrackMarkerCount++] = RegionHudPixels(new Rect(oc.x - 6 * scale * breath, oc.y - 6 * scale * breath, 12 * scale * breath, 12 * scale * breath));
                ObChest(oc, scale * breath, rc, opened);
                x += unit * 1.4f;
            }

            // Portrait layout wraps the next-chest caption and the final line to the track width
            // and stops here; the landscape texts below are not drawn.
            if (RegionHudPortrait)
            {
                float footerPx = ObPortraitPixel(1.3f);
                float nextY = r.y + 24f;
                string[] nextLines = ObPortraitLines(ObNextCaption(), r.width - 3f * footerPx, footerPx);
                foreach (string l in nextLines)
                {
                    ObPortraitFooterText(r.x + footerPx, nextY, l, footerPx, Art.Hex("a89fc0"));
                    nextY += ObPortraitLineHeight(footerPx);
                }
                if (nextLines.Length > 0) nextY += 4f;
                string[] finalLines = ObPortraitLines("FINAL: LEGENDARY", r.width - 3f * footerPx, footerPx);
                foreach (string l in finalLines)
                {
                    ObPortraitFooterText(r.x + footerPx, nextY, l, footerPx, Loot.RarityColor(Rarity.Legendary));
                    nextY += ObPortraitLineHeight(footerPx);
                }
                return;
            }
            int stepsLeft = Onboarding.StepsToChest();
            // The caption is empty when no steps remain, and then nothing is drawn on the left;
            // STEP is singular only for exactly one.
            string info = Onboarding.AwaitChest ? "OPEN IT!" : stepsLeft <= 0 ? "" : "NEXT CHEST IN " + stepsLeft + (stepsLeft == 1 ? " STEP" : " STEPS");
            if (info.Length > 0) PixelFont.Draw(r.x, r.y + 20, info, 1.3f, Art.Hex("a89fc0"), false, true, true);
            string fin = "FINAL: LEGENDARY";
            PixelFont.Draw(r.xMax - PixelFont.Width(fin, 1.3f), r.y + 20, fin, 1.3f, Loot.RarityColor(Rarity.Legendary), false, true, true);
        }

        /// <summary>
        /// Landscape chip: a fixed 20 px height and a width of the label plus 30 px. It returns the
        /// right edge so callers can place chips in a chain.
        /// </summary>
        private float ObChip(float x, float y, string label, Color col, bool coin, float glow)
        {
            // pill with icon + label, shrink-wrapped
            float w = PixelFont.Width(label, 1.5f) + 30f;
            float h = 20f;
            Rect r = new Rect(x, y, w, h);
            if (glow > 0) Rect(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), new Color(col.r, col.g, col.b, 0.35f * glow));
            Rect(r, new Color(col.r * 0.16f, col.g * 0.16f, col.b * 0.16f, 0.95f));
            Frame(r, new Color(col.r, col.g, col.b, 0.55f + glow * 0.45f), 1f);
            Vector2 ic = new Vector2(r.x + 11, r.center.y);
            if (coin)
            {
                Rect(new Rect(ic.x - 4, ic.y - 5, 8, 10), col);
                Rect(new Rect(ic.x - 5, ic.y - 4, 10, 8), col);
                Rect(new Rect(ic.x - 1, ic.y - 3, 2, 6), new Color(0.6f, 0.4f, 0.1f, 1));
            }
            else
            {
                // crystal
                ObDiamond(ic, 5, col, true, 1f);
                ObDiamond(ic, 2, Color.white, true, 1f);
            }
            PixelFont.Draw(r.x + 21, r.y + 6, label, 1.5f, Color.Lerp(Art.Hex("f2e8d5"), Color.white, glow), false, true, true);
            return r.xMax;
        }

        /// <summary>
        /// Draws a chest roughly 10u wide around c, with a dark outline one pixel larger than the
        /// body. scale multiplies u. An open chest shows a tinted glow with the lid lifted above
        /// it; a closed one shows the lid with a highlight and a lock in col.
        /// </summary>
        private void ObChest(Vector2 c, float u, Color col, bool open, float scale = 1f)
        {
            u *= scale;
            Color wood = Art.Hex("6a4a30"), metal = Art.Hex("ffd27a");
            // pixel chest: base box + lid
            Rect(new Rect(c.x - 5 * u - 1, c.y - 2 * u - 1, 10 * u + 2, 6 * u + 2), new Color(0, 0, 0, 0.6f));
            Rect(new Rect(c.x - 5 * u, c.y - 1 * u, 10 * u, 5 * u), wood);
            Rect(new Rect(c.x - 5 * u, c.y - 1 * u, 10 * u, 1 * u), metal); // rim
            Rect(new Rect(c.x - 4 * u, c.y - 1 * u, 1 * u, 5 * u), metal);
            Rect(new Rect(c.x + 3 * u, c.y - 1 * u, 1 * u, 5 * u), metal);
            if (open)
            {
                Rect(new Rect(c.x - 5 * u, c.y - 4 * u, 10 * u, 2 * u), new Color(col.r, col.g, col.b, 0.35f));
                Rect(new Rect(c.x - 5 * u, c.y - 5 * u, 10 * u, 1 * u), wood);
            }
            else
            {
                Rect(new Rect(c.x - 5 * u, c.y - 3 * u, 10 * u, 2 * u), wood);
                Rect(new Rect(c.x - 5 * u, c.y - 3 * u, 10 * u, 0.6f * u), new Color(1, 1, 1, 0.18f));
                Rect(new Rect(c.x - 1 * u, c.y - 2 * u, 2 * u, 2 * u), col); // lock
            }
        }

        /// <summary>
        /// Each flyer animates from its own start time f.at. Flyers with a future start are
        /// skipped, and nothing here removes finished ones.
        /// </summary>
        private void DrawObFlyers(Player p)
        {
            if (!Show12(HudPart12.Notices)) return;
            // the promise pays off: coins + xp flying from the npc to their new places
            if (Onboarding.Flyers.Count == 0) return;
            float now = Time.unscaledTime;
            Vector2 balAt = new Vector2(VW / 2f, VH - 19f);
            // Gold flies to a point just right of the kill counter text, whose width decides x. XP
            // flies to the bottom centre of the screen.
            Vector2 slotAt = new Vector2(168 + PixelFont.Width(Game.Kills.ToString(), 2.2f) + 8, 105);
            foreach (Onboarding.Flyer f in Onboarding.Flyers)
            {
                float age = now - f.at;
                if (age < 0) continue;
                Color col = f.gold ? Art.Hex("ffd34a") : Art.Hex("b48cff");
                Vector2 from = obAnchor + (f.gold ? new Vector2(70, 0f) : Vector2.zero);
                Vector2 to = (f.gold ? slotAt : balAt);
                // The control point of a quadratic Bezier pulls gold arcs down-right and XP arcs
                // up-right of the midpoint, so the two kinds travel on different curves.
                Vector2 ctl = (from + to) / 2f + new Vector2(f.gold ? 120 : 160, f.gold ? 40 : -120);
                if (age < 1.1f)
                {
                    // The "+amount" label rises 26 px per second and fades out between 0.7 and 1.1
                    // seconds; lucky flyers use a larger scale.
                    float dim = 1f - Mathf.Clamp01((age - 0.7f) / 0.4f);
                    PixelFont.Draw(from.x + (f.gold ? 10 : 0), from.y - UxPauseSessionTitle - age * 26, "+" + f.amount + (f.gold ? "" : " XP"), f.lucky ? 2.4f : 2f,
                        new Color(col.r, col.g, col.b, dim), true, true, true);
                }
                // Five particles leave 0.05 s apart and each flight lasts 0.8 s. The smoothstep
                // ease t*t*(3-2t) makes them start and land slowly.
                for (int ci = 0; ci < 5; ci++)
                {
                    float t = Mathf.Clamp01((age - ci * 0.05f) / 0.8f);
                    if (t <= 0 || t >= 1) continue;
                    float ease = t * t * (3 - 2 * t);
                    // Each particle is drawn as a head (tt 0, size 4, with a black shadow) and two
                    // trailing copies that lag by 0.04 and 0.08 on the eased curve, sized 2 and 1
                    // at 0.45 alpha. The trail shadows are fully transparent.
                    for (int tt = 2; tt >= 0; tt--)
                    {
                        float tt2 = Mathf.Max(0, ease - tt * 0.04f);
                        Vector2 pos = (1 - tt2) * (1 - tt2) * from + 2 * (1 - tt2) * tt2 * ctl + tt2 * tt2 * to;
                        float u = tt == 0 ? 4 : 3 - tt;
                        ObDiamond(pos, u + 1, new Color(0, 0, 0, tt == 0 ? 0.5f : 0f), true, 1f);
                        ObDiamond(pos, u, new Color(col.r, col.g, col.b, tt == 0 ? 1f : 0.45f), true, 1f);
                    }
                }
                // On arrival, an outline diamond at the target grows from radius 6 to 16 while
                // fading over 0.3 seconds.
                if (age > 0.8f && age < 1.1f)
                {
                    float s = 1f - (age - 0.8f) / 0.3f;
                    ObDiamond(to, 6 + (1 - s) * 10, new Color(col.r, col.g, col.b, 0.5f * s), false, 2f);
                }
            }
        }

        /// <summary>
        /// Draws a keycap at least 26 px wide and returns its right edge for chaining. A held key
        /// drops 2 px onto its fixed shadow, takes a darkened tint of c and loses the bottom lip.
        /// </summary>
        private float ObKeycap(float x, float y, string label, bool held, Color c)
        {
            label = (label ?? "").ToUpperInvariant();
            float w = Mathf.Max(26f, PixelFont.Width(label, 1.6f) + 14);
            float h = 24f;
            float d = held ? 2f : 0f;
            Rect(new Rect(x, y + 3, w, h), new Color(0, 0, 0, 0.55f));
            Rect r = new Rect(x, y + d, w, h);
            Rect(r, held ? new Color(c.r * 0.55f, c.g * 0.55f, c.b * 0.55f, 1f) : new Color(0.16f, 0.15f, 0.22f, 1f));
            Rect(new Rect(r.x + 2, r.y + 2, r.width - 4, 2f), new Color(1, 1, 1, held ? 0.3f : 0.14f));
            Frame(r, held ? c : new Color(0.55f, 0.5f, 0.66f, 0.9f), 1f);
            if (!held) Rect(new Rect(r.x + 1, r.yMax - 4, r.width - 2, 3f), new Color(0, 0, 0, 0.35f)); // lip
            PixelFont.Draw(r.center.x, r.y + 7, label, 1.6f, held ? Color.white : Art.Hex("e8e0d0"), true, true, true);
            return x + w;
        }

        /// <summary>
        /// Tints a cached white diamond texture through GUI.color and restores the earlier colour
        /// afterward. Radius is rounded to whole pixels, and nothing is drawn when the cache
        /// refuses the size.
        /// </summary>
        private void ObDiamond(Vector2 c, float r, Color col, bool filled = true, float unit = 1f)
        {
            r = Mathf.Round(r);
            Texture2D t = DiamondTex((int)r, (int)Mathf.Max(1, Mathf.Round(unit)), filled);
            if (!t) return;
            Color save = GUI.color;
            GUI.color = col;
            GUI.DrawTexture(new Rect(c.x - r - unit * 0.5f, c.y - r - unit * 0.5f, t.width, t.height), t);
            GUI.color = save;
        }

        /// <summary>
        /// Builds or reuses a point-filtered diamond of radius r drawn in unit-sized steps. Radii
        /// outside 0..200 return null. The texture side is 2r+unit, so r=2, unit=1 gives 5 px: one
        /// pixel at the tips widening to all 5 at the middle row.
        /// </summary>
        private static Texture2D DiamondTex(int r, int unit, bool filled)
        {
            if (r < 0 || r > 200) return null;
            int key = (r * 8 + unit) * 2 + (filled ? 1 : 0);
            // The extra tex check catches cached textures that Unity has destroyed, which compare
            // as false, so they are rebuilt.
            if (diamondTex.TryGetValue(key, out Texture2D tex) && tex) return tex;
            int size = r * 2 + unit;
            tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            Color32[] px = new Color32[size * size];
            // Rows advance by unit. half shrinks by one pixel per pixel of distance from the
            // middle. An outline keeps the top and bottom rows solid and only unit-wide pixels at
            // each edge of the other rows.
            for (int p = -r; p <= r; p += unit)
            {
                int half = r - Mathf.Abs(p);
                int gy = p + r;
                bool solid = filled || Mathf.Abs(p) >= r - unit * 0.5f;
                for (int uy = 0; uy < unit && gy + uy < size; uy++)
                    for (int x = r - half; x < r + half + unit && x < size; x++)
                        if (solid || x < r - half + unit || x >= r + half)
                            px[(size - 1 - (gy + uy)) * size + x] = new Color32(255, 255, 255, 255);
            }
            tex.SetPixels32(px);
            // Apply with makeNoLongerReadable true uploads the pixels and frees the CPU copy, so
            // the texture cannot be edited afterward.
            tex.Apply(false, true);
            diamondTex[key] = tex;
            return tex;
        }

        /// <summary>
        /// Draws a check mark from eight cell offsets, in u-sized cells, that step down for three
        /// columns and then rise for five. A black pass 1 px larger on each side goes first as an
        /// outline, then the coloured cells, 1.5u tall, go on top.
        /// </summary>
        private void ObCheck(Vector2 at, float u, Color col)
        {
            int[,] s = new int[,]{{0,3},{1,4},{2,5},{3,4},{4,3},{5,2},{6,1},{7,0}};
            for (int i = 0; i < s.GetLength(0); i++)
                Rect(new Rect(at.x + s[i, 0] * u - 1, at.y + s[i, 1] * u - 1, u + 2, u + 2), new Color(0, 0, 0, 0.6f));
            for (int i = 0; i < s.GetLength(0); i++)
                Rect(new Rect(at.x + s[i, 0] * u, at.y + s[i, 1] * u, u, u * 1.5f), col);
        }

        private void DrawObPointer(Player p, Color c)
        {
            DrawTutorialPointer01(p, c);
        }

        /// <summary>
        /// Plays the front cinematic in the queue for 4.2 seconds and then dequeues it, so only one
        /// shows at a time and later ones wait their turn.
        /// </summary>
        private void DrawObCine()
        {
            if (Onboarding.Cines.Count == 0) return;
            Onboarding.Cine cc = Onboarding.Cines.Peek();
            float age = Time.unscaledTime - cc.at;
            if (age < 0) return;
            if (age > 4.2f) { Onboarding.Cines.Dequeue(); return; }
            // OnGUI runs several times per frame, so the sound fires only on a Repaint event and
            // the sounded flag keeps it to once. It plays even when the events part is hidden.
            if (!cc.sounded && Event.current.type == EventType.Repaint) { cc.sounded = true; Sfx.Play("levelup", 0.45f, 0.08f); }
            if (!Show12(HudPart12.Events)) return;
            if (TouchControls.Active)
            {
                DrawCineToast(cc.kicker, cc.title, cc.color, age, 4.2f);
                return;
            }
            // Fades in over 0.35 s, holds, and fades out over the last 0.6 s. slam is a cubic
            // ease-out that reaches 1 at 0.7 s and drives the line growth and title shrink.
            float fade = age < 0.35f ? age / 0.35f : (age > 3.6f ? (4.2f - age) / 0.6f : 1f);
            float slam = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / 0.7f), 3f);
            float cy = Mathf.Round(VH * (TouchControls.Active ? 0.30f : 0.40f));
            Color c = cc.color;
            // Six 8 px strips above and below the band step down in alpha to soften its edges.
            for (int i = 0; i < 6; i++)
            {
                float a = 1f - i / 6f;
                Rect(new Rect(0, cy - 66 - i * 8, VW, 8), new Color(0.01f, 0.01f, 0.03f, 0.05f * a * fade));
                Rect(new Rect(0, cy + 58 + i * 8, VW, 8), new Color(0.01f, 0.01f, 0.03f, 0.05f * a * fade));
            }
            Rect(new Rect(0, cy - 66, VW, 124), new Color(0.01f, 0.01f, 0.03f, 0.32f * fade));
            float kw = PixelFont.Width(cc.kicker, 2f) / 2f + 18f;
            // The decorative lines grow to 260 px outward from either side of the kicker text,
            // with a diamond riding each outer end.
            float line = 260f * slam;
            Color cl = new Color(c.r, c.g, c.b, 0.85f * fade);
            Rect(new Rect(VW / 2f - kw - line, cy - 41, line, 2), cl);
            Rect(new Rect(VW / 2f + kw, cy - 41, line, 2), cl);
            ObDiamond(new Vector2(VW / 2f - kw - line, cy - 40), 4f, cl, true, 1f);
            ObDiamond(new Vector2(VW / 2f + kw + line, cy - 40), 4f, cl, true, 1f);
            PixelFont.Draw(VW / 2f, cy - 47, cc.kicker, 2f, new Color(c.r, c.g, c.b, fade), true, true, true);
            float h = 5.2f + (1f - slam) * 0.8f;
            string title = cc.title.ToUpperInvariant();
            // The title scale starts at 6.0, settles to 5.2, and is capped so its width at that
            // scale fits VW minus 80 px.
            h = Mathf.Min(h, (VW - 80) / Mathf.Max(1, PixelFont.Width(title, 1)));
            PixelFont.Draw(VW / 2f + 3, cy - 18 + 3, title, h, new Color(0, 0, 0, 0.6f * fade), true, false, true);
            PixelFont.Draw(VW / 2f, cy - UxPauseSessionTitle, title, h, new Color(Mathf.Lerp(c.r, 1, 0.35f), Mathf.Lerp(c.g, 1, 0.35f), Mathf.Lerp(c.b, 1, 0.35f), fade), true, true, true);
            if (!string.IsNullOrEmpty(cc.sub)) Text(new Rect(0, cy + 26, VW, 26), cc.sub, 18, new Color(0.93f, 0.89f, 0.8f, fade), TextAnchor.MiddleCenter, true);
        }

        /// <summary>
        /// Draws an octagonal seal at c in u-pixel units, with alpha scaling every colour. Its
        /// three halo rings pulse between 0.05 and 0.09 alpha about every 2.9 seconds.
        /// </summary>
        private void TaoSeal(Vector2 c, float u, float alpha)
        {
            Color jade = Art.Hex("6ac8ff"), deep = Art.Hex("0d2533"), gold = Art.Hex("e9cf94");
            float pulse = (Mathf.Sin(Time.unscaledTime * 2.2f) + 1f) * 0.5f;
            jade.a = alpha; deep.a = 0.92f * alpha; gold.a = alpha;
            // halo: three rings, soft pulse behind the disc
            for (int h = 3; h >= 1; h--)
                ObOctagon(c, (13 + h * 2) * u, u, new Color(jade.r, jade.g, jade.b, (0.05f + pulse * 0.04f) * alpha), true);
            ObOctagon(c, 13 * u, u, deep, true); // disc
            ObOctagon(c, 13 * u, u, jade, false);
            ObOctagon(c, 11 * u, u, new Color(jade.r, jade.g, jade.b, 0.45f * alpha), false);
            // 8 compass beads: cardinals are 4px sausages, diagonals round dots
            for (int i = 0; i < 8; i++)
            {
                // Angles start straight up and go clockwise in 45° steps, so even indices are
                // cardinals and odd indices are diagonals.
                float ang = i * Mathf.PI / 4f;
                Vector2 dir = new Vector2(Mathf.Sin(ang), -Mathf.Cos(ang));
                bool card = i % 2 == 0;
                for (int s = 0; s < 3; s++)
                {
                    // Each direction gets three beads at radii 15.5u, 17.1u and 18.7u, just
                    // outside the 13u disc.
                    Vector2 bp = c + dir * (15.5f + s * 1.6f) * u;
                    float w = card ? 4 * u : 3 * u, h = u;
                    bool dot = s == 1 && i % 2 == 1;
                    if (Mathf.Abs(dir.x) > 0.9f) { float tmp = w; w = h; h = tmp; } // cardinal trails lie along their bead
                    // Diagonal beads are 1.6u squares. Their middle bead is drawn at 0.4 alpha
                    // instead of 0.85.
                    if (!card) { w = 1.6f * u; h = 1.6f * u; }
                    if (dot && card) continue;
                    Rect(new Rect(Mathf.Round(bp.x - w / 2), Mathf.Round(bp.y - h / 2), w, h), new Color(jade.r, jade.g, jade.b, (dot ? 0.4f : 0.85f) * alpha));
                }
            }
            // glyph: censer
            float gx = c.x, gy = c.y + u;
            // The censer glyph sits one unit below the centre: two handles and a top bar above a
            // 10u by 8u body, with a highlight rim, a shaded bottom row and two dark cut-outs.
            Rect(new Rect(gx - 3 * u, gy - 7 * u, u, 4 * u), gold);
            Rect(new Rect(gx + 2 * u, gy - 7 * u, u, 4 * u), gold);
            Rect(new Rect(gx - 2 * u, gy - 8 * u, 4 * u, u), gold);
            Rect(new Rect(gx - 5 * u, gy - 3 * u, 10 * u, 8 * u), gold);
            Rect(new Rect(gx - 5 * u, gy - 3 * u, 10 * u, u), new Color(1, 1, 1, 0.35f * alpha)); // rim catch
            Rect(new Rect(gx - 5 * u, gy + 4 * u, 10 * u, u), new Color(0.45f, 0.32f, 0.16f, alpha)); // lower shade
            Rect(new Rect(gx - u, gy - 1 * u, 2 * u, 2 * u), deep); // eye
            Rect(new Rect(gx - u * 0.5f, gy + u, u, 2 * u), deep); // leg
        }

        /// <summary>
        /// Builds an octagon from u-tall rows from -r to r. The corners are cut at 45° over the
        /// outer 0.42r, so row widths shrink one-for-one there and are snapped to multiples of u.
        /// </summary>
        private void ObOctagon(Vector2 c, float r, float u, Color col, bool filled)
        {
            float cut = r * 0.42f;
            for (float y = -r; y < r; y += u)
            {
                float d = Mathf.Abs(y + u * 0.5f);
                // d is the row centre's distance from the middle. Example r=13, u=1, top row: cut
                // 5.46, d 12.5, half = 13 - (12.5 - 7.54) ≈ 8.04, snapped to 8.
                float half = d > r - cut ? r - (d - (r - cut)) : r;
                half = Mathf.Round(half / u) * u;
                // Filled rows span the full width. Outline rows draw only the two edge pieces,
                // except the cap rows at the very top and bottom, which span the full width.
                if (filled)
                    Rect(new Rect(c.x - half, c.y + y, half * 2, u), col);
                else if (d > r - u) // cap rows span the full width (top/bottom edges)
                    Rect(new Rect(c.x - half, c.y + y, half * 2, u), col);
                else
                {
                    // side cuts show a 1.5u chamfer step in the corner rows
                    float w = d > r - cut - u ? u * 1.5f : u;
                    Rect(new Rect(c.x - half, c.y + y, w, u), col);
                    Rect(new Rect(c.x + half - w, c.y + y, w, u), col);
                }
            }
        }
    }
}
