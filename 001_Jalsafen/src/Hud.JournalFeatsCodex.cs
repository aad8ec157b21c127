/*
 * Draws a paged journal screen with feats, codex, hunter, combat and talents views, and handles
 * opening, closing and switching between them. UxJrGo opens a view by setting the open and tab
 * flags. UxJrClose starts a timed close. UxJrScreen runs once per frame while the screen is up: it
 * animates entry, exit and page crossfades, lays out a toolbar, a tab rail and a stage, and passes
 * the stage to UxJrPageDraw. Each page drawer returns its clamped page, which is stored in
 * uxJrPage per view. The codex and hunter lists are rebuilt at most once per frame, and a picked
 * codex cell is tracked through uxJrPick and uxJrPickView.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Opens the journal on a view index: 4 means talents, and 0 to 3 mean feats, codex, hunter
        /// or combat. It records the index as the open flags and tab flags.
        /// </summary>
        void UxJrGo(Player p, int view)
        {
            if (view == 4)
            {
                // The talents view turns feats off and focuses the first pending tier, so the
                // talents page opens on whatever still needs a choice.
                featsOpen = false; talentsOpen = true; talentFocus = FirstPendingTier(p);
            }
            else
            {
                featsOpen = true; talentsOpen = true;
                codexTab = view == 1;
                hunterTab = view == 2;
                combatTab = view == 3;
                petsTab = false;
            }
            // Keeps a copy of the open flags that the Elementals button and the finished close
            // both clear.
            uxJrHadFeats = featsOpen; uxJrHadTalents = talentsOpen;
            // A codex pick belongs to one page, so it is dropped whenever the view is entered
            // fresh.
            uxJrPick = -1;
            Sfx.Play("ui", 0.5f, 0.08f);
        }

        /// <summary>
        /// Starts a close animation and does not hide anything yet. UxJrScreen clears featsOpen and
        /// talentsOpen once the 0.14 s leave progress reaches 1.
        /// </summary>
        void UxJrClose()
        {
            // Repeated close requests while closing would restart the timer and lengthen the fade,
            // so they are ignored.
            if (uxJrClosing) return;
            uxJrClosing = true;
            uxJrCloseAt = Time.unscaledTime;
            // Consumes the press that caused the close, so it does no other work this frame.
            Class03ConsumeInput();
            Sfx.Play("ui", 0.5f, 0.08f);
        }

        #region Feats
        /// <summary>
        /// Draws the whole journal for one frame, and must be called every frame while the screen
        /// is open. entryMouse is passed on to UxJBegin.
        /// </summary>
        void UxJrScreen(Player p, Vector2 entryMouse)
        {
            bool reduced = UxMotion.Reduced || PauseReducedMotion;
            // If the previous draw was more than one frame ago, the screen is treated as newly
            // opened. For example, draws on frames 100 and 101 keep the state, but a gap from 100
            // to 103 resets the open time, the crossfade, the pick and every saved page to 0.
            if (Time.frameCount - uxJrFrame > 1) { uxJrOpenedAt = Time.unscaledTime; uxJrClosing = false; uxJrShown = -1; uxJrPrevView = -1; uxJrPick = -1; for (int i = 0; i < uxJrPage.Length; i++) uxJrPage[i] = 0; }
            uxJrFrame = Time.frameCount;
            UxMarkOwnClose();
            float enter = reduced ? 1f : UxMotion.Progress(uxJrOpenedAt, NpcFadeInTime);
            // The leave progress stays at 0 unless a close is running. With reduced motion, both
            // enter and leave jump straight to 1.
            float leave = !uxJrClosing ? 0f : reduced ? 1f : UxMotion.Progress(uxJrCloseAt, 0.14f);
            // Once the close animation finishes, the flags are cleared and nothing is drawn, which
            // ends the screen.
            if (uxJrClosing && leave >= 1f) { uxJrClosing = false; featsOpen = talentsOpen = false; uxJrHadFeats = uxJrHadTalents = false; return; }
            float shown = UxMotion.Decelerate(enter), gone = UxMotion.Accelerate(leave);
            // Opacity rises with the eased entry and falls with the eased exit. Scale moves
            // between 0.98 and 1 in the same way, but stays at 1 under reduced motion.
            float alpha = shown * (1f - gone);
            float scale = reduced ? 1f : Mathf.Lerp(0.98f, 1f, shown) * Mathf.Lerp(1f, 0.98f, gone);

            int view = UxJrView, page = uxJrPage[view];
            // On the first frame the fade start is set to a time far in the past, so the page
            // appears without a crossfade.
            if (uxJrShown < 0) { uxJrShown = view; uxJrShownPage = page; uxJrFadeAt = -9f; }
            else if (view != uxJrShown || page != uxJrShownPage)
            {
                // A change of view or page keeps the outgoing view and page, so they can be faded
                // out, and starts the crossfade clock.
                uxJrPrevView = uxJrShown; uxJrPrevPage = uxJrShownPage;
                uxJrShown = view; uxJrShownPage = page;
                uxJrFadeAt = Time.unscaledTime;
                // A codex pick survives only when the new view is the one it was made in.
                if (uxJrPickView != view) uxJrPick = -1;
            }

            float pageFade = reduced ? 1f : UxMotion.Progress(uxJrFadeAt, NpcPromptOutTime);
            // The surface is drawn in immediate mode while anything is animating: entry, closing
            // or a page crossfade.
            bool immediate = enter < 1f || uxJrClosing || pageFade < 1f;
            var surface = UxJBegin(alpha, scale, immediate, entryMouse);

            // Viewing the talents view clears the talent badge, and viewing any other view clears
            // the feat badge.
            if (view != 4) featNew = false; else TalentNew = false;

            bool compact = surface.Compact;
            Rect content = surface.Content;
            float tabsH = compact ? 44f : MobileTouch;
            float gapH = compact ? 6f : 8f;
            Rect toolbar = UxDraw.Snap(new Rect(content.x, content.y, content.width, tabsH));
            Rect below = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(content.x, toolbar.yMax + gapH, content.xMax, content.yMax));
            UxDraw.HLine(surface.Frame.x, surface.Frame.xMax, toolbar.yMax + gapH / 2f, UxTokens.Steel);

            // The rail takes 19.5% of the content width, held between 132 and 200. For example,
            // 800 px gives 156, and 1200 px gives 234, which is clamped to 200.
            float railW = Mathf.Round(Mathf.Clamp(content.width * 0.195f, 132f, 200f));
            Rect rail = UxDraw.Snap(new Rect(below.x, below.y, railW, below.height));
            Rect stage = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(rail.xMax + gapH, below.y, below.xMax, below.yMax));
            float inset = compact ? 6f : 10f;
            Rect inner = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(stage.x + inset, stage.y + inset, stage.xMax - inset, stage.yMax - inset));

            float titlePx = compact ? 2f : 2.67f;
            float eyebrowPx = compact ? 1.25f : 1.5f;
            float elementalsW = Mathf.Ceil(Mathf.Max(96f, UxFont.DisplayWidth("ELEMENTALS", eyebrowPx) + 24f));
            float rightW = UxJRightWidth(elementalsW, surface.Desk, compact);
            float fitTitlePx = UxJFitTitle(toolbar, UxJrTabs[view], titlePx, rightW, !surface.Desk, compact);
            // If the title cannot be fitted, meaning the fit returns 0 or less, a fixed 1.25 scale
            // is used instead.
            titlePx = fitTitlePx > 0f ? fitTitlePx : 1.25f;
            var bar = UxJournalParts.LayoutBar(toolbar, UxJrTabs[view], titlePx, rightW, !surface.Desk, compact);
            UxJournalParts.DrawBar(ref bar, UxJrTabs[view], titlePx, "JOURNAL",
                UxJState(bar.BackHit, true), compact, surface.Frame.y);

            Rect elementals = UxDraw.Snap(new Rect(bar.Right.x, bar.Right.y, elementalsW, bar.Right.height));
            Rect hunts = UxMetrics.Hit(elementals);
            UxDraw.Button(elementals, "ELEMENTALS", UxDraw.Kind.Secondary, UxJState(hunts, true), eyebrowPx);
            Rect close = default;
            if (surface.Desk)
            {
                // The close button sits at the right end of the bar's right slot, and only desktop
                // layouts get one. Other layouts close through the bar's back hit area.
                Rect before = UxDraw.Snap(new Rect(bar.Right.xMax - (compact ? 38 : 42), bar.Right.y, compact ? 38 : 42, bar.Right.height));
                close = UxMetrics.Hit(before);
                UxSettingsParts.CloseButton(before, UxJState(close, true), compact);
            }

            if (!surface.Desk && UxJClick(bar.BackHit)) { UxJrClose(); return; }
            if (surface.Desk && UxJClick(close)) { UxJrClose(); return; }
            // Elementals hands the frame over to DrawPets and closes the talents side. The return
            // keeps the journal from drawing over it.
            if (UxJClick(hunts)) { Sfx.Play("ui", 0.5f, 0.08f); DrawPets(p, default); talentsOpen = false; uxJrHadFeats = uxJrHadTalents = false; return; }

            UxJrRail(p, rail, compact, view);
            UxDraw.Frame(stage, UxTokens.Steel, UxDraw.Hair);
            UxDraw.Brackets(stage, compact ? 1f : 1.25f);
            // The crossfade is split at its midpoint. During the first half the previous page
            // fades out: at pageFade 0.25 its opacity is alpha times one minus Accelerate(0.5).
            // During the second half the current page fades in.
            if (pageFade < 0.5f && uxJrPrevView >= 0)
            {
                GUI.color = new Color(1f, 1f, 1f, alpha * (1f - UxMotion.Accelerate(pageFade * 2f)));
                // The outgoing page's return value is discarded, so paging input during the
                // fade-out half is not stored.
                UxJrPageDraw(p, uxJrPrevView, uxJrPrevPage, inner, compact, surface.Desk);
            }
            else
            {
                GUI.color = new Color(1f, 1f, 1f, alpha * (pageFade < 1f ? UxMotion.Decelerate((pageFade - 0.5f) * 2f) : 1f));
                // Only the current page writes back its page. This is how header paging and the
                // clamp to the valid range are kept between frames.
                uxJrPage[view] = UxJrPageDraw(p, view, page, inner, compact, surface.Desk);
            }
            // Restores plain opacity for the drawing that follows the pages.
            GUI.color = new Color(1f, 1f, 1f, alpha);

            // A desktop screen closes on a press that lands off it, but the
            // press is consumed, so it cannot also reach the play field.
            if (surface.Desk && clicked && clickButton == 0 && !surface.Frame.Contains(mouse) && mouse.x > -9000f)
            { clicked = false; UxJrClose(); }
        }

        /// <summary>
        /// Draws one rail row per entry of UxJrTabs. Clicking a row other than the current one
        /// opens that view through UxJrGo.
        /// </summary>
        void UxJrRail(Player p, Rect rail, bool compact, int view)
        {
            UxDraw.Frame(rail, UxTokens.Steel, UxDraw.Hair);
            UxDraw.Brackets(rail, compact ? 1f : 1.25f);
            float pad = compact ? 2f : 8f;
            float gap = compact ? 4f : 8f;
            int n = UxJrTabs.Length;
            // Row pitch is the touch size plus the gap, reduced when the rail is too short. For
            // example, with a 400 px rail, pad 8, gap 8 and five tabs, the limit is (400 - 16 + 8)
            // / 5 = 78.4.
            float pitch = Mathf.Min(MobileTouch + gap, (rail.height - pad * 2 + gap) / n);
            float tab = pitch - gap;
            float labelW = rail.width - pad * 2;
            // One label scale is used for every tab, so all rail labels render at the same size.
            float labelPx = UxJournalParts.CommonDisplayPx(UxJrTabs, UxJournalParts.RailLabelWidth(labelW, compact), compact ? 1.5f : 2f);
            for (int i = 0; i < n; i++)
            {
                Rect r = UxDraw.Snap(new Rect(rail.x + pad, rail.y + pad + i * pitch, labelW, tab));
                // The hit shape extends half a gap above the row and covers a full pitch, so
                // neighbouring hit areas meet with no dead space.
                Rect shape = new Rect(r.x, r.y - gap / 2f, r.width, pitch);
                bool chosen = i == view;
                UxJournalParts.RailRow(r, UxJrIcons[i], UxJrTabs[i], labelPx, chosen, UxJState(shape, true), compact);
                if (!chosen && UxJClick(shape)) UxJrGo(p, i);
            }
        }

        /// <summary>
        /// Dispatches to the drawer for a view and returns its clamped page. Combat, talents and
        /// any other index have no pages and return 0.
        /// </summary>
        int UxJrPageDraw(Player p, int view, int page, Rect inner, bool compact, bool desk)
        {
            switch (view)
            {
                case 0: return UxJrFeats(p, inner, compact, page);
                case 1: return UxJrCodex(p, inner, compact, page, desk);
                case 2: return UxJrHunter(p, inner, compact, page);
                case 3: UxJrCombat(p, inner, compact); return 0;
                default: UxJrTalents(p, inner, compact, desk); return 0;
            }
        }

        /// <summary>
        /// Splits the stage into a header strip and a content area below it, separated by a gap.
        /// </summary>
        static void UxJrSplit(Rect inner, bool compact, out Rect head, out Rect area)
        {
            float headH = compact ? VipGlyphPitch07 : 36f;
            float gap = compact ? 6f : 8f;
            head = new Rect(inner.x, inner.y, inner.width, headH);
            area = UnityEngine.Rect.MinMaxRect(inner.x, inner.y + headH + gap, inner.xMax, inner.yMax);
        }

        /// <summary>
        /// Draws one page of feat cards and returns the page that is actually shown.
        /// </summary>
        int UxJrFeats(Player p, Rect inner, bool compact, int page)
        {
            int n = Feats.All.Length;
            Rect head, area;
            UxJrSplit(inner, compact, out head, out area);

            // Two grid shapes.
            float gap = compact ? 6f : 8f;
            var wide = UxJournalParts.PlanGrid(area, 180f, 104f, 132f, gap, 4);
            var half = UxJournalParts.PlanGrid(area, 200f, 72f, 88f, gap, 4);
            // Uses the taller card grid unless it would need more pages than the shorter one. For
            // example, 30 feats at 8 per page need 4 pages, while 12 per page need 3, so the
            // shorter cards win.
            bool tall = UxJournalParts.Pages(n, wide.PerPage) <= UxJournalParts.Pages(n, half.PerPage);
            var grid = tall ? wide : half;
            int pages = UxJournalParts.Pages(n, grid.PerPage);
            // Clamps before the header so the header shows a valid page, and again after it
            // because the header's paging controls can move the page.
            page = Mathf.Clamp(page, 0, pages - 1);

            page = UxJHeader(head, Feats.Count(p).ToString() + " / " + n + " earned", UxTokens.Ivory, page, pages, compact);
            page = Mathf.Clamp(page, 0, pages - 1);

            int start = page * grid.PerPage;
            int end = Mathf.Min(n, start + grid.PerPage);
            for (int i = start; i < end; i++)
                UxJrFeatCard(p, i, UxJournalParts.Cell(ref grid, i - start), tall, compact);
            return page;
        }

        /// <summary>
        /// Draws one feat card. tall selects a stacked layout with a medal. Otherwise a compact
        /// layout is used, with the name on top, one line of text and a reward row.
        /// </summary>
        void UxJrFeatCard(Player p, int i, Rect c, bool tall, bool compact)
        {
            Feats.Def d = Feats.All[i];
            bool has = Feats.Has(p, i);
            Vector2Int progress = Feats.Progress(p, i);
            UxJournalParts.Card(c, has ? UxTokens.Gold : UxTokens.Steel, false, compact ? 1f : 1.25f);
            float pad = compact ? 8f : 10f;

            string reward = "+" + d.gold + " gold";
            // A rank and progress bar appear only for unearned feats that have more than one step.
            bool show = !has && progress.y > 1;
            string rank = show ? progress.x.ToString() + " / " + progress.y.ToString() : null;
            Color nameC = has ? UxTokens.Ivory : UxTokens.Muted;
            if (tall)
            {
                Vector2 medal = UxJournalParts.Size("medal", 2f);
                UxJournalParts.Icon(c.x + pad, c.y + pad + 2f, has ? "medal" : "medal-off", 2f);
                float ex = c.x + pad + medal.x + 10f;
                float ew = c.xMax - pad - ex;
                float ty = c.y + pad;
                if (has) UxJournalParts.CheckBox(new Rect(c.xMax - pad - UxPauseSessionTitle, ty, UxPauseSessionTitle, UxPauseSessionTitle));
                UxFont.Text(new Rect(ex, ty, ew - (has ? VipGlyphSize07 : 0), UxPauseSessionTitle), d.name, 15, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
                ty += 20f;
                float barY = c.yMax - pad - 16f, rankY = barY - 4f - 14f;
                // The description gets as many whole lines as fit between the title and the rank
                // row, or the reward row when there is no rank, and at most 2.
                int descLines = Mathf.Clamp(Mathf.FloorToInt(((show ? rankY : barY) - 2f - ty) / UxDeskReadPx), 0, 2);
                UxJournalParts.Para(new Rect(ex, 0, ew, 0), ty, UxFormat.Decimals(Loc.T(d.desc)), 13, nameC, TextAnchor.MiddleLeft, false, descLines, UxDeskReadPx);
                if (show)
                {
                    float rankW = Mathf.Ceil(UxFont.Width(rank, 13, false)) + 2f;
                    UxJournalParts.ThinBar(new Rect(ex, rankY + 4f, Mathf.Max(8f, ew - rankW - 8f), 6f), (float)progress.x / progress.y, UxTokens.Violet500);
                    UxFont.Text(new Rect(ex + ew - rankW, rankY, rankW, 14f), rank, 13, UxTokens.Muted, TextAnchor.MiddleRight, false, 13);
                }
                Vector2 coin = UxDraw.PixelsSize("coin", 1.25f);
                UxDraw.Pixels(ex, barY + 8f - coin.y / 2f, "coin", 1.25f);
                UxFont.Text(new Rect(ex + coin.x + 6f, barY, ew - coin.x - 6f, 16f), reward, 13, UxTokens.Gold, TextAnchor.MiddleLeft, true, 13);
                return;
            }
            // The compact layout draws the reward right-aligned on the bottom row, with the coin
            // just left of it. The progress bar fills the space left over.
            float dx = c.x + pad, dw = c.width - pad * 2, ty2 = c.y + pad - 1f;
            if (has) UxJournalParts.CheckBox(new Rect(c.xMax - pad - UxPauseSessionTitle, ty2, UxPauseSessionTitle, UxPauseSessionTitle));
            UxFont.Text(new Rect(dx, ty2, dw - (has ? VipGlyphSize07 : 0), UxPauseSessionTitle), d.name, 15, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
            ty2 += 19f;
            UxJournalParts.Para(new Rect(dx, 0, dw, 0), ty2, UxFormat.Decimals(Loc.T(d.desc)), 13, nameC, TextAnchor.MiddleLeft, false, 1, UxDeskReadPx);
            float barY2 = c.yMax - pad - 16f;
            Vector2 coin2 = UxDraw.PixelsSize("coin", 1.25f);
            float rw = Mathf.Ceil(UxFont.Width(Loc.T(reward) ?? "", 13, true)) + 2f;
            // The reward text is capped at 55% of the card width, so a long localised string
            // cannot push the bar out.
            rw = Mathf.Min(rw, dw * 0.55f);
            Rect rewardR = new Rect(dx + dw - rw, barY2, rw, 16f);
            UxFont.Text(rewardR, reward, 13, UxTokens.Gold, TextAnchor.MiddleRight, true, 13);
            UxDraw.Pixels(rewardR.x - 4f - coin2.x, barY2 + 8f - coin2.y / 2f, "coin", 1.25f);
            if (show)
            {
                float barR = rewardR.x - 4f - coin2.x - 10f, rankW = Mathf.Ceil(UxFont.Width(rank, 13, false)) + 2f;
                // If the space left of the coin is too narrow for both the bar and the rank, only
                // the rank text is drawn.
                if (barR - dx > rankW + VipGlyphSize07)
                {
                    UxJournalParts.ThinBar(new Rect(dx, barY2 + 5f, barR - dx - rankW - 6f, 6f), (float)progress.x / progress.y, UxTokens.Violet500);
                    UxFont.Text(new Rect(barR - rankW, barY2, rankW, 16f), rank, 13, UxTokens.Muted, TextAnchor.MiddleRight, false, 13);
                }
                else UxFont.Text(new Rect(dx, barY2, Mathf.Max(0f, barR - dx), 16f), rank, 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
            }
        }
        #endregion
        #region Codex
        /// <summary>
        /// Returns the codex powers for the player's class. The shared list is rebuilt only when
        /// the frame or the class changes.
        /// </summary>
        List<Power> UxJrCodexList(Player p)
        {
            if (uxJrCodexFrame != Time.frameCount || uxJrCodexCls != p.cls)
            {
                uxJrCodexFrame = Time.frameCount; uxJrCodexCls = p.cls;
                uxJrCodex.Clear(); uxJrCodex.AddRange(Loot.CodexFor(p.cls));
            }
            return uxJrCodex;
        }

        /// <summary>
        /// Draws one page of codex cards, together with a floating lore panel for a held power that
        /// is hovered on desktop or picked. It returns the shown page.
        /// </summary>
        int UxJrCodex(Player p, Rect inner, bool compact, int page, bool desk)
        {
            var powers = UxJrCodexList(p);
            int n = powers.Count, found = 0;
            for (int i = 0; i < n; i++) if (p.codex.Contains((int)powers[i])) found++;
            Rect head, area;
            UxJrSplit(inner, compact, out head, out area);
            float gap = compact ? 6f : 8f;
            var wide = UxJournalParts.PlanGrid(area, 180f, UxCdFeatureTilesH, 112f, gap, 4);
            var half = UxJournalParts.PlanGrid(area, 200f, UxTabsButtonH, UxSdBar, gap, 4);
            bool tall = UxJournalParts.Pages(n, wide.PerPage) <= UxJournalParts.Pages(n, half.PerPage);
            var grid = tall ? wide : half;
            int pages = UxJournalParts.Pages(n, grid.PerPage);
            page = Mathf.Clamp(page, 0, pages - 1);
            int shownPage = page;
            page = UxJHeader(head, found.ToString() + " / " + n + " powers discovered", UxTokens.Ivory, page, pages, compact);
            page = Mathf.Clamp(page, 0, pages - 1);
            // Turning the page in the header drops the pick, because the picked cell is no longer
            // on screen.
            if (page != shownPage) uxJrPick = -1;

            // A held Power's lore hangs off its own cell: on hover on desktop, or when picked.
            int start = page * grid.PerPage;
            int end = Mathf.Min(n, start + grid.PerPage);
            int hover = -1;
            Rect hoverR = default;
            // A press on the open lore panel clears the pick. This is checked before the cards,
            // which lie under the panel.
            if (uxJrPick >= start && uxJrPick < end && p.codex.Contains((int)powers[uxJrPick]))
            {
                Rect dr = UxJrCodexDetailRect(p, powers[uxJrPick], UxJournalParts.Cell(ref grid, uxJrPick - start), area);
                if (UxJClick(dr)) { uxJrPick = -1; Sfx.Play("ui", 0.4f, 0.08f); }
            }
            for (int i = start; i < end; i++)
            {
                Rect r = UxJournalParts.Cell(ref grid, i - start);
                bool heldP = p.codex.Contains((int)powers[i]);
                UxJrCodexCard(p, powers[i], heldP, r, tall, compact, uxJrPick == i);
                if (heldP && r.Contains(mouse)) { if (desk) { hover = i; hoverR = r; } }
                // Clicking a held card toggles its pick, and clicking an unheld one clears it.
                // uxJrPickView marks the pick as belonging to the codex view.
                if (UxJClick(r)) { uxJrPick = (uxJrPick == i || !heldP) ? -1 : i; uxJrPickView = 1; Sfx.Play("ui", 0.4f, 0.08f); }
            }
            // Hover wins over the pick. The panel is drawn after every card so that it sits on top
            // of them.
            int show = hover >= 0 ? hover : uxJrPick;
            if (show >= start && show < end && p.codex.Contains((int)powers[show]))
                UxJrCodexDetail(p, powers[show], hover >= 0 ? hoverR : UxJournalParts.Cell(ref grid, show - start), area);
            return page;
        }

        /// <summary>
        /// Builds the card text. Undiscovered powers show a placeholder name, a rarity label and a
        /// hint instead of their real description.
        /// </summary>
        static void UxJrCodexWords(Player p, Loot.PowerDef d, bool has,
            out string name, out string type, out string desc)
        {
            string slot = Loot.SlotName(d.slot, p.cls);
            name = has ? d.name : Loc.Raw("???");
            type = has
                ? (d.mythic ? UxFormat.RarityItem("Mythic", slot) : slot)
                : UxFormat.RarityItem(d.mythic ? "Mythic" : "Legendary", slot);
            desc = has ? d.desc : (d.mythic ? "Dropped only by the strongest foes." : "Not yet found.");
        }

        /// <summary>
        /// Draws one codex card. The card is highlighted when picked, or when a held card is under
        /// the pointer and touch controls are off.
        /// </summary>
        void UxJrCodexCard(Player p, Power pw, bool has, Rect c, bool tall, bool compact, bool picked)
        {
            Loot.PowerDef d = Loot.Def(pw);
            UxJrCodexWords(p, d, has, out string name, out string type, out string desc);
            Color rarity = !has ? UxTokens.Steel : (d.mythic ? UxTokens.Violet300 : UxTokens.Gold);
            UxJournalParts.Card(c, has ? rarity : UxTokens.Steel,
                picked || (!TouchControls.Active && has && c.Contains(mouse)), compact ? 1f : 1.25f);
            float pad = compact ? 8f : 10f;
            Color nameC = has ? rarity : UxTokens.Muted;
            Color descC = has ? UxTokens.Ivory : UxTokens.Muted;
            if (tall)
            {
                Vector2 gem = UxJournalParts.Size("gemmask", 2f);
                UxJournalParts.MaskAt(new Vector2(c.x + pad + gem.x / 2f, c.y + pad + 9f), "gemmask", 2f, has ? rarity : UxTokens.Steel);
                float dx = c.x + pad + gem.x + 10f, dw = c.xMax - pad - dx;
                float ty = c.y + pad;
                UxFont.Text(new Rect(dx, ty, dw, UxPauseSessionTitle), name, 15, nameC, TextAnchor.MiddleLeft, true, 13);
                ty += 19f;
                UxFont.Text(new Rect(dx, ty, dw, UxDeskReadPx), type, 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                ty += 17f;
                // The tall layout fits up to 3 description lines in the space below the type line.
                int lines = Mathf.Clamp(Mathf.FloorToInt((c.yMax - pad - ty + 1f) / UxDeskReadPx), 0, 3);
                UxJournalParts.Para(new Rect(dx, 0, dw, 0), ty, UxFormat.Decimals(Loc.T(desc)), 13, descC, TextAnchor.MiddleLeft, false, lines, UxDeskReadPx);
                return;
            }
            Vector2 gem2 = UxJournalParts.Size("gemmask", 1.5f);
            float dx2 = c.x + pad + gem2.x + 8f, dw2 = c.xMax - pad - dx2;
            // The compact row centres a 36 px block vertically, but never places it above pad
            // minus 2.
            float ty2 = c.y + Mathf.Max(pad - 2f, (c.height - 36f) / 2f);
            UxJournalParts.MaskAt(new Vector2(c.x + pad + gem2.x / 2f, ty2 + 9f), "gemmask", 1.5f, has ? rarity : UxTokens.Steel);
            string typeText = Loc.T(type) ?? "";
            float typeW = Mathf.Min(Mathf.Ceil(UxFont.Width(typeText, 13, false)) + 2f, dw2 * 0.45f);
            UxFont.Text(new Rect(dx2, ty2, dw2 - typeW - 8f, UxPauseSessionTitle), name, 15, nameC, TextAnchor.MiddleLeft, true, 13);
            UxFont.Text(new Rect(dx2 + dw2 - typeW, ty2, typeW, UxPauseSessionTitle), Loc.Raw(typeText), 13, UxTokens.Muted, TextAnchor.MiddleRight, false, 13);
            UxJournalParts.Para(new Rect(dx2, 0, dw2, 0), ty2 + 19f, UxFormat.Decimals(Loc.T(desc)), 13, descC, TextAnchor.MiddleLeft, false, 1, UxDeskReadPx);
        }

        /// <summary>
        /// Sizes and places the lore panel. Both the click test and the drawing use this, so they
        /// always agree. At most 7 lines are counted: 3 lines give 50 + 51 + 12 = 113 px.
        /// </summary>
        Rect UxJrCodexDetailRect(Player p, Power pw, Rect card, Rect area)
        {
            Loot.PowerDef d = Loot.Def(pw);
            UxJrCodexWords(p, d, true, out _, out _, out string desc);
            float width = Mathf.Min(area.width, 320f), textW = width - 24f;
            int lines = UxJournalParts.LineCount(Loc.T(desc) ?? "", textW, 14, false, 7);
            float height = Mathf.Min(area.height, 50 + lines * 17 + 12);
            // The panel is centred under its card and kept inside the area. It flips above the
            // card if it would overflow the bottom, and is pinned to the area bottom (or top) when
            // neither side fits.
            float x = Mathf.Clamp(card.center.x - width / 2f, area.x, area.xMax - width);
            float y = card.yMax + 6f;
            if (y + height > area.yMax) y = card.y - 6f - height;
            if (y < area.y) y = Mathf.Max(area.y, area.yMax - height);
            return UxDraw.Snap(new Rect(x, y, width, height));
        }

        void UxJrCodexDetail(Player p, Power pw, Rect card, Rect area)
        {
            Loot.PowerDef d = Loot.Def(pw);
            UxJrCodexWords(p, d, true, out string name, out string type, out string desc);
            Color rarity = d.mythic ? UxTokens.Violet300 : UxTokens.Gold;
            Rect box = UxJrCodexDetailRect(p, pw, card, area);
            float textW = box.width - 24f;
            string text = UxFormat.Decimals(Loc.T(desc) ?? "");
            // The text is also limited to the lines that fit in the box: floor((height - 62) /
            // 17), with at least 1. For example, a 113 px box gives 3 lines.
            int lines = Mathf.Min(UxJournalParts.LineCount(text, textW, 14, false, 7), Mathf.Max(1, Mathf.FloorToInt((box.height - 62f) / 17f)));
            UxDraw.Chamfer(box, UxTokens.Navy900, UxDraw.Hair * 2f);
            UxDraw.ChamferOutline(box, rarity, UxDraw.Hair);
            UxFont.Text(new Rect(box.x + UxSdSep, box.y + UxSdSep, textW, 20f), name, 16, rarity, TextAnchor.MiddleLeft, true, 13);
            UxFont.Text(new Rect(box.x + UxSdSep, box.y + 32f, textW, 16f), type, 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
            UxJournalParts.Para(new Rect(box.x + UxSdSep, 0, textW, 0), box.y + 50f, text, 14, UxTokens.Ivory, TextAnchor.MiddleLeft, false, lines, 17f);
        }
        #endregion
        #region Hunter
        /// <summary>
        /// Rebuilds the hunted kinds list at most once per frame for each player object. It
        /// collects kinds with at least one kill, except Shard and Totem, sorts them by kills from
        /// most to fewest, and counts those at mastery tier 3.
        /// </summary>
        void UxJrHunterList(Player p)
        {
            if (uxJrKindsFrame == Time.frameCount && ReferenceEquals(uxJrKindsOf, p)) return;
            uxJrKindsFrame = Time.frameCount; uxJrKindsOf = p;
            uxJrKinds.Clear(); uxJrMastered = 0;
            if (p.beastKills != null)
                for (int i = 0; i < p.beastKills.Length; i++)
                {
                    EnemyKind k = (EnemyKind)i;
                    if (p.beastKills[i] > 0 && k != EnemyKind.Shard && k != EnemyKind.Totem) uxJrKinds.Add(k);
                }
            int[] kills = p.beastKills;
            // If beastKills is null the list is empty, so the comparer never reads the null array.
            // List.Sort is not stable, so kinds with equal kills can appear in any order.
            uxJrKinds.Sort((a, b) => kills[(int)b].CompareTo(kills[(int)a]));
            foreach (var k in uxJrKinds) if (Mastery.Tier(p, k) == 3) uxJrMastered++;
        }

        /// <summary>
        /// Draws one page of hunted kinds and returns the shown page.
        /// </summary>
        int UxJrHunter(Player p, Rect inner, bool compact, int page)
        {
            UxJrHunterList(p);
            int n = uxJrKinds.Count;
            Rect head, area;
            UxJrSplit(inner, compact, out head, out area);
            string summary = n + " kinds hunted  ·  " + uxJrMastered + " mastered";
            if (n == 0)
            {
                // With no kinds hunted, the header gets a single page and an empty-state panel
                // fills the area.
                UxJHeader(head, summary, UxTokens.Ivory, 0, 1, compact);
                UxJrHunterEmpty(area, compact);
                return 0;
            }

            float gap = compact ? 6f : 8f;
            // Unlike feats and codex, this view uses a single grid plan.
            var grid = UxJournalParts.PlanGrid(area, 200f, UxCdBar, 68f, gap, 4);
            int pages = UxJournalParts.Pages(n, grid.PerPage);
            page = Mathf.Clamp(page, 0, pages - 1);
            page = UxJHeader(head, summary, UxTokens.Ivory, page, pages, compact);
            page = Mathf.Clamp(page, 0, pages - 1);

            int start = page * grid.PerPage;
            int end = Mathf.Min(n, start + grid.PerPage);
            for (int i = start; i < end; i++)
                UxJrHunterCard(p, uxJrKinds[i], UxJournalParts.Cell(ref grid, i - start), compact);
            return page;
        }
        #endregion
    }
}
