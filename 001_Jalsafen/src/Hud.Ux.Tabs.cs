/*
 * Draws the gift and aura tabs of the VIP screen and the shared VIP shell, using Unity's
 * immediate-mode GUI, so every method runs again on each GUI pass. DrawVipUnified animates
 * opening, closing and tab changes, draws the frame, top bar and dock, and hands the viewport to
 * UxVipPage, which picks a page by tab index. The gift tab moves vipGiftStep from recipient lookup
 * to confirmation to checkout, based on StoreCatalog's gift fields. The aura tab gets its action
 * from UxTabsAuraAction and carries it out in UxTabsAuraActionRow. While any animation runs,
 * DrawVipUnified clears clicked and moves mouse off-screen.
 */
using UnityEngine;

namespace Jalsafen {
    public partial class Hud {
        /// <summary>
        /// Gift flow position: 0 while the recipient is being entered or looked up, 1 once
        /// StoreCatalog has returned a checkout URL for the typed name, 2 after checkout was
        /// opened. CHANGE and BACK reset it to 0.
        /// </summary>
        int vipGiftStep;

        /// <summary>
        /// Left column runs the recipient lookup and status; right column shows the offer, perks,
        /// price and the pay button. bt is only passed on to card and well drawing.
        /// </summary>
        void UxTabsGift(float bt) {
            Rect left = UxTabsCol(0, 5);
            float by = UxTabsCard(left, "VIP GIFT", bt, null);
            float inner = left.width - 40f;
            string lead = Loc.T("Give VIP to another account and play together in DrariRa.") ?? "";
            // The lead text is measured before it is drawn so everything below moves down by its
            // wrapped height.
            float leadh = UxVipDeskTabsParts.Measure(lead, inner, 19, 2, false, 18);
            UxVipDeskTabsParts.Lines(new Rect(left.x + 20f, by, inner, leadh), lead, 19, UxTokens.Muted, TextAnchor.UpperLeft, 2, false, 18);
            by += leadh + UxPauseSessionTitle;
            // Three step chips share the inner width with two 10 px gaps, so inner 400 gives chips
            // of 126.67. A chip is lit when vipGiftStep >= i, so the first is always lit.
            float bw = (inner - 20f) / 3f;
            for (int i = 0; i < 3; i++)
                UxVipDeskTabsParts.Step(new Rect(left.x + 20f + i * (bw + 10f), by, bw, UxSdBar), (i + 1).ToString(),
                    UxTabsGiftSteps[i], vipGiftStep >= i, 19, 18);
            by += 86f;
            UxFont.Text(new Rect(left.x + 20f, by, inner, 24f), "Recipient's account name", 19, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 18);
            by += 32f;
            // The field leaves room on its right for the 176 px FIND/CHANGE button plus a 14 px
            // gap.
            Rect field = UxDraw.Snap(new Rect(left.x + 20f, by, inner - 176f - 14f, UxCdBar));
            Rect find = new Rect(field.xMax + 14f, by, 176f, UxCdBar);
            // The name is editable only at step 0. Later it is shown read-only, so it keeps
            // matching StoreCatalog.GiftFriend, which the step-1 and ready checks compare against.
            if (vipGiftStep == 0) vipFriend = UxTabsField(field, vipFriend, VipGlyphPitch07, "vipfriend");
            else {
                UxVipDeskTabsParts.Well(field, false, UxDraw.State.Normal);
                UxFont.Text(new Rect(field.x + 16f, field.y, field.width - 32f, field.height), Loc.Raw(vipFriend ?? ""), 20, UxTokens.Ivory, TextAnchor.MiddleLeft, false, 18);
            }
            // The trimmed name is what gets looked up, and it must be at least 2 characters long.
            string picked = (vipFriend ?? "").Trim();
            // FIND also needs the store to be usable, and it stays disabled while GiftAsking is
            // set, so a pending lookup cannot be started again.
            bool find_ready = VipStoreAllowed && VipSignedIn && VipCatalogOpen && (VipReviewActive || Store.Available) && picked.Length >= 2 && !StoreCatalog.GiftAsking;
            // At step 0 the button reads "..." while a lookup is pending and FIND otherwise. At
            // any later step it reads CHANGE and is always enabled.
            if (UxTabsButton(find, vipGiftStep == 0 ? StoreCatalog.GiftAsking ? "..." : "FIND" : "CHANGE", UxDraw.Kind.Secondary, find_ready || vipGiftStep > 0, null)) {
                // CHANGE drops the stored checkout URL, so a link fetched for the old name cannot
                // be paid after the name is edited.
                if (vipGiftStep > 0) { vipGiftStep = 0; StoreCatalog.GiftUrl = null; }
                else {
                    // Focus is cleared and the mobile keyboard closed before the lookup starts, so
                    // the field stops editing the name being sent.
                    GUI.FocusControl(null);
                    MobileText.Close();
                    StoreCatalog.PrepareGift(picked);
                }
            }
            // Moves to step 1 only when the returned GiftFriend equals the name now in the field.
            // A late answer for an earlier name therefore does not confirm it. In review mode this
            // never advances the step.
            if (!VipReviewActive && VipCatalogOpen && vipGiftStep == 0 && StoreCatalog.GiftUrl != null && StoreCatalog.GiftFriend == (vipFriend ?? "").Trim()) vipGiftStep = 1;
            by += 76f;
            // The first matching case wins: store disallowed, signed out, lookup error (shown only
            // at step 0), confirmed recipient, then the default hint.
            string note = !VipStoreAllowed ? "Purchases are unavailable in this app." : !VipSignedIn ? "Sign in to send a gift." :
                !string.IsNullOrEmpty(StoreCatalog.GiftError) && vipGiftStep == 0 ? StoreCatalog.GiftError :
                vipGiftStep > 0 ? Loc.Raw(string.Format(Loc.T("Account found: {0}. This account will receive 30 days of VIP."), vipFriend)) : "Find the recipient's account and confirm it before payment.";
            Rect status = UxDraw.Snap(new Rect(left.x + 20f, by, inner, 136f));
            UxVipDeskTabsParts.Tile(status, vipGiftStep > 0);
            // The status icon switches from "people" to "crown" once a recipient is confirmed.
            UxTabsWell(new Rect(status.x + 14f, status.center.y - UxSdBar / 2f, UxSdBar, UxSdBar), vipGiftStep > 0 ? "crown" : "people", -1, bt, false);
            UxVipDeskTabsParts.Text(UnityEngine.Rect.MinMaxRect(status.x + 14f + UxSdBar + 16f, status.y + 8f, status.xMax - 16f, status.yMax - 8f), note, 19, UxTokens.Ivory, TextAnchor.MiddleLeft, 4, false, 18);
            // BACK sits on the shared secondary-button row and always returns to the store tab.
            Rect back = new Rect(left.x + 20f, UxTabsSecondaryY, inner, UxTabsButtonH);
            if (UxTabsButton(back, "BACK", UxDraw.Kind.Secondary, true, null)) {
                vipGiftStep = 0;
                // Outside review mode BACK also discards the checkout URL, so returning later
                // starts a fresh lookup.
                if (!VipReviewActive) { StoreCatalog.GiftUrl = null; }
                VipTab(0);
            }

            // The right column takes grid columns 5 to 7, next to the left column's 0 to 5.
            Rect right = UxTabsCol(5, 7);
            float ry = UxTabsCard(right, "30 DAYS OF VIP", bt, UxArt.Get("gift"));
            // The offer strip is pinned just above the secondary-button row. The hero and the perk
            // list share the space between the card header and this strip.
            Rect offer = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(right.x + 16f, UxTabsSecondaryY - 124f, right.xMax - 16f, UxTabsSecondaryY - 16f));
            Rect hero = UnityEngine.Rect.MinMaxRect(right.x + 16f, ry, right.x + 16f + 300f, offer.y - 16f);
            VipHero(hero, 3);
            // Perk text starts 16 px right of the 300 px hero and stops 20 px from the card edge.
            float px = hero.xMax + 16f, cw = right.xMax - 20f - px;
            string promise = Loc.T("All VIP benefits for a friend's account.") ?? "";
            float ph = UxVipDeskTabsParts.Measure(promise, cw, 20, 2, false, 18);
            UxVipDeskTabsParts.Lines(new Rect(px, ry + 4f, cw, ph), promise, 20, UxTokens.Ivory, TextAnchor.UpperLeft, 2, false, 18);
            float fy = ry + 4f + ph + 16f;
            Vector2 gemPx = UxDraw.PixelsSize("gem", 1.25f);
            UxDraw.Pixels(px, fy + UxSdSep - gemPx.y / 2f, "gem", 1.25f);
            UxVipDeskTabsParts.Title(new Rect(px + gemPx.x + 10f, fy, cw - gemPx.x - 10f, 24f), "VIP PERKS", 2f, 2f, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            fy += 34f;
            UxDraw.HLine(px, px + cw, fy, UxTokens.Steel);
            fy += UxSdSep;
            // Tile height fits three rows with two 10 px gaps, capped at 104. With 300 px free
            // below fy: (300 - 16 - 20) / 3 = 88.
            float tile = Mathf.Min(104f, (offer.y - 16f - fy - 20f) / 3f);
            for (int i = 0; i < 3; i++) {
                // Each row's y includes the gaps of the rows above it, i * (tile + 10).
                Rect row = UxDraw.Snap(new Rect(px, fy + i * (tile + 10f), cw, tile));
                UxVipDeskTabsParts.Tile(row, false);
                float icon = Mathf.Min(UxSdBar, row.height - 16f);
                UxTabsWell(new Rect(row.x + UxSdSep, row.center.y - icon / 2f, icon, icon), VipBenefitIcons[i], -1, bt, false);
                // The value box is one UxSdBar wide, and the label fills the rest of the row after
                // it.
                Rect valueBox = new Rect(row.x + UxSdSep + icon + 16f, row.y, UxSdBar, row.height);
                UxFont.Text(valueBox, Loc.Raw(VipBenefitValues[i]), 30, UxTokens.Gold, TextAnchor.MiddleLeft, true, 18);
                UxVipDeskTabsParts.Text(UnityEngine.Rect.MinMaxRect(valueBox.xMax + 8f, row.y + 6f, row.xMax - 14f, row.yMax - 6f), VipBenefitLabels[i], 20, UxTokens.Ivory, TextAnchor.MiddleLeft, 2, false, 18);
            }
            UxVipDeskTabsParts.Tile(offer, false);
            // The strip is split into equal thirds with dividers at 1/3 and 2/3: description,
            // payment methods, price.
            float w = offer.width / 3f;
            for (int i = 1; i < 3; i++) UxDraw.VLine(offer.x + w * i, offer.y + UxPauseSessionTitle, offer.yMax - UxPauseSessionTitle, UxTokens.Steel);
            UxVipDeskTabsParts.Text(new Rect(offer.x + 16f, offer.y + 6f, w - 32f, offer.height - UxSdSep), "30 days for another account", 19, UxTokens.Muted, TextAnchor.MiddleCenter, 3, false, 18);
            UxVipDeskTabsParts.Text(new Rect(offer.x + w + 16f, offer.y + 6f, w - 32f, offer.height - UxSdSep), VipPaymentMethods, 19, UxTokens.Ivory, TextAnchor.MiddleCenter, 2, false, 18);
            // An empty price is used when catalog data or its items are missing.
            string gp = StoreCatalog.Data != null && StoreCatalog.Data.items != null ? StoreCatalog.Price(StoreCatalog.Data.items.vip_gift) : "";
            Rect gpr = new Rect(offer.x + w * 2f + UxSdSep, offer.y, w - 24f, offer.height);
            // A known price is drawn large. Otherwise UxPriceState supplies placeholder text,
            // which is drawn smaller and not bold when UxPriceMissing says so.
            if (gp.Length > 0) UxFont.Text(gpr, Loc.Raw(gp), 34, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 18);
            else UxFont.Text(gpr, UxPriceState(gp), UxPriceMissing(gp) ? 20 : 34, UxTokens.Muted, TextAnchor.MiddleCenter, !UxPriceMissing(gp), 18);
            Rect paid = new Rect(right.x + 20f, UxTabsSecondaryY, right.width - 40f, UxTabsButtonH);
            // Paying needs step 1 and a usable store. Outside review mode it also needs the
            // checkout URL to still exist and to belong to the name in the field.
            bool ready = vipGiftStep == 1 && VipSignedIn && VipStoreAllowed && VipCatalogOpen && (VipReviewActive || (StoreCatalog.GiftUrl != null && StoreCatalog.GiftFriend == (vipFriend ?? "").Trim()));
            // When signed out, the same premium button stays enabled and leads to sign-in instead
            // of checkout.
            bool action = !VipSignedIn;
            // The single commit of a gift is the checkout/finish pair. CONTINUE
            // is the subordinate step above it, so a double press cannot create
            // two deliveries: once the step is sent, GiftUrl is gone and the
            // lock stays until a new recipient is prepared.
            if (UxTabsButton(paid, VipGiftAction(ready), UxDraw.Kind.Premium, ready || action, null)) {
                if (action) {
                    VipSignIn();
                    // Returning skips the checkout code below, so sign-in never opens a URL or
                    // changes the step.
                    return;
                }
                StoreCatalog.OpenUrl(StoreCatalog.GiftUrl);
                StoreCatalog.GiftUrl = null;
                // At step 2 ready is false, so the button stays disabled until CHANGE or BACK puts
                // the step back to 0.
                vipGiftStep = 2;
                Sfx.Play("ui", 0.6f, 0.08f);
            }
        }

