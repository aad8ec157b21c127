/*
 * Draws the desktop HUD pieces for the local player with Unity's immediate-mode GUI: a life bar
 * with a lagging ghost segment, a four-segment energy bar, an XP bar with level seals and an
 * optional detail strip, the portrait wing, the flask, relic and gem sockets, the minimap plate
 * and the online roster. Animation and caching state lives in Hud fields such as ghostHp,
 * ghostHold, xpShimmer and the cached level and name strings, so it carries over between GUI
 * passes. Most widgets take the pointer position md, and tooltips are placed by adding the offset
 * a to a HUD position scaled by K. The roster rectangle is derived from the minimap plate, so it
 * always sits directly under it.
 */
using UnityEngine;

namespace Jalsafen {
// On-screen interface: stat bars, portrait, sockets, minimap and online roster
// are drawn with Unity's GUI.
public partial class Hud : MonoBehaviour {

    /// <summary>
    /// Life bar. The ghost trails the real fraction on the way down. A negative ghostHp, or any
    /// rise in health, snaps the ghost to the current value and arms a 0.5s hold. After the hold it
    /// slides at 0.6 of the bar width per second. For example, a drop from 0.8 to 0.5 leaves the
    /// ghost at 0.8 for 0.5s, then it takes another 0.5s to reach 0.5.
    /// </summary>
    void UxDhudLife(Player p, Rect b) {
        float f = Mathf.Clamp01(p.hp / p.maxHp);
        if (ghostHp < 0 || ghostHp < f) { ghostHp = f; ghostHold = 0.5f; }
        else {
            ghostHold -= GuiDt;
            if (ghostHold <= 0) ghostHp = Mathf.MoveTowards(ghostHp, f, GuiDt * 0.6f);
        }
        bool low = f < 0.3f;
        // Below 30% life, bt swings between 0 and 1 on unscaled time, so the blink keeps running
        // while the game's time scale is changed or paused.
        float bt = low ? (Mathf.Sin(Time.unscaledTime * 8f) + 1f) * 0.5f : 0f;
        float h = UxDraw.Hair;
        UxDraw.Chamfer(b, UxTokens.Navy900, h * 2f);
        Rect inner = new Rect(b.x + h * 2, b.y + h * 2, b.width - h * 4, b.height - h * 4);
        UxDraw.Fill(inner, UxTokens.DangerInk);
        // Draw order matters: first the dark background, then the ivory ghost, then the red
        // current fill on top, so only the recently lost part of the ghost stays visible.
        UxDraw.Fill(new Rect(inner.x, inner.y, inner.width * ghostHp, inner.height), UxChatParts.Alpha(UxTokens.Ivory, 0.7f));
        UxDraw.Fill(new Rect(inner.x, inner.y, inner.width * f, inner.height),
            Color.Lerp(UxTokens.Danger, UxTokens.DangerHi, bt));
        UxDraw.Fill(new Rect(inner.x, inner.y, inner.width * f, Mathf.Max(h, inner.height * 0.3f)), UxChatParts.Alpha(UxTokens.Ivory, 0.2f));
        // Tick marks every 100 max hp, drawn only for 2 to 59 ticks, and every fifth one full
        // height. With maxHp 750 there are ticks at 100 through 700, with the one at 500 full
        // height. With maxHp 500 the fifth tick lands exactly on xMax and the x check skips it.
        int n = Mathf.FloorToInt(p.maxHp / 100f);
        if (n > 1 && n < 60) for (int i = 1; i <= n; i++) {
            float x = inner.x + inner.width * (i * 100f / p.maxHp);
            if (x < inner.xMax) UxDraw.Fill(new Rect(x, inner.y, h, inner.height * (i % 5 == 0 ? 1f : 0.45f)), UxChatParts.Alpha(UxTokens.Navy900, 0.45f));
        }
        // The shield is a 5px stripe along the top, sized as shield over maxHp and capped at the
        // full width.
        if (p.shield > 1) UxDraw.Fill(new Rect(inner.x, inner.y, inner.width * Mathf.Clamp01(p.shield / p.maxHp), 5f), UxTokens.Gold);
        UxDraw.ChamferOutline(b, low ? UxTokens.Danger : UxTokens.Steel, h);
        if (low) UxDraw.Frame(new Rect(b.x - h * 2, b.y - h * 2, b.width + h * 4, b.height + h * 4), UxChatParts.Alpha(UxTokens.Danger, 0.4f + bt * 0.6f), h);
        // Values round up, so 0.2 hp left still reads as 1 rather than 0.
        string t = Mathf.CeilToInt(p.hp) + " / " + Mathf.CeilToInt(p.maxHp) + (p.shield > 1 ? "  (+" + Mathf.CeilToInt(p.shield) + ")" : "");
        UxChatParts.Outlined(b, t, 15, UxTokens.Ivory, UxTokens.Navy900, TextAnchor.MiddleCenter);
    }

