/*
 * Drives the amber-region enemies and the two amber rares. Per-tick methods (GuardTick,
 * TerritoryTick, AmberRareTick, and the Chase methods that receive desired and spdMul by ref)
 * choose an action. Each attack method locks its aim with BeginAttack and lockDir, then draws a
 * Telegraph whose callback applies the damage through a Combat shape and, in most attacks, returns
 * st to Recover with t reset. Longer actions run as coroutines that hold busy true, which makes
 * the tick methods here stand aside until they clear it. The queen's swarm links back through its
 * queen field, so ShieldedBySwarm can find it by scanning Active.
 */
using UnityEngine;
namespace Jalsafen
{
    // Amber enemies and rares: guards, sowers, lancers, hornets and the queen.
    public partial class Enemy
    {
        // GUARDS: combguard keeps a shield on an ally.
        void GuardTick(float dt)
        {
            // guardCd keeps counting down on every tick, even while no ally is guarded or the
            // guard is busy.
            guardCd -= dt;
            // Picks a new ally when the old one is gone, dead or more than 14 units away (196 in
            // squared terms); a valid protectee is kept until then.
            if (protectee == null || protectee.dead || (protectee.Pos - Pos).sqrMagnitude > 14 * 14)
            {
                protectee = null;
                // Lowest score wins; 999 acts as "none yet", and the 12-unit filter below means
                // any candidate beats it.
                float best = 999f;
                foreach (var a in Active)
                {
                    if (a == null || a.dead || a == this || a.kind == EnemyKind.Combguard || a.kind == EnemyKind.HiveDrone || a.isProp) continue;
                    float d = (a.Pos - Pos).magnitude;
                    if (d > 12f) continue;
                    // Ranged and Support allies get 6 taken off and rares get 8 taken off, so
                    // fragile or valuable allies win over nearer ones. Example: a ranged ally at
                    // 10 scores 4 and beats a melee ally at 5, which scores 5; a rare melee ally
                    // at 11 scores 3 and beats both.
                    float score = d - (a.def.arch == Archetype.Ranged || a.def.arch == Archetype.Support ? 6f : 0f) - (a.rare ? 8f : 0f);
                    if (score < best) { best = score; protectee = a; }
                }
            }
            // The guard only intercepts when it is free and off cooldown, and (next line) only
            // when it stands within 5 units of its ally.
            if (protectee == null || guardCd > 0 || Stunned || st == S.Windup || busy) return;
            if ((protectee.Pos - Pos).sqrMagnitude > 5f * 5f) return;

            // Looks for the first player shot that is heading for the protectee; shots whose owner
            // Ghosts.Is reports are ignored.
            foreach (var pr in Projectile.All)
            {
                if (pr == null || pr.team != Team.Player || Ghosts.Is(pr.owner)) continue;
                Vector3 f = pr.transform.position; f.y = 0;
                Vector3 v = pr.vel; v.y = 0;
                // Nearly stationary shots (flat speed under 1) are skipped, which also keeps
                // normalized away from a zero vector.
                if (v.sqrMagnitude < 1f) continue;
                Vector3 to = protectee.Pos - f; to.y = 0;
                // d is how far ahead along the shot's flat path the protectee lies; a negative
                // value means the shot is already past.
                float d = Vector3.Dot(to, v.normalized);
                // Only shots that will reach the ally within 1 to 9 units are worth a jump: nearer
                // is too late, farther can wait.
                if (d < 1f || d > 9f) continue;
                // The closest point on the path must pass within the ally's radius plus 0.8.
                // Example: a shot at the origin flying along +x, ally at (5,0,0.5) with radius
                // 0.5: d = 5, the closest point is (5,0,0), the miss distance is 0.5 and the limit
                // is 1.3, so the shot counts.
                if (((f + v.normalized * d) - protectee.Pos).magnitude > protectee.radius + 0.8f) continue;

                // The landing spot sits on the side the shot comes from, touching the ally's edge
                // plus 0.5 of clearance, so the guard's body lies on the shot's line.
                Vector3 spot = protectee.Pos - v.normalized * (protectee.radius + radius + 0.5f);
                spot.y = 0;
                // The jump reaches no more than 6 units, and the spot must be walkable before the
                // guard teleports.
                if ((spot - Pos).magnitude > 6f) continue;
                if (!World.Walkable(spot)) continue;

                Fx.Dust(Pos, 6, 3f, Game.CurrentMapDust);
                transform.position = World.Resolve(spot, radius);
                // Faces back along the shot so its front meets the incoming fire.
                transform.rotation = Quaternion.LookRotation(Flat(-v));
                // guardCd 1.4 limits the guard to one jump per 1.4 seconds; guardUpT is set for
                // 1.2 seconds.
                guardCd = 1.4f;
                guardUpT = 1.2f;
                Fx.Glow(Pos + Vector3.up * 1.5f, Art.Hex("ffe070"), 6, 0.6f, 0.4f, 0.1f, 0.4f);
                Snd("block", 0.5f);
                Hud.Tip("combguard", "Combguard", "It leaps in front of the shots you aim at the ally it guards, and its comb shield stops blows from the front. Get around it, or kill it first.", "f2c75e");
                // Returning after the first intercept means one jump per check, however many shots
                // are in flight.
                return;
            }
        }

