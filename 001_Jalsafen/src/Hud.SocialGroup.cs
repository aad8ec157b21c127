/*
 * Draws the group page of the social panel with Unity's immediate-mode GUI and reports the state
 * of the group invitation notice. SocialGroupHeader03 draws the header row and chooses between
 * back, close, a title, or the leader summary, depending on whether a rules, member or transfer
 * sheet is open. DrawSocialParty02 then chooses the body: the empty-group stage, one of those
 * sheets, the intent chooser, or the four-card roster beside a scrolling chat. Both methods read
 * CoreSocial.State on each pass and share socialPartySheet03, socialPartyUnderlay06 and
 * socialIntent01, so a click handled in one changes what the other draws on the next pass. The
 * invitation members expose visibility, pixel rectangles, counters and a state string, and they
 * only find invites that pass format checks while the captured account, character, token and seat
 * still match.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        // Header is authoritative for back/close/title/summary context.
        private void SocialGroupHeader03(Rect r)
        {
            // Header actions are drawn in the same pass. Discard any stale intent
            // from an earlier invitation, including one closed with back/home.
            if (Event.current.type == EventType.Repaint) socialPartyChrome04.Clear();
            // With a group, the current loot mode and policy revision are passed in on every pass;
            // without one, the sheet state goes through ResetSocialPartyUI03.
            if (CoreSocial.HasParty)
                ObserveSocialPartyUI03(CoreSocial.State.party.lootMode, CoreSocial.State.party.lootPolicyRevision);
            else
                ResetSocialPartyUI03();
            // compact follows the body height, not r, so the detail-sheet title falls from 23 to
            // 19 once the body is under 190 px.
            bool compact = SocialBody02.height < 190f;
            // The title size is VipGlyphPitch07 on the desktop board; otherwise it is 22 at view
            // widths up to 680 and 26 above.
            float title = SocialDesktopBoard02 ? VipGlyphPitch07 : VW <= 680f ? 22f : 26f;
            float buttonY = r.center.y - 22f;
            // The 44 px close square sits flush right, and subtracting 22 centres it vertically on
            // r; the back button sits further left on the same row.
            Rect close = new Rect(r.xMax - 44f, buttonY, 44f, 44f);
            Rect back = new Rect(close.x - UxTabsButtonH, buttonY, 44f, 44f);
            // A sheet counts only when it is not pushed under the underlay; on the rules sheet the
            // back button is not drawn, and its space goes to the leader summary.
            bool detailSheet = socialPartySheet03 != SocialPartySheet03.None && !socialPartyUnderlay06;
            bool rulesSheet = detailSheet && socialPartySheet03 == SocialPartySheet03.Rules;
            // Returning right after closing keeps the rest of the header from drawing or reacting
            // during this pass.
            if (PartyButton04(close, "X", null, false, true, 16f, 20f, "header"))
            { CloseSocial01(); return; }
            // Back leaves an open sheet by resetting the party UI; with no sheet open it routes to
            // view 0, the same target as the invite buttons.
            if (!rulesSheet && PartyButton04(back, "<", null, false, true, 20f, 20f, "header"))
            {
                if (detailSheet)
                {
                    ResetSocialPartyUI03();
                    SocialConsume01();
                }
                else SocialRoute02(0);
                return;
            }
            if (detailSheet)
            {
                // Any sheet value other than Rules or Transfer falls back to the member title.
                string t = socialPartySheet03 == SocialPartySheet03.Rules ? "Group rules"
                    : socialPartySheet03 == SocialPartySheet03.Transfer ? "Transfer leadership" : "Group member";
                float right = rulesSheet ? close.x : back.x;
                // The title area ends at the close button on the rules sheet and at the back
                // button otherwise, minus UxSdSep.
                float available = right - r.x - UxSdSep;
                // The leader summary needs more than 400 px; narrower rules headers fall through
                // to the plain title below.
                if (socialPartySheet03 == SocialPartySheet03.Rules && available > 400f)
                {
                    float more = SocialDesktopBoard02 ? 40f : VW <= 680f ? VipGlyphPitch07 : 36f;
                    float badge = SocialDesktopBoard02 ? 20f : VW <= 680f ? 15f : 17f;
                    string leader = SocialPartyLeaderName03();
                    // The name width is the measured text, rounded up plus 2, clamped between 32
                    // and a cap of 160, 84 or 120; a name measuring 70.3 gives 73 under every cap.
                    float name = Mathf.Clamp(Mathf.Ceil(PartyHeaderMeasure06(leader, badge)) + 2f,
                        32f, SocialDesktopBoard02 ? 160f : VW <= 680f ? 84f : 120f);
                    // The label width covers the localized word plus 34 px for the badge's icon
                    // and insets (its text starts 25 px in and ends 3 px early), and is never
                    // under 82.
                    float label = Mathf.Max(82f, Mathf.Ceil(PartyHeaderMeasure06(Loc.T("Leader"), 13f)) + 34f);
                    // The block is portrait, gap, name, gap, badge, right-aligned to the end of
                    // the available width; with more 36, name 73 and label 82 it is 207 px, so
                    // available 500 with r.x 0 puts x at 293.
                    float rightBlock = more + 8f + name + 8f + label;
                    float x = r.x + available - rightBlock;
                    float titleW = x - r.x - UxSdSep;
                    DrawPartyHeaderTitle06(new Rect(r.x, r.y, titleW, 44f), t, title);
                    SocialProfile leaderProfile = SocialPartyMember03(CoreSocial.State.party.leaderAccountId);
                    Rect portrait = new Rect(x, r.center.y - more * 0.5f, more, more);
                    // The frame is drawn 2 px larger on every side before the portrait, so it
                    // shows as a border around it.
                    PartyLootArt06.Portrait(new Rect(portrait.x - 2f, portrait.y - 2f,
                        portrait.width + 4f, portrait.height + 4f), true);
                    SocialDrawPortrait02(leaderProfile, portrait, true);
                    Rect nameRect = new Rect(portrait.xMax + 8f, r.center.y - UxSdSep, name, 24f);
                    Rect badgeRect = new Rect(nameRect.xMax + 8f, r.center.y - UxSdSep, label, 24f);
                    SocialText01(nameRect, leader, badge, SocialArt02.Ivory, true,
                        alignment: TextAnchor.MiddleLeft);
                    DrawSocialPartyLeaderBadge03(badgeRect);
                    return;
                }
                DrawPartyHeaderTitle06(new Rect(r.x, r.y, available, 44f), t,
                    compact ? 19f : 23f);
                return;
            }
            if (!CoreSocial.HasParty)
            {
                // With no group the header shows only a title, ending 8 px left of the back
                // button.
                DrawPartyHeaderTitle06(new Rect(r.x, r.y, back.x - r.x - 8f, 44f), "Group", title);
                return;
            }
            var st = CoreSocial.State;
            // Only the leader can press the intent button below.
            bool lead = st.party.leaderAccountId == CoreSocial.Actor;
            // Buttons are laid out right to left from back, each 8 px apart: leave is 72 wide,
            // rules 100, intent 96, which gives the offsets 80, 108 and 104.
            Rect leave = new Rect(back.x - 80f, buttonY, 72f, 44f);
            socialPartyRulesButton03 = new Rect(leave.x - 108f, buttonY, 100f, 44f);
            Rect intent = new Rect(socialPartyRulesButton03.x - 104f, buttonY, 96f, 44f);
            // The title keeps at least 44 px even when the buttons crowd it off the left edge.
            Rect titleRect = new Rect(r.x, r.y, Mathf.Max(44f, intent.x - r.x - 8f), 44f);
            float glyph = compact ? VipGlyphSize07 : VipGlyphPitch07;
            PartyLootArt06.Crystal(new Rect(titleRect.x, titleRect.center.y - glyph * 0.5f, glyph, glyph));
            Rect textRect = new Rect(titleRect.x + glyph + 6f, titleRect.y,
                titleRect.width - glyph - 6f, 44f);
            // A null member list counts as 0; the total of 4 matches the four roster slots.
            int count = st.members?.Length ?? 0;
            SocialText01(textRect, Loc.Upper(Loc.T("Group")) + " " + count + " / 4",
                title, SocialArt02.Ivory, true, alignment: TextAnchor.MiddleLeft);
            // The button shows the current intent, stays highlighted while the chooser is open,
            // and only toggles socialIntent01, which DrawSocialParty02 reads to show the chooser.
            if (PartyButton04(intent, SocialIntentName02(st.party.intent), null,
                socialIntent01, lead && !CoreSocial.Busy, 16f, 20f, "header"))
            {
                socialIntent01 = !socialIntent01;
                SocialConsume01();
            }
            // Opening rules first closes the intent chooser and the text field, so only the sheet
            // stays active.
            if (PartyButton04(socialPartyRulesButton03, "Rules", null, true, !CoreSocial.Busy, 16f, 20f, "header"))
            {
                socialIntent01 = false;
                SocialCloseTyping01();
                OpenSocialPartyRules03(st.party.lootMode, st.party.lootPolicyRevision);
                SocialConsume01();
            }
            // Leaving only sends the action; the header changes none of its own state here.
            if (PartyButton04(leave, "Leave", null, false, !CoreSocial.Busy, 16f, 20f, "header"))
                CoreSocial.Act("party_leave");
        }
        /// <summary>
        /// An unknown or null intent is shown as "Explore".
        /// </summary>
        private static string SocialIntentName02(string intent) =>
            intent == "rift" ? "Rifts" : intent == "boss" ? "Colossi" : intent == "help" ? "Help" : "Explore";
        private void DrawSocialParty02(Rect body, bool compact)
        {
            var st = CoreSocial.State;
            if (!CoreSocial.HasParty)
            {
                ResetSocialPartyUI03();
                SocialArt02.Stage(body, "courtyard");
                // The icon is 55% of the body height, capped at 104; a 150 px body gives 82.5.
                float s = Mathf.Min(104f, body.height * 0.55f);
                SocialArt02.Icon(new Rect(body.center.x - s * 0.5f, body.y + 4f, s, s), "party-invite", Color.white);
                SocialText01(new Rect(body.x + UxPauseSessionTitle, body.yMax - 58f, body.width - 36f, MobileTouch),
                    "Choose companions for your next adventure.", UxPauseSessionTitle, SocialArt02.Ivory, false, alignment: TextAnchor.MiddleCenter);
                // The centred 224 px button is enabled only while the service is ready and
                // available, and it routes to view 0 like back.
                if (PartyButton04(new Rect(SocialFooter02.center.x - 112f, SocialFooter02.y, 224f, 44f),
                    "Invite friends", "friend", true, CoreSocial.Ready && CoreSocial.Available)) SocialRoute02(0);
                return;
            }
            // Checks run in this order: rules sheet, member or transfer sheet, intent chooser,
            // roster. The underlay flag skips all three, so the roster draws beneath.
            if (!socialPartyUnderlay06 && socialPartySheet03 == SocialPartySheet03.Rules)
            {
                DrawSocialPartyRules03(body, compact);
                return;
            }
            if (!socialPartyUnderlay06 && (socialPartySheet03 == SocialPartySheet03.Member ||
                socialPartySheet03 == SocialPartySheet03.Transfer))
            {
                DrawSocialPartyMemberSheet03(body, compact);
                return;
            }
            if (socialIntent01 && !socialPartyUnderlay06)
            {
                SocialArt02.Stage(body, "courtyard");
                DrawSocialIntentChoices02(body, compact);
                // The footer back button closes only the chooser and returns to the roster on the
                // next pass.
                if (PartyButton04(new Rect(SocialFooter02.x, SocialFooter02.y, 104f, 44f), "Back")) { socialIntent01 = false; SocialConsume01(); }
                return;
            }
            float gap = compact ? 8f : 14f;
            // Four card heights define the left block; the chat is the remainder.
            // No filler area appears beside the roster.
            float left = compact ? Mathf.Min(300f, (body.width - gap) * 0.515f) : (body.width - gap) * 0.52f;
            Rect roster = new Rect(body.x, body.y, left, body.height);
            Rect chat = new Rect(body.x + left + gap, body.y, body.width - left - gap, body.height);
            // Each card is half the roster in both directions, minus the spacing between them,
            // which forms a 2 by 2 grid.
            float hs = compact ? 6f : 10f, cardW = (roster.width - hs) * 0.5f, cardH = (roster.height - hs) * 0.5f;
            var members = st.members ?? Array.Empty<SocialProfile>();
            // i % 2 picks the column and i / 2 the row, so slots 0 to 3 run left-to-right then
            // top-to-bottom. Members past index 3 are not drawn, and missing or null entries show
            // a vacancy card.
            for (int i = 0; i < 4; i++)
            {
                Rect r = new Rect(roster.x + (i % 2) * (cardW + hs), roster.y + (i / 2) * (cardH + hs), cardW, cardH);
                // Each slot rectangle is stored every pass, including vacancies.
                socialPartyMemberRects03[i] = r;
                if (i < members.Length && members[i] != null) DrawSocialPartyMember02(r, members[i], st.party.leaderAccountId, compact);
                else DrawSocialPartyVacancy02(r, compact);
            }
            DrawSocialContinuousChat02(chat, compact);
            Rect footerLeft = new Rect(SocialFooter02.x, SocialFooter02.y, left, 44f);
            string state = Loc.T(SocialPartyModeName03(st.party.lootMode));
            string leader = SocialPartyLeaderName03();
            // The footer under the roster shows the leader's name and the localized loot mode.
            DrawPartySummary04(footerLeft, leader, state);
            Rect footerRight = new Rect(chat.x, SocialFooter02.y, chat.width, 44f);
            float sendW = 68f;
            socialChat01 = SocialField01(new Rect(footerRight.x, footerRight.y,
                footerRight.width - sendW - 4f, 44f), socialChat01, 240, MobileText.Kind.Chat,
                "social-party-chat", "Group message");
            // Send is enabled only when not busy and the message has non-whitespace text.
            if (PartyButton04(new Rect(footerRight.xMax - sendW, footerRight.y, sendW, 44f),
                "Send", null, true, !CoreSocial.Busy && !string.IsNullOrWhiteSpace(socialChat01), 14f))
            {
                // The network callback owns a persistent textfield until the
                // confirmed conversation version contains this exact request.
                // This protects the round trip after the operation envelope ends
                // and without overwriting another author's in-between message.
                socialChatConfirmation01 = CoreSocial.ChatConfirmedVersion;
                // The pending text is recorded only when Act returns true, so a refused request
                // leaves nothing waiting for confirmation.
                if (CoreSocial.Act("party_chat", 0, null, socialChat01)) socialChatPending01 = socialChat01;
            }
        }
        private void DrawSocialPartyMember02(Rect r, SocialProfile member, int leader, bool compact)
        {
            // The card is in the leader style when its account id equals the group's leader id.
            bool lead = member.accountId == leader;
            SocialArt02.Card(r, lead, false);
            Rect inner = new Rect(r.x + 4f, r.y + 4f, r.width - 8f, r.height - 8f);
            SocialArt02.Stage(inner, "courtyard");
            // A translucent dark layer over the stage keeps the text readable.
            Rect(inner, new Color(.025f, .035f, .065f, .30f));
            if (compact)
            {
                // Compact cards put a 54 px portrait at the left, centred vertically, and a darker
                // text column beside it with name, level and power rows at 4, 25 and 44 px below
                // the card top.
                Rect p = new Rect(inner.x + 1f, inner.center.y - 27f, 54f, 54f);
                SocialDrawPortrait02(member, p, true);
                float tx = p.xMax + 4f, w = inner.xMax - tx - 2f;
                Rect(new Rect(tx - 2f, inner.y, w + 4f, inner.height), new Color(.020f, .030f, .055f, .72f));
                SocialText01(new Rect(tx, r.y + 4f, w, 21f), SocialDisplayName01(member), 14f, SocialArt02.Ivory, true, alignment: TextAnchor.MiddleLeft);
                SocialText01(new Rect(tx, r.y + 25f, w, 19f), Loc.T("LV ") + member.level, 13f, SocialArt02.Muted, true, alignment: TextAnchor.MiddleLeft);
                SocialText01(new Rect(tx, r.y + 44f, w, 22f), Loc.T("Power") + " " + SocialPartyPower03(member),
                    13f, SocialArt02.Gold, true, alignment: TextAnchor.MiddleLeft);
                if (lead) SocialArt02.Icon(new Rect(p.x, p.y, UxPauseSessionTitle, UxPauseSessionTitle), "vip", SocialArt02.Gold);
            }
            else
            {
                float info = 46f;
                // The portrait takes the inner height minus 25, never under 44, and the 46 px info
                // strip overlaps its bottom; an inner height of 200 gives art 175 with the strip
                // starting at 154.
                Rect art = new Rect(inner.x, inner.y, inner.width, Mathf.Max(44f, inner.height - 25f));
                SocialDrawPortrait02(member, art, true);
                Rect meta = new Rect(inner.x, inner.yMax - info, inner.width, info);
                Rect(meta, new Color(.020f, .030f, .055f, .92f));
                // The power column is capped at 70 px, and the name and class text take the rest
                // minus 8.
                float power = Mathf.Min(70f, meta.width * NpcPromptDotStep);
                float textWidth = meta.width - power - 8f;
                SocialText01(new Rect(meta.x + 5f, meta.y + 1f, textWidth, 23f), SocialDisplayName01(member),
                    UxPauseSessionTitle, SocialArt02.Ivory, true, alignment: TextAnchor.MiddleLeft);
                SocialText01(new Rect(meta.x + 5f, meta.y + 25f, textWidth, 19f),
                    Loc.T(((PlayerClass)Mathf.Clamp(member.classId, 0, 5)).ToString()) + " · " + Loc.T("LV ")
                    + member.level, 13f, SocialArt02.Muted, true, alignment: TextAnchor.MiddleLeft);
                SocialText01(new Rect(meta.xMax - power, meta.y + 1f, power - 4f, UxPauseSessionTitle), "Power",
                    13f, SocialArt02.Violet, false, alignment: TextAnchor.MiddleRight);
                SocialText01(new Rect(meta.xMax - power, meta.y + UxPauseSessionTitle, power - 4f, 27f),
                    SocialPartyPower03(member), 19f, SocialArt02.Ivory, true, alignment: TextAnchor.MiddleRight);
                if (lead) DrawSocialPartyLeaderBadge03(new Rect(inner.xMax - 78f, inner.y + 2f, 76f, 23f));
            }
            if (lead) Frame(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f),
                SocialArt02.Gold, 1f);
            // SocialCardHit02 is called for every card so its rectangle is registered, but only
            // another member's card opens the member sheet; the player's own card does not.
            if (SocialCardHit02(r) && member.accountId != CoreSocial.Actor)
            {
                SocialCloseTyping01();
                OpenSocialPartyMember03(member.accountId, CoreSocial.State.party.lootMode,
                    CoreSocial.State.party.lootPolicyRevision);
                SocialConsume01();
            }
        }
        private void DrawSocialPartyLeaderBadge03(Rect r)
        {
            Rect(r, new Color(.16f, .095f, .025f, .98f));
            Frame(r, SocialArt02.Gold, 1f);
            SocialArt02.Icon(new Rect(r.x + 3f, r.y + 2f, 19f, r.height - 4f), "vip", SocialArt02.Gold);
            // The text starts after the 19 px icon and its 3 px inset, and the last 3 px are left
            // empty.
            Rect text = new Rect(r.x + 25f, r.y + 1f, r.width - 28f, r.height - 2f);
            SocialText01(text, "Leader", 13f, SocialArt02.Gold, false,
                alignment: TextAnchor.MiddleLeft);
            PartyChromeProbe04("leader-badge", r, text, Loc.T("Leader"), 13f, TextAnchor.MiddleLeft);
        }
        private void DrawSocialPartyVacancy02(Rect r, bool compact)
        {
            SocialArt02.Card(r, false, false);
            // Compact vacancies use a 26 px icon and smaller text; full cards use 38 px.
            float icon = compact ? 26f : 38f;
            SocialArt02.Icon(new Rect(r.center.x - icon * 0.5f, r.y + (compact ? 2f : 10f), icon, icon), "party-invite", SocialArt02.Muted);
            SocialText01(new Rect(r.x + 4f, r.yMax - (compact ? 30f : 37f), r.width - 8f, compact ? 28f : 34f),
                "Invite", compact ? 14f : 17f, SocialArt02.Ivory, false, alignment: TextAnchor.MiddleCenter);
            // Tapping an empty slot routes to view 0, the same target as the invite button.
            if (SocialCardHit02(r)) SocialRoute02(0);
        }
        private bool SocialCardHit02(Rect r)
        {
            // Register even card portions above the visible viewport. The native
            // diagnostic samples those exact canonical rectangles and otherwise
            // would reject a partially visible friend row as an overlay leak.
            socialActionPixels01.Add(new Rect(socialSafe01.position + r.position * ui, r.size * ui));
            // A hit needs the panel open, a pending left click inside r, no release lock, and the
            // open animation at 95% or more.
            if (!socialOpen01 || !clicked || clickButton != 0 || !r.Contains(mouse) || socialRelease01 || socialPhase01 < .95f) return false;
            // Clearing clicked keeps later widgets in this pass from acting on the same press, and
            // primary input is suppressed until release.
            clicked = false;
            GameInput.SuppressPrimaryUntilRelease();
            return true;
        }
        private void DrawSocialIntentChoices02(Rect body, bool compact)
        {
            // A non-leader never sees the chooser; the flag is dropped at once, and the
            // null-conditional chain also covers a missing state or group.
            if (CoreSocial.State?.party?.leaderAccountId != CoreSocial.Actor) { socialIntent01 = false; return; }
            string[] values = { "explore", "rift", "boss", "help" };
            float width = Mathf.Min(350f, body.width);
            // Compact panels are 96 px tall, two rows of 48; otherwise VipAtlasWidth07, capped by
            // the body height.
            float height = compact ? 96f : VipAtlasWidth07;
            Rect panel = new Rect(body.x, body.y, width, Mathf.Min(body.height, height));
            SocialArt02.Card(panel, true, false);
            for (int i = 0; i < 4; i++)
            {
                // Compact mode lays the four choices out 2 by 2, and the full layout stacks them
                // in one column 48 px apart.
                Rect r = compact ? new Rect(panel.x + 4f + (i % 2) * (panel.width * .5f), panel.y + 2f + (i / 2) * 48f,
                    panel.width * .5f - 8f, 44f) : new Rect(panel.x + 4f, panel.y + 2f + i * 48f, panel.width - 8f, 44f);
                if (PartyButton04(r, SocialIntentName02(values[i]), null,
                    CoreSocial.State.party.intent == values[i], !CoreSocial.Busy))
                {
                    // Confirmation is the party-state change, followed by one
                    // acknowledged close path that clears the editor.
                    CoreSocial.Act("party_intent", 0, null, values[i]);
                    // The chooser closes whatever Act returns; the highlighted choice updates only
                    // when the group state changes.
                    socialIntent01 = false;
                    SocialConsume01();
                }
            }
        }
        private void SocialMeasureChat02(SocialChat[] messages, float width)
        {
            // The style is created once from socialStyle01. Font, size and colour are reset on
            // every call because the draw loop changes wrap, alignment and colour on the same
            // object.
            if (socialBubbleStyle02 == null)
                socialBubbleStyle02 = new GUIStyle(socialStyle01) { richText = false, wordWrap = true, clipping = TextClipping.Clip };
            socialBubbleStyle02.font = socialReading01;
            socialBubbleStyle02.fontSize = 14;
            socialBubbleStyle02.normal.textColor = SocialArt02.Ivory;
            // The cache key is the array reference, the width within half a pixel, and the
            // language flag; a new array with identical messages still remeasures.
            if (messages == socialChatMeasured02 && Mathf.Abs(socialChatWidth02 - width) < .5f
                && socialChatLanguage02 == Loc.Pt) return;
            socialChatMeasured02 = messages;
            socialChatWidth02 = width;
            socialChatLanguage02 = Loc.Pt;
            socialChatHeights02.Clear();
            socialChatHeight02 = 8f;
            foreach (var m in messages)
            {
                // A null message takes 0 px. Others take 32 plus the wrapped text height at width
                // minus 78 (at least 44), never under 55; text 18 px tall gives 55, and 40 px
                // gives 72.
                float h = m == null ? 0f : Mathf.Max(55f, 32f +
                    socialBubbleStyle02.CalcHeight(new GUIContent(m.text ?? ""), Mathf.Max(44f, width - 78f)));
                socialChatHeights02.Add(h);
                // The total starts at 8 and adds each height plus an 8 px gap, matching the
                // advance in the draw loop.
                socialChatHeight02 += h + 8f;
            }
        }
        private void DrawSocialContinuousChat02(Rect r, bool compact)
        {
            socialChatViewport02 = r;
            SocialArt02.Card(r, false, false);
            var st = CoreSocial.State;
            var messages = st.chat ?? Array.Empty<SocialChat>();
            // Before the next variable-height packet is measured, keep the tail
            // near the previous completed bottom.
            bool wasAtBottom = socialChatScroll02 >= Mathf.Max(0f, socialChatHeight02 - r.height) - 24f;
            float width = r.width - UxSdSep;
            SocialMeasureChat02(messages, width);
            string partyId = st.party.id;
            // An empty chat uses "" as its tail, and a null last entry gives null.
            string tail = messages.Length > 0 ? messages[messages.Length - 1]?.id : "";
            bool conversationChanged = socialChatGroup02 != partyId;
            float max = Mathf.Max(0f, socialChatHeight02 - r.height);
            // The view jumps to the end when the group changes, or when a new last message arrives
            // while the reader was already at the bottom; someone reading older messages keeps
            // their place.
            if (conversationChanged || (tail != socialChatTail02 && wasAtBottom)) socialChatScroll02 = max;
            socialChatGroup02 = partyId;
            socialChatTail02 = tail;
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && r.Contains(mouse))
            {
                // Each wheel unit scrolls 22 px, and the event is used so nothing else scrolls
                // with it.
                socialChatScroll02 += e.delta.y * 22f;
                e.Use();
            }
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(mouse) && !socialRelease01)
            {
                // A left press starts a drag and clears clicked, so dragging the chat never counts
                // as a click.
                socialChatDragging02 = true;
                socialChatDrag02 = mouse;
                clicked = false;
                e.Use();
            }
            if (e.type == EventType.MouseDrag && socialChatDragging02)
            {
                // Moving the pointer down lowers the offset and reveals earlier messages.
                socialChatScroll02 -= mouse.y - socialChatDrag02.y;
                socialChatDrag02 = mouse;
                clicked = false;
                e.Use();
            }
            // rawType catches the release even when it happens outside this control, so the drag
            // cannot stick.
            if (e.rawType == EventType.MouseUp) socialChatDragging02 = false;
            // Clamping after all input keeps the offset between 0 and max, even after the content
            // shrinks.
            socialChatScroll02 = Mathf.Clamp(socialChatScroll02, 0f, max);
            // Inside the clip, coordinates are relative to its origin, and the finally block keeps
            // BeginClip and EndClip paired if drawing throws.
            GUI.BeginClip(new Rect(r.x + 4f, r.y + 4f, r.width - 8f, r.height - 8f));
            try
            {
                float y = 4f - socialChatScroll02;
                for (int i = 0; i < messages.Length; i++)
                {
                    var m = messages[i];
                    // Heights line up with messages because this pass measured the same array.
                    float h = socialChatHeights02[i];
                    if (m == null) { y += h + 8f; continue; }
                    // Only bubbles that touch the visible area are drawn, but y advances for every
                    // message so the later ones keep their positions.
                    if (y + h >= 0f && y < r.height)
                    {
                        var author = SocialPerson02(m.accountId);
                        Rect p = new Rect(2f, y + 1f, 36f, 42f);
                        var avatar = SocialPortrait02(author, p, true);
                        // Every participant is known by the account name the host
                        // delivered. A cached public character name may refine it,
                        // but an uncached second character still appears.
                        if (avatar) GUI.DrawTexture(p, avatar, ScaleMode.ScaleToFit, true);
                        else SocialArt02.Icon(p, "friend", SocialArt02.Muted);
                        Rect bubble = new Rect(44f, y, width - 50f, h);
                        SocialArt02.Card(bubble, m.accountId == CoreSocial.Actor, false);
                        // The header shows the hero name when present and the account name
                        // otherwise.
                        string author1 = !string.IsNullOrEmpty(m.heroName) ? m.heroName : m.account;
                        socialBubbleStyle02.wordWrap = false;
                        socialBubbleStyle02.alignment = TextAnchor.MiddleLeft;
                        socialBubbleStyle02.normal.textColor = SocialArt02.Gold;
                        GUI.Label(new Rect(bubble.x + 8f, bubble.y + 3f, bubble.width - UxCdBar, 21f), Loc.Raw(author1 ?? ""), socialBubbleStyle02);
                        socialBubbleStyle02.normal.textColor = SocialArt02.Muted;
                        socialBubbleStyle02.alignment = TextAnchor.MiddleRight;
                        string time = "";
                        // The send time is shown in local HH:mm; an out-of-range timestamp leaves
                        // it blank.
                        try { time = DateTimeOffset.FromUnixTimeMilliseconds(m.at).ToLocalTime().ToString("HH:mm"); } catch (ArgumentOutOfRangeException) { }
                        GUI.Label(new Rect(bubble.xMax - 43f, bubble.y + 3f, 39f, 21f), time, socialBubbleStyle02);
                        // Wrap, alignment and colour are set back for the message body after the
                        // single-line header labels.
                        socialBubbleStyle02.wordWrap = true;
                        socialBubbleStyle02.alignment = TextAnchor.UpperLeft;
                        socialBubbleStyle02.normal.textColor = SocialArt02.Ivory;
                        GUI.Label(new Rect(bubble.x + 8f, bubble.y + 25f, bubble.width - 16f, h - 28f),
                            Loc.Raw(m.text ?? ""), socialBubbleStyle02);
                    }
                    y += h + 8f;
                }
                if (messages.Length == 0)
                {
                    socialBubbleStyle02.wordWrap = true;
                    socialBubbleStyle02.normal.textColor = SocialArt02.Muted;
                    GUI.Label(new Rect(UxSdSep, 14f, r.width - 32f, r.height - 28f), Loc.T("Say hello to your group."), socialBubbleStyle02
                    );
                }
            }
            finally { GUI.EndClip(); }
            if (max > 0f)
            {
                float track = r.height - 8f;
                // The thumb length is the visible share of the track, never under
                // UxPauseSessionTitle; a 200 px view over 600 px of content gives a track of 192
                // and a bar of 64, and scrolling 200 of 400 puts it 64 px down.
                float bar = Mathf.Max(UxPauseSessionTitle, track * r.height / socialChatHeight02);
                Rect(new Rect(r.xMax - 3f, r.y + 4f + (track - bar) * (socialChatScroll02 / max), 2f, bar), SocialArt02.Violet);
            }
        }

        // ---------- notice, group invitation -----------------------
        public bool SocialInviteNoticeVisible07 =>
            Show12(HudPart12.Social)
            && socialInviteDraw07
            && socialInviteCurrent07 != null
            && SocialInviteContextCurrent07();

        /// <summary>
        /// The pointer-held flag depends on the social HUD part being shown, not on whether the
        /// notice is visible.
        /// </summary>
        public bool SocialInviteNoticePointerHeld07 => Show12(HudPart12.Social) && socialInviteRelease07;

        /// <summary>
        /// The id is empty once the captured context no longer matches, even if an invite is still
        /// held.
        /// </summary>
        public string SocialInviteNoticeId07 => SocialInviteContextCurrent07()
            ? socialInviteCurrent07?.id ?? ""
            : "";

        /// <summary>
        /// These rectangles are the zero default while the notice is hidden.
        /// </summary>
        public Rect SocialInviteNoticePixels07 =>
            SocialInviteNoticeVisible07 ? SocialInvitePixels07(socialInviteFrame07) : default;

        public Rect SocialInviteNoticeAcceptPixels07 =>
            SocialInviteNoticeVisible07 ? SocialInvitePixels07(socialInviteAccept07) : default;

        public Rect SocialInviteNoticeDeclinePixels07 =>
            SocialInviteNoticeVisible07 ? SocialInvitePixels07(socialInviteDecline07) : default;

        public Rect SocialInviteNoticeClosePixels07 =>
            SocialInviteNoticeVisible07 ? SocialInvitePixels07(socialInviteClose07) : default;

        /// <summary>
        /// The requests target reuses the decline rectangle, and only when
        /// SocialInviteSecondaryRequests07 holds.
        /// </summary>
        public Rect SocialInviteNoticeRequestsPixels07 =>
            SocialInviteNoticeVisible07 && SocialInviteSecondaryRequests07()
                ? SocialInvitePixels07(socialInviteDecline07)
                : default;

        /// <summary>
        /// ToArray returns a snapshot, so callers cannot change the recorded probes.
        /// </summary>
        public SocialInviteNoticeTextProbe07[] SocialInviteNoticeTextProbes07 =>
            socialInviteText07.ToArray();
        public int SocialInviteNoticeTextClips07 { get; private set; }
        public int SocialInviteNoticeActionCount07 { get; private set; }
        public int SocialInviteNoticeSoundCount07 { get; private set; }

        public bool SocialInviteNoticeArtworkReady08 =>
            SocialInviteArt08.ArtworkReady;
        public string SocialInviteNoticeLastAction07 { get; private set; }
        public string SocialInviteNoticeLastActionInviteId07 { get; private set; }

        /// <summary>
        /// The checks run in priority order: sending, error, expired, unavailable, then grouped or
        /// pending. An expired invite with a send in flight reads "sending".
        /// </summary>
        public string SocialInviteNoticeState07 {
            get {
                if (!SocialInviteContextCurrent07() || socialInviteCurrent07 == null) return "";
                if (!string.IsNullOrEmpty(socialInvitePendingId07) || SocialInviteBusy07) return "sending";
                if (!string.IsNullOrEmpty(socialInviteError07)) return "error";
                if (SocialInviteNow07 >= socialInviteCurrent07.expiresAt) return "expired";
                if (!socialInviteKnown07) return "unavailable";
                return SocialInviteHasParty07 ? "already_grouped" : "pending";
            }
        }
        /// <summary>
        /// The fixture flag switches the state, clock and busy flag together, so the notice can be
        /// driven without the live service.
        /// </summary>
        private SocialState SocialInviteState07 =>
            socialInviteFixture07 ? socialInviteFixtureState07 : CoreSocial.State;
        private long SocialInviteNow07 =>
            socialInviteFixture07 ? socialInviteFixtureNow07 : CoreSocial.ServerNow;
        private bool SocialInviteBusy07 =>
            socialInviteFixture07 ? socialInviteFixtureBusy07 : CoreSocial.Busy;
        /// <summary>
        /// In a fixture, a group counts only when it has a non-empty id and a status other than
        /// "none".
        /// </summary>
        private bool SocialInviteHasParty07 => socialInviteFixture07
            ? socialInviteFixtureState07?.party != null
              && !string.IsNullOrEmpty(socialInviteFixtureState07.party.id)
              && socialInviteFixtureState07.party.status != "none"
            : CoreSocial.HasParty;
        /// <summary>
        /// Requests count as visible for a fixture flag, or when the hub view is open on tab 1.
        /// </summary>
        private bool SocialInviteRequestsVisible07 =>
            (socialInviteFixture07 && socialInviteFixtureRequests07)
            || (socialOpen01 && socialView01 == SocialView01.Hub && socialTab01 == 1);
        /// <summary>
        /// Only lowercase hex of exactly VipGlyphPitch07 characters passes; uppercase letters and
        /// null are rejected.
        /// </summary>
        private static bool SocialInviteHex07(string value) {
            if (value == null || value.Length != VipGlyphPitch07) return false;
            foreach (char c in value)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }
        /// <summary>
        /// An invite is usable only with well-formed ids, a real sender who is not the actor,
        /// positive expiry and revision, and 1 to 4 members.
        /// </summary>
        private static bool SocialInviteValid07(SocialInvite value, int actor) =>
            value != null
            && SocialInviteHex07(value.id)
            && SocialInviteHex07(value.partyId)
            && value.fromAccountId > 0
            && value.fromAccountId != actor
            && value.expiresAt > 0
            && value.partyRevision > 0
            && value.memberCount >= 1
            && value.memberCount <= 4;
        /// <summary>
        /// The copy takes these seven fields into a new object, detached from the state's invite
        /// array.
        /// </summary>
        private static SocialInvite SocialInviteCopy07(SocialInvite value) => new SocialInvite {
            id = value.id,
            partyId = value.partyId,
            partyRevision = value.partyRevision,
            fromAccountId = value.fromAccountId,
            fromAccount = value.fromAccount,
            expiresAt = value.expiresAt,
            memberCount = value.memberCount
        };
        /// <summary>
        /// The first valid invite with a matching id is returned, judged against the captured
        /// owner; if there is none, the result is null.
        /// </summary>
        private SocialInvite SocialInviteFind07(string id) {
            var invites = SocialInviteState07?.partyInvites;
            if (invites != null)
                foreach (var invite in invites)
                    if (SocialInviteValid07(invite, socialInviteOwner07) && invite.id == id)
                        return invite;
            return null;
        }
        /// <summary>
        /// A fixture is current only in validation mode with matching captured values, and the live
        /// path only outside it. Every captured owner, character, token and seat must still equal
        /// the live one.
        /// </summary>
        private bool SocialInviteContextCurrent07() {
            if (socialInviteFixture07)
                return ArtAssets.ValidationMode
                    && socialInviteFixtureState07?.self?.accountId == socialInviteOwner07
                    && socialInviteFixtureCharacter07 == socialInviteCharacter07
                    && socialInviteFixtureSession07 == socialInviteSession07
                    && socialInviteFixtureSeat07 == socialInviteSeat07;
            return !ArtAssets.ValidationMode
                && !Online.LocalArtReview
                && Online.SignedIn
                && !Online.Guest
                && !Online.SeatLost
                && CoreSocial.ContextCurrent
                && CoreSocial.Ready
                && CoreSocial.Available
                && CoreSocial.Actor == socialInviteOwner07
                && Online.Account?.id == socialInviteOwner07
                && Online.CharId == socialInviteCharacter07
                && Online.Token == socialInviteSession07
                && Online.Seat == socialInviteSeat07;
        }
    }
}
