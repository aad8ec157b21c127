/*
 * Draws the VIP tab panels with Unity's immediate-mode GUI: a perk card, a benefits side panel,
 * and the "mine" page, which is split into status, days and end-of-VIP columns. Each panel
 * measures its text line counts first, then sums fixed gaps so it can center the block, and
 * finally draws top-down while advancing a running y. Fields shared across frames hold the
 * formatted valid-until date cache and the paging state. UxVtPackEnds fills uxVtEndFirst and the
 * page count, which UxVtMineEnds then reads to pick the rows it draws. Button calls return true on
 * click and lead to sign-in, a tab switch, the store or the subscription portal.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        // ==================== VIP ====================

        private void UxVtPerkCard(Rect card, UxVtPerk perk, bool compact)
        {
            // The card background is drawn first so that every later element paints over it.
            UxDraw.Card(card, false, UxVtBracket(compact));

            var pad = compact ? 8f : 10f;
            var pixels = compact ? 1.25f : 1.5f;
            var titleHeight = UxFont.DisplayHeight(pixels) + UxFont.DisplayAccent(pixels);
            var medallionTop = compact ? 6f : 8f;
            var contentWidth = card.width - pad * 2f;
            var leadSize = 13;
            var detailSize = 13;
            var pitch = UxVipTabsParts.Pitch(leadSize);

            // Sums the fixed vertical pieces other than the medallion: the top margin twice, a 4
            // px gap, the title, and 5 px on each side of the rule. Non-compact, that is
            // 8+4+titleHeight+5+5+8, or 30 plus the title height.
            var contentTop = medallionTop + 4f + titleHeight + 5f + 5f + medallionTop;
            // The medallion takes whatever height is left after reserving two text lines, clamped
            // to 34–56 px (34–48 compact) and floored to whole pixels. For example, height 160,
            // contentTop 50 and pitch 16 give 160-50-32 = 78, which clamps to 56.
            var medallionSide = Mathf.Floor(Mathf.Clamp(card.height - contentTop - pitch * 2f, 34f, compact ? 48f : 56f));
            // Leaves a 3 px ring inside the medallion, capped at 40. The smallest medallion, 34,
            // gives a 28 px icon.
            var iconSide = Mathf.Min(40f, medallionSide - 6f);
            // Text lines that fit below the medallion, never fewer than one. With the numbers
            // above, (160-50-56)/16 = 3.375 floors to 3.
            var maxLines = Mathf.Max(1, Mathf.FloorToInt((card.height - contentTop - medallionSide) / pitch));

            var hasDetail = !string.IsNullOrEmpty(perk.Detail);
            // The lead gets first claim on the line budget. The detail only gets lines if at least
            // one is left; otherwise detailLines is 0 and the detail is never drawn.
            var leadLines = UxVipTabsParts.LineCount(perk.Lead, contentWidth, leadSize, false, maxLines);
            var detailLines = hasDetail && maxLines - leadLines >= 1 ? UxVipTabsParts.LineCount(perk.Detail, contentWidth, detailSize, false, maxLines - leadLines) : 0;
            // Matches contentTop without the two outer margins, but uses the actual medallion
            // side, so the centering below covers exactly what gets drawn.
            var heading = medallionSide + 4f + titleHeight + 5f + 5f;
            var contentHeight = heading + (leadLines + detailLines) * pitch;
            // Centers the block vertically but never starts above the medallionTop margin. A block
            // taller than the card is top-aligned at that margin.
            var y = Mathf.Round(card.y + Mathf.Max(medallionTop, (card.height - contentHeight) / 2f));

            var iconBase = new Rect(card.center.x - medallionSide / 2f, y, medallionSide, medallionSide);
            var icon = UxDraw.Snap(iconBase);
            UxVipTabsParts.Medallion(icon, false);
            // The discord icon uses its own glyph routine at 90% of iconSide instead of the shared
            // icon set.
            if (perk.Icon == "discord")
            {
                var discordSide = Mathf.Round(iconSide * 0.9f);
                // The glyph is drawn only on Repaint events, so layout and input passes skip it.
                if (Event.current.type == EventType.Repaint)
                {
                    DrawDiscordGlyph(
                        new Rect(icon.center.x - discordSide / 2f, icon.center.y - discordSide / 2f, discordSide, discordSide),
                        GUI.color.a, false);
                }
            }
            else
            {
                UxVipTabsParts.Icon(icon.center, perk.Icon, iconSide);
            }

            // These advances must stay in step with the offsets summed for contentTop and heading;
            // otherwise the centered block drifts off the card.
            y += medallionSide + 4f;
            var gScale = compact ? 0.75f : 1f;
            var gem = UxDraw.PixelsSize("gem", gScale);
            var titleCap = UxFont.DisplayHeight(pixels);
            // Caps the title so that the gem, the 6 px gap and the title together fit in
            // contentWidth.
            var titleWidth = Mathf.Min(UxFont.DisplayWidth(perk.Title, pixels), contentWidth - gem.x - 6f);
            // Centers the gem and the title as one group rather than centering the title alone.
            var left = Mathf.Round(card.center.x - (gem.x + 6f + titleWidth) / 2f);
            var titleTop = y + UxFont.DisplayAccent(pixels);
            // Places the gem on the vertical middle of the title's cap height.
            UxDraw.Pixels(left, titleTop + titleCap / 2f - gem.y / 2f, "gem", gScale);
            UxVipTabsParts.Display(new Rect(left + gem.x + 6f, titleTop, card.xMax - pad - (left + gem.x + 6f), titleCap), perk.Title, pixels, UxTokens.Ivory, TextAnchor.MiddleLeft, true, pixels);

            y += titleHeight + 5f;
            UxDraw.HLine(card.x + pad + 6f, card.xMax - pad - 6f, y, UxTokens.Steel);
            y += 5f;

            // Para returns the height it drew, so adding it to y places the detail directly under
            // the lead. The lead is limited to the leadLines measured earlier.
            y += UxVipTabsParts.Para(new Rect(card.x + pad, y, contentWidth, 0f), perk.Lead, leadSize, UxTokens.Ivory, TextAnchor.MiddleCenter, false, leadLines);
            if (detailLines > 0)
            {
                // The returned height is not used because nothing is drawn after the detail.
                UxVipTabsParts.Para(new Rect(card.x + pad, y, contentWidth, 0f), perk.Detail, detailSize, UxTokens.Muted, TextAnchor.MiddleCenter, false, detailLines);
            }
        }

        /// <summary>
        /// Lays out from the bottom up: the action button is anchored to the bottom edge, the pager
        /// sits above it, and the crown, word, divider and caption cluster is centered in the space
        /// left above.
        /// </summary>
        private void UxVtBenefitsAside(Rect r, bool compact)
        {
            UxDraw.Panel(r, UxVtBracket(compact));
            var brand = compact ? 28f : 34f;
            var actionRect = new Rect(r.x + 10f, r.yMax - (compact ? 6 : 10) - brand, r.width - 20f, brand);
            var pagerH = compact ? 28f : 30f;
            // The pager's center sits 44 px above the action button's center.
            var pagerRect = new Rect(r.x + 8f, actionRect.center.y - 44f - pagerH / 2f, r.width - 16f, pagerH);
            // Compact panels use VipGlyphPitch07; otherwise the medallion is 56 px when the panel
            // is at least 230 tall, else 44.
            var medallion = compact ? VipGlyphPitch07 : (r.height >= 230f ? 56f : 44f);
            var crownGap = compact ? 4f : 8f;
            // The large "VIP" word appears only in non-compact panels at least 200 px tall. When
            // it is hidden, its height and gap count as zero in the cluster.
            var showWord = !compact && r.height >= 200f;
            var vipPixels = r.height >= 230f ? 4f : 3f;
            var vipHeight = showWord ? UxFont.DisplayHeight(vipPixels) : 0f;
            var wordGap = showWord ? 10f : 0f;
            var labelH = Mathf.Max(UxFont.DisplayHeight(compact ? 1.25f : 1.5f), 14f);
            var groupGap = compact ? 10f : 14f;
            var cluster = medallion + crownGap + vipHeight + wordGap + groupGap + labelH;
            var contentTop = r.y + (compact ? 6f : 12f);
            // The cluster ends above the pager when a pager will be drawn, otherwise above the
            // button, so the two never overlap.
            var contentBottom = (uxVtPages > 1 ? pagerRect.y : actionRect.y) - (compact ? 4f : 10f);
            // Centers the cluster but never places it above contentTop. For example, a top of 112,
            // bottom of 300 and cluster of 150 give 112 + 19 = 131.
            var crownTop = Mathf.Round(contentTop + Mathf.Max(0f, (contentBottom - contentTop - cluster) / 2f));

            UxVipTabsParts.Icon(new Vector2(r.center.x, crownTop + medallion / 2f), "crown", medallion);
            crownTop += medallion + crownGap;

            if (showWord)
            {
                UxVipTabsParts.Display(new Rect(r.x + 8, crownTop, r.width - 16, vipHeight), "VIP", vipPixels, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 2f);
                crownTop += vipHeight + wordGap;
            }

            // Each side rule is MobileTouch long, or half the width minus 20 if that is shorter.
            // The rules stop 8 px either side of the centered gem.
            var rule = Mathf.Min(MobileTouch, r.width / 2f - 20f);
            UxDraw.HLine(r.center.x - rule - 8f, r.center.x - 8f, crownTop + 4f, UxTokens.Steel);
            UxDraw.HLine(r.center.x + 8f, r.center.x + rule + 8f, crownTop + 4f, UxTokens.Steel);
            UxDraw.PixelsCentered(new Vector2(r.center.x, crownTop + 4f), "gem", compact ? 0.75f : 1f);
            // Only groupGap is added because the rules and gem sit 4 px inside that gap.
            crownTop += groupGap;

            // Maps the current benefit page to its group index and then to the group caption, so
            // uxVtBenefitPage must index uxVtPageGroup.
            var caption = UxVtGroups[uxVtPageGroup[uxVtBenefitPage]];
            var labelPixels = compact ? 1.25f : 1.5f;
            UxVipTabsParts.Display(new Rect(r.x + 6, crownTop, r.width - UxSdSep, labelH), caption, labelPixels, UxTokens.Gold, TextAnchor.MiddleCenter, true, labelPixels);

            // The page is passed by ref so a pager click changes it. The caption was read before
            // this call, so a new page's caption shows from the next frame.
            if (uxVtPages > 1) UxVtPager(pagerRect, ref uxVtBenefitPage, uxVtPages);

            if (UxVtButton(actionRect, "VIEW PLANS", UxDraw.Kind.Premium, true, compact ? 1.25f : 1.75f))
                VipTab(0);
        }

        /// <summary>
        /// Splits the page into three columns with two gaps. Non-compact, the left column takes 38%
        /// and the middle 26% of the width without gaps; the right column runs to page.xMax and
        /// absorbs rounding. For example, width 816 gives width 800, left 304 and middle 208,
        /// leaving 816-304-8-208-8 = 288 for the ends column.
        /// </summary>
        private void UxVtMine(Rect page, bool compact)
        {
            var gap = compact ? 6f : 8f;
            var width = page.width - gap * 2f;
            var left = Mathf.Round(width * (compact ? 0.36f : 0.38f));
            var middle = Mathf.Round(width * (compact ? 0.28f : 0.26f));

            var statusRect = UxDraw.Snap(new Rect(page.x, page.y, left, page.height));
            var daysRect = UxDraw.Snap(new Rect(statusRect.xMax + gap, page.y, middle, page.height));
            var endsRect = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(daysRect.xMax + gap, page.y, page.xMax, page.yMax));

            UxVtMineStatus(statusRect, compact);
            UxVtMineDays(daysRect, compact);
            UxVtMineEnds(endsRect, compact);
        }

        // The valid-until date for VIP access, or "-" when there is none.
        // Formatted again only when the date or the language changes.
        private string UxVtValidUntil()
        {
            // me is null until catalog data exists.
            var me = StoreCatalog.Data != null ? StoreCatalog.Data.me : null;
            // The stamp stays 0 unless the user is signed in, VIP is active and vipUntil is
            // positive; 0 is shown as "-".
            var stamp = VipSignedIn && VipActive && me != null && me.vipUntil > 0L ? me.vipUntil : 0L;
            // Reformats only when the stamp or the language flag differs from the cached pair, so
            // repeated frames reuse the cached string.
            if (stamp != uxVtUntilMs || uxVtUntilPt != Loc.Pt)
            {
                uxVtUntilMs = stamp;
                uxVtUntilPt = Loc.Pt;
                // The stamp is in Unix milliseconds and is converted to local time. Pt uses
                // day-first order; any other language uses month-first.
                uxVtUntilText = stamp <= 0
                    ? "-"
                    : System.DateTimeOffset.FromUnixTimeMilliseconds(stamp).ToLocalTime().ToString(Loc.Pt ? "dd/MM/yyyy" : "MM/dd/yyyy");
            }

            return uxVtUntilText;
        }

        /// <summary>
        /// Compact places both buttons full width at the bottom with the hero mark at the top left.
        /// Non-compact runs the hero down the left side and puts the text and buttons to its right.
        /// </summary>
        private void UxVtMineStatus(Rect r, bool compact)
        {
            UxDraw.Panel(r, UxVtBracket(compact));
            var pad = compact ? 8f : 10f;
            var actionH = compact ? 28f : 30f;
            Rect actionRect, infoRect, contentRect;
            if (compact)
            {
                actionRect = new Rect(r.x + pad, r.yMax - 6 - actionH, r.width - pad * 2f, actionH);
                // The info button's center sits 44 px above the action button's center.
                infoRect = new Rect(actionRect.x, actionRect.center.y - 44f - actionH / 2f, actionRect.width, actionH);
                // Measures the space from the top inset down to 26 px above the info button's
                // center.
                var topGap = infoRect.center.y - 22f - 4f - (r.y + 6);
                var markSideC = Mathf.Round(Mathf.Min(topGap * 0.62f, r.width * 0.26f));
                // The hero is drawn only when that space exceeds UxHdAccount, but the content rect
                // below shifts right by markSideC either way.
                if (topGap > UxHdAccount) VipHero(new Rect(r.x + pad, r.y + 6, markSideC, topGap), 4);
                contentRect = UnityEngine.Rect.MinMaxRect(r.x + pad + markSideC + 8f, r.y + 6, r.xMax - pad, infoRect.center.y - 22f - 2f);
            }
            else
            {
                var markSide = Mathf.Round(Mathf.Min(r.width * NpcPromptDotStep, (r.height - pad * 2f) * 0.62f));
                VipHero(new Rect(r.x + pad, r.y + pad, markSide, r.height - pad * 2f), 4);
                var left = r.x + pad + markSide + 8f;
                actionRect = new Rect(left, r.yMax - 10f - actionH, r.xMax - pad - left, actionH);
                infoRect = new Rect(left, actionRect.center.y - 44f - actionH / 2f, actionRect.width, actionH);
                contentRect = UnityEngine.Rect.MinMaxRect(left, r.y + UxSdSep, r.xMax - pad, infoRect.center.y - 22f - 2f);
            }

            // The status shows green only when VIP is active, signed in and has no pending
            // payment; every other case is gold.
            var statusColor = VipActive && !VipSubscriptionPaymentPending && VipSignedIn
                ? UxTokens.Success
                : UxTokens.Gold;
            var statusAnchor = compact ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter;
            var statusPixels = compact ? 1.5f : 2f;
            var statusSize = compact ? 13 : 15;
            // Status uses display text when it fits on one line; otherwise it wraps as a paragraph
            // of at most two lines, measured the same way here.
            var statusFits = UxFont.DisplayWidth(VipStatusText, statusPixels) <= contentRect.width;
            var statusHeight = statusFits ? Mathf.Max(UxFont.DisplayHeight(statusPixels), 16f)
                : UxVipTabsParts.LineCount(VipStatusText, contentRect.width, statusSize, true, 2) * UxVipTabsParts.Pitch(statusSize);
            var validGap = compact ? 17f : 20f;
            // A signed-in subscription that will not renew and has no pending payment counts as
            // cancelled. That case picks the cancelled copy and draws it in gold.
            var terms = VipSignedIn && VipSubscribed && !VipSubscriptionRenews && !VipSubscriptionPaymentPending;
            // Compact panels show the terms only in the cancelled case; non-compact panels show
            // them for any signed-in subscriber.
            var showsTerms = VipSignedIn && VipSubscribed && (!compact || terms);

            string[] bodyCandidates = terms ? UxVtTermsCancelled : UxVtTermsRenew;
            var bodyMaxLines = compact ? 1 : 2;
            // Measures the first candidate text that fits within bodyMaxLines.
            var bodyHeight = showsTerms ? UxVipTabsParts.FirstFitLines(bodyCandidates, contentRect.width, 13, false, bodyMaxLines) * UxVipTabsParts.Pitch(13) : 0f;
            var eyebrowHeight = showsTerms && !compact ? 28f : 0f;
            // Mirrors the draw sequence below: status, 4 px, the valid-until row, the eyebrow,
            // then the body.
            var blockHeight = statusHeight + 4f + validGap + eyebrowHeight + bodyHeight;
            var availableHeight = contentRect.height;
            // The crown brand is drawn only in non-compact panels with room for the block plus
            // UxHdAccount.
            var showBrand = !compact && availableHeight >= blockHeight + UxHdAccount;
            // Centers the block (allowing 30 px when the brand shows), floors the offset and never
            // starts above the content top.
            var contentY = contentRect.y + Mathf.Max(0f, Mathf.Floor((availableHeight - blockHeight - (showBrand ? 30f : 0f)) / 2f));
            if (showBrand)
            {
                UxVipTabsParts.Icon(new Vector2(contentRect.center.x, contentY + UxSdSep), "crown", 24f);
                contentY += UxHdAccount;
            }

            if (statusFits)
            {
                UxVipTabsParts.Display(new Rect(contentRect.x, contentY, contentRect.width, statusHeight), VipStatusText, statusPixels, statusColor, statusAnchor, true, statusPixels);
            }
            else
            {
                UxVipTabsParts.Para(new Rect(contentRect.x, contentY, contentRect.width, 0f), VipStatusText, statusSize, statusColor, statusAnchor, true, 2);
            }

            contentY += statusHeight + 4f;
            // Loc.T translates the template before the cached date is inserted, and the result is
            // wrapped with Loc.Raw.
            UxFont.Text(new Rect(contentRect.x, contentY, contentRect.width, 16f), Loc.Raw(string.Format(Loc.T("Valid until: {0}"), UxVtValidUntil())), compact ? 13 : 14, UxTokens.Muted, statusAnchor, false, 13);
            contentY += validGap;
            // The body is drawn only if it fits with 1 px of tolerance. The eyebrow needs further
            // room of its own; when it doesn't fit it is dropped while the body still draws.
            if (showsTerms && contentY + bodyHeight <= contentRect.yMax + 1f)
            {
                if (eyebrowHeight > 0f && contentY + eyebrowHeight + bodyHeight <= contentRect.yMax + 1f)
                {
                    // The chip is the label width plus 40 px, capped at the content width.
                    var eyebrowW = Mathf.Min(contentRect.width, Mathf.Ceil(UxFont.DisplayWidth("VIP MONTHLY", 1.5f)) + 40f);
                    var eyebrow = UxDraw.Snap(new Rect(contentRect.center.x - eyebrowW / 2f, contentY, eyebrowW, 24f));
                    UxVipDeskParts.Chip(eyebrow, false);
                    UxDraw.PixelsCentered(new Vector2(eyebrow.x + UxSdSep, eyebrow.center.y), "gem", 1f);
                    UxVipTabsParts.Display(UnityEngine.Rect.MinMaxRect(eyebrow.x + 20f, eyebrow.y, eyebrow.xMax - 6f, eyebrow.yMax), "VIP MONTHLY", 1.5f, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 1.5f);
                    contentY += eyebrowHeight;
                }

                UxVipTabsParts.ParaFirstFit(new Rect(contentRect.x, contentY, contentRect.width, 0f), bodyCandidates, 13, terms ? UxTokens.Gold : UxTokens.Muted, statusAnchor, false, bodyMaxLines);
            }

            var actionPixels = compact ? 1.25f : 1.5f;
            // Signed-out users get sign-in and options buttons, and the early return keeps the
            // purchase buttons from drawing.
            if (!VipSignedIn)
            {
                if (UxVtButton(infoRect, "SIGN IN", UxDraw.Kind.Primary, true, actionPixels))
                    VipSignIn();
                if (UxVtButton(actionRect, "SEE OPTIONS", UxDraw.Kind.Secondary, true, actionPixels))
                    VipTab(0);
                return;
            }

            // Subscribers with store access get the manage-portal button. Everyone else gets the
            // monthly offer, labelled renew or subscribe depending on whether VIP is active.
            if (VipSubscribed && VipStoreAllowed)
            {
                UxVtPortalButton(infoRect, actionPixels);
            }
            else
            {
                UxVtBuyButton(infoRect, "vip_month", VipActive ? "RENEW EVERY MONTH" : "SUBSCRIBE TO VIP", UxDraw.Kind.Premium, actionPixels);
            }

            // The 30-day pass always draws for signed-in users. It turns secondary when the portal
            // button is shown, so only one premium button appears.
            UxVtBuyButton(actionRect, "vip_pass", "BUY 30 DAYS", VipSubscribed && VipStoreAllowed ? UxDraw.Kind.Secondary : UxDraw.Kind.Premium, actionPixels);
        }

        /// <summary>
        /// Fills an offer from the product kind and label, then draws it. A click either starts
        /// sign-in or opens the store for that offer's kind and plays the UI sound.
        /// </summary>
        private void UxVtBuyButton(Rect r, string kind, string label, UxDraw.Kind look, float labelPx)
        {
            UxVipOffer o;
            // Starts from a default value so no field comes from an earlier offer.
            o = default(UxVipOffer);
            UxVipBuyOffer(ref o, kind, label, true);
            if (!UxVtButton(r, o.Label, look, o.Active, labelPx, o.Tone))
                return;

            // Sign-in takes precedence; the store and sound are skipped.
            if (o.SignIn) { VipSignIn(); return; }
            Store.Open(o.Kind);
            Sfx.Play("ui", 0.6f, 0.08f);
        }

        private void UxVtPortalButton(Rect r, float labelPx)
        {
            // Refetch the status before the portal opens; not for VIP review.
            if (VipReviewActive == false) StoreCatalog.PreparePortal(false);
            // The button is clickable only when not loading and the fetch has failed (to allow a
            // retry), review is active, or a portal URL is ready.
            var loading = StoreCatalog.PortalLoading;
            var failed = StoreCatalog.PortalError != null && StoreCatalog.PortalError != "";
            var open = loading == false && (failed || VipReviewActive || (StoreCatalog.PortalUrl ?? "") != "");
            var outcomeLabel = loading ? "LOADING..." : failed ? "TRY AGAIN" : "MANAGE SUBSCRIPTION";
            if (!UxVtButton(r, outcomeLabel, UxDraw.Kind.Secondary, open, labelPx))
                return;

            // After a failure, a click retries with PreparePortal(true) instead of opening
            // anything.
            if (failed) { StoreCatalog.PreparePortal(true); return; }
            StoreCatalog.OpenUrl(StoreCatalog.PortalUrl);
            // The URL is cleared once opened, so the next click cannot reopen the same one without
            // a fresh prepare.
            StoreCatalog.PortalUrl = null;
        }

        private void UxVtMineDays(Rect r, bool compact)
        {
            UxDraw.Panel(r, UxVtBracket(compact));
            var headerH = UxVtTitle(r, "VIP DAYS", compact, TextAnchor.MiddleLeft, 0f);
            var titleInset = compact ? 10f : 12f;
            var numberTop = headerH + (compact ? 3f : 8f);
            var me = StoreCatalog.Data != null ? StoreCatalog.Data.me : null;
            // Counts are known only when the user is signed in and user data is present.
            var countsKnown = VipSignedIn && me != null;
            var days = countsKnown ? Mathf.Max(0, StoreCatalog.VipDays) : 0;
            // Fills the rail as a share of 90 days; forever VIP fills it completely. For example,
            // 45 days gives 0.5, and 120 clamps to 1.
            var fraction = VipForever ? 1f : Mathf.Clamp01(days / 90f);

            var bigSize = compact ? VipGlyphSize07 : (r.height >= 230f ? 36 : 30);
            var smallSize = compact ? 15 : 20;
            var numberH = Mathf.Ceil(bigSize * 1.25f);
            // Shows "-" when signed in but the count is unknown, and "0" when signed out.
            var numberText = countsKnown ? days.ToString() : VipSignedIn ? "-" : "0";
            var ofText = " / 90";
            var bigWidth = UxFont.Width(numberText, bigSize, true);
            var smallWidth = UxFont.Width(ofText, smallSize, true);
            // Centers the big number and " / 90" as one run of text.
            var numberLeft = r.center.x - (bigWidth + smallWidth) / 2f;
            UxFont.Text(new Rect(numberLeft, numberTop, bigWidth + 2f, numberH), Loc.Raw(numberText), bigSize, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
            // Lowers the smaller text by 36% of the size difference so it sits near the big
            // digits' baseline. For example, sizes 30 and 20 give round(3.6) = 4.
            var smallDrop = Mathf.Round((bigSize - smallSize) * 0.36f);
            UxFont.Text(new Rect(numberLeft + bigWidth, numberTop + smallDrop, smallWidth + 2f, numberH), Loc.Raw(ofText), smallSize, UxTokens.Muted, TextAnchor.MiddleLeft, true, 13);

            var trackY = numberTop + numberH + (compact ? 2f : 8f);
            var trackPad = titleInset;
            var trackH = compact ? 12f : 16f;
            var nodePixels = compact ? 1.5f : 2f;
            var trackRect = UxDraw.Snap(new Rect(r.x + trackPad + 4f, trackY, r.width - trackPad * 2f - 8f, trackH));

            var motionOff = UxMotion.Reduced || PauseReducedMotion;
            // Eases from 0 to 1 over 0.6 starting at vipTabAt; with reduced motion the rail shows
            // full progress at once.
            var eased = motionOff ? 1f : UxMotion.Decelerate(UxMotion.Progress(vipTabAt, 0.6f));
            // Start at day zero and sweep through the purchased rail.
            var shown = fraction * eased;
            UxVipTabsParts.Track(trackRect, shown, UxVtDayNodes, nodePixels);

            var labelsY = trackY + trackH + (compact ? 2f : 3f);
            UxFont.Text(new Rect(trackRect.x - 2f, labelsY, UxHdAccount, 16f), Loc.Raw("0"), 13, UxTokens.Muted, TextAnchor.MiddleLeft, true, 13);

            // Node i is placed at its UxVtDayNodes fraction of the track and labelled (i+1)*30.
            for (var i = 0; i < UxVtDayNodes.Length; i++)
            {
                // The last day is drawn gold; the others stay muted.
                var nodeLeft = trackRect.x + trackRect.width * UxVtDayNodes[i];
                var dayLabel = ((i + 1) * 30).ToString();
                var dayFinish = i == UxVtDayNodes.Length - 1;
                var color = dayFinish ? UxTokens.Gold : UxTokens.Muted;
                var anchor = dayFinish ? TextAnchor.MiddleRight : TextAnchor.MiddleCenter;
                // The last label is right-aligned to end at its node so it stays inside the panel;
                // the other labels are centered in a 32 px box.
                var labelLeft = dayFinish ? nodeLeft - 32f : nodeLeft - 16f;
                UxFont.Text(new Rect(labelLeft, labelsY, 32f, 16f), Loc.Raw(dayLabel), 13, color, anchor, true, 13);
            }

            // Detail lines below the track, kept inside the bottom inset.
            var detailY = labelsY + (compact ? 15f : 16f) + (compact ? 4f : 10f);
            var detailRect = UnityEngine.Rect.MinMaxRect(r.x + titleInset, detailY, r.xMax - titleInset, r.yMax - (compact ? 6 : 10));
            var leadSize = compact ? 13 : 14;
            var guarantee = VipForever ? UxVtLeadForever : UxVtLeadDays;
            // Counts the 13-size lines that fit in the detail area, never fewer than one.
            var maxLines = Mathf.Max(1, Mathf.FloorToInt(detailRect.height / UxVipTabsParts.Pitch(13)));

            var guaranteeHeight = UxVipTabsParts.ParaFirstFit(new Rect(detailRect.x, detailRect.y, detailRect.width, 0f), guarantee, leadSize, UxTokens.Ivory, TextAnchor.MiddleCenter, true, Mathf.Min(2, maxLines));
            var portalText = VipPortalMessage;
            // Chooses the second line by priority: a portal message, then a sign-in prompt, then
            // nothing for forever VIP, otherwise a note about consecutive days.
            var secondLine = portalText.Length > 0 ? portalText : VipSignedIn == false ? "Sign in to count your VIP days." : VipForever ? null : "Consecutive days are not required.";
            // Counts the lines left after the guarantee and a 4 px gap. The line is drawn only if
            // at least one fits, and uses at most three.
            var remaining = Mathf.FloorToInt((detailRect.height - guaranteeHeight - 4f) / UxVipTabsParts.Pitch(13));
            if (secondLine != null && remaining > 0)
            {
                UxVipTabsParts.Para(new Rect(detailRect.x, detailRect.y + guaranteeHeight + 4f, detailRect.width, 0f), secondLine, 13, portalText.Length > 0 ? UxTokens.Gold : (VipSignedIn == false ? UxTokens.Violet300 : UxTokens.Muted), TextAnchor.MiddleCenter, false, Mathf.Min(3, remaining));
            }
        }

        private void UxVtMineEnds(Rect r, bool compact)
        {
            UxDraw.Panel(r, UxVtBracket(compact));
            var headerH = UxVtTitle(r, "WHEN VIP ENDS", compact, TextAnchor.MiddleLeft, 0f);
            var titleInset = compact ? 10f : 12f;
            var footerH = compact ? 28f : 30f;
            // The action bar mirrors the left cut: same height and the same
            // distance from the bottom edge.
            var footerRect = new Rect(r.x + titleInset, r.yMax - (compact ? 6 : 10) - footerH, r.width - titleInset * 2f, footerH);
            var bodyTop = headerH + (compact ? 5f : 8f);
            var bodyRect = UnityEngine.Rect.MinMaxRect(r.x + titleInset, bodyTop, r.xMax - titleInset, r.yMax - (compact ? 6 : 10));

            var rowGap = 14f;
            var titleSize = compact ? 13 : 14;
            var bulletCenter = 4f;
            var gap = compact ? 4f : 8f;

            // Size the pages from row heights that do not depend on the page;
            // a view that pages leaves room for the pager below the rows.
            var contentWidth = bodyRect.width - rowGap;
            var fullH = bodyRect.height;
            // Body height when the pager footer is reserved, stopping 4 px above the footer.
            var pagedH = footerRect.y - 4f - bodyRect.y;
            uxVtEndPages = UxVtPackEnds(contentWidth, titleSize, gap, fullH, pagedH);
            // Paging is recomputed every draw, so the page is clamped in case the page count has
            // shrunk.
            uxVtEndPage = Mathf.Clamp(uxVtEndPage, 0, uxVtEndPages - 1);
            var firstRow = uxVtEndFirst[uxVtEndPage];
            // A page ends where the next page starts, or at the end of the copy on the last page.
            var lastRow = uxVtEndPage + 1 < uxVtEndPages ? uxVtEndFirst[uxVtEndPage + 1] : UxVtEndCopy.Length;

            var y = bodyRect.y;
            for (var i = firstRow; i < lastRow; i++)
            {
                // A null title marks a bullet-only row: smaller bullet, no title, and the copy in
                // gold.
                var bullet = UxVtEndTitles[i] == null;
                UxVipDeskParts.PixelsCentered(new Vector2(bodyRect.x + bulletCenter, y + UxVipTabsParts.Pitch(bullet ? 13 : titleSize) / 2f), "bullet", bullet ? 1.5f : 2f);
                if (bullet == false)
                {
                    y += UxVipTabsParts.Para(new Rect(bodyRect.x + rowGap, y, contentWidth, 0f), UxVtEndTitles[i], titleSize, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 2);
                }

                // Copy is limited to four lines and titles to two, matching what UxVtEndHeight
                // measures.
                y += UxVipTabsParts.Para(new Rect(bodyRect.x + rowGap, y, contentWidth, 0f), UxVtEndCopy[i], 13, bullet ? UxTokens.Gold : UxTokens.Muted, TextAnchor.MiddleLeft, false, 4);
                y += gap;
            }

            if (uxVtEndPages > 1)
                UxVtPager(footerRect, ref uxVtEndPage, uxVtEndPages);
        }

        // Greedily packs the rows into pages, returning how many it
        // emits. A row that would spill starts a new page.
        private int UxVtPackEnds(float width, int titleSize, float gap, float full, float withPager)
        {
            // Each row height already includes a trailing gap.
            var natural = 0f;
            for (var i = 0; i < UxVtEndCopy.Length; i++)
            {
                natural += UxVtEndHeight(i, width, titleSize, gap);
            }

            uxVtEndFirst[0] = 0;
            // The final gap is subtracted because no gap follows the last row; if everything fits
            // in the full height there is one page with uxVtEndFirst[0] = 0.
            if (natural - gap <= full)
            {
                return 1;
            }

            var pages = 1;
            var height = 0f;
            for (var i = 0; i < UxVtEndCopy.Length; i++)
            {
                var need = UxVtEndHeight(i, width, titleSize, gap);
                // Starts a new page when the current one is non-empty and the row, without its
                // trailing gap, would exceed withPager. For example, with withPager 100 and rows
                // of 40 (gap 8), the third row gives 80+40-8 = 112 and starts page two. An
                // oversized row still gets a page to itself, and once uxVtEndFirst is full, the
                // rows stay on the last page.
                if (height > 0f && height + need - gap > withPager && pages < uxVtEndFirst.Length)
                {
                    uxVtEndFirst[pages++] = i;
                    height = 0f;
                }

                height += need;
            }

            return pages;
        }

        /// <summary>
        /// Measures one row the way UxVtMineEnds draws it: the gap, up to two title lines at
        /// titleSize, and up to four copy lines at size 13.
        /// </summary>
        private float UxVtEndHeight(int i, float width, int titleSize, float gap)
        {
            var height = gap;
            if (UxVtEndTitles[i] != null)
                height += UxVipTabsParts.LineCount(UxVtEndTitles[i], width, titleSize, true, 2) * UxVipTabsParts.Pitch(titleSize);

            return height + UxVipTabsParts.LineCount(UxVtEndCopy[i], width, 13, false, 4) * UxVipTabsParts.Pitch(13);
        }
    }
}