        // POLLEN SOWER: lobs poison at an edge while scattering bulbs around the player.
        void PollenPuff(Player target)
        {
            // BeginAttack locks the aim into lockDir; o and d are copied now so the cone lands
            // where it was drawn, even if the sower moves during the 0.65 s telegraph.
            BeginAttack(target.Pos - Pos);
            Vector3 o = Pos, d = lockDir;
            tg = Telegraph.Cone(o, d, 6f, 60f, 0.65f, TgColor, () =>
            {
                // The 14 sparks are scattered inside ±30° and 1 to 6 units, which matches the 60°
                // cone of range 6 that deals the damage.
                for (int i = 0; i < 14; i++)
                    Fx.Glow(o + Quaternion.Euler(0, Random.Range(-30f, 30f), 0) * d * Random.Range(1f, 6f) + Vector3.up * Random.Range(0.4f, 1.6f),
                        Art.Hex("ffe070"), 1, 0.2f, 0.3f, 0.12f, .8f);
                // Every unit the enemy-team cone reaches takes 95% of dmg as poison and is slowed
                // by 0.3 for 1.5 s.
                Combat.Cone(o, d, 6f, 60f, Team.Enemy, u =>
                    u.Damage(new Hit { amount = dmg * .95f, source = this, dir = d, element = Element.Poison, slow = .3f, slowDur = 1.5f }));
                Snd("magic", .35f);
                st = S.Recover; t = 0;
            }, this);
        }

        System.Collections.IEnumerator SowBulbs(Player target)
        {
            // busy is held only for the 0.7 s channel; the bulbs are thrown after it is released.
            busy = true;
            // The centre of the scatter is where the target will be 0.7 s later at its current
            // velocity, read once at the start of the channel.
            Vector3 c = target.Pos + target.vel * 0.7f; c.y = 0;
            Hud.Float(Pos + Vector3.up * (height + .6f), "SOWING", Art.Hex("cdb8ff"), .8f);
            float tt = 0;
            // Dying or being stunned during the channel stops it and (after the check below)
            // throws no bulbs.
            while (tt < .7f && !dead && !Stunned)
            {
                tt += Time.deltaTime;
                if (Random.value < .4f) Fx.Glow(Pos + Vector3.up * 1.2f, Art.Hex("ffe070"), 1, .4f, -.4f, .1f, .5f);
                yield return null;
            }
            busy = false;
            if (dead || Stunned) yield break;
            // Elites throw 4 bulbs, others 3.
            int n = elite ? 4 : 3;
            for (int i = 0; i < n; i++)
            {
                // The bulbs are spread evenly around the circle, and the whole pattern is turned
                // by up to one radian. With n = 3 they sit 120° apart at distances of 1.8 to 3.4.
                float a = i / (float)n * Mathf.PI * 2f + Random.value;
                Vector3 spot = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Random.Range(1.8f, 3.4f);
                // Spots that are not walkable or that World.InSafeZone reports are skipped without
                // a retry, so fewer bulbs than n can land.
                if (!World.Walkable(spot) || World.InSafeZone(spot)) continue;
                PollenBulb.Spawn(Pos + Vector3.up * 1.2f, spot, this);
            }
            Snd("magic", .4f);
            Hud.Tip("pollensower", "Pollen Sower", "Its bulbs burst when you come near - and they hurt monsters too. Shoot them where the pack stands!", "cdb8ff");
        }