        /// <summary>
        /// Returns the possibly edited text, which the caller must store. In review mode or while
        /// busy the value is only drawn and comes back unchanged. Touch devices go through TF, and
        /// everything else uses a Unity text field limited to max characters.
        /// </summary>
        string UxTabsField(Rect r, string value, int max, string id) {
            value = value ?? "";
            // Focus is found by control name. It works because SetNextControlName below gives the
            // field the same id.
            bool focused = GUI.GetNameOfFocusedControl() == id;
            UxVipDeskTabsParts.Well(r, focused, UxVipState(r, true) == UxDraw.State.Hover ? UxDraw.State.Hover : UxDraw.State.Normal);
            Rect text = new Rect(r.x + 16f, r.y + 4f, r.width - 32f, r.height - 8f);
            if (VipReviewActive || VipBusy) {
                UxFont.Text(text, Loc.Raw(value), 20, UxTokens.Ivory, TextAnchor.MiddleLeft, false, 18);
                return value;
            }
            if (TouchControls.Active) return TF(text, value, max, MobileText.Kind.Text, id, false, null);
            GUI.SetNextControlName(id);
            return GUI.TextField(text, value, max, UxVipDeskTabsParts.FieldStyle(20));
        }

        /// <summary>
        /// Shows the aura preview, the kill progress, three level example cards, the action row,
        /// four facts and the permanence line.
        /// </summary>
        void UxTabsAura(float bt) {
            VipAuraViewOpened05();
            // The selected example is kept within the three cards, 0 to 2.
            vipAuraExample = Mathf.Clamp(vipAuraExample, 0, 2);
            Rect hero = UxTabsCol(0, 4), data = UxTabsCol(4, 8);
            UxDraw.Card(hero, false, bt);
            VipAuraShowcase(new Rect(hero.x + 16f, hero.y + 16f, hero.width - 32f, hero.height - 32f));
            float detY = UxTabsCard(data, "VIP AURA", bt, null);
            float px = data.x + 16f, w = data.width - 32f;
            UxVipDeskTabsParts.Text(new Rect(px, detY - 4f, w, 28f), VipAuraStatusLine05(false), 20, UxTokens.Violet300,
                TextAnchor.MiddleLeft, 1, false, 18);
            detY += 32f;
            VipAuraAccount05.State account = VipAuraAccount05.Current;
            // Progress is shown only for fresh, error-free data about an owned aura. Otherwise the
            // bar stays empty.
            bool auraLive = VipAuraAccount05.Fresh && string.IsNullOrEmpty(VipAuraAccount05.Error) && account != null && account.owned;
            // The bar fills in over 0.6 s from the last tab change unless reduced motion is on. In
            // that case the fill is immediate.
            float auraEase = UxMotion.Reduced || PauseReducedMotion ? 1f : UxMotion.Decelerate(UxMotion.Progress(vipTabAt, 0.6f));
            // Kills are scaled against 20000 and clamped, so 5000 kills give 0.25 of the bar
            // (times the ease), and anything at or above 20000 gives a full bar.
            UxDraw.ProgressBar(UxDraw.Snap(new Rect(px, detY, w, 20f)), auraLive ? Mathf.Clamp01(account.accountKills / 20000f) * auraEase : 0f, null, 13);
            detY += 36f;
            UxTabsKillLabels();
            // Three cards share w with two 16 px gaps. Each card is 284 px tall.
            float cw = (w - 32f) / 3f, ch = 284f;
            for (int i = 0; i < 3; i++) {
                Rect card = UxDraw.Snap(new Rect(px + i * (cw + 16f), detY, cw, ch));
                // Each card rect is stored so the click loop after the row tests the same rects
                // that were drawn.
                uxTabsAuraCards[i] = card;
                bool active = vipAuraExample == i, hover = VipPointVisible(card) && !TouchControls.Active;
                UxDraw.Card(card, active || hover, bt);
                Rect action = UxDraw.Snap(new Rect(card.x + UxSdSep, card.yMax - UxSdSep - 44f, card.width - 24f, 44f));
                Rect stageRect = UnityEngine.Rect.MinMaxRect(card.x + 14f, card.y + 14f, card.xMax - 14f, action.y - 8f);
                // The aura stage is drawn only when its rect is visible, which skips offscreen
                // work.
                if (VipAuraStageVisible(stageRect))
                    VipAuraStage(stageRect, VipAuraExampleGold(i), false);
                UxVipDeskParts.Chip(action, active);
                // The selected card's chip gets an underline: a violet bar 3 texels tall with a
                // lighter hairline on top, inset three hairlines on each side.
                if (active) { float under = UxDraw.Texel(3f); float hair = UxDraw.Hair; UxDraw.Fill(new Rect(action.x + hair * 3f, action.yMax - under - hair * 2f, action.width - hair * 6f, under), UxTokens.Violet500); UxDraw.Fill(new Rect(action.x + hair * 3f, action.yMax - under - hair * 2f, action.width - hair * 6f, hair), UxTokens.Violet300); }
                UxFont.Text(new Rect(action.x + 8f, action.y, action.width - 16f, action.height - 2f), uxTabsKills[i], 20, active ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleCenter, true, 18);
            }
            // Cards are tap-to-show-that-level; clicks are checked after the
            // whole row is drawn.
            for (int i = 0; i < 3; i++)
                if (VipClick(uxTabsAuraCards[i])) vipAuraExample = i;
            detY += ch + 16f;
            // The action is a right-aligned 360 px slot. The campaign deadline text fills the
            // space to its left.
            Rect act = UxDraw.Snap(new Rect(data.xMax - 16f - 360f, detY, 360f, UxTabsButtonH));
            AuraCampaignPhase08 window = VipAuraCurrentPhase08();
            UxVipDeskTabsParts.Text(UnityEngine.Rect.MinMaxRect(px, detY, act.x - 16f, act.yMax), VipAuraDeadline08(window), 20, UxTokens.Gold,
                TextAnchor.MiddleLeft, 2, true, 18);
            UxTabsAuraActionRow(act);
            detY += 68f;
            Rect facts = UxDraw.Snap(new Rect(px, detY, w, 104f));
            UxVipDeskTabsParts.Tile(facts, false);
            float fw = facts.width / 2f, fh = facts.height / 2f;
            UxDraw.VLine(facts.x + fw, facts.y + 10f, facts.yMax - 10f, UxTokens.Steel);
            UxDraw.HLine(facts.x + UxSdSep, facts.xMax - UxSdSep, facts.y + fh, UxTokens.Steel);
            // The first fact's wording depends on whether the campaign phase is Closed.
            string locked = window == AuraCampaignPhase08.Closed ? "Appearance locked on January 3." : "Evolve until January 3.";
            for (int i = 0; i < 4; i++) {
                // Four cells in a 2x2 grid: i % 2 picks the column and i / 2 the row, so i = 3 is
                // bottom right.
                Rect cell = new Rect(facts.x + i % 2 * fw, facts.y + i / 2 * fh, fw, fh);
                Texture2D factIcon = UxTabsIcon(UxTabsAuraFactIcons[i]);
                // A missing icon texture is skipped through Unity's object-to-bool check, and the
                // text is still drawn.
                if (factIcon) UxVipDeskTabsParts.TexFit(new Vector2(cell.x + UxHdAccount, cell.center.y), factIcon, 32f);
                string fact = i == 0 ? locked : i == 1 ? "20,000 kills: full gold" : i == 2 ? "Combos intensify the ethereal glow." : "Equippable. Cannot be dropped.";
                UxVipDeskTabsParts.Text(UnityEngine.Rect.MinMaxRect(cell.x + UxCdBar, cell.y + 2f, cell.xMax - UxSdSep, cell.yMax - 2f), fact, 18, UxTokens.Ivory, TextAnchor.MiddleLeft, 2, false, 18);
            }
            detY += 118f;
            string permanence = VipAuraPermanenceFor10(VipAuraAccount05.Current, VipAuraAccount05.Fresh && string.IsNullOrEmpty(VipAuraAccount05.Error), window);
            // The balance line is pinned to the bottom of the data card. The permanence text fills
            // the space between detY and it.
            Rect balance = new Rect(px, data.yMax - 16f - MobileTrackDivider, w, MobileTrackDivider);
            UxVipDeskTabsParts.Text(UnityEngine.Rect.MinMaxRect(px, detY, px + w, balance.y - 4f), permanence, 19, UxTokens.Ivory,
                TextAnchor.MiddleLeft, 2, false, 18);
            Vector2 balIcon = UxDraw.PixelsSize("gem", 1.25f);
            UxDraw.Pixels(px, balance.center.y - balIcon.y / 2f, "gem", 1.25f);
            UxFont.Text(UnityEngine.Rect.MinMaxRect(px + balIcon.x + 10f, balance.y, balance.xMax, balance.yMax), UxDeskReaperDaysLong, 18, UxTokens.Muted, TextAnchor.MiddleLeft, false, 18);
        }

