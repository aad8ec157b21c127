using UnityEngine;

namespace Jalsafen
{
    // UX-907 - leaderboards on the game's Journal route. Filters run along the rail head (§7.1.5), the heavy
    // gold band carries no filled wedge and no irregular flag glyph, and states and controls use the system.
    public partial class Hud
    {
        private static string[] UxRkTitles
        {
            get
            {
                // The title cache is rebuilt when it is missing or the board count has changed, so
                // a changed board list never indexes past the cached titles.
                if (uxRkTitles == null || uxRkTitles.Length != lbBoards.Length)
                {
                    uxRkTitles = new string[lbBoards.Length];
                    for (int i = 0; i < lbBoards.Length; i++) uxRkTitles[i] = Online.BoardTitle(lbBoards[i]);
                }
                return uxRkTitles;
            }
        }

        private bool DrawRankUnified()
        {
            // A box that is open refreshes itself on the contract (§4.3): once a second, and at once whenever
            // a submission lands - never on a timer of its own.
            if (!lbLoading && (Time.unscaledTime > lbNext || Online.LastPost > lbSeenPost))
            {
                // The seen post is recorded before refreshing, so one submission triggers exactly
                // one refresh.
                lbSeenPost = Online.LastPost;
                RefreshBoard(false);
            }
            // §3.11.3 - snapshot the IMGUI globals the screen depends on (matrix, hit-rect scale, pointer)
            // and restore them even if the screen throws, so the caller's frame pass stays intact.
            Matrix4x4 oMatrix = GUI.matrix;
            // These fields are rewritten by the Journal layout inside the screen. Without this
            // restore, later HUD drawing in the same frame would use the wrong scale and the wrong
            // pointer.
            float oUi = ui, oVw = VW, oVh = VH;
            Vector2 oMouse = mouse;
            Color oColor = GUI.color;
            try { UxRkScreen(oMouse); }
            finally
            {
                GUI.matrix = oMatrix;
                ui = oUi; VW = oVw; VH = oVh;
                mouse = oMouse;
                GUI.color = oColor;
            }
            // This always returns true, so the caller treats the frame as handled by this panel.
            return true;
        }

        private void UxRkClose()
        {
            // Close is idempotent: a second request while the panel is already animating out does
            // not restart the timer or replay the sound.
            if (uxRkClosing) return;
            uxRkClosing = true;
            uxRkCloseAt = Time.unscaledTime;
            // The input is consumed so the click that closes the panel does not also reach
            // whatever lies under it.
            Class03ConsumeInput();
            Sfx.Play("ui", 0.5f, 0.08f);
        }

        // The Journal chrome around the ranks (§7.3, §7.1.5): a headline bar with the LIVE status and the
        // period filter, the index rail on the left and the ordered table on the right.
        private void UxRkScreen(Vector2 entryMouse)
        {
            bool reduced = UxMotion.Reduced || PauseReducedMotion;
            // A gap of more than one frame means the panel was not drawn last frame, so this frame
            // counts as a fresh open: the open fade restarts, any pending close is dropped and
            // paging resets.
            if (Time.frameCount - uxRkFrame > 1)
            {
                uxRkOpenedAt = Time.unscaledTime;
                uxRkClosing = false;
                uxRkPage = 0; uxRkShownPage = -1; uxRkKey = -1;
            }
            uxRkFrame = Time.frameCount;
            float fade = reduced ? 1f : UxMotion.Progress(uxRkOpenedAt, NpcFadeInTime);
            float closeT = !uxRkClosing ? 0f : reduced ? 1f : UxMotion.Progress(uxRkCloseAt, 0.14f);
            // Once the close animation completes, the panel clears lbOpen and draws nothing more
            // this frame.
            if (uxRkClosing && closeT >= 1f) { uxRkClosing = false; lbOpen = false; return; }
            float shown = UxMotion.Decelerate(fade) * (1f - UxMotion.Accelerate(closeT));
            float scale = reduced ? 1f
                : Mathf.Lerp(0.98f, 1f, UxMotion.Decelerate(fade)) *
                  Mathf.Lerp(1f, 0.98f, UxMotion.Accelerate(closeT));
            TouchControls.HoldPanelCloseUntilRelease();
            UxMarkOwnClose();

            int board = Mathf.Clamp(lbBoard, 0, lbBoards.Length - 1);
            bool daily = lbBoards[board] == "daily";
            // Each board and period pair gets its own key, for example board 3 on the today filter
            // gives 3 * 2 + 1 = 7. Switching either one sends the view back to page 0.
            int key = board * 2 + (lbDaily ? 1 : 0);
            if (key != uxRkKey) { uxRkKey = key; uxRkPage = 0; uxRkShownPage = -1; }
            // A shown page of -1 means there is nothing to fade from, so the first page appears at
            // once. The fade start of -9 lies far in the past, so its progress is already
            // complete.
            if (uxRkShownPage < 0) { uxRkShownPage = uxRkPage; uxRkFadeAt = -9f; }
            else if (uxRkPage != uxRkShownPage) { uxRkPrevPage = uxRkShownPage; uxRkShownPage = uxRkPage; uxRkFadeAt = Time.unscaledTime; }
            float fadeT = reduced ? 1f : UxMotion.Progress(uxRkFadeAt, NpcPromptOutTime);

            bool moving = fade < 1f || uxRkClosing || fadeT < 1f;
            var j = UxJBegin(shown, scale, moving, entryMouse);
            bool compact = j.Compact;
            Rect C = j.Content;

            // Page headline clear of the close control, divider to the frame.
            float headH = compact ? 44 : MobileTouch;
            float headGap = compact ? 6 : 8;
            Rect headR = UxDraw.Snap(new Rect(C.x, C.y, C.width, headH));
            Rect boardR = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(C.x, headR.yMax + headGap, C.xMax, C.yMax));
            UxDraw.HLine(j.Frame.x, j.Frame.xMax, headR.yMax + headGap / 2f, UxTokens.Steel);

