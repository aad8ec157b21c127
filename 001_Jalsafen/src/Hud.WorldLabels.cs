using UnityEngine;

namespace Jalsafen {
// ============================================================
//  HUD - the in-world layer: name plates, loot labels and edge arrows,
//  floating combat numbers and speech bubbles.
// ============================================================
public partial class Hud : MonoBehaviour {
    // WORLD LABELS - one label layer: hero and NPC plates, Pip, monster plates, loot pills
    // and the edge arrows that point at what matters off-screen.
    void DrawWorldLabels(Player p) {
        // Drawing only on Repaint also keeps the per-frame work below from running several times
        // per frame.
        if (Event.current.type != EventType.Repaint) return; // World labels are misplaced/stale on raw events; draw only after Layout has the current GUI scale.
        // PLATES - own hero (with the Twitch LIVE badge), Ilsa (travel), Orrin (gamble · reforge),
        //   the dungeon gate and nearby ready shrines; in town, the stash tip.
        if (Show12(HudPart12.WorldLabels)) {
            RefreshHeroPlateRanks();
            if (!p.dead) {
                Vector2 at = HeroPlateAnchor(p.Pos, p.rig);
                // The badge flag follows the same condition as an online name being available.
                bool spoke = !string.IsNullOrEmpty(Online.CharName) || (Online.SignedIn && !string.IsNullOrEmpty(Online.UserName));
                // Name fallback order: character name, then account name if signed in, then the
                // class title.
                string who = !string.IsNullOrEmpty(Online.CharName) ? Online.CharName : (spoke ? Online.UserName : p.kit.Title);
                Rect plate = DrawHeroPlate(at, who, p.level, p.cls, alpha: 1f, rank: OwnHeroPlateRank(),
                    self: true, vip: Entitlements.Vip, raw: spoke);
                string live = TwitchLink.LiveChannel(Online.SignedIn ? Online.UserName : "");
                if (live != null) LiveBadge(at.x, plate.y - 3f, live, 1f, 1.8f, site: TwitchLink.LiveSite(Online.UserName));
            }
            if (Waykeeper.I) NpcPlate(p, Waykeeper.I.transform.position + Vector3.up * 3.6f, "ILSA", "TRAVEL", Art.Hex("8ff3ff"));
            if (Curio.I) NpcPlate(p, Curio.I.transform.position + Vector3.up * 3.2f, "ORRIN", "GAMBLE · REFORGE", Art.Hex("ffd27a"));
            if (WorldGen.DungeonGate.x < 9000f && !WorldGen.InDungeon(p.Pos))
                NpcPlate(p, WorldGen.DungeonGate + Vector3.up * 4.4f, WorldGen.DepthsName.ToUpperInvariant(),
                    "DUNGEON · LV " + WorldGen.DepthsLevel + "-" + (WorldGen.DepthsLevel + 2), Regions.Meta(World.Map).color);
            foreach (var sh in Shrine.All) if (sh && sh.Ready) {
                    Vector3 d = sh.transform.position - p.Pos;
                    // Ready shrines get a plate only within 25 units (625 squared).
                    if (d.sqrMagnitude < 625f)
                        NpcPlate(p, sh.transform.position + Vector3.up * 3.4f,
                            Shrine.Name(sh.kind).ToUpperInvariant(), Shrine.Desc(sh.kind), Shrine.Col(sh.kind));
                }
            if (World.InSafeZone(p.Pos))
                Tip("stash", "Your stash", "In town, the inventory has a STASH tab (40 slots). Ctrl+Click a backpack item to store it - stored items are safe when you die.", "e8b860");
        }

        // PIP's NAME + EVOLUTION STAGE - over your follower, so it reads as YOUR companion
        // rather than a quiet sprite.
        Companion pet = Companion.I;
        // Pip's block also runs when only speech is enabled, so the voice bubble works with world
        // labels off.
        if (pet && pet.stage >= 0 && (ShowDetail12(HudPart12.WorldLabels) || ShowDetail12(HudPart12.Speech))) {
            Vector2 g = ToGUI(pet.transform.position + Vector3.up * (1f + pet.stage * 0.25f));
            // A GUI x of -500 or less is treated as off-screen, and nothing is drawn.
            if (g.x > -500f) {
                string owner = PipOwner();
                string name = owner != null ? Loc.Raw("PIP · " + owner.ToUpperInvariant())
                            : "PIP · " + Companion.StageName[pet.stage].ToUpperInvariant();
                if (ShowDetail12(HudPart12.WorldLabels)) {
                    PixelFont.Draw(g.x, g.y - 18f, name, 1.4f, Art.Hex("ffd0a0"), bold: true, outline: true, center: true);
                    // evolution pips: how far along the line you are
                    for (int k = 0; k < 4; k++) Rect(new Rect(g.x - 15f + k * 8f, g.y - 6f, 5f, 3f),
                        k <= pet.stage ? Art.Hex("ffb070") : new Color(1f,1f,1f,0.15f));
                }
                if (ShowDetail12(HudPart12.Speech)) DrawPipVoice(g); // Pip's short unique talk nametag+bubble
                Rect pipHit = new Rect(g.x - 40f, g.y - 22f, 80f, 40f);
                if (ShowDetail12(HudPart12.WorldLabels) && pipHit.Contains(mouse)) {
                    // The stage < 3 check keeps the StageName/StageLevel index at stage+1 in
                    // range. The four evolution pips cover stages 0 to 3.
                    string evo = pet.stage < 3 ? "Evolves into " + Companion.StageName[pet.stage + 1] + " at Lv " + Companion.StageLevel[pet.stage + 1] : "Fully evolved";
                    Affinity aff = Affinity.For(p);
                    Tooltip(new Vector2(g.x - 60f, g.y - 26f),
                        "Pip  ·  " + Companion.StageName[pet.stage] + "\n" + evo + "\nTakes your weapon's element: " + aff.adj,
                        Art.Hex("ffd0a0"), true);
                }
            }
        }
        // WORLD BEHAVIOUR LABELS (unit plates - skipped when the label layer is off).
        if (!Show12(HudPart12.WorldLabels)) return;
        foreach (var u in Unit.All) {
            if (u == p || u.dead || u.isBoss) continue;
            Vector3 d = u.Pos - p.Pos; if (d.sqrMagnitude > 676f) continue; // 26u
            // Wild pets draw their own plate, and none of the enemy filters below apply to them.
            if (u is WildPet wp) { DrawWildPetPlate(p, wp); continue; }
            bool engaged = Time.time - u.lastHurtTime < 4f;
            var e = u as Enemy;
            // Souls (any soulMode but None) get no plate at all.
            if (e != null && e.soulMode != SoulMode.None) continue;
            if (e != null && e.elyDormant && !engaged && e.IsEly) continue;
            bool nemesis = p.IsNemesis(u);
            // Ordinary enemies get a plate only while they were hurt in the last 4 seconds.
            // Elites, rares, corrupted enemies, dummies and the nemesis always get one.
            if (!(engaged || u.elite || u.rare || (e != null && e.corrupted) || u is TrainingDummy || nemesis)) continue;
            Vector2 g = ToGUI(u.Pos + Vector3.up * (u.height + 0.35f));
            Color tc = Art.Hex("f0e0d0");
            if (u.rare)        tc = Art.Hex("ffd34a");
            else if (u.elite)  tc = Art.Hex("6f9bff");
            else if (e != null && e.corrupted) tc = Art.Hex("c080ff");
            float bw = u.rare ? 140 : (u.elite ? 90 : 64);
            if (u is TrainingDummy dum) {
                Text(new Rect(g.x - 100f, g.y - 22f, 200f, 18f), "Training Dummy", 13, tc, TextAnchor.MiddleCenter, true);
                if (dum.Dps > 0f) Text(new Rect(g.x - 100f, g.y - 4f, 200f, 18f), "DPS: " + Mathf.RoundToInt(dum.Dps), 14, Art.Hex("ffd34a"), TextAnchor.MiddleCenter, true);
            } else {
            // NAME + a level tag: LVxx tells you what it is NOW - warm when above you, chill when beneath you.
            string nm = u.displayName.ToUpperInvariant() + " ";
            int dl = u.level - p.level;
            // The "!!" prefix uses the same 5-level threshold as the red colour.
            string lvTag = (dl >= 5 ? "!! LV" : "LV") + u.level;
            // Level bands relative to the hero: 5 or more above is red, 3 to 4 above is orange, -3
            // to +2 is neutral, -5 to -4 is green, and anything lower is grey.
            Color ltc = dl >= 5 ? Art.Hex("ff4a3a") : dl >= 3 ? Art.Hex("ffa04a") : dl >= -3 ? Art.Hex("f0e8d8") : dl >= -5 ? Art.Hex("7ae08a") : Art.Hex("8a8a8a");
            float wn = PixelFont.Width(nm, 2f), wl = PixelFont.Width(lvTag, 2f);
            PixelFont.Draw(g.x - (wn + wl) / 2f, g.y - 22f, nm, 2f, tc, bold: false, outline: true, center: true);
            PixelFont.Draw(g.x - (wn + wl) / 2f + wn + 2f, g.y - 22f, lvTag, 2f, ltc, bold: false, outline: true, center: true);
            // bp flips between 0 and 1 twice a second, so the text pulses between 2.4 and 2.6
            // scale.
            if (nemesis) { float bp = Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 2f, 1f) * 2f);
                PixelFont.Draw(g.x, g.y - (u.rare ? 58 : u.elite ? 52 : 40), "REVENGE!", 2.4f + bp * 0.2f, Art.Hex("ff4a3a"), bold: true, outline: true, center: true); }
            // hunt-mastery mark: this hero's tier against this monster KIND
            int htier = e != null ? Mastery.Tier(p, e.kind) : 0;
            if (htier > 0) {
                const int hw = 10, hh = 10; float hx = g.x + (wn + wl) / 2f + 8f, hy = g.y - 20f;
                Color hc = Mastery.RankColor[htier];
                Rect(new Rect(hx + 1f, hy - 1f, hw - 4, hh + 2), Color.black);
                Rect(new Rect(hx - 1f, hy + 2f, hw, hh - 4), Color.black);
                Rect(new Rect(hx + 2f, hy, 4, hh), hc);
                Rect(new Rect(hx, hy + 3f, hw - 2, 4), hc);
                Rect(new Rect(hx + 2f, hy + 1f, 2, 2), Color.white); // glint
            }
            if (u.rare) {
                // h steps through 0, 0.25, 0.5, 0.75 and 1 instead of changing smoothly, so the
                // rare tag flickers in coarse steps.
                float h = Mathf.Floor((Mathf.Sin(Time.unscaledTime * 5f) + 1f) * 2f) / 4f;
                PixelFont.Draw(g.x, g.y - 40f, "* RARE *", 3f, Color.Lerp(tc, Color.white, h * 0.5f), bold: true, outline: true, center: true);
            } else if (u.elite) {
                string af = e != null ? e.affix : "";
                Color ac = string.IsNullOrEmpty(af) ? Art.Hex("9ab8ff") : Enemy.AffixColor(af);
                PixelFont.Draw(g.x, g.y - 34f, string.IsNullOrEmpty(af) ? "ELITE" : "ELITE · " + af.ToUpperInvariant(), 2f, ac, bold: true, outline: true, center: true);
                // plain words under the tag when it matters: the affix + (near) the read cue to beat it
                if (!string.IsNullOrEmpty(af) && d.sqrMagnitude < 144f && ShowDetail12(HudPart12.WorldLabels)) {
                    string hint = AffixHint(af);
                    if (hint != null) Text(new Rect(g.x - 120f, g.y - 54f, 240f, 16f), hint, 11, new Color(ac.r, ac.g, ac.b, 0.85f), TextAnchor.MiddleCenter, true);
                }
            }
            EnemyBar(u, new Rect(g.x - bw / 2f, g.y - 6f, bw, u.rare ? 10 : 8),
                u.rare ? Art.Hex("ffb02a") : (u.elite ? Art.Hex("5a8aff") : Art.Hex("d23a3a")));
            // POISE & EXECUTE - a second bar under the health bar (flashing while staggered);
            // EXECUTE shows once the enemy can be finished.
            if (e != null) {
                // The poise bar is always shown for elites and rares. Other enemies show it only
                // above 5% poise or while staggered.
                if (u.elite || u.rare || e.PoiseFrac > 0.05f || e.Staggered) {
                    // While staggered the bar is drawn full and flashes, whatever PoiseFrac holds.
                    float pf = e.Staggered ? 1f : e.PoiseFrac;
                    Color pc = e.Staggered ? (Mathf.Repeat(Time.unscaledTime * 6f, 1f) < 0.5f ? Art.Hex("fff0a0") : Art.Hex("ffb02a"))
                                           : Art.Hex("e8c04a");
                    Rect(new Rect(g.x - bw / 2f, g.y + (u.rare ? 5 : 3), bw, 3f), new Color(0, 0, 0, 0.6f));
                    Rect(new Rect(g.x - bw / 2f, g.y + (u.rare ? 5 : 3), bw * pf, 3f), pc);
                    if (e.Executable) Text(new Rect(g.x - 80f, g.y + 8f, 160f, 16f), "EXECUTE!", 13, Art.Hex("ff5a4a"), TextAnchor.MiddleCenter, true);
                }
            }
            // Only one status is shown, in this priority order: frozen first, bleeding last.
            string st = u.frozen ? "FROZEN" : u.rootT > 0 ? "ROOTED" : u.stunT > 0 ? "STUNNED"
                      : u.wetT > 0 ? "WET" : u.burnT > 0 ? "BURNING" : u.bleedT > 0 ? "BLEEDING" : null;
            if (st != null) {
                Color sc = u.frozen ? Elements.Color(Element.Frost) : u.rootT > 0 ? Art.Hex("b6ffb0")
                         : u.stunT > 0 ? Art.Hex("ffe08a") : u.wetT > 0 ? Elements.Color(Element.Water)
                         : u.burnT > 0 ? Elements.Color(Element.Fire) : Art.Hex("ff4a5a");
                Text(new Rect(g.x - 60f, g.y + 4f, 120f, 16f), st, 11, sc, TextAnchor.MiddleCenter, true);
            }
            }
        }
        if (!p.dead) {
            // RARE-DROP HUNT - the nearest Legendary+ on the ground gets a DISTANCE arrow
            // at the screen edge (rarity-colored), so a glinting chase never has to be seen up close.
            LootDrop hunt = null; float hBest = 1600f; // 40u
            foreach (var ld in LootDrop.All) {
                // Items lost on death are skipped here because they get their own YOUR GEAR arrow.
                if (!ld || ld.item == null || ld.item.rarity < Rarity.Legendary || p.lastLost.Contains(ld.item)) continue;
                // Starting hBest at 1600 means no drop beyond 40 units is picked. Only a strictly
                // nearer drop replaces the current one.
                float d = (ld.transform.position - p.Pos).sqrMagnitude; if (d >= hBest) continue;
                hBest = d; hunt = ld;
            }
            if (hunt != null) { Item hi = hunt.item; EdgeArrow(hunt.transform.position, hi.Color, Loot.IsRelic(hi) ? "RELIC" : hi.rarity == Rarity.Mythic ? "MYTHIC" : "LEGENDARY"); }
        }
        // REVENGE - the nemesis's location, from anywhere, until one of you is done (C12).
        if (!p.dead && p.nemesis && p.IsNemesis(p.nemesis)) {
            EdgeArrow(p.nemesis.Pos, Art.Hex("ff4a3a"), "REVENGE");
            Tip("revenge", "Revenge", "The monster that killed you is marked for 3 minutes. Hunt it down for triple XP and a shower of gold.", "ff6a5a");
        }

