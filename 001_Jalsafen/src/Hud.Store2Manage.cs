using System.Linq;
using UnityEngine;

namespace Jalsafen {
    public partial class Hud : MonoBehaviour {
        void DrawVipNewsCompact() {
            Rect window = NewsCompactWindow();
            NewsLetterFrame(window);
            float x = window.x + 14f, width = window.width - 28f;
            NewsCrop(new Rect(window.x + 44f, window.y + 7f, 102f, UxHdAccount), new Rect(353, 50, 291, 79));
            float titleWidth = Mathf.Min(234f, width - 205f);
            float titleHeight = titleWidth / 5.37f;
            float titleX = Mathf.Clamp(window.center.x - titleWidth / 2f, window.x + UxDhudWing, window.xMax - 62f - titleWidth);
            NewsTitle(new Rect(titleX, window.y + (46f - titleHeight) / 2f, titleWidth, titleHeight));
            Rect close = new Rect(window.xMax - 49f, window.y + 1f, 44f, 44f);
            NewsCrop(close, new Rect(1458, 73, 70, 66)); NewsControl("close", close, "X", "close", 22, NewsCream, 2);
            bool mobileCompact = window.height < 250f;
            float panelY = window.y + (mobileCompact ? 44 : 48), panelBottom = window.yMax - (mobileCompact ? 88 : 94);
            float panelHeight = Mathf.Max(76f, panelBottom - panelY - (mobileCompact ? 4 : 6));
            float rightWidth = width * 0.29f, barsWidth = width - rightWidth - UxSdSep;
            float portraitHeight = Mathf.Min(panelHeight, rightWidth / 1.0854f);
            float portraitWidth = portraitHeight * 1.0854f;
            Rect portrait = new Rect(window.xMax - 14f - portraitWidth, panelY + (panelHeight - portraitHeight) / 2f, portraitWidth, portraitHeight);
            NewsCrop(portrait, new Rect(VipPlanDesktopWidth, 110, 445, 410));
            VF(portrait, new Color(.54f, NpcPromptDotStep, NpcPromptOutTime, .55f), 1f);
            ClassSelectionArt03.DrawCornerFrame(portrait, NewsGold);
            float titlePaneHeight = mobileCompact ? MobileTouch :
                Mathf.Clamp(barsWidth / 6.46f, 54f, 74f);
            Rect titlePane = new Rect(x - 4f, panelY,
                Mathf.Min(barsWidth + 4f, titlePaneHeight * 6.46f), titlePaneHeight);
            NewsCrop(titlePane, new Rect(270, 521, 937, VipPlanPlateHeight));
            float titleInset = Mathf.Min(68f, titlePane.width * 0.21f);
            if (titlePaneHeight < 62f) {
                NewsCrop(new Rect(titlePane.x + titleInset, titlePane.y, titlePane.width - titleInset - 8f, titlePane.height),
                    new Rect(500, 542, 660, 108));
            }
            float titleSize = mobileCompact ? 16 : 18, titleBlockTop =
                titlePane.y + (titlePaneHeight - titleSize * 3f) / 2f;
            Rect titleText = new Rect(titlePane.x + titleInset + 7f,
                titleBlockTop, titlePane.width - titleInset - UxPauseSessionTitle, titleSize);
            NewsText(titleText, "90 TOTAL VIP DAYS", mobileCompact ? 14 : 16, NewsCream, 1, false, TextAnchor.MiddleCenter);
            NewsText(new Rect(titleText.x, titleBlockTop + titleSize, titleText.width, titleSize),
                "SOULREAPER FOREVER", mobileCompact ? 14 : 15,
                Art.Hex("ffe36c"), 1, false, TextAnchor.MiddleCenter);
            NewsText(new Rect(titleText.x, titleBlockTop + titleSize * 2f,
                titleText.width, titleSize), "Consecutive or not.", 14, NewsCream, 0,
                false, TextAnchor.MiddleCenter);
            if (panelHeight >= titlePaneHeight + 89f) {
                NewsText(new Rect(x + 5f, panelY + titlePaneHeight + 8, barsWidth - 10, 35),
                    "Soulreaper and Taoist access\nMore inventory, heroes and loadouts", 16, NewsInk,
                    1, false, TextAnchor.MiddleLeft);
            }
            float buttonY = panelY + panelHeight - 44f, choiceWidth = (barsWidth - 8f) / 2f;
            Rect one = new Rect(x, buttonY, choiceWidth, 44), forever = new Rect(x + choiceWidth + 8f, buttonY, choiceWidth, 44);
            VR(new Rect(x, buttonY - 1f, barsWidth, 1f), new Color(.54f, NpcPromptDotStep, NpcPromptOutTime, .32f));
            NewsControl("pass", one, "", "store-pass", 15, NewsInk, 1); NewsControl("forever", forever, "", "store-soulreaper", 15, NewsInk, 1);
            NewsText(new Rect(one.x + 2, one.y + 2, one.width - 4, 19), "30 days - no renewal", 14, NewsInk, 1, false, TextAnchor.MiddleCenter);
            NewsText(new Rect(one.x + 2, one.y + 21, one.width - 4, 23), Loc.Raw(NewsPrice(StoreCatalog.Data?.items?.vip_pass)), 21, NewsInk, 1, false, TextAnchor.MiddleCenter);
            NewsText(new Rect(forever.x + 2, forever.y + 2, forever.width - 4, 19), "Permanent Soulreaper", 14, NewsInk, 1, false, TextAnchor.MiddleCenter);
            NewsText(new Rect(forever.x + 2, forever.y + 21, forever.width - 4, 23), Loc.Raw(NewsPrice(StoreCatalog.Data?.items?.soulreaper)), 21, NewsInk, 1, false, TextAnchor.MiddleCenter);
            float rightX = width * 0.3f, secondaryWidth = width * 0.23f, rightButtonHeight = mobileCompact ? 44 : 48;
            Rect dismiss = new Rect(x, panelBottom, rightX, rightButtonHeight);
            NewsText(new Rect(dismiss.x, dismiss.y + 1, dismiss.width, MobileTrackDivider), ShowStripeVipPlans ? "1, 3 or 12 months" : Loc.Raw(NewsMonthPrice),
                ShowStripeVipPlans ? 14 : 23, NewsInk, 1, false, TextAnchor.MiddleCenter);
            NewsText(new Rect(dismiss.x, dismiss.y + 27, dismiss.width, 17), "Automatic renewal", 14, NewsInk, 0, false, TextAnchor.MiddleCenter);
            NewsControl("primary", new Rect(x + rightX + 4f, panelBottom, width - rightX - secondaryWidth - 9f, rightButtonHeight),
                NewsPrimaryLabel, "store", 21, NewsCream, 3, true);
            NewsControl("dismiss", new Rect(x + width - secondaryWidth, panelBottom, secondaryWidth, 44f), "NOT NOW", "dismiss", 15, NewsInk, 3);
            NewsControl("benefits", new Rect(x, panelBottom + rightButtonHeight, width * 0.36f, 44f), "See all benefits  >", "benefits", 15, Art.Hex("6c0eb1"), 1);
            NewsCheckbox(new Rect(x + width * 0.38f, panelBottom + rightButtonHeight, width * 0.62f, 44f), 14);
        }
        void NewsBeginBody(Rect viewport, float contentHeight) {
            float max = Mathf.Max(0f, contentHeight - viewport.height);
            Event e = Event.current;
            if (max > 0f && e.type == EventType.ScrollWheel && viewport.Contains(mouse)) { newsScroll = Mathf.Clamp(newsScroll + e.delta.y * 22f, 0f, max); e.Use(); }
            if (max > 0f && e.type == EventType.MouseDown && e.button == 0 && viewport.Contains(mouse)) { newsDragging = true; newsDragY = mouse.y; newsDragScroll = newsScroll; e.Use(); }
            if (newsDragging && e.type == EventType.MouseDrag) { newsScroll = Mathf.Clamp(newsDragScroll + newsDragY - mouse.y, 0f, max); e.Use(); }
            if (newsDragging && (e.type == EventType.MouseUp || e.type == (EventType)UxPauseN)) { newsDragging = false; if (e.type == EventType.MouseUp) e.Use(); }
            newsScroll = Mathf.Clamp(newsScroll, 0f, max);
            newsBodyClip = viewport;
            newsMetricOffset = viewport.position;
            newsInsideBody = true;
            GUI.BeginGroup(viewport);
        }
        void NewsControl(string id, Rect r, string label, string action, int size, Color color, int font = 1, bool surface = false) {
            bool hover = r.Contains(mouse); float amount; vipNewsHover.TryGetValue(id, out amount);
            if (Event.current.type == EventType.Repaint) { amount = VipNewsReviewActive ? (hover ? 1f : 0f) : Mathf.MoveTowards(amount, hover ? 1f : 0f, Time.unscaledDeltaTime / 0.14f); vipNewsHover[id] = amount; }
            if (surface) {
                if (id == "primary") NewsCrop(r, new Rect(562, 679, 543, 99));
                else if (id == "pass" || id == "forever") NewsCrop(r, new Rect(540, 785, 285, 55));
                else NewsCrop(r, new Rect(1163, UxTabsSecondaryY, 302, 50));
            }
            if (amount > .001f) VF(new Rect(r.x + 7, r.y + 5, r.width - 14, r.height - 10), new Color(1, .78f, .37f, amount * .75f), 1f);
            if (!string.IsNullOrEmpty(label)) NewsText(new Rect(r.x + 10, r.y + 1, r.width - 20, r.height - 2), label, size, Color.Lerp(color, Color.white, amount * .16f), font, false, TextAnchor.MiddleCenter);
            NewsRecordButton(id, r);
            if (NewsClick(r)) DismissVipNews(action);
        }
        void NewsCheckbox(Rect r, int size) {
            Rect box = new Rect(r.x + 1, r.center.y - 10, 20, 20); VR(box, new Color(1, .95f, .8f, .6f)); VF(box, NewsGold, 2f);
            if (vipNewsHide) NewsText(box, "X", 17, Art.Hex("6c0eb1"), 1, false, TextAnchor.MiddleCenter);
            NewsText(new Rect(r.x + UxHdAccount, r.y, r.width - UxHdAccount, r.height), "Don't show this announcement again", size, NewsInk, 0, true, TextAnchor.MiddleLeft);
            NewsRecordButton("checkbox", r);
            if (!NewsClick(r)) return;
            vipNewsHide = !vipNewsHide; PlayerPrefs.SetInt(VipNewsPreference, vipNewsHide ? 1 : 0); PlayerPrefs.Save(); Sfx.Play("ui", .35f, .08f);
        }
        bool NewsClick(Rect r) {
            if (!r.Contains(mouse) || !vipNewsOpen || vipNewsWaitRelease || Time.unscaledTime - vipNewsOpenedAt < .26f || Event.current.type != EventType.MouseDown || Event.current.button != 0) return false;
            Event.current.Use(); return true;
        }
        void NewsRecordButton(string id, Rect r) {
#if UNITY_EDITOR
            if (!synthEmit) return;
            if ((id == "pass" || id == "forever") && vipNewsStep != 2) return;
            if (id == "primary" && vipNewsStep != 1 || id == "dismiss" && vipNewsStep != 1) return;
            if (id == "checkbox") VipRecordButton(id, new Vector2(r.x + 10f, r.center.y), 0, 0, Vector2.zero);
            else VipCenterButton(id, r);
#endif
        }
        void ResetVipPlans() { vipPlanChoice = -1; vipPlanChosenAt = Time.unscaledTime - 1f; }
        void DrawVipPlans() {
            bool desktop = !TouchControls.Active;
            if (desktop) { float scale = Mathf.Min(VW / 1136f, VH / 568f); GUI.matrix *= Matrix4x4.Scale(new Vector3(scale, scale, 1f)); ui *= scale; VW /= scale; VH /= scale; mouse = Event.current.mousePosition; }
            Rect screen = new Rect(0f, 0f, VW, VH); VR(screen, new Color(.025f, .025f, .055f, .24f)); Block(screen);
            bool mobileCompact = !desktop && VH < 324f;
            Rect safe = desktop ? new Rect((VW - VipPlanDesktopWidth) * .5f, (VH - VipPlanDesktopHeight) * .5f,
                VipPlanDesktopWidth, VipPlanDesktopHeight) :
                Inset03(screen, Mathf.Max(8f, VW * .043f), mobileCompact ? 6f : Mathf.Max(7f, VH * .04f));
            if (!desktop) {
                float safeWidth = Mathf.Min(safe.width, safe.height * 2.43f);
                safe = new Rect(safe.center.x - safeWidth * .5f, safe.y, safeWidth, safe.height);
            }
            float cw = safe.width, s = Mathf.Clamp(safe.height / 342f, .72f, 1.24f);

            float topY = safe.y + 6f * s;
            Rect titlePlate = new Rect(safe.x + 54f, topY, safe.width - 108f, 24f * s);
            Rect close = new Rect(safe.xMax - 51, safe.y + 5, 44, 44);
            VR(Inset03(safe, 2f, 2f), VipPlanNight);
            VipSkin09(safe, "frame-gold-border");
            Rect emblem = new Rect(safe.center.x - 14f * s, safe.y - 6f * s, 28f * s, 19f * s);
            VipArtIcon09(emblem, "crown");
            float ruleY = titlePlate.center.y + 1f;
            float ruleWidth = Mathf.Max(0f, (safe.width - 445f * s) * .5f - UxPauseSessionTile);
            VipPlanRule(safe.x + 31f, ruleY, ruleWidth, false);
            VipPlanRule(safe.xMax - 31f - ruleWidth, ruleY, ruleWidth, true);
            VipPlanText(titlePlate, "Choose your VIP", Mathf.RoundToInt(19f * s), 13, true);
            VipSkin09(Inset03(close, 7f, 7f), "close");
            VipArtIcon09(Inset03(close, 14f, 14f), "close", true);
            if (VipClick(close) || Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { if (Event.current.type == EventType.KeyDown) Event.current.Use(); VipTab(0); Class03ConsumeInput(); return; }

            float benefitsY = titlePlate.yMax + 1f, benefitsHeight = 22f * s;
            float benefitInset = mobileCompact ? 49 : 37f;
            DrawVipPlanBenefits(new Rect(safe.x + benefitInset, benefitsY, safe.width - benefitInset * 2f, benefitsHeight), s);
            float text3Y = benefitsY + benefitsHeight + 1f;
            Rect text3 = new Rect(safe.x + 32f, text3Y, safe.width - UxSdBar, UxDeskReadPx * s);
            string status = VipPlanStatus();
            VipPlanText(text3, string.IsNullOrEmpty(status) ? "Illustrative armor" : Loc.Raw(status), mobileCompact ? UxPauseN : 13, 10, false, VMuted);

            float actionHeight = 45f, buttonY = safe.yMax - actionHeight;
            float actionY = mobileCompact ? buttonY : buttonY - 21f * s - 44f;
            float actionWidth = desktop ? 396.28574f : cw * (mobileCompact ? .32f : .45f);
            float actionX = mobileCompact ? safe.x + cw * .25f : safe.center.x - actionWidth * .5f;
            Rect subscribe = new Rect(actionX, actionY, actionWidth, 44);
            Rect details = mobileCompact ? new Rect(safe.x + 20f, subscribe.y - 20f, cw - 40f, 19f) :
                new Rect(safe.x + 20f, subscribe.yMax, cw - 40f, buttonY - subscribe.yMax);
            float cardInset = Mathf.Max(UxDeskReadPx, safe.width * .055f), cardGap = Mathf.Max(10f, safe.width * .024f);
            float cardWidth = (safe.width - cardInset * 2f - cardGap * 2f) / 3f;
            float cardsY = text3.yMax + 3f * s;
            float cardsBottom = desktop ? cardsY + cardWidth * 0.99776286f - 3f :
                (mobileCompact ? details.y : subscribe.y) - 2f * s;
            if (vipPlanChoice < 0) vipPlanChoice = InitialVipPlan();
            for (int i = 0; i < VipPlanDurations.Length; i++) {
                Rect card = new Rect(safe.x + cardInset + i * (cardWidth + cardGap), cardsY, cardWidth, cardsBottom - cardsY);
                if (vipPlanChoice != i && VipClick(card)) { vipPlanChoice = i; vipPlanChosenAt = Time.unscaledTime; Sfx.Play("ui", .5f, .08f); }
                DrawVipPlanCard(card, i, vipPlanChoice == i, s, mobileCompact, desktop);
            }
            DrawVipPlanAction(subscribe);
            VipPlanText(details, VipPlanRenewal(), mobileCompact ? UxPauseN : 13, 9, false, VMuted);
            float footerWidth = cw * .67f, gap = 8f, buttonWidth = (footerWidth - gap * 2f) / 3f;
            Rect restore = new Rect(safe.center.x - footerWidth * .5f, buttonY, buttonWidth, 44);
            Rect billing = new Rect(restore.xMax + gap, buttonY, buttonWidth, 44);
            Rect cooldown = new Rect(billing.xMax + gap, buttonY, buttonWidth, 44);
            if (mobileCompact) {
                restore = UnityEngine.Rect.MinMaxRect(safe.x + UxSdSep, buttonY, subscribe.x - 6f, safe.yMax - 1f);
                float mobileActionsWidth = (safe.xMax - UxSdSep - subscribe.xMax - UxSdSep) * .5f;
                billing = new Rect(subscribe.xMax + 6f, buttonY, mobileActionsWidth, 44f);
                cooldown = new Rect(billing.xMax + 6f, buttonY, mobileActionsWidth, 44f);
            }
            DrawVipPlanFooter(restore, billing, cooldown);
        }
        void DrawVipPlanBenefits(Rect area, float scale) {
            IosVipBenefitChip(area, scale, 0, "Exclusive aura", "flame");
            bool tabletChipCount = area.width < 490f;
            IosVipBenefitChip(area, scale, 1, tabletChipCount ? (Loc.Pt ? Loc.Raw("Venda auto.") : "Auto-sell") : "Auto-sell", "cart");
            IosVipBenefitChip(area, scale, 2, tabletChipCount ? (Loc.Pt ? Loc.Raw("Reforja auto.") : "Auto-reforge") : "Auto-reforge",
                "details");
            string fourthLabel = tabletChipCount ? (Loc.Pt ? Loc.Raw("8 vagas") : "8 hero slots") :
                (area.width < 590f ? "8 hero slots" : "+3 inventory pages");
            IosVipBenefitChip(area, scale, 3, fourthLabel, "inventory");
        }
        void IosVipBenefitChip(Rect area, float scale, int column, string label, string icon) {
            float width = Mathf.Min(area.width, 655f * scale), chipWidth = (width - UxPauseSessionTitle) * .25f;
            Rect chip = new Rect(area.center.x - width * .5f + column * (chipWidth + 6f), area.y, chipWidth, area.height);
            VipSkin09(chip, "plan-normal");
            float iconSize = Mathf.Min(UxDeskReadPx, chip.height - 6f);
            VipArtIcon09(new Rect(chip.x + 7f, chip.center.y - iconSize * .5f, iconSize, iconSize), icon);
            Rect text = new Rect(chip.x + iconSize + 10f, chip.y,
                chipWidth - iconSize - UxDeskReadPx, chip.height);
            VipPlanText(text, label, Mathf.RoundToInt(13f * scale), 9);
        }
        void DrawVipPlanCard(Rect card, int index, bool selected, float scale, bool compact, bool desktop) {
            float footerHeight = desktop ? card.width * 0.32438478f : Mathf.Clamp(card.height * .3f, compact ? 49 : 61, 99);
            float exactPlateInset = desktop ? card.width * 0.015659954f : 2;
            Rect art = new Rect(card.x, card.y, card.width, card.height - footerHeight + 3f);
            Rect plate = new Rect(card.x + exactPlateInset, card.yMax - footerHeight, card.width - exactPlateInset * 2f, footerHeight);
            Color rim = index == 2 ? VipPlanGoldRim : VipPlanPurpleRim;
            Rect glow = UnityEngine.Rect.MinMaxRect(card.x - card.width * .08f, card.y - card.height * .08f, card.xMax + card.width * .08f, card.yMax + card.height * .08f);
            ScaleMode avatarMode = desktop ? ScaleMode.ScaleToFit : ScaleMode.StretchToFill;
            if (selected && index > 0) {
                float aura = Time.unscaledTime - vipPlanChosenAt;
                float pulse = VipReviewActive ? 1f : .82f + NpcPromptOutTime * Mathf.Sin(aura * (index == 2 ? EmoteLife : 3.5f)) +
                    .16f * Mathf.Exp(-aura * 5f);
                Color before = GUI.color;
                GUI.color = new Color(before.r, before.g, before.b, before.a * pulse);
                VipPlanArt(glow, index == 2 ? "vip-gold-halo" : "vip-violet-halo", avatarMode);
                GUI.color = before;
            }
            if (desktop) DrawVipPlanDesktopGlass(art, VipPlanIllustrations[index]);
            else VipPlanArt(art, VipPlanIllustrations[index], ScaleMode.StretchToFill);
            VipPlanArt(plate, selected && index == 2 ? "vip-plate-gold" : selected && index == 1 ? "vip-plate-violet" : "vip-plate-normal", avatarMode);
            if (selected && index > 0) {
                Color before = GUI.color; GUI.color = rim * before;
                VipPlanArt(glow, "vip-selection-rim", avatarMode); GUI.color = before;
            }
            VipPlanOffer offer = GetVipPlanOffer(index);
            bool priced = !string.IsNullOrEmpty(offer.Price); Color priceColor = priced ? VIvory : VMuted;
            int savings = offer.Savings;
            float footerY = plate.y + (desktop ? 10 : compact ? 4 : 6);
            float headingInset = desktop ? 17f : 10;
            float markerSize = Mathf.Clamp(UxSdSep * scale, 10, 17);
            Rect marker = new Rect(plate.x + headingInset, footerY + 8 - markerSize * .5f, markerSize, markerSize);
            Color markerColor = selected ? (index == 0 ? VGold : rim) : VMuted;
            if (Event.current.type == EventType.Repaint) {
                GUI.DrawTexture(marker, Texture2D.whiteTexture, ScaleMode.StretchToFill,
                    true, 0, markerColor, 1.4f, markerSize * .5f);
                if (selected) GUI.DrawTexture(Inset03(marker, 3f, 3f), Texture2D.whiteTexture,
                    ScaleMode.StretchToFill, true, 0, markerColor, 0, markerSize * .5f);
            }
            float badgeWidth = savings > 0 ? Mathf.Clamp(41f * scale, UxHdAccount, 50f) : 0f;
            Rect label = desktop ? new Rect(plate.x + 58f, footerY, plate.width - 116f, 16f) :
                new Rect(marker.xMax + 5f, footerY, plate.xMax - marker.xMax - badgeWidth - UxDeskReadPx, 16f);
            VipPlanText(label, VipPlanDurations[index], Mathf.RoundToInt(UxSdSep * scale), 9, true);
            if (savings > 0) {
                Rect badge = new Rect(plate.xMax - badgeWidth - (desktop ? headingInset : 7f), footerY, badgeWidth, 16f);
                VipSkin09(badge, "plan-selected");
                VipPlanText(badge, Loc.Raw($"-{savings}%"), compact ? 10 : 12, 9);
            }
            Color markerLine = Art.Hex(index == 2 && selected ? "7a5839" : "4d4966");
            VR(new Rect(plate.x + headingInset, footerY + 17f, plate.width - headingInset * 2f, 1f), markerLine);
            Rect price = UnityEngine.Rect.MinMaxRect(plate.x + 8, footerY + UxPauseSessionTitle, plate.xMax - 8, plate.yMax - (desktop ? 27 : compact ? 13 : 18));
            VipPlanText(price, priced ? Loc.Raw(offer.Price) : offer.Status,
                priced ? Mathf.RoundToInt(20 * scale) : Mathf.RoundToInt(14 * scale), priced ? UxPauseN : 9, priced, priceColor);
            Rect cadence = new Rect(plate.x + 8, plate.yMax - (desktop ? 25 : compact ? 15 : 17), plate.width - 16, 14);
            VipPlanText(cadence, VipPlanCycles[index],
                compact ? 10 : 12, 9, false, priceColor);
        }
        bool VipPlanButton(Rect hit, string title, bool primary, bool enabled = true) {
            enabled = enabled && GUI.enabled && !VipBusy; bool hot = enabled && VipPointVisible(hit);
            string skin = primary ? "button-primary" : "button-secondary";
            if (!enabled) skin += ".disabled"; else if (hot) skin += GameInput.LMB ? ".pressed" : ".hover";
            Rect draw = Inset03(hit, 0, primary ? 3 : 6);
            if (primary && enabled) {
                if (hot && GameInput.LMB) draw = Inset03(draw, 2, 1);
                VipPlanArt(draw, "vip-subscribe");
            } else VipSkin09(draw, skin);
            VipPlanText(Inset03(draw, 8, 2), title, primary ? 19 : 13, primary ? 12 : 9,
                primary, enabled ? VIvory : VMuted);
            return enabled && VipClick(hit);
        }
        void VipPlanText(Rect area, string text, int size, int minimum, bool pixel = false, System.Nullable<Color> color = null) {
            string word = Loc.T(text);
            if (area.width <= 0f || area.height <= 0f || string.IsNullOrEmpty(word)) return;
            GUIContent content = new GUIContent(word);
            while (!VipPlanFits(area, word, content, size, pixel)) {
                size--;
                if (size < minimum) {
                    if (!pixel) { size = minimum; break; }
                    pixel = false; size = minimum + 1;
                }
            }
            VipGameText09(area, Loc.Raw(word), size, pixel, color ?? VIvory, TextAnchor.MiddleCenter, false);
        }
        bool VipPlanFits(Rect area, string value, GUIContent content, int size, bool pixel) {
            GUIStyle style = VipGameStyle09(size, pixel, value, false, TextAnchor.MiddleLeft);
            if (VipInkBounds09(style.font, value, size, out Rect atlasBounds, out float _))
                return atlasBounds.width <= area.width && atlasBounds.height <= area.height;
            return style.CalcSize(content).x <= area.width && style.CalcHeight(content, area.width) <= area.height;
        }
        void DrawVipPlanDesktopGlass(Rect rect, string asset) {
            if (Event.current.type != EventType.Repaint || rect.width <= 0f || rect.height <= 0f) return;
            Texture2D texture = VipArtTexture09(asset); if (!texture) return;
            float fullHeight = rect.width * texture.height / texture.width;
            float crop = Mathf.Min(1f, rect.height / fullHeight);
            rect.height = fullHeight * crop;
            GUI.DrawTextureWithTexCoords(rect, texture, new Rect(0, 1f - crop, 1, crop), true);
        }
        void VipPlanArt(Rect rect, string asset, ScaleMode mode = ScaleMode.StretchToFill) {
            if (Event.current.type != EventType.Repaint || rect.width <= 0f || rect.height <= 0f) return;
            Texture2D texture = VipArtTexture09(asset); if (texture) GUI.DrawTexture(rect, texture, mode, true);
        }
        void VipPlanRule(float x, float y, float width, bool reversed) {
            if (width < 8f) return;
            VR(new Rect(x, y, width, 1f), Art.Hex("ac874d"));
            ClassSelectionArt03.DrawCrystal(new Rect((reversed ? x : x + width - 2f) - 3f, y - 4f, 8f, 9f), 1f);
        }
        static bool VipReviewActive => false;
        static bool VipSignedIn => Online.SignedIn;
        static bool VipActive => Entitlements.Vip;
        static bool VipForever => Entitlements.SoulreaperForever;
        static bool VipSubscribed => StoreCatalog.Subscribed;
        static bool VipSubscriptionRenews => StoreCatalog.SubscriptionRenews;
        static bool VipSubscriptionPaymentPending => StoreCatalog.SubscriptionPaymentPending;
        static string VipStatusText {
            get {
                if (!VipSignedIn) return "GUEST";
                if (VipSubscriptionPaymentPending) return "PAYMENT PENDING";
                if (!VipActive) return "NO VIP";
                if (!VipSubscriptionRenews) return "VIP ACTIVE";
                return "VIP - AUTO-RENEWS";
            }
        }
        static string VipSubscriptionLabel => VipSubscriptionPaymentPending ? "PAYMENT PENDING" : "ALREADY SUBSCRIBED";
        static bool VipCatalogOpen => StoreCatalog.Data != null && StoreCatalog.Data.open;
        static bool VipPixAvailable => StoreCatalog.Data != null && string.Equals(StoreCatalog.Data.currency, "BRL", System.StringComparison.OrdinalIgnoreCase);
        static string VipPaymentMethods => VipPixAvailable ? "Pix or card" : "Card";
        static string VipProductNote(int product) {
            if (product == 0) return VipPixAvailable ? "One purchase - Pix or card" : "One purchase - card";
            return product == 1 ? "Monthly card subscription" : VipPaymentMethods;
        }
    }
}