        // ROYAL GUARD: halberd lance charge that tramples straight through you.
        void LanceCharge(Player target)
        {
            // hiveCd is set when the charge is cast, not when it lands, so it counts down through
            // the telegraph.
            hiveCd = Random.Range(6.5f, 9f);
            BeginAttack(target.Pos - Pos);
            Vector3 o = Pos, d = lockDir;
            float len = 13f;
            // The charge itself starts only when the 0.95 s telegraph resolves, and it runs along
            // the captured origin and direction over 13 units.
            tg = Telegraph.Rect(o, d, len, 2.2f, .95f, TgColor, () => StartCoroutine(ChargeRun(o, d, len)), this);
            Snd("charge", .5f);
        }
        System.Collections.IEnumerator ChargeRun(Vector3 o, Vector3 d, float len)
        {
            busy = true; st = S.Chase;
            // dur = len / 26 runs the charge at 26 units per second: 13 units take 0.5 s.
            float tt = 0, dur = len / 26f;
            // Each unit is hit at most once per charge, even though the circle check repeats every
            // frame.
            var hit = new System.Collections.Generic.HashSet<Unit>();
            Snd("dash", .6f);
            while (tt < dur && !dead && !Stunned)
            {
                tt += Time.deltaTime;
                // The position follows the line by elapsed fraction, so slow frames skip ground
                // instead of slowing the run.
                Vector3 spot = o + d * len * Mathf.Clamp01(tt / dur);
                // The run stops early at the first point that is not walkable or is blocked at
                // half the body radius.
                if (!World.Walkable(spot) || World.Blocked(spot, radius * .5f)) break;
                transform.position = World.Resolve(spot, radius);
                Combat.Circle(Pos, radius + .6f, Team.Enemy, u =>
                {
                    // The push direction is the charge direction plus 0.4 of the unit's offset
                    // from the lancer, so victims are thrown forward and slightly aside.
                    if (hit.Add(u)) DealDamage(u, dmg * 1.35f, d + (u.Pos - Pos).normalized * .4f, 10f, .2f);
                });
                if (Time.frameCount % 2 == 0)
                    Fx.Glow(Pos + Vector3.up * 1.6f, Art.Hex("ffe070"), 1, .4f, .1f, .08f, .3f);
                yield return null;
            }
            busy = false;
            // A stun also ends the loop; the recover state is then still set, and only death skips
            // it.
            if (!dead) { st = S.Recover; t = 0; }
        }

        // LANCER: sweeps the halberd in a wide arc.
        void LanceSweep(Player target)
        {
            BeginAttack(target.Pos - Pos);
            Vector3 o = Pos, d = lockDir;
            // A wide, short cone: 3.8 units over 120°, resolved after 0.62 s with plain dmg.
            tg = Telegraph.Cone(o, d, 3.8f, 120f, .62f, TgColor, () =>
            {
                SlashFx.Spawn(o, d, 3.6f, 120f, Art.Hex("fff0c8"), 1f, .16f, 1.6f);
                // Knockback points from the cone's origin to each victim, so every unit is pushed
                // straight out.
                Combat.Cone(o, d, 3.8f, 120f, Team.Enemy, u => DealDamage(u, dmg, u.Pos - o, 5f, 0));
                Snd("slash", .6f); st = S.Recover; t = 0;
            }, this);
        }

        // BUMBLING PERCH: hit it and the rider jumps off.
        void Unhorse()
        {
            // The mount flag and Frig's loaded flag are both cleared, so the rider no longer
            // counts as mounted.
            mounted = false;
            var f = Frig; if (f) f.loaded = false;
            // speed *= 1.45 compounds on each call, so a speed of 4 becomes 5.8. Reach and height
            // change to the unmounted values.
            speed *= 1.45f; attackRange = 2.4f; height = 1.8f;
            // Max keeps any longer stagger already running and ensures at least 0.7 s.
            staggerT = Mathf.Max(staggerT, .7f);
            Fx.Dust(Pos, 18, 5f, Game.CurrentMapDust);
            Fx.Burst(Pos + Vector3.up, Art.Hex("f2bc3a"), 20, 6f, .12f, .6f, .6f);
            ImpactFlash.Spawn(Pos + Vector3.up * 1.2f, Art.Hex("ffe070"), 1.6f, .14f, true);
            Hud.Float(Pos + Vector3.up * 3f, "UNHORSED!", Art.Hex("ffe070"), 1.1f);
            Snd("thud"); Snd("die", .4f);
            PixelCamera.Shake(.15f);
            Hud.Tip("bumblerider", "Bumblerider", "Bring the bee down and the rider jumps off - faster and deadlier up close. Keep your distance or finish it quickly.", "f2bc3a");
        }

        // DUELIST: three quick slashes - a step before the next each time.
        System.Collections.IEnumerator DuelistCombo(Player target)
        {
            busy = true;
            // Each slash re-aims at the target's current position, unlike the locked-direction
            // attacks, so the combo tracks a moving player.
            for (int i = 0; i < 3 && !dead && !Stunned; i++)
            {
                Vector3 d = Flat(target.Pos - Pos);
                transform.rotation = Quaternion.LookRotation(d);
                Vector3 o = Pos;
                // This telegraph has no callback; the coroutine waits the same 0.42 s (first
                // slash) or 0.3 s (later slashes) itself and then deals the damage.
                Telegraph.Cone(o, d, 3f, 110f, i == 0 ? .42f : .3f, TgColor, null, this);
                float w = 0; float wt = i == 0 ? .42f : .3f;
                while (w < wt && !dead && !Stunned) { w += Time.deltaTime; yield return null; }
                // Dying or being stunned mid-wait cancels the rest of the combo before its hit
                // lands.
                if (dead || Stunned) break;
                // The swing side alternates between 1 and -1, so the three slashes go back and
                // forth.
                SlashFx.Spawn(o, d, 2.8f, 110f, Art.Hex("e8f0ff"), i % 2 == 0 ? 1f : -1f, .12f, 1.1f);
                Combat.Cone(o, d, 3f, 110f, Team.Enemy, u => DealDamage(u, dmg * .7f, u.Pos - o, 2.5f, 0));
                // The duelist steps 0.8 forward after every slash, so it closes in over the combo.
                transform.position = World.Resolve(Pos + d * .8f, radius);
                Snd("slash", .5f);
            }
            busy = false;
            if (!dead) { st = S.Recover; t = 0; }
        }