        // LOOT LABELS - Diablo-style rarity-tinted names above ground drops near you;
        // Alt shows them ALL (every loot in the area at once), otherwise the
        // closest ones. Items you can't use are dimmed.
        bool reveal = GameInput.Held(GameInput.K.Alt);
        var near = labelDrops; near.Clear();
        foreach (var ld in LootDrop.All) {
            if (!ld || ld.item == null) continue; // defensive - broken drops mustn't break the label layer
            var d = ld.transform.position - p.Pos;
            // 196 is 14 units squared; holding Alt widens the range to 30 units (900).
            if (d.sqrMagnitude <= (reveal ? 900f : 196f)) near.Add(ld);
        }
        // Nearest drops are placed first, so they keep their true anchor and farther ones stack
        // above them.
        labelFrom = p.Pos; near.Sort(NearerDrop);
        var rects = labelRects; rects.Clear();
        Item hoverItem2 = null; Rect hoverRect = default;
        for (int i_ = 0; i_ < near.Count; i_++) {
            var ld = near[i_];
            Item it = ld.item; Vector2 base0 = ToGUI(ld.transform.position + Vector3.up * 0.6f);
            bool canUse = it.CanUse(p.cls);
            Item cur = p.inv.Equipped(it.slot);
            // A drop counts as an upgrade only if it scores more than 3% above the equipped item.
            // Against 100 it needs more than 103. An empty slot always counts.
            bool upgrade = canUse && (cur == null || it.Score() > cur.Score() * 1.03f);
            string nm = it.name;
            // Pill width is the text plus 12 px padding, plus 22 px for the slot icon, plus 14 px
            // for the upgrade arrow when one is shown.
            style.fontSize = 13; float w = style.CalcSize(new GUIContent(Loc.T(nm))).x + 12f + (upgrade ? 14 : 0) + 22f;
            Rect pill = new Rect(base0.x - w / 2f, base0.y - 22f, w, 20f);
            // Each pass moves the pill above any placed pill it touches, using a 2 px margin.
            // After 12 passes it stays where it is, even if it still overlaps.
            for (int pass = 0; pass < 12; pass++) { bool moved = false;
                foreach (var r0 in rects) if (r0.Overlaps(new Rect(pill.x - 2f, pill.y - 2f, pill.width + 4f, pill.height + 4f))) { pill.y = r0.y - pill.height - 3f; moved = true; } // stack upward
                if (!moved) break; }
            rects.Add(pill);
            // A leader line to the drop is drawn only when stacking moved the pill more than 1 px.
            if (Mathf.Abs(pill.y - (base0.y - 22f)) > 1f) Rect(new Rect(base0.x, pill.yMax, 1f, base0.y - 2f - pill.yMax), new Color(1,1,1,0.25f)); // leader to anchor
            Color rc = it.Color; if (!canUse) rc = Color.Lerp(rc, new Color(0.45f, 0.45f, 0.5f), 0.6f);
            bool primal = Loot.IsPrimal(it);
            bool pillarSweep = pill.Contains(mouse); // hoisted: frame choice + hover check both need it

            Rect(new Rect(pill.x + 2f, pill.y + 2f, pill.width, pill.height), new Color(0, 0, 0, 0.35f));
            Rect(pill, new Color(0.02f, 0.02f, 0.035f, canUse ? 0.82f : 0.6f));
            if (it.rarity >= Rarity.Magic) Rect(pill, new Color(rc.r, rc.g, rc.b, pillarSweep ? 0.2f : 0.1f));
            Rect(new Rect(pill.x, pill.y, 3, pill.height), rc);
            if (it.rarity >= Rarity.Rare || primal) Frame(pill, primal ? Art.Hex("ff5a2a") : new Color(rc.r, rc.g, rc.b, pillarSweep ? 1 : 0.7f), primal ? 2 : 1);
            else if (pillarSweep) Frame(pill, new Color(1, 1, 1, 0.5f), 1);
            // GUI.color is tinted only for the icon and restored right after, so later IMGUI draws
            // are not tinted.
            Color oc = GUI.color; GUI.color = new Color(rc.r, rc.g, rc.b, canUse ? 1 : 0.6f);
            GUI.DrawTexture(new Rect(pill.x + 6f, pill.y + 2f, 16, 16), slotIcons[(int)it.slot]); GUI.color = oc;
            float tx = pill.x + 22f;
            if (upgrade) {
                float ux = pill.x + 28f, uy = pill.y + 5f; Color uc = Art.Hex("6aff8a");
                Rect(new Rect(ux+3,uy,2,2),uc); Rect(new Rect(ux+1,uy+2,6,2),uc); Rect(new Rect(ux-1,uy+4,10,2),uc); Rect(new Rect(ux+2,uy+6,4,5),uc);
                tx += 12f;
            }
            Text(new Rect(tx, pill.y, pill.width - (tx - pill.x), pill.height), nm, 13, rc, TextAnchor.MiddleCenter, false);
            if (it.rarity >= Rarity.Legendary || primal) {
                Color nc = primal ? Art.Hex("ff8a4a") : rc; nc.a = 1f;
                bool fresh = it.power != Power.None && !p.codex.Contains((int)it.power);
                PixelFont.Draw(pill.center.x, pill.y - 14f, (primal ? "PRIMAL" : Loot.IsRelic(it) ? "RELIC" : it.rarity == Rarity.Mythic ? "MYTHIC" : "LEGENDARY") + (fresh ? " NEW" : ""), 2f, nc, bold: true, outline: true, center: true);
                Vector2 s = Perimeter(pill, Mathf.Repeat(Time.unscaledTime * 0.8f, 1f)); // glint crossing the pill
                Rect(new Rect(s.x - 2, s.y - 2, 4, 4), Color.white);
            }
            if (pillarSweep) { hoverItem2 = it; hoverRect = pill; }
        }
        // The tooltip is drawn after the loop so it sits on top of every pill, and only the last
        // hovered pill gets it.
        if (hoverItem2 != null) { hoverItem = hoverItem2; ItemTooltip(hoverItem2, new Vector2(hoverRect.xMax + 8f, hoverRect.y), p); }
        // YOUR GEAR - the items left where you died (Diablo-style retrieval)
        if (!p.dead && p.lastLost.Count > 0)
            foreach (var ld in LootDrop.All)
                if (ld && ld.item != null && p.lastLost.Contains(ld.item)) {
                    // break: there is only ever one YOUR GEAR arrow, pointing at the first match,
                    // even when several lost items lie on the ground.
                    EdgeArrow(ld.transform.position, Art.Hex("ff5a4a"), "YOUR GEAR"); break; }
        // YOUR EMBERS - your own shade in Elysium, marked from anywhere.
        if (!p.dead && World.Map == MapId.Elysium && p.ElyShadeOn)
            EdgeArrow(p.ElyShadePos, Art.Hex("ffd27a"), "YOUR EMBERS");
    }

    // ============================================================
    //  FLOATING COMBAT NUMBERS - crits pop in oversized and white-hot (an impact
    //  flash and a pixel burst), settle, then a stepped late fade.
    // ============================================================
    private void DrawFloats() {
        if (Event.current.type != EventType.Repaint) return;
        float dt = Time.unscaledDeltaTime;
        // Iterates backwards so RemoveAt does not skip the next entry.
        for (int i = floats.Count - 1; i >= 0; i--) {
            FloatText f = floats[i];
            if (Event.current.type == EventType.Repaint) f.t += dt;
            // Expiry runs before the visibility filter, so hidden numbers and bubbles still age
            // out and are removed.
            if (f.t >= f.life) { floats.RemoveAt(i); continue; }
            // number cards and speech bubbles can be filtered independently (0.14-piii)
            if (f.speech ? !Show12(HudPart12.Speech) : !Show12(HudPart12.CombatNumbers)) continue;
            Vector2 g = ToGUI(f.pos);
            float k = f.t / f.life;
            // rise: numbers arc up and keep climbing late; other text eases up.
            Vector2 rise;
            if (f.number) {
                // The sine part reaches the full drift.y at k = 1/1.6 = 0.625. After k = 0.6 a
                // linear climb adds up to 0.4 * 40 = 16 px by k = 1.
                float curve = Mathf.Sin(Mathf.Min(1f, k * 1.6f) * Mathf.PI * 0.5f) * f.drift.y + Mathf.Max(0f, k - 0.6f) * 40f;
                rise = new Vector2(f.drift.x * k, curve);
                if (f.crit && f.t < 0.2f) rise.x += Mathf.Round(Mathf.Sin(f.t * 120f) * 3f); // horizontal shake
            } else rise = new Vector2(f.drift.x * k, f.drift.y * Mathf.Sqrt(k));
            // Over the last 30% of life, alpha drops in quarter steps instead of smoothly. At k =
            // 0.85: floor((1 - 0.5) * 4) / 4 = 0.5.
            Color c = f.color; c.a = k > 0.7f ? Mathf.Floor((1f - (k - 0.7f) / 0.3f) * 4f) / 4f : 1f;
            if (f.crit && f.t < 0.06f) c = Color.Lerp(c, Color.white, 0.8f); // the impact flash
            float scale = f.t < 0.05f ? 1.6f : f.t < 0.11f ? 1.25f : 1f; // pop-in: oversize for a moment, then settle
            // bump decays at 8 per second, so a bump of 1 grows the number to 1.4x and settles
            // within 0.125 s.
            if (f.bump > 0f) { // THIS frame's number HIT: a brief 8-bit grow that settles back
                scale = Mathf.Max(scale, 1f + f.bump * 0.4f);
                if (Event.current.type == EventType.Repaint) f.bump = Mathf.Max(0f, f.bump - dt * 8f);
            }
            // the chunky 5x7 pixel font, sized by the number's own scale and the pop
            float draw = Mathf.Max(2f, Mathf.Round(18f * f.scale * scale / 7f));
            if (f.number && f.crit && f.t < 0.2f) {
                // CRITICAL IMPACT: the hit breaks into a pixel star that bursts and dies in 0.2s
                float bp = f.t / 0.2f;
                // Over 0.2 s the star's arm length grows from 10 to 36 px and its thickness
                // shrinks from 6 to 2 px.
                float rr = Mathf.Round(10f + bp * 26f), thick = Mathf.Max(2f, Mathf.Round(6f * (1f - bp)));
                Color burst = new Color(1f, 0.95f, 0.7f, 0.85f * (1f - bp));
                float bx = g.x + rise.x, by = g.y + rise.y;
                Rect(new Rect(bx - rr, by - thick / 2f, rr * 2f, thick), burst);
                Rect(new Rect(bx - thick / 2f, by - rr, thick, rr * 2f), burst);
                float r2 = rr * 0.55f;
                for (int d = 0; d < 4; d++) { float a = (45f + d * 90f) * Mathf.Deg2Rad;
                    Rect(new Rect(bx + Mathf.Cos(a) * r2 - thick / 2f, by + Mathf.Sin(a) * r2 - thick / 2f, thick, thick), burst); }
            }
            // Lifting by draw * 3.5 (half of the 7 rows) centres the glyphs vertically on the
            // anchor.
            PixelFont.Draw(g.x + rise.x, g.y + rise.y - draw * 3.5f, f.text, draw, c, bold: true, outline: true, center: true);
        }
    }

    // ============================================================
    //  SPEECH BUBBLE - the in-world talk layer: a line typed out over its
    //  owner, with a name plate and border in the speaker's color.
    //  Hit pops and gold are drawn separately (FloatText).
    // ============================================================
    void Speech(Vector3 world, string who, string line, float age, float left, Color c) {
        if (!Show12(HudPart12.Speech)) return; // speech bubbles disabled (0.14-piii)
        if (string.IsNullOrEmpty(line)) return;
        Vector2 g = ToGUI(world);
        if (g.x < -500f) return; // off-screen
        // Alpha is the remaining-life fade times a fade-in that reaches full after 1/6 s.
        float a = Mathf.Clamp01(left) * Mathf.Clamp01(age * 6f);           // fade + fade-in
        // POP-IN: 0.85x, a brief 1.06x overshoot, then 1.0x after 0.16s + the type-on.
        // Animate the SCALED SIZE - GUI.matrix scaling shears the pixels.
        float pop = age < 0.08f ? 0.85f : (age < 0.16f ? 1.06f : 1f);
        // Types 45 characters per second, with one already shown at age 0; at age 0.5 that is
        // floor(22.5)+1 = 23 characters. The clamp keeps chars between 1 and line.Length, so
        // Substring stays in range.
        int chars = Mathf.Clamp(Mathf.FloorToInt(age * 45f) + 1, 1, line.Length);
        string shown = line.Substring(0, chars);
        style.fontSize = 15;
        // The width is measured on the full line, not the typed part, so the box does not grow
        // while the text types out.
        float w = Mathf.Min(420f, style.CalcSize(new GUIContent(Loc.T(line))).x) + 36f;
        // The measured width is capped at 420 before the 36 px padding, so w can reach 456 only
        // when the line hits that cap. Only those lines get the 52 px two-row box.
        float h = w >= 456f ? 52f : 34f;          // a long line grows a second row (lower thirds, never overlap the head)
        // Width and position are rounded to whole pixels so the pixel font and frame edges stay
        // crisp.
        Rect box = new Rect(Mathf.Round(g.x - w * pop / 2f), Mathf.Round(g.y - MobileTouch - h), Mathf.Round(w * pop), h);
        // drop shadow + box + accent border (the role color - a single glance tells you WHO is talking)
        Rect(new Rect(box.x + 3f, box.y + 3f, box.width, box.height), new Color(0, 0, 0, 0.45f * a));
        Rect(box, new Color(0.05f, 0.045f, 0.09f, 0.94f * a));
        Frame(box, new Color(c.r, c.g, c.b, a), 2f);
        Rect(new Rect(box.x + 2f, box.y + 2f, box.width - 4f, 1f), new Color(1f, 1f, 1f, 0.08f * a)); // inner glint
        // a 4-step DOWN-right tail (stepped, not a smooth curve), the accent color again
        for (int i = 0; i < 4; i++) Rect(new Rect(g.x - 6f + i * 1.5f, box.yMax + i * 3f, 12 - i * 3, 3f), new Color(c.r, c.g, c.b, a));
        // WHO's talking: a name plate riding on the box's top-left corner
        float ww = PixelFont.Width(who, 1.6f) + 14f;
        Rect plate = new Rect(box.x + 10f, box.y - 11f, ww, 16f);
        Rect(plate, new Color(c.r * 0.25f, c.g * 0.25f, c.b * 0.25f, a));
        Frame(plate, new Color(c.r, c.g, c.b, a), 1f);
        PixelFont.Draw(plate.x + 7f, plate.y + 4f, who, 1.6f, new Color(c.r, c.g, c.b, a), bold: false, outline: true, center: true);
        // style is shared with other draws, so wrapping is turned on only for the two-row box and
        // reset right after.
        style.wordWrap = h > 40f;
        Text(new Rect(box.x + 14f, box.y + 6f, box.width - 28f, box.height - 10f),
            shown, 15, new Color(0.95f, 0.93f, 0.88f, a), TextAnchor.MiddleLeft, true);
        style.wordWrap = false;
        if (chars < line.Length && Mathf.Repeat(Time.unscaledTime * 3f, 1f) < 0.5f) // the typing caret
            Rect(new Rect(box.xMax - 14f, box.yMax - 10f, 6f, 3f), new Color(c.r, c.g, c.b, a));
    }
}
}
