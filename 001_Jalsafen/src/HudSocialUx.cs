using System;
using System.Globalization;
using UnityEngine;

namespace Jalsafen
{
    // Shell for the shared social overlay. The networked/profile code stays
    // authoritative; this file only draws the presentation.
    public partial class Hud
    {
        bool UxSocialRouted
        {
            get
            {
                if (socialView01 != SocialView01.Hub && socialView01 != SocialView01.Privacy && socialView01 != SocialView01.Chat)
                    return false;
                if (socialPartySheet03 == SocialPartySheet03.Rules && !uxSocLootInline) return false;
                if (!TouchControls.Active) return true;
                Rect safe = SafeFrame.Frame;
                return safe.width > safe.height;
            }
        }

        /// <summary>
        /// Saves the GUI matrix, layout scale, virtual size, pointer, tint and enabled flag, and
        /// then draws the overlay. It restores all of them in the finally block, so an early return
        /// or an exception inside UxSocScreen still hands the caller its own layout. It always
        /// returns true.
        /// </summary>
        bool DrawSocialUnified()
        {
            Matrix4x4 outerMatrix = GUI.matrix;
            float outerUi = ui, outerVw = VW, outerVh = VH;
            Vector2 outerMouse = mouse;
            Color outerColor = GUI.color;
            bool outerEnabled = GUI.enabled;
            try { UxSocScreen(); }
            finally
            {
                GUI.matrix = outerMatrix; ui = outerUi; VW = outerVw; VH = outerVh;
                mouse = outerMouse; GUI.color = outerColor; GUI.enabled = outerEnabled;
                clicked = false; // held handlers must not re-trigger on the lower layer
            }
            return true;
        }

