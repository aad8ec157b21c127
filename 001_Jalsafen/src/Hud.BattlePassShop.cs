/*
 * Draws the battle pass shop and the mobile battle pass screen with Unity IMGUI, as part of the
 * Hud class. In the shop, the player picks sets into `passSets` and a level offer into
 * `passOffer`. `NormalizePassShop` runs first on each draw and drops owned sets and offers that
 * exceed the levels left. The checkout footer turns the current choice into a signature and, after
 * it settles, asks `battlePass` for a quote. Its button then steps from quote to `PrepareCheckout`
 * to `OpenCheckout`. The mobile screen draws a header with tabs and level progress, one tab body,
 * and then any modal overlays, and it withholds the click from whatever lies beneath a modal.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Shows the five set cards side by side, or on a phone layout one card at a time with
        /// arrow buttons in a strip below. In the shop they act as a cart; elsewhere they only
        /// select `passSetIndex`.
        /// </summary>
        private void DrawPassSetCards(Rect area, bool shop)
        {
            // A width of 500 counts as phone when the height is at least 144, and any width under
            // 445 is always phone. Example: 500x100 stays the five-column row.
            bool phone = area.width < 565f && (area.height >= 144f || area.width < 445f);
            Rect mobnav = default;
            // Takes the bottom strip for the arrows and shrinks the card area by `MobileTouch`,
            // keeping at least 1 pixel so the later rects never get a negative height.
            if (phone) { mobnav=new Rect(area.x, area.yMax-46,area.width,44); area.height = Mathf.Max(1f, area.height - MobileTouch); }
            int cols = phone ? 1 : 5;
            // Example: width 545 with five columns and 5-pixel gaps gives (545 - 20) / 5 = 105 per
            // card.
            float gap = 5f, w = (area.width - gap * (cols-1)) / cols;
            for (int col=0; col<cols; col++) {
                // On a phone only the card at `passSetIndex` is drawn, placed in column 0.
                int i = phone ? passSetIndex : col;
                var r = new Rect(area.x + col*(w+gap), area.y, w, area.height);
                string key = PassSetKeys[i];
                DrawPassSetCard(r, shop, i, key, phone);
            }
            if (!phone) return;
            var prev = new Rect(mobnav.x, mobnav.y, 44, 44);
            var next = new Rect(mobnav.xMax-44, mobnav.y, 44, 44);
            // Each arrow is disabled at its end, which keeps `passSetIndex` within 0..4, the five
            // entries used with `PassSetKeys`.
            if (PassButton(prev, "‹", false, passSetIndex > 0)) passSetIndex--;
            if (PassButton(next, "›", false, passSetIndex < 4)) passSetIndex++;
            // The shop shows the set's name with a check mark when it is in the cart; other
            // screens show the position, such as "3 / 5".
            string selected = shop
                ? PassSetName(passSetIndex) + (passSets.Contains(PassSetKeys[passSetIndex]) ? " ✓" : "")
                : (passSetIndex + 1) + " / " + 5;
            PassLabel(new Rect(mobnav.x + 44, mobnav.y, mobnav.width - 88, 44), selected, 14,
                PassMuted, false, TextAnchor.MiddleCenter);
        }
        /// <summary>
        /// Draws one card: hero art, the class name, and a second line. Outside the shop that line
        /// is the set name; in the shop it shows ownership or price. A click selects the card and,
        /// in the shop, toggles the set in the cart unless it is owned or a request is in flight.
        /// </summary>
        private void DrawPassSetCard(Rect r,bool shop,int i,string key,bool phone) {
            bool has = battlePass.HasSet(key);
            bool selected = shop ? passSets.Contains(key) : i == passSetIndex;
            // The label band is 45 or 51 pixels but never more than 65% of the card. The art gets
            // the rest minus a 2-pixel gap, and at least 1 pixel.
            float labelH = Mathf.Min(phone ? 45 : 51, r.height * .65f);
            var art = new Rect(r.x, r.y, r.width, Mathf.Max(1f, r.height - labelH - 2f));

            DrawPassSetHero(art, i, selected, r.Contains(mouse));
            PassLabel(new Rect(r.x + 4f, art.yMax + 1f, r.width - 8f, labelH * .46f),
                PassClassName(i), 15, PassIvory, true, TextAnchor.MiddleCenter, false);
            string suffix = PassSetName(i);
            if (shop) {
                // Marks the set that the base purchase would include: the player is not premium,
                // the set is in the cart, and it is the earliest cart entry in `PassSetKeys`
                // order.
                bool first = !battlePass.Premium && selected && FirstPendingSet() == key;
                // The base price is shown on the included set, and also on every card while a
                // non-premium cart is empty, since the first pick would be the included one. Any
                // other case shows the extra-set price.
                string price = battlePass.FindPrice(first || !battlePass.Premium && passSets.Count == 0
                    ? "base" : "extra")?.displayPrice;
                // Precedence: owned, then included, then the price, then "Add set" when
                // `FindPrice` gave no entry.
                suffix = has ? PassText("Na mochila", "Owned")
                    : first ? PassText("Set incluído", "Set included")
                        : price ?? PassText("Adicionar", "Add set");
            }
            PassLabel(new Rect(r.x + 4f, art.yMax + labelH * .48f, r.width - 8f, labelH * .48f),
                suffix, 13, PassGold, false, TextAnchor.MiddleCenter, false);
            if (PassClick(r)) {
                passSetIndex = i;
                if (shop && !has && !battlePass.Busy) TogglePassSet(key);
            }
        }

        /// <summary>
        /// Runs only on Repaint with a non-empty area. It creates one preview stage per set on
        /// first use, draws a shadow disc, adds a ring when the card is hovered or selected, then
        /// draws the rendered lineup or falls back to the static portrait.
        /// </summary>
        private void DrawPassSetHero(Rect area, int index, bool selected, bool hover)
        {
            if (Event.current.type != EventType.Repaint || area.width <= 0 || area.height <= 0) return;
            // Unity's object truth test is false for an empty slot and for a destroyed stage, so
            // either case builds a new stage as a child of this HUD.
            if (!passLineup[index])
            {
                var stage = new GameObject("Pass lineup " + PassSetKeys[index]);
                stage.transform.SetParent(transform, false);
                passLineup[index] = stage.AddComponent<SeasonSetPreviewStage>();
            }
            Color glow = PassSetColor(PassSetKeys[index]);
            // Both circle textures are built together the first time, so checking `discTex` alone
            // is enough.
            if (!discTex) { discTex = CircleTex(false); ringTex = CircleTex(true); }
            // The ground ellipse is the smaller of 78% of the width and 70% of the height.
            // Example: area 100x200 gives 78.
            float ground = Mathf.Min(area.width * .78f, area.height * .7f);
            float groundY = area.yMax - area.height * .13f;
            DrawEllipse(new Rect(area.center.x - ground/2, groundY - ground*.13f, ground, ground*.26f),
                discTex, new Color(0,0,0,.55f));
            if (selected || hover)
            {
                // A selected card pulses its ring alpha around .5 with amplitude
                // `NpcPromptOutTime`. A card that is only hovered uses the fixed alpha
                // `NpcFadeInTime`.
                float t = selected ? .5f + NpcPromptOutTime * Mathf.Sin(Time.unscaledTime * 3f) : NpcFadeInTime;
                DrawEllipse(new Rect(area.center.x - ground*.56f, groundY - ground*.15f, ground*1.12f, ground*.30f),
                    ringTex, new Color(glow.r, glow.g, glow.b, t));
                if (selected) DrawEllipse(new Rect(area.center.x - ground*.4f, groundY - ground*.1f,
                    ground*.8f, ground*.2f), discTex, new Color(glow.r,glow.g,glow.b,.16f));
            }
            // The hero may overflow the card sideways. Example: 100x200 gives min(170, 180) = 170,
            // so it extends 35 pixels past each side.
            float heroWidth = Mathf.Max(area.width, Mathf.Min(area.width*1.7f, area.height*.9f));
            var heroRect = new Rect(area.center.x-heroWidth/2, area.y, heroWidth, area.height);
            // The stage is asked for a texture at `heroRect`'s size multiplied by `ui`. When it
            // returns none yet, the portrait crop below is drawn instead.
            var lineup = passLineup[index].Request(PassSetClasses[index], heroRect.size*ui);
            if (lineup)
            {
                GUI.DrawTexture(heroRect, lineup, ScaleMode.ScaleToFit, true);
            }
            else
            {
                PassCrop(area, PassArt("set-portrait-" + PassSetKeys[index]), new Rect(0, 0, 1, 1), .8f);
            }
        }
        /// <summary>
        /// Draws just the set portrait, with the same crop and value used by the hero fallback.
        /// </summary>
        private void DrawPassSetArt(Rect area, int index)
        {
            PassCrop(area, PassArt("set-portrait-" + PassSetKeys[index]), new Rect(0, 0, 1, 1), .8f);
        }

        /// <summary>
        /// The set's Add returns false when the key is already present, so a second click removes
        /// it. Any change drops the quote, so a price for the old cart is not kept.
        /// </summary>
        private void TogglePassSet(string key)
        {
            if (!passSets.Add(key)) passSets.Remove(key);
            battlePass.ResetQuote();
        }
        /// <summary>
        /// Returns the first cart entry in `PassSetKeys` order, not in insertion order, and an
        /// empty string when the cart is empty.
        /// </summary>
        private string FirstPendingSet()
        {
            foreach (var key in PassSetKeys) if (passSets.Contains(key)) return key;
            return "";
        }
        /// <summary>
        /// Removes sets the player now owns, resetting the quote only if something was removed. It
        /// then computes the levels left on the premium track for premium players, or on the earned
        /// level otherwise. Example: with 8 levels left, "skip10" needs 10 and is cleared, while
        /// "skip5" would stay.
        /// </summary>
        private int NormalizePassShop()
        {
            if (passSets.RemoveWhere(battlePass.HasSet) > 0) battlePass.ResetQuote();
            int remaining = PassMaxLevel - (battlePass.Premium ? battlePass.Current.premiumLevel : battlePass.Current.earnedLevel);
            if (PassOfferMinimum(passOffer) > remaining) { passOffer = ""; battlePass.ResetQuote(); }
            return remaining;
        }
        /// <summary>
        /// Lays out the premium shop: a title, an optional price line, two tabs (set cards or level
        /// offers), a selection summary, and the checkout footer.
        /// </summary>
        private void DrawPassShop(Rect area, bool narrow)
        {
            int remaining = NormalizePassShop();
            // Example: 600x240 is landscape. Landscape also forces the vertical mode, which hides
            // the price subtitle and moves the tabs up beside the title.
            bool land = area.height < 255f && area.width >= 375f;
            bool vert = (land || area.height < 300) || narrow;
            float choiceY = land ? 0 : vert ? 26 : 50;
            PassLabel(new Rect(area.x+4f, area.y, land ? UxDhudWing : area.width-8, land ? 44 : 26),
                PassText("Passe Premium", "Premium pass"), land ? 17 : 22, PassIvory, true, TextAnchor.MiddleLeft, false);
            if (!vert) {
                var just = battlePass.FindPrice("base")?.displayPrice;
                var every = battlePass.FindPrice("extra")?.displayPrice;
                // Premium players with a known extra price see the per-set wording. Others see
                // both prices when both are known, and otherwise generic text.
                string say = battlePass.Premium && !string.IsNullOrEmpty(every)
                    ? string.Format(PassText("{0} por set adicional · Receba as peças dos níveis liberados",
                        "{0} per extra set · Receive pieces from unlocked levels"), every)
                    : !string.IsNullOrEmpty(just) && !string.IsNullOrEmpty(every)
                    ? string.Format(PassText("{0} com um set · {1} por set adicional",
                        "{0} with one set · {1} per extra set"), just, every)
                    : PassText("Compra única. Inclui um set à escolha.",
                               "One-time purchase. Includes one set of your choice.");
                PassLabel(new Rect(area.x+4, area.y+MobileTrackDivider, area.width-8, 21),
                    say, 14, PassMuted, false, TextAnchor.MiddleLeft, false);
            }
            // The footer sits 47 pixels above the bottom. Outside landscape, the selection summary
            // row sits another 47 above it.
            float foot = area.yMax - 47, optY = foot-(land?0:47);
            bool shop = passShopPage != 0;
            // In landscape the tabs start 157 pixels to the right, leaving the title its own space
            // on the same row.
            var tabs=new Rect(area.x+(land?157:0),area.y+choiceY,area.width-(land?157:0),44);
            if (PassButton(new Rect(tabs.x, tabs.y, tabs.width*.5f-2, 44),
                PassText("Escolher sets", "Choose sets"), !shop, true)) passShopPage = 0;
            if (PassButton(new Rect(tabs.center.x+2,tabs.y,tabs.width*.5f-2,44),
                PassText("Avançar Premium", "Advance Premium"), shop, true)) passShopPage = 1;
            // On the level page the body runs down to the footer; on the set page it stops above
            // the summary row. The height is at least 1.
            var body = new Rect(area.x, tabs.yMax + 4,
                area.width, Mathf.Max(1, (shop ? foot : optY) - tabs.yMax - 6));
            if (shop) DrawPassUpgradeOptions(body, remaining); else DrawPassSetCards(body, true);
            // In landscape the set page has no summary row, so the footer shows the selection
            // instead (`showSelection`).
            if (!land && !shop)
                PassLabel(new Rect(area.x + 4, optY, area.width - 8, 44),
                          PassShopSelection() + " · " + PassText("Peças já conquistadas entram na mochila",
                                                                "Earned pieces go to your skins inventory"),
                          13, PassMuted, false, TextAnchor.MiddleLeft, true);
            DrawPassCheckoutFooter(new Rect(area.x, foot, area.width, 46), land && !shop);
        }
        /// <summary>
        /// Shows the total and one action button for the current cart. On Repaint it also starts
        /// price loads and quotes automatically, and it opens checkout once a prepared URL arrives.
        /// </summary>
        private void DrawPassCheckoutFooter(Rect foot, bool showSelection, bool mobile = false)
        {
            // A checkout already awaiting payment takes priority over the live quote. The footer
            // is "ready" for that case, or for an unexpired quote that has a display price.
            var awaiting = battlePass.PendingCheckout;
            var quote = awaiting ?? battlePass.CurrentQuote;
            bool ready = awaiting != null || (quote != null && quote.expiresAt > battlePass.Now
                                              && !string.IsNullOrEmpty(quote.displayPrice));
            if (!mobile) Rect(foot, PassSelection);
            // Always reserve the button's width during Repaint. Otherwise Repaint/Layout split the
            // same row into different label/button hit areas and duplicate controls appear.
            float buttonW = mobile && !ready ? Mathf.Min(218f, foot.width - 2) : Mathf.Min(224f, foot.width * (mobile ? .62f : .57f));
            var action = new Rect(foot.xMax - buttonW - 2, foot.y + (mobile ? 0 : 1), buttonW, mobile ? MobileTouch : 44);
            // Shows the price once ready. Otherwise it shows the selection summary in landscape,
            // or a generic hint.
            string label = ready && !string.IsNullOrEmpty(quote.displayPrice) ? quote.displayPrice
                : showSelection ? PassShopSelection() : PassText("Total na cotação", "Total in quote");
            PassLabel(new Rect(foot.x+8f, foot.y, foot.width-buttonW-14, 44), label, ready ? 18 : 14, PassGold, ready,
                TextAnchor.MiddleLeft);
            // Only a ready state that also has a checkout URL can be opened directly.
            bool hasQuote = ready && !string.IsNullOrEmpty(battlePass.CheckoutUrl);
            // Quoting needs loaded prices and a non-owned set in the cart, or, for a premium
            // player, a chosen level offer.
            bool canQuote = !battlePass.Busy && battlePass.Prices != null
                         && (passSets.Count > 0 || (battlePass.Premium && !string.IsNullOrEmpty(passOffer)));
            // Encodes the cart as the not-yet-owned keys in `PassSetKeys` order, then "|" and the
            // offer. Example: two keys joined by a comma, followed by "|skip5".
            var signature = string.Join(",", System.Linq.Enumerable.Where(PassSetKeys,
                key => passSets.Contains(key) && !battlePass.HasSet(key))) + "|" + passOffer;
            // A changed cart restarts a half-second wait before auto-quoting and cancels any
            // pending auto-open. This way rapid toggling does not send a request per click.
            if (signature != passAutoSignature)
            {
                passAutoSignature = signature;
                passAutoAt = Time.unscaledTime + .5f;
                passOpenWhenReady = false;
            }
            // New choices start a live quote so the player can see/pay the real offer without another
            // menu click. One in-flight request at a time; after a failure, retry at most every ten seconds.
            if (Event.current.type == EventType.Repaint && !battlePass.Busy && battlePass.SeasonActive
                && awaiting == null && Time.unscaledTime >= passAutoAt)
            {
                // Prices come first. After asking for them, the auto path waits 5 seconds before
                // trying again.
                if (battlePass.Prices == null)
                {
                    battlePass.LoadPrices();
                    passAutoAt = Time.unscaledTime + 5f;
                }
                else if (canQuote && !ready && !hasQuote)
                {
                    // Builds the same key list as the signature, as an array for the quote
                    // request.
                    var keys = new List<string>();
                    foreach (var key in PassSetKeys) if (passSets.Contains(key) && !battlePass.HasSet(key)) keys.Add(key);
                    battlePass.GetQuote(keys.ToArray(), passOffer);
                    passAutoAt = Time.unscaledTime + 10f;
                }
            }
            // After `PrepareCheckout`, the URL is opened on the first Repaint where it exists.
            // Returning here skips drawing the button for that event.
            if (hasQuote && passOpenWhenReady && Event.current.type == EventType.Repaint)
            { passOpenWhenReady = false; battlePass.OpenCheckout(); return; }
            // A retargeted quote cannot look payable after its checkout has become stale.
            if (!ready) passOpenWhenReady = false;
            // The button text follows the same precedence as the click handler below: open,
            // resume, load prices, continue or opening, calculating, choose a set.
            string text = hasQuote ? PassText("Abrir pagamento", "Open payment")
                       : awaiting != null ? PassText("Retomar pagamento", "Resume payment")
                       : battlePass.Prices == null ? PassText("Buscar preços", "Load prices")
                       : ready ? (battlePass.Busy && passOpenWhenReady
                            ? PassText("Abrindo...", "Opening...")
                            : PassText("Ir ao pagamento", "Continue to payment"))
                       : canQuote ? PassText("Calculando...", "Getting total...")
                       : PassText("Escolha um set", "Choose a set");
            // The button is off while busy. A pending checkout always enables it. Otherwise the
            // season must be active and there must be prices to load, a quote to request, or a URL
            // to open.
            bool enabled = !battlePass.Busy && (awaiting != null || battlePass.SeasonActive
                && (battlePass.Prices == null || canQuote || hasQuote));
            // Clicking acts in order. With a URL it opens checkout. When ready, it prepares
            // checkout and sets auto-open. Without prices it loads them. Otherwise it quotes at
            // once, without waiting for the debounce.
            if (mobile ? MobilePassButton(action, text, true, enabled, true) : PassButton(action, text, true, enabled)) {
                if (hasQuote) { battlePass.OpenCheckout(); return; }
                if (ready) {
                    passOpenWhenReady = true;
                    battlePass.PrepareCheckout();
                    return;
                }
                if (battlePass.Prices == null) { battlePass.LoadPrices(); return; }
                var keys = new List<string>();
                foreach (var key in PassSetKeys) if (passSets.Contains(key) && !battlePass.HasSet(key)) keys.Add(key);
                battlePass.GetQuote(keys.ToArray(), passOffer);
            }
        }
        /// <summary>
        /// Example: a non-premium player with 3 sets and "skip5" gets "Premium with 1 set + 2
        /// additional set(s) · 5 level(s)". An empty cart returns the prompt even when an offer is
        /// chosen.
        /// </summary>
        private string PassShopSelection()
        {
            if (passSets.Count == 0) return PassText("Escolha os sets que quer receber", "Choose the sets you want");
            // For non-premium players one chosen set is covered by the base purchase, so it is not
            // counted as additional.
            int additional = passSets.Count - (battlePass.Premium ? 0 : 1);
            string sets = battlePass.Premium || additional > 0 ? string.Format(PassText("{0} set(s) adicional(is)",
                "{0} additional set(s)"), additional) : "";
            if (!battlePass.Premium) sets = PassText("Premium com 1 set", "Premium with 1 set") + (additional > 0 ? " + " + sets : "");
            if (!string.IsNullOrEmpty(passOffer))
                sets += " · " + (passOffer == "finish" ? PassText("Premium completo", "Full Premium")
                    : passOffer.Substring(4) + PassText(" nível(is)", " level(s)"));
            return sets;
        }
        /// <summary>
        /// Gives the levels that must remain for an offer to be allowed. The empty key and unknown
        /// keys give 0.
        /// </summary>
        private static int PassOfferMinimum(string offer) { return offer == "skip1" ? 1
            : offer == "skip5" ? 5 : offer == "skip10" ? 10
            : offer == "finish" ? 13 : 0; }
        /// <summary>
        /// Draws the five level offers. Index 0 (the empty key, "Play") means no level purchase and
        /// stays available without a price or a set.
        /// </summary>
        private void DrawPassUpgradeOptions(Rect area, int remaining)
        {
            var keys = new[] { "", "skip1", "skip5", "skip10", "finish" };
            var pt = new[] { "Jogar", "+1 nível", "+5 níveis", "+10 níveis", "Completar" };
            var en = new[] { "Play", "+1 level", "+5 levels", "+10 levels", "Finish" };
            // When the area is narrow and tall, buttons wrap three per row, with the second row 47
            // pixels lower. Example: index 4 lands in column 1 of row 1.
            bool vertical = area.width < 520 && area.height >= 120;
            int columns = vertical ? 3 : keys.Length;
            // `btnGap` is the column width; each button is 3 pixels narrower to leave a gap.
            float btnGap = area.width / columns;
            for (int index = 0; index < keys.Length; index++) {
                string key = keys[index];
                var rect = new Rect(area.x + (vertical ? index % 3 : index) * btnGap,
                    area.y + (vertical ? (index / 3) * 47 : 0), btnGap - 3, 44);
                string price = battlePass.FindPrice(key)?.displayPrice;
                // A paid offer needs a price, must fit within the remaining levels, and needs a
                // premium player or at least one set in the cart. Choosing any offer resets the
                // quote.
                if (PassButton(rect, (Loc.Pt ? pt : en)[index] + (string.IsNullOrEmpty(price) ? "" : "\n" + price),
                    key == passOffer,
                    !battlePass.Busy && (index == 0 || !string.IsNullOrEmpty(price))
                        && PassOfferMinimum(key) <= remaining
                        && (battlePass.Premium || passSets.Count > 0 || index == 0))) {
                    passOffer = key;
                    battlePass.ResetQuote();
                }
            }
            float messageY = area.y + (vertical ? 96 : 50);
            // When between 1 and 12 levels remain, the note points to smaller bundles.
            string note = remaining > 0 && remaining < 13
                ? PassText("Faltam poucos níveis. Os pacotes menores cobrem esse avanço por menos.",
                           "Smaller bundles cost less for the levels you have left.")
                : PassText("O avanço pago libera só a trilha Premium. As recompensas grátis vêm das missões.",
                           "Paid levels unlock the Premium track. Earn free rewards through missions.");
            PassLabel(new Rect(area.x + 5, messageY, area.width - 10,
                Mathf.Max(0f, area.yMax - messageY)), note, 14, PassMuted, false, TextAnchor.MiddleLeft, true);
        }
        /// <summary>
        /// Chooses an icon by slot: a profile frame, a dye gem, an emblem or icon mark, a gear
        /// piece texture, or the generic reward icon.
        /// </summary>
        private void DrawPassSkinIcon(Rect area, string slot, string itemId)
        {
            // `dye` stays -1 for every slot except "dye", so the gem branch only runs for dyes.
            int dye = slot == "dye" ? SeasonProfileCosmetics.DyeIndex(itemId) : -1;
            if (slot == "frame" && !string.IsNullOrEmpty(itemId))
                SeasonProfileCosmetics.DrawFrame(area, itemId);
            else if (dye >= 0) Gem(area.center.x, area.center.y, area.width * .31f,
                SeasonProfileCosmetics.DyeColor(dye));
            else if ((slot == "emblem" || slot == "icon") && !string.IsNullOrEmpty(itemId)) DrawPassMarkIcon(area, itemId);
            else if (System.Array.IndexOf(PassSlots, slot) >= 0)
            {
                // The piece icon is fetched only on Repaint. On other events the branch draws
                // nothing.
                var full = Event.current.type == EventType.Repaint
                    ? PassPieceIcon(slot, itemId, Player.I) : null;
                if (full)
                {
                    GUI.DrawTexture(area, full, ScaleMode.ScaleToFit, true);
                    // The glint is skipped while the GUI is faded, that is, at alpha .9 or lower.
                    if (GUI.color.a > .9f) ItemIconFx16.Draw(area, full, passSkinGlint);
                }
            }
            else DrawPassRewardIcon(area, slot, 2);
        }
        /// <summary>
        /// The universal cape gets a fixed name. Other items use their own name, or the slot name
        /// when theirs is empty.
        /// </summary>
        private static string PassSkinName(BattlePassClient.Cosmetic item)
        { return item.id=="universal:cape"?PassText("Capa da Forja", "Forge Cape")
                : !string.IsNullOrEmpty(item.name)?item.name:PassSlotName(item.slot); }
        /// <summary>
        /// An item whose set is not a pass set fits anyone. A set item fits only a live player
        /// whose class equals `PassSetClasses` at that set's index.
        /// </summary>
        private static bool PassCompatible(Player player, BattlePassClient.Cosmetic item)
        {
            int index = System.Array.IndexOf(PassSetKeys, item.set);
            return index < 0 || (player && player.cls == PassSetClasses[index]);
        }
        /// <summary>
        /// Equipping also needs the wardrobe to be able to render the item for the player's class.
        /// </summary>
        private static bool PassCanEquip(Player player, BattlePassClient.Cosmetic item)
        {
            return player && PassCompatible(player, item)
                && SeasonWardrobe.CanRender(player.cls, item.id);
        }
        /// <summary>
        /// Indices 0 to 3 have their own names; any other index falls to the default.
        /// </summary>
        private static string PassClassName(int index) { switch (index) {
            case 0: return PassText("Patrulheiro", "Ranger");
            case 1: return PassText("Duelista", "Duelist");
            case 2: return PassText("Taoísta", "Taoist");
            case 3: return PassText("Ceifador", "Soulreaper"); default: return PassText("Despertado", "Awakened"); } }
        private static string PassSetName(int index) { switch (index) {
            case 0: return PassText("Dragão Esmeralda", "Emerald Dragon");
            case 1: return PassText("Soberano do Eclipse", "Eclipse Sovereign");
            case 2: return PassText("Fênix Imperial", "Imperial Phoenix");
            case 3: return PassText("Arauto do Ossário", "Ossuary Herald"); default: return PassText("Coroa Solar", "Solar Crown"); } }
        private static string PassSlotName(string slot) { switch (slot) {
            case "helm": return PassText("Capacete", "Helm");
            case "gloves": return PassText("Luvas", "Gloves");
            case "boots": return PassText("Botas", "Boots");
            case "armor": return PassText("Peitoral", "Chest");
            case "cape": return PassText("Capa", "Cloak");
            case "weapon": return PassText("Arma", "Weapon");
            case "offhand": return PassText("Mão secundária", "Offhand");
            case "aura": return "Aura"; case "frame": return PassText("Moldura", "Profile frame");
            case "dye": return PassText("Tintura", "Dye");
            case "icon": return PassText("Ícone", "Icon"); case "emblem": return PassText("Brasão", "Emblem");
            case "title": return PassText("Título", "Title"); case "pose": return PassText("Pose", "Pose");
            default: return PassText("Cosmético", "Cosmetic"); } }

        /// <summary>
        /// Clears the mobile track's drag and hold flags and closes the reward detail sheet.
        /// </summary>
        private void ResetMobilePassTrack()
        {
            passMobileTrackOffset = -1f;
            passMobileTrackHeld = passMobileTrackDragged = passMobileRewardSheet = false;
        }
        /// <summary>
        /// Builds the whole mobile battle pass: a backdrop, the header, the active tab, a status
        /// strip when blocked, and then the reward detail sheet or chest choice drawn on top.
        /// </summary>
        private void DrawMobileBattlePass(Player player, Rect safe)
        {
            var whole = new Rect(0, 0, VW, VH);
            // On Android the backdrop is shifted by the safe-area origin and sized to the full
            // screen, so it also covers the area outside the safe rect.
            var background = Application.platform == RuntimePlatform.Android ? new Rect(
                -safe.x / ui, -safe.y / ui, Screen.width / ui, Screen.height / ui) : whole;
            Rect(background, MobileInk);
            float mx = Mathf.Clamp(VW * .014f, 8, 18);
            float headerH = VH < 410 ? 99 : 110;
            var header = new Rect(mx, 4, VW - mx*2, headerH);
            // The null-conditional chain makes this false when there is no pending choice or it
            // has no items.
            bool reward = battlePass.PendingChoice?.items?.Length > 0;
            bool overlay = reward || passMobileRewardSheet;
            // While a modal is open, the click is held back from the header and the page beneath it.
            bool headerClicked=clicked; if(overlay)clicked=false; DrawMobilePassHeader(header);
            // The header's back button can close the pass, in which case nothing else is drawn.
            if(!battlePassOpen)return;
            // A blocked state reserves 25 pixels at the bottom for the status strip.
            bool blocked=!string.IsNullOrEmpty(battlePass.Error)||battlePass.WaitingForPayment||!battlePass.SeasonActive;
            float bottom=blocked?25:6, top=header.yMax+5;
            var body=new Rect(mx,top,VW-mx*2,Mathf.Max(0,VH-top-bottom));
            bool compact=body.width<652f||body.height<180f;
            // The Sets and Shop tabs use their touch layouts only while touch controls are active,
            // and otherwise reuse the desktop drawers.
            switch(passTab){
                case PassTab.Rewards:DrawPassRewardAtmosphere(body);DrawMobilePassTrack(body,compact,overlay);break;
                case PassTab.Missions:DrawMobilePassMissions(body,compact);break;
                case PassTab.Sets:if(TouchControls.Active)DrawPassMobileCollection(body,compact);else DrawPassSets(body);break;
                case PassTab.Shop:if(TouchControls.Active)DrawPassMobileShop(body,compact);else DrawPassShop(body,false);break;
                default:break;

            }

            if (blocked) {
                var alert=new Rect(mx,VH-24,VW-mx*2,22); Rect(alert,Art.Hex("292139"));
                PassLabel(PassInset(alert,4),PassStatus(),13,MobileAmber,true);
            }
            // The detail sheet is suppressed while a chest choice is pending, because the choice
            // takes the screen.
            if (passMobileRewardSheet && !reward) {
                Rect(background,new Color(.03f,.02f,.08f,.82f));
                float w=Mathf.Min(body.width,384), h=Mathf.Max(UxDhudWing,Mathf.Min(VH-20,328));
                var sheet=new Rect((VW-w)*.5f,(VH-h)*.5f,w,h);
                clicked=headerClicked;
                DrawPassMobileRewardDetail(sheet,player,CloseMobilePassRewardSheet);
            }
            if(reward){clicked=headerClicked; DrawPassChestChoice(PassInset(whole,4));}
        }
        private void CloseMobilePassRewardSheet() { passMobileRewardSheet = false; }
        /// <summary>
        /// Paints the header art, a back button, a season status badge, the title, the progress
        /// card, and the tab bar.
        /// </summary>
        private void DrawMobilePassHeader(Rect header)
        {
            var strip = new Rect(0, 0, VW, header.yMax + 1);
            Rect(strip, Art.Hex("211b38"));
            PassCrop(strip, PassArt("mobile-forge"), new Rect(0, 0, 1, 1), .52f);
            Rect(strip, new Color(.04f, .03f, .11f, .36f));
            Rect(new Rect(0, header.yMax, VW, 1), Art.Hex("654774"));
            var back = new Rect(header.x, header.y+2, MobileTouch, MobileTouch);
            if (MobilePassButton(back, "‹", false, true, false)) CloseBattlePass();
            // `endsAt` minus `Now` is in the same unit that `MobilePassTimeLeft` divides into
            // minutes.
            long rem = battlePass.Current.endsAt - battlePass.Now;
            bool season = battlePass.SeasonActive;
            string status = rem > 0 && season ? MobilePassTimeLeft(rem)
                : battlePass.ClaimsOpen ? PassText("Resgates abertos", "Claims open") : PassText("Temporada fechada", "Season closed");
            float statusW = Mathf.Clamp(header.width*.23f, 115, 168);
            var timer=new Rect(header.xMax-statusW,back.y+7,statusW,35);
            MobilePassPanel(timer,Art.Hex("2f2033"),Art.Hex("815943"),17);
            PassLabel(PassInset(timer,3),status,14,MobileAmber,true);
            var titleRect=new Rect(back.xMax+10,back.y-2,timer.x-back.xMax-17,back.height+4);
            // The first copy is drawn 1 pixel right and 2 pixels down in `MobileInk`, so it shows
            // as a shadow under the light title.
            PassLabel(new Rect(titleRect.x+1,titleRect.y+2,titleRect.width,titleRect.height),
                PassText("ECLIPSE DA FORJA", "FORGE ECLIPSE"), VH < 390 ? 33 : 40, MobileInk, true, TextAnchor.MiddleLeft);
            PassLabel(titleRect,PassText("ECLIPSE DA FORJA","FORGE ECLIPSE"),VH<390?33:40,MobileLight,true,TextAnchor.MiddleLeft);
            // The tabs are the first 3 or 4 `PassTab` values by integer order. The shop tab
            // appears only when it is available and the header is at least 750 pixels wide.
            int tabCount = PassShopAvailable && header.width >= 750 ? 4 : 3;
            // Example: header 900 with 4 tabs gives max(66, 686) = 686, capped at 31% of the width
            // (279), then at 246.
            float leftW=Mathf.Min(246,Mathf.Min(Mathf.Max(66,header.width-(tabCount*51+10)),header.width*.31f));
            float progressY=header.yMax-MobileTouch-1, x=header.x+leftW+9, w=(header.xMax-x)/tabCount;
            DrawMobilePassProgress(new Rect(header.x,progressY+2,leftW,43));
            var nav=new Rect(x,progressY+4,header.xMax-x,40);
            MobilePassPanel(nav,Art.Hex("19192f"),MobileEdge,18);
            for (int i = 0; i < tabCount; i++) {
                var tab = (PassTab)i;
                string short_ = PassTabLabel(tab, true);
                var r = new Rect(x + i*w, progressY, w, MobileTouch);
                bool selected=passTab==tab;
                bool offers=tab==PassTab.Shop;
                var marker=PassInset(r,7);
                if(selected)MobilePassPanel(marker,offers?Art.Hex("68453a"):Art.Hex("4b3474"),offers?MobileAmber:MobileViolet,16);
                PassLabel(PassInset(r,4),short_,16,offers?MobileAmber:selected?MobileLight:MobileMuted,true);
                if (PassClick(r)) SelectPassTab(tab);
            }
        }
        /// <summary>
        /// Converts milliseconds to whole minutes, rounding up with a minimum of 1. Example: 90,000
        /// gives "2m", and 5,400,000 gives "1h 30m". From 1440 minutes up, it shows days plus an
        /// hour figure.
        /// </summary>
        private static string MobilePassTimeLeft(long remaining)
        {
            int minutes=Mathf.Max(1,(int)System.Math.Ceiling(remaining/60000d));
            if(minutes>=1440)return(minutes/1440)+"d "+(minutes/60%VipGlyphSize07)+"h";
            if(minutes>=60)return(minutes/60)+"h "+(minutes%60)+"m";
            return minutes+"m";
        }
        private void DrawMobilePassProgress(Rect area)
        {
            var state = battlePass.Current;
            // Shows points within the current level (2350 points gives 350 / 1000), or a full bar
            // once the earned level reaches `PassMaxLevel`.
            int current = state.earnedLevel>=PassMaxLevel?1000:state.points % 1000;
            const float glowW = 76;
            var card = new Rect(area.x+4,area.y+4,Mathf.Min(glowW,area.width*.46f),area.height-8);
            float pulse=.5f+.5f*Mathf.Sin(Time.unscaledTime*2.6f);
            MobilePassTint(new Rect(card.x-UxSdSep,card.y-11,card.width+UxSdSep*2,card.height+22),MobilePassHalo(),
                new Color(1f,.78f,.3f,.3f+.3f*pulse));
            MobilePassPanel(card,Art.Hex("5b3878"),Color.Lerp(MobileAmber,Color.white,pulse*.55f),11);
            // The shine sweeps during the first 45% of each cycle, which lasts about 2.4 seconds.
            // `BeginGroup` clips it to the card while x runs from -16 to 16 past the right edge.
            float shineCycle=Mathf.Repeat(Time.unscaledTime*.42f,1);
            if(shineCycle<.45f&&Event.current.type==EventType.Repaint){
                GUI.BeginGroup(card);
                float x=-16+(card.width+32)*(shineCycle/.45f);
                Rect(new Rect(x,2,7,card.height-4),new Color(1,1,1,NpcFadeInTime));
                Rect(new Rect(x+9,2,3,card.height-4),new Color(1,1,1,NpcPromptOutTime));
                GUI.EndGroup();
            }
            PassLabel(PassInset(card,3),PassText("NÍV. ",
                "LV. ")+state.earnedLevel,20,Color.Lerp(MobileLight,Art.Hex("ffe9a8"),.55f+.3f*pulse),true);
            var text = new Rect(card.xMax+7,area.y+4,area.xMax-card.xMax-13,20);
            PassLabel(text,GroupedCount(current)+" / "+GroupedCount(1000),13,MobileLight,true);
            var bar = new Rect(text.x,area.yMax-UxSdSep,text.width,5);
            // The fill width is clamped to 0..1 of the bar, so values outside that range cannot
            // draw past the track.
            MobilePassRound(bar,Art.Hex("544167"),3); MobilePassRound(
                new Rect(bar.x,bar.y,bar.width*Mathf.Clamp01(current/1000f),bar.height),MobileAmber,3);
        }
    }
}
