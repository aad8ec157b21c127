/*
 * Draws the inventory side views and sets up the journal surface in Unity's immediate-mode GUI.
 * Everything is redrawn and hit-tested every frame. A click handler changes player inventory,
 * wardrobe or view flags, then often returns early so nothing else reacts to the same click.
 * Shared HUD fields carry state between frames: the selected item, the touch-menu item, the
 * sell-arm timers, and the journal's `ui`, `VW`, `VH` and `mouse`. `UxJBegin` must run before the
 * journal helpers, because they read the `mouse` and `clicked` values it sets. `UxJrFromTalents`
 * restores the HUD's values afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        // ================== character sheet ==================
        private void UxInvSheet(Player p, Rect r, bool stashDeposit, bool compact, Event e)
        {
            UxDraw.Card(r, false, compact ? 1f : 1.25f);

            // The item shown is the shared selection `invSel`, not a parameter, so any view that
            // sets it changes what this card shows next frame.
            Item s = invSel;
            if (s == null)
            {
                UxFont.Text(UxInvInset(r, UxSdSep, 0f), "Tap an item to see it here", 14, UxTokens.Muted, TextAnchor.MiddleCenter, false, 13);
                return;
            }
            Color rc = s.Color;
            rc.a = 1f;
            // An item in neither the bag nor the stash is treated as worn. It gets UNEQUIP and no
            // slot comparison.
            bool btaken = p.inv.bag.Contains(s), sbank = p.inv.stash.Contains(s), banked = !btaken && !sbank;

            // The chosen piece's own socket; tapping it opens the full tooltip.
            float tileSz = Mathf.Min(UxTabsButtonH, r.height - 8f);
            // The tile is square, sized to the tab-button height but never taller than the card
            // minus 8, and vertically centred on the card.
            Rect cardTile = UxDraw.Snap(new Rect(r.x + 6f, r.center.y - tileSz / 2f, tileSz, tileSz));
            bool tileHover = cardTile.Contains(mouse);
            UxInvSlot(cardTile, s, null, p, false, false, tileHover && GameInput.UiPointerHeld, 0f);
            UxInventoryParts.Icon(new Vector2(cardTile.xMax - 6f, cardTile.yMax - 6f), "lens", 1f);
            if (tileHover) hoverItem = s;
            // Hovering sets `hoverItem` every frame. Only a left tap opens the tooltip anchored to
            // this tile.
            if (tileHover && LeftTap(e)) OpenInventoryTooltip01(s, p, cardTile);

            var leftActions = new List<string>(4);
            var leftKinds = new List<UxDraw.Kind>(4);
            // id: what the button DOES, kept apart from the label so a click never
            // depends on reading a string back.
            var leftIds = new List<int>(4);
            var leftOks = new List<bool>(4);
            float gap = 6f;
            float[] leftWidths = null;
            // Adds to four parallel lists that share one index, so every add or remove must touch
            // all four together.
            void action(string label, UxDraw.Kind kind, int id, bool ok)
            {
                leftActions.Add(label);
                leftKinds.Add(kind);
                leftIds.Add(id);
                leftOks.Add(ok);
            }
            // Fills `leftWidths` from the labels at the given text scale: label width rounded up,
            // plus 24 padding, never under 44. It returns the sum with a 6 gap between neighbours.
            // `leftWidths` must already have one entry per action.
            float MeasureLeft(float scale)
            {
                float total = 0f;
                for (int i = 0; i < leftActions.Count; i++)
                {
                    leftWidths[i] = Mathf.Max(44f, Mathf.Ceil(UxFont.DisplayWidth(leftActions[i], scale)) + 24f);
                    total += leftWidths[i] + (i > 0 ? gap : 0f);
                }
                return total;
            }

            // The chosen actions depend on where the item sits: worn gives UNEQUIP, stashed gives
            // TAKE, and bag gives EQUIP, SELL and an optional STASH. DETAILS is always appended
            // last.
            if (banked)
            {
                action("UNEQUIP", UxDraw.Kind.Secondary, 1, true);
            }
            else if (sbank)
            {
                action("TAKE", UxDraw.Kind.Primary, 2, true);
            }
            else
            {
                // EQUIP is drawn but disabled when the player's class cannot use the item.
                action("EQUIP", UxDraw.Kind.Primary, 3, s.CanUse(p.cls));
                // First press primes; second press sells.
                bool armed = invSellArm == s && Time.unscaledTime - invSellArmAt < 3f;
                action(armed ? "CONFIRM" : "SELL " + p.inv.SalvageValue(s), armed ? UxDraw.Kind.Danger : UxDraw.Kind.Secondary, 4, true);
                if (stashDeposit) action("STASH", UxDraw.Kind.Secondary, 5, true);
            }

            action("DETAILS", UxDraw.Kind.Secondary, 6, true);

            float btnScale = compact ? 1.25f : 1.5f;
            float actW = compact ? 96 : TouchJoystick26;
            // The lane starts right of the tile plus a reserved `actW` strip. Example: card xMax
            // 600, tile xMax 50, actW 96 gives 600-6-(50+10+96+8) = 430.
            float actRightW = r.xMax - 6f - (cardTile.xMax + 10f + actW + 8f); // room the action lane may take
            leftWidths = new float[leftActions.Count];
            float leftTotal = MeasureLeft(btnScale);
            // First fallback: drop only the last action, which is always DETAILS, then re-measure
            // once.
            if (leftTotal > actRightW && leftActions.Count > 1)
            {
                int last = leftActions.Count - 1;
                leftActions.RemoveAt(last);
                leftKinds.RemoveAt(last);
                leftIds.RemoveAt(last);
                leftOks.RemoveAt(last);
                leftWidths = new float[leftActions.Count];
                leftTotal = MeasureLeft(btnScale);
            }
            // Second fallback, non-compact only: shrink the text from 1.5 to 1.25.
            if (leftTotal > actRightW && btnScale > 1.25f)
            {
                btnScale = 1.25f;
                leftTotal = MeasureLeft(btnScale);
            }
            if (leftTotal > actRightW)
            {
                // Last fallback: scale the widths, not the gaps, to fit. Example: lane 200, widths
                // 100/80/60, gaps 12 give fit2 = 188/240 ≈ 0.783 and widths 78/62/46, total 198.
                // The 44 floor can still leave it wider than the lane.
                float fit2 = Mathf.Max(0f, actRightW - gap * (leftActions.Count - 1)) / Mathf.Max(1f, leftTotal - gap * (leftActions.Count - 1));
                leftTotal = 0f;
                for (int i = 0; i < leftWidths.Length; i++)
                {
                    leftWidths[i] = Mathf.Max(44f, Mathf.Floor(leftWidths[i] * fit2));
                    leftTotal += leftWidths[i] + (i > 0 ? gap : 0f);
                }
            }
            float btnH = Mathf.Min(40f, r.height - 8f);
            // Buttons are laid out right-aligned, so the first action ends up furthest left.
            float leftX = r.xMax - 6f - leftTotal;
            for (int i = 0; i < leftActions.Count; i++)
            {
                Rect br = UxDraw.Snap(new Rect(leftX, r.center.y - btnH / 2f, leftWidths[i], btnH));
                Rect bhit = UxMetrics.Hit(br);
                leftX += leftWidths[i] + gap;
                UxDraw.Button(br, leftActions[i], leftKinds[i], UxInvState(bhit, leftOks[i]), btnScale);
                // Disabled buttons never take the click.
                if (leftOks[i] && UxInvClick(bhit))
                {
                    // The switch goes on the id, not the label, so the SELL/CONFIRM label swap
                    // does not change what fires. Any other id, meaning DETAILS, opens the
                    // tooltip.
                    switch (leftIds[i])
                    {
                        case 1:
                            Sfx.Play("ui", 0.6f);
                            p.inv.Unequip(s.slot);
                            break;
                        case 2:
                            TakeFromStash(p, s);
                            break;
                        case 3:
                            Sfx.Play("ui", 0.6f);
                            EquipWithFeedback(p, s);
                            break;
                        case 4:
                            Sfx.Play("ui", 0.5f);
                            SellByHand(p, s, ref invSellArm, ref invSellArmAt);
                            break;
                        case 5:
                            Sfx.Play("ui", 0.5f);
                            if (!p.inv.ToStash(s)) Log("Your stash is full.", UxTokens.Danger);
                            break;
                        default:
                            OpenInventoryTooltip01(s, p, cardTile);
                            break;
                    }
                    // Returning right after acting skips drawing the rest of the card with state
                    // that may have just changed, such as a sold or moved item.
                    return;
                }
            }

            float bx0 = cardTile.xMax + 10f;
            float right = r.xMax - 6f - leftTotal - 10f;
            // The comparison target is whatever is worn in the same slot. It is cleared when that
            // is the item itself, so a worn item never compares against itself.
            Item cmp = p.inv.Equipped(s.slot); if (cmp == s) cmp = null;
            string delta = null;
            Color dcol = UxTokens.Success;
            if (!s.CanUse(p.cls)) { delta = "WRONG CLASS"; dcol = UxTokens.Danger; }
            else if (!banked && cmp == null) delta = "EMPTY SLOT";
            else if (!banked)
            {
                float dv = s.Score() - cmp.Score();
                // Percent change is relative to the worn item's score. Example: 120 against 100
                // gives +20%. A worn score of 0 or below reports a flat 100 rather than dividing
                // by it.
                int dp = Mathf.RoundToInt(cmp.Score() > 0 ? dv / cmp.Score() * 100f : 100f);
                delta = (dp >= 0 ? "+" : "") + dp + "% POWER";
                dcol = dp >= 0 ? UxTokens.Success : UxTokens.Danger;
            }

            bool topTitle = r.height >= UxCdBar;
            float nameH = UxPauseSessionTitle;
            float lineH = 16f;
            // Tall cards stack name, rarity line and stat line. Short cards stack name and one
            // combined line. The block is centred vertically either way.
            float top = r.center.y - (topTitle ? (nameH + lineH * 2f) / 2f : (nameH + lineH) / 2f);
            float dw = delta != null ? Mathf.Ceil(UxFont.DisplayWidth(delta, 1.25f)) + 2f : 0f;
            // The delta tag is given up when the name would be left under 60 wide.
            if (right - bx0 - dw - 6f < 60f) dw = 0f; // too tight: the name wins

            UxFont.Text(new Rect(bx0, top, right - bx0 - (dw > 0f ? dw + 6f : 0f), nameH), s.name, compact ? 14 : 15, rc, TextAnchor.MiddleLeft, true, 13);
            if (dw > 0f)
                UxFont.Display(new Rect(right - dw, top, dw, nameH), delta, 1.25f, UxInventoryParts.Faded(dcol), TextAnchor.MiddleRight, true, 1f);

            // Items open to any class are named and iconed for the player's class, others for the
            // class they were made for.
            string sub = Loot.SlotName(s.slot, s.anyClass ? p.cls : s.forClass);
            string lvl = Loc.T("Lv. ") + s.ilvl;
            string rarityText = lvl + UxInvSep + Loc.T(UxFormat.RarityItem(Loot.IsRelic(s) ? "Relic" : s.rarity.ToString(), sub));
            string stat = null, cmpStat = null;
            Color cmpCol = UxTokens.Muted;
            if (s.stats.Count > 0)
            {
                StatRoll best = s.stats[0];
                foreach (StatRoll roll in s.stats)
                    if (roll.implicitStat != best.implicitStat ? roll.implicitStat : roll.value * Loot.Weight(roll.stat) > best.value * Loot.Weight(best.stat)) best = roll;
                stat = Loc.T(StatShort(best.stat)) + " " + UxStatValue(best.stat, best.value);
                if (cmp != null && !banked && s.CanUse(p.cls))
                {
                    float q = s.Get(best.stat) - cmp.Get(best.stat);
                    cmpStat = UxStatValue(best.stat, q, true);
                    // A difference within ±0.04 counts as no change and stays muted.
                    cmpCol = q > 0.04f ? UxTokens.Success : q < -0.04f ? UxTokens.Danger : UxTokens.Muted;
                }
            }

            Rect rarRow = new Rect(bx0, top + nameH, right - bx0, lineH);
            if (topTitle)
            {
                UxFont.Text(rarRow, Loc.Raw(rarityText), 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                if (stat != null)
                {
                    Rect statRow = new Rect(bx0, top + nameH + lineH, right - bx0, lineH);
                    float sw = Mathf.Min(statRow.width, Mathf.Ceil(UxFont.Width(stat, 13, true)) + 2f);
                    UxFont.Text(new Rect(statRow.x, statRow.y, sw, lineH), Loc.Raw(stat), 13, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
                    // The comparison value is shown only if at least `UxHdAccount` of width
                    // remains after the stat text.
                    if (cmpStat != null && statRow.width - sw > UxHdAccount)
                        UxFont.Text(new Rect(statRow.x + sw + 6f, statRow.y, statRow.width - sw - 6f, lineH), Loc.Raw(cmpStat), 13, cmpCol, TextAnchor.MiddleLeft, true, 13);
                }
            }
            else
            {
                // The first candidate that fits is drawn: full line, then level plus stat, then
                // rarity alone.
                if (stat != null)
                    UxFont.TextFirstFit(rarRow, new string[] { Loc.Raw(rarityText + UxInvSep + stat), Loc.Raw(lvl + UxInvSep + stat), Loc.Raw(rarityText) }, 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                else UxFont.Text(rarRow, Loc.Raw(rarityText), 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
            }
        }

        // Tap menu over a bag item: Equip / Stash / Sell / Close.
        void UxInvTouchMenu(Player p, bool stashHere, Rect bounds, bool compact)
        {
            Item s = touchMenuItem;
            if (s == null) return;
            // The rows are EQUIP, optional STASH, SELL and CLOSE.
            int rows = stashHere ? 4 : 3;
            float mw = compact ? 152f : 172f;
            float pitch = 46f;
            // Height is rows × 46 pitch, minus the last row's 6 gap, plus 8 padding top and
            // bottom. Four rows give 194.
            float mh = rows * pitch - 6f + 16f;
            Rect anchor = touchMenuAt;
            // Clamp inside the bounds; flip above the anchor when there is no room below.
            float mx = Mathf.Clamp(anchor.center.x - mw / 2f, bounds.x, bounds.xMax - mw);
            float my = anchor.yMax + 6f;
            if (my + mh > bounds.yMax) my = anchor.y - mh - 6f;
            // The `Max` keeps the clamp range valid when the menu is taller than the bounds. The
            // menu then pins to the top edge.
            my = Mathf.Clamp(my, bounds.y, Mathf.Max(bounds.y, bounds.yMax - mh));
            Rect menu = UxDraw.Snap(new Rect(mx, my, mw, mh));
            // The drawn rect is stored in `touchMenuRect`, the shared field for where the menu
            // sits this frame.
            touchMenuRect = menu;
            UxDraw.Panel(menu, compact ? 1f : 1.25f);
            Color ic = s.Color;
            ic.a = 1f;
            UxDraw.Fill(new Rect(menu.x + UxDraw.Hair, menu.y + UxDraw.Hair, menu.width - UxDraw.Hair * 2f, UxDraw.Texel(2f)), ic);

            float rowY = menu.y + 8f;
            // Each call hands out the next row and advances by the pitch, so the call order sets
            // the row order. Skipping STASH moves SELL and CLOSE up.
            Rect Row()
            {
                Rect rr = new Rect(menu.x + 8f, rowY, menu.width - 16f, 40f);
                rowY += pitch;
                return rr;
            }
            float mfWord = compact ? 1.25f : 1.5f;

            // 1 EQUIP
            Rect rE = Row();
            UxDraw.Button(rE, "EQUIP", UxDraw.Kind.Primary, UxInvState(UxMetrics.Hit(rE), true), mfWord);
            if (UxInvClick(UxMetrics.Hit(rE)))
            {
                Sfx.Play("ui", 0.5f);
                EquipWithFeedback(p, s);
                touchMenuItem = null;
                return;
            }

            // 2 STASH (sack only)
            if (stashHere)
            {
                Rect rS = Row();
                UxDraw.Button(rS, "STASH", UxDraw.Kind.Secondary, UxInvState(UxMetrics.Hit(rS), true), mfWord);
                if (UxInvClick(UxMetrics.Hit(rS)))
                {
                    Sfx.Play("ui", 0.5f);
                    if (!p.inv.ToStash(s)) Log("Your stash is full.", UxTokens.Danger);
                    touchMenuItem = null;
                    return;
                }
            }

            // 3 SELL — a second tap inside the window sells.
            bool armed = sellArmed == s && Time.unscaledTime - sellArmedAt <= 3f;
            Rect rSell = Row();
            UxDraw.Button(rSell, armed ? "TAP TO SELL" : "SELL +" + p.inv.SalvageValue(s), armed ? UxDraw.Kind.Danger : UxDraw.Kind.Secondary, UxInvState(UxMetrics.Hit(rSell), true), mfWord);
            if (UxInvClick(UxMetrics.Hit(rSell)))
            {
                Sfx.Play("ui", 0.5f);
                // The menu stays open when the press only armed the sale, so the next tap can
                // confirm.
                if (SellByHand(p, s, ref sellArmed, ref sellArmedAt) || sellAsk != null)
                {
                    touchMenuItem = null; // sold, or the out-of-class dialog owns the choice
                    return;
                }
            }

            // 4 CLOSE
            Rect rC = Row();
            UxDraw.Button(rC, "CLOSE", UxDraw.Kind.Secondary, UxInvState(UxMetrics.Hit(rC), true), mfWord);
            if (UxInvClick(UxMetrics.Hit(rC)))
            {
                Sfx.Play("ui", 0.4f);
                touchMenuItem = null;
            }
        }

        // One view titlebar: gem, title and a DONE button on the right.
        Rect UxInvViewTitle(Rect rin, string title, bool compact, out float bottom)
        {
            // Bar height is 36, or `VipGlyphPitch07` when compact. The gem and title are centred
            // in it.
            float barH = compact ? VipGlyphPitch07 : 36;
            float gSpx = compact ? 1f : 1.25f;
            Vector2 gsz = UxDraw.PixelsSize("gem", gSpx);
            UxDraw.Pixels(rin.x + 6f, rin.y + barH / 2f - gsz.y / 2f, "gem", gSpx);
            // The button is sized to its word's real width.
            float doneW = Mathf.Max(UxSdBar, Mathf.Ceil(UxFont.DisplayWidth("DONE", 1.25f) + 24f));
            Rect done = UxDraw.Snap(new Rect(rin.xMax - doneW, rin.y + 2f, doneW, barH - 4f));
            // The title runs from after the gem to 8 short of the DONE button, so a long title is
            // squeezed into the gap instead of overlapping the button.
            UxFont.Display(UnityEngine.Rect.MinMaxRect(rin.x + 6f + gsz.x + 6f, rin.y, done.x - 8f, rin.y + barH), title, compact ? 1.75f : 2f, UxInventoryParts.Faded(UxTokens.Ivory), TextAnchor.MiddleLeft, true, 1.25f);
            UxDraw.HLine(rin.x, rin.xMax, rin.y + barH + 2f, UxTokens.Steel);
            bottom = rin.y + barH + 6f;
            // Only the DONE rect is returned. Each caller draws the button and handles its click.
            return done;
        }

        // CHARACTER: every number the fights answer to, as a name/value table.
        void UxInvStats(Player p, Rect right, bool compact)
        {
            UxDraw.Panel(right, compact ? 1f : 1.25f);

            Rect rc = UnityEngine.Rect.MinMaxRect(right.x + 6f, right.y + 6f, right.xMax - 6f, right.yMax - 6f);
            float bgTop;
            Rect done = UxInvViewTitle(rc, "CHARACTER", compact, out bgTop);
            Rect doneB = UxMetrics.Hit(done);
            UxDraw.Button(done, "DONE", UxDraw.Kind.Secondary, UxInvState(doneB, true), 1.25f);
            if (UxInvClick(doneB)) { invStats = false; Sfx.Play("ui", 0.5f); }

            // `names` and `vals` are read by shared index, so both must keep the same length and
            // order.
            string[] names = { "Weapon damage", "Damage", "Attack speed", "Crit chance", "Crit damage", "Armor", "Life", "Life per sec", "Cooldowns", "Move speed", "Fire / Frost / Arcane", "Gold find", "Magic find" };
            string[] vals = {
            Mathf.RoundToInt(p.WeaponDamage).ToString(),
            "+" + Mathf.RoundToInt((p.DmgMul - 1f) * 100f) + "%",
            "+" + Mathf.RoundToInt((p.AtkSpd - 1f) * 100f) + "%",
            UxFormat.Num(p.CritChance * 100f, "0.#") + "%", "x" + UxFormat.Num(p.CritMul, "0.00"),
            Mathf.RoundToInt(p.armor).ToString(), Mathf.RoundToInt(p.maxHp).ToString(), UxFormat.Num(p.Regen, "0.#"),
            "-" + Mathf.RoundToInt(p.Cdr * 100f) + "%",
            "+" + Mathf.RoundToInt((p.MoveMul - 1f) * 100f) + "%",
            Mathf.RoundToInt(p.FirePct * 100f) + " / " + Mathf.RoundToInt(p.FrostPct * 100f) + " / " + Mathf.RoundToInt(p.ArcanePct * 100f) + "%",
            "+" + Mathf.RoundToInt(p.GoldFind) + "%", "+" + Mathf.RoundToInt(p.MagicFind) + "%",
        };
            Rect body = UnityEngine.Rect.MinMaxRect(rc.x, bgTop, rc.xMax, rc.yMax);
            // Two columns whenever the panel is wide enough.
            int cols = body.width >= 340f ? 2 : 1;
            // The 13 entries fill column by column: two columns give 7 rows, so seven sit on the
            // left and six on the right.
            int rows = (names.Length + cols - 1) / cols;
            float colGap = UxSdSep;
            float colW = (body.width - colGap * (cols - 1)) / cols;
            // Row pitch shrinks to fit the body height but never grows past `UxHdAccount`.
            float statPitch = Mathf.Min(UxHdAccount, Mathf.Floor(body.height / rows));
            for (int i = 0; i < names.Length; i++)
            {
                int col = i / rows;
                int row = i % rows;
                Rect line = UxDraw.Snap(new Rect(body.x + col * (colW + colGap), body.y + row * statPitch, colW, statPitch - 2f));
                if (row % 2 == 0) UxDraw.Fill(line, UxTokens.Navy900);
                // The value gets its measured width but at most 45% of the line. The name takes
                // what is left, less 22 for padding.
                float vw = Mathf.Min(line.width * 0.45f, Mathf.Ceil(UxFont.Width(vals[i], 14, true)) + 4f);
                UxFont.Text(new Rect(line.x + 8f, line.y, line.width - vw - 22f, line.height), names[i], 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                UxFont.Text(new Rect(line.xMax - 8f - vw, line.y, vw, line.height), Loc.Raw(vals[i]), 14, UxTokens.Ivory, TextAnchor.MiddleRight, true, 13);
            }
        }

        // WARDROBE: per slot, the own look plus every collected look that fits the row.
        void UxInvWardrobe(Player p, Rect right, bool compact)
        {
            UxDraw.Panel(right, compact ? 1f : 1.25f);
            Rect rc = UnityEngine.Rect.MinMaxRect(right.x + 6f, right.y + 6f, right.xMax - 6f, right.yMax - 6f);
            float bodyTop;
            Rect done = UxInvViewTitle(rc, "WARDROBE", compact, out bodyTop);
            Rect doneB = UxMetrics.Hit(done);
            UxDraw.Button(done, "DONE", UxDraw.Kind.Secondary, UxInvState(doneB, true), 1.25f);
            // Returning right after DONE stops the rest of the wardrobe drawing in the frame it
            // closes.
            if (UxInvClick(doneB)) { wardrobeOpen = false; Sfx.Play("ui", 0.5f); return; }

            Rect body = UnityEngine.Rect.MinMaxRect(rc.x, bodyTop, rc.xMax, rc.yMax);
            // A tall panel keeps one column with the caption beside each row; a short
            // one splits into two columns with the caption above.
            bool tall = body.height >= 264f;
            int cols = tall ? 1 : 2;
            int rows = (6 + cols - 1) / cols;
            float gapCol = 8f;
            float colW = (body.width - gapCol * (cols - 1)) / cols;
            float rowH = Mathf.Floor(body.height / rows);
            // Only the one-column layout reserves a side label column: 20% of the width, capped at
            // 96.
            float labelW = tall ? Mathf.Min(96f, Mathf.Floor(colW * 0.20f)) : 0f;
            for (int i = 0; i < 6; i++)
            {
                // Slots are taken as the enum values 0 to 5.
                Slot sl = (Slot)i;
                List<Item> poses = Wardrobe.Looks(p, sl);
                int chosen = Wardrobe.Chosen(p, sl);
                int col = i / rows, row = i % rows;
                Rect lane = new Rect(body.x + col * (colW + gapCol), body.y + row * rowH, colW, rowH);
                if (row % 2 == 0 && tall) UxDraw.Fill(UxDraw.Snap(new Rect(lane.x, lane.y + 1, lane.width, lane.height - 2)), UxTokens.Navy900);

                string label = Loot.SlotName(sl, p.cls).ToUpperInvariant();
                string slotKey = sl.ToString().ToUpperInvariant();
                Color capCol = UxInventoryParts.Faded(UxTokens.Muted);
                float y;
                if (tall)
                {
                    UxInvCaption(new Rect(lane.x + 4f, lane.y, labelW - 8f, lane.height), label, slotKey, 1.25f, capCol);
                    y = lane.center.y - 22f;
                }
                else
                {
                    UxInvCaption(new Rect(lane.x, lane.y, lane.width, UxSdSep), label, slotKey, 1.25f, capCol);
                    y = lane.y + UxSdSep;
                }
                float cx = lane.x + labelW;
                Rect naked = new Rect(cx, y, UxTabsButtonH, 44f);
                Rect nFace = UxInvInset(naked, 0f, 2f);
                // A negative chosen index means no collected look is selected, so OWN is lit.
                // Choosing OWN stores -1.
                bool own = chosen < 0;
                UxInventoryParts.NavyPlate(nFace, UxInvState(naked, true), own);
                UxFont.Display(nFace, "OWN", 1.25f, UxInventoryParts.Faded(own ? UxTokens.Ivory : UxTokens.Muted), TextAnchor.MiddleCenter, true, 1f);
                if (UxInvClick(naked)) { Wardrobe.Choose(p, sl, -1); Sfx.Play("ui", 0.5f); }

                cx += UxCdBar;
                int shown = 0;
                for (int x = 0; poses != null && x < poses.Count; x++)
                {
                    Item pose = poses[x];
                    Rect chip = new Rect(cx, y, 44f, 44f);
                    // Looks that would overflow the lane are not drawn at all. Once one does not
                    // fit, none after it is shown.
                    if (chip.xMax > lane.xMax) break;
                    Rect chipB = UxInvInset(chip, 2f, 2f);
                    bool curr = chosen == x;
                    bool usable = pose.CanUse(p.cls);
                    bool open = chip.Contains(mouse);
                    Color pc = pose.Color;
                    pc.a = 1f;

                    UxInventoryParts.SlotFrame(chipB, pc, curr, open && GameInput.UiPointerHeld, false);
                    Color save = GUI.color;
                    // Looks the class cannot use are drawn at 35% alpha and ignore clicks.
                    // `GUI.color` is restored after the icon so the fade does not leak into later
                    // drawing.
                    if (!usable) GUI.color = new Color(1, 1, 1, save.a * 0.35f);
                    Texture2D icon = Icons.Item(pose, pose.anyClass ? p.cls : pose.forClass);
                    if (icon) GUI.DrawTexture(UxInvInset(chipB, 5f, 5f), icon);
                    GUI.color = save;
                    if (usable && UxInvClick(chip))
                    {
                        Wardrobe.Choose(p, sl, x);
                        Sfx.Play("pickup", 0.5f);
                    }
                    cx += 44f;
                    shown++;
                }

                // The hint appears only when there are no looks at all, not when looks exist but
                // none fit.
                if (shown == 0 && (poses == null || poses.Count == 0))
                    UxFont.Text(UnityEngine.Rect.MinMaxRect(cx + 4f, y, lane.xMax - 4f, y + 44f), "Looks you find land here", 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
            }
        }

        // ================== journal surface ==================
        // Sets up the journal's drawing space: a fixed 1100x620 desk frame over a veil
        // with a mouse, or the full safe area on touch. `scale` animates the opening.
        UxJSurf UxJBegin(float alpha, float scale, bool busy, Vector2 entryMouse)
        {
            UxJSurf surf = new UxJSurf { Desk = !TouchControls.Active };
            float unit = UxMetrics.Unit;
            float sw = Screen.width / unit;
            float sh = Screen.height / unit;
            // `ui`, `VW` and `VH` are shared HUD fields overwritten here. Callers that draw the
            // HUD afterwards must restore them, as `UxJrFromTalents` does.
            ui = unit;
            VW = sw;
            VH = sh;
            Block(new Rect(0f, 0f, sw, sh));
            GUI.matrix = Matrix4x4.Scale(new Vector3(unit, unit, 1f));
            GUI.color = new Color(1f, 1f, 1f, alpha);
            if (surf.Desk)
            {
                Color veil = UxTokens.Navy900;
                veil.a = 0.78f;
                UxDraw.Fill(new Rect(0f, 0f, sw, sh), veil);
                Rect area = UxMetrics.Content(unit, 24f);
                // The 1100×620 frame is scaled to fit the content area and never beyond 1.35.
                // Example: a 1400×800 area gives min(1.35, 1.273, 1.29) = 1.273.
                float fit = Mathf.Min(1.35f, area.width / 1100f, area.height / 620f);
                Vector2 origin = new Vector2(UxMetrics.Snap(area.center.x - 1100f * fit / 2f, unit), UxMetrics.Snap(area.center.y - 620f * fit / 2f, unit));
                // At scale 0 the frame sits at its centre point, and at 1 at its origin, so the
                // opening animation grows it from its own centre.
                Vector2 at = (origin + new Vector2(1100f, 620f) * (fit / 2f)) * (1f - scale) + origin * scale;
                float s = fit * scale;
                GUI.matrix = Matrix4x4.Scale(new Vector3(unit, unit, 1f)) * Matrix4x4.TRS(new Vector3(at.x, at.y, 0f), Quaternion.identity, new Vector3(s, s, 1f));
                // From here on the view is the frame's own 1100×620 space, whatever the screen
                // size.
                VW = 1100f;
                VH = 620f;
                surf.Frame = new Rect(0f, 0f, 1100f, 620f);
                UxDraw.Fill(surf.Frame, UxTokens.Navy900);
                UxDraw.Frame(surf.Frame, UxTokens.Steel, UxDraw.Hair);
                UxDraw.Brackets(surf.Frame, 1.25f);
                // Content is inset 16 on each side (16+1068+16 = 1100), with `UxSdSep` at the top.
                surf.Content = new Rect(16f, UxSdSep, 1068f, 594f);
            }
            else
            {
                UxDraw.Fill(new Rect(0f, 0f, sw, sh), UxTokens.Navy900);
                Vector2 mid = new Vector2(sw / 2f, sh / 2f);
                // On touch the whole screen scales about its centre: the translation is mid × (1 −
                // scale), so scale 1 means no offset.
                GUI.matrix = Matrix4x4.Scale(new Vector3(unit, unit, 1f)) * Matrix4x4.TRS(new Vector3(mid.x * (1f - scale), mid.y * (1f - scale), 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
                float margin = sh < 320f ? 4 : 8;
                surf.Content = UxMetrics.Content(unit, margin);
                // The layout counts as compact when less than 300 units of content height remain.
                surf.Compact = surf.Content.height < 300f;
                surf.Frame = UxDraw.Snap(new Rect(surf.Content.x - 6f, surf.Content.y - margin / 2f, surf.Content.width + UxSdSep, surf.Content.height + margin));
                UxDraw.Frame(surf.Frame, UxTokens.Steel, UxDraw.Hair);
                UxDraw.Brackets(surf.Frame, surf.Compact ? 1f : 1.25f);
            }
            // An entry mouse with x at -9999 or below replaces the live event position.
            mouse = entryMouse.x <= -9999f ? entryMouse : Event.current.mousePosition;
            // While busy, the click is dropped and the pointer parked at `UxJFar`, so no control
            // in the journal hovers or fires this frame.
            if (busy)
            {
                clicked = false;
                mouse = UxJFar;
            }
            return surf;
        }

        // A left click inside `hit` this frame; consumes it so only one control acts.
        bool UxJClick(Rect hit)
        {
            // Only a left click counts.
            if (!clicked || clickButton != 0 || !hit.Contains(mouse)) return false;
            // Clearing `clicked` makes every later `UxJClick` in the same frame return false, even
            // for overlapping rects.
            clicked = false;
            if (Event.current.type == EventType.MouseDown) Event.current.Use();
            return true;
        }

        UxDraw.State UxJState(Rect hit, bool enabled)
        {
            if (!enabled) return UxDraw.State.Disabled;
            bool h = hit.Contains(mouse);
            if (h && GameInput.UiPointerHeld) return UxDraw.State.Pressed;
            // Hover is only shown with a mouse. On touch, a finger that is not pressing has no
            // hover.
            if (h && !TouchControls.Active) return UxDraw.State.Hover;
            return UxDraw.State.Normal;
        }

        // Width taken on the right of a title bar: the extra controls plus, on desk,
        // the close button.
        static float UxJRightWidth(float extra, bool desk, bool compact)
            => extra + (desk ? (extra > 0f ? 8 : 0) + (compact ? 38 : 42) : 0);

        // Largest title size (stepping down by 0.25 to 1.25) that stays centred
        // between the back button and the right controls; -1 if none fits.
        static float UxJFitTitle(Rect bar, string title, float px, float rightW, bool back, bool compact)
        {
            float left = back ? bar.x + 2f + (compact ? 38 : 42) : bar.x;
            // `half` is the smaller of the two distances from the bar's centre to each obstacle,
            // less 8, so the title stays centred rather than sliding into the wider side.
            float half = Mathf.Min(bar.center.x - left - 8f, bar.xMax - 2f - rightW - 8f - bar.center.x);
            // From px = 2 this tries 2, 1.75, 1.5 and 1.25. Steps of 0.25 add up exactly in
            // floating point, so 1.25 is always reached.
            for (float size = px; size >= 1.25f; size -= 0.25f)
            {
                // The 44 is extra padding added to the measured title width.
                if (UxFont.DisplayWidth(title, size) + 44f <= half * 2f) return size;
            }
            return -1f;
        }

        // Section heading with an optional pager on the right; returns the page after any click.
        int UxJHeader(Rect head, string text, Color ink, int page, int pages, bool compact)
        {
            float textRight = head.xMax;
            if (pages > 1)
            {
                Rect prev, label, next;
                float pagerW = UxJournalParts.PagerLayout(head.xMax, head.center.y, compact, out prev, out label, out next);
                Rect prevHit = UxMetrics.Hit(prev);
                Rect nextHit = UxMetrics.Hit(next);
                UxJournalParts.Pager(prev, label, next, page, pages, UxJState(prevHit, true), UxJState(nextHit, true));
                // The else-if allows only one page step per frame. Prev is inert on the first page
                // and next on the last.
                if (page > 0 && UxJClick(prevHit))
                {
                    Sfx.Play("ui", 0.4f);
                    page--;
                }
                else if (page < pages - 1 && UxJClick(nextHit))
                {
                    Sfx.Play("ui", 0.4f);
                    page++;
                }
                // With a pager, the heading text stops `UxSdSep` short of it.
                textRight = head.xMax - pagerW - UxSdSep;
            }
            if (!string.IsNullOrEmpty(text))
                UxFont.Text(UnityEngine.Rect.MinMaxRect(head.x + 2f, head.y, textRight, head.yMax), text, 15, ink, TextAnchor.MiddleLeft, true, 13);
            // The caller must store the returned page, because nothing here writes it back.
            return page;
        }

        // The journal takes over when enabled live: always with a mouse, only in
        // landscape on touch.
        static bool UxJrRoute
        {
            get
            {
                // The journal is off in validation mode or when the live "ux.journal" value is 0.5
                // or below.
                if (ArtAssets.ValidationMode || LiveConfig.F("ux.journal", 0f, 0f, 1f) <= 0.5f) return false;
                if (!TouchControls.Active) return true;
                Rect frame = SafeFrame.Frame;
                // On touch only a strictly wider-than-tall safe frame routes to the journal. A
                // square frame does not.
                return frame.width > frame.height;
            }
        }

        int UxJrView
        {
            get
            {
                // With feats closed the view is 4. Otherwise the tab flags pick it in priority
                // combat (3), hunter (2), codex (1), else 0.
                if (!featsOpen) return 4;
                if (combatTab) return 3;
                if (hunterTab) return 2;
                return codexTab ? 1 : 0;
            }
        }

        bool UxJrFromFeats(Player p)
        {
            UxJrSync(p);
            // Always reports handled after syncing the flags.
            return true;
        }

        bool UxJrFromTalents(Player p)
        {
            UxJrSync(p);
            // After the sync, if talents ended up closed the journal is not drawn this frame.
            if (!talentsOpen) return true;
            // The journal sets its own matrix, scale and mouse; hand the HUD's back afterwards.
            Matrix4x4 matrix = GUI.matrix;
            float savedUi = ui;
            float savedVW = VW;
            float savedVH = VH;
            Vector2 savedMouse = mouse;
            Color color = GUI.color;
            // The `finally` puts back the HUD's matrix, colour, scale and mouse even if journal
            // drawing throws, so the rest of the HUD does not draw in journal space.
            try
            {
                UxJrScreen(p, savedMouse);
            }
            finally
            {
                GUI.matrix = matrix;
                ui = savedUi;
                VW = savedVW;
                VH = savedVH;
                mouse = savedMouse;
                GUI.color = color;
            }
            return true;
        }

        // Keeps the talents / feats flags consistent while the journal owns them.
        void UxJrSync(Player p)
        {
            // A gap of more than one frame since `uxJrFrame` discards the remembered flags, so a
            // stale "both were open" is not acted on.
            if (Time.frameCount - uxJrFrame > 1)
            {
                uxJrHadFeats = false;
                uxJrHadTalents = false;
            }
            bool hadBoth = uxJrHadFeats && uxJrHadTalents;
            // Feats open with talents closed: if both were open last frame, feats close and
            // talents stay open, focused on the first pending tier. Otherwise talents are opened
            // alongside feats.
            if (featsOpen && !talentsOpen)
            {
                if (hadBoth)
                {
                    featsOpen = false;
                    talentsOpen = true;
                    talentFocus = FirstPendingTier(p);
                }
                else talentsOpen = true;
            }
            else if (!featsOpen && talentsOpen && hadBoth)
            {
                talentsOpen = false;
            }
            // These values are what the next frame's `hadBoth` check compares against.
            uxJrHadFeats = featsOpen;
            uxJrHadTalents = talentsOpen;
        }
    }
}
