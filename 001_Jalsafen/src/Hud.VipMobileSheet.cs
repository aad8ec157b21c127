/*
 * Draws the mobile VIP store with Unity IMGUI: the sheet body (aura evolution cards or a scrolling
 * list of text lines), the header, a five-tab dock, purchase, portal and plan buttons, perks and
 * the hero art panel. Every piece takes its rects from vipArtLayout09, and clicks pass through
 * VipClick. Art is loaded once per name into a texture cache and painted as nine-slice skins, only
 * during Repaint events. Text is drawn through one shared GUIStyle that VipGameStyle09 resets on
 * every call. VipGameText09 then adjusts that style so that single-line labels are centred on
 * their visible glyph ink rather than on the line box.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.Profiling;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// After the card frame, the title and BACK come first. BACK resets vipMobileSheet06 to
        /// None and returns at once, so nothing of the closed sheet is drawn in that frame.
        /// AuraEvolution draws three cards. Every other sheet fills the shared line list and draws
        /// it in a scroll area.
        /// </summary>
        private void VipMobileSheetBody06(Rect v)
        {
            VipMobileCard09(v);
            v = Inset03(v, 8f, 4f);
            // The title width leaves 124 pixels on the right: the 112-pixel BACK button plus an
            // 8-pixel gap after the 4-pixel left offset.
            VipMobileText06(new Rect(v.x + 4f, v.y, v.width - 124f, 44f), vipMobileSheet06 == VipMobileSheet06.AuraEvolution ? "EVOLUTION" : "DETAILS", 14, true, VGold);
            if (VipMobileAction06(new Rect(v.xMax - 112f, v.y, 112f, 44f), "BACK", "details-back")) {
                vipMobileSheet06 = VipMobileSheet06.None;
                return;
            }
            // The body starts one tab-button height below the title band.
            var body = new Rect(v.x, v.y + UxTabsButtonH, v.width, v.height - UxTabsButtonH);
            if (vipMobileSheet06 == VipMobileSheet06.AuraEvolution) {
                // Three cards share the width with two 8-pixel gaps. A 316-pixel body gives cardW
                // 100, with cards at offsets 0, 108 and 216.
                float cardW = (body.width - 16f) / 3f;
                for (int i = 0; i < 3; i++) {
                    var card = new Rect(body.x + i * (cardW + 8f), body.y, cardW, body.height);
                    VipMobileCard09(card);
                    // The stage fills the card minus a touch-height strip for the labels below it,
                    // but is never shorter than 40 pixels.
                    VipAuraStage(new Rect(card.x + 4f, card.y + 4f, card.width - 8f, Mathf.Max(40f, card.height - MobileTouch)), VipAuraExampleGold(i), false);
                    VipMobileText06(new Rect(card.x + 8f, card.yMax - 42f, card.width - 16f, 22f), VipAuraKillLabel(i), 14, true);
                    VipMobileText06(new Rect(card.x + 8f, card.yMax - 20f, card.width - 16f, UxPauseSessionTitle), "Evolution example", 12, false, VMuted);
                }
                return;
            }
            // compactLines is the same list object as vipMobileLines06, cleared and refilled on
            // every call, so its contents are valid only for the current frame.
            var compactLines = vipMobileLines06;
            compactLines.Clear();
            if (vipMobileSheet06 == VipMobileSheet06.Expiry) {
                if (!string.IsNullOrEmpty(VipPortalMessage)) compactLines.Add(VipPortalMessage);
                for (int i = 0; i < VipCompactEndTitles.Length; i++) {
                    compactLines.Add(VipCompactEndTitles[i]);
                    compactLines.Add(VipCompactEndCopy[i]);
                }
                compactLines.Add("Permanent Soulreaper access does not unlock the four extra hero slots. Those require VIP.");
            } else if (vipMobileSheet06 == VipMobileSheet06.AuraRules) {
                // phase is computed from the same success test as the success variable below: the
                // aura state is known and no error string is set.
                AuraCampaignPhase08 phase = VipAuraCampaignPhase08(VipMobileAuraState06, VipMobileAuraKnown06 && string.IsNullOrEmpty(VipMobileAuraError06));
                VipAuraAccount05.State state = VipMobileAuraState06;
                bool success = VipMobileAuraKnown06 && string.IsNullOrEmpty(VipMobileAuraError06);
                // The acquisition line appears only when the lookup failed, no state exists, or
                // the aura is not owned.
                if (!success || state == null || !state.owned) compactLines.Add(VipAuraAcquisitionLine10(state, success));
                compactLines.Add(VipAuraDeadline08(phase));
                compactLines.Add(VipAuraAccountCopy08(phase));
                compactLines.Add("20,000 kills: full gold");
                compactLines.Add(VipAuraPermanenceFor10(state, success, phase));
                compactLines.Add("Combos intensify the ethereal glow.");
                compactLines.Add("Equippable. Cannot be dropped.");
            } else {
                // Compact VIP mobile product list
                if (vipMobileSheet06 == VipMobileSheet06.Product) {
                    // vipMobileOffer06 indexes VipCompactProducts and VipCompactTags directly, so
                    // it must stay within their bounds.
                    bool native = VipMobileNativeState06().platform;
                    // The "VIP PLANS" heading is used only off-platform, for offer index 1, when
                    // Stripe plans are shown.
                    bool vipPlans = !native && vipMobileOffer06 == 1 && ShowStripeVipPlans;
                    compactLines.Add(vipPlans ? "VIP PLANS" : VipCompactProducts[vipMobileOffer06]);
                    compactLines.Add(VipCompactTags[vipMobileOffer06]);
                    // On the native platform, offers 0 and 2 name the App Store and every other
                    // offer says purchases are unavailable. Off-platform, the card plan text or
                    // the product note is shown.
                    compactLines.Add(native
                        ? vipMobileOffer06 == 0 || vipMobileOffer06 == 2 ? Loc.Raw("App Store") : "Purchases are unavailable in this app."
                        : vipPlans ? "1, 3 or 12 months by card" : VipProductNote(vipMobileOffer06));
                }
                compactLines.Add(ShowStripeVipPlans ? "Subscriptions and 30-day passes include the same core VIP benefits." : "Monthly VIP and 30-day passes include the same benefits.");
                compactLines.Add("90 accumulated VIP days unlock the Soulreaper permanently. The days do not need to be consecutive.");
                if (vipMobileSheet06 == VipMobileSheet06.Product) {
                    // Each of the three perk groups is flattened into the list one line at a time.
                    for (int i = 0; i < 3; i++) foreach (string line in VipCompactPerks[i]) compactLines.Add(line);
                }
                compactLines.Add("Permanent Soulreaper access does not unlock the four extra hero slots. Those require VIP.");
            }
            // Text is narrowed by UxPauseSessionTitle on the right, then by 32 more pixels so each
            // line has 16 pixels on both sides.
            var textRect = new Rect(body.x, body.y, body.width - UxPauseSessionTitle, body.height);
            float contentW = textRect.width - 32f;
            float contentH = 16f;
            // The content height uses the same measure as the drawing loop, so the scroll extent
            // matches what is drawn. The starting 16 covers 8 pixels of padding at the top and 8
            // at the bottom.
            foreach (string line in compactLines) contentH += VipCompactHeight(line, contentW, 14) + UxSdSep;
            VipBeginScroll(body, contentH);
            // Coordinates inside the scroll view are local to it, which is why lines start at x 16
            // and y 8 rather than at body.x.
            float y = 8f;
            foreach (string line in compactLines) {
                float h = VipCompactHeight(line, contentW, 14);
                VipMobileText06(new Rect(16f, y, contentW, h), line, 14, false, VMuted, true);
                y += h + UxSdSep;
            }
            VipEndScroll();
        }

        /// <summary>
        /// Falls back to 44 pixels while no art layout exists.
        /// </summary>
        private float VipMobileDockHeight07 => vipArtLayout09 != null ? vipArtLayout09.Dock.height : 44f;

        /// <summary>
        /// vipArtLayout09 must already be set here, because every element is placed from its rects.
        /// </summary>
        private void VipMobileHeader07(Rect win)
        {
            var a = vipArtLayout09;
            Texture2D logo = ClassSelectionArt03.Logo;
            if (logo) GUI.DrawTexture(a.Logo, logo, ScaleMode.ScaleToFit, true);
            VipGameText09(a.HeaderTitle, Loc.Raw(Loc.Pt ? "Loja VIP" : "VIP Store"), 16, true, VIvory, TextAnchor.MiddleCenter);
            VipSkin09(a.ClosePaint, "close");
            VipArtIcon09(Inset03(a.ClosePaint, 5f, 5f), "close", true);
            // The two 22-pixel dividers sit symmetrically about the screen centre. The left one
            // ends at centre minus 71 and the right one starts at centre plus 71, leaving a
            // 142-pixel gap for the title.
            VipSkin09(new Rect(VW * 0.5f - 93f, a.Header.y + 14f, 22f, 8f), "divider");
            VipSkin09(new Rect(VW * 0.5f + 71f, a.Header.y + 14f, 22f, 8f), "divider");
            VR(a.HeaderRule, Art.Hex("e7bb64"));
            // Closing hides the store and closes mobile text input. It then consumes the input so
            // the same click does not reach the game, and plays a UI sound.
            if (VipClick(a.CloseHit)) { vipOpen = false;
                MobileText.Close();
                Class03ConsumeInput(); Sfx.Play("ui", 0.5f, 0.08f); }
        }

        private void VipMobileDock07(Rect win)
        {
            var a = vipArtLayout09;
            VipSkin09(a.Dock, "dock");
            // Tab 3's label is replaced by a localized "Gift". Label size depends on the Narrow
            // and Small layout flags. A divider is drawn before each tab after the first, using
            // index i - 1.
            for (int i = 0; i < 5; i++) {
                Rect cell = a.DockTarget(i);
                bool selected = vipTab == i;
                if (selected) VipSkin09(a.DockSelected(i), "tab-selected");
                VipArtIcon09(a.DockIcon(i), VipDockIcons07[i], true);
                VipGameText09(a.DockLabel(i), i == 3 ? Loc.Raw(Loc.Pt ? "Presentear" : "Gift") : VipDockLabels07[i],
                    a.Narrow ? 12 : (a.Small ? 10 : UxPauseN), !a.Narrow, selected ? Art.Hex("fff0ce") : Art.Hex("e6d4b1"), TextAnchor.MiddleCenter);
                if (i > 0) VR(a.DockDivider(i - 1), Art.Hex("715b40"));
                // Each cell is recorded under "dock:" plus its index before its click is tested.
                VipMobileRecord06("dock:" + i, cell);
                if (VipClick(cell)) VipTab(i);
            }
        }

        private void VipMobileSerif07(Rect r, string text, int size, Color color,
            TextAnchor align = TextAnchor.MiddleLeft, bool wrapLongCaption = false)
        {
            // Caps the size at 14 and always uses the body font rather than the heading font.
            VipGameText09(r, text, Mathf.Min(size, 14), false, color, align, wrapLongCaption);
        }

        private bool VipMobileButton07(Rect r, string label, bool violet = true, bool enabled = true)
        {
            // The button counts as enabled only if the caller, GUI.enabled and the store's busy
            // flag all allow it.
            enabled = enabled && GUI.enabled && !VipBusy;
            bool hot = enabled && VipPointVisible(r);
            // The primary hit rect has its own paint rect in the layout. Any other rect is painted
            // 2 pixels inside its top and bottom edges.
            Rect p = r == vipArtLayout09.PrimaryHit
                ? vipArtLayout09.PrimaryPaint : new Rect(r.x, r.y + 2f, r.width, r.height - 4f);
            string skinID = violet ? "button-primary" : "button-secondary";
            // The skin id gains a ".disabled" suffix, or ".pressed" while the left mouse button is
            // held over a visible point, or ".hover" otherwise.
            if (!enabled) skinID += ".disabled";
            else if (hot) skinID += GameInput.LMB ? ".pressed" : ".hover";
            VipSkin09(p, skinID);
            // The primary button turns compact when the layout lacks FullFinance. Other buttons
            // follow the Small flag.
            VipFinancialCaption09(Inset03(p, 9f, 2f), label, !violet,
                r == vipArtLayout09.PrimaryHit ? !vipArtLayout09.FullFinance : vipArtLayout09.Small);
            return enabled && VipClick(r);
        }

        private void VipMobileBuy07(Rect r, string kind, string label, bool toGift, bool enabled = true)
        {
            // Buying needs store access, a signed-in player, an open catalog, and either review
            // mode or an available Store. A signed-out player with store access instead gets an
            // enabled button that starts sign-in.
            bool productList = StoreCatalog.Data != null && StoreCatalog.Data.open;
            bool openAccount = enabled && VipStoreAllowed && !VipSignedIn;
            bool allowed = enabled && VipStoreAllowed && VipSignedIn && productList
                && (VipReviewActive || Store.Available);
            // Labels are chosen in priority order: unavailable store, sign-in, missing catalog
            // (loading or unavailable), then a closed catalog.
            if (!VipStoreAllowed && enabled) label = "UNAVAILABLE";
            else if (openAccount) label = "SIGN IN";
            else if (StoreCatalog.Data == null && enabled) label = StoreCatalog.Loading ? "LOADING..." : "UNAVAILABLE";
            else if (!productList && enabled) label = "OPENS SOON";
            // Store.Prepare runs every frame the purchase is allowed, except for gifts and in
            // review mode.
            if (allowed && !toGift && !VipReviewActive) Store.Prepare(kind);
            // The enabled flag doubles as the violet style choice, so disabled buy buttons use the
            // secondary skin.
            if (!VipMobileButton07(r, VipBusinessCaption09(label), enabled, allowed || openAccount)) return;
            if (openAccount) { VipSignIn(); return; }
            // A gift click switches to tab 3 instead of opening a purchase.
            if (toGift) { VipTab(3); return; }
            Store.Open(kind);
            Sfx.Play("ui", 0.6f, 0.08f);
        }

        private void VipMobilePortal07(Rect r, bool violet = true)
        {
            // Outside review mode, the portal is prepared on every frame with no forced refresh.
            if (!VipReviewActive) StoreCatalog.PreparePortal(false);
            bool loading = StoreCatalog.PortalLoading;
            bool failed = !string.IsNullOrEmpty(StoreCatalog.PortalError);
            // The button is clickable once loading ends and there is an error to retry, review
            // mode, or a URL.
            bool ready = !loading && (failed || VipReviewActive || !string.IsNullOrEmpty(StoreCatalog.PortalUrl));
            string label = loading ? "LOADING..." : failed ? "TRY AGAIN" : "MANAGE SUBSCRIPTION";
            if (!VipMobileButton07(r, label, violet, ready)) return;
            // A failed fetch forces a new request. A success opens the URL and clears it, so the
            // button stays inactive until a new URL arrives, an error appears, or review mode is
            // active.
            if (failed) StoreCatalog.PreparePortal(true);
            else { StoreCatalog.OpenUrl(StoreCatalog.PortalUrl); StoreCatalog.PortalUrl = null; }
        }

        private bool VipMobilePlan07(Rect hit, int index, bool selected)
        {
            Rect p = vipArtLayout09.PlanPaint(index);
            VipSkin09(p, selected ? "plan-selected" : "plan-normal");
            // Index 3 is the gift plan. Index 1 reads "VIP" when Stripe plans are shown. Other
            // indexes use MobileOfferLabels06.
            string label = index == 3 ? (Loc.Pt ? "Presente" : "Gift") : Loc.T(index == 1 && ShowStripeVipPlans ? "VIP" : MobileOfferLabels06[index]);
            // Converts to sentence case, so "MONTHLY" becomes "Monthly". An empty label stays
            // empty.
            string title = label.Length == 0 ? "" : char.ToUpperInvariant(label[0]) + label.Substring(1).ToLowerInvariant();
            // The heading font is used only when the layout is not Condensed.
            bool condensed = !vipArtLayout09.Condensed;
            int size = vipArtLayout09.Condensed ? 12 : (vipArtLayout09.Small ? UxPauseN : 12);
            float design = vipArtLayout09.Condensed ? 16f : (vipArtLayout09.Small ? 20f : VipGlyphSize07);
            float gap = vipArtLayout09.Condensed ? 4 : (vipArtLayout09.Small ? 10f : 14f);
            float width = VipGameStyle09(size, condensed, title, false, TextAnchor.MiddleLeft)
                .CalcSize(new GUIContent(title)).x;
            // Icon, gap and text are centred as one group. With design 16, gap 4 and a 60-pixel
            // title, the group is 80 wide and starts 40 left of the paint centre.
            float x = p.center.x - (design + gap + width) * 0.5f;
            VipArtIcon09(new Rect(x, p.center.y - design * 0.5f, design, design), VipPlanIcons07[index], false);
            VipGameText09(new Rect(x + design + gap, p.y, width + 2f, p.height), Loc.Raw(title), size, condensed,
                selected ? Art.Hex("fff0ce") : Art.Hex("d5c5ab"), TextAnchor.MiddleLeft);
            // The hit rect is recorded under "offer:" plus its index before its click is returned.
            VipMobileRecord06("offer:" + index, hit);
            return VipClick(hit);
        }

        private void VipMobilePerks07(Rect r, int offer)
        {
            // Offer 0 shows a single class-access line instead of columns.
            if (offer == 0) {
                VipArtIcon09(new Rect(r.x + 4f, r.center.y - 10f, 20f, 20f), "skull", false);
                VipMobileText06(new Rect(r.x + 34f, r.y, r.width - UxPauseSessionTile, r.height), "Permanent class access", 12, false, VMuted);
                return;
            }
            var labels = new[] { "Extra inventory", "Taoist unlocked", Loc.Raw(Loc.Pt ? "Aura VIP" : "VIP Aura") };
            var icons = new[] { "inventory", "taoist", "flame" };
            // A third column, for the VIP Aura, appears only while the aura campaign phase is
            // Active.
            int count = VipAuraCampaignPhase08(VipMobileAuraState06, VipMobileAuraKnown06 && string.IsNullOrEmpty(VipMobileAuraError06)) == AuraCampaignPhase08.Active ? 3 : 2;
            // Columns split the width evenly. A 300-pixel rect with three columns gives 100 pixels
            // each, and dividers sit on the left edge of columns 1 and 2.
            float sw = r.width / count;
            for (int i = 0; i < count; i++) {
                float cx = r.x + i * sw;
                VipArtIcon09(new Rect(cx + 9f, r.center.y - 10f, 20f, 20f), icons[i], false);
                VipMobileText06(new Rect(cx + 34f, r.y, sw - 36f, r.height), labels[i], 12, false, VIvory);
                if (i > 0) VR(new Rect(cx, r.y + 3f, 1f, r.height - 6f), Art.Hex("715b40"));
            }
        }

        private void VipMobileHero07(Rect r, bool link)
        {
            var artFrame = Inset03(r, 4f, 4f);
            Texture2D scene = VipArtTexture09("scene-night-ruins");
            // A dark fill comes first, so the panel has a background even when the scene texture
            // is missing.
            VR(r, Art.Hex("0d1424"));
            if (scene) {
                GUI.DrawTexture(artFrame, scene, ScaleMode.ScaleAndCrop, true);
            }
            // An 18 percent dark overlay dims the scene under the hero and the plaque.
            VR(artFrame, new Color(9f / 255f, 16f / 255f, 32f / 255f, 0.18f));
            VipAuraAccount05.State state = VipMobileAuraState06;
            bool success = VipMobileAuraKnown06 && string.IsNullOrEmpty(VipMobileAuraError06);
            // The live hero gets gold from account kills only when the lookup succeeded and the
            // aura is owned. Otherwise it gets 0.
            float accountGold = success && state != null && state.owned ? VipAuraAccount05.GoldFor(state.accountKills) : 0f;
            VipMobileLiveHero09(vipArtLayout09.HeroEnergy, accountGold);
            VipSkin09(r, "frame-gold-border");
            VipSkin09(vipArtLayout09.Plaque, "plaque-aura");
            VipArtIcon09(vipArtLayout09.PlaqueIcon, "flame", false);
            VipGameText09(vipArtLayout09.PlaqueTitle, Loc.Raw(Loc.Pt ? "Aura VIP" : "VIP Aura"),
                vipArtLayout09.Small ? UxPauseN : 12, true);
            AuraCampaignPhase08 phase = VipAuraCampaignPhase08(state, success);
            // Small layouts shorten the active-phase text. A closed campaign and any other phase
            // each get a fixed line.
            string phaseLabel = phase == AuraCampaignPhase08.Active
                ? vipArtLayout09.Small ? "20,000 kills" : "Up to 20,000 kills"
                : phase == AuraCampaignPhase08.Closed ? "Campaign ended." : "Campaign aura";
            VipGameText09(vipArtLayout09.PlaqueCopy, phaseLabel, 12, false, Art.Hex("c5bbd1"));
            // When linked, the whole panel is recorded as "aura-tab" and a click opens the aura
            // tab.
            if (link) {
                VipMobileRecord06("aura-tab", r);
                if (VipClick(r)) VipAuraOpenTab();
            }
        }

        private Texture2D VipArtTexture09(string name)
        {
            // A failed load is cached too, as null, so a missing texture is requested from
            // Resources only once.
            if (!vipArtTextures09.TryGetValue(name, out var texture)) {
                texture = Resources.Load<Texture2D>(VipArt09Root + name);
                vipArtTextures09.Add(name, texture);
            }
            return texture;
        }

        private void VipSkin09(Rect r, string id)
        {
            // Painting happens only during Repaint events and is skipped for empty or inverted
            // rects.
            if (Event.current.type != EventType.Repaint || r.width <= 0 || r.height <= 0) return;
            Texture2D skin = VipArtTexture09("skins/" + id);
            if (!skin) return;
            if (id == "close") { GUI.DrawTexture(r, skin, ScaleMode.StretchToFill, true); return; }
            // Dividers stretch only the two outer parts. The source is split 15, 2 and 15 parts
            // out of 32 across the texture width, and the centre piece is at most UxSdSep wide.
            if (id == "divider") {
                float centre = Mathf.Min(UxSdSep, r.width);
                float side = (r.width - centre) * 0.5f;
                GUI.DrawTextureWithTexCoords(new Rect(r.x, r.y, side, r.height), skin, new Rect(0f, 0f, 15f/32f, 1f), true);
                GUI.DrawTextureWithTexCoords(new Rect(r.x + side, r.y, centre, r.height), skin, new Rect(15f/32f, 0f, 2f/32f, 1f), true);
                GUI.DrawTextureWithTexCoords(new Rect(r.x + side + centre, r.y, side, r.height), skin, new Rect(17f/32f, 0f, 15f/32f, 1f), true);
                return;
            }
            // These are the nine-slice border sizes in screen pixels. They default to UxSdSep,
            // with wider sides for buttons and the selected tab and taller edges for plans and the
            // aura plaque.
            float left = UxSdSep, bottom = UxSdSep, right = UxSdSep, top = UxSdSep;
            if (id.StartsWith("button-", StringComparison.Ordinal)) left = right = 20f;
            else if (id.StartsWith("plan-", StringComparison.Ordinal)) { bottom = top = 10f; }
            else if (id == "tab-selected") left = right = 16f;
            else if (id == "plaque-aura") { left = right = 10f; bottom = top = 6f; }
            // Borders are clamped to the rect. In a 30-pixel-wide button, the 20-pixel sides
            // shrink to 15 each and the zero-width middle column is skipped.
            float fixedWidth = Mathf.Min(left, r.width * 0.5f), fixedRight = Mathf.Min(right, r.width - fixedWidth);
            float fixedHeight = Mathf.Min(bottom, r.height * 0.5f), fixedTop = Mathf.Min(top, r.height - fixedHeight);
            for (int row = 0; row < 3; row++) for (int col = 0; col < 3; col++) {
                    var target = new Rect(col == 0 ? r.x : col == 1 ? r.x + fixedWidth : r.xMax - fixedRight,
                        row == 0 ? r.y : row == 1 ? r.y + fixedHeight : r.yMax - fixedTop,
                        col == 1 ? r.width - fixedWidth - fixedRight : col == 0 ? fixedWidth : fixedRight,
                        row == 1 ? r.height - fixedHeight - fixedTop : row == 0 ? fixedHeight : fixedTop);
                    if (target.width <= 0f || target.height <= 0f) continue;
                    // Source borders are read at twice the screen border size. A 20-pixel left
                    // border samples 40 texture pixels.
                    float sourceX = col == 0 ? 0f : col == 1 ? left * 2f : skin.width - right * 2f;
                    float sourceY = row == 0 ? 0f : row == 1 ? bottom * 2f : skin.height - top * 2f;
                    float sourceWidth = col == 1 ? skin.width - (left + right) * 2f : col == 0 ? left * 2f : right * 2f;
                    float sourceHeight = row == 1 ? skin.height - (top + bottom) * 2f : row == 0 ? bottom * 2f : top * 2f;
                    // Source rows are counted from the top of the image, so the V coordinate is
                    // flipped to Unity's bottom-up texture space.
                    GUI.DrawTextureWithTexCoords(target, skin, new Rect(sourceX / skin.width,
                        1f - (sourceY + sourceHeight) / skin.height, sourceWidth / skin.width, sourceHeight / skin.height), true);
                }
        }

        private void VipArtIcon09(Rect r, string id, bool monochrome = false)
        {
            // Loads the "-mono" or "-color" variant. If it is missing, the icon is drawn by
            // VipMobileIcon07 instead.
            Texture2D icon = VipArtTexture09("icons/" + id + (monochrome ? "-mono" : "-color"));
            if (icon) GUI.DrawTexture(r, icon, ScaleMode.ScaleToFit, true);
            else VipMobileIcon07(r, id, false, monochrome);
        }

        private GUIStyle VipGameStyle09(int size, bool heading, string text, bool wrap = false, TextAnchor align = TextAnchor.MiddleLeft)
        {
            // Both fonts and the built-in fallback are loaded lazily and kept in fields.
            if (!vipArtHeading09) vipArtHeading09 = Resources.Load<Font>("JalsafenArt/ClassSelect03/PressStart2P");
            if (!vipArtBody09) vipArtBody09 = Resources.Load<Font>("JalsafenArt/PipSpeech10/Body");
            if (!vipArtFinancialFallback09) vipArtFinancialFallback09 = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (vipArtStyle09 == null) vipArtStyle09 = new GUIStyle(VipStyle(false)) { richText = false, clipping = TextClipping.Clip };
            Font font = heading ? vipArtHeading09 : vipArtBody09;
            // If any character other than a line break is missing from the chosen font, the whole
            // string switches to the built-in fallback font.
            if (font && text != null) foreach (char character in text)
                if (character != '\n' && character != '\r' && !font.HasCharacter(character)) { font = vipArtFinancialFallback09; break; }
            vipArtStyle09.font = font ? font : vipArtFinancialFallback09;
            vipArtStyle09.fontSize = size;
            vipArtStyle09.fontStyle = FontStyle.Normal;
            // The style is shared and VipGameText09 changes its padding and alignment, so every
            // call resets these fields before returning it.
            vipArtStyle09.padding.left = vipArtStyle09.padding.right = vipArtStyle09.padding.top = vipArtStyle09.padding.bottom = 0;
            vipArtStyle09.wordWrap = wrap;
            vipArtStyle09.alignment = align;
            return vipArtStyle09;
        }

        /// <summary>
        /// Returns the wrapped height in the body font for the localized text at the given width.
        /// </summary>
        private float VipMobileMeasure09(string text, float width, int size) =>
            VipGameStyle09(size, false, Loc.T(text), true, TextAnchor.MiddleLeft).CalcHeight(new GUIContent(Loc.T(text)), width);

        private static bool VipInkBounds09(Font font, string text, int size, out Rect bounds, out float advance)
        {
            bounds = default;
            advance = 0f;
            // Fails for a missing font or multi-line text. Bounds are only computed for a single
            // line.
            if (!font || text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0) return false;
            // Glyphs must be requested at this size before GetCharacterInfo can report them.
            font.RequestCharactersInTexture(text, size);
            float minX = float.PositiveInfinity, minY = minX, maxX = -minX, maxY = -minX;
            foreach (char character in text) {
                if (!font.GetCharacterInfo(character, out CharacterInfo info, size, FontStyle.Normal)) return false;
                // Blank glyphs such as spaces add their advance but no ink.
                if (info.maxX > info.minX && info.maxY > info.minY) {
                    // Horizontal extents are offset by the running advance. If "A" has ink from 0
                    // to 7 and advance 8, a following glyph with ink from 1 to 7 widens the bounds
                    // to 0 through 15.
                    minX = Mathf.Min(minX, advance + info.minX); maxX = Mathf.Max(maxX, advance + info.maxX);
                    minY = Mathf.Min(minY, info.minY); maxY = Mathf.Max(maxY, info.maxY);
                }
                advance += info.advance;
            }
            // A string with no visible ink leaves minX infinite and reports failure.
            if (float.IsInfinity(minX)) return false;
            bounds = UnityEngine.Rect.MinMaxRect(minX, minY, maxX, maxY);
            return true;
        }

        // GUI anchors use line-box center, not visible-ink center. Establish the
        // container centre first, then position glyph ink relative to that centre.
        // Wrapped texts still use their normal GUI path.
        private void VipGameText09(Rect r, string text, int size, bool heading = false,
            Color? color = null, TextAnchor align = TextAnchor.MiddleLeft, bool wrap = false)
        {
            // The colour is applied to all four states so hover and focus do not change it.
            string localized = Loc.T(text);
            var style = VipGameStyle09(size, heading, localized, wrap, align);
            Color couleur = color ?? VIvory;
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = couleur;
            var content = new GUIContent(localized);
            float exposed = style.CalcHeight(content, r.width), lineWidth = style.CalcSize(content).x;
            Rect ink = default, drawn = r;
            float advance = 0f;
            // Wrapped text, or text whose ink cannot be measured, is drawn with the style's own
            // alignment in the given rect.
            bool canBalance = !wrap && VipInkBounds09(style.font, localized, size, out ink, out advance);
            if (canBalance) {
                // Only the horizontal part of the anchor is used: the ink box goes to the centre,
                // right edge or left edge.
                float x = align == TextAnchor.UpperCenter || align == TextAnchor.MiddleCenter || align == TextAnchor.LowerCenter
                    ? r.center.x - ink.width * 0.5f
                    : align == TextAnchor.UpperRight || align == TextAnchor.MiddleRight || align == TextAnchor.LowerRight
                        ? r.xMax - ink.width : r.x;
                float top = r.center.y - ink.height * 0.5f, visibleTop = top + ink.yMax;
                // The font's ascent is scaled from its native size to the requested size. Ascent
                // 14 at fontSize 16 becomes 7 at size 8.
                float ascent = (float)style.font.ascent * size / Mathf.Max(1, style.font.fontSize);
                // Padding is at least 2 pixels and grows when ink reaches left of the glyph origin
                // or above the ascent, so those parts are not clipped.
                int sideLiveline09 = Mathf.CeilToInt(Mathf.Max(2f, -ink.xMin + 2f));
                int verticalLive09 = Mathf.CeilToInt(Mathf.Max(2f, ink.yMax - ascent + 2f));
                style.padding.left = sideLiveline09;
                style.padding.top = verticalLive09;
                // The label rect is moved back by the ink offset and the padding, and is made wide
                // and tall enough for the full line, so the padded glyphs land on the computed ink
                // position.
                drawn = new Rect(x - ink.xMin - sideLiveline09, visibleTop - ascent - verticalLive09,
                    Mathf.Max(r.width + Mathf.Abs(ink.xMin) + 4f, lineWidth + 4f) + sideLiveline09,
                    Mathf.Max(exposed + 4f, size * 2f) + verticalLive09);
                // The position is computed by hand, so anchoring switches to UpperLeft. The shared
                // style keeps these settings until the next VipGameStyle09 call.
                style.alignment = TextAnchor.UpperLeft;
            }
            GUI.Label(drawn, content, style);
        }

        private void VipFinancialCaption09(Rect r, string text, bool secondary,
            bool? compactFinance = null)
        {
            string localized = Loc.T(text);
            bool compact = compactFinance ?? vipArtLayout09.Small;
            // Secondary captions use 12 or 13 and primary ones UxPauseN or 16. The heading font is
            // dropped only for compact secondary captions.
            int size = secondary ? (compact ? 12 : 13) : (compact ? UxPauseN : 16);
            bool heading = !secondary || !compact;
            var style = VipGameStyle09(size, heading, localized, false, TextAnchor.MiddleLeft);
            // The fit test uses ink bounds when they exist and layout size otherwise, with a
            // 0.1-pixel tolerance.
            bool oneLine = VipInkBounds09(style.font, localized, size, out Rect ink, out float advance)
                ? ink.width <= r.width + 0.1f && ink.height <= r.height + 0.1f
                : style.CalcSize(new GUIContent(localized)).x <= r.width + 0.1f && style.CalcHeight(new GUIContent(localized), r.width) <= r.height + 0.1f;
            if (oneLine) {
                // Deliberately center both ink axes inside the fixed costume cell.
                VipGameText09(r, Loc.Raw(localized), size, heading,
                    secondary ? Art.Hex("dfd0b6") : VIvory, TextAnchor.MiddleCenter);
                return;
            }
            // Text that does not fit wraps in the body font at size 14, in a rect at least 36
            // pixels tall centred on the original.
            var fallback = new Rect(r.x, r.center.y - Mathf.Max(36f, r.height) * 0.5f,
                r.width, Mathf.Max(36f, r.height));
            VipGameText09(fallback, Loc.Raw(localized), 14, false,
                secondary ? Art.Hex("dfd0b6") : VIvory, TextAnchor.MiddleCenter, true);
        }

        /// <summary>
        /// Cards are the "frame-gold" nine-slice skin.
        /// </summary>
        private void VipMobileCard09(Rect r) { VipSkin09(r, "frame-gold"); }

        /// <summary>
        /// Known English button keys map to Portuguese or English according to Loc.Pt. Any other
        /// label is returned unchanged.
        /// </summary>
        private static string VipBusinessCaption09(string label) {
            switch (label) {
                case "SUBSCRIBE":
                    return Loc.Raw(Loc.Pt ? "Assinar" : "Subscribe"); case "BUY": return Loc.Raw(Loc.Pt ? "Comprar" : "Buy");
                case "GIFT": return Loc.Raw(Loc.Pt ? "Presentear" : "Gift"); case "OWNED": return Loc.Raw(Loc.Pt ? "Já é seu" : "Owned");
                case "SIGN IN": return Loc.Raw(Loc.Pt ? "Entrar" : "Sign in");
                case "UNAVAILABLE": return Loc.Raw(Loc.Pt ? "Indisponível" : "Unavailable");
                case "LOADING...": return Loc.Raw(Loc.Pt ? "Carregando..." : "Loading...");
                case "OPENS SOON": return Loc.Raw(Loc.Pt ? "Abre em breve" : "Opens soon");
                default: return label;
            }
        }
    }
}
