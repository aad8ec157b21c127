/*
 * Draws the HUD's mobile VIP tabs as immediate-mode GUI: the store offer picker, a paged benefits
 * list, the player's own VIP status, a gift flow and the aura campaign panel. Each method runs on
 * every GUI pass, reads shared fields such as vipMobileOffer06, vipMobileCategory06,
 * vipMobilePage06, vipGiftStep and vipFriend, and writes them back only when a control reports a
 * click. VipMobileNativeState06 decides whether in-app purchase buttons or the web checkout path
 * is drawn. The gift tab is a three-step state machine that advances across frames as StoreCatalog
 * reports lookup results.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Draws the store tab for the selected offer index j, which maps to soulreaper (0),
        /// monthly VIP (1), 30-day pass (2) or gift (3), as the item lookup below shows.
        /// </summary>
        private void VipMobileStore06(Rect v)
        {
            VipMobileIapState06 native = VipMobileNativeState06();
            // The default offer is chosen once, guarded by the flag. On the native platform it is
            // the pass (2) when the pass can be bought or retried, the class offer cannot be
            // bought, or VIP is already forever; otherwise it is 0. Off the native platform the
            // field keeps its current value.
            if (!vipMobileOfferInitialized06)
            {
                vipMobileOfferInitialized06 = true;
                if (native.platform)
                    vipMobileOffer06 = native.passCanBuy || native.passRetry || !native.classCanBuy || VipForever
                        ? 2 : 0;
            }
            VipMobileLayout09 L = vipArtLayout09;
            if (!L.Narrow) VipMobileHero07(L.Hero, true);
            VipSkin09(L.Right, "frame-gold");
            // A clicked tile becomes the selection inside the loop, so tiles drawn later in the
            // same pass already highlight the new choice.
            for (int i = 0; i < 4; i++)
                if (VipMobilePlan07(L.PlanHit(i), i, vipMobileOffer06 == i)) vipMobileOffer06 = i;
            int j = vipMobileOffer06;
            var items = StoreCatalog.Data?.items;
            // p is null when the catalog has not loaded, and StoreCatalog.Price then receives
            // null.
            var p = items == null ? null
                : j == 2 ? items.vip_pass : j == 1 ? items.vip_month : j == 0 ? items.soulreaper : items.vip_gift;
            // The plan picker replaces the single price and buy button only on the web path, for
            // the monthly offer, when ShowStripeVipPlans is set.
            bool planPicker = !native.platform && j == 1 && ShowStripeVipPlans;
            // Native prices exist only for offers 0 and 2, so native offers 1 and 3 show an empty
            // price.
            string price = planPicker ? "" : native.platform ? (j == 2 ? native.passPrice : j == 0 ? native.classPrice : "") : StoreCatalog.Price(p);
            string act = j == 2 ? "BUY" : j == 1 ? (VipSubscribed ? VipSubscriptionLabel : "SUBSCRIBE")
                : j == 0 ? (VipForever ? "OWNED" : "BUY") : "GIFT";
            // Buying is disabled only when the player already owns the selected item: forever VIP
            // for offer 0, or an active subscription for offer 1.
            bool canBuy = !((j == 0 && VipForever) || (j == 1 && VipSubscribed));
            string note = native.platform
                ? (j == 0 || j == 2 ? Loc.Raw(Loc.T(j == 0 ? "Forever" : "No automatic renewal") + "\nApp Store") : "UNAVAILABLE IN APP")
                : !VipStoreAllowed ? "Purchases are unavailable in this app."
                : Loc.Raw(Loc.T(VipCompactTags[j]) + "\n" + Loc.T(planPicker ? "1, 3 or 12 months by card" : VipProductNote(j)));
            string terms = note;
            // The web soulreaper offer swaps its note for a one-purchase line followed by the
            // payment methods.
            if (!native.platform && VipStoreAllowed && j == 0)
                terms = Loc.Raw(Loc.T("Forever - one purchase") + "\n" + Loc.T(VipPaymentMethods));
            // The fit check runs with the long terms. When the monthly web offer does not fit the
            // full finance layout, its terms are shortened to the tag plus "Monthly by card"
            // before drawing.
            L.FullFinance = VipFullFinanceFits09(L, price, terms, !native.platform && j == 1);
            if (!planPicker && !native.platform && VipStoreAllowed && j == 1 && !L.FullFinance)
                terms = Loc.Raw(Loc.T(VipCompactTags[j]) + "\n" + Loc.T("Monthly by card"));
            if (!L.Condensed) VipCornerAccents04(L.Detail, Art.Hex("d9ad5d"));
            string title = j == 2 ? "30 DAYS" : j == 1 ? (planPicker ? "VIP PLANS" : "MONTHLY VIP")
                : j == 0 ? "SOULREAPER" : Loc.Raw(Loc.Pt ? "VIP PRESENTE" : "GIFT VIP");
            // A Portuguese gift title or a small layout uses size 11; every other case uses 12.
            int titleSize = j == 3 && Loc.Pt ? 11 : L.Small ? 11 : 12;
            if (!L.Condensed)
            {
                VipGameText09(L.Title, title, titleSize, true, VIvory);
                VR(L.TitleRule(0), Art.Hex("d9ad5d"));
                VR(L.TitleRule(1), Art.Hex("d9ad5d"));
            }
            if (L.FullFinance)
            {
                // The perks rect runs from the left edge of perk 0 to the right edge of perk 2,
                // using perk 0's y and height. For example, x.x = 10 and z.xMax = 310 give a width
                // of 300.
                Rect x = L.Perk(0), z = L.Perk(2);
                VipMobilePerks07(new Rect(x.x, x.y, z.xMax - x.x, x.height), j);
                VR(L.FinanceTop, Art.Hex("715b40"));
                VR(L.FinanceBottom, Art.Hex("715b40"));
                VR(L.FinanceDivider(0), Art.Hex("715b40"));
                VR(L.FinanceDivider(1), Art.Hex("715b40"));
            }
            VipArtIcon09(L.Crown, j == 3 ? "gift" : j == 0 ? "skull" : "crown");
            if (!planPicker) VipMobilePrice09(L.Price, price, !native.platform && j == 1);
            VipMobileTerms09(L.Terms, terms);
            // The primary button is the native purchase button, the plan picker button, or the web
            // buy button keyed by MobileOfferKeys06[j]. The gift flag is passed as j == 3.
            if (native.platform) VipMobileNativePurchase06(L.PrimaryHit, j, native);
            else if (planPicker) VipStripePlansButton(L.PrimaryHit);
            else VipMobileBuy07(L.PrimaryHit, MobileOfferKeys06[j], act, j == 3, canBuy);
            // The primary hit rect is recorded under "purchase" whichever of the three buttons was
            // drawn.
            VipMobileRecord06("purchase", L.PrimaryHit);
            if (VipMobileAction06(L.SecondaryHit, "Details", "details", false, true))
                VipMobileOpenSheet06(VipMobileSheet06.Product);
        }

        /// <summary>
        /// Draws the benefits tab: three category tabs, a paged perk list sized to fit the
        /// available height, and a bottom row of controls.
        /// </summary>
        private void VipMobileBenefits06(Rect v)
        {
            // Three tabs share the width minus two 8px gaps. A width of 316 gives tabs of 100 at
            // x, x+108 and x+216.
            float tabWidth = (v.width - 16f) / 3f;
            for (int i = 0; i < 3; i++)
                if (VipMobileAction06(new Rect(v.x + i * (tabWidth + 8f), v.y, tabWidth, 44f), VipCompactPerkTitles[i], "benefit-category:" + i, i == vipMobileCategory06, true))
                {
                    // Changing category resets the page, because page boundaries differ between
                    // categories.
                    vipMobileCategory06 = i;
                    vipMobilePage06 = 0;
                }

            string[] items = VipCompactPerks[vipMobileCategory06];
            float available = v.height - 104f, textWidth = v.width - 56f;
            // The reused list is rebuilt every pass and holds the first item index of each page.
            var pages = vipMobilePages06;
            pages.Clear();
            pages.Add(0);
            float used = 0;
            for (int i = 0; i < items.Length; i++)
            {
                float height = Mathf.Max(20f, VipCompactHeight(items[i], textWidth, 14));
                // The used > 0 test puts at least one item on every page, even one taller than the
                // space. Example: with available = 200 the limit is 192 and each item is 60 high.
                // used goes 0, 66, 132; the third item fits (132+60 = 192) and used becomes 198;
                // the fourth starts a new page at index 3.
                if (used > 0 && used + height > available - 8f)
                {
                    pages.Add(i);
                    used = 0;
                }
                used += height + 6f;
            }
            // The stored page is clamped because the page count can shrink after a resize or a
            // category change.
            vipMobilePage06 = Mathf.Clamp(vipMobilePage06, 0, pages.Count - 1);
            int first = pages[vipMobilePage06];
            // last is exclusive: it is the next page's first index, or the item count on the final
            // page.
            int last = vipMobilePage06 + 1 < pages.Count ? pages[vipMobilePage06 + 1] : items.Length;
            Rect content = new Rect(v.x, v.y + 52f, v.width, available);
            VipMobileCard09(content);
            float y = content.y + 4f;
            for (int i = first; i < last; i++)
            {
                // Heights are recomputed with the same formula as in the pagination pass, so the
                // drawn items match the page split.
                float height = Mathf.Max(20f, VipCompactHeight(items[i], textWidth, 14));
                VipArtIcon09(new Rect(v.x + 12f, y + 2f, 18f, 18f), vipMobileCategory06 == 0 ? "skull" :
                    vipMobileCategory06 == 1 ? "inventory" : "crown");
                VipMobileText06(new Rect(v.x + 40f, y, textWidth, height), items[i], 14, false, VMuted, true);
                y += height + 6f;
            }
            float controls = v.yMax - 44f;
            // Previous and next are enabled only inside the page range, so the page index cannot
            // leave the list. CHOOSE VIP switches to tab 0.
            if (VipMobileAction06(new Rect(v.x, controls, 44f, 44f), "<", "benefits-previous", false, vipMobilePage06 > 0)) vipMobilePage06--;
            VipMobileText06(new Rect(v.x + 52f, controls, 96f, 44f), Loc.Raw((vipMobilePage06 + 1) + " / " + pages.Count), 12);
            if (VipMobileAction06(new Rect(v.x + 140f, controls, 44f, 44f), ">", "benefits-next", false, vipMobilePage06 + 1 < pages.Count)) vipMobilePage06++;
            if (VipMobileButton07(new Rect(v.x + 196f, controls, v.width - 196f, 44f), "CHOOSE VIP", true)) VipTab(0);
        }

        /// <summary>
        /// Draws the player's VIP status card: status text, expiry date, a 90-day progress bar, and
        /// a row of three action buttons below the card.
        /// </summary>
        private void VipMobileMine06(Rect v)
        {
            // The card height is capped at 148 and also leaves 52px for the 8px gap and the 44px
            // button row.
            Rect status = new Rect(v.x, v.y, v.width, Mathf.Min(148f, v.height - 52f));
            VipMobileCard09(status);
            VipHero(new Rect(status.x + 8f, status.y + 8f, 88f, Mathf.Min(120f, status.height - 16f)), 4);
            float x = status.x + 112f, w = status.width - 128f;
            VipMobileText06(new Rect(x, status.y + 6f, w, 24f), VipStatusText, 14, true,
                VipActive && !VipSubscriptionPaymentPending ? Art.Hex("8affc0") : VGold, true);
            var me = StoreCatalog.Data?.me;
            // Shows "-" when the player is signed out, VIP is inactive, data is missing or
            // vipUntil <= 0. Otherwise the Unix milliseconds are converted to local time and
            // formatted day-first for Portuguese and month-first otherwise.
            string until = !VipSignedIn || !VipActive || me == null || me.vipUntil <= 0 ? "-"
                : System.DateTimeOffset.FromUnixTimeMilliseconds(me.vipUntil).ToLocalTime()
                    .ToString(Loc.Pt ? "dd/MM/yyyy" : "MM/dd/yyyy");
            VipMobileText06(new Rect(x, status.y + 28f, w, 18f), Loc.Raw(string.Format(Loc.T("Valid until: {0}"), until)), 12, false, VMuted);
            // Negative day counts display as 0. The bar below uses vipDays / 90 clamped to 0..1,
            // so 45 days fills half and 120 fills it completely.
            string days = VipSignedIn && me != null ? Mathf.Max(0, me.vipDays).ToString() : "-";
            VipMobileText06(new Rect(x, status.y + 48f, w, 22f), Loc.Raw(string.Format(Loc.T("VIP days: {0} / 90"), days)), 14);
            Rect progress = new Rect(x, status.y + 76f, w, 4f);
            VR(progress, Art.Hex("29304a"));
            float progressTotal = VipSignedIn && me != null ? Mathf.Clamp01(me.vipDays / 90f) : 0f;
            VR(new Rect(progress.x, progress.y, progress.width * progressTotal, progress.height), VViolet);
            // The status height is min(148, v.height - 52), so this extra line appears only when
            // v.height is at least 160.
            if (status.height >= 108f)
                VipMobileText06(new Rect(x, status.y + 86f, w, 18f),
                    VipForever ? "The Soulreaper is yours forever." : "Consecutive days are not required.",
                    12, false, VMuted);

            float actionWidth = (v.width - 16f) / 3f;
            float actionY = status.yMax + 8f;
            var native = VipMobileNativeState06();
            // The native path draws pass purchase, restore (enabled only when restore is possible
            // and nothing is busy) and details. It then returns so the web buttons are not drawn.
            if (native.platform)
            {
                VipMobileNativePurchase06(new Rect(v.x, actionY, actionWidth, 44f), 2, native);
                VipMobileButton07(new Rect(v.x + actionWidth + 8f, actionY, actionWidth, 44f), "RESTORE PURCHASES",
                    true, native.canRestore && !native.busy);
                if (VipMobileAction06(new Rect(v.x + (actionWidth + 8f) * 2f, actionY, actionWidth, 44f), "DETAILS", "mine-details", false, true))
                    VipMobileOpenSheet06(VipMobileSheet06.Expiry);
                return;
            }
            // The web primary slot shows sign-in when signed out, the subscription portal when
            // subscribed and the store is allowed, and otherwise a monthly buy that is disabled
            // while subscribed. Its rect is recorded in all three cases.
            if (!VipSignedIn)
            {
                if (VipMobileButton07(new Rect(v.x, actionY, actionWidth, 44f), "SIGN IN", true)) VipSignIn();
            }
            else if (VipSubscribed && VipStoreAllowed)
                VipMobilePortal07(new Rect(v.x, actionY, actionWidth, 44f), false);
            else VipMobileBuy07(new Rect(v.x, actionY, actionWidth, 44f), "vip_month",
                VipSubscribed ? VipSubscriptionLabel : "SUBSCRIBE", false, !VipSubscribed);
            VipMobileRecord06("mine-primary", new Rect(v.x, actionY, actionWidth, 44f));
            // The second slot buys the 30-day pass when signed in. When signed out it offers a
            // jump to the store tab instead.
            if (VipSignedIn) VipMobileBuy07(new Rect(v.x + actionWidth + 8f, actionY, actionWidth, 44f), "vip_pass", "30 DAYS", false);
            else if (VipMobileAction06(new Rect(v.x + actionWidth + 8f, actionY, actionWidth, 44f), "SEE OPTIONS", "store-tab", false, true)) VipTab(0);
            if (VipMobileAction06(new Rect(v.x + (actionWidth + 8f) * 2f, actionY, actionWidth, 44f), "DETAILS", "mine-details", false, true))
                VipMobileOpenSheet06(VipMobileSheet06.Expiry);
        }

        private void VipMobileGift06(Rect v)
        {
            // The gift panel is capped at 208px high, and the layout offsets below are tuned to
            // that cap.
            v.height = Mathf.Min(v.height, 208f);
            // On the native platform gifting is not offered, so only an info card and a button
            // back to the store are drawn.
            if (VipMobileNativeState06().platform)
            {
                VipMobileCard09(v);
                VipArtIcon09(new Rect(v.x + 16f, v.y + 16f, 40f, 40f), "gift");
                VipMobileText06(new Rect(v.x + 72f, v.y + 12f, v.width - 88f, 32f), "GIFT VIP", 14, true);
                VipMobileText06(new Rect(v.x + 16f, v.y + 48f, v.width - 32f, 36f),
                    "Purchases are unavailable in this app.", 14, false, VMuted, true);
                if (VipMobileButton07(new Rect(v.x + 16f, v.yMax - 52f, v.width - 32f, 44f), "SEE OPTIONS", true)) VipTab(0);
                return;
            }
            // The left column is 31% of the width, clamped to 180–240. A width of 600 gives 186
            // and a width of 900 gives 240; the form takes the rest after a 16px gap.
            float left = Mathf.Clamp(v.width * 0.31f, 180f, 240f);
            float formX = v.x + left + 16f;
            float formW = v.width - left - 16f;

            Rect leftFrame = new Rect(v.x, v.y, left, v.height);
            VipMobileCard09(leftFrame);
            // Panels shorter than 176px use a smaller icon and pull the price and text upward.
            bool tight = v.height < 176f;
            VipArtIcon09(new Rect(leftFrame.x + 12f, leftFrame.y + 10f, tight ? 24f : 32f, tight ? 24f : 32f), "gift");
            VipMobileText06(new Rect(leftFrame.x + 52f, leftFrame.y + 8f, left - 64f, tight ? 24f : 36f), "30 DAYS OF VIP", 14, true, VIvory, true);
            string price = StoreCatalog.Price(StoreCatalog.Data?.items?.vip_gift);
            VipMobilePrice09(new Rect(leftFrame.x + 12f, leftFrame.y + (tight ? 34f : 42f), left - 24f, 26f), price, false, 21);
            VipMobileText06(new Rect(leftFrame.x + 12f, leftFrame.y + (tight ? 64f : 70f), left - 24f, 48f),
                "30 days for another account. No automatic renewal.", 12, false, VMuted, true);
            if (VipMobileAction06(new Rect(leftFrame.x + 12f, leftFrame.yMax - 44f, left - 24f, 44f), "DETAILS", "gift-details", false, true))
            {
                // Pointing the offer at the gift index (3) makes the product sheet describe the
                // gift.
                vipMobileOffer06 = 3;
                VipMobileOpenSheet06(VipMobileSheet06.Product);
            }

            // vipGiftStep 0 is recipient entry, 1 is confirmation, and any other value is treated
            // as payment.
            string heading = vipGiftStep == 0 ? "1. RECIPIENT" : vipGiftStep == 1 ? "2. CONFIRM ACCOUNT" : "3. PAYMENT";
            VipMobileText06(new Rect(formX, v.y, formW, 24f), heading, 14, true, VGold);
            float actionY = v.yMax - 44f, buttonW = (formW - 8f) / 2f;
            // Finding a recipient needs sign-in, an allowed and open store, review mode or an
            // available Store, a trimmed name of at least 2 characters, and no lookup already in
            // progress.
            bool canFind = VipSignedIn && VipStoreAllowed && VipCatalogOpen && (VipReviewActive || Store.Available)
                && (vipFriend ?? "").Trim().Length >= 2 && !StoreCatalog.GiftAsking;
            if (vipGiftStep == 0)
            {
                // Under 160px the helper line below is hidden, so this label carries the error or
                // sign-in message instead.
                VipMobileText06(new Rect(formX, v.y + 26f, formW, 16f), v.height < 160f
                    ? !VipStoreAllowed ? "Purchases are unavailable in this app."
                        : !VipSignedIn ? "Sign in to send a gift."
                        : !string.IsNullOrEmpty(StoreCatalog.GiftError) ? StoreCatalog.GiftError : "Recipient's account name"
                    : "Recipient's account name", 12, false, VMuted);
                vipFriend = VipTextField(new Rect(formX, v.y + 44f, formW, 44f), vipFriend, 32, "vipfriend");
                string helper = !VipStoreAllowed ? "Purchases are unavailable in this app."
                    : !VipSignedIn ? "Sign in to send a gift."
                    : !string.IsNullOrEmpty(StoreCatalog.GiftError) ? StoreCatalog.GiftError
                    : "Find the recipient before payment.";
                if (v.height >= 160f)
                    VipMobileText06(new Rect(formX, v.y + 90f, formW, Mathf.Max(20f, actionY - v.y - 94f)),
                        helper, 14, false, VMuted, true);
                if (VipMobileAction06(new Rect(formX, actionY, buttonW, 44f), "BACK", "store-tab", false, true)) VipTab(0);
                Rect find = new Rect(formX + buttonW + 8f, actionY, buttonW, 44f);
                VipMobileRecord06("gift-find", find);
                if (VipMobileButton07(find, !VipSignedIn ? "SIGN IN" : StoreCatalog.GiftAsking ? "..." : "FIND", true, !VipSignedIn || canFind))
                {
                    if (!VipSignedIn) VipSignIn();
                    else
                    {
                        // Before sending the trimmed name, GUI keyboard focus is cleared, the
                        // mobile text input is closed and mobileEnter is reset.
                        GUI.FocusControl(null);
                        MobileText.Close();
                        mobileEnter = false;
                        StoreCatalog.PrepareGift((vipFriend ?? "").Trim());
                    }
                }
                // The flow advances to step 1 only when StoreCatalog holds a gift URL for exactly
                // the current trimmed name. This is checked every pass, so editing the name after
                // a lookup stops the step from advancing. Review mode never advances here.
                if (!VipReviewActive && VipCatalogOpen && !string.IsNullOrEmpty(StoreCatalog.GiftUrl) &&
                    StoreCatalog.GiftFriend == (vipFriend ?? "").Trim()) vipGiftStep = 1;
            }
            else
            {
                string confirmed = vipGiftStep == 1
                    ? Loc.Raw(string.Format(Loc.T("Account found: {0}. This account will receive 30 days of VIP."), vipFriend))
                    : "Complete payment in the secure checkout.";
                VipMobileText06(new Rect(formX, v.y + 28f, formW, 52f), confirmed, 14, false, VIvory, true);
                VipMobileText06(new Rect(formX, v.y + 80f, formW, 16f), VipPaymentMethods, 12, false, VMuted);
                // CHANGE does nothing in review mode. Otherwise it returns to step 0 and drops the
                // URL, so the old lookup cannot advance the flow again.
                if (VipMobileAction06(new Rect(formX, actionY, buttonW, 44f), "CHANGE", "change-recipient", false, true) && !VipReviewActive)
                {
                    vipGiftStep = 0;
                    StoreCatalog.GiftUrl = null;
                }
                // && binds tighter than ||: payment needs step 1 and the usual store conditions,
                // plus either review mode or a URL that matches the current name.
                bool canPay = vipGiftStep == 1 && VipSignedIn && VipStoreAllowed && VipCatalogOpen &&
                    (VipReviewActive || !string.IsNullOrEmpty(StoreCatalog.GiftUrl) && StoreCatalog.GiftFriend == (vipFriend ?? "").Trim());
                Rect pay = new Rect(formX + buttonW + 8f, actionY, buttonW, 44f);
                VipMobileRecord06("gift-pay", pay);
                // Label order is SIGN IN, then PAY, then WAITING at step 2, then
                // VipGiftAction(false). The button is enabled only for pay or sign-in.
                string payAction = !VipSignedIn ? "SIGN IN" : canPay ? "PAY" : vipGiftStep == 2 ? "WAITING" : VipGiftAction(false);
                if (VipMobileButton07(pay, payAction, true, canPay || !VipSignedIn))
                {
                    // After opening the checkout URL it is cleared and the step becomes 2. PAY is
                    // then disabled and shows WAITING, so the checkout cannot be reopened from
                    // this state.
                    if (!VipSignedIn) { VipSignIn(); return; }
                    StoreCatalog.OpenUrl(StoreCatalog.GiftUrl);
                    StoreCatalog.GiftUrl = null;
                    vipGiftStep = 2;
                }
            }
        }

        /// <summary>
        /// These properties forward to VipAuraAccount05, so the aura code reads freshness, state,
        /// busy flag, error and context through one set of names.
        /// </summary>
        private bool VipMobileAuraKnown06 => VipAuraAccount05.Fresh;
        private VipAuraAccount05.State VipMobileAuraState06 => VipAuraAccount05.Current;
        private bool VipMobileAuraBusy06 => VipAuraAccount05.Busy;
        private string VipMobileAuraError06 => VipAuraAccount05.Error;
        private bool VipMobileAuraContext06 => VipAuraAccount05.Available;

        /// <summary>
        /// Draws the aura campaign panel: a live hero preview, kill progress toward 20,000, status
        /// lines, and details, primary action and evolution buttons.
        /// </summary>
        private void VipMobileAura06(Rect v)
        {
            v.height = Mathf.Min(v.height, 208f);
            VipAuraViewOpened05();
            var me = VipMobileAuraState06;
            // Aura data counts as known only when it is fresh, present and error-free. Most
            // branches below test this before reading me.
            bool known = VipMobileAuraKnown06 && me != null && string.IsNullOrEmpty(VipMobileAuraError06);
            var phase = VipAuraCampaignPhase08(me, known);
            // The left column is a rounded third of the width and leaves 52px for the button row.
            // The hero's gold value comes from account kills only when the aura is owned, and is 0
            // otherwise.
            Rect muchaOwnerListing = new Rect(v.x, v.y, Mathf.Round(v.width * 0.33f), v.height - 52f);
            VipMobileCard09(muchaOwnerListing);
            VipMobileLiveHero09(Inset03(muchaOwnerListing, 4f, 4f), known && me.owned ? VipAuraAccount05.GoldFor(me.accountKills) : 0f);

            float infoX = muchaOwnerListing.xMax + 16f;
            float infoWidth = v.xMax - infoX;
            VipMobileText06(new Rect(infoX, v.y, infoWidth, 20f), "VIP AURA", 14, true);
            // Reward text precedence: no hero context while signed in, then error, then syncing,
            // then owned progress, then the unavailable, ended or acquisition text. Counts use
            // culture grouping, so 12345 shows as "12,345 / 20,000" in en-US and "12.345 / 20.000"
            // in pt-BR.
            string reward = (VipMobileAuraContext06 || !VipSignedIn)
                ? (string.IsNullOrEmpty(VipMobileAuraError06)
                    ? (known
                        ? (me.owned
                            ? Loc.Raw(me.accountKills.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo(Loc.Pt ? "pt-BR" : "en-US")) + " / " + 20000.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo(Loc.Pt ? "pt-BR" : "en-US")))
                            : me.acquiredAtMs > 0 ? "Your aura is currently unavailable." : phase == AuraCampaignPhase08.Closed ? "Campaign ended." : VipAuraAcquisitionLine10(me, known))
                        : "Synchronizing aura...")
                    : VipMobileAuraError06)
                : "Enter a hero to view your aura.";
            VipMobileText06(new Rect(infoX, v.y + 20f, infoWidth, 24f), reward,
                known && me.owned && string.IsNullOrEmpty(VipMobileAuraError06) ? 18 : 14, true, VGold, true);
            // Owned auras show PERMANENT, VIP REQUIRED, EQUIPPED or UNEQUIPPED. A free-trial
            // acquisition reason asks for a paid plan.
            string status = known && me.owned
                ? (me.frozen ? "PERMANENT" : !me.canEquip ? "VIP REQUIRED" : me.equipped ? "EQUIPPED" : "UNEQUIPPED")
                : phase == AuraCampaignPhase08.Closed ? "Aura not earned."
                : known && !me.owned && VipAuraAccount05.AcquisitionReason(me) == "free_trial" ? "Choose a paid VIP plan."
                : VipAuraAccountCopy08(phase);
            VipMobileText06(new Rect(infoX, v.y + 46f, infoWidth, 18f), status, 12, false, VMuted);
            Rect progress = new Rect(infoX, v.y + 68f, infoWidth, 4f);
            VR(progress, Art.Hex("29304a"));
            // The bar fills by kills / 20000 clamped to 0..1, so 5,000 kills fills a quarter.
            if (known && me.owned) VR(new Rect(progress.x, progress.y, progress.width * Mathf.Clamp01(me.accountKills / 20000f), 4f), VViolet);
            VipMobileText06(new Rect(infoX, v.y + 76f, infoWidth, 16f),
                phase == AuraCampaignPhase08.Active ? "20,000 kills - ends January 3, 2027" : VipAuraDeadline08(phase), 12, false, VMuted);
            if (v.height >= 160f) VipMobileText06(new Rect(infoX, v.y + 94f, infoWidth, 16f),
                "Earned appearance stays, even without VIP.", 12, false, VMuted);

            float actionY = v.yMax - 44f;
            Rect details = new Rect(v.x, actionY, muchaOwnerListing.width, 44f);
            if (VipMobileAction06(details, "DETAILS", "aura-details", false, true))
                VipMobileOpenSheet06(VipMobileSheet06.AuraRules);
            // The primary button takes 54% of the info width, clamped to 180–256. The evolution
            // button gets the remainder after an 8px gap.
            float primaryWidth = Mathf.Clamp(infoWidth * 0.54f, 180f, 256f);
            Rect primary = new Rect(infoX, actionY, primaryWidth, 44f);
            VipMobileAuraAction06(primary);
            if (VipMobileAction06(new Rect(primary.xMax + 8f, actionY, infoWidth - primaryWidth - 8f, 44f), "EVOLUTION", "aura-evolution", false, true))
                VipMobileOpenSheet06(VipMobileSheet06.AuraEvolution);
        }

        /// <summary>
        /// Returns a new state with only the three strings set to empty. Every other field keeps
        /// the type's defaults.
        /// </summary>
        private VipMobileIapState06 VipMobileNativeState06()
        {
            return new VipMobileIapState06 { classPrice = "", passPrice = "", message = "" };
        }

        /// <summary>
        /// Only offers 0 and 2 get a purchase button; any other offer shows a disabled UNAVAILABLE
        /// action. Label precedence is OWNED, SIGN IN, TRY AGAIN, then BUY.
        /// </summary>
        private void VipMobileNativePurchase06(Rect r, int offer, VipMobileIapState06 state)
        {
            switch (offer)
            {
                case 0:
                case 2:
                    var currentVip = offer == 0 && VipForever;
                    bool retryable = offer == 0 ? state.classRetry : state.passRetry;
                    bool canBuy = offer == 0 ? state.classCanBuy : state.passCanBuy;
                    var action = currentVip ? "OWNED"
                        : !VipSignedIn ? "SIGN IN" : retryable ? "TRY AGAIN" : "BUY";
                    // Enabled when the item is not owned and nothing is busy, and either sign-in
                    // is needed, a retry is allowed or the state says it can be bought. A click
                    // while signed out opens sign-in.
                    if (VipMobileButton07(r, action, true, !currentVip && !state.busy && (!VipSignedIn || retryable || canBuy)))
                    {
                        if (!VipSignedIn) { VipSignIn(); return; }
                        return;
                    }
                    break;
                default:
                    VipMobileAction06(r, "UNAVAILABLE", "purchase-unavailable", false, false);
                    break;
            }
        }

        /// <summary>
        /// Draws the aura primary button. The first matching case draws its button and returns, so
        /// the order of the checks sets which state wins.
        /// </summary>
        private void VipMobileAuraAction06(Rect r)
        {
            var me = VipMobileAuraState06;
            bool known = VipMobileAuraKnown06 && me != null;
            string failure = VipMobileAuraError06;
            VipMobileRecord06("aura-primary", r);
            // With no hero context while signed in, BACK closes the VIP panel by clearing vipOpen.
            // The return runs whether or not the button was clicked.
            if (!VipMobileAuraContext06 && VipSignedIn)
            {
                if (VipMobileButton07(r, "BACK", true)) vipOpen = false; return;
            }
            if (!string.IsNullOrEmpty(failure))
            {
                if (VipMobileButton07(r, "RETRY", true, !VipMobileAuraBusy06)) VipAuraAccount05.Refresh();
                return;
            }
            if (!known) { VipMobileButton07(r, "LOADING", false, false); return; }
            var phase = VipAuraCampaignPhase08(me, known);
            if (phase == AuraCampaignPhase08.Unknown) { VipMobileButton07(r, "SYNCHRONIZING", false, false); return; }
            // An aura acquired but not owned, or owned but unequippable after the campaign closed,
            // offers a refresh.
            if ((!me.owned && me.acquiredAtMs > 0) || (me.owned && !me.canEquip && phase == AuraCampaignPhase08.Closed))
            {
                if (VipMobileButton07(r, "RETRY", true, !VipMobileAuraBusy06)) VipAuraAccount05.Refresh();
                return;
            }
            string reason = VipAuraAccount05.AcquisitionReason(me);
            if (!me.owned && (phase == AuraCampaignPhase08.Closed || reason == "closed")) { VipMobileButton07(r, "CAMPAIGN ENDED", false, false); return; }
            if (!me.owned && reason == "not_started") { VipMobileButton07(r, "NOT STARTED", false, false); return; }
            // Unverified and eligible reasons both trigger a refresh. Only the label differs: SYNC
            // AURA or RETRY.
            if (!me.owned && (reason == "unverified" || reason == "eligible"))
            {
                if (VipMobileButton07(r, reason == "eligible" ? "SYNC AURA" : "RETRY", true, !VipMobileAuraBusy06)) VipAuraAccount05.Refresh();
                return;
            }
            // The aura is not owned, or VIP is needed to equip it: the button sends the player to
            // the store tab.
            if (!me.owned || !me.canEquip)
            {
                if (VipMobileButton07(r, me.owned ? "CHOOSE VIP" : "VIEW VIP PLANS", true)) VipTab(0); return;
            }
            // Toggles equipping to the opposite of the current state, and is disabled while a
            // request is busy.
            if (VipMobileButton07(r, me.equipped ? "UNEQUIP" : "EQUIP AURA", true, !VipMobileAuraBusy06))
                VipAuraAccount05.Equip(!me.equipped);
        }
    }
}
