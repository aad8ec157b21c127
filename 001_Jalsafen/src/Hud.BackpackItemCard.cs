/*
 * Draws the inventory side of the HUD from Unity GUI events: a character stat sheet, the backpack
 * and stash panel with its tab strip, page buttons, item count, sell chips and SORT, the item
 * grids, and a detail card for the selected item. Each Draw method runs on every GUI pass and
 * shares Hud state: invStashTab, invBagPage, invSel, hoverItem, the sell-arm fields and clicked.
 * The grids write that state and the card reads it. Clicks are consumed by clearing clicked or
 * calling e.Use(), so only one control acts on a given event. Items move through Inventory calls
 * (ToStash, FromStash, Salvage, Unequip), and a failed move is reported through Log.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        // ============================================================ STAT SHEET

        private void DrawStatSheet(Player p, Rect r)
        {
            ChamferBox(r, IC.card, IC.slate, 1f);
            PixelFont.Draw(r.x + UxPauseSessionTitle, r.y + 16, "CHARACTER", 2f, IC.violetHi, false, true, true);

            // rows, vals and tint are parallel arrays indexed by the same i. They must keep the
            // same length and order (13 entries each), or the loop mislabels a row or throws.
            string[] rows = {
                "Weapon damage", "Damage", "Attack speed", "Crit chance", "Crit damage",
                "Armor", "Life", "Life per sec", "Cooldowns", "Move speed",
                "Fire / Frost / Arcane", "Gold find", "Magic find"
            };
            // Multipliers are shown as the percent above 1, e.g. DmgMul 1.25 gives "+25%". Cdr
            // 0.15 gives "-15%", and CritChance 0.125 gives "12.5%".
            string[] vals = {
                Mathf.RoundToInt(p.WeaponDamage).ToString(), "+" + Mathf.RoundToInt((p.DmgMul - 1f) * 100f) + "%", "+" + Mathf.RoundToInt((p.AtkSpd - 1f) * 100f) + "%",
                (p.CritChance * 100f).ToString("0.#") + "%", "x" + p.CritMul.ToString("0.00"), Mathf.RoundToInt(p.armor).ToString(),
                Mathf.RoundToInt(p.maxHp).ToString(), p.Regen.ToString("0.#"), "-" + Mathf.RoundToInt(p.Cdr * 100f) + "%",
                "+" + Mathf.RoundToInt((p.MoveMul - 1f) * 100f) + "%", Mathf.RoundToInt(p.FirePct * 100f) + " / " + Mathf.RoundToInt(p.FrostPct * 100f) + " / " + Mathf.RoundToInt(p.ArcanePct * 100f) + "%",
                "+" + Mathf.RoundToInt(p.GoldFind) + "%", "+" + Mathf.RoundToInt(p.MagicFind) + "%"
            };
            Color[] tint = {
                Art.Hex("ffd27a"), Art.Hex("ff9a7a"), Art.Hex("ffe08a"), Art.Hex("ffb06a"), Art.Hex("ffb06a"),
                Art.Hex("a8c8ff"), Art.Hex("ff8a9a"), Art.Hex("8affa0"), Art.Hex("c8a8ff"),
                Art.Hex("b6ffb0"), Art.Hex("ff9ad8"), Art.Hex("ffd34a"), Art.Hex("6f9bff")
            };
            // Row height is the room below the header shared evenly by the rows, capped at 34. For
            // example, height 500 gives (500-60)/13 ≈ 33.8, while height 700 gives 49 and is
            // capped to 34.
            float y = r.y + MobileTouch; float h = Mathf.Min(34f, (r.height - 60f) / rows.Length);
            for (int i = 0; i < rows.Length; i++)
            {
                // Even rows get a faint stripe so the long label and value pairs stay easy to
                // follow.
                if (i % 2 == 0)
                    Rect(new Rect(r.x + 10, y, r.width - 20, h - 2), new Color(1f, 1f, 1f, 0.025f));
                // Label and value share one rect and are split by anchor: the label sits left and
                // the value right. Both are centred vertically as 20px text inside the h-tall row.
                Text(new Rect(r.x + 20, y + (h - 20) / 2, r.width - 40, 20), rows[i], 14, IC.label, TextAnchor.UpperLeft, true);
                Text(new Rect(r.x + 20, y + (h - 20) / 2, r.width - 40, 20), vals[i], 15, tint[i], TextAnchor.UpperRight, true);
                y += h;
            }
        }

        // ============================================================ BACKPACK PANEL

        private void DrawBackpack(Player p, Rect s, Event e, bool stashHere)
        {
            // Backpack and stash share one tab strip; the stash tab only shows where the stash is reachable.
            float tx = s.x + 28;
            // Draws one tab (backpack) or two when the stash is reachable.
            for (int ti = 0; ti < (stashHere ? 2 : 1); ti++)
            {
                string tl = ti == 0 ? "BACKPACK" : "STASH";
                // A tab is active when invStashTab matches whether this tab is the stash tab (ti
                // == 1).
                bool tOn = invStashTab == (ti == 1);
                float tw = PixelFont.Width(tl, 2.4f) + UxHdAccount;
                Rect tr = new Rect(tx - 6, s.y + 8, tw + UxSdSep, 40);
                bool tHov = tr.Contains(mouse);
                if (tOn) DiamondOutline(tx + 7, s.y + 28, 7f, IC.violetHi, IC.section);
                else Diamond(tx + 7, s.y + 28, 4f, tHov ? IC.label : IC.slate);
                PixelFont.Draw(tx + 24, s.y + 20, tl, 2.4f, tOn ? Color.white : tHov ? IC.label : IC.dim, false, true, true);
                if (tOn && stashHere) Rect(new Rect(tx + 24, s.y + 42, tw - 24, 2), IC.violet);
                // clicked is cleared so later controls in this pass don't also react to the same
                // click.
                if (tHov && !tOn && clicked && clickButton == 0)
                {
                    clicked = false;
                    invStashTab = ti == 1;
                    Sfx.Play("ui", 0.5f, 0.08f);
                }
                // tx ends past the last tab and later serves as the left limit for the page
                // buttons and SORT.
                tx += tw + UxHdAccount;
            }
            // With no stash tab, a thin rule fills the space the second tab would use.
            if (!stashHere) Rect(new Rect(tx - 14, s.y + 28, 90, 1), IC.slate);

            // Page count is the ceiling of bag count over 30, never below 4 with Vip or 1 without.
            // For example, 45 items without Vip gives (45+29)/30 = 2 pages.
            int pages = Mathf.Max(Entitlements.Vip ? 4 : 1, (p.inv.bag.Count + 30 - 1) / 30);
            // The stash tab, or a bag with one page, always shows page 0.
            if (invStashTab || pages <= 1) invBagPage = 0;
            else
            {
                // Clamped each pass in case the bag shrank since the page was chosen.
                invBagPage = Mathf.Clamp(invBagPage, 0, pages - 1);
                float px = tx - 10;
                for (int pi = 0; pi < pages; pi++)
                {
                    string pl = pi == 0 ? "I" : pi == 1 ? "II" : pi == 2 ? "III" : "IV";
                    Rect pr = new Rect(px, s.y + 14, 40, 32);
                    bool pOn = invBagPage == pi;
                    bool pHov = pr.Contains(mouse);
                    // Locked pages can still be selected. The lock only dims the label here, and
                    // the grid below darkens their empty cells.
                    bool pLock = pi > 0 && !Entitlements.Vip;
                    Rect(pr, pOn ? new Color(IC.violet.r, IC.violet.g, IC.violet.b, 0.35f) : pHov ? new Color(1, 1, 1, 0.06f) : new Color(0, 0, 0, 0.25f));
                    Frame(pr, pOn ? IC.violetHi : IC.slate);
                    PixelFont.Draw(pr.center.x, pr.y + 9, pl, 1.6f, pLock ? IC.dim : pOn ? Color.white : IC.label, true, true, true);
                    if (pHov && clicked && clickButton == 0)
                    {
                        clicked = false;
                        invBagPage = pi;
                        Sfx.Play("ui", 0.4f, 0.08f);
                    }
                    px += 46;
                }
                // tx moves past the page buttons so SORT's fit test respects them.
                tx = px + 16;
            }

            List<Item> list = invStashTab ? p.inv.stash : p.inv.bag;
            // The stash capacity of 40 matches the 40 cells DrawStashGrid lays out.
            int capacity = invStashTab ? 40 : Inventory.BagSize;
            string countTxt = list.Count + " / " + capacity;
            float cw = PixelFont.Width(countTxt, 2f);
            // The count turns to the warning color once the list is at or over capacity.
            PixelFont.Draw(s.xMax - MobileTrackDivider - cw, s.y + 22, countTxt, 2f, list.Count >= capacity ? Art.Hex("ff8a6a") : IC.label, false, true, true);

            // Bag tab only: sell chips beside the count, then SORT.
            float sortHintRight = s.xMax - MobileTrackDivider - cw - UxPauseSessionTitle;
            if (!invStashTab)
            {
                // SellChips returns the width it used. A value of 0 means nothing was drawn and no
                // gap is needed.
                float hintW = SellChips(p, sortHintRight, s.y + 14);
                if (hintW > 0f) sortHintRight -= hintW + 10;
            }
            float sortW = PixelFont.Width("SORT", 1.5f) + 24;
            // SORT appears only with two or more items, and only if it fits right of the tab and
            // page area.
            if (list.Count > 1 && sortHintRight - sortW >= tx - 16)
            {
                sortHintRight -= sortW;
                if (InvChip(new Rect(sortHintRight, s.y + 14, sortW, 32), "SORT", IC.label))
                {
                    // Sorts whichever list is currently shown, bag or stash.
                    SortItems(list);
                    Sfx.Play("ui", 0.5f, 0.08f);
                }
            }

            // The stash has its own 8x5 grid and none of the bag's click handling.
            if (invStashTab)
            {
                DrawStashGrid(p, s, e);
                return;
            }
            // Six columns at a 98px pitch with 90px cells span 5*98+90 = 580, so subtracting 290
            // centres the grid.
            float gridX = Mathf.Round(s.center.x - 290f), gridY = s.y + 62f;
            bool pageLocked = invBagPage > 0 && !Entitlements.Vip;
            for (int i = 0; i < 30; i++)
            {
                // Cells map to bag indexes by page: on page II (invBagPage 1), cell 0 is bag index
                // 30.
                int idx = invBagPage * 30 + i;
                // i = 7 gives column 1, row 1.
                Rect cell = new Rect(gridX + (i % 6) * 98, gridY + (i / 6) * 98, 90, 90);
                Item it = idx < p.inv.bag.Count ? p.inv.bag[idx] : null;
                // On a locked page, empty cells are drawn as dark blanks and take no input. Items
                // already stored there still draw and respond normally.
                if (pageLocked && it == null)
                {
                    Rect(cell, new Color(0, 0, 0, 0.35f));
                    Frame(cell, IC.slate);
                    continue;
                }
                InvSlot(cell, it, null, p, it != null && invSel == it, false);
                if (it == null) continue;
                // The NEW badge stays until the item is first hovered, which adds it to seenItems.
                if (!seenItems.Contains(it))
                {
                    // idx offsets the sine phase so badges bob out of step with each other. Floor
                    // snaps the offset to whole pixels.
                    float bob = Mathf.Floor(Mathf.Sin(Time.unscaledTime * 4 + idx) * 1.2f);
                    PixelFont.Draw(cell.center.x, cell.y + 5 + bob, "NEW", 1.4f, Art.Hex("fff0a0"), true, true, true);
                }
                // Only the hovered cell handles input, so at most one item reacts per event.
                if (!cell.Contains(mouse)) continue;
                hoverItem = it;
                seenItems.Add(it);
                // An item with a pending drop shows hover info but accepts no actions.
                if (CoreSharedLoot.PlayerDropPending(it)) continue;

                // Ctrl+left-click stores the item directly, allowed where the stash is reachable
                // or with Vip.
                if (e.type == EventType.MouseDown && e.button == 0 && (stashHere || Entitlements.Vip) && e.control)
                {
                    if (!p.inv.ToStash(it)) Log("Your stash is full.", Art.Hex("ff8a6a"));
                    e.Use();
                }
                else if (LeftTap(e))
                {
                    // A plain tap closes any touch menu. The item is equipped only when InvPick
                    // returns true.
                    touchMenuItem = null;
                    if (InvPick(it)) EquipWithFeedback(p, it);
                    e.Use();
                }
                else if (LongTap())
                {
                    // A long press opens the touch menu anchored to this cell and clears any armed
                    // sell.
                    touchMenuItem = it;
                    touchMenuAt = cell;
                    sellArmed = null;
                }
                else if (e.type == EventType.MouseDown && e.button == 1)
                {
                    // Right-click goes through SellByHand with a 1.5 s window tracked in sellArmed
                    // and sellArmedAt. The hint below asks for a second right-click to sell.
                    SellByHand(p, it, ref sellArmed, ref sellArmedAt, 1.5f);
                    e.Use();
                }
                // The red armed highlight and hint show only within 1.5 s of arming this same
                // item.
                if (sellArmed == it && Time.unscaledTime - sellArmedAt <= 1.5f)
                {
                    Rect(cell, new Color(1f, 0.3f, 0.2f, 0.25f));
                    Frame(cell, Art.Hex("ff6a4a"), 2);
                    Text(new Rect(cell.x - 60, cell.yMax + 1, cell.width + UxSdTextMin, 16), "Right-click again to sell", UxPauseN, Art.Hex("ff8a6a"), TextAnchor.MiddleCenter, true);
                }
            }
        }

        /// <summary>The stash grid: 40 slots in 8x5, no lock art.</summary>
        private void DrawStashGrid(Player p, Rect s, Event e)
        {
            // Eight columns at a 74px pitch with 68px cells span 7*74+68 = 586, so subtracting 293
            // centres the grid.
            float gx = Mathf.Round(s.center.x - 293f), gy = s.y + 62f;
            for (int i = 0; i < 40; i++)
            {
                Rect cell = new Rect(gx + (i % 8) * 74, gy + (i / 8) * 74, 68, 68);
                Item it = i < p.inv.stash.Count ? p.inv.stash[i] : null;
                InvSlot(cell, it, null, p, it != null && invSel == it, false);
                // Empty or unhovered cells only draw. Only the hovered stash item handles a tap.
                if (it == null || !cell.Contains(mouse)) continue;
                hoverItem = it;
                if (LeftTap(e))
                {
                    // A tap takes the item back to the bag when InvPick returns true.
                    if (InvPick(it)) TakeFromStash(p, it);
                    e.Use();
                }
            }
            // The hint sits just under the fifth row, and its wording follows whether touch
            // controls are active.
            Text(new Rect(s.x + 24, gy + 5 * 74 + 2, s.width - MobileTouch, 20),
                TouchControls.Active ? "Safe from death  ·  long-press a backpack item > STASH to store it" : "Safe from death  ·  Ctrl+Click a backpack item to store it",
                12, IC.dim, TextAnchor.MiddleCenter, true);
        }

        private void TakeFromStash(Player p, Item it)
        {
            // FromStash returning false is reported as a full bag. The UI sound plays only on
            // success.
            if (!p.inv.FromStash(it))
            {
                Log("Your bag is full.", Art.Hex("ff8a6a"));
                return;
            }
            Sfx.Play("ui", 0.5f, 0.08f);
        }

        /// <summary>Sell: salvage the item for gold.</summary>
        private void SellItem(Player p, Item it)
        {
            // The value is read first, then the item is salvaged, and the log reports that read
            // value.
            int value = p.inv.SalvageValue(it);
            p.inv.Salvage(it);
            Log("Sold: " + it.name + " (+" + value + " gold)", Art.Hex("ffd34a"));
            // Clears the selection so the card stops showing an item that was just sold.
            if (invSel == it) invSel = null;
        }

        private void DrawItemCard(Player p, Rect c, bool stashHere)
        {
            // The card always describes invSel, which the grids and touch menu set.
            Item it = invSel;
            // Gear is a framed diamond-cut card with a name-color rule down its left edge.
            ChamferBox(c, IC.card, IC.slate, 2f);

            // With nothing selected, only the idle art and hint draw.
            if (it == null)
            {
                // Idle card: three diamonds and a hint.
                for (int i = 0; i < 3; i++) DiamondOutline(c.center.x - 24 + i * VipGlyphSize07, c.center.y - UxPauseSessionTitle, 6f, IC.slate, IC.card);
                Text(new Rect(c.x, c.center.y, c.width, 22), TouchControls.Active ? "Tap an item to see it here" : "Click an item to see it here", 14, IC.dim, TextAnchor.MiddleCenter, true);
                return;
            }
            // Alpha is forced to 1 so the name and edge rule draw opaque whatever the item color
            // carries.
            Color col = it.Color; col.a = 1;
            Rect(new Rect(c.x + 2, c.y + 10, 4, c.height - 20), col);

            // Any selected item found in neither the bag nor the stash is treated as worn.
            bool inBag = p.inv.bag.Contains(it), inStash = p.inv.stash.Contains(it), worn = !inBag && !inStash;

            // The card's own icon.
            Rect icon = new Rect(c.x + UxPauseSessionTitle, c.y + UxPauseSessionTitle, 124, 124);
            InvSlot(icon, it, null, p, false, false);
            if (icon.Contains(mouse)) hoverItem = it;
            // Mobile: a Details button on the icon opens the tooltip.
            if (TouchControls.Active)
            {
                // The touch font size scales with pixel ratio over the ui scale and is clamped to
                // 13 to 28. Max(0.1, ui) keeps a zero scale from dividing by zero.
                int tfs = Mathf.Clamp(Mathf.RoundToInt(UxSdSep * PauseDisplayMetrics.PixelRatio / Mathf.Max(0.1f, ui)), 13, 28);
                float btnH = Mathf.Min(42, tfs + 10);
                Rect detBtn = new Rect(icon.x + 4, icon.yMax - btnH - 4, icon.width - 8, btnH);
                Rect(detBtn, IC.card);
                Text(detBtn, "Details", tfs, IC.violetHi, TextAnchor.MiddleCenter, false);
                // Tapping the icon opens the tooltip view, since touch has no hover.
                if (icon.Contains(mouse) && LeftTap(Event.current)) OpenInventoryTooltip01(it, p, icon);
            }

            // The text column runs from 160px in to the action column. textR is both its right
            // limit and the left edge of the buttons.
            float textX = c.x + 160;
            float textR = c.xMax - 160 - 46;
            float textW = textR - textX - 14;
            string gname = it.name.ToUpperInvariant();
            // Picks the larger pixel-font scale that fits the name. If neither fits, it falls back
            // to ellipsized size-17 text.
            float createdScale = PixelFont.Width(gname, 2.3f) <= textW ? 2.3f
                : PixelFont.Width(gname, 1.8f) <= textW ? 1.8f : 0f;
            if (createdScale > 0f) PixelFont.Draw(textX, c.y + 20, gname, createdScale, col, false, true, true);
            else Text(new Rect(textX, c.y + 16, textW, 24), Ellipsize(it.name, 17, textW), 17, col, TextAnchor.UpperLeft, true);

            // An any-class item is named with the player's own class.
            string slotName = Loot.SlotName(it.slot, it.anyClass ? p.cls : it.forClass);
            Item cur = p.inv.Equipped(it.slot);
            // When the selected item is the one worn, there is nothing to compare against.
            if (cur == it) cur = null;

            // Right side: power vs the equipped piece.
            string pct = null;
            Color pctCol = IC.good;
            // The label is chosen in order: wrong class, then empty slot, then a power percent.
            // Worn items get no label.
            if (!it.CanUse(p.cls)) { pct = "WRONG CLASS"; pctCol = IC.bad; }
            else if (!worn)
            {
                if (cur == null) pct = "EMPTY SLOT";
                else
                {
                    float d = it.Score() - cur.Score();
                    // The percent is relative to the worn score: worn 200 and this 250 gives d =
                    // 50 and "+25% POWER". A worn score of 0 or less shows 100.
                    int pctVal = Mathf.RoundToInt(cur.Score() > 0 ? d / cur.Score() * 100f : 100f);
                    pct = (pctVal >= 0 ? "+" : "") + pctVal + "% POWER";
                    pctCol = pctVal >= 0 ? IC.good : IC.bad;
                }
            }
            // pw reserves the label's width so the level line below is ellipsized short of it.
            float pw = pct != null ? PixelFont.Width(pct, 1.5f) + UxSdSep : 0;
            if (pct != null) PixelFont.Draw(textX + textW - pw + UxSdSep, c.y + MobileTouch, pct, 1.5f, pctCol, false, true, true);

            string line = Loc.T("Lv. ") + it.ilvl + "  ·  " + Loc.T(Loot.IsRelic(it) ? "Relic" : it.rarity.ToString()) + " " + Loc.T(slotName);
            Text(new Rect(textX, c.y + 44, textW - pw, 20), Loc.Raw(Ellipsize(line, 13, textW - pw)), 13, IC.label, TextAnchor.UpperLeft, true);
            Rect(new Rect(textX, c.y + 68, textW, 1), IC.slate);

            // The numbers, each against what's worn.
            var rows = new List<StatRoll>(it.stats);
            // Implicit stats come first, then the rest by value times Loot.Weight, highest first.
            rows.Sort((a, b)=>
            {
                if (a.implicitStat != b.implicitStat) return a.implicitStat ? -1 : 1;
                return (b.value * Loot.Weight(b.stat)).CompareTo(a.value * Loot.Weight(a.stat));
            });
            // An item with a power gets one fewer stat row, because the power line uses that row.
            int capRows = it.power == Power.None ? 3 : 2;
            float sy = c.y + 80f;
            for (int i = 0; i < Mathf.Min(capRows, rows.Count); i++)
            {
                StatRoll roll = rows[i];
                StatGlyph(roll.stat, textX, sy + 1);
                PixelFont.Draw(textX + MobileTrackDivider, sy + 3, StatShort(roll.stat), 1.6f, IC.label, false, true, true);
                PixelFont.Draw(textX + 154, sy + 2, StatValue(roll.stat, roll.value), 1.9f, Color.white, false, true, true);
                bool earlierSame = false;
                // A stat repeated in rows shows its worn-vs-new delta only once, on its first row,
                // since Get compares the stat as a whole.
                for (int j = 0; j < i; j++) if (rows[j].stat == roll.stat) { earlierSame = true; break; }
                if (cur != null && !worn && it.CanUse(p.cls) && !earlierSame)
                {
                    float d = it.Get(roll.stat) - cur.Get(roll.stat);
                    string dt = StatValue(roll.stat, d, true);
                    // Deltas within ±0.04 are dimmed as no real change.
                    PixelFont.Draw(textX + 238f, sy + 2, dt, 1.9f, d > 0.04f ? IC.good : d < -0.04f ? IC.bad : IC.dim, false, true, true);
                }
                sy += 24;
            }
            if (it.power != Power.None)
            {
                Loot.PowerDef def = Loot.Def(it.power);
                Diamond(textX + 8, sy + 9, 5f, def.color);
                Text(new Rect(textX + MobileTrackDivider, sy - 1, textW - MobileTrackDivider, 20), Ellipsize(def.name, 14, textW - MobileTrackDivider), 14, it.rarity == Rarity.Mythic ? Art.Hex("ff6a9a") : Art.Hex("ff9a2e"), TextAnchor.UpperLeft, true);
                sy += 24;
            }
            // The lesser stats an item rolled past the cap: counted as a number,
            // so the card's footprint doesn't move.
            int extra = rows.Count - Mathf.Min(capRows, rows.Count);
            if (extra > 0)
                PixelFont.Draw(textX + textW - PixelFont.Width("+" + extra + " MORE", 1.4f), c.yMax - 13, "+" + extra + " MORE", 1.4f, IC.dim, false, true, true);

            Rect actions = new Rect(textR, c.y + UxPauseSessionTitle, 188, 66);
            if (worn)
            {
                // Returns after unequipping so the rest of the card isn't drawn for an item that
                // just moved.
                if (BigAction(actions, "UNEQUIP", IC.slate, IC.slateHi)) { p.inv.Unequip(it.slot); return; }
                // Relics: choose which relic's active skill is used.
                if (Loot.IsRelic(it))
                {
                    // The chip reads SKILL SELECTED when this relic's power is the one
                    // Relics.Active reports.
                    bool sel = Relics.Active(p) == it.power;
                    Rect br = new Rect(textR, c.y + 96, 188, 44);
                    if (InvChip(br, sel ? "SKILL SELECTED" : "SELECT SKILL", sel ? IC.good : IC.violetHi)) OpenRelicPanel28(p, it);
                    if (br.Contains(mouse)) InvTip(new Vector2(br.x, br.y - 6), "Select this relic's active skill. The shared cooldown is kept.");
                }
            }
            else if (inStash)
            {
                if (BigAction(actions, "TAKE", IC.violetDark, IC.violet, true)) TakeFromStash(p, it);
            }
            else
            {
                // While a drop is pending, EQUIP is disabled and the remaining actions are hidden.
                bool dropping = CoreSharedLoot.ShowsPlayerDrop(it);
                bool pending = CoreSharedLoot.PlayerDropPending(it);
                // When a drop is offered, EQUIP shrinks to 89px so DROP fits 99px further right.
                if (dropping) actions.width = 89;
                // EQUIP is enabled only for a usable item with no drop pending.
                if (BigAction(actions, "EQUIP", IC.violetDark, IC.violet, it.CanUse(p.cls) && !pending))
                {
                    EquipWithFeedback(p, it);
                }
                if (dropping && BigAction(new Rect(textR + 99, c.y + UxPauseSessionTitle, 89, 66), pending ? "DROPPING" : "DROP", IC.slate, Art.Hex("b83e48"), CoreSharedLoot.CanRequest))
                {
                    // A successful drop request clears the sell arm and touch menu. The card
                    // returns after any DROP click.
                    if (CoreSharedLoot.TryDropItem(it)) { invSellArm = null; touchMenuItem = null; }
                    return;
                }
                if (pending) return;

                // The sell chip stays armed as CONFIRM for 3 s after the first click on this item.
                bool armed = invSellArm == it && Time.unscaledTime - invSellArmAt < 3f;
                // The sell chip takes the full 188px width unless the STASH chip shares the row.
                float cw = stashHere ? 89 : (188);
                if (InvChip(new Rect(textR, c.y + 96, cw, 44), armed ? "CONFIRM" : "SELL " + p.inv.SalvageValue(it), armed ? Art.Hex("ff8a6a") : Art.Hex("ffd34a")))
                {
                    SellByHand(p, it, ref invSellArm, ref invSellArmAt, 3f);
                }

                // STASH appears only where the stash is reachable. A full stash is logged.
                if (stashHere && InvChip(new Rect(textR + 99, c.y + 96, 89, 44), "STASH", IC.label))
                    if (!p.inv.ToStash(it)) Log("Your stash is full.", Art.Hex("ff8a6a"));
            }
        }

        /// <summary>Short stat label.</summary>
        private static string StatShort(Stat s)
        {
            // A stat with no label here returns an empty string.
            switch (s)
            {
                case Stat.WeaponDamage: return "DAMAGE";
                case Stat.DamagePct: return "DAMAGE %";
                case Stat.AttackSpeed: return "ATK SPEED";
                case Stat.CritChance: return "CRIT";
                case Stat.CritDamage: return "CRIT DMG";
                case Stat.MaxHp: return "LIFE";
                case Stat.Armor: return "ARMOR";
                case Stat.MoveSpeed: return "SPEED";
                case Stat.Cdr: return "COOLDOWN";
                case Stat.LifeOnHit: return "LIFE/HIT";
                case Stat.EnergyGain: return "ENERGY";
                case Stat.HpRegen: return "REGEN";
                case Stat.FireDamage: return "FIRE";
                case Stat.FrostDamage: return "FROST";
                case Stat.ArcaneDamage: return "ARCANE";
                case Stat.GoldFind: return "GOLD FIND";
                case Stat.MagicFind: return "MAGIC FIND";
                default: return "";
            }
        }

        /// <summary>"+N%" for percentage stats; a bare number for weapon damage, life, armor,
        /// life per hit and regen.</summary>
        private static string StatValue(Stat s, float v, bool signed = false)
        {
            // Flat stats (weapon damage, life, armor, life per hit, regen) print without %. All
            // other stats are percentages.
            bool pct = s != Stat.WeaponDamage && s != Stat.MaxHp && s != Stat.Armor && s != Stat.LifeOnHit && s != Stat.HpRegen;
            // Crit chance and regen keep one decimal. Other stats round to a whole number, always
            // from the absolute value.
            string num = s == Stat.CritChance || s == Stat.HpRegen ? Mathf.Abs(v).ToString("0.#") : Mathf.RoundToInt(Mathf.Abs(v)).ToString();
            // The sign is "-" only below -0.04, else "+" when signed or a percent. So Armor -12
            // signed gives "-12", Armor 12 unsigned gives "12", and CritChance 5.4 gives "+5.4%".
            return (v < -0.04f ? "-" : signed || pct ? "+" : "") + num + (pct ? "%" : "");
        }

        /// <summary>Hand-laid 8×8 glyphs per stat (# = fill).</summary>
        private void StatGlyph(Stat s, float x, float y)
        {
            string[] art; Color c;
            switch (s)
            {
                // Related stats share one glyph and color.
                case Stat.WeaponDamage: case Stat.DamagePct: art = glyphSword; c = Art.Hex("ffd27a"); break;
                case Stat.Armor: art = glyphShield; c = Art.Hex("a8c8ff"); break;
                case Stat.CritChance: case Stat.CritDamage: art = glyphCrit; c = Art.Hex("ffb06a"); break;
                case Stat.MaxHp: case Stat.LifeOnHit: case Stat.HpRegen: art = glyphHeart; c = Art.Hex("ff8a9a"); break;
                case Stat.AttackSpeed: case Stat.MoveSpeed: case Stat.Cdr: case Stat.EnergyGain: art = glyphBolt; c = Art.Hex("b6ffb0"); break;
                case Stat.GoldFind: art = glyphCoin; c = Art.Hex("ffd34a"); break;
                // Stats without their own case, such as the elemental damages and MagicFind, get
                // the star, tinted per element or blue otherwise.
                default: art = glyphStar; c = s == Stat.ArcaneDamage ? Art.Hex("c8a0ff") : s == Stat.FrostDamage ? Art.Hex("8ad8ff") : s == Stat.FireDamage ? Art.Hex("ff8a4a") : Art.Hex("6f9bff"); break;
            }
            // Each '#' paints a 2x2 block, so a glyph is 16x16. Each art string must hold at least
            // 8 rows of 8 characters.
            for (int r = 0; r < 8; r++)
                for (int q = 0; q < 8; q++) if (art[r][q] == '#') Rect(new Rect(x + q * 2, y + r * 2, 2, 2), c);
        }
    }
}
