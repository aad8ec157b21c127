/*
 * Draws the inventory part of the HUD with Unity's immediate-mode GUI: the identity plate, single
 * item slots, and the item panel with its tab row and paged grid. UxInvItems works out the grid
 * geometry and page count, then lays out the tab row by falling back from text to icons to fit the
 * width. It then draws each cell through UxInvSlot and turns clicks, taps and holds into stash,
 * equip and sell actions. The methods share Hud fields such as invStats, invStashTab, the per-tab
 * page indices, uxInvPageAt, seenItems and the sell-arming state. The clamped page is written back
 * on every call so it survives a change in layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
    public partial class Hud : MonoBehaviour {
        // =============== INVENTORY ===============
        // Identity plate: portrait, level and class title on the left, gear score on the right.
        // The whole plate is a button that toggles the stats view.
        void UxInvPlate(Player p, Rect r, bool compact) {
            // Only the pressed state is read from the button state here; otherwise the fill shows
            // whether the stats view is on.
            UxDraw.State ps = UxInvState(r, true);
            UxDraw.Plate(r, ps == UxDraw.State.Pressed ? UxTokens.Navy700 : invStats ? UxTokens.Selected : UxTokens.Navy900,
                UxTokens.Navy700, UxTokens.Navy900, invStats ? UxTokens.Violet300 : UxTokens.Violet700);
            float nl = r.x + 8f;
            // When the plate is at least the text minimum wide, a bars glyph sits at the right
            // edge and 14px are reserved for it, which moves the text's right bound nr in.
            bool nt = r.width >= UxSdTextMin;
            float nr = r.xMax - 8f - (nt ? 14f : 0f);
            if (nt) {
                UxInventoryParts.Icon(new Vector2(r.xMax - 8f - 5f, r.center.y), "bars", 1f);
            }
            // The portrait only appears on plates wide enough for it, and when drawn it pushes the
            // text start nl to 6px past its right edge.
            if (r.width >= UxDeskPriceFromBottom) {
                // Class portrait, 28px, vertically centred in the plate.
                Texture2D pt = Icons.Portrait(p.cls);
                Rect pr = UxDraw.Snap(new Rect(nl, r.center.y - 14f, 28f, 28f));
                if (pt) GUI.DrawTexture(pr, pt, ScaleMode.ScaleToFit, true);
                nl = pr.xMax + 6f;
            }
            string ll = Loc.T("LV") + " " + p.level, gs = RegionHudCount(Mathf.RoundToInt(GearScore(p)));
            // The class index is clamped so an out-of-range class value reuses the first or last
            // accent colour instead of reading past the array.
            Color ca = classAccent[Mathf.Clamp((int)p.cls, 0, classAccent.Length - 1)];
            if (r.width >= 140f) {
                // level over the class title on the left, gear score over its label on the right
                float gw = Mathf.Ceil(Mathf.Max(UxHdAccount, UxFont.Width(gs, 15, true),
                    UxFont.Width(Loc.T("Power"), 13, false))) + 4f;
                float seam = nr - gw - 6f;
                UxDraw.VLine(seam, r.y + 8f, r.yMax - 8f, UxTokens.Steel);
                UxFont.Text(UnityEngine.Rect.MinMaxRect(nl, r.y + 3f, seam - 6f, r.y + 23f), Loc.Raw(ll), 14, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
                UxFont.Text(UnityEngine.Rect.MinMaxRect(nl, r.y + 22f, seam - 6f, r.yMax - 3f), p.kit.Title, 13, ca, TextAnchor.MiddleLeft);
                UxFont.Text(UnityEngine.Rect.MinMaxRect(seam + 6f, r.y + 2f, nr, r.y + 23f), Loc.Raw(gs), 15, UxTokens.Violet300, TextAnchor.MiddleCenter, true);
                // The longer label is passed first and "Power" second, for when the column is too
                // narrow for "Gear Score".
                UxFont.TextFirstFit(UnityEngine.Rect.MinMaxRect(seam + 4f, r.y + 22f, nr + 2f, r.yMax - 3f),
                    new[] { "Gear Score", "Power" }, 13, UxTokens.Muted, TextAnchor.MiddleCenter);
            } else {
                // Narrow layout: the level takes its measured width on the top line, and the power
                // text is right-aligned in whatever space remains, with the bare score offered as
                // the shorter choice.
                float ln = Mathf.Ceil(UxFont.Width(ll, 14, true)) + 2f;
                UxFont.Text(new Rect(nl, r.y + 3f, ln, 20f), Loc.Raw(ll), 14, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
                UxFont.TextFirstFit(UnityEngine.Rect.MinMaxRect(nl + ln + 6f, r.y + 3f, nr, r.y + 23f),
                    new[] { Loc.Raw(Loc.T("Power") + " " + gs), Loc.Raw(gs) }, 14, UxTokens.Violet300, TextAnchor.MiddleRight, true);
                UxFont.Text(UnityEngine.Rect.MinMaxRect(nl, r.y + 22f, nr, r.yMax - 3f), p.kit.Title, 13, ca, TextAnchor.MiddleLeft);
            }
            // Turning the stats view on closes the wardrobe; turning it off leaves the wardrobe
            // alone.
            if (UxInvClick(r)) { invStats = !invStats; if (invStats) wardrobeOpen = false; Sfx.Play("ui", 0.5f, 0.08f); }
        }

        // One slot at inventory scale: frame, empty-slot glyph or icon, item colour plate, power
        // diamond, class-mismatch tint and the green upgrade arrow.
        void UxInvSlot(Rect r, Item it, Slot? empty, Player p, bool sel, bool equip, bool pressed, float footer) {
            // A null plate means the frame is drawn with no item colour, as for empty slots.
            Color? plate = null;
            if (it != null) {
                // Alpha is forced to 1 so the item colour's own alpha never thins the plate.
                Color pc = it.Color; pc.a = 1f;
                // Mythic sheen: a slow Ivory breath over the item's own hue.
                if (it.rarity == Rarity.Mythic)
                    pc = Color.Lerp(pc, UxTokens.Ivory, (Mathf.Sin(Time.unscaledTime * 4f) + 1f) * 0.18f);
                plate = pc;
            }
            // Selection is shown through the frame only in grid cells; equipped slots get the
            // violet outline on the next line instead.
            UxInventoryParts.SlotFrame(r, plate, sel && !equip, pressed, false);
            if (sel && equip) UxDraw.ChamferOutline(r, UxTokens.Violet500, UxDraw.Texel(2f));
            // The current GUI alpha, for example the page fade, is kept so the tint applied below
            // still fades with it.
            float fa = GUI.color.a;
            if (it != null) {
                // Padding is 14% of the width and the icon stays square, reduced by 80% of the
                // footer; for a 64x64 cell with no footer, ip = 9 and isz = 46.
                float ip = Mathf.Round(r.width * 0.14f);
                float isz = Mathf.Min(r.width - ip * 2f, r.height - ip * 2f - footer * 0.8f);
                // With a footer the icon hugs the top at 70% of the padding; without one it is
                // centred and lifted by 1px.
                Rect ir = UxDraw.Snap(new Rect(r.center.x - isz / 2f, r.y + (footer > 0f ? ip * 0.7f : (r.height - isz) / 2f - 1f), isz, isz));
                // Items usable by any class show the icon for the viewer's class.
                Texture2D ticon = Icons.Item(it, it.anyClass ? p.cls : it.forClass);
                Color iold = GUI.color;
                // Items the player's class cannot use are drawn in the danger tint at the captured
                // alpha.
                if (!it.CanUse(p.cls)) { Color tc = UxTokens.Tint(UxTokens.DangerHi); tc.a = fa; GUI.color = tc; }
                if (ticon) GUI.DrawTexture(ir, ticon);
                GUI.color = iold;
                // Icon effects, then for gold and better a bright pixel walking the frame with a
                // fading three-pixel tail.
                if (ticon) ItemIconFx16.Draw(ir, ticon, it);
                Color gc = plate.Value;
                if (it.rarity >= Rarity.Legendary) {
                    // The low 8 bits of the hash give a phase between 0 and 1, so neighbouring
                    // gold items do not circle in step.
                    float phase = ((it.GetHashCode() & 255) / 255f);  // decorrelate the row
                    for (int k = 0; k < 3; k++) {
                        // pos runs from 0 to 1 around the frame at 0.7 laps per second for mythic
                        // and 0.45 for legendary; each tail pixel trails the head by 0.012 of a
                        // lap.
                        float pos = Mathf.Repeat(Time.unscaledTime * (it.rarity == Rarity.Mythic ? 0.7f : 0.45f)
                            + phase - k * 0.012f, 1f);
                        // The path is inset by 1px so the pixel rides just inside the frame edge.
                        Vector2 ep = Perimeter(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), pos);
                        // Head to tail, k = 0,1,2 gives sizes of 3, 2.2 and 1.4 texels and alphas
                        // of 1, 0.75 and 0.5, shading from Ivory to the item colour.
                        float es = UxDraw.Texel(3f - k * 0.8f);
                        Color ek = Color.Lerp(UxTokens.Ivory, gc, k / 2f);
                        ek.a = 1f - k * 0.25f;
                        UxDraw.Fill(new Rect(ep.x - es / 2f, ep.y - es / 2f, es, es), ek);
                    }
                }
                if (it.power != Power.None) {        // power diamond, drawn as a cut diamond
                    Color pw = Loot.Def(it.power).color; pw.a = 1f;
                    // The diamond sits at the bottom-left, raised by the footer; the navy diamond
                    // one unit larger shows as an outline round the power colour.
                    Vector2 dc = new Vector2(r.x + 9f, r.yMax - 10f - footer);
                    UxInventoryParts.Diamond(dc, 4f, UxTokens.Navy900);
                    UxInventoryParts.Diamond(dc, 3f, pw);
                }
                if (it.slot == Slot.Weapon && it.VetTier > 0)  // veteran pips: navy seat, gold mark
                    for (int k = 0; k < it.VetTier; k++) {
                        UxDraw.Fill(new Rect(r.xMax - 8f - k * 5, r.yMax - 19f - footer, 3f, 8f), UxTokens.Navy900);
                        UxDraw.Fill(new Rect(r.xMax - 7f - k * 5, r.yMax - UxPauseSessionTitle - footer, 1f, 6f), UxTokens.Gold);
                    }
                Item eq = p.inv.Equipped(it.slot);
                // The upgrade arrow needs a grid cell, a different item already equipped in that
                // slot, a usable item and a score more than 2% higher; against an equipped score
                // of 100, the item must beat 102.
                if (!equip && eq != null && eq != it && it.CanUse(p.cls) && it.Score() > eq.Score() * 1.02f) {
                    // The bob is floored to whole pixels and ranges from -2 to +1.
                    float yw = Mathf.Floor(Mathf.Sin(Time.unscaledTime * 5f) * 1.5f);
                    float px = UxDraw.Hair, ax = r.xMax - 13f, ay = r.y + 5f + yw;
                    // The first pass draws the chevron in navy, offset by one hair pixel as a
                    // stroke, and the second pass draws it in green on top.
                    for (int k = 0; k < 2; k++) {                   // filled chevron with a navy stroke
                        float sx = k == 0 ? px : 0f;
                        var gg = k == 0 ? UxTokens.Navy900 : UxTokens.Success;
                        UxDraw.Fill(new Rect(ax + 3 + sx, ay + sx, 2, 2), gg);
                        UxDraw.Fill(new Rect(ax + 1 + sx, ay + 2 + sx, 6, 2), gg);
                        UxDraw.Fill(new Rect(ax - 1 + sx, ay + 4 + sx, 10, 2), gg);
                        UxDraw.Fill(new Rect(ax + 2 + sx, ay + 6 + sx, 4, 4), gg);
                    }
                    return;
                }
            } else if (empty.HasValue) {
                // Empty-slot glyphs are looked up by the slot enum's value; with no glyph table,
                // nothing is drawn.
                Texture2D eg = slotIcons != null ? slotIcons[(int)empty.Value] : null;
                if (eg) {
                    Color c2 = GUI.color; GUI.color = new Color(1, 1, 1, 0.16f * fa);
                    float ep = Mathf.Round(r.width * 0.24f);
                    // The glyph is drawn at 16% of the current alpha and raised by 45% of the
                    // footer so it stays clear of the footer text.
                    GUI.DrawTexture(new Rect(r.x + ep, r.y + ep - footer * 0.45f, r.width - ep * 2, r.height - ep * 2), eg);
                    GUI.color = c2;
                    return;
                }
            } else {
                // A cell with neither an item nor a slot type gets the plus placeholder.
                UxInventoryParts.EmptyPlus(r, pressed);
            }
        }

        // The item panel: Backpack | Stash tabs, page tabs, SORT and SELL on one row, the grid below
        // it, and the sheet under that.
        void UxInvItems(Player p, Rect right, bool compact, bool stashHere, bool stashDeposit, bool reduce, float alpha, Event e) {
            UxDraw.Panel(right, compact ? 1f : 1.25f);
            Rect box = UnityEngine.Rect.MinMaxRect(right.x + 6f, right.y + 6f, right.xMax - 6f, right.yMax - 6f);
            // Tabs row on top; the grid takes as many rows and columns as fit at the slot pitch,
            // shrinking the cells rather than blanking the grid.
            const float slot = UxSdBar, pitch = UxTabsButtonH;
            // The grid height is the box minus the 44px tab row, 4px gaps above and below the
            // grid, and 50px kept for the sheet.
            float available = box.height - 44f - 8f - 50f;
            // Adding one gap before dividing allows for the last row having no trailing gap; with
            // 300px available and a 52px pitch, floor(304/52) gives 5 rows.
            int rows = Mathf.Max(1, Mathf.FloorToInt((available + 4f) / pitch));
            int perPage = Mathf.Max(1, Mathf.FloorToInt((box.width + 4f) / pitch));
            // Cells never exceed the nominal slot size, but they shrink when the computed rows or
            // columns would otherwise overflow.
            float cell = Mathf.Floor(Mathf.Min(slot, Mathf.Min(
                (available - (rows - 1) * 4f) / rows, (box.width - (perPage - 1) * 4f) / perPage)));
            float gw = perPage * cell + (perPage - 1) * 4f, gh = rows * cell + (rows - 1) * 4f;
            Rect row = new Rect(box.x, box.y, box.width, 44f);
            // The grid is centred horizontally in the box.
            Rect g = UxDraw.Snap(new Rect(box.x + Mathf.Floor((box.width - gw) / 2f), row.yMax + 4f, gw, gh));
            // The sheet strip closing the panel, under the grid.
            Rect note = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(box.x, g.yMax + 4f, box.xMax, box.yMax));
            bool showStash = invStashTab;
            List<Item> src = showStash ? p.inv.stash : p.inv.bag;
            // Bag pages hold 30 cells: ceil(count/30), at least 4 for VIP and 1 otherwise, so 45
            // items without VIP gives 2 pages and 60 cells; only the first 30 bag cells are
            // unlocked without VIP, while the stash and VIP bags have no limit.
            int souls = Mathf.Max(Entitlements.Vip ? 4 : 1, (p.inv.bag.Count + 30 - 1) / 30),
                total = showStash ? 40 : souls * 30, unlocked = showStash || Entitlements.Vip ? int.MaxValue : 30;
            // Grid pages are the ceiling of total over cells per page, for example 60 cells at 24
            // per page gives 3.
            int countPage = Mathf.Max(1, perPage * rows), pages = Mathf.Max(1, (total + countPage - 1) / countPage);
            // The saved page is clamped because the page count can shrink when the panel resizes
            // or the bag empties.
            int page = Mathf.Clamp(showStash ? uxInvStashView : uxInvBagView, 0, pages - 1);

            // Tabs row geometry first, so the widths below know what they have to fit.
            float pixel = compact ? 1.25f : 1.5f;
            float stationaryPixel = 1.25f;
            float gap = 6f;
            string c0 = p.inv.bag.Count + " / " + Inventory.BagSize, c1 = p.inv.stash.Count + " / " + 40;
            // The stash segment has zero width when no stash is at hand, so it takes no room in
            // the fit.
            float seg0 = UxInvSegW("BACKPACK", c0, pixel), seg1 = stashHere ? UxInvSegW("STASH", c1, pixel) : 0f;
            bool showSell = !showStash;
            LoadSellPrefs();
            // Fit order: SORT/SELL go icon-only first, then the page tabs give way to a pager, then
            // both; whatever still overflows comes out of the tab segments.
            float sortTextW = Mathf.Max(44f, Mathf.Ceil(UxFont.DisplayWidth("SORT", stationaryPixel) + 20f));
            float sellTextW = Mathf.Max(44f, Mathf.Ceil(UxFont.DisplayWidth("SELL", stationaryPixel) + 20f));
            // Each roman page tab is 44px with a 4px gap, matching the 48px step used when drawing
            // them.
            float tabsW = pages > 1 ? pages * 44 + (pages - 1) * 4 : 0;
            // The pager's middle is sized to the widest possible label, "pages/pages", so it does
            // not jitter as the page changes.
            float mid = Mathf.Max(UxHdAccount, Mathf.Ceil(UxFont.Width(pages + "/" + pages, 13, true) + 10f));
            float pagerW = pages > 1 ? 44f + mid + 44f : 0f;
            bool textSort, textPages;
            // Need returns the full row width for a given choice of text or icon buttons and of
            // page tabs or pager.
            float Need(bool text, bool bk) {
                return seg0 + seg1 + (pages > 1 ? gap + (bk ? tabsW : pagerW) : 0f)
                    + gap + (text ? sortTextW : 44f) + (showSell ? gap + (text ? sellTextW : 44f) : 0f);
            }
            // Roman tabs are only possible when there is a numeral for every page.
            bool canBk = pages <= UxInvRoman.Length; textSort = true; textPages = canBk;
            if (Need(true, textPages) > row.width) {
                if (canBk && Need(false, true) <= row.width) textSort = false;
                else if (Need(true, false) <= row.width) textPages = false;
                else { textSort = false; textPages = false; }
            }
            // Any overflow left after the fallbacks is taken from the tab segments in proportion,
            // with a 44px floor; segments of 300px over by 60 are scaled by 0.8.
            float over = Need(textSort, textPages) - row.width;
            if (over > 0f) {                 // the tab segments give up the rest
                float segs = seg0 + seg1, scale2 = Mathf.Max((segs - over) / segs, 0f);
                seg0 = Mathf.Max(44f, Mathf.Floor(seg0 * scale2));
                if (seg1 > 0f) seg1 = Mathf.Max(44f, Mathf.Floor(seg1 * scale2));
            }
            Rect ss0 = new Rect(row.x, row.y, seg0, 44f), ss1 = new Rect(ss0.xMax, row.y, seg1, 44f);
            Color b0 = p.inv.bag.Count >= Inventory.BagSize ? UxTokens.Danger : UxTokens.Muted;   // full counts turn red
            Color b1 = p.inv.stash.Count >= 40 ? UxTokens.Danger : UxTokens.Muted;
            UxInventoryParts.Segment(UxInvInset(ss0, 0, 2), "BACKPACK", c0, !showStash,
                stashHere ? UxInvState(ss0, true) : UxDraw.State.Normal, b0, pixel, stashHere);
            if (stashHere) {
                UxInventoryParts.Segment(UxInvInset(ss1, 0, 2), "STASH", c1, showStash,
                    UxInvState(ss1, true), b1, pixel, true);
                // Only the inactive segment reacts to a click, and switching restarts the grid
                // fade through uxInvPageAt.
                if (showStash && UxInvClick(ss0)) { invStashTab = false; uxInvPageAt = Time.unscaledTime; Sfx.Play("ui", 0.5f, 0.08f); }
                else if (!showStash && UxInvClick(ss1)) { invStashTab = true; uxInvPageAt = Time.unscaledTime; Sfx.Play("ui", 0.5f, 0.08f); }
            }
            float x = (stashHere ? ss1.xMax : ss0.xMax) + gap;
            if (pages > 1) {
                if (textPages) {
                    for (int ti = 0; ti < pages; ti++) {
                        Rect t = new Rect(x + ti * 48, row.y, 44, 44);
                        // A page tab shows as a stub when its first cell is already locked; with
                        // 24 cells per page and 30 unlocked, page 2 starting at 48 is a stub but
                        // page 1 starting at 24 is not.
                        bool stub = ti * countPage >= unlocked;
                        UxInventoryParts.PageTab(UxInvInset(t, 2, 2), Loc.Raw(UxInvRoman[ti]), ti == page, stub,
                            UxInvState(t, true), compact ? 1.5f : 1.75f);
                        if (ti != page && UxInvClick(t)) { page = ti; uxInvPageAt = Time.unscaledTime; Sfx.Play("ui", 0.4f, 0.08f); }
                    }
                } else {
                    Rect prev = new Rect(x, row.y, 44f, 44f), mid2 = new Rect(prev.xMax, row.y, mid, 44f), next = new Rect(mid2.xMax, row.y, 44, 44);
                    // Each pager arrow is enabled only when there is a page in that direction, and
                    // the click checks below repeat the same bound.
                    UxInventoryParts.IconButton(UxInvInset(prev, 2, 2), "back", UxInvState(prev, page > 0), false, stationaryPixel, true);
                    UxFont.Text(mid2, Loc.Raw((page + 1) + "/" + pages), 13, UxTokens.Ivory, TextAnchor.MiddleCenter, true);
                    UxInventoryParts.IconButton(UxInvInset(next, 2, 2), "next", UxInvState(next, page < pages - 1), false, stationaryPixel);
                    if (page > 0 && UxInvClick(prev)) { page--; uxInvPageAt = Time.unscaledTime; Sfx.Play("ui", 0.4f, 0.08f); }
                    else if (page < pages - 1 && UxInvClick(next)) { page++; uxInvPageAt = Time.unscaledTime; Sfx.Play("ui", 0.4f, 0.08f); }
                }
            }
            // The clamped or newly chosen page is saved back to whichever tab is showing.
            if (showStash) uxInvStashView = page; else uxInvBagView = page;
            float rx = row.xMax;
            if (showSell) {
                // SELL sits rightmost, SORT to its left
                float sw = textSort ? sellTextW : 44f;
                Rect sell = new Rect(rx - sw, row.y, sw, 44f);
                bool hasBag = p.inv.bag.Count > 0;
                if (textSort) UxDraw.Button(UxInvInset(sell, 0, 2), "SELL", UxDraw.Kind.Secondary, UxInvState(sell, hasBag), stationaryPixel);
                else UxInventoryParts.IconButton(UxInvInset(sell, 2, 2), "coin", UxInvState(sell, hasBag), false, 1.5f, true);
                // Opening the sell sheet resets its open timer, arm-all time and pending question.
                if (hasBag && UxInvClick(sell)) { sellOpen = true; sellOpenT = 0f; sellArmedAllAt = -9f; sellAsk = null; Sfx.Play("ui", 0.5f, 0.08f); }
                rx = sell.x - gap;
            }
            float keyW = textSort ? sortTextW : 44f;
            Rect sortR = new Rect(rx - keyW, row.y, keyW, 44f);
            // Sorting is offered only when the shown list has at least two items.
            bool hasItems = src.Count > 1;
            if (textSort) UxDraw.Button(UxInvInset(sortR, 0, 2), "SORT", UxDraw.Kind.Secondary, UxInvState(sortR, hasItems), stationaryPixel);
            else UxInventoryParts.IconButton(UxInvInset(sortR, 2, 2), "sort", UxInvState(sortR, hasItems), false, 1.5f);
            if (hasItems && UxInvClick(sortR)) { SortItems(src); Sfx.Play("ui", 0.5f, 0.08f); }
            // Page change: the grid fades back in over a short decelerating ramp.
            float soul = reduce ? 1f : UxMotion.Decelerate(UxMotion.Progress(uxInvPageAt, 0.12f));
            Color gold = GUI.color;
            // The fade multiplies the existing GUI alpha and is undone after the loop.
            GUI.color = new Color(1f, 1f, 1f, gold.a * soul);
            for (int i = 0; i < countPage; i++) {
                int idx = page * countPage + i;
                // Cell indices stop at the page's total, so the last page can be partly filled.
                if (idx >= total) break;
                Rect r = UxDraw.Snap(new Rect(g.x + (i % perPage) * (cell + 4), g.y + (i / perPage) * (cell + 4), cell, cell));
                Item it = idx < src.Count ? src[idx] : null;
                // Only cells past the unlock limit that hold no item are drawn locked; items
                // sitting there still draw and respond.
                if (idx >= unlocked && it == null) { UxInventoryParts.SlotFrame(r, null, false, false, true); continue; }  // locked
                bool hov = r.Contains(mouse);
                // A cell counts as pressed only while the pointer is held down over it.
                UxInvSlot(r, it, null, p, it != null && invSel == it, false, hov && GameInput.UiPointerHeld, 0f);
                if (it != null) {
                    if (!showStash && !seenItems.Contains(it)) {      // bag first-seen: bobbing gold NEW tag
                        // Adding the index to the sine phase makes neighbouring NEW tags bob out
                        // of step.
                        float yw = Mathf.Floor(Mathf.Sin(Time.unscaledTime * 4f + idx) * 1.2f) * UxDraw.Hair;
                        UxFont.Display(new Rect(r.x, r.y + 2f + yw, r.width, UxFont.DisplayHeight(1f) + 2f),
                            "NEW", 1f, UxInventoryParts.Faded(UxTokens.GoldHi), TextAnchor.MiddleCenter, true);
                    }
                    if (hov) {
                        hoverItem = it;
                        if (showStash) {                                          // in the stash: click takes it out
                            // The item leaves the stash only if InvPick accepts the tap.
                            if (LeftTap(e)) { if (InvPick(it)) TakeFromStash(p, it); e.Use(); }
                        } else {                                                  // in the bag: click equips, ctrl stores
                            seenItems.Add(it);        // hovering it marks it seen
                            // Ctrl with a left press is tested before the plain tap, so a
                            // ctrl-click stores the item instead of equipping it.
                            if (e.type == EventType.MouseDown && e.button == 0 && stashDeposit && e.control) {
                                if (!p.inv.ToStash(it)) Log("Your stash is full.", UxTokens.Danger);
                                e.Use();
                            } else if (LeftTap(e)) {                              // click = equip (swaps the old piece to the bag)
                                touchMenuItem = null;
                                if (InvPick(it)) EquipWithFeedback(p, it);
                                e.Use();
                            } else if (LongTap()) {                               // touch: hold a cell, then confirm a sale
                                // A long hold opens the touch menu for this cell and clears any
                                // half-armed right-click sale.
                                touchMenuItem = it; touchMenuAt = r; sellArmed = null;   // any fresh open cancels the old pair
                            } else if (e.type == EventType.MouseDown && e.button == 1) {  // right-click twice to sell
                                // The sale goes through only on a second right-click within 1.5
                                // seconds; the first one arms the item.
                                SellByHand(p, it, ref sellArmed, ref sellArmedAt, 1.5f); e.Use();
                            }
                            // While an item is armed and its 1.5-second window is still open, the
                            // hovered cell shows a danger wash and outline.
                            if (sellArmed == it && Time.unscaledTime - sellArmedAt <= 1.5f) {
                                Color sa = UxTokens.Danger; sa.a = 0.25f;
                                UxDraw.Fill(r, sa);  // 25% wash
                                UxDraw.ChamferOutline(r, UxTokens.Danger, UxDraw.Texel(2f));
                            }
                        }
                    }
                }
            }
            GUI.color = gold;
            // The sheet is drawn after the alpha is restored, so the page fade does not reach it.
            UxInvSheet(p, note, stashDeposit, compact, e);
        }

        // Width of a tab segment: the label or the count, whichever is wider, plus padding.
        float UxInvSegW(string label, string count, float px) {
            // Segments are at least 44px wide, with 16px of padding around the wider of the label
            // and the count.
            return Mathf.Max(44f, Mathf.Ceil(Mathf.Max(UxFont.DisplayWidth(label, px), UxFont.Width(count, 13, true)) + 16f));
        }
        /// <summary>
        /// The inset removes x from both the left and right sides and y from both the top and
        /// bottom.
        /// </summary>
        static Rect UxInvInset(Rect r, float x, float y) { return new Rect(r.x + x, r.y + y, r.width - x * 2f, r.height - y * 2f); }
    }
}
