/*
 * Draws parts of the HUD's social interface with Unity's immediate-mode GUI. These are a
 * profile-card footer offering the next friendship or group action, a page of three loot-rule
 * cards the group leader can pick and apply, a group-invitation banner, and a compact pill showing
 * group status that opens the social hub. Each method lays out rectangles from the current
 * metrics, draws, and acts on clicks in the same pass, sending requests through CoreSocial. The
 * banner and pill install a scaled GUI.matrix anchored at the safe frame and restore the earlier
 * state in finally blocks. On repaint both record text probes with their on-screen rectangles.
 */
using System;
using UnityEngine;
namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Chooses one primary action from the relationship with this profile. A non-friend gets
        /// accept (incoming request), a disabled "Request sent" (outgoing) or add friend. A friend
        /// gets invite, or an "IN YOUR GROUP" label when already a teammate.
        /// </summary>
        void UxCardBondFooter(Rect r, SocialProfile person)
        {
            var s = uxSocM;
            var friend = SocialClientState.Contains(CoreSocial.State ?.friendIds, person.accountId);
            var blocked = SocialClientState.Contains(CoreSocial.State ?.blockedIds, person.accountId);
            var incoming = SocialClientState.Contains(CoreSocial.State ?.incomingIds, person.accountId);
            var outgoing = SocialClientState.Contains(CoreSocial.State ?.outgoingIds, person.accountId);
            var teammate = SocialRelation01(CoreSocial.State ?.members, person.accountId);
            // Base gate for every action: the social service must be ready, available and idle,
            // the person must not be blocked, and the card must not be the player's own.
            var canBond = CoreSocial.Ready && CoreSocial.Available && !CoreSocial.Busy && !blocked && person.accountId != CoreSocial.Actor;
            var primary = !friend ? incoming ? "Accept friendship" : outgoing ? "Request sent" : "Add friend" : teammate ? "IN YOUR GROUP" : "Invite to group";
            // Friends can be invited only while they are not teammates and the group has fewer
            // than 4 members; a missing state counts as 0 members. Example: 3 members gives
            // enabled, 4 gives disabled. Non-friends are disabled while an outgoing request
            // exists, so a request is never sent twice.
            var primaryEnabled = canBond && (friend ? !teammate && (CoreSocial.State ?.members ?.Length ?? 0) < 4 : !outgoing);
            // The button takes 46% of the row, capped at 300 on desktop and 220 otherwise, and is
            // right-aligned. Example: a 400-wide row gives round(min(184, 220)) = 184.
            var buttonW = Mathf.Round(Mathf.Min(r.width * 0.46f, s.Desk ? 300 : 220));
            var button = UxDraw.Snap(new Rect(r.xMax - buttonW, r.y, buttonW, r.height));
            var status = Loc.T("Current group") + ": " + Loc.T(SocialBonuses.BonusTier > 0 ? "Bonus active" : "Bonus inactive");
            var statusMark = UxDraw.Texel(s.Desk ? 8 : 6);
            // The presence mark shows state 2 when any bonus tier is active and 0 otherwise,
            // matching the green or muted status text beside it.
            UxSocialParts.Presence(r.x + statusMark / 2f, r.center.y, statusMark, SocialBonuses.BonusTier > 0 ? 2 : 0);
            // The status text fills the space between the mark and the button, leaving UxSdSep
            // before the button.
            UxFont.Text(UnityEngine.Rect.MinMaxRect(r.x + statusMark + 8, r.y, button.x - UxSdSep, r.yMax), Loc.Raw(status), s.Small, SocialBonuses.BonusTier > 0 ? UxTokens.Success : UxTokens.Muted, TextAnchor.MiddleLeft, true);
            // Violet accent for a friend already in the group, gold while a request is outgoing,
            // otherwise the button's default colour.
            var accent = friend && teammate ? UxTokens.Violet300 : outgoing ? UxTokens.Gold : (Color?)null;
            var hit = UxMetrics.Hit(button);
            UxSocialParts.Button(button, primary, UxDraw.Kind.Primary, UxSocState(hit, primaryEnabled), s.LabelPx, accent);
            // The button is drawn every pass; the request is sent only on a click while enabled.
            if (!(primaryEnabled && UxSocClick(hit))) return;
            if (friend) CoreSocial.Invite(person.accountId);
            else CoreSocial.Act(incoming ? "friend_accept" : "friend_request", person.accountId);
        }
        /// <summary>
        /// Keeps the party-rule UI in step with the live loot mode and its revision, or resets it
        /// when there is no party. It then draws the leader header, three selectable rule cards, a
        /// notice line and an Apply button.
        /// </summary>
        void UxCardRulesPage(Rect body)
        {
            var s = uxSocM;
            if (CoreSocial.HasParty) ObserveSocialPartyUI03(CoreSocial.State.party.lootMode, CoreSocial.State.party.lootPolicyRevision);
            else ResetSocialPartyUI03();
            // The observe/reset step runs before this return, so the draft state tracks server
            // changes even while another sheet is open.
            if (socialPartySheet03 != SocialPartySheet03.Rules || !CoreSocial.HasParty) return;
            UxDraw.Panel(body, s.Bracket);
            var content = UxSocInner(body);
            var canManage = SocialPartyCanManage03();
            // Only the leader gets a live Apply button; card selection is gated separately by
            // canManage.
            var recognized = CoreSocial.State.party.leaderAccountId == CoreSocial.Actor;
            var headerH = s.Body + 10f;
            var header = UxDraw.Snap(new Rect(content.x, content.y, content.width, headerH));
            var crownT = s.Desk ? 2f : s.Compact ? 1.25f : 1.5f;
            var crown = UxDraw.PixelsSize("crown", crownT);
            UxDraw.Pixels(header.x, header.center.y - crown.y / 2f, "crown", crownT);
            UxFont.Text(UnityEngine.Rect.MinMaxRect(header.x + crown.x + 8, header.y, header.xMax, header.yMax),
                Loc.Raw(string.Format(Loc.T("Leader: {0}"), SocialPartyLeaderName03())), s.Body, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            var actionH = s.BtnH;
            var buttonW = s.Desk ? 240f : s.Compact ? 140f : 180f;
            // Layout is bottom-up: the Apply button sits bottom-right, the notice fills the space
            // to its left, and the cards span from under the header to above the button row.
            var buttonRow = UxDraw.Snap(new Rect(content.xMax - buttonW, content.yMax - actionH, buttonW, actionH));
            var notice = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(content.x, buttonRow.y, buttonRow.x - UxSdSep, buttonRow.yMax));
            var cardsRect = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(content.x, header.yMax + s.Gap, content.xMax, buttonRow.y - s.Gap));
            var gap = s.Desk ? 16f : s.Compact ? 6f : 10f;
            // Three equal columns separated by two gaps. Example: a width of 620 with gap 10 gives
            // (620 - 20) / 3 = 200 per card.
            var cardW = (cardsRect.width - gap * 2f) / 3f;
            // One title size is shared by all three cards, derived from every rule name against
            // the card width less 16, then raised to at least UxSocialParts.MinPx.
            var bodyPx = UxSocialParts.CommonDisplayPx(UxCardRuleNames, cardW - 16f, s.Desk ? 2.5f : s.Compact ? 1.5f : 2f);
            bodyPx = Mathf.Max(bodyPx, UxSocialParts.MinPx);
            var titleH = UxFont.DisplayHeight(bodyPx) + UxFont.DisplayAccent(bodyPx) * 2f;
            var chipH = s.Small + 8f;
            var bodyLine = s.Small + 3f;
            for (var i = 0; i < 3; i++)
            {
                var card = UxDraw.Snap(new Rect(cardsRect.x + i * (cardW + gap), cardsRect.y, cardW, cardsRect.height));
                // Each card's rectangle is kept in socialPartyRuleRects03 on every draw.
                socialPartyRuleRects03[i] = card;
                // A card can be both selected and loaded. selected follows the local draft and
                // gets a double violet frame; loaded follows the canonical mode and gets the
                // "Current" chip.
                var selected = socialPartyDraftMode03 == PartyModes03[i];
                var loaded = socialPartyCanonicalMode03 == PartyModes03[i];
                // Hover and pressed looks appear only for players who may change the rules; others
                // always see the normal state.
                var cardState = canManage ? UxSocState(card, true) : UxDraw.State.Normal;
                UxDraw.Card(card, selected || cardState == UxDraw.State.Hover || cardState == UxDraw.State.Pressed, s.Bracket);
                if (selected)
                {
                    var draftMark = UxDraw.Hair;
                    UxDraw.Frame(card, UxTokens.Violet300, draftMark);
                    // The inner frame is inset by one hairline so the two strokes sit side by
                    // side.
                    UxDraw.Frame(new Rect(card.x + draftMark, card.y + draftMark, card.width - draftMark * 2f, card.height - draftMark * 2f), UxTokens.Violet500, draftMark);
                }
                var padding = s.Desk ? 16f : s.Compact ? 6f : 10f;
                var content3 = UnityEngine.Rect.MinMaxRect(card.x + padding, card.y + padding, card.xMax - padding, card.yMax - padding);
                var description = (Loc.T(PartyRuleDescriptions06[i]) ?? "").Replace('\n', ' ');
                // Body lines are whatever fits after the title, chip and separator, clamped to
                // 1–3. Example: 100 px left with a 15 px line gives floor(6.67) = 6, clamped to 3.
                var maximumBodyLines = Mathf.Clamp(Mathf.FloorToInt((content3.height - titleH - chipH - UxSdSep) / bodyLine), 1, 3);
                var descriptionLines = UxSocialParts.Wrap(description, content3.width, s.Small, false, maximumBodyLines);
                // Content height adds fixed 6 px gaps after the title and after the chip.
                var bodyH = titleH + 6f + chipH + 6f + descriptionLines.Length * bodyLine;
                var icon = UxSocialCardsParts.RuleIcon(i);
                var availableIcon = content3.height - bodyH - 8f;
                var iconScale = 0f;
                var iconSize = Vector2.zero;
                // The icon is shown only when at least UxSdSep of height remains after the text
                // block and an 8 px gap.
                if (availableIcon >= UxSdSep)
                {
                    var iconBase = UxSocialCardsParts.Size(icon);
                    var fontStep = UxFont.Scale;
                    var maximumIcon = s.Desk ? 6f : s.Compact ? 3f : 4f;
                    // Scale is the smallest of half-width fit, height fit and the per-layout cap,
                    // snapped down to a multiple of 1/UxFont.Scale and never below 1. Example:
                    // fontStep 2 and a best fit of 3.3 give floor(6.6) / 2 = 3.
                    iconScale = Mathf.Max(1f, Mathf.Floor(Mathf.Min(content3.width * 0.5f / iconBase.x, availableIcon / iconBase.y, maximumIcon) * fontStep)) / fontStep;
                    iconSize = UxSocialCardsParts.PixelsSize(icon, iconScale);
                }
                var groupH = (iconScale > 0f ? iconSize.y + 8f : 0f) + bodyH;
                // Icon and text are centred vertically as one group inside the padded card.
                var groupY = content3.center.y - groupH / 2f;
                if (iconScale > 0f)
                {
                    UxSocialCardsParts.Pixels(content3.center.x - iconSize.x / 2f, groupY, icon, iconScale);
                    groupY += iconSize.y + 8f;
                }
                UxSocialParts.Label(new Rect(content3.x, groupY, content3.width, titleH), UxCardRuleNames[i], bodyPx, UxTokens.Ivory, TextAnchor.MiddleCenter, true);
                groupY += titleH + 6f;
                if (loaded)
                {
                    var current = Loc.T("Current");
                    var chipW = Mathf.Min(content3.width, UxSocialParts.ChipWidth(Loc.Upper(current), s.Small));
                    UxSocialParts.Chip(new Rect(content3.center.x - chipW / 2f, groupY, chipW, chipH), Loc.Upper(current), s.Small, UxTokens.VioletInk, UxTokens.Violet300, UxTokens.Violet300);
                }
                // Chip height is reserved even without a chip, so descriptions start at the same
                // height on all three cards.
                groupY += chipH + 6f;
                UxSocialParts.Lines(content3.x, groupY, content3.width, descriptionLines, s.Small, UxTokens.Ivory, TextAnchor.MiddleCenter, false, bodyLine);
                // A click sets the draft mode, consumes the event and ends drawing for this pass,
                // skipping the remaining cards and the footer.
                if (canManage && UxSocClick(card))
                {
                    SelectSocialPartyRule03(PartyModes03[i]);
                    SocialConsume01();
                    return;
                }
            }
            var noticeText = SocialPartyNoticeText03();
            var explanation = Loc.T("New rules apply to new fights.");
            var lineHeight = s.Small + 4f;
            // With a notice, two lines straddle the notice area's centre: the gold notice above
            // and the muted explanation below.
            if (!string.IsNullOrEmpty(noticeText))
            {
                var y = notice.center.y - lineHeight;
                UxFont.Text(new Rect(notice.x, y, notice.width, lineHeight), Loc.Raw(noticeText), s.Small, UxTokens.Gold, TextAnchor.MiddleLeft, true);
                UxFont.Text(new Rect(notice.x, y + lineHeight, notice.width, lineHeight), Loc.Raw(explanation), s.Small, UxTokens.Muted, TextAnchor.MiddleLeft, false);
            }
            else UxFont.Text(notice, Loc.Raw(explanation), s.Small, UxTokens.Muted, TextAnchor.MiddleLeft, false);
            // The Apply hit area is stored even for non-leaders, whose button is drawn disabled.
            socialPartyApply03 = UxMetrics.Hit(buttonRow);
            if (recognized)
            {
                // Apply is enabled only when PrepareSocialPartyRequest03 reports a ready request;
                // the label reads "Sending..." while a request is pending.
                var ready = PrepareSocialPartyRequest03(out var request);
                var changed = UxSocButton(buttonRow, socialPartyPending03 ? "Sending..." : "Apply", UxDraw.Kind.Primary, ready);
                if (changed)
                {
                    // A successful send marks the request pending; a refusal sets the failure
                    // notice. The event is consumed either way.
                    if (CoreSocial.SetLootMode(request.lootMode)) MarkSocialPartyPending03(request);
                    else socialPartyNotice03 = SocialPartyNotice03.RequestFailed;
                    SocialConsume01();
                }
            }
            else UxSocButton(buttonRow, "Apply", UxDraw.Kind.Primary, false);
        }
        /// <summary>
        /// Without touch controls this is always true; with touch it holds only when the safe frame
        /// is wider than tall.
        /// </summary>
        static bool UxInviteRouted => TouchControls.Active ? SafeFrame.Frame.width > SafeFrame.Frame.height : true;
        /// <summary>
        /// Saves the GUI matrix, colour and enabled flag and restores them even if drawing throws;
        /// always returns true.
        /// </summary>
        bool DrawSocialInviteUnified()
        {
            var oldMatrix = GUI.matrix;
            var oldColour = GUI.color;
            var oldEnabled = GUI.enabled;
            try { UxInviteBanner(); }
            finally
            {
                GUI.matrix = oldMatrix;
                GUI.color = oldColour;
                GUI.enabled = oldEnabled;
            }
            return true;
        }
        void UxInviteBanner()
        {
            // Banner coordinates start at the safe-frame origin and are uniformly scaled by
            // socialInviteDensity07.
            var world = Matrix4x4.TRS(new Vector3(SafeFrame.Frame.x, SafeFrame.Frame.y, 0f), Quaternion.identity, Vector3.one * socialInviteDensity07);
            GUI.matrix = world;
            GUI.color = Color.white;
            GUI.enabled = true;
            // Probes and clip counts are rebuilt on each repaint. The announcement sound is
            // counted once per latch, and it plays only outside asset validation.
            if (Event.current.type == EventType.Repaint)
            {
                socialInviteText07.Clear();
                SocialInviteNoticeTextClips07 = 0;
                if (!socialInviteAnnounced07)
                {
                    socialInviteAnnounced07 = true;
                    ++SocialInviteNoticeSoundCount07;
                    if (!ArtAssets.ValidationMode) Sfx.Play("ui", 0.45f, 0.08f);
                }
            }
            var r = socialInviteFrame07;
            // A new invitation id restarts the entrance animation from the current unscaled time.
            if (uxInviteShown != socialInviteCurrent07.id) { uxInviteShown = socialInviteCurrent07.id; uxInviteAt = Time.unscaledTime; }
            var still = UxMotion.Reduced || PauseReducedMotion;
            // Reduced motion skips straight to the final state; otherwise progress runs over
            // NpcFadeInTime and is eased.
            var tRaw = still ? 1f : UxMotion.Progress(uxInviteAt, NpcFadeInTime);
            var t = UxMotion.Decelerate(tRaw);
            var animating = tRaw < 1f;
            // Scales from 0.98 to 1 about the panel centre: offsetting by p·(1 − q) keeps the
            // centre fixed. Example: q = 0.98 with centre x = 500 shifts by 10 so x = 500 maps to
            // itself.
            if (!still && animating) { var q = Mathf.Lerp(0.98f, 1f, t); var p = r.center; GUI.matrix = world * Matrix4x4.TRS(new Vector3(p.x * (1 - q), p.y * (1 - q), 0f), Quaternion.identity, new Vector3(q, q, 1)); }
            GUI.color = new Color(1, 1, 1, t);
            var state = SocialInviteNoticeState07;
            // Desktop layout applies from 1000 wide; strip layout applies below 200 tall, and
            // desktop wins in each size choice.
            var des = r.width >= 1000f; var strip = r.height < 200f;
            float g = des ? VipGlyphSize07 : strip ? 10 : 14, bT = des ? 1.5f : 1.25f;
            UxDraw.Panel(r, bT);
            var inner = UnityEngine.Rect.MinMaxRect(r.x + g, r.y + g, r.xMax - g, r.yMax - g);
            var x = des ? 40f : strip ? 30f : 34f;
            var close = UxDraw.Snap(new Rect(inner.xMax - x, inner.y, x, x));
            var closeHit = UxMetrics.Hit(close); socialInviteClose07 = closeHit;
            var mk = des ? 3f : strip ? 1.67f : 2f;
            var gemT = des ? 1.75f : strip ? 1.25f : 1.5f;
            var gemSz = UxDraw.PixelsSize("gem", gemT);
            var title = state == "expired" ? "Invitation expired" : "Group invitation";
            var headH = Mathf.Max(x, UxFont.DisplayHeight(mk) + UxFont.DisplayAccent(mk) * 2f);
            // The title is capped so it never enters the close-button column, mirrored on both
            // sides. Gem, gap and title are then centred together.
            var maxTitle = inner.width - (x + 8f) * 2f - gemSz.x - 10f;
            var titleW = Mathf.Min(UxFont.DisplayWidth(title, mk), maxTitle);
            var titleX = inner.center.x - (gemSz.x + 10f + titleW) / 2f;
            var titleR = new Rect(titleX + gemSz.x + 10f, inner.y, titleW + 2f, headH);
            UxDraw.Pixels(titleX, inner.y + headH / 2f - gemSz.y / 2f, "gem", gemT);
            UxSocialParts.Label(titleR, title, mk, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            socialInviteTitle08 = titleR;
            UxInviteProbe("title", titleR, title, Loc.Upper(Loc.T(title)), Mathf.RoundToInt(UxFont.DisplayHeight(mk)));
            // A divider runs between the close-button margins under the header, with a dot at its
            // centre.
            var relicS = strip ? 4f : 6f; var ry = inner.y + headH + relicS;
            UxDraw.HLine(inner.x + x + 8f, inner.xMax - x - 8f, ry, UxTokens.Steel);
            UxDraw.PixelsCentered(new Vector2(inner.center.x, ry), "dot", strip ? 1f : 1.25f);
            var actionH = des ? 52f : strip ? 38f : 42f;
            // Two equal buttons, each at most half of the inner width less 16 and capped by
            // layout. Decline sits left and accept right, centred as a pair.
            var actionW = Mathf.Min((inner.width - 16f) / 2f, des ? 320f : 230f);
            var actionGap = des ? 20f : 12f;
            var decline = UxDraw.Snap(new Rect(inner.center.x - (actionW * 2f + actionGap) / 2f, inner.yMax - actionH, actionW, actionH));
            var accept = UxDraw.Snap(new Rect(decline.xMax + actionGap, decline.y, actionW, actionH));
            var declineHit = UxMetrics.Hit(decline); var acceptHit = UxMetrics.Hit(accept);
            socialInviteDecline07 = declineHit; socialInviteAccept07 = acceptHit;
            var senderT = des ? 22 : strip ? 15 : 17; var metaT = des ? 17 : 13;
            var senderS = senderT + 8; var chipH = des ? 38f : strip ? 26f : 30f;
            var statusH = 19f; var senderGap = strip ? 4f : 8f; var bodyGap = strip ? 4f : 8f;
            var top = ry + senderGap; var bottom = decline.y - senderGap;
            var hasStatus = state != "pending";
            var contentH = senderS + bodyGap + chipH + (hasStatus ? statusH + 2f : 0f);
            // The sender, chips and optional status are centred between the divider and the
            // buttons, but never start above the top.
            var contentY = top + Mathf.Max(0, (bottom - top - contentH) / 2f);
            // An empty sender account is shown as the localized "Adventurer".
            var sender = string.IsNullOrEmpty(socialInviteCurrent07.fromAccount) ? Loc.T("Adventurer") : socialInviteCurrent07.fromAccount;
            UxInviteSender(new Rect(inner.x, contentY, inner.width, senderS), sender, senderT);
            contentY += senderS + bodyGap;
            var fiction = string.Format(Loc.T("{0}/4 members"), socialInviteCurrent07.memberCount);
            // Remaining seconds are rounded up and never negative. Example: 1500 ms gives 2499 /
            // 1000 = 2; 1 ms gives 1; −500 ms gives 499 / 1000 = 0.
            var who = Math.Max(0L, (socialInviteCurrent07.expiresAt - SocialInviteNow07 + 999L) / 1000L);
            var timeText = string.Format(Loc.T("Expires in {0} s"), who);
            var glyphT = des ? 2f : strip ? 1.25f : 1.5f;
            var glyphS = UxSocialParts.PixelsSize("group", glyphT).x;
            var chipGap = 6f;
            // Both chips share one width: the wider text plus glyph and UxHdAccount, ceiled.
            var metaWidth = Mathf.Ceil(
                Mathf.Max(
                    UxFont.Width(fiction, metaT, true),
                    UxFont.Width(timeText, metaT, true)
                ) + glyphS + UxHdAccount
            );
            // That width is capped at half the inner width less UxSdSep, and the chips sit
            // mirrored about the centre with chipGap on each side.
            metaWidth = Mathf.Min(metaWidth, (inner.width - UxSdSep) / 2f);
            var membersR = UxDraw.Snap(new Rect(inner.center.x - metaWidth - chipGap, contentY, metaWidth, chipH));
            var expiryR = UxDraw.Snap(new Rect(inner.center.x + chipGap, contentY, metaWidth, chipH));
            UxInviteChip(membersR, "group", fiction, metaT, glyphT, UxTokens.Muted, "members");
            UxInviteChip(expiryR, "hourglass", timeText, metaT, glyphT, UxTokens.Ivory, "expiry");
            socialInviteMembers08 = membersR;
            socialInviteExpiry08 = expiryR;
            contentY += chipH + 2f;
            // The status rectangle is stored even when no status line is drawn.
            socialInviteStatus08 = new Rect(inner.x, contentY, inner.width, statusH);
            if (hasStatus)
            {
                // Known states map to fixed messages; "error" and any other state fall through to
                // socialInviteError07, and a null message draws as empty text.
                var message = state == "expired" ? "This invitation expired."
                    : state == "unavailable" ? "This invitation is no longer available."
                    : state == "already_grouped" ? "You are already in a group."
                    : state == "sending" ? "Sending..." : socialInviteError07;
                var r3 = new Rect(inner.x + x, contentY, inner.width - x * 2f, statusH);
                UxFont.Text(r3, message ?? "", 13, state == "error" ? UxTokens.DangerHi : UxTokens.Muted, TextAnchor.MiddleCenter, false);
                UxInviteProbe("status", r3, message ?? "", Loc.T(message ?? ""), 13);
            }
            // While a response is outstanding, accept is blocked. Accept also needs a known,
            // unexpired invite and no current party.
            var noResponse = SocialInviteBusy07 || socialInvitePendingId07 != null;
            var acceptEnabled = socialInviteKnown07 && SocialInviteNow07 < socialInviteCurrent07.expiresAt && !SocialInviteHasParty07 && !noResponse;
            var declineAction = SocialInviteSecondaryRequests07();
            // Decline stays usable when it doubles as "View requests", even with a response
            // outstanding.
            var declineEnabled = declineAction || !noResponse;
            var declineLabel = declineAction ? "View requests" : "Decline";
            var btnT = des ? 2.5f : strip ? 1.5f : 1.67f;
            UxSocialParts.Button(accept, "Accept", UxDraw.Kind.Primary, UxInviteState(acceptHit, acceptEnabled), btnT);
            UxSocialParts.Button(decline, declineLabel, UxDraw.Kind.Secondary, UxInviteState(declineHit, declineEnabled), btnT);
            UxSocialParts.GlyphPlate(close, "close", des ? 2f : strip ? 1.25f : 1.5f, UxInviteState(closeHit, true));
            UxInviteProbe("accept", accept, "Accept", Loc.Upper(Loc.T("Accept")), Mathf.RoundToInt(UxFont.DisplayHeight(btnT)));
            UxInviteProbe(declineAction ? "requests" : "decline", decline, declineLabel, Loc.Upper(Loc.T(declineLabel)), Mathf.RoundToInt(UxFont.DisplayHeight(btnT)));
            // Input is taken only after the entrance animation ends, for a recorded tap in the
            // current context. Close wins over accept, and accept over decline.
            var consume = !animating && socialInviteTap07 && SocialInviteContextCurrent07();
            var wantClose = consume && closeHit.Contains(socialInvitePointer07);
            var wantAccept = consume && acceptEnabled && acceptHit.Contains(socialInvitePointer07);
            var wantDecline = consume && declineEnabled && declineHit.Contains(socialInvitePointer07);
            if (wantClose) SocialInviteDismiss07();
            else if (wantAccept) SocialInviteAct07("party_accept");
            else if (wantDecline)
            {
                // "View requests" records the action and the invite id, bumps the action counter,
                // dismisses the banner and then opens the requests view.
                if (declineAction)
                {
                    SocialInviteNoticeLastAction07 = "view_requests";
                    SocialInviteNoticeLastActionInviteId07 = socialInviteCurrent07.id;
                    ++SocialInviteNoticeActionCount07;
                    SocialInviteDismiss07();
                    OpenSocialInviteRequests07();
                }
                else SocialInviteAct07("party_reject");
            }
            // The tap is cleared at the end of every call, so it is acted on at most once.
            socialInviteTap07 = false;
        }
        /// <summary>
        /// Pressed needs the pointer inside together with the release flag. Hover is shown only
        /// without touch controls, and disabled overrides both.
        /// </summary>
        UxDraw.State UxInviteState(Rect hit, bool enabled)
        {
            if (!enabled) return UxDraw.State.Disabled;
            var hit2 = hit.Contains(socialInvitePointer07);
            if (hit2 && socialInviteRelease07) return UxDraw.State.Pressed;
            if (hit2 && !TouchControls.Active) return UxDraw.State.Hover;
            return UxDraw.State.Normal;
        }
        /// <summary>
        /// Lays out the sender name in gold followed by the context text, centred as one run. The
        /// gap between them is 35% of the font size; example: size 17 gives round(5.95) = 6.
        /// </summary>
        void UxInviteSender(Rect r, string sender, int size)
        {
            var context = Loc.T("invited you to a group.");
            var allowance = Mathf.Round(size * 0.35f);
            var contextWidth = UxFont.Width(context, size, false);
            // The name gets what the context leaves, but never less than 32, and is shortened to
            // fit.
            var maxName = Mathf.Max(32f, r.width - contextWidth - allowance);
            var shown = UxFont.FitString(sender ?? "", maxName, size, true);
            var nameWidth = UxFont.Width(shown, size, true);
            var left = r.center.x - (nameWidth + allowance + Mathf.Min(contextWidth, r.width - nameWidth - allowance)) / 2f;
            var nameRect = new Rect(left, r.y, nameWidth + 1f, r.height);
            // The context box runs to the row's right edge and is at least 8 wide.
            var contextRect = new Rect(left + nameWidth + allowance, r.y, Mathf.Max(8f, r.xMax - (left + nameWidth + allowance)), r.height);
            UxFont.Text(nameRect, Loc.Raw(shown), size, UxTokens.Gold, TextAnchor.MiddleLeft, true);
            UxFont.Text(contextRect, Loc.Raw(context), size, UxTokens.Ivory, TextAnchor.MiddleLeft, false);
            socialInviteSender08 = r;
            UxInviteProbe("sender", nameRect, shown, sender ?? "", size);
            UxInviteProbe("sender-context", contextRect, context, context, size);
        }
        /// <summary>
        /// Draws an inset chip with an icon on the left and centred text in the remaining width,
        /// then records a probe for the label.
        /// </summary>
        void UxInviteChip(Rect r, string icon, string text, int size, float iconT, Color ink, string role)
        {
            UxSocialParts.InsetBox(r, false);
            var timerIcon = icon == "hourglass";
            // The hourglass glyph comes from the card parts set; every other icon comes from the
            // general social parts.
            var glyph = timerIcon ? UxSocialCardsParts.PixelsSize(icon, iconT) : UxSocialParts.PixelsSize(icon, iconT);
            var x = r.x + 10f;
            if (timerIcon) UxSocialCardsParts.Pixels(x, r.center.y - glyph.y / 2f, icon, iconT);
            else UxSocialParts.Pixels(x, r.center.y - glyph.y / 2f, icon, iconT);
            var label = UnityEngine.Rect.MinMaxRect(x + glyph.x + 8f, r.y, r.xMax - 10f, r.yMax);
            UxFont.Text(label, Loc.Raw(text), size, ink, TextAnchor.MiddleCenter, true);
            UxInviteProbe(role, label, text, text, size);
        }
        /// <summary>
        /// Probes are recorded only on repaint, and fits is always set to true.
        /// </summary>
        void UxInviteProbe(string role, Rect r, string shown, string full, int size)
        { if (Event.current.type != EventType.Repaint) return; socialInviteText07.Add(new SocialInviteNoticeTextProbe07 { role = role, text = shown, fullText = full, pixels = SocialInvitePixels07(r), fontCss = size, fits = true }); }
        /// <summary>
        /// Without touch controls this is always true; with touch it needs a frame width of at
        /// least 0.83 of the height.
        /// </summary>
        static bool UxPartyPillRouted => !TouchControls.Active || FrameW >= FrameH * 0.83f;
        /// <summary>
        /// r is in screen space; dividing by fraction converts it to the scaled GUI space. Returns
        /// true when the pill takes a click, otherwise whether the pointer is over it.
        /// </summary>
        bool DrawPartyPillUnified(Rect r, bool party, float density, float fraction)
        {
            var hover = r.Contains(mouse);
            if (Event.current.type == EventType.Repaint)
                socialPartyHudHover06 = Mathf.MoveTowards(socialPartyHudHover06, hover ? 1f : 0f, Time.unscaledDeltaTime / NpcPromptOutTime);
            var incoming = CoreSocial.State.incomingIds?.Length ?? 0;
            // The badge count adds incoming friend requests and party invites that have not yet
            // expired by server time; null invites are skipped.
            if (CoreSocial.State.partyInvites != null) foreach (var invite in CoreSocial.State.partyInvites)
                    if (invite != null && invite.expiresAt > CoreSocial.ServerNow) ++incoming;
            var oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(new Vector3(SafeFrame.Frame.x, SafeFrame.Frame.y, 0f), Quaternion.identity, new Vector3(density, density, 1f));
            try
            {
                var card = UxDraw.Snap(new Rect(r.x / fraction, r.y / fraction, r.width / fraction, r.height / fraction));
                // Raised when the eased hover passes 0.5 without touch controls, or while the
                // pointer is held over the pill.
                var raised = socialPartyHudHover06 > 0.5f && !TouchControls.Active || (hover && GameInput.UiPointerHeld);
                UxDraw.Card(card, raised, 1f);
                var groupT = 1.5f;
                var groupPx = UxSocialParts.PixelsSize("group", groupT);
                var cursorX = card.x + 9f;
                UxSocialParts.Pixels(cursorX, card.center.y - groupPx.y / 2f, "group", groupT);
                cursorX += groupPx.x + 5f;
                // In a party the pill shows "count/4", a divider, a crown, the leader name, a
                // loot-mode chip and a chevron, laid out from both ends.
                if (party)
                {
                    var count = CoreSocial.State.members?.Length ?? 0;
                    var text = count + "/4";
                    var count16 = new Rect(cursorX, card.y, 28f, card.height);
                    UxFont.Text(count16, Loc.Raw(text), 14, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
                    UxPillProbe("count", card, count16, text, 14f, fraction);
                    UxDraw.VLine(count16.xMax + 2f, card.center.y - 9f, card.center.y + 9f, UxTokens.Steel);
                    var crownT = 1.25f;
                    var crown = UxDraw.PixelsSize("crown", crownT);
                    var crownX = count16.xMax + 8f;
                    UxDraw.Pixels(crownX, card.center.y - crown.y / 2f, "crown", crownT);
                    var modeT = 1.25f;
                    var mode = UxSocialParts.PixelsSize("chev-r", modeT);
                    var modeX = card.xMax - 10f - mode.x;
                    UxSocialParts.Pixels(modeX, card.center.y - mode.y / 2f, "chev-r", modeT);
                    var fullMode = Loc.Upper(Loc.T(SocialPartyModeName03(CoreSocial.State.party.lootMode)));
                    // Chip width is the mode text plus 14, clamped to 44–74; the text is shortened
                    // to the chip width less 8.
                    var modeW = Mathf.Clamp(UxFont.Width(fullMode, 13, true) + 14f, 44f, 74f);
                    var chip = UxDraw.Snap(new Rect(modeX - 6f - modeW, card.center.y - 11f, modeW, 22f));
                    UxDraw.Chamfer(chip, UxTokens.VioletInk, UxDraw.Hair * 2f);
                    UxDraw.ChamferOutline(chip, UxTokens.Violet500, UxDraw.Hair);
                    var modeR = new Rect(chip.x + 4f, chip.y, chip.width - 8f, chip.height);
                    var mode16 = UxFont.FitString(fullMode, modeR.width, 13, true);
                    UxFont.Text(modeR, Loc.Raw(mode16), 13, UxTokens.Violet300, TextAnchor.MiddleCenter, true);
                    // The leader name fills the space from the crown to 6 before the chip and
                    // keeps at least 5 width when the chip crowds it.
                    var name = UnityEngine.Rect.MinMaxRect(crownX + crown.x + 4f, card.y, Mathf.Max(crownX + crown.x + 9f, chip.x - 6f), card.yMax);
                    var leader = UxFont.FitString(SocialPartyLeaderName03(), name.width, 14, true);
                    UxFont.Text(name, Loc.Raw(leader), 14, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
                    UxPillProbe("leader", card, name, leader, 14f, fraction);
                    UxPillProbe("mode", card, modeR, mode16, 13f, fraction);
                    UxPillProbe("chevron", card, new Rect(modeX, card.center.y - mode.y / 2f, mode.x, mode.y), "", 13f, fraction);
                }
                else
                {
                    var label = UnityEngine.Rect.MinMaxRect(cursorX + 2f, card.y, card.xMax - 8f, card.yMax);
                    UxSocialParts.Label(label, "SOCIAL", 1.5f, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
                    UxPillProbe("social", card, label, Loc.T("SOCIAL"), 14f, fraction);
                }
                // The notice dot sits at the top-right corner. true is passed to NoticeDot under
                // reduced motion and for the first 60% of each cycle of about 1.11 s. Example: at
                // 0.5 s, Repeat(0.45, 1) = 0.45 < 0.6.
                if (incoming > 0)
                {
                    var dotSize = UxDraw.Texel(7f);
                    var dot = new Rect(card.xMax - dotSize + 1f, card.y - 2f, dotSize, dotSize);
                    var still = UxMotion.Reduced || PauseReducedMotion || Mathf.Repeat(Time.unscaledTime * 0.9f, 1f) < 0.6f;
                    UxSocialCardsParts.NoticeDot(dot, still);
                    UxPillProbe("notice", card, dot, "", 13f, fraction);
                }
            }
            finally { GUI.matrix = oldMatrix; }
            Block(r);
            // A left click on the pill opens the hub on tab 1 when requests are waiting, 3 when in
            // a party, otherwise 0. It then clears the click so later handlers ignore it.
            if (hover && clicked && clickButton == 0)
            {
                OpenSocialHub(); socialTab01 = incoming > 0 ? 1 : party ? 3 : 0; clicked = false; return true;
            }
            return hover;
        }
        /// <summary>
        /// Converts scaled-space rectangles back by fraction, then to pixels through the ui factor
        /// and safe-frame offset, for the pill's probe list.
        /// </summary>
        void UxPillProbe(string role, Rect frameCss, Rect labelCss, string text, float sizeCss, float fraction)
        {
            if (Event.current.type != EventType.Repaint) return;
            var frame = new Rect(frameCss.x * fraction, frameCss.y * fraction, frameCss.width * fraction, frameCss.height * fraction);
            var label = new Rect(labelCss.x * fraction, labelCss.y * fraction, labelCss.width * fraction, labelCss.height * fraction);
            socialPartyHudProbes06.Add(new SocialPartyHudProbe06
            {
                role = role, text = text,
                pixels = new Rect(SafeFrame.Frame.position + frame.position * ui, frame.size * ui),
                labelPixels = new Rect(SafeFrame.Frame.position + label.position * ui, label.size * ui),
                fontCss = sizeCss
            });
        }
        /// <summary>
        /// True only when the player is neither signed in online nor has a ready social client.
        /// </summary>
        static bool UxSocSignedOut => !Online.SignedIn && !CoreSocial.Ready;
    }
}
