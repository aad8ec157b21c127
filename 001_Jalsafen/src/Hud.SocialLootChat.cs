/*
 * Draws part of a party panel's immediate-mode GUI: a loot-rule card with three mode segments and
 * an invite button, an adventure-plan picker, a member detail sheet, a leadership-transfer dialog,
 * a scrollable group chat, and the entry to a journey stream screen. Most methods run once per GUI
 * event, lay out rects from the size flags in uxSocM (Desk, Compact), draw, and then test clicks.
 * After handling a click they usually call SocialConsume01 and return, so widgets later in the
 * same pass don't also act on it. Requests go through CoreSocial; loot and leadership requests are
 * marked pending, and the resulting notice text takes the place of the usual header. Chat scroll
 * position is kept in the uxSocChat* fields between frames.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    // Player HUD, death/revive overlays, and the local-only zoom-to-cursor
    // toggle. No keyboard UI remains in the minimalist flow.
    public partial class Hud : MonoBehaviour
    {
                /// <summary>
                /// Lays out an inset body with an action column in the bottom-right corner and a
                /// segment row to its left on the same rows. The header note shows, in order of
                /// preference, a pending notice, the live note, the current mode's description, or
                /// "Unavailable".
                /// </summary>
                void UxSocLootCard(Rect r, SocialState s, bool leader, int memberCount) {
            UxSocM m = uxSocM;
            UxDraw.Card(r, lit: false, m.Bracket);

            // Inset is 14 on desk, 7 on compact, 10 otherwise; a default-size card therefore has
            // its body 10 px inside each edge.
            float inset = m.Desk ? 14 : m.Compact ? 7 : 10;
            Rect body = UnityEngine.Rect.MinMaxRect(r.x + inset, r.y + inset, r.xMax - inset, r.yMax - inset);
            float actionH = m.Desk ? 44 : m.Compact ? 34 : 38;
            float actionW = m.Desk ? 200 : m.Compact ? 104 : 140;
            // Anchored to the body's bottom-right corner, e.g. 140 x 38 at default size.
            Rect actions = UxDraw.Snap(new Rect(body.xMax - actionW, body.yMax - actionH, actionW, actionH));
            // The segment row runs from body.x to 20 px (desk) or 10 px short of the actions and
            // shares their vertical extent, so the segments line up with the invite button.
            Rect head = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(body.x, actions.y, actions.x - (m.Desk ? 20 : 10), actions.yMax));
            // The divider sits halfway into that gap and is left out on compact.
            if (!m.Compact) UxDraw.VLine(actions.x - (m.Desk ? 10 : 5), actions.y + 4, actions.yMax - 4, UxTokens.Steel);

            float headPx = m.Desk ? 2.5f : m.Compact ? 1.5f : 1.67f;
            float gemPx = m.Compact ? 1f : 1.25f;
            Vector2 gem = UxDraw.PixelsSize("gem", gemPx);
            // Uses the taller of the gem sprite and the title font so both can be centred on one
            // line.
            float textH = Mathf.Max(gem.y, UxFont.DisplayHeight(headPx));
            // Centres the title in the space above the segment row; the Max(0, …) stops it rising
            // above body.y when that space is too small.
            float textY = body.y + Mathf.Max(0, (head.y - body.y - textH) / 2f);
            UxDraw.Pixels(body.x, textY + textH / 2f - gem.y / 2f, "gem", gemPx);
            float titleW = UxFont.DisplayWidth("LOOT", headPx);
            UxSocialParts.Label(new Rect(body.x + gem.x + 6, textY, titleW + 2, textH), "LOOT", headPx, UxTokens.Ivory);

            // IndexOf gives -1 when lootMode is not in PartyModes03; then no segment is selected
            // and the note falls through to "Unavailable".
            int modeIndex = System.Array.IndexOf(PartyModes03, s.party.lootMode);
            // A pending request highlights its segment only while uxSocLootInline is set, which
            // UxSocSetLoot does before it sends.
            bool pending = uxSocLootInline && socialPartyPending03;
            int pedingIndex = pending
                ? System.Array.IndexOf(PartyModes03, socialPartyRequest03.lootMode)
                : -1;
            // A non-empty pending notice takes precedence over the live note.
            string note = pending ? SocialPartyNoticeText03() : UxSocLiveNote;
            Rect noteRect = UnityEngine.Rect.MinMaxRect(body.x + gem.x + 6 + titleW + UxSdSep, textY, body.xMax, textY + textH);
            if (!string.IsNullOrEmpty(note)) {
                UxFont.Text(noteRect, Loc.Raw(note), m.Small, UxTokens.Gold, TextAnchor.MiddleLeft, true);
            } else if (modeIndex >= 0) {
                // Full sentence first, compact summary if it doesn't fit.
                string summary = (Loc.T(PartyRuleDescriptions06[modeIndex]) ?? "").Replace('\n', ' ');
                // The description is first flattened to one line, then the rule reminder is added
                // after two spaces.
                string full = summary + "  " + Loc.T("New rules apply to new fights.");
                UxFont.TextFirstFit(
                    noteRect,
                    new[] { Loc.Raw(full), Loc.Raw(summary) },
                    m.Small, UxTokens.Muted, TextAnchor.MiddleLeft);
            } else {
                // Reached when there is no note and the current mode is not one of PartyModes03.
                UxFont.Text(noteRect, "Unavailable", m.Small, UxTokens.Muted);
            }

            // Only the leader can change the mode, and only while the service is ready, available,
            // not busy and has no request of its own pending; otherwise unselected segments draw
            // Disabled.
            bool leaderCanPick = leader && CoreSocial.Ready && CoreSocial.Available
                                 && !CoreSocial.Busy && !socialPartyPending03;
            Rect[] cells = UxSocCells(3);
            UxSocialParts.Cells(head, 3, cells, m.Desk ? 8 : 6);
            // One display size is worked out from all three labels against the first cell's width,
            // so every segment uses the same text size.
            float seg = UxSocialParts.CommonDisplayPx(UxSocLootLabels, cells[0].width - UxSdSep, m.SegPx);
            // Resting UX help = header note, not hover/keyboard/pressed tooltips.
            for (int i = 0; i < 3; i++) {
                Rect k = UxMetrics.Hit(cells[i]);
                bool sel = i == modeIndex;
                bool pen = i == pedingIndex;
                // The selected and pending segments always draw Normal, even for members who can't
                // pick.
                UxDraw.State st = sel || pen ? UxDraw.State.Normal
                    : (leaderCanPick ? UxSocState(k, true) : UxDraw.State.Disabled);
                UxSocialParts.Segment(cells[i], UxSocLootLabels[i], seg, sel, st, pen);
                // Returning right after the click skips the rest of the card, including the invite
                // button, for this event.
                if (leaderCanPick && !sel && !pen && UxSocClick(k)) { UxSocSetLoot(PartyModes03[i]); return; }
            }

            // Invite is enabled only while the party has fewer than four members.
            if (UxSocButton(actions, "INVITE", UxDraw.Kind.Primary,
                    CoreSocial.Ready && CoreSocial.Available && memberCount < 4)) {
                SocialRoute02(0);
            }
        }

                /// <summary>
                /// Opens the rule editor against the current mode and policy revision; if that
                /// refuses, nothing is sent and the click is not consumed. Otherwise it selects the
                /// mode, prepares and sends the request, and marks it pending. A rejected send sets
                /// RequestFailed, which the card then shows in its note.
                /// </summary>
                void UxSocSetLoot(string mode) {
            SocialParty p = CoreSocial.State.party;
            // This early return also skips SocialConsume01.
            if (!OpenSocialPartyRules03(p.lootMode, p.lootPolicyRevision)) return;
            uxSocLootInline = true;
            if (SelectSocialPartyRule03(mode) && PrepareSocialPartyRequest03(out SocialPartyRequest03 request)) {
                if (CoreSocial.SetLootMode(request.lootMode)) MarkSocialPartyPending03(request);
                else socialPartyNotice03 = SocialPartyNotice03.RequestFailed;
            }
            // Runs once the rules were opened, whether or not a request went out.
            SocialConsume01();
        }

                /// <summary>
                /// Shows a header and a hint line, then a two-by-two grid of the four intents above
                /// a back button. Clicking any cell, including the current one, sends that intent
                /// and closes the picker.
                /// </summary>
                void UxSocIntentChoices(Rect body, string current) {
            UxSocM m = uxSocM;
            UxSocialParts.InsetBox(body, lit: false);
            Rect box = UnityEngine.Rect.MinMaxRect(body.x + m.Pad, body.y + m.Pad, body.xMax - m.Pad, body.yMax - m.Pad);
            float headPx = m.Desk ? 2.5f : m.Compact ? 1.5f : 2f;
            float textH = UxFont.DisplayHeight(headPx);
            UxSocialParts.Label(new Rect(box.x, box.y, box.width, textH), "ADVENTURE PLAN", headPx, UxTokens.Ivory);
            float willowY = box.y + textH + 6;
            UxFont.Text(new Rect(box.x, willowY, box.width, m.Small + 4),
                "Choose the group's next adventure.", m.Small, UxTokens.Muted);
            // willowY moves past the hint line plus a 6 or 10 px spacer and becomes the top of the
            // grid.
            willowY += m.Small + 4 + (m.Compact ? 6 : 10);

            Rect actions = UxDraw.Snap(new Rect(box.x, box.yMax - m.BtnH, m.Desk ? 180 : 120, m.BtnH));
            float gridH = actions.y - (m.Compact ? 6 : 10) - willowY;
            float row = m.Desk ? 10 : 6;
            // The two rows share gridH less one gap, capped at 56 on desk and 44 otherwise. For
            // example, gridH 100 and gap 6 give (100 − 6) / 2 = 47, which is capped to 44.
            float cellH = Mathf.Min(m.Desk ? 56f : 44f, (gridH - row) / 2f);
            float cellW = (box.width - row) / 2f;
            // Labels are rebuilt from the keys on every draw before the shared text size is
            // measured.
            for (int i = 0; i < 4; i++) uxSocIntentLabels[i] = SocialIntentName02(UxSocIntentKeys[i]);
            float px = UxSocialParts.CommonDisplayPx(uxSocIntentLabels, cellW - UxSdSep, m.SegPx);
            bool can = !CoreSocial.Busy;
            // Resting UX help = header helper text, not two-line hover tooltips.
            for (int i = 0; i < 4; i++) {
                // Column is i % 2 and row is i / 2, so the order is top-left, top-right,
                // bottom-left, bottom-right.
                Rect c = UxDraw.Snap(new Rect(box.x + (i % 2) * (cellW + row), willowY + (i / 2) * (cellH + row), cellW, cellH));
                Rect k = UxMetrics.Hit(c);
                bool selected = current == UxSocIntentKeys[i];
                UxSocialParts.Segment(c, uxSocIntentLabels[i], px, selected,
                    selected ? UxDraw.State.Normal : UxSocState(k, can));
                if (can && UxSocClick(k)) {
                    // Closes the picker right away instead of waiting for a reply.
                    CoreSocial.Act("party_intent", 0, null, UxSocIntentKeys[i], null);
                    socialIntent01 = false;
                    SocialConsume01();
                    return;
                }
            }
            if (UxSocButton(actions, "BACK", UxDraw.Kind.Secondary)) {
                socialIntent01 = false;
                SocialConsume01();
            }
        }

                /// <summary>
                /// Looks up the targeted member and resets the party UI if that member is gone.
                /// Otherwise it draws a portrait at top-left, name, class, power and status lines
                /// to its right, and a bottom row of back (22%), equipment (30%) and transfer (the
                /// rest).
                /// </summary>
                void UxSocMemberSheet(Rect body) {
            UxSocM m = uxSocM;
            SocialProfile p = SocialPartyMember03(socialPartyTarget03);
            if (p == null) { ResetSocialPartyUI03(); return; }
            UxSocialParts.InsetBox(body, lit: false);
            Rect box = UnityEngine.Rect.MinMaxRect(body.x + m.Pad, body.y + m.Pad, body.xMax - m.Pad, body.yMax - m.Pad);
            float actionH = m.BtnH;
            float gap = m.Desk ? 12f : 8f;
            Rect actions = UxDraw.Snap(new Rect(box.x, box.yMax - actionH, box.width, actionH));
            // For a 500 px row: back is 110, equipment 150, and transfer takes 500 − 260 minus two
            // gaps.
            float backW = Mathf.Round(actions.width * 0.22f);
            float equipW = Mathf.Round(actions.width * 0.30f);
            Rect back = UxDraw.Snap(new Rect(actions.x, actions.y, backW, actionH));
            Rect equip = UxDraw.Snap(new Rect(back.xMax + gap, actions.y, equipW, actionH));
            Rect transfer = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(equip.xMax + gap, actions.y, actions.xMax, actions.yMax));
            // The current back and transfer rects are written to these fields on every draw.
            socialPartyCancel03 = back;
            socialPartyTransfer03 = transfer;
            // The portrait is a square: the smaller of the height above the actions and 30% of the
            // width, but never below 40.
            float portSize = Mathf.Max(40f, Mathf.Min(actions.y - gap - box.y, box.width * 0.30f));
            Rect port = UxDraw.Snap(new Rect(box.x, box.y, portSize, portSize));
            UxSocialParts.PortraitFrame(
                port, selected: false, leader: p.accountId == CoreSocial.State.party.leaderAccountId);
            float portInset = UxDraw.Hair * 2;
            UxSocPortrait(p, SocialDisplayName01(p),
                new Rect(port.x + portInset, port.y + portInset, port.width - portInset * 2, port.height - portInset * 2));

            float infoX = port.xMax + (m.Desk ? 20 : 12);
            float infoW = box.xMax - infoX;
            float top = box.y + 2;
            float nameH = m.Name + 10, lineH = m.Small + 4, powerH = m.Lead + 6;
            UxFont.Text(new Rect(infoX, top, infoW, nameH), Loc.Raw(SocialDisplayName01(p)),
                m.Name + 4, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            top += nameH;
            UxFont.Text(new Rect(infoX, top, infoW, lineH), Loc.Raw(UxSocClassLine(p)),
                m.Small, UxTokens.Muted);
            top += lineH + 4;
            UxFont.Text(new Rect(infoX, top, infoW, powerH),
                Loc.Raw(string.Format(Loc.T("Power: {0}"), SocialPartyPower03(p))),
                m.Lead + 1, UxTokens.Gold, TextAnchor.MiddleLeft, true);
            top += powerH + 4;
            string note = SocialPartyNoticeText03();
            // Shows the notice in gold if there is one, otherwise the leader's name in muted
            // colour.
            string status = string.IsNullOrEmpty(note)
                ? string.Format(Loc.T("Leader: {0}"), SocialPartyLeaderName03()) : note;
            // Counts how many status lines of m.Small + 3 fit above the actions, from 0 to 3. For
            // example, 50 px of room with Small 12 gives floor(50 / 15) = 3.
            int headLines = Mathf.Clamp(
                Mathf.FloorToInt((actions.y - gap - top) / (m.Small + 3)), 0, 3);
            if (headLines > 0) {
                string[] wrapped = UxSocialParts.Wrap(status, infoW, m.Small, false, headLines);
                UxSocialParts.Lines(infoX, top, infoW, wrapped, m.Small,
                    string.IsNullOrEmpty(note) ? UxTokens.Muted : UxTokens.Gold,
                    TextAnchor.MiddleLeft, false, m.Small + 3);
            }

            if (UxSocButton(back, "BACK", UxDraw.Kind.Secondary)) { ResetSocialPartyUI03(); SocialConsume01(); return; }
            // Points the social target fields at this member, clears the remote data, opens the
            // profile and then the equipment view, and closes the sheet.
            if (UxSocButton(equip, "EQUIPMENT", UxDraw.Kind.Secondary, !CoreSocial.Busy)) {
                socialAccount01 = p.accountId; socialHandle01 = p.account; socialRemote01 = null;
                socialRemoteObject01 = null;
                CoreSocial.OpenProfile(p.accountId, p.account);
                OpenSocialEquipment04();
                ResetSocialPartyUI03();
                SocialConsume01();
                return;
            }
            // Enabled only when SocialPartyCanManage03 allows it.
            if (UxSocButton(transfer, "TRANSFER LEADERSHIP",
                    UxDraw.Kind.Primary, SocialPartyCanManage03())) {
                ConfirmSocialPartyTransfer03(); SocialConsume01();
            }
        }

                /// <summary>
                /// Draws a centred dialog with the current leader on the left, the target on the
                /// right and an arrow between them. Its rects are kept in fields on every draw. The
                /// header shows either the title or a failure or group-changed notice.
                /// </summary>
                void UxSocTransferModal(Rect frame, SocialProfile target) {
            UxSocM m = uxSocM;
            // 480 wide on desk; otherwise the smaller of 380 and the frame width less MobileTouch.
            float w = m.Desk ? 480f : Mathf.Min(380f, frame.width - MobileTouch);
            float h = m.Desk ? 268f : Mathf.Min(m.Compact ? 200f : 220f, frame.height - 16f);
            Rect dialog = UxDraw.Snap(new Rect(frame.center.x - w / 2f, frame.center.y - h / 2f, w, h));
            socialPartyTransferModal06 = dialog;
            UxDraw.Fill(dialog, UxTokens.Navy800);
            UxDraw.Frame(dialog, UxTokens.SteelHi, UxDraw.Hair);
            UxDraw.Brackets(dialog, m.Bracket);
            float inset = m.Desk ? 20 : m.Compact ? 10 : 14;
            Rect body = UnityEngine.Rect.MinMaxRect(dialog.x + inset, dialog.y + inset, dialog.xMax - inset, dialog.yMax - inset);
            float closeSize = m.Desk ? 40f : 34f;
            Rect close = UxDraw.Snap(new Rect(body.xMax - closeSize, body.y, closeSize, closeSize));
            Rect closeHit = UxMetrics.Hit(close);
            socialPartyTransferClose06 = closeHit;
            // Only the RequestFailed and GroupChanged notices replace the title; any other notice
            // leaves it.
            string closeNote = socialPartyNotice03 is SocialPartyNotice03.RequestFailed or SocialPartyNotice03.GroupChanged
                ? SocialPartyNoticeText03() : "";
            // Gem + title on the header's own centre line.
            float gemPx = m.Compact ? 1.25f : 1.5f;
            Vector2 gem = UxDraw.PixelsSize("gem", gemPx);
            UxDraw.Pixels(body.x, close.center.y - gem.y / 2f, "gem", gemPx);
            Rect title = UnityEngine.Rect.MinMaxRect(body.x + gem.x + 8f, close.y, close.x - 8f, close.yMax);
            if (string.IsNullOrEmpty(closeNote))
                UxSocialParts.Label(title, "TRANSFER LEADERSHIP",
                    m.Desk ? 2.5f : m.Compact ? 1.5f : 2f, UxTokens.Ivory);
            else UxFont.Text(title, Loc.Raw(closeNote), m.Small, UxTokens.Gold, TextAnchor.MiddleLeft, true);
            UxSocialParts.GlyphPlate(close, "close", m.Compact ? 1.25f : 1.5f, UxSocState(closeHit, true));
            float bodyY = close.yMax + (m.Compact ? 6 : 10);
            UxDraw.HLine(body.x, body.xMax, bodyY, UxTokens.Steel);
            // Close is checked before the portraits and buttons are drawn, so nothing further is
            // drawn on that event.
            if (UxSocClick(closeHit)) { ResetSocialPartyUI03(); SocialConsume01(); return; }

            Rect actions = UxDraw.Snap(new Rect(body.x, body.yMax - m.BtnH, body.width, m.BtnH));
            float presY = bodyY + (m.Compact ? 6 : 10);
            float stage = actions.y - (m.Compact ? 6 : 10) - presY;
            // The portrait side is the free stage height clamped to 32–72 on desk or 32–52
            // otherwise.
            float side = Mathf.Clamp(stage, 32f, m.Desk ? 72f : 52f);
            float arrowW = UxSocialParts.PixelsSize("arrow", m.Compact ? 1.5f : 2f).x + 16f;
            // Each half beside the arrow gets an equal share of the remaining width.
            float pairW = (body.width - arrowW) / 2f;
            float portraitY = presY + stage / 2f;
            // The leader is looked up again on every draw; if missing, an empty frame with
            // "Unavailable" is drawn.
            SocialProfile leader = SocialPartyMember03(CoreSocial.State.party.leaderAccountId);
            for (int i = 0; i < 2; i++) {
                SocialProfile p = i == 0 ? leader : target;
                Rect port = UxDraw.Snap(new Rect(i == 0 ? body.x : body.x + pairW + arrowW, portraitY - side / 2, side, side));
                UxSocialParts.PortraitFrame(port, selected: i == 1, leader: i == 0);
                float portInset = UxDraw.Hair * 2;
                if (p != null) UxSocPortrait(p, SocialDisplayName01(p), new Rect(port.x + portInset, port.y + portInset, port.width - portInset * 2, port.height - portInset * 2));
                // The name box is 28 px tall, centred on the portrait's midline, and at least 20
                // px wide.
                Rect nameR = new Rect(port.xMax + 8, portraitY - 14, Mathf.Max(20, pairW - side - 10), 28f);
                UxFont.Text(nameR, p == null ? "Unavailable" : Loc.Raw(SocialDisplayName01(p)), m.Body,
                    UxTokens.Ivory, TextAnchor.MiddleLeft, true);
                socialPartyTransferPortraits06[i] = port;
                socialPartyTransferNames06[i] = nameR;
            }
            UxSocialParts.PixelsCentered(new Vector2(body.x + pairW + arrowW / 2f, portraitY),
                "arrow", m.Compact ? 1.5f : 2f);
            float actGap = m.Desk ? 12f : 8f;
            float actW = (actions.width - actGap) / 2f;
            Rect cancel = UxDraw.Snap(new Rect(actions.x, actions.y, actW, actions.height));
            Rect transfer = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(cancel.xMax + actGap, actions.y, actions.xMax, actions.yMax));
            socialPartyCancel03 = cancel;
            socialPartyTransfer03 = transfer;
            if (UxSocButton(cancel, "CANCEL", UxDraw.Kind.Secondary)) { ResetSocialPartyUI03(); SocialConsume01(); return; }
            // Called every draw; it both decides whether the button is enabled and fills in the
            // request sent on click.
            bool canTransfer = PrepareSocialPartyRequest03(out SocialPartyRequest03 request);
            // The label switches to "Sending..." while a request is pending.
            if (UxSocButton(transfer, socialPartyPending03 ? "Sending..." : "TRANSFER",
                    UxDraw.Kind.Primary, canTransfer)) {
                if (CoreSocial.Act("party_leader", request.targetAccountId, null, null, null))
                    MarkSocialPartyPending03(request);
                else socialPartyNotice03 = SocialPartyNotice03.RequestFailed;
                SocialConsume01();
            }
        }

        // ---- Chat ------------------------------------------------------

                void UxSocChatView(Rect body) {
            // Splits the body into a chat well on top and, at the bottom, an input field with a
            // send button. Send needs a non-blank message and an idle service, and the text is
            // kept as pending only if Act accepts it.
            UxSocM m = uxSocM;
            float inputH = Mathf.Max(m.BtnH, 40f);
            float sendW = m.Desk ? 140 : m.Compact ? 84 : 104;
            Rect form = UxDraw.Snap(new Rect(body.x, body.yMax - inputH, body.width, inputH));
            Rect send = UxDraw.Snap(new Rect(form.xMax - sendW, form.y, sendW, inputH));
            Rect field = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(form.x, form.y, send.x - 8, form.yMax));
            Rect well = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(body.x, body.y, body.xMax, form.y - m.Gap));
            UxSocChatWell(well);
            socialChat01 = UxSocField(field, socialChat01, 240, MobileText.Kind.Chat,
                "social-party-chat", "Group message", false);
            if (UxSocButton(send, "SEND", UxDraw.Kind.Primary,
                    !CoreSocial.Busy && !string.IsNullOrWhiteSpace(socialChat01))) {
                // Captured before Act, so it records the confirmed version from before this
                // message.
                socialChatConfirmation01 = CoreSocial.ChatConfirmedVersion;
                if (CoreSocial.Act("party_chat", 0, null, socialChat01, null)) socialChatPending01 = socialChat01;
            }
        }

                /// <summary>
                /// Measures every message first to get the total height and scroll range, then
                /// handles wheel and drag input, then draws only the parts that fall inside the
                /// inset viewport. A scroll thumb is added when the content overflows.
                /// </summary>
                void UxSocChatWell(Rect r) {
            UxSocM m = uxSocM;
            UxSocialParts.InsetBox(r, lit: false);
            socialChatViewport02 = r;
            SocialState s = CoreSocial.State;
            SocialChat[] chat = s.chat ?? Array.Empty<SocialChat>();
            float inset = m.Desk ? 12f : 8f;
            float port = m.Desk ? 40f : m.Compact ? 28 : VipGlyphPitch07;
            float bx = r.x + inset + port + 8;
            float bw = r.xMax - inset - 6 - bx;
            int bodyPx = m.Body, smallPx = m.Small;
            float lineH = bodyPx + 4, headH = smallPx + 6, gap = m.Desk ? 10f : 8f;
            float textW = bw - 20;
            float contentH = 0;
            for (int i = 0; i < chat.Length; i++) {
                if (chat[i] == null) continue;
                int lines = UxSocialParts.Wrap(chat[i].text ?? "", textW, bodyPx, false, 8).Length;
                // Row height is the larger of the portrait and 8 + header + lines + 6, plus the
                // gap. For example, Small 12 and Body 14 with two lines give 8 + 18 + 36 + 6 = 68.
                contentH += Mathf.Max(port, 8 + headH + lines * lineH + 6) + gap;
            }
            float viewH = r.height - inset * 2;
            // The gap is subtracted once because the last row has no gap after it.
            float maxScroll = Mathf.Max(0, contentH - gap - viewH);
            string newestId = s.party?.id;
            string tailId = chat.Length > 0 ? chat[chat.Length - 1]?.id : "";
            // Uses the previous frame's total, so a view within 24 px of the old bottom still
            // counts as following the bottom.
            bool followBottom = uxSocChatScroll >= Mathf.Max(0, uxSocChatTotal - gap - viewH) - 24f;
            // Jumps to the bottom when the party id changes, or when a new last message arrives
            // while following the bottom.
            if (newestId != uxSocChatParty || (tailId != uxSocChatTail && followBottom)) uxSocChatScroll = maxScroll;
            uxSocChatParty = newestId;
            uxSocChatTail = tailId;
            uxSocChatTotal = contentH;
            Event e = Event.current;
            if (GUI.enabled && !uxSocBusy) {
                // Each wheel unit scrolls 22 px.
                if (e.type == EventType.ScrollWheel && r.Contains(mouse)) { uxSocChatScroll += e.delta.y * 22f; e.Use(); }
                // Starting a drag clears clicked, so a press in the well doesn't also act as a
                // button click.
                if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(mouse) && !socialRelease01) {
                    uxSocChatDragging = true; uxSocChatDragY = mouse.y; clicked = false; e.Use();
                }
                // Dragging subtracts the pointer movement, so content moves with the pointer.
                if (e.type == EventType.MouseDrag && uxSocChatDragging) { uxSocChatScroll -= mouse.y - uxSocChatDragY; uxSocChatDragY = mouse.y; clicked = false; e.Use(); }
            }
            // A drag also ends on a repaint with the pointer no longer held, so releasing outside
            // the well still stops it.
            if (e.rawType == EventType.MouseUp || (!GameInput.UiPointerHeld && e.type == EventType.Repaint)) uxSocChatDragging = false;
            // Clamped after input so wheel or drag can't go past 0 or maxScroll.
            uxSocChatScroll = Mathf.Clamp(uxSocChatScroll, 0, maxScroll);
            // Fixed header + footer own part of the content height; hide rows
            // crossing either boundary instead of drawing into them.
            float inTop = r.y + inset, inBot = r.yMax - inset;
            if (chat.Length == 0) {
                UxFont.Text(new Rect(r.x + inset, r.y + inset, r.width - inset * 2, m.Lead + 8), "Say hello to your group.", m.Lead, UxTokens.Muted);
                return;
            }
            float y = inTop - uxSocChatScroll;
            for (int i = 0; i < chat.Length; i++) {
                SocialChat c = chat[i];
                if (c == null) continue;
                string[] lines = UxSocialParts.Wrap(c.text ?? "", textW, bodyPx, false, 8);
                float rowH = Mathf.Max(port, 8 + headH + lines.Length * lineH + 6);
                // A row is handled if any part of it overlaps the viewport.
                if (y + rowH >= inTop && y <= inBot) {
                    bool mine = c.accountId == CoreSocial.Actor;
                    // The background is clipped to the viewport instead of spilling into the fixed
                    // edges.
                    Rect msg = UnityEngine.Rect.MinMaxRect(bx, Mathf.Max(y, inTop), bx + bw, Mathf.Min(y + rowH, inBot));
                    if (msg.height > 0) {
                        UxDraw.Fill(msg, mine ? UxTokens.Selected : UxTokens.Navy800);
                        UxDraw.Fill(new Rect(msg.x, msg.y, UxDraw.Texel(3), msg.height),
                            mine ? UxTokens.Violet300 : UxTokens.Steel);
                    }
                    Rect p = new Rect(r.x + inset, y, port, port);
                    // Portraits are drawn only when fully inside, so partly scrolled rows show
                    // none.
                    if (p.y >= inTop && p.yMax <= inBot) {
                        UxSocialParts.PortraitFrame(p, selected: false, leader: false);
                        float pinset = UxDraw.Hair * 2;
                        string speaker = !string.IsNullOrEmpty(c.heroName) ? c.heroName : c.account;
                        UxSocPortrait(SocialPerson02(c.accountId), speaker,
                            new Rect(p.x + pinset, p.y + pinset, p.width - pinset * 2, p.height - pinset * 2));
                    }
                    float header = y + 6;
                    if (header >= inTop && header + headH <= inBot) {
                        string speaker = !string.IsNullOrEmpty(c.heroName) ? c.heroName : c.account;
                        string stamp = "";
                        try {
                            // c.at is read as Unix milliseconds and shown as local HH:mm.
                            DateTimeOffset wall = DateTimeOffset.FromUnixTimeMilliseconds(c.at);
                            wall = wall.ToLocalTime();
                            stamp = wall.ToString("HH:mm", UxSocCulture);
                        } catch (ArgumentOutOfRangeException) {
                            // Out-of-range timestamps simply show no time.
                        }
                        float stampW = UxFont.Width(stamp, smallPx) + 4f;
                        UxFont.Text(new Rect(bx + 10, header, bw - 20 - stampW - 6, headH),
                            Loc.Raw(speaker ?? ""), smallPx, UxTokens.Gold, TextAnchor.MiddleLeft, true);
                        UxFont.Text(new Rect(bx + bw - 10 - stampW, header, stampW, headH),
                            Loc.Raw(stamp), smallPx, UxTokens.Muted, TextAnchor.MiddleRight);
                    }
                    for (int l = 0; l < lines.Length; l++) {
                        float ly = y + 6 + headH + l * lineH;
                        // Lines that are even partly outside the viewport are skipped.
                        if (ly < inTop || ly + lineH > inBot) continue;
                        UxFont.Text(new Rect(bx + 10, ly, textW, lineH), Loc.Raw(lines[l]), bodyPx, UxTokens.Ivory);
                    }
                }
                y += rowH + gap;
            }
            if (maxScroll > 0) {
                float trackH = r.height - inset * 2;
                // Thumb height is the view-to-content ratio of the track, never below
                // UxPauseSessionTitle; Max(1, …) avoids dividing by zero. Its offset follows
                // scroll / maxScroll.
                float thumbH = Mathf.Max(UxPauseSessionTitle, trackH * viewH / Mathf.Max(1f, contentH));
                UxDraw.Fill(new Rect(r.xMax - 5, r.y + inset + (trackH - thumbH) * (uxSocChatScroll / maxScroll), UxDraw.Texel(3), thumbH), UxTokens.Violet500);
            }
        }

        // ---- Journey stream (inventory entry) ---------------------------

        bool UxStreamRouted => !StreamEntryReview01.Active && UxPnRoute("ux.stream");

                /// <summary>
                /// Saves the GUI matrix, scale, view size, mouse, colour and enabled flag, and
                /// restores them in finally even if UxStScreen throws. It then marks the pointer as
                /// over UI, clears clicked, and uses mouse and wheel events so nothing underneath
                /// handles them. It always returns true.
                /// </summary>
                bool DrawStreamUnified(Player p) {
            Matrix4x4 savedMatrix = GUI.matrix;
            float savedUi = ui, savedVw = VW, savedVh = VH;
            Vector2 savedMouse = mouse;
            Color savedColor = GUI.color;
            bool savedEnabled = GUI.enabled;
            try {
                UxStScreen(p, savedMouse);
            } finally {
                GUI.matrix = savedMatrix;
                ui = savedUi; VW = savedVw; VH = savedVh;
                mouse = savedMouse;
                GUI.color = savedColor;
                GUI.enabled = savedEnabled;
            }
            MouseOverUI = true;
            clicked = false;
            if (Event.current.isMouse || Event.current.type == EventType.ScrollWheel) Event.current.Use();
            return true;
        }

                /// <summary>
                /// Repeat calls do nothing while closing; the first call records the close start in
                /// unscaled time and plays a sound.
                /// </summary>
                void UxStClose() {
            if (uxStClosing) return;
            uxStClosing = true;
            uxStCloseAt = Time.unscaledTime;
            ConsumeStreamEntryPointer01();
            Sfx.Play("ui", 0.5f, 0.08f);
        }

                /// <summary>
                /// Returns true only for an enabled hit that was clicked. It then ends any stream
                /// drag and holds back primary input until the pointer is released.
                /// </summary>
                bool UxStPress(Rect hit, bool enabled) {
            if (!enabled || !UxJClick(hit)) return false;
            streamEntryDragging = false;
            GameInput.SuppressPrimaryUntilRelease();
            return true;
        }
    }
}
