/*
 * Draws modal HUD overlays: a relic equipment panel, two cards for an account that is already
 * playing in another window, and a sell flow with a confirmation dialog. The relic panel rescales
 * the GUI to the display's pixel ratio inside a try/finally, so the old scale comes back on every
 * early return. The two seat cards share SeatCard for placement and SeatScreens/SeatScreen for an
 * animated two-screen picture, and send button and key input to Online seat calls. The sell flow
 * keeps its rarity mask in PlayerPrefs and picks bag items by it. SellModalTakeClick and
 * SellCardPointer work as a pair: the first hides the pointer and click from the cards behind the
 * layer, and the second hands them back for the dialog.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        // The relic pane is drawn at the display's pixel ratio and restores the previous scale
        // when it is done.
        void DrawRelicPanel28(Player p)
        {
            if (!relicPanelOpen28) return;
            // If the context check fails, the panel is closed and nothing is drawn this frame.
            if (!RelicPanelContext28())
            {
                CloseRelicPanel28();
                return;
            }
            RefreshRelics28(p);
            // The open flag is checked again after the refresh, so a refresh that leaves the panel
            // closed draws nothing.
            if (!relicPanelOpen28) return;

            float ratio = PauseDisplayMetrics.PixelRatio;
            // The layout is built from the safe frame, the pixel ratio, the number of relics and
            // the touch flag. The tab loop below reads layout.Tabs by the same item index.
            relicLayout28 = RelicPanelLayout28.Calculate(SafeFrame.Frame, ratio, relicItems28.Count,
                TouchControls.Active);
            if (!relicLayout28.Valid)
            {
                CloseRelicPanel28();
                return;
            }

            float oldFrameH = VH;
            // Saves the current virtual height and sets a new one from the physical frame height.
            // With FrameH 1440 and ratio 2, the value passed is 720.
            SetScale(FrameH / ratio);

            // In validation mode a QA pointer given in physical pixels drives hover and click.
            if (ArtAssets.ValidationMode && ItemTooltip01QaPointerPixels.HasValue)
                mouse = (ItemTooltip01QaPointerPixels.Value - SafeFrame.Frame.position) / ratio;

            // The finally block restores the saved scale on every exit from the panel, including
            // the close, Escape and unequip returns.
            try
            {
                RelicPanelLayout28 layout = relicLayout28;
                // The whole screen is blocked and dimmed, so nothing behind the panel reacts while
                // it is open.
                Block(new Rect(0f, 0f, VW, VH));
                Rect(new Rect(0f, 0f, VW, VH), new Color(0f, 0f, 0f, 0.72f));
            RelicPanelArt28.Panel(layout.Card, false);
            RelicLabel28(layout.Header, "EQUIPMENT", layout.Compact ? 20 : 26,
                Art.Hex("fff0d3"), TextAnchor.MiddleCenter);
            RelicPanelArt28.Button(RelicInset28(layout.Close, 4f), false);
            RelicLabel28(layout.Close, "X", 18, Art.Hex("fff0d3"), TextAnchor.MiddleCenter);
            if (RelicClick28(layout.Close))
            {
                CloseRelicPanel28();
                return;
            }
            Event escape = Event.current;
            // Escape is consumed with Use so that no later handler also acts on the same key
            // press.
            if (escape.type == EventType.KeyDown && escape.keyCode == KeyCode.Escape)
            {
                escape.Use();
                CloseRelicPanel28();
                return;
            }

            Power activePower = Relics.Active(p);
            for (int i = 0; i < relicItems28.Count; i++)
            {
                Item it = relicItems28[i];
                Rect tab = layout.Tabs[i];
                bool selected = it == relicItem28, equipped = it.power == activePower;
                RelicPanelArt28.Tab(tab, selected);
                const float iconSize = 32f;
                // Tab width picks the content. Below 110 only a centred icon is drawn. From 110 to
                // 179 only the name is drawn, centred in the inset tab. From 180 up, the icon sits
                // at the left with the name beside it. A 150-wide tab shows only the name.
                bool wideTab = tab.width >= 110f;
                bool splitTab = tab.width >= 180f;
                Rect icon = new Rect(splitTab ? tab.x + 8f : tab.center.x - iconSize * 0.5f,
                    tab.center.y - iconSize * 0.5f, iconSize, iconSize);
                if (splitTab || !wideTab) RelicIcon28(icon, it, p);
                if (wideTab)
                {
                    Rect label = splitTab
                        ? new Rect(icon.xMax + 4f, tab.y + 5f,
                            tab.xMax - icon.xMax - 12f, tab.height - 10f)
                        : RelicInset28(tab, 7f);
                    RelicLabel28(label, Loot.Def(it.power).name, 15, Art.Hex("fff0d3"),
                        splitTab ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter, true);
                }
                // A small diamond in the tab's top-right corner marks the relic whose power is the
                // active one.
                if (equipped) Diamond(tab.xMax - 8f, tab.y + 8f, 3f, Hud.IC.good);
                // A tab click changes both the panel's selected relic and the inventory selection.
                if (RelicClick28(tab)) { relicItem28 = it; invSel = it; }
            }

            Item item = relicItem28;
            Loot.PowerDef d = Loot.Def(item.power);
            bool selectedPower = activePower == item.power;

            Rect detail = layout.Detail;
            // In the non-compact layout, the detail pane is widened to reach 12 units past the
            // Select button's right edge.
            if (!layout.Compact) detail.xMax = layout.Select.xMax + 12f;
            RelicPanelArt28.Panel(detail, true);
            RelicIcon28(RelicInset28(layout.Icon, 4f), item, p);
            RelicLabel28(RelicInset28(layout.Name, 3f), d.name, layout.Compact ? 18 : 27,
                Art.Hex("fff0d3"), TextAnchor.MiddleLeft);
            string equipment = Loc.T("Relic") + " · " + Loc.T(Loot.SlotName(item.slot, p.cls));
            RelicLabel28(RelicInset28(layout.Meta, 3f), Loc.Raw(equipment),
                layout.Compact ? 13 : 17, Art.Hex("ccb0fa"), TextAnchor.MiddleLeft);
            // The Coilgrove relic shows a fixed passive line instead of the text from its
            // definition.
            string passive = item.power == Power.RelicCoilgrove
                ? "+1 Ascent per arced kill." : d.desc;
            RelicLabel28(RelicInset28(layout.Passive, 3f), passive, layout.Compact ? 14 : 19,
                Art.Hex("a4efbe"), TextAnchor.MiddleLeft, true);
            // The template is translated first and the skill name is substituted afterwards, so
            // the translated text must keep the {0} slot.
            string skill = Loc.T("Skill: {0}").Replace("{0}", Loc.T(d.skill));
            RelicLabel28(RelicInset28(layout.Skill, 3f), Loc.Raw(skill),
                layout.Compact ? 14 : 19, Art.Hex("e2b5ff"), TextAnchor.MiddleLeft, true);

            RelicPanelArt28.Button(layout.Unequip, false);
            RelicLabel28(RelicInset28(layout.Unequip, 8f), "UNEQUIP", 16,
                Art.Hex("fff0d3"), TextAnchor.MiddleCenter);
            RelicPanelArt28.Button(layout.Select, true);
            RelicLabel28(RelicInset28(layout.Select, 8f),
                selectedPower ? "SKILL SELECTED" : "SELECT SKILL", 16,
                selectedPower ? Art.Hex("c6ffe0") : Art.Hex("fff0d3"),
                TextAnchor.MiddleCenter, !layout.Compact);
            // After an unequip, the relic list is refreshed and the rest of the frame is skipped,
            // because the selected item may have changed. The finally block still restores the
            // scale.
            if (RelicClick28(layout.Unequip))
            {
                p.inv.Unequip(item.slot);
                RefreshRelics28(p);
                return;
            }
            if (RelicClick28(layout.Select))
            {
                Relics.TrySelect(p, item);
                // Active power is read again so the footer in this same frame shows the newly
                // selected skill.
                activePower = Relics.Active(p);
            }

            RelicPanelArt28.Tab(layout.Footer, false);
            Loot.PowerDef act = Loot.Def(activePower);
            relicFooter28 = Loc.T("Active skill: {0}").Replace(
                "{0}", Loc.T(act.skill) + " · " + Loc.T(act.name));
            Diamond(layout.Footer.x + 13f, layout.Footer.center.y, 4f, Hud.IC.good);
            RelicLabel28(new Rect(layout.Footer.x + 25f, layout.Footer.y + 3f,
                layout.Footer.width - 36f, layout.Footer.height - 6f),
                Loc.Raw(relicFooter28), layout.Compact ? 13 : 16, Art.Hex("dcf8e5"),
                TextAnchor.MiddleCenter);

            // The click is cleared and any remaining mouse or scroll event is consumed, so the HUD
            // under the panel does not react to it.
            clicked = false;
            Event dismiss = Event.current;
            if (dismiss.isMouse || dismiss.type == EventType.ScrollWheel)
                dismiss.Use();
            }
            finally
            {
                SetScale(oldFrameH);
            }
        }

        // The account is already playing elsewhere: offer to play here or cancel.
        void DrawSeatAsk()
        {
            Rect(new Rect(0, 0, VW, VH), new Color(0.02f, 0.025f, 0.05f, 0.78f));
            float ty;
            // Asks the user to play here or cancel; the title is drawn at the Y value that
            // SeatCard returns.
            Rect card = SeatCard(out ty);
            PixelFont.Draw(card.center.x, ty, "ALREADY IN PLAY", ToastLife,
                Art.Hex("ffe08a"), true, true, true);
            SeatScreens(new Vector2(card.center.x, ty + 92f), true);
            string dev = Online.SeatDeviceLabel(Online.SeatAskDevice);
            Text(new Rect(card.x, ty + 160f, card.width, 26f), dev != null
                ? "Your account is playing on " + dev + " right now."
                : "Your account is playing in another window right now.",
                19, MhCream, TextAnchor.MiddleCenter, true);
            Text(new Rect(card.x, ty + 190f, card.width, 24f),
                "Play here and that window stops - only one window can play at a time.",
                16, MhC("9aa3b8"), TextAnchor.MiddleCenter, true);
            Rect go = new Rect(card.center.x - 160f, card.yMax - 106f, 320f, 64f);
            // While a seat request is busy, the button shows "..." and is disabled.
            if (ClassGoButton(go, Online.SeatBusy ? "..." : "PLAY HERE", !Online.SeatBusy)) Online.SeatPlayHere();
            Rect no = new Rect(card.x + 34f, card.yMax - 96f, 140f, 44f);
            if (ClassQuietButton(no, "Cancel") && !Online.SeatBusy) Online.SeatCancelAsk();

            Event e = Event.current;
            // Keys are ignored while busy. Escape cancels, and Return or keypad Enter plays here.
            if (e.type == EventType.KeyDown && !Online.SeatBusy)
            {
                if (e.keyCode == KeyCode.Escape) { e.Use(); Online.SeatCancelAsk(); }
                else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                { e.Use(); Online.SeatPlayHere(); }
            }
        }

        /// <summary>
        /// Shown after the seat was taken by another window. It offers only PLAY HERE, with no
        /// cancel.
        /// </summary>
        void DrawSeatLost()
        {
            Rect(new Rect(0, 0, VW, VH), new Color(0.02f, 0.025f, 0.05f, 0.84f));
            float ty;
            Rect card = SeatCard(out ty);
            PixelFont.Draw(card.center.x, ty, "PLAYING ELSEWHERE", ToastLife,
                Art.Hex("ffb08a"), true, true, true);
            SeatScreens(new Vector2(card.center.x, ty + 92f), false);
            string dev = Online.SeatDeviceLabel(Online.SeatLostDevice);
            bool same = Online.SeatSameBrowser;
            // A same-browser takeover has priority over the device label. If that label is null,
            // generic window text is used.
            string who = same ? "Your account was opened in another tab of this browser."
                : dev != null ? "Your account was opened on " + dev + "."
                : "Your account was opened in another window.";
            Text(new Rect(card.x, ty + 160f, card.width, 26f), who, 19, MhCream,
                TextAnchor.MiddleCenter, true);
            Text(new Rect(card.x, ty + 190f, card.width, 24f),
                "Only one window can play at a time - your progress is safe over there.",
                16, MhC("9aa3b8"), TextAnchor.MiddleCenter, true);
            Rect go = new Rect(card.center.x - 160f, card.yMax - 106f, 320f, 64f);
            if (ClassGoButton(go, Online.SeatBusy ? "..." : "PLAY HERE", !Online.SeatBusy)) Online.SeatPlayHere();
            Text(new Rect(card.x, card.yMax - 32f, card.width, 20f), "Done here? You can close this tab.",
                14, MhC("aab3c8"), TextAnchor.MiddleCenter, true);
        }

        Rect SeatCard(out float titleY)
        {
            // Card width is capped at 780 and keeps a 20-unit margin on each side. With VW 700 the
            // card is 660 wide at x 20. The card is 400 high and centred.
            float w = Mathf.Min(780f, VW - 40f), h = 400f;
            Rect card = new Rect((VW - w) / 2f, (VH - h) / 2f, w, h);
            MhFrame(card, true);
            titleY = card.y + 58f;
            return card;
        }

        // The two screens: the one that will keep playing pulses, and data streams toward it.
        void SeatScreens(Vector2 c, bool toHere)
        {
            // Pulse runs from 0 to 1 on unscaled time, so it keeps animating while game time is
            // stopped.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3f);
            Color lively = Art.Hex("b98cff"), dead = MhC("3a4560");
            // Screen a is on the left and labelled as the other window; screen b is on the right
            // and is this window.
            Rect a = new Rect(c.x - 150, c.y - 30, 96, 60), b = new Rect(c.x + 54, c.y - 30, 96, 60);
            // When toHere is set, the right-hand screen is the lively one that pulses.
            SeatScreen(a, toHere ? dead : lively, toHere ? 0f : pulse);
            SeatScreen(b, toHere ? lively : dead, toHere ? pulse : 0f);
            // Data stream: a few dots crossing the gap toward the screen that keeps playing.
            float phase = Time.unscaledTime * 1.6f % 1f;
            for (int i = 0; i < 3; i++)
            {
                // Three dots are spaced a third of the path apart, with t in [0, 1). The dot path
                // runs between c.x - 40 and c.x + 34, and its direction follows toHere.
                float t = (i + phase) / 3f;
                float x = toHere ? Mathf.Lerp(c.x - 40f, c.x + 34f, t)
                                 : Mathf.Lerp(c.x + 34f, c.x - 40f, t);
                Color d = MhCream;
                // Alpha is sin(t·π)·0.9. It is 0 at both ends of the path and 0.9 in the middle,
                // so each dot fades in and then out.
                d.a = Mathf.Sin(t * Mathf.PI) * 0.9f;
                // Four pixel pairs step forward while their two arms move toward each other.
                // Together they form an arrowhead, and the sign of step points it the way the dots
                // travel.
                for (int j = 0; j < 4; j++)
                {
                    float step = toHere ? 1 : -1;
                    Rect(new Rect(x + step * j * 2f - 1, c.y - 8f + j * 2, 3, 2), d);
                    Rect(new Rect(x + step * j * 2f - 1, c.y + 6f - j * 2, 3, 2), d);
                }
            }
            Text(new Rect(a.x - 20, a.yMax + 10f, a.width + 40, 18), "OTHER WINDOW", 13, MhC("aab3c8"), TextAnchor.MiddleCenter);
            Text(new Rect(b.x - 20, b.yMax + 10f, b.width + 40, 18), "THIS WINDOW", 13, MhC("aab3c8"), TextAnchor.MiddleCenter);
        }

        void SeatScreen(Rect r, Color glow, float pulse)
        {
            // The screen is drawn as a 3-unit ink border, then a bronze bezel, then an inner area
            // inset by 5. The inner area is tinted 35% to 60% toward the glow colour as pulse
            // rises.
            Rect(new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6), MhInk);
            Rect(r, MhBronzeDark);
            Rect inner = new Rect(r.x + 5, r.y + 5, r.width - 10, r.height - 10);
            Rect(inner, Color.Lerp(MhC("0e1322"), glow, 0.35f + 0.25f * pulse));
            // A stick figure on the live one - someone is using it.
            if (pulse > 0f || glow == Art.Hex("b98cff"))
            {
                Color p = Color.Lerp(glow, Color.white, 0.5f);
                float cx = inner.center.x, y = inner.yMax - 6f;
                Rect(new Rect(cx - 3, y - 26, 6, 6), p);          // head
                Rect(new Rect(cx - 5, y - 19, 10, 11), p);        // body
                Rect(new Rect(cx - 5, y - 8, 4, 8), p);           // legs
                Rect(new Rect(cx + 1, y - 8, 4, 8), p);
            }
            // A short bronze bar under the screen forms its stand.
            Rect(new Rect(r.center.x - 14, r.yMax + 3, 28, 4), MhBronze);
        }

        // ---------- Sell flow ----------

        // Sell preferences: the rarities chosen for SELL ALL, one bit each, and whether
        // current upgrades are kept.
        void LoadSellPrefs()
        {
            // A negative sellMask means the preferences have not been loaded yet, so they are read
            // at most once.
            if (sellMask >= 0) return;
            // Mask 7 sets bits 0, 1 and 2, which are the three lowest rarity values.
            sellMask = 7; // Normal/Magic/Rare default for manual SELL ALL
            try
            {
                // If a PlayerPrefs read throws, the defaults stay in place.
                sellMask = PlayerPrefs.GetInt("ps_sellmask", sellMask);
                // Keeping upgrades defaults to on when nothing has been stored.
                sellKeepUpgrades = PlayerPrefs.GetInt("ps_sellkeep", 1) == 1;
            }
            catch
            {
            }
        }

        void SaveSellPrefs()
        {
            try
            {
                // Write failures are ignored, so the in-memory choices still apply for this
                // session.
                PlayerPrefs.SetInt("ps_sellmask", sellMask);
                PlayerPrefs.SetInt("ps_sellkeep", sellKeepUpgrades ? 1 : 0);
            }
            catch
            {
            }
        }

        bool IsUpgrade(Player p, Item it)
        {
            Item eq = p.inv.Equipped(it.slot);
            // An item counts as an upgrade only if its class can use it and its slot is empty or
            // its score is more than 2% above the equipped item's score. Against an equipped score
            // of 100, it needs more than 102.
            return it.CanUse(p.cls) && (eq == null || it.Score() > eq.Score() * 1.02f);
        }

        /// <summary>
        /// Only collects items and their total salvage gold; the bag itself is not changed.
        /// </summary>
        List<Item> SellPick(Player p, out int gold)
        {
            List<Item> picks = new List<Item>();
            gold = 0;
            foreach (Item it in p.inv.bag)
            {
                // Each rarity's bit is found by shifting 1 left by its enum value. With mask 7,
                // rarity value 3 gives 8 & 7 = 0, so the item is skipped.
                if ((sellMask & (1 << (int)it.rarity)) == 0) continue;
                if (sellKeepUpgrades && IsUpgrade(p, it)) continue;
                picks.Add(it);
                gold += p.inv.SalvageValue(it);
            }
            return picks;
        }

        float SellChips(Player p, float rightX, float y)
        {
            LoadSellPrefs();
            // When the bag is empty no chip is drawn, and the returned width is 0. Callers use the
            // returned width to lay out whatever sits to the chip's left.
            if (p.inv.bag.Count == 0) return 0f;
            string l1 = "SELL";
            float w1 = PixelFont.Width(l1, 1.5f) + 28f;
            Rect a = new Rect(rightX - w1, y, w1, 32f);
            if (InvChip(a, l1, Art.Hex("ffd34a")))
            {
                // Opening the sell layer resets its animation timer, the armed time and any
                // pending single-item question.
                sellOpen = true; sellOpenT = 0f; sellArmedAllAt = -9f; sellAsk = null;
            }
            return w1;
        }

        // One tap on a card. Lower rarities sell at once; a rare needs a second tap on the
        // same item within the window; legendary and above asks in a dialog.
        bool SellByHand(Player p, Item it, ref Item armedItem, ref float armedAt, float window = 3f)
        {
            // Legendary and above opens the confirmation dialog, clears any armed item and returns
            // false without selling.
            if ((int)it.rarity >= (int)Rarity.Legendary) { sellAsk = it; sellAskT = 0f; armedItem = null; Sfx.Play("ui", 0.45f, 0.08f); return false; }
            if ((int)it.rarity >= (int)Rarity.Rare)
            {
                // A rare item is sold only on a second tap on the same item within the window.
                // Armed at 10.0 with the default 3-second window, a tap at 12.5 sells it and a tap
                // at 13.5 arms it again.
                if (armedItem != it || Time.unscaledTime - armedAt > window)
                {
                    armedItem = it; armedAt = Time.unscaledTime; Sfx.Play("ui", 0.4f, 0.08f); return false;
                }
            }
            // Returns true only when the item was actually sold.
            SellItem(p, it);
            armedItem = null;
            return true;
        }

        void DrawSellAsk(Player p, Rect P)
        {
            if (sellAsk == null) return;
            // If the asked-about item has left the bag, the dialog is dropped and the held pointer
            // is given back.
            if (!p.inv.bag.Contains(sellAsk)) { sellAsk = null; SellCardPointer(); return; }
            // The real pointer and click are restored here so the dialog's own buttons can
            // respond.
            SellCardPointer();
            Item it = sellAsk;
            sellAskT = Mathf.MoveTowards(sellAskT, 1f, GuiDt * 6f);
            // sellAskT moves from 0 to 1 in 1/6 second, and k eases it out cubically. At sellAskT
            // 0.5, k is 0.875. The dialog slides up 20 units as k reaches 1.
            float k = 1f - Mathf.Pow(1f - sellAskT, 3f);
            Rect(P, new Color(IC.shade.r, IC.shade.g, IC.shade.b, 0.72f * k));
            Rect W = new Rect(Mathf.Round(P.center.x - 320f), Mathf.Round(P.center.y - 180f + (1 - k) * 20f), 640, 360);
            Color acc = it.Color; acc.a = 1f;
            Rect(new Rect(W.x + 8f, W.y + UxSdSep, 640, 360), new Color(0, 0, 0, 0.50f));
            ChamferBox(W, IC.panel, IC.shade, 3);
            Frame(new Rect(W.x + 3, W.y + 3, 634, 354), IC.slate, 2);
            Frame(new Rect(W.x + 6, W.y + 6, 628, 348), IC.frameIn, 1);
            for (int c = 0; c < 4; c++) CornerOrnament(W, c);
            Diamond(W.center.x, W.y + 1f, 16, IC.goldDark);
            Diamond(W.center.x, W.y + 1f, 13, IC.gold);
            Gem(W.center.x, W.y + 1f, 10, acc);
            FancyText(W.center.x, W.y + 34f, "SELL THIS ITEM?", 3f, Color.white);

            Rect card = new Rect(W.x + 40f, W.y + UxCdFeatureTilesH, 560f, 104f);
            ChamferBox(card, IC.card, acc, 2);
            Rect(new Rect(card.x + 4f, card.y + 4f, card.width - 8f, 4f), acc);
            Rect tile = new Rect(card.x + 18f, card.y + 20f, UxSdBar, UxSdBar);
            ChamferBox(tile, IC.card, acc, 2);
            // GUI.color is saved and restored so the rarity tint applies only to the slot icon.
            Color keep = GUI.color;
            GUI.color = acc;
            // slotIcons is indexed by the slot's enum value.
            GUI.DrawTexture(new Rect(tile.x + UxSdSep, tile.y + UxSdSep, 40f, 40f), slotIcons[(int)it.slot]);
            GUI.color = keep;
            float tx = tile.xMax + 18f;
            float tw = card.xMax - 18f - tx;
            Text(new Rect(tx, card.y + 18f, tw, UxHdAccount), Ellipsize(it.name, 22, tw), 22, acc, TextAnchor.MiddleLeft, true);
            Text(new Rect(tx, card.y + 50f, tw, 22f), Loot.RarityName(it.rarity) + "  ·  " + Loot.SlotName(it.slot, p.cls), 15, IC.label, TextAnchor.MiddleLeft, true);
            DrawCoin(tx, card.y + 78f, 1.5f);
            Text(new Rect(tx + UxHdAccount, card.y + 74f, tw - UxHdAccount, 22f), "+" + RegionHudCount(p.inv.SalvageValue(it)) + " gold", 17, Art.Hex("ffe08a"), TextAnchor.MiddleLeft, true);

            Text(new Rect(W.x + 40f, card.yMax + UxSdSep, 560f, 22f), "A sale cannot be undone.", 15, Art.Hex("ff9a5a"), TextAnchor.MiddleCenter, true);
            float by = W.yMax - 82f;
            if (BigAction(new Rect(W.x + 40f, by, 240f, UxCdBar), "CANCEL", IC.card, IC.slate)) { sellAsk = null; return; }
            if (BigAction(new Rect(W.x + 300, by, 300, 56), "SELL", L2(0.45f, 0.14f, 0.10f), Art.Hex("ff8a5a")))
            {
                // After a sale, the touch menu's item is cleared as well as the question.
                SellItem(p, it); sellAsk = null; touchMenuItem = null;
                return;
            }
            Event e = Event.current;
            // Escape dismisses the dialog without selling.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { e.Use(); sellAsk = null; }
        }

        // The sell layer owns input while it is up.
        bool SellModal => sellOpen || sellAsk != null || autoOpen;

        // While the sell layer is up, the cards behind it get no pointer and no click; the
        // real pointer and click are held for the dialog.
        void SellModalTakeClick()
        {
            // Both flags are reset on every call, so a capture from an earlier frame is never
            // handed back.
            sellModalClick = false; sellPointerTaken = false;
            if (!SellModal) return;
            sellModalClick = clicked; clicked = false;
            hoverItem = null;
            sellRealMouse = mouse;
            // The pointer is moved far off screen so that no card passes a hover or click hit
            // test.
            mouse = new Vector2(-99999f, -99999f);
            sellPointerTaken = true;
        }

        // Give the held pointer and click back for the dialog to use.
        void SellCardPointer()
        {
            // The pointer is handed back at most once per capture, because the flag is cleared
            // before restoring.
            if (!sellPointerTaken) return;
            sellPointerTaken = false;
            clicked = sellModalClick;
            mouse = sellRealMouse;
        }
    }
}
