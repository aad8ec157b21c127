/*
 * Draws the pause menu as an immediate-mode GUI panel that slides in from the left, and turns
 * mouse clicks, touch taps, the wheel, drags and keys on it into PauseQueue calls with a row
 * index; the close button and a click outside the panel both queue 0. DrawPauseContent lays
 * everything out anew on each GUI event and stores the row rectangles in pauseRows and
 * pauseVisibleRows. The scroll, pointer-release and key handlers then read those rectangles back.
 * Fields such as pauseScroll, pauseFocus and pauseDragging are shared state. The one-shot clicked
 * flag is cleared once a target takes it, so one click fires at most one action.
 */
using System.Globalization;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud
    {
        /// <summary>
        /// Runs on every GUI event, not only Repaint, so layout and hit tests stay current for
        /// input events. Visual-only drawing is guarded by Repaint checks.
        /// </summary>
        private void DrawPauseContent(Player p)
        {
            // Built lazily here because GUI.skin is only usable inside the GUI pass. PauseFit and
            // PauseText write to this style, so they must not run before it exists.
            if (pauseStyle == null)
                pauseStyle = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold, wordWrap = false,
                    richText = false, clipping = TextClipping.Clip
                };
            // enter is an ease-out cubic of pausePhase: at phase 0.5 it is 1 - 0.5³ = 0.875, so
            // the slide is mostly done while screenFade, a smoothstep, is still at 0.5.
            float enter = 1 - Mathf.Pow(1 - pausePhase, 3f), screenFade = Mathf.SmoothStep(0, 1, pausePhase);
            // The flags are read in a fixed priority order in the ternaries below: landscapeMobile
            // first, then compact, then short2, then narrow.
            bool landscapeMobile = TouchControls.Active && VW > VH && VH <= 620f, short2 = VH < 560, compact = VH < 330,
                narrow = VW < 370, guest = !Online.SignedIn;
            float margin = VW < 700 ? 8 : 12, pad = narrow ? 17 : 22;
            // Landscape touch gets 40% of the width clamped to 280..320. Other layouts get 408,
            // capped to fit inside the margins: at VW 360 the margin is 8 and w becomes min(408,
            // 344) = 344.
            float w = Mathf.Min(landscapeMobile ? Mathf.Clamp(VW * .40f, 280, 320) : 408, VW - 2 * margin), h = VH - 2 * margin;
            // At enter 0 the panel sits w + 20 pixels left of the margin, fully off screen. With
            // reduced motion it is placed at the margin at once.
            float xx = margin - (PauseReducedMotion ? 0 : (1 - enter) * (w + 20));
            pauseRect = new UnityEngine.Rect(xx, margin, w, h);
            Block(new UnityEngine.Rect(0, 0, VW, VH));
            // The QA pointer is given in screen pixels and is mapped into panel space by removing
            // the safe-area origin and dividing by pauseScale, the same space the hit tests below
            // use.
            if (ArtAssets.ValidationMode && PauseQaPointerPixels.HasValue)
                mouse = (PauseQaPointerPixels.Value - pauseSafe.position) / pauseScale;
            // A pending click is dropped while the menu is not interactive, so it cannot fire a
            // row or the close button later in this pass.
            var interactive = PauseMenuInteractive; if (!interactive) clicked = false;
            // Each band is 70 pixels wider than the last, so the area next to the panel is covered
            // by all six bands (alpha up to 0.15 at full fade) and the shade steps down towards
            // the right.
            for (int i = 0; i < 6; i++)
                Rect(new UnityEngine.Rect(0, 0, Mathf.Min(VW, w + 48 + i * 70), VH), new Color(.015f, .02f, .04f, .025f * screenFade));
            PauseMenuArt.Frame(pauseRect, screenFade);
            float x = pauseRect.x + pad, innerW = w - 2 * pad;
            var head = new UnityEngine.Rect(x, pauseRect.y + (compact ? 7 : 19), innerW - 54, 32);
            if (Event.current.type == EventType.Repaint)
                PixelFont.Draw(head.x, head.y + 5, "DRARIRA", narrow ? 3.05f : 3.55f, WithPauseAlpha(PauseIvory, screenFade));
            var close = new UnityEngine.Rect(pauseRect.xMax - pad - 32, pauseRect.y + (compact ? 6 : 17), 32, 32);
            PauseMenuArt.Card(close, screenFade); PauseMenuArt.Icon(InsetPause(close, 8), "close", WithPauseAlpha(PauseIvory, screenFade));
            // The hit area is 44×44, 6 pixels larger on each side than the drawn 32×32 button,
            // which makes it easier to press on touch.
            var closeTouch = new UnityEngine.Rect(close.x - 6, close.y - 6, 44, 44);
            if (interactive && closeTouch.Contains(mouse) && clicked && clickButton == 0) { clicked = false; PauseQueue(0); }
            float top = pauseRect.y + (landscapeMobile ? 52 : compact ? 45 : short2 ? 59 : 70);
            // The hero card is much taller only in roomy layouts: 198 normally, 177 when narrow,
            // and 64 to 92 in short or landscape layouts.
            float heroH = landscapeMobile ? (compact ? 64 : 76) : compact ? 76 : short2 ? 92 : narrow ? 177 : 198;
            pauseHeroRect = new UnityEngine.Rect(x, top, innerW, heroH);
            PauseMenuArt.Card(pauseHeroRect, screenFade);
            float portrait = landscapeMobile ? 44 : compact ? 54 : short2 ? 56 : narrow ? 70 : VW < 700 ? 84 : 96;
            pausePortraitRect = new UnityEngine.Rect(x + 14, top + (landscapeMobile ? 10 : compact ? 10 : 14), portrait, portrait);
            PauseMenuArt.Card(pausePortraitRect, screenFade);
            Frame(pausePortraitRect, WithPauseAlpha(Art.Hex("82c5a5"), screenFade), 2);
            // Unity's object bool check also treats a destroyed portrait component as absent.
            if (heroPortrait)
            {
                heroPortrait.ReducedMotion = PauseReducedMotion;
                // The portrait is requested at the physical pixel size of its rect, so the preview
                // texture matches the screen resolution rather than panel units.
                var previewTexture = heroPortrait.Request(p, PausePhysical(pausePortraitRect));
                if (previewTexture && Event.current.type == EventType.Repaint)
                {
                    // GUI.color is saved and restored so the fade tint does not leak into later
                    // draws.
                    var oldPortraitColor = GUI.color; GUI.color = WithPauseAlpha(Color.white, screenFade);
                    GUI.DrawTexture(InsetPause(pausePortraitRect, 3), previewTexture, ScaleMode.ScaleToFit, true);
                    GUI.color = oldPortraitColor;
                }
            }
            float tx = pausePortraitRect.xMax + 14, tw = pauseHeroRect.xMax - tx - 14;
            // ?? only replaces a null displayName with the kit title; an empty name is shown as
            // empty.
            PauseText(new UnityEngine.Rect(tx, top + (landscapeMobile ? 6 : compact ? 8 : 15), tw, landscapeMobile ? 24 : compact ? 24 : 31),
                p.displayName ?? p.kit.Title, landscapeMobile ? 18 : compact ? 18 : short2 ? 21 : 28, WithPauseAlpha(PauseIvory, screenFade),
                TextAnchor.MiddleLeft, true);
            PauseText(new UnityEngine.Rect(tx, top + (landscapeMobile ? 30 : compact ? 33 : short2 ? 43 : 49), tw, landscapeMobile ? 18 : compact ? 18 : 23),
                "LV " + p.level + "  ·  " + Loc.Upper(p.kit.Title), landscapeMobile ? 13 : narrow ? 13 : 16, WithPauseAlpha(PauseGreen, screenFade),
                TextAnchor.MiddleLeft);
            // In the full layout the XP bar sits portrait + 4 below the hero top, which lines it
            // up under the portrait's bottom edge.
            var xpFrame = new UnityEngine.Rect(tx, top + (landscapeMobile ? 54 : compact ? 58 : short2 ? 73 : portrait + 4), tw, short2 ? 7 : 10);
            Rect(xpFrame, WithPauseAlpha(Art.Hex("080d1c"), screenFade)); Frame(xpFrame, WithPauseAlpha(Art.Hex("a595ba"), screenFade));
            // The fill width is (frame width - 4) × clamp01(xp / XpToNext). For example, a
            // 200-wide frame with xp 30 of 120 gives 196 × 0.25 = 49. Max(1, …) keeps a zero
            // XpToNext from dividing by zero.
            Rect(new UnityEngine.Rect(xpFrame.x + 2, xpFrame.y + 2, Mathf.Max(0, xpFrame.width - 4) * Mathf.Clamp01(p.xp / (float)Mathf.Max(1, p.XpToNext)), Mathf.Max(1, xpFrame.height - 4)),
                WithPauseAlpha(PauseViolet, screenFade));
            float boardY = short2 ? top + 78 : pausePortraitRect.yMax + 12;
            // N0 uses culture group separators: 12345 shows as "12.345" in pt-BR and "12,345" in
            // en-US.
            var goldStr = p.inv.gold.ToString("N0", Loc.Pt ? CultureInfo.GetCultureInfo("pt-BR") : CultureInfo.GetCultureInfo("en-US"));
            // Short screens drop the gold and location lines because the hero card is too low to
            // hold them.
            if (!short2)
            {
                PauseMenuArt.Crystal(new UnityEngine.Rect(x + 15, boardY + 5, 10, 13), WithPauseAlpha(Art.Hex("e5bd71"), screenFade));
                PauseText(new UnityEngine.Rect(x + 34, boardY, innerW - 50, 23), Loc.T("Gold") + "  " + goldStr, 16, WithPauseAlpha(Art.Hex("ebce89"), screenFade),
                    TextAnchor.MiddleLeft);
                PauseMenuArt.Icon(new UnityEngine.Rect(x + 15, boardY + 30, 14, 16), "pin", WithPauseAlpha(PauseMuted, screenFade));
                PauseText(new UnityEngine.Rect(x + 35, boardY + 23, innerW - 52, 17), World.MapName, 14, WithPauseAlpha(PauseIvory, screenFade),
                    TextAnchor.MiddleLeft);
                PauseText(new UnityEngine.Rect(x + 35, boardY + 41, innerW - 52, 15), World.ZoneName(p.Pos), 12, WithPauseAlpha(PauseMuted, screenFade),
                    TextAnchor.MiddleLeft);
            }
            // The zone line is red or green by safety and sits 19 pixels above the hero card's
            // bottom edge.
            bool safe = World.InSafeZone(p.Pos); var zoneColor = safe ? PauseGreen : PauseCoral;
            float zoneY = short2 ? top + 76 : pauseHeroRect.yMax - 19;
            if (!short2)
            {
                PauseMenuArt.Icon(new UnityEngine.Rect(x + 15, zoneY + 2, 13, 15), "shield", WithPauseAlpha(zoneColor, screenFade));
                PauseText(new UnityEngine.Rect(x + 35, zoneY, innerW - 50, 20), safe ? "Safe zone" : "In the wilds - the world does not pause",
                    11, WithPauseAlpha(zoneColor, screenFade), TextAnchor.MiddleLeft);
            }
            float footerH = compact ? 40 : short2 ? 46 : 53;
            pauseFooter = new UnityEngine.Rect(x, pauseRect.yMax - 17 - footerH, innerW, footerH);
            float viewTop = pauseHeroRect.yMax + (landscapeMobile ? 10 : compact ? 10 : 17);
            // The viewport keeps at least 44 pixels of height even when the footer would overlap
            // it, so one row stays reachable.
            pauseViewport = new UnityEngine.Rect(x, viewTop, innerW, Mathf.Max(44, pauseFooter.y - viewTop - 12));
            // Touch and narrow layouts use fixed 44-pixel rows. Otherwise the viewport height,
            // minus gaps and the extra 7-pixel gap, is split across the rows and clamped to
            // 40..51. With 12 labels and a 660-high viewport this gives (660 - 66 - 7) / 12 ≈
            // 48.9.
            float fitted = (narrow || VW < 700 || TouchControls.Active)
                ? 44f : Mathf.Clamp((pauseViewport.height - (PauseLabels.Length - 1) * 6 - 7) / PauseLabels.Length, 40, 51);
            float gap = 6f;
            // The trailing + 7 matches the extra offset given to rows from index 7 on in the loop,
            // so the last row can scroll fully into view.
            float content = PauseLabels.Length * fitted + (PauseLabels.Length - 1) * gap + 7;
            pauseScrollMax = Mathf.Max(0, content - pauseViewport.height);
            // The stored scroll is re-clamped each pass, so a viewport that grew or content that
            // shrank cannot leave it past the end.
            pauseScroll.y = Mathf.Clamp(pauseScroll.y, 0, pauseScrollMax);
            HandlePauseScroll(interactive);
            // Reset each pass; the row loop sets it to the row under the pointer, if any.
            pauseHover = -1;
            // Inside the group, rows are drawn relative to the viewport and clipped to it. The
            // finally block keeps BeginGroup and EndGroup balanced if drawing throws. Hit tests
            // use the absolute actual and visible rects, because mouse is in panel space.
            GUI.BeginGroup(pauseViewport);
            try
            {
                for (int i = 0; i < PauseLabels.Length; i++)
                {
                    // Rows from index 7 on are pushed down by 7 extra pixels, which visually
                    // splits the list into two groups.
                    float ry = i * (fitted + gap) + (i >= 7 ? 7 : 0) - pauseScroll.y;
                    // Rows narrow by 9 pixels only when a scrollbar is shown, leaving room for the
                    // 3-pixel track at the right edge.
                    var r = new UnityEngine.Rect(0, ry, innerW - (pauseScrollMax > 0 ? 9 : 0), fitted);
                    var actual = new UnityEngine.Rect(pauseViewport.x + r.x, pauseViewport.y + r.y, r.width, r.height);
                    pauseRows[i] = actual;
                    // A visible height of 0 means the row is scrolled fully out. Such rows are
                    // neither drawn nor hoverable, but their rects and texts are still recorded.
                    var visible = PauseIntersection(actual, pauseViewport); pauseVisibleRows[i] = visible;
                    bool visibleAndActive = visible.height > 0; bool hover = interactive && visibleAndActive && visible.Contains(mouse);
                    if (hover) pauseHover = i;
                    if (Event.current.type == EventType.Repaint)
                        pauseHoverValues[i] = Mathf.MoveTowards(pauseHoverValues[i], hover ? 1 : 0, Time.unscaledDeltaTime / .13f);
                    // When the menu was freshly requested and motion is allowed, each row starts
                    // 0.013 seconds after the previous one and fades in over 0.12 seconds: row 5
                    // starts at 0.065 seconds after pauseBorn and is fully shown at 0.185 seconds.
                    float entry = screenFade * (PauseReducedMotion || !pauseWasRequested ? 1 : Mathf.Clamp01((Time.unscaledTime - pauseBorn - i * .013f) / .12f));
                    bool pressed = hover && (ArtAssets.ValidationMode ? PauseQaPressed : GameInput.LMB);
                    if (visibleAndActive)
                        PauseMenuArt.Row(r, i == 0, i == 10 && !guest, pauseHoverValues[i], pressed ? 1 : 0, entry);
                    // Guests get different labels on rows 7 and 10, and row 10 also changes its
                    // style and colour below.
                    string raw = i == 7 && guest ? "CHANGE CLASS" : i == 10 && guest ? "CREATE ACCOUNT" : PauseLabels[i];
                    if (i == 2 && PendingTalents(p) > 0) raw += "  +" + PendingTalents(p);
                    if (i == 5) raw += "  " + Feats.Count(p) + "/" + Feats.All.Length;
                    pauseTexts[i] = Loc.Upper(Loc.T(raw));
                    var color = i == 0 ? Art.Hex("1c2034") : i == 10 ? guest ? PauseGreen : PauseCoral : Color.white;
                    if (visibleAndActive)
                    {
                        if (i == 8) SocialArt01.Icon(new UnityEngine.Rect(r.x + 11, r.y + (fitted - 30) / 2, 30, 30), "social", WithPauseAlpha(color, entry));
                        else PauseMenuArt.Icon(new UnityEngine.Rect(r.x + 13, r.y + (fitted - 24) / 2, 24, 24), PauseIcons[i], WithPauseAlpha(color, entry));
                    }
                    // Rows past the end of PauseKeys get no key label and so no keycap.
                    string key = i < PauseKeys.Length ? Keybinds.Label(PauseKeys[i]) : "";
                    bool keyCap = !TouchControls.Active && key.Length > 0;
                    // The cap width is 8 pixels per character plus 14, clamped to 27..70. A
                    // one-letter key gives 22, which becomes 27; a five-letter key gives 54.
                    float capW = keyCap ? Mathf.Max(27, Mathf.Min(70, key.Length * 8 + 14)) : 0;
                    // The text column starts after the 49-pixel icon area and gives way to the
                    // keycap, so PauseFit shrinks long labels instead of letting them run under
                    // the cap.
                    var column = new UnityEngine.Rect(r.x + 49, r.y + 2, r.width - 61 - (keyCap ? capW + 10 : 0), fitted - 4);
                    pauseTextRects[i] = new UnityEngine.Rect(pauseViewport.x + column.x, pauseViewport.y + column.y, column.width, column.height);
                    int size = PauseFit(pauseTexts[i], Mathf.RoundToInt(narrow ? 18 : 21), column.width);
                    // The fitted size is also recorded in physical pixels by multiplying by
                    // pauseScale.
                    pauseFontPixels[i] = size * pauseScale;
                    if (visibleAndActive)
                        PauseText(column, pauseTexts[i], size, WithPauseAlpha(color, entry), TextAnchor.MiddleLeft, true);
                    if (keyCap && visibleAndActive)
                    {
                        var capRect = new UnityEngine.Rect(r.xMax - capW - 10, r.y + (fitted - 25) / 2, capW, 25);
                        PauseMenuArt.Card(capRect, entry); Frame(capRect, WithPauseAlpha(PauseViolet * .65f, entry));
                        PauseText(capRect, key, 11, WithPauseAlpha(PauseViolet, entry), TextAnchor.MiddleCenter, true);
                    }
                    // Direct clicks on rows apply only without touch controls. On touch, a row
                    // fires through HandlePausePointerRelease, so a scroll drag does not trigger
                    // it.
                    if (hover && clicked && clickButton == 0 && !TouchControls.Active) { clicked = false; PauseQueue(i); }
                    // The focus frame appears only after keyboard navigation has set a nonzero
                    // keyboardControl, so mouse users do not see a stray outline.
                    if (interactive && !TouchControls.Active && pauseFocus == i && GUIUtility.keyboardControl != 0 && visibleAndActive)
                        Frame(InsetPause(r, 2), WithPauseAlpha(PauseViolet, entry));
                }
            }
            finally { GUI.EndGroup(); }
            if (pauseScrollMax > 0)
            {
                var track = new UnityEngine.Rect(pauseViewport.xMax - 4, pauseViewport.y, 3, pauseViewport.height);
                Rect(track, WithPauseAlpha(Art.Hex("26243d"), screenFade));
                // The thumb length is viewport² / content, with a minimum of 25: a 300 viewport
                // over 500 of content gives 180. Its offset moves along the free track in
                // proportion to scroll / max.
                float thumb = Mathf.Max(25, pauseViewport.height * pauseViewport.height / content);
                Rect(new UnityEngine.Rect(track.x, track.y + (track.height - thumb) * pauseScroll.y / pauseScrollMax, 3, thumb),
                    WithPauseAlpha(Art.Hex("ad93cd"), screenFade));
            }
            DrawPauseFooter(p, guest, screenFade, interactive);
            // The session card and social buttons appear only when there is room to the right: a
            // 24 gap, the 290-wide card, and some margin.
            if (!TouchControls.Active && VW >= w + 345 && VH > 580)
            {
                var intel = new UnityEngine.Rect(pauseRect.xMax + 24, top, 290, 294);
                DrawSessionCard(intel, screenFade);
                DrawPauseSocial(new UnityEngine.Rect(intel.x, intel.yMax + 10, 96, 44), screenFade, interactive);
            }
            // Runs after the row loop so pauseVisibleRows and pauseRows hold this pass's layout.
            HandlePausePointerRelease(interactive);
            HandlePauseGuiKeys(interactive);
            // An unconsumed click outside the panel acts like the close button.
            if (interactive && clicked && clickButton == 0 && !pauseRect.Contains(mouse))
            { clicked = false; PauseQueue(0); }
            // A click inside the panel that nothing took is swallowed here so it does not pass
            // through to whatever is under the menu.
            if (clicked && clickButton == 0 && pauseRect.Contains(mouse)) clicked = false;
        }

        /// <summary>
        /// Each wheel unit scrolls 24 panel pixels. On touch, a press in the viewport starts a
        /// drag, and scrolling begins only after the finger moves more than 7 pixels vertically.
        /// Dragging up increases the scroll: scroll = start scroll + (start y - current y).
        /// </summary>
        private void HandlePauseScroll(bool input)
        {
            if (!input) return;
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && pauseViewport.Contains(mouse))
            { pauseScroll.y = Mathf.Clamp(pauseScroll.y + e.delta.y * 24, 0, pauseScrollMax); e.Use(); }
            if (TouchControls.Active && e.type == EventType.MouseDown && e.button == 0 && pauseViewport.Contains(mouse))
            { pauseDragging = true; pauseDragMoved = false; pauseDragStart = mouse; pauseDragStartY = mouse.y; pauseDragStartScroll = pauseScroll.y; clicked = false; }
            if (pauseDragging && e.type == EventType.MouseDrag)
            {
                // |= latches the flag, so a drag that moved and came back is still not treated as
                // a tap.
                pauseDragMoved |= Mathf.Abs(mouse.y - pauseDragStartY) > 7;
                if (pauseDragMoved) pauseScroll.y = Mathf.Clamp(pauseDragStartScroll + pauseDragStartY - mouse.y, 0, pauseScrollMax);
                clicked = false;
            }
        }

        /// <summary>
        /// Only handles the end of a touch drag. A tap that never passed the move threshold fires a
        /// row, but only if both the press point and the release point lie in that same visible
        /// row.
        /// </summary>
        private void HandlePausePointerRelease(bool input)
        {
            if (!pauseDragging || Event.current.type != EventType.MouseUp) return;
            if (input && !pauseDragMoved)
                for (int i = 0; i < PauseLabels.Length; i++)
                    if (pauseVisibleRows[i].Contains(mouse) && pauseVisibleRows[i].Contains(pauseDragStart)) { PauseQueue(i); break; }
            pauseDragging = false; clicked = false;
        }

        /// <summary>
        /// Tab and Down move forward; Shift+Tab and Up move back by adding Length - 1 modulo
        /// Length, which wraps: with 12 rows, Up from row 0 goes to row 11. The scroll then shifts
        /// just enough to bring the focused row's last drawn rect into the viewport.
        /// </summary>
        private void HandlePauseGuiKeys(bool input)
        {
            var e = Event.current;
            if (!input || e.type != EventType.KeyDown) return;
            if (e.keyCode == KeyCode.Tab || e.keyCode == KeyCode.DownArrow || e.keyCode == KeyCode.UpArrow)
            {
                pauseFocus = (pauseFocus + (e.shift || e.keyCode == KeyCode.UpArrow ? PauseLabels.Length - 1 : 1)) % PauseLabels.Length;
                var r = pauseRows[pauseFocus];
                if (r.y < pauseViewport.y) pauseScroll.y -= pauseViewport.y - r.y;
                if (r.yMax > pauseViewport.yMax) pauseScroll.y += r.yMax - pauseViewport.yMax;
                pauseScroll.y = Mathf.Clamp(pauseScroll.y, 0, pauseScrollMax);
                // A fresh control id gives keyboardControl a nonzero value, which turns on the
                // focus frame drawn in the row loop.
                GUIUtility.keyboardControl = GUIUtility.GetControlID(FocusType.Keyboard); e.Use();
            }
            else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.Space)
            { PauseQueue(pauseFocus); e.Use(); }
        }

        /// <summary>
        /// Compact here means a footer under 50 pixels, so the short2 height of 46 counts as
        /// compact as well as the compact height of 40.
        /// </summary>
        private void DrawPauseFooter(Player p, bool guest, float alpha, bool input)
        {
            PauseMenuArt.Divider(new UnityEngine.Rect(pauseFooter.x, pauseFooter.y, pauseFooter.width, 1),
                WithPauseAlpha(Art.Hex("b3a68c"), alpha));
            bool compact = pauseFooter.height < 50;
            var state = Online.SyncState;
            // Guest status takes priority over any sync state; every other state maps to a fixed
            // label.
            string syncLabel = guest ? "Guest account" : state == Online.ProgressSyncState.Attention
                ? "Connection needs attention."
                : state == Online.ProgressSyncState.Reconnecting
                ? "Reconnecting..."
                : state == Online.ProgressSyncState.Syncing ? "Syncing..." : "Connected";
            // A second line is shown only while a signed-in player is reconnecting; otherwise it
            // is empty.
            string detail = !guest && state == Online.ProgressSyncState.Reconnecting ? "Retrying automatically." : "";
            var syncColor = guest ? Art.Hex("e7bd87") : state == Online.ProgressSyncState.Attention ? PauseCoral
                : state == Online.ProgressSyncState.Connected ? PauseGreen : PauseMuted;
            PauseMenuArt.Icon(new UnityEngine.Rect(pauseFooter.x + 1, pauseFooter.y + (compact ? 10 : 18), 23, 23), "cloud", WithPauseAlpha(syncColor, alpha));
            float footerTextX = pauseFooter.width - 33;
            PauseText(new UnityEngine.Rect(pauseFooter.x + 31, pauseFooter.y + (compact ? 4 : 12), footerTextX, compact ? 17 : 20),
                syncLabel, 12, WithPauseAlpha(syncColor, alpha), TextAnchor.MiddleLeft);
            PauseText(new UnityEngine.Rect(pauseFooter.x + 31, pauseFooter.y + (compact ? 23 : 31), footerTextX, compact ? 14 : 16),
                detail, 10, WithPauseAlpha(PauseMuted, alpha), TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Draws two 44-pixel buttons 48 pixels apart, each holding an 8×8 glyph drawn as 2-pixel
        /// cells. The glyph is 16 pixels wide and offset by 14, so it is centred (14 + 16 + 14 =
        /// 44).
        /// </summary>
        private void DrawPauseSocial(UnityEngine.Rect area, float alpha, bool input)
        {
            string[] links = { "https://x.example/drarira", "https://photos.example/drarira" };
            for (int i = 0; i < 2; i++)
            {
                var r = new UnityEngine.Rect(area.x + i * 48, area.y, 44, 44);
                bool hover = input && r.Contains(mouse);
                PauseMenuArt.Card(r, hover ? alpha : alpha * .65f);
                var color = WithPauseAlpha(i == 0 ? PauseIvory : Art.Hex("dfadcb"), alpha);
                var glyph = socialIcons[i];
                for (int ry = 0; ry < 8; ry++)
                    for (int rx = 0; rx < 8; rx++)
                        if (glyph[ry][rx] == '#')
                            Rect(new UnityEngine.Rect(r.x + 14 + rx * 2, r.y + 14 + ry * 2, 2, 2), color);
                // In validation mode the click is still used up, but no link is opened.
                if (hover && clicked && clickButton == 0) { clicked = false; if (!ArtAssets.ValidationMode) Online.OpenLink(links[i]); }
            }
        }

        /// <summary>
        /// Steps the size down one point at a time from preferred until the text fits or 11 is
        /// reached, so the result can still overflow at 11. A null text is measured as empty. The
        /// width floor of 1 keeps a zero or negative width from forcing every string to the
        /// minimum. The fitted size is also left set on pauseStyle.
        /// </summary>
        private int PauseFit(string text, int preferred, float width)
        {
            pauseStyle.fontSize = preferred;
            while (pauseStyle.fontSize > 11 && pauseStyle.CalcSize(new GUIContent(text ?? "")).x > Mathf.Max(1, width))
                pauseStyle.fontSize--;
            return pauseStyle.fontSize;
        }

        private void PauseText(UnityEngine.Rect r, string text, int size, Color c,
            TextAnchor a = TextAnchor.UpperLeft, bool raw = false)
        {
            // Drawing only on Repaint keeps layout and input events from doing the measuring and
            // label work.
            if (Event.current.type != EventType.Repaint) return;
            // With raw set, the text is used as given, so callers pass raw when they have already
            // translated or built the string.
            text = SafeText(raw ? text : Loc.T(text));
            pauseStyle.fontSize = PauseFit(text, size, r.width); pauseStyle.alignment = a;
            // GUI.color is forced to white so the style's text colour, which already carries the
            // fade alpha, is the only tint; the old colour is restored afterwards.
            pauseStyle.normal.textColor = c; Color old = GUI.color; GUI.color = Color.white;
            GUI.Label(r, text, pauseStyle); GUI.color = old; }

        /// <summary>
        /// Sizes are clamped at zero: insetting a 32-wide rect by 8 gives 16, and insetting it by
        /// 20 gives 0, never a negative width.
        /// </summary>
        private static UnityEngine.Rect InsetPause(UnityEngine.Rect r, float padding) =>
            new(r.x + padding, r.y + padding, Mathf.Max(0, r.width - 2 * padding), Mathf.Max(0, r.height - 2 * padding));

        /// <summary>
        /// Color is a struct, so this scales a copy's alpha and leaves the caller's colour
        /// unchanged.
        /// </summary>
        private static Color WithPauseAlpha(Color color, float alpha) { color.a *= alpha; return color; }

        /// <summary>
        /// Disjoint rects give zero width or height, though the origin can then lie outside both
        /// rects. Callers test height &gt; 0, not the position.
        /// </summary>
        private static UnityEngine.Rect PauseIntersection(UnityEngine.Rect a, UnityEngine.Rect b)
        {
            float left = Mathf.Max(a.x, b.x), top = Mathf.Max(a.y, b.y);
            return new UnityEngine.Rect(left, top, Mathf.Max(0, Mathf.Min(a.xMax, b.xMax) - left),
                Mathf.Max(0, Mathf.Min(a.yMax, b.yMax) - top));
        }

        // ---------------- TABS / SOCIAL ----------------
        public static void OpenElementals()
        {
            elementalsOpen = true;
        }

        private void TextWrap(Rect r, string s, int size, Color c)
        {
            // Word wrap is switched on only for this call and set back afterwards, so other Text
            // calls keep the shared style's setting.
            bool wrap = style.wordWrap;
            style.wordWrap = true;
            Text(r, s, size, c, TextAnchor.UpperLeft, true);
            style.wordWrap = wrap;
        }

        private void DrawPetIcon(Rect b, PetDef d, bool known, bool shiny)
        {
            // Known pets use their glow colour, or pale gold if shiny; unknown ones get a muted
            // violet, so the whole card reads as a locked silhouette.
            Color accent = known ? (shiny ? Art.Hex("fff0a0") : d.glow) : new Color(0.30f, 0.28f, 0.40f);

            // The black rect extends 2 pixels on each side and acts as a border behind the field.
            Rect(new Rect(b.x - 2, b.y - 2, b.width + 4, b.height + 4), Color.black);
            // dark field tinted with the card's own glow
            Rect(b, new Color(accent.r * 0.16f, accent.g * 0.16f, accent.b * 0.16f, 1f));
            // plinth: a lower band
            Rect(new Rect(b.x, b.yMax - b.height * 0.22f, b.width, b.height * 0.22f),
                new Color(accent.r * 0.28f, accent.g * 0.28f, accent.b * 0.28f, 1f));
            // soft inner glow rings
            for (int i = 0; i < 3; i++)
                Rect(new Rect(b.x + 4 + i * 3, b.y + 4 + i * 3, b.width - 8 - i * 6, b.height - 8 - i * 6),
                    new Color(accent.r, accent.g, accent.b, known ? 0.035f : 0.015f));
            // Unknown pets draw the same model tinted almost black, leaving only the shape visible
            // under the "?".
            CubeeModel.DrawIcon(d.model, new Rect(b.x + 5, b.y + 5, b.width - 10, b.height - 8),
                known ? Color.white : new Color(0.05f, 0.04f, 0.09f, 0.95f));

            if (!known)
                PixelFont.Draw(b.center.x, b.center.y - 6, "?", 3, Art.Hex("8a82a0"), true, true, true);
            else if (shiny && Mathf.Repeat(Time.unscaledTime * 1.3f, 1f) < 0.5f)
            {
                Rect(new Rect(b.xMax - 10, b.y + 5, 2, 6), Color.white);
                Rect(new Rect(b.xMax - 12, b.y + 7, 6, 2), Color.white);
            }
        }

        public static void QaOpenBook(int pick)
        {
            // The pick is clamped into the pets index range before the book opens.
            elementalsOpen = true; petPick = Mathf.Clamp(pick, 0, Pets.Count - 1);
        }

        private void DrawPets(Player p, Rect r)
        {
            // Nothing is drawn here; the flags are changed so the pets tab and feats give way to
            // the elementals view.
            petsTab = false;
            featsOpen = false;
            elementalsOpen = true;
        }

        private void DrawStarRow(float x, float y, int n, float s, bool owned)
        {
            // Filled gold for earned stars, faint ghost for the rest.
            float px = Mathf.Max(1f, Mathf.Floor(s / 5f));
            // Always five stars; the first n are filled only when owned is true. The pixel size is
            // floor(s / 5), at least 1, so s = 12 gives 2-pixel cells, 10-pixel stars and a
            // 14-pixel step from one star to the next.
            for (int i = 0; i < 5; i++)
            {
                float bx = x + i * (px * 5 + px + 2f);
                Color c = owned && i < n ? Art.Hex("ffd34a") : new Color(1f, 1f, 1f, 0.14f);
                for (int ry = 0; ry < StarPix.Length; ry++)
                    for (int rx = 0; rx < 5; rx++)
                        if (StarPix[ry][rx] == '#') Rect(new Rect(bx + rx * px, y + ry * px, px, px), c);
            }
        }
    }
}
