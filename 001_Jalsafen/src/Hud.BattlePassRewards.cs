/*
 * Draws the purchase screens for the Awakened class and the battle pass window, both in Unity's
 * immediate-mode GUI, and handles their input. Each draw routine first saves the shared Hud scale
 * fields (ui, VW, VH, mouse) and the GUI matrix. It then sets a scaled virtual canvas inside a
 * safe frame and puts the saved values back in a finally block, so later drawing in the same frame
 * is not affected. The battle pass opens and closes through OpenBattlePass and CloseBattlePass.
 * TickBattlePass runs each frame to close it or change its tab when it stops being valid. Drawing
 * reads passFirstLevel, passLevel and passPremiumRow, which the navigation buttons and reward
 * cells change.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Draws the full-screen Awakened class offer as a modal panel on a virtual canvas. It
        /// returns at once when hidden and closes itself when the sign-in account changed since it
        /// was opened.
        /// </summary>
        void DrawAwakened24()
        {
            if (!Aw24Visible) return;
            var review = Aw24Review;
            // Outside review mode, the current token (an empty string when signed out) must match
            // the token saved when the offer opened. The comparison is ordinal, so signing out or
            // switching accounts closes the panel on its next draw.
            if (!review && !string.Equals((Online.SignedIn ? Online.Token : ""), aw24AccountToken,
                    StringComparison.Ordinal))
            {
                CloseAwakened24();
                return;
            }
            Aw24LoadArt();
            Aw24PrepareOffer();
            // Everything below changes these shared GUI and Hud values, so they are saved here and
            // restored in the finally block even if drawing throws.
            var keepMatrix = GUI.matrix;
            var keepColor = GUI.color;
            var keepEnabled = GUI.enabled;
            var keepUi = ui;
            var keepW = VW;
            var keepH = VH;
            var keepMouse = mouse;
            try
            {
                var frame = SafeFrame.Frame;
                // The scale is never below 1. For example, a frame 2400 pixels wide with a pixel
                // ratio of 2 gives VW = 1200 virtual units.
                ui = Mathf.Max(1f, PauseDisplayMetrics.PixelRatio);
                VW = frame.width / ui;
                VH = frame.height / ui;
                // Moves the origin to the safe frame's corner and scales by ui, so every layout
                // rectangle below is in virtual units.
                GUI.matrix = Matrix4x4.TRS(frame.position, Quaternion.identity,
                    new Vector3(ui, ui, 1f));
                GUI.color = Color.white; GUI.enabled = true;
                mouse = Event.current.mousePosition;
                var layout = AwakenedCommerceLayout24.Compute(VW, VH);
                // The dim backdrop is shifted back by the frame offset, divided by ui, so it
                // covers the whole screen and not only the safe frame.
                VR(new Rect(-frame.x / ui, -frame.y / ui, Screen.width / ui, Screen.height / ui),
                    new Color(.015f, .012f, .035f, .38f));
                Block(new Rect(0, 0, VW, VH));
                var surface = Art.Hex("f2dfaf");
                var surfaceDark = Art.Hex("12283c");
                var accent = Art.Hex("9b651d");
                var moss = Art.Hex("fff0ce");
                // When the panel texture has loaded it replaces the drawn background, the key art
                // and the surface rectangle together.
                if (aw27Panel) GUI.DrawTexture(layout.panel, aw27Panel, ScaleMode.StretchToFill, true);
                else
                {
                    VR(layout.panel, surfaceDark);
                    if (aw24Keyart) GUI.DrawTexture(layout.art, aw24Keyart,
                        ScaleMode.ScaleAndCrop, false);
                    VR(layout.surface, surface);
                }
                Aw27Text(layout.kicker, Aw24Local("NOVA CLASSE", "NEW CLASS"),
                    layout.compact ? 16 : 27, accent, true, false, true, "kicker");
                // Aw27Skin returning false means no atlas image was drawn. The title then falls
                // back to plain text. Loc.Pt picks the Portuguese or English title region of the
                // atlas.
                if (!Aw27Skin(layout.title, aw27Atlas != null
                        ? Loc.Pt ? aw27Atlas.titlePt.ToRect() : aw27Atlas.titleEn.ToRect() : default, true))
                    Aw27Text(layout.title, Aw27DisplayName,
                        layout.compact ? VipGlyphPitch07 : 56, surfaceDark, true, false, true, "title");
                Aw27Text(layout.tagline, Aw24Local("Espada. Ki. Despertar.", "Sword. Ki. Awakening."),
                    layout.compact ? 15 : 27, surfaceDark, true, false, false, "tagline");
                Aw27Text(layout.copy, Aw24Local("Encadeie técnicas. Libere seu ki.",
                        "Chain techniques. Unleash your ki."),
                    layout.compact ? 14 : 23, surfaceDark, true, false, false, "copy");
                if (!Aw27Skin(layout.badge, aw27Atlas != null ? aw27Atlas.ribbon.ToRect() : default, false))
                {
                    VR(layout.badge, Art.Hex("48205f")); VF(layout.badge, accent, 1f);
                }
                // The badge text is inset on each side by the larger of UxSdSep and 17% of the
                // badge width.
                Aw27Text(Inset03(layout.badge,
                        Mathf.Max(UxSdSep, layout.badge.width * .17f), 1),
                    layout.compact ? Aw24Local("PERMANENTE", "PERMANENT") : Aw24Local("DESBLOQUEIO PERMANENTE", "PERMANENT UNLOCK"),
                    layout.compact ? 14 : 25, moss, true, false, true, "permanent");
                if (!Aw27Skin(layout.price,
                        aw27Atlas != null ? aw27Atlas.price.ToRect() : default, false))
                {
                    VR(layout.price, surfaceDark); VF(layout.price, accent, 1f);
                }
                var amount = Aw24Price;
                var basePrice = Aw24BasePrice;
                // The discounted layout is used only when the item is not owned, a discount
                // applies and both prices are non-empty and different. For example, a net price
                // that equals the base price falls through to the single-price branch.
                if (!Aw24Owned && Aw24Discount && amount.Length > 0 && basePrice.Length > 0
                    && amount != basePrice)
                {
                    // This net price area sits 5 units in and 2 down from the price box and is 22
                    // units shorter.
                    var actual = new Rect(layout.price.x + 5f, layout.price.y + 2f,
                        layout.price.width - 10f, layout.price.height - 22f);
                    Aw27Text(actual, amount, layout.compact ? 22 : 31, moss, true, false, false, "price-net");
                    Aw27Text(layout.originalPrice, basePrice, UxSdSep, Art.Hex("cfbb94"), false, false, false, "price-original");
                    // The strike line matches the rendered width of the original price, capped at
                    // the box width minus 4. For example, text 60 wide in a 50-wide box gives 46.
                    var strike = Mathf.Min(layout.originalPrice.width - 4f, aw24Text.CalcSize(new GUIContent(basePrice)).x);
                    VR(new Rect(layout.originalPrice.center.x - strike * .5f,
                        layout.originalPrice.center.y, strike, 1), Art.Hex("cfbb94"));
                }
                else
                {
                    // The ellipsis shows while the price string is still empty.
                    Aw27Text(Inset03(layout.price, 5f, 2f), Aw24Owned ? Aw24Local("ADQUIRIDO", "OWNED")
                            : amount.Length > 0 ? amount : "…",
                        layout.compact ? 27 : 38, moss, true, false, false, "price");
                }
                VF(layout.vip, accent, 1f);
                // The 50% VIP line appears only when a discount applies and the item is not owned.
                Aw27Text(Inset03(layout.vip, 3f, 1), Aw24Discount && !Aw24Owned
                        ? Aw24Local("VIP: 50%\nde desconto", "VIP: 50%\nOFF")
                        : Aw24Local("Sem\nassinatura", "No\nsubscription"),
                    layout.compact ? 14 : 19, surfaceDark, true, true, false, "offer");
                // Order of precedence: the ready-to-buy label comes first, then the sign-in prompt
                // (only outside review), then whatever Aw24ActionLabel returns.
                var label = Aw24ActionLabel();
                if (Aw24PurchaseReady) label = Aw24Local("DESBLOQUEAR", "UNLOCK");
                else if (!Online.SignedIn && !review)
                    label = Aw24Local("ENTRAR\nPARA COMPRAR", "SIGN IN\nTO UNLOCK");
                // The raw left-button press is read before the button runs and is passed on to
                // Aw24PurchaseNow.
                var clickLatched = Event.current.type == EventType.MouseDown
                    && Event.current.button == 0;
                // The buy button is enabled when a purchase is ready, when a retry is allowed, or
                // when a signed-out player outside review needs to sign in.
                if (Aw24Button(layout.buy, label,
                        Aw24PurchaseReady || Aw24CanRetry || (!Online.SignedIn && !review)))
                {
                    if (!Online.SignedIn && !review)
                    { CloseAwakened24(); VipSignIn(); }
                    else Aw24PurchaseNow(clickLatched);
                    // Clearing clicked and using the MouseDown event stops controls handled after
                    // this one from reacting to the same press.
                    clicked = false;
                    if (Event.current.type == EventType.MouseDown) Event.current.Use();
                }
                Aw27Text(layout.terms,
                    Aw24Local("Teste grátis na seleção de classes", "Free trial in class selection"),
                    layout.compact ? 14 : 19, surfaceDark, true, false, false, "trial-note");
                // The close button is always enabled.
                if (Aw24Button(layout.close, "×", true, true))
                {
                    CloseAwakened24();
                    if (Event.current.type == EventType.MouseDown) Event.current.Use();
                }
                // Escape closes the offer and uses the key event so it is not handled again
                // elsewhere.
                if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
                { CloseAwakened24(); Event.current.Use(); }
            }
            finally
            {
                GUI.matrix = keepMatrix; GUI.color = keepColor; GUI.enabled = keepEnabled;
                ui = keepUi; VW = keepW; VH = keepH; mouse = keepMouse;
            }
        }
        /// <summary>
        /// Draws the Awakened entry inside a shop row. Rows at least twice as wide as tall get a
        /// side-by-side layout. For example, 600×200 gives art behind the card with text on the
        /// left, while 200×300 puts the art on top and the text below.
        /// </summary>
        void DrawAwakenedShopCard24(Rect row)
        {
            Aw24LoadArt();
            Aw24PrepareOffer();
            VipCard(row, false);
            if (row.width / row.height >= 2f)
            {
                if (aw24Keyart) GUI.DrawTexture(Inset03(row, 3, 3), aw24Keyart,
                    ScaleMode.ScaleAndCrop, false);
                // The text column takes 46% of the row width minus 22, on top of a translucent
                // strip 48% wide that keeps it readable over the art.
                var text = new Rect(row.x + 14, row.y + 10, row.width * .46f - 22, row.height - 20);
                VR(new Rect(row.x + 3, row.y + 3, row.width * .48f, row.height - 6),
                    new Color(.03f, .025f, .08f, .62f));
                Aw24Text(new Rect(text.x, text.y, text.width, 32), Aw24Local("DESPERTO", "AWAKENED"), 23,
                    VIvory, false, false, true);
                Aw24Text(new Rect(text.x, text.y + 36, text.width, 22),
                    Aw24Discount ? Aw24Local("VIP · 50% DE DESCONTO", "VIP · 50% OFF") : Aw24Local("Classe permanente", "Permanent class"),
                    14, VGold, true, false, false);
                Aw24Text(new Rect(text.x, text.y + 62, text.width, 28), Aw24Price, 22, VIvory, true,
                    false, false);
                // The button is disabled once the class is owned. Otherwise it opens the full
                // offer with false.
                if (VipButton(new Rect(text.x, row.yMax - 54, text.width, 44),
                        Aw24Owned ? Aw24Local("ADQUIRIDO", "OWNED")
                        : Aw24Local("VER DESPERTO", "VIEW AWAKENED"), true, !Aw24Owned))
                    OpenAwakened24(false);
            }
            else
            {
                // The art height is the row height minus 116, never less than 60. For example, a
                // 300-tall row gives 184, leaving room for the status, price and button anchored
                // to the bottom.
                var art = new Rect(row.x + 6, row.y + 6, row.width - UxSdSep, Mathf.Max(60, row.height - 116));
                if (aw24Keyart) GUI.DrawTexture(art, aw24Keyart, ScaleMode.ScaleAndCrop, false);
                VR(new Rect(art.x, art.y, art.width, 40), new Color(.025f, .02f, .07f, .65f));
                Aw24Text(new Rect(art.x + 8, art.y + 3, art.width - 16, 34), Aw24Local("DESPERTO", "AWAKENED"), 22, VIvory, false, false, true);
                var state = Aw24Owned ? Aw24Local("ADQUIRIDO", "OWNED")
                    : Aw24Discount ? Aw24Local("VIP · 50% DE DESCONTO", "VIP · 50% OFF")
                    : Aw24Local("Classe permanente", "Permanent class");
                // The status, price and button sit 104, 80 and 50 units above the row's bottom
                // edge, so they stay in place whatever the art height.
                Aw24Text(new Rect(row.x + UxSdSep, row.yMax - 104, row.width - 24, 22),
                    state, 14, VGold, true, false, false);
                Aw24Text(new Rect(row.x + UxSdSep, row.yMax - 80, row.width - 24, 25),
                    Aw24Price, 22, VIvory, true, false, false);
                if (VipButton(new Rect(row.x + UxSdSep, row.yMax - 50, row.width - 24, 44),
                        Aw24Owned ? Aw24Local("ADQUIRIDO", "OWNED") : Aw24Local("VER DESPERTO", "VIEW AWAKENED"), true, !Aw24Owned))
                    OpenAwakened24(false);
            }
        }
        /// <summary>
        /// Draws the older footer-style Awakened offer: two lines of text beside a go button at fy.
        /// </summary>
        void DrawAwakenedLegacyOffer24(Rect foot, float fy, Rect go, bool guest)
        {
            Aw24PrepareOffer();
            Text(new Rect(foot.x + 44, fy, go.x - foot.x - 80, 34), Aw24Local("Desperto — classe permanente", "Awakened — permanent class"), 18, MhCream,
                TextAnchor.MiddleLeft, true);
            Text(new Rect(foot.x + 44, fy + UxPauseSessionTile, go.x - foot.x - 80, 44),
                Aw24Local("Compra única. VIP tem 50% de desconto.", "Buy once. VIP members get 50% off."), 15, MhMuted,
                TextAnchor.MiddleLeft, true);
            var clickLatched = Event.current.type == EventType.MouseDown
                && Event.current.button == 0;
            // The button is disabled while csBusy is set. Otherwise it is enabled for guests, when
            // a purchase is ready, or when a retry is allowed.
            if (ClassGoButton(go, guest ? Aw24Local("ENTRAR PARA COMPRAR", "SIGN IN TO BUY") : Aw24ActionLabel(),
                    !csBusy && (guest || Aw24PurchaseReady || Aw24CanRetry)))
            {
                if (guest) VipSignIn(); else Aw24PurchaseNow(clickLatched);
            }
        }
        /// <summary>
        /// Blocking lasts one frame past closing. Closing on frame 100 sets passCloseFrame to 101,
        /// so frames 100 and 101 still block, and the press that closed the pass cannot reach
        /// gameplay.
        /// </summary>
        bool BattlePassInputBlocking => battlePassOpen || Time.frameCount <= passCloseFrame;
        static string PassText(string pt, string en) { return Loc.Pt ? pt : en; }
        void TickBattlePass()
        {
            // Ticking counts as active while the pass is open, or while the inventory is open on
            // any tab but Equipment.
            battlePass.Tick(battlePassOpen || (invOpen && inventoryTab != InventoryTab.Equipment), invOpen || ActivitiesVisible);
            // The pass closes on its own, and the shop tab falls back to Rewards, as soon as they
            // stop being available.
            if (battlePassOpen && !battlePass.Available) CloseBattlePass();
            if (battlePassOpen && passTab == PassTab.Shop && !PassShopAvailable)
                SelectPassTab(PassTab.Rewards);
            if (!battlePassOpen || !GameInput.Down(GameInput.K.Esc)) return;
            // Each Escape press closes one layer only: first a pending reward choice, then the
            // mobile reward sheet, and only then the whole pass.
            if (battlePass.PendingChoice != null) { battlePass.CloseChoice(); return; }
            if (passMobileRewardSheet) { passMobileRewardSheet = false; return; }
            CloseBattlePass();
        }
        /// <summary>
        /// Opens the pass on the given tab. Does nothing when it is unavailable. Each open resets
        /// the scroll, page, offer and selection state.
        /// </summary>
        void OpenBattlePass(PassTab tab)
        {
            if (!battlePass.Available) return;
            if (ActivitiesVisible) CloseActivities();
            battlePassOpen = true;
            passShortcutNew = false;
            // The selection starts at the earned level, clamped to the range 1 to PassMaxLevel.
            // For example, an earned level of 0 starts at 1.
            passLevel = Mathf.Clamp(battlePass.Current.earnedLevel, 1, PassMaxLevel);
            passFirstLevel = passLevel;
            // On touch screens, the premium row is selected first when the free track has no
            // reward at that level.
            passPremiumRow = TouchControls.Active && string.IsNullOrEmpty(PassRewardAt(passLevel)?.free?.kind);
            if (TouchControls.Active && Player.I)
            {
                // On touch screens, the collection starts on the player's own class set when that
                // class is listed in PassSetClasses.
                var scopedClass = Array.IndexOf(PassSetClasses, Player.I.cls);
                if (scopedClass >= 0) passSetIndex = scopedClass;
            }
            ResetMobilePassTrack();
            passMissionScope = PassMissionScope.Daily;
            Array.Clear(passMissionScroll, 0, passMissionScroll.Length);
            passChapterPreview = 0;
            passShopPage = 0;
            passSets.Clear();
            passOffer = "";
            battlePass.ResetQuote();
            battlePass.CloseChoice();
            SelectPassTab(tab);
            // Touches and the primary button are cancelled or suppressed, so the tap that opened
            // the pass does not also act inside it or in gameplay.
            TouchControls.CancelGameplayTouches();
            GameInput.SuppressPrimaryUntilRelease();
            clicked = false;
            Sfx.Play("ui", .6f, .08f);
        }
        void CloseBattlePass()
        {
            battlePassOpen = false;
            passMissionDragging = false;
            StopPassSetShowcase();
            ResetMobilePassTrack();
            // Sets the frame that BattlePassInputBlocking checks, so input stays blocked for one
            // more frame.
            passCloseFrame = Time.frameCount + 1;
            battlePass.CloseChoice();
            TouchControls.CancelGameplayTouches();
            TouchControls.HoldPanelCloseUntilRelease();
            GameInput.SuppressPrimaryUntilRelease();
            clicked = false;
        }
        /// <summary>
        /// Requests for the shop tab are ignored while it is unavailable. Leaving a tab stops its
        /// showcase, drag or reward sheet.
        /// </summary>
        void SelectPassTab(PassTab tab)
        {
            if (tab == PassTab.Shop && !PassShopAvailable) return;
            if (tab != passTab) StopPassSetShowcase();
            if (tab != PassTab.Missions) passMissionDragging = false;
            if (tab != PassTab.Rewards) passMobileRewardSheet = false;
            passTab = tab;
            // Prices load only the first time the shop opens while they are still null.
            if (tab == PassTab.Shop && battlePass.Prices == null) battlePass.LoadPrices();
        }
        /// <summary>
        /// Returns whether the mouse is over the entry button, even when it was not clicked.
        /// Returns false when the pass is unavailable or already open.
        /// </summary>
        bool BattlePassEntry(Rect area)
        {
            if (!battlePass.Available || battlePassOpen) return false;
            if (PassButton(area, PassText("Passe", "Pass"), false)) OpenBattlePass(PassTab.Rewards);
            return area.Contains(mouse);
        }
        /// <summary>
        /// The pass is closed before the inventory opens, so both never show at once.
        /// </summary>
        void OpenCharacterAppearance(InventoryTab tab, string slot = null, string itemId = null)
        {
            if (!battlePass.Available) return;
            CloseBattlePass();
            invOpen = true;
            SelectInventoryAppearance(tab, slot, itemId);
        }
        void OpenPassRewardInventory(BattlePassClient.Reward reward, int setIndex)
        {
            // Set pieces are addressed as "setKey:slot". Other rewards use their own id. The tab
            // is Skins when the slot is listed in PassSlots, and Portrait otherwise.
            var id = reward.kind == "piece" ? PassSetKeys[setIndex] + ":" + reward.slot : reward.id;
            OpenCharacterAppearance(Array.IndexOf(PassSlots, reward.slot) >= 0 ? InventoryTab.Skins : InventoryTab.Portrait,
                reward.slot, id);
        }
        void OpenPassSetInventory(int setIndex)
        {
            // A whole set is shown by selecting its helm piece.
            OpenCharacterAppearance(InventoryTab.Skins, null, PassSetKeys[setIndex] + ":helm");
        }
        /// <summary>
        /// The maximum level is the number of rewards, or 30 when there is no data, and never less
        /// than 1. For example, an empty array gives 1.
        /// </summary>
        int PassMaxLevel => Mathf.Max(1, battlePass.Current?.rewards?.Length ?? 30);
        /// <summary>
        /// On Android touch screens, Screen.safeArea is used with its origin at the bottom, so y is
        /// flipped for the GUI's top-left origin. For example, on a 1080-tall screen with safe yMax
        /// 1040, the frame starts at y 40. Elsewhere, or when the safe area is empty,
        /// SafeFrame.Frame is returned.
        /// </summary>
        static Rect BattlePassSafeFrame()
        {
            if (TouchControls.Active && Application.platform == RuntimePlatform.Android)
            {
                var safe = Screen.safeArea;
                if (safe.width > 0 && safe.height > 0)
                    return new Rect(safe.x, Screen.height - safe.yMax, safe.width, safe.height);
            }
            return SafeFrame.Frame;
        }
        void DrawBattlePass(Player player)
        {
            var phoneFrame = BattlePassSafeFrame();
            var keepMatrix = GUI.matrix;
            var keepColor = GUI.color;
            var keepMouse = mouse;
            var keepUi = ui;
            var keepW = VW;
            var keepH = VH;
            // Touch screens scale by pixel ratio. Desktop scales so the frame height maps to
            // UxStDeskH virtual units. Both never go below .4.
            ui = Mathf.Max(.4f, PauseDisplayMetrics.PixelRatio); if (!TouchControls.Active) ui = Mathf.Max(.4f, phoneFrame.height / UxStDeskH);
            VW = phoneFrame.width / ui; VH = phoneFrame.height / ui;
            GUI.matrix = Matrix4x4.TRS(phoneFrame.position, Quaternion.identity,
                new Vector3(ui, ui, 1));
            mouse = Event.current.mousePosition;
            var safe = SafeFrame.Frame;
            // The input block covers the whole screen in virtual coordinates, offset by the safe
            // frame.
            Block(new Rect(-safe.x / ui, -safe.y / ui, Screen.width / ui, Screen.height / ui));
            MouseOverUI = true;
            try
            {
                DrawMobileBattlePass(player, phoneFrame);
            }
            finally
            {
                // The finally block clears clicked and restores the saved scale, matrix, color and
                // mouse even if the mobile draw throws.
                clicked = false; GUI.matrix = keepMatrix; GUI.color = keepColor;
                ui = keepUi; VW = keepW; VH = keepH; mouse = keepMouse;
            }
        }
        /// <summary>
        /// Draws the close button, logo and tab strip. Returns the header height used: 88 when the
        /// tabs move to a second row, 44 otherwise.
        /// </summary>
        float DrawPassHeader(Rect pane, bool narrow)
        {
            var close = new Rect(pane.xMax - 44, pane.y, 44, 44);
            if (PassCloseButton(close)) CloseBattlePass();
            var shortPhone = narrow && VH >= 420f;
            var logoWidth = narrow ? shortPhone ? 96f : 0f : 112f;
            var logo = PassTexture("JalsafenArt/Login03/logo");
            if (logo && logoWidth > 0)
                GUI.DrawTexture(new Rect(pane.x + 2f, pane.y + 5f, logoWidth, 34f),
                    logo, ScaleMode.ScaleToFit, true);
            // The tab count comes from casting indices 0 to whole-1 to PassTab, so the shop tab
            // exists only when it is last in that order.
            var whole = PassShopAvailable ? 4 : 3;
            var tabX = shortPhone ? pane.x : pane.x + logoWidth + 5f;
            // For example, a 400-wide pane with tabs on their own row gives four tabs of 100.
            // Widths under 95 switch to compact labels.
            var tabWidth = (shortPhone ? pane.width : close.x - tabX - 5f) / whole;
            var tabY = shortPhone ? pane.y + 44f : pane.y;
            if (shortPhone)
                PassLabel(new Rect(pane.x + logoWidth + 9f, pane.y, close.x - pane.x - logoWidth - UxSdSep,
                    44f), "Eclipse da Forja", 17, PassIvory, true, TextAnchor.MiddleLeft, false);
            for (var i = 0; i < whole; i++)
            {
                var tab = (PassTab)i;
                var tabLabel = PassTabLabel(tab, tabWidth < 95f);
                if (PassButton(new Rect(tabX + tabWidth * i + 1f, tabY, tabWidth - 2f, 44),
                        tabLabel, passTab == tab))
                    SelectPassTab(tab);
            }
            return shortPhone ? 88f : 44f;
        }
        /// <summary>
        /// The shop is available only with external checkout, and then only while the season is
        /// active or a checkout is still pending.
        /// </summary>
        bool PassShopAvailable => PassExternalCheckout
                ? battlePass.SeasonActive || !string.IsNullOrEmpty(battlePass.Current?.pendingCheckout?.id)
                : false;
        string PassTabLabel(PassTab tab, bool compact)
        {
            switch (tab)
            {
                case PassTab.Rewards: return compact ? PassText("Prêmios", "Rewards") : PassText("Recompensas", "Rewards");
                case PassTab.Missions: return PassText("Missões", "Missions");
                case PassTab.Sets: return PassText("Coleção", "Collection");
                default: return "Premium";
            }
        }
        /// <summary>
        /// Lays out the reward track in order: banner, page navigation, one or two reward rows,
        /// then the action bar at the bottom.
        /// </summary>
        void DrawPassRewards(Rect body, bool narrow)
        {
            var progress = battlePass.Current;
            // Short, wide bodies move the navigation onto the banner. If the height is also under
            // 190, only one row is drawn, and the navigation toggles it between free and premium.
            var shortPhone = body.height < 330 && body.width >= 345;
            var singlePlan = shortPhone && body.height < 190;
            // For example, a 700-tall, wide body gives min(519, 245) = 245, which the clamp caps
            // at 178.
            var banner = shortPhone ? Mathf.Clamp(body.height - 165f, 44f, 144f) : Mathf.Clamp(Mathf.Min(body.height - 181f, body.height * (narrow ? .31f : .35f)), 32, 178);
            var bannerBody = new Rect(body.x, body.y, body.width, banner);
            DrawPassBanner(bannerBody, shortPhone);
            var actionBottom = body.yMax - MobileTouch;
            var topTrack = bannerBody.yMax + (shortPhone ? 2f : 47f);
            // For example, a 500-wide body on a wide screen gives floor(444 / 122) = 3 columns.
            // The result is clamped to the range 2 to 7.
            var columns = Mathf.Clamp(Mathf.FloorToInt((body.width - 56f) / (narrow ? 103 : 122)), 2, 7);
            var nav = shortPhone
                ? new Rect(bannerBody.xMax - 198, bannerBody.yMax - 44, 198, 44)
                : new Rect(body.x, bannerBody.yMax + 1f, body.width, 44f);
            DrawPassTrackNav(nav, columns, singlePlan);
            var trackSpace = Mathf.Max(1f, actionBottom - topTrack - 4f);
            var labelWidth = narrow ? 49 : 68;
            var cellWidth = (body.width - labelWidth) / columns;
            // When there is no room for the level header row, the level numbers move into the
            // cells instead.
            var rowLabelHeight = shortPhone && trackSpace < 109f ? 0f : 19f;
            var rowCount = singlePlan ? 1 : 2;
            var rowHeight = Mathf.Max(1f, (trackSpace - rowLabelHeight) / rowCount);
            for (var row = 0; row < rowCount; row++)
            {
                var premium = singlePlan ? passPremiumRow : row == 1;
                var labelArea = new Rect(body.x, topTrack + rowLabelHeight + row * rowHeight,
                    labelWidth - 2f, rowHeight - 2f);
                Rect(labelArea, premium ? PassSelection : PassSurface);
                PassLabel(labelArea, premium ? "Premium" : PassText("Grátis", "Free"),
                    narrow ? UxPauseN : 13,
                    PassIvory, true, TextAnchor.MiddleCenter, false);
                for (var column = 0; column < columns; column++)
                {
                    var level = passFirstLevel + column;
                    var milestone = PassRewardAt(level);
                    // A missing milestone ends the row, so the last page can show fewer cells.
                    if (milestone == null) break;
                    var cell = new Rect(body.x + labelWidth + cellWidth * column, labelArea.y,
                        cellWidth - 3f, labelArea.height);
                    if (row == 0 && rowLabelHeight > 0f)
                        PassLabel(new Rect(cell.x, topTrack, cell.width, 18), level.ToString(),
                            13,
                            PassGold, true, TextAnchor.MiddleCenter, false);
                    // A premium reward counts as reached only when premium is owned and the level
                    // is at or below premiumLevel. Claimed marks apply only to the free row.
                    DrawPassRewardCell(cell, premium ? milestone.premium : milestone.free, level,
                        premium, premium ? battlePass.Premium && level <= progress.premiumLevel
                            : level <= progress.earnedLevel,
                        !premium && battlePass.HasClaimed(level), rowLabelHeight == 0f);
                }
            }
            DrawPassRewardAction(new Rect(body.x, actionBottom, body.width, MobileTouch));
        }
        /// <summary>
        /// Draws the season banner: title, days left, level text and the point bar. Compact sizes
        /// drop or move lines as the height shrinks.
        /// </summary>
        void DrawPassBanner(Rect area, bool shortScreen = false)
        {
            var s = battlePass.Current;
            Rect(area, PassSurface);
            PassCrop(new Rect(area.x + area.width * .32f, area.y, area.width * .68f, area.height),
                PassArt("eclipse-five"), new Rect(0, 0, 1, 1), .44f);
            Rect(new Rect(area.x, area.y, area.width * .37f, area.height), PassPanel);
            var compactBanner = area.height < 95;
            var extraShort = shortScreen && area.height < 58;
            var minimalBanner = area.height < 54f && !extraShort;
            var textWidth = Mathf.Max(142, area.width * (extraShort ? .43f : .59f));
            var title = string.IsNullOrEmpty(s.title) ? "Eclipse da Forja" : s.title;
            PassLabel(new Rect(area.x + 9, area.y + 1, textWidth - 9, extraShort ? 20 : compactBanner ? 25 : 42),
                title, compactBanner ? 19 : 30, PassIvory, true, TextAnchor.MiddleLeft, false);
            // The end time minus now is in milliseconds, so the division gives days, rounded up.
            // For example, 1.2 days shows 2. The result is clamped to the range 0 to 365.
            var daysLeft = Mathf.Clamp((int)System.Math.Ceiling((s.endsAt - battlePass.Now) / 86400000.0), 0, 365);
            if (!compactBanner)
                PassLabel(new Rect(area.x + 9, area.y + 41, textWidth - 9, 20),
                    string.Format(PassText("Passe de batalha · {0} dias restantes", "Battle pass · {0} days left"), daysLeft), 14, PassMuted,
                    false, TextAnchor.MiddleLeft, false);
            var earnedBar = new Rect(area.x + 9, area.yMax - (extraShort ? 4 : 11),
                Mathf.Max(100, area.width * .31f - 8), 4);
            var progressText = string.Format(PassText("Nível {0}/{1} · {2} pts", "Level {0}/{1} · {2} pts"),
                s.earnedLevel, PassMaxLevel, GroupedCount(s.points));
            var meterLabel = extraShort
                ? new Rect(earnedBar.x, area.y + 19, textWidth - 9, 19)
                : minimalBanner
                    ? new Rect(area.x + textWidth, area.y + 1, area.width - textWidth - 5,
                        area.height - 3)
                    : new Rect(earnedBar.x, earnedBar.y - 23, textWidth - 9, 21);
            PassLabel(meterLabel, progressText,
                extraShort ? 12 : 14, PassGold, false, TextAnchor.MiddleLeft, false);
            // The bar shows the points within the current block of 1000. For example, 2450 points
            // fills .45. It is full once the maximum level is reached.
            PassBar(earnedBar, s.earnedLevel >= PassMaxLevel ? 1 : s.points % 1000 / 1000f);
        }
        /// <summary>
        /// Clamps the first visible level and pages it by whole screens. For example, with 30
        /// levels and 5 columns, maxFirst is 26, and paging from 24 stops there.
        /// </summary>
        void DrawPassTrackNav(Rect nav, int columns, bool toggleTrack)
        {
            var maxFirst = Mathf.Max(1, PassMaxLevel - columns + 1);
            passFirstLevel = Mathf.Clamp(passFirstLevel, 1, maxFirst);
            if (PassButton(new Rect(nav.x, nav.y, 44, 44), "‹", false, passFirstLevel > 1))
                passFirstLevel = Mathf.Max(1, passFirstLevel - columns);
            if (PassButton(new Rect(nav.xMax - 44, nav.y, 44, 44), "›", false,
                    passFirstLevel < maxFirst))
                passFirstLevel = Mathf.Min(maxFirst, passFirstLevel + columns);
            var centerWidth = Mathf.Min(210f, nav.width - 92f);
            var center = new Rect(nav.center.x - centerWidth * .5f, nav.y, centerWidth, 44);
            var centerLabel = toggleTrack ? passPremiumRow ? PassText("Ver grátis", "Show free") : PassText("Ver Premium", "Show Premium")
                : PassText("Ir para meu nível", "Go to my level");
            if (PassButton(center, centerLabel, false))
            {
                // In single-row mode the center button switches rows. Otherwise it jumps back to
                // the earned level, clamped so a full page still fits.
                if (toggleTrack) passPremiumRow = !passPremiumRow;
                else
                {
                    passLevel = Mathf.Clamp(battlePass.Current.earnedLevel, 1, PassMaxLevel);
                    passFirstLevel = Mathf.Clamp(passLevel, 1, maxFirst);
                }
            }
        }
        /// <summary>
        /// Draws one reward cell and selects it when clicked. Empty cells show only the background
        /// and, in compact mode, the level number, and cannot be clicked.
        /// </summary>
        void DrawPassRewardCell(Rect area, BattlePassClient.Reward reward, int level,
            bool premium, bool reached, bool claimed, bool compactNumber)
        {
            var filled = !string.IsNullOrEmpty(reward?.kind);
            // A cell is highlighted only when both its level and its row match the current
            // selection.
            var selected = filled && level == passLevel && premium == passPremiumRow;
            Rect(area, selected || premium ? PassSelection : PassSurface);
            VipSkin09(area, selected ? "plan-selected" : "plan-normal");
            var numberArea = new Rect(area.xMax - 31, area.y, 29, 13);
            if (!filled)
            {
                if (compactNumber)
                    PassLabel(numberArea, level.ToString(), 10, PassMuted, false,
                        TextAnchor.UpperRight, false);
                return;
            }
            // The icon is square, fills the cell height minus 6, and is capped at 35.
            var icon = Mathf.Clamp(area.height - 6f, 0f, 35f);
            var iconArea = new Rect(area.x + 4, area.center.y - icon * .5f, icon, icon);
            DrawPassRewardIcon(iconArea, reward.slot ?? reward.kind, reward.rarity);
            var labelArea = new Rect(iconArea.xMax + 3, area.y + 1, area.xMax - iconArea.xMax - UxSdSep,
                area.height - 2);
            PassLabel(labelArea, PassRewardName(reward), area.height > 47 ? 14 : 12,
                reached ? PassIvory : PassMuted, true, TextAnchor.MiddleLeft, true);
            // The mark is a check when claimed, a filled diamond when reached, and an outline
            // diamond otherwise. In compact mode the level number is appended.
            var mark = (claimed ? "✓" : reached ? "◆" : "◇") + (compactNumber ? " " + level : "");
            PassLabel(numberArea, mark, 10, claimed ? PassGood : PassGold, false,
                TextAnchor.UpperRight, false);
            if (PassClick(area)) { passLevel = level; passPremiumRow = premium; }
        }
        /// <summary>
        /// Looks up a milestone by its level field, not by array position, and skips null entries.
        /// Returns null when there is no data or no match.
        /// </summary>
        BattlePassClient.Milestone PassRewardAt(int level)
        {
            return battlePass.Current?.rewards == null
                ? null : Array.Find(battlePass.Current.rewards,
                    milestone => milestone != null && milestone.level == level);
        }
    }
}
