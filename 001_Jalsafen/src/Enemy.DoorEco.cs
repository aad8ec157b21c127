/*
 * Runs the three door-family enemies and their seepling prey. The sleeping coffer lies dormant
 * until the local player comes close. At night it then swallows, chomps or hop-slams, and it eats
 * seeplings for stacks. The warden seeps out up to three seeplings at night and uses separate day
 * and night attack sets. The crane circles a warden by day, and at night it dives at the player,
 * burning its own health on each landed dive. Per-tick methods and the Chase handlers pick attacks
 * when the drCdA/drCdB cooldowns reach zero, and the results land in Telegraph callbacks. The
 * coffer's swallow flags are kept in step with DoorSwallow, which reports back through
 * DoorSwallowEnded.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        // ----- Door eco: coffers feed on seeplings at night, cranes circle a warden by day -----
        private void DoorEco(float dt)
        {
            // Only the coffer and crane have eco behaviour here; every other kind leaves the
            // switch with nothing done.
            switch (kind)
            {
                case EnemyKind.SleepingCoffer:
                    // A finished seepling meal eaten at night adds one stack, up to three. The
                    // stack count is checked before incrementing, so a fourth meal adds nothing.
                    if (ElyEcoMealDone(out EnemyKind meal) && meal == EnemyKind.Seepling && DrNight && drStacks < 3)
                    {
                        drStacks++;
                        DoorKit();
                        Fx.Glow(Pos + Vector3.up * 0.9f, Art.Hex("e0b04a"), 6, 0.4f, 0.8f, 0.07f, 0.6f);
                        Snd("gold", 0.2f, 0.08f);
                    }
                    // Hunting stops by day, while swallowing, at three stacks or while busy. The
                    // meal check above still runs first, so a meal in progress can still pay out.
                    if (!DrNight || drSwallowing || drStacks >= 3 || busy) return;
                    // The search radius grows with body size; for example, radius 0.8 gives 3.8.
                    // Only free, non-rare seeplings qualify.
                    Enemy prey = ElyEcoNearest(EnemyKind.Seepling, 3f + radius, ElyEcoNeed.Free | ElyEcoNeed.NoRare);
                    if (prey) ElyEcoTryMeal(prey, 20f, 0.4f);
                    return;
                case EnemyKind.Papercrane:
                    if (DrNight || busy) return;
                    Enemy warden = ElyEcoNearestCached(EnemyKind.Doorwarden, 15f, ElyEcoNeed.Day);
                    if (!warden) return;
                    // The orbit angle advances 0.35 rad per second. The low three bits of netId
                    // add steps of 0.785 rad, so up to eight cranes spread around one warden. For
                    // example, netId 13 gives 13&7=5, an offset of 3.925 rad. The orbit point sits
                    // 6 units from the warden.
                    float ang = Time.time * 0.35f + (netId & 7) * 0.785f;
                    ElyEcoGo(warden.Pos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 6f, 1f);
                    return;
            }
        }

        // ----- Coffer -----
        private void CofferTick(bool night)
        {
            // By day, awake and swallowing are cleared but elyDormant is left as it was.
            if (!night)
            {
                drAwake = false;
                drSwallowing = false;
                return;
            }
            float now = Time.time;
            // While DoorSwallow says this coffer holds the local player, or a remote player by
            // netId, the swallow state is refreshed every tick. Stamping the current ElyClock
            // cycle is what makes CofferCanSwallow refuse a second swallow in the same cycle.
            if ((drSwallowLocal && DoorSwallow.HoldsLocal(this)) || DoorSwallow.RemoteHeldBy(netId))
            {
                drSwallowing = true;
                drSwallowCycle = ElyClock.Cycle;
                drLastAct = now;
            }
            else if (drSwallowing && now >= drSwallowHoldUntil)
            {
                drSwallowing = false;
                drSwallowLocal = false;
                drAwake = true;
                elyDormant = false;
                drLastAct = now;
            }
            // While DrHeld, neither the wake check nor the fall-asleep check runs.
            if (DrHeld) return;
            Player pl = Player.I;
            if (elyDormant)
            {
                if (!pl || pl.dead || pl.ghost || busy) return;
                // The reach is radius plus the tunable trigger distance. For example, with radius
                // 1 and the value 1.6, reach is 2.6, compared squared against 6.76. Only the flat
                // distance counts, because y is zeroed below.
                float reach = radius + LiveConfig.F("ely.coffer.trigger", 1.6f, 1f, 2.5f);
                Vector3 to = pl.Pos - Pos;
                to.y = 0f;
                // Waking needs the player in reach, an open nav line and ElyRule's permission to
                // start an attack.
                if (to.sqrMagnitude > reach * reach || !Nav.LineOpen(Pos, pl.Pos, navSize, false, true) || !ElyRule.CanStartAttack(this)) return;
                CofferWake(true);
            }
            else if (drAwake && !drSwallowing && !busy && st != S.Windup && now >= drSwallowHoldUntil && now - drLastAct > 12f)
            {
                if (!pl || (pl.Pos - Pos).sqrMagnitude > 36f)
                {
                    drAwake = false;
                    elyDormant = true;
                    st = S.Idle;
                }
            }
        }

        /// <summary>
        /// The coffer wakes and aggroes if it was idle or returning. With near set, it attacks at
        /// once: atkCd is cleared, a swallow is tried first, and otherwise it chomps if the player
        /// is within 2.6 + player radius + 0.4.
        /// </summary>
        private void CofferWake(bool near)
        {
            elyDormant = false;
            drAwake = true;
            drLastAct = Time.time;
            if (st == S.Idle || st == S.Return) Aggro();
            Player pl = Player.I;
            if (!near || !pl || pl.dead) return;
            atkCd = 0f;
            if (CofferCanSwallow(pl))
            {
                CofferSwallow(pl);
                return;
            }
            if (DrReady && (pl.Pos - Pos).magnitude <= 2.6f + pl.radius + 0.4f) CofferChomp(pl);
        }

        /// <summary>
        /// A swallow needs a live, non-ghost player, night, no current swallow and DrReady.
        /// </summary>
        private bool CofferCanSwallow(Player p)
        {
            if (!p || p.dead || p.ghost || !DrNight || drSwallowing || !DrReady) return false;
            if (ElyRule.Hushed(this) || !ElyRule.SignatureAllowed(this)) return false;
            // The target must be free to disable, DoorSwallow must have capacity, and this coffer
            // must not have swallowed already this ElyClock cycle.
            if (!ElyRule.DisableFree(p) || !DoorSwallow.CapFree() || drSwallowCycle == ElyClock.Cycle) return false;
            // A player in hero state 1 or 2 cannot be swallowed until elyHeroUntil passes.
            if ((p.elyHeroState == 1 || p.elyHeroState == 2) && Time.time < p.elyHeroUntil) return false;
            return !ElyWorks.HoldsHero(p);
        }

        private void CofferChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // The coffer stays put, with zero direction and speed, by day, while dormant, while
            // swallowing and during the post-swallow hold window.
            if (!DrNight || elyDormant || drSwallowing || Time.time < drSwallowHoldUntil)
            {
                desired = Vector3.zero;
                spdMul = 0f;
                return;
            }
            desired = Approach(to, dist, attackRange, dt, ref spdMul);
            if (!DrReady) return;
            // When drCdB is ready, the hop-slam is preferred at 3–7 units. Otherwise a chomp fires
            // at melee range once drCdA is ready.
            if (drCdB <= 0f && dist >= 3f && dist <= 7f && BeyondToken())
            {
                StartCoroutine(CofferHopSlam(p));
                return;
            }
            if (drCdA <= 0f && dist <= 2.6f + p.radius && BeyondToken()) CofferChomp(p);
        }

        /// <summary>
        /// The swallow telegraphs a 2.4-unit, 90° cone. When it fires, a 0.9 s hold window starts
        /// so CofferTick and CofferChase treat the coffer as occupied before DoorSwallow reports a
        /// hold.
        /// </summary>
        private void CofferSwallow(Player p)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            BeginAttack(d);
            float wind = 0.6f * ElyRule.WindupMul(this);
            Net.ElyMirrorStatus(this, 8, 0f, SwallowMax);
            tg = Telegraph.Cone(o, d, 2.4f, 90f, wind, DrCol, () =>
            {
                drSwallowHoldUntil = Time.time + 0.9f;
                Combat.Cone(o, d, 2.4f, 90f, Team.Enemy, u =>
                {
                    // Remote players in the cone only take the DrHit. Only the local player can be
                    // pulled into a swallow from this client.
                    if (!DrHit(u, 1f, d, 0f) || u != Player.I) return;
                    if (DoorSwallow.Begin(Player.I, this))
                    {
                        drSwallowLocal = true;
                        drSwallowing = true;
                    }
                });
                Snd("squelch", 0.5f, 0.08f);
                st = S.Recover;
                t = 0f;
                drLastAct = Time.time;
            }, this, null);
            // The next attack waits for the windup plus 0.6 s.
            atkCd = wind + 0.6f;
            drLastAct = Time.time;
        }

        /// <summary>
        /// This opener skips the telegraph. It wakes the coffer and, if the player is within 5
        /// units (25 = 5²), turns to face them and tries an instant swallow. The swallow is refused
        /// inside placed light or when DoorSwallow is at capacity, and then it falls back to a
        /// chomp.
        /// </summary>
        private void CofferOpenerSwallow()
        {
            Player pl = Player.I;
            elyDormant = false;
            drAwake = true;
            drLastAct = Time.time;
            if (st == S.Idle || st == S.Return) Aggro();
            if (!pl || pl.dead || (pl.Pos - Pos).sqrMagnitude > 25f) return;
            transform.rotation = Quaternion.LookRotation(Flat(pl.Pos - Pos));
            if (DrNight && !ElyLight.InPlacedLight(Pos) && DoorSwallow.CapFree() && DoorSwallow.Begin(pl, this))
            {
                drSwallowCycle = ElyClock.Cycle;
                drSwallowLocal = true;
                drSwallowing = true;
                Snd("squelch", 0.55f, 0.08f);
                return;
            }
            atkCd = 0f;
            if (DrReady) CofferChomp(pl);
        }

        /// <summary>
        /// When the player is pulled out, the coffer is stunned for at least 2 s. A 2 s
        /// vulnerability window and a 1 s pull window begin, and a local hold is ended with
        /// EndLocal(true).
        /// </summary>
        private void CofferPulled()
        {
            float now = Time.time;
            drSwallowing = false;
            drSwallowHoldUntil = 0f;
            drAwake = true;
            elyDormant = false;
            drLastAct = now;
            drPullUntil = now + 1f;
            stunT = Mathf.Max(stunT, 2f);
            drStunVulnUntil = now + 2f;
            DoorKit();
            // The local hold is only ended if DoorSwallow still says this coffer holds it;
            // drSwallowLocal is cleared either way.
            if (drSwallowLocal && DoorSwallow.HoldsLocal(this)) DoorSwallow.EndLocal(true);
            drSwallowLocal = false;
            if (!ElyRule.Quiet) Hud.Callout(Pos + Vector3.up * 2.2f, "PULLED OUT!", Telegraph.PlayerColor, 1.2f);
            Fx.Burst(Pos + Vector3.up * 1f, Art.Hex("fff4d6"), 8, 3f, 0.08f, 0.5f, 0.4f);
            Snd("parry", 0.35f, 0.08f);
        }

        /// <summary>
        /// For puppets, and for a pulled exit, only drSwallowLocal is cleared here and the rest of
        /// the coffer state is left unchanged. An ordinary end leaves the coffer awake with no hold
        /// window.
        /// </summary>
        internal void DoorSwallowEnded(bool pulled)
        {
            drSwallowLocal = false;
            if (puppet || pulled) return;
            drSwallowing = false;
            drSwallowHoldUntil = 0f;
            drAwake = true;
            elyDormant = false;
            drLastAct = Time.time;
            // Keeps at least 0.6 s before the next attack after spitting the player out.
            atkCd = Mathf.Max(atkCd, 0.6f);
        }

        /// <summary>
        /// The chomp is a 2.6-unit, 90° cone with a 0.5 s base windup scaled by ElyRule. The
        /// resolve callback puts the coffer into Recover, and drCdA gates the next chomp by 2.5 s.
        /// </summary>
        private void CofferChomp(Player p)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            BeginAttack(d);
            float wind = 0.5f * ElyRule.WindupMul(this);
            tg = Telegraph.Cone(o, d, 2.6f, 90f, wind, DrCol, () =>
            {
                Combat.Cone(o, d, 2.6f, 90f, Team.Enemy, u => DrHit(u, 1.2f, d, 3f));
                Fx.Burst(o + d * 1.2f + Vector3.up * 0.7f, Art.Hex("f2ead8"), 5, 2f, 0.06f, 0.3f, 0.2f);
                Snd("block", 0.45f, 0.08f);
                st = S.Recover;
                t = 0f;
                drLastAct = Time.time;
            }, this, null);
            drCdA = 2.5f;
            atkCd = wind + 0.35f;
            drLastAct = Time.time;
        }

        /// <summary>
        /// The hop-slam holds busy for its whole run and starts drCdB at 6 s. The landing is capped
        /// at 7 units: a player 10 units away gives a landing 7 units along the same flat
        /// direction.
        /// </summary>
        private IEnumerator CofferHopSlam(Player p)
        {
            busy = true;
            drCdB = 6f;
            BeginAttack(p.Pos - Pos);
            Vector3 from = Pos;
            from.y = 0f;
            Vector3 land = p.Pos;
            land.y = 0f;
            Vector3 span = land - from;
            if (span.magnitude > 7f) land = from + span.normalized * 7f;
            if (Nav.SafeOn) land = Nav.ClampTeleport(from, land, navSize, false);
            float wind = 0.8f * ElyRule.WindupMul(this);
            bool done = false;
            // The done flag lets the loop below tell a fired telegraph apart from one that
            // vanished without firing.
            Telegraph circle = Telegraph.Circle(land, 2.2f, wind, DrCol, () =>
            {
                done = true;
                if (dead) return;
                // When the slam fires, the coffer snaps to the nearest walkable point at the
                // landing, so the jump ends on valid ground even if World.Move fell short.
                transform.position = World.Resolve(World.NearestWalkable(land, 60), radius);
                Fx.Dust(land, 10, 3f, Game.CurrentMapDust);
                Combat.Circle(land, 2.2f, Team.Enemy, u => DrHit(u, 1.2f, u.Pos - land, 4f));
                Snd("heavy", 0.5f, 0.08f);
                drLastAct = Time.time;
            }, this, null);
            float elapsed = 0f;
            // The loop ends when the telegraph fires, the coffer dies, or the circle object is
            // destroyed (Unity's null check).
            while (!done && !dead && circle)
            {
                elapsed += Time.deltaTime;
                // k stays 0 for the first 35% of the windup and then ramps to 1. For example,
                // elapsed/wind = 0.675 gives (0.675 − 0.35)/0.65 = 0.5. Smoothstep of 0.5 is 0.5,
                // so the coffer is halfway there.
                float k = Mathf.Clamp01((Mathf.Clamp01(elapsed / wind) - 0.35f) / 0.65f);
                transform.position = World.Move(Pos, Vector3.Lerp(from, land, k * k * (3f - 2f * k)) - Pos, radius, out _);
                if (drRig)
                {
                    drRig.arcHeight = 1.6f;
                    drRig.hop = Mathf.Sin(k * Mathf.PI);
                }
                yield return null;
            }
            // Resets the hop pose even when the loop ended by death or by the telegraph vanishing.
            if (drRig)
            {
                drRig.hop = 0f;
                drRig.arcHeight = 1.2f;
            }
            DrEnd();
        }

        /// <summary>
        /// The leash is the pack radius, or 3.5 without a pack, plus 6; with no pack that is 9.5.
        /// If already past the leash, the hop heads home. If a 6-unit hop would leave the leash,
        /// the direction is bent toward home.
        /// </summary>
        private IEnumerator CofferHop(Vector3 away)
        {
            drHopping = true;
            drHopNext = Time.time + 2f;
            Vector3 from = Pos;
            from.y = 0f;
            Vector3 dir = Flat(away);
            float leash = (pack != null ? pack.radius : 3.5f) + 6f;
            Vector3 toHome = home - from;
            toHome.y = 0f;
            if (toHome.magnitude > leash) dir = Flat(toHome);
            else if ((from + dir * 6f - home).magnitude > leash) dir = Flat(dir + Flat(toHome) * 1.2f);
            Vector3 to = from + dir * 6f;
            if (Nav.SafeOn) to = Nav.ClampTeleport(from, to, navSize, false);
            Snd("yelp", 0.25f, 0.08f);
            Hud.Float(Pos + Vector3.up * 1.6f, "!", Art.Hex("f2ead8"), 0.9f);
            float elapsed = 0f;
            // The hop lasts 0.6 s at linear speed, and the rig's hop height follows a sine arch
            // over it.
            while (elapsed < 0.6f && !dead)
            {
                elapsed += Time.deltaTime;
                float k = Mathf.Clamp01(elapsed / 0.6f);
                transform.position = World.Move(Pos, Vector3.Lerp(from, to, k) - Pos, radius, out _);
                if (drRig)
                {
                    drRig.arcHeight = 1.2f;
                    drRig.hop = Mathf.Sin(k * Mathf.PI);
                }
                yield return null;
            }
            if (drRig) drRig.hop = 0f;
            if (!dead)
            {
                Fx.Dust(Pos, 6, 2f, Game.CurrentMapDust);
                Snd("thud", 0.25f, 0.08f);
                // On landing, the coffer faces back along its hop direction.
                transform.rotation = Quaternion.LookRotation(Flat(-dir));
            }
            drHopping = false;
            // After the hop, a chase or return drops to idle.
            if (st == S.Chase || st == S.Return) st = S.Idle;
        }

        // ----- Warden -----
        private void WardenTick(bool night)
        {
            // Counts the live seeplings this warden made and clears slots that are dead, missing
            // or owned by another maker. This runs by day too, so drSeepN stays current.
            float now = Time.time;
            int alive = 0;
            if (drSeeps != null)
            {
                for (int i = 0; i < drSeeps.Length; i++)
                {
                    Enemy s = drSeeps[i];
                    if (s && !s.dead && s.drMaker == this) alive++;
                    else drSeeps[i] = null;
                }
            }
            drSeepN = alive;
            if (!night) return;
            drPlacedLit = ElyRule.On && ElyLight.InPlacedLight(Pos);
            // Seeping stops at three live seeplings or before drSeepNext.
            if (DrHeld || drSeeps == null || alive >= 3 || now < drSeepNext) return;
            // Seeping is also blocked in placed light, during a shut window, when dawnstruck, when
            // fallen, or when ElyRule withholds the signature.
            if (drPlacedLit || now < drShutUntil || elyDawnstruck || drFallen || !ElyRule.SignatureAllowed(this)) return;
            Player pl = Player.I;
            // Seeping only happens with a live player within 30 units (900 = 30²).
            if (!pl || pl.dead || (pl.Pos - Pos).sqrMagnitude > 900f) return;
            WardenSeep();
        }

        /// <summary>
        /// If no spot is found, it returns without touching drSeepNext, so the next tick tries
        /// again. A crowded area instead delays the next try by 2 s.
        /// </summary>
        private bool WardenSeep()
        {
            if (!WardenSeepSpot(out Vector3 at)) return false;
            if (!DoorSpawnRoom(at))
            {
                drSeepNext = Time.time + 2f;
                return false;
            }
            Enemy seep = Spawn(EnemyKind.Seepling, at, level, false, false, RareId.None);
            if (!seep) return false;
            ElyRule.MarkBorn(seep);
            seep.drMaker = this;
            // A new seepling joins the fight when the warden is already chasing, winding up or
            // recovering.
            if (st == S.Chase || st == S.Recover || st == S.Windup) seep.Aggro();
            for (int i = 0; i < drSeeps.Length; i++)
            {
                if (!drSeeps[i] || drSeeps[i].dead)
                {
                    drSeeps[i] = seep;
                    break;
                }
            }
            // The next seep waits for the tunable interval.
            drSeepNext = Time.time + LiveConfig.F("ely.door.seep", 10f, 8f, 20f);
            if (drRig) drRig.lash = 0.5f;
            Fx.Glow(at + Vector3.up * 0.3f, Art.Hex("9a4a7a"), 8, 0.5f, 0.8f, 0.07f, 0.6f);
            Snd("squelch", 0.3f, 0.08f);
            return true;
        }

        /// <summary>
        /// There are five candidates. The first is 6.2 units ahead. Then come 6.5 units straight
        /// away from the player, rotated +50°, rotated −50°, and finally 9 units straight away.
        /// Without a player, "away" is behind the warden.
        /// </summary>
        private bool WardenSeepSpot(out Vector3 at)
        {
            Player pl = Player.I;
            Vector3 fwd = Flat(transform.forward);
            Vector3 away = pl ? Flat(Pos - pl.Pos) : -fwd;
            for (int i = 0; i < 5; i++)
            {
                Vector3 spot;
                if (i == 0)
                {
                    spot = Pos + fwd * 6.2f;
                }
                else
                {
                    float yaw = i == 2 ? 50f : i == 3 ? -50f : 0f;
                    spot = Pos + Quaternion.Euler(0f, yaw, 0f) * away * (i == 4 ? 9f : 6.5f);
                }
                spot.y = 0f;
                if (Nav.SafeOn) spot = Nav.ClampTeleport(Pos, spot, NavSize.S, false);
                // The first candidate that is walkable, outside safe zones and not within 12 units
                // of any living player wins. If none pass, at falls back to Pos and the method
                // returns false.
                if (World.Walkable(spot) && !World.InSafeZone(spot) && !DrHeroWithin(spot, 12f))
                {
                    at = spot;
                    return true;
                }
            }
            at = Pos;
            return false;
        }

        /// <summary>
        /// Compares squared flat distances from p against the local player and every live remote
        /// player.
        /// </summary>
        private static bool DrHeroWithin(Vector3 p, float r)
        {
            float r2 = r * r;
            Player pl = Player.I;
            if (pl && !pl.dead)
            {
                Vector3 to = pl.Pos - p;
                to.y = 0f;
                if (to.sqrMagnitude < r2) return true;
            }
            foreach (KeyValuePair<string, RemotePlayer> kv in Net.Remotes)
            {
                RemotePlayer rp = kv.Value;
                if (rp && !rp.dead)
                {
                    Vector3 to = rp.Pos - p;
                    to.y = 0f;
                    if (to.sqrMagnitude < r2) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts door-family enemies, plus elite non-rare vigil statues without a pack, within 40
        /// units (1600 = 40²). It returns false once the count reaches ElyBornAreaCap; for example,
        /// with a cap of 4 the fourth such enemy nearby blocks the spawn.
        /// </summary>
        private static bool DoorSpawnRoom(Vector3 p)
        {
            if (!ElyBornRoom(p)) return false;
            int cap = ElyBornAreaCap;
            int count = 0;
            for (int i = 0; i < Active.Count; i++)
            {
                Enemy e = Active[i];
                if (!e || e.dead) continue;
                bool doorKind = e.kind == EnemyKind.Doorwarden || e.kind == EnemyKind.Papercrane
                    || e.kind == EnemyKind.SleepingCoffer || e.kind == EnemyKind.Seepling;
                if (doorKind || (e.kind == EnemyKind.VigilStatue && e.pack == null && e.elite && !e.rare))
                {
                    Vector3 to = e.Pos - p;
                    to.y = 0f;
                    if (to.sqrMagnitude < 1600f && ++count >= cap) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A fallen warden stands still. By day it swings at 3.5 + player radius or knocks at 2.8 +
        /// radius. At night it slams at 5.5 + radius, or otherwise lashes at 3–9.5 units when a
        /// heavy attack token is free.
        /// </summary>
        private void WardenChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            if (drFallen)
            {
                desired = Vector3.zero;
                spdMul = 0f;
                return;
            }
            desired = Approach(to, dist, attackRange, dt, ref spdMul);
            if (!DrReady) return;
            if (!DrNight)
            {
                if (drCdA <= 0f && dist <= 3.5f + p.radius && BeyondToken())
                {
                    WardenSwing(p);
                    return;
                }
                if (drCdB <= 0f && dist <= 2.8f + p.radius && BeyondToken()) WardenKnock(p);
                return;
            }
            // A slam refused for lack of room falls through to the lash check in the same tick.
            if (drCdA <= 0f && dist <= 5.5f + p.radius && BeyondToken() && WardenSlam(p)) return;
            if (drCdB <= 0f && dist >= 3f && dist <= 9.5f && AttackTokens.HeavyFree(this) && BeyondToken()) WardenLash(p);
        }

        private void WardenSwing(Player p)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            BeginAttack(d);
            float wind = 0.8f * ElyRule.WindupMul(this);
            tg = Telegraph.Cone(o, d, 3.5f, 120f, wind, DrCol, () =>
            {
                SlashFx.Spawn(o + Vector3.up * 1.2f, d, 3.2f, 120f, Art.Hex("f2ead8"), 1f, 0.16f, 1.2f, 0f);
                Combat.Cone(o, d, 3.5f, 120f, Team.Enemy, u => DrHit(u, 1.1f, d, 4f));
                Snd("dash", 0.45f, 0.08f);
                st = S.Recover;
                t = 0f;
            }, this, null);
            drCdA = 4f;
            atkCd = wind + 0.4f;
        }

        private void WardenKnock(Player p)
        {
            Vector3 d = Flat(p.Pos - Pos);
            BeginAttack(d);
            Vector3 c = Pos + d * 1.4f;
            c.y = 0f;
            // The knock circle sits 1.4 units ahead and is clamped by Nav so it stays on reachable
            // ground.
            if (Nav.SafeOn) c = Nav.ClampTeleport(Pos, c, NavSize.S, false);
            float wind = 0.6f * ElyRule.WindupMul(this);
            tg = Telegraph.Circle(c, 1.8f, wind, DrCol, () =>
            {
                if (drRig) drRig.knock = 1f;
                Fx.Dust(c, 6, 2f, Game.CurrentMapDust);
                Combat.Circle(c, 1.8f, Team.Enemy, u => DrHit(u, 0.8f, u.Pos - c, 3f));
                Snd("clank", 0.4f, 0.08f);
                st = S.Recover;
                t = 0f;
            }, this, null);
            drCdB = 3f;
            atkCd = wind + 0.3f;
        }

        /// <summary>
        /// The slam length is cut to the open nav length. Below 3 units, it gives up and retries
        /// after 1.5 s.
        /// </summary>
        private bool WardenSlam(Player p)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            float len = 6f;
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(o, d, len, navSize));
            if (len < 3f)
            {
                drCdA = 1.5f;
                return false;
            }
            StartCoroutine(WardenSlamRoutine(o, d, len));
            return true;
        }

        /// <summary>
        /// mine keeps this slam's own telegraph, because tg may be replaced by another attack. A
        /// slam that lands leaves the warden fallen and busy for 1.2 s. One whose telegraph
        /// vanishes without firing only recovers.
        /// </summary>
        private IEnumerator WardenSlamRoutine(Vector3 o, Vector3 d, float len)
        {
            BeginAttack(d);
            drCdA = 6f;
            float wind = 0.9f * ElyRule.WindupMul(this);
            bool done = false;
            bool hit = false;
            tg = Telegraph.Rect(o, d, len, 2.4f, wind, DrCol, () =>
            {
                done = true;
                if (dead) return;
                hit = true;
                ImpactFlash.Spawn(o + d * (len * 0.6f) + Vector3.up * 0.3f, Art.Hex("ffb04a"), 1.6f, 0.12f, false);
                Fx.Dust(o + d * (len * 0.6f), 16, 3.5f, Game.CurrentMapDust);
                Combat.Rect(o, d, len, 2.4f, Team.Enemy, u => DrHit(u, 1.4f, d, 5f));
                Snd("heavy", 0.6f, 0.08f);
            }, this, null);
            Telegraph mine = tg;
            while (!done && !dead && mine) yield return null;
            if (!hit || dead)
            {
                if (!dead)
                {
                    st = S.Recover;
                    t = 0f;
                }
                yield break;
            }
            // busy is set only after a landed slam, so the windup itself does not block other
            // logic that checks busy.
            busy = true;
            drFallen = true;
            DoorKit();
            float elapsed = 0f;
            while (elapsed < 1.2f && !dead)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }
            drFallen = false;
            DoorKit();
            DrEnd();
        }

        /// <summary>
        /// The lash is at most 9 units and is clamped by nav. Under 4 units it retries after 2 s.
        /// Otherwise it holds the heavy attack token for the windup.
        /// </summary>
        private void WardenLash(Player p)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            float len = 9f;
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(o, d, len, NavSize.S));
            if (len < 4f)
            {
                drCdB = 2f;
                return;
            }
            BeginAttack(d);
            float wind = 0.8f * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, wind);
            tg = Telegraph.Rect(o, d, len, 1.6f, wind, DrCol, () =>
            {
                if (drRig) drRig.lash = 1f;
                Fx.Glow(o + d * (len * 0.5f) + Vector3.up * 0.2f, Art.Hex("9a4a7a"), 10, 1.2f, 0.6f, 0.07f, 0.5f);
                Combat.Rect(o, d, len, 1.6f, Team.Enemy, u => DrHit(u, 1f, d, 3f));
                Snd("water", 0.45f, 0.08f);
                st = S.Recover;
                t = 0f;
            }, this, null);
            drCdB = 7f;
            atkCd = wind + 0.4f;
        }

        /// <summary>
        /// Clears drFrontN and stuns for at least 1 s. Seeping is blocked for 4 s both through
        /// drShutUntil and by pushing drSeepNext forward.
        /// </summary>
        private void WardenShut()
        {
            float now = Time.time;
            drFrontN = 0;
            drShutUntil = now + 4f;
            stunT = Mathf.Max(stunT, 1f);
            drSeepNext = Mathf.Max(drSeepNext, now + 4f);
            Fx.Dust(Pos + Vector3.up * 1.6f + transform.forward * 0.3f, 10, 2f, new Color(0.78f, 0.7f, 0.58f, 0.8f));
            if (!ElyRule.Quiet) Hud.Float(Pos + Vector3.up * 4f, "SHUT!", Art.Hex("f2ead8"), 1f);
            Snd("block", 0.55f, 0.08f);
        }

        // ----- Crane -----
        private void CraneChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // The crane closes only to attackRange + 0.8, keeping it a little farther out.
            desired = Approach(to, dist, attackRange + 0.8f, dt, ref spdMul);
            if (!DrReady) return;
            // A night dive needs 3–14 units, fewer than three dives so far, and the signature
            // allowance.
            if (DrNight && drCdB <= 0f && drDives < 3 && dist >= 3f && dist <= 14f && ElyRule.SignatureAllowed(this) && BeyondToken())
            {
                StartCoroutine(CraneDive(p));
                return;
            }
            if (drCdA <= 0f && dist >= 1.4f && dist <= 6.5f && BeyondToken()) CraneCut(p);
        }

        private void CraneCut(Player p)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            float len = 7f;
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(o, d, len, navSize));
            if (len < 2f)
            {
                drCdA = 1f;
                return;
            }
            BeginAttack(d);
            float wind = 0.5f * ElyRule.WindupMul(this);
            // A night cut hits with multiplier 0.8, a day cut with 0.6.
            float mul = DrNight ? 0.8f : 0.6f;
            tg = Telegraph.Rect(o, d, len, 0.8f, wind, DrCol, () =>
            {
                SlashFx.Spawn(o + Vector3.up * 0.6f, d, 1.4f, 40f, DrNight ? Art.Hex("ffb04a") : Art.Hex("fbf6ea"), 1f, 0.12f, 0.6f, 0f);
                Combat.Rect(o, d, len, 0.8f, Team.Enemy, u => DrHit(u, mul, d, 2f));
                // After the cut, the crane dashes along it to len minus its radius over 0.18 s.
                StartCoroutine(DrDash(d, Mathf.Max(0f, len - radius), 0.18f));
                Snd("slash", 0.35f, 0.08f);
                st = S.Recover;
                t = 0f;
            }, this, null);
            drCdA = 3f;
            atkCd = wind + 0.4f;
        }

        /// <summary>
        /// The dive holds busy throughout and starts drCdB at 4.5 s. The telegraph lasts rise +
        /// dive. The crane stays put while rising, then reads its current position as the start of
        /// the dive.
        /// </summary>
        private IEnumerator CraneDive(Player p)
        {
            busy = true;
            drCdB = 4.5f;
            BeginAttack(p.Pos - Pos);
            float windMul = ElyRule.WindupMul(this);
            float rise = 1.2f * windMul;
            float dive = 0.9f;
            Vector3 target = p.Pos;
            target.y = 0f;
            if (Nav.SafeOn) target = Nav.ClampTeleport(Pos, target, navSize, false);
            drRising = true;
            DoorKit();
            Snd("fire", 0.3f, 0.08f);
            bool done = false;
            Telegraph circle = Telegraph.Circle(target, 2f, rise + dive, DrCol, () =>
            {
                done = true;
                if (dead) return;
                transform.position = World.Resolve(World.NearestWalkable(target, 60), radius);
                ImpactFlash.Spawn(target + Vector3.up * 0.4f, Art.Hex("ffb04a"), 1.3f, 0.12f, false);
                Fx.Glow(target + Vector3.up * 0.3f, Art.Hex("ff9a34"), 10, 1.2f, 1.2f, 0.07f, 0.6f);
                Combat.Circle(target, 2f, Team.Enemy, u => DrHit(u, 1.3f, u.Pos - target, 3f));
                Snd("boom", 0.35f, 0.08f);
            }, this, null);
            float elapsed = 0f;
            Vector3 from = Pos;
            while (!done && !dead && circle)
            {
                elapsed += Time.deltaTime;
                if (elapsed >= rise && drRising)
                {
                    drRising = false;
                    drDiving = true;
                    DoorKit();
                    from = Pos;
                }
                if (drDiving)
                {
                    // The dive eases in (k²). For example, halfway through the dive time it has
                    // covered a quarter of the path.
                    float k = Mathf.Clamp01((elapsed - rise) / dive);
                    transform.position = World.Move(Pos, Vector3.Lerp(from, target, k * k) - Pos, radius, out _);
                }
                yield return null;
            }
            // The dive counts as landed only if the telegraph fired while the crane was alive.
            bool landed = done && !dead;
            drRising = false;
            drDiving = false;
            DoorKit();
            if (landed)
            {
                drDives = Mathf.Min(3, drDives + 1);
                // Each landed dive burns a tunable share of maxHp. For example, maxHp 200 with 0.1
                // gives 20, and damageTakenMul 0.5 makes the amount 40. The third dive sets hp ×
                // 100 + 10 instead.
                float burn = maxHp * LiveConfig.F("ely.crane.burn", 0.1f, 0.05f, 0.2f);
                if (drDives >= 3) burn = hp * 100f + 10f;
                Damage(new Hit { amount = burn / Mathf.Max(0.01f, damageTakenMul), source = null, isDot = true, unblockable = true, element = Element.Fire, sfx = "" });
            }
            DrEnd();
        }
    }
}