        // HENCHMEN: halberd crashes down in a wide cleave.
        void HalberdCleave(Player target)
        {
            BeginAttack(target.Pos - Pos);
            Vector3 o = Pos, d = lockDir;
            // The heaviest cleave: 150° and 4.4 units, with a 0.9 s telegraph, 1.2× dmg and knock
            // 7.
            tg = Telegraph.Cone(o, d, 4.4f, 150f, .9f, TgColor, () =>
            {
                SlashFx.Spawn(o, d, 4.2f, 150f, Art.Hex("ffc070"), 1f, .2f, 1.5f);
                Combat.Cone(o, d, 4.4f, 150f, Team.Enemy, u => DealDamage(u, dmg * 1.2f, u.Pos - o, 7f, 0));
                Snd("heavy", .7f); st = S.Recover; t = 0;
            }, this);
        }

        // THE AMBER KING: amber spikes erupt ahead along a line.
        System.Collections.IEnumerator AmberSpikes(Player target)
        {
            hiveCd = Random.Range(7.5f, 10f);
            BeginAttack(target.Pos - Pos);
            busy = true;
            // Direction and origin are fixed at cast; the spikes run forward from where the king
            // stood.
            Vector3 d = lockDir, o = Pos;
            Snd("magic", .4f);
            for (int i = 1; i <= 5 && !dead; i++)
            {
                // The spikes are 2.3 apart: 2.3, 4.6, 6.9, 9.2 and 11.5 units out. The line stops
                // at the first point that is not walkable.
                Vector3 p = o + d * (i * 2.3f);
                if (!World.Walkable(p)) break;
                Vector3 pp = p;
                // Each closure captures its own point pp, so every spike erupts at its own spot.
                Telegraph.Circle(pp, 1.4f, .7f, TgColor, () =>
                {
                    AmberSpike.Spawn(pp);
                    Combat.Circle(pp, 1.4f, Team.Enemy, u => DealDamage(u, dmg * .9f, u.Pos - pp, 3f, .25f));
                    Snd("ice", .4f);
                }, this).cancelOnStun = false;
                // The telegraphs are laid 0.14 s apart, and each resolves 0.7 s after its own
                // start, so the eruptions ripple outward.
                yield return new WaitForSeconds(0.14f);
            }
            // busy clears once the last telegraph is placed, before the spikes erupt.
            busy = false;
            if (!dead) { st = S.Recover; t = 0; }
        }

        void Melt()
        {
            // The melt duration comes from LiveConfig under amber.melt, with 6 as the default and
            // 2 and 15 passed as bounds.
            meltT = LiveConfig.F("amber.melt", 6f, 2f, 15f);
            // heat is reset to zero, and Frig's shell is set to zero below.
            heat = 0;
            // Max keeps a longer stagger and ensures at least 1.2 s.
            staggerT = Mathf.Max(staggerT, 1.2f);
            var f = Frig; if (f) f.shell = 0f;
            Fx.Fire(Pos + Vector3.up * height * .5f, 18, radius, 2f, .2f);
            Fx.Burst(Pos + Vector3.up * height * .6f, Art.Hex("ffb040"), 24, 6f, .14f, .6f, .6f);
            ImpactFlash.Spawn(Pos + Vector3.up * height * .6f, Art.Hex("ffb040"), 2f, .16f, true);
            WorldGen.SpillHoney(Pos, 2.4f, 6f);
            Hud.Float(Pos + Vector3.up * (height + .6f), "MELTED!", Art.Hex("ffb040"), 1.1f);
            Snd("fire");
        }

        // WORKER: a fast hornet bite.
        void HornetBite(Player target)
        {
            BeginAttack(target.Pos - Pos);
            Vector3 o = Pos, d = lockDir;
            // Hits as poison with knock 4 and no slow, after 0.55 s.
            tg = Telegraph.Cone(o, d, 3.6f, 80f, .55f, TgColor, () =>
            {
                Combat.Cone(o, d, 3.6f, 80f, Team.Enemy, u =>
                    u.Damage(new Hit { amount = dmg, source = this, dir = d, element = Element.Poison, knock = 4f }));
                Snd("slash", .5f); st = S.Recover; t = 0;
            }, this);
        }

