/*
 * Handles a treasure goblin's portal escape, kill loot and spawn-point search, and defines the
 * Aurora and City enemy kinds. Each Def method returns stats through an out parameter and a bool
 * for kinds it knows. Visual builds a rig into crig. Chase sets movement by ref first, then, once
 * atkCd reaches zero, picks a per-kind attack gated by the shared lodeCd and lodeCd3 cooldowns.
 * AuroraFlair copies state into rig flags each frame, and AuroraStance packs per-kind flags into
 * bits that AuroraApplyStance unpacks. A Polar Ram that is hit or killed starts LodeHerd, which
 * drives a group stampede.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        /// <summary>
        /// Plays the portal flash, ring, particles and sounds. Escape and vanish both call it, so
        /// the two exits look the same.
        /// </summary>
        void GoblinPortalFx()
        {
            // Flash, magic and burst sit 0.9 units above the feet; the ring wave stays at ground
            // level on Pos.
            Vector3 at = Pos + Vector3.up * 0.9f;
            ImpactFlash.Spawn(at, Art.Hex("b48cff"), 2.4f, 0.25f, true);
            RingWave.Spawn(Pos, Art.Hex("b48cff"), 2.6f, 0.5f, 0.4f, 0.15f);
            Fx.Magic(at, Art.Hex("d8b4ff"), 30, 0.9f, 2.4f, 0.12f);
            Fx.Burst(at, GoblinGold, 22, 6f, 0.12f, 0.8f, TallyWalk);
            Snd("teleport", 1f, 0.08f);
            Snd("giggle", 0.9f, 0.04f);
        }
        /// <summary>
        /// A negative goblinSeenAt means the goblin was never seen, so the player gets only a log
        /// line instead of a banner. After the effects it marks itself dead, reports to the network
        /// and the spawner, and destroys its GameObject last.
        /// </summary>
        void GoblinEscape()
        {
            bool seenOnce = goblinSeenAt >= 0f;
            GoblinPortalFx();
            if (seenOnce) Hud.EventBanner(
                "n_portal",
                "ESCAPED!",
                "The Treasure Goblin giggled and vanished through a portal...",
                GoblinGold);
            else Hud.Log("The Treasure Goblin slipped away unseen.", GoblinGold);
            dead = true;
            // A netId of 0 means there is no network id, so nothing is reported.
            if (netId != 0) Net.EnemyKilled(netId, true);
            Spawner.RareGone(this);
            Destroy(gameObject);
        }
        /// <summary>
        /// Plays the exit effects only; it neither marks the goblin dead nor destroys it. The
        /// banner needs the goblin to have been seen and the local player to be within 40 units
        /// (squared distance against 1600 avoids a square root).
        /// </summary>
        public void GoblinVanished()
        {
            GoblinPortalFx();
            if (goblinSeenAt >= 0f && Player.I
                && (Player.I.Pos - Pos).sqrMagnitude < 40f * 40f)
                Hud.EventBanner(
                "n_portal",
                "ESCAPED!",
                "The Treasure Goblin giggled and vanished through a portal...",
                GoblinGold);
        }
        /// <summary>
        /// The stat submit, banner, sound and slow motion happen on every kill. When
        /// SharedLootObserved is true it returns before generating items, so this instance drops
        /// nothing itself.
        /// </summary>
        void GoblinLoot()
        {
            // AddStat's return value is passed into Submit, so the stat is raised before it is
            // submitted.
            Online.Submit("rares", Online.AddStat("rares", 1), false);
            Hud.EventBanner(
                "n_coins",
                "TREASURE GOBLIN SLAIN!",
                "Its sack bursts open!",
                GoblinGold);
            Hud.Log("You caught the Treasure Goblin!", GoblinGold);
            Snd("legendary", 1f, 0f);
            Juice.SlowMo(0.7f, 0.3f);
            if (SharedLootObserved) return;
            var drops = new List<Item>();
            // A coin flip gives 3 or 2 legendaries, generated two levels above the goblin.
            int nlg = Random.value < 0.5f ? 3 : 2;
            for (int i = 0; i < nlg; i++)
                drops.Add(Loot.Generate(level + 2, Rarity.Legendary));
            var pool = GoblinMythics();
            // The chance of a second mythic is 0.40 × MythicMul, clamped to 0..0.9. MythicMul 1.5
            // gives 0.6; MythicMul 3 gives 1.2, clamped to 0.9.
            int nm = Random.value < Mathf.Clamp(0.40f * Loot.MythicMul, 0f, 0.9f) ? 2 : 1;
            // Picks without replacement, so the same power never drops twice. An empty pool yields
            // no mythic, and a one-entry pool caps drops at one.
            for (int i = 0; i < nm && pool.Count > 0; i++)
            {
                int k = Random.Range(0, pool.Count);
                drops.Add(Loot.Mythic(pool[k], level));
                pool.RemoveAt(k);
            }
            var gold = new List<int>();
            // 28 separate gold piles, each rolled with GoldAmount(level, 10, 18), feed the
            // fountain together with the item drops.
            for (int i = 0; i < 28; i++)
                gold.Add(Loot.GoldAmount(level, 10f, 18f));
            LootFountain.Start(Pos, gold, drops, 0, "goblin");
            // The relic roll uses live config key goblin.relic, passing 0.05, 0 and 1.
            Loot.MaybeRelic(Pos, level, LiveConfig.F("goblin.relic", 0.05f, 0f, 1f), "goblin");
        }
        /// <summary>
        /// Collects distinct mythic powers from every RareId except None. It keeps only definitions
        /// flagged mythic and not relic, and only those usable by any class or by the local
        /// player's class. Warrior stands in when there is no local player. The Contains check
        /// removes duplicates shared by several rares.
        /// </summary>
        static List<Power> GoblinMythics()
        {
            var cls = Player.I ? Player.I.cls : PlayerClass.Warrior;
            var seen = new List<Power>();
            foreach (RareId r in System.Enum.GetValues(typeof(RareId)))
            {
                if (r == RareId.None) continue;
                Power p = Rare(r).mythic;
                if (p == Power.None || seen.Contains(p)) continue;
                var d = Loot.Def(p);
                if (!d.mythic || d.relic) continue;
                if (d.anyClass || d.cls == cls) seen.Add(p);
            }
            return seen;
        }
        /// <summary>
        /// Anchor candidates are the local player and remote players who are alive and outside safe
        /// zones; one is chosen at random. It then makes up to 24 random tries on a ring 26 to 40
        /// units away. It returns false, with at left at zero, when there are no anchors or every
        /// try fails.
        /// </summary>
        public static bool GoblinPoint(out Vector3 at)
        {
            at = Vector3.zero;
            var pts = new List<Vector3>();
            var p = Player.I;
            if (p && !p.dead && !World.InSafeZone(p.Pos)) pts.Add(p.Pos);
            foreach (var rp in Net.Remotes.Values)
                if (rp && !rp.dead && !World.InSafeZone(rp.Pos)) pts.Add(rp.Pos);
            if (pts.Count == 0) return false;
            Vector3 near = pts[Random.Range(0, pts.Count)];
            for (int i = 0; i < 24; i++)
            {
                float a = Random.value * Mathf.PI * 2f, d = Random.Range(26f, 40f);
                Vector3 c = near + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * d;
                bool homeDungeon = WorldGen.InDungeon(near);
                // By operator precedence, the false branch is the whole x-or-z test. Near a
                // dungeon anchor the point must also be inside a dungeon; elsewhere it must lie
                // within World.Half minus 6 of the origin on both axes.
                if (homeDungeon ? !WorldGen.InDungeon(c) : Mathf.Abs(c.x) > World.Half - 6f || Mathf.Abs(c.z) > World.Half - 6f)
                    continue;
                // The point needs walkable ground, no safe zone, no blocker within 1 unit and 2.5
                // units of open space around it.
                if (!World.Walkable(c) || World.InSafeZone(c) || World.Blocked(c, 1f)
                    || !WorldGen.OpenAround(c, 2.5f)) continue;
                var z = World.ZoneAt(c);
                // Points with no zone are accepted, as are points in zones whose level range spans
                // more than one level; zones with minLvl equal to maxLvl are rejected.
                if (z == null || z.minLvl != z.maxLvl) { at = c; return true; }
            }
            return false;
        }
        /// <summary>
        /// Stat table for the Aurora kinds; unknown kinds get a default def and false. All are
        /// Frost except Sparkfall, an Arcane hopper with 220 hp and speed 9.5.
        /// </summary>
        static bool AuroraDef(EnemyKind k, out EnemyDef d)
        {
            switch (k)
            {
                case EnemyKind.Borealing: d = new EnemyDef { name = "Borealing", arch = Archetype.Support, hp = 1100f, dmg = 60f, speed = 5.5f, range = 9f, xp = 300f, radius = 0.6f, height = 1.6f, aggro = 14f, element = Element.Frost }; return true;
                case EnemyKind.AuroraKite: d = new EnemyDef { name = "Aurora Kite", arch = Archetype.Ranged, hp = 1700f, dmg = 100f, speed = 6.5f, range = 11f, xp = 360f, radius = 0.7f, height = 1f, aggro = 16f, element = Element.Frost }; return true;
                case EnemyKind.PolarRam: d = new EnemyDef { name = "Polar Ram", arch = Archetype.Lunge, hp = 2200f, dmg = 128f, speed = 6f, range = 2.5f, xp = 400f, radius = 1f, height = 2.0f, aggro = 15f, element = Element.Frost }; return true;
                case EnemyKind.Veilspinner: d = new EnemyDef { name = "Veilspinner", arch = Archetype.Support, hp = 2000f, dmg = 92f, speed = 4f, range = 10f, xp = 400f, radius = 0.8f, height = 2.6f, aggro = 14f, element = Element.Frost }; return true;
                case EnemyKind.Sparkfall: d = new EnemyDef { name = "Sparkfall", arch = Archetype.Hop, hp = 220f, dmg = 70f, speed = 9.5f, range = 1.2f, xp = 60f, radius = 0.35f, height = 0.7f, aggro = 18f, element = Element.Arcane }; return true;
                default: d = default; return false;
            }
        }
        static bool AuroraOwns(EnemyKind k) => FamilyOf(k) == LodeFamily.Aurora;
        /// <summary>
        /// LodeInit runs before the rig is built. Non-Aurora kinds return false. Otherwise the
        /// result is crig's bool conversion, which tells whether a rig was produced.
        /// </summary>
        bool AuroraVisual(float scale)
        {
            LodeInit();
            switch (kind)
            {
                case EnemyKind.Borealing: crig = BorealingRig.Build(visual, scale, elite, corrupted); break;
                case EnemyKind.AuroraKite: crig = AuroraKiteRig.Build(visual, scale, elite, corrupted); break;
                case EnemyKind.PolarRam: crig = PolarRamRig.Build(visual, scale, elite, corrupted); break;
                case EnemyKind.Veilspinner: crig = VeilspinnerRig.Build(visual, scale, elite, corrupted); break;
                case EnemyKind.Sparkfall: crig = SparkfallRig.Build(visual, scale, elite, corrupted); break;
                default: return false;
            }
            return crig;
        }
        /// <summary>
        /// Ranged kinds kite inside a distance band: 9 to 11 for the Aurora Kite, 7 to 10 for
        /// Borealing and Veilspinner. Every other kind closes to attackRange. While atkCd is above
        /// zero only this movement happens.
        /// </summary>
        void AuroraChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            desired = kind == EnemyKind.AuroraKite ? Kite(to, dist, 9f, 11f, dt, ref spdMul)
                : kind == EnemyKind.Borealing || kind == EnemyKind.Veilspinner ? Kite(to, dist, 7f, 10f, dt, ref spdMul)
                : Approach(to, dist, attackRange, dt, ref spdMul);
            if (atkCd > 0f) return;
            switch (kind)
            {
                case EnemyKind.Borealing:
                    // Borealing prefers a 1-second channel followed by a mend on an ally found by
                    // LodeHeavy within 10 units. It mends only when lodeCd is ready and LodeToken
                    // grants a slot; otherwise it bolts the player inside RmWideAfter.
                    var ward = LodeHeavy(10f, (EnemyKind)(-1), true);
                    if (ward && lodeCd <= 0f && LodeToken(false, 1f))
                    {
                        lodeCd = 7f;
                        StartCoroutine(LodeMend(ward));
                    }
                    else if (dist < RmWideAfter) LodeBolt(p, 7f, 0.5f, 0.6f, 1, 75f);
                    break;
                case EnemyKind.AuroraKite:
                    // The lane attack needs lodeCd ready, the player within 10 plus their radius,
                    // and a clear small-size navigation line.
                    if (lodeCd <= 0f && dist <= 10f + p.radius && Nav.LineOpen(Pos, p.Pos, NavSize.S, !World.MaskBlocksShots))
                    {
                        lodeCd = 6f;
                        LodeLane(p, 10f, 2f, 0.8f, 1.2f, 5f, false, 0f, 0f);
                    }
                    else if (dist <= 11f + p.radius)
                    {
                        // The kite aims from its rig's ground shadow when it has an AuroraKiteRig,
                        // and from Pos otherwise.
                        Vector3 lend = crig is AuroraKiteRig rig ? rig.GroundShadow : Pos;
                        // Leads the player by 0.7 seconds of velocity. The circle drops when that
                        // spot is within 2 plus the player's radius: a 0.5 radius gives 2.5,
                        // compared squared as 6.25. A Lodestar player inside 10 units triggers it
                        // regardless.
                        Vector3 aim = p.Pos + p.vel * 0.7f - lend;
                        aim.y = 0f;
                        if (aim.sqrMagnitude <= (2f + p.radius) * (2f + p.radius) || p.Lodestar && dist < 10f)
                            LodeCircle(lend, 2f, 0.7f, 1f, 1f, p.Lodestar ? 1 : 0, 0f, -1);
                    }
                    break;
                case EnemyKind.PolarRam:
                    if (dist < 3.2f) LodeCone(p, 2.5f, 80f, 0.5f, 1f, 4f);
                    break;
                case EnemyKind.Veilspinner:
                    if (lodeCd <= 0f && LodeToken(false, 0.7f))
                    {
                        lodeCd = 8f;
                        var target = p.Pos;
                        // Crossing up with the flat chase direction gives a horizontal vector
                        // across the line to the player. An 8-long rect starting 4 units back is
                        // therefore centered on the player's position at cast time.
                        var dir = Vector3.Cross(Vector3.up, Flat(to));
                        BeginAttack(to);
                        // target is captured before the telegraph, so the strike lands where the
                        // player stood, not where they move. LodeFinish runs even when the
                        // Veilspinner is no longer live at resolve time.
                        tg = Telegraph.Rect(target - dir * 4f, dir, 8f, 0.6f, 0.7f, TgColor, () =>
                        {
                            if (LodeLive) LodeProp.Make(this, 1, target, dir, 8f, 6f, false);
                            LodeFinish(1.6f);
                        });
                    }
                    else if (dist < 7f) LodeCone(p, 6f, 30f, 0.5f, 0.9f, 2f);
                    break;
                case EnemyKind.Sparkfall:
                    var oneRound = LodeHeaviest(RmWideAfter);
                    if (oneRound)
                    {
                        // Offset o = Pos minus the target. Rotating Flat(o)·5 by 24° and
                        // subtracting o gives a vector from this Sparkfall to a point swung 24°
                        // around the target, so it circles while waiting.
                        desired = Quaternion.Euler(0f, 24f, 0f) * Flat(Pos - oneRound.Pos) * 5f - (Pos - oneRound.Pos);
                        if (lodeCd <= 0f && LodeToken(false, 0.85f))
                        {
                            // Only one Sparkfall per partner group within 12 units (144 = 12²) may
                            // be diving at once. If another already is, this one waits 0.5 seconds
                            // and gives up this turn.
                            for (int i = 0; i < Active.Count; i++)
                            {
                                var other = Active[i];
                                if (LodePartner(other) && other.kind == kind && other.lodeMode == 1
                                    && (other.Pos - Pos).sqrMagnitude < 144f)
                                { atkCd = .5f; return; }
                            }
                            // lodeMode 1 marks the dive. AuroraFlair reads it for the rig's dive
                            // pose and the stun absorb, and AuroraStance sends it as bit 0.
                            lodeMode = 1;
                            // The strike point lies 1.2 units past the target, on the side away
                            // from the Sparkfall.
                            var strike = oneRound.Pos + Flat(oneRound.Pos - Pos) * 1.2f;
                            BeginAttack(strike - Pos);
                            LodePlumb.Show(strike, .85f);
                            tg = Telegraph.Circle(strike, 2f, .85f, TgColor, () =>
                            {
                                if (!LodeLive) return;
                                LodeArea(strike, 2f, 3f, 5f, 1f);
                                LodeProp.Make(this, 1, strike, Vector3.forward, 0f, 3f, false);
                                // After the blast the Sparkfall kills itself; selfDestruct, zero
                                // hp and dead are set before Die is called.
                                selfDestruct = true; hp = 0f; dead = true; Die(this);
                            }, this, LodeAttackHit(3f, 5f, 0f, 0f));
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Sets busy and lodeHost, the rig's mend target, then winds up for 1 second. Losing live
        /// state, being stunned, or the target dying or vanishing aborts it. Only a full wind-up
        /// cleanses and heals. lodeHost is cleared and LodeFinish runs on every exit path.
        /// </summary>
        System.Collections.IEnumerator LodeMend(Enemy target)
        {
            busy = true;
            BeginAttack(target.Pos - Pos);
            lodeHost = target;
            float t = 0f;
            while (t < 1f && LodeLive && !Stunned && target && !target.dead) { t += Time.deltaTime; yield return null; }
            if (t >= 1f && target && !target.dead && LodeLive && !Stunned)
            {
                // Burn, bleed, slow and root timers on the target are cleared before the heal
                // begins.
                target.burnT = target.bleedT = target.slowT = target.rootT = 0f;
                float healed = 0f;
                while (healed < 2f && LodeLive && !Stunned && target && !target.dead)
                {
                    // dt is clamped so the heal totals exactly 2 seconds at 11% of max hp per
                    // second: 22% overall, or 440 on a 2000 hp target.
                    float dt = Mathf.Min(Time.deltaTime, 2f - healed);
                    target.Heal(target.maxHp * 0.11f * dt, false);
                    healed += dt;
                    yield return null;
                }
            }
            lodeHost = null;
            LodeFinish(1.6f);
        }
        /// <summary>
        /// Runs only for the lode owner on the Lodestar Reaches map with a threat present. The
        /// lodeCd3 cooldown is ignored for a dead caller, so a dying ram can still herd.
        /// </summary>
        void LodeHerd(Unit threat)
        {
            if (!LodeOwner || World.Map != MapId.LodestarReaches || (!dead && lodeCd3 > 0f) || !threat)
                return;
            Enemy bell = null, lead = dead ? null : this;
            for (int i = 0; i < Active.Count; i++)
            {
                var r = Active[i];
                // The group is this enemy plus same-kind partners within 14 units (196 = 14²).
                // Lead starts as this enemy if alive, else as the first match. A bell ram takes
                // over as lead and ends the search.
                if (!r || r.dead || r.kind != kind || r != this && !LodePartner(r)
                    || (r.Pos - Pos).sqrMagnitude >= 196f) continue;
                if (!lead) lead = r;
                if (r.lodeBell) { bell = r; lead = r; break; }
            }
            if (!lead || lead.Stunned) return;
            Vector3 bellAt = lead.Pos;
            // With a bell the herd charges toward the threat; without one it flees directly away.
            Vector3 stampede = Flat(threat.Pos - bellAt) * (bell ? 1f : -1f);
            // The charge length is the open navigation distance along the direction, up to 14, for
            // the lead's size.
            float len = Nav.OpenLength(bellAt, stampede, 14f, Nav.SizeOf(lead.radius));
            for (int i = 0; i < Active.Count; i++)
            {
                var r = Active[i];
                // Every group member gets a 9-second lodeCd3, so a second hit on any of them
                // cannot start another stampede.
                if (r && !r.dead && r.kind == kind && (r == this || LodePartner(r)) && (r.Pos - Pos).sqrMagnitude < 196f)
                    r.lodeCd3 = 9f;
            }
            lead.lodeStampedeLead = true;
            lead.BeginAttack(stampede);
            lead.tg = Telegraph.Rect(bellAt, stampede, len, 2.6f, 0.85f, TgColor, () =>
            {
                if (!lead || !lead.LodeLive) return;
                lead.lodeStampedeLead = false;
                LodeWorldState.Segment(bellAt, bellAt + stampede * len, 1.3f, LodeStamp.Trample, 15f);
                Combat.Rect(bellAt, stampede, len, 2.6f, Team.Enemy, u =>
                    lead.LodeHit(u, 1.2f, stampede, 8f, 0f, 0f));
                // Walking from the end keeps the loop valid if a hit removes an entry from Active.
                for (int i = Active.Count - 1; i >= 0; i--)
                {
                    var r = Active[i];
                    if (!lead.LodePartner(r)) continue;
                    Vector3 r0 = r.Pos - bellAt;
                    // Partner rams within 14 units of the start run the lane with the lead. Other
                    // partners inside the lane take 6% of max hp as unblockable knockback: ahead
                    // of the start, short of len, and under 2 units to the side.
                    if (r.kind == EnemyKind.PolarRam && r0.sqrMagnitude < 196f)
                        r.StartCoroutine(r.LodeTravel(r.Pos, r.Pos + stampede * len, 0.7f));
                    else if (Vector3.Dot(r0, stampede) > 0f && Vector3.Dot(r0, stampede) < len
                        && Mathf.Abs(Vector3.Dot(r0, Vector3.Cross(Vector3.up, stampede))) < 2f)
                        r.Damage(new Hit { source = lead, amount = r.maxHp * .06f, knock = 8f, dir = stampede,
                            unblockable = true });
                }
                lead.StartCoroutine(lead.LodeTravel(lead.Pos, lead.Pos + stampede * len, 0.7f));
            }, lead, lead.LodeAttackHit(1.2f, 8f, 0f, 0f, direction: stampede));
        }
        /// <summary>
        /// A Polar Ram remembers whoever hit it, for use at death, and tries to start a herd at
        /// once.
        /// </summary>
        void AuroraDamage(ref Hit h) { if (kind == EnemyKind.PolarRam && h.source) { lodeRamThreat = h.source; LodeHerd(h.source); } }
        /// <summary>
        /// Rig flags are set before the LodeLive check, so visuals keep updating when the enemy is
        /// not live. The behaviors after that check run only while live.
        /// </summary>
        void AuroraFlair(float dt)
        {
            if (crig is AuroralRig a) a.SetAscended(lodeAscended);
            // The stampede pose shows while busy or leading a charge, or on a puppet when its
            // action bit is set. Grazing shows only while idle.
            if (crig is PolarRamRig ram) { ram.bell = lodeBell; ram.stampede = busy || lodeStampedeLead || puppet && lodeWireAuroraAction ? 1 : 0; ram.graze = st == S.Idle ? 1 : 0; }
            if (crig is BorealingRig bor) { bor.mend = busy || puppet && lodeWireAuroraAction ? 1 : 0; bor.mendTarget = lodeHost ? lodeHost.transform : null; }
            // The kite reels in when the local player has Lodestar and is within 10 units (100 =
            // 10²).
            if (crig is AuroraKiteRig kite && Player.I) kite.reel = Player.I.Lodestar && (Player.I.Pos - Pos).sqrMagnitude < 100f ? 1 : 0;
            if (crig is VeilspinnerRig vs) vs.weave = st == S.Windup ? 1 : 0;
            if (crig is SparkfallRig sf) sf.dive = lodeMode == 1 ? 1 : 0;
            if (!LodeLive) return;
            // A diving Sparkfall that gets stunned calls LodeAbsorb and skips the rest of the
            // frame.
            if (kind == EnemyKind.Sparkfall && lodeMode == 1 && Stunned) { LodeAbsorb(); return; }
            if (kind == EnemyKind.Borealing && lodeCd3 <= 0f)
            {
                var lit = LodeHeavy(8f, kind, false);
                // Every 15 seconds a Borealing links to a same-kind enemy within 8 units. The prop
                // sits at their midpoint, spans the distance between them and points along the
                // link.
                if (lit) { lodeCd3 = 15f; LodeProp.Make(this, 1, (Pos + lit.Pos) * .5f, Flat(lit.Pos - Pos), (lit.Pos - Pos).magnitude, 6f, false); }
            }
            // Veilspinner's 8-second cooldown starts only when TryMonsterUse succeeds, so failed
            // tries repeat next frame.
            if (kind == EnemyKind.Veilspinner && lodeCd3 <= 0f && LodeWorks.TryMonsterUse(this, 1)) lodeCd3 = 8f;
        }
        bool AuroraDieEarly() => LodeGone();
        void AuroraDie(bool credit)
        {
            // A dying owner ram starts a herd, unless a non-stunned partner ram within 14 units is
            // already leading a stampede with a live telegraph.
            if (kind == EnemyKind.PolarRam && LodeOwner)
            {
                for (int i = 0; i < Active.Count; i++)
                {
                    var r = Active[i];
                    if (LodePartner(r) && r.kind == kind && r.lodeStampedeLead && r.tg && !r.Stunned && (r.Pos - Pos).sqrMagnitude < 196f) return;
                }
                // The threat is the last recorded attacker, falling back to the local player.
                var threat = lodeRamThreat ? lodeRamThreat : (Player.I ? (Unit)Player.I : null);
                if (threat) LodeHerd(threat);
            }
        }
        /// <summary>
        /// Ram: bit 0 is the bell, bit 1 is busy, leading a stampede or a puppet action; a belled
        /// busy ram gives 3. Borealing uses bit 0 for its action, and a diving Sparkfall sets bit
        /// 0. Everything else gives 0.
        /// </summary>
        int AuroraStance() => kind == EnemyKind.PolarRam ? (lodeBell ? 1 : 0) | ((busy || lodeStampedeLead || puppet && lodeWireAuroraAction) ? 2 : 0)
            : kind == EnemyKind.Borealing ? (busy || puppet && lodeWireAuroraAction ? 1 : 0)
            : kind == EnemyKind.Sparkfall && lodeMode == 1 ? 1 : 0;
        /// <summary>
        /// Reverses AuroraStance. The action bits land in lodeWireAuroraAction, which AuroraFlair
        /// reads only when puppet is set.
        /// </summary>
        void AuroraApplyStance(int bits)
        {
            if (kind == EnemyKind.PolarRam) { lodeBell = (bits & 1) != 0; lodeWireAuroraAction = (bits & 2) != 0; }
            if (kind == EnemyKind.Borealing) lodeWireAuroraAction = (bits & 1) != 0;
            if (kind == EnemyKind.Sparkfall) lodeMode = (bits & 1) != 0 ? 1 : 0;
        }
        void AuroraEco(float dt)
        {
            // Only idle Polar Rams without a bell follow; they trail the first bell partner within
            // 16 units (256 = 16²).
            if (kind != EnemyKind.PolarRam || lodeBell || busy) return;
            for (int i = 0; i < Active.Count; i++)
            {
                var a = Active[i];
                if (LodePartner(a) && a.kind == kind && a.lodeBell && (a.Pos - Pos).sqrMagnitude <= 256f)
                {
                    // (netId & 3) − 1.5 gives −1.5, −0.5, 0.5 or 1.5; times 1.5 that spreads
                    // followers from 2.25 left to 2.25 right, 3 units behind the bell.
                    float side = (netId & 3) - 1.5f;
                    wanderTarget = LodeSafe(a.Pos - a.transform.forward * 3f + a.transform.right * side * 1.5f);
                    wanderT = .6f; return;
                }
            }
        }

        /// <summary>
        /// Returns the Plumb Acolyte's chosen unit only while the link is mutual: the target must
        /// point back to this acolyte, be alive and be within its lodeChosenUntil time. Otherwise
        /// it returns null.
        /// </summary>
        public Unit LodeVisualChosen => !dead && kind == EnemyKind.PlumbAcolyte && lodeChosenTarget && !lodeChosenTarget.dead
            && lodeChosenTarget.lodeChosenBy == this && Time.time < lodeChosenTarget.lodeChosenUntil ? lodeChosenTarget : null;

        /// <summary>
        /// Stat table for the City kinds. Counterpoise and Underhang set no element.
        /// </summary>
        static bool CityDef(EnemyKind k, out EnemyDef d)
        {
            switch (k)
            {
                case EnemyKind.Counterpoise: d = new EnemyDef { name = "Counterpoise", arch = Archetype.Slam, hp = 3800f, dmg = 155f, speed = 3.2f, range = 4.5f, xp = 580f, radius = 1.2f, height = 3f, aggro = 13f }; return true;
                case EnemyKind.PlumbAcolyte: d = new EnemyDef { name = "Plumb Acolyte", arch = Archetype.Support, hp = 1700f, dmg = 80f, speed = 4.4f, range = 11f, xp = 380f, radius = 0.7f, height = 2.4f, aggro = 15f, element = Element.Arcane }; return true;
                case EnemyKind.Gimbal: d = new EnemyDef { name = "Gimbal", arch = Archetype.Slam, hp = 3000f, dmg = 120f, speed = 3.5f, range = 3f, xp = 520f, radius = 1.1f, height = 2.8f, aggro = 13f, element = Element.Arcane }; return true;
                case EnemyKind.Underhang: d = new EnemyDef { name = "Underhang", arch = Archetype.Lunge, hp = 2000f, dmg = 130f, speed = 6.5f, range = 3.5f, xp = 420f, radius = 0.9f, height = 2.4f, aggro = 10f }; return true;
                case EnemyKind.Crucibler: d = new EnemyDef { name = "Crucibler", arch = Archetype.Support, hp = 1000f, dmg = 86f, speed = 4.8f, range = 10f, xp = 240f, radius = 0.65f, height = 2f, aggro = 15f, element = Element.Fire }; return true;
                case EnemyKind.Ironclad: d = new EnemyDef { name = "Ironclad", arch = Archetype.Slam, hp = 4300f, dmg = 152f, speed = 3.3f, range = 3.9f, xp = 420f, radius = 1.5f, height = 3.8f, aggro = 13f, element = Element.Fire }; return true;
                default: d = default; return false;
            }
        }
        static bool CityOwns(EnemyKind k) => FamilyOf(k) == LodeFamily.City;
        bool CityVisual(float scale) => LodeBuildRig(scale);
        void CityChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // While lodeUntil is in the future a Plumb Acolyte freezes and skips attacks entirely.
            if (kind == EnemyKind.PlumbAcolyte && Time.time < lodeUntil) { desired = Vector3.zero; spdMul = 0f; return; }
            // By precedence this is lodeHidden OR an exposed Counterpoise. Either stands still but
            // can still attack below.
            if (lodeHidden || Time.time < lodeExpose && kind == EnemyKind.Counterpoise) { desired = Vector3.zero; spdMul = 0f; }
            else desired = kind == EnemyKind.PlumbAcolyte || kind == EnemyKind.Crucibler
                ? Kite(to, dist, 8f, 11f, dt, ref spdMul)
                : Approach(to, dist, attackRange, dt, ref spdMul);
            // A Gimbal guards a Plumb Acolyte, or failing that a Crucibler, within 10 units. When
            // more than 4 units from the player it moves to a spot 2 units past the ward toward
            // the player.
            if (kind == EnemyKind.Gimbal)
            {
                var ward = LodeHeavy(10f, EnemyKind.PlumbAcolyte, false);
                if (!ward) ward = LodeHeavy(10f, EnemyKind.Crucibler, false);
                if (ward && dist > 4f) desired = SeekGuardPoint(LodeSafe(ward.Pos + Flat(p.Pos - ward.Pos) * 2f));
            }
            // A Lodestar player within 12 units stuns the Plumb Acolyte for 3 seconds, on an
            // 8-second cooldown, and ends its turn.
            if (kind == EnemyKind.PlumbAcolyte && p.Lodestar && dist < 12f && lodeCd3 <= 0f)
            { lodeCd3 = 8f; stunT = 3f; return; }
            if (atkCd > 0f) return;
            switch (kind)
            {
                case EnemyKind.Counterpoise:
                    // Exposure blocks both the pendulum and the slam.
                    if (Time.time < lodeExpose) break;
                    if (lodeCd <= 0f && dist < 7f && LodeToken(true, 1f))
                    {
                        lodeCd = 5f;
                        lodeMode = 1;
                        LodeWeight();
                        // The pendulum sets lodeMode to 1 and calls LodeWeight before starting the
                        // coroutine.
                        StartCoroutine(LodePendulum());
                    }
                    else if (dist < 4f) LodeCircle(p.Pos, 3f, 1.1f, 1.6f, 7f, 0f, 0.8f);
                    break;
                case EnemyKind.PlumbAcolyte:
                    if (lodeCd <= 0f)
                    {
                        // Marks a heavy unit within 12 units as chosen for 8 seconds, with a
                        // 9-second cooldown; LodeVisualChosen reads this link. The circle attack
                        // below runs whether or not anything was marked.
                        var watched = LodeHeavy(12f, (EnemyKind)(-1), false);
                        if (watched)
                        {
                            lodeCd = 9f;
                            watched.lodeChosenBy = this;
                            watched.lodeChosenUntil = Time.time + 8f;
                            lodeChosenTarget = watched;
                        }
                    }
                    if (dist < 13f) LodeCircle(p.Pos, 2f, 0.7f, 1f, 2f, prop: -1);
                    break;
                case EnemyKind.Gimbal:
                    if (lodeCd <= 0f && dist <= 3.5f + p.radius && Nav.LineOpen(Pos, p.Pos, NavSize.S)
                        && LodeToken(false, 0.5f))
                    {
                        lodeCd = 7f;
                        StartCoroutine(LodeGyro());
                    }
                    else if (dist < 4f)
                    {
                        LodeCircle(Pos, 3f, 0.8f, 1.2f, 5f);
                        // Starting a windup on the close slam sets lodeExpose 2.8 seconds ahead.
                        if (st == S.Windup) lodeExpose = Time.time + 2.8f;
                    }
                    break;
                case EnemyKind.Underhang:
                    // The hidden Underhang ambushes within 5 units with a 5-by-1.8 rect and
                    // reveals itself when it resolves, even if it hit nothing.
                    if (lodeHidden && dist < 5f && LodeToken(false, 0.6f))
                    {
                        var start = Pos;
                        var dir = Flat(to);
                        BeginAttack(dir);
                        tg = Telegraph.Rect(start, dir, 5f, 1.8f, 0.6f, TgColor, () =>
                        {
                            if (!LodeLive) return;
                            Combat.Rect(start, dir, 5f, 1.8f, Team.Enemy, u =>
                            {
                                var player = u as Player;
                                // Players other than the local one, and ghosts, are skipped;
                                // non-player units go straight to the hit.
                                if (player && (player != Player.I || player.ghost)) return;
                                // A Lodestar player triggers the owned counter instead of taking
                                // the hit. Anyone else is hit back along −dir, and a hit player is
                                // pulled by LodeLedgePull.
                                if (player && player.Lodestar) LodeOwnedCounter(2, player.Pos, LodeCurrentTicket());
                                else { if (LodeHit(u, 0.8f, -dir, 0f, 0f, 0f) && player) StartCoroutine(LodeLedgePull(player)); }
                            });
                            lodeHidden = false;
                            LodeFinish(1.6f);
                        }, this, LodeAttackHit(0.8f, 0f, 0f, 0f, 0.8f, false, -dir, 2));
                    }
                    else if (!lodeHidden && dist < 4.5f) LodeCone(p, 3.5f, 140f, 0.6f, 1f, 4f);
                    break;
                case EnemyKind.Crucibler:
                    if (dist < 13f) LodeCircle(p.Pos, 1.8f, 1f, 1f, 0f, prop: 6);
                    break;
                case EnemyKind.Ironclad:
                    // The Ironclad's big cone is on an 8-second lodeCd, and a windup exposes it
                    // for 3 seconds. Inside 5 units it slams a circle around itself instead.
                    if (dist < 6f && lodeCd <= 0f)
                    {
                        lodeCd = 8f;
                        LodeCone(p, 5f, 100f, 1f, 1.2f, 4f);
                        if (st == S.Windup) lodeExpose = Time.time + 3f;
                    }
                    else if (dist < 5f) LodeCircle(Pos, 3.4f, 0.9f, 1.5f, 7f);
                    break;
            }
        }
        /// <summary>
        /// Delegates to LodeLedgePullCore with null as its second argument.
        /// </summary>
        System.Collections.IEnumerator LodeLedgePull(Player p) { return LodeLedgePullCore(p, null); }
    }
}