        /// <summary>
        /// Works out the open, close and rail-change animation, picks the board or the full-screen
        /// layout, and builds the overlay matrix. It then draws the bar, the rail and the active
        /// page, and draws the transfer modal last. The bar and rail run before the page, so a
        /// close or route change can stop the page from drawing.
        /// </summary>
        void UxSocScreen()
        {
            bool immediate = UxMotion.Reduced || PauseReducedMotion;
            // Pause redraws the underlay several times a frame; only a redraw gap
            // or a fresh open restarts the overlay reveal.
            if (Time.frameCount - uxSocFrame > 1 || (socialOpen01 && !uxSocWasOpen))
            {
                uxSocOpenAt = Time.unscaledTime;
                // Setting the shown rail to -1 makes the block below adopt the current rail
                // without fading it, so a fresh open animates only the whole overlay.
                uxSocShownRail = -1;
            }
            uxSocFrame = Time.frameCount;
            uxSocWasOpen = socialOpen01;
            // While closing, socialOut rises as socialPhase01 falls: a phase of 0.25 gives 0.75.
            // reveal01 is enter × (1 − exit), so a fully opened overlay that is not closing is
            // drawn at alpha 1.
            float reveal = immediate ? 1f : UxMotion.Progress(uxSocOpenAt, NpcFadeInTime);
            float socialOut = socialOpen01 ? 0f : 1f - socialPhase01;
            float enter = UxMotion.Decelerate(reveal);
            float exit = immediate && !socialOpen01 ? 1f : UxMotion.Accelerate(socialOut);
            float reveal01 = enter * (1f - exit);
            // settle runs from 0.98 up to 1 while entering and back toward 0.98 while exiting.
            // This gives a slight zoom around the fixed centre worked out below.
            float settle = immediate ? 1f : Mathf.Lerp(0.98f, 1f, enter) * Mathf.Lerp(1f, 0.98f, exit);
            int railIndex = UxSocRailIndex;
            // A start time of −9 makes the rail progress already complete. A real rail switch
            // stamps the current time, so the new page fades in over NpcPromptOutTime.
            if (uxSocShownRail < 0) { uxSocShownRail = railIndex; uxSocRailAt = -9f; }
            else if (railIndex != uxSocShownRail) { uxSocShownRail = railIndex; uxSocRailAt = Time.unscaledTime; }
            float railReveal = immediate ? 1f : UxMotion.Progress(uxSocRailAt, NpcPromptOutTime);
            // uxSocBusy is true while opening, closing or fading a rail. UxSocClick and UxSocField
            // read it to refuse input during motion.
            uxSocBusy = reveal < 1f || !socialOpen01 || railReveal < 1f;

            float unit = UxMetrics.Unit;
            float vw = Screen.width / unit, vh = Screen.height / unit;
            Rect content = UxMetrics.Content(unit, 24f);
            // The floating board is used only without touch controls and when the padded content
            // area is at least 1153.2 × 651 units. Otherwise the overlay fills the whole screen.
            bool desk = !TouchControls.Active && content.width >= 1153.2f && content.height >= 651f;
            SocialDesktopBoard02 = desk;
            socialSafe01 = SafeFrame.Frame;
            GUI.matrix = Matrix4x4.Scale(new Vector3(unit, unit, 1f));
            GUI.color = new Color(1f, 1f, 1f, reveal01);
            if (desk)
            {
                Color shade = UxTokens.Navy900; shade.a = 0.62f;
                UxDraw.Fill(new Rect(0, 0, vw, vh), shade);
                // The board is designed at 1240 × 700 and is never enlarged. For example, content
                // of 930 × 700 gives min(1, 0.75, 1) = 0.75.
                float scale = Mathf.Min(1f, content.width / 1240f, content.height / 700f);
                Vector2 offset = new Vector2(UxMetrics.Snap(content.center.x - 1240f * scale / 2f, unit),
                    UxMetrics.Snap(content.center.y - 700f * scale / 2f, unit));
                Vector2 leavePivot = offset + new Vector2(1240f, 700f) * (scale / 2f);
                // leavePivot is the board centre in screen units. With pivot = offset + (1 −
                // settle) × centre-offset, the board centre maps to the same point for every
                // settle value, so the settle zoom shrinks toward the middle.
                Vector2 pivot = leavePivot * (1f - settle) + offset * settle;
                float drawScale = scale * settle;
                uxSocMatrix = Matrix4x4.Scale(new Vector3(unit, unit, 1f))
                    * Matrix4x4.TRS(new Vector3(pivot.x, pivot.y, 0f), Quaternion.identity, new Vector3(drawScale, drawScale, 1f));
                // Nested layout code then measures against the fixed 1240 × 700 board, while ui
                // carries the real unit-to-pixel scale.
                ui = unit * scale; VW = 1240f; VH = 700f;
            }
            else
            {
                ui = unit; VW = vw; VH = vh; Block(new Rect(0, 0, vw, vh));
                UxDraw.Fill(new Rect(0, 0, vw, vh), UxTokens.Navy900);
                Vector2 pivot = new Vector2(vw / 2f, vh / 2f);
                // The translation pivot × (1 − settle) keeps the screen centre fixed as the settle
                // scale changes. Centre c maps to c × (1 − settle) + c × settle = c.
                uxSocMatrix = Matrix4x4.Scale(new Vector3(unit, unit, 1f))
                    * Matrix4x4.TRS(new Vector3(pivot.x * (1f - settle), pivot.y * (1f - settle), 0f), Quaternion.identity, new Vector3(settle, settle, 1f));
            }
            GUI.matrix = uxSocMatrix;
            // m00 is the combined pixel scale of the overlay, either unit × drawScale or unit ×
            // settle.
            socialDrawScale02 = uxSocMatrix.m00;
            // m03 and m13 are the pixel translation, so this rect starts at the overlay's drawn
            // origin.
            socialSafe01 = new Rect(uxSocMatrix.m03, uxSocMatrix.m13, Screen.width, Screen.height);
            socialPanelPixels01 = UxSocPixels(desk
                ? new Rect(0f, 0f, 1240f, 700f)
                : new Rect(0f, 0f, vw, vh));

            // From here on, mouse is expressed in the overlay's own coordinates, so the hit rects
            // below can be compared with it directly.
            mouse = UxSocPointer(uxSocMatrix);
            // During the overlay transition the underlying board can move under
            // a stationary cursor. Do not let its held controls hover or consume clicks that
            // were not issued against the overlay being revealed.
            if (uxSocBusy) { clicked = false; mouse = new Vector2(-10000f, -10000f); }
            // On the desk board, a left click outside the 1240 × 700 board closes the overlay. A
            // release in progress or a visible transfer modal stops this.
            if (desk && clicked && clickButton == 0 && !new Rect(0, 0, 1240, 700).Contains(mouse)
                && socialOpen01 && !socialRelease01 && !SocialPartyTransferModalVisible06)
            {
                CloseSocial01(); return;
            }

            Rect bar, body;
            float gap = 0f;
            if (desk)
            {
                uxSocM = UxSocDeskMetrics();
                // The desk bar and body use fixed board coordinates: a 72-unit header, then the
                // body from y 88 to 680 with a 20-unit side margin.
                bar = new Rect(28f, 0f, 1192f, 72f);
                body = UnityEngine.Rect.MinMaxRect(20f, 88f, 1220f, 680f);
            }
            else
            {
                // Screens shorter than 320 units get a 4-unit gap around the panel; taller ones
                // get 8.
                gap = vh < 320f ? 4f : 8f;
                Rect phonePanel = UxMetrics.Content(unit, gap);
                uxSocM = UxSocPhoneMetrics(phonePanel.height < 300f);
                float barHeight = uxSocM.Compact ? 44f : MobileTouch;
                bar = UxDraw.Snap(new Rect(phonePanel.x, phonePanel.y, phonePanel.width, barHeight));
                body = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(
                    phonePanel.x, bar.yMax + uxSocM.Gap, phonePanel.xMax, phonePanel.yMax));
            }

            Hud.UxSocM m = uxSocM;
            // Phone rail width is 22% of the body, clamped to 160–210, or 150–210 when compact. A
            // 800-wide body gives 176; a 600-wide body gives 132, which is raised to 160.
            float railWidth = desk ? 244f
                : Mathf.Round(Mathf.Clamp(body.width * 0.22f, m.Compact ? 150 : 160, 210));
            Rect rail = UxDraw.Snap(new Rect(body.x, body.y, railWidth, body.height));
            Rect page = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(
                rail.xMax + (desk ? 16f : m.Gap), body.y, body.xMax, body.yMax));