        // HORNET: an athletic dart - strikes and darts clear.
        void StingDive(Player target)
        {
            // The dive cooldown of 5 to 7 s starts at cast.
            hiveCd = Random.Range(5f, 7f);
            BeginAttack(target.Pos - Pos);
            Vector3 o = Pos, d = lockDir;
            // Measured, not blind: with safe navigation on, the dive is clamped to open ground for an S-size body.
            float len = Mathf.Min(10f, (target.Pos - Pos).magnitude + 2f);
            // With Nav.SafeOn, len is cut to the open length for an S-size body but stays at least
            // 1, or at len if len is smaller. Example: len 7 with open length 3 gives 3; open
            // length 0 gives 1.
            if (Nav.SafeOn) len = Mathf.Max(Mathf.Min(1f, len), Mathf.Min(len, Nav.OpenLength(o, d, len, NavSize.S)));
            tg = Telegraph.Rect(o, d, len, 1.4f, .72f, TgColor, () =>
            {
                Vector3 end = o + d * len;
                // The end point is clamped once more when the dive lands, then moved to the
                // nearest walkable point and resolved for the hornet's radius.
                if (Nav.SafeOn) end = Nav.ClampTeleport(o, end, NavSize.S, false);   // safety net
                Vector3 land = World.Resolve(World.NearestWalkable(end, 60), radius);
                transform.position = land;
                // Damage uses the full telegraphed rectangle from o, not the final landing spot.
                Combat.Rect(o, d, len, 1.4f, Team.Enemy, u =>
                    u.Damage(new Hit { amount = dmg * 1.3f, source = this, dir = d, element = Element.Poison, knock = 6f, slow = .3f, slowDur = 1.2f }));
                for (int i = 1; i <= 5; i++)
                    Fx.Glow(o + d * len * i / 5f + Vector3.up * 1.4f, Art.Hex("e8a020"), 1, .2f, .2f, .08f, .35f);
                Snd("dash", .6f);
                st = S.Recover; t = 0;
            }, this);
        }

        // ROYAL HORNET: defends her golden territory - anything inside it is stung.
        void TerritoryTick(float dt)
        {
            // A zero territory means none has been set yet, so it starts at home.
            if (territory == Vector3.zero) territory = home;
            // The territory effect is created on first use, and its centre follows the territory
            // on every tick.
            if (!territoryFx) territoryFx = HexTerritoryFx.Create(this);
            territoryFx.centre = territory;

            // The territory radius comes from LiveConfig under amber.territory, with 9 as the
            // default and 4 and 20 passed as bounds.
            float range = LiveConfig.F("amber.territory", 9f, 4f, 20f);
            hornetT -= dt;
            bool preoccupied = st == S.Chase || st == S.Windup || st == S.Recover;
            // Intruder scans happen every 0.45 s, and only while she is not chasing, winding up,
            // recovering or busy.
            if (!preoccupied && !busy && hornetT <= 0f)
            {
                hornetT = 0.45f;
                // best starts at range squared, so only enemies whose distance to the territory
                // centre is less than the range count. The nearest to the centre is chosen, not
                // the nearest to her.
                Enemy prey = null; float best = range * range;
                foreach (var a in Active)
                {
                    if (a == null || a.dead || a == this || a.kind == EnemyKind.RoyalHornet) continue;
                    // Props, assembling units, illusions, puppets and units in any soul mode are
                    // not treated as prey.
                    if (a.isProp || a.assembling || a.illusion || a.puppet || a.soulMode != SoulMode.None) continue;
                    float d = (a.Pos - territory).sqrMagnitude;
                    if (d < best) { best = d; prey = a; }
                }
                // Only other Enemy units in Active are scanned here; the player is not.
                if (prey != null) StartCoroutine(StrikeIntruder(prey));
            }

            // She stays where she was put for a while, then drifts a fresh route.
            if (!preoccupied)
            {
                roamT -= dt;
                if (roamT <= 0f)
                {
                    // A new route is tried every 45 to 70 s.
                    roamT = Random.Range(45f, 70f);
                    Zone z = World.ZoneAt(home);
                    for (int t = 0; t < 12; t++)
                    {
                        // Candidates lie within ±22 of the centre of her home zone, or of home
                        // itself when there is no zone.
                        Vector3 cand = (z != null ? z.center : home) + new Vector3(Random.Range(-22f, 22f), 0, Random.Range(-22f, 22f));
                        // A candidate is rejected if it is not walkable, is inside a safe zone as
                        // World.InSafeZone reports, or is blocked for a 2-unit radius.
                        if (!World.Walkable(cand) || World.InSafeZone(cand) || World.Blocked(cand, 2f)) continue;
                        // Moving home as well as territory keeps st = S.Return heading for the new
                        // centre. If all 12 tries fail, the territory stays and the next try comes
                        // after another roamT.
                        territory = cand; home = cand;
                        st = S.Return;
                        break;
                    }
                }
            }
        }

