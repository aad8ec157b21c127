/*
 * Draws the modal sell-from-backpack panel, the main settings window and its GAME tab, plus the
 * small widgets those screens share: rows, sliders, switches and segmented pickers. All of it is
 * immediate-mode drawing that runs each GUI pass. Each control checks the shared `mouse` and
 * `clicked` fields and sets `clicked` to false when it acts, so one click triggers at most one
 * control in a pass. The sell panel builds its totals from `p.inv.bag` each frame and acts only
 * through `SellPick` and `SalvageMany`. Settings route first to mobile or desk layouts, then to
 * tab bodies, and write each change straight to its owning static or to PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The HUD, drawn in immediate mode.
    /// </summary>
    public partial class Hud : MonoBehaviour
    {
        // =================== Sell flow ===================

        void DrawSellPanel(Player p, Rect P)
        {
            // Returns at once while the panel is closed, so none of the easing, counting or input
            // below runs then.
            if (!sellOpen) return;
            SellCardPointer();
            sellOpenT = Mathf.MoveTowards(sellOpenT, 1f, GuiDt * 6f);
            // Cubic ease-out of the open progress, which rises at 6 per second. For example,
            // sellOpenT 0.5 gives o = 1 - 0.125 = 0.875, which drives both the backdrop alpha and
            // the slide-in offset.
            float o = 1f - Mathf.Pow(1f - sellOpenT, 3);
            Rect(P, new Color(IC.shade.r, IC.shade.g, IC.shade.b, 0.72f * o));
            float pw = 860f, ph = 560f;
            float px = Mathf.Round(P.center.x - pw / 2f);
            // The panel starts 20 px below centre and settles as o reaches 1.
            float py = Mathf.Round(P.center.y - ph / 2f + (1f - o) * 20f);
            Rect pr = new Rect(px, py, pw, ph);
            Rect(new Rect(pr.x + 8f, pr.y + 12f, pw, ph), new Color(0f, 0f, 0f, 0.5f));
            ChamferBox(pr, IC.panel, IC.shade, 3f);
            Frame(new Rect(pr.x + 3f, pr.y + 3f, pw - 6f, ph - 6f), IC.slate, 2f);
            Frame(new Rect(pr.x + 6f, pr.y + 6f, pw - 12f, ph - 12f), IC.frameIn, 1f);
            for (int k = 0; k < 4; k++) CornerOrnament(pr, k);
            Diamond(pr.center.x, pr.y + 1, 16, IC.goldDark);
            Diamond(pr.center.x, pr.y + 1, 13, IC.gold);
            Gem(pr.center.x, pr.y + 1, 10, Art.Hex("ffd34a"));

            FancyText(pr.center.x, py + 34, "SELL FROM THE BACKPACK", 3f, Color.white);
            Text(new Rect(px + 40f, py + 70f, pw - 80f, 22f),
                "Pick what goes. What you wear and your stash are never sold.",
                16, IC.label, TextAnchor.MiddleCenter, true);

            // What is in the bag, and what it is worth.
            int[] counts = new int[5];
            int[] gold = new int[5];
            int[] kept = new int[5];
            // Buckets every bag item by its rarity's integer value, clamped to 0..4. When
            // keep-upgrades is on, upgrade items are only counted in kept[] and add no gold.
            foreach (Item it in p.inv.bag)
            {
                int r = Mathf.Clamp((int)it.rarity, 0, 4);
                if (sellKeepUpgrades && IsUpgrade(p, it)) { kept[r]++; continue; }
                counts[r]++;
                gold[r] += p.inv.SalvageValue(it);
            }

            // Five tiers, one tile each. Selected tiles take their rarity colour.
            const float pad = 148f, gap = 12f;
            // Five 148 px tiles with four 12 px gaps give 788 px, so x0 sits 394 px left of the
            // panel centre and tile i starts 160·i px further right.
            float row = (5 * pad + 4 * gap);
            float x0 = pr.center.x - row / 2f;
            float ry = py + 110f;
            for (int i = 0; i < 5; i++)
            {
                // Tile i reads counts[i], gold[i] and kept[i], which are bucketed by rarity value.
                // The figures match only while SellRarities[i] has integer value i.
                Rarity r = SellRarities[i];
                // Bit i of sellMask records whether tile i is selected.
                bool on = (sellMask & (1 << i)) != 0;
                Color c = Loot.RarityColor(r);
                Rect t = new Rect(x0 + i * (pad + gap), ry, pad, 214);
                bool hv = t.Contains(mouse);
                ChamferBox(t, on ? new Color(c.r * 0.16f, c.g * 0.16f, c.b * 0.16f, 1f) : IC.card,
                    on ? c : (hv ? IC.slateHi : IC.slate), on ? 3f : 2f);
                if (on) Rect(new Rect(t.x + 4, t.y + 4, t.width - 8, 4), c);
                Gem(t.center.x, t.y + 44, 18, on ? c : new Color(c.r * 0.45f, c.g * 0.45f, c.b * 0.45f, 1f));
                string nm = Loot.RarityName(r).ToUpperInvariant();
                float nf = 2f;
                while (nf > 1.3f && PixelFont.Width(nm, nf) > t.width - 14f) nf -= 0.1f;
                PixelFont.Draw(t.center.x, t.y + 78, nm, nf, on ? Color.white : IC.label, true, true, true);
                Text(new Rect(t.x, t.y + 102, t.width, 22),
                    counts[i] + (counts[i] == 1 ? " item" : " items"),
                    17, on ? IC.text : IC.dim, TextAnchor.MiddleCenter, true);
                // An unselected Mythic tile shows "protected" in place of its gold value.
                if (r == Rarity.Mythic && !on)
                    Text(new Rect(t.x, t.y + 124, t.width, 20), "protected", 14, Art.Hex("ff8ab0"),
                        TextAnchor.MiddleCenter, true);
                else
                    Text(new Rect(t.x, t.y + 124, t.width, 20), RegionHudCount(gold[i]) + " gold",
                        14, on ? Art.Hex("ffe08a") : IC.dim, TextAnchor.MiddleCenter, true);
                if (kept[i] > 0)
                    Text(new Rect(t.x, t.y + 143, t.width, 18), "upgrades kept: " + kept[i], 13,
                        on ? new Color(1f, 1f, 1f, 0.82f) : IC.label, TextAnchor.MiddleCenter, true);
                Rect box = new Rect(t.center.x - 15f, t.yMax - 40f, 30f, 30f);
                ChamferBox(box, on ? c : IC.shade, on ? Color.white : IC.slateHi, 2f);
                if (on)
                {
                    // Two runs of 3×3 squares form a check mark: seven that step down and right,
                    // then ten that climb up and right.
                    for (int s = 0; s < 7; s++) Rect(new Rect(box.x + 7 + s, box.y + 14 + s * 0.6f, 3, 3), IC.shade);
                    for (int s = 0; s < 10; s++) Rect(new Rect(box.x + 13 + s, box.y + 18 - s, 3, 3), IC.shade);
                }
                // Toggles this tile's bit and resets sellArmedAllAt to -9. Because unscaledTime
                // minus -9 is always at least 9, which exceeds the 3 s window, this disarms any
                // pending confirmation. The new choice is then saved.
                if (hv && clicked && clickButton == 0) { clicked = false; sellMask ^= (1 << i); sellArmedAllAt = -9f; SaveSellPrefs(); Sfx.Play("ui", 0.5f, 0.08f); }
            }

            // Keep upgrades. Gear that is an upgrade for the hero stays, whatever the
            // rarity filter says.
            float keepY = ry + 230f;
            Rect kr = new Rect(pr.x + 46f, keepY, 30f, 30f);
            // The hit area is 420 px wide, so clicking the label toggles the setting just as the
            // box does.
            bool hvK = new Rect(kr.x, kr.y, 420, 30).Contains(mouse);
            ChamferBox(kr, sellKeepUpgrades ? IC.violet : IC.shade, hvK ? Color.white : IC.slateHi, 2f);
            if (sellKeepUpgrades)
                for (int s = 0; s < 10; s++) Rect(new Rect(kr.x + 13 + s, kr.y + 18 - s, 3, 3), Color.white);
            Text(new Rect(kr.xMax + 12, keepY, 380, 30), "Keep upgrades for my hero", 17,
                hvK ? Color.white : IC.text, TextAnchor.MiddleLeft, true);
            if (hvK && clicked && clickButton == 0) { clicked = false; sellKeepUpgrades = !sellKeepUpgrades; sellArmedAllAt = -9f; SaveSellPrefs(); Sfx.Play("ui", 0.5f, 0.08f); }

            float rx = pr.xMax - 46f;
            Rect later = new Rect(rx - 120f, keepY, 120f, 32f);
            // NONE clears every bit; unlike the other controls it leaves the confirmation timer
            // untouched.
            if (InvChip(later, "NONE", IC.label)) { sellMask = 0; SaveSellPrefs(); }
            Rect mid = new Rect(later.x - 10 - 210, keepY, 210f, 32f);
            // 0x0F sets bits 0 through 3, selecting the first four tiles and leaving the fifth
            // clear.
            if (InvChip(mid, "ALL BUT MYTHIC", IC.label)) { sellMask = 0x0F; sellArmedAllAt = -9f; SaveSellPrefs(); }

            // Total, and the action.
            List<Item> pick = SellPick(p, out int g3bag);
            bool bigPick = false;
            // A pick counts as big once any item's rarity value is at least Legendary's; the first
            // such item ends the scan.
            foreach (Item it in pick) if ((int)it.rarity >= (int)Rarity.Legendary) { bigPick = true; break; }

            Rect totalR = new Rect(pr.x + 40f, keepY + 48f, pw - 80f, 54f);
            ChamferBox(totalR, IC.card, IC.slate, 2f);
            DrawCoin(totalR.x + 18, totalR.y + 18, 1.6f);
            string info = pick.Count == 0 ? "Nothing selected"
                : pick.Count + (pick.Count == 1 ? " item" : " items") + "  ·  +" + RegionHudCount(g3bag) + " gold";
            Text(new Rect(totalR.x + 56, totalR.y, totalR.width - 70, totalR.height),
                info, 21, pick.Count == 0 ? IC.dim : Art.Hex("ffe08a"), TextAnchor.MiddleLeft, true);
            if (bigPick) Text(new Rect(totalR.x, totalR.y, totalR.width - 18, totalR.height), "includes legendary or mythic",
                14, Art.Hex("ff9a5a"), TextAnchor.MiddleRight, true);

            float y0b = pr.yMax - 82f;
            if (BigAction(new Rect(pr.x + 40f, y0b, 220f, 56f), "CANCEL", IC.card, IC.slate))
            { sellOpen = false; return; }
            // The sell button stays armed for 3 s after the first tap. For example, a tap at 10.0
            // s arms it until 13.0 s, and a second tap before then sells.
            bool armed = Time.unscaledTime - sellArmedAllAt < 3f;
            string lab = "SELL " + pick.Count + (pick.Count == 1 ? " ITEM" : " ITEMS");
            string sellLabel = pick.Count == 0 ? "SELL" : (bigPick && armed ? "TAP AGAIN TO CONFIRM" : lab);
            Color fill = bigPick && armed ? L2(0.45f, 0.14f, 0.10f) : L2(0.32f, NpcFadeInTime, 0.06f);
            Color sellColor = bigPick && armed ? Art.Hex("ff8a5a") : Art.Hex("ffd34a");
            // The button is passed pick.Count > 0, so with nothing selected it is drawn with the
            // plain SELL label.
            if (BigAction(new Rect(pr.x + 280f, y0b, 540f, 56f), sellLabel, fill, sellColor, pick.Count > 0))
            {
                // Legendary and mythic picks need a second tap.
                if (bigPick && !armed) { sellArmedAllAt = Time.unscaledTime; Sfx.Play("ui", 0.45f, 0.08f); }
                else
                {
                    // SalvageMany returns the gold actually earned, and that figure, not the
                    // earlier preview, goes into the log.
                    int earned = p.inv.SalvageMany(pick);
                    Log("Sold " + pick.Count + " items for " + RegionHudCount(earned) + " gold",
                        Art.Hex("ffd34a"));
                    // Clears the inventory selection when it was among the sold items, so it never
                    // refers to a sold item.
                    if (invSel != null && pick.Contains(invSel)) invSel = null;
                    sellOpen = false;
                }
            }
            // Escape closes the panel, and Use() marks the key event as handled for later GUI code
            // in the same pass.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            { Event.current.Use(); sellOpen = false; }
        }
        /// <summary>
        /// Sets only the open flag and tab. Unlike OpenSettings it leaves the HUD editor flag, the
        /// fade progress and any key capture as they were.
        /// </summary>
        public void QaOpenSettings(int tab)
        {
            settingsOpen = true;
            settingsTab = tab;
        }
        /// <summary>
        /// Opening resets settingsT to 0 so the window fades and slides in again, closes the HUD
        /// editor view and cancels any key rebinding in progress.
        /// </summary>
        void OpenSettings(int tab) { settingsOpen = true; settingsTab = tab; hudEditorOpen12 = false; settingsT = 0f; Keybinds.CancelCapture(); }

        void DrawSettings(Player p)
        {
            // Touch and desk routes take over completely, so the layout below draws only when
            // neither applies.
            if (TouchControls.Active) { DrawSettingsMobile(p); return; }
            if (UxSetDeskRoute) { DrawSettingsDesk(p); return; }
            settingsT = Mathf.MoveTowards(settingsT, 1f, GuiDt * 5f);
            float o = 1f - Mathf.Pow(1f - settingsT, 3);
            // Drops clicks while a key is being captured and for 0.25 s after
            // Keybinds.LastNoticeAt, so panel controls ignore input during that time.
            if (Keybinds.Capturing.HasValue || Time.unscaledTime - Keybinds.LastNoticeAt < 0.25f)
                clicked = false;
            Rect(new Rect(0, 0, VW, VH), new Color(0.01f, 0.01f, 0.03f, 0.55f * o));
            // Width is capped at 900 px and at 40 px less than the view. Height comes from the HUD
            // editor when it is open, otherwise from UxSdH, and is capped at VH - 40.
            float w = Mathf.Min(900f, VW - 40); float h = Mathf.Min(hudEditorOpen12 ? HudEditorWindowHeight12(w - 60f) : UxSdH, VH - 40f);
            Rect panel = new Rect(Mathf.Round(VW / 2f - w / 2f), Mathf.Round(VH / 2f - h / 2f + (1f - o) * UxHdAccount), w, h);
            Block(panel);
            Rect(new Rect(panel.x + 4, panel.y + 6, panel.width, panel.height), new Color(0, 0, 0, 0.45f * o));
            Panel(panel, 0.97f);
            Color acc = classAccent[(int)p.cls];
            Rect(new Rect(panel.x + 3, panel.y + 3, panel.width - 6, 4), acc);
            PixelFont.Draw(panel.x + UxHdAccount, panel.y + MobileTrackDivider, "SETTINGS", 3.5f, Art.Hex("ffd34a"));
            Text(new Rect(panel.x + 32, panel.y + 58, 500, 20), "Saved automatically on this device",
                13, Art.Hex("8f87a6"), TextAnchor.MiddleLeft, true);
            if (CloseX(panel)) { settingsOpen = false; Keybinds.CancelCapture(); return; }

            string[] tabs = { "GAME", "CONTROLS", "LIVE", "HUD" };
            // Only tabs 0 to 2 are stored in settingsTab; the fourth tab's selected state is
            // hudEditorOpen12, so any value above 2 falls back to GAME.
            if (settingsTab > 2) settingsTab = 0;
            float lx = panel.x + UxHdAccount, ty = panel.y + 92f;
            for (int i = 0; i < 4; i++)
            {
                // Each tab is as wide as its label plus 44 px, and the next starts 10 px after it.
                float tw = PixelFont.Width(tabs[i], 2.4f) + 44f;
                Rect r = new Rect(lx, ty, tw, 40f);
                bool on = i == 3 ? hudEditorOpen12 : (!hudEditorOpen12 && settingsTab == i);
                bool hv = r.Contains(mouse);
                Rect(r, on ? new Color(acc.r * 0.22f, acc.g * 0.22f, acc.b * 0.22f, 1f)
                          : (hv ? new Color(0.12f, 0.10f, 0.16f, 1f) : new Color(0.07f, 0.06f, 0.10f, 1f)));
                Frame(r, on ? acc : new Color(1f, 1f, 1f, hv ? 0.30f : 0.12f), on ? 2 : 1);
                if (on) Rect(new Rect(r.x + 6, r.yMax - 4, r.width - 12, 3), acc);
                PixelFont.Draw(r.center.x, r.y + 13, tabs[i], 2.4f, on ? Color.white : Art.Hex("b8b0c8"), true);
                if (hv && clicked && clickButton == 0)
                {
                    clicked = false;
                    // The HUD tab opens the editor, while the other tabs close it and select their
                    // index; any key capture is cancelled in both cases.
                    if (i == 3) OpenHudEditor12();
                    else { hudEditorOpen12 = false; settingsTab = i; }
                    Keybinds.CancelCapture();
                    Sfx.Play("ui", 0.5f, 0.08f);
                }
                lx += tw + 10f;
            }
            Rect body = new Rect(panel.x + UxHdAccount, ty + UxCdBar, panel.width - 60f, panel.yMax - (ty + UxCdBar) - 24f);
            Rect(new Rect(body.x, body.y - 10f, body.width, 1f), new Color(1f, 1f, 1f, 0.08f));
            // With the editor open it gets the whole body and the tab bodies are skipped.
            if (hudEditorOpen12) { DrawHudEditor12(p, body, acc); return; }
            // Index 1, and any other value that reaches here, draws the controls tab.
            if (settingsTab == 0) DrawSettingsGameWithPush(p, body, acc);
            else if (settingsTab == 2) DrawSettingsLive(p, body, acc);
            else DrawSettingsControls(p, body, acc);
        }
        void SettingRow(Rect row, string title, string sub, bool wideTitle12 = false)
        {
            // A wide title spans the row minus 90 px, never below 40 px; otherwise it takes half
            // the row.
            Text(new Rect(row.x + 4, row.y + 4, wideTitle12 ? Mathf.Max(40f, row.width - 90f) : row.width * 0.5f, 22f), title, 17, Art.Hex("f0e8d8"), TextAnchor.MiddleLeft, true);
            // A null subtitle is simply not drawn.
            if (sub != null) Text(new Rect(row.x + 4, row.y + 28, row.width * 0.55f, 18), sub, 12, Art.Hex("8f87a6"), TextAnchor.MiddleLeft, true);
            Rect(new Rect(row.x, row.yMax - 1, row.width, 1), new Color(1, 1, 1, 0.05f));
        }
        float Slider(Rect track, float v, float max, Color c, ref bool changed)
        {
            Rect(new Rect(track.x - 2, track.y - 2, track.width + 4, track.height + 4), new Color(0, 0, 0, 0.8f));
            Rect(track, new Color(NpcPromptOutTime, 0.1f, 0.16f, 1f));
            // Fill fraction is v/max clamped to 0..1; the knob is 14 px wide and centred on the
            // fill edge.
            float f = Mathf.Clamp01(v / max);
            Rect(new Rect(track.x, track.y, track.width * f, track.height), c);
            Rect(new Rect(track.x, track.y, track.width * f, 2), new Color(1, 1, 1, 0.25f));
            Rect knob = new Rect(track.x + track.width * f - 7f, track.y - 7f, 14f, track.height + 14f);
            // The hit area extends 8 px past each end and 12 px above and below the track, so the
            // thin bar is easy to grab.
            bool hv = new Rect(track.x - 8, track.y - 12, track.width + 16, track.height + 24).Contains(mouse);
            Rect(knob, hv ? Color.white : Art.Hex("e8e0f0"));
            Frame(knob, new Color(0, 0, 0, 0.6f), 1);
            // Reacts to both MouseDown and MouseDrag with the left button, so the value follows
            // the pointer while dragging. For example, on a 200 px track with max 1.5, a pointer
            // 50 px in gives 0.25·1.5 = 0.375.
            if (hv && (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseDrag)
                   && Event.current.button == 0)
            { v = Mathf.Clamp01((mouse.x - track.x) / track.width) * max; changed = true; }
            // Only sets `changed` to true, never back to false, so a caller that reuses one flag
            // for several sliders must reset it after applying each value.
            return v;
        }
        /// <summary>
        /// Reports a click but never flips the value; the caller toggles its own state when this
        /// returns true.
        /// </summary>
        bool Switch(Rect sw, bool on, Color c)
        {
            bool hv = sw.Contains(mouse);
            Rect(sw, on ? new Color(c.r * 0.35f, c.g * 0.35f, c.b * 0.35f, 1f) : new Color(0.10f, 0.09f, 0.13f, 1f));
            Frame(sw, on ? c : new Color(1, 1, 1, hv ? 0.35f : 0.18f), 2);
            // The knob sits at the right end when on and the left end when off, inset 4 px.
            float kx = on ? sw.xMax - sw.height + 4f : sw.x + 4f;
            Rect(new Rect(kx, sw.y + 4f, sw.height - 8f, sw.height - 8f), on ? Color.white : Art.Hex("8f87a6"));
            if (hv && clicked && clickButton == 0) { clicked = false; Sfx.Play("ui", 0.5f, 0.08f); return true; }
            return false;
        }
        int Segmented(Rect r, string[] opts, int cur, Color c, int size = 13)
        {
            // Each option gets an equal share of the width minus a 4 px gap; for example, 300 px
            // with three options draws 96 px cells every 100 px.
            float ow = r.width / opts.Length;
            for (int i = 0; i < opts.Length; i++)
            {
                Rect o = new Rect(r.x + i * ow, r.y, ow - 4f, r.height);
                bool sel = i == cur, hv = o.Contains(mouse);
                Rect(o, sel ? new Color(c.r * 0.30f, c.g * 0.30f, c.b * 0.30f, 1f) : (hv ? new Color(0.13f, 0.11f, 0.17f, 1f) : new Color(0.08f, 0.07f, 0.11f, 1f)));
                Frame(o, sel ? c : new Color(1, 1, 1, 0.14f), sel ? 2 : 1);
                Text(o, opts[i], size, sel ? Color.white : Art.Hex("b8b0c8"), TextAnchor.MiddleCenter, true);
                if (hv && clicked && clickButton == 0) { clicked = false; Sfx.Play("ui", 0.5f, 0.08f); cur = i; }
            }
            // Returns the clicked index, or cur unchanged when nothing was clicked; an empty array
            // also returns cur.
            return cur;
        }
        void DrawSettingsGame(Player p, Rect body, Color acc)
        {
            // A scrollbar appears only when the content height UxTabsPrimaryY exceeds the body,
            // and it takes 18 px off the content width.
            bool vscroll = UxTabsPrimaryY > body.height;
            float sw = body.width - (vscroll ? 18 : 0);
            // Clamps the stored scroll between 0 and content height minus body height, in case the
            // body has grown since it was last drawn.
            settingsGameScroll06.y = Mathf.Clamp(settingsGameScroll06.y, 0f, Mathf.Max(0f, UxTabsPrimaryY - body.height));
            Vector2 savedMouse = mouse; bool savedClicked = clicked;
            bool over = new Rect(body.x, body.y, sw, body.height).Contains(mouse);
            var oldSkin = GUI.skin; GUI.skin = Class03ScrollSkin();
            settingsGameScroll06 = GUI.BeginScrollView(body, settingsGameScroll06, new Rect(0, 0, sw, Mathf.Max(body.height, UxTabsPrimaryY)), false, vscroll, GUIStyle.none, GUI.skin.verticalScrollbar);
            try
            {
                // Moves the pointer into the scroll view's own coordinates so the hover tests
                // inside match what is drawn. When the pointer is off the view it is parked far
                // away so nothing inside shows hover.
                mouse = over ? savedMouse - body.position + settingsGameScroll06 : new Vector2(-10000f, -10000f);
                // Clicks outside the view, or on an event already used, must not reach controls
                // inside it.
                if (!over || Event.current.type == EventType.Used) clicked = false;
                DrawSettingsGameContent06(p, new Rect(0, 0, sw, UxTabsPrimaryY), acc);
            }
            finally { GUI.EndScrollView(); GUI.skin = oldSkin; mouse = savedMouse; if (!over && Event.current.type != EventType.Used) clicked = savedClicked; }
        }
        void DrawSettingsGameContent06(Player p, Rect body, Color acc)
        {
            // A negative volume means it has not been loaded yet. It is read once from
            // PlayerPrefs, and stays 1 if reading fails, then applied to the listener.
            if (volume < 0f)
            {
                volume = 1f;
                try { volume = PlayerPrefs.GetFloat("ps_volume", 1f); } catch { }
                AudioListener.volume = volume;
            }
            // The label column takes the left 52% of the row and the controls the right 48%; `ch`
            // is one changed flag shared by every slider here.
            float y = body.y; const float row = UxSdBar; float rx = body.x + body.width * 0.52f; float rw = body.width * 0.48f; bool ch = false;

            SettingRow(new Rect(body.x, y, body.width, row), "Volume", "All game sounds  ·  city music");
            // Two channels side by side: all sounds, and the music.
            float half = (rw - 16f) / 2f;
            Text(new Rect(rx, y + 6, half, 16), "All", 12, Art.Hex("a89fbd"), TextAnchor.MiddleLeft, true);
            volume = Slider(new Rect(rx, y + UxHdAccount, half - 52f, 10f), volume, 1f, Art.Hex("b77bff"), ref ch);
            Text(new Rect(rx + half - 48f, y + 24, 48f, 22f), Mathf.RoundToInt(volume * 100) + "%", 15, Color.white, TextAnchor.MiddleRight, true);
            // Applies and saves the volume only after a drag, then clears `ch` so the music
            // slider's flag starts false.
            if (ch) { AudioListener.volume = volume; try { PlayerPrefs.SetFloat("ps_volume", volume); } catch { } ch = false; }
            float rx2 = rx + half + 16f;
            Text(new Rect(rx2, y + 6, half, 16), "Music", 12, Art.Hex("a89fbd"), TextAnchor.MiddleLeft, true);
            // Music volume is read from and written back to CityMusic.Volume directly rather than
            // kept in a local field.
            float musv = Slider(new Rect(rx2, y + UxHdAccount, half - 52f, 10f), CityMusic.Volume, 1f, Art.Hex("6ae8c8"), ref ch);
            Text(new Rect(rx2 + half - 48f, y + 24, 48f, 22f), Mathf.RoundToInt(musv * 100) + "%", 15, Color.white, TextAnchor.MiddleRight, true);
            if (ch) { CityMusic.Volume = musv; ch = false; }
            y += row;

            SettingRow(new Rect(body.x, y, body.width, row), "Language", "Game text");
            { int l = Segmented(new Rect(rx, y + 12, rw, 34f), new[] { Loc.Raw("English"), Loc.Raw("Português") }, Loc.Pt ? 1 : 0, acc);
              // Calls Loc.Set only when the chosen index differs from the current language.
              if (l != (Loc.Pt ? 1 : 0)) Loc.Set(l == 1 ? Loc.Lang.Pt : Loc.Lang.En); }
            y += row;
            SettingRow(new Rect(body.x, y, body.width, row), "Screen shake  ·  Colour", "Camera kick  ·  colour strength");
            Text(new Rect(rx, y + 6, half, 16), "Shake", 12, Art.Hex("a89fbd"), TextAnchor.MiddleLeft, true);
            // Shake runs to 1.5, so the label can reach 150%; the colour slider below runs to 2,
            // or 200%.
            float shk = Slider(new Rect(rx, y + UxHdAccount, half - 52f, 10f), PixelCamera.ShakeMul, 1.5f, Art.Hex("ffb04a"), ref ch);
            if (ch) { PixelCamera.ShakeMul = shk; ch = false; }
            Text(new Rect(rx + half - 48f, y + 24, 48f, 22f), Mathf.RoundToInt(PixelCamera.ShakeMul * 100) + "%", 15, Color.white, TextAnchor.MiddleRight, true);
            Text(new Rect(rx2, y + 6, half, 16), "Colour", 12, Art.Hex("a89fbd"), TextAnchor.MiddleLeft, true);
            float boost = Slider(new Rect(rx2, y + UxHdAccount, half - 52f, 10f), ColorBoost.Level, 2f, Art.Hex("ff7ac8"), ref ch);
            if (ch) { ColorBoost.Level = boost; ch = false; }
            Text(new Rect(rx2 + half - 48f, y + 24, 48f, 22f), Mathf.RoundToInt(ColorBoost.Level * 100) + "%", 15, Color.white, TextAnchor.MiddleRight, true);
            y += row;
            SettingRow(new Rect(body.x, y, body.width, row), "Other heroes", "Their skill effects  ·  their pets");
            { int l = Segmented(new Rect(rx, y + 12, rw - 150, 34f), new[] { "Full", "Simple", "None" }, Ghosts.OthersFx, acc);
              // The chosen index 0 to 2 is stored as the effects level unchanged.
              if (l != Ghosts.OthersFx) Ghosts.OthersFx = l;
              Text(new Rect(rx + rw - 142, y + 12, 64, 34f), "Pets", 13, Art.Hex("a89fbd"), TextAnchor.MiddleRight, true);
              if (Switch(new Rect(rx + rw - 70, y + 14, 70, UxHdAccount), Ghosts.OthersPets, acc)) Ghosts.OthersPets = !Ghosts.OthersPets; }
            y += row;
            SettingRow(new Rect(body.x, y, body.width, row), "Fullscreen", "Also: F11 in most browsers");
            // Flips Unity's fullscreen flag directly on each switch click.
            if (Switch(new Rect(rx + rw - 70, y + 14, 70, UxHdAccount), UnityEngine.Screen.fullScreen, acc)) UnityEngine.Screen.fullScreen = !UnityEngine.Screen.fullScreen;
            y += row;
            SettingRow(new Rect(body.x, y, body.width, row), "Life and energy arcs", "Blue glows when your ultimate is ready");
            if (Switch(new Rect(rx + rw - 70, y + 14, 70, UxHdAccount), VitalArcSettings06.Enabled, acc)) VitalArcSettings06.Enabled = !VitalArcSettings06.Enabled;
y += row;
            SettingRow(new Rect(body.x, y, body.width, row), "Minimal HUD", "Only selected elements remain visible");
            if (Button(new Rect(rx, y + 12, Mathf.Max(110, rw - 90), 36), "EDIT HUD", 14, true)) OpenHudEditor12();
            if (Switch(new Rect(rx + rw - 70, y + 14, 70, UxHdAccount), MinimalProfile12, acc)) MinimalProfile12 = !MinimalProfile12;
            y += row;
            SettingRow(new Rect(body.x, y, body.width, row), "Loot filter", "Which drops show on the ground (" + Keybinds.Label(GameInput.K.L) + " cycles it)");
            { int f = Segmented(new Rect(rx, y + 12, rw, 34f), new[] { "Everything", "Hide common", "Hide magic" }, Mathf.Clamp(LootDrop.Filter, 0, 2), acc);
              while (LootDrop.Filter != f) LootDrop.CycleFilter(); }
            y += row;
            SettingRow(new Rect(body.x, y, body.width, row), "Companion colours  (VIP)",
                Entitlements.Vip ? "Your Elemental and the Pip" : "A VIP look for your Elemental and the Pip");
            // Non-VIP players see only the row text; the picker is drawn only for VIP.
            if (Entitlements.Vip)
            {
                int cl = Segmented(new Rect(rx, y + 12, rw, 34f), VipLook.Names, VipLook.Variant, acc, 12);
                if (cl != VipLook.Variant) VipLook.Variant = cl;
            }
            y += row;
            SettingRow(new Rect(body.x, y, body.width, row), "Auto-sell  (VIP)",
                Entitlements.Vip ? "Choose what in the Inventory: AUTO-SELL" : "A VIP comfort: the drops you choose turn into gold as you pick them up");
            if (Entitlements.Vip && Switch(new Rect(rx + rw - 70, y + 14, 70, UxHdAccount), AutoSell.On, acc)) AutoSell.On = !AutoSell.On;
            y += row;
            if (TouchControls.Active)
            {
                // Max(0, ...) keeps the info lookup at index 0 when TargetModeIndex is negative.
                SettingRow(new Rect(body.x, y, body.width, row), "Auto-target", TouchControls.TargetModeInfo[Mathf.Max(0, TouchControls.TargetModeIndex)]);
                int t = Segmented(new Rect(rx, y + 12, rw, 34f), TouchControls.TargetModeNames, TouchControls.TargetModeIndex, acc, 12);
                // The picker's position is mapped through TargetModeOrder to the actual mode value
                // before it is assigned.
                if (t != TouchControls.TargetModeIndex) TouchControls.Mode = TouchControls.TargetModeOrder[t];
                y += row;
            }
            else
            {
                SettingRow(new Rect(body.x, y, body.width, row), "Hotkeys", "Rebind any key in the Controls tab");
                // Switches this window to tab 1, the controls tab, without closing it.
                if (Button(new Rect(rx + rw - 200, y + 12, 200, 36), "Open controls", 14, true)) settingsTab = 1;
            }
        }
    }
}