            // While the transfer modal is up, the page underneath still draws, but with clicks
            // dropped, the pointer moved away and GUI.enabled off. The saved values are restored
            // further down for the modal itself.
            uxSocModal = SocialPartyTransferModalVisible06;
            bool savedClicked = clicked;
            Vector2 savedMouse = mouse;
            bool savedEnabled = GUI.enabled;
            if (uxSocModal)
            {
                // Only on the first frame the modal appears, text entry is closed and keyboard
                // focus cleared, so typing cannot reach a field behind it.
                if (!socialPartyModalWasVisible06) { SocialCloseTyping01(); GUIUtility.keyboardControl = 0; }
                socialPartyModalWasVisible06 = true;
                socialPartyUnderlayBlocked06 = true;
                clicked = false;
                mouse = new Vector2(-100000f, -100000f);
                GUI.enabled = false;
            }
            else
            {
                socialPartyModalWasVisible06 = false;
                socialPartyUnderlayBlocked06 = false;
            }

            if (desk)
            {
                // Desk frame: a bracketed panel with an opaque header strip and a steel rule at
                // the 72-unit bar edge.
                UxDraw.Panel(new Rect(0, 0, 1240f, 700f), m.Bracket);
                float inset = UxDraw.Hair;
                UxDraw.Fill(UnityEngine.Rect.MinMaxRect(inset, inset, 1240 - inset, 72f), UxTokens.Navy900);
                UxDraw.HLine(inset, 1240 - inset, 72f, UxTokens.Steel);
            }
            else
            {
                Rect panel = UxMetrics.Content(unit, gap);
                // The phone frame is drawn slightly outside the content panel, with a rule halfway
                // through the gap under the bar.
                Rect drawn = UxDraw.Snap(new Rect(panel.x - 6f, panel.y - gap / 2f,
                    panel.width + UxSdSep, panel.height + gap));
                UxDraw.Frame(drawn, UxTokens.Steel, UxDraw.Hair);
                UxDraw.HLine(drawn.x, drawn.xMax, bar.yMax + m.Gap / 2f, UxTokens.Steel);
                UxDraw.Brackets(drawn, m.Bracket);
            }

            // The bar draws first because its close or back button may shut the overlay. Once the
            // overlay is closed and the phase has run out, nothing else is drawn.
            UxSocBar(bar, railIndex, desk);
            if (!socialOpen01 && socialPhase01 <= 0.001f) return;
            UxSocRail(rail, railIndex);
            // A direct Desk-close intercept must be able to remove the live controls
            // before their old page body is allowed to register a hover or activation.
            if (UxSocRailIndex != railIndex || !UxSocialRouted) return;

            // Page alpha is the overlay reveal times the decelerated rail fade, so only the page
            // content fades on a rail switch.
            GUI.color = new Color(1f, 1f, 1f, reveal01 * (railReveal < 1f ? UxMotion.Decelerate(railReveal) : 1f));
            // When signed out, every rail shows the same empty state. It uses CoreSocial.Status if
            // present and a sign-in prompt otherwise.
            if (UxSocSignedOut)
            {
                UxDraw.Panel(page, m.Bracket);
                UxSocEmpty(UxSocInner(page), UxSocRailIcons[railIndex],
                    string.IsNullOrEmpty(CoreSocial.Status) ? "Sign in to use social features." : CoreSocial.Status);
            }
            else switch (railIndex)
            {
                case 0: UxSocFriendsPage(page); break;
                case 1: UxSocGroupPage(page); break;
                case 2: UxSocChroniclePage(page); break;
                // Rail 3 and any other index fall to the privacy page.
                default: UxSocPrivacyPage(page); break;
            }
            GUI.color = new Color(1f, 1f, 1f, reveal01);