        System.Collections.IEnumerator StrikeIntruder(Enemy prey)
        {
            busy = true;
            Vector3 start = Pos;
            float tt = 0;
            // Over 0.5 s she glides from her start to a point set back from the prey by the two
            // radii along Flat(prey.Pos - start). The Unity truth test on prey ends the glide if
            // the prey object is destroyed.
            while (tt < .5f && prey && !prey.dead && !dead)
            {
                tt += Time.deltaTime;
                transform.position = Vector3.Lerp(start, prey.Pos - Flat(prey.Pos - start) * (prey.radius + radius), tt / .5f);
                transform.rotation = Quaternion.LookRotation(Flat(prey.Pos - Pos));
                yield return null;
            }
            // No bite lands if the prey died or vanished during the glide.
            if (prey && !prey.dead && !dead)
            {
                // Damage is 2.2× her dmg plus a fraction of the prey's max HP (amber.hornetbite,
                // default 0.07, bounds 0 and 0.5). Example: dmg 10 against 200 max HP gives 22 +
                // 14 = 36.
                float dmgA = dmg * 2.2f + prey.maxHp * LiveConfig.F("amber.hornetbite", 0.07f, 0f, 0.5f);
                prey.Damage(new Hit { amount = dmgA, source = this, dir = prey.Pos - Pos, element = Element.Poison, knock = 5f, stun = 0.3f, sfx = "slash" });
                ImpactFlash.Spawn(prey.Pos + Vector3.up * prey.height * 0.6f, Art.Hex("e8a020"), 1.2f, .1f, false);
                // The tip is shown only when the player is within 30 units.
                if (Player.I && (Player.I.Pos - Pos).sqrMagnitude < 30f * 30f)
                    Hud.Tip("royalhornet", "Royal Hornet", "The Royal Hornet attacks ANYTHING inside its golden hexagon - monsters too. Lure a pack into it and let it work.", "e8a020");
            }
            // busy is released on every path, including when the prey is lost.
            busy = false;
        }

        // THE QUEEN: keeps her distance and fires royal bolts when in range.
        void ReginaChase(Player target, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // A bolt is fired only when off cooldown, within 12 units and BeyondToken() allows it;
            // otherwise Kite chooses movement with 6 and 10 as its distances.
            if (atkCd <= 0 && dist < 12f && BeyondToken())
            {
                RoyalBolt(target);
                return;
            }
            desired = Kite(to, dist, 6f, 10f, dt, ref spdMul);
        }
        void RoyalBolt(Player target)
        {
            // The aim leads the target by 0.3 s of its velocity.
            BeginAttack(target.Pos + target.vel * 0.3f - Pos);
            Vector3 d0 = lockDir;
            tg = Telegraph.Rect(Pos, d0, 13f, .8f, .5f, TgColor, () =>
            {
                // Three bolts fan out at -12°, 0° and +12°. They are rotated from lockDir as it is
                // when the telegraph resolves; d0 only shapes the telegraph.
                for (int k = -1; k <= 1; k++)
                {
                    Vector3 d = Quaternion.Euler(0, k * 12f, 0) * lockDir;
                    GameObject pg = new GameObject("royalJelly");
                    MeshBuilder pb = new MeshBuilder();
                    pb.Prism(new Vector3(0, -0.16f, 0), 0.16f, 0.16f, 0.32f, 6, 0f, true); // long hexagonal jelloid
                    Art.MeshObject("jelly", pb.Build("royalJelly"), HiveKit.GlowM(Art.Hex("fff6e0"), 2f), pg.transform, Vector3.zero, false);
                    // Each bolt starts 0.8 units out along its direction.
                    var pr = Projectile.Spawn(pg, Pos + d * 0.8f, d, 14f, 14, Team.Enemy, this);
                    pr.radius = .32f; pr.color = Art.Hex("fff0c8");
                    // The truth test on this stops bolts from dealing damage after the queen's
                    // object is gone; the push follows the bolt's velocity.
                    pr.onHit = (u2, p2) => { if (this) DealDamage(u2, dmg * .75f, p2.vel, 3f); };
                }
                Snd("magic", .5f);
                st = S.Recover; t = 0;
            }, this);
        }

        // === AMBER RARES ============================================================