    void UxDhudEnergy(Player p, Rect b) {
        float frac = p.energy / 100f;
        // Four equal segments share the width left after three 3px gaps; each segment stands for
        // 25 energy.
        float h = UxDraw.Hair, g = 3f, segW = (b.width - g * 3f) / 4f;
        for (int i = 0; i < 4; i++) {
            Rect sb = UxDraw.Snap(new Rect(b.x + i * (segW + g), b.y, segW, b.height));
            // Per-segment fill. At 60 energy frac*4 is 2.4, so segments 0 and 1 are full, segment
            // 2 is at 0.4 and segment 3 clamps from -0.6 to 0. Only full segments get the gold
            // colour and the highlight line.
            float f = Mathf.Clamp01(frac * 4f - i);
            UxDraw.Chamfer(sb, UxTokens.Navy900, h * 2f);
            Rect fill = new Rect(sb.x + h * 2, sb.y + h * 2, (sb.width - h * 4) * f, sb.height - h * 4);
            UxDraw.Fill(fill, f >= 1f ? UxTokens.Gold : UxTokens.GoldLo);
            if (f >= 1f) UxDraw.Fill(new Rect(fill.x, fill.y, fill.width, h), UxTokens.GoldHi);
            UxDraw.ChamferOutline(sb, UxTokens.Steel, h);
        }
        UxChatParts.Outlined(b, Loc.T("ENERGY ") + Mathf.FloorToInt(p.energy), 14,
            UxTokens.Ivory, UxTokens.Navy900, TextAnchor.MiddleCenter);
    }