            // The index rail on the left - a list of rows when every board gets at least 44px, otherwise a
            // narrow tile grid - and the page on the right.
            int boardCount = lbBoards.Length;
            float railGap = compact ? 2 : UxTokens.S8;
            float rowGap = compact ? 4 : UxTokens.S8;
            // The list layout is used when each board's share of the rail height is at least 44px.
            // For example, 400px of height with 8px gaps across 8 boards gives (400 - 16 + 8) / 8
            // = 49, so the list is used.
            bool railList = (boardR.height - railGap * 2f + rowGap) / boardCount >= 44f;
            float railW = railList
                ? Mathf.Round(Mathf.Clamp(C.width * 0.25f, UxDhudWing, 220f)) : 116f;
            Rect railR = UxDraw.Snap(new Rect(boardR.x, boardR.y, railW, boardR.height));
            Rect tableR = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(railR.xMax + headGap, boardR.y, boardR.xMax, boardR.yMax));

            float tableInset = compact ? 6 : 10;
            Rect inner = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(tableR.x + tableInset, tableR.y + tableInset,
                tableR.xMax - tableInset, tableR.yMax - tableInset));
            string headline = railList ? "LEADERBOARDS" : UxRkTitles[board];
            float headSize = compact ? 2f : 2.67f;

            // Header right: the LIVE status and the period segment (every board but daily). When the title
            // does not fit beside both, the LIVE status is given up first.
            bool dailySeg = !daily;
            float segW = Mathf.Max(UxCdBar, UxSettingsParts.WidestOption(UxRkPeriods, 14) + 16f) * 2f + 4f;
            float segH = compact ? 28 : 30;
            float liveP = 1.25f;
            float liveW = Mathf.Ceil(UxDraw.Texel(4f) + 6f + UxFont.DisplayWidth("LIVE", liveP) + 2f);
            float rightW = liveW + (dailySeg ? UxSdSep + segW : 0f);
            bool showLive = true;
            float titlePx = UxJFitTitle(headR, headline, headSize, UxJRightWidth(rightW, j.Desk, compact), !j.Desk, compact);
            // A negative size means the title did not fit at any size. The LIVE status is dropped
            // and the fit is retried with only the period segment.
            if (titlePx < 0f)
            {
                showLive = false;
                rightW = dailySeg ? segW : 0f;
                titlePx = UxJFitTitle(headR, headline, headSize, UxJRightWidth(rightW, j.Desk, compact), !j.Desk, compact);
            }
            // If even the second fit fails, the title falls back to the smallest display size,
            // 1.25, rather than being hidden.
            headSize = titlePx > 0f ? titlePx : 1.25f;
            UxJournalParts.Bar bar = UxJournalParts.LayoutBar(headR, headline, headSize,
                UxJRightWidth(rightW, j.Desk, compact), !j.Desk, compact);
            UxJournalParts.DrawBar(ref bar, headline, headSize, "DRARIRA", UxJState(bar.BackHit, true), compact, j.Frame.y);
            float edge = bar.Right.x;
            if (showLive)
            {
                // The LIVE pip blinks on for half of each second. Under reduced motion it stays
                // lit.
                bool on = reduced || UnityEngine.Mathf.Repeat(Time.unscaledTime, 1f) < 0.5f;
                float pipP = UxDraw.Texel(4f);
                UxDraw.Fill(new Rect(edge, bar.Right.center.y - pipP / 2f, pipP, pipP), on ? UxTokens.Success : UxTokens.Steel);
                UxFont.Display(new Rect(edge + pipP + 6f, bar.Right.y, liveW - pipP - 6f, bar.Right.height), "LIVE", liveP, UxTokens.Success,
                    TextAnchor.MiddleLeft, false, 1f);
                edge += liveW + UxSdSep;
            }
            if (dailySeg)
            {
                Rect seg = UxDraw.Snap(new Rect(edge, bar.Right.center.y - segH / 2f, segW, segH));
                UxSettingsParts.SegmentCells(seg, 2, uxRkCells, 4f);
                int hover = -1, press = -1, focus = -1;
                for (int s = 0; s < 2; s++)
                {
                    // §13.4 fringe - the one-px gap between controls belongs to this group and its pressed offset.
                    Rect seam = UxMetrics.Hit(uxRkCells[s]);
                    // Each hit area is widened by 2px on both sides, so the 4px seam between the
                    // two cells still belongs to one of them.
                    seam.x = uxRkCells[s].x - 2f; seam.width = uxRkCells[s].width + 4f;
                    bool over = seam.Contains(mouse);
                    if (over) { focus = s; if (GameInput.UiPointerHeld) press = s; else if (!TouchControls.Active) hover = s; }
                }
                int sel = lbDaily ? 1 : 0;
                UxSettingsParts.Segments(uxRkCells, 2, UxRkPeriods, sel, hover, press, true,
                    compact ? 13 : 14);
                // The click is checked after the segments are drawn, against the same widened
                // seam. Clicking the period already selected does nothing.
                if (focus >= 0)
                {
                    Rect seam = UxMetrics.Hit(uxRkCells[focus]);
                    seam.x = uxRkCells[focus].x - 2f; seam.width = uxRkCells[focus].width + 4f;
                    if (UxJClick(seam) && focus != sel)
                    {
                        // Changing the period refreshes the board immediately. Paging resets on
                        // the next frame through the board and period key.
                        lbDaily = focus == 1;
                        RefreshBoard(true);
                        Sfx.Play("ui", 0.5f, 0.08f);
                    }
                }
            }
            if (j.Desk)
            {
                Rect dcl = UxDraw.Snap(new Rect(bar.Right.xMax - (compact ? 38 : 42), bar.Right.y,
                    compact ? 38 : 42, bar.Right.height));
                Rect dclHit = UxMetrics.Hit(dcl);
                UxSettingsParts.CloseButton(dcl, UxJState(dclHit, true), compact);
                // The method returns straight after closing so nothing else reacts to the same
                // click.
                if (UxJClick(dclHit)) { UxRkClose(); return; }
            }
            else if (UxJClick(bar.BackHit)) { UxRkClose(); return; }

            // The index rail and the ordered table - 1px Steel frames with brackets (§7.1.5; §24.8 -
            // no measure headline, no accent artwork on the data surface).
            UxRkRail(railR, compact, railList, board, railGap, rowGap);
            UxDraw.Frame(tableR, UxTokens.Steel, UxDraw.Hair);
            UxDraw.Brackets(tableR, compact ? 1f : 1.25f);
            UxRkTable(inner, compact, j.Desk, board, shown, fadeT);

            GUI.color = new UnityEngine.Color(1f, 1f, 1f, shown);
            // On the desk, a left click outside the frame closes the panel. The click flag is
            // cleared first so the click is not handled again elsewhere.
            if (j.Desk && clicked && clickButton == 0 && !j.Frame.Contains(mouse) && mouse.x > -9000f)
            {
                clicked = false;
                UxRkClose();
            }
        }

        // One rail across both layouts (§7.1.5): a connected 1px Steel list of rows with icon and name when
        // they fit, otherwise a two-column grid of icon tiles.
        private void UxRkRail(Rect rail, bool compact, bool list, int board, float pad, float rowGap)
        {
            UxDraw.Frame(rail, UxTokens.Steel, UxDraw.Hair);
            UxDraw.Brackets(rail, compact ? 1f : 1.25f);
            int n = lbBoards.Length;
            if (list)
            {
                // List rows are capped at one touch height plus the gap. Shorter rails split their
                // height evenly among the boards.
                float rowH = Mathf.Min(MobileTouch + rowGap, (rail.height - pad * 2f + rowGap) / n);
                float h = rowH - rowGap;
                float w = rail.width - pad * 2f;
                float textPx = UxJournalParts.CommonDisplayPx(UxRkRailNames,
                    UxJournalParts.RailLabelWidth(w, compact), compact ? 1.5f : 2f);
                for (int i = 0; i < n; i++)
                {
                    Rect r = UxDraw.Snap(new Rect(rail.x + pad, rail.y + pad + i * rowH, w, h));
                    Rect focus = new Rect(r.x, r.y - rowGap / 2f, r.width, rowH);
                    // Boards beyond the icon or rail-name tables reuse the last icon and fall back
                    // to the board title, so adding a board never indexes out of range.
                    UxJournalParts.RailRow(r, UxRkIcons[Mathf.Min(i, UxRkIcons.Length - 1)],
                        i < UxRkRailNames.Length ? UxRkRailNames[i] : UxRkTitles[i],
                        textPx, i == board, UxJState(focus, true), compact);
                    if (i != board && UxJClick(focus))
                    {
                        lbBoard = i;
                        RefreshBoard(true);
                        Sfx.Play("ui", 0.5f, 0.08f);
                    }
                }
                return;
            }
            // The grid uses two columns, rounding up: 5 boards need 3 rows.
            int rows = (n + 1) / 2;
            float cellW = (rail.width - 8f - 4f) / 2f;
            float cellH = (rail.height - 8f - 4f * (rows - 1)) / rows;
            for (int i = 0; i < n; i++)
            {
                Rect r = UxDraw.Snap(new Rect(rail.x + 4f + (i % 2) * (cellW + 4f),
                    rail.y + 4f + (i / 2) * (cellH + 4f), cellW, cellH));
                UxJournalParts.RailTile(r, UxRkIcons[Mathf.Min(i, UxRkIcons.Length - 1)], i == board, UxJState(r, true));
                if (i != board && UxJClick(r))
                {
                    lbBoard = i;
                    RefreshBoard(true);
                    Sfx.Play("ui", 0.5f, 0.08f);
                }
            }
        }

        // The ordered table from the contract's top list - measured ranks, heroes, 15px values (§7.1.5):
        // a 24px tab header + rule, an exact 44px Your-standing band, and measured Back/Next footer controls
        // crossing pages in place (§7.3.4).
        private void UxRkTable(Rect inner, bool compact, bool desk, int board, float alpha, float fadeT)
        {
            float headH = compact ? 20 : 24;
            float rowGap = compact ? 6 : 8;
            Rect head = new Rect(inner.x, inner.y, inner.width, headH);
            float footerH = 44f;
            Rect footerR = UxDraw.Snap(new Rect(inner.x, inner.yMax - footerH, inner.width, footerH));
            Rect bodyR = UnityEngine.Rect.MinMaxRect(inner.x, head.yMax + 4f, inner.xMax, footerR.y - rowGap);

            // One column truth on every row and the header (§7.1.5): a fixed rank column, a width-adaptive
            // value column held right, the hero between them.
            float rankW = compact ? 48 : 60;
            float valueW = Mathf.Round(Mathf.Clamp(inner.width * 0.24f, 96f, 200f));
            float nameX = inner.x + rankW + UxTokens.S8;
            float valueX = inner.xMax - 10f - valueW;

            Online.Board data = lbData;
            // The table shows at most the first 20 entries. Missing data or a missing list counts
            // as zero rows.
            int count = data != null && data.top != null ? Mathf.Min(data.top.Length, 20) : 0;
            // The table headers as a tiny Display label over a Steel rule (§15.9).
            float headPx = 1.25f;
            if (count > 0)
            {
                UxFont.Display(new Rect(inner.x, head.y, rankW, head.height), "#", headPx, UxTokens.Muted, TextAnchor.MiddleCenter, false, 1f);
                UxFont.Display(new Rect(nameX, head.y, valueX - UxSdSep - nameX, head.height), "HERO", headPx, UxTokens.Muted, TextAnchor.MiddleLeft, false, 1f);
                UxFont.Display(new Rect(valueX, head.y, valueW, head.height), UxRkValueHead[Mathf.Min(board, UxRkValueHead.Length - 1)], headPx, UxTokens.Muted, TextAnchor.MiddleRight, false, 1f);
                UxDraw.HLine(inner.x, inner.xMax, head.yMax + 1f, UxTokens.Steel);
            }

            // Page layout: as many rows as the body holds, and the pager when the contract returned more
            // than one page (§7.3.4).
            float cellH = compact ? 24 : 28;
            // perPage is at least 1, which keeps the row height division below from dividing by
            // zero on a very short body.
            int perPage = Mathf.Max(1, Mathf.FloorToInt(bodyR.height / cellH));
            float rowH = Mathf.Min(36f, bodyR.height / perPage);
            int pages = UxJournalParts.Pages(count, perPage);
            // The page is clamped every frame, so a shorter reply or a resize cannot leave the
            // view past the last page.
            uxRkPage = Mathf.Clamp(uxRkPage, 0, pages - 1);
            float rightEdge = footerR.xMax;
            if (pages > 1)
            {
                float pagerW = UxJournalParts.PagerLayout(footerR.xMax, footerR.center.y, compact, out Rect prevR, out Rect pageR, out Rect nextR);
                // Back and Next click on their expanded hit rects.
                Rect prevHit = UxMetrics.Hit(prevR), nextHit = UxMetrics.Hit(nextR);
                UxJournalParts.Pager(prevR, pageR, nextR, uxRkPage, pages,
                    UxJState(prevHit, true), UxJState(nextHit, true));
                // The else-if lets only one page step happen per frame, and each step stays inside
                // 0 to pages - 1.
                if (uxRkPage > 0 && UxJClick(prevHit)) { uxRkPage--; Sfx.Play("ui", 0.4f, 0.08f); }
                else if (uxRkPage < pages - 1 && UxJClick(nextHit)) { uxRkPage++; Sfx.Play("ui", 0.4f, 0.08f); }
                // With a pager present, the standing band ends before it, separated by one gap.
                rightEdge = footerR.xMax - pagerW - UxSdSep;
            }

            // Your standing: the hero's own row, else a guest prompt, else a quiet rule.
            Rect myR = UnityEngine.Rect.MinMaxRect(footerR.x, footerR.y, rightEdge, footerR.yMax);
            // The band shows, in order: your own row, a guest prompt when signed out, or a plain
            // rule when signed in but unranked and the band is wider than 24px.
            Online.Row mine = UxRkMine(data, count);
            if (mine != null) UxRkYou(myR, mine, board, compact);
            else if (!Online.SignedIn)
            {
                UxJournalParts.Para(new Rect(myR.x + 4f, 0f, myR.width - 8f, 0f), myR.center.y -
                    UxJournalParts.LineCount(Loc.T("Playing as guest - sign in from the pause menu to compete") ?? "", myR.width - 8f, 13, false, 2) * 15 / 2f,
                    Loc.T("Playing as guest - sign in from the pause menu to compete") ?? "", 13,
                    UxTokens.Muted, TextAnchor.MiddleLeft, false, 2, UxDeskReadPx);
            }
            else if (myR.width > 24f)
            {
                UxDraw.HLine(myR.x + 6f, myR.xMax, myR.center.y, UxTokens.Steel);
                UxDraw.PixelsCentered(new Vector2(myR.x + 3f, myR.center.y), "dot", compact ? 1f : 1.25f);
            }

            // The body - "Loading..." / offline / empty states, or the rows themselves.
            Rect bodyC = UnityEngine.Rect.MinMaxRect(inner.x, inner.y, inner.xMax, footerR.y - rowGap);
            // The loading state shows only when no data exists yet. During a refresh, the previous
            // board stays visible instead of flashing to loading.
            if (lbLoading && data == null) { UxRkState(bodyC, board, "LOADING", "Loading...", compact); return; }
            // No data and no load in flight is treated as offline.
            if (data == null) { UxRkState(bodyC, board, "OFFLINE", "Can't reach the server.", compact); return; }
            if (count == 0) { UxRkState(bodyC, board, "NO SCORES YET", "No scores yet - be the first!", compact); return; }
            int drawPage = uxRkPage;
            Color d0 = GUI.color;
            // The page fade (§7.4.3): the first half fades the previous page out, the second fades the new
            // one in; rows stay positioned so only their opacity changes.
            if (fadeT < 1f)
            {
                if (fadeT < 0.5f)
                {
                    // During the fade-out half, the previous page is drawn, clamped in case the
                    // page count shrank.
                    drawPage = Mathf.Clamp(uxRkPrevPage, 0, pages - 1);
                    GUI.color = new Color(1f, 1f, 1f, alpha * (1f - UxMotion.Accelerate(fadeT * 2f)));
                }
                else GUI.color = new Color(1f, 1f, 1f, alpha * UxMotion.Decelerate((fadeT - 0.5f) * 2f));
            }
            // Rows keep their slot positions across the fade, so only their opacity changes.
            int start = drawPage * perPage;
            int end = Mathf.Min(count, start + perPage);
            for (int ji = start; ji < end; ji++)
            {
                // Trimming 2px off each row leaves a visible gap between the alternating bands.
                Rect row = UxDraw.Snap(new Rect(inner.x, bodyR.y + (ji - start) * rowH, inner.width, rowH - 2f));
                UxRkRow(data.top[ji], row, ji - start, rankW, nameX, valueX, valueW, board, desk);
            }
            GUI.color = d0;
        }

        // One ordered row (IDB5 §25-C): a place icon with its number for ranks 1-3, else "#N", in a fixed
        // rank column, then the hero name with its marks and one value. Only the signed-in hero gets the
        // Selected wash + VIOLET_500 frame; other even rows get a Navy800 band.
        private void UxRkRow(Online.Row r, Rect row, int j, float rankW, float nameX, float valueX, float valueW, int board, bool desk)
        {
            // UX-915 - the signed-in hero rides the violet route - a Selected wash behind a Violet500 hairline.
            bool mine = Online.SignedIn && r.name == Online.UserName;
            if (mine)
            {
                UxDraw.Fill(row, UxTokens.Selected);
                UxDraw.Frame(row, UxTokens.Violet500, UxDraw.Hair);
            }
            else if (j % 2 == 0) UxDraw.Fill(row, UxTokens.Navy800);

            Rect rankR = new Rect(row.x, row.y, rankW, row.height);
            if (r.rank >= 1 && r.rank <= 3)
            {
                string id = r.rank == 1 ? "place" : r.rank == 2 ? "place-2" : "place-3";
                // The icon scale follows the row height: a 28px row gives (28 - 2) / 10 = 2.6,
                // kept within 1.5 to 3.4.
                float p = Mathf.Clamp((row.height - 2f) / 10f, 1.5f, 3.4f);
                Vector2 s = UxJournalParts.Size(id, p);
                float x = rankR.center.x - s.x / 2f, ry = row.center.y - s.y / 2f;
                UxJournalParts.Icon(x, ry, id, p);
                float numH = UxDraw.Texel(p) * 7f;
                UxFont.Text(new Rect(x, ry, s.x, numH), Loc.Raw(Num(r.rank)), 13, UxTokens.Navy900, TextAnchor.MiddleCenter, true, 13);
            }
            else UxFont.Text(rankR, Loc.Raw("#" + r.rank.ToString()), 15, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);

            // The hero name, its VIP chip and the LIVE pill all sit before the value column on one line
            // (VIP is gold, LIVE is violet, never blended). The name is clipped to the room left for it.
            string liveHandle = TwitchLink.LiveChannel(r.name);
            float markP = 1.25f;
            float vipW = r.vip == 1 ? UxJournalParts.ChipWidth("VIP", markP) : 0f;
            float liveW = liveHandle != null ? UxSettingsParts.PillWidth("LIVE") : 0f;
            float rightW = (vipW > 0f ? vipW + 8f : 0f) + (liveW > 0f ? liveW + 8f : 0f);
            // The name always keeps at least 24px, even when the marks crowd it.
            float nameRoom = Mathf.Max(24f, valueX - UxSdSep - nameX - rightW);
            string name = r.name ?? "";
            float nameW = Mathf.Min(nameRoom, UnityEngine.Mathf.Ceil(UxFont.Width(name, 15, true)));
            UxFont.Text(new Rect(nameX, row.y, nameRoom, row.height), Loc.Raw(name),
                15, mine ? UxTokens.Violet300 : UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
            // The marks follow the measured name width, not its full room, so a short name has its
            // chips directly after it.
            float rx = nameX + nameW + 8f;
            float markH = Mathf.Min(18f, row.height - 6f);
            if (vipW > 0f)
            {
                UxJournalParts.Chip(new Rect(rx, row.center.y - markH / 2f, vipW, markH), "VIP",
                    UxTokens.Gold, UxTokens.GoldInk, UxTokens.Navy900, markP);
                rx += vipW + 8f;
            }
            if (liveHandle != null)
            {
                Rect live = UxDraw.Snap(new Rect(rx, row.center.y - markH / 2f, liveW, markH));
                bool litDot = UxMotion.Reduced || PauseReducedMotion || UnityEngine.Mathf.Repeat(Time.unscaledTime, 1.1f) < 0.7f;
                UxSettingsParts.Pill(live, "LIVE", true, litDot);
                // Hovering on the desk peeks the channel; a click opens it.
                TwitchLink.Site liveSite = TwitchLink.LiveSite(r.name);
                Rect liveHit = UxMetrics.Hit(live);
                if (desk && live.Contains(mouse)) { badgeHover = true; LivePeek(live, liveHandle, true, liveSite); }
                // The click uses the widened hit rect, while the desk peek only reacts to the pill
                // itself.
                if (UxJClick(liveHit)) { Sfx.Play("ui", 0.5f, 0.08f); Online.OpenLink(TwitchLink.ChannelUrl(liveSite, liveHandle)); }
            }

            // The single value column, formatted for the board.
            UxFont.Text(new Rect(valueX, row.y, valueW, row.height), FormatScore(lbBoards[board], r.value),
                15, UxTokens.Ivory, TextAnchor.MiddleRight, true, 13);
        }

        // The signed-in hero's own standing: the server's own resolution when it came, otherwise the
        // hero's row within the top list.
        private static Online.Row UxRkMine(Online.Board data, int count)
        {
            if (data == null) return null;
            // The server's own entry is preferred, but only when it carries a positive rank.
            // Otherwise the top list is searched for the signed-in name.
            if (data.me != null && data.me.rank > 0) return data.me;
            if (!Online.SignedIn || data.top == null) return null;
            // The search covers only the shown entries, so a player beyond the first 20 gets no
            // row from this fallback.
            for (int i = 0; i < count && i < data.top.Length; i++)
                if (data.top[i] != null && data.top[i].name == Online.UserName) return data.top[i];
            return null;
        }

        // The board's states - loading, empty, offline (§7.4.5): a measured card carrying the board's
        // glyph on a medallion, a Display title and 15px body copy, centred on the board page.
        private void UxRkState(Rect area, int board, string title, string line, bool compact)
        {
            // The card is measured, not fixed: the glyph, both lines and the margins are a fixed stack.
            // The detail line wraps to the space the card allows.
            float cardMax = Mathf.Min(area.width - UxTokens.S24, compact ? 300f : 380f);
            float glyph = compact ? 40f : 52f;
            float titlePx = compact ? 1.75f : 2f;
            float titleH = UxFont.DisplayHeight(titlePx) + UxFont.DisplayAccent(titlePx);
            int lines = UxJournalParts.LineCount(Loc.T(line) ?? "", cardMax - UxTokens.S16 * 2f, 15, false, 2);
            float pad = compact ? 12 : 18;
            float heightC = pad * 2f + glyph + 10f + titleH + 8f + lines * 19;
            // When the stack does not fit, the glyph shrinks; the title stays one measured line.
            if (heightC > area.height - UxTokens.S8)
            {
                // The glyph gives up the overflow first but never goes below 28px. The card can
                // still exceed the area if the text alone is too tall.
                glyph = Mathf.Max(28f, glyph - (heightC - (area.height - UxTokens.S8)));
                heightC = pad * 2f + glyph + 10f + titleH + 8f + lines * 19;
            }
            Rect r = UxDraw.Snap(new Rect(area.center.x - cardMax / 2f, area.center.y - heightC / 2f, cardMax, heightC));
            UxJournalParts.Card(r, UxTokens.Steel, false, compact ? 1f : 1.25f);
            float ry = r.y + pad;
            Rect med = UxDraw.Snap(new Rect(r.center.x - glyph / 2f, ry, glyph, glyph));
            UxVipTabsParts.Medallion(med, false);
            string id = UxRkIcons[Mathf.Clamp(board, 0, UxRkIcons.Length - 1)];
            Vector2 s = UxJournalParts.Size(id, 1f);
            // The icon scales by whole steps to about 60% of the medallion. For example, a 52px
            // glyph with a 10px icon gives floor(31.2 / 10) = 3.
            float p = Mathf.Max(1f, Mathf.Floor(glyph * 0.6f / Mathf.Max(1f, Mathf.Max(s.x, s.y))));
            UxJournalParts.IconAt(med.center, id, p);
            ry += glyph + 10f;
            UxFont.Display(new Rect(r.x + UxSdSep, ry + UxFont.DisplayAccent(titlePx),
                r.width - UxTokens.S24, UxFont.DisplayHeight(titlePx)), title, titlePx, UxTokens.Ivory,
                TextAnchor.MiddleCenter, true, 1.25f);
            ry += titleH + 8f;
            UxJournalParts.Para(new Rect(r.x + UxTokens.S16, 0f, r.width - UxTokens.S16 * 2f, 0f), ry,
                Loc.T(line) ?? "", 15, UxTokens.Muted, TextAnchor.MiddleCenter, false, 2, 19f);
        }

        // Bottom markings (IDB5 §25-D): the signed-in hero's exact standing on a violet Selected wash behind a
        // Violet500 hairline + violet brackets - the 15px score held right, then "YOU", the "#NN" rank and
        // the name, each only while room remains.
        private void UxRkYou(Rect r, Online.Row me, int board, bool compact)
        {
            r = UxDraw.Snap(r);
            UxDraw.Fill(r, UxTokens.Selected);
            UxDraw.Frame(r, UxTokens.Violet500, UxDraw.Hair);
            UxClassParts.VioletBrackets(r, compact ? 1f : 1.25f);
            float x = r.x + UxSdSep, width = r.xMax - UxSdSep;
            // The value is measured and capped at 35% of the band; the name takes what is left.
            string value = FormatScore(lbBoards[board], me.value);
            // For example, on a 300px band the value is capped at 105px. Everything to its left is
            // shared by YOU, the rank and the name.
            float valueW = Mathf.Min(Mathf.Ceil(UxFont.Width(Loc.T(value) ?? "", 15, true)) + 2f, r.width * 0.35f);
            UxFont.Text(new Rect(width - valueW, r.y, valueW, r.height), value, 15, UxTokens.Ivory, TextAnchor.MiddleRight, true, 13);
            width -= valueW + UxSdSep;
            float youP = compact ? 1.25f : 1.5f;
            float youW = UxFont.DisplayWidth("YOU", youP);
            // Each part is placed only if it fits strictly before the value column. Once one part
            // is skipped, later parts can still fit in the space it left.
            if (x + youW < width)
            {
                UxFont.Display(new Rect(x, r.y, youW + 2f, r.height), "YOU", youP, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 1f);
                x += youW + 10f;
            }
            string rank = "#" + me.rank.ToString();
            float rankW = Mathf.Ceil(UxFont.Width(rank, 15, true)) + 2f;
            if (x + rankW < width)
            {
                UxFont.Text(new Rect(x, r.y, rankW, r.height), Loc.Raw(rank), 15, UxTokens.Violet300, TextAnchor.MiddleLeft, true, 13);
                x += rankW + 10f;
            }
            string name = Online.UserName ?? "";
            // The name is drawn only with more than 24px left, so it never shows as a sliver.
            if (width - x > 24f)
                UxFont.Text(new Rect(x, r.y, width - x, r.height), Loc.Raw(name), 15, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
        }

        // UX-906 - settings on the game's Journal route: the desk route is live-configured and stays off on
        // touch and in art validation.
        private static bool UxSetDeskRoute =>
            !TouchControls.Active && !ArtAssets.ValidationMode && LiveConfig.F("ux.setdesk", 0f, 0f, 1f) > 0.5f;

        private void DrawSettingsDesk(Player p)
        {
            // The same snapshot and restore as the leaderboard protects the caller's frame from
            // the settings screen.
            Matrix4x4 oMatrix = GUI.matrix;
            float oUi = ui, oVw = VW, oVh = VH;
            Vector2 oMouse = mouse;
            Color oColor = GUI.color;
            try { UxSdDraw(p); }
            finally
            {
                GUI.matrix = oMatrix;
                ui = oUi; VW = oVw; VH = oVh;
                mouse = oMouse;
                GUI.color = oColor;
            }
        }

        /// <summary>
        /// The HUD editor takes precedence over any tab, then the push pane on tab 0. Unknown tabs
        /// fall back to view 0.
        /// </summary>
        private int UxSdView => hudEditorOpen12 ? 4 : settingsTab == 0 && pushSettingsPane ? 5 : settingsTab == 2 ? 3 : settingsTab == 1 ? 1 : 0;
    }
}
