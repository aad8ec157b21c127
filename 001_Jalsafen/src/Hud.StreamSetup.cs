/*
 * Draws two immediate-mode panels of the HUD, the stream setup panel and the world travel menu,
 * each redrawn once per frame by its screen method. Both screens treat a gap of more than one
 * frame since their last draw as a fresh open, then fade and scale through eased open and close
 * progress, and finish closing only once the close animation reaches its end. The stream screen
 * stacks a header, two provider cards, a three-step ladder and a footer line, and stops drawing as
 * soon as a card action hides the panel. The travel screen splits regions into chapter pages of
 * eight, cross-fades tiles when the page changes and shares wkPage and wkSelected with the tile
 * grid and the detail panel.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Jalsafen
{
    // ─── HUD — menus, popups, panels ──────────────────────────
    public partial class Hud : MonoBehaviour
    {
        // The stream setup panel: header, provider cards, the three-step ladder and the footer.
        void UxStScreen(Player p, Vector2 entryMouse)
        {
            bool uxMotion = UxMotion.Reduced || PauseReducedMotion;
            // A frame gap above one means the panel was not drawn last frame, so it is opening
            // afresh: the open timer restarts and any leftover closing flag is cleared.
            if (Time.frameCount - uxStFrame > 1) { uxStOpenedAt = Time.unscaledTime; uxStClosing = false; }
            uxStFrame = Time.frameCount;
            // Open progress runs from 0 to 1 over NpcFadeInTime since opening; with reduced motion
            // it is 1 at once, so the panel appears fully.
            float t0 = uxMotion ? 1f : UxMotion.Progress(uxStOpenedAt, NpcFadeInTime);
            // Close progress runs over 0.14 seconds from uxStCloseAt and stays 0 while the panel
            // is not closing.
            float tClose = uxStClosing ? (uxMotion ? 1f : UxMotion.Progress(uxStCloseAt, 0.14f)) : 0f;
            // The panel is really shut only after the close animation ends; the return skips
            // drawing it on that frame.
            if (uxStClosing && tClose >= 1f) { uxStClosing = false; CloseStreamEntry01(); return; }
            float open = UxMotion.Decelerate(t0), leave = UxMotion.Accelerate(tClose);
            // Fully open and not leaving gives alpha 1; the eased open curve fades the panel in
            // and the eased leave curve fades it out.
            float alpha = open * (1f - leave);
            // Open scales up from 0.98, leave scales back down; reduced motion stays at 1.
            float drift = uxMotion ? 1f : Mathf.Lerp(0.98f, 1f, open) * Mathf.Lerp(1f, 0.98f, leave);
            GUI.enabled = true;
            TouchControls.HoldPanelCloseUntilRelease();
            // The flag passed last is true while the panel is still opening or closing.
            UxPnSurf s = UxPnBegin(UxStDeskW, UxStDeskH, alpha, drift, open < 1f || uxStClosing, entryMouse);
            // Scroll values are zeroed on every frame, so this panel never keeps a scroll offset
            // between frames.
            streamEntryScroll = streamEntryScrollMax = 0f;
            streamEntryDragging = false;
            bool compact = s.Compact;
            bool desk = s.Desk;
            Rect r = s.Content;
            float titleH = compact ? 44f : MobileTouch;
            float pad = compact ? 6 : 8;
            Rect head = UxDraw.Snap(new Rect(r.x, r.y, r.width, titleH));
            Rect body = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(r.x, head.yMax + pad, r.xMax, r.yMax));
            UxDraw.HLine(s.Frame.x, s.Frame.xMax, head.yMax + pad / 2f, UxTokens.Steel);
            float hSize = compact ? 2f : 2.67f;
            float hWord = UxJRightWidth(0f, desk, compact);
            // A fitted title size of zero or less falls back to 1.25.
            float hFit = UxJFitTitle(head, "STREAM DRARIRA", hSize, hWord, !desk, compact);
            hSize = hFit > 0f ? hFit : 1.25f;
            UxJournalParts.Bar bar = UxJournalParts.LayoutBar(head, "STREAM DRARIRA", hSize, hWord, !desk, compact);
            // On desk, the back hit is an empty Rect, so the bar's back affordance gets no
            // interactive state there; desk closes through the X instead.
            UxJournalParts.DrawBar(ref bar, "STREAM DRARIRA", hSize, "DRARIRA", UxJState(desk ? default(Rect) : bar.BackHit, true), compact, s.Frame.y);
            if (desk) {
                if (UxPnCloseX(bar, compact)) { UxStClose(); return; }
            } else if (UxJClick(bar.BackHit)) { UxStClose(); return; }
            // The flag is false for Twitch and true for Kick, the same convention the card's kick
            // parameter uses.
            StreamEntryAccountState01 twitch = StreamEntryAccount01(false);
            StreamEntryAccountState01 kick = StreamEntryAccount01(true);
            float headerH = compact ? 34 : 44;
            float footerH = compact ? 52 : desk ? 84 : 76;
            float viewH = UxPauseSessionTitle;
            Rect titleRow = new Rect(body.x, body.y, body.width, headerH);
            // The body is laid out from the bottom: the view strip sits flush at the bottom, the
            // rect named footer sits above it with a pad, and the card grid fills the space
            // between the title row and that rect.
            Rect view = new Rect(body.x, body.yMax - viewH, body.width, viewH);
            Rect footer = UxDraw.Snap(new Rect(body.x, view.y - pad - footerH, body.width, footerH));
            Rect grid = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(body.x, titleRow.yMax + pad, body.xMax, footer.y - pad));
            UxStHeader(titleRow, compact, desk);
            // Each card gets half the grid minus the pad, floored; for a grid 601 wide with pad 8
            // the half is 296, and the Kick card is aligned to the right edge, so the leftover
            // pixel widens the gap.
            float half = Mathf.Floor((grid.width - pad) / 2f);
            UxStProvider(new Rect(grid.x, grid.y, half, grid.height), twitch, false, compact, desk);
            // A card's action may close the window; stop drawing then.
            if (!StreamEntryVisible) return;
            UxStProvider(UnityEngine.Rect.MinMaxRect(grid.xMax - half, grid.y, grid.xMax, grid.yMax), kick, true, compact, desk);
            if (!StreamEntryVisible) return;
            // The step ladder is drawn into the rect named footer, and the footer text goes into
            // the bottom view strip.
            UxStSteps(footer, compact, desk);
            UxStFooter(view, twitch, kick, desk);
            // A left click outside the desk panel closes it.
            if (desk && clicked && clickButton == 0 && !s.Frame.Contains(mouse) && mouse.x > -9000f)
            { clicked = false; UxStClose(); }
            // Escape closes the panel.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            { Event.current.Use(); UxStClose(); }
        }

        // Header: the intro line, and the live-bonus chips at the right.
        void UxStHeader(Rect r, bool compact, bool desk) {
            int bodySize = compact ? 15 : 17;
            int captionSize = 13;
            float chipH = compact ? 30 : 36;
            float icon = compact ? 20 : 26;
            float chipPad = 10f;
            // The XP and mythic-chance bonuses come from the live config, with defaults.
            string xpChip = Loc.Raw("+" + Mathf.RoundToInt(LiveConfig.F("live.xp", 0.05f, 0f, 0.5f) * 100f) + "% XP");
            string mythicChip = Loc.Raw("+" + Mathf.RoundToInt((LiveConfig.F("live.mythic", 1.10f, 1f, 3f) - 1f) * 100f) + "%");
            string mythicWord = Loc.T("mythic chance") ?? "";
            string liveLabel = compact ? "While live" : "While you are live:";
            // Chip width is left padding, icon, a 6 px gap, the bold number width and right
            // padding; the mythic chip also adds a 6 px gap and the caption word width, and both
            // are rounded up to whole pixels.
            float xpW = Mathf.Ceil(chipPad + icon + 6f + UxFont.Width(xpChip, bodySize, true) + chipPad);
            float mythicW = Mathf.Ceil(chipPad + icon + 6f + UxFont.Width(mythicChip, bodySize, true) + 6f + UxFont.Width(mythicWord, captionSize, false) + chipPad);
            float labelW = Mathf.Ceil(UxFont.Width(Loc.T(liveLabel) ?? "", captionSize, false)) + 2f;
            // Layout runs right to left: the mythic chip sits flush right, the XP chip 8 px to its
            // left and the caption 10 px to the left of that.
            float rx = r.xMax, cy = r.center.y;
            Rect mousChip = UxDraw.Snap(new Rect(rx - mythicW, cy - chipH / 2f, mythicW, chipH));
            Rect xpChipR = UxDraw.Snap(new Rect(mousChip.x - 8f - xpW, cy - chipH / 2f, xpW, chipH));
            Rect labelR = new Rect(xpChipR.x - 10f - labelW, r.y, labelW, r.height);
            // The caption drops away when there is no room for it.
            bool caption = labelR.x > r.x + 40f;
            // chipLeft is the left edge of the leftmost item actually drawn, which bounds the
            // intro line.
            float chipLeft = caption ? labelR.x : xpChipR.x;
            for (int i = 0; i < 2; i++) {
                Rect cb = i == 0 ? xpChipR : mousChip;
                UxVipDeskParts.Chip(cb, false);
                Rect ic = UxDraw.Snap(new Rect(cb.x + chipPad, cb.center.y - icon / 2f, icon, icon));
                if (i == 0) { StreamEntryArt01.XpIcon(ic); }
                else { StreamEntryArt01.MythicIcon(ic); }
                float tx = ic.xMax + 6f;
                // The number width is measured again with 1 px spare so the mythic caption can
                // start 6 px after it.
                float numberW = Mathf.Ceil(UxFont.Width(i == 0 ? xpChip : mythicChip, bodySize, true)) + 1f;
                UxFont.Text(new Rect(tx, cb.y, numberW + 1f, cb.height), i == 0 ? xpChip : mythicChip, bodySize, UxTokens.Gold, TextAnchor.MiddleLeft, true);
                if (i == 1)
                    UxFont.Text(UnityEngine.Rect.MinMaxRect(tx + numberW + 6f, cb.y, cb.xMax - chipPad + 2f, cb.yMax), Loc.Raw(mythicWord), captionSize, UxTokens.Ivory, TextAnchor.MiddleLeft);
            }
            if (caption) UxFont.Text(labelR, liveLabel, captionSize, UxTokens.Muted, TextAnchor.MiddleRight);
            // The intro line runs from the header's left edge to 16 px short of the chips or
            // caption.
            Rect head = UnityEngine.Rect.MinMaxRect(r.x + 2f, r.y, chipLeft - 16f, r.yMax);
            if (head.width >= UxSdTextMin) {   // fit rule: omitted once the band cannot honour it
                UxFont.Text(head, "Connect your channel and play live.", compact ? 14 : 16, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            }
        }

        // One provider card: platform emblem and name, the connection status, the
        // channel or detail line, and the button — 'Connect' until linked, then 'Disconnect'.
        void UxStProvider(Rect r, StreamEntryAccountState01 state, bool kick, bool compact, bool desk) {
            r = UxDraw.Snap(r);
            UxDraw.Card(r, state.Linked, compact ? 1f : 1.25f);
            // Padding and logo size shrink in compact layouts.
            float pad = compact ? 8 : 12, logo = compact ? VipGlyphSize07 : VipGlyphPitch07;
            float nameSize = compact ? 2f : 2.67f;
            bool signed = StreamEntrySignedIn01;
            string name = kick ? "Kick" : "Twitch";
            Rect plate = UxDraw.Snap(new Rect(r.x + pad, r.y + pad, logo, logo));
            StreamEntryArt01.Platform(plate, kick);

            float nameX = plate.xMax + (compact ? 8 : 12);
            float nameW = UxPanelsParts.DisplayWidth(name, nameSize);
            // The name box is clamped so it never passes the card's right padding.
            UxPanelsParts.Display(new Rect(nameX, plate.y, Mathf.Min(nameW + 2f, r.xMax - pad - nameX), plate.height), name, nameSize, UxTokens.Ivory, TextAnchor.MiddleLeft, true);

            string statusText = desk ? StreamEntryStatus01(state) : StreamEntryMobileStatus01(state);
            // A state counts as pending while it is waiting or not yet checked.
            bool pending = state.Waiting || !state.Checked;
            // Signed out shows grey; linked shows success; pending shows gold; otherwise the text
            // is muted but the dot turns to danger, so a checked, unlinked, non-waiting account
            // shows a red dot.
            Color statusText2 = !signed ? UxTokens.Muted : state.Linked ? UxTokens.Success : pending ? UxTokens.Gold : UxTokens.Muted;
            Color statusDot = !signed ? UxTokens.Muted : state.Linked ? UxTokens.Success : pending ? UxTokens.Gold : UxTokens.Danger;
            // The @handle replaces the status only when signed in, linked and the channel is
            // non-empty.
            bool showHandle = signed && state.Linked && !string.IsNullOrEmpty(state.Channel);

            float btnH = 44f;
            // The 44 px button is pinned to the card's bottom padding, and the info area above it
            // stops 6 px short of it.
            Rect connect = UxDraw.Snap(new Rect(r.x + pad, r.yMax - pad - btnH, r.width - pad * 2f, btnH));
            if (compact) {
                // In compact layouts the status shares the name row, starting UxSdSep after the
                // name, and is drawn only if that row is wider than 40 px.
                Rect row = UnityEngine.Rect.MinMaxRect(nameX + nameW + UxSdSep, plate.y, r.xMax - pad, plate.yMax);
                if (row.width > 40f) {
                    // Status sits right after the provider name.
                    float sx = row.x;
                    UxPanelsParts.Dot(new Vector2(sx + 3f, row.center.y), 6f, statusDot);
                    UxFont.Text(UnityEngine.Rect.MinMaxRect(sx + UxSdSep, row.y, row.xMax, row.yMax), showHandle ? Loc.Raw("@" + state.Channel) : statusText, 13, statusText2, TextAnchor.MiddleLeft, true);
                }
            } else {
                // In wider layouts the status sits 8 px below the logo, and the info area fills
                // the space between it and the button.
                float y = plate.yMax + 8f;
                float statusH = 20f;
                Rect status = new Rect(r.x + pad, y, r.width - pad * 2f, statusH);
                UxPanelsParts.Dot(new Vector2(status.x + 4f, status.center.y), 6f, statusDot);
                UxFont.Text(UnityEngine.Rect.MinMaxRect(status.x + 14f, status.y, status.xMax, status.yMax), statusText, 14, statusText2, TextAnchor.MiddleLeft, true);
                y += statusH + 4f;
                Rect info = UnityEngine.Rect.MinMaxRect(r.x + pad, y, r.xMax - pad, connect.y - 6f);
                bool errored = signed && !string.IsNullOrEmpty(state.Error);
                if (desk) {
                    string detail = StreamEntryDetail01(state, kick);
                    // The detail line is drawn only if non-empty and the area is at least 14 px
                    // tall; newlines become spaces, and two lines are allowed once the area
                    // reaches 32 px.
                    if (detail.Length > 0 && info.height >= 14f)
                        UxPanelsParts.Para(info, detail.Replace('\n', ' '), 13, errored ? UxTokens.Danger : UxTokens.Muted, TextAnchor.UpperLeft, info.height >= 32f ? 2 : 1, false);
                } else if (info.height >= 14f) {
                    // On non-desk cards an error takes precedence over the handle; with neither,
                    // the info area stays empty.
                    if (showHandle && !errored)
                        UxFont.Text(new Rect(info.x, info.y, info.width, 16f), Loc.Raw("@" + state.Channel), 13, UxTokens.Muted, TextAnchor.MiddleLeft);
                    else if (errored)
                        UxFont.Text(new Rect(info.x, info.y, info.width, 16f), StreamEntryMobileError01(state), 13, UxTokens.Danger, TextAnchor.MiddleLeft);
                }
            }
            // The first matching case sets the label: signed out, unlinking, linked, ready to
            // start, then the desk or mobile waiting text; for example a signed-in desk card that
            // is checked, not ready, not busy and not checking reads "Unavailable right now" and
            // is disabled.
            string action;
            // state2 keeps the linked flag that the label was built from, so the press acts on the
            // same state the player saw.
            bool enabled = false, state2 = state.Linked;
            if (!signed) {
                action = "Sign in to connect";
                enabled = true;
            } else if (state.Unlinking) {
                action = "Disconnecting...";
            } else if (state.Linked) {
                action = "Disconnect";
                enabled = true;
            } else if (state.StartReady) {
                action = state.Waiting
                    ? (kick ? "Open Kick again" : "Open Twitch again")
                    : (kick ? "Connect Kick" : "Connect Twitch");
                enabled = true;
            } else if (desk) {
                action = !state.Checked || state.Busy || state.Checking || state.Ready
            ? "Preparing connection..."
            : "Unavailable right now";
            } else {
                action = state.Checked && !state.Ready ? "Unavailable" : "Please wait...";
            }
            // One hit rect serves drawing and press both.
            Rect connectR = UxMetrics.Hit(connect);
            UxVipDeskParts.Button(connect, action, UxDraw.Kind.Secondary, UxJState(connectR, enabled), compact ? 1.25f : 1.5f, null);
            if (UxStPress(connectR, enabled)) {
                // A signed-out press goes to saving progress for Player.I instead of a provider
                // action.
                if (!signed) { StreamEntrySaveProgress01(Player.I); return; }
                // The action receives the provider flag and whether the account was linked,
                // choosing between connecting and disconnecting.
                StreamEntryAction01(kick, state2);
            }
        }

        // The three-step ladder: dividers between equal steps, numbered badges with
        // titles, and the body copy.
        void UxStSteps(Rect r, bool compact, bool desk) {
            UxDraw.HLine(r.x, r.xMax, r.y, UxTokens.Steel);
            // Three equal columns share two gaps; a width of 900 with a 16 px gap gives columns of
            // (900 − 32) / 3 ≈ 289.3.
            float colGap = compact ? 12 : 16, colW = (r.width - colGap * 2) / 3f;
            float nodeS = compact ? 22 : 26;
            float captionSize = compact ? 1.5f : 2f;
            float captionY = r.y + (compact ? 6 : 10);
            for (int i = 0; i < 3; i++) {
                Rect col = new Rect(r.x + i * (colW + colGap), captionY, colW, r.yMax - captionY);
                // Each column after the first gets a divider centred in the gap before it, rounded
                // to a whole pixel.
                if (i > 0) UxDraw.VLine(Mathf.Round(col.x - colGap / 2f), captionY, r.yMax - 2f, UxTokens.Steel);
                UxPanelsParts.NumberBadge(new Rect(col.x, col.y, nodeS, nodeS), (i + 1).ToString());
                float titleX = col.x + nodeS + 8f;
                // Titles and bodies are indexed 0 to 2, so each step array needs at least three
                // entries.
                UxPanelsParts.Display(new Rect(titleX, col.y, col.xMax - titleX, nodeS), StreamEntryStepTitles01[i], captionSize, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
                float by = col.y + nodeS + (compact ? 4 : 8);
                // Compact steps show one line of mobile body text; wider ones show an icon under
                // the badge and up to two lines of body starting at the title's x.
                if (compact) {
                    UxFont.Text(new Rect(col.x, by, col.width, 16f), StreamEntryMobileStepBodies01[i], 13, UxTokens.Muted, TextAnchor.MiddleLeft);
                } else {
                    float icon = 22f;
                    // The 22 px icon is centred under the badge, e.g. (26 − 22) / 2 = 2 px in from
                    // the column edge.
                    StreamEntryArt01.StepIcon(UxDraw.Snap(new Rect(col.x + (nodeS - icon) / 2f,
                                                                   by + 2f, icon, icon)), i);
                    UxPanelsParts.Para(UnityEngine.Rect.MinMaxRect(titleX, by, col.xMax, r.yMax), StreamEntryStepBodies01[i], desk ? 14 : 13, UxTokens.Muted, TextAnchor.UpperLeft, 2, false);
                }
            }
        }

        // Footer: a provider's error if there is one, else the sign-in hint.
        void UxStFooter(Rect r, StreamEntryAccountState01 twitch, StreamEntryAccountState01 kick, bool desk) {
            // Desk passes empty error strings, so on desk the footer always shows the hint line.
            string twitchError = desk ? "" : StreamEntryMobileError01(twitch);
            string kickError = desk ? "" : StreamEntryMobileError01(kick);
            if (twitchError.Length > 0 || kickError.Length > 0) {
                // Errors split the strip into two halves with 16 px between them; the Twitch error
                // is on the left and the Kick error right-aligned, and the hint is skipped.
                float half = (r.width - 16f) / 2f;
                if (twitchError.Length > 0) UxFont.Text(new Rect(r.x, r.y, half, r.height), Loc.Raw(Loc.T("Twitch: ") + Loc.T(twitchError)), 13, UxTokens.Danger, TextAnchor.MiddleCenter);
                if (kickError.Length > 0) UxFont.Text(new Rect(r.xMax - half, r.y, half, r.height), Loc.Raw(Loc.T("Kick: ") + Loc.T(kickError)), 13, UxTokens.Danger, TextAnchor.MiddleCenter);
                return;
            }
            // The hint depends on sign-in state and, when signed out, on whether the layout is
            // desk.
            string text = StreamEntrySignedIn01
                ? "The broadcast starts on Twitch or Kick."
                : desk ? "Create a free account to connect your channel." : "A free account is required to connect.";
            UxFont.Text(r, text, 13, UxTokens.Muted, TextAnchor.MiddleCenter);
        }

        // ── Waykeepers Cotta ─────────────────────────────────────────────────
        // World travel menu: region tiles grouped by chapter, beside a detail panel of
        // the selected region.
        static bool UxTravelRouted { get { return UxPnRoute("ux.travel"); } }
        /// <summary>
        /// Sets uxPnTravelDue and returns true, so it can sit inside a boolean expression.
        /// </summary>
        bool UxTravelMark() { uxPnTravelDue = true; return true; }
        void UxTrClose(bool back) {
            // Later close requests are ignored while a close is running, so the timer does not
            // restart and the sound does not play again; back records where the close should lead.
            if (uxTrClosing) return;
            uxTrClosing = true;
            uxTrCloseBack = back;
            uxTrCloseAt = Time.unscaledTime;
            Class03ConsumeInput();
            Sfx.Play("ui", 0.5f, 0.08f);
        }
        void UxTravelScreen(Player p, Vector2 entryMouse) {
            bool uxMotion = UxMotion.Reduced || PauseReducedMotion;
            // A fresh open also forgets the shown page, marked -1, and clears uxTrGoals.
            if (Time.frameCount - uxTrFrame > 1) { uxTrOpenedAt = Time.unscaledTime; uxTrClosing = false; uxTrShownPage = -1; uxTrGoals = false; }
            uxTrFrame = Time.frameCount;
            float t0 = uxMotion ? 1f : UxMotion.Progress(uxTrOpenedAt, NpcFadeInTime);
            float tClose = uxTrClosing ? (uxMotion ? 1f : UxMotion.Progress(uxTrCloseAt, 0.14f)) : 0f;
            if (uxTrClosing && tClose >= 1f) {
                uxTrClosing = false;
                // A back close returns to the NPC conversation only when npcActive is 0 and
                // npcServices is set; any other close marks the travel menu closed and hidden and
                // dismisses the NPC interaction.
                if (uxTrCloseBack && npcActive == 0 && npcServices) { ReturnToNpcConversation(); return; }
                wkClosed = true;
                wkVisible = false;
                DismissNpcInteraction();
                return;
            }
            float open = UxMotion.Decelerate(t0), leave = UxMotion.Accelerate(tClose);
            float alpha = open * (1f - leave);
            float drift = uxMotion ? 1f : Mathf.Lerp(0.98f, 1f, open) * Mathf.Lerp(1f, 0.98f, leave);

            // Story progress and the visible page.
            int unlocked = 0;
            // Every region is scanned, so unlocked ends as the highest index whose level the
            // player meets, and 0 when none match.
            for (int i = 0; i < Regions.All.Length; i++)
                if (p.level >= WaykeeperLevel(i)) unlocked = i;
            // Eight regions fit a page, so 20 regions give ceil(2.5) = 3 pages, and wkPage is
            // clamped into 0 to 2.
            int pages = Mathf.CeilToInt(Regions.All.Length / 8f);
            int page = Mathf.Clamp(wkPage, 0, pages - 1);
            // On the first draw after opening, the page is adopted with its fade start far in the
            // past rather than now; a later page change records the old page and starts the fade.
            if (uxTrShownPage < 0) { uxTrShownPage = page; uxTrFadeAt = -9f; }
            else if (page != uxTrShownPage) { uxTrPrevPage = uxTrShownPage; uxTrShownPage = page; uxTrFadeAt = Time.unscaledTime; }
            float swap = uxMotion ? 1f : UxMotion.Progress(uxTrFadeAt, NpcPromptOutTime);

            // The panel also counts as animating while a page swap is running.
            UxPnSurf s = UxPnBegin(1100f, 620f, alpha, drift, open < 1f || uxTrClosing || swap < 1f, entryMouse);
            bool compact = s.Compact;
            Rect inner = s.Content;
            float titleH = compact ? 44f : MobileTouch;
            float pad = compact ? 6 : 8;
            Rect head = UxDraw.Snap(new Rect(inner.x, inner.y, inner.width, titleH));
            Rect body = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(inner.x, head.yMax + pad, inner.xMax, inner.yMax));
            UxDraw.HLine(s.Frame.x, s.Frame.xMax, head.yMax + pad / 2f, UxTokens.Steel);

            float side = compact ? 28 : 30;
            float closeBox = compact ? 38 : 42;
            // The left box, with hit closeR, closes back toward the conversation; the right box,
            // levelR with hit closeHit, is the close button and closes for good.
            Rect back = UxDraw.Snap(new Rect(head.x + 2, head.center.y - side / 2, closeBox, side));
            Rect closeR = UxMetrics.Hit(back);
            Rect levelR = UxDraw.Snap(new Rect(head.xMax - 2 - closeBox, head.center.y - side / 2, closeBox, side));
            Rect closeHit = UxMetrics.Hit(levelR);
            float chipTitleSize = compact ? 2f : 2.67f, levelWord = compact ? 1.25f : 1.5f;
            // travelW estimates where the title ends: back box, gap, gem glyph, gap and title text
            // width.
            float travelW = back.xMax + (compact ? 10 : 14) + UxDraw.PixelsSize("gem", compact ? 1.25f : 1.5f).x + (compact ? 6 : 8) + UxFont.DisplayWidth("ILSA - TRAVEL", chipTitleSize);
            string wkLevel = Loc.Raw(Loc.T("YOUR LEVEL  ") + p.level);
            float wkLevelW = Mathf.Ceil(UxFont.Width(wkLevel, compact ? 13 : 15, true)) + 24f;
            // The leaderboards button and the level chip show only while the bar has room.
            float lbW = UxPnButtonWidth("LEADERBOARDS", levelWord, 96f);
            Rect lbR = UxDraw.Snap(new Rect(levelR.x - 10f - lbW, head.center.y - side / 2, lbW, side));
            // The leaderboards button sits 10 px left of the close button and is shown only if its
            // left edge clears the title by 24 px.
            bool Leaderboards = lbR.x > travelW + 24f;
            // The level chip goes 10 px left of the leaderboards button, or of the close button
            // when that is hidden, and passes the same 24 px test.
            Rect levelHR = UxDraw.Snap(new Rect((Leaderboards ? lbR.x : levelR.x) - 10f - wkLevelW, head.center.y - side / 2, wkLevelW, side));
            bool LevelChip = levelHR.x > travelW + 24f;
            // headMax is the left edge of the leftmost right-side item shown, which limits the
            // title bar.
            float headMax = LevelChip ? levelHR.x : (Leaderboards ? lbR.x : levelR.x);
            UxSocialParts.PhoneBar(head, back, "ILSA - TRAVEL", chipTitleSize, UxJState(closeR, true), compact, headMax);
            if (LevelChip) { UxVipDeskParts.Chip(levelHR, false); UxFont.Text(levelHR, wkLevel, compact ? 13 : 15, UxTokens.Ivory, TextAnchor.MiddleCenter, true); }
            UxSettingsParts.CloseButton(levelR, UxJState(closeHit, true), compact);
            if (UxJClick(closeR)) { UxTrClose(true); return; }
            if (UxJClick(closeHit)) { UxTrClose(false); return; }
            // Opening the leaderboards sets lbOpen, refreshes the board and returns without
            // drawing the rest of the menu.
            if (Leaderboards && UxPnButton(lbR, "LEADERBOARDS", UxDraw.Kind.Secondary, true, levelWord)) {
                if (TouchControls.Active) TouchControls.HoldPanelCloseUntilRelease();
                lbOpen = true;
                RefreshBoard(true);
                return;
            }
            // The detail list takes 32% of the body, clamped to 210–320 and rounded; a 1000 px
            // body gives 320, an 800 px body 256.
            float listW = Mathf.Round(Mathf.Clamp(body.width * 0.32f, 210f, 320f));
            Rect listP = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(body.xMax - listW, body.y, body.xMax, body.yMax));
            Rect lefP = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(body.x, body.y, listP.x - pad, body.yMax));
            Rect bar = UxDraw.Snap(new Rect(lefP.x, lefP.y, lefP.width, 44f));
            float tw = compact ? 6 : 8;
            // Tabs share the bar equally after the gaps; a 700 px bar with 3 pages and 8 px gaps
            // gives (700 − 16) / 3 = 228 each.
            float ttw = (bar.width - tw * (pages - 1)) / pages;
            for (int ti = 0; ti < pages; ti++) {
                Rect tabR = UxDraw.Snap(new Rect(bar.x + ti * (ttw + tw), bar.y, ttw, bar.height));
                int n = ti * 8;
                // Chapter names and numerals repeat their last entry when there are more pages
                // than entries.
                string hdr = wkChapterNames[Mathf.Min(ti, wkChapterNames.Length - 1)];
                string sub = Loc.Raw(Loc.T("CHAPTER ") + wkNumerals[Mathf.Min(ti, wkNumerals.Length - 1)] + "  ·  " + Loc.T("Lv ") + WaykeeperLevel(n) + "+");
                UxPanelsParts.TwoLineTab(tabR, hdr, sub, ti == page, UxJState(tabR, true), 1.25f);
                // A gold dot marks the chapter holding the furthest unlocked region while another
                // page is shown.
                if (unlocked / 8 == ti && ti != page) UxPanelsParts.Dot(new Vector2(tabR.xMax - 9f, tabR.y + 9f), 5f, UxTokens.Gold);
                // Switching chapters selects the furthest unlocked region when that chapter holds
                // it, otherwise the chapter's first region, and resets the scroll.
                if (ti != page && UxJClick(tabR)) { wkPage = page = ti; wkSelected = unlocked / 8 == ti ? unlocked : n; wkScroll = Vector2.zero; Sfx.Play("ui", 0.5f, 0.08f); }
            }
            Rect grid = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(lefP.x, bar.yMax + pad, lefP.xMax, lefP.yMax));
            // Page change: the leaving page fades out, then the new one fades in. The alpha
            // multiplies into the frame's own, and the colour is restored afterwards.
            int tilePage = uxTrShownPage;
            Color saved = GUI.color;
            // For the first half of the swap the previous page is drawn fading out, and for the
            // second half the new page fades in; at 0.25 the old page uses Accelerate(0.5).
            if (swap < 1f) {
                if (swap < 0.5f) { tilePage = uxTrPrevPage; GUI.color = new Color(1f, 1f, 1f, alpha * (1f - UxMotion.Accelerate(swap * 2f))); }
                else GUI.color = new Color(1f, 1f, 1f, alpha * UxMotion.Decelerate((swap - 0.5f) * 2f));
            }
            // The tile page is clamped into range before drawing.
            UxTrTiles(p, grid, Mathf.Clamp(tilePage, 0, pages - 1), unlocked, compact, s.Desk);
            GUI.color = saved;
            // The selection is clamped to a valid region index before the detail panel reads it.
            int sel = Mathf.Clamp(wkSelected, 0, Regions.All.Length - 1);
            UxTrDetail(p, listP, sel, compact, s.Desk);
            // A desk click outside the frame closes without returning to the conversation, and
            // clearing clicked stops the click acting again this frame.
            if (s.Desk && clicked && clickButton == 0 && !s.Frame.Contains(mouse) && mouse.x > -9000f) { clicked = false; UxTrClose(false); }
        }

        // Atlas grid: up to eight region tiles per page, four to a row.
        void UxTrTiles(Player p, Rect grid, int page, int recommended, bool compact, bool desk) {
            // The page covers indices from page × 8 up to the end of Regions.All; with 12 regions,
            // page 1 draws 8 to 11.
            int from = page * 8, to = Mathf.Min(Regions.All.Length, from + 8);
            float gapX = compact ? 6 : 8;
            // Rows always come out as 2, and four columns share three gaps.
            int rows = Mathf.Max(1, Mathf.CeilToInt(2f));
            float w = (grid.width - gapX * 3) / 4f, h = (grid.height - gapX * (rows - 1)) / rows;
            for (int i = from; i < to; i++) {
                int k = i - from;
                // k % 4 gives the column and k / 4 the row, so k = 5 is column 1, row 1.
                Rect rr = UxDraw.Snap(new Rect(grid.x + (k % 4) * (w + gapX), grid.y + (k / 4) * (h + gapX), w, h));
                MapId id = Regions.All[i];
                MapMeta m = Regions.Meta(id);
                bool here = World.Map == id;
                // Regions above the player's level are locked unless GameInput.Dev is set.
                bool locked = p.level < WaykeeperLevel(i) && !GameInput.Dev;
                bool selected = wkSelected == i;
                UxPanelsParts.Tile(rr, selected, UxJState(rr, true), locked, here);
                float tilePad = compact ? 4 : 8, nameH = 16f;
                int describeS = compact ? 13 : (desk ? 15 : 14);
                float lineH = Mathf.Ceil(UxFont.LineHeight(describeS, true));
                bool hasBadge = !compact;
                // available is the tile height left after padding, the badge (22 px when not
                // compact), the name line, two description lines and gaps; the crest is clamped
                // between UxPauseSessionTitle and 72 px on desk or 48 px otherwise.
                float available = rr.height - tilePad * 2f - ((hasBadge ? 22 : 0) + nameH + 2f + lineH * 2f + 4f);
                float crest = Mathf.Clamp(available, UxPauseSessionTitle, desk ? 72f : 48f);
                // The description gets two lines only if they still fit once the crest is placed.
                bool describeTwo = rr.height - tilePad * 2f - crest - 4f - nameH - 2f - (hasBadge ? 22 : 0) >= lineH * 2f;
                // destWord is the height of the whole stack; the stack is centred vertically but
                // never starts closer to the top than tilePad.
                float destWord = crest + 4f + lineH * (describeTwo ? 2 : 1) + 2f + nameH + (hasBadge ? 22 : 0);
                float cy = rr.y + Mathf.Max(tilePad, Mathf.Round((rr.height - destWord) / 2f));
                // Locked crests draw at 45% alpha, and the crest is highlighted when the tile is
                // selected or is the current map.
                RegionArtwork.DrawCrest(UxDraw.Snap(new Rect(rr.center.x - crest / 2f, cy, crest, crest)), id, new Color(1f, 1f, 1f, locked ? 0.45f : 1f), selected || here);
                cy += crest + 4f;
                Rect describeR = new Rect(rr.x + 4f, cy, rr.width - 8f, lineH * (describeTwo ? 2 : 1));
                UxPanelsParts.Para(describeR, m.title, describeS, locked ? UxTokens.Muted : UxTokens.Ivory, TextAnchor.UpperCenter, describeTwo ? 2 : 1, true);
                cy += describeR.height + 2f;
                Rect infoR = new Rect(rr.x + 4f, cy, rr.width - 8f, nameH);
                // Locked tiles show the lock glyph and "LV n" centred together as one group.
                if (locked) {
                    string gate = Loc.Raw(Loc.T("LV ") + WaykeeperLevel(i));
                    float gateW = Mathf.Ceil(UxFont.Width(gate, 13, true)) + 2f;
                    float lockW = UxJournalParts.Size("lock", 1.5f).x, gx = Mathf.Round(infoR.center.x - (lockW + 5f + gateW) / 2f);
                    UxJournalParts.MaskAt(new Vector2(gx + lockW / 2f, infoR.center.y), "lock", 1.5f, UxTokens.Muted);
                    UxFont.Text(new Rect(gx + lockW + 5f, infoR.y, gateW, infoR.height), gate, 13, UxTokens.Muted, TextAnchor.MiddleLeft, true);
                } else {
                    Color levelC = here ? UxTokens.Violet300 : UxTokens.Muted;
                    UxFont.Text(infoR, m.levels, 13, levelC, TextAnchor.MiddleCenter, compact && here);
                    // Compact tiles mark the recommended region with a dot instead of a chip,
                    // except on the current map.
                    if (compact && i == recommended && !here) UxPanelsParts.Dot(new Vector2(rr.xMax - 8f, rr.y + 8f), 5f, UxTokens.Gold);
                }
                cy += nameH + 4f;
                // Wider unlocked tiles get a chip when they are the current map or the recommended
                // one; "YOU ARE HERE" wins when both hold.
                if (!compact && !locked && (here || i == recommended)) {
                    string chip = here ? "YOU ARE HERE" : "RECOMMENDED";
                    float cs = 1.25f;
                    float chipW = Mathf.Min(rr.width - 8f, UxJournalParts.ChipWidth(chip, cs));
                    Rect chipR = UxDraw.Snap(new Rect(rr.center.x - chipW / 2f, cy, chipW, 18f));
                    if (here) UxJournalParts.Chip(chipR, chip, UxTokens.Violet500, UxTokens.VioletInk, UxTokens.Ivory, cs);
                    else UxJournalParts.Chip(chipR, chip, UxTokens.Navy900, UxTokens.Gold, UxTokens.Gold, cs);
                }
                // Clicking a tile that is not selected selects it; clicking the selected one does
                // nothing.
                if (!selected && UxJClick(rr)) { wkSelected = i; Sfx.Play("ui", 0.5f, 0.08f); }
            }
        }
    }
}