        void AmberRareTick(float dt, Player target)
        {
            // Ambrosius is handed to TitanTick and skips everything below.
            if (rareId == RareId.Ambrosius) { TitanTick(dt, target); return; }
            if (swarmExposedT > 0) swarmExposedT -= dt;

            // The swarm rises at most once, when HP drops below half and the queen is not a
            // puppet; that tick ends at once.
            if (!swarmRaised && HpFrac < 0.5f && !puppet)
            {
                swarmRaised = true;
                StartCoroutine(RaiseRoyalSwarm());
                return;
            }

            // While a formation or the swarm rising is running, no new command starts.
            if (busy || st == S.Windup) return;

            // Commands: the formations cycle in turn.
            if (specialT <= 0 && (target.Pos - Pos).magnitude < 16f)
            {
                specialT = Random.Range(6f, 8f);
                // The formation index steps 0 → 1 → 2 → 0, so the formations come in a fixed
                // rotation: ring, line, spearhead.
                formation = (formation + 1) % 3;
                StartCoroutine(Formation(target, formation));
            }
        }

        // FORMATION: the queen calls one of three formations around the target.
        System.Collections.IEnumerator Formation(Player target, int f)
        {
            busy = true;
            // Frig's cast is set to the formation index for the duration and reset to 0 at the
            // end.
            var fr = Frig; if (fr) fr.cast = f;
            string[] names = { "THE RING", "THE LINE", "THE SPEARHEAD" };
            Hud.Float(Pos + Vector3.up * (height + 1f), names[f], Art.Hex("f6c453"), 1f);
            Snd("magic", .6f);
            // The formation telegraphs are gold but keep the alpha of the usual telegraph colour.
            Color tc = new Color(1f, .85f, .35f, TgColor.a);
            // Every formation is centred on where the target stood when it was called.
            Vector3 c = target.Pos; c.y = 0;
            if (f == 0) // THE RING: eight blasts around the target, then one at its centre.
            {
                for (int i = 0; i < 8; i++)
                {
                    // Eight blasts 45° apart at 4.4 units: adjacent centres are about 3.37 apart,
                    // so circles of radius 1.7 (3.4 across) just touch, closing the ring.
                    float a = i / 8f * Mathf.PI * 2f;
                    Vector3 p = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 4.4f;
                    Vector3 pp = p;
                    Telegraph.Circle(pp, 1.7f, 1.1f, tc, () =>
                    {
                        Fx.Burst(pp + Vector3.up, Art.Hex("f2bc3a"), 8, 4f, .1f, .4f, .6f);
                        Combat.Circle(pp, 1.7f, Team.Enemy, u => DealDamage(u, dmg * .85f, u.Pos - pp, 4f, 0));
                    }, this);
                }
                // The centre blast resolves after 1.6 s, 0.5 s after the ring's 1.1 s. The band
                // from 1.4 to 2.7 units out is hit by neither.
                Telegraph.Circle(c, 1.4f, 1.6f, tc, () =>
                {
                    Fx.Ring(c + Vector3.up * .5f, Art.Hex("f2bc3a"), 3f, 30, -6f, true, .12f);
                    Combat.Circle(c, 1.4f, Team.Enemy, u => DealDamage(u, dmg * 1.1f, u.Pos - c, 3f, 0));
                }, this);
            }
            else if (f == 1) // THE LINE: a wide beam, side to side.
            {
                // across is perpendicular to the line from queen to target, so the beam crosses
                // the player's path rather than running along it.
                Vector3 across = Vector3.Cross(Vector3.up, Flat(target.Pos - Pos));
                // The start is moved 8 back along across, so the 16-unit beam spans both sides of
                // the target.
                Vector3 from = c - across * 8f;
                Telegraph.Rect(from, across, 16f, 3.2f, 1.2f, tc, () =>
                {
                    for (int i = 0; i < 12; i++) Fx.Glow(from + across * i * 1.4f + Vector3.up, Art.Hex("ffe070"), 2, .3f, .2f, .1f, .4f);
                    // Every victim is pushed the same sideways way along across.
                    Combat.Rect(from, across, 16f, 3.2f, Team.Enemy, u => DealDamage(u, dmg * 1.2f, across, 7f, 0));
                    Snd("dash", .6f);
                }, this);
            }
            else // THE SPEARHEAD: a long strike straight at the target.
            {
                Vector3 d = Flat(target.Pos - Pos);
                // The telegraph is drawn from the queen's position at cast, while the strike below
                // reads Pos again when it fires; the direction d is fixed at cast.
                Telegraph.Rect(Pos, d, 17f, 4.2f, 1.25f, tc, () =>
                {
                    for (int i = 0; i < 12; i++) Fx.Glow(Pos + d * i * 1.4f + Vector3.up, Art.Hex("ffe070"), 2, .4f, .2f, .1f, .4f);
                    Combat.Rect(Pos, d, 17f, 4.2f, Team.Enemy, u => DealDamage(u, dmg * 1.35f, d, 9f, 0.2f));
                    Snd("dash", .7f);
                    PixelCamera.Shake(0.12f);
                }, this);
            }
            float w = 0;
            // busy is held for 1.4 s; the ring's centre blast still lands about 0.2 s after it
            // clears.
            while (w < 1.4f && !dead) { w += Time.deltaTime; yield return null; }
            if (fr) fr.cast = 0f;
            busy = false;
        }

