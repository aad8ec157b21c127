/*
 * Draws the modal settings desk each GUI frame. It fades and scales the desk in and out, and draws
 * a tab rail, a paged pane of setting cards and a footer whose buttons depend on the current view.
 * UxSdDraw is the per-frame entry point. It treats a gap in drawn frames as a fresh opening and
 * resets per-open state, then builds the scaling matrix and calls UxSdLayout before UxSdPageDraw.
 * The two share the uxSdRowOf, uxSdColOf, uxSdPageOf and uxSdWideOf arrays, so the view being
 * drawn must be laid out just before it is drawn. Closing takes two steps: UxSdClose starts a
 * timed close, and UxSdDraw clears settingsOpen once that animation has finished.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Jalsafen {
public partial class Hud : MonoBehaviour {
    /// <summary>
    /// Per-frame entry point: animates open, close and page crossfades, maps the fixed UxSdW by
    /// UxSdH desk onto the screen, then draws the shell, title bar, rail, current page and footer
    /// in that order.
    /// </summary>
    void UxSdDraw(Player p) {
        settingsT = Mathf.MoveTowards(settingsT, 1f, GuiDt * (1f / 0.2f));
        if (settingsTab > 2) settingsTab = 0;
        // Clicks are dropped while a key is being captured, and for 0.25 s after a keybind notice,
        // so the click that ends a capture cannot also press a desk button.
        if (Keybinds.Capturing.HasValue || (Time.unscaledTime - Keybinds.LastNoticeAt < 0.25f)) clicked = false;
        Block(new Rect(0, 0, VW, VH));
        bool reduced = UxMotion.Reduced || PauseReducedMotion;
        // If the desk was not drawn on the previous frame, it has just been opened: restart the
        // open animation and clear drag, view history and every stored page index.
        if (uxSdFrame < Time.frameCount - 1) {
            uxSdOpenAt = Time.unscaledTime;
            uxSdClosing = false;
            uxSdDrag = -1;
            uxSdShownView = -1;
            uxSdPrevView = -1;
            for (int i = 0; i < uxSdPage.Length; i++) uxSdPage[i] = 0;
        }
        uxSdFrame = Time.frameCount;
        float openT = reduced ? 1f : UxMotion.Progress(uxSdOpenAt, NpcFadeInTime);
        float closeT = !uxSdClosing ? 0f : reduced ? 1f : UxMotion.Progress(uxSdCloseAt, 0.14f);
        // Once the close animation completes, the desk hides itself and returns without drawing
        // that frame.
        if (uxSdClosing && closeT >= 1f) {
            uxSdClosing = false;
            settingsOpen = false;
            Keybinds.CancelCapture();
            return;
        }
        float openE = UxMotion.Decelerate(openT);
        float closeE = UxMotion.Accelerate(closeT);
        // Combined opacity, for example openE 1 and closeE 0.5 give alpha 0.5.
        float alpha = openE * (1f - closeE);
        // The desk grows from 98% to full size while opening and shrinks back to 98% while
        // closing; with reduced motion it stays at full size.
        float grow = reduced ? 1f : Mathf.Lerp(0.98f, 1f, openE) * Mathf.Lerp(1f, 0.98f, closeE);
        float px = PauseDisplayMetrics.PixelRatio;
        float screenW = Screen.width / px;
        float screenH = Screen.height / px;
        GUI.matrix = Matrix4x4.Scale(new Vector3(px, px, 1f));
        GUI.color = new Color(1f, 1f, 1f, alpha);
        Color dim = UxTokens.Navy900;
        dim.a = 0.7f;
        UxDraw.Fill(new Rect(0f, 0f, screenW, screenH), dim);
        Rect content = UxMetrics.Content(px, 24f);
        // fit never exceeds 1, so the desk shrinks to fit a small content area but never grows
        // past its design size; a content area half the desk's width gives fit 0.5.
        float fit = Mathf.Min(1f, content.width / UxSdW, content.height / UxSdH);
        Vector2 origin = new Vector2(UxMetrics.Snap(content.center.x - UxSdW * fit / 2f, px), UxMetrics.Snap(content.center.y - UxSdH * fit / 2f, px));
        // Blends between the desk's scaled center and its top-left origin so the grow animation
        // scales about the center; with grow 0.98 the origin moves inward by 1% of the scaled desk
        // size.
        Vector2 pos = (origin + new Vector2(UxSdW, UxSdH) * (fit / 2f)) * (1f - grow) + origin * grow;
        float scale = fit * grow;
        GUI.matrix = Matrix4x4.Scale(new Vector3(px, px, 1f)) * Matrix4x4.TRS(new Vector3(pos.x, pos.y, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
        // From here on, VW, VH and ui describe the desk's own coordinate space instead of the
        // screen.
        ui = px * scale;
        VW = UxSdW;
        VH = UxSdH;
        mouse = Event.current.mousePosition;
        int view = UxSdView;
        // A negative volume means it has not been loaded yet; it defaults to 1 and keeps that
        // value if reading PlayerPrefs throws.
        if (view == 0 && volume < 0f) {
            volume = 1f;
            try { volume = PlayerPrefs.GetFloat("ps_volume", 1f); } catch { }
            AudioListener.volume = volume;
        }
        if (view == 3) UxSetLivePrepare();
        // The push preferences snapshot is refreshed while view 5 is shown and also while it is
        // fading out as the previous view.
        if (view == 5 || uxSdPrevView == 5) uxSetPush = CorePush.Preferences;
        Rect rail = new Rect(24f, 88f, 232f, 584f);
        Rect pane = UnityEngine.Rect.MinMaxRect(rail.xMax + 16f, rail.y, 1256f, rail.yMax);
        Rect inner = UnityEngine.Rect.MinMaxRect(pane.x + UxSdSep, pane.y + UxSdSep, pane.xMax - UxSdSep, pane.yMax - UxSdSep);
        Rect foot = new Rect(24f, 688f, 1232f, MobileTouch);
        int pages = UxSdLayout(view, inner);
        // The stored page for this view is clamped, because the page count can shrink when the
        // layout changes; UxSdLayout always returns at least 1.
        uxSdPage[view] = Mathf.Clamp(uxSdPage[view], 0, pages - 1);
        int page = uxSdPage[view];
        // On the first frame after opening, the current view is adopted with the fade timestamp
        // far in the past, so no crossfade runs.
        if (uxSdShownView < 0) {
            uxSdShownView = view;
            uxSdShownPage = page;
            uxSdFadeAt = -9f;
        } else if (view != uxSdShownView || page != uxSdShownPage) {
            uxSdPrevView = uxSdShownView;
            uxSdPrevPage = uxSdShownPage;
            uxSdShownView = view;
            uxSdShownPage = page;
            uxSdFadeAt = Time.unscaledTime;
            uxSdDrag = -1;
        }
        float fadeT = reduced ? 1f : UxMotion.Progress(uxSdFadeAt, NpcPromptOutTime);
        // While opening, closing or crossfading, the click is discarded and the mouse is moved far
        // off-desk, so nothing hovers or reacts mid-animation.
        if (openT < 1f || uxSdClosing || fadeT < 1f) {
            clicked = false;
            mouse = new Vector2(-10000f, -10000f);
        }
        Rect shell = new Rect(0f, 0f, UxSdW, UxSdH);
        UxDraw.Fill(shell, UxTokens.Navy900);
        UxDraw.Frame(shell, UxTokens.Steel, UxDraw.Hair);
        UxDraw.Brackets(shell, UxDesk3Parts.Texel(2f, 2f));
        UxSdTitleBar();
        UxSdRail(rail);
        UxDraw.Frame(pane, UxTokens.Steel, UxDraw.Hair);
        UxDraw.Brackets(pane, UxDesk3Parts.Texel(1.5f, 2f));
        UxDraw.HLine(24f, 1256f, foot.y - 8f, UxTokens.Steel);
        // The first half of the crossfade fades out the previous view's page and the second half
        // fades in the new one, so the two are never drawn together.
        if (fadeT < 0.5f && uxSdPrevView >= 0) {
            GUI.color = new Color(1f, 1f, 1f, alpha * (1f - UxMotion.Accelerate(fadeT * 2f)));
            // The shared layout arrays are rebuilt for the previous view before drawing it, then
            // rebuilt for the current view so they are left describing what is selected.
            int prevPages = UxSdLayout(uxSdPrevView, inner);
            UxSdPageDraw(p, uxSdPrevView, Mathf.Clamp(uxSdPrevPage, 0, prevPages - 1), inner);
            UxSdLayout(view, inner);
        } else {
            // For example, fadeT 0.75 gives the new page Decelerate(0.5) of the desk alpha.
            GUI.color = new Color(1f, 1f, 1f, alpha * (fadeT < 1f ? UxMotion.Decelerate((fadeT - 0.5f) * 2f) : 1f));
            UxSdPageDraw(p, view, page, inner);
        }
        GUI.color = new Color(1f, 1f, 1f, alpha);
        UxSdFoot(view, page, pages, foot);
    }

    /// <summary>
    /// Starts the close animation. Repeat calls while already closing do nothing. Any key capture
    /// is cancelled and input is consumed, so the closing click is not seen by anything else this
    /// frame.
    /// </summary>
    void UxSdClose() {
        if (uxSdClosing) return;
        uxSdClosing = true;
        uxSdCloseAt = Time.unscaledTime;
        Keybinds.CancelCapture();
        Class03ConsumeInput();
        Sfx.Play("ui", 0.5f, 0.08f);
    }

    /// <summary>
    /// Draws the header strip above UxSdBar: gem icon, "SETTINGS" title, a rule filling the gap,
    /// and a 44 by 44 close button centred on y 32 that calls UxSdClose.
    /// </summary>
    void UxSdTitleBar() {
        float mid = 32f;
        float hair = UxDraw.Hair;
        UxDraw.HLine(hair, UxSdW - hair, UxSdBar, UxTokens.Steel);
        float gemPx = UxDesk3Parts.Texel(1.5f, 2f);
        Vector2 gem = UxDraw.PixelsSize("gem", gemPx);
        UxDraw.Pixels(28f, Mathf.Round(mid - gem.y / 2f), "gem", gemPx);
        float titleX = 28f + gem.x + 10f;
        float titleW = UxVipDeskParts.DisplayWidth("SETTINGS", 3f);
        UxVipDeskParts.Display(new Rect(titleX, 0f, titleW + 2f, UxSdBar), "SETTINGS", 3f, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
        Rect close = UxDraw.Snap(new Rect(1212f, mid - 22f, 44f, 44f));
        UxVipDeskParts.Rule(titleX + titleW + 24f, close.x - 24f, mid, UxDesk3Parts.Texel(1.25f, 1f));
        UxVipDeskParts.Close(close, UxSetState(close), UxDesk3Parts.Texel(2f, 2f));
        if (UxSetClick(close)) UxSdClose();
    }

    /// <summary>
    /// Draws one row per tab, spaced UxCdBar apart, using a single label size computed across all
    /// tab names so every row uses the same text size.
    /// </summary>
    void UxSdRail(Rect rail) {
        UxDraw.Frame(rail, UxTokens.Steel, UxDraw.Hair);
        UxDraw.Brackets(rail, UxDesk3Parts.Texel(1.5f, 2f));
        float rowW = rail.width - 20f;
        float labelPx = UxSettingsParts.CommonDisplayPx(UxSdTabs, UxSettingsParts.RailLabelWidth(rowW, false), 2f);
        for (int i = 0; i < UxSdTabs.Length; i++) {
            Rect row = UxDraw.Snap(new Rect(rail.x + 10f, rail.y + 10f + i * UxCdBar, rowW, MobileTouch));
            // Row 3 opens the HUD editor and shows as active only while that editor is open; the
            // other rows are active only when the editor is closed and settingsTab matches.
            bool on = i == 3 ? hudEditorOpen12 : !hudEditorOpen12 && settingsTab == i;
            UxSettingsParts.RailRow(row, UxSdIcons[i], UxSdTabs[i], labelPx, on, UxSetState(row), false);
            // Clicking the row that is already active does nothing.
            if (!on && UxSetClick(row)) {
                if (i == 3) {
                    OpenHudEditor12();
                } else {
                    hudEditorOpen12 = false;
                    settingsTab = i;
                }
                Keybinds.CancelCapture();
                Sfx.Play("ui", 0.5f, 0.08f);
            }
        }
        UxDesk3Parts.Note(UnityEngine.Rect.MinMaxRect(rail.x + 10f + 2f, rail.yMax - 10f - 40f, rail.xMax - 10f - 2f, rail.yMax - 10f), "Saved automatically on this device", 14, UxTokens.Muted, TextAnchor.MiddleLeft, 2);
    }

    /// <summary>
    /// Draws the footer: CLOSE on the right, page arrows to its left when there is more than one
    /// page, and view-specific actions from the left edge. The right variable tracks how far the
    /// left-side content may extend.
    /// </summary>
    void UxSdFoot(int view, int page, int pages, Rect bar) {
        float mid = bar.center.y;
        float btnH = 44f;
        float btnPx = 1.75f;
        bool pushView = view == 5;
        Rect close = UxDraw.Snap(new Rect(bar.xMax - 180f, mid - btnH / 2f, 180f, btnH));
        UxVipDeskParts.Button(close, "CLOSE", pushView ? UxDraw.Kind.Secondary : UxDraw.Kind.Primary, UxSetState(close), 2f, null);
        // After CLOSE is clicked, the rest of the footer is skipped for this frame.
        if (UxSetClick(close)) {
            UxSdClose();
            return;
        }
        float right = close.x - 24f;
        if (pages > 1) {
            Rect next = UxDraw.Snap(new Rect(right - 44f, mid - 20f, 44f, 40f));
            Rect label = new Rect(next.x - 8f - UxSdBar, bar.y, UxSdBar, bar.height);
            Rect prev = UxDraw.Snap(new Rect(label.x - 8f - 44f, mid - 20f, 44f, 40f));
            bool canPrev = page > 0;
            bool canNext = page < pages - 1;
            UxSettingsParts.PageArrow(prev, false, canPrev ? UxSetState(prev) : UxDraw.State.Disabled);
            UxSettingsParts.PageArrow(next, true, canNext ? UxSetState(next) : UxDraw.State.Disabled);
            UxFont.Text(label, UxSetPageLabel(page, pages), 17, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);
            // Changing uxSdPage here is seen by UxSdDraw on the next frame, which starts the page
            // crossfade.
            if (canPrev && UxSetClick(prev)) {
                uxSdPage[view] = page - 1;
                Sfx.Play("ui", 0.4f, 0.08f);
            } else if (canNext && UxSetClick(next)) {
                uxSdPage[view] = page + 1;
                Sfx.Play("ui", 0.4f, 0.08f);
            }
            right = prev.x - 24f;
        }
        float left = bar.x;
        // View 1 offers a key reset, enabled only while some binding is customised; its notice
        // timestamp also triggers the 0.25 s click block in UxSdDraw.
        if (view == 1) {
            float resetW = Mathf.Max(200f, Mathf.Ceil(UxVipDeskParts.DisplayWidth("RESET ALL KEYS", btnPx) + 40f));
            Rect reset = UxDraw.Snap(new Rect(left, mid - btnH / 2f, resetW, btnH));
            bool anyCustom = Keybinds.AnyCustom;
            UxVipDeskParts.Button(reset, "RESET ALL KEYS", UxDraw.Kind.Secondary, anyCustom ? UxSetState(reset) : UxDraw.State.Disabled, btnPx, null);
            if (anyCustom && UxSetClick(reset)) {
                Sfx.Play("ui", 0.5f, 0.08f);
                Keybinds.ResetAll();
                Keybinds.LastNotice = "All keys are back to default";
                Keybinds.LastNoticeAt = Time.unscaledTime;
                return;
            }
        } else if (view == 4) {
            // Two buttons split the space left of the arrows evenly, each at most 260 wide.
            float w = Mathf.Min(260f, (right - left - UxSdSep) / 2f);
            Rect all = UxDraw.Snap(new Rect(left, mid - btnH / 2f, w, btnH));
            Rect minimal = UxDraw.Snap(new Rect(left + w + UxSdSep, mid - btnH / 2f, w, btnH));
            UxVipDeskParts.Button(all, "Select all", UxDraw.Kind.Secondary, UxSetState(all), btnPx, null);
            UxVipDeskParts.Button(minimal, "Reset minimal HUD", UxDraw.Kind.Secondary, UxSetState(minimal), btnPx, null);
            if (UxSetClick(all)) {
                Sfx.Play("ui", 0.6f, 0.08f);
                SaveHudParts12(HudPart12.All);
                return;
            }
            if (UxSetClick(minimal)) {
                Sfx.Play("ui", 0.6f, 0.08f);
                SaveHudParts12(HudPart12.None);
                return;
            }
        } else if (view == 5) {
            float backW = Mathf.Max(UxSdTextMin, Mathf.Ceil(UxVipDeskParts.DisplayWidth("BACK", btnPx) + 40f));
            Rect back = UxDraw.Snap(new Rect(left, mid - btnH / 2f, backW, btnH));
            UxVipDeskParts.Button(back, "BACK", UxDraw.Kind.Secondary, UxSetState(back), btnPx, null);
            if (UxSetClick(back)) {
                Sfx.Play("ui", 0.5f, 0.08f);
                pushSettingsPane = false;
                return;
            }
            // Confirming takes priority. It needs a pending review and ready preferences, and no
            // push operation may be in progress.
            bool confirm = CorePush.ReviewRequired && CorePush.PreferencesReady && !CorePush.Busy;
            bool permission = CorePush.PermissionActionReady;
            PushPreferences prefs = uxSetPush ?? CorePush.Preferences;
            // The label is picked in order: confirm, unconfigured, no alerts chosen, permission
            // not yet asked, otherwise device settings. Whether the button is enabled depends only
            // on confirm or permission, not on the label.
            string actionText = confirm ? "CONFIRM CHOICES" : !CorePush.Configured ? "UNAVAILABLE" : !prefs.Any ? "CHOOSE ALERTS" : CorePush.Permission == "notDetermined" ? "ACTIVATE" : "DEVICE SETTINGS";
            bool actionOn = confirm || permission;
            float actionW = Mathf.Max(220f, Mathf.Ceil(UxVipDeskParts.DisplayWidth(actionText, btnPx) + 40f));
            Rect action = UxDraw.Snap(new Rect(right - actionW, mid - btnH / 2f, actionW, btnH));
            UxVipDeskParts.Button(action, actionText, UxDraw.Kind.Primary, actionOn ? UxSetState(action) : UxDraw.State.Disabled, btnPx, null);
            UxDesk3Parts.Note(UnityEngine.Rect.MinMaxRect(back.xMax + 20f, bar.y, action.x - 20f, bar.yMax), PushShortStatus(), 15, UxTokens.Muted, TextAnchor.MiddleLeft, 2);
            if (actionOn && UxSetClick(action)) {
                Sfx.Play("ui", 0.5f, 0.08f);
                if (confirm) {
                    CorePush.ConfirmPreferencesFromGesture();
                    return;
                }
                CorePush.RequestPermissionFromGesture();
                return;
            }
        } else if (Keybinds.LastNotice != null && Time.unscaledTime - Keybinds.LastNoticeAt < 5f) {
            UxFont.Text(new Rect(left, bar.y, right - left, bar.height), Keybinds.LastNotice, 15, UxTokens.Gold, TextAnchor.MiddleLeft, false, 13);
        }
    }

    /// <summary>
    /// Number of cards per view. View 1 is drawn by UxSdControls and any unlisted view returns 0,
    /// so those views have no cards.
    /// </summary>
    int UxSdCount(int view) {
        switch (view) {
            case 0: return 16;
            case 3: return UxSetCount(3);
            case 4: return UxSetCount(4);
            case 5: return 4;
            default: return 0;
        }
    }

    /// <summary>
    /// Assigns each card a page, row and column (-1 means full width) and returns the page count.
    /// View 1 is always a single page. At most 16 cards are placed.
    /// </summary>
    int UxSdLayout(int view, Rect inner) {
        if (view == 1) return 1;
        float colW = (inner.width - 8f) / 2f;
        // Rows per page are derived from UxSdBar with an 8-unit gap, with at least one row.
        int rows = Mathf.Max(1, Mathf.FloorToInt((inner.height + 8f) / UxSdBar));
        float rowH = Mathf.Min(72f, (inner.height - (rows - 1) * 8f) / rows);
        int count = Mathf.Min(UxSdCount(view), 16);
        UxSetSpec spec = default(UxSetSpec);
        for (int i = 0; i < count; i++) {
            UxSdSpecFor(view, i, ref spec);
            float ctlW = UxSdControlWidth(ref spec, colW - 28f, rowH, true);
            // A card spans the full width if its spec asks for it, or if its smallest control plus
            // minimum text space does not fit in half a column.
            uxSdWideOf[i] = spec.Wide || ctlW > 0f && ctlW + UxSdSep + UxSdTextMin > colW - 28f;
        }
        int pg = 0, row = 0, col = 0;
        for (int i = 0; i < count; i++) {
            // A card that would start a row also goes full width when the next card is wide, so it
            // is never left alone in half a row. For example, with 2 rows and wide flags F,F,T,F:
            // cards 0 and 1 share row 0, card 2 fills row 1, and card 3 starts page 1.
            if (uxSdWideOf[i] || (col == 0 && i + 1 < count && uxSdWideOf[i + 1])) {
                if (col != 0) {
                    row++;
                    col = 0;
                }
                // A full-width card that would fall below the last row moves to the top of a new
                // page.
                if (row >= rows) {
                    pg++;
                    row = 0;
                }
                uxSdRowOf[i] = row;
                uxSdColOf[i] = -1;
                uxSdPageOf[i] = pg;
                row++;
            } else {
                if (col == 0 && row >= rows) {
                    pg++;
                    row = 0;
                }
                uxSdRowOf[i] = row;
                uxSdColOf[i] = col;
                uxSdPageOf[i] = pg;
                if (++col == 2) {
                    col = 0;
                    row++;
                }
            }
        }
        return pg + 1;
    }

    /// <summary>
    /// Draws the cards assigned to one page. Row height and column width follow the same formulas
    /// as UxSdLayout but are floored to whole units.
    /// </summary>
    void UxSdPageDraw(Player p, int view, int page, Rect inner) {
        if (view == 1) {
            UxSdControls(p, inner);
            return;
        }
        int rows = Mathf.Max(1, Mathf.FloorToInt((inner.height + 8f) / UxSdBar));
        float rowH = Mathf.Floor(Mathf.Min(72f, (inner.height - (rows - 1) * 8f) / rows));
        float colW = Mathf.Floor((inner.width - 8f) / 2f);
        int count = Mathf.Min(UxSdCount(view), 16);
        int used = 0;
        int lastPage = 0;
        for (int i = 0; i < count; i++) {
            lastPage = Mathf.Max(lastPage, uxSdPageOf[i]);
            if (uxSdPageOf[i] == page) used = Mathf.Max(used, uxSdRowOf[i] + 1);
        }
        float top = inner.y;
        // On a single-page view that leaves rows empty, rows grow up to 96 and the block is
        // centred. For example, height 400 with 2 rows gives rowH 96 and top inner.y plus 100.
        if (lastPage == 0 && used > 0 && used < rows) {
            rowH = Mathf.Floor(Mathf.Min(96f, (inner.height - (used - 1) * 8f) / used));
            top = Mathf.Round(inner.y + (inner.height - (used * rowH + (used - 1) * 8f)) / 2f);
        }
        for (int i = 0; i < count; i++) {
            if (uxSdPageOf[i] == page) {
                float y = top + uxSdRowOf[i] * (rowH + 8f);
                Rect card = uxSdColOf[i] < 0 ? new Rect(inner.x, y, inner.width, rowH) : new Rect(inner.x + uxSdColOf[i] * (colW + 8f), y, colW, rowH);
                UxSdCard(view, i, UxDraw.Snap(card));
            }
        }
    }

    /// <summary>
    /// Draws one card. The control takes its preferred width unless the measured title or
    /// description would then be squeezed; it then shrinks toward its minimum width, and never goes
    /// below that minimum.
    /// </summary>
    void UxSdCard(int view, int i, Rect card) {
        UxSetSpec spec = default(UxSetSpec);
        UxSdSpecFor(view, i, ref spec);
        UxDraw.Card(card, false, UxDesk3Parts.Texel(1.25f, 2f));
        float inner = card.width - 28f;
        float ctlW = UxSdControlWidth(ref spec, inner, card.height, false);
        if (ctlW > 0f) {
            // The text estimate covers the icon plus gap, 2 units of slack, and the wider of title
            // at size 17 and description at size 14.
            float textW = (spec.Icon != null ? UxSettingsParts.PixelsSize(spec.Icon, UxDesk3Parts.Texel(3f, 2f)).x + 10f : 0f) + 2f
                + Mathf.Ceil(Mathf.Max(UxFont.Width(Loc.T(spec.Title) ?? "", 17, true), spec.Desc != null ? UxFont.Width(Loc.T(spec.Desc) ?? "", 14, false) : 0f));
            if (textW > inner - ctlW - UxSdSep)
                ctlW = Mathf.Max(UxSdControlWidth(ref spec, inner, card.height, true), Mathf.Min(ctlW, inner - UxSdSep - textW));
        }
        // The control is right-aligned with 14 units of padding; the text takes the rest, or the
        // whole card when there is no control.
        Rect ctl = new Rect(card.xMax - 14f - ctlW, card.y, ctlW, card.height);
        Rect text = UnityEngine.Rect.MinMaxRect(card.x + 14f, card.y, ctlW > 0f ? ctl.x - UxSdSep : card.xMax - 14f, card.yMax);
        UxSdCardText(text, ref spec);
        UxSdControl(view, i, card, ctl, ref spec);
    }

    /// <summary>
    /// Returns a control's width by kind. With least set it returns the minimum width that
    /// UxSdLayout uses to choose wide cards; otherwise it returns the preferred drawing width. room
    /// is the width left after minimum text and separator, and 0 means no control.
    /// </summary>
    float UxSdControlWidth(ref UxSetSpec s, float inner, float cardH, bool least) {
        float room = Mathf.Max(0f, inner - UxSdSep - UxSdTextMin);
        switch (s.Ctl) {
            case UxSetCtl.Toggle:
                return UxCdBar;
            case UxSetCtl.Slider:
                if (least) return 156f;
                // A slider track takes 42% of the width, limited by room and clamped to 90..220,
                // plus the 10-unit gap and UxCdBar. With inner 400 and enough room, that is 168
                // plus 10 plus UxCdBar.
                return Mathf.Clamp(Mathf.Min(inner * 0.42f, room - 10f - UxCdBar), 90f, 220f) + 10f + UxCdBar;
            case UxSetCtl.Segments: {
                int n = s.Options.Length;
                // Each segment is at least MobileTouch wide or fits its text, with 4-unit gaps
                // between the n segments.
                float min = Mathf.Max(MobileTouch, UxSettingsParts.SegmentTextMin(s.Options, 14) + 14f) * n + 4f * (n - 1);
                if (least) return min;
                float ideal = Mathf.Min(UxSettingsParts.WidestOption(s.Options, 15) + 24f, UxDhudWing) * n + 4f * (n - 1);
                return Mathf.Max(min, Mathf.Min(ideal, Mathf.Max(inner * 0.62f, min), room));
            }
            case UxSetCtl.Stepper: {
                float min = 72f + UxSettingsParts.WidestOption(s.Options, 15) + 16f;
                if (!least) return Mathf.Max(min, Mathf.Min(252f, inner * 0.5f, room));
                return min;
            }
            case UxSetCtl.Button: {
                float min = Mathf.Max(110f, Mathf.Ceil(UxVipDeskParts.DisplayWidth(s.Label, 1.75f) + 32f));
                if (!least) return Mathf.Min(min, Mathf.Max(110f, inner * 0.6f));
                return min;
            }
            case UxSetCtl.Stats: {
                float w = Mathf.Max(UxFont.Width(UxSetXpText, 18, true), UxFont.Width(UxSetMythicText, 18, true));
                w = Mathf.Max(w, Mathf.Max(UxFont.Width(Loc.T("XP"), 14, false), UxFont.Width(Loc.T("MYTHIC"), 14, false)));
                // Two equal boxes, each wide enough for the wider value or caption and at least
                // UxSdBar, plus an 8-unit gap.
                return Mathf.Max(UxSdBar, Mathf.Ceil(w) + 20f) * 2f + 8f;
            }
            case UxSetCtl.Field:
                if (!least) return Mathf.Clamp(Mathf.Min(inner * 0.42f, room), 180f, 300f);
                return 180f;
            default:
                return 0f;
        }
    }

    /// <summary>
    /// Lays out a card's icon, title, optional tag and descriptions as a block centred vertically
    /// in r, choosing font sizes and line counts from the available height.
    /// </summary>
    void UxSdCardText(Rect r, ref UxSetSpec s) {
        float room = r.height - 6f;
        string desc = s.Desc != null ? Loc.T(s.Desc) : null;
        string desc2 = s.Desc2 != null ? Loc.T(s.Desc2) : null;
        float x = r.x;
        float iconPx = UxDesk3Parts.Texel(3f, 2f);
        Vector2 iconSize = Vector2.zero;
        if (s.Icon != null) {
            iconSize = UxSettingsParts.PixelsSize(s.Icon, iconPx);
            x += iconSize.x + 10f;
        }
        float width = Mathf.Max(0f, r.xMax - x);
        bool showDesc2 = desc2 != null && room >= 55f;
        // desc2 appears only when at least 55 units are free. Then desc gets 2 lines if desc2 is
        // hidden, 1 line if room reaches UxPauseSessionTile, and otherwise none.
        int descLines = desc == null ? 0 : !showDesc2 && room >= 55f ? 2 : room >= UxPauseSessionTile ? 1 : 0;
        UxSettingsParts.Wrapped body = descLines > 0 ? UxSettingsParts.Wrap(desc, width, 14, false, descLines) : null;
        int bodySize = 14;
        // Descriptions that get cut, or that wrap to more than one line, switch to size 13;
        // multi-line text also uses UxDeskReadPx line spacing.
        if (body != null && body.Cut) {
            body = UxSettingsParts.Wrap(desc, width, 13, false, descLines);
            bodySize = 13;
        }
        float lineH = 17f;
        if (body != null && body.Lines.Length > 1) {
            body = UxSettingsParts.Wrap(desc, width, 13, false, descLines);
            bodySize = 13;
            lineH = UxDeskReadPx;
        }
        UxSettingsParts.Wrapped title = null;
        int titleSize = 17;
        // A bare title in a tall enough card may wrap to two lines, trying sizes 17 down to 13
        // until nothing is cut. If every size cuts, the loop ends at 12 and the Max restores 13 to
        // match the last wrap.
        if (desc == null && desc2 == null && s.Tag == null && room >= 42f) {
            string text = Loc.T(s.Title) ?? "";
            for (titleSize = 17; titleSize >= 13; titleSize--) {
                title = UxSettingsParts.Wrap(text, width, titleSize, true, 2);
                if (!title.Cut) break;
            }
            titleSize = Mathf.Max(13, titleSize);
            // A title that fits on one line falls back to the single-line path, which can also
            // show a tag.
            if (title.Lines.Length < 2) title = null;
        }
        float titleH = title != null ? 40f : 21f;
        // The block height is the title height, plus the body lines, plus 17 when desc2 is shown;
        // halving it centres the block on r.
        float top = Mathf.Round(r.center.y - (titleH + (body != null ? body.Lines.Length * lineH : 0f) + (showDesc2 ? 17f : 0f)) / 2f);
        if (s.Icon != null) UxSettingsParts.Pixels(r.x, Mathf.Round(top + (21f - iconSize.y) / 2f), s.Icon, iconPx);
        if (title != null) {
            UxSettingsParts.Lines(new Rect(x, 0f, width, 0f), top, title.Lines, titleSize, s.TitleInk, TextAnchor.MiddleLeft, true, 19f);
        } else {
            // Tag kind 2 or higher draws a pill, kind 1 draws plain text, and anything else has no
            // tag. The tag is shown only if the title keeps at least 80 units.
            float tagW = s.TagKind >= 2 ? UxDesk3Parts.PillWidth(s.Tag) : s.TagKind == 1 ? Mathf.Ceil(UxFont.Width(Loc.T(s.Tag), 15, true)) + 2f : 0f;
            bool showTag = tagW > 0f && width - tagW - 10f >= 80f;
            float titleW = showTag ? width - tagW - 10f : width;
            int drawnSize = UxFont.Text(new Rect(x, top, titleW, 21f), s.Title, 17, s.TitleInk, TextAnchor.MiddleLeft, true, 13);
            if (showTag) {
                // The tag sits 10 units after the title's actual drawn width, measured at the size
                // UxFont.Text returned after any shrinking.
                float tagX = x + Mathf.Min(titleW, Mathf.Ceil(UxFont.Width(Loc.T(s.Title) ?? "", drawnSize, true))) + 10f;
                if (s.TagKind == 1) {
                    UxFont.Text(new Rect(tagX, top, tagW, 21f), s.Tag, 15, s.TagInk, TextAnchor.MiddleLeft, true, 13);
                } else {
                    // Without reduced motion, the pill spends the last 0.4 s of each 1.1 s cycle
                    // in its alternate state.
                    bool blink = !UxMotion.Reduced && !PauseReducedMotion && Mathf.Repeat(Time.unscaledTime, 1.1f) >= 0.7f;
                    UxDesk3Parts.Pill(new Rect(tagX, top, tagW, 21f), s.Tag, s.TagKind == 2, !blink);
                }
            }
        }
        float y = top + titleH;
        if (body != null) {
            UxSettingsParts.Lines(new Rect(x, 0f, width, 0f), y, body.Lines, bodySize, s.DescInk, TextAnchor.MiddleLeft, false, lineH);
            y += body.Lines.Length * lineH;
        }
        if (showDesc2) {
            UxSettingsParts.Wrapped second = UxSettingsParts.Wrap(desc2, width, 13, false, 1);
            UxSettingsParts.Lines(new Rect(x, 0f, width, 0f), y, second.Lines, 13, s.Desc2Ink, TextAnchor.MiddleLeft, false, 17f);
        }
    }
}
}
