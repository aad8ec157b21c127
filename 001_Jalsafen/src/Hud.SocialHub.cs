/*
 * Draws the HUD's social panel with immediate-mode GUI and routes its buttons to CoreSocial. The
 * hub shows list tabs built from CoreSocial.State, a group view with members, plan and chat, and
 * an equipment view for the player in CoreSocial.Profile. List rows are rebuilt into socialRows01
 * on every draw, and socialPage01 holds the local page for both the hub lists and the group member
 * list, so switching tabs resets it. The equipment view caches unpacked items per profile
 * reference and caches wrapped tooltip lines per item, language and width, so the work is not
 * redone each frame.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Random = UnityEngine.Random;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Runs once per GUI pass and draws the header, six tabs, the current tab's body and a
        /// footer. The Group tab hands its body to DrawSocialParty01 and skips the list and footer.
        /// The other tabs page locally through socialRows01 first and ask CoreSocial for another
        /// server page only when the local pages run out.
        /// </summary>
        void DrawSocialHub01(Rect p, bool mobile)
        {
            SocialText01(new Rect(p.x + 34f, p.y + 16f, p.width - 236f, 34f), "ADVENTURERS", 18f, SocialArt01.Ivory, false, true, TextAnchor.MiddleLeft);
            // Opening Privacy resets the local page and asks for the first server page, so the
            // privacy view starts at its beginning.
            if (SocialButton01(new Rect(p.xMax - 169f, p.y + 10f, 109f, 44f), "Privacy", null, false, true, 16f, false, 30f, false, false))
            {
                socialView01 = SocialView01.Privacy;
                socialPage01 = 0;
                CoreSocial.FirstPage();
                SocialConsume01();
            }
            // Closing returns at once, so nothing else is drawn or acted on for the rest of this
            // pass.
            if (SocialButton01(new Rect(p.xMax - UxCdBar, p.y + 10f, 44f, 44f), "X", null, false, true, 16f, false, 30f, false, false))
            {
                CloseSocial01();
                return;
            }
            string[] tabs = { "Friends", "Requests", "Recent", "Group", "Bonds", "History" };
            // The six tabs share the panel width less 16 px of margin on each side, and each
            // button is 3 px narrower than its slot to leave a gap.
            float tabW = (p.width - 32f) / tabs.Length;
            for (int i = 0; i < tabs.Length; i++)
                if (SocialButton01(new Rect(p.x + 16f + i * tabW, p.y + 59f, tabW - 3f, 44f), tabs[i], null, socialTab01 == i, true, 16f, false, 30f, false, false))
                {
                    socialTab01 = i;
                    socialPage01 = 0;
                    CoreSocial.FirstPage();
                    SocialConsume01();
                }
            Rect body = new Rect(p.x + 17f, p.y + 109f, p.width - 34f, p.height - 164f);
            // Index 3 is "Group" in the tabs array, so changing the order of that array changes
            // which tab opens the party view.
            if (socialTab01 == 3)
            {
                DrawSocialParty01(body, mobile);
                return;
            }
            BuildSocialRows01();
            // Rows per page is at least 1, even when the body is shorter than one row.
            int rows = Mathf.Max(1, Mathf.FloorToInt(body.height / UxTabsButtonH));
            // SocialClientState.Page turns the stored page into the one used for this row count,
            // and start is its first row index.
            socialPage01 = SocialClientState.Page(socialPage01, socialRows01.Count, rows);
            int start = socialPage01 * rows;
            for (int i = 0; i < rows && start + i < socialRows01.Count; i++)
            {
                SocialListRow01 row = socialRows01[start + i];
                Rect r = new Rect(body.x, body.y + i * 52f, body.width, MobileTouch);
                SocialArt01.Row(r, false, 0f);
                // Space reserved on the right for the buttons. A row with no op has only View and
                // gets 64 px, an op without reject gets 120 px, and an op with reject gets 198 px
                // to fit Accept and Decline. The name and detail widths subtract this, with a
                // floor of 30 px.
                float group = string.IsNullOrEmpty(row.op) ? 64f : string.IsNullOrEmpty(row.reject) ? 120f : 198f;
                SocialText01(new Rect(r.x + 12f, r.y + 3f, Mathf.Max(30f, r.width - group - 22f), 24f), row.name, 17f, SocialArt01.Ivory, true, false, TextAnchor.MiddleLeft);
                SocialText01(new Rect(r.x + 12f, r.y + MobileTrackDivider, Mathf.Max(30f, r.width - group - 22f), 18f), row.detail, 13f, SocialArt01.Muted, true, false, TextAnchor.MiddleLeft);
                if (string.IsNullOrEmpty(row.op))
                {
                    if (SocialButton01(new Rect(r.xMax - 60f, r.y + 2f, UxCdBar, 44f), "View", null, false, true, 16f, false, 30f, false, false)) SocialSelect01(row.accountId, null);
                }
                else
                {
                    // An explicit label wins. Otherwise ops starting with "party_" read "Accept
                    // group" and the rest read "Accept". The friend_remove op (Cancel request) is
                    // the only one drawn without the highlighted flag, and all actions are
                    // disabled while CoreSocial.Busy.
                    if (SocialButton01(new Rect(r.xMax - group, r.y + 2f, string.IsNullOrEmpty(row.reject) ? 116f : 102f, 44f), row.label ?? (row.op.StartsWith("party_", StringComparison.Ordinal) ? "Accept group" : "Accept"), null, row.op != "friend_remove", !CoreSocial.Busy, 16f, false, 30f, false, false)) CoreSocial.Act(row.op, row.accountId, row.entity);
                    if (!string.IsNullOrEmpty(row.reject) && SocialButton01(new Rect(r.xMax - 88f, r.y + 2f, UxCdFeatureTilesH, 44f), "Decline", null, false, !CoreSocial.Busy, 16f, false, 30f, false, false)) CoreSocial.Act(row.reject, row.accountId, row.entity);
                }
            }
            // The empty-list message is chosen in priority order. CoreSocial.Status shows when the
            // service is not ready or not available, a loading line shows while reading or while a
            // page is pending, and only then the tab-specific hint appears.
            if (socialRows01.Count == 0)
                SocialText01(new Rect(body.x + 8f, body.y + UxSdSep, body.width - 16f, 44f), !CoreSocial.Ready || !CoreSocial.Available ? CoreSocial.Status : CoreSocial.Reading || CoreSocial.PagePending ? "Loading social features..." : socialTab01 == 0 ? "Add someone you enjoyed playing with." : socialTab01 == 1 ? "No pending requests." : socialTab01 == 2 ? "Your recent companions will appear here." : socialTab01 == 4 ? "Shared adventures create lasting bonds." : "Your shared memories will appear here.", 16f, SocialArt01.Muted, false, false, TextAnchor.MiddleLeft);
            Rect footer = new Rect(p.x + 17f, p.yMax - 51f, p.width - 34f, 44f);
            if (socialTab01 == 0)
            {
                // The search field takes at most 230 px or 40% of the footer, whichever is
                // smaller.
                float fieldWidth = Mathf.Min(230f, footer.width * 0.4f);
                socialSearch01 = SocialField01(new Rect(footer.x, footer.y, fieldWidth, 44f), socialSearch01, 64, MobileText.Kind.Text, "social-find", "Account name");
                // Find is enabled only when the service is available, ready and not busy and the
                // text has a non-whitespace character. The view changes only when CoreSocial.Find
                // returns true.
                if (SocialButton01(new Rect(footer.x + fieldWidth + 5f, footer.y, 72f, 44f), "Find", null, false, CoreSocial.Available && CoreSocial.Ready && !CoreSocial.Busy && !string.IsNullOrWhiteSpace(socialSearch01), 16f, false, 30f, false, false) && CoreSocial.Find(socialSearch01))
                {
                    // Clears any previously loaded player, so the Player view starts fresh for the
                    // searched handle and opens anchored at the centre of the safe frame.
                    socialAccount01 = 0;
                    socialHandle01 = SocialClientState.Handle(socialSearch01);
                    socialRemote01 = null;
                    socialRemoteObject01 = null;
                    socialView01 = SocialView01.Player;
                    socialFrozen01 = default;
                    socialAnchor01 = SafeFrame.Frame.center;
                    SocialConsume01();
                }
            }
            else SocialText01(new Rect(footer.x, footer.y, footer.width - 160f, 42f), CoreSocial.Status, 13f, SocialArt01.Muted, false, false, TextAnchor.MiddleLeft);
            // Going back first steps down through local pages. On local page 0 it asks CoreSocial
            // for the previous server page and restarts at local page 0.
            if (SocialButton01(new Rect(footer.xMax - 148f, footer.y, 44f, 44f), "<", null, false, socialPage01 > 0 || CoreSocial.PreviousPageAvailable, 16f, false, 30f, false, false)) { if (socialPage01 > 0) socialPage01--; else { CoreSocial.PreviousPage(); socialPage01 = 0; } }
            // The page number is shown 1-based, so internal page 0 reads as "1 / N".
            SocialText01(new Rect(footer.xMax - 100f, footer.y, 50f, 44f), socialPage01 + 1 + " / " + SocialClientState.PageCount(socialRows01.Count, rows), 14f, SocialArt01.Muted, true, false, TextAnchor.MiddleCenter);
            // Only Friends and Bonds can go on to another server page. For Friends, more ids must
            // exist beyond the current 30-id page: with PageCursor 0 and 45 friendIds, 45 > 30
            // allows Next. For Bonds, a full page of 30 or more and a nextCursor ahead of
            // PageCursor are both needed.
            bool hasNext = socialTab01 == 0 ? CoreSocial.State?.friendIds != null && CoreSocial.State.friendIds.Length > (CoreSocial.PageCursor + 1) * 30 : socialTab01 == 4 ? (CoreSocial.State?.bonds?.Length ?? 0) >= 30 && CoreSocial.State?.nextCursor > CoreSocial.PageCursor : false;
            // Next is disabled while a page request is pending, so repeated taps do not stack
            // NextPage calls.
            if (SocialButton01(new Rect(footer.xMax - 46f, footer.y, 44f, 44f), ">", null, false, !CoreSocial.PagePending && (socialPage01 + 1 < SocialClientState.PageCount(socialRows01.Count, rows) || hasNext), 16f, false, 30f, false, false))
            {
                if (socialPage01 + 1 < SocialClientState.PageCount(socialRows01.Count, rows)) socialPage01++; else { CoreSocial.NextPage(); socialPage01 = 0; }
            }
        }

        /// <summary>
        /// Resolves an account id to a display name by the first match. It checks self first, then
        /// friends, incoming, outgoing, members and blocked, then recents. Recents use heroName,
        /// then account, then the localized "Adventurer". A null State or list is skipped, and no
        /// match also gives "Adventurer".
        /// </summary>
        string SocialPersonName01(int id)
        {
            var s = CoreSocial.State;
            if (s != null && s.self?.accountId == id) return SocialDisplayName01(s.self);
            foreach (var p in new[] { s?.friends, s?.incoming, s?.outgoing, s?.members, s?.blocked })
                if (p != null) foreach (var x in p) if (x != null && x.accountId == id) return SocialDisplayName01(x);
            if (s?.recents != null) foreach (var r in s.recents) if (r != null && r.accountId == id) return string.IsNullOrEmpty(r.heroName) ? (string.IsNullOrEmpty(r.account) ? Loc.T("Adventurer") : r.account) : r.heroName;
            return Loc.T("Adventurer");
        }

        /// <summary>
        /// Maps a bond tier to its title. 4 and above is "Legendary bond", and 0 or any negative
        /// value falls through to "First adventure".
        /// </summary>
        static string SocialTierName01(int tier)
        {
            return tier >= 4 ? "Legendary bond" : tier == 3 ? "Veterans" : tier == 2 ? "Companions" : tier == 1 ? "Acquaintances" : "First adventure";
        }

        /// <summary>
        /// Fills socialRows01 for the active tab from CoreSocial.State. It leaves the list empty
        /// when State is null or a page is pending, which makes the hub show its loading text. Tab
        /// 3 adds no rows because the group view draws itself.
        /// </summary>
        void BuildSocialRows01()
        {
            socialRows01.Clear();
            var s = CoreSocial.State;
            if (s == null || CoreSocial.PagePending) return;
            // Away takes precedence over Online in the detail text, and the map is appended only
            // for online friends that have one.
            if (socialTab01 == 0 && s.friends != null) foreach (var x in s.friends) if (x != null) socialRows01.Add(new SocialListRow01 { accountId = x.accountId, name = SocialDisplayName01(x), detail = Loc.T(x.away ? "Away" : x.online ? "Online" : "Offline") + (x.online && !string.IsNullOrEmpty(x.map) ? " · " + Loc.T(x.map) : "") });
            // Requests are listed in a fixed order: incoming friend requests with Accept and
            // Decline, unexpired group invitations, then outgoing requests that carry only a
            // Cancel action.
            if (socialTab01 == 1)
            {
                if (s.incoming != null) foreach (var x in s.incoming) if (x != null) socialRows01.Add(new SocialListRow01 { accountId = x.accountId, name = SocialDisplayName01(x), detail = Loc.T("Friend request"), op = "friend_accept", reject = "friend_decline" });
                // Invitations are kept only while expiresAt is later than CoreSocial.ServerNow.
                // The row carries the invite id as its entity for party_accept or party_reject,
                // and shows the member count out of a group size of 4.
                if (s.partyInvites != null) foreach (var x in s.partyInvites) if (x != null && x.expiresAt > CoreSocial.ServerNow) socialRows01.Add(new SocialListRow01 { accountId = x.fromAccountId, name = x.fromAccount, detail = Loc.T("Group invitation") + " · " + x.memberCount + " / 4", op = "party_accept", reject = "party_reject", entity = x.id });
                if (s.outgoing != null) foreach (var x in s.outgoing) if (x != null) socialRows01.Add(new SocialListRow01 { accountId = x.accountId, name = SocialDisplayName01(x), detail = Loc.T("Request sent"), op = "friend_remove", label = "Cancel request" });
            }
            // The name falls back from heroName to account to SocialPersonName01, and a missing
            // kind or map becomes "Adventure" or an empty string.
            if (socialTab01 == 2 && s.recents != null) foreach (var x in s.recents) if (x != null) socialRows01.Add(new SocialListRow01 { accountId = x.accountId, name = !string.IsNullOrEmpty(x.heroName) ? x.heroName : !string.IsNullOrEmpty(x.account) ? x.account : SocialPersonName01(x.accountId), detail = Loc.T(x.kind ?? "Adventure") + " · " + Loc.T(x.map ?? "") });
            if (socialTab01 == 4 && s.bonds != null) foreach (var x in s.bonds) if (x != null) socialRows01.Add(new SocialListRow01 { accountId = x.accountId, name = SocialPersonName01(x.accountId), detail = Loc.T(SocialTierName01(x.tier)) + " · " + x.encounters + " " + Loc.T("adventures") });
            if (socialTab01 == 5 && s.history != null) foreach (var x in s.history) if (x != null) socialRows01.Add(new SocialListRow01 { accountId = x.accountId, name = Loc.T(SocialHistoryTitle01(x.titleKey, x.kind)), detail = SocialPersonName01(x.accountId) + " · " + Loc.T(x.map ?? "") });
        }

        /// <summary>
        /// Picks a history title. The first-boss and first-rift keys match with or without the
        /// "social." prefix, and first-region matches only with it. Unknown keys fall back to the
        /// kind, and an unknown kind gives "Shared adventure".
        /// </summary>
        static string SocialHistoryTitle01(string key, string kind)
        {
            return key == "social.first_boss" || key == "first_boss" ? "First Colossus together" : key == "social.first_region" ? "A new region together" : key == "social.first_rift" || key == "first_rift" ? "First Rift together" : kind == "rift" ? "Rift completed" : kind == "boss" ? "Colossus defeated" : "Shared adventure";
        }

        /// <summary>
        /// Draws the Group tab. Without a group it offers Create group. With a group, a toggle
        /// below the body switches between the adventure plan and the members-and-chat layout.
        /// </summary>
        void DrawSocialParty01(Rect body, bool mobile)
        {
            var s = CoreSocial.State;
            if (!CoreSocial.HasParty)
            {
                SocialText01(new Rect(body.x + 8f, body.y + 2f, body.width - 16f, 28f), "Adventure at your own pace. A group starts with two.", 16f, SocialArt01.Muted, false, false, TextAnchor.MiddleLeft);
                if (SocialButton01(new Rect(body.x + 8f, body.y + 36f, Mathf.Min(260f, body.width - 16f), MobileTouch), "Create group", "social", true, CoreSocial.Available && !CoreSocial.Busy, 16f, false, 30f, false, false)) CoreSocial.Act("party_create");
                return;
            }
            // The control strip sits 5 px below the body, in the footer space the hub leaves under
            // the list area.
            Rect control = new Rect(body.x, body.yMax + 5f, body.width, 44f);
            if (SocialButton01(new Rect(control.x, control.y, UxDhudWing, 44f), socialIntent01 ? "Members & chat" : "Adventure plan", null, false, true, 16f, false, 30f, false, false))
            {
                socialIntent01 = !socialIntent01;
                SocialConsume01();
            }
            if (socialIntent01)
            {
                // goals and names are parallel arrays, so index i of one must match index i of the
                // other.
                string[] goals = { "explore", "rift", "boss", "help" };
                string[] names = { "Explore", "Rifts", "Colossus", "Help a companion" };
                float w = (body.width - 8f) / 2f;
                // Lays the four choices out in a 2×2 grid: i % 2 picks the column and i / 2 the
                // row, so i = 3 lands in column 1, row 1. The current intent is highlighted, and
                // only the leader can change it while not busy.
                for (int i = 0; i < 4; i++)
                    if (SocialButton01(new Rect(body.x + (i % 2) * (w + 8f), body.y + (i / 2) * 50f, w, 44f), names[i], null, s.party.intent == goals[i], !CoreSocial.Busy && s.party.leaderAccountId == CoreSocial.Actor, 16f, false, 30f, false, false)) CoreSocial.Act("party_intent", 0, null, goals[i]);
                SocialText01(new Rect(control.x + 160f, control.y, control.width - 160f, 44f), s.party.leaderAccountId == CoreSocial.Actor ? "Choose the group's next adventure." : "The leader chooses the adventure plan.", 13f, SocialArt01.Muted, false, false, TextAnchor.MiddleLeft);
                return;
            }
            // The member column takes at most 310 px or 46% of the body, and the chat column gets
            // the rest less the separator.
            float left = Mathf.Min(310f, body.width * 0.46f);
            float right = body.width - left - UxSdSep;
            SocialText01(new Rect(body.x + 8f, body.y, Mathf.Max(80f, left - 102f), MobileTrackDivider), Loc.T(s.party.status == "waiting" ? "Waiting for companions" : "Group") + " · " + (s.members?.Length ?? 0) + " / 4", 16f, SocialArt01.Ivory, true, false, TextAnchor.MiddleLeft);
            if (SocialButton01(new Rect(body.x + left - 94f, body.y, 90f, 44f), "Leave", null, false, !CoreSocial.Busy, 16f, false, 30f, false, false)) CoreSocial.Act("party_leave");
            int members = s.members?.Length ?? 0;
            // Member rows start one touch-height down, below the header, and at least one row is
            // shown. socialPage01 is shared with the hub lists.
            int memberRows = Mathf.Max(1, Mathf.FloorToInt((body.height - 50f) / MobileTouch));
            socialPage01 = SocialClientState.Page(socialPage01, members, memberRows);
            for (int i = 0; i < memberRows && i + socialPage01 * memberRows < members; i++)
            {
                var m = s.members[i + socialPage01 * memberRows];
                if (m != null)
                {
                    Rect member = new Rect(body.x, body.y + MobileTouch + i * 48f, left, 44f);
                    // The leader is marked with a "◇ " prefix, and tapping a member selects that
                    // account.
                    if (SocialButton01(member, (m.accountId == s.party.leaderAccountId ? "◇ " : "") + SocialDisplayName01(m), null, false, true, 16f, false, 30f, false, false)) SocialSelect01(m.accountId, null);
                }
            }
            float x = body.x + left + UxSdSep;
            DrawSocialChatPreviews01(body, x, right);
            float chatW = Mathf.Max(44f, right - 72f);
            socialChat01 = SocialField01(new Rect(x, body.yMax - 44f, chatW, 44f), socialChat01, 240, MobileText.Kind.Chat, "social-party-chat", "Group message");
            // The confirmed chat version is recorded before sending. The text is kept as pending
            // only when Act reports that the send went out.
            if (SocialButton01(new Rect(x + chatW + 4f, body.yMax - 44f, 68f, 44f), "Send", null, false, !CoreSocial.Busy && !string.IsNullOrWhiteSpace(socialChat01), 16f, false, 30f, false, false)) { socialChatConfirmation01 = CoreSocial.ChatConfirmedVersion; if (CoreSocial.Act("party_chat", 0, null, socialChat01)) socialChatPending01 = socialChat01; }
            // The member pager appears only when the members do not fit on one page.
            if ((s.members?.Length ?? 0) > memberRows)
            {
                Rect foot = new Rect(body.xMax - 144f, body.yMax + 5f, 144f, 44f);
                if (SocialButton01(new Rect(foot.x, foot.y, 44f, 44f), "<", null, false, socialPage01 > 0, 16f, false, 30f, false, false)) socialPage01--;
                SocialText01(new Rect(foot.x + 47f, foot.y, 50f, 44f), socialPage01 + 1 + " / " + SocialClientState.PageCount(members, memberRows), 14f, SocialArt01.Muted, true, false, TextAnchor.MiddleCenter);
                if (SocialButton01(new Rect(foot.xMax - 44f, foot.y, 44f, 44f), ">", null, false, socialPage01 + 1 < SocialClientState.PageCount(members, memberRows), 16f, false, 30f, false, false)) socialPage01++;
            }
        }

        /// <summary>
        /// Shows the equipment of the profile in CoreSocial.Profile. While the profile is loading,
        /// or when inspection is not allowed, it shows a message instead.
        /// </summary>
        void DrawSocialEquipment01(Rect p, bool mobile)
        {
            SocialBack01(p, "EQUIPMENT");
            var p0 = CoreSocial.Profile;
            if (p0 == null || !p0.inspectAllowed)
            {
                SocialText01(new Rect(p.x + 24f, p.y + 75f, p.width - 48f, 44f), p0 == null ? "Loading player..." : "This player's equipment is private.", 17f, SocialArt01.Muted, false, false, TextAnchor.MiddleLeft);
                return;
            }
            // Rebuilds the cached item lists only when a different profile object arrives, not on
            // every frame.
            if (!ReferenceEquals(socialEquipmentProfile01, p0))
            {
                socialEquipmentProfile01 = p0;
                socialEquipment01.Clear();
                // Only items whose slot is a defined Slot value are unpacked. Any exception while
                // unpacking skips just that item, so socialEquipment01 can be shorter than
                // equipped.
                if (p0.equipped != null) foreach (var x in p0.equipped) { try { if (x != null && Enum.IsDefined(typeof(Slot), x.slot)) socialEquipment01.Add(CharSave.UnpackLook(x)); } catch { } }
                socialPreviewEquipment01 = p0.equipped == null ? null : new CharSave.SItem[p0.equipped.Length];
                // Each preview item is a deep copy made through a JSON round trip, so setting eq,
                // sh and gr here leaves the profile's own items unchanged. Null entries stay null
                // at the same index.
                if (socialPreviewEquipment01 != null) for (int i = 0; i < socialPreviewEquipment01.Length; i++) if (p0.equipped[i] != null) { socialPreviewEquipment01[i] = JsonUtility.FromJson<CharSave.SItem>(JsonUtility.ToJson(p0.equipped[i])); socialPreviewEquipment01[i].eq = true; socialPreviewEquipment01[i].sh = socialPreviewEquipment01[i].gr = false; }
                // Bumping the version changes the key passed to the hero stage, so a new profile
                // gets a new render request rather than a stale one.
                socialEquipmentVersion01++;
                socialItem01 = 0;
                socialDetailPage01 = 0;
            }
            Rect equipment = new Rect(p.x + 18f, p.y + 62f, p.width - 36f, p.height - 80f);
            float hw = Mathf.Min(260f, equipment.width * NpcPromptDotStep);
            // The stage component is added once to this GameObject and reused afterwards.
            if (!socialStage01) socialStage01 = gameObject.AddComponent<SocialHeroStage01>();
            if (p0.equipped != null && p0.equipped.Length > 0)
            {
                // The render size is asked for in pixels by scaling the GUI rect with ui. The
                // texture is drawn only once the stage returns one.
                Texture view = socialStage01.RequestEquipment(p0.accountId + ":" + p0.charId + ":" + socialEquipmentVersion01, (PlayerClass)p0.classId, p0.level, socialPreviewEquipment01, Mathf.RoundToInt(hw * ui), Mathf.RoundToInt(equipment.height * ui));
                if (view) GUI.DrawTexture(new Rect(equipment.x, equipment.y, hw, equipment.height), view, ScaleMode.ScaleToFit, true);
            }
            Rect side = new Rect(equipment.x + hw + UxSdSep, equipment.y, equipment.width - hw - UxSdSep, equipment.height);
            int count = socialEquipment01.Count;
            if (count == 0) { SocialText01(side, "No equipped items to display.", 16f, SocialArt01.Muted, false, false, TextAnchor.MiddleLeft); return; }
            // The clamp keeps the index valid if the item count changed since the last draw.
            socialItem01 = Mathf.Clamp(socialItem01, 0, count - 1);
            Item item = socialEquipment01[socialItem01];
            // Item navigation wraps around. With 3 items, going back from 0 gives (0 + 2) % 3 = 2.
            // Changing the item resets the detail page.
            if (SocialButton01(new Rect(side.x, side.y, 44f, 44f), "<", null, false, count > 1, 16f, false, 30f, false, false)) { socialItem01 = (socialItem01 + count - 1) % count; socialDetailPage01 = 0; }
            GUI.DrawTexture(new Rect(side.x + 50f, side.y, 44f, 44f), SocialEquipmentInventoryIcon04(item, item.slot, (PlayerClass)p0.classId), ScaleMode.ScaleToFit, true);
            SocialText01(new Rect(side.x + 102f, side.y, Mathf.Max(44f, side.width - 152f), 44f), Loc.T(item.slot.ToString()) + "  " + (socialItem01 + 1) + " / " + count, UxDeskReadPx, item.Color, true, false, TextAnchor.MiddleLeft);
            if (SocialButton01(new Rect(side.xMax - 44f, side.y, 44f, 44f), ">", null, false, count > 1, 16f, false, 30f, false, false)) { socialItem01 = (socialItem01 + 1) % count; socialDetailPage01 = 0; }
            SocialText01(new Rect(side.x, side.y + 50f, side.width, MobileTrackDivider), item.name, 18f, item.Color, false, false, TextAnchor.MiddleLeft);
            SocialItemLines01(item, side.width);
            var lines = socialItemLines01;
            // Detail lines are 22 px tall and start 78 px down the side column. The lines per page
            // leave room for the header and pager, with at least one line.
            int rows = Mathf.Max(1, Mathf.FloorToInt((side.height - 121f) / 22f));
            socialDetailPage01 = SocialClientState.Page(socialDetailPage01, lines.Count, rows);
            for (int i = 0; i < rows && socialDetailPage01 * rows + i < lines.Count; i++) SocialText01(new Rect(side.x, side.y + 78f + i * 22f, side.width, 22f), lines[socialDetailPage01 * rows + i], 13f, SocialArt01.Ivory, true, false, TextAnchor.MiddleLeft);
            if (lines.Count > rows)
            {
                if (SocialButton01(new Rect(side.x, side.yMax - 44f, 44f, 44f), "<", null, false, socialDetailPage01 > 0, 16f, false, 30f, false, false)) socialDetailPage01--;
                SocialText01(new Rect(side.x + 48f, side.yMax - 44f, side.width - 96f, 44f), Loc.T("Details") + " " + (socialDetailPage01 + 1) + " / " + SocialClientState.PageCount(lines.Count, rows), 13f, SocialArt01.Muted, true, false, TextAnchor.MiddleLeft);
                if (SocialButton01(new Rect(side.xMax - 44f, side.yMax - 44f, 44f, 44f), ">", null, false, socialDetailPage01 + 1 < SocialClientState.PageCount(lines.Count, rows), 16f, false, 30f, false, false)) socialDetailPage01++;
            }
        }

        /// <summary>
        /// Builds the wrapped tooltip lines for item into socialItemLines01. It skips the rebuild
        /// when the item reference, the language flag and the width (within half a pixel) match the
        /// last call.
        /// </summary>
        void SocialItemLines01(Item item, float width)
        {
            if (ReferenceEquals(socialItemData01, item) && socialItemLanguage01 == Loc.Pt && Mathf.Abs(socialItemWidth01 - width) < .5f) return;
            socialItemData01 = item;
            socialItemLanguage01 = Loc.Pt;
            socialItemWidth01 = width;
            socialItemLines01.Clear();
            var data = ItemTooltipData01.Build(item, null, false);
            // Lines are added in a fixed order: rarity and meta, the primary value, each stat row,
            // quality, power, then the relic's title, text and cooldown as three separate lines.
            SocialItemLine01(Loc.T(data.Rarity) + " · " + Loc.T(data.Meta), width);
            if (!string.IsNullOrEmpty(data.PrimaryValue)) SocialItemLine01(Loc.T(data.PrimaryLabel) + ": " + Loc.T(data.PrimaryValue), width);
            foreach (var row in data.Rows) SocialItemLine01(Loc.T(row.Text), width);
            if (!string.IsNullOrEmpty(data.QualityLabel)) SocialItemLine01(Loc.T(data.QualityLabel), width);
            if (!string.IsNullOrEmpty(data.PowerText)) SocialItemLine01(Loc.T(data.PowerName) + ": " + Loc.T(data.PowerText), width);
            if (!string.IsNullOrEmpty(data.RelicText))
            {
                SocialItemLine01(Loc.T(data.RelicTitle), width);
                SocialItemLine01(Loc.T(data.RelicText), width);
                SocialItemLine01(Loc.T(data.RelicCooldown), width);
            }
        }

        /// <summary>
        /// Greedy word wrap measured with the 13-point reading font. Word wrap is off so CalcSize
        /// gives single-line widths. Splitting on spaces and line breaks drops empty pieces, so
        /// explicit newlines become plain spaces, and null text adds nothing.
        /// </summary>
        void SocialItemLine01(string text, float width)
        {
            socialStyle01.font = socialReading01;
            socialStyle01.fontSize = 13;
            socialStyle01.wordWrap = false;
            string current = "";
            foreach (var raw in (text ?? "").Split(new char[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = current.Length == 0 ? raw : current + " " + raw;
                // The word joins the current line while the line still fits. Otherwise the current
                // line is flushed and the word starts a new one.
                if (socialStyle01.CalcSize(new GUIContent(candidate)).x <= width) current = candidate;
                else
                {
                    if (current.Length > 0) socialItemLines01.Add(current);
                    current = "";
                    if (socialStyle01.CalcSize(new GUIContent(raw)).x <= width) current = raw;
                    else for (string rest = raw; rest.Length > 0;)
                    {
                        int take = 1;
                        while (take < rest.Length && socialStyle01.CalcSize(new GUIContent(rest.Substring(0, take + 1))).x <= width) take++;
                        socialItemLines01.Add(rest.Substring(0, take));
                        rest = rest.Substring(take);
                    }
                }
            }
            if (current.Length > 0) socialItemLines01.Add(current);
        }
    }
}
