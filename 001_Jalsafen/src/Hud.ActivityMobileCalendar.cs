/*
 * Draws the mobile layout of the activities screen with Unity's immediate-mode GUI: a page of
 * three daily mission cards, a four-week calendar of 28 day cards, a reward detail panel with its
 * preview stage and gold and VIP rows, and a paginated information sheet. Painting and input
 * handling happen in the same pass, and a handled tap clears the shared clicked flag so that no
 * other control in the frame reacts to it. Fields such as actSelected, actReveal, actOdds and the
 * page indices carry state between frames. Rectangles saved into fields while drawing are exposed
 * in pixels by the properties at the end.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using System;
namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Draws three mission cards per page with a pager underneath. To the right of the pager it
        /// draws one of three things: a status line, a push reward offer, or a toggle that shows or
        /// hides completed missions.
        /// </summary>
        void DrawActivityMobileToday(Rect r)
        {
            // actMissionOrder is filled in two passes: completed missions first, then unfinished
            // ones. Hiding completed missions then only needs an offset of active into the same
            // array.
            int activeCount = 0;
            for (int i = 0; i < 7; i++) if (ActState?.missions != null && i < ActState.missions.Length && ActState.missions[i] >= Activities.Targets[i]) actMissionOrder[activeCount++] = i;
            int active = activeCount;
            for (int i = 0; i < 7; i++) if (ActState == null || ActState.missions == null || i >= ActState.missions.Length || ActState.missions[i] < Activities.Targets[i]) actMissionOrder[activeCount++] = i;
            // Example: missions 1 and 4 are complete, so the order is [1,4,0,2,3,5,6] and active
            // is 2. With completed missions hidden, visibleCount is 5 and pages is ceil(5/3) = 2.
            int visibleCount = actShowCompleted ? 7 : 7 - active;
            // pages is at least 1, so the clamp range below stays valid even when every mission is
            // complete and hidden (visibleCount 0). In that case every slot is skipped.
            int pages = Mathf.Max(1, Mathf.CeilToInt(visibleCount / 3f));
            actMobileMissionPage = Mathf.Clamp(actMobileMissionPage, 0, pages - 1);
            Rect content = new(r.x, r.y, r.width, r.height - MobileTouch);
            Rect pagerRect = new(r.x, r.yMax - 44, r.width, 44);
            float cardWidth = (content.width - UxSdSep) / 3f;
            for (int slot = 0; slot < 3; slot++)
            {
                // With completed missions hidden, the lookup skips the first active entries. In
                // the example above, page 1, slot 0 gives visibleIndex 3, reads index 3 + 2 = 5,
                // and shows mission 5.
                int visibleIndex = actMobileMissionPage * 3 + slot;
                if (visibleIndex >= visibleCount) continue;
                int mission = actMissionOrder[visibleIndex + (actShowCompleted ? 0 : active)];
                // Missing state or a short missions array counts as zero progress instead of
                // throwing.
                int progress = ActState?.missions != null && mission < ActState.missions.Length ? ActState.missions[mission] : 0;
                bool done = progress >= Activities.Targets[mission];
                Rect card = new(content.x + slot * (cardWidth + 6), content.y, cardWidth, content.height);
                // Saves this frame's card rectangle under its slot index.
                actMobileMissions[slot] = card;
                ActivitiesArt.Card(card, false);
                bool tiny = card.height < 130;
                // The illustration is a square. Its side is the smaller of 57% of the card width
                // and a share of the card height, and the height share is at least 25. Example: a
                // card 150 wide and 200 tall gives min(85.5, max(25, 82)) = 82.
                float art = Mathf.Min(cardWidth * 0.57f, Mathf.Max(25, card.height * (tiny ? NpcPromptDotStep : 0.41f)));
                float artY = card.y + (tiny ? 5 : 12);
                Rect illustration = new(card.center.x - art * 0.5f, artY, art, art);
                ActivitiesMissionArt.Draw(illustration, mission, false);
                if (done) ActivitiesArt.Tick(new Rect(illustration.xMax - 16, illustration.yMax - 17, 24, 24));
                // The tiny flag (cards under 130 high) shrinks the margins, badge, fonts and count
                // width throughout the card.
                Rect badge = new(card.xMax - (tiny ? 35 : 45), card.y + 4, tiny ? 31 : 40, tiny ? 18 : 25);
                ChamferBox(badge, Art.Hex("12273b"), Art.Hex("5d98cb"));
                ActFittedText(badge, "+20", tiny ? 15 : 19, ActTeal, false, TextAnchor.MiddleCenter);
                float titleTop = illustration.yMax + (tiny ? 2 : 7);
                float progressY = card.yMax - (tiny ? 19 : 25);
                ActFittedText(new Rect(card.x + 8, titleTop, card.width - 16, Mathf.Max(25, progressY - titleTop - 4)), Activities.MissionNames[mission], tiny ? 17 : 21, done ? ActTeal : ActInk, true, TextAnchor.MiddleCenter);
                float countWidth = tiny ? 29 : 36;
                // The bar fills the card width left over after the padding and the
                // "progress/target" count text.
                Rect bar = new(card.x + 10, progressY, Mathf.Max(UxPauseSessionTitle, card.width - 24f - countWidth), UxSdSep);
                ActivitiesArt.Progress(bar, (float)progress / Activities.Targets[mission]);
                ActFittedText(new(bar.xMax + 4, bar.y - 4, countWidth, 20), progress + "/" + Activities.Targets[mission], tiny ? 15 : 18, ActInk, false, TextAnchor.MiddleCenter);
            }
            // The pager reports the chosen page through the callback, which stores it for the next
            // frame.
            ActMobilePager(pagerRect, actMobileMissionPage, pages, access => actMobileMissionPage = access);
            // The status has a priority order: an error first, then the busy message, then the
            // claim location hint.
            string status = !string.IsNullOrEmpty(ActError) ? ActError : ActBusy ? "Opening your chest..." : ActClaimLocationHint;
            if (!string.IsNullOrEmpty(status))
            {
                // Returning here keeps the push offer and the completed-missions toggle from
                // drawing over the status in the same strip.
                ActFittedText(new Rect(pagerRect.x + 156, pagerRect.y, pagerRect.width - 156, 44), status, 14, !string.IsNullOrEmpty(ActError) ? ActErrorColor : ActNote, true, TextAnchor.MiddleCenter);
                return;
            }
            // If the offer method returns true, it has used the strip, and the toggle is skipped.
            if (DrawPushRewardOffer(new Rect(pagerRect.x + 156, pagerRect.y, pagerRect.width - 156, 44))) return;
            // The toggle appears only when at least one mission is complete and the pager row is
            // at least 200 wide.
            if (active > 0 && pagerRect.width >= 200)
            {
                actCompletedSummary = new Rect(pagerRect.x + 156, pagerRect.y, pagerRect.width - 156, 44);
                bool hover = actCompletedSummary.Contains(mouse);
                ActFittedText(new Rect(actCompletedSummary.x + 4, actCompletedSummary.y + 2, actCompletedSummary.width - UxHdAccount, 40), active + " " + Loc.T("completed missions"), 16, hover ? ActInk : ActMuted, true, TextAnchor.MiddleRight);
                ActivitiesArt.Chevron(new Rect(actCompletedSummary.xMax - 20, actCompletedSummary.center.y - 6, UxSdSep, UxSdSep), actShowCompleted, hover ? ActInk : ActMuted);
                // Only a left click counts, and only while the odds sheet is closed. The page goes
                // back to 0 because the number of visible missions, and so the page count, changes
                // with the toggle.
                if (clicked && clickButton == 0 && hover && !actOdds)
                {
                    clicked = false;
                    actShowCompleted = !actShowCompleted;
                    actMobileMissionPage = 0;
                }
            }
        }
        /// <summary>
        /// Draws the presence counter, a week pager, an optional heading on the right, an optional
        /// status row, and the seven day cards of the current week. Six cards sit in a 3×2 grid and
        /// the seventh is a tall column on the right.
        /// </summary>
        void DrawActivityMobileCalendar(Rect r, bool compactHeading)
        {
            // When actSelected changes somewhere else, the page jumps to the week that holds the
            // selected day. Day 15 gives (15-1)/7 = 2, the third week. Integer division truncates,
            // so day 0 gives 0, and the clamp keeps the page within the four weeks.
            if (actMobileCalendarSeen != actSelected)
            {
                actMobileCalendarSeen = actSelected;
                actMobileCalendarPage = Mathf.Clamp((actSelected - 1) / 7, 0, 3);
            }
            Rect pagerRect = new(r.xMax - 149, r.y, 149, 44);
            Rect presenceHud = new Rect(r.x + 4, r.y + 1, r.width - 158, 44);
            string presenceLabel = Loc.T("Presence");
            string presenceSep = " ";
            int presenceCount = ActState?.presences ?? 0;
            ActFittedText(presenceHud, presenceLabel + presenceSep + presenceCount.ToString() + "/28", r.width < 350 ? 19 : 25, ActInk, false, TextAnchor.MiddleLeft);
            // Turning the week selects that week's first day (page 2 selects day 15). The callback
            // also records the day as seen, so the check above does not move the page again, and
            // it ends any reward reveal.
            ActMobilePager(pagerRect, actMobileCalendarPage, 4, value =>
            {
                actMobileCalendarPage = value;
                actSelected = value * 7 + 1;
                actMobileCalendarSeen = actSelected;
                actReveal = false;
            }, "Week");
            if (!compactHeading)
            {
                float rail = actBody.xMax - actBody.width * 0.36f;
                ActFittedText(new Rect(rail + 4, r.y + 1, actBody.xMax - rail - 8, 24), "6 guaranteed Elementals", 20, ActViolet, false, TextAnchor.MiddleRight);
                ActFittedText(new Rect(rail + 4, r.y + 25, actBody.xMax - rail - 8, 21), "Missed a day? Your progress stays.", 15, ActMuted, false, TextAnchor.MiddleRight);
            }
            string status = !string.IsNullOrEmpty(ActError) ? ActError : ActBusy ? "Opening your chest..." : ActClaimLocationHint;
            // The bottom 44 pixels are kept for the status only when there is a status. Otherwise
            // the grid takes the full height.
            float statusHeight = string.IsNullOrEmpty(status) ? 0 : 44;
            Rect grid = new(r.x, r.y + 50, r.width, r.height - 50 - statusHeight);
            if (statusHeight > 0)
                ActFittedText(new Rect(r.x + 4, r.yMax - 44, r.width - 8, 44), status, 14, !string.IsNullOrEmpty(ActError) ? ActErrorColor : ActNote, true, TextAnchor.MiddleCenter);
            float gap = 6;
            // Example for a grid 600 wide: the summary column is (600-18)*0.26 = 151.32 and each
            // cell is (600-151.32-18)/3 = 143.56. Three cells, two inner gaps and the gap before
            // the column add up to exactly 600.
            float summaryWidth = (grid.width - gap * 3) * 0.26f;
            float cellWidth = (grid.width - summaryWidth - gap * 3) / 3f;
            float rowHeight = (grid.height - gap) * 0.5f;
            for (int slot = 0; slot < 7; slot++)
            {
                // Days run from 1 to 28, seven per page. actCells is indexed by day - 1, so it
                // needs 28 entries, but only the current week's cells are updated each frame.
                int day = actMobileCalendarPage * 7 + slot + 1;
                Rect cell = slot == 6
                    ? new(grid.xMax - summaryWidth, grid.y, summaryWidth, grid.height)
                    : new(grid.x + slot % 3 * (cellWidth + gap), grid.y + slot / 3 * (rowHeight + gap), cellWidth, rowHeight);
                actCells[day - 1] = cell;
                DrawActivityMobileCalendarCard(cell, day, slot == 6);
            }
        }
        /// <summary>
        /// Draws one calendar day card and handles a tap on it. A glow marks a claimable day, a
        /// dimmed tint marks a claimed or locked day, and a tick, label or diamond sits in the
        /// corner.
        /// </summary>
        void DrawActivityMobileCalendarCard(Rect cell, int day, bool milestone)
        {
            bool selected = day == actSelected;
            // A day is claimed when it appears in claimedDays. With no state, the empty array
            // makes every day unclaimed.
            bool claimed = Array.IndexOf(ActState?.claimedDays ?? Array.Empty<int>(), day) >= 0;
            bool claimable = ActClaimableDay(day);
            // Days later than the presence count are locked. With no state, the count is 0, so
            // every day is locked.
            bool locked = day > (ActState?.presences ?? 0);
            if (claimable) ActivitiesArt.Glow(new Rect(cell.x - 6, cell.y - 5, cell.width + UxSdSep, cell.height + 10), ActGold, 0.55f);
            ActivitiesArt.Card(cell, selected, claimed);
            bool tiny = cell.height < 80;
            ActFittedText(new Rect(cell.x + 5, cell.y + 3, cell.width - 10, tiny ? 17 : VipGlyphSize07), Loc.T("DAY") + " " + day, milestone ? 21 : tiny ? 15 : 18, selected || milestone || claimable ? ActGold : ActInk, false, TextAnchor.MiddleCenter);
            // On a selected, unclaimed day the art area loses 15 pixels at the bottom to make room
            // for the READY or PREVIEW label drawn below.
            Rect art = new(cell.x + 6, cell.y + (tiny ? 19 : 28), cell.width - UxSdSep, cell.height - (tiny ? 23 : 34) - (selected && !claimed ? 15f : 0f));
            // The tint is applied through GUI.color and must be restored afterwards. Otherwise
            // every later GUI draw in the frame would be dimmed too.
            Color previous = GUI.color;
            if (claimed) GUI.color = new Color(previous.r * 0.72f, previous.g * 0.72f, previous.b * 0.78f, previous.a * 0.82f);
            else if (locked) GUI.color = new Color(previous.r * 0.60f, previous.g * 0.62f, previous.b * 0.76f, previous.a * 0.88f);
            if (ActIsElemental(day)) ActivitiesMissionArt.DrawMysteryElemental(art, false);
            else { Texture chest = ActStage().ChestIcon(ActTier(day)); if (chest) GUI.DrawTexture(art, chest, ScaleMode.ScaleToFit, true); }
            GUI.color = previous;
            // The corner marks have a priority order: claimed shows a tick, otherwise a selected
            // day shows a label, otherwise a claimable day shows a small diamond.
            if (claimed) ActivitiesArt.Tick(new Rect(cell.xMax - 28, cell.yMax - 28, 24, 24));
            else if (selected) ActFittedText(new Rect(cell.x + 4, cell.yMax - 19, cell.width - 8, 16), claimable ? "READY" : "PREVIEW", 14, claimable ? ActGold : ActInk, false, TextAnchor.MiddleCenter);
            else if (claimable) Diamond(cell.xMax - 11, cell.y + UxSdSep, 4, ActGold);
            // Selection is blocked while the odds sheet is open or while ActSelectionLocked is
            // set. The day is recorded as seen so that the calendar keeps the current week page,
            // and any running reveal is cleared.
            if (clicked && clickButton == 0 && cell.Contains(mouse) && !actOdds && !ActSelectionLocked)
            {
                clicked = false;
                actSelected = day;
                actMobileCalendarSeen = day;
                actReveal = false;
            }
        }
        /// <summary>
        /// Builds the title above the detail panel. During a reveal, the gold fallback takes
        /// priority over a duplicate elemental. Outside a reveal, a calendar day shows "DAY REWARD
        /// n", and a mission reward shows its points as actSelected × 20 (reward 3 gives 60
        /// POINTS).
        /// </summary>
        string ActMobileRewardTitle()
        {
            if (actReveal)
            {
                if (actReward != null && actReward.petFallback > 0) return "ALL ELEMENTAL STARS COMPLETE";
                if (actReward != null && actReward.elemental >= 0 && actReward.duplicate) return "Your Elemental grew stronger.";
                return "YOUR REWARDS";
            }
            return actCalendar ? Loc.T("DAY REWARD") + " " + actSelected : Loc.T("REWARD OF") + " " + (actSelected * 20) + " " + Loc.T("POINTS");
        }
        /// <summary>
        /// Builds the prize caption. During a reveal it shows, in order of priority, the gold
        /// fallback notice, the name of the item at the clamped reveal index, or the elemental's
        /// name. Without a reveal result it describes the selected reward: an elemental day depends
        /// on allElementalsMaxed, and day 28 is the mythic day.
        /// </summary>
        string ActMobileRewardCaption()
        {
            if (actReveal && actReward != null)
            {
                if (actReward.petFallback > 0) return "Maximum stars reached. Bonus gold received.";
                if (actReward.items != null && actReward.items.Length > 0) return actReward.items[Mathf.Clamp(actRevealIndex, 0, actReward.items.Length - 1)].name;
                if (actReward.elemental >= 0) return Pets.All[actReward.elemental].name;
            }
            if (actCalendar && ActIsElemental(actSelected))
                return ActState == null || !ActState.allElementalsMaxed ? "1 RANDOM ELEMENTAL" : "ALL ELEMENTAL STARS COMPLETE";
            return actCalendar && actSelected == 28 ? "1 MYTHIC GUARANTEED" : "1 random item + Gold";
        }
        /// <summary>
        /// Lays out the reward detail panel: title and item counter, the preview stage on the left,
        /// prize caption, gold and VIP rows on the right, and the claim and chances buttons in the
        /// footer. Short panels (under 170 high) use smaller padding and fonts and shorter
        /// captions.
        /// </summary>
        void DrawActivityMobileDetail(Player p, Rect panel)
        {
            ActivitiesArt.Card(panel, true);
            bool narrow = panel.width < 320 || panel.height < 220;
            bool short_panel = panel.height < 170;
            float pad = short_panel ? 4 : 9;
            float titleHeight = short_panel ? 18 : 28;
            Rect title = new(panel.x + 6, panel.y + (short_panel ? 2 : 4), panel.width - UxSdSep, titleHeight);
            string selectionTitle = ActMobileRewardTitle();
            // A short panel has no room for both lines. During an item reveal the item name moves
            // into the title, and the caption below shows the rarity instead.
            if (short_panel && actReveal && actReward?.items != null && actReward.items.Length > 0) selectionTitle = actReward.items[Mathf.Clamp(actRevealIndex, 0, actReward.items.Length - 1)].name;
            bool multipleItems = actReveal && actReward?.items != null && actReward.items.Length > 1;
            actMobileTitleText = Loc.T(selectionTitle);
            ActivitiesArt.MobileRewardTitle(title);
            ActFittedText(new Rect(title.x + 4, title.y + 1, title.width - (multipleItems ? 62 : 8), title.height - 2), actMobileTitleText, short_panel ? 14 : panel.width < 270 ? 17 : 20, ActInk, false, TextAnchor.MiddleCenter);
            if (multipleItems)
            {
                actMobileNextItem = new(panel.xMax - 58, panel.y + 1, 50, 44);
                Rect counter = new(actMobileNextItem.x, title.y, 50, Mathf.Max(24, title.height));
                bool hover = actMobileNextItem.Contains(mouse) && !actOdds;
                ActivitiesArt.MobileButton(counter, true, hover, false);
                ActFittedText(counter, (actRevealIndex + 1) + "/" + actReward.items.Length + " >", short_panel ? 14 : 17, ActInk, false, TextAnchor.MiddleCenter);
                if (clicked && clickButton == 0 && hover)
                {
                    clicked = false;
                    // The counter button cycles through the revealed items and wraps around: with
                    // 3 items, index 2 goes back to 0. Clearing actMobileTextKey makes the next
                    // pagination call miss its cache and rebuild the pages.
                    actRevealIndex = (actRevealIndex + 1) % actReward.items.Length;
                    actMobileTextKey = null;
                }
            }
            // Calendar panels at least 220 high stack the two buttons in a 92-high footer.
            // Otherwise the buttons share one 44-high row.
            bool twoActions = actCalendar && panel.height >= 220;
            float actionHeight = twoActions ? 92 : 44;
            Rect footer = new(panel.x + pad, panel.yMax - pad - actionHeight, panel.width - pad * 2, actionHeight);
            // The body fills the space between the title and the footer, but is never shorter than
            // MobileTouch.
            Rect body = new(panel.x + pad, title.yMax + (short_panel ? 1 : 3), panel.width - pad * 2, Mathf.Max(MobileTouch, footer.y - title.yMax - (short_panel ? 1 : 7)));
            float previewWidth = body.width * (actCalendar ? 0.45f : 0.48f);
            float gap = narrow ? 4 : 8;
            Rect model = new(body.x, body.y, previewWidth, body.height);
            Rect right = new(model.xMax + gap, body.y, body.width - previewWidth - gap, body.height);
            DrawActivityMobilePreview(p, model);
            float goldHeight = short_panel ? 16 : 25;
            float vipHeight = short_panel ? 20 : 29;
            // The prize caption gets whatever height the gold and VIP rows leave, with a minimum
            // of 17.
            float prizeHeight = Mathf.Max(17, right.height - goldHeight - vipHeight - (short_panel ? 0 : 4));
            actMobilePrize = new(right.x, right.y, right.width, prizeHeight);
            // The sample gear icon is shown only for item rewards before a reveal. It sits beside
            // the caption when the right column is at least 125 wide and the prize area at least
            // 45 high. Otherwise it goes in the top-right corner of the preview.
            bool showMobileEquipment = !actReveal && (!actCalendar || !ActIsElemental(actSelected));
            float previewGearSize = showMobileEquipment && right.width >= 125 && prizeHeight >= 45 ? 28f : 0;
            if (previewGearSize > 0)
            {
                // ??= creates the sample helm once and reuses it on later frames.
                actMobileGear ??= new Item { slot = Slot.Helm, rarity = Rarity.Rare, tier = 2, dye = Art.Hex("b6b7d9") };
                Texture previewGear = Icons.Item(actMobileGear, p.cls);
                if (previewGear) GUI.DrawTexture(new Rect(right.x, right.y + 3, previewGearSize, previewGearSize), previewGear, ScaleMode.ScaleToFit, true);
            }
            else if (showMobileEquipment)
            {
                actMobileGear ??= new Item { slot = Slot.Helm, rarity = Rarity.Rare, tier = 2, dye = Art.Hex("b6b7d9") };
                Texture previewGear = Icons.Item(actMobileGear, p.cls);
                if (previewGear) GUI.DrawTexture(new Rect(model.xMax - 25, model.y + 2, 25, 25), previewGear, ScaleMode.ScaleToFit, true);
            }
            string prizeCaption = ActMobileRewardCaption();
            // On short panels the long captions are replaced by compact ones: the rarity, or
            // "Relic", for a revealed item, "Gold" for the fallback or a maxed elemental day, and
            // single-line reward descriptions otherwise.
            if (short_panel)
            {
                if (actReveal && actReward?.items != null && actReward.items.Length > 0)
                {
                    Item item = actReward.items[Mathf.Clamp(actRevealIndex, 0, actReward.items.Length - 1)];
                    prizeCaption = Loc.T(Loot.IsRelic(item) ? "Relic" : Loot.RarityName(item.rarity));
                }
                else if (actReveal && actReward != null && actReward.petFallback > 0) prizeCaption = Loc.T("Gold");
                else if (!actReveal && actCalendar && ActIsElemental(actSelected))
                    prizeCaption = ActState != null && ActState.allElementalsMaxed ? Loc.T("Gold") : Loc.T("1 RANDOM ELEMENTAL");
                else if (!actReveal) prizeCaption = Loc.T(actCalendar && actSelected == 28 ? "1 MYTHIC GUARANTEED" : "1 RANDOM ITEM");
            }
            actMobilePrizeText = Loc.T(prizeCaption);
            ActFittedText(new Rect(right.x + (previewGearSize > 0 ? previewGearSize + 4 : 0), right.y, right.width - (previewGearSize > 0 ? previewGearSize + 4 : 0), prizeHeight), actMobilePrizeText, short_panel ? 17 : narrow ? 17 : 21, ActInk, true, TextAnchor.MiddleLeft);
            actMobileGold = new(right.x, right.yMax - goldHeight - vipHeight - (short_panel ? 0 : 2), right.width, goldHeight);
            DrawActivityMobileGold(actMobileGold);
            actMobileVip = new(right.x, right.yMax - vipHeight, right.width, vipHeight);
            DrawActivityMobileVip(actMobileVip);
            bool ready = ActCanClaim();
            bool claimLocated = ready && ActClaimLocationHint != null;
            // The primary label has a priority order: reveal controls first, then busy, then
            // loading, then a claim location label when the claim is ready but tied to a location,
            // then RECEIVE or OPEN CHEST, then RECEIVED, and finally the not-ready text.
            string primaryLabel = actReveal ? actStage != null && !actStage.RevealFinished ? "Skip animation" : "CONTINUE"
                : ActBusy ? "OPENING..." : ActLoading ? "LOADING..." : claimLocated ? ActClaimLocationLabel : ready ? actCalendar ? "RECEIVE" : "OPEN CHEST" : ActClaimed() ? "RECEIVED" : ActNotReadyLabel(true);
            // In the side-by-side layout the chances button is 32% of the footer width, capped at
            // 106, and the claim button takes the rest minus the gap.
            float top = Mathf.Min(106, footer.width * 0.32f);
            float buttonGap = narrow ? 5 : 8;
            actClaim = twoActions
                ? new Rect(footer.x, footer.y, footer.width, 44)
                : new Rect(footer.x, footer.y, footer.width - top - buttonGap, 44);
            actMobileChances = twoActions
                ? new Rect(footer.x, footer.y + MobileTouch, footer.width, 44)
                : new Rect(actClaim.xMax + buttonGap, footer.y, top, 44);
            // The button is enabled while the odds sheet is closed and either a reveal is showing
            // or a claim is ready without a location hint. During a reveal, pressing it ends the
            // reveal. Otherwise it starts the claim.
            if (ActMobileButton(actClaim, primaryLabel, !actOdds && (actReveal || ready && !claimLocated), true))
            {
                if (actReveal) EndActReveal();
                else ClaimActivity();
            }
            // Opening the sheet starts it at its first text page. The button is disabled while a
            // claim is in progress.
            if (ActMobileButton(actMobileChances, actReveal ? "Details" : actMobileChances.width < 100 ? "Chances" : "View chances", !actOdds && !ActBusy))
            {
                actOdds = true;
                actMobileDetailPage = 0;
            }
        }
        /// <summary>
        /// Fills the preview area on the left of the detail panel. The branches are checked in
        /// order: gold coins after a finished fallback reveal, coins for a maxed elemental day,
        /// mystery art for an unrevealed elemental day, and otherwise the rendered chest or reveal
        /// from the preview stage with optional beam effects.
        /// </summary>
        void DrawActivityMobilePreview(Player p, Rect model)
        {
            bool elementalChest = actCalendar && ActIsElemental(actSelected);
            bool legendaryChest = actCalendar && actSelected == 28;
            bool maxedElemental = !actReveal && elementalChest && ActState != null && ActState.allElementalsMaxed;
            Rect stage = model;
            actPreview = stage;
            ActivitiesArt.StageAura(stage, legendaryChest, Time.unscaledTime);
            ActivitiesPreviewStage preview = ActStage();
            preview.ReducedMotion = actReduced;
            preview.RecipientClass = p.cls;
            if (actReveal && actReward != null && actReward.petFallback > 0 && preview.RevealFinished)
            {
                // The coin square uses the shorter side of the stage, centred, so it keeps its
                // proportions.
                float side = Mathf.Min(stage.width, stage.height);
                ActivitiesArt.Coins(new(stage.center.x - side * 0.5f, stage.center.y - side * 0.5f, side, side));
                actMobileGoldFallbackShown = true;
                return;
            }
            if (maxedElemental)
            {
                // The rendered stage is hidden in the two art-only branches.
                preview.Hide();
                float side = Mathf.Min(stage.width, stage.height);
                ActivitiesArt.Coins(new(stage.center.x - side * 0.5f, stage.center.y - side * 0.5f, side, side));
                return;
            }
            if (!actReveal && elementalChest)
            {
                preview.Hide();
                ActivitiesMissionArt.DrawMysteryElemental(stage, false);
                return;
            }
            // The render size is the stage rectangle multiplied by actScale and rounded to whole
            // pixels.
            int width = Mathf.RoundToInt(stage.width * actScale);
            int height = Mathf.RoundToInt(stage.height * actScale);
            if (actReveal)
            {
                bool inspected = false;
                // After the reveal finishes, an elemental award is inspected on the stage unless
                // icons are in use. If inspection does not happen, the normal reveal render is
                // requested.
                if (preview.RevealFinished && actReward != null && !ActRevealUsesIcons && actReward.elemental >= 0) inspected = preview.InspectFinishedAwardElemental(actReward.elemental, width, height);
                if (!inspected) preview.RequestReveal(width, height);
            }
            else preview.RequestChest(actCalendar ? ActTier(actSelected) : actSelected - 1, width, height);
            // The mouth point comes from viewport coordinates, where y points up, so it is flipped
            // with 1 - y into GUI space, where y points down.
            Vector2 mouth = new(stage.x + preview.MouthViewport.x * stage.width, stage.y + (1f - preview.MouthViewport.y) * stage.height);
            if (actReveal && (ActRevealUsesIcons || !preview.RevealFinished))
                ActivitiesArt.RevealBeam(stage, preview.RevealProgress, preview.RevealColor, Time.unscaledTime, false, mouth);
            else if (!actReveal && preview.Anticipating)
                ActivitiesArt.RevealBeam(stage, 0, ActGold, Time.unscaledTime, true);
            if (preview.Current) GUI.DrawTexture(stage, preview.Current, ScaleMode.ScaleToFit, true);
            if (actReveal) DrawActRevealIcons(stage, preview, p.cls);
        }
        /// <summary>
        /// Returns the base gold for the selected reward. It reads from attendanceGold on the
        /// calendar and from dailyGold otherwise, at index actSelected - 1 (reward 5 reads
        /// gold[4]). It returns 0 when the array is missing or the selection is out of range.
        /// </summary>
        int ActMobileBaseGold()
        {
            int[] gold = actCalendar ? ActState?.attendanceGold : ActState?.dailyGold;
            return gold == null || actSelected <= 0 || actSelected > gold.Length ? 0 : gold[actSelected - 1];
        }
        void DrawActivityMobileGold(Rect r)
        {
            int gold = actReveal && actReward != null ? actReward.gold : ActMobileBaseGold();
            // On an elemental day where every elemental is maxed, the preview adds
            // elementalFallback, because that gold replaces the elemental.
            if (!actReveal && actCalendar && ActIsElemental(actSelected) && ActState != null && ActState.allElementalsMaxed) gold += ActState.elementalFallback;
            float coin = Mathf.Min(29, r.height);
            ActivitiesArt.Coins(new(r.x, r.y, coin, coin));
            ActFittedText(new(r.x + coin + 4, r.y, r.width - coin - 5, r.height), GroupedCount(gold), r.height < 27 ? 22 : 27, ActGold, false, TextAnchor.MiddleLeft);
        }
        void DrawActivityMobileVip(Rect r)
        {
            ActivitiesArt.MobileVip(r);
            float crown = Mathf.Min(25, r.height - 3);
            float vipWidth = r.width > 135 ? 28 : 21;
            ActivitiesArt.Crown(new(r.x + 2, r.center.y - crown * 0.5f, crown, crown));
            int baseGold = ActMobileBaseGold();
            // During a reveal the VIP bonus shows the awarded bonusGold. Before a reveal it shows
            // half the base gold (300 base shows "+150"). When there is no base gold it shows
            // "+50%".
            string bonus = actReveal && actReward != null ? "+" + GroupedCount(actReward.bonusGold)
                : baseGold > 0 ? "+" + GroupedCount(baseGold / 2) : "+50%";
            ActFittedText(new(r.x + crown + 2, r.y + 1, vipWidth, r.height - 2), "VIP", 14, ActInk, false, TextAnchor.MiddleLeft);
            ActFittedText(new(r.x + crown + vipWidth + 3, r.y + 1, r.width - crown - vipWidth - 8, r.height - 2), bonus, r.height < UxHdAccount ? 20 : VipGlyphSize07, ActGold, false, TextAnchor.MiddleLeft);
        }
        /// <summary>
        /// Draws the modal details sheet over a dimmed panel. The sheet is at most 570×340,
        /// centred, and its text is split into pages with previous and next buttons.
        /// </summary>
        void DrawActivityMobileInformationSheet()
        {
            Rect(new(actPanel.x + 5, actPanel.y + 5, actPanel.width - 10, actPanel.height - 10), new Color(0.012F, 0.014F, 0.035F, 0.87F));
            float width = Mathf.Min(570, actPanel.width - 24);
            float height = Mathf.Min(340, actPanel.height - 16);
            actMobileSheet = new(actPanel.center.x - width * 0.5f, actPanel.center.y - height * 0.5f, width, height);
            ActivitiesArt.Frame(actMobileSheet, true);
            actMobileSheetClose = new(actMobileSheet.xMax - UxCdBar, actMobileSheet.y + 9, 44, 44);
            ActFittedText(new(actMobileSheet.x + 19, actMobileSheet.y + UxSdSep, actMobileSheet.width - 87, 34), actReveal ? "Details" : "View chances", 26, ActInk, false, TextAnchor.MiddleLeft);
            Rect text = new(actMobileSheet.x + 21, actMobileSheet.y + 55, actMobileSheet.width - 42, actMobileSheet.height - 76);
            string full = ActMobileInformation();
            GUIStyle measured = ActFitStyle();
            measured.font = actReadingFont;
            measured.fontSize = 19;
            measured.wordWrap = true;
            actMeasure.text = full;
            // The whole text is measured first. Only when it overflows does the text area lose 45
            // pixels for the page buttons, and pagination then works with that smaller height.
            bool multiple = measured.CalcHeight(actMeasure, text.width) > text.height;
            if (multiple) text.height -= 45;
            ActMobilePaginate(full, text.width, text.height, 19);
            // The clamp keeps the page index valid when the page count shrinks, for example after
            // a resize or when the text changes.
            actMobileDetailPage = Mathf.Clamp(actMobileDetailPage, 0, actMobileTextPages.Count - 1);
            ActFittedText(text, actMobileTextPages[actMobileDetailPage], 19, ActInk, true, TextAnchor.UpperLeft);
            if (multiple)
            {
                actMobilePrevious = new(actMobileSheet.center.x - 74.5f, actMobileSheet.yMax - 55, 44, 44);
                actMobileNext = new(actMobileSheet.center.x + 30.5f, actMobileSheet.yMax - 55, 44, 44);
                if (ActMobileButton(actMobilePrevious, "<", actMobileDetailPage > 0)) actMobileDetailPage--;
                if (ActMobileButton(actMobileNext, ">", actMobileDetailPage + 1 < actMobileTextPages.Count)) actMobileDetailPage++;
                ActFittedText(new(actMobilePrevious.xMax + 1, actMobilePrevious.y + 8, 59, 28), (actMobileDetailPage + 1) + " / " + actMobileTextPages.Count, 20, ActInk, false, TextAnchor.MiddleCenter);
            }
            // Closing the sheet also resets it to the first page for the next time it opens.
            if (ActMobileButton(actMobileSheetClose, "X", true)) { actOdds = false; actMobileDetailPage = 0; }
        }
        /// <summary>
        /// Builds the sheet text for a revealed reward. For an item it gives the name, rarity and
        /// level, each stat on its own line, and the power description, plus a note when the chest
        /// holds more than one item. For anything else it gives a fixed message. Outside a reveal
        /// it returns an empty string, which pagination turns into a single empty page.
        /// </summary>
        string ActMobileInformation()
        {
            if (actReveal && actReward != null)
            {
                if (actReward.items != null && actReward.items.Length > 0)
                {
                    Item item = actReward.items[Mathf.Clamp(actRevealIndex, 0, actReward.items.Length - 1)];
                    string text = item.name + "\n" + Loc.T(Loot.IsRelic(item) ? "Relic" : Loot.RarityName(item.rarity)) + " · LV " + item.ilvl;
                    foreach (StatRoll roll in item.stats) text += "\n" + ItemTooltipData01.Format(roll);
                    if (item.power != Power.None) text += "\n" + Loc.T(Loot.Def(item.power).desc);
                    if (actReward.items.Length > 1) text += "\n" + Loc.T("Your chest contains multiple items.");
                    return text;
                }
                return Loc.T(actReward.petFallback > 0 ? "Maximum stars reached. Bonus gold received." : actReward.duplicate ? "Your Elemental grew stronger." : "A new companion joins your adventure.");
            }
            return "";
        }
        void ActMobilePaginate(string text, float width, float height, int size)
        {
            // The pages are cached until the text, the area size or Loc.Version changes, so
            // measuring happens only when needed.
            if (actMobileTextKey == text && actMobileTextWidth == width && actMobileTextHeight == height && actMobileTextLocale == Loc.Version) return;
            actMobileTextKey = text;
            actMobileTextWidth = width;
            actMobileTextHeight = height;
            actMobileTextLocale = Loc.Version;
            actMobileTextPages.Clear();
            GUIStyle style = ActFitStyle();
            style.font = actReadingFont;
            style.fontSize = size;
            style.wordWrap = true;
            string current = "";
            // Words are added one at a time until the measured height passes the area. The current
            // page is then closed and the word starts a new page. A word that overflows an empty
            // page is still placed, so the loop always advances. Line breaks are kept as "\n", and
            // no space is added after them.
            foreach (string paragraph in text.Split('\n'))
            {
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = current.Length == 0 ? word : current.EndsWith("\n", StringComparison.Ordinal) ? current + word : current + " " + word;
                    actMeasure.text = candidate;
                    if (current.Length > 0 && style.CalcHeight(actMeasure, width) > height)
                    {
                        actMobileTextPages.Add(current.Trim());
                        current = word;
                    }
                    else current = candidate;
                }
                current += "\n";
            }
            if (current.Trim().Length > 0) actMobileTextPages.Add(current.Trim());
            // There is always at least one page, so the sheet's page index and count stay valid.
            if (actMobileTextPages.Count == 0) actMobileTextPages.Add("");
        }
        /// <summary>
        /// The odds sheet counts as visible only while activities are open and no reveal is
        /// running.
        /// </summary>
        public bool ActivitiesOddsVisible => activitiesOpen && actOdds && !actReveal;
        public Rect ActivitiesOddsModalPixels => ActPixels(actOddsModal);
        public Rect ActivitiesOddsClosePixels => ActPixels(actOddsClose);
        /// <summary>
        /// Returns the mobile or the desktop chances rectangle, depending on actMobileActive.
        /// </summary>
        public Rect ActivitiesChancesPixels => ActPixels(actMobileActive ? actMobileChances : actChances);
        public int ActivitiesOddsRows => actOddsRows;
        /// <summary>
        /// The odds list does not scroll here, so the offset is always zero.
        /// </summary>
        public Vector2 ActivitiesOddsScroll => Vector2.zero;
        public Rect[] ActivitiesOddsRowPixels
        {
            get
            {
                // Each of the first actOddsRows bounds is converted to pixels. actOddsRowBounds
                // must hold at least that many entries.
                Rect[] rows = new Rect[actOddsRows];
                for (int i = 0; i < rows.Length; i++) rows[i] = ActPixels(actOddsRowBounds[i]);
                return rows;
            }
        }
    }
}