        /// <summary>
        /// A toggle action makes the whole tile clickable and shows a switch. Any other action is
        /// drawn as a normal button. A click runs by Kind: 1 refreshes the account, 2 opens the
        /// store tab, 3 sets equipped to the opposite of On. Kind 0 does nothing.
        /// </summary>
        void UxTabsAuraActionRow(Rect act) {
            UxTabsAuraAct action = UxTabsAuraAction();
            bool click;
            if (action.Toggle) {
                UxDraw.State state = UxVipState(act, action.Enabled);
                UxVipDeskTabsParts.Tile(act, state == UxDraw.State.Hover || state == UxDraw.State.Pressed);
                Rect sw = UxDraw.Snap(new Rect(act.xMax - 14f - 76f, act.center.y - 17f, 76f, 34f));
                UxVipDeskTabsParts.Title(UnityEngine.Rect.MinMaxRect(act.x + 16f, act.y, sw.x - UxSdSep, act.yMax), "EQUIP AURA", 2f, 2f, action.Enabled ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleLeft, true);
                UxVipDeskTabsParts.Toggle(sw, action.On, state);
                click = action.Enabled && VipClick(act);
            }
            else click = UxTabsButton(act, action.Label, action.Kind == 2 ? UxDraw.Kind.Premium : UxDraw.Kind.Primary, action.Enabled, null);
            if (!click) return;
            if (action.Kind == 1) { VipAuraAccount05.Refresh(); return; }
            if (action.Kind == 2) { VipTab(0); return; }
            if (action.Kind == 3) VipAuraAccount05.Equip(!action.On);
        }

