/*
 * Draws the social player card's detail pages in Unity's immediate-mode GUI and handles their
 * clicks in the same pass. The pages are a paged item-details view, the main action column, a
 * "more" grid with report reasons and two-click confirmations, and a bond page split into a pair
 * portrait panel and a tabbed journal. The methods share Hud state: socialView01 selects the page,
 * socialConfirm01 holds a pending confirmation, and socialDetailPage01 and socialBondTab02 hold
 * the current detail page and journal tab. Most click handlers change that state, call
 * SocialConsume01 and return or break at once, so a click acts on at most one control per pass.
 */
namespace Jalsafen
{
    using UnityEngine;
    using UnityEngine.Rendering;

    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Lays out the item card top-down: icon and name block, a divider, a paged text area, then
        /// an action bar pinned to the bottom of area. Returns true when a click changed state this
        /// pass (back to the summary, or a page step) and false otherwise.
        /// </summary>
        private bool UxCardItemDetails(Rect area, SocialProfile person, Item item)
        {
            UxSocM geometry = this.uxSocM;
            ItemTooltipData01 data = this.UxCardFacts(item);
            // The card, icon and back-button rects are stored in fields so their positions from
            // this pass can be read outside this method.
            this.socialEquipmentCard04 = area;
            // Slot size depends on the layout: 72 on desktop, 44 when compact, 52 otherwise. The
            // icon is square, and the text block and divider are positioned from it.
            float slot = geometry.Desk ? 72f : geometry.Compact ? 44f : 52f;
            Rect selectedIcon = UxDraw.Snap(new Rect(area.x, area.y, slot, slot));
            Color tone = item.Color;
            tone.a = 1f;
            UxInventoryParts.SlotFrame(selectedIcon, tone, false, false, false);
            // The icon is inset inside its frame by slot * NpcPromptOutTime, rounded to whole
            // pixels.
            this.UxCardItemIcon(person, item, item.slot, UxCardInset(selectedIcon, Mathf.Round(slot * NpcPromptOutTime)));
            this.socialEquipmentSelectedIcon04 = selectedIcon;
            float textX = selectedIcon.xMax + 10f;
            float textW = area.xMax - textX;
            int nameSize = geometry.Desk ? 20 : geometry.Lead + 1;
            int metaSize = geometry.Desk ? 15 : geometry.Small;
            // Name and meta lines are stacked and centered on the icon's vertical center. On
            // desktop nameSize is 20 and metaSize 15, so block = 20 + 6 + 15 + 4 = 45, and the
            // name row starts 22.5 above the icon center.
            float block = nameSize + 6 + metaSize + 4;
            float by = selectedIcon.center.y - block / 2f;
            UxFont.Text(new Rect(textX, by, textW, nameSize + 6), item.name, nameSize, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
            UxFont.Text(new Rect(textX, by + nameSize + 6f, textW, metaSize + 4f), Loc.Raw(Loc.T(item.rarity.ToString()) + " · " + Loc.T("Lv. ") + item.ilvl.ToString()), metaSize, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
            float rule = selectedIcon.yMax + (geometry.Compact ? 5f : 8f);
            UxDraw.HLine(area.x, area.xMax, rule, UxTokens.Steel);
            float actionH = geometry.Desk ? 44f : geometry.Compact ? 34f : 36f;
            Rect actions = UxDraw.Snap(new Rect(area.x, area.yMax - actionH, area.width, actionH));
            // The detail area runs from just below the divider to just above the action bar, so
            // its height is whatever the card leaves between them.
            Rect detail = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(area.x, rule + (geometry.Compact ? 5f : 8f), area.xMax, actions.y - (geometry.Compact ? 4f : 8f)));
            int textSize = geometry.Desk ? 15 : geometry.Small;
            float line = textSize + (geometry.Desk ? 7f : 4f);
            // The wrapped lines must be built before they are counted; this call rebuilds them
            // only when its cache key changes.
            this.UxCardBuildDetailLines(item, data, detail.width, textSize);
            int rowCount = this.uxCardDetailLines.Count;
            // On desktop the text size is 15 and the line height 22, so a detail area 150 tall
            // holds floor(150 / 22) = 6 rows. Mathf.Max keeps at least one row when the area is
            // shorter than a line.
            int rowsPerPage = Mathf.Max(1, Mathf.FloorToInt(detail.height / line));
            // The stored page goes through SocialClientState.Page with the current row count and
            // page size, and the result replaces it before any row is indexed.
            this.socialDetailPage01 = SocialClientState.Page(this.socialDetailPage01, rowCount, rowsPerPage);
            // Rows come from offset page * rowsPerPage. With 6 rows per page and 14 lines, page 2
            // draws only indices 12 and 13 because the second bound stops at rowCount.
            for (int i = 0; i < rowsPerPage && this.socialDetailPage01 * rowsPerPage + i < rowCount; i++)
            {
                // Only the very first line of the list, the rarity and meta header, is muted; the
                // first row of later pages uses the normal color.
                UxFont.Text(new Rect(detail.x, detail.y + i * line, detail.width, line), Loc.Raw(this.uxCardDetailLines[this.socialDetailPage01 * rowsPerPage + i]), textSize, i == 0 && this.socialDetailPage01 == 0 ? UxTokens.Muted : UxTokens.Ivory, TextAnchor.MiddleLeft, false, 13);
            }

            // The back button takes 42% of the action bar, capped at 200 on desktop and 140
            // elsewhere; a 400-wide bar on desktop gives min(168, 200) = 168.
            float backW = Mathf.Round(Mathf.Min(actions.width * 0.42f, geometry.Desk ? 200f : 140f));
            Rect back = UxDraw.Snap(new Rect(actions.x, actions.y, backW, actions.height));
            this.socialEquipmentDetails04 = back;
            // Returning to the summary clears socialEquipmentDetails02 and consumes the event, and
            // the pager is skipped for this pass.
            if (this.UxSocButton(back, "Summary", UxDraw.Kind.Secondary, true))
            {
                this.socialEquipmentDetails02 = false;
                this.SocialConsume01();
                return true;
            }

            int pages = SocialClientState.PageCount(rowCount, rowsPerPage);
            // The pager is drawn only when the rows need more than one page. It fills the space
            // right of the back button minus the UxSdSep gap, capped at 200 on desktop and 150
            // elsewhere.
            if (pages > 1)
            {
                float pagerW = Mathf.Min(actions.width - backW - UxSdSep, geometry.Desk ? 200f : 150f);
                // The two flags enable the previous and next controls only when a step in that
                // direction stays inside the page range.
                int step = this.UxSocPager(UxDraw.Snap(new Rect(actions.xMax - pagerW, actions.y, pagerW, actions.height)), this.socialDetailPage01, pages, this.socialDetailPage01 > 0, this.socialDetailPage01 + 1 < pages);
                if (step != 0)
                {
                    // The step is clamped so page + step never leaves 0..pages-1.
                    this.socialDetailPage01 = Mathf.Clamp(this.socialDetailPage01 + step, 0, pages - 1);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills uxCardDetailLines with wrapped text for the item. The list is rebuilt only when
        /// the item reference, Loc.Pt, the floored width or the text size differs from the cached
        /// key; otherwise the existing lines are kept.
        /// </summary>
        private void UxCardBuildDetailLines(Item item, ItemTooltipData01 data, float width, int size)
        {
            // Flooring the width keeps fractional layout changes within the same pixel from
            // invalidating the cache.
            int roundedWidth = Mathf.FloorToInt(width);
            if (ReferenceEquals(this.uxCardDetailItem, item) && this.uxCardDetailPt == Loc.Pt && this.uxCardDetailWidth == roundedWidth && this.uxCardDetailSize == size)
            {
                return;
            }

            // The key is stored before the list is cleared and refilled, so the next call with the
            // same inputs returns early.
            this.uxCardDetailItem = item;
            this.uxCardDetailPt = Loc.Pt;
            this.uxCardDetailWidth = roundedWidth;
            this.uxCardDetailSize = size;
            this.uxCardDetailLines.Clear();
            // Order sets the page layout: the header line first, then the primary value, the stat
            // rows, quality, power, and finally the relic block.
            this.UxCardDetailLine(Loc.T(data.Rarity) + " · " + Loc.T(data.Meta), roundedWidth, size);
            if (!string.IsNullOrEmpty(data.PrimaryValue)) this.UxCardDetailLine(Loc.T(data.PrimaryLabel) + ": " + Loc.T(data.PrimaryValue), roundedWidth, size);
            foreach (ItemTooltipData01.Row row in data.Rows) this.UxCardDetailLine(Loc.T(row.Text), roundedWidth, size);
            if (!string.IsNullOrEmpty(data.QualityLabel)) this.UxCardDetailLine(Loc.T(data.QualityLabel), roundedWidth, size);
            if (!string.IsNullOrEmpty(data.PowerText)) this.UxCardDetailLine(Loc.T(data.PowerName) + ": " + Loc.T(data.PowerText), roundedWidth, size);
            // The relic title, text and cooldown are added together only when RelicText has
            // content. An empty title or cooldown adds nothing because UxCardDetailLine skips
            // empty strings.
            if (!string.IsNullOrEmpty(data.RelicText))
            {
                this.UxCardDetailLine(Loc.T(data.RelicTitle), roundedWidth, size);
                this.UxCardDetailLine(Loc.T(data.RelicText), roundedWidth, size);
                this.UxCardDetailLine(Loc.T(data.RelicCooldown), roundedWidth, size);
            }
        }

        /// <summary>
        /// Skips null or empty text; otherwise splits it with UxSocialParts.Wrap for the given
        /// width and size and appends each resulting segment as its own row.
        /// </summary>
        private void UxCardDetailLine(string rendered, int width, int size)
        {
            if (string.IsNullOrEmpty(rendered)) return;
            foreach (string segment in UxSocialParts.Wrap(rendered, width, size, false, 12)) this.uxCardDetailLines.Add(segment);
        }

        /// <summary>
        /// Draws five stacked buttons (group invite, friendship, bond, mute, report) for the shown
        /// person and runs at most one action per pass. Labels, enabled state and tint come from
        /// the person's id looked up in CoreSocial.State lists.
        /// </summary>
        private void UxCardActions(Rect r, SocialProfile person)
        {
            UxSocM u = this.uxSocM;
            UxDraw.Panel(r, u.Bracket);
            float pad = u.Pad;
            float padV = u.Compact ? 4f : u.Pad;
            Rect b = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(r.x + pad, r.y + padV, r.xMax - pad, r.yMax - padV));
            // Any action needs a loaded profile, a person with a positive account id, and a social
            // service that is ready, available and not busy.
            bool act = CoreSocial.Profile != null && person != null && person.accountId > 0 && !CoreSocial.Busy && CoreSocial.Ready && CoreSocial.Available;
            // The invite, friend, mute and report rows also need the person to be someone other
            // than the local actor; the bond row needs only act.
            bool other = act && person.accountId != CoreSocial.Actor;
            // With no person the id becomes 0, and every membership flag below is false.
            int id = person != null ? person.accountId : 0;
            bool friend = person != null && SocialClientState.Contains(CoreSocial.State?.friendIds, id);
            bool incoming = person != null && SocialClientState.Contains(CoreSocial.State?.incomingIds, id);
            bool outgoing = person != null && SocialClientState.Contains(CoreSocial.State?.outgoingIds, id);
            bool member = person != null && this.SocialRelation01(CoreSocial.State?.members, id);
            bool blocked = person != null && SocialClientState.Contains(CoreSocial.State?.blockedIds, id);
            bool muted = person != null && SocialClientState.Contains(CoreSocial.State?.mutedIds, id);
            // A party with 4 or more members counts as full, which disables the invite row.
            bool partyFull = CoreSocial.HasParty && (CoreSocial.State.members?.Length ?? 0) >= 4;
            // The labels are written into a fixed five-slot array each pass, so row index i always
            // matches uxCardActionLabels[i] and kindByRow[i].
            this.uxCardActionLabels[0] = member ? "IN YOUR GROUP" : partyFull ? "GROUP FULL" : "Invite to group";
            this.uxCardActionLabels[1] = friend ? "Friends" : incoming ? "Accept friendship" : outgoing ? "Request sent" : "Add friend";
            this.uxCardActionLabels[2] = "Adventure bond";
            this.uxCardActionLabels[3] = muted ? "Unmute player" : "Mute player";
            this.uxCardActionLabels[4] = "Report player";
            UxDraw.Kind[] kindByRow = new UxDraw.Kind[] { UxDraw.Kind.Primary, UxDraw.Kind.Secondary, UxDraw.Kind.Secondary, UxDraw.Kind.Secondary, UxDraw.Kind.Danger };
            float buttonH = u.BtnH;
            const int rows = 5;
            // Rows are spread across the panel with their spacing clamped between 44 and 64 (72 on
            // desktop). Not on desktop, with b.height 300 and a button height of 40: (300 - 40) /
            // 4 = 65, clamped to 64, so blockH = 64 * 4 + 40 = 296 and the block starts 2 below
            // b.y.
            float rowH = Mathf.Clamp((b.height - buttonH) / (rows - 1), 44f, u.Desk ? 72f : 64f);
            float blockH = rowH * (rows - 1) + buttonH;
            float top = b.y + Mathf.Max(0f, (b.height - blockH) / 2f);
            // One text size is computed over all five labels and passed to every button, so the
            // rows share the same label size.
            float actionPx = UxSocialParts.CommonDisplayPx(this.uxCardActionLabels, b.width - 16f, u.LabelPx);
            for (int i = 0; i < rows; i++)
            {
                Rect rowRect = UxDraw.Snap(new Rect(b.x, top + i * rowH, b.width, buttonH));
                Rect rowHit = UxMetrics.Hit(rowRect);
                bool rowEnabled;
                Color? rowTone = null;
                switch (i)
                {
                    case 0:
                        // Invite is disabled for current members, a full party, or a blocked
                        // player; a current member's row is tinted violet.
                        rowEnabled = other && !member && !partyFull && !blocked;
                        if (member) rowTone = UxTokens.Violet300;
                        break;
                    case 1:
                        // Friendship is disabled once already friends or once a request is
                        // pending, with a violet or gold tint. An incoming request leaves the row
                        // enabled so it can be accepted.
                        rowEnabled = other && !friend && !outgoing && !blocked;
                        if (friend) rowTone = UxTokens.Violet300;
                        else if (outgoing) rowTone = UxTokens.Gold;
                        break;
                    case 2:
                        rowEnabled = act;
                        break;
                    default:
                        rowEnabled = other;
                        break;
                }

                UxSocialParts.Button(rowRect, this.uxCardActionLabels[i], kindByRow[i], UxSocState(rowHit, rowEnabled), actionPx, rowTone);
                // The method returns after the first handled click, so a single pass never runs
                // two actions.
                if (rowEnabled && UxSocClick(rowHit))
                {
                    switch (i)
                    {
                        case 0:
                            CoreSocial.Invite(id);
                            break;
                        case 1:
                            // The same row accepts an incoming request or sends a new one,
                            // depending on the incoming flag read above.
                            CoreSocial.Act(incoming ? "friend_accept" : "friend_request", id);
                            break;
                        case 2:
                            // The bond and report rows switch socialView01 to another page instead
                            // of calling the service.
                            this.socialView01 = Hud.SocialView01.Bond;
                            this.SocialConsume01();
                            break;
                        case 3:
                            SocialProfile muteTarget = CoreSocial.Profile;
                            if (muteTarget != null)
                            {
                                // The mute toggle acts on CoreSocial.Profile's account id and
                                // clears any pending confirmation in socialConfirm01.
                                CoreSocial.Act(muted ? "unmute" : "mute", muteTarget.accountId);
                                this.socialConfirm01 = null;
                            }

                            break;
                        default:
                            this.socialView01 = Hud.SocialView01.Report;
                            this.SocialConsume01();
                            break;
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Draws the secondary action grid for CoreSocial.Profile, or the report-reason picker when
        /// socialView01 is Report. Both use a two-column grid centered in the panel. Every control
        /// is disabled while CoreSocial.Busy is set.
        /// </summary>
        private void UxCardMore(Rect r)
        {
            UxSocM u = this.uxSocM;
            UxDraw.Panel(r, u.Bracket);
            Rect b = this.UxSocInner(r);
            SocialProfile more = CoreSocial.Profile;
            if (more == null)
            {
                // Without a profile, an empty state is shown: a loading message while the profile
                // loads, otherwise the plain "Player" text.
                this.UxSocEmpty(b, "friends", CoreSocial.ProfileLoading ? "Loading player..." : "Player");
                return;
            }

            bool enabled = !CoreSocial.Busy;
            float gap = u.Desk ? 16f : u.Compact ? 8f : 12f;
            float buttonH = u.BtnH;
            float rowH = Mathf.Max(44f, buttonH + (u.Desk ? 16f : u.Compact ? 8f : 12f));
            // Each cell is half the inner width minus the gap, capped at 340 on desktop and 260
            // elsewhere, and the two-cell grid is centered on the panel.
            float cellW = Mathf.Min((b.width - gap) / 2f, u.Desk ? 340f : 260f);
            float gridW = cellW * 2f + gap;
            float gridX = b.center.x - gridW / 2f;
            if (this.socialView01 == Hud.SocialView01.Report)
            {
                float titleSize = u.Lead + 8;
                // The report block is the title, its spacing, one row step and one button height,
                // because the second row of the 2x2 grid starts one rowH below the first.
                float blockH = titleSize + (u.Compact ? 8f : 14f) + rowH + buttonH;
                float y = b.y + Mathf.Max(0f, (b.height - blockH) / 2f);
                UxFont.Text(new Rect(b.x, y, b.width, titleSize), "Why are you reporting this player?", u.Lead, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);
                y += titleSize + (u.Compact ? 8f : 14f);
                float reasonPx = UxSocialParts.CommonDisplayPx(UxCardReasonLabels, cellW - 16f, u.LabelPx);
                for (int i = 0; i < 4; i++)
                {
                    // Cell i goes to column i % 2 and row i / 2, so reason 3 sits in the right
                    // column of the second row.
                    Rect reasonRect = UxDraw.Snap(new Rect(gridX + (i % 2) * (cellW + gap), y + (i / 2) * rowH, cellW, buttonH));
                    Rect reasonHit = UxMetrics.Hit(reasonRect);
                    UxSocialParts.Button(reasonRect, UxCardReasonLabels[i], UxDraw.Kind.Secondary, UxSocState(reasonHit, enabled), reasonPx);
                    if (enabled && UxSocClick(reasonHit))
                    {
                        // A chosen reason is sent with the report action, the view returns to
                        // Player, and the event is consumed.
                        CoreSocial.Act("report", more.accountId, null, null, UxCardReasons[i]);
                        this.socialView01 = Hud.SocialView01.Player;
                        this.SocialConsume01();
                        return;
                    }
                }

                return;
            }

            bool blocked = SocialClientState.Contains(CoreSocial.State?.blockedIds, more.accountId);
            bool muted = SocialClientState.Contains(CoreSocial.State?.mutedIds, more.accountId);
            bool friend = SocialClientState.Contains(CoreSocial.State?.friendIds, more.accountId);
            bool sent = SocialClientState.Contains(CoreSocial.State?.outgoingIds, more.accountId);
            // uxCardMoreOps and uxCardMoreLabels are parallel lists rebuilt each pass, and index i
            // in one always describes index i in the other.
            this.uxCardMoreOps.Clear();
            this.uxCardMoreLabels.Clear();
            this.uxCardMoreOps.Add(blocked ? "unblock" : "block");
            this.uxCardMoreLabels.Add(blocked ? "Unblock player" : "Block player");
            this.uxCardMoreOps.Add(muted ? "unmute" : "mute");
            this.uxCardMoreLabels.Add(muted ? "Unmute player" : "Mute player");
            // The third cell removes a friend or cancels a sent request through the same
            // "friend_remove" op. Otherwise it becomes "requests", which opens the social hub
            // instead of calling the service.
            this.uxCardMoreOps.Add(friend || sent ? "friend_remove" : "requests");
            this.uxCardMoreLabels.Add(friend ? "Remove friend" : sent ? "Cancel request" : "View requests");
            this.uxCardMoreOps.Add("report");
            this.uxCardMoreLabels.Add("Report player");
            // Leader transfer and kick are added only when the local actor leads the party and the
            // target is a different member. That makes the list exactly 4 or 6 entries.
            if (CoreSocial.HasParty && CoreSocial.State.party.leaderAccountId == CoreSocial.Actor && more.accountId != CoreSocial.Actor && this.SocialRelation01(CoreSocial.State.members, more.accountId))
            {
                this.uxCardMoreOps.Add("make_leader");
                this.uxCardMoreLabels.Add("Make leader");
                this.uxCardMoreOps.Add("party_kick");
                this.uxCardMoreLabels.Add("Remove from group");
            }

            // The op that is awaiting confirmation shows "Confirm" as its label for this pass.
            for (int i = 0; i < this.uxCardMoreOps.Count; i++)
            {
                if (this.socialConfirm01 == this.uxCardMoreOps[i]) this.uxCardMoreLabels[i] = "Confirm";
            }

            int count = this.uxCardMoreOps.Count;
            // Two cells per row: 4 ops give 2 rows and 6 ops give 3. The block height counts row
            // steps between rows plus one button height.
            int rows = (count + 1) / 2;
            float blockMore = (rows - 1) * rowH + buttonH;
            float topY = b.y + Mathf.Max(0f, (b.height - blockMore) / 2f);
            // The labels are copied into a fixed array sized to the op count, so the shared text
            // size is computed from exactly the labels on screen.
            string[] grid = count == 6 ? this.uxCardMore6 : this.uxCardMore4;
            for (int j = 0; j < grid.Length; j++) grid[j] = this.uxCardMoreLabels[j];
            float morePx = UxSocialParts.CommonDisplayPx(grid, cellW - 16f, u.LabelPx);
            for (int i = 0; i < count; i++)
            {
                Rect rowRect = UxDraw.Snap(new Rect(gridX + (i % 2) * (cellW + gap), topY + (i / 2) * rowH, cellW, buttonH));
                Rect rowHit = UxMetrics.Hit(rowRect);
                string op = this.uxCardMoreOps[i];
                // A pending confirm and report are drawn as danger.
                UxDraw.Kind kind = this.socialConfirm01 == op || op == "report" ? UxDraw.Kind.Danger : UxDraw.Kind.Secondary;
                UxSocialParts.Button(rowRect, this.uxCardMoreLabels[i], kind, UxSocState(rowHit, enabled), morePx);
                // Disabled cells and cells that were not clicked are skipped; every handled branch
                // below breaks, so at most one op runs per pass.
                if (!enabled || !UxSocClick(rowHit)) continue;
                if (op == "requests")
                {
                    this.OpenSocialHub();
                    // The hub is opened first and then socialTab01 is set to 1 for the requests
                    // view.
                    this.socialTab01 = 1;
                    break;
                }

                if (op == "report")
                {
                    this.socialView01 = Hud.SocialView01.Report;
                    this.SocialConsume01();
                    break;
                }

                if (op == "make_leader")
                {
                    this.SocialRoute02(3);
                    // Leadership moves in two steps: the party-member view is opened with the
                    // current loot mode and revision, and the transfer is confirmed only if that
                    // open call returned true.
                    if (this.OpenSocialPartyMember03(more.accountId, CoreSocial.State.party.lootMode, CoreSocial.State.party.lootPolicyRevision)) this.ConfirmSocialPartyTransfer03();
                    break;
                }

                if (op == "party_kick")
                {
                    CoreSocial.Act("party_kick", more.accountId);
                    break;
                }

                // Blocking, and removing an existing friend, take two clicks. The first click only
                // records the op in socialConfirm01; a second click on the same op falls through
                // to the service call. Cancelling a request that is not yet a friendship acts at
                // once.
                if ((op == "block" || (op == "friend_remove" && friend)) && this.socialConfirm01 != op)
                {
                    this.socialConfirm01 = op;
                    break;
                }

                // All remaining ops go straight to the service, and any pending confirmation is
                // cleared.
                CoreSocial.Act(op, more.accountId);
                this.socialConfirm01 = null;
                break;
            }
        }

        /// <summary>
        /// Shows the bond page only when the loaded profile is the account selected in
        /// socialAccount01 and a directed bond exists. Otherwise it shows an empty panel with the
        /// loading or status text. The body is split into a fixed-width pair column and a journal
        /// that fills the rest.
        /// </summary>
        private void UxCardBondPage(Rect body)
        {
            UxSocM u = this.uxSocM;
            SocialProfile person = CoreSocial.Profile;
            SocialBond bond = SocialClientState.DirectedBond(person);
            if (person == null || this.socialAccount01 <= 0 || person.accountId != this.socialAccount01 || bond == null)
            {
                UxDraw.Panel(body, u.Bracket);
                // The message shows "Loading player..." while the profile loads. Otherwise it
                // shows the service status, or a generic loading text when the status is empty.
                this.UxSocEmpty(this.UxSocInner(body), "bond", CoreSocial.ProfileLoading ? "Loading player..." : string.IsNullOrEmpty(CoreSocial.Status) ? "Loading social features..." : CoreSocial.Status);
                return;
            }

            this.SocialBondTarget02();
            float pairGap = u.Desk ? 16f : u.Gap;
            // On desktop the pair column is 388 wide. Elsewhere it is 30% of the body width,
            // clamped between UxDhudWing and 280 and rounded.
            float pairW = u.Desk ? 388f : Mathf.Round(Mathf.Clamp(body.width * 0.3f, UxDhudWing, 280f));
            Rect pair = UxDraw.Snap(new Rect(body.x, body.y, pairW, body.height));
            Rect journal = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(pair.xMax + pairGap, body.y, body.xMax, body.yMax));
            this.UxCardBondPair(pair, person, bond);
            this.UxCardBondJournal(journal, person, bond);
        }

        /// <summary>
        /// Fills the pair panel bottom-up: the tier label at the bottom, the two names above it,
        /// and the remaining room for portraits, a pedestal and the bond glyph. The tier is clamped
        /// to 0..4 before use.
        /// </summary>
        private void UxCardBondPair(Rect r, SocialProfile person, SocialBond bond)
        {
            UxSocM u = this.uxSocM;
            UxDraw.Panel(r, u.Bracket);
            Rect inner = this.UxSocInner(r);
            int tier = Mathf.Clamp(bond.tier, 0, 4);
            SocialProfile self = CoreSocial.State?.self;
            // The local portrait is drawn only when the state's self entry belongs to the current
            // actor; otherwise its caption falls back to "You".
            bool useSelf = self != null && self.accountId == CoreSocial.Actor;
            float tierScale = u.Desk ? 2.5f : u.Compact ? 1.5f : 2f;
            float tagH = UxFont.DisplayHeight(tierScale) + UxFont.DisplayAccent(tierScale) * 2f + 4f;
            float nameH = u.Small + 8;
            // The tag height comes from the display font at the layout's scale, and each rect
            // above is placed relative to the one below it.
            Rect tag = UxDraw.Snap(new Rect(inner.x, inner.yMax - tagH, inner.width, tagH));
            Rect names = UxDraw.Snap(new Rect(inner.x, tag.y - 4f - nameH, inner.width, nameH));
            Rect room = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(inner.x, inner.y, inner.xMax, names.y - 6f));
            // Portraits and the glyph are skipped entirely when less than 24 pixels of room remain
            // above the names.
            if (room.height >= 24f)
            {
                // The pedestal size is the smaller of 46% of the room's width and 55% of its
                // height, and it is centered near the bottom of the room.
                float portrait = Mathf.Min(room.width * 0.46f, room.height * 0.55f);
                Vector2 center = new Vector2(room.center.x, room.yMax - Mathf.Max(6f, portrait * 0.26f));
                UxSocialParts.Pedestal(center, portrait, UxMotion.Reduced || this.PauseReducedMotion);
                float caption = center.y + Mathf.Max(3f, portrait * 0.08f) - room.y;
                // The two faces are centered at one quarter and three quarters of the room: for a
                // room 200 wide, width is 100, so the centers sit 50 to the left and right of the
                // room's center.
                float width = room.width / 2f;
                float size = Mathf.Min(width * 1.1f, caption * 0.8f);
                Rect selfFace = UxDraw.Snap(new Rect(room.center.x - width * 0.5f - size / 2f, room.y, size, caption));
                Rect personFace = UxDraw.Snap(new Rect(room.center.x + width * 0.5f - size / 2f, room.y, size, caption));
                if (useSelf) this.UxSocPortrait(self, SocialDisplayName01(self), selfFace, false);
                this.UxSocPortrait(person, SocialDisplayName01(person), personFace, false);
                float heroicPx = UxSocialParts.FitTexel("bond", new Vector2(room.width * 0.2f, room.height * 0.2f), u.Desk ? 4 : 3);
                Color weight = GUI.color;
                // At tier 0 the bond glyph is drawn at 45% of the current alpha; GUI.color is
                // saved before and restored after, so later drawing is unaffected.
                if (tier == 0) GUI.color = new Color(weight.r, weight.g, weight.b, weight.a * 0.45f);
                UxSocialParts.PixelsCentered(new Vector2(room.center.x, room.y + room.height * 0.38f), "bond", heroicPx);
                GUI.color = weight;
            }

            float captionW = names.width / 2f - 4f;
            UxFont.Text(new Rect(names.x, names.y, captionW, nameH), useSelf ? Loc.Raw(SocialDisplayName01(self)) : "You", u.Small, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);
            UxFont.Text(new Rect(names.center.x + 4f, names.y, captionW, nameH), Loc.Raw(SocialDisplayName01(person)), u.Small, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);
            UxSocialParts.Label(tag, SocialTierName01(tier), tierScale, UxTokens.Violet300, TextAnchor.MiddleCenter, true);
        }

        /// <summary>
        /// Draws the journal panel: a three-way tab strip at the top, the selected tab's body in
        /// the middle, and a footer row along the bottom.
        /// </summary>
        private void UxCardBondJournal(Rect r, SocialProfile person, SocialBond bond)
        {
            UxSocM u = this.uxSocM;
            UxDraw.Panel(r, u.Bracket);
            Rect inner = this.UxSocInner(r);
            Rect seg = UxDraw.Snap(new Rect(inner.x, inner.y, inner.width, u.SegH));
            // The stored tab is clamped to 0..2 for display. A new pick is saved, the event is
            // consumed, and the method returns without drawing the body in the same pass.
            int picked = this.UxSocTabs(seg, UxCardBondTabs, Mathf.Clamp(this.socialBondTab02, 0, 2), -1);
            if (picked >= 0)
            {
                this.socialBondTab02 = picked;
                this.SocialConsume01();
                return;
            }

            Rect monument = UxDraw.Snap(new Rect(inner.x, inner.yMax - u.BtnH, inner.width, u.BtnH));
            Rect body = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(inner.x, seg.yMax + u.Gap, inner.xMax, monument.y - u.Gap));
            // Tab 1 shows benefits and tab 2 milestones; any other value, including out-of-range
            // ones, shows progress.
            if (this.socialBondTab02 == 1)
            {
                this.UxCardBondBenefits(body, bond);
            }
            else if (this.socialBondTab02 == 2)
            {
                this.UxCardBondMilestones(body, person);
            }
            else
            {
                this.UxCardBondProgress(body, bond);
            }

            // The divider is drawn halfway through the gap above the footer.
            UxDraw.HLine(inner.x, inner.xMax, monument.y - u.Gap / 2f, UxTokens.Steel);
            this.UxCardBondFooter(monument, person);
        }

        /// <summary>
        /// Draws four stat tiles in a 2x2 grid, an optional potential-bonus note, and a tier path
        /// at the bottom. The path shows how far the bond has moved from tier 1 toward tier 4.
        /// </summary>
        private void UxCardBondProgress(Rect r, SocialBond bond)
        {
            UxSocM u = this.uxSocM;
            int tier = Mathf.Clamp(bond.tier, 0, 4);
            float gap = u.Desk ? 12f : u.Compact ? 6f : 8f;
            // Compact layouts and bodies narrower than 440 switch the path to the short Roman
            // labels.
            bool vertical = u.Compact || r.width < 440f;
            float heroicSize = u.Desk ? 22f : u.Compact ? 14f : 18f;
            int labelSize = u.Desk ? 15 : u.Small;
            float pathTop = heroicSize + 4f + labelSize + 6f;
            float noteH = u.Small + 6;
            float tileMin = u.Desk ? 64f : 40f;
            // The note is shown only if tiles would still be at least tileMin tall with it. On
            // desktop, with u.Small at 12, r.height 300 gives pathTop 47 and noteH 18, so (300 -
            // 47 - 36 - 18) / 2 = 99.5 ≥ 64: the note fits and tileH becomes min(96, 99.5) = 96.
            bool noteFits = ((r.height - pathTop - gap * 3f - noteH) / 2f) >= tileMin;
            float tileH = Mathf.Min(u.Desk ? 96f : 72f, (r.height - pathTop - gap * (noteFits ? 3 : 2) - (noteFits ? noteH : 0f)) / 2f);
            float tileW = (r.width - gap) / 2f;
            // The amount and target arrays are index-aligned with each other and with
            // UxCardBondStats: encounters, days, regions, types.
            int[] amounts = new int[] { bond.encounters, bond.days, bond.regions, bond.types };
            int[] targets = new int[] { bond.nextEncounters, bond.nextDays, bond.nextRegions, bond.nextTypes };
            int valueSize = u.Desk ? 22 : u.Lead + 2;
            for (int i = 0; i < 4; i++)
            {
                UxSocialCardsParts.StatTile(UxDraw.Snap(new Rect(r.x + (i % 2) * (tileW + gap), r.y + (i / 2) * (tileH + gap), tileW, tileH)), UxCardBondStats[i], SocialBondAmount02(amounts[i], targets[i]), u.Small, valueSize, false);
            }

            // footer marks the first free y below the tiles, and moves further down if the note is
            // drawn.
            float footer = r.y + tileH * 2f + gap * 2f;
            if (noteFits)
            {
                // The tier's XP and gear values are divided by TouchJoystick26 to give the whole
                // numbers shown with a percent sign; integer division drops any remainder.
                int xp = SocialBonusPolicy.XpBpsForTier(tier) / TouchJoystick26;
                int gear = SocialBonusPolicy.GearBpsForTier(tier) / TouchJoystick26;
                string note = Loc.T("Potential") + ": +" + xp.ToString() + "% XP · +" + gear.ToString() + "% " + Loc.T("Normal gear");
                UxFont.Text(new Rect(r.x, footer, r.width, noteH), Loc.Raw(note), u.Small, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
                footer += noteH + gap;
            }

            // Progress within a tier is the weakest of the four stat fractions, because the
            // smallest fraction among the four limits advancement; tier 4 counts as complete.
            float progress = tier == 4 ? 1f : Mathf.Min(new float[] { SocialBondFraction02(bond.encounters, bond.nextEncounters), SocialBondFraction02(bond.days, bond.nextDays), SocialBondFraction02(bond.regions, bond.nextRegions), SocialBondFraction02(bond.types, bond.nextTypes) });
            // The path spans tiers 1 to 4 in three steps: tier 2 at 0.5 progress maps to (1 + 0.5)
            // / 3 = 0.5, and tier 0 stays at the start.
            float progressIndex = tier == 0 ? 0f : Mathf.Clamp01(((tier - 1) + progress) / 3f);
            for (int i = 0; i < 4; i++) this.uxCardTierLabels[i] = vertical ? this.uxCardRoman[i] : SocialTierName01(i + 1);
            // The path is bottom-aligned, but never starts above footer, so it does not overlap
            // the tiles or the note.
            UxSocialCardsParts.TierPath(UxDraw.Snap(new Rect(r.x, Mathf.Max(footer, r.yMax - pathTop), r.width, pathTop)), this.uxCardTierLabels, tier, progressIndex, labelSize, heroicSize);
        }

        /// <summary>
        /// Draws two inset rows, one for the XP bonus and one for the gear bonus, each with a
        /// glyph, label, right-aligned percentage and wrapped note. Both percentages come from the
        /// clamped tier.
        /// </summary>
        private void UxCardBondBenefits(Rect r, SocialBond bond)
        {
            UxSocM u = this.uxSocM;
            int tier = Mathf.Clamp(bond.tier, 0, 4);
            float gap = u.Desk ? 12f : u.Compact ? 6f : 8f;
            // Each row takes half the height minus one gap, capped at 160 on desktop and 110
            // elsewhere.
            float rowH = Mathf.Min(u.Desk ? 160f : 110f, (r.height - gap) / 2f);
            string[] labels = new string[] { "Combat XP potential", "Normal gear chance" };
            string[] notes = new string[] { "Mutual friends, same group and recent contribution by both.", "Gear bonus affects normal equipment quantity rolls, not rarity, gold or chests." };
            // These use the same tier-to-percentage conversion as the progress note, so the two
            // pages show matching numbers.
            int[] percentages = new int[] { SocialBonusPolicy.XpBpsForTier(tier) / TouchJoystick26, SocialBonusPolicy.GearBpsForTier(tier) / TouchJoystick26 };
            for (int i = 0; i < 2; i++)
            {
                Rect row = UxDraw.Snap(new Rect(r.x, r.y + i * (rowH + gap), r.width, rowH));
                UxSocialParts.InsetBox(row, false);
                float inset = u.Desk ? 14f : u.Compact ? 8f : 10f;
                float verticalInset = u.Compact ? 3f : inset * 0.6f;
                Rect content = UnityEngine.Rect.MinMaxRect(row.x + inset, row.y + verticalInset, row.xMax - inset, row.yMax - verticalInset);
                string glyph = i == 0 ? "bond" : "armor";
                int defaultEmblem = u.Desk ? 3 : 2;
                // The glyph is fitted into a box at most 40 square and no taller than the content.
                float texel = UxSocialParts.FitTexel(glyph, new Vector2(40f, Mathf.Min(40f, content.height)), defaultEmblem);
                Vector2 pixelSize = UxSocialParts.PixelsSize(glyph, texel);
                UxSocialParts.Pixels(content.x, content.center.y - pixelSize.y / 2f, glyph, texel);
                float textX = content.x + pixelSize.x + (u.Desk ? 16f : 10f);
                float textW = content.xMax - textX;
                int percentSize = u.Desk ? 26 : u.Compact ? 15 : 20;
                string percentText = "+" + percentages[i].ToString() + "%";
                // The label width is reduced by the percentage width plus 8, so a long label
                // cannot run under the right-aligned value.
                float percentW = UxFont.Width(percentText, percentSize, true) + 4f;
                float labelBlockH = Mathf.Max(u.Body + 6, percentSize + 4);
                int lineStep = u.Small + 3;
                // Note lines are whatever fits below the label, clamped to 0..3. Content 90 tall
                // with a 26-tall label block and a 15-pixel line step gives floor(62 / 15) = 4,
                // clamped to 3.
                int maximumNoteLines = Mathf.Clamp(Mathf.FloorToInt((content.height - labelBlockH - 2f) / lineStep), 0, 3);
                float detailH = maximumNoteLines > 0 ? maximumNoteLines * lineStep : 0f;
                float blockH = labelBlockH + detailH;
                // The label and note together are centered vertically in the row.
                float textY = content.center.y - blockH / 2f;
                UxFont.Text(new Rect(textX, textY, textW - percentW - 8f, labelBlockH), labels[i], u.Body, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
                UxFont.Text(new Rect(content.xMax - percentW, textY, percentW, labelBlockH), Loc.Raw(percentText), percentSize, UxTokens.Gold, TextAnchor.MiddleRight, true, 13);
                if (maximumNoteLines > 0)
                {
                    // The note is wrapped to at most the computed line count before it is drawn.
                    string[] lines = UxSocialParts.Wrap(Loc.T(notes[i]), textW, u.Small, false, maximumNoteLines);
                    UxSocialParts.Lines(textX, textY + labelBlockH, textW, lines, u.Small, UxTokens.Muted, TextAnchor.MiddleLeft, false, lineStep);
                }
            }
        }

        /// <summary>
        /// Shows four bond milestone badges, one per tier, lit when the state holds a matching
        /// achievement, plus a footer with the unlocked count and the latest unlock date. It reads
        /// person.accountId directly; UxCardBondPage rejects a null person before this path runs.
        /// </summary>
        private void UxCardBondMilestones(Rect r, SocialProfile person)
        {
            UxSocM u = this.uxSocM;
            int unlocked = 0;
            long latest = 0L;
            float footH = u.Small + 6;
            float gap = u.Desk ? 12f : u.Compact ? 6f : 8f;
            float nodesH = footH * 2f + 4f;
            Rect body = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(r.x, r.y, r.xMax, r.yMax - nodesH - gap));
            float colW = body.width / 4f;
            int nodeSize = u.Desk ? 15 : u.Small;
            float nodeLabelH = nodeSize + 6;
            // Tiers are numbered 1..4, and each tier searches the achievement list for the first
            // entry with this account, kind "bond" and that tier.
            for (int i = 1; i <= 4; i++)
            {
                SocialAchievement hit = null;
                if (CoreSocial.State?.achievements != null)
                {
                    foreach (SocialAchievement a in CoreSocial.State.achievements)
                    {
                        if (a != null && a.accountId == person.accountId && a.kind == "bond" && a.tier == i)
                        {
                            hit = a;
                            break;
                        }
                    }
                }

                if (hit != null)
                {
                    unlocked++;
                    // latest keeps the largest unlockedAt among the found milestones; it stays 0
                    // when none are found.
                    latest = System.Math.Max(latest, hit.unlockedAt);
                }

                // The body is split into four equal columns, with 4 pixels of margin on each side
                // of every box.
                Rect place = UxDraw.Snap(new Rect(body.x + (i - 1) * colW + 4f, body.y, colW - 8f, body.height));
                UxSocialParts.InsetBox(place, hit != null);
                float badgeTexel = UxSocialParts.FitTexel("bond", new Vector2(place.width * 0.6f, Mathf.Max(8f, place.height - nodeLabelH - UxSdSep)), u.Desk ? 6 : 4);
                Vector2 badgeSize = UxSocialParts.PixelsSize("bond", badgeTexel);
                float groupH = badgeSize.y + 4f + nodeLabelH;
                float groupY = place.center.y - groupH / 2f;
                Color weight = GUI.color;
                // Locked badges are drawn at 35% of the current alpha, and GUI.color is restored
                // right after the badge.
                if (hit == null)
                {
                    GUI.color = new Color(weight.r, weight.g, weight.b, weight.a * 0.35f);
                }

                UxSocialParts.Pixels(place.center.x - badgeSize.x / 2f, groupY, "bond", badgeTexel);
                GUI.color = weight;
                UxFont.Text(new Rect(place.x + 2f, groupY + badgeSize.y + 4f, place.width - 4f, nodeLabelH), this.uxCardRoman[i - 1], nodeSize, hit != null ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleCenter, true, 13);
            }

            float resultY = body.yMax + gap;
            UxFont.Text(new Rect(r.x, resultY, r.width, footH), Loc.Raw(unlocked.ToString() + " / 4 " + Loc.T("milestones unlocked")), u.Body, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
            // With no dated milestone the second footer line shows a placeholder instead of a
            // date.
            string latestText = latest > 0L ? Loc.T("Last milestone") + " · " + SocialChronicleDate02(latest, false) : Loc.T("Your shared milestones will appear here.");
            UxFont.Text(new Rect(r.x, resultY + footH + 4f, r.width, footH), Loc.Raw(latestText), u.Small, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
        }
    }
}
