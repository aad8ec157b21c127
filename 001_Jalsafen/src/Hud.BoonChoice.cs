/*
 * Draws several parts of the in-game HUD with immediate-mode GUI calls: the blessing choice screen
 * and the owned-blessing list, the ultimate-move banner, the style rank and combo counter, XP-rate
 * tracking with a level-up estimate, the patch-notes panel, and the hunter and codex pages.
 * Several draws are timed from Time.unscaledTime against stored start times, so they keep
 * animating while game time is scaled. DrawBoonChoice and DrawBoonList share the boonWasChoosing
 * flag, which restarts the card reveal for each new offer. TrackXpRate fills the xpGains queue
 * that XpEta reads. FancyText is the outlined text helper used by the style readout.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        void DrawBoonChoice()
        {
            float t = Time.unscaledTime;
            // On the first frame of a new offer the start time is captured, so age counts from
            // zero and the fade and card reveal replay for every offer.
            if (!boonWasChoosing) boonShownAt = t;
            boonWasChoosing = true;
            float age = t - boonShownAt;
            // The backdrop fades in over 0.25 s, because age * 4 reaches 1 at that point, up to a
            // final alpha of 0.78.
            Rect(new Rect(0, 0, VW, VH), new Color(0.02f, 0.01f, 0.05f, Mathf.Clamp01(age * 4f) * 0.78f));
            float bob = Mathf.Round(Mathf.Sin(t * 2) * 2);
            PixelFont.Draw(VW / 2 + 3, 138 + bob + 3, "CHOOSE A BLESSING", 6, new Color(0.25f, 0.1f, 0.02f), true, true, true);
            PixelFont.Draw(VW / 2, 138 + bob, "CHOOSE A BLESSING", 6, Art.Hex("ffe08a"), true, true, true);
            Text(new Rect(0, 206, VW, 24), "The rift's patrons offer their power", 17, Art.Hex("c8c0d8"), TextAnchor.MiddleCenter);
            int n = Boons.offer.Count;
            float cardW = 320, cardH = 450, gap = 36;
            // Centres the row of cards. For example, with 3 cards the total width is 3*320 + 2*36
            // = 1032, so x0 = VW/2 - 516.
            float x0 = VW / 2 - (n * cardW + (n - 1) * gap) / 2;
            for (int i = 0; i < n; i++)
            {
                var def = Boons.Get(Boons.offer[i]);
                bool duo = def.patron != def.patron2;
                Color col = Boons.PatronColor(def.patron), col2 = Boons.PatronColor(def.patron2);
                // slide-up reveal with stagger
                float rev = Mathf.Clamp01((age - i * 0.09f) / 0.3f);
                // Card i starts 0.09 s after the previous one and takes 0.3 s to rise, so the
                // third card finishes at age 0.48 s. The cubic ease-out slides it up 90 px and
                // slows it as it lands.
                float ease = 1 - Mathf.Pow(1 - rev, 3);
                Rect r = new Rect(x0 + i * (cardW + gap), 260 + (1 - ease) * 90, cardW, cardH);
                // A card reacts to the mouse only after its reveal has finished, so a half-risen
                // card can't be hovered or clicked.
                bool hot = r.Contains(mouse) && rev >= 1;
                if (hot) r.y -= 10;
                // shadow + body
                Rect(new Rect(r.x + 8, r.y + 10, r.width, r.height), new Color(0, 0, 0, 0.5f * ease));
                Rect(r, new Color(0.05f, 0.04f, 0.09f, 0.98f * ease));
                // patron banner: striped bands
                Rect banner = new Rect(r.x + 6, r.y + 6, r.width - 12, 168);
                for (int s = 0; s < 6; s++)
                {
                    // Six 28 px stripes fill the 168 px banner. They darken step by step, with a
                    // lerp toward the card colour from 0.45 down to 0.9. On a duo card the lower
                    // three stripes use the second patron's colour.
                    var sc = Color.Lerp(duo && s >= 3 ? col2 : col, new Color(0.05f, 0.04f, 0.09f), 0.45f + s * 0.09f);
                    Rect(new Rect(banner.x, banner.y + s * 28, banner.width, 28), new Color(sc.r, sc.g, sc.b, ease));
                    // Odd rows start 4 px further in, so the small squares along each stripe's
                    // lower edge make a checkered fringe.
                    for (float dx = (s % 2) * 4; dx < banner.width; dx += 8) Rect(new Rect(banner.x + dx, banner.y + s * 28 + 24, 4, 4), new Color(sc.r * .8f, sc.g * .8f, sc.b * .8f, ease));
                }
                // dots orbiting the patron sigil, brighter on the lower half
                float sx = r.center.x, sy = banner.y + 78;
                for (int k = 0; k < 10; k++)
                {
                    // The ten dots are spaced 36° apart on a 58 by 22 ellipse. They turn at 0.7
                    // rad/s normally and 2.2 rad/s while the card is hovered.
                    float ang = k * Mathf.PI / 5 + t * (hot ? 2.2f : .7f);
                    Vector2 lash = new Vector2(sx + Mathf.Cos(ang) * 58, sy + Mathf.Sin(ang) * 22);
                    Rect(new Rect(Mathf.Round(lash.x) - 3, Mathf.Round(lash.y) - 3, 6, 6), new Color(1, 1, 1, (Mathf.Sin(ang) > 0 ? .9f : .35f) * ease));
                }
                // The colour is brightened by 20% and capped at 1 per channel. A duo card shows
                // the Duo glyph large and the second patron's glyph small at the lower right.
                Glyph(duo ? Patron.Duo : def.patron, sx, sy, hot ? 9 : 8, new Color(Mathf.Min(1f, col.r * 1.2f), Mathf.Min(1f, col.g * 1.2f), Mathf.Min(1f, col.b * 1.2f), ease));
                if (duo) Glyph(def.patron2, sx + 40, sy + 34, 3, new Color(col2.r, col2.g, col2.b, ease));
                Frame(r, new Color(col.r, col.g, col.b, ease), hot ? 3 : 2);
                if (duo) Frame(new Rect(r.x + 4, r.y + 4, r.width - 8, r.height - 8), new Color(col2.r, col2.g, col2.b, ease), 1);
                // light sweep
                if (hot)
                {
                    // Repeat yields 0 to 1.6 over about 1.33 s, which maps sw from -0.2w to about
                    // 2.04w. The strip is drawn only while sw lies between 0 and w-16. With w =
                    // 320 it shows for about 42% of each cycle and is hidden for the rest.
                    float sw = Mathf.Repeat(t * 1.2f, 1.6f) * r.width * 1.4f - r.width * .2f;
                    if (sw > 0 && sw < r.width - 16) Rect(new Rect(r.x + sw, r.y + 6, 10, r.height - 12), new Color(1, 1, 1, .07f));
                }
                // content
                string patron = duo ? (def.patron + " + " + def.patron2).ToUpperInvariant() : def.patron.ToString().ToUpperInvariant();
                PixelFont.Draw(r.center.x, banner.yMax + 14, patron, 2, new Color(col.r, col.g, col.b, ease), true, true, true);
                string boonName = def.name.ToUpperInvariant();
                // The name drops from 3.5 to 2.6 px scale when it would run wider than the card
                // minus 30 px.
                float bpx = PixelFont.Width(boonName, 3.5f) > r.width - 30 ? 2.6f : 3.5f;
                PixelFont.Draw(r.center.x + 2, banner.yMax + 42 + 2, boonName, bpx, new Color(0, 0, 0, ease), true, true, true);
                PixelFont.Draw(r.center.x, banner.yMax + 42, boonName, bpx, new Color(1, 1, 1, ease), true, true, true);
                int lv = Boons.Level(def.id);
                // For example, a non-duo boon owned at level 2 reads "UPGRADE  LV 2 > 3". A duo
                // card always says DUO BLESSING, whatever its level.
                string tag = duo ? "DUO BLESSING" : lv > 0 ? "UPGRADE  LV " + lv + " > " + (lv + 1) : "NEW BLESSING";
                Color cTag = duo ? Art.Hex("ffd34a") : lv > 0 ? Art.Hex("8affc0") : Art.Hex("c8c0d8");
                float tw = PixelFont.Width(tag, 2f) + 16;
                Rect pill = new Rect(r.center.x - tw / 2, banner.yMax + 78, tw, 20);
                Rect(pill, new Color(cTag.r * .2f, cTag.g * .2f, cTag.b * .2f, ease));
                Frame(pill, new Color(cTag.r, cTag.g, cTag.b, ease), 1);
                PixelFont.Draw(r.center.x, pill.y + 3, tag, 2, new Color(cTag.r, cTag.g, cTag.b, ease), true, true, true);
                RichText(new Rect(r.x + 24, banner.yMax + 112, r.width - 48, 140), def.desc, 16, new Color(0.92f, 0.9f, 0.96f, ease));
                // key hint chip
                Rect chip = new Rect(r.center.x - 18, r.yMax - 42f, 36, 28);
                Rect(chip, new Color(0.1f, 0.09f, 0.15f, ease));
                Frame(chip, new Color(col.r, col.g, col.b, ease), 2);
                PixelFont.Draw(chip.center.x, chip.y + 7, (i + 1).ToString(), 2.5f, new Color(1, 1, 1, ease), true, true, true);
                // A pick comes either from a left click on the hovered card or from a number-row
                // key: Unity's KeyCode.Alpha1 is 49, so card i matches the key showing i+1 on its
                // chip. Both paths require the card to be fully revealed.
                if (rev >= 1f && ((hot && clicked && Event.current.type == EventType.MouseDown) || (Event.current.type == EventType.KeyDown && (int)Event.current.keyCode == 49 + i)))
                {
                    ImpactFlash.Spawn(Player.I ? Player.I.Pos + Vector3.up : Vector3.zero, col, 2f, 0.2f, true);
                    // Clearing the flag before Pick lets the next offer restart its reveal. Using
                    // the event stops other controls from handling the same click or key. The
                    // return ends this pass so no later card is drawn or tested.
                    boonWasChoosing = false;
                    Boons.Pick(i);
                    Event.current.Use();
                    return;
                }
            }
        }

        void DrawBoonList()
        {
            // Resetting here keeps the flag false whenever no choice is open, so the next choice
            // screen gets a fresh start time.
            if (!Boons.Choosing) boonWasChoosing = false;
            if (Boons.Count == 0) return;
            float x = 18, y = VH - 268f;
            PixelFont.Draw(x, y, "BLESSINGS", 2, Art.Hex("b48cff")); y += 20;
            // Each owned entry gets a 24 px row. o.Value is compared with the level dots as the
            // owned level.
            foreach (var o in Boons.Owned)
            {
                var d = Boons.Get(o.Key);
                Color c = Boons.PatronColor(d.patron);
                // chip backing
                Rect bgc = new Rect(x - 4, y - 2, 250, 22);
                Rect(bgc, new Color(0, 0, 0, .35f));
                Rect(new Rect(bgc.x, bgc.y, 3, bgc.height), c);
                Glyph(d.patron != d.patron2 ? Patron.Duo : d.patron, x + 12, y + 9, 1.8f, c);
                PixelFont.Draw(x + 28, y + 3, d.name.ToUpperInvariant(), 2, Color.Lerp(c, Color.white, .5f));
                if (d.maxLv > 1)
                {
                    // level dots, top right of chip
                    for (int k = 0; k < d.maxLv; k++)
                        Rect(new Rect(bgc.xMax - 12 - (d.maxLv - k) * 9, y + 6, 6, 6), k < o.Value ? c : new Color(1, 1, 1, .15f));
                }
                y += 24;
            }
        }

        /// <summary>
        /// Sets the banner that DrawUltimate shows for the next 1.1 s of unscaled time. The call is
        /// ignored while Ghosts.Active is true.
        /// </summary>
        public static void Ultimate(string name, Color c) { if (Ghosts.Active) return; ultName = name.ToUpper(); ultColor = c; ultAt = Time.unscaledTime; }

        void DrawUltimate()
        {
            float age = Time.unscaledTime - ultAt;
            if (age > 1.1f || ultName == null) return;
            // A white flash starts at 0.35 alpha and fades to nothing over the first 0.12 s.
            if (age < .12f) Rect(new Rect(0, 0, VW, VH), new Color(1, 1, 1, (1 - age / .12f) * 0.35f));
            float slide = Mathf.Clamp01(age / 0.15f); // smooth curtain, not a 1-frame pop
            // Over 0.85 to 1.1 s the bars, fill and text fade out together, and the bars shrink
            // back to nothing as they go.
            float fadeOut = Mathf.Clamp01((age - .85f) / .25f);
            float bars = 90 * slide * (1 - fadeOut);
            float cy = VH * .36f;
            Color bc = ultColor; bc.a = .75f * (1 - fadeOut);
            Rect(new Rect(0, cy - bars / 2, VW, bars), new Color(0, 0, 0, .55f * (1 - fadeOut)));
            Rect(new Rect(0, cy - bars / 2, VW, 4 * slide), bc);
            Rect(new Rect(0, cy + bars / 2 - 4 * slide, VW, 4 * slide), bc);
            // text: big, drifts in from the left
            float drift = Mathf.Lerp(-200, 0, 1 - Mathf.Pow(1 - slide, 3)) + age * 40;
            Color tc = Color.Lerp(Color.white, ultColor, .35f); tc.a = 1 - fadeOut;
            PixelFont.Draw(VW / 2 + drift, cy - 24.5f, ultName, 7, tc, true, true, true);
        }

        /// <summary>
        /// Colours for style ranks 1 to 5. Any other value, including 0, gets white.
        /// </summary>
        public static Color RankColor(int r) => r switch { 1 => Art.Hex("a0a0b0"), 2 => Art.Hex("6ac8ff"), 3 => Art.Hex("6aff9a"), 4 => Art.Hex("ffb04a"), 5 => Art.Hex("ff4a8a"), _ => Color.white };
        void FancyText(float x, float y, string s, float px, Color c, bool center = true)
        {
            float tw = PixelFont.Width(s, px);
            float lx = center ? x - tw / 2 : x;
            Color dark = new Color(0.05f, 0.03f, 0.08f, c.a);
            // The outline offset is half the pixel scale, rounded, and at least 1. For example, px
            // 2 gives o = 1 and px 9 gives o = 5 (Mathf.Round rounds 4.5 to even, which is 4, but
            // 9 * .5 = 4.5 rounds to 4; the offset is never below 1).
            float o = Mathf.Max(1, Mathf.Round(px * .5f));
            PixelFont.Draw(lx - o, y, s, px, dark);
            PixelFont.Draw(lx + o, y, s, px, dark);
            PixelFont.Draw(lx, y - o, s, px, dark);
            // The copy below is offset by 2o rather than o, which gives the outline a heavier
            // bottom edge.
            PixelFont.Draw(lx, y + o + o, s, px, dark);
            Color body = new Color(c.r * .7f, c.g * .7f, c.b * .7f, c.a);
            PixelFont.Draw(lx, y, s, px, body);
            // glassy highlight top half (clipped via GUI group math)
            float cap = 7 * px;
            // The group starts at (lx-o, y-o), so drawing at local (o, o) lands on (lx, y). The
            // group's height, 0.55 of 7*px plus o, clips the lighter copy to the top of the text.
            // For example, px 2 gives a 8.7 px tall clip.
            GUI.BeginGroup(new Rect(lx - o, y - o, tw + o * 2, cap * .55f + o));
            PixelFont.Draw(o, o, s, px, Color.Lerp(c, Color.white, .35f));
            GUI.EndGroup();
        }

        void DrawStyle(Player p, float x, float y)
        {
            // When UxOvOn is set, the alternative style readout draws instead of all of the code
            // below.
            if (UxOvOn) { UxOvStyle(p, x, y); return; }
            float t = Time.unscaledTime;
            DrawComboEnd();
            int r = p.StyleRank;
            bool tagsLive = Player.ComboTags.Count > 0 && t - Player.ComboTags[Player.ComboTags.Count - 1].t < 2.6f;
            // Nothing is shown while the rank is 0, the combo is under 3 hits and no tag is under
            // 2.6 s old. Resetting lastHitsShown makes the next combo's first count punch in.
            if (r == 0 && p.comboHits < 3 && !tagsLive) { lastHitsShown = 0; return; }
            Color rc = RankColor(r);
            float sy = y - 40;
            if (r > 0)
            {
                float pop = Mathf.Max(0, p.rankPop);
                float sz = 9 + Mathf.Round(pop * 4);
                // At rank 5 the rank letter jitters sideways by up to 2 px.
                float walk = r == 5 ? Mathf.Round(Mathf.Sin(t * 40) * 2) : 0;
                Rect medal = new Rect(x - 6, sy - 6, 84, 84);
                Rect(medal, new Color(rc.r * .15f, rc.g * .15f, rc.b * .15f, .55f));
                Frame(medal, new Color(rc.r, rc.g, rc.b, .5f + pop * .5f), 2);
                FancyText(x + 36 + walk, sy + 4, Player.RankNames[r], sz, rc, true);
                PixelFont.Draw(x + 92, sy + 6, RankWords[r], 2.5f, rc);
                PixelFont.Draw(x + 92, sy + 30, "+" + (r * 3) + "% DMG", 2, Art.Hex("e8e0f0"));
                float rMin = r == 5 ? 75f : r == 4 ? 50f : r == 3 ? 30f : r == 2 ? 15f : 5f;
                float rMax = r == 5 ? 100f : r == 4 ? 75f : r == 3 ? 50f : r == 2 ? 30f : 15f;
                // Fills the bar with progress through the current rank's style band. For example,
                // rank 3 covers 30 to 50, so style 40 gives 0.5, which is 75 of the 150 px.
                float rf = Mathf.InverseLerp(rMin, rMax, p.style);
                Rect tb = new Rect(x + 92, sy + 50, 150f, 6); Rect(tb, new Color(0, 0, 0, .7f)); Rect(new Rect(tb.x, tb.y, tb.width * rf, tb.height), rc);
            }
            sy += 90;
            // combo hits counter
            if (p.comboHits >= 3)
            {
                // Any change in the hit count restarts the punch. The punch decays at 6 per
                // second, so it lasts about 0.17 s and grows the digits from scale 5 up to 7.
                if (p.comboHits != lastHitsShown) { hitPunchT = 1; lastHitsShown = p.comboHits; }
                hitPunchT = Mathf.Max(0, hitPunchT - GuiDt * 6);
                int h = p.comboHits;
                // The count turns yellow at 10 hits, orange at 25 and pink at 50.
                Color hc = h >= 50 ? Art.Hex("ff6ad8") : h >= 25 ? Art.Hex("ff9a3a") : h >= 10 ? Art.Hex("ffd34a") : Color.white;
                float sz = 5 + Mathf.Round(hitPunchT * 2);
                FancyText(x, sy, h.ToString(), sz, hc, false);
                float hw = PixelFont.Width(h.ToString(), sz);
                PixelFont.Draw(x + hw + 10, sy + 6, "HITS", 2.5f, hc);
                PixelFont.Draw(x + hw + 10, sy + 26, Mathf.RoundToInt(p.comboDmg).ToString("N0") + " DMG", 1.8f, Art.Hex("c8c0b0"));
                // combo drain timer
                float f = p.ComboTimeFrac;
                Rect cb = new Rect(x, sy + 44, 200, 5); Rect(cb, new Color(0, 0, 0, .7f));
                // Below 30% remaining, the drain bar blinks red four times a second.
                Color bc = f < 0.3f && Mathf.Repeat(t * 8, 1) < 0.5f ? Art.Hex("ff5a4a") : hc;
                Rect(new Rect(cb.x, cb.y, cb.width * f, cb.height), bc);
                sy += 60;
            }
            // live style tags with start snap and fade (up to 4)
            {
                int shown = 0;
                // Walks from the newest tag back, skipping expired ones, until four are shown.
                for (int i = Player.ComboTags.Count - 1; i >= 0 && shown < 4; i--)
                {
                    var ln = Player.ComboTags[i];
                    float a = t - ln.t; if (a > 2.6f) continue;
                    // Each tag slides 40 px into place over 0.15 s. It fades over the last 0.5 s
                    // of its 2.6 s life.
                    float snap = Mathf.Clamp01(a / 0.15f), fade = Mathf.Clamp01((2.6f - a) / .5f);
                    float kx = (1 - snap) * 40;
                    Color col = new Color(ln.color.r, ln.color.g, ln.color.b, fade);
                    Rect(new Rect(x + kx, sy + shown * 24, 4, 18), col);
                    FancyText(x + 12 + kx, sy + shown * 24 + 2, "+ " + ln.text, 2, col, false);
                    shown++;
                }
            }
        }

        // XP gained over the last 3 minutes, and when the next talent tier / zone gate opens.
        void TrackXpRate(Player p)
        {
            // Samples only on Repaint, since OnGUI can run several times per frame and each pass
            // would otherwise compare against the same values.
            if (Event.current.type != EventType.Repaint) return;
            // The first sample only records a baseline, because there is nothing to compare
            // against yet.
            if (xpSeenLevel < 0) { xpSeenLevel = p.level; xpSeen = p.xp; return; }
            // At the same level the gain is the difference in xp. When the level has fallen, the
            // gain is zero.
            long gained = p.level > xpSeenLevel ? p.xp + 1 + 0 :
                          p.level == xpSeenLevel ? p.xp - xpSeen : 0;
            if (p.level < xpSeenLevel) xpGains.Clear(); // respec/reset
            if (gained > 0) xpGains.Enqueue(new KeyValuePair<float, long>(Time.time, gained));
            xpSeenLevel = p.level; xpSeen = p.xp;
            while (xpGains.Count > 0 && Time.time - xpGains.Peek().Key > 180f) xpGains.Dequeue();
        }

        string XpEta(Player p)
        {
            // Needs at least three samples, otherwise returns no estimate.
            if (xpGains.Count < 3) return null;
            long total = 0; foreach (var e in xpGains) total += e.Value;
            // The span is clamped to at least 30 s, so a burst right after the first sample can't
            // project a very high rate. For example, 600 xp over 60 s is 10 xp/s, and 900 xp still
            // needed gives 90 s, shown as "2m".
            float span = Mathf.Clamp(Time.time - xpGains.Peek().Key, 30f, 180f);
            float rate = total / span;
            if (rate <= 0.01f) return null;
            float secs = (p.XpToNext - p.xp) / rate;
            // Estimates over three hours are dropped, as are rates at or under 0.01 xp/s.
            if (secs > 3f * 3600) return null;
            return secs < 60 ? Mathf.CeilToInt(secs) + "s"
                 : secs < 3600 ? Mathf.CeilToInt(secs / 60f) + "m"
                 : (secs / 3600f).ToString("0.0") + "h";
        }

        /// <summary>
        /// Returns the nearest level above the player's that unlocks a talent tier or a region,
        /// with its colour through c. It returns null when none remains.
        /// </summary>
        string NextMilestone(Player p, out Color c)
        {
            int bestLevel = int.MaxValue; string bestText = null;
            c = Art.Hex("c8b8a0");
            for (int i = 0; i < Talents.UnlockLevel.Length; i++)
            {
                int lvl = Talents.UnlockLevel[i];
                // With >= here, the lowest index wins among tiers at the same level.
                if (lvl <= p.level || lvl >= bestLevel) continue;
                bestLevel = lvl; bestText = "talent tier " + (i + 1);
                c = Art.Hex("ffd27a");
            }
            for (int i = 0; i < Regions.All.Length && i < Waykeeper.MinLevel.Length; i++)
            {
                int lvl = Waykeeper.MinLevel[i];
                // With > here, a region gate at the same level as the chosen talent tier replaces
                // it in the text and colour.
                if (lvl <= p.level || lvl > bestLevel) continue;
                bestLevel = lvl; bestText = Regions.Meta(Regions.All[i]).title;
                c = Regions.Meta(Regions.All[i]).color;
            }
            return bestText == null ? null : "Lv " + bestLevel + ": " + bestText + " opens";
        }

        public static void FeatToast(int i)
        {
            // featNew is set even when the index is out of range and no notice is queued.
            featNew = true;
            if (i < 0 || i >= Feats.All.Length) return;
            var d = Feats.All[i];
            QueueNotice10("feat:" + i, d.name, d.desc + "  ·  +" + d.gold + " gold", d.c, 70, 5f, null, -1, -1, 0d, null, 0.5f);
        }

        void DrawFeatToast()
        {
        }

        void DrawPatchNotes()
        {
            if (Online.LocalArtReview && Online.LocalReviewFlag("artreviewgrass")) return;
            // The stored notes version is read once per session. The panel opens when that value
            // differs from NotesVersion.
            if (!notesChecked)
            {
                notesChecked = true;
                notesOpen = PlayerPrefs.GetString("ps_notes", "") != NotesVersion;
            }
            if (!notesOpen) return;
            // The panel grows with the notes: 64 px header, 34 px per note and 70 px for the
            // button.
            Rect r = new Rect(VW / 2 - 440, VH / 2 - 260, 880, 64 + notes.Length * 34 + 70);
            Panel(r, 0.97f);
            Frame(new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6), Art.Hex("ffd34a"), 2);
            PixelFont.Draw(r.center.x, r.y + 20, "WHAT'S NEW", 3, Art.Hex("ffd34a"), true, true, true);
            float ny = r.y + 64;
            foreach (var n in notes)
            {
                Rect(new Rect(r.x + 28, ny + 7, 6, 6), Art.Hex("b77bff"));
                Text(new Rect(r.x + 44, ny, r.width - 72, 30), n, 14, Art.Hex("e8e0d0"));
                ny += 34;
            }
            if (Button(new Rect(r.center.x - 90, r.yMax - 56, 180, 38), "LET'S GO", 15))
            {
                notesOpen = false;
                // Closing persists the version, so the panel stays shut on later runs. Any
                // PlayerPrefs exception is swallowed, so the panel still closes for this session.
                try { PlayerPrefs.SetString("ps_notes", NotesVersion); PlayerPrefs.Save(); } catch { }
            }
        }

        void DrawHunter(Player p, Rect r)
        {
            // kinds seen, sorted by kills
            var kinds = new List<EnemyKind>();
            if (p.beastKills != null)
                for (int i = 0; i < p.beastKills.Length; i++)
                {
                    var k = (EnemyKind)i;
                    // Only kinds with at least one kill are listed. Shard and Totem are excluded.
                    if (p.beastKills[i] > 0 && k != EnemyKind.Shard && k != EnemyKind.Totem) kinds.Add(k);
                }
            // Sorts by kill count, highest first.
            kinds.Sort((a, b) => p.beastKills[(int)b].CompareTo(p.beastKills[(int)a]));
            int mastered = 0; foreach (var k in kinds) if (Mastery.Tier(p, k) == 3) mastered++;
            Text(new Rect(r.x + 24, r.y + 20, r.width - 48, 24), kinds.Count + " kinds hunted  ·  " + mastered + " mastered", 16, Art.Hex("c8c0b0"), TextAnchor.UpperRight);
            if (kinds.Count == 0)
            {
                Text(new Rect(r.x, r.y + 140, r.width, 60), "Slay monsters to earn Hunter Ranks.\n10 / 50 / 200 of a kind = +5 / 10 / 15% damage to that kind.",
                    15, Art.Hex("a09880"), TextAnchor.MiddleCenter);
                return;
            }
            // Two columns of up to 22 entries make at most 11 rows. Entry i goes to column i % 2
            // and row i / 2.
            int cols = 2, visible = Mathf.Min(kinds.Count, 22);
            float rowH = 54f, colW = (r.width - 48 - 20) / cols;
            for (int i = 0; i < visible; i++)
            {
                var k = kinds[i];
                int favor = p.beastKills[(int)k]; int tier = Mastery.Tier(p, k);
                Rect row = new Rect(r.x + 24 + (i % cols) * (colW + 20), r.y + 64 + (i / cols) * rowH, colW, rowH - 6);
                Color rc = tier > 0 ? Mastery.RankColor[tier] : new Color(0.4f, 0.38f, 0.45f);
                Rect(row, tier == 3 ? new Color(0.14f, 0.11f, 0.04f, 1) : new Color(0.06f, 0.05f, 0.08f, 1));
                Frame(row, tier > 0 ? new Color(rc.r, rc.g, rc.b, 0.6f) : new Color(1, 1, 1, 0.08f), 1);
                for (int d = 0; d < 3; d++)
                {
                    Color dc = d < tier ? Mastery.RankColor[d + 1] : new Color(1, 1, 1, 0.10f);
                    float dx = row.x + 12 + d * 12, dy = row.y + 10;
                    // Each of the three rank marks is a plus sign made of two overlapping rects. A
                    // mark is lit in its own rank colour once that rank is reached.
                    Rect(new Rect(dx + 2, dy, 4, 10), dc); Rect(new Rect(dx, dy + 3, 8, 4), dc);
                }
                Text(new Rect(row.x + 52, row.y + 4, 220, 20), Mastery.Pretty(k), 14, tier > 0 ? Color.white : Art.Hex("b8b0c0"));
                string bonus = tier > 0 ? "+" + (tier * 5) + "% damage" : "no rank yet";
                Text(new Rect(row.x + 12, row.y + 4, row.width - 24, 20), bonus, 12, tier > 0 ? rc : Art.Hex("6a6280"), TextAnchor.UpperRight);
                int nextNeed = tier < 3 ? Mastery.Need[tier] : Mastery.Need[2];
                int prevNeed = tier > 0 ? Mastery.Need[tier - 1] : 0;
                // The bar shows progress between the previous and the next threshold. For example,
                // with thresholds 10 and 50 and 30 kills, f is 20/40 = 0.5. At tier 3 the bar is
                // full, and the text shows the plain kill count.
                float f = tier >= 3 ? 1f : Mathf.Clamp01((float)(favor - prevNeed) / (nextNeed - prevNeed));
                Rect b = new Rect(row.x + 52, row.y + 28, row.width - 140, 6);
                Rect(b, new Color(0, 0, 0, 0.6f));
                Rect(new Rect(b.x, b.y, b.width * f, b.height), tier >= 3 ? Mastery.RankColor[3] : Mastery.RankColor[Mathf.Min(3, tier + 1)]);
                Text(new Rect(b.xMax + 8, row.y + 22, 80, 18), tier >= 3 ? favor + " slain" : favor + " / " + nextNeed, 11, Art.Hex("a09880"));
            }
            Text(new Rect(r.x, r.yMax - 30, r.width, 20), "Rank up by slaying more of a kind  ·  J or Esc: close", 12, Art.Hex("8a8070"), TextAnchor.MiddleCenter);
        }

        void DrawCodex(Player p, Rect r)
        {
            var mine = Loot.CodexFor(p.cls);
            int found = 0;
            // Counts the class's codex powers whose ids are in the player's codex set.
            foreach (Power pw in mine) if (p.codex.Contains((int)pw)) found++;
            Text(new Rect(r.x + 24, r.y + 20, r.width - 48, 24),
                found + " / " + mine.Count + " powers discovered", 16, Art.Hex("c8c0b0"), TextAnchor.UpperRight);
            // The row height shrinks from 44 px so that ceil(count/2) rows fit above the 110 px of
            // header and footer.
            float rowH = Mathf.Min(44f, (r.height - 110f) / Mathf.Ceil(mine.Count / 2f));
            Power hoverPower = Power.None; Rect hoverRect = default;
            for (int i = 0; i < mine.Count; i++)
            {
                Power pw = mine[i];
                var def = Loot.Def(pw);
                bool known = p.codex.Contains((int)pw);
                Rect row = new Rect(r.x + 24 + (i % 2) * 456, r.y + 64 + (i / 2) * rowH, 436, rowH - 4);
                Rect(row, known ? new Color(def.color.r * 0.12f, def.color.g * 0.12f, def.color.b * 0.12f, 1) : new Color(0.05f, 0.045f, 0.08f, 1));
                Frame(row, known ? new Color(def.color.r, def.color.g, def.color.b, 0.6f) : new Color(1, 1, 1, 0.08f), 1f);
                Color iconC = known ? def.color : new Color(1, 1, 1, 0.12f);
                // Forces full opacity on the icon colour. The icon is drawn in that colour only
                // for known powers.
                iconC.a = 1f;
                float iy = row.y + row.height / 2 - 6;
                Rect(new Rect(row.x + 14, iy + 2, 12, 8), known ? iconC : new Color(0.2f, 0.2f, 0.25f));
                Rect(new Rect(row.x + 16, iy, 8, 12), known ? iconC : new Color(0.2f, 0.2f, 0.25f));
                string slotName = Loot.SlotName(def.slot, p.cls);
                if (known)
                {
                    Text(new Rect(row.x + 36, row.y + 2, 300, 20), def.name, 14, def.color);
                    Text(new Rect(row.x + 12, row.y + 2, row.width - 24, 20), (def.mythic ? "MYTHIC " : "" ) + slotName, 11, def.mythic ? Art.Hex("ff6a9a") : Art.Hex("a09880"), TextAnchor.UpperRight);
                    // Only a known power can become the hovered one, so the tooltip never reveals
                    // an undiscovered entry.
                    if (row.Contains(mouse)) { hoverPower = pw; hoverRect = row; }
                }
                else
                {
                    Text(new Rect(row.x + 36, row.y + 2, 300, 20), "???", 14, Art.Hex("6a6280"));
                    Text(new Rect(row.x + 12, row.y + 2, row.width - 24, 20), (def.mythic ? "Mythic " : "Legendary ") + slotName.ToLowerInvariant(), 11, Art.Hex("5a5470"), TextAnchor.UpperRight);
                }
                // The description line is drawn only when rows are at least 40 px tall.
                if (rowH >= 40f) Text(new Rect(row.x + 36, row.y + 20, row.width - 48, 18), known ? def.desc : (def.mythic ? "Dropped only by the strongest foes." : "Not yet found."), 11, known ? Art.Hex("c8c0b0") : Art.Hex("5a5470"));
            }
            // The tooltip is drawn after the loop, so it sits on top of every row.
            if (hoverPower != Power.None) Tooltip(new Vector2(hoverRect.x, hoverRect.y - 6), Loot.Def(hoverPower).name + "\n" + Loot.Def(hoverPower).desc, Loot.Def(hoverPower).color, true);
            Text(new Rect(r.x, r.yMax - 30, r.width, 20), "Find legendaries to fill the Codex  ·  J or Esc: close", 12, Art.Hex("8a8070"), TextAnchor.MiddleCenter);
        }
    }
}
