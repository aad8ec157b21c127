/*
 * Draws the VIP hub overlay for the Hud with Unity's immediate-mode GUI: a store with four product
 * cards and a 90-day progress band, a benefits page, and a header of five tabs. DrawVipHub saves
 * the Hud's shared layout state (ui scale, VW/VH canvas size, mouse, GUI.matrix, GUI.color,
 * class03Compact), switches to a 1672x941 design canvas or to logical pixels in compact mode, and
 * restores it all in its finally block. It then sends drawing to the plans screen, the unified or
 * desk layout, or the classic tabbed panel. The tab methods place rects through R(), which offsets
 * by vipOrigin, so they depend on DrawVipHub setting vipOrigin first. Clicks in the header call
 * VipTab, and closing clears vipOpen.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    // central de VIP: loja, beneficios, meu VIP, presente e aura
    public partial class Hud
    {
        // true enquanto a central esteja desenhada
        private bool DrawVipHub(Player p)
        {
            // A click held over from an earlier pass becomes this pass's click and is cleared, so
            // it is acted on only once.
            if (vipHeldClick) { clicked = true; vipHeldClick = false; }
            // These fields are shared with the rest of the Hud and are overwritten below, so they
            // are saved here and put back in the finally block, even on an early return or an
            // exception.
            float oldu = ui, oldw = VW, oldh = VH, oldx = mouse.x;
            float oldy = mouse.y;
            Matrix4x4 oldm = GUI.matrix;
            Color oldc = GUI.color;
            bool oldCompact = class03Compact;
            try
            {
                var f = SafeFrame.Frame;
                float pp = PauseDisplayMetrics.PixelRatio;
                // Compact mode is chosen when the safe frame, measured in logical pixels, is under
                // 1050 wide or 620 high; a 2000x1200 frame at pixel ratio 2 gives 1000x600, which
                // is compact.
                vipCompact = (f.width / pp < 1050f || f.height / pp < 620f);
                // On desktop the scale fits the whole 1672x941 design canvas into the frame and
                // keeps its aspect, e.g. 2560x1440 gives min(1.531, 1.530) = 1.530; compact mode
                // scales by the pixel ratio, so its layout is in logical pixels.
                float sc = vipCompact ? pp : Mathf.Min(f.width / 1672f, f.height / 941f);
                // VW and VH become the frame size in canvas units, e.g. 2560 / 1.530 ≈ 1673, which
                // can be slightly wider than the design width.
                ui = sc; VW = f.width / sc; VH = f.height / sc;
                // After this matrix all rects below are in canvas units, measured from the safe
                // frame's corner.
                GUI.matrix = Matrix4x4.TRS(f.position, Quaternion.identity, new Vector3(sc, sc, 1f));
                // The mouse is read again after every matrix change, so hit tests use the same
                // space as the drawing.
                mouse = Event.current.mousePosition;
                class03Compact = vipCompact;
                // On desktop the design layout is centred in the canvas and rounded to whole
                // units, e.g. VW 1700 gives an x origin of 14; compact layouts start at zero.
                vipOrigin = vipCompact ? Vector2.zero : new Vector2(Mathf.Round((VW - 1672f) / 2f), Mathf.Round((VH - 941f) / 2f));
                vipDrawOffset = Vector2.zero;
                vipInsideScroll = false;
                VipSyncSession();
                // The catalog is not loaded while VipReviewActive is set.
                if (!VipReviewActive) StoreCatalog.Load();

                // Tab 5 is the plans screen and is shown only when the store is allowed; the early
                // return still runs the finally restore.
                if (vipTab == 5 && VipStoreAllowed)
                {
                    DrawVipPlans();
                    return true;
                }

                // paisagem mostra a leitura unificada
                if (vipCompact && TouchControls.Active && f.width > f.height && !VipReviewActive && LiveConfig.F("ux.vip") > 0.5f) return DrawVipUnified(p, f);

                // The desk layout needs the full-size canvas, no touch controls, no review mode
                // and its own config flag.
                if (!vipCompact && !TouchControls.Active && !VipReviewActive && LiveConfig.F("ux.vipdesk") > 0.5f) return DrawVipDesk(p, f);

                // Opening progress runs from 0 to 1 over 0.28 seconds of unscaled time after
                // vipOpenedAt; review mode jumps straight to the end.
                float time = VipReviewActive ? 1f : Mathf.Clamp01((Time.unscaledTime - vipOpenedAt) / 0.28f);
                // Cubic ease-out: halfway in time (0.5) gives 1 - 0.125 = 0.875, so most of the
                // motion happens early.
                float open = 1f - Mathf.Pow(1f - time, 3f);
                VR(new Rect(0f, 0f, VW, VH), new Color(0.02f, 0.015f, 0.05f, 0.82f * open));
                VipMotes(new Rect(0f, 0f, VW, VH), open);
                Block(new Rect(0f, 0f, VW, VH));
                // The panel grows from 97% to full size while it opens.
                float zoom = Mathf.Lerp(0.97f, 1f, open);
                Vector2 pivot = new Vector2(VW / 2f, VH / 2f);
                // Scaling by zoom and translating by pivot*(1-zoom) keeps the canvas centre fixed;
                // with VW 1672 and zoom 0.97 the offset is 25.08, and 836*0.97 + 25.08 = 836.
                GUI.matrix *= Matrix4x4.TRS(new Vector3(pivot.x * (1f - zoom), pivot.y * (1f - zoom), 0f), Quaternion.identity, new Vector3(zoom, zoom, 1f));
                mouse = Event.current.mousePosition;
                GUI.color = new Color(1f, 1f, 1f, open);
                // Compact frames fill the canvas less an 8-unit margin; the desktop frame is a
                // fixed 1552x820 at (60,60) in design coordinates.
                var frame = vipCompact ? new Rect(8f, 8f, VW - 16f, VH - 16f) : R(60f, 60f, 1552f, 820f);
                ClassSelectionArt03.DrawPanel(frame, false);
                ClassSelectionArt03.DrawWindowEdge(frame, true);
                VipHeader(frame);

                // Tab switches get a separate 0.22-second eased slide, measured by VipTabProgress.
                float tabTime = VipTabProgress(0.22f);
                float tabOpen = 1f - Mathf.Pow(1f - tabTime, 3f);
                // The slide direction follows whether the new tab index is higher or lower than
                // the previous one.
                float tabDir = vipTab >= vipPrevTab ? 1 : -1;
                var oldTabMatrix = GUI.matrix;
                // The content starts up to 26 units off to the side and slides to rest; going to a
                // higher tab starts it on the right.
                GUI.matrix = oldTabMatrix * Matrix4x4.Translate(new Vector3((1f - tabOpen) * 26f * tabDir, 0f, 0f));
                mouse = Event.current.mousePosition;
                // The body fades from 25% to full alpha during the slide, multiplied by the
                // opening fade.
                GUI.color = new Color(1f, 1f, 1f, open * (0.25f + 0.75f * tabOpen));
                // The content area starts below the header (60 or 96 tall) with a 4 or 6 unit gap,
                // and only the compact path uses it.
                var area = new Rect(frame.x + 12, frame.y + (vipCompact ? 64 : 102), frame.width - 24, frame.height - (vipCompact ? 76 : 114));
                // Compact mode draws all its content in one view; desktop draws one tab, and the
                // default case covers tab 4 and any other index.
                if (vipCompact) VipCompactContent(area);
                else switch (vipTab)
                {
                    case 0: VipStoreTab(p); break;
                    case 1: VipBenefitsTab(); break;
                    case 2: VipMineTab(); break;
                    case 3: VipGiftTab(); break;
                    default: VipAuraTab(); break;
                }
                // The slide matrix is removed before the close key is handled, so it only affects
                // the tab body.
                GUI.matrix = oldTabMatrix;
                mouse = Event.current.mousePosition;
                GUI.color = new Color(1f, 1f, 1f, open);
                // Escape is consumed and closes the hub, but this pass still returns true, so the
                // hub counts as drawn for this frame.
                if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { Event.current.Use(); vipOpen = false; }
                return true;
            }
            finally { GUI.matrix = oldm; ui = oldu; VW = oldw; VH = oldh; mouse = new Vector2(oldx, oldy); GUI.color = oldc; class03Compact = oldCompact; }
        }

        // ponto do layout na escala da central
        private Rect R(float x, float y, float w, float h) => new Rect(vipOrigin.x + x, vipOrigin.y + y, w, h);

        // cabecalho: marca visual + 5 abas + fechar
        private void VipHeader(Rect win)
        {
            // Compact headers are drawn by VipHeaderProduction25510; the code below lays out the
            // desktop header.
            if (vipCompact) { VipHeaderProduction25510(win); return; }
            var bar = new Rect(win.x, win.y, win.width, vipCompact ? 60 : 96);
            ClassSelectionArt03.DrawPanel(bar, false);
            var logo = ClassSelectionArt03.Logo;
            float logoWidth = vipCompact ? (win.width < 700f ? 96 : 128) : 224;
            var mark = vipCompact ? new Rect(bar.x + 12, bar.y + 8, logoWidth, 44) : new Rect(bar.x + 32, bar.y + 16, 224, 64);
            if (logo) GUI.DrawTexture(mark, logo, ScaleMode.ScaleToFit);
            var names = new[] { "STORE", "BENEFITS", "MY VIP", "GIFT", "AURA" };
            var close = new Rect(bar.xMax - (vipCompact ? 56 : 88), bar.y + (vipCompact ? 8 : 20), vipCompact ? 44 : 56, vipCompact ? 44 : 56);
            float topStart = bar.x + (vipCompact ? logoWidth + 24f : 276f);
            float gap = vipCompact ? 4 : 16;
            // Desktop tabs are 220 wide with 16 between them starting at 276, so tab i sits at 276
            // + i*236 and the fifth ends at 1440.
            float barWidth = vipCompact ? (close.x - 8f - topStart - gap * 4f) / 5f : 220f;
            for (int i = 0; i < 5; i++)
            {
                var r = new Rect(topStart + i * (barWidth + gap), bar.y + (vipCompact ? 8 : 20), barWidth, vipCompact ? 44 : 56);
                bool on = vipTab == i, over = r.Contains(mouse);
                if (on)
                {
                    VR(r, new Color(0.2f, 0.1f, 0.38f, 0.95f));
                    VipCornerAccents04(r, VGold);
                    // The active desktop tab gets a small crystal above it as well as its fill,
                    // corner accents and underline.
                    if (!vipCompact) ClassSelectionArt03.DrawCrystal(new Rect(r.center.x - 6, bar.y + 4, 12, 18), 1f);
                    VR(new Rect(r.x + 12, r.yMax - 2, r.width - 24, 1), VLilac);
                }
                else if (over) VR(r, new Color(1f, 1f, 1f, 0.05f));
                // In narrow compact windows the gift tab shows the localized upper-case "Gift" in
                // place of its constant name.
                var tabLabel = vipCompact && win.width < 700f && i == 3 ? Loc.Raw(Loc.Upper(Loc.T("Gift"))) : names[i];
                if (vipCompact)
                    VipText(Inset03(r, win.width < 700f ? 1 : 2, 0f), tabLabel, win.width < 700f ? 12 : 13, on ? VIvory : VMuted, false, TextAnchor.MiddleCenter, false, true);
                else
                {
                    var ts = VipStyle(true); ts.fontSize = 14; ts.wordWrap = false;
                    // The label is measured at size 14 so the 24-unit icon, a 12-unit gap and the
                    // label can be centred as one group; a label 80 wide makes a 116-wide group
                    // that starts 58 left of the tab centre.
                    float tab = ts.CalcSize(new GUIContent(Loc.T(tabLabel))).x, tabStart = r.center.x - (36 + tab) * 0.5f;
                    var icon = new Rect(tabStart, r.center.y - 12, 24, 24);
                    // Tab indexes map to icons, with index 4 falling through to the flame.
                    VipIcon(icon, i == 3 ? "gift" : i == 2 ? "rune" : i == 1 ? "crown" : i == 0 ? "chest" : "flame", false);
                    VipText(new Rect(tabStart + 36, r.y, tab + 2, r.height), tabLabel, 14, on ? VIvory : VMuted, true, TextAnchor.MiddleLeft);
                }
                if (VipClick(r)) VipTab(i);
            }
            ClassSelectionArt03.DrawRow(close, close.Contains(mouse) ? 1 : 0, false);
            ClassSelectionArt03.DrawCloseIcon(close, VIvory);
            // Closing also closes mobile text input, consumes the pending input and plays the UI
            // sound.
            if (VipClick(close)) { vipOpen = false; MobileText.Close(); Class03ConsumeInput(); Sfx.Play("ui", 0.5f, 0.08f); }
        }

        /// <summary>
        /// Compact header, where each tab's width is proportional to the length of its localized
        /// label, so longer translations get wider tabs.
        /// </summary>
        private void VipHeaderProduction25510(Rect win)
        {
            var bar = new Rect(win.x, win.y, win.width, vipCompact ? 60 : 96);
            ClassSelectionArt03.DrawPanel(bar, false);
            var logo = ClassSelectionArt03.Logo;
            float logoWidth = vipCompact ? (win.width < 700f ? 104 : 146) : 280;
            // The logo spans the bar height less 8 above and below, scaled to fit.
            if (logo) GUI.DrawTexture(new Rect(bar.x + (vipCompact ? 12 : 40), bar.y + 8, logoWidth, bar.height - 16), logo, ScaleMode.ScaleToFit);
            var names = new[] { "STORE", "BENEFITS", "MY VIP", "GIFT", "AURA" };
            float topStart = bar.x + (vipCompact ? logoWidth + 24f : 360f);
            float w = vipCompact ? (bar.xMax - 64 - topStart) / names.Length - 6f : 264f;
            // compactUnits is the width from the first tab to 64 units before the bar end, less
            // four 6-unit gaps between the five tabs; compactUnitTotal adds each localized label
            // length plus 2, and falls back to the constant name when Loc.T returns null.
            float compactUnits = vipCompact ? bar.xMax - 64 - topStart - 6 * (names.Length - 1) : 0f, compactUnitStart = topStart, compactUnitTotal = 0f;
            if (vipCompact) for (int u = 0; u < names.Length; u++) compactUnitTotal += (Loc.T(names[u]) ?? names[u]).Length + 2;
            for (int i = 0; i < 5; i++)
            {
                // Each tab gets the floor of its share; with 500 units and labels of 5, 8, 6, 4
                // and 4 characters (weights 7, 10, 8, 6, 6, total 37) the first tab is
                // floor(500*7/37) = 94. Rounding down can leave a few units unused at the right.
                float rw = vipCompact ? Mathf.Floor(compactUnits * ((Loc.T(names[i]) ?? names[i]).Length + 2) / compactUnitTotal) : w;
                var r = new Rect(vipCompact ? compactUnitStart : topStart + i * (w + 12), bar.y + (vipCompact ? 8 : 18), rw, vipCompact ? 44 : 60);
                // The running x moves on by the tab width plus the 6-unit gap that was taken out
                // of compactUnits.
                compactUnitStart += rw + 6f;
                bool on = vipTab == i, over = r.Contains(mouse);
                if (on)
                {
                    VR(r, new Color(0.2f, 0.1f, 0.38f, 0.95f));
                    ClassSelectionArt03.DrawCornerFrame(r, VGold);
                    if (!vipCompact) ClassSelectionArt03.DrawCrystal(new Rect(r.center.x - 8, r.y - 16, 16, 23), 1f);
                    VR(new Rect(r.x + 12, r.yMax - 3, r.width - 24, 2), VLilac);
                }
                else if (over) VR(r, new Color(1f, 1f, 1f, 0.05f));
                if (!vipCompact)
                {
                    var icon = new Rect(r.x + 18f, r.center.y - 18f, 36f, 36f);
                    // Only the desktop tabs show icons; indexes above 2 take the last choice.
                    VipIcon(icon, i == 2 ? "rune" : i == 1 ? "crown" : i == 0 ? "chest" : "gift", false);
                }
                var tabLabel = vipCompact && win.width < 700f && i == 3 ? "Gift" : names[i];
                // In narrow compact windows the benefits tab uses a shortened label when the
                // language is Portuguese, and the gift tab uses "Gift".
                if (vipCompact && win.width < 700f && Loc.Pt && i == 1) tabLabel = Loc.Raw("BENEF.");
                VipText(vipCompact ? Inset03(r, 6, 0f) : new Rect(r.x + 66f, r.y, r.width - 82f, r.height), tabLabel, vipCompact ? win.width < 700f ? 14 : 13 : 16, on ? VIvory : VMuted, !vipCompact || win.width >= 700f, vipCompact ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft, false, vipCompact && win.width < 700f);
                if (VipClick(r)) VipTab(i);
            }
            // The close button sits in the 64 units kept free at the end of the bar, 44 wide and
            // 56 from the right edge in compact mode.
            var close = new Rect(bar.xMax - (vipCompact ? 56 : 82), bar.y + (vipCompact ? 8 : 18), vipCompact ? 44 : 60, vipCompact ? 44 : 60);
            ClassSelectionArt03.DrawRow(close, close.Contains(mouse) ? 1 : 0, false);
            ClassSelectionArt03.DrawCloseIcon(close, VIvory);
            if (VipClick(close)) { vipOpen = false; MobileText.Close(); Class03ConsumeInput(); Sfx.Play("ui", 0.5f, 0.08f); }
        }

        // aba loja
        private void VipStoreTab(Player p)
        {
            // Data may be null before the catalog has loaded; products fall back below.
            var cat = StoreCatalog.Data;
            VipCard(R(92, 180, 480, 504), false, 0f);
            // When purchases are not allowed the shop card is 44 units shorter, leaving room for
            // the notice drawn at y 516.
            DrawAwakenedShopCard24(R(108, 196, 448, VipStoreAllowed ? 352 : 308));
            if (!VipStoreAllowed) VipText(R(116, 516, 432, 40), "Purchases are unavailable in this app.", 16, VMuted, false, TextAnchor.MiddleCenter, true, false);
            VipAuraStoreCallout(R(108, 572, 448, 96));
            // The four arrays below and products are parallel, indexed by card: Soulreaper,
            // monthly, 30-day pass, gift. Their order must match.
            string[] kinds = { "soulreaper", "vip_month", "vip_pass", "vip_gift" };
            string[] ids = { "SOULREAPER", "MONTHLY VIP", "VIP PASS - 30 DAYS", "GIFT VIP" };
            string[] promos = { "Forever", "Renews automatically", "No automatic renewal", "30 days for a friend" };
            string[] icons = { "reaper", "crown", "ticket", "gift" };
            // With no catalog items the products are four nulls, and each one is still passed to
            // StoreCatalog.Price.
            StoreCatalog.Product[] products = cat?.items != null
                ? new[] { cat.items.soulreaper, cat.items.vip_month, cat.items.vip_pass, cat.items.vip_gift }
                : new StoreCatalog.Product[4];
            for (int i = 0; i < 4; i++)
            {
                // 2x2 grid: the column comes from i % 2 (504 apart) and the row from i / 2 (264
                // apart), so card 3 is at (1100, 444).
                var r = R(596 + i % 2 * 504, 180 + i / 2 * 264, 480, 240);
                VipCard(r, r.Contains(mouse), i);
                // When ShowStripeVipPlans is set, the monthly card becomes a plans card with its
                // own title, note and button, and no price.
                bool asVipPlans = i == 1 && ShowStripeVipPlans;
                VipText(new Rect(r.x + 24, r.y + 20, 432, 28), asVipPlans ? "VIP PLANS" : ids[i], 16, VIvory, true);
                VR(new Rect(r.x + 24, r.y + 60, 432, 1), Art.Hex("49445f"));
                var portrait = new Rect(r.x + 24, r.y + 80, 64, 64);
                ClassSelectionArt03.DrawPanel(portrait, false);
                if (i == 0)
                {
                    // The Soulreaper portrait needs vipStage, which VipBenefitsTab creates; until
                    // then the frame is left empty.
                    var tex = vipStage ? vipStage.Portrait(4) : null;
                    if (tex) GUI.DrawTexture(Inset03(portrait, 4, 4), tex, ScaleMode.ScaleAndCrop, true);
                }
                else VipIcon(Inset03(portrait, 12, 12), icons[i], false);
                float textX = r.x + 108, textW = 348;
                VipText(new Rect(textX, r.y + 76, textW, 24), promos[i], 16, VGold, false, TextAnchor.MiddleLeft, false, true);
                VipText(new Rect(textX, r.y + 104, textW, 24), asVipPlans ? "1, 3 or 12 months by card" : VipProductNote(i), 14, VMuted, false, TextAnchor.MiddleLeft);
                string price = asVipPlans ? "" : StoreCatalog.Price(products[i]);
                if (i != 1 || !ShowStripeVipPlans) VipStorePrice04(new Rect(textX, r.y + 136, textW, 32), price, i == 1, false);
                var buy = new Rect(r.x + 24, r.y + 176, 432, 44);
                if (i == 1 && ShowStripeVipPlans) VipStripePlansButton(buy);
                else VipBuyButton(buy, kinds[i], i == 0 ? (VipForever ? "OWNED" : "UNLOCK FOREVER") : i == 1 ? (!VipSubscribed ? "SUBSCRIBE" : VipSubscriptionLabel) : i == 2 ? "GET 30 DAYS" : "GIFT", i == 3, (i != 0 || !VipForever) && (i != 1 || !VipSubscribed));
            }
            VipJourneyBand(R(92, 708, 1488, 148));
        }

        // rotulo do preco. "/mes" entra no mesmo traco, num corpo menor, e
        // junta-se ao preco num so texto quando a coluna estreita.
        private void VipStorePrice04(Rect r, string price, bool monthly, bool compact)
        {
            // The price is 28 on desktop; compact uses 22, or 20 when the row is under 26 tall;
            // the suffix is 14 or 12.
            float n = compact ? (r.height < 26 ? 20 : 22) : 28, unit = compact ? 12 : 14;
            // The "/month" suffix is used only for monthly prices that are not empty.
            var suffix = monthly && price.Length > 0 ? Loc.T("/month") : "";
            var style = VipStyle(false); style.fontSize = Mathf.RoundToInt(n); style.fontStyle = FontStyle.Bold; style.wordWrap = false;
            // One style object is reused: it measures the bold price at size n, then the plain
            // suffix at the unit size.
            float w = style.CalcSize(new GUIContent(price)).x;
            style.fontSize = Mathf.RoundToInt(unit); style.fontStyle = FontStyle.Normal;
            float ws = style.CalcSize(new GUIContent(suffix)).x;
            // When there is no suffix, or price, 8-unit gap and suffix don't fit, the two are
            // drawn as one text at the price size; an empty price shows "-". Price 120 plus suffix
            // 60 plus 8 fits a 300-wide row.
            if (suffix.Length == 0 || w + ws + 8 > r.width) { VipText(r, price.Length > 0 ? Loc.Raw(price + suffix) : "-", n, VIvory, false, TextAnchor.MiddleLeft, false, true); return; }
            VipText(new Rect(r.x, r.y, w + 2, r.height), Loc.Raw(price), n, VIvory, false, TextAnchor.MiddleLeft, false, true);
            // The smaller suffix is moved down (13 on desktop) so it sits low beside the larger
            // price figure.
            VipText(new Rect(r.x + w + 8, r.y + (compact ? (r.height < 26 ? 8 : 11) : 13), r.width - w - 8, compact ? 16 : 18), Loc.Raw(suffix), unit, VMuted, false, TextAnchor.MiddleLeft, false);
        }

        /// <summary>
        /// Buy button whose label and action depend on store permission, sign-in, catalog state and
        /// platform store availability.
        /// </summary>
        private void VipBuyButton(Rect r, string kind, string label, bool toGift, bool enabled = true)
        {
            // The catalog must exist and report open before buying is possible.
            bool ready = StoreCatalog.Data is { open: true };
            bool needsLogin = enabled && VipStoreAllowed && !VipSignedIn;
            // Buying needs the store allowed, sign-in, an open catalog and the platform store,
            // except in review mode where Store.Available is not needed.
            bool canBuy = enabled && VipStoreAllowed && VipSignedIn && ready && (VipReviewActive || Store.Available);
            // Label overrides apply only to enabled buttons and are checked in priority order, so
            // a disabled OWNED or active-subscription label is kept.
            if (!VipStoreAllowed && enabled) label = "UNAVAILABLE IN APP";
            else if (needsLogin) label = "SIGN IN TO BUY";
            else if (StoreCatalog.Data == null && enabled) label = StoreCatalog.Loading ? "LOADING..." : "STORE UNAVAILABLE";
            else if (!ready && enabled) label = "OPENS SOON";
            // Preparation runs on every draw while a non-gift purchase is possible, and never in
            // review mode.
            if (canBuy && !toGift && !VipReviewActive) Store.Prepare(kind);
            // The fourth argument is true when a click can do something, either buying or signing
            // in.
            if (!VipButton(r, label, enabled, canBuy || needsLogin)) return;
            // Sign-in is checked before gifting, and gift buttons go to the gift tab in place of
            // opening the store.
            if (needsLogin) { VipSignIn(); return; }
            if (toGift) { VipTab(3); return; }
            Store.Open(kind);
            Sfx.Play("ui", 0.6f, 0.08f);
        }

        // a jornada de 90 dias: progresso e o Soulreaper na linha de chegada
        private void VipJourneyBand(Rect r)
        {
            ClassSelectionArt03.DrawPanel(r, true);
            // The day count is clamped to 0-90, and is 0 when signed out.
            int n = VipSignedIn ? Mathf.Clamp(StoreCatalog.VipDays, 0, 90) : 0;
            VipText(new Rect(r.x + 24, r.y + 20, 432, 24), "90 VIP DAYS IN TOTAL =", 17, VInk, false, TextAnchor.MiddleLeft, false, true);
            VipText(new Rect(r.x + 24, r.y + 48, 432, 28), "SOULREAPER FOREVER", 16, Art.Hex("5a1d9a"), true);
            VipText(new Rect(r.x + 24, r.y + 92, 432, 20), "Consecutive or not.", 14, VInk, false);
            var bar = new Rect(r.x + 564, r.y + 64, 480, 8);
            VR(bar, Art.Hex("ded0b9"));
            // The fill grows with a 0.9-second tab progress toward n/90 of the bar; 45 days fills
            // 240 of its 480 units.
            VR(new Rect(bar.x, bar.y, bar.width * Mathf.Lerp(0f, n / 90f, VipTabProgress(0.9f)), bar.height), VViolet);
            for (int i = 0; i < 3; i++)
            {
                int day = (i + 1) * 30;
                // Markers for 30, 60 and 90 days fall at 160, 320 and 480 along the bar.
                float x = bar.x + bar.width * (day / 90f);
                // A reached marker is drawn at full strength, otherwise dimmed to 0.35.
                ClassSelectionArt03.DrawCrystal(new Rect(x - 12, r.y + 44, 24, 32), n >= day ? 1f : 0.35f);
                VipText(new Rect(x - 40, r.y + 84, 80, 24), day.ToString(), 19, VInk, true, TextAnchor.MiddleCenter);
                VipText(new Rect(x - 40, r.y + 108, 80, 16), "DAYS", 11, VInk, true, TextAnchor.MiddleCenter);
            }
            if (VipSignedIn) VipText(new Rect(r.x + 528, r.y + 16, 552, 20), VipForever ? "Unlocked - the Soulreaper is yours" : "VIP days: " + n + " / 90", 14, Art.Hex("5a1d9a"), false, TextAnchor.MiddleCenter);
            for (int i = 0; i < 3; i++)
            {
                // Three benefit tiles, 124 apart, read entries 0-2 of VipBenefitIcons,
                // VipBenefitValues and VipBenefitLabels.
                var t = new Rect(r.x + 1104 + i * 124, r.y + 24, 112, 100);
                VR(t, Art.Hex("1b203b"));
                VF(t, Art.Hex("4d426b"), 1f);
                VipIcon(new Rect(t.x + 24, t.y + 14, 24, 24), VipBenefitIcons[i], false);
                VipText(new Rect(t.x + 56, t.y + 14, 32, 24), VipBenefitValues[i], 22, VGold, false, TextAnchor.MiddleCenter, false, true);
                VipText(new Rect(t.x + 12, t.y + 48, 88, 40), VipBenefitLabels[i], 13, VIvory, false, TextAnchor.UpperCenter, true);
            }
        }

        // aba beneficios
        private void VipBenefitsTab()
        {
            // The portrait stage is created on first view of this tab and kept in vipStage, which
            // the store card also reads for its portrait.
            if (!vipStage) vipStage = gameObject.AddComponent<ClassSelectionStage03>();
            vipStage.Request(4, 128, 128);
            VipText(R(120, 176, 1432, 44), "YOUR VIP BENEFITS", 30, VIvory, true, TextAnchor.MiddleCenter);
            VipText(R(120, 224, 1432, 26), "MORE FREEDOM TO PLAY YOUR WAY", 16, VLilac, false, TextAnchor.MiddleCenter);
            string[] cT = { "ACCESS", "CONVENIENCE", "VIP STYLE" };
            string[] cD = { "More classes, more possibilities", "Less routine, more adventure", "Your style, everywhere" };
            string[] cIcon = { "key", "chest", "crown" };
            for (int c = 0; c < 3; c++)
            {
                // Three cards 1432/3 ≈ 477.3 wide with 24 between them; the third starts at about
                // 1098.7 and ends near 1576.
                var card = R(96 + c * (1432f / 3f + 24f), 268, 1432f / 3f, 488);
                VipCard(card, false, c);
                VipIcon(new Rect(card.x + 24, card.y + 20, 40, 40), cIcon[c], false);
                VipText(new Rect(card.x + 80, card.y + 20, card.width - 104, 28), cT[c], 21, VIvory, true);
                VipText(new Rect(card.x + 80, card.y + 52, card.width - 104, 24), cD[c], 15, VLilac);
                VR(new Rect(card.x + 24, card.y + 90, card.width - 48, 1), new Color(0.64f, 0.54f, 0.85f, 0.2f));
                if (c == 0)
                {
                    // The access card shows portrait rows for stage indexes 4 and 3 and a fixed
                    // Soulreaper milestone box below them.
                    VipPortraitRow(new Rect(card.x + 24, card.y + 104, card.width - 48, 116), 4, "Play the Soulreaper while VIP is active.", null);
                    VipPortraitRow(new Rect(card.x + 24, card.y + 228, card.width - 48, 116), 3, "Taoist at any level.", "Without VIP, the Taoist unlocks at level 50.");
                    var vip = new Rect(card.x + 24, card.y + 352, card.width - 48, 116);
                    VR(vip, Art.Hex("251b3e"));
                    ClassSelectionArt03.DrawCrystal(new Rect(vip.x + 18, vip.y + 28, 36, 58), 1);
                    VipText(new Rect(vip.x + 72, vip.y + 16, vip.width - 88, 26), "90 VIP days in total", 18, VGold, false, TextAnchor.MiddleLeft, false, true);
                    VipText(new Rect(vip.x + 72, vip.y + 44, vip.width - 88, 24), "The Soulreaper forever.", 18, VIvory, false, TextAnchor.UpperLeft);
                    VipText(new Rect(vip.x + 72, vip.y + 72, vip.width - 88, 34), "Consecutive days are not required.", 15, VMuted, false, TextAnchor.UpperLeft, true);
                }
                else
                {
                    string[] lines = c == 1
                        ? new[] { "Auto-reforge: minimum attribute % + gold limit", "+3 inventory pages", "3 saved equipment sets; switch in one click", "Auto-collect gold and materials in a larger radius", "Deposit in your stash outside town", "Damage panel: skill, element and target" }
                        : new[] { "VIP rune circle with an exclusive color", "Wardrobe: appearances of items you have found", "Kill, death and travel effects", "Elemental and Pip colors", "VIP badge on your name, chat and rankings", "VIP role and channel on Discord" };
                    // hints runs parallel to lines and items; empty or null entries (every style
                    // row, since new string[6] holds nulls) use the one-line layout.
                    string[] hints = c == 1
                        ? new[] { "Same cost and odds as manual reforging", "8 hero slots instead of 4", "", "Auto-sell junk as you pick it up", "", "" }
                        : new string[6];
                    string[] items = c == 1
                        ? new[] { "gear", "backpack", "bookmark", "coins", "chest", "swords" }
                        : new[] { "rune", "armor", "burst", "flame", "chat", "discord" };
                    for (int i = 0; i < 6; i++)
                    {
                        // Six rows of 62 from y 104 end at 476, inside the 488-tall card.
                        var row = new Rect(card.x + 24, card.y + 104 + i * 62, card.width - 48, 62);
                        if (row.Contains(mouse)) VR(row, new Color(0.48f, 0.32f, 0.7f, 0.08f));
                        var iconRect = new Rect(row.x, row.center.y - 20, 40, 40);
                        // The Discord entry uses its own glyph drawing in place of a named icon.
                        if (items[i] == "discord")
                            DrawDiscordGlyph(Inset03(iconRect, 2, 2), 1f, true);
                        else
                            VipIcon(iconRect, items[i], false);
                        var textR = new Rect(iconRect.xMax + 16, row.y + 1, row.width - 56, row.height - 2);
                        if (string.IsNullOrEmpty(hints[i])) VipText(textR, lines[i], 17, VIvory, false, TextAnchor.MiddleLeft, true);
                        else
                        {
                            // With a hint, the title height is measured at its wrap width so the
                            // hint starts 2 units below the title however many lines it wraps to.
                            float titleH = VipMeasure(lines[i], textR.width, 16, false);
                            VipText(new Rect(textR.x, textR.y, textR.width, titleH), lines[i], 16, VIvory, false, TextAnchor.UpperLeft, true);
                            VipText(new Rect(textR.x, textR.y + titleH + 2, textR.width, textR.height - titleH - 2), hints[i], 14, VMuted, false, TextAnchor.UpperLeft, true);
                        }
                        // Dividers go under the first five rows only.
                        if (i < 5) VR(new Rect(textR.x, row.yMax, textR.width, 1), new Color(0.64f, 0.54f, 0.85f, 0.12f));
                    }
                }
            }
            var strip = R(96, 780, 1480, 80);
            ClassSelectionArt03.DrawPanel(strip, true);
            VipText(new Rect(strip.x + 24, strip.y + 14, 830, 52), "Subscriptions and 30-day passes include the same core VIP benefits.", 20, VInk, false, TextAnchor.MiddleLeft, true);
            // CHOOSE VIP goes to the store tab and VIP EXPIRY to the MY VIP tab.
            if (VipButton(new Rect(strip.xMax - 574, strip.y + 16, 310, 48), "CHOOSE VIP", true, true)) VipTab(0);
            if (VipButton(new Rect(strip.xMax - 240, strip.y + 16, 216, 48), "VIP EXPIRY", false, true)) VipTab(2);
        }
    }
}