        // THE ROYAL SWARM: at half HP, a colossus made of royal bees rises before her. She is
        // shielded until it falls.
        System.Collections.IEnumerator RaiseRoyalSwarm()
        {
            busy = true;
            Hud.Float(Pos + Vector3.up * (height + 1f), "THE ROYAL SWARM RISES", Art.Hex("f6c453"), 1.4f);
            Snd("roar", .7f);
            PixelCamera.Shake(0.2f);
            float w = 0;
            // A 1 s build-up; if she dies during it, no swarm is spawned.
            while (w < 1f && !dead)
            {
                w += Time.deltaTime;
                if (Random.value < .6f) Fx.Glow(Pos + Random.insideUnitSphere * 3f + Vector3.up * 2f, Art.Hex("ffe070"), 2, .3f, .5f, .1f, .5f);
                yield return null;
            }
            busy = false;
            if (dead) yield break;
            // The swarm appears 3 units ahead of her, moved to walkable ground and resolved for a
            // 1.6 radius.
            Vector3 spot = World.Resolve(World.NearestWalkable(Pos + transform.forward * 3f, 60), 1.6f);
            var swarm = Spawn(EnemyKind.SwarmColossus, spot, level, true, false, RareId.None);
            if (!swarm) yield break;
            // royalSwarm and queen are what ShieldedBySwarm searches for, so both must be set for
            // the shield to hold.
            swarm.royalSwarm = true;
            swarm.queen = this;
            swarm.xpValue = 0;
            // Its HP is a share of the queen's max HP (amber.swarmshield, default 0.32): a 1000-HP
            // queen raises a 320-HP swarm, which gives no XP and deals 0.6× her damage.
            swarm.maxHp = swarm.hp = maxHp * LiveConfig.F("amber.swarmshield", 0.32f, 0.05f, 1f);
            swarm.dmg = dmg * 0.6f;
            swarm.displayName = "The Royal Swarm";
            if (swarm.visual) swarm.visual.localScale *= 1.25f;
            swarm.Aggro();
            Hud.Tip("royalswarm", "The Royal Swarm", "While her swarm stands, the queen cannot be hurt. Destroy the swarm - she is left exposed.", "f6c453");
        }
        // Called when a royal swarm drops.
        void SwarmBroken()
        {
            if (dead) return;
            // Max ensures a stun of at least 2.5 s without cutting a longer one.
            stunT = Mathf.Max(stunT, 2.5f);
            // swarmExposedT starts an 8 s window that AmberRareTick counts down.
            swarmExposedT = 8f;
            Hud.Float(Pos + Vector3.up * (height + .8f), "EXPOSED!", Art.Hex("fff0c8"), 1.2f);
            ImpactFlash.Spawn(Pos + Vector3.up * 2f, Art.Hex("fff0c8"), 2f, .16f, true);
            Snd("crit", .6f);
        }
        bool ShieldedBySwarm()
        {
            // Only Regina is shielded, and only after her swarm has risen; swarmRaised is not
            // cleared anywhere in these methods.
            if (rareId != RareId.Regina || !swarmRaised) return false;
            // Any living royal swarm whose queen is this one keeps the shield up.
            foreach (var a in Active) if (a && !a.dead && a.royalSwarm && a.queen == this) return true;
            return false;
        }

        // ==== THE AMBER TITAN ====
        void TitanChase(Player target, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // partsBroken is a bit mask: bit value 1 is the horn and 8 is the elytra. With 9 both
            // are broken, so only the claw sweep is left and she moves 1.3× faster.
            bool hasHorn = (partsBroken & 1) == 0;
            bool hasElytra = (partsBroken & 8) == 0;
            // The horn charge needs the horn, hiveCd at 0 or below, and a distance between 5 and
            // 16.
            bool charge = hasHorn && hiveCd <= 0f && dist > 5f && dist < 16f;
            bool slam = hasElytra && specialT <= 0f && dist < 14f;
            if (atkCd <= 0f && BeyondToken())
            {
                // Priority is slam, then charge, then claw sweep in reach. When nothing fits,
                // atkCd = 0.3 retries soon while she keeps closing in.
                if (slam) { specialT = Random.Range(12f, 15f); StartCoroutine(ElytraSlam(target)); return; }
                else if (charge) { HornCharge(target); return; }
                else if (dist <= attackRange + target.radius + 1.2f) { ClawSweep(target); return; }
                else { atkCd = 0.3f; }
            }
            desired = Approach(to, dist, attackRange + 1f, dt, ref spdMul);
            // Losing the elytra makes her 1.3× faster on the ground.
            spdMul *= hasElytra ? 1f : 1.3f;
        }

        void TitanTick(float dt, Player target)
        {
        }
    }
}
