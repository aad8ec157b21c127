/*
 * Draws three IMGUI panels of an activities screen: a daily tab with five point-threshold chests
 * and seven missions, a 28-day attendance calendar, and a detail pane that describes or reveals
 * the selected reward. Each panel opens a GUI scroll view and shifts the shared mouse field into
 * the scrolled content's coordinates for its hit tests. A finally block restores mouse and calls
 * EndScrollView, so the return statements inside still leave both balanced. The two grids record
 * each cell's screen rectangle in actCells. The calendar and the detail pane share actSelected,
 * actReveal, actOdds and actDetailScroll, and choosing a day resets the pane's reveal, odds and
 * scroll state.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Every vertical position (header, chest rows, track band, summary strip, mission tiles)
        /// is computed before BeginScrollView, because the scroll view needs the full content
        /// height up front.
        /// </summary>
        void DrawDailyActivities(Rect r)
        {
            var st = ActState;
            // The points shown are capped at TouchJoystick26 and fall back to zero when no state
            // is loaded.
            int earned = st != null ? Mathf.Min(TouchJoystick26, st.points) : 0;
            bool compact = r.height < 240f;
            // Panels narrower than 300px wrap the five chests into 3 columns, so rows = ceil(5/3)
            // = 2; wider panels keep all five on one row.
            int columns = r.width < 300f ? 3 : 5;
            int rows = Mathf.CeilToInt(5f / columns);
            float rowGap = compact ? 4f : 8f, chestHeight = compact ? 76f : TouchJoystick26;
            float trackHeight = UxPauseSessionTile;
            // stripTop is where the summary strip begins: the header, the chest rows, the track
            // band and a 9px margin. The track band is counted even in the 3-column layout, where
            // no track is drawn.
            float stripTop = (compact ? 40f : 72f) + rows * chestHeight + trackHeight + 9f;
            float tileHeight = compact ? 82f : 92f; int incomplete = 0;
            // Two passes fill actMissionOrder as a stable partition: first the missions that
            // reached their target, then the rest, each group keeping its original order. Here
            // incomplete counts the finished missions, and completedCount (7 minus that) counts
            // the open ones. A mission with no recorded state counts as open.
            for (int i = 0; i < 7; i++)
                if (st != null && st.missions != null && st.missions.Length > i && st.missions[i] >= Activities.Targets[i])
                    actMissionOrder[incomplete++] = i;
            int cursor = incomplete;
            for (int i = 0; i < 7; i++)
                if (st == null || st.missions == null || st.missions.Length <= i || st.missions[i] < Activities.Targets[i])
                    actMissionOrder[cursor++] = i;
            int completedCount = 7 - incomplete;
            // With the toggle off, only the open missions are listed, read past the finished
            // block. With it on, all seven are listed, finished ones first.
            int visibleCount = actShowCompleted ? 7 : completedCount;
            // The extra 49px leaves room for the summary strip, which is drawn only when at least
            // one mission is finished.
            float missionTop = stripTop + (incomplete > 0 ? 49f : 0f);
            float missionBottom = missionTop + tileHeight * visibleCount + 5f;
            // 22px stays free for the vertical scrollbar, which appears only when the content is
            // taller than the panel.
            var viewport = new Rect(0, 0, r.width - 22, missionBottom);
            actScroll = GUI.BeginScrollView(r, actScroll, viewport, false, missionBottom > r.height, GUIStyle.none, GUI.skin.verticalScrollbar);
            try
            {
                // From here on, mouse is in content coordinates: the panel origin is subtracted
                // and the scroll offset added. The finally block reverses exactly this shift.
                mouse -= r.position - actScroll;
                float w = viewport.width;
                ActivitiesArt.Quest(new Rect(0, 0, w, stripTop - 8f), false);
                int pointsGlyphPx = compact ? VipGlyphSize07 : 44;
                float header = compact ? 40f : 72f;
                float pointsModule = header - 8f;
                // The points tile hugs the embossed number plus 8px, up to a cap that depends on
                // the layout.
                float pointsTileW = Mathf.Min(compact ? TouchJoystick26 - 23f : 132f, ActEmbossWidth(earned.ToString(), pointsGlyphPx) + 8f);
                ActEmboss(new Rect(20f, compact ? 4f : 10f, pointsTileW, pointsModule), earned.ToString(), pointsGlyphPx, ActViolet, false);
                ActText(new Rect(20f + pointsTileW + 6f, (compact ? 4f : 10f) + pointsModule * 0.5f - (compact ? 9f : 12f), w * 0.45f, compact ? VipGlyphSize07 : VipGlyphPitch07), "/ 100 " + Loc.T("points"), compact ? 18 : 26, ActInk, true, false, TextAnchor.MiddleLeft);
                if (!compact && w >= 560f)
                {
                    // needed is the distance to the next multiple of 20, capped at the fifth
                    // chest. For earned 47: min(5, 2+1)*20 - 47 = 13. For earned 95: 100 - 95 = 5.
                    // At 100 or more, the text says all chests are unlocked.
                    int needed = Mathf.Min(5, earned / 20 + 1) * 20 - earned;
                    string remaining = earned >= 100 ? Loc.T("All 5 chests unlocked") : Loc.T("Next chest in") + " " + needed + " " + Loc.T("points");
                    ActText(new Rect(w * 0.5f, 10f + pointsModule * 0.5f - UxSdSep, w * 0.5f - 22f, 32f), remaining, 21, earned >= 100 ? ActTeal : ActGold, true, false, TextAnchor.MiddleRight);
                }
                // chestGap is both the cell width and the column pitch: the padded width split
                // evenly over the columns.
                float padX = 20f, chestGap = (w - padX * 2f) / columns;
                // The ±2.5px sine uses unscaled time, so it keeps moving while game time is
                // paused. It is zero when reduced motion is set.
                float bob = actReduced ? 0f : Mathf.Sin(Time.unscaledTime * 3.2f) * 2.5f;
                for (int i = 0; i < 5; i++)
                {
                    // Chest i unlocks at (i+1)*20 points. The same threshold number is what
                    // dailyClaimed stores and actSelected holds.
                    int threshold = i + 1;
                    // Cells wrap by i % columns and i / columns. With 3 columns, chest 4 (i = 3)
                    // lands in column 0 of the second row.
                    var cell = new Rect(padX + (i % columns) * chestGap, (compact ? 40f : 72f) + (i / columns) * chestHeight, chestGap, chestHeight);
                    bool claimed = st != null && Array.IndexOf(st.dailyClaimed ?? Array.Empty<int>(), threshold) >= 0;
                    bool selected = actSelected == threshold, claimable = ActClaimableDaily(threshold);
                    bool unavailable = st == null || st.points < threshold * 20;
                    // The glyph is a square fitted to the cell with 8px horizontal and 2px
                    // vertical slack. It is centered, raised 3px, and bobs only when claimable.
                    float cellGlyphDia = Mathf.Min(cell.width - 8f, cell.height - 2f);
                    var glyph = new Rect(Mathf.Round(cell.center.x - cellGlyphDia * 0.5f), cell.y + (cell.height - cellGlyphDia) * 0.5f - 3f + (claimable ? bob : 0f), cellGlyphDia, cellGlyphDia);
                    // A claimable chest gets two stacked gold glows, the second brighter when it
                    // is also selected. A chest that is only selected gets a violet glow instead.
                    if (claimable)
                    {
                        var claimRest = new Rect(glyph.x - UxPauseSessionTitle, glyph.y - 14f, glyph.width + 36f, glyph.height + 28f);
                        ActivitiesArt.Glow(claimRest, ActGold, 1f);
                        ActivitiesArt.Glow(claimRest, ActGold, selected ? 0.8f : 0.55f);
                    }
                    else if (selected)
                        ActivitiesArt.Glow(new Rect(glyph.x - 10f, glyph.y - 8f, glyph.width + 20f, glyph.height + UxPauseSessionTitle), ActViolet, 0.85f);
                    var icon = ActStage().ChestIcon(i);
                    // The tint multiplies GUI.color and is restored right after drawing, so
                    // claimed or locked chests dim without affecting later draws.
                    var previous = GUI.color;
                    if (claimed) GUI.color = new Color(previous.r * 0.72f, previous.g * 0.72f, previous.b * 0.78f, previous.a * 0.82f);
                    else if (unavailable) GUI.color = new Color(previous.r * 0.62f, previous.g * 0.64f, previous.b * 0.78f, previous.a * 0.9f);
                    if (icon) GUI.DrawTexture(glyph, icon, ScaleMode.ScaleToFit, true);
                    GUI.color = previous;
                    if (claimed) ActivitiesArt.Tick(new Rect(glyph.center.x - UxDeskReadPx, glyph.yMax - UxHdAccount, UxHdAccount, UxHdAccount));
                    // actCells keeps the cell in screen coordinates (panel origin plus cell, minus
                    // scroll), so code outside the scroll view can locate it.
                    actCells[i] = new Rect(r.x + cell.x, r.y + cell.y - actScroll.y, cell.width, cell.height);
                    // This hit test uses the content-space mouse, and the click flag stays set
                    // after the chest opens.
                    if (cell.Contains(mouse) && clicked && clickButton == 0) OpenTodayActivityChest(i + 1);
                }
                // The track assumes a single row of five, so the 3-column layout skips it.
                if (columns == 5)
                {
                    const int ChestStepPx = 20;
                    // The track runs from the center of the first chest to the center of the last.
                    // Its fill, earned/100, therefore puts each 20-point step under its own chest.
                    var track = new Rect(padX + chestGap * 0.5f, (compact ? 40f : 72f) + chestHeight - 1f, w - padX * 2f - chestGap, 16f);
                    ActivitiesArt.Progress(track, earned / 100f);
                    for (int i = 0; i < 5; i++)
                    {
                        float x = padX + chestGap * (i + 0.5f);
                        // A crystal lights once earned reaches its chest's threshold. The label
                        // below shows that threshold and turns violet for the selected chest.
                        ActivitiesArt.Crystal(new Rect(x - 9f, track.y - 7f, 18f, 31f), earned >= (i + 1) * ChestStepPx ? ActViolet : ActMuted);
                        ActText(new Rect(x - 25f, track.yMax + 9f, 50f, MobileTrackDivider), ((i + 1) * ChestStepPx).ToString(), compact ? 15 : 22, i + 1 == actSelected ? ActViolet : ActInk, true, false, TextAnchor.MiddleCenter);
                    }
                }
                for (int i = 0; i < visibleCount; i++)
                {
                    // When finished missions are hidden, the index skips the finished block at the
                    // front of actMissionOrder.
                    int sourceIndex = actMissionOrder[i + (actShowCompleted ? 0 : incomplete)];
                    // A mission without recorded progress reads as 0.
                    int target = Activities.Targets[sourceIndex], progress = st != null && st.missions != null && st.missions.Length > sourceIndex ? st.missions[sourceIndex] : 0;
                    bool complete = progress >= target;
                    var row = new Rect(0f, missionTop + i * tileHeight, w, tileHeight - 5f);
                    ActivitiesArt.Quest(row, complete);
                    float icon = compact ? 58f : 72f; float iconX = row.x + 10f;
                    ActivitiesMissionArt.Draw(new Rect(iconX, row.y + (row.height - icon) * 0.5f, icon, icon), sourceIndex, complete);
                    float textX = iconX + icon + UxSdSep, pointsTile = compact ? 45f : 132f;
                    // The text column leaves room for the reward tile on the right plus 16px
                    // padding.
                    float textWidth = row.xMax - textX - pointsTile - 16f;
                    ActText(new Rect(textX, row.y + 6f, textWidth, compact ? 36f : 38f), Activities.MissionNames[sourceIndex], compact ? 16 : 23, complete ? ActTeal : ActInk, true, compact, TextAnchor.MiddleLeft);
                    // The bar is at least 24px wide and leaves 62px after it for the "progress /
                    // target" label.
                    var track = new Rect(textX, row.yMax - 29f, Mathf.Max(24f, textWidth - 62f), UxPauseSessionTitle);
                    ActivitiesArt.Progress(track, progress / (float)target);
                    ActText(new Rect(track.xMax + 8f, track.y - 5f, 55f, 23f), progress + " / " + target, compact ? 14 : 19, ActInk, true, false, TextAnchor.MiddleRight);
                    if (!compact) ActivitiesArt.Crystal(new Rect(row.xMax - 124f, row.y + 17f, 31f, 49f), ActViolet);
                    ActText(new Rect(row.xMax - (compact ? 49f : 84f), row.y + 8f, compact ? 44f : 70f, 34f), "+20", compact ? 20 : 28, complete ? ActTeal : ActInk, true, false, TextAnchor.MiddleCenter);
                    if (!compact) ActText(new Rect(row.xMax - UxCdFeatureTilesH, row.y + 43f, 70f, 28f), "points", 18, ActMuted, false, false, TextAnchor.MiddleCenter);
                }
                // The strip appears when at least one mission is finished. Its count, 7 -
                // completedCount, equals that number of finished missions.
                if (completedCount < 7)
                {
                    var summary = new Rect(7f, stripTop + 1f, w - 14f, 44f);
                    // This is the screen-space copy of the strip. It is reset to default when the
                    // strip is not drawn.
                    actCompletedSummary = new Rect(r.x + summary.x, r.y + summary.y - actScroll.y, summary.width, summary.height);
                    ActivitiesArt.Tick(new Rect(summary.x + 3f, summary.y + 9f, MobileTrackDivider, MobileTrackDivider));
                    ActText(new Rect(summary.x + 40f, summary.y, summary.width - 200f, summary.height), (7 - completedCount) + " " + Loc.T("completed missions"), 19, ActMuted, false, false, TextAnchor.MiddleLeft);
                    bool hover = summary.Contains(mouse);
                    ActText(new Rect(summary.xMax - 170f, summary.y, 136f, summary.height), actShowCompleted ? "HIDE" : "SHOW", 17, hover ? ActInk : ActMuted, true, false, TextAnchor.MiddleRight);
                    ActivitiesArt.Chevron(new Rect(summary.xMax - MobileTrackDivider, summary.y + UxDeskReadPx, 14f, 14f), actShowCompleted, hover ? ActInk : ActMuted);
                    // The toggle consumes the click and returns at once; the finally block still
                    // restores mouse and ends the scroll view. The list changes on the next GUI
                    // pass.
                    if (clicked && clickButton == 0 && summary.Contains(mouse)) { clicked = false; actShowCompleted = !actShowCompleted; return; }
                }
                else actCompletedSummary = default;
            }
            finally
            {
                mouse += r.position - actScroll;
                GUI.EndScrollView();
            }
        }

        /// <summary>
        /// Lays out 28 day tiles in a grid sized to the panel, optionally scrolls the selected day
        /// into view once, and handles selection clicks.
        /// </summary>
        void DrawAttendance(Rect r)
        {
            var st = ActState;
            // The layout is compact when the panel is short or the content is narrower than 640px.
            // Below 410px, the grid uses 4 columns instead of 7.
            float contentWidth = r.width - 22f; bool compact = r.height < 240f || contentWidth < 640f;
            int columns = contentWidth < 410f ? 4 : 7; const int CalendarDays = 28; float gap = compact ? 5f : 7f;
            // Tile width is the content width minus the gaps, split by column. For example, 700px
            // at 7 columns with 7px gaps gives (700 - 42) / 7 = 94.
            float tileW = (contentWidth - (columns - 1) * gap) / columns, top = compact ? 37f : 91f;
            // 28 days make 4 rows at 7 columns and 7 rows at 4 columns.
            int rows = Mathf.CeilToInt(CalendarDays / (float)columns);
            // In the full layout, tiles try to fill the remaining height but stay between min(116,
            // 1.03·tileW) and 1.2·tileW. With tileW 94, r.height 600 and 4 rows, the fill is (600
            // - 91 - 7)/4 - 7 = 118.5, clamped to 112.8. Compact tiles use 0.95·tileW with a
            // floor.
            float tileH = compact ? Mathf.Max(UxCdFeatureTilesH, tileW * 0.95f) : Mathf.Clamp((r.height - top - 7f) / rows - gap, Mathf.Min(116f, tileW * 1.03f), tileW * 1.2f);
            float calendarBottom = top + rows * (tileH + gap) + 6f;
            // This one-shot request centers the row of actSelected vertically, clamps the result
            // between 0 and the maximum scroll, then clears the flag. Day 15 at 7 columns is row
            // (15-1)/7 = 2.
            if (actCalendarFocusPending)
            {
                float selectedTop = top + ((actSelected - 1) / columns) * (tileH + gap);
                actScroll.y = Mathf.Clamp(selectedTop - (r.height - tileH) * 0.5f, 0f, Mathf.Max(0f, calendarBottom - r.height));
                actCalendarFocusPending = false;
            }
            actScroll = GUI.BeginScrollView(r, actScroll, new Rect(0, 0, contentWidth, calendarBottom), false, calendarBottom > r.height, GUIStyle.none, GUI.skin.verticalScrollbar);
            try
            {
                mouse -= r.position - actScroll;
                // attendanceProgress is the presence count; days above it are tinted as upcoming.
                var attendanceProgress = st != null ? st.presences : 0;
                if (compact) ActText(new Rect(5f, 0, contentWidth - 10f, UxHdAccount), attendanceProgress + " / 28  ·  " + Loc.T("6 guaranteed Elementals"), 16, ActInk, true, false, TextAnchor.MiddleLeft);
                else
                {
                    ActEmboss(new Rect(9f, 3f, Mathf.Min(300f, contentWidth * 0.5f), 51f), "Attendance", 30, ActInk, false);
                    float x = 9f + Mathf.Min(300f, ActEmbossWidth("Attendance", 30) + 22f);
                    var pill = new Rect(x, 9f, 132f, 40f); ChamferBox(pill, Art.Hex("1d1238"), Art.Hex("8a52d6"), 1);
                    ActText(pill, attendanceProgress + " / 28", 27, ActViolet, true, false, TextAnchor.MiddleCenter);
                    ActText(new Rect(pill.xMax + 14f, 9f, contentWidth - pill.xMax - 22f, 40f), "6 guaranteed Elementals", 19, ActTeal, false, false, TextAnchor.MiddleRight);
                    ActText(new Rect(UxSdSep, 57f, contentWidth - 24f, 29f), "Visit on different days to advance.", 21, ActMuted, false, false, TextAnchor.MiddleLeft);
                }
                float bob = actReduced ? 0f : Mathf.Sin(Time.unscaledTime * 3.2f) * 2f;
                for (int day = 1; day <= CalendarDays; day++)
                {
                    // Day d sits in column (d-1) % columns and row (d-1) / columns.
                    int d = day; var cell = new Rect((d - 1) % columns * (tileW + gap), top + ((d - 1) / columns) * (tileH + gap), tileW, tileH);
                    bool selected = d == actSelected, claimed = st != null && Array.IndexOf(st.claimedDays ?? Array.Empty<int>(), d) >= 0;
                    bool ready = ActClaimableDay(d), upcoming = d > attendanceProgress;
                    if (ready) ActivitiesArt.Glow(new Rect(cell.x - 11f, cell.y - 9f, cell.width + 22f, cell.height + UxPauseSessionTitle), ActGold, 0.85f);
                    ActivitiesArt.Card(cell, selected, claimed);
                    ActText(new Rect(cell.x + 10f, cell.y + 5f, cell.width - 20f, 25f), d.ToString(), compact ? 18 : 24, selected ? Color.white : ready ? ActGold : ActMuted, true, false, TextAnchor.MiddleLeft);
                    // Elemental days have no chest texture; the mystery elemental art is drawn
                    // over the glyph area instead. Other days show the chest for ActTier(d).
                    var icon = ActIsElemental(d) ? null : ActStage().ChestIcon(ActTier(d));
                    if (selected) ActivitiesArt.Glow(new Rect(cell.x - 9f, cell.y - 7f, cell.width + UxPauseSessionTitle, cell.height + 14f), ActViolet, 0.5f);
                    var glyph = new Rect(cell.x + 6f, cell.y + 20f + (ready ? bob : 0f), cell.width - UxSdSep, cell.height - 25f);
                    var previous = GUI.color; if (claimed) GUI.color = new Color(previous.r * 0.72f, previous.g * 0.72f, previous.b * 0.78f, previous.a * 0.82f); else if (upcoming) GUI.color = new Color(previous.r * 0.6f, previous.g * 0.62f, previous.b * 0.76f, previous.a * 0.88f);
                    if (icon) GUI.DrawTexture(glyph, icon, ScaleMode.ScaleToFit, true); if (ActIsElemental(d)) ActivitiesMissionArt.DrawMysteryElemental(glyph, false); GUI.color = previous;
                    if (claimed) ActivitiesArt.Tick(new Rect(cell.xMax - 31f, cell.yMax - 31f, 27f, 27f));
                    if (ready && !selected) Diamond(cell.xMax - 13f, cell.y + 14f, 5f, ActGold);
                    // The selected tile's tab reads RECEIVED, READY or PREVIEW, in that priority.
                    if (selected) { var tab = new Rect(cell.x + 6f, cell.yMax - 25f, cell.width - UxSdSep, 20f); ActivitiesArt.Tab(tab, true); ActText(tab, claimed ? "RECEIVED" : ready ? "READY" : "PREVIEW", 13, ready ? ActGold : ActInk, true, false, TextAnchor.MiddleCenter); }
                    // Day d is stored at index d - 1, so actCells needs at least 28 entries.
                    actCells[d - 1] = new Rect(r.x + cell.x, r.y + cell.y - actScroll.y, cell.width, cell.height);
                    // Selection is ignored while ActSelectionLocked. A new day closes the reveal
                    // and odds views, resets the detail scroll, and consumes the click.
                    if (cell.Contains(mouse) && clicked && clickButton == 0 && !ActSelectionLocked) { actSelected = d; actReveal = actOdds = false; actDetailScroll = Vector2.zero; clicked = false; }
                }
            }
            finally
            {
                mouse += r.position - actScroll;
                GUI.EndScrollView();
            }
        }

        /// <summary>
        /// Draws the reward pane for actSelected: a title banner, then a scrolled area with a
        /// preview rendered by the stage object. Below it comes either the revealed reward or a
        /// description with gold and VIP cards and a chances button. actCalendar decides whether
        /// actSelected is a calendar day or a daily chest number.
        /// </summary>
        void DrawActivityDetail(Rect r, Player p)
        {
            // Elemental and mythic (day 28) modes exist only in calendar mode.
            bool elemental = actCalendar && ActIsElemental(actSelected);
            bool mythic = actCalendar && actSelected == 28;
            float titleH = actCompact ? 28f : 62f;
            ActivitiesArt.RewardBanner(new Rect(r.x - 4f, r.y - 4f, r.width + 8f, titleH));
            // Title priority: revealing, elemental, final chest, calendar tier 2 or higher,
            // adventurer's chest, and finally the daily chest's point threshold (chest 3 shows
            // 60).
            string title = actReveal ? "YOUR REWARDS" : elemental ? "ELEMENTAL CALL" : mythic ? "FINAL CHEST" : actCalendar ? (ActTier(actSelected) >= 2 ? "GREATER CHEST" : "ADVENTURER'S CHEST") : Loc.T("Reward chest") + " " + actSelected * 20 + " " + Loc.T("POINTS");
            title = Loc.Upper(Loc.T(title));
            ActText(new Rect(r.x + 9f, r.y, r.width - UxPauseSessionTitle, titleH - 6f), title, actCompact ? 17 : 27, Art.Hex("171321"), true, false, TextAnchor.MiddleCenter);
            var scroller = new Rect(r.x + 2f, r.y + titleH + 1f, r.width - 4f, Mathf.Max(20f, r.height - titleH - 2f));
            // previewFloor is the height reserved under the preview for text in each mode. The
            // preview takes the rest, clamped to 160–380px, or nearly the whole pane in compact
            // mode.
            float previewFloor = actReveal ? 245f : mythic ? 270f : elemental ? 281f : 236f;
            float packageHeight = actCompact ? Mathf.Max(48f, r.height - titleH - 9f) : Mathf.Clamp(scroller.height - previewFloor, 160f, 380f);
            // During a reveal, each stat of the shown item adds 28px, plus 110px. This happens
            // after packageHeight is fixed, so long stat lists lengthen the scroll content instead
            // of shrinking the preview.
            if (actReveal && actReward != null && actReward.items != null && actReward.items.Length > 0)
                previewFloor += actReward.items[Mathf.Clamp(actRevealIndex, 0, actReward.items.Length - 1)].stats.Count * 28 + 110;
            var viewport = new Rect(0, 0, scroller.width - 21, packageHeight + previewFloor);
            actDetailScroll = GUI.BeginScrollView(scroller, actDetailScroll, viewport, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            try
            {
                mouse -= scroller.position - actDetailScroll;
            float w = scroller.width - 21;
            var preview = new Rect(0, 0, w, packageHeight);
            // actPreview is the preview in screen coordinates, offset by the detail scroll.
            actPreview = new Rect(scroller.x, scroller.y - actDetailScroll.y, w, packageHeight);
            ActivitiesArt.StageAura(preview, mythic, Time.unscaledTime);
            var stage = ActStage(); stage.ReducedMotion = actReduced; stage.RecipientClass = p.cls;
            // The stage texture is rendered at the preview size times actScale, with a floor of
            // 64×48.
            int pw = Mathf.Max(64, Mathf.RoundToInt(preview.width * actScale)), ph = Mathf.Max(48, Mathf.RoundToInt(preview.height * actScale));
            if (!actReveal && elemental)
            {
                // Unrevealed elemental days show no chest: the stage is hidden and the mystery art
                // bobs by at most min(3, 2% of the preview height).
                stage.Hide();
                float bob = actReduced ? 0f : Mathf.Sin(Time.unscaledTime * 1.6f) * Mathf.Min(3f, packageHeight * 0.02f);
                ActivitiesMissionArt.DrawMysteryElemental(new Rect(preview.x, preview.y + bob, preview.width, preview.height), false);
            }
            else
            {
                // Daily chests map actSelected 1–5 to chest index 0–4; calendar days use their
                // tier.
                if (actReveal) stage.RequestReveal(pw, ph); else stage.RequestChest(actCalendar ? ActTier(actSelected) : actSelected - 1, pw, ph);
                // MouthViewport is treated as normalized with y pointing up, so y is flipped to
                // GUI's downward axis. This places the reveal beam's pivot at the chest mouth.
                Vector2 lidPivot = new Vector2(preview.x + stage.MouthViewport.x * preview.width, preview.y + (1f - stage.MouthViewport.y) * preview.height);
                if (actReveal) ActivitiesArt.RevealBeam(preview, stage.RevealProgress, stage.RevealColor, Time.unscaledTime, false, lidPivot);
                else if (stage.Anticipating) ActivitiesArt.RevealBeam(preview, 0f, ActGold, Time.unscaledTime, true);
                if (stage.Current) GUI.DrawTexture(preview, stage.Current, ScaleMode.ScaleToFit, true);
                if (actReveal) DrawActRevealIcons(preview, stage, p.cls);
            }
            float y = packageHeight + 3f;
            if (actReveal && actReward != null)
            {
                if (actReward.items != null && actReward.items.Length > 0)
                {
                    // The index is clamped for display. "View next item" cycles it modulo the
                    // count, so 3 items go 0, 1, 2, 0.
                    var item = actReward.items[Mathf.Clamp(actRevealIndex, 0, actReward.items.Length - 1)];
                    ActText(new Rect(5, y, w - 10, 48), item.name, VipGlyphSize07, item.Color, true, true, TextAnchor.MiddleCenter);
                    y += UxPauseSessionTile + 12f;
                    // Relics are labeled "Relic" instead of by rarity name.
                    ActText(new Rect(5, y, w - 10, UxHdAccount - 2f), Loc.T(Loot.IsRelic(item) ? "Relic" : Loot.RarityName(item.rarity)) + "  ·  LV " + item.ilvl, 19, item.Color, true, false, TextAnchor.MiddleCenter); y += 31f;
                    if (actReward.items.Length > 1)
                    {
                        if (ActButton(new Rect(6f, y, w - UxSdSep, 44f), "View next item", true, false)) actRevealIndex = (actRevealIndex + 1) % actReward.items.Length;
                        y += 49f;
                    }
                    foreach (var stat in item.stats)
                    {
                        ActText(new Rect(11f, y, w - 22f, 27f), ItemTooltipData01.Format(stat), 18, ActInk, false, true, TextAnchor.MiddleCenter);
                        y += 28f;
                    }
                    if (item.power != Power.None)
                    {
                        ActText(new Rect(11f, y + 4f, w - 22f, 96f), Loot.Def(item.power).desc, 18, item.Color, false, true, TextAnchor.UpperCenter);
                        y += 104f;
                    }
                }
                else if (actReward.elemental >= 0)
                {
                    ActText(new Rect(5, y, w - 10, 39f), Pets.All[actReward.elemental].name, 28, ActTeal, true, false, TextAnchor.MiddleCenter); y += 43f;
                    ActText(new Rect(9, y, w - UxPauseSessionTitle, UxCdBar), actReward.petFallback > 0 ? "Maximum stars reached. Bonus gold received." : actReward.duplicate ? "Your Elemental grew stronger." : "A new companion joins your adventure.", 20, ActInk, false, true, TextAnchor.MiddleCenter); y += 60f;
                }
                // The total shown is gold plus bonusGold.
                ActText(new Rect(5, y, w - 10, 35f), "+" + GroupedCount(actReward.gold + actReward.bonusGold) + " " + Loc.T("Gold"), 25, ActGold, true, false, TextAnchor.MiddleCenter); y += 40f;
                ActText(new Rect(5, y, w - 10, 40f), "Reward received.", 18, ActTeal, false, true, TextAnchor.MiddleCenter);
                // The reveal ends here, so the gold and VIP cards and the chances button are not
                // drawn; finally still runs.
                return;
            }
            if (mythic)
            {
                ActEmboss(new Rect(0, y, w, UxPauseSessionTile), "MYTHIC GUARANTEED", 20, ActViolet, true); y += 39f;
                ActText(new Rect(0, y, w, VipGlyphPitch07), "20% chance of an EXTRA Relic.", VipGlyphSize07, ActGold, true, false, TextAnchor.MiddleCenter); y += VipGlyphPitch07;
                ActText(new Rect(0, y, w, 28f), "At your level", 22, ActInk, false, false, TextAnchor.MiddleCenter); y += 31f;
            }
            else if (elemental)
            {
                ActText(new Rect(3f, y, w - 6f, 41f), ActState != null && ActState.allElementalsMaxed ? "ALL ELEMENTAL STARS COMPLETE" : "1 RANDOM ELEMENTAL", 27, ActTeal, true, true, TextAnchor.MiddleCenter);
                y += 44f;
                ActText(new Rect(9f, y, w - UxPauseSessionTitle, 65f), ActState != null && ActState.allElementalsMaxed ? Loc.T("Your eligible Elementals already have 5 stars. This reward becomes bonus gold:") + " +" + GroupedCount(ActState.elementalFallback) : "A guaranteed companion from the regions your hero can explore. A duplicate raises its stars.", 19, ActInk, false, true, TextAnchor.MiddleCenter);
                y += 69f;
            }
            else
            {
                ActText(new Rect(2f, y, w - 4f, 36f), "1 RANDOM ITEM + GOLD", 25, ActInk, true, false, TextAnchor.MiddleCenter); y += UxPauseSessionTile;
                ActText(new Rect(3f, y, w - 6f, UxHdAccount - 2f), "Your class. Your level.", 20, ActMuted, false, false, TextAnchor.MiddleCenter); y += UxHdAccount;
            }
            const int GoldStepPx = 50;
            // attendanceGold feeds calendar days and dailyGold feeds daily chests, both indexed by
            // actSelected - 1. A missing state or an index past the table gives 0, which shows a
            // placeholder label instead of an amount.
            int[] goldRewards = ActState != null ? actCalendar ? ActState.attendanceGold : ActState.dailyGold : null;
            int rewardGold = goldRewards != null && actSelected <= goldRewards.Length ? goldRewards[actSelected - 1] : 0;
            var goldCard = new Rect(4f, y, w - 8f, GoldStepPx + 1f);
            ActivitiesArt.Quest(goldCard, false);
            ActivitiesArt.Coins(new Rect(goldCard.x + 8f, goldCard.y + 5f, 47f, 40f));
            ActFittedText(new Rect(goldCard.x + 65f, goldCard.y + 7f, goldCard.width - 80f, 16f), "Gold", 17, ActInk, false, TextAnchor.MiddleLeft);
            ActFittedText(new Rect(goldCard.x + 65f, goldCard.y + 24f, goldCard.width - 80f, 20f), rewardGold > 0 ? GroupedCount(rewardGold) : actCalendar ? "Gold of presence" : "Reward gold", 23, ActGold, false, TextAnchor.MiddleLeft);
            y += UxCdBar;
            const int PercentStep = 50;
            var vipCard = new Rect(4f, y, w - 8f, PercentStep + 6f); ActivitiesArt.Vip(vipCard);
            ActivitiesArt.Crown(new Rect(vipCard.x + 8f, vipCard.y + 9f, 42f, 37f));
            ActFittedText(new Rect(vipCard.x + 59f, vipCard.y + 8f, vipCard.width - 136f, 19f), "EXTRA VIP", 21, ActGold, false, TextAnchor.MiddleLeft);
            // With VIP active, the bonus is half the reward by integer division: 125 gold gives
            // +62. Otherwise the generic +50% text is shown.
            ActFittedText(new Rect(vipCard.x + 59f, vipCard.y + 29f, vipCard.width - 136f, 17f), ActVip && rewardGold > 0 ? "+" + GroupedCount(rewardGold / 2) + " " + Loc.T("bonus gold") : "+50% " + Loc.T("Gold"), 18, ActInk, false, TextAnchor.MiddleLeft);
            ActFittedText(new Rect(vipCard.xMax - 73f, vipCard.y + 11f, 58f, 33f), ActVip ? "VIP ACTIVE" : "VIP", 16, ActGold, true, TextAnchor.MiddleCenter);
            y += 61f;
            var chance = new Rect(6f, y, w - UxSdSep, 44f);
            // actChances is the button's screen rectangle, offset by the detail scroll.
            actChances = new Rect(scroller.x + chance.x, scroller.y + chance.y - actDetailScroll.y, chance.width, chance.height);
            // The button is disabled while ActBusy or while the odds view is already open.
            if (ActButton(chance, "View chances", !ActBusy && !actOdds, false)) actOdds = true;
            }
            finally
            {
                mouse += scroller.position - actDetailScroll;
                GUI.EndScrollView();
            }
        }
        /// <summary>
        /// A back-easing curve on x clamped to 0..1: it returns 0 at 0 and 1 at 1 but overshoots in
        /// between. At x = 0.8 it gives 1 - 2.55·0.008 + 1.55·0.04 ≈ 1.042.
        /// </summary>
        static float ActEaseOutBack(float x)
        {
            x = Mathf.Clamp01(x); const float s = 1.55f; return 1 + (s + 1) * Mathf.Pow(x - 1, 3) + s * Mathf.Pow(x - 1, 2);
        }
        /// <summary>
        /// True only during a reveal whose reward has at least one item, the same condition the
        /// detail pane uses to list item details.
        /// </summary>
        bool ActRevealUsesIcons { get { return actReveal && actReward != null && actReward.items != null && actReward.items.Length > 0; } }
    }
}