        /// <summary>
        /// Defaults form an inert state: Kind 0, disabled, not a toggle. Branches that only set
        /// Label therefore show a disabled status text.
        /// </summary>
        struct UxTabsAuraAct {
            public string Label;
            public bool Enabled;
            public int Kind;
            public bool Toggle, On;
        }

        /// <summary>
        /// Checks run in order and the first match returns: signed out, account error, stale or
        /// missing state, unknown phase, not owned, cannot equip, then the equip toggle.
        /// </summary>
        UxTabsAuraAct UxTabsAuraAction() {
            UxTabsAuraAct a = new UxTabsAuraAct();
            // Signed-out users get a store link whose label depends on whether the campaign is
            // active.
            if (!Online.SignedIn) { a.Label = VipAuraCurrentPhase08() == AuraCampaignPhase08.Active ? "CHOOSE VIP" : "VIEW VIP BENEFITS"; a.Enabled = true; a.Kind = 2; return a; }
            if (!string.IsNullOrEmpty(VipAuraAccount05.Error)) { a.Label = "RETRY"; a.Enabled = !VipAuraAccount05.Busy; a.Kind = 1; return a; }
            VipAuraAccount05.State s = VipAuraAccount05.Current;
            // SYNCHRONIZING keeps the default Kind 0, so it is a disabled label until fresh data
            // arrives.
            if (!VipAuraAccount05.Fresh || s == null) { a.Label = "SYNCHRONIZING"; return a; }
            AuraCampaignPhase08 window = VipAuraCampaignPhase08(s, true);
            if (window == AuraCampaignPhase08.Unknown) { a.Label = "SYNCHRONIZING"; return a; }
            if (!s.owned) {
                // Not owned but with an acquisition time recorded means the states disagree, so
                // the player is offered a refresh.
                if (s.acquiredAtMs > 0L) { a.Label = "RETRY"; a.Enabled = !VipAuraAccount05.Busy; a.Kind = 1; return a; }
                if (window == AuraCampaignPhase08.Closed) { a.Label = "CAMPAIGN ENDED"; return a; }
                string reason = VipAuraAccount05.AcquisitionReason(s);
                if (reason == "not_started") { a.Label = "NOT STARTED"; return a; }
                if (reason == "closed") { a.Label = "CAMPAIGN ENDED"; return a; }
                // Both reasons lead to a refresh. Only the label differs: eligible reads SYNC AURA
                // and unverified reads RETRY.
                if (reason == "unverified" || reason == "eligible") { a.Label = reason == "eligible" ? "SYNC AURA" : "RETRY"; a.Enabled = !VipAuraAccount05.Busy; a.Kind = 1; return a; }
                // Any other reason sends the player to the VIP store.
                a.Label = "VIEW VIP PLANS"; a.Enabled = true; a.Kind = 2; return a;
            }
            // Owned but not equippable: after the campaign closes only a refresh is offered.
            // Before that the player is sent to pick VIP.
            if (!s.canEquip) {
                if (window == AuraCampaignPhase08.Closed) { a.Label = "RETRY"; a.Enabled = !VipAuraAccount05.Busy; a.Kind = 1; }
                else { a.Label = "CHOOSE VIP"; a.Enabled = true; a.Kind = 2; }
                return a;
            }
            // At this point canEquip is already true, so the toggle is enabled whenever the
            // account is not busy.
            a.Toggle = true; a.On = s.equipped; a.Label = s.equipped ? "UNEQUIP" : "EQUIP AURA"; a.Enabled = s.canEquip && !VipAuraAccount05.Busy; a.Kind = 3;
            return a;
        }