    // XP bar; returns whether the pointer is over it, which reveals the stat
    // detail line.
    bool UxDhudXp(Player p, Rect s, Vector2 md) {
        // Any change in xp or level restarts the shimmer, except on the first draw while xpBarSeen
        // is still negative. The shimmer decays at 1.4 per second, so it lasts about 0.7s.
        if (p.xp != xpBarSeen || p.level != xpBarLevel) { if (xpBarSeen >= 0) xpShimmer = 1f; xpBarSeen = p.xp; xpBarLevel = p.level; }
        xpShimmer = Mathf.Max(0f, xpShimmer - GuiDt * 1.4f);
        // Level labels are rebuilt only when the level changes; the portrait wing reuses
        // uxDhudLvCur for its own seal.
        if (uxDhudLvShown != p.level || uxDhudLvCur == null)
        { uxDhudLvShown = p.level; uxDhudLvCur = Loc.T("LV ") + p.level; uxDhudLvNext = Loc.T("LV ") + (p.level + 1); }
        float h = UxDraw.Hair;
        UxDraw.Chamfer(s, UxTokens.Navy800, h * 2f);
        UxDraw.ChamferOutline(s, UxTokens.Steel, h);
        // Both seals get the same width, taken from the longer of the two labels plus 16px of
        // padding, so the track between them stays centred.
        float bw = Mathf.Ceil(Mathf.Max(UxChatParts.Width(uxDhudLvCur, 14, true),
                                        UxChatParts.Width(uxDhudLvNext, 14, true)) + 16f);
        Rect cur = UxDraw.Snap(new Rect(s.x + 4f, s.y + 3f, bw, s.height - 6f));
        Rect next = UxDraw.Snap(new Rect(s.xMax - 4f - bw, s.y + 3f, bw, s.height - 6f));
        UxDeskHudParts.Seal(cur, uxDhudLvCur, true);
        UxDeskHudParts.Seal(next, uxDhudLvNext, false);
        // The track fills the gap between the seals with 10px margins on each side and is 10px
        // tall, centred on the strip.
        Rect tr = UxDraw.Snap(new Rect(cur.xMax + 10f, s.center.y - 5f, next.x - 10f - (cur.xMax + 10f), 10f));
        float f = Mathf.Clamp01((float)p.xp / p.XpToNext);
        UxDraw.Chamfer(tr, UxTokens.Navy900, h);
        Rect fit = new Rect(tr.x + h, tr.y + h, tr.width - h * 2, tr.height - h * 2);
        UxDraw.Fill(new Rect(fit.x, fit.y, fit.width * f, fit.height), UxTokens.Violet500);
        UxDraw.Fill(new Rect(fit.x, fit.y, fit.width * f, h), UxTokens.Violet300);
        if (p.restedXp > 0) {
            // The rested band runs from the current fill to where xp plus rested xp would reach,
            // capped at the bar's end. A vertical marker sits at its end.
            float sx = f, ex = Mathf.Clamp01((float)(p.xp + p.restedXp) / p.XpToNext);
            UxDraw.Fill(new Rect(fit.x + fit.width * sx, fit.y, fit.width * (ex - sx), fit.height), UxChatParts.Alpha(UxTokens.Violet300, 0.45f));
            UxDraw.Fill(new Rect(fit.x + fit.width * ex - h, tr.y - h * 2, h * 2, tr.height + h * 4), UxTokens.Violet300);
        }
        // Nine dividers split the track into tenths.
        for (int i = 1; i < 10; i++)
            UxDraw.Fill(new Rect(fit.x + fit.width * i / 10, fit.y, h, fit.height), UxChatParts.Alpha(UxTokens.Navy900, 0.5f));
        if (xpShimmer > 0) {
            // The glint is 20px wide and moves with xpShimmer. At 1 it sits just left of the track
            // start; as the value falls to 0 it reaches the fill edge. A bright edge marker fades
            // out along with it.
            UxDraw.Fill(new Rect(fit.x + fit.width * f * (1f - xpShimmer) - 10f, fit.y, 20f, fit.height), UxChatParts.Alpha(UxTokens.Ivory, 0.55f * xpShimmer));
            UxDraw.Fill(new Rect(fit.x + fit.width * f - h, tr.y - h * 2, 3f, tr.height + h * 4), UxChatParts.Alpha(UxTokens.Ivory, xpShimmer));
        }
        UxDraw.ChamferOutline(tr, UxTokens.Steel, h);
        // The hover area reaches 2px above the strip; the caller uses the result to show the
        // detail strip.
        return new Rect(s.x, s.y - 2f, s.width, s.height + 2f).Contains(md);
    }

    // The XP numbers, drawn as their own strip.
    void UxDhudXpDetail(Player p, Rect r) {
        // XpEta can return null, and then the level-up part is left out of the text.
        string eta = XpEta(p);
        // The percentage is floored, so 450 of 1000 reads 45%. The whole assembled string is
        // passed through Loc.T.
        string txt = Loc.T("XP " + p.xp + " / " + p.XpToNext + "  (" + Mathf.FloorToInt(100f * p.xp / p.XpToNext) + "%)" +
                          (p.restedXp > 0 ? "  ·  rested +" + p.restedXp : "") +
                          (eta != null ? "  ·  level up in " + eta : ""));
        // The strip fits the text plus 28px but never grows wider than r. Fit then trims the text
        // to the inner width minus 16px.
        float w = Mathf.Min(r.width, UxChatParts.Width(txt, 14, true) + 28f);
        Rect b = UxDraw.Snap(new Rect(r.center.x - w / 2f, r.y, w, r.height));
        float h = UxDraw.Hair;
        UxDraw.Chamfer(b, UxTokens.Navy900, h * 2f);
        UxDraw.ChamferOutline(b, UxTokens.Violet300, h);
        UxChatParts.Raw(b, UxChatParts.Fit(txt, b.width - 16f, 14, true), 14, UxTokens.Ivory, TextAnchor.MiddleCenter, true);
    }


