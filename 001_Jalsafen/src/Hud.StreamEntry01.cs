/*
 * Draws the stream-channel connection overlay in the IMGUI HUD. It consists of a toggle shortcut
 * beside the minimap and a centered window holding Twitch and Kick provider cards, a three-step
 * guide, a live-bonus panel and, for signed-out players, a sign-up prompt. DrawStreamEntry01 first
 * sizes every section with the matching *Height01 method and then draws the sections at those
 * heights inside a scrolled, clipped group, so each measuring method must follow its drawing
 * method's geometry. The shared fields ui, VW, VH and mouse are rescaled for the window and
 * restored afterwards. streamEntryBodyGroup, streamEntryClip and streamEntryOrigin tell the text
 * and button helpers when they are drawing inside the scrolled body. While
 * StreamEntryReview01.Active is set, repaints also record the physical pixel rectangles of texts,
 * buttons, the shortcut and the window.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        #region Stream entry (UX-STREAM-01)
        /// <summary>
        /// Returns the overlap of two rects, with width and height floored at zero so that disjoint
        /// inputs give an empty rect instead of a negative size. Example: (0,0,10,10) and
        /// (5,5,10,10) give (5,5,5,5), while (0,0,2,2) and (5,5,1,1) give (5,5,0,0).
        /// </summary>
        static Rect StreamEntryIntersect01(Rect a, Rect b)
        {
            var x = Mathf.Max(a.x, b.x); var y = Mathf.Max(a.y, b.y);
            var right = Mathf.Min(a.xMax, b.xMax); var bottom = Mathf.Min(a.yMax, b.yMax);
            return new Rect(x, y, Mathf.Max(0, right - x), Mathf.Max(0, bottom - y));
        }
        /// <summary>
        /// Draws wrapped text only in the Repaint pass and skips null or empty text, so layout and
        /// input passes do no work here. The string passes through Loc.T and SafeText once, and
        /// that same processed string is both drawn and recorded.
        /// </summary>
        void StreamEntryText01(Rect rect, string text, int size, Color color, string role,
            bool pixel = false, TextAnchor align = TextAnchor.UpperLeft)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            var style = StreamEntryStyle01(size, pixel);
            style.alignment = align; style.wordWrap = true;
            // Every style state gets the requested color so the label shows the same color
            // whichever state GUI.Label renders it in.
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = color;
            var table = SafeText(Loc.T(text));
            GUI.Label(rect, table, style);
            // In recording mode the rect is converted to physical pixels. The required height is
            // measured at the rect's logical width and scaled by ui, so it can be compared
            // directly with the recorded physical height to spot overflow.
            if (StreamEntryReview01.Active)
            {
                var full = StreamEntryPhysical01(rect);
                // Inside the scrolled body, text can extend past the viewport. Intersecting with
                // streamEntryClip records only the visible part, Clipped marks any cut, and text
                // that is fully scrolled out is not recorded at all.
                var physical = streamEntryBodyGroup ? StreamEntryIntersect01(full, streamEntryClip) : full;
                if (physical.width > 0 && physical.height > 0)
                    StreamEntryReview01.Texts.Add(new StreamEntryReview01.Record
                    { Rect = physical, Text = table, FontSize = size,
                      RequiredHeight = StreamEntryHeight01(Loc.Raw(table), size, rect.width, pixel) * ui,
                      Role = role, Clipped = physical != full });
            }
        }
        /// <summary>
        /// Draws a button with either plain inset art or connect-button art, fits its label, and
        /// returns true on a left MouseDown over it. Inside the scrolled body the button accepts
        /// hover and clicks only if its physical rect lies fully within the viewport clip, with 0.1
        /// pixel slack for rounding, so a button half scrolled out cannot be pressed through the
        /// edge.
        /// </summary>
        bool StreamEntryButton01(Rect rect, string text, string id, bool kick, bool enabled = true, bool plain = false)
        {
            var physical = StreamEntryPhysical01(rect);
            var fits = !streamEntryBodyGroup || (physical.yMin >= streamEntryClip.yMin - 0.1f && physical.yMax <= streamEntryClip.yMax + 0.1f);
            var hover = enabled && fits && rect.Contains(mouse);
            if (plain) StreamEntryArt01.Inset(rect);
            else StreamEntryArt01.ConnectButton(rect, kick, hover ? 1 : 0, enabled);
            // The label starts at 26 for buttons narrower than 260 and 34 otherwise, or 28 for
            // plain buttons. It then shrinks by 2 while the wrapped height exceeds the button
            // height minus 4, stopping at 20. Example: on a 40-high button, a label that wraps to
            // 44 at size 34 is retried at 32, 30 and so on until it fits or reaches 20.
            var size = rect.width < 260f ? 26 : 34;
            if (plain) size = 28;
            var height = StreamEntryHeight01(text, size, rect.width - 18, true);
            while (size > 20 && height > rect.height - 4) { size -= 2; height = StreamEntryHeight01(text, size, rect.width - 18, true); }
            // The text rect is inset 9 units on each side, which matches the width minus 18 used
            // for measuring, and it is centered vertically using the measured height.
            StreamEntryText01(new Rect(rect.x + 9, rect.center.y - height / 2, rect.width - 18, height), text, size,
                enabled ? Color.white : StreamEntryMuted01, "button-" + id, true, TextAnchor.UpperCenter);
            // A button is recorded by id only when it is fully inside the clip. The recorded
            // buttons are therefore exactly those that can currently take a click.
            if (StreamEntryReview01.Active && Event.current.type == EventType.Repaint && fits) StreamEntryReview01.Buttons[id] = physical;
            if (hover && Event.current.type == EventType.MouseDown && Event.current.button == 0)
            {
                // The click clears the shared clicked flag and consumes the event. It cancels any
                // scroll drag, and GameInput.SuppressPrimaryUntilRelease is called, so the press
                // does not also start a body drag or reach gameplay.
                clicked = false; Event.current.Use(); streamEntryDragging = false; GameInput.SuppressPrimaryUntilRelease(); return true;
            }
            return false;
        }
        public bool StreamEntryVisible => streamEntryOpen;
        /// <summary>
        /// Input stays blocked while the window is open, while streamEntryWaitForRelease is set,
        /// and for the whole frame in which streamEntryClosedFrame was stamped. This keeps the
        /// closing click from falling through to gameplay later in that frame.
        /// </summary>
        public bool StreamEntryInputBlocking => streamEntryOpen || streamEntryWaitForRelease || streamEntryClosedFrame == Time.frameCount;
        // Review mode can substitute a signed-out or non-Live state; otherwise the real account
        // and stream state is read.
        bool StreamEntrySignedIn01 => StreamEntryReview01.Active ? StreamEntryReview01.SignedIn : Online.SignedIn;
        bool StreamEntryLive01 => StreamEntryReview01.Active ? StreamEntryReview01.MeLive : TwitchLink.MeLive;
        /// <summary>
        /// Draws the square shortcut that toggles the window and returns whether the pointer is
        /// over it. It returns false without drawing for a missing or destroyed player, a dead
        /// player, during class choice or travel, and while the player is live. The recorded
        /// shortcut is reset first on repaint, so a hidden shortcut reads as not visible.
        /// </summary>
        bool DrawStreamEntryShortcut(Player p)
        {
            if (StreamEntryReview01.Active && Event.current.type == EventType.Repaint) { StreamEntryReview01.ShortcutVisible = false; StreamEntryReview01.Shortcut = default; }
            if (!p || p.dead || Game.ChoosingClass || Game.Traveling || StreamEntryLive01) return false;
            // The pixel ratio is floored at 0.1, so the touch minimum size computed below cannot
            // collapse to zero.
            var physicalReference = Mathf.Max(0.1f, PauseDisplayMetrics.PixelRatio);
            // The origin is measured in from the right edge of the virtual width. With touch
            // controls it moves further in by the touch inset, and the side becomes at least 44
            // physical pixels in HUD units. Example: ratio 2 with ui 1.5 gives a minimum of
            // 44*2/1.5 ≈ 58.7. Because x is originX + 50 - side, a larger side grows leftward.
            var side = 50f; var originX = VW - 230 - 18 - 8 - side - 12;
            if (TouchControls.Active) { originX -= TouchControls.StreamHudSideInset; side = Mathf.Max(side, 44f * physicalReference / ui); }
            var rect = new Rect(originX + 50 - side, 138 + RegionHudMinimapOffset,
                side, side);
            // Both axes are clamped to a 4-unit margin. The Max keeps the upper bound at no less
            // than 4 on screens smaller than the button, so the clamp range never inverts.
            rect.x = Mathf.Clamp(rect.x, 4, Mathf.Max(4, VW - rect.width - 4));
            rect.y = Mathf.Clamp(rect.y, 4, Mathf.Max(4, VH - rect.height - 4));
            var anchor = rect;
            // The placement helpers may move rect and give a separate anchor that is used for hit
            // testing and blocking. The second helper is tried only when the first returns false.
            if (!UxSidePlace(p, 4, ref rect, ref anchor)) UxDhudSidePlace(p, 4, ref rect, ref anchor);
            var logical = mouse;
            // A recorded pointer in physical pixels is converted to HUD units by subtracting the
            // safe-frame origin and dividing by ui.
            if (StreamEntryReview01.Active && StreamEntryReview01.PointerPixels.HasValue)
                logical = (StreamEntryReview01.PointerPixels.Value - SafeFrame.Frame.position) / ui;
            var hover = GUI.enabled && anchor.Contains(logical);
            // The art gets state 1 while hovered or while the window is open, and 0 otherwise.
            // Unscaled time keeps its animation running while game time is paused.
            StreamEntryArt01.Shortcut(rect, !hover && !StreamEntryVisible ? 0 : 1, Time.unscaledTime);
            Block(anchor);
            if (StreamEntryReview01.Active && Event.current.type == EventType.Repaint)
            {
                StreamEntryReview01.ShortcutVisible = true;
                // The recorded rect is the safe-frame offset plus the HUD rect scaled by ui, so it
                // is in the same physical space as the other recorded rects.
                StreamEntryReview01.Shortcut = new Rect(SafeFrame.Frame.x + rect.x * ui, SafeFrame.Frame.y + rect.y * ui,
                    rect.width * ui, rect.height * ui);
            }
            if (hover && !StreamEntryVisible) Tooltip(new Vector2(rect.x - 240, rect.y + 8), "Stream DrariRa", StreamEntryViolet01, false);
            // Normal clicks come through the shared clicked flag. In recording mode a raw
            // MouseDown also counts. Clearing clicked on toggle keeps later HUD code in the same
            // pass from acting on the same click.
            var submitted = clicked || (StreamEntryReview01.Active && Event.current.type == EventType.MouseDown);
            if (hover && submitted && Event.current.button == 0)
            {
                clicked = false;
                if (StreamEntryVisible) CloseStreamEntry01(); else OpenStreamEntry01();
                // Use is skipped for Repaint and Layout because Unity's IMGUI is not meant to
                // consume those passes.
                if (Event.current.type != EventType.Repaint && Event.current.type != EventType.Layout) Event.current.Use();
            }
            return hover;
        }
        /// <summary>
        /// States are checked in priority order: signed out, unlinking, linked, waiting, unchecked,
        /// not ready, then idle. Because linked is checked before any error, a linked account that
        /// has an Error still reads "Channel connected", and the error appears in the detail line
        /// instead. An unchecked state with an error reads "Connection unavailable".
        /// </summary>
        string StreamEntryStatus01(StreamEntryAccountState01 state)
        {
            if (!StreamEntrySignedIn01) return "Sign in to connect";
            if (state.Unlinking) return "Disconnecting...";
            if (state.Linked) return "Channel connected";
            if (state.Waiting) return "Waiting for authorization";
            if (!state.Checked) return string.IsNullOrEmpty(state.Error) ? "Checking availability..." : "Connection unavailable";
            if (!state.Ready) return "Unavailable right now";
            return string.IsNullOrEmpty(state.Error) ? "Channel not connected" : "Connection could not be completed";
        }
        /// <summary>
        /// A linked account with a channel name shows the platform host plus the channel, and any
        /// error on a second line. Example: Kick linked to "abc" gives "kick.com/abc". When signed
        /// out, or when nothing applies, the result is an empty string, and callers treat that as
        /// no detail row.
        /// </summary>
        string StreamEntryDetail01(StreamEntryAccountState01 state, bool kick)
        {
            if (!StreamEntrySignedIn01) return "";
            if (state.Linked && !string.IsNullOrEmpty(state.Channel))
                return Loc.Raw((kick ? "kick.com/" : "twitch.tv/") + state.Channel + (string.IsNullOrEmpty(state.Error) ? "" : "\n" + Loc.T(state.Error)));
            if (!string.IsNullOrEmpty(state.Error)) return Loc.Raw(Loc.T(state.Error));
            return state.Waiting ? "Authorize DrariRa in the platform window." : "";
        }
        /// <summary>
        /// Must mirror DrawStreamEntryProvider01: the same icon size, insets, font sizes and text
        /// width, which works out to the width minus both insets, the icon and the gap. The top
        /// block is the taller of the icon and the name plus status, with 5 taken off because the
        /// name is drawn 5 units high. The optional detail adds its height plus 10, and a fixed
        /// block covers the action button and its bottom margin. Example, wide layout: an 84 icon
        /// against a 60 name plus 24 status gives max(84, 79), so 24 + 84 + 102 = 210 with no
        /// detail.
        /// </summary>
        float StreamEntryProviderHeight01(StreamEntryAccountState01 state, bool kick, float width, bool compact, bool shortView)
        {
            var platform = compact ? (shortView ? 32f : 38f) : 84f;
            var inset = compact ? 16f : 24f; var topInset = compact ? (shortView ? 10f : 16f) : 24f;
            var textW = width - inset * 2 - platform - (compact ? 12 : 22);
            var nameSize = compact ? (shortView ? 28 : 32) : 52; var statusSize = compact ? 13 : 17;
            var nameHeight = StreamEntryHeight01(kick ? "Kick" : "Twitch", nameSize, textW, true);
            var statusHeight = StreamEntryHeight01(StreamEntryStatus01(state), statusSize, textW - (compact ? 12 : 20), false);
            var top = topInset + Mathf.Max(platform, nameHeight - 5 + statusHeight);
            var detail = StreamEntryDetail01(state, kick);
            var detailHeight = string.IsNullOrEmpty(detail) ? 0 : StreamEntryHeight01(detail, compact ? 13 : 15, width - 36, false) + 10;
            return top + detailHeight + (compact ? (shortView ? 62f : 68f) : 102f);
        }
        /// <summary>
        /// Draws one provider card at the height chosen by the caller. The status text and dot are
        /// green when linked and gold while waiting or unchecked. Otherwise the text is muted and
        /// the dot red. The detail line is anchored 8 units above the action button rather than
        /// below the status, so any extra card height appears as space above the detail.
        /// </summary>
        void DrawStreamEntryProvider01(Rect r, StreamEntryAccountState01 state, bool kick, bool compact, bool shortView)
        {
            StreamEntryArt01.ProviderCard(r);
            var platform = compact ? (shortView ? 32f : 38f) : 84f;
            var inset = compact ? 16f : 24f; var topInset = compact ? (shortView ? 10f : 16f) : 24f;
            StreamEntryArt01.Platform(new Rect(r.x + inset, r.y + topInset, platform, platform), kick);
            var textX = r.x + inset + platform + (compact ? 12 : 22);
            var textW = r.xMax - textX - inset;
            var nameSize = compact ? (shortView ? 28 : 32) : 52; var statusSize = compact ? 13 : 17;
            var nameHeight = StreamEntryHeight01(kick ? "Kick" : "Twitch", nameSize, textW, true);
            StreamEntryText01(new Rect(textX, r.y + topInset - 5, textW, nameHeight),
                kick ? "Kick" : "Twitch", nameSize, StreamEntryInk01, "provider-name", true);
            var status = StreamEntryStatus01(state);
            var statusTop = r.y + topInset + nameHeight - 5;
            var statusColor = state.Linked ? Art.Hex("94e2ae") : (state.Waiting || !state.Checked ? StreamEntryGold01 : StreamEntryMuted01);
            var dotSize = compact ? 7f : 12f;
            var dotOffset = compact ? 12f : 20f;
            StreamEntryArt01.StatusDot(new Rect(textX, statusTop + (statusSize - dotSize) / 2 + 3, dotSize, dotSize),
                state.Linked ? Art.Hex("58d783") : (state.Waiting || !state.Checked ? StreamEntryGold01 : Art.Hex("f05d57")));
            StreamEntryText01(new Rect(textX + dotOffset, statusTop, textW - dotOffset, StreamEntryHeight01(status, statusSize, textW - dotOffset, false)), status, statusSize, statusColor, "provider-status");
            var actionH = compact ? 44f : 64f; var actionTop = r.yMax - actionH - (compact ? (shortView ? 10f : 14f) : 24f);
            var detail = StreamEntryDetail01(state, kick);
            if (detail.Length > 0)
            {
                var s = compact ? 13 : 15; var h = StreamEntryHeight01(detail, s, r.width - 36, false);
                StreamEntryText01(new Rect(r.x + 18, actionTop - h - 8, r.width - 36, h), detail, s,
                    !string.IsNullOrEmpty(state.Error) ? Art.Hex("ffafaf") : StreamEntryMuted01, "provider-detail");
            }
            // The button is enabled only when signed out, when linked (to disconnect), or when
            // StartReady is set. The label otherwise explains why it is disabled. linkedDisconnect
            // passes the linked state to StreamEntryAction01 so it knows whether this press
            // disconnects or connects, and linked cards use the plain button art.
            bool enabled = false, linkedDisconnect = state.Linked; string label;
            if (!StreamEntrySignedIn01) { label = "Sign in to connect"; enabled = true; }
            else if (state.Unlinking) label = "Disconnecting...";
            else if (state.Linked) { label = "Disconnect"; enabled = true; }
            else if (state.StartReady) { label = state.Waiting ? (kick ? "Open Kick again" : "Open Twitch again") : (kick ? "Connect Kick" : "Connect Twitch"); enabled = true; }
            else label = state.Checked && !state.Busy && !state.Checking && !state.Ready ? "Unavailable right now" : "Preparing connection...";
            if (StreamEntryButton01(new Rect(r.x + inset, actionTop, r.width - inset * 2, actionH), label,
                kick ? "kick" : "twitch", kick, enabled, state.Linked))
            {
                // A signed-out press calls StreamEntrySaveProgress01 with Player.I instead of a
                // connection action.
                if (!StreamEntrySignedIn01) StreamEntrySaveProgress01(Player.I); else StreamEntryAction01(kick, linkedDisconnect);
            }
        }
        /// <summary>
        /// Stacked cells use the full width minus 28, while side-by-side cells each take a third of
        /// the width minus 40, and both subtract MobileTouch. Each cell is 34 plus its title and
        /// body heights. Stacked cells are summed with a minimum of 88 each, side-by-side cells
        /// take the tallest, and 22 is added as padding. Example stacked with cells of 70, 100 and
        /// 80: 88 + 100 + 88 + 22 = 298.
        /// </summary>
        float StreamEntryStepsHeight01(float width, bool compact, bool stack)
        {
            var textWidth = (stack ? width - 28 : (width - 40) / 3) - MobileTouch;
            float height = 0;
            for (var i = 0; i < 3; i++)
            {
                var h = 34 + StreamEntryHeight01(StreamEntryStepTitles01[i], compact ? 24 : 32, textWidth, true)
                    + StreamEntryHeight01(StreamEntryStepBodies01[i], compact ? 13 : 17, textWidth, false);
                if (stack) height += Mathf.Max(88, h); else height = Mathf.Max(height, h);
            }
            return height + 22;
        }
        /// <summary>
        /// Uses the same widths and the same Max(88, 34 + title + body) rule as
        /// StreamEntryStepsHeight01, so stacked cells land exactly where the measured height
        /// expects. Each stacked cell starts where the previous one ended, beginning 14 below the
        /// top. Side-by-side cells share one row at 16 below the top, spaced by the cell width plus
        /// 6.
        /// </summary>
        void DrawStreamEntrySteps01(Rect r, bool compact, bool stack)
        {
            StreamEntryArt01.Inset(r);
            var cellWidth = stack ? r.width - 28 : (r.width - 40) / 3;
            var cellY = r.y + 14; float lowestStackedBody = cellY;
            for (var i = 0; i < 3; i++)
            {
                var cellX = stack ? r.x + 14 : r.x + 14 + i * (cellWidth + 6);
                var rowY = stack ? cellY : r.y + 16;
                StreamEntryArt01.StepBadge(new Rect(cellX, rowY, 30, 38), i);
                // Each step number from 1 to 3 is measured and centered vertically inside the
                // 30x38 badge.
                var number = Loc.Raw((i + 1).ToString());
                var numberHeight = StreamEntryHeight01(number, 30, 30, true);
                StreamEntryText01(new Rect(cellX, rowY + (38 - numberHeight) / 2, 30, numberHeight), number,
                    30, StreamEntryInk01, "step-number", true, TextAnchor.UpperCenter);
                var textX = cellX + 44; var textWidth = cellWidth - MobileTouch;
                var titleSize = compact ? 24 : 32; var bodySize = compact ? 13 : 17;
                var titleHeight = StreamEntryHeight01(StreamEntryStepTitles01[i], titleSize, textWidth, true);
                StreamEntryText01(new Rect(textX, rowY + 5, textWidth, titleHeight), StreamEntryStepTitles01[i],
                    titleSize, StreamEntryInk01, "step-title", true);
                var bodyHeight = StreamEntryHeight01(StreamEntryStepBodies01[i], bodySize, textWidth, false);
                StreamEntryArt01.StepIcon(new Rect(cellX + 1, rowY + 47, 27, 27), i);
                StreamEntryText01(new Rect(textX, rowY + titleHeight + 13, textWidth, bodyHeight), StreamEntryStepBodies01[i], bodySize, StreamEntryMuted01, "step-body");
                // Arrows are drawn only after the first two cells, and only in the wide,
                // non-stacked layout.
                if (!compact && !stack && i < 2) StreamEntryArt01.StepArrow(new Rect(cellX + cellWidth - 5, rowY + 42, 14, 28));
                if (stack) { lowestStackedBody = rowY + Mathf.Max(88, 34 + titleHeight + bodyHeight); cellY = lowestStackedBody; }
            }
        }
        /// <summary>
        /// Below a width of 400 the two rows stack, which means two rows plus a 10 gap. Each row is
        /// at least 72 in compact and 90 otherwise, or 34 plus the wrapped "mythic chance" label if
        /// that is taller. The caption band of 34 or 44 and a bottom inset of 14 are added.
        /// Example, wide and non-compact with a 22-high label: the row is max(90, 56) = 90, giving
        /// 44 + 90 + 14 = 148.
        /// </summary>
        float StreamEntryBonusHeight01(float width, bool compact, bool stack)
        {
            var rowWidth = width < 400 ? width - 40 : (width - 42) / 2;
            var labelWidth = rowWidth - (compact ? 56 : 86);
            var labelHeight = StreamEntryHeight01("mythic chance", compact ? 13 : 18, labelWidth, false);
            var rowHeight = Mathf.Max(compact ? 72 : 90, 34 + labelHeight);
            return (compact ? 34f : 44f) + (width < 400 ? rowHeight * 2 + 10 : rowHeight) + 14f;
        }
        /// <summary>
        /// Row height comes from the rect the caller passes rather than being recomputed, so the
        /// rows always fill the panel after the caption band and the bottom inset are removed.
        /// </summary>
        void DrawStreamEntryBonus01(Rect r, bool compact)
        {
            StreamEntryArt01.Inset(r);
            StreamEntryText01(new Rect(r.x + 18, r.y + 10, r.width - 36, 24), "While you are live:", compact ? 13 : 17,
                StreamEntryInk01, "bonus-caption");
            var stack = r.width < 400; var gap = 10f;
            var rowW = stack ? r.width - 40 : (r.width - 40 - gap) / 2;
            var topInset = compact ? 34f : 44f; var bottomInset = 14f;
            var rowY = r.y + topInset;
            var rowHeight = (r.yMax - rowY - bottomInset - (stack ? gap : 0)) / (stack ? 2 : 1);
            for (int i = 0; i < 2; i++)
            {
                var row = new Rect(r.x + 20 + (stack ? 0 : i * (rowW + gap)), rowY + (stack ? i * (rowHeight + gap) : 0), rowW, rowHeight);
                StreamEntryArt01.Inset(row);
                var size = compact ? 36f : 54f;
                var inset = compact ? 10f : 16f;
                var icon = new Rect(row.x + inset, row.center.y - size / 2, size, size);
                if (i == 0) StreamEntryArt01.XpIcon(icon); else StreamEntryArt01.MythicIcon(icon);
                // The first row shows the live.xp value. The second shows the live.mythic
                // multiplier minus 1, so it reads as an increase. Both are rounded to whole
                // percents: 0.05 becomes "+5%", and 1.1 becomes 0.1, which is "+10%".
                var value = i == 0 ? LiveConfig.F("live.xp", 0.05f, 0f, 0.5f) : LiveConfig.F("live.mythic", 1.1f, 1f, 3f) - 1f;
                var textX = icon.xMax + (compact ? 8 : 14); var textW = row.xMax - textX - inset;
                var valueSize = compact ? 30 : 50; var valueLabel = "+" + Mathf.RoundToInt(value * 100f).ToString() + "%";
                // streamEntryMeasure is reused to measure the single-line widths of the value and
                // the label, which decides whether the label fits on the value's line.
                streamEntryMeasure.text = valueLabel;
                var valueWidth = Mathf.Ceil(StreamEntryStyle01(valueSize, true).CalcSize(streamEntryMeasure).x) + 2;
                streamEntryMeasure.text = Loc.T("mythic chance");
                var labelSize = compact ? 13 : 18;
                var labelWidth = Mathf.Ceil(StreamEntryStyle01(labelSize, false).CalcSize(streamEntryMeasure).x) + 2;
                // The label goes inline only outside compact layout, and only when the value, a 12
                // gap and the label all fit the text width. Otherwise the mythic value sits at the
                // top of its row and the label wraps below it, 3 units up. The XP row is always
                // centered and appends " XP" to its value.
                var inline = !compact && valueWidth + 12 + labelWidth <= textW;
                var valueHeight = StreamEntryHeight01(Loc.Raw(valueLabel + (i == 0 ? " XP" : "")), valueSize, textW, true);
                var valueY = i == 0 || inline ? row.center.y - valueHeight / 2 : row.y + 3;
                var valueRect = new Rect(textX, valueY, i == 1 && inline ? valueWidth : textW, valueHeight);
                StreamEntryText01(valueRect, Loc.Raw(valueLabel + (i == 0 ? " XP" : "")), valueSize, StreamEntryGold01, "bonus-value", true);
                if (i == 1)
                {
                    var labelX = inline ? textX + valueWidth + 12 : textX;
                    var labelW = inline ? textW - valueWidth - 12 : textW;
                    var labelHeight = StreamEntryHeight01("mythic chance", compact ? 13 : 18, labelW, false);
                    StreamEntryText01(new Rect(labelX, inline ? row.center.y - labelHeight / 2 : row.y + valueHeight - 3, labelW, labelHeight), "mythic chance", compact ? 13 : 18, StreamEntryInk01, "bonus-label");
                }
            }
        }
        /// <summary>
        /// Returns false when the window is closed and delegates to DrawStreamUnified when
        /// UxStreamRouted is set. Otherwise it saves the GUI matrix, color, enabled flag and the
        /// HUD scale, size and pointer before rescaling them for the window.
        /// </summary>
        bool DrawStreamEntry01(Player p)
        {
            if (!StreamEntryVisible) return false;
            if (UxStreamRouted) return DrawStreamUnified(p);
            var oldMatrix = GUI.matrix; var oldColor = GUI.color; var oldEnabled = GUI.enabled; var oldUi = ui; var oldVw = VW; var oldVh = VH; var oldMouse = mouse;
            try
            {
                streamEntrySafe = SafeFrame.Frame;
                var physicalReference = Mathf.Max(0.1f, PauseDisplayMetrics.PixelRatio);
                // The layout is narrow when the safe area is below 1000x650 in physical pixels
                // divided by the pixel ratio. Narrow layouts scale by the pixel ratio, and others
                // by height/1080 clamped to 0.85–1.6. Example: a 2560x1440 safe area at ratio 1 is
                // wide, with ui ≈ 1.333, VW = 1920 and VH = 1080.
                var narrow = streamEntrySafe.width / physicalReference < 1000 || streamEntrySafe.height / physicalReference < 650;
                ui = narrow ? physicalReference : Mathf.Clamp(streamEntrySafe.height / 1080, 0.85f, 1.6f);
                VW = streamEntrySafe.width / ui; VH = streamEntrySafe.height / ui;
                // A very short compact viewport uses the tighter short layout.
                var shortHeightLayout = narrow && VH < 330f;
                // The matrix translates to the safe-frame origin and scales by ui, so everything
                // after this is laid out in the virtual VW×VH units.
                GUI.matrix = Matrix4x4.TRS((Vector3)streamEntrySafe.position, Quaternion.identity, new Vector3(ui, ui, 1));
                GUI.enabled = true; mouse = Event.current.mousePosition;
                if (StreamEntryReview01.Active && StreamEntryReview01.PointerPixels.HasValue)
                    mouse = (StreamEntryReview01.PointerPixels.Value - streamEntrySafe.position) / ui;
                // Body-group state is reset so the header text and the close button are not
                // clipped against a viewport left over from an earlier pass.
                streamEntryOrigin = Vector2.zero; streamEntryBodyGroup = false;
                // Recorded lists are cleared at the start of each repaint, so they hold only this
                // frame's elements.
                if (StreamEntryReview01.Active && Event.current.type == EventType.Repaint)
                { StreamEntryReview01.Buttons.Clear(); StreamEntryReview01.Texts.Clear(); StreamEntryReview01.Visible = true;
                    StreamEntryReview01.Frame = Time.frameCount; StreamEntryReview01.Scale = ui; StreamEntryReview01.MobileFlat = false;
                    StreamEntryReview01.HeaderBonuses = default; }
                // The dim backdrop starts at the negative safe-frame offset in virtual units, so
                // it reaches the real screen corner under the translated matrix and covers the
                // whole screen.
                Rect(new Rect(-streamEntrySafe.x / ui, -streamEntrySafe.y / ui, Screen.width / ui, Screen.height / ui), new Color(0.015f, 0.022f, 0.040f, 0.42f));
                // The narrow layout is handed off here. The outer finally still restores the saved
                // state for it.
                if (narrow) return DrawStreamEntryMobile01(p);
                var width = Mathf.Min(narrow ? 760 : 1000, VW - 24); var inset = narrow ? 22 : 60;
                var cellGap = narrow ? 12 : 18;
                // Provider cards stack when the window is narrower than 530 and sit in two columns
                // otherwise. Example with VW = 1920: width 1000, content 880 and providerW (880 -
                // 18)/2 = 431.
                var stack = width < 530; var content = width - inset * 2; var providerW = stack ? content : (content - cellGap) / 2;
                var twitch = StreamEntryAccount01(false); var kick = StreamEntryAccount01(true);
                var providerH = StreamEntryProviderHeight01(twitch, false, providerW, narrow, shortHeightLayout);
                var kickH = StreamEntryProviderHeight01(kick, true, providerW, narrow, shortHeightLayout);
                // Side by side, both cards use the taller height so their bottoms and action
                // buttons line up.
                var providersH = stack ? providerH + cellGap + kickH : Mathf.Max(providerH, kickH);
                var stepsH = StreamEntryStepsHeight01(content, narrow, stack);
                var bonusH = StreamEntryBonusHeight01(content, narrow, stack);
                var guestH = StreamEntrySignedIn01 ? 0 : StreamEntryHeight01("Create a free account to connect your channel.", narrow ? 14 : 17, content - 32, false) + 76;
                // The scrollable content height is the sum of every section and gap, with the
                // guest block and its gap only when signed out, plus 4 units of slack.
                float contentH = providersH + cellGap + stepsH + cellGap + bonusH + (guestH > 0 ? cellGap + guestH : 0) + 4;
                int titleSize = narrow ? (width < 530f ? 30 : shortHeightLayout ? 36 : 44) : 80; float titleW = width - (narrow ? TouchJoystick26 : 174);
                float titleTop = narrow ? (shortHeightLayout ? 22 : 26) : 65;
                var titleH = StreamEntryHeight01("STREAM DRARIRA", titleSize, titleW, true);
                var subH = StreamEntryHeight01("Connect your channel and play live.", narrow ? 13 : 20, titleW, false);
                float titleVisualGap = narrow ? -2 : 0;
                // The header has a minimum height and grows to fit the wrapped title and subtitle.
                // The window is capped at VH - 24, so content beyond that scrolls, and the window
                // is centered on whole units.
                var headerH = Mathf.Max(narrow ? (shortHeightLayout ? 78 : 94) : 186f, titleTop + titleH + titleVisualGap + subH + (shortHeightLayout ? 6 : 12));
                var footerH = narrow ? (shortHeightLayout ? 32f : 40f) : 48f;
                var height = Mathf.Min(VH - 24, headerH + contentH + footerH);
                var rect = new Rect(Mathf.Round((VW - width) / 2), Mathf.Round((VH - height) / 2), width, height);
                StreamEntryArt01.Frame(rect);
                var textX = rect.x + (narrow ? 28 : 80); var titleY = rect.y + titleTop;
                StreamEntryText01(new Rect(textX, titleY, titleW, titleH), "STREAM DRARIRA", titleSize, StreamEntryInk01, "title", true);
                StreamEntryText01(new Rect(textX, titleY + titleH + titleVisualGap, titleW, subH), "Connect your channel and play live.", narrow ? 13 : 20, StreamEntryMuted01, "subtitle");
                var closeSize = narrow ? 44f : 44f; var closeRect = new Rect(rect.xMax - (narrow ? 64 : 86), rect.y + (narrow ? 27 : 65), closeSize, closeSize);
                if (StreamEntryButton01(closeRect, "X", "close", false, true, true)) CloseStreamEntry01();
                var viewport = new Rect(rect.x + inset, rect.y + headerH, content, Mathf.Max(40f, height - headerH - footerH));
                // The scroll limit is the content overflow. The offset is re-clamped on every pass
                // because the content or viewport height can change between frames. The wheel
                // moves 28 units per delta step, and PageUp/PageDown move 80% of the viewport.
                streamEntryScrollMax = Mathf.Max(0, contentH - viewport.height); streamEntryScroll = Mathf.Clamp(streamEntryScroll, 0, streamEntryScrollMax);
                if (Event.current.type == EventType.ScrollWheel && viewport.Contains(mouse))
                { streamEntryScroll = Mathf.Clamp(streamEntryScroll + Event.current.delta.y * 28, 0, streamEntryScrollMax); Event.current.Use(); }
                if (Event.current.type == EventType.KeyDown)
                {
                    if (Event.current.keyCode == KeyCode.Escape) { CloseStreamEntry01(); Event.current.Use(); }
                    else if (Event.current.keyCode == KeyCode.PageDown) { streamEntryScroll = Mathf.Min(streamEntryScrollMax, streamEntryScroll + viewport.height * 0.8f); Event.current.Use(); }
                    else if (Event.current.keyCode == KeyCode.PageUp) { streamEntryScroll = Mathf.Max(0, streamEntryScroll - viewport.height * 0.8f); Event.current.Use(); }
                    else if (Event.current.keyCode == KeyCode.Home) { streamEntryScroll = 0; Event.current.Use(); }
                    else if (Event.current.keyCode == KeyCode.End) { streamEntryScroll = streamEntryScrollMax; Event.current.Use(); }
                }
                // A drag sets the offset to the start offset minus the pointer travel, so the
                // content follows the finger. The drag ends on rawType MouseUp, which still
                // reports the release after another control has consumed it.
                if (streamEntryDragging)
                {
                    if (Event.current.type == EventType.MouseDrag)
                    { streamEntryScroll = Mathf.Clamp(streamEntryDragScroll - (mouse.y - streamEntryDragY), 0, streamEntryScrollMax); Event.current.Use(); }
                    if (Event.current.rawType == EventType.MouseUp) streamEntryDragging = false;
                }
                // Clip, origin and the body flag make the text and button helpers clip against the
                // viewport. BeginGroup shifts coordinates, so mouse is moved into group space to
                // match the button hit tests. The finally pairs EndGroup and restores mouse even
                // if a draw throws.
                var outerMouse = mouse;
                streamEntryClip = StreamEntryPhysical01(viewport);
                streamEntryOrigin = viewport.position;
                streamEntryBodyGroup = true;
                GUI.BeginGroup(viewport);
                mouse = outerMouse - viewport.position;
                try
                {
                    // The content starts at minus the scroll offset, so scrolling slides every
                    // section up together.
                    var y = -streamEntryScroll;
                    DrawStreamEntryProvider01(new Rect(0, y, providerW, stack ? providerH : providersH), twitch, false, narrow, shortHeightLayout);
                    DrawStreamEntryProvider01(new Rect(stack ? 0 : providerW + cellGap, stack ? y + providerH + cellGap : y, providerW, stack ? kickH : providersH), kick, true, narrow, shortHeightLayout);
                    y += providersH + cellGap;
                    DrawStreamEntrySteps01(new Rect(0, y, content, stepsH), narrow, stack);
                    y += stepsH + cellGap;
                    DrawStreamEntryBonus01(new Rect(0, y, content, bonusH), narrow);
                    // The guest prompt is a description with a 44-high button 10 units below it,
                    // drawn only when guestH was reserved.
                    if (guestH > 0) { y += bonusH + cellGap; StreamEntryArt01.Inset(new Rect(0, y, content, guestH));
                        var desc = StreamEntryHeight01("Create a free account to connect your channel.", narrow ? 14 : 17, content - 32, false);
                        StreamEntryText01(new Rect(16, y + 12, content - 32, desc), "Create a free account to connect your channel.", narrow ? 14 : 17, StreamEntryMuted01, "guest-description");
                        if (StreamEntryButton01(new Rect(16, y + desc + 22, content - 32, 44), "Create account", "guest", false))
                            StreamEntrySaveProgress01(p); }
                }
                finally { GUI.EndGroup(); streamEntryBodyGroup = false; streamEntryOrigin = Vector2.zero; mouse = outerMouse; }
                // A drag starts on a left press in the viewport only after the body is drawn. A
                // button press has already been consumed by then, so only presses off a button
                // start a drag, and only when there is something to scroll.
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && viewport.Contains(mouse) && streamEntryScrollMax > 0)
                { streamEntryDragging = true; streamEntryDragY = mouse.y; streamEntryDragScroll = streamEntryScroll; Event.current.Use(); }
                if (streamEntryScrollMax > 0)
                {
                    // The 3-wide track sits 7 units right of the viewport. The handle length is
                    // viewport² / content, with a minimum of 28, and its position follows the
                    // scroll fraction. Example: a 400 viewport over 800 content gives a 200
                    // handle, whose top is at 100 when scrolled halfway.
                    var track = new Rect(viewport.xMax + 7, viewport.y, 3, viewport.height);
                    Rect(track, Art.Hex("29334d"));
                    var handle = Mathf.Max(28, viewport.height * viewport.height / contentH);
                    Rect(new Rect(track.x, track.y + (viewport.height - handle) * streamEntryScroll / streamEntryScrollMax, 3, handle), StreamEntryViolet01);
                }
                var footer = "The broadcast starts on Twitch or Kick.";
                StreamEntryText01(new Rect(rect.x + 28, rect.yMax - footerH + 8, rect.width - 56, footerH - 14), footer, narrow ? 12 : 16, StreamEntryMuted01, "footer", false, TextAnchor.UpperCenter);
                // Blocking the whole virtual screen, flagging the pointer as over UI and clearing
                // clicked keep the HUD and the game behind the overlay from reacting this pass.
                Block(new Rect(0, 0, VW, VH)); MouseOverUI = true; clicked = false;
                if (StreamEntryReview01.Active && Event.current.type == EventType.Repaint)
                {
                    // The window, close button and content viewport are recorded in physical
                    // pixels with the scroll state, matching the button and text records.
                    StreamEntryReview01.Window = StreamEntryPhysical01(rect); StreamEntryReview01.Close = StreamEntryPhysical01(closeRect);
                    StreamEntryReview01.Content = StreamEntryPhysical01(viewport);
                    StreamEntryReview01.ScrollMax = streamEntryScrollMax; StreamEntryReview01.ScrollY = streamEntryScroll;
                }
                // Pointer and wheel events stop at the overlay.
                if (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseUp || Event.current.type == EventType.MouseDrag || Event.current.type == EventType.ScrollWheel)
                    Event.current.Use();
                return true;
            }
            finally
            {
                // Restoring in finally means the mobile early return and any exception still leave
                // ui, VW, VH, mouse and the GUI state as the rest of the HUD expects.
                streamEntryBodyGroup = false; streamEntryOrigin = Vector2.zero;
                GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.enabled = oldEnabled; ui = oldUi; VW = oldVw; VH = oldVh; mouse = oldMouse;
            }
        }
        #endregion
    }
}
