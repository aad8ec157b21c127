/*
 * Draws the onboarding journey card in the HUD on each GUI pass. It draws either a folded chip
 * with the progress count or the full card: kicker, title, hint, a row of controls, progress and
 * distance, reward chips, a step spine and a paid-step toast. As it draws, DrawObCard writes each
 * text's string, pixel scale and screen rect into the regionHudOnboarding* fields, which it clears
 * at the start of every call. The portrait layout is measured first, through ObPortraitLines,
 * ObPortraitFooterHeight and ObPortraitTrackHeight, so the card's height fits the stacked footer
 * drawn later. The fields obHaveSeen and obPop persist across frames to animate progress ticks,
 * and left clicks on the chip or the fold badge toggle Onboarding.SetFolded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Draws the card for player p, step s and chapter index ch. ch indexes ChapterColor,
        /// ChestRarity, Numerals and Chapters, and values below 3 count as chapter chests while any
        /// other value is the final chest. Each early return, whether on overlap, a fold click or a
        /// UX hand-off, skips every later piece of drawing.
        /// </summary>
        void DrawObCard(Player p, Onboarding.Step s, int ch)
        {
            // The footer count is incremented by ObPortraitFooterText, so it and the other export
            // counts must be zeroed before anything is drawn this frame, or stale entries from the
            // last frame would stay counted.
            regionHudOnboardingTrackMarkerCount =
                regionHudOnboardingRewardChipCount =
                    regionHudOnboardingFooterTextCount = 0;
            regionHudOnboardingFoldedTextRectPixels = default;
            regionHudOnboardingFoldedPixelScale = 0;
            regionHudOnboardingFoldedText = null;
            regionHudOnboardingProgressBarRectPixels = default;
            regionHudOnboardingTrackRectPixels = default;
            bool chest = Onboarding.AwaitChest;
            Color accent = Onboarding.ChapterColor[ch];
            Color rarityColor = Loot.RarityColor(Onboarding.ChestRarity[ch]);
            float now = Time.unscaledTime;
            // justDone means the step at the current Index has just paid, so the card shows it as
            // earned rather than as the current goal. It is never set while a chest is awaited.
            bool justDone = !chest && Onboarding.JustDone == Onboarding.Index;
            float x = 16f, y = NoticeJourneyY10(142f);
            float width = TouchControls.Active ? 360f : 420f;
            width = RegionHudOnboardingWidth(x, width);
            // march counts every step plus one more stop. With 10 steps, march is 11; Index 3
            // shows 4/11, Index 3 just done shows 5/11, and Index 10 just done is capped at
            // min(11, 12) = 11.
            int march = Onboarding.Steps.Length + 1;
            int progress = Mathf.Min(march, Onboarding.Index + 1 + (justDone ? 1 : 0));

            // The folded state squares the chest badge into a corner chip: just the progress
            // count and a tap target, still one click from reopening the step.
            if (UxHudOn)
            {
                // In the UX HUD a folded or collapsed card is drawn entirely by UxGhJourneyLine,
                // and nothing below runs.
                if (Onboarding.Folded || !uxObExpanded)
                {
                    UxGhJourneyLine(p, s, ch, chest, x, y, width);
                    return;
                }
            }
            if (Onboarding.Folded)
            {
                string text = "JOURNEY  " + progress + "/" + march;
                // The folded chip is itself generously sized (46px on the compact testbed)
                // while the region notice width is capped. Size the portrait text and
                // hit/debug rect from the actual text width so it cannot overflow.
                float fullTextWidth = PixelFont.Width(text, 1.7f) + 58f;
                // The two-line form is used only when all three conditions hold. It shows the word
                // and the count stacked in a 46px-tall chip instead of on one line.
                bool shortPortraitText = RegionHudPortrait && streamTotemVisible
                    && fullTextWidth > width;
                // journeyText stays null outside the short portrait form and is only read inside
                // that branch.
                string journeyText = shortPortraitText ? Loc.T("JOURNEY  ").TrimEnd() : null;
                float portraitTextWidth = shortPortraitText
                    ? Mathf.Min(width, PixelFont.Width(Loc.Raw(journeyText), 1.7f) + 58f)
                    : fullTextWidth;
                Rect c = new Rect(x, y, portraitTextWidth,
                    shortPortraitText ? 46f : VipGlyphPitch07);
                // The overlap test runs before Block and before any drawing, so a hidden chip
                // exports an empty rect.
                if (NoticeContextOverlap10(c)) { regionHudOnboardingRectPixels = default; return; }
                regionHudOnboardingRectPixels = RegionHudPixels(c); Block(c);
                // badgeHover is only ever set here, never cleared.
                bool hover = c.Contains(mouse);
                if (hover) badgeHover = true;
                Rect(new Rect(c.x + 2, c.y + 3, c.width, c.height), new Color(0, 0, 0, .35f));
                Rect(c, new Color(.03f, .025f, .06f, hover ? .95f : .84f));
                Frame(c, new Color(accent.r, accent.g, accent.b, hover ? .95f : .55f), 1);
                Rect(new Rect(c.x, c.y, 3, c.height), accent);
                ObDiamond(new Vector2(c.x + 20f, c.center.y), 4f, chest ? rarityColor : accent, true);
                if (shortPortraitText)
                {
                    // The word is fitted into the chip width less 44px (the 34px text inset plus a
                    // margin), capped at 1.7. For example, a 120px chip and a word 50 units wide
                    // at scale 1 give 76 / 52 ≈ 1.46.
                    float journeyScale = Mathf.Min(1.7f,
                        (c.width - 44f) / (PixelFont.Width(Loc.Raw(journeyText), 1f) + 2f));
                    PixelFont.Draw(c.x + 34f, c.y + 8f, Loc.Raw(journeyText), journeyScale,
                        hover ? Color.white : Art.Hex("e8e0d0"), false, true, true);
                    PixelFont.Draw(c.x + 34f, c.y + 28f, Loc.Raw(progress + "/" + march), 1.45f,
                        Art.Hex("b9aecb"), false, true, true);
                    regionHudOnboardingFoldedText = journeyText + "\n" + progress + "/" + march;
                    regionHudOnboardingFoldedPixelScale = Mathf.Min(journeyScale, 1.45f) * ui;
                    float journeyEnd = c.x + 34f + PixelFont.Width(Loc.Raw(journeyText), journeyScale) + 2f * journeyScale;
                    float progressEnd = c.x + 34f + PixelFont.Width(Loc.Raw(progress + "/" + march), 1.45f) + 2.9f;
                    // One exported rect spans both lines, from the first line's top to the second
                    // line's baseline plus nine glyph rows at 1.45.
                    regionHudOnboardingFoldedTextRectPixels = RegionHudPixels(UnityEngine.Rect.MinMaxRect(
                        c.x + 34f - Mathf.Max(journeyScale, 1.45f),
                        c.y + 8f - journeyScale,
                        Mathf.Max(journeyEnd, progressEnd),
                        c.y + 28f + 1.45f * 9f));
                }
                else
                {
                    PixelFont.Draw(c.x + 34f, c.y + 10f, text, 1.7f,
                        hover ? Color.white : Art.Hex("e8e0d0"), false, true, true);
                    regionHudOnboardingFoldedText = Loc.T(text);
                    regionHudOnboardingFoldedPixelScale = 1.7f * ui;
                    regionHudOnboardingFoldedTextRectPixels = RegionHudPixels(new Rect(c.x + 34f - 1.7f, c.y + 10f - 1.7f,
                        PixelFont.Width(text, 1.7f) + 5.1f, 17f));
                }
                // Setting clicked to false consumes the click, so no other widget handles the same
                // press this frame.
                if (hover && clicked && clickButton == 0) { clicked = false; Onboarding.SetFolded(false); Sfx.Play("ui", .5f, .08f); }
                return;
            }

            // An open chest IS the step's destination, so the card asks you to walk up to it.
            string kicker, title, hint;
            if (chest)
            {
                // Chapters 0 to 2 end in a chapter chest named by its rarity, and any later ch
                // gets the final legendary wording.
                kicker = ch < 3 ? "CHAPTER " + Onboarding.Numerals[ch] + " COMPLETE" : "THE JOURNEY'S END";
                title = ch < 3 ? "Open your chapter chest" : "Open the legendary chest";
                hint = ch < 3
                    ? "Walk up to the chest. It holds a " + Onboarding.ChestRarity[ch] + " item picked for your class, and gold."
                    : "Walk up to the chest. It holds a Legendary for your class - with a power no other item has.";
            }
            else
            {
                kicker = "CHAPTER " + Onboarding.Numerals[ch] + "  ·  " + Onboarding.Chapters[ch];
                title = s.title;
                // Touch wording is used only when touch is active and the step has non-empty touch
                // copy; otherwise the desktop hint is used.
                hint = TouchControls.Active && !string.IsNullOrEmpty(s.touch) ? s.touch : s.hint;
                // Desktop talks the desktop: touch has its own wording above (it doubles
                // as a button to tap), and these are the only two helps that named a key.
                if (s.goal == Onboarding.Goal.Equip && !TouchControls.Active)
                    hint = "Open the bag (" + Keybinds.Label(GameInput.K.I) + ") and click an item to wear it. Hold Shift over an item to compare.";
                // The count-3 level step gets its own copy, which names the talent key on desktop
                // and lists the talent levels on touch.
                if (s.goal == Onboarding.Goal.Level && s.n == 3)
                    hint = TouchControls.Active
                        ? "Every level makes you stronger. New talents open at levels 5, 10, 15, 20, 30 and 40 - tap the TALENT badge or MENU > TALENTS."
                        : "Every level makes you stronger and gives a talent point - spend it with " + Keybinds.Label(GameInput.K.T) + ".";
            }
            string hintText = Loc.T(hint);

            // A step's controls are on the card as keycaps, which makes the card variable-height.
            float compactW = width - UxSdBar;
            string titleText = Loc.T(title).ToUpperInvariant();
            // In portrait the title wraps into the measured zone rather than
            // shrinking below the legible minimum or running behind the badges.
            float titleHeaderPixel = 2.3f;
            float titleBottom = UxTabsButtonH;
            string[] titleLines = { titleText };
            if (RegionHudPortrait)
            {
                float titleRoom = width - 63f - (justDone ? 28 : 0);
                // titleMinPixel is the smallest scale at which pixel × 7 × ui still reaches 10.02.
                // ObPortraitPixel uses the same floor.
                float titleMinPixel = 10.02f / (7f * ui);
                // First the title is fitted to one line within titleRoom, capped at 2.3.
                titleHeaderPixel = Mathf.Min(2.3f,
                    titleRoom / (PixelFont.Width(Loc.Raw(titleText), 1f) + 3f));
                // If that scale is too small, the title wraps instead. It starts at
                // max(titleMinPixel, 2) and shrinks by 0.06 per attempt, for up to 40 attempts,
                // until it fits in two lines or reaches the minimum. Past that it may keep three
                // or more lines.
                if (titleHeaderPixel < UxSdSep / (7f * ui))
                {
                    titleHeaderPixel = Mathf.Max(titleMinPixel, 2f);
                    for (int attempt = 0; attempt < 40; attempt++)
                    {
                        titleLines = ObPortraitLines(Loc.Raw(titleText),
                            titleRoom - 3f * titleHeaderPixel, titleHeaderPixel);
                        if (titleLines.Length <= 2 || titleHeaderPixel <= titleMinPixel) break;
                        titleHeaderPixel = Mathf.Max(titleMinPixel, titleHeaderPixel - 0.06f);
                    }
                }
                // The first line takes 10 × pixel, and each extra line adds a full line height.
                // titleBottom sits 7px below it and never above UxTabsButtonH.
                float titleHeight = 10f * titleHeaderPixel
                    + (titleLines.Length - 1) * ObPortraitLineHeight(titleHeaderPixel);
                titleBottom = Mathf.Max(UxTabsButtonH,
                    UxHdAccount - titleHeaderPixel + titleHeight + 7f);
            }
            float bodyY = RegionHudPortrait ? titleBottom + 6f : 58f;
            // Word wrap is switched on only to measure the hint at font size 14 over compactW,
            // then switched off again so other text drawn with the shared style is unaffected.
            style.wordWrap = true;
            style.fontSize = 14;
            float hintH = Mathf.Ceil(style.CalcHeight(new GUIContent(hintText), compactW));
            style.wordWrap = false;
            // Keycaps appear only on desktop and only when the step lists keys.
            bool hasKeys = !chest && s.keys != null && !TouchControls.Active;
            bool needsProgress = !chest && Onboarding.Need > 0;
            bool targetVisible = Onboarding.Target(p, out Vector3 objective);
            float distanceToTarget = targetVisible
                ? new Vector2(objective.x - p.Pos.x, objective.z - p.Pos.z).magnitude : 0f;
            // Distance counts only at 3.5 units or more, measured on the ground plane (x and z),
            // so the row disappears once the player is close.
            bool showComputedTrack = hasKeys || needsProgress
                                     || (targetVisible && distanceToTarget >= 3.5f);
            // This is the landscape height. With a 34px hint and the row shown it is 58 + 34 + 36
            // + 28 + 40 = 196.
            float foldOut = 58f + hintH
                            + (showComputedTrack ? 36f : 4f) + 28f + 40f;
            int pendingRewardXp = 0, pendingRewardGold = 0;
            if (!chest)
            {
                // A just-paid step shows the amounts it actually paid. Any other step asks Preview
                // what it would pay, and a chest leaves both amounts at 0.
                if (justDone)
                {
                    pendingRewardXp = Onboarding.PaidXp;
                    pendingRewardGold = Onboarding.PaidGold;
                }
                else
                    Onboarding.Preview(p, out pendingRewardXp, out pendingRewardGold);
            }
            // These two labels feed the portrait footer measure. The landscape branch builds its
            // chip labels again from the same data.
            string firstReward = chest
                ? Onboarding.ChestRarity[ch] == Rarity.Legendary ? "LEGENDARY ITEM"
                : Onboarding.ChestRarity[ch] == Rarity.Rare ? "RARE ITEM" : "MAGIC ITEM"
                : "+" + pendingRewardXp + " XP";
            string secondReward = chest ? "+ GOLD" : "+" + pendingRewardGold;
            // The paid-step toast shows for 2.2s after the step pays.
            bool justDonePop = Onboarding.Lucky != null
                && now >= Onboarding.LuckyAt && now - Onboarding.LuckyAt < 2.2f;
            // Portrait stacks the footer rows, so the card is measured from them.
            if (RegionHudPortrait)
                foldOut = bodyY + hintH + 2f
                          + ObPortraitFooterHeight(
                            width - 24f, needsProgress,
                            targetVisible && distanceToTarget >= 3.5f,
                            firstReward, secondReward)
                          + 8f + (justDonePop ? 20f : 0f);
            // The final height is known only here, so the overlap check for the full card waits
            // until the portrait footer has been measured.
            Rect r = new Rect(x, y, width, foldOut);
            if (NoticeContextOverlap10(r))
            {
                regionHudOnboardingRectPixels = default;
                return;
            }
            regionHudOnboardingRectPixels = RegionHudPixels(r); Block(r);
            if (UxHudOn) UxGhJourneyCollapse(r);
            Rect(new Rect(r.x + 3, r.y + 4, r.width, r.height), new Color(0, 0, 0, .38f));
            Rect(r, new Color(.03f, .025f, .06f, .88f));
            // Corner glow + a border always in the chapter accent, the rarity colour for a chest beat.
            for (int i = 0; i < 5; i++) Rect(new Rect(r.x, r.y, 90 - i * 16, r.height), new Color(accent.r, accent.g, accent.b, .03f));
            Frame(r, new Color(accent.r * .5f, accent.g * .5f, accent.b * .5f, .9f), 2);
            Rect(new Rect(r.x, r.y, r.width, 3), chest ? rarityColor : accent);
            // An open chest also gets a slow pulse so "walk up and tap it" is unmissable.
            if (chest)
            {
                // The alpha swings between 0.06 and 0.54, because the sine term gives 0.02 to 0.18
                // and it is then multiplied by 3.
                float pulse = .1f + .08f * Mathf.Sin(now * 4f);
                Frame(new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6), new Color(rarityColor.r, rarityColor.g, rarityColor.b, pulse * 3f), 2);
            }

            // The number line each card draws along: the chapter's steps spaced evenly,
            // already-earned stops filled and a chest always a chest.
            float tx = r.x + 24f, ty0 = r.y + 22f;
            // The spine ends just above where the controls row ends, so its length follows the
            // hint height.
            float ty = r.y + bodyY + hintH + (showComputedTrack ? 36 : 4) - 6f;
            if (!chest)
            {
                // first is the lowest step index in chapter ch and count is how many steps match.
                // Stops are then drawn for the consecutive indices first to first + count − 1.
                int first = 0, count = 0;
                for (int i = 0; i < Onboarding.Steps.Length; i++)
                    if (Onboarding.Steps[i].chapter == ch) { if (count == 0) first = i; count++; }
                Rect(new Rect(tx - 1, ty0, 2, ty - ty0), new Color(accent.r, accent.g, accent.b, .25f));
                // Spine segments between checkpoint diamonds: accent from the start to
                // each earned stop, accent-dim in front of it.
                for (int i = 0; i < count; i++)
                {
                    int step = first + i;
                    // Stops are spread evenly from ty0 to ty, and a single stop sits in the
                    // middle. With 4 stops from 100 to 190 they land at 100, 130, 160 and 190.
                    float py = count == 1 ? (ty0 + ty) / 2f
                             : Mathf.Lerp(ty0, ty, i / (float)(count - 1));
                    // A stop counts as earned once passed, or when it is the current one and just
                    // paid. Only an unpaid current stop gets the pulsing marker.
                    bool earned = step < Onboarding.Index || (step == Onboarding.Index && justDone);
                    bool current = step == Onboarding.Index && !justDone;
                    // Every earned stop redraws the bright spine from the top down to itself, so
                    // the bright part reaches the last earned stop.
                    if (earned) Rect(new Rect(tx - 1, ty0, 2, py - ty0), accent);
                    if (earned)
                        ObDiamond(new Vector2(tx, py), 5f, accent);
                    else if (current)
                    {
                        // Current stop: larger, white-centred diamond with a pulse halo.
                        float pulse = (Mathf.Sin(now * 4f) + 1f) * 0.5f;
                        // The halo is 7 or 8 units wide, because the 0–1 pulse is rounded.
                        ObDiamond(new Vector2(tx, py), 7f + Mathf.Round(pulse), new Color(accent.r, accent.g, accent.b, .35f));
                        ObDiamond(new Vector2(tx, py), 5f, Color.white);
                        ObDiamond(new Vector2(tx, py), 3f, accent);
                    }
                    else
                        ObDiamond(new Vector2(tx, py), 4f, new Color(accent.r, accent.g, accent.b, .45f), false);
                }
            }
            else
                ObChest(new Vector2(tx, (ty0 + ty) / 2f), 2f, rarityColor, false, 1f + .15f * Mathf.Sin(now * 6f));

            // Chapter kicker + step count, then the prize in its own rarity's colour.
            float kx = r.x + 46f;
            string kickerCount = progress + "/" + march;
            Rect chapterBadgeRect = new Rect(r.xMax - UxHdAccount, r.y + 8f, 20, UxPauseSessionTitle);
            // The step count is right-aligned 8px before the fold badge, and the kicker must end
            // before it.
            float kickerX = chapterBadgeRect.x - 8f - PixelFont.Width(kickerCount, 1.5f);
            // The kicker shares one line with the step count. Shrink its pixel
            // scale to the measured slot so it cannot run into the count.
            float kickerScale = 1.5f;
            if (RegionHudPortrait)
            {
                kicker = "CHAPTER " + Onboarding.Numerals[ch];
                // The available width is floored at 1 so the scale division never gets zero or a
                // negative slot.
                float available = Mathf.Max(1f, kickerX - 9f - kx);
                kickerScale = Mathf.Min(kickerScale, available /
                    (PixelFont.Width(Loc.Raw(Loc.T(kicker)), 1f) + 3f));
            }
            regionHudOnboardingKickerText = Loc.T(kicker);
            regionHudOnboardingKickerPixelScale = kickerScale * ui;
            // The exported rect pads the text by one pixel unit on the left and top and adds 3
            // units of width, the same padding used for every exported text rect here.
            regionHudOnboardingKickerRectPixels = RegionHudPixels(new Rect(kx - kickerScale, r.y + UxSdSep - kickerScale,
                PixelFont.Width(Loc.Raw(regionHudOnboardingKickerText), kickerScale) + 3f * kickerScale,
                10f * kickerScale));
            PixelFont.Draw(kx, r.y + UxSdSep, Loc.Raw(regionHudOnboardingKickerText), kickerScale,
                chest ? rarityColor : accent, false, true, true);
            PixelFont.Draw(kickerX, r.y + UxSdSep, kickerCount, 1.5f, Art.Hex("8f86a8"), false, true, true);

            // A small tap target that folds the card back to its chip.
            Rect f = chapterBadgeRect;
            bool fHover = f.Contains(mouse);
            if (fHover) badgeHover = true;
            Rect(f, new Color(1, 1, 1, fHover ? .12f : .04f));
            Frame(f, new Color(accent.r, accent.g, accent.b, fHover ? .9f : .4f));
            Rect(new Rect(f.x + 5, f.center.y - 1, 10, 2), fHover ? Color.white : Art.Hex("c8c0b0"));
            // A fold click returns at once, so the title, hint and footer are not drawn this
            // frame.
            if (fHover && clicked && clickButton == 0)
            {
                clicked = false;
                Onboarding.SetFolded(true);
                Sfx.Play("ui", .4f, .08f);
                return;
            }

            // Title + body: goal copy normally so you learn what the reward is FOR, a checked
            // green title for the moment a step pays.
            float popElapsed = now - Onboarding.DoneAt;
            Color titleColor = justDone ? Art.Hex("8affc0") : chest ? Color.Lerp(rarityColor, Color.white, .45f) : Art.Hex("fff3d6");
            float titleX = kx;

            if (justDone)
            {
                // The check mark drops 4px into place over the first 0.18s after the step pays.
                float chk = Mathf.Clamp01(popElapsed / .18f);
                ObCheck(new Vector2(kx + 2, r.y + 32 - (1 - chk) * 4), 2.5f, titleColor);
                titleX = kx + 28f;
                // The step COMPLETE has status, but this sweep is purely celebratory ornament.
                obSweep = Mathf.Clamp01(popElapsed / .55f);
                if (obSweep < 1f)
                    Rect(new Rect(r.x + (r.width - 70f) * obSweep, r.y + 3, 70f, r.height - 5), new Color(1, 1, 1, .10f * (1f - obSweep)));
            }

            string titleDisplay = titleText;
            float titleWidth = RegionHudPortrait
                ? PixelFont.Width(Loc.Raw(titleDisplay), 1f) + 3f
                : PixelFont.Width(titleDisplay, 1);
            // Both branches cap the scale at 2.3. The landscape title shrinks to fit between
            // titleX and the right edge less a 16 or 17px margin, and Max(1, …) guards against an
            // empty title.
            float titleScale = Mathf.Min(RegionHudPortrait ? 2.3f : 2.3f,
                (r.xMax - (RegionHudPortrait ? 17 : 16) - titleX) / Mathf.Max(1f, titleWidth));
            regionHudOnboardingTitleText = titleDisplay;
            regionHudOnboardingTitlePixelScale = titleScale * ui;
            regionHudOnboardingTitleRectPixels = RegionHudPixels(new Rect(titleX - titleScale, r.y + UxHdAccount - titleScale,
                PixelFont.Width(Loc.Raw(titleDisplay), titleScale) + 3f * titleScale,
                10f * titleScale));
            // Portrait overwrites the title fields set just above with the wrapped lines and scale
            // measured earlier.
            if (RegionHudPortrait)
            {
                float titleLineHeight = ObPortraitLineHeight(titleHeaderPixel);
                regionHudOnboardingTitleText = string.Join("\n", titleLines);
                regionHudOnboardingTitlePixelScale = titleHeaderPixel * ui;
                regionHudOnboardingTitleLineCount = titleLines.Length;
                float titleRectWidth = 0f;
                float titleLineY = r.y + UxHdAccount;
                for (int titleLineIndex = 0; titleLineIndex < titleLines.Length;
                     titleLineIndex++)
                {
                    string titleLine = titleLines[titleLineIndex];
                    float rectWidth = PixelFont.Width(Loc.Raw(titleLine), titleHeaderPixel) + 3f * titleHeaderPixel;
                    titleRectWidth = Mathf.Max(titleRectWidth, rectWidth);
                    // Line rects are recorded only up to the array's capacity, but every line is
                    // still drawn.
                    if (titleLineIndex < regionHudOnboardingTitleLineRectsPixels.Length)
                        regionHudOnboardingTitleLineRectsPixels[titleLineIndex] =
                            RegionHudPixels(new Rect(titleX - titleHeaderPixel, titleLineY - titleHeaderPixel,
                                rectWidth, 10f * titleHeaderPixel));
                    PixelFont.Draw(titleX, titleLineY, Loc.Raw(titleLine), titleHeaderPixel,
                        titleColor, false, true, true);
                    titleLineY += titleLineHeight;
                }
                regionHudOnboardingTitleRectPixels = RegionHudPixels(new Rect(
                    titleX - titleHeaderPixel, r.y + UxHdAccount - titleHeaderPixel, titleRectWidth,
                    10f * titleHeaderPixel + (titleLines.Length - 1) * titleLineHeight));
            }
            else
            {
                regionHudOnboardingTitleLineCount = 1;
                PixelFont.Draw(titleX, r.y + UxHdAccount, titleDisplay, titleScale, titleColor,
                    false, true, true);
            }

            style.wordWrap = true;
            regionHudOnboardingHintText = hintText;
            regionHudOnboardingHintFontSizePixels = 14f * ui;
            // The hint starts at titleBottom in both layouts; in landscape that stays
            // UxTabsButtonH.
            regionHudOnboardingHintRectPixels = RegionHudPixels(new Rect(kx, r.y + titleBottom, compactW, hintH + 4));
            Text(new Rect(kx, r.y + titleBottom, compactW, hintH + 4), hintText, 14, Art.Hex("c8c0b0"), default, true);
            style.wordWrap = false;

            // Controls + target distance + progress, only when one of them has something to show.
            // One axis in portrait: stacked rows instead of the crowded two-column pair.
            float trackTop = r.y + bodyY + hintH + 2f;
            // DrawObPortraitFooter returns the y below its rows, and the portrait toast is placed
            // there.
            if (RegionHudPortrait)
                trackTop = DrawObPortraitFooter(
                    p, r, trackTop, ch, chest, justDone, needsProgress, targetVisible
                    && distanceToTarget >= 3.5f, distanceToTarget, firstReward,
                    secondReward, progress, popElapsed);
            else
            {
                if (showComputedTrack)
                {
                    float xx = kx;
                    if (hasKeys)
                    {
                        // Each keycap returns its right edge. Adding 6 spaces the caps apart, and
                        // GameInput.Held lets a cap show when its key is pressed.
                        foreach (GameInput.K k2 in s.keys) xx = ObKeycap(xx, trackTop, Keybinds.Label(k2), GameInput.Held(k2), accent) + 6;
                        xx += 8;
                    }
                    if (needsProgress)
                    {
                        // A counted goal shows its count, which is the whole point of one: having
                        // only MADE the item is not the same as it being worn. Every tick is a
                        // small pop so progress reads as progress instead of a number quietly
                        // changing. The pop is stamped on a strict increase and eased by time.
                        if (Onboarding.Have != obHaveSeen)
                        {
                            // A value of −1 for obHaveSeen means no earlier count. The first frame
                            // of a counted step therefore only records the count, and a drop in
                            // the count never pops.
                            if (obHaveSeen >= 0 && Onboarding.Have > obHaveSeen)
                            {
                                obPop = 1f;
                                // The pitch rises from 1 toward 1.6 as the count nears Need. Have
                                // 2 of 4 gives 1.3.
                                Sfx.PlayPitch("pickup", 0.4f, 1f + 0.6f * Onboarding.Have / Onboarding.Need);
                            }
                            obHaveSeen = Onboarding.Have;
                        }
                        // The pop decays at 3 per second, so it fades out in about a third of a
                        // second.
                        obPop = Mathf.Max(0f, obPop - GuiDt * 3f);
                        bool levelStep = s.goal == Onboarding.Goal.Level;
                        // Level steps label their count as a level.
                        string progressText = (levelStep ? "LV " : "") + Onboarding.Have + " / " + Onboarding.Need;
                        float progressScale = 1.6f + obPop * .6f;
                        // The bar is at most 140px long. It leaves room for the count text and,
                        // when a target is shown, 86px for the distance label.
                        float barLength = Mathf.Min(140f,
                            r.xMax - xx - (targetVisible ? 86 : 16)
                            - PixelFont.Width(progressText, 1.6f) - 10);
                        // The bar is drawn only when it would be longer than UxHdAccount.
                        // Otherwise only the count text appears.
                        if (barLength > UxHdAccount)
                        {
                            // A level step fills by levels gained plus the XP towards the next one.
                            float fill = Mathf.Clamp01(levelStep
                                ? (p.level - 1 + Mathf.Clamp01((float)p.xp / p.XpToNext)) / Mathf.Max(1, Onboarding.Need - 1)
                                : Onboarding.Have / (float)Onboarding.Need);
                            Rect bar = new Rect(xx, trackTop + 8, barLength, 10);
                            Rect(bar, new Color(0, 0, 0, .5f));
                            Frame(bar, new Color(accent.r, accent.g, accent.b, .5f));
                            Rect(new Rect(bar.x + 1, bar.y + 1, (bar.width - 2) * fill, bar.height - 2), Color.Lerp(accent, Color.white, obPop * .6f));
                            Rect(new Rect(bar.x + 1, bar.y + 1, (bar.width - 2) * fill, 2), new Color(1, 1, 1, .35f));
                            xx += barLength + 10;
                        }
                        PixelFont.Draw(xx, trackTop + 13 - 3.5f * progressScale,
                            progressText, progressScale,
                            Color.Lerp(Art.Hex("fff3d6"), Color.white, obPop), false, true, true);
                    }
                    else obHaveSeen = -1;
                    if (targetVisible && distanceToTarget >= 3.5f)
                    {
                        // Distance always counts down to the object, and the step copy says
                        // what kind of thing it is.
                        int meters = Mathf.RoundToInt(distanceToTarget);
                        string label = meters + " M";
                        float w2 = PixelFont.Width(label, 1.6f);
                        Color lc = chest ? rarityColor : accent;
                        ObDiamond(new Vector2(r.xMax - 22 - w2, trackTop + 12), 4, lc);
                        PixelFont.Draw(r.xMax - 12 - w2, trackTop + 7, label, 1.6f, lc, false, true, true);
                    }
                    // Both cases keep the reward divider in the same place relative to the row:
                    // 34px when the row is shown, 2px when it is not.
                    trackTop += 34f;
                }
                else trackTop += 2f;

                // Reward: what this step pays, XP before gold. Once paid, the step's chips
                // fade over 1.2s; a chest's item chip throbs in its rarity's colour.
                Rect(new Rect(r.x + 12, trackTop - 3, r.width - 24, 1), new Color(accent.r, accent.g, accent.b, .18f));

                int xp = pendingRewardXp, gold = pendingRewardGold;
                float ix = kx;
                PixelFont.Draw(ix, trackTop + 6, chest ? "INSIDE" : justDone ? "EARNED" : "REWARD", 1.4f, justDone ? Art.Hex("8affc0") : Art.Hex("8f86a8"), false, true, true);
                ix += PixelFont.Width(chest ? "INSIDE" : justDone ? "EARNED" : "REWARD", 1.4f) + 12;
                // The glow on paid chips fades from 1 to 0 over 1.2s after the step pays. Unpaid
                // steps have no glow.
                float finality = justDone ? Mathf.Clamp01(1f - popElapsed / 1.2f) : 0f;
                if (!chest)
                {
                    ix = ObChip(ix, trackTop, "+" + xp + " XP", Art.Hex("b48cff"), coin: false, glow: finality) + 6;
                    ix = ObChip(ix, trackTop, "+" + gold, Art.Hex("ffd34a"), coin: true, glow: finality) + 6;
                }
                else
                {
                    ix = ObChip(ix, trackTop,
                        Onboarding.ChestRarity[ch] == Rarity.Legendary ? "LEGENDARY ITEM"
                        : Onboarding.ChestRarity[ch] == Rarity.Rare ? "RARE ITEM" : "MAGIC ITEM", rarityColor,
                        coin: false, glow: .3f + .3f * Mathf.Sin(now * 4f)) + 6;
                    ix = ObChip(ix, trackTop, "+ GOLD", Art.Hex("ffd34a"), coin: true, glow: 0f) + 6;
                }
                // obAnchor stores a point on the reward row, 60px right of the kicker column.
                obAnchor = new Vector2(kx + 60, trackTop + 10);
                trackTop += MobileTrackDivider;
                // DrawObTrack takes the same progress count as the header and spans the card below
                // the rewards.
                DrawObTrack(new Rect(kx, trackTop + 4f, r.xMax - 14f - kx, MobileTrackDivider), progress, justDone);
            }

            // The paid-step line as a float-up sparkle toast, eased by the time since it paid.
            if (justDonePop)
            {
                float since = now - Onboarding.LuckyAt;
                // fadeIn ramps up over the first 0.15s. fadeOut falls over the last 0.5s of the
                // 2.2s toast, so at 2.0s it is 0.4.
                float fadeIn = since < .15f ? since / .15f : 1f;
                float fadeOut = since > 1.7f ? (2.2f - since) / .5f : 1f;
                if (RegionHudPortrait)
                {
                    // Portrait toast joins the footer paper rows: upright,
                    // wrapped, and measured, so it cannot spill past the card.
                    string popText = Loc.T(Onboarding.Lucky);
                    float popScale = Mathf.Min(1.8f,
                        (r.width - 28f) / (PixelFont.Width(Loc.Raw(popText), 1f) + 3f));
                    ObPortraitFooterText(r.x + 14f, trackTop + 4f, popText, popScale,
                        new Color(1f, .83f, .29f, fadeOut));
                    // The portrait toast replaces the floating sparkle version, so nothing else is
                    // drawn after it.
                    return;
                }
                // The text shrinks from 4.0 to 2.6 over the first 0.25s, while its anchor drifts
                // up 6px per second beside the card.
                float size = 2.6f + (1f - Mathf.Clamp01(since / .25f)) * 1.4f;
                Vector2 popAt = new Vector2(r.xMax + 20f, r.y + 34f - since * 6);
                Color popColor = new Color(1f, .83f, .29f, fadeOut);
                for (int i = 0; i < 8; i++)
                {
                    // Eight sparks sit 45° apart and turn at 1.5 rad/s on an ellipse 1.8× wide and
                    // 0.7× tall. Their radius grows by 18 as fadeIn completes.
                    float ang = i * Mathf.PI / 4f + since * 1.5f, dist = MobileTrackDivider + fadeIn * 18;
                    Rect(new Rect(popAt.x + 70 + Mathf.Cos(ang) * dist * 1.8f - 2, popAt.y + 8 + Mathf.Sin(ang) * dist * .7f - 2, 4, 4), new Color(1, .9f, .5f, .8f * fadeOut));
                }
                // The shadow copy is drawn first, offset by 2px, so the coloured text sits on top
                // of it.
                PixelFont.Draw(popAt.x + 2, popAt.y + 2, Onboarding.Lucky, size, new Color(0, 0, 0, .6f * fadeOut), false, false, true);
                PixelFont.Draw(popAt.x, popAt.y, Onboarding.Lucky, size, popColor, false, true, true);
            }
        }

        /// <summary>
        /// A portrait scale is never smaller than the legibility floor also used for titles.
        /// </summary>
        float ObPortraitPixel(float preferred)
            => Mathf.Max(preferred, 10.02f / (7f * ui));
        /// <summary>
        /// A line is 10 pixel units tall with a 2px gap; the same height is used to measure and to
        /// place wrapped lines.
        /// </summary>
        float ObPortraitLineHeight(float pixel) => 10f * pixel + 2f;
        /// <summary>
        /// Greedy word wrap over the translated text, measured on its raw form. A word wider than
        /// the limit still gets its own line rather than being split. An empty source yields zero
        /// lines, because its only word is empty and never added.
        /// </summary>
        string[] ObPortraitLines(string source, float width, float pixel)
        {
            List<string> lines = new List<string>();
            string current = "";
            foreach (string word in Loc.T(source).Split(' '))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (current.Length > 0 && PixelFont.Width(Loc.Raw(candidate), pixel) > width)
                {
                    lines.Add(current);
                    current = word;
                }
                else
                    current = candidate;
            }
            if (current.Length > 0) lines.Add(current);
            return lines.ToArray();
        }
        /// <summary>
        /// The chip is the text width plus UxHdAccount of padding, capped at maxWidth. Its height
        /// is its wrapped lines times the line height plus 6, and never less than 20.
        /// </summary>
        Vector2 ObPortraitChipSize(string label, float maxWidth)
        {
            float pixel = ObPortraitPixel(1.5f);
            float width = Mathf.Min(maxWidth, PixelFont.Width(Loc.Raw(Loc.T(label)), pixel) + UxHdAccount);
            string[] lines = ObPortraitLines(label, Mathf.Max(1f, width - UxHdAccount), pixel);
            return new Vector2(width, Mathf.Max(20f, lines.Length
                * ObPortraitLineHeight(pixel) + 6f));
        }
        /// <summary>
        /// The empty caption makes ObPortraitTrackHeight count zero caption lines and drop the 4px
        /// gap.
        /// </summary>
        string ObNextCaption()
        {
            int steps = Onboarding.StepsToChest();
            if (Onboarding.AwaitChest)
                return "OPEN IT!";
            return steps > 0
                ? "NEXT CHEST IN " + steps + (steps == 1 ? " STEP" : " STEPS")
                : "";
        }
        // Height of the portrait chest forecast: the caption lines plus the final-reward line.
        float ObPortraitTrackHeight(float width)
        {
            float pixel = ObPortraitPixel(UxHdZoom);
            float lineH = ObPortraitLineHeight(pixel);
            int captionLines = ObPortraitLines(ObNextCaption(), width - 3f * pixel, pixel).Length;
            int endLines = ObPortraitLines("FINAL: LEGENDARY", width - 3f * pixel, pixel).Length;
            return 24f + captionLines * lineH
                + (captionLines > 0 ? 4 : 0) + endLines * lineH;
        }
        /// <summary>
        /// The footer height adds 28 for a count row, 24 for a distance row and 2 when neither is
        /// shown, then 20, the rewards, 10 more and the track forecast.
        /// </summary>
        float ObPortraitFooterHeight(float width, bool counted, bool distance,
            string first, string second)
        {
            Vector2 firstSize = ObPortraitChipSize(first, width);
            Vector2 secondSize = ObPortraitChipSize(second, width);
            // The chips sit side by side when both widths plus a 6px gap fit, and are stacked
            // otherwise. Widths 90 and 80 in 200 fit (176); 120 and 90 stack.
            float rewardHeight = firstSize.x + secondSize.x + 6f <= width
                ? Mathf.Max(firstSize.y, secondSize.y) : firstSize.y + secondSize.y + 6f;
            return (counted ? 28 : 0) + (distance ? 24 : 0)
                + (!counted && !distance ? 2 : 0) + 20 + rewardHeight + 6f + 4f
                + ObPortraitTrackHeight(width);
        }
        void ObPortraitFooterText(float x, float y, string source, float pixel, Color color)
        {
            string translated = Loc.T(source);
            // The counter is incremented even past the arrays' capacity. Such texts are still
            // drawn but not recorded.
            int index = regionHudOnboardingFooterTextCount++;
            if (index < regionHudOnboardingFooterTexts.Length)
            {
                regionHudOnboardingFooterTexts[index] = translated;
                regionHudOnboardingFooterPixelScales[index] = pixel * ui;
                regionHudOnboardingFooterTextRectsPixels[index] =
                    RegionHudPixels(new Rect(x - pixel, y - pixel,
                        PixelFont.Width(Loc.Raw(translated), pixel) + 3f * pixel,
                        10f * pixel));
            }
            PixelFont.Draw(x, y, Loc.Raw(translated), pixel, color, false, true, true);
        }
    }
}
