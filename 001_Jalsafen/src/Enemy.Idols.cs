/*
 * Runs one enemy kind, the Mossward, and also defines the Elysium rare catalogue, body stats,
 * visuals, day/night resets, kit multipliers and stance bits. By day, MossDay tends a bed near
 * MdBed and counts how long the player disturbs it; MdProvoke then flips the shared flags
 * (mdProvoked, elyDormant) that MossTick and MossChase read. By night, or while provoked,
 * MossChase picks wrath, slam or sweep from the cooldowns mdCdA, mdCdB and mdCdC, and each attack
 * sets atkCd. The coroutines MossBow, MossLeap and MdDash set busy while they run, which pauses
 * tending and bowing. The rare methods share the er* fields, which ElyRareOnFace resets and ErKit
 * and ElyRareStance read.
 */
using System.Collections;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy
    {
        /// <summary>
        /// Drops a 3 m circle at the enemy's own feet. mdRig.raise is held at 1 during the windup
        /// and cleared in the impact callback.
        /// </summary>
        private void ChimeDrop()
        {
            BeginAttack(transform.forward);
            // p is flattened to the ground and captured by the lambda, so the impact lands where
            // the drop started even if the enemy moves during the windup.
            var p = Pos; p.y = 0f;
            float wind = 1.0f * ElyRule.WindupMul(this);
            if (mdRig) mdRig.raise = 1f;
            tg = Telegraph.Circle(p, 3f, wind, MdCol,
                () =>
                {
                    if (mdRig) { mdRig.raise = 0f; mdRig.ring = 1f; }
                    ImpactFlash.Spawn(p + Vector3.up * 0.5f, Art.Hex("fff4d6"), 1.4f, 0.12f);
                    Fx.Dust(p, 14, 3.5f, Game.CurrentMapDust);
                    Combat.Circle(p, 3f, Team.Enemy, u =>
                        MdHit(u, 1.4f, u.Pos - p, 5f));
                    Snd("heavy", 0.55f, 0.08f);
                    st = S.Recover; t = 0f;
                });
            // mdCdA is the same cooldown slot MossSlam uses, so a chime drop also holds off the
            // slam, for 8 s instead of the slam's own 5 s.
            mdCdA = 8f;
            atkCd = wind + 0.5f;
        }

        /// <summary>
        /// By day the Mossward only acts when provoked. Otherwise it settles dormant and drops out
        /// of Chase. By night the only work here is the one-time finch summon.
        /// </summary>
        private void MossTick(bool night)
        {
            if (!night)
            {
                if (!mdProvoked)
                { if (!elyDormant && !busy) elyDormant = true;
                    if (st == S.Chase) st = S.Idle; return; }
                // The cool-off counts from the later of the two timestamps. With a hurt at 10 s
                // and a fight at 14 s, calming starts after 20 s.
                float heat = Mathf.Max(lastHurtTime, lastFightT);
                if (Time.time - heat > 6f && !busy)
                {
                    // 25 is 5 squared, so the enemy only goes back to sleep within 5 m of its bed.
                    // Farther out, a chase becomes Return, and this check repeats on later ticks
                    // until it is home.
                    if ((Pos - MdBed).sqrMagnitude < 25f)
                    {
                        // drifted back home: quiet sleep again
                        mdProvoked = false; elyDormant = true; st = S.Idle;
                        // Restarting the tending cycle at phase 0 with a 3 s timer makes it lie
                        // still for a moment before watering again.
                        mdTendPh = 0; mdTendT = 3f;
                    }
                    else if (st == S.Chase) st = S.Return;
                }
                return;
            }
            if (mdFinchesDue && !ElyTurn.Busy(this) && !elyDawnstruck
                && Player.I && (Player.I.Pos - Pos).sqrMagnitude < 35f * 35f)
            {
                // The flag is cleared before spawning, so the summon is tried once even if the
                // area cap lets fewer than three finches appear.
                mdFinchesDue = false;
                MossFinches();
            }
        }

        /// <summary>
        /// The bait timer mdBedT rises by dt while the player moves within 4 m of the bed.
        /// Otherwise it decays at 0.6 per second. A warning fires at 1.5 s and provocation at 3 s.
        /// For example, a player who leaves at 2 s needs about 2.5 s for the timer to fall below
        /// 0.5, where the warning can fire again.
        /// </summary>
        private void MossDay(float dt)
        {
            var p = Player.I;
            Vector3 bed = MdBed;
            bool baiting = !mdProvoked;
            if (p && !p.dead && !p.ghost)
            {
                var dp = p.Pos - bed; dp.y = 0f;
                // 0.04 is 0.2 squared, so "still" means slower than 0.2 per second while in the
                // Free state.
                bool still = (p.vel.sqrMagnitude < 0.04f) && p.state == Player.State.Free;
                if (baiting && dp.sqrMagnitude < 4f * 4f && !still) mdBedT += dt;
                else mdBedT = Mathf.Max(0f, mdBedT - dt * 0.6f);
                if (baiting && mdBedT >= 1.5f && !mdWarned)
                {
                    mdWarned = true; mdWarnUntil = Time.time + 1.5f;
                    Fx.Dust(Pos + Vector3.up * 2.8f, 6, 1.2f, Game.CurrentMapDust);
                }
                // Re-arming only below 0.5 gives hysteresis, so the dust warning does not fire
                // again each time the timer crosses 1.5.
                if (mdBedT < 0.5f) mdWarned = false;
                if (baiting && mdBedT >= 3f) { MdProvoke(); mdBedT = 0f; }
                var df = p.Pos - Pos; df.y = 0f;
                float near = 2f + radius;
                // Favour needs the enemy asleep and unprovoked and the player standing still
                // within 2 m plus the enemy's radius for 2 s. Once MossBow sets busy,
                // nearForFavour stays false, so a second bow cannot start.
                bool nearForFavour = baiting && elyDormant && !busy && !elyUnturned;
                if (nearForFavour && still && df.sqrMagnitude < near * near && MeadowFavour.Available) mdStillT += dt;
                else mdStillT = 0f;
                if (mdStillT >= 2f)
                {
                    mdStillT = 0f;
                    StartCoroutine(MossBow(p));
                }
            }
            // Tending only runs while the Mossward is lying unprovoked and idle. Otherwise the
            // watering and standing poses ease out at 2 per second.
            bool lying = baiting && elyDormant && !busy;
            if (!lying)
            {
                if (mdRig)
                {
                    mdRig.water = Mathf.MoveTowards(mdRig.water, 0f, dt * 2f);
                    mdRig.stand = Mathf.MoveTowards(mdRig.stand, 0f, dt * 2f);
                }
                return;
            }
            // The tending cycle goes: phase 0 lies for the timer, phase 1 waters for 3 s, phase 2
            // stands for 1 s, and phase 3 walks for up to 4 s. It then returns to phase 0 with 6
            // s.
            mdTendT -= dt;
            float water = 0f, stand = 0f;
            switch (mdTendPh)
            {
                case 0: // lying in the bed
                    if (mdTendT <= 0f) { mdTendPh = 1; mdTendT = 3f; }
                    break;
                case 1: // watering can, petals rising
                    water = 1f;
                    // A chance of dt times 6 per frame gives about six glows per second at any
                    // frame rate, while dt stays small.
                    if (Random.value < dt * 6f)
                        Fx.Glow(Pos + transform.forward * 1.3f + Vector3.up * 0.9f,
                            Art.Hex("c8fbff"), 1, 0.15f, -0.6f, 0.06f, 0.5f);
                    if (mdTendT <= 0f) { mdTendPh = 2; mdTendT = 1f; }
                    break;
                case 2: // stands up
                    stand = 1f;
                    if (mdTendT <= 0f)
                    {
                        mdTendPh = 3; mdTendT = 4f;
                        // The goal is a random point within 2.6 m of the bed. If that is more than
                        // 3 m away, it is replaced by Flat of the offset times 2 from the current
                        // position, and then clamped by Nav when enabled.
                        var off = Random.insideUnitCircle * 2.6f;
                        mdTendGoal = bed + new Vector3(off.x, 0f, off.y);
                        var drift = mdTendGoal - Pos;
                        if (drift.sqrMagnitude > 3f * 3f)
                            mdTendGoal = Pos + Flat(mdTendGoal - Pos) * 2f;
                        if (Nav.SafeOn)
                            mdTendGoal = Nav.ClampTeleport(Pos, mdTendGoal, navSize, false);
                    }
                    break;
                case 3: // works the soil nearby
                default:
                {
                    stand = 1f;
                    var g = mdTendGoal - Pos; g.y = 0f;
                    // 0.09 is 0.3 squared, so the goal counts as reached within 0.3 m. The step is
                    // capped at 0.9 times dt and at the remaining distance, so the walk never
                    // overshoots.
                    if (g.sqrMagnitude > 0.09f && mdTendT > 0f)
                    {
                        var step = g.normalized * Mathf.Min(g.magnitude, 0.9f * dt);
                        transform.position = World.Move(Pos, step, radius, out var hit);
                        transform.rotation = Quaternion.Slerp(transform.rotation,
                            Quaternion.LookRotation(g.normalized), dt * 3f);
                        // Hitting a wall zeroes the timer. On the next frame the else branch
                        // restarts phase 0 with a 6 s timer instead of pushing on.
                        if (hit) mdTendT = 0f;
                    }
                    else { mdTendPh = 0; mdTendT = 6f; }
                    break;
                }
            }
            if (mdRig)
            {
                // water and stand default to 0 each frame, so leaving a phase lets the rig blend
                // that pose back out at 1.5 per second.
                mdRig.water = Mathf.MoveTowards(mdRig.water, water, dt * 1.5f);
                mdRig.stand = Mathf.MoveTowards(mdRig.stand, stand, dt * 1.5f);
            }
        }

        private void MdProvoke()
        {
            // Only a living, non-puppet Mossward can be provoked, only by day, and only once until
            // MossTick calms it again.
            if (kind != EnemyKind.Mossward || dead || puppet
                || MdNight || mdProvoked) return;
            mdProvoked = true;
            elyDormant = false; mdStillT = 0f; mdBedT = 0f;
            if (mdRig) { mdRig.bow = 0f; mdRig.water = 0f; }
            // Aggro is only called from Idle or Return, so a Chase or Recover already under way is
            // not overwritten.
            if (st == S.Idle || st == S.Return) Aggro();
        }

        private IEnumerator MossBow(Player p)
        {
            // The bow curve rises from 0 to 1 over 0.5 s, holds until 1.0 s and falls to 0 by 1.4
            // s. For example, at e = 1.2 the bow is (1.4 - 1.2) / 0.4 = 0.5. Provocation or death
            // ends the loop early.
            busy = true;
            float e = 0f;
            while (e < 1.4f && !dead && !mdProvoked)
            {
                e += Time.deltaTime;
                if (mdRig) mdRig.bow = Mathf.Clamp01(e < 0.5f ? e / 0.5f
                    : e > 1.0f ? (1.4f - e) / 0.4f : 1f);
                yield return null;
            }
            // The favour effects only play when the player still qualifies and MeadowFavour.Grant
            // returns true.
            if (!dead && !mdProvoked && p && !p.dead
                && MeadowFavour.Grant())
            {
                ElyTurnFx.Petals(p.Pos, 0.8f, 8);
                Fx.Glow(p.Pos + Vector3.up * 1.2f, Art.Hex("f2ead8"), 8, 0.5f, 1.2f, 0.08f, 0.8f);
                Hud.Float(p.Pos + Vector3.up * 2.4f, "GARDENER'S FAVOUR",
                    Art.Hex("b8e8a0"), 0.9f);
                Snd("chime", 0.3f, 0.08f);
            }
            if (mdRig) mdRig.bow = 0f;
            busy = false;
        }

        /// <summary>Called from chase states (any night, or day while provoked).</summary>
        private void MossChase(Player p, Vector3 to, float dist, float dt,
            ref Vector3 desired, ref float spdMul)
        {
            // By day an unprovoked Mossward gets zero movement and zero speed, so it stays in
            // place.
            if (!(MdNight || mdProvoked)) { desired = Vector3.zero; spdMul = 0f; return; }
            desired = Approach(to, dist, attackRange, dt, ref spdMul);
            if (!MdReady) return;
            // Wrath of the Reaped Field (night only – by day it defends its bed)
            var bed = MdBed;
            var home2P = p.Pos - bed; home2P.y = 0f;
            // Attack priority runs wrath, then slam, then sweep. Wrath needs night, a ready mdCdC,
            // the player within 4 m of the bed and closer than 14 m, a signature allowance and a
            // free heavy token.
            if (MdNight && mdCdC <= 0f
                && home2P.sqrMagnitude < 4f * 4f && dist < 14f
                && ElyRule.SignatureAllowed(this) && AttackTokens.HeavyFree(this))
            {
                MossWrath(p, bed);
                return;
            }
            // Range checks add the player's radius. With radius 0.5, the slam reaches to 3.7 and
            // the sweep to 5.3. The slam returns, so both attacks never start on the same tick.
            if (mdCdA <= 0f && dist <= 3.2f + p.radius && BeyondToken()) { MossSlam(p); return; }
            if (mdCdB <= 0f && dist <= 4.8f + p.radius && BeyondToken()) MossSweep(p);
        }

        private void MossSlam(Player p)
        {
            // The circle is centred 2.2 m ahead toward the player rather than on the player, so
            // stepping back out of its 3.5 m radius can dodge it.
            var dir = Flat(p.Pos - Pos);
            BeginAttack(dir);
            var c = Pos + dir * 2.2f; c.y = 0f;
            if (Nav.SafeOn) c = Nav.ClampTeleport(Pos, c, NavSize.S, false);
            float wind = 1.1f * ElyRule.WindupMul(this);
            tg = Telegraph.Circle(c, 3.5f, wind, MdCol,
                () =>
                {
                    // MdNight is read at impact, so the flash colour follows the time of day when
                    // the hit lands.
                    ImpactFlash.Spawn(c + Vector3.up * 0.5f,
                        MdNight ? Art.Hex("ffb04a") : Art.Hex("fff4d6"), 1.6f, 0.12f);
                    Fx.Dust(c, 16, 4f, Game.CurrentMapDust);
                    Combat.Circle(c, 3.5f, Team.Enemy, u =>
                        MdHit(u, 1.5f, u.Pos - c, 5f));
                    Snd("heavy", 0.6f, 0.08f);
                    st = S.Recover; t = 0f;
                });
            mdCdA = 5f;
            atkCd = wind + 0.5f;
        }

        private void MossSweep(Player p)
        {
            // The origin and direction are fixed when the sweep starts. The damage multiplier mul
            // is also fixed then (1.3 at night, 1.2 by day), while the slash colour is read at
            // impact.
            var o = Pos;
            var d = Flat(p.Pos - o);
            BeginAttack(d);
            float wind = 1.0f * ElyRule.WindupMul(this);
            float mul = MdNight ? 1.3f : 1.2f;
            tg = Telegraph.Cone(o, d, 5f, 140f, wind, MdCol,
                () =>
                {
                    SlashFx.Spawn(o + Vector3.up * 1.2f, d, 4.6f, 140f,
                        MdNight ? Art.Hex("ffb04a") : Art.Hex("f2ead8"), 1f, 0.18f, 1.2f);
                    Combat.Cone(o, d, 5f, 140f, Team.Enemy, u =>
                        MdHit(u, mul, d, 4f));
                    Snd("dash", 0.5f, 0.08f);
                    st = S.Recover; t = 0f;
                });
            mdCdB = 4f;
            atkCd = wind + 0.4f;
        }

        private void MossWrath(Player p, Vector3 bed)
        {
            // The landing is the player's ground position, clamped to within 6 m of the bed. A
            // player 9 m east of the bed draws the leap to 6 m east.
            var land = p.Pos; land.y = 0f;
            var off = land - bed; off.y = 0f;
            if (off.magnitude > 6f) land = bed + off.normalized * 6f;
            if (Nav.SafeOn) land = Nav.ClampTeleport(Pos, land, navSize, false);
            BeginAttack(land - Pos);
            float wind = 1.2f * ElyRule.WindupMul(this);
            // The heavy token is taken for the length of the windup, and the leap coroutine then
            // runs that windup as its flight time.
            AttackTokens.TakeHeavy(this, wind);
            mdCdC = 8f;
            atkCd = wind + 0.6f;
            StartCoroutine(MossLeap(land, wind));
        }

        /// <summary>
        /// For the first EmergeDur fraction of the windup the Mossward only crouches. After that it
        /// moves along a smoothstep curve from its start to the landing point, which the impact
        /// callback confirms by snapping to walkable ground.
        /// </summary>
        private IEnumerator MossLeap(Vector3 land, float w)
        {
            busy = true;
            var from = Pos; from.y = 0f;
            bool done = false;
            var circle = Telegraph.Circle(land, 4f, w, MdCol, () =>
            {
                done = true;
                if (dead) return;
                transform.position = World.Resolve(World.NearestWalkable(land, 60), radius);
                ImpactFlash.Spawn(land + Vector3.up * 0.6f, Art.Hex("ffb04a"), 2f, 0.14f);
                Fx.Dust(land, 20, 5f, Game.CurrentMapDust);
                Fx.Ring(land, Art.Hex("ff8a2a"), 4f, 20, 6f, true, 0.14f);
                Combat.Circle(land, 4f, Team.Enemy, u =>
                    MdHit(u, 1.6f, u.Pos - land, 6f));
                Snd("boom", 0.5f, 0.08f);
            });
            float e = 0f;
            // A destroyed telegraph compares false in Unity, so the loop also ends if the circle
            // is removed before it fires. MdEnd then resets the rig either way.
            while (!done && !dead && circle)
            {
                e += Time.deltaTime;
                float n = Mathf.Clamp01(e / w);
                if (n < EmergeDur)
                {
                    if (mdRig) mdRig.crouch = n / EmergeDur;
                }
                else
                {
                    float p = Mathf.Clamp01((n - EmergeDur) / (1f - EmergeDur));
                    // Smoothstep eases both ends. p = 0.25 gives 0.156 and p = 0.5 gives 0.5. The
                    // sqrt(sin(pi·p)) air value peaks at 1 at mid-flight.
                    float e01 = p * p * (3f - 2f * p);
                    transform.position = World.Move(Pos,
                        Vector3.Lerp(from, land, e01) - Pos, radius, out _);
                    if (mdRig)
                    {
                        mdRig.crouch = 0f;
                        mdRig.arcHeight = 2.4f;
                        mdRig.air = Mathf.Sqrt(Mathf.Sin(p * Mathf.PI));
                    }
                }
                yield return null;
            }
            MdEnd();
        }

        private void MossFinches()
        {
            // Three slots are filled around the direction away from the player, at yaw -45°, 0°
            // and 45° and distances of 4, 5 and 6 m. Living finches keep their slots.
            if (mdFinches == null) mdFinches = new Enemy[3];
            var p = Player.I;
            var back = p ? Flat(Pos - p.Pos) : transform.forward;
            for (int i = 0; i < 3; i++)
            {
                if (mdFinches[i] && !mdFinches[i].dead) continue;
                var spot = Pos + Quaternion.Euler(0f, (i - 1) * 45f, 0f) * back * (4f + i);
                var f = MdSpawnMechanic(EnemyKind.CinderFinch, spot);
                // A failed spawn stops the loop, because the area cap or lack of room would refuse
                // the remaining slots too.
                if (!f) break;
                mdFinches[i] = f;
            }
            Fx.Glow(Pos + Vector3.up * 3.2f, Art.Hex("ffb04a"), 8, 0.5f, 1.4f, 0.08f, 0.6f);
        }

        /// <summary>
        /// Every slot is cleared. Finches hit within the last hitWindow seconds are skipped, not
        /// removed, while the rest burst and are removed through MdGone.
        /// </summary>
        private void MdReturnFinches(float hitWindow)
        {
            if (mdFinches == null) return;
            for (int i = 0; i < mdFinches.Length; i++)
            {
                var f = mdFinches[i]; mdFinches[i] = null;
                if (!f || f.dead || f.puppet) continue;
                if (hitWindow > 0f && Time.time - f.localHitT < hitWindow) continue;
                Fx.Burst(f.Pos + Vector3.up * 0.8f, Art.Hex("f2ead8"), 6, 2.5f, 0.08f, 0.9f, 1.2f);
                MdGone(f, true);
            }
        }

        /// <summary>Damage/status helper.</summary>
        private bool MdHit(Unit u, float mul, Vector3 dir, float knock,
            float slow = 0f, float slowDur = 0f, int status = 0)
        {
            if (!u) return false;
            // Damage is dmg times mul. The knock direction passed in is written back onto the hit.
            // Slow is only merged when slowDur is positive, keeping the larger of the existing and
            // given values.
            var h = BuildDealDamageHit(u, dmg * mul, dir, knock);
            h.dir = dir;
            if (slowDur > 0f)
            {
                h.slow = Mathf.Max(h.slow, slow);
                h.slowDur = Mathf.Max(h.slowDur, slowDur);
            }
            bool did = u.Damage(h);
            // Status 2 latches burrs only on the local player, and only when the hit actually
            // landed.
            if (did && status == 2 && u == Player.I)
                MeadowBurrs.Latch(Player.I);
            return did;
        }

        /// <summary>
        /// Dashes linearly over secs and stops at the first collision. It then recoils by back over
        /// a fixed 0.18 s. It returns before setting busy when there is nothing to move.
        /// </summary>
        private IEnumerator MdDash(Vector3 dir, float len, float secs, float back)
        {
            if (len <= 0.01f && back <= 0f) yield break;
            busy = true;
            float e = 0f;
            var from = Pos;
            while (e < secs && !dead)
            {
                e += Time.deltaTime;
                var target = from + dir * len * Mathf.Clamp01(e / secs);
                transform.position = World.Move(Pos, target - Pos, radius, out bool hit);
                if (hit) break;
                yield return null;
            }
            if (back > 0f && !dead)
            {
                e = 0f; from = Pos;
                while (e < 0.18f && !dead)
                {
                    e += Time.deltaTime;
                    var target = from - dir * back * Mathf.Clamp01(e / 0.18f);
                    transform.position = World.Move(Pos, target - Pos, radius, out bool hit);
                    if (hit) break;
                    yield return null;
                }
            }
            busy = false;
        }

        /// <summary>
        /// Clears the leap state. arcHeight goes back to 14 instead of the 2.4 used mid-leap, and a
        /// living enemy enters Recover.
        /// </summary>
        private void MdEnd()
        {
            busy = false; mdAir = false;
            if (mdRig)
            {
                mdRig.air = 0f; mdRig.arcHeight = 14f; mdRig.crouch = 0f;
                mdRig.spin = 0f; mdRig.raise = 0f;
            }
            if (!dead) { st = S.Recover; t = 0f; }
        }

        private Enemy MdCampMossward()
        {
            // Returns the first living Mossward in the pack's alive list, or null without a pack.
            if (pack == null) return null;
            for (int i = 0; i < pack.alive.Count; i++)
            {
                var a = pack.alive[i];
                if (a && !a.dead && a.kind == EnemyKind.Mossward) return a;
            }
            return null;
        }

        private Enemy MdSpawnMechanic(EnemyKind k, Vector3 at)
        {
            // Refuses to spawn when the count within 40 m reaches the cap or there is no room. The
            // spawn is flattened and nav-clamped, then marked born and registered with MeadowMech.
            if (MeadowMech.AliveNear(at, 40f) >= ElyBornAreaCap) return null;
            if (!ElyBornRoom(at)) return null;
            at.y = 0f;
            if (Nav.SafeOn) at = Nav.ClampTeleport(Pos, at, NavSize.S, false);
            var e = Spawn(k, at, level);
            if (!e) return null;
            ElyRule.MarkBorn(e);
            MeadowMech.Add(e);
            return e;
        }

        private static void MdGone(Enemy e, bool fx)
        {
            // Setting dead first makes a repeated call return at the guard. The network is only
            // told for non-puppets that have a netId.
            if (!e || e.dead) return;
            e.dead = true; e.hp = 0f;
            if (!e.puppet && e.netId != 0) Net.EnemyKilled(e.netId, true);
            if (e.tg) Destroy(e.tg.gameObject);
            Active.Remove(e);
            Destroy(e.gameObject);
        }

        private Color ErCol => Telegraph.RareColor;
        private bool ErNight => elyNight && !elyUnturned;
        private bool ErIsRare => rare && IsElyRare(rareId);
        /// <summary>
        /// An attack can only start when its cooldown is done, no coroutine holds busy, dawn has
        /// not struck and both rule checks pass.
        /// </summary>
        private bool ErReady => atkCd <= 0f && !busy && !elyDawnstruck
                                && ElyRule.CanStartAttack(this)
                                && !ElyTurn.HoldsAttacks(this);
        private bool ErSig => ErReady && ElyRule.SignatureAllowed(this);
        /// <summary>
        /// The core window is half-open, from erCoreFrom up to erCoreUntil. A negative erCoreFrom,
        /// as set by the day reset, keeps it closed.
        /// </summary>
        private bool ErCoreOpen => erCoreFrom >= 0f
                                   && Time.time >= erCoreFrom
                                   && Time.time < erCoreUntil;
        private float ErDiscR => ErNight
            ? LiveConfig.F("ely.penumbra.r", 7f, 5f, 8f) : 4f;

        // ---------- catalogue ---------------------------------------------

        private static bool ElyRareDef(RareId r, out RareDef d)
        {
            // An unknown id returns false and leaves d at its default.
            d = default;
            EnemyKind k;
            float target, dmg;
            float flatHp = 0f;
            int maxMul = 0;
            Power pw;
            string name, zone;
            Color glow;
            switch (r)
            {
                case RareId.Thistlemane: k = EnemyKind.Mochihare; target = 54000f; dmg = 1.85f;
                    pw = Power.PruningShears; name = "Thistlemane, the Seed King"; zone = "The Asphodel Meadows";
                    glow = new Color(1.8f, 1.5f, 0.7f); break;
                case RareId.Riverbright: k = EnemyKind.Gatekoi; target = 0f; flatHp = 1700f; maxMul = 15; dmg = 1.85f;
                    pw = Power.GlasshuskMantle; name = "Riverbright, the Gate-Leaper"; zone = "The Mirror Shallows";
                    glow = new Color(0.8f, 1.1f, 2.0f); break;
                case RareId.Myriad: k = EnemyKind.Tallykeeper; target = 45000f; dmg = 1.9f;
                    pw = Power.PruningShears; name = "Myriad, the Unclaimed"; zone = "The Unclaimed Blades";
                    glow = new Color(1.8f, 1.7f, 1.4f); break;
                case RareId.StillwaterSaint: k = EnemyKind.LotusSaint; target = 0f; flatHp = 2400f; maxMul = 16; dmg = 1.9f;
                    pw = Power.StillwaterStep; name = "The Stillwater Saint"; zone = "The Lotus Garden";
                    glow = new Color(1.2f, 1.6f, 1.3f); break;
                case RareId.Penumbra: k = EnemyKind.Stellate; target = 48000f; dmg = 1.9f;
                    pw = Power.PenumbraRing; name = "Penumbra"; zone = "The Lattice of Halos";
                    glow = new Color(1.2f, 0.9f, 1.8f); break;
                case RareId.ManyDoored: k = EnemyKind.Doorwarden; target = 0f; flatHp = 2600f; maxMul = 16; dmg = 1.95f;
                    pw = Power.BrimstoneCovenant; name = "The Many-Doored"; zone = "The Unlatched Door";
                    glow = new Color(1.9f, 0.9f, 0.4f); break;
                case RareId.VesperBride: k = EnemyKind.Masquer; target = 51000f; dmg = 1.9f;
                    pw = Power.RelicTurningGate; name = "The Vesper Bride"; zone = "The Brink of Morning";
                    glow = new Color(1.9f, 1.2f, 1.0f); break;
                default: return false;
            }
            // The base hp is floored at 1 to avoid dividing by zero. A target gives mul = target /
            // base, so 45000 over 1500 is 30. A flat entry whose base matches within 0.5 uses
            // maxMul; otherwise mul is min(16, floor(55000 / base)), so a base of 4000 gives 13.
            float baseHp = Mathf.Max(1f, Def(k).hp);
            float mul;
            if (target > 0f) mul = target / baseHp;
            else mul = Mathf.Abs(baseHp - flatHp) < 0.5f
                ? maxMul : Mathf.Min(16f, Mathf.Floor(55000f / baseHp));
            d = new RareDef {
                name = name, kind = k, map = MapId.Elysium,
                hpMul = mul, dmgMul = dmg, scale = 1f,
                glow = glow, mythic = pw, zone = zone
            };
            return true;
        }

        private void ElyRareBody()
        {
            // Sets radius, height, speed, attack range and aggro radius per rare. The Vesper Bride
            // uses the default row. All rares share a 40 m leash and the large nav size.
            float r, h, sp, ar, aggro;
            switch (rareId)
            {
                case RareId.Thistlemane:
                    r = 1.8f; h = 3.2f; sp = 5.6f; ar = 3.5f; aggro = 18f; break;
                case RareId.Riverbright:
                    r = 1.6f; h = 2.4f; sp = 4.4f; ar = 10f; aggro = 18f; break;
                case RareId.Myriad:
                    r = 1.4f; h = 2.6f; sp = 3.8f; ar = 9f; aggro = 18f; break;
                case RareId.StillwaterSaint:
                    r = 1.5f; h = 4.3f; sp = 2.4f; ar = 4f; aggro = 16f; break;
                case RareId.Penumbra:
                    r = 4f; h = 2f; sp = 3f; ar = 8f; aggro = 16f; break;
                case RareId.ManyDoored:
                    r = 1.9f; h = 6.8f; sp = 2.6f; ar = 4f; aggro = 17f; break;
                default:
                    r = 1f; h = 3.4f; sp = 4.6f; ar = 6f; aggro = 18f; break;
            }
            radius = r; height = h; speed = sp;
            attackRange = ar; aggroR = aggro; leashR = 40f;
            navSize = NavSize.L;
        }

        private bool ElyRareVisual(float scale)
        {
            // Returns false before any other setup if the rig cannot be built.
            erRig = ElyRigs.BuildRare(visual, this, rareId);
            if (!erRig) return false;
            crig = erRig;
            if (ElySpec.TryRareRig(rareId, out var rr))
                ElyKit.PrebuildOverlays(this, rr.stem);
            ElyRareBody();
            // erSite is the flattened home position. The per-rare arrays are sized for the add,
            // door or hidden-player slots that each rare tracks.
            erSite = home; erSite.y = 0f;
            gameObject.AddComponent<ElyRareDriver>().e = this;
            switch (rareId)
            {
                case RareId.Thistlemane:
                    erPuffs = new Enemy[4]; break;
                case RareId.StillwaterSaint:
                    LotusStatus.Hook();
                    LotusProps.Ensure(this);
                    break;
                case RareId.Penumbra:
                    elyNoBody = true;
                    erHidRemote = new RemotePlayer[4];
                    erHidVis = new Transform[4];
                    latShapeSince = float.MaxValue;
                    break;
                case RareId.ManyDoored:
                    erDoorUntil = new float[6]; erDoorT0 = new float[6];
                    erDoorHits = new int[6]; erAdds = new Enemy[4];
                    break;
            }
            return true;
        }

        /// <summary>Night/day face.</summary>
        private void ElyRareOnFace(bool night)
        {
            // Runs once per face. A repeated call with the same night value returns early.
            // Transient poses and flags are reset so nothing carries across the change.
            if (erFaceSet && erFaceNight == night) return;
            erFaceSet = true; erFaceNight = night;
            erAir = false; erLying = false; erContract = false;
            if (erRig)
            {
                erRig.air = 0f; erRig.crouch = 0f; erRig.lie = 0f;
                erRig.roar = 0f; erRig.rear = 0f; erRig.kneel = 0f;
                erRig.swing = 0f; erRig.swingMask = 0;
            }
            switch (rareId)
            {
                case RareId.Penumbra:
                    ElyRule.SetRim(this, ErDiscR);   // 7m moon rim by night
                    erInvertUntil = 0f;
                    erLocalIn = 0f;
                    latShapeSince = float.MaxValue;
                    if (erRig) erRig.discScale = ErDiscR / 4f;
                    break;
                case RareId.ManyDoored:
                    erShut = 0; erGroundUntil = 0f;
                    if (erDoorHits != null)
                        for (int k = 0; k < 6; k++)
                        { erDoorHits[k] = 0; erDoorUntil[k] = 0f; }
                    break;
                case RareId.StillwaterSaint:
                    if (!night) { erPlates = 0; erPlatesPending = 0;
                        erCoreFrom = -1f; erCoreUntil = 0f; }
                    break;
                case RareId.VesperBride:
                    erVanished = false;
                    if (!night && !ElyTurn.Busy(this)) { erShamed = false; erShamedUntil = 0f; }
                    break;
            }
            // Puppets keep the visual reset but skip aggro and kit changes. aggroR is 16 for the
            // Saint and Penumbra and 18 for the rest, which replaces the Many-Doored's body value
            // of 17.
            if (puppet) return;
            if (rareId == RareId.Thistlemane && night) erCourtNext = 0f;
            aggroR = rareId == RareId.StillwaterSaint
                     || rareId == RareId.Penumbra ? 16f : 18f;
            ErKit(true);
        }

        /// <summary>Kit multipliers for the live state; only runs when the
        /// state changes (or forced at face changes).</summary>
        private void ErKit(bool force)
        {
            // key packs the active buffs into bits: 1 always, then 2, 4, 8 and 16 for the timed
            // buffs, and the Saint's plate count from bit 8 up. SetKit is only called when that
            // key changes, unless forced.
            if (puppet || !ErIsRare) return;
            float now = Time.time;
            float hpm = 1f, amm = 1f;
            int key = 1;
            switch (rareId)
            {
                case RareId.Myriad:
                    if (now < erBowUntil) { amm *= 1.25f; key |= 2; }
                    break;
                case RareId.StillwaterSaint:
                    if (ErNight && erPlates > 0)
                    { hpm *= Mathf.Max(0.64f, 1f - 0.03f * erPlates);
                      key |= erPlates << 8; }
                    break;
                case RareId.Penumbra:
                    if (now < erInvertUntil) { amm *= LiveConfig.F("ely.penumbra.invert", 1.5f, 1f, 2f); key |= 4; }
                    break;
                case RareId.ManyDoored:
                    if (now < erGroundUntil) { amm *= LiveConfig.F("ely.manydoored.grounded", 1.4f, 1f, 2f); key |= 8; }
                    break;
                case RareId.VesperBride:
                    if (now < erShamedUntil) { amm *= 1.5f; key |= 16; }
                    break;
            }
            if (!force && key == erKitKey) return;
            erKitKey = key;
            ElyRule.SetKit(this, hpm, amm);
        }

        // ---------- visual stances ----------------------------------------

        private int ElyRareStance()
        {
            // Packs the rare's visible states into one byte. For the Saint, an open core with 5
            // plates gives 1 | (5 << 4) = 81. The Many-Doored puts its shut doors in the low six
            // bits and grounding at 64.
            int s = 0;
            float now = Time.time;
            switch (rareId)
            {
                case RareId.Thistlemane:
                    if (erAir) s |= 1;
                    if (erLying) s |= 2;
                    break;
                case RareId.Riverbright:
                    if (erAir) s |= 1;
                    break;
                case RareId.Myriad:
                    if (now < erBowUntil) s |= 1;
                    if (erContract) s |= 2;
                    break;
                case RareId.StillwaterSaint:
                    if (ErCoreOpen) s |= 1;
                    s |= (Mathf.Clamp(erPlates, 0, 12) & 15) << 4;
                    break;
                case RareId.Penumbra:
                    if (now < erInvertUntil) s |= 1;
                    break;
                case RareId.ManyDoored:
                    s |= erShut & 63;
                    if (now < erGroundUntil) s |= 64;
                    break;
                case RareId.VesperBride:
                    if (erVanished) s |= 1;
                    if (erShamed) s |= 2;
                    break;
            }
            return s & 255;
        }
    }
}