            if (uxSocModal)
            {
                // Restoring the saved click, pointer and enabled flag lets the modal, drawn on
                // top, receive the real input.
                clicked = savedClicked;
                mouse = savedMouse;
                GUI.enabled = savedEnabled;
                if (SocialPartyTransferModalVisible06)
                {
                    Color dim = UxTokens.Navy900; dim.a = 0.7f;
                    // The dim rect spans from −VW, −VH to three times the virtual size, so it
                    // still covers the screen edges around a scaled, offset board.
                    UxDraw.Fill(new Rect(-VW, -VH, VW * 3f, VH * 3f), dim);
                    SocialProfile target = SocialPartyMember03(socialPartyTarget03);
                    // If the target is no longer in the party, the party UI is reset instead of
                    // showing a modal with no subject.
                    if (target == null) ResetSocialPartyUI03();
                    else UxSocTransferModal(desk ? new Rect(0f, 0f, 1240f, 700f) : new Rect(0f, 0f, vw, vh), target);
                }
                // A left click the modal did not use is consumed here, so it cannot reach anything
                // beneath the modal.
                if (clicked && clickButton == 0) SocialConsume01();
                Event current = Event.current;
                // Mouse events are marked used so that later GUI code in the same event pass
                // ignores them while the modal is up.
                if (current.type == EventType.MouseDown || current.type == EventType.MouseUp
                    || current.type == EventType.MouseDrag || current.type == EventType.ScrollWheel)
                    current.Use();
            }
        }

        /// <summary>
        /// Compact metrics are for phone panels under 300 units tall. Everything shrinks: buttons
        /// from 40 to 36, row minimum from 60 to 50, and font sizes by about one point.
        /// </summary>
        static UxSocM UxSocPhoneMetrics(bool compact)
        {
            if (compact) return new UxSocM { Compact = true, Gap = 6f, Pad = 8f, BtnH = 36f, SegH = 34f, RowMin = 50f, RowGap = 6f,
                Bracket = 1f, TitlePx = 2f, LabelPx = 1.5f, SegPx = 1.5f, IconT = 1.5f, Body = 13, Lead = 14, Small = 13, Name = 15 };
            return new UxSocM { Gap = 8f, Pad = 10f, BtnH = 40f, SegH = UxPauseSessionTile, RowMin = 60f, RowGap = 6f,
                Bracket = 1.25f, TitlePx = 2.67f, LabelPx = 1.67f, SegPx = 1.67f, IconT = 1.75f, Body = 14, Lead = 15, Small = 13, Name = 16 };
        }
        static UxSocM UxSocDeskMetrics()
        {
            // Desk metrics are the largest set and the only one that sets Desk, which the rail,
            // tabs and empty-state code check.
            return new UxSocM { Desk = true, Gap = UxSdSep, Pad = 16f, BtnH = 44f, SegH = 42f,
                RowMin = 72f, RowGap = 8f, Bracket = 1.5f, TitlePx = 3f, LabelPx = 2f, SegPx = 2f, IconT = 2f,
                Body = 16, Lead = 17, Small = 14, Name = 18 };
        }

        int UxSocRailIndex
        {
            get
            {
                // Maps the social view and tab to a rail: Privacy is 3, Chat or tab 3 is 1, tab 5
                // is 2, and everything else is 0. UxSocGoRail routes back with the same tab
                // numbers.
                if (socialView01 == SocialView01.Privacy) return 3;
                if (socialView01 == SocialView01.Chat || socialTab01 == 3) return 1;
                if (socialTab01 == 5) return 2;
                return 0;
            }
        }

        // ---------------------------------------------------------------- shell

        void UxSocBar(Rect bar, int rail, bool desk)
        {
            Hud.UxSocM m = uxSocM;
            // Only the Friends rail (ADD FRIEND) and the group rail with a party (LEAVE GROUP) get
            // an action button. On any other rail the label is null and no button is drawn.
            string actionLabel = rail == 0 ? "ADD FRIEND" : rail == 1 && CoreSocial.HasParty ? "LEAVE GROUP" : null;
            bool actionAvailable = rail == 0 ? CoreSocial.Ready && CoreSocial.Available : !CoreSocial.Busy;
            float closeBox = desk ? 44f : 0;
            // The action button is at least 150 units wide on desk or 104 on phone, or the label
            // width plus 32 if wider, rounded up.
            float actionWidth = actionLabel == null ? 0 : Mathf.Ceil(Mathf.Max(desk ? 150f : 104f,
                UxFont.DisplayWidth(actionLabel, m.LabelPx) + 32f));
            // On desk the button sits left of the 44-unit close box with a 12-unit gap. The phone
            // bar has no close box, so the button touches the right edge.
            float actionLeft = bar.xMax - closeBox - (closeBox > 0 ? 12 : 0) - actionWidth;

            if (desk)
            {
                Rect close = UxDraw.Snap(new Rect(bar.xMax - 44f, bar.center.y - 22f, 44f, 44f));
                UxSocialParts.DeskBar(bar, close, "SOCIAL", m.TitlePx, UxSocState(close, true), actionLeft);
                // Returning right after closing keeps the action button from also handling this
                // frame.
                if (UxSocClick(close)) { CloseSocial01(); return; }
            }
            else
            {
                UxDraw.TopBarLayout strip = UxDraw.LayoutTopBar(bar, "", 1f, 10f, m.Compact);
                UxSocialParts.PhoneBar(bar, strip.Back, "SOCIAL", m.TitlePx,
                    UxSocState(strip.BackHit, true), m.Compact, actionLeft);
                // Back may only step out of a sheet or chat intent. The bar continues unless that
                // step closed the overlay.
                if (UxSocClick(strip.BackHit)) { UxSocBack(); if (!socialOpen01) return; }
            }

            if (actionLabel != null)
            {
                float h = desk ? 44f : m.Compact ? 34f : 36f;
                Rect b = UxDraw.Snap(new Rect(bar.xMax - closeBox - (closeBox > 0 ? 12 : 0) - actionWidth,
                    bar.center.y - h / 2f, actionWidth, h));
                Rect hit = UxMetrics.Hit(b);
                bool leaving = rail == 0 && uxSocFind; // this button cancels find mode while open

                UxSocialParts.Button(b, actionLabel,
                    UxDraw.Kind.Secondary, UxSocState(hit, actionAvailable), m.LabelPx);
                if (actionAvailable && UxSocClick(hit))
                {
                    // ADD FRIEND toggles find mode, and turning it off also ends any typing. Any
                    // other rail that has a button sends party_leave.
                    if (rail == 0) { uxSocFind = !uxSocFind; if (!uxSocFind) SocialCloseTyping01(); SocialConsume01(); }
                    else CoreSocial.Act("party_leave", 0, null, null, null);
                }
            }
        }

        void UxSocBack()
        {
            // Back steps out in order: first an open party sheet, unless loot is inline, then a
            // chat intent on the group rail. Only after both does it close the overlay.
            if (socialPartySheet03 != SocialPartySheet03.None && !uxSocLootInline)
            {
                ResetSocialPartyUI03(); SocialConsume01(); return;
            }
            if (socialIntent01 && UxSocRailIndex == 1) { socialIntent01 = false; SocialConsume01(); return; }
            CloseSocial01();
        }

        void UxSocRail(Rect r, int current)
        {
            Hud.UxSocM m = uxSocM;
            UxDraw.Frame(r, UxTokens.Steel, UxDraw.Hair);
            UxDraw.Brackets(r, m.Bracket);
            float inset = m.Desk ? 12f : m.Compact ? 4f : 8f;
            float slotGap = m.Desk ? 10f : m.Compact ? 6f : 8f;
            float restH = m.Desk ? 52f : m.Compact ? 38f : 44f;
            // Each of the four rows gets its preferred height plus gap, shrunk evenly when the
            // rail is short. A desk rail 592 high gives (592 − 24 + 10) / 4 = 144.5, so the slot
            // stays 62 and the row 52. A 200-high phone rail gives 48, so the row becomes 40.
            float slot = Mathf.Min(restH + slotGap, (r.height - inset * 2f + slotGap) / 4f);
            restH = slot - slotGap;
            float textWidth = r.width - inset * 2f;
            // All four rail labels share one display size, picked to fit the row's label width.
            float labelPx = UxSocialParts.CommonDisplayPx(UxSocRailLabels,
                UxSocialParts.RailLabelWidth(textWidth, restH, m.IconT), m.Desk ? 2f : m.Compact ? 1.5f : 2f);
            int updates = SocialPending02();
            // The update cue blinks on for 60% of each cycle of about 1.1 seconds. Reduced motion
            // holds it on.
            bool cueOn = UxMotion.Reduced || PauseReducedMotion || Mathf.Repeat(Time.unscaledTime * 0.9f, 1f) < 0.6f;
            float rowsBottom = r.y + inset;
            for (int i = 0; i < 4; i++)
            {
                Rect row = UxDraw.Snap(new Rect(r.x + inset, r.y + inset + i * slot, textWidth, restH));
                Rect hit = new Rect(row.x, row.y - slotGap / 2f, row.width, slot);
                bool on = i == current;
                UxSocialParts.RailRow(row, UxSocRailIcons[i], UxSocRailLabels[i], labelPx, on, UxSocState(hit, true),
                    m.IconT, i == 0 && updates > 0, cueOn);
                // The current row ignores clicks; any other row switches rails.
                if (!on && UxSocClick(hit)) UxSocGoRail(i);
                rowsBottom = row.yMax;
            }
            // The note area is the space left under the last row. It is skipped when shorter than
            // 18 or no wider than 40.
            Rect note = UnityEngine.Rect.MinMaxRect(r.x + inset + 4f, rowsBottom + 10f, r.xMax - inset - 4f, r.yMax - inset - 2f);
            // No status appears on the privacy rail or when signed out. The friends rail on tab 1
            // shows request status; everything else shows CoreSocial.Status.
            string status = current == 3 || UxSocSignedOut ? null
                : current == 0 && socialTab01 == 1 ? SocialRequestStatus02() : CoreSocial.Status;
            if (!string.IsNullOrEmpty(status) && note.height >= 18 && note.width > 40)
            {
                // Line pitch is Small + 3, and the line limit is whatever fits, between 1 and 4. A
                // note 70 high with Small 13 gives 70 / 16, so 4 lines, drawn from the bottom of
                // the note upward.
                int size = m.Small + 3, max = Mathf.Clamp(Mathf.FloorToInt(note.height / size), 1, 4);
                string[] lines = UxSocialParts.Wrap(Loc.T(status), note.width, m.Small, false, max);
                UxSocialParts.Lines(note.x, note.yMax - lines.Length * size - 2f, note.width, lines,
                    m.Small, CoreSocial.Busy ? UxTokens.Gold : UxTokens.Muted, TextAnchor.MiddleLeft, false, size);
            }
        }

        void UxSocGoRail(int i)
        {
            // Leaving a rail clears find mode, chat and inline loot. The privacy rail is set
            // directly and resets the party UI, typing and paging. The other rails route through
            // tabs 0, 3 and 5, which UxSocRailIndex reads back as rails 0, 1 and 2.
            uxSocFind = false;
            uxSocChat = false;
            uxSocLootInline = false;
            if (i == 3) { ResetSocialPartyUI03(); SocialCloseTyping01(); socialView01 = SocialView01.Privacy; socialPage01 = 0; CoreSocial.FirstPage(); SocialConsume01(); return; }
            SocialRoute02(i == 1 ? 3 : i == 0 ? 0 : 5);
        }

        Rect UxSocInner(Rect r)
        {
            // Shrinks a panel by the metric padding on all four sides and snaps the result.
            float p = uxSocM.Pad;
            return UxDraw.Snap(UnityEngine.Rect.MinMaxRect(r.x + p, r.y + p, r.xMax - p, r.yMax - p));
        }

        /// <summary>Shared segmented control. Returns the newly selected index, or -1.</summary>
        int UxSocTabs(Rect r, string[] labels, int selected, int dotIndex = -1)
        {
            int n = labels.Length;
            // Cell rects come from a pooled array chosen by the count clamped to 1–4. The same
            // arrays are reused and refilled by Cells on every call.
            Rect[] cells = UxSocCells(n);
            UxSocialParts.Cells(r, n, cells, uxSocM.Desk ? 8f : 6f);
            // All segments use one label size, fitted to the first cell's width less the
            // separator.
            float labelWidth = cells[0].width - UxSdSep;
            float labelPx = UxSocialParts.CommonDisplayPx(labels, labelWidth, uxSocM.SegPx);
            int picked = -1;
            for (int i = 0; i < n; i++)
            {
                Rect hit = UxMetrics.Hit(cells[i]); bool on = i == selected;
                UxSocialParts.Segment(cells[i], labels[i], labelPx,
                    on, on ? UxDraw.State.Normal : UxSocState(hit, true), false, i == dotIndex);
                // The selected segment is drawn in Normal state and cannot be clicked. If several
                // clicks somehow land, the last one clicked wins.
                if (!on && UxSocClick(hit)) picked = i;
            }
            return picked;
        }

        Rect[] UxSocCells(int n)
        {
            return uxSocCellPool[Mathf.Clamp(n, 1, 4) - 1];
        }

        /// <summary>Compact pager. Returns -1 prev, +1 next, 0 none.</summary>
        int UxSocPager(Rect r, int page, int pages, bool prevOn, bool nextOn)
        {
            // Nothing is drawn for a single page with both arrows off. Otherwise the arrow hit
            // squares are at least 40 wide, and the label is 1-based: page 0 of 3 reads "1 / 3".
            if (pages <= 1 && !prevOn && !nextOn) return 0;
            float side = Mathf.Max(r.height, 40f);
            Rect prev = UxMetrics.Hit(new Rect(r.x, r.y, side, r.height));
            Rect next = UxMetrics.Hit(new Rect(r.xMax - side, r.y, side, r.height));
            string label = (page + 1).ToString(UxSocCulture) + " / " + pages.ToString(UxSocCulture);
            UxSocialParts.Pager(r, label, UxSocState(prev, prevOn), UxSocState(next, nextOn), out _, out _, uxSocM.Small);
            if (prevOn && UxSocClick(prev)) return -1;
            if (nextOn && UxSocClick(next)) return 1;
            return 0;
        }

        bool UxSocButton(Rect r, string label, UxDraw.Kind kind, bool enabled = true, Color? tone = null)
        {
            Rect hit = UxMetrics.Hit(r);
            UxSocialParts.Button(r, label, kind, UxSocState(hit, enabled), uxSocM.LabelPx, tone);
            // Drawing always happens, but a click counts only when the button is enabled.
            return enabled && UxSocClick(hit);
        }

        string UxSocField(Rect r, string value, int max, MobileText.Kind kind, string id, string hint, bool search)
        {
            value ??= "";
            int labelPx = uxSocM.Body;
            // Input is taken only while the overlay is open, not releasing, not animating and not
            // disabled by the modal.
            bool live = socialOpen01 && !socialRelease01 && !uxSocBusy && GUI.enabled;
            // Focus comes from the native text sheet on touch and from the IMGUI control name on
            // desktop, so id must be unique per field.
            bool focused = TouchControls.Active ? MobileText.IsOpen(id) : GUI.GetNameOfFocusedControl() == id;
            UxSocialParts.FieldWell(r, focused, search);
            UxSocProbe(r);
            float inset = UxSocialParts.FieldInset(search);
            Rect text = UnityEngine.Rect.MinMaxRect(r.x + inset, r.y + 2f, r.xMax - 10f, r.yMax - 2f);

            if (TouchControls.Active)
            {
                if (live)
                {
                    // On touch, the typed value is pulled from the native text sheet and cut back
                    // to max characters.
                    MobileText.Poll(id, ref value, out _);
                    if (value.Length > max) value = value.Substring(0, max);
                }
                // Long values show their end through UxSocTail, so the caret side stays visible.
                if (value.Length > 0)
                    UxFont.Text(text, Loc.Raw(UxSocTail(value, text.width, labelPx)), labelPx,
                        UxTokens.Ivory, TextAnchor.MiddleLeft);
                else UxFont.Text(text, hint, labelPx, UxTokens.Muted, TextAnchor.MiddleLeft);
                // A tap inside the field consumes the click and holds the primary input until
                // release before opening the native editor. This keeps the same press from also
                // hitting what sits behind.
                if (live && clicked && clickButton == 0 && r.Contains(mouse))
                {
                    clicked = false;
                    GameInput.SuppressPrimaryUntilRelease();
                    MobileText.Open(id, hint, value, kind, max);
                }
            }
            else
            {
                GUIStyle style = UxSocialParts.FieldStyle(labelPx);
                bool en = GUI.enabled;
                // The text field is disabled when not live, and the caller's enabled flag is put
                // back right after.
                GUI.enabled = en && live;
                GUI.SetNextControlName(id);
                value = GUI.TextField(text, value, max, style);
                GUI.enabled = en;
                // The hint is drawn only when the field is empty and not focused.
                if (value.Length == 0 && GUI.GetNameOfFocusedControl() != id)
                    UxFont.Text(text, hint, labelPx, UxTokens.Muted, TextAnchor.MiddleLeft);
            }
            return value;
        }

        static string UxSocTail(string typed, float width, int size)
        {
            // Text that fits is returned unchanged. Otherwise a binary search finds the smallest
            // start index whose "…" plus suffix fits the width. If no suffix fits, lo reaches the
            // length and only "…" is returned.
            if (UxFont.Width(typed, size) <= width) return typed;
            int lo = 0, hi = typed.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (UxFont.Width("…" + typed.Substring(mid), size) <= width) hi = mid; else lo = mid + 1;
            }
            return "…" + typed.Substring(Mathf.Min(lo, typed.Length));
        }

        // ---------------------------------------------------------------- pieces

        void UxSocPortrait(SocialProfile person, string name, Rect r, bool bust = true)
        {
            // A portrait texture is drawn only during Repaint. Without one, the initial of the
            // name, or of the display name, is shown instead.
            Texture portrait = person != null ? SocialPortrait02(person, r, bust) : null;
            if (portrait)
            {
                if (Event.current.type == EventType.Repaint) GUI.DrawTexture(r, portrait, ScaleMode.ScaleToFit, true);
                return;
            }
            string source = !string.IsNullOrEmpty(name) ? name : person != null ? SocialDisplayName01(person) : "?";
            // The first text element is taken rather than the first char, so a combined character
            // or surrogate pair stays whole.
            string initial = string.IsNullOrEmpty(source) ? "?" : new StringInfo(source).SubstringByTextElements(0, 1);
            // The initial's size is 42% of the shorter side, clamped to 13–40. A 48 × 48 portrait
            // gets 20.
            int px = Mathf.Clamp(Mathf.RoundToInt(Mathf.Min(r.width, r.height) * 0.42f), 13, 40);
            UxFont.Text(r, Loc.Raw(initial.ToUpperInvariant()), px, UxTokens.Muted, TextAnchor.MiddleCenter, true);
        }

        static string UxSocClassLine(SocialProfile p)
        {
            // Returns empty for a null profile or level 0 or below. classId is clamped to 0–5
            // before the cast to PlayerClass.
            if (p == null || p.level <= 0) return "";
            return Loc.T(((PlayerClass)Mathf.Clamp(p.classId, 0, 5)).ToString()) + " · " + Loc.T("LV ") + p.level.ToString(UxSocCulture);
        }
        /// <summary>
        /// Presence codes are 0 for null or offline, 1 for away, and 2 for online. Away is checked
        /// first, so it wins over online.
        /// </summary>
        static int UxSocPresence(SocialProfile p) => p == null ? 0 : p.away ? 1 : p.online ? 2 : 0;
        static string UxSocPresenceLine(SocialProfile p)
        {
            if (p == null) return "";
            string text = Loc.T(p.away ? "Away" : p.online ? "Online" : "Offline");
            // The region title is appended only when the player is online and the map text parses
            // to a defined MapId.
            if (p.online && !string.IsNullOrEmpty(p.map) && Enum.TryParse(p.map, out MapId where) && Enum.IsDefined(typeof(MapId), where))
                text += " · " + Loc.T(Regions.Meta(where).title);
            return text;
        }

        float UxSocBadges(float x, float y, float maxX, SocialProfile p, float h)
        {
            // Chips go left to right from x, each drawn only if it fits before maxX. A skipped
            // chip does not stop a later, narrower one. The return value is the x after the last
            // drawn chip plus its 6-unit gap.
            if (p == null) return x;
            int px = uxSocM.Small;
            if (p.vip)
            {
                string text = Loc.T("VIP"); float width = UxSocialParts.ChipWidth(text, px);
                if (x + width <= maxX)
                { UxSocialParts.Chip(new Rect(x, y, width, h), text, px, UxTokens.Navy900, UxTokens.Gold, UxTokens.Gold); x += width + 6f; }
            }
            if (p.rank > 0)
            {
                string text = "#" + p.rank.ToString(UxSocCulture); float width = UxSocialParts.ChipWidth(text, px);
                if (x + width <= maxX)
                { UxSocialParts.Chip(new Rect(x, y, width, h), text, px, UxTokens.Navy900, UxTokens.Steel, UxTokens.Ivory); x += width + 6f; }
            }
            if (p.live)
            {
                float width = Mathf.Ceil(UxFont.Width(Loc.T("LIVE"), px, true) + 26f);
                if (x + width <= maxX)
                {
                    bool cue = UxMotion.Reduced || PauseReducedMotion || Mathf.Repeat(Time.unscaledTime, 1f) < 0.6f;
                    x += UxSocialParts.LiveChip(x, y, h, px, cue) + 6f;
                }
            }
            return x;
        }

        float UxSocBadgesWidth(SocialProfile p)
        {
            // Uses the same widths as UxSocBadges but ignores any limit, and drops the trailing
            // 6-unit gap. With no chips it returns 0.
            if (p == null) return 0f;
            int px = uxSocM.Small;
            float width = 0f;
            if (p.vip) width += UxSocialParts.ChipWidth(Loc.T("VIP"), px) + 6f;
            if (p.rank > 0) width += UxSocialParts.ChipWidth("#" + p.rank.ToString(UxSocCulture), px) + 6f;
            if (p.live) width += Mathf.Ceil(UxFont.Width(Loc.T("LIVE"), px, true) + 26f) + 6f;
            return Mathf.Max(0f, width - 6f);
        }

        void UxSocEmpty(Rect r, string icon, string message)
        {
            Hud.UxSocM m = uxSocM;
            // The icon scale fits within 40% of the width and 32% of the height, capped at 6 on
            // desk and 4 otherwise. Icon, gap and up to three wrapped lines are centred vertically
            // as one block.
            float scale = UxSocialParts.FitTexel(icon, new Vector2(r.width * 0.4f, r.height * 0.32f), m.Desk ? 6 : 4);
            Vector2 art = UxSocialParts.PixelsSize(icon, scale);
            string[] wrapped = UxSocialParts.Wrap(Loc.T(message ?? ""), r.width - 24f, m.Lead, false, 3);
            float lineStep = m.Lead + 4;
            float total = art.y + UxSdSep + wrapped.Length * lineStep;
            float y = r.center.y - total / 2f;
            // The icon draws at 85% of the current alpha, and the tint is put back before the
            // text.
            Color c = GUI.color; GUI.color = new Color(c.r, c.g, c.b, c.a * 0.85f);
            UxSocialParts.Pixels(r.center.x - art.x / 2f, y, icon, scale);
            GUI.color = c;
            UxSocialParts.Lines(r.x + UxSdSep, y + art.y + UxSdSep, r.width - 24f, wrapped,
                m.Lead, UxTokens.Ivory, TextAnchor.MiddleCenter, false, lineStep);
        }

        bool UxSocClick(Rect hit)
        {
            // The rect is probed even when the click is refused, so every visible control is still
            // listed in socialActionPixels01.
            UxSocProbe(hit);
            if (!GUI.enabled || !socialOpen01 || socialRelease01 || uxSocBusy || !clicked || clickButton != 0
                || !hit.Contains(mouse)) return false;
            // A successful click is consumed and the primary input is held until release, so one
            // press activates only one control. The UI sound is skipped in validation mode.
            clicked = false;
            GameInput.SuppressPrimaryUntilRelease();
            if (!ArtAssets.ValidationMode) Sfx.Play("ui", 0.4f, 0.08f);
            return true;
        }

        UxDraw.State UxSocState(Rect hit, bool enabled)
        {
            // States are checked in order: disabled first, then pressed while held, then hover
            // only without touch controls, and Normal otherwise.
            if (!enabled) return UxDraw.State.Disabled;
            bool mouseHit = hit.Contains(mouse) && socialOpen01 && !socialRelease01;
            if (mouseHit && GameInput.UiPointerHeld) return UxDraw.State.Pressed;
            if (mouseHit && !TouchControls.Active) return UxDraw.State.Hover;
            return UxDraw.State.Normal;
        }

        /// <summary>
        /// Adds the control's on-screen pixel rect to socialActionPixels01.
        /// </summary>
        void UxSocProbe(Rect r) => socialActionPixels01.Add(UxSocPixels(r));

        Rect UxSocPixels(Rect r)
        {
            // Only the two corners are mapped through the current GUI matrix. This holds here
            // because the overlay matrices only scale and translate.
            Vector3 a = GUI.matrix.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            Vector3 b = GUI.matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            return UnityEngine.Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }

        /// <summary>
        /// The note is returned for 4 seconds after uxSocNoteAt is stamped, and null after that.
        /// </summary>
        string UxSocLiveNote => Time.unscaledTime - uxSocNoteAt < 4f ? uxSocNote : null;

        // ---------------------------------------------------------------- seals

        static string UxSocEmblem(SocialChronicleEntry02 entry)
        {
            // Any icon starting with "badge" becomes "bond", "boss" and "rift" pass through, and
            // every other icon becomes "seal".
            string icon = SocialChronicleIcon02(entry);
            return icon.StartsWith("badge", StringComparison.Ordinal) ? "bond" : icon == "boss" ? "boss"
                : icon == "rift" ? "rift" : "seal";
        }
    }
}
