/*
 * Draws the player's HUD widgets: the timed tip card, the kill-streak banner, the relic skill
 * slot, the healing flask, the power gems and the row of buff and debuff chips, plus enemy health
 * bars, villager name plates and the screen fade. Every method paints with immediate-mode
 * rectangles and pixel text each GUI frame, so each widget is rebuilt from player state every
 * call. Per-frame state that must persist lives in shared fields: the tip queue and its timer, the
 * streak pop, the per-effect peak durations and the per-unit ghost health values. When UxHudOn or
 * UxOvOn is set, the tip, streak and chips hand off to alternate renderers.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
public partial class Hud : MonoBehaviour
{
    // TIP strip: a short card that slides in, holds and slides out. Silent during trials.
    void DrawTip()
    {
        // During a trial the queue is not drained and tipT does not advance, so the current tip
        // resumes where it paused.
        if (Game.Trial) return;
        if (tipNow == null)
        {
            if (tipQueue.Count == 0) return;
            // Only one tip shows at a time; the next one is dequeued only after the current one
            // clears tipNow.
            tipNow = tipQueue.Dequeue(); tipT = 0;
        }
        // tipT runs at half GUI speed, so the 8-unit life of a card lasts about 16 seconds of
        // GuiDt.
        tipT += GuiDt * 0.5f;
        if (tipT > 8) { tipNow = null; return; }
        // Cubic ease-in over the first 0.3 units, full hold, then a linear fade over the last 0.4
        // units; e.g. tipT 0.15 gives 1 - 0.5^3 = 0.875.
        float tipIn = tipT < 0.3f ? 1f - Mathf.Pow(1f - tipT / 0.3f, 3f) : tipT > 7.6f ? (8f - tipT) / 0.4f : 1f;
        var col = Art.Hex(tipNow[2]);
        // tipNow is read as [0] title, [1] localisation key and [2] hex colour.
        string body = Loc.T(tipNow[1]);             // data key -> current display language
        style.wordWrap = true; style.fontSize = 12;
        // The body is measured wrapped at 354 px so the card grows to fit it, and wrap is switched
        // back off because style is shared with other drawing.
        float bh = Mathf.Ceil(style.CalcHeight(new GUIContent(body), 354));
        style.wordWrap = false;
        // Card height is a 26 px title band, the wrapped body and a 12 px bottom margin.
        float hh = 26 + bh + 12;
        // The alternate renderer still reserves the notice area so other notices avoid the card.
        if (UxHudOn) { ReserveNotice10(UxGhTip(tipNow[0], body, col, tipIn, 1f - tipT / 8f)); return; }
        Rect box = TouchControls.Active
            // on touch screens the card drops in from above, clear of the touch controls
            ? new Rect(VW / 2 - 190, 128 - 30 * (1f - tipIn), 380, hh)
            : new Rect(VW - 18 - 380 * tipIn, VH - 330, 380, hh);
        ReserveNotice10(box);
        Rect(new Rect(box.x + 3, box.y + 4, box.width, box.height), new Color(0, 0, 0, 0.4f));
        Rect(box, new Color(0.04f, 0.035f, 0.07f, 0.95f));
        Frame(box, new Color(col.r, col.g, col.b, 0.8f), 1);
        Rect(new Rect(box.x, box.y, 4, box.height), col);
        PixelFont.Draw(box.x + 14, box.y + 10, "NEW  ·  " + tipNow[0].ToUpperInvariant(),
            1.6f, col, false, true, true);
        style.wordWrap = true;
        Text(new Rect(box.x + 14, box.y + 26, box.width - 26, bh + 4), body, 12, Art.Hex("e0d8c8"), TextAnchor.UpperLeft, true);
        style.wordWrap = false;
        // The bottom bar shrinks from full width to zero across the card's 8-unit life.
        Rect(new Rect(box.x + 4, box.yMax - 2, (box.width - 4) * (1f - tipT / 8f), 2), new Color(col.r, col.g, col.b, 0.6f));
    }

    void DrawStreak(Player p, float cx, float y)
    {
        // The banner needs at least a 3-kill streak and a kill within the last 3.5 s; resetting
        // streakShown lets the next streak pop again.
        if (p.streak < 3 || Time.time - p.lastKillT > 3.5f) { streakShown = 0; return; }
        // Each new streak count triggers a pop that decays at 3 per second, about a third of a
        // second.
        if (p.streak != streakShown) { streakShown = p.streak; streakPop = 1f; }
        streakPop = Mathf.Max(0f, streakPop - GuiDt * 3f);

        if (UxOvOn) { UxOvStreak(p, cx, y); return; }
        Color col = p.streak >= 50 ? Art.Hex("ff4a8a")
             : p.streak >= 25 ? Art.Hex("ffb02a")
             : p.streak >= 10 ? Art.Hex("ffd34a")
             : Art.Hex("ffe8b0");
        // Bonus is 2% per kill capped at 25 kills: streak 10 gives +20%, streak 40 gives +50%.
        int bonus = Mathf.Min(p.streak, 25) * 2;
        string label = "STREAK x" + p.streak;
        // Label scale swells from 3.4 back to 2.6 as the pop decays, and the banner width follows
        // the measured label.
        float ss = 2.6f + streakPop * 0.8f;
        float w = PixelFont.Width(label, ss) + 46;
        Rect r = new Rect(Mathf.Round(cx - w / 2), y, w, 30);
        Rect(new Rect(r.x + 3, r.y + 3, r.width, r.height), new Color(0, 0, 0, 0.4f));
        Rect(r, new Color(0.08f, 0.04f, 0.03f, 0.88f));
        Frame(r, new Color(col.r, col.g, col.b, 0.85f), 1);
        // a small flickering flame in front of the label
        float fx = r.x + 10, fy = r.y + 6;
        // flB alternates between 0 and 1 every eighth of a second, raising the flame tip by a
        // pixel.
        float flB = Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 8f, 2));
        Rect(new Rect(fx + 4, fy + 2 - flB, 6, 16), col);
        Rect(new Rect(fx + 2, fy + 8, 10, 10), col);
        Rect(new Rect(fx + 5, fy + 10, 4, 8), Color.Lerp(col, Color.white, 0.7f));
        PixelFont.Draw(r.x + 30, r.y + 15 - ss * 3.5f, label, ss, col, false, true, true);

        // the drain bar: shows how much time is left to keep the streak
        float frac = Mathf.Clamp01(1f - (Time.time - p.lastKillT) / 3.5f);
        // In the final 30% of the window (about 1.05 s) the bar flashes white for half of each
        // sixth of a second.
        Rect(new Rect(r.x + 2, r.yMax - 3, (r.width - 4) * frac, 2), frac < 0.3f && Mathf.Repeat(Time.unscaledTime * 6f, 1) < 0.5f ? Color.white : col);
        // bonus payout under the banner
        PixelFont.Draw(r.center.x, r.yMax + 4, "+" + bonus + "% XP & GOLD", 1.5f, new Color(col.r, col.g, col.b, 0.9f), true, true, true);
    }
    bool DrawRelicSkill(Player p, float x, float y)
    {
        // Returns false without drawing when no relic power is active.
        Power rp = Relics.Active(p); if (rp == Power.None) return false;
        var d = Loot.Def(rp);
        Rect box = new Rect(x, y, 56, 56);
        Color rc = Loot.RelicColor;
        bool ready = p.relicCd <= 0;
        // Only a ready skill pulses, its glow alpha swinging between 0.15 and 0.4.
        float pulse = ready ? (Mathf.Sin(Time.unscaledTime * 3) + 1f) * 0.5f : 0;
        Rect(new Rect(box.x - 3, box.y - 3, box.width + 6, box.height + 6), new Color(rc.r, rc.g, rc.b, 0.15f + pulse * 0.25f));
        Rect(box, new Color(0.06f, 0.05f, 0.04f, 0.95f));
        Frame(box, ready ? rc : new Color(rc.r * 0.5f, rc.g * 0.5f, rc.b * 0.5f, 1), 2);
        // an eye: a stepped diamond with a white spark
        float ix = box.center.x, iy = box.center.y;
        Color ic = ready ? rc : new Color(0.5f, 0.48f, 0.42f);
        for (int rr = -4; rr <= 4; rr++)
        {
            // Row widths grow from 6 px at rr = ±4 to 30 px at rr = 0, stacking 3 px rows into a
            // diamond.
            int halfWidth = 5 - Mathf.Abs(rr);
            Rect(new Rect(ix - halfWidth * 3, iy + rr * 3 - 1, halfWidth * 6, 3), ic);
        }
        Rect(new Rect(ix - 2, iy - 8, 4, 4), Color.white);
        if (!ready)
        {
            // Max(1, ...) keeps the divisor at least 1 when skillCd is zero or tiny; the dark
            // overlay shrinks as the cooldown runs down.
            float frac = Mathf.Clamp01(p.relicCd / Mathf.Max(1, d.skillCd));
            Rect(new Rect(box.x + 2, box.y + 2, box.width - 4, (box.height - 4) * frac), new Color(0, 0, 0, 0.6f));
            // Rounded up, so 0.2 s left still reads 1.
            PixelFont.Draw(ix, iy - 5, Mathf.CeilToInt(p.relicCd).ToString(), 2.2f, Color.white, true, true, true);
        }
        PixelFont.Draw(box.xMax - 10, box.yMax - 12, "V", 1.6f, Art.Hex("e8dcc8"), true, true, true);
        if (box.Contains(mouse))
            Tooltip(new Vector2(box.x - 120, box.y - 6),
                "RELIC SKILL  [V]  ·  " + d.skill + "\n" + d.skillDesc + "\n" +
                "Cooldown " + Mathf.RoundToInt(d.skillCd) + "s  ·  from " + d.name, rc, true);
        return true;
    }

    void DrawFlask(Player p, float x, float y)
    {
        Rect box = new Rect(x, y, 40, 56);                        // flask slot: the liquid drains bottom-up
        Color red = Art.Hex("e83a5a"); Color glass = new Color(0.75f, 0.85f, 0.95f, 0.9f);
        // For 0.25 s after a drink the cork widens by 2 px as a feedback cue.
        bool drinking = Time.time - p.flaskUsedAt < 0.25f;
        // bottle: neck, body
        float neckPush = drinking ? 2 : 0;
        Rect(new Rect(box.x + 14 - neckPush / 2, box.y, 12 + neckPush, 6), Art.Hex("8a6040")); // cork
        Rect(new Rect(box.x + 12, box.y + 6, 16, 8), Color.black);
        Rect(new Rect(box.x + 14, box.y + 6, 12, 8), glass * 0.6f);    // glass neck
        Rect body = new Rect(box.x + 2, box.y + 14, 36, 36);
        Rect(new Rect(body.x - 2, body.y - 2, body.width + 4, body.height + 4), Color.black);
        Rect(body, new Color(0.08f, 0.06f, 0.1f, 0.95f));
        // liquid drains bottom-up: each whole charge is its own level, so the fill tells the count
        float level = p.flaskCharges / 3f;
        float fillH = Mathf.Round(body.height * level);
        if (fillH > 0)
        {
            Rect(new Rect(body.x, body.yMax - fillH, body.width, fillH), p.flaskCharges > 0 ? red : red * 0.5f);
            Rect(new Rect(body.x, body.yMax - fillH, body.width, 2), Color.Lerp(red, Color.white, 0.5f)); // surface
        }
        // Two dark lines at one and two thirds of the body mark the per-charge levels.
        for (int c = 1; c < 3; c++) Rect(new Rect(body.x, body.y + body.height * c / 3, body.width, 1), new Color(0, 0, 0, 0.5f));
        Rect(new Rect(body.x + 4, body.y + 4, 3, 14), new Color(1, 1, 1, 0.35f));  // glare
        Frame(body, glass * 0.7f, 1);
        PixelFont.Draw(body.center.x, body.y + 12, p.flaskCharges.ToString(), 2.2f, p.flaskCharges > 0 ? Color.white : Art.Hex("8a8070"), true, true, true);
        // refill progress when not full
        if (p.flaskCharges < 3)
        {
            Rect(new Rect(box.x, box.yMax + 2, box.width, 3), new Color(0, 0, 0, 0.7f));
            // flaskFill is drawn on a 0..10 scale; 5 fills half the 40 px bar.
            Rect(new Rect(box.x, box.yMax + 2, box.width * p.flaskFill / 10f, 3), Art.Hex("ff8a9a"));
        }
        PixelFont.Draw(box.xMax + 4, box.y + 2, "G", 1.6f, Art.Hex("9d94b5"), false, true, true);
        // low life with charges left: a pulsing ring asks for a drink
        if (!p.dead && p.flaskCharges > 0 && p.hp < p.maxHp * 0.35f && p.flaskHealT <= 0)
        {
            // pix steps through 0, 0.25, 0.5 and 0.75 two and a half times a second, growing the
            // ring 6 px per step as it fades.
            float pix = Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 2.5f, 1f) * 4) / 4;
            Frame(new Rect(box.x - 3 - pix * 6, box.y - 3 - pix * 6, box.width + 6 + pix * 12, box.height + 6 + pix * 12), new Color(1, 0.45f, 0.55f, 1f - pix), 2);
            PixelFont.Draw(box.center.x, box.y - 18, "PRESS G", 1.6f, Art.Hex("ff8a9a"), true, true, true);
        }
        if (box.Contains(mouse)) Tooltip(new Vector2(box.x, box.y - 6), "Healing Flask  [G]\nHeals 35% of your life over 1.5s\n" + p.flaskCharges + " / 3 charges  ·  kills refill it, cities top it up", Art.Hex("ff8a9a"), true);
    }
    void DrawPowerGems(Player p, float x, float y)
    {
        Item hover = null; float hoverX = 0; int n = 0;
        // All 8 equipment slots are scanned; n counts only items with a power, so gems pack left
        // at 30 px pitch with no gaps for empty slots.
        for (int s = 0; s < 8; s++)
        {
            Item it = p.inv.Equipped((Slot)s); if (it == null || it.power == Power.None) continue;
            Color gc = Loot.Def(it.power).color; gc.a = 1;
            float sx = x + n * 30;
            bool mythic = it.rarity == Rarity.Mythic;
            // Each gem's phase is offset by 0.37, so the white glint (shimmer 0, one eighth of the
            // cycle) passes along the row at different times.
            float shimmer = Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 0.6f + n * 0.37f, 1f) * 8f);
            // a gem: black cross outline, coloured cross and core, a white pip
            Rect(new Rect(sx + 8, y, 8, 24), Color.black);
            Rect(new Rect(sx, y + 8, 24, 8), Color.black);
            Rect(new Rect(sx + 4, y + 4, 16, 16), Color.black);
            Rect(new Rect(sx + 9, y + 2, 6, 20), gc * 0.8f);
            Rect(new Rect(sx + 2, y + 9, 20, 6), gc * 0.8f);
            Rect(new Rect(sx + 5, y + 5, 14, 14), gc);
            Rect(new Rect(sx + 7, y + 7, 4, 4), Color.white);
            if (shimmer == 0) Rect(new Rect(sx + 11, y + 1, 2, 22), new Color(1, 1, 1, 0.6f));
            if (mythic) Frame(new Rect(sx - 2, y - 2, 28, 28), new Color(1f, 0.42f, 0.6f, 0.5f + 0.3f * Mathf.Sin(Time.unscaledTime * 3)), 1);
            // If hit areas overlap, the last gem hovered in slot order wins the tooltip.
            if (new Rect(sx - 2, y - 2, 28, 28).Contains(mouse)) { hover = it; hoverX = sx; }
            n++;
        }
        if (n > 0) PixelFont.Draw(x, y - 14, "POWERS", 1.4f, Art.Hex("8a8070"), false, true, true);
        if (hover != null)
            Tooltip(new Vector2(Mathf.Min(hoverX, VW - 400), y - 18),
                hover.name + "\n" + Loot.Def(hover.power).name + ": " + Loot.Def(hover.power).desc, hover.Color, true);
    }
    // -------- effect chips: named and timed --------
    void DrawEffectChips(Player p, float cx, float y)
    {
        // The chip list is rebuilt every frame, so order here is display order: the Depths aura,
        // then buffs, then debuffs.
        chips.Clear();
        // DEPTHS FORTUNE first: a standing bonus of the dungeon, shown as a golden aura.
        if (WorldGen.InDungeon(p.Pos) && Loot.DepthsLuck > 1.001f)
            chips.Add(new Chip { key = "depths", glyph = "", name = "Depths Fortune",
                desc = "+" + Mathf.RoundToInt((Loot.DepthsLuck - 1f) * 100f) + "% drop chances in the Depths\ngold, gear, rarity, mythics and relics", t = 0, c = Art.Hex("c49bff"), aura = true });
        if (p.furyBuffT > 0) chips.Add(new Chip { key = "fury", glyph = "F", name = "Fury", desc = "+40% damage", t = p.furyBuffT, c = Art.Hex("ff6a3a") });
        if (p.hasteBuffT > 0) chips.Add(new Chip { key = "haste", glyph = "H", name = "Haste", desc = "+30% move and attack speed", t = p.hasteBuffT, c = Art.Hex("6affb0") });
        if (p.fortuneBuffT > 0) chips.Add(new Chip { key = "fortune", glyph = "G", name = "Fortune", desc = "+100% magic and gold find", t = p.fortuneBuffT, c = Art.Hex("ffd34a") });
        if (World.Map == MapId.Elysium && MeadowFavour.XpBonus > 0)
            chips.Add(new Chip { key = "favour", glyph = "+", name = "Gardener's Favour", desc = "+6% XP", t = MeadowFavour.Until - Time.time, c = Art.Hex("b8e8a0") });
        if (p.renewalBuffT > 0) chips.Add(new Chip { key = "renewal", glyph = "+", name = "Renewal", desc = "Triple life regeneration", t = p.renewalBuffT, c = Art.Hex("6ac8ff") });
        // negative, always last so the good news leads
        if (p.burnT > 0) chips.Add(new Chip { key = "burn", glyph = "B", name = "Burning", desc = Mathf.RoundToInt(p.burnDps) + " damage per second", t = p.burnT, c = Art.Hex("ff7a2a"), bad = true });
        if (p.bleedT > 0) chips.Add(new Chip { key = "bleed", glyph = "X", name = "Bleeding", desc = Mathf.RoundToInt(p.bleedDps) + " damage per second", t = p.bleedT, c = Art.Hex("d23a3a"), bad = true });
        if (p.slowT > 0) chips.Add(new Chip { key = "slow", glyph = "S", name = "Slowed", desc = "Movement slowed", t = p.slowT, c = Art.Hex("8fa0c0"), bad = true });
        if (p.rootT > 0) chips.Add(new Chip { key = "root", glyph = p.frozen ? "*" : "R", name = p.frozen ? "Frozen" : "Rooted", desc = "Cannot move - dash is still allowed if ready", t = p.rootT, c = p.frozen ? Art.Hex("8fe0ff") : Art.Hex("8a6a3a"), bad = true });
        if (p.stunT > 0) chips.Add(new Chip { key = "stun", glyph = "!", name = "Stunned", desc = "Cannot act", t = p.stunT, c = Art.Hex("ffe08a"), bad = true });
        if (p.wetT > 0) chips.Add(new Chip { key = "wet", glyph = "W", name = "Soaked", desc = "Frost freezes you, fire turns to steam", t = p.wetT, c = Art.Hex("3aa8ff"), bad = true });
        if (chips.Count == 0) return;

        if (UxOvOn) { UxOvChips(p, cx, y); return; }

        // Chips are 30 px wide at a 36 px pitch, so the row spans count*36-6 px; three chips span
        // 102 px and start at cx-51.
        float px = cx - (chips.Count * 36 - 6) / 2f, tx = 0; Chip tipC = default; bool tip = false;
        foreach (var ch in chips)
        {
            var c = ch; float maxT;
            // The peak per key only rises: it resets to the current time when the effect first
            // appears or when t exceeds it by more than 0.05, and it never shrinks.
            if (!chipPeak.TryGetValue(c.key, out maxT) || c.t > maxT + 0.05f) maxT = c.t;
            chipPeak[c.key] = maxT;
            Rect r = new Rect(px, y, 30, 30);
            // Aura chips get their own renderer and skip the countdown text, but stay hoverable
            // and take a slot in the row.
            if (c.aura) { DrawAuraChip(r, c); if (r.Contains(mouse)) { tipC = c; tip = true; tx = r.x; } px += 36; continue; }
            // Under 3 s left, the chip dims for 35% of each quarter second.
            bool blink = c.t < 3 && Mathf.Repeat(Time.unscaledTime * 4, 1) < 0.35f;
            Rect(r, new Color(0.03f, 0.025f, 0.05f, 0.88f));
            Rect(new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4), new Color(c.c.r, c.c.g, c.c.b, blink ? 0.08f : 0.2f));
            Frame(r, c.bad ? new Color(0.55f, 0.12f, 0.12f, 1) : new Color(0.2f, 0.18f, 0.26f, 1), 1);
            // The border fill shows remaining over peak; a 10 s Fury with 4 s left outlines 40% of
            // the perimeter.
            PerimeterFill(r, maxT > 0 ? c.t / maxT : 0, c.c, 2);
            // a burn is a FLAME and a soak is a SPLASH: element glyphs a child reads without the label.
            Texture2D elIcon = c.key == "burn" ? Icons.ElementIcon(Element.Fire)
                : c.key == "wet" ? Icons.ElementIcon(Element.Water)
                : (c.key == "root" && p.frozen ? Icons.ElementIcon(Element.Frost) : null);
            if (elIcon)
            {
                // GUI.color is saved and restored so the blink alpha does not tint the rest of the
                // HUD.
                Color keep = GUI.color; GUI.color = new Color(1, 1, 1, blink ? 0.5f : 1f);
                GUI.DrawTexture(new Rect(r.x + 4, r.y + 4, 22, 22), elIcon);
                GUI.color = keep;
            }
            else PixelFont.Draw(r.center.x, r.y + 5, c.glyph, 2f, blink ? new Color(c.c.r, c.c.g, c.c.b, 0.5f) : c.c, true, true, true);
            // Remaining seconds are rounded up, so 0.4 s shows as 1.
            PixelFont.Draw(r.center.x, r.yMax + 2, Mathf.CeilToInt(c.t).ToString(), 1.4f, Art.Hex("e8dcc8"), true, true, true);
            if (r.Contains(mouse)) { tipC = c; tip = true; tx = r.x; }
            px += 36;
        }
        if (tip) Tooltip(new Vector2(tx, y - 6),
            tipC.aura ? tipC.name + "\n" + tipC.desc : tipC.name + "  ·  " + Mathf.CeilToInt(tipC.t) + "s\n" + tipC.desc, tipC.c, true);
    }

    // DEPTHS FORTUNE: four gold gem trails orbit the icon - an orbit that reads as "extra luck" without words.
    void DrawAuraChip(Rect r, Chip ch)
    {
        float t0 = Time.unscaledTime;
        float pulse = 0.5f + 0.5f * Mathf.Sin(t0 * 2.4f);
        Color gold = Art.Hex("ffd77a");
        // glow box behind the chip
        for (int g = 4; g >= 1; g--)
        {
            float rr = Mathf.Round(g * 2.5f + pulse * 2);
            Rect(new Rect(r.x - rr, r.y - rr, r.width + rr * 2, r.height + rr * 2),
                new Color(ch.c.r, ch.c.g, ch.c.b, (0.3f - g * 0.06f) * (0.6f + 0.4f * pulse)));
        }
        // four orbiting gems, each a bright point with a fading trail
        Vector2 cc = r.center;
        // For a 30 px chip the orbit radius is 15 + 7 = 22 px.
        float orbit = r.width * 0.5f + 7f;
        for (int s = 0; s < 4; s++)
        {
            // Gems sit 90 degrees apart and turn at 1.7 rad/s; each trail point lags 0.16 rad and
            // fades by a third.
            float baseAng = t0 * 1.7f + s * Mathf.PI * 0.5f; // trail of three 0.16rad-apart gems
            for (int k = 0; k < 3; k++)
            {
                float ang = baseAng - k * 0.16f;
                float sz = k == 0 ? 3f : 2f;
                Rect(new Rect(Mathf.Round(cc.x + Mathf.Cos(ang) * orbit - sz * 0.5f),
                    Mathf.Round(cc.y + Mathf.Sin(ang) * orbit - sz * 0.5f), sz, sz),
                    new Color(gold.r, gold.g, gold.b, (1f - k * 0.33f) * (0.7f + 0.3f * pulse)));
            }
        }
        Rect(r, new Color(0.04f, 0.025f, 0.075f, 0.95f));
        Rect(new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4), new Color(ch.c.r, ch.c.g, ch.c.b, 0.16f + 0.12f * pulse));
        Frame(r, Color.Lerp(new Color(0.42f, 0.3f, 0.62f, 1f), gold, 0.35f * pulse), 1);
        // The border is always drawn full, since the aura has no countdown.
        PerimeterFill(r, 1, new Color(ch.c.r, ch.c.g, ch.c.b, 0.8f + 0.2f * pulse), 2);      // full perimeter: the effect is active
        // a bright spark walks the border clockwise
        float per = 2 * (r.width + r.height), t = Mathf.Repeat(t0 * 46f, per);
        for (int k = 0; k < 6; k++)
        {
            // Six points spaced 3 px back along the border form a fading tail.
            Vector2 sp = PerimeterPoint(r, Mathf.Repeat(t - k * 3f, per));
            float sz = k == 0 ? 3 : 2;
            Rect(new Rect(Mathf.Round(sp.x - sz * 0.5f), Mathf.Round(sp.y - sz * 0.5f), sz, sz),
                new Color(gold.r, gold.g, gold.b, 1f - k * 0.16f));
        }
        // a small pixel diamond floats at the top of the chip
        int[] sw = { 1, 2, 3, 2, 1 };
        // The diamond bobs by at most one pixel up or down.
        float drift = r.y + 4 + Mathf.Round(Mathf.Sin(t0 * 1.6f));
        Color hi = Art.Hex("e2ccff"), lo = Art.Hex("8a52e0");
        for (int j = 0; j < sw.Length; j++)
        {
            float pipW = sw[j] * 2f * 2f;
            Rect(new Rect(Mathf.Round(cc.x - pipW * 0.5f), drift + j * 2, pipW, 2),
                j < 2 ? hi : j == 2 ? ch.c : lo);
        }
        Rect(new Rect(Mathf.Round(cc.x - 4), drift + 4, 2, 2), new Color(1, 1, 1, 0.5f + 0.5f * pulse));
        Rect(new Rect(Mathf.Round(cc.x - 2), drift + 2, 2, 2), new Color(gold.r, gold.g, gold.b, 0.4f + 0.6f * pulse));
        // percent under the chip
        PixelFont.Draw(cc.x, r.yMax - 11, "+" + Mathf.RoundToInt((Loot.DepthsLuck - 1f) * 100f) + "%", 1f, gold, true, true, true);
    }

    // ACTIVE EFFECTS trace the border from the top-left corner clockwise: top, right, bottom, left.
    static Vector2 PerimeterPoint(Rect r, float d)
    {
        // d is a distance in pixels along the border from the top-left corner; points sit 1 px
        // inside the edge so sparks stay on the chip.
        if (d < r.width) return new Vector2(r.x + d, r.y + 1);                       // top
        d -= r.width;
        // On a 30x30 rect, d = 45 falls 15 px down the right edge.
        if (d < r.height) return new Vector2(r.xMax - 1, r.y + d);                   // right
        d -= r.height;
        if (d < r.width) return new Vector2(r.xMax - d, r.yMax - 1);                 // bottom
        d -= r.width;
        // The left leg takes any remainder, so d must already be wrapped into [0, perimeter), as
        // DrawAuraChip does with Repeat.
        return new Vector2(r.x + 1, r.yMax - d);                                     // left
    }
    void PerimeterFill(Rect r, float frac, Color c, float th)
    {
        // frac is clamped to 0..1 and turned into a length that fills the top, right, bottom and
        // left legs in turn, each as a strip th thick.
        float per = 2 * (r.width + r.height), d = Mathf.Clamp01(frac) * per;
        // For a 30x30 rect and frac 0.5, d = 60 covers the whole top and right sides and nothing
        // else.
        float seg = Mathf.Min(d, r.width); if (seg > 0) Rect(new Rect(r.x, r.y, seg, th), c);
        float rem = d - seg; seg = Mathf.Min(rem, r.height); if (seg > 0) Rect(new Rect(r.xMax - th, r.y, th, seg), c);
        rem -= seg; seg = Mathf.Min(rem, r.width); if (seg > 0) Rect(new Rect(r.xMax - seg, r.yMax - th, seg, th), c);
        rem -= seg; seg = Mathf.Min(rem, r.height); if (seg > 0) Rect(new Rect(r.x, r.yMax - seg, th, seg), c);
    }
    // FADE overlay for screen transitions
    void DrawFade() { if (Fade <= 0.001f) return; Rect(new Rect(0, 0, VW, VH), new Color(0.02f, 0.02f, 0.05f, Fade)); }
    void DrawClassSelect() { DrawClassBanners(true); }

    // -------- world labels: enemy bars and world villager plates --------
    void EnemyBar(Unit u, Rect r, Color fill)
    {
        float now = Mathf.Clamp01(u.HpFrac);
        float ghost;
        // The ghost snaps up to current health when health rises or a unit is new, so the
        // afterimage only trails losses.
        if (!barGhost.TryGetValue(u, out ghost) || ghost < now) ghost = now;
        // The ghost drains at 0.22 of the bar per unit of GuiDt, so a full-bar loss takes about
        // 4.5 s to catch up.
        ghost = Mathf.MoveTowards(ghost, now, GuiDt * 0.22f);
        barGhost[u] = ghost;
        // Once more than 120 units are tracked, every ghost is dropped at once; surviving units
        // restart with no afterimage.
        if (barGhost.Count > 120) barGhost.Clear();                 // dead units leave ghosts behind
        Rect(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), Color.black);
        Rect(new Rect(r.x + 1, r.y + r.height + 1, r.width, 1), new Color(0, 0, 0, 0.4f));   // drop shadow under the bar
        Rect(r, Art.Hex("2a1014"));             // the drained part
        if (ghost > now) Rect(new Rect(r.x + r.width * now, r.y, r.width * (ghost - now), r.height), Art.Hex("f0dca0")); // afterimage
        Rect(new Rect(r.x, r.y, r.width * now, r.height), fill);
        Rect(new Rect(r.x, r.y, r.width * now, Mathf.Max(1, r.height * 0.3f)), Color.Lerp(fill, Color.white, 0.35f)); // top gloss
        // Quarter notches are drawn only on bars at least 60 px wide, where they stay readable.
        if (r.width >= 60)                      // notches every 25%
        {
            for (int n = 1; n < 4; n++) Rect(new Rect(r.x + r.width * n / 4, r.y, 1, r.height), new Color(0, 0, 0, 0.45f));
        }
    }
    void NpcPlate(Player p, Vector3 world, string name, string role, Color c)
    {
        // The NPC's height is zeroed before taking the distance, and plates beyond 25 units are
        // skipped.
        float dist = (new Vector3(world.x, 0, world.z) - p.Pos).magnitude;
        if (dist > 25) return;
        Vector2 pos = ToGUI(world);
        // Plates whose projected GUI x is below -500 are not drawn.
        if (pos.x < -500) return;
        // Opacity is 1 within 21 units and fades linearly to 0 at 25; at 23 units it is 0.5.
        float k = Mathf.Clamp01((25 - dist) / 4);
        // The marker bobs by up to 2 px once every pi seconds.
        float lift = Mathf.Round(Mathf.Sin(Time.unscaledTime * 2) * 2);
        Color mark = new Color(c.r, c.g, c.b, k);
        // a bobbing marker above the head
        Rect(new Rect(pos.x - 3, pos.y - 46 + lift, 6, 10), mark);
        Rect(new Rect(pos.x - 5, pos.y - 43 + lift, 10, 4), mark);
        PixelFont.Draw(pos.x, pos.y - 30, name, 2f, new Color(1, 1, 1, k), true, true, true);
        // The role backing is 12 px wider than its text, centred under the name.
        float w = PixelFont.Width(role, 1.4f) + 12;
        Rect r = new Rect(pos.x - w / 2, pos.y - 14, w, 14);
        Rect(r, new Color(0.03f, 0.03f, 0.06f, 0.75f * k));
        PixelFont.Draw(pos.x, pos.y - 11, role, 1.4f, mark, true, true, true);
    }

    // short player-facing hint for a monster affix
    static string AffixHint(string a)
    {
        // Matching is exact and case-sensitive; unknown affixes return null, so callers must
        // handle a missing hint.
        switch (a)
        {
            case "Swift": return "moves fast";
            case "Vampiric": return "heals when it hits you";
            case "Explosive": return "explodes when it dies - step away";
            case "Frozen": return "its hits slow you";
            case "Orbiting": return "arcane orbs circle it";
            case "Vortex": return "pulls you in - dash out of the ring";
            case "Blinking": return "teleports behind you";
            case "Mortar": return "lobs bombs - keep moving";
            default: return null;
        }
    }

}

} // namespace Jalsafen
