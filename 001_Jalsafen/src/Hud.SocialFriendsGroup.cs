/*
 * Draws the social detail panel for a focused player or a pending request, the find-player form,
 * and the group page with its four member slots, plan chip and loot card. UxSocFriendDetail and
 * UxSocGroupPage are the entry points, and they hand off to the smaller drawers in this file. Each
 * drawer both paints and handles its own clicks in the same pass. After a click, a drawer changes
 * shared social fields such as socialView01, socialAccount01 and socialIntent01, calls
 * SocialConsume01, and returns early so the rest of that pass is not drawn on the old state.
 * Group-related methods return true when they have taken a click, which tells the caller to stop
 * drawing.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Friends/group/find workflow, presence, and groups.</summary>
    public partial class Hud : MonoBehaviour
    {
        void UxSocFriendDetail(Rect r)
        {
            Hud.UxSocM m = uxSocM;
            UxDraw.Panel(r, m.Bracket);
            var inner = UxSocInner(r);
            // Find mode takes over the whole detail area, so no profile or request is drawn while
            // it is on.
            if (uxSocFind) { UxSocFindForm(inner); return; }
            SocialProfile guest = SocialFocused02();
            // Request rows come only from tab 1. A row counts as a request only when it carries a
            // non-empty op, which becomes the first action.
            Hud.SocialListRow01 row = socialTab01 == 1 ? UxSocSelectedRow() : null;
            bool request = row != null && !string.IsNullOrEmpty(row.op);
            if (guest == null && !request)
            {
                UxSocEmpty(inner, "friends",
                    CoreSocial.ProfileLoading
                        ? "Loading player..." : "Select a companion");
                return;
            }
            // Three buttons are used for a profile (invite, equipment, bond). A request uses one
            // (accept) or two when it also has a reject op. This count must match what
            // UxSocFriendActions and UxSocRequestActions actually draw.
            int buttonCount = !request ? 3
                : string.IsNullOrEmpty(row.reject) ? 1 : 2;
            // The pitch is at least 44, so buttons never crowd together. For example, BtnH 36 on
            // desk gives max(44, 44) = 44, a gap of 8, and actionH = 3·36 + 2·8 = 124 for a
            // profile.
            float desiredPitch = Mathf.Max(44f, m.BtnH + (m.Desk ? 8 : 4));
            float pitchGap = desiredPitch - m.BtnH;
            float actionH = buttonCount * m.BtnH + (buttonCount - 1) * pitchGap;
            float reservedActionsTop = inner.yMax - actionH;
            string status = request ? SocialRequestStatus02() : null;
            string[] statusLines = null;
            if (!string.IsNullOrEmpty(status))
            {
                statusLines = UxSocialParts.Wrap(Loc.T(status), inner.width, m.Small, false, 2);
                // Room for the wrapped status (up to 2 lines) is reserved above the buttons at
                // Small+3 per line plus 6. The same sum is added back at the bottom when the lines
                // are drawn.
                reservedActionsTop -= statusLines.Length * (m.Small + 3) + 6;
            }
            string displayUser = guest != null
                ? SocialDisplayName01(guest) : row.name;
            string profileClass = UxSocClassLine(guest);
            // For a request, the primary (red) line is the row detail and the secondary (blue)
            // line is the class line. For a profile, the primary line is the class line and the
            // secondary line is presence. An empty primary line takes the secondary text, so that
            // at most one line is left empty.
            string red = request ? row.detail : profileClass;
            string blue = request ? profileClass
                : guest != null ? UxSocPresenceLine(guest) : "";
            if (string.IsNullOrEmpty(red)) { red = blue; blue = null; }
            if (string.IsNullOrEmpty(blue)) blue = null;
            // DirectedBond gets the loaded CoreSocial.Profile only when it belongs to this guest,
            // and null otherwise.
            SocialBond directedBond = guest == null ? null
                : SocialClientState.DirectedBond(CoreSocial.Profile
                          ?.accountId == guest.accountId
                          ? CoreSocial.Profile : null);
            string heart = directedBond != null
                ? Loc.T(SocialTierName01(directedBond.tier)) : null;
            float nameH = m.Name + 8, lineH = m.Small + 4, chipH = m.Small + 8;
            bool hasChips = guest != null
                && (guest.vip || guest.rank > 0 || guest.live || heart != null);
            bool showPresence = guest != null && !request;
            bool hasBadges = hasChips || showPresence;
            float contentTop = inner.y;
            // The content area ends 14 (desk) or 8 above the reserved action block. dialogH is
            // everything the portrait and text can use.
            float contentBottom = reservedActionsTop - (m.Desk ? 14 : 8);
            float dialogH = contentBottom - contentTop;
            float stackedPortrait = m.Desk ? 150 : 80;
            float compactH = nameH + lineH * (blue != null ? 2 : 1)
                + (hasBadges ? chipH + 6 : 0);
            float stackedH = nameH + lineH + (hasBadges ? chipH + 6 : 0);
            // The stacked layout (large portrait above centred text) is used only outside compact
            // mode, and only when a full stackedPortrait height (150 desk, 80 otherwise) fits
            // after the text block and 6 of spacing. For example, with nameH 28, lineH 16, chipH
            // 20 and badges, stackedH = 70, so a dialogH of 300 leaves 224 ≥ 150.
            bool hasRoom = !m.Compact && dialogH - stackedH - 6
                >= stackedPortrait;
            bool showBlue = hasRoom
                ? blue != null && dialogH - compactH - 6 >= stackedPortrait
                : blue != null;
            // In the stacked layout, a visible blue line already shows presence for a profile, so
            // the presence chip is dropped to avoid saying the same thing twice.
            if (hasRoom && showBlue && !request) showPresence = false;
            if (!hasChips && !showPresence) hasBadges = false;
            float target = m.Desk ? 40 : m.Compact ? 30 : 34;
            // The menu button is a square in the top-right corner, 40, 30 or 34 wide by layout.
            // Its hit rect comes from UxMetrics.Hit and may differ from the drawn square.
            Rect menu = UxDraw.Snap(new Rect(inner.xMax - target, inner.y,
                target, target));
            Rect menuHit = UxMetrics.Hit(menu);
            bool canMenu = guest != null && guest.accountId > 0;
            float textX = inner.x;
            float textW = inner.width;
            TextAnchor textAnchor = TextAnchor.MiddleCenter;
            float nameY;
            float metaY;
            if (hasRoom)
            {
                float blockH = showBlue ? compactH : stackedH;
                Rect arena = UnityEngine.Rect.MinMaxRect(inner.x, contentTop,
                    inner.xMax, contentBottom - blockH - 6);
                // The pedestal diameter is capped at 36% of the arena width and 55% of its height.
                // Its footprint sits above the arena bottom by at least 6, or 26% of the diameter.
                float baseD = Mathf.Min(arena.width * 0.36f, arena.height * 0.55f);
                Vector2 footprint = new Vector2(arena.center.x,
                    arena.yMax - Mathf.Max(6f, baseD * 0.26f));
                UxSocialParts.Pedestal(footprint, baseD,
                    UxMotion.Reduced || PauseReducedMotion);
                float portraitWorldH = footprint.y
                    + Mathf.Max(3f, baseD * 0.08f) - arena.y;
                // The portrait is kept narrower than the arena minus two menu widths and 8, so it
                // cannot run under the corner menu. Its width is at most 0.8 of its height.
                float portraitW = Mathf.Min(arena.width - 2f * target - 8f,
                    portraitWorldH * 0.8f);
                Rect world = UxDraw.Snap(new Rect(
                    arena.center.x - portraitW / 2f, arena.y,
                    portraitW, portraitWorldH));
                // A request without a loaded profile gets a pedestal but no portrait.
                if (guest != null)
                    UxSocPortrait(guest, displayUser, world, false);
                nameY = arena.yMax + 6;
                metaY = nameY + nameH + lineH * (showBlue ? 2 : 1) + 6;
            }
            else
            {
                // In the side-by-side layout, badges stay only if the height fits a text block (at
                // least 40) plus 6 plus one chip row. Otherwise both badges and the presence chip
                // are hidden.
                bool fitted = hasBadges
                    && dialogH >= Mathf.Max(40, nameH + lineH) + 6 + chipH;
                if (!fitted) { hasBadges = false; showPresence = false; }
                // The square portrait is clamped to between 36 and 96 (desk) or 64, after the chip
                // row is taken out of the height.
                float availPortrait = Mathf.Clamp(
                    dialogH - (hasBadges ? chipH + 6 : 0),
                    36, m.Desk ? 96 : 64);
                // The second text line is dropped when name plus two lines would be taller than
                // both the portrait side and the remaining height.
                if (showBlue && nameH + lineH * 2 > Mathf.Max(
                    availPortrait, dialogH - (hasBadges ? chipH + 6 : 0)))
                    showBlue = false;
                if (showBlue && !request) showPresence = false;
                if (!hasChips && !showPresence) hasBadges = false;
                Rect portrait = UxDraw.Snap(new Rect(inner.x, contentTop,
                    availPortrait, availPortrait));
                UxSocialParts.PortraitFrame(portrait, false, false);
                float pad = UxDraw.Hair * 2f;
                UxSocPortrait(guest, displayUser,
                    new Rect(portrait.x + pad, portrait.y + pad,
                             portrait.width - pad * 2f, portrait.height - pad * 2f),
                    true);
                textX = portrait.xMax + 10;
                textW = menu.x - 6 - textX;
                textAnchor = TextAnchor.MiddleLeft;
                float blockH = nameH + lineH * (showBlue ? 2 : 1);
                // The name block is centred vertically against the portrait. The badge row starts
                // below whichever of the two is taller.
                nameY = contentTop + Mathf.Max(0f,
                    (availPortrait - blockH) / 2f);
                metaY = contentTop + Mathf.Max(availPortrait, blockH) + 6f;
            }
            UxFont.Text(new Rect(textX, nameY, textW, nameH),
                Loc.Raw(displayUser ?? ""), m.Name + 2, UxTokens.Ivory,
                textAnchor, true, 13);
            nameY += nameH;
            UxFont.Text(new Rect(textX, nameY, textW, lineH),
                Loc.Raw(red ?? ""), m.Small,
                request ? UxTokens.Violet300 : UxTokens.Muted,
                textAnchor, false, 13);
            nameY += lineH;
            // Presence text is bright only when the guest is online and not away. Request detail
            // lines use the muted colour.
            if (showBlue)
                UxFont.Text(new Rect(textX, nameY, textW, lineH),
                    Loc.Raw(blue), m.Small,
                    request ? UxTokens.Muted
                        : guest != null && guest.online && !guest.away
                            ? UxTokens.Ivory : UxTokens.Muted,
                    textAnchor, false, 13);
            // The chip row is drawn only when it fits above contentBottom, with 1 of tolerance for
            // rounding.
            if (hasBadges && metaY + chipH <= contentBottom + 1)
            {
                // UxSocPresence is read as 2 = online, 1 = away, and anything else = offline. The
                // same code picks the label, the dot and the text colour.
                int presence = UxSocPresence(guest);
                string presenceLabel = !showPresence ? null
                    : presence == 2 ? Loc.T("Online")
                    : presence == 1 ? Loc.T("Away") : Loc.T("Offline");
                float dot = UxDraw.Texel(m.Desk ? 8 : 6);
                // The presence chip is 8 of left padding, the dot, a 6 gap, the label, and 8 on
                // the right. The text rect width chipW - dot - 20 leaves the label 2 of slack.
                float chipW = presenceLabel != null
                    ? Mathf.Ceil(dot + 6f + UxFont.Width(presenceLabel, m.Small, true) + 16f)
                    : 0f;
                float badgesW = UxSocBadgesWidth(guest);
                float heartW = heart != null
                    ? UxSocialParts.ChipWidth(heart, m.Small) : 0f;
                float rowW = chipW
                    + (chipW > 0 && badgesW > 0 ? 6 : 0) + badgesW;
                // The bond chip is added only if the whole predicted row, with 6 between chips,
                // fits the inner width. Otherwise it is dropped before anything is laid out.
                if (heartW > 0
                    && rowW + (rowW > 0 ? 6 : 0) + heartW <= inner.width)
                {
                    rowW += (rowW > 0 ? 6 : 0) + heartW;
                }
                else heartW = 0f;
                // Chips are centred under the stacked portrait, and left-aligned in the
                // side-by-side layout.
                float metaX = hasRoom
                    ? inner.center.x - Mathf.Min(rowW, inner.width) / 2f
                    : inner.x;
                if (chipW > 0)
                {
                    Rect statusChip = UxDraw.Snap(new Rect(metaX, metaY,
                        chipW, chipH));
                    UxDraw.Chamfer(statusChip, UxTokens.Navy900, UxDraw.Hair * 2f);
                    UxDraw.ChamferOutline(statusChip, UxTokens.Steel, UxDraw.Hair);
                    UxSocialParts.Presence(statusChip.x + 8f + dot / 2f,
                        statusChip.center.y, dot, presence);
                    UxFont.Text(new Rect(statusChip.x + 8f + dot + 6f,
                            statusChip.y, statusChip.width - dot - 20f, statusChip.height),
                        Loc.Raw(presenceLabel), m.Small,
                        presence == 2 ? UxTokens.Ivory : UxTokens.Muted,
                        TextAnchor.MiddleLeft, true, 13);
                    metaX += chipW + 6;
                }
                // UxSocBadges returns the x after the badges it drew. The heart is checked again
                // against that real position, because the badges may have used less or more than
                // predicted.
                metaX = UxSocBadges(metaX, metaY, inner.xMax + 1,
                    guest, chipH);
                if (heartW > 0 && metaX + heartW <= inner.xMax + 1)
                {
                    UxSocialParts.Chip(new Rect(metaX, metaY, heartW, chipH),
                        heart, m.Small, UxTokens.VioletInk,
                        UxTokens.Violet300, UxTokens.Violet300);
                }
            }
            // The menu is drawn after the text, so it sits on top. A click opens the account
            // through SocialSelect01 and stops before the action buttons are handled in this pass.
            UxSocialParts.GlyphPlate(menu, "more", m.Desk ? 2f : 1.5f,
                UxSocState(menuHit, canMenu));
            if (canMenu && UxSocClick(menuHit))
            { SocialSelect01(guest.accountId, guest.account); return; }
            float y = reservedActionsTop;
            if (statusLines != null)
            {
                UxSocialParts.Lines(inner.x, y, inner.width, statusLines,
                    m.Small, CoreSocial.Busy ? UxTokens.Gold : UxTokens.Muted,
                    TextAnchor.MiddleCenter, false,
                    m.Small + 3);
                y += statusLines.Length * (m.Small + 3) + 6;
            }
            // Actions start at reservedActionsTop, moved down past the status lines. This keeps
            // them inside the block reserved by actionH.
            if (request) UxSocRequestActions(inner, y, desiredPitch, row);
            else if (guest != null) UxSocFriendActions(inner, y, desiredPitch, guest);
        }

        void UxSocFriendActions(Rect inner, float y, float pitch,
            SocialProfile person)
        {
            Hud.UxSocM m = uxSocM;
            // Every action here is enabled only when the loaded CoreSocial.Profile is this
            // person's and the social service is ready, available and not busy.
            bool self = CoreSocial.Profile?.accountId == person.accountId;
            bool ready = self && CoreSocial.Ready
                && CoreSocial.Available && !CoreSocial.Busy;
            var block = SocialClientState.Contains(CoreSocial.State?.blockedIds, person.accountId);
            bool pending = SocialRelation01(CoreSocial.State?.members, person.accountId);
            // A party counts as full at 4 or more members, which matches the four slots on the
            // group page.
            bool full = CoreSocial.HasParty
                && (CoreSocial.State.members?.Length ?? 0) >= 4;
            string inviteLabel = pending ? "IN YOUR GROUP"
                : full ? "GROUP FULL" : "INVITE TO GROUP";
            // Inviting is also refused for your own account, blocked accounts and accounts already
            // in your group. The label says which reason applies.
            if (UxSocButton(UxDraw.Snap(new Rect(inner.x, y, inner.width, m.BtnH)),
                inviteLabel, UxDraw.Kind.Primary,
                ready && person.accountId != CoreSocial.Actor
                && !block && !pending && !full, null))
            {
                CoreSocial.Invite(person.accountId);
                return;
            }
            // Buttons 1 and 2 sit one pitch apart below the invite button. Both fix the target
            // account, reset the anchor to the safe-frame centre and clear socialFrozen01 before
            // switching views.
            for (int i = 1; i < 3; i++)
            {
                var action = UxDraw.Snap(new Rect(inner.x, y + i * pitch,
                    inner.width, m.BtnH));
                if (UxSocButton(action, i == 1 ? "EQUIPMENT" : "BOND",
                    UxDraw.Kind.Secondary, ready, null))
                {
                    socialAccount01 = person.accountId;
                    socialHandle01 = person.account;
                    socialAnchor01 = SafeFrame.Frame.center;
                    socialFrozen01 = new Rect();
                    // Equipment opens through its own helper. Bond switches socialView01 directly
                    // and consumes the input.
                    if (i == 1) { OpenSocialEquipment04(); return; }
                    socialView01 = Hud.SocialView01.Bond;
                    SocialConsume01();
                    return;
                }
            }
        }

        void UxSocRequestActions(Rect inner, float y, float pitch,
            Hud.SocialListRow01 row)
        {
            Hud.UxSocM m = uxSocM;
            Rect accept = UxDraw.Snap(new Rect(inner.x, y, inner.width, m.BtnH));
            // The accept button's label and enabled state come from the row. A friend_remove op is
            // shown as a secondary button rather than a primary one.
            if (UxSocButton(accept, SocialRequestAction02(row),
                row.op == "friend_remove" ? UxDraw.Kind.Secondary : UxDraw.Kind.Primary,
                SocialRequestEnabled02(row), null))
            {
                CoreSocial.Act(row.op, row.accountId, row.entity, null, null);
                return;
            }
            // Rows with no reject op get only the accept button, which matches the buttonCount of
            // 1 chosen in UxSocFriendDetail.
            if (string.IsNullOrEmpty(row.reject)) return;
            Rect decline = UxDraw.Snap(new Rect(inner.x, y + pitch,
                inner.width, m.BtnH));
            // While SocialRequestPending02 reports the decline as in flight, the button reads
            // "Sending..." but its enabled state depends only on service readiness.
            if (UxSocButton(decline,
                SocialRequestPending02(row, true) ? "Sending..." : "DECLINE",
                UxDraw.Kind.Secondary,
                CoreSocial.Ready && CoreSocial.Available && !CoreSocial.Busy, null))
                CoreSocial.Act(row.reject, row.accountId, row.entity, null, null);
        }

        void UxSocFindForm(Rect inner)
        {
            Hud.UxSocM m = uxSocM;
            float scale = m.Desk ? 2.5f : m.Compact ? 1.5f : 2f;
            Vector2 iconSize = UxDraw.PixelsSize("gem",
                m.Compact ? 1.25f : 1.5f);
            // The header is as tall as the larger of the gem icon and the display font at this
            // scale, so both are centred on the same line.
            float headerH = Mathf.Max(iconSize.y,
                UxFont.DisplayHeight(scale));
            UxDraw.Pixels(inner.x,
                inner.y + headerH / 2f - iconSize.y / 2f, "gem",
                m.Compact ? 1.25f : 1.5f);
            UxSocialParts.Label(new Rect(inner.x + iconSize.x + 8,
                    inner.y, inner.width - iconSize.x - 8, headerH),
                "FIND A PLAYER", scale, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            float y = inner.y + headerH + (m.Compact ? 8 : 12);
            // The divider is drawn just above the first line of text, 4 or 6 up depending on
            // layout.
            UxDraw.HLine(inner.x, inner.xMax, y - (m.Compact ? 4 : 6), UxTokens.Steel);
            int maxLines = m.Compact ? 2 : 3;
            string[] copy = UxSocialParts.Wrap(Loc.T("Type an account name to open that player's card."),
                inner.width, m.Small, false, maxLines);
            UxSocialParts.Lines(inner.x, y, inner.width, copy, m.Small,
                UxTokens.Muted, TextAnchor.MiddleLeft, false,
                m.Small + 3);
            y += copy.Length * (m.Small + 3) + (m.Compact ? 6 : 10);
            float fieldH = Mathf.Max(m.BtnH, 40f);
            Rect field = UxDraw.Snap(new Rect(inner.x, y, inner.width, fieldH));
            // The search text is limited to 64 characters and is written back into socialSearch01
            // on every pass.
            socialSearch01 = UxSocField(field, socialSearch01, 64,
                MobileText.Kind.Text, "social-find", "Account name", true);
            // The find button is pinned to the bottom of the panel, but it never rises higher than
            // 8 below the field on short panels.
            Rect find = UxDraw.Snap(new Rect(inner.x,
                Mathf.Max(field.yMax + 8f, inner.yMax - m.BtnH),
                inner.width, m.BtnH));
            // Because of the &&, CoreSocial.Find is called only after UxSocButton reports a click.
            // The view switches only when Find returns true.
            if (UxSocButton(find, "FIND", UxDraw.Kind.Primary,
                    CoreSocial.Ready && CoreSocial.Available && !CoreSocial.Busy
                    && !string.IsNullOrWhiteSpace(socialSearch01), null) &&
                    CoreSocial.Find(socialSearch01))
            {
                // The player view starts from the searched handle with no account id and no cached
                // remote data. The account is filled in later.
                socialAccount01 = 0;
                socialHandle01 = SocialClientState.Handle(socialSearch01);
                socialRemote01 = null;
                socialRemoteObject01 = null;
                socialView01 = Hud.SocialView01.Player;
                socialFrozen01 = new Rect();
                socialAnchor01 = SafeFrame.Frame.center;
                SocialConsume01();
            }
        }

        void UxSocGroupPage(Rect page)
        {
            Hud.UxSocM m = uxSocM;
            // Party loot state is fed to the party UI every pass while a party exists, and the UI
            // is reset when there is none. This runs before settling notices so that they see
            // current state.
            if (CoreSocial.HasParty)
                ObserveSocialPartyUI03(CoreSocial.State.party.lootMode,
                    CoreSocial.State.party.lootPolicyRevision);
            else ResetSocialPartyUI03();
            UxSocPartySettle();
            UxDraw.Panel(page, m.Bracket);
            var inner = UxSocInner(page);
            if (!CoreSocial.HasParty)
            {
                uxSocChat = false;
                UxSocNoGroup(inner);
                return;
            }
            SocialState state = CoreSocial.State;
            bool leaderView = state.party.leaderAccountId == CoreSocial.Actor;
            // Only the leader may keep the plan chooser open. Losing leadership closes it.
            if (socialIntent01 && !leaderView) socialIntent01 = false;
            Rect header = UxDraw.Snap(new Rect(inner.x, inner.y,
                inner.width, uxSocM.SegH));
            float intentW = m.Desk ? 280 : m.Compact ? 176 : 216;
            Rect intent = UxDraw.Snap(new Rect(header.xMax - intentW, header.y,
                intentW, header.height));
            int tab = UxSocTabs(intent, UxSocGroupViews,
                uxSocChat ? 1 : 0, -1);
            // Switching tabs closes the plan chooser and any member sheet. Leaving chat also
            // closes typing. The pass then ends after consuming the input.
            if (tab >= 0)
            {
                uxSocChat = tab == 1;
                socialIntent01 = false;
                if (!uxSocChat) SocialCloseTyping01();
                if (socialPartySheet03 == Hud.SocialPartySheet03.Member)
                    ResetSocialPartyUI03();
                SocialConsume01();
                return;
            }
            float nameScale = m.Desk ? 2.5f : m.Compact ? 1.5f : 2f;
            float iconScale = m.Compact ? 1.25f : 1.5f;
            Vector2 icon = UxDraw.PixelsSize("gem", iconScale);
            string title = "GROUP " +
                (state.members?.Length ?? 0).ToString(UxSocCulture) + " / 4";
            // The title width is capped at 40% of the header, so the plan chip between the title
            // and the tabs keeps some room.
            float nameW = Mathf.Min(UxFont.DisplayWidth(title, nameScale),
                header.width * 0.4f);
            UxDraw.Pixels(header.x, header.center.y - icon.y / 2f, "gem", iconScale);
            UxSocialParts.Label(new Rect(header.x + icon.x + 8, header.y,
                nameW + 2, header.height), title,
                nameScale, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            Rect status = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(header.x + icon.x + 8 + nameW
                + (m.Compact ? 10 : 16), header.y, intent.x
                - (m.Compact ? 8 : 12), header.yMax));
            // The plan chip is skipped entirely when the gap between the title and the tabs is
            // under 60 wide.
            if (status.width >= 60)
                UxSocPlanChip(status, state.party.intent, leaderView);
            Rect body = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(inner.x,
                header.yMax + uxSocM.Gap, inner.xMax, inner.yMax));
            // Open sheets come first, then the plan chooser, then chat. The member grid and loot
            // card are drawn only when none of these is showing.
            if (socialPartySheet03 == Hud.SocialPartySheet03.Member
                || socialPartySheet03 == Hud.SocialPartySheet03.Transfer)
            {
                UxSocMemberSheet(body);
                return;
            }
            if (socialIntent01) { UxSocIntentChoices(body, state.party.intent); return; }
            if (uxSocChat) { UxSocChatView(body); return; }
            float lootH = m.Desk ? 108 : m.Compact ? 70 : 84;
            Rect loot = UxDraw.Snap(new Rect(body.x, body.yMax - lootH,
                body.width, lootH));
            Rect grid = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(body.x, body.y,
                body.xMax, loot.y - uxSocM.Gap));
            float gap = m.Desk ? 12 : m.Compact ? 6 : 8;
            // Four equal slots share the grid with three gaps. For example, a width of 400 with
            // gap 8 gives slotW = (400 - 24) / 4 = 94.
            float slotW = (grid.width - gap * 3) / 4;
            SocialProfile[] members = state.members ?? Array.Empty<SocialProfile>();
            for (int i = 0; i < 4; i++)
            {
                Rect slot = UxDraw.Snap(new Rect(
                    grid.x + i * (slotW + gap), grid.y, slotW, grid.height));
                // Each slot rect is stored in socialPartyMemberRects03 for use outside this
                // drawer.
                socialPartyMemberRects03[i] = slot;
                // Slots past the member count, or holding null, show a vacancy. A click on either
                // kind of slot ends the pass before the loot card is drawn.
                if (i < members.Length && members[i] != null)
                {
                    if (UxSocMemberCard(slot, members[i],
                        state.party.leaderAccountId)) return;
                }
                else if (UxSocVacancy(slot)) return;
            }
            UxSocLootCard(loot, state, leaderView, members.Length);
        }

        void UxSocPartySettle()
        {
            // With an inline loot change waiting, nothing is settled while the Rules sheet is
            // still pending. After that, the notice is shown once and either the Rules sheet is
            // closed or the notice is cleared.
            if (uxSocLootInline)
            {
                if (socialPartySheet03 == Hud.SocialPartySheet03.Rules
                    && socialPartyPending03) return;
                uxSocLootInline = false;
                string note = SocialPartyNoticeText03();
                if (!string.IsNullOrEmpty(note))
                {
                    uxSocNote = note;
                    // The toast time uses unscaled time, so pause or time-scale changes do not
                    // shorten how long it shows.
                    uxSocNoteAt = Time.unscaledTime;
                }
                if (socialPartySheet03 == Hud.SocialPartySheet03.Rules)
                    ResetSocialPartyUI03();
                else socialPartyNotice03 = Hud.SocialPartyNotice03.None;
                return;
            }
            // Notices raised with no sheet open are turned into a toast and cleared in the same
            // pass, so each one is shown once.
            if (socialPartySheet03 == Hud.SocialPartySheet03.None
                && socialPartyNotice03 != Hud.SocialPartyNotice03.None)
            {
                string note = SocialPartyNoticeText03();
                if (!string.IsNullOrEmpty(note))
                {
                    uxSocNote = note;
                    uxSocNoteAt = Time.unscaledTime;
                }
                socialPartyNotice03 = Hud.SocialPartyNotice03.None;
            }
        }

        void UxSocNoGroup(Rect inner)
        {
            Hud.UxSocM m = uxSocM;
            // Party sheets and state are reset on every pass without a group, so none carry over
            // into a new party.
            ResetSocialPartyUI03();
            // The call-to-action is centred at the bottom, up to 340 (desk) or 260 wide. The
            // empty-state art fills the space above it, 8 clear.
            float ctaW = Mathf.Min(inner.width, m.Desk ? 340 : 260);
            Rect cta = UxDraw.Snap(new Rect(inner.center.x - ctaW / 2,
                inner.yMax - m.BtnH - (m.Desk ? 16 : 4),
                ctaW, m.BtnH));
            UxSocEmpty(UnityEngine.Rect.MinMaxRect(inner.x, inner.y, inner.xMax, cta.y - 8),
                "group", "Choose companions for your next adventure.");
            // Unlike the actions on the detail panel, this button does not require the service to
            // be idle.
            if (UxSocButton(cta, "INVITE FRIENDS", UxDraw.Kind.Primary,
                CoreSocial.Ready && CoreSocial.Available, null))
            {
                SocialRoute02(0);
            }
        }

        void UxSocPlanChip(Rect r, string intent, bool leader)
        {
            Hud.UxSocM m = uxSocM;

            // Non-leaders see the chip with no greyed state, because Disabled is drawn as Normal.
            // They still cannot open the chooser.
            bool canEdit = leader && !CoreSocial.Busy;
            var hit = UxMetrics.Hit(r);
            UxDraw.State state = UxSocState(hit, canEdit);
            float pressed = UxDraw.Hair;

            if (socialIntent01)
            {
                UxDraw.Plate(r, UxTokens.Selected, UxTokens.Violet300,
                    UxTokens.Navy900, UxTokens.Violet300);
            }
            else UxSocialParts.SmallPlate(r, state == UxDraw.State.Disabled
                ? UxDraw.State.Normal : state);
            string label = Loc.T("PLAN");
            string intentLabel = Loc.T(SocialIntentName02(intent));
            float labelW = UxFont.Width(label, m.Small, true);
            float x = r.x + 10f;
            // The PLAN prefix is shown only when it, an 8 gap and the intent name together fit
            // inside 10 of padding on each side.
            if (r.width - 20f >= labelW + 8
                + UxFont.Width(intentLabel, m.Body, true))
            {
                UxFont.Text(new Rect(x, r.y, labelW + 2, r.height),
                    Loc.Raw(label), m.Small, UxTokens.Muted,
                    TextAnchor.MiddleLeft, true, 13);
                x += labelW + 8;
            }
            // The intent text moves down by one hairline while pressed. Leaders keep 22 on the
            // right for the chevron drawn at xMax - 13.
            UxFont.Text(UnityEngine.Rect.MinMaxRect(
                x,
                r.y + (state == UxDraw.State.Pressed ? pressed : 0),
                r.xMax - (leader ? 22 : 10), r.yMax),
                Loc.Raw(intentLabel), m.Body, UxTokens.Ivory,
                TextAnchor.MiddleLeft, true, 13);
            if (leader)
            {
                UxSocialParts.PixelsCentered(
                    new Vector2(r.xMax - 13, r.center.y),
                    "chev-r", m.Compact ? 1 : 1.25f);
            }
            if (canEdit && UxSocClick(hit))
            {
                // A click toggles the chooser open or shut. UxSocGroupPage then shows the choices
                // in place of the grid.
                socialIntent01 = !socialIntent01;
                SocialConsume01();
            }
        }

        bool UxSocMemberCard(Rect r, SocialProfile m, int leaderId)
        {
            Hud.UxSocM u = uxSocM;
            bool isLeader = m.accountId == leaderId;
            bool isSelf = m.accountId == CoreSocial.Actor;
            // Your own card shows no hover or press state and does not react to clicks.
            UxDraw.State state = isSelf ? UxDraw.State.Normal
                : UxSocState(r, true);
            UxDraw.Card(r, state == UxDraw.State.Hover
                || state == UxDraw.State.Pressed, u.Bracket);
            float pad = u.Desk ? 12 : u.Compact ? 5 : 8;
            // The text block below the portrait is the name line plus one small line (compact) or
            // two.
            float metaH = u.Name + 4 + (u.Small + 3) * (u.Compact ? 1 : 2);
            // The portrait fills whatever height the text leaves but is never smaller than 24. For
            // example, a card 94 wide with pad 8, metaH 54 and height 200 gives min(78, 130) = 78.
            float portraitSize = Mathf.Max(24, Mathf.Min(r.width - pad * 2,
                r.height - pad * 2 - metaH - 4));
            Rect portrait = UxDraw.Snap(new Rect(r.center.x - portraitSize / 2,
                r.y + pad, portraitSize, portraitSize));
            UxSocialParts.PortraitFrame(portrait, false, isLeader);
            float shellPx = UxDraw.Hair * 2f;
            UxSocPortrait(m, SocialDisplayName01(m), new Rect(portrait.x + shellPx,
                portrait.y + shellPx, portrait.width - shellPx * 2,
                portrait.height - shellPx * 2), true);
            if (isLeader)
                UxDraw.Pixels(r.x + (u.Compact ? 4 : 6),
                    r.y + (u.Compact ? 4 : 6), "crown",
                    u.Desk ? 2 : u.Compact ? 1.25f : 1.5f);
            float y = r.yMax - pad - metaH;
            float textX = r.x + 4;
            float textW = r.width - 8;
            UxFont.Text(new Rect(textX, y, textW, u.Name + 4),
                Loc.Raw(SocialDisplayName01(m)), u.Name, UxTokens.Ivory,
                TextAnchor.MiddleCenter, true, 13);
            y += u.Name + 4;
            string power = SocialPartyPower03(m);
            if (u.Compact)
            {
                // Compact cards put level on the left and power on the right of the same line.
                // Full cards show the class line and then power.
                string level = Loc.T("LV ") +
                    m.level.ToString(UxSocCulture);
                UxFont.Text(new Rect(textX, y, textW, u.Small + 3),
                    Loc.Raw(level), u.Small, UxTokens.Muted,
                    TextAnchor.MiddleLeft, false, 13);
                UxFont.Text(new Rect(textX, y, textW, u.Small + 3),
                    Loc.Raw(power), u.Small, UxTokens.Gold,
                    TextAnchor.MiddleRight, true, 13);
            }
            else
            {
                UxFont.Text(new Rect(textX, y, textW, u.Small + 3),
                    Loc.Raw(UxSocClassLine(m)), u.Small, UxTokens.Muted,
                    TextAnchor.MiddleCenter, false, 13);
                y += u.Small + 3;
                UxFont.Text(new Rect(textX, y, textW, u.Small + 3),
                    Loc.Raw(Loc.T("Power") + " " + power), u.Small,
                    UxTokens.Gold, TextAnchor.MiddleCenter, true, 13);
            }
            // Clicking another member closes typing and opens the member sheet, seeded with the
            // current loot mode and revision. The method returns true so the grid stops drawing.
            if (isSelf || !UxSocClick(r)) return false;
            SocialCloseTyping01();
            OpenSocialPartyMember03(m.accountId,
                CoreSocial.State.party.lootMode,
                CoreSocial.State.party.lootPolicyRevision);
            SocialConsume01();
            return true;
        }

        bool UxSocVacancy(Rect r)
        {
            Hud.UxSocM m = uxSocM;
            UxDraw.State state = UxSocState(r, true);
            UxDraw.Card(r, state == UxDraw.State.Hover
                || state == UxDraw.State.Pressed, m.Bracket);
            // The plus plate is at most half the slot width. The plate, a 10 gap and the label are
            // centred together in the slot.
            float icon = Mathf.Min(m.Desk ? 56 : m.Compact ? 34 : 44,
                r.width * 0.5f);
            float px = m.Desk ? 2 : m.Compact ? 1.5f : 1.67f;
            // The label height uses at least UxSocialParts.MinPx, while the label itself is drawn
            // at px.
            float labelH = UxFont.DisplayHeight(Mathf.Max(px,
                UxSocialParts.MinPx));
            float group = icon + 10 + labelH;
            float top = r.center.y - group / 2;
            Rect plate = UxDraw.Snap(new Rect(r.center.x - icon / 2,
                top, icon, icon));
            UxSocialParts.GlyphPlate(plate, "plus", m.Desk ? 3 : 2, state);
            UxSocialParts.Label(new Rect(r.x + 4, plate.yMax + 10,
                r.width - 8, labelH), "FREE SLOT",
                px, UxTokens.Ivory, TextAnchor.MiddleCenter, true);
            // A click on a free slot sends the player to social route 0 and returns true to stop
            // the grid.
            if (!UxSocClick(r)) return false;
            SocialRoute02(0);
            return true;
        }
    }
}