    // The hero portrait wing: name, portrait, level seal and tooltip.

        void UxDhudPortraitWing(Player p, float cx, float PT, float PB, Vector2 md, Vector2 a, float K) {
        string pn = p.displayName ?? p.kit.Title;
        // The uppercase name is cached and rebuilt only when the source name or the level changes.
        // The name falls back to the kit title when there is no display name.
        if (uxDhudNameSource != pn || uxDhudNameLevel != p.level) { uxDhudNameSource = pn; uxDhudNameLevel = p.level; uxDhudName = pn.ToUpperInvariant(); }
        // The 107px block is centred vertically between PT and PB and rounded to a whole pixel.
        // The portrait starts 20px below the name row and is 6px shorter than its width.
        float PH = 107f, slot = PT + Mathf.Round((PB - PT - PH) / 2f), PW = UxCdFeatureTilesH;
        Rect r = new Rect(cx - PW / 2, slot + 20f, PW, PW - 6f);
        UxFont.Display(new Rect(cx - 75 + 8, slot, 134, 14), uxDhudName, 1.8f, UxTokens.Ivory, TextAnchor.MiddleCenter);
        Rect scr = UxDhudToHud(r, a, K);
        // The portrait rect is converted with UxDhudToHud and scaled by ui to pixels before it is
        // passed to heroPortrait.Request.
        Texture pt = heroPortrait.Request(p, new Rect(scr.x * ui, scr.y * ui, scr.width * ui, scr.height * ui)) as Texture;
        // Fallback order: the requested portrait texture, then the class portrait icon, then the
        // icon of the first ability.
        Texture img = pt != null ? pt : (Icons.Portrait(p.cls) ?? Icon(p.abilities[0]));
        float h = UxDraw.Hair;
        Rect barW = UxDraw.Snap(new Rect(r.x - h * 2, r.y - h * 2, r.width + h * 4, r.height + h * 4));
        UxDraw.Fill(barW, UxTokens.Navy900);
        // The texture is drawn only during Repaint events; layout and input passes skip it.
        if (img && Event.current.type == EventType.Repaint) GUI.DrawTexture(r, img, ScaleMode.StretchToFill, true);
        UxDraw.Frame(barW, UxTokens.Steel, h);
        string lt = uxDhudLvCur ?? Loc.T("LV ") + p.level;
        float pillW = Mathf.Ceil(UxChatParts.Width(lt, 14, true) + 14f), pillH = UxPauseSessionTitle;
        // The level seal is centred horizontally and sits on the frame's bottom edge, half above
        // it and half below.
        UxDeskHudParts.Seal(UxDraw.Snap(new Rect(cx - pillW / 2f, barW.yMax - pillH / 2f, pillW, pillH)), lt, true);
        if (r.Contains(md)) {
            float fr = Mathf.Clamp01((float)p.xp / p.XpToNext);
            UxDhudTip(new Vector2(scr.x, scr.y - 8f),
                pn + "  ·  " + p.kit.Title + "\nLevel " + p.level + "  ·  XP " + p.xp + " / " + p.XpToNext + " (" + Mathf.FloorToInt(fr * 100) + "%)", p.kit.TrailColor);
        }
    }

    // The right wing: flask socket, relic socket, gem dock.

    void UxDhudRightWing(Player p, float cx, float PT, Vector2 md, Vector2 a, float K) {
        Power sk = Relics.Active(p);
        // The relic socket is shown only when an active relic power exists. The 40px flask then
        // moves left to cx-54 to make room; otherwise it stays centred at cx-20.
        bool sided = sk != Power.None;
        Rect fK = new Rect(sided ? cx - 54f : cx - 20f, PT + 30f, 40f, UxCdBar);
        UxDhudFlask(p, fK, md, a, K);
        if (sided) UxDhudRelic(p, sk, new Rect(cx - 2f, PT + 30f, UxCdBar, UxCdBar), md, a, K);
        UxDhudGems(p, cx, PT + 102f, md, a, K);
    }

