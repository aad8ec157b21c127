using System;
using System.Linq;
using IO = System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;
#if UNITY_EDITOR
using UnityEditor;
#endif
#if ENABLE_INPUT_SYSTEM
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
#endif

namespace Jalsafen {
    public partial class Hud : MonoBehaviour {
        void VipCompactStore(Rect viewport) {
            float w = Mathf.Max(180f, viewport.width - UxPauseSessionTitle), gap = UxSdSep, half = (w - gap) * 0.5f;
            string subscriptionLegalCopy = VipStoreAllowed ? "Subscriptions and 30-day passes include the same core VIP benefits." : "Purchases are unavailable in this app.";
            float detailsH = VipCompactHeight(subscriptionLegalCopy, w - 20f, 14) + 16f;
            float introH = 208f; float cardH = 246f; float offerTop = introH + gap;
            float contentBottom = offerTop + detailsH + cardH * 2f + gap * 2f;
            VipBeginScroll(viewport, contentBottom + 140f);
            DrawAwakenedShopCard24(new Rect(0, 0, w, introH));
            VipText(new Rect(10, offerTop + 4f, w - 20f, detailsH - 8f), subscriptionLegalCopy, 14f, VMuted, false, TextAnchor.MiddleLeft, true, false);
            StoreCatalog.Items it = StoreCatalog.Data != null ? StoreCatalog.Data.items : null;
            for (int i = 0; i < 4; i++) {
                var rect = new Rect(i % 2 * (half + gap), offerTop + detailsH + i / 2 * (cardH + gap), half, cardH);
                VipCard(rect, false, i);
                bool webStripePlans = i == 1 && ShowStripeVipPlans;
                VipText(new Rect(rect.x + 12, rect.y + 10, rect.width - 24, 42f), webStripePlans ? "VIP PLANS" : VipCompactProducts[i], 15f, VIvory, true, TextAnchor.MiddleLeft, true, false);
                Rect icon = new Rect(rect.x + 12, rect.y + 59, 66, 88);
                if (i == 0) VipCompactReaperPortrait(new Rect(icon.x, icon.y + 4f, 66f, 66f));
                else VipIcon(new Rect(icon.x + 9f, icon.y + 6f, 48, 48), VipCompactProductIcons[i], true);
                float tagX = icon.xMax + 12f, tagW = rect.xMax - tagX - 12f;
                float tagH = VipCompactHeight(VipCompactTags[i], tagW, 15);
                VipText(new Rect(tagX, icon.y, tagW, tagH), VipCompactTags[i], 15f, VGold, false, TextAnchor.UpperLeft, true, false);
                string note = webStripePlans ? "1, 3 or 12 months by card" : VipProductNote(i);
                VipText(new Rect(tagX, icon.y + tagH + 4f, tagW, 55f), note, 14f, VMuted, false, TextAnchor.UpperLeft, true, false);
                StoreCatalog.Product p = it == null ? null : i == 2 ? it.vip_pass : i == 1 ? it.vip_month : i == 0 ? it.soulreaper : it.vip_gift;
                string rawPrice = webStripePlans ? "" : StoreCatalog.Price(p);
                string price = rawPrice.Length > 0 ? Loc.Raw(rawPrice + (i == 1 ? Loc.T("/month") : "")) : "-";
                if (!webStripePlans) VipText(new Rect(rect.x + 12, rect.y + 158, rect.width - 24, 28f), price, 20f, VIvory, false, TextAnchor.MiddleLeft, false, true);
                string item = i == 2 ? "vip_pass" : i == 1 ? "vip_month" : i == 0 ? "soulreaper" : "vip_gift";
                string label = i == 2 ? "GET 30 DAYS" : i == 1 ? (VipSubscribed ? VipSubscriptionLabel : "SUBSCRIBE") : i == 0 ? (VipForever ? "OWNED" : "UNLOCK FOREVER") : "GIFT";
                bool purchasable = i != 0 || !VipForever;
                purchasable = purchasable && (i != 1 || !VipSubscribed);
                var buttonRect = new Rect(rect.x + 12, rect.yMax - 54, rect.width - 24, 44f);
                if (webStripePlans) VipStripePlansButton(buttonRect);
                else VipBuyButton(buttonRect, item, label, i == 3, purchasable);
            }
            VipCompactJourney(new Rect(0, contentBottom, w, 126f));
            VipEndScroll();
        }
        void VipCompactReaperPortrait(Rect r) {
            Rect draw = r; draw.position += vipDrawOffset;
            if (vipInsideScroll && !draw.Overlaps(vipClip)) return;
            Texture vipPortrait = vipStage ? vipStage.Portrait(4) : null;
            if (!vipPortrait) {
                if (!vipStage) vipStage = gameObject.AddComponent<ClassSelectionStage03>();
                vipStage.Request(4, 128, 128);
            }
            ClassSelectionArt03.DrawPanel(r, false);
            if (vipPortrait) GUI.DrawTexture(Inset03(r, 4f, 4f), vipPortrait, ScaleMode.ScaleToFit, true);
            ClassSelectionArt03.DrawCornerFrame(r, VGold);
        }
        void VipCompactJourney(Rect r) {
            ClassSelectionArt03.DrawPanel(r, true);
            VipText(new Rect(r.x + 14, r.y + 10, r.width - 28, 28), "90 VIP DAYS IN TOTAL =", UxDeskReadPx, VInk, true, TextAnchor.MiddleLeft, false, false);
            VipText(new Rect(r.x + 14, r.y + 40, r.width - 28, 28), "SOULREAPER FOREVER", 17, Art.Hex("5a1d9a"), true, TextAnchor.MiddleLeft, false, false);
            VipText(new Rect(r.x + 14, r.y + 70, r.width - 28, 24), "Consecutive days are not required.", 14, VInk, false, TextAnchor.MiddleLeft, false, false);
            var me = StoreCatalog.Data != null ? StoreCatalog.Data.me : null;
            float p = VipSignedIn && me != null ? Mathf.Clamp01(me.vipDays / 90f) : 0f;
            var bar = new Rect(r.x + 14, r.yMax - 22, r.width - 28, 9f);
            VR(bar, Art.Hex("ded0b9")); if (p > 0f) VR(new Rect(bar.x, bar.y, bar.width * p, bar.height), VViolet);
        }
        void VipCompactBenefits(Rect viewport) {
            float w = Mathf.Max(180f, viewport.width - UxPauseSessionTitle), n = UxSdSep;
            for (int g = 0; g < 3; g++) { n += 62f; foreach (string r in VipCompactPerks[g]) n += Mathf.Max(28f, VipCompactHeight(r, w - 72f, 14)) + 9f; n += UxPauseSessionTitle; }
            VipBeginScroll(viewport, n); n = 0f;
            for (int g = 0; g < 3; g++) {
                float groupH = 62f; foreach (string r in VipCompactPerks[g]) groupH += Mathf.Max(28f, VipCompactHeight(r, w - 72f, 14)) + 9f;
                var card = new Rect(0, n, w, groupH); VipCard(card, false, g);
                VipIcon(new Rect(14, n + 12f, 34, 34), VipCompactPerkIcons[g], false);
                VipText(new Rect(60, n + 10f, w - 74f, UxPauseSessionTile), VipCompactPerkTitles[g], UxPauseSessionTitle, VIvory, true, TextAnchor.MiddleLeft, false, false);
                float y = n + 62f;
                foreach (string r in VipCompactPerks[g]) {
                    float h = Mathf.Max(28f, VipCompactHeight(r, w - 72f, 14));
                    ClassSelectionArt03.DrawCrystal(new Rect(20, y + 4f, UxSdSep, UxPauseSessionTitle), 1f);
                    VipText(new Rect(46, y, w - 72f, h), r, 14f, VMuted, false, TextAnchor.UpperLeft, true, false);
                    y += h + 9f;
                }
                n += groupH + UxPauseSessionTitle;
            }
            VipEndScroll();
        }
        void VipCompactMine(Rect viewport) {
            float w = Mathf.Max(180f, viewport.width - UxPauseSessionTitle); float n = UxSdBar;
            for (int i = 0; i < VipCompactEndCopy.Length; i++) n += VipCompactHeight(VipCompactEndTitles[i], w - 36f, 15) + VipCompactHeight(VipCompactEndCopy[i], w - 36f, 14) + UxPauseSessionTitle;
            string heroLocked = "Permanent Soulreaper access does not unlock the four extra hero slots. Those require VIP.";
            n += VipCompactHeight(heroLocked, w - 36f, 14) + 22f;
            float endRow = VipSubscribed && VipStoreAllowed ? 110f : 56f;
            float unlockBottom = 268f + endRow;
            VipBeginScroll(viewport, unlockBottom + n + 14f);
            var unlock = new Rect(0, 0, w, 246f);
            VipCard(unlock, false, 0f);
            float heroSize = Mathf.Clamp(w * 0.29f, 126f, 200f);
            VipHero(new Rect(6, 14, heroSize, unlock.height - 28f), 4);
            float unlockX = heroSize + 20f, unlockW = w - unlockX - 16f;
            VipText(new Rect(unlockX, 14, unlockW, 28f), "MY VIP", 20f, VIvory, true, TextAnchor.MiddleLeft, false, false);
            string status = VipStatusText;
            float statusH = VipCompactHeight(status, unlockW, 16), y = 54f + statusH;
            VipText(new Rect(unlockX, 48f, unlockW, statusH), status, 16f, VipActive && !VipSubscriptionPaymentPending ? Art.Hex("8affc0") : VGold, false, TextAnchor.UpperLeft, true, false);
            var me = StoreCatalog.Data != null ? StoreCatalog.Data.me : null;
            string until = VipSignedIn && VipActive && me != null && me.vipUntil > 0 ? System.DateTimeOffset.FromUnixTimeMilliseconds(me.vipUntil).ToLocalTime().ToString(Loc.Pt ? "dd/MM/yyyy" : "MM/dd/yyyy") : "-";
            VipText(new Rect(unlockX, y, unlockW, 26f), Loc.Raw(string.Format(Loc.T("Valid until: {0}"), until)), 14f, VMuted, false, TextAnchor.MiddleLeft, false, false);
            y += UxHdAccount;
            string days = VipSignedIn && me != null ? Mathf.Max(0, me.vipDays).ToString() : "-";
            VipText(new Rect(unlockX, y, unlockW, 28f), Loc.Raw(string.Format(Loc.T("VIP days: {0} / 90"), days)), 14f, VMuted, false, TextAnchor.MiddleLeft, false, false);
            y += 33f;
            var bar = new Rect(unlockX, y, unlockW, 10f); VR(bar, Art.Hex("29304a"));
            float p = VipSignedIn && me != null ? Mathf.Clamp01(me.vipDays / 90f) : 0f;
            if (p > 0f) VR(new Rect(bar.x, bar.y, bar.width * p, bar.height), VViolet);
            string portalMessage = VipPortalMessage;
            VipText(new Rect(unlockX, y + UxPauseSessionTitle, unlockW, unlock.yMax - y - 25f), portalMessage.Length > 0 ? portalMessage : VipForever ? "The Soulreaper is yours forever." : "Consecutive days are not required.", 14f, portalMessage.Length > 0 ? VGold : VMuted, false, TextAnchor.UpperLeft, true, false);
            float halfAction = (w - UxSdSep) * 0.5f;
            if (!VipSignedIn) {
                if (VipButton(new Rect(0, 258, halfAction, 44), "SIGN IN", true, true)) VipSignIn();
                if (VipButton(new Rect(halfAction + UxSdSep, 258, halfAction, 44), "SEE OPTIONS", false, true)) VipTab(0);
            } else {
                VipBuyButton(new Rect(0, 258, halfAction, 44), "vip_month", VipSubscribed ? VipSubscriptionLabel : "SUBSCRIBE TO VIP", false, !VipSubscribed);
                VipBuyButton(new Rect(halfAction + UxSdSep, 258, halfAction, 44), "vip_pass", "BUY 30 DAYS", false, true);
            }
            if (VipSubscribed && VipStoreAllowed) VipPortalButton(new Rect(0, 314, w, 44), false);
            var plays = new Rect(0, unlockBottom, w, n); ClassSelectionArt03.DrawPanel(plays, true);
            VipText(new Rect(UxPauseSessionTitle, plays.y + 14f, w - 36f, 34f), "WHEN VIP ENDS", 19f, VInk, true, TextAnchor.MiddleLeft, false, false);
            n = plays.y + 64f;
            for (int i = 0; i < VipCompactEndCopy.Length; i++) {
                float titleH = VipCompactHeight(VipCompactEndTitles[i], w - 36f, 15);
                VipText(new Rect(UxPauseSessionTitle, n, w - 36f, titleH), VipCompactEndTitles[i], UxDeskReadPx, VInk, false, TextAnchor.UpperLeft, true, false);
                n += titleH;
                float bodyH = VipCompactHeight(VipCompactEndCopy[i], w - 36f, 14);
                VipText(new Rect(UxPauseSessionTitle, n, w - 36f, bodyH), VipCompactEndCopy[i], 14f, Art.Hex("514459"), false, TextAnchor.UpperLeft, true, false);
                n += bodyH + UxPauseSessionTitle;
            }
            VF(new Rect(UxPauseSessionTitle, n - 4f, w - 36f, 1f), Art.Hex("b39a72"), 1f);
            VipText(new Rect(UxPauseSessionTitle, n + 8f, w - 36f, plays.yMax - n - UxSdSep), heroLocked, 14f, VInk, false, TextAnchor.UpperLeft, true, false);
            VipEndScroll();
        }
        void VipCompactGift(Rect viewport) {
            float w = Mathf.Max(180f, viewport.width - UxPauseSessionTitle), left = 16f, controlW = w - left * 2f; VipBeginScroll(viewport, 534f);
            ClassSelectionArt03.DrawPanel(new Rect(0, 0, w, UxDcDeskH), true);
            VipText(new Rect(left, UxSdSep, controlW, 36f), "GIVE VIP TO A FRIEND", UxPauseSessionTitle, VInk, true, TextAnchor.MiddleLeft, true, false);
            string[] steps = { "Recipient", "Confirm account", "Payment" };
            float stepW = (controlW - 16f) / 3f;
            for (int i = 0; i < 3; i++) {
                var stepRect = new Rect(left + i * (stepW + 8f), UxCdBar, stepW, UxPauseSessionTile); VR(stepRect, vipGiftStep >= i ? Art.Hex("4a1f8a") : Art.Hex("e6d8bc"));
                VipText(Inset03(stepRect, 6f, 3f), steps[i], 13f, vipGiftStep >= i ? VIvory : VInk, false, TextAnchor.MiddleCenter, true, false);
            }
            VipIcon(new Rect(left, 108, 44, 44), "gift", false);
            VipText(new Rect(left + UxCdBar, 108, controlW - UxCdBar, 28f), "30 DAYS OF VIP", 16f, VInk, true, TextAnchor.MiddleLeft, false, false);
            VipText(new Rect(left + UxCdBar, 137, controlW - UxCdBar, 32f), "All VIP benefits for a friend's account.", 14f, VInk, false, TextAnchor.UpperLeft, true, false);
            VipText(new Rect(left, 181, controlW, 24f), "Recipient's account name", 14f, VInk, false, TextAnchor.MiddleLeft, false, false);
            var fieldRect = new Rect(left, 210, controlW - 116, 46); var findRect = new Rect(fieldRect.xMax + 10f, 210, 106, 46);
            if (vipGiftStep == 0) vipFriend = VipTextField(fieldRect, vipFriend, 32, "vipfriend");
            else { VR(fieldRect, Color.white); VF(fieldRect, Art.Hex("8a7a5e"), 1f); VipText(Inset03(fieldRect, 10f, 4f), Loc.Raw(vipFriend ?? ""), 16f, VInk, false, TextAnchor.MiddleLeft, false, false); }
            bool canFind = VipSignedIn && VipStoreAllowed && VipCatalogOpen && (VipReviewActive || Store.Available) && (vipFriend ?? "").Trim().Length >= 2 && !StoreCatalog.GiftAsking;
            if (VipButton(findRect, vipGiftStep > 0 ? "CHANGE" : StoreCatalog.GiftAsking ? "..." : "FIND", true, canFind || vipGiftStep > 0)) {
                if (vipGiftStep > 0) { vipGiftStep = 0; StoreCatalog.GiftUrl = null; }
                else { GUI.FocusControl(null); MobileText.Close(); mobileEnter = false; StoreCatalog.PrepareGift((vipFriend ?? "").Trim()); }
            }
            if (!VipReviewActive && VipCatalogOpen && vipGiftStep == 0 && !string.IsNullOrEmpty(StoreCatalog.GiftUrl) && StoreCatalog.GiftFriend == (vipFriend ?? "").Trim()) vipGiftStep = 1;
            string note = !VipStoreAllowed ? "Purchases are unavailable in this app." : !VipSignedIn ? "Sign in to send a gift." : !string.IsNullOrEmpty(StoreCatalog.GiftError) && vipGiftStep == 0 ? StoreCatalog.GiftError : vipGiftStep > 0 ? Loc.Raw(string.Format(Loc.T("Account found: {0}. This account will receive 30 days of VIP."), vipFriend)) : "Find the recipient's account and confirm it before payment.";
            VipText(new Rect(left, 270, controlW, 68), note, 14f, VInk, false, TextAnchor.UpperLeft, true, false);
            VF(new Rect(left, 344, controlW, 1f), Art.Hex("b39a72"), 1f);
            VipText(new Rect(left, 354, controlW * 0.55f, MobileTrackDivider), VipPaymentMethods, 14f, VInk, false, TextAnchor.MiddleLeft, false, false);
            string price = StoreCatalog.Data != null && StoreCatalog.Data.items != null ? StoreCatalog.Price(StoreCatalog.Data.items.vip_gift) : "";
            VipText(new Rect(left + controlW * 0.55f, 350, controlW * 0.45f, 34f), price.Length > 0 ? Loc.Raw(price) : "-", 18f, VInk, false, TextAnchor.MiddleRight, false, false);
            bool canBuy = vipGiftStep == 1 && VipSignedIn && VipStoreAllowed && VipCatalogOpen && (VipReviewActive || !string.IsNullOrEmpty(StoreCatalog.GiftUrl) && StoreCatalog.GiftFriend == (vipFriend ?? "").Trim());
            string giftAction = VipGiftAction(canBuy);
            if (VipButton(new Rect(left, 398, controlW, MobileTouch), giftAction, true, canBuy || !VipSignedIn)) {
                if (!VipSignedIn) VipSignIn(); else { StoreCatalog.OpenUrl(StoreCatalog.GiftUrl); StoreCatalog.GiftUrl = null; vipGiftStep = 2; }
            }
            if (VipButton(new Rect(left, 460, controlW, 44f), "BACK", false, true)) { if (!VipReviewActive) { vipGiftStep = 0; StoreCatalog.GiftUrl = null; MobileText.Close(); } VipTab(0); }
            VipEndScroll();
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetVipMobileIcons07() {
            if (vipMobileAtlas07) Destroy(vipMobileAtlas07); vipMobileAtlas07 = null; vipMobileTiles07.Clear();
        }
        static void BuildVipMobileAtlas07() {
            if (vipMobileAtlas07) return;
            Color32[] pixels = new Color32[VipAtlasWidth07 * VipAtlasHeight07];
            int tile = 0, solidOffset = vipMobileGlyphs07.Count;
            vipMobileTiles07.Clear();
            foreach (var item in vipMobileGlyphs07) {
                vipMobileTiles07.Add(item.Key, tile);
                for (int variant = 0; variant < 2; variant++) {
                    int slot = tile + variant * solidOffset, x = slot % 6 * VipGlyphPitch07 + 4, y = slot / 6 * VipGlyphPitch07 + 4;
                    for (int yy = 0; yy < VipGlyphSize07; yy++)
                        for (int xx = 0; xx < VipGlyphSize07; xx++) {
                            if (vipMobileInk07.TryGetValue(item.Value[yy][xx], out Color32 c))
                                // Top-origin symbol data is copied to a bottom-origin
                                // Texture2D's rows in one bulk Color32 block transfer.
                                pixels[(VipAtlasHeight07 - 1 - y - yy) * VipAtlasWidth07 + x + xx] = variant == 0 ? c : new Color32(255, 255, 255, 255);
                        }
                }
                tile++;
            }
            vipMobileAtlas07 = new Texture2D(VipAtlasWidth07, VipAtlasHeight07, TextureFormat.RGBA32, false) { name = "VIP mobile07 shared pixel atlas", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            vipMobileAtlas07.SetPixels32(pixels);
            vipMobileAtlas07.Apply(false, true);
        }
        void VipMobileIcon07(Rect r, string id, bool selected = false, bool monochrome = false) {
            if (Event.current.type != EventType.Repaint) return;
            Rect draw = r; draw.position += vipDrawOffset;
            if (vipInsideScroll && !vipClip.Overlaps(draw)) return;
            BuildVipMobileAtlas07();
            if (!vipMobileTiles07.TryGetValue(id, out int tile)) return;
            if (monochrome) tile += vipMobileGlyphs07.Count;
            int x = tile % 6 * VipGlyphPitch07 + 4, y = tile / 6 * VipGlyphPitch07 + 4;
            float side = Mathf.Min(r.width, r.height); var rect = new Rect(Mathf.Round(r.center.x - side * 0.5f), Mathf.Round(r.center.y - side * 0.5f), side, side);
            var uv = new Rect(x / (float)VipAtlasWidth07, (VipAtlasHeight07 - y - VipGlyphSize07) / (float)VipAtlasHeight07, VipGlyphSize07 / (float)VipAtlasWidth07, VipGlyphSize07 / (float)VipAtlasHeight07);
            Color old = GUI.color; if (monochrome) GUI.color = old * (selected ? Art.Hex("fff0cb") : Art.Hex("d3c5a4"));
            GUI.DrawTextureWithTexCoords(rect, vipMobileAtlas07, uv, true);
            GUI.color = old;
        }
        void VipMobileReset06() {
            vipMobileSheet06 = VipMobileSheet06.None; vipMobileLastTab06 = -1;
            vipMobilePage06 = 0; vipMobileOfferInitialized06 = false; vipScroll = Vector2.zero; vipScrollDragging = false;
        }
        void VipMobileBegin06(Rect viewport) {
            if (!VipReviewActive && (vipMobileIdentity06 != Online.Token || vipMobileCharacter06 != Online.CharId)) {
                VipMobileReset06(); vipMobileIdentity06 = Online.Token; vipMobileCharacter06 = Online.CharId;
            }
            if (vipMobileLastTab06 != vipTab) {
                vipMobileLastTab06 = vipTab; vipMobileSheet06 = VipMobileSheet06.None; vipMobilePage06 = 0;
                if (vipTab == 0) vipMobileOfferInitialized06 = false;
            }
            vipInsideScroll = false; vipDrawOffset = Vector2.zero;
        }
        void VipMobileRecord06(string role, Rect rect) { }
        bool VipMobileAction06(Rect r, string label, string role, bool selected = false, bool enabled = true) {
            bool fullyVisible = enabled && VipPointVisible(r);
            bool transactional = r == vipArtLayout09.SecondaryHit;
            Rect plate = transactional ? vipArtLayout09.SecondaryPaint : new Rect(r.x, r.y + 2f, r.width, r.height - 4f);
            VipSkin09(plate, selected ? "plan-selected" : !enabled ? "button-secondary.disabled" : fullyVisible ? "button-secondary.hover" : "button-secondary");
            float cap = transactional && !vipArtLayout09.FullFinance ? 6f : 8f;
            VipFinancialCaption09(Inset03(plate, cap, 2f), label, true, transactional ? !vipArtLayout09.FullFinance : vipArtLayout09.Small);
            VipMobileRecord06(role, r);
            return enabled && VipClick(r);
        }
        void VipMobileText06(Rect r, string text, int size = 14, bool bold = false, Color? color = null, bool wrap = false) {
            VipGameText09(r, text, size, false, color ?? VIvory, TextAnchor.MiddleLeft, wrap);
        }
        void VipMobileOpenSheet06(VipMobileSheet06 sheet) { vipMobileSheet06 = sheet; vipScroll = Vector2.zero; }
        void VipMobileBody06(Rect viewport) {
            VipMobileBegin06(viewport);
            if (vipMobileSheet06 != VipMobileSheet06.None) { VipMobileSheetBody06(viewport); return; }
            switch (vipTab) {
                case 0: VipMobileStore06(viewport); break;
                case 1: VipMobileBenefits06(viewport); break;
                case 2: VipMobileMine06(viewport); break;
                case 3: VipMobileGift06(viewport); break;
                default: VipMobileAura06(viewport); break;
            }
        }
    }
}
