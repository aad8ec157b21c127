/*
 * Draws the desktop inventory screen in immediate-mode IMGUI: the auto-sell button, the equipment
 * column with eight slots around a turnable hero preview, three gear-set buttons, a level and
 * gear-score plate, an aura tile, a stats table and a wardrobe grid. Each method both draws and
 * handles input in the same pass, reading shared Hud state such as mouse, clicked, invSel,
 * invStats, wardrobeOpen and heroDragging. UxInvDeskLeft routes the left pane: it draws the title
 * and gear sets, then either the wardrobe, or the slots, hero, plate and the aura tile or stats
 * table. Hover and tip results go back into fields such as hoverItem and auraEquipmentHover05.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Auto-sell toggle button: fill and outline follow the interaction state, and while
        /// selling is active a pulsing gold glow and a five-dot comet circle the border; a click
        /// sets autoOpen and restarts autoOpenT from zero.
        /// </summary>
        void UxInvDeskAuto(Player p, Rect ar)
        {
            bool vip = Entitlements.Vip, sell = AutoSell.Active;
            float h = UxDraw.Hair, dm = UxDesk3Parts.Texel(2f, 2f);
            var st = UxInvState(ar, true);
            // Unscaled time keeps the pulse running while timeScale is zero; phase swings 0..1
            // with a period of 2π/2.42, about 2.6 s, and sits at 0.5 when the sine is 0.
            float phase = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.42f);
            UxDraw.Chamfer(ar, st == UxDraw.State.Pressed ? UxTokens.Navy700 : st == UxDraw.State.Hover ? UxTokens.Navy800 : UxTokens.Navy900, h * 2f);
            if (sell)
            {
                var glow = UxTokens.Gold; glow.a = 0.18f + 0.22f * phase;
                // The outer glow outline grows the rect by three hairlines on every side, and its
                // alpha ranges from 0.18 to 0.40 with phase.
                UxDraw.ChamferOutline(new Rect(ar.x - h * 3f, ar.y - h * 3f, ar.width + h * 6f, ar.height + h * 6f), glow, h);
                UxDraw.ChamferOutline(ar, Color.Lerp(UxTokens.GoldLo, UxTokens.GoldHi, phase), h);
                // pathPhase runs 0 to 1 every 2.6 seconds, so the comet makes one lap of the
                // perimeter in that time.
                float pathPhase = Mathf.Repeat(Time.unscaledTime / 2.6f, 1f);
                for (int i = 0; i < 5; i++)
                {
                    // Each trailing dot sits 0.005 of the perimeter behind the one before it, and
                    // Repeat wraps the value so the trail crosses the start point cleanly, e.g.
                    // pathPhase 0.002 with i = 1 gives 0.997.
                    Vector2 q = Perimeter(ar, Mathf.Repeat(pathPhase - i * 0.005f, 1f));
                    // Alphas fall 1.0, 0.8, 0.6, 0.4, 0.2 down the trail; the head dot is 3 texels
                    // wide and the rest are 2.
                    var col = UxTokens.GoldHi; col.a = 1f - i * 0.2f;
                    float sp = UxDraw.Texel(i == 0 ? 3 : 2);
                    UxDraw.Fill(new Rect(q.x - sp / 2f, q.y - sp / 2f, sp, sp), col);
                }
            }
            else UxDraw.ChamferOutline(ar, st == UxDraw.State.Hover ? vip ? UxTokens.Gold : UxTokens.Violet300 : UxTokens.Steel, h);
            var gcol = GUI.color;
            // With VIP and AutoSell.On set but AutoSell.Active false, the gem is drawn at 60% of
            // the current alpha; GUI.color is restored right after so the label is not faded.
            if (vip && AutoSell.On && !sell) GUI.color = new Color(1f, 1f, 1f, gcol.a * 0.6f);
            // The width is always measured from "gemgold", even when "gemoff" is shown, so the
            // label does not shift when the icon changes.
            float gw = UxInventoryParts.Size("gemgold").x * UxDraw.Texel(dm);
            UxInventoryParts.Icon(new Vector2(ar.x + 14f + gw / 2f, ar.center.y), !vip || AutoSell.On ? "gemgold" : "gemoff", dm);
            GUI.color = gcol;
            // The label starts 10 px past the gem, and for non-VIP players its right edge leaves
            // room for the VIP tag drawn next.
            UxVipDeskParts.Display(UnityEngine.Rect.MinMaxRect(ar.x + 14f + gw + 10f, ar.y, ar.xMax - 8f - (vip ? 0f : UxDesk3Parts.VipTagReserve()), ar.yMax), "AUTO-SELL", 1.75f, sell ? UxTokens.GoldHi : vip ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleLeft, true);
            if (!vip) UxDesk3Parts.VipTag(ar);
            if (ar.Contains(mouse))
            {
                // There are three tooltip texts: a VIP pitch, a live summary with this session's
                // sold count and gold, or a hint that selling is off.
                string msg = !vip ? "Auto-sell (VIP)\nThe drops you choose turn into gold as you pick them up."
                    : sell ? "Auto-sell is on\n" + AutoSellSummary() + "\nThis session: " + AutoSell.SessionCount + " sold, +" + GroupedCount(AutoSell.SessionGold) + " gold"
                    : "Auto-sell is off\nClick to choose what is sold automatically.";
                InvTip(new Vector2(ar.x - UxSdTextMin, ar.yMax + 8f), msg);
            }
            if (UxInvClick(ar)) { autoOpen = true; autoOpenT = 0f; Sfx.Play("ui", 0.5f, 0.08f); }
        }

        void UxInvDeskLeft(Player p, Rect s, Rect P, Event e, float viewAlpha, Color baseColor)
        {
            float gl = UxDesk3Parts.Texel(1.5f, 2f), rl = UxDesk3Parts.Texel(1.25f, 1f);
            var title = new Rect(s.x + 16f, P.y + 88f, s.width - 32f, 44f);
            UxInvDeskGearSets(p, new Vector2(title.x, title.center.y - UxPauseSessionTitle), e);
            UxDesk3Parts.GemTitle(new Rect(s.x + 170f, title.y, s.width - 340f, title.height), wardrobeOpen ? "WARDROBE" : "EQUIPMENT", 2.25f, TextAnchor.MiddleCenter, gl);
            UxDesk3Parts.LeadRule(s.x + UxSdSep, s.xMax - UxSdSep, P.y + 140f, rl);
            // Everything drawn from here on takes baseColor with its alpha scaled by viewAlpha;
            // the title and rule above are drawn before this tint.
            GUI.color = new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * viewAlpha);
            // The wardrobe replaces the slots, hero, plate and aura entirely, so the method
            // returns early.
            if (wardrobeOpen) { UxInvDeskWardrobe(p, s, P); return; }

            float selectionWave = (Mathf.Sin(Time.unscaledTime * 3f) + 1f) * 0.5f;
            for (int side = 0; side < 2; side++)
                for (int i = 0; i < 4; i++)
                {
                    Slot slot = side == 0 ? leftSlots[i] : rightSlots[i];
                    // Left slots sit UxHdAccount in from the left edge and right slots mirror
                    // them; rows are 156 px apart starting at P.y + 154, so i = 3 lands at P.y +
                    // 622.
                    var r = new Rect(side == 0 ? s.x + UxHdAccount : s.xMax - UxHdAccount - 104f, P.y + 154f + i * 156, 104f, 104f);
                    Item it = p.inv.Equipped(slot);
                    bool hover = r.Contains(mouse);
                    // Requiring a non-null item keeps an empty slot from matching a null invSel.
                    bool sel = it != null && invSel == it;
                    UxInvSlot(r, it, slot, p, sel, true, hover && GameInput.UiPointerHeld, 0f);
                    if (sel) UxInventoryParts.SelectCorners(r, selectionWave);
                    UxVipDeskParts.Display(new Rect(r.x - 24f, r.yMax + 6f, 152f, 16f), Loot.SlotName(slot, p.cls).ToUpperInvariant(), 1.75f, hover || sel ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleCenter, true);
                    // Empty slots still get their frame and name label but take no hover or input.
                    if (it == null) continue;
                    if (hover)
                    {
                        hoverItem = it;
                        // Since && binds tighter than ||, either a right-button MouseDown or a
                        // long tap unequips; LongTap is checked whatever the event type.
                        if (e.type == EventType.MouseDown && e.button == 1 || LongTap())
                        {
                            p.inv.Unequip(slot);
                            e.Use();
                        }
                        else if (LeftTap(e))
                        {
                            InvPick(it);
                            e.Use();
                        }
                    }
                }
            var heroSpot = new Rect(s.x + 152f, P.y + 146f, s.width - 304f, 566f);
            var heroStand = new Rect(s.x + 142f, P.y + 564f, 144f, 144f);
            Texture heroTex = null;
            // In stats view the stage is only held and heroTex stays null; otherwise a render is
            // requested at the spot's size scaled by ui.
            if (invStats) heroStage.Hold(p);
            else heroTex = heroStage.Request(p, new Vector2(heroSpot.width * ui, heroSpot.height * ui));
            if (!invStats)
            {
                // Until the stage is ready, the feet default to the horizontal centre, 18 px above
                // the spot's bottom; feet.y is a fraction of height measured up from yMax, so
                // stand.y = yMax - 18.
                var feet = heroStage.Ready ? heroStage.FeetViewport : new Vector2(0.5f, 18f / heroSpot.height);
                var stand = new Vector2(heroSpot.x + feet.x * heroSpot.width, heroSpot.yMax - feet.y * heroSpot.height);
                // fade carries the viewAlpha tint, so the glow layers fade along with the pane.
                float fade = GUI.color.a;
                for (int layer = 0; layer < 3; layer++)
                {
                    // The three violet layers shrink and move down per layer: 400×470, 310×370 and
                    // 220×270, each 40 px lower than the last, at 2.4% alpha.
                    float w = 400 - layer * 90, ht = 470 - layer * 100;
                    var a = UxTokens.Tint(UxTokens.Violet500); a.a = 0.024f * fade;
                    DrawEllipse(new Rect(heroSpot.center.x - w / 2f, heroSpot.y + 70f + layer * 40, w, ht), discTex, a);
                }
                // The shadow (330 wide) and the ember ring (220 wide) are centred on the stand
                // point.
                DrawEllipse(new Rect(stand.x - 165f, stand.y - MobileTrackDivider, 330f, UxTabsButtonH), discTex, new Color(0f, 0f, 0f, 0.5f * fade));
                var ring = UxTokens.Tint(UxTokens.Violet300); ring.a = 0.3f * fade;
                DrawEllipse(new Rect(stand.x - UxDhudWing, stand.y - 22f, 300f, 44f), ringTex, ring);
                var ember = UxTokens.Tint(UxTokens.Gold); ember.a = 0.22f * fade;
                DrawEllipse(new Rect(stand.x - 110f, stand.y - UxDeskReadPx, 220f, UxHdAccount), ringTex, ember);
                // The hero texture is drawn last so it sits over the glow and shadows.
                if (heroTex) GUI.DrawTexture(heroSpot, heroTex, ScaleMode.StretchToFill, true);
            }
            // A drag starts only on a left MouseDown inside the hero spot but outside heroStand,
            // where the aura tile sits; this method sets heroDragging but never clears it.
            if (!invStats && heroSpot.Contains(mouse) && !heroStand.Contains(mouse) && e.type == EventType.MouseDown && e.button == 0)
            {
                heroDragging = true;
            }
            if (heroDragging && e.type == EventType.MouseDrag)
            {
                // The horizontal delta is negated before it turns the hero, so dragging right
                // passes a negative value.
                heroStage.Drag(-e.delta.x);
            }
            // The stats table takes the hero's place, inset from the spot; the "Drag to turn" hint
            // shows only on hover when not dragging and not over the stand.
            if (invStats) UxInvDeskStats(p, new Rect(heroSpot.x + 8f, heroSpot.y + 4f, heroSpot.width - 16f, heroSpot.height - 10f));
            else if (heroSpot.Contains(mouse) && !heroDragging && !heroStand.Contains(mouse))
                UxFont.Text(new Rect(heroSpot.x, heroSpot.yMax - 6f, heroSpot.width, 16f), "Drag to turn", 15, UxTokens.Muted, TextAnchor.MiddleCenter, false, 13);

            // The 360 px plate is centred on the pane, with x rounded to a whole pixel.
            var plate = new Rect(Mathf.Round(s.center.x - 180f), P.y + 724f, 360f, 66f);
            UxInvDeskPlate(p, plate);
            // The aura tile is not drawn in stats view, so its hover and tip flags are cleared
            // here to keep values from an earlier frame from lingering.
            if (invStats) { auraEquipmentHover05 = auraEquipmentTip05 = false; return; }
            UxInvDeskAura(heroStand, e);
        }

        /// <summary>
        /// Three gear-set buttons, 40 px wide on a 46 px pitch; only VIP players can save or wear
        /// sets.
        /// </summary>
        void UxInvDeskGearSets(Player p, Vector2 at, Event e)
        {
            bool vip = Entitlements.Vip;
            for (int i = 0; i < 3; i++)
            {
                var r = UxDraw.Snap(new Rect(at.x + i * 46, at.y, 40f, 36f));
                // A set counts as on only for VIP players who have it stored; "on" sets get a
                // violet underline bar.
                bool on = vip && GearSets.Has(p, i), hover = r.Contains(mouse);
                UxInventoryParts.NavyPlate(r, UxInvState(r, true), false);
                UxVipDeskParts.Display(r, (i + 1).ToString(), 2f, !vip ? UxTokens.Steel : on ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleCenter, vip);
                if (on) UxDraw.Fill(new Rect(r.x + UxDraw.Hair * 6f, r.yMax - UxDraw.Texel(3f) - UxDraw.Hair * 3f, r.width - UxDraw.Hair * 12f, UxDraw.Texel(3f)), UxTokens.Violet500);
                if (!hover) continue;
                InvTip(new Vector2(at.x, r.yMax + 8f), !vip ? "Gear sets - VIP" : on ? "Click: wear  -  Shift+click: save" : "Shift+click to save what you wear");
                // Each action clears clicked to consume the click. Non-VIP clicks open the VIP
                // offer. For VIP, shift-click or a long tap saves, and that test comes before
                // wear, so shift-clicking a stored set overwrites it. A plain click wears the set,
                // and the character is saved online only when at least one item moved.
                if (!vip) { if (clicked && clickButton == 0) { clicked = false; OpenVip(1); } }
                else if (clicked && clickButton == 0 && e.shift || LongTap()) { clicked = false; GearSets.Store(p, i); Log("Gear set " + (i + 1) + " saved.", IC.violetHi); Sfx.Play("ui", 0.6f, 0.08f); }
                else if (clicked && clickButton == 0 && on) { clicked = false; int moved = GearSets.Wear(p, i); Log(moved > 0 ? "Gear set " + (i + 1) + ": " + moved + " item(s) swapped." : "Gear set " + (i + 1) + " is already on (or its items are gone).", IC.violetHi); if (moved > 0) { Sfx.Play("pickup", 0.7f, 0.08f); Online.SaveChar(); } }
            }
        }

        /// <summary>
        /// Character plate: portrait, level, kit title in the class accent colour, a divider, and
        /// the gear score under a power caption.
        /// </summary>
        void UxInvDeskPlate(Player p, Rect r)
        {
            bool hover = r.Contains(mouse);
            UxDraw.Plate(r, hover ? UxTokens.Selected : UxTokens.Navy900, UxTokens.Navy700, UxTokens.Navy900, hover ? UxTokens.Violet300 : UxTokens.Violet700);
            var portrait = Icons.Portrait(p.cls);
            var pf = UxDraw.Snap(new Rect(r.x + UxSdSep, r.y + 10f, 46f, 46f));
            if (portrait) GUI.DrawTexture(pf, portrait, ScaleMode.ScaleToFit, true);
            // The class index is clamped so a value outside the accent table uses its first or
            // last colour.
            Color accent = classAccent[Mathf.Clamp((int)p.cls, 0, classAccent.Length - 1)];
            UxFont.Text(new Rect(r.x + UxHdAccount + 40f, r.y + 7f, 146f, 28f), Loc.Raw(Loc.T("LV") + " " + p.level), 22, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 15);
            UxFont.Text(new Rect(r.x + UxHdAccount + 40f, r.y + 35f, 146f, 24f), p.kit.Title, 16, accent, TextAnchor.MiddleLeft, false, 13);
            UxDraw.VLine(r.x + 222f, r.y + UxSdSep, r.yMax - UxSdSep, UxTokens.Steel);
            UxFont.TextFirstFit(new Rect(r.x + 232f, r.y + 6f, 118f, 20f), UxInvDeskPowerWords, 14, UxTokens.Muted, TextAnchor.MiddleCenter, false, 13);
            // Gear score is rounded to an int before RegionHudCount formats it.
            UxFont.Text(new Rect(r.x + 232f, r.y + 27f, 118f, 32f), Loc.Raw(RegionHudCount(Mathf.RoundToInt(GearScore(p)))), 26, UxTokens.Violet300, TextAnchor.MiddleCenter, true, 15);
            if (hover) InvTip(new Vector2(r.x, r.yMax + 6f), "Gear Score\nThe summed power of everything you wear");
        }

        /// <summary>
        /// Aura tile drawn over the hero stand, with its label under it; it records hover, a
        /// tooltip anchor and tap state for use elsewhere.
        /// </summary>
        void UxInvDeskAura(Rect hit, Event e)
        {
            var a = UxDraw.Snap(new Rect(hit.x + 24f, hit.y + 8f, 96f, 96f));
            var state = VipAuraAccount05.Current;
            bool owned = state != null && state.owned;
            // Equipped styling needs account data that is fresh and error-free; with stale data an
            // owned aura shows the violet border but no gold border or diamond.
            bool current = VipAuraAccount05.Fresh && string.IsNullOrEmpty(VipAuraAccount05.Error);
            bool equipped = owned && current && state.equipped;
            Color border = equipped ? UxTokens.Gold : owned ? UxTokens.Violet300 : UxTokens.Steel;
            bool hover = hit.Contains(mouse);
            float h = UxDraw.Hair;

            UxDraw.Chamfer(a, hover ? UxTokens.Navy700 : UxTokens.Navy900, h * 2f);
            // A lighter band fills the top 40% of the tile inside the chamfer.
            UxDraw.Fill(new Rect(a.x + h * 2f, a.y + h * 2f, a.width - h * 4f, Mathf.Round(a.height * 0.4f)), UxTokens.Navy800);
            UxDraw.ChamferOutline(a, border, h);
            UxDraw.ChamferOutline(new Rect(a.x + h, a.y + h, a.width - h * 2f, a.height - h * 2f), Color.Lerp(border, UxTokens.Navy900, 0.45f), h);
            VipIcon(Inset03(a, 20f, 20f), "flame", false);
            if (equipped) UxInventoryParts.Diamond(new Vector2(a.xMax - 11f, a.y + 11f), 5f, UxTokens.GoldHi);
            UxVipDeskParts.Display(new Rect(hit.x, a.yMax + 6f, hit.width, 16f), "AURA", 1.75f, owned ? border : UxTokens.Muted, TextAnchor.MiddleCenter, true);

            auraEquipmentHover05 = hover;
            // The anchor goes through GUI.matrix, which turns GUI coordinates into screen
            // coordinates.
            if (hover) auraTipAnchor05 = GUI.matrix.MultiplyPoint(new Vector3(hit.xMax + 8f, hit.y, 0f));
            // A tap on the tile raises the tip flag and consumes the event.
            if (hover && LeftTap(e)) { auraEquipmentTip05 = true; e.Use(); }
        }

        /// <summary>
        /// Character stats table: names and vals are parallel arrays, so an entry added to one
        /// needs its pair at the same index in the other.
        /// </summary>
        void UxInvDeskStats(Player p, Rect r)
        {
            r = UxDraw.Snap(r);
            UxDraw.Fill(r, UxTokens.Navy900);
            UxDraw.Frame(r, UxTokens.Steel, UxDraw.Hair);
            UxDraw.Brackets(r, UxDesk3Parts.Texel(1.25f, 2f));
            UxDesk3Parts.GemTitle(new Rect(r.x + 16f, r.y + 10f, r.width - 32f, 32f), "CHARACTER", 2f, TextAnchor.MiddleLeft, UxDesk3Parts.Texel(1.25f, 2f));
            UxDraw.HLine(r.x + UxSdSep, r.xMax - UxSdSep, r.y + 50f, UxTokens.Steel);
            string[] names = { "Weapon damage", "Damage", "Attack speed", "Crit chance", "Crit damage", "Armor", "Life", "Life per sec", "Cooldowns", "Move speed", "Fire / Frost / Arcane", "Gold find", "Magic find" };
            // Multipliers appear as percent gains, e.g. DmgMul 1.25 becomes "+25%", CritMul 1.5
            // becomes "x1.50" and Cdr 0.2 becomes "-20%".
            string[] vals = { Mathf.RoundToInt(p.WeaponDamage).ToString(), "+" + Mathf.RoundToInt((p.DmgMul - 1f) * 100f) + "%", "+" + Mathf.RoundToInt((p.AtkSpd - 1f) * 100f) + "%", UxFormat.Num(p.CritChance * 100f, "0.#") + "%", "x" + UxFormat.Num(p.CritMul, "0.00"), Mathf.RoundToInt(p.armor).ToString(), Mathf.RoundToInt(p.maxHp).ToString(), UxFormat.Num(p.Regen, "0.#"), "-" + Mathf.RoundToInt(p.Cdr * 100f) + "%", "+" + Mathf.RoundToInt((p.MoveMul - 1f) * 100f) + "%", Mathf.RoundToInt(p.FirePct * 100f) + " / " + Mathf.RoundToInt(p.FrostPct * 100f) + " / " + Mathf.RoundToInt(p.ArcanePct * 100f) + "%", "+" + Mathf.RoundToInt(p.GoldFind) + "%", "+" + Mathf.RoundToInt(p.MagicFind) + "%" };
            // Row height is the room left below the header split over 13 rows, capped at
            // UxPauseSessionTile and floored; 480 px of room gives 36.92 before the cap.
            float ry = r.y + 58f, rowH = Mathf.Floor(Mathf.Min(UxPauseSessionTile, (r.yMax - 8f - ry) / names.Length));
            // Even rows get a stripe. The value column is its measured bold width plus 4 px,
            // capped at 40% of the row, and the name rect is shortened by that width.
            for (int i = 0; i < names.Length; i++) { var row = UxDraw.Snap(new Rect(r.x + 10f, ry, r.width - 20f, rowH - 2f)); if (i % 2 == 0) UxDraw.Fill(row, UxTokens.Navy800); float vw = Mathf.Min(row.width * 0.4f, Mathf.Ceil(UxFont.Width(vals[i], 17, true)) + 4f); UxFont.Text(new Rect(row.x + 10f, row.y, row.width - vw - UxHdAccount, row.height), names[i], 16, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13); UxFont.Text(new Rect(row.xMax - 10f - vw, row.y, vw, row.height), Loc.Raw(vals[i]), 17, UxTokens.Ivory, TextAnchor.MiddleRight, true, 13); ry += rowH; }
        }
        /// <summary>
        /// Wardrobe grid: one row for each of the first six Slot values, each with an OWN button
        /// and then swatches of collected looks to wear instead.
        /// </summary>
        void UxInvDeskWardrobe(Player p, Rect s, Rect P)
        {
            float top = P.y + 152f;
            // The height from top down to MobileTouch above the pane bottom is split into six
            // rows, floored to whole pixels.
            float rowH = Mathf.Floor((s.yMax - MobileTouch - top) / 6);
            for (int i = 0; i < 6; i++)
            {
                Slot slot = (Slot)i;
                List<Item> looks = Wardrobe.Looks(p, slot);
                int chosen = Wardrobe.Chosen(p, slot);
                var row = UxDraw.Snap(new Rect(s.x + 20f, top + i * rowH, s.width - 40f, rowH - 8f));
                UxDraw.Fill(row, UxTokens.Navy900);
                UxVipDeskParts.Display(new Rect(row.x + UxSdSep, row.y + 4f, 180f, UxPauseSessionTitle), Loot.SlotName(slot, p.cls).ToUpperInvariant(), 1.75f, UxTokens.Muted, TextAnchor.MiddleLeft, true);
                float cd = Mathf.Min(UxCdBar, row.height - UxHdAccount);
                float fy = row.y + 24f, x = row.x + UxSdSep;
                var own = UxDraw.Snap(new Rect(x, fy, cd + 36f, cd));
                // A negative chosen index means the slot shows the equipped item's own look; OWN
                // stores -1.
                bool nat = chosen < 0;
                UxInventoryParts.NavyPlate(own, UxInvState(own, true), nat);
                UxVipDeskParts.Display(own, "OWN", 1.75f, nat ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleCenter, nat);
                if (UxInvClick(own)) { Wardrobe.Choose(p, slot, -1); Sfx.Play("ui", 0.5f, 0.08f); }
                x += own.width + 8f;
                for (int j = 0; looks != null && j < looks.Count; j++)
                {
                    Item it = looks[j];
                    var r = UxDraw.Snap(new Rect(x, fy, cd, cd));
                    // Swatches that would cross the row's right margin are not drawn, and the loop
                    // stops there.
                    if (r.xMax > row.xMax - 8f) break;
                    bool on = chosen == j, hover = r.Contains(mouse), usable = it.CanUse(p.cls);
                    Color tint = it.Color; tint.a = 1f;
                    UxInventoryParts.SlotFrame(r, tint, on, hover && GameInput.UiPointerHeld, false);
                    // Looks for another class are drawn at 35% alpha and can't be chosen.
                    var old = GUI.color; if (!usable) GUI.color = new Color(1, 1, 1, old.a * 0.35f);
                    // Any-class items use the player's class icon; the rest use the class they
                    // were made for.
                    var tx = Icons.Item(it, it.anyClass ? p.cls : it.forClass);
                    if (tx) GUI.DrawTexture(new Rect(r.x + 6, r.y + 6, r.width - 12, r.height - 12), tx);
                    GUI.color = old;
                    if (hover)
                    {
                        UxFont.Text(new Rect(row.x + 200f, row.y + 2f, row.width - 212f, 22f), it.name + (usable ? "" : "  (another class)"), 15, tint, TextAnchor.MiddleRight, true, 13);
                        if (usable && UxInvClick(r)) { Wardrobe.Choose(p, slot, j); Sfx.Play("pickup", 0.5f, 0.08f); }
                    }
                    x += cd + 6;
                }
                // An empty or null look list shows the placeholder in the space right of OWN.
                if (looks == null || looks.Count == 0)
                    UxFont.Text(new Rect(x, fy, Mathf.Max(0f, row.xMax - 8f - x), cd), "Looks you find land here", 15, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
            }
            // The footnote spans the pane's bottom edge.
            UxDesk3Parts.Note(new Rect(s.x + 24f, s.yMax - 46f, s.width - MobileTouch, 40f), "Only the look changes - stats, power and the legendary aura come from what you really wear.", 15, UxTokens.Muted, TextAnchor.MiddleCenter, 2);
        }
    }
}
