/*
 * Draws Orrin's desk and the depths portal panel in immediate-mode GUI. DrawCurio opens when the
 * player stands near the curio and picks the gamble or reforge tab. The gamble tab buys a sealed
 * item for a chosen slot. The reforge tab rerolls the affix values of an equipped item, and VIP
 * players can repeat the reroll automatically. That loop lives in fields shared between
 * DrawReforgeTab, AutoReforgeBar and StopAutoReforge, and advances only while the reforge tab is
 * drawn. The depths panel offers teleports at the dungeon gate, entry and boss room, and it has
 * its own closed flag.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        bool DrawCurio(Player p)
        {
            if (wkVisible) return false;        // last frame's World Keys window - one panel owns the screen
            var cu = Curio.I;
            if (!cu) return false;
            // The desk hides beyond 3 units but only forgets a manual close beyond 4. At 3.5 units
            // it is hidden, yet curioClosed survives, so stepping back in keeps it shut. Being
            // dead or traveling close by also keeps the flag.
            if (p.dead || (p.Pos - cu.transform.position).magnitude > 3f || Game.Traveling)
            {
                if ((p.Pos - cu.transform.position).magnitude > 4f) curioClosed = false;
                return false;
            }
            if (curioClosed) return false;
            Tip("curio", "Orrin's curios", "Spend gold here: GAMBLE for an item of the slot you pick, or REFORGE the rolls of what you wear.", "ffd27a");

            // a routed merchant hands off to its named conversation mark instead of the desk
            if (UxOrrinRouted) return UxOrrinMark();

            // Reforging always costs twice the gamble price: a gamble cost of 50 makes a reforge
            // cost 100.
            int cost = Curio.Cost(p.level);
            int rcost = cost * 2;
            Color gold = Art.Hex("ffd27a");
            bool phone = VW < 850f;
            // Width is the desk width clamped to the viewport minus a 32 px margin. Height is 780
            // on narrow screens (under 850 wide) or 550 otherwise, capped by the viewport height
            // minus MobileTouch.
            float w = Mathf.Min(UxDcDeskW, VW - 32f), h = Mathf.Min(phone ? 780 : 550, VH - MobileTouch);
            // Centered horizontally. The bottom sits 156 px (phone) or 220 px above the screen
            // bottom, but the top never goes above y = 24.
            var win = new Rect((VW - w) * 0.5f, Mathf.Max(24f, VH - h - (phone ? 156 : 220)), w, h);
            Block(win);
            DrawNpcConversationFrame(win, Art.Hex("111d2c"));
            // desk header: brass band + title
            var banner = new Rect(win.x + 6, win.y + 6, win.width - 12, 58);
            Rect(banner, new Color(0.11f, 0.08f, 0.04f, 1f));
            // Six stacked translucent bands shrink from 220 to 50 px wide (220 - 5*34), so the
            // alpha builds up toward the left edge and forms a glow gradient.
            for (int i = 0; i < 6; i++)
                Rect(new Rect(banner.x, banner.y, 220 - i * 34, banner.height), new Color(gold.r, gold.g, gold.b, 0.035f));
            Rect(new Rect(banner.x, banner.yMax - 2, banner.width, 2), new Color(gold.r, gold.g, gold.b, 0.5f));
            Text(new Rect(win.x + 24, win.y + UxPauseSessionTitle, win.width - 108, MobileTrackDivider), "ORRIN'S CURIOS", StationFont("ORRIN'S CURIOS", 25, win.width - 108), gold);
            Text(new Rect(win.x + 24, win.y + MobileTouch, win.width - 108, 20), "Curios and equipment reforging", phone ? 13 : 15, Art.Hex("b8a888"));
            if (DrawNpcConversationClose(new Rect(win.xMax - 74, win.y + UxSdSep, 62, 66)))
            {
                curioClosed = true;
                return true;
            }

            string money = p.inv.gold.ToString();
            PixelFont.Width(money, 2.4f);
            DrawCoin(win.x + MobileTrackDivider, win.y + 80, 1.5f);
            PixelFont.Draw(win.x + 50, win.y + 82, money, 2f, Art.Hex("ffd34a"));
            // tabs
            string[] tabs = { "GAMBLE", "REFORGE" };
            for (int t = 0; t < 2; t++)
            {
                // Each tab is half of the width minus 60, which covers the 24 px side margins and
                // the 12 px gap: 24 + tw + 12 + tw + 24 equals the window width.
                float tw = (win.width - 60) * 0.5f;
                var tr = new Rect(win.x + 24 + t * (tw + 12), win.y + 112, tw, 64);
                bool on = curioTab == t, hv = tr.Contains(mouse);
                Rect(tr, on ? new Color(0.22f, 0.15f, 0.06f, 1f) : (hv ? new Color(0.12f, 0.1f, 0.08f, 1f) : new Color(0.06f, 0.05f, 0.06f, 1f)));
                Frame(tr, on ? gold : new Color(1, 1, 1, 0.15f), on ? 2 : 1);
                if (on) Rect(new Rect(tr.x, tr.yMax - 3, tr.width, 3), gold);
                Text(tr, tabs[t], 18, on ? gold : Art.Hex("c7b9a3"), TextAnchor.MiddleCenter, true);
                // Only a left click switches tabs. Clearing clicked consumes it, so no later
                // control in the same pass reacts to it.
                if (hv && clicked && clickButton == 0) { clicked = false; curioTab = t; Sfx.Play("ui", 0.5f, 0.08f); }
            }

            // Body height leaves 192 px for the header and tabs on top and 84 px below for the
            // back button, which sits 72 px above the bottom.
            var body = new Rect(win.x + 24, win.y + 192, win.width - 48, win.height - 276);
            if (curioTab == 0) DrawGambleTab(p, cu, body, cost, gold);
            else DrawReforgeTab(p, body, rcost, gold);
            // back hands over to the merchant's conversation
            if (Button(new Rect(win.x + 24, win.yMax - 72, win.width - 48, UxCdBar), "BACK TO CONVERSATION", 16, true)) ReturnToNpcConversation();
            // Reports whether the pointer is over the window; a close click returns true on its
            // own.
            return win.Contains(mouse);
        }

        /// <summary>
        /// Pixel-art coin on a 10x10 grid scaled by s. Two crossed dark rectangles make a
        /// clipped-corner outline, the gold fill is inset by one unit, and a darker center stroke
        /// and a white highlight sit on top.
        /// </summary>
        void DrawCoin(float x, float y, float s)
        {
            var dark = Art.Hex("8a5a10"); var gold = Art.Hex("ffd34a"); var shine = Color.white;
            Rect(new Rect(x + 2 * s, y, 6 * s, 10 * s), dark); Rect(new Rect(x, y + 2 * s, 10 * s, 6 * s), dark);
            Rect(new Rect(x + 2 * s, y + 1 * s, 6 * s, 8 * s), gold); Rect(new Rect(x + 1 * s, y + 2 * s, 8 * s, 6 * s), gold);
            Rect(new Rect(x + 4 * s, y + 3 * s, 2 * s, 4 * s), Art.Hex("c88a1a"));
            Rect(new Rect(x + 2 * s, y + 2 * s, 2 * s, 2 * s), shine);
        }

        // price chip riding the card's bottom-right corner: gold coin plus amount, tinted when unaffordable
        void PriceChip(Rect card, int price, bool afford)
        {
            string s = price.ToString();
            // The chip is as wide as the price text plus UxHdAccount padding. It is placed 8 px in
            // from the card's right edge and 24 px up from its bottom.
            float tw = PixelFont.Width(s, 1.6f) + UxHdAccount;
            var chip = new Rect(card.xMax - tw - 8, card.yMax - 24, tw, UxPauseSessionTitle);
            Rect(chip, new Color(0, 0, 0, 0.55f));
            Frame(chip, afford ? new Color(1f, 0.83f, 0.3f, 0.6f) : new Color(1f, 0.4f, 0.3f, 0.6f), 1);
            DrawCoin(chip.x + 5, chip.y + 4, 1f);
            PixelFont.Draw(chip.x + 20, chip.y + 5, s, 1.6f, afford ? Art.Hex("ffd34a") : Art.Hex("ff8a6a"));
        }

        void DrawGambleTab(Player p, Curio cu, Rect body, int cost, Color gold)
        {
            bool afford = p.inv.gold >= cost;
            // two columns when narrow, four when wide
            int cols = body.width < 620 ? 2 : 4, rows = 8 / cols;
            float cw = (body.width - (cols - 1) * 12) / cols;
            // Card height is capped at 92 and keeps 76 px under the grid for the odds bar and its
            // labels.
            float ch = Mathf.Min(92f, (body.height - 76f) / rows - 12f);
            for (int i = 0; i < 8; i++)
            {
                // Slot i goes to column i % cols and row i / cols; the same index picks the icon
                // and the Slot value.
                var r = new Rect(body.x + (i % cols) * (cw + 12), body.y + (i / cols) * (ch + 12), cw, ch);
                // Hover requires gold, so unaffordable cards never lift, highlight or accept a
                // click.
                bool hv = r.Contains(mouse) && afford;
                if (hv) r.y -= 3;
                Rect(new Rect(r.x + 3, r.y + 4, r.width, r.height), new Color(0, 0, 0, 0.35f));              // drop shadow
                Rect(r, hv ? new Color(0.2f, 0.14f, 0.06f, 1f) : new Color(0.07f, 0.06f, 0.07f, 1f));
                if (hv)
                    for (int l = 0; l < 4; l++)
                        Rect(new Rect(r.x + 2, r.yMax - 2 - (l + 1) * 10, r.width - 4, (l + 1) * 10),
                            new Color(gold.r, gold.g, gold.b, 0.035f));
                Frame(r, afford ? (hv ? gold : new Color(1f, 0.82f, 0.48f, 0.35f)) : new Color(1, 1, 1, 0.1f), hv ? 2 : 1);
                var ic = GUI.color;
                GUI.color = afford ? Color.white : new Color(1, 1, 1, 0.3f);
                GUI.DrawTexture(new Rect(r.x + 12, r.y + 12, 44, 44), slotIcons[i]);
                GUI.color = ic;
                Text(new Rect(r.x + 64, r.y + 14, r.width - 70, 20), Loot.SlotName((Slot)i, p.cls), 15, afford ? Art.Hex("f0e6d4") : Art.Hex("6a6050"));
                Text(new Rect(r.x + 64, r.y + 34, r.width - 70, UxPauseSessionTitle), "sealed curio", UxPauseN, Art.Hex("8a8070"));
                PriceChip(r, cost, afford);
                if (hv && clicked && clickButton == 0)
                {
                    clicked = false;
                    // The purchase is logged only when Gamble reports success. The logged price is
                    // the level-based cost passed in from DrawCurio.
                    if (cu.Gamble(p, (Slot)i)) Log("Bought a sealed curio (" + Loot.SlotName((Slot)i, p.cls) + ") for " + cost + " gold.", gold);
                }
            }
            float ry = body.y + rows * (ch + 12) + 8;
            // gamble: honest odds + the next-level promise
            var obar = new Rect(body.x, ry, body.width, 14);
            // These proportions and labels are fixed in this method. They sum to 1, so the three
            // segments fill the bar exactly.
            float[] probs = { 0.6f, 0.38f, 0.02f };
            Color[] col = { Loot.RarityColor(Rarity.Magic), Loot.RarityColor(Rarity.Rare), Loot.RarityColor(Rarity.Legendary) };
            string[] lab = { "MAGIC 60%", "RARE 38%", "LEGENDARY 2%" };
            float x0 = obar.x;
            Rect(new Rect(obar.x - 2, obar.y - 2, obar.width + 4, obar.height + 4), Color.black);
            for (int i = 0; i < 3; i++)
            {
                float wdt = obar.width * probs[i];
                Rect(new Rect(x0, obar.y, wdt, obar.height), col[i]);
                Rect(new Rect(x0, obar.y, wdt, 3), Color.Lerp(col[i], Color.white, 0.4f));
                x0 += wdt;
            }
            for (int i = 0; i < 3; i++)
            {
                // Labels take equal thirds of the bar, whatever the segment widths, so each label
                // does not sit over its own segment.
                var lr = new Rect(obar.x + i * obar.width / 3, obar.yMax + 6, obar.width / 3, 20);
                Text(lr, lab[i], StationFont(lab[i], 12, lr.width - 4f), col[i], TextAnchor.MiddleCenter);
            }
            // The shortfall is cost minus current gold: a cost of 120 with 45 gold reads "You need
            // 75 more gold".
            Text(new Rect(obar.x, obar.yMax + UxHdAccount, obar.width, 24), afford ? "An item of your level opens at your feet" : "You need " + (cost - p.inv.gold) + " more gold", 12, afford ? Art.Hex("a09880") : Art.Hex("ff8a6a"));
        }

        void DrawReforgeTab(Player p, Rect body, int rcost, Color gold)
        {
            bool afford = p.inv.gold >= rcost;
            Color corp = Art.Hex("c8a8ff");
            // Uses the same 2-or-4 column grid as the gamble tab, so each equipped slot sits where
            // its gamble card would.
            int rcols = body.width < 620 ? 2 : 4, rrows = 8 / rcols;
            float rw = (body.width - (rcols - 1) * 12) / rcols;
            float rh = Mathf.Min(92f, (body.height - 76f) / rrows - 12f);
            Item hoverItem = null; Rect hoverRect = default;
            for (int i = 0; i < 8; i++)
            {
                var it = p.inv.Equipped((Slot)i);
                var r = new Rect(body.x + (i % rcols) * (rw + 12), body.y + (i / rcols) * (rh + 12), rw, rh);
                // avg roll quality 0..1, -1 for an empty slot
                float q = it != null ? Loot.AvgRollQuality(it) : -1f;
                // A card accepts clicks only with an item equipped, enough gold and a non-negative
                // quality. An item whose quality comes back negative shows "nothing to reroll"
                // instead of a bar and price.
                bool actable = it != null && afford && q >= 0;
                bool hv = r.Contains(mouse);
                if (hv && actable) r.y -= 3;
                Rect(new Rect(r.x + 3, r.y + 4, r.width, r.height), new Color(0, 0, 0, 0.35f));              // drop shadow
                Rect(r, hv && actable ? new Color(0.13f, 0.09f, 0.2f, 1f) : new Color(0.07f, 0.06f, 0.08f, 1f));
                // Multiplying a Unity Color by a float scales alpha too, so the 0.7 and 0.35
                // frames are both darker and more transparent.
                Frame(r, it != null ? it.Color * (actable ? (hv ? 1f : 0.7f) : 0.35f) : new Color(1, 1, 1, 0.06f), hv && actable ? 2 : 1);
                if (it == null)
                {
                    Text(new Rect(r.x, r.y, r.width, r.height), "empty", 12, Art.Hex("4a4458"), TextAnchor.MiddleCenter);
                    continue;
                }
                var ic = GUI.color;
                GUI.color = actable ? Color.white : new Color(1, 1, 1, 0.4f);
                GUI.DrawTexture(new Rect(r.x + 10, r.y + 10, 40, 40), Icons.Item(it, it.anyClass ? p.cls : it.forClass));
                GUI.color = ic;
                Text(new Rect(r.x + 56, r.y + 10, r.width - 62, 20), it.name, 13, it.Color);
                if (q >= 0)
                {
                    var qb = new Rect(r.x + 56, r.y + 36, r.width - 66, 6);
                    Rect(qb, new Color(0, 0, 0, 0.6f));
                    // The fill width is proportional to quality; 0.9 and above switches the fill
                    // and the percentage to gold.
                    Rect(new Rect(qb.x, qb.y, qb.width * q, qb.height), q >= 0.9f ? gold : corp);
                    PixelFont.Draw(qb.x, qb.yMax + 4, Mathf.RoundToInt(q * 100) + "%", 1.6f, q >= 0.9f ? gold : Art.Hex("b8b0d0"));
                    PriceChip(r, rcost, afford);
                }
                else Text(new Rect(r.x + 56, r.y + 34, r.width - 62, UxPauseSessionTitle), "nothing to reroll", UxPauseN, Art.Hex("6a6280"));
                // The hovered card is only remembered here; its tooltip is drawn after the grid so
                // it paints over every card.
                if (hv) { hoverItem = it; hoverRect = r; }
                // A green frame marks the item the auto-reforge loop is working on.
                if (autoItem == it) Frame(r, Art.Hex("6aff8a"), 2);
                // VIP reforge automation: one click keeps rerolling until the target, or the budget/gold runs out
                if (hv && actable && clicked && clickButton == 0 && autoReforge && Entitlements.Vip)
                {
                    clicked = false;
                    // With automation on, a click toggles the loop instead of rerolling: the
                    // active item stops it, an item already at the target just logs, and any other
                    // item starts a fresh run. autoNext = 0 lets the first tick run on the next
                    // repaint.
                    if (autoItem == it) StopAutoReforge(p);
                    else if (q >= autoTarget) Log(it.name + " is already at " + Mathf.RoundToInt(q * 100) + "%.", Art.Hex("a09880"));
                    else { autoItem = it; autoSpent = 0; autoTries = 0; autoQ0 = q; autoNext = 0; Sfx.Play("ui", 0.6f, 0.08f); }
                }
                else if (hv && actable && clicked && clickButton == 0 && autoItem == null)
                {
                    clicked = false;
                    // The old quality is captured before the reroll so the result can be compared.
                    // Gold is taken first, then stats are recalculated and listeners notified so
                    // the new values show at once, and the character is saved.
                    float q0 = q;
                    p.inv.gold -= rcost;
                    Telemetry.Record("gold_sink", rcost, "reforge", it);
                    Loot.RerollAffixes(it);
                    p.RecalcStats();
                    if (p.inv.onChanged != null) p.inv.onChanged();
                    float q1 = Loot.AvgRollQuality(it);
                    reforgeShowT = Time.unscaledTime; reforgeQ0 = q0; reforgeQ1 = q1; reforgeName = it.name;
                    // An equal result counts as better: 62% > 62% is shown green with the level-up
                    // sound.
                    Color c = q1 >= q0 ? Art.Hex("6aff8a") : Art.Hex("ff8a6a");
                    Float(p.Pos + Vector3.up * 2.6f, Mathf.RoundToInt(q0 * 100) + "% > " + Mathf.RoundToInt(q1 * 100) + "%", c, 0.9f);
                    Log("Reforged " + it.name + ": roll quality " + Mathf.RoundToInt(q0 * 100) + "% > " + Mathf.RoundToInt(q1 * 100) + "% (" + rcost + " gold)", c);
                    Fx.Glow(p.Pos + Vector3.up, corp, 12, 0.5f, 1.8f, 0.12f, 1.2f);
                    Sfx.Play(q1 >= q0 ? "levelup" : "gold", 0.5f, 0.1f);
                    Online.SaveChar();
                }
            }
            // The automation bar sits under the grid; the following 42 px cover its 34 px height
            // plus an 8 px gap.
            float by = body.y + rrows * (rh + 12) + 4;
            AutoReforgeBar(p, new Rect(body.x, by, body.width, 34), rcost);
            by += 42;
            // The last result stays up for 4 seconds, real time. A manual reroll and a stopped
            // auto run both fill these fields.
            if (Time.unscaledTime - reforgeShowT < 4f && reforgeName != null)
            {
                bool gotBetter = reforgeQ1 >= reforgeQ0;
                Color c = gotBetter ? Art.Hex("6aff8a") : Art.Hex("ff8a6a");
                string pair = Mathf.RoundToInt(reforgeQ0 * 100) + "%  >  " + Mathf.RoundToInt(reforgeQ1 * 100) + "%";
                PixelFont.Draw(body.x, by + 4, (gotBetter ? "BETTER ROLLS  " : "WORSE ROLLS  ") + pair, 2.4f, c);
                Text(new Rect(body.x, by + 28, body.width, UxPauseSessionTitle), reforgeName, 12, Art.Hex("a09880"));
            }
            else
            {
                // style is shared by every Text call, so wrapping is switched on only for this
                // hint and reset at once.
                style.wordWrap = true;
                Text(new Rect(body.x, by + 6, body.width, 36), "Click an item to re-roll its affix values for " + rcost + " gold. The stat types stay; the numbers change - for better or worse.", 12, afford ? Art.Hex("a09880") : Art.Hex("ff8a6a"));
                style.wordWrap = false;
            }
            if (hoverItem != null) ItemTooltip(hoverItem, new Vector2(hoverRect.xMax + 10, hoverRect.y - UxSdTextMin), p);
        }

        // VIP reforge automation: reroll-until-target for ONE item, paced client-side and bounded by a gold budget.
        void AutoReforgeBar(Player p, Rect r, int rcost)
        {
            Color corp = Art.Hex("c8a8ff"), gold = Art.Hex("6aff8a"), dim = Art.Hex("a09880");
            bool vip = Entitlements.Vip;
            // Losing VIP turns automation off and drops the running item on the next draw.
            if (!vip) { autoReforge = false; autoItem = null; }
            float x = r.x;
            var tog = new Rect(x, r.y, 120, r.height);
            if (InvChip(tog, vip ? (autoReforge ? "AUTO ON" : "AUTO OFF") : "AUTO  VIP", vip ? (autoReforge ? gold : dim) : corp))
            {
                if (vip) { autoReforge = !autoReforge; if (!autoReforge) StopAutoReforge(p); }
                else OpenVip(VipFeature.ReforgeAuto);
            }
            x += 130;
            if (!vip) { Text(new Rect(x, r.y, r.width - 130, r.height), "Reforge on repeat until the roll you want - VIP", 12, dim, TextAnchor.MiddleLeft); return; }
            if (!autoReforge) { Text(new Rect(x, r.y, r.width - 130, r.height), "Turn on, choose the target, then click an item", 12, dim, TextAnchor.MiddleLeft); return; }
            // target roll percentage -/+
            Text(new Rect(x, r.y, 52, r.height), "stop at", 12, dim, TextAnchor.MiddleLeft);
            x += 54;
            // The target moves in 5% steps between 50% and 100%, and only while no loop is
            // running: 85% becomes 80%.
            if (InvChip(new Rect(x, r.y, 30, r.height), "-", dim) && autoItem == null) autoTarget = Mathf.Max(0.5f, autoTarget - 0.05f);
            x += 34;
            PixelFont.Draw(x + 22, r.y + r.height / 2 - 5, Mathf.RoundToInt(autoTarget * 100) + "%", 1.8f, Color.white, true);
            x += 46;
            if (InvChip(new Rect(x, r.y, 30, r.height), "+", dim) && autoItem == null) autoTarget = Mathf.Min(1f, autoTarget + 0.05f);
            x += 40;
            // While running, the gold already spent is added back, so the cap stays tied to the
            // gold held at the start. With a 0.5 budget and 1000 gold the cap is 500; after
            // spending 200 it is still (800 + 200) * 0.5 = 500.
            int cap = Mathf.FloorToInt((autoItem != null ? p.inv.gold + autoSpent : p.inv.gold) * AutoBudget[autoBudgetStep]);
            Text(new Rect(x, r.y, 70, r.height), "spend up to", 12, dim, TextAnchor.MiddleLeft);
            x += 72;
            if (InvChip(new Rect(x, r.y, 110, r.height), Mathf.RoundToInt(AutoBudget[autoBudgetStep] * 100) + "% " + cap, Art.Hex("ffd34a")) && autoItem == null)
                autoBudgetStep = (autoBudgetStep + 1) % AutoBudget.Length;
            x += 118;
            if (autoItem == null) return;
            float q = Loot.AvgRollQuality(autoItem);
            Text(new Rect(x, r.y, r.xMax - x - 80, r.height), autoTries + " tries  " + autoSpent + " gold  " + Mathf.RoundToInt(q * 100) + "%", 12, gold, TextAnchor.MiddleLeft);
            if (InvChip(new Rect(r.xMax - 76, r.y, 76, r.height), "STOP", Art.Hex("ff8a6a"))) { StopAutoReforge(p); return; }
            // one reroll per ~0.14s tick, whatever the frame rate
            if (Event.current.type != EventType.Repaint || Time.unscaledTime < autoNext) return;
            autoNext = Time.unscaledTime + 0.14f;
            bool stillOwn = false;
            // The item must still be in an equipped slot; unequipping or swapping it ends the run
            // on the next tick.
            foreach (var kv in p.inv.equipped) if (kv.Value == autoItem) stillOwn = true;
            // The run stops when the item is gone, the target is met, gold cannot cover one more
            // reroll, or that reroll would pass the cap. With cap 500, 450 spent and a cost of
            // 100, 550 > 500 stops it. q was read before this tick's reroll, so a hit is noticed
            // one tick later.
            if (!stillOwn || q >= autoTarget || p.inv.gold < rcost || autoSpent + rcost > cap)
            {
                StopAutoReforge(p); return;
            }
            // Same steps as a manual reforge but without a save; the character is saved once when
            // the run stops.
            p.inv.gold -= rcost;
            autoSpent += rcost; autoTries++;
            Telemetry.Record("gold_sink", rcost, "reforge_auto", autoItem);
            Loot.RerollAffixes(autoItem);
            p.RecalcStats();
            if (p.inv.onChanged != null) p.inv.onChanged();
            Sfx.Play("gold", 0.25f, 0.15f);
        }

        void StopAutoReforge(Player p)
        {
            // Does nothing when no run is active, so repeated calls after the first have no
            // effect.
            if (autoItem == null) return;
            float q = Loot.AvgRollQuality(autoItem);
            bool hit = q >= autoTarget;
            // Reuses the result banner. It compares the quality at the start of the run with the
            // final one and adds the tries and gold to the name line.
            reforgeShowT = Time.unscaledTime; reforgeQ0 = autoQ0; reforgeQ1 = q;
            reforgeName = autoItem.name + "  (" + autoTries + " tries, " + autoSpent + " gold)";
            Log("Auto-reforge " + autoItem.name + ": " + Mathf.RoundToInt(autoQ0 * 100) + "% > " + Mathf.RoundToInt(q * 100) + "% in " + autoTries + " tries (" + autoSpent + " gold)", hit ? Art.Hex("6aff8a") : Art.Hex("ffb08a"));
            if (hit)
            {
                Fx.Glow(p.Pos + Vector3.up, Art.Hex("c8a8ff"), 16, 0.6f, 2f, 0.12f, 1.2f);
                Sfx.Play("levelup", 0.5f, 0.1f);
            }
            autoItem = null;
            Online.SaveChar();
        }

        /// <summary>
        /// Shows the portal panel at three spots: the gate outside, the entry inside the dungeon,
        /// and the boss room once the Warden is slain. Like DrawCurio, it returns true when the
        /// pointer is over the panel or a close click happened.
        /// </summary>
        bool DrawDepthsPortal(Player p)
        {
            if (p.dead || Game.Traveling) return false;
            var reg = Regions.Meta(World.Map);
            bool atGate = (p.Pos - WorldGen.DungeonGate).magnitude < 3.2f;
            bool inside = WorldGen.InDungeon(p.Pos);
            bool atEntry = inside && (p.Pos - WorldGen.DungeonStart).magnitude < 2.4f;
            bool atBossExit = inside && WorldGen.WardenSlain && (p.Pos - WorldGen.DungeonBossRoom).magnitude < 2.6f;
            // Leaving every trigger spot clears a manual close, so the panel appears again on the
            // next visit.
            if (!atGate && !atEntry && !atBossExit)
            {
                depthsClosed = false;
                return false;
            }
            if (depthsClosed) return false;
            bool hasRoutes = atGate && WorldGen.HasDepthsAnnex;
            // Routes exist only at the gate with the annex. Policy 0 means no PvP; any positive
            // value shows the PvP line, and 2 adds the bag-drop warning.
            int policy = hasRoutes ? Net.DepthsEntryPvpPolicy : 0;
            bool offersPvp = policy > 0;
            bool requiresOptIn = policy == 2;
            float w = hasRoutes ? 510f : 460f;
            // The window grows with each extra line: 120 px plain, 152 with routes, 172 with the
            // opt-in warning. The descend button moves down to match.
            float h = requiresOptIn ? 172f : hasRoutes ? 152f : 120f;
            var win = new Rect((VW - w) * 0.5f, VH - 330f, w, h);
            Block(win);
            Panel(win, 0.95f);
            Frame(new Rect(win.x - 3, win.y - 3, win.width + 6, win.height + 6), reg.color, 2);
            if (CloseX(win)) { depthsClosed = true; return true; }
            DrawSigil(World.Map, win.x + 50, win.y + 60, 4);
            FancyText(win.x + 96, win.y + 18, WorldGen.DepthsName.ToUpperInvariant(), 2.4f, reg.color, false);
            // The gate shows a three-level band: DepthsLevel 12 reads "Lv 12-14".
            Text(new Rect(win.x + 96, win.y + 44, win.width - 110, 20), atGate ? ("Lv " + WorldGen.DepthsLevel + "-" + (WorldGen.DepthsLevel + 2) + "  ·  " + (hasRoutes ? "Two new routes and a Warden vault" : "halls, elites and a Warden")) : (WorldGen.WardenSlain ? "The Warden is slain." : "The way back to the surface."), 14, Art.Hex("c8c0b0"));
            if (hasRoutes) Text(new Rect(win.x + 96, win.y + 67, win.width - 110, 20), offersPvp ? "PvP · Party allies are protected" : "Follow the marked paths to the vault", 15, offersPvp ? Art.Hex("ffae94") : Art.Hex("e8c88a"));
            if (requiresOptIn) Text(new Rect(win.x + 96, win.y + 89, win.width - 110, 20), "Defeat can drop eligible bag items.", 14, Art.Hex("ffae94"));
            if (atGate && Button(new Rect(win.x + 96, win.y + (requiresOptIn ? 120 : hasRoutes ? 98 : 70), 250, 44), "DESCEND INTO THE DEPTHS", 14, true))
                Game.TeleportTo(WorldGen.DungeonStart + new Vector3(0, 0, 2.5f), reg.color);
            if ((atEntry || atBossExit) && Button(new Rect(win.x + 96, win.y + 70, 200, 44), "RETURN TO THE SURFACE", 14, true))
                Game.TeleportTo(WorldGen.DungeonReturn24, Art.Hex("8ff3ff"));
            return win.Contains(mouse);
        }
    }
}