        /// <summary>
        /// The three kill labels are rebuilt only on first use or when Loc.Pt changes. Otherwise
        /// the cached strings are reused.
        /// </summary>
        void UxTabsKillLabels() {
            if (uxTabsKillsReady && uxTabsKillsPt == Loc.Pt) return;
            for (int i = 0; i < 3; i++) uxTabsKills[i] = VipAuraKillLabel(i);
            uxTabsKillsPt = Loc.Pt;
            uxTabsKillsReady = true;
        }

        /// <summary>
        /// Always returns true. When the close animation finishes it clears vipOpen and closes the
        /// mobile keyboard before drawing anything.
        /// </summary>
        bool DrawVipUnified(Player p, Rect safe) {
            bool reduced = UxMotion.Reduced || PauseReducedMotion;
            // A close that began before the latest open is stale, so reopening during a close
            // cancels it.
            if (uxVipClosing && uxVipCloseAt < vipOpenedAt) uxVipClosing = false;
            float t = reduced ? 1f : UxMotion.Progress(vipOpenedAt, NpcFadeInTime);
            // Closing lasts 0.14 s. With reduced motion it jumps straight to done.
            float closeProgress = uxVipClosing ? reduced ? 1f : UxMotion.Progress(uxVipCloseAt, 0.14f) : 0f;
            if (uxVipClosing && closeProgress >= 1f) { uxVipClosing = false; vipOpen = false; MobileText.Close(); return true; }
            float enter = UxMotion.Decelerate(t), exit = UxMotion.Accelerate(closeProgress);
            // Opacity is enter times (1 - exit). Scale grows from 0.98 to 1 on entry and shrinks
            // back on exit, or stays at 1 with reduced motion.
            float a = enter * (1f - exit), scale = reduced ? 1f : Mathf.Lerp(0.98f, 1f, enter) * Mathf.Lerp(1f, 0.98f, exit);
            // Equal open and tab times mean no tab change since opening, so no tab transition
            // plays.
            bool settled = Mathf.Abs(vipTabAt - vipOpenedAt) < 0.001f;
            float tabProgress = reduced || settled || vipPrevTab == vipTab ? 1f : UxMotion.Progress(vipTabAt, NpcPromptOutTime);
            // Input is frozen while opening, closing or switching tabs.
            bool frozen = t < 1f || uxVipClosing || tabProgress < 1f;
            Block(new Rect(0f, 0f, VW, VH));
            // Layout works in virtual units: screen pixels divided by the ui scale.
            float s = ui, sw = Screen.width / s, sh = Screen.height / s; Vector2 c = new Vector2(sw / 2f, sh / 2f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            GUI.color = new Color(1f, 1f, 1f, a);
            UxDraw.Fill(new Rect(0f, 0f, sw, sh), UxTokens.Navy900);
            // Scaling is done around the screen centre by shifting c * (1 - scale). With c.x = 640
            // and scale 0.98 the shift is 12.8.
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f)) * Matrix4x4.TRS(new Vector3(c.x * (1f - scale), c.y * (1f - scale), 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
            // VW, VH and mouse are overwritten for the rest of this pass, so later code measures
            // in scaled units.
            VW = sw; VH = sh; mouse = Event.current.mousePosition;
            // While frozen, clicks are dropped and the pointer is moved far off-screen, so nothing
            // hovers or reacts.
            if (frozen) { clicked = false; mouse = new Vector2(-10000f, -10000f); }
            float gap = sh < 320f ? 4 : 8;
            Rect panel = UxMetrics.Content(s, gap);
            // Compact mode is chosen when under 220 px remain after a 122 px reserve. A 330 px
            // panel leaves 208, which is compact.
            bool compact = panel.height - 122f < 220f;
            float top = compact ? 44f : MobileTouch;
            float dock = compact ? MobileTouch : UxCdBar, dockGap = compact ? 6 : 8;
            Rect headRow = UxDraw.Snap(new Rect(panel.x, panel.y, panel.width, top));
            Rect dockRow = UxDraw.Snap(new Rect(panel.x, panel.yMax - dock, panel.width, dock));
            Rect viewport = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(panel.x, headRow.yMax + dockGap + (compact ? 0 : 2), panel.xMax, dockRow.y - dockGap - (compact ? 0 : 2)));
            Rect shell = UxDraw.Snap(new Rect(panel.x - 6f, panel.y - gap / 2f, panel.width + UxSdSep, panel.height + gap));
            UxDraw.Frame(shell, UxTokens.Steel, UxDraw.Hair);
            UxDraw.HLine(shell.x, shell.xMax, headRow.yMax + dockGap / 2f, UxTokens.Steel);
            UxDraw.HLine(shell.x, shell.xMax, dockRow.y - dockGap / 2f - (!compact ? 1 : 0), UxTokens.Steel);
            UxDraw.Brackets(shell, compact ? 1f : 1.25f);
            float moneyScale = compact ? 2f : 2.67f;
            string vipMoney = p ? RegionHudCount(p.inv.gold) : "0";
            int vipMoneyPx = compact ? 15 : 17; float vipMoneyScale = compact ? 1.25f : 1.5f;
            Vector2 coinPx = UxDraw.PixelsSize("coin", vipMoneyScale);
            // The money chip width is 10 px padding + coin + 8 px gap + text width + UxSdSep,
            // rounded up.
            float needed = Mathf.Ceil(10f + coinPx.x + 8f + UxFont.Width(vipMoney, vipMoneyPx, true) + UxSdSep);
            UxDraw.TopBarLayout top2 = UxDraw.LayoutTopBar(headRow, "VIP", moneyScale, needed, compact);
            UxDraw.TopBar(ref top2, "VIP", moneyScale, UxVipState(top2.BackHit, true), compact, shell.y);
            UxDraw.Chamfer(top2.Right, UxTokens.Navy900, UxDraw.Hair * 2f);
            UxDraw.ChamferOutline(top2.Right, UxTokens.Steel, UxDraw.Hair);
            UxDraw.PixelsCentered(new Vector2(top2.Right.x + 10f + coinPx.x / 2f, top2.Right.center.y), "coin", vipMoneyScale);
            UxFont.Text(UnityEngine.Rect.MinMaxRect(top2.Right.x + 10f + coinPx.x + 8f, top2.Right.y, top2.Right.xMax - 8f, top2.Right.yMax), Loc.Raw(vipMoney), vipMoneyPx, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
            if (VipClick(top2.BackHit)) UxVipClose();
            // During a tab change the first half shows the old page fading out and the second half
            // fades the new page in. At tabProgress 0.25 the old page is drawn at 1 -
            // Accelerate(0.5).
            int page = vipTab;
            float pageEnter = 1f;
            if (tabProgress < 1f) {
                if (tabProgress < 0.5f) { page = vipPrevTab; pageEnter = 1f - UxMotion.Accelerate(tabProgress * 2f); }
                else pageEnter = UxMotion.Decelerate((tabProgress - 0.5f) * 2f);
            }
            // The old tab retires first; only then does the new page acquire and draw.
            GUI.color = new Color(1f, 1f, 1f, a * pageEnter);
            UxVipPage(p, viewport, page, compact);
            GUI.color = new Color(1f, 1f, 1f, a);
            UxDraw.DockTabs(dockRow, uxVipTabs);
            // A tab under the pointer counts as pressed while the pointer is held. Hover is only
            // tracked without touch controls.
            int hot = -1, pressed = -1;
            for (int i = 0; i < uxVipTabs.Length; i++) {
                if (!uxVipTabs[i].Contains(mouse)) continue;
                if (GameInput.UiPointerHeld) pressed = i; else if (!TouchControls.Active) hot = i;
            }
            UxDraw.Dock(dockRow, uxVipTabs, UxVipTabLabels, UxVipTabIcons, vipTab, hot, pressed, compact);
            // Clicks are handled after the dock is drawn, so the click shows up in the highlight
            // on the next pass.
            for (int i = 0; i < uxVipTabs.Length; i++) if (VipClick(uxVipTabs[i])) VipTab(i);
            // Escape is consumed so no other GUI code reacts to the same key.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { Event.current.Use(); UxVipClose(); }
            return true;
        }

        /// <summary>
        /// To draw a page other than the current tab (the old page during a transition), vipTab and
        /// vipScroll are switched to that page's values and restored in finally, even if drawing
        /// throws. A normal draw saves its scroll into the tab's slot, clamped into 0 to 4. When
        /// the ux.viptabs live flag is above 0.5, every tab except the store goes to UxVtPage.
        /// </summary>
        void UxVipPage(Player p, Rect page, int tab, bool compact) {
            int shownTab = vipTab;
            Vector2 shownScroll = vipScroll;
            bool swapped = tab != vipTab;
            if (swapped) {
                vipTab = tab;
                vipScroll = uxVipScroll[Mathf.Clamp(tab, 0, 4)];
            }
            try {
                if (tab != 0 && LiveConfig.F("ux.viptabs", 0f, 0f, 1f) > 0.5f) { UxVtPage(page, tab, compact); return; }
                switch (tab) {
                case 0: UxVipStore(page, compact); return;
                case 1: VipCompactBenefits(page); return;
                case 2: VipCompactMine(page); return;
                case 3: VipCompactGift(page); return;
                default: VipCompactAura(page); return;
                }
            }
            finally {
                if (swapped) { vipTab = shownTab; vipScroll = shownScroll; }
                else uxVipScroll[Mathf.Clamp(tab, 0, 4)] = vipScroll;
            }
        }

        /// <summary>
        /// Running it again while closing does nothing. It only records the start time.
        /// DrawVipUnified clears vipOpen once the 0.14 s animation ends.
        /// </summary>
        void UxVipClose() {
            if (uxVipClosing) return;
            uxVipClosing = true;
            uxVipCloseAt = Time.unscaledTime;
            Class03ConsumeInput();
            Sfx.Play("ui", 0.5f, 0.08f);
        }

        /// <summary>
        /// Disabled takes precedence. Pressed needs hover plus a held pointer. Hover is reported
        /// only without touch controls, so on touch a rect is either pressed or normal.
        /// </summary>
        UxDraw.State UxVipState(Rect hit, bool enabled) {
            if (!enabled) return UxDraw.State.Disabled;
            bool hover = VipPointVisible(hit);
            if (hover && GameInput.UiPointerHeld) return UxDraw.State.Pressed;
            if (hover && !TouchControls.Active) return UxDraw.State.Hover;
            return UxDraw.State.Normal;
        }

        /// <summary>
        /// Splits the page 46/54 around the gap. Width 1000 with gap 8 gives round(992 * 0.46) =
        /// 456 for the left side, and the right side runs from 464 to 1000.
        /// </summary>
        void UxVtGift(Rect page, bool compact) {
            float gap = compact ? 6 : 8;
            float leftw = Mathf.Round((page.width - gap) * 0.46f);
            Rect left = UxDraw.Snap(new Rect(page.x, page.y, leftw, page.height));
            Rect right = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(left.xMax + gap, page.y, page.xMax, page.yMax));
            UxVtGiftRecipient(left, compact);
            UxVtGiftOffer(right, compact);
        }

    }
}
