/*
 * Draws the settings modal each frame with Unity's immediate-mode GUI. UxSetDraw runs the open and
 * close fade and scale, lays out a header, a tab rail and a content pane, and asks UxSetLayout to
 * pack the current view's cards into rows and pages. UxSetLayout fills shared per-card and per-row
 * arrays and per-page row heights. UxSetCardRect and UxSetPageDraw then read those arrays, so the
 * layout pass must run for a view before its cards are drawn. Cards size their text and control
 * with the same UxSetTextWidth and UxSetControlWidth helpers the layout pass used to decide which
 * cards span full width.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Runs once per GUI pass while settings are open. A gap of more than one frame since the
        /// last call counts as a fresh open and resets the animation, drag and page state. When the
        /// close animation finishes it clears settingsOpen and returns before drawing anything.
        /// </summary>
        private void UxSetDraw(Player p)
        {
            // Moves toward 1 at five units per second of GuiDt, so it goes from 0 to 1 in about
            // 0.2 s.
            settingsT = Mathf.MoveTowards(settingsT, 1f, GuiDt * 5f);
            // Only tabs 0 to 3 are valid here; views 4 and 5 come from the HUD-editor and
            // notification-pane flags instead.
            if (settingsTab > 3) settingsTab = 0;
            // VW and VH still hold the previous frame's values here; they are reassigned further
            // down, once the scale matrix is known.
            Block(new Rect(0, 0, VW, VH));
            bool reduced = UxMotion.Reduced || PauseReducedMotion;
            // frameCount - 1 is last frame; anything older means the modal was not drawn then and
            // is being opened again.
            if (uxSetFrame < UnityEngine.Time.frameCount - 1)
            {
                uxSetOpenAt = UnityEngine.Time.unscaledTime; uxSetClosing = false; uxSetDrag = -1; uxSetShownView = -1; uxSetPrevView = -1;
                // Every view's page cursor starts from the first page on each open.
                for (int k = 0; k < uxSetPage.Length; k++) uxSetPage[k] = 0;
            }
            uxSetFrame = UnityEngine.Time.frameCount;
            // Reduced motion skips straight to fully open; otherwise the open lasts NpcFadeInTime
            // and the close lasts 0.14 s.
            float openT = reduced ? 1f : UxMotion.Progress(uxSetOpenAt, NpcFadeInTime);
            float closeT = (uxSetClosing) ? (reduced ? 1f : UxMotion.Progress(uxSetCloseAt, 0.14f)) : 0f;
            if (uxSetClosing && closeT >= 1f) { uxSetClosing = false; settingsOpen = false; MobileText.Close(); return; }
            // The eased open value is multiplied by the inverse of the eased close value, so one
            // opacity fades everything during either animation.
            float e = UxMotion.Decelerate(openT), x = UxMotion.Accelerate(closeT), opacity = e * (1f - x);
            // The panel grows from 0.98 to full size while opening and shrinks back to 0.98 while
            // closing.
            float scale = reduced ? 1f : Mathf.Lerp(0.98f, 1f, e) * Mathf.Lerp(1f, 0.98f, x);
            float u = UxMetrics.Unit;
            // The virtual view is the screen in UI units; for example, a 1920 px wide screen with
            // a unit of 2 is 960 units wide.
            float vW = Screen.width / u, vH = Screen.height / u;
            Vector2 center = new Vector2(vW / 2f, vH / 2f);
            // The backdrop is filled under the plain unit scale, before the zoom is applied, so it
            // covers the whole screen at any animation scale.
            GUI.matrix = Matrix4x4.Scale(new Vector3(u, u, 1f));
            GUI.color = new Color(1, 1, 1, opacity);
            UxDraw.Fill(new Rect(0, 0, vW, vH), UxTokens.Navy900);
            // Translating by center × (1 − scale) keeps the center fixed while scaling; at scale
            // 0.98 and vW 960 the shift is 9.6 units.
            GUI.matrix = Matrix4x4.Scale(new Vector3(u, u, 1f)) * Matrix4x4.TRS(new Vector3(center.x * (1f - scale), center.y * (1f - scale), 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
            // These are shared with the other drawing helpers, and the mouse position is read
            // under the new matrix, so it is in scaled UI units.
            ui = u; VW = vW; VH = vH;
            mouse = Event.current.mousePosition;
            // The HUD editor (view 4) wins over any tab. The notification pane (view 5) shows only
            // from tab 0 with pushSettingsPane set; otherwise the view is the tab index.
            int view = hudEditorOpen12 ? 4 : (settingsTab == 0 && pushSettingsPane) ? 5 : settingsTab;
            // A negative volume means not loaded yet. It is read once from the "ps_volume"
            // preference with a default of 1, and a failing read keeps 1. The result is pushed to
            // AudioListener.
            if (view == 0 && volume < 0f) { volume = 1f; try { volume = PlayerPrefs.GetFloat("ps_volume", 1f); } catch { } AudioListener.volume = volume; }
            if (view == 3) UxSetLivePrepare();
            // The notification preferences are snapshotted while view 5 is shown or is the view
            // fading out, so the footer can use them.
            if (view == 5 || uxSetPrevView == 5) uxSetPush = CorePush.Preferences;

            // Short screens under 320 units get a 4-unit margin instead of 8.
            int minimum = vH < 320f ? 4 : 8;
            Rect panel = UxMetrics.Content(u, minimum); UxSetGrid content;
            int pages;
            // Panels under 300 units tall switch the whole modal to compact sizes.
            bool compactGrid = panel.height < 300f;
            float headerHeight = compactGrid ? 44f : MobileTouch, headerGap = compactGrid ? 6 : 8;
            Rect header = UxDraw.Snap(new Rect(panel.x, panel.y, panel.width, headerHeight));
            Rect body = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(panel.x, header.yMax + headerGap, panel.xMax, panel.yMax));
            // The outer frame sits 6 units left of the panel and half the margin above and below
            // it.
            Rect frame = UxDraw.Snap(new Rect(panel.x - 6, panel.y - minimum / 2f, panel.width + UxSdSep, panel.height + minimum));
            // The rail takes 19.5% of the panel width, kept between 132 and 200; an 800-wide panel
            // gives 156.
            float rail = Mathf.Round(Mathf.Clamp(panel.width * 0.195f, 132f, 200f));
            Rect sidebar = UxDraw.Snap(new Rect(body.x, body.y, rail, body.height));
            Rect content0 = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(sidebar.xMax + headerGap, body.y, body.xMax, body.yMax));
            int pad = compactGrid ? 6 : 10;
            Rect inner = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(content0.x + pad, content0.y + pad, content0.xMax - pad, content0.yMax - pad));
            // The layout decides the page count for this width, so the stored page is clamped
            // afterward; a wider pane can have fewer pages than before.
            pages = UxSetLayout(view, inner, compactGrid, out content);
            uxSetPage[view] = Mathf.Clamp(uxSetPage[view], 0, pages - 1);
            int page = uxSetPage[view];
            // The first draw after opening records the view with a fade start far in the past, so
            // no crossfade plays on open.
            if (uxSetShownView < 0) { uxSetShownView = view; uxSetShownPage = page; uxSetFadeAt = -9f; }
            else if (view != uxSetShownView || page != uxSetShownPage)
            { uxSetPrevView = uxSetShownView; uxSetPrevPage = uxSetShownPage; uxSetShownView = view; uxSetShownPage = page; uxSetFadeAt = UnityEngine.Time.unscaledTime; uxSetDrag = -1; }
            float pageT = reduced ? 1f : UxMotion.Progress(uxSetFadeAt, NpcPromptOutTime);
            // Clicks are dropped and the mouse is moved far off-screen while opening, closing or
            // crossfading, so nothing can be hit mid-animation.
            if (openT < 1f || uxSetClosing || pageT < 1f) { clicked = false; mouse = new Vector2(-10000f, -10000f); }
            UxDraw.Frame(frame, UxTokens.Steel, UxDraw.Hair);
            UxDraw.HLine(frame.x, frame.xMax, header.yMax + headerGap / 2f, UxTokens.Steel);
            UxDraw.Brackets(frame, compactGrid ? 1f : 1.25f);
            string title = view == 5 ? "NOTIFICATIONS" : "SETTINGS";
            float fs = compactGrid ? 2f : 2.67f;
            UxDraw.TopBarLayout hl = UxDraw.LayoutTopBar(header, title, fs, compactGrid ? 38 : 42, compactGrid);
            UxDraw.TopBar(ref hl, title, fs, UxSetState(hl.BackHit), compactGrid, frame.y);
            Rect close = UxMetrics.Hit(hl.Right);
            UxSettingsParts.CloseButton(hl.Right, UxSetState(close), compactGrid);
            // Back and close are tested as alternatives, so a single click triggers at most one of
            // them.
            if (UxSetClick(hl.BackHit)) UxSetBack();
            else if (UxSetClick(close)) UxSetClose();
            UxSetRail(sidebar, compactGrid);
            UxDraw.Frame(content0, UxTokens.Steel, UxDraw.Hair);
            UxDraw.Brackets(content0, compactGrid ? 1f : 1.25f);
            // The first half of the crossfade redraws the previous view fading out. Its layout is
            // recomputed because the shared layout arrays hold only one layout. This overwrites
            // the current view's arrays, but the next frame recomputes them before drawing.
            if (pageT < 0.5f && uxSetPrevView >= 0)
            {
                GUI.color = new Color(1, 1, 1, opacity * (1f - UxMotion.Accelerate(pageT * 2f)));
                int oldPages = UxSetLayout(uxSetPrevView, inner, compactGrid, out Hud.UxSetGrid oldContent);
                UxSetPageDraw(uxSetPrevView, Mathf.Clamp(uxSetPrevPage, 0, oldPages - 1), oldPages, ref oldContent);
            }
            else
            {
                // For the second half, pageT from 0.5 to 1 is rescaled to 0..1 for the fade-in;
                // the arrays still hold the current view's layout from above.
                GUI.color = new Color(1, 1, 1, opacity * (pageT < 1f ? UxMotion.Decelerate((pageT - 0.5f) * 2f) : 1f));
                UxSetPageDraw(view, page, pages, ref content);
            }
            // Restores the modal opacity so later drawing is not left with a page fade.
            GUI.color = new Color(1, 1, 1, opacity);
        }
        /// <summary>
        /// Steps back one level: the HUD editor returns to the current tab, the notification pane
        /// returns to tab 0, and anything else starts the close. Clearing clicked stops the same
        /// click from also landing on the view that is revealed.
        /// </summary>
        private void UxSetBack()
        {
            if (hudEditorOpen12) { Sfx.Play("ui", 0.5f, 0.08f); hudEditorOpen12 = false; clicked = false; return; }
            if (settingsTab == 0 && pushSettingsPane) { Sfx.Play("ui", 0.5f, 0.08f); pushSettingsPane = false; return; }
            UxSetClose(); // Back from a top-level tab closes Settings entirely
        }
        private void UxSetClose()
        {
            // Repeated close requests during the close animation neither restart its timer nor
            // replay the sound.
            if (uxSetClosing) return;
            uxSetClosing = true; uxSetCloseAt = UnityEngine.Time.unscaledTime;
            Class03ConsumeInput();
            Sfx.Play("ui", 0.5f, 0.08f);
        }

        /// The sidebar is a bordered rail of tab rows with a footer hint below
        /// them where there is room for it.
        private void UxSetRail(Rect rail, bool compact)
        {
            UxDraw.Frame(rail, UxTokens.Steel, UxDraw.Hair);
            UxDraw.Brackets(rail, compact ? 1f : 1.25f);
            float inset = compact ? 2 : 8, gap = compact ? 4 : 8;
            // The row pitch is the touch target plus the gap, shrunk so that every tab fits in the
            // rail. For example, a 300-unit rail with inset 8, gap 8 and five tabs allows at most
            // (300 − 16 + 8) / 5 = 58.4 per row.
            float row = Mathf.Min(MobileTouch + gap, (rail.height - inset * 2f + gap) / UxSetTabs.Length), rowH = row - gap;
            float rw = rail.width - inset * 2f;
            // All rows share one label scale, chosen to fit every tab name in the label width.
            float label = UxSettingsParts.CommonDisplayPx(UxSetTabs, UxSettingsParts.RailLabelWidth(rw, compact), compact ? 1.5f : 2f);
            float footerY = rail.y + inset;
            for (int i = 0; i < UxSetTabs.Length; i++)
            {
                var r = UxDraw.Snap(new Rect(rail.x + inset, rail.y + inset + i * row, rw, rowH));
                // The hit area reaches half a gap above the row and spans the whole pitch, so
                // neighbouring rows leave no dead space between them.
                Rect tab = new Rect(r.x, r.y - gap / 2f, r.width, row);
                // Index 4 is selected by the HUD-editor flag; the other tabs count as selected
                // only while the editor is closed.
                bool selected = (i == 4) ? hudEditorOpen12 : (!hudEditorOpen12 && settingsTab == i);
                UxSettingsParts.RailRow(r, UxSetTabIcons[i], UxSetTabs[i], label, selected, UxSetState(tab), compact);
                // Clicking the row that is already selected does nothing; other tabs close the HUD
                // editor before switching.
                if (!selected && UxSetClick(tab)) { if (i == 4) OpenHudEditor12(); else { hudEditorOpen12 = false; settingsTab = i; } Sfx.Play("ui", 0.5f, 0.08f); }
                // Ends at the bottom of the last row, so the hint starts 10 units below the tabs.
                footerY = r.yMax;
            }
            Rect hint = UnityEngine.Rect.MinMaxRect(rail.x + inset + 4, footerY + 10, rail.xMax - inset - 4, rail.yMax - inset - 2);
            // The hint needs at least 32 units of height and more than 40 of width. It wraps to
            // two lines at most and is bottom-aligned 3 units above the rail's lower edge, at 15
            // per line.
            if (hint.height >= 32 && hint.width > 40)
            {
                var w = UxSettingsParts.Wrap(Loc.T("Saved automatically on this device"), hint.width, 13, false, 2);
                UxSettingsParts.Lines(hint, hint.yMax - w.Lines.Length * 15 - 3, w.Lines, 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, UxDeskReadPx);
            }
        }

        /// The uniform responsive grid: the same card section contract on every page —
        /// one column if the pane cannot give full half-columns, whole cards on each
        /// page, equal cards inside a row, standard footer. No fixed page count;
        /// narrower panes get more pages.
        struct UxSetGrid
        {
            /// <summary>
            /// Area is the card region above the footer; Footer is the fixed strip at the bottom of
            /// the pane.
            /// </summary>
            public Rect Area, Footer;
            public bool Compact;
            public int Cols, Rows;
            /// <summary>
            /// HalfInner is the padded text-and-control width of one column slot; CardH is the base
            /// row height before taller rows stretch a page.
            /// </summary>
            public float Gap, CardH, HalfInner;
        }

        /// A desc that does not fit the half span but fits full width takes full
        /// width; so does a desc that needs more than two lines at half width
        /// but fits two lines at full width.
        private int UxSetLayout(int view, Rect inner, bool compact, out UxSetGrid g)
        {
            g = new UxSetGrid { Compact = compact, Gap = compact ? 6 : 8 };
            // The footer is always 44 units tall at the bottom, and the card area stops one gap
            // above it.
            g.Footer = UxDraw.Snap(new Rect(inner.x, inner.yMax - 44, inner.width, 44));
            g.Area = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(inner.x, inner.y, inner.xMax, g.Footer.y - g.Gap));
            float half = (g.Area.width - g.Gap) / 2f, pad = compact ? 10 : 12;
            // Two columns need half-columns of at least 170; an area 400 wide with an 8 gap gives
            // (400 − 8) / 2 = 196, so two columns.
            g.Cols = half >= 170f ? 2 : 1;
            g.HalfInner = (g.Cols == 2 ? half : g.Area.width) - pad * 2f;
            float hMin = compact ? 46 : 52;
            // Rows is how many minimum-height cards fit. Area 300, gap 8 and hMin 52 give
            // floor(308 / 60) = 5.
            g.Rows = Mathf.Max(1, Mathf.FloorToInt((g.Area.height + g.Gap) / (hMin + g.Gap)));
            // Rows stretch to fill the area, up to 72 each; with five rows in 300 units, CardH =
            // (300 − 32) / 5 = 53.6.
            g.CardH = Mathf.Min(72f, (g.Area.height - (g.Rows - 1) * g.Gap) / g.Rows); // UX-PK-002
            // At most 16 cards are laid out; UxSetPageDraw applies the same cap.
            int n = Mathf.Min(UxSetCount(view), 16);
            Hud.UxSetSpec s = default(Hud.UxSetSpec);
            float lane = g.Area.width - pad * 2f;
            // Desc room is judged at the base row height, before any row grows.
            int descRoom = UxSetDescRoom(g.CardH);
            for (int i = 0; i < n; i++)
            {
                UxSetSpecFor(view, i, ref s);
                float cw = UxSetControlWidth(ref s, g.HalfInner, g.CardH, compact, true);
                // A card goes full width when there is one column, when its spec asks for it, or
                // when its least control width plus a 10 gap and 96 of text overflows a half slot.
                bool wide = g.Cols == 1 || s.Wide || (cw > 0f && cw + 10f + 96f > g.HalfInner);
                if (!wide && s.Desc != null)
                {
                    float halfText = UxSetTextWidth(ref s, g.HalfInner, cw);
                    if (!UxSetDescFits(ref s, halfText, descRoom))
                    {
                        float fullText = UxSetTextWidth(ref s, lane, UxSetControlWidth(ref s, lane, g.CardH, compact, true));
                        wide = UxSetDescFits(ref s, fullText, descRoom) || (!UxSetDescFits(ref s, halfText, 2) && UxSetDescFits(ref s, fullText, 2));
                    }
                }
                uxSetWideOf[i] = wide;
                float slotW = wide ? lane : g.HalfInner;
                // A card's need is measured at the width it will really get, and is never below
                // the minimum card height.
                uxSetNeedOf[i] = Mathf.Max(hMin, UxSetCardNeed(ref s, UxSetTextWidth(ref s, slotW, UxSetControlWidth(ref s, slotW, g.CardH, compact, true))));
            }
            int rowsTotal = 0, col = 0;
            for (int i = 0; i < n; i++)
            {
                // A wide card takes a row alone. A half card in column 0 whose next card is wide
                // also takes a whole row, since nothing can pair with it. For example, cards H H W
                // H give row 0 = H H, row 1 = W and row 2 = H.
                bool start = uxSetWideOf[i] || (col == 0 && i + 1 < n && uxSetWideOf[i + 1]);
                // A half-filled row is closed before a full-width row; column −1 marks a card
                // drawn across the whole area.
                if (start) { if (col != 0) { rowsTotal++; col = 0; } uxSetRowOf[i] = rowsTotal++; uxSetColOf[i] = -1; }
                else { uxSetRowOf[i] = rowsTotal; uxSetColOf[i] = col; if (++col == 2) { col = 0; rowsTotal++; } }
            }
            // A last row with only one half card still counts.
            if (col != 0) rowsTotal++;
            for (int r = 0; r < rowsTotal; r++) uxSetRowNeed[r] = 0f;
            // Each row needs the height of its tallest card.
            for (int i = 0; i < n; i++) uxSetRowNeed[uxSetRowOf[i]] = Mathf.Max(uxSetRowNeed[uxSetRowOf[i]], uxSetNeedOf[i]);
            // Rows are packed onto pages in order, and each page's row height grows to its tallest
            // row.
            int page = 0, slot = 0; float cur = g.CardH;
            for (int r = 0; r < rowsTotal; r++)
            {
                float hh = Mathf.Max(cur, uxSetRowNeed[r]);
                // A row starts a new page when it would exceed Rows or when every row at the grown
                // height no longer fits. The first row of a page is always placed, even if it is
                // too tall, and the 0.01 absorbs float rounding.
                if (slot > 0 && (slot + 1 > g.Rows || (slot + 1) * hh + slot * g.Gap > g.Area.height + 0.01f))
                { uxSetPageH[page] = cur; page++; slot = 0; cur = g.CardH; hh = Mathf.Max(cur, uxSetRowNeed[r]); }
                uxSetRowPage[r] = page; uxSetRowSlot[r] = slot; cur = hh; slot++;
            }
            uxSetPageH[page] = cur;
            // From here on uxSetRowOf holds a card's slot within its page rather than its global
            // row; UxSetCardRect relies on that.
            for (int i = 0; i < n; i++) { int r = uxSetRowOf[i]; uxSetPageOf[i] = uxSetRowPage[r]; uxSetRowOf[i] = uxSetRowSlot[r]; }
            // page is the last page index, so the count is one more; there is always at least one
            // page.
            return page + 1;
        }

        /// Inner width text/stepper value columns get in a slot of inner width
        /// inner with a control at cw. Shared by the wrap pass and the drawer.
        private static float UxSetTextWidth(ref UxSetSpec s, float inner, float cw)
        {
            // The control takes its width plus a 10 gap, and an icon takes its pixel width plus 8.
            float w = cw > 0f ? inner - cw - 10f : inner;
            if (s.Icon != null) w -= UxSettingsParts.PixelsSize(s.Icon, 2f).x + 8f;
            return w;
        }

        /// How many desc lines fit under the title in a card of this row height.
        private static int UxSetDescRoom(float cardH)
        {
            // The height left after 6 units of padding and the title, divided by the line pitch; a
            // negative remainder gives 0 lines.
            return Mathf.Max(0, Mathf.FloorToInt((cardH - 6f - UxPauseSessionTitle) / UxDeskReadPx));
        }

        private static bool UxSetDescFits(ref UxSetSpec s, float w, int lines)
        {
            if (s.Desc == null) return true;
            // With a second desc line, the first desc gets only one line; otherwise it gets at
            // most two, and a room of 0 never fits.
            int maxLines = s.Desc2 != null ? 1 : Mathf.Min(2, lines);
            return maxLines >= 1 && !UxSettingsParts.Wrap(Loc.T(s.Desc), w, 13, false, maxLines).Cut;
        }

        /// A card's natural content height: the title plus its desc lines
        /// wrapped at width w.
        private static float UxSetCardNeed(ref UxSetSpec s, float w)
        {
            // The title glyph height plus 15 per wrapped desc line, at most two lines.
            int lines = s.Desc == null ? 0 : s.Desc2 != null ? 1 : UxSettingsParts.Wrap(Loc.T(s.Desc), w, 13, false, 2).Lines.Length;
            return VipGlyphSize07 + lines * 15;
        }

        /// The card for grid cell i; every row on a page takes the page's row
        /// height, and a full-width card spans the whole area.
        private UnityEngine.Rect UxSetCardRect(int i, ref UxSetGrid g)
        {
            // Every row on the card's page uses that page's stretched height.
            float rowH = uxSetPageH[Mathf.Clamp(uxSetPageOf[i], 0, 15)];
            // uxSetRowOf is the slot within the page here, so cards are stacked from the top of
            // the area.
            float ry = g.Area.y + uxSetRowOf[i] * (rowH + g.Gap);
            if (uxSetColOf[i] < 0) return UxDraw.Snap(new Rect(g.Area.x, ry, g.Area.width, rowH));
            float half = (g.Area.width - g.Gap) / 2f;
            return UxDraw.Snap(new Rect(g.Area.x + uxSetColOf[i] * (half + g.Gap), ry, half, rowH));
        }

        /// The board is always the basic modal section: controls inside cards, page
        /// cursor footer. No hidden mode and no second page type.
        private void UxSetPageDraw(int view, int page, int pages, ref UxSetGrid g)
        {
            int n = Mathf.Min(UxSetCount(view), 16);
            for (int i = 0; i < n; i++)
                if (uxSetPageOf[i] == page) UxSetCard(view, i, UxSetCardRect(i, ref g), g.Compact);
            UxSetFooter(view, page, pages, ref g);
        }

        /// The section footer: page cursor with arrows where the grid spans pages,
        /// the HUD editor's and the notification pane's actions, otherwise a quiet
        /// steel rule led by a dot.
        private void UxSetFooter(int view, int page, int pages, ref UxSetGrid g)
        {
            Rect f = g.Footer;
            float cy = f.center.y;
            bool comp = g.Compact;
            float aw = comp ? 36 : 40, ah = comp ? 28 : 30, bw = UxTabsButtonH, bh = comp ? 28 : 30, fs = comp ? 1.25f : 1.5f;
            float rightEdge = f.xMax;
            if (pages > 1)
            {
                // The pager is right-aligned: the right arrow sits at the edge, then an 8 gap, the
                // label, another 8 gap and the left arrow.
                Rect rightRect = UxDraw.Snap(new Rect(f.xMax - aw, cy - ah / 2, aw, ah)), labelRect = new Rect(rightRect.x - 8f - bw, f.y, bw, f.height);
                Rect leftRect = UxDraw.Snap(new Rect(labelRect.x - 8f - aw, cy - ah / 2, aw, ah));
                Rect leftHit = UxMetrics.Hit(leftRect), rightHit = UxMetrics.Hit(rightRect);
                bool hasLeft = page > 0, hasRight = page < pages - 1;
                UxSettingsParts.PageArrow(leftRect, false, hasLeft ? UxSetState(leftHit) : UxDraw.State.Disabled);
                UxSettingsParts.PageArrow(rightRect, true, hasRight ? UxSetState(rightHit) : UxDraw.State.Disabled);
                UxFont.Text(labelRect, UxSetPageLabel(page, pages), 15, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);
                // Only the stored cursor changes; UxSetDraw clamps it and starts the page
                // crossfade on the next pass.
                if (hasLeft && UxSetClick(leftHit)) { uxSetPage[view] = page - 1; Sfx.Play("ui", 0.4f, 0.08f); }
                else if (hasRight && UxSetClick(rightHit)) { uxSetPage[view] = page + 1; Sfx.Play("ui", 0.4f, 0.08f); }
                // Everything else in the footer must stay 14 units left of the pager.
                rightEdge = leftRect.x - 14f;
            }
            if (view == 4)
            {
                // Two equal buttons start at the left, 8 apart, each at most 190 wide.
                float w = Mathf.Min((rightEdge - f.x - 8f) / 2f, 190f);
                Rect all = UxDraw.Snap(new Rect(f.x, cy - bh / 2f, w, bh));
                Rect reset = UxDraw.Snap(new Rect(f.x + w + 8f, cy - bh / 2f, w, bh));
                Rect allHit = UxMetrics.Hit(all), resetHit = UxMetrics.Hit(reset);
                UxDraw.Button(all, "Select all", UxDraw.Kind.Secondary, UxSetState(allHit), fs);
                UxDraw.Button(reset, "Reset minimal HUD", UxDraw.Kind.Secondary, UxSetState(resetHit), fs);
                if (UxSetClick(allHit)) { Sfx.Play("ui", 0.6f, 0.08f); SaveHudParts12(HudPart12.All); }
                else if (UxSetClick(resetHit)) { Sfx.Play("ui", 0.6f, 0.08f); SaveHudParts12(HudPart12.None); }
            }
            else if (view == 5)
            {
                // The action button is right-aligned, at most 220 wide and at most half of the
                // free footer width.
                float w = Mathf.Min(220f, (rightEdge - f.x) * 0.5f);
                Rect button = UxDraw.Snap(new Rect(rightEdge - w, cy - bh / 2f, w, bh)), hit = UxMetrics.Hit(button);
                // Confirming takes priority: it needs a pending review, ready preferences and no
                // request in flight.
                bool confirm = CorePush.ReviewRequired && CorePush.PreferencesReady && !CorePush.Busy, permission = CorePush.PermissionActionReady;
                PushPreferences preferences = uxSetPush ?? CorePush.Preferences;
                // The label is picked in priority order: confirm, unavailable, no alerts chosen,
                // permission not asked yet, and otherwise device settings.
                string action = confirm ? "CONFIRM CHOICES" : !CorePush.Configured ? "UNAVAILABLE" : !preferences.Any ? "CHOOSE ALERTS" : CorePush.Permission == "notDetermined" ? "ACTIVATE" : "DEVICE SETTINGS";
                // The button is enabled only when confirmation or a permission action is
                // available; otherwise it still shows its label, disabled.
                bool active = confirm || permission;
                UxDraw.Button(button, action, UxDraw.Kind.Primary, active ? UxSetState(hit) : UxDraw.State.Disabled, fs);
                // The status note fills the footer left of the button and is centered vertically
                // by its line count, up to two lines.
                Rect note = UnityEngine.Rect.MinMaxRect(f.x, f.y, button.x - 10f, f.yMax);
                var status = UxSettingsParts.Wrap(Loc.T(PushShortStatus()), note.width, 13, false, 2);
                UxSettingsParts.Lines(note, cy - status.Lines.Length * 15 / 2f - 1.5f, status.Lines, 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, UxDeskReadPx);
                // On one click, confirmation wins over the permission request; both run inside the
                // click handler.
                if (active && UxSetClick(hit)) { Sfx.Play("ui", 0.5f, 0.08f); if (confirm) CorePush.ConfirmPreferencesFromGesture(); else CorePush.RequestPermissionFromGesture(); }
            }
            else if (rightEdge - f.x > 24f)
            {
                UxDraw.HLine(f.x + 6f, rightEdge, cy, UxTokens.Steel);
                UxDraw.PixelsCentered(new Vector2(f.x + 3f, cy), "dot", comp ? 1f : 1.25f);
            }
        }

        /// <summary>
        /// Builds the card's spec, draws the card, and splits it into a text column and a
        /// right-hand control column.
        /// </summary>
        private void UxSetCard(int view, int i, Rect card, bool compact)
        {
            UxSetSpec s = default(UxSetSpec); UxSetSpecFor(view, i, ref s);
            UxDraw.Card(card, false, compact ? 1f : 1.25f);
            float pad = compact ? 10 : 12, inner = card.width - pad * 2f;
            float cw = UxSetControlWidth(ref s, inner, card.height, compact, false);
            // The control starts at its roomy width and shrinks 8 units at a time, never below its
            // least width, until the desc fits the text beside it.
            if (cw > 0f && s.Desc != null)
            {
                int room = UxSetDescRoom(card.height);
                float full = UxSetControlWidth(ref s, inner, card.height, compact, true);
                while (cw > full && !UxSetDescFits(ref s, UxSetTextWidth(ref s, inner, cw), room)) cw = Mathf.Max(full, cw - 8f);
            }
            // The control spans the card's full height inside the right padding.
            Rect control = new Rect(card.xMax - pad - cw, card.y, cw, card.height);
            // The text ends 10 units left of the control, or at the right padding when the card
            // has no control.
            Rect tr = UnityEngine.Rect.MinMaxRect(card.x + pad, card.y, cw > 0 ? control.x - 10 : card.xMax - pad, card.yMax);
            UxSetCardText(tr, ref s);
            UxSetControl(view, i, card, control, ref s, compact);
        }

        /// <summary>
        /// With least set, it returns the smallest width the control can use, which is what the
        /// layout pass measures; otherwise it returns a roomier width for drawing.
        /// </summary>
        private float UxSetControlWidth(ref UxSetSpec s, float inner, float cardH, bool compact, bool least)
        {
            float valueMax = Mathf.Max(0f, inner - 10f - 96f); // never starve the text column
            switch (s.Ctl)
            {
                case UxSetCtl.Toggle:
                    return compact ? 42 : 46;
                case UxSetCtl.Slider:
                    if (least) return 124f;
                    // The track is 38% of the width, kept between 72 and 170, plus a fixed 8 + 44.
                    // An inner width of 400 gives 152 + 52 = 204.
                    return Mathf.Clamp(Mathf.Min(inner * 0.38f, valueMax - 8f - 44f), 72f, 170f) + 8f + 44f;
                case UxSetCtl.Segments:
                {
                    int n = s.Options.Length;
                    // Each segment is at least 44 or its text minimum plus 10, with 4 between
                    // segments; three 44-unit segments need 140.
                    float need = Mathf.Max(44f, UxSettingsParts.SegmentTextMin(s.Options, 13) + 10f) * n + 4f * (n - 1);
                    if (least) return need;
                    float label = UxSettingsParts.WidestOption(s.Options, 14) + 16f, cap = 120f;
                    float wanted = Mathf.Min(label, cap) * n + 4f * (n - 1);
                    // Segments aim for the widest label plus 16, at most 120 each. The result is
                    // the smallest of that, 60% of the inner width and valueMax, but never below
                    // need.
                    return Mathf.Max(need, Mathf.Min(new[] { wanted, Mathf.Max(inner * 0.6f, need), valueMax }));
                }
                case UxSetCtl.Stepper:
                    // Two arrow buttons of 28 or 30 each, plus the widest option plus 12; the
                    // roomy width is up to arrows + 160 or half the inner width.
                    float arrows = (compact ? 28 : 30) * 2;
                    float stepNeed = arrows + UxSettingsParts.WidestOption(s.Options, 14) + 12;
                    if (least) return stepNeed;
                    return Mathf.Max(stepNeed, Mathf.Min(new[] { arrows + 160f, inner * 0.5f, valueMax }));
                case UxSetCtl.Button:
                    float natural = Mathf.Max(72f, UxFont.DisplayWidth(s.Label, compact ? 1.25f : 1.5f) + 20f);
                    // The natural width is the label plus 20, at least 72; when not least it is
                    // capped at 60% of the inner width, but not below 72.
                    return least ? natural : Mathf.Min(natural, Mathf.Max(72f, inner * 0.6f));
                case UxSetCtl.Preview:
                    // The preview is about 2.1 times the card height less 10, so a 60-unit card
                    // gives 105, kept within 90 and 45% of the inner width.
                    return least ? 90 : Mathf.Clamp(Mathf.Round((cardH - 10f) * 2.1f), 90f, Mathf.Max(90f, inner * 0.45f));
                case UxSetCtl.Stats:
                {
                    float wideLabel = Mathf.Max(UxFont.Width(UxSetXpText, 15, true), UxFont.Width(UxSetMythicText, 15, true));
                    wideLabel = Mathf.Max(wideLabel, Mathf.Max(UxFont.Width(Loc.T("XP"), 13, false), UxFont.Width(Loc.T("MYTHIC"), 13, false)));
                    // Two tiles, each wide enough for the widest value or caption plus 16 and at
                    // least 52, with 6 between them.
                    float tile = Mathf.Max(52f, Mathf.Ceil(wideLabel) + 16f);
                    return tile * 2 + 6f;
                }
                case UxSetCtl.Field:
                    return least ? 140f : Mathf.Clamp(Mathf.Min(inner * 0.42f, valueMax), 140f, 240f);
            }
            // Any other control kind takes no column, so the text gets the whole card width.
            return 0f;
        }

        /// Card title/desc: the title and its desc lines stack centered in the
        /// card on a 15px line, with the card's icon left of the title.
        private void UxSetCardText(Rect r, ref UxSetSpec s)
        {
            // A tag draws beside the title only where it leaves the title room;
            // desc lines are dropped as the card gets shorter.
            float h = r.height - 6;
            // Desc strings are localized once and then reused for both wrapping and drawing.
            string desc = s.Desc != null ? Loc.T(s.Desc) : null, desc2 = s.Desc2 != null ? Loc.T(s.Desc2) : null;
            float tw = r.x;
            Vector2 iv = Vector2.zero;
            // An icon shifts the text right by its pixel width plus 8.
            if (s.Icon != null) { iv = UxSettingsParts.PixelsSize(s.Icon, 2f); tw += iv.x + 8; }
            float mw = Mathf.Max(0f, r.xMax - tw);
            bool showDesc2 = desc2 != null && h >= MobileTouch;
            // Two desc lines need a full touch-target height and no second desc; one line needs
            // 33; shorter cards show no desc.
            int descBudget = desc == null ? 0 : (!showDesc2 && h >= MobileTouch) ? 2 : (h >= 33 ? 1 : 0);
            var descLines = descBudget > 0 ? UxSettingsParts.Wrap(desc, mw, 13, false, descBudget) : null;
            int total = (descLines != null ? descLines.Lines.Length : 0) + (showDesc2 ? 1 : 0);
            // With no desc and no tag, a long title may wrap to two lines,
            // shrinking from 15 down to 13 before it would be cut.
            UxSettingsParts.Wrapped title = null;
            int titleSize = 15;
            float titleH = UxPauseSessionTitle;
            if (desc == null && desc2 == null && s.Tag == null && h >= 36)
            {
                string raw = Loc.T(s.Title) ?? "";
                titleSize = 15;
                // Tries 15, 14 and 13 px. If all three are cut, the loop ends at 12, which is
                // raised back to 13, and the 13 px wrap is kept.
                for (; titleSize >= 13; titleSize--)
                {
                    title = UxSettingsParts.Wrap(raw, mw, titleSize, true, 2);
                    if (!title.Cut) break;
                }
                titleSize = Mathf.Max(13, titleSize);
                // A title that fits on one line falls back to the single-line path below, which
                // can also place a tag.
                if (title.Lines.Length < 2) title = null;
                titleH = title != null ? 34 : UxPauseSessionTitle;
            }
            float body = titleH + total * UxDeskReadPx;
            // The whole title-and-desc stack is centered vertically in the card.
            float ty = Mathf.Round(r.center.y - body / 2f);
            if (s.Icon != null) UxSettingsParts.Pixels(r.x, ty + (UxPauseSessionTitle - iv.y) / 2, s.Icon, 2f); // the card's small pixel icon next to its title
            if (title != null) UxSettingsParts.Lines(new Rect(tw, 0, mw, 0), ty, title.Lines, titleSize, s.TitleInk, TextAnchor.MiddleLeft, true, 16f);
            else
            {
                // Kinds 2 and up draw a pill, kind 1 draws plain text with 2 units of slack, and
                // anything else has no tag.
                float tagW = s.TagKind >= 2 ? UxSettingsParts.PillWidth(s.Tag) : (s.TagKind == 1 ? Mathf.Ceil(UxFont.Width(Loc.T(s.Tag), 13, true)) + 2 : 0);
                // The tag goes inline only if at least 60 units remain for the title after the tag
                // and an 8 gap.
                bool inline = tagW > 0 && mw - tagW - 8 >= 60;
                float titleW = inline ? mw - tagW - 8 : mw;
                // Text can shrink the title to 13 px; the size it used is returned so the tag can
                // be placed right after the real title width.
                int titleSizeUsed = UxFont.Text(new Rect(tw, ty, titleW, UxPauseSessionTitle), s.Title, 15, s.TitleInk, TextAnchor.MiddleLeft, true, 13);
                if (inline)
                {
                    float exact = Mathf.Ceil(UxFont.Width(Loc.T(s.Title) ?? "", titleSizeUsed, true));
                    float x2 = tw + Mathf.Min(titleW, exact) + 8;
                    if (s.TagKind == 1) UxFont.Text(new Rect(x2, ty, tagW, UxPauseSessionTitle), s.Tag, 13, s.TagInk, TextAnchor.MiddleLeft, true, 13);
                    else
                    {
                        // The pill blinks unless motion is reduced.
                        bool hot = !UxMotion.Reduced && !PauseReducedMotion && Mathf.Repeat(UnityEngine.Time.unscaledTime, 1.1f) >= 0.7f;
                        // The pill is marked hot during the last 0.4 s of each 1.1 s cycle.
                        UxSettingsParts.Pill(new Rect(x2, ty + 1, tagW, 16), s.Tag, s.TagKind == 2, !hot);
                    }
                }
            }
            // Desc lines start right below the title block, one- or two-line, and desc2 follows
            // them.
            float ay = ty + titleH;
            if (descLines != null)
            {
                UxSettingsParts.Lines(new Rect(tw, 0, mw, 0), ay, descLines.Lines, 13, s.DescInk, TextAnchor.MiddleLeft, false, UxDeskReadPx);
                ay += descLines.Lines.Length * UxDeskReadPx;
            }
            if (showDesc2)
            {
                // The second desc is wrapped to a single line in its own ink.
                var w = UxSettingsParts.Wrap(desc2, mw, 13, false, 1);
                UxSettingsParts.Lines(new Rect(tw, 0, mw, 0), ay, w.Lines, 13, s.Desc2Ink, TextAnchor.MiddleLeft, false, UxDeskReadPx);
            }
        }
    }
}
