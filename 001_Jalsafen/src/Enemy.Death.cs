/*
 * Handles what happens when an enemy is hit and when it dies. HurtRest reacts to a landed hit of d
 * damage with air juggles and launches, random knockdowns, poise that builds into a stagger, the
 * goblin bomber's panic switch, rig flinches and aggro. Die first runs its early exits (soul mode,
 * Beyond, illusion), then poses the rigs and clears attachments. It then decides whether this
 * client gets kill credit and passes that flag to the map hooks, loot drops and
 * Game.OnEnemyKilled. Kind-specific death effects follow, and the GameObject is destroyed 1.6
 * seconds later; RareLoot builds the rare-kill reward fountain.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // ============================================================
    // ENEMY
    // ============================================================
    public partial class Enemy : Unit
    {
        // ============================================================
        // TAKING HITS
        // ============================================================
        void HurtRest(Hit h, float d)
        {
            // Juggle: only direct hero hits that aren't damage-over-time keep a living enemy in
            // the air. Each air hit relaunches with less force, Max(3.5, 7 - airHits*0.8): the 1st
            // gives 6.2, the 2nd 5.4, and from the 5th on it stays at the 3.5 floor.
            if (!h.isDot && hp > 0 && HeroHit(h.source))
            {
                if (airborne)
                {
                    hopping = false;
                    airHits++;
                    Launch(Mathf.Max(3.5f, 7f - airHits * 0.8f));
                    // Adds a push of 1.5 along the hit's flattened direction; a straight-down hit
                    // direction normalizes to zero and adds nothing.
                    knockVel += new Vector3(h.dir.x, 0f, h.dir.z).normalized * 1.5f;
                }
                else if (h.knock >= 12f && height < 1.8f && CanKnockdown)
                {
                    // A grounded launch needs knock of at least 12 and a body under 1.8 tall, so
                    // tall monsters are not popped up this way.
                    Launch(9f);
                    Hud.Float(Pos + Vector3.up * (height + 0.5f), "LAUNCHED", Art.Hex("8ff3ff"), 0.7f);
                }
            }
            // heavy knockback tips a monster over
            if (!h.isDot && hp > 0 && h.knock >= 9f && knockdownT <= 0f && CanKnockdown && Random.value < (height >= 2.2f ? VesselBlowTime : 0.8f))
            {
                // Needs knock 9+ and no knockdown already running; bodies 2.2+ tall roll against
                // VesselBlowTime instead of the flat 0.8. Stun is raised to 0.9 but never
                // shortened.
                knockdownT = 0.9f;
                stunT = Mathf.Max(stunT, 0.9f);
                if (tg) Destroy(tg.gameObject);
                // Dropping the telegraph and forcing a windup or lunge into Recover cancels the
                // attack that was being shown, so it cannot land while the monster is down.
                if (st == S.Windup || st == S.Lunge) { st = S.Recover; t = 0f; }
                // fallSign picks a forward or backward fall from whether the flattened hit
                // direction points along the enemy's facing, and fallTwist scales its sideways
                // part up to 25. Near-vertical hits leave both as they were.
                if (hr) { Vector3 kd = h.dir; kd.y = 0; if (kd.sqrMagnitude > .01f) { hr.fallSign = Vector3.Dot(transform.forward, kd.normalized) > 0 ? 1 : -1; hr.fallTwist = Vector3.Dot(transform.right, kd.normalized) * -25f; } }
                // Knockdown borrows the death pose flags; this method never clears them.
                if (hr) hr.deadPose = true;
                if (wr) wr.deadPose = true;
                Fx.Dust(Pos, 10, 3f, new Color?(Game.CurrentMapDust)); Hud.Float(Pos + Vector3.up * (height + 0.5f), "KNOCKDOWN", Art.Hex("ffb04a"), 0.7f);
            }
            // poise: hits chip away, big chunks faster, crits too
            if (!h.isDot && hp > 0 && HeroHit(h.source) && def.arch != Archetype.Totem && !illusion && staggerT<=0f)
            {
                // Poise gain is damage as a percent of max HP, times 1.6 for knock 6+, 1.3 for
                // crits and 1.6 for Player hits with Earthbreaker. Example: 10 damage on 200 max
                // HP gives 5, and with big knock and a crit 5*1.6*1.3 = 10.4. Max(1, maxHp) guards
                // the division.
                float big = (h.knock >= 6f) ? 1.6f : 1f, crit = h.crit ? 1.3f : 1f, bash = ((h.source is Player) && Player.I.Has(Power.Earthbreaker)) ? 1.6f : 1f;
                poise += (d / Mathf.Max(1f, maxHp)) * 100f * big * crit * bash;
                // Rares need 90 poise, elites 60, others 38; Stagger is told whether the player
                // caused it. The staggerT check above keeps poise from building during a stagger.
                float thresh = rare ? 90f : elite ? 60f : 38f;
                if (poise >= thresh) Stagger((h.source is Player));
            }
            // ---- goblin bomber: cornered and carrying, it panics ----
            if (kind == EnemyKind.GoblinBomber && !rare && def.arch == Archetype.Ranged && hp > 0 && HpFrac < VesselBlowTime)
            {
                // Once arch is Kamikaze the Ranged check fails on later hits, so the panic fires
                // only once. The bomber then chases at 1.6x speed with 2.2 reach and a 0.3
                // cooldown, and its death goes through the Kamikaze detonation in Die.
                def.arch = Archetype.Kamikaze;
                        def.element = Element.Fire; speed *= 1.6f;
                attackRange = 2.2f; st = S.Chase; atkCd = 0.3f;
                Hud.Float(Pos + Vector3.up * (height + 0.6f), "FUSE LIT!", Art.Hex("ffb04a"), 1f);
                Fx.Fire(Pos + Vector3.up * 1f, 12, .5f, 2f, .2f); Snd("fire", 0.5f);
            }
            // Every rig present flinches on each hit, damage-over-time ticks included.
            if (hr) hr.flinch = 1f; if (wr) wr.flinch = 1f; if (sr) sr.flinch = 1f; if (wsp) wsp.flinch = 1f; if (spr) spr.flinch = 1f; if (ser) ser.flinch = 1f; if (crig) crig.flinch = 1f;
            // being hit pulls an idle/roaming monster's attention
            if (st == S.Idle || st == S.Return) { if (!NavGiveUpHold(h)) Aggro(); }
            if (kind == EnemyKind.Vagrant) GoblinStruck(h);
        }

        // ============================================================
        // DEATH
        // ============================================================
        protected override void Die(Unit killer)
        {
            // These two run before every early return below, so each death path gets them.
            ClearFlash();
            ObserveSharedLoot();
            // A soul-mode enemy only dismisses; no credit, loot, effects or delayed destroy
            // follow.
            if (soulMode != SoulMode.None) { SoulDismiss(false); return; }
            if (Beyond && BeyondDieEarly()) return;
            // Illusions are destroyed at once, with no credit, loot, network report or corpse.
            if (illusion) {
                if (tg) Destroy(tg.gameObject);
                Fx.Magic(Pos + Vector3.up, Art.Hex("d8a8ff"), 24, 0.7f, 2f);
                ImpactFlash.Spawn(Pos + Vector3.up, Art.Hex("b48cff"), 1.2f);
                Hud.Float(Pos + Vector3.up * 2.4f, "ILLUSION", Art.Hex("d8a8ff"), 0.7f);
                Destroy(gameObject);
                return;
            }
            if (tg) Destroy(tg.gameObject);
            // Same fall-direction math as a knockdown, but from lastHitDir.
            if (hr) { Vector3 kd = lastHitDir; kd.y = 0; if (kd.sqrMagnitude > .01f) { hr.fallSign = Vector3.Dot(transform.forward, kd.normalized) > 0 ? 1 : -1; hr.fallTwist = Vector3.Dot(transform.right, kd.normalized) * -25f; } }
            if (sr) sr.deathDir = lastHitDir;
            // The target sits six units opposite lastHitDir; a zero direction normalizes to zero
            // and leaves it on the body.
            if (crig is LodeRig ldeath) ldeath.deathTarget = Pos - lastHitDir.normalized * 6f;
            if (hr) hr.deadPose = true;
            if (wr) wr.deadPose = true;
            if (sr) sr.deadPose = true;
            if (wsp) wsp.deadPose = true;
            if (crig) crig.deadPose = true;
            if (beam) Destroy(beam.gameObject);
            if (orbs != null) foreach (var o in orbs) if (o) Destroy(o.gameObject);
            if (kind == EnemyKind.OrreryWarden)
            { // taking the Warden down stops the whole mechanism - hide the rings
                foreach (var p in flairParts) if (p) p.gameObject.SetActive(false);
            }

            if (visual) { var aura = visual.GetComponent<AuraFx>(); if (aura) Destroy(aura); foreach (Transform aw in visual) if (aw.name.StartsWith("aura")) Destroy(aw.gameObject); }
            // A destroyed totem tips 78 degrees at a random heading, loses its light and hides its
            // gem.
            if (kind == EnemyKind.Totem && visual) { visual.localRotation = Quaternion.Euler(78, Random.Range(0f, 360f), 0); var la=visual.GetComponent<Light>(); if(la) la.enabled=false; if(totemGem) totemGem.gameObject.SetActive(false); Hud.Float(Pos+Vector3.up*2.4f,"TOTEM DESTROYED",Art.Hex("ffd34a"),0.9f); }

            Snd("die", 0.5f);
            // Burst color is the first match of: jelly goo, corruption purple, element color,
            // default-kind green, Elysium colors (orange at night unless unturned), then red.
            Color dc = sr && sr.Jelly ? sr.goo : corrupted ? Art.Hex("b48cff") : def.element != Element.Physical ? Elements.Color(def.element) : kind == default(EnemyKind) ? Art.Hex("8fe08a") : IsEly?(elyNight&&!elyUnturned?Art.Hex("ff9a34"):Art.Hex("e8dcc4")):Art.Hex("e05a4a");
            Fx.Burst(Pos + Vector3.up * height * 0.5f, dc, elite || rare ? 30 : 14, 6f);
            ImpactFlash.Spawn(Pos + Vector3.up * height * 0.5f, dc, rare ? 3f : elite ? 1.4f : 0.8f, rare ? .3f : .12f, elite || rare);

            // Credit is automatic offline; online it needs a local hit within 20 seconds, so a
            // last hit 25 seconds ago gives none. Dungeon self-destructs never count, networked
            // enemies credit only the first FirstCredit claim, and the Lode and Ely rules get the
            // last word.
            bool credit = (!Net.Connected && !Net.Reconnecting) || Time.time - localHitT < 20f;
            if (selfDestruct && WorldGen.InDungeon(Pos)) credit = false;
            if (credit && netId != 0 && !Net.FirstCredit(netId)) credit = false;
            credit = LodeCredit(killer, credit);
            credit = ElyCredit(killer, credit);
            // a puppet died on the killer's screen only - the gem's owner reports its real state
            if (!puppet && netId != 0) Net.EnemyKilled(netId, false);
            Player cp = Player.I;
            LodeMythics.NotifyDeath(cp, this, credit);
            PartyXp32.ObserveDeath(this);
            // ObserveDeath sees every death; the direct award needs credit.
            if (credit) PartyXp32.Direct(this);
            if (Beyond) BeyondDie(credit);
            if (World.Map == MapId.Elysium && IsEly) { ElyWorks.OnKill(this,credit); ElyRule.OnKill(this,credit); ElyMythics.OnKill(cp,this); Boss.ElyMonsterDeath(this,credit); }
            // Orehusks drop 3 to 6 gold with credit, since Random.Range's integer upper bound is
            // exclusive.
            if (World.Map == MapId.LodestarReaches) { Boss.LodeMonsterDeath(this, credit); LodeWorldState.Stamp(Pos, 0.9f, LodeStamp.Starburst, 20f); if (credit && kind == EnemyKind.Orehusk) LootDrop.SpawnGold(Pos, Random.Range(3, 7), "lode_orehusk", 0); }
            if (World.Map == MapId.LodestarReaches || LodeRule.Anywhere) LodeMotes.OnDeath(this, credit);
            // bombers go off on their way down
            if (def.arch == Archetype.Kamikaze && !selfDestruct && !puppet) Detonate(true);
            if (kind == EnemyKind.Sporeling)
            {
                // sporelings drop a poison cloud, a smaller one when busted
                GroundField.Spawn(Pos, (selfDestruct ? 1.5f : 2.4f), dmg * .45f, (selfDestruct ? 2.5f : 4f), Element.Poison, Team.Enemy);
                Fx.Smoke(Pos + Vector3.up * .5f, 16, 2f, new Color(.4f, .9f, .75f, .7f));
            }
            if (kind == EnemyKind.MagmaSlime) GroundField.Spawn(Pos, 1.6f, dmg * .6f, 4f, Element.Fire, Team.Enemy);
            // penitent martyrdom
            if (kind == EnemyKind.Penitent && !puppet && !risen)
            {
                Vector3 pp = Pos; int healed = 0;
                foreach (var o in Active)
                {
                    // Neighbours within 7 m (squared 49) that are alive, not this, not puppets and
                    // not Elysian qualify, each at most once per 2 seconds via martyrAt, so
                    // penitents dying together don't stack heals.
                    if (o && !o.dead && o != this && !o.puppet && !o.IsEly && (o.Pos - pp).sqrMagnitude <= 49f && Time.time - o.martyrAt >= 2f)
                    {
                        // Heals 15% of max HP, 4% for rares, capped at max: 300 of 400 HP becomes
                        // 360.
                        o.martyrAt = Time.time; o.hp = Mathf.Min(o.maxHp, o.hp + o.maxHp * (o.rare ? .04f : .15f)); healed++;
                        // Five glow points, i from 0 to 4, trace a line from the penitent to the
                        // healed monster.
                        for (int i = 0; i <= 4; i++) Fx.Glow(Vector3.Lerp(pp + Vector3.up, o.Pos + Vector3.up * o.height, i / 4f), Art.Hex("ffe08a"), 1, .05f, .2f, .1f, .5f);
                    }
                }
                Fx.Ring(pp, Art.Hex("ffe08a"), .5f, 22, 7f, true); if (healed > 0) { Hud.Float(pp + Vector3.up * 2.4f, "MARTYRDOM +" + healed, Art.Hex("ffe08a"), 0.9f); Hud.Tip("martyr","MARTYRDOM","A Shattered Penitent heals every monster within 7m when it dies. Pull penitents away from the pack before you kill them.", "ffe08a"); } Snd("magic", 0.5f);
            }

            // forge golem overheats
            if (kind == EnemyKind.ForgeGolem && !puppet)
            {
                // The callback runs later, so center and damage are captured in locals now rather
                // than read from this enemy's fields.
                Vector3 fc = Pos; fc.y = 0f;
                    float boom = dmg * 1.4f;
                Hud.Float(fc + Vector3.up * 2.6f, "OVERHEATING!", Art.Hex("ff7a2a"), 0.9f);
                Telegraph.Circle(fc, 3.2f + 0f, 1.3f, Art.Hex("ff7a2a"), () =>
                {
                    ImpactFlash.Spawn(fc + Vector3.up, Art.Hex("ffb04a"), 3f, .16f, true);
                    Fx.FireSpray(fc, Vector3.up, 26, 10f, .35f, .3f);
                    Player pl = Player.I;
                    // Only the local player is checked, within 3.2 plus half its radius; the hit
                    // burns at 10% of boom per second for 3 seconds.
                    if (pl && !pl.dead && (pl.Pos - fc).magnitude < 3.2f + pl.radius * .5f)
                        pl.Damage(new Hit { amount = boom, element = Element.Fire, dir = pl.Pos - fc, knock = 9f, burnDps = boom * .1f, burnDur = 3f });
                    GroundField.Spawn(fc, 2.2f, boom * .15f, 4f, Element.Fire, Team.Enemy);
                    Snd("boom", 0.8f); PixelCamera.Shake(0.25f);
                }).cancelOnStun = false;
            }

            // Corpses consumed by Lode and puppets are never recorded.
            if (!lodeCorpseConsumed && !puppet) {
                if ((World.Map == MapId.HollowcrownNecropolis && !risen && !rare && !splitChild && kind != EnemyKind.Totem && kind != EnemyKind.Soulbinder) || (World.Map == MapId.LodestarReaches && !illusion && soulMode == SoulMode.None && kind != EnemyKind.LodeMonolith)) {
                    // Removing the oldest only when over 24, before adding, caps the list at 25
                    // entries.
                    if (Fallen.Count > 24) Fallen.RemoveAt(0);
                    Fallen.Add(new FallenFoe { pos = Pos, kind = kind, level = level, t = Time.time, corpse = this, map = World.Map });
                }
            }
            // Scarab coins, 2 to 5, go straight into the local player's gold rather than as a
            // drop, and only with credit and no self-destruct.
            if (kind == EnemyKind.GildedScarab && credit) { Player pl = Player.I; if (pl && !pl.dead && !selfDestruct) { int g = Random.Range(2,6); pl.inv.gold += g; Telemetry.Record("gold_source", g, "kill_coins"); Hud.Float(Pos + Vector3.up * TallyWalk, "+" + g + " GOLD", Art.Hex("ffd34a"), .7f); Fx.Burst(Pos + Vector3.up * .5f, Art.Hex("ffd34a"), 10, 4f); } }
            if (kind == EnemyKind.LavaSerpent) GroundField.Spawn(Pos, 2f, dmg * .6f, 5f, Element.Fire, Team.Enemy);

            // shattered glacier golems seed a little flock
            Vector3 sp = Pos; int sl = level; bool sc = corrupted;
            // splitChild keeps Golemlings from splitting again. Each of the 3 gets 15% of max HP,
            // 40% of damage and a sixth of the XP, at least 1: 600 HP and 50 XP give 90 HP and 8
            // XP each.
            if (kind == EnemyKind.GlacierGolem && !splitChild && !puppet && !rare)
            {
                float hpEach = maxHp * 0.15f, dmgEach = dmg * 0.4f; int xpEach = Mathf.Max(1, xpValue / 6);
                // Spawner.Later defers the spawns, so they read sp, sl and sc captured above
                // instead of this dying enemy.
                for (int i = 0; i < 3; i++) Spawner.Later(() =>
                {
                    Enemy c = Spawn(EnemyKind.GlacierGolem, sp + Random.insideUnitSphere * 1.5f, sl, false, sc);
                    c.splitChild = true; c.displayName = "Golemling"; c.maxHp = c.hp = hpEach; c.dmg = dmgEach; c.xpValue = xpEach;
                    // Half scale, radius and height, 1.6x speed and 0.6x reach.
                    if (c.visual) c.visual.localScale = Vector3.one * 0.5f; c.radius *= 0.5f; c.height *= 0.5f; c.speed *= 1.6f; c.attackRange *= 0.6f;
                    c.Aggro(); Fx.Frost(c.Pos + Vector3.up * 0.5f, 8, 0.4f);
                });
            }
            if (kind == EnemyKind.IceSpider && !puppet)
            {
                // Ice spiders release 3 spiderlings unless a puppet, rares included.
                for (int i = 0; i < 3; i++) Spawner.Later(() =>
                {
                    Enemy c = Spawn(EnemyKind.Spiderling, sp + Random.insideUnitSphere * TallyWalk, sl, false, sc);
                    c.Aggro(); Fx.Frost(c.Pos + Vector3.up * 0.3f, 4, 0.3f);
                });
            }

            if (spr) spr.deadPose = true;
            if (ser) ser.deadPose = true;

            // The warden's credited kill drops loot and opens the exit; skipped once WardenSlain
            // is true.
            if (credit && DepthsWarden25 && !WorldGen.WardenSlain)
            {
                Hud.Banner("WARDEN SLAIN", WorldGen.DepthsName + " is cleared - a portal opens", Art.Hex("ffe08a"));
                using (Net.ActivityLootScope("enemy", netId, null, SharedLootObserved)) Loot.DropFrom(Pos, level, 2, 1f, false, false, false, 3);
                Feats.WardenBy = Player.I; WorldGen.OpenWardenExit();
            }

            // Both drop paths run inside the shared-loot scope for this netId.
            using (Net.ActivityLootScope("enemy", netId, null, SharedLootObserved)) {
            if (credit && rare)
            {
                // Rares replace the normal drop entirely.
                RareLoot();
            }
            else if (credit && kind != EnemyKind.Shard && !selfDestruct)
            {
                // The drop multiplier stacks SweetMul with the Lodestar crown and Elysium gear
                // multipliers, each 1 off its map; Shards and self-destructs drop nothing here.
                Loot.DropFrom(Pos, level, elite ? 1 : 0, SweetMul() * (World.Map == MapId.LodestarReaches ? LodeRule.CrownLootMul() : 1f) * (World.Map == MapId.Elysium && IsEly ? ElyRule.GearMul(this) : 1f), EarlyNaturalBalanced, false, InitialRewardSource, EnemyRewardVersion);
            }
            }

            if (elite)
            {
                Hud.Log(displayName + " was defeated!", Art.Hex("6f9bff"));
                // explosive elites: the corpse goes off
                if (affix == "Explosive" && !puppet)
                {
                    // Blast position and damage are captured now because it goes off after the
                    // telegraph.
                    Vector3 bp = Pos; float bd = dmg * 1.2f;
                    Telegraph.Circle(bp, 3.2f + 0f, 0.9f, Telegraph.EnemyColor, () =>
                        {
                            Fx.Burst(bp + Vector3.up * 0.4f, Art.Hex("ff7a3a"), 30, 9f);
                            ImpactFlash.Spawn(bp + Vector3.up, Art.Hex("ff7a3a"), 2f, .18f, true);
                            Fx.Fire(bp, 20, 1.5f, 3f, 0.2f);
                            Snd("boom", 0.8f);
                            PixelCamera.Shake(0.3f);
                            // Every unit Combat.Circle yields within 3.2 takes 1.2x dmg as
                            // unblockable fire.
                            Combat.Circle(bp, 3.2f, Team.Enemy, u => u.Damage(new Hit { amount = bd, dir = u.Pos - bp, knock = 8f, unblockable = true, element = Element.Fire }));
                        });
                }
            }
            if (executed)
            {
                Player pl = Player.I;
                Hud.Float(Pos + Vector3.up * (height + 0.8f), "EXECUTED", Art.Hex("ff5a4a"), 1f);
                ImpactFlash.Spawn(Pos + Vector3.up * height * 0.6f, Art.Hex("ff5a4a"), 2.2f, .18f, true);
                Fx.Burst(Pos + Vector3.up * height * 0.6f, Art.Hex("ff9a7a"), 24, 10f);
                if (killer is Player) { Juice.Hitstop(0.08f); PixelCamera.Shake(0.3f); }
                Snd("crit", 0.9f);
                if (pl && !pl.dead && killer is Player)
                { // killing the executed one keeps the desperate edge alive
                    // A player kill of an executed enemy refunds 5% max HP and 10 energy, both
                    // capped, and Executioner sets dashExtra to 1.
                    pl.hp = Mathf.Min(pl.maxHp, pl.hp + pl.maxHp * 0.05f);
                    pl.energy = Mathf.Min(100f, pl.energy + 10f);
                    if (pl.Has(Power.Executioner)) pl.dashExtra = 1;
                    Fx.Glow(pl.Pos + Vector3.up, Art.Hex("ff9a7a"), 8, .5f, 1f, .12f, TallyWalk);
                }
                // Knock is raised to at least 14 before LaunchCorpse runs below.
                lastHitKnock = Mathf.Max(lastHitKnock, 14f);
            }

            // REVENGE: the thief that stole your gold is back - be first to claim it
            if (echoGold > 0)
            {
                EchoThieves.Remove(this);
                // Repayment is echoGold scaled by echo.back (0 to 1), plus a fresh bonus scaled by
                // echo.reward (0 to 5).
                long back = (long)(echoGold * LiveConfig.F("echo.back", 1f, 0f, 1f));
                // the part he kept pays out on top of what came back, read live at the kill
                int bonus = Mathf.RoundToInt(Loot.GoldAmount(level, 12f, 20f) * LiveConfig.F("echo.reward", 1f, 0f, 5f));
                // The sum is clamped near int.MaxValue and split into 6 piles of total/6, at least
                // 1 each; the remainder is dropped, so 1060 gives six piles of 176.
                int total = (int)Mathf.Min(2.1474836e+09f, back + (long)bonus);
                List<int> share = new List<int>(); for (int i = 0; i < 6; i++) share.Add(Mathf.Max(1, total / 6));
                LootFountain.Start(Pos, share, new List<Item> { Loot.Generate(level + 1, Rarity.Rare) }, echoGold, "echo_bonus");
                Hud.Banner("REVENGE!", "You took back your echo", Art.Hex("6ae8ff"));
                if (Player.I) Hud.Callout(Player.I.Pos + Vector3.up * 3f, "REVENGE!", Art.Hex("6ae8ff"));
                Juice.SlowMo(0.5f, .35f);
                // Zeroing echoGold keeps a repeat Die call from repaying.
                echoGold = 0;
            }
            if (!illusion && !selfDestruct) ShakeMorale();

            // Hides the visual and sets selfDestruct after credit and loot were already decided,
            // so it doesn't cost the kill its drop.
            if (frozen && !rare && !isBoss && visual)
            {
                // shattered
                Fx.Frost(Pos + Vector3.up * height * 0.5f, 30, radius + 0.4f);
                Fx.Burst(Pos + Vector3.up * height * 0.5f, Art.Hex("cfeaff"), 20, 8f, .12f, .6f, 1f);
                for (int i = 0; i < 4; i++) IceSpike.Spawn(Pos + Random.insideUnitSphere * radius, 0.5f, 0.8f);
                ImpactFlash.Spawn(Pos + Vector3.up * height * 0.5f, Art.Hex("bff0ff"), 1.4f, .12f);
                Snd("ice", 0.7f);
                Hud.Float(Pos + Vector3.up * (height + .5f), "SHATTERED", Art.Hex("bff0ff"), .7f);
                visual.gameObject.SetActive(false);
                selfDestruct = true;
            }
            else if (burnT > 0f && def.element != Element.Fire && !rare && visual)
            {
                // Burning non-fire bodies char: smoke, embers, a dark glow and tint.
                Fx.Smoke(Pos + Vector3.up * height * 0.5f, 14, radius, new Color(0.2f, 0.18f, 0.18f, .8f));
                for (int i = 0; i < 6; i++) Fx.Glow(Pos + Vector3.up * Random.Range(0.2f, height) + Random.insideUnitSphere * radius, Art.Hex("ff8a3a"), 1, .05f, 1.5f, .07f, TallyWalk);
                SetGlow(new Color(0.25f, 0.06f, 0.01f)); Tint(new Color(0.25f, 0.2f, 0.2f));
            }
            else if (bleedT > 0f && bleedDps > 0f && Boons.Has(BoonId.Venom) && !rare && visual)
            {
                // With the Venom boon, bleeding non-jelly bodies smoke and melt.
                if (!sr || !sr.Jelly) { Fx.Smoke(Pos + Vector3.up * .4f, 12, radius, new Color(0.45f, 0.85f, 0.25f, .7f)); melt = true; }
            }

            LaunchCorpse();

            // heavy bodies hit the ground
            if (!launched && height >= 2.2f)
            {
                // Only bodies 2.2+ tall that LaunchCorpse didn't launch land heavily; the camera
                // shakes only within 14 of the player.
                Fx.Dust(Pos, 18, 4f * Mathf.Max(1f, radius), new Color?(Game.CurrentMapDust)); GrassField.Impulse(Pos, 2.5f + radius, 1.3f);
                Fx.Ring(Pos, new Color(0.8f, 0.75f, 0.6f, .7f), .4f, 16, 4f); Snd("heavy", 0.5f);
                Player pl = Player.I; if (pl) { Vector3 dd = pl.Pos - Pos; if (dd.magnitude < 14f) PixelCamera.Shake(rare ? .4f : .18f); }
            }

            // OnEnemyKilled needs credit, but onDeath listeners, the pack list and the rare
            // spawner hear of every death that reaches here.
            if (credit) Game.OnEnemyKilled(this);
            onDeath?.Invoke(this);
            if (pack != null) pack.alive.Remove(this);
            if (rare) Spawner.RareGone(this);
            // The 1.6 second delay keeps the corpse around while death effects play.
            Object.Destroy(gameObject, 1.6f);
        }

        void RareLoot()
        {
            // Vagrant rares use their own goblin loot and skip everything below.
            if (rareId == RareId.Vagrant) { GoblinLoot(); return; }
            Online.Submit("rares", Online.AddStat("rares", 1), false);
            RareDef r = Rare(rareId);
            Hud.EventBanner("n_rare", "RARE SLAIN!", r.name + " has fallen", Art.Hex("ffd34a"));
            Hud.Log("You defeated " + r.name + "!", Art.Hex("ffd34a")); Snd("legendary", 1f, 0f); Juice.SlowMo(.6f, .3f);

            // When shared loot was observed only the announcements happen; no local items or gold.
            if (SharedLootObserved) return;
            int goldCount = 8;
            List<Item> items = new List<Item>();
            // NamedRareExtraBaseItems sets how many level+1 rare items to add for this map and
            // reward version.
            for (int i = 0; i < Loot.NamedRareExtraBaseItems(RewardSourceMap, EnemyRewardVersion); i++) items.Add(Loot.GenerateAt(Pos, level + 1, Rarity.Rare));
            float mul = Loot.LateDropMul(level);
            // One mythic-rarity item at level+2 is always added.
            items.Add(Loot.GenerateAt(Pos, level + 2, Random.value < Mathf.Min(1f, mul * Loot.RegionLuck + .15f) ? Rarity.Mythic : Rarity.Mythic));
            // Chance of a named mythic: LateDropMul times 0.7 when below 1, else 1, times
            // MythicMul and a live per-map factor (1 to 1.5, default 1.15) for Amberhold, Lodestar
            // and Elysium. Elysium picks its mythic through ElyLoot before ClassMythicOr.
            if (Random.value < (mul < 1f ? mul * 0.7f : 1f) * Loot.MythicMul *
                (r.map == MapId.Amberhold ? LiveConfig.F("amber.raremythic", 1.15f, 1f, 1.5f) :
                 r.map == MapId.LodestarReaches ? LiveConfig.F("lode.raremythic", 1.15f, 1f, 1.5f) :
                 r.map == MapId.Elysium ? LiveConfig.F("ely.raremythic", 1.15f, 1f, 1.5f) : 1f)) items.Add(Loot.Mythic(Loot.ClassMythicOr(r.map == MapId.Elysium ? ElyLoot.RareMythic(this, r.mythic) : r.mythic), level));
            // Eight gold piles, each GoldAmount(level, 10, 18).
            List<int> gold = new List<int>(); for (int i = 0; i < goldCount; i++) gold.Add(Loot.GoldAmount(level, 10, 18));
            LootFountain.Start(Pos, gold, items, 0, "rare");
        }
    }
}
