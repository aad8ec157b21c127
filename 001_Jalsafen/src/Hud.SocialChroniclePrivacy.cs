/*
 * Draws three social pages of the HUD (a chronicle archive with a preview, privacy settings with
 * blocked and muted lists, and a friends roster) by laying out rects each frame and drawing
 * straight into them. Each page first refreshes its data (RebuildSocialChronicle02,
 * ObserveSocialPrivacy02, BuildSocialRows01), then splits its rect into tabs, a list sized to
 * whole rows, and a pager. Clicks write Hud fields such as the tab, page, selection and pending
 * privacy change, then usually call SocialConsume01. Tab changes and row clicks return at once, so
 * nothing else is drawn from the old state in that frame. The people lists page on two levels: a
 * chunk of 30 ids picked by CoreSocial.PageCursor, and a local page inside that chunk.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Splits the page into a left archive list and a right preview. For example, with page
        /// width 1000, desktop gap 16 and non-compact mode, left = round(984 × 0.56) = 551, and the
        /// preview starts at x + 567.
        /// </summary>
        private void UxSocChroniclePage(Rect page)
        {
            Hud.UxSocM m = uxSocM;
            // Rebuilt before the entry count and selection are read, so this frame's layout and
            // selection use the current list.
            RebuildSocialChronicle02();
            float gap2 = m.Desk ? 16f : m.Gap;
            float left = Mathf.Round((page.width - gap2) * (m.Compact ? 0.52f : 0.56f));
            Rect archive = UxDraw.Snap(new Rect(page.x, page.y, left, page.height));
            Rect preview = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(archive.xMax + gap2, page.y, page.xMax, page.yMax));
            UxDraw.Panel(archive, m.Bracket);
            Rect inner = UxSocInner(archive);
            Rect tabsRect = UxDraw.Snap(new Rect(inner.x, inner.y, inner.width, m.SegH));
            // Achievements is passed as tab 1 and memories as tab 0. A non-negative result means
            // the player picked a tab.
            int tab = UxSocTabs(tabsRect, UxSocChronicleTabs, socialChronicleAchievements02 ? 1 : 0, -1);
            if (tab >= 0)
            {
                // The page index and the selected id belong to the old list, so both are reset.
                // Returning skips drawing the rest of the page with them.
                this.socialChronicleAchievements02 = tab == 1;
                this.socialChroniclePage02 = 0;
                this.socialChronicleSelection02 = null;
                this.SocialConsume01();
                return;
            }
            Rect pager = UxDraw.Snap(new Rect(inner.x, inner.yMax - m.SegH, inner.width, m.SegH));
            Rect listRect = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(inner.x, tabsRect.yMax + m.Gap, inner.xMax, pager.y - m.Gap));
            // Counts how many rows of at least RowMin fit, where every row but the last also needs
            // a RowGap after it. For example, height 400, RowGap 8 and RowMin 60 give floor(408 /
            // 68) = 6 rows. There is always at least 1.
            int perPage = Mathf.Max(1, Mathf.FloorToInt((listRect.height + m.RowGap) / (m.RowMin + m.RowGap)));
            // Shares the height among the rows and caps each at 88 or 76. With the numbers above,
            // (400 − 5 × 8) / 6 = 60, which is under the cap.
            float h = Mathf.Min(m.Desk ? 88f : 76f, (listRect.height - (perPage - 1) * m.RowGap) / perPage);
            int count = this.socialChronicleEntries02.Count;
            // The stored page goes through SocialClientState.Page with the count and page size,
            // and the first index is taken from the value it returns.
            this.socialChroniclePage02 = SocialClientState.Page(this.socialChroniclePage02, count, perPage);
            int first = this.socialChroniclePage02 * perPage;
            UxDraw.Panel(preview, m.Bracket);
            Rect detailInner = UxSocInner(preview);
            if (count == 0)
            {
                // If social is not ready or not available, the service status is shown; otherwise
                // a placeholder for the active tab.
                string status = !CoreSocial.Ready || !CoreSocial.Available ? CoreSocial.Status
                    : socialChronicleAchievements02 ? "Your shared milestones will appear here." : "Your shared memories will appear here.";
                UxSocEmpty(listRect, socialChronicleAchievements02 ? "seal" : "rift", status);
                UxSocEmpty(detailInner, "chronicle", "");
            }
            else
            {
                // Looks up the selected entry by id. It stays null when the selection was cleared
                // by a tab or page change, or when the id is no longer in the list.
                Hud.SocialChronicleEntry02 selected = null;
                for (int i = 0; i < count; i++)
                {
                    if (this.socialChronicleEntries02[i].id == this.socialChronicleSelection02) { selected = this.socialChronicleEntries02[i]; break; }
                }
                if (selected == null)
                {
                    // With no valid selection, the first entry of the current page is chosen and
                    // its id stored, so later frames keep it.
                    selected = this.socialChronicleEntries02[first];
                    socialChronicleSelection02 = selected.id;
                }
                // Stops at the page size or the end of the list, so the last page can hold fewer
                // rows.
                for (int i = 0; i < perPage && first + i < count; i++)
                {
                    Hud.SocialChronicleEntry02 item = this.socialChronicleEntries02[first + i];
                    Rect row = UxDraw.Snap(new Rect(listRect.x, listRect.y + i * (h + m.RowGap), listRect.width, h));
                    // A row click has already changed the selection, so returning keeps the
                    // preview from drawing the old entry this frame.
                    if (UxSocChronicleRow(row, item, item.id == selected.id)) return;
                }
                UxSocChronicleDetail(detailInner, selected);
            }
            // The pager is drawn even when the list is empty.
            int pages = SocialClientState.PageCount(count, perPage);
            int delta = UxSocPager(pager, this.socialChroniclePage02, pages, this.socialChroniclePage02 > 0, this.socialChroniclePage02 + 1 < pages);
            if (delta != 0)
            {
                // Clamped to 0..pages − 1. The selection is cleared so the next frame selects the
                // first entry of the new page.
                this.socialChroniclePage02 = Mathf.Clamp(this.socialChroniclePage02 + delta, 0, pages - 1);
                this.socialChronicleSelection02 = null;
                this.SocialConsume01();
            }
        }
        /// <summary>
        /// Draws one archive row: an emblem box, the title, the other person and a right-aligned
        /// date. Returns true only on the frame the row is clicked.
        /// </summary>
        private bool UxSocChronicleRow(Rect r, Hud.SocialChronicleEntry02 entry, bool sel)
        {
            Hud.UxSocM m = uxSocM;
            UxSocialParts.Row(r, sel, UxSocState(r, true));
            // The emblem box follows the row height minus UxSdSep, capped at 60 on desktop and 46
            // otherwise.
            float box = Mathf.Min(r.height - UxSdSep, m.Desk ? 60f : 46f);
            Rect icon = UxDraw.Snap(new Rect(r.x + (m.Compact ? 7f : 10f), r.center.y - box / 2f, box, box));
            UxSocialParts.InsetBox(icon, sel);
            string emblem = UxSocEmblem(entry);
            // The emblem texel size is fitted to the box minus 8 px of padding.
            float texel = UxSocialParts.FitTexel(emblem, new Vector2(box - 8f, box - 8f), 4f);
            UxSocialParts.PixelsCentered(icon.center, emblem, texel);
            float x = icon.xMax + 10f;
            float w = r.xMax - 10f - x;
            float title = m.Lead + 6f;
            float line = m.Small + 4f;
            // Centres the title line and the sub line together vertically in the row.
            float y = r.center.y - (title + line) / 2f;
            UxFont.Text(new Rect(x, y, w, title), entry.title, m.Lead, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
            string date = SocialChronicleDate02(entry.at, true);
            // The date is measured first. The person name then gets the remaining width minus an 8
            // px gap, so the two never overlap.
            float dateWidth = UxFont.Width(date, m.Small, false) + 4f;
            UxFont.Text(new Rect(x, y + title, w - dateWidth - 8f, line), Loc.Raw(SocialChroniclePerson02(entry.accountId)), m.Small, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
            UxFont.Text(new Rect(x + w - dateWidth, y + title, dateWidth, line), Loc.Raw(date), m.Small, UxTokens.Muted, TextAnchor.MiddleRight, false, 13);
            if (!UxSocClick(r)) return false;
            // Clicking a row selects it by id, not by position, so the selection survives a list
            // rebuild.
            this.socialChronicleSelection02 = entry.id;
            this.SocialConsume01();
            return true;
        }
        /// <summary>
        /// Lays out the preview from the top down: art sized to the height left over, the wrapped
        /// title, an optional pair of portraits, a names line, and a map and date line.
        /// </summary>
        private void UxSocChronicleDetail(Rect r, Hud.SocialChronicleEntry02 entry)
        {
            Hud.UxSocM m = uxSocM;
            float nameRows = m.Compact ? 1f : 2f, title = m.Name + 6f, line = m.Small + 4f;
            // Reserves space for the title rows, a 6 px gap and two small lines. For example, with
            // Name 20 and Small 14 in non-compact mode, this is 2 × 26 + 6 + 2 × 18 = 94.
            float textHeight = nameRows * title + 6f + line * 2f;
            // In compact mode box is 0, so the portrait pair is skipped and its space is given to
            // the art.
            float box = m.Compact ? 0f : (m.Desk ? 56f : 40f);
            // The art gets whatever height is left, but never less than MobileTouch. With the
            // example above on desktop, r.height 400 gives 400 − 94 − 66 − UxSdSep.
            float artHeight = Mathf.Max(MobileTouch, r.height - textHeight - (box > 0f ? box + 10f : 0f) - UxSdSep);
            Rect art = UxDraw.Snap(new Rect(r.x, r.y, r.width, artHeight));
            UxSocialParts.InsetBox(art, false);
            string emblem = UxSocEmblem(entry);
            float texel = UxSocialParts.FitTexel(emblem, new Vector2(art.width * 0.5f, art.height - 16f), m.Desk ? 8 : 6);
            UxSocialParts.PixelsCentered(art.center, emblem, texel);
            UxDraw.Brackets(art, m.Bracket);
            float y = art.yMax + 10f;
            // The title is wrapped to at most nameRows lines, and y advances only by the lines
            // actually produced.
            string[] names = UxSocialParts.Wrap(Loc.T(entry.title), r.width, m.Name, true, (int)nameRows);
            UxSocialParts.Lines(r.x, y, r.width, names, m.Name, UxTokens.Ivory, TextAnchor.MiddleLeft, true, title);
            y += names.Length * title + 6f;
            // Portraits are drawn only when they are enabled and still leave room for the two text
            // lines below.
            if (box > 0f && y + box <= r.yMax - line * 2f)
            {
                SocialProfile self = CoreSocial.State?.self;
                SocialProfile other = SocialChronicleProfile02(entry.accountId);
                // Insets each portrait by two hairlines so it sits inside its frame.
                float border = UxDraw.Hair * 2f;
                Rect left = UxDraw.Snap(new Rect(r.x, y, box, box));
                UxSocialParts.PortraitFrame(left, false, false);
                // The own portrait is drawn only when the stored self profile belongs to
                // CoreSocial.Actor; otherwise the left frame stays empty.
                if (self != null && self.accountId == CoreSocial.Actor)
                    UxSocPortrait(self, SocialDisplayName01(self), new Rect(left.x + border, left.y + border, left.width - border * 2f, left.height - border * 2f), true);
                UxFont.Text(new Rect(left.xMax, y, 18f, box), "+", m.Lead, UxTokens.Violet300, TextAnchor.MiddleCenter, true, 13);
                Rect right = UxDraw.Snap(new Rect(left.xMax + 18f, y, box, box));
                UxSocialParts.PortraitFrame(right, false, false);
                UxSocPortrait(other, SocialChroniclePerson02(entry.accountId), new Rect(right.x + border, right.y + border, right.width - border * 2f, right.height - border * 2f), true);
                y += box + 6f;
            }
            UxFont.Text(new Rect(r.x, y, r.width, line), Loc.Raw(SocialChroniclePerson02(CoreSocial.Actor) + " + " + SocialChroniclePerson02(entry.accountId)), m.Small, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
            y += line;
            // The map name and separator are added only when the entry has a map. The date is
            // always shown.
            string meta = (string.IsNullOrEmpty(entry.map) ? "" : SocialChronicleMap02(entry.map) + " · ") + SocialChronicleDate02(entry.at, false);
            UxFont.Text(new Rect(r.x, y, r.width, line), Loc.Raw(meta), m.Small, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
        }
        /// <summary>
        /// Tab 0 shows four preference cards. Tab 1 shows blocked players, and any other tab shows
        /// muted players.
        /// </summary>
        private void UxSocPrivacyPage(Rect page)
        {
            Hud.UxSocM m = uxSocM;
            ObserveSocialPrivacy02();
            UxDraw.Panel(page, m.Bracket);
            Rect inner = UxSocInner(page);
            // On desktop the tab strip is limited to 600 px; elsewhere it uses the full width.
            float contentWidth = Mathf.Min(inner.width, m.Desk ? 600f : inner.width);
            Rect tabsRect = UxDraw.Snap(new Rect(inner.x, inner.y, contentWidth, m.SegH));
            // The clamp only picks the highlighted tab; the stored field itself is left unchanged.
            int list = UxSocTabs(tabsRect, UxSocPrivacyTabs, Mathf.Clamp(this.socialPrivacyList01, 0, 2), -1);
            // Switching lists resets the local page and calls CoreSocial.FirstPage, which sets the
            // 30-id chunk cursor back to the start before returning.
            if (list >= 0) { this.socialPrivacyList01 = list; this.socialPage01 = 0; CoreSocial.FirstPage(); this.SocialConsume01(); return; }
            Rect pager = UxDraw.Snap(new Rect(inner.x, inner.yMax - m.SegH, inner.width, m.SegH));
            Rect body = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(inner.x, tabsRect.yMax + m.Gap, inner.xMax, pager.y - m.Gap));
            if (this.socialPrivacyList01 != 0) { UxSocPrivacyPeople(body, pager); return; }
            SocialPrefs prefs = CoreSocial.State?.prefs;
            // Until preferences arrive, a loading text or the service status is shown instead of
            // the cards.
            if (prefs == null)
            {
                UxSocEmpty(body, "privacy", string.IsNullOrEmpty(CoreSocial.Status) ? "Loading social features..." : CoreSocial.Status);
                UxSocPrivacyStatus(pager);
                return;
            }
            // Builds a 2 × 2 grid. For example, a 600 × 400 body with a 14 px gap gives 293 × 193
            // cards, and card 3 sits at (x + 307, y + 207).
            float gap = m.Desk ? 14f : m.Gap, cardWidth = (body.width - gap) / 2f, cardHeight = (body.height - gap) / 2f;
            // While a request is busy, every card is drawn disabled and clicks are ignored.
            bool available = CoreSocial.Ready && CoreSocial.Available && !CoreSocial.Busy;
            for (int i = 0; i < 4; i++)
            {
                Rect row = UxDraw.Snap(new Rect(body.x + (i % 2) * (cardWidth + gap), body.y + (i / 2) * (cardHeight + gap), cardWidth, cardHeight));
                bool enabled = SocialPrivacyValue02(prefs, i);
                // The saving state applies only to the card whose index matches the pending
                // change, and only while busy.
                bool saving = this.socialPrivacyPending02 == i && CoreSocial.Busy;
                UxDraw.State st = UxSocState(row, available);
                UxDraw.Card(row, st == UxDraw.State.Hover || st == UxDraw.State.Pressed, m.Bracket);
                float pad = m.Desk ? 16f : m.Compact ? 8f : 12f;
                float toggleWidth = m.Desk ? 60f : 50f, toggleHeight = m.Desk ? 30f : 26f;
                string toggleCaption = saving ? "Saving..." : enabled ? "On" : "Off";
                float captionLine = m.Small + 4f, toggleBlock = toggleHeight + 4f + captionLine;
                // The On/Off caption is shown only if the toggle, a 4 px gap and the caption all
                // fit inside the card's padding. The toggle is centred on whatever height is
                // reserved.
                bool showCaption = row.height - pad * 2f >= toggleBlock;
                float reserved = showCaption ? toggleBlock : toggleHeight;
                Rect toggle = UxDraw.Snap(new Rect(row.xMax - pad - toggleWidth, row.center.y - reserved / 2f, toggleWidth, toggleHeight));
                UxSocialParts.Toggle(toggle, enabled, available ? (st == UxDraw.State.Pressed ? UxDraw.State.Pressed : UxDraw.State.Normal) : UxDraw.State.Disabled, saving);
                if (showCaption)
                    UxFont.Text(new Rect(toggle.x - 20f, toggle.yMax + 4f, toggle.width + 40f, captionLine), toggleCaption, m.Small, saving ? UxTokens.Gold : enabled ? UxTokens.Violet300 : UxTokens.Muted, TextAnchor.MiddleCenter, true, 13);
                string icon = UxSocPrivacyIcons[i];
                float texel = UxSocialParts.FitTexel(icon, new Vector2(40f, 40f), m.Desk ? 3f : m.Compact ? 1.5f : 2f);
                Vector2 box = UxSocialParts.PixelsSize(icon, texel);
                float iconX = row.x + pad;
                // The text gets the width between the icon and the toggle, minus the separator and
                // a 10 px gap.
                float textWidth = toggle.x - UxSdSep - iconX - box.x - 10f;
                float tLine = m.Lead + 3f, hLine = m.Small + 3f;
                // The title may take two lines only if two title lines fit inside the padding.
                string[] title = UxSocialParts.Wrap(Loc.T(SocialPrivacyNames02[i]), textWidth, m.Lead, true, row.height - pad * 2f >= tLine * 2f ? 2 : 1);
                float titleHeight = title.Length * tLine + 3f;
                // Help lines are whatever fits below the title, limited to 0..3. For example, a
                // 193 px card with pad 16, a two-line title (tLine 19, so 41) and hLine 15 gives
                // floor(118 / 15) = 7, limited to 3.
                int helpLines = Mathf.Clamp(Mathf.FloorToInt((row.height - pad * 2f - titleHeight - 2f) / hLine), 0, 3);
                string[] help = helpLines > 0 ? UxSocialParts.Wrap(Loc.T(SocialPrivacyHelp02[i]), textWidth, m.Small, false, helpLines) : null;
                // If there is no help text and the caption is hidden, the On/Off state is shown as
                // a single help line so it stays readable.
                if (help == null || help.Length == 0) { if (!showCaption) help = UxSocialParts.Wrap(Loc.T(toggleCaption), textWidth, m.Small, false, 1); }
                float contentHeight = titleHeight + (help != null ? help.Length * hLine + 2f : 0f);
                float contentY = row.center.y - contentHeight / 2f;
                UxSocialParts.Pixels(iconX, row.center.y - box.y / 2f, icon, texel);
                float textX = iconX + box.x + 10f;
                UxSocialParts.Lines(textX, contentY, textWidth, title, m.Lead, UxTokens.Ivory, TextAnchor.MiddleLeft, true, tLine);
                if (help != null)
                    UxSocialParts.Lines(textX, contentY + titleHeight + 2f, textWidth, help, m.Small, UxTokens.Muted, TextAnchor.MiddleLeft, false, hLine);
                if (available && UxSocClick(row))
                {
                    // The change is built on a copy, so the shown prefs object is not touched
                    // until new state arrives. Only the clicked setting is flipped.
                    SocialPrefs candidate = new SocialPrefs { inspect = prefs.inspect, friendRequests = prefs.friendRequests, partyInvites = prefs.partyInvites, presence = prefs.presence };
                    SetSocialPrivacyValue02(candidate, i, !enabled);
                    // The pending index, the wanted value and the current revision are recorded
                    // only when CoreSocial.Preferences accepts the request. Confirmation is reset.
                    if (CoreSocial.Preferences(candidate))
                    {
                        this.socialPrivacyPending02 = i; this.socialPrivacyDesired02 = !enabled;
                        this.socialPrivacyBaseRevision02 = prefs.revision; this.socialPrivacyConfirmed02 = false;
                    }
                }
            }
            UxSocPrivacyStatus(pager);
        }
        /// <summary>
        /// Lists blocked (tab 1) or muted players from the id array. The id array is read in 30-id
        /// chunks chosen by CoreSocial.PageCursor, then paged locally by rows.
        /// </summary>
        private void UxSocPrivacyPeople(Rect body, Rect foot)
        {
            Hud.UxSocM m = uxSocM;
            bool blocked = this.socialPrivacyList01 == 1;
            SocialProfile[] profiles = blocked ? CoreSocial.State?.blocked : CoreSocial.State?.muted;
            int[] ids = blocked ? CoreSocial.State?.blockedIds : CoreSocial.State?.mutedIds;
            // Start of the current chunk, limited to the id count, using long math with a negative
            // cursor treated as 0. For example, 75 ids and cursor 2 give loaded = 60.
            int loaded = (int)Math.Min((long)(ids?.Length ?? 0), Math.Max(0L, (long)CoreSocial.PageCursor) * 30L);
            // Ids in this chunk: with the example above, min(30, 15) = 15. The count is 0 while a
            // page request is pending or before any ids arrive.
            int count = CoreSocial.PagePending || ids == null ? 0 : Math.Max(0, Math.Min(30, ids.Length - loaded));
            int perPage = Mathf.Max(1, Mathf.FloorToInt((body.height + m.RowGap) / (m.RowMin + m.RowGap)));
            this.socialPage01 = SocialClientState.Page(this.socialPage01, count, perPage);
            float h = Mathf.Min(m.Desk ? 80f : 70f, (body.height - m.RowGap * (perPage - 1)) / perPage);
            for (int s = 0; s < perPage && this.socialPage01 * perPage + s < count; s++)
            {
                // The absolute id index is the chunk start plus the local page offset plus the
                // row.
                int accountId = ids[loaded + this.socialPage01 * perPage + s];
                // The profile can be missing, in which case the name falls back to "Adventurer"
                // and the tag to "Unavailable".
                SocialProfile p = SocialPrivacyPerson02(profiles, accountId);
                Rect row = UxDraw.Snap(new Rect(body.x, body.y + s * (h + m.RowGap), body.width, h));
                UxSocialParts.Row(row, false, UxDraw.State.Normal);
                float avatar = Mathf.Min(row.height - 10f, m.Desk ? 60f : 50f);
                Rect frame = UxDraw.Snap(new Rect(row.x + 9f, row.center.y - avatar / 2f, avatar, avatar));
                UxSocialParts.PortraitFrame(frame, false, false);
                float border = UxDraw.Hair * 2f;
                string name = p != null ? SocialDisplayName01(p) : Loc.T("Adventurer");
                UxSocPortrait(p, name, new Rect(frame.x + border, frame.y + border, frame.width - border * 2f, frame.height - border * 2f), true);
                float action = m.Desk ? 220f : m.Compact ? 150f : 180f;
                Rect actionRect = UxDraw.Snap(new Rect(row.xMax - 9f - action, row.center.y - m.BtnH / 2f, action, m.BtnH));
                float nameX = frame.xMax + UxSdSep;
                // The name column keeps at least 44 px even when the action button crowds it.
                float names = Mathf.Max(44f, actionRect.x - UxSdSep - nameX);
                float title = m.Name + 6f, sub = m.Small + 4f, startY = row.center.y - (title + sub) / 2f;
                UxFont.Text(new Rect(nameX, startY, names, title), Loc.Raw(name), m.Name, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
                string tag = string.IsNullOrEmpty(p?.account) ? Loc.T("Unavailable") : "@" + p.account;
                UxFont.Text(new Rect(nameX, startY + title, names, sub), Loc.Raw(tag), m.Small, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                // "Sending..." appears only on the row whose account and list match the last
                // action, and only while busy.
                bool working = CoreSocial.Busy && this.socialPrivacyManagedAccount02 == accountId && this.socialPrivacyManagedMode02 == this.socialPrivacyList01;
                // Actions need a ready, available, idle service, no pending page, and a positive
                // id that is still in the list.
                bool canAct = CoreSocial.Ready && CoreSocial.Available && !CoreSocial.Busy && !CoreSocial.PagePending && accountId > 0 && SocialClientState.Contains(ids, accountId);
                if (UxSocButton(actionRect, working ? "Sending..." : blocked ? "UNBLOCK" : "UNMUTE", UxDraw.Kind.Secondary, canAct, null))
                    if (CoreSocial.Act(blocked ? "unblock" : "unmute", accountId, null, null, null)) { this.socialPrivacyManagedAccount02 = accountId; this.socialPrivacyManagedMode02 = this.socialPrivacyList01; this.socialPrivacyConfirmed02 = false; }
            }
            if (count == 0) UxSocEmpty(body, "privacy", CoreSocial.PagePending || (!CoreSocial.Ready && CoreSocial.Reading) ? "Loading social features..." : CoreSocial.Ready && CoreSocial.Available ? blocked ? "No blocked players." : "No muted players." : CoreSocial.Status);
            int total = ids?.Length ?? 0, first = loaded + this.socialPage01 * perPage;
            float width = m.Desk ? 300f : m.Compact ? 196f : 240f;
            Rect statusRect = UxDraw.Snap(new Rect(foot.x, foot.y, Mathf.Min(width, foot.width), foot.height));
            // next means local pages remain in this chunk. more means ids exist past this chunk.
            // For example, 75 ids with cursor 1 give 60 < 75, so more is true.
            bool next = this.socialPage01 + 1 < SocialClientState.PageCount(count, perPage), more = (long)total > (Math.Max(0L, (long)CoreSocial.PageCursor) + 1L) * 30L;
            // Previous stays possible on local page 0 when the service reports an earlier chunk.
            bool canPrevious = !CoreSocial.PagePending && !CoreSocial.Busy && (this.socialPage01 > 0 || CoreSocial.PreviousPageAvailable);
            bool canNext = !CoreSocial.PagePending && !CoreSocial.Busy && (next || more);
            float button = Mathf.Max(statusRect.height, 40f);
            Rect previous = UxMetrics.Hit(new Rect(statusRect.x, statusRect.y, button, statusRect.height));
            Rect following = UxMetrics.Hit(new Rect(statusRect.xMax - button, statusRect.y, button, statusRect.height));
            // Shows absolute positions. For example, loaded 60, local page 0, 6 rows and 75 ids
            // give "61 - 66 / 75". With no ids it shows "0 / 0".
            string range = total == 0 ? "0 / 0" : Math.Min(total, first + 1).ToString(UxSocCulture) + " - " + Math.Min(total, first + perPage).ToString(UxSocCulture) + " / " + total.ToString(UxSocCulture);
            // Pager only draws; clicks are tested below on the enlarged hit rects.
            UxSocialParts.Pager(statusRect, range, UxSocState(previous, canPrevious), UxSocState(following, canNext), out _, out _, m.Small);
            // Steps back within the chunk first. On local page 0 it asks for the previous chunk
            // and restarts at page 0.
            if (canPrevious && UxSocClick(previous)) { if (this.socialPage01 > 0) this.socialPage01--; else { CoreSocial.PreviousPage(); this.socialPage01 = 0; } }
            else if (canNext && UxSocClick(following)) { if (next) this.socialPage01++; else { CoreSocial.NextPage(); this.socialPage01 = 0; } }
            // The status takes the footer space to the right of the pager.
            UxSocPrivacyStatus(UnityEngine.Rect.MinMaxRect(statusRect.xMax + 16f, foot.y, foot.xMax, foot.yMax));
        }
        /// <summary>
        /// Draws an icon and a one-line message. Nothing is drawn when the rect is narrower than 40
        /// px.
        /// </summary>
        private void UxSocPrivacyStatus(Rect r)
        {
            Hud.UxSocM m = uxSocM;
            if (r.width < 40f) return;
            bool saving = CoreSocial.Busy;
            // Status text counts as a failure only when idle, ready and not reading. Otherwise it
            // is shown in the neutral colour.
            bool failure = !saving && CoreSocial.Ready && !CoreSocial.Reading && !string.IsNullOrEmpty(CoreSocial.Status);
            // Priority order: a busy message ("Saving..." when a preference change is pending,
            // otherwise "Sending..."), then the service status, then a confirmation, then the
            // default text.
            string message = saving ? this.socialPrivacyPending02 >= 0 ? "Saving..." : "Sending..." : !string.IsNullOrEmpty(CoreSocial.Status) ? CoreSocial.Status : this.socialPrivacyConfirmed02 ? "Changes confirmed" : "Your privacy, your choice.";
            Color color = failure ? UxTokens.DangerHi : saving ? UxTokens.Gold : this.socialPrivacyConfirmed02 ? UxTokens.Violet300 : UxTokens.Muted;
            string icon = failure ? "privacy" : "seal";
            float texel = UxSocialParts.FitTexel(icon, new Vector2(18f, 18f), 1.5f);
            Vector2 size = UxSocialParts.PixelsSize(icon, texel);
            UxSocialParts.Pixels(r.x, r.center.y - size.y / 2f, icon, texel);
            UxFont.Text(UnityEngine.Rect.MinMaxRect(r.x + size.x + 8f, r.y, r.xMax, r.yMax), message, m.Small, color, TextAnchor.MiddleLeft, false, 13);
        }
        /// <summary>
        /// Tab indexes above 2 are reset to 0. The roster takes 58% of the width, or 52% in compact
        /// mode.
        /// </summary>
        private void UxSocFriendsPage(Rect page)
        {
            Hud.UxSocM m = uxSocM;
            if (this.socialTab01 > 2) this.socialTab01 = 0;
            BuildSocialRows01();
            float gap = m.Desk ? 16f : m.Gap, left = Mathf.Round((page.width - gap) * (m.Compact ? 0.52f : 0.58f));
            Rect roster = UxDraw.Snap(new Rect(page.x, page.y, left, page.height));
            Rect detail = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(roster.xMax + gap, page.y, page.xMax, page.yMax));
            // The detail is skipped on frames where the list handled a tab change or a row click.
            if (UxSocFriendList(roster)) return;
            UxSocFriendDetail(detail);
        }
        private bool UxSocFriendList(Rect r)
        {
            Hud.UxSocM m = uxSocM;
            UxDraw.Panel(r, m.Bracket);
            Rect inner = UxSocInner(r);
            Rect tabs = UxDraw.Snap(new Rect(inner.x, inner.y, inner.width, m.SegH));
            // The tab strip gets 1 as its last argument when there are pending requests and −1
            // otherwise. A non-negative result is routed through SocialRoute02.
            int next = UxSocTabs(tabs, UxSocFriendTabs, this.socialTab01, SocialPending02() > 0 ? 1 : -1);
            if (next >= 0) { SocialRoute02(next); return true; }
            Rect pager = UxDraw.Snap(new Rect(inner.x, inner.yMax - m.SegH, inner.width, m.SegH));
            Rect list = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(inner.x, tabs.yMax + m.Gap, inner.xMax, pager.y - m.Gap));
            int rows = Mathf.Max(1, Mathf.FloorToInt((list.height + m.RowGap) / (m.RowMin + m.RowGap)));
            float h = Mathf.Min(m.Desk ? 88f : 76f, (list.height - (rows - 1) * m.RowGap) / rows);
            int total = this.socialRows01.Count;
            this.socialPage01 = SocialClientState.Page(this.socialPage01, total, rows);
            int first = this.socialPage01 * rows;
            if (total == 0)
            {
                string status = !CoreSocial.Ready || !CoreSocial.Available ? CoreSocial.Status : CoreSocial.Reading || CoreSocial.PagePending ? "Loading social features..." : this.socialTab01 == 0 ? "Add someone you enjoyed playing with." : this.socialTab01 == 1 ? "No pending requests." : "Your recent companions will appear here.";
                UxSocEmpty(list, "friends", status);
            }
            for (int i = 0; i < rows && first + i < total; i++)
            {
                Hud.SocialListRow01 item = this.socialRows01[first + i];
                SocialProfile person = SocialPerson02(item.accountId);
                Rect row = UxDraw.Snap(new Rect(list.x, list.y + i * (h + m.RowGap), list.width, h));
                // While socialFocus02 is not positive, drawn rows call SocialFocusPlayer02. When
                // no profile is known, a minimal one is built from the row's id and name.
                if (socialFocus02 <= 0)
                {
                    this.socialFocusRow02 = SocialRowKey02(item);
                    SocialFocusPlayer02(item.accountId, person ?? new SocialProfile { accountId = item.accountId, heroName = item.name }, null);
                }
                if (UxSocFriendRow(row, item, person)) return true;
            }
            int pages = SocialClientState.PageCount(total, rows);
            // Further chunks exist only on the friends tab, when the friend ids extend past the
            // current 30-id chunk.
            bool more = this.socialTab01 == 0 && (CoreSocial.State?.friendIds?.Length ?? 0) > (CoreSocial.PageCursor + 1L) * 30L;
            bool previous = this.socialPage01 > 0 || CoreSocial.PreviousPageAvailable;
            bool nextPage = !CoreSocial.PagePending && (this.socialPage01 + 1 < pages || more);
            int delta = UxSocPager(pager, this.socialPage01, pages, previous, nextPage);
            // Back or forward steps the local page first, and at either edge requests the
            // neighbouring chunk and resets to page 0.
            if (delta < 0) { if (this.socialPage01 > 0) this.socialPage01--; else { CoreSocial.PreviousPage(); this.socialPage01 = 0; } }
            else if (delta > 0) { if (this.socialPage01 + 1 < pages) this.socialPage01++; else { CoreSocial.NextPage(); this.socialPage01 = 0; } }
            return false;
        }
        private bool UxSocFriendRow(Rect r, Hud.SocialListRow01 item, SocialProfile person)
        {
            Hud.UxSocM m = uxSocM;
            string key = SocialRowKey02(item);
            bool sel = key == this.socialFocusRow02;
            UxSocialParts.Row(r, sel, UxSocState(r, true));
            float avatar = Mathf.Min(r.height - 10f, m.Desk ? 68f : 56f);
            Rect avatarRect = UxDraw.Snap(new Rect(r.x + (m.Compact ? 7f : 9f), r.center.y - avatar / 2f, avatar, avatar));
            UxSocialParts.PortraitFrame(avatarRect, sel, false);
            float border = UxDraw.Hair * 2f;
            UxSocPortrait(person, item.name, new Rect(avatarRect.x + border, avatarRect.y + border, avatarRect.width - border * 2f, avatarRect.height - border * 2f), true);
            float x = avatarRect.xMax + (m.Compact ? 8f : 10f), right = r.xMax - (m.Compact ? 8f : 10f);
            // On tab 1, a row with a pending operation shows its detail first in violet.
            bool pendingOperation = this.socialTab01 == 1 && !string.IsNullOrEmpty(item.op);
            string sub1, sub2; Color subColor; int presence = -1;
            // Friends show the class line, then presence when a profile exists. Other rows show
            // the detail, then the class line.
            if (pendingOperation) { sub1 = item.detail; subColor = UxTokens.Violet300; sub2 = UxSocClassLine(person); }
            else if (this.socialTab01 == 0) { sub1 = UxSocClassLine(person); subColor = UxTokens.Muted; sub2 = person != null ? UxSocPresenceLine(person) : item.detail; if (person != null) presence = UxSocPresence(person); }
            else { sub1 = item.detail; subColor = UxTokens.Muted; sub2 = UxSocClassLine(person); }
            // If the first sub line is empty, the second moves up so no blank line is drawn.
            if (string.IsNullOrEmpty(sub1)) { sub1 = sub2; sub2 = null; }
            float title = m.Name + 6f, sub = m.Small + 4f;
            // The second sub line is drawn only if the title and both sub lines fit within the row
            // height minus 8 px.
            bool twoLines = !string.IsNullOrEmpty(sub2) && r.height - 8f >= title + sub * 2f;
            float contentHeight = title + sub * (twoLines ? 2f : 1f), y = r.center.y - contentHeight / 2f;
            bool vip = person != null && person.vip;
            float vipWidth = vip ? UxSocialParts.ChipWidth(Loc.T("VIP"), m.Small) : 0f;
            float nameWidth = right - x - (vipWidth > 0f ? vipWidth + 6f : 0f);
            UxFont.Text(new Rect(x, y, nameWidth, title), Loc.Raw(item.name ?? ""), m.Name, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
            // The VIP chip follows the measured name width, limited to the name column, and is
            // drawn only when that column is wider than 40 px.
            if (vipWidth > 0 && nameWidth > 40f)
            {
                float mark = Mathf.Min(nameWidth, UxFont.Width(item.name ?? "", m.Name, true));
                UxSocialParts.Chip(new Rect(x + mark + 6f, y + (title - (m.Small + 7)) / 2f, vipWidth, m.Small + 7f), Loc.T("VIP"), m.Small, UxTokens.Navy900, UxTokens.Gold, UxTokens.Gold);
            }
            UxFont.Text(new Rect(x, y + title, right - x, sub), Loc.Raw(sub1 ?? ""), m.Small, subColor, TextAnchor.MiddleLeft, false, 13);
            if (twoLines)
            {
                // A presence dot shifts the second line right by one texel plus 6 px.
                float state = x; if (presence >= 0) { float texel = UxDraw.Texel(m.Desk ? 8 : 6); UxSocialParts.Presence(x + texel / 2f, y + title + sub * 1.5f, texel, presence); state += texel + 6f; }
                UxFont.Text(new Rect(state, y + title + sub, right - state, sub), Loc.Raw(sub2), m.Small, presence == 2 ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
            }
            if (!UxSocClick(r)) return false;
            // Clicking an unselected row focuses it. Every click closes search and typing,
            // consumes input and returns true.
            if (!sel) { this.socialFocusRow02 = key; SocialFocusPlayer02(item.accountId, person ?? new SocialProfile { accountId = item.accountId, heroName = item.name }, null); }
            this.uxSocFind = false; this.SocialCloseTyping01(); this.SocialConsume01(); return true;
        }
        /// <summary>
        /// Linear search by row key. Returns null when the focused key is not in the current rows.
        /// </summary>
        private Hud.SocialListRow01 UxSocSelectedRow()
        {
            for (int i = 0; i < this.socialRows01.Count; i++)
                if (SocialRowKey02(this.socialRows01[i]) == this.socialFocusRow02) return this.socialRows01[i];
            return null;
        }
    }
}
