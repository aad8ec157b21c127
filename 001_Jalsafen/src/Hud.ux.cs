/*
 * Draws the Activities screen of the HUD with Unity's immediate-mode GUI: calendar day cells, the
 * CHANCES odds modal, the paged Details sheet, and the fixed-coordinate desktop page with its
 * header bar, mission grid and footer. Each method draws and also handles its clicks in the same
 * GUI pass. Each method stores the rectangles it drew in shared fields such as actCells,
 * actMobileMissions, actOddsRowBounds and actMobileSheet. UxActDeskPage clears those fields before
 * its sub-draws refill them. Selection state (actCalendar, actSelected, actOdds, actReduced) is
 * read and changed here. UxActDetailsSheet depends on UxActInfoLayout having filled the cached
 * uxActInfoLines first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud
    {
        /// <summary>
        /// Draws one attendance day cell, whose look comes from four flags. A day is done when it
        /// is in the claimed list, claimable when ActClaimableDay says so, and locked when it lies
        /// past the presence count. The glow, the chip colours, the stamp colour, the chest dimming
        /// and the check mark are all chosen from these flags.
        /// </summary>
        private void UxActDay(Rect cell, int day, int today, int presences, bool compact, bool desk, bool over)
        {
            Activities.State state = ActState;
            bool selected = day == actSelected;
            // A null state or a null claimedDays array counts as nothing claimed, so no cell shows
            // as done.
            bool done = state != null && Array.IndexOf(state.claimedDays ?? Array.Empty<int>(), day) >= 0;
            bool now = ActClaimableDay(day);
            // With 5 presences, day 6 and later are locked, while days 1 to 5 are not.
            bool locked = day > presences;
            // Only the claimable day glows, and its glow rect is drawn larger than the cell so it
            // spills past the cell edges.
            if (now) ActivitiesArt.Glow(new Rect(cell.x - cell.width * NpcPromptOutTime, cell.y - cell.height * 0.10f,
                cell.width * 1.24f, cell.height * 1.20f), UxTokens.Tint(UxTokens.Gold), 0.7f);
            // Accent colours follow a fixed priority: selection beats claimable, which beats
            // hover, and the plain steel colour is the fallback.
            Color accent = selected ? UxTokens.Violet300 : now ? UxTokens.Gold : over ? UxTokens.SteelHi : UxTokens.Steel;
            UxActivitiesParts.Chip(cell, accent, selected ? UxTokens.Selected : over ? UxTokens.Navy700 : UxTokens.Navy900);
            if (selected)
                UxDraw.ChamferOutline(new Rect(cell.x + UxDraw.Hair, cell.y + UxDraw.Hair, cell.width - UxDraw.Hair * 2f,
                    cell.height - UxDraw.Hair * 2f), UxTokens.Violet500, UxDraw.Hair);
            // The stamp scale is 2.0 on desktop, 1.25 in compact mode and 1.5 otherwise. The top
            // inset below it follows the same three-way choice.
            float stampPx = desk ? 2.0f : compact ? 1.25f : 1.5f;
            float stampHeight = UxFont.DisplayHeight(UxActivitiesParts.DisplayPx(stampPx));
            float stampTop = cell.y + (desk ? 8 : compact ? 3 : 4);
            UxActivitiesParts.Display(new Rect(cell.x + 2, stampTop, cell.width - 4, stampHeight), Loc.Raw(Loc.T("DAY") + " " + day), stampPx,
                now ? UxTokens.Gold : locked && !selected ? UxTokens.Muted : UxTokens.Ivory, TextAnchor.MiddleCenter,
                true, 13);
            float artTop = stampTop + stampHeight + (desk ? 6 : 2);
            float artBottom = cell.yMax - (desk ? 8 : compact ? 2 : 3);
            // The art square fills the space between the stamp and the bottom inset, capped by the
            // cell width minus a side margin and never below 8 px. Example (compact): a cell 100
            // wide with 60 px free gives min(94, 60) = 60. If only 4 px were free, the size would
            // become 8.
            float art = Mathf.Max(8, Mathf.Min(cell.width - (desk ? 16 : 6), artBottom - artTop));
            Rect icon = new Rect(Mathf.Round(cell.center.x - art / 2), Mathf.Round(artTop + (artBottom - artTop - art) / 2), art, art);
            // The claimable chest bobs with unscaledTime, so it still moves when the game time
            // scale is zero. The bob is 2 px on desktop and 1 px elsewhere, and it is skipped when
            // reduced motion is on.
            if (now && !actReduced) icon.y += Mathf.Sin(Time.unscaledTime * 3.2f) * (desk ? 2 : 1);
            Color ghost = GUI.color;
            // Done cells are dimmed lightly and locked cells more strongly. In both cases the blue
            // channel keeps more of its value than red and green.
            if (done) GUI.color = new Color(ghost.r * 0.72f, ghost.g * 0.72f, ghost.b * 0.78f, ghost.a * 0.82f);
            else if (locked) GUI.color = new Color(ghost.r * 0.60f, ghost.g * 0.62f, ghost.b * 0.76f, ghost.a * 0.88f);
            if (ActIsElemental(day)) ActivitiesMissionArt.DrawMysteryElemental(icon, false);
            else
            {
                Texture chest = ActStage().ChestIcon(ActTier(day));
                // The texture is drawn only on Repaint events, because layout and input events
                // have nothing to paint.
                if (chest != null && Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(icon, chest, ScaleMode.ScaleToFit, true);
            }
            GUI.color = ghost;
            if (done)
            {
                float mark = desk ? VipGlyphSize07 : compact ? 13 : 16;
                UxActivitiesParts.CheckBox(new Rect(cell.xMax - mark - 3, cell.yMax - mark - 3, mark, mark));
            }
            // The TODAY pill is centred at the bottom of the cell. Its width is the measured label
            // plus padding, capped at the cell width minus 6.
            if (day == today)
            {
                float todayPx = desk ? 1.5f : 1.25f;
                float pillHeight = Mathf.Ceil(UxFont.DisplayHeight(UxActivitiesParts.DisplayPx(todayPx))) + (desk ? 8 : 5);
                float pillWidth = Mathf.Min(cell.width - 6, UxActivitiesParts.DisplayWidth("TODAY", todayPx) + (desk ? 16 : 10));
                Rect pill = UxDraw.Snap(new Rect(cell.center.x - pillWidth / 2, cell.yMax - pillHeight - (desk ? 4 : 2), pillWidth, pillHeight));
                UxDraw.Plate(pill, UxTokens.Violet500, UxTokens.Violet300, UxTokens.Violet700, UxTokens.VioletInk);
                UxActivitiesParts.Display(pill, "TODAY", todayPx, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);
            }
        }

        /// <summary>
        /// Draws the modal CHANCES sheet over the activities panel. The header shows the reward
        /// icon, the title and a summary line. The middle band is one of three bodies: elemental
        /// text, the fixed day-28 sheet, or five rarity rows. The bottom band notes that gold is
        /// separate. The sheet closes on its button or on Escape, and it swallows any other pointer
        /// events so they do not reach the content behind it.
        /// </summary>
        private void UxActOddsSheet()
        {
            // The row count is reset every pass so that actOddsRowBounds describes only the rows
            // drawn this frame.
            actOddsRows = 0;
            Color veil = UxTokens.Navy900;
            veil.a = 0.72f;
            UxDraw.Fill(new Rect(0, 0, VW, VH), veil);
            bool desk = uxActDesk;
            // The desktop sheet is a fixed 560×340. Elsewhere the size is capped by the panel,
            // keeping a margin of 12 px per side horizontally and 8 px per side vertically.
            float width = desk ? 560f : Mathf.Min(440f, actPanel.width - 24);
            float height = desk ? 340f : Mathf.Min(248f, actPanel.height - 16);
            actOddsModal = UxDraw.Snap(new Rect(Mathf.Round(actPanel.center.x - width / 2), Mathf.Round(actPanel.center.y - height / 2), width, height));
            Rect modal = actOddsModal;
            UxDraw.Panel(modal, uxActBracket);
            float pad = desk ? 20 : 12;
            float left = modal.x + pad;
            float contentWidth = modal.width - pad * 2;
            int titlePx = desk ? 16 : 13;
            int bodyPx = desk ? 18 : 15;
            Rect close = UxDraw.Snap(new Rect(modal.xMax - 10 - (desk ? 40 : VipGlyphPitch07), modal.y + 10, desk ? 40 : VipGlyphPitch07, desk ? 36 : 30));
            actOddsClose = UxMetrics.Hit(close);
            UxActivitiesParts.GlyphButton(close, "close", desk ? 2 : 1.5f,
                UxActState(actOddsClose, true));
            bool elemental = actCalendar && ActIsElemental(actSelected);
            bool ancientSheet = actCalendar && actSelected == 28;
            float art = desk ? 52 : 40;
            Rect icon = new Rect(left, modal.y + 10, art, art);
            if (elemental) ActivitiesMissionArt.DrawMysteryElemental(icon, false);
            else
            {
                // In calendar mode the chest tier comes from the day. On the track, chest n uses
                // tier n - 1, so chest 1 uses tier 0.
                Texture chest = ActStage().ChestIcon(actCalendar ? ActTier(actSelected) : actSelected - 1);
                if (chest != null && Event.current.type == EventType.Repaint) GUI.DrawTexture(icon, chest, ScaleMode.ScaleToFit, true);
            }
            float textLeft = icon.xMax + 10, textWidth = close.x - 10 - textLeft;
            UxActivitiesParts.Display(new Rect(textLeft, modal.y + 10, textWidth, desk ? 28 : 22),
                "CHANCES", desk ? 2.5f : 2, UxTokens.Ivory, TextAnchor.MiddleLeft, true, titlePx);
            // On the track the summary shows the points threshold as actSelected × 20, so chest 3
            // reads "60 points". In calendar mode it shows the day number.
            string summary = !actCalendar ? Loc.T("Reward chest") + " " + actSelected * 20 + " " + Loc.T("points")
                : Loc.T("DAY REWARD") + " " + actSelected;
            UxFont.Text(new Rect(textLeft, modal.y + (desk ? 40 : 33), textWidth, desk ? VipGlyphSize07 : 20),
                Loc.Raw(summary), desk ? 18 : 14, UxTokens.Violet300, TextAnchor.MiddleLeft, true, titlePx);
            // The sheet is split into three bands: the header above ruleY, the odds band between
            // the two rules, and the summary band at the bottom. Example (desktop, height 340):
            // ruleY = y+74 and sumY = y+274, so oddsY = y+80 and oddsHeight = 274 - 6 - 80 = 188.
            float ruleY = modal.y + (desk ? 74 : 58);
            float sumHeight = desk ? 66 : 48;
            float sumY = modal.yMax - sumHeight;
            UxActivitiesParts.Rule(left, modal.xMax - pad, ruleY, 1.25f);
            UxActivitiesParts.Rule(left, modal.xMax - pad, sumY, 1.25f);
            float oddsY = ruleY + 6;
            float oddsHeight = sumY - 6 - oddsY;
            if (elemental)
            {
                // A null state counts as not maxed, so the random-elemental wording is shown.
                bool allElementalsMaxed = ActState != null && ActState.allElementalsMaxed;
                Rect fallback = new Rect(left + 6, oddsY, contentWidth - UxSdSep, oddsHeight);
                // Bounds are recorded only while the array has room. Rows beyond its length are
                // still drawn but not recorded.
                if (actOddsRows < actOddsRowBounds.Length) actOddsRowBounds[actOddsRows++] = fallback;
                float titleHeight = UxActivitiesParts.Pitch(bodyPx + 2);
                UxFont.Text(new Rect(fallback.x, fallback.y + 2, fallback.width, titleHeight),
                    allElementalsMaxed ? "ALL ELEMENTAL STARS COMPLETE" : "1 RANDOM ELEMENTAL",
                    bodyPx + 2, UxTokens.Violet300, TextAnchor.MiddleCenter, true, titlePx);
                string body = allElementalsMaxed
                    ? Loc.T("Your eligible Elementals already have 5 stars. This reward becomes bonus gold:") + " +" + Hud.GroupedCount(ActState.elementalFallback)
                    : Loc.T("A guaranteed companion from the regions your hero can explore. A duplicate raises its stars.");
                UxActivitiesParts.Lines(new Rect(fallback.x, fallback.y + titleHeight + 4, fallback.width,
                        fallback.height - titleHeight - 4), Loc.Raw(body), bodyPx - 1, UxTokens.Ivory,
                    TextAnchor.MiddleCenter, 4, false, titlePx);
            }
            else if (ancientSheet)
            {
                // The three ancient lines share the band, and each is at most 40 px (desktop) or
                // 30 px tall.
                float rowHeight = Mathf.Min(desk ? 40 : 30, oddsHeight / 3);
                UxActOddsRow(new Rect(left + 4, oddsY, contentWidth - 8, rowHeight), "Mythic", "100%",
                    ActOddsColors[4], bodyPx, titlePx, true);
                UxActOddsRow(new Rect(left + 4, oddsY + rowHeight, contentWidth - 8, rowHeight), "Extra Relic", "20%",
                    Loot.RelicColor, bodyPx, titlePx, false);
                UxFont.Text(new Rect(left + 4, oddsY + rowHeight * 2 + 4, contentWidth - 8, rowHeight),
                    "80%: 1 item / 20%: 2 items", bodyPx - 1, UxTokens.Muted, TextAnchor.MiddleCenter, false, titlePx);
            }
            else
            {
                // In calendar mode every multiple of 7 uses profile column 4 and all other days
                // use column 1, so day 14 uses 4 and day 10 uses 1. On the track the column is the
                // chest index minus one, clamped to 0..4, so chest 7 would also use 4.
                int column = actCalendar ? actSelected % 7 == 0 ? 4 : 1 : Mathf.Clamp(actSelected - 1, 0, 4);
                float rowHeight = oddsHeight / 5;
                for (int i = 0; i < 5; i++)
                {
                    double value = ActOddsProfiles[column][i];
                    string percent = value.ToString(value > 0 && value < 1 || value % 1 != 0 ? "0.00" : "0",
                        CultureInfo.InvariantCulture);
                    if (Loc.Pt) percent = percent.Replace('.', ',');
                    // The divider rule is drawn under the first four rows only, so the last row
                    // sits directly on the lower band rule.
                    UxActOddsRow(new Rect(left + 4, oddsY + i * rowHeight, contentWidth - 8, rowHeight), ActOddsRarities[i],
                        percent + "%", ActOddsColors[i], bodyPx, titlePx, i < 4);
                }
            }
            // The summary band is split in half: a tagline on the left, and the coin with the gold
            // note on the right.
            float half = contentWidth / 2;
            UxActivitiesParts.Lines(new Rect(left + 2, sumY + 4, half - 10, sumHeight - 8),
                elemental ? "ELEMENTAL CALL" : ancientSheet ? "Your class. Your level." : "One item. One rarity roll.",
                desk ? 16 : 13, UxTokens.Muted, TextAnchor.MiddleLeft, 2, true, titlePx);
            float ext = desk ? 2 : 1.5f;
            Vector2 coin = UxDraw.PixelsSize("coin", ext);
            UxDraw.PixelsCentered(new Vector2(left + half + coin.x / 2, sumY + sumHeight / 2), "coin", ext);
            UxActivitiesParts.Lines(new Rect(left + half + coin.x + 8, sumY + 4, half - coin.x - 10, sumHeight - 8),
                "Gold is guaranteed separately.", desk ? 16 : 13, UxTokens.Gold, TextAnchor.MiddleLeft, 2, true, titlePx);
            // Both close paths clear actOdds and call ActConsume. Escape also uses its key event
            // so later GUI code in the same pass does not see it.
            if (UxActClick(actOddsClose)) { actOdds = false; ActConsume(); }
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                actOdds = false;
                ActConsume();
                Event.current.Use();
            }
            // Any remaining mouse or scroll event is consumed and clicked is cleared. This makes
            // the sheet modal, so content drawn earlier underneath does not react.
            if (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseUp ||
                Event.current.type == EventType.ScrollWheel)
            {
                clicked = false;
                Event.current.Use();
            }
            // The modal rect and close rect are also written into the fields that the Details
            // sheet uses, so both sheets publish their bounds in the same place.
            actMobileSheet = modal;
            actMobileSheetClose = actOddsClose;
        }

        /// <summary>
        /// Draws one odds row: a colour square, a left-aligned label, and a right-aligned value in
        /// the same colour as the square. The value width is measured first, and the label gets
        /// what remains after the square, its gap, 16 px and the value. The row is also recorded in
        /// actOddsRowBounds when there is room.
        /// </summary>
        private void UxActOddsRow(Rect row, string label, string value, Color tone, int size, int floor, bool rule)
        {
            if (actOddsRows < actOddsRowBounds.Length) actOddsRowBounds[actOddsRows++] = row;
            // The square is capped at UxSdSep and at 45% of the row height, so a 30 px row gets at
            // most a 13.5 px square.
            float square = Mathf.Min(UxSdSep, row.height * 0.45f);
            UxDraw.Chamfer(new Rect(row.x + 2, row.center.y - square / 2, square, square), tone,
                UxDraw.Hair * 2);
            float valueWidth = Mathf.Ceil(UxFont.Width(value, size, true)) + 4;
            UxFont.Text(new Rect(row.x + square + UxSdSep, row.y, row.width - square - 16 - valueWidth, row.height),
                label, size, UxTokens.Ivory, TextAnchor.MiddleLeft, true, floor);
            UxFont.Text(new Rect(row.xMax - valueWidth, row.y, valueWidth, row.height),
                Loc.Raw(value), size, tone, TextAnchor.MiddleRight, true, floor);
            if (rule) UxDraw.HLine(row.x, row.xMax, row.yMax - UxDraw.Hair, UxTokens.Navy700);
        }

        /// <summary>
        /// Draws the Details sheet centred on the panel. It wraps the text from
        /// ActMobileInformation into cached lines and shows as many lines as fit, with a pager when
        /// they overflow. When a reward item is present, the first line takes that item's colour
        /// and is emphasised. Closing the sheet clears actOdds and returns to page 0.
        /// </summary>
        private void UxActDetailsSheet()
        {
            Color veil = UxTokens.Navy900;
            veil.a = 0.72f;
            UxDraw.Fill(new Rect(0, 0, VW, VH), veil);
            bool desk = uxActDesk;
            float width = desk ? 640f : Mathf.Min(570f, actPanel.width - 24);
            float height = desk ? 440f : Mathf.Min(340f, actPanel.height - 16);
            actMobileSheet = UxDraw.Snap(new Rect(Mathf.Round(actPanel.center.x - width / 2),
                Mathf.Round(actPanel.center.y - height / 2), width, height));
            Rect panel = actMobileSheet;
            UxDraw.Panel(panel, uxActBracket);
            float pad = desk ? 20 : 14;
            int titlePx = desk ? 18 : 15;
            int textPx = desk ? 16 : 13;
            Rect close = UxDraw.Snap(new Rect(panel.xMax - 10 - (desk ? 40 : VipGlyphPitch07), panel.y + 10,
                desk ? 40 : VipGlyphPitch07, desk ? 36 : 30));
            actMobileSheetClose = UxMetrics.Hit(close);
            UxActivitiesParts.GlyphButton(close, "close", desk ? 2 : 1.5f,
                UxActState(actMobileSheetClose, true));
            UxActivitiesParts.Display(new Rect(panel.x + pad, panel.y + 10, close.x - 10 - (panel.x + pad), close.height),
                "Details", desk ? 2.5f : 2, UxTokens.Ivory, TextAnchor.MiddleLeft, true, textPx);
            float ruleY = close.yMax + 8;
            UxActivitiesParts.Rule(panel.x + pad, panel.xMax - pad, ruleY, 1.25f);
            Rect info = UnityEngine.Rect.MinMaxRect(panel.x + pad, ruleY + 8, panel.xMax - pad, panel.yMax - pad);
            // The wrapped lines come from the cache and are rebuilt only when the text, width,
            // size or locale changes.
            UxActInfoLayout(ActMobileInformation(), info.width, titlePx);
            float pitch = UxActivitiesParts.Pitch(titlePx);
            // This is the number of lines per page, at least 1 even when the area is smaller than
            // one line.
            int possible = Mathf.Max(1, Mathf.FloorToInt(info.height / pitch));
            bool pages = uxActInfoLines.Count > possible;
            // When the lines overflow, the pager button height is taken off the text area and the
            // page size is recomputed. This stops the last text line from sitting under the
            // buttons.
            if (pages)
            {
                info.height -= UxTabsButtonH;
                possible = Mathf.Max(1, Mathf.FloorToInt(info.height / pitch));
            }
            // Example: 23 lines at 10 per page gives 3 pages. The clamp on the next line pulls a
            // stale page index back into range after the text shrinks or the sheet is resized.
            int count = Mathf.Max(1, Mathf.CeilToInt((float)uxActInfoLines.Count / possible));
            actMobileDetailPage = Mathf.Clamp(actMobileDetailPage, 0, count - 1);
            for (int i = 0; i < possible; i++)
            {
                int line = actMobileDetailPage * possible + i;
                if (line >= uxActInfoLines.Count) break;
                // The colour source is the reward item at actRevealIndex, clamped into the items
                // array. A null reward or an empty items array leaves the first line Ivory.
                Item item = actReward != null && actReward.items != null && actReward.items.Length > 0
                    ? actReward.items[Mathf.Clamp(actRevealIndex, 0, actReward.items.Length - 1)] : null;
                Color tone = line == 0 && item != null ? item.Color : UxTokens.Ivory;
                UxFont.Text(new Rect(info.x, info.y + i * pitch, info.width, pitch), Loc.Raw(uxActInfoLines[line]),
                    titlePx, tone, TextAnchor.MiddleLeft, line == 0, textPx);
            }
            // Pager rects are cleared every pass, so they stay empty whenever the text fits on one
            // page.
            actMobilePrevious = actMobileNext = default;
            if (pages)
            {
                actMobilePrevious = UxDraw.Snap(new Rect(panel.center.x - 74, panel.yMax - pad - 44, 44, 44));
                actMobileNext = UxDraw.Snap(new Rect(panel.center.x + UxHdAccount, panel.yMax - pad - 44, 44, 44));
                bool firstOn = actMobileDetailPage > 0;
                bool lastOn = actMobileDetailPage + 1 < count;
                UxActivitiesParts.GlyphButton(actMobilePrevious, "chev", 1.5f, UxActState(actMobilePrevious, firstOn));
                UxActivitiesParts.GlyphButton(actMobileNext, "chev-r", 1.5f, UxActState(actMobileNext, lastOn));
                UxFont.Text(new Rect(actMobilePrevious.xMax, actMobilePrevious.y, actMobileNext.x - actMobilePrevious.xMax, 44),
                    Loc.Raw(UxActPageLabel(actMobileDetailPage, count)), titlePx, UxTokens.Ivory,
                    TextAnchor.MiddleCenter, true, textPx);
                // Clicks only count when their button is enabled, so the page index stays between
                // 0 and count - 1. The new page is drawn on the next pass.
                if (firstOn && UxActClick(actMobilePrevious)) actMobileDetailPage--;
                if (lastOn && UxActClick(actMobileNext)) actMobileDetailPage++;
            }
            if (UxActClick(actMobileSheetClose)) { actOdds = false; actMobileDetailPage = 0; }
        }

        /// <summary>
        /// Wraps the info text into uxActInfoLines and caches the result. Nothing is rebuilt while
        /// the text, the width (within half a pixel), the size and Loc.Version all match the last
        /// call.
        /// </summary>
        private void UxActInfoLayout(string info, float width, int size)
        {
            if (uxActInfoKey == info && Mathf.Abs(uxActInfoWidth - width) < 0.5f && uxActInfoSize == size &&
                uxActInfoLocale == Loc.Version) return;
            // The cache key is updated before the empty check, so empty or null text caches an
            // empty line list.
            uxActInfoKey = info;
            uxActInfoWidth = width;
            uxActInfoSize = size;
            uxActInfoLocale = Loc.Version;
            uxActInfoLines.Clear();
            if (string.IsNullOrEmpty(info)) return;
            // Each newline-separated part is localised on its own. Parts that come back null or
            // empty are dropped, and the rest are word-wrapped to the width.
            foreach (string raw in info.Split('\n'))
            {
                string line = Loc.T(raw) ?? "";
                if (line.Length == 0) continue;
                UxActivitiesParts.Fit fit = UxActivitiesParts.FitLines(line, width, size, size, VipGlyphSize07, false);
                uxActInfoLines.AddRange(fit.Lines);
            }
        }

        /// <summary>
        /// Lays out the desktop page in fixed coordinates. The header bar comes first, then either
        /// the calendar (left) or the track plus mission grid, with the reward card in the right
        /// column and the footer at y 732. On every call it clears the hit rects that only one of
        /// the two modes fills.
        /// </summary>
        private void UxActDeskPage(Player p, float alpha, float pageAlpha)
        {
            Rect panel = new Rect(0, 0, UxActDeskW, UxActDeskH);
            actPanel = panel;
            UxDraw.Panel(panel, uxActBracket);
            UxActDeskBarDraw();
            Rect footer = new Rect(24, 732, 1392, 44);
            float bottom = footer.y - 16;
            // The right column starts at 88 in calendar mode and at 324 otherwise: the track
            // starts at 88 and is 220 tall, ending at 308, and a 16 px gap follows.
            Rect rightX = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(1016, actCalendar ? 88 : 324, 1416, bottom));
            actBody = UnityEngine.Rect.MinMaxRect(footer.x, 88, footer.x + footer.width, bottom);
            GUI.color = new Color(1, 1, 1, alpha * pageAlpha);
            // Clearing these every pass stops rects from the mode that is not shown from staying
            // hit-testable.
            for (int i = 0; i < actCells.Length; i++) actCells[i] = default;
            actMobilePrevious = actMobileNext = actCompletedSummary = actMobileNextItem = default;
            for (int i = 0; i < actMobileMissions.Length; i++) actMobileMissions[i] = default;
            if (actCalendar)
            {
                Rect left = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(24, 88, rightX.x - 16, bottom));
                UxActCalendar(left, false, true);
                UxActRewardCard(p, rightX, false, true, true);
                actMobileList = left;
                actMobileTrack = actMobileTrackFill = default;
            }
            else
            {
                Rect track = UxDraw.Snap(new Rect(24, 88, 1392, 220));
                UxActTrack(track, false, true);
                Rect missions = UnityEngine.Rect.MinMaxRect(24, rightX.y, rightX.x - 16, bottom);
                UxActDeskMissions(missions);
                UxActRewardCard(p, rightX, false, true, false);
                actMobileList = missions;
            }
            actMobileRewardPanel = rightX;
            UxActDeskFooter(footer);
            GUI.color = new Color(1, 1, 1, alpha);
            if (uxActMotionHover)
            {
                string caption = actReduced ? "Motion: reduced" : "Motion: full";
                float width = Mathf.Ceil(UxFont.Width(Loc.T(caption) ?? "", 16, true)) + 24;
                // The motion chip is centred under its button but clamped so its right edge stays
                // at or before x 1432.
                Rect chip = UxDraw.Snap(new Rect(Mathf.Min(uxActMotionRect.center.x - width / 2, 1432 - width),
                    uxActMotionRect.yMax + 6, width, 32));
                UxActivitiesParts.Chip(chip, UxTokens.SteelHi, null);
                UxFont.Text(chip, caption, 16, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 16);
            }
        }

        /// <summary>
        /// Draws the desktop header bar and handles its input. The left side has the gem icon and
        /// the ACTIVITIES heading; the right side has the close button, the motion toggle and the
        /// optional reset clock. The two tabs are centred between the left and right content.
        /// Clicks are checked only after everything is drawn.
        /// </summary>
        private void UxActDeskBarDraw()
        {
            float hair = UxDraw.Hair;
            Rect bar = new Rect(0, 0, UxActDeskW, 72);
            UxDraw.Fill(UnityEngine.Rect.MinMaxRect(hair, hair, UxActDeskW - hair, 72), UxTokens.Navy900);
            UxDraw.HLine(hair, UxActDeskW - hair, 72, UxTokens.Steel);
            Vector2 gemSize = UxDraw.PixelsSize("gem", 1.5f);
            float title = 28;
            UxDraw.Pixels(title, bar.center.y - gemSize.y / 2, "gem", 1.5f);
            float heading = UxActivitiesParts.DisplayWidth("ACTIVITIES", 3);
            Rect headingRect = new Rect(title + gemSize.x + 10, bar.y, heading + 2, bar.height);
            UxActivitiesParts.Display(headingRect, "ACTIVITIES", 3, UxTokens.Ivory,
                TextAnchor.MiddleLeft, true, 13);
            actMobileHeadingBounds = headingRect;
            float leftSide = headingRect.x + heading;
            // The close button sits at x 1372, so its 44 px width ends at 1416, the right content
            // edge used by the page below.
            Rect closeRect = UxDraw.Snap(new Rect(1372, bar.center.y - 22, 44, 44));
            Rect motionRect = UxDraw.Snap(new Rect(closeRect.x - 10 - 44, closeRect.y, 44, 44));
            actClose = closeRect;
            uxActMotionRect = motionRect;
            UxActivitiesParts.GlyphButton(closeRect, "close", 2, UxActState(closeRect, true));
            UxActivitiesParts.GlyphButton(motionRect, actReduced ? "spark-off" : "spark", 2,
                UxActState(motionRect, true));
            // Pointer alone opens this small helper; keyboard and touch simply do not.
            uxActMotionHover = motionRect.Contains(mouse) && !TouchControls.Active;
            float rightContent = motionRect.x - 20;
            string clock = UxActClock();
            float rightSide = rightContent;
            // When UxActClock returns null, the reset label and its divider are skipped and the
            // right bound stays at the motion button.
            if (clock != null)
            {
                // Two self-measured phrases in 16/20 px.
                const int clockPx = 20, labelPx = 16;
                float clockWidth = Mathf.Ceil(UxFont.Width(clock, clockPx, true)) + 2;
                string label = Loc.T("Resets in") ?? "";
                float labelWidth = Mathf.Ceil(UxFont.Width(label, labelPx, false)) + 2;
                // Example: a 60 px clock and a 70 px label give rightSide = rightContent - 60 - 8
                // - 70.
                rightSide = rightContent - clockWidth - 8 - labelWidth;
                UxFont.Text(new Rect(rightContent - clockWidth, bar.y, clockWidth, bar.height), Loc.Raw(clock), clockPx,
                    UxTokens.Ivory, TextAnchor.MiddleRight, true, 16);
                UxFont.Text(new Rect(rightSide, bar.y + 1, labelWidth, bar.height), Loc.Raw(label), labelPx, UxTokens.Muted,
                    TextAnchor.MiddleRight, false, 16);
            }
            const float tabHeight = 44;
            float tabGap = 8, tabLabel = UxActivitiesParts.DisplayWidth("TODAY", 2);
            tabLabel = Mathf.Max(tabLabel, UxActivitiesParts.DisplayWidth("ATTENDANCE", 2));
            float rightFloor = leftSide + 36;
            float leftCeiling = rightSide - 36;
            // Each tab is at least 200 px wide or its widest label plus 40. When the pair does not
            // fit between the two 36 px margins, both tabs shrink to share the gap. Example: 380
            // px of room gives (380 - 8) / 2 = 186 per tab.
            float tabWidth = Mathf.Max(200, tabLabel + 40);
            float groupWidth = tabWidth * 2 + tabGap;
            if (groupWidth > leftCeiling - rightFloor)
            {
                tabWidth = (leftCeiling - rightFloor - tabGap) / 2;
                groupWidth = leftCeiling - rightFloor;
            }
            // The group is centred on x 720 but kept inside the margins. The Max keeps the clamp
            // range from inverting, so with no room at all the group starts at rightFloor.
            float groupLeft = Mathf.Clamp(720 - groupWidth / 2, rightFloor,
                Mathf.Max(rightFloor, leftCeiling - groupWidth));
            UxDraw.VLine(leftSide + UxPauseSessionTitle, bar.y + 20, bar.yMax - 20, UxTokens.Steel);
            if (clock != null) UxDraw.VLine(rightSide - UxPauseSessionTitle, bar.y + 20, bar.yMax - 20, UxTokens.Steel);
            Rect today = UxDraw.Snap(new Rect(groupLeft, bar.center.y - tabHeight / 2, tabWidth, tabHeight));
            Rect attendance = UxDraw.Snap(new Rect(groupLeft + tabWidth + tabGap, bar.center.y - tabHeight / 2, tabWidth, tabHeight));
            UxActivitiesParts.Tab(today, "TODAY", !actCalendar, UxActState(today, true), 2, 16);
            UxActivitiesParts.Tab(attendance, "ATTENDANCE", actCalendar, UxActState(attendance, true), 2, 16);
            // Closing returns at once, so no tab or motion clicks are handled in the same pass.
            if (UxActClick(closeRect)) { CloseActivities(); return; }
            if (UxActClick(motionRect))
            {
                // The reduced-motion choice is saved to PlayerPrefs, except in
                // ArtAssets.ValidationMode, where it only changes for the session.
                actReduced = !actReduced;
                if (!ArtAssets.ValidationMode)
                {
                    PlayerPrefs.SetInt("ps_activities_reduced", actReduced ? 1 : 0);
                    PlayerPrefs.Save();
                }
            }
            // Tab switches are ignored while ActSelectionLocked holds. A switch resets scrolling,
            // the reveal and the odds sheet.
            if (UxActClick(today) && !ActSelectionLocked)
            {
                actCalendar = false; actSelected = 1;
                actScroll = actDetailScroll = Vector2.zero; actReveal = actOdds = false;
            }
            if (UxActClick(attendance) && !ActSelectionLocked)
            {
                actCalendar = true;
                // The attendance tab selects nextAttendance when it is positive, otherwise
                // presences, clamped to 1..28. Example: nextAttendance 0 with 31 presences selects
                // day 28. With no state it selects day 1.
                actSelected = ActState != null ? Mathf.Clamp(ActState.nextAttendance > 0 ? ActState.nextAttendance : ActState.presences, 1, 28) : 1;
                actScroll = actDetailScroll = Vector2.zero; actReveal = actOdds = false;
                actCalendarFocusPending = true;
            }
        }

        /// <summary>
        /// Lays the seven missions out in a 4×2 grid, with the eighth slot (column 3, row 1) kept
        /// for the completed-missions summary card. Card i goes to column i % 4 and row i / 4, so
        /// card 5 is at column 1, row 1. Because hidden completed missions are skipped from the
        /// front of actMissionOrder, UxActOrder's completed missions come first in that order.
        /// </summary>
        private void UxActDeskMissions(Rect grid)
        {
            int completed = UxActOrder();
            // When completed missions are hidden, only 7 - completed tiles are drawn, starting
            // after them.
            int tiles = actShowCompleted ? 7 : 7 - completed;
            int first = actShowCompleted ? 0 : completed;
            float cellWidth = (grid.width - MobileTouch) / 4;
            float cellHeight = (grid.height - 16) / 2;
            for (int i = 0; i < tiles; i++)
            {
                Rect card = UxDraw.Snap(new Rect(grid.x + (i % 4) * (cellWidth + 16), grid.y + (i / 4) * (cellHeight + 16), cellWidth, cellHeight));
                // Card i sits at display index i and holds mission actMissionOrder[i + first].
                if (i < actMobileMissions.Length) actMobileMissions[i] = card;
                UxActMissionCard(card, actMissionOrder[i + first], true);
            }
            Rect complete = UxDraw.Snap(new Rect(grid.x + 3 * (cellWidth + 16), grid.y + cellHeight + 16, cellWidth, cellHeight));
            UxDraw.Card(complete, false, uxActBracket);
            Rect inner = new Rect(complete.x + 16, complete.y + 16,
                complete.width - 32, complete.height - 32);
            // With at least one completed mission the card shows the count, a hint and a SHOW/HIDE
            // toggle. With none, it shows only the centred hint.
            if (completed > 0)
            {
                string summary = completed + " " + Loc.T("completed missions");
                UxActivitiesParts.Lines(new Rect(inner.x, inner.y, inner.width, MobileTouch),
                    Loc.Raw(summary), 19, UxTokens.Ivory, TextAnchor.UpperLeft, 2, true, 16);
                Rect expand = UxDraw.Snap(new Rect(inner.x, inner.yMax - 44,
                    inner.width, 44));
                actCompletedSummary = expand;
                UxActButton(expand, actShowCompleted ? "HIDE" : "SHOW", UxDraw.Kind.Secondary,
                    UxActState(expand, true), 2);
                UxActivitiesParts.Lines(UnityEngine.Rect.MinMaxRect(inner.x, inner.y + 54, inner.xMax, expand.y - 8),
                    "Complete any 5 missions to open all 5 chests.", 16, UxTokens.Muted,
                    TextAnchor.MiddleLeft, 3, false, 16);
                if (UxActClick(expand))
                {
                    actShowCompleted = !actShowCompleted;
                    return;
                }
            }
            else
                UxActivitiesParts.Lines(inner, "Complete any 5 missions to open all 5 chests.",
                    18, UxTokens.Muted, TextAnchor.MiddleCenter, 4, false, 16);
        }

        /// <summary>
        /// Draws the footer message. A push offer, when UxActPushOffer draws one, replaces it
        /// entirely. Otherwise the message is chosen in priority order: error, location hint,
        /// sign-in prompt (no fixture and signed out), busy, collection needed, calendar hint, then
        /// the mission hint. Errors are DangerHi when actionable and Gold when not, location hints
        /// are Gold, and everything else is Muted.
        /// </summary>
        private void UxActDeskFooter(Rect footer)
        {
            if (UxActPushOffer(footer)) return;
            string error = ActError, halting = ActClaimLocationHint;
            string message = !string.IsNullOrEmpty(error) ? error
                : halting ?? (actFixture == null && !Online.SignedIn ? "Sign in to keep your rewards across devices."
                    : ActBusy ? "Opening your chest..."
                    : actCalendar && ActState != null && ActState.requiresCollection ? "Collect your earned rewards. A new cycle begins on the next day you play."
                    : actCalendar ? "Visit on different days to advance."
                    : "Complete any 5 missions to open all 5 chests.");
            Color tone = !string.IsNullOrEmpty(error) ? ActErrorActionable ? UxTokens.DangerHi : UxTokens.Gold
                : halting != null ? UxTokens.Gold : UxTokens.Muted;
            const int FooterMessage = 18;
            string localized = Loc.T(message) ?? "";
            // The message width is capped at the footer width minus 240, which leaves room for the
            // side rules.
            float messageWidth = Mathf.Min(footer.width - 240,
                Mathf.Ceil(UxFont.Width(localized, FooterMessage, true)) + 4);
            Rect messageRect = new Rect(footer.center.x - messageWidth / 2, footer.y, messageWidth, footer.height);
            UxActivitiesParts.Lines(messageRect, Loc.Raw(localized), FooterMessage, tone, TextAnchor.MiddleCenter,
                2, true, 16);
            // Compact rules only fill spare space and are clipped to the footer containment box.
            UxActivitiesParts.Rule(Mathf.Max(footer.x, messageRect.x - 24 - 180), messageRect.x - 24, footer.center.y, 1.5f);
            UxActivitiesParts.Rule(messageRect.xMax + 24, Mathf.Min(footer.xMax, messageRect.xMax + 24 + 180), footer.center.y, 1.5f);
        }

        /// <summary>
        /// Mobile chat is on only with touch controls active, a frame width at least 0.83 of its
        /// height, and a live "ux.chat" value above 0.5.
        /// </summary>
        private static bool UxChatMobileOn => TouchControls.Active && FrameW >= FrameH * 0.83f &&
                                                   LiveConfig.F("ux.chat", 0, 0, 1) > 0.5f;
        /// <summary>
        /// Desktop HUD is on only without touch controls and with a live "ux.huddesk" value above
        /// 0.5.
        /// </summary>
        private static bool UxChatDeskOn => !TouchControls.Active && LiveConfig.F("ux.huddesk", 0, 0, 1) > 0.5f;

    }
}
