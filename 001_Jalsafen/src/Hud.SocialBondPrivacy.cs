/*
 * Draws the immediate-mode GUI panels of the social hub: the adventure bond screen with its
 * Progress, Benefits and Milestones tabs, the privacy screen with preference toggles and blocked
 * or muted lists, and the per-player options and report views. Every frame each draw method reads
 * shared data from CoreSocial and SocialClientState and writes the chosen tab and page into Hud
 * fields, so the next frame renders that view. Buttons return true on the click frame, and state
 * changes are sent through CoreSocial.Act or CoreSocial.Preferences. Party helpers draw styled
 * action buttons and summary cards, and on Repaint they record probe entries with pixel rectangles
 * and scaled font sizes, which the public probe properties return as array copies.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        void DrawSocialBond01(Rect p, bool mobile)
        {
            SocialBack01(p, "ADVENTURE BOND");
            SocialProfile me = CoreSocial.Profile;
            SocialBond bond = null;
            // The bond is looked up from the current profile. Every later branch needs it, so a
            // null result stops the screen at the status line below.
            bond = SocialClientState.DirectedBond(me);
            Rect body = new Rect(p.x + 22, p.y + 65, p.width - 44, p.height - 87);
            if (bond == null)
            {
                // The message is chosen in this order: loading text while the profile loads,
                // generic loading text while Status is empty, otherwise Status itself.
                SocialText01(new Rect(body.x, body.y, body.width, 44), CoreSocial.ProfileLoading ? "Loading player..." : string.IsNullOrEmpty(CoreSocial.Status) ? "Loading social features..." : CoreSocial.Status, 16, SocialArt01.Muted, false, false);
                return;
            }
            // The tab strip is capped at 330 or 58% of the body width, and the title column gets
            // what is left after the separator. For example, a 500-wide body gives tierW 290 and
            // tabW (290-8)/3 = 94.
            float tierW = Mathf.Min(330, body.width * .58f), progress = body.width - tierW - UxSdSep, tabW = (tierW - 8) / 3;
            SocialText01(new Rect(body.x, body.y, progress, 26), SocialDisplayName01(me), 20, SocialArt01.Ivory, true, false);
            SocialText01(new Rect(body.x, body.y + 27, progress, 25), SocialTierName01(bond != null ? bond.tier : 0), 16, SocialArt01.Violet, false, false);
            string[] tabs = { "Progress", "Benefits", "Milestones" };
            // The current tab comes from two flags, and Milestones wins if both are set.
            int current = socialBondMemories01 ? 2 : socialBondBenefits01 ? 1 : 0;
            // A click leaves at most one flag set and resets the milestone page, so a new tab
            // never opens on a stale page.
            for (int i = 0; i < 3; i++)
                if (SocialButton01(new Rect(body.xMax - tierW + i * (tabW + 4), body.y, tabW, 44), tabs[i], null, current == i, true, 14, false, UxHdAccount, false, false)) { socialBondBenefits01 = i == 1; socialBondMemories01 = i == 2; socialDetailPage01 = 0; SocialConsume01(); }
            if (socialBondBenefits01)
            {
                // The tier is clamped to 0..4 before the policy lookup.
                int tier = Mathf.Clamp(bond != null ? bond.tier : 0, 0, 4);
                float half = (body.width - UxSdSep) / 2;
                string[] labels = { "Combat XP potential", "Normal gear chance" };
                // Basis points are divided by 100 with integer division, so 250 bps shows as +2%.
                int[] value = { SocialBonusPolicy.XpBpsForTier(tier) / 100, SocialBonusPolicy.GearBpsForTier(tier) / 100 };
                for (int i = 0; i < 2; i++)
                {
                    Rect row = new Rect(body.x + i * (half + UxSdSep), body.y + 60, half, 44);
                    SocialArt01.Row(row, false);
                    SocialText01(new Rect(row.x + 10, row.y + 3, row.width - 20, 19), labels[i], 13, SocialArt01.Muted, false, false);
                    SocialText01(new Rect(row.x + 10, row.y + 22, row.width - 20, 20), "+" + value[i] + "%" + (i == 1 ? " " + Loc.T("relative") : ""), 16, SocialArt01.Ivory, true, false);
                }
                // Mint text marks an active group bonus. The aura part shows a dash when no aura
                // tier is active.
                SocialText01(new Rect(body.x, body.y + 108, body.width, 25), string.Concat(Loc.T("Current group"), ": ", Loc.T(SocialBonuses.BonusTier > 0 ? "Bonus active" : "Bonus inactive"), " · ", Loc.T("Aura"), ": ", SocialBonuses.ActiveTier > 0 ? Loc.T(SocialTierName01(SocialBonuses.ActiveTier)) : "—"), 14, SocialBonuses.BonusTier > 0 ? SocialArt01.Mint : SocialArt01.Muted, true, false);
                SocialText01(new Rect(body.x, body.y + 135, body.width, Mathf.Min(42, body.height - 135)), "Mutual friends, same group and recent contribution by both.", 13, SocialArt01.Muted, false, false);
                // This extra note is drawn only when the body is taller than 230.
                if (body.height > 230)
                    SocialText01(new Rect(body.x, body.y + 188, body.width, UxPauseSessionTile), "Gear bonus affects normal equipment quantity rolls, not rarity, gold or chests.", 14, SocialArt01.Muted, false, false);
                return;
            }
            if (socialBondMemories01)
            {
                List<SocialAchievement> rows = new List<SocialAchievement>();
                // The list keeps only this account's achievements and skips null entries.
                if (me != null && CoreSocial.State?.achievements != null) foreach (SocialAchievement a in CoreSocial.State.achievements) if (a != null && a.accountId == me.accountId) rows.Add(a);
                // This is how many 48-pixel rows fit below the header and above the pager, with a
                // minimum of one. If (height-104)/MobileTouch is 3.7, three rows fit.
                int perPage = Mathf.Max(1, Mathf.FloorToInt((body.height - 104) / MobileTouch));
                // The page is passed back through Page with the current row count each frame,
                // because the achievement list can shrink between frames.
                socialDetailPage01 = SocialClientState.Page(socialDetailPage01, rows.Count, perPage);
                // The loop stops at the page size or at the end of the list. With 7 rows, 3 per
                // page and page 2, only index 6 is drawn.
                for (int i = 0; i < perPage && socialDetailPage01 * perPage + i < rows.Count; i++)
                {
                    SocialAchievement a = rows[socialDetailPage01 * perPage + i];
                    Rect row = new Rect(body.x, body.y + 60 + i * 48, body.width, 44); SocialArt01.Row(row, false);
                    SocialArt01.Icon(new Rect(row.x + 8, row.y + 7, UxHdAccount, UxHdAccount), "bond", Color.white);
                    SocialText01(new Rect(row.x + 48, row.y, row.width - 58, 44), SocialAchievementTitle01(a.kind, a.tier), 16, SocialArt01.Ivory, false, false);
                }
                if (rows.Count == 0) SocialText01(new Rect(body.x, body.y + 62, body.width, 48), "Your shared milestones will appear here.", 16, SocialArt01.Muted, false, false);
                // The pager appears only when the rows do not fit on one page.
                if (rows.Count > perPage)
                {
                    // "<" is enabled only past the first page, and ">" only while another page
                    // exists.
                    if (SocialButton01(new Rect(body.x, body.yMax - 44, 44, 44), "<", null, false, socialDetailPage01 > 0, 16, false, UxHdAccount, false, false)) socialDetailPage01--;
                    SocialText01(new Rect(body.x + UxTabsButtonH, body.yMax - 44, body.width - 104, 44), (socialDetailPage01 + 1) + " / " + SocialClientState.PageCount(rows.Count, perPage), 14, SocialArt01.Muted, true, false, TextAnchor.MiddleCenter);
                    if (SocialButton01(new Rect(body.xMax - 44, body.yMax - 44, 44, 44), ">", null, false, socialDetailPage01 + 1 < SocialClientState.PageCount(rows.Count, perPage), 16, false, UxHdAccount, false, false)) socialDetailPage01++;
                }
                return;
            }
            string[] labels2 = new[] { "Shared adventures", "Different days", "Regions", "Adventure types" };
            int[] now = { bond != null ? bond.encounters : 0, bond != null ? bond.days : 0, bond != null ? bond.regions : 0, bond != null ? bond.types : 0 };
            // Next goals sit beside the current counts in the same order as labels2.
            int[] next = { bond != null ? bond.nextEncounters : 0, bond != null ? bond.nextDays : 0, bond != null ? bond.nextRegions : 0, bond != null ? bond.nextTypes : 0 };
            float cellW = (body.width - UxSdSep) * .5f, cellH = 44;
            for (int i = 0; i < 4; i++)
            {
                // The four cells form a 2x2 grid: i%2 picks the column and i/2 the row, so i=3 is
                // the bottom-right cell.
                Rect c = new Rect(body.x + (i % 2) * (cellW + UxSdSep), body.y + 60 + (i / 2) * (cellH + 6), cellW, cellH);
                SocialArt01.Row(c, false);
                SocialText01(new Rect(c.x + 10, c.y + 3, c.width - 20, 19), labels2[i], 13, SocialArt01.Muted, false, false);
                // The "/ next" target is shown only when the next goal is positive. Otherwise only
                // the current count appears.
                SocialText01(new Rect(c.x + 10, c.y + 22, c.width - 20, 20), now[i] + (next[i] > 0 ? " / " + next[i] : ""), 16, SocialArt01.Ivory, true, false);
            }
            SocialText01(new Rect(body.x, body.y + 155, body.width, Mathf.Min(MobileTrackDivider, body.height - 155)), "Rifts and Colossi together count. Up to 4 per pair each UTC day.", 13, SocialArt01.Muted, false, false);
            // The footer is drawn only when the body is taller than 205.
            if (body.height > 205) SocialText01(new Rect(body.x, body.yMax - 32, body.width, 28), "Memories stay. Missing a day never breaks your bond.", 14, SocialArt01.Muted, false, false);
        }
        /// <summary>
        /// Maps an achievement kind code to its title. A bond milestone uses the tier name, and any
        /// kind not listed gets a generic title.
        /// </summary>
        static string SocialAchievementTitle01(string kind, int tier)
        {
            return kind == "first_rift" ? "First Rift together" : kind == "first_boss" ? "First Colossus together" : kind == "first_region" ? "A new region together" : kind == "bond" ? SocialTierName01(tier) : "Shared milestone";
        }

        /// <summary>
        /// The privacy view has three tabs. Tab 0 edits preferences, and tabs 1 and 2 hand off to
        /// the managed blocked or muted list.
        /// </summary>
        void DrawSocialPrivacy01(Rect p, bool mobile)
        {
            SocialBack01(p, "PRIVACY"); SocialPrefs pref = CoreSocial.State?.prefs;
            string[] tabs = { "Preferences", "Blocked players", "Muted players" };
            // The tab strip is 318 wide and right-aligned 142 in from the panel edge, so each tab
            // is (318-8)/3 ≈ 103.
            float width = 318, spacing = 4, tabWidth = (width - 8) / 3, x = p.xMax - 142 - width;
            // Switching tabs resets the local page and calls CoreSocial.FirstPage, so a list
            // always opens at its first page.
            for (int i = 0; i < 3; i++) if (SocialButton01(new Rect(x + i * (tabWidth + spacing), p.y + (mobile ? 10 : 18), tabWidth, 44), tabs[i], null, socialPrivacyList01 == i, true, 14, false, UxHdAccount, false, false)) { socialPrivacyList01 = i; socialPage01 = 0; CoreSocial.FirstPage(); SocialConsume01(); }
            // The list tabs return before the prefs null check, so they still draw when
            // preferences have not arrived.
            if (socialPrivacyList01 > 0) { DrawSocialManagedList01(p); return; }
            if (pref == null) { SocialText01(new Rect(p.x + 22, p.y + 72, p.width - 44, 40), CoreSocial.Status, 16, SocialArt01.Muted, false, false); return; }
            string[] labels = { "Share equipment", "Friend requests", "Group invitations", "Online presence" };
            bool[] values = { pref.inspect, pref.friendRequests, pref.partyInvites, pref.presence };
            Rect body = new Rect(p.x + 20, p.y + 65, p.width - 40, p.height - 85);
            // Mobile lays the four toggles out in two columns. Desktop stacks them in one.
            bool two = mobile; float colW = two ? (body.width - UxSdSep) / 2 : body.width;
            for (int i = 0; i < 4; i++)
            {
                // Rows are 62 apart. In two columns, i/2 picks the row, so toggles 2 and 3 share
                // the second row.
                Rect r = new Rect(body.x + (two ? (i % 2) * (colW + UxSdSep) : 0), body.y + (two ? i / 2 : i) * 62, colW, UxCdBar);
                // Toggles are disabled while CoreSocial is busy, which keeps a new change from
                // being sent while one is saving.
                if (SocialButton01(r, (values[i] ? "✓ " : "○ ") + Loc.T(labels[i]), null, values[i], !CoreSocial.Busy, 16, false, UxHdAccount, false, false))
                {
                    // The current prefs are copied into a new object and only the clicked field is
                    // flipped. The complete set is then sent, and the displayed pref is left as it
                    // is until new state arrives.
                    SocialPrefs next = new SocialPrefs { inspect = pref.inspect, friendRequests = pref.friendRequests, partyInvites = pref.partyInvites, presence = pref.presence };
                    if (i == 0) next.inspect = !next.inspect; else if (i == 1) next.friendRequests = !next.friendRequests; else if (i == 2) next.partyInvites = !next.partyInvites; else next.presence = !next.presence;
                    CoreSocial.Preferences(next);
                }
            }
            if (body.height > 145) SocialText01(new Rect(body.x, body.yMax - 34, body.width, 28), CoreSocial.Busy ? "Saving..." : CoreSocial.Status, 13, SocialArt01.Muted, false, false);
        }

        /// <summary>
        /// Draws the blocked or muted list for the current privacy tab. Entries arrive in remote
        /// pages of 30 and are split locally into screen pages, and the pager moves through both.
        /// </summary>
        void DrawSocialManagedList01(Rect p)
        {
            SocialState state = CoreSocial.State; bool blocked = socialPrivacyList01 == 1;
            // page is the same array as entries. It is indexed by the local page offset below.
            SocialProfile[] entries = (blocked ? state?.blocked : state?.muted), page = entries;
            // The id arrays decide whether each row's action button is enabled.
            int[] ids = blocked ? state?.blockedIds : state?.mutedIds;
            Rect body = new Rect(p.x + 20, p.y + 65, p.width - 40, p.height - 85);
            // Each row takes MobileTouch+4 of height, and 49 is kept for the pager. At least one
            // row is always shown.
            int perPage = Mathf.Max(1, Mathf.FloorToInt((body.height - 49) / (MobileTouch + 4)));
            // While a remote page is pending the count is zero, so no rows from the previous page
            // are drawn.
            int storedCount = CoreSocial.PagePending ? 0 : page != null ? page.Length : 0;
            socialPage01 = SocialClientState.Page(socialPage01, storedCount, perPage);
            for (int i = 0; i < perPage && socialPage01 * perPage + i < storedCount; i++)
            {
                // A null entry is skipped but still takes up its slot, which leaves a gap in the
                // row layout.
                SocialProfile a = page[socialPage01 * perPage + i]; if (a == null) continue;
                Rect row = new Rect(body.x, body.y + i * 52, body.width, MobileTouch); SocialArt01.Row(row, false);
                SocialText01(new Rect(row.x + UxSdSep, row.y + 3, row.width - 152, 24), SocialDisplayName01(a), 17, SocialArt01.Ivory, true, false);
                SocialText01(new Rect(row.x + UxSdSep, row.y + MobileTrackDivider, row.width - 152, UxPauseSessionTitle), a.account ?? "", 13, SocialArt01.Muted, true, false);
                // The button is enabled only when the service is available, not busy, and the
                // account is still in the id list. This disables rows that were already removed.
                if (SocialButton01(new Rect(row.xMax - 132, row.y + 2, 128, 44), blocked ? "Unblock player" : "Unmute player", null, false, CoreSocial.Available && !CoreSocial.Busy && SocialClientState.Contains(ids, a.accountId), 16, false, UxHdAccount, false, false))
                    CoreSocial.Act(blocked ? "unblock" : "unmute", a.accountId);
            }
            // While loading, the empty-list text is a loading message. When not ready it is the
            // status, and otherwise it is an empty-list message.
            if (storedCount == 0)
                SocialText01(new Rect(body.x + 8, body.y + 5, body.width - 16, 44), CoreSocial.PagePending || CoreSocial.Reading ? "Loading social features..." : (!CoreSocial.Ready ? CoreSocial.Status : blocked ? "No blocked players." : "No muted players."), 16, SocialArt01.Muted, false, false);
            Rect pager = new Rect(body.x, body.yMax - 44, body.width, 44);
            // count is the total number of ids. first is the global index of the top row: the
            // remote cursor times 30 plus the local offset. Cursor 1, local page 2 and 4 per page
            // give 38, shown as "39 - 42 / count".
            int count = ids != null ? ids.Length : 0, first = CoreSocial.PageCursor * 30 + socialPage01 * perPage;
            if (SocialButton01(new Rect(pager.x, pager.y, 44, 44), "<", null, false, socialPage01 > 0 || CoreSocial.PreviousPageAvailable, 16, false, UxHdAccount, false, false))
            {
                // "<" first steps back through local pages. On the first local page it asks for
                // the previous remote page and starts that page at local page 0.
                if (socialPage01 > 0) socialPage01--; else { CoreSocial.PreviousPage(); socialPage01 = 0; }
            }
            SocialText01(new Rect(pager.x + UxTabsButtonH, pager.y, pager.width - 104, 44), count > 0 ? Mathf.Min(count, first + 1) + " - " + Mathf.Min(count, first + perPage) + " / " + count : "0 / 0", 14, SocialArt01.Muted, true, false, TextAnchor.MiddleCenter);
            // moreRemote holds when the total passes what the remote pages up to the current one
            // cover. For example, count 65 with cursor 1 is true because 65 > 60.
            bool nextLocal = socialPage01 + 1 < SocialClientState.PageCount(storedCount, perPage), moreRemote = count > (CoreSocial.PageCursor + 1) * 30;
            if (SocialButton01(new Rect(pager.xMax - 44, pager.y, 44, 44), ">", null, false, !CoreSocial.PagePending && (nextLocal || moreRemote), 16, false, UxHdAccount, false, false))
            {
                // ">" moves to the next local page if one exists. Otherwise it fetches the next
                // remote page and resets the local page.
                if (nextLocal) socialPage01++; else { CoreSocial.NextPage(); socialPage01 = 0; }
            }
        }

        /// <summary>
        /// Shows either the report reasons or the action buttons for the viewed player. It works
        /// from CoreSocial.Profile and sends the chosen action with its account id.
        /// </summary>
        void DrawSocialMore01(Rect p, bool mobile)
        {
            SocialBack01(p, socialView01 == SocialView01.Report ? "REPORT PLAYER" : "MORE OPTIONS");
            // allowed disables every action button while a request is in progress.
            SocialProfile a = CoreSocial.Profile; if (a == null) return; Rect body = new Rect(p.x + 18, p.y + 63, p.width - 36, p.height - 81); bool allowed = !CoreSocial.Busy;
            if (socialView01 == SocialView01.Report)
            {
                string[] reasons = { "spam", "abuse", "cheat", "other" }, labels = { "Spam", "Harassment", "Cheating", "Other" };
                float w = (body.width - 8) / 2f;
                // A report sends the reason code that matches the clicked label and returns to the
                // player view.
                for (int i = 0; i < 4; i++) if (SocialButton01(new Rect(body.x + (i % 2) * (w + 8), body.y + (i / 2) * 55, w, MobileTouch), labels[i], null, false, allowed, 16, false, UxHdAccount, false, false)) { CoreSocial.Act("report", a.accountId, null, null, reasons[i]); socialView01 = SocialView01.Player; SocialConsume01(); }
                return;
            }
            // Relationship flags decide which label and action code each of the four buttons uses.
            bool inBlocked = SocialClientState.Contains(CoreSocial.State?.blockedIds, a.accountId), inMuted = SocialClientState.Contains(CoreSocial.State?.mutedIds, a.accountId), inFriends = SocialClientState.Contains(CoreSocial.State?.friendIds, a.accountId), inOutgoing = SocialClientState.Contains(CoreSocial.State?.outgoingIds, a.accountId);
            string[] labels2 = { inBlocked ? "Unblock player" : "Block player", inMuted ? "Unmute player" : "Mute player", inFriends ? "Remove friend" : inOutgoing ? "Cancel request" : "View requests", "Report player" };
            // Action codes match labels2 by index. The friend slot removes a friend or cancels an
            // outgoing request, and otherwise opens the requests tab.
            string[] actions = { inBlocked ? "unblock" : "block", inMuted ? "unmute" : "mute", inFriends || inOutgoing ? "friend_remove" : "requests", "report" };
            for (int i = 0; i < 4; i++)
            {
                // Mobile panels shorter than 263 use tighter rows (48 step, 44 tall) so the
                // two-column grid fits.
                bool anyHeight = mobile && p.height < 263; float colW = mobile ? (body.width - 8) / 2 : body.width;
                Rect r = new Rect(body.x + (mobile ? (i % 2) * (colW + 8) : 0), body.y + (mobile ? i / 2 : i) * (anyHeight ? 48 : 55), colW, anyHeight ? 44 : 48);
                // A button whose action is waiting for confirmation shows "Confirm" in place of
                // its label.
                string text = socialConfirm01 == actions[i] ? "Confirm" : labels2[i];
                if (SocialButton01(r, text, null, false, allowed, 16, false, UxHdAccount, false, false))
                {
                    // continue skips the Act call below, and the loop keeps drawing the remaining
                    // buttons this frame.
                    if (actions[i] == "requests") { OpenSocialHub(); socialTab01 = 1; continue; }
                    if (actions[i] == "report") { socialView01 = SocialView01.Report; SocialConsume01(); continue; }
                    // Blocking and removing an existing friend need two clicks. The first click
                    // only stores the action in socialConfirm01. Because && binds tighter than ||,
                    // cancelling an outgoing request goes through at once.
                    if ((actions[i] == "block" || actions[i] == "friend_remove" && inFriends) && socialConfirm01 != actions[i]) { socialConfirm01 = actions[i]; continue; }
                    // The confirmation is cleared after any direct action, so the next risky
                    // action needs a fresh confirm.
                    CoreSocial.Act(actions[i], a.accountId); socialConfirm01 = null;
                }
            }
            // Party controls appear only when the local actor leads the party, the target is
            // someone else, and the target is in the member list.
            if (CoreSocial.HasParty && CoreSocial.State.party.leaderAccountId == CoreSocial.Actor && a.accountId != CoreSocial.Actor && SocialRelation01(CoreSocial.State.members, a.accountId))
            {
                Rect leader = new Rect(body.x, body.yMax - MobileTouch, (body.width - 8) / 2, 44), remove = new Rect(leader.xMax + 8, leader.y, leader.width, leader.height);
                // "Make leader" switches to the party route and asks for the transfer confirmation
                // only when OpenSocialPartyMember03 reports success.
                if (SocialButton01(leader, "Make leader", null, false, allowed, 16, false, UxHdAccount, false, false)) { SocialRoute02(3); if (OpenSocialPartyMember03(a.accountId, CoreSocial.State.party.lootMode, CoreSocial.State.party.lootPolicyRevision)) ConfirmSocialPartyTransfer03(); }
                if (SocialButton01(remove, "Remove from group", null, false, allowed, 16, false, UxHdAccount, false, false)) CoreSocial.Act("party_kick", a.accountId);
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the recorded probes.
        /// </summary>
        public SocialPartyChromeProbe04[] SocialPartyChromeProbes04 { get { return socialPartyChrome04.ToArray(); } }
        void PartyChromeProbe04(string role, Rect frame, Rect labelRect, string label, float font, TextAnchor alignment)
        {
            // Recording only on Repaint keeps layout and input passes from adding duplicate
            // entries.
            if (Event.current.type != EventType.Repaint) return;
            socialPartyChrome04.Add(new SocialPartyChromeProbe04 {
                role = role, label = Loc.T(label ?? ""), pixels = PartyPixels03(frame), labelPixels = PartyPixels03(labelRect),
                alignment = alignment, fontCss = font * socialDrawScale02 / Mathf.Max(1f, PauseDisplayMetrics.PixelRatio)
            });
        }
        /// <summary>
        /// Draws an animated party action button with an optional icon, records its probe and pixel
        /// area, and returns true only on a click that meets every check below.
        /// </summary>
        bool PartyButton04(Rect r, string label, string icon = null, bool primary = false, bool enabled = true, float font = 16, float symbol = 20, string role = "action")
        {
            // The hover state is keyed by the rect hash times 397 plus the label hash, so buttons
            // with the same rect but different labels animate separately.
            int key = r.GetHashCode() * 397 + (label ?? "").GetHashCode(); socialHover01.TryGetValue(key, out float a);
            // Hover eases toward 1 or 0 over NpcPromptOutTime using unscaled time, so it still
            // animates while the game is paused. The cache is cleared once it passes 512 keys.
            if (Event.current.type == EventType.Repaint) { a = Mathf.MoveTowards(a, enabled && socialOpen01 && !socialRelease01 && r.Contains(mouse) ? 1 : 0, Time.unscaledDeltaTime / NpcPromptOutTime); if (socialHover01.Count > 512) socialHover01.Clear(); socialHover01[key] = a; }
            PartyLootArt06.Action(r, primary, enabled, enabled ? a : 0);
            Rect text = new Rect(r.x + UxSdSep, r.center.y - 12, r.width - 24, 24);
            // The label "X" draws a close icon instead of text.
            if (label == "X") SocialArt01.Icon(new Rect(r.center.x - 12, r.center.y - 12, 24, 24), "close", enabled ? Color.white : SocialArt02.Muted);
            else
            {
                if (!string.IsNullOrEmpty(icon))
                {
                    SocialFonts01(); socialStyle01.font = socialReading01; socialStyle01.fontSize = Mathf.RoundToInt(font); socialStyle01.wordWrap = false;
                    // The label width is clamped to the space left after the icon, and the icon,
                    // gap and label are centred as one group. A 200-wide button with a 20 icon and
                    // a 100-wide label gives left = center - 64.
                    float labelW = Mathf.Min(Mathf.Max(0, r.width - 24 - symbol - 8), socialStyle01.CalcSize(new GUIContent(Loc.T(label))).x), left = r.center.x - (symbol + 8 + labelW) * .5f;
                    SocialArt02.Icon(new Rect(left, r.center.y - symbol * .5f, symbol, symbol), icon, enabled ? SocialArt02.Ivory : SocialArt02.Muted);
                    text = new Rect(left + symbol + 8, r.center.y - 12, labelW, 24);
                }
                SocialText01(text, Loc.Upper(Loc.T(label)), font, enabled ? SocialArt02.Ivory : SocialArt02.Muted, true, false, TextAnchor.MiddleCenter);
            }
            // The probe and action pixels are recorded for every drawn button, whether or not it
            // was clicked.
            PartyChromeProbe04(role, r, text, label, font, TextAnchor.MiddleCenter);
            socialActionPixels01.Add(PartyPixels03(r));
            // A click counts only if the panel is open and at least 95% through its phase
            // animation, the button is enabled and not releasing, it is a primary click, and the
            // pointer is inside.
            if (!(socialOpen01 && enabled && clicked && clickButton == 0 && r.Contains(mouse) && !socialRelease01 && socialPhase01 >= .95f)) return false;
            // The click is consumed and primary input is held until release, so the same press
            // does not also reach gameplay. Sound is skipped in validation mode.
            clicked = false; GameInput.SuppressPrimaryUntilRelease(); if (!ArtAssets.ValidationMode) Sfx.Play("ui", .4f, .08f); return true;
        }
        void DrawPartySummary04(Rect r, string leader, string mode)
        {
            // Draws a two-part card: the leader with a crown icon on the left and the loot mode on
            // the right, split by a thin divider.
            SocialArt02.Card(r, false, false); float gap = UxSdSep, half = (r.width - 24 - gap) * .5f;
            Rect left = new Rect(r.x + UxSdSep, r.center.y - 12, half, 24), right = new Rect(left.xMax + gap, r.center.y - 12, half, 24), icon = new Rect(left.x, left.center.y - 10, 20, 20);
            SocialArt02.Icon(icon, "vip", SocialArt02.Gold); SocialArt02.Icon(new Rect(right.x, right.center.y - 10, 20, 20), "party-invite", SocialArt02.Ivory);
            Rect leaderText = new Rect(left.x + 26, left.y, left.width - 26, 24), modeText = new Rect(right.x + 26, right.y, right.width - 26, 24);
            // The desktop board adds "Leader:" and "Loot:" prefixes. Elsewhere only the bare
            // values are shown.
            string leaderLabel = SocialDesktopBoard02 ? string.Format(Loc.T("Leader: {0}"), leader) : leader;
            string modeLabel = SocialDesktopBoard02 ? Loc.T("Loot") + ": " + mode : mode;
            SocialText01(leaderText, leaderLabel, 14, SocialArt02.Ivory, true, false);
            SocialText01(modeText, modeLabel, 14, SocialArt02.Ivory, true, false);
            Rect(new Rect(r.center.x - .5f, r.y + UxSdSep, 1, r.height - 24), new Color(.62f, .56f, .75f, .24f));
            PartyChromeProbe04("summary-leader", r, leaderText, leaderLabel, 14, TextAnchor.MiddleLeft); PartyChromeProbe04("summary-mode", r, modeText, modeLabel, 14, TextAnchor.MiddleLeft);
        }

        public SocialPartyHudProbe06[] SocialPartyHudProbes06 { get { return socialPartyHudProbes06.ToArray(); } }
        /// <summary>
        /// Converts GUI rectangles to screen pixels by scaling with ui and offsetting by the
        /// safe-frame origin. The font size is divided by the pixel ratio, with a floor of 1.
        /// </summary>
        void PartyHudProbe06(string role, Rect frame, Rect label, string text, float size)
        {
            if (Event.current.type != EventType.Repaint) return;
            socialPartyHudProbes06.Add(new SocialPartyHudProbe06 {
                role = role, text = text, pixels = new Rect(SafeFrame.Frame.position + frame.position * ui, frame.size * ui),
                labelPixels = new Rect(SafeFrame.Frame.position + label.position * ui, label.size * ui), fontCss = size * ui / Mathf.Max(1f, PauseDisplayMetrics.PixelRatio)
            });
        }
    }
}