    void UxDhudFlask(Player p, Rect b, Vector2 md, Vector2 a, float K) {
        float h = UxDraw.Hair;
        // For 0.25s of scaled time after a use, the flask cap widens by 2px around its centre.
        float kick = Time.time - p.flaskUsedAt < 0.25f ? 2 : 0;
        UxDraw.Fill(new Rect(b.x + 14 - kick / 2, b.y, 12 + kick, 6f), UxTokens.GoldLo);
        UxDraw.Fill(new Rect(b.x + 12, b.y + 6, 16f, 8f), UxTokens.Navy900);
        UxDraw.Frame(new Rect(b.x + 12, b.y + 6, 16f, 8f), UxTokens.SteelHi, h);
        Rect body = new Rect(b.x + 2, b.y + 14, 36f, 36f);
        UxDraw.Chamfer(body, UxTokens.Navy900, h * 2);
        // Liquid height is proportional to charges out of 3. With 2 charges and a 36px body, the
        // liquid is 24px tall.
        float frac = p.flaskCharges / 3f, lh = Mathf.Round(body.height * frac);
        if (lh > 0) {
            UxDraw.Fill(new Rect(body.x + h, body.yMax - lh, body.width - h * 2, lh - h),
                p.flaskCharges > 0 ? UxTokens.Danger : UxTokens.DangerLo);
            UxDraw.Fill(new Rect(body.x + h, body.yMax - lh, body.width - h * 2, h * 2), UxTokens.DangerHi);
        }
        for (int i = 1; i < 3; i++) UxDraw.Fill(new Rect(body.x, body.y + body.height * i / 3f, body.width, h), UxChatParts.Alpha(UxTokens.Navy900, 0.5f));
        UxDraw.Fill(new Rect(body.x + 4, body.y + 4, 3f, 14f), UxChatParts.Alpha(UxTokens.Ivory, 0.35f));
        UxDraw.ChamferOutline(body, UxTokens.SteelHi, h);
        UxChatParts.Outlined(body, Num(p.flaskCharges), 15, p.flaskCharges > 0 ? UxTokens.Ivory : UxTokens.Muted,
            UxTokens.Navy900, TextAnchor.MiddleCenter);
        // While the flask is not full, a thin bar under it shows flaskFill as a share of 10.
        if (p.flaskCharges < 3) {
            UxDraw.Fill(new Rect(b.x, b.yMax + 2, b.width, 3f), UxTokens.Navy900);
            UxDraw.Fill(new Rect(b.x, b.yMax + 2, b.width * p.flaskFill / 10f, 3f), UxTokens.DangerHi);
        }
        UxFont.Display(new Rect(b.xMax + 2, b.y, 10f, 12), "G", 1.6f, UxTokens.Muted, TextAnchor.MiddleLeft, false);
        // The prompt appears only when the player is alive, has a charge, is below 35% life and
        // has no heal running. q steps through 0, 0.25, 0.5 and 0.75 two and a half times a
        // second, so the ring grows outward while it fades.
        if (!p.dead && p.flaskCharges > 0 && p.hp < p.maxHp * 0.35f && p.flaskHealT <= 0) {
            float q = Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 2.5f, 1.0f) * 4f) / 4f;
            UxDraw.Frame(new Rect(b.x - 3 - q * 6, b.y - 3 - q * 6, b.width + 6 + q * 12, b.height + 6 + q * 12),
                UxChatParts.Alpha(UxTokens.DangerHi, 1f - q), h * 2);
            UxFont.Display(new Rect(b.center.x - 40, b.y - 18, 80, 12), "PRESS G", 1.6f, UxTokens.DangerHi,
                TextAnchor.MiddleCenter);
        }
        if (b.Contains(md))
            UxDhudTip(a + new Vector2(b.x, b.y - 6f) * K, "Healing Flask  [G]\nHeals 35% of your life over 1.5s\n" +
                      p.flaskCharges + " / " + 3 + " charges  ·  kills refill it, cities top it up", UxTokens.DangerHi);
    }

    void UxDhudRelic(Player p, Power pw, Rect b, Vector2 md, Vector2 a, float K) {
        Loot.PowerDef d = Loot.Def(pw);
        float h = UxDraw.Hair;
        // The relic is ready at zero or negative cooldown; only then does the gold frame pulse.
        bool ready = p.relicCd <= 0;
        float pulse = ready ? (Mathf.Sin(Time.unscaledTime * 3f) + 1f) / 2f : 0;
        if (ready)
            UxDraw.Frame(new Rect(b.x - 3, b.y - 3, b.width + 6, b.height + 6),
                UxChatParts.Alpha(UxTokens.Gold, 0.25f + pulse * 0.4f), h);
        UxDeskHudParts.Socket(b, UxTokens.Navy900, ready ? UxTokens.Gold : UxTokens.GoldLo, 2);
        UxDeskHudParts.Diamond(b.center, 3, 4, ready ? UxTokens.Gold : UxTokens.Steel);
        UxDraw.Fill(new Rect(b.center.x - 2, b.center.y - 8, 4, 4), UxTokens.Ivory);
        if (!ready) {
            // The shade covers the share of cooldown left, from the top down. Max(1, ...) keeps a
            // zero or tiny skillCd from dividing by zero. For example, 6 of 12 seconds left shades
            // half the socket and shows 6.
            float k = Mathf.Clamp01(p.relicCd / Mathf.Max(1, d.skillCd));
            UxDraw.Fill(new Rect(b.x + 3, b.y + 3f, b.width - 6, (b.height - 6f) * k),
                UxChatParts.Alpha(UxTokens.Navy900, 0.6f));
            UxFont.Display(b, Mathf.CeilToInt(p.relicCd).ToString(), 2.2f, UxTokens.Ivory, TextAnchor.MiddleCenter);
        }
        UxFont.Display(new Rect(b.xMax - 14, b.yMax - 14, 10f, 12), "V", 1.6f, UxTokens.Ivory,
            TextAnchor.MiddleCenter);
        // This tooltip is shifted 120 units left of the socket.
        if (b.Contains(md))
            UxDhudTip(a + new Vector2(b.x - 120, b.y - 6f) * K,
                "RELIC SKILL  [V]  ·  " + d.skill + "\n" + d.skillDesc + "\nCooldown " + Mathf.RoundToInt(d.skillCd) + "s  ·  from " + d.name,
                UxTokens.Gold);
    }

    /// <summary>
    /// Walks the eight equipment slots and shows only items that carry a power. Gems fill a grid of
    /// four columns on a 28px pitch, and the POWERS header is drawn once, with the first gem.
    /// </summary>
    void UxDhudGems(Player p, float cx, float top, Vector2 md, Vector2 a, float K) {
        int n = 0;
        Item hoverG = null;
        float htX = 0, htY = 0, lastGemRightX = cx - 54f;
        for (int i = 0; i < 8; i++) {
            var g = p.inv.Equipped((Slot)i);
            if (g == null || g.power == Power.None) continue;
            if (n == 0) UxFont.Display(new Rect(cx - 60, top, 120, 10), "POWERS", 1.4f, UxTokens.Muted, TextAnchor.MiddleCenter, false);
            // For example, the fifth gem (n=4) starts row 1 at column 0: dx = cx-54, dy = top+42.
            float dx = lastGemRightX + n % 4 * 28, dy = top + 14 + n / 4 * 28;
            // Each gem gets a phase offset of 0.37. It glints during one eighth of a 1.67s cycle,
            // about 0.21s.
            bool glint = Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 0.6f + n * 0.37f, 1.0f) * 8f) == 0;
            UxDeskHudParts.Gem(dx, dy, 1f, Loot.Def(g.power).color, g.rarity == Rarity.Mythic, glint, 0.5f + 0.3f * Mathf.Sin(Time.unscaledTime * 3f));
            // If hit boxes overlap, the last gem under the pointer wins. Its tooltip is drawn
            // after the loop so it lands above all the gems.
            if (new Rect(dx - 2, dy - 2, 28, 28).Contains(md)) { hoverG = g; htX = dx; htY = dy; }
            n++;
        }
        if (hoverG != null) {
            Vector2 tipAt = a + new Vector2(htX, htY - 4) * K;
            // The tooltip's x is capped at VW - 400 so it stays near the right edge.
            UxDhudTip(new Vector2(Mathf.Min(tipAt.x, VW - 400), tipAt.y), hoverG.name + "\n" + Loot.Def(hoverG.power).name + ": " + Loot.Def(hoverG.power).desc, hoverG.Color);
        }
    }

    float UxDhudNameRow { get { return Mathf.Max(18f, 7f * UxDhudPx(2f) + 4f); } }
    float UxDhudInfoRow { get { return Mathf.Max(18, UxDhudBody(14) + 4); } }
    Rect UxDhudMinimapPlate() {
        // Plate height: 8 top padding, 230 map, a 6 gap, the name row, a 2 gap, the info row and 8
        // bottom padding. The plate is 246 wide, 16px from the top and right edges.
        float mh = 8f + 230f + 6f + UxDhudNameRow + 2f + UxDhudInfoRow + 8f;
        return new Rect(VW - 16f - 246f, 16f, 246f, mh);
    }
    Rect UxDhudOnlineRect() {
        Rect card = UxDhudMinimapPlate();
        // The online pill sits 8px below the plate and is at least 28px tall.
        return new Rect(card.x, card.yMax + 8f, card.width, Mathf.Max(28, UxDhudBody(14) + 10));
    }

    void UxDhudMinimap(Player p) {
        Rect card = UxDhudMinimapPlate();
        Rect r = new Rect(card.x + 8, card.y + 8, 230, 230);
        regionHudMinimapRectPixels = RegionHudPixels(card);
        UxDraw.Panel(card, 1.25f);
        // The texture window is a square of side u in the coordinates WorldToMap returns, centred
        // on the player. It spans bw world units out of the 2*MapExtent total.
        float bw = 90f, tot = WorldGen.MapExtent, u = bw / (2f * tot);
        Vector2 me = WorldGen.WorldToMap(p.Pos);
        Rect uv = new Rect(me.x - u / 2, me.y - u / 2, u, u);
        UxDraw.Fill(r, UxTokens.Navy900);
        if (WorldGen.Minimap) GUI.DrawTextureWithTexCoords(r, WorldGen.Minimap, uv);
        // DrawMapDots gets the same uv window, so the dots line up with the texture crop.
        DrawMapDots(p, r, uv);
        float h = UxDraw.Hair;
        UxDraw.Frame(new Rect(r.x - h, r.y - h, r.width + h * 2, r.height + h * 2), UxTokens.Steel, h);
        // The N needle sits astride the plate's top edge.
        float uMapFS = UxDhudPx(1.6f), uNH = Mathf.Round(7f * uMapFS + 6f);
        Rect nd = UxDraw.Snap(new Rect(r.center.x - 12, card.y - uNH / 2f, 24, uNH));
        UxDraw.Chamfer(nd, UxTokens.Navy900, h * 2f);
        UxDraw.ChamferOutline(nd, UxTokens.Steel, h);
        UxFont.Display(nd, "N", uMapFS, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 1.25f);
        UxFont.Display(new Rect(r.x, r.yMax + 6f, r.width, UxDhudNameRow), World.ZoneName(p.Pos).ToUpperInvariant(), UxDhudPx(2f), UxTokens.Ivory, TextAnchor.MiddleCenter);
        Rect inf = new Rect(r.x + 2, r.yMax + 6f + UxDhudNameRow + 2f, r.width - 4, UxDhudInfoRow);
        int infPx = UxDhudBody(14);
        int left = 0, foundn = 0;
        // Counts chests that are outside the depths and not royal, skipping destroyed ones, along
        // with how many of them are opened.
        foreach (var dch in DepthsChest.All) if (dch && !dch.inDepths && !dch.royal) { left++; if (dch.Opened) foundn++; }
        if (left > 0) {
            string cks = "CHESTS " + foundn + "/" + left;
            float ckW = UxFont.Width(Loc.T(cks), infPx, true) + 4f;
            // When chests exist, the info row splits. The clock or the Elysium dial takes the left
            // side and the counter is right-aligned.
            if (World.Map == MapId.Elysium) HudEly.DrawDial(new Rect(inf.x, inf.y + 2, inf.width * 0.5f, inf.height - 4));
            else if (DayNight.I) {
                // The fractional hour becomes minutes: hour 13.75 shows as 13:45.
                int e = Mathf.FloorToInt(DayNight.I.hour), m = Mathf.FloorToInt((DayNight.I.hour - e) * 60);
                UxFont.Text(new Rect(inf.x, inf.y, inf.width - ckW - 6f, inf.height),
                    "D" + DayNight.I.day + " " + e.ToString("00") + ":" + m.ToString("00"),
                    infPx, UxTokens.Muted, TextAnchor.MiddleLeft, true, infPx);
            }
            // The counter stays gold until every counted chest is opened.
            UxFont.Text(new Rect(inf.xMax - ckW, inf.y, ckW, inf.height), cks, infPx, foundn < left ? UxTokens.Gold : UxTokens.Muted, TextAnchor.MiddleRight, true, infPx);
        } else if (World.Map == MapId.Elysium) {
            HudEly.DrawDial(new Rect(inf.x, inf.y + 2, inf.width, inf.height - 4));
        } else if (DayNight.I) {
            UxFont.Text(inf, DayNight.I.ClockText, infPx, UxTokens.Muted, TextAnchor.MiddleCenter, true, infPx);
        }
    }


    bool UxDhudOnline(Player p) {
        // The region fields are cleared first, so an early return leaves nothing stale behind.
        regionHudOnlineRectPixels = default; regionHudOnlineTextRectPixels = default; regionHudOnlineText = ""; regionHudOnlineFontSizePixels = 0f;
        if (Online.LocalArtReview) return false;
        Rect b = UxDhudOnlineRect();
        bool on = Net.Connected;
        // The local player is counted only while connected.
        int n = Net.Remotes.Count + (on ? 1 : 0);
        string txt = on
            ? n + " ONLINE HERE"
            : "CONNECTING...";
        regionHudOnlineRectPixels = RegionHudPixels(b);
        float h = UxDraw.Hair;
        UxDraw.Chamfer(b, UxTokens.Navy900, h * 2f);
        UxDraw.ChamferOutline(b, UxTokens.Steel, h);
        // When connected, the dot switches between full and half alpha every 0.7s. Otherwise it is
        // solid red.
        float pulse = on ? (Mathf.Repeat(Time.unscaledTime, 1.4f) < 0.7f ? 1f : 0.5f) : 1f;
        UxDraw.Fill(UxDraw.Snap(new Rect(b.x + 10f, b.center.y - 4f, 8f, 8f)), on ? UxChatParts.Alpha(UxTokens.Success, pulse) : UxTokens.Danger);
        int glPx = UxDhudBody(14);
        UxFont.Text(new Rect(b.x + 26f, b.y, b.width - 34f, b.height), txt, glPx, UxTokens.Ivory, TextAnchor.MiddleLeft, true, glPx);
        // The roster drops down only while the pointer is over the pill and the connection is up.
        // The method returns true only when it draws the roster.
        if (!b.Contains(mouse) || !on) return false;
        int rows = 1 + Net.Remotes.Count;
        float rowH = Mathf.Ceil(UxFont.LineHeight(glPx) + 4f);
        Rect roster = new Rect(b.x, b.yMax + 4f, b.width, 12f + rows * rowH);
        UxDraw.Card(roster, false);
        UxFont.Text(new Rect(roster.x + 10f, roster.y + 6f, roster.width - 20f, rowH),
            Loc.Raw(Loc.T("LV ") + p.level + "  " + (p.displayName ?? Loc.T("You")) + Loc.T("  (you)")), glPx, UxTokens.Gold, TextAnchor.MiddleLeft, true, glPx);
        // Row 0 belongs to the local player, so remote players start at row 1.
        int ri = 1;
        foreach (var rm in Net.Remotes.Values) if (rm) {
            UxFont.Text(new Rect(roster.x + 10f, roster.y + 6f + ri * rowH, roster.width - 20f, rowH),
                Loc.Raw(Loc.T("LV ") + rm.level + "  " + rm.heroName + (rm.dead ? Loc.T("  - fallen") : "")),
                glPx, UxTokens.Ivory, TextAnchor.MiddleLeft, false, glPx);
            ri++;
        }
        return true;
    }
}
}
